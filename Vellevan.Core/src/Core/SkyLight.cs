using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Vellevan.Core;

/// <summary>
/// The sky's light in a world, 0 (dark) to 15 (open sky), worked out one 16 × 16 column at a
/// time on first need. Sky light falls straight down through air, loses one level in each block
/// that is neither air nor opaque (leaves, glass, liquid), stops at opaque blocks, and spreads
/// sideways and up losing one level a step (two into such a block).
/// </summary>
public sealed class SkyLight
{
    public const int Full = 15;
    /// <summary>How far light from outside a column can reach into it.</summary>
    public const int Reach = Full - 1;
    /// <summary>Columns worked out, and the milliseconds that took, over every world.</summary>
    public static long Worked;
    public static double WorkedMs;

    private readonly World world;
    private readonly Dictionary<long, Column> columns = new Dictionary<long, Column>();

    public SkyLight(World world)
    {
        this.world = world;
        world.ColumnDropped += (cx, cz) => { lock (columns) columns.Remove(Worlds.ColumnKey(cx, cz)); };
    }

    public bool Inside(int x, int y, int z) => world.Inside(x, y, z);

    /// <summary>Whether a column's light is worked out already.</summary>
    public bool Has(int cx, int cz) { lock (columns) return columns.ContainsKey(Worlds.ColumnKey(cx, cz)); }

    /// <summary>The level at a cell: air outside the world and above it is open sky, below it dark.</summary>
    public int Level(int x, int y, int z)
    {
        if (y < 0) return 0;
        if (y >= world.SizeY || (uint)x >= (uint)world.SizeX || (uint)z >= (uint)world.SizeZ) return Full;
        return For(x >> 4, z >> 4).Level(x, y, z);
    }

    /// <summary>A column's light with a one-block border round it, worked out if it isn't yet
    /// (reading the world, so on the thread that owns it).</summary>
    public Column For(int cx, int cz)
    {
        lock (columns) if (columns.TryGetValue(Worlds.ColumnKey(cx, cz), out var had)) return had;
        var stamp = Stopwatch.GetTimestamp();
        var made = new Column(world, cx, cz);
        lock (columns)
        {
            columns[Worlds.ColumnKey(cx, cz)] = made;
            Worked++;
            WorkedMs += (Stopwatch.GetTimestamp() - stamp) * 1000.0 / Stopwatch.Frequency;
        }
        return made;
    }

    /// <summary>A cell changed: every column whose light it can touch is worked out again on next need.</summary>
    public void Changed(int x, int y, int z)
    {
        lock (columns)
            for (var cz = (z - Reach - 17) >> 4; cz <= (z + Reach + 1) >> 4; cz++)
            for (var cx = (x - Reach - 17) >> 4; cx <= (x + Reach + 1) >> 4; cx++)
                columns.Remove(Worlds.ColumnKey(cx, cz));
    }

    /// <summary>
    /// The levels of an 18 × 18 area: a 16 × 16 column and one block round it, starting at X, Z.
    /// Columns are numbered dx + dz · 18. Above its Top and its highest dimming block a column is
    /// open sky.
    /// </summary>
    public sealed class Column
    {
        public const int Across = 18, Area = Across * Across;
        public readonly int X, Z;
        /// <summary>The highest opaque cell of each column (-1: none), and how many opaque cells run down from it.</summary>
        public readonly int[] Top = new int[Area], Solid = new int[Area];
        /// <summary>The blocks that dim the light without stopping it.</summary>
        public readonly Dimming Dims = new Dimming();
        private readonly byte[][] levels = new byte[Area][];

        internal Column(World world, int cx, int cz)
        {
            X = (cx << 4) - 1; Z = (cz << 4) - 1;
            // The work area: this area and as far round it as light can come from.
            const int wide = Across + 2 * Reach;
            int x0 = X - Reach, z0 = Z - Reach, px0 = x0 >> 4, pz0 = z0 >> 4;
            int pxs = ((x0 + wide - 1) >> 4) - px0 + 1, pzs = ((z0 + wide - 1) >> 4) - pz0 + 1;
            int piecesY = (world.SizeY + 15) >> 4, high = 0;
            var tables = new byte[pxs * pzs * piecesY][];
            var buffer = new byte[4096];
            for (var pz = 0; pz < pzs; pz++)
            for (var px = 0; px < pxs; px++)
            for (var py = 0; py < piecesY; py++)
            {
                if (!world.PieceToLight(px0 + px, py, pz0 + pz, buffer)) continue;
                tables[(px + pz * pxs) * piecesY + py] = buffer;
                buffer = new byte[4096];
                high = Math.Max(high, Math.Min(world.SizeY, (py + 1) << 4));
            }
            // 2: opaque, 1: dimming, 0: air; the cells indexed y + high · (dx + wide · dz).
            var pass = new byte[wide * wide * high];
            var level = new byte[pass.Length];
            for (var dz = 0; dz < wide; dz++)
            for (var dx = 0; dx < wide; dx++)
            {
                int x = x0 + dx, z = z0 + dz, at = high * (dx + wide * dz), lit = Full;
                int piece = (((x >> 4) - px0) + ((z >> 4) - pz0) * pxs) * piecesY;
                for (var y = high - 1; y >= 0; y--)
                {
                    var table = tables[piece + (y >> 4)];
                    var p = table == null ? (byte)0 : table[(x & 15) | ((z & 15) << 4) | ((y & 15) << 8)];
                    pass[at + y] = p;
                    lit = p == 2 ? 0 : lit - p;
                    if (lit < 0) lit = 0;
                    level[at + y] = (byte)lit;
                }
            }
            // Spreading sideways and up from every lit cell.
            var queue = new Queue<int>();
            for (var i = 0; i < level.Length; i++) if (level[i] > 1) queue.Enqueue(i);
            var steps = new[] { 1, -1, high, -high, high * wide, -high * wide };
            while (queue.Count > 0)
            {
                var i = queue.Dequeue();
                int y = i % high, dx = i / high % wide, dz = i / high / wide;
                foreach (var step in steps)
                {
                    if (step == 1 && y == high - 1 || step == -1 && y == 0 || step == high && dx == wide - 1
                        || step == -high && dx == 0 || step == high * wide && dz == wide - 1 || step == -high * wide && dz == 0) continue;
                    var n = i + step;
                    if (pass[n] == 2) continue;
                    var lit = level[i] - 1 - pass[n];
                    if (lit <= level[n]) continue;
                    level[n] = (byte)lit;
                    if (lit > 1) queue.Enqueue(n);
                }
            }
            for (var c = 0; c < Area; c++)
            {
                var at = high * (c % Across + Reach + wide * (c / Across + Reach));
                int top = -1, dim = -1, solid = 0;
                for (var y = high - 1; y >= 0; y--)
                {
                    if (pass[at + y] == 2) { if (top < 0) top = y; if (top - solid == y) solid++; }
                    else if (pass[at + y] == 1 && dim < 0) dim = y;
                }
                Top[c] = top; Solid[c] = solid; Dims.High[c] = dim;
                levels[c] = new ArraySegment<byte>(level, at, Math.Max(top, dim) + 1).ToArray();
            }
        }

        private int At(int column, int y)
        {
            var l = levels[column];
            return y < 0 ? 0 : y < l.Length ? l[y] : Full;
        }

        /// <summary>The level at a cell of the area, -1 outside it.</summary>
        public int Level(int x, int y, int z)
        {
            int dx = x - X, dz = z - Z;
            return (uint)dx >= Across || (uint)dz >= Across ? -1 : At(dx + dz * Across, y);
        }

        /// <summary>Copies count levels of a column, from fromY up, into an array at a stride.</summary>
        public void Levels(int column, int fromY, int count, byte[] into, int at, int stride)
        {
            for (var i = 0; i < count; i++) into[at + i * stride] = (byte)At(column, fromY + i);
        }
    }

    public sealed class Dimming
    {
        internal readonly int[] High = new int[Column.Area];
        /// <summary>The highest dimming cell of a column, -1 for none.</summary>
        public int Highest(int column) => High[column];
    }
}
