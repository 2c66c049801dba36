/*
 * Compares a loaded SaveData's schema version with CurrentSchemaVersion. Null or current data is
 * left alone. Any other version is logged, and its number is set to the current one without
 * changing other fields.
 */
using UnityEngine;

/// <summary>
/// Миграция сохранений между версиями схемы.
/// </summary>
public static class SaveMigrator
{
    public const int CurrentSchemaVersion = 1;

    public static void Migrate(ref SaveData data)
    {
        if (data == null)
            return;

        if (data.schemaVersion == CurrentSchemaVersion)
            return;

        Debug.LogWarning(
            $"[Save] Схема сохранения устарела: {data.schemaVersion} -> {CurrentSchemaVersion}. " +
            "Миграция ещё не реализована — данные используются как есть.");

        data.schemaVersion = CurrentSchemaVersion;
    }
}
