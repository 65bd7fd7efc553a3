/*
 * Hooks the three NetworkManager start methods with prefixes that all funnel into PreparePrefab.
 * This makes TombManager.EnsureNetworkTombPrefabReady run on the manager before any of them starts
 * networking. The phase string only labels the debug and warning logs.
 */
using HarmonyLib;
using Unity.Netcode;

namespace UltimateRevive.Patches
{
    /// <summary>
    /// Prepares the tomb NetworkObject prefab before host, server or client
    /// networking starts.
    ///
    /// Prefix-only: NetworkManager lifecycle behavior is left unchanged.
    /// </summary>
    [HarmonyPatch(typeof(NetworkManager))]
    internal static class NetworkManagerPatch
    {
        [HarmonyPatch(nameof(NetworkManager.StartHost))]
        [HarmonyPrefix]
        private static void StartHostPrefix(NetworkManager __instance)
        {
            PreparePrefab(__instance, nameof(NetworkManager.StartHost));
        }

        [HarmonyPatch(nameof(NetworkManager.StartServer))]
        [HarmonyPrefix]
        private static void StartServerPrefix(NetworkManager __instance)
        {
            PreparePrefab(__instance, nameof(NetworkManager.StartServer));
        }

        [HarmonyPatch(nameof(NetworkManager.StartClient))]
        [HarmonyPrefix]
        private static void StartClientPrefix(NetworkManager __instance)
        {
            PreparePrefab(__instance, nameof(NetworkManager.StartClient));
        }

        private static void PreparePrefab(NetworkManager nm, string phase)
        {
            // A null manager skips preparation with no log.
            if (nm == null)
                return;

            // Failures are caught and logged as warnings, so the start call still proceeds even
            // when the tomb prefab could not be prepared.
            try
            {
                TombManager.EnsureNetworkTombPrefabReady(nm);
                Plugin.DebugLog("[NetworkManagerPatch] Tomb network prefab prepared before " + phase + ".");
            }
            catch (System.Exception ex)
            {
                Plugin.Log?.LogWarning("[NetworkManagerPatch] Prefab prep failed before " + phase + ": " + ex.Message);
            }
        }
    }
}
