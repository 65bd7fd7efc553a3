/*
 * Tracks how many revives are still allowed under the configured mode. The limit is held either as
 * one shared pool in ReviveState.RemainingRevives or as a count on each PlayerDeathEntry, and
 * int.MaxValue marks whichever counter the mode does not use. InitializeForRound fills both
 * counters for the current mode. CanConsumeRevive, ConsumeRevive and GetRemainingForTarget each
 * call EnsureInitialized first, so a round whose players were not yet present gets recomputed
 * lazily. IncrementReviveCountAndComputeHealth separately works out the health a revived player
 * comes back with.
 */
using GameNetcodeStuff;
using UnityEngine;

namespace UltimateRevive
{
    public static class ReviveLimits
    {
        /// <summary>
        /// Becomes true only when InitializeForRound counted at least one real player;
        /// MarkUninitialized clears it so the next check recomputes the limits.
        /// </summary>
        private static bool _initializedForRound;

        public static void MarkUninitialized()
        {
            _initializedForRound = false;
        }

        public static void InitializeForRound()
        {
            int controlledPlayers = CountActivePlayers();
            // When no player script qualifies yet, the count falls back to connectedPlayersAmount
            // + 1, never below 1. For example, 0 counted players with connectedPlayersAmount 3
            // gives 4.
            int playerCount = controlledPlayers > 0
                ? controlledPlayers
                : Mathf.Max(
                    1,
                    StartOfRound.Instance != null ? StartOfRound.Instance.connectedPlayersAmount + 1 : 1);

            // A count taken from the fallback leaves the flag false, so EnsureInitialized
            // recomputes once real player scripts can be counted.
            _initializedForRound = controlledPlayers > 0;

            switch (ModConfig.CurrentReviveMode)
            {
                case ModConfig.ReviveMode.Unlimited:
                    ReviveState.RemainingRevives = int.MaxValue;
                    SetAllPlayerLimits(int.MaxValue);
                    Plugin.Log?.LogInfo("[ReviveLimits] Mode=Unlimited");
                    break;
                case ModConfig.ReviveMode.PerLevelMultiplier:
                    float multiplier = Mathf.Max(0f, ModConfig.RevivesPerLevelMultiplier);
                    // Rounds player count times multiplier, with a negative multiplier clamped to
                    // 0. Four players at 1.5 give 6, and three players at 0.5 give 1.5, which
                    // rounds away from zero to 2.
                    ReviveState.RemainingRevives = Mathf.Max(
                        0,
                        (int)System.Math.Round((double)playerCount * multiplier, System.MidpointRounding.AwayFromZero));
                    // Per-player counts are set to int.MaxValue so that only the shared pool
                    // limits revives in this mode.
                    SetAllPlayerLimits(int.MaxValue);
                    Plugin.Log?.LogInfo($"[ReviveLimits] Mode=PerLevelMultiplier Players={playerCount} (controlled={controlledPlayers}) Mult={multiplier} Remaining={ReviveState.RemainingRevives}");
                    break;
                case ModConfig.ReviveMode.FixedPerLevel:
                    ReviveState.RemainingRevives = Mathf.Max(0, ModConfig.FixedRevivesPerLevel);
                    SetAllPlayerLimits(int.MaxValue);
                    Plugin.Log?.LogInfo($"[ReviveLimits] Mode=FixedPerLevel Remaining={ReviveState.RemainingRevives}");
                    break;
                case ModConfig.ReviveMode.PerPlayer:
                    // Here the shared pool is the unused counter, and a negative RevivesPerPlayer
                    // is stored as 0.
                    ReviveState.RemainingRevives = int.MaxValue;
                    SetAllPlayerLimits(Mathf.Max(0, ModConfig.RevivesPerPlayer));
                    Plugin.Log?.LogInfo($"[ReviveLimits] Mode=PerPlayer PerPlayer={ModConfig.RevivesPerPlayer}");
                    break;
            }
        }

        private static void EnsureInitialized()
        {
            if (!_initializedForRound)
            {
                InitializeForRound();
                return;
            }

            // In the pooled modes, a pool still at int.MaxValue means the last initialization ran
            // under a mode without a pool, for example after ResetAll, so the pool is computed
            // again.
            if (ModConfig.CurrentReviveMode == ModConfig.ReviveMode.PerLevelMultiplier
                || ModConfig.CurrentReviveMode == ModConfig.ReviveMode.FixedPerLevel)
            {
                if (ReviveState.RemainingRevives == int.MaxValue)
                {
                    InitializeForRound();
                }
            }
        }

        private static int CountActivePlayers()
        {
            PlayerControllerB[] players = StartOfRound.Instance?.allPlayerScripts;
            if (players == null)
            {
                return 0;
            }

            int count = 0;
            for (int i = 0; i < players.Length; i++)
            {
                PlayerControllerB p = players[i];
                if (p == null)
                {
                    continue;
                }

                // Dead players who did not disconnect mid-game still count toward the pool size,
                // so deaths before initialization do not shrink it.
                if (p.isPlayerControlled || (p.isPlayerDead && !p.disconnectedMidGame))
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Only checks and never decrements; reason is empty on success. A mode outside the four
        /// handled cases is refused.
        /// </summary>
        public static bool CanConsumeRevive(int targetPlayerClientId, out string reason)
        {
            EnsureInitialized();
            reason = string.Empty;

            switch (ModConfig.CurrentReviveMode)
            {
                case ModConfig.ReviveMode.Unlimited:
                    return true;

                case ModConfig.ReviveMode.PerLevelMultiplier:
                case ModConfig.ReviveMode.FixedPerLevel:
                    if (ReviveState.RemainingRevives > 0)
                    {
                        return true;
                    }

                    reason = "no revives left";
                    return false;

                case ModConfig.ReviveMode.PerPlayer:
                {
                    // A target with no entry gets one created with the configured per-player
                    // allowance, so an unseen player starts with a full quota.
                    PlayerDeathEntry entry = ReviveState.GetOrCreateEntry(targetPlayerClientId);
                    if (entry.RemainingRevivesForPlayer > 0)
                    {
                        return true;
                    }

                    reason = "no revives left for this player";
                    return false;
                }
            }

            reason = "unknown revive mode";
            return false;
        }

        /// <summary>
        /// Decrements the counter for the current mode and returns what is left after the
        /// decrement. A counter already at 0 stays 0, and Unlimited changes nothing and returns
        /// int.MaxValue.
        /// </summary>
        public static int ConsumeRevive(int targetPlayerClientId)
        {
            EnsureInitialized();

            switch (ModConfig.CurrentReviveMode)
            {
                case ModConfig.ReviveMode.Unlimited:
                    return int.MaxValue;

                case ModConfig.ReviveMode.PerLevelMultiplier:
                case ModConfig.ReviveMode.FixedPerLevel:
                    if (ReviveState.RemainingRevives > 0)
                    {
                        ReviveState.RemainingRevives--;
                    }

                    return ReviveState.RemainingRevives;

                case ModConfig.ReviveMode.PerPlayer:
                {
                    PlayerDeathEntry entry = ReviveState.GetOrCreateEntry(targetPlayerClientId);
                    if (entry.RemainingRevivesForPlayer > 0)
                    {
                        entry.RemainingRevivesForPlayer--;
                    }

                    return entry.RemainingRevivesForPlayer;
                }
            }

            return 0;
        }

        public static int GetRemainingForTarget(int targetPlayerClientId)
        {
            EnsureInitialized();

            switch (ModConfig.CurrentReviveMode)
            {
                case ModConfig.ReviveMode.Unlimited:
                    return int.MaxValue;

                case ModConfig.ReviveMode.PerPlayer:
                    return ReviveState.GetOrCreateEntry(targetPlayerClientId).RemainingRevivesForPlayer;

                default:
                    // The pooled modes land here, so they report the shared pool.
                    return ReviveState.RemainingRevives;
            }
        }

        /// <summary>
        /// Each call counts one more revive this level and lowers health for every revive after the
        /// first. Example: full-health mode with ObservedMaxHealth 120 and ExtraHealthLostPerRevive
        /// 20; the third revive loses 2×20 = 40 and returns 80. The result is never below 1.
        /// </summary>
        public static int IncrementReviveCountAndComputeHealth(int targetPlayerClientId)
        {
            PlayerDeathEntry entry = ReviveState.GetOrCreateEntry(targetPlayerClientId);
            entry.TimesRevivedThisLevel++;

            int maxHealth = ModConfig.RestoreFullHealthOnRevive
                ? Mathf.Max(100, entry.ObservedMaxHealth)
                : ModConfig.ReviveHealth;

            int reducedHealth = Mathf.Max(0, entry.TimesRevivedThisLevel - 1)
                * Mathf.Max(0, ModConfig.ExtraHealthLostPerRevive);

            return Mathf.Max(1, maxHealth - reducedHealth);
        }

        /// <summary>
        /// The player-script loop first makes sure every present player has an entry bound to its
        /// controller. The loop over all entries then also covers ids tracked without a current
        /// controller.
        /// </summary>
        private static void SetAllPlayerLimits(int perPlayerValue)
        {
            PlayerControllerB[] players = StartOfRound.Instance?.allPlayerScripts;
            if (players != null)
            {
                for (int i = 0; i < players.Length; i++)
                {
                    if (players[i] != null)
                    {
                        ReviveState.GetOrCreateEntry((int)players[i].playerClientId, players[i]).RemainingRevivesForPlayer = perPlayerValue;
                    }
                }
            }

            // Also reset any entries tracked before a player object existed.
            foreach (PlayerDeathEntry entry in ReviveState.GetAllEntries())
            {
                entry.RemainingRevivesForPlayer = perPlayerValue;
            }
        }
    }
}
