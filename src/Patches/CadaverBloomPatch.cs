/*
 * Hooks the growth and bloom enemy classes through Harmony so the handler hears about each
 * growth's lifecycle and about blooms bursting and dying. Growths are registered in both OnEnable
 * and Start and unregistered in OnDisable, so the handler may receive the same growth twice. Each
 * prefix captures state before the original method runs and passes it to the matching postfix
 * through Harmony's __state parameter. The postfixes wrap handler calls in try/catch, so a handler
 * exception is logged and does not reach the patched game method.
 */
using HarmonyLib;
using GameNetcodeStuff;

namespace UltimateRevive.Patches
{
    [HarmonyPatch]
    internal static class CadaverBloomPatch
    {
        [HarmonyPatch(typeof(CadaverGrowthAI), "OnEnable")]
        [HarmonyPostfix]
        private static void GrowthOnEnablePostfix(CadaverGrowthAI __instance)
        {
            CadaverBloomHandler.RegisterCadaverGrowth(__instance);
        }

        [HarmonyPatch(typeof(CadaverGrowthAI), "Start")]
        [HarmonyPostfix]
        private static void GrowthStartPostfix(CadaverGrowthAI __instance)
        {
            CadaverBloomHandler.RegisterCadaverGrowth(__instance);
        }

        [HarmonyPatch(typeof(CadaverGrowthAI), "OnDisable")]
        [HarmonyPostfix]
        private static void GrowthOnDisablePostfix(CadaverGrowthAI __instance)
        {
            CadaverBloomHandler.UnregisterCadaverGrowth(__instance);
        }

        [HarmonyPatch(typeof(CadaverBloomAI), "BurstForth")]
        [HarmonyPrefix]
        private static void BurstForthPrefix(
            CadaverBloomAI __instance,
            out bool __state)
        {
            // True only when the bloom had not burst yet before the original ran, so the postfix
            // can tell which call actually performed the burst.
            __state = __instance != null && !__instance.hasBurst;
        }

        [HarmonyPatch(typeof(CadaverBloomAI), "BurstForth")]
        [HarmonyPostfix]
        private static void BurstForthPostfix(
            CadaverBloomAI __instance,
            PlayerControllerB player,
            bool __state)
        {
            try
            {
                // Requires the change from not burst (prefix) to burst (now) and a player; a
                // repeat BurstForth call on an already-burst bloom is ignored.
                if (!__state || __instance == null || !__instance.hasBurst || player == null)
                {
                    return;
                }

                CadaverBloomHandler.OnBurstForth(__instance, player);
            }
            catch (System.Exception e)
            {
                Plugin.Log?.LogError($"[CadaverBloomPatch.BurstForth] {e}");
            }
        }

        /// <summary>
        /// Captured before KillEnemy runs, so the postfix sees these values as they were before the
        /// kill.
        /// </summary>
        private struct KillBloomState
        {
            public PlayerControllerB BurstPlayer;
            public CadaverGrowthAI Growth;
            public int BloomSlot;
        }

        [HarmonyPatch(typeof(CadaverBloomAI), "KillEnemy")]
        [HarmonyPrefix]
        private static void KillEnemyPrefix(
            CadaverBloomAI __instance,
            out KillBloomState __state)
        {
            __state = new KillBloomState
            {
                BurstPlayer = __instance != null ? __instance.burstPlayer : null,
                Growth = CadaverBloomHandler.FindCadaverGrowth(),
                BloomSlot = -1
            };

            if (__state.Growth?.bloomEnemies == null || __instance == null)
            {
                return;
            }

            // Searches by reference identity. BloomSlot stays -1 when the growth or its array is
            // missing or when this bloom is not in the array.
            for (int i = 0; i < __state.Growth.bloomEnemies.Length; i++)
            {
                if (ReferenceEquals(__state.Growth.bloomEnemies[i], __instance))
                {
                    __state.BloomSlot = i;
                    break;
                }
            }
        }

        [HarmonyPatch(typeof(CadaverBloomAI), "KillEnemy")]
        [HarmonyPostfix]
        private static void KillEnemyPostfix(
            CadaverBloomAI __instance,
            KillBloomState __state)
        {
            try
            {
                CadaverBloomHandler.OnBloomKilled(
                    __instance,
                    __state.BurstPlayer,
                    __state.Growth,
                    __state.BloomSlot);
            }
            catch (System.Exception e)
            {
                Plugin.Log?.LogError($"[CadaverBloomPatch.KillEnemy] {e}");
            }
        }
    }
}
