using System;
using Vellevan.Core;

namespace Vellevan.Net;

// Zones on the wire: their boxes, moves, looks, physics and changes.
public static class ZoneCodec
{
    // how far a zone's corner may reach across and up.
    const long MostAcross = 1L << 32;
    const long MostUp = 1L << 26;
    const int One = 1 << 16; // a physics factor of one

    // an area by its two corners.
    public static void WriteBox(BitWriter w, in ZoneBox b)
    {
        // Negative corners are sent as zero, since varints carry only unsigned values.
        foreach (var d in new[] { b.X0, b.Y0, b.Z0, b.X1, b.Y1, b.Z1 }) w.VarULong((ulong)Math.Max(0, d));
    }

    /// reads it back, refusing corners out of order or out of bounds.
    public static ZoneBox ReadBox(BitReader r)
    {
        var b = new ZoneBox((long)r.VarULong(), (long)r.VarULong(), (long)r.VarULong(), (long)r.VarULong(), (long)r.VarULong(), (long)r.VarULong());
        // The bounds are checked after all six reads, so a refused box still uses up its bits.
        if (b.X0 < 0 || b.Z0 < 0 || b.X1 > MostAcross || b.Z1 > MostAcross || b.Y0 < 0 || b.Y1 > MostUp || b.X0 > b.X1 || b.Y0 > b.Y1 || b.Z0 > b.Z1)
            r.Refuse();
        return b;
    }

    /// whether an area keeps wholly inside a world in its size.
    public static bool Fits(in ZoneBox b, World world)
    {
        var whole = ZoneBox.Whole(world);
        return b.X0 >= 0 && b.Y0 >= 0 && b.Z0 >= 0 && b.X1 <= whole.X1 && b.Y1 <= whole.Y1 && b.Z1 <= whole.Z1 && b.X0 <= b.X1 && b.Y0 <= b.Y1 && b.Z0 <= b.Z1;
    }

    /// writes a moving zone's rules in full—its two boxes and the ticks it starts and ends.
    public static void WriteMove(BitWriter w, ZoneMove m)
    {
        WriteBox(w, m.From);
        WriteBox(w, m.To);
        w.UInt(m.Start);
        w.UInt(m.End);
    }

    /// reads it back, refusing an end before its start.
    public static ZoneMove? ReadMove(BitReader r)
    {
        var m = new ZoneMove { From = ReadBox(r), To = ReadBox(r) };
        m.Start = r.UInt();
        m.End = r.UInt();
        // The move is refused when it ends before it starts, but a zero-length move passes.
        if (m.End < m.Start) r.Refuse();
        return r.Overrun ? null : m;
    }

    /// writes how a zone looks, its physics and its place—fixed or moving.
    public static void WriteZone(BitWriter w, Zone z)
    {
        w.Write((uint)z.Show, 2);
        if (z.Show == ZoneShow.Wall) w.Write((uint)(z.Colour & 0xFFFFFF), 24);
        else if (z.Show == ZoneShow.Pool) w.VarUInt(z.Block);
        if (z.Show != ZoneShow.None) w.Bool(z.Shown);
        WritePhysics(w, z.Physics);
        w.Bool(z.Move is not null);
        if (z.Move is not null)
        {
            WriteMove(w, z.Move);
            return;
        }

        var box = z.Box;
        // The full box is sent only for a fine zone whose box differs from the one its cells give;
        // otherwise the reader rebuilds it from the cells.
        var full = z.Fine && box != ZoneBox.OfCells(z.Min, z.Max);
        w.Bool(full);
        if (full) WriteBox(w, box);
    }

    /// reads it back, refusing a block, a move or a box the definitions or the world can't hold.
    public static void ReadZone(BitReader r, Zone z, Definitions defs, World world)
    {
        var show = r.Read(2);
        if (show > (uint)ZoneShow.Pool) { r.Refuse(); return; }
        z.Show = (ZoneShow)show;
        if (z.Show == ZoneShow.Wall) z.Colour = (int)r.Read(24);
        else if (z.Show == ZoneShow.Pool)
        {
            var b = r.VarUInt();
            // Block 0 is not allowed, and the number must be a loaded block index.
            if (b == 0 || b >= defs.Blocks.Count) { r.Refuse(); return; }
            z.Block = (ushort)b;
        }

        if (z.Show != ZoneShow.None) z.Shown = r.Bool();
        z.Physics = ReadPhysics(r);
        if (r.Bool())
        {
            var m = ReadMove(r);
            if (m is null || !Fits(m.From, world) || !Fits(m.To, world)) { r.Refuse(); return; }
            z.Move = m;
            // A moving zone starts out at its From box.
            z.Place(ref m.From);
            return;
        }

        if (!r.Bool()) return;
        var box = ReadBox(r);
        if (r.Overrun || !Fits(box, world)) { r.Refuse(); return; }
        z.Place(ref box);
    }

    /// writes how a thing runs where a zone holds it—each factor only where it differs from one, nothing where the zone has no physics.
    public static void WritePhysics(BitWriter w, Physics? p)
    {
        w.Bool(p is not null);
        if (p is null) return;
        foreach (var f in new[] { p.Gravity, p.Drag, p.Push, p.Ground, p.Jump })
        {
            // A factor equal to one (65,536) costs a single bit.
            w.Bool(f != One);
            if (f != One) w.Int(f);
        }
    }

    /// reads it back, each factor clamped to its own range.
    public static Physics? ReadPhysics(BitReader r)
    {
        int Factor(double least, double most)
        {
            if (!r.Bool()) return One;
            // A factor the sender leaves out reads back as one, and every factor that is sent is
            // clamped so physics can't be pushed out of range.
            return Math.Max(Fix.From(least), Math.Min(Fix.From(most), r.Int()));
        }

        if (!r.Bool()) return null;
        return new() { Gravity = Factor(-4, 8), Drag = Factor(0, 20), Push = Factor(0, 10), Ground = Factor(0, 4), Jump = Factor(0, 10) };
    }

    /// sends what changed of one zone—its move, whether it is shown, its physics or its rule.
    public static void WriteChange(BitWriter w, in BlockOp op)
    {
        w.Write((byte)op.ZoneChange, 2);
        switch (op.ZoneChange)
        {
            case ZoneChange.Move: WriteMove(w, op.ZoneMove!); break;
            case ZoneChange.Shown: w.Bool(op.Shown); break;
            case ZoneChange.Physics: WritePhysics(w, op.Physics); break;
            default:
                w.Write((uint)op.Effects, 4);
                // The team takes six signed bits, so it has to lie between -32 and 31.
                w.Signed(op.Team, 6);
                break;
        }
    }

    /// reads it back.
    public static BlockOp ReadChange(BitReader r, int zone)
    {
        var op = new BlockOp { Kind = OpKind.Zone, Zone = zone, By = 255 };
        var c = r.Read(2);
        // All four two-bit values are real changes, so there is nothing to refuse.
        op.ZoneChange = (ZoneChange)c;
        if (op.ZoneChange == ZoneChange.Move) op.ZoneMove = ReadMove(r);
        else if (op.ZoneChange == ZoneChange.Shown) op.Shown = r.Bool();
        else if (op.ZoneChange == ZoneChange.Physics) op.Physics = ReadPhysics(r);
        else { op.Effects = (ZoneEffect)r.Read(4); op.Team = r.Signed(6); }
        return op;
    }
}
