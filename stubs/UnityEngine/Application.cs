// Stand-in for Unity's UnityEngine.Application, Screen and QualitySettings: data folder, version, quit, URL,
// a fixed 1920x1080 screen; frame-rate settings are held (the start paces the frames by them).
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Application
    {
        static string dataPath, version_;

        public static int targetFrameRate { get; set; } = -1;

        public static string persistentDataPath
        {
            get
            {
                if (dataPath != null) return dataPath;
                string dir = Environment.GetEnvironmentVariable("GAME_DATA_DIR");
                if (string.IsNullOrEmpty(dir))
                    dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "Game");
                Directory.CreateDirectory(dir);
                return dataPath = dir;
            }
        }

        // The Game assembly's informational version (without a "+commit" suffix), else its version.
        public static string version
        {
            get
            {
                if (version_ != null) return version_;
                Assembly game = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "Game") ?? Assembly.GetEntryAssembly();
                string v = game?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? game?.GetName().Version?.ToString() ?? "0";
                int plus = v.IndexOf('+');
                return version_ = plus >= 0 ? v.Substring(0, plus) : v;
            }
        }

        public static void Quit() => PlayerLoop.Quit();

        public static void OpenURL(string url) => Console.WriteLine("[OpenURL] " + url);
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
    }
}
