/*
 * Holds the sound registry, surface settings, mixer references and host limits for events in one
 * asset, which Active loads from Resources. Each entry pairs a ushort network id with a
 * SoundDefinition. The lookups by id, by definition and by terrain layer are built lazily in
 * EnsureLookups and are dropped by setting byId to null after Add, on enable and in OnValidate.
 * Add and OnValidate get new ids from IssueId, which first lifts nextId above every id in the
 * list, so issued ids do not collide with those already present. BuildCanonicalString writes the
 * settings as text in a fixed order, and ComputeHash hashes that text.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

/// <summary>
/// Библиотека игровых звуков и их поверхностей: реестр объединяет сетевой ID пары со ScriptableObject,
/// поверхность хранит множитель дальности. Общие константы живут здесь же, а не в каждом клиенте.
///
/// <para><b>Сетевой ID не задавать вручную.</b> При добавлении записи ID выдаётся автоматически и больше не
/// меняется. Устаревшие записи не удаляются из списка: хэш контента считается по наборам с сортировкой,
/// порядок не важен, а случайная реассигнация ID рассинхронизировала бы сервер и клиентов.</para>
/// </summary>
[CreateAssetMenu(fileName = "SoundLibrary", menuName = "Game/Sound Library")]
public class SoundLibrary : ScriptableObject
{
    /// <summary>
    /// Path relative to a Resources folder, so the asset must carry this name there.
    /// </summary>
    public const string ResourcesPath = "SoundLibrary";

    /// <summary>Сопоставление слоя Terrain с поверхностью.</summary>
    [System.Serializable]
    public class TerrainLayerSurface
    {
        public TerrainLayer layer;
        public SurfaceType surface;
    }

    /// <summary>Запись реестра: стабильный сетевой ID и звук.</summary>
    [System.Serializable]
    public class Entry
    {
        [Tooltip("Сетевой ID. Выдаётся один раз и не меняется.")]
        public ushort id;
        public SoundDefinition definition;
    }

    // === Active ===
    private static SoundLibrary active;
    /// <summary>
    /// Limits loading to one attempt: after a failed load, later reads of Active return null
    /// without trying again or logging again.
    /// </summary>
    private static bool loadAttempted;

    public static SoundLibrary Active
    {
        get
        {
            if (active == null && !loadAttempted)
            {
                loadAttempted = true;
                active = Resources.Load<SoundLibrary>(ResourcesPath);
                if (active == null)
                {
                    Debug.LogError("[Sound] Не найдена библиотека звуков Resources/SoundLibrary — запустите Tools/Audio/Build Sound Assets.");
                }
            }

            return active;
        }
    }

    // === Serialized: Шаги ===
    [Header("Шаги")]
    [SerializeField] private FootstepParameters footsteps;
    [Header("Звуки")]
    [SerializeField] private List<Entry> entries = new List<Entry>();
    /// <summary>
    /// Starts at 1, so id 0 is never issued; EnsureLookups and OnValidate treat id 0 as "no id".
    /// </summary>
    [SerializeField, HideInInspector] private int nextId = 1;

    // === Serialized: Поверхности ===
    [Header("Поверхности")]
    [SerializeField] private List<SurfaceType> surfaces = new List<SurfaceType>();
    [Tooltip("Поверхность, если под ногами ничего не найдено.")]
    [SerializeField] private SurfaceType defaultSurface;
    [Tooltip("Слой текстуры Terrain → тип поверхности.")]
    [SerializeField] private List<TerrainLayerSurface> terrainLayers = new List<TerrainLayerSurface>();

    // === Serialized: Микшер ===
    [Header("Микшер")]
    [SerializeField] private AudioMixer mixer;
    [Tooltip("Группа для голосовой связи.")]
    [SerializeField] private AudioMixerGroup voiceGroup;

    // === Serialized: Игровые звуки-события ===
    [Header("Игровые звуки-события")]
    [Tooltip("Подбор гема. Звучит на хосте в точке, где лежал гем.")]
    [SerializeField] private SoundDefinition gemPickup;
    [Tooltip("Сдача гемов в хижине. Звучит на хосте у точки сдачи.")]
    [SerializeField] private SoundDefinition gemDeposit;

    // === Serialized: Проверка событий на хосте ===
    [Header("Проверка событий на хосте")]
    [Tooltip("Насколько далеко от персонажа инициатора может быть звук-событие, м.")]
    [SerializeField, Min(0)] private float maxEventOffset = 10f;
    [Tooltip("Сколько событий в секунду хост принимает от одного клиента.")]
    [SerializeField, Min(1)] private int maxEventsPerSecond = 20;
    [Tooltip("Допустимый диапазон множителя дальности события.")]
    [SerializeField, Min(0.01f)] private float minEventMultiplier = 0.25f;
    /// <summary>
    /// OnValidate raises this value to minEventMultiplier if it is set lower, so the clamp on the
    /// server gets an ordered range.
    /// </summary>
    [SerializeField, Min(0.01f)] private float maxEventMultiplier = 4f;

    [Header("Отладка")]
    [Tooltip("Тестовый звук-событие по клавише (Editor и Development Build).")]
    [SerializeField] private SoundDefinition testEvent;

    /// <summary>
    /// byId also marks whether the lookups are built: EnsureLookups rebuilds all three dictionaries
    /// when it is null, so dropping the lookups needs only byId = null.
    /// </summary>
    private Dictionary<ushort, SoundDefinition> byId;
    private Dictionary<SoundDefinition, ushort> idByDefinition;
    private Dictionary<TerrainLayer, SurfaceType> surfaceByLayer;

    // === Public ===
    public IReadOnlyList<Entry> Entries => entries;
    public AudioMixer Mixer => mixer;
    public AudioMixerGroup VoiceGroup => voiceGroup;
    public IReadOnlyList<SurfaceType> Surfaces => surfaces;
    public SurfaceType DefaultSurface => defaultSurface;
    public FootstepParameters Footsteps => footsteps;
    public float MaxEventOffset => maxEventOffset;
    public int MaxEventsPerSecond => maxEventsPerSecond;
    public float MinEventMultiplier => minEventMultiplier;
    public float MaxEventMultiplier => maxEventMultiplier;
    public SoundDefinition TestEvent => testEvent;
    public SoundDefinition GemPickup => gemPickup;
    public SoundDefinition GemDeposit => gemDeposit;

    public bool TryGet(ushort id, out SoundDefinition definition)
    {
        EnsureLookups();
        // False for id 0, for an entry whose definition is null, and for a repeated id after its
        // first entry, since those never enter the map.
        return byId.TryGetValue(id, out definition);
    }

    public bool TryGetId(SoundDefinition definition, out ushort id)
    {
        EnsureLookups();
        id = 0;
        // id is set to 0 before the lookup, so a null definition yields false with id 0. For a
        // definition listed under several ids, the first entry's id is returned.
        return definition != null && idByDefinition.TryGetValue(definition, out id);
    }

    public bool Contains(SoundDefinition definition) => TryGetId(definition, out _);

    /// <summary>Поверхность для слоя Terrain; если слоя нет в списке — <c>null</c>.</summary>
    public SurfaceType FindSurface(TerrainLayer layer)
    {
        EnsureLookups();
        // A null layer returns null without a lookup, because a Dictionary throws on a null key.
        return layer != null && surfaceByLayer.TryGetValue(layer, out SurfaceType surface) ? surface : null;
    }

    /// <summary>Регистрирует звук под новым ID. Если такой звук уже есть, возвращает его ID.</summary>
    public ushort Add(SoundDefinition definition)
    {
        // A definition already in the lookups returns its existing id, so repeated Add calls do
        // not create new entries.
        if (TryGetId(definition, out ushort existing))
        {
            return existing;
        }

        var entry = new Entry { id = IssueId(), definition = definition };
        entries.Add(entry);
        // Without this reset, TryGet would keep using the old map and not find the new id.
        byId = null;
        return entry.id;
    }

    // === Hash ===
    public ulong ComputeHash() => ParametersHash.Fnv1a64(BuildCanonicalString());

    /// <summary>
    /// Each sound is written as id=name|full|silence|delivery|volume|far; where far is start/width
    /// or "-", and a missing definition is written as id=null;. The sections always follow in the
    /// same order: sounds, surfaces, default, terrain, footsteps, events.
    /// </summary>
    public string BuildCanonicalString()
    {
        var sb = new System.Text.StringBuilder();

        // Записи сортируются по ID: порядок в списке на хеш не влияет.
        List<Entry> sorted = new List<Entry>(entries);
        // A copy is sorted so that the serialized list keeps its order.
        sorted.Sort((a, b) => a.id.CompareTo(b.id));

        sb.Append("sounds:");
        foreach (Entry entry in sorted)
        {
            SoundDefinition s = entry.definition;
            sb.Append(entry.id).Append('=');
            if (s == null)
            {
                sb.Append("null;");
                continue;
            }

            sb.Append(s.name).Append('|')
              .Append(F(s.FullVolumeDistance)).Append('|')
              .Append(F(s.SilenceDistance)).Append('|')
              .Append(s.Delivery).Append('|')
              .Append(F(s.Volume)).Append('|')
              .Append(s.HasFarVariant ? F(s.FarStartDistance) + "/" + F(s.FarBlendWidth) : "-")
              .Append(';');
        }

        sb.Append("surfaces:");
        // Surfaces and terrain layers keep their list order, so reordering them changes the
        // string, unlike reordering entries.
        foreach (SurfaceType s in surfaces)
        {
            AppendSurface(sb, s);
        }

        sb.Append("default:");
        AppendSurface(sb, defaultSurface);

        sb.Append("terrain:");
        foreach (var tl in terrainLayers)
        {
            sb.Append(tl.layer != null ? tl.layer.name : "null").Append("->")
              .Append(tl.surface != null ? tl.surface.name : "null").Append(';');
        }

        // Footstep settings add their own canonical text, or "null" when none are assigned.
        sb.Append("footsteps:").Append(footsteps != null ? footsteps.BuildCanonicalString() : "null");
        sb.Append("events:").Append(F(maxEventOffset)).Append('|').Append(maxEventsPerSecond).Append('|')
          .Append(F(minEventMultiplier)).Append('|').Append(F(maxEventMultiplier)).Append(';');

        return sb.ToString();
    }

    /// <summary>
    /// A missing surface is written with the same null; marker as a missing sound; otherwise its
    /// name and its three multipliers are written.
    /// </summary>
    private static void AppendSurface(System.Text.StringBuilder sb, SurfaceType s)
    {
        if (s == null)
        {
            sb.Append("null;");
            return;
        }

        sb.Append(s.name).Append('|').Append(F(s.HearingRangeMultiplier)).Append('|')
          .Append(F(s.VolumeMultiplier)).Append('|').Append(F(s.SpeedMultiplier)).Append(';');
    }

    /// <summary>
    /// Every float goes through the one formatter, so the same value always produces the same text.
    /// </summary>
    private static string F(float value) => ParametersHash.FormatValue(value);

    // === Private ===
    /// <summary>
    /// Следующий свободный ID. Сервер и клиенты решают, что именно играть,
    /// по этому числу, поэтому для одного звука он один и тот же всегда.
    /// </summary>
    private ushort IssueId()
    {
        // Scans the list first, so ids typed in by hand or merged from elsewhere are skipped.
        // Example: with ids 1, 2 and 7 and nextId 3, the call returns 8 and leaves nextId at 9.
        foreach (Entry entry in entries)
        {
            nextId = Mathf.Max(nextId, entry.id + 1);
        }

        // 65535 can still be issued; after that nextId is 65536 and the next call throws.
        if (nextId > ushort.MaxValue)
        {
            throw new System.InvalidOperationException("[Sound] Закончились ID звуков.");
        }

        // Returns the current value, then advances it, so the same id is not handed out twice.
        return (ushort)nextId++;
    }

    private void EnsureLookups()
    {
        if (byId != null)
        {
            return;
        }

        byId = new Dictionary<ushort, SoundDefinition>();
        idByDefinition = new Dictionary<SoundDefinition, ushort>();
        foreach (Entry entry in entries)
        {
            // Entries with a null definition or id 0 stay out of both maps, so they cannot be
            // found by id or by definition.
            if (entry.definition == null || entry.id == 0)
            {
                continue;
            }

            // Дубликат id — ошибка реестра; оставляем первый, чтобы не падать в рантайме.
            if (byId.ContainsKey(entry.id))
            {
                continue;
            }

            byId.Add(entry.id, entry.definition);
            // TryAdd keeps the first id for a definition listed twice instead of throwing.
            idByDefinition.TryAdd(entry.definition, entry.id);
        }

        // The first mapping of a layer wins; pairs missing a layer or a surface are ignored.
        surfaceByLayer = new Dictionary<TerrainLayer, SurfaceType>();
        foreach (var tl in terrainLayers)
        {
            if (tl.layer != null && tl.surface != null)
            {
                surfaceByLayer.TryAdd(tl.layer, tl.surface);
            }
        }
    }

    // === Unity ===
    private void OnEnable()
    {
        // The dictionaries are not serialized, so they are dropped on enable and rebuilt from the
        // serialized lists on first use.
        byId = null;
    }

    private void OnValidate()
    {
        // Старые записи без ID получают его автоматически; дубликаты — тоже.
        var seen = new HashSet<ushort>();
        // This pass lifts nextId above all ids before any reissue. Example: with ids [5, 0, 5],
        // the 0 becomes 6, the second 5 becomes 7, and the first 5 stays.
        foreach (Entry entry in entries)
        {
            nextId = Mathf.Max(nextId, entry.id + 1);
        }

        foreach (Entry entry in entries)
        {
            // The first holder of an id keeps it; zero ids and later duplicates get fresh ids.
            if (entry.id == 0 || !seen.Add(entry.id))
            {
                entry.id = IssueId();
                seen.Add(entry.id);
            }
        }

        if (minEventMultiplier > maxEventMultiplier)
        {
            maxEventMultiplier = minEventMultiplier;
        }

        // Ids may have just changed, so the lookups are dropped and rebuilt on the next query.
        byId = null;
    }
}
