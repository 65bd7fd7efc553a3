// Stand-in for Netcode's NetworkManager, its config and prefab list, spawn manager, server time and
// custom named messages. Only the server spawns; scene objects are spawned in creation order when the
// network starts, so every peer that built the same world gives them the same ids. Named messages are
// dispatched on the main thread in the frame loop, in arrival order.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    public struct NetworkTime
    {
        public NetworkTime(double time)
        {
            Time = time;
        }

        public double Time { get; }
    }

    public sealed class NetworkPrefab
    {
        public GameObject Prefab;
    }

    public sealed class NetworkPrefabs
    {
        internal readonly List<NetworkPrefab> List = new List<NetworkPrefab>();
        public IReadOnlyList<NetworkPrefab> Prefabs => List;
    }

    public sealed class NetworkConfig
    {
        public NetworkPrefabs Prefabs = new NetworkPrefabs();
    }

    public sealed class NetworkSpawnManager
    {
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        private readonly List<ulong> _connectedClientsIds = new List<ulong>();
        private readonly Queue<Action> _inbox = new Queue<Action>();
        private ulong _nextObjectId = 1;

        public static NetworkManager Singleton { get; private set; }

        public NetworkConfig NetworkConfig = new NetworkConfig();

        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsHost => IsServer && IsClient;
        public bool IsListening { get; private set; }
        public ulong LocalClientId { get; private set; }
        public IReadOnlyList<ulong> ConnectedClientsIds => _connectedClientsIds;
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public NetworkSpawnManager SpawnManager { get; private set; }

        /// <summary>The host's clock, in seconds.</summary>
        public NetworkTime ServerTime => new NetworkTime(IsListening ? UnityEngine.Time.realtimeSinceStartup : 0d);

        public event Action<ulong> OnClientConnectedCallback;

        private void Awake()
        {
            Singleton = this;
            Engine.BeforeUpdate += DispatchInbox;
        }

        private void OnDestroy()
        {
            Engine.BeforeUpdate -= DispatchInbox;
            if (Singleton == this)
            {
                Singleton = null;
            }
        }

        public void AddNetworkPrefab(GameObject prefab)
        {
            NetworkObject networkObject = prefab != null ? prefab.GetComponent<NetworkObject>() : null;
            if (networkObject == null)
            {
                throw new Exception($"Prefab {prefab?.name} has no NetworkObject.");
            }

            if (NetworkConfig.Prefabs.List.Any(p => p.Prefab == prefab))
            {
                return;
            }

            // The editor gives each prefab a hash; here a prefab without one takes its name's.
            if (networkObject.GlobalHash == 0)
            {
                networkObject.GlobalHash = NameHash(prefab.name);
            }

            NetworkConfig.Prefabs.List.Add(new NetworkPrefab { Prefab = prefab });
        }

        public bool StartHost()
        {
            IsServer = true;
            IsClient = true;
            Begin(ServerClientId);
            OnClientConnectedCallback?.Invoke(ServerClientId);
            return true;
        }

        public bool StartServer()
        {
            IsServer = true;
            Begin(ServerClientId);
            return true;
        }

        public bool StartClient()
        {
            IsClient = true;
            return false;
        }

        private void Begin(ulong localClientId)
        {
            LocalClientId = localClientId;
            _connectedClientsIds.Clear();
            _connectedClientsIds.Add(ServerClientId);
            CustomMessagingManager = new CustomMessagingManager(this);
            SpawnManager = new NetworkSpawnManager();
            IsListening = true;
            SpawnSceneObjects();
        }

        public void Shutdown()
        {
            foreach (NetworkObject spawned in SpawnManager?.SpawnedObjects.Values.ToArray() ?? Array.Empty<NetworkObject>())
            {
                spawned.MarkDespawned();
            }

            IsListening = false;
            IsServer = false;
            IsClient = false;
            _connectedClientsIds.Clear();
        }

        /// <summary>Active scene objects, in the order they were built, take the first ids.</summary>
        private void SpawnSceneObjects()
        {
            foreach (NetworkObject networkObject in FindObjectsOfType<NetworkObject>())
            {
                if (!networkObject.IsSpawned)
                {
                    SpawnLocally(networkObject, _nextObjectId++);
                }
            }
        }

        internal void ServerSpawn(NetworkObject networkObject)
        {
            if (!IsServer)
            {
                throw new InvalidOperationException("Only the server can spawn network objects.");
            }

            SpawnLocally(networkObject, _nextObjectId++);
        }

        internal void SpawnLocally(NetworkObject networkObject, ulong id)
        {
            networkObject.NetworkObjectId = id;
            SpawnManager.SpawnedObjects[id] = networkObject;
            networkObject.MarkSpawned();
        }

        internal void ServerDespawn(NetworkObject networkObject, bool destroy)
        {
            if (!IsServer)
            {
                throw new InvalidOperationException("Only the server can despawn network objects.");
            }

            networkObject.MarkDespawned();
            if (destroy)
            {
                Destroy(networkObject.gameObject);
            }
        }

        internal void Forget(NetworkObject networkObject) => SpawnManager?.SpawnedObjects.Remove(networkObject.NetworkObjectId);

        private static uint NameHash(string text)
        {
            uint hash = 2166136261;
            foreach (char c in text)
            {
                hash = (hash ^ c) * 16777619;
            }

            return hash;
        }

        internal GameObject FindPrefab(uint hash) =>
            NetworkConfig.Prefabs.List.Select(p => p.Prefab).FirstOrDefault(p => p != null && p.GetComponent<NetworkObject>()?.GlobalHash == hash);

        /// <summary>Queues work for the main thread's next frame.</summary>
        internal void Post(Action action)
        {
            lock (_inbox)
            {
                _inbox.Enqueue(action);
            }
        }

        private void DispatchInbox()
        {
            while (true)
            {
                Action next;
                lock (_inbox)
                {
                    if (_inbox.Count == 0)
                    {
                        return;
                    }

                    next = _inbox.Dequeue();
                }

                try
                {
                    next();
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogException(e);
                }
            }
        }

        internal void SendNamed(string name, ulong target, byte[] payload)
        {
            if (target == LocalClientId)
            {
                ulong sender = LocalClientId;
                Post(() => CustomMessagingManager?.Receive(name, sender, payload));
            }
        }
    }

    public sealed class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly NetworkManager _manager;
        private readonly Dictionary<string, HandleNamedMessageDelegate> _handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager manager)
        {
            _manager = manager;
        }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => _handlers[name] = callback;

        public void UnregisterNamedMessageHandler(string name) => _handlers.Remove(name);

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced) =>
            _manager.SendNamed(messageName, clientId, messageStream.ToArray());

        public void SendNamedMessage(string messageName, IReadOnlyList<ulong> clientIds, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            byte[] payload = messageStream.ToArray();
            foreach (ulong clientId in clientIds)
            {
                _manager.SendNamed(messageName, clientId, payload);
            }
        }

        /// <summary>A message with no handler is dropped.</summary>
        internal void Receive(string name, ulong sender, byte[] payload)
        {
            if (_handlers.TryGetValue(name, out HandleNamedMessageDelegate handler))
            {
                handler(sender, new FastBufferReader(payload, Allocator.Temp));
            }
        }
    }
}
