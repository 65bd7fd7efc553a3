/*
 * When the normal ship teleporter beams up the dead player targeted on the map screen, that
 * player's revive entry is marked as teleported and the death state is sent to clients. The client
 * id is also remembered. Later, when the teleporter resets that player's teleporter id to -1, the
 * id is consumed and TombManager applies a downward offset. The shared set links the two
 * postfixes: beamUpPlayer arms the offset and SetPlayerTeleporterId disarms it, so each beam-up
 * yields at most one offset.
 */
using GameNetcodeStuff;
using System;
using System.Collections.Generic;

namespace UltimateRevive.Patches
{
    [HarmonyLib.HarmonyPatch(typeof(ShipTeleporter))]
    internal static class ShipTeleporterPatch
    {
        /// <summary>
        /// Keyed by client id; a second beam-up before the reset adds nothing, so one offset still
        /// follows.
        /// </summary>
        private static readonly HashSet<int> PendingTeleporterOffsetPlayers = new HashSet<int>();

        [HarmonyLib.HarmonyPatch("beamUpPlayer")]
        [HarmonyLib.HarmonyPostfix]
        private static void BeamUpPlayerPostfix(ShipTeleporter __instance)
        {
            try
            {
                if (__instance == null || __instance.isInverseTeleporter)
                    return;

                // The target is whoever the map screen points at when the postfix runs, not a
                // value passed to the teleporter.
                PlayerControllerB targetPlayer =
                    StartOfRound.Instance?.mapScreen?.targetedPlayer;

                // Living targets are ignored, so only dead bodies get the flag and the pending
                // offset.
                if (targetPlayer == null || !targetPlayer.isPlayerDead)
                    return;

                int deadPlayerClientId = (int)targetPlayer.playerClientId;
                ReviveState.GetOrCreateEntry(deadPlayerClientId, targetPlayer).HasBeenTeleported = true;
                PendingTeleporterOffsetPlayers.Add(deadPlayerClientId);
                DeathStateSync.SendToClients(deadPlayerClientId);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[ShipTeleporterPatch.beamUpPlayer] {ex}");
            }
        }

        [HarmonyLib.HarmonyPatch("SetPlayerTeleporterId")]
        [HarmonyLib.HarmonyPostfix]
        private static void SetPlayerTeleporterIdPostfix(
            ShipTeleporter __instance,
            PlayerControllerB playerScript,
            int teleporterId
        )
        {
            try
            {
                // Only the reset call (teleporterId -1) from the normal teleporter counts; setting
                // a real id leaves the pending entry in place.
                if (__instance == null
                    || __instance.isInverseTeleporter
                    || playerScript == null
                    || teleporterId != -1)
                {
                    return;
                }

                int playerClientId = (int)playerScript.playerClientId;
                // Remove returns false for players never armed, so ordinary teleports pass through
                // untouched.
                if (!PendingTeleporterOffsetPlayers.Remove(playerClientId))
                    return;

                TombManager.ApplyTeleporterDownOffset(playerScript);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[ShipTeleporterPatch.SetPlayerTeleporterId] {ex.Message}");
            }
        }
    }
}
