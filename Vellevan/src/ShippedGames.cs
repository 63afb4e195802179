/*
 * Builds the streaming Games folder from the project: the shared kit is copied whole, then each
 * named game is copied with any file identical to the kit file at the same relative path skipped.
 * Write returns the number of files written, note files included, and the total bytes skipped. The
 * skipped paths are written with '/' separators, so Restore can rebuild them on any platform.
 * Restore is meant to run on a copied game folder and does nothing once its note is gone.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Vellevan
{
    // Copies the kit and the shipped games into the streaming folder. A game file
    // that matches the kit byte for byte is left out and named in LeftOut, so that
    // Restore can copy it back from the kit.
    public static class ShippedGames
    {
        public const string Kit = "kit";
        public const string LeftOut = "kit.txt";

        public static readonly string[] Names = { "common", "bridge-rush", "keepfall", "bridge-arena", "lantern-night", "chicken-chase" };

        public static (int Files, long Left) Write(string project, string streaming)
        {
            string games = Path.Combine(streaming, "Games");
            // Deleted first, so files removed from the project do not linger in the output.
            if (Directory.Exists(games)) Directory.Delete(games, true);
            string kit = Path.Combine(project, "Guide", Kit);
            if (!Directory.Exists(kit))
                throw new IOException(kit + " is missing: a build carries the kit");
            // With no kit to compare against, every kit file is copied.
            int files = CopyTree(kit, Path.Combine(games, Kit), null, null);
            long left = 0;
            foreach (string name in Names)
            {
                string folder = Path.Combine(project, "Games", name);
                if (!Directory.Exists(folder))
                    throw new IOException(folder + " is missing: a build carries it");
                List<string> notes = new List<string>();
                files += CopyTree(folder, Path.Combine(games, name), kit, notes);
                foreach (string note in notes)
                    left += new FileInfo(Path.Combine(folder, note)).Length;
                if (notes.Count > 0)
                {
                    // Sorted ordinally, so the same input always gives the same note.
                    notes.Sort(StringComparer.Ordinal);
                    File.WriteAllLines(Path.Combine(games, name, LeftOut), notes);
                    files++;
                }
            }
            return (files, left);
        }

        // Copies back from the shared kit the files that a game's note names, then
        // deletes the note.
        public static void Restore(string folder, string kit)
        {
            string note = Path.Combine(folder, LeftOut);
            if (!File.Exists(note)) return;
            foreach (string line in File.ReadAllLines(note))
            {
                // Blank lines, lines with "..", and rooted paths are skipped, so every copy stays
                // inside the kit and the game folder.
                if (line.Length == 0 || line.Contains("..") || Path.IsPathRooted(line)) continue;
                string from = Path.Combine(kit, line.Replace('/', Path.DirectorySeparatorChar));
                string to = Path.Combine(folder, line.Replace('/', Path.DirectorySeparatorChar));
                // Files already present are never overwritten, and entries missing from the kit
                // are skipped without error.
                if (File.Exists(from) && !File.Exists(to))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(to));
                    File.Copy(from, to);
                }
            }
            // With the note deleted, a second call returns at once.
            File.Delete(note);
        }

        private static int CopyTree(string from, string to, string kit, List<string> left)
        {
            return CopyTree(from, to, kit, left, "");
        }

        private static int CopyTree(string from, string to, string kit, List<string> left, string under)
        {
            Directory.CreateDirectory(to);
            int count = 0;
            foreach (string file in Directory.GetFiles(from))
            {
                string name = Path.GetFileName(file);
                // .DS_Store and .meta files are neither copied nor counted.
                if (name == ".DS_Store" || name.EndsWith(".meta", StringComparison.Ordinal)) continue;
                // For example, "img/a.png" under a game is compared with kit/img/a.png.
                string relative = under.Length == 0 ? name : under + "/" + name;
                if (kit != null && Same(file, Path.Combine(kit, relative.Replace('/', Path.DirectorySeparatorChar))))
                    left.Add(relative);
                else
                {
                    File.Copy(file, Path.Combine(to, name));
                    count++;
                }
            }
            foreach (string folder in Directory.GetDirectories(from))
                count += CopyTree(folder, Path.Combine(to, Path.GetFileName(folder)), kit, left,
                    under.Length == 0 ? Path.GetFileName(folder) : under + "/" + Path.GetFileName(folder));
            return count;
        }

        private static bool Same(string a, string b)
        {
            // Returns false when no kit file exists at that path. Otherwise it reads both files
            // fully, compares their lengths, then compares them byte by byte.
            if (!File.Exists(b)) return false;
            byte[] x = File.ReadAllBytes(a);
            byte[] y = File.ReadAllBytes(b);
            if (x.Length != y.Length) return false;
            for (int i = 0; i < x.Length; i++)
                if (x[i] != y[i]) return false;
            return true;
        }
    }
}
