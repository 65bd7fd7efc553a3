/*
 * Gives TerminalReviveService a setup hook when the terminal starts and a chance to claim typed
 * commands before the game parses them.
 */
using System;

namespace UltimateRevive.Patches
{
    [HarmonyLib.HarmonyPatch(typeof(Terminal))]
    internal static class TerminalPatch
    {
        // ── Start postfix ─────────────────────────────────────────────────────────
        [HarmonyLib.HarmonyPatch("Start")]
        [HarmonyLib.HarmonyPostfix]
        private static void StartPostfix(Terminal __instance)
        {
            try
            {
                TerminalReviveService.OnTerminalStarted(__instance);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[TerminalPatch.Start] {ex}");
            }
        }

        // ── ParsePlayerSentence prefix ────────────────────────────────────────────
        [HarmonyLib.HarmonyPatch("ParsePlayerSentence")]
        [HarmonyLib.HarmonyPrefix]
        private static bool ParsePlayerSentencePrefix(Terminal __instance, ref TerminalNode __result)
        {
            try
            {
                // When the service claims the command, its node becomes the result and returning
                // false skips the game's parser.
                if (TerminalReviveService.TryHandleCommand(__instance, out TerminalNode node))
                {
                    __result = node;
                    return false; // original 건너뜀
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[TerminalPatch.ParsePlayerSentence] {ex}");
            }

            // Reached for unclaimed commands and after any exception, so vanilla parsing still
            // runs.
            return true;
        }
    }
}
