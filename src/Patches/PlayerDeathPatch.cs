/*
 * Records player deaths into ReviveState and, on the server, falls back to a tomb when a death
 * leaves no body. Damage hooks raise each entry's observed max health. KillPlayer and
 * KillPlayerClientRpc both fill the same PlayerDeathEntry with the first death time, the latest
 * death position and a display name, and on the server they notify QuotaReviveService. When
 * spawnBody is false, TryStartNoBodyDeathWatch starts one coroutine per player id; it waits
 * briefly, allows masked and bloom transformations longer, and spawns a tomb only if no body,
 * transformation or tomb has claimed the death. PendingNoBodyWatchPlayers is the shared guard
 * against duplicate watches, and each prefix hands its postfix a flag through __state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace UltimateRevive.Patches
{
    [HarmonyPatch(typeof(PlayerControllerB))]
    internal static class PlayerDeathPatch
    {
        /// <summary>
        /// Holds the player ids that have a no-body coroutine in flight; TryStartNoBodyDeathWatch
        /// adds an id and the coroutine's finally block removes it.
        /// </summary>
        private static readonly HashSet<int> PendingNoBodyWatchPlayers = new HashSet<int>();

        internal static void ResetPendingNoBodyWatches()
        {
            // After clearing, a new watch can start for an id even while an earlier coroutine for
            // it is still running.
            PendingNoBodyWatchPlayers.Clear();
        }

        [HarmonyPatch(nameof(PlayerControllerB.DamagePlayer))]
        [HarmonyPrefix]
        private static void DamagePlayerPrefix(PlayerControllerB __instance)
        {
            // Dead players are skipped, and the observation happens before vanilla applies the
            // damage.
            if (!ReviveState.Active || __instance == null || __instance.isPlayerDead)
                return;

            ReviveState.ObservePlayerMaxHealth(__instance, false);
        }

        [HarmonyPatch(nameof(PlayerControllerB.DamagePlayerClientRpc))]
        [HarmonyPrefix]
        private static void DamagePlayerClientRpcPrefix(PlayerControllerB __instance, int damageNumber, int newHealthAmount)
        {
            if (!ReviveState.Active || __instance == null)
                return;

            // Health before the hit is rebuilt from the RPC values, with negative damage treated
            // as zero. For example, newHealthAmount 80 with damageNumber 40 gives 120, while 80
            // with -10 gives 80.
            int inferredBeforeDamage = Mathf.Max(newHealthAmount, newHealthAmount + Mathf.Max(0, damageNumber));
            // Only values above 100 are stored, and an entry is created for the player on demand.
            // ObservedMaxHealth is only ever raised here, never lowered.
            if (inferredBeforeDamage > 100)
            {
                PlayerDeathEntry entry = ReviveState.GetOrCreateEntry((int)__instance.playerClientId, __instance);
                if (inferredBeforeDamage > entry.ObservedMaxHealth)
                    entry.ObservedMaxHealth = inferredBeforeDamage;
            }
        }

        /// <summary>
        /// Capture the classic corpse only after PlayerControllerB.SpawnDeadBody
        /// has created it.
        /// </summary>
        [HarmonyPatch(nameof(PlayerControllerB.SpawnDeadBody))]
        [HarmonyPostfix]
        private static void SpawnDeadBodyPostfix(PlayerControllerB deadPlayerController)
        {
            try
            {
                // As a postfix this sees the body vanilla just created; a call that left deadBody
                // null is ignored.
                if (!ReviveState.Active || deadPlayerController == null || deadPlayerController.deadBody == null)
                    return;

                ClassicBodyHandler.OnDeadBodySpawned(deadPlayerController, deadPlayerController.deadBody);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[PlayerDeathPatch.SpawnDeadBody] {ex}");
            }
        }

        /// <summary>
        /// Record the death time and position before vanilla KillPlayerClientRpc
        /// runs, and tag a redirecting masked enemy as converted from this player.
        /// </summary>
        [HarmonyPatch(nameof(PlayerControllerB.KillPlayerClientRpc))]
        [HarmonyPrefix]
        private static void KillPlayerClientRpcPrefix(PlayerControllerB __instance, int playerId, bool spawnBody, Vector3 positionOffset, out bool __state)
        {
            // The flag from StartOfRoundPatch.IsClientRpcExecuteStage also gates the postfix, so
            // both halves skip the same invocations.
            __state = StartOfRoundPatch.IsClientRpcExecuteStage(__instance);
            if (!__state)
                return;

            try
            {
                if (!ReviveState.Active)
                    return;

                // The player named by playerId is looked up first, because it may differ from the
                // instance the RPC runs on; the instance is only the fallback.
                PlayerControllerB player = PlayerLookup.GetPlayerByClientId(playerId) ?? __instance;
                Vector3 deathPos = player != null && player.transform != null
                    ? player.transform.position + positionOffset
                    : positionOffset;

                PlayerDeathEntry entry = ReviveState.GetOrCreateEntry(playerId, player);
                // KillPlayer and this RPC can both fire for one death, so the death time is kept
                // from whichever hook set it first, while the position is overwritten each time.
                if (entry.TimeDiedAt <= 0d)
                    entry.TimeDiedAt = ReviveRules.GetNetworkNow();
                entry.LastKnownPosition = deathPos;
                entry.HasLastKnownPosition = true;
                if (string.IsNullOrWhiteSpace(entry.BodyNameOrHeaderText) && player != null)
                    entry.BodyNameOrHeaderText = player.playerUsername;

                if (ModConfig.EnableMaskedPlayerRevive)
                {
                    // Only a redirect target that is a MaskedPlayerEnemy is tagged; any other
                    // enemy type casts to null.
                    MaskedPlayerEnemy maskedEnemy = player?.redirectToEnemy as MaskedPlayerEnemy;
                    if (maskedEnemy != null)
                        MaskedDeathHandler.TagMaskedAsConverted(maskedEnemy, playerId, player, MaskedOrigin.ConvertedByMaskedEnemy, "KillPlayerClientRpc:redirectToEnemy");
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("[PlayerDeathPatch.KillPlayerClientRpcPrefix] " + ex.Message);
            }
        }

        /// <summary>
        /// On the server, notify quota revive of the death and, when no body is
        /// spawned, start the delayed no-body watchdog.
        /// </summary>
        [HarmonyPatch(nameof(PlayerControllerB.KillPlayerClientRpc))]
        [HarmonyPostfix]
        private static void KillPlayerClientRpcPostfix(PlayerControllerB __instance, int playerId, bool spawnBody, int causeOfDeath, int deathAnimation, Vector3 positionOffset, bool __state)
        {
            try
            {
                if (!__state || !ReviveState.Active)
                    return;
                // Everything below runs only on the server, which includes a host.
                if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer)
                    return;

                // On a server that also ran KillPlayerPostfix for this death, QuotaReviveService
                // can receive the same id from both hooks.
                QuotaReviveService.NotifyPlayerDied(playerId);

                // A spawned body is left to SpawnDeadBodyPostfix and ClassicBodyHandler.
                if (spawnBody)
                    return;

                PlayerControllerB player = PlayerLookup.GetPlayerByClientId(playerId) ?? __instance;
                if (player == null)
                    return;

                Vector3 deathPos = player.transform != null ? player.transform.position + positionOffset : positionOffset;
                PlayerDeathEntry entry;
                // When the prefix recorded a position, it wins over one recomputed from the
                // player's current transform.
                if (ReviveState.TryGetEntry(playerId, out entry) && entry.HasLastKnownPosition)
                    deathPos = entry.LastKnownPosition;

                TryStartNoBodyDeathWatch(player, deathPos, (CauseOfDeath)causeOfDeath, deathAnimation, "KillPlayerClientRpc:noBodyFallback");
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[PlayerDeathPatch.KillPlayerClientRpcPostfix] {ex}");
            }
        }

        [HarmonyPatch(nameof(PlayerControllerB.KillPlayer))]
        [HarmonyPrefix]
        private static void KillPlayerPrefix(PlayerControllerB __instance, out bool __state)
        {
            // Vanilla returns early for a player already dead, not owned or not allowed to die.
            // __state tells the postfix whether the player was alive before the call.
            __state = __instance != null && !__instance.isPlayerDead;
        }

        [HarmonyPatch(nameof(PlayerControllerB.KillPlayer))]
        [HarmonyPostfix]
        private static void KillPlayerPostfix(PlayerControllerB __instance, bool spawnBody, CauseOfDeath causeOfDeath, int deathAnimation, Vector3 positionOffset, bool __state)
        {
            try
            {
                // Only a call that turned a living player dead is a death.
                if (!ReviveState.Active || __instance == null || !__state || !__instance.isPlayerDead)
                    return;

                int playerId = (int)__instance.playerClientId;
                Vector3 deathPos = __instance.transform != null
                    ? __instance.transform.position + positionOffset
                    : positionOffset;

                PlayerDeathEntry entry = ReviveState.GetOrCreateEntry(playerId, __instance);
                if (entry.TimeDiedAt <= 0d)
                    entry.TimeDiedAt = ReviveRules.GetNetworkNow();
                entry.LastKnownPosition = deathPos;
                entry.HasLastKnownPosition = true;

                if (string.IsNullOrWhiteSpace(entry.BodyNameOrHeaderText))
                    entry.BodyNameOrHeaderText = __instance.playerUsername;

                if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer)
                    QuotaReviveService.NotifyPlayerDied(playerId);

                if (spawnBody)
                    return;

                // The watch is skipped only on a confirmed client. With no
                // NetworkManager.Singleton, neither the notify above nor this return happens, so
                // the watch still starts.
                if (NetworkManager.Singleton != null && !NetworkManager.Singleton.IsServer)
                    return;

                TryStartNoBodyDeathWatch(__instance, deathPos, causeOfDeath, deathAnimation, "KillPlayer:noBodyFallback");
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[PlayerDeathPatch.KillPlayer] {ex}");
            }
        }

        /// <summary>
        /// Returns without a watch when the entry is already masked, cadaver bloom or tomb, or when
        /// CadaverBloomHandler blocks tombs for the id. It also returns when a watch for the id is
        /// pending, because HashSet.Add returns false for a duplicate. A ClassicBody entry is not
        /// filtered here; the coroutine checks for the body itself.
        /// </summary>
        private static void TryStartNoBodyDeathWatch(PlayerControllerB player, Vector3 deathPos, CauseOfDeath causeOfDeath, int deathAnimation, string reason)
        {
            if (player == null)
                return;

            int playerId = (int)player.playerClientId;
            PlayerDeathEntry entry;
            if (ReviveState.TryGetEntry(playerId, out entry))
            {
                if (entry.DeathType == DeathType.CadaverBloom ||
                    entry.DeathType == DeathType.Masked ||
                    entry.DeathType == DeathType.Tomb)
                    return;
            }

            if (CadaverBloomHandler.ShouldBlockTombForPlayer(playerId))
                return;

            if (!PendingNoBodyWatchPlayers.Add(playerId))
                return;

            Plugin.RunCoroutineSafe(ResolveNoBodyDeathCoroutine(player, deathPos, causeOfDeath, deathAnimation, reason));
        }

        /// <summary>
        /// Decides whether the coroutine waits longer. It returns true when a masked conversion is
        /// pending for the id, or for strangulation with deathAnimation 4 while masked revive is
        /// enabled. It also returns true for suffocation when a cadaver growth exists, or when
        /// masked revive is enabled and deathAnimation is 4 or more. For example, suffocation with
        /// animation 2, no growth and nothing pending returns false.
        /// </summary>
        private static bool CouldBeMaskedOrBloomTransformation(int playerId, CauseOfDeath causeOfDeath, int deathAnimation)
        {
            if (MaskedDeathHandler.HasPendingForPlayer(playerId))
                return true;

            if (ModConfig.EnableMaskedPlayerRevive && causeOfDeath == CauseOfDeath.Strangulation && deathAnimation == 4)
                return true;

            if (causeOfDeath == CauseOfDeath.Suffocation)
            {
                if (CadaverBloomHandler.FindCadaverGrowth() != null)
                    return true;
                if (ModConfig.EnableMaskedPlayerRevive && deathAnimation >= 4)
                    return true;
            }

            return false;
        }

        private static IEnumerator ResolveNoBodyDeathCoroutine(PlayerControllerB player, Vector3 deathPosition, CauseOfDeath causeOfDeath, int deathAnimation, string reason)
        {
            // -1 marks a null player so the finally block removes nothing;
            // TryStartNoBodyDeathWatch never passes null.
            int playerId = player != null ? (int)player.playerClientId : -1;
            try
            {
                // Wait one frame before treating this as a no-body death.
                yield return null;

                // Each IsNoBodyResolvedOrCancelled check ends the coroutine early once a body,
                // transformation, tomb or revive has settled the death.
                if (IsNoBodyResolvedOrCancelled(player))
                    yield break;

                // A possible masked or bloom transformation gets a longer wait
                // so the tomb is skipped if that transformation takes over.
                if (CouldBeMaskedOrBloomTransformation(playerId, causeOfDeath, deathAnimation))
                {
                    // The long path totals 1.5 seconds after the first frame, with a check at 0.35
                    // s so that an early resolution stops it sooner; the short path waits 0.10 s.
                    yield return new WaitForSeconds(0.35f);
                    if (IsNoBodyResolvedOrCancelled(player)) yield break;
                    yield return new WaitForSeconds(1.15f);
                    if (IsNoBodyResolvedOrCancelled(player)) yield break;
                }
                else
                {
                    yield return new WaitForSeconds(0.10f);
                    if (IsNoBodyResolvedOrCancelled(player)) yield break;
                }

                // Re-checked after the waits, because a masked conversion or a bloom block can
                // appear at any point during them.
                if (MaskedDeathHandler.HasPendingForPlayer(playerId) || CadaverBloomHandler.ShouldBlockTombForPlayer(playerId))
                    yield break;

                // The latest recorded position is used, since hooks may have updated it during the
                // waits.
                Vector3 spawnPosition = deathPosition;
                PlayerDeathEntry entry;
                if (ReviveState.TryGetEntry(playerId, out entry) && entry.HasLastKnownPosition)
                    spawnPosition = entry.LastKnownPosition;

                TombManager.TrySpawnTombForPlayer(player, spawnPosition, reason, false);
            }
            finally
            {
                // The finally block runs on completion and on each yield break, freeing the id for
                // a later watch.
                if (playerId >= 0)
                    PendingNoBodyWatchPlayers.Remove(playerId);
            }
        }

        private static bool IsNoBodyResolvedOrCancelled(PlayerControllerB player)
        {
            // A true result stops the watch: revive state is inactive, the player is gone, or the
            // player is no longer dead.
            if (!ReviveState.Active || player == null || !player.isPlayerDead)
                return true;

            PlayerDeathEntry entry;
            // With no entry the watch keeps waiting, and the deadBody check below is not reached.
            if (!ReviveState.TryGetEntry((int)player.playerClientId, out entry))
                return false;

            if (entry.DeathType == DeathType.Masked ||
                entry.DeathType == DeathType.CadaverBloom ||
                entry.DeathType == DeathType.Tomb)
                return true;

            // A ClassicBody type counts only when a ragdoll or dead body is actually recorded.
            if (entry.DeathType == DeathType.ClassicBody && (entry.RagdollBody != null || entry.DeadBody != null))
                return true;

            // A non-tomb body found on the player is handed to ClassicBodyHandler here, as a side
            // effect, before the watch stops.
            if (player.deadBody != null && !TombManager.IsTombDeadBody(player.deadBody))
            {
                ClassicBodyHandler.OnDeadBodySpawned(player, player.deadBody);
                return true;
            }

            return false;
        }
    }
}
