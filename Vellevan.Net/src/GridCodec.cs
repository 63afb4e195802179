/*
 * Encodes and decodes one optional block of the hello tables: the world's craft-unknown flag,
 * shaped recipe patterns with their key-to-item lists, and the grid size of blocks that have one.
 * The writer and reader must use the same order: a presence bit, the flag, a recipe count with its
 * entries, then a block count with its entries. The reader patches an existing Definitions in
 * place. It checks each count and id against the local lists and calls Refuse, then stops, at the
 * first bad value.
 */
using System;
using Vellevan.Core;

namespace Vellevan.Net
{
    /// <summary>How recipe patterns and grid-placed blocks travel in the hello tables.</summary>
    public static class GridCodec
    {
        /// <summary>
        /// True when anything differs from the default: CraftUnknown is cleared, some recipe is
        /// patterned, or some block has a nonzero Grid. False means the whole block is a single
        /// zero bit.
        /// </summary>
        static bool Any(Definitions d)
        {
            if (!d.World.CraftUnknown) return true;
            foreach (var r in d.Recipes) if (r.Patterned) return true;
            foreach (var b in d.Blocks) if (b.Grid != 0) return true;
            return false;
        }

        public static void WriteTables(BitWriter w, Definitions d)
        {
            bool any = Any(d);
            w.Bool(any);
            if (!any) return;
            w.Bool(d.World.CraftUnknown);
            int changed = 0;
            // Only recipes with Id under 256 are counted, because the id travels in 8 bits. This
            // filter must match the one in the write loop, or the reader's count will not match
            // the entries it gets.
            foreach (var r in d.Recipes) if (r.Patterned && r.Id < 256) changed++;
            w.VarUInt((uint)changed);
            foreach (var r in d.Recipes)
            {
                if (!r.Patterned || r.Id >= 256) continue;
                w.Write((uint)r.Id, 8);
                // The field widths set the caps: 3 bits for rows (0–7), 5 bits for the key count
                // (0–31), 4 bits for the ids per key (0–15), and 8 bits for each item id.
                w.Write((uint)r.Pattern.Length, 3);
                foreach (var row in r.Pattern) w.String(row);
                w.Write((uint)r.Keys.Count, 5);
                foreach (var k in r.Keys)
                {
                    w.Write(k.Key, 8);
                    w.Write((uint)k.Value.Length, 4);
                    foreach (var id in k.Value) w.Write(id, 8);
                }
                w.Bool(r.Mirror);
            }
            int blocks = 0;
            foreach (var b in d.Blocks) if (b.Grid != 0) blocks++;
            w.VarUInt((uint)blocks);
            foreach (var b in d.Blocks)
            {
                if (b.Grid == 0) continue;
                w.VarUInt(b.Id);
                // A 3-bit grid holds 0–7, but the reader accepts only CraftGrid.LeastSide to
                // CraftGrid.MostSide.
                w.Write((byte)b.Grid, 3);
            }
        }

        public static void ReadTables(BitReader r, Definitions d)
        {
            if (!r.Bool()) return;
            d.World.CraftUnknown = r.Bool();
            uint changed = r.VarUInt();
            // A count larger than the local recipe list is refused before any entry is read.
            if (changed > d.Recipes.Count) { r.Refuse(); return; }
            for (uint i = 0; i < changed && !r.Overrun; i++)
            {
                int id = (int)r.Read(8);
                if (id >= d.Recipes.Count) { r.Refuse(); return; }
                var rec = d.Recipes[id];
                int rows = (int)r.Read(3);
                if (rows > CraftGrid.MostSide) { r.Refuse(); return; }
                rec.Pattern = new string[rows];
                // A null row becomes empty. A row wider than MostSide is refused.
                for (int row = 0; row < rows; row++) { rec.Pattern[row] = r.String() ?? ""; if (rec.Pattern[row].Length > CraftGrid.MostSide) { r.Refuse(); return; } }
                int keys = (int)r.Read(5);
                // The old keys are cleared, so the sent keys replace the local set rather than
                // merging into it.
                rec.Keys.Clear();
                for (int k = 0; k < keys && !r.Overrun; k++)
                {
                    char key = (char)r.Read(8);
                    int n = (int)r.Read(4);
                    var stack = new byte[n];
                    for (int s = 0; s < n; s++) { stack[s] = (byte)r.Read(8); if (d.Item(stack[s]) == null) { r.Refuse(); return; } }
                    // A space key, or a key with no item ids, is refused only after its ids are
                    // read.
                    if (key == ' ' || n == 0) { r.Refuse(); return; }
                    rec.Keys[key] = stack;
                }
                rec.Mirror = r.Bool();
                // Needs is recomputed so it matches the pattern and keys just received.
                rec.Needs = Grids.NeedsOf(rec.Pattern, rec.Keys);
            }
            uint blocksN = r.VarUInt();
            if (blocksN > d.Blocks.Count) { r.Refuse(); return; }
            for (uint i = 0; i < blocksN && !r.Overrun; i++)
            {
                uint id = r.VarUInt();
                byte grid = (byte)r.Read(3);
                // Id 0 is refused as well as ids past the list, and so is a grid outside
                // LeastSide..MostSide.
                if (id == 0 || id >= d.Blocks.Count || grid < CraftGrid.LeastSide || grid > CraftGrid.MostSide) { r.Refuse(); return; }
                d.Blocks[(int)id].Grid = grid;
            }
        }
    }
}
