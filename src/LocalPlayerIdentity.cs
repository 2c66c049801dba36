using System;
using UnityEngine;

/// <summary>
/// Постоянный идентификатор игрока на этой машине (GUID в PlayerPrefs). Запуск с <c>-slot N</c>
/// получает свой идентификатор — так на одной машине можно держать нескольких игроков.
/// </summary>
public static class LocalPlayerIdentity
{
    const string PrefsKey = "LocalPlayerId";

    static string playerId;
    static bool slotRead;
    static int? slot;

    /// <summary>The N of <c>-slot N</c> on the command line; null without it.</summary>
    public static int? Slot
    {
        get
        {
            if (!slotRead)
            {
                slotRead = true;
                string[] args = Environment.GetCommandLineArgs();
                for (int i = 0; i + 1 < args.Length; i++)
                    if (args[i] == "-slot" && int.TryParse(args[i + 1], out int value)) slot = value;
            }
            return slot;
        }
    }

    public static string PlayerId
    {
        get
        {
            if (playerId != null) return playerId;
            string key = Slot != null ? PrefsKey + "_slot" + Slot : PrefsKey;
            playerId = PlayerPrefs.GetString(key, string.Empty);
            if (string.IsNullOrEmpty(playerId))
            {
                // The id is saved at once so a crash does not hand out a new identity next start.
                playerId = Guid.NewGuid().ToString();
                PlayerPrefs.SetString(key, playerId);
                PlayerPrefs.Save();
                Debug.Log($"[Session] Новый идентификатор игрока: {playerId}" + (Slot != null ? $" (слот {Slot})" : string.Empty));
            }
            return playerId;
        }
    }
}
