/*
 * Reconciles networked objects with a GameState snapshot. Sync walks the match, players and gems,
 * and through IWorldSpawner spawns an identity for each valid id that lacks a live one. It updates
 * owners on players already spawned, then despawns and forgets ids that are no longer in the
 * state. Two dictionaries map ids and identities in both directions and are changed together only
 * through Register and Unregister. Build is Clear followed by Sync. Reset drops the mappings
 * without despawning anything.
 */
using System.Collections.Generic;
using Mirror;

public class WorldBuilder
{
    readonly IWorldSpawner spawner;
    readonly Dictionary<EntityId, NetworkIdentity> identities = new Dictionary<EntityId, NetworkIdentity>();
    readonly Dictionary<NetworkIdentity, EntityId> entities = new Dictionary<NetworkIdentity, EntityId>();
    /// <summary>
    /// Reused each Sync to hold the ids present in the current state.
    /// </summary>
    readonly HashSet<EntityId> desired = new HashSet<EntityId>();
    readonly List<EntityId> buffer = new List<EntityId>();

    public WorldBuilder(IWorldSpawner spawner)
    {
        this.spawner = spawner;
    }

    public IReadOnlyDictionary<EntityId, NetworkIdentity> Identities => identities;

    public bool TryGetIdentity(EntityId id, out NetworkIdentity identity)
    {
        // An entry whose object has been destroyed compares equal to null, so it reports false.
        return identities.TryGetValue(id, out identity) && identity != null;
    }

    public bool TryGetEntityId(NetworkIdentity identity, out EntityId id)
    {
        if (identity == null)
        {
            id = EntityId.None;
            return false;
        }

        return entities.TryGetValue(identity, out id);
    }

    public void Build(GameState state)
    {
        Clear();
        Sync(state);
    }

    public void Sync(GameState state)
    {
        desired.Clear();

        MatchState match = state.match;
        if (match.entityId.IsValid)
        {
            desired.Add(match.entityId);
            if (!IsAlive(match.entityId))
            {
                // The stale mapping is dropped first so its reverse entry does not linger after
                // the replacement is registered.
                Unregister(match.entityId);
                // If the spawner returns null, Register does nothing, the id stays unmapped, and
                // the next Sync tries again.
                Register(match.entityId, spawner.SpawnMatch(match));
            }
        }

        foreach (PlayerState player in state.players)
        {
            if (!player.id.IsValid)
                continue;

            desired.Add(player.id);
            if (!IsAlive(player.id))
            {
                Unregister(player.id);
                Register(player.id, spawner.SpawnPlayer(player));
            }
            else
            {
                // Only players get refreshed while alive; an existing match or gem object is left
                // as is.
                spawner.UpdateOwner(identities[player.id], player);
            }
        }

        foreach (GemState gem in state.gems)
        {
            if (!gem.id.IsValid)
                continue;

            desired.Add(gem.id);
            if (!IsAlive(gem.id))
            {
                Unregister(gem.id);
                Register(gem.id, spawner.SpawnGem(gem));
            }
        }

        // Stale ids are gathered first because removing from identities while enumerating its keys
        // would throw.
        buffer.Clear();
        foreach (EntityId id in identities.Keys)
        {
            if (!desired.Contains(id))
                buffer.Add(id);
        }

        foreach (EntityId id in buffer)
        {
            NetworkIdentity identity = identities[id];
            // An object already destroyed or unspawned is not despawned again but is still
            // unregistered.
            if (identity != null && spawner.IsSpawned(identity))
                spawner.Despawn(identity);
            Unregister(id);
        }
    }

    public void Clear()
    {
        foreach (NetworkIdentity identity in identities.Values)
        {
            if (identity != null && spawner.IsSpawned(identity))
                spawner.Despawn(identity);
        }

        Reset();
    }

    public void Reset()
    {
        identities.Clear();
        entities.Clear();
    }

    bool IsAlive(EntityId id)
    {
        return identities.TryGetValue(id, out NetworkIdentity identity)
               && identity != null
               && spawner.IsSpawned(identity);
    }

    void Register(EntityId id, NetworkIdentity identity)
    {
        if (identity == null)
            return;

        identities[id] = identity;
        entities[identity] = id;
    }

    void Unregister(EntityId id)
    {
        // ReferenceEquals is used because a destroyed Unity object compares equal to null yet is
        // still a key in entities and must be removed.
        if (identities.Remove(id, out NetworkIdentity identity) && !ReferenceEquals(identity, null))
            entities.Remove(identity);
    }
}
