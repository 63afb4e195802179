using System;
using Vellevan.Core;

namespace Vellevan.Net;

// Holding and fighting on the wire: the weapon tables, the fist and a player's swing.
public static class WeaponsCodec
{
    // How many low bits of a combo factor the wire drops: a factor holds 16 fractional bits
    // (65536 is a factor of one), and goes out in 1/256 units.
    public const int FactorShift = 8;

    // The most milliseconds any encoded timing may say—ten minutes.
    const uint MostMs = 600_000;
    /// <summary>
    /// A heading takes six bits on the wire, so there are exactly 64 of them.
    /// </summary>
    public const int WayBits = 6;
    const int Pitches = 1 << WayBits; // every weapon aims at 64 headings

    /// sends every item's weapon shape and the fist by number—no names, no prose, only the numbers that drive the fight. Per item a flag says the item has one; an item without keeps its designed timings.
    public static void WriteTables(BitWriter w, Definitions d)
    {
        foreach (var t in d.Items)
        {
            // An item is sent only when its timing, cooldown or grip differs from the designed
            // default; the flag tells the reader whether to expect any of them.
            var gives = Says(t) || t.ShotCooldownMs > 0 || t.Grip is not null;
            w.Bool(gives);
            if (!gives) continue;
            WriteTiming(w, t);
            w.VarUInt((uint)Math.Max(0, t.ShotCooldownMs));
            WriteGrip(w, t.Grip);
        }
        w.Bool(d.Fist is not null);
        if (d.Fist is null) return;
        WriteFist(w, d.Fist);
        WriteGrip(w, d.Fist.Grip);
    }

    /// reads what <see cref="WriteTables" /> wrote into a definitions set already built from the same file, replacing each kind's timing, shot cooldown, grip and the fist.
    public static void ReadTables(BitReader r, Definitions d)
    {
        foreach (var t in d.Items)
        {
            // Once the reader has run past its input, later items keep their current values rather
            // than taking zeros.
            if (r.Overrun) return;
            if (!r.Bool()) continue;
            ReadTiming(r, t);
            // Every timing read is capped at ten minutes, so a huge varint can't become a negative
            // int when it is cast.
            t.ShotCooldownMs = (int)Math.Min(MostMs, r.VarUInt());
            t.Grip = ReadGrip(r, d);
        }

        if (r.Overrun || !r.Bool()) return;
        // The fist is rebuilt from scratch instead of patched, so nothing carries over from the
        // old fist.
        var f = new ItemDef { Name = "fist", Kind = ItemKind.Sword };
        ReadFist(r, f);
        f.Grip = ReadGrip(r, d);
        d.Fist = f;
    }

    // whether a kind's timing differs from the default at all.
    static bool Says(ItemDef t) => t.ChargeMs > 0 || t.Auto || t.Combo.Length > 0 || t.ComboGapMs != Weapons.DefaultComboGapMs || t.Draws;

    static void WriteTiming(BitWriter w, ItemDef t)
    {
        w.VarUInt((uint)Math.Max(0, t.ChargeMs));
        w.Bool(t.Auto);
        // The count field holds four bits, and both sides cap it at eight combo steps.
        var visits = Math.Min(Weapons.MostCombo, t.Combo.Length);
        w.Write((uint)visits, 4);
        // Each factor goes out in 1/256 units, losing nothing as the script readers leave its low
        // eight bits zero. For example, 1.5 is 98304, goes out as 384, and is read back as 98304.
        for (var i = 0; i < visits; i++) w.VarUInt((uint)Math.Max(0, t.Combo[i] >> FactorShift));
        w.VarUInt((uint)Math.Max(0, t.ComboGapMs));
        w.Bool(t.Draws);
    }

    static void ReadTiming(BitReader r, ItemDef t)
    {
        t.ChargeMs = (int)Math.Min(MostMs, r.VarUInt());
        t.Auto = r.Bool();
        var visits = (int)r.Read(4);
        if (visits > Weapons.MostCombo) { r.Refuse(); return; }
        t.Combo = new int[visits];
        // 5 × 256 = 1280 is the largest raw value allowed, and zero is refused as well.
        var most = (int)Math.Round(Weapons.MostFactor * (1 << FactorShift)); // no combo factor above five times the baseline
        for (var i = 0; i < visits; i++)
        {
            var v = r.VarUInt();
            if (v == 0 || v > most) { r.Refuse(); return; }
            t.Combo[i] = (int)v << FactorShift;
        }
        t.ComboGapMs = (int)Math.Min(MostMs, r.VarUInt());
        t.Draws = r.Bool();
    }

    static void WriteGrip(BitWriter w, GripDef? g)
    {
        w.Bool(g is not null);
        if (g is null) return;
        // Move numbers are sent one higher, so an unset move of -1 goes out as 0.
        w.VarUInt((uint)(g.Rest + 1));
        var visits = Math.Min(8, g.Attacks.Length);
        w.Write((uint)visits, 4);
        for (var i = 0; i < visits; i++) w.VarUInt((uint)(g.Attacks[i] + 1));
        w.VarUInt((uint)(g.Windup + 1));
        w.VarUInt((uint)(g.Release + 1));
        w.VarUInt((uint)(g.Guard + 1));
    }

    // reads one move number and checks it names a loaded move; a number past the table is a corrupt packet.
    static GripDef? ReadGrip(BitReader r, Definitions d)
    {
        int Move()
        {
            var n = r.VarUInt();
            // A value of 0 decodes to -1, meaning no move. The largest allowed value is
            // Moves.Count, which decodes to the last index.
            if (n > (uint)d.Moves.Count) { r.Refuse(); return -1; }
            return (int)n - 1;
        }

        if (!r.Bool()) return null;
        var g = new GripDef { Rest = Move() };
        var visits = (int)r.Read(4);
        if (visits > 8) { r.Refuse(); return null; }
        g.Attacks = new int[visits];
        for (var i = 0; i < visits; i++)
        {
            g.Attacks[i] = Move();
            // An attack slot has to name a real move; only rest, windup, release and guard may be
            // left empty.
            if (g.Attacks[i] < 0) r.Refuse();
        }

        g.Windup = Move();
        g.Release = Move();
        g.Guard = Move();
        // After any refusal or overrun the reader returns null, so no half-read grip is ever
        // stored.
        return r.Overrun ? null : g;
    }

    /// writes the fist's reach and timing.
    public static void WriteFist(BitWriter w, ItemDef f)
    {
        w.Int(f.Reach);
        w.VarUInt((uint)Math.Max(0, f.CooldownMs));
        w.VarUInt((uint)Math.Max(0, f.DrawMs));
        WriteTiming(w, f);
    }

    /// reads what <see cref="WriteFist" /> wrote into the fist.
    public static void ReadFist(BitReader r, ItemDef f)
    {
        // Reach is clamped between zero and sixteen blocks in fixed point.
        f.Reach = Math.Max(0, Math.Min(Fix.From(16d), r.Int()));
        f.CooldownMs = (int)Math.Min(MostMs, r.VarUInt());
        f.DrawMs = (int)Math.Min(MostMs, r.VarUInt());
        ReadTiming(r, f);
    }

    // the swing a player carries—its last attack, its windup, its speed and, where it has one, its own fist.
    public static void WriteState(BitWriter w, in PlayerState s)
    {
        // When nothing in the swing is set, a single false bit stands in for the whole thing.
        var any = s.LastAttack != 0 || s.Windup != 0 || s.AttackSpeed != 0 || s.Fist is not null;
        w.Bool(any);
        if (!any) return;
        w.Bool(s.LastAttack != 0);
        if (s.LastAttack != 0)
        {
            w.UInt(s.LastAttack);
            w.VarUInt(s.Row);
        }
        w.VarUInt((uint)Math.Max(0, s.Windup));
        w.Bool(s.AttackSpeed != 0);
        if (s.AttackSpeed != 0) w.Int(s.AttackSpeed);
        w.Bool(s.Fist is not null);
        if (s.Fist is not null) WriteFist(w, s.Fist);
    }

    /// reads what <see cref="WriteState" /> wrote into a player's swing.
    public static void ReadState(BitReader r, ref PlayerState s)
    {
        if (!r.Bool()) return;
        if (r.Bool())
        {
            s.LastAttack = r.UInt();
            // A row above 839 is capped to 839 rather than refused.
            s.Row = (ushort)Math.Min(839, r.VarUInt());
        }

        s.Windup = (int)Math.Min(100_000, r.VarUInt());
        if (r.Bool()) s.AttackSpeed = r.Int();
        if (!r.Bool()) return;
        var f = new ItemDef { Name = "fist", Kind = ItemKind.Sword };
        ReadFist(r, f);
        s.Fist = f;
    }

    // which of the sixty-four headings a horizontal shift of (dx, dz) points—with no shift at all, the answer is -1 and the caller names no heading.
    public static int Way(long dx, long dz) =>
        dx == 0 && dz == 0 ? -1 : ((int)Math.Round(Math.Atan2(dx, dz) / (2 * Math.PI) * Pitches) % Pitches + Pitches) % Pitches;
}
