using System.Text;
using Steamworks;
using UnityEngine;

/// <summary>Сохранение в Steam Cloud: тот же JSON, что и в локальном файле, через удалённое хранилище Steam.</summary>
public class SteamCloudSaveProvider : ISaveProvider
{
    private const string FileName = "save.json";

    public bool TryLoad(out SaveData data)
    {
        data = null;
        byte[] bytes = SteamRemoteStorage.FileRead(FileName);
        return bytes != null && LocalFileSaveProvider.TryParse(Encoding.UTF8.GetString(bytes), "Steam Cloud/" + FileName, out data);
    }

    public void Save(SaveData data)
    {
        if (!SteamRemoteStorage.FileWrite(FileName, Encoding.UTF8.GetBytes(JsonUtility.ToJson(data, true))))
            Debug.LogWarning("[Save] Steam Cloud не принял сохранение.");
    }

    public void Delete()
    {
        SteamRemoteStorage.FileDelete(FileName);
    }
}
