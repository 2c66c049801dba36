/*
 * Two unrelated commands: a host-only forced loot spawn through the LootSpawnManager singleton,
 * and a currency grant that edits the local save data.
 */
using Mirror;
using UnityEngine;

public static class LootCheatCommands
{
    [CheatCommand("loot.spawnall", "Принудительно заспавнить лут по всем точкам (только на хосте/сервере)")]
    private static void SpawnAll(string[] args)
    {
        if (!NetworkServer.active)
        {
            Debug.LogWarning("[Cheat] loot.spawnall работает только на хосте/сервере.");
            return;
        }
        if (LootSpawnManager.Instance == null)
        {
            Debug.LogWarning("[Cheat] LootSpawnManager не найден в сцене.");
            return;
        }
        LootSpawnManager.Instance.ForceSpawnAll();
    }

    [CheatCommand("economy.addmoney", "Начислить валюту: economy.addmoney <amount>")]
    private static void AddMoney(string[] args)
    {
        if (SaveManager.Instance == null)
        {
            Debug.LogWarning("[Cheat] SaveManager не найден в сцене.");
            return;
        }
        // Unlike loot.spawnall there is no server check here, so this works on any instance that
        // has a SaveManager.
        if (args.Length < 1 || !int.TryParse(args[0], out var amount))
        {
            Debug.LogWarning("[Cheat] Использование: economy.addmoney <amount>");
            return;
        }
        // The amount is added as parsed, so a negative value lowers the balance, and Save is
        // called right away so the change is written at once.
        SaveManager.Instance.Current.currency += amount;
        SaveManager.Instance.Save();
        Debug.Log($"[Economy] +{amount}, итого: {SaveManager.Instance.Current.currency}");
    }
}
