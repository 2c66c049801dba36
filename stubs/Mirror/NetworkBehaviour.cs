// Stand-in for Mirror's NetworkBehaviour: a script on a networked object, with its NetworkIdentity's flags
// and the start/stop callbacks the library calls on the server and on clients.
using UnityEngine;

namespace Mirror
{
    public abstract class NetworkBehaviour : MonoBehaviour
    {
        NetworkIdentity identity;

        public NetworkIdentity netIdentity => identity != null ? identity : identity = GetComponentInParent<NetworkIdentity>(true);
        public uint netId => netIdentity.netId;
        public bool isServer => netIdentity.isServer;
        public bool isClient => netIdentity.isClient;
        public bool isOwned => netIdentity.isOwned;
        public bool isLocalPlayer => netIdentity.isLocalPlayer;
        public NetworkConnectionToClient connectionToClient => netIdentity.connectionToClient;

        public virtual void OnStartServer() { }
        public virtual void OnStartClient() { }
        public virtual void OnStartAuthority() { }
        public virtual void OnStopAuthority() { }
    }
}
