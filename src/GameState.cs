/*
 * Holds the whole match as plain serializable lists, with linear lookups by id, playerId or place
 * index that return the first match or null. AddPlayer appends a player with the next join order
 * and an id issued by the match. ToJson and FromJson round-trip the state through Unity's
 * JsonUtility.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Единственный источник истины о партии. Сериализуется в JSON: это и сохранение, и
/// начальный снимок для нового хоста.
/// </summary>
[Serializable]
public class GameState
{
    public MatchState match = new MatchState();
    public List<PlayerState> players = new List<PlayerState>();
    public List<HutState> huts = new List<HutState>();
    public List<GemState> gems = new List<GemState>();
    public List<SpawnZoneState> spawnZones = new List<SpawnZoneState>();
    public List<LootState> loot = new List<LootState>();

    public PlayerState FindPlayer(string playerId)
    {
        // This is a linear scan, so with duplicate playerIds the earliest player in the list wins.
        foreach (PlayerState player in players) if (player.playerId == playerId) return player;
        return null;
    }

    public PlayerState FindPlayer(EntityId id)
    {
        foreach (PlayerState player in players) if (player.id == id) return player;
        return null;
    }

    public HutState FindHut(EntityId id)
    {
        foreach (HutState hut in huts) if (hut.id == id) return hut;
        return null;
    }

    public HutState FindHutByPlace(int placeIndex)
    {
        foreach (HutState hut in huts) if (hut.placeIndex == placeIndex) return hut;
        return null;
    }

    public GemState FindGem(EntityId id)
    {
        foreach (GemState gem in gems) if (gem.id == id) return gem;
        return null;
    }

    public SpawnZoneState FindSlot(EntityId id)
    {
        foreach (SpawnZoneState slot in spawnZones) if (slot.id == id) return slot;
        return null;
    }
    
    /// <summary>Добавить нового игрока без хижины, цвета и гемов.</summary>
    public PlayerState AddPlayer(string playerId, string name, Vector3 position,
                                 Quaternion rotation, float health, float energy)
    {
        // The join order is the list index at the moment of adding: the first player gets 0 and
        // the third gets 2.
        int joinOrder = players.Count;
        // The player starts offline and alive; callers such as TryJoin set isConnected afterwards.
        var player = new PlayerState
        {
            id = match.IssueEntityId(),
            playerId = playerId,
            name = name,
            joinOrder = joinOrder,
            color = GameColor.None,
            isConnected = false,
            isAlive = true,
            health = health,
            energy = energy,
            position = position,
            rotation = rotation,
        };
        players.Add(player);
        return player;
    }

    /// <summary>
    /// JsonUtility writes public fields and [SerializeField] fields of [Serializable] classes,
    /// which is how the generator's private state gets saved.
    /// </summary>
    public string ToJson() => JsonUtility.ToJson(this);

    public static GameState FromJson(string json) => JsonUtility.FromJson<GameState>(json);
}
