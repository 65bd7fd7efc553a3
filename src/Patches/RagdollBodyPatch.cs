/*
 * Harmony postfixes pass ragdoll lifecycle events (Start, the body-id RPC and OnDestroy) to
 * ClassicBodyHandler. They also pass grab, discard and pocket events on any grabbable item to the
 * same handler. Each call is wrapped so a handler exception is logged and does not reach the
 * game's caller. The held-state hooks patch the base GrabbableObject methods and so fire for every
 * item type. NotifyIfRagdoll narrows them to RagdollGrabbableObject before anything is called.
 */
using GameNetcodeStuff;
using HarmonyLib;
using System;

namespace UltimateRevive.Patches
{
    /// <summary>
    /// RagdollGrabbableObject에 cloned mesh를 부착하는 패치.
    /// - Start: 로컬 mesh clone + 연결
    /// - SendClientsBodyIdRpc: 리모트 클라이언트의 mesh clone + 연결
    /// - OnDestroy: mesh 정리
    /// </summary>
    [HarmonyPatch]
    internal static class RagdollBodyPatch
    {
        /// <summary>
        /// As a postfix this runs after the game's own Start has finished, so the ragdoll is
        /// already initialized when the handler sees it.
        /// </summary>
        [HarmonyPatch(typeof(RagdollGrabbableObject), "Start")]
        [HarmonyPostfix]
        private static void RagdollStartPostfix(RagdollGrabbableObject __instance)
        {
            try
            {
                ClassicBodyHandler.OnRagdollStarted(__instance);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[RagdollBodyPatch.Start] {ex}");
            }
        }

        /// <summary>
        /// Harmony injects setBodyId by matching the original method's parameter name, so the name
        /// must stay exactly as the game declares it.
        /// </summary>
        [HarmonyPatch(typeof(RagdollGrabbableObject), "SendClientsBodyIdRpc")]
        [HarmonyPostfix]
        private static void SendClientsBodyIdRpcPostfix(RagdollGrabbableObject __instance, int setBodyId)
        {
            try
            {
                // This fires wherever the RPC method body runs.
                ClassicBodyHandler.OnBodyIdReceived(__instance, setBodyId);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[RagdollBodyPatch.SendClientsBodyIdRpc] {ex}");
            }
        }

        /// <summary>
        /// Runs after the game's OnDestroy, letting the handler release what it attached to this
        /// ragdoll.
        /// </summary>
        [HarmonyPatch(typeof(RagdollGrabbableObject), "OnDestroy")]
        [HarmonyPostfix]
        private static void RagdollOnDestroyPostfix(RagdollGrabbableObject __instance)
        {
            try
            {
                ClassicBodyHandler.OnRagdollDestroyed(__instance);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[RagdollBodyPatch.OnDestroy] {ex}");
            }
        }

        // ── heldObjects disable/enable 관리 ───────────────────────────────────────
        [HarmonyPatch(typeof(GrabbableObject), "GrabItem")]
        [HarmonyPostfix]
        private static void GrabItemPostfix(GrabbableObject __instance)
        {
            // Grab and discard both change held state, so every hook forwards to the same
            // notification and the handler reads the current state itself.
            NotifyIfRagdoll(__instance);
        }

        [HarmonyPatch(typeof(GrabbableObject), "DiscardItem")]
        [HarmonyPostfix]
        private static void DiscardItemPostfix(GrabbableObject __instance)
        {
            NotifyIfRagdoll(__instance);
        }

        [HarmonyPatch(typeof(GrabbableObject), "GrabItemFromEnemy")]
        [HarmonyPostfix]
        private static void GrabItemFromEnemyPostfix(GrabbableObject __instance)
        {
            NotifyIfRagdoll(__instance);
        }

        [HarmonyPatch(typeof(GrabbableObject), "DiscardItemFromEnemy")]
        [HarmonyPostfix]
        private static void DiscardItemFromEnemyPostfix(GrabbableObject __instance)
        {
            NotifyIfRagdoll(__instance);
        }

        [HarmonyPatch(typeof(GrabbableObject), "PocketItem")]
        [HarmonyPostfix]
        private static void PocketItemPostfix(GrabbableObject __instance)
        {
            NotifyIfRagdoll(__instance);
        }

        /// <summary>
        /// A cast failure is not an error, because most grabbed items are not ragdolls and simply
        /// fall through.
        /// </summary>
        private static void NotifyIfRagdoll(GrabbableObject item)
        {
            if (item is RagdollGrabbableObject ragdoll)
            {
                try
                {
                    // Exceptions are caught here rather than in each postfix, so all five item
                    // hooks share one guarded path.
                    ClassicBodyHandler.OnRagdollHeldStateChanged(ragdoll);
                }
                catch (Exception ex)
                {
                    Plugin.Log?.LogError($"[RagdollBodyPatch.HeldState] {ex}");
                }
            }
        }
    }
}
