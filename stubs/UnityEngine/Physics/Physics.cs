// Stand-in for Unity's UnityEngine.Physics: raycasts against collider boxes; the fixed step moves rigidbodies,
// pushes them out of solid colliders and sends trigger enter/exit messages.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        public const int AllLayers = ~0;

        static HashSet<(Collider, Collider)> touching = new HashSet<(Collider, Collider)>();

        static Physics() { PlayerLoop.PhysicsStep += Step; }

        internal static void EnsureStepping() { }

        public static Vector3 gravity { get; } = new Vector3(0f, -9.81f, 0f);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            bool found = false;
            foreach (RaycastHit h in Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction))
                if (!found || h.distance < hitInfo.distance) { hitInfo = h; found = true; }
            return found;
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            int n = 0;
            foreach (RaycastHit h in Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction))
            {
                if (n == results.Length) break;
                results[n++] = h;
            }
            return n;
        }

        // Every collider box the ray enters within maxDistance; boxes holding the origin are not hit.
        static IEnumerable<RaycastHit> Cast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            bool triggers = q != QueryTriggerInteraction.Ignore;
            Vector3 d = direction.normalized;
            foreach (Collider c in Collider.Live())
            {
                if ((c.isTrigger && !triggers) || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                Bounds b = c.bounds;
                float tMin = 0f, tMax = maxDistance;
                bool miss = false, entered = false;
                for (int axis = 0; axis < 3 && !miss; axis++)
                {
                    float o = Get(origin, axis), v = Get(d, axis), lo = Get(b.min, axis), hi = Get(b.max, axis);
                    if (Math.Abs(v) < 1e-9f) { miss = o < lo || o > hi; continue; }
                    float t1 = (lo - o) / v, t2 = (hi - o) / v;
                    if (t1 > t2) (t1, t2) = (t2, t1);
                    if (t1 > tMin) { tMin = t1; entered = true; }
                    tMax = Math.Min(tMax, t2);
                    miss = tMin > tMax;
                }
                if (!miss && entered) yield return new RaycastHit { point = origin + d * tMin, distance = tMin, collider = c };
            }
        }

        static float Get(Vector3 v, int axis) => axis == 0 ? v.x : axis == 1 ? v.y : v.z;
        static Vector3 Axis(int axis) => axis == 0 ? Vector3.right : axis == 1 ? Vector3.up : Vector3.forward;

        static bool Overlap(Bounds a, Bounds b)
        {
            Vector3 a0 = a.min, a1 = a.max, b0 = b.min, b1 = b.max;
            return a0.x < b1.x && b0.x < a1.x && a0.y < b1.y && b0.y < a1.y && a0.z < b1.z && b0.z < a1.z;
        }

        static void Step(float dt)
        {
            List<Collider> colliders = Collider.Live();
            List<Rigidbody> bodies = Rigidbody.Live();
            Rigidbody[] owners = colliders.ConvertAll(c => c.attachedRigidbody).ToArray();
            foreach (Rigidbody rb in bodies)
            {
                // Every non-kinematic body is moved by gravity and velocity only, with no
                // useGravity check, drag, mass or rotation as in Unity's solver.
                if (rb.isKinematic) continue;
                rb.linearVelocity += gravity * dt;
                rb.transform.position += rb.linearVelocity * dt;
                PushOut(rb, colliders, owners);
            }
            UpdateTriggers(colliders, owners);
        }

        // Out of each overlapping solid collider along the axis of least overlap; velocity into it is dropped.
        static void PushOut(Rigidbody rb, List<Collider> colliders, Rigidbody[] owners)
        {
            for (int i = 0; i < colliders.Count; i++)
            {
                if (colliders[i].isTrigger || owners[i] != rb) continue;
                for (int j = 0; j < colliders.Count; j++)
                {
                    if (colliders[j].isTrigger || owners[j] == rb) continue;
                    Bounds a = colliders[i].bounds, b = colliders[j].SolidBounds;
                    if (!Overlap(a, b)) continue;
                    float best = float.MaxValue;
                    Vector3 push = Vector3.zero;
                    for (int axis = 0; axis < 3; axis++)
                    {
                        float up = Get(b.max, axis) - Get(a.min, axis), down = Get(a.max, axis) - Get(b.min, axis);
                        if (up < best) { best = up; push = Axis(axis) * up; }
                        if (down < best) { best = down; push = Axis(axis) * -down; }
                    }
                    // Contacts are resolved silently, and no OnCollisionEnter, Stay or Exit
                    // messages are sent, unlike Unity.
                    rb.transform.position += push;
                    Vector3 n = push.normalized, v = rb.linearVelocity;
                    float into = Vector3.Dot(v, n);
                    if (into < 0f) rb.linearVelocity = v - n * into;
                }
            }
        }

        // Pairs of a rigidbody's collider and another body's or a static collider, one of them a trigger.
        static void UpdateTriggers(List<Collider> colliders, Rigidbody[] owners)
        {
            var now = new HashSet<(Collider, Collider)>();
            for (int i = 0; i < colliders.Count; i++)
            {
                if (owners[i] == null) continue;
                for (int j = 0; j < colliders.Count; j++)
                {
                    Collider a = colliders[i], b = colliders[j];
                    if ((a.isTrigger || b.isTrigger) && owners[j] != owners[i] && !now.Contains((b, a)) && Overlap(a.bounds, b.bounds))
                        now.Add((a, b));
                }
            }
            HashSet<(Collider, Collider)> before = touching;
            touching = now;
            foreach ((Collider a, Collider b) in before)
                if (!now.Contains((a, b)) && !now.Contains((b, a)) && colliders.Contains(a) && colliders.Contains(b))
                    Notify("OnTriggerExit", a, b);
            // Only enter and exit are sent here, while Unity also sends OnTriggerStay on each step
            // for pairs that stay overlapping.
            foreach ((Collider a, Collider b) in now)
                if (!before.Contains((a, b)) && !before.Contains((b, a))) Notify("OnTriggerEnter", a, b);
        }

        static void Notify(string message, Collider a, Collider b)
        {
            Send(message, a, b);
            Send(message, b, a);
        }

        // To the collider's object and, when the rigidbody sits on another object, to that object too.
        static void Send(string message, Collider self, Collider other)
        {
            Behaviour.Dispatch(self.gameObject, message, other);
            Rigidbody rb = self.attachedRigidbody;
            if (rb != null && rb.gameObject != self.gameObject) Behaviour.Dispatch(rb.gameObject, message, other);
        }
    }
}
