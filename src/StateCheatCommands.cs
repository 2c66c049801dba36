/*
 * One host-only command that forces the match phase through
 * MatchStateController.RequestStateChange, with confirmed set to true.
 */
using Mirror;
using UnityEngine;

public static class StateCheatCommands
{
    [CheatCommand("state.set", "Принудительный переход состояния матча: state.set <Lobby|Extraction|Result>")]
    private static void SetState(string[] args)
    {
        if (args.Length < 1)
        {
            // The usage text lists the MatchPhase names taken from the enum itself, so it stays in
            // line with the defined phases.
            Debug.LogWarning($"[Cheat] Использование: state.set <{string.Join("|", System.Enum.GetNames(typeof(MatchPhase)))}>");
            return;
        }

        // Parsing ignores case, so "result" maps to Result, and arguments are checked before the
        // server check, so a typo gets feedback on any instance.
        if (!System.Enum.TryParse<MatchPhase>(args[0], true, out var phase))
        {
            Debug.LogWarning($"[Cheat] Неизвестное состояние: {args[0]}. Доступные: {string.Join(", ", System.Enum.GetNames(typeof(MatchPhase)))}");
            return;
        }

        if (!NetworkServer.active)
        {
            Debug.LogWarning("[Cheat] state.set работает только на хосте/сервере — сначала net.forcehost.");
            return;
        }

        if (MatchStateController.Instance == null)
        {
            Debug.LogWarning("[Cheat] MatchStateController ещё не заспавнен.");
            return;
        }

        MatchStateController.Instance.RequestStateChange(phase, confirmed: true);
    }
}
