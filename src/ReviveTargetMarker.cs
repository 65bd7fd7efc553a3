/*
 * Component marking a game object as the revive source for one player, with its death type,
 * network id and readiness. Attach reuses or adds the marker and overwrites every field.
 */
using GameNetcodeStuff;
using UnityEngine;

namespace UltimateRevive;

public sealed class ReviveTargetMarker : MonoBehaviour
{
    /// <summary>
    /// The default of -1 means no target; IsConvertedMasked accepts only values of 0 or more.
    /// </summary>
    public int TargetPlayerClientId = -1;
    public PlayerControllerB TargetPlayer;
    public DeathType DeathType;
    public ulong SourceNetworkObjectId;
    public bool IsReadyForRevive;

    public static ReviveTargetMarker Attach(
        GameObject targetObject,
        int playerClientId,
        PlayerControllerB player,
        DeathType deathType,
        ulong networkObjectId,
        bool isReadyForRevive)
    {
        if (targetObject == null) return null;

        ReviveTargetMarker marker = targetObject.GetComponent<ReviveTargetMarker>();
        if (marker == null)
            marker = targetObject.AddComponent<ReviveTargetMarker>();

        marker.TargetPlayerClientId = playerClientId;
        marker.TargetPlayer = player;
        marker.DeathType = deathType;
        marker.SourceNetworkObjectId = networkObjectId;
        marker.IsReadyForRevive = isReadyForRevive;

        return marker;
    }
}
