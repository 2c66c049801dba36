using UnityEngine;

/// <summary>
/// Центральный менеджер сохранений.
/// Персистентный синглтон: живёт всё время работы приложения, переживает смену сцен.
/// Отвечает только за транспорт — сами данные описаны в SaveData.
/// </summary>
public class SaveManager : MonoBehaviour
{
    public static SaveManager Instance { get; private set; }

    [SerializeField] private SaveProviderKind providerKind = SaveProviderKind.Local;

    /// <summary>Текущее состояние в памяти. Все системы играют против этого объекта.</summary>
    public SaveData Current { get; private set; }

    private ISaveProvider provider;

    private void Awake()
    {
        // A second copy destroys its own GameObject and returns before touching Instance, so the
        // first loaded manager and its provider stay in charge.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
        DontDestroyOnLoad(gameObject);

        // The provider must exist before Load, which calls it straight away; the kind is read once
        // here, so changing providerKind at runtime has no effect.
        provider = CreateProvider(providerKind);
        Load();
    }

    private static ISaveProvider CreateProvider(SaveProviderKind kind)
    {
        // Any kind other than SteamCloud, including values added later, falls back to the local
        // file "save.json".
        return kind switch
        {
            SaveProviderKind.SteamCloud => new SteamCloudSaveProvider(),
            _ => new LocalFileSaveProvider("save.json"),
        };
    }

    /// <summary>
    /// Загрузка: из файла, если есть; иначе новое состояние с правилами по умолчанию.
    /// </summary>
    public void Load()
    {
        if (provider.TryLoad(out var loaded))
        {
            Current = loaded;
        }
        else
        {
            Debug.Log("[Save] Сохранение не найдено — создаю новое по умолчанию.");
            // A failed or missing load still leaves Current non-null, so callers can use it right
            // after Awake without checks.
            Current = new SaveData();
        }
    }

    /// <summary>Сохранить текущее состояние.</summary>
    public void Save()
    {
        provider.Save(Current);
    }

    /// <summary>Полный сброс: удалить сохранение и вернуть значения по умолчанию.</summary>
    public void Wipe()
    {
        // The stored data is deleted before Current is replaced, so a Save between these steps
        // cannot happen and the defaults are only in memory until the next Save.
        provider.Delete();
        Current = new SaveData();
        Debug.Log("[Save] Данные сброшены к значениям по умолчанию.");
    }

    // ------------------------------------------------------------------ //
    // Тесты                                                               //
    // ------------------------------------------------------------------ //

    [ContextMenu("Test: Add 100 Currency And Save")]
    private void TestAddCurrencyAndSave()
    {
        Current.currency += 100;
        Save();
        Debug.Log($"[Save] Тестовое начисление: currency = {Current.currency}");
    }
}
