/*
 * Value-type record of one dead player's revive status; assigning or returning it copies every
 * field, though Player and SourceObject still refer to the same scene objects.
 */
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace UltimateRevive
{
    // Snapshot data returned by the cross-mod ReviveAPI for UI / integrations.
    public struct DeadPlayerReviveInfo
    {
        public int PlayerClientId;
        public PlayerControllerB Player;
        public DeathType DeathType;
        public GameObject SourceObject;
        public ulong SourceNetworkObjectId;
        public Vector3 Position;
        public string BodyNameOrHeaderText;
        public bool CanRevive;
        public string BlockedReason;
        public bool IsBodyHeld;
        public bool HasBeenTeleported;
        public float SecondsLeft;
        public float ReviveHoldTime;
        public int RemainingRevives;
    }
}
