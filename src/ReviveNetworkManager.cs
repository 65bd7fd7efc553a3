/*
 * Carries revive traffic between a Unity Netcode host and its clients as named custom messages,
 * and keeps the host-side state that times cooperative revives. Clients send hold begin/cancel,
 * revive and terminal-revive requests to the server. The server resolves which player sent each
 * request, records holds per reviver, folds them into one progress snapshot per target, broadcasts
 * that snapshot, and finally validates the revive and broadcasts the result. Clients extrapolate
 * the last snapshot with network time and the co-op multiplier to draw live progress. Handlers
 * must be registered through TryRegisterHandlers before any message arrives. The host also pushes
 * its settings to clients as a flat binary payload, so writer and reader must keep the same field
 * order.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using TMPro;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace UltimateRevive
{
    /// <summary>
    /// Handles explicit network messages for revive actions.
    /// This makes both dead-player and masked-player revives networked.
    ///
    /// Server-side hold state (cooperative revive semantics):
    /// - Each reviver reports a hold via NotifyBeginReviveHold while charging
    /// - Every reviver may charge even if others are already charging
    /// - Hold entries expire when their reviver is gone or the hold is too old
    /// - Once the revive completes, ALL active hold entries on that target are cleared
    ///   on the server and the cleared progress is broadcast to the clients
    /// - When multiple holders remain, the target's shared charge rate is multiplied by
    ///   ComputeCoopSpeedMultiplier
    /// </summary>
    public static class ReviveNetworkManager
    {
        /// <summary>
        /// Peers match handlers by exact string, so a sender and a receiver only talk when both use
        /// the identical name, suffix included.
        /// </summary>
        private const string RequestReviveMessage = "UltimateRevive.RequestRevive.v3";
        private const string RequestTerminalReviveMessage = "UltimateRevive.RequestTerminalRevive.v1";
        private const string TerminalReviveResultMessage = "UltimateRevive.TerminalReviveResult.v1";
        private const string SyncFakeReviveMaskedMessage = "UltimateRevive.SyncFakeReviveMasked.v1";
        private const string BeginReviveHoldMessage = "UltimateRevive.BeginReviveHold.v1";
        private const string CancelReviveHoldMessage = "UltimateRevive.CancelReviveHold.v1";
        private const string SyncReviveProgressMessage = "UltimateRevive.SyncReviveProgress.v1";
        private const string PerformReviveMessage = "UltimateRevive.PerformRevive.v4";
        private const string RejectReviveMessage = "UltimateRevive.RejectRevive.v3";

        // Host -> clients
        private const string SyncConfigMessage = "UltimateRevive.SyncConfig.v7";
        // Client -> host
        private const string RequestConfigMessage = "UltimateRevive.RequestConfig.v1";
        /// <summary>
        /// Config writers are created at exactly this size with no larger maximum, so every field
        /// of WriteConfigPayload, including the 512-byte tomb path string, must fit inside it or
        /// the write fails.
        /// </summary>
        private const int ConfigWriterSize = 2048;

        /// <summary>
        /// Set by TryRegisterHandlers and cleared by UnregisterHandlers, so repeated calls neither
        /// register twice nor unregister handlers that were never added.
        /// </summary>
        private static bool _registered;

        /// <summary>
        /// Soft co-op speedup: total charge multiplier = 1 + (holders - 1) * bonusPerExtraPlayer.
        /// One holder => 1.0x.
        /// </summary>
        public static float ComputeCoopSpeedMultiplier(int holderCount)
        {
            // With the feature off, or one or no holder, the rate is plain 1.0. Example: bonus
            // 0.25 and 3 holders gives 1 + 2 * 0.25 = 1.5. A negative configured bonus is clamped
            // to 0, so extra holders can never slow the charge.
            if (!ModConfig.EnableCoopReviveSpeedup || holderCount <= 1)
            {
                return 1f;
            }

            float bonus = Mathf.Max(0f, ModConfig.CoopReviveSpeedBonusPerPlayer);
            return 1f + (holderCount - 1) * bonus;
        }

        /// <summary>
        /// On the server the snapshot comes from RecomputeAndBroadcastServerProgress; on clients it
        /// comes from OnSyncReviveProgress, so this reflects the last broadcast rather than local
        /// input.
        /// </summary>
        public static bool HasActiveHoldOnTarget(int targetPlayerClientId)
        {
            return SharedProgressByTarget.TryGetValue(targetPlayerClientId, out SharedReviveProgress p) && p != null && p.HolderCount > 0;
        }

        /// <summary>
        /// With a snapshot, progress is the stored seconds plus elapsed network time times the
        /// co-op multiplier. Example: 1.0s stored at server time 10.0, now 10.5, 2 holders with
        /// bonus 0.5 gives 1.0 + 0.5 * 1.5 = 1.75. Without a snapshot it falls back to the caller's
        /// local Time.time start and reports a single holder.
        /// </summary>
        public static float GetLiveHoldProgress(int targetPlayerClientId, float localHoldStartedAt, out int holderCount)
        {
            if (SharedProgressByTarget.TryGetValue(targetPlayerClientId, out SharedReviveProgress shared) && shared != null && shared.HolderCount > 0)
            {
                holderCount = shared.HolderCount;
                double networkNow = ReviveRules.GetNetworkNow();
                // Elapsed is clamped at zero so a local network clock slightly behind the server
                // stamp cannot make progress run backwards.
                double elapsed = System.Math.Max(0d, networkNow - shared.UpdatedAtServerTime);
                float multiplier = ComputeCoopSpeedMultiplier(holderCount);
                return Mathf.Max(0f, shared.ProgressSeconds + (float)(elapsed * multiplier));
            }

            holderCount = 1;
            return Mathf.Max(0f, Time.time - localHoldStartedAt);
        }

        /// <summary>
        /// Drops every hold, snapshot and idempotency stamp at once without sending anything, so
        /// clients keep whatever snapshot they last received until a new broadcast arrives.
        /// </summary>
        public static void ResetActiveHolds()
        {
            ActiveServerHolds.Clear();
            SharedProgressByTarget.Clear();
            RecentlyRevivedServerTime.Clear();
        }

        /// <summary>
        /// Ends all charging on a target: removes its snapshot and every reviver record pointing at
        /// it, then tells clients to drop their snapshot too.
        /// </summary>
        public static void ClearActiveHoldsForTarget(int targetPlayerClientId)
        {
            bool hadSharedProgress = SharedProgressByTarget.Remove(targetPlayerClientId);

            if (ActiveServerHolds.Count > 0)
            {
                // Keys are collected first and removed afterwards because removing from a
                // Dictionary while enumerating it throws; the list is only allocated when a match
                // exists.
                List<int> keysToRemove = null;

                foreach (KeyValuePair<int, ActiveHoldRecord> pair in ActiveServerHolds)
                {
                    if (pair.Value != null && pair.Value.TargetPlayerClientId == targetPlayerClientId)
                    {
                        if (keysToRemove == null)
                        {
                            keysToRemove = new List<int>();
                        }

                        keysToRemove.Add(pair.Key);
                    }
                }

                if (keysToRemove != null)
                {
                    for (int i = 0; i < keysToRemove.Count; i++)
                    {
                        ActiveServerHolds.Remove(keysToRemove[i]);
                    }
                }
            }

            // Only the server broadcasts, and only when a snapshot existed; zero holders makes
            // OnSyncReviveProgress remove the client's entry.
            if (hadSharedProgress && NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer)
            {
                BroadcastReviveProgress(targetPlayerClientId, 0f, 0, ReviveRules.GetNetworkNow());
            }
        }

        /// <summary>
        /// Returns early without marking itself registered when the messaging manager does not
        /// exist yet, so a caller can simply call again later. Setting ReviveState.Active here
        /// matters because RecordServerHoldStart refuses holds while it is false.
        /// </summary>
        public static void TryRegisterHandlers()
        {
            NetworkManager networkManager = NetworkManager.Singleton;

            if (_registered || networkManager?.CustomMessagingManager == null)
            {
                return;
            }

            CustomMessagingManager messaging = networkManager.CustomMessagingManager;

            messaging.RegisterNamedMessageHandler(RequestReviveMessage, OnRequestRevive);
            messaging.RegisterNamedMessageHandler(RequestTerminalReviveMessage, OnRequestTerminalRevive);
            messaging.RegisterNamedMessageHandler(TerminalReviveResultMessage, OnTerminalReviveResult);
            messaging.RegisterNamedMessageHandler(SyncFakeReviveMaskedMessage, OnSyncFakeReviveMasked);
            messaging.RegisterNamedMessageHandler(BeginReviveHoldMessage, OnBeginReviveHold);
            messaging.RegisterNamedMessageHandler(CancelReviveHoldMessage, OnCancelReviveHold);
            messaging.RegisterNamedMessageHandler(SyncReviveProgressMessage, OnSyncReviveProgress);
            messaging.RegisterNamedMessageHandler(PerformReviveMessage, OnPerformRevive);
            messaging.RegisterNamedMessageHandler(RejectReviveMessage, OnRejectRevive);
            messaging.RegisterNamedMessageHandler(SyncConfigMessage, OnSyncConfig);
            messaging.RegisterNamedMessageHandler(RequestConfigMessage, OnRequestConfig);
            // Death-state messages have their own handlers, registered and unregistered together
            // with these so both sets share one lifetime.
            DeathStateSync.RegisterHandlers();

            _registered = true;
            ReviveState.Active = true;
            Plugin.Log?.LogInfo("[Network] Custom messaging handlers registered.");

            // A machine that joins as a client (not host) asks the host for its
            // authoritative settings. The host answers with SendConfigToClient.
            if (!networkManager.IsServer && networkManager.IsListening)
            {
                // Runs only for a listening non-host peer; the host answers through
                // OnRequestConfig and SendConfigToClient.
                RequestConfigFromHost();
            }
        }

        /// <summary>
        /// Local hold, snapshot and idempotency state is cleared even when the messaging manager is
        /// already gone, so a later session starts empty.
        /// </summary>
        public static void UnregisterHandlers()
        {
            if (!_registered)
            {
                return;
            }

            CustomMessagingManager messaging = NetworkManager.Singleton?.CustomMessagingManager;

            if (messaging != null)
            {
                messaging.UnregisterNamedMessageHandler(RequestReviveMessage);
                messaging.UnregisterNamedMessageHandler(RequestTerminalReviveMessage);
                messaging.UnregisterNamedMessageHandler(TerminalReviveResultMessage);
                messaging.UnregisterNamedMessageHandler(SyncFakeReviveMaskedMessage);
                messaging.UnregisterNamedMessageHandler(BeginReviveHoldMessage);
                messaging.UnregisterNamedMessageHandler(CancelReviveHoldMessage);
                messaging.UnregisterNamedMessageHandler(SyncReviveProgressMessage);
                messaging.UnregisterNamedMessageHandler(PerformReviveMessage);
                messaging.UnregisterNamedMessageHandler(RejectReviveMessage);
                messaging.UnregisterNamedMessageHandler(SyncConfigMessage);
                messaging.UnregisterNamedMessageHandler(RequestConfigMessage);
            }

            DeathStateSync.UnregisterHandlers();

            ActiveServerHolds.Clear();
            SharedProgressByTarget.Clear();
            RecentlyRevivedServerTime.Clear();
            _registered = false;
            ReviveState.Active = false;
            Plugin.Log?.LogInfo("[Network] Custom messaging handlers unregistered.");
        }

        // ---------------------------------------------------------------
        //  Host settings synchronization (host is authoritative).
        //  The host pushes its settings to clients and every client
        //  applies them.
        // ---------------------------------------------------------------

        /// <summary>Client -> host: request an authoritative config push.</summary>
        public static void RequestConfigFromHost()
        {
            // The request carries a single marker byte; OnRequestConfig never reads it, the
            // message name alone triggers the reply.
            NetworkManager networkManager = NetworkManager.Singleton;

            if (!PlayerLookup.IsNetworkReady() || networkManager.IsServer)
            {
                return;
            }

            using (FastBufferWriter writer = new FastBufferWriter(4, Allocator.Temp))
            {
                byte marker = 1;
                writer.WriteValueSafe(marker);

                networkManager.CustomMessagingManager.SendNamedMessage(
                    RequestConfigMessage,
                    NetworkManager.ServerClientId,
                    writer,
                    NetworkDelivery.ReliableSequenced);

                Plugin.DebugLog("[Network] Requested host configuration.");
            }
        }

        /// <summary>Host only: send this host's settings to one client.</summary>
        private static void OnRequestConfig(ulong senderClientId, FastBufferReader reader)
        {
            NetworkManager networkManager = NetworkManager.Singleton;

            // The host ignores requests from its own id because it already owns the settings being
            // sent.
            if (networkManager == null || !networkManager.IsServer || senderClientId == NetworkManager.ServerClientId)
            {
                return;
            }

            SendConfigToClient(senderClientId);
        }

        /// <summary>Host only: re-send this host's current settings to every client.</summary>
        public static void SendConfigToAllClients()
        {
            NetworkManager networkManager = NetworkManager.Singleton;

            if (!PlayerLookup.IsNetworkReady() || !networkManager.IsServer)
            {
                return;
            }

            // The host is left out of the recipients since its settings are the source; with no
            // other client connected nothing is sent.
            List<ulong> targets = new List<ulong>();

            foreach (ulong clientId in networkManager.ConnectedClientsIds)
            {
                if (clientId != NetworkManager.ServerClientId)
                {
                    targets.Add(clientId);
                }
            }

            if (targets.Count == 0)
            {
                return;
            }

            using (FastBufferWriter writer = new FastBufferWriter(ConfigWriterSize, Allocator.Temp))
            {
                WriteConfigPayload(writer);

                networkManager.CustomMessagingManager.SendNamedMessage(
                    SyncConfigMessage,
                    targets,
                    writer,
                    NetworkDelivery.ReliableSequenced);

                Plugin.DebugLog($"[Network] Config synced to {targets.Count} client(s).");
            }
        }

        /// <summary>Host only: push this host's settings to a single client.</summary>
        public static void SendConfigToClient(ulong targetClientId)
        {
            NetworkManager networkManager = NetworkManager.Singleton;

            if (!PlayerLookup.IsNetworkReady() || !networkManager.IsServer || targetClientId == NetworkManager.ServerClientId)
            {
                return;
            }

            // Same payload as SendConfigToAllClients but addressed to one client, used to answer a
            // joining client's request.
            using (FastBufferWriter writer = new FastBufferWriter(ConfigWriterSize, Allocator.Temp))
            {
                WriteConfigPayload(writer);

                networkManager.CustomMessagingManager.SendNamedMessage(
                    SyncConfigMessage,
                    targetClientId,
                    writer,
                    NetworkDelivery.ReliableSequenced);

                Plugin.DebugLog($"[Network] Config synced to client {targetClientId}.");
            }
        }

        /// <summary>
        /// On the host the hold is recorded directly; on a client the reviver id and target id, two
        /// ints in an 8-byte buffer, go to the server. A negative target or no resolvable reviver
        /// sends nothing, and the reviver defaults to the local player.
        /// </summary>
        public static void NotifyBeginReviveHold(int targetPlayerClientId, PlayerControllerB reviver = null)
        {
            if (!PlayerLookup.IsNetworkReady() || targetPlayerClientId < 0)
            {
                return;
            }

            PlayerControllerB actualReviver = reviver ?? GameNetworkManager.Instance?.localPlayerController;
            if (actualReviver == null)
            {
                return;
            }

            int reviverPlayerId = (int)actualReviver.playerClientId;

            if (NetworkManager.Singleton.IsServer)
            {
                RecordServerHoldStart(reviverPlayerId, targetPlayerClientId);
                return;
            }

            using (FastBufferWriter writer = new FastBufferWriter(8, Allocator.Temp))
            {
                writer.WriteValueSafe(reviverPlayerId);
                writer.WriteValueSafe(targetPlayerClientId);

                NetworkManager.Singleton.CustomMessagingManager.SendNamedMessage(
                    BeginReviveHoldMessage,
                    NetworkManager.ServerClientId,
                    writer,
                    NetworkDelivery.ReliableSequenced);
            }
        }

        /// <summary>
        /// Mirror of NotifyBeginReviveHold: the host clears its own record directly, while a client
        /// sends the same two ints so the server can clear it.
        /// </summary>
        public static void NotifyCancelReviveHold(int targetPlayerClientId, PlayerControllerB reviver = null)
        {
            if (!PlayerLookup.IsNetworkReady() || targetPlayerClientId < 0)
            {
                return;
            }

            PlayerControllerB actualReviver = reviver ?? GameNetworkManager.Instance?.localPlayerController;
            if (actualReviver == null)
            {
                return;
            }

            int reviverPlayerId = (int)actualReviver.playerClientId;

            if (NetworkManager.Singleton.IsServer)
            {
                ClearServerHold(reviverPlayerId, targetPlayerClientId);
                return;
            }

            using (FastBufferWriter writer = new FastBufferWriter(8, Allocator.Temp))
            {
                writer.WriteValueSafe(reviverPlayerId);
                writer.WriteValueSafe(targetPlayerClientId);

                NetworkManager.Singleton.CustomMessagingManager.SendNamedMessage(
                    CancelReviveHoldMessage,
                    NetworkManager.ServerClientId,
                    writer,
                    NetworkDelivery.ReliableSequenced);
            }
        }

        /// <summary>
        /// The claimed reviver id is only a hint; TryResolveSenderReviverId decides which player
        /// the sender really controls. A short or malformed payload makes ReadValueSafe throw,
        /// which is caught and logged here.
        /// </summary>
        private static void OnBeginReviveHold(ulong senderClientId, FastBufferReader reader)
        {
            try
            {
                NetworkManager networkManager = NetworkManager.Singleton;
                if (networkManager == null || !networkManager.IsServer)
                {
                    return;
                }

                reader.ReadValueSafe(out int claimedReviverId);
                reader.ReadValueSafe(out int targetPlayerClientId);

                if (!TryResolveSenderReviverId(senderClientId, claimedReviverId, out int resolvedReviverId))
                {
                    return;
                }

                RecordServerHoldStart(resolvedReviverId, targetPlayerClientId);
            }
            catch (System.Exception ex)
            {
                Plugin.Log?.LogError($"[Network] OnBeginReviveHold exception: {ex}");
            }
        }

        private static void OnCancelReviveHold(ulong senderClientId, FastBufferReader reader)
        {
            try
            {
                NetworkManager networkManager = NetworkManager.Singleton;
                if (networkManager == null || !networkManager.IsServer)
                {
                    return;
                }

                reader.ReadValueSafe(out int claimedReviverId);
                reader.ReadValueSafe(out int targetPlayerClientId);

                if (!TryResolveSenderReviverId(senderClientId, claimedReviverId, out int resolvedReviverId))
                {
                    return;
                }

                ClearServerHold(resolvedReviverId, targetPlayerClientId);
            }
            catch (System.Exception ex)
            {
                Plugin.Log?.LogError($"[Network] OnCancelReviveHold exception: {ex}");
            }
        }

        /// <summary>
        /// Holds are keyed by reviver, so a reviver charges at most one target. The old record is
        /// removed before any check, so even a begin that is refused below ends the reviver's
        /// previous hold, and beginning again on the same target restarts its start time.
        /// </summary>
        private static void RecordServerHoldStart(int reviverPlayerId, int targetPlayerId)
        {
            int previousTarget = -1;
            if (ActiveServerHolds.TryGetValue(reviverPlayerId, out ActiveHoldRecord previous) && previous != null)
            {
                previousTarget = previous.TargetPlayerClientId;
            }

            ActiveServerHolds.Remove(reviverPlayerId);

            // Switching to a different target recomputes the old one so its holder count and rate
            // drop at once.
            if (previousTarget >= 0 && previousTarget != targetPlayerId)
            {
                RecomputeAndBroadcastServerProgress(previousTarget);
            }

            // Do not accept a new hold on an already-dead target past the revive window
            // (the normal gate at ProcessReviveRequest will reject with "time expired").
            if (!ReviveState.Active || !ReviveState.TryGetEntry(targetPlayerId, out PlayerDeathEntry entry) || entry.DeathType == DeathType.None)
            {
                // No hold is recorded while ReviveState is inactive, or for a target with no death
                // entry or with DeathType.None.
                return;
            }

            // The expiry window is only enforced for the first holder; once someone is already
            // charging, later helpers may join even past the window. Example: window 30s, died at
            // 100.0; a first begin at 130.2 is accepted, at 130.3 it is ignored because 30.3
            // exceeds 30 + 0.25.
            double networkNow = ReviveRules.GetNetworkNow();
            if (!HasActiveHoldOnTarget(targetPlayerId)
                && !ModConfig.InfiniteReviveTime
                && entry.TimeDiedAt > 0d)
            {
                double elapsed = networkNow - entry.TimeDiedAt;
                const double revivalGraceSeconds = 0.25d;
                if (elapsed > ModConfig.TimeUntilCannotBeRevived + revivalGraceSeconds)
                {
                    Plugin.DebugLog($"[Network] Ignored BeginReviveHold reviver={reviverPlayerId} target={targetPlayerId} (already expired elapsed={elapsed:0.00}s)");
                    return;
                }
            }

            // Start time is network time so it can be compared with the server-stamped snapshot
            // and with ConsumeValidServerHold.
            ActiveServerHolds[reviverPlayerId] = new ActiveHoldRecord
            {
                TargetPlayerClientId = targetPlayerId,
                StartedAtServerTime = networkNow
            };

            // Recomputing after insertion counts the new holder and publishes the new rate to
            // clients.
            RecomputeAndBroadcastServerProgress(targetPlayerId);
            Plugin.DebugLog($"[Network] Recorded BeginReviveHold reviver={reviverPlayerId} target={targetPlayerId}");
        }

        /// <summary>
        /// A negative target acts as a wildcard clearing whatever the reviver holds; a record for a
        /// different target is left alone.
        /// </summary>
        private static void ClearServerHold(int reviverPlayerId, int targetPlayerId)
        {
            if (ActiveServerHolds.TryGetValue(reviverPlayerId, out ActiveHoldRecord record) && record != null)
            {
                if (targetPlayerId < 0 || record.TargetPlayerClientId == targetPlayerId)
                {
                    int affectedTarget = record.TargetPlayerClientId;
                    ActiveServerHolds.Remove(reviverPlayerId);
                    RecomputeAndBroadcastServerProgress(affectedTarget);
                }
            }
        }

        /// <summary>
        /// Rebuilds one target's snapshot. Holds on this target whose reviver is missing, dead or
        /// disconnected, or whose age is outside the freshness window, are pruned. Progress accrued
        /// since the last snapshot is folded in at the old holder count's rate, then the new count
        /// is stored with the current time, so a rate change applies only from now on. Other
        /// targets are not touched.
        /// </summary>
        private static void RecomputeAndBroadcastServerProgress(int targetPlayerId)
        {
            if (targetPlayerId < 0)
            {
                return;
            }

            double networkNow = ReviveRules.GetNetworkNow();

            int validHolderCount = 0;
            List<int> expiredHoldersToClear = null;

            foreach (KeyValuePair<int, ActiveHoldRecord> pair in ActiveServerHolds)
            {
                ActiveHoldRecord record = pair.Value;
                if (record == null || record.TargetPlayerClientId != targetPlayerId)
                {
                    continue;
                }

                PlayerControllerB reviverPlayer = PlayerLookup.GetPlayerByClientId(pair.Key);
                // The reviver may have died or disconnected without its hold being
                // removed from ActiveServerHolds; guard for that too.
                bool reviverAvailable = reviverPlayer != null
                    && reviverPlayer.isPlayerDead == false
                    && reviverPlayer.disconnectedMidGame == false;

                double holdDuration = networkNow - record.StartedAtServerTime;
                // Fresh means started no more than 0.5s in the future and no older than max(1,
                // ReviveTime) + 4. Example: ReviveTime 5 prunes holds older than 9 seconds.
                bool holdFresh = holdDuration >= -0.5d && holdDuration <= Mathf.Max(1f, ModConfig.ReviveTime) + 4d;

                if (!reviverAvailable || !holdFresh)
                {
                    if (expiredHoldersToClear == null)
                    {
                        expiredHoldersToClear = new List<int>();
                    }

                    expiredHoldersToClear.Add(pair.Key);
                    continue;
                }

                validHolderCount++;
            }

            if (expiredHoldersToClear != null)
            {
                for (int i = 0; i < expiredHoldersToClear.Count; i++)
                {
                    ActiveServerHolds.Remove(expiredHoldersToClear[i]);
                }
            }

            // With no valid holder the snapshot is dropped and zero is broadcast, so charging on
            // this target restarts from 0 on the next begin.
            if (validHolderCount <= 0)
            {
                SharedProgressByTarget.Remove(targetPlayerId);
                BroadcastReviveProgress(targetPlayerId, 0f, 0, networkNow);
                return;
            }

            float currentProgress = 0f;
            if (SharedProgressByTarget.TryGetValue(targetPlayerId, out SharedReviveProgress shared) && shared != null && shared.HolderCount > 0)
            {
                // Example: 2.0s stored at t=20 with one holder; a second holder recomputes at
                // t=21, giving 2.0 + 1 * 1.0 = 3.0, stored with count 2 and stamp 21. The total is
                // clamped to max(0.1, ReviveTime).
                double elapsed = System.Math.Max(0d, networkNow - shared.UpdatedAtServerTime);
                float multiplier = ComputeCoopSpeedMultiplier(shared.HolderCount);
                currentProgress = Mathf.Clamp(shared.ProgressSeconds + (float)(elapsed * multiplier), 0f, Mathf.Max(0.1f, ModConfig.ReviveTime));
            }

            SharedProgressByTarget[targetPlayerId] = new SharedReviveProgress
            {
                ProgressSeconds = currentProgress,
                HolderCount = validHolderCount,
                UpdatedAtServerTime = networkNow
            };

            BroadcastReviveProgress(targetPlayerId, currentProgress, validHolderCount, networkNow);
        }

        /// <summary>
        /// Sends one target's snapshot to every non-host client; the host reads its own dictionary
        /// directly. Payload is int, float, int, double (20 bytes) in a 32-byte buffer, read back
        /// in the same order by OnSyncReviveProgress.
        /// </summary>
        private static void BroadcastReviveProgress(int targetPlayerId, float progressSeconds, int holderCount, double serverTime)
        {
            NetworkManager networkManager = NetworkManager.Singleton;

            if (!PlayerLookup.IsNetworkReady() || !networkManager.IsServer)
            {
                return;
            }

            List<ulong> targets = new List<ulong>();

            foreach (ulong clientId in networkManager.ConnectedClientsIds)
            {
                if (clientId != NetworkManager.ServerClientId)
                {
                    targets.Add(clientId);
                }
            }

            if (targets.Count == 0)
            {
                return;
            }

            using (FastBufferWriter writer = new FastBufferWriter(32, Allocator.Temp))
            {
                writer.WriteValueSafe(targetPlayerId);
                writer.WriteValueSafe(progressSeconds);
                writer.WriteValueSafe(holderCount);
                writer.WriteValueSafe(serverTime);

                networkManager.CustomMessagingManager.SendNamedMessage(
                    SyncReviveProgressMessage,
                    targets,
                    writer,
                    NetworkDelivery.ReliableSequenced);
            }
        }

        /// <summary>
        /// Accepted only on a client and only from the server id. The server's time stamp is stored
        /// unchanged, and GetLiveHoldProgress extrapolates from it against the local network time.
        /// </summary>
        private static void OnSyncReviveProgress(ulong senderClientId, FastBufferReader reader)
        {
            try
            {
                NetworkManager networkManager = NetworkManager.Singleton;

                if (networkManager == null || networkManager.IsServer || senderClientId != NetworkManager.ServerClientId)
                {
                    return;
                }

                reader.ReadValueSafe(out int targetPlayerId);
                reader.ReadValueSafe(out float progressSeconds);
                reader.ReadValueSafe(out int holderCount);
                reader.ReadValueSafe(out double serverTime);

                // Zero or fewer holders means charging stopped, so the entry is removed instead of
                // stored.
                if (holderCount <= 0)
                {
                    SharedProgressByTarget.Remove(targetPlayerId);
                    return;
                }

                SharedProgressByTarget[targetPlayerId] = new SharedReviveProgress
                {
                    ProgressSeconds = Mathf.Max(0f, progressSeconds),
                    HolderCount = holderCount,
                    UpdatedAtServerTime = serverTime
                };
            }
            catch (System.Exception ex)
            {
                Plugin.Log?.LogError($"[Network] OnSyncReviveProgress exception: {ex}");
            }
        }

        /// <summary>
        /// One-shot check used when a revive is requested: the reviver's record is always removed
        /// and its target recomputed, valid or not. Returns true only if the hold was on this
        /// target and its age lies between 0 and max(1, ReviveTime) + 3; ReviveTime 5 gives an
        /// 8-second limit, one second tighter than the pruning window.
        /// </summary>
        private static bool ConsumeValidServerHold(int reviverPlayerId, int targetPlayerId)
        {
            if (!ActiveServerHolds.TryGetValue(reviverPlayerId, out ActiveHoldRecord record) || record == null)
            {
                return false;
            }

            // Remove it either way so a stale hold cannot be reused later, and recompute its
            // target so the shared snapshot no longer counts it.
            ActiveServerHolds.Remove(reviverPlayerId);
            RecomputeAndBroadcastServerProgress(record.TargetPlayerClientId);

            if (record.TargetPlayerClientId != targetPlayerId)
            {
                return false;
            }

            double networkNow = ReviveRules.GetNetworkNow();
            double ageSeconds = networkNow - record.StartedAtServerTime;

            // Hold must be recent & still inside total required time window plus slack
            double maxAge = Mathf.Max(1f, ModConfig.ReviveTime) + 3d;
            return ageSeconds >= 0d && ageSeconds <= maxAge;
        }

        /// <summary>
        /// On the host the request is processed in place with the server id as requester, so
        /// rejections appear as a local tip; a client sends reviver and target ids to the server.
        /// </summary>
        public static void RequestRevive(int targetPlayerClientId, PlayerControllerB reviver = null)
        {
            if (!PlayerLookup.IsNetworkReady())
            {
                ShowLocalTip("Revive failed", "Network is not ready.", true);
                return;
            }

            PlayerControllerB actualReviver = reviver ?? GameNetworkManager.Instance?.localPlayerController;
            if (actualReviver == null)
            {
                return;
            }

            int reviverPlayerId = (int)actualReviver.playerClientId;

            if (NetworkManager.Singleton.IsServer)
            {
                ProcessReviveRequest(reviverPlayerId, targetPlayerClientId, NetworkManager.ServerClientId);
                return;
            }

            using (FastBufferWriter writer = new FastBufferWriter(8, Allocator.Temp))
            {
                writer.WriteValueSafe(reviverPlayerId);
                writer.WriteValueSafe(targetPlayerClientId);

                NetworkManager.Singleton.CustomMessagingManager.SendNamedMessage(
                    RequestReviveMessage,
                    NetworkManager.ServerClientId,
                    writer,
                    NetworkDelivery.ReliableSequenced);
            }
        }

        /// <summary>
        /// When the sender cannot be tied to a player the sender gets an explicit rejection rather
        /// than silence.
        /// </summary>
        private static void OnRequestRevive(ulong senderClientId, FastBufferReader reader)
        {
            try
            {
                NetworkManager networkManager = NetworkManager.Singleton;
                if (networkManager == null || !networkManager.IsServer)
                {
                    return;
                }

                reader.ReadValueSafe(out int claimedReviverId);
                reader.ReadValueSafe(out int targetPlayerClientId);

                if (!TryResolveSenderReviverId(senderClientId, claimedReviverId, out int resolvedReviverId))
                {
                    SendReject(senderClientId, "reviver invalid");
                    return;
                }

                Plugin.DebugLog($"[Network] OnRequestRevive sender={senderClientId} reviver={resolvedReviverId} target={targetPlayerClientId}");
                ProcessReviveRequest(resolvedReviverId, targetPlayerClientId, senderClientId);
            }
            catch (System.Exception ex)
            {
                Plugin.Log?.LogError($"[Network] OnRequestRevive exception: {ex}");
            }
        }

        /// <summary>
        /// Host requests are trusted as claimed if non-negative. For a client, the first player
        /// whose NetworkObject the sender owns wins, whatever id was claimed; the claimed id is
        /// accepted only when that player is also owned by the sender. Otherwise returns false with
        /// -1.
        /// </summary>
        private static bool TryResolveSenderReviverId(ulong senderClientId, int claimedReviverId, out int resolvedReviverId)
        {
            resolvedReviverId = -1;

            if (senderClientId == NetworkManager.ServerClientId)
            {
                resolvedReviverId = claimedReviverId;
                return claimedReviverId >= 0;
            }

            // Prefer the player whose NetworkObject is owned by the sender
            PlayerControllerB[] allPlayers = StartOfRound.Instance?.allPlayerScripts;
            if (allPlayers != null)
            {
                for (int i = 0; i < allPlayers.Length; i++)
                {
                    PlayerControllerB candidate = allPlayers[i];
                    if (candidate?.NetworkObject != null && candidate.NetworkObject.OwnerClientId == senderClientId)
                    {
                        resolvedReviverId = (int)candidate.playerClientId;
                        return true;
                    }
                }
            }

            PlayerControllerB byClaimed = PlayerLookup.GetPlayerByClientId(claimedReviverId);
            if (byClaimed?.NetworkObject != null && byClaimed.NetworkObject.OwnerClientId == senderClientId)
            {
                resolvedReviverId = claimedReviverId;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Order matters: duplicate guard, living reviver, consuming the hold, rule check, target
        /// lookup, site choice, limits, idempotency stamp, hold clearing, broadcast. The hold is
        /// consumed before CanRevivePlayer, so a rejected request still spends it.
        /// </summary>
        private static void ProcessReviveRequest(int reviverPlayerClientId, int targetPlayerClientId, ulong requestingNetworkClientId)
        {
            // Idempotency: completed revives must not distribute twice
            if (RecentlyRevivedServerTime.TryGetValue(targetPlayerClientId, out double recent)
                && ReviveRules.GetNetworkNow() - recent < 2.0)
            {
                // A repeat within 2 seconds of a completed revive is dropped silently; only the
                // reviver's hold is cleared and no rejection is sent. Example: revived at t=50, a
                // retry at t=51.5 is ignored, one at t=52.1 is processed again.
                ClearServerHold(reviverPlayerClientId, targetPlayerClientId);
                return;
            }

            PlayerControllerB reviverPlayer = PlayerLookup.GetPlayerByClientId(reviverPlayerClientId);
            if (reviverPlayer == null || reviverPlayer.isPlayerDead)
            {
                SendReject(requestingNetworkClientId, "reviver invalid");
                return;
            }

            bool hasValidServerHold = ConsumeValidServerHold(reviverPlayerClientId, targetPlayerClientId);

            if (!ReviveRules.CanRevivePlayer(
                targetPlayerClientId,
                reviverPlayer,
                false,
                out string rejectReason,
                false,
                hasValidServerHold))
            {
                Plugin.DebugLog($"[Network] Reject target={targetPlayerClientId} reviver={reviverPlayerClientId} reason={rejectReason}");
                SendReject(requestingNetworkClientId, rejectReason);

                // An expired timer triggers a death-state resync so clients update their view of
                // this dead player.
                if (rejectReason == "time expired")
                {
                    DeathStateSync.SendToClients(targetPlayerClientId);
                }

                return;
            }

            PlayerControllerB targetPlayer = PlayerLookup.GetPlayerByClientId(targetPlayerClientId);
            if (targetPlayer == null)
            {
                SendReject(requestingNetworkClientId, "target missing");
                return;
            }

            // Prefer the position of the synchronized death entry; fall back to the
            // reviver's own position when there is no entry.
            ReviveState.TryGetEntry(targetPlayerClientId, out PlayerDeathEntry postRevalidationEntry);
            // Position starts from the death entry when one exists, otherwise the reviver's
            // position.
            Vector3 revivePosition = postRevalidationEntry != null
                ? postRevalidationEntry.GetCurrentPosition()
                : reviverPlayer.transform.position;

            // Pick a LIVING player at the revive site: the reviver if it is controlled and
            // alive, otherwise the closest alive player to the revive position.
            PlayerControllerB atReviveSite = reviverPlayer.isPlayerControlled && !reviverPlayer.isPlayerDead
                ? reviverPlayer
                : PlayerLookup.GetClosestAlivePlayer(revivePosition);

            // Area flags default to the target's own state; a living player found at the site
            // overrides both position and flags so the revived player lands in the same area as
            // that player.
            bool revivedInsideFactory = targetPlayer.isInsideFactory;
            bool revivedInHangarShipRoom = targetPlayer.isInHangarShipRoom;
            bool revivedInElevator = targetPlayer.isInElevator;
            if (atReviveSite != null && atReviveSite.transform != null)
            {
                revivePosition = atReviveSite.transform.position;
                revivedInsideFactory = atReviveSite.isInsideFactory;
                revivedInHangarShipRoom = atReviveSite.isInHangarShipRoom;
                revivedInElevator = atReviveSite.isInElevator;
            }

            // Health is computed from the incremented count before a revive is consumed from the
            // allowance; both values travel in the broadcast.
            int health = ReviveLimits.IncrementReviveCountAndComputeHealth(targetPlayerClientId);
            int remainingRevives = ReviveLimits.ConsumeRevive(targetPlayerClientId);

            // Idempotency guard against duplicate distributions (retries/reconnects)
            RecentlyRevivedServerTime[targetPlayerClientId] = ReviveRules.GetNetworkNow();

            // Source of truth: whatever hold state the server had is terminal once revived
            ClearActiveHoldsForTarget(targetPlayerClientId);

            BroadcastRevive(
                targetPlayerClientId,
                health,
                remainingRevives,
                revivePosition,
                revivedInsideFactory,
                revivedInHangarShipRoom,
                revivedInElevator);
        }

        /// <summary>
        /// Lets other server-side revive paths share the same 2-second duplicate guard.
        /// </summary>
        internal static void MarkTargetRecentlyRevived(int targetPlayerClientId)
        {
            RecentlyRevivedServerTime[targetPlayerClientId] = ReviveRules.GetNetworkNow();
        }

        /// <summary>
        /// The host runs the terminal revive itself and shows the text at once; a client sends
        /// reviver and target ids and gets the text back through TerminalReviveResultMessage. The
        /// success flag is not used here.
        /// </summary>
        public static void RequestTerminalRevive(int targetPlayerClientId, PlayerControllerB reviver = null)
        {
            if (!PlayerLookup.IsNetworkReady())
            {
                return;
            }

            PlayerControllerB actualReviver = reviver ?? GameNetworkManager.Instance?.localPlayerController;
            if (actualReviver == null)
            {
                return;
            }

            int reviverPlayerId = (int)actualReviver.playerClientId;

            if (NetworkManager.Singleton.IsServer)
            {
                string terminalResult = TerminalReviveService.ProcessTerminalReviveOnServer(reviverPlayerId, targetPlayerClientId, out bool ignoredSuccess);
                TerminalReviveService.DisplayServerTerminalResult(terminalResult);
                return;
            }

            using (FastBufferWriter writer = new FastBufferWriter(8, Allocator.Temp))
            {
                writer.WriteValueSafe(reviverPlayerId);
                writer.WriteValueSafe(targetPlayerClientId);

                NetworkManager.Singleton.CustomMessagingManager.SendNamedMessage(
                    RequestTerminalReviveMessage,
                    NetworkManager.ServerClientId,
                    writer,
                    NetworkDelivery.ReliableSequenced);
            }
        }

        /// <summary>
        /// Resolves the sender the same way as ordinary revives and always returns a text result to
        /// the sender, including for an unknown operator.
        /// </summary>
        private static void OnRequestTerminalRevive(ulong senderClientId, FastBufferReader reader)
        {
            try
            {
                NetworkManager networkManager = NetworkManager.Singleton;
                if (networkManager == null || !networkManager.IsServer)
                {
                    return;
                }

                reader.ReadValueSafe(out int claimedReviverId);
                reader.ReadValueSafe(out int targetPlayerClientId);

                if (!TryResolveSenderReviverId(senderClientId, claimedReviverId, out int resolvedReviverId))
                {
                    SendTerminalReviveResult(senderClientId, "Cannot revive: invalid terminal operator.");
                    return;
                }

                Plugin.DebugLog($"[Network] OnRequestTerminalRevive sender={senderClientId} reviver={resolvedReviverId} target={targetPlayerClientId}");
                string serverResult = TerminalReviveService.ProcessTerminalReviveOnServer(resolvedReviverId, targetPlayerClientId, out bool ignoredSuccess);
                SendTerminalReviveResult(senderClientId, serverResult);
            }
            catch (System.Exception ex)
            {
                Plugin.Log?.LogError($"[Network] OnRequestTerminalRevive exception: {ex}");
            }
        }

        /// <summary>
        /// For the host's own id the text is shown in place; for others it travels as a
        /// FixedString512Bytes in a 600-byte buffer, with null sent as an empty string.
        /// </summary>
        private static void SendTerminalReviveResult(ulong targetNetworkClientId, string message)
        {
            if (targetNetworkClientId == NetworkManager.ServerClientId)
            {
                TerminalReviveService.DisplayServerTerminalResult(message);
                return;
            }

            CustomMessagingManager messaging = NetworkManager.Singleton?.CustomMessagingManager;
            if (messaging == null)
            {
                return;
            }

            using (FastBufferWriter writer = new FastBufferWriter(600, Allocator.Temp))
            {
                FixedString512Bytes payload = new FixedString512Bytes(message ?? string.Empty);
                writer.WriteValueSafe(payload);

                messaging.SendNamedMessage(
                    TerminalReviveResultMessage,
                    targetNetworkClientId,
                    writer,
                    NetworkDelivery.ReliableSequenced);
            }
        }

        /// <summary>
        /// Accepted only from the server id, so a client cannot push terminal text to another
        /// client.
        /// </summary>
        private static void OnTerminalReviveResult(ulong senderClientId, FastBufferReader reader)
        {
            try
            {
                if (senderClientId != NetworkManager.ServerClientId)
                {
                    return;
                }

                reader.ReadValueSafe(out FixedString512Bytes payload);
                TerminalReviveService.DisplayServerTerminalResult(payload.ToString());
            }
            catch (System.Exception ex)
            {
                Plugin.Log?.LogError($"[Network] OnTerminalReviveResult exception: {ex}");
            }
        }

        /// <summary>
        /// Server-only broadcast of a masked enemy's network object id, the target player id and
        /// its inside-factory flag; an id of 0 is skipped before anything is sent.
        /// </summary>
        internal static void BroadcastFakeReviveMaskedSync(ulong maskedNetworkObjectId, int targetPlayerClientId, bool isInsideFactory)
        {
            NetworkManager networkManager = NetworkManager.Singleton;

            if (!PlayerLookup.IsNetworkReady() || !networkManager.IsServer || maskedNetworkObjectId == 0UL)
            {
                return;
            }

            List<ulong> targets = new List<ulong>();

            foreach (ulong clientId in networkManager.ConnectedClientsIds)
            {
                if (clientId != NetworkManager.ServerClientId)
                {
                    targets.Add(clientId);
                }
            }

            if (targets.Count == 0)
            {
                return;
            }

            using (FastBufferWriter writer = new FastBufferWriter(32, Allocator.Temp))
            {
                writer.WriteValueSafe(maskedNetworkObjectId);
                writer.WriteValueSafe(targetPlayerClientId);
                writer.WriteValueSafe(isInsideFactory);

                networkManager.CustomMessagingManager.SendNamedMessage(
                    SyncFakeReviveMaskedMessage,
                    targets,
                    writer,
                    NetworkDelivery.ReliableSequenced);
            }
        }

        /// <summary>
        /// Applied only on a client and only from the server; the object lookup and state change
        /// happen in TerminalReviveService.
        /// </summary>
        private static void OnSyncFakeReviveMasked(ulong senderClientId, FastBufferReader reader)
        {
            try
            {
                NetworkManager networkManager = NetworkManager.Singleton;

                if (networkManager == null || networkManager.IsServer || senderClientId != NetworkManager.ServerClientId)
                {
                    return;
                }

                reader.ReadValueSafe(out ulong maskedNetworkObjectId);
                reader.ReadValueSafe(out int targetPlayerClientId);
                reader.ReadValueSafe(out bool isInsideFactory);

                TerminalReviveService.ApplyFakeReviveMaskedClientSync(maskedNetworkObjectId, targetPlayerClientId, isInsideFactory);
            }
            catch (System.Exception ex)
            {
                Plugin.Log?.LogError($"[Network] OnSyncFakeReviveMasked exception: {ex}");
            }
        }

        /// <summary>
        /// Sends PerformRevive to every non-host client, then applies the revive on the host
        /// directly because the host is not among the recipients. Payload order is three ints, the
        /// position as x, y, z floats, then three bools, 27 bytes in a 64-byte buffer.
        /// </summary>
        internal static void BroadcastRevive(
            int targetPlayerClientId,
            int health,
            int remainingRevives,
            Vector3 position,
            bool insideFactory,
            bool inHangarShipRoom,
            bool inElevator)
        {
            if (!PlayerLookup.IsNetworkReady())
            {
                return;
            }

            NetworkManager networkManager = NetworkManager.Singleton;

            List<ulong> targets = new List<ulong>();

            foreach (ulong clientId in networkManager.ConnectedClientsIds)
            {
                if (clientId != NetworkManager.ServerClientId)
                {
                    targets.Add(clientId);
                }
            }

            if (targets.Count > 0)
            {
                using (FastBufferWriter writer = new FastBufferWriter(64, Allocator.Temp))
                {
                    writer.WriteValueSafe(targetPlayerClientId);
                    writer.WriteValueSafe(health);
                    writer.WriteValueSafe(remainingRevives);

                    writer.WriteValueSafe(position.x);
                    writer.WriteValueSafe(position.y);
                    writer.WriteValueSafe(position.z);

                    writer.WriteValueSafe(insideFactory);
                    writer.WriteValueSafe(inHangarShipRoom);
                    writer.WriteValueSafe(inElevator);

                    networkManager.CustomMessagingManager.SendNamedMessage(
                        PerformReviveMessage,
                        targets,
                        writer,
                        NetworkDelivery.ReliableSequenced);
                }
            }

            if (networkManager.IsServer)
            {
                ReviveExecutor.ApplyRevive(
                    targetPlayerClientId,
                    health,
                    remainingRevives,
                    position,
                    insideFactory,
                    inHangarShipRoom,
                    inElevator);
            }
        }

        /// <summary>
        /// Ignored on the server because BroadcastRevive already applied it there, and ignored from
        /// any sender but the server.
        /// </summary>
        private static void OnPerformRevive(ulong senderClientId, FastBufferReader reader)
        {
            try
            {
                if (senderClientId != NetworkManager.ServerClientId)
                {
                    return;
                }

                if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer)
                {
                    return;
                }

                // Read order and types mirror the writes in BroadcastRevive exactly; any change
                // there must be made here too.
                reader.ReadValueSafe(out int targetPlayerClientId);
                reader.ReadValueSafe(out int health);
                reader.ReadValueSafe(out int remainingRevives);

                reader.ReadValueSafe(out float x);
                reader.ReadValueSafe(out float y);
                reader.ReadValueSafe(out float z);

                reader.ReadValueSafe(out bool insideFactory);
                reader.ReadValueSafe(out bool inHangarShipRoom);
                reader.ReadValueSafe(out bool inElevator);

                ReviveExecutor.ApplyRevive(
                    targetPlayerClientId,
                    health,
                    remainingRevives,
                    new Vector3(x, y, z),
                    insideFactory,
                    inHangarShipRoom,
                    inElevator);
            }
            catch (System.Exception ex)
            {
                Plugin.Log?.LogError($"[Network] OnPerformRevive exception: {ex}");
            }
        }

        /// <summary>
        /// Rejections to the host show as a local tip; clients receive the reason as a
        /// FixedString128Bytes, with null replaced by a fixed fallback text.
        /// </summary>
        private static void SendReject(ulong targetNetworkClientId, string reason)
        {
            if (targetNetworkClientId == NetworkManager.ServerClientId)
            {
                ShowLocalTip("Cannot revive", reason ?? "unknown reason", true);
                return;
            }

            CustomMessagingManager messaging = NetworkManager.Singleton?.CustomMessagingManager;

            if (messaging == null)
            {
                return;
            }

            using (FastBufferWriter writer = new FastBufferWriter(256, Allocator.Temp))
            {
                FixedString128Bytes payload = new FixedString128Bytes(reason ?? "unknown reason");
                writer.WriteValueSafe(payload);

                messaging.SendNamedMessage(
                    RejectReviveMessage,
                    targetNetworkClientId,
                    writer,
                    NetworkDelivery.ReliableSequenced);
            }
        }

        /// <summary>
        /// Only the server may show a rejection on a client, so clients cannot display text on each
        /// other.
        /// </summary>
        private static void OnRejectRevive(ulong senderClientId, FastBufferReader reader)
        {
            try
            {
                if (senderClientId != NetworkManager.ServerClientId)
                {
                    return;
                }

                reader.ReadValueSafe(out FixedString128Bytes payload);
                ShowLocalTip("Cannot revive", payload.ToString(), true);
            }
            catch (System.Exception ex)
            {
                Plugin.Log?.LogError($"[Network] OnRejectRevive exception: {ex}");
            }
        }

        /// <summary>
        /// Serializes this host's authoritative settings. Field order MUST match
        /// OnSyncConfig exactly (the payload is a flat binary stream).
        /// </summary>
        private static void WriteConfigPayload(FastBufferWriter writer)
        {
            // Order: revive time and co-op settings, body settings, terminal, quota, teleported
            // bodies, health, revive limits, time and distance, masked and tomb settings, then the
            // tomb dot colour.
            writer.WriteValueSafe(ModConfig.ReviveTime);
            writer.WriteValueSafe(ModConfig.EnableCoopReviveSpeedup);
            writer.WriteValueSafe(ModConfig.CoopReviveSpeedBonusPerPlayer);
            writer.WriteValueSafe(ModConfig.EnableBodyPlayerRevive);
            writer.WriteValueSafe(ModConfig.CanPickUpBodies);
            writer.WriteValueSafe(ModConfig.DeadBodyWeight);
            writer.WriteValueSafe(ModConfig.EnableTerminalRevive);

            // Enums travel as int so the wire size is fixed; OnSyncConfig reads an int and passes
            // it on to ApplySyncedConfig.
            int terminalLocationValue = (int)ModConfig.CurrentTerminalReviveLocation;
            writer.WriteValueSafe(terminalLocationValue);
            writer.WriteValueSafe(ModConfig.EnableFakeRevive);
            writer.WriteValueSafe(ModConfig.TerminalReviveCost);
            writer.WriteValueSafe(ModConfig.TerminalReviveMultiplier);

            writer.WriteValueSafe(ModConfig.EnableQuotaRevive);
            writer.WriteValueSafe(ModConfig.QuotaReviveCost);
            writer.WriteValueSafe(ModConfig.QuotaReviveMultiplier);
            writer.WriteValueSafe(ModConfig.QuotaReviveDelay);

            writer.WriteValueSafe(ModConfig.CanReviveTeleportedBodies);

            writer.WriteValueSafe(ModConfig.RestoreFullHealthOnRevive);
            writer.WriteValueSafe(ModConfig.ReviveHealth);
            writer.WriteValueSafe(ModConfig.ExtraHealthLostPerRevive);

            int reviveModeValue = (int)ModConfig.CurrentReviveMode;
            writer.WriteValueSafe(reviveModeValue);
            writer.WriteValueSafe(ModConfig.RevivesPerLevelMultiplier);
            writer.WriteValueSafe(ModConfig.FixedRevivesPerLevel);
            writer.WriteValueSafe(ModConfig.RevivesPerPlayer);

            writer.WriteValueSafe(ModConfig.InfiniteReviveTime);
            writer.WriteValueSafe(ModConfig.TimeUntilCannotBeRevived);
            writer.WriteValueSafe(ModConfig.MaxReviveDistance);
            writer.WriteValueSafe(ModConfig.MaxReviveDistanceTomb);

            writer.WriteValueSafe(ModConfig.EnableMaskedPlayerRevive);
            writer.WriteValueSafe(ModConfig.ShowAliveMaskedPrompt);
            writer.WriteValueSafe(ModConfig.EnableDeathTombFallback);
            writer.WriteValueSafe(ModConfig.ReplaceDeadMaskedWithTomb);
            writer.WriteValueSafe(ModConfig.ReplaceClassicBodyWithTomb);
            writer.WriteValueSafe(ModConfig.EnableDeathTombCollider);
            // A null path is sent as an empty string so the reader always finds a string in this
            // slot.
            FixedString512Bytes tombBundle = new FixedString512Bytes(ModConfig.DeathTombAssetBundlePath ?? string.Empty);
            writer.WriteValueSafe(tombBundle);
            writer.WriteValueSafe(ModConfig.DeathTombGroundOffset);
            writer.WriteValueSafe(ModConfig.DeathTombDownOffset);
            writer.WriteValueSafe(ModConfig.DeathTombSpawnHeight);
            // Monitor dot colour
            writer.WriteValueSafe(ModConfig.TombMonitorDotColor.r);
            writer.WriteValueSafe(ModConfig.TombMonitorDotColor.g);
            writer.WriteValueSafe(ModConfig.TombMonitorDotColor.b);
            writer.WriteValueSafe(ModConfig.TombMonitorDotColor.a);
        }

        /// <summary>
        /// Applies a host configuration push. Host-issued values only - no authority
        /// check needed beyond "must come from the host id".
        /// </summary>
        private static void OnSyncConfig(ulong senderClientId, FastBufferReader reader)
        {
            try
            {
                // The host keeps its own settings, and pushes from anyone but the server id are
                // ignored.
                if (NetworkManager.Singleton == null || NetworkManager.Singleton.IsServer)
                {
                    return;
                }

                if (senderClientId != NetworkManager.ServerClientId)
                {
                    return;
                }

                // Every read must match WriteConfigPayload in order and type; one mismatch shifts
                // all later fields and yields wrong values or a failed read caught below.
                reader.ReadValueSafe(out float reviveTime);
                reader.ReadValueSafe(out bool enableCoop);
                reader.ReadValueSafe(out float coopBonus);
                reader.ReadValueSafe(out bool enableBody);
                reader.ReadValueSafe(out bool canPickUp);
                reader.ReadValueSafe(out float bodyWeight);
                reader.ReadValueSafe(out bool enableTerminal);
                reader.ReadValueSafe(out int terminalLocationValue);
                reader.ReadValueSafe(out bool enableFake);
                reader.ReadValueSafe(out int terminalCost);
                reader.ReadValueSafe(out float terminalMultiplier);
                reader.ReadValueSafe(out bool enableQuota);
                reader.ReadValueSafe(out int quotaCost);
                reader.ReadValueSafe(out float quotaMultiplier);
                reader.ReadValueSafe(out float quotaDelay);
                reader.ReadValueSafe(out bool canReviveTeleported);
                reader.ReadValueSafe(out bool restoreFullHealth);
                reader.ReadValueSafe(out int reviveHealth);
                reader.ReadValueSafe(out int healthLost);
                reader.ReadValueSafe(out int reviveModeValue);
                reader.ReadValueSafe(out float revivesPerLevel);
                reader.ReadValueSafe(out int fixedRevivesPerLevel);
                reader.ReadValueSafe(out int revivesPerPlayer);
                reader.ReadValueSafe(out bool infiniteTime);
                reader.ReadValueSafe(out int timeUntilCannotRevive);
                reader.ReadValueSafe(out float maxDistance);
                reader.ReadValueSafe(out float maxDistanceTomb);
                reader.ReadValueSafe(out bool enableMasked);
                reader.ReadValueSafe(out bool showAliveMaskedReviveHint);
                reader.ReadValueSafe(out bool enableTombFallback);
                reader.ReadValueSafe(out bool replaceDeadMaskedWithTomb);
                reader.ReadValueSafe(out bool replaceClassicBodyWithTomb);
                reader.ReadValueSafe(out bool enableTombCollider);
                reader.ReadValueSafe(out FixedString512Bytes tombBundle);
                reader.ReadValueSafe(out float tombGroundOffset);
                reader.ReadValueSafe(out float tombDownOffset);
                reader.ReadValueSafe(out float tombSpawnHeight);

                reader.ReadValueSafe(out float monR);
                reader.ReadValueSafe(out float monG);
                reader.ReadValueSafe(out float monB);
                reader.ReadValueSafe(out float monA);

                // Remember the revive-limit inputs to detect changes.
                ModConfig.ReviveMode previousMode = ModConfig.CurrentReviveMode;
                // Captured before applying so the revive-limit inputs can be compared afterwards.
                float previousMult = ModConfig.RevivesPerLevelMultiplier;
                int previousFixed = ModConfig.FixedRevivesPerLevel;
                int previousPer = ModConfig.RevivesPerPlayer;

                ModConfig.ApplySyncedConfig(
                    reviveTime, enableCoop, coopBonus, enableBody, canPickUp, bodyWeight,
                    enableTerminal, terminalLocationValue, enableFake, terminalCost, terminalMultiplier,
                    enableQuota, quotaCost, quotaMultiplier, quotaDelay, canReviveTeleported,
                    restoreFullHealth, reviveHealth, healthLost, reviveModeValue, revivesPerLevel, fixedRevivesPerLevel, revivesPerPlayer,
                    infiniteTime, timeUntilCannotRevive, maxDistance, maxDistanceTomb, enableMasked,
                    showAliveMaskedReviveHint, enableTombFallback,
                    replaceDeadMaskedWithTomb, replaceClassicBodyWithTomb, enableTombCollider,
                    tombBundle.ToString(), tombGroundOffset, tombDownOffset, tombSpawnHeight,
                    new Color(monR, monG, monB, monA));

                // The float multiplier is compared with Mathf.Approximately so tiny rounding
                // differences do not count as a change.
                bool limitsChanged = previousMode != ModConfig.CurrentReviveMode
                    || !Mathf.Approximately(previousMult, ModConfig.RevivesPerLevelMultiplier)
                    || previousFixed != ModConfig.FixedRevivesPerLevel
                    || previousPer != ModConfig.RevivesPerPlayer;

                // Per-round revive limits are rebuilt before landing, or at any time when the
                // limit formula inputs changed; mid-round pushes with unchanged limits keep
                // current counts. With no StartOfRound instance nothing is reset.
                if (StartOfRound.Instance != null && (!StartOfRound.Instance.shipHasLanded || limitsChanged))
                {
                    // Reset only while the ship has not landed, or if formula-relevant inputs changed.
                    ReviveLimits.InitializeForRound();
                }

                Plugin.Log?.LogInfo("[Network] Received host configuration.");
            }
            catch (System.Exception ex)
            {
                Plugin.Log?.LogError($"[Network] OnSyncConfig exception: {ex}");
            }
        }

        /// <summary>
        /// Does nothing when no HUD exists, so rejections on a machine without HUD are dropped
        /// silently.
        /// </summary>
        private static void ShowLocalTip(string title, string body, bool warning)
        {
            if (HUDManager.Instance != null)
            {
                HUDManager.Instance.DisplayTip(title, body, warning, false, "LC_Tip1");
            }
        }

        /// <summary>
        /// Reviver player id to that reviver's current hold; only the server fills it.
        /// </summary>
        private static readonly Dictionary<int, ActiveHoldRecord> ActiveServerHolds = new Dictionary<int, ActiveHoldRecord>();
        /// <summary>
        /// Target player id to the last progress snapshot; filled by recompute on the server and by
        /// sync messages on clients.
        /// </summary>
        private static readonly Dictionary<int, SharedReviveProgress> SharedProgressByTarget = new Dictionary<int, SharedReviveProgress>();
        /// <summary>
        /// Target player id to the network time of its last completed revive, read by the 2-second
        /// duplicate guard.
        /// </summary>
        private static readonly Dictionary<int, double> RecentlyRevivedServerTime = new Dictionary<int, double>();

        /// <summary>
        /// One reviver's hold: which target it charges and the network time it began, used for
        /// freshness pruning and ConsumeValidServerHold.
        /// </summary>
        private sealed class ActiveHoldRecord
        {
            public int TargetPlayerClientId;
            public double StartedAtServerTime;
        }

        /// <summary>
        /// Progress accumulated up to UpdatedAtServerTime; readers add elapsed time times the
        /// multiplier for HolderCount to get live progress.
        /// </summary>
        private sealed class SharedReviveProgress
        {
            public float ProgressSeconds;
            public int HolderCount;
            public double UpdatedAtServerTime;
        }
    }
}
