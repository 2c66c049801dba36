/*
 * One host-only toggle: it flips the static InteractionCheatState.ForceAll flag when a server is
 * active in this process, and otherwise only warns.
 */
using Mirror;
using UnityEngine;

public static class InteractionCheatCommands
{
    [CheatCommand("interact.forceall", "Переключить снятие ограничений дистанции для Interact (только на хосте/сервере)")]
    private static void ForceAll(string[] args)
    {
        if (!NetworkServer.active)
        {
            Debug.LogWarning("[Cheat] interact.forceall работает только на хосте/сервере.");
            return;
        }
        InteractionCheatState.ForceAll = !InteractionCheatState.ForceAll;
        Debug.Log($"[Cheat] interact.forceall: {InteractionCheatState.ForceAll}");
    }
}
