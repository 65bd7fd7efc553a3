/*
 * Revives dead players on the server, paid for with the value of scrap collected during the
 * current round. OnScrapCollected adds each qualifying item's value once, and both it and
 * NotifyPlayerDied call TryScheduleQuotaRevives. That method reserves affordable revives by
 * storing a token per dead player and starting a delayed coroutine for each. The coroutine
 * re-checks round generation, its token, round state and the live cost before spending scrap and
 * broadcasting the revive. Its finally block releases its token and schedules again, so freed
 * budget passes to the next dead player. Reset bumps the generation, which makes coroutines
 * already in flight exit without acting.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using GameNetcodeStuff;
using UnityEngine;

namespace UltimateRevive
{
    public static class QuotaReviveService
    {
        /// <summary>
        /// Instance ids of scrap already counted, so the same object collected again adds nothing;
        /// cleared on Reset.
        /// </summary>
        private static readonly HashSet<int> CountedScrapInstanceIds = new HashSet<int>();
        /// <summary>
        /// Maps a player client id to the token of the coroutine that currently owns that player's
        /// pending revive; a coroutine acts only while its own token is still stored.
        /// </summary>
        private static readonly Dictionary<int, int> PendingQuotaReviveTokens = new Dictionary<int, int>();

        /// <summary>
        /// Captured by each coroutine when it is scheduled; a later Reset changes it, so stale
        /// coroutines stop and also skip rescheduling in their finally block.
        /// </summary>
        private static int _roundGeneration;
        private static int _nextToken;

        /// <summary>
        /// Running total of collected scrap value minus what revives have spent.
        /// </summary>
        public static int RecordedScrapValue { get; private set; }

        public static void Reset()
        {
            _roundGeneration++;
            RecordedScrapValue = 0;
            CountedScrapInstanceIds.Clear();
            PendingQuotaReviveTokens.Clear();
        }

        /// <summary>
        /// Removing the token makes that player's coroutine exit when it wakes; the budget it had
        /// reserved is immediately offered to other dead players.
        /// </summary>
        public static void CancelPendingForPlayer(int playerClientId)
        {
            if (PendingQuotaReviveTokens.Remove(playerClientId) && IsRoundActiveForQuotaRevive())
            {
                TryScheduleQuotaRevives();
            }
        }

        public static int GetCurrentQuotaReviveCost()
        {
            return GetQuotaReviveCostForIndex(ReviveState.QuotaRevivesUsedThisRound);
        }

        /// <summary>
        /// Cost is base times multiplier to the power of revives done, rounded away from zero. With
        /// base 100 and multiplier 1.5, index 0 costs 100, index 1 costs 150, and index 3 gives
        /// 337.5, which rounds to 338. A base of zero or less makes every revive free.
        /// </summary>
        public static int GetQuotaReviveCostForIndex(int revivesDone)
        {
            var baseCost = Mathf.Max(0, ModConfig.QuotaReviveCost);
            if (baseCost <= 0)
            {
                return 0;
            }

            var safeRevivesDone = Mathf.Max(0, revivesDone);
            if (safeRevivesDone == 0)
            {
                return baseCost;
            }

            var multiplier = Math.Max(0.0, ModConfig.QuotaReviveMultiplier);
            var rawCost = baseCost * Math.Pow(multiplier, safeRevivesDone);
            // A multiplier of 0 makes every revive after the first cost 0.
            if (double.IsNaN(rawCost) || rawCost <= 0)
            {
                return 0;
            }

            // Clamping here keeps the int cast below from overflowing.
            if (double.IsInfinity(rawCost) || rawCost >= int.MaxValue)
            {
                return int.MaxValue;
            }

            return (int)Math.Round(rawCost, MidpointRounding.AwayFromZero);
        }

        public static void OnScrapCollected(GrabbableObject scrap)
        {
            if (!IsRoundActiveForQuotaRevive() || scrap == null)
            {
                return;
            }

            // Only scrap that is new this round and has a positive value counts toward the budget.
            if (scrap.scrapPersistedThroughRounds || scrap.itemProperties == null || !scrap.itemProperties.isScrap)
            {
                return;
            }

            var scrapValue = scrap.scrapValue;
            if (scrapValue <= 0)
            {
                return;
            }

            var instanceId = scrap.GetInstanceID();
            if (!CountedScrapInstanceIds.Add(instanceId))
            {
                return;
            }

            RecordedScrapValue += scrapValue;
            Plugin.DebugLog($"[QuotaRevive] Scrap recorded '{scrap.itemProperties.itemName}' (+{scrapValue}) -> total={RecordedScrapValue} (nextCost={GetCurrentQuotaReviveCost()})");
            TryScheduleQuotaRevives();
        }

        /// <summary>
        /// Death notifications get a one-frame deferral, so a zero-delay revive runs at least one
        /// frame after the death is reported rather than during it. The affordability check uses
        /// the current cost only; TryScheduleQuotaRevives accounts for revives already pending.
        /// </summary>
        public static void NotifyPlayerDied(int playerClientId)
        {
            if (!ReviveState.Active || !ModConfig.EnableQuotaRevive)
            {
                return;
            }

            var network = Unity.Netcode.NetworkManager.Singleton;
            if (network == null || !network.IsListening || !network.IsServer)
            {
                return;
            }

            var roundManager = StartOfRound.Instance;
            if (roundManager == null || !roundManager.shipHasLanded || roundManager.inShipPhase || roundManager.shipIsLeaving)
            {
                return;
            }

            if (RecordedScrapValue < GetCurrentQuotaReviveCost())
            {
                return;
            }

            TryScheduleQuotaRevives(true);
        }

        public static void TryScheduleQuotaRevives(bool deferOneFrameIfZeroDelay = false)
        {
            if (!IsRoundActiveForQuotaRevive())
            {
                return;
            }

            var players = StartOfRound.Instance?.allPlayerScripts;
            if (players == null || players.Length == 0)
            {
                return;
            }

            // Reserves scrap for revives already pending at successive cost indices. Example: with
            // one revive used, two pending, base 100 and multiplier 2, the reserve is 200 + 400 =
            // 600, the next cost is 800, and scheduling needs at least 1400 recorded.
            var pendingCount = PendingQuotaReviveTokens.Count;
            long estimatedPendingScrapNeed = 0;
            for (var i = 0; i < pendingCount; i++)
            {
                estimatedPendingScrapNeed += GetQuotaReviveCostForIndex(ReviveState.QuotaRevivesUsedThisRound + i);
            }

            // In these modes pending revives may not exceed the remaining revive count, so
            // reservations never outrun the fixed budget.
            var useFixedBudget = ModConfig.CurrentReviveMode == ModConfig.ReviveMode.FixedPerLevel ||
                                 ModConfig.CurrentReviveMode == ModConfig.ReviveMode.PerLevelMultiplier;

            // Each pass either reserves one more player or breaks, so the player count bounds how
            // many revives one call can schedule.
            for (var attempt = 0; attempt < players.Length; attempt++)
            {
                if (useFixedBudget && pendingCount >= ReviveState.RemainingRevives)
                {
                    break;
                }

                var nextCost = GetQuotaReviveCostForIndex(ReviveState.QuotaRevivesUsedThisRound + pendingCount);
                if (RecordedScrapValue - estimatedPendingScrapNeed < nextCost)
                {
                    break;
                }

                if (!TryFindNextEligibleDeadPlayer(players, out var playerClientId))
                {
                    break;
                }

                var token = ++_nextToken;
                PendingQuotaReviveTokens[playerClientId] = token;
                estimatedPendingScrapNeed += nextCost;
                pendingCount++;

                // Negative configured delays are treated as zero.
                var delay = Mathf.Max(0f, ModConfig.QuotaReviveDelay);
                var generation = _roundGeneration;
                Plugin.DebugLog($"[QuotaRevive] Scheduled player={playerClientId} delay={delay:0.##}s estimatedCost={nextCost} recorded={RecordedScrapValue}");
                Plugin.RunCoroutineSafe(ExecuteDelayedQuotaReviveCoroutine(playerClientId, delay, deferOneFrameIfZeroDelay, generation, token));
            }
        }

        private static IEnumerator ExecuteDelayedQuotaReviveCoroutine(int targetPlayerClientId, float delaySeconds, bool deferOneFrameIfZeroDelay, int generation, int token)
        {
            try
            {
                if (delaySeconds > 0.0f)
                {
                    yield return new WaitForSeconds(delaySeconds);
                }
                else if (deferOneFrameIfZeroDelay)
                {
                    yield return null;
                }

                // Checks run in order after the wait: round generation, token ownership, round
                // state, revive rules, then affordability at the live cost.
                if (generation != _roundGeneration)
                {
                    yield break;
                }

                if (!PendingQuotaReviveTokens.TryGetValue(targetPlayerClientId, out var pendingToken) || pendingToken != token)
                {
                    yield break;
                }

                if (!IsRoundActiveForQuotaRevive())
                {
                    yield break;
                }

                if (!ReviveRules.CanQuotaRevivePlayer(targetPlayerClientId, out var rejectReason))
                {
                    Plugin.DebugLog($"[QuotaRevive] Cancelled for player={targetPlayerClientId}: {rejectReason}");
                    yield break;
                }

                // The cost is recomputed from the revives actually used so far, which can differ
                // from the estimate made when scheduling.
                var cost = GetCurrentQuotaReviveCost();
                if (RecordedScrapValue < cost)
                {
                    Plugin.DebugLog($"[QuotaRevive] Cancelled for player={targetPlayerClientId}: insufficient recorded scrap ({RecordedScrapValue} < {cost})");
                    yield break;
                }

                var target = PlayerLookup.GetPlayerByClientId(targetPlayerClientId);
                if (target == null || !target.isPlayerDead || target.disconnectedMidGame)
                {
                    yield break;
                }

                // The token is released, the scrap deducted and the used count incremented before
                // broadcasting, so any rescheduling prices the next revive at the new index.
                PendingQuotaReviveTokens.Remove(targetPlayerClientId);
                RecordedScrapValue = Mathf.Max(0, RecordedScrapValue - cost);
                ReviveState.QuotaRevivesUsedThisRound += 1;

                var health = ReviveLimits.IncrementReviveCountAndComputeHealth(targetPlayerClientId);
                var remainingRevives = ReviveLimits.ConsumeRevive(targetPlayerClientId);
                var shipPosition = TerminalReviveService.GetShipRevivePosition(target, null);

                ReviveNetworkManager.MarkTargetRecentlyRevived(targetPlayerClientId);
                ReviveNetworkManager.ClearActiveHoldsForTarget(targetPlayerClientId);
                ReviveNetworkManager.BroadcastRevive(targetPlayerClientId, health, remainingRevives, shipPosition, false, true, true);
                Plugin.Log?.LogInfo($"[QuotaRevive] Revived player={targetPlayerClientId} ({target.playerUsername}) cost={cost} remainingScrap={RecordedScrapValue} health={health} remainingRevives={remainingRevives}");
            }
            finally
            {
                // Runs whether the revive succeeded or exited early. For the current generation it
                // drops the token only if it still belongs to this coroutine, then schedules
                // again, so a cancelled reservation frees its budget for others.
                if (generation == _roundGeneration)
                {
                    if (PendingQuotaReviveTokens.TryGetValue(targetPlayerClientId, out var pendingToken) && pendingToken == token)
                    {
                        PendingQuotaReviveTokens.Remove(targetPlayerClientId);
                    }

                    if (IsRoundActiveForQuotaRevive())
                    {
                        TryScheduleQuotaRevives();
                    }
                }
            }
        }

        /// <summary>
        /// Picks a dead, connected, not-yet-pending player whom the revive rules accept. Players
        /// with a recorded death time come before those without, then the earliest time wins, and
        /// ties go to the lower client id. Example: A died at 30, B at 12 and C has no time, so B
        /// is chosen.
        /// </summary>
        private static bool TryFindNextEligibleDeadPlayer(PlayerControllerB[] players, out int targetPlayerClientId)
        {
            targetPlayerClientId = -1;
            var earliestDeath = double.MaxValue;
            var foundTimestamped = false;

            for (var i = 0; i < players.Length; i++)
            {
                var candidate = players[i];
                if (candidate == null || !candidate.isPlayerDead || candidate.disconnectedMidGame)
                {
                    continue;
                }

                // The unsigned client id is cast without overflow checking to match the int keys
                // used elsewhere.
                var clientId = unchecked((int)candidate.playerClientId);
                if (PendingQuotaReviveTokens.ContainsKey(clientId))
                {
                    continue;
                }

                if (!ReviveRules.CanQuotaRevivePlayer(clientId, out _))
                {
                    continue;
                }

                // A missing entry or a non-positive death time counts as having no time.
                var time = ReviveState.TryGetEntry(clientId, out var entry) && entry != null && entry.TimeDiedAt > 0
                    ? entry.TimeDiedAt
                    : double.MaxValue;

                var hasTime = time < double.MaxValue;
                var better = targetPlayerClientId < 0;
                if (!better)
                {
                    // A timestamped candidate replaces an untimestamped pick, but never the other
                    // way round, since neither branch sets better in that case.
                    if (hasTime && !foundTimestamped)
                    {
                        better = true;
                    }
                    else if (hasTime == foundTimestamped)
                    {
                        better = time < earliestDeath || (time == earliestDeath && clientId < targetPlayerClientId);
                    }
                }

                if (better)
                {
                    targetPlayerClientId = clientId;
                    earliestDeath = time;
                    foundTimestamped = hasTime;
                }
            }

            return targetPlayerClientId >= 0;
        }

        /// <summary>
        /// Revives run only on a listening server, after landing, while the ship is not leaving and
        /// at least one player is still alive.
        /// </summary>
        private static bool IsRoundActiveForQuotaRevive()
        {
            if (!ReviveState.Active || !ModConfig.EnableQuotaRevive)
            {
                return false;
            }

            var network = Unity.Netcode.NetworkManager.Singleton;
            if (network == null || !network.IsListening || !network.IsServer)
            {
                return false;
            }

            var roundManager = StartOfRound.Instance;
            return roundManager != null &&
                   roundManager.shipHasLanded &&
                   !roundManager.inShipPhase &&
                   !roundManager.shipIsLeaving &&
                   !roundManager.allPlayersDead &&
                   roundManager.livingPlayers > 0;
        }
    }
}
