using System;
using System.IO;
using Vellevan.Host;
using Vellevan.Tests.Lobby;

namespace Vellevan.Tests.Client;

/// <summary>The game client from its start (examples/Scene, Scene.dll in its own build folder), run as a child process.</summary>
public class SceneTests
{
    [Fact]
    public void AloneJoinsTheSandboxTheHudShowsTheHotbarAndABlockIsPlaced()
    {
        // The test checks only what the Scene program prints in response to these flags, so the
        // awaited and asserted texts must match its output word for word.
        var (code, said) = Scene("-alone", "--seconds", "8", "--wait", "1  grass@0", "--press", "W@0+0.5",
            "--look", "0,-300@0.2", "--press", "rightButton@0.3");
        Assert.Equal(0, code);
        Assert.Contains("[Scene] joined sandbox: world 128 x 64 x 128", said);
        Assert.Contains("[Scene] saw 1  grass", said);
        Assert.Matches(@"\[Scene\] block \d+ \d+ \d+ is now grass", said);
    }

    [Fact]
    public void BenchmarkFliesOverTheServersLevelAndWritesWhatItMeasured()
    {
        using var host = new LocalServer("sandbox");
        using var folder = new Scratch("bench");
        var bench = Path.Combine(folder, "bench.txt");
        // The benchmark's 10 seconds fit inside the client's 60 second run, and the Scene helper
        // still kills the process after 90 s.
        var (code, said) = Scene("-server", $"127.0.0.1:{host.Port}", "-benchmark", bench, "-benchmark-seconds", "10", "--seconds", "60");
        // Passing the output as the message shows what the client printed whenever the exit code
        // is not 0.
        Assert.True(code == 0, said);
        var lines = File.ReadAllLines(bench);
        Assert.Contains("level\tsandbox", lines);
        Assert.Contains(lines, l => l.StartsWith("frame ms\tmedian "));
        // A last line of done shows the file was written to its end, not cut short.
        Assert.Equal("done", lines[^1]);
    }

    [Fact]
    public void ScriptTrialPasses()
    {
        var (code, said) = Scene("-script-trial");
        Assert.Equal(0, code);
        Assert.Contains("[ScriptTrial] passed", said);
    }

    [Fact]
    public void TheMatchMenuOpensByItsKeyAndTheSettingsKeepAChangeInPlayerPrefs()
    {
        // GetTempFileName makes an empty file, so the client starts from no saved settings; the
        // finally removes it even when an assertion fails.
        var prefs = Path.GetTempFileName();
        try
        {
            var (code, said) = Scene("-alone", "--seconds", "20", "--prefs", prefs, "--wait", "1  grass@0", "--press", "Escape@0",
                "--wait", "MENU@0", "--click", "Settings@0", "--click", "Off@0", "--wait", "On@0");
            Assert.Equal(0, code);
            Assert.Contains("[Scene] saw MENU", said);
            Assert.Contains("[Scene] saw On", said);
            // The prefs file is read only after the Scene helper has waited for the client to
            // exit.
            Assert.Contains("i mouse-invert 1", File.ReadAllLines(prefs));
        }
        finally { File.Delete(prefs); }
    }

    [Fact]
    public void TheLobbyJoinsAMatchThroughTheStandIn()
    {
        using var backend = StandIn.Start();
        using var folder = new Scratch("lobby");
        // Runs before the server is started, and the server is then given secrets.json relative to
        // this same folder as its working directory.
        backend.Secrets(folder);
        using var server = Dotnet(Path.Combine(AppContext.BaseDirectory, "VellevanServer.dll"), folder,
            "--secrets", "secrets.json", "--loopback", "--port", "0", "--id", "test-1", "--address", "127.0.0.1", "--cold");
        try
        {
            // Reads the server's output until a line reports heartbeat accepted, or until the
            // stream ends. The client is launched only after this point.
            for (string line; (line = server.StandardOutput.ReadLine()) != null && !line.Contains("heartbeat accepted");) { }
            var (code, said) = Scene("-backend", backend.Url + "/api/game", "--seconds", "30", "--wait", "Pick a nickname@0", "--type", "tester@0", "--click", "Let's go@0",
                "--click", "Choose@0", "--click", "SANDBOX@0", "--click", "Select@0", "--wait", "Everyone is ready@0", "--click", "START@0",
                "--wait", "1  grass@0");
            Assert.Equal(0, code);
            Assert.Contains("[Scene] lobby: Lobby", said);
            Assert.Contains("[Scene] joined sandbox", said);
        }
        finally { server.Kill(); server.WaitForExit(); }
    }
}
