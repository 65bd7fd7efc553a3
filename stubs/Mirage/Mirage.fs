// Stand-in for the Mirage add-on: it gives every Masked its MimicPlayer component, and
// MimicPlayer(index) makes that Masked mimic the player at that index.
namespace Mirage.Unity

open System
open UnityEngine

module MimicPlayer =
    type MimicPlayer() =
        inherit MonoBehaviour()

        [<DefaultValue>]
        val mutable mimicId: Guid

        member this.MimicPlayer(playerIndex: int) =
            let player = StartOfRound.Instance.allPlayerScripts.[playerIndex]
            let masked = this.GetComponent<MaskedPlayerEnemy>()
            masked.mimickingPlayer <- player
            masked.SetSuit(player.currentSuitID)
            Console.WriteLine(sprintf "[Info   :Mirage] Masked mimics %s (mimic %O)." player.playerUsername this.mimicId)

namespace Mirage

open BepInEx
open UnityEngine
open Mirage.Unity.MimicPlayer

[<BepInPlugin("qwbarch.Mirage", "Mirage", "1.0.0")>]
type MiragePlugin() =
    inherit BaseUnityPlugin()

    /// Every Masked that appears gets its MimicPlayer component before its first frame ends.
    member private this.Update() =
        for masked in Object.FindObjectsOfType<MaskedPlayerEnemy>() do
            if isNull (box (masked.GetComponent<MimicPlayer>())) then
                masked.gameObject.AddComponent<MimicPlayer>() |> ignore
