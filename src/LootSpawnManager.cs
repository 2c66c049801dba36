using System.Collections.Generic;
using Mirror;
using UnityEngine;

/// <summary>
/// Лут на точках сцены (дочерние объекты). Предметы бросаются детерминированным генератором
/// партии, записи лута живут в состоянии партии (<see cref="GameState.loot"/>).
/// </summary>
public class LootSpawnManager : MonoBehaviour
{
    public static LootSpawnManager Instance { get; private set; }

    [Tooltip("Точки лута; пусто — берутся дочерние объекты.")]
    [SerializeField] private List<Transform> lootPoints = new List<Transform>();
    [SerializeField] private string[] itemIds = { "test_item", "medkit", "battery" };

    private DeterministicRandom random;
    private MatchStateController subscribed;
    private bool polling;
    private MatchPhase polledPhase;

    private static GameState State => (NetworkManager.singleton as GameNetworkManager)?.Session?.State;

    private void Awake()
    {
        Instance = this;
        if (lootPoints.Count == 0)
            foreach (Transform child in transform) lootPoints.Add(child);
    }

    private void Start()
    {
        // A manager built by a scene load during a match binds itself; the first one is bound by
        // GameNetworkManager when the server starts.
        if (State != null) SubscribeToMatchState();
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
        if (subscribed != null) subscribed.PhaseChanged -= OnPhaseChanged;
    }

    /// <summary>Генератор, которым бросаются предметы (генератор партии — ради повторяемости).</summary>
    public void UseRandom(DeterministicRandom random) => this.random = random;

    /// <summary>Спавнить весь лут, когда матч переходит в вылазку.</summary>
    public void SubscribeToMatchState()
    {
        if (subscribed != null) subscribed.PhaseChanged -= OnPhaseChanged;
        subscribed = MatchStateController.Instance;
        if (subscribed != null) subscribed.PhaseChanged += OnPhaseChanged;
        // Without a controller the phase is polled from the match state instead.
        polling = subscribed == null;
        polledPhase = State?.match.phase ?? MatchPhase.Lobby;
    }

    private void Update()
    {
        GameState state = polling ? State : null;
        if (state == null || state.match.phase == polledPhase) return;
        polledPhase = state.match.phase;
        OnPhaseChanged(polledPhase);
    }

    private void OnPhaseChanged(MatchPhase phase)
    {
        if (phase == MatchPhase.Extraction) ForceSpawnAll();
    }

    /// <summary>Положить лут на каждую точку, где его ещё нет.</summary>
    public void ForceSpawnAll()
    {
        GameState state = State;
        DeterministicRandom rng = random ?? state?.match.random;
        if (state == null || rng == null || itemIds.Length == 0)
        {
            Debug.LogWarning("[Loot] Партия не запущена — лут не заспавнен.");
            return;
        }

        int spawned = 0;
        for (int i = 0; i < lootPoints.Count; i++)
        {
            int point = i;
            if (lootPoints[i] == null || state.loot.Exists(loot => loot.pointIndex == point)) continue;
            state.loot.Add(new LootState
            {
                id = state.match.IssueEntityId(),
                itemId = itemIds[rng.Range(0, itemIds.Length)],
                pointIndex = i,
                position = lootPoints[i].position,
            });
            spawned++;
        }
        Debug.Log($"[Loot] Заспавнено {spawned}, всего лута {state.loot.Count} на {lootPoints.Count} точках.");
    }
}
