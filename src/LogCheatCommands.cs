/*
 * Debug console commands around GameLog: marking a problem, showing or opening the log location,
 * and switching verbose tracing. MarkProblem is public, so other code can call it as well. It
 * always writes the mark first and only then tries to attach a snapshot, turning every outcome
 * into a short status string.
 */
using Mirror;
using UnityEngine;

/// <summary>Команды для разбора проблем: метка в логе, путь к файлу, переключение подробного лога.</summary>
public static class LogCheatCommands
{
    [CheatCommand("log.mark", "Поставить метку в лог и сохранить снимок состояния: log.mark <что случилось>")]
    private static void Mark(string[] args)
    {
        // With no arguments a fixed note is used; otherwise all words are joined back with single
        // spaces.
        var note = args.Length > 0 ? string.Join(" ", args) : "отмечено из консоли";
        Debug.Log($"[Cheat] {MarkProblem(note)}");
    }

    [CheatCommand("log.path", "Показать путь к текущему файлу лога")]
    private static void ShowPath(string[] args)
        => Debug.Log($"[Cheat] Лог: {GameLog.FilePath ?? "не пишется"} (папка {GameLog.Folder}, хранится последних {GameLog.KeptFiles})");

    [CheatCommand("log.open", "Открыть папку с логами")]
    private static void OpenFolder(string[] args)
        => Application.OpenURL(new System.Uri(GameLog.Folder).AbsoluteUri);

    [CheatCommand("log.trace", "Подробный лог (периодические снимки и т.п.): log.trace on|off")]
    private static void Trace(string[] args)
    {
        if (args.Length > 0)
        {
            // Only "on" or "1" enable tracing, compared case-sensitively, so any other argument,
            // such as "off" or "ON", disables it.
            GameLog.TraceEnabled = args[0] == "on" || args[0] == "1";
        }
        else
        {
            GameLog.TraceEnabled = !GameLog.TraceEnabled;
        }
        Debug.Log($"[Cheat] Подробный лог: {(GameLog.TraceEnabled ? "включён" : "выключен")}.");
    }

    /// <summary>
    /// Ставит метку в лог и, если идёт партия, сохраняет снимок состояния отдельным файлом.
    /// </summary>
    public static string MarkProblem(string note)
    {
        var number = GameLog.Mark(note);
        var manager = NetworkManager.singleton as GameNetworkManager;
        // A snapshot is captured only when the manager is a GameNetworkManager and a server or
        // client is active; CaptureSnapshot may still return null, which takes the same
        // no-snapshot path.
        SnapshotRecord record = manager != null && (NetworkServer.active || NetworkClient.active)
            ? manager.CaptureSnapshot()
            : null;
        if (record == null)
        {
            return $"Метка #{number} в логе (снимка нет — не в партии)";
        }

        // A failed save is caught so the mark already written stays in the log, and the error text
        // is returned to the caller.
        try
        {
            var path = SnapshotFiles.Save(record);
            Debug.Log($"[Mark] Метка #{number}: снимок #{record.Snapshot.sequence} сохранён в {path}");
            return $"Метка #{number} в логе, снимок #{record.Snapshot.sequence} сохранён";
        }
        catch (System.Exception e)
        {
            Debug.LogWarning($"[Mark] Метка #{number}: не удалось сохранить снимок — {e.Message}");
            return $"Метка #{number} в логе, снимок не сохранён: {e.Message}";
        }
    }
}
