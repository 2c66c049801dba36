// Stand-in for Unity's UnityEngine.Transform: hierarchy and local/world position, rotation, scale.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        Vector3 m_LocalPosition;
        Quaternion m_LocalRotation = Quaternion.identity;
        Vector3 m_LocalScale = Vector3.one;
        Transform m_Parent;
        readonly List<Transform> children = new List<Transform>();

        protected Transform() { }

        internal void SetLocal(Transform src) { m_LocalPosition = src.m_LocalPosition; m_LocalRotation = src.m_LocalRotation; m_LocalScale = src.m_LocalScale; }

        public Vector3 localPosition { get => m_LocalPosition; set => m_LocalPosition = value; }
        public Quaternion localRotation { get => m_LocalRotation; set => m_LocalRotation = value; }

        public Vector3 position
        {
            get => m_Parent == null ? m_LocalPosition : m_Parent.TransformPoint(m_LocalPosition);
            set => m_LocalPosition = m_Parent == null ? value : m_Parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => m_Parent == null ? m_LocalRotation : m_Parent.rotation * m_LocalRotation;
            set => m_LocalRotation = m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value;
        }

        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 lossyScale => m_Parent == null ? m_LocalScale : Vector3.Scale(m_Parent.lossyScale, m_LocalScale);
        public Vector3 forward => rotation * Vector3.forward;
        /// <summary>
        /// This is always the identity matrix here, while Unity returns the transform's real
        /// local-to-world matrix.
        /// </summary>
        public Matrix4x4 localToWorldMatrix => Matrix4x4.identity;

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 v = m_LocalPosition + m_LocalRotation * Vector3.Scale(m_LocalScale, p);
            return m_Parent == null ? v : m_Parent.TransformPoint(v);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 v = Quaternion.Inverse(m_LocalRotation) * ((m_Parent == null ? p : m_Parent.InverseTransformPoint(p)) - m_LocalPosition);
            return new Vector3(Div(v.x, m_LocalScale.x), Div(v.y, m_LocalScale.y), Div(v.z, m_LocalScale.z));
        }
        static float Div(float a, float b) => b == 0f ? 0f : a / b;

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }

        public Transform parent => m_Parent;
        public Transform root => m_Parent == null ? this : m_Parent.root;
        public int childCount => children.Count;

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == m_Parent || (p != null && p.IsChildOf(this))) return;
            Vector3 wp = position, ws = lossyScale;
            Quaternion wr = rotation;
            bool wasActive = gameObject.activeInHierarchy;
            m_Parent?.children.Remove(this);
            m_Parent = p;
            p?.children.Add(this);
            if (worldPositionStays)
            {
                position = wp;
                rotation = wr;
                Vector3 ps = p == null ? Vector3.one : p.lossyScale;
                m_LocalScale = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z));
            }
            if (p != null && p.gameObject.isPrefabAsset) gameObject.MakeAsset();
            else PlayerLoop.HierarchyChanged(gameObject, wasActive);
        }

        internal void Detach() { m_Parent?.children.Remove(this); m_Parent = null; }

        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t.m_Parent) if (t == p) return true;
            return false;
        }


        /// <summary>
        /// Enumeration walks a snapshot of the children here, so reparenting during a loop skips no
        /// child, while Unity's enumerator reads children by index and can skip them.
        /// </summary>
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
    }
}
