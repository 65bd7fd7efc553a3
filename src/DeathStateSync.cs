/*
 * Keeps clients' copies of each player's death and revive state in step with the server through
 * one Netcode named message. The server reads a player's ReviveState entry, packs it into a
 * DeathStateSyncPayload and sends it in order to every connected client except the server's own
 * id. Each client either clears its local state, drops a stale body or tomb state for a player who
 * is alive, or copies the fields and binds the networked source object, marker and revive trigger.
 * A tomb object may not be spawned yet when its message arrives, so a coroutine keeps retrying the
 * bind for a short time. RegisterHandlers must succeed on a client before any message can be
 * received.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace UltimateRevive
{
    public static class DeathStateSync
    {
        /// <summary>
        /// Both the sender and the registered handler use this name, so messages sent under any
        /// other name never reach OnReceiveDeathState.
        /// </summary>
        private const string DeathStateMsg = "UltimateRevive.PlayerDeathState.v3";
        /// <summary>
        /// Makes RegisterHandlers a no-op after it has succeeded once; UnregisterHandlers resets
        /// it.
        /// </summary>
        private static bool _registered;

        /// <summary>
        /// If the NetworkManager or its messaging manager is missing, nothing is registered and the
        /// flag stays false, so a later call can still register.
        /// </summary>
        public static void RegisterHandlers()
        {
            var net = NetworkManager.Singleton;
            if (_registered || net?.CustomMessagingManager == null)
                return;

            net.CustomMessagingManager.RegisterNamedMessageHandler(DeathStateMsg, OnReceiveDeathState);
            _registered = true;
            Plugin.DebugLog("[DeathStateSync] Handler registered.");
        }

        /// <summary>
        /// The flag is cleared even when the NetworkManager is already gone, so the next
        /// RegisterHandlers registers again with whatever manager exists then.
        /// </summary>
        public static void UnregisterHandlers()
        {
            var net = NetworkManager.Singleton;
            if (!_registered)
                return;

            net?.CustomMessagingManager?.UnregisterNamedMessageHandler(DeathStateMsg);
            _registered = false;
            Plugin.DebugLog("[DeathStateSync] Handler unregistered.");
        }

        /// <summary>
        /// Sends only from a listening server; it does nothing when the player has no entry or when
        /// no remote clients are connected.
        /// </summary>
        public static void SendToClients(int playerClientId)
        {
            var net = NetworkManager.Singleton;
            if (net?.CustomMessagingManager == null || !net.IsServer || !net.IsListening)
                return;

            if (!ReviveState.TryGetEntry(playerClientId, out var entry))
                return;

            var recipients = new List<ulong>();
            foreach (var id in net.ConnectedClientsIds)
            {
                // The server's own client id is skipped because the receiving handler rejects
                // messages on the server anyway.
                if (id != NetworkManager.ServerClientId)
                    recipients.Add(id);
            }

            if (recipients.Count == 0)
                return;

            double now = ReviveRules.GetNetworkNow();
            // A recorded death with no time yet gets the current network time, so clients receive
            // a real death time instead of zero.
            if (entry.DeathType != DeathType.None && entry.TimeDiedAt <= 0d)
                entry.TimeDiedAt = now;

            // deathTime stays 0 for a living player, and elapsed is used only in the log line,
            // e.g. now 120.5 and deathTime 100 log "elapsed=20.5s".
            double deathTime = entry.DeathType != DeathType.None ? entry.TimeDiedAt : 0d;
            double elapsed = deathTime > 0d ? Math.Max(0d, now - deathTime) : 0d;
            // HasLastKnownPosition is also sent as true whenever a source object is bound, because
            // GetCurrentPosition can then report a position.
            var payload = new DeathStateSyncPayload
            {
                PlayerClientId = entry.PlayerClientId,
                DeathTypeValue = (int)entry.DeathType,
                SourceNetworkObjectId = entry.SourceNetworkObjectId,
                IsSourceReadyForRevive = entry.IsSourceReadyForRevive,
                HasBeenTeleported = entry.HasBeenTeleported,
                DeathServerTime = deathTime,
                LastKnownPosition = entry.GetCurrentPosition(),
                HasLastKnownPosition = entry.HasLastKnownPosition || entry.SourceObject != null,
                TimesRevivedThisLevel = entry.TimesRevivedThisLevel,
                RemainingRevivesForPlayer = entry.RemainingRevivesForPlayer,
                ObservedMaxHealth = entry.ObservedMaxHealth,
            };

            // The using declaration disposes the Temp buffer when the method returns, after the
            // send has been issued.
            using var writer = new FastBufferWriter(256, Allocator.Temp);
            writer.WriteNetworkSerializable(ref payload);
            // ReliableSequenced keeps messages from the server in order, so a later state for the
            // same player replaces an earlier one on the client.
            net.CustomMessagingManager.SendNamedMessage(DeathStateMsg, recipients, writer, NetworkDelivery.ReliableSequenced);
            Plugin.DebugLog($"[DeathStateSync] Sent player={playerClientId} type={entry.DeathType} ready={entry.IsSourceReadyForRevive} elapsed={elapsed:0.0}s");
        }

        /// <summary>
        /// Any exception is caught and logged here, so a bad message does not escape into the
        /// messaging manager's dispatch.
        /// </summary>
        private static void OnReceiveDeathState(ulong senderClientId, FastBufferReader reader)
        {
            try
            {
                var net = NetworkManager.Singleton;
                // Only non-server instances apply state, and only messages whose sender is the
                // server are accepted.
                if (net == null || net.IsServer) return;
                if (senderClientId != NetworkManager.ServerClientId) return;

                reader.ReadNetworkSerializable(out DeathStateSyncPayload payload);

                var player = PlayerLookup.GetPlayerByClientId(payload.PlayerClientId);
                // The entry is created when missing, so state is recorded even if the player
                // object is not found locally yet and player is null.
                var entry = ReviveState.GetOrCreateEntry(payload.PlayerClientId, player);
                DeathType incomingType = (DeathType)payload.DeathTypeValue;

                // A None type means the player is no longer dead: the source is detached without
                // destroying it, the state is cleared, and the counters are written afterwards so
                // the server's values are what remain.
                if (incomingType == DeathType.None)
                {
                    if (entry.DeathType != DeathType.None)
                        ReviveState.DetachDeathSourceWithoutDestroying(entry);
                    ReviveState.ClearDeathState(entry.PlayerClientId);
                    entry.TimesRevivedThisLevel = payload.TimesRevivedThisLevel;
                    entry.RemainingRevivesForPlayer = payload.RemainingRevivesForPlayer;
                    // Max health is floored at 100, e.g. a payload value of 0 becomes 100 while
                    // 150 stays 150.
                    entry.ObservedMaxHealth = Mathf.Max(100, payload.ObservedMaxHealth);
                    Plugin.DebugLog($"[DeathStateSync] Cleared death state for player={payload.PlayerClientId}");
                    return;
                }

                // Ignore stale body or tomb states for players that are already alive.
                if (player != null && !player.isPlayerDead && (incomingType == DeathType.ClassicBody || incomingType == DeathType.Tomb))
                {
                    // The stale body or tomb object is still marked as ignored so it is not later
                    // treated as a revive source for the living player.
                    if (payload.SourceNetworkObjectId != 0 && net.SpawnManager?.SpawnedObjects != null
                        && net.SpawnManager.SpawnedObjects.TryGetValue(payload.SourceNetworkObjectId, out var staleObj)
                        && staleObj != null)
                    {
                        ReviveState.IgnoreSourceObject(staleObj.gameObject);
                    }
                    Plugin.DebugLog($"[DeathStateSync] Ignored stale {incomingType} state for already-alive player={payload.PlayerClientId}");
                    return;
                }

                entry.DeathType = incomingType;
                entry.IsSourceReadyForRevive = payload.IsSourceReadyForRevive;
                entry.HasBeenTeleported = payload.HasBeenTeleported;
                // This flag is only set here, never cleared, so it records that the client saw the
                // player dead at least once.
                if (player != null && player.isPlayerDead)
                    entry.HasBeenObservedDead = true;
                // A zero death time from the server falls back to the client's current network
                // time.
                entry.TimeDiedAt = payload.DeathServerTime > 0d
                    ? payload.DeathServerTime
                    : ReviveRules.GetNetworkNow();
                entry.LastKnownPosition = payload.LastKnownPosition;
                entry.HasLastKnownPosition = payload.HasLastKnownPosition;
                entry.TimesRevivedThisLevel = payload.TimesRevivedThisLevel;
                entry.RemainingRevivesForPlayer = payload.RemainingRevivesForPlayer;
                entry.ObservedMaxHealth = Mathf.Max(100, payload.ObservedMaxHealth);

                // Runs after the position fields are copied, because tomb binding moves the tomb
                // to LastKnownPosition.
                ResolveClientSourceReference(entry, payload.SourceNetworkObjectId);

                if (entry.DeathType != DeathType.None)
                    ReviveTriggerService.AttachOrUpdate(entry, "DeathStateSync");
                else
                    ReviveTriggerService.RemoveTrigger(entry.PlayerClientId);

                Plugin.DebugLog($"[DeathStateSync] Received player={payload.PlayerClientId} type={incomingType} ready={payload.IsSourceReadyForRevive}");
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[DeathStateSync] OnReceiveDeathState failed: {ex}");
            }
        }

        /// <summary>
        /// Looks up the spawned object for the entry's death type; when it is not found, only the
        /// network id is stored so it can be bound later, and for tombs a pending id and a retry
        /// coroutine are also set up.
        /// </summary>
        private static void ResolveClientSourceReference(PlayerDeathEntry entry, ulong networkObjectId)
        {
            if (entry == null || networkObjectId == 0)
                return;

            switch (entry.DeathType)
            {
                case DeathType.ClassicBody:
                    var ragdoll = PlayerLookup.FindSpawnedComponent<RagdollGrabbableObject>(networkObjectId);
                    if (ragdoll != null)
                    {
                        entry.RagdollBody = ragdoll;
                        // The dead body prefers the ragdoll's own reference, then the entry's
                        // existing one, then the player's deadBody.
                        entry.DeadBody = ragdoll.ragdoll ?? entry.DeadBody ?? entry.Player?.deadBody;
                        ReviveState.BindSource(entry, ragdoll.gameObject, networkObjectId);
                        // Classic bodies are marked ready for revive here, Masked uses the
                        // server's ready flag, and CadaverBloom is attached as not ready.
                        ReviveTargetMarker.Attach(ragdoll.gameObject, entry.PlayerClientId, entry.Player, DeathType.ClassicBody, networkObjectId, true);
                    }
                    else entry.SourceNetworkObjectId = networkObjectId;
                    break;

                case DeathType.Masked:
                    var masked = PlayerLookup.FindSpawnedComponent<MaskedPlayerEnemy>(networkObjectId);
                    if (masked != null)
                    {
                        entry.MaskedEnemy = masked;
                        ReviveState.BindSource(entry, masked.gameObject, networkObjectId);
                        ReviveTargetMarker.Attach(masked.gameObject, entry.PlayerClientId, entry.Player, DeathType.Masked, networkObjectId, entry.IsSourceReadyForRevive);
                        // The origin component is added when missing; only Unknown or NaturalSpawn
                        // origins are changed to ConvertedByMaskedEnemy, but the former player id
                        // is always overwritten.
                        var origin = masked.GetComponent<MaskedOriginInfo>() ?? masked.gameObject.AddComponent<MaskedOriginInfo>();
                        if (origin.Origin == MaskedOrigin.Unknown || origin.Origin == MaskedOrigin.NaturalSpawn)
                            origin.Origin = MaskedOrigin.ConvertedByMaskedEnemy;
                        origin.FormerPlayerClientId = entry.PlayerClientId;
                    }
                    else entry.SourceNetworkObjectId = networkObjectId;
                    break;

                case DeathType.CadaverBloom:
                    var cadaver = PlayerLookup.FindSpawnedComponent<CadaverBloomAI>(networkObjectId);
                    if (cadaver != null)
                    {
                        entry.CadaverBloom = cadaver;
                        ReviveState.BindSource(entry, cadaver.gameObject, networkObjectId);
                        ReviveTargetMarker.Attach(cadaver.gameObject, entry.PlayerClientId, entry.Player, DeathType.CadaverBloom, networkObjectId, false);
                    }
                    else entry.SourceNetworkObjectId = networkObjectId;
                    break;

                case DeathType.Tomb:
                    if (!TryBindClientTomb(entry, networkObjectId))
                    {
                        entry.SourceNetworkObjectId = networkObjectId;
                        ReviveState.RegisterPendingNetworkObjectId(entry.PlayerClientId, networkObjectId);
                        Plugin.RunCoroutineSafe(WaitForClientTombSpawnCoroutine(entry.PlayerClientId, networkObjectId));
                    }
                    break;
            }
        }

        /// <summary>
        /// Returns true whenever the tomb component is found, even if no DeadBodyInfo could be set
        /// up, so callers stop retrying.
        /// </summary>
        private static bool TryBindClientTomb(PlayerDeathEntry entry, ulong networkObjectId)
        {
            if (entry == null || networkObjectId == 0)
                return false;

            var tombComponent = PlayerLookup.FindSpawnedComponent<TombBodyBuilder.UltimateReviveNetworkTomb>(networkObjectId);
            if (tombComponent == null)
                return false;

            // The tomb is activated and moved to the synced position before body setup, so
            // SetupTombAsDeadBody receives the corrected position.
            if (!tombComponent.gameObject.activeSelf)
                tombComponent.gameObject.SetActive(true);
            if (entry.HasLastKnownPosition)
                tombComponent.transform.position = entry.LastKnownPosition;

            var body = tombComponent.GetComponent<DeadBodyInfo>();
            if (body == null && entry.Player != null)
                body = TombBodyBuilder.SetupTombAsDeadBody(entry.Player, tombComponent.gameObject, tombComponent.transform.position);

            // With both a player and a body, TombManager and SyncDeadPlayerToTomb handle the
            // binding; otherwise the tomb is bound to the entry and marked directly.
            if (entry.Player != null && body != null)
            {
                TombManager.OnTombReadyLocally(entry.Player, tombComponent.gameObject, body);
                TombBodyBuilder.SyncDeadPlayerToTomb(entry.Player, body, true);
            }
            else
            {
                entry.TombObject = tombComponent.gameObject;
                entry.DeadBody = body ?? entry.DeadBody;
                ReviveState.BindSource(entry, tombComponent.gameObject, networkObjectId);
                ReviveTargetMarker.Attach(tombComponent.gameObject, entry.PlayerClientId, entry.Player, DeathType.Tomb, networkObjectId, true);
            }

            return true;
        }

        /// <summary>
        /// Polls every 0.1 seconds for about 3.5 seconds, roughly 35 tries. It stops early if
        /// revive state goes inactive or if the entry no longer waits for this tomb id, for example
        /// after a newer message. After the deadline it exits without logging and leaves the id
        /// pending.
        /// </summary>
        private static IEnumerator WaitForClientTombSpawnCoroutine(int playerClientId, ulong networkObjectId)
        {
            float deadline = Time.time + 3.5f;
            while (Time.time < deadline)
            {
                yield return new WaitForSeconds(0.1f);
                if (!ReviveState.Active)
                    yield break;

                if (!ReviveState.TryGetEntry(playerClientId, out var entry) || entry.DeathType != DeathType.Tomb || entry.SourceNetworkObjectId != networkObjectId)
                    yield break;

                if (TryBindClientTomb(entry, networkObjectId))
                {
                    // The trigger is attached here because the handler's earlier AttachOrUpdate
                    // ran before the tomb was bound.
                    ReviveTriggerService.AttachOrUpdate(entry, "DeathStateSync:deferredTomb");
                    Plugin.DebugLog($"[DeathStateSync] Deferred client tomb bind OK player={playerClientId} netId={networkObjectId}");
                    yield break;
                }
            }
        }
    }
}
