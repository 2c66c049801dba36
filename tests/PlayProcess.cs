using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

/// <summary>An instance of the start program on this machine, fed stdin lines, its output collected.</summary>
sealed class PlayProcess : IDisposable
{
    readonly Process process;
    readonly List<string> lines = new List<string>();
    public readonly string DataDir;

    public PlayProcess(int port, int? slot = null, string dataDir = null, params (string name, string value)[] environment)
    {
        DataDir = dataDir ?? Directory.CreateTempSubdirectory("game-play-").FullName;
        string args = $"\"{Path.Combine(AppContext.BaseDirectory, "play.dll")}\" -port {port}" + (slot != null ? $" -slot {slot}" : "");
        var start = new ProcessStartInfo("dotnet", args)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
        };
        start.Environment["GAME_DATA_DIR"] = DataDir;
        foreach (var (name, value) in environment) start.Environment[name] = value;
        process = Process.Start(start);
        process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
        process.BeginOutputReadLine();
    }

    public string Output { get { lock (lines) return string.Join("\n", lines); } }

    public void Send(string line) => process.StandardInput.WriteLine(line);

    /// <summary>Waits for a printed line containing the text and returns it; fails with the whole output.</summary>
    public string WaitFor(string text, double seconds = 15)
    {
        var clock = Stopwatch.StartNew();
        while (clock.Elapsed.TotalSeconds < seconds)
        {
            lock (lines)
                foreach (string line in lines) if (line.Contains(text)) return line;
            Thread.Sleep(50);
        }
        throw new TimeoutException($"«{text}» not printed in {seconds} s. Output:\n{Output}");
    }

    /// <summary>Ends the input, as a user closing stdin; the start quits through Application.Quit.</summary>
    public void Quit(double seconds = 10)
    {
        process.StandardInput.Close();
        process.WaitForExit((int)(seconds * 1000));
    }

    public void Kill() => process.Kill(true);

    /// <summary>Stops the process without ending it (SIGSTOP): its sockets stay open and silent.</summary>
    public void Freeze() => Process.Start("kill", $"-STOP {process.Id}").WaitForExit();

    public void Dispose()
    {
        if (!process.HasExited) process.Kill(true);
        process.WaitForExit(5000); // its port is free again for the next test
        process.Dispose();
    }
}
