/*
 * Console commands that start, join and stop networking through the GameNetworkManager singleton,
 * keep a default join address in PlayerPrefs, and set simulated transport latency. The address
 * flows from net.setaddress into PlayerPrefs and is read back by net.forceclient when no address
 * is given, falling back to localhost. net.simlag works on the base NetworkManager, needs a
 * LatencySimulation component on the same object, and writes the delay through reflection.
 */
using System.Linq;
using System.Reflection;
using Mirror;
using UnityEngine;

public static class NetCheatCommands
{
    /// <summary>
    /// This key is shared by SetAddress and GetDefaultAddress; both must use the same string or the
    /// saved address is never read back.
    /// </summary>
    private const string DefaultAddressPrefsKey = "NetCheat_DefaultAddress";

    [CheatCommand("net.forcehost", "Принудительно запустить как Host")]
    private static void ForceHost(string[] args)
    {
        var manager = NetworkManager.singleton as GameNetworkManager;
        if (manager == null)
        {
            Debug.LogWarning("[Cheat] GameNetworkManager не найден в сцене.");
            return;
        }

        manager.StartHost();
        Debug.Log("[Cheat] net.forcehost выполнен.");
    }

    [CheatCommand("net.forceclient", "Подключиться как клиент: net.forceclient <адрес> (без аргумента — адрес из net.setaddress, иначе localhost)")]
    private static void ForceClient(string[] args)
    {
        var manager = NetworkManager.singleton as GameNetworkManager;
        if (manager == null)
        {
            Debug.LogWarning("[Cheat] GameNetworkManager не найден в сцене.");
            return;
        }

        // An explicit argument always takes precedence over the stored default.
        var address = args.Length > 0 ? args[0] : GetDefaultAddress();
        manager.StartClient(address);
        Debug.Log($"[Cheat] net.forceclient выполнен: address={address}");
    }

    [CheatCommand("net.setaddress", "Сохранить адрес по умолчанию для net.forceclient: net.setaddress <адрес>")]
    private static void SetAddress(string[] args)
    {
        // Blank or whitespace-only addresses are rejected, so an empty address is never stored.
        if (args.Length < 1 || string.IsNullOrWhiteSpace(args[0]))
        {
            Debug.LogWarning("[Cheat] Использование: net.setaddress <адрес>, например net.setaddress 203.0.113.3");
            return;
        }
        PlayerPrefs.SetString(DefaultAddressPrefsKey, args[0]);
        // PlayerPrefs.Save writes to disk immediately, so the address persists across restarts.
        PlayerPrefs.Save();
        Debug.Log($"[Cheat] net.setaddress сохранён: {args[0]}");
    }

    private static string GetDefaultAddress() => PlayerPrefs.GetString(DefaultAddressPrefsKey, "localhost");

    [CheatCommand("net.disconnect", "Остановить текущую сетевую сессию (host/client/server)")]
    private static void ForceDisconnect(string[] args)
    {
        var manager = NetworkManager.singleton as GameNetworkManager;
        if (manager == null)
        {
            Debug.LogWarning("[Cheat] GameNetworkManager не найден в сцене.");
            return;
        }

        manager.Disconnect();
        Debug.Log("[Cheat] net.disconnect выполнен.");
    }

    [CheatCommand("net.simlag", "Задержка в мс на транспорте: net.simlag <мс>. Требует компонент LatencySimulation на NetworkManager.")]
    private static void SimLag(string[] args)
    {
        // The argument is validated before the manager lookup, so bad input gets usage text even
        // when no NetworkManager is in the scene.
        if (args.Length < 1 || !int.TryParse(args[0], out var ms))
        {
            Debug.LogWarning("[Cheat] Использование: net.simlag <мс>, например net.simlag 150");
            return;
        }

        // Only the base NetworkManager is needed here, unlike the other commands in this class,
        // which require GameNetworkManager.
        var manager = NetworkManager.singleton;
        if (manager == null)
        {
            Debug.LogWarning("[Cheat] NetworkManager не найден в сцене.");
            return;
        }

        var sim = manager.GetComponent<LatencySimulation>();
        if (sim == null)
        {
            Debug.LogWarning(
                "[Cheat] Компонент LatencySimulation не найден на NetworkManager. " +
                "Добавьте его вручную в инспекторе (он оборачивает основной Transport) и назначьте в поле Transport у NetworkManager, " +
                "затем повторите команду.");
            return;
        }

        // Ищем через рефлексию по имени, чтобы не привязываться к точному имени поля в разных версиях пакета.
        var latencyField = sim.GetType()
            .GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
            // The name ends in "latency", so a field such as a latency spike multiplier is not taken.
            .FirstOrDefault(f => f.Name.ToLowerInvariant().EndsWith("latency"));

        // With no matching field the command stops before any value is written.
        if (latencyField == null)
        {
            Debug.LogWarning("[Cheat] Не найдено публичное поле с именем, оканчивающимся на 'latency', на LatencySimulation — откройте компонент в инспекторе и проверьте точное название поля вручную.");
            return;
        }

        // Convert.ChangeType adapts the int to the field's declared type, so 150 becomes 150f for
        // a float field; the number is written as typed, with no unit conversion.
        latencyField.SetValue(sim, System.Convert.ChangeType(ms, latencyField.FieldType));
        Debug.Log($"[Cheat] net.simlag выполнен: {latencyField.Name} = {ms} (мс)");
    }
}
