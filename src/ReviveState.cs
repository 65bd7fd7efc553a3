/*
 * Holds the per-round death tracking: one PlayerDeathEntry per client id, plus reverse indexes
 * from a GameObject instance id or a NetworkObject id back to that client id, and a set of source
 * objects to ignore. BindSource and UnindexEntry keep the indexes in step with an entry's
 * SourceObject and SourceNetworkObjectId. ClearDeathState unindexes an entry and clears its death
 * fields but keeps the entry. ResetForRound wipes everything, recreates entries for present
 * players and then initializes the revive limits, while ResetAll wipes without recreating.
 * CheckPlayerAliveState notices a tracked player alive again and detaches their revive triggers.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using UltimateRevive.Patches;
using Unity.Netcode;
using UnityEngine;

namespace UltimateRevive
{
    public static class ReviveState
    {
        /// <summary>
        /// Entries are removed only by the two reset methods. ClearDeathState leaves the entry in
        /// place.
        /// </summary>
        private static readonly Dictionary<int, PlayerDeathEntry> EntriesByPlayerId = new Dictionary<int, PlayerDeathEntry>();
        /// <summary>
        /// Keys are GetInstanceID values for sources, dead bodies and registered alias objects, all
        /// in one map.
        /// </summary>
        private static readonly Dictionary<int, int> PlayerIdBySourceInstanceId = new Dictionary<int, int>();
        /// <summary>
        /// Can hold a mapping registered before an entry has a bound source, through
        /// RegisterPendingNetworkObjectId.
        /// </summary>
        private static readonly Dictionary<ulong, int> PlayerIdByNetworkObjectId = new Dictionary<ulong, int>();
        /// <summary>
        /// An instance id in this set makes TryGetEntryByGameObject fail even when a marker or
        /// mapping would match.
        /// </summary>
        private static readonly HashSet<int> IgnoredSourceInstanceIds = new HashSet<int>();

        public static bool Active { get; set; }
        /// <summary>
        /// int.MaxValue means no shared-pool limit; ReviveLimits sets the real value for the pooled
        /// modes.
        /// </summary>
        public static int RemainingRevives { get; set; } = int.MaxValue;
        public static int TerminalRevivesUsedThisRound { get; set; }
        public static int QuotaRevivesUsedThisRound { get; set; }

        /// <summary>
        /// A new entry's per-player allowance reflects the revive mode at the moment it is created,
        /// and its max-health baseline starts at 100. For an existing entry, a passed controller
        /// replaces the cached one, and a missing one is looked up. A stored null entry is replaced
        /// with a new one.
        /// </summary>
        public static PlayerDeathEntry GetOrCreateEntry(int playerClientId, PlayerControllerB player = null)
        {
            if (!EntriesByPlayerId.TryGetValue(playerClientId, out PlayerDeathEntry entry) || entry == null)
            {
                entry = new PlayerDeathEntry
                {
                    PlayerClientId = playerClientId,
                    Player = player ?? PlayerLookup.GetPlayerByClientId(playerClientId),
                    RemainingRevivesForPlayer = ModConfig.CurrentReviveMode == ModConfig.ReviveMode.PerPlayer
                        ? ModConfig.RevivesPerPlayer
                        : int.MaxValue,
                    ObservedMaxHealth = 100
                };
                EntriesByPlayerId[playerClientId] = entry;
            }
            else if (player != null)
            {
                entry.Player = player;
            }
            else if (entry.Player == null)
            {
                entry.Player = PlayerLookup.GetPlayerByClientId(playerClientId);
            }

            return entry;
        }

        /// <summary>
        /// Also refreshes a missing controller reference, so callers usually get Player filled in
        /// when the player exists.
        /// </summary>
        public static bool TryGetEntry(int playerClientId, out PlayerDeathEntry entry)
        {
            if (EntriesByPlayerId.TryGetValue(playerClientId, out entry) && entry != null)
            {
                if (entry.Player == null)
                {
                    entry.Player = PlayerLookup.GetPlayerByClientId(playerClientId);
                }

                return true;
            }

            entry = null;
            return false;
        }

        /// <summary>
        /// Removes the instance-id mapping but not any NetworkObject-id mapping. Unity's
        /// Object.Destroy removes the markers at the end of the frame rather than immediately.
        /// </summary>
        public static void IgnoreSourceObject(GameObject sourceObject)
        {
            if (sourceObject == null)
            {
                return;
            }

            IgnoredSourceInstanceIds.Add(sourceObject.GetInstanceID());
            PlayerIdBySourceInstanceId.Remove(sourceObject.GetInstanceID());

            ReviveTargetMarker[] markers = sourceObject.GetComponents<ReviveTargetMarker>();
            for (int i = 0; i < markers.Length; i++)
            {
                if (markers[i] != null)
                {
                    Object.Destroy(markers[i]);
                }
            }
        }

        public static bool IsSourceIgnored(GameObject sourceObject)
        {
            return sourceObject != null && IgnoredSourceInstanceIds.Contains(sourceObject.GetInstanceID());
        }

        /// <summary>
        /// Safety net: if death patches missed an external revive, clean up stale revive
        /// triggers whenever a tracked player is observed alive again.
        /// </summary>
        public static void CheckPlayerAliveState(PlayerControllerB player)
        {
            if (EntriesByPlayerId.Count == 0 || player == null)
            {
                return;
            }

            int playerId = (int)player.playerClientId;
            if (!EntriesByPlayerId.TryGetValue(playerId, out PlayerDeathEntry entry) || entry == null || entry.DeathType == DeathType.None)
            {
                return;
            }

            if (player.isPlayerDead)
            {
                entry.HasBeenObservedDead = true;
                return;
            }

            // Masked/Cadaver deaths that were never observed dead yet are given a short grace
            // period before being treated as revived.
            if (!entry.HasBeenObservedDead
                && (entry.DeathType == DeathType.Masked || entry.DeathType == DeathType.CadaverBloom)
                && (entry.TimeDiedAt <= 0 || ReviveRules.GetNetworkNow() - entry.TimeDiedAt < 3.0))
            {
                return;
            }

            HandleExternalRevive(player, entry);
        }

        /// <summary>
        /// Removes the revive triggers (ReviveTrigger / bloom / masked) but keeps the body, mask, and
        /// render state intact.
        /// </summary>
        public static void DetachDeathSourceWithoutDestroying(PlayerDeathEntry entry)
        {
            if (entry == null)
            {
                return;
            }

            IgnoreSourceObject(entry.SourceObject);
            IgnoreSourceObject(entry.RagdollBody != null ? entry.RagdollBody.gameObject : null);
            IgnoreSourceObject(entry.DeadBody != null ? entry.DeadBody.gameObject : null);
            IgnoreSourceObject(entry.DeadBody?.grabBodyObject != null ? entry.DeadBody.grabBodyObject.gameObject : null);
            IgnoreSourceObject(entry.Player?.deadBody != null ? entry.Player.deadBody.gameObject : null);
            IgnoreSourceObject(entry.Player?.deadBody?.grabBodyObject != null ? entry.Player.deadBody.grabBodyObject.gameObject : null);
            IgnoreSourceObject(entry.MaskedEnemy != null ? entry.MaskedEnemy.gameObject : null);
            IgnoreSourceObject(entry.CadaverBloom != null ? entry.CadaverBloom.gameObject : null);
            IgnoreSourceObject(entry.TombObject);

            ReviveTriggerService.RemoveTrigger(entry.PlayerClientId);
            TombManager.DetachWithoutDestroying(entry.PlayerClientId);
            MaskedDeathHandler.ForgetPlayer(entry.PlayerClientId);
            CadaverBloomHandler.ClearForPlayer(entry.PlayerClientId);
            ReviveHoverController.ClearPendingRequest(entry.PlayerClientId);
        }

        private static void HandleExternalRevive(PlayerControllerB player, PlayerDeathEntry entry)
        {
            int playerId = (int)player.playerClientId;
            DeathType previousType = entry.DeathType;
            // Detaching first uses the entry's object references before ClearDeathState unindexes
            // the entry and clears its death fields.
            DetachDeathSourceWithoutDestroying(entry);
            ClearDeathState(playerId);

            // Sync to all clients so their tracking is cleared too
            if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer)
            {
                // Only the server broadcasts; clients rely on this message or their own check.
                DeathStateSync.SendToClients(playerId);
            }

            Plugin.Log?.LogInfo($"[ReviveState] External revive detected for player={playerId} ({player.playerUsername}, prevType={previousType}) -> removed revive triggers without destroying body.");
        }

        /// <summary>
        /// Lookup order is: ignored object, then a marker with a non-negative id, then the
        /// instance-id map, then the NetworkObject id. A marker whose entry is missing returns
        /// false without trying the later steps.
        /// </summary>
        public static bool TryGetEntryByGameObject(GameObject sourceObject, out PlayerDeathEntry entry)
        {
            entry = null;

            if (sourceObject == null || IsSourceIgnored(sourceObject))
            {
                return false;
            }

            // An explicit marker on the object or one of its parents takes precedence.
            ReviveTargetMarker marker = sourceObject.GetComponent<ReviveTargetMarker>()
                ?? sourceObject.GetComponentInParent<ReviveTargetMarker>();
            if (marker != null && marker.TargetPlayerClientId >= 0)
                return TryGetEntry(marker.TargetPlayerClientId, out entry);

            if (PlayerIdBySourceInstanceId.TryGetValue(sourceObject.GetInstanceID(), out int playerClientId))
            {
                return TryGetEntry(playerClientId, out entry);
            }

            ulong networkObjectId = PlayerLookup.GetNetworkObjectId(sourceObject);
            return networkObjectId != 0 && TryGetEntryByNetworkObjectId(networkObjectId, out entry);
        }

        public static bool TryGetEntryByNetworkObjectId(ulong networkObjectId, out PlayerDeathEntry entry)
        {
            entry = null;
            if (networkObjectId == 0)
            {
                return false;
            }

            if (!PlayerIdByNetworkObjectId.TryGetValue(networkObjectId, out int playerClientId))
            {
                return false;
            }

            return TryGetEntry(playerClientId, out entry);
        }

        /// <summary>
        /// A negative id or a NetworkObject id of 0 is dropped. An existing mapping for the same
        /// NetworkObject id is overwritten.
        /// </summary>
        public static void RegisterPendingNetworkObjectId(int playerClientId, ulong networkObjectId)
        {
            if (playerClientId < 0 || networkObjectId == 0)
            {
                return;
            }

            PlayerIdByNetworkObjectId[networkObjectId] = playerClientId;
        }

        /// <summary>
        /// First tries the NetworkObject map, but accepts the result only if that player's entry is
        /// a Tomb death. Otherwise it scans every entry for a Tomb whose SourceNetworkObjectId
        /// matches. On failure playerClientId stays -1.
        /// </summary>
        public static bool TryGetPendingTombPlayerId(ulong networkObjectId, out int playerClientId)
        {
            playerClientId = -1;
            if (networkObjectId == 0)
            {
                return false;
            }

            if (PlayerIdByNetworkObjectId.TryGetValue(networkObjectId, out int mappedPlayerId)
                && TryGetEntry(mappedPlayerId, out PlayerDeathEntry mappedEntry)
                && mappedEntry.DeathType == DeathType.Tomb)
            {
                playerClientId = mappedPlayerId;
                return true;
            }

            foreach (PlayerDeathEntry entry in EntriesByPlayerId.Values)
            {
                if (entry == null)
                {
                    continue;
                }

                if (entry.DeathType == DeathType.Tomb && entry.SourceNetworkObjectId == networkObjectId)
                {
                    playerClientId = entry.PlayerClientId;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the live dictionary value collection, so adding entries while enumerating it
        /// throws InvalidOperationException.
        /// </summary>
        public static IEnumerable<PlayerDeathEntry> GetAllEntries()
        {
            return EntriesByPlayerId.Values;
        }

        public static bool HasAnyActiveDeath()
        {
            foreach (PlayerDeathEntry entry in EntriesByPlayerId.Values)
            {
                if (entry != null && entry.DeathType != DeathType.None)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True if any tracked classic body exists that is not currently held.
        /// </summary>
        public static bool HasAnyActiveClassicBody()
        {
            foreach (PlayerDeathEntry entry in EntriesByPlayerId.Values)
            {
                if (entry == null)
                {
                    continue;
                }

                if (entry.DeathType == DeathType.ClassicBody && !entry.IsBodyHeld)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Drops the old indexes, including any DeadBody mapping, before storing and indexing the
        /// new source. A null object or a NetworkObject id of 0 is stored on the entry but not
        /// indexed.
        /// </summary>
        public static void BindSource(PlayerDeathEntry entry, GameObject newSourceObject, ulong newNetworkObjectId)
        {
            if (entry == null)
            {
                return;
            }

            UnindexEntry(entry);

            entry.SourceObject = newSourceObject;
            entry.SourceNetworkObjectId = newNetworkObjectId;

            if (newSourceObject != null)
            {
                PlayerIdBySourceInstanceId[newSourceObject.GetInstanceID()] = entry.PlayerClientId;
            }

            if (newNetworkObjectId != 0)
            {
                PlayerIdByNetworkObjectId[newNetworkObjectId] = entry.PlayerClientId;
            }
        }

        /// <summary>
        /// An alias maps an extra object to the player. UnindexEntry does not remove it unless it
        /// is also the entry's SourceObject or DeadBody, so UnregisterAliasObject removes it.
        /// </summary>
        public static void RegisterAliasObject(int playerClientId, GameObject aliasObject)
        {
            if (aliasObject == null)
            {
                return;
            }

            PlayerIdBySourceInstanceId[aliasObject.GetInstanceID()] = playerClientId;
        }

        public static void UnregisterAliasObject(GameObject aliasObject)
        {
            if (aliasObject == null)
            {
                return;
            }

            PlayerIdBySourceInstanceId.Remove(aliasObject.GetInstanceID());
        }

        /// <summary>
        /// Active holds and pending quota revives are cancelled even when no entry exists for the
        /// id.
        /// </summary>
        public static void ClearDeathState(int playerClientId)
        {
            ReviveNetworkManager.ClearActiveHoldsForTarget(playerClientId);
            QuotaReviveService.CancelPendingForPlayer(playerClientId);

            if (!EntriesByPlayerId.TryGetValue(playerClientId, out PlayerDeathEntry entry) || entry == null)
            {
                return;
            }

            UnindexEntry(entry);
            entry.ClearDeathFields();
        }

        /// <summary>
        /// Keeps the highest health seen, never below 100, unless resetToCurrent replaces it.
        /// Example: stored 120 and current 90 gives 100, which is not above 120 so nothing changes;
        /// with a reset the stored value becomes 100.
        /// </summary>
        public static void ObservePlayerMaxHealth(PlayerControllerB player, bool resetToCurrent = false)
        {
            if (player == null)
            {
                return;
            }

            int playerId = (int)player.playerClientId;
            PlayerDeathEntry entry = GetOrCreateEntry(playerId, player);
            int observedHealth = Mathf.Max(100, player.health);
            if (resetToCurrent || observedHealth > entry.ObservedMaxHealth)
            {
                entry.ObservedMaxHealth = observedHealth;
                Plugin.DebugLog($"[MaxHP] player={playerId} observedMaxHealth={entry.ObservedMaxHealth} (reset={resetToCurrent})");
            }
        }

        public static void ObserveAllPlayersMaxHealth(bool resetToCurrent = false)
        {
            PlayerControllerB[] players = StartOfRound.Instance?.allPlayerScripts;
            if (players == null)
            {
                return;
            }

            for (int i = 0; i < players.Length; i++)
            {
                PlayerControllerB player = players[i];
                // Dead players are skipped, so their earlier maximum is kept.
                if (player == null || player.isPlayerDead)
                {
                    continue;
                }
                ObservePlayerMaxHealth(player, resetToCurrent);
            }
        }

        /// <summary>
        /// Runs in this order: counters and indexes are cleared, each handler is reset, entries are
        /// recreated for present players, and the revive limits are computed last so their counts
        /// see fresh entries. Active is not changed here.
        /// </summary>
        public static void ResetForRound()
        {
            TerminalRevivesUsedThisRound = 0;
            QuotaRevivesUsedThisRound = 0;
            EntriesByPlayerId.Clear();
            PlayerIdBySourceInstanceId.Clear();
            PlayerIdByNetworkObjectId.Clear();
            IgnoredSourceInstanceIds.Clear();
            MaskedDeathHandler.Reset();
            ClassicBodyHandler.Reset();
            CadaverBloomHandler.Reset();
            TombManager.Reset();
            PlayerDeathPatch.ResetPendingNoBodyWatches();
            ReviveTriggerService.Reset();
            ReviveHoverController.Reset();
            ReviveNetworkManager.ResetActiveHolds();
            QuotaReviveService.Reset();

            // Pre-initialize entries for all current players so the revive limit
            // can be computed correctly before any death occurs.
            PlayerControllerB[] players = StartOfRound.Instance?.allPlayerScripts;
            if (players != null)
            {
                for (int i = 0; i < players.Length; i++)
                {
                    PlayerControllerB p = players[i];
                    if (p == null)
                    {
                        continue;
                    }

                    PlayerDeathEntry entry = GetOrCreateEntry((int)p.playerClientId, p);
                    entry.TimesRevivedThisLevel = 0;
                    // Each level starts from the player's current health, floored at 100, as the
                    // max-health baseline.
                    entry.ObservedMaxHealth = Mathf.Max(100, p.health);
                }
            }

            ReviveLimits.InitializeForRound();
        }

        /// <summary>
        /// Also turns the mod inactive and marks the limits uninitialized, so the next limit check
        /// recomputes them. No entries are recreated.
        /// </summary>
        public static void ResetAll()
        {
            Active = false;
            RemainingRevives = int.MaxValue;
            TerminalRevivesUsedThisRound = 0;
            QuotaRevivesUsedThisRound = 0;
            ReviveLimits.MarkUninitialized();
            EntriesByPlayerId.Clear();
            PlayerIdBySourceInstanceId.Clear();
            PlayerIdByNetworkObjectId.Clear();
            IgnoredSourceInstanceIds.Clear();
            MaskedDeathHandler.Reset();
            ClassicBodyHandler.Reset();
            CadaverBloomHandler.Reset();
            TombManager.Reset();
            PlayerDeathPatch.ResetPendingNoBodyWatches();
            ReviveTriggerService.Reset();
            ReviveHoverController.Reset();
            ReviveNetworkManager.ResetActiveHolds();
            QuotaReviveService.Reset();
        }

        /// <summary>
        /// Removes only the SourceObject and DeadBody instance ids and the source NetworkObject id.
        /// Aliases and other ids stay mapped.
        /// </summary>
        private static void UnindexEntry(PlayerDeathEntry entry)
        {
            if (entry.SourceObject != null)
            {
                PlayerIdBySourceInstanceId.Remove(entry.SourceObject.GetInstanceID());
            }

            if (entry.DeadBody != null && entry.DeadBody.gameObject != null)
            {
                PlayerIdBySourceInstanceId.Remove(entry.DeadBody.gameObject.GetInstanceID());
            }

            if (entry.SourceNetworkObjectId != 0)
            {
                PlayerIdByNetworkObjectId.Remove(entry.SourceNetworkObjectId);
            }
        }
    }
}
