/*
 * Stores SaveData as indented JSON in one file under Application.persistentDataPath, named by the
 * constructor. Loading returns false when the file is absent or its text does not parse. TryParse
 * is also open to other callers in the assembly, and it passes every result through SaveMigrator
 * before reporting success.
 */
using System;
using System.IO;
using UnityEngine;

/// <summary>Сохранение в JSON-файле в persistentDataPath.</summary>
public class LocalFileSaveProvider : ISaveProvider
{
    private readonly string path;

    public LocalFileSaveProvider(string fileName)
    {
        path = Path.Combine(Application.persistentDataPath, fileName);
    }

    public bool TryLoad(out SaveData data)
    {
        data = null;
        return File.Exists(path) && TryParse(File.ReadAllText(path), path, out data);
    }

    public void Save(SaveData data)
    {
        File.WriteAllText(path, JsonUtility.ToJson(data, true));
    }

    public void Delete()
    {
        if (File.Exists(path)) File.Delete(path);
    }

    /// <summary>JSON сохранения → SaveData, приведённое к текущей схеме; битое — false.</summary>
    internal static bool TryParse(string json, string source, out SaveData data)
    {
        try
        {
            data = JsonUtility.FromJson<SaveData>(json);
        }
        catch (Exception e)
        {
            Debug.LogWarning($"[Save] Сохранение {source} не читается: {e.Message}");
            data = null;
        }
        // Migrate receives the result by ref and may replace it, so success is judged only after
        // it returns.
        SaveMigrator.Migrate(ref data);
        if (data != null) Debug.Log($"[Save] Загружено: {source}");
        return data != null;
    }
}
