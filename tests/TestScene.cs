using System.Threading;
using Mirror;
using UnityEngine;

/// <summary>The start's scene, built once in this process and hosting on its own port, as the start runs it.</summary>
static class TestScene
{
    public const int Port = 7790;

    public static GameNetworkManager Manager => (GameNetworkManager)NetworkManager.singleton;

    public static void Ensure()
    {
        if (NetworkManager.singleton != null) return;
        MatchScene.Build(Port);
        Run(0.3f);
    }

    /// <summary>Runs the player loop for about that many seconds of real time, at 60 frames a second.</summary>
    public static void Run(float seconds)
    {
        for (float t = 0; t < seconds; t += 1f / 60f)
        {
            PlayerLoop.RunFrame(1f / 60f);
            Thread.Sleep(16);
        }
    }

    /// <summary>Types a line into the cheat console and returns what the game printed.</summary>
    public static string Type(string line) => TestSetup.Output(() => CheatConsole.Instance.Execute(line));
}
