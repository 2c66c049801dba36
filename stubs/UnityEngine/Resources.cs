// Stand-in for Unity's UnityEngine.Resources: assets are JSON files in <output>/Resources/<path>.json,
// filled with JsonUtility rules; the same path gives the same object; a missing file gives null.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public static class Resources
    {
        static readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();

        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;

        internal static Object Load(string path, Type type)
        {
            lock (loaded)
            {
                if (loaded.TryGetValue(path, out Object found)) return found;
                string file = Path.Combine(AppContext.BaseDirectory, "Resources", path + ".json");
                if (!File.Exists(file) || type.IsAbstract) return null;
                bool asset = typeof(ScriptableObject).IsAssignableFrom(type);
                Object obj = asset ? ScriptableObject.Create(type, false) : (Object)Activator.CreateInstance(type, true);
                obj.name = Path.GetFileName(path);
                loaded[path] = obj;
                JsonUtility.FromJsonOverwrite(File.ReadAllText(file), obj);
                if (asset) ScriptableObject.Wake((ScriptableObject)obj);
                return obj;
            }
        }
    }
}
