/*
 * Runs the snapshot and host-migration rules at three levels: whole start processes talking over
 * loopback, the start's own scene in this test process, and the snapshot, store, assembler,
 * broadcaster, migration and pause classes on their own. The process tests share small helpers
 * that start a host, join numbered clients and poll the printed screen. Every process test waits
 * on log lines in the order the match produces them, so each step begins only once the previous
 * one has shown up. Each process test uses its own port and fresh temporary data folders, so tests
 * never share ports or saved files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

// Issue 4's jobs between start processes on loopback: snapshots reach a client, the match moves to a successor
// when its host leaves or dies, and a lone client's migration fails.
public class SnapshotProcessTests
{
    static PlayProcess Host(int port)
    {
        // The host is up once its own player has joined as Player 1; tracing goes on only after
        // that, so later waits can match trace lines.
        var host = new PlayProcess(port, null, Directory.CreateTempSubdirectory("i4-host-").FullName);
        host.WaitFor("[Match] PlayerJoined: Player 1");
        host.Send("log.trace on");
        return host;
    }

    static PlayProcess[] Join(PlayProcess host, int port, params int[] slots)
    {
        // All client processes start before any of them joins, and each one gets its own data
        // folder named after its slot.
        PlayProcess[] clients = slots.Select(slot => new PlayProcess(port, slot, Directory.CreateTempSubdirectory($"i4-client{slot}-").FullName)).ToArray();
        foreach (PlayProcess client in clients)
        {
            // A client started on the host's port can't bind it; that message shows the process is
            // running and ready to take commands.
            client.WaitFor("could not listen");
            client.Send("log.trace on");
            client.Send("net.forceclient localhost");
            // The host is always Player 1, so the client at index i joins as Player i + 2, and
            // clients are awaited in that order.
            host.WaitFor($"[Match] PlayerJoined: Player {Array.IndexOf(clients, client) + 2}");
            // A client counts as joined only once its first snapshot has arrived, so later tests
            // can rely on it holding one.
            client.WaitFor("[Snapshot] получен #");
        }
        return clients;
    }

    /// <summary>Prints the screen until a line with the text shows.</summary>
    static string Screen(PlayProcess process, string text, double seconds = 10)
    {
        // Polls about every 0.3 s, so the default 10 s gives roughly 34 screen prints; the last
        // matching line wins, which makes it the freshest print.
        for (double t = 0; t < seconds; t += 0.3)
        {
            process.Send("!screen");
            Thread.Sleep(300);
            string line = process.Output.Split('\n').LastOrDefault(l => l.Contains(text));
            if (line != null) return line;
        }
        throw new TimeoutException($"«{text}» not on screen. Output:\n{process.Output}");
    }

    /// <summary>The text of one screen printed now.</summary>
    static string ScreenNow(PlayProcess process)
    {
        // Only output written after this point is read, so earlier screens can't satisfy the
        // caller's checks.
        int before = process.Output.Length;
        process.Send("!screen");
        Thread.Sleep(500);
        string screen = process.Output.Substring(before);
        // FPS appears on every printed screen, so this confirms a screen really arrived within the
        // 500 ms wait.
        Assert.Contains("FPS", screen);
        return screen;
    }

    [Fact]
    public void Client_gets_snapshots_on_events_and_on_the_interval_and_its_panel_and_lists_read_the_latest()
    {
        using PlayProcess host = Host(7811);
        using PlayProcess client = Join(host, 7811, 2)[0];
        // The join alone must have made the host send a snapshot for that reason.
        host.WaitFor("(подключение)");
        client.Send("hut.claim 1");
        client.WaitFor("(хижина занята)");
        client.Send("player.kill");
        client.WaitFor("(смерть игрока)");
        // Besides the snapshots sent on events, a scheduled one must arrive within 5 s.
        client.WaitFor("(плановый)", 5);

        client.Send("!press F3");
        // F3's panel shows the latest snapshot's number, age, size in bytes and successor count;
        // one client means one successor.
        Assert.Matches(@"Снимок #\d+: \d+\.\d с назад, \d+ Б, преемников 1", Screen(client, "Снимок #"));
        client.Send("hut.list");
        client.WaitFor("[Cheat] Хижины (из последнего снимка)");
        client.WaitFor("#1 тёмно-синий: занята: Player 2");
        client.Send("gem.list");
        client.WaitFor("[Cheat] Гемы (из последнего снимка");

        client.Send("net.disconnect");
        // The host's disconnect line reports the remaining client count, which must drop to 0.
        Assert.Contains("клиентов 0", host.WaitFor("(отключение)"));
    }

    /// <summary>Host and two clients; the first client claims a hut and fills its bag; the host goes.</summary>
    static void Migrate(int port, Action<PlayProcess> endHost, string reason)
    {
        using PlayProcess host = Host(port);
        // Slot 2 becomes the first successor and slot 3 is the client that has to find it.
        PlayProcess[] clients = Join(host, port, 2, 3);
        using PlayProcess first = clients[0], second = clients[1];
        first.Send("hut.claim 1");
        first.Send("bag.give красный 2");
        // Both clients wait for the snapshot that followed the cheat, so the bag and hut state
        // they hold is what the successor must restore.
        first.WaitFor("чит bag.give)");
        second.WaitFor("чит bag.give)");

        // endHost either leaves cleanly or kills the process; the reason text checked next tells
        // the two cases apart.
        endHost(host);
        string migrated = first.WaitFor("[Match] HostMigrated:");
        // The first client, Player 2, becomes host, takes the latest snapshot and waits for both
        // survivors before the pause can end.
        Assert.Matches($@"причина: {reason}.*; новый хост: Player 2; снимок #\d+; поиск хоста \d+\.\d с; ждём игроков: 2 ", migrated);
        Assert.Contains("MigrationJoined", second.WaitFor("подключились к новому хосту Player 2"));
        Screen(second, "Новый хост: Player 2. Игра продолжится через");
        first.WaitFor("[Match] MigrationPauseEnded: — — ожидание");
        // The new host's match log must record the migration as a tab-separated HostMigrated
        // entry.
        Assert.Contains(Directory.GetFiles(Path.Combine(first.DataDir, "MatchLogs")), f => File.ReadAllText(f).Contains("\tHostMigrated\t"));

        // State from before the host went must survive on the new host: the bag on Player 2 and
        // the hut claim seen by the other client.
        first.Send("bag.show");
        first.WaitFor("Сумка: красный ×2");
        second.Send("hut.list");
        second.WaitFor("#1 тёмно-синий: занята: Player 2");
        // Once the pause has ended, neither the pause nor the countdown may still be on screen.
        Assert.DoesNotContain("Пауза", ScreenNow(second));
        Assert.DoesNotContain("Игра продолжится", ScreenNow(second));
    }

    [Fact]
    public void Host_that_leaves_hands_the_match_to_the_first_successor_and_the_other_client_joins_it() =>
        Migrate(7812, host =>
        {
            // A clean exit: the host announces that it is leaving before the clients notice.
            host.Send("net.disconnect");
            host.WaitFor("(хост уходит)");
        }, "хост вышел из партии");

    [Fact]
    public void Host_that_dies_hands_the_match_to_the_first_successor_and_the_other_client_joins_it() =>
        Migrate(7813, host => host.Kill(), "потеря связи с хостом");

    [Fact]
    public void Lone_client_whose_host_stops_answering_names_the_timeout_and_shows_the_failed_status_until_OK()
    {
        using PlayProcess host = Host(7814);
        using PlayProcess client = Join(host, 7814, 2)[0];
        // The host stays alive but stops answering, so the client sees a receive timeout rather
        // than a closed connection; 15 s leaves room for the 5000 ms limit.
        host.Freeze();
        client.WaitFor("потеря связи с хостом (Timeout: nothing received for 5000 ms)", 15);
        // With no other players left the migration can't succeed, and the failed status stays on
        // screen until it is dismissed.
        Screen(client, "Партию не удалось продолжить: других игроков в партии не осталось");
        client.Send("!click OK");
        Thread.Sleep(300);
        string screen = ScreenNow(client);
        Assert.DoesNotContain("Партию не удалось", screen);
        // The OK button's own caption must be gone too, not only the failure text.
        Assert.DoesNotContain("[OK]", screen);
    }
}

// Snapshot files through the start's scene: F6 and log.mark save, F7 on the host loads the newest file.
public class SnapshotFileTests
{
    /// <summary>
    /// The key is held for one 0.05 s run and released for another, so the scene sees one press and
    /// one release, and all scene output from both is returned.
    /// </summary>
    static string Press(Key key) => TestSetup.Output(() =>
    {
        Keyboard.current.SetKeyDown(key, true);
        TestScene.Run(0.05f);
        Keyboard.current.SetKeyDown(key, false);
        TestScene.Run(0.05f);
    });

    [Fact]
    public void F6_and_log_mark_save_files_and_F7_replaces_the_state_with_the_newest_and_refuses_other_bytes()
    {
        // log.mark must save a snapshot as well, and its reply names the snapshot number.
        TestScene.Ensure();
        Assert.Contains("снимок #", TestScene.Type("log.mark проверка"));
        // F6's log line carries the saved path; it must lie in the snapshot folder, which is where
        // F7 looks.
        string saved = Regex.Match(Press(Key.F6), @"\[Snapshot\] Снимок #\d+ сохранён: (.+)").Groups[1].Value.Trim();
        Assert.StartsWith(SnapshotFiles.Folder, saved);
        GameSnapshot file = SnapshotSerializer.Deserialize(File.ReadAllBytes(saved));
        // Switching to whichever phase the file doesn't hold makes the later load visible as a
        // phase change.
        MatchPhase other = file.state.match.phase == MatchPhase.Lobby ? MatchPhase.Extraction : MatchPhase.Lobby;
        TestScene.Type("state.set " + other);
        TestScene.Run(0.5f);
        GameState before = TestScene.Manager.Session.State;
        // Taken before loading, so it can show that the snapshot sent after the load carries a
        // higher sequence than any before it.
        int sequenceBefore = before.match.snapshotSequence;
        Assert.Equal(other, before.match.phase);

        Assert.Contains("[Snapshot] Снимок загружен: " + Path.GetFileName(saved), Press(Key.F7));
        GameState loaded = TestScene.Manager.Session.State;
        // Loading replaces the state object rather than updating the old one in place.
        Assert.NotSame(before, loaded);
        Assert.Equal(file.state.match.phase, loaded.match.phase);
        // Time keeps running during the two 0.05 s runs of the key press, so the loaded game time
        // may be up to 0.2 s past the file's.
        Assert.InRange(loaded.match.gameTime, file.gameTime, file.gameTime + 0.2);
        Assert.Equal(file.state.gems.Select(g => g.id), loaded.gems.Select(g => g.id));
        Assert.Equal(file.state.players.Select(p => p.playerId), loaded.players.Select(p => p.playerId));
        TestScene.Run(0.3f);
        // After the load the host sends a fresh snapshot whose reason names the load and whose
        // number is past all earlier ones.
        SnapshotRecord sent = TestScene.Manager.Snapshots.Latest;
        Assert.Contains("загрузка снимка", sent.Reason);
        Assert.True(sent.Snapshot.sequence > sequenceBefore);

        string foreign = Path.Combine(SnapshotFiles.Folder, "zz.snapshot");
        // Written after the saved file, this is the newest file, so F7 picks it and must refuse
        // it.
        File.WriteAllText(foreign, "не снимок");
        try { Assert.Contains("Снимок не загружен: это не файл снимка партии", Press(Key.F7)); }
        finally { File.Delete(foreign); }
        // A refused load leaves the same state object in place, and the local player can still be
        // found in it.
        Assert.Same(loaded, TestScene.Manager.Session.State);
        Assert.NotNull(TestScene.Manager.Session.FindPlayer(Mirror.NetworkClient.localPlayer));
    }
}

// Rules of the snapshot and migration classes.
public class SnapshotRulesTests
{
    /// <summary>
    /// Every snapshot built here carries one connected player, p2, who is also its only successor,
    /// at game time 12.5.
    /// </summary>
    static GameSnapshot Snapshot(int sequence, string session = "s1")
    {
        var state = new GameState();
        state.match.sessionId = session;
        state.match.gameTime = 12.5;
        state.players.Add(new PlayerState { playerId = "p2", name = "Оля", joinOrder = 1, isConnected = true });
        var snapshot = new GameSnapshot { sequence = sequence, gameTime = 12.5, state = state };
        snapshot.successors.Add(new SuccessorInfo { playerId = "p2", name = "Оля", joinOrder = 1 });
        return snapshot;
    }

    static SnapshotRecord Record(int sequence, string session = "s1") =>
        new SnapshotRecord(Snapshot(sequence, session), null, 0, "тест");

    [Fact]
    public void Serializer_round_trips_a_snapshot_and_refuses_foreign_bytes_with_a_readable_message()
    {
        byte[] bytes = SnapshotSerializer.Serialize(Snapshot(7));
        GameSnapshot back = SnapshotSerializer.Deserialize(bytes);
        Assert.Equal(7, back.sequence);
        Assert.Equal(12.5, back.state.match.gameTime);
        Assert.Equal("Оля", back.state.players.Single().name);
        Assert.Equal("p2", back.successors.Single().playerId);

        string Refusal(byte[] data) => Assert.Throws<SnapshotFormatException>(() => SnapshotSerializer.Deserialize(data)).Message;
        // JSON without the snapshot's leading bytes, and null, both get the same readable refusal
        // rather than a parser error.
        Assert.Equal("это не файл снимка партии", Refusal(Encoding.UTF8.GetBytes("{\"sequence\":1}")));
        Assert.Equal("это не файл снимка партии", Refusal(null));
        byte[] newer = (byte[])bytes.Clone();
        // Setting byte 7 to 2 must give a refusal that names version 2.
        newer[7] = 2;
        Assert.Contains("версии 2", Refusal(newer));
        // The first 11 bytes are kept and followed by an empty JSON object, which must be refused
        // as having no match state.
        Assert.Equal("в снимке нет состояния партии", Refusal(bytes.Take(11).Concat(Encoding.UTF8.GetBytes("{}")).ToArray()));
        // A file cut in half gets a message starting with the corruption text.
        Assert.StartsWith("снимок повреждён", Refusal(bytes.Take(bytes.Length / 2).ToArray()));
    }

    [Fact]
    public void Store_keeps_the_newest_records_up_to_capacity_and_refuses_ones_not_newer()
    {
        var store = new SnapshotStore(3);
        // With capacity 3, adding sequences 1 to 5 pushes out the two oldest, leaving 3, 4 and 5.
        for (int sequence = 1; sequence <= 5; sequence++) Assert.True(store.TryAdd(Record(sequence)));
        Assert.Equal(new[] { 3, 4, 5 }, store.Records.Select(r => r.Snapshot.sequence));
        // A sequence equal to or below the newest is refused: 5 repeats the latest and 2 is older.
        Assert.False(store.TryAdd(Record(5)));
        Assert.False(store.TryAdd(Record(2)));
        Assert.Equal(5, store.Latest.Snapshot.sequence);

        // Lowering the capacity trims the oldest at once: from 3, 4, 5 down to 4, 5.
        store.Capacity = 2;
        Assert.Equal(new[] { 4, 5 }, store.Records.Select(r => r.Snapshot.sequence));
        // Another match numbers its snapshots from the start.
        Assert.True(store.TryAdd(Record(1, "s2")));
        // A record from another session is accepted even with sequence 1 and replaces everything
        // held for the old one.
        Assert.Equal(1, store.Records.Single().Snapshot.sequence);
    }

    static SnapshotChunkMessage Chunk(int sequence, int index, int count, params byte[] bytes) =>
        new SnapshotChunkMessage { sequence = sequence, index = index, count = count, bytes = bytes };

    [Fact]
    public void Assembler_joins_chunks_in_any_order_and_a_newer_sequence_drops_the_unfinished_one()
    {
        var assembler = new SnapshotAssembler();
        // Chunks arrive as index 2 then 0 of 3; the repeated index 0 completes nothing, and index
        // 1 finishes the set.
        Assert.False(assembler.TryAdd(Chunk(5, 2, 3, 5), out _));
        Assert.False(assembler.TryAdd(Chunk(5, 0, 3, 1, 2), out _));
        Assert.False(assembler.TryAdd(Chunk(5, 0, 3, 1, 2), out _));
        Assert.True(assembler.TryAdd(Chunk(5, 1, 3, 3, 4), out byte[] bytes));
        // Bytes are joined by chunk index, not arrival order: [1,2] + [3,4] + [5].
        Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, bytes);

        Assert.False(assembler.TryAdd(Chunk(6, 0, 2, 6), out _));
        // The first chunk of sequence 7 drops the half-built 6, so the late second chunk of 6
        // completes nothing.
        Assert.False(assembler.TryAdd(Chunk(7, 1, 2, 8), out _));
        Assert.False(assembler.TryAdd(Chunk(6, 1, 2, 9), out _));
        Assert.True(assembler.TryAdd(Chunk(7, 0, 2, 7), out bytes));
        Assert.Equal(new byte[] { 7, 8 }, bytes);
    }

    [Fact]
    public void Broadcaster_sends_on_its_interval_and_requested_ones_no_closer_than_the_floor()
    {
        var parameters = ScriptableObject.CreateInstance<NetworkSessionParameters>();
        // A scheduled snapshot every 2 s, and requested ones spaced at least 0.25 s apart.
        JsonUtility.FromJsonOverwrite("{\"snapshotInterval\":2,\"snapshotRequestFloor\":0.25}", parameters);
        int sequence = 0;
        var sent = new List<(double at, string reason)>();
        var broadcaster = new SnapshotBroadcaster(parameters, () => Snapshot(++sequence), r => sent.Add((r.ReceivedAt, r.Reason)));

        // Scheduled snapshots go out at 0 and at 2, with nothing in between.
        foreach (double now in new[] { 0, 1, 1.9, 2 }) broadcaster.Tick(now);
        broadcaster.Request("смерть игрока");
        // A request 0.1 s after the scheduled snapshot at 2.0 still goes out at once, so the floor
        // spaces requested snapshots from each other, not from scheduled ones.
        broadcaster.Tick(2.1);
        broadcaster.Request("подключение");
        broadcaster.Request("хижина занята");
        broadcaster.Request("подключение");
        // 2.3 is only 0.2 s after the request sent at 2.1, so the three queued requests wait until
        // 2.35.
        broadcaster.Tick(2.3);
        broadcaster.Tick(2.35);
        // The interval counts from the last send of any kind: 4.3 is 1.95 s after 2.35, so nothing
        // goes; 4.4 is 2.05 s after, so a scheduled one does.
        broadcaster.Tick(4.3);
        broadcaster.Tick(4.4);

        Assert.Equal(new[] { (0.0, "плановый"), (2.0, "плановый"), (2.1, "смерть игрока"),
            (2.35, "подключение, хижина занята") }, sent.Take(4));
        Assert.Equal((4.4, "плановый"), sent.Last());
        Assert.Equal(5, sent.Count);
    }

    class Driver : IMigrationDriver
    {
        public readonly List<string> Calls = new List<string>();
        public bool IsClientActive { get; set; }
        /// <summary>
        /// HostWorks and Address decide whether hosting and each connect succeed; the error texts
        /// are returned either way.
        /// </summary>
        public bool HostWorks = true;
        public Func<SuccessorInfo, bool> Address = _ => true;
        public bool TryHost(SuccessorInfo self, out string error)
        {
            Calls.Add("host " + self.name);
            error = "порт занят";
            return HostWorks;
        }
        public bool TryConnect(SuccessorInfo candidate, out string error)
        {
            Calls.Add("connect " + candidate.name);
            error = "плохой адрес";
            return Address(candidate);
        }
        public void StopClient() { Calls.Add("stop"); IsClientActive = false; }
    }

    static (HostMigration, Driver, List<string>) Migration(string local, params (string name, int joinOrder)[] players)
    {
        var driver = new Driver();
        var events = new List<string>();
        // The candidate timeout is fixed at 5 s, and every reported event is kept as "type:
        // details".
        var migration = new HostMigration(driver, () => 5f, (type, details) => events.Add($"{type}: {details}")) { LocalPlayerId = local };
        var snapshot = Snapshot(9);
        snapshot.successors = players.Select(p => new SuccessorInfo { playerId = p.name, name = p.name, joinOrder = p.joinOrder }).ToList();
        // Migration begins at time 100, so timeouts in the tests below are counted from there.
        migration.Begin("потеря связи", new SnapshotRecord(snapshot, null, 0, "плановый"), 100);
        return (migration, driver, events);
    }

    [Fact]
    public void Migration_tries_successors_in_join_order_retrying_a_down_one_until_its_timeout_then_hosts_on_its_turn()
    {
        var (migration, driver, events) = Migration("Боб", ("Вера", 3), ("Аня", 1), ("Боб", 2));
        // Successors are tried in join order, whatever order the snapshot lists them in.
        Assert.Equal(new[] { "Аня", "Боб", "Вера" }, migration.Successors.Select(s => s.name));
        // With IsClientActive left false, the first candidate never counts as connected, so it is
        // tried again on later ticks until 5 s have passed.
        foreach (double now in new[] { 100, 100.4, 100.6, 101.2, 104.9 }) migration.Tick(now);
        Assert.Equal(HostMigration.Stage.Searching, migration.CurrentStage);
        // At 104.9 only 0.1 s of the candidate's 5 s is left, shown as 0 s.
        Assert.Contains("Новый хост: Аня (1 из 3), подключение, ещё 0 с", migration.StatusText);
        migration.Tick(105);
        migration.Tick(105.1);

        // Once the first candidate times out at 105, the next in turn is the local player, who
        // stops its client and then hosts.
        Assert.Equal(new[] { "connect Аня", "connect Аня", "connect Аня", "connect Аня", "stop", "host Боб" }, driver.Calls);
        Assert.Equal(HostMigration.Stage.Hosting, migration.CurrentStage);
        // Hosting clears the status text, so no searching message stays on screen.
        Assert.Null(migration.StatusText);
        Assert.Contains("MigrationCandidateFailed: Аня: не ответил за 5 с", events);
    }

    [Fact]
    public void Migration_fails_after_the_last_candidate()
    {
        var (migration, driver, events) = Migration("Вера", ("Аня", 1), ("Боб", 2), ("Вера", 3));
        // The first candidate's connect fails at once, and this player's own attempt to host will
        // fail.
        driver.Address = candidate => candidate.name != "Аня";
        driver.HostWorks = false;
        migration.Tick(100);
        migration.Tick(100.1);
        // The second candidate accepts the connect, and the client is now marked active but never
        // gets an answer.
        driver.IsClientActive = true; // connecting to Боб, who never answers
        foreach (double now in new[] { 101, 103, 105.1, 105.2, 105.3 }) migration.Tick(now);

        // An immediate connect failure is not retried: the first candidate appears once, and the
        // second's 5 s run out near 105.1, leaving only local hosting, which fails.
        Assert.Equal(new[] { "connect Аня", "connect Боб", "stop", "host Вера" }, driver.Calls);
        Assert.Equal(HostMigration.Stage.Failed, migration.CurrentStage);
        Assert.Equal("Партию не удалось продолжить: ни один из игроков не стал хостом", migration.StatusText);
        Assert.Equal("MigrationFailed: ни один из игроков не стал хостом", events.Last());
        // Reset clears the failure status, so the failure stays on screen only until something
        // resets it.
        migration.Reset();
        Assert.Null(migration.StatusText);
    }

    static GameState Players(params (string id, bool connected)[] players)
    {
        var state = new GameState();
        foreach (var (id, connected) in players) state.players.Add(new PlayerState { playerId = id, name = "Игрок " + id, isConnected = connected });
        return state;
    }

    [Fact]
    public void Pause_waits_for_expected_players_then_counts_down_and_clients_show_it()
    {
        try
        {
            GameState state = Players(("a", true), ("b", false));
            // Expects players a and b, waits at most 20 s for them, then counts down 3 s.
            var pause = new MigrationPause(new List<string> { "a", "b" }, 20f, 3f, "Оля");
            pause.Tick(state, 1f);
            MatchPause.Apply(pause.ToMessage(state));
            // After 1 s of the 20, at most 19 s of waiting remain, and only the player still
            // missing is named.
            Assert.Equal("Пауза: смена хоста, новый хост Оля. Ждём: Игрок b (не дольше 19 с)", MatchPause.Text);

            state.players[1].isConnected = true;
            // The first tick after b returns ends the waiting at 2.0 s and starts the 3 s
            // countdown; the second leaves 2 s.
            pause.Tick(state, 1f);
            pause.Tick(state, 1f);
            MatchPause.Apply(pause.ToMessage(state));
            Assert.Equal("Новый хост: Оля. Игра продолжится через 2 с", MatchPause.Text);
            // The last 2 s finish the countdown, and a finished pause clears the clients' text.
            pause.Tick(state, 2f);
            Assert.True(pause.IsFinished);
            MatchPause.Apply(pause.ToMessage(state));
            Assert.Null(MatchPause.Text);
            Assert.Equal("ожидание 2.0 с; вернулись 2 из 2", pause.DescribeResult(state));
        }
        finally { MatchPause.Clear(); }
    }

    [Fact]
    public void Pause_for_a_player_who_does_not_return_ends_after_its_length_and_names_them()
    {
        GameState state = Players(("a", true), ("b", false));
        var pause = new MigrationPause(new List<string> { "a", "b" }, 20f, 3f, "Оля");
        // After 19 s of ticks the 20 s wait is not over and the countdown has not started; the
        // 20th second starts it.
        for (int second = 0; second < 19; second++) pause.Tick(state, 1f);
        Assert.False(pause.ToMessage(state).countingDown);
        pause.Tick(state, 1f);
        Assert.True(pause.ToMessage(state).countingDown);
        // 2.9 s of the 3 s countdown is not enough; 0.2 s more makes 3.1 and ends the pause.
        pause.Tick(state, 2.9f);
        Assert.False(pause.IsFinished);
        pause.Tick(state, 0.2f);
        Assert.True(pause.IsFinished);
        Assert.Equal("ожидание 20.0 с; вернулись 1 из 2; не вернулись: Игрок b", pause.DescribeResult(state));
    }
}
