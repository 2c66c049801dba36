// Stand-in for Mirror's NetworkClient: the connection to the server (or the host's in-process one),
// message handlers, the client's view of spawned objects, the local player, Ready/AddPlayer, and pings
// that measure NetworkTime.rtt.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Mirror
{
    public static class NetworkClient
    {
        static readonly Dictionary<int, (bool auth, Action<NetworkConnection, BinaryReader> run)> handlers = new Dictionary<int, (bool, Action<NetworkConnection, BinaryReader>)>();
        internal static readonly Queue<byte[]> localIncoming = new Queue<byte[]>();
        internal static Action OnConnectedEvent, OnDisconnectedEvent;
        internal static Action<TransportError, string> OnErrorEvent;
        static bool connecting;
        static double nextPing;

        public static bool active => connecting || isConnected;
        public static bool isConnected { get; private set; }
        public static bool ready { get; private set; }
        public static NetworkConnectionToServer connection { get; private set; }
        public static NetworkIdentity localPlayer { get; private set; }
        public static Dictionary<uint, NetworkIdentity> spawned { get; } = new Dictionary<uint, NetworkIdentity>();
        public static Dictionary<uint, GameObject> prefabs { get; } = new Dictionary<uint, GameObject>();

        public static void RegisterHandler<T>(Action<T> handler, bool requireAuthentication = true) where T : struct, NetworkMessage
            => NetworkMessages.Register<T>(handlers, requireAuthentication, (_, message) => handler(message));

        public static void ReplaceHandler<T>(Action<T> handler, bool requireAuthentication = true) where T : struct, NetworkMessage
            => RegisterHandler(handler, requireAuthentication);

        public static void UnregisterHandler<T>() where T : struct, NetworkMessage => handlers.Remove(NetworkMessages.Id(typeof(T)));

        internal static void RegisterPrefab(GameObject prefab)
        {
            NetworkIdentity identity = prefab != null ? prefab.GetComponent<NetworkIdentity>() : null;
            if (identity == null || identity.assetId == 0)
            {
                Debug.LogError($"[Mirror] Cannot register {prefab}: it is not a prefab with a NetworkIdentity.");
                return;
            }
            prefabs[identity.assetId] = prefab;
        }

        public static void Send<T>(T message, int channelId = Channels.Reliable) where T : struct, NetworkMessage
        {
            if (!isConnected)
            {
                Debug.LogError($"[Mirror] NetworkClient.Send({typeof(T).Name}) while not connected.");
                return;
            }
            connection.Send(message, channelId);
        }

        public static bool Ready()
        {
            if (!isConnected || ready) return false;
            ready = true;
            connection.isReady = true;
            connection.Send(new ReadyMessage());
            return true;
        }

        /// <summary>
        /// Unlike Mirror, whose AddPlayer returns a bool and logs an error when the client is not
        /// ready, this stub returns nothing and sends AddPlayerMessage whenever the client is
        /// connected, ready or not.
        /// </summary>
        public static void AddPlayer()
        {
            if (isConnected) connection.Send(new AddPlayerMessage());
        }

        internal static void Connect(string address)
        {
            Transport transport = Transport.active;
            transport.OnClientConnected = () =>
            {
                connecting = false;
                connection = new NetworkConnectionToServer(false);
                isConnected = true;
                OnConnectedEvent?.Invoke();
            };
            transport.OnClientDataReceived = (data, _) =>
            {
                if (isConnected) NetworkMessages.Dispatch(handlers, connection, data);
            };
            transport.OnClientDisconnected = Shutdown;
            transport.OnClientError = (error, reason) => OnErrorEvent?.Invoke(error, reason);
            connecting = true;
            Prepare();
            transport.ClientConnect(address);
        }

        internal static void ConnectHost()
        {
            connection = new NetworkConnectionToServer(true);
            isConnected = true;
            Prepare();
        }

        static void Prepare()
        {
            NetworkLoop.Hook();
            NetworkTime.rtt = 0;
            nextPing = 0;
            NetworkMessages.Register<SpawnMessage>(handlers, false, (_, message) => OnSpawn(message));
            NetworkMessages.Register<ObjectDestroyMessage>(handlers, false, (_, message) =>
            {
                if (spawned.TryGetValue(message.netId, out NetworkIdentity identity)) Hide(identity, true);
            });
            NetworkMessages.Register<OwnerMessage>(handlers, false, (_, message) =>
            {
                if (spawned.TryGetValue(message.netId, out NetworkIdentity identity)) SetOwner(identity, message.isOwner, message.isLocalPlayer);
            });
            NetworkMessages.Register<EntityStateMessage>(handlers, false, (_, message) =>
            {
                if (!spawned.TryGetValue(message.netId, out NetworkIdentity identity) || identity == null) return;
                if (message.vars != null) identity.ApplyChanges(message.vars);
                if (message.moved && !identity.isOwned) identity.transform.SetPositionAndRotation(message.position, message.rotation);
            });
            NetworkMessages.Register<RemoteCallMessage>(handlers, false, (_, message) => RemoteCalls.OnRpc(message));
            // Both spawn-batch messages are accepted and ignored here. Mirror uses them to hold
            // back OnStartClient until the whole initial set of spawns has arrived; this stub
            // starts each object as soon as its SpawnMessage is handled.
            NetworkMessages.Register<ObjectSpawnStartedMessage>(handlers, false, (_, _) => { });
            NetworkMessages.Register<ObjectSpawnFinishedMessage>(handlers, false, (_, _) => { });
            NetworkMessages.Register<PongMessage>(handlers, false, (_, message) =>
            {
                double sample = NetworkTime.Now - message.time;
                NetworkTime.rtt = NetworkTime.rtt == 0 ? sample : NetworkTime.rtt * 0.8 + sample * 0.2;
            });
        }

        static void OnSpawn(SpawnMessage message)
        {
            if (!spawned.TryGetValue(message.netId, out NetworkIdentity identity) || identity == null)
            {
                if (message.sceneId != 0) NetworkIdentity.SceneObjects().TryGetValue(message.sceneId, out identity);
                else if (prefabs.TryGetValue(message.assetId, out GameObject prefab))
                    identity = UnityEngine.Object.Instantiate(prefab, message.position, message.rotation).GetComponent<NetworkIdentity>();
                if (identity == null)
                {
                    Debug.LogError($"[Mirror] Cannot spawn netId {message.netId}: no registered prefab with assetId {message.assetId} / no scene object with sceneId {message.sceneId}.");
                    return;
                }
                identity.netId = message.netId;
            }
            identity.transform.SetPositionAndRotation(message.position, message.rotation);
            identity.DeserializeAll(message.payload);
            Show(identity, message.isOwner, message.isLocalPlayer);
        }

        internal static void Show(NetworkIdentity identity, bool isOwner, bool isLocalPlayer)
        {
            spawned[identity.netId] = identity;
            if (!identity.isClient)
            {
                identity.isClient = true;
                identity.Callback(b => b.OnStartClient());
            }
            SetOwner(identity, isOwner, isLocalPlayer);
        }

        internal static void SetOwner(NetworkIdentity identity, bool isOwner, bool isLocalPlayer)
        {
            bool wasOwner = identity.isOwned, wasLocalPlayer = ReferenceEquals(localPlayer, identity);
            identity.isOwned = isOwner;
            if (isLocalPlayer) localPlayer = identity;
            else if (wasLocalPlayer) localPlayer = null;
            if (isOwner && !wasOwner) identity.Callback(b => b.OnStartAuthority());
            if (!isOwner && wasOwner) identity.Callback(b => b.OnStopAuthority());
        }

        // The client forgets an object; objects that are not the host's own and not part of the scene go away.
        internal static void Hide(NetworkIdentity identity, bool destroy)
        {
            spawned.Remove(identity.netId);
            if (!identity.isClient) return;
            SetOwner(identity, false, false);
            identity.isClient = false;
            if (identity.isServer) return;
            // Scene objects (sceneId != 0) are left as they are in this stub. Mirror instead
            // deactivates them and keeps them so a later spawn can reuse them.
            if (destroy && identity.sceneId == 0) UnityEngine.Object.Destroy(identity.gameObject);
            identity.netId = 0;
        }

        internal static void ProcessLocal()
        {
            for (int n = localIncoming.Count; n > 0 && isConnected; n--)
                NetworkMessages.Dispatch(handlers, connection, localIncoming.Dequeue());
        }

        internal static void NetworkLateUpdate()
        {
            if (!isConnected || connection.isLocal) return;
            if (NetworkTime.Now >= nextPing)
            {
                nextPing = NetworkTime.Now + 2;
                connection.Send(new PingMessage { time = NetworkTime.Now });
            }
            foreach (var (data, channelId) in connection.pending) Transport.active.ClientSend(data, channelId);
            connection.pending.Clear();
            Transport.active.Flush();
        }

        // Disconnects (after sending what is queued) and forgets every object; OnDisconnectedEvent follows.
        public static void Shutdown()
        {
            if (!active) return;
            NetworkConnectionToServer closing = connection;
            bool local = closing != null && closing.isLocal;
            if (!local)
            {
                NetworkLateUpdate();
                Transport.active.ClientDisconnect();
            }
            foreach (NetworkIdentity identity in spawned.Values.ToList()) Hide(identity, true);
            spawned.Clear();
            isConnected = connecting = ready = false;
            connection = null;
            localPlayer = null;
            localIncoming.Clear();
            if (local && NetworkServer.localConnection != null) NetworkServer.RemoveConnection(NetworkServer.localConnection);
            OnDisconnectedEvent?.Invoke();
        }
    }
}
