using System;
using System.Collections.Generic;
using Mirror;

/// <summary>Снимок партии: полное состояние и преемники хоста по порядку входа.</summary>
[Serializable]
public class GameSnapshot
{
    public int sequence;
    public double gameTime;
    public GameState state;
    public List<SuccessorInfo> successors = new List<SuccessorInfo>();
}

/// <summary>Игрок, который может стать следующим хостом, и его адрес.</summary>
[Serializable]
public class SuccessorInfo
{
    public string playerId;
    public string name;
    public int joinOrder;
    public bool isHost;
    public PlayerAddress address;
}

/// <summary>Откуда и почему новый хост продолжает партию.</summary>
public class MigrationInfo
{
    public string reason;
    public string hostPlayerId;
    public string hostName;
    public int snapshotSequence;
    public double searchDuration;
    public List<string> expectedPlayerIds = new List<string>();
}

/// <summary>One part of a serialized snapshot; parts of one sequence are joined by SnapshotAssembler.</summary>
public struct SnapshotChunkMessage : NetworkMessage
{
    public int sequence;
    public int index;
    public int count;
    public byte[] bytes;
    public string reason;
}

/// <summary>The host is leaving on purpose: clients start migrating at once.</summary>
public struct HostLeavingMessage : NetworkMessage
{
    public string sessionId;
    public int lastSnapshotSequence;
}

/// <summary>Пауза после смены хоста: кого ждём и сколько осталось.</summary>
public struct MatchPauseMessage : NetworkMessage
{
    public bool paused;
    public string hostName;
    /// <summary>Names of the expected players not back yet.</summary>
    public string waitingFor;
    /// <summary>Seconds left of the wait, or of the countdown when countingDown.</summary>
    public float secondsLeft;
    public bool countingDown;
}

/// <summary>Bytes that are not a snapshot of this format; the message is shown to the player.</summary>
public class SnapshotFormatException : Exception
{
    public SnapshotFormatException(string message, Exception inner = null) : base(message, inner) { }
}

/// <summary>Снимок с его байтами, временем получения и причиной отправки.</summary>
public class SnapshotRecord
{
    public GameSnapshot Snapshot { get; }
    public byte[] Bytes { get; }
    public double ReceivedAt { get; }
    public string Reason { get; }

    public SnapshotRecord(GameSnapshot snapshot, byte[] bytes, double receivedAt, string reason)
    {
        Snapshot = snapshot;
        Bytes = bytes;
        ReceivedAt = receivedAt;
        Reason = reason;
    }
}
