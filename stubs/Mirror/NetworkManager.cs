// Stand-in for Mirror's NetworkManager: the singleton that starts and stops the server, the client or both
// (host), wires the authenticator and calls the OnStart*/OnStop*/OnServer*/OnClient* callbacks.
using System.Collections.Generic;
using UnityEngine;

namespace Mirror
{
    public enum NetworkManagerMode { Offline, ServerOnly, ClientOnly, Host }

    public class NetworkManager : MonoBehaviour
    {
        public string networkAddress = "localhost";
        public Transport transport;
        public NetworkAuthenticator authenticator;
        public GameObject playerPrefab;
        public List<GameObject> spawnPrefabs = new List<GameObject>();
        bool stoppingClient;

        public static NetworkManager singleton { get; private set; }
        public NetworkManagerMode mode { get; private set; }

        public virtual void Awake()
        {
            if (singleton != null && singleton != this)
            {
                Debug.LogWarning("[Mirror] A NetworkManager already exists; this duplicate is destroyed.");
                Destroy(gameObject);
                return;
            }
            singleton = this;
            DontDestroyOnLoad(gameObject);
            if (transport == null) transport = GetComponent<Transport>();
        }

        public virtual void Update() { }

        public virtual void OnApplicationQuit()
        {
            if (NetworkClient.active) StopClient();
            if (NetworkServer.active) StopServer();
        }

        public void StartClient()
        {
            if (NetworkClient.active || transport == null)
            {
                Debug.LogWarning("[Mirror] StartClient: the client is already running or there is no transport.");
                return;
            }
            mode = NetworkManagerMode.ClientOnly;
            Transport.active = transport;
            SetupClient();
            NetworkClient.Connect(networkAddress);
        }

        // Server first, then the in-process client, which connects and authenticates like a remote one.
        public void StartHost()
        {
            if (NetworkServer.active || NetworkClient.active)
            {
                Debug.LogWarning("[Mirror] StartHost: a server or client is already running.");
                return;
            }
            // Unlike Mirror, this stub never calls OnStartHost or OnStopHost, so host setup only
            // goes through the server and client callbacks.
            mode = NetworkManagerMode.Host;
            if (!SetupServer()) return;
            NetworkClient.ConnectHost();
            SetupClient();
            NetworkServer.AddConnection(new LocalConnectionToClient());
            OnClientConnectInternal();
        }

        // On a failed listen (logged by the transport) the manager stays offline.
        bool SetupServer()
        {
            Transport.active = transport;
            if (transport == null || !NetworkServer.Listen(networkAddress))
            {
                if (transport == null) Debug.LogError("[Mirror] NetworkManager has no transport.");
                mode = NetworkManagerMode.Offline;
                return false;
            }
            NetworkServer.OnConnectedEvent = conn =>
            {
                if (authenticator != null) authenticator.OnServerAuthenticate(conn);
                else OnServerAuthenticated(conn);
            };
            NetworkServer.OnDisconnectedEvent = OnServerDisconnect;
            NetworkServer.RegisterHandler<ReadyMessage>((conn, _) => OnServerReady(conn));
            NetworkServer.RegisterHandler<AddPlayerMessage>((conn, _) => OnServerAddPlayer(conn));
            if (authenticator != null)
            {
                authenticator.OnServerAuthenticated = OnServerAuthenticated;
                authenticator.OnStartServer();
            }
            OnStartServer();
            return true;
        }

        void OnServerAuthenticated(NetworkConnectionToClient conn)
        {
            conn.isAuthenticated = true;
            OnServerConnect(conn);
        }

        void SetupClient()
        {
            if (playerPrefab != null) NetworkClient.RegisterPrefab(playerPrefab);
            foreach (GameObject prefab in spawnPrefabs)
                if (prefab != null) NetworkClient.RegisterPrefab(prefab);
            NetworkClient.OnConnectedEvent = OnClientConnectInternal;
            NetworkClient.OnDisconnectedEvent = OnClientDisconnect;
            NetworkClient.OnErrorEvent = OnClientError;
            if (authenticator != null)
            {
                authenticator.OnClientAuthenticated = OnClientAuthenticated;
                authenticator.OnStartClient();
            }
            OnStartClient();
        }

        void OnClientConnectInternal()
        {
            if (authenticator != null) authenticator.OnClientAuthenticate();
            else OnClientAuthenticated();
        }

        void OnClientAuthenticated()
        {
            NetworkClient.connection.isAuthenticated = true;
            OnClientConnect();
        }

        public void StopHost()
        {
            StopClient();
            StopServer();
        }

        public void StopServer()
        {
            if (!NetworkServer.active) return;
            if (mode == NetworkManagerMode.Host) StopClient();
            if (authenticator != null) authenticator.OnStopServer();
            OnStopServer();
            NetworkServer.Shutdown();
            mode = NetworkManagerMode.Offline;
        }

        // Also the end of a dropped connection: OnClientDisconnect's base call lands here.
        public void StopClient()
        {
            if (stoppingClient || mode != NetworkManagerMode.ClientOnly && mode != NetworkManagerMode.Host) return;
            stoppingClient = true;
            if (authenticator != null) authenticator.OnStopClient();
            OnStopClient();
            NetworkClient.Shutdown();
            mode = mode == NetworkManagerMode.Host ? NetworkManagerMode.ServerOnly : NetworkManagerMode.Offline;
            stoppingClient = false;
        }

        public virtual void OnStartServer() { }
        public virtual void OnStopServer() { }
        public virtual void OnStartClient() { }
        public virtual void OnStopClient() { }
        public virtual void OnServerConnect(NetworkConnectionToClient conn) { }
        public virtual void OnServerReady(NetworkConnectionToClient conn) => NetworkServer.SetClientReady(conn);

        public virtual void OnServerAddPlayer(NetworkConnectionToClient conn)
        {
            // Mirror places the player at GetStartPosition() when start positions exist and
            // renames it; this stub has no start positions, so the player appears at the prefab's
            // own transform.
            if (playerPrefab != null) NetworkServer.AddPlayerForConnection(conn, Instantiate(playerPrefab));
        }

        public virtual void OnServerDisconnect(NetworkConnectionToClient conn) => NetworkServer.DestroyPlayerForConnection(conn);

        public virtual void OnClientConnect()
        {
            // Mirror only does this if the client has not yet loaded a scene, and it checks
            // autoCreatePlayer before AddPlayer; this stub has no such setting and always asks for
            // a player.
            NetworkClient.Ready();
            NetworkClient.AddPlayer();
        }

        public virtual void OnClientDisconnect() => StopClient();
        public virtual void OnClientError(TransportError error, string reason) { }
    }
}
