/*
 * Relays masked-enemy and haunted-mask events to MaskedDeathHandler through Harmony prefixes and
 * postfixes that never change vanilla arguments, results or flow. Two kinds of call come out of
 * these hooks. RegisterPending marks a player as about to become masked, and it is fired from the
 * mask's server RPC, from FinishAttaching and from both kill-animation hooks. OnMimicRpcReceived
 * pairs a spawned masked NetworkObject with a player, and it comes from the two
 * CreateMimicClientRpc postfixes. The same player can be registered by several of these hooks for
 * one conversion, and each call passes a source label naming its hook. Every hook catches and logs
 * its own exceptions, so a failure here never stops the patched vanilla method.
 */
using System;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;

namespace UltimateRevive.Patches
{
    /// <summary>
    /// Harmony patches for the masked transformation flow. These patches only
    /// observe vanilla calls without modifying arguments or return values and
    /// forward what they see to MaskedDeathHandler.
    /// </summary>
    [HarmonyPatch]
    internal static class MaskedPatch
    {
        /// <summary>
        /// Runs after each masked enemy's Start, so the handler sees the instance once its vanilla
        /// setup has run.
        /// </summary>
        [HarmonyPatch(typeof(MaskedPlayerEnemy), "Start")]
        [HarmonyPostfix]
        private static void MaskedStartPostfix(MaskedPlayerEnemy __instance)
        {
            try { MaskedDeathHandler.OnMaskedSpawned(__instance); }
            catch (Exception ex) { Plugin.Log?.LogError($"[MaskedPatch.Start] {ex}"); }
        }

        [HarmonyPatch(typeof(MaskedPlayerEnemy), "CreateMimicClientRpc")]
        [HarmonyPostfix]
        private static void MaskedCreateMimicClientRpcPostfix(NetworkObjectReference netObjectRef, int playerKilled)
        {
            // Negative playerKilled values are ignored. No PlayerControllerB is passed, so the
            // handler gets only the id, the network reference and the origin.
            try { if (playerKilled >= 0) MaskedDeathHandler.OnMimicRpcReceived(netObjectRef, playerKilled, null, MaskedOrigin.ConvertedByMaskedEnemy, "Masked.CreateMimicClientRpc"); }
            catch (Exception ex) { Plugin.Log?.LogError($"[MaskedPatch.CreateMimicClientRpc] {ex}"); }
        }

        /// <summary>
        /// Nothing is registered when the mask has no holder at the moment of the call.
        /// </summary>
        [HarmonyPatch(typeof(HauntedMaskItem), "CreateMimicServerRpc")]
        [HarmonyPrefix]
        private static void MaskCreateMimicServerRpcPrefix(HauntedMaskItem __instance)
        {
            // Register the holding player as pending before CreateMimicServerRpc runs.
            try { if (__instance != null && __instance.playerHeldBy != null) MaskedDeathHandler.RegisterPending(__instance.playerHeldBy, MaskedOrigin.ConvertedByMaskItem, "Mask.CreateMimicServerRpc"); }
            catch (Exception ex) { Plugin.Log?.LogError($"[MaskedPatch.CreateMimicServerRpc] {ex}"); }
        }

        [HarmonyPatch(typeof(HauntedMaskItem), "CreateMimicClientRpc")]
        [HarmonyPostfix]
        private static void MaskCreateMimicClientRpcPostfix(HauntedMaskItem __instance, NetworkObjectReference netObjectRef)
        {
            // Prefer the private previousPlayerHeldBy field, falling back to
            // playerHeldBy when it is not set.
            try
            {
                if (__instance == null)
                    return;

                // The player id sent to the handler comes from this resolved player's
                // playerClientId, cast to int, not from any RPC argument.
                PlayerControllerB mimickingPlayer = Traverse.Create(__instance).Field("previousPlayerHeldBy").GetValue<PlayerControllerB>()
                                                    ?? __instance.playerHeldBy;
                // When neither field yields a player, the RPC is dropped without a log.
                if (mimickingPlayer != null)
                    MaskedDeathHandler.OnMimicRpcReceived(
                        netObjectRef,
                        (int)mimickingPlayer.playerClientId,
                        mimickingPlayer,
                        MaskedOrigin.ConvertedByMaskItem,
                        "Mask.CreateMimicClientRpc");
            }
            catch (Exception ex) { Plugin.Log?.LogError($"[MaskedPatch.MaskCreateMimicClientRpc] {ex}"); }
        }

        [HarmonyPatch(typeof(HauntedMaskItem), "FinishAttaching")]
        [HarmonyPostfix]
        private static void MaskFinishAttachingPostfix(HauntedMaskItem __instance)
        {
            // Register a dead previous holder as pending without changing
            // FinishAttaching arguments or flow.
            try
            {
                if (__instance == null)
                    return;

                // Only a previous holder who is already dead counts; a living previous holder, or
                // none, leaves the handler untouched.
                PlayerControllerB previous = Traverse.Create(__instance).Field("previousPlayerHeldBy").GetValue<PlayerControllerB>();
                if (previous != null && previous.isPlayerDead)
                    MaskedDeathHandler.RegisterPending(previous, MaskedOrigin.ConvertedByMaskItem, "Mask.FinishAttaching");
            }
            catch (Exception ex)
            {
                // Failures here log only the message at warning level, unlike the Start, RPC and
                // KillEnemy hooks, which log the full exception as errors.
                Plugin.Log?.LogWarning("[MaskedPatch.FinishAttaching] " + ex.Message);
            }
        }

        [HarmonyPatch(typeof(MaskedPlayerEnemy), "killAnimation")]
        [HarmonyPostfix]
        private static void KillAnimationPostfix(MaskedPlayerEnemy __instance)
        {
            // inSpecialAnimationWithPlayer is read after vanilla killAnimation returns; when it is
            // unset, or the enemy is null, nothing is registered.
            try { PlayerControllerB player = __instance?.inSpecialAnimationWithPlayer; if (player != null) MaskedDeathHandler.RegisterPending(player, MaskedOrigin.ConvertedByMaskedEnemy, "Masked.killAnimation"); }
            catch (Exception ex) { Plugin.Log?.LogWarning("[MaskedPatch.killAnimation] " + ex.Message); }
        }

        [HarmonyPatch(typeof(MaskedPlayerEnemy), "FinishKillAnimation")]
        [HarmonyPostfix]
        private static void FinishKillAnimationPostfix(MaskedPlayerEnemy __instance)
        {
            // Uses the private lastPlayerKilled field as a second source for
            // masked kills without changing the vanilla flow.
            try
            {
                if (__instance == null)
                    return;

                // lastPlayerKilled is read by name through Traverse, and a null result skips
                // registration.
                PlayerControllerB player = Traverse.Create(__instance).Field("lastPlayerKilled").GetValue<PlayerControllerB>();
                if (player != null)
                    MaskedDeathHandler.RegisterPending(player, MaskedOrigin.ConvertedByMaskedEnemy, "Masked.FinishKillAnimation");
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("[MaskedPatch.FinishKillAnimation] " + ex.Message);
            }
        }

        [HarmonyPatch(typeof(MaskedPlayerEnemy), "KillEnemy")]
        [HarmonyPostfix]
        private static void KillEnemyPostfix(MaskedPlayerEnemy __instance)
        {
            // Runs after vanilla KillEnemy so the handler can react to this masked enemy's death.
            try { MaskedDeathHandler.OnMaskedKilled(__instance); }
            catch (Exception ex) { Plugin.Log?.LogError($"[MaskedPatch.KillEnemy] {ex}"); }
        }
    }
}
