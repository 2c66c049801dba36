/*
 * Checks the sound rules in the start's scene and between two start processes: the library loaded
 * from its asset, event sounds sent by the host and requested by a client with the host's checks
 * on them, footsteps chosen by surface, the surface probe, and the hearing circles in the debug
 * panel. Setting AUDIO_LOG makes each started sound print an "[Audio]" line with its clip,
 * position and volume, and almost every check reads those lines. Scene tests move the one host
 * player with teleport commands and held keys. Process tests pass the same variable to the started
 * processes and wait for the same lines in their output.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

// Issue 7's jobs: the sound library from its shipped asset, event sounds from the host and from a client with the
// host's checks, gem sounds on both peers, footsteps per surface, the surface probe and the hearing circles.
public class SoundTests
{
    static SoundLibrary Library => SoundLibrary.Active;
    static SoundEventServer Server => SoundSystem.Instance.Server;
    static PlayerState HostPlayer => TestScene.Manager.Session.FindPlayer(NetworkClient.localPlayer);

    /// <summary>Runs the scene with AUDIO_LOG set and returns the sounds the audio stand-in started.</summary>
    static string[] Sounds(Action action)
    {
        Environment.SetEnvironmentVariable("AUDIO_LOG", "1");
        // The variable is cleared in finally, so a failing action can't leave audio logging on for
        // later tests.
        try { return TestSetup.Output(action).Split('\n').Where(l => l.StartsWith("[Audio] ")).ToArray(); }
        finally { Environment.SetEnvironmentVariable("AUDIO_LOG", null); }
    }

    static void Hold(Key key, float seconds)
    {
        Keyboard.current.SetKeyDown(key, true);
        TestScene.Run(seconds);
        Keyboard.current.SetKeyDown(key, false);
    }

    static (string clip, Vector3 at, float volume) Parse(string line)
    {
        // The position and volume numbers are printed with a dot and parsed with the invariant
        // culture to match.
        Match m = Regex.Match(line, @"^\[Audio\] (\S+) at \(([-\d.]+), ([-\d.]+), ([-\d.]+)\) volume ([\d.]+)");
        float F(int i) => float.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture);
        return (m.Groups[1].Value, new Vector3(F(2), F(3), F(4)), F(5));
    }

    [Fact]
    public void Library_is_loaded_from_its_asset_and_finds_sounds_surfaces_and_terrain_layers()
    {
        TestScene.Ensure();
        Assert.Same(Library, SoundSystem.Instance.Library);

        Assert.True(Library.TryGet(1, out SoundDefinition test));
        Assert.Same(Library.TestEvent, test);
        // Id 0 is not a sound; the test event has id 1.
        Assert.False(Library.TryGet(0, out _));
        FootstepParameters steps = Library.Footsteps;
        Assert.All(new[] { steps.Walk, steps.Run, steps.Landing }, step => Assert.True(Library.Contains(step)));

        Assert.Same(Resources.Load<SurfaceType>("Surfaces/Grass"), Library.FindSurface(Resources.Load<TerrainLayer>("Terrain/Grass")));
        Assert.Same(Resources.Load<SurfaceType>("Surfaces/Sand"), Library.FindSurface(Resources.Load<TerrainLayer>("Terrain/Sand")));
        Assert.Null(Library.FindSurface(null));
        // Each entry of the canonical string is id=name followed by fields separated by |, and
        // entries are separated by ;.
        Assert.StartsWith("sounds:1=TestEvent|2|30|Event|1|-;2=GemPickup|", Library.BuildCanonicalString());
    }

    [Fact]
    public void H_on_the_host_plays_the_test_event_once_and_the_broadcast_filters_players_beyond_its_range()
    {
        TestScene.Ensure();
        int sent = Server.Sent, filtered = Server.Filtered;
        string[] played = Sounds(() => { Hold(Key.H, 0.05f); TestScene.Run(0.1f); });
        Assert.Single(played, l => l.StartsWith("[Audio] TestEvent at "));
        // One H press sends exactly one event and plays it exactly once on the host.
        Assert.Equal(sent + 1, Server.Sent);

        // The test event is silent from 30 m, times the message's multiplier.
        Vector3 at = HostPlayer.position;
        var message = new SoundEventMessage { soundId = 1, multiplier = 1f, seed = 1 };
        message.position = at + new Vector3(29, 0, 0);
        // Broadcast returns true for a known sound even when it filters out every listener.
        Assert.True(Server.Broadcast(message));
        message.position = at + new Vector3(31, 0, 0);
        Assert.True(Server.Broadcast(message));
        message.position = at + new Vector3(20, 0, 0);
        message.multiplier = 0.5f;
        // A multiplier of 0.5 cuts the 30 m range to 15 m, so a listener 20 m away is filtered
        // just like the one at 31 m.
        Assert.True(Server.Broadcast(message));
        // Sent rises by 2 in all (H and the 29 m message), and filtered by 2 (31 m, and 20 m at
        // half range).
        Assert.Equal((sent + 2, filtered + 2), (Server.Sent, Server.Filtered));
        message.soundId = 99;
        // An unknown id is refused outright and changes neither counter.
        Assert.False(Server.Broadcast(message));
        TestScene.Run(0.1f);

        // One seed gives every client the same pitch and volume, whatever each played before; only a repeat
        // of a client's last clip takes the other one.
        SoundRequest request = SoundRequest.At(Library.TestEvent, at);
        request.seed = 7;
        request.clips = new[] { Resources.Load<AudioClip>("Sounds/Clips/StepWalk"), Resources.Load<AudioClip>("Sounds/Clips/StepRun") };
        var heardBefore = new SoundPlayer(new GameObject("Client that heard it before").transform);
        var fresh = new SoundPlayer(new GameObject("Client that did not").transform);
        // The first player plays twice and the fresh one once, so lines[1] is a repeat and
        // lines[2] is the fresh player's first play.
        string[] lines = Sounds(() => { heardBefore.Play(request); heardBefore.Play(request); fresh.Play(request); });
        Assert.NotEqual(lines[1].Split(' ')[1], lines[2].Split(' ')[1]);
        Assert.Equal(lines[1].Substring(lines[1].IndexOf(" volume ")), lines[2].Substring(lines[2].IndexOf(" volume ")));
    }

    [Fact]
    public void Requests_with_a_bad_sound_bad_numbers_too_far_over_the_rate_or_from_another_connection_are_rejected()
    {
        TestScene.Ensure();
        // Waiting just over a second starts a fresh one-second window, so earlier requests don't
        // count toward this test's limit.
        TestScene.Run(1.05f); // a fresh one-second window for the rate limit
        PlayerState host = HostPlayer;
        SoundEventRequestMessage Request(ushort id = 1, float multiplier = 1f, float offset = 0f) =>
            new SoundEventRequestMessage { soundId = id, position = host.position + new Vector3(offset, 0, 0), multiplier = multiplier, seed = 7 };

        // A connection asking for a player the session holds under another connection (refused before the rate).
        int rejected = Server.Rejected;
        var other = new PlayerState { playerId = "other-player", name = "Other", isConnected = true, position = host.position };
        NetworkConnectionToClient local = NetworkServer.localConnection;
        object auth = local.authenticationData;
        TestScene.Manager.Session.State.players.Add(other);
        try
        {
            // The host's own connection is made to claim the other player, so the request comes
            // from a connection that doesn't own that player; both changes are undone in finally.
            local.authenticationData = new SessionAuthData { playerId = other.playerId, playerName = other.name };
            NetworkClient.Send(Request());
            TestScene.Run(0.05f);
        }
        finally
        {
            local.authenticationData = auth;
            TestScene.Manager.Session.State.players.Remove(other);
        }
        Assert.Equal(rejected + 1, Server.Rejected);

        string log = TestSetup.Output(() =>
        {
            NetworkClient.Send(Request(id: 99));
            NetworkClient.Send(Request(id: 4)); // a footstep: derived, not an event
            NetworkClient.Send(Request(multiplier: float.NaN));
            NetworkClient.Send(Request(offset: 11f)); // the limit is 10 m; counts toward the rate
            // The far request and these 19 make 20 counted in the second; unknown ids and NaN are
            // refused before counting.
            for (int i = 0; i < 19; i++) NetworkClient.Send(Request());
            NetworkClient.Send(Request()); // the 21st in a second
            TestScene.Run(0.1f);
        });
        Assert.Contains("отклонено: неизвестный звук-событие 99", log);
        Assert.Contains("отклонено: неизвестный звук-событие 4", log);
        Assert.Contains("отклонено: некорректные числа в запросе", log);
        Assert.Contains("отклонено: звук TestEvent слишком далеко от персонажа", log);
        // Only the 21st goes over, so exactly one rate message must appear.
        Assert.Single(Regex.Matches(log, "слишком много событий в секунду"));
        // Six rejections: the wrong connection, two unknown ids, NaN, the far one and the 21st.
        Assert.Equal(rejected + 6, Server.Rejected);
    }

    [Fact]
    public void Footsteps_follow_the_step_length_and_take_the_clips_volume_and_range_of_the_surface()
    {
        TestScene.Ensure();
        PlayerFootsteps steps = NetworkClient.localPlayer.GetComponent<PlayerFootsteps>();

        TestScene.Type("player.teleport -8 0.2 -8");
        TestScene.Run(0.3f);
        string[] wood = Sounds(() => { Hold(Key.W, 0.7f); TestScene.Run(0.2f); });
        Assert.Equal("Дерево", steps.CurrentSurface.DisplayName);
        // Steps on wood must be at least one walk step length apart and a few centimetres either
        // side of it.
        Assert.Equal(22.5f, steps.CurrentHearingRange, 2); // walk 15 m × wood 1.5
        Assert.True(wood.Length >= 2);
        Assert.All(wood, l => Assert.StartsWith("[Audio] WoodStep", l));
        Assert.All(wood, l => Assert.InRange(Parse(l).volume, 0.9f, 1f));
        for (int i = 1; i < wood.Length; i++)
            Assert.InRange(Vector3.Distance(Parse(wood[i]).at, Parse(wood[i - 1]).at), 0.65f, 0.85f);

        TestScene.Type("player.teleport -40 0 40");
        TestScene.Run(0.2f);
        string[] grass = Sounds(() => { Hold(Key.W, 0.5f); TestScene.Run(0.2f); });
        Assert.NotEmpty(grass);
        Assert.All(grass, l => Assert.StartsWith("[Audio] GrassStep", l));
        Assert.All(grass, l => Assert.InRange(Parse(l).volume, 0.5f, 0.6f));
        // Walking on grass gives 10.5 m, which is the 15 m walk range at 0.7.
        Assert.Equal(10.5f, steps.CurrentHearingRange, 2);

        // Running on sand: run steps with the run range, then a jump and its landing.
        TestScene.Type("player.teleport 50 0 -10");
        TestScene.Run(0.2f);
        string[] sand = Sounds(() =>
        {
            Keyboard.current.SetKeyDown(Key.LeftShift, true);
            Keyboard.current.SetKeyDown(Key.W, true);
            TestScene.Run(1.2f);
            Assert.Equal(FootstepMode.Run, steps.Mode);
            // Leaving Shift and W down for 1.2 s puts the player into run mode before the jump.
            Assert.Equal(25.5f, steps.CurrentHearingRange, 2); // run 30 m × sand 0.85
            Hold(Key.Space, 0.05f);
            TestScene.Run(0.7f);
            Keyboard.current.SetKeyDown(Key.LeftShift, false);
            Keyboard.current.SetKeyDown(Key.W, false);
            TestScene.Run(0.2f);
        });
        // Run steps are the sand steps logged before the jump; the last two must be 1.1 to 1.3 m
        // apart.
        string[] runSteps = sand.TakeWhile(l => l.StartsWith("[Audio] SandStep")).ToArray();
        Assert.InRange(Vector3.Distance(Parse(runSteps[^1]).at, Parse(runSteps[^2]).at), 1.1f, 1.3f);
        Assert.Contains(sand, l => l.StartsWith("[Audio] SandLanding at "));
    }

    [Fact]
    public void Surface_probe_reads_the_tag_each_terrain_half_and_the_default_over_nothing()
    {
        TestScene.Ensure();
        SurfaceType Probe(float x, float y, float z) => SurfaceProbe.Find(new Vector3(x, y, z), null, Library);

        Assert.Same(Resources.Load<SurfaceType>("Surfaces/Wood"), Probe(-8, 0.1f, -8));
        // The terrain changes surface at x = 0: just below it is grass, at 0 it is sand, and the
        // far corners agree.
        Assert.Same(Resources.Load<SurfaceType>("Surfaces/Grass"), Probe(-0.01f, 0, -70));
        Assert.Same(Resources.Load<SurfaceType>("Surfaces/Sand"), Probe(0, 0, -70));
        Assert.Same(Resources.Load<SurfaceType>("Surfaces/Grass"), Probe(-99, 0, 99));
        Assert.Same(Resources.Load<SurfaceType>("Surfaces/Sand"), Probe(99, 0, -99));
        // Points past the terrain, or 5 m up, give the library's default surface.
        Assert.Same(Library.DefaultSurface, Probe(150, 0, 0));
        Assert.Same(Library.DefaultSurface, Probe(-70, 5, -70));
    }

    [Fact]
    public void Hearing_circles_toggle_draws_circles_for_later_sounds_that_fade_in_two_seconds()
    {
        TestScene.Ensure();
        TestScene.Run(0.3f); // the player stands still: no footsteps
        const string Caption = "Круги слышимости (2 с)";
        LineRenderer[] Circles() => SoundSystem.Instance.GetComponentsInChildren<LineRenderer>();
        void Click() { GUI.QueueClick(Caption); TestScene.Run(0.05f); }
        bool panelWasOpen = GUI.ScreenText.Any(l => l.EndsWith(Caption));
        if (!panelWasOpen) Hold(Key.F3, 0.05f);
        // Circles are switched off first, so the next sound must draw none whatever state earlier
        // tests left.
        if (SoundDebugCircles.Enabled) Click();

        SoundEvents.Play(Library.TestEvent, HostPlayer.position);
        TestScene.Run(0.1f);
        Assert.Empty(Circles());

        Click();
        Assert.Contains("[x] " + Caption, GUI.ScreenText);
        SoundEvents.Play(Library.TestEvent, HostPlayer.position);
        TestScene.Run(0.1f);
        LineRenderer circle = Assert.Single(Circles());
        // A circle starts almost opaque, is about half faded after 1 s, and is removed after 2 s.
        Assert.True(circle.startColor.a > 0.9f);
        TestScene.Run(1f);
        Assert.InRange(circle.startColor.a, 0.3f, 0.6f);
        TestScene.Run(1f);
        Assert.Empty(Circles());

        Click();
        Assert.False(SoundDebugCircles.Enabled);
        // F3 is pressed again only if this test opened the panel, so it is left as it was found.
        if (!panelWasOpen) Hold(Key.F3, 0.05f);
    }

    // The same jobs between two start processes on loopback: a client's event sound and the gem sounds on both peers.
    static PlayProcess Start(int port, int? slot) =>
        new PlayProcess(port, slot, Directory.CreateTempSubdirectory(slot == null ? "i7-host-" : "i7-client-").FullName, ("AUDIO_LOG", "1"));

    /// <summary>The client starts once the host is up, then joins it.</summary>
    static void Join(PlayProcess host, PlayProcess client)
    {
        // The client can't bind the host's port, so this message shows it is running; the 1 s wait
        // lets it settle after joining.
        client.WaitFor("could not listen");
        client.Send("net.forceclient localhost");
        host.WaitFor("[Match] PlayerJoined: Player 2");
        client.Send("!wait 1");
    }

    /// <summary>
    /// Counts output lines holding the text, so repeated plays are caught and not only the first.
    /// </summary>
    static int Count(PlayProcess process, string text) => process.Output.Split('\n').Count(l => l.Contains(text));

    [Fact]
    public void H_on_a_client_plays_at_once_and_on_the_host()
    {
        using PlayProcess host = Start(7841, null);
        host.WaitFor("[Match] PlayerJoined: Player 1");
        using PlayProcess client = Start(7841, 2);
        Join(host, client);
        client.Send("!press H");
        client.WaitFor("[Audio] TestEvent at ");
        host.WaitFor("[Audio] TestEvent at ");
        host.Send("!press F3");
        host.Send("!wait 0.2");
        host.Send("!screen");
        // The host's panel must show that one event was sent, none filtered and none rejected.
        Assert.Contains("отправлено 1, отфильтровано 0, отклонено 0", host.WaitFor("События на хосте:"));
        // The client plays its own H at once and the host plays it too, each exactly once.
        Assert.Equal(1, Count(client, "[Audio] TestEvent at "));
        Assert.Equal(1, Count(host, "[Audio] TestEvent at "));
    }

    [Fact]
    public void Gem_pickup_and_deposit_by_a_client_sound_on_both_peers()
    {
        using PlayProcess host = Start(7842, null);
        host.WaitFor("[Match] PlayerJoined: Player 1");
        using PlayProcess client = Start(7842, 2);
        Join(host, client);
        client.Send("hut.claim 1");
        host.WaitFor("[Match] HutClaimed: Player 2");
        host.Send("gem.list");
        // The first slot listed is the red location's, centred at (7.5, 15) with points 4 m out every 30°.
        int point = int.Parse(Regex.Match(host.WaitFor("слот 0: гем"), @"в точке (\d+)").Groups[1].Value);
        // Point n sits at n × 30° on the circle, so point 3, for example, gives angle π/2 and the
        // spot (7.5, 19).
        float angle = point * Mathf.PI / 6f;
        // Coordinates are formatted invariantly so the command always uses a dot for decimals.
        client.Send(FormattableString.Invariant($"player.teleport {7.5f + 4f * Mathf.Cos(angle):0.###} 0 {15f + 4f * Mathf.Sin(angle):0.###}"));
        client.Send("!wait 0.5");
        client.Send("!press E");
        host.WaitFor("[Audio] GemPickup at ");
        client.WaitFor("[Audio] GemPickup at ");

        client.Send("player.teleport 27 0 0"); // the blue hut's deposit area
        // Depositing happens in the hut's area at x = 27, and both peers must play the sound
        // there.
        host.WaitFor("[Audio] GemDeposit at (27, 1.5, ");
        client.WaitFor("[Audio] GemDeposit at (27, 1.5, ");
    }
}
