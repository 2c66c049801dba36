/*
 * Draws fading hearing-range rings for played sounds. Add places a LineRenderer ring of the given
 * radius at ground height under the sound and colours it by delivery kind. Tick fades each active
 * ring's alpha linearly and hides it after Lifetime. Hidden rings stay in the list and Acquire
 * reuses them, so rings are never destroyed. The static Enabled flag gates Add, and turning it off
 * hides every ring on the next Tick.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Дев-инструмент наблюдаемости: круги слышимости от проигранного звука.
/// Круг строится по радиусу уже проигранного звука, над землёй под точкой звука,
/// и линейно гаснет за <see cref="Lifetime"/> секунд.
/// </summary>
public sealed class SoundDebugCircles
{
    /// <summary>Сколько секунд висит круг после звука, до полного исчезновения (линейное затухание альфы).</summary>
    private const float Lifetime = 2f;

    /// <summary>
    /// Also used as each ring's positionCount; loop closes the last point back to the first.
    /// </summary>
    private const int Segments = 64;
    private const float LineWidth = 0.06f;
    /// <summary>
    /// Lifts the ring slightly above the hit point so it draws over the ground surface.
    /// </summary>
    private const float GroundOffset = 0.05f;
    private const float GroundProbeHeight = 1f;
    /// <summary>
    /// The ray starts 1 m above the sound and reaches 4 m down, so ground up to 3 m below is found.
    /// Otherwise the sound's own height is used.
    /// </summary>
    private const float GroundProbeLength = 4f;

    private readonly Transform root;
    private Material material;
    private readonly List<Circle> circles = new List<Circle>();

    public SoundDebugCircles(Transform parent)
    {
        root = new GameObject("SoundDebugCircles").transform;
        root.SetParent(parent, false);
    }

    /// <summary>Включены ли круги слышимости.</summary>
    public static bool Enabled { get; set; }

    /// <summary>Добавляет круг для только что проигранного звука.</summary>
    public void Add(SoundDefinition definition, Vector3 position, float radius)
    {
        if (!Enabled)
        {
            return;
        }

        float groundY = position.y;
        if (Physics.Raycast(position + Vector3.up * GroundProbeHeight, Vector3.down,
                            out var hit, GroundProbeLength, ~0, QueryTriggerInteraction.Ignore))
        {
            groundY = hit.point.y;
        }

        var circle = Acquire();
        circle.startedAt = Time.time;
        // Event sounds are orange and derived sounds are cyan.
        circle.color = definition.Delivery == SoundDelivery.Event ? EventColor : DerivedColor;
        circle.line.gameObject.SetActive(true);

        for (int i = 0; i < Segments; i++)
        {
            // With 64 segments, i = 16 gives angle π/2, the point at +radius along z.
            float angle = i * Mathf.PI * 2f / Segments;
            circle.line.SetPosition(i,
                new Vector3(position.x + Mathf.Cos(angle) * radius, groundY + GroundOffset,
                            position.z + Mathf.Sin(angle) * radius));
        }

        SetAlpha(circle, 1f);
    }

    public void Tick()
    {
        foreach (var circle in circles)
        {
            if (!circle.line.gameObject.activeSelf)
            {
                continue;
            }

            float age = Time.time - circle.startedAt;
            // Clearing Enabled hides rings here instead of letting them finish fading.
            if (age >= Lifetime || !Enabled)
            {
                circle.line.gameObject.SetActive(false);
                continue;
            }

            // At age 0.5 s alpha is 1 − 0.5 / 2 = 0.75.
            SetAlpha(circle, 1f - age / Lifetime);
        }
    }

    private static void SetAlpha(Circle circle, float alpha)
    {
        var color = circle.color;
        color.a = alpha;
        circle.line.startColor = color;
        circle.line.endColor = color;
    }

    /// <summary>
    /// Returns the first hidden ring; only when all are visible does it create a new one, named by
    /// its index and parented under root.
    /// </summary>
    private Circle Acquire()
    {
        foreach (var circle in circles)
        {
            if (!circle.line.gameObject.activeSelf)
            {
                return circle;
            }
        }

        if (material == null)
        {
            var shader = Shader.Find("Sprites/Default");
            // Created once and shared by every ring; each ring gets its colour from start and end
            // colours, not from the material.
            material = new Material(shader);
        }

        var go = new GameObject($"Circle_{circles.Count}");
        go.transform.SetParent(root, false);
        var line = go.AddComponent<LineRenderer>();
        line.useWorldSpace = true;
        line.loop = true;
        line.positionCount = Segments;
        line.widthMultiplier = LineWidth;
        line.sharedMaterial = material;
        line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        line.receiveShadows = false;

        var newCircle = new Circle { line = line };
        circles.Add(newCircle);
        return newCircle;
    }

    private static readonly Color DerivedColor = new Color(0.2f, 0.85f, 1f);
    private static readonly Color EventColor = new Color(1f, 0.55f, 0.1f);

    private sealed class Circle
    {
        public LineRenderer line;
        public float startedAt;
        public Color color;
    }
}
