using System;
using System.Buffers.Binary;
using System.Text;
using UnityEngine;

/// <summary>
/// Байты снимка: метка формата, номер версии и JSON снимка (JsonUtility, как и GameState).
/// Чужие, повреждённые или другой версии байты дают <see cref="SnapshotFormatException"/>.
/// </summary>
public static class SnapshotSerializer
{
    static readonly byte[] Magic = Encoding.ASCII.GetBytes("CYVSNAP");
    const int FormatVersion = 1;
    static int HeaderSize => Magic.Length + sizeof(int);

    public static byte[] Serialize(GameSnapshot snapshot)
    {
        byte[] json = Encoding.UTF8.GetBytes(JsonUtility.ToJson(snapshot));
        var bytes = new byte[HeaderSize + json.Length];
        Buffer.BlockCopy(Magic, 0, bytes, 0, Magic.Length);
        // Little-endian on every machine, so a file saved on one can be loaded on another.
        BinaryPrimitives.WriteInt32LittleEndian(new Span<byte>(bytes, Magic.Length, sizeof(int)), FormatVersion);
        Buffer.BlockCopy(json, 0, bytes, HeaderSize, json.Length);
        return bytes;
    }

    public static GameSnapshot Deserialize(byte[] bytes)
    {
        if (bytes == null || bytes.Length < HeaderSize || !new ReadOnlySpan<byte>(bytes, 0, Magic.Length).SequenceEqual(Magic))
            throw new SnapshotFormatException("это не файл снимка партии");
        int version = BinaryPrimitives.ReadInt32LittleEndian(new ReadOnlySpan<byte>(bytes, Magic.Length, sizeof(int)));
        if (version != FormatVersion)
            throw new SnapshotFormatException($"снимок формата версии {version}, а эта сборка читает только версию {FormatVersion}");

        GameSnapshot snapshot;
        try
        {
            snapshot = JsonUtility.FromJson<GameSnapshot>(Encoding.UTF8.GetString(bytes, HeaderSize, bytes.Length - HeaderSize));
        }
        catch (Exception e)
        {
            throw new SnapshotFormatException($"снимок повреждён: {e.Message}", e);
        }
        if (snapshot?.state?.match == null)
            throw new SnapshotFormatException("в снимке нет состояния партии");
        return snapshot;
    }
}
