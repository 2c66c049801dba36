// Stand-in for Mirror's NetworkMessage, NetworkMessages and its generated readers/writers: a message is a
// struct written field by field by reflection after a 32-bit id hashed from its type's full name.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Mirror
{
    public interface NetworkMessage { }

    public struct ObjectSpawnStartedMessage : NetworkMessage { }
    public struct ObjectSpawnFinishedMessage : NetworkMessage { }

    // Messages of the library itself.
    struct ReadyMessage : NetworkMessage { }
    struct AddPlayerMessage : NetworkMessage { }
    struct SpawnMessage : NetworkMessage
    {
        public uint netId, assetId;
        public ulong sceneId;
        public bool isOwner, isLocalPlayer;
        public Vector3 position;
        public Quaternion rotation;
        public byte[] payload;
    }
    struct ObjectDestroyMessage : NetworkMessage { public uint netId; }
    struct OwnerMessage : NetworkMessage { public uint netId; public bool isOwner, isLocalPlayer; }
    // Changed SyncVars/SyncLists ([ushort slot][value]...) and the transform when it moved.
    struct EntityStateMessage : NetworkMessage
    {
        public uint netId;
        public byte[] vars;
        public bool moved;
        public Vector3 position;
        public Quaternion rotation;
    }
    struct RemoteCallMessage : NetworkMessage
    {
        public uint netId;
        public byte component;
        public string method;
        public byte[] payload;
    }
    struct PingMessage : NetworkMessage { public double time; }
    struct PongMessage : NetworkMessage { public double time; }

    public static class NetworkMessages
    {
        /// <summary>
        /// These are fixed limits. Mirror instead asks the active transport's GetMaxPacketSize for
        /// the channel, so the allowed size there depends on the transport.
        /// </summary>
        public static int MaxContentSize(int channelId) => channelId == Channels.Unreliable ? 1200 : 64 * 1024;

        /// <summary>
        /// Ids here are 32-bit and written as an int. Mirror's message ids are 16-bit (ushort).
        /// </summary>
        internal static int Id(Type type) => (int)Hash32(type.FullName);

        internal static uint Hash32(string text)
        {
            uint hash = 2166136261;
            foreach (char c in text) hash = (hash ^ c) * 16777619;
            return hash;
        }

        internal static ulong Hash64(string text)
        {
            ulong hash = 14695981039346656037;
            foreach (char c in text) hash = (hash ^ c) * 1099511628211;
            return hash;
        }

        internal static byte[] Pack<T>(T message) where T : struct, NetworkMessage
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            writer.Write(Id(typeof(T)));
            Serializer.Write(writer, typeof(T), message);
            return stream.ToArray();
        }

        // Runs the handler registered for the message's id, if the connection may use it.
        internal static void Dispatch(Dictionary<int, (bool auth, Action<NetworkConnection, BinaryReader> run)> handlers,
                                      NetworkConnection connection, byte[] data)
        {
            var reader = new BinaryReader(new MemoryStream(data));
            int id = reader.ReadInt32();
            // Mirror's server disconnects a connection that sends an unknown message id; this stub
            // only logs it and drops the message.
            if (!handlers.TryGetValue(id, out var handler))
            {
                Debug.LogWarning($"[Mirror] Unknown message id {id} for connection {connection.connectionId}: no handler registered.");
                return;
            }
            // In Mirror the connection is also disconnected when an unauthenticated client sends a
            // message that requires authentication; here only the message is dropped.
            if (handler.auth && !connection.isAuthenticated)
            {
                Debug.LogWarning($"[Mirror] Message {id} from unauthenticated connection {connection.connectionId} dropped.");
                return;
            }
            // A handler's exception is only logged here. Mirror disconnects the connection that
            // sent the message when its handler throws.
            try { handler.run(connection, reader); }
            catch (Exception e) { Debug.LogError(e.ToString()); }
        }

        internal static void Register<T>(Dictionary<int, (bool, Action<NetworkConnection, BinaryReader>)> handlers,
                                         bool requireAuthentication, Action<NetworkConnection, T> handler)
            where T : struct, NetworkMessage
        {
            handlers[Id(typeof(T))] = (requireAuthentication, (connection, reader) => handler(connection, (T)Serializer.Read(reader, typeof(T))));
        }
    }

    // Values by reflection: primitives, enums, strings, arrays, lists, NetworkIdentity (as its netId) and any
    // struct or class field by field.
    static class Serializer
    {
        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();

        internal static byte[] ToBytes(Type type, object value)
        {
            var stream = new MemoryStream();
            Write(new BinaryWriter(stream), type, value);
            return stream.ToArray();
        }

        internal static object FromBytes(Type type, byte[] data) => Read(new BinaryReader(new MemoryStream(data)), type);

        internal static void Write(BinaryWriter w, Type type, object value)
        {
            if (type.IsEnum) { Write(w, Enum.GetUnderlyingType(type), value); return; }
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Boolean: w.Write((bool)value); return;
                case TypeCode.Byte: w.Write((byte)value); return;
                case TypeCode.SByte: w.Write((sbyte)value); return;
                case TypeCode.Int16: w.Write((short)value); return;
                case TypeCode.UInt16: w.Write((ushort)value); return;
                case TypeCode.Int32: w.Write((int)value); return;
                case TypeCode.UInt32: w.Write((uint)value); return;
                case TypeCode.Int64: w.Write((long)value); return;
                case TypeCode.UInt64: w.Write((ulong)value); return;
                case TypeCode.Single: w.Write((float)value); return;
                case TypeCode.Double: w.Write((double)value); return;
                case TypeCode.Char: w.Write((char)value); return;
                case TypeCode.String:
                    w.Write(value != null);
                    if (value != null) w.Write((string)value);
                    return;
            }
            if (typeof(NetworkIdentity).IsAssignableFrom(type))
            {
                w.Write(value is NetworkIdentity identity && identity != null ? identity.netId : 0u);
                return;
            }
            // Here GameObject, Transform and NetworkBehaviour values throw, while Mirror's
            // built-in writers send them by the netId of their NetworkIdentity.
            if (typeof(UnityEngine.Object).IsAssignableFrom(type)) throw new NotSupportedException($"Mirror cannot send {type.Name}");
            if (type == typeof(byte[]))
            {
                w.Write(value == null ? -1 : ((byte[])value).Length);
                if (value != null) w.Write((byte[])value);
                return;
            }
            if (type.IsArray || typeof(IList).IsAssignableFrom(type) && type.IsGenericType)
            {
                var list = (IList)value;
                w.Write(list == null ? -1 : list.Count);
                Type element = ElementType(type);
                if (list != null) foreach (object item in list) Write(w, element, item);
                return;
            }
            if (!type.IsValueType)
            {
                w.Write(value != null);
                if (value == null) return;
            }
            foreach (FieldInfo field in Fields(type)) Write(w, field.FieldType, field.GetValue(value));
        }

        internal static object Read(BinaryReader r, Type type)
        {
            if (type.IsEnum) return Enum.ToObject(type, Read(r, Enum.GetUnderlyingType(type)));
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Boolean: return r.ReadBoolean();
                case TypeCode.Byte: return r.ReadByte();
                case TypeCode.SByte: return r.ReadSByte();
                case TypeCode.Int16: return r.ReadInt16();
                case TypeCode.UInt16: return r.ReadUInt16();
                case TypeCode.Int32: return r.ReadInt32();
                case TypeCode.UInt32: return r.ReadUInt32();
                case TypeCode.Int64: return r.ReadInt64();
                case TypeCode.UInt64: return r.ReadUInt64();
                case TypeCode.Single: return r.ReadSingle();
                case TypeCode.Double: return r.ReadDouble();
                case TypeCode.Char: return r.ReadChar();
                case TypeCode.String: return r.ReadBoolean() ? r.ReadString() : null;
            }
            if (typeof(NetworkIdentity).IsAssignableFrom(type))
            {
                uint netId = r.ReadUInt32();
                return NetworkServer.spawned.TryGetValue(netId, out NetworkIdentity identity) || NetworkClient.spawned.TryGetValue(netId, out identity) ? identity : null;
            }
            if (type == typeof(byte[]))
            {
                int length = r.ReadInt32();
                return length < 0 ? null : r.ReadBytes(length);
            }
            if (type.IsArray || typeof(IList).IsAssignableFrom(type) && type.IsGenericType)
            {
                int count = r.ReadInt32();
                if (count < 0) return null;
                Type element = ElementType(type);
                IList list = type.IsArray ? Array.CreateInstance(element, count) : (IList)Activator.CreateInstance(type);
                for (int i = 0; i < count; i++)
                {
                    object item = Read(r, element);
                    if (type.IsArray) list[i] = item;
                    else list.Add(item);
                }
                return list;
            }
            if (!type.IsValueType && !r.ReadBoolean()) return null;
            object result = RuntimeHelpers.GetUninitializedObject(type);
            foreach (FieldInfo field in Fields(type)) field.SetValue(result, Read(r, field.FieldType));
            return result;
        }

        static Type ElementType(Type type) => type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];

        // Instance fields, base class first, in declaration order.
        internal static FieldInfo[] Fields(Type type)
        {
            if (fieldCache.TryGetValue(type, out FieldInfo[] fields)) return fields;
            var list = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
                list.InsertRange(0, t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
            return fieldCache[type] = list.ToArray();
        }
    }
}
