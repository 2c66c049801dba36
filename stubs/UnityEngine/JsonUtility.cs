// Stand-in for Unity's UnityEngine.JsonUtility over Newtonsoft.Json with Unity's rules: serialized fields
// only (see Serial), no properties, enums as numbers, nulls written as empty values, byte[] as numbers,
// UnityEngine.Object fields as {"instanceID":n}; a string in an object field names a Resources asset.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public static class JsonUtility
    {
        static readonly JsonSerializer serializer = JsonSerializer.Create(new JsonSerializerSettings
        {
            ContractResolver = new Resolver(),
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor,
        });

        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var text = new StringWriter(System.Globalization.CultureInfo.InvariantCulture);
            using (var writer = new JsonTextWriter(text) { Formatting = prettyPrint ? Formatting.Indented : Formatting.None, Indentation = 4 })
                serializer.Serialize(writer, obj);
            return text.ToString();
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        /// <summary>
        /// Unity throws an ArgumentException when type derives from MonoBehaviour or
        /// ScriptableObject, while this stub has no such check.
        /// </summary>
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            try { using (var reader = new JsonTextReader(new StringReader(json))) return serializer.Deserialize(reader, type); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (string.IsNullOrWhiteSpace(json)) return;
            try { using (var reader = new JsonTextReader(new StringReader(json))) serializer.Populate(reader, objectToOverwrite); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
        }

        sealed class Resolver : DefaultContractResolver
        {
            static readonly JsonConverter objects = new ObjectConverter(), bytes = new BytesConverter();

            protected override List<MemberInfo> GetSerializableMembers(Type t) => Serial.Fields(t).Cast<MemberInfo>().ToList();

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                JsonProperty p = base.CreateProperty(member, memberSerialization);
                string n = member.Name;
                if (n.StartsWith("<") && n.EndsWith(">k__BackingField")) p.PropertyName = n.Substring(1, n.IndexOf('>') - 1);
                p.Readable = p.Writable = true;
                Type t = p.PropertyType;
                Type item = t.IsArray ? t.GetElementType() : t.IsGenericType ? t.GetGenericArguments()[0] : null;
                if (typeof(Object).IsAssignableFrom(t)) p.Converter = objects;
                else if (t == typeof(byte[])) p.Converter = bytes;
                else
                {
                    if (item != null && typeof(Object).IsAssignableFrom(item)) p.ItemConverter = objects;
                    if (t == typeof(string) || item != null || (t.IsClass && !typeof(Object).IsAssignableFrom(t)))
                        p.ValueProvider = new NonNull(p.ValueProvider, t);
                }
                return p;
            }
        }

        // Unity writes a null string, list, array or [Serializable] class as its empty value.
        sealed class NonNull : IValueProvider
        {
            readonly IValueProvider inner;
            readonly Type type;
            public NonNull(IValueProvider inner, Type type) { this.inner = inner; this.type = type; }
            public void SetValue(object target, object value) => inner.SetValue(target, value);
            public object GetValue(object target) => inner.GetValue(target) ?? (type == typeof(string) ? ""
                : type.IsArray ? Array.CreateInstance(type.GetElementType(), 0) : Activator.CreateInstance(type, true));
        }

        sealed class ObjectConverter : JsonConverter
        {
            public override bool CanConvert(Type t) => typeof(Object).IsAssignableFrom(t);
            public override void WriteJson(JsonWriter writer, object value, JsonSerializer s)
            {
                writer.WriteStartObject();
                writer.WritePropertyName("instanceID");
                writer.WriteValue(value is Object o && o != null ? o.instanceId : 0);
                writer.WriteEndObject();
            }
            public override object ReadJson(JsonReader reader, Type t, object existing, JsonSerializer s)
            {
                if (reader.TokenType == JsonToken.String) return Resources.Load((string)reader.Value, t);
                if (reader.TokenType == JsonToken.Null) return null;
                // The instanceID read here is skipped and never looked up, so the result is only
                // the existing value passed in, unlike Unity, which resolves the ID to its object.
                JToken.Load(reader);
                return existing;
            }
        }

        sealed class BytesConverter : JsonConverter
        {
            public override bool CanConvert(Type t) => t == typeof(byte[]);
            public override void WriteJson(JsonWriter writer, object value, JsonSerializer s)
            {
                writer.WriteStartArray();
                foreach (byte b in (byte[])value) writer.WriteValue(b);
                writer.WriteEndArray();
            }
            public override object ReadJson(JsonReader reader, Type t, object existing, JsonSerializer s)
                => reader.TokenType == JsonToken.Null ? null : JToken.Load(reader).ToObject<int[]>().Select(v => (byte)v).ToArray();
        }
    }
}
