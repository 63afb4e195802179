using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Vellevan.Tests.Client;

/// <summary>The game's -shots run as the level tool starts it: the tool (VellevanTool.dll) in a home whose game is the client's start.</summary>
public class ShotsTests
{
    [Fact]
    public void APoseIsTakenFrameByFrameAcrossTheRoundTheToolNames()
    {
        using var home = new Scratch("shots");
        Copy(Path.Combine(AppContext.BaseDirectory, "guide"), Path.Combine(home, "guide"));
        Directory.CreateDirectory(Path.Combine(home, ".tool"));
        File.WriteAllText(Path.Combine(home, ".tool", "game.txt"), SceneDll);
        string Tool(params string[] args)
        {
            using var tool = Dotnet(Path.Combine(AppContext.BaseDirectory, "VellevanTool.dll"), home, new[] { "--home", home.Dir }.Concat(args).ToArray());
            var said = tool.StandardOutput.ReadToEndAsync();
            var errors = tool.StandardError.ReadToEndAsync();
            Assert.True(tool.WaitForExit(120000), "the tool did not end");
            Assert.True(tool.ExitCode == 0, said.Result + errors.Result);
            return said.Result;
        }
        Tool("new", "Farm");
        Tool("kit", "add", "dog");

        var pose = Tool("pose", "dog", "walk", "--frames", "4");
        Assert.Contains("the dog walking: 4 frames across one stride", pose);
        // Each frame the walk played on, a quarter of a stride further on.
        var strides = Regex.Matches(pose, @"\[Shots\]   frame (\d) at [\d.]+ s: state walk, stride 1\.00 at ([\d.]+) of a turn").ToList();
        Assert.Equal(new[] { "1", "2", "3", "4" }, strides.Select(m => m.Groups[1].Value));
        var turns = strides.Select(m => double.Parse(m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture)).ToList();
        for (int i = 1; i < turns.Count; i++) Assert.InRange((turns[i] - turns[i - 1] + 1) % 1, 0.24, 0.26);
    }
}
