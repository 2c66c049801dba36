using System;
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using CyviNia.Voice;

/// <summary>
/// Игровой NetworkManager поверх Mirror.
/// Транспорт выбирается стандартным способом Mirror — назначением компонента <see cref="NetworkManager.transport"/>
/// на объект с NetworkManager в инспекторе. Steam-сборка подставит Steam-транспорт заменой компонента
/// транспорта в сцене.
/// Код клиента и сервера различается Mirror по mode (client/server/host), а не условными директивами.
/// Сетевые объекты спаунятся через пул <see cref="PoolManager"/>; хук <see cref="NetworkManager.OnStartServer"/>
/// инициализирует партию.
/// </summary>
[AddComponentMenu("Network/Game Network Manager")]
public class GameNetworkManager : NetworkManager, INetworkService, IMigrationDriver
{
    /// <summary>Жёсткий лимит игроков за сессию (2–4 человека).</summary>
    public const int MaxPlayers = 4;

    [Header("Smoke Test")]
    [Tooltip("Префаб куба с Network Identity + NetworkTestCube, зарегистрированный в Registered Spawnable Prefabs.")]
    [SerializeField] GameObject testCubePrefab;

    [Header("Game State")]
    [Tooltip("Префаб с Network Identity + MatchStateController, зарегистрированный в Registered Spawnable Prefabs.")]
    [SerializeField] GameObject matchStatePrefab;

    [Header("Interaction Smoke Test")]

    [Header("Player Spawning")]
    [Tooltip("Объект сцены с PlayerSpawnPoints — задаёт точки спауна для до MaxPlayers клиентов.")]
    [SerializeField] PlayerSpawnPoints spawnPoints;

    [Header("Match")]
    [Tooltip("Seed новой партии; 0 — случайный.")]
    [SerializeField] int matchSeed;
    [SerializeField, Min(0)] int layoutIndex;

    [Header("Session")]
    [SerializeField] NetworkSessionParameters sessionParameters;

    [Header("Voice")]
    [SerializeField] VoiceParameters voiceParameters;
    [SerializeField] VoiceLocalSettings voiceLocalSettings;

    [Header("Gems")]
    [Tooltip("Общие параметры гемов и хижин; хэш сверяется при подключении.")]
    [SerializeField] MatchGemParameters gemParameters;
    [Tooltip("Префаб гема с Network Identity + NetworkGem, зарегистрированный в Registered Spawnable Prefabs.")]
    [SerializeField] GameObject gemPrefab;

    /// <summary>Как часто сервер повторяет рассылку флага паузы, пока пауза активна — повторы чинят
    /// потерянное сообщение.</summary>
    private const double PauseBroadcastInterval = 0.25;

    readonly SnapshotAssembler snapshotAssembler = new SnapshotAssembler();
    GameSession session;
    SnapshotBroadcaster snapshotBroadcaster;
    SessionTransport sessionTransport;
    SnapshotStore snapshots;
    HostMigration migration;
    MatchEventLog clientLog;
    PendingMigration pendingMigration;
    bool intentionalDisconnect;
    bool quitting;
    /// <summary>В партии как клиент — обрыв подключения к хосту в этом состоянии запускает миграцию.</summary>
    bool inMatchAsClient;
    /// <summary>Хост сообщил «я выхожу» — клиент сам закрывает подключение и начинает миграцию.</summary>
    bool hostLeavingReceived;
    string lastClientError;
    /// <summary>Время последней рассылки паузы клиентам (повторы раз в
    /// <see cref="PauseBroadcastInterval"/> при активной паузе).</summary>
    double lastPauseBroadcast = double.NegativeInfinity;
    bool pauseBroadcastActive;
    VoiceChat voiceChat;
    SoundSystem soundSystem;

    /// <summary>Сессия текущей партии на хосте; на клиенте null.</summary>
    public GameSession Session => session;

    /// <summary>Оркестратор миграции хоста — состояние и причина смены, как их видят UI и снимок
    /// боя.</summary>
    public HostMigration Migration => migration;

    /// <summary>Идентификатор текущей партии: на хосте — из состояния, во время поиска преемника — из снимка
    /// миграции, на клиенте — из последнего полученного снимка.</summary>
    public string CurrentSessionId
    {
        get
        {
            // The host's live state is read first. While searching, there is no connection, so the
            // migration snapshot supplies the id.
            if (NetworkServer.active && session?.State != null)
            {
                return session.State.match.sessionId;
            }
            if (migration != null && migration.CurrentStage == HostMigration.Stage.Searching)
            {
                return migration.Snapshot?.Snapshot.state.match.sessionId;
            }
            if (NetworkClient.active)
            {
                return snapshots?.Latest?.Snapshot.state.match.sessionId;
            }
            return null;
        }
    }

    /// <summary>Реальное время с запуска — по нему отсчитываются снимки, пауза и миграция.</summary>
    static double Now => Time.realtimeSinceStartupAsDouble;

    /// <summary>Кольцо снимков для отладочных кнопок и логирования миграции.</summary>
    public SnapshotStore Snapshots => snapshots ?? (snapshots = new SnapshotStore(SessionParameters.StoredSnapshotCount));

    /// <summary>Параметры срока жизни снимков и внутрисекундных событий; задаются ассетом
    /// <see cref="NetworkSessionParameters"/>, назначенным в инспекторе. Без назначения — значения по умолчанию с предупреждением.</summary>
    public NetworkSessionParameters SessionParameters
    {
        get
        {
            // A missing asset is replaced by a default instance once. The warning is logged only
            // on that first access.
            if (sessionParameters == null)
            {
                Debug.LogWarning("[Net] NetworkSessionParameters не назначен в GameNetworkManager — использую значения по умолчанию.");
                sessionParameters = ScriptableObject.CreateInstance<NetworkSessionParameters>();
            }
            return sessionParameters;
        }
    }

    /// <summary>Параметры голоса; задаются ассетом <see cref="VoiceParameters"/>,
    /// назначенным в инспекторе. Без назначения — значения по умолчанию с предупреждением.</summary>
    public VoiceParameters VoiceParameters
    {
        get
        {
            if (voiceParameters == null)
            {
                Debug.LogWarning("[Net] VoiceParameters не назначен в GameNetworkManager — использую значения по умолчанию.");
                voiceParameters = ScriptableObject.CreateInstance<VoiceParameters>();
            }
            return voiceParameters;
        }
    }

    /// <summary>Общие параметры гемов и хижин — задаются ассетом <see cref="MatchGemParameters"/>, назначенным
    /// в инспекторе; без назначения — значения по умолчанию с предупреждением.</summary>
    public MatchGemParameters GemParameters
    {
        get
        {
            if (gemParameters == null)
            {
                Debug.LogWarning("[Net] MatchGemParameters не назначен в GameNetworkManager — использую значения по умолчанию.");
                gemParameters = ScriptableObject.CreateInstance<MatchGemParameters>();
            }
            return gemParameters;
        }
    }

    /// <summary>Локальные настройки голоса; задаются ассетом
    /// <see cref="VoiceLocalSettings"/>.</summary>
    VoiceLocalSettings VoiceLocalSettings
    {
        get
        {
            if (voiceLocalSettings == null)
            {
                Debug.LogWarning("[Net] VoiceLocalSettings не назначен в GameNetworkManager — использую значения по умолчанию.");
                voiceLocalSettings = ScriptableObject.CreateInstance<VoiceLocalSettings>();
            }
            return voiceLocalSettings;
        }
    }

    /// <summary>Событие подключения пира (для лога миграции); срабатывает при подключении клиента к серверу
    /// и при подключении локального клиента к хосту.</summary>
    public static event System.Action OnPeerConnectedStatic;

    /// <summary>Событие отключения пира (для лога миграции); срабатывает и на сервере, и на клиенте.</summary>
    public static event System.Action OnPeerDisconnectedStatic;

    /// <summary>Реализация <see cref="INetworkService"/> через статическое событие.</summary>
    event System.Action INetworkService.OnPeerConnected
    {
        add => OnPeerConnectedStatic += value;
        remove => OnPeerConnectedStatic -= value;
    }

    /// <summary>Реализация <see cref="INetworkService"/> через статическое событие.</summary>
    event System.Action INetworkService.OnPeerDisconnected
    {
        add => OnPeerDisconnectedStatic += value;
        remove => OnPeerDisconnectedStatic -= value;
    }

    /// <summary>
    /// A host has both the server and its local client running. A dedicated server alone is not
    /// counted as a host.
    /// </summary>
    public bool IsHost => NetworkServer.active && NetworkClient.isConnected;

    public bool IsClientOnly => NetworkClient.isConnected && !NetworkServer.active;

    public bool IsConnected => NetworkClient.isConnected || NetworkServer.active;

    public void StartHost()
    {
        base.StartHost();
    }

    /// <summary>Вступление в партию по адресу, сохранённому в текущем UI и транспорте сборки.
    /// Отдельно от Mirror-метода
    /// StartClient(uri): тот работает с <see cref="Uri"/>, который этот проект
    /// не использует. <see cref="NetworkManager.networkAddress"/> у транспорта
    /// Steam — SteamID хоста, IP — у остальных.</summary>
    public void StartClient(string address)
    {
        networkAddress = address;
        base.StartClient();
    }

    /// <summary>
    /// Выход игрока из партии.
    /// Хост: перед выходом рассылает клиентам последний снимок вместе с флагом "хост уходит" —
    /// преемник начнёт миграцию со своим снимком, не дожидаясь периодической рассылки.
    /// Клиент: закрывает подключение.
    /// В обоих случаях остановка Mirror ведёт к OnStopServer/OnStopClient — очистку делает тот же код,
    /// что и при обычном обрыве связи.
    /// </summary>
    public void Disconnect()
    {
        // This flag is set before any stop, so the OnClientDisconnect triggered by the stop does
        // not start a migration.
        intentionalDisconnect = true;
        // Leaving cancels any migration in progress, so the search does not continue after a
        // deliberate exit.
        migration?.Reset();
        if (NetworkServer.active && NetworkClient.isConnected)
        {
            LeaveAsHost(stop: true);
        }
        else if (NetworkClient.active)
        {
            StopClient();
        }
        else if (NetworkServer.active)
        {
            StopServer();
        }
    }

    /// <summary>Выход хоста: рассылка финального снимка и сообщения "хост уходит" удалённым клиентам
    /// и выталкивание пакетов — без этого ушедшему хосту нечего предложить преемнику.
    /// <paramref name="stop"/> — остановить и хост (кнопка Leave в игре)
    /// или оставить остановку на закрытие приложения.</summary>
    void LeaveAsHost(bool stop)
    {
        bool hasClients = false;
        foreach (NetworkConnectionToClient conn in NetworkServer.connections.Values)
        {
            // The host's local connection and connections that never finished authentication do
            // not count as successors. The snapshot is sent only if a real remote client exists.
            if (conn is LocalConnectionToClient || !conn.isAuthenticated) continue;
            hasClients = true;
            break;
        }
        if (hasClients && session?.State != null)
        {
            PlayerState localPlayer = null;
            if (NetworkServer.localConnection?.authenticationData is SessionAuthData hostData)
            {
                localPlayer = session.State.FindPlayer(hostData.playerId);
            }
            session.Log.Record(MatchEventType.HostLeft, session.State, localPlayer,
                "хост выходит: финальный снимок и «хост уходит» разосланы клиентам");
            // The final snapshot is sent before HostLeavingMessage so that the successor already
            // holds the latest state when it starts migrating.
            snapshotBroadcaster?.SendNow(Now, "хост уходит");
            SendToRemoteClients(new HostLeavingMessage
            {
                sessionId = session.State.match.sessionId,
                lastSnapshotSequence = session.State.match.snapshotSequence
            });
            // Packets must be pushed out before StopHost closes the connections, because Leave or
            // quit runs outside the network loop.
            FlushServer();
        }
        // When the app is quitting, stop is false and base.OnApplicationQuit handles the shutdown.
        if (stop) StopHost();
    }

    /// <summary>Выталкивает исходящие сообщения Mirror в тот же кадр: если выход вызван не из игрового цикла
    /// (клик по Leave или закрытие окна — там NetworkLateUpdate уже прошёл), отправка снимка затянулась
    /// бы до следующего кадра, а остановка после этого закрыла бы соединения с ещё не доставленными
    /// пакетами. Если метод не найден, выталкивание пропускается.</summary>
    static void FlushServer()
    {
        var method = typeof(NetworkServer).GetMethod("NetworkLateUpdate",
            System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
        method?.Invoke(null, null);
    }

    /// <summary>Закрытие окна/процесса хостом рассылает клиентам финальный снимок так же, как кнопка Leave,
    /// — преемник получает последнее состояние партии.</summary>
    public override void OnApplicationQuit()
    {
        // Setting quitting before the base shutdown stops the resulting OnClientDisconnect from
        // starting a migration on the quitting machine.
        quitting = true;
        if (NetworkServer.active && NetworkClient.isConnected)
        {
            LeaveAsHost(stop: false);
        }
        base.OnApplicationQuit();
    }

    bool IMigrationDriver.IsClientActive => NetworkClient.active;

    bool IMigrationDriver.TryHost(SuccessorInfo self, out string error)
    {
        // Returning false with an error leaves the migration to handle the failure. No host is
        // started.
        if (!sessionTransport.SupportsHostMigration)
        {
            error = "Миграция хоста через Steam не реализована. Нужно: транспорт Mirror поверх Steam Networking Sockets (FizzySteamworks или Facepunch); адрес игрока — его SteamID64 (GetAddress берёт SteamID из соединения); новый хост становится владельцем лобби или создаёт новое и записывает его ID в данные лобби; клиенты подключаются по SteamID нового хоста; тайм-аут задаётся настройкой соединения Steam (k_ESteamNetworkingConfig_TimeoutConnected).";
            return false;
        }
        if (!sessionTransport.TryPrepareHost(self.address, out error)) return false;

        GameState restored;
        // The snapshot is decoded before StartHost. A corrupt snapshot fails here, with the
        // manager still offline.
        try { restored = SnapshotSerializer.Deserialize(migration.Snapshot.Bytes).state; }
        catch (SnapshotFormatException e) { error = e.Message; return false; }
        var info = new MigrationInfo
        {
            reason = migration.Reason,
            hostPlayerId = self.playerId,
            hostName = self.name,
            snapshotSequence = migration.Snapshot.Snapshot.sequence,
            searchDuration = Now - migration.StartedAt
        };
        // Every successor candidate is expected to rejoin. This list goes to the migrated session
        // through MigrationInfo.
        foreach (var candidate in migration.Successors) info.expectedPlayerIds.Add(candidate.playerId);

        // This must be set before StartHost, because OnStartServer runs inside StartHost and
        // consumes pendingMigration there.
        pendingMigration = new PendingMigration { state = restored, info = info };
        try
        {
            StartHost();
        }
        catch (Exception e)
        {
            error = e.Message;
        }
        // Сервер может не запуститься (с исключением или без) — тогда откатываемся в офлайн,
        // иначе преемник застрял бы в роли хоста.
        if (!NetworkServer.active)
        {
            pendingMigration = null;
            error ??= "сервер не запустился";
            ForceOffline();
            return false;
        }
        Debug.Log($"[Migration] Я новый хост: партия продолжается со снимка #{info.snapshotSequence}.");
        error = null;
        return true;
    }

    /// <summary>Принудительное возвращение менеджера в офлайн после неудачного запуска хоста —
    /// иначе последующие команды запуска не пройдут.</summary>
    void ForceOffline()
    {
        try
        {
            if (NetworkClient.active) NetworkClient.Shutdown();
            if (NetworkServer.active) StopServer();
        }
        catch (Exception e)
        {
            Debug.LogWarning($"[Migration] Ошибка при откате неудачного запуска хоста: {e.Message}");
        }
        if (mode != NetworkManagerMode.Offline)
        {
            // The mode setter is not public, so it is reached through reflection. Without
            // resetting mode to Offline, Mirror refuses the next StartHost or StartClient call.
            var modeProp = typeof(NetworkManager).GetProperty("mode",
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            modeProp?.SetValue(this, NetworkManagerMode.Offline);
        }
    }

    bool IMigrationDriver.TryConnect(SuccessorInfo candidate, out string error)
    {
        // If the transport cannot aim at the candidate's address, no client is started and the
        // error goes back to the migration.
        if (!sessionTransport.TryPrepareClient(this, candidate.address, out error)) return false;
        Debug.Log($"[Migration] Подключаемся к кандидату {candidate.name} ({candidate.address}).");
        StartClient();
        return true;
    }

    void IMigrationDriver.StopClient()
    {
        StopClient();
    }

    /// <summary>
    /// Спаун сетевого объекта: вместо прямого вызова Mirror NetworkServer.Spawn
    /// объект берётся через пул <see cref="PoolManager.GetNetworked"/>. Вызывать только на сервере.
    /// </summary>
    public GameObject SpawnNetworked(GameObject prefab, Vector3 position, Quaternion rotation)
    {
        Debug.Log($"[Net] SpawnNetworked вызван: prefab={prefab?.name}, NetworkServer.active={NetworkServer.active}");
        if (!NetworkServer.active)
        {
            Debug.LogWarning("[Net] SpawnNetworked вызван не на сервере — игнорируется.");
            return null;
        }
        if (PoolManager.Instance == null)
        {
            Debug.LogError("[Net] PoolManager.Instance не найден в сцене — добавьте GameObject с PoolManager до старта сети.");
            return null;
        }

        GameObject instance = PoolManager.Instance.GetNetworked(prefab, position, rotation);
        NetworkIdentity id = instance != null ? instance.GetComponent<NetworkIdentity>() : null;
        Debug.Log($"[Net] Заспавнено через PoolManager: netId={id?.netId}, assetId={id?.assetId}, observers={id?.observers?.Count ?? -1}");
        return instance;
    }

    /// <summary>Деспавн: объект возвращается в пул; без пула уничтожается напрямую.
    /// Вызывать только на сервере.</summary>
    public void DespawnNetworked(GameObject instance)
    {
        // If the pool is missing, NetworkServer.Destroy is used, and the instance is not reused.
        if (!NetworkServer.active || instance == null) return;
        if (PoolManager.Instance == null)
        {
            Debug.LogWarning("[Net] PoolManager.Instance не найден — уничтожаю объект напрямую.");
            NetworkServer.Destroy(instance);
            return;
        }
        PoolManager.Instance.ReleaseNetworked(instance);
    }

    public override void Awake()
    {
        if (authenticator == null)
        {
            var sessionAuthenticator = GetComponent<SessionAuthenticator>();
            authenticator = sessionAuthenticator != null ? sessionAuthenticator : gameObject.AddComponent<SessionAuthenticator>();
        }
        sessionTransport = SessionTransport.For(transport);
        sessionTransport.ApplyTimeout(SessionParameters.ClientTimeout);
        // The client log and migration are created before base.Awake, so they exist even on a
        // duplicate manager instance.
        clientLog = new MatchEventLog(MatchLogFolder);
        migration = new HostMigration(
            this,
            () => SessionParameters.SuccessorConnectTimeout,
            RecordMigrationEvent);
        base.Awake();
        // Voice and sound are set up only on the surviving singleton. A duplicate manager that
        // Mirror discards must not add components.
        if (singleton == this)
        {
            // Если на объекте NetworkManager уже есть VoiceChat / SoundSystem — используем их, иначе создаём.
            voiceChat = GetComponent<VoiceChat>();
            if (voiceChat == null)
            {
                voiceChat = gameObject.AddComponent<VoiceChat>();
            }
            voiceChat.Initialize(VoiceParameters, VoiceLocalSettings);
            soundSystem = GetComponent<SoundSystem>();
            if (soundSystem == null)
            {
                soundSystem = gameObject.AddComponent<SoundSystem>();
            }
            soundSystem.Initialize(SoundLibrary.Active);
        }
        Debug.Log($"[Net] Awake: testCubePrefab={(testCubePrefab != null ? testCubePrefab.name : "null")}, assetId={(testCubePrefab != null && testCubePrefab.TryGetComponent(out NetworkIdentity awakeIdentity) ? awakeIdentity.assetId : 0)}, spawnPrefabs.Count={spawnPrefabs.Count}");
        for (int prefabIndex = 0; prefabIndex < spawnPrefabs.Count; prefabIndex++)
        {
            GameObject registeredPrefab = spawnPrefabs[prefabIndex];
            uint registeredAssetId = registeredPrefab != null && registeredPrefab.TryGetComponent(out NetworkIdentity registeredIdentity) ? registeredIdentity.assetId : 0;
            Debug.Log($"[Net] spawnPrefabs[{prefabIndex}]: name={registeredPrefab?.name}, assetId={registeredAssetId}");
        }
    }

    public override void OnStartServer()
    {
        base.OnStartServer();
        Debug.Log("[Net] OnStartServer");
        if (testCubePrefab != null)
        {
            Debug.Log($"[Net] testCubePrefab назначен: {testCubePrefab.name}");
            SpawnNetworked(testCubePrefab, new Vector3(0f, 1f, 0f), Quaternion.identity);
        }
        else
        {
            Debug.LogWarning("[Net] testCubePrefab не назначен в инспекторе GameNetworkManager — smoke-test куб не заспавнится.");
        }

        // Capacity is reapplied on each start, because Snapshots may have been created earlier
        // with another StoredSnapshotCount.
        Snapshots.Capacity = SessionParameters.StoredSnapshotCount;
        MatchLayoutData layout = BuildLayout();
        if (gemPrefab == null)
        {
            Debug.LogWarning("[Net] gemPrefab не назначен в GameNetworkManager — гемы не появятся в мире.");
        }
        session = new GameSession(playerPrefab, matchStatePrefab, gemPrefab, layout, MatchLogFolder, GemParameters);
        session.SnapshotRequested += RequestSnapshot;
        // Снимки партии складываются в кольцо; после миграции партия продолжается с переданного состояния,
        // иначе стартует новая.
        snapshotBroadcaster = new SnapshotBroadcaster(
            SessionParameters,
            session.CreateSnapshot,
            record => Snapshots.TryAdd(record));
        // pendingMigration is consumed once and nulled before StartMigrated, so a later plain host
        // start begins a fresh match.
        if (pendingMigration != null)
        {
            PendingMigration pending = pendingMigration;
            pendingMigration = null;
            session.StartMigrated(pending.state, pending.info, SessionParameters);
        }
        else
        {
            // A seed of 0 in the inspector means random, so TickCount is used. Any non-zero seed
            // repeats the same initial state.
            int seed = matchSeed != 0 ? matchSeed : Environment.TickCount;
            session.Start(InitialStateFactory.Create(seed, layoutIndex, layout, GemParameters.ActiveSlotsPerLocation));
        }
        // The match systems and the forced loot spawn depend on the match-state object, so they
        // are skipped without its prefab.
        if (matchStatePrefab != null)
        {
            // Серверные системы боя привязываются к состоянию партии только у хоста.
            BindMatchSystems();
            if (LootSpawnManager.Instance != null)
            {
                LootSpawnManager.Instance.ForceSpawnAll();
            }
        }
        else
        {
            Debug.LogWarning("[State] matchStatePrefab не назначен — Game State Machine не заработает.");
        }
        voiceChat?.OnServerStarted();
        soundSystem?.OnServerStarted();
    }

    public override void OnStopServer()
    {
        voiceChat?.OnServerStopped();
        soundSystem?.OnServerStopped();
        if (session != null)
        {
            // Unsubscribing before Stop keeps a stopping session from requesting snapshots from a
            // broadcaster that is about to be nulled.
            session.SnapshotRequested -= RequestSnapshot;
            session.Stop();
        }
        session = null;
        snapshotBroadcaster = null;
        // Resetting this means a later server does not send a stray unpause to clients on its
        // first tick.
        pauseBroadcastActive = false;
        base.OnStopServer();
    }

    /// <summary>Папка логов партий в постоянном хранилище Unity — одинаковая на всех платформах и у хоста, и у клиента.</summary>
    static string MatchLogFolder => System.IO.Path.Combine(Application.persistentDataPath, "MatchLogs");

    /// <summary>Запись наблюдения миграции в локальный лог игрока;
    /// клиентское событие не уходит на хост — у каждого игрока своя папка.</summary>
    void RecordMigrationEvent(MatchEventType type, string details)
    {
        // Migration events use the migration snapshot's state. The local player can be null if the
        // snapshot lacks them.
        GameState state = migration?.Snapshot?.Snapshot.state;
        PlayerState player = state?.FindPlayer(LocalPlayerIdentity.PlayerId);
        clientLog.Record(type, state, player, details, LocalPlayerIdentity.PlayerId);
    }

    public override void Update()
    {
        base.Update();
        // Хост заранее сообщил о выходе: клиент сам закрывает подключение, и миграция начинается сразу,
        // не дожидаясь обрыва связи.
        if (hostLeavingReceived && NetworkClient.active && !NetworkServer.active)
        {
            StopClient();
        }
        // Срок миграции отсчитывается реальным временем, как у снимков: локальная пауза не задерживает
        // поиск преемника.
        migration?.Tick(Now);
        // Session ticks use Time.deltaTime, while snapshots and pause resends use real time.
        if (NetworkServer.active && session != null)
        {
            session.Tick(Time.deltaTime);
            snapshotBroadcaster?.Tick(Now);
            BroadcastPause();
        }
    }

    /// <summary>Рассылка паузы матча удалённым клиентам: пока пауза активна, хост
    /// повторяет сообщение раз в <see cref="PauseBroadcastInterval"/> — повторы чинят потерю одного сообщения;
    /// после снятия паузы один раз рассылается её снятие.</summary>
    void BroadcastPause()
    {
        if (session.Pause != null)
        {
            // With lastPauseBroadcast starting at negative infinity, the first pause goes out at
            // once. After that it is resent every 0.25 s, for example at 10.00, 10.25 and 10.50.
            if (Now - lastPauseBroadcast >= PauseBroadcastInterval)
            {
                lastPauseBroadcast = Now;
                SendToRemoteClients(session.Pause.ToMessage(session.State));
            }
            pauseBroadcastActive = true;
        }
        else if (pauseBroadcastActive)
        {
            pauseBroadcastActive = false;
            // The unpause is sent only once, on the tick after the pause ends. Only the repeats
            // during a pause guard against loss.
            SendToRemoteClients(new MatchPauseMessage { paused = false, hostName = session.MigratedHostName });
        }
    }

    /// <summary>
    /// Only remote, authenticated clients receive these messages. The host's local client reads
    /// state directly.
    /// </summary>
    static void SendToRemoteClients<T>(T message) where T : struct, NetworkMessage
    {
        foreach (NetworkConnectionToClient conn in NetworkServer.connections.Values)
        {
            if (conn is LocalConnectionToClient || !conn.isAuthenticated) continue;
            conn.Send(message);
        }
    }

    void OnHostLeaving(HostLeavingMessage message)
    {
        // The host's local client must ignore its own leaving notice, or it would try to migrate
        // away from itself.
        if (NetworkServer.active) return;
        Debug.Log($"[Migration] Хост уходит (последний снимок #{message.lastSnapshotSequence}) — начинаем миграцию сразу.");
        hostLeavingReceived = true;
    }

    void OnMatchPause(MatchPauseMessage message)
    {
        // The host already applies pause locally through session.Pause, so only remote clients
        // apply the broadcast copy.
        if (NetworkServer.active) return;
        MatchPause.Apply(message);
    }

    void OnGUI()
    {
        string status = migration?.StatusText;
        string pause = MatchPause.Text;
        if (status == null && pause == null) return;

        // The panel is 560×90, centred horizontally, 40 px from the top. On a 1920-wide screen its
        // left edge is at 680.
        var area = new Rect((Screen.width - 560f) * 0.5f, 40f, 560f, 90f);
        GUILayout.BeginArea(area, GUI.skin.box);
        if (status != null)
        {
            GUILayout.Label(status);
            // The OK button appears only after a failed migration, and pressing it resets the
            // migration so the status text goes away.
            if (migration.CurrentStage == HostMigration.Stage.Failed)
            {
                if (GUILayout.Button("OK")) migration.Reset();
            }
        }
        if (pause != null)
        {
            GUILayout.Label(pause);
        }
        GUILayout.EndArea();
    }

    /// <summary>Запрос внеочередного снимка по событию. Только на хосте.</summary>
    public void RequestSnapshot(string reason)
    {
        if (NetworkServer.active) snapshotBroadcaster?.Request(reason);
    }

    /// <summary>Сохранение: на хосте — снимок состояния в настоящий момент, добавленный в кольцо снимков;
    /// на клиенте — последний полученный снимок.</summary>
    public SnapshotRecord CaptureSnapshot()
    {
        // The host serializes and then deserializes, so the stored record matches what clients
        // decode from the same bytes.
        if (NetworkServer.active && session?.State != null)
        {
            byte[] bytes = SnapshotSerializer.Serialize(session.CreateSnapshot());
            var record = new SnapshotRecord(
                SnapshotSerializer.Deserialize(bytes),
                bytes,
                Time.realtimeSinceStartupAsDouble,
                "сохранение");
            Snapshots.TryAdd(record);
            return record;
        }
        // On a client this returns null until the first snapshot is assembled.
        return Snapshots.Latest;
    }

    /// <summary>
    /// Загрузка сохранённого снимка: применение данных без слияния с текущим состоянием — снимок полон.
    /// Только на хосте.
    /// </summary>
    public bool TryLoadSnapshot(byte[] bytes, out string error)
    {
        if (!NetworkServer.active || session == null)
        {
            error = "загружать снимок можно только на хосте";
            return false;
        }
        GameSnapshot snapshot;
        try
        {
            snapshot = SnapshotSerializer.Deserialize(bytes);
        }
        catch (SnapshotFormatException e)
        {
            error = e.Message;
            return false;
        }
        // Loading replaces the state, so the loot RNG and subscriptions must be rebound to the new
        // state object.
        session.LoadState(snapshot.state);
        BindMatchSystems();
        error = null;
        return true;
    }

    /// <summary>Серверные системы матча, берущие состояние партии: источник случайных бросков лута
    /// (ради детерминированности) и подписка на состояние матча.</summary>
    void BindMatchSystems()
    {
        if (LootSpawnManager.Instance != null && session?.State != null)
        {
            LootSpawnManager.Instance.UseRandom(session.State.match.random);
            LootSpawnManager.Instance.SubscribeToMatchState();
        }
    }

    void OnSnapshotChunk(SnapshotChunkMessage chunk)
    {
        // Chunks are accumulated until a snapshot is complete. Incomplete sets return without any
        // side effect.
        if (!snapshotAssembler.TryAdd(chunk, out byte[] bytes)) return;
        try
        {
            GameSnapshot snapshot = SnapshotSerializer.Deserialize(bytes);
            var record = new SnapshotRecord(snapshot, bytes, Time.realtimeSinceStartupAsDouble, chunk.reason);
            // TryAdd rejects snapshots that are older than those already held, so out-of-order
            // arrival cannot roll the state back.
            if (!Snapshots.TryAdd(record))
            {
                Debug.Log($"[Snapshot] Отброшен устаревший снимок #{snapshot.sequence}.");
                return;
            }
            GameLog.Trace("Snapshot", $"получен #{snapshot.sequence} ({chunk.reason}): {bytes.Length} байт, частей {chunk.count}, преемников {snapshot.successors.Count}.");
        }
        catch (SnapshotFormatException e)
        {
            Debug.LogError($"[Snapshot] Не удалось прочитать снимок #{chunk.sequence}: {e.Message}");
        }
    }

    public override void OnStartClient()
    {
        base.OnStartClient();
        Snapshots.Capacity = SessionParameters.StoredSnapshotCount;
        // The assembler is reset on each client start so that partial chunks from a previous host
        // are not mixed with new ones.
        snapshotAssembler.Reset();
        // Handlers are registered without requiring authentication (false), so snapshot, leave and
        // pause messages are accepted.
        NetworkClient.RegisterHandler<SnapshotChunkMessage>(OnSnapshotChunk, false);
        NetworkClient.RegisterHandler<HostLeavingMessage>(OnHostLeaving, false);
        NetworkClient.RegisterHandler<MatchPauseMessage>(OnMatchPause, false);
        // This clears a leave notice left over from the previous host before connecting to a new
        // one.
        hostLeavingReceived = false;
        voiceChat?.OnClientStarted();
        soundSystem?.OnClientStarted();
        uint assetId = testCubePrefab != null && testCubePrefab.TryGetComponent(out NetworkIdentity cubeIdentity) ? cubeIdentity.assetId : 0u;
        bool prefabRegistered = assetId != 0u && NetworkClient.prefabs.ContainsKey(assetId);
        Debug.Log($"[Net] OnStartClient: NetworkClient.ready={NetworkClient.ready}, prefabs.Count={NetworkClient.prefabs.Count}, testCubeAssetId={assetId}, prefabRegistered={prefabRegistered}");
    }

    public override void OnStopClient()
    {
        voiceChat?.OnClientStopped();
        soundSystem?.OnClientStopped();
        base.OnStopClient();
    }

    public override void OnServerConnect(NetworkConnectionToClient conn)
    {
        base.OnServerConnect(conn);
        Debug.Log($"[Net] OnServerConnect: connectionId={conn.connectionId}, address={conn.address}, NetworkServer.spawned.Count={NetworkServer.spawned.Count}");
        OnPeerConnectedStatic?.Invoke();
    }

    public override void OnServerReady(NetworkConnectionToClient conn)
    {
        base.OnServerReady(conn);
        Debug.Log($"[Net] OnServerReady: connectionId={conn.connectionId}, isReady={conn.isReady}, conn.identity={conn.identity != null}");
        // Пересобираем наблюдателей всех заспавненных объектов между сообщениями начала и конца спауна,
        // чтобы готовый клиент получил их разом.
        conn.Send(new ObjectSpawnStartedMessage());
        foreach (NetworkIdentity identity in NetworkServer.spawned.Values)
        {
            NetworkServer.RebuildObservers(identity, true);
            Debug.Log($"[Net] RebuildObservers: netId={identity.netId}, observers={identity.observers?.Count ?? -1}");
        }
        conn.Send(new ObjectSpawnFinishedMessage());
    }

    public override void OnServerDisconnect(NetworkConnectionToClient conn)
    {
        Debug.Log($"[Net] OnServerDisconnect: connectionId={conn.connectionId}");
        // The player leaves the session before the base call destroys the connection's objects.
        // SyncWorld then runs on the updated world.
        session?.Leave(conn);
        OnPeerDisconnectedStatic?.Invoke();
        base.OnServerDisconnect(conn);
        session?.SyncWorld();
    }

    /// <summary>
    /// Вход игрока в партию: решение о приёме принимает сессия партии; отклонённое соединение
    /// получает причину отказа через аутентификатор или просто отключается.
    /// </summary>
    public override void OnServerAddPlayer(NetworkConnectionToClient conn)
    {
        var sessionData = conn.authenticationData as SessionAuthData;
        // If there is no transport, a default address is used, and the session decides whether
        // that is acceptable.
        PlayerAddress address = sessionTransport?.GetAddress(conn) ?? default;
        // Вход перепроверяется тем же решением, что принимало рукопожатие:
        // проверка не должна зависеть от чужого порядка вызовов.
        JoinDecision decision = session != null
            ? session.TryJoin(conn, sessionData, address)
            : new JoinDecision(JoinVerdict.Rejected, RejectReason.NoMatch);
        if (!decision.IsAccepted)
        {
            Debug.LogWarning($"[Net] connectionId={conn.connectionId} не принят в партию: {decision.reason} — отключаю.");
            // Rejecting through the authenticator lets the client receive the reason. Otherwise it
            // is only disconnected.
            if (authenticator is SessionAuthenticator sessionAuthenticator)
            {
                sessionAuthenticator.Reject(conn, decision.reason, JoinRules.Describe(decision.reason));
            }
            else
            {
                conn.Disconnect();
            }
            return;
        }

    }

    /// <summary>
    /// Дополняет базовый макет хижинами и локациями гемов, собранными из активных объектов
    /// <see cref="Hut"/>/<see cref="GemLocation"/> на сцене.
    /// Сцена матча — эталон слотов хижин: хижины сцены задают порядок мест и их цвета.
    /// </summary>
    MatchLayoutData BuildLayout()
    {
        MatchLayoutData layout = BuildBaseLayout();
        List<Hut> sceneHuts = Hut.CollectSorted();
        if (sceneHuts.Count > 0)
        {
            // Хижины сцены заменяют места хижин базового макета, а не смешиваются с ними.
            layout.hutPlaces.Clear();
            layout.hutColors.Clear();
            foreach (Hut hut in sceneHuts)
            {
                // Scene huts beyond MaxPlayers are ignored. Their order from CollectSorted fixes
                // the hut numbers.
                if (layout.hutPlaces.Count >= MaxPlayers) break;
                layout.hutPlaces.Add(hut.SpawnPose);
                layout.hutColors.Add(hut.HutColor);
            }
        }
        foreach (GemLocation location in GemLocation.CollectAll())
        {
            var data = new GemLocationData { color = location.LocationColor };
            data.points.AddRange(location.Points);
            layout.gemLocations.Add(data);
        }
        // When the layout has no landing points, players land at their hut places.
        if (layout.landingPoints.Count == 0)
        {
            layout.landingPoints.AddRange(layout.hutPlaces);
        }
        Debug.Log($"[Net] Раскладка: хижин {layout.hutPlaces.Count} (из сцены {sceneHuts.Count}), локаций гемов {layout.gemLocations.Count}, точек высадки {layout.landingPoints.Count}.");
        return layout;
    }

    /// <summary>
    /// Базовый макет: сцена матча (<see cref="MatchLayout"/>), иначе
    /// <see cref="PlayerSpawnPoints"/>, заданные в инспекторе, иначе запасные значения.
    /// </summary>
    MatchLayoutData BuildBaseLayout()
    {
        var matchLayout = UnityEngine.Object.FindFirstObjectByType<MatchLayout>();
        if (matchLayout != null)
        {
            MatchLayoutData data = matchLayout.ToData();
            // With 6 scene huts, RemoveRange(4, 2) keeps huts 0 to 3, so the existing hut numbers
            // do not shift.
            if (data.hutPlaces.Count > MaxPlayers)
            {
                // Лимит игроков равен числу хижин — лишние места сцены отбрасываются, номера хижин остаются
                // стабильными.
                data.hutPlaces.RemoveRange(MaxPlayers, data.hutPlaces.Count - MaxPlayers);
            }
            if (data.landingPoints.Count == 0)
            {
                data.landingPoints.AddRange(data.hutPlaces);
            }
            return data;
        }

        var layout = new MatchLayoutData();
        if (spawnPoints != null)
        {
            foreach (Transform point in spawnPoints.Points)
            {
                if (point == null) continue;
                layout.hutPlaces.Add(new Pose(point.position, point.rotation));
                layout.landingPoints.Add(new Pose(point.position, point.rotation));
            }
        }
        // Without any spawn points, 4 fallback places are used along X at 0, 2, 4 and 6.
        if (layout.hutPlaces.Count == 0)
        {
            for (int i = 0; i < MaxPlayers; i++)
            {
                var pose = new Pose(new Vector3(i * 2f, 0f, 0f), Quaternion.identity);
                layout.hutPlaces.Add(pose);
                layout.landingPoints.Add(pose);
            }
        }
        // PlayerSpawnPoints may list more than MaxPlayers points. Only hut places are trimmed, so
        // landing points can outnumber huts.
        if (layout.hutPlaces.Count > MaxPlayers)
        {
            layout.hutPlaces.RemoveRange(MaxPlayers, layout.hutPlaces.Count - MaxPlayers);
        }
        Debug.LogWarning($"[Net] В сцене нет MatchLayout — хижины и точки высадки взяты из PlayerSpawnPoints ({layout.hutPlaces.Count} хижин, {layout.landingPoints.Count} точек высадки).");
        return layout;
    }

    public override void OnClientConnect()
    {
        base.OnClientConnect();
        Debug.Log($"[Net] OnClientConnect: isClientOnly={NetworkClient.isConnected && !NetworkServer.active}");
        // Only a pure client is marked in the match. The host's own client never triggers
        // migration on disconnect.
        if (!NetworkServer.active)
        {
            inMatchAsClient = true;
            // Connecting while a migration search is running means a successor host was reached.
            if (migration != null && migration.IsSearching)
            {
                migration.OnJoined(Now);
            }
        }
        OnPeerConnectedStatic?.Invoke();
    }

    public override void OnClientError(TransportError error, string reason)
    {
        lastClientError = $"{error}: {reason}";
        base.OnClientError(error, reason);
    }

    public override void OnClientDisconnect()
    {
        Debug.Log("[Net] OnClientDisconnect");
        // The flags are read into locals before they are cleared. Both reset on every disconnect,
        // so the next session starts clean.
        bool wasInMatch = inMatchAsClient;
        bool hostIntentional = hostLeavingReceived;
        inMatchAsClient = false;
        hostLeavingReceived = false;
        if (!NetworkServer.active)
        {
            MatchPause.Clear();
        }
        // Обрыв связи с хостом в партии запускает миграцию, если выход не был намеренным
        // и есть снимок, с которого можно продолжить.
        if (migration != null && !migration.IsSearching && wasInMatch && !intentionalDisconnect && !quitting
            && Snapshots.Latest != null && sessionTransport.SupportsHostMigration)
        {
            // hostIntentional separates a HostLeavingMessage-driven stop from a real drop, but
            // only for the logged reason. Both paths start the same migration.
            string reason = hostIntentional
                ? "хост вышел из партии"
                : $"потеря связи с хостом ({lastClientError ?? "соединение закрыто"})";
            migration.LocalPlayerId = LocalPlayerIdentity.PlayerId;
            migration.Begin(reason, Snapshots.Latest, Now);
        }
        // This is cleared after the migration check, so one intentional leave suppresses only this
        // disconnect and not later drops.
        intentionalDisconnect = false;
        lastClientError = null;
        OnPeerDisconnectedStatic?.Invoke();
        base.OnClientDisconnect();
    }

    /// <summary>Состояние, с которого новый хост продолжит партию после миграции.</summary>
    class PendingMigration
    {
        public GameState state;
        public MigrationInfo info;
    }
}
