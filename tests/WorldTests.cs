/*
 * Tests match phases, loot, scene loading with its readiness barrier, and the cloud save. Some run
 * in process on the shared TestScene, others on separate start processes. The in-process host runs
 * on the test's own thread, so a client process is waited on with Pump, which keeps the scene
 * running meanwhile. Separate host and client processes are waited on directly with WaitFor. Tests
 * that change shared state (phase, loot, the barrier timeout, event handlers) put it back in
 * finally blocks or at their end.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

// Issue 9's jobs: match phases and loot on the start's scene (in process, with a second start joined as a client),
// scene loading with the readiness barrier between two starts, and the save kept in the Steam Cloud stand-in.
public class WorldTests
{
    // One player id for every client start of a run, so the in-process match takes it back instead of filling up.
    static readonly string ClientDir = Directory.CreateTempSubdirectory("i9-client-").FullName;

    /// <summary>
    /// The in-process host's game state, which the tests read and change directly.
    /// </summary>
    static GameState State => TestScene.Manager.Session.State;

    /// <summary>A second start joined to the in-process host as a client (its own host fails on the taken port).</summary>
    static PlayProcess JoinClient()
    {
        // Uses slot 2 and the shared ClientDir, on the in-process host's port.
        var client = new PlayProcess(TestScene.Port, 2, ClientDir);
        Pump(client, "Server could not listen");
        client.Send("net.forceclient localhost");
        Pump(client, "OnClientConnect");
        return client;
    }

    /// <summary>Runs the in-process scene until the start prints the text; returns that line.</summary>
    static string Pump(PlayProcess process, string text)
    {
        // The host runs on this thread, so waiting without running the scene would never let it
        // answer. 400 steps of 50 ms is 20 s of scene time; WaitFor then checks briefly and
        // returns the line.
        for (int i = 0; i < 400 && !process.Output.Contains(text); i++) TestScene.Run(0.05f);
        return process.WaitFor(text, 0.1);
    }

    /// <summary>
    /// Holds F6 for one 20 ms step and returns everything logged meanwhile.
    /// </summary>
    static string PressF6() => TestSetup.Output(() =>
    {
        Keyboard.current.SetKeyDown(Key.F6, true);
        TestScene.Run(0.02f);
        Keyboard.current.SetKeyDown(Key.F6, false);
    });

    /// <summary>
    /// Skips the saved marker's ten characters, including the colon and space, takes the file path
    /// after them and reads that snapshot.
    /// </summary>
    static string SavedSnapshot(string line) => File.ReadAllText(line.Substring(line.IndexOf("сохранён: ") + 10).Trim());

    [Fact]
    public void State_set_changes_the_phase_spawns_free_loot_and_reaches_the_client_in_a_snapshot()
    {
        TestScene.Ensure();
        // Starts from Lobby, so the change to Extraction below is a real transition.
        TestScene.Type("state.set Lobby");
        Assert.Contains("Использование: state.set <Lobby|Extraction|Result>", TestScene.Type("state.set"));
        Assert.Contains("Неизвестное состояние: foo. Доступные: Lobby, Extraction, Result", TestScene.Type("state.set foo"));
        using (PlayProcess client = JoinClient())
        {
            // Clearing the loot first makes the phase change spawn loot at all three free points:
            // 0, 1 and 2.
            State.loot.Clear();
            Assert.Contains("[State] фаза матча: Lobby → Extraction.", TestScene.Type("state.set Extraction"));
            Assert.Equal(new[] { 0, 1, 2 }, State.loot.Select(loot => loot.pointIndex));

            // Half a second lets the snapshot reach the client before it saves one.
            TestScene.Run(0.5f);
            // The client's own state.set is refused, so the snapshot it saves with F6 is checked
            // for the phase that came from the host.
            client.Send("state.set Lobby");
            client.Send("!press F6");
            Assert.Contains("\"phase\":1", SavedSnapshot(Pump(client, "[Snapshot] Снимок #")));
            Assert.Contains("state.set работает только на хосте/сервере", client.Output);
        }
        // Returns the shared scene to Lobby and runs it so the client's leaving is handled.
        TestScene.Type("state.set Lobby");
        TestScene.Run(0.3f);
    }

    [Fact]
    public void Loot_spawnall_fills_the_free_points_into_the_saved_state_and_a_client_is_refused()
    {
        TestScene.Ensure();
        // The first call fills every free point. Removing point 1's loot leaves exactly one free
        // point for the second call.
        TestScene.Type("loot.spawnall");
        State.loot.RemoveAll(loot => loot.pointIndex == 1);
        Assert.Contains("[Loot] Заспавнено 1, всего лута 3 на 3 точках.", TestScene.Type("loot.spawnall"));
        string snapshot = SavedSnapshot(PressF6().Split('\n').First(line => line.Contains("[Snapshot] Снимок #")));
        // The refilled point 1 is saved together with its position.
        Assert.Contains("\"pointIndex\":1,\"position\":{\"x\":0.0,\"y\":0.5,\"z\":10.0}", snapshot);

        using (PlayProcess client = JoinClient())
        {
            client.Send("loot.spawnall");
            Pump(client, "loot.spawnall работает только на хосте/сервере");
        }
        TestScene.Run(0.3f);
    }

    [Fact]
    public void Scene_load_reloads_on_host_and_client_until_all_confirm_and_offline_loads_locally()
    {
        // These starts use their own port, apart from the in-process host.
        using var host = new PlayProcess(7861);
        host.WaitFor("PlayerJoined");
        using var client = new PlayProcess(7861, 2);
        client.WaitFor("Server could not listen");
        // While not connected, the client loads locally, even a scene named Nowhere, and reports
        // completion without any barrier.
        client.Send("scene.load Nowhere");
        client.WaitFor("Загрузка завершена: Nowhere");
        client.Send("scene.load Match");
        // The screen dump shows the loading line while Match loads.
        client.Send("!screen");
        client.WaitFor("Загрузка Match... ");
        client.WaitFor("Загрузка завершена: Match");

        client.Send("net.forceclient localhost");
        host.WaitFor("PlayerJoined: Player 2");
        host.Send("scene.load Match");
        host.WaitFor("Все клиенты готовы к 'Match'");
        Assert.Contains("Отправлено подтверждение готовности: Match", client.WaitFor("подтверждение готовности"));
        // Two confirmations: one from the host's own client and one from the connected client.
        Assert.Contains("(2/2)", host.Output);

        // A request made during a load is loaded after it.
        host.Send("scene.load Match");
        host.Send("scene.load Nowhere");
        host.WaitFor("Все клиенты готовы к 'Nowhere'");

        // A client that confirmed and left no longer counts; one that leaves unready ends the wait.
        using var silent = new TcpClient("127.0.0.1", 7861);
        System.Threading.Thread.Sleep(500); // accepted on the host's next frames
        host.Send("scene.load Elsewhere");
        host.WaitFor("(2/3)");
        // Kills the client that confirmed, while the host must still wait on the silent one.
        client.Kill();
        host.WaitFor("OnServerDisconnect: connectionId=1");
        // Leaves time for a wrongly finished wait to show up in the log.
        System.Threading.Thread.Sleep(500);
        Assert.DoesNotContain("готовы к 'Elsewhere'", host.Output);
        // Closing the silent connection is what ends the wait.
        silent.Close();
        host.WaitFor("Все клиенты готовы к 'Elsewhere'");
    }

    [Fact]
    public void A_connection_that_does_not_confirm_in_time_is_disconnected()
    {
        TestScene.Ensure();
        var barrier = SceneReadinessBarrier.Instance;
        // timeoutSeconds is private and is set through reflection. The finally block puts it back
        // to 15, so the shared barrier keeps its longer wait.
        var timeout = typeof(SceneReadinessBarrier).GetField("timeoutSeconds", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        timeout.SetValue(barrier, 0.3f);
        using var silent = new TcpClient("127.0.0.1", TestScene.Port);
        try
        {
            string output = TestSetup.Output(() =>
            {
                // A first step lets the host accept the raw connection before the load starts.
                TestScene.Run(0.1f);
                TestScene.Type("scene.load Nowhere");
                // 0.6 s of scene time is more than the 0.3 s timeout.
                TestScene.Run(0.6f);
            });
            Assert.Contains("не успел загрузиться за таймаут — исключаю из сессии", output);
            silent.ReceiveTimeout = 1000; // what the server sent, then the end of the stream (a timeout throws)
            // Read returning 0 shows that the host closed the connection. If nothing comes within
            // one second, Read throws instead.
            while (silent.GetStream().Read(new byte[256], 0, 256) > 0) { }
        }
        finally { timeout.SetValue(barrier, 15f); }
    }

    [Fact]
    public void Steam_cloud_save_is_loaded_on_the_next_start_and_wiped()
    {
        string dir = Directory.CreateTempSubdirectory("i9-steam-").FullName;
        // With STEAM_CLOUD set to 1, the start keeps its save in the SteamCloud folder inside its
        // data folder.
        using (var first = new PlayProcess(7862, dataDir: dir, environment: ("STEAM_CLOUD", "1")))
        {
            first.Send("economy.addmoney 150");
            first.WaitFor("[Economy] +150");
            // The file checks below run only after Quit has ended the first start.
            first.Quit();
        }
        Assert.Contains("\"currency\": 150", File.ReadAllText(Path.Combine(dir, "SteamCloud", "save.json")));
        // The save exists only in the cloud folder, not as save.json in the data folder itself.
        Assert.False(File.Exists(Path.Combine(dir, "save.json")));

        // A second start on another port loads the save from the same folder.
        using var second = new PlayProcess(7863, dataDir: dir, environment: ("STEAM_CLOUD", "1"));
        second.WaitFor("Загружено: Steam Cloud/save.json");
        second.Send("save.dump");
        second.WaitFor("\"currency\": 150");
        second.Send("save.wipe");
        second.WaitFor("Данные сброшены");
        // Wiping also deletes the cloud file.
        Assert.False(File.Exists(Path.Combine(dir, "SteamCloud", "save.json")));
    }

    [Fact]
    public void Unconfirmed_phase_requests_only_step_to_the_next_phase()
    {
        TestScene.Ensure();
        MatchStateController controller = MatchStateController.Instance;
        // A confirmed request sets Lobby directly. The handler is added afterwards, so this change
        // is not recorded.
        controller.RequestStateChange(MatchPhase.Lobby, confirmed: true);
        var told = new System.Collections.Generic.List<MatchPhase>();
        controller.PhaseChanged += told.Add;
        try
        {
            // An unconfirmed change from Lobby to Result skips Extraction and is ignored.
            controller.RequestStateChange(MatchPhase.Result, confirmed: false);
            Assert.Equal(MatchPhase.Lobby, State.match.phase);
            controller.RequestStateChange(MatchPhase.Extraction, confirmed: false);
            // Going back to Lobby unconfirmed is ignored too; only the step forward to Extraction
            // took effect.
            controller.RequestStateChange(MatchPhase.Lobby, confirmed: false);
            Assert.Equal(MatchPhase.Extraction, State.match.phase);
            controller.RequestStateChange(MatchPhase.Result, confirmed: false);
            // A confirmed request takes any phase, so the scene ends in Lobby.
            controller.RequestStateChange(MatchPhase.Lobby, confirmed: true);
            // Ignored requests raise no event.
            Assert.Equal(new[] { MatchPhase.Extraction, MatchPhase.Result, MatchPhase.Lobby }, told);
        }
        finally { controller.PhaseChanged -= told.Add; }
    }

    [Fact]
    public void The_barrier_ignores_a_confirmation_for_another_scene()
    {
        TestScene.Ensure();
        int ready = 0;
        Action count = () => ready++;
        // Counts how often the barrier reports all clients ready.
        SceneReadinessBarrier.Instance.OnAllClientsReady += count;
        try
        {
            // The host's own client confirms both requests; the first answer arrives when the second is awaited.
            string output = TestSetup.Output(() =>
            {
                TestScene.Type("scene.load Stale");
                TestScene.Type("scene.load Fresh");
                TestScene.Run(0.2f);
            });
            Assert.Contains("подтвердил 'Stale', ждали 'Fresh' — игнорирую", output);
            // Only Fresh completes, and only once.
            Assert.Equal(1, ready);
        }
        finally { SceneReadinessBarrier.Instance.OnAllClientsReady -= count; }
    }
}
