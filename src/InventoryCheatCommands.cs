/*
 * Console commands for the local player's InventoryController. A shared helper finds the component
 * on NetworkClient.localPlayer and warns when the player or the component is missing. The commands
 * then call its Cmd-prefixed methods.
 */
using Mirror;
using UnityEngine;

public static class InventoryCheatCommands
{
    private static InventoryController GetLocalInventory()
    {
        var localPlayer = NetworkClient.localPlayer;
        if (localPlayer == null)
        {
            Debug.LogWarning("[Cheat] Локальный игрок не найден — вы подключены? (net.forcehost/net.forceclient)");
            return null;
        }

        var inventory = localPlayer.GetComponent<InventoryController>();
        if (inventory == null)
        {
            Debug.LogWarning("[Cheat] На локальном игроке нет InventoryController.");
        }
        return inventory;
    }

    [CheatCommand("inv.give", "Выдать предмет: inv.give <itemId> <count>")]
    private static void Give(string[] args)
    {
        var inventory = GetLocalInventory();
        if (inventory == null) return;
        // Both arguments are required, but only the count is parsed as an int; the item id is
        // passed through as typed, so "inv.give test_item 3" sends ("test_item", 3).
        if (args.Length < 2 || !int.TryParse(args[1], out var count))
        {
            Debug.LogWarning("[Cheat] Использование: inv.give <itemId> <count>, например inv.give test_item 3");
            return;
        }
        inventory.CmdGiveItem(args[0], count);
    }

    [CheatCommand("inv.clear", "Очистить инвентарь")]
    private static void Clear(string[] args)
        => GetLocalInventory()?.CmdClear();
}
