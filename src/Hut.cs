/*
 * Describes one hut on the map and keeps a static registry of every awakened hut so other code can
 * look one up by layout index. Geometry queries are computed on demand from the transform and
 * serialized fields: the interior box, the deposit area, the horizontal distance to the safe-zone
 * centre and the spawn pose. The server writes the sleeping, occupied and owner-inside flags
 * through ServerSetState, and they reach clients as SyncVars. The owner-inside flag drives the
 * chimney smoke through its hook and again when the client starts. Marker renderers are tinted
 * from the colour field at runtime and whenever the field is edited in the inspector.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;

/// <summary>
/// Хижина на карте: цвет, место возрождения, объём «внутри», зона сдачи и
/// безопасная зона. Расстояние до центра безопасной зоны считается по
/// горизонтали.
/// </summary>
[RequireComponent(typeof(NetworkIdentity))]
public class Hut : NetworkBehaviour
{
    /// <summary>
    /// Filled in Awake and emptied in OnDestroy, so it holds only huts whose Awake has run, in
    /// registration order rather than by index.
    /// </summary>
    private static readonly List<Hut> all = new List<Hut>();

    [Tooltip("Цвет хижины: основной цвет игрока, который её займёт, и цвет её локации гемов.")]
    [SerializeField] private GameColor color = GameColor.Red;

    [Tooltip("Номер хижины в раскладке, 0..3. Задаёт порядок мест хижин в " +
             "состоянии партии и номер для hut.claim.")]
    [SerializeField][Min(0)] private int index;

    [Tooltip("Центр объёма «внутри хижины», локальные координаты, м. " +
             "Вход в этот объём занимает свободную хижину.")]
    [SerializeField] private Vector3 interiorCenter = new Vector3(0f, 1.5f, 0f);

    [Tooltip("Размер объёма «внутри хижины», м.")]
    [SerializeField] private Vector3 interiorSize = new Vector3(6f, 3f, 8f);

    [Tooltip("Где появляется владелец при возрождении. Пусто — центр хижины.")]
    [SerializeField] private Transform spawnPoint;

    [Tooltip("Точка сдачи гемов. Пусто — гемы сдаются при входе в любой части хижины.")]
    [SerializeField] private HutDepositPoint depositPoint;

    [Tooltip("Рендереры, которые красятся в цвет хижины.")]
    [SerializeField] private Renderer[] colorMarkers = new Renderer[0];

    [Tooltip("Дым из трубы: идёт, только когда владелец внутри.")]
    [SerializeField] private ParticleSystem smoke;

    /// <summary>
    /// Replicated flags; a hut reads as sleeping, unoccupied and with its owner outside until the
    /// server calls ServerSetState.
    /// </summary>
    [SyncVar] private bool isSleeping = true;
    [SyncVar] private bool isOccupied;
    /// <summary>
    /// Only this flag has a hook, because it alone changes something visible on the client: the
    /// smoke.
    /// </summary>
    [SyncVar(hook = nameof(OnOwnerInsideChanged))] private bool ownerInside;

    /// <summary>
    /// Created lazily in ApplyColorMarkers, because OnValidate can call that method in the editor
    /// before Awake has run.
    /// </summary>
    private MaterialPropertyBlock markerBlock;
    /// <summary>
    /// Shader property IDs are cached once so that each recolour avoids string lookups.
    /// </summary>
    private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
    private static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");

    /// <summary>Все хижины сцены.</summary>
    public static IReadOnlyList<Hut> All => all;

    public int Index => index;
    public GameColor HutColor => color;
    public bool IsSleeping => isSleeping;
    public bool IsOccupied => isOccupied;
    public bool OwnerInside => ownerInside;
    public HutDepositPoint DepositPoint => depositPoint;

    /// <summary>Центр безопасной зоны — центр хижины.</summary>
    public Vector3 SafeZoneCenter => transform.position;

    /// <summary>Точка сдачи гемов: зона сдачи, либо центр объёма «внутри».</summary>
    public Vector3 DepositPosition => depositPoint != null
        ? depositPoint.transform.position
        : transform.TransformPoint(interiorCenter);

    /// <summary>Где появляется владелец при возрождении.</summary>
    public Pose SpawnPose => spawnPoint != null
        ? new Pose(spawnPoint.position, spawnPoint.rotation)
        : new Pose(transform.position, transform.rotation);

    /// <summary>Горизонтальное расстояние точки от центра хижины, м.</summary>
    public float HorizontalDistance(Vector3 world)
    {
        // Worked example: a point offset (3, 10, 4) from the hut centre gives d = (3, 0, 4) and a
        // distance of 5, whatever the height difference.
        Vector3 d = world - SafeZoneCenter;
        d.y = 0f;
        return d.magnitude;
    }

    /// <summary>Хижина по номеру раскладки.</summary>
    public static Hut FindByIndex(int hutIndex)
    {
        // Linear scan that returns the first hut with that index, so with duplicate indices the
        // earlier-registered hut wins; null comes back when nothing matches.
        foreach (Hut hut in all)
        {
            if (hut != null && hut.index == hutIndex)
            {
                return hut;
            }
        }

        return null;
    }

    /// <summary>Хижины сцены, по номеру раскладки.</summary>
    public static List<Hut> CollectSorted()
    {
        // Unlike All, this queries the scene directly and includes inactive objects, so it also
        // finds huts whose Awake has not run.
        var result = new List<Hut>(FindObjectsByType<Hut>(FindObjectsInactive.Include, FindObjectsSortMode.None));
        // List.Sort is not stable, so huts that share an index come back in no fixed order.
        result.Sort((a, b) => a.index.CompareTo(b.index));
        return result;
    }

    /// <summary>Лежит ли точка внутри объёма «внутри хижины».</summary>
    public bool ContainsPoint(Vector3 world)
    {
        // The point is taken into the hut's local space, so the box turns and scales with the hut.
        // With the defaults, local point (2.9, 0.2, -3.9) gives d = (2.9, -1.3, -3.9) against
        // half-size (3, 1.5, 4) and counts as inside.
        Vector3 d = transform.InverseTransformPoint(world) - interiorCenter;
        Vector3 half = interiorSize * 0.5f;
        // The comparisons are inclusive, so a point lying exactly on a face counts as inside.
        return Mathf.Abs(d.x) <= half.x && Mathf.Abs(d.y) <= half.y && Mathf.Abs(d.z) <= half.z;
    }

    /// <summary>Вошла ли точка в область, где владелец мог сдавать гемы.</summary>
    public bool IsInDepositArea(Vector3 world)
    {
        // Without a deposit point, the whole interior box acts as the deposit area.
        return depositPoint != null ? depositPoint.Contains(world) : ContainsPoint(world);
    }

    /// <summary>
    /// Серверная запись состояния хижины, которое видно всем.
    /// </summary>
    [Server]
    public void ServerSetState(bool sleeping, bool occupied, bool inside)
    {
        // Plain SyncVar writes; Mirror sends them to clients, and a change of ownerInside fires
        // OnOwnerInsideChanged there.
        isSleeping = sleeping;
        isOccupied = occupied;
        ownerInside = inside;
    }

    private void Awake()
    {
        all.Add(this);
        // Smoke starts off, so a fresh hut does not smoke before its replicated state is applied.
        ApplySmoke(false);
        ApplyColorMarkers();
    }

    private void OnValidate()
    {
        ApplyColorMarkers();
    }

    /// <summary>
    /// Покраска отметок по полю <see cref="color"/> через блок свойств:
    /// общие материалы рендеров не трогаются.
    /// </summary>
    private void ApplyColorMarkers()
    {
        if (markerBlock == null)
        {
            markerBlock = new MaterialPropertyBlock();
        }

        Color value = GemColors.ToColor(color);
        markerBlock.SetColor(BaseColorId, value);
        // Emission is the base colour scaled by 0.4 in every channel, alpha included.
        markerBlock.SetColor(EmissionColorId, value * 0.4f);

        foreach (Renderer marker in colorMarkers)
        {
            if (marker != null)
            {
                // One shared block serves every marker; SetPropertyBlock applies per-renderer
                // overrides without creating material instances.
                marker.SetPropertyBlock(markerBlock);
            }
        }
    }

    private void OnDestroy()
    {
        // Keeps All free of destroyed huts.
        all.Remove(this);
    }

    public override void OnStartClient()
    {
        base.OnStartClient();
        // Applies the owner-inside value that arrived with the spawn data, since the hook reports
        // only later changes.
        ApplySmoke(ownerInside);
    }

    private void OnOwnerInsideChanged(bool oldValue, bool newValue)
    {
        ApplySmoke(newValue);
    }

    private void ApplySmoke(bool enabled)
    {
        if (smoke == null)
        {
            return;
        }

        ParticleSystem.EmissionModule emission = smoke.emission;
        // Turning emission off stops new particles, while particles already emitted live out their
        // lifetime and the system keeps playing.
        emission.enabled = enabled;
        if (enabled && !smoke.isPlaying)
        {
            // Play is needed the first time and after the system has stopped; it is skipped while
            // the system is already playing, so the running system is not restarted.
            smoke.Play();
        }
    }
}
