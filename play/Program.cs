// The start: does Unity's part for the game's scripts. Builds the match scene in code, runs the player loop at the
// pace of the frame-rate settings (vSync: a 60 Hz display) and reads stdin: `!` lines stand for the keyboard, mouse
// and screen, every other line is typed into the cheat console. End of input quits through Application.Quit.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

public static class Program
{
    public static int Main(string[] args)
    {
        int port = 0;
        int index = Array.IndexOf(args, "-port");
        if (index >= 0 && index + 1 < args.Length) int.TryParse(args[index + 1], out port);
        SceneManager.RegisterScene(MatchScene.Name, () => MatchScene.Build(port));
        MatchScene.Build(port);

        var script = new StdinScript();
        var clock = Stopwatch.StartNew();
        double last = 0;
        while (!PlayerLoop.QuitRequested)
        {
            double now = clock.Elapsed.TotalSeconds;
            float delta = (float)Math.Min(now - last, 0.1);
            last = now;
            PlayerLoop.RunFrame(delta);
            script.Step(delta);
            // As Unity: vSync follows a 60 Hz display, else targetFrameRate paces the frames; -1 runs them as they come.
            double frame = QualitySettings.vSyncCount > 0 ? QualitySettings.vSyncCount / 60.0
                : Application.targetFrameRate > 0 ? 1.0 / Application.targetFrameRate : 0;
            double sleep = frame - (clock.Elapsed.TotalSeconds - now);
            if (sleep > 0) Thread.Sleep(TimeSpan.FromSeconds(sleep));
        }
        return 0;
    }
}

/// <summary>Turns stdin lines into key presses, mouse moves, clicks, screen dumps and console commands.</summary>
public sealed class StdinScript
{
    readonly BlockingCollection<string> lines = new BlockingCollection<string>();
    readonly Dictionary<Key, float> held = new Dictionary<Key, float>();
    float waiting;

    public StdinScript()
    {
        var reader = new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null) lines.Add(line);
            lines.CompleteAdding();
        }) { IsBackground = true };
        reader.Start();
    }

    public void Step(float delta)
    {
        bool released = false;
        foreach (Key key in new List<Key>(held.Keys))
        {
            held[key] -= delta;
            if (held[key] > 0) continue;
            held.Remove(key);
            Keyboard.current.SetKeyDown(key, false);
            released = true;
        }
        if (waiting > 0)
        {
            waiting -= delta;
            return;
        }
        // A key let go stays up for a frame, so that the next line's press of it is a press of its own.
        if (released) return;
        if (lines.TryTake(out string line)) Run(line.Trim());
        else if (lines.IsCompleted && held.Count == 0) Application.Quit();
    }

    void Run(string line)
    {
        if (line.Length == 0) return;
        if (!line.StartsWith("!"))
        {
            CheatConsole.Instance?.Execute(line);
            return;
        }
        string[] parts = line.Substring(1).Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        string rest = parts.Length > 1 ? parts[1] : "";
        string[] words = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        switch (parts[0])
        {
            case "press": Hold(words[0], 0.001f); break;
            case "hold": Hold(words[0], Seconds(words, 1)); break;
            case "wait": waiting = Seconds(words, 0); break;
            case "mouse": Mouse.current.AddDelta(new Vector2(Seconds(words, 0), Seconds(words, 1))); break;
            case "click": GUI.QueueClick(rest); waiting = 0.05f; break;
            case "screen": Console.WriteLine(string.Join("\n", GUI.ScreenText)); break;
            default: Console.WriteLine($"Неизвестная строка: {line}"); break;
        }
    }

    void Hold(string name, float seconds)
    {
        if (!Enum.TryParse(name, true, out Key key))
        {
            Console.WriteLine($"Неизвестная клавиша: {name}");
            return;
        }
        Keyboard.current.SetKeyDown(key, true);
        held[key] = seconds;
    }

    static float Seconds(string[] words, int index) =>
        index < words.Length && float.TryParse(words[index], NumberStyles.Float, CultureInfo.InvariantCulture, out float value) ? value : 0f;
}
