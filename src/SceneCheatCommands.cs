/*
 * One command that loads a named scene by one of two routes. With an active server it asks
 * SceneReadinessBarrier to load the scene for all players; otherwise it calls the local
 * SceneLoader directly.
 */
using Mirror;
using UnityEngine;

public static class SceneCheatCommands
{
    [CheatCommand("scene.load", "Загрузить сцену: scene.load <имя>. На сервере — синхронно всем через readiness-barrier, иначе — локально напрямую, минуя сеть.")]
    private static void Load(string[] args)
    {
        if (args.Length < 1)
        {
            Debug.LogWarning("[Cheat] Использование: scene.load <имя сцены>");
            return;
        }

        // The name is passed on unchecked, so an unknown scene only shows up as an error inside
        // the barrier or the loader.
        var sceneName = args[0];

        // The route depends only on whether a server is active, so a host also goes through the
        // barrier.
        if (NetworkServer.active)
        {
            if (SceneReadinessBarrier.Instance == null)
            {
                Debug.LogWarning("[Cheat] SceneReadinessBarrier не найден в сцене.");
                return;
            }
            SceneReadinessBarrier.Instance.ServerRequestSceneLoad(sceneName);
        }
        else
        {
            // No active server, so skip the network barrier and drive the local SceneLoader directly.
            if (SceneLoader.Instance == null)
            {
                Debug.LogWarning("[Cheat] SceneLoader не найден в сцене.");
                return;
            }
            Debug.Log("[Cheat] Не сервер — загружаю локально напрямую, без сети (минуя обычный флоу).");
            SceneLoader.Instance.LoadScene(sceneName, null);
        }
    }
}
