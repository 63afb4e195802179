namespace Vellevan.Core;

/// <summary>A creature's footprint in the world, and the rules for moving about on it: where
/// a body of a kind may stand, and where one step from a cell takes it.</summary>
public readonly struct Walker
{
    public readonly World World;

    /// <summary>How many cells the body reaches out to either side of its middle, and how many
    /// it is tall.</summary>
    public readonly int Reach, Tall;
    public readonly bool Jumps;
    public readonly int Climbs;

    /// <summary>The most any step may lower a body by.</summary>
    public const int MostDrop = 3;

    public readonly bool Swims;

    /// <summary>Liquid exists in this world at all.</summary>
    private readonly bool liquids;

    /// <summary>Whether the walker refuses steps that take it from dry ground into water.</summary>
    public readonly bool Dry;
    private readonly bool platforms;

    /// <summary>Every rule of movement, given how the kind moves: whether it jumps, how high a
    /// step it takes and whether it swims.</summary>
    public Walker(World world, AnimalDef kind, bool dry = false)
    {
        Dry = dry && world.AnyLiquid;
        World = world;
        // Half a block is taken off before rounding up, since the middle cell already holds that
        // much: a half width of 0.5 reaches 0 cells, 0.6 reaches 1.
        Reach = Math.Max(0, kind.HalfWidth - 32768 + 65536 - 1 >> 16);
        // Height rounds up to whole cells, and at least one.
        Tall = Math.Max(1, kind.Height + 65536 - 1 >> 16);
        Jumps = kind.Jumps;
        // Climbing height rounds down: a step of 1.9 blocks climbs one cell.
        Climbs = Math.Max(0, kind.Steps >> 16);
        Swims = kind.Swims;
        liquids = world.AnyLiquid;
        platforms = world.Platforms is { Count: > 0 };
    }

    public bool Free(int x, int y, int z)
    {
        for (int dy = 0; dy < Tall; dy++)
            for (int dx = -Reach; dx <= Reach; dx++)
                for (int dz = -Reach; dz <= Reach; dz++)
                    if (World.Solid(x + dx, y + dy, z + dz)
                     || platforms && World.Platforms.InWay(x + dx, y + dy, z + dz))
                        return false;
        return true;
    }

    /// <summary>What stepping there would kill: a zone that kills, or a liquid that kills or
    /// harms at the feet or just above them.</summary>
    private bool Kills(int x, int y, int z)
        => World.EffectsAt(new Cell(x, y, z)).HasFlag(ZoneEffect.Kill)
           || liquids && (Harms(x, y, z) || Harms(x, y + 1, z));

    private bool Harms(int x, int y, int z)
    {
        var def = World.Defs.Block(World.Get(x, y, z));
        return def.Shape == BlockShape.Liquid && (def.Kills || def.Hurts > 0);
    }

    /// <summary>Something a body stands on: land, or liquid for a swimmer.</summary>
    private bool Ground(int x, int y, int z) => World.Solid(x, y, z) || Swims && liquids && World.Liquid(x, y, z);

    /// <summary>Liquid two cells deep at a cell, for a kind that does not swim.</summary>
    private bool Deep(int x, int y, int z) => liquids && !Swims && World.Liquid(x, y, z) && World.Liquid(x, y + 1, z);

    /// <summary>Whether a body may be standing with its feet at that cell.</summary>
    public bool Stands(int x, int y, int z) => Free(x, y, z) && Ground(x, y - 1, z) && !Kills(x, y, z) && !Deep(x, y, z);

    public bool Stands(Cell c) => Stands(c.X, c.Y, c.Z);

    /// <summary>The first cell at or below a position, within the most a step may drop, that the
    /// body could stand in. False when there is none.</summary>
    public bool Ground(int x, int y, int z, out Cell standing)
    {
        for (int d = 0; d <= MostDrop; d++)
            if (Stands(x, y - d, z)) { standing = new(x, y - d, z); return true; }
        standing = new(x, y, z);
        return false;
    }

    /// <summary>Whether the feet at that cell are in liquid or standing on it.</summary>
    public bool Wet(int x, int y, int z)
        => liquids && (Water.Wet(World, ((long)x << 16) + 32768, (long)y << 16,
                             ((long)z << 16) + 32768, 65536, out _) > 0
                       || World.Liquid(x, y - 1, z));

    public bool Wet(Cell c) => Wet(c.X, c.Y, c.Z);

    /// <summary>One step along the horizontal axes. Straight ahead it walks on, walks down to
    /// the first floor within the most a step may drop, or climbs up; a diagonal is a move only
    /// when both the cells it passes by are clear. A dry walker also refuses a step from dry
    /// ground into water.</summary>
    public bool Step(Cell from, int dx, int dz, out Cell to)
    {
        if (!StepAny(from, dx, dz, out to)) return false;
        // A failed dry step leaves to at from, so a caller never sees the refused cell.
        if (Dry && Wet(to) && !Wet(from)) { to = from; return false; }
        return true;
    }

    private bool StepAny(Cell from, int dx, int dz, out Cell to)
    {
        to = from;
        int x = from.X + dx, z = from.Z + dz;
        int y = from.Y;
        if (dx != 0 && dz != 0)
        {
            // A diagonal stays level and needs both cells round the corner clear.
            if (!Stands(x, y, z) || !Free(from.X + dx, y, from.Z) || !Free(from.X, y, from.Z + dz))
                return false;
            to = new(x, y, z);
            return true;
        }

        if (Free(x, y, z))
        {
            // Walking down: the first floor within the most a step may drop, clear overhead
            // down to the cell standing on it.
            for (int d = 0; d <= MostDrop; d++)
            {
                // Every cell passed on the way down must be clear; one blocked cell ends the drop.
                if (d > 0 && !Free(x, y - d, z)) return false;
                if (Ground(x, y - d - 1, z))
                {
                    if (Kills(x, y - d, z) || Deep(x, y - d, z)) return false;
                    to = new(x, y - d, z);
                    return true;
                }
            }
            return false;
        }

        if (Climbs <= 1)
        {
            // A kind that jumps or steps a block climbs one block up.
            if (Jumps || Climbs >= 1)
                if (World.Solid(x, y, z) && Free(x, y + 1, z) && Free(from.X, y + 1, from.Z)
                 && !Kills(x, y + 1, z) && !Deep(x, y + 1, z))
                { to = new(x, y + 1, z); return true; }
            return false;
        }

        // A kind that steps higher climbs to the first level above its feet open enough for it.
        for (int dy = 1; dy <= Climbs; dy++)
            if (Free(x, y + dy, z))
            {
                // The first open level must sit right on the block climbed onto, with room above
                // the start cell, or the step fails rather than looking higher.
                if (!World.Solid(x, y + dy - 1, z) || !Free(from.X, y + dy, from.Z)
                 || Kills(x, y + dy, z) || Deep(x, y + dy, z)) return false;
                to = new(x, y + dy, z);
                return true;
            }
        return false;
    }
}
