using System;
using Mirror;
using UnityEngine;

/// <summary>
/// Фаза матча на сервере (объект состояния матча). Фаза живёт в состоянии партии, поэтому
/// клиенты видят её через снимки.
/// </summary>
public class MatchStateController : NetworkBehaviour
{
    private const string Category = "State";

    /// <summary>Заспавненный контроллер; null, пока объекта состояния матча нет.</summary>
    public static MatchStateController Instance { get; private set; }

    /// <summary>Фаза сменилась (только на сервере).</summary>
    public event Action<MatchPhase> PhaseChanged;

    public override void OnStartServer()
    {
        base.OnStartServer();
        Instance = this;
    }

    public override void OnStartClient()
    {
        base.OnStartClient();
        Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    /// <summary>
    /// Сменить фазу. Подтверждённый запрос ставит любую фазу сразу; неподтверждённый — только
    /// следующую по порядку (Lobby → Extraction → Result).
    /// </summary>
    public void RequestStateChange(MatchPhase phase, bool confirmed)
    {
        MatchState match = (NetworkManager.singleton as GameNetworkManager)?.Session?.State?.match;
        if (!isServer || match == null)
        {
            Debug.LogWarning("[State] Фазу матча меняет только сервер с запущенной партией.");
            return;
        }
        if (phase == match.phase) return;
        if (!confirmed && phase != match.phase + 1)
        {
            GameLog.Warning(Category, $"переход {match.phase} → {phase} не по порядку — отклонён.");
            return;
        }

        MatchPhase previous = match.phase;
        match.phase = phase;
        GameLog.Info(Category, $"фаза матча: {previous} → {phase}.");
        PhaseChanged?.Invoke(phase);
    }
}
