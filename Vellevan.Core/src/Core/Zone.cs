namespace Vellevan.Core;

/// <summary>A named box of the map with rules of its own: what may be done in it and by which
/// team, what it does to those inside, its physics and air, and how it is drawn. Min and Max are
/// the cells it covers, both inclusive; a zone placed or moved finer than its cells keeps its own
/// box as well.</summary>
public sealed class Zone
{
    public string Name = "";
    public string Tag = "";

    /// <summary>Whether the zone came with a site's copy.</summary>
    public bool Copy;

    public Cell Min, Max;
    public ZoneEffect Effects;

    /// <summary>The team the zone is for; a negative team is every team.</summary>
    public int Team = -1;

    /// <summary>What it takes off or gives those inside.</summary>
    public double Hurt, Heal;

    /// <summary>How things move inside it; null is as everywhere else.</summary>
    public Physics Physics;

    public MoodChange Air;
    public ZoneShow Show;
    public bool Shown;

    /// <summary>The colour it is drawn in, 0xRRGGBB, or the block it is drawn of.</summary>
    public int Colour;
    public ushort Block;

    /// <summary>The move it is on, or null.</summary>
    public ZoneMove Move;

    private ZoneBox box;

    /// <summary>Whether it was placed by a box of its own rather than by its cells.</summary>
    public bool Fine { get; private set; }

    /// <summary>Where it is, in world units.</summary>
    public ZoneBox Box => Fine ? box : ZoneBox.OfCells(Min, Max);

    /// <summary>Puts the zone at a box, and its cells at those the box covers.</summary>
    public void Place(ref ZoneBox to)
    {
        box = to;
        Fine = true;
        to.Cells(out Min, out Max);
    }

    /// <summary>Puts a moving zone where its move has it at a tick, and gives its box.</summary>
    public ZoneBox At(uint tick)
    {
        if (Move != null)
        {
            ZoneBox now = Move.At(tick);
            Place(ref now);
        }
        return Box;
    }

    public bool Contains(Cell c)
        => c.X >= Min.X && c.X <= Max.X && c.Y >= Min.Y && c.Y <= Max.Y && c.Z >= Min.Z && c.Z <= Max.Z;

    /// <summary>Whether a place in world units lies inside.</summary>
    public bool Contains(long x, long y, long z) => Box.Holds(x, y, z);
}
