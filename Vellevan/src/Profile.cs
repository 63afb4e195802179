using System;
using System.Text;

namespace Vellevan
{
    /// <summary>
    /// Profile-scoped storage keys — lets several local accounts (selected
    /// via the -profile launch arg) keep independent entries in one install.
    /// The default (no arg) uses the flat keys an existing install already has.
    /// </summary>
    public static class Profile
    {
        /// <summary>When set, this profile wins over the command line;
        /// null falls back to -profile.</summary>
        public static string Override;

        /// <summary>"" by default; a -profile launch arg (sanitized) names it.</summary>
        public static string Name
        {
            get
            {
                string raw = Override;
                if (raw == null)
                {
                    string[] a = Environment.GetCommandLineArgs();
                    int i = Array.IndexOf(a, "-profile");
                    // A trailing -profile with no value, or no -profile at all, selects the
                    // default profile; only the first -profile counts.
                    raw = i >= 0 && i + 1 < a.Length ? a[i + 1] : "";
                }
                return Clean(raw);
            }
        }

        /// <summary>The profile-scoped form of a storage key; default keys
        /// pass through unchanged, so existing installs don't re-login.</summary>
        public static string Key(string key) => Name.Length == 0 ? key : "profile." + Name + "." + key;

        private static string Clean(string name)
        {
            StringBuilder sb = new StringBuilder();
            string n = name ?? "";
            // Stops at 32 kept characters; dropped ones don't count, so "my team!" becomes
            // "myteam".
            for (int i = 0; i < n.Length && sb.Length < 32; i++)
            {
                char c = n[i];
                // ASCII only and no '.', so a name cannot add segments to the dotted key.
                if (c >= 'a' && c <= 'z' || c >= 'A' && c <= 'Z' || c >= '0' && c <= '9' || c == '-' || c == '_')
                    sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
