/// <summary>
/// Сборка снимка из частей: части одного номера приходят в любом порядке; часть более нового
/// снимка отбрасывает недособранный старый.
/// </summary>
public class SnapshotAssembler
{
    int sequence;
    byte[][] parts;
    int received;

    public bool TryAdd(SnapshotChunkMessage chunk, out byte[] bytes)
    {
        bytes = null;
        if (chunk.bytes == null || chunk.count <= 0 || chunk.index < 0 || chunk.index >= chunk.count) return false;
        if (parts == null || chunk.sequence != sequence || parts.Length != chunk.count)
        {
            // A late part of an older snapshot never replaces the one being collected.
            if (parts != null && chunk.sequence < sequence) return false;
            sequence = chunk.sequence;
            parts = new byte[chunk.count][];
            received = 0;
        }
        if (parts[chunk.index] == null)
        {
            parts[chunk.index] = chunk.bytes;
            received++;
        }
        if (received < parts.Length) return false;

        int length = 0;
        foreach (byte[] part in parts) length += part.Length;
        bytes = new byte[length];
        int offset = 0;
        foreach (byte[] part in parts)
        {
            System.Buffer.BlockCopy(part, 0, bytes, offset, part.Length);
            offset += part.Length;
        }
        parts = null;
        return true;
    }

    public void Reset()
    {
        parts = null;
        received = 0;
        sequence = 0;
    }
}
