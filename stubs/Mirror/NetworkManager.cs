// Stand-in for Mirror's NetworkManager and transports: host, server and client start/stop with the usual callbacks.
using UnityEngine;

namespace Mirror
{
    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager singleton { get; internal set; }
        public string networkAddress = "localhost";
        public GameObject playerPrefab;
        const int ConnectTimeoutFrames = 10;   // a client start gives up after these frames: there is no other process
        bool serverOn, clientOn;
        int connectWait;

        public virtual void Awake()
        {
            singleton = this;
            DontDestroyOnLoad(gameObject);
            SetupTransport();
        }

        void SetupTransport()
        {
            var transport = GetComponent<Transport>();
            if (transport != null) Transport.active = transport;
        }

        /// <summary>
        /// Unlike Mirror, none of the manager's OnStartServer, OnStartHost or OnStartClient
        /// callbacks run here, and there is no autoCreatePlayer switch: the host's player is
        /// requested through OnClientConnect.
        /// </summary>
        public void StartHost()
        {
            if (NetworkServer.active || NetworkClient.active) { Debug.LogWarning("StartHost: already started"); return; }
            SetupServer();
            clientOn = true;
            NetworkServer.AddLocalConnection();
            NetworkClient.ConnectHost();
            NetworkServer.SpawnObjects();
            OnClientConnect();
        }

        void SetupServer()
        {
            SetupTransport();
            serverOn = true;
            NetworkServer.Listen();
        }

        // There is no transport to another process: the attempt times out after a few frames and disconnects.
        public void StartClient()
        {
            if (NetworkClient.active) { Debug.LogWarning("StartClient: already started"); return; }
            SetupTransport();
            clientOn = true;
            NetworkClient.active = true;
            connectWait = ConnectTimeoutFrames;
            EngineHost.AfterLateUpdate += Connecting;
        }

        void Connecting()
        {
            if (--connectWait > 0) return;
            Debug.LogWarning($"Could not connect to {networkAddress}");
            StopClient();
        }

        public void StopHost()
        {
            StopClient();
            StopServer();
        }

        public void StopClient()
        {
            if (!clientOn) return;
            clientOn = false;
            EngineHost.AfterLateUpdate -= Connecting;
            if (NetworkServer.localConnection != null) NetworkServer.RemoveConnection(NetworkServer.localConnection, this);
            NetworkClient.Shutdown();
            OnClientDisconnect();
        }

        public void StopServer()
        {
            if (!serverOn) return;
            serverOn = false;
            OnStopServer();
            NetworkServer.Shutdown();
        }

        // The engine is reset under a running game: forget the network state without callbacks.
        public virtual void OnDestroy()
        {
            if (singleton != this) return;
            EngineHost.AfterLateUpdate -= Connecting;
            NetworkServer.Reset();
            NetworkClient.Reset();
            Transport.active = null;
            singleton = null;
        }

        public virtual void OnStopServer() { }
        public virtual void OnServerDisconnect(NetworkConnectionToClient conn) => NetworkServer.DestroyPlayerForConnection(conn);

        /// <summary>
        /// Mirror puts a new player at a registered start position when there is one; this stub has
        /// no start positions and instantiates at the prefab's own position.
        /// </summary>
        public virtual void OnServerAddPlayer(NetworkConnectionToClient conn)
        {
            if (playerPrefab == null) { Debug.LogError("NetworkManager: the player prefab is empty"); return; }
            GameObject player = Instantiate(playerPrefab);
            player.name = $"{playerPrefab.name} [connId={conn.connectionId}]";
            NetworkServer.AddPlayerForConnection(conn, player);
        }

        // The host's own client has connected: it asks for its player.
        public virtual void OnClientConnect()
        {
            var local = NetworkServer.localConnection;
            if (local == null) return;
            OnServerAddPlayer(local);
        }

        public virtual void OnClientDisconnect() => StopClient();
    }

    public abstract class Transport : MonoBehaviour
    {
        public static Transport active;
    }
}

namespace kcp2k
{
    public class KcpTransport : Mirror.Transport
    {
        public ushort Port = 7777;
    }
}
