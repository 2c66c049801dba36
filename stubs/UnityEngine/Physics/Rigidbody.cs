// Stand-in for Unity's UnityEngine.Rigidbody: velocity and gravity integrated in the fixed step (see Physics).
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Only None and FreezeRotation exist here; Unity's enum also has per-axis freeze flags.
    /// </summary>
    [System.Flags]
    public enum RigidbodyConstraints { None = 0, FreezeRotation = 112 }

    public class Rigidbody : Component
    {
        static readonly List<Rigidbody> all = new List<Rigidbody>();

        public Rigidbody() { all.Add(this); Physics.EnsureStepping(); }

        public Vector3 linearVelocity { get; set; }
        public bool isKinematic { get; set; }
        public RigidbodyConstraints constraints { get; set; }
        public Vector3 position => transform.position;

        internal static List<Rigidbody> Live()
        {
            all.RemoveAll(r => r == null);
            return all.FindAll(r => r.gameObject.activeInHierarchy && !r.gameObject.isPrefabAsset);
        }
    }
}
