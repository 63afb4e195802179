using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Vellevan;
using Vellevan.Core;
using UnityEngine;

namespace Vellevan
{
    /// <summary>
    /// The level-making workshop: a folder in the player's home holding the
    /// levels, the guide a coding agent reads, and the level tool with its own
    /// runtime. The game installs it, lists its levels, makes new ones and opens
    /// an agent on them.
    /// </summary>
    public static class Workshop
    {
        public enum Os { Mac, Windows }

        /// <summary>The workshop to use instead of the installed one (a test's
        /// scratch folder). Null means the installed location.</summary>
        public static string HomeOverride;
        /// <summary>Where the starter games and the kit are read from instead.
        /// Null reads the running game's streaming assets once built, or the
        /// project in the editor.</summary>
        public static string SourceOverride;
        /// <summary>The Os a scratch workshop was prepared for: the tests run on
        /// macOS but cover the Windows workshop too, which nothing here can run.</summary>
        public static Os? OsOverride;
        /// <summary>The file in the tool's folder that holds where the running
        /// game's program is.</summary>
        public const string GamePlaceName = "game.txt";
        /// <summary>What is said instead of the workshop where it is not supported.</summary>
        public const string NotSupportedWords = "Making levels needs a Mac with Apple silicon or a Windows PC for now.";

        /// <summary>The default permission mode written into the agent's settings
        /// when none is set there.</summary>
        public const string ClaudeMode = "acceptEdits";
        public static Os ThisOs
        {
            get { return OsOverride ?? (OnWindows ? Os.Windows : Os.Mac); }
        }

        private static bool OnWindows
        {
            get
            {
                return Application.platform == RuntimePlatform.WindowsPlayer
                    || Application.platform == RuntimePlatform.WindowsEditor;
            }
        }

        private static string EngineKind
        {
            get { return ThisOs == Os.Windows ? "win-x64" : "osx-arm64"; }
        }

        // --- where everything lives ----------------------------------------

        public static string Home
        {
            get { return HomeOverride ?? DefaultHome; }
        }

        public static string DefaultHome
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Vellevan"); }
        }

        /// <summary>Every level's folder is in here.</summary>
        public static string LevelsDir
        {
            get { return Path.Combine(Home, "levels"); }
        }

        public static string LevelFile(string id)
        {
            return Path.Combine(LevelsDir, id, "game.lua");
        }

        private static string ToolDir
        {
            get { return Path.Combine(Home, ".tool"); }
        }

        public static string Runtime
        {
            get { return Path.Combine(ToolDir, "runtime", ThisOs == Os.Windows ? "dotnet.exe" : "dotnet"); }
        }

        public static string CommandFile
        {
            get { return Path.Combine(Home, ThisOs == Os.Windows ? "vellevan.exe" : "vellevan"); }
        }

        public static string ServerProgram
        {
            get { return Path.Combine(ToolDir, "app", "VellevanServer.dll"); }
        }

        private static string ToolProgram
        {
            get { return Path.Combine(ToolDir, "app", "VellevanTool.dll"); }
        }

        /// <summary>The running game's own program, or null in the editor or
        /// where it cannot be found.</summary>
        private static string GameProgram
        {
            get
            {
                if (Application.isEditor) return null;
                try
                {
                    using (Process mine = Process.GetCurrentProcess())
                    {
                        string running = mine.MainModule?.FileName;
                        // Only an existing file is returned. Where it cannot be read, the
                        // exceptions fall through to the bundle path.
                        if (!string.IsNullOrEmpty(running) && File.Exists(running)) return Path.GetFullPath(running);
                    }
                }
                catch (InvalidOperationException) { }
                catch (System.ComponentModel.Win32Exception) { }
                catch (NotSupportedException) { }
                // The fallback is the Mac bundle's layout, Contents/MacOS/<product name> beside
                // the data folder. On Windows it is normally not found, so the result is null.
                string beside = Path.Combine(Application.dataPath, "MacOS", Application.productName);
                return File.Exists(beside)
                    ? beside
                    : null;
            }
        }

        // --- the source: the shipped copy in a build, the project in the editor ---

        private static string Project { get { return Path.GetDirectoryName(Application.dataPath); } }

        private static string Shipped { get { return Path.Combine(Application.streamingAssetsPath, "Workshop"); } }

        private static string GuideFile(string name)
        {
            if (Application.isEditor) return Path.Combine(Project, "Guide", name);
            return Path.Combine(Shipped, name);
        }

        // What the creator starts from instead of a blank file: a whole game to
        // make a change against.
        private static string StarterFolder(string starter)
        {
            if (SourceOverride != null) return Path.Combine(SourceOverride, "Games", starter);
            if (Application.isEditor) return Path.Combine(Project, "Games", starter);
            return Path.Combine(Application.streamingAssetsPath, "Games", starter);
        }

        private static string KitSource
        {
            get
            {
                if (SourceOverride != null) return Path.Combine(SourceOverride, "Games", "kit");
                // In the editor the kit comes from Guide/kit, while elsewhere it comes from
                // Games/kit.
                if (Application.isEditor) return Path.Combine(Project, "Guide", "kit");
                return Path.Combine(Application.streamingAssetsPath, "Games", "kit");
            }
        }

        private static string EngineSource
        {
            get
            {
                if (Application.isEditor) return Path.Combine(Project, "Builds", "Engine", EngineKind);
                return Path.Combine(Shipped, "Engine");
            }
        }

        /// <summary>Whether this system makes levels and the engine, the guide and
        /// the kit are there to install.</summary>
        public static bool Supported
        {
            // All four must hold, so a build missing the engine version, the guide or the kit says
            // NotSupportedWords instead of half installing.
            get { return SystemMakesLevels && File.Exists(Path.Combine(EngineSource, "version.txt")) && File.Exists(GuideFile("AGENTS.md")) && Directory.Exists(KitSource); }
        }

        private static bool SystemMakesLevels
        {
            get
            {
                // A scratch workshop set up for either Os counts as supported on any machine, so
                // the tests can cover Windows from a Mac.
                if (OsOverride.HasValue) return true;
                if (OnWindows) return true;
                bool mac = Application.platform == RuntimePlatform.OSXPlayer || Application.platform == RuntimePlatform.OSXEditor;
                // An Intel Mac, or x64 running under translation, is refused, because only the
                // osx-arm64 engine is bundled.
                return mac && RuntimeInformation.ProcessArchitecture == Architecture.Arm64;
            }
        }

        // --- installing ------------------------------------------------------

        /// <summary>The starter games a workshop carries.</summary>
        public static readonly string[] Starters = new string[] { "bridge-rush", "keepfall", "lantern-night", "chicken-chase" };

        /// <summary>Writes the guide, the kit and the starter games into the
        /// workshop, and brings the level tool up to this game's version. Returns
        /// null when done, or what the screen says instead of a level list.</summary>
        public static string Install()
        {
            if (!Supported) return NotSupportedWords;
            try
            {
                string home = Home;
                Directory.CreateDirectory(LevelsDir);
                string guide = Path.Combine(home, "guide");
                // The guide folder is deleted and rebuilt on each install, so pages dropped from
                // subjects.txt do not linger. Anything a player put in guide/ is lost.
                if (Directory.Exists(guide)) Directory.Delete(guide, true);
                Directory.CreateDirectory(guide);

                // The pages are whatever Guide/subjects.txt lists.
                foreach (string page in GuidePages(GuideFile("subjects.txt"))) Copy(GuideFile(page), Path.Combine(guide, page));

                // Each starter game is copied with the kit brought back into it, and
                // the kit goes in guide/kit on its own.
                foreach (string starter in Starters)
                {
                    string made = Path.Combine(guide, "starters", starter);
                    CopyTree(StarterFolder(starter), made);
                    // Starters are copied first and then have the kit restored into them, in that
                    // order, so the restore works on the workshop's copy and not the source.
                    ShippedGames.Restore(made, KitSource);
                }
                CopyTree(KitSource, Path.Combine(guide, "kit"));

                Copy(GuideFile("AGENTS.md"), Path.Combine(home, "AGENTS.md"));

                // CLAUDE.md is the same guide: the Claude app reads CLAUDE.md
                // (no AGENTS.md of its own), so it is a copy.
                Copy(GuideFile("AGENTS.md"), Path.Combine(home, "CLAUDE.md"));

                // The tool is replaced whole when its version differs from the one
                // this game ships.
                string versionFile = Path.Combine(ToolDir, "version.txt");
                // Only the exact text of the two version.txt files is compared, so any difference,
                // even whitespace, reinstalls the whole tool.
                if (!File.Exists(versionFile) || File.ReadAllText(versionFile) != File.ReadAllText(Path.Combine(EngineSource, "version.txt")))
                {
                    // Deleting fails while a tool process holds files open, most of all on
                    // Windows. The install then stops with a message, before the missing tool is
                    // copied in again.
                    try { if (Directory.Exists(ToolDir)) Directory.Delete(ToolDir, true); }
                    catch (IOException problem) { return "The level tool could not be brought up to this game while it is in use (" + problem.Message + "). Wait until your agent's command has finished, then open My games again."; }
                    catch (UnauthorizedAccessException problem) { return "The level tool could not be brought up to this game while it is in use (" + problem.Message + "). Wait until your agent's command has finished, then open My games again."; }
                    CopyTree(EngineSource, ToolDir);
                    // On the Mac, CopyTree copies the runtime's bytes without its run permission,
                    // so it is made runnable again after each reinstall.
                    if (ThisOs == Os.Mac) Executable(Runtime);
                }
                string place = GameProgram;
                // Rewritten on every install, even when the tool was not reinstalled, so it
                // follows the game if it moves. In the editor, or where no program is found, an
                // earlier game.txt is left as it was.
                if (place != null) File.WriteAllText(Path.Combine(ToolDir, GamePlaceName), place + "\n");
                string command = Path.Combine(home, "vellevan");

                // On Windows the tool's program is copied into the workshop unless the
                // same one is already there (it cannot be overwritten while it runs);
                // elsewhere a shell script runs the bundled runtime.
                if (ThisOs == Os.Windows)
                {
                    string exe = Path.Combine(home, "vellevan.exe");
                    string beside = Path.Combine(EngineSource, "vellevan.exe");
                    // Comparing bytes first avoids writing over a program that may be running from
                    // the workshop. If the copy fails with an IOException while an older exe
                    // exists, that older one is kept.
                    if (!File.Exists(exe) || !SameBytes(beside, exe))
                    {
                        try { Copy(beside, exe); }
                        catch (IOException) when (File.Exists(exe)) { }  // running from there: the folder holds a program that works
                    }
                    // On Windows the extensionless shell launcher is removed, so only
                    // vellevan.exe answers to "vellevan".
                    if (File.Exists(command)) File.Delete(command);
                }
                else
                {
                    // The script finds its own folder, so the workshop still works if it is moved.
                    // exec hands the process over to the runtime, so exit codes and signals reach
                    // the caller.
                    File.WriteAllText(command,
                        "#!/bin/bash\n" +
                        "# Vellevan's level tool for this workshop. The game writes this file: changes to it are lost.\n" +
                        "HERE=\"$(cd \"$(dirname \"$0\")\" && pwd)\"\n" +
                        "export DOTNET_EnableDiagnostics=0\n" +
                        "exec \"$HERE/.tool/runtime/dotnet\" \"$HERE/.tool/app/VellevanTool.dll\" --home \"$HERE\" \"$@\"\n");
                    Executable(command);
                }

                // Launchers an earlier build wrote are removed.
                foreach (string old in new string[] { "start-agent.command", ".agent.sh" })
                {
                    if (File.Exists(Path.Combine(home, old))) File.Delete(Path.Combine(home, old));
                }

                // Lets the agent run the tool's own command and keeps it from
                // reading the account file.
                ClaudeSettings(home);

                // A level without its textures folder gets the kit's files filled in.
                foreach (string dir in Directory.GetDirectories(LevelsDir))
                {
                    string installed = Path.GetFileName(dir);
                    // This runs after the tool is in place, because filling runs the tool. A
                    // failed fill is not checked and does not stop the install.
                    if (IsLevelId(installed) && File.Exists(LevelFile(installed)) && !Directory.Exists(Path.Combine(dir, "textures")))
                    {
                        // Only ids that pass IsLevelId reach the tool as an argument.
                        Tool("kit", "fill", installed);
                    }
                }
                return null;
            }
            catch (IOException problem) { return "The workshop folder could not be written: " + problem.Message; }
            catch (UnauthorizedAccessException problem) { return "The workshop folder could not be written: " + problem.Message; }
            catch (InvalidOperationException problem) { return "The workshop folder could not be written: " + problem.Message; }
        }

        /// <summary>The pages a workshop carries: START.md, the subject list
        /// itself, and one page per name in the list's first column.</summary>
        public static List<string> GuidePages(string subjects)
        {
            List<string> pages = new List<string>();
            pages.Add("START.md");
            pages.Add("subjects.txt");
            foreach (string line in File.ReadAllLines(subjects))
            {
                // Blank lines and lines starting with "#" are skipped. The page name is the text
                // before the first "|", so "basics|Moving" gives basics.md.
                if (line.Length > 0 && !line.StartsWith("#")) pages.Add(line.Split('|')[0] + ".md");
            }
            return pages;
        }

        // --- what the agent may do -------------------------------------------

        /// <summary>The permissions every workshop agent gets: the level tool's own
        /// command, on both platforms, so the agent runs it without asking.</summary>
        public static readonly string[] ClaudeAllows = new string[]
        {
            "Bash(./vellevan:*)",
            "PowerShell(./vellevan *)",
            "PowerShell(.\\vellevan *)",
        };

        /// <summary>What the agent is refused: reading the account file.</summary>
        public static readonly string[] ClaudeDenies = new string[]
        {
            "Read(./.account.json)",
        };

        /// <summary>Adds the workshop's permissions to .claude/settings.json and
        /// keeps everything already there; a file that is not the expected shape
        /// is left as it is.</summary>
        private static void ClaudeSettings(string home)
        {
            string path = Path.Combine(home, ".claude", "settings.json");
            Dictionary<string, object> settings = new Dictionary<string, object>();
            if (File.Exists(path))
            {
                // A file that fails to parse or is not a JSON object stops here and is never
                // rewritten. A player's hand-made settings are not replaced.
                try { settings = Json.Parse(File.ReadAllText(path)) as Dictionary<string, object>; }
                catch (FormatException) { settings = null; }
                if (settings == null)
                {
                    UnityEngine.Debug.Log("[Workshop] " + path + " is not a JSON object: left as it is");
                    return;
                }
            }
            // A missing file is always written, even if the rules below add nothing.
            bool changed = !File.Exists(path);
            object found;
            settings.TryGetValue("permissions", out found);
            Dictionary<string, object> permissions = found as Dictionary<string, object>;
            if (permissions == null)
            {
                if (found != null)
                {
                    UnityEngine.Debug.Log("[Workshop] " + path + " has permissions that are not an object: left as it is");
                    return;
                }
                settings["permissions"] = permissions = new Dictionary<string, object>();
                changed = true;
            }
            object allowFound;
            permissions.TryGetValue("allow", out allowFound);
            List<object> allow = allowFound as List<object>;
            if (allow == null)
            {
                if (allowFound != null)
                {
                    UnityEngine.Debug.Log("[Workshop] " + path + " has an allow that is not a list: left as it is");
                    return;
                }
                // A missing allow list is created. changed is not set here, but the rules added to
                // it next set it.
                permissions["allow"] = allow = new List<object>();
            }
            foreach (string rule in ClaudeAllows)
            {
                if (!allow.Contains(rule))
                {
                    allow.Add(rule);
                    changed = true;
                }
            }
            object denyFound;
            permissions.TryGetValue("deny", out denyFound);
            List<object> deny = denyFound as List<object>;
            // A deny that exists but is not a list is left alone, and its rules are skipped.
            // Unlike a bad allow, the rest still gets written.
            if (deny == null && denyFound == null) permissions["deny"] = deny = new List<object>();
            if (deny != null)
            {
                foreach (string rule in ClaudeDenies)
                {
                    if (!deny.Contains(rule))
                    {
                        deny.Add(rule);
                        changed = true;
                    }
                }
            }
            // A defaultMode already there, whatever its value, is kept.
            if (!permissions.ContainsKey("defaultMode"))
            {
                permissions["defaultMode"] = ClaudeMode;
                changed = true;
            }
            // An unchanged file is never written, so its formatting and key order stay as they
            // are.
            if (!changed) return;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            StringBuilder text = new StringBuilder();
            WriteJson(text, settings, 0);
            File.WriteAllText(path, text.Append('\n').ToString());
        }

        /// <summary>Writes a parsed JSON value back out, indented two spaces a level.</summary>
        private static void WriteJson(StringBuilder text, object value, int depth)
        {
            string inner = new string(' ', 2 * depth + 2);
            string outer = new string(' ', 2 * depth);
            if (value == null) { text.Append("null"); return; }
            string word = value as string;
            if (word != null) { Json.Quote(text, word); return; }
            if (value is bool) { text.Append((bool)value ? "true" : "false"); return; }
            // "R" with the invariant culture writes numbers that read back to the same double,
            // with "." as the decimal point whatever the machine's locale.
            if (value is double) { text.Append(((double)value).ToString("R", CultureInfo.InvariantCulture)); return; }
            Dictionary<string, object> map = value as Dictionary<string, object>;
            if (map != null)
            {
                if (map.Count == 0) { text.Append("{}"); return; }
                text.Append("{\n");
                int written = 0;
                foreach (KeyValuePair<string, object> entry in map)
                {
                    text.Append(inner);
                    Json.Quote(text, entry.Key);
                    text.Append(": ");
                    WriteJson(text, entry.Value, depth + 1);
                    // The comma goes after every entry but the last. Counting entries written
                    // avoids a trailing comma, which JSON does not allow.
                    text.Append(++written < map.Count ? ",\n" : "\n");
                }
                text.Append(outer).Append('}');
                return;
            }
            List<object> list = value as List<object>;
            if (list != null)
            {
                if (list.Count == 0) { text.Append("[]"); return; }
                text.Append("[\n");
                for (int i = 0; i < list.Count; i++)
                {
                    text.Append(inner);
                    WriteJson(text, list[i], depth + 1);
                    text.Append(i + 1 < list.Count ? ",\n" : "\n");
                }
                text.Append(outer).Append(']');
                return;
            }
            // Any other kind of value falls back to its invariant text. This is not quoted, so it
            // is only valid JSON for number-like values.
            text.Append(Convert.ToString(value, CultureInfo.InvariantCulture));
        }

        // --- copying ---------------------------------------------------------

        private static bool SameBytes(string first, string second)
        {
            FileInfo one = new FileInfo(first);
            FileInfo other = new FileInfo(second);
            // A missing file counts as different, so the exe is copied. Unequal lengths skip
            // reading the files at all.
            if (!one.Exists || !other.Exists || one.Length != other.Length) return false;
            byte[] left = File.ReadAllBytes(first);
            byte[] right = File.ReadAllBytes(second);
            for (int i = 0; i < left.Length; i++)
            {
                if (left[i] != right[i]) return false;
            }
            return true;
        }

        private static void Copy(string from, string to)
        {
            using (FileStream source = new FileStream(from, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (FileStream target = new FileStream(to, FileMode.Create, FileAccess.Write))
            {
                source.CopyTo(target);
            }
        }

        /// <summary>Copies a folder and everything in it, leaving out Unity's .meta files.</summary>
        private static void CopyTree(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from))
            {
                // Ordinal, so only a lowercase ".meta" ending is left out.
                if (!file.EndsWith(".meta", StringComparison.Ordinal)) Copy(file, Path.Combine(to, Path.GetFileName(file)));
            }
            foreach (string dir in Directory.GetDirectories(from))
            {
                CopyTree(dir, Path.Combine(to, Path.GetFileName(dir)));
            }
        }

        // --- a level's world ---------------------------------------------------

        /// <summary>Where the index of a level's world save is.</summary>
        public static string WorldIndex(string id)
        {
            return Path.Combine(Home, "worlds", id, "index.json");
        }

        /// <summary>What index.json's savedAt says, or 0 for no file, not a JSON
        /// object, or one whose number does not read as one.</summary>
        public static long WorldSavedAt(string id)
        {
            try
            {
                string index = WorldIndex(id);
                if (!File.Exists(index)) return 0;
                Dictionary<string, object> game = Json.Parse(File.ReadAllText(index)) as Dictionary<string, object>;
                object saved;
                // A missing savedAt, a value that is not a whole number, or one of zero or less
                // all read as 0. The same 0 as no save at all.
                return game != null && game.TryGetValue("savedAt", out saved) && Json.Whole(saved, out long number) && number > 0
                    ? number
                    : 0;
            }
            catch (IOException) { return 0; }
            catch (UnauthorizedAccessException) { return 0; }
            catch (FormatException) { return 0; }
        }

        /// <summary>Whether a level's game.lua has stays = true in its card block:
        /// the first "card {" up to its matching closing brace. No card block is
        /// false.</summary>
        private static bool CardStays(string text)
        {
            int card = text.IndexOf("card {", StringComparison.Ordinal);
            if (card < 0) return false;
            int depth = 0;
            int end = card;
            // The scan starts at the "{" of "card {" ("card " is 5 characters), so that brace
            // takes the depth to 1 and its matching "}" brings it back to 0. Without a matching
            // brace, end stays at card and the result is false.
            for (int i = card + 5; i < text.Length; i++)
            {
                if (text[i] == '{') { depth++; continue; }
                if (text[i] != '}') continue;
                if (--depth == 0) { end = i; break; }
            }
            // \b keeps names like "staysx" or a value like "trueish" from counting.
            return end > card && Regex.IsMatch(text.Substring(card, end - card), @"\bstays\s*=\s*true\b");
        }

        // --- listing the levels ------------------------------------------------

        public sealed class Level
        {
            public string Id, Name;
            public int Changes;
            public int LastNumber;
            public string LastTitle = "";
            public bool EditedSince;
            public DateTime Written;
            public bool Stays;
            public long WorldSavedAt;
        }

        public static List<Level> Levels()
        {
            List<Level> levels = new List<Level>();
            try
            {
                if (!Directory.Exists(LevelsDir)) return levels;
                foreach (string dir in Directory.GetDirectories(LevelsDir))
                {
                    string id = Path.GetFileName(dir);
                    string file = LevelFile(id);
                    if (!IsLevelId(id) || !File.Exists(file)) continue;
                    string text = File.ReadAllText(file);
                    List<string> lua = LuaFiles(dir);
                    DateTime written = File.GetLastWriteTimeUtc(file);
                    foreach (string piece in lua)
                    {
                        DateTime has = File.GetLastWriteTimeUtc(Path.Combine(dir, piece));
                        if (has > written) written = has;
                    }
                    Level entry = new Level { Id = id, Name = CardName(text) ?? id, Written = written, Stays = CardStays(text), WorldSavedAt = WorldSavedAt(id) };
                    string list = Path.Combine(dir, "changes", "list.tsv");
                    if (File.Exists(list))
                    {
                        foreach (string row in File.ReadAllLines(list))
                        {
                            // The split stops at three parts, so a title may itself hold tabs.
                            string[] part = row.Split(new[] { '\t' }, 3);
                            // Rows with fewer than three tab-separated fields or a first field
                            // that is not plain digits are skipped, so headers and comments in
                            // list.tsv are not counted. NumberStyles.None refuses signs and
                            // spaces, so "-1" or " 3" are skipped too.
                            if (part.Length >= 3 && int.TryParse(part[0], NumberStyles.None, CultureInfo.InvariantCulture, out int number))
                            {
                                // The last row is the level's newest change.
                                entry.Changes++;
                                entry.LastNumber = number;
                                entry.LastTitle = part[2];
                            }
                        }
                    }
                    // A level is edited since its newest change when it has none, the
                    // change's saved copy of game.lua is gone or differs, or its other
                    // .lua files differ from the fingerprints the change recorded.
                    string copy = Path.Combine(dir, "changes", entry.LastNumber.ToString("0000", CultureInfo.InvariantCulture) + ".lua");
                    // The copy name pads the newest change's number to four digits, so change 7 is
                    // compared against changes/0007.lua and changes/0007.files. With no changes
                    // LastNumber stays 0, but the Changes == 0 test decides first.
                    entry.EditedSince = entry.Changes == 0 || !File.Exists(copy) || File.ReadAllText(copy) != text || LuaEdited(dir, Path.ChangeExtension(copy, ".files"), lua);
                    levels.Add(entry);
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            // Newest first, by the latest write time across game.lua and its other .lua files. A
            // level whose pieces alone changed still moves to the top.
            levels.Sort(delegate(Level a, Level b) { return b.Written.CompareTo(a.Written); });
            return levels;
        }

        /// <summary>The level's .lua files besides game.lua: those in its piece
        /// folders, its drawing scripts (textures/) and in its sites, sorted.</summary>
        private static List<string> LuaFiles(string dir)
        {
            List<string> files = new List<string>();
            foreach (string folder in new List<string>(LevelPaths.PieceFolders) { "textures" })
            {
                string found = Path.Combine(dir, folder);
                if (!Directory.Exists(found)) continue;
                foreach (string file in Directory.GetFiles(found, "*.lua")) Add(folder + "/" + Path.GetFileName(file), files);
            }
            string sites = Path.Combine(dir, "sites");
            if (Directory.Exists(sites))
            {
                foreach (string file in Directory.GetFiles(sites, "*.lua")) Add("sites/" + Path.GetFileName(file), files);
                foreach (string site in Directory.GetDirectories(sites))
                {
                    if (File.Exists(Path.Combine(site, "site.lua"))) Add("sites/" + Path.GetFileName(site) + "/site.lua", files);
                }
            }
            files.Sort(StringComparer.Ordinal);
            return files;
        }

        private static void Add(string path, List<string> files)
        {
            if (path != "game.lua" && LevelPaths.KindOf(path) == LevelPaths.Kind.Lua) files.Add(path);
        }

        // Fingerprints by file, reused while the file's size and write time stay
        // the same.
        private static readonly Dictionary<string, (long Size, DateTime Time, string Fingerprint)> prints = new Dictionary<string, (long, DateTime, string)>(StringComparer.Ordinal);

        /// <summary>Whether the level's .lua files differ from the fingerprints a
        /// change's .files list recorded. No list counts as not edited.</summary>
        private static bool LuaEdited(string dir, string listFile, List<string> now)
        {
            // A change without a .files list compares game.lua alone. Other .lua files then never
            // mark the level edited.
            if (!File.Exists(listFile)) return false;  // no list: nothing to compare against
            // A list line is "path<TAB>fingerprint".
            Dictionary<string, string> last = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string row in File.ReadAllLines(listFile))
            {
                string[] part = row.Split('\t');
                // game.lua is compared by its saved copy, not by fingerprint, and is also left out
                // of the current list by Add. Skipping it here keeps both counts alike.
                if (part.Length != 2 || part[0] == "game.lua") continue;
                if (LevelPaths.KindOf(part[0]) != LevelPaths.Kind.Lua) continue;
                last[part[0]] = part[1];
            }
            // A count mismatch alone marks the level edited. A piece added or removed since the
            // change is caught here before any file is hashed.
            if (last.Count != now.Count) return true;
            foreach (string piece in now)
            {
                // An empty list also counts as edited when there are no .lua pieces now, but only
                // if the sizes differ. Matching counts mean every current piece must be listed
                // with a fingerprint equal to its present one.
                if (!last.TryGetValue(piece, out string newPrint) || newPrint != Fingerprint(Path.Combine(dir, piece))) return true;
            }
            return false;
        }

        /// <summary>The first 16 bytes of a file's SHA-256 in hex, cached while its
        /// size and write time stay the same.</summary>
        private static string Fingerprint(string file)
        {
            FileInfo info = new FileInfo(file);
            // Cached prints are reused only while the file's size and UTC write time both match;
            // if either changes, the file is hashed again. A change that keeps both the same is
            // still served from the cache.
            if (prints.TryGetValue(file, out (long Size, DateTime Time, string Fingerprint) known) && known.Size == info.Length && known.Time == info.LastWriteTimeUtc) return known.Fingerprint;
            byte[] hash;
            using (SHA256 sha = SHA256.Create()) hash = sha.ComputeHash(File.ReadAllBytes(file));
            StringBuilder text = new StringBuilder(32);
            // 16 bytes at two hex digits each give a 32-character fingerprint, the capacity given
            // to the builder above.
            for (int i = 0; i < 16; i++) text.Append(hash[i].ToString("x2", CultureInfo.InvariantCulture));
            prints[file] = (info.Length, info.LastWriteTimeUtc, text.ToString());
            return text.ToString();
        }

        // --- checking a level's folder name is safe before touching a disk path ---

        public static bool IsLevelId(string id)
        {
            // At most 32 characters, starting with a lowercase letter, then only lowercase
            // letters, digits and "-". This rules out "..", separators and dots before an id is
            // joined onto a disk path.
            if (string.IsNullOrEmpty(id) || id.Length > 32 || id[0] < 'a' || id[0] > 'z') return false;
            foreach (char ch in id)
            {
                if (!((ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9') || ch == '-')) return false;
            }
            return true;
        }

        /// <summary>The name = "..." given in the card block before its first
        /// closing brace, or null when there is none, it is empty, longer than 60
        /// characters or runs past a line end.</summary>
        private static string CardName(string text)
        {
            int card = text.IndexOf("card {", StringComparison.Ordinal);
            if (card < 0) return null;
            // Despite its name, this holds the first "}" after the card opening, not a line end. A
            // name after a nested block's closing brace is therefore not found.
            int newline = text.IndexOf('}', card);
            int named = text.IndexOf("name = \"", card, StringComparison.Ordinal);
            if (named < 0 || (newline >= 0 && named > newline)) return null;
            int start = named + "name = \"".Length;
            int end = text.IndexOf('"', start);
            // An empty name, one over 60 characters, one with no closing quote, or one running
            // across a line makes the caller fall back to the folder id.
            if (end <= start || end - start > 60 || text.IndexOf('\n', start, end - start) >= 0) return null;
            return text.Substring(start, end - start);
        }

        // --- the tool --------------------------------------------------------

        /// <summary>Runs the level tool with the bundled runtime for the app's own
        /// work and returns its exit code and everything it printed, waiting up to
        /// 20 seconds. A tool that cannot be started or does not answer gives -1.</summary>
        public static (int Code, string Said) Tool(params string[] args)
        {
            var arguments = new StringBuilder(Quote(ToolProgram)).Append(" --home ").Append(Quote(Home));
            foreach (string a in args) arguments.Append(' ').Append(Quote(a));
            try
            {
                using (Process process = new Process())
                {
                    process.StartInfo = new ProcessStartInfo(Runtime, arguments.ToString())
                    {
                        WorkingDirectory = Home, UseShellExecute = false,
                        RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true
                    };
                    // The same setting the shell launcher exports, so runs from the game and from
                    // the agent's command behave alike.
                    process.StartInfo.EnvironmentVariables["DOTNET_EnableDiagnostics"] = "0";
                    var said = new StringBuilder();
                    process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (said) { said.AppendLine(e.Data); } };
                    process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (said) { said.AppendLine(e.Data); } };
                    process.Start();
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                    // The output is read asynchronously so a tool printing a lot cannot block on a
                    // full pipe. After 20000 ms (20 seconds) it is killed. Kill can throw if the
                    // process has just exited, and that is ignored.
                    if (!process.WaitForExit(20000))
                    {
                        try { process.Kill(); } catch (InvalidOperationException) { }
                        return (-1, "The level tool did not answer in time.");
                    }
                    // The second, untimed wait lets the asynchronous readers finish the last
                    // output lines before the text is read.
                    process.WaitForExit();
                    // The lock keeps the output handlers from appending while the text is taken.
                    lock (said) return (process.ExitCode, said.ToString().Trim());
                }
            }
            catch (Exception problem) when (problem is System.ComponentModel.Win32Exception || problem is InvalidOperationException || problem is IOException)
            {
                return (-1, "The level tool could not be started: " + problem.Message);
            }
        }

        private static void Executable(string path)
        {
            // A file that cannot be made runnable fails the step.
            using (Process process = Process.Start(new ProcessStartInfo("/bin/chmod", "+x " + Quote(path)) { UseShellExecute = false, CreateNoWindow = true }))
            {
                // Not finishing within 5 seconds or a non-zero exit throws. Install reports that
                // throw as a folder that could not be written.
                if (process == null || !process.WaitForExit(5000) || process.ExitCode != 0)
                {
                    throw new InvalidOperationException(Path.GetFileName(path) + " could not be made a program to run");
                }
            }
        }

        internal static string Quote(string path)
        {
            // One argument in double quotes, with backslashes and quotes inside it
            // escaped.
            return "\"" + path.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// Makes a new level from the chosen starter in the first free "my-level"
        /// folder and returns its id; null, with what the tool said in problem,
        /// when the tool fails.
        /// </summary>
        public static string NewLevel(string starter, out string problem)
        {
            problem = null;
            // Tries my-level, my-level-2 and on through my-level-99. The folder check only guesses
            // the id the tool will make from the name, and the id returned is that guess.
            for (int n = 1; n < 100; n++)
            {
                string name = n == 1 ? "My level" : "My level " + n;
                string id = n == 1 ? "my-level" : "my-level-" + n;
                // Only an existing folder is skipped. A folder left without game.lua still takes
                // its number.
                if (Directory.Exists(Path.Combine(LevelsDir, id))) continue;
                (int code, string said) = Tool("new", name, "--from", starter);
                if (code != 0) {
                    problem = said;
                    return null;
                }
                return id;
            }
            problem = "There are too many levels called My level.";
            return null;
        }

        /// <summary>
        /// Writes the level down as the current one and opens the chosen agent in
        /// the workshop.
        /// </summary>
        public static AgentApps.Result OpenAgent(string levelId, string agent, out string problem)
        {
            problem = null;
            try
            {
                // .current tells the agent which level is being worked on.
                if (levelId != null && IsLevelId(levelId)) File.WriteAllText(Path.Combine(LevelsDir, ".current"), levelId + "\n");
            }
            catch (IOException e) { problem = "The agent could not be opened: " + e.Message; return AgentApps.Result.Failed; }
            catch (UnauthorizedAccessException e) { problem = "The agent could not be opened: " + e.Message; return AgentApps.Result.Failed; }
            return AgentApps.Open(agent, Home, out problem);
        }

        public static void ShowFolder()
        {
            AgentApps.OpenPlace(Home);
        }
    }
}
