/*
 * Checks that WorldBuilder turns a GameState into spawned network objects through an IWorldSpawner
 * and keeps them in step on each Sync. RecordingSpawner logs every call as text and keeps the set
 * of objects it treats as live. That lets the test read the order of calls and make an object
 * vanish without the builder knowing.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using Xunit;

// WorldBuilder keeps one spawned object per entity of the state, with a spawner of the test's own.
public class WorldBuilderTests
{
    sealed class RecordingSpawner : IWorldSpawner
    {
        public readonly HashSet<NetworkIdentity> live = new HashSet<NetworkIdentity>();
        public readonly List<string> calls = new List<string>();

        NetworkIdentity Make(string what)
        {
            calls.Add(what);
            var identity = new GameObject(what).AddComponent<NetworkIdentity>();
            live.Add(identity);
            return identity;
        }

        public NetworkIdentity SpawnMatch(MatchState match) => Make("match");
        public NetworkIdentity SpawnPlayer(PlayerState player) => Make("player " + player.playerId);
        public NetworkIdentity SpawnGem(GemState gem) => Make("gem " + gem.id);
        public void UpdateOwner(NetworkIdentity identity, PlayerState player) => calls.Add("owner " + player.playerId);
        /// <summary>
        /// The answer comes only from live, so the test can remove an object by editing the set.
        /// </summary>
        public bool IsSpawned(NetworkIdentity identity) => live.Contains(identity);
        public void Despawn(NetworkIdentity identity)
        {
            // identity.name is the GameObject name given in Make, so this entry reads like the
            // matching spawn entry.
            calls.Add("despawn " + identity.name);
            live.Remove(identity);
        }
    }

    [Fact]
    public void Sync_spawns_new_entities_updates_live_players_and_despawns_removed_ones()
    {
        var spawner = new RecordingSpawner();
        var world = new WorldBuilder(spawner);
        var state = new GameState();
        // The match gets its entity id before Build, from the same counter that later gives the
        // gem its id.
        state.match.entityId = state.match.IssueEntityId();
        PlayerState player = state.AddPlayer("p1", "Аня", Vector3.zero, Quaternion.identity, 100f, 5f);
        var gem = new GemState { id = state.match.IssueEntityId(), color = GameColor.Red };
        state.gems.Add(gem);

        world.Build(state);
        // Build spawns in this order: the match, then the players, then the gems.
        Assert.Equal(new[] { "match", "player p1", "gem " + gem.id }, spawner.calls);
        Assert.True(world.TryGetIdentity(player.id, out NetworkIdentity playerObject));
        Assert.True(world.TryGetEntityId(playerObject, out EntityId back));
        Assert.Equal(player.id, back);

        spawner.calls.Clear();
        state.gems.Clear();
        world.Sync(state);
        // A player still in the state is only updated, not spawned again. The gem that left the
        // state is despawned and forgotten.
        Assert.Equal(new[] { "owner p1", "despawn gem " + gem.id }, spawner.calls);
        Assert.False(world.TryGetIdentity(gem.id, out _));

        // An object despawned behind the builder's back is spawned again on the next sync.
        spawner.live.Remove(playerObject);
        spawner.calls.Clear();
        world.Sync(state);
        // The player is spawned again rather than updated, so no owner call follows.
        Assert.Equal(new[] { "player p1" }, spawner.calls);
    }
}
