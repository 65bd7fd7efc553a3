// Stand-in for Netcode's NetworkObject, NetworkBehaviour, NetworkVariable, NetworkObjectReference and
// NetworkTransform. Spawn and despawn raise OnNetworkSpawn / OnNetworkDespawn on the object's
// behaviours; a NetworkVariable raises OnValueChanged when its value changes and a server write reaches
// the clients; a ClientRpc called on the server runs on every client too.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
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
        public bool IsSceneObject { get; internal set; }
        public NetworkManager NetworkManager => NetworkManager.Singleton;

        internal uint GlobalHash
        {
            get => GlobalObjectIdHash;
            set => GlobalObjectIdHash = value;
        }

        /// <summary>
        /// The destroyWithScene argument is ignored in this stub, while Netcode uses it to decide
        /// whether the object is destroyed when its scene unloads.
        /// </summary>
        public void Spawn(bool destroyWithScene = false) => NetworkManager.Singleton.ServerSpawn(this);

        public void Despawn(bool destroy = true) => NetworkManager.Singleton.ServerDespawn(this, destroy);

        /// <summary>Server only: the client that owns this object.</summary>
        public void ChangeOwnership(ulong newOwnerClientId)
        {
            // On a client this stub throws InvalidOperationException, where Netcode throws its
            // NotServerException. An object that is not spawned just takes the new owner here,
            // while Netcode refuses to change ownership of an unspawned object.
            if (!NetworkManager.Singleton.IsServer)
            {
                throw new InvalidOperationException("Only the server can change ownership.");
            }

            OwnerClientId = newOwnerClientId;
            if (IsSpawned)
            {
                NetworkManager.Singleton.SendOwnership(this, null);
            }
        }

        internal void SetOwner(ulong ownerClientId) => OwnerClientId = ownerClientId;

        internal IEnumerable<NetworkBehaviour> Behaviours => GetComponentsInChildren<NetworkBehaviour>(true);

        /// <summary>Every NetworkVariable field of the behaviours, in a fixed order.</summary>
        internal IEnumerable<NetworkVariableBase> Variables =>
            Behaviours.SelectMany(b => b.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(f => typeof(NetworkVariableBase).IsAssignableFrom(f.FieldType))
                .OrderBy(f => f.MetadataToken)
                .Select(f => (NetworkVariableBase)f.GetValue(b)))
                .Where(v => v != null);

        internal void MarkSpawned()
        {
            IsSpawned = true;
            int index = 0;
            foreach (NetworkVariableBase variable in Variables)
            {
                variable.Bind(this, index++);
            }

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

        /// <summary>A spawned object destroyed on the server is despawned for the clients too.</summary>
        private void OnDestroy()
        {
            if (IsSpawned && NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer)
            {
                NetworkManager.Singleton.SendDespawn(NetworkObjectId, true);
            }

            MarkDespawned();
        }
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>(true);
        public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0UL;
        public bool IsServer => NetworkManager != null && NetworkManager.IsServer;
        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;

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
            NetworkManager manager = NetworkManager;
            if (manager != null && manager.IsServer && manager.IsListening && IsSpawned)
            {
                manager.SendRpc(this, methodName, args);
            }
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

    public abstract class NetworkVariableBase
    {
        private NetworkObject _owner;
        private int _index;

        internal void Bind(NetworkObject owner, int index)
        {
            _owner = owner;
            _index = index;
        }

        protected void Replicate()
        {
            if (_owner != null && _owner.IsSpawned)
            {
                NetworkManager.Singleton?.SendVariable(this);
            }
        }

        internal void Write(BinaryWriter w)
        {
            w.Write(_owner.NetworkObjectId);
            w.Write(_index);
            Codec.Write(w, BoxedValue);
        }

        /// <summary>Applies a value the server wrote, found by object id and index.</summary>
        internal static void Receive(BinaryReader r, NetworkSpawnManager spawned, bool notify)
        {
            ulong objectId = r.ReadUInt64();
            int index = r.ReadInt32();
            if (spawned.SpawnedObjects.TryGetValue(objectId, out NetworkObject target))
            {
                target.Variables.ElementAt(index).Apply(r, notify);
            }
        }

        internal static void Receive(BinaryReader r, List<NetworkVariableBase> variables, bool notify)
        {
            r.ReadUInt64();
            variables[r.ReadInt32()].Apply(r, notify);
        }

        protected abstract object BoxedValue { get; }
        protected abstract void Apply(BinaryReader r, bool notify);
    }

    public class NetworkVariable<T> : NetworkVariableBase
    {
        public delegate void OnValueChangedDelegate(T previousValue, T newValue);

        public OnValueChangedDelegate OnValueChanged;
        private T _value;

        /// <summary>
        /// This stub ignores readPerm and writePerm, so nothing stops a client from setting Value.
        /// Netcode enforces the write permission and rejects a write from a peer that lacks it.
        /// </summary>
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

                Set(value, true);
                Replicate();
            }
        }

        protected override object BoxedValue => _value;

        protected override void Apply(BinaryReader r, bool notify) => Set((T)Codec.Read(r, typeof(T)), notify);

        private void Set(T value, bool notify)
        {
            T previous = _value;
            _value = value;
            if (notify)
            {
                OnValueChanged?.Invoke(previous, value);
            }
        }
    }

    public struct NetworkObjectReference
    {
        public ulong NetworkObjectId;

        public NetworkObjectReference(NetworkObject networkObject)
        {
            // A null object gives id 0 in this stub, unlike Netcode, which throws
            // ArgumentNullException for null and also throws when the object is not spawned.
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

    /// <summary>Keeps an object's position and rotation the same on every peer; its owner moves it.</summary>
    public sealed class NetworkTransform : MonoBehaviour
    {
        private Vector3 _sentPosition;
        private Quaternion _sentRotation;

        /// <summary>
        /// In this stub the owner sends its pose whenever it changes, and the class is a plain
        /// MonoBehaviour. Netcode's NetworkTransform is a NetworkBehaviour, and by default only the
        /// server has authority over the pose.
        /// </summary>
        private void Update()
        {
            NetworkObject networkObject = GetComponent<NetworkObject>();
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsListening || networkObject == null || !networkObject.IsSpawned ||
                networkObject.OwnerClientId != manager.LocalClientId)
            {
                return;
            }

            if (transform.position != _sentPosition || !SameRotation(transform.rotation, _sentRotation))
            {
                Accept();
                manager.SendTransform(networkObject, manager.LocalClientId);
            }
        }

        /// <summary>The current pose is the one every peer has.</summary>
        internal void Accept()
        {
            _sentPosition = transform.position;
            _sentRotation = transform.rotation;
        }

        private static bool SameRotation(Quaternion a, Quaternion b) =>
            Math.Abs(a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w) > 0.99999f;
    }
}
