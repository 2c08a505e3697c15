using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace WebViewLauncher.Tests;

// The launcher started as the README starts it, with an ApplicationData of its own,
// talked to through the WebView2 stand-in's standard input and output
public sealed class Launcher : IDisposable
{
    private static readonly string Build = AppDomain.CurrentDomain.BaseDirectory;
    private readonly Process process;
    private readonly BlockingCollection<string> output = new BlockingCollection<string>();

    public Launcher(string? config = null, bool game = false)
    {
        Directory.CreateDirectory(Minecraft);
        if (config != null) File.WriteAllText(Path.Combine(Minecraft, "launcher_config.txt"), config);
        if (game) Run("sh", $"\"{Build}/../../../../stubs/minecraft/install.sh\"").WaitForExit();

        process = Run("mono", Path.Combine(Build, "WebViewLauncher.exe"));
        process.OutputDataReceived += (sender, e) => output.Add(Regex.Unescape(e.Data ?? ""));
        process.BeginOutputReadLine();
    }

    public string Home { get; } = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

    public string Minecraft => Path.Combine(Home, ".minecraft");

    public bool ExitsCleanly() => process.WaitForExit(30000) && process.ExitCode == 0;

    public void Send(string json) => process.StandardInput.WriteLine(json);

    // Reads the output up to the line that holds the text
    public void WaitFor(string text)
    {
        // Each take waits up to 30 s for the next line. Lines before the match are consumed, so
        // successive WaitFor calls must follow output order.
        while (output.TryTake(out var line, 30000))
        {
            if (line.Contains(text)) return;
        }
        Assert.Fail("Not posted: " + text);
    }

    // WM_STATE of the window, as the window manager sets it: Normal, Iconic, or not found while hidden
    public void WaitForWindow(string state)
    {
        var found = "";
        // Poll every 100 ms, at most 100 times, so about 10 s.
        for (var i = 0; i < 100 && !found.Contains(state); i++)
        {
            Thread.Sleep(100);
            var xprop = Run("xprop", "-name \"Survival Project Launcher\" WM_STATE");
            found = xprop.StandardOutput.ReadToEnd();
        }
        Assert.Contains(state, found);
    }

    private Process Run(string program, string arguments)
    {
        var start = new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
        // Under Mono, ApplicationData follows XDG_CONFIG_HOME, so the launcher's .minecraft lands
        // in this temporary Home.
        start.EnvironmentVariables["XDG_CONFIG_HOME"] = Home;
        return Process.Start(start);
    }

    public void Dispose()
    {
        // Home is removed recursively, including any game files installed into it.
        if (!process.HasExited) process.Kill();
        Directory.Delete(Home, true);
    }
}
