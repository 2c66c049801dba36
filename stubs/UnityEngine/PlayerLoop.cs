// Stand-in for Unity's player loop (stand-in only API): frames, script messages by reflection,
// Start/Update/FixedUpdate/LateUpdate/OnGUI, coroutines, activation and end-of-frame destruction.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class PlayerLoop
    {
        public static event Action EarlyUpdate;
        public static event Action PostLateUpdate;
        internal static event Action InputUpdate;
        internal static event Action<float> PhysicsStep;
        public static bool QuitRequested { get; internal set; }

        static readonly List<Component> all = new List<Component>();
        static readonly List<Component> pendingStart = new List<Component>();
        static readonly List<(Object obj, double at)> pendingDestroy = new List<(Object, double)>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        static int lastSeq;
        static bool dirty;

        public static void RunFrame(float deltaTime)
        {
            Time.BeginFrame(deltaTime);
            InputUpdate?.Invoke();
            EarlyUpdate?.Invoke();
            SceneManager.Tick();
            RunStarts();
            while (Time.NextFixedStep())
            {
                Send("FixedUpdate");
                PhysicsStep?.Invoke(Time.fixedDeltaTime);
            }
            Time.EndFixed();
            RunStarts();
            Send("Update");
            foreach (Coroutine co in coroutines.ToArray())
            {
                if (!co.done && (co.owner.destroyed || !co.owner.gameObject.activeInHierarchy)) co.done = true;
                if (!co.done && co.lastFrame != Time.frameCount) co.Step();
            }
            coroutines.RemoveAll(c => c.done);
            Send("LateUpdate");
            PostLateUpdate?.Invoke();
            GUI.BeginFrame();
            // Each component gets one OnGUI call per frame here, with GUI.ResetState run just
            // before it, while Unity calls OnGUI at least twice per frame, for the layout and
            // repaint events.
            Send("OnGUI", GUI.ResetState);
            GUI.EndFrame();
            ProcessDestroys();
        }

        internal static void Quit()
        {
            if (QuitRequested) return;
            foreach (Component c in Sorted()) if (c.awoken && !c.destroyed) Invoke(c, "OnApplicationQuit", null);
            QuitRequested = true;
        }

        internal static void Register(Component c)
        {
            c.seq = ++lastSeq;
            c.order = c.GetType().GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
            all.Add(c);
            dirty = true;
        }

        internal static void Unregister(Component c)
        {
            all.Remove(c);
            pendingStart.Remove(c);
            c.running = false;
        }

        static Component[] Sorted()
        {
            // Components with the same execution order run in registration order here, while Unity
            // guarantees no order between them.
            if (dirty) { all.Sort((a, b) => a.order != b.order ? a.order.CompareTo(b.order) : a.seq.CompareTo(b.seq)); dirty = false; }
            return all.ToArray();
        }

        static void Send(string message, Action before = null)
        {
            foreach (Component c in Sorted())
                if (c.running && c.started && !c.destroyed && FindMethod(c.GetType(), message, false) != null)
                {
                    before?.Invoke();
                    Invoke(c, message, null);
                }
        }

        static void RunStarts()
        {
            if (pendingStart.Count == 0) return;
            foreach (Component c in pendingStart.OrderBy(c => c.order).ThenBy(c => c.seq).ToArray())
            {
                if (c.destroyed) { pendingStart.Remove(c); continue; }
                if (!c.running || Doomed(c)) continue;
                pendingStart.Remove(c);
                c.started = true;
                Invoke(c, "Start", null);
            }
        }

        internal static void SendTo(GameObject go, string message, object arg)
        {
            if (go == null || !go.activeInHierarchy) return;
            foreach (Component c in go.components.ToArray())
                if (c.awoken && !c.destroyed) Invoke(c, message, arg);
        }

        // Awake (once) then OnEnable, for a component of a live object that is active in the hierarchy.
        internal static void Wake(Component c)
        {
            if (!c.awoken)
            {
                c.awoken = true;
                pendingStart.Add(c);
                Invoke(c, "Awake", null);
            }
            if (!c.destroyed && !c.running && c.IsEnabled && c.gameObject.activeInHierarchy)
            {
                c.running = true;
                Invoke(c, "OnEnable", null);
            }
        }

        static void Sleep(Component c)
        {
            if (!c.running) return;
            c.running = false;
            Invoke(c, "OnDisable", null);
        }

        internal static void Activate(GameObject go)
        {
            if (go.destroyed || !go.activeInHierarchy) return;
            foreach (Component c in go.components.ToArray()) if (!c.destroyed) Wake(c);
            foreach (Transform child in go.transform) Activate(child.gameObject);
        }

        static void Deactivate(GameObject go)
        {
            foreach (Component c in go.components.ToArray())
            {
                Sleep(c);
                if (c is MonoBehaviour mb) mb.StopAllCoroutines();
            }
            foreach (Transform child in go.transform) Deactivate(child.gameObject);
        }

        internal static void HierarchyChanged(GameObject go, bool wasActive)
        {
            if (go.isPrefabAsset || go.destroyed) return;
            bool now = go.activeInHierarchy;
            if (now && !wasActive) Activate(go);
            else if (!now && wasActive) Deactivate(go);
        }

        internal static void EnabledChanged(Component c)
        {
            if (c.gameObject.isPrefabAsset || !c.awoken || c.destroyed) return;
            if (c.IsEnabled) Wake(c); else Sleep(c);
        }

        internal static void QueueDestroy(Object obj, float delay)
        {
            obj.doomed |= delay <= 0f;
            pendingDestroy.Add((obj, Time.timeAsDouble + delay));
        }

        // Destroyed at the end of this frame: such a component gets no Start.
        static bool Doomed(Component c)
        {
            if (c.doomed) return true;
            for (Transform t = c.transform; t != null; t = t.parent) if (t.gameObject.doomed) return true;
            return false;
        }

        static void ProcessDestroys()
        {
            while (true)
            {
                var due = pendingDestroy.Where(p => p.at <= Time.timeAsDouble).ToList();
                if (due.Count == 0) return;
                pendingDestroy.RemoveAll(p => p.at <= Time.timeAsDouble);
                foreach (var (obj, _) in due) DestroyNow(obj);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            switch (obj)
            {
                case GameObject go:
                    var tree = go.GetComponentsInChildren<Transform>(true).Select(t => t.gameObject).ToList();
                    foreach (GameObject g in tree) foreach (Component c in g.components.ToArray()) Sleep(c);
                    foreach (GameObject g in tree) foreach (Component c in g.components.ToArray()) if (c.awoken && !c.destroyed) Invoke(c, "OnDestroy", null);
                    go.transform.Detach();
                    foreach (GameObject g in tree)
                    {
                        foreach (Component c in g.components) { c.destroyed = true; all.Remove(c); }
                        g.destroyed = true;
                        GameObject.live.Remove(g);
                    }
                    break;
                case Transform _:
                    Debug.LogError("Destroying the transform component is not allowed.");
                    break;
                case Component comp:
                    Sleep(comp);
                    if (comp.awoken) Invoke(comp, "OnDestroy", null);
                    comp.destroyed = true;
                    comp.gameObject.components.Remove(comp);
                    all.Remove(comp);
                    break;
                default:
                    obj.destroyed = true;
                    break;
            }
        }

        // Destroys the root objects that DontDestroyOnLoad did not keep (scene change).
        internal static void DestroyScene()
        {
            foreach (GameObject go in GameObject.live.ToArray())
                if (go.transform.parent == null && !go.keepOnLoad) DestroyNow(go);
        }

        internal static void Invoke(object target, string message, object arg)
        {
            MethodInfo m = FindMethod(target.GetType(), message, arg != null);
            if (m == null) return;
            try
            {
                object r = m.Invoke(target, m.GetParameters().Length == 0 ? null : new[] { arg });
                // Any message that returns IEnumerator is started as a coroutine here, while Unity
                // allows this for Start but not for Awake or Update.
                if (r is IEnumerator e && target is MonoBehaviour mb) mb.StartCoroutine(e);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        static MethodInfo FindMethod(Type type, string message, bool withArg)
        {
            if (methods.TryGetValue((type, message), out MethodInfo found)) return found;
            for (Type t = type; found == null && t != null && t != typeof(Object); t = t.BaseType)
                found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(m => m.Name == message && !m.IsGenericMethod && m.GetParameters().Length <= (withArg ? 1 : 0))
                    .OrderByDescending(m => m.GetParameters().Length).FirstOrDefault();
            return methods[(type, message)] = found;
        }
    }
}
