// Stand-in for Unity's UnityEngine.Component and Behaviour: attached to a GameObject; loop state.
using System;

namespace UnityEngine
{
    public class Component : Object
    {
        internal bool awoken, started, running;
        internal int seq, order;

        protected Component() { gameObject = GameObject.constructing; }

        public GameObject gameObject { get; }
        public Transform transform => gameObject.transform;
        internal override Object NameOwner => gameObject;
        internal virtual bool IsEnabled => true;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        bool m_Enabled = true;
        internal override bool IsEnabled => m_Enabled;

        public bool enabled
        {
            get => m_Enabled;
            set { if (m_Enabled == value) return; m_Enabled = value; PlayerLoop.EnabledChanged(this); }
        }

        public bool isActiveAndEnabled => m_Enabled && gameObject.activeInHierarchy;

        // Stand-in only: sends a message (e.g. OnTriggerEnter with its Collider) to the scripts of a live object.
        internal static void Dispatch(GameObject go, string message, object arg) => PlayerLoop.SendTo(go, message, arg);
    }
}
