// Stand-in for Unity's UnityEngine.GameObject: components, activity, tags; prefab assets (stand-in only).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> live = new List<GameObject>();
        [ThreadStatic] internal static GameObject constructing;
        internal readonly List<Component> components = new List<Component>();
        internal bool keepOnLoad;
        bool m_Active = true;

        public Transform transform { get; }
        public bool isPrefabAsset { get; private set; }
        /// <summary>
        /// Any int is kept here; Unity accepts only layers 0 to 31 and logs an error for others.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is kept here; Unity throws when a tag not defined in the project is set.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public GameObject(string name) : this(name, false) { }
        internal GameObject(string name, bool asset)
        {
            this.name = name;
            isPrefabAsset = asset;
            transform = (Transform)Attach(typeof(Transform));
            if (!asset) live.Add(this);
        }

        // Stand-in only: a prefab asset; its components get no messages and Find* never returns it.
        public static GameObject CreatePrefab(string name) => new GameObject(name, true);

        internal void MakeLive()
        {
            isPrefabAsset = false;
            live.Add(this);
            foreach (Component c in components) PlayerLoop.Register(c);
        }

        // A live object parented under a prefab asset becomes part of that asset.
        internal void MakeAsset()
        {
            foreach (Transform t in GetComponentsInChildren<Transform>(true))
            {
                if (t.gameObject.isPrefabAsset) continue;
                t.gameObject.isPrefabAsset = true;
                live.Remove(t.gameObject);
                foreach (Component c in t.gameObject.components) PlayerLoop.Unregister(c);
            }
        }

        internal Component Attach(Type type)
        {
            var previous = constructing;
            constructing = this;
            try
            {
                var c = (Component)Activator.CreateInstance(type, true);
                components.Add(c);
                return c;
            }
            finally { constructing = previous; }
        }

        public bool activeSelf => m_Active;
        public bool activeInHierarchy => m_Active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        internal void SetActiveRaw(bool value) => m_Active = value;

        public void SetActive(bool value)
        {
            if (m_Active == value) return;
            bool was = activeInHierarchy;
            m_Active = value;
            PlayerLoop.HierarchyChanged(this, was);
        }

        public bool CompareTag(string t) => tag == t;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        /// <summary>
        /// DisallowMultipleComponent is not checked here, so a second copy gets added; Unity
        /// refuses it and returns null.
        /// </summary>
        public Component AddComponent(Type type)
        {
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (!r.m_Type0.IsAbstract && GetComponent(r.m_Type0) == null) AddComponent(r.m_Type0);
            Component c = Attach(type);
            if (!isPrefabAsset)
            {
                PlayerLoop.Register(c);
                if (activeInHierarchy) PlayerLoop.Wake(c);
            }
            return c;
        }

        public T GetComponent<T>() { foreach (Component c in components) if (c is T t) return t; return default; }
        public Component GetComponent(Type type) => components.Find(type.IsInstanceOfType);
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(this, list, includeInactive);
            return list.ToArray();
        }

        static void Collect<T>(GameObject go, List<T> list, bool includeInactive)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (Component c in go.components) if (c is T t) list.Add(t);
            foreach (Transform child in go.transform) Collect(child.gameObject, list, includeInactive);
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                {
                    T c = t.gameObject.GetComponent<T>();
                    if (c != null) return c;
                }
            return default;
        }
    }
}
