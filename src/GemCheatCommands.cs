/*
 * Console cheat commands for the gem system, each registered by attribute with its name and help
 * text. Bag and hut commands look up the local player's GemBagController and send changes through
 * its Cmd methods, so the change happens on the server side. Read commands take the game state
 * from the host session when a server is active, and otherwise from the latest received snapshot.
 * gem.spawnall calls the host's gameplay object directly, and net.fakegemparams only flips a
 * static flag on SessionAuthenticator.
 */
using Mirror;
using UnityEngine;

/// <summary>
/// Чит-команды системы гемов. Команды, меняющие состояние партии,
/// работают только на хосте: партия авторитетна у него, клиенту гем привозит
/// снимок. Цвет гемов выбирается по имени («красный») или по индексу цвета (1..4).
/// </summary>
public static class GemCheatCommands
{
    [CheatCommand("bag.show", "Показать сумку для гемов и карманы")]
    static void Show(string[] args)
    {
        GemBagController bag = GetLocalBag();
        if (bag == null) return;

        // Without a claimed hut there is no bag; otherwise the bag is shown as its contents plus
        // count over capacity, e.g. "(3/5)".
        string bagText = bag.HasBag
            ? $"{GemColors.Describe(bag.Bag)} ({bag.Bag.Count}/{bag.Capacity})"
            : "нет — займите хижину";
        // Pockets are an optional component on the same object, and a dash is shown when it is
        // absent.
        InventoryController pockets = bag.GetComponent<InventoryController>();
        string pocketsText = pockets != null ? $"{pockets.Slots.Count}/{pockets.SlotCount}" : "—";

        Debug.Log($"[Cheat] Цвет: {GemColors.Name(bag.PlayerColor)}, хижина #{bag.HutIndex}, счёт {bag.Score}. Сумка: {bagText}. Карманы: {pocketsText}.");
    }

    [CheatCommand("bag.give", "Положить гемы в сумку: bag.give <цвет: красный|синий|жёлтый|пурпурный или 1..4> <количество>")]
    static void Give(string[] args)
    {
        GemBagController bag = GetLocalBag();
        if (bag == null) return;

        if (args.Length < 1 || !GemColors.TryParse(args[0], out GameColor color))
        {
            Debug.LogWarning("[Cheat] Использование: bag.give <красный|синий|жёлтый|пурпурный|1..4> <количество>");
            return;
        }

        // Count defaults to 1 when the second argument is omitted, so "bag.give синий" gives one
        // gem and "bag.give 2 3" gives three. A non-number, zero or a negative value is rejected
        // before anything is sent.
        int count = 1;
        if (args.Length > 1 && (!int.TryParse(args[1], out count) || count < 1))
        {
            Debug.LogWarning("[Cheat] Количество — целое число больше нуля.");
            return;
        }

        // Sends a command to the server, so on a client the bag changes only after the server
        // applies it.
        bag.CmdDebugGiveGems(color, count);
    }

    [CheatCommand("gem.list", "Гемы и слоты по локациям с таймерами восстановления")]
    static void ListGems(string[] args)
    {
        GameState state = GetState(out string source);
        if (state == null) return;

        Debug.Log($"[Cheat] Гемы ({source}, время партии {state.match.gameTime:0.0} с):\n{MatchGameplay.DescribeGems(state)}");
    }

    [CheatCommand("hut.list", "Хижины: цвет, спит ли, владелец, счёт")]
    static void ListHuts(string[] args)
    {
        GameState state = GetState(out string source);
        if (state == null) return;

        Debug.Log($"[Cheat] Хижины ({source}):\n{MatchGameplay.DescribeHuts(state)}");
    }

    [CheatCommand("hut.claim", "Занять хижину: hut.claim <номер 0..3>.")]
    static void Claim(string[] args)
    {
        GemBagController bag = GetLocalBag();
        if (bag == null) return;

        // Only integer parsing is checked here, and the index goes to the server command as typed.
        if (args.Length < 1 || !int.TryParse(args[0], out int hutIndex))
        {
            Debug.LogWarning("[Cheat] Использование: hut.claim <номер>, номера — в hut.list.");
            return;
        }

        bag.CmdDebugClaimHut(hutIndex);
    }

    [CheatCommand("gem.spawnall", "Заполнить гемами все пустые активные слоты (только на хосте)")]
    static void SpawnAll(string[] args)
    {
        // The null-conditional chain yields null if the manager is not a GameNetworkManager or if
        // it has no session.
        MatchGameplay gameplay = (NetworkManager.singleton as GameNetworkManager)?.Session?.Gameplay;
        // Both an active server and a gameplay object are required, otherwise the command warns
        // and does nothing.
        if (!NetworkServer.active || gameplay == null)
        {
            Debug.LogWarning("[Cheat] gem.spawnall работает только на хосте.");
            return;
        }

        // FillAllSlots returns the number of slots it filled, and that number is logged.
        Debug.Log($"[Cheat] Заполнено слотов: {gameplay.FillAllSlots()}.");
    }

    [CheatCommand("net.fakegemparams", "Отправлять при подключении чужой хэш параметров гемов (проверка отказа): net.fakegemparams — переключить")]
    static void FakeGemParameters(string[] args)
    {
        // Each call inverts the flag, so running the command twice restores the previous
        // behaviour.
        SessionAuthenticator.FakeGemParametersHash = !SessionAuthenticator.FakeGemParametersHash;
        Debug.Log(SessionAuthenticator.FakeGemParametersHash
            ? "[Cheat] При следующем подключении клиент пришлёт неверный хэш MatchGemParameters."
            : "[Cheat] Подмена хэша MatchGemParameters выключена.");
    }

    /// <summary>Источник состояния для команд чтения — хост (авторитет) или клиент (снимок онлайн).</summary>
    static GameState GetState(out string source)
    {
        GameNetworkManager manager = NetworkManager.singleton as GameNetworkManager;
        // The host's own state is preferred even when snapshots also exist, because it is the
        // authoritative one.
        if (manager != null && NetworkServer.active && manager.Session?.State != null)
        {
            source = "хост";
            return manager.Session.State;
        }
        // A client falls back to the newest snapshot, which can lag behind the host.
        if (manager != null && manager.Snapshots.Latest != null)
        {
            source = "из последнего снимка";
            return manager.Snapshots.Latest.Snapshot.state;
        }

        // Source is null only together with a null state, and callers return on a null state, so
        // they never print it.
        source = null;
        Debug.LogWarning("[Cheat] Нет состояния партии: не хост и снимков ещё не было.");
        return null;
    }

    static GemBagController GetLocalBag()
    {
        // Local is null before the player object exists or if the prefab lacks the component. The
        // warning covers both cases, and callers stop on null.
        GemBagController bag = GemBagController.Local;
        if (bag == null)
            Debug.LogWarning("[Cheat] Локальный игрок с GemBagController не найден — вы подключены? Пересоберите префаб игрока (Tools/Player/Build Capsule Player Prefab).");
        return bag;
    }
}
