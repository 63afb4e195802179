// What the game tools ask of a game: does this game.lua load, does the card say what the game's
// browser lists, and does a match go as far as to have players in it and begun.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Vellevan.Scripting;

/// <summary>
/// Checks a level's game script for the game tools. Check limits the thread's time and memory, then
/// Run loads the script into a LuaGame and checks its card. Run then collects its texts, builds a
/// Room, pictures its map, scans each source file for names the game cannot resolve, notes
/// declarations that do nothing or are never heard, and plays the match's start with test players
/// standing still. Every finding goes into one shared Result, either as a Mistake, which fails the
/// check, or as a note, which is advice only. Later stages are skipped when loading fails or the
/// thread limit is reached. Joining, reopening a kept world and trying sites alone come last and
/// depend on earlier stages. Check sorts the mistakes at the end, and Result writes everything as a
/// text report or as JSON fields.
/// </summary>
public static class GameCheck
{
    // The run's limits on its thread: seconds of work and bytes allocated.
    public const double Seconds = 6.0;
    /// <summary>
    /// Check hands both limits to LuaGame.LimitThisThread before any script runs and lifts them in
    /// its finally. Once either limit is passed, TooLong turns the limit's message into a mistake.
    /// </summary>
    public const long Memory = 402653184L;

    // The file the tools check, named in its own words: "game.lua", the file a maker writes,
    // never the internal id "game" the script is loaded under.
    private const string File = "game.lua";

    // The name a level's own file is reported under.
    public const string LevelFile = "game.lua";

    // Sites are tried alone while the trials together have taken less than this.
    private const double SiteTrialSeconds = 4.5;
    private const double SiteTrialLeft = 1.0;

    // At most this many rule lines are kept; a line repeated in a row is said once, with a count.
    private const int MostRuleLines = 80;

    // A lake whose ground all round its shore stands this many blocks above its water lies in a pit.
    private const int PitAbove = 4;

    // One level, checked: its text, or its source when one is given. The run is limited in time
    // and memory on this thread, every failure ends up in the result, and the mistakes are
    // ordered by file (game.lua first) and line.
    public static Result Check(string name, string text, LevelFolder folder = null, Vellevan.Scripting.LevelSource source = null)
    {
        // One Result is filled by Run and every helper it calls. Nothing is returned early, so the
        // caller always gets this object back unless Run throws.
        var r = new Result();
        // Times the whole check. The same stopwatch goes to Run as begun, so TrySites can stop
        // starting trials once the check as a whole has run five seconds.
        var m = System.Diagnostics.Stopwatch.StartNew();
        // The limits cover everything run on this thread until the finally lifts them: the room's
        // ticks, the reopened world and the site trials, not only the script's own code.
        LuaGame.LimitThisThread(Seconds, Memory);
        // A null text is checked as an empty script. When a source is given, the game is loaded
        // from it, but this text is still what Names reads for the main file's findings.
        try { Run(text ?? "", r, folder, source, m); }
        finally { LuaGame.UnlimitThisThread(); r.Ms = m.Elapsed.TotalMilliseconds; }
        // Re-sorts the mistakes once all stages are done. A mistake in game.lua maps to the empty
        // key, so it sorts before every other file name (ordinal), and within a file, mistakes
        // without a line go last. For example, built.txt:0, game.lua:0, game.lua:12 come out as
        // game.lua:12, game.lua:0, built.txt:0. OrderBy is stable, so equal keys keep the order
        // the stages added them in.
        var ordered = r.Mistakes.OrderBy(m => m.FileName == File ? "" : m.FileName, StringComparer.Ordinal).ThenBy(m => m.Line > 0 ? m.Line : int.MaxValue).ToList();
        // Mistakes is a readonly field, so the sorted order is copied back into the same list
        // rather than replacing it.
        r.Mistakes.Clear();
        r.Mistakes.AddRange(ordered);
        // Ok needs all four: the script loaded, the match began with no start problem, the
        // catalogue check gave a card, and no stage recorded a mistake. Notes never affect it.
        r.Ok = r.Loads && r.Starts && r.Card != null && r.Mistakes.Count == 0;
        return r;
    }

    // The game's own files, read where they lie, the way ReadLevel reads one text whole.
    public static Result CheckFolder(string name, string folder)
    {
        // Only read failures (IOException or UnauthorizedAccessException) are caught. The result
        // then has Loads false, one mistake at no line and Ms 0, and Check is never called. Other
        // exceptions pass to the caller.
        string text;
        try { text = ReadLevel(folder); }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        { var bad = new Result(); bad.Mistake(0, "the level's game.lua could not be read: " + e.Message); return bad; }
        // The text is checked together with a LevelFolder over the same folder, which the loaded
        // game is given alongside the text.
        return Check(name, text, new LevelFolder(folder));
    }

    // A level's game.lua, read whole from its folder.
    public static string ReadLevel(string folder)
        => System.IO.File.ReadAllText(System.IO.Path.Combine(folder, "game.lua"));

    // Loads the game, makes a match of it, checks its card, names, texts and sounds, and plays
    // its start with test players.
    static void Run(string text, Result r, LevelFolder folder, Vellevan.Scripting.LevelSource source, System.Diagnostics.Stopwatch begun)
    {
        LuaGame game;
        // A given LevelSource wins over the text. Either way the script loads under the id "game"
        // and reports as game.lua.
        try { game = source != null ? new LuaGame("game", "game.lua", source, folder) : new LuaGame("game", "game.lua", text, folder); }
        catch (GameScriptException ex)
        { r.Mistake(ex.Error.Line, ex.Error.Message, ex.Error.File.EndsWith("built.txt", StringComparison.Ordinal) ? "built.txt" : ex.Error.File); return; }
        catch (Exception ex) { r.Mistake(0, "the game could not be loaded: " + ex.Message); return; }
        // Reached only when the game loaded. A script error above keeps its own line and file,
        // with any file ending in built.txt reported by that short name, and returns with Loads
        // false so no other stage runs.
        r.Loads = true;
        // BuiltOutside and BuiltCells come from the loaded game: for example, 3 of 40 hand-built
        // cells off the map give one note. Both built.txt findings are notes, so they never fail
        // the check.
        if (game.BuiltOutside > 0) r.Notes.Add($"built.txt: {game.BuiltOutside} of the {game.BuiltCells} cells built by hand lie outside the map, so the level leaves them out (the map is smaller " +
            "than when they were built, or they were moved off it). vellevan built says where they lie; vellevan built move shifts them all");
        if (game.BuiltNoGround > 0) r.Notes.Add($"built.txt: {game.BuiltNoGround} plants built by hand have no solid block under them now, so the level leaves them out (their ground was " +
            "taken away in game.lua since). They stay in the file and come back when their ground does");
        // Loading alone may have used up the thread's budget. Stopping here records the limit as a
        // mistake and skips every later stage.
        if (TooLong(r)) return;
        // Catalogue.Check returns a problem message, or null with the card's details in info. The
        // lambda hands it the already loaded game instance.
        var meta = Vellevan.Server.Catalogue.Check("w:check", () => game, out var info);
        // A card problem is placed on the line where the game declares its card, so it sorts among
        // the script's own mistakes. Card then stays null, and Ok cannot be true.
        if (meta != null) r.Mistake(game.DeclaredOn("card"), "card: " + meta, File);
        else { r.Card = info.CardWithoutId; r.ContentLevel = info.Info.ContentLevel; r.Stays = info.Info.Stays; }
        // Texts come from what the script declared, not from the match. A later failure to build
        // the room still leaves them in the result.
        Words(game, r);

        // The warnings the game logs are kept, to be reported
        var log = new Quiet();
        // The script's warnings go to the same Quiet log the room is given, so Start and Reopen
        // read script and room warnings from one list.
        game.Warn = log.Warn;
        Vellevan.Server.Room room;
        // The room is built with this log and a null save image. Every later stage reads its map,
        // definitions and world.
        try { room = new Vellevan.Server.Room("check", game, null, 60, log, null); }
        catch (Exception ex) { r.Mistake(0, "no match could be made of the game: " + ex.Message); return; }
        if (TooLong(r)) return;
        // Picture runs before the name checks and the match, so the map text is kept even if a
        // later stage stops on the thread limit.
        r.Picture = Picture(room);
        // Further worlds are each built into a room of their own. Their maps are then checked for
        // passages against this room's map.
        Worlds(game, room, r);

        var named = new List<Mistake>();
        // Each extra source piece is checked on its own text, and its findings carry the piece's
        // path. Line numbers count within that piece.
        foreach (var f in game.Source.Pieces) foreach (var m in Names(f.Text, game, room)) r.Mistake(m.Line, m.Message, f.Path);
        // The main text's findings are kept in named. Start uses their line numbers to leave out
        // game errors already reported on the same line.
        named = Names(text, game, room);
        foreach (var m in named) r.Mistake(m.Line, m.Message);
        // Each file the source did not read becomes a note, not a mistake. The note says where
        // pieces and sites are looked for and how they are named.
        foreach (var off in game.Source.Unread) r.Notes.Add(off + " is not read: a piece is a .lua file of blocks/, shapes/, items/, animals/, trees/ or structures/ named with letters, digits, _ and - (like blocks/door.lua), and a site is sites/<name>.lua or sites/<name>/site.lua, its name small letters, digits and _");
        Inert(game, r);
        r.States.AddRange(game.StatesSaid());
        r.Notes.AddRange(game.StateNotes());
        r.Notes.AddRange(game.KitNotes());
        Pits(room, r);
        InsideBoxes(room, r);
        // AllText joins every source file, so Unheard and MakingNotes find a word wherever in the
        // level it is written.
        var whole = AllText(game);
        Unheard(whole, game, r);
        r.Client = game.ClientSummary;
        if (game.ClientNote != null) r.Notes.Add(game.ClientNote);
        foreach (var n in game.MakingNotes(whole)) r.Notes.Add(n);
        SoundPlaceNotes(room, r);
        // Start plays the match's first seconds and decides Starts. The lines Names reported are
        // passed in as a set of line numbers.
        Start(game, room, log, r, new HashSet<int>(named.Select(f => f.Line)));
        // Joining needs a match that began. Reopening also needs a world that stays, as read from
        // the card's info.
        if (r.Starts) Joins(room, r);
        if (r.Starts && room.Info.Stays) Reopen(game, folder, room, log, r);
        // Sites are tried only when no stage has recorded a mistake by now.
        if (r.Mistakes.Count == 0) TrySites(game, room, r, begun);
    }

    // A match that began is not yet a game someone can enter: a player joins it, and the room
    // writes that player their welcome. The welcome is written for the first test player and read
    // back the way a client reads it; what writing it allocates is excused from the run's budget.
    static void Joins(Vellevan.Server.Room room, Result r)
    {
        // The room's first session is the joiner. With no session there is nothing to welcome and
        // no mistake.
        var joiner = room.Sessions.FirstOrDefault();
        if (joiner == null) return;
        // Allocations on this thread are counted before and after the welcome is written. The
        // difference is excused, so writing the welcome does not count against the run's memory
        // limit.
        var thrown = System.GC.GetAllocatedBytesForCurrentThread();
        string problem;
        // WelcomeProblem reads the welcome back from its bytes, with welcome.Length as the count,
        // and returns null when it finds nothing wrong. A throw while writing becomes the problem
        // text instead.
        try { var welcome = room.WelcomeFor(joiner); problem = Vellevan.Net.GameClient.WelcomeProblem(welcome, welcome.Length); }
        catch (Exception ex) { problem = "the server could not write its welcome: " + ex.Message; }
        // The excuse is given even when writing threw, because whatever was allocated before the
        // throw still counted.
        LuaGame.ExcuseThisThread(System.GC.GetAllocatedBytesForCurrentThread() - thrown);
        if (problem != null) r.Mistake(0, "no game can join this level: " + problem + ". That is the game's mistake, not the level's: tell us, with the level; until it is mended, leave out what it names", File);
    }

    // A world that stays: the match keeps all it has, and the kept world opens over again as if
    // it had been turned off and on - read back from what the room wrote, by a fresh script over
    // the same source. It opens as if an hour later than it was kept.
    static void Reopen(LuaGame game, LevelFolder folder, Vellevan.Server.Room room, Quiet log, Result r)
    {
        Vellevan.Core.SaveImage image;
        // The room's capture is packed and read back through SaveCodec. SavedAt + 3600 makes the
        // reopened world open an hour after it was kept. A failure in capture, packing or reading
        // is one mistake.
        try { image = Vellevan.Net.SaveCodec.Read(room.Capture(true).Pack(), 1L); image.Opened = image.Head.SavedAt + 3600; }
        catch (Exception ex) { r.Mistake(0, "the world could not be kept: " + ex.Message); return; }
        LuaGame mod;
        Vellevan.Server.Room reopened;
        try
        {
            // A new LuaGame over the same source and folder, sharing the first game's log. What it
            // starts from is the image handed to the room below.
            mod = new LuaGame("game", "game.lua", game.Source, folder);
            mod.Warn = log.Warn;
            // Unlike the other rooms here, which are given null, this one is given the image read
            // back above.
            reopened = new Vellevan.Server.Room("check", mod, null, 60, log, image);
        }
        catch (Exception ex) { r.Mistake(0, "the world could not be opened again from what was kept: " + ex.Message); return; }
        if (TooLong(r)) return;
        // the same two seconds again, the test players back where they were
        foreach (var s in room.Sessions) reopened.Join(null, s.Name);
        // 2 * TickRate steps is two seconds. At 60 ticks a second that is 120 steps, with the
        // limit checked on steps 0, 10, …, 110.
        for (int t = 0; t < 2 * reopened.TickRate; t++)
        {
            foreach (var s in reopened.Sessions)
            {
                // Each step queues one input per session at the next sequence number. The input
                // has no movement and keeps the current yaw, so every player stands still facing
                // where they faced.
                var input = default(Vellevan.Core.PlayerInput);
                input.Move.Yaw = s.State.Yaw;
                s.Queue[s.LastSeq + 1] = input;
            }
            reopened.Step();
            if (t % 10 == 0 && TooLong(r)) return;
        }
        // Errors of the reopened script get a suffix naming the reopened world. A During of X
        // gives " (in X, the world opened again from its save)", while an empty During or
        // "loading" gives " (the world opened again from its save)".
        foreach (var e in mod.Errors) r.Mistake(e.Line, e.Message + (e.During.Length > 0 && e.During != "loading" ? " (in " + e.During + ", " : " (") + "the world opened again from its save)", e.File);
        // The note is added whether or not the reopened script reported errors. image.Bytes is the
        // size of the save as read back.
        r.Notes.Add($"a world that stays: kept after two seconds ({image.Bytes} bytes), opened again as if an hour later (on.wake(3600)) and played two seconds more with the test players back where they were");
    }

    // Every site the level names: one never placed is said so, and each is tried alone in a place
    // of its own, by one test player walking into it, then slept and walked into again. Trials stop
    // once they have taken their time, or the whole check five seconds; what was not tried is said.
    static void TrySites(LuaGame game, Vellevan.Server.Room room, Result r, System.Diagnostics.Stopwatch begun)
    {
        // SiteNames lists the sites the level declares. With none, there is no trial and no note.
        var names = game.SiteNames;
        if (names.Count == 0) return;
        // Times only the trials, separately from begun, which times the whole check.
        var timer = System.Diagnostics.Stopwatch.StartNew();
        int tried = 0;
        string probe = null;
        foreach (var name in names)
        {
            // A site counts as placed when some copy on the main map names it. A site with no copy
            // still goes on to be tried alone below.
            if (!room.Map.Sites.Exists(c => c.Site == name))
                r.Notes.Add($"the site \"{name}\" is never placed: place {{ \"{name}\", at = {{ x, z }} }} in game.lua's map puts a copy of it");
            // Past the trials' own budget, the loop keeps going without trying. Every later site
            // still gets its unplaced note and counts as not tried.
            if (timer.Elapsed.TotalSeconds > SiteTrialSeconds) continue;
            // begun times the whole check from Check's start, so this also stops trials once the
            // check passes five seconds, whatever the trials themselves took.
            if (begun.Elapsed.TotalSeconds > 5) continue;
            // tried counts every trial started, including ones whose setup then fails. Only sites
            // skipped for time count as not tried.
            tried++;
            Vellevan.Scripting.LuaGame alone;
            // SiteTrial makes a separate game holding this site alone. A script error is reported
            // at its own file and line, and the loop moves to the next site.
            try { alone = game.SiteTrial(name); }
            catch (Vellevan.Scripting.GameScriptException e) { r.Mistake(e.Error.Line, e.Error.Message, e.Error.File); continue; }
            catch (Exception e) { r.Mistake(0, $"the site \"{name}\" could not be tried alone: {e.Message}"); continue; }
            var log = new Quiet();
            alone.Warn = log.Warn;
            Vellevan.Server.Room room2;
            // The trial room needs one player and waits no time for gathering, since only one
            // tester joins it.
            try { room2 = new Vellevan.Server.Room("site", alone, null, 60, log, null) { GatherWait = 0, MinPlayers = 1 }; }
            catch (Exception e) { r.Mistake(0, $"the site \"{name}\" alone on flat ground could not be made: {e.Message}"); continue; }
            // The trial's map holds this site's copy first. That copy is the one walked into,
            // slept and checked for waking.
            var copy = room2.Map.Sites[0];
            var tester = room2.Join(null, "Tester");
            // Walks the tester at full forward move (MoveZ 127) toward the copy's middle, or
            // straight away from it, for the given number of ticks. It stops at once when the
            // limit is reached. The yaw is worked out again from the tester's position on every
            // tick.
            void Walk(int ticks, bool inward)
            {
                for (int t = 0; t < ticks && !TooLong(r); t++)
                {
                    var body = tester.State.Motion;
                    // The copy's middle in position units. + binds before <<, so (Min + Max + 1)
                    // << 15 is half of (Min + Max + 1) << 16. For Min.X 10 and Max.X 19 that is 15
                    // << 16, the start of cell 15, where cells are 1 << 16 units as Fix.Cell and
                    // >> 16 treat them.
                    int cx = copy.Min.X + copy.Max.X + 1 << 15, cz = copy.Min.Z + copy.Max.Z + 1 << 15;
                    // Atan2(dx, dz) measures the turn from +z toward +x. The fraction of a full
                    // turn times 4096, masked to 0..4095, is the yaw. A target straight along +x
                    // gives π/2, so yaw 1024; straight along -z gives π, so yaw 2048.
                    ushort yaw = (ushort)((int)Math.Round(Math.Atan2(cx - body.X, cz - body.Z) / (2 * Math.PI) * 4096) & 4095);
                    // Facing away is half a turn more, masked back into range: yaw 1024 becomes
                    // 3072, and 3072 becomes 1024.
                    if (!inward) yaw = (ushort)((yaw + 2048) & 4095);
                    var input = default(Vellevan.Core.PlayerInput);
                    input.Move.MoveZ = 127;
                    input.Move.Yaw = yaw;
                    tester.Queue[tester.LastSeq + 1] = input;
                    room2.Step();
                }
            }
            // One second toward the copy from wherever the tester joined.
            Walk(room2.TickRate, inward: true);
            // ToWorldFix turns a point in the copy's own frame into world units: half its width
            // across, at its local y 0, and one cell (1 << 16) back along its local z.
            var m = copy.Scope.ToWorldFix((copy.Scope.SizeX << 16) / 2, 0, -(1 << 16));
            // Y keeps the higher of the point's height and the tester's current height, and the
            // yaw is 0.
            var spot = new Vellevan.Core.Spawn { X = m.Item1, Y = Math.Max(m.Item2, tester.State.Motion.Y), Z = m.Item3, Yaw = 0 };
            room2.Place(tester, ref spot);
            // Two seconds and two ticks walking in from that spot.
            Walk(2 * room2.TickRate + 2, inward: true);
            // RulesOf returning anything but null is taken as the copy having woken.
            bool woke = room2.RulesOf(copy) != null;
            // The copy is put to sleep at once.
            room2.SleepNow(copy);
            // Its SleptAt is moved 86400 earlier before the second walk in.
            copy.Save.SleptAt -= 86400;
            // One second and two ticks walking in again, then the second RulesOf check.
            Walk(room2.TickRate + 2, inward: true);
            bool wokeAgain = room2.RulesOf(copy) != null;
            // Each script error of the trial game names the site, plus the phase unless that is
            // empty or "loading".
            foreach (var e in alone.Errors) r.Mistake(e.Line, $"{e.Message} (site {name} tried alone{(e.During.Length > 0 && e.During != "loading" ? ", in " + e.During : "")})", e.File);
            // Warnings starting with the trial game's own id, or containing "] site ", are left
            // out. Every other warning becomes a mistake of the trial, at no line.
            foreach (var w in log.Warnings)
                if (!w.StartsWith(alone.Id + ":") && !w.Contains("] site "))
                    r.Mistake(0, $"site {name} tried alone: {w}");
            // A site that never woke is reported once. One that woke the first time but not after
            // sleeping is reported with "the second time".
            if (!woke || !wokeAgain)
                r.Mistake(0, $"the site \"{name}\" did not wake for a test player walking into it{(woke ? " the second time" : "")}");
            // probe is given the site's text. A note is given only when the
            // forgetting site also has rules that change things.
            if (game.SiteForgets(name, out probe) && ChangesThings(probe))
                r.Notes.Add($"the site \"{name}\" has rules that change things and remembers nothing: what it changes is forgotten when it sleeps (its variables and timers end). Keep what must last in site {{ remembers = {{ ... }} }}, and each player's in player_remembers");
        }
        // For example, 7 sites with 4 tried gives "3 of the level's 7 sites were not tried alone".
        if (tried < names.Count)
            r.Notes.Add($"{names.Count - tried} of the level's {names.Count} sites were not tried alone: the check's time ran out (they are tried as they wake in play)");
        // A copy of a site with no name of its own: in a world that stays its memory is kept under
        // a name that changes if copies are written in another order.
        if (r.Stays)
            foreach (var copy in room.Map.Sites)
                if (game.NamedBySite(copy.Name))
                    r.Notes.Add($"the copy {copy.Name} of the site \"{copy.Site}\" has no name of its own: in a world that stays its memory is kept by its name, which changes if copies are written in another order. Give it name = \"...\"");
    }

    // Whether a chunk of the game file has rules that change things: editing the world, bringing
    // an animal, what a player carries, counts or knows, putting pickups.
    static bool ChangesThings(string text)
        => System.Text.RegularExpressions.Regex.IsMatch(Blank(text, strings: true),
            @"\bworld\s*\.\s*(set|fill|clear|replace|state)\s*\(|(?<![\w.:])animal\s*\(|:\s*(give|take|equip|count|learn)\s*\(|\bpickup\s*\.\s*put\s*\(");

    // The level's whole text, every file joined: a word a file writes is somewhere in it.
    static string AllText(LuaGame game)
        => string.Join("\n", game.Source.All.Select(f => f.Text));

    // True once the run's thread has gone over its limits: said as the run's mistake, and the pass
    // that noticed leaves out the rest of the run.
    static bool TooLong(Result r)
    {
        // ThreadLimitReached gives a message once the run's limits are passed, or null while
        // within them. Each later call adds the message again, but Result keeps a line-and-message
        // pair only once.
        var stop = Vellevan.Scripting.LuaGame.ThreadLimitReached();
        if (stop == null) return false;
        r.Mistake(0, stop);
        return true;
    }

    // Every text and translation key the level shows: its declared texts, the card's name, blurb,
    // teams and options, items, counters, keepers, pickups, kits and the blocks recipes are made
    // at. A key written twice keeps its first reading and gets its own line with "#2" added.
    static void Words(LuaGame game, Result r)
    {
        // Declared is what the script declared. The card, items, counters, pickups, kits and
        // recipes are all read from it.
        var d = game.Declared;
        // Keys already used, so a repeated key gets a numbered suffix instead of replacing the
        // first one.
        var seen = new HashSet<string>();
        void Key(string key, string value)
        {
            var k = key;
            // The first free suffix is taken: keys "a", "a", "a" become "a", "a#2", "a#3".
            for (int n = 2; !seen.Add(k); n++) k = key + "#" + n;
            r.Texts.Add(new KeyValuePair<string, string>(k, value));
        }
        foreach (var kv in d.Texts) Key(kv.Key, kv.Value);
        Key("card.name", d.Card.Name);
        // A missing blurb is stored as empty text, so the card.blurb key is always present.
        Key("card.blurb", d.Card.Blurb ?? "");
        foreach (var t in d.Card.Teams) Key("card.team." + t.Id, t.Name);
        // An option's label is its id with underscores as spaces, trimmed and capitalised, so
        // max_score gives "Max score". An id of only underscores trims to nothing and is used as
        // it stands.
        foreach (var o in d.Card.Options) { var say = o.Id.Replace('_', ' ').Trim(); Key("card.option." + o.Id, say.Length == 0 ? o.Id : char.ToUpperInvariant(say[0]) + say.Substring(1)); }
        foreach (var it in d.Items) Key("item." + it.Name, it.Name);
        foreach (var c in d.Counters) Key("counter." + c.Name, c.Name);
        // Keeper names are asked for only when the game declares a map.
        if (d.Map != null) foreach (var name in game.KeeperNames()) Key("keeper." + name, name);
        foreach (var p in d.Pickups) Key("pickup." + p.Name, p.Name);
        foreach (var k in d.Kits) Key("kit." + k.Name, k.Name);
        var stations = new List<string>();
        // Stations are the distinct non-empty At values of recipes, in first-seen order. A block
        // several recipes are made at gets one key.
        foreach (var rc in d.Recipes) if (!String.IsNullOrEmpty(rc.At) && !stations.Contains(rc.At)) stations.Add(rc.At);
        foreach (var st in stations) Key("block." + st, st);
    }

    // The match begun in a room with the test players standing still, writing down what its rules
    // say: does it begin, does it end at once, is a player out or stuck in blocks, what did the
    // game report.
    static void Start(LuaGame game, Vellevan.Server.Room room, Quiet log, Result r, HashSet<int> named)
    {
        // Plays the room with test players standing still. Everything the room or script says
        // while it plays is written down as rule lines with match times.
        var lobby = room.Lobby;
        int teams = lobby.Teams.Length;
        // How many test players join. With teams: two per team, or fewer if a team has fewer
        // seats, so 3 teams of 5 seats give 6. Without teams: 4, raised to the lobby's minimum or
        // lowered to its maximum, so min 1 max 8 gives 4, min 6 gives 6, and max 2 gives 2.
        int most = teams > 0 ? teams * Math.Min(lobby.Seats, 2) : Math.Max(lobby.MinPlayers, Math.Min(4, lobby.MaxPlayers));
        // Never fewer than the room's own minimum, so the formula above cannot leave the match
        // short of players.
        most = Math.Max(most, room.MinPlayers);
        // Start problems wait here until the end, so Starts can depend on whether any was found.
        var pending = new List<Mistake>();
        // ticks counts every step taken, for rule-line time stamps and the end-of-match note. last
        // and same let Rule collapse repeated lines.
        int ticks = 0;
        string last = null;
        int same = 0;
        bool stopped = false;
        // The players stand still for n ticks, unless the run's limits stop it.
        void Walk(int n)
        {
            // A Walk call after stopped is set does nothing, so a hit limit ends all further play.
            for (int i = 0; i < n && !stopped; i++)
            {
                foreach (var s in room.Sessions)
                {
                    var input = default(Vellevan.Core.PlayerInput);
                    input.Move.Yaw = s.State.Yaw;
                    s.Queue[s.LastSeq + 1] = input;
                }
                room.Step();
                // The limit is checked on each call's steps 0, 10, 20 and so on, so a Walk(1) call
                // checks it every time.
                if (i % 10 == 0 && TooLong(r)) stopped = true;
                ticks++;
            }
        }
        void Rule(string line)
        {
            // A line equal to the last one is only counted. Its count is written once a different
            // line comes, or at the end of Start.
            if (line == last) { same++; return; }
            if (same > 0) r.Rules[r.Rules.Count - 1] += $" (and {same} more alike)";
            last = line; same = 0;
            // The time stamp is match time in seconds with two decimals, invariant culture: 90
            // ticks at 60 a second gives "1.50 s: …". After 80 lines, a single "... and more" is
            // added and nothing after it.
            if (r.Rules.Count < MostRuleLines) r.Rules.Add((ticks / (double)room.TickRate).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " s: " + line);
            else if (r.Rules.Count == MostRuleLines) r.Rules.Add("... and more");
        }
        // A shown text is rendered with the room's texts. A player blank is looked up among the
        // sessions by id ("a player" if absent), and a team blank by index ("a team" if out of
        // range).
        string Name(Vellevan.Core.Text t) => t == null ? "(taken away)" : "\"" + t.Shown(room.Defs.Texts, id =>
        { foreach (var s in room.Sessions) if (s.Id == id) return s.Name; return "a player"; }, team => team >= 0 && team < lobby.TeamIds.Length ? lobby.TeamIds[team] : "a team") + "\"";
        // The room's messages name the session they went to, or "everyone" when it is null.
        room.Heard = (s, what, t) => Rule($"{(s == null ? "everyone" : s.Name)}: {what}: {Name(t)}");
        // Both hooks are set before anyone joins, so anything said on joining is recorded too.
        game.Heard = line => Rule(line);
        // The test players are named Player1, Player2 and so on.
        for (int i = 0; i < most; i++) room.Join(null, "Player" + (i + 1));

        // waiting for the match to begin
        stopped = false;
        while (room.Phase == Vellevan.Core.MatchPhase.Gathering && ticks < 13 * room.TickRate && !stopped) Walk(1);
        // The wait above runs at most 13 seconds of ticks, 780 steps at 60 a second, while the
        // lobby is still gathering. A stop by the limit returns with Starts false, and the limit's
        // message is already a mistake.
        if (stopped) return;
        bool began = room.Phase != Vellevan.Core.MatchPhase.Gathering;
        // Not beginning is a start problem, but play goes on so the other problems are still
        // found.
        if (!began) pending.Add(new Mistake { Message = $"the match did not begin with {most} players (it needs {room.MinPlayers})" });
        // A quarter second into the match: one already over ended as it began.
        int froze = stopped ? -1 : ticks;
        // A quarter second is TickRate / 4 steps, 15 at 60 a second. froze holds the tick the
        // match began on, or gave up on, for the end-of-match note.
        Walk(room.TickRate / 4);
        // Over after only a quarter second counts as ending at once and is a problem. Ending later
        // within the two seconds is only a note.
        bool ended = !stopped && room.Phase == Vellevan.Core.MatchPhase.Over;

        if (ended)
            pending.Add(new Mistake { Message = "the match ended as soon as it began (a win or draw in on.start or on.join, or a player starting inside a zone that wins)" });
        // A player who is out with no spawn pending, while the match plays, has nothing bringing
        // them back. At this point that is a problem.
        foreach (var s in room.Sessions)
            if (s.State.Out && !s.SpawnPending && room.Phase == Vellevan.Core.MatchPhase.Playing)
                pending.Add(new Mistake { Message = s.Name + (s.Team >= 0 ? $" ({lobby.TeamIds[s.Team]})" : "") + " is out of play as the match begins, and nothing brings them back (a start in a kill zone, or put out)" });
        // The rest of two seconds of play.
        Walk(2 * room.TickRate - room.TickRate / 4);
        // The walk just before is the rest of the two seconds: 120 - 15 = 105 steps at 60 a
        // second. A stop by the limit there ends Start with Starts false.
        if (stopped) return;
        // For example, ending at tick 150 after beginning at tick 60, at 60 a second, gives "the
        // match ended 1.5 s after it began".
        if (!ended && room.Phase == Vellevan.Core.MatchPhase.Over)
            r.Notes.Add("the match ended " + ((ticks - froze) / (double)room.TickRate).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " s after it began, with the test players standing still");

        // A game error on a line Names already reported is left out, unless it has no line. During
        // is added unless it is empty or "loading", and Count when it is over one.
        foreach (var e in game.Errors)
            if (!named.Contains(e.Line) || e.Line == 0)
                pending.Add(new Mistake { Line = e.Line, FileName = e.File, Message = e.Message + (e.During.Length > 0 && e.During != "loading" ? " (in " + e.During + ")" : "") + (e.Count > 1 ? $" ({e.Count} times)" : "") });
        // Warnings starting with the game's own id are left out. The rest become problems, with a
        // leading "[check] game: " removed where present.
        foreach (var w in log.Warnings)
            if (!w.StartsWith(game.Id + ":"))
                pending.Add(new Mistake { Message = w.StartsWith("[check] game: ") ? w.Substring("[check] game: ".Length) : w });

        // the players as the match left them: where, and whether they are stuck in blocks
        var tune = room.Defs.Tuning;
        // Each player is listed with the cell they stand in and whether they are out, out and
        // coming back, standing, or in the air. A player still out with nothing pending is a note.
        // A player in play whose body overlaps the world's blocks, by the room's tuning, is a
        // problem.
        foreach (var s in room.Sessions)
        {
            var m = s.State.Motion;
            var team = s.Team >= 0 ? lobby.TeamIds[s.Team] : "";
            var who = s.Name + (team.Length > 0 ? " (" + team + ")" : "");
            r.Players.Add($"{who} at {{ {Vellevan.Core.Fix.Cell(m.X)}, {Vellevan.Core.Fix.Cell(m.Y)}, {Vellevan.Core.Fix.Cell(m.Z)} }}" + (s.State.Out ? (s.SpawnPending ? ", out and coming back" : ", out") : (m.Grounded ? ", standing" : ", in the air")));
            // Two seconds after the match begins a player is still out of play and nothing will
            // ever bring them back.
            if (s.State.Out && !s.SpawnPending && room.Phase == Vellevan.Core.MatchPhase.Playing)
                r.Notes.Add(who + " is out of play two seconds after the match began, with nothing bringing them back (the test players stand still)");
            else if (!s.State.Out && Vellevan.Core.Motion.Overlaps(room.World, ref m, tune))
                pending.Add(new Mistake { Message = $"{who} is stuck inside blocks at {{ {Vellevan.Core.Fix.Cell(m.X)}, {Vellevan.Core.Fix.Cell(m.Y)}, {Vellevan.Core.Fix.Cell(m.Z)} }}" });
        }
        // a same line that ran on and on is said once, with the number
        if (same > 0 && r.Rules.Count > 0 && r.Rules.Count <= MostRuleLines) r.Rules[r.Rules.Count - 1] += $" (and {same} more alike)";
        // Before this, a last run of repeated rule lines gets its count added, unless the list has
        // passed 80 lines. The hooks are then cleared, so later play in Joins or Reopen adds no
        // rule lines.
        room.Heard = null;
        game.Heard = null;
        // Start problems are recorded only now, after the players have been listed.
        foreach (var m in pending) r.Mistake(m.Line, m.Message, m.FileName);
        // Starts is true only if the match left gathering and no start problem of any kind was
        // found.
        r.Starts = began && pending.Count == 0;
    }

    // Every name a level's script writes, checked against what the match can be asked for: names
    // nothing gives a value, members and methods the game's language lacks, parameters that hide
    // the game's own functions, and the quoted names passed to its calls (texts, teams, spawns,
    // zones, blocks, items, recipes, sounds, screens and more).
    static List<Mistake> Names(string text, LuaGame game, Vellevan.Server.Room room)
    {
        // The game's language: its globals, the members of its tables, the methods of each kind,
        // and what is not yet available.
        var language = game.Vocabulary();
        var found = new List<Mistake>();
        var seen = new HashSet<string>();
        // code has strings and comments blanked, for finding names. plain keeps strings but not
        // comments, for reading the quoted names passed to calls. Both keep every character's
        // place, so an index into either is an index into text.
        string code = Blank(text, strings: true);
        string plain = Blank(text, strings: false);
        var breaks = new List<int>();
        // Positions of the line breaks in ascending order, for turning a match's index into a
        // line.
        for (int i = 0; i < text.Length; i++) if (text[i] == '\n') breaks.Add(i);

        // A finding is unique by line and message, so the same name written twice on one line is
        // reported once.
        void AddFinding(int line, string message)
        { if (seen.Add(line + "|" + message)) found.Add(new Mistake { Line = line, Message = message }); }
        int LineOf(int index) { int at = breaks.BinarySearch(index); return (at < 0 ? ~at : at) + 1; }
        // Reports each quoted name a pattern captures in plain that is in neither names nor also.
        // The message names the call and suggests the nearest name, or says the game has none when
        // names is empty.
        void CheckWords(string pattern, int group, List<string> names, string what, string where, string[] also)
        {
            foreach (Match m in Regex.Matches(plain, pattern))
            {
                var word = m.Groups[group].Value;
                if (names.Contains(word) || also.Contains(word)) continue;
                AddFinding(LineOf(m.Index), names.Count == 0 ? $"{where}: \"{word}\" is not {what}: the game has none" : $"{where}: \"{word}\" is not {what}{Suggest(word, names)}; there are {string.Join(", ", names)}");
            }
        }
        // A recipe's At is a block index into the room's definitions, and that block's name is the
        // station.
        string StationName(Vellevan.Core.RecipeDef recipe) => room.Defs.Block((int)recipe.At).Name;
        bool IsWearable(Vellevan.Core.ItemDef item) => Vellevan.Core.Equipment.Wearable(room.Defs, item);

        // the names the file itself gives a value
        var locals = new HashSet<string>();
        // Every name the file gives a value counts as known everywhere in the file, whatever its
        // scope. That covers local functions, locals (with attributes such as <const> removed),
        // global functions, parameters other than ..., for variables and plain assignments.
        foreach (Match m in Regex.Matches(code, @"\blocal\s+function\s+([A-Za-z_]\w*)")) locals.Add(m.Groups[1].Value);
        foreach (Match m in Regex.Matches(code, @"\blocal\s+([A-Za-z_]\w*(?:\s*<\w+>)?(?:\s*,\s*[A-Za-z_]\w*(?:\s*<\w+>)?)*)"))
            foreach (var part in m.Groups[1].Value.Split(',')) locals.Add(Regex.Replace(part, @"<\w+>", "").Trim());
        foreach (Match m in Regex.Matches(code, @"\bfunction\s+([A-Za-z_]\w*)\s*\(")) locals.Add(m.Groups[1].Value);
        foreach (Match m in Regex.Matches(code, @"\bfunction\b[^(]*\(([^)]*)\)"))
            foreach (var part in m.Groups[1].Value.Split(','))
                if (part.Trim().Length > 0 && part.Trim() != "...") locals.Add(part.Trim());
        foreach (Match m in Regex.Matches(code, @"\bfor\s+([A-Za-z_]\w*(?:\s*,\s*[A-Za-z_]\w*)*)\s*(?:=|\bin\b)"))
            foreach (var part in m.Groups[1].Value.Split(',')) locals.Add(part.Trim());
        // An assignment counts when its targets follow the start of a line, ";", then, do, else,
        // end or ")", and its "=" is not the start of "==".
        foreach (Match m in Regex.Matches(code, @"(?:^|[;\n]|\bthen\b|\bdo\b|\belse\b|\bend\b|\))\s*([A-Za-z_]\w*(?:\s*,\s*[A-Za-z_]\w*)*)\s*=(?!=)", RegexOptions.Multiline))
            foreach (var part in m.Groups[1].Value.Split(',')) locals.Add(part.Trim());

        // a parameter named like one of the game's functions hides it inside its function
        foreach (Match fn in Regex.Matches(code, @"\bfunction\b[^(]*\(([^)]*)\)"))
        {
            // The function's body runs from just past its parameter list to the end BodyEnd
            // matches.
            int start = fn.Index + fn.Length;
            string body = code.Substring(start, BodyEnd(code, start) - start);
            foreach (var part in fn.Groups[1].Value.Split(','))
            {
                var p = part.Trim();
                // A parameter hides a global only if the body also calls it by that name: followed
                // by "(", a double quote or "{", and not right after ".", ":" or a word character.
                // The suggested new name is "shop" for menu, otherwise "the_" plus the name.
                if (p.Length != 0 && language.Globals.Contains(p) && Regex.IsMatch(body, @"(?<![\w.:])" + Regex.Escape(p) + @"\s*[(""{]"))
                    AddFinding(LineOf(fn.Index), $"the parameter '{p}' hides the game's own {p}(...) inside this function, so calling {p}(...) there fails: give the parameter another name, like '{(p == "menu" ? "shop" : "the_" + p)}'");
            }
        }

        // Known names are the language's globals plus every name the file gives a value.
        var known = new List<string>(language.Globals);
        known.AddRange(locals);
        var methods = language.AllMethods();
        // Open-brace depth for every character, to tell a table field's key from an assignment.
        var depth = BraceDepth(code);
        // Every word of code, where strings and comments are blanked, so only words the script
        // runs are looked at.
        foreach (Match w in Regex.Matches(code, @"[A-Za-z_]\w*"))
        {
            string word = w.Value;
            int at = w.Index, after = at + word.Length;
            // A match preceded by a letter, digit or underscore is the tail of something longer,
            // such as x1F in 0x1F, and is skipped.
            if (at > 0 && (char.IsLetterOrDigit(code[at - 1]) || code[at - 1] == '_')) continue;
            if (Array.IndexOf(Keywords, word) >= 0 || char.IsDigit(word[0])) continue;
            int before = PrevIndex(code, at);
            char prev = before >= 0 ? code[before] : '\0';
            // assigned means the next non-space character is "=" and the one after it is not, so
            // "x = 1" counts and "x == 1" does not.
            bool assigned = Next(code, after) == '=' && NextAfter(code, after) != '=';
            // After a single ".", the word is a member that Member checks; after a single ":", a
            // method that Method checks. ".." (concatenation) and "::" fall through to the
            // plain-name checks.
            if (prev == '.' && (before < 1 || code[before - 1] != '.')) { Member(code, before, word, game, language, AddFinding, LineOf); continue; }
            if (prev == ':' && (before < 1 || code[before - 1] != ':')) { Method(word, language, methods, AddFinding, LineOf(at)); continue; }
            // a field of a table being built: { name = ... }
            if (depth[at] > 0 && assigned && (prev == '{' || prev == ',' || prev == ';')) continue;
            // A name the game's Peek finds is known as well as the ones the file assigns.
            if (known.Contains(word) || game.Peek(word) != null) continue;
            // A few names get a fixed explanation. Any other unknown name takes ClientWordFor's
            // wording if it has one, and failing that is called unknown, with the nearest known
            // name suggested.
            string message = word switch
            {
                "print" => "print is not in a game's language: a game shows only its declared texts (say, p:tell, hud.text)",
                "require" or "load" or "loadstring" or "dofile" or "loadfile" or "io" or "os" or "debug" or "package" or "coroutine" or "collectgarbage"
                    => "'" + word + "' is not in a game's language: a game is one file and sees nothing outside its match",
                "unpack" => "unknown name 'unpack': it is table.unpack",
                "self" => "unknown name 'self': a game's functions are plain functions; a player's own things are p.name, p.team, p.data",
                _ => LuaGame.ClientWordFor(word) ?? $"unknown name '{word}'{Suggest(word, known)}: nothing in the file gives it a value and it is not part of a game's language",
            };
            AddFinding(LineOf(at), message);
        }

        // The names each call may take, read from the built room and its definitions, not from the
        // script text.
        var texts = new List<string>(game.Declared.Texts.Keys);
        var spawns = room.Map.Spawns.Where(s => s.Name != null).Select(s => s.Name).ToList();
        var zones = room.Map.Zones.Select(z => z.Name).ToList();
        var marks = room.Map.Marks.Select(z => z.Name).ToList();
        var kits = room.Defs.Kits.Keys.ToList();
        var items = room.Defs.Items.Select(i => i.Name).ToList();
        // The first block definition is left out of the block names, and "air" is accepted
        // separately through the air list.
        var blocks = room.Defs.Blocks.Skip(1).Select(b => b.Name).ToList();
        var teams = room.Lobby.TeamIds.ToList();
        var counters = room.Defs.Counters.Select(c => c.Name).ToList();
        var things = room.Defs.Things.Select(t => t.Name).ToList();
        var menus = room.Defs.Menus.Select(m => m.Name).ToList();
        var generators = room.Map.Generators.Select(g => g.Name).ToList();
        var none = Array.Empty<string>();
        var air = new[] { "air" };
        const string aText = "a text declared in texts { ... }";
        // Each pattern captures a quoted name that is the whole argument, ending at "," or ")":
        // say("win") is checked, but say("win" .. n) and say(x) are not. (?<![:.]) keeps p:say and
        // t.say out of the plain say check.
        CheckWords(@"(?<![:.])\bsay\s*\(\s*""([^""\n]*)""(?=\s*[,)])", 1, texts, aText, "say", none);
        CheckWords(@":tell\s*\(\s*""([^""\n]*)""(?=\s*[,)])", 1, texts, aText, "p:tell", none);
        CheckWords(@"hud\.text\s*\(\s*""[^""\n]*""\s*,\s*""([^""\n]*)""(?=\s*[,)])", 1, texts, aText, "hud.text", none);
        CheckWords(@"hud\.team_state\s*\(\s*[^,\n]+,\s*""([^""\n]*)""(?=\s*[,)])", 1, texts, aText, "hud.team_state", none);
        // A quoted first argument of hud.team_state must be a team; a quoted second argument must
        // be a text.
        CheckWords(@"hud\.team_state\s*\(\s*""([^""\n]*)""(?=\s*[,)])", 1, teams, "a team", "hud.team_state", none);
        CheckWords(@":spawn\s*\(\s*""([^""\n]*)""(?=\s*[,)])", 1, spawns, "a spawn on the map", "p:spawn", none);
        CheckWords(@"(?<![:.])\bzone\s*\(\s*""([^""\n]*)""\s*\)", 1, zones, "a zone on the map", "zone", none);
        CheckWords(@"(?<![:.])\bmark\s*\(\s*""([^""\n]*)""\s*\)", 1, marks, "a mark on the map", "mark", none);
        CheckWords(@"world\.(?:fill|clear)\s*\(\s*""([^""\n]*)""(?=\s*[,)])", 1, zones, "a zone on the map", "world.fill/clear", none);
        // world.fill's second argument is a block, while its first, when quoted, is a zone.
        CheckWords(@"world\.fill\s*\([^,\n]*,\s*""([^""\n]*)""(?=\s*[,)])", 1, blocks, "a kind of block", "world.fill", air);
        foreach (var call in new[] { "replace", "count" })
            CheckWords(@"world\." + call + @"\s*\(\s*""([^""\n]*)""(?=\s*,)", 1, zones, "a zone on the map", "world." + call, none);
        // For set and count, a quoted last argument after the first is a block. For replace and
        // count, a quoted first argument followed by more is a zone.
        foreach (var call in new[] { "set", "count" })
            CheckWords(@"world\." + call + @"\s*\([^,\n]*,\s*""([^""\n]*)""(?=\s*\))", 1, blocks, "a kind of block", "world." + call, air);
        CheckWords(@"world\.replace\s*\([^,\n]*,\s*""([^""\n]*)""(?=\s*,)", 1, blocks, "a kind of block", "world.replace", air);
        // world.replace's second and third arguments are both blocks, and the third must be the
        // last.
        CheckWords(@"world\.replace\s*\([^,\n]*,[^,\n]*,\s*""([^""\n]*)""(?=\s*\))", 1, blocks, "a kind of block", "world.replace", air);
        CheckWords(@":equip\s*\(\s*""([^""\n]*)""(?=\s*[,)])", 1, kits, "a kit", "p:equip", none);
        CheckWords(@":(?:give|take)\s*\(\s*""([^""\n]*)""(?=\s*[,)])", 1, items, "an item", "p:give/take", none);
        CheckWords(@":has\s*\(\s*""([^""\n]*)""(?=\s*[,)])", 1, items, "an item", "p:has", none);
        CheckWords(@":(?:learn|forget|knows)\s*\(\s*""([^""\n]*)""(?=\s*\))", 1, room.Defs.Recipes.Select(rc => rc.Name).ToList(), "a recipe", "p:learn/forget/knows", none);
        // Stations are blocks some recipe is made at (At not 0), each name once.
        CheckWords(@":craft\s*\(\s*""([^""\n]*)""(?=\s*\))", 1, room.Defs.Recipes.Where(rc => rc.At != 0).Select(StationName).Distinct().ToList(), "a station (a block some recipe is made at)", "p:craft", none);
        // Only wearable items may be worn. The wording says armour when the game declares no
        // slots.
        CheckWords(@":wear\s*\(\s*""([^""\n]*)""(?=\s*\))", 1, room.Defs.Items.Where(IsWearable).Select(i => i.Name).ToList(), room.Defs.Slots.Count == 0 ? "armour" : "a thing worn in a slot", "p:wear", none);
        CheckWords(@":refill\s*\(\s*""([^""\n]*)""(?=\s*\))", 1, kits, "a kit", "p:refill", none);
        CheckWords(@"(?<![:.])\b(?:score|team)\s*\(\s*""([^""\n]*)""(?=\s*[,)])", 1, teams, "a team", "score/team", none);
        // win also takes "most" and "everyone" besides team ids.
        CheckWords(@"(?<![:.])\bwin\s*\(\s*""([^""\n]*)""(?=\s*[,)])", 1, teams, "a team (or \"most\", or \"everyone\")", "win", new[] { "most", "everyone" });
        CheckWords(@":count\s*\(\s*""([^""\n]*)""(?=\s*[,)])", 1, counters, "a counter", "p:count", none);
        CheckWords(@"hud\.counter\s*\(\s*""([^""\n]*)""(?=\s*[,)])", 1, counters, "a counter", "hud.counter", none);
        CheckWords(@"pickup\.put\s*\(\s*""([^""\n]*)""(?=\s*[,)])", 1, things, "a kind of pickup", "pickup.put", none);
        CheckWords(@":carry\s*\(\s*""([^""\n]*)""(?=\s*\))", 1, things, "a kind of pickup", "p:carry", none);
        CheckWords(@"(?<![:.])\bgenerator\s*\(\s*""([^""\n]*)""\s*\)", 1, generators, "a generator on the map", "generator", none);
        CheckWords(@"(?<![:.\w])menu\s*\(\s*""([^""\n]*)""(?=\s*[,)])", 1, menus, "a menu", "menu", none);
        CheckWords(@":menu\s*\(\s*""([^""\n]*)""(?=\s*\))", 1, menus, "a menu", "p:menu", none);
        var own = room.Defs.OwnSounds;
        // Music and backgrounds accept the game's own, the level's own sounds, its declared sounds
        // that loop, and "places" and "none".
        var loops = own.Concat(room.Defs.Sounds.Where(s => s.Loop).Select(s => s.Name)).Concat(new[] { "places", "none" }).ToList();
        CheckWords(@"(?<![:.])\bmusic\s*\(\s*""([^""\n]*)""(?=\s*\))", 1, language.Music.Concat(loops).ToList(), "music the game has, or a sound of the level's own that loops", "music", none);
        CheckWords(@"(?<![:.])\bbackground\s*\(\s*""([^""\n]*)""(?=\s*\))", 1, language.Backgrounds.Concat(loops).ToList(), "a background sound the game has, or a sound of the level's own that loops", "background", none);
        CheckWords(@"(?<![:.])\bplay\s*\(\s*""([^""\n]*)""(?=\s*[,)])", 1, own.Concat(room.Defs.Sounds.Select(s => s.Name)).ToList(), "a sound of the level's (one declared in sounds { ... }, or a file in its sounds folder)", "play", none);
        CheckWords(@"(?<![:.])\bplay_video\s*\(\s*""([^""\n]*)""(?=\s*[,)])", 1, room.Defs.OwnVideos.ToList(), "a video of the level's (a file videos/<name>.mp4, made with ./vellevan make video)", "play_video", none);
        // Screens whose name has a "." in it are left out of what screen(...) may name.
        var screens = room.World.Screens.Where(s => s.Name.IndexOf('.') < 0).Select(s => s.Name).ToList();
        CheckWords(@"(?<![:.\w])screen\s*\(\s*""([^""\n]*)""\s*\)", 1, screens, "a screen on the map", "screen", none);
        CheckWords(@"(?<![:.\w])screen\s*\(\s*""[^""\n]*""\s*\)\s*:\s*play\s*\(\s*""([^""\n]*)""(?=\s*[,)])", 1, room.Defs.OwnVideos.ToList(), "a video of the level's (a file videos/<name>.mp4, made with ./vellevan make video)", "screen:play", none);
        // Every quoted string inside hud.scoreboard(...) on one line must be a team.
        foreach (Match call in Regex.Matches(plain, @"hud\.scoreboard\s*\(([^)\n]*)\)"))
            foreach (Match quoted in Regex.Matches(call.Groups[1].Value, @"""([^""]*)"""))
            {
                var team = quoted.Groups[1].Value;
                if (!teams.Contains(team))
                    AddFinding(LineOf(call.Index), "hud.scoreboard: \"" + team + "\" is not a team" + Suggest(team, teams) + (teams.Count == 0 ? ": the game has no teams; hud.scoreboard() with nothing lists every player" : ""));
            }
        // A text call whose line has some word's .name, or ").name", after its opening is
        // reported: the blank was given a name instead of the player or team itself.
        foreach (Match m in Regex.Matches(plain, @"(?:\bsay|:tell|hud\.text|hud\.team_state)\s*\([^\n]*?(\b[A-Za-z_]\w*|\))\.name\b"))
            AddFinding(LineOf(m.Index), "a text's blank is " + (m.Groups[1].Value == ")" ? "a team's .name" : m.Groups[1].Value + ".name") + ": pass the player (p) or the team (team(\"red\")) itself and the game shows the name; a blank is never words of the game's own");
        // Findings come back ordered by line, the order Run adds them in.
        found.Sort((a, b) => a.Line.CompareTo(b.Line));
        return found;
    }

    // A method called with ':' that no kind of thing in the game's language has, or not yet.
    static void Method(string name, Vocabulary language, SortedSet<string> methods, Action<int, string> add, int line)
    {
        // A kind's name as the script writes it, from Writes, otherwise the kind itself.
        string KindWritten(string kind) => language.Writes.TryGetValue(kind, out var written) ? written : kind;
        // A kind's methods that are available now, written like kind:method(), leaving out the
        // not-yet ones.
        string MethodList(string kind) => string.Join(", ", language.MethodsOf[kind].Where(x => !language.NotYet.Contains(KindWritten(kind) + ":" + x)).Select(x => KindWritten(kind) + ":" + x + "()"));

        var owners = language.WhoHas(name);
        // If any kind has this method available, there is nothing to report.
        if (owners.Any(k => !language.NotYet.Contains(KindWritten(k) + ":" + name))) return;
        // All kinds that have it have it only as not yet, so it is reported under the first of
        // them.
        if (owners.Count > 0)
        {
            add(line, KindWritten(owners[0]) + ":" + name + "(...) is not available yet: it comes with a later part of the rules");
            return;
        }
        // No kind has it at all. The message lists every kind except string, joined like "a
        // player, an item or a team", each with its methods.
        var kinds = language.MethodsOf.Keys.Where(k => k != "string").ToList();
        var described = kinds.Select(k => (k == "team" ? "team(id)" : WithArticle(k)) + " has " + MethodList(k));
        string who = string.Join(", ", kinds.Take(kinds.Count - 1).Select(WithArticle)) + (kinds.Count > 1 ? " or " : "") + WithArticle(kinds[kinds.Count - 1]);
        add(line, $":{name}(...) is not something {who} can do{Suggest(name, methods)}. {string.Join("; ", described)}");
    }

    // A member read with '.': an event of on, a card option, a name the world remembers, or a
    // member of one of the game's own tables.
    static void Member(string code, int dot, string name, LuaGame game, Vocabulary language, Action<int, string> add, Func<int, int> line)
    {
        // The owner is the word before the dot, skipping spaces. If that word itself follows a "."
        // or ":", as with b in a.b.c, the member is deeper and not checked.
        int end = dot - 1;
        while (end >= 0 && char.IsWhiteSpace(code[end])) end--;
        int start = end;
        while (start >= 0 && (char.IsLetterOrDigit(code[start]) || code[start] == '_')) start--;
        string owner = end >= 0 ? code.Substring(start + 1, end - start) : "";
        if (start >= 0 && (code[start] == '.' || code[start] == ':')) return;
        // on.x is checked only against the not-yet list, so an event name the game lacks is not
        // reported here.
        if (owner == "on")
        {
            if (language.NotYet.Contains("on." + name))
                add(line(dot), $"on.{name} is never called yet: {(name == "touch" ? "touching another player comes" : "it comes")} with a later part of the rules");
            return;
        }
        if (owner == "options")
        {
            // options.x must name an option the card declares.
            var options = game.Declared.Card.Options.Select(o => o.Id).ToList();
            if (!options.Contains(name))
                add(line(dot), options.Count != 0
                    ? $"options.{name}: the card has no option '{name}'{Suggest(name, options)}; its options are {string.Join(", ", options)}"
                    : "options." + name + ": the card declares no options");
            return;
        }
        if (owner == "memory")
        {
            // memory.x must be a name the world remembers. With no remembers declared, the list is
            // empty.
            var remembered = game.Declared.Remembers?.World.Select(n => n.Name).ToList() ?? new List<string>();
            if (!remembered.Contains(name))
                add(line(dot), remembered.Count != 0
                    ? $"memory.{name}: the world remembers no '{name}'{Suggest(name, remembered)}; it remembers {string.Join(", ", remembered)}"
                    : $"memory.{name}: the level remembers nothing for the world; declare it, like remembers {{ world = {{ {name} = 0 }} }}");
            return;
        }
        // Only owners that are globals with a member list are checked. Any other owner, or no
        // owner at all, is left alone.
        if (!language.Members.TryGetValue(owner, out var members) || !language.Globals.Contains(owner)) return;
        string full = owner + "." + name;
        if (language.NotYet.Contains(full))
        {
            add(line(dot), full + " is not available yet: it comes with a later part of the rules");
            return;
        }
        // Hints come after the not-yet check and before the member list, so string.find gets its
        // own explanation, not a list of members.
        if (Hints.TryGetValue(full, out var hint))
        {
            add(line(dot), full + " is " + hint);
            return;
        }
        if (!members.Contains(name))
            add(line(dot), members.Count != 0
                ? $"{owner} has no '{name}'{Suggest(name, members)}; it has {string.Join(", ", members.Where(x => !language.NotYet.Contains(owner + "." + x)))}"
                : full + " is not available yet");
    }

    // The source with its comments blanked out, and its strings too when asked, keeping every
    // character's place and every line break.
    static string Blank(string source, bool strings)
    {
        // Works on a copy of the characters. A blanked character becomes a space, and line breaks
        // are never touched.
        var c = source.ToCharArray();
        int i = 0;
        int level, length;
        while (i < c.Length)
        {
            char ch = c[i];
            // A quoted string runs to its closing quote of the same kind or to the end of its
            // line. The quotes stay; with strings set, everything between them is blanked, and a
            // backslash blanks itself and the character after it, so an escaped quote does not end
            // the string.
            if (ch == '"' || ch == '\'')
            {
                int j = i + 1;
                for (; j < c.Length && c[j] != ch && c[j] != '\n'; j++)
                {
                    if (c[j] == '\\')
                    {
                        if (strings) c[j] = ' ';
                        j++;
                        if (j < c.Length && strings && c[j] != '\n') c[j] = ' ';
                    }
                    else if (strings) c[j] = ' ';
                }
                // Resumes just past the closing quote, or past the line break of an unclosed
                // string.
                i = j + 1;
            }
            else if (ch == '[' && Long(c, i, out level, out length))
            {
                // A long string's contents lie between its opening and closing brackets, which
                // have the same length. The brackets themselves stay.
                int end = LongEnd(c, i + length, level);
                if (strings)
                    for (int k = i + length; k < end - length && k < c.Length; k++)
                        if (c[k] != '\n') c[k] = ' ';
                i = end;
            }
            else if (ch == '-' && i + 1 < c.Length && c[i + 1] == '-')
            {
                // A comment runs from "--" to the end of the line, or to the close of a long
                // bracket opening right after it. All of it, dashes included, is blanked.
                int k = i + 2;
                if (k < c.Length && c[k] == '[' && Long(c, k, out level, out length)) k = LongEnd(c, k + length, level);
                else while (k < c.Length && c[k] != '\n') k++;
                for (int m = i; m < k && m < c.Length; m++)
                    if (c[m] != '\n') c[m] = ' ';
                i = k;
            }
            else i++;
        }
        return new string(c);
    }

    // A long bracket opening at `at`: [[, [=[, [==[ and so on.
    static bool Long(char[] c, int at, out int level, out int length)
    {
        // level counts the "=" signs and length covers the whole opening: for "[==[", level is 2
        // and length 4. "[=" not followed by "[" is no long bracket.
        level = 0;
        int i = at + 1;
        while (i < c.Length && c[i] == '=') { level++; i++; }
        length = i + 1 - at;
        return i < c.Length && c[i] == '[';
    }

    // Just past the long bracket of this level that closes, or the end of the text.
    static int LongEnd(char[] c, int from, int level)
    {
        // Looks for "]", exactly level "=" signs, then "]". For level 1, "]]" and "]==]" are
        // passed over, and "]=]" closes.
        for (int i = from; i < c.Length; i++)
        {
            if (c[i] != ']') continue;
            int j = i + 1, eq = 0;
            while (j < c.Length && c[j] == '=') { eq++; j++; }
            if (eq == level && j < c.Length && c[j] == ']') return j + 1;
        }
        // An unclosed long bracket runs to the end of the text.
        return c.Length;
    }

    // Where the block opened just before `from` ends.
    static int BodyEnd(string code, int from)
    {
        // Starts at depth 1 for the block already open. function, if, do and repeat open a block;
        // end and until close one. for and while are counted once, through their do, and elseif
        // does not match.
        int depth = 1;
        for (var m = BlockWords.Match(code, from); m.Success; m = m.NextMatch())
        {
            depth += m.Value == "end" || m.Value == "until" ? -1 : 1;
            if (depth == 0) return m.Index;
        }
        // An unclosed body runs to the end of the code.
        return code.Length;
    }

    // How many braces are open at each character.
    static int[] BraceDepth(string code)
    {
        // depth[i] is the count before character i. An extra "}" never drives it below 0, and the
        // last entry holds the count at the end.
        var depth = new int[code.Length + 1];
        int open = 0;
        for (int i = 0; i < code.Length; i++)
        {
            depth[i] = open;
            if (code[i] == '{') open++;
            else if (code[i] == '}') open = Math.Max(0, open - 1);
        }
        depth[code.Length] = open;
        return depth;
    }

    /// <summary>
    /// The index of the nearest non-space character before i, or -1 if there is none.
    /// </summary>
    static int PrevIndex(string s, int i)
    {
        i--;
        while (i >= 0 && char.IsWhiteSpace(s[i])) i--;
        return i;
    }

    /// <summary>
    /// The first non-space character at or after i, or '\0' at the end.
    /// </summary>
    static char Next(string s, int i)
    {
        while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        return i >= s.Length ? '\0' : s[i];
    }

    /// <summary>
    /// The character just after the first non-space one at or after i, to tell "=" from "==". Past
    /// the end it is '\0'.
    /// </summary>
    static char NextAfter(string s, int i)
    {
        while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        return i + 1 >= s.Length ? '\0' : s[i + 1];
    }

    // " (did you mean x?)" for the nearest name, when it is near enough.
    static string Suggest(string word, IEnumerable<string> names)
    {
        // Compares without case and keeps the first of equally near names.
        string best = null;
        int nearest = int.MaxValue;
        foreach (var n in names)
        {
            int d = Distance(word.ToLowerInvariant(), n.ToLowerInvariant());
            if (d < nearest) { best = n; nearest = d; }
        }
        // Near enough means at most a third of the word's length, and at least 1: "colr" (4)
        // allows 1, "colour" allows 2. An exact match gives nothing, but a name differing only in
        // case is suggested, such as "red" for "Red".
        if (best == null || nearest > Math.Max(1, word.Length / 3) || best == word) return "";
        return " (did you mean " + best + "?)";
    }

    // The edit distance between two short words.
    static int Distance(string a, string b)
    {
        // Words over 64 characters count as infinitely far, which also keeps the table small.
        if (a.Length > 64 || b.Length > 64) return int.MaxValue;
        // Edit distance: d[i, j] is the fewest inserts, deletes and changes that turn a's first i
        // characters into b's first j. "kitten" to "sitting" is 3.
        var d = new int[a.Length + 1, b.Length + 1];
        for (int i = 0; i <= a.Length; i++) d[i, 0] = i;
        for (int j = 0; j <= b.Length; j++) d[0, j] = j;
        for (int i = 1; i <= a.Length; i++)
            for (int j = 1; j <= b.Length; j++)
                d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1), d[i - 1, j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
        return d[a.Length, b.Length];
    }

    // A sound the level makes that nothing in its files ever names.
    static void Unheard(string text, LuaGame game, Result r)
    {
        // Comments are blanked but strings are kept, since a sound is named in quotes. The client
        // script's text is searched too.
        string heard = Blank(text, false) + "\n" + (game.Source.Client != null ? Blank(game.Source.Client.Text, false) : "");
        string sound = null;
        foreach (var c in game.Declared.Sounds)
        {
            string site = null;
            // A sound that SiteOf places in a site must be named in that site's own file; one
            // whose site file is not found is passed over. Any other sound may be named anywhere
            // in the level or client. A looping sound's note points to music or background instead
            // of play.
            if (Vellevan.Core.Pictures.SiteOf(c.Name, out site, out sound))
            {
                var file = game.Source.Sites.Find(f => f.Site == site);
                if (file != null && !Blank(file.Text, false).Contains("\"" + sound + "\""))
                    r.Notes.Add($"{file.Path}: sounds.{sound} is made but never heard: play(\"{sound}\") in the site's rules plays it for everyone in the site, play(\"{sound}\", p) for one player; or a block's used or stepped says sound = \"{sound}\"");
            }
            else if (!heard.Contains("\"" + c.Name + "\""))
                r.Notes.Add(!c.Loop
                    ? $"sounds.{c.Name} is made but never heard: play(\"{c.Name}\") in a function plays it for everyone, play(\"{c.Name}\", p) for one player"
                    : $"sounds.{c.Name} is made but never heard: name it as the music or the background (sound {{ music = \"{c.Name}\" }}, or music(\"{c.Name}\") in a function)");
        }
    }

    // What the level declares that does nothing.
    static void Inert(LuaGame game, Result r)
    {
        var d = game.Declared;
        // Food is only a note, and only when the rules give no health.
        var food = d.Items.Where(i => i.Kind == "food").Select(i => i.Name).ToList();
        if (food.Count > 0 && d.Rules.Health == 0)
            r.Notes.Add("items " + string.Join(", ", food) + ": food cannot be eaten in a game without health (rules { health = 20 })");
        if (!d.Rules.Nametags) r.Notes.Add("rules.nametags = false: name tags cannot be hidden yet");
        foreach (var b in d.Blocks)
        {
            if (b.Slippery) r.Notes.Add("blocks." + b.Name + ".slippery does nothing: a slippery block says slide = 1, like ice = { look = \"ice\", slide = 1 }");
            if (b.Bouncy) r.Notes.Add("blocks." + b.Name + ".bouncy does nothing: a bouncy block says bounce = 0.9, like slime = { look = \"slime\", bounce = 0.9 }");
        }
    }

    // Each sound place, described, and whether it can never hold.
    static void SoundPlaceNotes(Vellevan.Server.Room room, Result r)
    {
        // Places are numbered from 1 in the notes. NeverHolds gives a reason, or null when there
        // is none.
        var places = room.Defs.SoundPlaces;
        for (int i = 0; i < places.Count; i++)
        {
            r.Notes.Add($"sound place {i + 1}: {Vellevan.Core.SoundPlaces.Describe(places[i], room.Defs)}");
            var never = Vellevan.Core.SoundPlaces.NeverHolds(places[i], room.World);
            if (never != null) r.Notes.Add($"sound place {i + 1} can never hold: {never}");
        }
    }

    // Every inside box (a zone whose air is not outside), and whether it reaches over the ground.
    static void InsideBoxes(Vellevan.Server.Room room, Result r)
    {
        // Zones are measured against the ground formula when the world has one. Without it, each
        // inside box only gets its description.
        var terrain = room.World.Recipe?.Terrain;
        foreach (var zn in room.World.Zones)
        {
            // Only zones whose air gives outside as false; a zone with no air, or any other
            // outside value, is skipped.
            if (zn.Air == null || zn.Air.Outside != false) continue;
            int most = int.MinValue, atX = 0, atZ = 0, ground = 0;
            // Columns are sampled every 8 blocks each way, with the last step shortened to land on
            // the box's edge: Min.X 0 and Max.X 19 give x 0, 8, 16, 19. Sampling stays inside the
            // world.
            if (terrain != null)
                for (int x = Math.Max(0, zn.Min.X); x <= Math.Min(room.World.SizeX - 1, zn.Max.X); x += Math.Max(1, Math.Min(8, zn.Max.X - x)))
                {
                    for (int z = Math.Max(0, zn.Min.Z); z <= Math.Min(room.World.SizeZ - 1, zn.Max.Z); z += Math.Max(1, Math.Min(8, zn.Max.Z - z)))
                    {
                        // FineHeight is in position units, and >> 16 gives the cell of the
                        // ground's top.
                        int top = (int)(terrain.FineHeight(x, z) >> 16);
                        // most is how far the box's top stands above the ground at its worst
                        // sampled column.
                        if (zn.Max.Y - top > most) { most = zn.Max.Y - top; atX = x; atZ = z; ground = top; }
                        if (z == zn.Max.Z) break;
                    }
                    if (x == zn.Max.X) break;
                }
            string said = "zone \"" + zn.Name + "\" is an inside box (air = { outside = false }): while the eye is in it no far view, sun, sky or weather is drawn, and none of the sky's light reaches into it";
            // most 0 means the box's top is level with the ground's top, which the note gives as 1
            // over. A negative most means the box stays under the ground at every sampled column.
            if (most >= 0)
                r.Notes.Add($"{said}, but it reaches {most + 1} over the ground's top at {atX}, {atZ} (the ground's top there is {ground}, the box goes up to {zn.Max.Y}): " +
                    "an inside box holds closed space only, under the ground everywhere; begin it past the first bend of the way in, and split a hall that winds up into several boxes");
            else
                r.Notes.Add(terrain != null ? $"{said}; it lies under the ground's top everywhere ({-most} or more under it)" : said + "; the level has no ground formula to look at it against");
        }
    }

    // Each further world the level declares, made into a match of its own, and the passages
    // between the maps.
    static void Worlds(LuaGame game, Vellevan.Server.Room room, Result r)
    {
        // WorldNames lists the further worlds; with none, nothing here runs.
        if (game.WorldNames.Count == 0) return;
        var maps = new Dictionary<string, Vellevan.Core.GameMap>();
        foreach (var name in game.WorldNames)
        {
            LuaGame world;
            try { world = game.WorldGame(name); }
            catch (GameScriptException ex) { r.Mistake(ex.Error.Line, ex.Error.Message, ex.Error.File); continue; }
            catch (Exception ex) { r.Mistake(0, "world \"" + name + "\" could not be made: " + ex.Message); continue; }
            Vellevan.Server.Room made;
            // Each world's room gets a fresh Quiet log, so its warnings are not reported.
            try { made = new Vellevan.Server.Room("check/" + name, world, null, 60, new Quiet(), null); }
            catch (Exception ex) { r.Mistake(0, "no match could be made of world \"" + name + "\": " + ex.Message); continue; }
            // Only worlds whose room could be built take part in the passage check.
            maps[name] = made.Map;
            var w = made.World;
            var passages = made.Map.Passages.ConvertAll(p => "\"" + p.Name + "\" to " + (p.To == "main" ? "the main map" : "\"" + p.To + "\""));
            r.Notes.Add($"world \"{name}\" ({((Vellevan.Api.Mod)world).WorldTitle}): {w.SizeX} x {w.SizeY} x {w.SizeZ}{(w.Recipe?.Terrain != null ? ", on a ground formula" : "")}{(w.NoSky ? ", no sky (sky = false: lit by its own lamps alone)" : ", under its own sky")}; " +
                $"its passages {(passages.Count == 0 ? "none: nobody can come in but by the rules" : string.Join(", ", passages))}");
            InsideBoxes(made, r);
        }
        // PassageMistakes checks the main map's passages against the maps built here. Each message
        // becomes a mistake at no line.
        foreach (var n in LuaGame.PassageMistakes(room.Map, maps)) r.Mistake(0, n);
    }

    // A lake whose shore stands well above its water lies in a pit.
    static void Pits(Vellevan.Server.Room room, Result r)
    {
        // Without a ground formula there are no lakes to look at.
        var terrain = room.World.Recipe?.Terrain;
        if (terrain == null) return;
        for (int i = 0; i < terrain.Lakes.Count; i++)
        {
            var lake = terrain.Lakes[i];
            long lowest = long.MaxValue;
            // 16 points round the lake, every π/8, at 0.74 of its radius, stand for its shore. The
            // lowest ground among them is kept.
            for (int k = 0; k < 16; k++)
            {
                double angle = k * Math.PI / 8;
                int x = lake.X + (int)Math.Round(Math.Cos(angle) * lake.Radius * 0.74);
                int z = lake.Z + (int)Math.Round(Math.Sin(angle) * lake.Radius * 0.74);
                lowest = Math.Min(lowest, terrain.HeightAt(x, z));
            }
            // Heights are in position units, and >> 16 gives the block. For a lake at level 10
            // whose lowest shore point is block 15, that is 5 above, at least PitAbove's 4, so the
            // note suggests a level of about 15.
            long shore = lowest >> 16;
            if (shore - lake.Level >= PitAbove)
                r.Notes.Add($"terrain.lakes[{i + 1}] at {{ {lake.X}, {lake.Z} }} stands at {lake.Level}, and the ground all round its shore is {shore - lake.Level} blocks or more above that: " +
                    $"it lies in a pit, walls of earth round its water. Give it a level near the ground there (about {shore}), or put it where the ground is lower");
        }
    }

    // A span of at most `most` cells out of lo..hi, around `middle` when there is one.
    static (int, int) Fit(int lo, int hi, int most, int size, int middle)
    {
        // The range is returned as it is when it is no longer than most. With no middle, it is the
        // first most cells; otherwise most cells centred on middle and kept inside 0..size-1, not
        // inside lo..hi. For lo 0, hi 500, most 224, middle 300 and size 512, that gives 188..411.
        if (hi - lo + 1 <= most) return (lo, hi);
        if (middle < 0) return (lo, lo + most - 1);
        int from = Math.Clamp(middle - most / 2, 0, Math.Max(0, size - most));
        return (from, Math.Min(size - 1, from + most - 1));
    }

    // The map pictured as text: the highest block of each column, the spawns and the zones over
    // them, then the spawns, zones and marks listed.
    static string Picture(Vellevan.Server.Room room)
    {
        const string Capitals = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        const string Smalls = "abcdefghijklmnopqrstuvwxyz";
        var w = room.World;
        int sx = w.SizeX, sy = w.SizeY, sz = w.SizeZ;
        // Bounds start empty, with x0 past the end and x1 at -1. Extend grows them, clamped into
        // the map, so an x1 still at -1 afterwards means nothing was found.
        int x0 = sx, x1 = -1, z0 = sz, z1 = -1;
        var zones = room.Map.Zones;
        var spawns = room.Map.Spawns;
        int[,] top = null;
        var groups = new List<(string Name, List<Vellevan.Core.Zone> Zones)>();

        void Extend(int x, int z)
        {
            x = Math.Clamp(x, 0, sx - 1);
            z = Math.Clamp(z, 0, sz - 1);
            x0 = Math.Min(x0, x);
            x1 = Math.Max(x1, x);
            z0 = Math.Min(z0, z);
            z1 = Math.Max(z1, z);
        }
        int TopAt(int x, int z)
        {
            // Scans a column down from the top for its highest solid block, giving -1 when there
            // is none.
            int y = sy - 1;
            while (y >= 0 && !w.Solid(x, y, z)) y--;
            return y;
        }
        string TeamName(int t) => t < 0 || t >= room.Lobby.TeamIds.Length ? null : room.Lobby.TeamIds[t];
        char ZoneLetter(Vellevan.Core.Zone zn)
        {
            // A zone's letter is its group's index: a for the first group, z for the 26th, and "*"
            // after that.
            int at = groups.FindIndex(g => g.Zones.Contains(zn));
            return at >= Smalls.Length ? '*' : Smalls[at];
        }
        string ZoneTraits(Vellevan.Core.Zone zn)
            => (zn.Tag.Length > 0 ? ", tag " + zn.Tag : "") + (TeamName(zn.Team) != null ? ", team " + TeamName(zn.Team) : "")
               + ((zn.Effects & Vellevan.Core.ZoneEffect.Kill) != 0 ? ", kill" : "")
               + ((zn.Effects & Vellevan.Core.ZoneEffect.NoBuild) != 0 ? ", no_build" : "")
               + ((zn.Effects & Vellevan.Core.ZoneEffect.NoBreak) != 0 ? ", no_break" : "");
        // Describes the highest blocks under a zone's columns. In a lazy world only the pictured
        // part has heights, so the range is clipped to that part and the text says so.
        string Heights(int ax, int az, int bx, int bz)
        {
            bool cut = false;
            if (w.Lazy)
            {
                int fx = Math.Max(ax, x0), tx = Math.Min(bx, x1), fz = Math.Max(az, z0), tz = Math.Min(bz, z1);
                if (fx > tx || fz > tz) return "outside the part of the map pictured here";
                cut = fx > ax || tx < bx || fz > az || tz < bz;
                ax = fx; bx = tx; az = fz; bz = tz;
            }
            int low = int.MaxValue, high = int.MinValue, empty = 0, all = 0;
            for (int x = ax; x <= bx; x++)
                for (int z = az; z <= bz; z++)
                {
                    all++;
                    // Indexes are clamped into the map, for zones that reach past its edges.
                    int y = top[Math.Clamp(x, 0, sx - 1), Math.Clamp(z, 0, sz - 1)];
                    if (y < 0) empty++;
                    else { low = Math.Min(low, y); high = Math.Max(high, y); }
                }
            return (empty == all ? "no block in any of its columns" : low == high ? $"highest block in its columns at y {low}" : $"highest block in its columns from y {low} to {high}")
                + (empty > 0 && empty < all ? $"; {empty} of its {all} columns have no block" : "")
                + (cut ? $"; it reaches beyond the part of the map pictured here (x {x0}-{x1}, z {z0}-{z1}), and is counted only there" : "");
        }

        // A lazy world is measured only near its spawns, 40 cells each way, and over its zones.
        if (w.Lazy)
        {
            // a world made as it is walked: the part round the spawns and the zones
            foreach (var s in spawns)
            {
                Extend(Vellevan.Core.Fix.Cell(s.X) - 40, Vellevan.Core.Fix.Cell(s.Z) - 40);
                Extend(Vellevan.Core.Fix.Cell(s.X) + 40, Vellevan.Core.Fix.Cell(s.Z) + 40);
            }
            foreach (var zn in zones) { Extend(zn.Min.X, zn.Min.Z); Extend(zn.Max.X, zn.Max.Z); }
            // With no spawns and no zones there is nothing to picture.
            if (x1 < 0) return "(the map is empty)";
            // The picture is centred on the spawns' mean cell, when there are spawns, and held to
            // 224 by 160 cells.
            int midX = spawns.Count > 0 ? (int)Math.Round(spawns.Average(s => Vellevan.Core.Fix.Cell(s.X))) : -1;
            int midZ = spawns.Count > 0 ? (int)Math.Round(spawns.Average(s => Vellevan.Core.Fix.Cell(s.Z))) : -1;
            (x0, x1) = Fit(x0, x1, 224, sx, midX);
            (z0, z1) = Fit(z0, z1, 160, sz, midZ);
            // Heights are stored only up to the pictured part's far edge. Cells before x0 or z0
            // stay 0 and are never drawn.
            top = new int[sx > 0 ? x1 + 1 : 1, sz > 0 ? z1 + 1 : 1];
            for (int x = x0; x <= x1; x++)
                for (int z = z0; z <= z1; z++)
                    top[x, z] = TopAt(x, z);
        }
        else
        {
            // A fully made world is measured column by column. Bounds grow from columns with any
            // block, then from zones and spawns.
            top = new int[sx, sz];
            for (int x = 0; x < sx; x++)
                for (int z = 0; z < sz; z++)
                {
                    int y = TopAt(x, z);
                    top[x, z] = y;
                    if (y >= 0) Extend(x, z);
                }
            foreach (var zn in zones) { Extend(zn.Min.X, zn.Min.Z); Extend(zn.Max.X, zn.Max.Z); }
            foreach (var s in spawns) Extend(Vellevan.Core.Fix.Cell(s.X), Vellevan.Core.Fix.Cell(s.Z));
            if (x1 < 0) return "(the map is empty)";
        }
        // Wider than 112 or longer than 80 columns means each character cell covers 2 by 2 columns
        // and shows the highest.
        int step = x1 - x0 + 1 > 112 || z1 - z0 + 1 > 80 ? 2 : 1;

        // zones named alike but for a number at the end share a letter
        foreach (var zn in zones)
        {
            // Trailing digits, with an optional _, - or space before them, are dropped for the
            // group name. base_1, base-2 and base3 all share "base", and so one letter.
            var key = Regex.Replace(zn.Name, @"[_\- ]*\d+$", "");
            int at = groups.FindIndex(g => g.Name == key);
            if (at < 0) groups.Add((key, new List<Vellevan.Core.Zone> { zn }));
            else groups[at].Zones.Add(zn);
        }

        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"Map size {sx} across (x), {sy} up (y), {sz} along (z). Shown: x {x0} to {x1}, z {z0} to {z1}; north (+z) is up, east (+x) to the right" + (step > 1 ? "; each cell covers 2 x 2 columns (the higher one shown)." : "."));
        sb.AppendLine("Each cell: the height y of the highest block in that column (\" .\": no block at all, open void), then the letter of a spawn (capital) or of the smallest zone over that column (small), or a space.");
        sb.AppendLine();
        var head = new System.Text.StringBuilder(" z\\x ");
        // Every fifth shown column gets its x, padded to two characters and cut to three.
        for (int x = x0; x <= x1; x += step)
            head.Append((x - x0) % (5 * step) == 0 ? (x.ToString().PadLeft(2) + " ").Substring(0, 3) : "   ");
        sb.AppendLine(head.ToString().TrimEnd());
        // Rows run from z1 down, so +z is at the top.
        for (int z = z1; z >= z0; z -= step)
        {
            var row = new System.Text.StringBuilder(z.ToString().PadLeft(4) + " ");
            for (int x = x0; x <= x1; x += step)
            {
                int high = -1;
                char mark = ' ';
                Vellevan.Core.Zone smallest = null;
                for (int dz = 0; dz < step; dz++)
                    for (int dx = 0; dx < step; dx++)
                    {
                        int cx = x + dx, cz = z - dz;
                        // In a 2 by 2 cell, columns past the pictured edge are left out.
                        if (cx > x1 || cz < z0) continue;
                        high = Math.Max(high, top[cx, cz]);
                        // The smallest zone by area over any column of the cell gives the cell its
                        // letter.
                        foreach (var zn in zones)
                            if (cx >= zn.Min.X && cx <= zn.Max.X && cz >= zn.Min.Z && cz <= zn.Max.Z && (smallest == null || ZoneArea(zn) < ZoneArea(smallest)))
                                smallest = zn;
                        // A spawn standing in the cell marks it with its capital, the first spawn
                        // in order winning. A spawn's mark beats a zone's letter.
                        for (int i = 0; i < spawns.Count && mark == ' '; i++)
                            if (Vellevan.Core.Fix.Cell(spawns[i].X) == cx && Vellevan.Core.Fix.Cell(spawns[i].Z) == cz)
                                mark = i < Capitals.Length ? Capitals[i] : '#';
                    }
                if (mark == ' ' && smallest != null) mark = ZoneLetter(smallest);
                // Each cell shows its height in two characters: " ." for no block, "^^" for 100
                // and up, otherwise the number padded. Its mark follows.
                row.Append(high < 0 ? " ." : high >= 100 ? "^^" : high.ToString().PadLeft(2));
                row.Append(mark);
            }
            sb.AppendLine(row.ToString().TrimEnd());
        }
        sb.AppendLine();
        sb.AppendLine("Spawns:");
        for (int i = 0; i < spawns.Count; i++)
        {
            var s = spawns[i];
            // feet is the spawn's cell in y, and the spawn stands on the block below it.
            int feet = Vellevan.Core.Fix.Cell(s.Y);
            string team = TeamName(s.Team);
            sb.AppendLine($"  {(i < Capitals.Length ? Capitals[i] : '#')} spawn \"{s.Name ?? "(unnamed)"}\"{(team != null ? " (team " + team + ")" : "")} at x {Vellevan.Core.Fix.Cell(s.X)}, z {Vellevan.Core.Fix.Cell(s.Z)}: stands on the block at y {feet - 1}, feet at y {feet}.");
        }
        sb.AppendLine("Zones (a player is in a zone when the cell of their feet is inside it):");
        for (int g = 0; g < groups.Count; g++)
        {
            char letter = g < Smalls.Length ? Smalls[g] : '*';
            var list = groups[g].Zones;
            // Groups of up to 4 zones are listed one by one. Larger groups are summarised by their
            // joint bounds and by their first, second and last zones.
            if (list.Count <= 4)
                foreach (var zn in list)
                    sb.AppendLine($"  {letter} zone \"{zn.Name}\"{ZoneTraits(zn)}: {ZoneBoundsText(zn)}; {Heights(zn.Min.X, zn.Min.Z, zn.Max.X, zn.Max.Z)}.");
            else
            {
                int minX = list.Min(q => q.Min.X), maxX = list.Max(q => q.Max.X);
                int minY = list.Min(q => q.Min.Y), maxY = list.Max(q => q.Max.Y);
                int minZ = list.Min(q => q.Min.Z), maxZ = list.Max(q => q.Max.Z);
                var lastZone = list[list.Count - 1];
                sb.AppendLine($"  {letter} {list.Count} zones \"{list[0].Name}\" .. \"{lastZone.Name}\"{ZoneTraits(list[0])}: together x {minX}-{maxX}, y {minY}-{maxY}, z {minZ}-{maxZ}; " +
                    $"\"{list[0].Name}\" is {ZoneBoundsText(list[0])}, \"{list[1].Name}\" is {ZoneBoundsText(list[1])}, \"{lastZone.Name}\" is {ZoneBoundsText(lastZone)}; {Heights(minX, minZ, maxX, maxZ)}.");
            }
        }
        if (room.Map.Marks.Count > 0)
        {
            sb.AppendLine("Marks:");
            foreach (var mk in room.Map.Marks)
                sb.AppendLine($"  mark \"{mk.Name}\"{(TeamName(mk.Team) != null ? " (team " + TeamName(mk.Team) + ")" : "")} at x {mk.Cell.X}, y {mk.Cell.Y}, z {mk.Cell.Z}.");
        }
        return sb.ToString().TrimEnd();
    }

    public sealed class Mistake
    {
        public int Line;
        public string Message = "";
        /// <summary>
        /// A mistake belongs to game.lua unless a file is given.
        /// </summary>
        public string FileName = File;
        /// <summary>
        /// Written as "game.lua:12: message", or "game.lua: message" when there is no line.
        /// </summary>
        public override string ToString() => Line > 0 ? $"{FileName}:{Line}: {Message}" : $"{FileName}: {Message}";
    }

    public sealed class Result
    {
        /// <summary>
        /// Loads: the script loaded. Starts: the match began with no start problem. Ok: set by
        /// Check from these, the card and the mistakes.
        /// </summary>
        public bool Loads;
        public bool Starts;
        public bool Ok;
        public readonly List<Mistake> Mistakes = new List<Mistake>();
        public readonly List<string> Notes = new List<string>();
        public readonly List<string> States = new List<string>();
        public readonly List<KeyValuePair<string, string>> Texts = new List<KeyValuePair<string, string>>();
        public readonly List<string> Players = new List<string>();
        public readonly List<string> Rules = new List<string>();
        public string Client;   // the game's client summary
        public string Card;     // the game's card, as JSON
        public string Picture;  // the map, pictured as text
        public double Ms;       // how long the check took
        public int ContentLevel;
        public bool Stays;

        internal void Mistake(int line, string message, string file = File) => Add(line, message, file);

        // One problem with the game, unique by line and message: what failing a rule can lead to
        // repeats a message for everyone who fails it, which is one message, so each reaches the
        // screen once.
        private void Add(int line, string message, string file = File)
        { if (!Mistakes.Exists(m => m.Line == line && m.Message == message)) Mistakes.Add(new Mistake { Line = line, Message = message, FileName = file }); }
        // The page as JSON fields the hub keeps beside a game: no limit.
        public string HubFields()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("\"ok\":").Append(Ok ? "true" : "false").Append(",\"mistakes\":[");
            for (int i = 0; i < Mistakes.Count; i++)
            {
                // A mistake without a line gets null for its line. Nothing here is cut or counted
                // against a bound.
                sb.Append(i > 0 ? "," : "").Append("{\"line\":").Append(Mistakes[i].Line > 0 ? Vellevan.Core.Json.Number(Mistakes[i].Line) : "null").Append(",\"message\":");
                Vellevan.Core.Json.Quote(sb, Mistakes[i].Message);
                sb.Append('}');
            }
            // Card is written as the JSON it already holds, or null.
            sb.Append("],\"card\":").Append(Card ?? "null").Append(",\"texts\":{");
            for (int i = 0; i < Texts.Count; i++) { if (i > 0) sb.Append(','); Vellevan.Core.Json.Quote(sb, Texts[i].Key); sb.Append(':'); Vellevan.Core.Json.Quote(sb, Texts[i].Value); }
            sb.Append("},\"notes\":[");
            for (int i = 0; i < Notes.Count; i++) { if (i > 0) sb.Append(','); Vellevan.Core.Json.Quote(sb, Notes[i]); }
            return sb.Append(']').ToString();
        }

        // The most a level's page holds: mistakes and notes listed, texts shown, characters of a
        // text key and of a text or message.
        public const int MostMistakes = 50, MostNotes = 30, MostTexts = 2000, MostKey = 96, MostWord = 2000;

        // The page again as JSON, bounded: too many texts, too long a key or too long a text is a
        // mistake of its own, and a level with any mistake gets no content level, card or texts.
        public string LevelFields()
        {
            // The page's bounds add problems to a copy of the mistakes, so the result's own list
            // is untouched.
            var alerts = new List<Mistake>(Mistakes);
            if (Texts.Count > MostTexts) alerts.Add(new Mistake { Message = $"the level shows {Texts.Count} different words and texts; a level on our servers shows at most {MostTexts}" });
            foreach (var t in Texts)
            {
                // A long key is quoted by its first 40 characters, which it always has since it is
                // over 96 here.
                if (t.Key.Length > MostKey) alerts.Add(new Mistake { Message = $"the text key \"{t.Key.Substring(0, 40)}...\" is {t.Key.Length} characters long; a key is at most {MostKey}" });
                if (t.Value.Length > MostWord) alerts.Add(new Mistake { Message = $"{t.Key} is {t.Value.Length} characters long; a text a player reads is at most {MostWord}" });
            }
            // Any mistake, from the check or the bounds, leaves out the content level, stays and
            // card, which become null, and leaves the texts empty.
            bool ok = Ok && alerts.Count == 0;
            var sb = new System.Text.StringBuilder();
            sb.Append("\"ok\":").Append(ok ? "true" : "false");
            sb.Append(",\"contentLevel\":").Append(ok ? Vellevan.Core.Json.Number(ContentLevel) : "null");
            sb.Append(",\"stays\":").Append(ok ? (Stays ? "true" : "false") : "null");
            sb.Append(",\"card\":").Append(ok ? Card : "null").Append(",\"texts\":{");
            if (ok) for (int i = 0; i < Texts.Count; i++) { if (i > 0) sb.Append(','); Vellevan.Core.Json.Quote(sb, Texts[i].Key); sb.Append(':'); Vellevan.Core.Json.Quote(sb, Texts[i].Value); }
            sb.Append("},\"mistakes\":[");
            // At most 50 mistakes and 30 notes are written, each message or note cut at 2000
            // characters.
            for (int i = 0; i < alerts.Count && i < MostMistakes; i++)
            {
                var m = alerts[i];
                sb.Append(i > 0 ? "," : "").Append("{\"file\":");
                Vellevan.Core.Json.Quote(sb, m.FileName);
                sb.Append(",\"line\":").Append(m.Line > 0 ? Vellevan.Core.Json.Number(m.Line) : "null").Append(",\"message\":");
                Vellevan.Core.Json.Quote(sb, m.Message.Length > MostWord ? m.Message.Substring(0, MostWord) : m.Message);
                sb.Append('}');
            }
            sb.Append("],\"notes\":[");
            for (int i = 0; i < Notes.Count && i < MostNotes; i++) { if (i > 0) sb.Append(','); Vellevan.Core.Json.Quote(sb, Notes[i].Length > MostWord ? Notes[i].Substring(0, MostWord) : Notes[i]); }
            return sb.Append(']').ToString();
        }

        /// <summary>
        /// Plain text in order: loads and its mistakes, starts (only when loaded) and the players,
        /// then notes, states, card, texts, and the result with its time in whole milliseconds.
        /// </summary>
        public string Report()
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine(Loads ? "loads:  yes" : "loads:  NO");
            foreach (var m in Mistakes) sb.AppendLine("  " + m);
            if (Loads) sb.AppendLine(Starts ? $"starts: yes ({Players.Count} players joined and the match began)" : "starts: NO");
            foreach (var p in Players) sb.AppendLine("  player " + p);
            foreach (var n in Notes) sb.AppendLine("note:   " + n);
            foreach (var s in States) sb.AppendLine("states: " + s);
            if (Card != null) sb.AppendLine("card:   " + Card);
            if (Texts.Count > 0) sb.AppendLine("texts:  " + string.Join("; ", Texts.Select(t => t.Key + " = \"" + t.Value + "\"")));
            sb.AppendLine($"RESULT: {(Ok ? "ok" : "problems")} ({Ms.ToString("0", System.Globalization.CultureInfo.InvariantCulture)} ms)");
            return sb.ToString();
        }
    }

    // A log that keeps its lines (the warnings) and lets the rest by
    private sealed class Quiet : Vellevan.Server.ILog
    {
        /// <summary>
        /// Info lines are dropped. Warn is also handed to games as their Warn, so script and room
        /// warnings land in one list.
        /// </summary>
        public readonly List<string> Warnings = new List<string>();
        public void Info(string line) { }
        public void Warn(string line) => Warnings.Add(line);
    }

    // Lua's reserved words: never a name
    private static readonly string[] Keywords = { "and", "break", "do", "else", "elseif", "end", "false", "for", "function", "goto", "if", "in", "local", "nil", "not", "or", "repeat", "return", "then", "true", "until", "while" };

    // What goes wrong, named: the call to make instead
    private static readonly System.Collections.Generic.Dictionary<string, string> Hints = new System.Collections.Generic.Dictionary<string, string>
    {
        ["string.find"] = "not in a game's language (string patterns are left out)",
        ["string.match"] = "not in a game's language (string patterns are left out)",
        ["string.gmatch"] = "not in a game's language (string patterns are left out)",
        ["string.gsub"] = "not in a game's language (string patterns are left out)",
        ["string.dump"] = "not in a game's language",
        ["math.random"] = "not in a game's language: use random(n), a whole number from 1 to n",
        ["math.randomseed"] = "not in a game's language: chance comes from random(n)",
    };

    // The words that open or close a block, for finding where a function's body ends
    private static readonly System.Text.RegularExpressions.Regex BlockWords =
        new System.Text.RegularExpressions.Regex(@"\b(?:function|if|do|repeat|end|until)\b");

    // A kind with its article: "an item", "a player".
    internal static string WithArticle(string kind) => ("aeiou".IndexOf(kind[0]) >= 0 ? "an " : "a ") + kind;

    // How many columns a zone covers.
    internal static long ZoneArea(Vellevan.Core.Zone zn) => (long)(zn.Max.X - zn.Min.X + 1) * (zn.Max.Z - zn.Min.Z + 1);

    // A zone's bounds, in blocks.
    internal static string ZoneBoundsText(Vellevan.Core.Zone zn) => $"x {zn.Min.X}-{zn.Max.X}, y {zn.Min.Y}-{zn.Max.Y}, z {zn.Min.Z}-{zn.Max.Z}";
}
