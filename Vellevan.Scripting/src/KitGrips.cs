using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;

namespace Vellevan.Scripting
{
    /// <summary>The kit grips shipped with the game: Lua files kept among the assembly's resources, which a level may copy.</summary>
    public static class KitGrips
    {
        /// <summary>
        /// Guards the one-time load, so two threads never read the resources at once.
        /// </summary>
        private static readonly object gate = new object();

        /// <summary>Where the shipped grips live inside the assembly's resources, one lua file each.</summary>
        public const string Resources = "kit/grips/";

        private static SortedDictionary<string, string> texts;

        /// <summary>
        /// Loads the grips on first use and keeps them; later calls return the same dictionary.
        /// </summary>
        private static SortedDictionary<string, string> Texts()
        {
            lock (gate)
            {
                if (texts != null) return texts;
                SortedDictionary<string, string> made = new SortedDictionary<string, string>(StringComparer.Ordinal);
                Assembly assembly = typeof(KitGrips).Assembly;
                foreach (string resource in assembly.GetManifestResourceNames())
                {
                    if (!resource.StartsWith(Resources, StringComparison.Ordinal) || !resource.EndsWith(".lua", StringComparison.Ordinal)) continue;
                    // Strips the prefix and the .lua ending, so "kit/grips/sword.lua" is named
                    // "sword".
                    string name = resource.Substring(Resources.Length, resource.Length - Resources.Length - ".lua".Length);
                    using (Stream stream = assembly.GetManifestResourceStream(resource))
                    using (StreamReader reader = new StreamReader(stream, Encoding.UTF8)) made[name] = reader.ReadToEnd();
                }
                return texts = made;
            }
        }

        /// <summary>The paths of the shipped grips, in a stable (ordinal) order.</summary>
        public static IReadOnlyCollection<string> Names { get { return Texts().Keys; } }

        /// <summary>The text of one shipped grip, or null.</summary>
        public static string Text(string name) => name != null && Texts().TryGetValue(name, out string text) ? text : null;

        /// <summary>Where a shipped grip sits inside the game's own assembly.</summary>
        public static string File(string name) => Resources + name + ".lua";

        /// <summary>Where a shipped grip is copied inside a level.</summary>
        public static string LevelCopy(string name) => "items/" + name + "_grip.lua";
    }
}
