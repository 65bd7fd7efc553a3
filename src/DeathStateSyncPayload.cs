/*
 * Carries one player's death and revive state as a Netcode-serializable struct, so it can be sent
 * in network messages or RPCs. The single NetworkSerialize method both writes and reads, depending
 * on the serializer's mode.
 */
using Unity.Netcode;
using UnityEngine;

namespace UltimateRevive
{
    public struct DeathStateSyncPayload : INetworkSerializable
    {
        public int PlayerClientId;
        public int DeathTypeValue;
        public ulong SourceNetworkObjectId;
        public bool IsSourceReadyForRevive;
        public bool HasBeenTeleported;
        public double DeathServerTime;
        public Vector3 LastKnownPosition;
        public bool HasLastKnownPosition;
        public int TimesRevivedThisLevel;
        public int RemainingRevivesForPlayer;
        public int ObservedMaxHealth;

        /// <summary>
        /// The order of these calls is the wire layout, and reading uses the same sequence. Fields
        /// can only be added, removed or reordered in step on every peer.
        /// </summary>
        public void NetworkSerialize<T>(BufferSerializer<T> serializer)
            where T : IReaderWriter
        {
            serializer.SerializeValue(ref PlayerClientId);
            serializer.SerializeValue(ref DeathTypeValue);
            serializer.SerializeValue(ref SourceNetworkObjectId);
            serializer.SerializeValue(ref IsSourceReadyForRevive);
            serializer.SerializeValue(ref HasBeenTeleported);
            serializer.SerializeValue(ref DeathServerTime);
            serializer.SerializeValue(ref LastKnownPosition);
            serializer.SerializeValue(ref HasLastKnownPosition);
            serializer.SerializeValue(ref TimesRevivedThisLevel);
            serializer.SerializeValue(ref RemainingRevivesForPlayer);
            serializer.SerializeValue(ref ObservedMaxHealth);
        }
    }
}
