/*
 * Console commands that act on the HealthController of the local networked player. Each one gets
 * the component through one shared helper and then calls a Cmd-prefixed method on it, so nothing
 * here changes health values directly. When there is no local player or the component is missing,
 * the helper logs a warning and the command does nothing.
 */
using Mirror;
using UnityEngine;

public static class HealthCheatCommands
{
    private static HealthController GetLocalHealth()
    {
        var localPlayer = NetworkClient.localPlayer;
        if (localPlayer == null)
        {
            Debug.LogWarning("[Cheat] Локальный игрок не найден — вы подключены? (net.forcehost/net.forceclient)");
            return null;
        }

        var health = localPlayer.GetComponent<HealthController>();
        if (health == null)
        {
            Debug.LogWarning("[Cheat] На локальном игроке нет HealthController.");
        }
        return health;
    }

    [CheatCommand("player.god", "Переключить неуязвимость")]
    private static void God(string[] args)
    {
        var health = GetLocalHealth();
        if (health == null) return;
        // The requested value is the inverse of IsGodMode as this client currently sees it, so the
        // log line reports a request, not a confirmed state.
        var toggle = !health.IsGodMode;
        health.CmdSetGodMode(toggle);
        Debug.Log($"[Cheat] player.god: запрос на {toggle} отправлен серверу.");
    }

    [CheatCommand("player.kill", "Убить себя (проверка death-flow)")]
    private static void Kill(string[] args)
        => GetLocalHealth()?.CmdApplyDamage(999999f);

    [CheatCommand("player.heal", "Восстановить здоровье: player.heal <amount>")]
    private static void Heal(string[] args)
    {
        var health = GetLocalHealth();
        if (health == null) return;
        // The amount is parsed with the current culture, and missing or unparsable input prints
        // usage and sends nothing.
        if (args.Length < 1 || !float.TryParse(args[0], out var amount))
        {
            Debug.LogWarning("[Cheat] Использование: player.heal <amount>, например player.heal 50");
            return;
        }
        health.CmdHeal(amount);
    }

    [CheatCommand("player.effect", "Наложить тестовый статус-эффект (-5 HP/сек, 5 секунд) — проверка, что временные эффекты корректно синкаются")]
    private static void Effect(string[] args)
        => GetLocalHealth()?.CmdApplyTestEffect();
}
