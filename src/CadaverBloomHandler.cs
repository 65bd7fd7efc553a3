/*
 * Keeps revive bookkeeping in step with players who have turned into cadaver blooms. When a bloom
 * bursts from a player, OnBurstForth makes that bloom the player's death source, blocks a tomb for
 * them and syncs the state to clients. When the bloom is killed, OnBloomKilled frees its growth
 * slot, despawns it on the server a frame later, and moves the player either onto the vanilla dead
 * body or onto a classic-body entry that is ready for revive. The cached growth and the
 * blocked-tomb set are shared by all calls and cleared by Reset. After a revive,
 * CleanupPlayerInfectionVisuals strips the infection visuals and poison from the player.
 */
using GameNetcodeStuff;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace UltimateRevive
{
    /// <summary>
    /// Custom revive logic for CadaverGrowth enemy infections.
    /// Handles the BurstForthRpc and KillEnemy events of the blooms.
    /// </summary>
    public static class CadaverBloomHandler
    {
        /// <summary>
        /// Client ids whose bloom has burst: OnBurstForth adds to it, while OnBloomKilled and
        /// ClearForPlayer remove from it. ShouldBlockTombForPlayer reads it first.
        /// </summary>
        private static readonly HashSet<int> BlockedTombPlayers = new HashSet<int>();

        public static void Reset()
        {
            // Both the blocked set and the cached growth are dropped, so no ids or growth
            // reference carry into a later session.
            BlockedTombPlayers.Clear();
            _cachedGrowth = null;
        }

        // ================================
        // CadaverGrowth Registration
        // ================================
        private static CadaverGrowthAI _cachedGrowth;

        public static void RegisterCadaverGrowth(CadaverGrowthAI growth)
        {
            // A null argument is ignored, so it can never wipe a cached growth that is still
            // valid.
            if (growth != null) _cachedGrowth = growth;
        }

        public static void UnregisterCadaverGrowth(CadaverGrowthAI growth)
        {
            // The cache is cleared only for the same instance, so unregistering an older growth
            // leaves a newer cached one in place.
            if (ReferenceEquals(_cachedGrowth, growth)) _cachedGrowth = null;
        }

        public static CadaverGrowthAI FindCadaverGrowth()
        {
            // This uses Unity's overloaded null check, so a destroyed cached growth counts as
            // missing and falls through to the scan.
            if (_cachedGrowth != null) return _cachedGrowth;

            // Scans the spawned enemies and caches the first live CadaverGrowthAI. It returns null
            // when RoundManager is absent or no growth is spawned.
            var spawned = RoundManager.Instance?.SpawnedEnemies;
            if (spawned != null)
                for (int i = 0; i < spawned.Count; i++)
                    if (spawned[i] is CadaverGrowthAI cg && cg != null)
                    { _cachedGrowth = cg; return cg; }

            return null;
        }

        // ================================
        // Cleanup / Detach
        // ================================
        public static void ClearForPlayer(int playerClientId)
        {
            // Removes only the tomb block; the player's death entry is left as it is.
            BlockedTombPlayers.Remove(playerClientId);
        }

        public static void DetachLivingBloom(PlayerDeathEntry entry)
        {
            // Marks the player's bloom as an ignored source. OnBloomKilled then treats a later
            // kill of that bloom as detached and skips rebinding the player.
            if (entry == null) return;

            CadaverBloomAI bloom = entry.CadaverBloom;

            // If the entry lost its direct reference, the bloom is found again by the network
            // object id stored at burst time. An id of 0 means none was recorded.
            if (bloom == null && entry.DeathType == DeathType.CadaverBloom && entry.SourceNetworkObjectId != 0)
                bloom = PlayerLookup.FindSpawnedComponent<CadaverBloomAI>(entry.SourceNetworkObjectId);

            if (bloom != null)
                ReviveState.IgnoreSourceObject(bloom.gameObject);
        }

        // ================================
        // Block Tomb on Revive
        // ================================
        public static bool ShouldBlockTombForPlayer(int playerClientId)
        {
            // The entry check still blocks when the id has left the set but the recorded death
            // type is still CadaverBloom.
            if (BlockedTombPlayers.Contains(playerClientId))
                return true;

            PlayerDeathEntry entry;
            return ReviveState.TryGetEntry(playerClientId, out entry) &&
                   entry.DeathType == DeathType.CadaverBloom;
        }

        // ================================
        // Patch: CadaverBloomAI.BurstForthRpc
        // ================================
        public static void OnBurstForth(CadaverBloomAI bloom, PlayerControllerB player)
        {
            // Outside an active revive session, bursts are left entirely to the game.
            if (!ReviveState.Active || bloom == null || player == null) return;

            int playerClientId = (int)player.playerClientId;
            // Stays in the set until OnBloomKilled or ClearForPlayer removes it.
            BlockedTombPlayers.Add(playerClientId);

            // The entry is rewritten to describe only the bloom. Other sources are cleared, and it
            // is not ready for revive while the bloom lives.
            PlayerDeathEntry entry = ReviveState.GetOrCreateEntry(playerClientId, player);
            entry.DeathType = DeathType.CadaverBloom;
            entry.Player = player;
            entry.CadaverBloom = bloom;
            entry.RagdollBody = null;
            entry.MaskedEnemy = null;
            entry.TombObject = null;
            entry.IsSourceReadyForRevive = false;
            entry.TimeDiedAt = ReviveRules.GetNetworkNow();

            // Capture body position — bloom is at the post-burst spot,
            // which is where the revive target lives.
            Vector3 pos = (bloom.transform != null) ? bloom.transform.position : player.transform.position;
            // The bloom's transform is used when present, otherwise the player's position.
            entry.LastKnownPosition = pos;
            entry.HasLastKnownPosition = true;

            // Header text comes from the dead body when one exists; the player is passed as a
            // fallback.
            entry.BodyNameOrHeaderText = PlayerLookup.ExtractScanHeaderText(player.deadBody?.gameObject, player);

            ulong networkObjectId = PlayerLookup.GetNetworkObjectId(bloom);
            // The bloom's network id is bound here so later lookups, such as DetachLivingBloom,
            // can find the bloom by id.
            ReviveState.BindSource(entry, bloom.gameObject, networkObjectId);

            // The marker goes on the bloom itself, flagged not ready, so it can be found but not
            // yet used for a revive.
            ReviveTargetMarker.Attach(
                bloom.gameObject,
                playerClientId,
                player,
                DeathType.CadaverBloom,
                networkObjectId,
                isReadyForRevive: false
            );

            // Clients receive the new CadaverBloom state right away.
            DeathStateSync.SendToClients(playerClientId);

            Plugin.Log?.LogInfo($"[CadaverBloom] Player {playerClientId} transformed into CadaverBloom netId={networkObjectId}");
        }

        // ================================
        // Patch: CadaverGrowthAI.KillEnemy
        // ================================
        public static void OnBloomKilled(CadaverBloomAI bloom, PlayerControllerB burstPlayer, CadaverGrowthAI growth, int bloomSlot)
        {
            // A slot is freed only when the index is in range and still holds this exact bloom.
            // For example, slot 2 of a length-3 array holding another bloom is left alone, and
            // nothing is despawned.
            bool freedSlot = false;
            if (growth != null && growth.bloomEnemies != null
                && bloomSlot >= 0 && bloomSlot < growth.bloomEnemies.Length
                && ReferenceEquals(growth.bloomEnemies[bloomSlot], bloom))
            {
                growth.bloomEnemies[bloomSlot] = null;
                freedSlot = true;
                Plugin.DebugLog($"[CadaverBloom] Freed bloom slot {bloomSlot}");
            }

            // Despawn the dead CadaverBloomAI's NetworkObject on the next
            // frame so it leaves the world.
            if (freedSlot && bloom != null && bloom.IsServer)
            {
                // Only the server despawns, and only after freeing the slot. The despawn is
                // deferred one frame by the coroutine below.
                Plugin.RunCoroutineSafe(DespawnDeadBloomNextFrame(bloom));
            }

            // Without a burst player, the slot and despawn handling above is the whole job.
            if (burstPlayer == null)
                return;

            // Ignore the event when the bloom is already detached or the
            // player is no longer dead; a leftover non-tomb body of an
            // alive player is removed.
            bool isDetached = bloom != null && ReviveState.IsSourceIgnored(bloom.gameObject);
            // A detached bloom, or a player already alive, means this kill should not touch the
            // revive entry.
            if (isDetached || !burstPlayer.isPlayerDead)
            {
                DeadBodyInfo duplicate = burstPlayer.deadBody;
                // Only an alive player's non-tomb body counts as a leftover duplicate; tomb bodies
                // are kept.
                if (!burstPlayer.isPlayerDead &&
                    duplicate != null &&
                    !TombManager.IsTombDeadBody(duplicate))
                {
                    // The body and its grab object are ignored as sources before removal, so
                    // revive code stops treating them as targets.
                    ReviveState.IgnoreSourceObject(duplicate.gameObject);

                    if (duplicate.grabBodyObject != null)
                    {
                        ReviveState.IgnoreSourceObject(duplicate.grabBodyObject.gameObject);

                        // A spawned grab object is despawned only on the server; an unspawned one
                        // is destroyed locally.
                        NetworkObject nobj = duplicate.grabBodyObject.NetworkObject;
                        if (nobj != null && nobj.IsSpawned)
                        {
                            if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer)
                                nobj.Despawn(true);
                        }
                        else if (duplicate.grabBodyObject.gameObject != null)
                        {
                            UnityEngine.Object.Destroy(duplicate.grabBodyObject.gameObject);
                        }
                    }

                    if (duplicate.gameObject != null)
                        UnityEngine.Object.Destroy(duplicate.gameObject);

                    // Clearing the reference stops later code from reaching the destroyed body
                    // through the player.
                    burstPlayer.deadBody = null;
                }

                Plugin.DebugLog($"[CadaverBloom] Ignored KillEnemy for already-revived player={burstPlayer.playerClientId} (detached={isDetached}).");
                return;
            }

            int playerClientId = (int)burstPlayer.playerClientId;
            // With the bloom dead, the player leaves the blocked set.
            BlockedTombPlayers.Remove(playerClientId);

            PlayerDeathEntry entry = ReviveState.GetOrCreateEntry(playerClientId, burstPlayer);
            // The entry no longer points at the dead bloom.
            entry.CadaverBloom = null;

            DeadBodyInfo vanillaBody = burstPlayer.deadBody;

            // When vanilla spawned a usable body, wire it as the revive body.
            if (vanillaBody != null && !TombManager.IsTombDeadBody(vanillaBody))
            {
                // A usable vanilla body becomes the revive body through the classic-body path.
                ClassicBodyHandler.OnDeadBodySpawned(burstPlayer, vanillaBody);

                // The ragdoll is searched for in order: the grab object, then a component on the
                // body, then any child including inactive ones.
                RagdollGrabbableObject ragdoll = vanillaBody.grabBodyObject as RagdollGrabbableObject
                    ?? vanillaBody.GetComponent<RagdollGrabbableObject>()
                    ?? vanillaBody.GetComponentInChildren<RagdollGrabbableObject>(true);

                if (ragdoll != null)
                {
                    // When a ragdoll is found, ClassicBodyHandler binds it under the
                    // CadaverBloom.KillEnemy tag.
                    ClassicBodyHandler.TryBindRagdoll(ragdoll, "CadaverBloom.KillEnemy");
                }
                else
                {
                    // With no ragdoll, the trigger is attached to the entry directly and the state
                    // is synced here.
                    ReviveTriggerService.AttachOrUpdate(entry, "CadaverBloom.KillEnemy:deadBody");
                    DeathStateSync.SendToClients(playerClientId);
                }
            }
            else
            {
                // With no usable body, the entry turns into a ready ClassicBody entry.
                // ShouldBlockTombForPlayer then stops blocking by death type too.
                entry.DeathType = DeathType.ClassicBody;
                entry.IsSourceReadyForRevive = true;
                DeathStateSync.SendToClients(playerClientId);
            }

            // hasVanillaBody reports whether any dead body existed, including a tomb body that
            // took the else branch.
            Plugin.Log?.LogInfo($"[CadaverBloom] KillEnemy handled for player={playerClientId} hasVanillaBody={(vanillaBody != null)}");
        }

        // ================================
        // Strip Cadaver Growths infection visuals from the revived
        // player
        //
        // Clears on the player's PlayerInfection:
        //   - bloomOnDeath          (re-burst on this player)
        //   - backFlowers GameObject
        //   - faceSpores ParticleSystem
        //   - backFlowersScanNode
        // and resets the player's poison.
        // ================================
        public static void CleanupPlayerInfectionVisuals(PlayerControllerB player)
        {
            // A null player is skipped entirely, and poison is not reset.
            if (player == null) return;

            try
            {
                // The player's array index selects their slot in playerInfections; an out-of-range
                // index skips only the visual part.
                int idx = PlayerLookup.GetPlayerArrayIndex(player);
                CadaverGrowthAI growth = FindCadaverGrowth();
                if (growth != null && growth.playerInfections != null &&
                    idx >= 0 && idx < growth.playerInfections.Length)
                {
                    PlayerInfection pi = growth.playerInfections[idx];
                    if (pi != null)
                    {
                        // The objects are destroyed before their references are nulled, so nothing
                        // later reads a destroyed object through the infection.
                        if (pi.backFlowers != null)
                            UnityEngine.Object.Destroy(pi.backFlowers);
                        if (pi.faceSpores != null)
                            UnityEngine.Object.Destroy(pi.faceSpores.gameObject);
                        pi.bloomOnDeath           = false;
                        pi.backFlowers            = null;
                        pi.backFlowerRenderers    = null;
                        pi.backFlowersScanNode    = null;
                        pi.faceSpores             = null;
                        pi.faceSporesOutput       = 0f;
                    }
                }

                // Poison is reset even when no growth or infection was found.
                player.overridePoisonValue = false;
                player.poison = 0f;
            }
            catch (Exception ex)
            {
                // Any exception ends the cleanup early and only logs a warning; steps already done
                // stay done.
                Plugin.Log?.LogWarning($"[CadaverBloom] Infection visual cleanup skipped: {ex.Message}");
            }
        }

        // ================================
        // Coroutine
        // ================================
        private static IEnumerator DespawnDeadBloomNextFrame(CadaverBloomAI bloom)
        {
            // The first resume comes one frame after the kill.
            yield return null;
            // Unity's null check ends the coroutine if the bloom was destroyed in the meantime.
            if (bloom == null) yield break;

            try
            {
                NetworkObject nobj = bloom.NetworkObject;
                // A spawned object is despawned and destroyed over the network; otherwise only the
                // local GameObject is destroyed.
                if (nobj != null && nobj.IsSpawned)
                {
                    nobj.Despawn(true); // true = destroy
                    Plugin.DebugLog("[CadaverBloom] Despawned dead CadaverBloomAI NetworkObject");
                }
                else if (bloom.gameObject != null)
                {
                    UnityEngine.Object.Destroy(bloom.gameObject);
                }
            }
            catch (Exception ex)
            {
                // Failures are logged as errors and not rethrown, so the coroutine simply stops.
                Plugin.Log?.LogError($"[CadaverBloom] DespawnDeadBloomNextFrame failed: {ex}");
            }
        }
    }
}
