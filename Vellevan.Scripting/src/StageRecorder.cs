/*
 * Writes each call a level's code makes on the stage as a line stamped with Clock, which only the
 * caller sets. StageRecorder keeps shown bodies in a dictionary plus a list of the order they were
 * first shown. It hands out handles from one counter shared by sounds and effects, keeps every one
 * in Everything and the live ones in Alive, and Tick drops timed effects whose end has passed.
 * Words supplies name helpers: a nearest-name suggestion built on an edit distance that counts
 * adjacent swaps, an id check, labels and colour parsing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Vellevan.Api;
using Vellevan.Core;

namespace Vellevan.Scripting
{
    // Stands in for the stage without a game: each call is written down as a line of text with the
    // clock at which it was made. Everything keeps every sound and effect made; Alive holds those
    // still playing.
    public sealed class StageRecorder : IStage
    {
        private readonly Definitions defs;
        private readonly Dictionary<BodyRef, BodyLook> looks = new Dictionary<BodyRef, BodyLook>();
        /// <summary>
        /// The dictionary keeps no order, so this list does; Show adds a body only when it is new,
        /// so showing it again keeps its place.
        /// </summary>
        private readonly List<BodyRef> order = new List<BodyRef>();
        private readonly List<string> teams = new List<string>();
        /// <summary>
        /// Starts at 1 and is shared by sounds and effects, so no two things made by one recorder
        /// get the same handle.
        /// </summary>
        private int next = 1;

        public readonly List<Line> Lines = new List<Line>();
        public readonly Dictionary<int, Made> Alive = new Dictionary<int, Made>();
        public readonly List<Made> Everything = new List<Made>();

        public StageRecorder(Definitions defs, IEnumerable<string> teamIds = null)
        {
            // With no definitions, Name and Effect fall back to plain labels such as "animal 4" or
            // "effect 7".
            this.defs = defs ?? new Definitions();
            if (teamIds != null) teams.AddRange(teamIds);
        }

        public double Hour { get; set; } = 12.0;
        public BodyRef Me { get; set; } = BodyRef.Player(0);
        /// <summary>
        /// Stamps every line and sets effect end times; nothing here moves it, so the caller must
        /// advance it before calling Tick.
        /// </summary>
        public double Clock;

        public struct Line
        {
            public double At;
            public string Text;
            public override string ToString() => At.ToString("0.00", CultureInfo.InvariantCulture) + "  " + Text;
        }

        public sealed class Made
        {
            public int Id;
            public bool Sound;
            public bool Loop;
            public bool Lasting;
            public string Name;
            public StagePlace At;
            public StageWay Toward;
            public float Volume, Pitch, Reach, Seconds;
            public double Ends;
        }

        public void Show(BodyRef body, in BodyLook look)
        {
            if (!looks.ContainsKey(body)) order.Add(body);
            looks[body] = look;
        }

        public void Hide(BodyRef body) { looks.Remove(body); order.Remove(body); }
        public bool Has(BodyRef body) => looks.ContainsKey(body);

        /// <summary>
        /// Me comes first if shown, then other players in first-shown order, then animals; a body
        /// that is neither player nor animal is left out.
        /// </summary>
        public void Shown(List<BodyRef> into)
        {
            into.Clear();
            if (looks.ContainsKey(Me)) into.Add(Me);
            foreach (var b in order) if (b.IsPlayer && !b.Equals(Me)) into.Add(b);
            foreach (var b in order) if (b.IsAnimal) into.Add(b);
        }

        public bool Look(BodyRef body, out BodyLook look) => looks.TryGetValue(body, out look);

        /// <summary>
        /// An index outside the ids given to the constructor yields null.
        /// </summary>
        public string TeamId(int team) => team >= 0 && team < teams.Count ? teams[team] : null;

        public int Hear(string sound, in StagePlace at, bool loop, float volume, float pitch, float reach)
        {
            var sound2 = new Made
            {
                Id = next++, Sound = true, Loop = loop, Name = sound, At = at,
                Volume = volume, Pitch = pitch, Reach = reach
            };
            Everything.Add(sound2);
            // Only looping sounds go into Alive, so Hearing is false at once for a one-shot sound,
            // though Everything still holds it.
            if (loop) Alive[sound2.Id] = sound2;

            // Only values that differ from the defaults of volume 1, pitch 1 and reach 28 are
            // written, and reach is skipped for sounds in the ears; volume 0.5 at a point with the
            // other defaults gives " (volume 0.5)".
            var extras = Extras(
                volume != 1f ? "volume " + Num(volume) : null,
                pitch != 1f ? "pitch " + Num(pitch) : null,
                !at.Ears && reach != 28f ? "reach " + Num(reach) : null);
            Say($"hear {sound}, {(loop ? "looping" : "once")}, {Where(at)}{extras}  #{sound2.Id}");
            return sound2.Id;
        }

        public void HearSet(int handle, float volume, float pitch, float seconds)
        {
            // A negative volume or pitch leaves that value unchanged; an unknown handle changes
            // nothing, but the line is still written.
            if (Alive.TryGetValue(handle, out var sound))
            {
                if (volume >= 0) sound.Volume = volume;
                if (pitch >= 0) sound.Pitch = pitch;
            }
            Say($"#{handle} set{(volume >= 0 ? " volume " + Num(volume) : "")}{(pitch >= 0 ? " pitch " + Num(pitch) : "")}{(seconds > 0 ? " over " + Num(seconds) + " s" : "")}");
        }

        public void HearStop(int handle, float fade)
        {
            // The handle leaves Alive at once even when a fade is given; the fade only shows in
            // the text.
            Alive.Remove(handle);
            Say(fade > 0 ? $"#{handle} stops over {Num(fade)} s" : $"#{handle} stops");
        }

        public bool Hearing(int handle) => Alive.ContainsKey(handle);

        public int Effect(int kind, in StagePlace at, in StageWay toward, float seconds, bool lasting)
        {
            var name = kind >= 0 && kind < defs.Effects.Count ? defs.Effects[kind].Name : "effect " + kind;
            var e = new Made
            {
                Id = next++, Name = name, At = at, Lasting = lasting,
                Seconds = seconds, Toward = toward,
                Ends = seconds > 0 ? Clock + seconds : 0
            };
            Everything.Add(e);
            // A lasting effect with no seconds stays in Alive until EffectStop; a one-off effect
            // never enters it.
            if (lasting || seconds > 0) Alive[e.Id] = e;

            // Lasting wins over a duration when both are given.
            var timing = lasting ? "lasting" : seconds > 0 ? "for " + Num(seconds) + " s" : "once";
            var extras = Extras(
                at.OnBody && at.Point != 0 ? at.Point.ToString().ToLowerInvariant() : null,
                Toward(toward));
            Say($"effect {name}, {timing}, {Where(at)}{extras}  #{e.Id}");
            return e.Id;
        }

        public void EffectStop(int handle)
        {
            Alive.Remove(handle);
            Say($"#{handle} stops");
        }

        public void Log(string line) => Say("log: " + line);

        /// <summary>
        /// Keys are gathered first and removed afterwards because a dictionary can't change while
        /// it is being enumerated. Sounds never expire here, only through HearStop, while a lasting
        /// effect that has seconds does expire once Clock reaches Ends.
        /// </summary>
        public void Tick()
        {
            List<int> done = null;
            foreach (var e in Alive)
                if (!e.Value.Sound && e.Value.Ends > 0 && Clock >= e.Value.Ends) (done ?? (done = new List<int>())).Add(e.Key);
            if (done != null) foreach (var id in done) Alive.Remove(id);
        }

        private void Say(string text) => Lines.Add(new Line { At = Clock, Text = text });

        public string Name(BodyRef body)
        {
            // Checked first, so the recorder's own body reads "me" even though it is a player.
            if (body.Equals(Me)) return "me";
            if (body.IsPlayer) return $"player {body.Id}";
            // The animal's name comes from its shown look's Kind; a hidden body or an out-of-range
            // kind gives "animal N".
            if (!looks.TryGetValue(body, out var look) || look.Kind < 0 || look.Kind >= defs.Animals.Count) return $"animal {body.Id}";
            return $"{defs.Animals[look.Kind].Name} {body.Id}";
        }

        private string Where(in StagePlace at)
        {
            if (at.Ears) return "in the ears";
            // The feet read as "at" a body, any other point as "on" it.
            if (at.OnBody) return (at.Point == BodyPoint.Feet ? "at " : "on ") + Name(at.Body);
            return "at " + Num(at.X) + ", " + Num(at.Y) + ", " + Num(at.Z);
        }

        private string Toward(in StageWay way)
        {
            switch (way.Kind)
            {
                case WayKind.Ahead: return "ahead";
                case WayKind.Behind: return "behind";
                case WayKind.Up: return "up";
                case WayKind.Down: return "down";
                case WayKind.Body: return "toward " + Name(way.Body);
                case WayKind.Place: return "toward " + Num(way.X) + ", " + Num(way.Y) + ", " + Num(way.Z);
                default: return null;
            }
        }

        private static string Extras(params string[] parts)
        {
            var kept = new List<string>();
            foreach (var p in parts) if (!string.IsNullOrEmpty(p)) kept.Add(p);
            // Null and empty parts are dropped, and nothing at all is added when none remain.
            return kept.Count == 0 ? "" : " (" + string.Join(", ", kept) + ")";
        }

        // Two places and never 28.46999931335449.
        private static string Num(double d) => d.ToString("0.##", CultureInfo.InvariantCulture);

        /// <summary>
        /// The interface calls go to the public methods, so calls through IStage and direct calls
        /// write the same lines.
        /// </summary>
        int IStage.Hear(string sound, in StagePlace at, bool loop, float volume, float pitch, float reach)
            => Hear(sound, at, loop, volume, pitch, reach);
        int IStage.Effect(int kind, in StagePlace at, in StageWay toward, float seconds, bool lasting)
            => Effect(kind, at, toward, seconds, lasting);
    }

    // Helpers for names: suggestions for misspellings, id checks, labels and colours.
    internal static class Words
    {
        public static string List(IEnumerable<string> names) => string.Join(", ", names);

        /// <summary>
        /// Case is ignored, and on a tie the first name wins because only a strictly smaller
        /// distance replaces it. "wolff" has length 5, so the limit is max(1, 1) = 1 and "wolf" at
        /// distance 1 is suggested; anything farther gives "".
        /// </summary>
        public static string Suggest(string word, IEnumerable<string> names)
        {
            string best = null;
            int distance = int.MaxValue;
            foreach (var n in names)
            {
                int d = Distance(word.ToLowerInvariant(), n.ToLowerInvariant());
                if (d < distance) { distance = d; best = n; }
            }
            return best != null && distance <= Math.Max(1, word.Length / 3) ? " (did you mean " + best + "?)" : "";
        }

        /// <summary>
        /// A table of edit costs where insert, delete, change and a swap of two adjacent letters
        /// each cost 1, so "ab" to "ba" is 1, not 2.
        /// </summary>
        private static int Distance(string a, string b)
        {
            var d = new int[a.Length + 1, b.Length + 1];
            for (int i = 0; i <= a.Length; i++) d[i, 0] = i;
            for (int j = 0; j <= b.Length; j++) d[0, j] = j;
            for (int i = 1; i <= a.Length; i++)
                for (int j = 1; j <= b.Length; j++)
                {
                    d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1), d[i - 1, j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
                    if (i > 1 && j > 1 && a[i - 1] == b[j - 2] && a[i - 2] == b[j - 1]) d[i, j] = Math.Min(d[i, j], d[i - 2, j - 2] + 1);
                }
            return d[a.Length, b.Length];
        }

        public static bool IsId(string s)
        {
            // 1 to 32 characters, starting with a lowercase letter, then only lowercase letters,
            // digits and underscores.
            if (string.IsNullOrEmpty(s) || s.Length > 32 || s[0] < 'a' || s[0] > 'z') return false;
            foreach (var c in s) if (!(c >= 'a' && c <= 'z') && !(c >= '0' && c <= '9') && c != '_') return false;
            return true;
        }

        public static string Label(string id)
        {
            // "big_cat" becomes "Big cat"; when nothing is left after trimming, the id comes back
            // unchanged.
            var s = id.Replace('_', ' ').Trim();
            return s.Length == 0 ? id : char.ToUpperInvariant(s[0]) + s.Substring(1);
        }

        // "#rrggbb", or with named set one of thirteen colour words.
        public static readonly string[] ColourNames = { "red", "blue", "green", "yellow", "orange", "purple", "pink", "teal", "white", "black", "grey", "brown", "gold" };
        /// <summary>
        /// Matched to ColourNames by position, so both arrays must keep the same order and length.
        /// </summary>
        private static readonly int[] NamedColours = { 0xE63329, 0x296BEB, 0x3DBE4B, 0xF2C230, 0xF2862E, 0x9B59D9, 0xF06BB0, 0x2EBFB8, 0xFFFFFF, 0x1A1A1A, 0x8C8C8C, 0x8B5A2B, 0xFFC72E };

        public static bool Colour(string s, out int rgb)
        {
            rgb = 0;
            // The length check leaves exactly six hex digits after '#', so "#12ab34" gives
            // 0x12AB34.
            return s != null && s.Length == 7 && s[0] == '#' &&
                int.TryParse(s.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out rgb);
        }

        public static bool Colour(string s, out int rgb, bool named)
        {
            // Hex is tried first; a name must match exactly, lowercase, and rgb is 0 on failure.
            if (Colour(s, out rgb)) return true;
            int i = named && s != null ? Array.IndexOf(ColourNames, s) : -1;
            rgb = i >= 0 ? NamedColours[i] : 0;
            return i >= 0;
        }
    }
}
