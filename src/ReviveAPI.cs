using BepInEx;
using GameNetcodeStuff;
using UnityEngine;

namespace UltimateRevive;

/// <summary>
/// Public facade for other mods to query and revive dead players tracked by UltimateRevive.
/// </summary>
public static class ReviveAPI
{
    /// <summary>
    /// Attempts to get information about a dead player tracked by UltimateRevive.
    /// </summary>
    /// <param name="player">The player to check.</param>
    /// <param name="info">The dead player information (if available).</param>
    /// <returns>True if the player is dead and tracked by UltimateRevive; False otherwise.</returns>
    public static bool TryGetDeadPlayerInfo(PlayerControllerB player, out DeadPlayerReviveInfo info)
    {
        if (player == null)
        {
            info = default;
            return false;
        }

        // playerClientId is a ulong; casting to int lets this use the id overload, which does the
        // real lookup.
        return TryGetDeadPlayerInfo((int)player.playerClientId, out info);
    }

    /// <summary>
    /// Attempts to get information about a dead player by their player client ID.
    /// </summary>
    /// <param name="playerClientId">The player client ID to check.</param>
    /// <param name="info">The dead player information (if available).</param>
    /// <returns>True if the player is dead and tracked by UltimateRevive; False otherwise.</returns>
    public static bool TryGetDeadPlayerInfo(int playerClientId, out DeadPlayerReviveInfo info)
    {
        info = default;

        var targetPlayer = PlayerLookup.GetPlayerByClientId(playerClientId);
        // An entry can outlive a revive, so the live player's dead flag is checked first and a
        // revived player is not reported.
        if (targetPlayer == null || !targetPlayer.isPlayerDead)
            return false;

        // DeathType.None is what ClearDeathFields leaves behind, so such an entry counts as
        // untracked.
        if (!ReviveState.TryGetEntry(playerClientId, out var entry) || entry.DeathType == DeathType.None)
            return false;

        // This is checked with no reviver and no object check, so CanRevive reflects the general
        // rules, not whether some specific player could revive right now.
        var canRevive = ReviveRules.CanReviveEntry(
            entry,
            reviver: null,
            checkClientDistance: false,
            reason: out var blockedReason,
            raycastDistance: null,
            checkBodyHeld: true,
            ignoreExpiration: false);

        // Only classic bodies can be held; the ragdoll check also catches a body carried by a
        // player or an enemy when the entry flag is not set.
        var isBodyHeld = entry.DeathType == DeathType.ClassicBody &&
                          (entry.IsBodyHeld ||
                           (entry.RagdollBody != null && (entry.RagdollBody.isHeld || entry.RagdollBody.heldByEnemy)));

        info = new DeadPlayerReviveInfo
        {
            PlayerClientId = playerClientId,
            Player = targetPlayer,
            DeathType = entry.DeathType,
            SourceObject = entry.SourceObject ?? entry.TombObject ?? entry.DeadBody?.gameObject,
            SourceNetworkObjectId = entry.SourceNetworkObjectId,
            Position = entry.GetCurrentPosition(),
            BodyNameOrHeaderText = entry.BodyNameOrHeaderText ?? targetPlayer.playerUsername,
            CanRevive = canRevive,
            BlockedReason = canRevive ? string.Empty : (blockedReason ?? string.Empty),
            IsBodyHeld = isBodyHeld,
            HasBeenTeleported = entry.HasBeenTeleported,
            SecondsLeft = ReviveRules.SecondsLeft(playerClientId),
            ReviveHoldTime = ModConfig.ReviveTime,
            RemainingRevives = ReviveLimits.GetRemainingForTarget(playerClientId)
        };

        return true;
    }

    /// <summary>
    /// Attempts to revive a dead player by their player controller.
    /// </summary>
    /// <param name="target">The dead player to revive.</param>
    /// <param name="reviver">The player performing the revival (for limit checks).</param>
    /// <returns>True if the revival was attempted; False if blocked by revival rules.</returns>
    public static bool TryRevive(PlayerControllerB target, PlayerControllerB? reviver = null)
    {
        if (target == null)
            return false;

        return TryRevive((int)target.playerClientId, reviver);
    }

    /// <summary>
    /// Attempts to revive a dead player by their player client ID.
    /// </summary>
    /// <param name="targetPlayerClientId">The player client ID of the dead player to revive.</param>
    /// <param name="reviver">The player performing the revival (for limit checks).</param>
    /// <returns>True if the revival was attempted; False if blocked by revival rules.</returns>
    public static bool TryRevive(int targetPlayerClientId, PlayerControllerB? reviver = null)
    {
        // checkClientDistance is false, so callers can revive without anyone standing at the body or tomb.
        var canRevive = ReviveRules.CanRevivePlayer(
            targetPlayerClientId,
            reviver,
            checkClientDistance: false,
            reason: out _,
            checkBodyHeld: true,
            ignoreExpiration: false);

        if (!canRevive)
            return false;

        // A true result only means the request was sent; the revive itself happens later through
        // the network manager.
        ReviveNetworkManager.RequestRevive(targetPlayerClientId, reviver);
        return true;
    }
}
