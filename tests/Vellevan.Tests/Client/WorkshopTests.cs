using System;
using System.IO;
using Vellevan.Tests.Lobby;

namespace Vellevan.Tests.Client;

/// <summary>The level workshop from the game's start (examples/Scene --workshop home): a level made by the level tool played
/// through the workshop's install and its dev server, and the lobby's "My games" panel.</summary>
public class WorkshopTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets a fresh folder, and Dispose
    /// removes it.
    /// </summary>
    readonly Scratch home = new("workshop");

    public void Dispose() => home.Dispose();

    [Fact]
    public void ALevelMadeByTheToolIsPlayedThroughTheWorkshop()
    {
        // The tool's guide folder is copied into the home first; Copy recurses into subfolders.
        Copy(Path.Combine(AppContext.BaseDirectory, "guide"), Path.Combine(home, "guide"));
        using (var tool = Dotnet(Path.Combine(AppContext.BaseDirectory, "VellevanTool.dll"), home, "--home", home, "new", "Castle Siege"))
        {
            // WaitForExit returns false after 30 s, which fails the test before the exit code of a
            // still-running process is read.
            Assert.True(tool.WaitForExit(30000));
            Assert.Equal(0, tool.ExitCode);
        }
        // The test expects the tool to have filed the level under castle-siege.
        var (code, said) = Scene("--workshop", home, "-level", "castle-siege", "--seconds", "40", "--wait", "1  planks@0");
        Assert.Equal(0, code);
        Assert.Contains("[Scene] joined castle-siege: world 48 x 24 x 24", said);
        Assert.Contains("[Scene] saw 1  planks", said);
    }

    [Fact]
    public void MyGamesMakesANewLevelPutsItOnTheServersAndBuildsInIt()
    {
        using var backend = StandIn.Start();
        var (code, said) = Scene("--workshop", home, "-backend", backend.Url + "/api/game", "--seconds", "60",
            "--wait", "Pick a nickname@0", "--type", "maker@0", "--click", "Let's go@0", "--click", "My games@0", "--click", "Bridge Rush@0",
            "--click", "Put on our servers@0", "--wait", "Being checked on our servers@0", "--click", "Build@0", "--wait", "Building@0");
        Assert.Equal(0, code);
        // The level's script has to be written into the home; the client's output goes in the
        // failure message.
        Assert.True(File.Exists(Path.Combine(home, "levels", "my-level", "game.lua")), said);
        Assert.Contains("[Scene] saw Being checked on our servers", said);
        Assert.Contains("[Scene] joined my-level", said);
    }

    [Fact]
    public void ALevelKeySwappedWithAKeylessOneStaysSwappedWhenTheLevelIsOpenedAgain()
    {
        var level = Directory.CreateDirectory(Path.Combine(home, "levels", "two-keys")).FullName;
        File.WriteAllText(Path.Combine(level, "game.lua"), """
            card { name = "Two keys", blurb = "Two controls." }
            blocks { planks = { look = "planks" } }
            items { planks = { kind = "block", block = "planks", count = 16 } }
            kit "builder" { "planks" }
            controls { dash = { key = "f" }, fire = {} }
            map { size = { 16, 8, 16 }, fill { from = { 0, 0, 0 }, to = { 15, 2, 15 }, block = "planks" }, spawn { name = "start", at = { 8, 4 } } }
            function on.join(p) p:spawn("start"); p:equip("builder") end
            """);
        var prefs = Path.Combine(home, "prefs");
        // Both runs share these arguments and the same prefs file, so whatever the first run saves
        // is what the second one loads.
        var open = new[] { "--workshop", home, "-level", "two-keys", "--prefs", prefs, "--seconds", "40", "--wait", "1  planks@0", "--press", "Escape@0", "--click", "Settings@0" };
        var (code, said) = Scene([.. open, "--click", "None@0", "--press", "F@0.3", "--wait", "F was the key@0"]);
        Assert.True(code == 0 && said.Contains("[Scene] saw F was the key"), said);
        (code, said) = Scene([.. open, "--wait", "THIS LEVEL'S KEYS@0"]);
        Assert.Equal(0, code);
        Assert.Contains("THIS LEVEL'S KEYS | dash | None | fire | F |", said);
    }
}
