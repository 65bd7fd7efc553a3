/*
 * Tracks players turned into Masked enemies so that the masked body can later serve as the revive
 * source for that player. A mimic RPC registers a pending conversion for the player. The masked
 * enemy is then tagged in one of three ways: straight from the RPC's network reference, after up
 * to 3.5 seconds of polling for that reference, or when a masked that mimics the player spawns
 * within 20 seconds. Tagging writes origin metadata and a ReviveTargetMarker on the enemy,
 * rewrites the player's death entry, binds the enemy as the source and syncs the entry to clients.
 * When a converted masked dies, the entry becomes ready for revive, and on the server the corpse
 * may be swapped for a tomb.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace UltimateRevive;

public static class MaskedDeathHandler
{
    /// <summary>
    /// Short-lived record of a conversion that arrived before its masked enemy could be tagged. It
    /// expires PendingLifetimeSeconds after TimeRegistered, both measured in Time.time.
    /// </summary>
    private sealed class PendingConversion
    {
        public int PlayerClientId;
        public PlayerControllerB Player;
        public MaskedOrigin Origin;
        public Vector3 Position;
        public float TimeRegistered;
    }

    /// <summary>
    /// Entries older than this many seconds are purged by CleanupExpiredPending. For example, an
    /// entry registered at 100 s is gone from lookups after 120 s.
    /// </summary>
    private const float PendingLifetimeSeconds = 20f;
    /// <summary>
    /// Holds at most one entry per player id, because RegisterPending and TagMaskedAsConverted
    /// first remove any existing entry for that id.
    /// </summary>
    private static readonly List<PendingConversion> PendingConversions = new List<PendingConversion>();
    /// <summary>
    /// Player ids whose tomb-replacement coroutine is running. HashSet.Add returning false stops a
    /// second kill event from starting a duplicate coroutine.
    /// </summary>
    private static readonly HashSet<int> PendingTombReplacementPlayers = new HashSet<int>();

    public static void Reset()
    {
        PendingConversions.Clear();
        PendingTombReplacementPlayers.Clear();
    }

    /// <summary>
    /// Drops the pending conversion and the tomb-replacement guard for one player; the death entry
    /// itself is not touched.
    /// </summary>
    public static void ForgetPlayer(int playerClientId)
    {
        PendingConversions.RemoveAll(p => p.PlayerClientId == playerClientId);
        PendingTombReplacementPlayers.Remove(playerClientId);
    }

    /// <summary>
    /// Expired entries are purged first, so a conversion older than 20 seconds reports false.
    /// </summary>
    public static bool HasPendingForPlayer(int playerClientId)
    {
        CleanupExpiredPending();
        for (int i = 0; i < PendingConversions.Count; i++)
        {
            if (PendingConversions[i].PlayerClientId == playerClientId) return true;
        }
        return false;
    }

    public static bool IsMaskedDead(MaskedPlayerEnemy masked)
    {
        return masked != null && masked.isEnemyDead;
    }

    /// <summary>
    /// Finds the former player behind a masked. An existing Masked marker with a valid id wins;
    /// otherwise the origin metadata decides. Returns false with -1 when the feature is off or the
    /// masked is null.
    /// </summary>
    public static bool IsConvertedMasked(MaskedPlayerEnemy masked, out int playerClientId)
    {
        playerClientId = -1;
        if (masked == null || !ModConfig.EnableMaskedPlayerRevive) return false;

        ReviveTargetMarker marker = masked.GetComponent<ReviveTargetMarker>();
        if (marker != null && marker.DeathType == DeathType.Masked && marker.TargetPlayerClientId >= 0)
        {
            playerClientId = marker.TargetPlayerClientId;
            return true;
        }

        MaskedOriginInfo origin = masked.GetComponent<MaskedOriginInfo>();
        // A masked seen before its spawn hook ran is classified now. OnMaskedSpawned may tag it
        // from a pending conversion or mark it NaturalSpawn, but it adds nothing while revive is
        // inactive, which leaves origin null.
        if (origin == null)
        {
            OnMaskedSpawned(masked);
            origin = masked.GetComponent<MaskedOriginInfo>();
        }

        if (origin != null &&
            (origin.Origin == MaskedOrigin.ConvertedByMaskItem || origin.Origin == MaskedOrigin.ConvertedByMaskedEnemy) &&
            origin.FormerPlayerClientId >= 0)
        {
            playerClientId = origin.FormerPlayerClientId;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Records that a player is being converted, so that a masked spawning shortly after can be
    /// matched to them, and pre-marks the death entry as Masked but not yet ready. Only the two
    /// conversion origins are accepted.
    /// </summary>
    public static void RegisterPending(PlayerControllerB player, MaskedOrigin origin, string reason)
    {
        if (!ReviveState.Active || !ModConfig.EnableMaskedPlayerRevive || player == null) return;
        if (origin != MaskedOrigin.ConvertedByMaskItem && origin != MaskedOrigin.ConvertedByMaskedEnemy) return;

        int playerId = (int)player.playerClientId;
        Vector3 position = player.transform != null ? player.transform.position : Vector3.zero;
        // Replaces any older pending entry for this player, so the Find in OnMaskedSpawned sees
        // only the latest one.
        PendingConversions.RemoveAll(p => p.PlayerClientId == playerId);
        PendingConversions.Add(new PendingConversion
        {
            PlayerClientId = playerId,
            Player = player,
            Origin = origin,
            Position = position,
            TimeRegistered = Time.time
        });

        PlayerDeathEntry entry = ReviveState.GetOrCreateEntry(playerId, player);
        // An existing tomb takes precedence: the pending record is still stored, but the entry
        // keeps its Tomb type.
        if (entry.DeathType == DeathType.Tomb && TombManager.TryGetTombObject(playerId, out _))
        {
            return;
        }

        entry.DeathType = DeathType.Masked;
        entry.IsSourceReadyForRevive = false;
        entry.LastKnownPosition = position;
        entry.HasLastKnownPosition = true;
        // The death time is set only once; later conversions keep the first value.
        if (entry.TimeDiedAt <= 0d) entry.TimeDiedAt = ReviveRules.GetNetworkNow();
        if (string.IsNullOrWhiteSpace(entry.BodyNameOrHeaderText))
            entry.BodyNameOrHeaderText = PlayerLookup.ExtractScanHeaderText(player.deadBody?.gameObject, player);

        Plugin.DebugLog($"[Masked] Pending conversion player={playerId} origin={origin} reason={reason}");
    }

    /// <summary>
    /// Fills in the id from explicitPlayer when -1 is passed, registers the pending conversion,
    /// then tags the masked at once if its network object resolves, or starts polling for it
    /// otherwise.
    /// </summary>
    public static void OnMimicRpcReceived(NetworkObjectReference netObjectRef, int playerClientId, PlayerControllerB explicitPlayer, MaskedOrigin origin, string reason)
    {
        if (!ReviveState.Active || !ModConfig.EnableMaskedPlayerRevive) return;
        // For example, an id of -1 with explicitPlayer on client 2 becomes 2; with no player
        // either, the call returns.
        if (playerClientId < 0 && explicitPlayer != null) playerClientId = (int)explicitPlayer.playerClientId;
        if (playerClientId < 0) return;

        PlayerControllerB player = explicitPlayer ?? PlayerLookup.GetPlayerByClientId(playerClientId);
        if (player != null) RegisterPending(player, origin, reason);

        if (TryExtractMasked(netObjectRef, out MaskedPlayerEnemy masked))
        {
            TagMaskedAsConverted(masked, playerClientId, player, origin, reason);
        }
        else
        {
            Plugin.RunCoroutineSafe(WaitForMimicNetObjectCoroutine(netObjectRef, playerClientId, player, origin, reason));
        }
    }

    /// <summary>
    /// Already-converted masked are left alone. One that mimics a player with a live pending
    /// conversion gets tagged, and an Unknown origin otherwise becomes NaturalSpawn.
    /// </summary>
    public static void OnMaskedSpawned(MaskedPlayerEnemy masked)
    {
        if (!ReviveState.Active || !ModConfig.EnableMaskedPlayerRevive || masked == null) return;

        MaskedOriginInfo origin = GetOrAddOriginInfo(masked);
        if (origin.Origin == MaskedOrigin.ConvertedByMaskItem || origin.Origin == MaskedOrigin.ConvertedByMaskedEnemy) return;

        // Purging before the lookup keeps a conversion older than 20 seconds from claiming an
        // unrelated masked that mimics the same player.
        CleanupExpiredPending();

        if (masked.mimickingPlayer != null)
        {
            int mimicPlayerId = (int)masked.mimickingPlayer.playerClientId;
            PendingConversion pending = PendingConversions.Find(p => p.PlayerClientId == mimicPlayerId);
            if (pending != null)
            {
                TagMaskedAsConverted(masked, pending.PlayerClientId, pending.Player ?? masked.mimickingPlayer, pending.Origin, "Masked.Start:pending");
                return;
            }
        }

        if (origin.Origin == MaskedOrigin.Unknown)
        {
            origin.Origin = MaskedOrigin.NaturalSpawn;
            origin.FormerPlayerClientId = -1;
            origin.TaggedAt = Time.time;
        }
    }

    /// <summary>
    /// Makes the masked the revive source for playerClientId. It stamps origin metadata, rewrites
    /// the death entry, binds the source, attaches the marker and trigger, and sends the state to
    /// clients. Readiness equals whether the masked is already dead.
    /// </summary>
    public static void TagMaskedAsConverted(MaskedPlayerEnemy masked, int playerClientId, PlayerControllerB player, MaskedOrigin origin, string reason)
    {
        if (!ReviveState.Active || !ModConfig.EnableMaskedPlayerRevive || masked == null || playerClientId < 0) return;

        // Any other origin, such as Unknown or NaturalSpawn, is coerced to ConvertedByMaskedEnemy.
        if (origin != MaskedOrigin.ConvertedByMaskItem && origin != MaskedOrigin.ConvertedByMaskedEnemy)
            origin = MaskedOrigin.ConvertedByMaskedEnemy;

        player ??= masked.mimickingPlayer ?? PlayerLookup.GetPlayerByClientId(playerClientId);
        MaskedOriginInfo metadata = GetOrAddOriginInfo(masked);
        ulong networkObjectId = PlayerLookup.GetNetworkObjectId(masked);
        bool isReady = IsMaskedDead(masked);

        Vector3 position = masked.transform != null ? masked.transform.position : Vector3.zero;

        // Tagging consumes the pending record, so OnMaskedSpawned cannot match it again.
        PendingConversions.RemoveAll(p => p.PlayerClientId == playerClientId);

        PlayerDeathEntry entry = ReviveState.GetOrCreateEntry(playerClientId, player);
        
        // Skip if already set up with the same dead state.
        if (metadata.Origin == origin &&
            metadata.FormerPlayerClientId == playerClientId &&
            entry.DeathType == DeathType.Masked &&
            entry.MaskedEnemy == masked &&
            entry.SourceNetworkObjectId == networkObjectId &&
            entry.IsSourceReadyForRevive == isReady)
        {
            // Only refresh positional data.
            entry.LastKnownPosition = position;
            entry.HasLastKnownPosition = true;
            return;
        }

        metadata.Origin = origin;
        metadata.FormerPlayerClientId = playerClientId;
        metadata.TaggedAt = Time.time;

        // A tomb spawned earlier for this player is removed, because the masked replaces it as the
        // source.
        if (entry.DeathType == DeathType.Tomb)
        {
            TombManager.CleanupTomb(playerClientId);
        }

        entry.DeathType = DeathType.Masked;
        entry.Player = player;
        entry.MaskedEnemy = masked;
        // Only one source kind is kept: ragdoll, bloom and tomb references are cleared so that the
        // masked is the sole revive target.
        entry.RagdollBody = null;
        entry.CadaverBloom = null;
        entry.TombObject = null;
        entry.IsSourceReadyForRevive = isReady;
        entry.LastKnownPosition = position;
        entry.HasLastKnownPosition = true;
        if (entry.TimeDiedAt <= 0d) entry.TimeDiedAt = ReviveRules.GetNetworkNow();
        if (string.IsNullOrWhiteSpace(entry.BodyNameOrHeaderText))
            entry.BodyNameOrHeaderText = PlayerLookup.ExtractScanHeaderText(player != null ? player.deadBody?.gameObject : null, player);

        ReviveState.BindSource(entry, masked.gameObject, networkObjectId);
        ReviveTargetMarker.Attach(masked.gameObject, playerClientId, player, DeathType.Masked, networkObjectId, isReady);
        ReviveTriggerService.AttachOrUpdate(entry, "MaskedTag:" + reason);
        // Sync comes last so that clients receive the fully updated entry.
        DeathStateSync.SendToClients(playerClientId);

        Plugin.Log?.LogInfo($"[Masked] Tagged netId={networkObjectId} as {origin} for player={playerClientId} dead={isReady} ({reason})");
    }

    /// <summary>
    /// Marks a dead converted masked's player as ready for revive, with the masked as the source;
    /// masked that were never converted are ignored.
    /// </summary>
    public static void OnMaskedKilled(MaskedPlayerEnemy masked)
    {
        if (!ReviveState.Active || !ModConfig.EnableMaskedPlayerRevive || masked == null) return;

        if (!IsConvertedMasked(masked, out int playerClientId)) return;

        PlayerDeathEntry entry = ReviveState.GetOrCreateEntry(playerClientId, masked.mimickingPlayer);
        ulong netId = PlayerLookup.GetNetworkObjectId(masked);
        // Falls back to the entry's own position when the transform is gone.
        Vector3 deathPosition = masked.transform != null ? masked.transform.position : entry.GetCurrentPosition();

        entry.DeathType = DeathType.Masked;
        entry.MaskedEnemy = masked;
        entry.IsSourceReadyForRevive = true;
        entry.LastKnownPosition = deathPosition;
        entry.HasLastKnownPosition = true;
        ReviveState.BindSource(entry, masked.gameObject, netId);
        ReviveTargetMarker.Attach(masked.gameObject, playerClientId, entry.Player, DeathType.Masked, netId, true);
        ReviveTriggerService.AttachOrUpdate(entry, "Masked.KillEnemy");
        DeathStateSync.SendToClients(playerClientId);

        Plugin.Log?.LogInfo($"[Masked] Converted masked killed -> revivable player={playerClientId} netId={netId}");

        // Tomb replacement runs only on the server, or when no NetworkManager exists.
        if (ModConfig.ReplaceDeadMaskedWithTomb && (NetworkManager.Singleton == null || NetworkManager.Singleton.IsServer))
        {
            if (PendingTombReplacementPlayers.Add(playerClientId))
            {
                Plugin.RunCoroutineSafe(ReplaceDeadMaskedWithTombCoroutine(masked, playerClientId));
            }
        }
    }

    /// <summary>
    /// Waits for the death animation, removes the masked and spawns a tomb for the still-dead
    /// player slightly behind where it fell. Any abort leaves the entry unchanged. The finally
    /// block releases the duplicate guard when the iterator ends or throws.
    /// </summary>
    private static IEnumerator ReplaceDeadMaskedWithTombCoroutine(MaskedPlayerEnemy masked, int playerId)
    {
        try
        {
            // Skips one frame so the kill handling settles before the checks begin.
            yield return null;

            float waitStartedAt = Time.time;
            // Polls every 0.1 s for up to 4 s, aborting on any change of state. Without an
            // animator it waits 1.8 s. With one, it waits at least 0.6 s and until layer 0 is not
            // transitioning and has played 95% of its current state.
            while (Time.time - waitStartedAt < 4.0f)
            {
                if (!ReviveState.Active || masked == null) yield break;
                if (!ReviveState.TryGetEntry(playerId, out PlayerDeathEntry waitEntry) ||
                    waitEntry.DeathType != DeathType.Masked)
                    yield break;

                PlayerControllerB waitPlayer = waitEntry.Player ?? PlayerLookup.GetPlayerByClientId(playerId);
                if (waitPlayer == null || !waitPlayer.isPlayerDead) yield break;

                float waited = Time.time - waitStartedAt;
                Animator animator = masked.creatureAnimator;
                if (animator == null)
                {
                    if (waited >= 1.8f) break;
                }
                else if (waited >= 0.6f && !animator.IsInTransition(0))
                {
                    AnimatorStateInfo state = animator.GetCurrentAnimatorStateInfo(0);
                    if (state.normalizedTime >= 0.95f) break;
                }

                yield return new WaitForSeconds(0.1f);
            }

            // Checked again after the wait, because the config or the entry may have changed in
            // the meantime.
            if (!ReviveState.Active || !ModConfig.ReplaceDeadMaskedWithTomb) yield break;
            if (!ReviveState.TryGetEntry(playerId, out PlayerDeathEntry entry) ||
                entry.DeathType != DeathType.Masked)
            {
                yield break;
            }

            PlayerControllerB player = entry.Player ?? PlayerLookup.GetPlayerByClientId(playerId);
            if (player == null || !player.isPlayerDead) yield break;

            Vector3 spawnPosition = masked != null && masked.transform != null
                ? masked.transform.position
                : entry.GetCurrentPosition();

            if (masked != null && masked.transform != null)
            {
                // The forward direction is flattened onto the ground plane; a near-vertical facing
                // gives almost zero length, and the shift is then skipped.
                Vector3 away = Vector3.ProjectOnPlane(masked.transform.forward, Vector3.up);
                if (away.sqrMagnitude > 0.0001f)
                {
                    // Moves 0.85 units against the facing: facing +Z from (0,0,0) gives
                    // (0,0,-0.85). The move is kept only if a linecast 0.5 units up hits nothing
                    // in layer mask 256.
                    Vector3 shifted = spawnPosition - away.normalized * 0.85f;
                    int blockerMask = 256;
                    if (!Physics.Linecast(
                            spawnPosition + Vector3.up * 0.5f,
                            shifted + Vector3.up * 0.5f,
                            blockerMask,
                            QueryTriggerInteraction.Ignore))
                    {
                        spawnPosition = shifted;
                    }
                }
            }

            // The trigger and the masked are removed before the tomb spawns, and MaskedEnemy is
            // cleared so the entry no longer points at the despawned object.
            ReviveTriggerService.RemoveTrigger(playerId);
            CleanupMasked(entry);
            entry.MaskedEnemy = null;

            // One more frame lets the despawn take effect; the player is then checked again in
            // case they were revived meanwhile.
            yield return null;

            if (!ReviveState.Active || !ModConfig.ReplaceDeadMaskedWithTomb ||
                player == null || !player.isPlayerDead)
                yield break;

            bool spawned = TombManager.TrySpawnTombForPlayer(
                player,
                spawnPosition,
                "MaskedKilled:replaceWithTomb",
                bypassFallbackConfig: true);

            Plugin.Log?.LogInfo($"[Masked] Replaced dead masked with tomb player={playerId} spawned={spawned}");
        }
        finally
        {
            PendingTombReplacementPlayers.Remove(playerId);
        }
    }

    /// <summary>
    /// Finds the entry's masked, falling back to its network id. A living masked is only detached:
    /// it is marked NaturalSpawn and ignored as a source. A dead one is despawned on the server, or
    /// destroyed locally if not spawned. Exceptions are logged, not rethrown.
    /// </summary>
    public static void CleanupMasked(PlayerDeathEntry entry)
    {
        if (entry == null) return;

        MaskedPlayerEnemy masked = entry.MaskedEnemy;
        if (masked == null && entry.SourceNetworkObjectId != 0)
            masked = PlayerLookup.FindSpawnedComponent<MaskedPlayerEnemy>(entry.SourceNetworkObjectId);
        if (masked == null) return;

        try
        {
            if (!IsMaskedDead(masked))
            {
                MaskedOriginInfo detachedOrigin = GetOrAddOriginInfo(masked);
                detachedOrigin.Origin = MaskedOrigin.NaturalSpawn;
                detachedOrigin.FormerPlayerClientId = -1;
                detachedOrigin.TaggedAt = Time.time;
                ReviveState.IgnoreSourceObject(masked.gameObject);
                Plugin.DebugLog($"[Masked] Detached living Masked after terminal revive for player={entry.PlayerClientId}.");
                return;
            }

            Unity.Netcode.NetworkObject networkObject = masked.NetworkObject;
            if (networkObject != null && networkObject.IsSpawned)
            {
                // A client holding a spawned network object does nothing here; despawning is left
                // to the server.
                if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer)
                    networkObject.Despawn();
            }
            else if (masked.gameObject != null)
            {
                UnityEngine.Object.Destroy(masked.gameObject);
            }
        }
        catch (Exception e)
        {
            Plugin.Log?.LogWarning("[Masked] CleanupMasked skipped: " + e.Message);
        }
    }

    /// <summary>
    /// Polls every 0.1 s for up to 3.5 s for the reference to resolve and tags the masked once it
    /// does. It gives up quietly after the deadline or if revive stops.
    /// </summary>
    private static IEnumerator WaitForMimicNetObjectCoroutine(NetworkObjectReference netObjectRef, int playerClientId, PlayerControllerB player, MaskedOrigin origin, string reason)
    {
        float deadline = Time.time + 3.5f;
        while (Time.time < deadline)
        {
            if (!ReviveState.Active) yield break;
            if (TryExtractMasked(netObjectRef, out MaskedPlayerEnemy masked))
            {
                TagMaskedAsConverted(masked, playerClientId, player, origin, reason + ":waited");
                yield break;
            }
            yield return new WaitForSeconds(0.1f);
        }
    }

    /// <summary>
    /// Accepts the enemy component on the network object itself or on any child, including inactive
    /// ones.
    /// </summary>
    private static bool TryExtractMasked(NetworkObjectReference netObjectRef, out MaskedPlayerEnemy masked)
    {
        masked = null;
        if (!netObjectRef.TryGet(out NetworkObject netObject, null) || netObject == null)
            return false;

        masked = netObject.GetComponent<MaskedPlayerEnemy>() ?? netObject.GetComponentInChildren<MaskedPlayerEnemy>(true);
        return masked != null;
    }

    /// <summary>
    /// Gives each masked a single origin component, adding it on first use.
    /// </summary>
    private static MaskedOriginInfo GetOrAddOriginInfo(MaskedPlayerEnemy masked)
    {
        MaskedOriginInfo info = masked.GetComponent<MaskedOriginInfo>();
        if (info == null)
            info = masked.gameObject.AddComponent<MaskedOriginInfo>();
        return info;
    }

    private static void CleanupExpiredPending()
    {
        float now = Time.time;
        PendingConversions.RemoveAll(p => now - p.TimeRegistered > PendingLifetimeSeconds);
    }
}
