using System;
using Mirror;

/// <summary>
/// Рассылка снимков с хоста: плановая раз в <see cref="NetworkSessionParameters.SnapshotInterval"/>
/// и внеочередная по событию (не чаще <see cref="NetworkSessionParameters.SnapshotRequestFloor"/>).
/// Снимок режется на части и уходит удалённым клиентам; запись о нём кладётся в хранилище.
/// </summary>
public class SnapshotBroadcaster
{
    /// <summary>Part size when the transport sets no smaller limit.</summary>
    const int MaxChunkSize = 16 * 1024;
    /// <summary>Room left in a message for its other fields (numbers, reason).</summary>
    const int ChunkOverhead = 512;

    readonly NetworkSessionParameters parameters;
    readonly Func<GameSnapshot> create;
    readonly Action<SnapshotRecord> store;
    double lastSent = double.NegativeInfinity;
    double lastRequested = double.NegativeInfinity;
    string pendingReason;

    public SnapshotBroadcaster(NetworkSessionParameters parameters, Func<GameSnapshot> create, Action<SnapshotRecord> store)
    {
        this.parameters = parameters;
        this.create = create;
        this.store = store;
    }

    public void Tick(double now)
    {
        bool requested = pendingReason != null && now - lastRequested >= parameters.SnapshotRequestFloor;
        if (!requested && now - lastSent < parameters.SnapshotInterval) return;
        if (requested) lastRequested = now;
        SendNow(now, pendingReason ?? "плановый");
    }

    /// <summary>Внеочередной снимок на ближайшем тике; причины до отправки копятся.</summary>
    public void Request(string reason)
    {
        if (pendingReason == null) pendingReason = reason;
        else if (!(", " + pendingReason + ", ").Contains(", " + reason + ", ")) pendingReason += ", " + reason;
    }

    public void SendNow(double now, string reason)
    {
        pendingReason = null;
        lastSent = now;
        GameSnapshot snapshot = create();
        if (snapshot == null) return;
        byte[] bytes = SnapshotSerializer.Serialize(snapshot);

        int chunkSize = Math.Max(1024, Math.Min(MaxChunkSize, NetworkMessages.MaxContentSize(Channels.Reliable) - ChunkOverhead));
        int count = Math.Max(1, (bytes.Length + chunkSize - 1) / chunkSize);
        var chunks = new SnapshotChunkMessage[count];
        for (int i = 0; i < count; i++)
        {
            int offset = i * chunkSize;
            var part = new byte[Math.Min(chunkSize, bytes.Length - offset)];
            Buffer.BlockCopy(bytes, offset, part, 0, part.Length);
            chunks[i] = new SnapshotChunkMessage { sequence = snapshot.sequence, index = i, count = count, bytes = part, reason = reason };
        }
        int clients = 0;
        foreach (NetworkConnectionToClient conn in NetworkServer.connections.Values)
        {
            // The host's own client reads the live state; half-joined connections get nothing.
            if (conn is LocalConnectionToClient || !conn.isAuthenticated) continue;
            clients++;
            foreach (SnapshotChunkMessage chunk in chunks) conn.Send(chunk);
        }
        // The record holds the decoded bytes, not the live state that keeps changing.
        store?.Invoke(new SnapshotRecord(SnapshotSerializer.Deserialize(bytes), bytes, now, reason));
        GameLog.Trace("Snapshot", $"отправлен #{snapshot.sequence} ({reason}): {bytes.Length} байт, частей {count}, клиентов {clients}.");
    }
}
