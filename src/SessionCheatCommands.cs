/*
 * Host-side commands over the GameSession held by GameNetworkManager: listing players from
 * session.State, damaging a chosen player's character, and two switches on SessionAuthenticator
 * that make the next connection send a fake build version or sound library hash. The player
 * commands share TryGetPlayer, which checks for an active server and session state, parses the
 * join order and finds the matching PlayerState. Damage goes straight to
 * HealthController.ApplyDamage rather than through a Cmd-prefixed call.
 */
using System.Globalization;
using Mirror;
using UnityEngine;

public static class SessionCheatCommands
{
    [CheatCommand("player.hurt", "Урон по персонажу любого игрока (только хост): player.hurt <номер подключения> <урон>")]
    private static void Hurt(string[] args)
    {
        // TryGetPlayer has already logged the reason when it returns false.
        if (!TryGetPlayer(args, out var session, out var player))
        {
            return;
        }

        // InvariantCulture, иначе на локализованной ОС число «30.5» не разбирается.
        if (args.Length < 2 || !float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var damage))
        {
            Debug.LogWarning("[Cheat] Использование: player.hurt <номер подключения> <урон>, например player.hurt 1 30");
            return;
        }

        // The PlayerState and the spawned character are looked up separately, so a listed player
        // may have no object in the world.
        if (!session.TryGetPlayerObject(player, out var playerObject))
        {
            Debug.LogWarning($"[Cheat] У игрока #{player.joinOrder} нет персонажа в мире.");
            return;
        }
        var health = playerObject.GetComponent<HealthController>();
        if (health == null)
        {
            Debug.LogWarning("[Cheat] На персонаже нет HealthController.");
            return;
        }
        health.ApplyDamage(damage);

        // Без этого не понять, действует ли цифра вообще (мирный режим, неуязвимость, смерть).
        Debug.Log(
            $"[Cheat] player.hurt: #{player.joinOrder} {player.name} " +
            $"({(player.isConnected ? "в игре" : "не в сети")}) — здоровье {player.health:0}" +
            (player.isAlive ? string.Empty : ", мёртв") + ".");
    }

    [CheatCommand("session.players", "Список игроков партии (только хост)")]
    private static void Players(string[] args)
    {
        // This is the same host check as in TryGetPlayer, repeated because this command takes no
        // player number.
        var session = (NetworkManager.singleton as GameNetworkManager)?.Session;
        if (!NetworkServer.active || session?.State == null)
        {
            Debug.LogWarning("[Cheat] session.players работает только на хосте.");
            return;
        }
        foreach (var player in session.State.players)
        {
            Debug.Log(
                $"[Cheat] #{player.joinOrder} {player.name} {player.playerId}: " +
                $"{(player.isConnected ? "в игре" : "не в сети")}, " +
                $"{(player.isAlive ? $"{player.health:0} HP" : "мёртв")}, " +
                $"энергия {player.energy:0.0}, в карманах {player.pockets.Count}, гемов {player.gemBag.Count}, " +
                $"позиция {player.position}, хижина {player.hutId}");
        }
        // After the list, the session log path is printed so the entries can be compared with that
        // file.
        Debug.Log($"[Cheat] Журнал партии: {session.Log.FilePath}");
    }

    [CheatCommand("net.fakeversion", "Подменить версию сборки клиента при подключении (проверка отказа): net.fakeversion <версия>, без аргумента — сброс")]
    private static void FakeVersion(string[] args)
    {
        // Any argument becomes the override, and with no argument it is set to null, which the log
        // reports as a reset.
        SessionAuthenticator.BuildVersionOverride = args.Length > 0 ? args[0] : null;
        Debug.Log(args.Length > 0
            ? $"[Cheat] При следующем подключении клиент назовёт версию «{args[0]}» (настоящая {Application.version})."
            : $"[Cheat] Подмена версии сброшена, версия {Application.version}.");
    }

    [CheatCommand("net.fakesoundlib", "Отправлять при подключении чужой хэш библиотеки звуков (проверка отказа): net.fakesoundlib — переключить")]
    private static void FakeSoundLibrary(string[] args)
    {
        // This is a pure toggle, and any arguments are ignored.
        SessionAuthenticator.FakeSoundLibraryHash = !SessionAuthenticator.FakeSoundLibraryHash;
        Debug.Log(SessionAuthenticator.FakeSoundLibraryHash
            ? "[Cheat] При следующем подключении клиент пришлёт неверный хэш SoundLibrary."
            : "[Cheat] Подмена хэша SoundLibrary выключена.");
    }

    private static bool TryGetPlayer(string[] args, out GameSession session, out PlayerState player)
    {
        session = (NetworkManager.singleton as GameNetworkManager)?.Session;
        player = null;
        if (!NetworkServer.active || session?.State == null)
        {
            Debug.LogWarning("[Cheat] Команда работает только на хосте.");
            return false;
        }
        if (args.Length < 1 || !int.TryParse(args[0], out var joinOrder))
        {
            Debug.LogWarning("[Cheat] Укажите номер подключения игрока (см. F3 или session.players).");
            return false;
        }
        // A linear scan returns the first player with that join order, so "player.hurt 2 30" picks
        // the player whose joinOrder is 2, not the second entry in the list.
        foreach (var candidate in session.State.players)
        {
            if (candidate.joinOrder == joinOrder)
            {
                player = candidate;
                return true;
            }
        }
        Debug.LogWarning($"[Cheat] Игрока с номером {joinOrder} нет.");
        return false;
    }
}
