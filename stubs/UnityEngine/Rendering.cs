// Stand-in for Unity's rendering types (Camera, Renderer, Material, Shader, Texture, LineRenderer,
// ParticleSystem, Gizmos, ShadowCastingMode): they hold their values and draw nothing.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, ShadowsOnly }
}

namespace UnityEngine
{
    public class Texture : Object { }

    public class Texture2D : Texture
    {
        public static Texture2D whiteTexture { get; } = new Texture2D();
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        /// <summary>
        /// Every name gives a new shader here, even an unknown one, while Unity's Shader.Find
        /// returns null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
        public static int PropertyToID(string name) { lock (ids) return ids.TryGetValue(name, out int id) ? id : ids[name] = ids.Count + 1; }
    }

    public class Material : Object
    {
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { shader = source.shader; color = source.color; name = source.name; }
        public Shader shader { get; set; }
        public Color color { get; set; } = Color.white;
    }

    // Nothing is drawn, so the values set are not kept.
    public sealed class MaterialPropertyBlock
    {
        public void SetColor(int nameID, Color value) { }
    }

    public class Renderer : Component
    {
        Material m_Material;
        [System.NonSerialized] bool m_Instanced;
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public Material sharedMaterial { get => m_Material; set { m_Material = value; m_Instanced = false; } }

        // Like Unity: the first read makes a per-renderer copy of the shared material.
        public Material material
        {
            get
            {
                if (!m_Instanced && m_Material != null) { m_Material = new Material(m_Material); m_Instanced = true; }
                return m_Material;
            }
            set { m_Material = value; m_Instanced = true; }
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties) { }
    }

    public class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[0];
        public bool loop { get; set; }
        public bool useWorldSpace { get; set; } = true;
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public int positionCount { get => points.Length; set => System.Array.Resize(ref points, value); }
        public void SetPosition(int index, Vector3 position) => points[index] = position;
    }

    public class ParticleSystem : Component
    {
        /// <summary>
        /// This stays false until Play is called, while Unity starts a system with playOnAwake, on
        /// by default, without any call.
        /// </summary>
        public bool isPlaying { get; private set; }
        public EmissionModule emission => new EmissionModule(this);
        internal bool emissionEnabled = true;
        public void Play() => isPlaying = true;

        public struct EmissionModule
        {
            readonly ParticleSystem owner;
            internal EmissionModule(ParticleSystem owner) { this.owner = owner; }
            public bool enabled { get => owner.emissionEnabled; set => owner.emissionEnabled = value; }
        }
    }

    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;

        public static Camera main
        {
            get
            {
                Camera[] cameras = FindObjectsByType<Camera>(FindObjectsSortMode.InstanceID);
                foreach (Camera c in cameras) if (c.enabled && c.gameObject.CompareTag("MainCamera")) return c;
                // This fallback to any enabled camera is stub behaviour, while Unity's Camera.main
                // returns null when no enabled camera is tagged MainCamera.
                foreach (Camera c in cameras) if (c.enabled) return c;
                return null;
            }
        }

        // Pinhole projection: x, y in pixels from the bottom-left corner, z the depth in world units.
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 p = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float f = Screen.height * 0.5f / System.MathF.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float z = p.z == 0f ? 1e-6f : p.z;
            return new Vector3(Screen.width * 0.5f + p.x * f / z, Screen.height * 0.5f + p.y * f / z, p.z);
        }
    }

    public static class Gizmos
    {
        public static Color color { get; set; }
        public static Matrix4x4 matrix { get; set; }
        public static void DrawWireCube(Vector3 center, Vector3 size) { }
    }
}
