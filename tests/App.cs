using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// CursorRelay.exe started under Mono with the stand-ins: its own home, input file and simulated iPad.
sealed class App : IDisposable
{
    /// <summary>
    /// A fresh folder per run keeps HOME, the input file and the iPad file apart between tests.
    /// </summary>
    readonly string folder = Path.Combine(Path.GetTempPath(), "CursorRelay." + Guid.NewGuid().ToString("N"));
    readonly Process process;
    readonly List<string> events = new List<string>();
    public string Output = "";

    public App(string arguments = "", string radio = "On")
    {
        Directory.CreateDirectory(folder);
        // The input file exists, empty, before the program starts.
        File.WriteAllText(InputPath, "");
        var start = new ProcessStartInfo("mono", "CursorRelay.exe " + arguments)
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
            WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
        };
        start.EnvironmentVariables["HOME"] = folder;
        start.EnvironmentVariables["INPUT_STUB"] = InputPath;
        start.EnvironmentVariables["BLUETOOTH_STUB_IPAD"] = IPadPath;
        start.EnvironmentVariables["BLUETOOTH_STUB_RADIO"] = radio;
        process = Process.Start(start);
        process.ErrorDataReceived += (sender, e) => { if (e.Data != null) lock (events) events.Add(e.Data); };
        process.BeginErrorReadLine();
    }

    string InputPath { get { return Path.Combine(folder, "input"); } }
    string IPadPath { get { return Path.Combine(folder, "ipad"); } }
    public string Errors { get { lock (events) return string.Join("\n", events); } }

    public int Exit()
    {
        // Output is drained before WaitForExit so a full pipe cannot stall the exit.
        Output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return process.ExitCode;
    }

    // Writes input lines and returns what the input stand-in says of each: "passed" or "swallowed".
    public string[] Send(params string[] lines)
    {
        int before;
        // Counting first means only the verdicts for these lines are read.
        lock (events) before = events.Count;
        File.AppendAllText(InputPath, string.Join("\n", lines) + "\n");
        Wait(() => { lock (events) return events.Count >= before + lines.Length; });
        lock (events) return events.Skip(before).Take(lines.Length).Select(line => line.Split(' ').Last()).ToArray();
    }

    // Sends the lines again until the one at index is swallowed: the program has seen the iPad ready.
    public void SendUntilSwallowed(int index, params string[] lines)
    {
        for (int i = 0; Send(lines)[index] != "swallowed"; i++)
        {
            Assert.True(i < 60, "the program never began sharing");
            Thread.Sleep(250);
        }
    }

    // The lines that the simulated iPad has received, once there are count of them.
    public string[] IPad(int count)
    {
        Func<string[]> read = () => File.Exists(IPadPath) ? File.ReadAllLines(IPadPath) : new string[0];
        Wait(() => read().Length >= count);
        // The extra pause lets surplus lines arrive, so the caller's exact comparison catches
        // them.
        Thread.Sleep(300);
        return read();
    }

    public static void Wait(Func<bool> done)
    {
        for (int i = 0; !done(); i++)
        {
            // 200 tries of 50 ms give about 10 seconds.
            Assert.True(i < 200, "timed out");
            Thread.Sleep(50);
        }
    }

    public void Dispose()
    {
        if (!process.HasExited) process.Kill();
        process.WaitForExit();
        Directory.Delete(folder, true);
    }
}
