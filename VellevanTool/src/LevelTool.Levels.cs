/*
 * Runs the vellevan commands that handle whole levels: listing them, making one from a starter,
 * choosing the current one, checking, listing pieces, sites and pictures, and saving, listing and
 * restoring changes. Most commands first resolve a level id through Level, with null meaning the
 * current level stored in CurrentFile. Any command that writes runs RunCheck first and writes
 * nothing if the check fails. Saved history is read with ReadChanges and added to with Keep, and
 * Unsaved compares the level's files with the last change's copies to decide whether there is
 * anything to save. Lua is read on helper threads with a 16 MiB stack, and each command returns 0
 * or 1 as its exit code or throws Problem.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

static partial class LevelTool
{
    // A site's folders under sites/: every name Pictures.IsName accepts.
    static List<string> SiteFolders(string levelDir)
    {
        // Returns bare folder names, not paths, and an empty list when there is no sites/ folder
        // at all.
        var list = new List<string>();
        var sites = Path.Combine(levelDir, "sites");
        if (!Directory.Exists(sites)) return list;
        foreach (var s in Directory.GetDirectories(sites))
            if (Vellevan.Core.Pictures.IsName(Path.GetFileName(s))) list.Add(Path.GetFileName(s));
        // The ordinal sort makes the order independent of culture and of the order the file system
        // lists folders in.
        list.Sort(StringComparer.Ordinal);
        return list;
    }

    // The script's print, with its line ends made plain first.
    static string ScriptPrint(string text) => Fingerprint(System.Text.Encoding.UTF8.GetBytes(
        text.Replace("\r\n", "\n").Replace("\r", "\n")));

    // Every level, and which folder the copied commands mean.
    static int Levels()
    {
        // With no levels there is nothing to star, so the command stops at the hint and still
        // succeeds with exit code 0.
        var all = AllLevels();
        if (all.Count == 0)
        {
            Console.WriteLine("There are no levels yet. Make one: vellevan new \"Name\"");
            return 0;
        }
        // If Level(null) cannot resolve a current level it throws Problem, current stays null and
        // no row gets the star, so listing still works.
        string current = null;
        try { current = Level(null); }
        catch (Problem) { }
        foreach (var id in all)
        {
            var changes = ReadChanges(id);
            // The latest change is the last entry of the list ReadChanges returns, shown as number
            // and title, for example "#3 Walls".
            var latest = changes.Count > 0
                ? "#" + changes[changes.Count - 1].Number + " " + changes[changes.Count - 1].Title
                : "no saved change yet";
            // Each row reads like "* abc: #3 Walls  (edited since)", where the star marks the
            // current level and the tail comes from Unsaved.
            Console.WriteLine((id == current ? "*" : " ") + " " + id + ": " + latest
                + (Unsaved(id, changes) ? "  (edited since)" : ""));
        }
        return 0;
    }

    // The reason a command refuses to run while the level has unsaved edits.
    static string SaveFirst(string then) => GameFile +
        ", a piece, a site, built.txt or a picture has been edited since the last saved change. Save it first (vellevan save \"...\"), so that nothing is lost, then " + then + ".";

    // Has the level changed since its last saved change, be it game.lua or one of its other files?
    static bool Unsaved(string id, List<Change> changes)
    {
        // A level with no saved change counts as unsaved, so save is never refused as having
        // nothing new.
        if (changes.Count == 0) return true;
        var last = changes[changes.Count - 1].Number;
        // game.lua is compared first, and the file list is read only when game.lua matches its
        // copy in the last change.
        if (File.ReadAllText(LevelFile(id)) != File.ReadAllText(ChangeFile(id, last))) return true;
        // A last change that has no file list is judged on game.lua alone, so edits to other files
        // go unseen for it.
        return File.Exists(ChangeFiles(id, last))
            && File.ReadAllText(ChangeFiles(id, last)) != FilesNow(id, false);
    }

    // Makes a new level from a starter: the named save file runs through the ordinary check
    // first, and nothing is kept if it refuses.
    static int New(List<string> args)
    {
        // Arguments are accepted in any order, for example new "Castle Siege" --from bridge-rush.
        string name = null, from = null;
        for (var i = 0; i < args.Count; i++)
        {
            // --from takes the next argument as its value, so a trailing --from with nothing after
            // it falls through to the usage message.
            if (args[i] == "--from" && i + 1 < args.Count) from = args[++i];
            else if (name == null && !args[i].StartsWith("--", StringComparison.Ordinal)) name = args[i];
            else return Usage("'" + args[i] + "' is not understood: vellevan new \"Name\" [--from starter]");
        }
        if (name == null) return Usage("a new level needs a name: vellevan new \"Castle Siege\"");
        // The id is built from the name by Slug, while the card keeps the name as typed, trimmed.
        var id = Slug(name);
        if (!IsLevelId(id)) return Usage("'" + name + "' cannot be a level's name: use letters and digits, starting with a letter");
        // An existing folder stops the command before anything is read or written.
        if (Directory.Exists(LevelDir(id)))
            throw new Problem("there is already a level '" + id + "'. Pick another name, or work on that one: vellevan use " + id, 1);
        // A starter is any subfolder of StartersDir that holds a game.lua, sorted ordinally so
        // that the fallback below is stable.
        var starters = Directory.Exists(StartersDir)
            ? Directory.GetDirectories(StartersDir).Select(Path.GetFileName)
                .Where(s => File.Exists(Path.Combine(StartersDir, s, "game.lua"))).OrderBy(s => s, StringComparer.Ordinal).ToList()
            : new List<string>();
        if (starters.Count == 0)
            throw new Problem("there are no starter games in " + StartersDir + ". Press Create level in the game once: it puts them there.", 1);
        // With no --from, bridge-rush is used if present, otherwise the ordinally first starter.
        if (from == null) from = starters.Contains("bridge-rush") ? "bridge-rush" : starters[0];
        if (!starters.Contains(from)) throw new Problem("there is no starter '" + from + "'. The starters are: "
            + string.Join(", ", starters) + ".", 1);
        var template = Path.Combine(StartersDir, from);
        // Named leaves the starter's name unchanged when the new name cannot be put into the card,
        // and the check below still runs on that text.
        var text = Named(File.ReadAllText(Path.Combine(template, "game.lua")), name.Trim());
        // The check sees the starter's own files beside the named save file.
        var check = RunCheck(id, text, new Vellevan.Scripting.LevelFolder(template));
        // The level folder is created only after this point, so a failing check leaves nothing
        // behind on disk.
        if (!check.Ok)
        {
            Report(id, check, false, false);
            throw new Problem("the starter '" + from + "' does not pass the check with the name \"" + name.Trim()
                + "\", so no level was made. Try a plainer name.", 1);
        }
        Directory.CreateDirectory(LevelDir(id));
        // Writes UTF-8 without a byte order mark.
        File.WriteAllText(LevelFile(id), text, new UTF8Encoding(false));
        // ExtraFiles gives paths relative to the starter, so each copy keeps its subfolder, whose
        // directory is created first.
        foreach (var rel in ExtraFiles(template))
        {
            var copy = Path.Combine(LevelDir(id), rel);
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            File.Copy(Path.Combine(template, rel), copy);
        }
        // Keeping the text at once gives the new level its first change, so Unsaved has something
        // to compare against.
        Keep(id, text, "Started from " + from);
        // Writing the id to CurrentFile makes the new level the one that later commands without a
        // level argument mean.
        File.WriteAllText(CurrentFile, id + "\n");
        Console.WriteLine("made " + id + ": " + LevelFile(id));
        Console.WriteLine("it is a copy of the starter '" + from + "' with its pictures, saved as change #1, and it is now the level the commands mean.");
        return 0;
    }

    // The text with the name inside its card: "name = \"...\"" after "card {". A name
    // holding straight quotes, backslashes or control characters is left alone.
    static string Named(string text, string name)
    {
        // A quote, backslash or control character would break the Lua string literal, so such a
        // name is never spliced in.
        foreach (var c in name) if (c == '"' || c == '\\' || char.IsControl(c)) return text;
        var card = text.IndexOf("card {", StringComparison.Ordinal);
        if (card < 0) return text;
        // The search starts at the card, so a name field earlier in the file is never touched.
        var at = text.IndexOf("name = \"", card, StringComparison.Ordinal);
        var end = text.IndexOf('}', card);
        // The first '}' after "card {" is taken as the card's end, so a name field found after it
        // belongs to something else and is left alone.
        if (at < 0 || (end >= 0 && at > end)) return text;
        var from = at + "name = \"".Length;
        var close = text.IndexOf('"', from);
        // The closing quote must be on the same line as the opening one, otherwise the text is
        // returned unchanged.
        if (close < 0 || text.IndexOf('\n', from, close - from) >= 0) return text;
        // For card { name = "Bridge Rush" } and name "Castle Siege": from points just past the
        // opening quote, close at the closing quote, and the result is card { name = "Castle
        // Siege" }, keeping both quotes.
        return text.Substring(0, from) + name + text.Substring(close);
    }

    // Works on a level from here on.
    static int Use(List<string> args)
    {
        // Level validates the name and throws Problem for an unknown level before CurrentFile is
        // overwritten.
        if (args.Count != 1) return Usage("name the level: vellevan use <level>");
        var id = Level(args[0]);
        File.WriteAllText(CurrentFile, id + "\n");
        Console.WriteLine("the commands now mean " + id + ": " + LevelFile(id));
        return 0;
    }

    // vellevan check [level]: how the game would load the level.
    static int Check(List<string> args)
    {
        // A piece on its own: check --piece <name> [level].
        var pieceAt = args.IndexOf("--piece");
        // The --piece form is handled on its own, and none of the other flags below apply to it.
        if (pieceAt >= 0)
        {
            // The name must follow --piece, and args.Count > pieceAt + 3 caps what may follow the
            // name at one argument.
            if (pieceAt + 1 >= args.Count || args.Count > pieceAt + 3)
                return Usage("vellevan check --piece name [level]   (name: a file of animals/, like dragon for animals/dragon.lua)");
            var pieceName = args[pieceAt + 1];
            // After the flag and its name are removed, a single remaining argument is taken as the
            // level.
            args.RemoveRange(pieceAt, 2);
            return CheckPiece(pieceName, args.Count == 1 ? args[0] : null);
        }
        // List.Remove returns whether the flag was there and removes only its first occurrence.
        bool map = args.Remove("--map");
        bool trace = args.Remove("--trace");
        bool groundSpawn = args.Remove("--ground-spawn");
        // After the flags are removed, at most one argument, the level, may remain.
        if (args.Count > 1) return Usage("vellevan check [level] [--map] [--trace] [--ground-spawn]");
        var id = Level(args.Count == 1 ? args[0] : null);
        var check = RunCheck(id, File.ReadAllText(LevelFile(id)));
        Report(id, check, map, trace);
        // The ground-spawn check runs only when the level passed the check.
        if (check.Ok && groundSpawn) CheckGroundSpawn(id);
        // A drawing script changed after its picture was drawn.
        var oldPictures = StaleDrawings(LevelDir(id));
        foreach (var p in oldPictures)
        {
            string sName, sPicture;
            var shown = Vellevan.Core.Pictures.SiteOf(p, out sName, out sPicture)
                ? "sites/" + sName + "/textures/" + sPicture
                : "textures/" + p;
            Console.WriteLine("  note: " + shown + ".lua was changed after its picture was drawn; the game shows the old picture until you run: vellevan draw " + p);
        }
        // Faces the kit has for a block's look but the level has not got.
        if (check.Ok)
            foreach (var note in KitFaceNotes(LevelDir(id), id)) Console.WriteLine("  note: " + note);
        // The exit code follows the check alone, not the notes.
        return check.Ok ? 0 : 1;
    }

    // For each block whose look is the kit's picture: the kit's _top, _side and _bottom faces
    // the block does not name and the level does not have.
    static List<string> KitFaceNotes(string levelDir, string shown)
    {
        var notes = new List<string>();
        // Without a kit folder there is nothing to compare against, so no notes are made.
        if (!Directory.Exists(KitDir)) return notes;
        List<Vellevan.Core.BlockDef> blocks;
        // A game.lua that cannot be read has already been reported by the check, so here it just
        // yields no notes.
        try { NamedPictures(levelDir, shown, out blocks); }
        catch (Problem) { return notes; }
        Vellevan.Scripting.LevelFolder real = new Vellevan.Scripting.LevelFolder(levelDir);
        // A look is added to seen only after a note was made for it, so each look is reported at
        // most once.
        var seen = new System.Collections.Generic.HashSet<string>();
        // Only looks that are set and that the level actually has are considered, since a missing
        // look is reported elsewhere.
        foreach (var b in blocks)
            if (b.Look.Length > 0 && !seen.Contains(b.Look) && real.Has(b.Look))
            {
                string host, file;
                // For a site's picture, host is the site and file the bare picture name, and
                // hostDot becomes "site." so face names match how the level names them.
                bool own = Vellevan.Core.Pictures.SiteOf(b.Look, out host, out file);
                var shortFile = own ? file : b.Look;
                var hostDot = own ? host + "." : "";
                var ownDir = Path.GetDirectoryName(Path.Combine(levelDir, Vellevan.Core.Pictures.PathOf(b.Look, false)));
                // KitsOwn must say the look's picture is the kit's own, otherwise the block is
                // skipped.
                var kitHere = KitsOwn(KitDir, shortFile, ownDir);
                if (!kitHere) continue;
                var faces = new List<string>();
                var names = new List<string>();
                // Each tuple pairs a face suffix with the block's own face picture and the word
                // used in the note.
                foreach (var panel in new[] { (part: "_top", file: b.Top, name: "top"),
                    (part: "_side", file: b.Side, name: "sides"), (part: "_bottom", file: b.Bottom, name: "underside") })
                {
                    var plain = shortFile + panel.part;
                    // A face is noted only when the block names none for it, the kit has the
                    // suffixed PNG, and the level lacks it. For look stone with no top, a kit
                    // stone_top.png and no stone_top in the level, faces is ["stone_top"] and
                    // names is ["top"].
                    if (panel.file.Length == 0 && File.Exists(Path.Combine(KitDir, plain + ".png")) && !real.Has(hostDot + plain))
                    {
                        faces.Add(hostDot + plain);
                        names.Add(panel.name);
                    }
                }
                if (faces.Count > 0)
                {
                    seen.Add(b.Look);
                    // Site looks are told to kit fill into the site's own textures, while level
                    // looks also get a kit add command listing the faces.
                    notes.Add("blocks." + b.Name + ": its look " + b.Look + " is the kit's picture, and the kit has "
                        + string.Join(" and ", faces) + " for its " + string.Join(" and ", names) + ", " + "which this level has not got, so it shows " + b.Look + " there instead. "
                        + "vellevan kit fill brings " + (faces.Count == 1 ? "it" : "them") + (own ? " into the site's own pictures (sites/" + host + "/textures)" : " (or vellevan kit add " + string.Join(" ", faces) + ")"));
                }
            }
        return notes;
    }

    // vellevan pieces [level]: what each of a level's pieces declares.
    static int PiecesOf(List<string> args)
    {
        if (args.Count > 1) return Usage("vellevan pieces [level]");
        var id = Level(args.Count == 1 ? args[0] : null);
        var source = Vellevan.Scripting.LevelSource.Read(LevelDir(id), null);
        // A problem found while reading the files ends the command with the file it was found in.
        if (source.Problem != null) throw new Problem(id + ": " + source.ProblemFile + ": " + source.Problem, 1);
        // A single-file level is noted, but the command goes on so that sites and unread files are
        // still listed.
        if (!source.Many) Console.WriteLine(id + " is one file, " + GameFile + ": it has no pieces. "
            + "A piece is a .lua file in " + string.Join("/, ", Vellevan.Scripting.LevelSource.PieceFolders)
            + "/ that declares things (blocks, items, animals, structures ...); " + GameFile + " can name everything they declare.");
        // The game is read on a thread with a large stack.
        Vellevan.Scripting.LuaGame game = null;
        string why = null;
        // game and why are written only on this thread and read only after Join, so the main
        // thread sees them once the thread has finished.
        var stage = new System.Threading.Thread(() => {
            try { game = new Vellevan.Scripting.LuaGame("game", GameFile, source,
                Vellevan.Scripting.LevelFolder.Anything(LevelDir(id))); }
            catch (Vellevan.Scripting.GameScriptException ex) { why = ex.Message; }
        }, 16 * 1024 * 1024) ;
        stage.Start(); stage.Join();
        // Contents maps a piece's path to what it declares, and stays empty when the game could
        // not be built.
        var boundaries = game != null ? game.Contents() : new Dictionary<string, string>();
        foreach (var piece in source.Pieces)
        {
            string said;
            // A piece gets its declarations, "declares nothing" if the game loaded without an
            // entry for it, or a not-read note if the game failed.
            Console.WriteLine("  " + piece.Path + ": " + (boundaries.TryGetValue(piece.Path, out said) ? said : game != null ? "declares nothing" : "(not read: the level has a mistake)"));
        }
        foreach (var site in source.Sites) Console.WriteLine("  " + site.Path + ": the site \"" + site.Site + "\" (vellevan sites tells of it)");
        // game.lua gets a header line only when the level is split into pieces and Contents has an
        // entry for it.
        if (source.Many && boundaries.TryGetValue(GameFile, out var header)) Console.WriteLine("  " + GameFile + ": the card, the ground, the map and the rules; " + header);
        foreach (var stray in source.Unread) Console.WriteLine("  " + stray + ": not read (a piece's file is named with letters, digits, _ and -, and ends .lua)");
        if (why != null) Console.WriteLine("  the level has a mistake: " + why + " (vellevan check)");
        // A mistake in the level makes the exit code 1, even though the pieces were still listed.
        return why == null ? 0 : 1;
    }

    // vellevan sites [level]: every site of a level, and what it places.
    static int SitesOf(List<string> args)
    {
        if (args.Count > 1) return Usage("vellevan sites [level]");
        var id = Level(args.Count == 1 ? args[0] : null);
        var source = Vellevan.Scripting.LevelSource.Read(LevelDir(id), null);
        if (source.Problem != null) throw new Problem(id + ": " + source.ProblemFile + ": " + source.Problem, 1);
        // With no sites the command prints a hint and succeeds without loading the game.
        if (source.Sites.Count == 0)
        {
            Console.WriteLine(id + " has no sites. A site is an adventure in a file of its own, sites/<name>.lua (or sites/<name>/site.lua beside its own textures/ and sounds/), placed on the map with place { \"<name>\", at = { x, z } } (./vellevan guide places, \"Sites\").");
            return 0;
        }
        Vellevan.Scripting.LuaGame game = null;
        Vellevan.Core.GameMap map = null;
        string why = null;
        // The steps run in order because each needs the last: Describe fills info for Options,
        // Define fills defs with those options, and BuildMap uses both.
        var stage = new System.Threading.Thread(() => {
            try
            {
                game = new Vellevan.Scripting.LuaGame("game", GameFile, source,
                    Vellevan.Scripting.LevelFolder.Anything(LevelDir(id)));
                var info = new Vellevan.Api.ModInfo();
                ((Vellevan.Api.Mod)game).Describe(info);
                var options = new Vellevan.Api.Options(info, null);
                var defs = new Vellevan.Core.Definitions();
                ((Vellevan.Api.Mod)game).Define(defs, options);
                map = ((Vellevan.Api.Mod)game).BuildMap(defs, options);
            }
            catch (Vellevan.Scripting.GameScriptException ex) { why = ex.Message; }
            catch (Exception ex) when (ex is InvalidOperationException || ex is ArgumentException) { why = ex.Message; }
        }, 16 * 1024 * 1024);
        stage.Start(); stage.Join();
        // Without a game nothing can be told, but a missing map alone still lets sites be listed.
        if (game == null) throw new Problem(id + ": the level has a mistake, so its sites cannot be told of: " + why + " (vellevan check)", 1);
        Console.WriteLine(id + ": " + source.Sites.Count + " " + (source.Sites.Count == 1 ? "site" : "sites"));
        // SiteInfo gets the map, which is null when it could not be built.
        foreach (var found in game.SiteNames)
            Console.WriteLine("  " + game.SiteInfo(found, map));
        // The map's failure is reported after the sites, and the exit code stays 0.
        if (map == null && why != null) Console.WriteLine("  the map could not be built, so where the copies are is not known: " + why);
        return 0;
    }

    // vellevan save "Title" [level]: keeps the level as a new change, if it passes the check
    // and no drawing is out of date.
    static int Save(List<string> args)
    {
        if (args.Count < 1 || args.Count > 2) return Usage("vellevan save \"Title\" [level]");
        // The title is run through Title before anything else is read.
        var title = Title(args[0]);
        var id = Level(args.Count == 2 ? args[1] : null);
        var text = File.ReadAllText(LevelFile(id));
        var changes = ReadChanges(id);
        // With changes.Count > 0 the last entry exists, and an unchanged level is reported and
        // left alone with exit code 0.
        if (changes.Count > 0 && !Unsaved(id, changes))
        {
            var last = changes[changes.Count - 1];
            Console.WriteLine(id + ": nothing has changed since #" + last.Number + " " + last.Title + ". Nothing was saved.");
            return 0;
        }
        // Only a level that passes the check can be saved.
        var check = RunCheck(id, text);
        if (!check.Ok)
        {
            Report(id, check, false, false);
            Console.WriteLine("not saved: repair the mistakes, then save again.");
            return 1;
        }
        var stale = StaleDrawings(LevelDir(id));
        // Saving is also refused while a drawing script is newer than its picture, so a saved
        // change never holds an out-of-date picture.
        if (stale.Count > 0)
        {
            Console.WriteLine("not saved: " + (stale.Count == 1 ? "a drawing script was" : "drawing scripts were")
                + " changed after the picture was drawn (" + string.Join(", ", stale) + "). Draw first (vellevan draw all), look at the pictures, then save.");
            return 1;
        }
        // Keep returns the new change, whose number and title are printed.
        var kept = Keep(id, text, title);
        Console.WriteLine(id + ": saved #" + kept.Number + " " + kept.Title);
        // The check's notes are printed after the save, so they do not block it.
        foreach (var note in check.Notes) Console.WriteLine("  note: " + note);
        Console.WriteLine("The player can try it in the game now: My games, Play here.");
        return 0;
    }

    // vellevan changes [level]: every saved change.
    static int Changes(List<string> args)
    {
        if (args.Count > 1) return Usage("vellevan changes [level]");
        var id = Level(args.Count == 1 ? args[0] : null);
        var changes = ReadChanges(id);
        if (changes.Count == 0)
        {
            Console.WriteLine(id + ": no saved change yet.");
            return 0;
        }
        // Each change is shown as its number, its time through When, and its title.
        Console.WriteLine(id + ": " + changes.Count + " saved " + (changes.Count == 1 ? "change" : "changes") + ", each kept as a file in " + ChangesDir(id));
        foreach (var change in changes)
            Console.WriteLine("  #" + change.Number + "  " + When(change.Time) + "  " + change.Title);
        // The unsaved line is an addition to the list and does not change the exit code.
        if (Unsaved(id, changes))
            Console.WriteLine("  " + GameFile + ", a piece, a site, built.txt or a picture has been edited since #" + changes[changes.Count - 1].Number + " and is not saved yet.");
        return 0;
    }

    // vellevan restore <number> [level]: puts a saved change back, after checking it in a
    // folder of its own, and keeps that as a new change.
    static int Restore(List<string> args)
    {
        int number;
        // A leading '#' is dropped, so "#3" and "3" both work, and NumberStyles.None takes plain
        // digits only, with no sign or spaces.
        if (args.Count < 1 || args.Count > 2 || !int.TryParse(args[0].TrimStart('#'), NumberStyles.None, CultureInfo.InvariantCulture, out number))
            return Usage("vellevan restore <number> [level]");
        var id = Level(args.Count == 2 ? args[1] : null);
        // NotWhileBuilding stops the restore first, before any change is read.
        NotWhileBuilding(id, "restore");
        var changes = ReadChanges(id);
        var wanted = changes.Find(c => c.Number == number);
        // Having found the wanted change guarantees changes is not empty, so the last-entry
        // lookups below are safe.
        if (wanted == null) throw new Problem(id + " has no change #" + number + ". vellevan changes lists them.", 1);
        var text = File.ReadAllText(ChangeFile(id, number));
        // Unsaved edits block a restore, since writing the old files would overwrite them.
        if (changes.Count > 0 && Unsaved(id, changes)) throw new Problem(SaveFirst("restore"), 1);
        // Restoring the latest change would change nothing, so nothing is written.
        if (number == changes[changes.Count - 1].Number)
        {
            Console.WriteLine(id + " is already as it was at #" + number + ".");
            return 0;
        }
        var files = new List<(string Name, string Copy)>();
        var withFiles = File.Exists(ChangeFiles(id, number));
        if (withFiles)
            foreach (var line in File.ReadAllLines(ChangeFiles(id, number)))
            {
                var parts = line.Split('\t');
                if (parts.Length == 2 && Safe(parts[0]))
                {
                    // A missing copy stops the restore before anything in the level is touched.
                    if (!File.Exists(Path.Combine(KeptDir(id), parts[1])))
                        throw new Problem("change #" + number + " cannot be restored: its copy of " + parts[0] + " is gone from " + KeptDir(id) + ".", 1);
                    files.Add((parts[0], parts[1]));
                }
            }
        // The trial folder lives under the changes folder, and any leftover from an earlier run is
        // removed first.
        var trial = Path.Combine(ChangesDir(id), ".restore");
        if (Directory.Exists(trial)) Directory.Delete(trial, true);
        try
        {
            GameCheck.Result check;
            if (withFiles)
            {
                // The trial folder holds only the change's listed files, so the check sees the
                // level as it was, not as it is.
                Directory.CreateDirectory(trial);
                foreach (var (name, copy) in files)
                {
                    var target = Path.Combine(trial, name);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Copy(Path.Combine(KeptDir(id), copy), target);
                }
                check = RunCheck(id, text, new Vellevan.Scripting.LevelFolder(trial));
            }
            else check = RunCheck(id, text);
            if (!check.Ok)
            {
                Report(id, check, false, false);
                throw new Problem("change #" + number + " no longer passes the check with this version of the game, so it was not restored.", 1);
            }
        }
        finally
        {
            // The trial folder is removed whether the check passed, failed or threw.
            if (Directory.Exists(trial)) Directory.Delete(trial, true);
        }
        // Files are written only after the check passed.
        File.WriteAllText(LevelFile(id), text, new UTF8Encoding(false));
        if (withFiles)
        {
            // Extra files not in the change's list are deleted, then every listed copy is written
            // with overwrite, so the level holds exactly that change's files.
            foreach (var file in ExtraFiles(LevelDir(id)))
                if (!files.Exists(f => f.Name == file)) File.Delete(Path.Combine(LevelDir(id), file));
            foreach (var (name, copy) in files)
            {
                var target = Path.Combine(LevelDir(id), name);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(Path.Combine(KeptDir(id), copy), target, true);
            }
        }
        // For change #3 titled "Walls" the new title is "Back to #3: Walls", cut to MaxTitle
        // characters.
        var title = "Back to #" + number.ToString(CultureInfo.InvariantCulture) + ": " + wanted.Title;
        if (title.Length > MaxTitle) title = title.Substring(0, MaxTitle);
        // The restore is kept as a new change, so history grows and the later changes stay
        // restorable.
        var kept = Keep(id, text, title);
        Console.WriteLine(id + ": saved #" + kept.Number + " " + kept.Title);
        return 0;
    }

    // Whether a file named in a change's list may be written back into the level folder.
    static bool Safe(string file)
    {
        // built.txt is always allowed, and no other file at the top of the level folder is,
        // besides pieces.
        if (file == "built.txt") return true;
        // Backslashes, colons and ".." are refused anywhere in the path, so a name cannot climb
        // out of the level folder or carry a drive.
        if (file.IndexOfAny(new[] { '\\', ':' }) >= 0 || file.Contains("..")) return false;
        var parts = file.Split('/');
        // sites/<site>/x/y is judged as x/y, so a site's own pictures, sounds and pieces follow
        // the same rules. For example, sites/cave/textures/rock.png is judged as
        // textures/rock.png.
        if (parts.Length == 4 && parts[0] == "sites" && Vellevan.Core.Pictures.IsName(parts[1]))
            return Safe(parts[2] + "/" + parts[3]);
        // A piece is allowed by LevelPaths.KindOf, but game.lua is excluded because it is restored
        // from the change's text.
        if (file != GameFile && Vellevan.Core.LevelPaths.KindOf(file) == Vellevan.Core.LevelPaths.Kind.Piece) return true;
        // Anything else must sit one level deep in textures/ or sounds/.
        if (parts.Length != 2 || (parts[0] != "textures" && parts[0] != "sounds")) return false;
        var name = Path.GetFileNameWithoutExtension(parts[1]);
        // The base name, for sounds as well, must pass IsName or IsRelief.
        return (Vellevan.Core.Pictures.IsName(name) || Vellevan.Core.Pictures.IsRelief(name, out _))
            && parts[1].IndexOfAny(new[] { '\\', ':' }) < 0 && !parts[1].Contains("..");
    }

    // vellevan pictures [level]: the level's own pictures, each site's own ones, and the
    // pictures the level names but does not have.
    static int PicturesOf(List<string> args)
    {
        if (args.Count > 1) return Usage("vellevan pictures [level]");
        var id = Level(args.Count == 1 ? args[0] : null);
        var folder = new Vellevan.Scripting.LevelFolder(LevelDir(id));
        // NamedPictures throws Problem if game.lua has a mistake, so the listing then stops before
        // printing anything.
        var used = NamedPictures(LevelDir(id), id);
        var own = new List<string>(folder.Pictures);
        Console.WriteLine(id + ": " + own.Count + " " + (own.Count == 1 ? "picture" : "pictures") + " in " + TexturesDir(id));
        foreach (var name in own)
        {
            var file = Path.Combine(TexturesDir(id), name + ".png");
            var drawn = File.Exists(Path.Combine(TexturesDir(id), name + ".lua"));
            bool sizeUnusable;
            // A relief's size is shown on the same line as its picture.
            var relief = folder.HasRelief(name)
                ? ("  relief " + Size(Path.Combine(TexturesDir(id), Vellevan.Core.Pictures.Relief(name) + ".png"), out sizeUnusable)) : "";
            // Pictures are listed even when unused, with the unused ones marked.
            Console.WriteLine("  " + name + "  " + Size(file, out sizeUnusable) + (drawn ? "  drawn by " + name + ".lua" : "") + relief + (used.Contains(name) ? "" : "  (not used by the level)"));
            // Problem gives the reason a picture cannot be shown, or null.
            var wrong = folder.Problem(name);
            if (wrong != null) Console.WriteLine("    cannot be shown: " + wrong);
        }
        var lost = false;
        // Any lost relief is printed and makes the exit code 1.
        foreach (var message in folder.LostReliefs)
        {
            Console.WriteLine("  " + Vellevan.Scripting.LevelFolder.LostRelief(message));
            lost = true;
        }
        // A site's own pictures, in the site's own textures/.
        foreach (var site in SiteFolders(LevelDir(id)))
        {
            var host = folder.ForSite(site);
            var dir = Path.Combine(LevelDir(id), "sites", site, "textures");
            // Only the site's own pictures are kept, and a site with none prints nothing.
            var siteOwn = new List<string>(host.Pictures).Where(host.Own).ToList();
            if (siteOwn.Count == 0) continue;
            Console.WriteLine("the site " + site + ": " + siteOwn.Count + " " + (siteOwn.Count == 1 ? "picture" : "pictures") + " of its own in " + dir);
            foreach (var name in siteOwn)
            {
                var drawn = File.Exists(Path.Combine(dir, name + ".lua"));
                // The site's pictures are shown and looked up in used as "site.name".
                Console.WriteLine("  " + site + "." + name + "  " + Size(Path.Combine(dir, name + ".png"), out var sizeUnusable)
                    + (drawn ? "  drawn by " + name + ".lua" : "") + (used.Contains(site + "." + name) ? "" : "  (not used by the site)"));
            }
        }
        // The pictures the level names but does not have: a mistake to fix.
        var wanted = new List<string>(used.Where(n => !folder.Has(n)));
        if (wanted.Count > 0)
        {
            var kit = KitNames();
            Console.WriteLine("The level names " + wanted.Count + " " + (wanted.Count == 1 ? "picture" : "pictures") + " it does not have:");
            foreach (var name in wanted)
                Console.WriteLine("  " + name + "  " + (kit.Contains(name) || kit.Contains(name + "_top") ? "the kit has it: vellevan kit fill" : "not in the kit: draw it (./vellevan guide pictures)"));
            return 1;
        }
        return lost ? 1 : 0;
    }

    // Every picture the save file names, as the game reads them.
    static List<string> NamedPictures(string levelDir, string shown) { List<Vellevan.Core.BlockDef> ignored; return NamedPictures(levelDir, shown, out ignored); }

    // The same list, and the level's blocks as read along the way.
    static List<string> NamedPictures(string levelDir, string shown, out System.Collections.Generic.List<Vellevan.Core.BlockDef> blocks)
    {
        // The collector's fields are set before the thread starts, and CollectNames fills names,
        // kinds or problem.
        var collector = new LevelNameCollector();
        collector.levelDir = levelDir;
        collector.text = File.ReadAllText(Path.Combine(collector.levelDir, GameFile));
        collector.names = null;
        collector.kinds = null;
        collector.problem = null;
        collector.real = new Vellevan.Scripting.LevelFolder(collector.levelDir);
        // The same 16 MiB stack as the other Lua readers, and Join makes its results visible here.
        var stage = new System.Threading.Thread(new System.Threading.ThreadStart(collector.CollectNames), 16 * 1024 * 1024);
        stage.Start(); stage.Join();
        // The problem is shown under the name given in shown, with the reason on a second line.
        if (collector.problem != null) throw new Problem(shown + ": " + GameFile + " has a mistake, so the pictures it names cannot be read yet:\n  " + collector.problem, 1);
        // blocks is the list of block kinds read along the way, which KitFaceNotes walks.
        blocks = collector.kinds;
        return collector.names;
    }

    // The kit's picture names, relief maps left out, sorted.
    static List<string> KitNames()
    {
        var names = new List<string>();
        // Without a kit folder the list is empty.
        if (Directory.Exists(KitDir))
            foreach (var file in Directory.GetFiles(KitDir, "*.png"))
            {
                var name = Path.GetFileNameWithoutExtension(file);
                // Only files whose base name is a picture name and not a relief are kept.
                if (Vellevan.Core.Pictures.IsName(name) && !Vellevan.Core.Pictures.IsRelief(name, out _)) names.Add(name);
            }
        names.Sort(StringComparer.Ordinal);
        return names;
    }

    // A picture file's size, or why it cannot be used. Only the header is read.
    static string Size(string pictureFile, out bool clear)
    {
        // clear is false unless the header is read and shows an alpha channel.
        clear = false;
        try
        {
            var info = File.ReadAllBytes(pictureFile);
            // If the header is rejected, the reason Png.Header gives is returned in place of a
            // size.
            if (!Vellevan.Drawing.Png.Header(info, out var wide, out var high, out var problem)) return problem;
            // Byte 25 is the PNG colour-type byte of the IHDR chunk, and types 4 and 6 carry an
            // alpha channel.
            clear = info[25] == 4 || info[25] == 6;
            // The result reads like "16 x 16".
            return wide + " x " + high;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { return "cannot be read"; }
    }
}
