/*
 * Holds several independent write/read pairs, and most start with a presence bit so a default
 * state costs one bit. The hand table sends the health-bars flag, then an optional right and left
 * hand point for each figure in Definitions order, so both sides must have the same figure list.
 * Keeper holds go as one byte per keeper in world order. ReadRemote relies on the caller having
 * set s.Hurt to the same value the writer passed as hurtTold, because the hurt bits carry no flag
 * of their own.
 */
using System;
using Vellevan.Core;

namespace Vellevan.Net
{
    /// <summary>
    /// Wire forms for everything layered on the hello-exchange: hand-point tables and holder pins,
    /// the per-player off-hand and guard bits, and the animal extras.
    /// </summary>
    public static class HoldsCodec
    {
        /// <summary>
        /// Signed 10-bit quarters span -512..511, which is -128 to 127.75 units. For example, X =
        /// 3.3 gives round(13.2) = 13, which reads back as 3.25.
        /// </summary>
        const int QuarterBits = 10;     // hand points in quarter units, ±128 world units a side
        /// <summary>
        /// A part index fits in 4 bits, 0–15.
        /// </summary>
        const int PartBits = 4;

        // ----- hand points and holder pins --------------------------------------------------

        public static void WriteTables(BitWriter w, Definitions d)
        {
            w.Bool(d.World.HealthBars);
            foreach (var f in d.Figures)
            {
                WriteHand(w, f.RightHand);
                WriteHand(w, f.LeftHand);
            }
        }

        public static void ReadTables(BitReader r, Definitions d)
        {
            d.World.HealthBars = r.Bool();
            foreach (var f in d.Figures)
            {
                // On overrun the loop stops, and the remaining figures keep their hand points.
                if (r.Overrun) return;
                f.RightHand = ReadHand(r, f);
                f.LeftHand = ReadHand(r, f);
            }
        }

        static void WriteHand(BitWriter w, HandPoint h)
        {
            w.Bool(h != null);
            if (h == null) return;
            // The part is clamped to 0..15 so it fits in PartBits.
            w.Write((uint)Math.Max(0, Math.Min(15, h.Part)), PartBits);
            w.Signed((int)Math.Round(h.X * 4), QuarterBits);
            w.Signed((int)Math.Round(h.Y * 4), QuarterBits);
            w.Signed((int)Math.Round(h.Z * 4), QuarterBits);
        }

        static HandPoint ReadHand(BitReader r, Figure f)
        {
            if (!r.Bool()) return null;
            int part = (int)r.Read(PartBits);
            var h = new HandPoint
            {
                Part = part,
                X = r.Signed(QuarterBits) / 4f,
                Y = r.Signed(QuarterBits) / 4f,
                Z = r.Signed(QuarterBits) / 4f
            };
            // A hand point on a part the figure does not have is refused and dropped.
            if (part >= f.Parts.Count) { r.Refuse(); return null; }
            return h;
        }

        public static void WriteKeepers(BitWriter w, World world)
        {
            // If no keeper holds anything, one zero bit is sent. Otherwise every keeper's byte
            // goes, zeros included, in list order. The reader walks its own Keepers, so the count
            // and order must match.
            bool given = world.Keepers.Exists(k => k.Holds != 0);
            w.Bool(given);
            if (!given) return;
            foreach (var k in world.Keepers) w.Write(k.Holds, 8);
        }

        public static void ReadKeepers(BitReader r, World world)
        {
            if (r.Overrun || !r.Bool()) return;
            foreach (var k in world.Keepers) k.Holds = (byte)r.Read(8);
        }

        // ----- per-player extras ------------------------------------------------------------

        public static void WriteState(BitWriter w, in PlayerState s)
        {
            bool any = s.OffHand != 0 || s.Guarding;
            w.Bool(any);
            if (!any) return;
            w.Write(s.OffHand, 8);
            w.Bool(s.Guarding);
        }

        public static void ReadState(BitReader r, ref PlayerState s)
        {
            // When the presence bit is clear, s keeps whatever it already held.
            if (!r.Bool()) return;
            s.OffHand = (byte)r.Read(8);
            s.Guarding = r.Bool();
        }

        /// <summary>
        /// What a stranger's bar carries about another player: the off-hand, whether they are
        /// guarding, the health-bar hold, and, if a hurt is being told, how it landed.
        /// </summary>
        public static void WriteRemote(BitWriter w, byte offHand, bool guarding, int healthBar,
            bool hurtTold, bool critical, bool blocked)
        {
            // The guarding bit is sent only together with a nonzero off-hand. A zero off-hand
            // costs just the flag bit.
            w.Bool(offHand != 0);
            if (offHand != 0) { w.Write(offHand, 8); w.Bool(guarding); }

            w.Bool(healthBar > 0);
            // The health bar is stored minus one in 5 bits. For example, 10 goes as 9 and reads
            // back as 10. Values above 32 are capped: 40 goes as 31 and reads back as 32.
            if (healthBar > 0) w.Write((uint)Math.Min(31, healthBar - 1), 5);

            // There is no flag here, so the reader must already know, through s.Hurt, whether
            // these two bits follow.
            if (hurtTold) { w.Bool(critical); w.Bool(blocked); }
        }

        public static void ReadRemote(BitReader r, ref RemoteState s)
        {
            if (r.Bool()) { s.OffHand = (byte)r.Read(8); s.Guarding = r.Bool(); }
            if (r.Bool()) s.HealthBar = (byte)(Math.Min(31, r.Read(5)) + 1);
            // s.Hurt must be set before this call, or the two hurt bits are misread as the next
            // field.
            if (s.Hurt) { s.HurtCritical = r.Bool(); s.HurtBlocked = r.Bool(); }
        }

        // ----- animals ----------------------------------------------------------------------

        public static void WriteAnimal(BitWriter w, in AnimalState a)
        {
            bool any = a.Right != 0 || a.Left != 0 || a.Attacks != 0 || a.DrawnAt != 0 || a.HealthBar != 0;
            w.Bool(any);
            if (!any) return;
            w.Write(a.Right, 8);
            w.Write(a.Left, 8);
            // Attacks and Attack are masked to their low three bits, 0–7.
            w.Write(a.Attacks & 0b111u, 3);
            w.Write(a.Attack & 0b111u, 3);
            w.Bool(a.DrawnAt != 0);
            // DrawnAt is written in full only when it is nonzero. A zero costs just its flag bit.
            if (a.DrawnAt != 0) w.UInt(a.DrawnAt);
            w.Bool(a.HealthBar != 0);
            if (a.HealthBar != 0) w.Write((uint)Math.Min(31, a.HealthBar - 1), 5);
        }

        public static void ReadAnimal(BitReader r, ref AnimalState a)
        {
            if (r.Overrun || !r.Bool()) return;
            a.Right = (byte)r.Read(8);
            a.Left = (byte)r.Read(8);
            a.Attacks = (byte)r.Read(3);
            a.Attack = (byte)r.Read(3);
            if (r.Bool()) a.DrawnAt = r.UInt();
            if (r.Bool()) a.HealthBar = (byte)(Math.Min(31, r.Read(5)) + 1);
        }
    }
}
