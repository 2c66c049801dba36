// Stand-in for Mirror's NetworkAuthenticator: the manager hands each new connection to OnServerAuthenticate
// and each client connect to OnClientAuthenticate; the subclass answers with ServerAccept/ServerReject and
// ClientAccept/ClientReject. The host's own client authenticates the same way, in process.
using System;
using UnityEngine;

namespace Mirror
{
    public abstract class NetworkAuthenticator : MonoBehaviour
    {
        // Wired by the NetworkManager.
        internal Action<NetworkConnectionToClient> OnServerAuthenticated;
        internal Action OnClientAuthenticated;

        public virtual void OnStartServer() { }
        public virtual void OnStopServer() { }
        public virtual void OnStartClient() { }
        public virtual void OnStopClient() { }
        public abstract void OnServerAuthenticate(NetworkConnectionToClient conn);
        public abstract void OnClientAuthenticate();

        // The manager marks the connection authenticated.
        protected void ServerAccept(NetworkConnectionToClient conn) => OnServerAuthenticated?.Invoke(conn);

        // Disconnects after what is already queued for the connection (a refusal message) has been sent.
        protected void ServerReject(NetworkConnectionToClient conn)
        {
            conn.isAuthenticated = false;
            conn.Disconnect();
        }

        protected void ClientAccept()
        {
            if (NetworkClient.connection == null) return;
            OnClientAuthenticated?.Invoke();
        }

        protected void ClientReject()
        {
            if (NetworkClient.connection == null) return;
            NetworkClient.connection.isAuthenticated = false;
            NetworkClient.connection.Disconnect();
        }
    }
}
