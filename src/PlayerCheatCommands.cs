/*
 * Console commands for the local player's PlayerController. A shared helper finds it on
 * NetworkClient.localPlayer and warns when either the player or the component is missing. Noclip,
 * teleport and speed then call its methods directly.
 */
using Mirror;
using UnityEngine;

public static class PlayerCheatCommands
{
    private static PlayerController GetLocalPlayer()
    {
        var localPlayer = NetworkClient.localPlayer;
        if (localPlayer == null)
        {
            Debug.LogWarning("[Cheat] Локальный игрок не найден — вы подключены? (net.forcehost/net.forceclient)");
            return null;
        }

        var player = localPlayer.GetComponent<PlayerController>();
        if (player == null)
        {
            Debug.LogWarning("[Cheat] На локальном игроке нет PlayerController.");
        }
        return player;
    }

    [CheatCommand("player.noclip", "Переключить noclip (без гравитации и коллизий)")]
    private static void Noclip(string[] args) => GetLocalPlayer()?.ToggleNoclip();

    [CheatCommand("player.teleport", "Телепорт: player.teleport <x> <y> <z>")]
    private static void Teleport(string[] args)
    {
        var player = GetLocalPlayer();
        if (player == null) return;
        // All three coordinates must parse with the current culture, and one bad value rejects the
        // whole command, so "player.teleport 1 2" or "player.teleport 1 x 3" only prints usage.
        if (args.Length < 3
            || !float.TryParse(args[0], out var x)
            || !float.TryParse(args[1], out var y)
            || !float.TryParse(args[2], out var z))
        {
            Debug.LogWarning("[Cheat] Использование: player.teleport <x> <y> <z>");
            return;
        }
        player.Teleport(new Vector3(x, y, z));
    }

    [CheatCommand("player.speed", "Множитель скорости: player.speed <множитель>, например player.speed 2")]
    private static void Speed(string[] args)
    {
        var player = GetLocalPlayer();
        if (player == null) return;
        if (args.Length < 1 || !float.TryParse(args[0], out var multiplier))
        {
            Debug.LogWarning("[Cheat] Использование: player.speed <множитель>");
            return;
        }
        // The multiplier is passed on without range checks, so 0 or negative values go through as
        // typed.
        player.SetCheatSpeedMultiplier(multiplier);
    }
}
