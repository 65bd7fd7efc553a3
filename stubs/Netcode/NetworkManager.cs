// Stand-in for Netcode's NetworkManager, its config and prefab list, spawn manager, server time and
// custom named messages, carried between processes over loopback TCP at the Port setting. The host
// gives clients ids 1, 2, ... in order. Only the server spawns; scene objects are spawned in creation
// order when the network starts, so every peer that built the same world gives them the same ids.
// What arrives is dispatched on the main thread in the frame loop, in arrival order.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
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
        private readonly Dictionary<ulong, Connection> _connections = new Dictionary<ulong, Connection>();
        private readonly Queue<Action> _inbox = new Queue<Action>();
        private TcpListener _listener;
        private ulong _nextObjectId = 1;
        private ulong _nextClientId = 1;
        private double _serverClockOffset;

        public static NetworkManager Singleton { get; private set; }

        public NetworkConfig NetworkConfig = new NetworkConfig();

        /// <summary>The loopback TCP port the host listens on and clients connect to (the transport's setting).</summary>
        public int Port = 7777;

        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsHost => IsServer && IsClient;
        public bool IsListening { get; private set; }
        public ulong LocalClientId { get; private set; }
        public IReadOnlyList<ulong> ConnectedClientsIds => _connectedClientsIds;
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public NetworkSpawnManager SpawnManager { get; private set; }

        /// <summary>The host's clock, in seconds, on every peer.</summary>
        public NetworkTime ServerTime => new NetworkTime(IsListening ? LocalClock + _serverClockOffset : 0d);

        private static double LocalClock => UnityEngine.Time.realtimeSinceStartup;

        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;

        private void Awake()
        {
            Singleton = this;
            Engine.BeforeUpdate += DispatchInbox;
        }

        private void OnApplicationQuit() => Shutdown();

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

        private static uint NameHash(string text)
        {
            uint hash = 2166136261;
            foreach (char c in text)
            {
                hash = (hash ^ c) * 16777619;
            }

            return hash;
        }

        // The three start methods stay free of exception handling: the plug-in patches them.
        public bool StartHost()
        {
            IsServer = true;
            IsClient = true;
            return StartServing();
        }

        public bool StartServer()
        {
            IsServer = true;
            return StartServing();
        }

        /// <summary>
        /// In Netcode, StartClient returns at once and the connection completes over later frames.
        /// Here the call blocks until the host's welcome arrives, fires OnClientConnectedCallback
        /// before returning, and returns false when no host answers.
        /// </summary>
        public bool StartClient()
        {
            IsClient = true;
            return JoinHost();
        }

        private bool StartServing()
        {
            try
            {
                _listener = new TcpListener(IPAddress.Loopback, Port);
                _listener.Start();
            }
            catch (SocketException e)
            {
                UnityEngine.Debug.LogError($"[Netcode] Cannot listen on 127.0.0.1:{Port}: {e.Message}");
                IsServer = false;
                IsClient = false;
                return false;
            }

            Begin(ServerClientId);
            new Thread(AcceptClients) { IsBackground = true, Name = "Netcode accept" }.Start();
            if (IsClient)
            {
                OnClientConnectedCallback?.Invoke(ServerClientId);
            }

            return true;
        }

        /// <summary>Connects to the host and waits for its welcome (the client id and the host's clock).</summary>
        private bool JoinHost()
        {
            try
            {
                TcpClient client = new TcpClient();
                client.Connect(IPAddress.Loopback, Port);
                Connection server = new Connection(client, ServerClientId);
                using BinaryReader welcome = new BinaryReader(new MemoryStream(server.Read() ?? throw new IOException("The host closed the connection.")));
                welcome.ReadByte();
                ulong localClientId = welcome.ReadUInt64();
                // The clock offset is set once, from the welcome, with no allowance for latency
                // and no later resync. Netcode keeps adjusting a client's estimate of server time.
                _serverClockOffset = welcome.ReadDouble() - LocalClock;
                _connections[ServerClientId] = server;
                Begin(localClientId);
                _connectedClientsIds.Add(localClientId);
                server.StartReading(OnFrame, OnClosed);
            }
            catch (Exception e) when (e is SocketException || e is IOException)
            {
                UnityEngine.Debug.LogError($"[Netcode] Cannot connect to 127.0.0.1:{Port}: {e.Message}");
                IsClient = false;
                return false;
            }

            OnClientConnectedCallback?.Invoke(LocalClientId);
            return true;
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

        /// <summary>Leaves the session: every connection closes and this machine hears of its own disconnect.</summary>
        public void Shutdown()
        {
            if (!IsListening)
            {
                return;
            }

            _listener?.Stop();
            foreach (Connection connection in _connections.Values.ToArray())
            {
                connection.Close();
            }

            _connections.Clear();
            EndSession();
        }

        private void EndSession()
        {
            ulong localClientId = LocalClientId;
            foreach (NetworkObject spawned in SpawnManager.SpawnedObjects.Values.ToArray())
            {
                spawned.MarkDespawned();
                if (!IsServer && !spawned.IsSceneObject)
                {
                    Destroy(spawned.gameObject);
                }
            }

            IsListening = false;
            IsServer = false;
            IsClient = false;
            _connectedClientsIds.Clear();
            OnClientDisconnectCallback?.Invoke(localClientId);
        }

        private void AcceptClients()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = _listener.AcceptTcpClient();
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    return;
                }

                Post(() => OnClientAccepted(client));
            }
        }

        private void OnClientAccepted(TcpClient client)
        {
            if (!IsListening)
            {
                client.Close();
                return;
            }

            Connection connection = new Connection(client, _nextClientId++);
            _connections[connection.ClientId] = connection;
            connection.Send(Codec.Build(MessageType.Welcome, w =>
            {
                w.Write(connection.ClientId);
                w.Write(ServerTime.Time);
            }));
            foreach (NetworkObject spawned in SpawnManager.SpawnedObjects.Values.ToArray())
            {
                if (!spawned.IsSceneObject)
                {
                    connection.Send(SpawnMessage(spawned));
                }
                else if (spawned.OwnerClientId != ServerClientId)
                {
                    SendOwnership(spawned, connection);
                }
            }

            _connectedClientsIds.Add(connection.ClientId);
            connection.StartReading(OnFrame, OnClosed);
            OnClientConnectedCallback?.Invoke(connection.ClientId);
        }

        private void OnFrame(Connection from, byte[] frame) => Post(() => Receive(from, frame));

        private void OnClosed(Connection connection) => Post(() =>
        {
            if (!_connections.Remove(connection.ClientId) || !IsListening)
            {
                return;
            }

            if (IsServer)
            {
                _connectedClientsIds.Remove(connection.ClientId);
                OnClientDisconnectCallback?.Invoke(connection.ClientId);
            }
            else
            {
                EndSession();
            }
        });

        /// <summary>Active scene objects, in the order they were built, take the first ids.</summary>
        private void SpawnSceneObjects()
        {
            foreach (NetworkObject networkObject in FindObjectsOfType<NetworkObject>())
            {
                if (!networkObject.IsSpawned)
                {
                    networkObject.IsSceneObject = true;
                    SpawnLocally(networkObject, _nextObjectId++);
                }
            }
        }

        internal void ServerSpawn(NetworkObject networkObject)
        {
            if (!IsServer)
            {
                // Netcode throws NotServerException here rather than InvalidOperationException, so
                // code that catches that type will not catch this error.
                throw new InvalidOperationException("Only the server can spawn network objects.");
            }

            SpawnLocally(networkObject, _nextObjectId++);
            SendToClients(SpawnMessage(networkObject));
        }

        internal void SpawnLocally(NetworkObject networkObject, ulong id)
        {
            networkObject.NetworkObjectId = id;
            SpawnManager.SpawnedObjects[id] = networkObject;
            networkObject.MarkSpawned();
        }

        private static byte[] SpawnMessage(NetworkObject spawned) => Codec.Build(MessageType.Spawn, w =>
        {
            w.Write(spawned.GlobalHash);
            w.Write(spawned.NetworkObjectId);
            w.Write(spawned.OwnerClientId);
            Codec.Write(w, spawned.transform.position);
            Codec.Write(w, spawned.transform.rotation);
            NetworkVariableBase[] variables = spawned.Variables.ToArray();
            w.Write(variables.Length);
            foreach (NetworkVariableBase variable in variables)
            {
                variable.Write(w);
            }
        });

        internal void ServerDespawn(NetworkObject networkObject, bool destroy)
        {
            if (!IsServer)
            {
                throw new InvalidOperationException("Only the server can despawn network objects.");
            }

            SendDespawn(networkObject.NetworkObjectId, destroy);
            networkObject.MarkDespawned();
            if (destroy)
            {
                Destroy(networkObject.gameObject);
            }
        }

        /// <summary>Tells one client (or all) who owns the object.</summary>
        internal void SendOwnership(NetworkObject networkObject, Connection only)
        {
            byte[] message = Codec.Build(MessageType.Ownership, w =>
            {
                w.Write(networkObject.NetworkObjectId);
                w.Write(networkObject.OwnerClientId);
            });
            if (only != null)
            {
                only.Send(message);
            }
            else
            {
                SendToClients(message);
            }
        }

        internal void SendDespawn(ulong id, bool destroy) => SendToClients(Codec.Build(MessageType.Despawn, w =>
        {
            w.Write(id);
            w.Write(destroy);
        }));

        internal void Forget(NetworkObject networkObject) => SpawnManager?.SpawnedObjects.Remove(networkObject.NetworkObjectId);

        internal GameObject FindPrefab(uint hash) =>
            NetworkConfig.Prefabs.List.Select(p => p.Prefab).FirstOrDefault(p => p != null && p.GetComponent<NetworkObject>()?.GlobalHash == hash);

        internal void SendVariable(NetworkVariableBase variable)
        {
            if (!IsServer || !IsListening)
            {
                return;
            }

            SendToClients(Codec.Build(MessageType.Variable, variable.Write));
        }

        internal void SendRpc(NetworkBehaviour behaviour, string methodName, object[] args) =>
            SendToClients(Codec.Build(MessageType.Rpc, w =>
            {
                w.Write(behaviour.NetworkObjectId);
                w.Write(Array.IndexOf(behaviour.NetworkObject.Behaviours.ToArray(), behaviour));
                w.Write(methodName);
                w.Write(args.Length);
                foreach (object arg in args)
                {
                    Codec.Write(w, arg);
                }
            }));

        /// <summary>The owner's copy moved: the server tells the clients, a client tells the server.</summary>
        internal void SendTransform(NetworkObject networkObject, ulong except)
        {
            byte[] message = Codec.Build(MessageType.Transform, w =>
            {
                w.Write(networkObject.NetworkObjectId);
                Codec.Write(w, networkObject.transform.position);
                Codec.Write(w, networkObject.transform.rotation);
            });
            foreach (Connection connection in _connections.Values.ToArray())
            {
                if (connection.ClientId != except)
                {
                    connection.Send(message);
                }
            }
        }

        private void SendToClients(byte[] message)
        {
            if (!IsServer)
            {
                return;
            }

            foreach (Connection connection in _connections.Values.ToArray())
            {
                connection.Send(message);
            }
        }

        internal void SendNamed(string name, ulong target, byte[] payload)
        {
            if (!IsListening)
            {
                return;
            }

            if (target == LocalClientId)
            {
                ulong sender = LocalClientId;
                Post(() => CustomMessagingManager?.Receive(name, sender, payload));
                return;
            }

            // Clients talk to the server only.
            if (_connections.TryGetValue(IsServer ? target : ServerClientId, out Connection connection))
            {
                connection.Send(Codec.Build(MessageType.Named, w =>
                {
                    w.Write(name);
                    w.Write(payload.Length);
                    w.Write(payload);
                }));
            }
        }

        private void Receive(Connection from, byte[] frame)
        {
            if (!IsListening)
            {
                return;
            }

            using BinaryReader r = new BinaryReader(new MemoryStream(frame));
            MessageType type = (MessageType)r.ReadByte();
            ulong sender = IsServer ? from.ClientId : ServerClientId;
            switch (type)
            {
                case MessageType.Named:
                {
                    string name = r.ReadString();
                    byte[] payload = r.ReadBytes(r.ReadInt32());
                    CustomMessagingManager.Receive(name, sender, payload);
                    break;
                }
                case MessageType.Spawn when !IsServer:
                    ReceiveSpawn(r);
                    break;
                case MessageType.Despawn when !IsServer:
                    if (SpawnManager.SpawnedObjects.TryGetValue(r.ReadUInt64(), out NetworkObject despawned))
                    {
                        despawned.MarkDespawned();
                        if (r.ReadBoolean())
                        {
                            Destroy(despawned.gameObject);
                        }
                    }

                    break;
                case MessageType.Variable when !IsServer:
                    NetworkVariableBase.Receive(r, SpawnManager, true);
                    break;
                case MessageType.Rpc when !IsServer:
                    ReceiveRpc(r);
                    break;
                case MessageType.Ownership when !IsServer:
                    if (SpawnManager.SpawnedObjects.TryGetValue(r.ReadUInt64(), out NetworkObject owned))
                    {
                        owned.SetOwner(r.ReadUInt64());
                    }

                    break;
                case MessageType.Transform:
                    if (SpawnManager.SpawnedObjects.TryGetValue(r.ReadUInt64(), out NetworkObject moved))
                    {
                        moved.transform.position = (Vector3)Codec.Read(r, typeof(Vector3));
                        moved.transform.rotation = (Quaternion)Codec.Read(r, typeof(Quaternion));
                        moved.GetComponent<NetworkTransform>()?.Accept();
                        if (IsServer)
                        {
                            SendTransform(moved, from.ClientId);
                        }
                    }

                    break;
            }
        }

        private void ReceiveSpawn(BinaryReader r)
        {
            uint hash = r.ReadUInt32();
            ulong id = r.ReadUInt64();
            ulong owner = r.ReadUInt64();
            Vector3 position = (Vector3)Codec.Read(r, typeof(Vector3));
            Quaternion rotation = (Quaternion)Codec.Read(r, typeof(Quaternion));
            GameObject prefab = FindPrefab(hash);
            if (prefab == null)
            {
                UnityEngine.Debug.LogError($"[Netcode] No network prefab with hash 0x{hash:X8} to spawn object {id}.");
                return;
            }

            NetworkObject instance = Instantiate(prefab, position, rotation).GetComponent<NetworkObject>();
            instance.SetOwner(owner);
            instance.NetworkObjectId = id;
            int count = r.ReadInt32();
            List<NetworkVariableBase> variables = instance.Variables.ToList();
            for (int i = 0; i < count; i++)
            {
                NetworkVariableBase.Receive(r, variables, false);
            }

            SpawnLocally(instance, id);
        }

        private void ReceiveRpc(BinaryReader r)
        {
            if (!SpawnManager.SpawnedObjects.TryGetValue(r.ReadUInt64(), out NetworkObject target))
            {
                return;
            }

            NetworkBehaviour behaviour = target.Behaviours.ElementAtOrDefault(r.ReadInt32());
            string methodName = r.ReadString();
            int count = r.ReadInt32();
            MethodInfo method = behaviour?.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(m => m.Name == methodName && m.GetParameters().Length == count);
            if (method == null)
            {
                return;
            }

            object[] args = method.GetParameters().Select(p => Codec.Read(r, p.ParameterType)).ToArray();
            try
            {
                method.Invoke(behaviour, args);
            }
            catch (TargetInvocationException e)
            {
                UnityEngine.Debug.LogException(e.InnerException ?? e);
            }
        }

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

        /// <summary>
        /// The delivery mode is ignored in both overloads. Every named message goes over the
        /// ordered TCP stream, so even Unreliable ones arrive, and in order. Netcode's transport
        /// may lose or reorder unreliable messages.
        /// </summary>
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
