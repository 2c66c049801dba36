/*
 * Drives hut and gem gameplay on the shared test scene. Each step teleports the host's player,
 * runs the scene for a fraction of a second, then reads the printed log, the on-screen text and
 * the session's GameState. Free clears every hut, player bag and slot at the start and end of each
 * scene test, because the scene and its state carry over from test to test. Walk and Cheat wrap
 * their step in TestSetup.Output, so each returns only what that step printed. One test runs
 * separate processes on loopback instead, and the rule tests at the end build their own GameState
 * without the scene.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

// Issue 6's jobs: gems and huts through MatchGameplay on the start's scene (claim, pickup, slots, deposit, doors and
// smoke, cheats, the F3 gem section), a remote client's player with two starts on loopback (port 7831); then the
// rules of entries, deposits, safe zones and the debug descriptions.
public class GemTests
{
    static GameSession Session => TestScene.Manager.Session;
    static GameState State => Session.State;
    /// <summary>
    /// Resolves the host's own PlayerState from the local client's player identity, so it is
    /// meaningful only in the in-process scene tests.
    /// </summary>
    static PlayerState Me => Session.FindPlayer(NetworkClient.localPlayer);
    static GemBagController Bag => GemBagController.Local;
    /// <summary>
    /// Joins every string GUI currently holds, one per line, so assertions can search the screen as
    /// a single text.
    /// </summary>
    static string Screen => string.Join("\n", GUI.ScreenText);

    /// <summary>No hut has an owner or a score, no player a hut or gems, and the host's player stands at its landing point.</summary>
    static void Free()
    {
        TestScene.Ensure();
        // Owners and scores are cleared on the state directly, bypassing gameplay, so no claim
        // event is logged.
        foreach (HutState hut in State.huts)
        {
            hut.ownerId = EntityId.None;
            hut.depositedUnits = 0;
        }
        foreach (PlayerState player in State.players)
        {
            player.hutId = EntityId.None;
            player.hasGemBag = false;
            // The colour goes with the hut, so it is reset together with hutId.
            player.color = GameColor.None;
            player.gemBag.Clear();
        }
        // Refills every slot so that GemObject can find a gem of each colour.
        GemRules.FillAll(State, Session.Layout);
        // The state was edited directly, so SyncWorld is called before the scene runs again.
        Session.SyncWorld();
        // The point (0, 5) lies outside every hut and deposit area, so the next Walk starts
        // outside and counts as a fresh entry.
        Walk(0, 5);
    }

    /// <summary>Puts the host's player there and runs the scene (the server tracks positions every tick); returns what was printed.</summary>
    static string Walk(float x, float z, float seconds = 0.3f) => TestSetup.Output(() =>
    {
        // The invariant culture keeps decimals such as 23.5 written with a dot, whatever the
        // machine's locale.
        CheatConsole.Instance.Execute(FormattableString.Invariant($"player.teleport {x} 0 {z}"));
        // Running for 0.3 s by default gives the server ticks in which to notice the new position.
        TestScene.Run(seconds);
    });

    /// <summary>Types a cheat and runs the scene a little, so the host's commands and target calls come back.</summary>
    static string Cheat(string line) => TestSetup.Output(() =>
    {
        CheatConsole.Instance.Execute(line);
        TestScene.Run(0.1f);
    });

    /// <summary>
    /// Regex.Escape makes dots and brackets in the part match literally. Matches do not overlap.
    /// </summary>
    static int Count(string text, string part) => Regex.Matches(text, Regex.Escape(part)).Count;

    /// <summary>
    /// First throws if no child has that name, so a renamed scene object fails the test at once.
    /// </summary>
    static Transform Child(Transform parent, string name) => parent.Cast<Transform>().First(child => child.name == name);

    /// <summary>The door leaf's turn from shut, degrees.</summary>
    static float DoorAngle(int hut) => Mathf.DeltaAngle(0f, Child(Child(Hut.FindByIndex(hut).transform, "Door"), "Leaf").rotation.eulerAngles.y);

    static bool Smoke(int hut) => Child(Hut.FindByIndex(hut).transform, "Smoke").GetComponent<ParticleSystem>().emission.enabled;

    /// <summary>
    /// Takes the first gem of that colour found; First throws if none is spawned.
    /// </summary>
    static NetworkGem GemObject(GameColor color) =>
        UnityEngine.Object.FindObjectsByType<NetworkGem>(FindObjectsSortMode.None).First(gem => gem.GemColor == color);

    /// <summary>
    /// A scene gem is matched to its state by position within 0.1 m (0.01 squared). The result is
    /// null once the state entry is gone.
    /// </summary>
    static GemState GemOf(NetworkGem gem) => State.gems.Find(g => (g.position - gem.transform.position).sqrMagnitude < 0.01f);

    /// <summary>
    /// The list fills only with reasons raised after this call, so subscribe before the step being
    /// checked.
    /// </summary>
    static List<string> Snapshots()
    {
        var reasons = new List<string>();
        Session.SnapshotRequested += reasons.Add;
        return reasons;
    }

    [Fact]
    public void Walking_into_a_free_hut_claims_it_and_other_huts_stay_shut_with_the_reason()
    {
        Free();
        List<string> snapshots = Snapshots();
        // The point (0, 25) is inside hut 0's entry area.
        string claim = Walk(0, 25);
        Assert.Equal(Me.id, State.FindHutByPlace(0).ownerId);
        Assert.Contains("HutClaimed: " + Me.name, claim);
        Assert.Contains("хижина #0 (красный): вошёл в свободную хижину; выдана сумка на 5", claim);
        Assert.Contains("хижина занята", snapshots);
        Assert.Contains("Хижина ваша: красный. Выдана сумка для гемов", Screen);
        Assert.True(Bag.HasBag);
        Assert.Equal(5, Bag.Capacity);
        Assert.True(Hut.FindByIndex(0).IsOccupied);

        // Hut 1 lies toward +x. At (20, 0) the owner of hut 0 sees the refusal, and its door stays
        // shut; 0.6 s gives the door time to move.
        Walk(20, 0, 0.6f);
        Assert.Contains("У вас уже есть своя хижина", Screen);
        Assert.Equal(0f, DoorAngle(1), 1);
        // At (25, 0), inside hut 1, the host logs the entry without a right to enter, and no claim
        // follows.
        Assert.Contains("без права входа (AlreadyHasHut)", Walk(25, 0));
        Assert.False(State.FindHutByPlace(1).ownerId.IsValid);

        // Id 999 matches no player, so hut 2 becomes someone else's hut. The short run carries the
        // change into the scene before the walk.
        State.FindHutByPlace(2).ownerId = new EntityId(999);
        TestScene.Run(0.1f);
        Walk(0, -20, 0.6f);
        Assert.Contains("Чужая хижина — двери не пускают", Screen);
        Free();
    }

    [Fact]
    public void Interact_puts_a_gem_in_the_bag_and_takes_it_out_of_the_world_or_says_why_not()
    {
        Free();
        NetworkIdentity me = NetworkClient.localPlayer;
        NetworkGem red = GemObject(GameColor.Red);
        // Without a hut there is no bag, so the pickup is refused and the gem stays in the state.
        red.OnInteract(me);
        TestScene.Run(0.1f);
        Assert.Contains("Нужна сумка: займите хижину", Screen);
        Assert.NotNull(GemOf(red));

        Cheat("hut.claim 0");
        Walk(red.transform.position.x, red.transform.position.z);
        List<string> snapshots = Snapshots();
        int sent = SoundSystem.Instance.Server.Sent;
        // The state is captured before the pickup, because GemOf finds it by the object's position
        // and the object is destroyed by the pickup.
        GemState state = GemOf(red);
        red.OnInteract(me);
        TestScene.Run(0.2f);
        // Unity's == is true for a destroyed object, so this checks that the gem object was
        // destroyed.
        Assert.True(red == null);
        Assert.Null(State.FindGem(state.id));
        Assert.Equal(new[] { GameColor.Red }, Bag.Bag);
        Assert.Contains("Гемы 1/5", Screen);
        // Exactly one sound event is sent for the pickup.
        Assert.Equal(sent + 1, SoundSystem.Instance.Server.Sent);
        Assert.Contains("подбор гема", snapshots);

        // The bag already holds 1 gem, so asking for 10 of colour 2 adds 4 and fills it to 5/5.
        Cheat("bag.give 2 10");
        NetworkGem blue = GemObject(GameColor.Blue);
        blue.OnInteract(me);
        TestScene.Run(0.1f);
        Assert.Contains("Сумка полна (5/5)", Screen);
        // The refused blue gem stays in the world state.
        Assert.NotNull(GemOf(blue));
        Free();
    }

    [Fact]
    public void An_emptied_slot_comes_back_after_its_recovery_and_spawnall_fills_it_at_once()
    {
        Free();
        Cheat("hut.claim 0");
        GemState gem = GemOf(GemObject(GameColor.Yellow));
        SpawnZoneState slot = State.FindSlot(gem.slotId);
        // Calling TryPickupGem directly skips interaction. Emptying the slot starts its timer at
        // SlotRecoveryTime.
        Assert.True(Session.Gameplay.TryPickupGem(NetworkClient.localPlayer, gem.id));
        Assert.Equal(Session.Gameplay.Parameters.SlotRecoveryTime, slot.respawnTimer);
        Assert.Contains($"слот {slot.slotIndex}: пусто, восстановление через", Cheat("gem.list"));

        // At the limit of empty rolls in a row, the next recovery must give a gem.
        slot.consecutiveEmptyRolls = Session.Gameplay.Parameters.MaxEmptyRecoveriesInRow;
        // The timer is set to 0.05 s so it runs out inside the following 0.2 s run.
        slot.respawnTimer = 0.05f;
        Assert.Contains("слоты восстановлены, новых гемов: 1", TestSetup.Output(() => TestScene.Run(0.2f)));
        Assert.True(slot.gemId.IsValid);
        // A recovery that yields a gem resets the streak of empty rolls.
        Assert.Equal(0, slot.consecutiveEmptyRolls);
        Assert.Contains(UnityEngine.Object.FindObjectsByType<NetworkGem>(FindObjectsSortMode.None),
            g => GemOf(g)?.id == slot.gemId);

        // Emptying the slot again leaves exactly one empty slot. gem.spawnall fills it without
        // waiting for the timer, hence the count of 1.
        Session.Gameplay.TryPickupGem(NetworkClient.localPlayer, slot.gemId);
        Assert.Contains("[Cheat] Заполнено слотов: 1.", Cheat("gem.spawnall"));
        Assert.Contains($"слот {slot.slotIndex}: гем {slot.gemId}", Cheat("gem.list"));
        Free();
    }

    [Fact]
    public void The_owner_entering_the_deposit_area_scores_the_huts_colour_and_destroys_the_rest()
    {
        Free();
        Cheat("hut.claim 0");
        // Colours are accepted by name or by number. Here that means 2 red gems, and then 1 gem of
        // colour 2, which is dark blue.
        Cheat("bag.give красный 2");
        Cheat("bag.give 2 1");
        List<string> snapshots = Snapshots();
        // The point (0, 27) is hut 0's deposit area. The 2 red gems match the red hut and score,
        // and the blue one is destroyed.
        string deposit = Walk(0, 27);
        Assert.Contains("GemsDeposited: " + Me.name, deposit);
        Assert.Contains("хижина #0: в счёт 2, уничтожено чужих 1, счёт 2", deposit);
        Assert.Contains("сдача гемов", snapshots);
        Assert.Equal(2, State.FindHutByPlace(0).depositedUnits);
        Assert.Empty(Me.gemBag);
        Assert.Contains("Сдано: 2, чужих уничтожено: 1", Screen);
        Assert.Contains("Счёт: 2", Screen);

        // Stepping out and back in with an empty bag logs no deposit.
        Walk(0, 15);
        Assert.DoesNotContain("GemsDeposited", Walk(0, 27));
        Free();
    }

    [Fact]
    public void Doors_open_only_near_a_player_let_in_and_smoke_follows_the_owner_inside()
    {
        Free();
        Cheat("hut.claim 0");
        // At (0, 18) the owner is near hut 0, so its door swings to -100. Hut 1's door stays shut
        // because no one is near it.
        Walk(0, 18, 0.6f);
        Assert.Equal(-100f, DoorAngle(0), 1);
        Assert.Equal(0f, DoorAngle(1), 1);
        Assert.False(Smoke(0));

        // Inside the hut the door closes again, and the owner's presence turns the smoke on.
        Walk(0, 26, 0.6f);
        Assert.Equal(0f, DoorAngle(0), 1);
        Assert.True(Hut.FindByIndex(0).OwnerInside);
        Assert.True(Smoke(0));

        // Leaving the hut turns the smoke off.
        Walk(0, 10);
        Assert.False(Smoke(0));
        Free();
    }

    [Fact]
    public void Gem_cheats_on_the_host_give_up_to_capacity_claim_list_and_print_usage_on_bad_input()
    {
        Free();
        Assert.Contains("Сумка: нет — займите хижину", Cheat("bag.show"));
        Assert.Contains("нет сумки — сначала займите хижину (hut.claim N)", Cheat("bag.give красный 1"));
        // Place 2 is the yellow hut: colours follow the place index.
        Assert.Contains($"[Cheat] {Me.name} занял хижину #2 (жёлтый)", Cheat("hut.claim 2"));
        Assert.Contains("в сумку добавлено 3 × красный, в сумке 3/5", Cheat("bag.give красный 3"));
        // The bag holds 3 gems, so of the 10 requested only 2 fit.
        Assert.Contains("в сумку добавлено 2 × тёмно-синий, в сумке 5/5 (сумка полна)", Cheat("bag.give 2 10"));
        Assert.Contains("Сумка: красный ×3, тёмно-синий ×2 (5/5)", Cheat("bag.show"));
        Assert.Contains($"у {Me.name} уже есть хижина", Cheat("hut.claim 1"));
        Assert.Contains($"#2 жёлтый: занята: {Me.name}, счёт 0", Cheat("hut.list"));
        Assert.Contains("Гемы (хост, время партии", Cheat("gem.list"));

        // A colour outside the four names and outside 1..4 prints the usage line.
        Assert.Contains("Использование: bag.give <красный|синий|жёлтый|пурпурный|1..4> <количество>", Cheat("bag.give зелёный 2"));
        Assert.Contains("Количество — целое число больше нуля.", Cheat("bag.give 1 0"));
        Assert.Contains("Использование: hut.claim <номер>", Cheat("hut.claim x"));
        Free();
    }

    [Fact]
    public void F3_panel_shows_colour_hut_score_bag_pockets_the_nearest_hut_and_the_safe_zone()
    {
        Free();
        Cheat("hut.claim 0");
        Cheat("bag.give 1 2");
        Walk(0, 15);
        // F3 is pressed and released twice, each state held for 0.05 s so a frame sees it. The
        // first press shows the panel, which is then captured; the second hides it again for later
        // tests.
        Keyboard.current.SetKeyDown(Key.F3, true);
        TestScene.Run(0.05f);
        Keyboard.current.SetKeyDown(Key.F3, false);
        TestScene.Run(0.05f);
        string panel = Screen;
        Keyboard.current.SetKeyDown(Key.F3, true);
        TestScene.Run(0.05f);
        Keyboard.current.SetKeyDown(Key.F3, false);

        Assert.Contains("Мой цвет (отладка): красный, хижина #0, счёт 0", panel);
        Assert.Contains("Сумка: красный ×2 (2/5)", panel);
        Assert.Contains("Карманы: ", panel);
        // Standing at (0, 15), hut 0 at z 25 is 10.0 m away, which is inside the 12 m safe zone
        // asserted next.
        Assert.Contains("Ближайшая хижина: #0 красный, 10.0 м, занята", panel);
        Assert.Contains("Безопасная зона (12 м): да", panel);
        Free();
    }

    [Fact]
    public void A_remote_clients_player_claims_by_walking_in_and_its_gem_cheats_run_on_the_host()
    {
        // Each PlayProcess is a separate game instance. The host waits for its match to start
        // before anything connects.
        using var host = new PlayProcess(7831);
        host.WaitFor("[Match] MatchStarted");
        // Slot 2 gives the client its own identity. Its own host fails on the taken port, which
        // leaves it free to join.
        using var client = new PlayProcess(7831, 2);
        client.WaitFor("Server could not listen");
        client.Send("net.forceclient localhost");
        // The client's player arrives after the host records the join: bag.show answers once it is there.
        for (int i = 0; i < 40 && !client.Output.Contains("[Cheat] Цвет: нет"); i++)
        {
            client.Send("bag.show");
            Thread.Sleep(250);
        }

        // The client moves by input rather than by teleport: from x 16 it holds W for 3 s toward
        // hut 1. The host must see that movement as an entry, and the screen dump then shows the
        // claim message.
        foreach (string line in new[] { "player.teleport 16 0 0", "!mouse 900 0", "!wait 0.3", "!hold W 3", "!wait 3.1", "!screen" })
            client.Send(line);
        host.WaitFor("HutClaimed: Player 2");
        client.WaitFor("Хижина ваша: тёмно-синий. Выдана сумка для гемов");

        client.Send("bag.give красный 3");
        client.WaitFor("[Cheat] в сумку добавлено 3 × красный, в сумке 3/5");
        client.Send("bag.give 2 10");
        client.WaitFor("[Cheat] в сумку добавлено 2 × тёмно-синий, в сумке 5/5 (сумка полна)");
        client.Send("hut.claim 2");
        client.WaitFor("[Cheat] у Player 2 уже есть хижина");
        client.Send("gem.spawnall");
        // gem.spawnall is refused on a client, while the bag and hut cheats above are carried out
        // by the host.
        client.WaitFor("gem.spawnall работает только на хосте.");
        client.Send("hut.list");
        client.WaitFor("#1 тёмно-синий: занята: Player 2, счёт 0");
        // 5 is outside 1..4, so the usage line is printed.
        client.Send("bag.give 5 1");
        client.WaitFor("Использование: bag.give");
    }

    // ------------------------- rules -------------------------

    [Fact]
    public void Standing_in_a_hut_or_its_deposit_area_counts_one_entry_until_the_player_steps_out()
    {
        Free();
        // Two positions inside hut 0 during one stay produce only one claim.
        string log = Walk(0, 23) + Walk(0, 23.5f);
        Cheat("bag.give 1 1");
        log += Walk(0, 27);
        Cheat("bag.give 1 1");
        // The deposit at 27 empties the bag. The move to 27.5 stays in the same entry, so the next
        // gem given remains in the bag.
        log += Walk(0, 27.5f);
        Assert.Single(Me.gemBag);
        // Moving to 23 leaves the deposit area, so coming back to 27 is a new entry and deposits
        // again. That makes two deposits and a score of 2.
        log += Walk(0, 23) + Walk(0, 27);

        Assert.Equal(1, Count(log, "HutClaimed"));
        Assert.Equal(2, Count(log, "GemsDeposited"));
        Assert.Equal(2, State.FindHutByPlace(0).depositedUnits);
        Free();
    }

    [Fact]
    public void Only_the_owner_deposits_in_a_huts_area()
    {
        Free();
        Cheat("hut.claim 0");
        Cheat("bag.give 2 2");
        // Hut 1 is given to a player id that does not exist. Its deposit area at (27, 0) then logs
        // Foreign and keeps both gems.
        State.FindHutByPlace(1).ownerId = new EntityId(999);
        string log = Walk(27, 0);
        Assert.Contains("без права входа (Foreign)", log);
        Assert.DoesNotContain("GemsDeposited", log);
        Assert.Equal(2, Me.gemBag.Count);
        Assert.Equal(0, State.FindHutByPlace(1).depositedUnits);
        Free();
    }

    [Fact]
    public void Safe_zone_is_the_nearest_hut_in_the_radius_and_owner_only_protects_just_the_owner()
    {
        TestScene.Ensure();
        MatchGemParameters parameters = TestScene.Manager.GemParameters;
        // These parameters are shared by the scene, so they are saved as JSON and restored in
        // finally even if an assert fails.
        string saved = JsonUtility.ToJson(parameters);
        try
        {
            // With a 30 m radius and protection 1, only the owner of the zone's hut is protected.
            // Protection 0, below, protects anyone inside a zone.
            JsonUtility.FromJsonOverwrite("{\"safeZoneRadius\":30,\"safeZoneProtection\":1}", parameters);
            Assert.Equal(0, SafeZones.FindZone(new Vector3(5, 0, 15)).Index);
            // Both huts are within 30 m of this point, and the nearer one, hut 1, is the zone
            // returned.
            Assert.Equal(1, SafeZones.FindZone(new Vector3(15, 0, 10)).Index);
            // This point is beyond 30 m of every hut, so there is no zone.
            Assert.Null(SafeZones.FindZone(new Vector3(60, 0, 60)));

            var state = new GameState();
            var hut = new HutState { id = new EntityId(500), placeIndex = 0 };
            state.huts.Add(hut);
            var owner = new PlayerState { id = new EntityId(501), hutId = hut.id };
            var stranger = new PlayerState { id = new EntityId(502) };
            Assert.True(SafeZones.IsInvulnerable(state, owner, new Vector3(0, 0, 10)));
            // The zone found at this point, if any, is not place 0, so even the owner of place 0
            // is not protected.
            Assert.False(SafeZones.IsInvulnerable(state, owner, new Vector3(20, 0, -5)));
            Assert.False(SafeZones.IsInvulnerable(state, stranger, new Vector3(0, 0, 10)));
            // A null player is never invulnerable.
            Assert.False(SafeZones.IsInvulnerable(state, null, new Vector3(0, 0, 10)));

            JsonUtility.FromJsonOverwrite("{\"safeZoneProtection\":0}", parameters);
            Assert.True(SafeZones.IsInvulnerable(state, stranger, new Vector3(0, 0, 10)));
            Assert.False(SafeZones.IsInvulnerable(state, stranger, new Vector3(60, 0, 60)));
        }
        finally
        {
            JsonUtility.FromJsonOverwrite(saved, parameters);
        }
    }

    [Fact]
    public void Descriptions_name_each_hut_and_slot_and_leave_out_colours_without_any()
    {
        var state = new GameState();
        Assert.Equal("слотов и гемов нет (в сцене нет GemLocation?)", MatchGameplay.DescribeGems(state));

        var owner = new PlayerState { id = new EntityId(1), name = "Аня" };
        state.players.Add(owner);
        state.huts.Add(new HutState { id = new EntityId(2), color = GameColor.Red, ownerId = owner.id, depositedUnits = 3, placeIndex = 0 });
        state.huts.Add(new HutState { id = new EntityId(3), color = GameColor.Blue, isSleeping = true, placeIndex = 1 });
        state.huts.Add(new HutState { id = new EntityId(4), color = GameColor.Yellow, placeIndex = 2 });
        // A hut with no owner reads "свободна", and a sleeping one reads "спит"; both still show
        // their score.
        Assert.Equal("#0 красный: занята: Аня, счёт 3\n#1 тёмно-синий: спит, счёт 0\n#2 жёлтый: свободна, счёт 0\n",
            MatchGameplay.DescribeHuts(state));

        state.gems.Add(new GemState { id = new EntityId(10), color = GameColor.Red, pointIndex = 4 });
        state.spawnZones.Add(new SpawnZoneState { color = GameColor.Red, slotIndex = 0, isActive = true, gemId = new EntityId(10) });
        // A negative timer is printed as 0.0 s.
        state.spawnZones.Add(new SpawnZoneState { color = GameColor.Red, slotIndex = 1, isActive = true, respawnTimer = -1f, consecutiveEmptyRolls = 2 });
        state.spawnZones.Add(new SpawnZoneState { color = GameColor.Red, slotIndex = 2, isActive = false });
        // Gem 11 is not in state.gems, so its point prints as -1. Blue and yellow have no slots
        // and get no line.
        state.spawnZones.Add(new SpawnZoneState { color = GameColor.Purple, slotIndex = 0, isActive = true, gemId = new EntityId(11) });
        Assert.Equal("Локация красный: слотов 3, гемов в мире 1\n"
                     + "  слот 0: гем #10 в точке 4\n"
                     + "  слот 1: пусто, восстановление через 0.0 с, пустых подряд 2\n"
                     + "  слот 2: спит\n"
                     + "Локация пурпурный: слотов 1, гемов в мире 0\n"
                     + "  слот 0: гем #11 в точке -1\n",
            MatchGameplay.DescribeGems(state));
    }
}
