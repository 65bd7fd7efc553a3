/*
 * Turns a dead player's vanilla corpse into the revive source recorded in that player's death
 * entry, and can swap that corpse for a tomb. Spawn hooks (OnDeadBodySpawned, OnRagdollStarted,
 * OnBodyIdReceived) feed bodies into the entry. TryBindRagdoll does the full bind, and
 * DeferredBindCoroutine retries it while the owner cannot yet be resolved. Held-state and destroy
 * hooks keep the revive trigger and alias registrations in step with the body. When tomb
 * replacement is configured and the code runs on the server or with no NetworkManager, one
 * coroutine per player removes the body through CleanupBody and spawns a tomb where it lay, with
 * PendingTombReplacementPlayers as the only static state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace UltimateRevive;

/// <summary>
/// Converts vanilla player death bodies into reviveable ClassicBody source states.
/// </summary>
public static class ClassicBodyHandler
{
    /// <summary>
    /// Forgets every queued tomb replacement so later scheduling is not blocked by ids left over;
    /// any coroutine still running removes its own id again in its finally block.
    /// </summary>
    public static void Reset()
    {
        PendingTombReplacementPlayers.Clear();
    }

    /// <summary>
    /// Records a DeadBodyInfo as the ClassicBody source for its player. A body spawned while its
    /// player is alive is marked ignored along with its grab object, so the ragdoll hooks later
    /// skip it. Masked deaths are left untouched, and a Tomb entry with replacement enabled
    /// destroys the new body instead of binding it.
    /// </summary>
    public static void OnDeadBodySpawned(PlayerControllerB player, DeadBodyInfo deadBody)
    {
        if (!ReviveState.Active || player == null || deadBody == null)
        {
            return;
        }

        if (TombManager.IsTombDeadBody(deadBody))
        {
            return;
        }

        if (!player.isPlayerDead)
        {
            ReviveState.IgnoreSourceObject(deadBody.gameObject);
            if (deadBody.grabBodyObject != null)
            {
                ReviveState.IgnoreSourceObject(deadBody.grabBodyObject.gameObject);
            }

            return;
        }

        int playerId = (int)player.playerClientId;
        PlayerDeathEntry entry = ReviveState.GetOrCreateEntry(playerId, player);
        if (entry.DeathType == DeathType.Masked)
        {
            return;
        }

        if (entry.DeathType == DeathType.Tomb && ModConfig.ReplaceClassicBodyWithTomb)
        {
            if (deadBody.gameObject != null)
            {
                UnityEngine.Object.Destroy(deadBody.gameObject);
            }

            return;
        }

        // Overwrites all source fields so a stale tomb or cadaver bloom reference is not kept
        // beside the new body.
        entry.DeathType = DeathType.ClassicBody;
        entry.DeadBody = deadBody;
        entry.CadaverBloom = null;
        entry.TombObject = null;
        entry.IsSourceReadyForRevive = true;
        if (player.isPlayerDead)
        {
            entry.HasBeenObservedDead = true;
        }

        // Keeps the first recorded death time; only a zero or negative value counts as unset.
        if (entry.TimeDiedAt <= 0.0)
        {
            entry.TimeDiedAt = ReviveRules.GetNetworkNow();
        }

        Vector3 pos = deadBody.transform != null ? deadBody.transform.position : player.transform.position;
        entry.LastKnownPosition = pos;
        entry.HasLastKnownPosition = true;

        string header = PlayerLookup.ExtractScanHeaderText(deadBody.gameObject, player);
        // A blank header keeps whatever name text the entry already had.
        if (!string.IsNullOrWhiteSpace(header))
        {
            entry.BodyNameOrHeaderText = header;
        }

        // If a ragdoll is already bound it stays the primary source, and the DeadBodyInfo object
        // is only registered as an alias so lookups by it still reach this entry; otherwise the
        // DeadBodyInfo becomes the source under its own network id.
        if (entry.RagdollBody == null)
        {
            ReviveState.BindSource(entry, deadBody.gameObject, PlayerLookup.GetNetworkObjectId(deadBody.gameObject));
        }
        else
        {
            ReviveState.RegisterAliasObject(playerId, deadBody.gameObject);
        }

        ReviveTargetMarker.Attach(
            deadBody.gameObject,
            playerId,
            player,
            DeathType.ClassicBody,
            entry.SourceNetworkObjectId,
            true);

        Plugin.DebugLog($"[ClassicBody] DeadBodyInfo captured player={playerId} body={deadBody.name} header='{entry.BodyNameOrHeaderText}'");

        // Clients never schedule replacement. entry.RagdollBody may still be null here, in which
        // case the coroutine takes its position from the entry or from pos.
        if (ModConfig.ReplaceClassicBodyWithTomb &&
            (NetworkManager.Singleton == null || NetworkManager.Singleton.IsServer))
        {
            ScheduleReplaceClassicBodyWithTomb(player, entry.RagdollBody, pos, "DeadBodySpawned:replaceWithTomb");
        }
    }

    /// <summary>
    /// Sets the configured weight, then tries to bind at once; if that returns false the bind is
    /// retried on the body's own coroutine, which Unity stops when the body is destroyed.
    /// </summary>
    public static void OnRagdollStarted(RagdollGrabbableObject body)
    {
        if (!ReviveState.Active || body == null)
        {
            return;
        }

        if (TombManager.IsTombRagdollGrabbable(body) || ReviveState.IsSourceIgnored(body.gameObject))
        {
            return;
        }

        ApplyBodyProperties(body);
        if (!TryBindRagdoll(body, "Ragdoll.Start"))
        {
            body.StartCoroutine(DeferredBindCoroutine(body));
        }
    }

    /// <summary>
    /// A second bind attempt once the body id arrives by RPC; negative ids are dropped. The result
    /// is ignored because an already bound body with a nonzero network id returns early.
    /// </summary>
    public static void OnBodyIdReceived(RagdollGrabbableObject body, int bodyId)
    {
        if (!ReviveState.Active || body == null || bodyId < 0)
        {
            return;
        }

        if (TombManager.IsTombRagdollGrabbable(body) || ReviveState.IsSourceIgnored(body.gameObject))
        {
            return;
        }

        TryBindRagdoll(body, $"SendClientsBodyIdRpc:{bodyId}");
    }

    /// <summary>
    /// Held means carried by a player, carried by an enemy, or pocketed, and the revive trigger is
    /// enabled only while none of these hold. Bodies with no entry still get their own triggers
    /// toggled directly.
    /// </summary>
    public static void OnRagdollHeldStateChanged(RagdollGrabbableObject body)
    {
        if (!ReviveState.Active || body == null)
        {
            return;
        }

        bool held = body.isHeld || body.heldByEnemy || body.isPocketed;
        if (ReviveState.TryGetEntryByGameObject(body.gameObject, out PlayerDeathEntry entry))
        {
            entry.IsBodyHeld = held;
            ReviveTriggerService.SetTriggerEnabledForPlayer(entry.PlayerClientId, !held);
            Plugin.DebugLog($"[ClassicBody] HeldState changed player={entry.PlayerClientId} isHeld={held}");
        }
        else
        {
            ReviveTriggerService.SetBodyTriggersEnabled(body, !held);
        }
    }

    /// <summary>
    /// Drops only the alias mapping; the death entry itself stays.
    /// </summary>
    public static void OnRagdollDestroyed(RagdollGrabbableObject body)
    {
        if (body == null)
        {
            return;
        }

        ReviveState.UnregisterAliasObject(body.gameObject);
    }

    /// <summary>
    /// Finds the ragdoll through three fallbacks in order: the entry's reference, a spawned-object
    /// lookup by source network id, then the DeadBodyInfo's grab object. The DeadBodyInfo likewise
    /// comes from the entry, the ragdoll, or the player's deadBody. Spawned network objects are
    /// despawned only by the server, while unspawned ones are destroyed locally. Exceptions are
    /// logged and swallowed.
    /// </summary>
    public static void CleanupBody(PlayerDeathEntry entry)
    {
        if (entry == null)
        {
            return;
        }

        RagdollGrabbableObject body = entry.RagdollBody;
        if (body == null && entry.SourceNetworkObjectId != 0)
        {
            body = PlayerLookup.FindSpawnedComponent<RagdollGrabbableObject>(entry.SourceNetworkObjectId);
        }

        if (body == null && entry.DeadBody != null)
        {
            body = entry.DeadBody.grabBodyObject as RagdollGrabbableObject;
        }

        DeadBodyInfo deadBody = entry.DeadBody ?? body?.ragdoll ?? entry.Player?.deadBody;

        try
        {
            // Drop first so the holder is not left holding a destroyed item.
            if (body != null)
            {
                ForceReleaseHeldBody(body);

                NetworkObject netObj = body.NetworkObject;
                if (netObj != null && netObj.IsSpawned)
                {
                    if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer)
                    {
                        netObj.Despawn(destroy: true);
                    }
                }
                else if (body.gameObject != null)
                {
                    UnityEngine.Object.Destroy(body.gameObject);
                }
            }

            if (deadBody != null && !TombManager.IsTombDeadBody(deadBody) && deadBody.gameObject != null)
            {
                // Skips the DeadBodyInfo when it is the same GameObject as the ragdoll just
                // removed, so one object is not destroyed twice; tomb bodies are never destroyed
                // here.
                if (body == null || deadBody.gameObject != body.gameObject)
                {
                    UnityEngine.Object.Destroy(deadBody.gameObject);
                }
            }
        }
        catch (Exception ex)
        {
            Plugin.Log?.LogWarning($"[ClassicBody] CleanupBody skipped: {ex.Message}");
        }
    }

    /// <summary>
    /// Detaches the body from whoever carries it. An enemy holder is made to discard it first. When
    /// playerHeldBy is unset, every player's held object and item slots are scanned, and the first
    /// player found is taken as holder.
    /// </summary>
    private static void ForceReleaseHeldBody(RagdollGrabbableObject body)
    {
        if (body == null)
        {
            return;
        }

        try
        {
            if (body.heldByEnemy)
            {
                body.DiscardItemFromEnemy();
            }

            PlayerControllerB heldBy = body.playerHeldBy;
            if (heldBy == null)
            {
                PlayerControllerB[] all = StartOfRound.Instance?.allPlayerScripts;
                if (all != null)
                {
                    for (int i = 0; i < all.Length; i++)
                    {
                        PlayerControllerB candidate = all[i];
                        if (candidate == null)
                        {
                            continue;
                        }

                        if (candidate.currentlyHeldObjectServer == body)
                        {
                            heldBy = candidate;
                            break;
                        }

                        if (candidate.ItemSlots != null)
                        {
                            for (int slot = 0; slot < candidate.ItemSlots.Length; slot++)
                            {
                                if (candidate.ItemSlots[slot] == body)
                                {
                                    heldBy = candidate;
                                    break;
                                }
                            }
                        }

                        if (heldBy != null)
                        {
                            break;
                        }
                    }
                }
            }

            if (heldBy == null)
            {
                return;
            }

            PlayerControllerB local = GameNetworkManager.Instance?.localPlayerController;
            bool isLocalHolder = local != null && ReferenceEquals(local, heldBy);

            // A local player holding the body in hand drops it through the game's own discard call
            // and returns. Other cases, such as a remote holder or a pocketed body, clear the
            // slots and held fields by hand below.
            if (isLocalHolder && ReferenceEquals(heldBy.currentlyHeldObjectServer, body))
            {
                heldBy.DiscardHeldObject(false, null, default, true);
                Plugin.DebugLog($"[ClassicBody] Force-dropped held body from local holder player={heldBy.playerClientId}");
                return;
            }

            bool removed = false;
            if (heldBy.ItemSlots != null)
            {
                for (int slot = 0; slot < heldBy.ItemSlots.Length; slot++)
                {
                    if (heldBy.ItemSlots[slot] != body)
                    {
                        continue;
                    }

                    heldBy.ItemSlots[slot] = null;
                    removed = true;

                    // HUD icons exist only for the local player, so they are hidden only for a
                    // local holder, and only when the slot index is within the icon array.
                    if (isLocalHolder && HUDManager.Instance?.itemSlotIcons != null && slot < HUDManager.Instance.itemSlotIcons.Length)
                    {
                        HUDManager.Instance.itemSlotIcons[slot].enabled = false;
                    }
                }
            }

            if (heldBy.currentlyHeldObjectServer == body)
            {
                heldBy.currentlyHeldObjectServer = null;
                heldBy.isHoldingObject = false;
            }

            if (removed || body.isHeld)
            {
                heldBy.twoHanded = false;
                heldBy.twoHandedAnimation = false;
                if (isLocalHolder)
                {
                    if (body.itemProperties != null)
                    {
                        // Each item is counted here as adding its weight minus 1, so a body of
                        // weight 2.2 takes 1.2 off a carryWeight of 3.2, leaving 2.0; the clamp
                        // keeps the result between 1 and 10.
                        heldBy.carryWeight = Mathf.Clamp(heldBy.carryWeight - (body.itemProperties.weight - 1f), 1f, 10f);
                    }

                    if (HUDManager.Instance?.holdingTwoHandedItem != null)
                    {
                        HUDManager.Instance.holdingTwoHandedItem.enabled = false;
                    }
                }
            }

            // The item's own held flags are reset in every case that found a holder, even when no
            // slot or hand reference matched.
            body.isHeld = false;
            body.isPocketed = false;
            body.playerHeldBy = null;
            body.parentObject = null;

            Plugin.DebugLog($"[ClassicBody] Force-released held body from holder player={heldBy.playerClientId} (local={isLocalHolder})");
        }
        catch (Exception ex)
        {
            Plugin.Log?.LogWarning($"[ClassicBody] ForceReleaseHeldBody failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Writes the configured dead body weight onto the item properties before binding, which is
    /// also the weight later subtracted on a forced release.
    /// </summary>
    private static void ApplyBodyProperties(RagdollGrabbableObject body)
    {
        if (body == null)
        {
            return;
        }

        if (body.itemProperties != null)
        {
            body.itemProperties.weight = ModConfig.DeadBodyWeight;
        }
    }

    /// <summary>
    /// Waits of 0.15, 0.35, 0.75 and 1.5 seconds give attempts at 0.15, 0.5, 1.25 and 2.75 seconds
    /// after start. It stops on success, when revive turns inactive, or when the body is gone, and
    /// gives up silently after the fourth failure.
    /// </summary>
    private static IEnumerator DeferredBindCoroutine(RagdollGrabbableObject body)
    {
        float[] delays = { 0.15f, 0.35f, 0.75f, 1.5f };
        for (int i = 0; i < delays.Length; i++)
        {
            yield return new WaitForSeconds(delays[i]);
            if (!ReviveState.Active || body == null)
            {
                yield break;
            }

            if (TryBindRagdoll(body, $"Ragdoll.Deferred:{delays[i]:0.00}s"))
            {
                yield break;
            }
        }
    }

    /// <summary>
    /// Returns false when the body cannot be used yet: it is ignored, its owner cannot be resolved,
    /// or the owner is alive. Returns true once the body is handled, which includes masked deaths,
    /// an identical existing binding, and a body destroyed for tomb replacement. Callers read false
    /// as a signal to retry.
    /// </summary>
    internal static bool TryBindRagdoll(RagdollGrabbableObject body, string reason)
    {
        if (body == null)
        {
            return false;
        }

        if (ReviveState.IsSourceIgnored(body.gameObject))
        {
            return false;
        }

        if (body.ragdoll != null && ReviveState.IsSourceIgnored(body.ragdoll.gameObject))
        {
            return false;
        }

        if (!PlayerLookup.TryGetRagdollOwner(body, out int playerId, out PlayerControllerB owner))
        {
            return false;
        }

        // A ragdoll whose owner is alive is marked ignored together with its DeadBodyInfo, so
        // every later hook exits at its first check.
        if (owner != null && !owner.isPlayerDead)
        {
            ReviveState.IgnoreSourceObject(body.gameObject);
            if (body.ragdoll != null)
            {
                ReviveState.IgnoreSourceObject(body.ragdoll.gameObject);
            }

            return false;
        }

        PlayerDeathEntry entry = ReviveState.GetOrCreateEntry(playerId, owner);
        if (entry.DeathType == DeathType.Masked)
        {
            // Masked lifecycle owns this player's death representation.
            return true;
        }

        ulong networkId = PlayerLookup.GetNetworkObjectId(body);
        // The nonzero id requirement means a body bound before its network id was assigned is
        // bound again once the id exists.
        if (entry.DeathType == DeathType.ClassicBody &&
            ReferenceEquals(entry.RagdollBody, body) &&
            entry.SourceNetworkObjectId == networkId &&
            networkId != 0)
        {
            return true;
        }

        // Follows the same rule as CleanupBody: despawn on the server when spawned, otherwise
        // destroy locally.
        if (entry.DeathType == DeathType.Tomb && ModConfig.ReplaceClassicBodyWithTomb)
        {
            NetworkObject netObj = body.NetworkObject;
            if (netObj != null && netObj.IsSpawned)
            {
                if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer)
                {
                    netObj.Despawn(destroy: true);
                }
            }
            else if (body.gameObject != null)
            {
                UnityEngine.Object.Destroy(body.gameObject);
            }

            return true;
        }

        // A tomb from an earlier step, with replacement off, is removed so the ragdoll takes over
        // as the source.
        if (entry.DeathType == DeathType.Tomb)
        {
            TombManager.CleanupTomb(playerId);
        }

        entry.DeathType = DeathType.ClassicBody;
        entry.Player = owner;
        entry.RagdollBody = body;
        // Prefers the ragdoll's own DeadBodyInfo, then one already recorded, then the owner's.
        entry.DeadBody = body.ragdoll ?? entry.DeadBody ?? owner.deadBody;
        entry.CadaverBloom = null;
        entry.TombObject = null;
        entry.IsSourceReadyForRevive = true;
        if (owner.isPlayerDead)
        {
            entry.HasBeenObservedDead = true;
        }

        entry.IsBodyHeld = body.isHeld || body.heldByEnemy || body.isPocketed;

        if (entry.TimeDiedAt <= 0.0)
        {
            entry.TimeDiedAt = ReviveRules.GetNetworkNow();
        }

        Vector3 bodyPos = body.transform != null ? body.transform.position : entry.GetCurrentPosition();
        entry.LastKnownPosition = bodyPos;
        entry.HasLastKnownPosition = true;

        // Unlike the DeadBodyInfo path, only fills the name text when none is set yet.
        if (string.IsNullOrWhiteSpace(entry.BodyNameOrHeaderText))
        {
            entry.BodyNameOrHeaderText = PlayerLookup.ExtractScanHeaderText(
                entry.DeadBody != null ? entry.DeadBody.gameObject : body.gameObject, owner);
        }

        ReviveState.BindSource(entry, body.gameObject, networkId);
        // A DeadBodyInfo on a separate GameObject is aliased and marked too, so either object
        // resolves to this player.
        if (entry.DeadBody != null && entry.DeadBody.gameObject != body.gameObject)
        {
            ReviveState.RegisterAliasObject(playerId, entry.DeadBody.gameObject);
            ReviveTargetMarker.Attach(
                entry.DeadBody.gameObject,
                playerId,
                owner,
                DeathType.ClassicBody,
                networkId,
                true);
        }

        ReviveTargetMarker.Attach(
            body.gameObject,
            playerId,
            owner,
            DeathType.ClassicBody,
            networkId,
            true);

        // Creates or refreshes the trigger, enables it only while the body is not held, then
        // pushes the entry's state to clients.
        ReviveTriggerService.AttachOrUpdate(entry, reason);
        ReviveTriggerService.SetTriggerEnabledForPlayer(playerId, !entry.IsBodyHeld);
        DeathStateSync.SendToClients(playerId);

        Plugin.DebugLog($"[ClassicBody] Bound player={playerId} body={body.name} netId={networkId} reason={reason}");

        if (ModConfig.ReplaceClassicBodyWithTomb &&
            (NetworkManager.Singleton == null || NetworkManager.Singleton.IsServer))
        {
            ScheduleReplaceClassicBodyWithTomb(owner, body, bodyPos, $"ClassicBody:{reason}:replaceWithTomb");
        }

        return true;
    }

    /// <summary>
    /// Player ids with a tomb replacement coroutine in flight. Both the DeadBodyInfo and ragdoll
    /// paths can schedule one, and this set keeps it to one per player.
    /// </summary>
    private static readonly HashSet<int> PendingTombReplacementPlayers = new HashSet<int>();

    /// <summary>
    /// Skips players whose cadaver bloom blocks tombs, players with a masked conversion pending,
    /// and players already queued, where HashSet.Add returns false.
    /// </summary>
    private static void ScheduleReplaceClassicBodyWithTomb(
        PlayerControllerB player,
        RagdollGrabbableObject body,
        Vector3 fallbackPos,
        string reason)
    {
        if (player == null)
        {
            return;
        }

        int playerId = (int)player.playerClientId;
        if (CadaverBloomHandler.ShouldBlockTombForPlayer(playerId) || MaskedDeathHandler.HasPendingForPlayer(playerId))
        {
            return;
        }

        if (!PendingTombReplacementPlayers.Add(playerId))
        {
            return;
        }

        Plugin.RunCoroutineSafe(ReplaceClassicBodyWithTombCoroutine(player, body, fallbackPos, reason));
    }

    /// <summary>
    /// After a 0.2 second wait every condition is checked again, because state may change in
    /// between: revive active, config on, player still dead, no bloom or masked pending, and the
    /// entry still ClassicBody. The finally block frees the player's pending slot on early exits
    /// and after completion.
    /// </summary>
    private static IEnumerator ReplaceClassicBodyWithTombCoroutine(
        PlayerControllerB player,
        RagdollGrabbableObject body,
        Vector3 fallbackPos,
        string reason)
    {
        int playerId = player != null ? (int)player.playerClientId : -1;
        try
        {
            yield return new WaitForSeconds(0.2f);
            if (!ReviveState.Active || !ModConfig.ReplaceClassicBodyWithTomb || player == null || !player.isPlayerDead)
            {
                yield break;
            }

            if (CadaverBloomHandler.ShouldBlockTombForPlayer(playerId) || MaskedDeathHandler.HasPendingForPlayer(playerId))
            {
                yield break;
            }

            if (!ReviveState.TryGetEntry(playerId, out PlayerDeathEntry entry) || entry.DeathType != DeathType.ClassicBody)
            {
                yield break;
            }

            // Position preference runs DeadBodyInfo body part 5, then the entry's ragdoll, then
            // the passed body, then the last known position, with fallbackPos used when none of
            // these is available.
            Vector3 tombPos = fallbackPos;
            if (entry.DeadBody != null && entry.DeadBody.bodyParts != null && entry.DeadBody.bodyParts.Length > 5 &&
                entry.DeadBody.bodyParts[5] != null)
            {
                tombPos = entry.DeadBody.bodyParts[5].position;
            }
            else if (entry.RagdollBody != null && entry.RagdollBody.transform != null)
            {
                tombPos = entry.RagdollBody.transform.position;
            }
            else if (body != null && body.transform != null)
            {
                tombPos = body.transform.position;
            }
            else if (entry.HasLastKnownPosition)
            {
                tombPos = entry.LastKnownPosition;
            }

            // The trigger and body are removed before the tomb spawns, and the references are
            // cleared so the entry no longer points at destroyed objects.
            ReviveTriggerService.RemoveTrigger(playerId);
            CleanupBody(entry);
            entry.RagdollBody = null;
            entry.DeadBody = null;

            bool spawned = TombManager.TrySpawnTombForPlayer(player, tombPos, reason, bypassFallbackConfig: true);
            Plugin.Log?.LogInfo($"[ClassicBody] Replaced classic body with tomb player={playerId} spawned={spawned}");
        }
        finally
        {
            if (playerId >= 0)
            {
                PendingTombReplacementPlayers.Remove(playerId);
            }
        }
    }
}
