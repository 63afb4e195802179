namespace Vellevan.Core;

/// <summary>
/// What a body stands on.
/// </summary>
public static class Footing
{
    /// <summary>The solid cells just under a body's feet whose boxes it touches,
    /// nearest its middle first: fills <paramref name="cells"/> as far as it goes
    /// and returns how many it holds.</summary>
    public static int Under(World w, long x, long y, long z, int halfWidth, Cell[] cells)
    {
        // Looking one unit below the feet finds the block a body stands on exactly at its top.
        var row = Fix.Cell(y - 1);
        var minX = Fix.Cell(x - halfWidth);
        // The -1 keeps an edge lying exactly on a cell boundary from counting the next cell.
        var maxX = Fix.Cell(x + halfWidth - 1);
        var minZ = Fix.Cell(z - halfWidth);
        var maxZ = Fix.Cell(z + halfWidth - 1);
        var count = 0;
        for (var cz = minZ; cz <= maxZ; cz++)
        for (var cx = minX; cx <= maxX; cx++)
        {
            if (!w.Solid(cx, row, cz)) continue;
            var boxes = w.BoxesAt(cx, row, cz);
            // A cell with shaped boxes counts only when a box meets the foot slab. A solid cell
            // with no boxes always counts.
            if (boxes != null && !Motion.BoxesMeet(boxes, cx, row, cz,
                    x - halfWidth, x + halfWidth, y - 1, y, z - halfWidth, z + halfWidth))
                continue;
            var cell = new Cell(cx, row, cz);
            var at = count;
            while (at > 0 && Before(cell, cells[at - 1], x, z)) at--;
            // Cells that would fall past the buffer's end are dropped. When the buffer is full, an
            // inserted cell pushes out the last one.
            if (at >= cells.Length) continue;
            if (count < cells.Length) count++;
            for (var k = count - 1; k > at; k--) cells[k] = cells[k - 1];
            cells[at] = cell;
        }
        return count;
    }

    /// <summary>Whether a cell comes before another: nearer the point, then by
    /// x, then by z.</summary>
    private static bool Before(Cell a, Cell b, long x, long z)
    {
        var da = Distance(a, x, z);
        var db = Distance(b, x, z);
        if (da != db) return da < db;
        return a.X == b.X ? a.Z < b.Z : a.X < b.X;
    }

    /// <summary>The squared flat distance from a cell's middle to a point.</summary>
    private static long Distance(Cell c, long x, long z)
    {
        var dx = Fix.MiddleOf(c.X) - x;
        var dz = Fix.MiddleOf(c.Z) - z;
        return dx * dx + dz * dz;
    }
}
