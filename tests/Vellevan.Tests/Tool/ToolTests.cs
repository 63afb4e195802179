using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Vellevan.Core;
using Vellevan.Drawing;
using Vellevan.Server;
using Vellevan.Tests.Lobby;

namespace Vellevan.Tests.Tool;

// The tool writes to the console, which is captured: nothing else runs beside these.
[CollectionDefinition("Tool", DisableParallelization = true)]
public class ToolCollection { }

/// <summary>The `vellevan` command through LevelTool.Main, on a home made here: the guide beside the tests
/// (VellevanTool/guide) as the game installs it, and a level made with `new` from the starter.</summary>
[Collection("Tool")]
public class ToolTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own home, which is disposed
    /// with it.
    /// </summary>
    readonly Scratch home = new("tool");
    /// <summary>
    /// `new "Bridge Test"` makes the folder levels/bridge-test.
    /// </summary>
    string Level => Path.Combine(home, "levels", "bridge-test");
    string Game => Path.Combine(Level, "game.lua");

    public ToolTests()
    {
        Copy(Path.Combine(AppContext.BaseDirectory, "guide"), Path.Combine(home, "guide"));
        var made = Run("new", "Bridge Test");
        Assert.True(made.Code == 0, made.Out + made.Error);
    }

    public void Dispose() => home.Dispose();

    (int Code, string Out, string Error) Run(params string[] args)
    {
        // The current writers are saved so the finally block restores them even if Main throws.
        var (output, error) = (Console.Out, Console.Error);
        var (said, wrong) = (new StringWriter(), new StringWriter());
        Console.SetOut(said);
        Console.SetError(wrong);
        // "--home" is always put first, so every command works on this test's home.
        try { return (LevelTool.Main(new[] { "--home", home }.Concat(args).ToArray()), said.ToString(), wrong.ToString()); }
        finally { Console.SetOut(output); Console.SetError(error); }
    }

    [Fact]
    public void NewCheckSaveChangesRestore()
    {
        var started = File.ReadAllText(Game);
        Assert.Contains("name = \"Bridge Test\"", started);
        // Save #1 comes from `new`. The appended comment is then an edit, is saved as #2, and
        // leaves nothing new for a second save.
        Assert.Contains("bridge-test: ok", Run("check").Out);
        File.AppendAllText(Game, "-- a wider bridge\n");
        Assert.Contains("edited since #1", Run("changes").Out);
        Assert.Contains("saved #2 Wider bridge", Run("save", "Wider bridge").Out);
        Assert.Contains("nothing has changed since #2", Run("save", "Again").Out);
        File.AppendAllText(Game, "win(\n");
        // Appending "win(" breaks the script, so the save is refused with code 1.
        var broken = Run("save", "Broken");
        Assert.Equal(1, broken.Code);
        Assert.Contains("not saved", broken.Out);
        // restore is refused while unsaved edits remain. Rewriting the file to match #2 clears
        // them, and restore then records #3 with the started text.
        Assert.Contains("Save it first", Run("restore", "1").Error);
        File.WriteAllText(Game, started + "-- a wider bridge\n");
        Assert.Contains("saved #3 Back to #1: Started from bridge-rush", Run("restore", "1").Out);
        Assert.Equal(started, File.ReadAllText(Game));
    }

    [Fact]
    public void SoundWritesAWavAndItsLoudness()
    {
        File.AppendAllText(Game, "sounds { coin = { wave = \"square\", notes = \"B5 E6\", time = 0.08 } }\n");
        var sound = Run("sound", "coin");
        Assert.Equal(0, sound.Code);
        // The length must come out as 0.xx seconds.
        Assert.Matches(@"coin: 0\.\d\d s, 1 voice, loudness -\d+ dB", sound.Out);
        // A WAV file starts with the ASCII bytes "RIFF".
        Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(Path.Combine(Level, ".look", "coin.wav")), 0, 4));
        Assert.Contains("\"bell\" is not a sound the level makes", Run("sound", "bell").Error);
    }

    [Fact]
    public void DrawWritesAPngStampedWithItsScript()
    {
        File.WriteAllText(Path.Combine(Level, "textures", "wall.lua"), "size(32)\nramp(noise { scale = 2 }, { '#402010', '#C08040' })\n");
        Assert.Equal(0, Run("draw", "wall").Code);
        var png = File.ReadAllBytes(Path.Combine(Level, "textures", "wall.png"));
        // Header reads the width and height, which must match the script's size(32).
        Assert.True(Png.Header(png, out int w, out int h, out _) && w == 32 && h == 32);
        Assert.NotNull(Png.DrawnFrom(png));
        // Changing the script after drawing makes check warn that the picture is older than its
        // script.
        File.AppendAllText(Path.Combine(Level, "textures", "wall.lua"), "fill('#FF0000')\n");
        Assert.Contains("textures/wall.lua was changed after its picture was drawn", Run("check").Out);
    }

    [Fact]
    public void BuiltReportMoveAndClear()
    {
        var built = Path.Combine(Level, "built.txt");
        // "*3" counts as three placed cells and the air line as one taken away.
        File.WriteAllText(built, "12 8 11 planks *3\n12 8 12 air\n");
        var report = Run("built").Out;
        Assert.Contains("3 cells placed, 1 taken away", report);
        Assert.Contains("all of them lie inside the map", report);
        // Moving by (1,0,0) turns x 12 into 13.
        Assert.Equal(0, Run("built", "move", "1", "0", "0").Code);
        Assert.Contains("13 8 11 planks *3", File.ReadAllText(built));
        // clear refuses with code 1 and keeps the file until the level is saved. After saving as
        // #2, clear deletes it and names the restore that brings it back.
        Assert.Equal(1, Run("built", "clear").Code);
        Assert.True(File.Exists(built));
        Run("save", "Built a wall");
        Assert.Contains("restore 2 brings it back", Run("built", "clear").Out);
        Assert.False(File.Exists(built));
    }

    [Fact]
    public void WorldShowNewAndList()
    {
        // A world that stays has no end: the far end sends a player back to their start instead of winning.
        File.WriteAllText(Game, File.ReadAllText(Game).Replace("max_players = 8 }", "max_players = 8, stays = true }").Replace("win(p.team)", "p:spawn(p.team .. \"_spawn\")"));
        Assert.Contains("no world yet", Run("world").Out);
        var store = new FolderStore(Path.Combine(home, "worlds"), "bridge-test");
        Assert.True(store.TryLock());
        using (var kept = new ManualResetEventSlim())
        {
            // One meta part is written, and the callback sets the event; the test waits up to 10
            // seconds for it.
            store.Write(1, new List<SavePart> { new SavePart { Key = "meta", Data = new byte[] { 1 } } }, new List<string>(), _ => kept.Set());
            Assert.True(kept.Wait(10000));
        }
        // While the store holds the lock the world is open in the game, so `world new` is refused.
        // After Close the same command sets it aside.
        Assert.Contains("open in the game now", Run("world", "new").Error);
        store.Close();
        Assert.Contains("a world that stays", Run("world").Out);
        Assert.Contains("put aside as worlds/bridge-test.old-", Run("world", "new").Out);
        Assert.Contains("1 world put aside", Run("world", "list").Out);
    }

    [Fact]
    public void KitAddAndFill()
    {
        // Adds a dog with its skin and a grass picture from the kit.
        Assert.Equal(0, Run("kit", "add", "dog", "grass").Code);
        Assert.True(File.Exists(Path.Combine(Level, "animals", "dog.lua")));
        Assert.True(File.Exists(Path.Combine(Level, "textures", "skin_dog.png")));
        Assert.True(File.Exists(Path.Combine(Level, "textures", "grass.png")));
        Assert.Equal(0, Run("kit", "add", "grip", "sword").Code);
        Assert.True(File.Exists(Path.Combine(Level, "items", "sword_grip.lua")));
        // The level now names a picture it lacks and a kind of animal only the kit's chicken declares.
        File.Delete(Path.Combine(Level, "textures", "planks.png"));
        // The new animal line goes just before the red_spawn entry, and planks.png was deleted, so
        // check fails with code 1 until `kit fill` copies both in.
        File.WriteAllText(Game, File.ReadAllText(Game).Replace("  spawn { name = \"red_spawn\"", "  animal { kind = \"chicken\", at = { 8, 12 } },\n  spawn { name = \"red_spawn\""));
        Assert.Equal(1, Run("check").Code);
        var filled = Run("kit", "fill").Out;
        Assert.Contains("copied from the kit: planks", filled);
        Assert.Contains("animals copied into animals/, with their skins: chicken", filled);
        Assert.Equal(0, Run("check").Code);
        // A misspelt name gets the closest kit name as a hint.
        Assert.Contains("the kit has no picture or animal 'chickn' (did you mean chicken?)", Run("kit", "add", "chickn").Error);
    }

    [Fact]
    public void ViewPairsEachFromWithItsAtAndNamesTheLands()
    {
        // Each --from is paired with the --at that follows it, so the second pair is written as
        // view-from-2.
        var asked = Run("view", "--from", "1,10,1", "--at", "20,8,12", "--from", "5,10,5", "--at", "6,8,6", "--list");
        Assert.Equal(0, asked.Code);
        Assert.Contains("view-from-2.png\teye=5,10,5\tat=6,8,6", asked.Out);
        // Replaces the level with one whose terrain has a dark_wood region around (8,8).
        File.WriteAllText(Game, "card { name = \"Lands\" }\nblocks { grass = { look = \"planks\" } }\n" +
            "terrain { height = \"10\", ground = { \"grass\" }, regions = { dark_wood = { around = { 8, 8 }, radius = 6 } } }\n" +
            "map { size = { 32, 32, 32 }, spawn { name = \"s\", at = { 16, 16 } } }\n");
        Assert.Matches("blended at their borders: the level's own #[0-9A-F]{6}, dark_wood #[0-9A-F]{6}", Run("view", "--regions").Out);
    }

    [Fact]
    public void TheGamesSignInShowsAnEmptyWalletAndMakeIsRefusedUnpaid()
    {
        // The game signs the workshop in: it writes the home's .account.json once its lobby is signed in.
        using var backend = StandIn.Start();
        var (code, said) = Scene("--workshop", home, "-backend", backend.Url + "/api/game", "--seconds", "30",
            "--wait", "Pick a nickname@0", "--type", "ada@0", "--click", "Let's go@0", "--wait", "Wallet 0.00@0");
        Assert.True(code == 0 && File.Exists(Path.Combine(home, ".account.json")), said);
        var account = Run("account").Out;
        Assert.Contains("This workshop is signed in as ada", account);
        Assert.Contains("the wallet has 0.00 dollars free to spend.", account);
        Assert.Contains("no lines yet", Run("wallet").Out);
        var make = Run("make", "sound", "coin", "a coin");
        Assert.Equal(1, make.Code);
        Assert.Contains("The backend said no (402, not_enough_money)", make.Out);
    }

    [Fact]
    public void EachStarterMakesALevelThatChecks()
    {
        // The four the game's workshop installs and its "My games" panel offers.
        foreach (var starter in new[] { "bridge-rush", "keepfall", "lantern-night", "chicken-chase" })
        {
            // "<starter> test" becomes the folder "<starter>-test", which check then names.
            var made = Run("new", starter + " test", "--from", starter);
            Assert.True(made.Code == 0, made.Out + made.Error);
            Assert.Contains(starter + "-test: ok", Run("check", starter + "-test").Out);
        }
    }

    // The home's game is the client's start, built beside the tests' own build folder.
    void TheClientTakesThePictures()
    {
        Directory.CreateDirectory(Path.Combine(home, ".tool"));
        // The file holds SceneDll, the game the tool is to run for pictures.
        File.WriteAllText(Path.Combine(home, ".tool", "game.txt"), SceneDll);
    }

    [Fact]
    public void ViewHasTheHomesGameTakeThePictureItNames()
    {
        TheClientTakesThePictures();
        // The picture is written to .look in the level at the asked 640 x 360.
        var view = Run("view", "--from", "1,10,1", "--at", "20,8,12", "--size", "640x360");
        Assert.True(view.Code == 0, view.Out + view.Error);
        Assert.Contains("view-from-1.png (view, 640 x 360)", view.Out);
        Assert.True(File.Exists(Path.Combine(Level, ".look", "view-from-1.png")));
    }

    [Fact]
    public void APoseIsTakenFrameByFrameAcrossTheRoundTheToolNames()
    {
        TheClientTakesThePictures();
        Run("kit", "add", "dog");
        // Adds a dog from the kit, then poses its walk over 4 frames.
        var pose = Run("pose", "dog", "walk", "--frames", "4");
        Assert.True(pose.Code == 0, pose.Out + pose.Error);
        Assert.Contains("the dog walking: 4 frames across one stride", pose.Out);
        // Each frame the walk played on, a quarter of a stride further on.
        var strides = Regex.Matches(pose.Out, @"\[Shots\]   frame (\d) at [\d.]+ s: state walk, stride 1\.00 at ([\d.]+) of a turn").ToList();
        // The frames must come in order, 1 to 4.
        Assert.Equal(new[] { "1", "2", "3", "4" }, strides.Select(m => m.Groups[1].Value));
        var turns = strides.Select(m => double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture)).ToList();
        // Adding 1 and taking the remainder handles the wrap past a full turn: from 0.875 to 0.125
        // gives (0.125 − 0.875 + 1) % 1 = 0.25.
        for (int i = 1; i < turns.Count; i++) Assert.InRange((turns[i] - turns[i - 1] + 1) % 1, 0.24, 0.26);
    }

    [Fact]
    public void AnUnknownCommandExitsTwoWithTheUsage()
    {
        var run = Run("frobnicate");
        // An unknown command exits with 2 and writes the usage hint to standard error.
        Assert.Equal(2, run.Code);
        Assert.Contains("there is no command 'frobnicate'", run.Error);
        Assert.Contains("vellevan help shows the commands", run.Error);
    }
}
