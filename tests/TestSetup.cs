using System;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

// The engine stand-in and the game's singletons are process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class TestSetup
{
    /// <summary>Every test run keeps its saves, prefs and logs in a fresh folder.</summary>
    [ModuleInitializer]
    internal static void UseFreshDataFolder() =>
        Environment.SetEnvironmentVariable("GAME_DATA_DIR",
            Directory.CreateTempSubdirectory("game-tests-").FullName);

    /// <summary>What the game printed (Debug.Log goes to stdout) while the action ran.</summary>
    public static string Output(Action action)
    {
        TextWriter previous = Console.Out;
        var writer = new StringWriter();
        Console.SetOut(writer);
        try { action(); }
        finally { Console.SetOut(previous); }
        return writer.ToString();
    }
}
