/*
 * Turns each part of a save into a compact bit stream and back: the head, players, animals,
 * chests, atlas, dig changes, sites, regions and the pieces inside regions, each through a
 * Pack/Unpack pair built on BitWriter and BitReader. Every part opens with a format number. A
 * packer picks the lowest format that can still hold what its data uses. The matching unpacker
 * accepts only known numbers and switches optional fields on from the one it read, so each reader
 * must take fields in exactly the order its writer put them. Readers bound lists through Count,
 * clamp many numbers, stop looping once the reader has overrun and end with Done, turning bad
 * input into InvalidDataException. Read gathers one save's parts into a SaveImage by key, and
 * WorldImage does the same for one world's prefixed parts kept among a level image's leftovers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Vellevan.Core;

namespace Vellevan.Net
{
    public static class SaveCodec
    {
        /// <summary>
        /// Format numbers per part. Within a part a higher number adds fields to the ones before
        /// it: for the head, 2 adds zone movement, 3 labels, 4 far positions and 5 screens, and
        /// each later head format also carries what the earlier ones added.
        /// </summary>
        public const int HeadFormat = 1;
        public const int PlayersFormat = 1;
        public const int AnimalsFormat = 1;
        public const int RegionFormat = 1;
        public const int SiteFormat = 1;
        public const int HeadFormatZones = 2;
        public const int HeadFormatLabels = 3;
        /// <summary>
        /// Player formats stack the same way: 2 off-hand, 3 far positions, 4 packs, 5 own items, 6
        /// equipment.
        /// </summary>
        public const int PlayersFormatOffHand = 2;
        /// <summary>
        /// Animal formats stack too: 2 carried items, 3 far positions, 4 meters and memory.
        /// </summary>
        public const int AnimalsFormatHolds = 2;
        public const int HeadFormatFar = 4;
        public const int PlayersFormatFar = 3;
        public const int AnimalsFormatFar = 3;
        public const int HeadFormatScreens = 5;
        public const int PlayersFormatPacks = 4;
        public const int PlayersFormatOwn = 5;
        public const int ChestsFormatOwn = 2;
        public const int DigFormat = 1;
        public const int PlayersFormatWorn = 6;
        public const int AnimalsFormatMinds = 4;
        public const int SiteFormatMinds = 2;
        /// <summary>
        /// Upper bound that Count enforces on most list lengths in the head, players, atlas and
        /// chests: 65536.
        /// </summary>
        const int MostListed = 1 << 16;
        /// <summary>
        /// Most pieces one region may list, 16384, which is 16 × 16 columns of pieces times the 64
        /// allowed Y values.
        /// </summary>
        const int MostPiecesARegion = 1 << 14;

        public const int AtlasFormat = 1;

        /// <summary>
        /// Most regions one fog list may claim when read, 4194304.
        /// </summary>
        const int MostAtlasRegions = 1 << 22;
        public const int ChestsFormat = 1;

        /// <summary>
        /// Bound on a site's named value groups when read; also caps the starting capacity of a
        /// region list being read.
        /// </summary>
        const int MostDrawers = 4096;

        const int MostSiteKinds = 1 << 10;

        /// <summary>
        /// Writes the format, each changed block as kind, x, z and id, then each item entry with
        /// its stored pairs and a quantity. Negative x, z and quantity go out as 0 and a null id as
        /// an empty string, so they read back that way.
        /// </summary>
        public static byte[] PackDig(SaveDig d)
        {
            BitWriter w = new BitWriter(256);
            w.VarUInt(DigFormat);
            w.VarUInt((uint)d.Blocks.Count);
            foreach ((string kind, int x, int z, string id) in d.Blocks)
            {
                w.String(kind);
                w.VarUInt((uint)Math.Max(0, x));
                w.VarUInt((uint)Math.Max(0, z));
                w.String(id ?? "");
            }
            w.VarUInt((uint)d.Items.Count);
            foreach ((string kind, List<(string item, int count)> stored, int quantity) in d.Items)
            {
                w.String(kind);
                w.VarUInt((uint)stored.Count);
                foreach ((string item, int count) in stored)
                {
                    w.String(item);
                    w.Int(count);
                }
                w.VarUInt((uint)Math.Max(0, quantity));
            }
            return w.ToArray();
        }

        public static SaveDig UnpackDig(byte[] data)
        {
            // A null array is read as an empty one.
            BitReader r = new BitReader(data ?? Array.Empty<byte>(), 0, -1);
            if (r.VarUInt() != DigFormat || r.Overrun)
                throw Bad("the changes to digging are of a format this game does not know");
            SaveDig d = new SaveDig();
            // Reading bounds these lists at 65535 blocks, 250 item entries and 64 stored pairs
            // each, and Count throws past any of them; each loop also stops once the reader has
            // overrun, leaving Done to report it.
            int count = Count(r, 65535);
            for (int n = 0; n < count && !r.Overrun; n++)
                d.Blocks.Add((r.String(), (int)Math.Min(int.MaxValue, r.VarUInt()), (int)Math.Min(15u, r.VarUInt()), r.String()));
            count = Count(r, 250);
            for (int n = 0; n < count && !r.Overrun; n++)
            {
                string kind = r.String();
                List<(string, int)> stored = new List<(string, int)>();
                int inside = Count(r, 64);
                for (int i = 0; i < inside && !r.Overrun; i++)
                    stored.Add((r.String(), r.Int()));
                // The quantity comes after the stored list, as it was written, and is held to 15.
                d.Items.Add((kind, stored, (int)Math.Min(15u, r.VarUInt())));
            }
            // Done checks only Overrun; any bytes left after the last field are not looked at.
            Done(r, "changes to digging");
            return d;
        }
        /// <summary>
        /// Writes a slot-to-item map: slot and use count (held to 0..1000000), then each property
        /// as its key, a bit telling whether it is text, and either the text or the number. A
        /// number goes through ItemState.Wire into a long and then the same zigzag mapping ZigZag
        /// uses, so small negatives stay short.
        /// </summary>
        static void Own(BitWriter w, Dictionary<int, SavedItem> own)
        {
            w.VarUInt((uint)own.Count);
            foreach (KeyValuePair<int, SavedItem> part in own)
            {
                w.VarUInt((uint)Math.Max(0, part.Key)); w.VarUInt((uint)Math.Max(0, Math.Min(1000000, part.Value.Used)));
                w.VarUInt((uint)part.Value.Props.Count);
                foreach ((string key, double number, string text) in part.Value.Props)
                {
                    w.String(key); w.Bool(text != null);
                    if (text != null) w.String(text);
                    else { long sixths = ItemState.Wire(number); w.VarULong((ulong)((sixths << 1) ^ (sixths >> 63))); }
                }
            }
        }

        /// <summary>
        /// Reads what the writer above writes, bounded at 118 entries of at most 16 properties.
        /// Slots are held to 1024, and because entries are stored by index into the dictionary a
        /// slot listed twice keeps its last entry.
        /// </summary>
        static void Own(BitReader r, Dictionary<int, SavedItem> own)
        {
            int count = Count(r, 118);
            for (int n = 0; n < count && !r.Overrun; n++)
            {
                int slot = (int)Math.Min(1024u, r.VarUInt());
                SavedItem part = new SavedItem { Used = (int)Math.Min(1000000u, r.VarUInt()) };
                int listed = Count(r, 16);
                for (int i = 0; i < listed && !r.Overrun; i++)
                {
                    string key = r.String();
                    // A text property keeps 0 as its number; a numeric one keeps null as its text
                    // and gets its number back through ItemState.FromWire once the zigzag is
                    // undone.
                    if (r.Bool()) part.Props.Add((key, 0, r.String()));
                    else { ulong z = r.VarULong(); long sixths = (long)(z >> 1) ^ -(long)(z & 1); part.Props.Add((key, ItemState.FromWire(sixths), null)); }
                }
                own[slot] = part;
            }
        }

        /// <summary>
        /// A position needs the wide form only when it lies outside int's range, e.g. 3000000000.
        /// </summary>
        static bool Far(long v) { return v < int.MinValue || v > int.MaxValue; }
        /// <summary>
        /// Writer and reader must agree on far, which each part derives from its format number; a
        /// long outside int range cast to int would not come back the same, so packers switch far
        /// on whenever any value is Far.
        /// </summary>
        static void Place(BitWriter w, long v, bool far) { if (far) w.Place(v); else w.Int((int)v); }
        static long Place(BitReader r, bool far) { return far ? r.Place() : r.Int(); }
        /// <summary>
        /// ZigZag maps signed to unsigned so small magnitudes of either sign stay short as a
        /// VarULong: 0 → 0, -1 → 1, 1 → 2, -2 → 3; the reader undoes it with the shift and the sign
        /// mask.
        /// </summary>
        static void ZigZag(BitWriter w, long v) { w.VarULong((ulong)((v << 1) ^ (v >> 63))); }
        static long ZigZag(BitReader r) { ulong z = r.VarULong(); return (long)(z >> 1) ^ -(long)(z & 1); }

        /// <summary>A value held to a thousandth, written as the whole thousands, never a fraction.</summary>
        static void Thousandths(BitWriter w, double v) { ZigZag(w, (long)Math.Round(v = double.IsNaN(v) ? 0 : (double)Math.Max(-1e12, Math.Min(1e12, v)) * 1000)); }
        /// <summary>
        /// Read side of the thousandths form. The writer turns NaN into 0, clamps to ±1e12,
        /// multiplies by 1000 and rounds with Math.Round, ties to even: 2.5 becomes 2500, zigzagged
        /// to 5000, and reads back as 2.5. Anything finer than a thousandth is lost.
        /// </summary>
        static double Thousandths(BitReader r) { return ZigZag(r) / 1000.0; }

        /// <summary>
        /// Throws when the length read is above most or the read ran past the end, so a damaged
        /// count cannot drive a huge loop or allocation.
        /// </summary>
        static int Count(BitReader r, int most)
        {
            uint n = r.VarUInt();
            if (n > most || r.Overrun) throw Bad("a count past its limit");
            return (int)n;
        }

        /// <summary>
        /// Every decoding failure here uses this one exception type with a shared prefix, so a
        /// caller can catch InvalidDataException for any bad part.
        /// </summary>
        static InvalidDataException Bad(string what) { return new InvalidDataException("a save's part is wrong: " + what); }

        /// <summary>
        /// Since every loop stops as soon as Overrun is set, this is where a part that ends too
        /// soon is actually reported.
        /// </summary>
        static void Done(BitReader r, string part)
        {
            if (r.Overrun) throw Bad("the " + part + " part is cut short");
        }

        /// <summary>
        /// A remembered value is a 2-bit kind and then its payload: zigzagged thousandths for
        /// numbers, one bit for flags, the word otherwise; a player value carries its word and then
        /// its Who, each null written as empty.
        /// </summary>
        static void Value(BitWriter w, in MemoryValue v)
        {
            w.Write((uint)v.Kind, 2);
            if (v.Kind == MemoryKind.Number) ZigZag(w, v.Thousandths);
            else if (v.Kind == MemoryKind.Flag) w.Bool(v.Flag);
            else w.String(v.Word ?? "");
            if (v.Kind == MemoryKind.Player) w.String(v.Who ?? "");
        }

        /// <summary>
        /// Builds the value through the factory for its kind; OfPlayer receives the word and then
        /// the Who in the order they were written, since C# evaluates arguments left to right. A
        /// kind no branch matches throws.
        /// </summary>
        static MemoryValue Value(BitReader r)
        {
            MemoryKind kind = (MemoryKind)r.Read(2);
            if (kind == MemoryKind.Number) return new MemoryValue { Kind = kind, Thousandths = ZigZag(r) };
            if (kind == MemoryKind.Flag) return MemoryValue.Yes(r.Bool());
            if (kind == MemoryKind.Word) return MemoryValue.Named(r.String());
            if (kind == MemoryKind.Player) return MemoryValue.OfPlayer(r.String(), r.String());
            throw Bad("a remembered value of no kind");
        }

        /// <summary>
        /// A creature's meters as name and points, negatives written as 0, followed by its named
        /// memory values.
        /// </summary>
        static void Minds(BitWriter w, List<(string, int)> meters, List<(string, MemoryValue)> memory)
        {
            w.VarUInt((uint)meters.Count);
            foreach ((string name, int points) in meters)
            { w.String(name); w.VarUInt((uint)Math.Max(0, points)); }
            Values(w, memory);
        }

        /// <summary>
        /// At most 256 meters, each held to int.MaxValue.
        /// </summary>
        static void Minds(BitReader r, List<(string, int)> meters, List<(string, MemoryValue)> memory)
        {
            int count = Count(r, 256);
            for (int n = 0; n < count && !r.Overrun; n++)
                meters.Add((r.String(), (int)Math.Min(int.MaxValue, r.VarUInt())));
            Values(r, memory);
        }

        /// <summary>
        /// Named memory values, each a name and then Value; the reader accepts at most 256.
        /// </summary>
        static void Values(BitWriter w, List<(string, MemoryValue)> list)
        {
            w.VarUInt((uint)list.Count);
            foreach ((string name, MemoryValue value) in list)
            { w.String(name); MemoryValue v = value; Value(w, in v); }
        }

        static void Values(BitReader r, List<(string, MemoryValue)> into)
        {
            int count = Count(r, 256);
            for (int n = 0; n < count && !r.Overrun; n++)
                into.Add((r.String(), Value(r)));
        }

        /// <summary>
        /// Six zigzagged coordinates in X0, Y0, Z0, X1, Y1, Z1 order; the reader hands them to
        /// ZoneBox's constructor in the same order, relying on left-to-right argument evaluation.
        /// </summary>
        static void Box(BitWriter w, in ZoneBox b)
        { ZigZag(w, b.X0); ZigZag(w, b.Y0); ZigZag(w, b.Z0); ZigZag(w, b.X1); ZigZag(w, b.Y1); ZigZag(w, b.Z1); }

        static ZoneBox Box(BitReader r)
        { return new ZoneBox(ZigZag(r), ZigZag(r), ZigZag(r), ZigZag(r), ZigZag(r), ZigZag(r)); }

        /// <summary>The edges and the course of one zone, when there is anything different to say of it.</summary>
        static void ZoneMoved(BitWriter w, SavedZone z)
        {
            // Each optional piece is a presence bit and then its data; the nullable Shown takes
            // two bits, one for HasValue and one for the value.
            w.Bool(z.Moved);
            if (z.Moved) Box(w, in z.Box);
            w.Bool(z.Moving);
            if (z.Moving) { Box(w, in z.To); w.VarULong((ulong)Math.Max(0, z.MsLeft)); }
            w.Bool(z.Shown.HasValue);
            if (z.Shown.HasValue) w.Bool(z.Shown.Value);
        }

        /// <summary>
        /// MsLeft is held to 3600000 ms, one hour; when the first Shown bit is 0 the zone's Shown
        /// is left as SavedZone set it.
        /// </summary>
        static void ZoneMoved(BitReader r, SavedZone z)
        {
            z.Moved = r.Bool();
            if (z.Moved) z.Box = Box(r);
            z.Moving = r.Bool();
            if (z.Moving) { z.To = Box(r); z.MsLeft = (long)Math.Min(3600000ul, r.VarULong()); }
            if (r.Bool()) z.Shown = r.Bool();
        }

        /// <summary>
        /// The mood is a fixed run of floats, ints, strings and one byte with no count or tags, so
        /// ReadMood must take the same fields in the same order; a field added to one side only
        /// would shift everything after it.
        /// </summary>
        static void WriteMood(BitWriter w, Mood m)
        {
            w.Float(m.Time); w.Float(m.DayMinutes); w.Int(m.Sky); w.Int(m.Horizon); w.Float(m.Clouds);
            w.Float(m.Fog); w.Int(m.FogColour); w.Int(m.Tint); w.Float(m.Dark); w.Float(m.Rain); w.Float(m.Snow);
            w.String(m.Falling ?? ""); w.Float(m.FallingAmount); w.String(m.Floating ?? ""); w.Float(m.FloatingAmount);
            w.Float(m.Wind); w.Float(m.WindFrom); w.Float(m.Lightning);
            w.Byte((byte)m.CloudKind); w.Int(m.CloudSeed);
            w.Float(m.ClearSun); w.Float(m.Sunset); w.Float(m.SunHeight); w.Float(m.Moon); w.Float(m.Haze);
        }

        /// <summary>
        /// Fields are read in initializer order; the cloud kind byte is held to 3, so a stored 7
        /// reads as 3, and strings written as empty for null come back empty.
        /// </summary>
        static Mood ReadMood(BitReader r)
        {
            return new Mood
            {
                Time = r.Float(), DayMinutes = r.Float(), Sky = r.Int(), Horizon = r.Int(), Clouds = r.Float(),
                Fog = r.Float(), FogColour = r.Int(), Tint = r.Int(), Dark = r.Float(), Rain = r.Float(), Snow = r.Float(),
                Falling = r.String(), FallingAmount = r.Float(), Floating = r.String(), FloatingAmount = r.Float(),
                Wind = r.Float(), WindFrom = r.Float(), Lightning = r.Float(),
                CloudKind = (CloudKind)Math.Min(3, (int)r.Byte()), CloudSeed = r.Int(),
                ClearSun = r.Float(), Sunset = r.Float(), SunHeight = r.Float(), Moon = r.Float(), Haze = r.Float(),
            };
        }

        // ---------- the head of a save ----------

        public static byte[] PackHead(SaveHead h)
        {
            // Each flag implies the next, so the format is the lowest that fits: screens need 5,
            // far positions 4, labels 3, moved or moving zones or a set Shown 2, otherwise 1. A
            // head with one label and nothing else is format 3, and its zones still carry their
            // movement bits because labels switches zones on.
            BitWriter w = new BitWriter(1 << 10);
            bool screens = h.Screens.Count > 0;
            bool far = screens || h.Things.Exists(x => Far(x.X) || Far(x.Y) || Far(x.Z));
            bool labels = far || h.Labels.Count > 0;
            bool zones = labels || h.Zones.Exists(z => z.Moved || z.Moving || z.Shown.HasValue);
            w.VarUInt((uint)(screens ? HeadFormatScreens : far ? HeadFormatFar : labels ? HeadFormatLabels : zones ? HeadFormatZones : HeadFormat));
            // Negative content levels and times are written as 0.
            w.String(h.Level); w.VarUInt((uint)Math.Max(0, h.ContentLevel));
            w.VarULong((ulong)Math.Max(0, h.MadeAt)); w.VarULong((ulong)Math.Max(0, h.SavedAt));
            w.VarULong((ulong)Math.Max(0, h.PlayedSeconds)); w.VarULong((ulong)Math.Max(0, h.Seq));
            // A missing mood is written as a default one, so UnpackHead always gives a Mood.
            WriteMood(w, h.Mood ?? new Mood());
            Values(w, h.Memory);
            w.VarUInt((uint)h.Signals.Count);
            // Signal timers are zigzagged because they may be negative; the reader casts them back
            // to int.
            foreach ((string name, int left) in h.Signals) { w.String(name); ZigZag(w, left); }
            w.VarUInt((uint)h.Zones.Count);
            foreach (SavedZone z in h.Zones)
            {
                // Effects take 8 bits; hurt and heal keep three decimals.
                w.String(z.Name); w.Write((uint)z.Effects, 8); w.String(z.Team);
                Thousandths(w, z.Hurt); Thousandths(w, z.Heal);
                // Zone movement is written only from format 2 up, matching UnpackHead.
                if (zones) ZoneMoved(w, z);
            }
            w.VarUInt((uint)h.Things.Count);
            foreach (SavedThing t in h.Things)
            {
                w.String(t.Kind); w.String(t.Item); w.VarUInt((uint)Math.Max(0, t.Count));
                // Every thing uses the wide form once any one thing lies outside int range.
                Place(w, t.X, far); Place(w, t.Y, far); Place(w, t.Z, far);
                w.String(t.From); ZigZag(w, t.TakeableIn); ZigZag(w, t.GoesIn);
            }
            w.VarUInt((uint)h.Generators.Count);
            foreach (SavedGenerator g in h.Generators)
            { w.String(g.Name); w.Bool(g.Running); w.VarUInt((uint)Math.Max(0, g.EveryMs)); w.VarUInt((uint)Math.Max(0, g.Holds)); ZigZag(w, g.NextIn); }
            w.VarUInt((uint)h.Coming.Count);
            // Cells of things coming are plain ints whatever far is.
            foreach (SavedComing c in h.Coming)
            { w.Int(c.Cell.X); w.Int(c.Cell.Y); w.Int(c.Cell.Z); w.String(c.Kind); w.VarUInt((uint)Math.Max(0, c.State)); w.VarUInt((uint)Math.Max(0, c.TicksLeft)); }
            w.VarUInt((uint)h.HerdsDone.Count);
            // Herd keys are cast to ulong, so a negative key takes the full VarULong length and
            // comes back unchanged through UnpackHead's cast.
            foreach (long key in h.HerdsDone) w.VarULong((ulong)key);
            // Labels and then screens come last, after every field formats 1 and 2 share.
            if (labels) WriteLabels(w, h.Labels);
            if (screens)
            {
                w.VarUInt((uint)h.Screens.Count);
                foreach (SavedScreen s in h.Screens)
                { w.String(s.Name); w.String(s.Video ?? ""); w.Bool(s.Once); }
            }
            return w.ToArray();
        }

        /// <summary>
        /// What each thing says about its spots, one line of per-spot things and then what
        /// is kept about each spot, whatever it is: a whole number, a word with the rest of
        /// it, or a length to be measured before it is replaced.
        /// </summary>
        static void WriteLabels(BitWriter w, List<SavedLabel> labels)
        {
            // At most 8 values per label are written and the count written agrees, so a label with
            // 10 values reads back with its first 8.
            w.VarUInt((uint)labels.Count);
            foreach (SavedLabel l in labels)
            {
                w.String(l.Name); w.String(l.Text); w.Bool(l.Shown);
                w.VarUInt((uint)Math.Min(8, l.Values.Count));
                for (int i = 0; i < l.Values.Count && i < 8; i++)
                {
                    (TextValueKind kind, string word, long whole) = l.Values[i];
                    // A 2-bit kind, then a zigzagged whole for numbers, nothing for a player value
                    // and the word for every other kind.
                    w.Write((uint)kind, 2);
                    if (kind == TextValueKind.Number) ZigZag(w, whole);
                    else if (kind != TextValueKind.Player) w.String(word ?? "");
                }
            }
        }

        /// <summary>
        /// At most MostListed labels and 8 values each; a player value comes back with an empty
        /// word and 0, and a number with an empty word.
        /// </summary>
        static void ReadLabels(BitReader r, List<SavedLabel> into)
        {
            for (int n = Count(r, MostListed); n-- > 0 && !r.Overrun;)
            {
                SavedLabel l = new SavedLabel { Name = r.String(), Text = r.String(), Shown = r.Bool() };
                for (int m = Count(r, 8); m-- > 0 && !r.Overrun;)
                {
                    TextValueKind kind = (TextValueKind)r.Read(2);
                    if (kind == TextValueKind.Number) l.Values.Add((kind, "", ZigZag(r)));
                    else if (kind == TextValueKind.Player) l.Values.Add((kind, "", 0));
                    else l.Values.Add((kind, r.String(), 0));
                }
                into.Add(l);
            }
        }

        public static SaveHead UnpackHead(byte[] data)
        {
            BitReader r = new BitReader(data ?? Array.Empty<byte>(), 0, -1);
            uint format = r.VarUInt();
            // Formats 1 to 5 are accepted: far positions come with 4 and 5, zone movement with 2
            // to 5, labels with 3 to 5 and screens only with 5, the same stacking PackHead chose
            // by.
            if (format != HeadFormat && format != HeadFormatZones && format != HeadFormatLabels && format != HeadFormatFar && format != HeadFormatScreens || r.Overrun)
                throw Bad("the head is of a format this game does not know");
            bool far = format == HeadFormatFar || format == HeadFormatScreens;
            SaveHead h = new SaveHead
            {
                Level = r.String(), ContentLevel = (int)r.VarUInt(),
                MadeAt = (long)r.VarULong(), SavedAt = (long)r.VarULong(), PlayedSeconds = (long)r.VarULong(), Seq = (long)r.VarULong(),
            };
            h.Mood = ReadMood(r);
            Values(r, h.Memory);
            int count = Count(r, MostListed);
            for (int n = 0; n < count && !r.Overrun; n++) h.Signals.Add((r.String(), (int)ZigZag(r)));
            count = Count(r, MostListed);
            for (int n = 0; n < count && !r.Overrun; n++)
            {
                SavedZone z = new SavedZone
                {
                    Name = r.String(), Effects = (ZoneEffect)r.Read(8), Team = r.String(),
                    Hurt = Thousandths(r), Heal = Thousandths(r),
                };
                if (format == HeadFormatZones || format == HeadFormatLabels || far) ZoneMoved(r, z);
                h.Zones.Add(z);
            }
            count = Count(r, MostListed);
            for (int n = 0; n < count && !r.Overrun; n++)
                h.Things.Add(new SavedThing
                {
                    Kind = r.String(), Item = r.String(), Count = (int)Math.Min(1000000u, r.VarUInt()),
                    X = Place(r, far), Y = Place(r, far), Z = Place(r, far), From = r.String(),
                    TakeableIn = (int)ZigZag(r), GoesIn = (int)ZigZag(r),
                });
            count = Count(r, MostListed);
            for (int n = 0; n < count && !r.Overrun; n++)
                h.Generators.Add(new SavedGenerator { Name = r.String(), Running = r.Bool(), EveryMs = (int)Math.Min(int.MaxValue, r.VarUInt()), Holds = (int)Math.Min(int.MaxValue, r.VarUInt()), NextIn = (int)ZigZag(r) });
            count = Count(r, MostListed);
            for (int n = 0; n < count && !r.Overrun; n++)
                h.Coming.Add(new SavedComing { Cell = new Cell(r.Int(), r.Int(), r.Int()), Kind = r.String(), State = (int)Math.Min(255u, r.VarUInt()), TicksLeft = (int)Math.Min(int.MaxValue, r.VarUInt()) });
            // Herd keys may number up to 1 << 20, more than MostListed.
            count = Count(r, 1 << 20);
            for (int n = 0; n < count && !r.Overrun; n++) h.HerdsDone.Add((long)r.VarULong());
            if (format == HeadFormatLabels || far) ReadLabels(r, h.Labels);
            if (format == HeadFormatScreens)
            {
                count = Count(r, MostListed);
                for (int n = 0; n < count && !r.Overrun; n++) h.Screens.Add(new SavedScreen { Name = r.String(), Video = r.String(), Once = r.Bool() });
            }
            Done(r, "head");
            return h;
        }

        // ---------- the players ----------

        public static byte[] PackPlayers(List<SavePlayer> players)
        {
            // Same stacking as the head: equipment implies own items, which imply packs, which
            // imply far positions, which imply the off-hand field, so the newest feature any
            // player uses picks formats 6 down to 1. One off-hand item among all players makes
            // every player carry an off-hand string.
            BitWriter w = new BitWriter(1 << 9);
            bool worn = players.Exists(p => p.Equipped.Count > 0);
            bool own = worn || players.Exists(p => p.Own.Count > 0 || p.Packs.Exists(b => b.Own.Count > 0));
            bool packs = own || players.Exists(p => p.Packs.Count > 0);
            bool far = packs || players.Exists(p => Far(p.X) || Far(p.Y) || Far(p.Z));
            bool offhand = far || players.Exists(p => !string.IsNullOrEmpty(p.OffHand));
            w.VarUInt((uint)(worn ? PlayersFormatWorn : own ? PlayersFormatOwn : packs ? PlayersFormatPacks : far ? PlayersFormatFar : offhand ? PlayersFormatOffHand : PlayersFormat));
            w.VarUInt((uint)players.Count);
            foreach (SavePlayer p in players)
            {
                w.String(p.Key); Place(w, p.X, far); Place(w, p.Y, far); Place(w, p.Z, far);
                // Yaw takes 16 unsigned bits and pitch 16 signed bits.
                w.Write(p.Yaw, 16); w.Signed(p.Pitch, 16);
                Thousandths(w, p.Health); Thousandths(w, p.MostHealth);
                w.String(p.Team);
                w.VarUInt((uint)p.Slots.Count);
                foreach ((string item, int count) in p.Slots)
                { w.String(item); w.VarUInt((uint)Math.Max(0, count)); }
                w.VarUInt((uint)Math.Max(0, p.Held));
                w.String(p.Worn);
                w.VarUInt((uint)p.Counters.Count);
                foreach ((string name, int amount) in p.Counters)
                { w.String(name); w.VarUInt((uint)Math.Max(0, amount)); }
                Values(w, p.Memory);
                w.VarUInt((uint)p.Recipes.Count);
                foreach ((string name, bool made) in p.Recipes) { w.String(name); w.Bool(made); }
                w.String(p.Making);
                // Making must not be null, since its Length decides whether the crafting details
                // follow; the reader makes the same test on the string it read.
                if (p.Making.Length > 0)
                {
                    w.VarUInt((uint)Math.Max(0, p.MakingLeft)); w.VarUInt((uint)Math.Max(0, p.MakingTicks));
                    w.VarUInt((uint)p.MakingTook.Count);
                    foreach ((string item, int count) in p.MakingTook)
                    { w.String(item); w.VarUInt((uint)Math.Max(0, count)); }
                    w.VarUInt((uint)p.MakingPaid.Count);
                    foreach ((string item, int count) in p.MakingPaid)
                    { w.String(item); w.VarUInt((uint)Math.Max(0, count)); }
                }
                // Written for every player once any player uses it, null as empty.
                if (offhand) w.String(p.OffHand ?? "");
                if (packs)
                {
                    w.VarUInt((uint)p.Packs.Count);
                    // Each pack's own items follow that pack directly and the player's own items
                    // come after all packs; the reader expects this interleaving.
                    foreach (SavedBlock b in p.Packs) { Block(w, b); if (own) Own(w, b.Own); }
                    if (own) Own(w, p.Own);
                    // Equipment is nested under packs here while UnpackPlayers reads it after the
                    // packs block; the two agree because worn always implies packs.
                    if (worn)
                    {
                        w.VarUInt((uint)p.Equipped.Count);
                        foreach ((string kind, int index, string item) in p.Equipped)
                        { w.String(kind); w.VarUInt((uint)Math.Max(0, index)); w.String(item); }
                        Own(w, p.EquippedOwn);
                    }
                }
            }
            return w.ToArray();
        }

        /// <summary>
        /// A held block as carried in a player's packs: kind, slots as index, item and count, the
        /// making state and burn timers, then its memory. Chests use their own layout with shared
        /// name tables and a cell instead.
        /// </summary>
        static void Block(BitWriter w, SavedBlock b)
        {
            w.String(b.Kind);
            w.VarUInt((uint)b.Slots.Count);
            foreach ((int index, string item, int count) in b.Slots)
            { w.VarUInt((uint)Math.Max(0, index)); w.String(item); w.VarUInt((uint)Math.Max(0, count)); }
            w.String(b.Making ?? ""); w.VarUInt((uint)Math.Max(0, b.MadeMs));
            w.VarUInt((uint)Math.Max(0, b.BurnLeftMs)); w.VarUInt((uint)Math.Max(0, b.BurnTotalMs));
            Values(w, b.Memory);
        }

        /// <summary>
        /// Slots are bounded at 54 entries, with index held to 54 and count to 999.
        /// </summary>
        static SavedBlock Block(BitReader r)
        {
            SavedBlock b = new SavedBlock { Kind = r.String() };
            int count = Count(r, 54);
            for (int n = 0; n < count && !r.Overrun; n++)
                b.Slots.Add(((int)Math.Min(54u, r.VarUInt()), r.String(), (int)Math.Min(999u, r.VarUInt())));
            b.Making = r.String();
            b.MadeMs = (int)Math.Min(int.MaxValue, r.VarUInt());
            b.BurnLeftMs = (int)Math.Min(int.MaxValue, r.VarUInt());
            b.BurnTotalMs = (int)Math.Min(int.MaxValue, r.VarUInt());
            Values(r, b.Memory);
            return b;
        }

        public static List<SavePlayer> UnpackPlayers(byte[] data)
        {
            BitReader r = new BitReader(data ?? Array.Empty<byte>(), 0, -1);
            uint format = r.VarUInt();
            // Formats 1 to 6 are accepted, and the flags below rebuild PackPlayers' stacking from
            // the one number: format 5 gives own, packs and far but not worn.
            if (format != PlayersFormat && format != PlayersFormatOffHand && format != PlayersFormatFar && format != PlayersFormatPacks && format != PlayersFormatOwn && format != PlayersFormatWorn || r.Overrun)
                throw Bad("the players are of a format this game does not know");
            bool worn = format == PlayersFormatWorn;
            bool own = format == PlayersFormatOwn || worn;
            bool packs = format == PlayersFormatPacks || own;
            bool far = format == PlayersFormatFar || packs;
            List<SavePlayer> list = new List<SavePlayer>();
            for (int count = Count(r, 4096); count-- > 0 && !r.Overrun;)
            {
                // Yaw is read as 16 raw bits and pitch sign-extended from 16 bits.
                SavePlayer p = new SavePlayer { Key = r.String(), X = Place(r, far), Y = Place(r, far), Z = Place(r, far), Yaw = (ushort)r.Read(16), Pitch = (short)r.Signed(16) };
                p.Health = Thousandths(r); p.MostHealth = Thousandths(r); p.Team = r.String();
                // Bounds: 64 slots with counts held to 9999, the held slot to 64, 256 counters,
                // 4096 recipes.
                for (int listed = Count(r, 64); listed-- > 0 && !r.Overrun;) p.Slots.Add((r.String(), (int)Math.Min(9999u, r.VarUInt())));
                p.Held = (int)Math.Min(64u, r.VarUInt());
                p.Worn = r.String();
                for (int listed = Count(r, 256); listed-- > 0 && !r.Overrun;) p.Counters.Add((r.String(), (int)Math.Min(int.MaxValue, r.VarUInt())));
                Values(r, p.Memory);
                for (int listed = Count(r, 4096); listed-- > 0 && !r.Overrun;) p.Recipes.Add((r.String(), r.Bool()));
                p.Making = r.String();
                if (p.Making.Length > 0)
                {
                    // Crafting details exist only when Making is not empty; steps left are held to
                    // 1000.
                    p.MakingLeft = (int)Math.Min(1000u, r.VarUInt()); p.MakingTicks = (int)Math.Min(int.MaxValue, r.VarUInt());
                    for (int listed = Count(r, 64); listed-- > 0 && !r.Overrun;) p.MakingTook.Add((r.String(), (int)Math.Min(9999u, r.VarUInt())));
                    for (int listed = Count(r, 64); listed-- > 0 && !r.Overrun;) p.MakingPaid.Add((r.String(), (int)Math.Min(int.MaxValue, r.VarUInt())));
                }
                // Off-hand is present in format 2 and in every format from 3 up.
                if (format == PlayersFormatOffHand || far) p.OffHand = r.String();
                if (packs)
                {
                    for (int listed = Count(r, MostListed); listed-- > 0 && !r.Overrun;)
                    { SavedBlock b = Block(r); if (own) Own(r, b.Own); p.Packs.Add(b); }
                    if (own) Own(r, p.Own);
                }
                if (worn)
                {
                    for (int listed = Count(r, 32); listed-- > 0 && !r.Overrun;)
                        p.Equipped.Add((r.String(), (int)Math.Min(32u, r.VarUInt()), r.String()));
                    Own(r, p.EquippedOwn);
                }
                list.Add(p);
            }
            Done(r, "players");
            return list;
        }

        /// <summary>
        /// A fog list: each region as the X and Z from Atlas.RegionX and RegionZ (negatives as 0)
        /// and exactly four mask words; a null or short mask is padded with zeros and words past
        /// the fourth are dropped.
        /// </summary>
        static void Regions(BitWriter w, List<(long key, ulong[] fogged)> regions)
        {
            w.VarUInt((uint)regions.Count);
            foreach ((long key, ulong[] mask) in regions)
            {
                w.VarUInt((uint)Math.Max(0, Atlas.RegionX(key))); w.VarUInt((uint)Math.Max(0, Atlas.RegionZ(key)));
                for (int less = 0; less < 4; less++) w.VarULong((ulong)(mask != null && less < mask.Length ? (long)mask[less] : 0));
            }
        }

        /// <summary>
        /// Each region gets a fresh four-word mask; coordinates are held to 65536 before
        /// Atlas.RegionKey rebuilds the key.
        /// </summary>
        static List<(long key, ulong[] fogged)> Regions(BitReader r)
        {
            int count = Count(r, MostAtlasRegions);
            // The claimed count may reach 1 << 22, so the starting capacity is held to 4096 and
            // the list grows only as entries actually arrive.
            List<(long, ulong[])> list = new List<(long, ulong[])>(Math.Min(count, MostDrawers));
            for (int n = 0; n < count && !r.Overrun; n++)
            {
                long key = Atlas.RegionKey((int)Math.Min(65536u, r.VarUInt()), (int)Math.Min(65536u, r.VarUInt()));
                ulong[] mask = new ulong[4];
                for (int less = 0; less < 4; less++) mask[less] = r.VarULong();
                list.Add((key, mask));
            }
            return list;
        }

        /// <summary>
        /// Icon and colour take 3 bits each, 0 to 7; the marker's Text and Owner are not written.
        /// </summary>
        static void Marker(BitWriter w, in AtlasMarker m)
        { w.VarUInt((uint)Math.Max(0, m.Id)); w.Write(m.Icon, 3); w.Write(m.Colour, 3); w.VarUInt((uint)Math.Max(0, m.X)); w.VarUInt((uint)Math.Max(0, m.Z)); }
        /// <summary>
        /// Text and Owner are set to -1 and 255 because they are not stored; X and Z are held to 1
        /// &lt;&lt; 20.
        /// </summary>
        static AtlasMarker Marker(BitReader r)
        { return new AtlasMarker { Id = (int)Math.Min(int.MaxValue, r.VarUInt()), Icon = (byte)r.Read(3), Colour = (byte)r.Read(3), X = (int)Math.Min(1u << 20, r.VarUInt()), Z = (int)Math.Min(1u << 20, r.VarUInt()), Text = -1, Owner = 255 }; }

        /// <summary>
        /// Per-world fog lists, the shared ForAll list, player markers by world and place, game
        /// markers by world, scene and object, then the next marker id, never below 1.
        /// </summary>
        public static byte[] PackAtlas(SaveAtlas a)
        {
            BitWriter w = new BitWriter(512);
            w.VarUInt(AtlasFormat);
            w.VarUInt((uint)a.Fogs.Count);
            foreach ((string world, List<(long, ulong[])> regions) in a.Fogs)
            { w.String(world); Regions(w, regions); }
            Regions(w, a.ForAll);
            w.VarUInt((uint)a.Markers.Count);
            foreach ((string world, string place, AtlasMarker m) in a.Markers)
            { w.String(world); w.String(place); Marker(w, in m); }
            w.VarUInt((uint)a.GameMarkers.Count);
            foreach ((string world, string scene, string object_, AtlasMarker m) in a.GameMarkers)
            { w.String(world); w.String(scene); w.String(object_); Marker(w, in m); }
            w.VarUInt((uint)Math.Max(1, a.NextMarker));
            return w.ToArray();
        }

        /// <summary>
        /// Reads in writer order; a stored NextMarker of 0 becomes 1.
        /// </summary>
        public static SaveAtlas UnpackAtlas(byte[] data)
        {
            BitReader r = new BitReader(data ?? Array.Empty<byte>(), 0, -1);
            if (r.VarUInt() != AtlasFormat || r.Overrun) throw Bad("the atlas is of a format this game does not know");
            SaveAtlas a = new SaveAtlas();
            for (int count = Count(r, MostListed); count-- > 0 && !r.Overrun;)
            { string world = r.String(); a.Fogs.Add((world, Regions(r))); }
            a.ForAll.AddRange(Regions(r));
            for (int count = Count(r, MostListed); count-- > 0 && !r.Overrun;)
            { string world = r.String(); string place = r.String(); a.Markers.Add((world, place, Marker(r))); }
            for (int count = Count(r, MostListed); count-- > 0 && !r.Overrun;)
            { string world = r.String(); string scene = r.String(); string object_ = r.String(); a.GameMarkers.Add((world, scene, object_, Marker(r))); }
            a.NextMarker = (int)Math.Min(int.MaxValue, Math.Max(1u, r.VarUInt()));
            Done(r, "atlas");
            return a;
        }

        // ---------- the chests ----------

        /// <summary>What is in the blocks that hold things, those that hold things kept apart</summary>
        public static byte[] PackChests(List<SavedBlock> blocks)
        {
            // The strings this is made of are worth carrying once each, only the places.
            List<string> kinds = new List<string>(), items = new List<string>();
            // Kind and item names are tabled in first-seen order and blocks and slots then store
            // indexes into them. UnpackChests reads at most 65535 kinds and 250 items, so the
            // tables built here have to stay within those counts.
            foreach (SavedBlock b in blocks)
            {
                if (!kinds.Contains(b.Kind)) kinds.Add(b.Kind);
                foreach ((int, string item, int) slot in b.Slots)
                    if (!items.Contains(slot.item)) items.Add(slot.item);
            }
            BitWriter w = new BitWriter(256 + blocks.Count * 24);
            // Format 2 adds an own-items map after every block as soon as any block has one.
            bool own = blocks.Exists(b => b.Own.Count > 0);
            w.VarUInt((uint)(own ? ChestsFormatOwn : ChestsFormat));
            w.VarUInt((uint)kinds.Count);
            foreach (string kind in kinds) w.String(kind);
            w.VarUInt((uint)items.Count);
            foreach (string item in items) w.String(item);
            w.VarUInt((uint)blocks.Count);
            foreach (SavedBlock b in blocks)
            {
                // Chest cells are plain ints, never the far form.
                w.Int(b.Cell.X); w.Int(b.Cell.Y); w.Int(b.Cell.Z);
                // IndexOf always finds the kind, since the table was built from these same blocks.
                w.VarUInt((uint)kinds.IndexOf(b.Kind));
                w.VarUInt((uint)b.Slots.Count);
                foreach ((int index, string item, int count) in b.Slots)
                { w.VarUInt((uint)Math.Max(0, index)); w.VarUInt((uint)items.IndexOf(item)); w.VarUInt((uint)Math.Max(0, count)); }
                w.String(b.Making ?? ""); w.VarUInt((uint)Math.Max(0, b.MadeMs));
                w.VarUInt((uint)Math.Max(0, b.BurnLeftMs)); w.VarUInt((uint)Math.Max(0, b.BurnTotalMs));
                Values(w, b.Memory);
                if (own) Own(w, b.Own);
            }
            return w.ToArray();
        }

        public static List<SavedBlock> UnpackChests(byte[] data)
        {
            BitReader r = new BitReader(data ?? Array.Empty<byte>(), 0, -1);
            uint f = r.VarUInt();
            if (f != ChestsFormat && f != ChestsFormatOwn || r.Overrun) throw Bad("the blocks that hold things are of a format this game does not know");
            bool own = f == ChestsFormatOwn;
            int count = Count(r, 65535);
            List<string> kinds = new List<string>(), items = new List<string>();
            for (int n = 0; n < count && !r.Overrun; n++) kinds.Add(r.String());
            count = Count(r, 250);
            for (int n = 0; n < count && !r.Overrun; n++) items.Add(r.String());
            List<SavedBlock> list = new List<SavedBlock>();
            // At most MostListed blocks; each kind and item index is checked against its table and
            // throws when it points past the end.
            for (count = Count(r, MostListed); count-- > 0 && !r.Overrun;)
            {
                SavedBlock b = new SavedBlock { Cell = new Cell(r.Int(), r.Int(), r.Int()) };
                int of = (int)r.VarUInt();
                if (of >= kinds.Count) throw Bad("a block of a kind not listed");
                b.Kind = kinds[of];
                // At most 54 slots, index held to 54 and count to 999, as in Block.
                for (int listed = Count(r, 54); listed-- > 0 && !r.Overrun;)
                {
                    int index = (int)Math.Min(54u, r.VarUInt()), item = (int)r.VarUInt();
                    if (item >= items.Count) throw Bad("a slot of an item not listed");
                    b.Slots.Add((index, items[item], (int)Math.Min(999u, r.VarUInt())));
                }
                b.Making = r.String();
                b.MadeMs = (int)Math.Min(int.MaxValue, r.VarUInt()); b.BurnLeftMs = (int)Math.Min(int.MaxValue, r.VarUInt()); b.BurnTotalMs = (int)Math.Min(int.MaxValue, r.VarUInt());
                Values(r, b.Memory);
                if (own) Own(r, b.Own);
                list.Add(b);
            }
            Done(r, "blocks that hold things");
            return list;
        }

        // ---------- the creatures ----------

        public static byte[] PackAnimals(List<SaveAnimal> animals)
        {
            // Kinds are tabled in first-seen order and each animal writes only its index. Meters
            // or memory on any animal means format 4, which implies far positions (3), which imply
            // the carry fields (2).
            List<string> kinds = new List<string>();
            foreach (SaveAnimal a in animals) if (!kinds.Contains(a.Kind)) kinds.Add(a.Kind);
            BitWriter w = new BitWriter(256 + animals.Count * 32);
            bool minds = animals.Exists(a => a.Meters.Count > 0 || a.Memory.Count > 0);
            bool far = minds || animals.Exists(a => Far(a.X) || Far(a.Y) || Far(a.Z) || Far(a.HomeX) || Far(a.HomeZ));
            bool holds = far || animals.Exists(a => a.Right != null || a.Left != null);
            w.VarUInt((uint)(minds ? AnimalsFormatMinds : far ? AnimalsFormatFar : holds ? AnimalsFormatHolds : AnimalsFormat));
            w.VarUInt((uint)kinds.Count);
            foreach (string kind in kinds) w.String(kind);
            w.VarUInt((uint)animals.Count);
            foreach (SaveAnimal a in animals)
            {
                w.VarUInt((uint)kinds.IndexOf(a.Kind));
                Place(w, a.X, far); Place(w, a.Y, far); Place(w, a.Z, far);
                // Yaw takes 12 bits here, not the 16 players use.
                w.Write(a.Yaw, 12);
                Thousandths(w, a.Health);
                w.UInt(a.Tint);
                w.Bool(a.Asleep);
                w.VarUInt((uint)Math.Max(0, a.SleepLeft));
                w.Bool(a.Flying);
                Place(w, a.HomeX, far); Place(w, a.HomeZ, far); w.Int(a.HomeRadius);
                w.Int(a.Height); w.Int(a.Walk); w.Int(a.Run);
                // The carry bit and names go out only from format 2, and meters and memory only in
                // format 4, nested here because minds implies holds.
                if (holds)
                {
                    bool carrying = a.Right != null || a.Left != null;
                    w.Bool(carrying);
                    // Both hands are written when either holds something, null as empty, so an
                    // animal with only a right item reads back with Left as an empty string rather
                    // than null; with neither, both stay null.
                    if (carrying) { w.String(a.Right ?? ""); w.String(a.Left ?? ""); }
                    if (minds) Minds(w, a.Meters, a.Memory);
                }
            }
            return w.ToArray();
        }

        public static List<SaveAnimal> UnpackAnimals(byte[] data)
        {
            BitReader r = new BitReader(data ?? Array.Empty<byte>(), 0, -1);
            uint format = r.VarUInt();
            if (format != AnimalsFormat && format != AnimalsFormatHolds && format != AnimalsFormatFar && format != AnimalsFormatMinds || r.Overrun)
                throw Bad("the animals are of a format this game does not know");
            // far covers formats 3 and 4; the carry fields are read for format 2 and for far, and
            // minds only for 4.
            bool minds = format == AnimalsFormatMinds, far = format == AnimalsFormatFar || minds;
            // At most 1024 kinds and 16384 animals are read, and an index past the kind table
            // throws.
            int count = Count(r, 1 << 10);
            List<string> kinds = new List<string>();
            for (int n = 0; n < count && !r.Overrun; n++) kinds.Add(r.String());
            List<SaveAnimal> list = new List<SaveAnimal>();
            for (count = Count(r, 1 << 14); count-- > 0 && !r.Overrun;)
            {
                int index = (int)r.VarUInt();
                if (index >= kinds.Count) throw Bad("an animal of a kind not listed");
                SaveAnimal a = new SaveAnimal
                {
                    Kind = kinds[index], X = Place(r, far), Y = Place(r, far), Z = Place(r, far),
                    Yaw = (ushort)r.Read(12), Health = Thousandths(r), Tint = r.UInt(), Asleep = r.Bool(),
                    SleepLeft = (int)Math.Min(int.MaxValue, r.VarUInt()), Flying = r.Bool(),
                    HomeX = Place(r, far), HomeZ = Place(r, far), HomeRadius = r.Int(),
                    Height = r.Int(), Walk = r.Int(), Run = r.Int(),
                };
                if ((format == AnimalsFormatHolds || far) && r.Bool()) { a.Right = r.String(); a.Left = r.String(); }
                if (minds) Minds(r, a.Meters, a.Memory);
                list.Add(a);
            }
            Done(r, "animals");
            return list;
        }

        // ---------- the places nobody is playing ----------

        public static byte[] PackSite(SaveSite s)
        {
            // Kinds are tabled as for animals; format 2 is used once any packed animal has meters
            // or memory, and then every animal carries its minds block.
            List<string> kinds = new List<string>();
            foreach (PackedAnimal a in s.Animals) if (!kinds.Contains(a.Kind)) kinds.Add(a.Kind);
            BitWriter w = new BitWriter(256 + s.Animals.Count * 32);
            bool minds = s.Animals.Exists(a => a.Meters.Count > 0 || a.Memory.Count > 0);
            w.VarUInt((uint)(minds ? SiteFormatMinds : SiteFormat));
            // Copy goes first so UnpackSite can check it against the name the part was stored
            // under.
            w.String(s.Copy); w.String(s.Site);
            // Slept keeps three decimals and is never negative, on write and again on read.
            Thousandths(w, Math.Max(0, s.Slept));
            Values(w, s.Memory);
            w.VarUInt((uint)s.Drawers.Count);
            foreach ((string name, List<(string, MemoryValue)> whats) in s.Drawers)
            { w.String(name); Values(w, whats); }
            w.VarUInt((uint)kinds.Count);
            foreach (string kind in kinds) w.String(kind);
            w.VarUInt((uint)s.Animals.Count);
            foreach (PackedAnimal a in s.Animals)
            {
                w.VarUInt((uint)kinds.IndexOf(a.Kind));
                w.String(a.Name ?? "");
                // Site animal positions are plain ints, never the far form.
                w.Int(a.X); w.Int(a.Y); w.Int(a.Z);
                w.Write(a.Yaw, 12);
                Thousandths(w, a.Health); w.UInt(a.Tint); w.Bool(a.Asleep);
                if (minds) Minds(w, a.Meters, a.Memory);
            }
            return w.ToArray();
        }

        public static SaveSite UnpackSite(byte[] data, string copy)
        {
            BitReader r = new BitReader(data ?? Array.Empty<byte>(), 0, -1);
            uint format = r.VarUInt();
            if (format != SiteFormat && format != SiteFormatMinds || r.Overrun)
                throw Bad("a copy of a site is of a format this game does not know");
            bool minds = format == SiteFormatMinds;
            SaveSite s = new SaveSite { Copy = r.String(), Site = r.String() };
            // The copy name inside the part must equal the one the caller expects; a mismatch
            // throws rather than loading the part under another name.
            if (s.Copy != copy) throw Bad("the part kept as the copy " + copy + " says it is " + s.Copy);
            s.Slept = Math.Max(0, Thousandths(r));
            Values(r, s.Memory);
            // At most 4096 named value groups, each a Values list of up to 256.
            int mem = Count(r, MostDrawers);
            for (int more = 0; more < mem && !r.Overrun; more++)
            {
                string name = r.String();
                List<(string, MemoryValue)> whats = new List<(string, MemoryValue)>();
                Values(r, whats);
                s.Drawers.Add((name, whats));
            }
            int count = Count(r, 1024);
            List<string> kinds = new List<string>();
            for (int n = 0; n < count && !r.Overrun; n++) kinds.Add(r.String());
            for (count = Count(r, 1 << 14); count-- > 0 && !r.Overrun;)
            {
                int index = (int)r.VarUInt();
                if (index >= kinds.Count) throw Bad("an animal of the copy " + copy + " of a kind not listed");
                PackedAnimal a = new PackedAnimal { Kind = kinds[index], Name = r.String(), X = r.Int(), Y = r.Int(), Z = r.Int(), Yaw = (ushort)r.Read(12) };
                a.Health = Thousandths(r); a.Tint = r.UInt(); a.Asleep = r.Bool();
                if (minds) Minds(r, a.Meters, a.Memory);
                s.Animals.Add(a);
            }
            Done(r, "site");
            return s;
        }

        // ---------- the pieces ----------

        public sealed class RegionPiece
        {
            /// <summary>
            /// Piece coordinates; PackRegion keeps only X and Z modulo 16 plus Y, and UnpackRegion
            /// rebuilds X and Z from the region's coordinates.
            /// </summary>
            public int X, Y, Z;
            /// <summary>
            /// PackRegion builds this from Forms and values only when it is null, so a set Packed
            /// is written as it stands.
            /// </summary>
            public byte[] Packed;
            /// <summary>
            /// One form per square, 4096 of them, read only when Packed has to be built.
            /// </summary>
            public ushort[] Forms;
            /// <summary>
            /// Forms listed on their own, 12 bits each when written; empty, not null, by default.
            /// </summary>
            public ushort[] Placed = Array.Empty<ushort>();
        }

        /// <summary>
        /// A piece, packed whatever it will be, as a palette of what is in it and which of
        /// the palette each of its squares is, in the squares of the region's order.
        /// </summary>
        public static byte[] PackPiece(ushort[] forms, ulong[] values)
        {
            // Each distinct form gets one palette entry in order of first appearance, holding
            // values[form], or 0 when the form is past the end of values; two forms with the same
            // value still take two entries. forms must hold at least 4096 entries.
            Dictionary<ushort, int> found = new Dictionary<ushort, int>();
            List<ulong> palette = new List<ulong>();
            int[] cells = new int[4096];
            for (int n = 0; n < 4096; n++)
            {
                ushort form = forms[n];
                if (!found.TryGetValue(form, out int i))
                {
                    i = palette.Count; found[form] = i;
                    palette.Add(form < values.Length ? values[form] : 0);
                }
                cells[n] = i;
            }
            return Pack(palette, cells);
        }

        /// <summary>
        /// Like PackPiece but the palette is keyed on the value itself, so equal values always
        /// share one entry.
        /// </summary>
        public static byte[] PackValues(ulong[] values)
        {
            Dictionary<ulong, int> found = new Dictionary<ulong, int>();
            List<ulong> palette = new List<ulong>();
            int[] cells = new int[4096];
            for (int n = 0; n < 4096; n++)
            {
                if (!found.TryGetValue(values[n], out int i))
                {
                    i = palette.Count; found[values[n]] = i;
                    palette.Add(values[n]);
                }
                cells[n] = i;
            }
            return Pack(palette, cells);
        }

        /// <summary>
        /// Layout: palette size, each palette value, then, only with two or more entries, runs of
        /// equal cells as a Bits(size)-bit index and a Run code. A piece of one value is just its
        /// size and that value, and the reader fills every cell with 0.
        /// </summary>
        static byte[] Pack(List<ulong> palette, int[] cells)
        {
            BitWriter w = new BitWriter(64);
            w.VarUInt((uint)palette.Count);
            foreach (ulong v in palette) w.VarULong(v);
            if (palette.Count > 1)
            {
                // Example: a palette of 3 gives 2-bit indices, so a run of 10 costs 2 index bits,
                // 2 prefix bits and 4 length bits, 8 in all.
                int bits = Bits(palette.Count), n = 0;
                while (n < 4096)
                {
                    int which = cells[n], run = 1;
                    while (n + run < 4096 && cells[n + run] == which) run++;
                    w.Write((uint)which, bits); Run(w, run);
                    n += run;
                }
            }
            return w.ToArray();
        }

        /// <summary>
        /// Smallest b with 1 &lt;&lt; b at least count: Bits(1) = 0, Bits(2) = 1, Bits(3) = 2,
        /// Bits(5) = 3.
        /// </summary>
        static int Bits(int count) { int b = 0; while (1 << b < count) b++; return b; }

        /// <summary>
        /// A 2-bit prefix and then 0, 2, 4 or 12 bits, covering 1, 2 to 5, 6 to 21 and 22 to 4117.
        /// A run of 10 is prefix 2 with 4 in 4 bits; a whole piece of 4096 is prefix 3 with 4074 in
        /// 12 bits.
        /// </summary>
        static void Run(BitWriter w, int run)
        {
            if (run == 1) w.Write(0, 2);
            else if (run <= 5) { w.Write(1, 2); w.Write((uint)(run - 2), 2); }
            else if (run <= 21) { w.Write(2, 2); w.Write((uint)(run - 6), 4); }
            else { w.Write(3, 2); w.Write((uint)(run - 22), 12); }
        }

        /// <summary>
        /// Decodes the same code; the caller checks that the run stays within the 4096 cells.
        /// </summary>
        static int Run(BitReader r)
        {
            switch (r.Read(2))
            {
                case 0: return 1;
                case 1: return 2 + (int)r.Read(2);
                case 2: return 6 + (int)r.Read(4);
                default: return 22 + (int)r.Read(12);
            }
        }

        /// <summary>Learn what is in a packed piece, left where it is.</summary>
        public static bool UnpackPiece(byte[] packed, SavedPiece into)
        {
            // Returns false without touching into for a null array, a palette size outside 1 to
            // 4096, an index past the palette, a run past the last cell, or a read past the end;
            // only on success are Palette and Cells replaced, together.
            if (packed == null) return false;
            BitReader r = new BitReader(packed, 0, -1);
            int size = (int)r.VarUInt();
            if (size < 1 || size > 4096 || r.Overrun) return false;
            ulong[] palette = new ulong[size];
            for (int n = 0; n < size; n++) palette[n] = r.VarULong();
            ushort[] cells = new ushort[4096];
            if (size > 1)
            {
                int bits = Bits(size);
                // The loop ends exactly at 4096 because any run that would pass it is rejected.
                for (int n = 0; n < 4096;)
                {
                    int which = (int)r.Read(bits), run = Run(r);
                    if (r.Overrun || which >= size || n + run > 4096) return false;
                    for (int k = 0; k < run; k++) cells[n + k] = (ushort)which;
                    n += run;
                }
            }
            if (r.Overrun) return false;
            into.Palette = palette;
            into.Cells = cells;
            return true;
        }

        /// <summary>What is in a packed piece, to read it from once, whatever is asked of it after.</summary>
        public static ulong[] PaletteOf(byte[] packed)
        {
            // Reads only the size and palette values, not the cell runs, and returns null on the
            // same size and overrun failures UnpackPiece checks; region code uses it to list kinds
            // and shapes and to check a stored piece.
            if (packed == null) return null;
            BitReader r = new BitReader(packed, 0, -1);
            int size = (int)r.VarUInt();
            if (size < 1 || size > 4096 || r.Overrun) return null;
            ulong[] palette = new ulong[size];
            for (int n = 0; n < size; n++) palette[n] = r.VarULong();
            return r.Overrun ? null : palette;
        }

        // ---------- the regions ----------

        /// <summary>A region's pieces, with the kinds of form in them once</summary>
        public static byte[] PackRegion(int rx, int rz, List<RegionPiece> pieces, ulong[] values, Func<int, string> kindName, Func<int, string> shapeName)
        {
            // Pieces without packed bytes are packed from Forms here, and the caller's list is
            // then sorted in place by Worlds.PieceKey, so it is left in written order.
            foreach (RegionPiece p in pieces)
                if (p.Packed == null) p.Packed = PackPiece(p.Forms, values);
            pieces.Sort((a, b) => Worlds.PieceKey(a.X, a.Y, a.Z).CompareTo(Worlds.PieceKey(b.X, b.Y, b.Z)));
            // The kinds of form in this region, and so the kinds of thing it holds.
            SortedDictionary<int, string> kinds = new SortedDictionary<int, string>();
            // SortedDictionary keeps kind and shape ids ascending, so the same pieces always give
            // the same bytes; kind or shape 0 is never listed, and a name callback returning null
            // is written as empty.
            SortedDictionary<int, string> shapes = new SortedDictionary<int, string>();
            foreach (RegionPiece p in pieces)
            {
                ulong[] palette = PaletteOf(p.Packed);
                // A piece whose bytes do not parse adds no names but is still written below.
                if (palette == null) continue;
                foreach (ulong v in palette)
                {
                    int k = BlockValue.Kind(v), s = BlockValue.Shape(v);
                    if (k != 0 && !kinds.ContainsKey(k)) kinds[k] = kindName(k) ?? "";
                    if (s != 0 && !shapes.ContainsKey(s)) shapes[s] = shapeName(s) ?? "";
                }
            }
            BitWriter w = new BitWriter(1 << 10);
            w.VarUInt(RegionFormat);
            // Written as uint; a negative rx comes back as the same int because UnpackRegion casts
            // the uint back.
            w.VarUInt((uint)rx); w.VarUInt((uint)rz);
            w.VarUInt((uint)kinds.Count);
            foreach (KeyValuePair<int, string> kind in kinds) { w.VarUInt((uint)kind.Key); w.String(kind.Value); }
            w.VarUInt((uint)shapes.Count);
            foreach (KeyValuePair<int, string> shape in shapes) { w.VarUInt((uint)shape.Key); w.String(shape.Value); }
            w.VarUInt((uint)pieces.Count);
            foreach (RegionPiece p in pieces)
            {
                // Only the place within the region is kept, 4 bits each for X and Z: X = 53 gives
                // 53 & 15 = 5, and with rx = 3 the reader rebuilds (3 << 4) + 5 = 53. This holds
                // only for pieces that lie inside this region.
                w.Write((uint)(p.X & 15), 4); w.Write((uint)(p.Z & 15), 4);
                w.VarUInt((uint)p.Y);
                w.VarUInt((uint)p.Placed.Length);
                foreach (ushort form in p.Placed) w.Write(form, 12);
                w.VarUInt((uint)p.Packed.Length);
                // The byte length goes first and the stream is aligned to a byte, so the packed
                // piece is copied whole rather than bit-shifted.
                w.Align();
                w.Bytes(p.Packed, 0, p.Packed.Length);
            }
            return w.ToArray();
        }

        public static SaveRegion UnpackRegion(byte[] data, int rx, int rz)
        {
            BitReader r = new BitReader(data ?? Array.Empty<byte>(), 0, -1);
            if (r.VarUInt() != RegionFormat || r.Overrun) throw Bad("a region is of a format this game does not know");
            SaveRegion region = new SaveRegion { X = (int)r.VarUInt(), Z = (int)r.VarUInt() };
            // The coordinates stored in the part must match those the caller has for it.
            if (region.X != rx || region.Z != rz)
                throw Bad(string.Format("the part kept as region {0}, {1} says it is {2}, {3}", rx, rz, region.X, region.Z));
            // Names are stored by id into the region's maps; a repeated id keeps its last name.
            int count = Count(r, 1 << 16);
            for (int n = 0; n < count && !r.Overrun; n++) { int k = (int)r.VarUInt(); region.Kinds[k] = r.String(); }
            count = Count(r, 1 << 16);
            for (int n = 0; n < count && !r.Overrun; n++) { int s = (int)r.VarUInt(); region.Shapes[s] = r.String(); }
            count = Count(r, MostPiecesARegion);
            for (int n = 0; n < count && !r.Overrun; n++)
            {
                SavedPiece p = new SavedPiece { X = (rx << 4) + (int)r.Read(4), Z = (rz << 4) + (int)r.Read(4), Y = (int)r.VarUInt() };
                // Y must be below 64, which with 16 × 16 columns gives MostPiecesARegion.
                if (p.Y >= 64) throw Bad("a piece above the highest world");
                int nPlaced = Count(r, 4096);
                p.Placed = new ushort[nPlaced];
                // Entries are read without a per-entry overrun test; the check after the bytes
                // catches a part that ends too soon.
                for (int i = 0; i < nPlaced; i++) p.Placed[i] = (ushort)r.Read(12);
                // Up to 1 << 20 bytes a piece; only its palette is checked here, and its cell runs
                // are checked only when UnpackPiece is called.
                int len = Count(r, 1 << 20);
                r.Align();
                p.Packed = r.Bytes(len);
                if (r.Overrun || PaletteOf(p.Packed) == null)
                    throw Bad(string.Format("a piece of region {0}, {1} is not a piece", rx, rz));
                region.Pieces.Add(p);
            }
            Done(r, "region");
            return region;
        }

        // ---------- the image ----------

        /// <summary>An image from its parts, the head required.</summary>
        public static SaveImage Read(IEnumerable<SavePart> parts, long seq)
        {
            // Known keys go to their decoders, and any InvalidDataException from one passes
            // straight out; a known part with null data is decoded as an empty array.
            SaveImage image = new SaveImage { Seq = seq };
            bool headed = false;
            foreach (SavePart p in parts)
            {
                // Every part's length is added first; an unrecognised part is then kept in Others
                // and its length taken off again, so Bytes covers only decoded parts. Unrecognised
                // parts with a null key or null data are dropped.
                image.Bytes += p.Data?.Length ?? 0;
                // A second head replaces the first and regions with the same id overwrite each
                // other, while players, animals, chests and sites accumulate.
                if (p.Key == "head") { image.Head = UnpackHead(p.Data); headed = true; }
                else if (p.Key == "players") image.Players.AddRange(UnpackPlayers(p.Data));
                else if (p.Key == "animals") image.Animals.AddRange(UnpackAnimals(p.Data));
                else if (Worlds.IsRegionKey(p.Key, out int rx, out int rz)) image.Regions[SaveImage.RegionId(rx, rz)] = UnpackRegion(p.Data, rx, rz);
                else if (Worlds.IsSiteKey(p.Key, out string id)) image.Sites.Add(UnpackSite(p.Data, id));
                else if (Worlds.IsChestsKey(p.Key, out int crx, out int crz)) image.Blocks.AddRange(UnpackChests(p.Data));
                else if (p.Key == "atlas") image.Atlas = UnpackAtlas(p.Data);
                else if (p.Key == "dig") image.Dig = UnpackDig(p.Data);
                else if (p.Key != null && p.Data != null) { image.Others[p.Key] = p.Data; image.Bytes -= p.Data.Length; }
            }
            if (!headed) throw Bad("the save has no head");
            // Ordinal order by copy name, so the sites' order does not depend on the order the
            // parts came in.
            image.Sites.Sort((a, b) => string.CompareOrdinal(a.Copy, b.Copy));
            return image;
        }

        /// <summary>One world's part of a save, whether it is held as a world beside the level or split out of one when the level was saved.</summary>
        public static SaveImage WorldImage(SaveImage level, string world)
        {
            // Takes the level's leftover parts whose keys start with the world's prefix, strips
            // the prefix and decodes them as one save; without a head among them it returns null
            // rather than letting Read throw.
            if (level == null) return null;
            string prefix = Worlds.WorldPrefix(world);
            List<SavePart> parts = new List<SavePart>();
            foreach (KeyValuePair<string, byte[]> pair in level.Others)
                if (pair.Key.StartsWith(prefix, StringComparison.Ordinal))
                    parts.Add(new SavePart { Key = pair.Key.Substring(prefix.Length), Data = pair.Value });
            if (!parts.Exists(p => p.Key == "head")) return null;
            // The world image takes the level's Seq.
            SaveImage image = Read(parts, level.Seq);
            // The place the page still has it at rests with the save around it, not with the world's share of it.
            image.Opened = level.Opened;
            return image;
        }
    }
}
