// The match scene and the prefabs, built in code as the game's scene and prefab assets would hold them.
using System.Reflection;
using Mirror;
using UnityEngine;

public static class MatchScene
{
    public const string Name = "Match";

    /// <summary>Builds the scene: the network manager object with its transport and the game's managers.</summary>
    public static void Build(int port)
    {
        if (NetworkManager.singleton != null) return; // kept by DontDestroyOnLoad across scene loads

        var managerObject = new GameObject("NetworkManager");
        managerObject.SetActive(false);
        var transport = managerObject.AddComponent<TcpTransport>();
        if (port > 0) transport.Port = (ushort)port;
        var manager = managerObject.AddComponent<GameNetworkManager>();
        manager.transport = transport;
        managerObject.AddComponent<SessionAuthenticator>();
        managerObject.AddComponent<DevAutoStartHost>();
        managerObject.AddComponent<DebugPanel>();
        managerObject.AddComponent<CheatConsole>();
        managerObject.AddComponent<SaveManager>();
        managerObject.SetActive(true);
    }

    /// <summary>Sets a serialized field, as the inspector would.</summary>
    static void Set(object component, string field, object value) =>
        component.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .SetValue(component, value);
}
