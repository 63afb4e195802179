/*
 * Reads and writes a level's file of hand-built blocks, and keeps a note in the level's folder
 * while the level is open. Read turns the text into runs, checking each place and a running cell
 * total against LuaGame.MostBuilt. Cells spreads runs out into single cells where later lines win,
 * and Write goes back the other way, sorting cells and merging neighbours along x that hold the
 * same block into *n runs. Opened writes the process id and start time into the note, Closed
 * deletes it, and OpenNow asks whether that same process still runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Vellevan.Api;
using Vellevan.Core;
using Lua;

namespace Vellevan.Scripting
{
    // a block placed by hand: one line of text in the level's folder, x y z block, with *n after that for n cells
    public static class BuiltFile
    {
        // what the file is called, inside the level's folder
        public const string Name = "built.txt";

        // the name that takes the map's own block away
        public const string Air = "air";

        // how far, along any axis, a place may be from nought
        public const int Farthest = 1048576;

        public const long MostBytes = 33554432L;

        // the top of a file it writes, for whoever opens it
        public const string Head = "# Built by hand in the game. Each line: x y z block, and *n for n cells along x. \"air\" takes the map's block away.\n# The map that game.lua builds comes first; these are laid over it.\n";

        // what a line looks like
        private const string Like = "a line is like 12 9 30 plank or 12 9 30 plank *6";

        // the note the game keeps in the level's folder while it is open: the process that wrote it, and when
        // that process began
        public const string OpenName = ".building";

        /// <summary>
        /// Turns the text into runs in file order, or throws BuiltMistake with the 1-based line
        /// number of the first bad line.
        /// </summary>
        public static List<BuiltRun> Read(string text)
        {
            List<BuiltRun> runs = new List<BuiltRun>();
            // A long, so adding many lines' counts cannot wrap before the check against
            // LuaGame.MostBuilt.
            long cells = 0;
            int number = 0;
            foreach (string line in text.Split('\n'))
            {
                // Counted before skipping, so blank and comment lines still count and number
                // matches the line in the file.
                number++;
                // Trim also takes off a '\r' left by splitting on '\n' alone.
                string it = line.Trim();
                if (it.Length == 0 || it[0] == '#') continue;
                // Long lines are cut to 60 characters plus "..." for the messages.
                string show = it.Length > 60 ? it.Substring(0, 60) + "..." : it;
                string[] fields = it.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                int count = 1, words = fields.Length;
                // A last word starting with '*' gives the count; NumberStyles.None takes digits
                // only, so "*6" gives 6 while "*", "*+6" and "*0" fail.
                if (fields.Length > 0 && fields[fields.Length - 1].StartsWith("*", StringComparison.Ordinal))
                {
                    words--;
                    if (!int.TryParse(fields[fields.Length - 1].Substring(1), NumberStyles.None, CultureInfo.InvariantCulture, out count)
                        || count < 1 || count > LuaGame.MostBuilt)
                        throw new BuiltMistake($"\"{show}\": *n is how many cells along x, a whole number from 1 to {LuaGame.MostBuilt}, like 12 9 30 plank *6", number);
                }
                // x, y, z and at least one word of block are needed, and coordinates may carry a
                // sign: "12 9 30 plank *6" gives x 12, y 9, z 30, block plank, count 6.
                if (words < 4 || !Whole(fields[0], out int x) || !Whole(fields[1], out int y) || !Whole(fields[2], out int z))
                    throw new BuiltMistake("\"" + show + "\" is not \"x y z block\": " + Like, number);
                // The far end of the run, x + count, is checked in long too: x 1048575 with *6
                // reaches 1048581 and fails.
                if (Math.Abs(x) > Farthest || Math.Abs(y) > Farthest || Math.Abs(z) > Farthest || Math.Abs((long)x + count) > Farthest)
                    throw new BuiltMistake($"\"{show}\": a place is at most {Farthest} from 0 either way", number);
                cells += count;
                // The total covers every line so far, so the line named is the one that first
                // pushes past the limit.
                if (cells > LuaGame.MostBuilt)
                    throw new BuiltMistake($"the blocks built by hand come to more than {LuaGame.MostBuilt} cells with this line; a level keeps at most {LuaGame.MostBuilt}. " +
                        "Take some out (vellevan built says what is there), or build the big parts in game.lua, where a fill { ... } is one line for a whole box", number);
                // Each word between z and *n belongs to the block, joined by single spaces, so "1
                // 2 3 red   stone" gives "red stone".
                string block = string.Join(" ", fields, 3, words - 3);
                runs.Add(new BuiltRun { X = x, Y = y, Z = z, Count = count, Line = number, Block = block });
            }
            return runs;
        }

        private static bool Whole(string s, out int v) => int.TryParse(s, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out v);

        /// <summary>
        /// Writes "pid ticks" with the process's start time in UTC ticks, replacing any note
        /// already there.
        /// </summary>
        public static void Opened(string folder)
        {
            using (System.Diagnostics.Process running = System.Diagnostics.Process.GetCurrentProcess())
            {
                long started = 0;
                // If the start time cannot be read, 0 is written, which OpenNow takes as matching
                // any running process with that id.
                try { started = running.StartTime.ToUniversalTime().Ticks; }
                catch (Exception os) when (os is InvalidOperationException || os is NotSupportedException || os is System.ComponentModel.Win32Exception) { }
                System.IO.File.WriteAllText(System.IO.Path.Combine(folder, OpenName),
                    running.Id.ToString(CultureInfo.InvariantCulture) + " " + started.ToString(CultureInfo.InvariantCulture) + "\n");
            }
        }

        public static void Closed(string folder)
        {
            string note = System.IO.Path.Combine(folder, OpenName);
            if (System.IO.File.Exists(note)) System.IO.File.Delete(note);
        }

        /// <summary>
        /// True only when the note parses, a process with that id is running, and its start time is
        /// within one second of the one written, so a later process given the same id does not
        /// count; any failure to read or look up gives false.
        /// </summary>
        public static bool OpenNow(string folder)
        {
            string note = System.IO.Path.Combine(folder, OpenName);
            try
            {
                if (!System.IO.File.Exists(note)) return false;
                string[] parts = System.IO.File.ReadAllText(note).Split(new[] { ' ', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 2 || !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out int pid)
                    || !long.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out long started)) return false;
                // GetProcessById throws ArgumentException for an id with no process, which the
                // catch below turns into false.
                using (System.Diagnostics.Process who = System.Diagnostics.Process.GetProcessById(pid))
                {
                    if (who.HasExited) return false;
                    return started == 0 || Math.Abs(who.StartTime.ToUniversalTime().Ticks - started) < TimeSpan.TicksPerSecond;
                }
            }
            catch (Exception er) when (er is ArgumentException || er is InvalidOperationException
                || er is System.IO.IOException || er is UnauthorizedAccessException
                || er is NotSupportedException || er is System.ComponentModel.Win32Exception) { return false; }
        }

        // each cell a run lays a block in, with the block and the line it came from; where runs overlap, the
        // later one wins
        public static Dictionary<Cell, (string Block, int Line)> Cells(List<BuiltRun> runs)
        {
            // Each run lays Count cells from X upward with Y and Z fixed; a cell set again by a
            // later run takes that run's block and line.
            Dictionary<Cell, (string Block, int Line)> placed = new Dictionary<Cell, (string Block, int Line)>();
            foreach (BuiltRun run in runs)
                for (int i = 0; i < run.Count; i++) placed[new Cell(run.X + i, run.Y, run.Z)] = (run.Block, run.Line);
            return placed;
        }

        // the file's text: one line per block, with *n where n cells in a row along x hold the same block
        public static string Write(IDictionary<Cell, string> cells)
        {
            List<Cell> order = new List<Cell>(cells.Keys);
            // Sorting by y, then z, then x puts the cells of one row side by side in x order,
            // which the merging below relies on.
            order.Sort((Cell a, Cell b) =>
            {
                if (a.Y != b.Y) return a.Y.CompareTo(b.Y);
                if (a.Z != b.Z) return a.Z.CompareTo(b.Z);
                return a.X.CompareTo(b.X);
            });
            // Head's lines begin with '#', which Read skips, so the text written here reads back.
            StringBuilder said = new StringBuilder(Head);
            for (int i = 0; i < order.Count;)
            {
                Cell here = order[i];
                string block = cells[here];
                int run = 1;
                while (i + run < order.Count)
                {
                    Cell next = order[i + run];
                    // A run grows only while the next cell is in the same row, right after the
                    // last one in x, and holds the same block: (3,1,2), (4,1,2) and (5,1,2), all
                    // plank, write "3 1 2 plank *3".
                    if (next.Y != here.Y || next.Z != here.Z || next.X != here.X + run || cells[next] != block) break;
                    run++;
                }
                said.Append(here.X.ToString(CultureInfo.InvariantCulture)).Append(' ')
                    .Append(here.Y.ToString(CultureInfo.InvariantCulture)).Append(' ')
                    .Append(here.Z.ToString(CultureInfo.InvariantCulture)).Append(' ').Append(block);
                // A single cell is written without *1.
                if (run > 1) said.Append(" *").Append(run.ToString(CultureInfo.InvariantCulture));
                said.Append('\n');
                i += run;
            }
            return said.ToString();
        }
    }
}
