// Stand-in for Mirror's LatencySimulation: a Transport that wraps another one and holds back everything
// it sends by `latency` milliseconds (order kept); what arrives passes through at once.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Mirror
{
    public class LatencySimulation : Transport, PortTransport
    {
        public Transport wrap;
        // Milliseconds added to everything sent.
        public float latency;
        // Passed on to a wrapped TcpTransport when it starts.
        public int timeout = 5000;

        // connectionId -1 is the client side.
        readonly List<(double due, int connectionId, byte[] data, int channelId)> queue = new List<(double, int, byte[], int)>();

        public ushort Port
        {
            get => ((PortTransport)wrap).Port;
            set => ((PortTransport)wrap).Port = value;
        }

        void Wire()
        {
            if (wrap is TcpTransport tcp) tcp.timeout = timeout;
            wrap.OnServerConnected = (id, address) => OnServerConnected?.Invoke(id, address);
            wrap.OnServerDataReceived = (id, data, channel) => OnServerDataReceived?.Invoke(id, data, channel);
            wrap.OnServerDisconnected = id => OnServerDisconnected?.Invoke(id);
            wrap.OnClientConnected = () => OnClientConnected?.Invoke();
            wrap.OnClientDataReceived = (data, channel) => OnClientDataReceived?.Invoke(data, channel);
            wrap.OnClientDisconnected = () => OnClientDisconnected?.Invoke();
            wrap.OnClientError = (error, reason) => OnClientError?.Invoke(error, reason);
        }

        // Sends in order what is due; for a side that is closing (`closing` true for its connection ids,
        // -1 being the client), everything it still holds.
        void Release(Predicate<int> closing = null)
        {
            double now = NetworkTime.Now;
            for (int i = 0; i < queue.Count;)
            {
                var item = queue[i];
                if (!(closing?.Invoke(item.connectionId) ?? false) && item.due > now)
                {
                    if (closing == null) break;
                    i++;
                    continue;
                }
                queue.RemoveAt(i);
                if (item.connectionId < 0) wrap.ClientSend(item.data, item.channelId);
                else wrap.ServerSend(item.connectionId, item.data, item.channelId);
            }
        }

        void Hold(int connectionId, byte[] data, int channelId) => queue.Add((NetworkTime.Now + latency / 1000.0, connectionId, data, channelId));

        public override bool ServerStart(string address) { Wire(); return wrap.ServerStart(address); }
        public override void ServerSend(int connectionId, byte[] data, int channelId) => Hold(connectionId, data, channelId);
        public override void ServerDisconnect(int connectionId) { Release(id => id == connectionId); wrap.ServerDisconnect(connectionId); }
        public override void ServerStop() { Release(id => id >= 0); wrap.ServerStop(); }
        public override void ClientConnect(string address) { Wire(); wrap.ClientConnect(address); }
        public override void ClientSend(byte[] data, int channelId) => Hold(-1, data, channelId);
        public override void ClientDisconnect() { Release(id => id < 0); wrap.ClientDisconnect(); }
        public override void Poll() { Release(); wrap.Poll(); }
        public override void Flush() => Release();
    }
}
