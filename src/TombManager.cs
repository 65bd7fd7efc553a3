/*
 * Tracks per-player death tombs that stand in for a body as a revive source, and builds the
 * networked prefab they are spawned from. On the server, TrySpawnTombForPlayer gets a prefab from
 * GetNetworkMarkerPrefab, which copies the asset-bundle prefab from GetMarkerPrefab and registers
 * it. It then instantiates the tomb, snaps it to the ground with a box cast and has
 * TombBodyBuilder turn it into a DeadBodyInfo. Finally it network-spawns the tomb and records it
 * through OnTombReadyLocally. Two static dictionaries keyed by client id hold each tomb and its
 * body. The despawn, detach, cleanup and reset paths take entries out of them again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace UltimateRevive
{
    /// <summary>
    /// All state is static and shared by every caller; ActiveTombs and TombDeadBodies use the
    /// player's client id cast to int as key, and the removal paths below take a player out of
    /// both.
    /// </summary>
    public static class TombManager
    {
        /// <summary>
        /// Values can be Unity objects that were destroyed after being stored, so lookups compare
        /// them against null before use.
        /// </summary>
        private static readonly Dictionary<int, GameObject> ActiveTombs = new Dictionary<int, GameObject>();
        /// <summary>
        /// Holds the DeadBodyInfo built on each tomb; it is used to recognise tomb bodies and to
        /// clear a player's deadBody only when it still points at that tomb body.
        /// </summary>
        private static readonly Dictionary<int, DeadBodyInfo> TombDeadBodies = new Dictionary<int, DeadBodyInfo>();
        /// <summary>
        /// Width and depth set the footprint of the ground box cast: half extents of 0.3 by 0.175.
        /// </summary>
        private const float TombWidth = 0.6f;
        private const float TombDepth = 0.35f;
        // GlobalObjectIdHash assigned to the tomb NetworkObject prefab, registered via
        // NetworkManager.AddNetworkPrefab so tomb NetworkObjects spawned by the server resolve on clients.
        private const uint NetworkTombGlobalObjectIdHash = 0x5552544D;

        /// <summary>
        /// AccessTools looks up the NetworkObject field by name; if the lookup returns null,
        /// GetNetworkMarkerPrefab leaves the hash untouched.
        /// </summary>
        private static readonly FieldInfo NetworkObjectGlobalHashField = AccessTools.Field(
            typeof(NetworkObject),
            "GlobalObjectIdHash");

        /// <summary>
        /// Holds a bundle only while GetMarkerPrefab is reading it; the finally block there unloads
        /// it again with Unload(false), so assets already loaded stay usable.
        /// </summary>
        private static AssetBundle _assetBundle;
        /// <summary>
        /// Makes bundle loading a single attempt: after a failure GetMarkerPrefab returns null
        /// until InvalidateBundleCache clears this flag.
        /// </summary>
        private static bool _bundleLoadAttempted;
        private static GameObject _cachedPrefab;
        /// <summary>
        /// Inactive parent kept across scene loads, so the cached network prefab copy stays alive
        /// yet inactive in the hierarchy even though the copy itself is set active.
        /// </summary>
        private static GameObject _prefabContainer;
        private static GameObject _cachedNetworkPrefab;
        /// <summary>
        /// Reference to the NetworkManager the prefab was last added to, so registration happens
        /// once per manager instance.
        /// </summary>
        private static NetworkManager _registeredNetworkManager;

        /// <summary>
        /// Clears every cached prefab and the registration record, so the next request reloads the
        /// bundle and rebuilds and re-registers the network prefab; the container object is kept
        /// and reused.
        /// </summary>
        public static void InvalidateBundleCache()
        {
            _bundleLoadAttempted = false;
            _cachedPrefab = null;

            if (_cachedNetworkPrefab != null)
            {
                UnityEngine.Object.Destroy(_cachedNetworkPrefab);
                _cachedNetworkPrefab = null;
            }
            _registeredNetworkManager = null;

            if (_assetBundle != null)
            {
                _assetBundle.Unload(false);
                _assetBundle = null;
            }
        }

        /// <summary>
        /// A null body gives false; otherwise the marker component is checked first and then every
        /// tracked tomb body is compared by reference.
        /// </summary>
        public static bool IsTombDeadBody(DeadBodyInfo deadBody)
        {
            if (deadBody == null)
            {
                return false;
            }

            if (deadBody.GetComponent<TombBodyBuilder.UltimateReviveTombMarker>() != null)
            {
                return true;
            }

            foreach (var body in TombDeadBodies.Values)
            {
                if (body == deadBody)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The grabbable and the DeadBodyInfo are separate components, so tracked bodies are
        /// matched by their shared GameObject; null entries are skipped.
        /// </summary>
        public static bool IsTombRagdollGrabbable(RagdollGrabbableObject body)
        {
            if (body == null)
            {
                return false;
            }

            if (body.GetComponent<TombBodyBuilder.UltimateReviveTombMarker>() != null)
            {
                return true;
            }

            foreach (var deadBody in TombDeadBodies.Values.Where(deadBody => deadBody != null))
            {
                if (deadBody.gameObject == body.gameObject)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A destroyed tomb yields false, but its stale entry stays in the dictionary until a
        /// removal path runs.
        /// </summary>
        public static bool TryGetTombObject(int playerClientId, out GameObject tombObject)
        {
            if (ActiveTombs.TryGetValue(playerClientId, out GameObject obj) && obj != null)
            {
                tombObject = obj;
                return true;
            }

            tombObject = null;
            return false;
        }

        /// <summary>
        /// Builds and registers the network prefab ahead of any spawn; any exception is logged as a
        /// warning and swallowed.
        /// </summary>
        public static void EnsureNetworkTombPrefabReady(NetworkManager networkManager = null)
        {
            try
            {
                GetNetworkMarkerPrefab(networkManager ?? NetworkManager.Singleton);
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning($"[TombManager] EnsureNetworkTombPrefabReady failed: {e.Message}");
            }
        }

        /// <summary>
        /// Returns true when a tomb for the player already exists or has just been spawned, and
        /// false on any failed precondition, a blocked player, a missing prefab, a failed body
        /// setup or an exception. bypassFallbackConfig skips only the EnableDeathTombFallback
        /// setting.
        /// </summary>
        public static bool TrySpawnTombForPlayer(PlayerControllerB player, Vector3 deathPosition, string reason, bool bypassFallbackConfig = false)
        {
            try
            {
                if (!ReviveState.Active || (!ModConfig.EnableDeathTombFallback && !bypassFallbackConfig) || player == null || !player.isPlayerDead)
                {
                    return false;
                }

                // With no NetworkManager at all the spawn goes ahead locally; only a running
                // non-server instance is refused.
                if (NetworkManager.Singleton != null && !NetworkManager.Singleton.IsServer)
                {
                    return false;
                }

                int playerClientId = (int)player.playerClientId;
                if (CadaverBloomHandler.ShouldBlockTombForPlayer(playerClientId))
                {
                    Plugin.DebugLog($"[TombManager] Blocked tomb spawn player={playerClientId} (CadaverBloom)");
                    return false;
                }

                // An existing live tomb counts as success, so repeated death events for the same
                // player do not stack tombs.
                if (ActiveTombs.TryGetValue(playerClientId, out GameObject existing) && existing != null)
                {
                    return true;
                }

                // Prefers the registered network prefab; without a NetworkManager it falls back to
                // the raw bundle prefab, which is used without network registration.
                GameObject prefab = GetNetworkMarkerPrefab(NetworkManager.Singleton) ?? GetMarkerPrefab();
                if (prefab == null)
                {
                    return false;
                }

                GameObject tomb = UnityEngine.Object.Instantiate(prefab);
                if (tomb == null)
                {
                    return false;
                }

                // The bundle prefab may have been saved inactive, so the new instance is switched
                // on explicitly.
                if (!tomb.activeSelf)
                {
                    tomb.SetActive(true);
                }

                // TryBoxCastGround matches this name prefix on the root object to ignore other
                // tombs when snapping to the ground.
                tomb.name = $"UltimateReviveTomb_{playerClientId}";
                Vector3 spawnPosition = ProjectTombPositionToGround(deathPosition, playerClientId);
                tomb.transform.position = spawnPosition;
                KeepUpright(tomb);

                NetworkObject networkObject = tomb.GetComponent<NetworkObject>();
                TombBodyBuilder.UltimateReviveNetworkTomb networkTomb = tomb.GetComponent<TombBodyBuilder.UltimateReviveNetworkTomb>();

                // The dead body is built before Spawn, so a tomb whose body setup fails is
                // destroyed without ever being network-spawned.
                DeadBodyInfo tombBody = TombBodyBuilder.SetupTombAsDeadBody(player, tomb, spawnPosition);
                if (tombBody == null)
                {
                    UnityEngine.Object.Destroy(tomb);
                    return false;
                }

                if (networkObject != null && !networkObject.IsSpawned)
                {
                    // Spawn(true) ties the network object's lifetime to the scene.
                    networkObject.Spawn(true);
                }

                if (networkTomb != null)
                {
                    // Runs after Spawn so the network tomb component is initialised on a spawned
                    // object.
                    networkTomb.InitializeServer(playerClientId);
                }

                // The tomb is registered in local state before the death state is sent, so the
                // data sent to clients already reflects the tomb.
                OnTombReadyLocally(player, tomb, tombBody);
                DeathStateSync.SendToClients(playerClientId);
                Plugin.Log?.LogInfo($"[TombManager] Spawned tomb player={playerClientId} pos=({spawnPosition.x:0.00},{spawnPosition.y:0.00},{spawnPosition.z:0.00}) reason={reason}");
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log?.LogError($"[TombManager] TrySpawnTombForPlayer failed: {e}");
                return false;
            }
        }

        /// <summary>
        /// Returns early when the dictionaries and the revive entry already point at this exact
        /// tomb, body and network id with the source ready. That way a repeated call does not
        /// rebind the source or re-attach markers and triggers.
        /// </summary>
        public static void OnTombReadyLocally(
            PlayerControllerB player,
            GameObject tombObject,
            DeadBodyInfo tombBody)
        {
            if (player == null || tombObject == null || tombBody == null)
            {
                return;
            }

            int playerClientId = (int)player.playerClientId;
            // This id is compared with the entry's source id and then passed to binding and the
            // target marker.
            ulong newNetworkObjectId = PlayerLookup.GetNetworkObjectId(tombObject);
            if (ActiveTombs.TryGetValue(playerClientId, out GameObject existingTombObject) &&
                (object)existingTombObject == tombObject &&
                TombDeadBodies.TryGetValue(playerClientId, out DeadBodyInfo existingTombBody) &&
                (object)existingTombBody == tombBody &&
                ReviveState.TryGetEntry(playerClientId, out PlayerDeathEntry existing) &&
                existing.DeathType == DeathType.Tomb &&
                (object)existing.TombObject == tombObject &&
                existing.SourceNetworkObjectId == newNetworkObjectId &&
                existing.IsSourceReadyForRevive)
            {
                return;
            }

            // Overwrites any earlier mapping for the player without destroying the old tomb;
            // OnNetworkTombDespawned later ignores that old tomb because the mapping points
            // elsewhere.
            ActiveTombs[playerClientId] = tombObject;
            TombDeadBodies[playerClientId] = tombBody;

            PlayerDeathEntry entry = ReviveState.GetOrCreateEntry(playerClientId, player);
            entry.DeathType = DeathType.Tomb;
            entry.Player = player;
            entry.TombObject = tombObject;
            entry.DeadBody = tombBody;
            // Clears the fields for the other death sources, so the entry refers only to the tomb.
            entry.RagdollBody = null;
            entry.MaskedEnemy = null;
            entry.CadaverBloom = null;
            entry.IsSourceReadyForRevive = true;
            entry.IsBodyHeld = false;
            if (player.isPlayerDead)
            {
                entry.HasBeenObservedDead = true;
            }
            entry.LastKnownPosition = tombObject.transform.position;
            entry.HasLastKnownPosition = true;
            // An earlier death time is kept; the network time is filled in only when none is set
            // (zero or less).
            if (entry.TimeDiedAt <= 0.0)
            {
                entry.TimeDiedAt = ReviveRules.GetNetworkNow();
            }
            // Keeps any header text already stored and extracts it from the tomb only when it is
            // blank.
            if (string.IsNullOrWhiteSpace(entry.BodyNameOrHeaderText))
            {
                entry.BodyNameOrHeaderText = PlayerLookup.ExtractScanHeaderText(tombObject, player);
            }

            // Binding the source comes first so the target marker and trigger service that follow
            // see the tomb as the entry's source.
            ReviveState.BindSource(entry, tombObject, newNetworkObjectId);
            ReviveTargetMarker.Attach(tombObject, playerClientId, player, DeathType.Tomb, newNetworkObjectId, true);
            ReviveTriggerService.AttachOrUpdate(entry, "TombReady");
        }

        /// <summary>
        /// Nothing is dropped while the mapping points at another object, so a late despawn of an
        /// old tomb cannot remove a newer tomb, its body or its radar target for the same player.
        /// The player's deadBody is cleared only while it still references the tomb body.
        /// </summary>
        public static void OnNetworkTombDespawned(int playerClientId, GameObject tombObject)
        {
            // When the player has no mapping at all, this check passes and the removals below
            // still run, including the radar target.
            if (ActiveTombs.TryGetValue(playerClientId, out GameObject newer) && newer != tombObject)
            {
                return;
            }

            if (TombDeadBodies.TryGetValue(playerClientId, out DeadBodyInfo body))
            {
                PlayerControllerB ownerPlayer = PlayerLookup.GetPlayerByClientId(playerClientId);
                if (ownerPlayer != null && ownerPlayer.deadBody == body)
                {
                    ownerPlayer.deadBody = null;
                }
                TombDeadBodies.Remove(playerClientId);
            }

            ActiveTombs.Remove(playerClientId);

            TombBodyBuilder.RemoveTombRadarTarget(playerClientId);
        }

        /// <summary>
        /// Server-side only. It moves the player's tomb down by the configured offset. For example,
        /// an offset of 0.5 takes a tomb at y = 10 to y = 9.5, and a negative offset moves it up.
        /// Magnitudes below 0.0001 are ignored. Each call applies the offset again, so repeated
        /// calls add up.
        /// </summary>
        public static void ApplyTeleporterDownOffset(PlayerControllerB player)
        {
            if (player == null)
            {
                return;
            }

            if (NetworkManager.Singleton != null && !NetworkManager.Singleton.IsServer)
            {
                return;
            }

            int playerClientId = (int)player.playerClientId;
            if (!TryGetTombObject(playerClientId, out GameObject tomb) || tomb == null)
            {
                return;
            }

            float offset = ModConfig.DeathTombDownOffset;
            if (Mathf.Abs(offset) < 0.0001f)
            {
                return;
            }

            Vector3 nextPos = tomb.transform.position + (Vector3.down * offset);
            tomb.transform.position = nextPos;
            if (TombDeadBodies.TryGetValue(playerClientId, out DeadBodyInfo body) && body != null)
            {
                // Re-syncs the dead player to the moved tomb body so they no longer sit at the old
                // position.
                TombBodyBuilder.SyncDeadPlayerToTomb(player, body, true);
            }

            if (ReviveState.TryGetEntry(playerClientId, out PlayerDeathEntry entry))
            {
                entry.LastKnownPosition = nextPos;
                entry.HasLastKnownPosition = true;
                // The new position is sent to clients only when a revive entry exists to carry it.
                DeathStateSync.SendToClients(playerClientId);
            }

            Plugin.DebugLog($"[TombManager] Teleporter downOffset={offset:0.00} applied player={playerClientId} pos=({nextPos.x:0.00},{nextPos.y:0.00},{nextPos.z:0.00})");
        }

        /// <summary>
        /// Drops the tracking entries and radar target for the player but leaves the tomb object
        /// itself in the scene.
        /// </summary>
        public static void DetachWithoutDestroying(int playerClientId)
        {
            if (TombDeadBodies.TryGetValue(playerClientId, out DeadBodyInfo body))
            {
                PlayerControllerB ownerPlayer = PlayerLookup.GetPlayerByClientId(playerClientId);
                if (ownerPlayer != null && ownerPlayer.deadBody == body)
                {
                    ownerPlayer.deadBody = null;
                }
                TombDeadBodies.Remove(playerClientId);
            }
            ActiveTombs.Remove(playerClientId);
            TombBodyBuilder.RemoveTombRadarTarget(playerClientId);
        }

        /// <summary>
        /// The body mapping and radar target are removed even when no tomb object is tracked. A
        /// spawned network tomb is despawned only by the server, so a non-server caller just
        /// forgets it. An unspawned tomb is destroyed directly. Exceptions are logged as warnings.
        /// </summary>
        public static void CleanupTomb(int playerClientId)
        {
            try
            {
                if (TombDeadBodies.TryGetValue(playerClientId, out DeadBodyInfo body))
                {
                    PlayerControllerB ownerPlayer = PlayerLookup.GetPlayerByClientId(playerClientId);
                    if (ownerPlayer != null && ownerPlayer.deadBody == body)
                    {
                        ownerPlayer.deadBody = null;
                    }
                    TombDeadBodies.Remove(playerClientId);
                }
                TombBodyBuilder.RemoveTombRadarTarget(playerClientId);

                if (!ActiveTombs.TryGetValue(playerClientId, out GameObject tomb))
                {
                    return;
                }

                // The mapping is removed before the null check, so a stale entry for an already
                // destroyed tomb is cleared as well.
                ActiveTombs.Remove(playerClientId);
                if (tomb == null)
                {
                    return;
                }

                NetworkObject networkObject = tomb.GetComponent<NetworkObject>();
                if (networkObject != null && networkObject.IsSpawned)
                {
                    if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer)
                    {
                        networkObject.Despawn();
                    }
                }
                else
                {
                    UnityEngine.Object.Destroy(tomb);
                }
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning($"[TombManager] CleanupTomb failed player={playerClientId}: {e.Message}");
            }
        }

        /// <summary>
        /// Each dictionary is copied to a list and cleared before the loops, so they walk a
        /// snapshot rather than the live dictionary.
        /// </summary>
        public static void Reset()
        {
            try
            {
                List<KeyValuePair<int, DeadBodyInfo>> tombEntries = TombDeadBodies.ToList();
                TombDeadBodies.Clear();
                foreach (KeyValuePair<int, DeadBodyInfo> entry in tombEntries)
                {
                    PlayerControllerB ownerPlayer = PlayerLookup.GetPlayerByClientId(entry.Key);
                    if (ownerPlayer != null && ownerPlayer.deadBody == entry.Value)
                    {
                        ownerPlayer.deadBody = null;
                    }
                    TombBodyBuilder.RemoveTombRadarTarget(entry.Key);
                }

                List<GameObject> tombs = ActiveTombs.Values.ToList();
                ActiveTombs.Clear();
                // Tombs are handled as in CleanupTomb: spawned ones are despawned only by the
                // server, and unspawned ones are destroyed.
                foreach (GameObject tomb in tombs)
                {
                    if (tomb == null)
                    {
                        continue;
                    }

                    NetworkObject networkObject = tomb.GetComponent<NetworkObject>();
                    if (networkObject != null && networkObject.IsSpawned)
                    {
                        if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer)
                        {
                            networkObject.Despawn();
                        }
                    }
                    else
                    {
                        UnityEngine.Object.Destroy(tomb);
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning($"[TombManager] Reset failed: {e.Message}");
            }
        }

        /// <summary>
        /// The spawn height is clamped to at least 1 and the ground offset to at least 0. For
        /// example, a death at y = 5 with height 3 casts from y = 8. A hit at y = 4.9 with offset
        /// 0.05 places the tomb at y = 4.95, keeping the death x and z. A miss or an exception
        /// returns the raw death position.
        /// </summary>
        private static Vector3 ProjectTombPositionToGround(Vector3 deathPosition, int playerClientId)
        {
            try
            {
                float safeOffset = Mathf.Max(0f, ModConfig.DeathTombGroundOffset);
                float safeHeight = Mathf.Max(1f, ModConfig.DeathTombSpawnHeight);

                if (TryBoxCastGround(deathPosition + (Vector3.up * safeHeight), out Vector3 hitPoint))
                {
                    return new Vector3(deathPosition.x, hitPoint.y + safeOffset, deathPosition.z);
                }

                Plugin.DebugLog($"[TombManager] Ground snap failed player={playerClientId}, using raw death position");
                return deathPosition;
            }
            catch
            {
                return deathPosition;
            }
        }

        /// <summary>
        /// Sweeps a thin box (half extents 0.3, 0.01, 0.175) up to 120 units down across all
        /// layers, ignoring triggers. Only the first hit is checked: a player, body, forest giant,
        /// enemy-layer collider or other tomb fails the whole cast rather than being looked past.
        /// </summary>
        private static bool TryBoxCastGround(Vector3 origin, out Vector3 point)
        {
            point = Vector3.zero;

            var halfExtents = new Vector3(TombWidth / 2f, 0.01f, TombDepth / 2f);
            if (!Physics.BoxCast(origin, halfExtents, Vector3.down, out RaycastHit hit, Quaternion.identity, 120f, ~0, QueryTriggerInteraction.Ignore))
            {
                return false;
            }

            Collider collider = hit.collider;
            if (collider == null || !collider.enabled || collider.isTrigger)
            {
                return false;
            }

            if (collider.GetComponentInParent<PlayerControllerB>() != null)
            {
                return false;
            }

            if (collider.GetComponentInParent<DeadBodyInfo>() != null)
            {
                return false;
            }

            if (collider.GetComponentInParent<ForestGiantAI>() != null)
            {
                return false;
            }

            if (collider.gameObject.layer == LayerMask.NameToLayer("Enemies"))
            {
                return false;
            }

            // Matches the name given in TrySpawnTombForPlayer, so a tomb never stacks onto another
            // tomb.
            if (collider.transform.root != null && collider.transform.root.name.StartsWith("UltimateReviveTomb_"))
            {
                return false;
            }

            point = hit.point;
            return true;
        }

        /// <summary>
        /// Keeps only the yaw, zeroing pitch and roll.
        /// </summary>
        private static void KeepUpright(GameObject marker)
        {
            Vector3 euler = marker.transform.rotation.eulerAngles;
            marker.transform.rotation = Quaternion.Euler(0f, euler.y, 0f);
        }

        /// <summary>
        /// Built once from the bundle prefab: copied under the inactive container, prewarmed, given
        /// a NetworkObject with the fixed hash and a network tomb component, then registered. Later
        /// calls return the cached copy, registering it with any NetworkManager it was not yet
        /// added to. Returns null without a NetworkManager or bundle prefab.
        /// </summary>
        private static GameObject GetNetworkMarkerPrefab(NetworkManager networkManager = null)
        {
            NetworkManager nm = networkManager ?? NetworkManager.Singleton;
            if (nm == null)
            {
                return null;
            }

            if (_cachedNetworkPrefab != null)
            {
                EnsureNetworkPrefabRegistered(nm, _cachedNetworkPrefab);
                return _cachedNetworkPrefab;
            }

            GameObject source = GetMarkerPrefab();
            if (source == null)
            {
                return null;
            }

            if (_prefabContainer == null)
            {
                _prefabContainer = new GameObject("UltimateRevive_PrefabContainer");
                _prefabContainer.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_prefabContainer);
            }

            _cachedNetworkPrefab = UnityEngine.Object.Instantiate(source, _prefabContainer.transform);
            _cachedNetworkPrefab.name = "UltimateReviveNetworkTombPrefab";
            _cachedNetworkPrefab.SetActive(true);

            TombBodyBuilder.PrewarmTombPrefab(_cachedNetworkPrefab);

            NetworkObject networkObject = _cachedNetworkPrefab.GetComponent<NetworkObject>() ??
                _cachedNetworkPrefab.AddComponent<NetworkObject>();
            // Setting the hash to the fixed constant gives the prefab the same id on every peer
            // that builds it this way.
            if (NetworkObjectGlobalHashField != null)
            {
                NetworkObjectGlobalHashField.SetValue(networkObject, NetworkTombGlobalObjectIdHash);
            }

            if (_cachedNetworkPrefab.GetComponent<TombBodyBuilder.UltimateReviveNetworkTomb>() == null)
            {
                _cachedNetworkPrefab.AddComponent<TombBodyBuilder.UltimateReviveNetworkTomb>();
            }

            EnsureNetworkPrefabRegistered(nm, _cachedNetworkPrefab);
            return _cachedNetworkPrefab;
        }

        private static void EnsureNetworkPrefabRegistered(NetworkManager nm, GameObject prefab)
        {
            if (prefab == null || nm == null)
            {
                return;
            }

            // Compared by reference, so a new NetworkManager instance triggers another
            // registration.
            if ((object)_registeredNetworkManager == nm)
            {
                return;
            }

            try
            {
                nm.AddNetworkPrefab(prefab);
                // Recorded only after AddNetworkPrefab succeeds, so a failure is tried again on
                // the next call.
                _registeredNetworkManager = nm;
                Plugin.DebugLog($"[TombManager] Registered NetworkTomb prefab (hash=0x{NetworkTombGlobalObjectIdHash:X8}) on NetworkManager.");
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning($"[TombManager] AddNetworkPrefab failed: {e.Message}");
            }
        }

        /// <summary>
        /// Tries each candidate file in order. For every bundle that opens, it tries the explicit
        /// prefab name, then the file name without extension, then the first GameObject in the
        /// bundle. For example, tomb.bundle is searched for an asset named "tomb". The first prefab
        /// found is cached.
        /// </summary>
        private static GameObject GetMarkerPrefab()
        {
            if (_cachedPrefab != null)
            {
                return _cachedPrefab;
            }

            if (_bundleLoadAttempted)
            {
                return null;
            }

            _bundleLoadAttempted = true;

            List<(string path, string explicitPrefabName, bool fromConfig)> candidates = BuildCandidateBundlePaths().ToList();
            for (int i = 0; i < candidates.Count; i++)
            {
                (string candidate, string explicitPrefabName, _) = candidates[i];
                if (!File.Exists(candidate))
                {
                    continue;
                }

                try
                {
                    // A bundle that opens but yields no prefab is unloaded in the finally block
                    // before the next candidate is tried.
                    _assetBundle = AssetBundle.LoadFromFile(candidate);
                    if (_assetBundle == null)
                    {
                        continue;
                    }

                    if (!string.IsNullOrWhiteSpace(explicitPrefabName))
                    {
                        _cachedPrefab = _assetBundle.LoadAsset<GameObject>(explicitPrefabName);
                    }

                    if (_cachedPrefab == null)
                    {
                        string fileNamePrefab = Path.GetFileNameWithoutExtension(candidate);
                        if (!string.IsNullOrWhiteSpace(fileNamePrefab))
                        {
                            _cachedPrefab = _assetBundle.LoadAsset<GameObject>(fileNamePrefab);
                        }
                    }

                    if (_cachedPrefab == null)
                    {
                        GameObject[] allPrefabs = _assetBundle.LoadAllAssets<GameObject>();
                        _cachedPrefab = allPrefabs != null && allPrefabs.Length > 0 ? allPrefabs[0] : null;
                    }

                    if (_cachedPrefab != null)
                    {
                        return _cachedPrefab;
                    }
                }
                catch (Exception e)
                {
                    Plugin.Log?.LogWarning($"[TombManager] Bundle load failed for {candidate}: {e.Message}");
                }
                finally
                {
                    if (_assetBundle != null)
                    {
                        _assetBundle.Unload(false);
                        _assetBundle = null;
                    }
                }
            }

            Plugin.Log?.LogWarning("[TombManager] No valid death marker AssetBundle found.");
            return null;
        }

        /// <summary>
        /// Splits an entry at the first '|'. For example, " tombs/marker.bundle | Grave " gives
        /// path "tombs/marker.bundle" and prefab "Grave". Without a separator the prefab name stays
        /// null. A blank entry leaves the path empty, and the caller skips it.
        /// </summary>
        private static void ParseBundleEntry(string rawEntry, out string rawPath, out string explicitPrefabName)
        {
            rawPath = string.Empty;
            explicitPrefabName = null;
            if (string.IsNullOrWhiteSpace(rawEntry))
            {
                return;
            }

            int separator = rawEntry.IndexOf('|');
            if (separator >= 0)
            {
                rawPath = rawEntry.Substring(0, separator).Trim();
                explicitPrefabName = rawEntry.Substring(separator + 1).Trim();
            }
            else
            {
                rawPath = rawEntry.Trim();
            }
        }

        /// <summary>
        /// Yields the configured entry first, then the default one. Relative paths are resolved
        /// under the BepInEx plugin folder. A path without an extension is also offered with
        /// ".bundle" added. Duplicates of the same path and prefab name are dropped, ignoring case.
        /// </summary>
        private static IEnumerable<(string path, string explicitPrefabName, bool fromConfig)> BuildCandidateBundlePaths()
        {
            var unique = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var sources = new[]
            {
                (ModConfig.DeathTombAssetBundlePath, true),
                (ModConfig.DefaultDeathTombBundlePath, false)
            };

            foreach (var source in sources)
            {
                ParseBundleEntry(source.Item1, out string rawPath, out string explicitPrefabName);
                if (string.IsNullOrWhiteSpace(rawPath))
                {
                    continue;
                }

                // For example, "UltimateRevive/tomb" becomes that path under the plugin folder,
                // followed by a second candidate ending in "tomb.bundle".
                string resolved = Path.IsPathRooted(rawPath)
                    ? rawPath
                    : Path.Combine(BepInEx.Paths.PluginPath, rawPath);
                string key = $"{resolved}|{explicitPrefabName ?? string.Empty}";
                if (unique.Add(key))
                {
                    yield return (resolved, explicitPrefabName, source.Item2);
                }

                if (!Path.HasExtension(resolved))
                {
                    string withExt = resolved + ".bundle";
                    string keyWithExt = $"{withExt}|{explicitPrefabName ?? string.Empty}";
                    if (unique.Add(keyWithExt))
                    {
                        yield return (withExt, explicitPrefabName, source.Item2);
                    }
                }
            }
        }
    }
}
