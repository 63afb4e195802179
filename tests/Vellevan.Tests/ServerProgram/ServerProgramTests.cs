/*
 * Tests the server program two ways. In process, Prepare parses flags and ServerRunner runs the
 * result. As a child dotnet process, Served queues standard output and lets tests wait for marker
 * lines such as WORLD, READY, KEPT and WRITTEN. A child is stopped by closing its standard input.
 * Levels are copies of the repository's bridge-rush starter in scratch folders, optionally with a
 * replaced game.lua. GameCheck is run on the starter and on a deliberately broken copy.
 */
extern alias VellevanServer;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Vellevan.Core;
using Vellevan.Net;
using Vellevan.Server;
using GameCheck = VellevanServer::GameCheck;
using ServerMain = VellevanServer::Program;

namespace Vellevan.Tests.ServerProgram;

public class ServerProgramTests
{
    // The repository's starter level, as the level tool's `new` copies it from a home's guide/starters.
    static readonly string Starter = Path.Combine(Root(), "VellevanTool", "guide", "starters", "bridge-rush");

    /// <summary>VellevanServer.dll run with `dotnet` in a folder of its own, its standard output read line by line.</summary>
    sealed class Served : IDisposable
    {
        /// <summary>
        /// Seen keeps every line Next has taken, matched or not, for the timeout message.
        /// </summary>
        public readonly Process Process;
        public readonly List<string> Seen = new();
        /// <summary>
        /// Filled from the output event thread and drained by Next on the test thread.
        /// </summary>
        readonly BlockingCollection<string> lines = new();

        public Served(string folder, params string[] args)
        {
            // "--cold" is appended to every run's own arguments.
            Process = Dotnet(Path.Combine(AppContext.BaseDirectory, "VellevanServer.dll"), folder, [.. args, "--cold"]);
            // Null data marks the end of output; CompleteAdding then makes TryTake return false at
            // once instead of waiting 30 seconds.
            Process.OutputDataReceived += (_, e) => { if (e.Data != null) lines.Add(e.Data); else lines.CompleteAdding(); };
            Process.BeginOutputReadLine();
        }

        /// <summary>The next line starting with the word, the lines before it kept in Seen.</summary>
        public string Next(string word)
        {
            // The 30 seconds apply to each line, not to the whole search. A line taken here is
            // gone from the queue, so a later Next cannot find a line that was skipped earlier.
            while (lines.TryTake(out var line, TimeSpan.FromSeconds(30)))
            {
                Seen.Add(line);
                // The word must be followed by a space or be the whole line, so "WORLD" matches
                // "WORLD 0" but not "WORLDS".
                if (line.StartsWith(word + " ", StringComparison.Ordinal) || line == word) return line;
            }
            // Also reached as soon as output has ended without a match.
            throw new TimeoutException($"no {word} line; seen: {string.Join(" | ", Seen)}");
        }

        /// <summary>
        /// Reading Port consumes a READY line: "READY 5123" gives 5123. Reading it twice would wait
        /// for a second READY.
        /// </summary>
        public int Port => int.Parse(Next("READY").Split(' ')[1]);

        /// <summary>Closes standard input, which stops a --dev server, and gives its exit code.</summary>
        public int End()
        {
            Process.StandardInput.Close();
            Assert.True(Process.WaitForExit(30000), "the server did not stop when its input closed");
            // The parameterless wait also lets redirected output drain, so lines printed just
            // before exit, such as KEPT, are queued before Next looks for them.
            Process.WaitForExit();
            return Process.ExitCode;
        }

        /// <summary>
        /// Kills the child only if it is still running, then releases it.
        /// </summary>
        public void Dispose() { if (!Process.HasExited) Process.Kill(); Process.Dispose(); }
    }

    // A copy of the starter (its textures) under the scratch folder, with the given game.lua or the starter's own.
    static string Level(string scratch, string name, string? text = null)
    {
        var dir = Path.Combine(scratch, name);
        // The textures are copied with the script so the level has its pictures.
        Copy(Path.Combine(Starter, "textures"), Path.Combine(dir, "textures"));
        File.WriteAllText(Path.Combine(dir, "game.lua"), text ?? File.ReadAllText(Path.Combine(Starter, "game.lua")));
        return Path.Combine(dir, "game.lua");
    }

    [Fact]
    public void ModSandboxAnswersAGameClientWithTheIsland()
    {
        // The flags as Main reads them.
        var server = ServerMain.Prepare(new[] { "--mod", "sandbox", "--port", "0", "--loopback" }, new Quiet(), out _, out var error);
        // Prepare gives null and fills error when the flags are wrong.
        Assert.True(server != null, error);
        var runner = new ServerRunner(server, new Quiet());
        Assert.True(runner.Start());
        try
        {
            var ann = Join(server.Port, "Ann");
            Assert.True(ann.Joined, ann.Problem);
            Assert.Equal("sandbox", ann.ModId);
            Assert.Equal((128, 64, 128), (ann.World.SizeX, ann.World.SizeY, ann.World.SizeZ));
            // The cell (64,20,64) is expected to be grass.
            Assert.Equal("grass", ann.Defs.Block(ann.World.Get(new Cell(64, 20, 64))).Name);   // the island's top at its middle
            ann.Disconnect();
        }
        finally { runner.Stop(); }
    }

    [Fact]
    public void GameServesTheStarterLevel()
    {
        using var scratch = new Scratch("server");
        // The Port read on the next line blocks until the child prints READY.
        using var served = new Served(scratch, "--dev", "--game", Path.Combine(Starter, "game.lua"));
        var ann = Join(served.Port, "Ann");
        Assert.True(ann.Joined, ann.Problem);
        Assert.Equal((48, 24, 24), (ann.World.SizeX, ann.World.SizeY, ann.World.SizeZ));
        Assert.Equal("planks", ann.Defs.Block(ann.World.Get(new Cell(20, 7, 11))).Name);
        ann.Disconnect();
        Assert.Equal(0, served.End());
    }

    [Fact]
    public void DevSaysWorldBeforeReadyAndKeepsTheWorldToOpenItAgain()
    {
        using var scratch = new Scratch("server");
        var game = Level(scratch, "kept", "card { name = \"Kept\", stays = true }\nblocks { stone = { look = \"stone\" } }\n" +
            "map { size = { 16, 16, 16 }, fill { from = { 0, 0, 0 }, to = { 15, 3, 15 }, block = \"stone\" }, spawn { name = \"start\", at = { 8, 8 } } }\n");
        string kept;
        using (var first = new Served(scratch, "--dev", "--game", game))
        {
            // A fresh scratch folder has no kept world yet, so the first run reports WORLD 0.
            Assert.Equal("WORLD 0", first.Next("WORLD"));
            first.Next("READY");
            Assert.Equal(0, first.End());
            // Read after exit, which works because End drained output. A line "KEPT 3" gives "3",
            // and the second run must then announce "WORLD 3".
            kept = first.Next("KEPT").Split(' ')[1];
        }
        using var again = new Served(scratch, "--dev", "--game", game);
        Assert.Equal("WORLD " + kept, again.Next("WORLD"));
        again.Next("READY");
        Assert.Equal(0, again.End());
    }

    [Fact]
    public void DevBuildWritesBuiltTxtAfterABlockIsPlacedAndAnswersWrite()
    {
        using var scratch = new Scratch("server");
        var game = Level(scratch, "rush");
        var built = Path.Combine(Path.GetDirectoryName(game)!, "built.txt");
        using var served = new Served(scratch, "--dev", "--build", "--game", game);
        var ann = Join(served.Port, "Ann");
        Assert.True(ann.Joined, ann.Problem);
        var m = ann.State.Motion;
        // The target cell is two cells toward +z at Ann's feet.
        var cell = new Cell(Fix.Cell(m.X), Fix.Cell(m.Y), Fix.Cell(m.Z) + 2);
        ushort planks = ann.Defs.Block("planks").Id;
        ann.Step(new PlayerInput { Edit = EditKind.Place, Target = cell, Block = planks });
        Assert.True(Until(() => File.Exists(built), ann), "no built.txt");
        Assert.Contains("planks", File.ReadAllText(built));
        // The line only reaches the child once flushed.
        served.Process.StandardInput.WriteLine("write");
        served.Process.StandardInput.Flush();
        Assert.Equal("WRITTEN", served.Next("WRITTEN"));
        ann.Disconnect();
        Assert.Equal(0, served.End());
        // The .building file must be gone once the server has stopped.
        Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(game)!, ".building")));
    }

    [Theory]
    [InlineData("unknown option --bogus", "--bogus")]
    [InlineData("--max needs a whole number", "--max", "many")]
    [InlineData("give --dev and --game too", "--build")]
    [InlineData("are for the lobby", "--id", "milan-1")]
    public void ABadFlagExitsWithTwoAndItsReason(string reason, params string[] args)
    {
        // Each case exits on its own: an unknown flag, a non-number after --max, --build without
        // --dev and --game, and --id, which is kept for the lobby.
        using var served = new Served(Path.GetTempPath(), args);
        Assert.True(served.Process.WaitForExit(30000));
        Assert.Equal(2, served.Process.ExitCode);
        Assert.Contains(reason, served.Process.StandardError.ReadToEnd());
    }

    [Fact]
    public void GameCheckReportsAMistakeInABrokenLevelAndPassesTheStarter()
    {
        var starter = GameCheck.CheckFolder("bridge-rush", Starter);
        Assert.True(starter.Ok, string.Join("; ", starter.Mistakes.ConvertAll(m => m.Line + ": " + m.Message)));

        using var scratch = new Scratch("server");
        var broken = File.ReadAllText(Path.Combine(Starter, "game.lua")).Replace("look = \"planks\"", "look = \"plank\"");
        var game = Level(scratch, "broken", broken);
        var check = GameCheck.CheckFolder("broken", Path.GetDirectoryName(game)!);
        Assert.False(check.Ok);
        var mistake = Assert.Single(check.Mistakes);
        Assert.Contains("plank", mistake.Message);
        Assert.Equal(8, mistake.Line);
    }
}
