// Stand-in for Netcode's NetworkObject / NetworkBehaviour and the Rpc attributes: spawning is local
// bookkeeping (id, owner, SpawnManager.SpawnedObjects) that calls OnNetworkSpawn / OnNetworkDespawn;
// Rpc methods are plain methods that run locally.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public sealed class NetworkObject : MonoBehaviour
    {
        [NonSerialized] ulong m_Id, m_Owner;
        [NonSerialized] bool m_Spawned, m_Player;

        public ulong NetworkObjectId => m_Id;
        public ulong OwnerClientId => m_Owner;
        public bool IsSpawned => m_Spawned;
        public bool IsPlayerObject => m_Player;
        public NetworkManager NetworkManager => NetworkManager.Singleton;
        // Ownership counts once spawned: the owner is then compared with the local client id.
        public bool IsOwner => m_Spawned && NetworkManager.Singleton is { } nm && nm && m_Owner == nm.LocalClientId;
        public bool IsLocalPlayer => m_Player && IsOwner;

        // destroyWithScene is accepted and not modelled: a scene unload destroys the object anyway.
        public void Spawn(bool destroyWithScene = false) => SpawnWithOwnership(NetworkManager.ServerClientId, destroyWithScene);
        public void SpawnWithOwnership(ulong clientId, bool destroyWithScene = false) { ServerOnly(); SpawnInternal(clientId, false); }
        public void SpawnAsPlayerObject(ulong clientId, bool destroyWithScene = false) { ServerOnly(); SpawnInternal(clientId, true); }

        public void Despawn(bool destroy = true)
        {
            ServerOnly();
            if (!m_Spawned) throw new InvalidOperationException("Object is not spawned");
            DespawnInternal();
            if (destroy) Destroy(gameObject);
        }

        static void ServerOnly()
        {
            var nm = NetworkManager.Singleton;
            if (!nm || !nm.IsListening) throw new InvalidOperationException("NetworkManager is not listening, start a server or host before spawning objects");
            if (!nm.IsServer) throw new InvalidOperationException("Only server can spawn NetworkObjects");
        }

        internal void SpawnInternal(ulong owner, bool player)
        {
            if (m_Spawned) throw new InvalidOperationException("Object is already spawned");
            var spawns = NetworkManager.Singleton.SpawnManager;
            m_Id = ++spawns.m_LastId;
            m_Owner = owner;
            m_Player = player;
            m_Spawned = true;
            spawns.SpawnedObjects[m_Id] = this;
            foreach (var b in Behaviours()) Call(b, b.OnNetworkSpawn);
        }

        internal void DespawnInternal()
        {
            if (!m_Spawned) return;
            foreach (var b in Behaviours()) Call(b, b.OnNetworkDespawn);
            m_Spawned = false;
            var spawned = NetworkManager.Singleton?.SpawnManager?.SpawnedObjects;
            if (spawned != null && spawned.TryGetValue(m_Id, out var o) && ReferenceEquals(o, this)) spawned.Remove(m_Id);
        }

        // The NetworkBehaviours of this object and its children whose nearest NetworkObject is this one.
        List<NetworkBehaviour> Behaviours()
        {
            var list = new List<NetworkBehaviour>();
            foreach (var b in GetComponentsInChildren<NetworkBehaviour>(true))
                if (ReferenceEquals(b.NetworkObject, this)) list.Add(b);
            return list;
        }

        static void Call(NetworkBehaviour b, Action hook)
        {
            try { hook(); }
            catch (Exception e) { Debug.LogException(e, b); }
        }

        // A destroyed spawned object is despawned first, before any OnDestroy of its tree runs.
        internal override void OnDisableInternal()
        {
            if (m_GameObject.m_Destroying) DespawnInternal();
        }

        internal override void OnDestroyInternal()
        {
            DespawnInternal();
            base.OnDestroyInternal();
        }
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        [NonSerialized] NetworkObject m_NetworkObject;

        public NetworkObject NetworkObject => m_NetworkObject ? m_NetworkObject : (m_NetworkObject = GetComponentInParent<NetworkObject>(true));
        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public bool IsSpawned => NetworkObject is { } o && o && o.IsSpawned;
        public bool IsOwner => NetworkObject is { } o && o && o.IsOwner;
        public bool IsLocalPlayer => NetworkObject is { } o && o && o.IsLocalPlayer;
        public ulong OwnerClientId => NetworkObject is { } o && o ? o.OwnerClientId : 0;
        public ulong NetworkObjectId => NetworkObject is { } o && o ? o.NetworkObjectId : 0;
        public bool IsServer => NetworkManager is { } nm && nm && nm.IsServer;
        public bool IsHost => NetworkManager is { } nm && nm && nm.IsHost;
        public bool IsClient => NetworkManager is { } nm && nm && nm.IsClient;

        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }
        public virtual void OnDestroy() { }
    }

    public enum SendTo { Owner, NotOwner, Server, NotServer, Me, NotMe, Everyone, ClientsAndHost, Authority, NotAuthority, SpecifiedInParams }

    [AttributeUsage(AttributeTargets.Method)]
    public class ServerRpcAttribute : Attribute { public bool RequireOwnership = true; }

    [AttributeUsage(AttributeTargets.Method)]
    public class ClientRpcAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Method)]
    public class RpcAttribute : Attribute
    {
        public SendTo Target;
        public bool RequireOwnership;
        public RpcAttribute(SendTo target) { Target = target; }
    }

    public struct ServerRpcParams { public ServerRpcReceiveParams Receive; }
    public struct ServerRpcReceiveParams { public ulong SenderClientId; }
    public struct ClientRpcParams { public ClientRpcSendParams Send; }
    public struct ClientRpcSendParams { public IReadOnlyList<ulong> TargetClientIds; }
    public struct RpcParams { public RpcReceiveParams Receive; }
    public struct RpcReceiveParams { public ulong SenderClientId; }
}
