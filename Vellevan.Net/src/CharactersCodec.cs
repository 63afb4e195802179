/*
 * Packs the world settings, the character definitions with their attribute rules, and a player's
 * own attribute sheet into a bit stream, and reads them back. Each Write method and its Read
 * partner must move the same fields in the same order and bit widths. The reader clamps every
 * count and value it takes, and once the reader reports overrun it stops adding definitions.
 * Fractional values go through the private Number pair, which turns them into zigzag-encoded
 * thousandths. Attribute rules sit inside the tables after the character count and before the base
 * motion numbers.
 */
using System;
using Vellevan.Core;

namespace Vellevan.Net;

/// <summary>Carries the character tables and a player's attribute sheet.
/// Numbers cross in thousandths.</summary>
public static class CharactersCodec
{
    // MARK: Tables

    public static void WriteTables(BitWriter w, Definitions d)
    {
        w.Write((uint)d.World.Aim, 2);
        w.Bool(d.World.AimColour >= 0);
        if (d.World.AimColour >= 0) w.Write((uint)(d.World.AimColour & 0xFFFFFF), 24);
        // A gravity of exactly 65536 costs one bit; when the flag is clear the reader puts back
        // 65536.
        w.Bool(d.World.Gravity != 65536);
        if (d.World.Gravity != 65536) w.Int(d.World.Gravity);
        w.Write((uint)d.CharacterRule, 2);
        w.Bool(d.PickAgain);
        // At most 32 definitions are sent, well within the 6-bit count.
        int n = Math.Min(32, d.CharacterDefs.Count);
        w.Write((uint)n, 6);
        WriteAttributes(w, d.Attributes);
        // With no definitions the base motion numbers are not sent either, and the reader returns
        // at the same point after reading the attributes.
        if (n == 0) return;
        Number(w, d.BaseWalk);
        Number(w, d.BaseRun);
        Number(w, d.BaseSneak);
        Number(w, d.BaseJump);
        for (int i = 0; i < n; i++)
        {
            CharacterDef kind = d.CharacterDefs[i];
            w.String(kind.Name);
            // Words is shifted up by one so that -1 crosses as 0; the reader subtracts one again.
            w.VarUInt((uint)(kind.Words + 1));
            w.String(kind.Look);
            // The caste's own motion; each part may be absent.
            foreach (double? part in new double?[]
            { kind.Walk, kind.Run, kind.Sneak, kind.Jump, kind.Reach, kind.Dig,
              kind.Damage, kind.Protection, kind.Regen })
            {
                // Each of the nine parts carries a presence bit, and their order must match the
                // tuple the reader fills.
                w.Bool(part != null);
                if (part != null) Number(w, part.Value);
            }
            // Negative values cross as 0; the reader caps Health at 100000 and Max at 64.
            w.VarUInt((uint)Math.Max(0, kind.Health));
            w.VarUInt((uint)Math.Max(0, kind.Max));
            // The team count is capped at 8 and sent in 4 bits, and the loop sends the same number
            // of names.
            w.Write((uint)Math.Min(8, kind.Teams.Length), 4);
            for (int t = 0; t < kind.Teams.Length && t < 8; t++)
                w.String(kind.Teams[t]);
        }
    }

    public static void ReadTables(BitReader r, Definitions d)
    {
        // The 2-bit field can hold 3, which is read as 2.
        d.World.Aim = (AimLines)Math.Min((byte)2, r.Read(2));
        d.World.AimColour = r.Bool() ? (int)r.Read(24) & 0xFFFFFF : -1;
        // The incoming gravity is clamped between Fix.From(-4.0) and Fix.From(8.0).
        d.World.Gravity = r.Bool()
            ? Math.Max(Fix.From(-4.0), Math.Min(Fix.From(8.0), r.Int()))
            : 65536;
        d.CharacterRule = (CharacterRule)r.Read(2);
        d.PickAgain = r.Bool();
        int n = (int)r.Read(6);
        ReadAttributes(r, d.Attributes);
        // The old list is emptied first, so a read cut short keeps only the definitions that
        // arrived whole.
        d.CharacterDefs.Clear();
        if (n == 0 || r.Overrun) return;
        d.BaseWalk = Number(r);
        d.BaseRun = Number(r);
        d.BaseSneak = Number(r);
        d.BaseJump = Number(r);
        // The 6-bit count can reach 63, but no more than 32 definitions are read.
        for (int i = 0; i < n && i < 32 && !r.Overrun; i++)
        {
            var kind = new CharacterDef { Name = r.String() ?? "" };
            kind.Words = (int)Math.Min(int.MaxValue, r.VarUInt()) - 1;
            kind.Look = r.String() ?? "";
            var part = new double?[9];
            for (int k = 0; k < part.Length; k++)
                part[k] = r.Bool() ? Number(r) : (double?)null;
            (kind.Walk, kind.Run, kind.Sneak, kind.Jump, kind.Reach, kind.Dig,
             kind.Damage, kind.Protection, kind.Regen) =
                (part[0], part[1], part[2], part[3], part[4], part[5],
                 part[6], part[7], part[8]);
            kind.Health = (int)Math.Min(100000u, r.VarUInt());
            kind.Max = (int)Math.Min(64u, r.VarUInt());
            int teams = (int)r.Read(4);
            var list = new string[Math.Min(teams, 8)];
            // Every name that was sent is read, so the stream stays aligned, but only the first 8
            // are kept.
            for (int t = 0; t < teams; t++)
            {
                string team = r.String() ?? "";
                if (t < list.Length) list[t] = team;
            }
            kind.Teams = list;
            if (!r.Overrun) d.CharacterDefs.Add(kind);
        }
    }

    private static void WriteAttributes(BitWriter w, AttributeRules a)
    {
        int n = Math.Min(32, a.Names.Length);
        // A sheet with no names is sent as no sheet.
        w.Bool(a.Sheet && n > 0);
        if (!a.Sheet || n <= 0) return;
        w.Write((uint)n, 6);
        for (int i = 0; i < n; i++)
        {
            w.String(a.Names[i]);
            // A name with no Words entry is sent as -1, which crosses as 0.
            w.VarUInt((uint)((i < a.Words.Length ? a.Words[i] : -1) + 1));
        }
        w.Write((uint)(a.Made & 0xFFFF), 16);
    }

    private static void ReadAttributes(BitReader r, AttributeRules a)
    {
        a.Sheet = r.Bool();
        if (!a.Sheet) return;
        int n = (int)r.Read(6);
        // The 6-bit count can reach 63; anything above 32 refuses the stream.
        if (n > 32) { r.Refuse(); return; }
        a.Names = new string[n];
        a.Words = new int[n];
        // Starts and Texts are not sent, so they come back as zeros and empty strings.
        a.Starts = new double[n];
        a.Texts = new string[n];
        for (int i = 0; i < n; i++)
        {
            a.Names[i] = r.String();
            a.Words[i] = (int)Math.Min(int.MaxValue, r.VarUInt()) - 1;
            a.Texts[i] = "";
        }
        a.Made = (int)r.Read(16);
    }

    // MARK: In the snapshot

    public static void WriteSheet(BitWriter w, OwnView o)
    {
        w.Bool(o.Attributes != null);
        if (o.Attributes == null) return;
        int n = Math.Min(32, o.Attributes.Length);
        w.Write((uint)n, 6);
        for (int i = 0; i < n; i++) Number(w, o.Attributes[i]);
        // A bit for each chosen skill; only those carry a number.
        int chosen = 0;
        // A NaN entry means the skill was not chosen. For example, {1.5, NaN, 2} gives a mask of
        // 0b101 and two numbers.
        for (int i = 0; o.Made != null && i < o.Made.Length && i < 16; i++)
            if (!float.IsNaN(o.Made[i])) chosen |= 1 << i;
        w.Write((uint)chosen, 16);
        for (int i = 0; i < 16; i++)
            if ((chosen & (1 << i)) != 0) Number(w, o.Made[i]);
        // Points are clamped to 0..1000 on both sides.
        w.VarUInt((uint)Math.Max(0, Math.Min(1000, o.Points)));
    }

    public static void ReadSheet(BitReader r, OwnView o)
    {
        if (!r.Bool()) return;
        int n = (int)r.Read(6);
        if (n > 32) { r.Refuse(); return; }
        o.Attributes = new float[n];
        for (int i = 0; i < n; i++) o.Attributes[i] = (float)Number(r);
        int chosen = (int)r.Read(16);
        // The array always holds 16 entries, and NaN fills every slot whose bit is clear.
        o.Made = new float[16];
        for (int i = 0; i < 16; i++)
            o.Made[i] = (chosen & (1 << i)) != 0 ? (float)Number(r)
                : float.NaN;
        o.Points = (int)Math.Min(1000u, r.VarUInt());
    }

    private static void Number(BitWriter w, double v)
    {
        // The value is clamped to ±1e6 and then scaled to thousandths, so 2.5 becomes 2500; the
        // clamp keeps the product within int.
        long q = (long)Math.Round(Math.Max(-1e6, Math.Min(1e6, v)) * 1000.0);
        w.VarUInt(BitWriter.ZigZag((int)q));
    }

    private static double Number(BitReader r)
    {
        // The reader divides by 1000, so 2500 comes back as 2.5.
        return BitReader.UnZigZag(r.VarUInt()) / 1000.0;
    }
}
