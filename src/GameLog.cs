using System;
using System.IO;
using System.Linq;
using UnityEngine;

/// <summary>
/// Лог игры: строки идут в консоль и в файл этого запуска в папке Logs (хранятся последние 20
/// файлов). Подробные строки (Trace) пишутся, только пока включён подробный лог.
/// </summary>
public static class GameLog
{
    public const int KeptFiles = 20;
    private static readonly object sync = new object();
    private static StreamWriter writer;
    private static string filePath;
    private static bool opened;
    private static int marks;

    public static bool TraceEnabled { get; set; }

    public static string Folder => Path.Combine(Application.persistentDataPath, "Logs");

    /// <summary>Файл этого запуска; null, если писать в файл не удалось.</summary>
    public static string FilePath
    {
        get { lock (sync) { Open(); return filePath; } }
    }

    public static void Info(string category, string text)
    {
        Debug.Log($"[{category}] {text}");
        Write("INFO", category, text);
    }

    public static void Warning(string category, string text)
    {
        Debug.LogWarning($"[{category}] {text}");
        Write("WARN", category, text);
    }

    public static void Trace(string category, string text)
    {
        if (!TraceEnabled) return;
        Debug.Log($"[{category}] {text}");
        Write("TRACE", category, text);
    }

    /// <summary>Метка в логе, чтобы потом найти место проблемы; возвращает её номер.</summary>
    public static int Mark(string note)
    {
        int number;
        lock (sync) number = ++marks;
        Debug.Log($"[Mark] Метка #{number}: {note}");
        Write("MARK", "Mark", $"===== Метка #{number}: {note} =====");
        return number;
    }

    private static void Write(string level, string category, string text)
    {
        lock (sync)
        {
            Open();
            writer?.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {level} [{category}] {text}");
        }
    }

    // The file is opened on first use, once per run; old files beyond the last 20 are removed.
    private static void Open()
    {
        if (opened) return;
        opened = true;
        try
        {
            Directory.CreateDirectory(Folder);
            string stamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
            // A second instance started in the same second gets a numbered name.
            for (int i = 1; writer == null; i++)
            {
                string path = Path.Combine(Folder, i == 1 ? $"{stamp}.log" : $"{stamp}_{i}.log");
                if (File.Exists(path)) continue;
                writer = new StreamWriter(new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read)) { AutoFlush = true };
                filePath = path;
            }
            foreach (FileInfo old in new DirectoryInfo(Folder).GetFiles("*.log")
                         .OrderByDescending(f => f.LastWriteTimeUtc).Skip(KeptFiles))
                old.Delete();
        }
        catch (Exception e)
        {
            Debug.LogWarning($"[Log] Файл лога не пишется: {e.Message}");
        }
    }
}
