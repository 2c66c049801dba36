/*
 * Runs the pause a new host holds after a host change. Tick first adds up waiting time until every
 * expected player is connected again or the pause runs out, then counts down and sets IsFinished.
 * ToMessage and DescribeResult recompute who is missing from the given GameState on every call.
 * The expected ids are copied at construction, so later changes to the caller's list have no
 * effect.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// Пауза на новом хосте после смены хоста: ждём, пока вернутся ожидаемые игроки (не дольше
/// паузы), затем обратный отсчёт и продолжение игры.
/// </summary>
public class MigrationPause
{
    readonly List<string> expected;
    readonly float pause;
    readonly float countdown;
    readonly string hostName;
    float waited;
    float countdownLeft;
    bool countingDown;

    public MigrationPause(List<string> expectedPlayerIds, float pause, float countdown, string hostName)
    {
        expected = new List<string>(expectedPlayerIds ?? new List<string>());
        this.pause = pause;
        this.countdown = countdown;
        this.hostName = hostName;
    }

    public bool IsFinished { get; private set; }

    /// <summary>Ожидаемые игроки (начала их идентификаторов).</summary>
    public string Expected
    {
        get
        {
            var ids = new List<string>();
            // Ids longer than 8 characters are cut to their first 8.
            foreach (string id in expected) ids.Add(id.Length > 8 ? id.Substring(0, 8) : id);
            return $"{expected.Count} ({string.Join(", ", ids)})";
        }
    }

    public void Tick(GameState state, float deltaTime)
    {
        if (IsFinished) return;
        if (!countingDown)
        {
            waited += deltaTime;
            // With a pause of 20 and a countdown of 3: if everyone is back after 5 s, the
            // countdown starts then and finishes 3 s later; if no one returns, it starts at 20 s.
            // The tick that switches to counting down does not itself count down.
            if (Missing(state).Count > 0 && waited < pause) return;
            countingDown = true;
            countdownLeft = countdown;
            return;
        }
        countdownLeft -= deltaTime;
        // IsFinished is final, and every later tick returns at once.
        if (countdownLeft <= 0f) IsFinished = true;
    }

    /// <summary>
    /// secondsLeft shows the waiting time left before the countdown, then the countdown time left,
    /// never below 0.
    /// </summary>
    public MatchPauseMessage ToMessage(GameState state) => new MatchPauseMessage
    {
        paused = !IsFinished,
        hostName = hostName,
        waitingFor = string.Join(", ", Missing(state)),
        secondsLeft = countingDown ? Math.Max(0f, countdownLeft) : Math.Max(0f, pause - waited),
        countingDown = countingDown,
    };

    public string DescribeResult(GameState state)
    {
        List<string> missing = Missing(state);
        return FormattableString.Invariant($"ожидание {waited:0.0} с; вернулись {expected.Count - missing.Count} из {expected.Count}")
            + (missing.Count > 0 ? "; не вернулись: " + string.Join(", ", missing) : string.Empty);
    }

    /// <summary>Names of the expected players who are not connected.</summary>
    List<string> Missing(GameState state)
    {
        var missing = new List<string>();
        foreach (string id in expected)
        {
            PlayerState player = state?.FindPlayer(id);
            // An id the state does not know counts as missing and is shown as the id itself; a
            // known player is shown by name.
            if (player == null || !player.isConnected) missing.Add(player?.name ?? id);
        }
        return missing;
    }
}
