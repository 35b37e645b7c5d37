// Stand-in for Netcode's NetworkObject / NetworkBehaviour and the ClientRpc attribute: spawning is local
// bookkeeping (id, owner, SpawnManager.SpawnedObjects) that calls OnNetworkSpawn; Rpc methods are plain
// methods that run locally.
using System;
using UnityEngine;

namespace Unity.Netcode
{
    public sealed class NetworkObject : MonoBehaviour
    {
        [NonSerialized] ulong m_Id, m_Owner;
        [NonSerialized] bool m_Spawned;

        public ulong NetworkObjectId => m_Id;
        public ulong OwnerClientId => m_Owner;
        public bool IsSpawned => m_Spawned;
        // Ownership counts once spawned: the owner is then compared with the local client id.
        public bool IsOwner => m_Spawned && NetworkManager.Singleton is { } nm && nm && m_Owner == nm.LocalClientId;

        // destroyWithScene is accepted and not modelled: a scene unload destroys the object anyway.
        public void Spawn(bool destroyWithScene = false) => SpawnWithOwnership(NetworkManager.ServerClientId, destroyWithScene);

        // The NetworkBehaviours of this object and its children whose nearest NetworkObject is this one hear of it.
        public void SpawnWithOwnership(ulong clientId, bool destroyWithScene = false)
        {
            var spawns = ServerOnly().SpawnManager;
            if (m_Spawned) throw new InvalidOperationException("Object is already spawned");
            m_Id = ++spawns.m_LastId;
            m_Owner = clientId;
            m_Spawned = true;
            spawns.SpawnedObjects[m_Id] = this;
            foreach (var b in GetComponentsInChildren<NetworkBehaviour>(true))
            {
                if (!ReferenceEquals(b.NetworkObject, this)) continue;
                try { b.OnNetworkSpawn(); }
                catch (Exception e) { Debug.LogException(e, b); }
            }
        }

        public void Despawn(bool destroy = true)
        {
            ServerOnly();
            if (!m_Spawned) throw new InvalidOperationException("Object is not spawned");
            DespawnInternal();
            if (destroy) Destroy(gameObject);
        }

        static NetworkManager ServerOnly()
        {
            var nm = NetworkManager.Singleton;
            if (!nm || !nm.IsListening) throw new InvalidOperationException("NetworkManager is not listening, start a server or host before spawning objects");
            if (!nm.IsServer) throw new InvalidOperationException("Only server can spawn NetworkObjects");
            return nm;
        }

        internal void DespawnInternal()
        {
            if (!m_Spawned) return;
            m_Spawned = false;
            var spawned = NetworkManager.Singleton?.SpawnManager?.SpawnedObjects;
            if (spawned != null && spawned.TryGetValue(m_Id, out var o) && ReferenceEquals(o, this)) spawned.Remove(m_Id);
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
        public bool IsOwner => NetworkObject is { } o && o && o.IsOwner;
        public ulong OwnerClientId => NetworkObject is { } o && o ? o.OwnerClientId : 0;
        public ulong NetworkObjectId => NetworkObject is { } o && o ? o.NetworkObjectId : 0;
        public bool IsServer => NetworkManager.Singleton is { } nm && nm && nm.IsServer;

        public virtual void OnNetworkSpawn() { }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ClientRpcAttribute : Attribute { }
}
