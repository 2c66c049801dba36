using System.Collections.Generic;

/// <summary>
/// Кольцо последних снимков: старые вытесняются, снимок не новее последнего не принимается.
/// </summary>
public class SnapshotStore
{
    readonly List<SnapshotRecord> records = new List<SnapshotRecord>();
    int capacity;

    public SnapshotStore(int capacity)
    {
        Capacity = capacity;
    }

    public int Capacity
    {
        get => capacity;
        set
        {
            capacity = value < 1 ? 1 : value;
            if (records.Count > capacity) records.RemoveRange(0, records.Count - capacity);
        }
    }

    /// <summary>Oldest first, newest last.</summary>
    public IReadOnlyList<SnapshotRecord> Records => records;

    public SnapshotRecord Latest => records.Count > 0 ? records[records.Count - 1] : null;

    public bool TryAdd(SnapshotRecord record)
    {
        if (record?.Snapshot == null) return false;
        SnapshotRecord latest = Latest;
        // Sequence numbers belong to one match: a snapshot of another match starts the ring over.
        if (latest != null && latest.Snapshot.state?.match.sessionId != record.Snapshot.state?.match.sessionId)
            records.Clear();
        else if (latest != null && record.Snapshot.sequence <= latest.Snapshot.sequence)
            return false;
        records.Add(record);
        if (records.Count > capacity) records.RemoveAt(0);
        return true;
    }
}
