// Stand-in for Unity's UnityEngine.Debug: log lines to stdout (warnings "Warning: ", errors "Error: ").
using System;

namespace UnityEngine
{
    public static class Debug
    {
        static readonly object gate = new object();
        /// <summary>
        /// Always true here; Unity gives false in a non-development player build.
        /// </summary>
        public static bool isDebugBuild => true;
        public static void Log(object message) => Write("", message);
        public static void LogWarning(object message) => Write("Warning: ", message);
        public static void LogWarning(object message, Object context) => Write("Warning: ", message);
        public static void LogError(object message) => Write("Error: ", message);
        public static void LogException(Exception exception) => Write("Error: ", exception);
        static void Write(string prefix, object message) { lock (gate) Console.WriteLine(prefix + message); }
    }
}
