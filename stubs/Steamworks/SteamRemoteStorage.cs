// Stand-in for Steam's remote storage (Steam Cloud, Steamworks.SteamRemoteStorage): files in a "SteamCloud" folder under persistentDataPath, no Steam client.
using System.IO;
using UnityEngine;

namespace Steamworks
{
    public static class SteamRemoteStorage
    {
        private static string PathOf(string name) => Path.Combine(Application.persistentDataPath, "SteamCloud", name);

        public static bool FileWrite(string name, byte[] data)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(PathOf(name)));
                File.WriteAllBytes(PathOf(name), data);
                return true;
            }
            catch (IOException) { return false; }
            catch (System.UnauthorizedAccessException) { return false; }
        }

        /// <summary>The file's bytes, or null when it is missing.</summary>
        public static byte[] FileRead(string name) => FileExists(name) ? File.ReadAllBytes(PathOf(name)) : null;

        private static bool FileExists(string name) => File.Exists(PathOf(name));

        public static bool FileDelete(string name)
        {
            if (!FileExists(name)) return false;
            File.Delete(PathOf(name));
            return true;
        }
    }
}
