/*
 * Runs one match on the server around a single GameState. Start, StartMigrated or LoadState
 * install a state and rebuild the world, Tick advances it, and Stop drops it. Connections are
 * mapped both ways between playerId and connectionId, alongside each player's address, so joins,
 * leaves and successor lists can be resolved from either side. Tick compares each player's alive
 * flag and the match phase with remembered values and turns changes into log entries and
 * SnapshotRequested events. RememberTrackedValues therefore has to run whenever State is replaced.
 * While a migration pause exists, game time stops and the pause is rebroadcast every tick.
 */
using System;
using System.Collections.Generic;
using Mirror;
using UnityEngine;

/// <summary>
/// Серверная сессия одной партии.
/// </summary>
public class GameSession
{
    public GameState State { get; private set; }
    public WorldBuilder World { get; }
    public MatchEventLog Log { get; }
    public MatchLayoutData Layout => layout;

    /// <summary>
    /// Попросить сервер отправить клиентам новый снимок.
    /// </summary>
    public event Action<string> SnapshotRequested;

    /// <summary>
    /// Игровая логика партии: циклы хижин и гемов.
    /// </summary>
    public MatchGameplay Gameplay { get; }

    private readonly MatchLayoutData layout;
    private readonly float initialHealth;
    private readonly float initialEnergy;

    /// <summary>
    /// These three maps are kept in step. TryJoin writes all three, and Leave and the overflow path
    /// in LoadState remove from all three.
    /// </summary>
    private readonly Dictionary<string, NetworkConnectionToClient> connectionsByPlayer = new Dictionary<string, NetworkConnectionToClient>();
    private readonly Dictionary<int, string> playersByConnection = new Dictionary<int, string>();
    private readonly Dictionary<string, PlayerAddress> addresses = new Dictionary<string, PlayerAddress>();
    /// <summary>
    /// Holds the last alive flag seen for each player entity. Tick treats an entity with no entry
    /// as alive.
    /// </summary>
    private readonly Dictionary<EntityId, bool> lastAlive = new Dictionary<EntityId, bool>();
    /// <summary>
    /// Reused by CreateSnapshot to sort connected players, and cleared at the start of each call.
    /// </summary>
    private readonly List<PlayerState> successorBuffer = new List<PlayerState>();
    private MatchPhase lastPhase;

    public GameSession(GameObject playerPrefab, GameObject matchPrefab, GameObject gemPrefab,
                       MatchLayoutData layout, string logFolder, MatchGemParameters gemParameters)
    {
        // A null layout is replaced by an empty one, so later reads such as landingPoints.Count
        // need no null check.
        this.layout = layout ?? new MatchLayoutData();
        Log = new MatchEventLog(logFolder);
        Gameplay = new MatchGameplay(this, gemParameters);
        // Starting health and energy come from the prefab's components. If the prefab or a
        // component is missing they stay 0, and new players are admitted with those values.
        if (playerPrefab != null)
        {
            var health = playerPrefab.GetComponent<HealthController>();
            if (health != null) initialHealth = health.MaxHealth;
            var controller = playerPrefab.GetComponent<PlayerController>();
            if (controller != null && controller.Parameters != null)
                initialEnergy = controller.Parameters.SprintDuration;
        }
        // The spawner receives FindConnection so it can look up the connection that owns each
        // player's object by playerId.
        World = new WorldBuilder(new MirrorWorldSpawner(matchPrefab, playerPrefab, gemPrefab, FindConnection));
    }

    public void Start(GameState state)
    {
        // Connections from any previous match are forgotten. lastAlive is rebuilt by
        // RememberTrackedValues below.
        connectionsByPlayer.Clear();
        playersByConnection.Clear();
        addresses.Clear();
        Pause = null;
        MatchPause.Clear();
        State = state;
        // Baselines have to be taken before the first Tick. Otherwise players already dead in the
        // state, and the current phase, would be reported as fresh changes.
        RememberTrackedValues();
        World.Build(State);
        Log.Record(MatchEventType.MatchStarted, State, null,
            $"seed={State.match.seed}, раскладка={State.match.layoutIndex}, " +
            $"хижин={State.huts.Count}, точек высадки={layout.landingPoints.Count}");
    }

    /// <summary>Пауза переноса хоста; null, когда игра идёт как обычно.</summary>
    public MigrationPause Pause { get; private set; }

    public bool IsPaused => Pause != null && !Pause.IsFinished;

    /// <summary>Ник нового хоста; для объявления о смене сервера.</summary>
    public string MigratedHostName { get; private set; }

    /// <summary>
    /// Запуск партии, перенесённой с другого сервера: состояние из снимка, мир строится
    /// заново, пауза на тех, кто ещё не пришёл.
    /// </summary>
    public void StartMigrated(GameState state, MigrationInfo info, NetworkSessionParameters parameters)
    {
        connectionsByPlayer.Clear();
        playersByConnection.Clear();
        addresses.Clear();
        foreach (PlayerState player in state.players)
            player.isConnected = false; // Mirror-соединений ещё нет, они появятся после смены сервера.

        State = state;
        RememberTrackedValues();
        World.Build(State);

        MigratedHostName = info.hostName;
        // While this pause exists, Tick counts it down instead of advancing game time.
        Pause = new MigrationPause(info.expectedPlayerIds,
                                   parameters.HostMigrationPause,
                                   parameters.ResumeCountdown,
                                   info.hostName);
        // The pause message is applied at once, without waiting for the first Tick.
        MatchPause.Apply(Pause.ToMessage(State));
        Log.Record(MatchEventType.HostMigrated, State, State.FindPlayer(info.hostPlayerId),
                   $"причина: {info.reason}; новый хост: {info.hostName}; снимок #{info.snapshotSequence}; поиск хоста {info.searchDuration:0.0} с; ждём игроков: {Pause.Expected}");
    }

    public void Stop()
    {
        Pause = null;
        MatchPause.Clear();
        World.Reset();
        Gameplay.Reset();
        connectionsByPlayer.Clear();
        playersByConnection.Clear();
        addresses.Clear();
        lastAlive.Clear();
        State = null;
    }

    public JoinDecision TryJoin(NetworkConnectionToClient conn, SessionAuthData auth, PlayerAddress address)
    {
        // With no running match or no auth data, the join is rejected as NoMatch.
        if (State == null || auth == null)
            return new JoinDecision(JoinVerdict.Rejected, RejectReason.NoMatch);

        JoinDecision decision = JoinRules.Evaluate(State, auth.playerId);
        if (!decision.IsAccepted)
        {
            Log.Record(MatchEventType.PlayerRejected, State, null, decision.reason.ToString(), auth.playerId);
            return decision;
        }

        PlayerState player;
        if (decision.verdict == JoinVerdict.NewPlayer)
        {
            // The default name numbers by the current player count. With 3 players, the newcomer
            // becomes Player 4.
            string name = string.IsNullOrWhiteSpace(auth.playerName)
                ? $"Player {State.players.Count + 1}" : auth.playerName;
            player = JoinRules.AdmitNewPlayer(State, auth.playerId, name, layout, initialHealth, initialEnergy);
            if (player == null)
            {
                // Мест нет: отказ, а не объявление партии переполненной.
                decision = new JoinDecision(JoinVerdict.Rejected, RejectReason.MatchFull);
                Log.Record(MatchEventType.PlayerRejected, State, null, decision.reason.ToString(), auth.playerId);
                return decision;
            }
        }
        else
        {
            player = State.FindPlayer(auth.playerId);
            if (!string.IsNullOrWhiteSpace(auth.playerName)) player.name = auth.playerName;
        }

        // The maps are written with the indexer, so a repeated join by the same playerId replaces
        // the stored connection and address.
        player.isConnected = true;
        connectionsByPlayer[player.playerId] = conn;
        playersByConnection[conn.connectionId] = player.playerId;
        addresses[player.playerId] = address;

        if (decision.verdict == JoinVerdict.NewPlayer)
        {
            Log.Record(MatchEventType.PlayerJoined, State, player,
                $"без хижины и цвета, точка высадки {player.position}, адрес {address}");
            // The alive flag is recorded before the sync, so the next Tick sees no alive change
            // for the newcomer.
            lastAlive[player.id] = player.isAlive;
            World.Sync(State);
            SnapshotRequested?.Invoke("подключение");
        }
        else
        {
            // Whether the player was dead is read before the sync. Only a player who reconnects
            // dead is respawned.
            bool wasDead = !player.isAlive;
            // The character goes to its connection first, so that the respawn teleport reaches its owner.
            World.Sync(State);
            if (wasDead) RespawnPlayer(player);
            Log.Record(MatchEventType.PlayerReconnected, State, player,
                $"{(wasDead ? "был убит, возрождён" : "жив")}, здоровье {player.health:0}, энергия {player.energy:0.0}, в карманах {player.pockets.Count}, гемов {player.gemBag.Count}, адрес {address}");
            // Остальные клиенты должны узнать, что этот игрок снова на сервере.
            SnapshotRequested?.Invoke("переподключение");
        }

        return decision;
    }

    public void Leave(NetworkConnectionToClient conn)
    {
        // A connection that never joined, or was already removed, is ignored.
        if (!playersByConnection.Remove(conn.connectionId, out string playerId)) return;
        connectionsByPlayer.Remove(playerId);
        addresses.Remove(playerId);
        PlayerState player = State?.FindPlayer(playerId);
        if (player == null) return;

        // The position is read from the live object before the player is marked offline, so the
        // state keeps where the character last stood.
        CapturePlayer(player);
        player.isConnected = false; // Персонаж и ресурсы остаются в состоянии матча.
        // The object is detached from the connection with KeepActive, so the character stays in
        // the world.
        if (conn.identity != null) NetworkServer.RemovePlayerForConnection(conn, RemovePlayerOptions.KeepActive);
        Log.Record(MatchEventType.PlayerDisconnected, State, player,
            $"персонаж остался на {player.position}, здоровье {player.health:0}");
        SnapshotRequested?.Invoke("отключение");
    }

    /// <summary>Загрузка сохранённой партии; подключённых сопоставляем по playerId.</summary>
    public void LoadState(GameState loaded)
    {
        // The sequence is kept at no less than the current one, so numbering keeps rising after a
        // load. Loaded 5 and current 12 gives 12, and the next CreateSnapshot sends 13.
        if (State != null)
            loaded.match.snapshotSequence = Math.Max(loaded.match.snapshotSequence,
                                                     State.match.snapshotSequence);
        State = loaded;
        // Connection status comes from the live connection map, not from the loaded file.
        foreach (PlayerState player in State.players)
            player.isConnected = connectionsByPlayer.ContainsKey(player.playerId);

        // Подключённый, которого сохранённый снимок не знает, считается новым: добавляем
        // его, давая слот, а если мест больше нет — разрываем соединение.
        var orphanConnections = new List<KeyValuePair<string, NetworkConnectionToClient>>();
        // Orphans are gathered into a separate list first, because the overflow branch removes
        // entries from connectionsByPlayer, which cannot change while it is being enumerated.
        foreach (KeyValuePair<string, NetworkConnectionToClient> pair in connectionsByPlayer)
            if (State.FindPlayer(pair.Key) == null) orphanConnections.Add(pair);
        foreach (KeyValuePair<string, NetworkConnectionToClient> pair in orphanConnections)
        {
            // A null name is passed here; the name is set from joinOrder once a slot is granted.
            PlayerState admitted = JoinRules.AdmitNewPlayer(State, pair.Key, null,
                                                            layout, initialHealth, initialEnergy);
            if (admitted == null)
            {
                Debug.LogWarning($"[Session] В загруженной партии нет свободного места для {pair.Key} — отключаю connectionId={pair.Value.connectionId}.");
                // The connection is dropped from all three maps before disconnecting, so a later
                // Leave for it finds nothing and returns early.
                connectionsByPlayer.Remove(pair.Key);
                playersByConnection.Remove(pair.Value.connectionId);
                addresses.Remove(pair.Key);
                pair.Value.Disconnect();
                continue;
            }

            admitted.name = $"Player {admitted.joinOrder + 1}"; // как в ветке TryJoin без имени из билета
            admitted.isConnected = true;
            Debug.Log($"[Session] Подключённого игрока {pair.Key} нет в снимке — добавлен как {admitted.id}, слот {admitted.joinOrder}.");
        }

        // Baselines are taken after orphans are admitted, so the admitted players count as already
        // alive.
        RememberTrackedValues();
        World.Build(State);
        Log.Record(MatchEventType.StateLoaded, State, null,
            $"игроков {State.players.Count}, фаза {State.match.phase}, время {State.match.gameTime:0.0} с");
        SnapshotRequested?.Invoke("загрузка снимка");
    }

    /// <summary>Снимок для следующего хоста: все игроки и преемники по порядку входа.</summary>
    public GameSnapshot CreateSnapshot()
    {
        if (State == null) return null;
        // Each call advances the sequence, even if the snapshot is never sent.
        State.match.snapshotSequence++;
        // The snapshot refers to the live State object rather than a copy.
        var snapshot = new GameSnapshot
        {
            sequence = State.match.snapshotSequence,
            gameTime = State.match.gameTime,
            state = State,
        };

        successorBuffer.Clear();
        foreach (PlayerState player in State.players)
            if (player.isConnected) successorBuffer.Add(player);
        // Sorting by ascending joinOrder puts the earliest-joined connected player first in the
        // successor list.
        successorBuffer.Sort((a, b) => a.joinOrder.CompareTo(b.joinOrder));

        foreach (PlayerState player in successorBuffer)
        {
            // Локальный игрок и есть нынешний хост; в преемники его не включаем.
            if (connectionsByPlayer.TryGetValue(player.playerId, out NetworkConnectionToClient connection) &&
                connection is LocalConnectionToClient)
                continue;

            // A player with no recorded address gets the default PlayerAddress.
            addresses.TryGetValue(player.playerId, out PlayerAddress address);
            snapshot.successors.Add(new SuccessorInfo
            {
                playerId = player.playerId,
                name = player.name,
                joinOrder = player.joinOrder,
                isHost = false,
                address = address,
            });
        }

        return snapshot;
    }

    public void SyncWorld()
    {
        if (State != null) World.Sync(State);
    }

    public bool TryGetPlayerObject(PlayerState player, out NetworkIdentity identity)
    {
        return World.TryGetIdentity(player.id, out identity);
    }
    
    /// <summary>Шаг симуляции на сервере.</summary>
    public void Tick(float deltaTime)
    {
        if (State == null) return;

        // While a pause exists it replaces the game clock, and the pause message is reapplied
        // every tick.
        if (Pause != null)
        {
            Pause.Tick(State, deltaTime);
            MatchPause.Apply(Pause.ToMessage(State));
            if (Pause.IsFinished)
            {
                Log.Record(MatchEventType.MigrationPauseEnded, State, null, Pause.DescribeResult(State));
                Pause = null;
                // Иначе клиенты так и будут сидеть в паузе: ни один из них не заметит
                // сам, что ушедшие уже записаны потерявшими.
                SnapshotRequested?.Invoke("конец паузы");
            }
        }
        else
        {
            State.match.gameTime += deltaTime;
        }

        // This loop runs during the pause as well, so deaths and respawns are still noticed.
        foreach (PlayerState player in State.players)
        {
            CapturePlayer(player);
            // A missing entry counts as alive. A player first seen dead gives wasAlive true and
            // isAlive false, so PlayerDied is logged once and the entry is stored as false.
            bool wasAlive = !lastAlive.TryGetValue(player.id, out bool lastKnownAlive) || lastKnownAlive;
            if (wasAlive == player.isAlive) continue;
            lastAlive[player.id] = player.isAlive;
            if (!player.isAlive)
                OnPlayerDied(player);
            else
            {
                Log.Record(MatchEventType.PlayerRespawned, State, player, $"позиция {player.position}");
                SnapshotRequested?.Invoke("возрождение");
            }
        }

        // The second argument tells gameplay whether a pause is still active after this tick.
        Gameplay.Tick(deltaTime, Pause != null);

        // Any phase change, including one made by Gameplay.Tick above, triggers a snapshot once
        // and becomes the new baseline.
        if (State.match.phase != lastPhase)
        {
            lastPhase = State.match.phase;
            SnapshotRequested?.Invoke($"фаза {lastPhase}");
        }
    }

    public void RequestSnapshot(string reason) => SnapshotRequested?.Invoke(reason);

    public PlayerState FindPlayer(NetworkIdentity identity)
    {
        // The network object is mapped to its entity id through the world, then looked up in
        // State.
        return State != null && World.TryGetEntityId(identity, out EntityId id)
               ? State.FindPlayer(id) : null;
    }

    private void OnPlayerDied(PlayerState player)
    {
        Log.Record(MatchEventType.PlayerDied, State, player,
            $"{(player.isConnected ? "в игре" : "не в сети")}, позиция {player.position}");
        SnapshotRequested?.Invoke("смерть игрока");
    }

    private void RespawnPlayer(PlayerState player)
    {
        // The same pose updates the state and teleports the live object, so the two agree.
        Pose pose = JoinRules.GetRespawnPose(State, player, layout);
        JoinRules.Respawn(player, pose, initialHealth);
        if (World.TryGetIdentity(player.id, out NetworkIdentity identity))
        {
            HealthController health = identity.GetComponent<HealthController>();
            if (health != null) health.Revive();
            PlayerController controller = identity.GetComponent<PlayerController>();
            if (controller != null) controller.ServerTeleport(pose.position, pose.rotation);
        }
    }

    /// <summary>
    /// После загрузки снимка не нужно заново «догонять» матч: фаза и состояния живых уже
    /// такие, как в файле, а циклы продолжаются с сохранёнными таймерами. Поэтому
    /// запоминаем нынешние значения как точку отсчёта.
    /// </summary>
    private void RememberTrackedValues()
    {
        // Gameplay is reset here too, so every caller that replaces State also restarts gameplay
        // tracking.
        Gameplay.Reset();
        lastPhase = State.match.phase;
        lastAlive.Clear();
        foreach (PlayerState player in State.players)
            lastAlive[player.id] = player.isAlive;
    }

    private void CapturePlayer(PlayerState player)
    {
        // A player without a spawned object keeps the position already stored in the state.
        if (!World.TryGetIdentity(player.id, out NetworkIdentity identity)) return;
        Transform transform = identity.transform;
        player.position = transform.position;
        player.rotation = transform.rotation;
    }

    public NetworkConnectionToClient FindConnection(string playerId)
    {
        return connectionsByPlayer.TryGetValue(playerId, out var conn) ? conn : null;
    }
}
