using System;

/// <summary>Пауза матча, как её видит этот игрок: текст на экране, пока хост держит паузу.</summary>
public static class MatchPause
{
    static MatchPauseMessage? current;

    public static void Apply(MatchPauseMessage message)
    {
        current = message.paused ? message : (MatchPauseMessage?)null;
    }

    public static void Clear() => current = null;

    /// <summary>Текст паузы; null, когда игра идёт.</summary>
    public static string Text
    {
        get
        {
            if (current == null) return null;
            MatchPauseMessage pause = current.Value;
            int seconds = (int)Math.Ceiling(pause.secondsLeft);
            if (pause.countingDown)
                return $"Новый хост: {pause.hostName}. Игра продолжится через {seconds} с";
            return $"Пауза: смена хоста, новый хост {pause.hostName}."
                + (string.IsNullOrEmpty(pause.waitingFor) ? string.Empty : $" Ждём: {pause.waitingFor}")
                + $" (не дольше {seconds} с)";
        }
    }
}
