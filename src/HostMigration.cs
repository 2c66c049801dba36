using System;
using System.Collections.Generic;

/// <summary>
/// Смена хоста после потери связи: преемники из последнего снимка перебираются
/// по порядку входа. Когда очередь доходит до локального игрока, он сам становится хостом; к
/// остальным кандидатам подключаемся, повторяя попытки, пока кандидат не поднял сервер, но не
/// дольше тайм-аута на кандидата. После последнего кандидата — неудача.
/// </summary>
public class HostMigration
{
    public enum Stage { Idle, Searching, Hosting, Joined, Failed }

    /// <summary>Pause between connection attempts to a candidate that is not up yet.</summary>
    const double RetryInterval = 0.5;

    readonly IMigrationDriver driver;
    readonly Func<float> connectTimeout;
    readonly Action<MatchEventType, string> record;
    readonly List<SuccessorInfo> successors = new List<SuccessorInfo>();
    int candidateIndex;
    /// <summary>Candidate to try on the next tick, -1 for none. Starting a client or host from
    /// inside a disconnect callback, or in the frame the previous client stops, would be undone
    /// by that stop, so every attempt begins on a tick.</summary>
    int nextCandidate = -1;
    double candidateStartedAt;
    double lastAttemptAt;
    double lastTick;
    string failure;

    public HostMigration(IMigrationDriver driver, Func<float> connectTimeout, Action<MatchEventType, string> record)
    {
        this.driver = driver;
        this.connectTimeout = connectTimeout;
        this.record = record;
    }

    public Stage CurrentStage { get; private set; }
    /// <summary>Снимок, с которого партия продолжится.</summary>
    public SnapshotRecord Snapshot { get; private set; }
    public string Reason { get; private set; }
    public double StartedAt { get; private set; }
    /// <summary>Кандидаты в хосты по порядку входа.</summary>
    public IReadOnlyList<SuccessorInfo> Successors => successors;
    public string LocalPlayerId { get; set; }
    public bool IsSearching => CurrentStage == Stage.Searching;

    SuccessorInfo Candidate => candidateIndex < successors.Count ? successors[candidateIndex] : null;

    /// <summary>Текст для игрока; null, когда смены хоста нет.</summary>
    public string StatusText
    {
        get
        {
            switch (CurrentStage)
            {
                case Stage.Searching:
                    SuccessorInfo candidate = Candidate;
                    if (candidate == null) return "Смена хоста…";
                    double left = Math.Max(0.0, connectTimeout() - (lastTick - candidateStartedAt));
                    return $"Связь с хостом потеряна: {Reason}.\nНовый хост: {candidate.name} ({candidateIndex + 1} из {successors.Count})"
                        + (candidate.playerId == LocalPlayerId ? " — это вы, запуск…" : FormattableString.Invariant($", подключение, ещё {left:0} с"));
                case Stage.Failed:
                    return $"Партию не удалось продолжить: {failure}";
                default:
                    return null;
            }
        }
    }

    public void Begin(string reason, SnapshotRecord snapshot, double now)
    {
        Reason = reason;
        Snapshot = snapshot;
        StartedAt = now;
        lastTick = now;
        successors.Clear();
        successors.AddRange(snapshot.Snapshot.successors);
        successors.Sort((a, b) => a.joinOrder.CompareTo(b.joinOrder));
        CurrentStage = Stage.Searching;
        var names = new List<string>();
        foreach (SuccessorInfo successor in successors) names.Add($"{successor.name} ({successor.address})");
        record(MatchEventType.MigrationStarted,
            $"{reason}; снимок #{snapshot.Snapshot.sequence}; кандидаты: {(names.Count > 0 ? string.Join(", ", names) : "нет")}");
        candidateIndex = 0;
        candidateStartedAt = now;
        nextCandidate = 0;
        // A lone player has no one to carry the match on with: no successor.
        if (successors.TrueForAll(s => s.playerId == LocalPlayerId)) Fail("других игроков в партии не осталось");
    }

    public void Tick(double now)
    {
        lastTick = now;
        if (CurrentStage != Stage.Searching) return;
        if (nextCandidate >= 0)
        {
            int index = nextCandidate;
            nextCandidate = -1;
            StartCandidate(index, now);
            return;
        }
        SuccessorInfo candidate = Candidate;
        if (now - candidateStartedAt >= connectTimeout())
        {
            driver.StopClient();
            record(MatchEventType.MigrationCandidateFailed, FormattableString.Invariant($"{candidate.name}: не ответил за {connectTimeout():0.#} с"));
            nextCandidate = candidateIndex + 1;
        }
        else if (!driver.IsClientActive && now - lastAttemptAt >= RetryInterval)
        {
            // The candidate may not have its server up yet: the connection failed, try again.
            TryConnect(candidate, now);
        }
    }

    /// <summary>Клиент подключился к новому хосту.</summary>
    public void OnJoined(double now)
    {
        if (CurrentStage != Stage.Searching) return;
        CurrentStage = Stage.Joined;
        record(MatchEventType.MigrationJoined, FormattableString.Invariant(
            $"подключились к новому хосту {Candidate?.name} за {now - StartedAt:0.0} с"));
    }

    public void Reset()
    {
        CurrentStage = Stage.Idle;
        nextCandidate = -1;
        Snapshot = null;
        Reason = null;
        failure = null;
        successors.Clear();
    }

    void StartCandidate(int index, double now)
    {
        candidateIndex = index;
        candidateStartedAt = now;
        SuccessorInfo candidate = Candidate;
        if (candidate == null)
        {
            Fail("ни один из игроков не стал хостом");
            return;
        }
        if (candidate.playerId != LocalPlayerId)
        {
            record(MatchEventType.MigrationCandidate, $"подключаемся к {candidate.name} ({candidate.address})");
            TryConnect(candidate, now);
            return;
        }
        // Our turn: this machine becomes the host.
        if (driver.TryHost(candidate, out string error))
        {
            CurrentStage = Stage.Hosting;
            record(MatchEventType.MigrationHosting, FormattableString.Invariant(
                $"я новый хост ({candidate.address}), поиск занял {now - StartedAt:0.0} с"));
            return;
        }
        record(MatchEventType.MigrationCandidateFailed, $"{candidate.name} (я): не удалось стать хостом — {error}");
        nextCandidate = index + 1;
    }

    void TryConnect(SuccessorInfo candidate, double now)
    {
        lastAttemptAt = now;
        if (!driver.TryConnect(candidate, out string error))
        {
            // The address itself is unusable: no point waiting for this candidate.
            record(MatchEventType.MigrationCandidateFailed, $"{candidate.name}: {error}");
            nextCandidate = candidateIndex + 1;
        }
    }

    void Fail(string why)
    {
        failure = why;
        CurrentStage = Stage.Failed;
        record(MatchEventType.MigrationFailed, why);
    }
}
