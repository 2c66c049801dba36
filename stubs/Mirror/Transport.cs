// Stand-in for Mirror's Transport, PortTransport, TransportError and Channels. Transport events are raised
// on the main thread from Poll (the EarlyUpdate hook); sends are written when the network loop flushes.
using System;
using UnityEngine;

namespace Mirror
{
    public static class Channels
    {
        public const int Reliable = 0;
        public const int Unreliable = 1;
    }

    public enum TransportError { DnsResolve, Refused, Timeout }

    public interface PortTransport
    {
        ushort Port { get; set; }
    }

    public abstract class Transport : MonoBehaviour
    {
        internal static Transport active;

        public Action<int, string> OnServerConnected;
        public Action<int, byte[], int> OnServerDataReceived;
        public Action<int> OnServerDisconnected;
        public Action OnClientConnected;
        public Action<byte[], int> OnClientDataReceived;
        public Action OnClientDisconnected;
        public Action<TransportError, string> OnClientError;

        // False (after logging an error) when the server cannot listen.
        public abstract bool ServerStart(string address);
        public abstract void ServerSend(int connectionId, byte[] data, int channelId);
        // Closes one connection; OnServerDisconnected follows on the next Poll.
        public abstract void ServerDisconnect(int connectionId);
        public abstract void ServerStop();
        // Connects in the background: OnClientConnected, or OnClientError then OnClientDisconnected.
        public abstract void ClientConnect(string address);
        public abstract void ClientSend(byte[] data, int channelId);
        // Closes the client side without raising OnClientDisconnected.
        public abstract void ClientDisconnect();
        public abstract void Poll();
        public virtual void Flush() { }
    }
}
