using System;
using System.IO;

/// <summary>
/// Журнал партии: одна строка на событие в своём файле <c>match_&lt;время&gt;.log</c>; файл
/// создаётся при первой записи.
/// </summary>
public class MatchEventLog
{
    readonly string folder;

    public MatchEventLog(string folder)
    {
        this.folder = folder;
    }

    /// <summary>Path of this match's file; null until the first record.</summary>
    public string FilePath { get; private set; }

    public void Record(MatchEventType type, GameState state, PlayerState player, string details, string playerId = null)
    {
        string who = player != null ? $"{player.name} ({player.playerId})" : playerId ?? "—";
        string gameTime = state != null ? FormattableString.Invariant($"{state.match.gameTime:0.00}") : "—";
        GameLog.Info("Match", $"{type}: {who} — {details}");
        try
        {
            if (FilePath == null)
            {
                Directory.CreateDirectory(folder);
                FilePath = Path.Combine(folder, $"match_{DateTime.Now:yyyyMMdd_HHmmss_fff}.log");
            }
            File.AppendAllText(FilePath, $"{DateTime.Now:HH:mm:ss.fff}\t{gameTime}\t{type}\t{who}\t{details}{Environment.NewLine}");
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            GameLog.Warning("Match", $"не удалось записать журнал партии: {e.Message}");
        }
    }
}
