using System;
using System.Collections.Generic;


namespace Vellevan.Core
{


/// <summary>Whether a placed block is carried by the ground: it rests on it, or reaches it through other
/// placed blocks within its own span.</summary>
public static class Support
{
    /// <summary>
    /// This is larger than any span, so a block with no bond never passes a Span check.
    /// </summary>
    public const int Unsupported = int.MaxValue;

    /// <summary>Every placed, solid block the ground holds, with how many blocks in between: 0 directly on
    /// it, 1 across one span block, 2 across two.</summary>
    public static Dictionary<Cell, int> Holding(World w)
    {
        // This holds the least hop count offered to each cell so far.
        Dictionary<Cell, int> best = new Dictionary<Cell, int>(w.Placed.Count);
        List<List<Cell>> buckets = new List<List<Cell>>();
        // Only a strictly shorter count is kept. The older bucket entry stays behind and is
        // skipped at line 447.
        void Offer(Cell c, int hops)
        {
            if (best.TryGetValue(c, out int known) && known <= hops) return;
            best[c] = hops;
            while (buckets.Count <= hops) buckets.Add(new List<Cell>());
            buckets[hops].Add(c);
        }
        foreach (Cell c in w.Placed)
        {
            if (!w.Solid(c)) continue; // a block that is not solid bonds nothing
            // A block resting on ground is 0 hops. Ground is solid but not placed.
            if (Anchor(w, c.Offset(0, -1, 0))) { Offer(c, 0); continue; }
            // Ground beside or above a block bonds it at 1 hop.
            if (Anchor(w, c.Offset(1, 0, 0)) || Anchor(w, c.Offset(-1, 0, 0)) || Anchor(w, c.Offset(0, 0, 1))
                || Anchor(w, c.Offset(0, 0, -1)) || Anchor(w, c.Offset(0, 1, 0))) Offer(c, 1);
        }
        // Growing outward from the ground keeps the hop counts minimal and stops a block at a reach wider
        // than its own span.
        Dictionary<Cell, int> holding = new Dictionary<Cell, int>(best.Count);
        // Buckets can grow while this loop runs, because neighbours are offered at hops + 1. Count
        // is read again on every turn.
        for (int hops = 0; hops < buckets.Count; hops++)
        {
            List<Cell> bucket = buckets[hops];
            for (int i = 0; i < bucket.Count; i++)
            {
                Cell c = bucket[i];
                if (best[c] != hops || holding.ContainsKey(c)) continue; // a shorter way was found first
                // A block farther out than its own span is neither held nor passes support on.
                if (hops > w.Defs.Block(w.Get(c)).Span) continue;        // spans no farther
                holding[c] = hops;
                Cell up = c.Offset(0, 1, 0);
                // A block stacked on a held block costs no hop.
                if (w.IsPlaced(up) && w.Solid(up)) Offer(up, hops);
                for (int s = 0; s < 4; s++)
                {
                    Cell side = new Cell(c.X + Cell.Sides[s].X, c.Y, c.Z + Cell.Sides[s].Z);
                    if (w.IsPlaced(side) && w.Solid(side)) Offer(side, hops + 1);
                }
                Cell down = c.Offset(0, -1, 0);
                // Hanging below a held block costs one hop, as a side bond does.
                if (w.IsPlaced(down) && w.Solid(down)) Offer(down, hops + 1);
            }
        }
        return holding;
    }

    /// <summary>Every placed, solid block the ground does not hold, when the world lets blocks collapse.</summary>
    public static List<Cell> Falling(World w)
    {
        List<Cell> falling = new List<Cell>();
        if (!w.Defs.World.Collapse) return falling;
        Dictionary<Cell, int> holding = Holding(w);
        foreach (Cell c in w.Placed)
            if (!holding.ContainsKey(c) && w.Solid(c)) falling.Add(c);
        return falling;
    }

    /// <summary>Whether <paramref name="block"/> would hold at <paramref name="c"/>.</summary>
    public static bool WouldHold(World w, Cell c, ushort block)
    {
        // When collapse is off, every block holds anywhere.
        if (!w.Defs.World.Collapse) return true;
        if (Anchor(w, c.Offset(0, -1, 0))) return true;
        Dictionary<Cell, int> holding = Holding(w);
        int best = Unsupported;
        // A held block underneath gives its own count, as the stacking rule in Holding does.
        if (holding.TryGetValue(c.Offset(0, -1, 0), out int under)) best = under;
        // The four sides come first, then Cell.Sides[4]. An anchor bonds at 1; a held block bonds
        // at its count plus 1.
        for (int s = 0; s < 5; s++)
        {
            Cell n = c.Offset(Cell.Sides[s].X, Cell.Sides[s].Y, Cell.Sides[s].Z);
            int hops;
            int bond = Anchor(w, n) ? 1 : holding.TryGetValue(n, out hops) ? hops + 1 : Unsupported;
            if (bond < best) best = bond;
        }
        return best <= w.Defs.Block(block).Span;
    }

    /// <summary>
    /// Ground is any solid cell that was not placed.
    /// </summary>
    static bool Anchor(World w, Cell c) { return w.Solid(c) && !w.IsPlaced(c); }
}
}
