using System;
using System.IO;

namespace Vellevan.Tests.Tool;

/// <summary>The four starters the game's workshop installs and its "My games" panel offers, each made into a level by
/// the `vellevan` command (VellevanTool.dll, run as users run it) on a home holding the guide beside the tests.</summary>
public class StarterTests : IDisposable
{
    readonly Scratch home = new("starters");

    public void Dispose() => home.Dispose();

    (int Code, string Said) Tool(params string[] args)
    {
        using var tool = Dotnet(Path.Combine(AppContext.BaseDirectory, "VellevanTool.dll"), home, ["--home", home.Dir, .. args]);
        var said = tool.StandardOutput.ReadToEnd() + tool.StandardError.ReadToEnd();
        Assert.True(tool.WaitForExit(60000));
        return (tool.ExitCode, said);
    }

    [Fact]
    public void EachStarterMakesALevelThatChecks()
    {
        Copy(Path.Combine(AppContext.BaseDirectory, "guide"), Path.Combine(home, "guide"));
        foreach (var starter in new[] { "bridge-rush", "keepfall", "lantern-night", "chicken-chase" })
        {
            var made = Tool("new", starter + " test", "--from", starter);
            Assert.True(made.Code == 0, made.Said);
            var check = Tool("check", starter + "-test");
            Assert.True(check.Code == 0, check.Said);
            Assert.Contains(starter + "-test: ok", check.Said);
        }
    }
}
