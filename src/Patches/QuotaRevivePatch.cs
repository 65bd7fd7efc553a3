/*
 * Detects scrap newly added to the ship's collected list. The prefix records in __state whether
 * scrapObject was missing from scrapDroppedInShip before vanilla runs. The postfix calls
 * QuotaReviveService.OnScrapCollected only if the scrap is present afterwards, so scrap already in
 * the list, or a call that does not add it, produces no notification.
 */
using System;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace UltimateRevive.Patches
{
    /// <summary>
    /// Notifies Quota Revive when CollectNewScrapForThisRound adds a new scrap
    /// object to scrapDroppedInShip. Vanilla behavior is left unchanged.
    /// </summary>
    [HarmonyPatch(typeof(RoundManager))]
    internal static class QuotaRevivePatch
    {
        [HarmonyPatch(nameof(RoundManager.CollectNewScrapForThisRound))]
        [HarmonyPrefix]
        private static void CollectNewScrapPrefix(RoundManager __instance, GrabbableObject scrapObject, out bool __state)
        {
            __state = false;
            try
            {
                if (__instance == null || scrapObject == null || __instance.scrapDroppedInShip == null)
                    return;
                // An error in this check leaves __state false, so the postfix does nothing.
                __state = !__instance.scrapDroppedInShip.Contains(scrapObject);
            }
            catch { __state = false; }
        }

        [HarmonyPatch(nameof(RoundManager.CollectNewScrapForThisRound))]
        [HarmonyPostfix]
        private static void CollectNewScrapPostfix(RoundManager __instance, GrabbableObject scrapObject, bool __state)
        {
            try
            {
                if (!__state || __instance == null || scrapObject == null || __instance.scrapDroppedInShip == null)
                    return;
                // Re-checked after vanilla so that only an actual insertion counts.
                if (!__instance.scrapDroppedInShip.Contains(scrapObject))
                    return;

                QuotaReviveService.OnScrapCollected(scrapObject);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[QuotaRevivePatch.CollectNewScrapForThisRound] {ex}");
            }
        }
    }
}
