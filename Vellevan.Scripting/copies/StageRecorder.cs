using System;
using System.Collections.Generic;
using System.Globalization;
using Vellevan.Api;

namespace Vellevan.Scripting
{
    /// <summary>
    /// A stage that only records. Bodies are kept with the look they were shown in. Every sound
    /// and effect is kept in full, and each call is written out as a timestamped line that the
    /// inspector can show.
    /// </summary>
    public sealed class StageRecorder : IStage
    {
        readonly Definitions defs;
        readonly Dictionary<BodyRef, BodyLook> looks = new Dictionary<BodyRef, BodyLook>();
        readonly List<BodyRef> order = new List<BodyRef>();
        readonly List<string> teams = new List<string>();
        int next = 1;

        /// <summary>What the stage was asked to do, in order, as lines of text.</summary>
        public readonly List<Line> Lines = new List<Line>();

        /// <summary>Sounds and effects still going, keyed by the number <c>Hear</c> and <c>Effect</c> handed out.</summary>
        public readonly Dictionary<int, Made> Alive = new Dictionary<int, Made>();

        /// <summary>Everything sounded or cast, in the order it was given, including what has already stopped.</summary>
        public readonly List<Made> Everything = new List<Made>();

        /// <summary>Seconds on the stage's own clock.</summary>
        public double Clock;

        /// <summary>The hour of day.</summary>
        public double Hour { get; set; } = 12;

        /// <summary>The body that is named "me".</summary>
        public BodyRef Me { get; set; } = BodyRef.Player(0);

        public StageRecorder(Definitions defs, IEnumerable<string> teamIds = null)
        {
            // A null set of definitions becomes an empty one, so every kind lookup falls back to
            // its generic name.
            this.defs = defs ?? new Definitions();
            if (teamIds != null) teams.AddRange(teamIds);
        }

        public void Show(BodyRef body, in BodyLook look)
        {
            // A body keeps the place it was first shown in, so showing it again only replaces its
            // look and does not move it to the end of the order.
            if (!looks.ContainsKey(body)) order.Add(body);
            looks[body] = look;
        }

        public void Hide(BodyRef body)
        {
            looks.Remove(body);
            order.Remove(body);
        }

        public bool Has(BodyRef body)
        {
            return looks.ContainsKey(body);
        }

        /// <summary>What is shown: "me" first, then the other players, then the animals, each in the order they were shown.</summary>
        public void Shown(List<BodyRef> into)
        {
            into.Clear();
            // "Me" leads the list only while it is shown. It is skipped in the players loop so it
            // never appears twice.
            if (looks.ContainsKey(Me)) into.Add(Me);
            foreach (BodyRef body in order)
                if (body.IsPlayer && !body.Equals(Me)) into.Add(body);
            foreach (BodyRef body in order)
                if (body.IsAnimal) into.Add(body);
        }

        public bool Look(BodyRef body, out BodyLook look)
        {
            return looks.TryGetValue(body, out look);
        }

        public string TeamId(int team)
        {
            // A team index outside the given list yields null rather than throwing.
            return team >= 0 && team < teams.Count ? teams[team] : null;
        }

        public int Hear(string sound, in StagePlace at, bool loop, float volume, float pitch, float reach)
        {
            Made made = new Made { Id = next++, Sound = true, Loop = loop, Name = sound,
                At = at, Volume = volume, Pitch = pitch, Reach = reach };
            Everything.Add(made);
            // Only looping sounds are kept in Alive. A one-shot sound is recorded in Everything
            // but never tracked, so Hearing returns false for it straight away.
            if (loop) Alive[made.Id] = made;

            string extras = Extras(
                volume != 1 ? "volume " + Num(volume) : null,
                pitch != 1 ? "pitch " + Num(pitch) : null,
                !at.Ears && reach != 28 ? "reach " + Num(reach) : null);
            Say("hear " + sound + ", " + (loop ? "looping" : "once") + ", " + Where(at) + extras + "  #" + made.Id);
            return made.Id;
        }

        public void HearSet(int handle, float volume, float pitch, float seconds)
        {
            Made made;
            if (Alive.TryGetValue(handle, out made))
            {
                // A negative volume or pitch means "leave as is". Zero is a real setting and is
                // applied.
                if (volume >= 0) made.Volume = volume;
                if (pitch >= 0) made.Pitch = pitch;
            }
            // The line is written even when the handle is not alive, so calls on stopped or
            // unknown handles still appear in the log.
            Say("#" + handle + " set"
                + (volume >= 0 ? " volume " + Num(volume) : "")
                + (pitch >= 0 ? " pitch " + Num(pitch) : "")
                + (seconds > 0 ? " over " + Num(seconds) + " s" : ""));
        }

        public void HearStop(int handle, float fade)
        {
            // Removing an unknown handle does nothing, but the stop is still logged.
            Alive.Remove(handle);
            Say(fade > 0 ? "#" + handle + " stops over " + Num(fade) + " s" : "#" + handle + " stops");
        }

        public bool Hearing(int handle)
        {
            return Alive.ContainsKey(handle);
        }

        public int Effect(int kind, in StagePlace at, in StageWay toward, float seconds, bool lasting)
        {
            // A kind with no definition is named by its number, such as "effect 7", so the log
            // line can still be written.
            string name = kind >= 0 && kind < defs.Effects.Count ? defs.Effects[kind].Name : "effect " + kind;
            Made made = new Made { Id = next++, Name = name, At = at, Lasting = lasting,
                Seconds = seconds, Toward = toward, Ends = seconds > 0 ? Clock + seconds : 0 };
            Everything.Add(made);
            // Effects stay in Alive when they are lasting or timed. A lasting effect with no
            // seconds has Ends at 0, which Tick treats as "never ends", so only EffectStop removes
            // it.
            if (lasting || seconds > 0) Alive[made.Id] = made;

            string how = lasting ? "lasting" : seconds > 0 ? "for " + Num(seconds) + " s" : "once";
            // The body point is mentioned only when the effect is on a body and the point is not
            // its centre.
            string extras = Extras(at.OnBody && at.Point != BodyPoint.Centre ? at.Point.ToString().ToLowerInvariant() : null, Toward(toward));
            Say("effect " + name + ", " + how + ", " + Where(at) + extras + "  #" + made.Id);
            return made.Id;
        }

        public void EffectStop(int handle)
        {
            Alive.Remove(handle);
            Say("#" + handle + " stops");
        }

        public void Log(string line)
        {
            Say("log: " + line);
        }

        /// <summary>Lifts out every timed effect whose time on the clock is up. Sounds do not come out this way.</summary>
        public void Tick()
        {
            List<int> spent = null;
            foreach (KeyValuePair<int, Made> pair in Alive)
                if (!pair.Value.Sound && pair.Value.Ends > 0 && Clock >= pair.Value.Ends)
                    (spent ?? (spent = new List<int>())).Add(pair.Key);
            // Removal waits until the loop is done, because changing the dictionary while
            // enumerating it throws.
            if (spent != null) foreach (int handle in spent) Alive.Remove(handle);
        }

        void Say(string text)
        {
            Lines.Add(new Line { At = Clock, Text = text });
        }

        public string Name(BodyRef body)
        {
            // "Me" is checked first, so the body named "me" reads "me" whatever kind of body it
            // is.
            if (body.Equals(Me)) return "me";
            if (body.IsPlayer) return "player " + body.Id;
            BodyLook look;
            // An animal takes its kind's name only while it is shown with a known kind. A hidden
            // or unknown animal reads "animal " plus its id.
            return looks.TryGetValue(body, out look) && look.Kind >= 0 && look.Kind < defs.Animals.Count
                ? defs.Animals[look.Kind].Name + " " + body.Id
                : "animal " + body.Id;
        }

        string Where(in StagePlace at)
        {
            if (at.Ears) return "in the ears";
            if (at.OnBody) return (at.Point == BodyPoint.Centre ? "at " : "on ") + Name(at.Body);
            return "at " + Num(at.X) + ", " + Num(at.Y) + ", " + Num(at.Z);
        }

        string Toward(in StageWay way)
        {
            switch (way.Kind)
            {
                case WayKind.Ahead: return "ahead";
                case WayKind.Behind: return "behind";
                case WayKind.Up: return "up";
                case WayKind.Down: return "down";
                case WayKind.Body: return "toward " + Name(way.Body);
                case WayKind.Vector: return "toward " + Num(way.X) + ", " + Num(way.Y) + ", " + Num(way.Z);
            }
            return null;
        }

        static string Extras(params string[] parts)
        {
            List<string> bits = new List<string>();
            foreach (string part in parts)
                if (!string.IsNullOrEmpty(part)) bits.Add(part);
            return bits.Count > 0 ? " (" + string.Join(", ", bits) + ")" : "";
        }

        static string Num(double d)
        {
            // This gives at most two decimals with a dot, in any culture. For example, 2 gives
            // "2", 1.5 gives "1.5" and 0.125 gives "0.13".
            return d.ToString("0.##", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The interface members pass their in arguments straight to the public methods, so both
        /// routes record the same way.
        /// </summary>
        int IStage.Hear(string sound, in StagePlace at, bool loop, float volume, float pitch, float reach)
        {
            return Hear(sound, in at, loop, volume, pitch, reach);
        }

        int IStage.Effect(int kind, in StagePlace at, in StageWay toward, float seconds, bool lasting)
        {
            return Effect(kind, in at, in toward, seconds, lasting);
        }

        /// <summary>One recorded line: the clock time and what was done.</summary>
        public struct Line
        {
            public double At;
            public string Text;

            public override string ToString()
            {
                // Times always show two decimals, so 3 reads "3.00".
                return At.ToString("0.00", CultureInfo.InvariantCulture) + "  " + Text;
            }
        }

        /// <summary>A sound or an effect as it was given, with the settings changed on it since.</summary>
        public sealed class Made
        {
            public int Id;
            public bool Sound;
            public bool Loop;
            public bool Lasting;
            public string Name;
            public StagePlace At;
            public float Volume;
            public float Pitch;
            public float Reach;
            public float Seconds;
            public double Ends;
            public StageWay Toward;
        }
    }

    static class Words
    {
        public static string List(IEnumerable<string> names)
        {
            return string.Join(", ", names);
        }

        /// <summary>The name closest to the word, written out as a hint — empty when nothing is close.</summary>
        public static string Suggest(string word, IEnumerable<string> names)
        {
            string best = null;
            int bestDistance = int.MaxValue;
            foreach (string name in names)
            {
                // The comparison ignores case, but the hint shows the name as it was written in
                // the list.
                int distance = Distance(word.ToLowerInvariant(), name.ToLowerInvariant());
                if (distance < bestDistance) { best = name; bestDistance = distance; }
            }
            // The allowed distance is a third of the word's length, and never less than 1. For
            // example, a 9-letter word may be 3 edits off, while a 2-letter word may be only 1
            // edit off. On a tie, the first name in the list wins.
            return best != null && bestDistance <= Math.Max(1, word.Length / 3)
                ? " (did you mean " + best + "?)" : "";
        }

        static int Distance(string a, string b)
        {
            // This is an edit distance in which insert, delete, replace and swap of neighbours
            // each cost 1. For example, "cat" to "act" is 1.
            int[,] d = new int[a.Length + 1, b.Length + 1];
            for (int i = 0; i <= a.Length; i++) d[i, 0] = i;
            for (int j = 0; j <= b.Length; j++) d[0, j] = j;
            for (int i = 1; i <= a.Length; i++)
                for (int j = 1; j <= b.Length; j++)
                {
                    d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1),
                        d[i - 1, j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
                    // A swap is one mistake rather than two: "swrod" is one letter off "sword".
                    if (i > 1 && j > 1 && a[i - 1] == b[j - 2] && a[i - 2] == b[j - 1])
                        d[i, j] = Math.Min(d[i, j], d[i - 2, j - 2] + 1);
                }
            return d[a.Length, b.Length];
        }

        /// <summary>Id shape: lower-case letters, digits and underscores, starting with a lower-case letter, 32 characters or fewer.</summary>
        public static bool IsId(string s)
        {
            // The first character must be a lower-case letter, so "9lives" and "_x" are refused
            // even though digits and underscores may follow.
            if (string.IsNullOrEmpty(s) || s.Length > 32 || s[0] < 'a' || s[0] > 'z') return false;
            foreach (char c in s)
                if ((c < 'a' || c > 'z') && (c < '0' || c > '9') && c != '_') return false;
            return true;
        }

        /// <summary>An id written for a person: underscores become spaces and the first letter is upper case, so 'rabbit' reads "Rabbit".</summary>
        public static string Label(string id)
        {
            string name = id.Replace('_', ' ').Trim();
            // An id made only of underscores or spaces trims to nothing and is returned unchanged,
            // so "__" stays "__".
            return name.Length > 0 ? char.ToUpperInvariant(name[0]) + name.Substring(1) : id;
        }

        /// <summary>Reads "#rrggbb". Null and anything that is not "#" plus six hex digits is no colour.</summary>
        public static bool Colour(string s, out int rgb)
        {
            rgb = 0;
            return s != null && s.Length == 7 && s[0] == '#'
                && int.TryParse(s.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out rgb);
        }

        /// <summary>Hex, or, when <paramref name="named"/> is set, one of the colour names as well.</summary>
        public static bool Colour(string s, out int rgb, bool named)
        {
            if (Colour(s, out rgb)) return true;
            // Names match exactly and case matters, so "Red" is not a colour here.
            int at = named && s != null ? Array.IndexOf(ColourNames, s) : -1;
            // Set again here because the failed hex parse may have left rgb at 0 or a partial
            // value. On a miss it is always 0.
            rgb = at >= 0 ? NamedColours[at] : 0;
            return at >= 0;
        }

        public static readonly string[] ColourNames =
            { "red", "blue", "green", "yellow", "orange", "purple", "pink", "teal", "white", "black", "grey", "brown", "gold" };

        /// <summary>
        /// Each value sits at the same index as its name in ColourNames, so both arrays must keep
        /// the same length and order.
        /// </summary>
        static readonly int[] NamedColours =
        {
            0xE63329, 0x296BEB, 0x3DBE4B, 0xF2C230, 0xF2862E, 0x9B59D9, 0xF06BB0, 0x2EBFB8, 0xFFFFFF, 0x1A1A1A, 0x8C8C8C, 0x8B5A2B, 0xFFC72E,
        };
    }
}
