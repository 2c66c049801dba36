using System.Reflection;
using Mirror;
using UnityEngine;

/// <summary>
/// То, что сессии нужно от транспорта: адреса игроков, настройка на адрес нового хоста и тайм-аут.
/// Транспорт с портом (IP) поддерживает смену хоста; остальные (Steam) — нет.
/// </summary>
public class SessionTransport
{
    readonly Transport transport;
    readonly PortTransport portTransport;

    SessionTransport(Transport transport)
    {
        this.transport = transport;
        portTransport = transport as PortTransport;
    }

    public static SessionTransport For(Transport transport) => new SessionTransport(transport);

    public bool SupportsHostMigration => portTransport != null;

    /// <summary>
    /// Sets the transport's timeout, found by name as transports call it differently: an int in
    /// milliseconds or a float in seconds.
    /// </summary>
    public void ApplyTimeout(float seconds)
    {
        if (transport == null) return;
        foreach (FieldInfo field in transport.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
        {
            if (!field.Name.ToLowerInvariant().Contains("timeout")) continue;
            if (field.FieldType == typeof(int)) field.SetValue(transport, Mathf.RoundToInt(seconds * 1000f));
            else if (field.FieldType == typeof(float)) field.SetValue(transport, seconds);
            else continue;
            Debug.Log($"[Net] Тайм-аут транспорта: {field.Name} = {seconds} с.");
            return;
        }
    }

    public bool TryPrepareHost(PlayerAddress address, out string error)
    {
        if (!CheckAddress(address, out error)) return false;
        portTransport.Port = address.port;
        return true;
    }

    public bool TryPrepareClient(NetworkManager manager, PlayerAddress address, out string error)
    {
        if (!CheckAddress(address, out error)) return false;
        manager.networkAddress = address.host;
        portTransport.Port = address.port;
        return true;
    }

    /// <summary>IP of the connection and the port this transport serves; without a port, no address.</summary>
    public PlayerAddress GetAddress(NetworkConnectionToClient conn)
    {
        if (portTransport == null || conn == null) return default;
        return PlayerAddress.IpPort(conn.address, portTransport.Port);
    }

    bool CheckAddress(PlayerAddress address, out string error)
    {
        if (portTransport == null)
            error = "транспорт без IP-адресов не поддерживает смену хоста";
        else if (address.kind != PlayerAddressKind.IpPort || string.IsNullOrEmpty(address.host))
            error = $"у кандидата нет IP-адреса ({address})";
        else
            error = null;
        return error == null;
    }
}
