// Stand-in for Mirror's NetworkConnection, NetworkConnectionToClient, LocalConnectionToClient (the host's own
// client, in process) and NetworkConnectionToServer. Sends are queued and written by the network loop;
// the host's local connections hand messages straight to the other side's queue.
using System.Collections.Generic;
using UnityEngine;

namespace Mirror
{
    public abstract class NetworkConnection
    {
        public int connectionId { get; }
        public bool isAuthenticated;
        public object authenticationData;
        public bool isReady;
        public NetworkIdentity identity { get; internal set; }

        internal readonly HashSet<NetworkIdentity> owned = new HashSet<NetworkIdentity>();
        /// <summary>
        /// Each queued message is later handed to the transport as its own packet; Mirror batches
        /// messages per channel instead.
        /// </summary>
        internal readonly List<(byte[] data, int channelId)> pending = new List<(byte[], int)>();

        protected NetworkConnection(int connectionId) { this.connectionId = connectionId; }

        public void Send<T>(T message, int channelId = Channels.Reliable) where T : struct, NetworkMessage
        {
            byte[] data = NetworkMessages.Pack(message);
            if (data.Length > NetworkMessages.MaxContentSize(channelId))
            {
                Debug.LogError($"[Mirror] {typeof(T).Name} of {data.Length} bytes is larger than channel {channelId} allows; not sent.");
                return;
            }
            SendBytes(data, channelId);
        }

        internal virtual void SendBytes(byte[] data, int channelId) => pending.Add((data, channelId));

        public abstract void Disconnect();
    }

    public class NetworkConnectionToClient : NetworkConnection
    {
        public string address { get; }
        internal bool disconnectRequested;

        internal NetworkConnectionToClient(int connectionId, string address) : base(connectionId) { this.address = address; }

        // Closes after what is queued has been sent.
        public override void Disconnect()
        {
            isReady = false;
            disconnectRequested = true;
        }
    }

    public class LocalConnectionToClient : NetworkConnectionToClient
    {
        internal LocalConnectionToClient() : base(0, "localhost") { }

        internal override void SendBytes(byte[] data, int channelId) => NetworkClient.localIncoming.Enqueue(data);
    }

    public class NetworkConnectionToServer : NetworkConnection
    {
        internal readonly bool isLocal;

        internal NetworkConnectionToServer(bool isLocal) : base(0) { this.isLocal = isLocal; }

        internal override void SendBytes(byte[] data, int channelId)
        {
            if (isLocal) NetworkServer.localIncoming.Enqueue(data);
            else base.SendBytes(data, channelId);
        }

        public override void Disconnect() => NetworkClient.Shutdown();
    }
}
