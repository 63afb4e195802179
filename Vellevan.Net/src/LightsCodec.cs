/*
 * Encodes one MovingLight's settings as clamped fixed-point fields, reused by the hello tables and
 * by each player's roster entry. The tables are a presence bit, then three counted sections: lit
 * items, lights pinned to figure parts, and beam blocks. The reader reads every entry in full
 * before deciding whether to drop it, so an unknown id never shifts the stream. WriteLight and
 * ReadLight must agree field by field, and the reader clamps each value again.
 */
using System;
using Vellevan.Core;

namespace Vellevan.Net
{
    /// <summary>
    /// The settings of lights that ride on things: lit items, lights pinned to figure parts,
    /// beam blocks, and a player's own light.
    /// </summary>
    public static class LightsCodec
    {
        // ---- one light's settings -----------------------------------------------------------

        public static void WriteLight(BitWriter w, MovingLight l)
        {
            // The cone goes in halves in 8 bits. For example, 30.3 becomes 60.6, rounds to 61, and
            // reads back as 30.5.
            w.Write((uint)Math.Round(Math.Max(0f, Math.Min(MovingLight.MostCone, l.Cone)) * 2), 8);
            // Reach goes in quarters in 9 bits, clamped to LeastReach..MostReach.
            w.Write((uint)Math.Round(Math.Max(MovingLight.LeastReach, Math.Min(MovingLight.MostReach, l.Reach)) * 4), 9);
            // Between 1 and MostColours colours are sent, stored as n-1 in 3 bits. An empty
            // Colours array sends one WarmWhite.
            int n = Math.Max(1, Math.Min(MovingLight.MostColours, l.Colours.Length));
            w.Write((uint)(n - 1), 3);
            for (int i = 0; i < n; i++) w.Write((uint)((i < l.Colours.Length ? l.Colours[i] : MovingLight.WarmWhite) & 0xFFFFFF), 24);
            // Brightness goes in hundredths in 9 bits. Flicker is clamped to 0–1 and sent in
            // hundredths in 7 bits, since 100 fits below 127.
            w.Write((uint)Math.Round(Math.Max(MovingLight.LeastBrightness, Math.Min(MovingLight.MostBrightness, l.Brightness)) * 100), 9);
            w.Write((uint)Math.Round(Math.Max(0f, Math.Min(1f, l.Flicker)) * 100), 7);
            // Blink is sent only when positive. When absent, the reader leaves the value a new
            // MovingLight starts with.
            w.Bool(l.Blink > 0f);
            if (l.Blink > 0f) w.Write((uint)Math.Round(Math.Max(MovingLight.LeastBlink, Math.Min(MovingLight.MostBlink, l.Blink)) * 100), 10);
            // Shadows takes 2 bits, and the reader caps the value at 2.
            w.Write((uint)l.Shadows, 2);
        }

        public static MovingLight ReadLight(BitReader r)
        {
            var l = new MovingLight
            {
                Cone = r.Read(8) / 2f,
                Reach = Math.Max(MovingLight.LeastReach, Math.Min(MovingLight.MostReach, r.Read(9) / 4f))
            };
            // An 8-bit cone decodes up to 127.5, so it is capped at MostCone here.
            l.Cone = Math.Min(MovingLight.MostCone, l.Cone);
            int n = (int)(r.Read(3) + 1);
            l.Colours = new int[n];
            for (int i = 0; i < n; i++) l.Colours[i] = (int)r.Read(24) & 0xFFFFFF;
            l.Brightness = Math.Max(MovingLight.LeastBrightness, Math.Min(MovingLight.MostBrightness, r.Read(9) / 100f));
            l.Flicker = Math.Min(1f, r.Read(7) / 100f);
            if (r.Bool()) l.Blink = Math.Max(MovingLight.LeastBlink, Math.Min(MovingLight.MostBlink, r.Read(10) / 100f));
            l.Shadows = (ShadowRule)Math.Min(2, r.Read(2));
            return l;
        }

        // ---- the hello tables ---------------------------------------------------------------

        public static void WriteTables(BitWriter w, Definitions d)
        {
            int items = 0, figures = 0, beams = 0;
            foreach (var i in d.Items) if (i.Light != null) items++;
            foreach (var f in d.Figures) if (f.Lights.Count > 0) figures++;
            foreach (var b in d.Blocks) if (b.Beam != null) beams++;
            // When there are no items, figures or beams with lights, only one zero bit is written.
            w.Bool(items + figures + beams > 0);
            if (items + figures + beams == 0) return;

            w.VarUInt((uint)items);
            for (int i = 0; i < d.Items.Count; i++)
                if (d.Items[i].Light != null) { w.VarUInt((uint)i); WriteLight(w, d.Items[i].Light); }

            w.VarUInt((uint)figures);
            for (int f = 0; f < d.Figures.Count; f++)
            {
                var fig = d.Figures[f];
                if (fig.Lights.Count == 0) continue;
                w.VarUInt((uint)f);
                // At most BodyLight.Most lights are sent per figure, with the count in 4 bits.
                int n = Math.Min(BodyLight.Most, fig.Lights.Count);
                w.Write((uint)n, 4);
                for (int i = 0; i < n; i++)
                {
                    var b = fig.Lights[i];
                    // A negative part is sent as 0. The part takes 4 bits, and the X/Y/Z fields
                    // below use the same quarter units in 10 signed bits.
                    w.Write((uint)Math.Max(0, b.Part), 4);
                    w.Signed((int)Math.Round(b.X * 4), 10);
                    w.Signed((int)Math.Round(b.Y * 4), 10);
                    w.Signed((int)Math.Round(b.Z * 4), 10);
                    // Tilt is clamped to ±MostTilt and turn to ±MostTurn, rounded to whole units
                    // in 8 and 9 signed bits.
                    w.Signed((int)Math.Round(Math.Max(-BodyLight.MostTilt, Math.Min(BodyLight.MostTilt, b.Tilt))), 8);
                    w.Signed((int)Math.Round(Math.Max(-BodyLight.MostTurn, Math.Min(BodyLight.MostTurn, b.Turn))), 9);
                    WriteLight(w, b.Light);
                }
            }

            // Beams: block, mount, then the one light.
            w.VarUInt((uint)beams);
            for (int i = 0; i < d.Blocks.Count; i++)
            {
                var b = d.Blocks[i];
                if (b.Beam == null) continue;
                w.VarUInt((uint)i);
                w.Signed((int)Math.Round(Math.Max(-89f, Math.Min(89f, b.BeamTilt))), 8);
                w.Signed((int)Math.Round(Math.Max(-180f, Math.Min(180f, b.BeamTurn))), 9);
                WriteLight(w, b.Beam);
            }
        }

        public static void ReadTables(BitReader r, Definitions d)
        {
            if (!r.Bool()) return;

            uint items = r.VarUInt();
            // An item id past the list still has its light read, and that light is then discarded.
            for (uint i = 0; i < items && !r.Overrun; i++)
            {
                uint id = r.VarUInt();
                var l = ReadLight(r);
                if (id < d.Items.Count) d.Items[(int)id].Light = l;
            }

            uint figures = r.VarUInt();
            for (uint f = 0; f < figures && !r.Overrun; f++)
            {
                uint fid = r.VarUInt();
                int n = (int)r.Read(4);
                for (int i = 0; i < n && !r.Overrun; i++)
                {
                    var b = new BodyLight
                    {
                        Part = (int)r.Read(4),
                        X = r.Signed(10) / 4f,
                        Y = r.Signed(10) / 4f,
                        Z = r.Signed(10) / 4f
                    };
                    b.Tilt = Math.Max(-BodyLight.MostTilt, Math.Min(BodyLight.MostTilt, r.Signed(8)));
                    b.Turn = Math.Max(-BodyLight.MostTurn, Math.Min(BodyLight.MostTurn, r.Signed(9)));
                    b.Light = ReadLight(r);
                    // The figure id is checked only after the whole light is read, so the stream
                    // stays aligned.
                    if (fid >= d.Figures.Count) continue;
                    var fig = d.Figures[(int)fid];
                    // A light pinned to a part the figure does not have is dropped.
                    if (b.Part >= fig.Parts.Count) continue;
                    // Received lights are appended to the figure's existing list, and any beyond
                    // BodyLight.Most are dropped.
                    if (fig.Lights.Count < BodyLight.Most) fig.Lights.Add(b);
                }
            }

            uint beams = r.VarUInt();
            for (uint i = 0; i < beams && !r.Overrun; i++)
            {
                uint id = r.VarUInt();
                // Beam tilt is clamped to ±89 and turn to ±180, the same ranges the writer uses.
                float tilt = Math.Max(-89f, Math.Min(89f, r.Signed(8)));
                float turn = Math.Max(-180f, Math.Min(180f, r.Signed(9)));
                var l = ReadLight(r);
                // Block 0 is air: a beam there would shine where nothing is.
                if (id == 0 || id >= d.Blocks.Count) continue;
                d.Blocks[(int)id].Beam = l;
                d.Blocks[(int)id].BeamTilt = tilt;
                d.Blocks[(int)id].BeamTurn = turn;
            }
        }

        // ---- the roster ---------------------------------------------------------------------

        /// <summary>
        /// A player's own light handling. With the light on and no light of their own, a single
        /// bit says nothing was set.
        /// </summary>
        public static void WriteRoster(BitWriter w, RosterEntry e)
        {
            bool any = e.LightOff || e.OwnLight != null;
            w.Bool(any);
            if (!any) return;
            w.Bool(e.LightOff);
            w.Bool(e.OwnLight != null);
            if (e.OwnLight != null) WriteLight(w, e.OwnLight);
        }

        public static void ReadRoster(BitReader r, RosterEntry e)
        {
            if (!r.Bool()) return;
            e.LightOff = r.Bool();
            // If the own-light bit is clear, e.OwnLight keeps its previous value.
            if (r.Bool()) e.OwnLight = ReadLight(r);
        }
    }
}
