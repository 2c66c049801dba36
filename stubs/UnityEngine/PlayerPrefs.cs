// Stand-in for Unity's UnityEngine.PlayerPrefs: string values in <persistentDataPath>/PlayerPrefs.json,
// written through on each change (read-modify-write, so two instances sharing the folder keep each other's keys).
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        static readonly object gate = new object();
        static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        static Dictionary<string, string> Read()
        {
            try { return File.Exists(FilePath) ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(FilePath)) ?? new Dictionary<string, string>() : new Dictionary<string, string>(); }
            catch (IOException) { return new Dictionary<string, string>(); }
            catch (JsonException) { return new Dictionary<string, string>(); }
        }

        static void Change(System.Action<Dictionary<string, string>> edit)
        {
            lock (gate)
            {
                var prefs = Read();
                edit(prefs);
                string tmp = FilePath + "." + System.Environment.ProcessId + ".tmp";
                File.WriteAllText(tmp, JsonConvert.SerializeObject(prefs, Formatting.Indented));
                File.Move(tmp, FilePath, true);
            }
        }

        public static string GetString(string key, string defaultValue = "") { lock (gate) return Read().TryGetValue(key, out string v) ? v : defaultValue; }
        public static void SetString(string key, string value) => Change(p => p[key] = value);
        public static bool HasKey(string key) { lock (gate) return Read().ContainsKey(key); }
        public static void DeleteKey(string key) => Change(p => p.Remove(key));
        /// <summary>
        /// Save does nothing here because every change is already on disk, while Unity keeps
        /// changes in memory and writes them on Save or when the application quits.
        /// </summary>
        public static void Save() { }
    }
}
