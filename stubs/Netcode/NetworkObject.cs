// Stand-in for Netcode's NetworkObject, NetworkBehaviour, NetworkVariable and NetworkObjectReference.
// Spawn and despawn raise OnNetworkSpawn / OnNetworkDespawn on the object's behaviours; a
// NetworkVariable raises OnValueChanged when its value changes.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public sealed class NetworkObject : MonoBehaviour
    {
        /// <summary>Set by the prefab's author (the plug-in writes it by reflection); copied to instances.</summary>
        [SerializeField]
        private uint GlobalObjectIdHash;

        public ulong NetworkObjectId { get; internal set; }
        public bool IsSpawned { get; private set; }
        public ulong OwnerClientId { get; private set; }
        public NetworkManager NetworkManager => NetworkManager.Singleton;

        internal uint GlobalHash
        {
            get => GlobalObjectIdHash;
            set => GlobalObjectIdHash = value;
        }

        public void Spawn(bool destroyWithScene = false) => NetworkManager.Singleton.ServerSpawn(this);

        public void Despawn(bool destroy = true) => NetworkManager.Singleton.ServerDespawn(this, destroy);

        /// <summary>Server only: the client that owns this object.</summary>
        public void ChangeOwnership(ulong newOwnerClientId)
        {
            if (!NetworkManager.Singleton.IsServer)
            {
                throw new InvalidOperationException("Only the server can change ownership.");
            }

            OwnerClientId = newOwnerClientId;
        }

        internal IEnumerable<NetworkBehaviour> Behaviours => GetComponentsInChildren<NetworkBehaviour>(true);

        internal void MarkSpawned()
        {
            IsSpawned = true;
            foreach (NetworkBehaviour behaviour in Behaviours)
            {
                behaviour.OnNetworkSpawn();
            }
        }

        internal void MarkDespawned()
        {
            if (!IsSpawned)
            {
                return;
            }

            IsSpawned = false;
            NetworkManager.Singleton?.Forget(this);
            foreach (NetworkBehaviour behaviour in Behaviours)
            {
                behaviour.OnNetworkDespawn();
            }
        }

        private void OnDestroy() => MarkDespawned();
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>(true);
        public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0UL;
        public bool IsServer => NetworkManager != null && NetworkManager.IsServer;
        public bool IsClient => NetworkManager != null && NetworkManager.IsClient;
        public bool IsHost => NetworkManager != null && NetworkManager.IsHost;
        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
        public ulong OwnerClientId => NetworkObject != null ? NetworkObject.OwnerClientId : 0UL;
        public bool IsOwner => NetworkManager != null && OwnerClientId == NetworkManager.LocalClientId;

        public virtual void OnNetworkSpawn()
        {
        }

        public virtual void OnNetworkDespawn()
        {
        }

        /// <summary>
        /// Called first thing by a ClientRpc method of the game: on the server it sends the method's
        /// name and arguments to the clients, where the same method then runs.
        /// </summary>
        protected void SendClientRpc(string methodName, params object[] args)
        {
        }
    }

    public enum NetworkVariableReadPermission
    {
        Everyone,
        Owner
    }

    public enum NetworkVariableWritePermission
    {
        Server,
        Owner
    }

    public class NetworkVariable<T>
    {
        public delegate void OnValueChangedDelegate(T previousValue, T newValue);

        public OnValueChangedDelegate OnValueChanged;
        private T _value;

        public NetworkVariable(T value = default,
            NetworkVariableReadPermission readPerm = NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission writePerm = NetworkVariableWritePermission.Server)
        {
            _value = value;
        }

        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value))
                {
                    return;
                }

                T previous = _value;
                _value = value;
                OnValueChanged?.Invoke(previous, value);
            }
        }
    }

    public struct NetworkObjectReference
    {
        public ulong NetworkObjectId;

        public NetworkObjectReference(NetworkObject networkObject)
        {
            NetworkObjectId = networkObject != null ? networkObject.NetworkObjectId : 0UL;
        }

        public static implicit operator NetworkObjectReference(NetworkObject networkObject) => new NetworkObjectReference(networkObject);

        public bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null)
        {
            networkObject = null;
            NetworkManager manager = networkManager ?? NetworkManager.Singleton;
            return manager?.SpawnManager != null &&
                   manager.SpawnManager.SpawnedObjects.TryGetValue(NetworkObjectId, out networkObject) &&
                   networkObject != null;
        }
    }
}
