using System;

namespace Vellevan.Core;

/// <summary>How deep a body stands in liquid, whether a point is under it, and where liquid
/// spreads. Places are fixed point, 65536 to a block; a liquid fills its whole cell.</summary>
public static class Water
{
    /// <summary>How much of a body, from its feet up to its height, stands in liquid (0: dry), and
    /// the liquid at its feet.</summary>
    public static int Wet(World w, in MotionState s, PlayerTuning t, out ushort liquid)
        => Wet(w, s.X, s.Y, s.Z, t.Height, out liquid);

    public static int Wet(World w, long x, long y, long z, int height, out ushort liquid)
    {
        liquid = 0;
        int cx = Fix.Cell(x), cz = Fix.Cell(z);
        if (!w.Liquid(cx, Fix.Cell(y), cz)) return 0;
        liquid = LiquidOf(w, cx, Fix.Cell(y), cz);
        long top = Fix.Of(Fix.Cell(y) + 1);
        while (top - y < height && w.Liquid(cx, Fix.Cell(top), cz)) top += Fix.One;
        return (int)Math.Min(height, top - y);
    }

    /// <summary>Whether a body's eyes are under liquid, and which.</summary>
    public static bool Under(World w, in MotionState m, PlayerTuning t, out ushort liquid)
        => Below(w, m.X, m.Y + t.EyeHeight, m.Z, out liquid);

    /// <summary>Whether a point is under liquid, and which.</summary>
    public static bool Below(World w, long x, long y, long z, out ushort liquid)
    {
        int cx = Fix.Cell(x), cy = Fix.Cell(y), cz = Fix.Cell(z);
        liquid = w.Liquid(cx, cy, cz) ? LiquidOf(w, cx, cy, cz) : (ushort)0;
        return liquid != 0;
    }

    /// <summary>Whether a body stands in a whole block of liquid or more, deep enough to break a fall.</summary>
    public static bool Deep(World w, in MotionState s) => Wet(w, s.X, s.Y, s.Z, Fix.One, out _) >= Fix.One;

    /// <summary>Whether an empty cell fills with liquid, and with which: liquid falls into it from
    /// above, and beside it spreads in only below the level the terrain's water stands at there.</summary>
    public static bool Floods(World w, Terrain terrain, int x, int y, int z, out ushort fill)
    {
        fill = 0;
        if (!w.Inside(x, y, z) || w.Get(x, y, z) != 0) return false;
        ushort above = w.Get(x, y + 1, z);
        if (w.IsLiquid(above)) { fill = above; return true; }
        if (terrain == null || y >= terrain.LiquidAt(x, z, out ushort _)) return false;
        foreach (var (dx, dz) in new[] { (1, 0), (-1, 0), (0, 1), (0, -1) })
        {
            ushort side = w.Get(x + dx, y, z + dz);
            if (w.IsLiquid(side)) { fill = side; return true; }
        }
        return false;
    }

    /// <summary>The liquid of a wet cell: its own, or for a plant growing in water the liquid
    /// standing over it.</summary>
    static ushort LiquidOf(World w, int x, int y, int z)
    {
        ushort kind = w.Get(x, y, z);
        if (w.IsLiquid(kind)) return kind;
        for (int up = y + 1; up <= y + 16 && w.Liquid(x, up, z); up++)
            if (w.IsLiquid(w.Get(x, up, z))) return w.Get(x, up, z);
        return kind;
    }
}
