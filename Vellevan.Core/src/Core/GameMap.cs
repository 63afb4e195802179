namespace Vellevan.Core;

/// <summary>A map to play on: the world, and what a match needs beside it: spawn
/// points, wild animals, generators and where they stand, passages, and the recipe
/// the ground is made from.</summary>
public sealed class GameMap
{
    /// <summary>The world the match plays in.</summary>
    public readonly World World;

    /// <summary>
    /// The spawn points a match starts players at, each with a place, a facing, a team and an
    /// optional name.
    /// </summary>
    public readonly List<Spawn> Spawns = new();
    /// <summary>The ground recipe, and every edit made to the map as a recipe step.
    /// Handed to the world; what <see cref="GroundAt"/>, <see cref="SolidAt"/> and
    /// <see cref="SpawnOn"/> measure is made from it.</summary>
    public readonly MapRecipe Recipe = new();
    /// <summary>The wild animals that start in the world.</summary>
    public readonly List<PlacedAnimal> Animals = new();
    // Limits of one map.
    public const int MostGenerators = 32;
    public const int MostPassages = 64;

    public readonly List<Generator> Generators = new();
    /// <summary>Where each generator stands, with what it is made of.</summary>
    public readonly List<SiteCopy> Sites = new();
    /// <summary>
    /// Passages between generators; a passage names its generator, which FindGenerator looks up.
    /// </summary>
    public readonly List<Passage> Passages = new();
    /// <summary>A second lazy world that answers questions about the ground while the
    /// map is being built, so asking does not make the main world's columns. It keeps
    /// only the columns asked of last.</summary>
    private World probe;
    private bool built;
    // how many columns the probe keeps before it drops the one asked of longest ago.
    public const int ProbeColumns = 256;
    /// <summary>
    /// When set, the main world answers ground questions during building, so each column asked of
    /// is made in it for good.
    /// </summary>
    public static bool ProbeOff;

    /// <summary>
    /// Columns of the probe, the one asked of last first; the last node is the one dropped when
    /// more than ProbeColumns are made.
    /// </summary>
    private readonly LinkedList<int> probeOrder = new();
    /// <summary>
    /// Column key to its node in probeOrder, so marking a column as asked of last does not search
    /// the list.
    /// </summary>
    private readonly Dictionary<int, LinkedListNode<int>> probeNodes = new();

    public GameMap(int sizeX, int sizeY, int sizeZ, Definitions defs, Terrain terrain = null)
    {
        World = new World(sizeX, sizeY, sizeZ, defs);
        World.Recipe = Recipe;
        Recipe.Terrain = terrain;
        // Only a map with terrain makes its columns lazily; without terrain the world stays whole
        // and steps are laid over all of it.
        if (terrain != null) World.MakeLazy(Recipe);
    }

    public List<Zone> Zones => World.Zones;
    // Named places a player stands by.
    public List<Mark> Marks => World.Marks;
    public List<Keeper> Keepers => World.Keepers;

    /// <summary>The generator with that name, or null if the map has none by it: what a
    /// map's passage list points at.</summary>
    public Generator FindGenerator(string name) => Generators.Find(g => g.Name == name);

    /// <summary>The keeper with that name, or null.</summary>
    public Keeper FindKeeper(string name) => Keepers.Find(k => k.Name == name);
    /// <summary>Places a mark: sets its block in the map and keeps it by name, with
    /// its kind, its team and whether it can be used.</summary>
    public Mark AddMark(string name, Cell at, ushort block, int team, bool usable = false)
    {
        // Marks share the passage limit, so a map holds at most 64 of them.
        if (Marks.Count >= MostPassages) throw new InvalidOperationException($"a map has at most {MostPassages} marks");
        if (!World.Inside(at)) throw new ArgumentException($"mark '{name}' at {at} is outside the world");
        if (block == 0) throw new ArgumentException($"mark '{name}' needs a kind of block");
        Set(at.X, at.Y, at.Z, block);
        var m = new Mark { Name = name ?? "", Cell = at, Block = block, Team = team, Usable = usable };
        Marks.Add(m);
        return m;
    }

    /// <summary>The mark with that name, or null.</summary>
    public Mark FindMark(string name)
    {
        foreach (var m in Marks) if (m.Name == name) return m;
        return null;
    }

    /// <summary>Sets a block in the map and records it in the recipe; columns already
    /// made, in the world or in the probe, get it at once. Outside the world is
    /// nothing.</summary>
    public void Set(int x, int y, int z, ulong value)
    {
        if (!World.Inside(x, y, z)) return;
        // The block is settled against what the asked world holds around the cell before it is
        // recorded, so the recipe, the world and the probe all store the same settled value.
        value = Edits.Settled(Asked(x, z), new Cell(x, y, z), value);
        Recipe.Set(x, y, z, value);
        // Columns are 16 blocks wide, so x >> 4 is the column; for x = 37 that is column 2. A
        // column not yet made gets the block from the recipe when it is made.
        if (World.ColumnMade(x >> 4, z >> 4)) World.SetMap(x, y, z, value);
        if (probe != null && probe.ColumnMade(x >> 4, z >> 4)) probe.SetMap(x, y, z, value);
    }

    /// <summary>Fills a box of the map with one block: as one recipe step, or cell by
    /// cell when the block's shape has to be settled in place.</summary>
    public void Fill(int x0, int y0, int z0, int x1, int y1, int z1, ulong value)
    {
        if (x0 > x1 || y0 > y1 || z0 > z1) return;
        // World.Normal is applied before reading the block's form and shape, so the shape check
        // sees the normalized value.
        var f = World.Form(World.FormOf(World.Normal(value)));
        // a shaped block with no shape chosen yet is settled cell by cell.
        if (f.Shape != null && BlockValue.Shape(World.Normal(value)) == 0 && f.Partner == 0 && f.Boxes != null)
            for (int y = y0; y <= y1; y++) for (int z = z0; z <= z1; z++) for (int x = x0; x <= x1; x++) Set(x, y, z, value);
        else Lay(Recipe.Fill(x0, y0, z0, x1, y1, z1, value));
    }

    /// <summary>Lays a recipe step into the world: a lazy world, and the probe, get it
    /// in the columns already made, and the rest get it when they are made.</summary>
    private void Lay(MapRecipe.Step s)
    {
        if (World.Lazy)
        {
            // In a lazy world only made columns take the step now; MakeColumn replays it for the
            // rest, so laying it over the whole world would make columns early.
            MapRecipe.LayIntoMade(World, s);
            if (probe != null) MapRecipe.LayIntoMade(probe, s);
        }
        else MapRecipe.Lay(World, s, 0, 0, World.SizeX - 1, World.SizeZ - 1);
    }

    /// <summary>Raises an oval island up to a height: the top layer of the surface
    /// block, two layers of the under block, the core block below.</summary>
    public void Island(int cx, int cz, int rx, int rz, int top, ushort surface, ushort under, ushort core)
        => Lay(Recipe.Island(cx, cz, rx, rz, top, surface, under, core));

    /// <summary>Fills one column of blocks from bottom to top.</summary>
    public void Pillar(int x, int z, int bottom, int top, ushort block)
        => Fill(x, bottom, z, x, top, z, block);

    /// <summary>Cuts the blocks of a box out of the map into a platform that moves
    /// between its stops. Returns null for an inverted box or one with nothing in it.</summary>
    public Platform CutPlatform(string name, int x0, int y0, int z0, int x1, int y1, int z1,
        int[] stopX, int[] stopY, int[] stopZ, int speed, int rest, PlatformLoop loop, bool running)
    {
        if (x0 > x1 || y0 > y1 || z0 > z1) return null;
        var etc = new Platform
        {
            Name = name ?? "", Min = new Cell(x0, y0, z0),
            SizeX = x1 - x0 + 1, SizeY = y1 - y0 + 1, SizeZ = z1 - z0 + 1,
            StopX = stopX, StopY = stopY, StopZ = stopZ,
            Speed = speed, Rest = rest, Loop = loop,
            Run = new PlatformRun { Start = 0, Going = running },
        };
        etc.Values = new ulong[etc.Cells];
        etc.Forms = new ushort[etc.Cells];
        var any = false;
        // Cells are stored x fastest, then z, then y: a box 2 by 3 by 4 keeps cell (x0 + 1, y0 +
        // 2, z0 + 1) at index 1 + 1 * 2 + 2 * 2 * 3 = 15.
        for (int i = 0, y = y0; y <= y1; y++)
            for (int z = z0; z <= z1; z++)
                for (int x = x0; x <= x1; x++, i++)
                {
                    var c = new Cell(x, y, z);
                    // Reading through Asked keeps main world columns unmade while the map is being
                    // built.
                    var w = Asked(x, z);
                    ulong v = World.Inside(c) ? w.Value(c.X, c.Y, c.Z) : 0;
                    etc.Values[i] = v;
                    etc.Forms[i] = World.FormOf(World.Normal(v));
                    if (v != 0) any = true;
                }
        // A box with nothing in it is left untouched and adds no platform.
        if (!any) return null;
        // The blocks are cleared from the map only after they are copied, since the platform now
        // carries them.
        Fill(x0, y0, z0, x1, y1, z1, 0);
        World.Platforms ??= new Platforms();
        World.Platforms.List.Add(etc);
        return etc;
    }

    /// <summary>Where a player would stand on the ground at a horizontal position.</summary>
    public int GroundAt(int x, int z) => Asked(x, z).HighestSolid(x, z);
    public bool SolidAt(int x, int y, int z) => Asked(x, z).Solid(x, y, z);

    /// <summary>The world to ask about the ground while the map is built: the probe,
    /// made on first use. Once the map is built, when the world is not lazy, or when
    /// the probe is off, the main world.</summary>
    public World Asking
    {
        get
        {
            // Once built, ground questions make the main world's columns, which the match needs
            // anyway.
            if (built || !World.Lazy || ProbeOff) return World;
            if (probe == null)
            {
                probe = new World(World.SizeX, World.SizeY, World.SizeZ, World.Defs);
                probe.MakeLazy(Recipe);
                // The probe reports each column it makes so it can be tracked and dropped when too
                // many are kept.
                probe.ColumnMadeNow += Track;
            }
            return probe;
        }
    }

    /// <summary>The world to ask at a spot, marking its column in the probe as asked
    /// of last.</summary>
    private World Asked(int x, int z)
    {
        var w = Asking;
        // The key packs the column x into the high 16 bits and z into the low 16; Track builds the
        // same key, so both must change together.
        if (!ReferenceEquals(w, World) && probeNodes.TryGetValue((x >> 4) << 16 | (z >> 4) & 0xffff, out var node))
        {
            probeOrder.Remove(node);
            probeOrder.AddFirst(node);
        }
        return w;
    }

    private void Track(int pcx, int pcz)
    {
        int key = pcx << 16 | pcz & 0xffff;
        if (!probeNodes.ContainsKey(key)) probeNodes[key] = probeOrder.AddFirst(key);
        // Trims the probe to ProbeColumns, dropping the columns asked of longest ago; a dropped
        // column is remade from the recipe if asked again.
        while (probeOrder.Count > ProbeColumns)
        {
            int last = probeOrder.Last.Value;
            probeOrder.RemoveLast();
            probeNodes.Remove(last);
            probe.DropColumnAt(last >> 16, last & 0xffff);
        }
    }

    /// <summary>Marks the map built: the probe is dropped and the main world answers
    /// from now on.</summary>
    public void Built()
    {
        built = true;
        // The probe is let go and its tracking emptied, so later questions make columns only in
        // the main world.
        probe = null; probeOrder.Clear(); probeNodes.Clear();
    }

    public int ProbeMadeColumns => probe?.MadeColumns ?? 0;

    /// <summary>A spawn on the ground at a horizontal position, facing a direction.</summary>
    public void SpawnOn(int x, int z, int yawTurns4096 = 0, int team = -1, string name = null)
    {
        // A spawn stands one block above the highest solid block, in the middle of the cell.
        int y = GroundAt(x, z);
        Spawns.Add(new Spawn
        {
            X = Fix.MiddleOf(x), Y = Fix.Of(y + 1), Z = Fix.MiddleOf(z),
            Yaw = (ushort)yawTurns4096, Team = team, Name = name,
        });
    }

    public bool FindSpawn(string name, out Spawn spawn)
    {
        foreach (var s in Spawns) if (s.Name == name) { spawn = s; return true; }
        spawn = default; return false;
    }

    public Zone FindZone(string name)
    {
        foreach (var z in Zones) if (z.Name == name) return z;
        return null;
    }

    /// <summary>A keep on the ground: a floor, walls with a gate three blocks wide on
    /// the door's side, a crown on top, a goal zone inside and a zone around it where
    /// nothing is built.</summary>
    public void Keep(int cx, int cz, Facing door, int team, string id, ushort wall, ushort crown)
    {
        int ground = GroundAt(cx, cz);
        // A negative ground height is taken to mean no solid block in that column.
        if (ground < 0) throw new ArgumentException($"no ground under the keep at ({cx}, {cz})");
        // The floor is 7 by 7 at ground height; walls rise three blocks from ground + 1 on its
        // edge only.
        Fill(cx - 3, ground, cz - 3, cx + 3, ground, cz + 3, wall);
        for (int z = cz - 3; z <= cz + 3; z++)
            for (int x = cx - 3; x <= cx + 3; x++)
            {
                bool edge = x == cx - 3 || x == cx + 3 || z == cz - 3 || z == cz + 3;
                if (!edge) continue;
                bool gate = door == Facing.West && x == cx - 3 && Math.Abs(z - cz) <= 1
                        || door == Facing.East && x == cx + 3 && Math.Abs(z - cz) <= 1
                        || door == Facing.North && z == cz - 3 && Math.Abs(x - cx) <= 1
                        || door == Facing.South && z == cz + 3 && Math.Abs(x - cx) <= 1;
                for (int y = ground + 1; y <= ground + 3; y++)
                    Set(x, y, z, gate ? 0UL : wall);
                // a crenellated roof, broken at every other place
                Set(x, ground + 3 + 1, z, crown);
                // The second crown layer goes only where the offsets sum to even, so it alternates
                // around the ring.
                if (((x - cx) + (z - cz) & 1) == 0) Set(x, ground + 3 + 2, z, crown);
            }
        // The goal zone is the inside of the walls: 5 by 5, from the floor up to the wall top.
        Zones.Add(new Zone
        {
            Name = id + "_goal", Tag = "goal", Team = team,
            Min = new Cell(cx - 3 + 1, ground + 1, cz - 3 + 1),
            Max = new Cell(cx + 3 - 1, ground + 3, cz + 3 - 1),
        });
        // The land around the keep, within the margin and up to the top of the world,
        // is the team's no-build zone.
        Zones.Add(new Zone
        {
            Name = id + "_keep", Tag = "keep", Team = team, Effects = ZoneEffect.NoBuild,
            Min = new Cell(cx - 3 - KeepMargin, ground + 1, cz - 3 - KeepMargin),
            Max = new Cell(cx + 3 + KeepMargin, World.SizeY - 1, cz + 3 + KeepMargin),
        });
    }

    // Measures of a keep.
    public const int KeepHalf = 3;
    public const int KeepWallHeight = 3;
    public const int KeepMargin = 2;
    /// <summary>
    /// The gate is three blocks wide: the door's centre and one block to each side.
    /// </summary>
    public const int KeepDoorHalf = KeepHalf - 2;

    /// <summary>A facing as a player's yaw, in 1/4096 of a full turn: a quarter turn
    /// per step.</summary>
    public static int Yaw(Facing facing) => (int)facing * 4096 / 4;
}
