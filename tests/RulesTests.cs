/*
 * Tests rule classes on hand-built state objects with no scene or network: gem slots and respawn
 * rolls, hut access, deposits and bag limits, the seeded random, and colour parsing. The helpers
 * build a one-colour layout with a fixed seed, so the points that get picked repeat from run to
 * run.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

// Rules of first-commit files that need no network: gems, huts, the match random and colour parsing.
public class GemRulesTests
{
    /// <summary>
    /// The fields are overwritten on a fresh ScriptableObject through JSON, so the keys must match
    /// the serialized field names. Recovery defaults to 10 s.
    /// </summary>
    static MatchGemParameters Parameters(float emptyChance, int maxEmptyInRow, float recovery = 10f)
    {
        var parameters = ScriptableObject.CreateInstance<MatchGemParameters>();
        JsonUtility.FromJsonOverwrite(
            $"{{\"emptyRecoveryChance\":{emptyChance},\"maxEmptyRecoveriesInRow\":{maxEmptyInRow},\"slotRecoveryTime\":{recovery}}}",
            parameters);
        return parameters;
    }

    static (GameState, MatchLayoutData) RedMatch(int points, int slots)
    {
        var layout = new MatchLayoutData();
        var red = new GemLocationData { color = GameColor.Red };
        // The red location gets points along x at 0, 1, 2 and so on, and the match random is
        // seeded with 7.
        for (int i = 0; i < points; i++) red.points.Add(new Vector3(i, 0, 0));
        layout.gemLocations.Add(red);
        var state = new GameState();
        state.match.random = new DeterministicRandom(7);
        GemRules.CreateSlots(state, layout, slots);
        return (state, layout);
    }

    [Fact]
    public void Slots_stay_empty_until_their_colour_is_activated_then_take_only_free_points()
    {
        var (state, layout) = RedMatch(points: 3, slots: 4);
        Assert.Equal(4, state.spawnZones.Count);
        // Slots stay empty until a colour is activated, so filling before that adds nothing.
        Assert.Equal(0, GemRules.FillAll(state, layout));

        Assert.Equal(0, GemRules.ActivateColor(state, GameColor.Blue, layout));
        // Blue has no location and adds nothing. Four red slots on three points get three gems,
        // each on a distinct point, and one slot stays empty.
        Assert.Equal(3, GemRules.ActivateColor(state, GameColor.Red, layout));
        var used = new HashSet<int>();
        foreach (GemState gem in state.gems) Assert.True(used.Add(gem.pointIndex));
        Assert.Equal(0, GemRules.FillAll(state, layout));
    }

    [Fact]
    public void Removed_gem_comes_back_after_recovery_with_at_most_the_limit_of_empty_rolls_in_a_row()
    {
        var (state, layout) = RedMatch(points: 2, slots: 1);
        GemRules.ActivateColor(state, GameColor.Red, layout);
        MatchGemParameters parameters = Parameters(emptyChance: 1f, maxEmptyInRow: 2);
        SpawnZoneState slot = state.spawnZones[0];

        // Removing a gem clears the slot's id and starts the 10 s recovery timer.
        GemRules.RemoveGem(state, state.gems[0], parameters);
        Assert.False(slot.gemId.IsValid);
        Assert.Equal(10f, slot.respawnTimer);

        Assert.False(GemRules.Tick(state, 5f, layout, parameters).Changed);
        // With an empty chance of 1, the timer runs 10 → 5 → 0 and rolls empty once. Another 10 s
        // gives a second empty roll, and at the limit of 2 the third roll must spawn and reset the
        // counter.
        Assert.Equal(1, GemRules.Tick(state, 5f, layout, parameters).emptyRolls);
        Assert.Equal(1, GemRules.Tick(state, 10f, layout, parameters).emptyRolls);
        Assert.Equal(2, slot.consecutiveEmptyRolls);
        GemTickResult third = GemRules.Tick(state, 10f, layout, parameters);
        Assert.Equal(1, third.spawned);
        Assert.Equal(0, slot.consecutiveEmptyRolls);
        Assert.Single(state.gems);
    }

    [Fact]
    public void Removing_a_stale_gem_keeps_the_slots_newer_gem()
    {
        var (state, layout) = RedMatch(points: 2, slots: 1);
        GemRules.ActivateColor(state, GameColor.Red, layout);
        GemState old = state.gems[0];
        // An empty chance of 0 lets FillAll put a new gem into the freed slot.
        MatchGemParameters parameters = Parameters(0f, 0);
        GemRules.RemoveGem(state, old, parameters);
        GemRules.FillAll(state, layout);
        EntityId newer = state.spawnZones[0].gemId;

        // Removing the old gem again must not clear the slot, which now holds the newer gem.
        GemRules.RemoveGem(state, old, parameters);
        Assert.Equal(newer, state.spawnZones[0].gemId);
    }
}

public class HutRulesTests
{
    static PlayerState Player(ulong id) => new PlayerState { id = new EntityId(id) };
    static HutState Hut(ulong id, GameColor color) => new HutState { id = new EntityId(id), color = color };

    [Fact]
    public void Access_follows_owner_sleep_and_the_players_own_hut()
    {
        PlayerState owner = Player(1), other = Player(2);
        HutState free = Hut(10, GameColor.Red), sleeping = Hut(11, GameColor.Blue);
        sleeping.isSleeping = true;

        // An unowned hut that is awake is open. A sleeping hut cannot be claimed, while claiming
        // an awake one sets the player's colour and gives a bag.
        Assert.Equal(HutAccess.Allowed, HutRules.CheckAccess(owner, free));
        Assert.Equal(HutAccess.Sleeping, HutRules.CheckAccess(owner, sleeping));
        Assert.False(HutRules.TryClaim(owner, sleeping));
        Assert.True(HutRules.TryClaim(owner, free));
        Assert.Equal(GameColor.Red, owner.color);
        Assert.True(owner.hasGemBag);

        Assert.Equal(HutAccess.Allowed, HutRules.CheckAccess(owner, free));
        Assert.Equal(HutAccess.Foreign, HutRules.CheckAccess(other, free));
        // A player who owns a hut is refused a second one.
        Assert.Equal(HutAccess.AlreadyHasHut, HutRules.CheckAccess(owner, Hut(12, GameColor.Yellow)));
        Assert.False(HutRules.TryClaim(owner, Hut(12, GameColor.Yellow)));
        sleeping.ownerId = owner.id;
        // The owner of a sleeping hut keeps access despite the sleep.
        Assert.Equal(HutAccess.Allowed, HutRules.CheckAccess(owner, sleeping));
    }

    [Fact]
    public void Deposit_scores_the_huts_colour_destroys_the_rest_and_only_for_the_owner()
    {
        PlayerState owner = Player(1), other = Player(2);
        HutState hut = Hut(10, GameColor.Red);
        HutRules.TryClaim(owner, hut);
        owner.gemBag.AddRange(new[] { GameColor.Red, GameColor.Blue, GameColor.Red });
        other.gemBag.Add(GameColor.Red);

        // Only the owner can deposit. Red gems in a red hut score, the blue one is destroyed, the
        // bag empties, and a second deposit finds nothing.
        Assert.True(HutRules.Deposit(other, hut).IsEmpty);
        DepositResult result = HutRules.Deposit(owner, hut);
        Assert.Equal(2, result.scored);
        Assert.Equal(1, result.destroyed);
        Assert.Empty(owner.gemBag);
        Assert.Equal(2, hut.depositedUnits);
        Assert.True(HutRules.Deposit(owner, hut).IsEmpty);
    }

    [Fact]
    public void Bag_refuses_without_a_bag_and_when_full()
    {
        PlayerState player = Player(1);
        // The capacity here is 2: no bag refuses, one gem is fine, and two gems mean full.
        Assert.Equal(BagRefusal.NoBag, HutRules.CanAddToBag(player, 2));
        player.hasGemBag = true;
        player.gemBag.Add(GameColor.Red);
        Assert.Equal(BagRefusal.None, HutRules.CanAddToBag(player, 2));
        player.gemBag.Add(GameColor.Red);
        Assert.Equal(BagRefusal.Full, HutRules.CanAddToBag(player, 2));
        Assert.Equal("Сумка полна (2/2)", HutRules.Describe(BagRefusal.Full, 2));
    }
}

public class RandomAndColourTests
{
    [Fact]
    public void Random_repeats_for_a_seed_stays_in_bounds_and_clones_its_position()
    {
        var a = new DeterministicRandom(42);
        var b = new DeterministicRandom(42);
        var c = new DeterministicRandom(43);
        // The same seed repeats the sequence and a different seed does not.
        Assert.Equal(a.NextUInt(), b.NextUInt());
        Assert.NotEqual(a.NextUInt(), c.NextUInt());

        for (int i = 0; i < 1000; i++)
        {
            // Range excludes its upper bound, so (−3, 4) yields −3 to 3, and an equal pair returns
            // that value. NextFloat stays below 1.
            int value = a.Range(-3, 4);
            Assert.InRange(value, -3, 3);
            Assert.InRange(a.NextFloat(), 0f, 0.99999994f);
        }
        Assert.Equal(5, a.Range(5, 5));

        // A clone continues from the same position, and FromRaw rebuilds a generator from its raw
        // state and increment.
        DeterministicRandom clone = a.Clone();
        Assert.Equal(a.NextUInt(), clone.NextUInt());
        DeterministicRandom restored = DeterministicRandom.FromRaw(a.RawState, a.RawIncrement);
        Assert.Equal(a.NextDouble(), restored.NextDouble());
    }

    [Theory]
    [InlineData("2", GameColor.Blue)]
    [InlineData(" RED ", GameColor.Red)]
    [InlineData("красн", GameColor.Red)]
    [InlineData("0", GameColor.None)]
    [InlineData("5", GameColor.None)]
    [InlineData("", GameColor.None)]
    public void Colour_parses_index_name_and_alias(string text, GameColor expected)
    {
        // TryParse returns false exactly when the result is None. It accepts an index, a trimmed
        // name in any case, or an alias, while 0, 5 and empty text fail.
        Assert.Equal(expected != GameColor.None, GemColors.TryParse(text, out GameColor color));
        Assert.Equal(expected, color);
    }
}
