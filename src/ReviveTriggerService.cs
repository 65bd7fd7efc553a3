/*
 * Creates, updates and removes the interact triggers that let players revive a teammate from a
 * masked enemy or a tomb, keeping one record per player client id in static dictionaries.
 * AttachOrUpdate resolves the object the death is tied to and rebuilds the trigger child when that
 * object or the death type changes. It then sets the prompt text, repositions masked triggers and
 * attaches a ReviveTargetMarker. A reverse map from trigger instance id to player lets
 * TryResolvePlayerIdFromTrigger find the target of an interaction. Reset destroys every tracked
 * trigger child and empties both maps, while the ragdoll helpers work on bodies directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace UltimateRevive
{
    public static class ReviveTriggerService
    {
        /// <summary>
        /// Child names act as lookup keys: CreateTriggerRecord reuses an existing child with the
        /// same name instead of adding another, and SetBodyTriggersEnabled finds the body trigger
        /// by this name.
        /// </summary>
        private const string BodyTriggerChildName = "UltimateReviveBodyTrigger";
        private const string MaskedTriggerChildName = "UltimateReviveMaskedTrigger";
        private const string TombTriggerChildName = "UltimateReviveTombTrigger";
        /// <summary>
        /// Alive masked enemies get an upright capsule with radius 0.45 and height 2.0; dead ones
        /// get a 1.9-high capsule lying flat.
        /// </summary>
        private const float MaskedAliveCapsuleRadius = 0.45f;
        private const float MaskedAliveCapsuleHeight = 2.0f;
        private const float MaskedDeadCapsuleRadius = 0.45f;
        private const float MaskedDeadCapsuleHeight = 1.9f;
        /// <summary>
        /// Dead placement steps 0.85 back against the enemy's flattened forward and lifts the
        /// anchor 0.40 above the corpse's bounds bottom, capped at its centre.
        /// </summary>
        private const float MaskedDeadBackwardShift = 0.85f;
        private const float MaskedDeadVerticalLift = 0.40f;
        /// <summary>
        /// The alive offset raises the trigger 1.15 above the enemy root; for dead enemies only the
        /// 0.40 y component is used, in the fallback position.
        /// </summary>
        private static readonly Vector3 MaskedAliveLocalOffset = new(0.0f, 1.15f, 0.0f);
        private static readonly Vector3 MaskedDeadLocalOffset = new(0.0f, 0.40f, 0.0f);

        /// <summary>
        /// One record per player client id, so this service tracks at most one trigger per player.
        /// </summary>
        private static readonly Dictionary<int, TriggerRecord> RecordsByPlayer =
            new Dictionary<int, TriggerRecord>();

        /// <summary>
        /// Reverse index from InteractTrigger instance id to player client id, kept in step with
        /// RecordsByPlayer by AttachOrUpdate and RemoveTrigger.
        /// </summary>
        private static readonly Dictionary<int, int> PlayerByTriggerInstanceId =
            new Dictionary<int, int>();
        public static void Reset()
        {
            // Keys are copied with ToList because RemoveTrigger removes from RecordsByPlayer
            // inside the loop, and enumerating the live key collection while it changes would
            // throw.
            foreach (int playerClientId in RecordsByPlayer.Keys.ToList())
            {
                RemoveTrigger(playerClientId);
            }

            // The clears run after the loop to also drop leftovers, such as reverse-map ids whose
            // trigger was already destroyed and so was skipped by RemoveTrigger.
            RecordsByPlayer.Clear();
            PlayerByTriggerInstanceId.Clear();
        }

        public static void AttachOrUpdate(PlayerDeathEntry entry, string reason)
        {
            // While revive state is inactive this returns at once and leaves existing triggers as
            // they are.
            if (!ReviveState.Active || entry == null)
            {
                return;
            }

            // Entries with no death type or a cadaver bloom death get no trigger here, and any
            // tracked one is destroyed.
            if (entry.DeathType == DeathType.None ||
                entry.DeathType == DeathType.CadaverBloom)
            {
                RemoveTrigger(entry.PlayerClientId);
                return;
            }

            // Classic bodies also end up with no record here, so only masked and tomb deaths reach
            // the code below.
            if (entry.DeathType == DeathType.ClassicBody)
            {
                RemoveTrigger(entry.PlayerClientId);
                return;
            }

            // Null when the death type has no mapped object or when every candidate reference,
            // including SourceObject, is null.
            GameObject root = ResolveRootObject(entry);
            if (root == null)
            {
                RemoveTrigger(entry.PlayerClientId);
                return;
            }

            // The record is rebuilt when it is missing, when its Unity objects were destroyed
            // (Unity's null comparison), when the death moved to another root, or when the death
            // type changed; otherwise the existing trigger is only reconfigured.
            if (!RecordsByPlayer.TryGetValue(entry.PlayerClientId, out TriggerRecord record) ||
                record == null ||
                record.Trigger == null ||
                record.TriggerHostObject == null ||
                record.RootObject != root ||
                record.DeathType != entry.DeathType)
            {
                RemoveTrigger(entry.PlayerClientId);
                // Drops the old record and its reverse-map entry before a fresh record is built
                // and registered under the same player id.
                record = CreateTriggerRecord(entry, root);
                if (record == null)
                {
                    return;
                }

                RecordsByPlayer[entry.PlayerClientId] = record;
                // Registering the instance id lets TryResolvePlayerIdFromTrigger map an
                // interaction straight back to this player.
                PlayerByTriggerInstanceId[record.Trigger.GetInstanceID()] = entry.PlayerClientId;
            }

            // Text and enabled state are set on every call, not only on creation, so a later
            // change of readiness or config reaches an existing trigger.
            ConfigureTriggerText(record, entry);

            if (entry.DeathType == DeathType.Masked)
            {
                // Masked triggers follow the enemy's state: upright while it is alive, laid along
                // the corpse once it is ready or dead.
                UpdateMaskedAnchor(record, entry);
            }

            // The marker on the host object carries the target player and readiness, and
            // TryResolvePlayerIdFromTrigger reads it as a fallback.
            ReviveTargetMarker.Attach(
                record.TriggerHostObject,
                entry.PlayerClientId,
                entry.Player,
                entry.DeathType,
                entry.SourceNetworkObjectId,
                entry.IsSourceReadyForRevive);
            Plugin.DebugLog(
                $"[TriggerService] Attached/Updated player={entry.PlayerClientId} " +
                $"type={entry.DeathType} ready={entry.IsSourceReadyForRevive} reason={reason}");
        }

        /// <summary>
        /// Re-runs AttachOrUpdate for every masked entry, so a changed ShowAliveMaskedPrompt
        /// setting is applied to prompts already in the world.
        /// </summary>
        public static void RefreshMaskedTriggers()
        {
            foreach (PlayerDeathEntry entry in ReviveState.GetAllEntries())
            {
                if (entry == null || entry.DeathType != DeathType.Masked)
                {
                    continue;
                }

                AttachOrUpdate(entry, "Config:ShowAliveMaskedPrompt");
            }
        }

        /// <summary>
        /// The entry is removed from the map before the record is checked, so a null or
        /// half-destroyed record still leaves the map; an unknown id does nothing.
        /// </summary>
        public static void RemoveTrigger(int playerClientId)
        {
            if (!RecordsByPlayer.TryGetValue(playerClientId, out TriggerRecord record))
            {
                return;
            }

            RecordsByPlayer.Remove(playerClientId);

            if (record == null)
            {
                return;
            }

            if (record.Trigger != null)
            {
                PlayerByTriggerInstanceId.Remove(record.Trigger.GetInstanceID());
            }

            if (record.TriggerHostObject != null)
            {
                // Destroying the host child also removes its collider, trigger and marker
                // components, while the root object itself is left alone.
                UnityEngine.Object.Destroy(record.TriggerHostObject);
            }
        }

        /// <summary>
        /// Toggles both the InteractTrigger and its collider and ignores players without a record;
        /// the next AttachOrUpdate call overwrites this state through ConfigureTriggerText.
        /// </summary>
        public static void SetTriggerEnabledForPlayer(int playerClientId, bool enabled)
        {
            if (!RecordsByPlayer.TryGetValue(playerClientId, out TriggerRecord record) ||
                record == null)
            {
                return;
            }

            if (record.Trigger != null)
            {
                record.Trigger.enabled = enabled;
            }

            if (record.TriggerCollider != null)
            {
                record.TriggerCollider.enabled = enabled;
            }
        }

        /// <summary>
        /// Works on the body's named child rather than on RecordsByPlayer, so it affects that child
        /// whether or not a record exists; a body without the child is skipped.
        /// </summary>
        public static void SetBodyTriggersEnabled(
            RagdollGrabbableObject body,
            bool enabled)
        {
            if (body == null)
            {
                return;
            }

            Transform triggerRoot = body.transform.Find(BodyTriggerChildName);
            if (triggerRoot == null)
            {
                return;
            }

            InteractTrigger trigger = triggerRoot.GetComponent<InteractTrigger>();
            if (trigger != null)
            {
                trigger.enabled = enabled;
            }

            Collider collider = triggerRoot.GetComponent<Collider>();
            if (collider != null)
            {
                collider.enabled = enabled;
            }
        }

        /// <summary>
        /// On failure the out value is -1 and the result is false.
        /// </summary>
        public static bool TryResolvePlayerIdFromTrigger(
            InteractTrigger trigger,
            out int playerClientId)
        {
            playerClientId = -1;

            if (trigger == null)
            {
                return false;
            }

            // The reverse index is the fast path; after it comes a ReviveTargetMarker on the
            // trigger or a parent, which covers unregistered triggers, and a negative marker id
            // counts as no match.
            if (PlayerByTriggerInstanceId.TryGetValue(
                    trigger.GetInstanceID(),
                    out playerClientId))
            {
                return true;
            }

            ReviveTargetMarker marker =
                trigger.GetComponent<ReviveTargetMarker>() ??
                trigger.GetComponentInParent<ReviveTargetMarker>();
            if (marker != null && marker.TargetPlayerClientId >= 0)
            {
                playerClientId = marker.TargetPlayerClientId;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Prefers the body's own enabled, non-trigger collider; otherwise picks the enabled,
        /// non-trigger collider on the body or any child, inactive ones included, with the largest
        /// world-bounds volume. For example, a 0.5×1×0.3 box (0.15) beats a 0.2×0.2×0.2 sphere
        /// (0.008).
        /// </summary>
        public static Collider GetPrimaryRagdollCollider(RagdollGrabbableObject body)
        {
            if (body == null)
            {
                return null;
            }

            Collider ownCollider = body.GetComponent<Collider>();
            if (ownCollider != null &&
                ownCollider.enabled &&
                !ownCollider.isTrigger)
            {
                return ownCollider;
            }

            Collider bestCollider = null;
            float bestVolume = -1.0f;

            Collider[] colliders = body.GetComponentsInChildren<Collider>(true);
            foreach (Collider collider in colliders)
            {
                if (collider == null || !collider.enabled || collider.isTrigger)
                {
                    continue;
                }

                Vector3 size = collider.bounds.size;
                float volume = size.x * size.y * size.z;
                // The strict comparison keeps the first collider on ties, and starting at -1 lets
                // a zero-volume collider still be chosen.
                if (volume <= bestVolume)
                {
                    continue;
                }

                bestVolume = volume;
                bestCollider = collider;
            }

            // Falls back to the body's own collider, which may be disabled or a trigger, and to
            // null when the body has no collider at all.
            return bestCollider ?? ownCollider;
        }

        private static GameObject ResolveRootObject(PlayerDeathEntry entry)
        {
            // Each type prefers its specific reference and falls back to SourceObject; classic
            // bodies try the ragdoll first, then DeadBody, and any other type gives null.
            return entry.DeathType switch
            {
                DeathType.ClassicBody => entry.RagdollBody != null
                    ? entry.RagdollBody.gameObject
                    : (entry.DeadBody != null ? entry.DeadBody.gameObject : entry.SourceObject),
                DeathType.Masked => entry.MaskedEnemy != null
                    ? entry.MaskedEnemy.gameObject
                    : entry.SourceObject,
                DeathType.Tomb => entry.TombObject != null
                    ? entry.TombObject
                    : entry.SourceObject,
                _ => null
            };
        }

        private static TriggerRecord CreateTriggerRecord(
            PlayerDeathEntry entry,
            GameObject root)
        {
            string childName;
            Vector3 localPosition;
            float triggerRadius;
            int triggerLayer;

            // NameToLayer returns -1 for an unknown layer name, so each case falls back to layer
            // 0.
            int interactableLayer = LayerMask.NameToLayer("InteractableObject");

            switch (entry.DeathType)
            {
                case DeathType.ClassicBody:
                    childName = BodyTriggerChildName;
                    localPosition = Vector3.zero;
                    triggerRadius = 0.55f;
                    // With body pickup enabled the body trigger stays on layer 0; otherwise it
                    // goes to the interactable layer.
                    triggerLayer = ModConfig.CanPickUpBodies
                        ? 0
                        : (interactableLayer >= 0 ? interactableLayer : 0);
                    break;

                case DeathType.Masked:
                    childName = MaskedTriggerChildName;
                    localPosition = MaskedAliveLocalOffset;
                    triggerRadius = 0.65f;
                    triggerLayer = interactableLayer >= 0 ? interactableLayer : 0;
                    break;

                case DeathType.Tomb:
                    childName = TombTriggerChildName;
                    localPosition = new Vector3(0.0f, 0.8f, 0.0f);
                    triggerRadius = 0.8f;
                    triggerLayer = interactableLayer >= 0 ? interactableLayer : 0;
                    break;

                default:
                    return null;
            }

            // An existing child with this name is reused and keeps its placement; only a new child
            // is parented with local values kept and placed at the type's local offset.
            Transform existing = root.transform.Find(childName);
            GameObject triggerObject = existing != null
                ? existing.gameObject
                : new GameObject(childName);

            if (existing == null)
            {
                triggerObject.transform.SetParent(root.transform, false);
                triggerObject.transform.localPosition = localPosition;
                triggerObject.transform.localRotation = Quaternion.identity;
            }

            // Body triggers are always recentred on the root's BoxCollider centre, or on the root
            // origin without one, even when the child already existed.
            if (entry.DeathType == DeathType.ClassicBody)
            {
                BoxCollider rootBoxCollider = root.GetComponent<BoxCollider>();
                triggerObject.transform.localPosition = rootBoxCollider != null
                    ? rootBoxCollider.center
                    : Vector3.zero;
                triggerObject.transform.localRotation = Quaternion.identity;
            }

            triggerObject.layer = triggerLayer;
            // The InteractTrigger tag is set only when the object sits on an existing interactable
            // layer; on layer 0 the tag is left unchanged.
            if (triggerLayer == interactableLayer && interactableLayer >= 0)
            {
                triggerObject.tag = "InteractTrigger";
            }

            Collider triggerCollider;
            // Masked triggers use a capsule, and a sphere left on a reused child is destroyed so
            // it does not remain as a second trigger shape.
            if (entry.DeathType == DeathType.Masked)
            {
                SphereCollider staleSphere = triggerObject.GetComponent<SphereCollider>();
                if (staleSphere != null)
                {
                    UnityEngine.Object.Destroy(staleSphere);
                }

                CapsuleCollider capsule =
                    triggerObject.GetComponent<CapsuleCollider>() ??
                    triggerObject.AddComponent<CapsuleCollider>();
                capsule.isTrigger = true;
                capsule.direction = 1; // Y axis
                // These are the alive-shape values; UpdateMaskedAnchor switches them to the dead
                // shape once the enemy is dead.
                capsule.radius = MaskedAliveCapsuleRadius;
                capsule.height = MaskedAliveCapsuleHeight;
                capsule.center = Vector3.zero;
                capsule.enabled = true;
                triggerCollider = capsule;
            }
            else
            {
                SphereCollider sphereCollider =
                    triggerObject.GetComponent<SphereCollider>() ??
                    triggerObject.AddComponent<SphereCollider>();
                sphereCollider.isTrigger = true;
                // The radius is 0.55 for bodies and 0.8 for tombs, in the host's local scale.
                sphereCollider.radius = triggerRadius;
                sphereCollider.center = Vector3.zero;
                sphereCollider.enabled = true;
                triggerCollider = sphereCollider;
            }

            InteractTrigger trigger =
                triggerObject.GetComponent<InteractTrigger>() ??
                triggerObject.AddComponent<InteractTrigger>();
            // A single press with any held item triggers it; onInteract is only ensured to be
            // non-null, and this method adds no listener.
            trigger.interactable = true;
            trigger.holdInteraction = false;
            trigger.timeToHold = 0.0f;
            trigger.oneHandedItemAllowed = true;
            trigger.twoHandedItemAllowed = true;

            if (trigger.onInteract == null)
            {
                trigger.onInteract = new InteractEvent();
            }

            return new TriggerRecord
            {
                PlayerClientId = entry.PlayerClientId,
                DeathType = entry.DeathType,
                RootObject = root,
                TriggerHostObject = triggerObject,
                Trigger = trigger,
                TriggerCollider = triggerCollider
            };
        }

        private static void ConfigureTriggerText(
            TriggerRecord record,
            PlayerDeathEntry entry)
        {
            if (record?.Trigger == null)
            {
                return;
            }

            // Without a usable username the player is named by client id, for example "Player 3".
            string playerName = entry.Player != null &&
                !string.IsNullOrWhiteSpace(entry.Player.playerUsername)
                    ? entry.Player.playerUsername
                    : $"Player {entry.PlayerClientId}";

            // An alive masked enemy shows "Kill masked to revive" only when ShowAliveMaskedPrompt
            // is on; with it off the text is empty and both trigger and collider are disabled, so
            // nothing can be hovered.
            if (entry.DeathType == DeathType.Masked && !entry.IsSourceReadyForRevive)
            {
                bool showPrompt = ModConfig.ShowAliveMaskedPrompt;
                string promptText = showPrompt ? $"Kill masked to revive {playerName}" : string.Empty;

                record.Trigger.interactable = true;
                record.Trigger.hoverTip = promptText;
                record.Trigger.disabledHoverTip = promptText;
                record.Trigger.enabled = showPrompt;
                if (record.TriggerCollider != null)
                {
                    record.TriggerCollider.enabled = showPrompt;
                }
                return;
            }

            // The remaining cases that reach here, a ready masked enemy or a tomb, get an enabled
            // trigger with a revive prompt and no disabled-state tip.
            record.Trigger.enabled = true;
            if (record.TriggerCollider != null)
            {
                record.TriggerCollider.enabled = true;
            }
            record.Trigger.interactable = true;
            record.Trigger.hoverTip = $"Revive {playerName}";
            record.Trigger.disabledHoverTip = string.Empty;
        }

        private static void UpdateMaskedAnchor(TriggerRecord record, PlayerDeathEntry entry)
        {
            // Without a host or an enemy reference nothing changes, and the trigger keeps its last
            // placement.
            if (record?.TriggerHostObject == null || entry.MaskedEnemy == null)
            {
                return;
            }

            Transform triggerTransform = record.TriggerHostObject.transform;
            CapsuleCollider maskedCapsule =
                record.TriggerCollider as CapsuleCollider ??
                record.TriggerHostObject.GetComponent<CapsuleCollider>();

            // The enemy counts as dead when the entry is already ready for revive or when
            // MaskedDeathHandler reports it dead.
            bool dead = entry.IsSourceReadyForRevive || MaskedDeathHandler.IsMaskedDead(entry.MaskedEnemy);
            if (!dead)
            {
                // Alive placement is local to the enemy, so the upright capsule moves with it.
                triggerTransform.localPosition = MaskedAliveLocalOffset;
                triggerTransform.localRotation = Quaternion.identity;

                if (maskedCapsule != null)
                {
                    maskedCapsule.direction = 1; // Y axis
                    maskedCapsule.radius = MaskedAliveCapsuleRadius;
                    maskedCapsule.height = MaskedAliveCapsuleHeight;
                    maskedCapsule.center = Vector3.zero;
                }
                return;
            }

            MaskedPlayerEnemy masked = entry.MaskedEnemy;
            // The forward is flattened onto the horizontal plane so a tilted corpse still gives a
            // level direction; a near-vertical forward (squared length ≤ 0.0001) becomes zero,
            // which skips the rotation and the backward shift.
            Vector3 flatForward = Vector3.ProjectOnPlane(masked.transform.forward, Vector3.up);
            if (flatForward.sqrMagnitude > 0.0001f)
            {
                flatForward.Normalize();
            }
            else
            {
                flatForward = Vector3.zero;
            }

            if (maskedCapsule != null)
            {
                // The dead capsule lies flat, and the LookRotation below points its long axis
                // along the flattened forward.
                maskedCapsule.direction = 2; // Z axis
                maskedCapsule.radius = MaskedDeadCapsuleRadius;
                maskedCapsule.height = MaskedDeadCapsuleHeight;
                maskedCapsule.center = Vector3.zero;
            }

            if (flatForward.sqrMagnitude > 0.0001f)
            {
                triggerTransform.rotation = Quaternion.LookRotation(flatForward, Vector3.up);
            }

            // Dead placement sets the world position rather than a local offset.
            if (TryGetMaskedCorpseAnchor(masked, flatForward, out Vector3 anchorPosition))
            {
                triggerTransform.position = anchorPosition;
                return;
            }

            // Fallback when the enemy has no non-trigger collider: 0.40 above the enemy root and
            // 0.85 behind it, so a root at (0,0,0) facing +Z gives (0, 0.40, -0.85).
            triggerTransform.position =
                masked.transform.position +
                Vector3.up * MaskedDeadLocalOffset.y -
                flatForward * MaskedDeadBackwardShift;
        }

        private static bool TryGetMaskedCorpseAnchor(
            MaskedPlayerEnemy masked,
            Vector3 flatForward,
            out Vector3 anchor)
        {
            anchor = Vector3.zero;

            // Picks the largest non-trigger collider under the enemy by world-bounds volume,
            // including colliders on inactive children.
            Collider[] colliders = masked.GetComponentsInChildren<Collider>(true);
            Collider bestCollider = null;
            float bestVolume = -1.0f;

            for (int i = 0; i < colliders.Length; i++)
            {
                Collider collider = colliders[i];
                if (collider == null || collider.isTrigger)
                {
                    continue;
                }

                Vector3 size = collider.bounds.size;
                float volume = size.x * size.y * size.z;
                if (volume <= bestVolume)
                {
                    continue;
                }

                bestVolume = volume;
                bestCollider = collider;
            }

            if (bestCollider == null)
            {
                return false;
            }

            Vector3 boundsCenter = bestCollider.bounds.center;
            // For example, bounds from y=0 to y=0.6 (centre 0.3) give min(0.3, 0.4) = 0.3, while
            // bounds from 0 to 2 give 0.4.
            float corpseLiftY = Mathf.Min(boundsCenter.y, bestCollider.bounds.min.y + MaskedDeadVerticalLift);

            anchor =
                new Vector3(boundsCenter.x, corpseLiftY, boundsCenter.z) -
                flatForward * MaskedDeadBackwardShift;
            return true;
        }

        /// <summary>
        /// Holds one player's trigger: AttachOrUpdate compares RootObject and DeathType to decide
        /// on a rebuild, and RemoveTrigger destroys TriggerHostObject.
        /// </summary>
        private sealed class TriggerRecord
        {
            public int PlayerClientId;
            public DeathType DeathType;
            public GameObject RootObject;
            public GameObject TriggerHostObject;
            public InteractTrigger Trigger;
            public Collider TriggerCollider;
        }
    }
}
