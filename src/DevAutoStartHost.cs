/*
 * Starts a host through the scene's GameNetworkManager when the component starts, unless
 * networking is already running.
 */
using Mirror;
using UnityEngine;

public class DevAutoStartHost : MonoBehaviour
{
    private void Start()
    {
        // Returns early if a server or client is already active, so no second start is attempted.
        if (NetworkServer.active || NetworkClient.active) return;

        var manager = NetworkManager.singleton as GameNetworkManager;
        if (manager == null)
        {
            Debug.LogWarning("[Dev] DevAutoStartHost: GameNetworkManager не найден в сцене.");
            return;
        }

        Debug.Log("[Dev] Автозапуск хоста.");
        manager.StartHost();
    }
}
