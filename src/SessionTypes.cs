using System;
using System.Collections.Generic;
using Mirror;
using UnityEngine;

/// <summary>Цвет хижины, игрока и гема; None — цвета нет.</summary>
public enum GameColor { None = 0, Red = 1, Blue, Yellow, Purple }

public enum PlayerAddressKind { None = 0, IpPort, Steam }

public enum JoinVerdict { Rejected, NewPlayer, Returning }

public enum RejectReason
{
    None,
    NoMatch,
    MatchFull,
    AlreadyConnected,
    VersionMismatch,
    SoundLibraryMismatch,
    GemParametersMismatch,
}

/// <summary>Events of the match log; the Migration* ones are what a player saw while the host changed.</summary>
public enum MatchEventType
{
    MatchStarted,
    PlayerJoined,
    PlayerReconnected,
    PlayerDisconnected,
    PlayerRejected,
    PlayerDied,
    PlayerRespawned,
    StateLoaded,
    HutClaimed,
    GemsDeposited,
    HostLeft,
    HostMigrated,
    MigrationPauseEnded,
    MigrationStarted,
    MigrationCandidate,
    MigrationCandidateFailed,
    MigrationHosting,
    MigrationJoined,
    MigrationFailed,
}

/// <summary>Общие данные партии: идентификатор, seed, фаза, время и генераторы чисел и id.</summary>
[Serializable]
public class MatchState
{
    public string sessionId;
    public int seed;
    public int layoutIndex;
    public double gameTime;
    public MatchPhase phase;
    public DeterministicRandom random = new DeterministicRandom();
    public EntityId entityId;
    public int snapshotSequence;
    /// <summary>Next id to issue; 0 is EntityId.None, so the first id is 1.</summary>
    public ulong nextEntityId = 1;

    public EntityId IssueEntityId() => new EntityId(nextEntityId++);
}

/// <summary>Персонаж игрока в партии; остаётся в состоянии и после отключения.</summary>
[Serializable]
public class PlayerState
{
    public EntityId id;
    public string playerId;
    public string name;
    public int joinOrder;
    public GameColor color;
    public bool isConnected;
    public bool isAlive;
    public float health;
    public float energy;
    public Vector3 position;
    public Quaternion rotation = Quaternion.identity;
    public EntityId hutId;
    public bool hasGemBag;
    public List<GameColor> gemBag = new List<GameColor>();
    public List<InventorySlot> pockets = new List<InventorySlot>();
}

/// <summary>Ячейка кармана: предмет и количество.</summary>
[Serializable]
public class InventorySlot
{
    public string itemId;
    public int count;
}

/// <summary>Гнездо появления гемов одного цвета.</summary>
[Serializable]
public class SpawnZoneState
{
    public EntityId id;
    public GameColor color;
    public int slotIndex;
    public bool isActive;
    public EntityId gemId;
    public float respawnTimer;
    public int consecutiveEmptyRolls;
}

/// <summary>Раскладка партии: места хижин и их цвета, локации гемов, точки высадки.</summary>
public class MatchLayoutData
{
    public List<Pose> hutPlaces = new List<Pose>();
    public List<GameColor> hutColors = new List<GameColor>();
    public List<GemLocationData> gemLocations = new List<GemLocationData>();
    public List<Pose> landingPoints = new List<Pose>();

    public GemLocationData FindGemLocation(GameColor color)
    {
        foreach (GemLocationData location in gemLocations) if (location.color == color) return location;
        return null;
    }
}

public class GemLocationData
{
    public GameColor color;
    public List<Vector3> points = new List<Vector3>();
}

/// <summary>Who the connection is, as the handshake told the server.</summary>
public class SessionAuthData
{
    public string playerId;
    public string playerName;
}

public interface INetworkService
{
    event Action OnPeerConnected;
    event Action OnPeerDisconnected;
}

/// <summary>What host migration needs from the network manager.</summary>
public interface IMigrationDriver
{
    bool IsClientActive { get; }
    bool TryHost(SuccessorInfo self, out string error);
    bool TryConnect(SuccessorInfo candidate, out string error);
    void StopClient();
}

/// <summary>Creates and removes the networked objects of a GameState for WorldBuilder.</summary>
public interface IWorldSpawner
{
    NetworkIdentity SpawnMatch(MatchState match);
    NetworkIdentity SpawnPlayer(PlayerState player);
    NetworkIdentity SpawnGem(GemState gem);
    void UpdateOwner(NetworkIdentity identity, PlayerState player);
    bool IsSpawned(NetworkIdentity identity);
    void Despawn(NetworkIdentity identity);
}
