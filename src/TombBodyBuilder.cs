/*
 * Turns a tomb GameObject into a vanilla DeadBodyInfo so the game treats it as the dead player's
 * corpse, then keeps the player, radar dot and body parts pinned to it. SetupTombAsDeadBody fills
 * the DeadBodyInfo fields, creates or reuses named child objects (particles, audio, radar dot,
 * light, scan node, monitor dot, rigidbody parts) through the Ensure helpers, and tags the tomb
 * with a marker holding the owning client id. Each Ensure helper looks its child up by name first,
 * so a second call on a prewarmed prefab or a built tomb reconfigures that child instead of adding
 * a duplicate. UltimateReviveNetworkTomb runs setup on each peer once the owner id is known, and
 * RemoveTombRadarTarget uses the marker to drop the tomb from the map screen's targets.
 */
using System;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace UltimateRevive
{
    /// <summary>
    /// Builds vanilla DeadBodyInfo tombs with physical bodyParts and Monitor Dot markers.
    /// </summary>
    public static class TombBodyBuilder
    {
        /// <summary>
        /// Minimum number of TombBodyPart children built when prewarming a prefab; EnsureBodyParts
        /// takes the larger of this and the player's bodyParts length, and prewarming passes no
        /// player, so exactly this many are built.
        /// </summary>
        private const int DefaultPrewarmBodyPartCount = 11;

        /// <summary>
        /// Turns a network tomb object into vanilla DeadBodyInfo so the map monitor can show
        /// the player's corpse position at the tomb.
        /// </summary>
        public static DeadBodyInfo SetupTombAsDeadBody(
            PlayerControllerB player,
            GameObject tombObject,
            Vector3 position)
        {
            // One try covers the whole setup, so an exception in any helper or game call is logged
            // and null is returned; children already added before the failure stay on the tomb.
            try
            {
                if (player == null || tombObject == null)
                    return null;

                // Two ids are kept apart: the client id goes on the marker and into the logs,
                // while playerObjectId below gets the index into the player array from
                // PlayerLookup.
                int playerClientId = (int)player.playerClientId;
                int playerArrayIndex = PlayerLookup.GetPlayerArrayIndex(player);

                tombObject.transform.position = position;

                // An existing DeadBodyInfo is reused, so running setup again on the same tomb
                // reconfigures it instead of stacking components.
                DeadBodyInfo body = tombObject.GetComponent<DeadBodyInfo>();
                if (body == null)
                    body = tombObject.AddComponent<DeadBodyInfo>();

                body.playerObjectId = playerArrayIndex;
                body.playerScript = player;
                // The fields below switch off suit material, bleeding, the detached head, limb
                // attachment, grabbing and blood splashes, and set cause of death to Unknown, so
                // no corpse-only reference points at anything.
                body.setMaterialToPlayerSuit = false;
                body.bodyBleedingHeavily = false;
                body.detachedHead = false;
                body.overrideSpawnPosition = true;
                body.causeOfDeath = CauseOfDeath.Unknown;
                body.attachedLimb = null;
                body.attachedTo = null;
                body.secondaryAttachedLimb = null;
                body.secondaryAttachedTo = null;
                body.grabBodyObject = null;
                body.bloodSplashParticle = null;

                // The beam particles and audio are components created on the tomb so these
                // references are not null; the particles emit nothing and the audio is silent. An
                // existing bodyAudio is kept.
                body.beamUpParticle = EnsureDummyParticle(tombObject.transform, "TombBeamUpParticle");
                body.beamOutParticle = EnsureDummyParticle(tombObject.transform, "TombBeamOutParticle");
                if (body.bodyAudio == null)
                    body.bodyAudio = EnsureBodyAudio(tombObject.transform);

                // An empty array rather than null gives any loop over blood decals zero iterations
                // instead of a null reference.
                body.bodyBloodDecals = Array.Empty<GameObject>();
                body.canBeGrabbedBackByPlayers = false;
                body.deactivated = false;

                // The monitor dot is built here, which is why the SyncDeadPlayerToTomb call below
                // passes false. Passing 6 means at least six parts; a longer player bodyParts
                // array wins, e.g. 11 player parts give 11 tomb parts.
                body.radarDot = EnsureRadarDot(tombObject.transform);
                body.nightVisionRadar = EnsureNightVisionRadar(tombObject.transform);
                SanitizeTombPhysics(tombObject);
                EnsureTombScanNode(tombObject.transform, player);
                EnsureTombMonitorDot(tombObject.transform, player);
                body.bodyParts = EnsureBodyParts(tombObject.transform, player, 6);

                // A previous corpse is destroyed only when it is a different object and
                // TombManager does not report it as a tomb body, so an earlier tomb survives while
                // any other corpse is removed before deadBody is repointed.
                if (player.deadBody != null && player.deadBody != body && !TombManager.IsTombDeadBody(player.deadBody) && player.deadBody.gameObject != null)
                    UnityEngine.Object.Destroy(player.deadBody.gameObject);

                // From here the player object itself treats the tomb as its corpse;
                // redirectToEnemy is cleared alongside.
                player.isPlayerDead = true;
                player.redirectToEnemy = null;
                player.deadBody = body;

                // The marker records which client owns this tomb; RemoveTombRadarTarget matches
                // radar targets to a player through it.
                var marker = tombObject.GetComponent<UltimateReviveTombMarker>();
                if (marker == null)
                    marker = tombObject.AddComponent<UltimateReviveTombMarker>();
                marker.PlayerClientId = playerClientId;

                // Moves the player and parts onto the tomb right away; false skips the monitor dot
                // because EnsureTombMonitorDot already ran above.
                SyncDeadPlayerToTomb(player, body, false);

                Plugin.DebugLog($"[TombBuilder] Setup OK player={playerClientId} obj={tombObject.name} parts={body.bodyParts.Length}");
                return body;
            }
            catch (Exception e)
            {
                Plugin.Log?.LogError($"[TombBuilder] SetupTombAsDeadBody failed: {e}");
                return null;
            }
        }

        /// <summary>Moves the dead player, bodyParts, monitor dot, and radar marker to the tomb.</summary>
        public static void SyncDeadPlayerToTomb(PlayerControllerB player, DeadBodyInfo body, bool ensureMonitorDot = true)
        {
            // Returns quietly on missing input. The target position is read from the body's
            // transform, so the tomb must already be placed.
            if (player == null || body == null || body.transform == null)
                return;

            try
            {
                // The dead player's own transform is moved onto the tomb too, so anything reading
                // the player position while dead gets the tomb location.
                Vector3 targetPos = body.transform.position;
                player.transform.position = targetPos;

                if (body.radarDot != null)
                {
                    // The radar dot is set in world space and reactivated on every call.
                    body.radarDot.position = targetPos;
                    body.radarDot.gameObject.SetActive(true);
                }

                if (body.nightVisionRadar != null)
                    body.nightVisionRadar.transform.position = targetPos;

                if (body.bodyParts != null)
                {
                    // Each part is snapped to the tomb. Velocities are cleared only on
                    // non-kinematic parts, since Unity warns when velocity is set on a kinematic
                    // Rigidbody; parts from EnsureBodyParts are non-kinematic with all motion
                    // frozen, so they take this branch.
                    for (int i = 0; i < body.bodyParts.Length; i++)
                    {
                        Rigidbody part = body.bodyParts[i];
                        if (part == null)
                            continue;

                        part.transform.position = targetPos;
                        if (!part.isKinematic)
                        {
                            part.velocity = Vector3.zero;
                            part.angularVelocity = Vector3.zero;
                        }
                    }
                }

                // With the default true, the monitor dot's position, layer and color are reapplied
                // whenever a caller syncs outside of setup.
                if (ensureMonitorDot)
                    EnsureTombMonitorDot(body.transform, player);
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning($"[TombBuilder] SyncDeadPlayerToTomb failed: {e.Message}");
            }
        }

        /// <summary>
        /// Removes every map-screen radar target whose transform, or one of its parents, carries a
        /// tomb marker for the given client id. Does nothing when the round or the map screen's
        /// target list is unavailable.
        /// </summary>
        public static void RemoveTombRadarTarget(int playerClientId)
        {
            try
            {
                ManualCameraRenderer mapScreen = StartOfRound.Instance?.mapScreen;
                if (mapScreen == null || mapScreen.radarTargets == null)
                    return;

                // Walks backwards so RemoveAt does not shift entries still to be checked; several
                // matching targets for one id are all removed.
                for (int i = mapScreen.radarTargets.Count - 1; i >= 0; i--)
                {
                    TransformAndName target = mapScreen.radarTargets[i];
                    if (target.transform == null)
                        continue;

                    // The marker is looked for on the target itself first, then up its parents, so
                    // a target that is a child of the tomb, such as its radar dot, still matches.
                    UltimateReviveTombMarker marker = target.transform.GetComponent<UltimateReviveTombMarker>()
                        ?? target.transform.GetComponentInParent<UltimateReviveTombMarker>();
                    if (marker != null && marker.PlayerClientId == playerClientId)
                    {
                        mapScreen.radarTargets.RemoveAt(i);
                        Plugin.DebugLog($"[TombBuilder] Removed tomb radar target player={playerClientId}");
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning($"[TombBuilder] RemoveTombRadarTarget failed: {e.Message}");
            }
        }

        /// <summary>
        /// Tag component holding the owning client id; it stays -1 until SetupTombAsDeadBody writes
        /// the id.
        /// </summary>
        public sealed class UltimateReviveTombMarker : MonoBehaviour
        {
            public int PlayerClientId = -1;
        }

        /// <summary>
        /// Builds the child objects a live tomb needs directly on the prefab, with no player, so
        /// spawned copies already carry them and the Ensure helpers find them by name. No monitor
        /// dot is made here, as it is cloned from a player's radar dot; the scan node gets the
        /// fallback name and DefaultPrewarmBodyPartCount parts are built.
        /// </summary>
        internal static void PrewarmTombPrefab(GameObject prefab)
        {
            if (prefab == null)
                return;

            try
            {
                Transform root = prefab.transform;
                SanitizeTombPhysics(prefab);
                EnsureDummyParticle(root, "TombBeamUpParticle");
                EnsureDummyParticle(root, "TombBeamOutParticle");
                EnsureBodyAudio(root);
                EnsureRadarDot(root);
                EnsureNightVisionRadar(root);
                EnsureTombScanNode(root, null);
                EnsureBodyParts(root, null, DefaultPrewarmBodyPartCount);
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning($"[TombBuilder] PrewarmTombPrefab failed: {e.Message}");
            }
        }

        /// <summary>
        /// Network component on the tomb that carries the owning player's client id from the server
        /// to every peer and builds the local DeadBodyInfo once that id is known.
        /// </summary>
        public sealed class UltimateReviveNetworkTomb : NetworkBehaviour
        {
            public int OwnerPlayerClientId => _playerClientId.Value;

            /// <summary>
            /// Only the server writes the id, matching the variable's write permission; on clients
            /// the call does nothing and the value arrives through replication.
            /// </summary>
            public void InitializeServer(int playerClientId)
            {
                if (!IsServer)
                    return;

                _playerClientId.Value = playerClientId;
            }

            /// <summary>
            /// Subscribes before the first bootstrap attempt, so if the id is still -1 here, the
            /// later replicated change still triggers setup.
            /// </summary>
            public override void OnNetworkSpawn()
            {
                base.OnNetworkSpawn();
                _playerClientId.OnValueChanged += OnOwnerIdChanged;
                Plugin.DebugLog($"[NetworkTomb] OnNetworkSpawn netId={NetworkObjectId} ownerPlayer={_playerClientId.Value} isServer={IsServer}");
                TryBootstrapLocalTomb();
            }

            /// <summary>
            /// Unsubscribes first so no late value change bootstraps a tomb being torn down. When
            /// the variable was never set, the pending id ReviveState holds for this network object
            /// is used, and TombManager is told only when an id of 0 or more is found. Base despawn
            /// runs last.
            /// </summary>
            public override void OnNetworkDespawn()
            {
                _playerClientId.OnValueChanged -= OnOwnerIdChanged;
                try
                {
                    int playerClientId = _playerClientId.Value;
                    if (playerClientId < 0)
                        ReviveState.TryGetPendingTombPlayerId(NetworkObjectId, out playerClientId);

                    if (playerClientId >= 0)
                        TombManager.OnNetworkTombDespawned(playerClientId, gameObject);
                }
                catch (Exception e)
                {
                    Plugin.Log?.LogError($"[NetworkTomb] OnNetworkDespawn cleanup failed: {e}");
                }

                base.OnNetworkDespawn();
            }

            /// <summary>
            /// Defaults to -1, meaning no owner yet; every peer may read it, only the server may
            /// write it.
            /// </summary>
            private readonly NetworkVariable<int> _playerClientId = new NetworkVariable<int>(
                -1,
                NetworkVariableReadPermission.Everyone,
                NetworkVariableWritePermission.Server);

            /// <summary>
            /// Negative values are ignored, so a reset to -1 does not start setup.
            /// </summary>
            private void OnOwnerIdChanged(int previousValue, int newValue)
            {
                Plugin.DebugLog($"[NetworkTomb] OnOwnerIdChanged netId={NetworkObjectId} {previousValue} -> {newValue} isServer={IsServer}");
                if (newValue >= 0)
                    TryBootstrapLocalTomb();
            }

            /// <summary>
            /// May run more than once, on spawn and on each non-negative id change. The id comes
            /// from the network variable, else from ReviveState's pending entry; if neither gives
            /// one, or no matching player exists, it returns and waits for a later call.
            /// </summary>
            private void TryBootstrapLocalTomb()
            {
                try
                {
                    int playerClientId = _playerClientId.Value;
                    if (playerClientId < 0 && !ReviveState.TryGetPendingTombPlayerId(NetworkObjectId, out playerClientId))
                        return;

                    PlayerControllerB player = PlayerLookup.GetPlayerByClientId(playerClientId);
                    if (player == null)
                        return;

                    // The object is activated before setup so its components are live; the name
                    // embeds the client id, e.g. UltimateReviveTomb_3 for client 3.
                    if (!gameObject.activeSelf)
                        gameObject.SetActive(true);

                    gameObject.name = $"UltimateReviveTomb_{playerClientId}";
                    // Only a Tomb-type death with a recorded position moves the tomb; otherwise it
                    // stays where it was spawned.
                    if (ReviveState.TryGetEntry(playerClientId, out PlayerDeathEntry entry) &&
                        entry.DeathType == DeathType.Tomb &&
                        entry.HasLastKnownPosition)
                    {
                        transform.position = entry.LastKnownPosition;
                    }

                    // An existing DeadBodyInfo means setup already happened, so setup is skipped
                    // but TombManager is still notified; every pass that finds or builds a body
                    // reports the tomb as ready.
                    DeadBodyInfo deadBodyInfo = gameObject.GetComponent<DeadBodyInfo>();
                    if (deadBodyInfo == null)
                        deadBodyInfo = TombBodyBuilder.SetupTombAsDeadBody(player, gameObject, transform.position);

                    if (deadBodyInfo != null)
                        TombManager.OnTombReadyLocally(player, gameObject, deadBodyInfo);
                }
                catch (Exception e)
                {
                    Plugin.Log?.LogError($"[NetworkTomb] Bootstrap failed: {e}");
                }
            }
        }

        /// <summary>
        /// One shared block reused for every renderer in ApplyDotColor instead of allocating one
        /// per renderer; it is cleared before each use.
        /// </summary>
        private static readonly MaterialPropertyBlock DotColorPropertyBlock = new MaterialPropertyBlock();

        /// <summary>
        /// Finds or creates a child by name at the root's origin and gives it a ParticleSystem that
        /// neither plays on its own nor emits: emission off, no looping, zero size and speed, at
        /// most one particle. A found child keeps its transform.
        /// </summary>
        private static ParticleSystem EnsureDummyParticle(Transform root, string name)
        {
            Transform existing = root.Find(name);
            GameObject obj = existing != null ? existing.gameObject : new GameObject(name);
            if (existing == null)
            {
                obj.transform.SetParent(root, false);
                obj.transform.localPosition = Vector3.zero;
                obj.transform.localRotation = Quaternion.identity;
            }

            ParticleSystem ps = obj.GetComponent<ParticleSystem>() ?? obj.AddComponent<ParticleSystem>();
            ParticleSystem.MainModule main = ps.main;
            main.loop = false;
            main.playOnAwake = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.01f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0f);
            main.startSize = new ParticleSystem.MinMaxCurve(0f);
            main.maxParticles = 1;
            ParticleSystem.EmissionModule emission = ps.emission;
            emission.enabled = false;
            obj.SetActive(true);
            return ps;
        }

        /// <summary>
        /// Fully 3D (spatialBlend 1) but silent at volume 0 and not auto-playing, giving
        /// DeadBodyInfo an AudioSource on the tomb.
        /// </summary>
        private static AudioSource EnsureBodyAudio(Transform root)
        {
            Transform existing = root.Find("TombBodyAudio");
            GameObject obj = existing != null ? existing.gameObject : new GameObject("TombBodyAudio");
            if (existing == null)
            {
                obj.transform.SetParent(root, false);
                obj.transform.localPosition = Vector3.zero;
            }

            AudioSource source = obj.GetComponent<AudioSource>() ?? obj.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.spatialBlend = 1f;
            source.volume = 0f;
            return source;
        }

        /// <summary>
        /// Reuses the TombMonitorDot child if present; otherwise clones the player's map radar dot
        /// with all its animators disabled, or falls back to a sphere primitive whose collider is
        /// destroyed so the dot adds no physics shape. Either way the dot is then reparented,
        /// lifted 0.25 above the tomb root, scaled to 0.35, put on a radar layer and recolored, so
        /// each call resets it.
        /// </summary>
        private static GameObject EnsureTombMonitorDot(Transform tombRoot, PlayerControllerB player)
        {
            Transform existing = tombRoot.Find("TombMonitorDot");
            GameObject dot;

            if (existing != null)
            {
                dot = existing.gameObject;
            }
            else
            {
                GameObject template = player != null && player.mapRadarDotAnimator != null
                    ? player.mapRadarDotAnimator.gameObject
                    : null;

                if (template != null)
                {
                    dot = UnityEngine.Object.Instantiate(template, tombRoot);
                    dot.name = "TombMonitorDot";
                    foreach (Animator animator in dot.GetComponentsInChildren<Animator>(true))
                        animator.enabled = false;
                }
                else
                {
                    dot = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                    dot.name = "TombMonitorDot";
                    dot.transform.SetParent(tombRoot, false);
                    Collider col = dot.GetComponent<Collider>();
                    if (col != null)
                        UnityEngine.Object.Destroy(col);
                }
            }

            dot.transform.SetParent(tombRoot, false);
            dot.transform.localPosition = new Vector3(0f, 0.25f, 0f);
            dot.transform.localRotation = Quaternion.identity;
            dot.transform.localScale = new Vector3(0.35f, 0.35f, 0.35f);
            dot.SetActive(true);

            int bestLayer = GetBestRadarDotLayer(player);
            if (bestLayer >= 0)
                SetLayerRecursively(dot, bestLayer);

            ApplyDotColor(dot, ModConfig.TombMonitorDotColor);
            return dot;
        }

        /// <summary>
        /// Picks the layer of the player's radar dot; without one, MapRadar if that layer is
        /// defined, else Radar. NameToLayer returns -1 for unknown names, and a -1 result leaves
        /// the dot's layer unchanged.
        /// </summary>
        private static int GetBestRadarDotLayer(PlayerControllerB player)
        {
            if (player != null && player.mapRadarDotAnimator != null)
                return player.mapRadarDotAnimator.gameObject.layer;

            int mapRadar = LayerMask.NameToLayer("MapRadar");
            if (mapRadar >= 0)
                return mapRadar;

            return LayerMask.NameToLayer("Radar");
        }

        /// <summary>
        /// Depth-first over all descendants; a null object or negative layer stops it.
        /// </summary>
        private static void SetLayerRecursively(GameObject obj, int layer)
        {
            if (obj == null || layer < 0)
                return;

            obj.layer = layer;
            for (int i = 0; i < obj.transform.childCount; i++)
                SetLayerRecursively(obj.transform.GetChild(i).gameObject, layer);
        }

        /// <summary>
        /// Colors every renderer under the object, inactive ones included, through a property block
        /// so the shared material, which a cloned dot shares with the player's dot, is not changed.
        /// Only color properties the material has are set, and each renderer is forced on.
        /// </summary>
        private static void ApplyDotColor(GameObject obj, Color color)
        {
            foreach (Renderer renderer in obj.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null)
                    continue;

                renderer.enabled = true;
                Material mat = renderer.sharedMaterial;
                if (mat == null)
                    continue;

                // Cleared, then filled from the renderer's current block, so overrides already on
                // it are kept and only the color entries change.
                DotColorPropertyBlock.Clear();
                renderer.GetPropertyBlock(DotColorPropertyBlock);

                if (mat.HasProperty("_BaseColor"))
                    DotColorPropertyBlock.SetColor("_BaseColor", color);
                if (mat.HasProperty("_Color"))
                    DotColorPropertyBlock.SetColor("_Color", color);
                if (mat.HasProperty("_EmissionColor"))
                    DotColorPropertyBlock.SetColor("_EmissionColor", color);

                renderer.SetPropertyBlock(DotColorPropertyBlock);
            }
        }

        /// <summary>
        /// Freezes the root Rigidbody, disables every MeshCollider in the hierarchy, and gives the
        /// tomb one BoxCollider on a TombCollision child. The box is 0.6 wide, 1.35 tall and 0.35
        /// deep with its center at half the height, so it spans from y 0 at the root up to y 1.35.
        /// With the config option off, the box is a trigger and blocks nothing.
        /// </summary>
        internal static void SanitizeTombPhysics(GameObject tombObject)
        {
            Rigidbody rootBody = tombObject.GetComponent<Rigidbody>();
            if (rootBody != null)
            {
                // Velocity is cleared before the switch to kinematic, because setting it on an
                // already kinematic body only raises a warning.
                if (!rootBody.isKinematic)
                {
                    rootBody.velocity = Vector3.zero;
                    rootBody.angularVelocity = Vector3.zero;
                }
                rootBody.useGravity = false;
                rootBody.isKinematic = true;
            }

            foreach (MeshCollider meshCollider in tombObject.GetComponentsInChildren<MeshCollider>(true))
                meshCollider.enabled = false;

            Transform physicsTransform = tombObject.transform.Find("TombCollision");
            if (physicsTransform == null)
            {
                GameObject physicsRoot = new GameObject("TombCollision");
                physicsRoot.transform.SetParent(tombObject.transform, false);
                physicsTransform = physicsRoot.transform;
            }

            var box = physicsTransform.GetComponent<BoxCollider>() ?? physicsTransform.gameObject.AddComponent<BoxCollider>();
            box.size = new Vector3(0.6f, 1.35f, 0.35f);
            box.center = new Vector3(0f, 0.675f, 0f);
            box.isTrigger = !ModConfig.EnableDeathTombCollider;
            box.enabled = true;
        }

        /// <summary>
        /// Builds or reuses a ScanNode child 0.75 above the root, on the ScanNode layer when it
        /// exists. The header uses the username, or "Player" when there is no player or the name is
        /// blank, giving "Player's tomb". Range is 1 to 13 with no line of sight needed; the small
        /// trigger sphere gives the node a collider to be hit.
        /// </summary>
        private static ScanNodeProperties EnsureTombScanNode(Transform tombRoot, PlayerControllerB player)
        {
            Transform existing = tombRoot.Find("ScanNode");
            GameObject scanObject = existing != null ? existing.gameObject : new GameObject("ScanNode");
            if (existing == null)
            {
                scanObject.transform.SetParent(tombRoot, false);
                scanObject.transform.localPosition = new Vector3(0f, 0.75f, 0f);
                scanObject.transform.localRotation = Quaternion.identity;
                scanObject.transform.localScale = Vector3.one;
            }

            int scanLayer = LayerMask.NameToLayer("ScanNode");
            if (scanLayer >= 0)
                scanObject.layer = scanLayer;

            ScanNodeProperties scan = scanObject.GetComponent<ScanNodeProperties>() ?? scanObject.AddComponent<ScanNodeProperties>();
            string playerName = player != null && !string.IsNullOrWhiteSpace(player.playerUsername) ? player.playerUsername : "Player";
            scan.headerText = $"{playerName}'s tomb";
            scan.subText = "Revive marker";
            scan.minRange = 1;
            scan.maxRange = 13;
            scan.requiresLineOfSight = false;
            scan.nodeType = 0;
            scan.creatureScanID = -1;

            SphereCollider trigger = scanObject.GetComponent<SphereCollider>() ?? scanObject.AddComponent<SphereCollider>();
            trigger.isTrigger = true;
            trigger.radius = 0.45f;
            trigger.center = Vector3.zero;
            trigger.enabled = true;

            return scan;
        }

        /// <summary>
        /// A point light kept disabled at zero intensity, so nightVisionRadar refers to a Light on
        /// the tomb; SyncDeadPlayerToTomb moves it with the tomb.
        /// </summary>
        private static Light EnsureNightVisionRadar(Transform root)
        {
            Transform existing = root.Find("NightVisionRadar");
            GameObject lightObject = existing != null ? existing.gameObject : new GameObject("NightVisionRadar");
            if (existing == null)
            {
                lightObject.transform.SetParent(root, false);
                lightObject.transform.localPosition = Vector3.zero;
                lightObject.transform.localRotation = Quaternion.identity;
            }

            Light spotlight = lightObject.GetComponent<Light>() ?? lightObject.AddComponent<Light>();
            spotlight.type = LightType.Point;
            spotlight.range = 2f;
            spotlight.intensity = 0f;
            spotlight.enabled = false;
            return spotlight;
        }

        /// <summary>
        /// Empty transform at the root's origin used as DeadBodyInfo.radarDot; an existing one is
        /// reactivated and reset to the origin.
        /// </summary>
        private static Transform EnsureRadarDot(Transform root)
        {
            Transform existing = root.Find("RadarDot_World");
            if (existing != null)
            {
                existing.gameObject.SetActive(true);
                existing.SetParent(root, false);
                existing.localPosition = Vector3.zero;
                existing.localRotation = Quaternion.identity;
                return existing;
            }

            GameObject dot = new GameObject("RadarDot_World");
            dot.transform.SetParent(root, false);
            dot.transform.localPosition = Vector3.zero;
            dot.transform.localRotation = Quaternion.identity;
            dot.SetActive(true);
            return dot.transform;
        }

        /// <summary>
        /// Returns max(player part count, defaultCount) rigidbodies, reusing TombBodyPart_i
        /// children and creating the rest. If the player has no bodyParts, setup asks for 6, so
        /// parts 0 to 5 are reused and any higher ones left by prewarming stay as children but are
        /// not in the array.
        /// </summary>
        private static Rigidbody[] EnsureBodyParts(Transform root, PlayerControllerB player, int defaultCount = 6)
        {
            int partCount = Mathf.Max(player?.bodyParts?.Length ?? 0, defaultCount);
            Rigidbody[] parts = new Rigidbody[partCount];

            for (int i = 0; i < partCount; i++)
            {
                string name = $"TombBodyPart_{i}";
                Transform partTransform = root.Find(name);
                GameObject part = partTransform != null ? partTransform.gameObject : new GameObject(name);
                if (partTransform == null)
                    part.transform.SetParent(root, false);

                // Found parts are also reset to the root origin, so each call collapses every part
                // onto the tomb.
                part.transform.localPosition = Vector3.zero;
                part.transform.localRotation = Quaternion.identity;
                part.transform.localScale = Vector3.one;

                Rigidbody body = part.GetComponent<Rigidbody>() ?? part.AddComponent<Rigidbody>();
                BoxCollider col = part.GetComponent<BoxCollider>() ?? part.AddComponent<BoxCollider>();
                col.size = new Vector3(0.2f, 0.2f, 0.2f);
                col.center = Vector3.zero;
                col.isTrigger = !ModConfig.EnableDeathTombCollider;
                col.enabled = true;

                // Non-kinematic with gravity off and all position and rotation frozen, so the
                // parts stay put while remaining dynamic bodies whose velocities
                // SyncDeadPlayerToTomb can reset. Their colliders follow the same config switch as
                // the tomb box.
                body.isKinematic = false;
                body.useGravity = false;
                body.constraints = RigidbodyConstraints.FreezeAll;
                body.detectCollisions = true;
                body.velocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
                parts[i] = body;
            }

            return parts;
        }
    }
}
