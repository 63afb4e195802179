using System.Collections.Generic;
using Vellevan.Core;

namespace Vellevan.Net;

/// <summary>
/// A block-drawn figure's body on the wire: the figure's index, its structure name and dimensions,
/// then a palette of the distinct cell values and each cell as an index into that palette.
/// </summary>
public static class BlockBodyCodec
{
    /// <summary>A presence bit, the count of drawn figures, then each drawn figure's body by index.</summary>
    public static void WriteTables(BitWriter w, Definitions d)
    {
        int drawn = 0;
        // Drawn figures are counted first because the reader needs the count before the entries.
        foreach (Figure figure in d.Figures) if (figure.Blocks is not null) drawn++;
        w.Bool(drawn > 0);
        if (drawn == 0) return;
        w.VarUInt((uint)drawn);
        for (int i = 0; i < d.Figures.Count; i++)
        {
            BlockBody? body = d.Figures[i].Blocks;
            if (body is null) continue;
            // The figure's index is sent so the reader attaches the body to the same figure.
            w.VarUInt((uint)i);
            w.String(body.Structure ?? "");
            // Sizes go out as size minus one in 4 bits, so each side is 1 to 16.
            w.Write((uint)(body.SizeX - 1), 4);
            w.Write((uint)(body.SizeY - 1), 4);
            w.Write((uint)(body.SizeZ - 1), 4);
            var sampled = new List<ulong>();
            // The palette is in first-seen order, and each value's ordinal is its place in that
            // order.
            var ordinal = new Dictionary<ulong, int>();
            foreach (ulong value in body.Values)
            {
                if (ordinal.ContainsKey(value)) continue;
                ordinal[value] = sampled.Count;
                sampled.Add(value);
            }
            w.VarUInt((uint)sampled.Count);
            foreach (ulong value in sampled) w.VarULong(value);
            // With one distinct value no cell bits are written. The reader fills every cell from
            // that value.
            int paletteBits = BitsFor(sampled.Count);
            if (paletteBits > 0) foreach (ulong value in body.Values) w.Write((uint)ordinal[value], paletteBits);
        }
    }

    public static void ReadTables(BitReader r, Definitions d)
    {
        if (!r.Bool()) return;
        int drawn = (int)r.VarUInt();
        for (int n = 0; n < drawn && !r.Overrun; n++)
        {
            int slot = (int)r.VarUInt();
            if (slot < 0 || slot >= d.Figures.Count) { r.Refuse(); return; }
            BlockBody body = new() { Structure = r.String() };
            body.SizeX = (int)r.Read(4) + 1;
            body.SizeY = (int)r.Read(4) + 1;
            body.SizeZ = (int)r.Read(4) + 1;
            int cells = body.SizeX * body.SizeY * body.SizeZ;
            int palette = (int)r.VarUInt();
            // There must be at least one value and no more than the cells. A 2×2×2 body allows up
            // to 8.
            if (palette < 1 || palette > cells) { r.Refuse(); return; }
            var sampled = new ulong[palette];
            for (int i = 0; i < palette && !r.Overrun; i++)
            {
                sampled[i] = r.VarULong();
                // A zero value skips the kind check. Any other value's kind must index d.Blocks.
                if (sampled[i] != 0ul && BlockValue.Kind(sampled[i]) >= d.Blocks.Count) { r.Refuse(); return; }
            }
            int paletteBits = BitsFor(palette);
            body.Values = new ulong[cells];
            for (int i = 0; i < cells && !r.Overrun; i++)
            {
                int ordinal = paletteBits > 0 ? (int)r.Read(paletteBits) : 0;
                if (ordinal >= palette) { r.Refuse(); return; }
                body.Values[i] = sampled[ordinal];
            }
            // A figure index sent twice ends up with the later body.
            d.Figures[slot].Blocks = body;
        }
    }

    /// <summary>The bits a value in [0, values) takes (0 for zero or one value): the ceiling of its log2.</summary>
    private static int BitsFor(int values)
    {
        // For example, BitsFor(5) is 3 and BitsFor(8) is 3.
        int bits = 0;
        while ((1 << bits) < values) bits++;
        return bits;
    }
}
