namespace Vellevan.Core;

/// <summary>
/// A walled way into another world: At is the middle of its mouth's floor, the first cell inside;
/// it runs Long cells in from the side it faces, Across wide and High up. Its other end is the
/// passage of the same name in world To.
/// </summary>
public sealed class Passage
{
    public string Name = "", To = "";
    public Cell At;
    public Facing Facing;
    public int Across, High, Long;

    /// <summary>The cells inside it, lowest corner and highest.</summary>
    public void Inside(out Cell a, out Cell b)
    {
        Out(out int dx, out int dz);
        int x0, z0, wx, wz;
        if (dx == 0) { x0 = At.X - Across / 2; wx = Across; z0 = dz < 0 ? At.Z : At.Z - Long + 1; wz = Long; }
        else { z0 = At.Z - Across / 2; wz = Across; x0 = dx < 0 ? At.X : At.X - Long + 1; wx = Long; }
        a = new Cell(x0, At.Y, z0);
        b = new Cell(x0 + wx - 1, At.Y + High - 1, z0 + wz - 1);
    }

    /// <summary>Whether a point, in blocks, is inside and past the middle of its length.</summary>
    public bool Crossed(double x, double y, double z)
    {
        Inside(out var a, out var b);
        if (x < a.X || x >= b.X + 1 || y < a.Y || y >= b.Y + 1 || z < a.Z || z >= b.Z + 1) return false;
        Out(out int dx, out int dz);
        double deep = dx > 0 ? b.X + 1 - x : dx < 0 ? x - a.X : dz > 0 ? b.Z + 1 - z : z - a.Z;
        return deep > Long / 2.0;
    }

    /// <summary>
    /// The crossing from here to the other end: the two lie over one another, this mouth on its far
    /// end, so going in past the middle here is going out before the middle there.
    /// </summary>
    public Crossing Onto(Passage other)
    {
        Out(out int dx, out int dz);
        other.Out(out int ox, out int oz);
        int turns = 0;
        for (int ix = -dx, iz = -dz; ix != ox || iz != oz; turns++) (ix, iz) = (iz, -ix);
        Inside(out var a, out var b);
        other.Inside(out var oa, out var ob);
        // Twice each middle, so half cells stay whole; the turned middle lands on the other's.
        Crossing.Turn(turns, a.X + b.X + 1, a.Z + b.Z + 1, out double mx, out double mz);
        return new Crossing { Turns = turns, X = (int)(oa.X + ob.X + 1 - mx) / 2, Y = oa.Y - a.Y, Z = (int)(oa.Z + ob.Z + 1 - mz) / 2 };
    }

    /// <summary>The way out of its mouth, one cell, as the map lays it open.</summary>
    void Out(out int dx, out int dz)
    {
        switch (Facing)
        {
            case Facing.North: dx = 0; dz = -1; break;
            case Facing.South: dx = 0; dz = 1; break;
            case Facing.West: dx = -1; dz = 0; break;
            default: dx = 1; dz = 0; break;
        }
    }
}
