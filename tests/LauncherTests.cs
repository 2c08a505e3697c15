using System.IO;
using System.IO.Compression;
using System.Net;
using Xunit;

namespace WebViewLauncher.Tests;

public class LauncherTests
{
    private const string Launch = "{\"command\":\"launch-game\",\"username\":\"Steve\",\"memory\":2}";

    [Fact]
    public void StartsWithDefaultsReportsErrorsMinimizesAndCloses()
    {
        using var launcher = new Launcher();
        // No config file was written, so the page keeps its defaults.
        launcher.WaitFor("value=\"Player\"");
        launcher.WaitFor("value=\"4\"");
        launcher.WaitForWindow("Normal");

        // A null memory makes GetInt32 throw in the message handler. That error is posted with the
        // "ERROR: " prefix.
        launcher.Send("{\"command\":\"launch-game\",\"username\":\"Steve\",\"memory\":null}");
        launcher.WaitFor("\"message\":\"ERROR: ");
        launcher.Send(Launch);
        // Nothing is installed, so the search falls back to "1.20.1". The stub's missing-version
        // error comes back through LaunchGame's Thai prefix.
        launcher.WaitFor("\"message\":\"เกิดข้อผิดพลาด: Version not installed: 1.20.1\"");

        launcher.Send("{\"command\":\"minimize\"}");
        launcher.WaitForWindow("Iconic");
        launcher.Send("{\"command\":\"close\"}");
        Assert.True(launcher.ExitsCleanly());
    }

    [Fact]
    public void LaunchSavesSettingsSyncsModsAndRunsTheGameWhileHidden()
    {
        using var launcher = new Launcher("Alex\n8", game: true);
        launcher.WaitFor("value=\"Alex\"");
        launcher.WaitFor("value=\"8\"");
        launcher.WaitForWindow("Normal");

        using var server = ServePatch();
        launcher.Send(Launch);
        // The progress message for the last file checked.
        launcher.WaitFor("\"type\":\"progress\",\"total\":2,\"current\":2");
        launcher.WaitFor("(Launching)");
        // While the game runs the launcher is hidden, so xprop finds no window.
        launcher.WaitForWindow("not found");
        launcher.WaitFor("(Ready to Play)");
        launcher.WaitForWindow("Normal");

        Assert.Equal(new[] { "Steve", "2" }, File.ReadAllLines(Path.Combine(launcher.Minecraft, "launcher_config.txt")));
        Assert.Equal("mod", File.ReadAllText(Path.Combine(launcher.Minecraft, "mods", "survival.jar")));
        Assert.False(File.Exists(Path.Combine(launcher.Minecraft, "patch.zip")));
        // The "../outside.txt" entry resolves outside .minecraft and must be skipped.
        Assert.False(File.Exists(Path.Combine(launcher.Minecraft, "..", "outside.txt")));
        var log = File.ReadAllText(Path.Combine(launcher.Minecraft, "logs", "latest.log"));
        Assert.Contains("Setting user: Steve", log);
        // The 2 GB in the message, not the saved 8, sets the heap: 2 * 1024 = 2048.
        Assert.Contains("-Xmx2048m", log);
    }

    [Fact]
    public void LaunchPicksForge1201AndGoesOnWithThePatchServerDown()
    {
        using var launcher = new Launcher(game: true);
        // Decoys: one name lacks "forge" and the other lacks "1.20.1", so neither may be picked
        // over the installed Forge 1.20.1. No patch server runs in this test.
        foreach (var other in new[] { "1.20.1", "1.19.2-forge-43.0.0" })
        {
            Directory.CreateDirectory(Path.Combine(launcher.Minecraft, "versions", other));
            File.WriteAllText(Path.Combine(launcher.Minecraft, "versions", other, other + ".json"), "{\"mainClass\":\"Game\"}");
        }

        launcher.Send(Launch);
        launcher.WaitFor("(Ready to Play)");
        Assert.Contains("Setting user: Steve", File.ReadAllText(Path.Combine(launcher.Minecraft, "logs", "latest.log")));
    }

    // Serves patch.zip, holding mods/survival.jar and ../outside.txt, once on localhost:8000
    private static HttpListener ServePatch()
    {
        var listener = new HttpListener();
        listener.Prefixes.Add("http://localhost:8000/");
        listener.Start();
        // Only one request is answered, since BeginGetContext is called once.
        listener.BeginGetContext(result =>
        {
            var response = listener.EndGetContext(result).Response;
            using (var archive = new ZipArchive(response.OutputStream, ZipArchiveMode.Create))
            {
                foreach (var name in new[] { "mods/survival.jar", "../outside.txt" })
                {
                    using var mod = new StreamWriter(archive.CreateEntry(name).Open());
                    mod.Write("mod");
                }
            }
            response.Close();
        }, null);
        return listener;
    }
}
