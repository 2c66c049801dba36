/*
 * Drives the running scene's host player with simulated keys, typed console cheats and direct
 * controller calls, then reads back the controller, the session's PlayerState, the drawn screen
 * text and the log files. Simulate steps the player loop in 1/60 s frames, and Hold and Press wrap
 * key states around such runs. Every test shares the one scene and the one local player, so Ready
 * brings that player back to a known spot and condition first. Tests that change shared state,
 * such as the gem bag, god mode, bindings or parameters, put it back in finally blocks so later
 * tests start alike.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using Xunit;

// Issue 5's jobs through the start's scene and its player prefab (the host's local player): movement, movement
// cheats, health, pockets, interaction, look, metrics and rebinding; then the player's rules.
public class PlayerTests
{
    /// <summary>
    /// The terrain test pins these spots down: WoodenFloor gives a ground multiplier of 1 and Grass
    /// gives 0.95 with a terrain multiplier of 1.
    /// </summary>
    static readonly Vector3 WoodenFloor = new Vector3(-8, 0.2f, -8);
    static readonly Vector3 Grass = new Vector3(-30, 0.05f, -60);

    /// <summary>
    /// Player is resolved through NetworkClient.localPlayer on every read, so it follows whichever
    /// object is local after TestScene.Ensure. State is the session's record of that same player,
    /// which the tests compare against the controller.
    /// </summary>
    static PlayerController Player => NetworkClient.localPlayer.GetComponent<PlayerController>();
    static GameSession Session => TestScene.Manager.Session;
    static PlayerState State => Session.FindPlayer(NetworkClient.localPlayer);

    /// <summary>Runs the in-process scene for that much game time without waiting for the clock.</summary>
    static void Simulate(float seconds)
    {
        // Simulate(0) runs no frame, and any positive time runs at least one whole 1/60 s frame,
        // so even a 0.05 s wait advances full frames.
        for (float t = 0; t < seconds; t += 1f / 60f) PlayerLoop.RunFrame(1f / 60f);
    }

    /// <summary>
    /// The keys go down before the run and up after it, so they stay held for every frame. A key
    /// that was already down before the call is released at the end as well.
    /// </summary>
    static void Hold(float seconds, params Key[] keys)
    {
        foreach (Key key in keys) Keyboard.current.SetKeyDown(key, true);
        Simulate(seconds);
        foreach (Key key in keys) Keyboard.current.SetKeyDown(key, false);
    }

    static void Press(Key key) => Hold(1f / 60f, key);

    /// <summary>
    /// Only the horizontal velocity counts, so a jump or a fall does not change the measured ground
    /// speed.
    /// </summary>
    static float Speed(PlayerController player) =>
        new Vector3(player.Body.linearVelocity.x, 0, player.Body.linearVelocity.z).magnitude;

    /// <summary>The local player alive and standing still at the place, facing +z, at normal speed.</summary>
    static PlayerController Ready(Vector3 place)
    {
        TestScene.Ensure();
        PlayerController player = Player;
        // ToggleNoclip is called only when the body is kinematic, which these tests treat as
        // noclip being on. Calling it otherwise would turn noclip on instead.
        if (player.Body.isKinematic) player.ToggleNoclip();
        player.SetCheatSpeedMultiplier(1f);
        player.GetComponent<HealthController>().Revive();
        player.ServerTeleport(place, Quaternion.identity);
        // Half a second after the teleport lets the body settle before a test starts measuring.
        Simulate(0.5f);
        return player;
    }

    /// <summary>The F3 panel's text after the action, the panel open meanwhile and then left as it was.</summary>
    static string Panel(Action whileOpen = null)
    {
        // One frame first, so GUI.ScreenText reflects the current state before the panel header is
        // looked for.
        Simulate(1f / 60f);
        bool closed = !GUI.ScreenText.Any(line => line.StartsWith("F3 — панель"));
        // The panel is toggled only if it was closed, and closed again at the end, so a panel the
        // caller left open stays open.
        if (closed) Press(Key.F3);
        Simulate(1f / 60f);
        // The action runs while the panel is drawn, for example clicking one of the panel's
        // buttons.
        whileOpen?.Invoke();
        string text = Screen;
        if (closed) Press(Key.F3);
        return text;
    }

    /// <summary>
    /// All text lines drawn this frame are joined with newlines, so one Contains check can look at
    /// the whole screen.
    /// </summary>
    static string Screen => string.Join("\n", GUI.ScreenText);

    [Fact]
    public void W_walks_near_walk_speed_shift_runs_on_energy_space_jumps_and_the_swamp_slows_down()
    {
        PlayerController player = Ready(Grass);
        PlayerParameters parameters = player.Parameters;
        // The reference walk speed is taken on grass before moving, and it includes the surface
        // factor.
        float walk = parameters.WalkSpeed * player.GroundSpeedMultiplier;
        Keyboard.current.SetKeyDown(Key.W, true);
        Simulate(0.6f);
        Assert.Equal(PlayerMovementState.Walk, player.MovementState);
        Assert.InRange(Speed(player), walk - 0.1f, walk + 0.1f);

        float energy = player.Energy;
        // W stays down from the step above, so Shift turns the walk into a run for 0.8 s, which
        // must cost energy.
        Hold(0.8f, Key.LeftShift);
        Assert.Equal(PlayerMovementState.Run, player.MovementState);
        Assert.True(Speed(player) > walk + 1f);
        Assert.True(player.Energy < energy);
        Keyboard.current.SetKeyDown(Key.W, false);
        Simulate(1.5f);
        // Energy is read again just before the jump, so only the jump's cost is measured.
        energy = player.Energy;
        Press(Key.Space);
        Simulate(0.1f);
        Assert.False(player.IsGrounded);
        // The window runs from 0.01 below to 0.15 above exactly one cost less. For example, energy
        // 5 and cost 1 allow 3.99 to 4.15.
        Assert.InRange(player.Energy, energy - parameters.JumpEnergyCost - 0.01f, energy - parameters.JumpEnergyCost + 0.15f);
        Simulate(1f);
        Assert.True(player.IsGrounded);
        Simulate(0.1f);
        // After landing, the session's PlayerState position must match the transform within 5 cm.
        Assert.True(Vector3.Distance(player.transform.position, State.position) < 0.05f);

        // This spot is the swamp zone that the terrain test checks, so the ground multiplier drops
        // there.
        player.Teleport(new Vector3(40, 0.05f, 35));
        Keyboard.current.SetKeyDown(Key.W, true);
        Simulate(1f);
        float swampWalk = parameters.WalkSpeed * player.GroundSpeedMultiplier;
        Assert.True(swampWalk < walk);
        Assert.InRange(Speed(player), swampWalk - 0.1f, swampWalk + 0.1f);
        // The panel is read while W is still held, so its state line still shows walking.
        string panel = Panel();
        Keyboard.current.SetKeyDown(Key.W, false);
        Assert.Contains("На земле (Walk), местность ×0.60", panel);
        Assert.Contains("Энергия: ", panel);
        Assert.Contains("Скорость: гориз. ", panel);
    }

    [Fact]
    public void Noclip_teleport_and_speed_cheats_act_on_the_local_player_and_bad_arguments_print_the_usage()
    {
        PlayerController player = Ready(Grass);
        // With noclip on, the player must stay exactly where it is teleported for the whole run,
        // even 2 m up or half a metre under the floor.
        TestScene.Type("player.noclip");
        TestScene.Type("player.teleport 5 2 5");
        Simulate(0.5f);
        Assert.Equal(new Vector3(5, 2, 5), player.transform.position);
        TestScene.Type("player.teleport -8 -0.5 -8");
        Simulate(0.3f);
        Assert.Equal(-0.5f, player.transform.position.y);
        // Turning noclip off again must bring the body back above y = 0.
        TestScene.Type("player.noclip");
        Simulate(0.3f);
        Assert.True(player.transform.position.y > 0f);

        player = Ready(Grass);
        TestScene.Type("player.speed 2");
        Hold(1f, Key.W);
        // The speed cheat multiplies the grass walk speed, so a multiplier of 2 doubles it.
        float expected = 2 * player.Parameters.WalkSpeed * player.GroundSpeedMultiplier;
        Assert.InRange(Speed(player), expected - 0.1f, expected + 0.1f);
        TestScene.Type("player.speed 1");

        // Too few arguments and non-numeric arguments both print the usage line.
        Assert.Contains("Использование: player.teleport <x> <y> <z>", TestScene.Type("player.teleport 1 2"));
        Assert.Contains("Использование: player.teleport <x> <y> <z>", TestScene.Type("player.teleport a b c"));
        Assert.Contains("Использование: player.speed <множитель>", TestScene.Type("player.speed"));
    }

    [Fact]
    public void Health_cheats_hurt_heal_god_effect_and_kill_act_through_the_server_and_the_death_is_logged()
    {
        PlayerController player = Ready(Grass);
        var health = player.GetComponent<HealthController>();
        try
        {
            // Ready revived the player to full health, so a hurt of 30 leaves 70, and healing 20
            // then gives 90.
            Assert.Contains("здоровье 70", TestScene.Type("player.hurt 0 30"));
            TestScene.Type("player.heal 20");
            Assert.Equal(90f, State.health);
            TestScene.Type("player.god");
            Assert.True(health.IsGodMode);
            TestScene.Type("player.god");
            Assert.False(health.IsGodMode);

            // The effect takes health from 90 to about 85 after 1 s and to 65 by 5.5 s, which is
            // 25 in all, about 5 a second.
            TestScene.Type("player.effect");
            Simulate(1f);
            Assert.InRange(State.health, 84.5f, 85.5f);
            Simulate(4.5f);
            Assert.Equal(65f, State.health, 1);

            TestScene.Type("player.kill");
            Simulate(0.1f);
            Assert.False(State.isAlive);
            // The death must be written to the session log file as a tab-separated line that
            // carries the player's name.
            Assert.Contains("PlayerDied\t" + State.name, File.ReadAllText(Session.Log.FilePath));
            Assert.Contains("Использование: player.heal <amount>", TestScene.Type("player.heal x"));
        }
        finally
        {
            // Revive runs even when an assertion fails, so later tests find the player alive.
            health.Revive();
        }
    }

    [Fact]
    public void Pocket_cheats_fill_the_pockets_shown_by_bag_show_and_the_panel_and_clear()
    {
        PlayerController player = Ready(Grass);
        var inventory = player.GetComponent<InventoryController>();
        // The pockets are cleared first, so the given stack fills exactly one slot.
        TestScene.Type("inv.clear");
        Assert.Contains($"test_item ×3 в карманах, занято 1/{inventory.SlotCount}", TestScene.Type("inv.give test_item 3"));
        // A short run lets the change reach the inventory's client-side view before it is read.
        Simulate(0.05f);
        Assert.Contains($"Карманы: 1/{inventory.SlotCount}.", TestScene.Type("bag.show"));
        Assert.Contains($"Карманы: 1/{inventory.SlotCount}", Panel());

        Assert.Contains("Использование: inv.give <itemId> <count>", TestScene.Type("inv.give test_item"));
        Assert.Contains("Использование: inv.give <itemId> <count>", TestScene.Type("inv.give test_item x"));

        Assert.Contains("карманы пусты", TestScene.Type("inv.clear"));
        Simulate(0.05f);
        // Slots is the synced view, so it is checked only after a run.
        Assert.Empty(inventory.Slots);
    }

    [Fact]
    public void Pressing_E_at_a_gem_shows_its_prompt_and_picks_it_up_through_its_OnInteract()
    {
        PlayerController player = Ready(Grass);
        PlayerState state = State;
        // The bag flag and its contents are saved here and restored in finally, because the test
        // replaces them.
        bool hadBag = state.hasGemBag;
        var bag = state.gemBag.ToList();
        try
        {
            // The player gets an empty bag, since a player with no bag is refused in
            // HutRules.CanAddToBag.
            state.hasGemBag = true;
            state.gemBag.Clear();
            NetworkGem gem = UnityEngine.Object.FindObjectsByType<NetworkGem>(FindObjectsSortMode.None).First();
            // The player is placed at the gem's x and z, so the gem is in range and in focus.
            player.Teleport(new Vector3(gem.transform.position.x, 0.05f, gem.transform.position.z));
            Simulate(0.2f);
            Assert.Contains("E — Подобрать гем: " + GemColors.Name(gem.GemColor), Screen);
            Press(Key.E);
            Simulate(0.1f);
            // A destroyed Unity object compares equal to null, so this checks that the pickup
            // destroyed the gem.
            Assert.True(gem == null);
            Assert.Equal(new[] { gem.GemColor }, state.gemBag);
        }
        finally
        {
            state.hasGemBag = hadBag;
            state.gemBag.Clear();
            state.gemBag.AddRange(bag);
        }
    }

    [Fact]
    public void The_owner_body_casts_only_its_shadow_and_the_host_sees_a_remote_player_tilt_its_head()
    {
        TestScene.Ensure();
        Simulate(0.05f);
        // Inactive renderers are included, and every part of the owner's body must cast only its
        // shadow.
        foreach (Renderer renderer in Player.GetComponentsInChildren<Renderer>(true))
            Assert.Equal(ShadowCastingMode.ShadowsOnly, renderer.shadowCastingMode);

        PlayerController remote = null;
        // A second game process is started against the scene's port and is disposed when the test
        // ends.
        using var client = new PlayProcess(TestScene.Port, slot: 2);
        try
        {
            // The test waits until the second process reports that it could not listen, then makes
            // it join as a client.
            client.WaitFor("could not listen");
            client.Send("net.forceclient localhost");
            // The loop polls up to 150 × 0.1 s = 15 s for a player that is not owned here and
            // whose session entry is connected.
            for (int i = 0; i < 150 && remote == null; i++)
            {
                TestScene.Run(0.1f);
                remote = UnityEngine.Object.FindObjectsByType<PlayerController>(FindObjectsSortMode.None)
                    .FirstOrDefault(p => !p.isOwned && Session.FindPlayer(p.netIdentity)?.isConnected == true);
            }
            Assert.NotNull(remote);
            // The client moves its mouse, and the host must see that remote player's pitch reach
            // 20 within 5 s.
            client.Send("!mouse 0 -200");
            for (int i = 0; i < 50 && remote.LookPitch < 19f; i++) TestScene.Run(0.1f);
            Assert.Equal(20f, remote.LookPitch, 2);
            TestScene.Run(0.5f);
            // The synced pitch must also show on the head bone's local rotation, within half a
            // degree.
            Transform head = remote.GetComponentsInChildren<Transform>().First(t => t.name == "Head");
            Assert.InRange(head.localRotation.eulerAngles.x, 19.5f, 20.5f);
            // A remote player's body casts normal shadows, unlike the owner's shadow-only body.
            foreach (Renderer renderer in remote.GetComponentsInChildren<Renderer>(true))
                Assert.Equal(ShadowCastingMode.On, renderer.shadowCastingMode);
        }
        finally
        {
            client.Quit();
            // The scene is left as it was: the remote player's character and state go.
            PlayerState left = remote != null ? Session.FindPlayer(remote.netIdentity) : null;
            // The loop waits up to 5 s for the session to mark the player as disconnected before
            // the entry is removed by hand.
            for (int i = 0; i < 50 && left != null && left.isConnected; i++) TestScene.Run(0.1f);
            if (left != null)
            {
                Session.State.players.Remove(left);
                Session.SyncWorld();
                TestScene.Run(0.1f);
            }
        }
    }

    [Fact]
    public void Panel_metrics_appear_as_the_player_moves_Log_appends_a_csv_row_and_the_track_records_a_lap()
    {
        PlayerController player = Ready(Grass);
        // Walking, running and a jump produce a sample for every metric that the panel checks
        // below.
        Hold(1.2f, Key.W);
        Hold(1.5f, Key.W, Key.LeftShift);
        Simulate(0.5f);
        Press(Key.Space);
        Simulate(3f);
        // Rows are counted before the Log click, and a file that does not exist yet counts as 0.
        int rows = File.Exists(MetricsLog.FilePath) ? File.ReadAllLines(MetricsLog.FilePath).Length : 0;
        string[] panel = Panel(() =>
        {
            GUI.QueueClick("Лог");
            Simulate(0.05f);
        }).Split('\n');
        foreach (string metric in new[] { "walk_speed", "run_speed", "jump_apex", "stamina_drain", "stamina_regen", "frame_rate" })
            Assert.Contains(panel, line => line.StartsWith(metric + ": ") && !line.EndsWith("—"));
        string[] lines = File.ReadAllLines(MetricsLog.FilePath);
        // The click adds one row. A new file gets one extra line as well, so 0 lines become 2 and
        // 5 lines become 6.
        Assert.Equal(Math.Max(rows, 1) + 1, lines.Length);
        Assert.Contains(",walk_speed,", lines[^1]);

        // The track start, reached at 8 × speed, so the 90 m track is covered within the 6 s hold.
        player = Ready(new Vector3(60, 0.05f, -60));
        player.SetCheatSpeedMultiplier(8f);
        string run = TestSetup.Output(() => Hold(6f, Key.W));
        player.SetCheatSpeedMultiplier(1f);
        Assert.Contains("[Metrics] Дорожка 90 м: старт.", run);
        Assert.Contains("м/с (track_walk).", run);
        MetricsTrack.Result lap = MetricsTrack.Results[0];
        Assert.False(lap.Running);
        // The average must lie between 90% of 8 × walk × 0.8 and 0.1 above it. For example, a walk
        // speed of 4 gives a window from 23.04 to 25.7.
        Assert.InRange(lap.AverageSpeed, 8 * player.Parameters.WalkSpeed * 0.8f * 0.9f, 8 * player.Parameters.WalkSpeed * 0.8f + 0.1f);
        Assert.Contains("\n1. track_walk: ", Panel());
    }

    [Fact]
    public void StartRebind_takes_the_next_key_saves_it_a_new_start_loads_it_and_ResetBindings_drops_it()
    {
        PlayerController player = Ready(Grass);
        InputRebindingManager manager = InputRebindingManager.Instance;
        InputAction jump = manager.Controls.Player.Jump;
        try
        {
            // A second manager, as a scene that holds one again brings, leaves without an error.
            string second = TestSetup.Output(() => { new GameObject("Second input manager").AddComponent<InputRebindingManager>(); Simulate(0.05f); });
            Assert.DoesNotContain("Exception", second);
            // The second manager must not replace the existing instance.
            Assert.Same(manager, InputRebindingManager.Instance);
            // Rebinding targets binding index 0 of the jump action and takes the next key pressed.
            manager.StartRebind(jump, 0);
            Press(Key.J);
            Assert.Equal("<Keyboard>/j", jump.bindings[0].effectivePath);
            // The override is saved to PlayerPrefs at once, under the key that ResetBindings later
            // removes.
            Assert.Contains("<Keyboard>/j", PlayerPrefs.GetString("InputBindingsOverrides"));
            Simulate(1.5f);
            Press(Key.J);
            Simulate(0.2f);
            Assert.False(player.IsGrounded);
            Simulate(1f);

            // The saved prefs are copied into a temporary data folder, so a fresh process loads
            // the new binding.
            string folder = Directory.CreateTempSubdirectory("game-rebind-").FullName;
            File.Copy(Path.Combine(Application.persistentDataPath, "PlayerPrefs.json"), Path.Combine(folder, "PlayerPrefs.json"));
            using (var next = new PlayProcess(7821, dataDir: folder))
            {
                next.WaitFor("[Input] Биндинги загружены из PlayerPrefs.");
                next.WaitFor("PlayerJoined");
                next.Send("!wait 1");
                next.Send("!press J");
                next.Send("!wait 0.3");
                next.Send("session.players");
                // The y coordinate is parsed with the invariant culture because the log prints a
                // dot decimal. A y above 0.3 means J lifted that player.
                Match position = Regex.Match(next.WaitFor("[Cheat] #0 "), @"позиция \(([-\d.]+), ([-\d.]+),");
                Assert.True(float.Parse(position.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture) > 0.3f);
            }

            // After a reset the jump is back on space, the prefs key is gone, and J no longer
            // leaves the ground.
            manager.ResetBindings();
            Assert.Equal("<Keyboard>/space", jump.bindings[0].effectivePath);
            Assert.False(PlayerPrefs.HasKey("InputBindingsOverrides"));
            Press(Key.J);
            Simulate(0.2f);
            Assert.True(player.IsGrounded);
        }
        finally
        {
            // Reset again here, so a failed assertion never leaves J bound for other tests.
            manager.ResetBindings();
        }
    }

    // === Rules ===

    [Fact]
    public void Running_drains_a_second_of_energy_a_second_which_comes_back_only_after_the_recovery_delay()
    {
        PlayerController player = Ready(Grass);
        PlayerParameters parameters = player.Parameters;
        // A full delay plus a full recovery time refills energy to SprintDuration, so energy
        // counts in seconds of sprint.
        Simulate(parameters.RecoveryDelay + parameters.FullRecoveryTime);
        Assert.Equal(parameters.SprintDuration, player.Energy);

        Keyboard.current.SetKeyDown(Key.W, true);
        Simulate(0.5f);
        Hold(2f, Key.LeftShift);
        Keyboard.current.SetKeyDown(Key.W, false);
        Simulate(0.1f);
        float left = player.Energy;
        // Two seconds of running must remove about 2 units, within 1.8 to 2.1.
        Assert.InRange(parameters.SprintDuration - left, 1.8f, 2.1f);

        // The player has been idle for 0.1 s plus 0.8 × delay − 0.1 s, which is still inside the
        // delay, so nothing comes back yet.
        Simulate(parameters.RecoveryDelay * 0.8f - 0.1f);
        Assert.Equal(left, player.Energy);
        // This brings the idle time to delay + 1 s, which is one second of recovery at
        // SprintDuration / FullRecoveryTime. For example, 5 and 10 give 0.5, accepted from 0.45 to
        // 0.55.
        Simulate(parameters.RecoveryDelay * 0.2f + 1f);
        float perSecond = parameters.SprintDuration / parameters.FullRecoveryTime;
        Assert.InRange(player.Energy - left, perSecond * 0.9f, perSecond * 1.1f);
    }

    [Fact]
    public void A_jump_costs_its_energy_reaches_about_the_apex_and_is_refused_below_the_cost()
    {
        PlayerController player = Ready(Grass);
        PlayerParameters parameters = player.Parameters;
        float cost = parameters.JumpEnergyCost;
        Simulate(parameters.RecoveryDelay + parameters.FullRecoveryTime);
        float ground = player.transform.position.y, top = ground;
        Press(Key.Space);
        Simulate(0.05f);
        // The cost is taken within 0.05 s of the press and compared to 3 decimals.
        Assert.Equal(parameters.SprintDuration - cost, player.Energy, 3);
        // The highest y over 60 frames (1 s) gives the apex, which must lie between 90% and 102%
        // of JumpApexHeight.
        for (int i = 0; i < 60; i++)
        {
            Simulate(1f / 60f);
            top = Mathf.Max(top, player.transform.position.y);
        }
        Assert.InRange(top - ground, parameters.JumpApexHeight * 0.9f, parameters.JumpApexHeight * 1.02f);
        Assert.True(player.IsGrounded);

        try
        {
            // The cost is raised to 100, above any energy, so the press must neither leave the
            // ground nor spend energy.
            JsonUtility.FromJsonOverwrite("{\"jumpEnergyCost\": 100}", parameters);
            float energy = player.Energy;
            Press(Key.Space);
            Simulate(0.1f);
            Assert.True(player.IsGrounded);
            Assert.True(player.Energy >= energy);
        }
        finally
        {
            // The invariant culture keeps a dot in the JSON number whatever the machine's culture.
            JsonUtility.FromJsonOverwrite(FormattableString.Invariant($"{{\"jumpEnergyCost\": {cost}}}"), parameters);
        }
    }

    [Fact]
    public void Terrain_zones_and_the_surface_underfoot_multiply_the_ground_speed()
    {
        PlayerController player = Ready(WoodenFloor);
        Assert.Equal(1f, player.TerrainSpeedMultiplier);
        Assert.Equal(1f, player.GroundSpeedMultiplier);

        player = Ready(Grass);
        // On grass the terrain multiplier is 1, and the surface alone gives 0.95.
        Assert.Equal(0.95f, player.GroundSpeedMultiplier, 3);

        player = Ready(new Vector3(40, 0.05f, 35));
        PlayerParameters parameters = player.Parameters;
        Assert.Equal(parameters.SwampSpeedMultiplier, player.TerrainSpeedMultiplier);
        // The ground multiplier is the zone multiplier times the surface factor, here 0.8 in the
        // swamp and 0.95 on the road below.
        Assert.Equal(parameters.SwampSpeedMultiplier * 0.8f, player.GroundSpeedMultiplier, 3);

        player = Ready(new Vector3(-1, 0.05f, -40));
        Assert.Equal(parameters.RoadSpeedMultiplier, player.TerrainSpeedMultiplier);
        Assert.Equal(parameters.RoadSpeedMultiplier * 0.95f, player.GroundSpeedMultiplier, 3);
        player = Ready(Grass);
        // Leaving a zone resets the terrain multiplier to 1.
        Assert.Equal(1f, player.TerrainSpeedMultiplier);
    }

    [Fact]
    public void Damage_is_stopped_by_god_mode_and_a_hut_safe_zone_kills_at_zero_and_healing_stops_at_the_maximum()
    {
        PlayerController player = Ready(Grass);
        var health = player.GetComponent<HealthController>();
        try
        {
            health.ApplyDamage(30f);
            Assert.Equal(health.MaxHealth - 30f, State.health);
            // Healing is capped at MaxHealth, so 500 only refills the 30 lost.
            health.CmdHeal(500f);
            Assert.Equal(health.MaxHealth, State.health);

            health.CmdSetGodMode(true);
            health.ApplyDamage(30f);
            Assert.Equal(health.MaxHealth, State.health);
            health.CmdSetGodMode(false);

            // Ready moves the same player into a hut's safe zone, where damage has no effect.
            Ready(new Vector3(0, 0.05f, 17));
            Assert.True(SafeZones.IsInSafeZone(player.transform.position));
            health.ApplyDamage(30f);
            Assert.Equal(health.MaxHealth, State.health);

            Ready(Grass);
            // Overkill is clamped to 0 and kills the player. Healing a dead player does nothing,
            // and only Revive restores full health.
            health.ApplyDamage(health.MaxHealth + 1f);
            Assert.Equal(0f, State.health);
            Assert.False(State.isAlive);
            health.CmdHeal(10f);
            Assert.Equal(0f, State.health);
            health.Revive();
            Assert.Equal(health.MaxHealth, State.health);
            Assert.True(State.isAlive);
        }
        finally
        {
            health.CmdSetGodMode(false);
            health.Revive();
        }
    }

    [Fact]
    public void Pockets_stack_the_same_item_even_when_full_and_refuse_new_items_and_counts_below_one()
    {
        var inventory = Ready(Grass).GetComponent<InventoryController>();
        inventory.CmdClear();
        // The same item stacks into one slot: 2 + 3 = 5.
        inventory.CmdGiveItem("rope", 2);
        inventory.CmdGiveItem("rope", 3);
        Assert.Single(State.pockets);
        Assert.Equal(5, State.pockets[0].count);
        // The remaining slots are filled with distinct items, so every slot is taken.
        for (int i = 1; i < inventory.SlotCount; i++) inventory.CmdGiveItem("item_" + i, 1);
        // A full pocket still stacks the same item, taking rope from 5 to 6.
        inventory.CmdGiveItem("rope", 1);
        Assert.Equal(6, State.pockets[0].count);
        // A new item is refused when full, and counts of 0 and −2 change nothing.
        inventory.CmdGiveItem("torch", 1);
        inventory.CmdGiveItem("rope", 0);
        inventory.CmdGiveItem("rope", -2);
        Assert.Equal(inventory.SlotCount, State.pockets.Count);
        Assert.Equal(6, State.pockets[0].count);
        Assert.DoesNotContain(State.pockets, slot => slot.itemId == "torch");
        Simulate(0.05f);
        // After a run, the client-side Slots view matches the server's full pockets.
        Assert.Equal(inventory.SlotCount, inventory.Slots.Count);
        inventory.CmdClear();
    }

    [Fact]
    public void Interaction_reaches_only_the_pickup_range_unless_forceall_and_the_server_checks_the_distance()
    {
        PlayerController player = Ready(Grass);
        PlayerState state = State;
        bool hadBag = state.hasGemBag;
        var bag = state.gemBag.ToList();
        try
        {
            state.hasGemBag = true;
            state.gemBag.Clear();
            // A gem ahead, 3 m away, from a spot outside its location's ring with no other gem within 4 m.
            NetworkGem gem = null;
            Vector3 spot = default;
            NetworkGem[] gems = UnityEngine.Object.FindObjectsByType<NetworkGem>(FindObjectsSortMode.None);
            foreach (NetworkGem candidate in gems)
            {
                Vector3 center = GemLocation.CollectAll().First(l => l.LocationColor == candidate.GemColor).transform.position;
                Vector3 outward = candidate.transform.position - center;
                outward.y = 0;
                spot = candidate.transform.position + outward.normalized * 3f;
                // An outward direction that points mostly against +z puts the spot on the gem's −z
                // side, so a player facing +z has the gem ahead at 3 m.
                if (Vector3.Dot(outward.normalized, Vector3.forward) > -0.7f
                    || gems.Any(other => other != candidate && Vector3.Distance(other.transform.position, spot) < 4f)) continue;
                gem = candidate;
                break;
            }
            Assert.NotNull(gem);
            player.Teleport(new Vector3(spot.x, 0.05f, spot.z));
            Simulate(0.2f);
            // At 3 m there is no prompt, and E leaves the gem in place.
            Assert.DoesNotContain("Подобрать гем", Screen);
            Press(Key.E);
            Simulate(0.1f);
            Assert.True(gem != null);

            // The server refuses a request from farther than the range, as from a client whose focus is stale.
            MethodInfo interact = typeof(PlayerController).GetMethod("CmdInteract", BindingFlags.Instance | BindingFlags.NonPublic);
            string refused = TestSetup.Output(() => interact.Invoke(player, new object[] { gem.netIdentity }));
            Assert.Contains("дальше дистанции подбора", refused);
            Simulate(0.1f);
            Assert.True(gem != null);

            // The cheat lifts the range limit, so the same gem now shows its prompt and can be
            // picked up.
            TestScene.Type("interact.forceall");
            Simulate(0.1f);
            Assert.Contains("E — Подобрать гем", Screen);
            Press(Key.E);
            Simulate(0.1f);
            Assert.True(gem == null);
            Assert.Single(state.gemBag);
        }
        finally
        {
            // ForceAll is a static flag, so it is cleared here or it would carry over into other
            // tests.
            InteractionCheatState.ForceAll = false;
            state.hasGemBag = hadBag;
            state.gemBag.Clear();
            state.gemBag.AddRange(bag);
        }
    }
}
