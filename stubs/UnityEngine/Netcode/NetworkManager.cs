// Stand-in for Netcode's NetworkManager, NetworkSpawnManager and CustomMessagingManager: one local peer
// (host or client) in this process; remote peers are client ids driven through NetworkDriver
// (stand-in only, below), and messages to them wait in NetworkDriver.Outbox.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; private set; }

        [NonSerialized] internal readonly List<ulong> m_Clients = new();
        [NonSerialized] bool m_Server, m_Listening;
        [NonSerialized] ulong m_LocalId;
        [NonSerialized] NetworkSpawnManager m_Spawns;
        [NonSerialized] internal CustomMessagingManager m_Messaging;

        public bool IsServer => m_Server;
        public bool IsListening => m_Listening;
        public bool IsConnectedClient => m_Listening;
        public ulong LocalClientId => m_LocalId;
        public IReadOnlyList<ulong> ConnectedClientsIds => m_Clients;
        public NetworkSpawnManager SpawnManager => m_Spawns;
        public CustomMessagingManager CustomMessagingManager => m_Messaging;

        // Each session gets a new SpawnManager and CustomMessagingManager (handlers must be registered again).
        internal bool StartPeer(bool server, ulong localId)
        {
            if (m_Listening)
            {
                Debug.LogWarning("[Netcode] Cannot start while an instance is already running");
                return false;
            }
            m_Server = server;
            m_Listening = true;
            m_LocalId = localId;
            m_Spawns = new NetworkSpawnManager();
            m_Messaging = new CustomMessagingManager(this);
            NetworkDriver.Outbox.Clear();
            m_Clients.Clear();
            if (!server) m_Clients.Add(ServerClientId);
            m_Clients.Add(localId);
            return true;
        }

        // Despawns every spawned object (they are not destroyed) and ends the session.
        public void Shutdown()
        {
            if (!m_Listening) return;
            foreach (var o in m_Spawns.SpawnedObjects.Values.ToList()) o.DespawnInternal();
            m_Messaging.m_Manager = null;
            m_Messaging = null;
            m_Spawns = null;
            m_Server = m_Listening = false;
            m_LocalId = 0;
            m_Clients.Clear();
        }

        internal void Connect(ulong clientId)
        {
            if (!m_Clients.Contains(clientId)) m_Clients.Add(clientId);
        }

        // A leaving client's objects are despawned and destroyed; a client whose host leaves shuts down.
        internal void Disconnect(ulong clientId)
        {
            if (!m_Server && (clientId == ServerClientId || clientId == m_LocalId))
            {
                Shutdown();
                return;
            }
            if (!m_Clients.Remove(clientId)) return;
            foreach (var o in m_Spawns.SpawnedObjects.Values.Where(o => o.OwnerClientId == clientId).ToList())
            {
                o.DespawnInternal();
                Destroy(o.gameObject);
            }
        }

        internal override void OnEnableInternal()
        {
            if (!Singleton) Singleton = this;
            if (transform.parent is null) DontDestroyOnLoad(gameObject);
        }

        internal override void OnDestroyInternal()
        {
            Shutdown();
            if (ReferenceEquals(Singleton, this)) Singleton = null;
            base.OnDestroyInternal();
        }
    }

    public class NetworkSpawnManager
    {
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new();
        internal ulong m_LastId;
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        readonly Dictionary<string, HandleNamedMessageDelegate> m_Handlers = new();
        internal NetworkManager m_Manager; // null once its session has ended: sends are then dropped

        internal CustomMessagingManager(NetworkManager manager) { m_Manager = manager; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => m_Handlers[name] = callback;
        public void UnregisterNamedMessageHandler(string name) => m_Handlers.Remove(name);

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream,
            NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced) => Send(messageName, clientId, messageStream.ToArray());

        public void SendNamedMessage(string messageName, IReadOnlyList<ulong> clientIds, FastBufferWriter messageStream,
            NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            byte[] bytes = messageStream.ToArray();
            foreach (ulong id in clientIds) Send(messageName, id, bytes);
        }

        // To the local id: handled at once, as sent by the local id. To a connected remote id: the outbox.
        void Send(string name, ulong clientId, byte[] bytes)
        {
            var nm = m_Manager;
            if (nm is null) return;
            if (clientId == nm.LocalClientId) Receive(name, clientId, bytes);
            else if (nm.m_Clients.Contains(clientId)) NetworkDriver.Outbox.Add((name, clientId, (byte[])bytes.Clone()));
            else Debug.LogWarning($"[Netcode] Trying to send {name} to client {clientId} which is not in a connected state.");
        }

        internal bool Receive(string name, ulong senderClientId, byte[] bytes)
        {
            if (!m_Handlers.TryGetValue(name, out var handler)) return false;
            using var reader = new FastBufferReader(bytes, Allocator.Temp);
            try { handler(senderClientId, reader); }
            catch (Exception e) { Debug.LogException(e); }
            return true;
        }
    }

    // Stand-in only (not a Netcode type): the remote side of the session, for the example and the tests.
    public static class NetworkDriver
    {
        // Messages the local peer sent to remote ids, oldest first; cleared when a session starts.
        public static readonly List<(string name, ulong to, byte[] bytes)> Outbox = new();

        // Start a session on NetworkManager.Singleton (a "NetworkManager" GameObject is made if there is none).
        public static NetworkManager StartHost() => Start(true, NetworkManager.ServerClientId);
        public static NetworkManager StartClient(ulong localClientId) => Start(false, localClientId);

        static NetworkManager Start(bool server, ulong localId)
        {
            var nm = NetworkManager.Singleton;
            if (!nm) nm = new GameObject("NetworkManager").AddComponent<NetworkManager>();
            nm.StartPeer(server, localId);
            return nm;
        }

        public static void ConnectClient(ulong clientId) => Live().Connect(clientId);
        public static void DisconnectClient(ulong clientId) => Live().Disconnect(clientId);

        // Hands bytes to the handlers of `name` as if `senderClientId` had sent them; false if none is registered.
        public static bool Deliver(string name, ulong senderClientId, byte[] bytes) => Live().m_Messaging.Receive(name, senderClientId, bytes);

        static NetworkManager Live()
        {
            var nm = NetworkManager.Singleton;
            return nm && nm.IsListening ? nm : throw new InvalidOperationException("No network session: call NetworkDriver.StartHost or StartClient first");
        }
    }
}
