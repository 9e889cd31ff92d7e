// Stand-in for Mirror's NetworkServer, NetworkClient and connections: host mode in one process, no transport.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Mirror
{
    public abstract class NetworkConnection
    {
        public readonly int connectionId;
        public NetworkIdentity identity { get; internal set; }
        public readonly HashSet<NetworkIdentity> owned = new HashSet<NetworkIdentity>();
        protected NetworkConnection(int id) { connectionId = id; }
        public abstract void Disconnect();
    }

    public class NetworkConnectionToClient : NetworkConnection
    {
        public NetworkConnectionToClient(int id) : base(id) { }
        public override void Disconnect() => NetworkServer.Disconnect(this);
    }

    public static class NetworkClient
    {
        public static bool active { get; internal set; }
        public static bool isConnected { get; internal set; }
        public static NetworkIdentity localPlayer { get; internal set; }
        public static readonly Dictionary<uint, NetworkIdentity> spawned = new Dictionary<uint, NetworkIdentity>();

        internal static void ConnectHost()
        {
            active = isConnected = true;
        }

        // The local client goes away: what it saw is no longer on a client, then its state is cleared.
        internal static void Shutdown()
        {
            foreach (var id in spawned.Values.ToArray())
                id.isClient = false;
            Reset();
        }

        internal static void Reset()
        {
            spawned.Clear();
            active = isConnected = false;
            localPlayer = null;
        }
    }

    public static class NetworkServer
    {
        public static bool active { get; internal set; }
        public static NetworkConnectionToClient localConnection { get; internal set; }
        public static readonly Dictionary<int, NetworkConnectionToClient> connections = new Dictionary<int, NetworkConnectionToClient>();
        public static readonly Dictionary<uint, NetworkIdentity> spawned = new Dictionary<uint, NetworkIdentity>();
        static uint nextNetId = 1;
        static int nextConnectionId = 1;
        static ulong nextSceneId = 1;

        internal static void Listen() { Reset(); active = true; }

        internal static void AddLocalConnection()
        {
            localConnection = new NetworkConnectionToClient(0);
            connections[0] = localConnection;
        }

        /// <summary>Stand-in only: a remote client's connection on this server, for tests with a second player.</summary>
        public static NetworkConnectionToClient AddStandInClient()
        {
            var conn = new NetworkConnectionToClient(nextConnectionId++);
            connections[conn.connectionId] = conn;
            return conn;
        }

        // Woven into [Command] methods: the connection of the calling client when the caller passed no sender.
        public static NetworkConnectionToClient CommandSender(NetworkBehaviour target)
            => target.connectionToClient ?? localConnection;

        // Woven into [TargetRpc] methods: the call runs only when its target is this process's client.
        public static bool TargetIsHere(NetworkBehaviour source, NetworkConnection target)
        {
            target ??= source.connectionToClient;
            return !active || target == null || target == localConnection;
        }

        internal static void SpawnObjects()
        {
            var found = UnityEngine.Object.FindObjectsByType<NetworkIdentity>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            foreach (var id in found)
            {
                // Mirror spawns only identities that have a scene id set in the editor. Here, any
                // identity that has never been spawned counts as a scene object. It is given a
                // runtime scene id from a counter that Reset does not rewind.
                if (id.netId != 0 || (id.everSpawned && id.sceneId == 0)) continue;
                var parent = id.transform.parent;
                if (parent != null && !parent.gameObject.activeInHierarchy) continue;
                if (id.sceneId == 0) id.sceneId = nextSceneId++;
                id.gameObject.SetActive(true);
                Spawn(id.gameObject);
            }
        }

        public static void Spawn(GameObject obj, NetworkConnectionToClient ownerConnection = null)
        {
            var id = obj != null ? obj.GetComponent<NetworkIdentity>() : null;
            if (!active || id == null) { Debug.LogWarning($"Spawn of {obj}: needs an active server and a NetworkIdentity"); return; }
            if (id.netId != 0) return;
            id.Clear();
            id.netId = nextNetId++;
            id.everSpawned = id.isServer = true;
            id.connectionToClient = ownerConnection;
            ownerConnection?.owned.Add(id);
            spawned[id.netId] = id;
            id.Call(b => b.OnStartServer());
            if (!NetworkClient.isConnected) return;
            NetworkClient.spawned[id.netId] = id;
            id.isClient = true;
            if (ownerConnection != null && ownerConnection == localConnection && ReferenceEquals(ownerConnection.identity, id)) NetworkClient.localPlayer = id;
            id.Call(b => b.OnStartClient());
            if (id.isLocalPlayer) id.Call(b => b.OnStartLocalPlayer());
        }

        public static bool AddPlayerForConnection(NetworkConnectionToClient conn, GameObject player)
        {
            var id = player != null ? player.GetComponent<NetworkIdentity>() : null;
            if (id == null) { Debug.LogWarning($"AddPlayerForConnection: {player} has no NetworkIdentity"); return false; }
            if (conn.identity != null) { Debug.LogWarning($"AddPlayerForConnection: connection {conn.connectionId} already has a player"); return false; }
            conn.identity = id;
            Spawn(player, conn);
            return true;
        }

        // The server callback, then the identity forgets its spawn; the object itself stays.
        internal static void Unspawn(NetworkIdentity id)
        {
            if (id.netId == 0) return;
            if (id.isClient)
            {
                NetworkClient.spawned.Remove(id.netId);
                if (id.isLocalPlayer) NetworkClient.localPlayer = null;
            }
            if (id.isServer) id.Call(b => b.OnStopServer());
            spawned.Remove(id.netId);
            var owner = id.connectionToClient;
            if (owner != null)
            {
                owner.owned.Remove(id);
                if (ReferenceEquals(owner.identity, id)) owner.identity = null;
            }
            id.Clear();
        }

        public static void UnSpawn(GameObject obj)
        {
            var id = obj != null ? obj.GetComponent<NetworkIdentity>() : null;
            if (id != null) Unspawn(id);
        }

        public static void Destroy(GameObject obj)
        {
            if (obj == null) return;
            UnSpawn(obj);
            UnityEngine.Object.Destroy(obj);
        }

        public static void DestroyPlayerForConnection(NetworkConnectionToClient conn)
        {
            foreach (var id in conn.owned.ToArray())
                if (id != null) Destroy(id.gameObject);
            if (conn.identity != null) Destroy(conn.identity.gameObject);
            conn.identity = null;
        }

        internal static void Disconnect(NetworkConnectionToClient conn)
        {
            if (!connections.ContainsKey(conn.connectionId)) return;
            var manager = NetworkManager.singleton;
            if (conn == localConnection && manager != null) { manager.StopClient(); return; }
            RemoveConnection(conn, manager);
        }

        // The server side of a disconnect: the manager's callback (else the player goes), then the connection is dropped.
        internal static void RemoveConnection(NetworkConnectionToClient conn, NetworkManager manager)
        {
            if (manager != null) manager.OnServerDisconnect(conn);
            else DestroyPlayerForConnection(conn);
            connections.Remove(conn.connectionId);
            if (conn == localConnection) localConnection = null;
        }

        // The server stops: every client is dropped, scene objects are unspawned, the others destroyed.
        internal static void Shutdown()
        {
            foreach (var conn in connections.Values.ToArray()) Disconnect(conn);
            foreach (var id in spawned.Values.ToArray())
            {
                bool sceneObject = id.sceneId != 0;
                Unspawn(id);
                if (!sceneObject) UnityEngine.Object.Destroy(id.gameObject);
            }
            Reset();
        }

        // Clears all state without callbacks (also used when the engine is reset under a running host).
        internal static void Reset()
        {
            foreach (var id in spawned.Values) id.Clear();
            spawned.Clear();
            connections.Clear();
            localConnection = null;
            active = false;
            nextNetId = 1;
            nextConnectionId = 1;
        }
    }
}
