// Stand-in for UnityEngine.Networking (UNET) NetworkIdentity, NetworkBehaviour, NetworkServer, NetworkClient, ClientScene: not the real UNET; written for the TobiramaSenju plugin's host example.
// One process is the server and the local client at once (a host): NetworkServer.active and NetworkClient.active are true
// and every object has authority. Spawn gives an object a netId and registers it; nothing is sent anywhere.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Networking
{
    public partial class NetworkIdentity : MonoBehaviour
    {
        [NonSerialized] internal uint m_NetId;
        [NonSerialized] internal bool m_IsLocalPlayer;
        public NetworkInstanceId netId => new NetworkInstanceId(m_NetId);
        public bool isLocalPlayer => m_IsLocalPlayer;
        // Host side: marks this object as the local client's player object (G's NetworkUser/master setup calls it).
        internal void SetLocalPlayer(bool value) { m_IsLocalPlayer = value; }
        // An object destroyed by any path leaves the server's table (UNET does the same in NetworkIdentity.OnDestroy).
        private void OnDestroy() { if (m_NetId != 0) NetworkServer.Unregister(this); }
    }

    public partial class NetworkBehaviour : MonoBehaviour
    {
        [NonSerialized] private uint m_SyncVarDirtyBits;
        [NonSerialized] private NetworkIdentity m_MyView;
        public NetworkIdentity netIdentity => m_MyView ? m_MyView : (m_MyView = GetComponent<NetworkIdentity>());
        public bool isLocalPlayer => netIdentity && netIdentity.isLocalPlayer;
        public NetworkInstanceId netId => netIdentity ? netIdentity.netId : NetworkInstanceId.Zero;
        public uint syncVarDirtyBits => m_SyncVarDirtyBits;
        public void SetDirtyBit(uint dirtyBit) { m_SyncVarDirtyBits |= dirtyBit; }
        public void ClearAllDirtyBits() { m_SyncVarDirtyBits = 0; }
        public virtual bool OnSerialize(NetworkWriter writer, bool initialState) { if (!initialState) writer.WritePackedUInt32(0); return false; }
        public virtual void OnDeserialize(NetworkReader reader, bool initialState) { if (!initialState) reader.ReadPackedUInt32(); }
    }

    public static partial class NetworkServer
    {
        public static bool active { get; internal set; } = true;
        public static readonly Dictionary<NetworkInstanceId, NetworkIdentity> objects = new Dictionary<NetworkInstanceId, NetworkIdentity>();
        private static uint lastNetId;

        static NetworkServer() { StandIn.World.FixedTick += SerializeDirty; }

        public static void Spawn(GameObject obj)
        {
            if (!active) { Debug.LogError("SpawnObject for " + obj + ", NetworkServer is not active. Cannot spawn objects without an active server."); return; }
            if (!obj) { Debug.LogError("SpawnObject: object is null"); return; }
            var id = obj.GetComponent<NetworkIdentity>();
            if (!id) { Debug.LogError("SpawnObject " + obj + " has no NetworkIdentity. Please add a NetworkIdentity to " + obj); return; }
            if (id.m_NetId == 0) id.m_NetId = ++lastNetId;
            objects[id.netId] = id;
            // The spawn payload is written as the host would send it to a remote client; nothing reads it.
            var w = new NetworkWriter();
            foreach (var b in obj.GetComponents<NetworkBehaviour>()) Guard(b, () => b.OnSerialize(w, true));
        }

        public static void Destroy(GameObject obj)
        {
            if (!obj) return;
            var id = obj.GetComponent<NetworkIdentity>();
            if (!id) { Debug.LogError("UNET failure. GameObject doesn't have NetworkIdentity."); return; }
            Unregister(id);
            Object.Destroy(obj);
        }

        public static GameObject FindLocalObject(NetworkInstanceId netId)
            => objects.TryGetValue(netId, out var id) && id ? id.gameObject : null;

        internal static void Unregister(NetworkIdentity id)
        {
            if (objects.TryGetValue(id.netId, out var cur) && ReferenceEquals(cur, id)) objects.Remove(id.netId);
        }

        // Once per fixed step: every spawned behaviour with dirty bits is serialised as the server would send it, then its bits are cleared.
        // The host is never a pure client, so OnDeserialize is not called.
        private static void SerializeDirty()
        {
            if (!active || objects.Count == 0) return;
            foreach (var id in objects.Values.ToList())
            {
                if (!id) continue;
                foreach (var b in id.GetComponents<NetworkBehaviour>())
                {
                    if (!b || b.syncVarDirtyBits == 0) continue;
                    var w = new NetworkWriter();
                    Guard(b, () => b.OnSerialize(w, false));
                    b.ClearAllDirtyBits();
                }
            }
        }

        private static void Guard(Object ctx, Action a)
        {
            try { a(); } catch (Exception e) { Debug.LogError(e.ToString()); }
        }
    }

    public partial class NetworkClient
    {
        public static bool active { get; internal set; } = true;
    }

    public static partial class ClientScene
    {
        // The host's local client shares the server's objects.
        public static GameObject FindLocalObject(NetworkInstanceId netId) => NetworkServer.FindLocalObject(netId);
    }
}
