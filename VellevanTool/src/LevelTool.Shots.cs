using System.Diagnostics;
using System.Globalization;
using Vellevan.Core;

/// <summary>Pictures the game takes: a dev server with the level opened to be looked at, and the game joining it in its -shots run.</summary>
public static partial class LevelTool
{
    /// <summary>vellevan effect name [--frames 6] [level]: an effect over its life, a strip of frames from the side.</summary>
    private static int EffectCommand(List<string> args)
    {
        bool list = args.Remove("--list");
        int frames = EffectFrames, at = args.IndexOf("--frames");
        if (at >= 0)
        {
            if (at + 1 >= args.Count || !int.TryParse(args[at + 1], NumberStyles.None, CultureInfo.InvariantCulture, out frames) || frames is < FewestFrames or > MostFrames)
                return Usage($"--frames takes how many frames, {FewestFrames} to {MostFrames}, like --frames 8");
            args.RemoveRange(at, 2);
        }
        if (args.Count < 1 || args.Count > 2 || args.Exists(a => a.StartsWith("--", StringComparison.Ordinal)))
            return Usage("vellevan effect name [--frames 6] [level]: an effect over its life as a strip of frames, like vellevan effect sparks");
        var stopwatch = Stopwatch.StartNew();
        string id = Level(args.Count == 2 ? args[1] : null);
        Looked l = Look(id);
        var effect = l.Defs.Effects.Find(e => e.Name == args[0]);
        var names = l.Defs.Effects.ConvertAll(e => e.Name);
        if (effect == null) throw new Problem(names.Count == 0
            ? $"{id} has no effects: a level declares them in effects {{ ... }}"
            : $"{id} has no effect '{args[0]}'{Suggest(args[0], names)}. Its effects: {string.Join(", ", names)}", 1);
        double lasts = EffectLasts + effect.Life;
        var shot = new Shot("effect", Path.Combine(LookDir(id), "effect-" + FilePart(effect.Name) + ".png"),
            $"the effect {effect.Name} over its life: {frames} frames across {Num(lasts)} s (it gives off specks for {Num(EffectLasts)} s, each lives {Num(effect.Life)} s), from the side: "
            + "the top row against a dark night, the bottom against a pale day, each frame's time under it")
            .With("effect=" + effect.Name).With("frames=" + frames.ToString(CultureInfo.InvariantCulture)).With("lasts=" + Num(lasts));
        return TakePictures(id, new List<Shot> { shot }, new List<string>(), list, stopwatch, "effect", null);
    }

    /// <summary>The runtime that runs a .dll program: this one's, when it is the dotnet host, else the dotnet on the path.</summary>
    static string Host => Path.GetFileNameWithoutExtension(Environment.ProcessPath ?? "") == "dotnet" ? Environment.ProcessPath : "dotnet";

    /// <summary>A program started in the home, each line it says (standard output and error) heard; null at their ends.</summary>
    static Process Begin(string program, IEnumerable<string> arguments, Action<string> heard)
    {
        var info = new ProcessStartInfo(program.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) ? Host : program)
        {
            WorkingDirectory = home, UseShellExecute = false, RedirectStandardInput = true,
            RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true,
        };
        if (info.FileName != program) info.ArgumentList.Add(program);
        foreach (var a in arguments) info.ArgumentList.Add(a);
        info.Environment["DOTNET_EnableDiagnostics"] = "0";
        var process = Process.Start(info) ?? throw new Problem(program + " did not start", 1);
        started.Add(process);
        process.OutputDataReceived += (_, e) => heard(e.Data);
        process.ErrorDataReceived += (_, e) => heard(e.Data);
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    /// <summary>Opens the level on a dev server to be looked at (one site alone with site), has the
    /// game join it in its -shots run, and says what the game took, within LookBudget seconds.</summary>
    static int TakePictures(string id, List<Shot> shots, List<string> zoned, bool list, Stopwatch stopwatch, string kind, string site)
    {
        // --list: the pictures asked for, a line each (kind, file, what holds for it), and nothing taken.
        if (list)
        {
            foreach (var shot in shots) Console.WriteLine(shot.Line + "\t" + shot.What);
            foreach (var zone in zoned) Console.WriteLine(zone);
            return 0;
        }
        string game = GameProgram();
        string server = Path.Combine(AppContext.BaseDirectory, "VellevanServer.dll");
        if (!File.Exists(server)) throw new Problem("the game's server is not beside the tool (" + server + "): install the tool again", 1);
        double budget = LookBudget();
        Directory.CreateDirectory(ShotsDir(id));
        string file = Path.Combine(ShotsDir(id), kind + ".txt");
        // The game reads the pictures asked for from the file, a Shot.Line each, and the zones to draw, and writes
        // there what it took.
        File.WriteAllLines(file, shots.Select(s => s.Line).Concat(zoned));
        // What the game says of each picture, as it takes it.
        var told = new List<string>();
        try
        {
            string port = null;
            var heard = new List<string>();
            var ready = new ManualResetEventSlim();
            var host = Begin(server, new[] { "--dev", "--look", "--name", "Workshop", "--game", LevelFile(id) }.Concat(site != null ? new[] { "--site", site } : new string[0]), line =>
            {
                lock (heard)
                    if (line == null || line.StartsWith("READY ", StringComparison.Ordinal)) { port ??= line?.Substring(6).Trim(); ready.Set(); }
                    else heard.Add(line);
            });
            ready.Wait(TimeSpan.FromSeconds(budget));
            if (port == null) lock (heard) throw new Problem($"{id}: the game's server did not open the level: {string.Join(" ", heard.TakeLast(3))}", 1);
            var player = Begin(game, new[] { "-shots", file, "-server", "127.0.0.1:" + port }, line =>
            {
                if (line != null && line.StartsWith("[Shots] ", StringComparison.Ordinal)) lock (told) told.Add(line);
            });
            if (!player.WaitForExit((int)Math.Max(1000, budget * 1000 - stopwatch.ElapsedMilliseconds)))
                Console.WriteLine($"the game was still taking pictures after {Num(budget)} s (VELLEVAN_LOOK_SECONDS), so it was stopped");
            host.StandardInput.Close();
            host.WaitForExit(10000);
        }
        finally
        {
            foreach (var p in started) { try { if (!p.HasExited) p.Kill(true); } catch (InvalidOperationException) { } p.Dispose(); }
            started.Clear();
        }
        var said = File.Exists(file) ? File.ReadAllLines(file).ToList() : new List<string>();
        Console.WriteLine($"{id}: asked the game ({game}) for {shots.Count} {(shots.Count == 1 ? "picture" : "pictures")}:");
        foreach (var shot in shots) Console.WriteLine("  " + shot.File + ": " + shot.What);
        foreach (var zone in zoned) Console.WriteLine("  " + zone.Replace('\t', ' '));
        var took = said.Where(s => s.StartsWith("shot\t", StringComparison.Ordinal)).Select(s => s.Split('\t')).ToList();
        Console.WriteLine($"the game took {took.Count} {(took.Count == 1 ? "picture" : "pictures")} ({stopwatch.Elapsed.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture)} s):");
        foreach (var t in took) Console.WriteLine($"  {(t.Length > 3 ? t[3] : "")} ({(t.Length > 2 ? t[1] + ", " + t[2] : t[1])})");
        foreach (var s in said.Where(s => s.StartsWith("not taken\t", StringComparison.Ordinal))) Console.WriteLine("  not taken: " + s.Substring(10).Replace('\t', ' '));
        lock (told) if (told.Count > 0) Console.WriteLine("the game said:\n  " + string.Join("\n  ", told));
        var failed = said.Find(s => s.StartsWith("failed", StringComparison.Ordinal));
        if (said.Contains("done")) return 0;
        Console.WriteLine("the game did not finish its pictures" + (failed != null ? ": " + failed.Substring(6).Trim() : " (it wrote nothing to " + file + ")"));
        return 1;
    }
}
