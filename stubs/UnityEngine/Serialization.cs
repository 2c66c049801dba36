// Stand-in for Unity's serialization rules, shared by Instantiate and JsonUtility: which fields are
// serialized (public or [SerializeField], not [NonSerialized]/static/readonly, of a serializable type)
// and how a value is copied (objects remapped, [Serializable] classes, lists and arrays deep-copied).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class Serial
    {
        static readonly Dictionary<Type, FieldInfo[]> cache = new Dictionary<Type, FieldInfo[]>();
        static readonly object Skip = new object();

        static bool IsEngineBase(Type t) => t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour)
            || t == typeof(MonoBehaviour) || t == typeof(ScriptableObject) || t == typeof(object) || t == typeof(ValueType);

        // Engine stand-in types (native components in Unity) keep all their fields of serializable types.
        public static FieldInfo[] Fields(Type type)
        {
            lock (cache)
            {
                if (cache.TryGetValue(type, out FieldInfo[] found)) return found;
                var list = new List<FieldInfo>();
                for (Type t = type; t != null && !IsEngineBase(t); t = t.BaseType)
                {
                    var own = new List<FieldInfo>();
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute), false) || !IsSerializable(f.FieldType)) continue;
                        if (f.IsPublic || f.IsDefined(typeof(SerializeField), true) || t.Assembly == typeof(Object).Assembly) own.Add(f);
                    }
                    list.InsertRange(0, own);
                }
                return cache[type] = list.ToArray();
            }
        }

        public static bool IsSerializable(Type t) => IsElement(t) || (t.IsArray && t.GetArrayRank() == 1 && IsElement(t.GetElementType()))
            || (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) && IsElement(t.GetGenericArguments()[0]));

        static bool IsElement(Type t) => t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)
            || (t.IsDefined(typeof(SerializableAttribute), false) && !t.IsArray && t.Assembly != typeof(object).Assembly && !typeof(Delegate).IsAssignableFrom(t));

        public static void CopyFields(object src, object dst, Dictionary<Object, Object> map)
        {
            foreach (FieldInfo f in Fields(src.GetType()))
            {
                object v = Copy(f.GetValue(src), map);
                if (v != Skip) f.SetValue(dst, v);
            }
        }

        static object Copy(object v, Dictionary<Object, Object> map)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out Object r) ? r : o;
                case string _: return v;
                case Array a:
                    var arr = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) arr.SetValue(Copy(a.GetValue(i), map), i);
                    return arr;
                case IList l when v.GetType().IsGenericType:
                    var list = (IList)Activator.CreateInstance(v.GetType());
                    foreach (object item in l) list.Add(Copy(item, map));
                    return list;
            }
            Type t = v.GetType();
            // Structs are kept whole here, so object references inside them are not remapped,
            // while Unity's Instantiate also remaps references inside serialized structs.
            if (t.IsValueType) return v;
            if (!IsSerializable(t)) return Skip;
            // The copy keeps the value's runtime type here, while Unity serializes a plain field
            // as its declared type and drops subclass data.
            object copy = Activator.CreateInstance(t, true);
            CopyFields(v, copy, map);
            return copy;
        }
    }
}
