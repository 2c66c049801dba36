/*
 * Checks networking in two ways. Hosting and the object pool run in process on the shared test
 * scene; joining, refusal, reconnects, leaving and lag run as separate PlayProcess instances on
 * loopback. Host returns once the match has started. Offline returns once the second instance has
 * failed to listen on the taken port, which leaves it offline and ready to be told to connect.
 * Join then waits for the host's OnServerReady count. Process tests read only printed output, by
 * polling. The final tests call JoinRules and ParametersHash directly on hand-built state.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Mirror;
using UnityEngine;
using Xunit;

// Issue 3's jobs: hosting, the pool smoke test in process through the start's scene; joining, refusal,
// reconnect, leave, simlag and the woven commands with start processes on loopback (ports 7801-7805); then
// the join rules and the parameters hash.
public class NetworkTests
{
    static PlayProcess Host(int port)
    {
        var host = new PlayProcess(port);
        host.WaitFor("[Match] MatchStarted");
        return host;
    }

    /// <summary>A second instance: its own automatic host fails on the taken port and it stays offline.</summary>
    static PlayProcess Offline(int port, int? slot = 2, string dataDir = null)
    {
        var client = new PlayProcess(port, slot, dataDir);
        client.WaitFor("[TcpTransport] Server could not listen");
        return client;
    }

    /// <summary>Joins and gives the client a second for its player object to arrive before the next line.</summary>
    static void Join(PlayProcess client, PlayProcess host, int joined = 2)
    {
        // OnServerReady is printed once per ready connection, including the host's own client. The
        // first outside client therefore makes the count 2, and the same client rejoining makes it
        // 3.
        client.Send("net.forceclient localhost");
        WaitForCount(host, "[Net] OnServerReady", joined);
        // The !wait line is queued in the client, so lines sent after it run only after that
        // second has passed.
        client.Send("!wait 1");
    }

    /// <summary>Waits until the text was printed that many times and returns the output.</summary>
    static string WaitForCount(PlayProcess process, string text, int count, double seconds = 15)
    {
        var clock = Stopwatch.StartNew();
        while (clock.Elapsed.TotalSeconds < seconds)
        {
            string output = process.Output;
            // Counts non-overlapping literal matches in the whole output so far. It polls every 50
            // ms until the deadline, then throws with the full output.
            if (Regex.Matches(output, Regex.Escape(text)).Count >= count) return output;
            Thread.Sleep(50);
        }
        throw new TimeoutException($"«{text}» not printed {count} times in {seconds} s. Output:\n{process.Output}");
    }

    [Fact]
    public void Forced_host_lays_out_the_scene_records_the_start_and_spawns_gems_and_the_pooled_test_cube()
    {
        TestScene.Ensure();
        Assert.True(NetworkServer.active);
        // The forced-host check starts from a stopped server, so the host that Ensure started is
        // disconnected first.
        TestScene.Type("net.disconnect");
        Assert.False(NetworkServer.active);

        // The log takes the command's own output plus everything printed during the next 0.3 s of
        // running.
        string log = TestScene.Type("net.forcehost") + TestSetup.Output(() => TestScene.Run(0.3f));
        Assert.True(NetworkServer.active && NetworkClient.isConnected, log);
        Assert.Contains("[Net] Раскладка: хижин 4 (из сцены 4), локаций гемов 4, точек высадки 4.", log);
        Assert.Contains("[Match] MatchStarted", log);
        Assert.Matches(@"NetworkTestCube\.OnStartServer: netId=\d+, color=RGBA", log);
        Assert.Contains("[Net] Заспавнено через PoolManager", log);
        GameSession session = TestScene.Manager.Session;
        Assert.Contains("\tMatchStarted\t", File.ReadAllText(session.Log.FilePath));
        Assert.NotEmpty(session.State.gems);
        // Every gem in the state has a spawned network object carrying NetworkGem. Null entries
        // are skipped.
        Assert.Equal(session.State.gems.Count, NetworkServer.spawned.Values.Count(i => i != null && i.GetComponent<NetworkGem>() != null));
    }

    [Fact]
    public void Pool_smoke_test_takes_its_batch_of_cubes_and_returns_it_every_interval()
    {
        TestScene.Ensure();
        // Active counts only enabled cube renderers. Made also counts inactive ones, i.e. every
        // pooled cube created so far.
        int Active() => UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsInactive.Exclude, FindObjectsSortMode.None)
            .Count(r => r.name.StartsWith("PooledCube"));
        int Made() => UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsInactive.Include, FindObjectsSortMode.None)
            .Count(r => r.name.StartsWith("PooledCube"));
        int made = Made();
        bool sawBatch = false, sawReturned = false;
        // Samples up to 25 times at 0.1 s intervals, 2.5 s in all, and stops once it has seen both
        // a full batch and an empty pool.
        for (int i = 0; i < 25 && !(sawBatch && sawReturned); i++)
        {
            TestScene.Run(0.1f);
            int active = Active();
            // The batch is never partial: either all 20 cubes are out or none are.
            Assert.True(active == 0 || active == 20, $"{active} cubes out");
            sawBatch |= active == 20;
            sawReturned |= active == 0;
        }
        Assert.True(sawBatch && sawReturned);
        // The total is unchanged, so returned cubes were reused and no new ones were made.
        Assert.Equal(made, Made());
    }

    [Fact]
    public void Second_instance_joins_by_the_kept_address_as_a_new_player_that_owns_its_character()
    {
        using PlayProcess host = Host(7801);
        using PlayProcess client = Offline(7801);
        client.Send("net.setaddress 127.0.0.1");
        // Without an argument, net.forceclient uses the address stored by net.setaddress.
        client.Send("net.forceclient");
        client.WaitFor("[Cheat] net.forceclient выполнен: address=127.0.0.1");
        // A new player has no hut or colour and lands at the second landing point.
        Assert.Matches(@"PlayerJoined: Player 2 \(.+\) — без хижины и цвета, точка высадки \(5\.00, 1\.00, 0\.00\)", host.WaitFor("PlayerJoined: Player 2"));
        // The client sees the test cube's synchronized colour change from white.
        client.WaitFor("[Net] NetworkTestCube.OnColorChanged: RGBA(1.000, 1.000, 1.000, 1.000) -> ");

        host.Send("session.players");
        host.WaitFor("[Cheat] #0 Player 1");
        Assert.Contains(": в игре, 100 HP", host.WaitFor("[Cheat] #1 Player 2"));
        client.Send("!press F3");
        client.Send("!wait 0.5");
        client.Send("!screen");
        Assert.Matches(@"^Клиент   пинг: \d+ мс", client.WaitFor("Клиент   пинг:"));
        client.WaitFor("#1 Player 2 (вы) — в игре");
    }

    [Fact]
    public void Client_with_another_version_is_refused_with_the_reason_and_joins_after_the_reset()
    {
        using PlayProcess host = Host(7802);
        using PlayProcess client = Offline(7802);
        client.Send("net.fakeversion 0.0.1");
        client.Send("net.forceclient localhost");
        // The refusal quotes both versions: the faked 0.0.1 on the client and 0.1.0 on the host.
        client.WaitFor("Error: [Auth] Хост отказал в подключении: версия игры не совпадает с версией хоста (клиент 0.0.1, хост 0.1.0)");
        client.WaitFor("[Net] OnClientDisconnect");
        host.WaitFor("[Match] PlayerRejected: ");
        // The refusal is also written to the single match log in the host's data folder.
        Assert.Contains("\tPlayerRejected\t", File.ReadAllText(Directory.GetFiles(Path.Combine(host.DataDir, "MatchLogs")).Single()));

        // net.fakeversion with no argument clears the fake version, and then the join succeeds.
        client.Send("net.fakeversion");
        Join(client, host);
        host.WaitFor("PlayerJoined: Player 2");
    }

    [Fact]
    public void Authenticator_refuses_another_sound_library_other_gem_parameters_and_a_player_already_in_the_match()
    {
        using PlayProcess host = Host(7804);
        using PlayProcess client = Offline(7804);
        client.Send("net.fakesoundlib");
        client.Send("net.forceclient localhost");
        client.WaitFor("Хост отказал в подключении: библиотека звуков отличается от библиотеки хоста");
        // Sending net.fakesoundlib a second time turns the fake off, so the next refusal is about
        // the gem parameters alone.
        client.Send("net.fakesoundlib");
        client.Send("net.fakegemparams");
        client.Send("net.forceclient localhost");
        client.WaitFor("Хост отказал в подключении: параметры гемов отличаются от параметров хоста");

        // The same data folder without a slot: the host's own player id.
        using PlayProcess twin = Offline(7804, slot: null, dataDir: host.DataDir);
        twin.Send("net.forceclient localhost");
        twin.WaitFor("Хост отказал в подключении: игрок с этим идентификатором уже в партии");
        // Three refusals: the sound library, the gem parameters, and the duplicate player id.
        Assert.Equal(3, Regex.Matches(host.Output, "PlayerRejected").Count);
    }

    [Fact]
    public void Player_who_died_and_left_keeps_the_character_and_gets_it_back_revived_at_the_hut()
    {
        using PlayProcess host = Host(7803);
        using PlayProcess client = Offline(7803);
        Join(client, host);
        // The client claims hut 1, moves away from it and dies there, so the return can show the
        // revival at the hut.
        client.Send("hut.claim 1");
        client.Send("player.teleport 10 0.1 13");
        client.Send("player.kill");
        host.WaitFor("[Match] PlayerDied: Player 2");
        client.Send("net.disconnect");
        // The dead character stays where it died after its player leaves.
        Assert.Contains("персонаж остался на (10.00", host.WaitFor("[Match] PlayerDisconnected: Player 2"));
        host.Send("session.players");
        Assert.Contains(": не в сети, мёртв", host.WaitFor("[Cheat] #1 Player 2"));

        Join(client, host, joined: 3);
        Assert.Contains("был убит, возрождён", host.WaitFor("[Match] PlayerReconnected: Player 2"));
        // The return is recognized as a reconnect: Player 2 joined only once.
        Assert.Single(Regex.Matches(host.Output, "PlayerJoined: Player 2"));
        // The revived player is teleported to hut 1's position.
        client.WaitFor("[Player] Телепорт в (25.00, 1.00, 0.00)");
        client.Send("!wait 2");
        client.Send("!press F3");
        client.Send("!wait 0.5");
        client.Send("!screen");
        client.WaitFor("#1 Player 2 (вы) — в игре");
        host.Send("session.players");
        // Waits for the second listing and takes its last line, since the first listing still
        // shows the dead character.
        string listed = WaitForCount(host, "[Cheat] #1 Player 2", 2).Split('\n').Last(l => l.Contains("[Cheat] #1 Player 2"));
        Assert.Matches(@"в игре, 100 HP, .* позиция \(25\.00, [-\d.]+, 0\.00\)", listed);
    }

    [Fact]
    public void Host_that_leaves_stops_hosting_and_its_client_is_disconnected()
    {
        using PlayProcess host = Host(7805);
        using PlayProcess client = Offline(7805);
        Join(client, host);
        client.WaitFor("[Net] OnClientConnect");
        host.Send("net.disconnect");
        host.WaitFor("[Match] HostLeft: Player 1");
        host.WaitFor("[Sound] сервер звуков-событий остановлен.");
        client.WaitFor("[Net] OnClientDisconnect");
    }

    [Fact]
    public void Simulated_lag_on_a_client_raises_its_ping_by_about_that_much()
    {
        using PlayProcess host = Host(7801);
        using PlayProcess client = Offline(7801);
        Join(client, host);
        client.Send("net.simlag 150");
        client.WaitFor("[Cheat] net.simlag выполнен: latency = 150 (мс)");
        client.Send("!press F3");
        var clock = Stopwatch.StartNew();
        int ping = 0;
        // Reads the newest ping from the F3 screen about once a second until it reaches 120 ms or
        // 15 s pass.
        while (ping < 120 && clock.Elapsed.TotalSeconds < 15)
        {
            client.Send("!wait 1");
            client.Send("!screen");
            Thread.Sleep(1000);
            MatchCollection pings = Regex.Matches(client.Output, @"пинг: (\d+) мс");
            if (pings.Count > 0) ping = int.Parse(pings[^1].Groups[1].Value);
        }
        // The range 120..260 ms allows for the base loopback ping and jitter on top of the 150 ms
        // lag.
        Assert.InRange(ping, 120, 260);
    }

    // The rules: joining, respawn, the parameters hash.
    static MatchLayoutData Layout()
    {
        var layout = new MatchLayoutData();
        // Two landing points at x 0 and x 1, and one hut place at (0, 0, 20).
        for (int i = 0; i < 2; i++) layout.landingPoints.Add(new Pose(new Vector3(i, 0, 0), Quaternion.identity));
        layout.hutPlaces.Add(new Pose(new Vector3(0, 0, 20), Quaternion.identity));
        return layout;
    }

    [Fact]
    public void Join_rules_admit_new_players_until_full_and_tell_returning_from_already_connected()
    {
        var state = new GameState();
        MatchLayoutData layout = Layout();
        Assert.Equal(JoinVerdict.NewPlayer, JoinRules.Evaluate(state, "a").verdict);
        PlayerState a = JoinRules.AdmitNewPlayer(state, "a", "A", layout, 100f, 5f);
        // A record that is marked connected makes a second join with the same id fail as
        // AlreadyConnected. Once disconnected, the same id is Returning.
        a.isConnected = true;
        Assert.Equal(RejectReason.AlreadyConnected, JoinRules.Evaluate(state, "a").reason);
        a.isConnected = false;
        Assert.Equal(JoinVerdict.Returning, JoinRules.Evaluate(state, "a").verdict);

        for (int i = 1; i < GameNetworkManager.MaxPlayers; i++)
            Assert.NotNull(JoinRules.AdmitNewPlayer(state, "p" + i, "P" + i, layout, 100f, 5f));
        // The third player admitted gets landing point 0 again: with 2 points, join order 2 maps
        // back to point 0.
        Assert.Equal(new Vector3(0, 0, 0), state.players[2].position);
        Assert.Equal(RejectReason.MatchFull, JoinRules.Evaluate(state, "late").reason);
        // When the match is full, a new id is refused and admitting it gives null, but a known id
        // is still Returning.
        Assert.Null(JoinRules.AdmitNewPlayer(state, "late", "Late", layout, 100f, 5f));
        Assert.Equal(JoinVerdict.Returning, JoinRules.Evaluate(state, "a").verdict);
    }

    [Fact]
    public void Respawn_is_at_the_own_hut_and_without_one_at_the_landing_point_of_the_join_order()
    {
        var state = new GameState();
        MatchLayoutData layout = Layout();
        JoinRules.AdmitNewPlayer(state, "a", "A", layout, 100f, 5f);
        PlayerState b = JoinRules.AdmitNewPlayer(state, "b", "B", layout, 100f, 5f);
        // Without a hut, the second player admitted respawns at landing point 1.
        Assert.Equal(new Vector3(1, 0, 0), JoinRules.GetRespawnPose(state, b, layout).position);

        var hut = new HutState { id = state.match.IssueEntityId(), placeIndex = 0 };
        state.huts.Add(hut);
        b.hutId = hut.id;
        b.isAlive = false;
        Pose pose = JoinRules.GetRespawnPose(state, b, layout);
        // Respawn revives the player with the health it is given, 80 here, at the hut place (0, 0,
        // 20).
        JoinRules.Respawn(b, pose, 80f);
        Assert.True(b.isAlive);
        Assert.Equal(80f, b.health);
        Assert.Equal(new Vector3(0, 0, 20), b.position);
    }

    [Fact]
    public void Parameters_hash_changes_with_any_serialized_field()
    {
        var parameters = ScriptableObject.CreateInstance<MatchGemParameters>();
        ulong before = ParametersHash.Compute(parameters);
        // Two fresh instances hash the same, so the hash depends only on field values.
        Assert.Equal(before, ParametersHash.Compute(ScriptableObject.CreateInstance<MatchGemParameters>()));
        JsonUtility.FromJsonOverwrite("{\"slotRecoveryTime\":11.5}", parameters);
        // Changing one serialized field changes the hash.
        Assert.NotEqual(before, ParametersHash.Compute(parameters));
    }
}
