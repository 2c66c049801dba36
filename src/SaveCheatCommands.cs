/*
 * Two commands on the SaveManager singleton, one wiping the save and one printing its current
 * contents; each warns and does nothing when no SaveManager exists.
 */
using UnityEngine;

public static class SaveCheatCommands
{
    [CheatCommand("save.wipe", "Удалить сохранение и сбросить к значениям по умолчанию")]
    private static void Wipe(string[] args)
    {
        if (SaveManager.Instance == null)
        {
            Debug.LogWarning("[Cheat] SaveManager не найден в сцене.");
            return;
        }
        SaveManager.Instance.Wipe();
    }

    [CheatCommand("save.dump", "Вывести текущее состояние сохранения в консоль")]
    private static void Dump(string[] args)
    {
        if (SaveManager.Instance == null)
        {
            Debug.LogWarning("[Cheat] SaveManager не найден в сцене.");
            return;
        }
        // The true argument makes JsonUtility pretty-print the data, so each field lands on its
        // own line in the console.
        var json = JsonUtility.ToJson(SaveManager.Instance.Current, true);
        Debug.Log($"[Save] Текущее состояние:\n{json}");
    }
}
