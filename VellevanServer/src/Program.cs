/*
 * Runs the headless game server from the command line. Main hands the flags to Prepare, which
 * builds a GameServer without starting it. For a level being made, Prepare may also lock and load
 * a kept world, and may open a hand builder. Main then warms up the rules engine and starts a
 * ServerRunner. It waits for a stop and keeps the world one last time. Under --secrets, Catalogue,
 * OfferGames and Workshop fill the lobby with the built-in mods and the games found in folders.
 * ReadSecrets and LobbyProblem check the lobby's settings first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using Vellevan.Api;
using Vellevan.Core;
using Vellevan.Scripting;
using Vellevan.Mods;
using Vellevan.Server;
using LiteNetLib;

/// <summary>The headless server. <c>--mod &lt;id&gt;</c> names one mode of one game, sandbox by default; <c>--game &lt;path&gt;</c>
/// opens a game file instead. <c>--dev</c> plays one level being made, on loopback only; <c>--loopback</c> serves on loopback only too. <c>--max</c> seats that many clients.
/// <c>--opt</c> chooses one of the open room's options. <c>--new-world</c> and <c>--no-world</c> choose whether a kept world opens again,
/// and <c>--gather</c> how long the room waits for its players. <c>--site</c> opens one site of the level alone.
/// <c>--secrets</c> serves a lobby of the modes found in the games folders.</summary>
public static class Program
{
    // How long the last keeping of the world may take when the process shuts down.
    const double WorldLastSeconds = 10.0;

    // How long a level being opened waits for another game of the same level to let go of its world before it gives up.
    const double WorldWaitSeconds = 30.0;

    /// <summary>Prepares the server from the command line, warms up the rules engine, starts serving and runs until stopped:
    /// by ctrl+c, a termination signal, the end of standard input where it is read, or <c>--seconds</c>.</summary>
    public static int Main(string[] args)
    {
        var log = new ConsoleLog();
        // A null server means the flags or the level were refused; error then holds the reason,
        // printed to standard error with exit code 2.
        var server = Prepare(args, log, out var seconds, out var error, out var built);
        if (server == null) { Console.Error.WriteLine(error); return 2; }
        // --cold is read here straight from args; Prepare accepts it and does nothing with it.
        var cold = Array.IndexOf(args, "--cold") >= 0;
        var warmMs = WarmUp(ahead: !cold);
        log.Info($"rules engine warmed up in {warmMs:0} ms{(cold ? " (cold: nothing compiled ahead)" : "")}");
        // The default room counts as opened only when it has a Store. Only a room that keeps a
        // world gets the KEPT notices and the last keeping at shutdown.
        var opened = server.DefaultRoom is { Store: not null } open ? server.DefaultRoom : null;
        // Every keeping of the world writes a flushed KEPT line with the value the event gives, in
        // invariant culture, so it reads the same on any machine.
        if (opened != null) opened.WorldKept += s => { Console.WriteLine("KEPT " + s.ToString(CultureInfo.InvariantCulture)); Console.Out.Flush(); };
        var runner = new ServerRunner(server, log);
        // Exit code 1 separates a server that could not start from refused flags, which return 2.
        if (!runner.Start(false)) return 1;

        var stop = new ManualResetEventSlim();
        var dev = Array.IndexOf(args, "--dev") >= 0;
        if (dev)
        {
            // The seq of the world the room opened from is printed before READY, or 0 when the
            // room started without one.
            if (opened != null) Console.WriteLine("WORLD " + (opened.Opened?.Seq ?? 0).ToString(CultureInfo.InvariantCulture));
            // Under --dev the port is 0 unless given, so this line reports the port the server
            // actually holds.
            Console.WriteLine("READY " + server.Port.ToString(CultureInfo.InvariantCulture));
            Console.Out.Flush();
        }

        // Standard input closing stops the server; each line read is handed to the hand builder.
        if (dev || Array.IndexOf(args, "--stop-with-input") >= 0)
        {
            // A background thread, so a blocked ReadLine never keeps the process alive after Main
            // returns. Each line read goes to the hand builder when there is one. End of input, or
            // an IOException, sets stop.
            var reader = new Thread(() =>
            {
                try { string line; while ((line = Console.In.ReadLine()) != null) built?.Heard(line); }
                catch (IOException) { /* input closed */ }
                stop.Set();
            }) { IsBackground = true, Name = "standard input" };
            reader.Start();
        }

        // ctrl+c, and a termination signal from anywhere else, stop the server the same way.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        // Setting Cancel keeps the runtime's default termination from ending the process at once,
        // so SIGTERM takes the same shutdown path as ctrl+c. The registration is disposed when
        // Main returns.
        using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, signal => { signal.Cancel = true; stop.Set(); });

        var clock = Stopwatch.StartNew();
        // With a hand builder, the wait is cut into 200 ms slices and built.Every runs after each
        // one that ends without a stop. With --seconds 5, that is about 25 slices before the loop
        // ends.
        if (built != null)
        {
            while (!stop.Wait(200) && (seconds <= 0 || clock.Elapsed.TotalSeconds < seconds)) built.Every();
        }
        else if (seconds > 0) stop.Wait(TimeSpan.FromSeconds(seconds));
        else stop.Wait();
        // The runner stops first so no tick changes the world while the builder finishes and the
        // world is kept for the last time.
        runner.Stop();
        built?.Finish();
        // KeepAtLast waits up to WorldLastSeconds. It reports false when the world could not be
        // written whole, and the message then says the next opening falls back to the last
        // checkpoint.
        if (opened != null) log.Info(opened.KeepAtLast(WorldLastSeconds)
            ? "the world is kept"
            : "the world could not be kept whole: it opens again from its last checkpoint");
        return 0;
    }

    /// <summary>Reads the flags and builds the server they describe, starting nothing: <c>null</c> with a reason when the flags or the
    /// level are wrong. <c>--mod</c> and <c>--game</c> are two ways of naming the open room's one mode.</summary>
    public static GameServer? Prepare(string[] args, ILog log, out double seconds, out string? error)
        => Prepare(args, log, out seconds, out error, out _);

    /// <summary>As <see cref="Prepare(string[],ILog,out double,out string)"/>, and also gives the hand builder that <c>--build</c>
    /// opens on the level (<paramref name="built"/>).</summary>
    public static GameServer? Prepare(string[] args, ILog log, out double seconds, out string? error, out HandBuilt? built)
    {
        // Out parameters must be set before any return, including the early returns of refused
        // flags.
        seconds = 0; error = null; built = null;
        string? modId = null, gamePath = null, secretsPath = null, serverSite = null, cacheFolder = null;
        var cfg = new ServerConfig();
        List<string> gamesFolders = new(); string modePrefix = "";
        // minPlayers 0 means no minimum is set on the room, unless --dev raises it to 1 below.
        var minPlayers = 0; var gather = -1;                           // -1: the room keeps its own gather wait
        var dev = false; var build = false; var look = false;
        bool newWorld = false, noWorld = false;
        var lobbyFlags = false;                                        // whether a flag that only a lobby uses was given
        var portGiven = false;
        var chosen = new Dictionary<string, int>();

        try
        {
            for (var i = 0; i < args.Length; i++)
            {
                var flag = args[i];
                // NextValue moves the shared index i past the value it takes, so the for loop does
                // not read that value again as a flag. A flag given last, with no value, is
                // refused.
                string NextValue() => i + 1 < args.Length ? args[++i] : throw new ArgumentException($"{flag} needs a value");
                // The message quotes args[i], which NextValue has already moved onto the value, so
                // it shows the bad number rather than the flag.
                int NextInt() => int.TryParse(NextValue(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n
                    : throw new ArgumentException($"{flag} needs a whole number, not '{args[i]}'");
                switch (flag)
                {
                    case "--mod": modId = NextValue(); break;
                    case "--game": gamePath = NextValue(); break;
                    case "--dev": dev = true; break;
                    case "--build": build = true; break;
                    case "--look": look = true; break;
                    case "--new-world": newWorld = true; break;
                    case "--no-world": noWorld = true; break;
                    case "--site": serverSite = NextValue(); break;
                    case "--opt":
                        // --opt goals=3 splits into "goals" and "3" and sets chosen["goals"] to 3.
                        // Both "goals" alone and "a=b=1" have the wrong number of parts and are
                        // refused. A name given twice keeps its last number.
                        var assign = NextValue().Split('=');
                        if (assign.Length != 2 || !int.TryParse(assign[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var choice))
                            throw new ArgumentException("--opt needs name=number");
                        chosen[assign[0]] = choice;
                        break;
                    case "--secrets": secretsPath = NextValue(); break;
                    case "--id": cfg.ServerId = NextValue(); lobbyFlags = true; break;
                    case "--address": cfg.Address = NextValue(); lobbyFlags = true; break;
                    case "--region": cfg.Region = NextValue(); lobbyFlags = true; break;
                    case "--games": gamesFolders.Add(NextValue()); lobbyFlags = true; break;
                    case "--mode-prefix": modePrefix = NextValue(); lobbyFlags = true; break;
                    case "--cache": cacheFolder = NextValue(); lobbyFlags = true; break;
                    case "--tests-for": cfg.TestsFor = TestAccounts(NextValue()); lobbyFlags = true; break;
                    case "--world-empty":
                        var after = NextValue();
                        // The !(x >= 1) form refuses NaN as well as anything below 1, so 0.5 is
                        // refused too.
                        if (!double.TryParse(after, NumberStyles.Float, CultureInfo.InvariantCulture, out cfg.WorldEmptySeconds) || !(cfg.WorldEmptySeconds >= 1))
                            throw new ArgumentException($"--world-empty needs a number of seconds, 1 or more, not '{after}'");
                        lobbyFlags = true;
                        break;
                    case "--rescue": cfg.RescueFolder = Path.GetFullPath(NextValue()); lobbyFlags = true; break;
                    case "--max": cfg.MaxPlayers = NextInt(); break;
                    case "--min-players": minPlayers = NextInt(); if (minPlayers < 1) throw new ArgumentException("--min-players is 1 or more"); break;
                    // 0 is allowed and is a real setting; only the default of -1 leaves the room's
                    // own gather wait in place.
                    case "--gather": gather = NextInt(); if (gather < 0 || gather > 600) throw new ArgumentException("--gather is 0 to 600 seconds"); break;
                    case "--port": cfg.Port = NextInt(); portGiven = true; break;
                    case "--loopback": cfg.Loopback = true; break;
                    case "--name": cfg.Name = NextValue(); break;
                    case "--ticks": cfg.TickRate = NextInt(); break;
                    case "--latency": cfg.SimulateLatency = NextInt(); break;
                    case "--loss": cfg.SimulateLoss = NextInt(); break;
                    case "--seconds":
                        var runFor = NextValue();
                        if (!double.TryParse(runFor, NumberStyles.Float, CultureInfo.InvariantCulture, out seconds))
                            throw new ArgumentException($"--seconds needs a number, not '{runFor}'");
                        break;
                    case "--cold": break; // already taken from `args`, in Main
                    case "--stop-with-input": break; // already taken from `args`, in Main
                    // Every flag not listed here is refused, so a misspelt flag stops the server
                    // rather than being silently ignored.
                    default: throw new ArgumentException($"unknown option {flag}");
                }
            }
            // The checks after the loop run only once all flags are read, so the order the flags
            // were given in does not matter.
            if (modId != null && gamePath != null) throw new ArgumentException("the open room has one mode: --mod or --game, not both");
            if (cfg.MaxPlayers < 0) throw new ArgumentException("--max cannot be below 0");
            if (build && !dev) throw new ArgumentException("--build opens a level being made to be built in by hand: give --dev and --game too");
            if (look && !dev) throw new ArgumentException("--look opens a level being made to be looked at: give --dev and --game too");
            if (look && build) throw new ArgumentException("--look and --build cannot go together: a level is opened to be looked at or to be built in");
            if ((newWorld || noWorld) && !dev) throw new ArgumentException("--new-world and --no-world are for the world of a level being made: give --dev and --game too");
            if (newWorld && noWorld) throw new ArgumentException("--new-world and --no-world cannot go together");
            if (serverSite != null && (!dev || build)) throw new ArgumentException("--site opens one site of a level alone on flat ground (the Spike app's plans/59): give --dev and --game, and no --build");
            // --dev forces loopback, lets the system pick a port unless --port was given, and
            // needs at least one player before a game starts.
            if (dev)
            {
                if (gamePath == null || secretsPath != null) throw new ArgumentException("--dev plays one level being made: give --game, and no --secrets");
                cfg.Loopback = true;
                if (!portGiven) cfg.Port = 0;
                if (minPlayers == 0) minPlayers = 1;
            }
        }
        catch (ArgumentException x) { error = x.Message; return null; }

        // Nothing before this line logs, so refused flags produce only the error and no log
        // output.
        log.Info($"Vellevan server, {ModList.All.Length} mods");
        Catalogue? catalogue = null; WorkshopSupport? workshop = null;
        // Ordinal ordering keeps the starters in the same order on every machine, whatever the
        // culture.
        var starters = new SortedDictionary<string, string>(StringComparer.Ordinal);  // filled by the Catalogue, handed to the workshop
        if (secretsPath != null)
        {
            // The secrets file is checked first; the lobby's own settings are checked only once
            // the file is acceptable.
            error = ReadSecrets(secretsPath, cfg) ?? LobbyProblem(cfg);
            if (error != null) return null;
            if (gamesFolders.Count == 0) gamesFolders.Add("Games");
            // The catalogue must run before Workshop, because Workshop copies the starters as they
            // stand at that moment.
            catalogue = Catalogue(gamesFolders, log, modePrefix, starters);
            workshop = Workshop(log, starters);
        }
        else if (lobbyFlags)
            { error = "--id, --address, --region, --games, --mode-prefix, --cache, --tests-for, --world-empty and --rescue are for the lobby: give --secrets too"; return null; }
        // The cache folder is made absolute, by default a cache folder beside the executable. This
        // is done only for a lobby.
        if (secretsPath != null)
            cfg.CacheFolder = Path.GetFullPath(cacheFolder ?? Path.Combine(AppContext.BaseDirectory, "cache"));

        var server = new GameServer(cfg, log, catalogue, workshop);
        // With no mode named, a lobby starts with no open room, while a plain server opens the
        // sandbox mod.
        if (modId == null && gamePath == null)
        {
            if (chosen.Count > 0) { error = "--opt sets the open room's options: name its mode with --mod or --game"; return null; }
            if (secretsPath != null) return server;
            modId = "sandbox";
        }
        Func<Mod> make;
        if (gamePath != null)
        {
            Func<LuaGame> maker;
            // The dev flag goes into the game's loader. A script error here refuses the flags,
            // with the script's message as the reason.
            try { maker = LuaGame.Maker(gamePath, out _, dev); }
            catch (GameScriptException failed) { error = failed.Message; return null; }
            if (serverSite != null)
            {
                // MakeSiteGame calls whole, not maker. Since maker is reassigned to MakeSiteGame
                // just below, calling maker would make it call itself.
                var whole = maker;
                // Tried once here, so a site the level does not have is said before anything starts.
                try { whole().SiteTrial(serverSite); }
                catch (Exception failed) when (failed is ArgumentException or GameScriptException) { error = failed.Message; return null; }
                LuaGame MakeSiteGame() => whole().SiteTrial(serverSite);
                maker = MakeSiteGame;
            }
            // Every game made from a file sends its warnings to the server's log.
            Mod MakeLoggedMod() { var game = maker(); game.Warn = log.Warn; return game; }
            make = MakeLoggedMod;
        }
        else
        {
            // An unknown mod id is refused here, once. FindMod looks the mod up again on every
            // call.
            if (ModList.Find(modId!) == null) { error = $"no mod '{modId}'"; return null; }
            Mod FindMod() => ModList.Find(modId!);
            make = FindMod;
        }

        // The world of a level being made is kept in worlds/ under the current directory, one game of a level at a time.
        FolderStore? worldStore = null; SaveImage? save = null;
        // Only plain dev play of a game file keeps a world; building, looking and single-site
        // openings never do.
        if (dev && !build && !look && serverSite == null && gamePath != null)
        {
            // One game is made here just to read its card: its id names the world's folder, and
            // Stays says whether it keeps a world at all.
            var card = (LuaGame)make();
            if (card.Declared.Card.Stays && !noWorld)
            {
                worldStore = new FolderStore(Path.Combine(Directory.GetCurrentDirectory(), "worlds"), card.Id, log);
                // A failed first try prints WAITING for whatever reads standard output. Retries
                // then come every 100 ms, about 300 of them within WorldWaitSeconds, before the
                // level gives up.
                if (!worldStore.TryLock())
                {
                    Console.WriteLine("WAITING"); Console.Out.Flush();
                    var held = Stopwatch.StartNew();
                    while (!worldStore.TryLock())
                    {
                        if (held.Elapsed.TotalSeconds > WorldWaitSeconds) { error = $"the world of {card.Id} is held by another game of this level: close that one first"; return null; }
                        Thread.Sleep(100);
                    }
                }
                // The old world is put aside before Load, so Load finds no world and the room
                // begins a new one. Nothing is logged when there was nothing to put aside.
                if (newWorld) { var aside = worldStore.PutAside("old"); if (aside != null) log.Info($"the world of {card.Id} was put aside as worlds/{aside}: a new world begins"); }
                save = worldStore.Load();
                if (worldStore.Note != null) { Console.WriteLine($"NOTE {worldStore.Note}"); Console.Out.Flush(); }
            }
        }
        HandBuilt? keeper = null;
        // The room is opened once here. OpenRoom is passed again as the third argument only when
        // no world is kept, so a room with a kept world is never offered a way to be made again.
        try { server.AddRoom(OpenRoom(), true, worldStore != null ? null : new Func<Room>(OpenRoom)); }
        catch (ArgumentException refused) { error = refused.Message; return null; }
        // Out parameters cannot be captured by a local function, so OpenRoom sets keeper and the
        // result is copied to built here.
        built = keeper;
        return server;

        Room OpenRoom()
        {
            Room room;
            try { room = new Room("open", make(), chosen, cfg.TickRate, log, save); }
            catch (Exception refusedToOpen) when (save != null && worldStore != null && refusedToOpen is not GameScriptException)
            {
                // A kept world that cannot be opened again is put aside, and the room opens on a new one.
                room = new Room("open", make(), chosen, cfg.TickRate, log, null);
                // The broken world is put aside after the new room has opened, so a failure in the
                // new room leaves the old world where it was.
                var aside = worldStore.PutAside("broken");
                Console.WriteLine($"NOTE The world of {worldStore.Level} could not be opened again ({refusedToOpen.Message}): it was put aside as worlds/{aside}, and a new world was made.");
                Console.Out.Flush();
            }
            // A loaded world is used by at most one room; any later call of OpenRoom starts empty.
            save = null;
            if (worldStore != null) room.KeepIn(worldStore);
            // These settings run after the room is made, so --dev's zero gather wait overrides
            // --gather.
            if (minPlayers > 0) room.MinPlayers = minPlayers;
            if (gather >= 0) room.GatherWait = gather;
            if (dev)
            {
                room.GatherWait = 0;                                  // a dev room opens at once
                room.Defs.World.Flying = true;                        // and anyone in it may fly
            }
            if (look) room.OpenToLook();
            // Only the first room opened gets a hand builder; later rooms are left as they are.
            if (build && keeper == null)
            {
                room.OpenToBuild();
                keeper = new HandBuilt(server, room, (LuaGame)room.WorldMod, log);
            }
            return room;
        }
    }

    /// <summary>The lobby's catalogue of one games folder.</summary>
    public static Catalogue Catalogue(string gamesFolder, ILog log, string idPrefix = "")
        => Catalogue(new List<string> { gamesFolder }, log, idPrefix, null);

    /// <summary>The lobby's catalogue: every built-in mod, then every game in the games folders. A game's folder name and its
    /// script text go into <paramref name="starters"/> when it is given.</summary>
    public static Catalogue Catalogue(List<string> gamesFolders, ILog log, string idPrefix = "", IDictionary<string, string>? starters = null)
    {
        // Built-in mods are offered before any game, so when two modes clash, the built-in one
        // gets the first chance at the id.
        var modes = new Catalogue(idPrefix);
        foreach (var make in ModList.All) Offer(modes, make, null, log);
        foreach (var folder in gamesFolders) OfferGames(modes, folder, log, starters);
        var ids = new List<string>();
        foreach (var mode in modes.Modes) ids.Add(mode.Id);
        log.Info($"offers {ids.Count} modes to the lobby: {string.Join(", ", ids)}");
        return modes;
    }

    private static void OfferGames(Catalogue modes, string gamesFolder, ILog log, IDictionary<string, string>? starters)
    {
        if (!Directory.Exists(gamesFolder))
        {
            log.Warn($"no games folder at {Path.GetFullPath(gamesFolder)}: none of its games are offered");
            return;
        }
        var folders = Directory.GetDirectories(gamesFolder);
        // Folders are sorted ordinally so games are offered in the same order on every system. In
        // that order, "Zeta" comes before "alpha".
        Array.Sort(folders, StringComparer.Ordinal);
        foreach (var folder in folders)
        {
            var file = Path.Combine(folder, "game.lua");
            // A folder with no game.lua is skipped without a warning; one whose script fails is
            // skipped with a warning.
            if (!File.Exists(file)) continue;
            Func<LuaGame> maker;
            string source;
            try { maker = LuaGame.Maker(file, out source, false); }
            catch (GameScriptException failed) { log.Warn($"{file} is left out: {failed.Message}"); continue; }
            Offer(modes, () => { var game = maker(); game.Warn = log.Warn; return game; }, file, log);
            // Starters are keyed by folder name alone. A folder of the same name in a later games
            // folder replaces the earlier one's text.
            if (starters != null) starters[Path.GetFileName(folder)] = source;
        }
    }

    /// <summary>
    /// Every loader here gives each game it makes the server log's Warn. Starters is a copy, so
    /// later changes to the caller's dictionary do not reach the workshop.
    /// </summary>
    private static WorkshopSupport Workshop(ILog log, IDictionary<string, string> starters) => new WorkshopSupport
    {
        Load = (modeId, file, text) =>
        {
            var maker = LuaGame.Maker(modeId, file, text, (LevelFolder?)null);
            return () => { var game = maker(); game.Warn = log.Warn; return game; };
        },
        Check = (name, text) => GameCheck.Check(name, text, null, null).HubFields(),
        CheckSeconds = 6,
        Starters = new Dictionary<string, string>(starters),
        LoadFolder = (modeId, folder) =>
        {
            // A level folder is read into one script text, named game.lua, and its folder is given
            // to the game as well.
            var maker = LuaGame.Maker(modeId, "game.lua", GameCheck.ReadLevel(folder), new LevelFolder(folder));
            return () => { var game = maker(); game.Warn = log.Warn; return game; };
        },
        CheckFolder = (name, folder) => GameCheck.CheckFolder(name, folder).LevelFields(),
    };

    /// <summary>The account ids of <c>--tests-for</c>: 1 to 8 of them, comma-separated, each <c>acc_</c> and twelve lowercase letters or digits.</summary>
    private static string[] TestAccounts(string given)
    {
        // Blank parts are skipped, so "a,,b" and a trailing comma are accepted. A repeated id is
        // kept once.
        var ids = new List<string>();
        foreach (var part in given.Split(','))
        {
            var id = part.Trim();
            if (id.Length == 0) continue;
            // Sixteen characters are "acc_" plus the twelve that follow. An uppercase letter or
            // any other character in those twelve fails the check.
            var ok = id.Length == 16 && id.StartsWith("acc_", StringComparison.Ordinal);
            for (var j = 4; ok && j < id.Length; j++) ok = id[j] is >= 'a' and <= 'z' or >= '0' and <= '9';
            if (!ok)
                throw new ArgumentException("--tests-for takes account ids like acc_aaaaaaaaaaaa, comma-separated: '" + (id.Length > 40 ? id.Substring(0, 40) : id) + "' is not one");
            if (!ids.Contains(id)) ids.Add(id);
        }
        // The count is taken after repeats are dropped, so nine ids that include one repeat are
        // accepted as eight.
        if (ids.Count == 0 || ids.Count > 8) throw new ArgumentException("--tests-for takes 1 to 8 account ids, comma-separated");
        return ids.ToArray();
    }

    private static void Offer(Catalogue modes, Func<Mod> make, string? path, ILog log)
    {
        // Catalogue.Add returns a reason when it refuses a mode, or null. The mode is left out
        // with a warning rather than stopping the lobby.
        var problem = modes.Add(make);
        if (problem != null) log.Warn((path != null ? path + ": " : "") + problem + "; it is left out");
    }

    /// <summary>Compiles the engine ahead when asked, then plays a small two-player game through its rules on a quiet log,
    /// so the first real room does not pay for it. Returns the milliseconds both took.</summary>
    public static double WarmUp(bool ahead = true)
    {
        // Compiling and playing are timed apart and added at the end. The returned total stays
        // right even though the game's timer starts after the compiling.
        var number = Stopwatch.StartNew();
        if (ahead) CompileAhead();
        var compiled = number.Elapsed.TotalMilliseconds;
        var timed = Stopwatch.StartNew();
        // The small game uses teams, goals, blocks, items, a kit, counters, pickups, a shop menu,
        // a generator, a keeper and zones. The ticks below can then run through those paths of the
        // engine once before any real room.
        var room = new Room("warm-up",
            new LuaGame("warm", "warm/game.lua", "\ncard { name = \"Warm\", teams = { { id = \"red\" }, { id = \"blue\" } }, max_players = 2, options = { goals = { 2, start = 2 } } }\ntexts { go = \"Go!\", scored = \"{1} scored for {2}!\", line = \"Round {1}\", broken = \"Broken\" }\nblocks { plank = { look = \"planks\", break_time = 0.1 }, heart = { look = \"cloth\", break_time = 0.1 } }\nitems { planks = { kind = \"block\", block = \"plank\", count = 9 }, pick = { kind = \"tool\", breaks = { \"plank\", \"heart\" } },\n  sword = { kind = \"sword\", damage = 1, knockback = 2 }, bow = { kind = \"bow\", arrows = 2, arrow_back = 1, draw = 0.1 } }\nkit \"k\" { \"planks\", \"pick\", \"sword\", \"bow\" }\ncounters { coin = { look = \"coin\", on_out = \"drop\" } }\npickups { coin = { look = \"coin\", counts = \"coin\" }, cap = { look = \"crown\", carry = true, slows = 0.9 }, bell = { look = \"star\" } }\nmenu \"shop\" { title = \"go\", { id = \"planks\", item = \"planks\", price = { coin = 1 } }, { id = \"word\", text = \"broken\", price = { coin = 99 } } }\nrules { collapse = true, keep_map_blocks = true, void_height = 4, health = 20, backpack = 9, drop = true }\nlocal function ready(p, wait) p:spawn(p.team .. \"_spawn\", wait); p:equip(\"k\") end\nfunction on.join(p) ready(p) end\nfunction on.start() hud.scoreboard(\"red\", \"blue\"); hud.clock(60); hud.text(\"a\", \"line\", 1); every(0.5, function() end); after(0.2, function() end); round.start()\n  hud.counter(\"coin\"); pickup.put(\"bell\", \"red_goal\"); generator(\"forge\"):set(\"every\", 0.3); menu(\"shop\", players()[1]):set(\"word\", \"price\", { coin = 98 }); menu(\"shop\"):hide(\"word\")\n  players()[1]:count(\"coin\", 5); players()[2]:carry(\"cap\"); players()[1]:menu(\"shop\") end\nfunction on.pickup(p, thing) local k = thing.kind .. thing.count end\nfunction on.drop(p, thing) local k = thing.kind end\nfunction on.choice(p, menu, id) p:count(\"coin\", 1) end\nfunction on.round_start() world.reset(); for _, p in players() do ready(p); p:freeze(0.1) end; say(\"go\") end\nfunction on.enter(zone, p)\n  if zone.tag ~= \"goal\" or zone.team == p.team then return end\n  score(p.team, 1); say(\"scored\", p, team(p.team)); p:tell(\"go\")\n  if score(p.team) >= options.goals then win(p.team) else round.start() end\nend\nfunction on.leave_zone(zone, p) end\nfunction on.placed(p, block, at) end\nfunction on.broken(p, block, at) end\nfunction on.out(p, why, by) if mark(p.team .. \"_heart\").standing then ready(p, 0.2) end; local n = team(p.team).alive + #team(p.team):players() + #alive() end\nfunction on.mark_broken(m, by) hud.team_state(m.team, \"broken\"); m:restore(); hud.team_state(m.team) end\nfunction on.used(p, m) p:tell(\"go\"); used = true end\nfunction on.hit(p, by, item, amount) end\nfunction on.clock_end() local r, b = score(\"red\"), score(\"blue\"); if r == b then draw() elseif r > b then win(\"red\") else win(\"blue\") end end\nmap { size = { 24, 16, 24 }, fill { from = { 0, 4, 0 }, to = { 9, 4, 23 }, block = \"stone\" },\n  zone { name = \"red_goal\", tag = \"goal\", team = \"red\", from = { 0, 5, 0 }, to = { 1, 6, 23 } },\n  zone { name = \"blue_goal\", tag = \"goal\", team = \"blue\", from = { 6, 5, 0 }, to = { 7, 6, 23 } },\n  mark { name = \"red_heart\", at = { 5, 20 }, block = \"heart\", team = \"red\" }, mark { name = \"blue_heart\", at = { 4, 3 }, block = \"heart\", team = \"blue\" },\n  generator { name = \"forge\", at = { 3, 4 }, gives = \"coin\", every = 0.5, holds = 3 }, keeper { name = \"seller\", at = { 5, 4 }, menu = \"shop\" },\n  spawn { name = \"red_spawn\", at = { 3, 2 }, facing = \"east\" }, spawn { name = \"blue_spawn\", at = { 4, 20 }, facing = \"east\" } }\n", null),
            null, 60, new QuietLog(), null);
        // Only the first session is kept, as one. Its players face one way and every other player
        // faces the opposite way.
        var one = room.Join(null, "a"); room.Join(null, "b");
        // Stepping stops as soon as the room is Playing, or after 400 ticks, so a game that never
        // reaches Playing cannot hang the warm-up.
        for (var tick = 0; tick < 400 && room.Phase != MatchPhase.Playing; tick++)
        {
            foreach (var session in room.Sessions)
            {
                var input = new PlayerInput { Move = { MoveZ = 127, Yaw = session == one ? (ushort)1024 : (ushort)3072 } }; // east, or west, per player
                // Place a block, break it, then strike and use items.
                if (tick % 20 == 5) input = new PlayerInput { Move = { Yaw = session.State.Yaw }, Edit = EditKind.Place, Target = new Cell(Fix.Cell(session.State.Motion.X), 5, 6), Slot = 0 };
                if (tick % 20 > 5 && tick % 20 < 15) input = new PlayerInput { Move = { Yaw = session.State.Yaw }, Edit = EditKind.Mine, Target = new Cell(Fix.Cell(session.State.Motion.X), 5, 6), Slot = 1 };
                if (tick % 20 >= 15)
                {
                    input = new PlayerInput { Move = { Yaw = session == one ? (ushort)2048 : (ushort)0 }, Slot = (byte)(tick % 40 < 20 ? 2 : 3), Attack = true, Use = tick % 20 < 19, Seen = room.Tick * 16 };
                }
                var prove = session == one ? new Cell(4, 5, 3) : new Cell(5, 5, 20); // the other team's heart
                // Ticks 10 to 23 override the cycle to mine the other team's heart, and tick 10
                // also interacts with it.
                if (tick >= 10 && tick < 24) input = new PlayerInput { Move = { Yaw = session.State.Yaw }, Edit = EditKind.Mine, Target = prove, Slot = 1, Interact = tick == 10, InteractAt = prove };
                // Ticks 30 to 36 open the keeper, choose from the menu, click and gather in the
                // inventory, and close the menu, one step per tick.
                if (tick == 30) input.Keeper = 1;
                if (tick == 31) { input.ChooseMenu = 1; input.Choose = 1; }
                if (tick == 32) input.Inv = new InvAction(InvMove.Click, 0, 0);
                if (tick == 33) input.Inv = new InvAction(InvMove.Click, 9, 0);
                if (tick == 34) input.Inv = new InvAction(InvMove.Click, 9, 0);
                if (tick == 35) input.Inv = new InvAction(InvMove.Gather, 0, 0);
                if (tick == 36) input.CloseMenu = true;
                // The input is queued under the next seq after the last one taken, so each tick's
                // input is the next one the session takes.
                session.Queue[session.LastSeq + 1] = input;
            }
            room.Step();
        }
        return timed.Elapsed.TotalMilliseconds + compiled;
    }

    /// <summary>Compiles every method and constructor of the engine's own types ahead, so none is compiled during play.</summary>
    private static void CompileAhead()
    {
        foreach (var assembly in new[] { typeof(Fix).Assembly, typeof(GameServer).Assembly, typeof(LuaGame).Assembly })
        {
            foreach (var type in assembly.GetTypes())
            {
                // Types with open generic parameters cannot be prepared without type arguments.
                // Only types whose namespace starts with Vellevan are taken.
                if (type.ContainsGenericParameters || type.Namespace == null || !type.Namespace.StartsWith("Vellevan", StringComparison.Ordinal)) continue;
                // DeclaredOnly keeps each type to its own members, so an inherited method is
                // compiled once, with the type that declares it.
                const BindingFlags all = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
                foreach (var method in type.GetMethods(all))
                {
                    // Abstract and open generic methods cannot be compiled without more
                    // information, and a method with no body has nothing to compile.
                    if (method.IsAbstract || method.ContainsGenericParameters || method.GetMethodBody() == null) continue;
                    // A method that fails to compile is skipped, so one failure does not stop the
                    // rest of the warm-up.
                    try { RuntimeHelpers.PrepareMethod(method.MethodHandle); } catch (Exception) { }
                }
                foreach (var constructor in type.GetConstructors(all))
                {
                    if (constructor.GetMethodBody() == null) continue;
                    try { RuntimeHelpers.PrepareMethod(constructor.MethodHandle); } catch (Exception) { }
                }
            }
        }
    }

    /// <summary>Reads a secrets file and takes its three values into <paramref name="cfg"/>: backend, serverKey, ticketKey.
    /// Returns what is wrong with the file, or <c>null</c>.</summary>
    public static string? ReadSecrets(string path, ServerConfig cfg)
    {
        string text;
        try { text = File.ReadAllText(path); }
        catch (Exception unreadable) when (unreadable is IOException or UnauthorizedAccessException)
        { return "cannot read " + path + ": " + unreadable.Message; }
        Dictionary<string, object?>? d = null;
        // Field returns null both for a missing name and for a value that is not a string.
        string? Field(string name) => d is not null && d.TryGetValue(name, out var v) ? v as string : null;
        // Text that is not JSON leaves d null; so does JSON that is not an object. Both cases fall
        // to the same message below.
        try { d = Json.Parse(text) as Dictionary<string, object?>; } catch (FormatException) { }
        var backend = Field("backend"); var key = Field("serverKey"); var ticketKey = Field("ticketKey");
        if (d == null || String.IsNullOrEmpty(key) || String.IsNullOrEmpty(ticketKey)
            || backend == null || !backend.StartsWith("https://", StringComparison.Ordinal) && !backend.StartsWith("http://", StringComparison.Ordinal))
            return path + " must be {\"backend\": \"https://.../api/game\", \"serverKey\": \"...\", \"ticketKey\": \"...\"}";
        // Trailing slashes are trimmed, so "x/" and "x" give the same backend URL.
        cfg.BackendUrl = backend.TrimEnd('/'); cfg.ServerKey = key!; cfg.TicketKey = ticketKey!;
        return null;
    }

    /// <summary>What is wrong with the lobby's own settings, or <c>null</c>.</summary>
    private static string? LobbyProblem(ServerConfig cfg)
    {
        // The checks run in order, so only the first problem is reported.
        if (cfg.ServerId.Length == 0) return "--secrets needs --id: this process's id in the server list, like milan-1:7778";
        if (cfg.ServerId.Length > 64) return "--id is at most 64 characters";
        foreach (var c in cfg.ServerId)
        {
            if (c is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or >= '0' and <= '9' or '.' or '_' or ':' or '-') continue;
            return "--id may hold letters, digits, '.', '_', ':' and '-' only";
        }
        if (cfg.Address.Length == 0) return "--secrets needs --address: where games reach this server, like 203.0.113.237";
        // A space anywhere is refused, and longer than 255 characters too. Other blank characters
        // are not checked.
        if (cfg.Address.Length > 255 || cfg.Address.IndexOf(' ') >= 0) return "--address is one word of at most 255 characters";
        // Region and name must hold something other than blanks, but their limits are counted on
        // the untrimmed text.
        if (cfg.Region.Trim().Length == 0 || cfg.Region.Length > 32) return "--region is 1 to 32 characters";
        if (cfg.Name.Trim().Length == 0 || cfg.Name.Length > 64) return "--name is 1 to 64 characters";
        return null;
    }

    /// <summary>A log that says nothing, for the warm-up game.</summary>
    private sealed class QuietLog : ILog
    {
        /// <summary>
        /// Both methods drop their line, so the warm-up game writes nothing to the console.
        /// </summary>
        public void Info(string line) { }
        public void Warn(string line) { }
    }
}
