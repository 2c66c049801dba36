using System;

/// <summary>Где хранится сохранение.</summary>
public enum SaveProviderKind { Local, SteamCloud }

/// <summary>Данные сохранения игрока (JSON).</summary>
[Serializable]
public class SaveData
{
    public int schemaVersion = SaveMigrator.CurrentSchemaVersion;
    public int currency;
}

/// <summary>Хранилище сохранения: файл, Steam Cloud…</summary>
public interface ISaveProvider
{
    /// <summary>false, если сохранения нет или оно не читается.</summary>
    bool TryLoad(out SaveData data);
    void Save(SaveData data);
    void Delete();
}
