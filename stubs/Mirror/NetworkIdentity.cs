// Stand-in for Mirror's NetworkIdentity: ids (netId; assetId hashed from the prefab's name; sceneId hashed
// from the scene path), owner, observers and side flags, and the state the server polls each late update:
// [SyncVar] fields and SyncLists of its NetworkBehaviours (compared as bytes with what was last sent) and
// the transform.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Mirror
{
    public sealed class NetworkIdentity : MonoBehaviour
    {
        sealed class Slot
        {
            public NetworkBehaviour behaviour;
            public FieldInfo field;
            public MethodInfo hook;
        }

        static readonly Dictionary<Type, (FieldInfo field, MethodInfo hook)[]> syncFields = new Dictionary<Type, (FieldInfo, MethodInfo)[]>();

        [SerializeField] uint prefabAssetId;
        NetworkBehaviour[] behaviours;
        Slot[] slots;
        byte[][] lastSent;
        Vector3 lastPosition;
        Quaternion lastRotation;

        NetworkIdentity()
        {
            // A prefab asset gets its id when the component is added; instances copy it from the prefab.
            if (gameObject != null && gameObject.isPrefabAsset) prefabAssetId = NetworkMessages.Hash32(name);
        }

        public uint netId { get; internal set; }
        public ulong sceneId { get; internal set; }
        public uint assetId
        {
            get
            {
                if (gameObject.isPrefabAsset) prefabAssetId = NetworkMessages.Hash32(name);
                return prefabAssetId;
            }
        }
        public NetworkConnectionToClient connectionToClient { get; internal set; }
        public Dictionary<int, NetworkConnectionToClient> observers { get; } = new Dictionary<int, NetworkConnectionToClient>();
        public bool isServer { get; internal set; }
        public bool isClient { get; internal set; }
        public bool isOwned { get; internal set; }
        public bool isLocalPlayer => ReferenceEquals(NetworkClient.localPlayer, this);

        internal NetworkBehaviour[] NetworkBehaviours => behaviours ??= GetComponentsInChildren<NetworkBehaviour>(true);

        // Scene objects are the NetworkIdentities in the scene that were not made from a prefab; their id
        // is the hash of their path of names and their rank among objects of the same path.
        internal static Dictionary<ulong, NetworkIdentity> SceneObjects()
        {
            var result = new Dictionary<ulong, NetworkIdentity>();
            var ranks = new Dictionary<string, int>();
            foreach (NetworkIdentity identity in FindObjectsByType<NetworkIdentity>(FindObjectsInactive.Include, FindObjectsSortMode.InstanceID))
            {
                if (identity.prefabAssetId != 0) continue;
                string path = identity.name;
                for (Transform t = identity.transform.parent; t != null; t = t.parent) path = t.name + "/" + path;
                ranks[path] = ranks.TryGetValue(path, out int rank) ? rank + 1 : 0;
                identity.sceneId = NetworkMessages.Hash64(path + "#" + ranks[path]);
                result[identity.sceneId] = identity;
            }
            return result;
        }

        internal void Callback(Action<NetworkBehaviour> call)
        {
            foreach (NetworkBehaviour behaviour in NetworkBehaviours)
            {
                try { call(behaviour); }
                catch (Exception e) { Debug.LogError(e.ToString()); }
            }
        }

        Slot[] Slots
        {
            get
            {
                if (slots != null) return slots;
                var list = new List<Slot>();
                foreach (NetworkBehaviour behaviour in NetworkBehaviours)
                    foreach (var (syncField, hook) in SyncFields(behaviour.GetType()))
                        list.Add(new Slot { behaviour = behaviour, field = syncField, hook = hook });
                return slots = list.ToArray();
            }
        }

        // [SyncVar] and SyncList fields, base class first, with the hook named by the SyncVar.
        static (FieldInfo field, MethodInfo hook)[] SyncFields(Type type)
        {
            if (syncFields.TryGetValue(type, out var found)) return found;
            return syncFields[type] = Serializer.Fields(type)
                .Where(f => f.IsDefined(typeof(SyncVarAttribute)) || typeof(ISyncList).IsAssignableFrom(f.FieldType))
                .Select(f => (f, f.GetCustomAttribute<SyncVarAttribute>()?.hook is string hook ? RemoteCalls.Find(type, hook) : null))
                .ToArray();
        }

        internal byte[] SerializeAll()
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            foreach (Slot slot in Slots) Serializer.Write(writer, slot.field.FieldType, slot.field.GetValue(slot.behaviour));
            return stream.ToArray();
        }

        internal void DeserializeAll(byte[] data)
        {
            var reader = new BinaryReader(new MemoryStream(data ?? Array.Empty<byte>()));
            foreach (Slot slot in Slots) Set(slot, Serializer.Read(reader, slot.field.FieldType));
        }

        // Client: [ushort slot][value]... as collected by the server; hooks run for changed values (on spawn too).
        internal void ApplyChanges(byte[] data)
        {
            var reader = new BinaryReader(new MemoryStream(data));
            while (reader.BaseStream.Position < data.Length)
            {
                Slot slot = Slots[reader.ReadUInt16()];
                Set(slot, Serializer.Read(reader, slot.field.FieldType));
            }
        }

        static void Set(Slot slot, object value)
        {
            object old = slot.field.GetValue(slot.behaviour);
            if (old is ISyncList list)
            {
                list.Set((System.Collections.IList)value);
                return;
            }
            slot.field.SetValue(slot.behaviour, value);
            if (slot.hook != null && !Equals(old, value)) slot.hook.Invoke(slot.behaviour, new[] { old, value });
        }

        internal void ResetState()
        {
            lastSent = Array.ConvertAll(Slots, slot => Serializer.ToBytes(slot.field.FieldType, slot.field.GetValue(slot.behaviour)));
            lastPosition = transform.position;
            lastRotation = transform.rotation;
        }

        // Server: the slots changed since the last call; on a host the hooks run here for its own client.
        internal byte[] CollectChanges()
        {
            MemoryStream stream = null;
            for (int i = 0; i < Slots.Length; i++)
            {
                Slot slot = Slots[i];
                object value = slot.field.GetValue(slot.behaviour);
                byte[] bytes = Serializer.ToBytes(slot.field.FieldType, value);
                if (bytes.AsSpan().SequenceEqual(lastSent[i])) continue;
                byte[] previous = lastSent[i];
                lastSent[i] = bytes;
                stream ??= new MemoryStream();
                stream.Write(BitConverter.GetBytes((ushort)i));
                stream.Write(bytes);
                if (!isClient || slot.hook == null) continue;
                try { slot.hook.Invoke(slot.behaviour, new[] { Serializer.FromBytes(slot.field.FieldType, previous), value }); }
                catch (Exception e) { Debug.LogError(e.ToString()); }
            }
            return stream?.ToArray();
        }

        internal bool CollectMove(out Vector3 position, out Quaternion rotation)
        {
            position = transform.position;
            rotation = transform.rotation;
            if (position.Equals(lastPosition) && rotation.Equals(lastRotation)) return false;
            lastPosition = position;
            lastRotation = rotation;
            return true;
        }

        internal void ResetServer()
        {
            isServer = false;
            netId = 0;
            connectionToClient = null;
            observers.Clear();
        }

        // Destroyed while spawned (a scene change, or Destroy without NetworkServer.Destroy): forget it.
        void OnDestroy()
        {
            if (isServer) NetworkServer.UnSpawn(gameObject);
            if (isClient) NetworkClient.Hide(this, false);
        }
    }
}
