/*
 * Decides whether a dead player may be revived through the in-world, terminal or quota paths. Each
 * check returns false together with a short reason naming the first check that failed.
 * CanReviveEntry runs its checks in a fixed order: mod active, entry present, target dead, reviver
 * valid, death-type source checks, the ReviveLimits allowance, teleport, the time window, then
 * distance. The terminal and quota checks are shorter subsets of that order. GetNetworkNow
 * supplies the clock used by the expiry checks and by SecondsLeft.
 */
using GameNetcodeStuff;
using UltimateRevive.Patches;
using Unity.Netcode;
using UnityEngine;

namespace UltimateRevive
{
    public static class ReviveRules
    {
        /// <summary>
        /// The expiry checks subtract an entry's TimeDiedAt from this value, so TimeDiedAt must
        /// come from the same clock or the window shifts.
        /// </summary>
        public static double GetNetworkNow()
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm != null && nm.IsListening)
            {
                // Only use ServerTime when it has actually advanced; otherwise fall back to the Unity clock.
                double st = nm.ServerTime.Time;
                if (st > 0.0)
                {
                    return st;
                }
            }

            return Time.unscaledTimeAsDouble;
        }

        /// <summary>
        /// A missing entry is reported as "source missing". A null raycastDistance is passed, so
        /// any distance check falls back to the reviver's position.
        /// </summary>
        public static bool CanRevivePlayer(
            int targetPlayerClientId,
            PlayerControllerB reviver,
            bool checkClientDistance,
            out string reason,
            bool checkBodyHeld = true,
            bool ignoreExpiration = false)
        {
            if (!ReviveState.TryGetEntry(targetPlayerClientId, out PlayerDeathEntry entry))
            {
                reason = "source missing";
                return false;
            }

            return CanReviveEntry(entry, reviver, checkClientDistance, out reason, null, checkBodyHeld, ignoreExpiration);
        }

        /// <summary>
        /// A null reviver skips both the reviver checks and the distance check. raycastDistance
        /// replaces the position-based distance test, checkBodyHeld enables the held-body test, and
        /// ignoreExpiration skips the time window.
        /// </summary>
        public static bool CanReviveEntry(
            PlayerDeathEntry entry,
            PlayerControllerB reviver,
            bool checkClientDistance,
            out string reason,
            float? raycastDistance = null,
            bool checkBodyHeld = true,
            bool ignoreExpiration = false)
        {
            reason = string.Empty;

            if (!ReviveState.Active)
            {
                reason = "mod inactive";
                return false;
            }

            if (entry == null || entry.DeathType == DeathType.None)
            {
                reason = "source missing";
                return false;
            }

            // Prefers the cached controller and otherwise looks it up by id. A missing controller
            // is also reported as "player alive".
            PlayerControllerB target = entry.Player ?? PlayerLookup.GetPlayerByClientId(entry.PlayerClientId);
            if (target == null || !target.isPlayerDead)
            {
                reason = "player alive";
                return false;
            }

            if (reviver != null)
            {
                if (reviver.isPlayerDead)
                {
                    reason = "reviver invalid";
                    return false;
                }

                if ((int)reviver.playerClientId == entry.PlayerClientId)
                {
                    reason = "cannot self revive";
                    return false;
                }
            }

            // DeathType.None was rejected above. Any type not listed here goes straight on to the
            // shared limit, teleport, time and distance checks.
            switch (entry.DeathType)
            {
                // While an entry keeps this type, CanReviveEntry never returns true for it.
                case DeathType.CadaverBloom:
                    // Must kill the cadaver first, same as masked.
                    reason = "kill cadaver bloom first";
                    return false;
                case DeathType.Masked:
                    if (!ModConfig.EnableMaskedPlayerRevive)
                    {
                        reason = "masked revive disabled";
                        return false;
                    }

                    if (entry.MaskedEnemy != null)
                    {
                        // With an enemy reference, either the masked enemy being dead or the
                        // source-ready flag is enough. Without one, only the flag counts.
                        if (!MaskedDeathHandler.IsMaskedDead(entry.MaskedEnemy) && !entry.IsSourceReadyForRevive)
                        {
                            reason = "kill masked first";
                            return false;
                        }
                    }
                    else if (!entry.IsSourceReadyForRevive)
                    {
                        reason = "kill masked first";
                        return false;
                    }

                    break;

                case DeathType.ClassicBody:
                    if (!ModConfig.EnableBodyPlayerRevive)
                    {
                        reason = "body revive disabled";
                        return false;
                    }

                    if (checkBodyHeld)
                    {
                        // This reads the live ragdoll state and caches it in IsBodyHeld, which
                        // ReviveState.HasAnyActiveClassicBody reads. When the ragdoll reference is
                        // gone, the last cached value decides.
                        bool heldNow = entry.RagdollBody != null
                            ? entry.RagdollBody.isHeld || entry.RagdollBody.heldByEnemy || entry.RagdollBody.isPocketed
                            : entry.IsBodyHeld;
                        entry.IsBodyHeld = heldNow;
                        if (heldNow)
                        {
                            reason = "body is held";
                            return false;
                        }
                    }

                    // Any one of the three references is enough to count as a source.
                    if (entry.SourceObject == null && entry.RagdollBody == null && entry.DeadBody == null)
                    {
                        reason = "source missing";
                        return false;
                    }

                    break;

                case DeathType.Tomb:
                    if (entry.TombObject == null && entry.DeadBody == null && entry.SourceObject == null)
                    {
                        reason = "source missing";
                        return false;
                    }

                    break;
            }

            // CanConsumeRevive overwrites reason, leaving it empty on success. Because this check
            // comes before the teleport, time and distance checks, a player with no revives left
            // gets this reason even when also too far away.
            if (!ReviveLimits.CanConsumeRevive(entry.PlayerClientId, out reason))
            {
                return false;
            }

            if (!ModConfig.CanReviveTeleportedBodies && entry.HasBeenTeleported)
            {
                reason = "body was teleported";
                return false;
            }

            // A TimeDiedAt of 0 or less means no death time was stamped, so the window does not
            // apply. Example: died at 100, now 160, window 60 gives 60 ≥ 60, which is expired.
            if (!ignoreExpiration && !ModConfig.InfiniteReviveTime && entry.TimeDiedAt > 0)
            {
                if (GetNetworkNow() - entry.TimeDiedAt >= ModConfig.TimeUntilCannotBeRevived)
                {
                    reason = "time expired";
                    return false;
                }
            }

            // Distance is checked only when a reviver is given and the caller asked for it. A
            // supplied raycast distance takes the place of the reviver-to-body position test.
            if (checkClientDistance && reviver != null)
            {
                if (raycastDistance.HasValue)
                {
                    if (!PlayerLookup.IsRaycastDistanceCloseEnough(raycastDistance.Value, entry.DeathType))
                    {
                        reason = "too far from body";
                        return false;
                    }
                }
                else if (!PlayerLookup.IsLocalReviverCloseEnough(reviver, entry.GetCurrentPosition(), entry.DeathType))
                {
                    reason = "too far from body";
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The terminal path has no body, source, teleport or distance checks. The time window is
        /// applied only when an entry exists for the target.
        /// </summary>
        public static bool CanTerminalRevivePlayer(int targetPlayerClientId, PlayerControllerB reviver, out string reason)
        {
            reason = string.Empty;

            if (!ReviveState.Active)
            {
                reason = "mod inactive";
                return false;
            }

            if (!ModConfig.EnableTerminalRevive)
            {
                reason = "terminal revive disabled";
                return false;
            }

            PlayerControllerB target = PlayerLookup.GetPlayerByClientId(targetPlayerClientId);
            if (target == null || !target.isPlayerDead)
            {
                reason = "player alive";
                return false;
            }

            if (reviver != null)
            {
                if (reviver.isPlayerDead)
                {
                    reason = "reviver invalid";
                    return false;
                }

                if ((int)reviver.playerClientId == targetPlayerClientId)
                {
                    reason = "cannot self revive";
                    return false;
                }
            }

            if (ReviveState.TryGetEntry(targetPlayerClientId, out PlayerDeathEntry entry) && entry != null)
            {
                if (!ModConfig.InfiniteReviveTime && entry.TimeDiedAt > 0)
                {
                    if (GetNetworkNow() - entry.TimeDiedAt >= ModConfig.TimeUntilCannotBeRevived)
                    {
                        reason = "time expired";
                        return false;
                    }
                }
            }

            // reason is overwritten by the limit check, and on success it stays empty.
            if (!ReviveLimits.CanConsumeRevive(targetPlayerClientId, out reason))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Quota revive: no body, distance or time-window checks; only the revive limit applies.
        /// </summary>
        public static bool CanQuotaRevivePlayer(int targetPlayerClientId, out string reason)
        {
            reason = string.Empty;

            if (!ReviveState.Active)
            {
                reason = "mod inactive";
                return false;
            }

            if (!ModConfig.EnableQuotaRevive)
            {
                reason = "quota revive disabled";
                return false;
            }

            PlayerControllerB target = PlayerLookup.GetPlayerByClientId(targetPlayerClientId);
            // A disconnected target is refused under the same "player alive" reason as a living
            // one.
            if (target == null || target.disconnectedMidGame || !target.isPlayerDead)
            {
                reason = "player alive";
                return false;
            }

            if (!ReviveLimits.CanConsumeRevive(targetPlayerClientId, out reason))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns infinity when the time limit is off. It returns the full window when there is no
        /// entry or no death stamp. Otherwise it returns the rest of the window clamped at 0: with
        /// a 60 s window, 45 s elapsed gives 15 and 70 s elapsed gives 0.
        /// </summary>
        public static float SecondsLeft(int targetPlayerClientId)
        {
            if (ModConfig.InfiniteReviveTime)
            {
                return float.PositiveInfinity;
            }

            if (!ReviveState.TryGetEntry(targetPlayerClientId, out PlayerDeathEntry entry) || entry.TimeDiedAt <= 0)
            {
                return ModConfig.TimeUntilCannotBeRevived;
            }

            double elapsed = GetNetworkNow() - entry.TimeDiedAt;
            return Mathf.Max(0f, (float)(ModConfig.TimeUntilCannotBeRevived - elapsed));
        }
    }
}
