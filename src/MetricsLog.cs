/*
 * Appends one CSV row per metric event to a file in persistentDataPath and echoes the row to the
 * Unity log. Write builds the row, adds the header only when the file does not exist yet, and
 * returns whether the write succeeded.
 */
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// Журнал показателей эффективности.
/// CSV в persistentDataPath, по строке на событие; каждое значение ещё и Debug.Log
/// '[Metrics]'. Хеш параметров пишется полным.
/// </summary>
public static class MetricsLog
{
    public const string FileName = "metrics_log.csv";
    private const string Header = "timestamp,build_version,params_hash,metric,value,unit";

    public static string FilePath => Path.Combine(Application.persistentDataPath, FileName).Replace('\\', '/');

    public static bool Write(PlayerParameters parameters, string metric, float value, string unit)
    {
        // The hash uses the x16 specifier: lowercase hex, zero-padded to at least 16 digits. Null
        // parameters write the literal none.
        var hash = parameters != null ? parameters.ComputeHash().ToString("x16", CultureInfo.InvariantCulture) : "none";
        var line = string.Join(",", new[]
        {
            System.DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture),
            Application.version,
            hash,
            metric,
            value.ToString("0.###", CultureInfo.InvariantCulture),
            unit
        });
        try
        {
            // Checked before opening, because the append-mode StreamWriter creates a missing file.
            var needsHeader = !File.Exists(FilePath);
            // UTF8Encoding(false) writes no byte-order mark at the start of a new file.
            using (var writer = new StreamWriter(FilePath, true, new UTF8Encoding(false)))
            {
                if (needsHeader) writer.WriteLine(Header);
                writer.WriteLine(line);
            }
        }
        catch (IOException ex)
        {
            Debug.LogError($"[Metrics] Не удалось записать {FilePath}: {ex.Message}");
            // Only IOException is caught. On failure the row is not echoed to the log.
            return false;
        }
        Debug.Log($"[Metrics] {line}");
        return true;
    }
}
