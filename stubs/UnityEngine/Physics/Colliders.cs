// Stand-in for Unity's colliders (Collider, BoxCollider, CapsuleCollider as its box, TerrainCollider flat at the terrain's height).
using System.Collections.Generic;

namespace UnityEngine
{
    public class Collider : Component
    {
        static readonly List<Collider> all = new List<Collider>();

        public Collider() { all.Add(this); }

        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        public Bounds bounds => ComputeBounds();

        protected virtual Bounds ComputeBounds() => new Bounds { center = transform.position };

        // The box that bodies are pushed out of (a terrain is solid below its surface).
        internal virtual Bounds SolidBounds => bounds;

        // World box of a local box: the eight corners through the transform.
        protected Bounds WorldBox(Vector3 localCenter, Vector3 localSize)
        {
            Vector3 e = localSize * 0.5f;
            Vector3 lo = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), hi = -lo;
            for (int i = 0; i < 8; i++)
            {
                Vector3 p = transform.TransformPoint(localCenter + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z));
                lo = new Vector3(Mathf.Min(lo.x, p.x), Mathf.Min(lo.y, p.y), Mathf.Min(lo.z, p.z));
                hi = new Vector3(Mathf.Max(hi.x, p.x), Mathf.Max(hi.y, p.y), Mathf.Max(hi.z, p.z));
            }
            var b = new Bounds();
            b.SetMinMax(lo, hi);
            return b;
        }

        // Colliders of active scene objects; destroyed ones are dropped.
        internal static List<Collider> Live()
        {
            all.RemoveAll(c => c == null);
            return all.FindAll(c => c.gameObject.activeInHierarchy && !c.gameObject.isPrefabAsset);
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 size { get; set; } = Vector3.one;
        protected override Bounds ComputeBounds() => WorldBox(Vector3.zero, size);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;

        protected override Bounds ComputeBounds()
        {
            float d = radius * 2f, h = Mathf.Max(height, d);
            return WorldBox(center, new Vector3(direction == 0 ? h : d, direction == 1 ? h : d, direction == 2 ? h : d));
        }
    }

    // Sized by the Terrain on the same object.
    public class TerrainCollider : Collider
    {
        protected override Bounds ComputeBounds()
        {
            TerrainData data = GetComponent<Terrain>()?.terrainData;
            Vector3 p = transform.position, s = data != null ? data.size : Vector3.zero;
            var b = new Bounds();
            b.SetMinMax(p, new Vector3(p.x + s.x, p.y, p.z + s.z));
            return b;
        }

        internal override Bounds SolidBounds
        {
            get
            {
                Bounds b = bounds;
                b.SetMinMax(b.min - new Vector3(0f, 100f, 0f), b.max);
                return b;
            }
        }
    }
}
