/*
 * Holds the platforms and answers collision questions about them one tick at a time. At caches
 * each platform's offset and its change since the tick before. Meets, Sweep, Clearance and Under
 * then test axis-aligned boxes in fixed point (65536 per block) against the solid forms in the
 * platforms' cells. They share Local, which places a platform in the world and narrows a box to
 * the platform cells it covers. Skip leaves one platform out of Meets and Sweep, and every At
 * resets it.
 */
namespace Vellevan.Core;

public sealed class Platforms
{
    /// <summary>
    /// Size of the per-tick caches; At fills only the first Most platforms.
    /// </summary>
    public const int Most = 8;
    public const int ContentLevel = 68;

    public readonly System.Collections.Generic.List<Platform> List = new();
    /// <summary>
    /// Index left out of Meets, unless only is given, and out of Sweep; -1 means none.
    /// </summary>
    public int Skip = -1;

    public int Count => List.Count;

    public Platform this[int i] => List[i];

    public Platform Find(string name) => List.Find(p => p.Name == name);
    /// <summary>
    /// Offsets at the cached tick, in fixed point.
    /// </summary>
    long[] ox = new long[Most], oy = new long[Most], oz = new long[Most];
    /// <summary>
    /// Change in offset since the tick before, narrowed by Fix.Small.
    /// </summary>
    int[] dx = new int[Most], dy = new int[Most], dz = new int[Most];
    /// <summary>
    /// The last tick passed to At; while it is 0, Meets and Sweep report nothing.
    /// </summary>
    public uint Seen;

    (Cell Low, Cell High)[] ways;
    /// <summary>
    /// The tick the caches hold, or 0 when they must be refilled; tick 0 itself is never cached.
    /// </summary>
    uint cached;

    /// <summary>
    /// Prepares only the platforms not yet prepared for this rate, then drops the caches.
    /// </summary>
    public void Prepare(int tickRate)
    {
        foreach (Platform p in List)
            if (!p.PreparedFor(tickRate)) p.Prepare(tickRate);
        cached = 0;
    }

    public void At(uint tick)
    {
        Seen = tick;
        Skip = -1;
        // Tick 0 has no tick before it to measure from, so the caches stay as they were; Seen and
        // Skip are still set.
        if (tick == 0 || cached == tick) return;

        for (int i = 0; i < List.Count && i < Most; i++)
        {
            List[i].OffsetAt(tick, out ox[i], out oy[i], out oz[i]);
            List[i].OffsetAt(tick - 1, out long px, out long py, out long pz);
            dx[i] = Fix.Small(ox[i] - px);
            dy[i] = Fix.Small(oy[i] - py);
            dz[i] = Fix.Small(oz[i] - pz);
        }

        cached = tick;
    }

    /// <summary>
    /// Meaningful only for an index below Most, after At.
    /// </summary>
    public void Moved(int i, out int x, out int y, out int z)
    {
        x = dx[i];
        y = dy[i];
        z = dz[i];
    }

    public void Offset(int i, out long x, out long y, out long z)
    {
        x = ox[i];
        y = oy[i];
        z = oz[i];
    }

    /// <summary>
    /// Rebuilds the boxes for every platform's path; InWay builds them on first use and keeps them
    /// until this runs again.
    /// </summary>
    public void Ways()
    {
        var all = new System.Collections.Generic.List<(Cell Low, Cell High)>();
        foreach (Platform p in List) p.Way(all);
        ways = all.ToArray();
    }

    /// <summary>
    /// True when the cell lies in any box a platform can pass through, which spans its full size at
    /// both ends of every leg.
    /// </summary>
    public bool InWay(int x, int y, int z)
    {
        if (ways == null) Ways();

        foreach (var (low, high) in ways)
            if (x >= low.X && x <= high.X && y >= low.Y && y <= high.Y && z >= low.Z && z <= high.Z)
                return true;
        return false;
    }

    public bool InWay(Cell c) => InWay(c.X, c.Y, c.Z);

    /// <summary>
    /// Places platform i at its cached offset, with Min cells shifted into fixed point, and clips
    /// the box to the platform's cells. A box that only touches a face is rejected. The upper ends
    /// use x1 - 1, so a box ending exactly on a cell boundary leaves out the next cell: x1 - bx =
    /// 131072 gives cell 1, not 2.
    /// </summary>
    bool Local(int i, long x0, long x1, long y0, long y1, long z0, long z1,
        out int cx0, out int cx1, out int cy0, out int cy1, out int cz0, out int cz1,
        out long bx, out long by, out long bz)
    {
        Platform p = List[i];
        bx = ((long)p.Min.X << 16) + ox[i];
        by = ((long)p.Min.Y << 16) + oy[i];
        bz = ((long)p.Min.Z << 16) + oz[i];
        cx0 = cx1 = cy0 = cy1 = cz0 = cz1 = 0;

        if (x1 <= bx || y1 <= by || z1 <= bz) return false;
        if (x0 >= bx + ((long)p.SizeX << 16) || y0 >= by + ((long)p.SizeY << 16)
            || z0 >= bz + ((long)p.SizeZ << 16)) return false;

        cx0 = System.Math.Max(0, Fix.Cell(x0 - bx));
        cx1 = System.Math.Min(p.SizeX - 1, Fix.Cell(x1 - 1 - bx));
        cy0 = System.Math.Max(0, Fix.Cell(y0 - by));
        cy1 = System.Math.Min(p.SizeY - 1, Fix.Cell(y1 - 1 - by));
        cz0 = System.Math.Max(0, Fix.Cell(z0 - bz));
        cz1 = System.Math.Min(p.SizeZ - 1, Fix.Cell(z1 - 1 - bz));
        return cx0 <= cx1 && cy0 <= cy1 && cz0 <= cz1;
    }

    /// <summary>
    /// True when the box overlaps solid matter on any platform. Given only, just that platform is
    /// tested, even when it is Skip. Intervals are half-open, so touching faces do not meet.
    /// </summary>
    public bool Meets(World w, long x0, long x1, long y0, long y1, long z0, long z1, int only = -1)
    {
        if (Seen == 0 || x1 <= x0 || y1 <= y0 || z1 <= z0) return false;

        for (int i = 0; i < List.Count; i++)
        {
            if (only >= 0 ? i != only : i == Skip) continue;
            if (!Local(i, x0, x1, y0, y1, z0, z1, out int cx0, out int cx1, out int cy0, out int cy1,
                    out int cz0, out int cz1, out long baseX, out long baseY, out long baseZ)) continue;

            Platform p = List[i];
            for (int y = cy0; y <= cy1; y++)
                for (int z = cz0; z <= cz1; z++)
                    for (int x = cx0; x <= cx1; x++)
                    {
                        Form f = w.Form(p.FormIn(x, y, z));
                        if (!f.Solid) continue;

                        long px = baseX + ((long)x << 16);
                        long py = baseY + ((long)y << 16);
                        long pz = baseZ + ((long)z << 16);
                        // A solid form with no boxes fills its whole cell, and Local has already
                        // made sure the box reaches into that cell.
                        if (f.Boxes == null) return true;

                        // Box corners count sixteenths of a block, 4096 fixed-point units each.
                        foreach (Box b in f.Boxes)
                            if (px + b.X0 * 4096 < x1 && px + b.X1 * 4096 > x0
                                && py + b.Y0 * 4096 < y1 && py + b.Y1 * 4096 > y0
                                && pz + b.Z0 * 4096 < z1 && pz + b.Z1 * 4096 > z0)
                                return true;
                    }
        }

        return false;
    }

    /// <summary>
    /// Shortens a move of distance along axis (0 x, 1 y, 2 z) so the box stops at the first solid
    /// face ahead, and sets hit when it does; hit is never cleared here. Matter already overlapping
    /// the box along the moving axis is passed over. Moving up from hi = 100000 by 20000, with a
    /// face at 110000, leaves 10000.
    /// </summary>
    public int Sweep(World w, int axis, int distance, long x0, long x1, long y0, long y1, long z0, long z1, ref bool hit)
    {
        if (Seen == 0 || distance == 0) return distance;

        long lo = axis == 0 ? x0 : axis == 1 ? y0 : z0;
        long hi = axis == 0 ? x1 : axis == 1 ? y1 : z1;

        long sx0 = x0, sx1 = x1, sy0 = y0, sy1 = y1, sz0 = z0, sz1 = z1;
        // The box is stretched over the whole move, so Local finds every cell the move could
        // reach.
        if (distance > 0)
        {
            if (axis == 0) sx1 += distance;
            else if (axis == 1) sy1 += distance;
            else sz1 += distance;
        }
        else if (axis == 0) sx0 += distance;
        else if (axis == 1) sy0 += distance;
        else sz0 += distance;

        for (int i = 0; i < List.Count; i++)
        {
            if (i == Skip) continue;
            if (!Local(i, sx0, sx1, sy0, sy1, sz0, sz1, out int cx0, out int cx1, out int cy0, out int cy1,
                    out int cz0, out int cz1, out long baseX, out long baseY, out long baseZ)) continue;

            Platform p = List[i];
            for (int y = cy0; y <= cy1; y++)
                for (int z = cz0; z <= cz1; z++)
                    for (int x = cx0; x <= cx1; x++)
                    {
                        Form f = w.Form(p.FormIn(x, y, z));
                        if (!f.Solid) continue;

                        long px = baseX + ((long)x << 16);
                        long py = baseY + ((long)y << 16);
                        long pz = baseZ + ((long)z << 16);
                        int boxes = f.Boxes == null ? 1 : f.Boxes.Length;

                        for (int k = 0; k < boxes; k++)
                        {
                            long bx0, by0, bz0, bx1, by1, bz1;
                            if (f.Boxes == null)
                            {
                                bx0 = px;
                                by0 = py;
                                bz0 = pz;
                                bx1 = px + 65536L;
                                by1 = py + 65536L;
                                bz1 = pz + 65536L;
                            }
                            else
                            {
                                Box b = f.Boxes[k];
                                bx0 = px + b.X0 * 4096;
                                by0 = py + b.Y0 * 4096;
                                bz0 = pz + b.Z0 * 4096;
                                bx1 = px + b.X1 * 4096;
                                by1 = py + b.Y1 * 4096;
                                bz1 = pz + b.Z1 * 4096;
                            }

                            // Only matter overlapping the unmoved box on the other two axes can be
                            // struck.
                            if (axis != 0 && !(bx0 < x1 && bx1 > x0)) continue;
                            if (axis != 1 && !(by0 < y1 && by1 > y0)) continue;
                            if (axis != 2 && !(bz0 < z1 && bz1 > z0)) continue;

                            long near = axis == 0 ? bx0 : axis == 1 ? by0 : bz0;
                            long far = axis == 0 ? bx1 : axis == 1 ? by1 : bz1;

                            if (distance > 0)
                            {
                                if (near >= hi && near - hi < distance)
                                {
                                    // The gap is smaller than distance, so it fits in an int.
                                    distance = (int)(near - hi);
                                    hit = true;
                                }
                            }
                            else if (far <= lo && far - lo > distance)
                            {
                                distance = (int)(far - lo);
                                hit = true;
                            }
                        }
                    }
        }

        return distance;
    }

    /// <summary>
    /// Finds how far the box must move along axis, toward sign, to leave all the solid matter of
    /// platform i it overlaps. Going positive that is far - lo, going negative hi - near, and 0 if
    /// it overlaps nothing. With lo = 100000 against a box ending at 131072, it needs 31072.
    /// </summary>
    public long Clearance(World w, int i, int axis, int sign, long x0, long x1, long y0, long y1, long z0, long z1)
    {
        if (!Local(i, x0, x1, y0, y1, z0, z1, out int cx0, out int cx1, out int cy0, out int cy1,
                out int cz0, out int cz1, out long baseX, out long baseY, out long baseZ)) return 0;

        Platform p = List[i];
        long most = 0;
        long lo = axis == 0 ? x0 : axis == 1 ? y0 : z0;
        long hi = axis == 0 ? x1 : axis == 1 ? y1 : z1;

        for (int y = cy0; y <= cy1; y++)
            for (int z = cz0; z <= cz1; z++)
                for (int x = cx0; x <= cx1; x++)
                {
                    Form f = w.Form(p.FormIn(x, y, z));
                    if (!f.Solid) continue;

                    long px = baseX + ((long)x << 16);
                    long py = baseY + ((long)y << 16);
                    long pz = baseZ + ((long)z << 16);
                    int boxes = f.Boxes == null ? 1 : f.Boxes.Length;

                    for (int k = 0; k < boxes; k++)
                    {
                        long bx0, by0, bz0, bx1, by1, bz1;
                        if (f.Boxes == null)
                        {
                            bx0 = px;
                            by0 = py;
                            bz0 = pz;
                            bx1 = px + 65536L;
                            by1 = py + 65536L;
                            bz1 = pz + 65536L;
                        }
                        else
                        {
                            Box b = f.Boxes[k];
                            bx0 = px + b.X0 * 4096;
                            by0 = py + b.Y0 * 4096;
                            bz0 = pz + b.Z0 * 4096;
                            bx1 = px + b.X1 * 4096;
                            by1 = py + b.Y1 * 4096;
                            bz1 = pz + b.Z1 * 4096;
                        }

                        if (bx0 < x1 && bx1 > x0 && by0 < y1 && by1 > y0 && bz0 < z1 && bz1 > z0)
                        {
                            long near = axis == 0 ? bx0 : axis == 1 ? by0 : bz0;
                            long far = axis == 0 ? bx1 : axis == 1 ? by1 : bz1;
                            most = System.Math.Max(most, sign > 0 ? far - lo : hi - near);
                        }
                    }
                }

        return most;
    }

    /// <summary>
    /// Finds the first platform with solid matter in the one-unit slab just below y0, and returns
    /// its index plus 1, so 0 means none. Each platform is tested alone through only, so Skip does
    /// not hide it.
    /// </summary>
    public byte Under(World w, long x0, long x1, long y0, long z0, long z1)
    {
        for (int i = 0; i < List.Count; i++)
            if (Meets(w, x0, x1, y0 - 1, y0, z0, z1, i))
                return (byte)(i + 1);
        return 0;
    }

    /// <summary>
    /// Clears the cache so the next At recomputes, even for the same tick.
    /// </summary>
    public void Take(int i, in PlatformRun run)
    {
        List[i].Take(run);
        cached = 0;
    }
}
