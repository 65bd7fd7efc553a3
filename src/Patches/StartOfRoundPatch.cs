/*
 * StartOfRound and RoundManager lifecycle hooks drive the mod's revive state. They activate it on
 * start or client connect, register network handlers and push config, and reset per-round state
 * when a game ends or a new level finishes generating. Local disconnect tears it all down. Each
 * ClientRpc hook pairs a prefix and a postfix: the prefix stores in __state whether the RPC body
 * is executing on a client, and the postfix acts only then. Registration and config sending are
 * repeated in coroutines after a short wait.
 */
using System;
using System.Collections;
using System.Reflection;
using Unity.Netcode;
using UnityEngine;

namespace UltimateRevive.Patches
{
    [HarmonyLib.HarmonyPatch(typeof(StartOfRound))]
    internal static class StartOfRoundPatch
    {
        /// <summary>
        /// Resolved once; it is null when Netcode has no such field, which IsClientRpcExecuteStage
        /// treats as always executing.
        /// </summary>
        private static readonly FieldInfo RpcExecStageField =
            HarmonyLib.AccessTools.Field(typeof(NetworkBehaviour), "__rpc_exec_stage");

        internal static bool IsClientRpcExecuteStage(NetworkBehaviour instance)
        {
            if (instance == null)
                return false;

            NetworkManager nm = instance.NetworkManager;
            // A dedicated server that is neither client nor host gets false, so client-side
            // cleanup never runs there.
            if (nm == null || !nm.IsListening || (!nm.IsClient && !nm.IsHost))
                return false;

            if (RpcExecStageField == null)
                return true; // 구버전 netcode 폴백

            try
            {
                // The field holds an enum, so it is converted to int; any nonzero stage counts as
                // executing, and zero counts as the send-side call.
                return Convert.ToInt32(RpcExecStageField.GetValue(instance)) != 0;
            }
            catch
            {
                // A failed read also returns true, so round cleanup leans toward running rather
                // than being skipped.
                return true;
            }
        }

        [HarmonyLib.HarmonyPatch("Start")]
        [HarmonyLib.HarmonyPostfix]
        private static void StartPostfix(StartOfRound __instance)
        {
            try
            {
                // Active is set before anything else, so the guards in the round-end and level
                // postfixes pass from here on.
                ReviveState.Active = true;
                ReviveNetworkManager.TryRegisterHandlers();
                ReviveNetworkManager.SendConfigToAllClients();
                // Passes true here, while the post-landing observation passes false.
                ReviveState.ObserveAllPlayersMaxHealth(true);
                ReviveLimits.InitializeForRound();

                // The coroutine repeats registration and the config send one second later.
                if (__instance != null)
                    __instance.StartCoroutine(RegisterNetworkDelayed());
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[StartOfRoundPatch.Start] {ex}");
            }
        }

        [HarmonyLib.HarmonyPatch("OnClientConnect")]
        [HarmonyLib.HarmonyPostfix]
        private static void OnClientConnectPostfix(StartOfRound __instance, ulong clientId)
        {
            try
            {
                // Here the work is only scheduled: the new client gets its config one second later
                // in SyncNewClientDelayed.
                ReviveState.Active = true;
                if (__instance != null)
                    __instance.StartCoroutine(SyncNewClientDelayed(clientId));
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[StartOfRoundPatch.OnClientConnect] {ex}");
            }
        }

        [HarmonyLib.HarmonyPatch("OnLocalDisconnect")]
        [HarmonyLib.HarmonyPostfix]
        private static void OnLocalDisconnectPostfix()
        {
            try
            {
                // Handlers are unregistered before state is reset, so no incoming message can
                // repopulate state that is being cleared.
                ReviveNetworkManager.UnregisterHandlers();
                UltimateRevive.Compat.LethalBotsCompat.Reset();
                ReviveState.ResetAll();
                ModConfig.ReloadLocalConfig();
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[StartOfRoundPatch.OnLocalDisconnect] {ex}");
            }
        }

        [HarmonyLib.HarmonyPatch("ReviveDeadPlayers")]
        [HarmonyLib.HarmonyPostfix]
        private static void ReviveDeadPlayersPostfix()
        {
            try
            {
                // Skipped before the first StartOfRound.Start or after a disconnect reset.
                if (!ReviveState.Active)
                    return;

                ReviveState.ObserveAllPlayersMaxHealth(true);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[StartOfRoundPatch.ReviveDeadPlayers] {ex}");
            }
        }

        // ── 라운드 종료 정리 ──────────────────────────────────────────────────────

        [HarmonyLib.HarmonyPatch("EndOfGameClientRpc")]
        [HarmonyLib.HarmonyPrefix]
        private static void EndOfGameClientRpcPrefix(StartOfRound __instance, out bool __state)
        {
            // Harmony hands this out value to the postfix of the same class, so the stage is
            // sampled before the RPC body can change anything.
            __state = IsClientRpcExecuteStage(__instance);
        }

        [HarmonyLib.HarmonyPatch("EndOfGameClientRpc")]
        [HarmonyLib.HarmonyPostfix]
        private static void EndOfGameClientRpcPostfix(bool __state)
        {
            try
            {
                // False on the server's send-side call, so the reset runs once per receiving
                // client rather than also at the sending step.
                if (!__state)
                    return;

                if (!ReviveState.Active)
                    return;

                ReviveState.ResetForRound();
                UltimateRevive.Compat.LethalBotsCompat.Reset();
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[StartOfRoundPatch.EndOfGameClientRpc] {ex}");
            }
        }

        /// <summary>
        /// Called only from the RoundManager postfix once a new level has finished generating on a
        /// client.
        /// </summary>
        internal static void OnRoundStarted()
        {
            if (!ReviveState.Active)
                return;

            ReviveState.ResetForRound();
            UltimateRevive.Compat.LethalBotsCompat.Reset();
            ReviveNetworkManager.SendConfigToAllClients();
            // Health is observed 1.5 seconds later so the landing has settled first.
            Plugin.RunCoroutineSafe(ObserveMaxHealthAfterLanding());
        }

        private static IEnumerator RegisterNetworkDelayed()
        {
            yield return new WaitForSeconds(1f);
            try
            {
                ReviveNetworkManager.TryRegisterHandlers();
                ReviveNetworkManager.SendConfigToAllClients();

                // Limits are reinitialized only while the ship is still in orbit, so a late retry
                // cannot reset counts mid-landing.
                if (StartOfRound.Instance != null && !StartOfRound.Instance.shipHasLanded)
                    ReviveLimits.InitializeForRound();
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[StartOfRoundPatch.RegisterNetworkDelayed] {ex}");
            }
        }

        private static IEnumerator SyncNewClientDelayed(ulong clientId)
        {
            yield return new WaitForSeconds(1f);
            try
            {
                ReviveNetworkManager.TryRegisterHandlers();
                ReviveNetworkManager.SendConfigToClient(clientId);

                // Same orbit-only guard as RegisterNetworkDelayed, applied when a client joins.
                if (StartOfRound.Instance != null && !StartOfRound.Instance.shipHasLanded)
                    ReviveLimits.InitializeForRound();
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[StartOfRoundPatch.SyncNewClientDelayed] {ex}");
            }
        }

        private static IEnumerator ObserveMaxHealthAfterLanding()
        {
            yield return new WaitForSeconds(1.5f);
            try
            {
                if (ReviveState.Active)
                    ReviveState.ObserveAllPlayersMaxHealth(false);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[StartOfRoundPatch.ObserveMaxHealthAfterLanding] {ex.Message}");
            }
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(RoundManager))]
    internal static class RoundManagerStartPatch
    {
        [HarmonyLib.HarmonyPatch("FinishGeneratingNewLevelClientRpc")]
        [HarmonyLib.HarmonyPrefix]
        private static void FinishGeneratingNewLevelPrefix(RoundManager __instance, out bool __state)
        {
            __state = StartOfRoundPatch.IsClientRpcExecuteStage(__instance);
        }

        /// <summary>
        /// Last priority makes this run after other postfixes on the same RPC, so round state is
        /// reset after their work.
        /// </summary>
        [HarmonyLib.HarmonyPatch("FinishGeneratingNewLevelClientRpc")]
        [HarmonyLib.HarmonyPostfix]
        [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.Last)]
        private static void FinishGeneratingNewLevelPostfix(bool __state)
        {
            try
            {
                if (!__state)
                    return;

                StartOfRoundPatch.OnRoundStarted();
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[RoundManagerStartPatch.FinishGeneratingNewLevel] {ex}");
            }
        }
    }
}
