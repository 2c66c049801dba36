// Stand-in for Unity's UnityEngine.SceneManagement.SceneManager and AsyncOperation: scenes are builds
// registered by the start program (stand-in only); a load completes over a few frames.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class AsyncOperation : YieldInstruction
    {
        internal Action finish;
        internal int frames;
        public bool isDone { get; internal set; }
        public float progress { get; internal set; }
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        static readonly Dictionary<string, Action> builds = new Dictionary<string, Action>();
        static readonly List<AsyncOperation> loads = new List<AsyncOperation>();

        // Stand-in only: what building the named scene does (creating its objects).
        public static void RegisterScene(string name, Action build) => builds[name] = build;

        public static AsyncOperation LoadSceneAsync(string sceneName)
        {
            if (sceneName == null || !builds.TryGetValue(sceneName, out Action build))
            {
                Debug.LogError($"Scene '{sceneName}' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
                return null;
            }
            var op = new AsyncOperation();
            op.finish = () => { PlayerLoop.DestroyScene(); build(); };
            loads.Add(op);
            return op;
        }

        // Each frame: progress 0.45, then 0.9, then the old scene goes and the new one is built.
        internal static void Tick()
        {
            if (loads.Count == 0) return;
            AsyncOperation op = loads[0];
            if (++op.frames < 3) { op.progress = op.frames * 0.45f; return; }
            loads.RemoveAt(0);
            try { op.finish(); }
            catch (Exception e) { Debug.LogException(e); }
            op.progress = 1f;
            op.isDone = true;
        }
    }
}
