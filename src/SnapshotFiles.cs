using System;
using System.IO;
using System.Linq;
using UnityEngine;

/// <summary>Файлы снимков в постоянном хранилище: сохранение и поиск последнего.</summary>
public static class SnapshotFiles
{
    const string Extension = ".snapshot";

    public static string Folder => Path.Combine(Application.persistentDataPath, "Snapshots");

    public static string Save(SnapshotRecord record)
    {
        Directory.CreateDirectory(Folder);
        string path = Path.Combine(Folder, $"snapshot_{DateTime.Now:yyyyMMdd_HHmmss_fff}_{record.Snapshot.sequence}{Extension}");
        File.WriteAllBytes(path, record.Bytes);
        return path;
    }

    /// <summary>Newest snapshot file, or null when there is none.</summary>
    public static string FindLatest()
    {
        if (!Directory.Exists(Folder)) return null;
        // Names start with the save time, so the name breaks ties of equal write times.
        return Directory.GetFiles(Folder, "*" + Extension)
            .OrderByDescending(File.GetLastWriteTimeUtc)
            .ThenByDescending(path => path, StringComparer.Ordinal)
            .FirstOrDefault();
    }
}
