/*
 * Records, for one player, which remains (body, masked enemy, tomb and others) represent their
 * latest death, along with timing, teleport and hold flags, and revive counters.
 * GetCurrentPosition finds a location by checking the tracked objects in a fixed order, and
 * ClearDeathFields wipes the death-specific state while keeping the player identity, revive
 * counters and observed max health.
 */
using GameNetcodeStuff;
using UnityEngine;

namespace UltimateRevive;

/// <summary>
/// Server-authoritative entry describing the most recent body/tomb death state for a controlled player client.
/// </summary>
public sealed class PlayerDeathEntry
{
    public int PlayerClientId;
    public PlayerControllerB? Player;
    public DeathType DeathType;
    public GameObject? SourceObject;
    public ulong SourceNetworkObjectId;
    public RagdollGrabbableObject? RagdollBody;
    public DeadBodyInfo? DeadBody;
    public MaskedPlayerEnemy? MaskedEnemy;
    public CadaverBloomAI? CadaverBloom;
    public GameObject? TombObject;
    public bool IsSourceReadyForRevive;
    public bool IsBodyHeld;
    public bool HasBeenTeleported;
    public bool HasBeenObservedDead;
    public double TimeDiedAt;
    public Vector3 LastKnownPosition;
    public bool HasLastKnownPosition;
    public string? BodyNameOrHeaderText;
    /// <summary>
    /// int.MaxValue acts as no limit until a limit is assigned.
    /// </summary>
    public int RemainingRevivesForPlayer = int.MaxValue;
    public int TimesRevivedThisLevel;
    /// <summary>
    /// Starts at 100 until a higher observed maximum is recorded.
    /// </summary>
    public int ObservedMaxHealth = 100;

    /// <summary>
    /// Checks source, ragdoll, masked, tomb and dead body in that order, then the last known
    /// position, then the player; the first one present wins.
    /// </summary>
    public Vector3 GetCurrentPosition()
    {
        if (SourceObject != null && SourceObject.transform != null)
            return SourceObject.transform.position;
        if (RagdollBody != null && RagdollBody.transform != null)
            return RagdollBody.transform.position;
        if (MaskedEnemy != null && MaskedEnemy.transform != null)
            return MaskedEnemy.transform.position;
        if (TombObject != null && TombObject.transform != null)
            return TombObject.transform.position;
        if (DeadBody != null && DeadBody.transform != null)
            return DeadBody.transform.position;
        if (HasLastKnownPosition)
            return LastKnownPosition;
        if (Player != null && Player.transform != null)
            return Player.transform.position;
        // Vector3.zero only when nothing is tracked and no position was ever stored.
        return Vector3.zero;
    }

    /// <summary>
    /// PlayerClientId, Player, RemainingRevivesForPlayer, TimesRevivedThisLevel and
    /// ObservedMaxHealth are left untouched.
    /// </summary>
    public void ClearDeathFields()
    {
        DeathType = DeathType.None;
        SourceObject = null;
        SourceNetworkObjectId = 0;
        RagdollBody = null;
        DeadBody = null;
        MaskedEnemy = null;
        CadaverBloom = null;
        TombObject = null;
        IsSourceReadyForRevive = false;
        IsBodyHeld = false;
        HasBeenTeleported = false;
        HasBeenObservedDead = false;
        TimeDiedAt = 0;
        LastKnownPosition = default;
        HasLastKnownPosition = false;
        BodyNameOrHeaderText = null;
    }
}
