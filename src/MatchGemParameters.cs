using Mirror;
using UnityEngine;

/// <summary>
/// Все настраиваемые числа партии по гемам и хижинам. Сервер и клиент
/// могут сверить значения по хэшу (<see cref="ComputeHash"/>), чтобы
/// поймать расхождение билдов или конфигов.
/// </summary>
[CreateAssetMenu(fileName = "MatchGemParameters", menuName = "Game/Match Gem Parameters")]
public class MatchGemParameters : ScriptableObject
{
    /// <summary>
    /// Bag and pocket counts are plain slot counts; the minimum of 1 keeps the bag able to hold at
    /// least one gem.
    /// </summary>
    [Header("Сумка и карманы")]
    [Tooltip("Сколько гемов вмещает сумка для гемов, шт. " +
             "Каждый гем занимает одно место, размеров у гемов нет.")]
    [SerializeField][Min(1)] private int bagCapacity = 5;

    [Tooltip("Сколько мест в карманах, шт. Гемы в карманы класть нельзя.")]
    [SerializeField][Min(0)] private int pocketSlots = 2;

    [Header("Спавн гемов")]
    [Tooltip("Сколько точек спавна должно быть у каждой локации гемов, шт. " +
             "Проверяется в редакторе на GemLocation.")]
    [SerializeField][Min(1)] private int pointsPerLocation = 12;

    /// <summary>
    /// Clamped by OnValidate to at most pointsPerLocation, since a slot holds no more than one gem.
    /// </summary>
    [Tooltip("Сколько слотов одновременно активно на локации, шт. " +
             "Слот держит в мире не больше одного гема.")]
    [SerializeField][Min(1)] private int activeSlotsPerLocation = 6;

    [Tooltip("Через сколько после подбора гема слот пробует создать новый, с.")]
    [SerializeField][Min(0f)] private float slotRecoveryTime = 150f;

    /// <summary>
    /// At 0.2, about one recovery in five yields no gem, until the in-a-row limit forces one.
    /// </summary>
    [Tooltip("Шанс, что восстановление слота окажется пустым: гем не появится, " +
             "и слот подождёт ещё один период, доля.")]
    [SerializeField][Range(0f, 1f)] private float emptyRecoveryChance = 0.2f;

    /// <summary>
    /// With the default 2, at most two empty recoveries happen in a row, so a slot waits no more
    /// than three periods of 150 s (450 s) for a gem.
    /// </summary>
    [Tooltip("Сколько пустых восстановлений подряд допускается; после этого " +
             "гем гарантирован, шт.")]
    [SerializeField][Min(0)] private int maxEmptyRecoveriesInRow = 2;

    /// <summary>
    /// The radius is measured horizontally, matching Hut.HorizontalDistance, so height inside the
    /// zone does not matter.
    /// </summary>
    [Header("Хижины")]
    [Tooltip("Радиус безопасной зоны вокруг хижины, по горизонтали от центра хижины, м. " +
             "В зоне игрок неуязвим, стрелять нельзя.")]
    [SerializeField][Min(0f)] private float safeZoneRadius = 12f;

    [Tooltip("Кто неуязвим в безопасной зоне: все игроки или только владелец хижины.")]
    [SerializeField] private SafeZoneProtection safeZoneProtection = SafeZoneProtection.AllPlayers;

    [Header("Выпавшие гемы")]
    [Tooltip("Через сколько исчезают выпавшие гемы, с. " +
             "Будет использоваться в задаче про смерть.")]
    [SerializeField][Min(0f)] private float droppedGemLifetime = 120f;

    /// <summary>Сколько гемов вмещает сумка.</summary>
    public int BagCapacity => bagCapacity;

    /// <summary>Сколько мест в карманах.</summary>
    public int PocketSlots => pocketSlots;

    /// <summary>Сколько точек спавна у каждой локации.</summary>
    public int PointsPerLocation => pointsPerLocation;

    /// <summary>Сколько слотов активно на локации.</summary>
    public int ActiveSlotsPerLocation => activeSlotsPerLocation;

    /// <summary>Через сколько слот пробует создать новый гем.</summary>
    public float SlotRecoveryTime => slotRecoveryTime;

    /// <summary>Доля пустых восстановлений слота.</summary>
    public float EmptyRecoveryChance => emptyRecoveryChance;

    /// <summary>Сколько пустых восстановлений подряд допускается.</summary>
    public int MaxEmptyRecoveriesInRow => maxEmptyRecoveriesInRow;

    /// <summary>Радиус безопасной зоны хижины, по горизонтали от её центра.</summary>
    public float SafeZoneRadius => safeZoneRadius;

    /// <summary>Кто неуязвим в безопасной зоне.</summary>
    public SafeZoneProtection SafeZoneProtection => safeZoneProtection;

    /// <summary>Через сколько исчезают выпавшие гемы.</summary>
    public float DroppedGemLifetime => droppedGemLifetime;

    /// <summary>Параметры текущей партии: из активного GameNetworkManager.
    /// Без него — общий экземпляр со значениями по умолчанию.</summary>
    public static MatchGemParameters Current =>
        NetworkManager.singleton is GameNetworkManager game
            ? game.GemParameters
            : (fallback != null ? fallback : (fallback = CreateInstance<MatchGemParameters>()));

    /// <summary>
    /// Created once on first use without a GameNetworkManager, then reused, so every caller outside
    /// a match reads the same default values.
    /// </summary>
    private static MatchGemParameters fallback;

    /// <summary>Хэш значений для перекрёстной проверки сервера и клиента.</summary>
    public ulong ComputeHash() => ParametersHash.Compute(this);

    private void OnValidate()
    {
        // OnValidate runs only in the editor; it keeps active slots within spawn points, so e.g.
        // 12 points and 8 slots stay unchanged, while 12 points and 15 slots are cut back to 12.
        if (activeSlotsPerLocation > pointsPerLocation)
        {
            Debug.LogWarning($"[Gems] {name}: активных слотов ({activeSlotsPerLocation}) больше, " +
                             $"чем точек спавна ({pointsPerLocation}) — исправлено.", this);
            activeSlotsPerLocation = pointsPerLocation;
        }
    }
}
