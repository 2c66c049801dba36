// Stand-in for Mirror's NetworkServer: connections, message handlers, spawning, observers (every ready
// connection sees every spawned object), ownership and players, and each late update the changed
// SyncVars/SyncLists and transforms of spawned objects, then what is queued to send.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Mirror
{
    public enum RemovePlayerOptions { KeepActive }

    public static class NetworkServer
    {
        static readonly Dictionary<int, (bool auth, Action<NetworkConnection, BinaryReader> run)> handlers = new Dictionary<int, (bool, Action<NetworkConnection, BinaryReader>)>();
        internal static readonly Queue<byte[]> localIncoming = new Queue<byte[]>();
        internal static Action<NetworkConnectionToClient> OnConnectedEvent, OnDisconnectedEvent;
        static uint lastNetId;

        public static bool active { get; private set; }
        public static Dictionary<int, NetworkConnectionToClient> connections { get; } = new Dictionary<int, NetworkConnectionToClient>();
        public static LocalConnectionToClient localConnection { get; private set; }
        public static Dictionary<uint, NetworkIdentity> spawned { get; } = new Dictionary<uint, NetworkIdentity>();

        public static void RegisterHandler<T>(Action<NetworkConnectionToClient, T> handler, bool requireAuthentication = true) where T : struct, NetworkMessage
            => NetworkMessages.Register<T>(handlers, requireAuthentication, (connection, message) => handler((NetworkConnectionToClient)connection, message));

        public static void ReplaceHandler<T>(Action<NetworkConnectionToClient, T> handler, bool requireAuthentication = true) where T : struct, NetworkMessage
            => RegisterHandler(handler, requireAuthentication);

        public static void UnregisterHandler<T>() where T : struct, NetworkMessage => handlers.Remove(NetworkMessages.Id(typeof(T)));

        public static void SendToAll<T>(T message, int channelId = Channels.Reliable) where T : struct, NetworkMessage
        {
            foreach (NetworkConnectionToClient connection in connections.Values) connection.Send(message, channelId);
        }

        internal static bool Listen(string address)
        {
            Transport transport = Transport.active;
            transport.OnServerConnected = (id, from) => AddConnection(new NetworkConnectionToClient(id, from));
            transport.OnServerDataReceived = (id, data, _) =>
            {
                if (connections.TryGetValue(id, out NetworkConnectionToClient connection)) NetworkMessages.Dispatch(handlers, connection, data);
            };
            transport.OnServerDisconnected = id =>
            {
                if (connections.TryGetValue(id, out NetworkConnectionToClient connection)) RemoveConnection(connection);
            };
            if (!transport.ServerStart(address)) return false;
            active = true;
            NetworkLoop.Hook();
            NetworkMessages.Register<RemoteCallMessage>(handlers, true, (connection, message) => RemoteCalls.OnCommand((NetworkConnectionToClient)connection, message));
            NetworkMessages.Register<PingMessage>(handlers, false, (connection, message) => connection.Send(new PongMessage { time = message.time }));
            // Scene objects: NetworkIdentities that come with the scene rather than from a prefab.
            foreach (NetworkIdentity identity in NetworkIdentity.SceneObjects().Values)
                if (identity.netId == 0) Spawn(identity.gameObject);
            return true;
        }

        internal static void AddConnection(NetworkConnectionToClient connection)
        {
            connections[connection.connectionId] = connection;
            if (connection is LocalConnectionToClient local) localConnection = local;
            OnConnectedEvent?.Invoke(connection);
        }

        internal static void RemoveConnection(NetworkConnectionToClient connection)
        {
            if (!connections.Remove(connection.connectionId)) return;
            if (connection == localConnection)
            {
                localConnection = null;
                localIncoming.Clear();
            }
            connection.isReady = false;
            foreach (NetworkIdentity identity in spawned.Values) identity.observers.Remove(connection.connectionId);
            OnDisconnectedEvent?.Invoke(connection);
        }

        internal static void ProcessLocal()
        {
            for (int n = localIncoming.Count; n > 0 && localConnection != null; n--)
                NetworkMessages.Dispatch(handlers, localConnection, localIncoming.Dequeue());
        }

        public static void Spawn(GameObject obj, NetworkConnectionToClient ownerConnection = null)
        {
            NetworkIdentity identity = obj != null ? obj.GetComponent<NetworkIdentity>() : null;
            if (!active || identity == null || obj.isPrefabAsset)
            {
                Debug.LogError($"[Mirror] Spawn({obj}) needs an active server and a scene object with a NetworkIdentity.");
                return;
            }
            if (spawned.ContainsKey(identity.netId)) return;
            if (identity.assetId == 0 && identity.sceneId == 0)
            {
                Debug.LogError($"[Mirror] {obj.name} has no assetId: it is not an instance of a prefab.");
                return;
            }
            identity.netId = ++lastNetId;
            identity.isServer = true;
            if (ownerConnection != null) SetOwner(identity, ownerConnection);
            spawned[identity.netId] = identity;
            identity.Callback(b => b.OnStartServer());
            identity.ResetState();
            RebuildObservers(identity, true);
        }

        public static void UnSpawn(GameObject obj) => Remove(obj, false);

        public static void Destroy(GameObject obj) => Remove(obj, true);

        static void Remove(GameObject obj, bool destroy)
        {
            NetworkIdentity identity = obj != null ? obj.GetComponent<NetworkIdentity>() : null;
            if (identity != null && identity.isServer && spawned.Remove(identity.netId))
            {
                foreach (NetworkConnectionToClient connection in identity.observers.Values.ToList()) Hide(identity, connection);
                SetOwner(identity, null);
                identity.ResetServer();
            }
            if (destroy && obj != null) UnityEngine.Object.Destroy(obj);
        }

        // Every ready connection observes every spawned object.
        public static void RebuildObservers(NetworkIdentity identity, bool initialize)
        {
            if (!spawned.ContainsKey(identity.netId)) return;
            foreach (NetworkConnectionToClient connection in connections.Values.ToList())
            {
                bool observing = identity.observers.ContainsKey(connection.connectionId);
                if (connection.isReady && !observing) Show(identity, connection);
                else if (!connection.isReady && observing) Hide(identity, connection);
            }
        }

        internal static void SetClientReady(NetworkConnectionToClient connection)
        {
            connection.isReady = true;
            connection.Send(new ObjectSpawnStartedMessage());
            foreach (NetworkIdentity identity in spawned.Values.ToList())
                if (identity != null && !identity.observers.ContainsKey(connection.connectionId)) Show(identity, connection);
            connection.Send(new ObjectSpawnFinishedMessage());
        }

        // The host's own client takes objects in place; a remote one gets a spawn message with the state.
        static void Show(NetworkIdentity identity, NetworkConnectionToClient connection)
        {
            identity.observers[connection.connectionId] = connection;
            bool owner = identity.connectionToClient == connection, localPlayer = connection.identity == identity;
            if (connection is LocalConnectionToClient)
            {
                NetworkClient.Show(identity, owner, localPlayer);
                return;
            }
            Transform t = identity.transform;
            connection.Send(new SpawnMessage
            {
                netId = identity.netId,
                assetId = identity.assetId,
                sceneId = identity.sceneId,
                isOwner = owner,
                isLocalPlayer = localPlayer,
                position = t.position,
                rotation = t.rotation,
                payload = identity.SerializeAll(),
            });
        }

        static void Hide(NetworkIdentity identity, NetworkConnectionToClient connection)
        {
            identity.observers.Remove(connection.connectionId);
            if (connection is LocalConnectionToClient) NetworkClient.Hide(identity, false);
            else connection.Send(new ObjectDestroyMessage { netId = identity.netId });
        }

        static void SetOwner(NetworkIdentity identity, NetworkConnectionToClient owner)
        {
            NetworkConnectionToClient previous = identity.connectionToClient;
            if (previous != null && previous != owner)
            {
                previous.owned.Remove(identity);
                if (previous.identity == identity) previous.identity = null;
            }
            identity.connectionToClient = owner;
            owner?.owned.Add(identity);
            if (!spawned.ContainsKey(identity.netId)) return;
            foreach (NetworkConnectionToClient connection in new[] { previous, owner }.Distinct())
            {
                if (connection == null || !identity.observers.ContainsKey(connection.connectionId)) continue;
                bool isOwner = connection == owner, isLocalPlayer = connection.identity == identity;
                if (connection is LocalConnectionToClient) NetworkClient.SetOwner(identity, isOwner, isLocalPlayer);
                else connection.Send(new OwnerMessage { netId = identity.netId, isOwner = isOwner, isLocalPlayer = isLocalPlayer });
            }
        }

        public static bool AddPlayerForConnection(NetworkConnectionToClient conn, GameObject player)
        {
            if (conn.identity != null)
            {
                Debug.LogWarning($"[Mirror] Connection {conn.connectionId} already has a player.");
                return false;
            }
            return SetPlayer(conn, player);
        }

        public static bool ReplacePlayerForConnection(NetworkConnectionToClient conn, GameObject player)
        {
            NetworkIdentity previous = conn.identity;
            if (previous != null && previous.gameObject != player) SetOwner(previous, null);
            return SetPlayer(conn, player);
        }

        static bool SetPlayer(NetworkConnectionToClient conn, GameObject player)
        {
            NetworkIdentity identity = player != null ? player.GetComponent<NetworkIdentity>() : null;
            if (identity == null)
            {
                Debug.LogError($"[Mirror] Player object {player} has no NetworkIdentity.");
                return false;
            }
            conn.identity = identity;
            if (!conn.isReady) SetClientReady(conn);
            if (spawned.ContainsKey(identity.netId)) SetOwner(identity, conn);
            else Spawn(player, conn);
            return true;
        }

        // KeepActive (the only option here) leaves the object spawned, without an owner.
        public static void RemovePlayerForConnection(NetworkConnectionToClient conn, RemovePlayerOptions options)
        {
            NetworkIdentity identity = conn.identity;
            if (identity == null) return;
            conn.identity = null;
            SetOwner(identity, null);
        }

        internal static void DestroyPlayerForConnection(NetworkConnectionToClient conn)
        {
            foreach (NetworkIdentity identity in conn.owned.ToList())
                if (identity != null) Destroy(identity.gameObject);
            if (conn.identity != null) Destroy(conn.identity.gameObject);
        }

        // Polls the state of spawned objects, then writes every connection's queue to the transport.
        internal static void NetworkLateUpdate()
        {
            if (!active) return;
            foreach (NetworkIdentity identity in spawned.Values.ToList())
            {
                if (identity == null) continue;
                byte[] vars = identity.CollectChanges();
                bool moved = identity.CollectMove(out Vector3 position, out Quaternion rotation);
                if (vars == null && !moved) continue;
                foreach (NetworkConnectionToClient connection in identity.observers.Values)
                {
                    // The owner moves its object itself, so its transform is not sent back to it.
                    bool move = moved && connection != identity.connectionToClient;
                    if (connection is LocalConnectionToClient || vars == null && !move) continue;
                    connection.Send(new EntityStateMessage { netId = identity.netId, vars = vars, moved = move, position = position, rotation = rotation });
                }
            }
            foreach (NetworkConnectionToClient connection in connections.Values.ToList())
            {
                foreach (var (data, channelId) in connection.pending) Transport.active.ServerSend(connection.connectionId, data, channelId);
                connection.pending.Clear();
                if (!connection.disconnectRequested) continue;
                if (connection is LocalConnectionToClient) NetworkClient.Shutdown();
                else Transport.active.ServerDisconnect(connection.connectionId);
            }
            Transport.active.Flush();
        }

        internal static void Shutdown()
        {
            if (!active) return;
            NetworkLateUpdate();
            Transport.active.ServerStop();
            foreach (NetworkIdentity identity in spawned.Values.ToList())
            {
                if (identity == null) continue;
                identity.ResetServer();
                if (identity.sceneId == 0) UnityEngine.Object.Destroy(identity.gameObject);
            }
            spawned.Clear();
            connections.Clear();
            localConnection = null;
            localIncoming.Clear();
            active = false;
        }
    }
}
