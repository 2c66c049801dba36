// Stand-in for Unity's UnityEngine.Object: identity, names, null after Destroy, Instantiate, Find*.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }

    public class Object
    {
        static int lastId;
        /// <summary>
        /// IDs here count up from 1 for every object, while Unity gives objects created at run time
        /// negative IDs, so sorting by ID can give a different order.
        /// </summary>
        internal readonly int instanceId = System.Threading.Interlocked.Increment(ref lastId);
        internal bool destroyed, doomed;
        string m_Name;

        internal virtual Object NameOwner => this;
        public string name { get => NameOwner.m_Name ?? ""; set => NameOwner.m_Name = value; }
        public override string ToString() => $"{name} ({GetType().FullName})";

        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object other ? this == other : o is null && destroyed;
        public override int GetHashCode() => instanceId;

        public static void Destroy(Object obj, float t = 0f) { if (!(obj is null)) PlayerLoop.QueueDestroy(obj, t); }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            // This marks the root of a child object's hierarchy, where Unity only warns and keeps
            // nothing when the target is not a root object.
            if (go != null) go.transform.root.gameObject.keepOnLoad = true;
        }

        public static T Instantiate<T>(T original) where T : Object => Clone(original, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Clone(original, new Pose(position, rotation));

        static T Clone<T>(T original, Pose? pose) where T : Object
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<Object, Object>();
            if (original is ScriptableObject so)
            {
                var copy = ScriptableObject.Create(so.GetType(), false);
                Serial.CopyFields(so, copy, map);
                copy.name = so.name + "(Clone)";
                ScriptableObject.Wake(copy);
                return (T)(Object)copy;
            }
            GameObject src = original as GameObject ?? (original as Component)?.gameObject;
            GameObject root = CloneTree(src, map);
            foreach (var pair in map)
                if (pair.Key is Component c && !(c is Transform)) Serial.CopyFields(c, pair.Value, map);
            root.name = src.name + "(Clone)";
            if (pose.HasValue) { root.transform.position = pose.Value.position; root.transform.rotation = pose.Value.rotation; }
            foreach (GameObject go in map.Values.OfType<GameObject>()) go.MakeLive();
            if (root.activeInHierarchy) PlayerLoop.Activate(root);
            return (T)map[original];
        }

        static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name, true) { layer = src.layer, tag = src.tag };
            go.SetActiveRaw(src.activeSelf);
            map[src] = go;
            map[src.transform] = go.transform;
            go.transform.SetLocal(src.transform);
            foreach (Component c in src.components)
                if (!(c is Transform))
                {
                    Component copy = go.Attach(c.GetType());
                    if (c is Behaviour b) ((Behaviour)copy).enabled = b.enabled;
                    map[c] = copy;
                }
            foreach (Transform child in src.transform)
                CloneTree(child.gameObject, map).transform.SetParent(go.transform, false);
            return go;
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            var found = Scan<T>(findObjectsInactive == FindObjectsInactive.Include);
            return (sortMode == FindObjectsSortMode.InstanceID ? found.OrderBy(o => o.instanceId) : found).ToArray();
        }
        public static T FindFirstObjectByType<T>() where T : Object => Scan<T>(false).OrderBy(o => o.instanceId).FirstOrDefault();
        public static T FindAnyObjectByType<T>() where T : Object => Scan<T>(false).FirstOrDefault();

        static IEnumerable<T> Scan<T>(bool includeInactive) where T : Object
        {
            foreach (GameObject go in GameObject.live.ToArray())
            {
                if (go.destroyed || (!includeInactive && !go.activeInHierarchy)) continue;
                if (go is T g) yield return g;
                foreach (Component c in go.components.ToArray())
                    if (c is T t && !c.destroyed) yield return t;
            }
        }
    }
}
