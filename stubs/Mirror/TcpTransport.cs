// Stand-in for Mirror's socket transports (KCP, Telepathy): TCP with frames of [int32 length][channel byte]
// [data]; Reliable and Unreliable both go over the same stream. A background thread per socket reads;
// events reach the main thread through Poll.
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

namespace Mirror
{
    public class TcpTransport : Transport, PortTransport
    {
        const int MaxFrame = 16 * 1024 * 1024;

        public ushort port = 7777;
        public ushort Port { get => port; set => port = value; }
        // Milliseconds a peer may stay silent before it is disconnected (NetworkTime's pings keep live ones talking).
        public int timeout = 5000;

        sealed class Peer
        {
            public volatile Socket socket;
            public volatile bool closed;
        }

        readonly ConcurrentQueue<Action> events = new ConcurrentQueue<Action>();
        readonly Dictionary<int, Peer> peers = new Dictionary<int, Peer>();
        Socket listener;
        Peer client;
        int lastId;

        public override bool ServerStart(string address)
        {
            Socket socket = null;
            try
            {
                // Loopback only, whatever the address: the stand-in serves this machine alone.
                socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                socket.Bind(new IPEndPoint(IPAddress.Loopback, port));
                socket.Listen(16);
            }
            catch (Exception e)
            {
                socket?.Dispose();
                Debug.LogError($"[TcpTransport] Server could not listen on {address}:{port}: {e.Message}");
                return false;
            }
            listener = socket;
            Run(() => Accept(socket));
            return true;
        }

        void Accept(Socket socket)
        {
            try
            {
                while (true)
                {
                    Socket s = socket.Accept();
                    s.NoDelay = true;
                    s.SendTimeout = 5000;
                    s.ReceiveTimeout = timeout;
                    var peer = new Peer { socket = s };
                    int id = Interlocked.Increment(ref lastId);
                    IPAddress remote = ((IPEndPoint)s.RemoteEndPoint).Address;
                    string address = (remote.IsIPv4MappedToIPv6 ? remote.MapToIPv4() : remote).ToString();
                    events.Enqueue(() =>
                    {
                        if (listener != socket) { Close(peer); return; }
                        peers[id] = peer;
                        OnServerConnected?.Invoke(id, address);
                    });
                    Run(() => Read(peer, (data, channel) => OnServerDataReceived?.Invoke(id, data, channel), _ =>
                    {
                        peers.Remove(id);
                        OnServerDisconnected?.Invoke(id);
                    }));
                }
            }
            catch (Exception) { } // the listener was closed
        }

        // onClosed gets whether the other side stayed silent past the receive timeout.
        void Read(Peer peer, Action<byte[], int> onData, Action<bool> onClosed)
        {
            bool timedOut = false;
            try
            {
                using var stream = new NetworkStream(peer.socket, false);
                var header = new byte[5];
                while (true)
                {
                    stream.ReadExactly(header, 0, 5);
                    int length = BinaryPrimitives.ReadInt32LittleEndian(header);
                    if (length < 0 || length > MaxFrame) break;
                    var data = new byte[length];
                    stream.ReadExactly(data, 0, length);
                    int channel = header[4];
                    events.Enqueue(() => { if (!peer.closed) onData(data, channel); });
                }
            }
            catch (IOException e) when (e.InnerException is SocketException { SocketErrorCode: SocketError.TimedOut }) { timedOut = true; }
            catch (Exception) { } // closed by the other side or by us
            peer.socket.Dispose();
            events.Enqueue(() =>
            {
                if (peer.closed) return;
                peer.closed = true;
                onClosed(timedOut);
            });
        }

        static bool Write(Peer peer, byte[] data, int channelId)
        {
            var frame = new byte[5 + data.Length];
            BinaryPrimitives.WriteInt32LittleEndian(frame, data.Length);
            frame[4] = (byte)channelId;
            data.CopyTo(frame, 5);
            try { peer.socket.Send(frame); return true; }
            catch (Exception) { return false; }
        }

        // Half-closes: the reader drains what the other side still sends until it closes as well, so
        // data already sent to us never turns into a reset that could drop what we sent last.
        static void Close(Peer peer)
        {
            peer.closed = true;
            try { peer.socket?.Shutdown(SocketShutdown.Send); } catch (Exception) { }
        }

        public override void ServerSend(int connectionId, byte[] data, int channelId)
        {
            if (peers.TryGetValue(connectionId, out Peer peer) && !Write(peer, data, channelId)) ServerDisconnect(connectionId);
        }

        public override void ServerDisconnect(int connectionId)
        {
            if (!peers.Remove(connectionId, out Peer peer)) return;
            Close(peer);
            events.Enqueue(() => OnServerDisconnected?.Invoke(connectionId));
        }

        public override void ServerStop()
        {
            listener?.Dispose();
            listener = null;
            foreach (Peer peer in peers.Values) Close(peer);
            peers.Clear();
        }

        public override void ClientConnect(string address)
        {
            var peer = new Peer();
            client = peer;
            Run(() =>
            {
                var error = TransportError.DnsResolve;
                try
                {
                    IPAddress[] ips = Dns.GetHostAddresses(address);
                    error = TransportError.Refused;
                    if (!Array.TrueForAll(ips, IPAddress.IsLoopback)) throw new SocketException((int)SocketError.ConnectionRefused, "only loopback addresses are allowed");
                    peer.socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true, SendTimeout = 5000, ReceiveTimeout = timeout };
                    peer.socket.Connect(ips, port);
                }
                catch (Exception e)
                {
                    peer.socket?.Dispose();
                    events.Enqueue(() =>
                    {
                        if (client != peer || peer.closed) return;
                        peer.closed = true;
                        Debug.LogError($"[TcpTransport] Could not connect to {address}:{port}: {e.Message}");
                        OnClientError?.Invoke(error, e.Message);
                        OnClientDisconnected?.Invoke();
                    });
                    return;
                }
                if (peer.closed) { peer.socket.Dispose(); return; }
                events.Enqueue(() => { if (client == peer && !peer.closed) OnClientConnected?.Invoke(); });
                Read(peer, (data, channel) => OnClientDataReceived?.Invoke(data, channel), timedOut =>
                {
                    if (client != peer) return;
                    if (timedOut) OnClientError?.Invoke(TransportError.Timeout, $"nothing received for {timeout} ms");
                    OnClientDisconnected?.Invoke();
                });
            });
        }

        public override void ClientSend(byte[] data, int channelId)
        {
            Peer peer = client;
            if (peer == null || peer.closed || Write(peer, data, channelId)) return;
            Close(peer);
            events.Enqueue(() => { if (client == peer) OnClientDisconnected?.Invoke(); });
        }

        public override void ClientDisconnect()
        {
            if (client != null) Close(client);
            client = null;
        }

        public override void Poll()
        {
            while (events.TryDequeue(out Action e))
            {
                try { e(); }
                catch (Exception ex) { Debug.LogError(ex.ToString()); }
            }
        }

        static void Run(ThreadStart work) => new Thread(work) { IsBackground = true }.Start();
    }
}
