using System;
using System.Collections.Generic;

namespace Vellevan.Core;

/// <summary>
/// A world: a grid of cells, kept as pieces of 16 × 16 × 16 inside regions of 16 × 16 columns.
/// It holds the forms the world has met, what was placed in it, and the map's zones and marks.
/// </summary>
public sealed class World
{
    public readonly int SizeX, SizeY, SizeZ;
    public readonly Definitions Defs;

    /// <summary>Biggest world an axis may be, in cells.</summary>
    public const int MostAcross = 65_536;

    /// <summary>Biggest height a world may have, in cells.</summary>
    public const int MostUp = 1024;

    /// <summary>Most zones a map has.</summary>
    public const int MostZones = 255;
    /// <summary>Most marks a map shows.</summary>
    public const int MostMarks = 64;
    /// <summary>Most keepers a map sets up.</summary>
    public const int MostKeepers = 16;
    /// <summary>Most moving effects a map places.</summary>
    public const int MostEffects = 128;

    public const int NoSkyContentLevel = 73;
    /// <summary>Face axes, as looks index their textures: x 0, y 1, z 2.</summary>
    public const int FaceY = 1, FaceZ = 2;

    public Platforms Platforms;
    public bool NoSky;
    public bool Mismatch;

    /// <summary>How many columns have ever been made in this run — a counter for the tests, harmless to count always.</summary>
    public static long ColumnsMadeCount;

    /// <summary>Milliseconds spent making columns in this run — a counter for the tests, harmless to count always.</summary>
    public static double ColumnsMadeMs;

    /// <summary>Whether any solid form is sunk so that part of it stands in the cell below.</summary>
    private bool anySettled;

    /// <summary>A sixteenth of a cell in fixed point.</summary>
    public const int Sixteenth = 4096;

    private readonly bool[] kSolid, kPlant, kCuttable, kMoves, kLiquid, kWaterPlant;
    private readonly int[] kTall;
    private readonly int[] kSwim;
    private readonly int[] friction, grip, speedOn, jumpOn, bounce, launch;

    /// <summary>Whether any block of the definitions is a liquid.</summary>
    public readonly bool AnyLiquid;

    private readonly int regionsX, regionsZ, piecesY;
    // Regions of 16 × 16 columns; each holds its pieces column by column, then up the world.
    private readonly Piece[][] regions;
    private static int whoMakesCount;
    private static readonly string whoMakes = Environment.GetEnvironmentVariable("VELLEVAN_WHO_MAKES");
    // How many cells hold a shape, kept so a caller can tell without listing them all.
    private long shapedSpaces;
    private IColumnMaker maker;         // how a column the map makes is made
    private ulong[][] madeBits;         // which columns have been made, by region
    private ulong[][] touchedBits;      // which made columns have been changed, by region
    private bool alwaysShaped;
    /// <summary>The recipe the map was made from, where there is one.</summary>
    public MapRecipe Recipe;
    private Dictionary<Cell, ulong> originals;
    private IPieceOverlay overlay;
    private long changeCount;

    private Zone[] physicsZones;
    private int physicsZonesOf = -1;

    private readonly List<Form> forms = new List<Form>();
    private readonly Dictionary<ulong, ushort> formOf = new Dictionary<ulong, ushort>();
    private bool[] fSolid = new bool[64];
    private bool[] fAimed = new bool[64];
    private bool[] fPlant = new bool[64];
    private bool[] fOpaque = new bool[64];
    private bool[] fShaped = new bool[64];
    private bool[] fLeaves = new bool[64];
    private bool[] fLiquid = new bool[64];
    private ushort[] fKind = new ushort[64];
    private readonly HashSet<Cell> placed = new HashSet<Cell>();

    public readonly List<Zone> Zones = new List<Zone>();
    public readonly List<Mark> Marks = new List<Mark>();
    public readonly List<Keeper> Keepers = new List<Keeper>();
    public readonly List<PlacedEffect> Effects = new List<PlacedEffect>();
    public readonly List<MapLabel> Labels = new List<MapLabel>();
    public readonly List<MapScreen> Screens = new List<MapScreen>();

    private readonly Dictionary<long, Whole> wholes = new Dictionary<long, Whole>();
    private readonly Dictionary<long, long> dirty = new Dictionary<long, long>();
    private readonly HashSet<long> touchedPieces = new HashSet<long>();

    public World(int sizeX, int sizeY, int sizeZ, Definitions defs)
    {
        if (sizeX <= 0 || sizeY <= 0 || sizeZ <= 0 || sizeX > MostAcross || sizeZ > MostAcross || sizeY > MostUp)
            throw new ArgumentException($"bad world size {sizeX} x {sizeY} x {sizeZ}");
        SizeX = sizeX;
        SizeY = sizeY;
        SizeZ = sizeZ;
        Defs = defs;
        // Regions are 16 × 16 pieces of 16 cells, so 256 cells across; the size is rounded up,
        // e.g. 300 cells gives (300 + 255) >> 8 = 2 regions.
        regionsX = (sizeX + 255) >> 8;
        regionsZ = (sizeZ + 255) >> 8;
        // Pieces stand 16 cells high, rounded up: a height of 100 gives (100 + 15) >> 4 = 7
        // pieces.
        piecesY = (sizeY + 15) >> 4;
        regions = new Piece[regionsX * regionsZ][];
        // At least one slot, so kind 0 can always be read even when the definitions hold no
        // blocks.
        var kinds = Math.Max(1, defs.Blocks.Count);
        kSolid = new bool[kinds];
        kPlant = new bool[kinds];
        kCuttable = new bool[kinds];
        kMoves = new bool[kinds];
        friction = new int[kinds];
        grip = new int[kinds];
        speedOn = new int[kinds];
        jumpOn = new int[kinds];
        bounce = new int[kinds];
        launch = new int[kinds];
        kLiquid = new bool[kinds];
        kSwim = new int[kinds];
        kWaterPlant = new bool[kinds];
        kTall = new int[kinds];
        foreach (var d in defs.Blocks)
        {
            // A water plant's height is kept between 1 and 15, and it is also marked as liquid for
            // its forms in FormOf.
            if (d.Id != 0 && d.Shape == BlockShape.Plant && d.Sound == "water")
            {
                kWaterPlant[d.Id] = AnyWaterPlant = true;
                kTall[d.Id] = Math.Max(1, Math.Min(15, d.Span));
            }
            else if (d.Id != 0 && d.Shape == BlockShape.Plant && d.Span > 1 && d.Span != 4)
                kTall[d.Id] = Math.Min(15, d.Span);
            kSolid[d.Id] = d.Solid;
            kPlant[d.Id] = d.Id != 0 && d.Shape == BlockShape.Plant;
            kCuttable[d.Id] = d.Cuttable;
            if (d.Id != 0 && d.Shape == BlockShape.Liquid)
            {
                kLiquid[d.Id] = AnyLiquid = true;
                kSwim[d.Id] = Hundredths(Math.Max(BlockDef.LeastSwim, Math.Min(BlockDef.MostSwim, d.Swim)));
            }
            // A block that does not move keeps a plain 1.0 in fixed point for grip, speed and
            // jump, so the getters return no change for it.
            grip[d.Id] = speedOn[d.Id] = jumpOn[d.Id] = 65536;
            if (d.Id != 0 && d.Solid && d.Moves)
            {
                kMoves[d.Id] = true;
                Acting(d, out friction[d.Id], out grip[d.Id]);
                speedOn[d.Id] = Hundredths(Math.Max(BlockDef.LeastSpeedOn, Math.Min(BlockDef.MostSpeedOn, d.SpeedOn)));
                jumpOn[d.Id] = Hundredths(Math.Max(0, Math.Min(BlockDef.MostJumpOn, d.JumpOn)));
                bounce[d.Id] = Hundredths(Math.Max(0, Math.Min(BlockDef.MostBounce, d.Bounce)));
                // Launch is read in tenths, not hundredths: 15 gives (15 × 65536 + 5) / 10 =
                // 98304, that is 1.5.
                launch[d.Id] = (int)((Math.Max(0, Math.Min(BlockDef.MostLaunch, d.Launch)) * 65536L + 5) / 10);
            }
        }
        // Form 0 is claimed first so that the value 0 is always form number 0; the air checks on
        // form 0 across the class rely on it.
        FormOf(0);
    }

    // A whole number of hundredths in fixed point, rounded.
    private static int Hundredths(int n) => (int)((n * 65536L + 50) / 100);

    // How much of its speed a body keeps each tick on a slippery block, and how hard it may push.
    private static void Acting(BlockDef b, out int kept, out int push)
    {
        var slide = Math.Max(0, Math.Min(BlockDef.MostSlide, b.Slide));
        kept = 0;
        push = 65536;
        if (slide == 0) return;
        // The slide is clamped to 0–100, so the kept share runs from 0.546 at a slide of 1 up to
        // 0.8918 at 100, in millionths.
        var keptMillionths = (600000L + 3800L * slide) * 91 / 100;
        // Turned from millionths into fixed point with rounding: 891800 millionths gives 58445.
        kept = (int)((keptMillionths * 65536 + 500000) / 1000000);
        // The push is the cube of the ratio of 35783 to the kept share; 35783 is about 0.546, the
        // kept share at a slide of 0.
        var step = Fix.Div(35783, kept);
        push = Fix.Mul(Fix.Mul(step, step), step);
    }

    #region Physics
    /// <summary>Forgets the cached list of zones with physics, after a zone's physics changed.</summary>
    public void PhysicsChanged() => physicsZones = null;

    public bool AnyPhysicsZone => PhysicsZones().Length != 0;

    private Zone[] PhysicsZones()
    {
        // The cache is rebuilt whenever the zone count changes; a change to one zone's physics
        // needs PhysicsChanged instead.
        if (physicsZones != null && physicsZonesOf == Zones.Count) return physicsZones;
        var count = 0;
        foreach (var zone in Zones) if (zone.Physics != null) count++;
        var found = new Zone[count];
        count = 0;
        foreach (var zone in Zones) if (zone.Physics != null) found[count++] = zone;
        physicsZones = found;
        physicsZonesOf = Zones.Count;
        return found;
    }

    /// <summary>The physics of the smallest zone holding a point, or null.</summary>
    public Physics PhysicsAt(long x, long y, long z)
    {
        var zones = PhysicsZones();
        if (zones.Length == 0) return null;
        Physics best = null;
        var smallest = double.MaxValue;
        foreach (var zone in zones)
        {
            if (!zone.Contains(x, y, z)) continue;
            var box = zone.Box;
            var volume = (double)(box.X1 - box.X0) * (double)(box.Y1 - box.Y0) * (double)(box.Z1 - box.Z0);
            // With <=, the last of several equal-volume zones wins.
            if (volume <= smallest)
            {
                smallest = volume;
                best = zone.Physics;
            }
        }
        return best;
    }

    /// <summary>What a body at a point feels of gravity, drag, push, ground and jump; true if anything differs from plain.</summary>
    public bool Feel(long x, long y, long z, in BodyPhysics own, out Felt felt)
    {
        var gravity = Defs.World.Gravity;
        // PhysicsAt is skipped only when plain gravity, a plain body and no physics zones together
        // leave nothing to look up.
        var physics = gravity == 65536 && own.Plain && PhysicsZones().Length == 0 ? null : PhysicsAt(x, y, z);
        felt = new Felt { Gravity = gravity, Drag = 65536, Push = own.Push, Ground = own.Ground, Jump = 65536 };
        if (physics != null)
        {
            felt.Gravity = Fix.Mul(felt.Gravity, physics.Gravity);
            felt.Drag = physics.Drag;
            felt.Push = Fix.Mul(felt.Push, physics.Push);
            felt.Ground = Fix.Mul(felt.Ground, physics.Ground);
            felt.Jump = physics.Jump;
        }
        // The body's own gravity is applied after the zone's, so the two multiply together.
        felt.Gravity = Fix.Mul(felt.Gravity, own.Gravity);
        return felt.Gravity != 65536 || felt.Drag != 65536 || felt.Push != 65536 || felt.Ground != 65536 || felt.Jump != 65536;
    }
    #endregion

    #region Blocks
    /// <summary>Whether any block is a plant that grows in water.</summary>
    public bool AnyWaterPlant { get; private set; }
    public bool WaterPlant(ushort block) => KindOk(block) && kWaterPlant[block];
    public int Tall(ushort block) => !KindOk(block) ? 1 : kTall[block];

    private bool KindOk(int kind) => kind >= 0 && kind < kSolid.Length;
    public bool Moves(ushort block) => KindOk(block) && kMoves[block];
    public int Friction(ushort block) => !KindOk(block) ? 0 : friction[block];
    public int Grip(ushort block) => !KindOk(block) ? 65536 : grip[block];
    public int SpeedOn(ushort block) => !KindOk(block) ? 65536 : speedOn[block];
    public int JumpOn(ushort block) => !KindOk(block) ? 65536 : jumpOn[block];
    public int Bounce(ushort block) => !KindOk(block) ? 0 : bounce[block];
    public int Launch(ushort block) => !KindOk(block) ? 0 : launch[block];
    public bool IsPlant(ushort block) => KindOk(block) && kPlant[block];
    public bool CanBeCut(ushort block) => KindOk(block) && kCuttable[block];
    public bool IsLiquid(ushort block) => KindOk(block) && kLiquid[block];
    public int Swim(ushort block) => !KindOk(block) || !kLiquid[block] ? 65536 : kSwim[block];

    /// <summary>A block value with everything its block cannot carry taken out.</summary>
    public ulong Normal(ulong v)
    {
        var kind = BlockValue.Kind(v);
        // A kind outside the definitions collapses to air rather than failing.
        if (kind == 0 || !KindOk(kind)) return 0;
        var def = Defs.Blocks[kind];
        var state = BlockValue.State(v);
        if (state >= def.StateCount) state = 0;
        var shape = BlockValue.Shape(v);
        // A shape is kept only on a cuttable block and only if the shape is defined.
        if (shape != 0 && (!kCuttable[kind] || Defs.Shape(shape) == null)) shape = 0;
        var shapeDef = shape != 0 ? Defs.Shape(shape) : Defs.Shape(def.ShapeOf(state));
        var turn = BlockValue.Turn(v);
        // Turns run 0 to 11; anything above falls back to 0 before the shape checks its own valid
        // turns.
        if (turn >= 12) turn = 0;
        if (shapeDef != null) turn = Shapes.Valid(turn, shapeDef.Tall);
        var upper = BlockValue.Upper(v) && shapeDef != null && shapeDef.Tall;
        var sink = BlockValue.Sink(v);
        // Only plants, or blocks keeping their own shape when that shape is not tall, may carry a
        // sink.
        if (sink != 0 && !kPlant[kind] && (shape != 0 || shapeDef == null || shapeDef.Tall)) sink = 0;
        return BlockValue.WithSink(BlockValue.Of(kind, state, turn, shape, upper), sink);
    }

    /// <summary>The number of the form a value stands for, met anew if the world has not seen it.</summary>
    public ushort FormOf(ulong value)
    {
        if (formOf.TryGetValue(value, out var id)) return id;
        // Form numbers are ushorts and fill 0 to 65534, so the 65536th distinct value is refused.
        if (forms.Count >= 65535) throw new InvalidOperationException("a world has met too many kinds of block space");
        id = (ushort)forms.Count;
        var form = Make(value);
        form.Id = id;
        forms.Add(form);
        formOf[value] = id;
        // The flag tables grow by doubling, and must be resized together, because they are indexed
        // by the same form number.
        if (id >= fSolid.Length)
        {
            var size = fSolid.Length * 2;
            Array.Resize(ref fSolid, size);
            Array.Resize(ref fAimed, size);
            Array.Resize(ref fPlant, size);
            Array.Resize(ref fOpaque, size);
            Array.Resize(ref fShaped, size);
            Array.Resize(ref fKind, size);
            Array.Resize(ref fLeaves, size);
            Array.Resize(ref fLiquid, size);
        }
        fSolid[id] = form.Solid;
        fAimed[id] = form.Aimed;
        fPlant[id] = form.Plant;
        fOpaque[id] = form.Opaque;
        // Only solid shaped forms count toward shapedSpaces and IsShaped.
        fShaped[id] = form.Shaped && form.Solid;
        fLeaves[id] = form.Leaves;
        fLiquid[id] = form.Liquid || KindOk(form.Kind) && kWaterPlant[form.Kind];
        // Once set, this flag stays on; SettledInto uses it to skip looking upward in worlds
        // without sunk forms.
        if (form.Below != null && form.Solid) anySettled = true;
        fKind[id] = form.Kind;
        return id;
    }

    private Form Make(ulong value)
    {
        var kind = BlockValue.Kind(value);
        // An unknown kind is made as kind 0, yet the form keeps its full value.
        var def = Defs.Blocks[KindOk(kind) ? kind : 0];
        var f = new Form
        {
            Value = value, Kind = def.Id, Def = def, State = BlockValue.State(value),
            Turn = BlockValue.Turn(value), Upper = BlockValue.Upper(value)
        };
        var shape = BlockValue.Shape(value);
        f.Shape = shape != 0 ? Defs.Shape(shape) : Defs.Shape(def.ShapeOf(f.State));
        if (f.Shape != null)
        {
            f.Boxes = f.Shape.Turned(f.Turn, f.Upper ? 1 : 0);
            if (f.Shape.Tall) f.Partner = f.Upper ? -1 : 1;
            var sink = BlockValue.Sink(value);
            // Tall shapes are never sunk, which keeps their partner halves one cell apart.
            if (sink > 0 && !f.Shape.Tall)
            {
                f.Sunk = sink;
                f.Boxes = Shapes.Lowered(f.Boxes, sink);
                f.Below = Shapes.BelowIt(f.Boxes);
            }
        }
        f.Solid = def.Id != 0 && def.SolidIn(f.State) && (f.Boxes == null || f.Boxes.Length != 0);
        f.Light = def.Id != 0 ? def.LightOf(f.State) : 0;
        f.Aimed = def.Id != 0 && def.Aimed;
        f.Plant = def.Id != 0 && def.Shape == BlockShape.Plant;
        f.Opaque = def.Opaque && f.Boxes == null;
        f.Leaves = def.Id != 0 && def.Shape == BlockShape.Leaves && f.Boxes == null;
        f.Liquid = def.Id != 0 && def.Shape == BlockShape.Liquid;
        if (f.Boxes != null)
        {
            // Covered faces and voxels are measured on the part of a sunk form that lies within
            // its own cell, not the part reaching below.
            var within = f.Sunk > 0 ? Shapes.Within(f.Boxes) : f.Boxes;
            f.Covered = new ulong[6][];
            for (var side = 0; side < 6; side++) f.Covered[side] = Shapes.Covered(within, side);
            f.Voxels = Shapes.Voxels(within);
        }
        f.Hides = def.Id != 0 && def.Opaque;
        // Plants keep their sink without lowered boxes; a plant with no shape has no boxes.
        if (f.Plant) f.Sunk = BlockValue.Sink(value);
        // A form with no boxes fills its whole cell, so the top counts as full whenever it is
        // solid. Side 2 is read as the top face.
        f.TopFull = f.Solid && (f.Boxes == null || Shapes.Full(f.Covered[2]));
        return f;
    }

    public Form Form(ushort id) => forms[id];
    public int FormCount => forms.Count;

    /// <summary>
    /// The uint casts turn a negative coordinate into a large one, so each axis needs only one
    /// compare.
    /// </summary>
    public bool Inside(int x, int y, int z) => (uint)x < (uint)SizeX && (uint)y < (uint)SizeY && (uint)z < (uint)SizeZ;
    public bool Inside(Cell c) => Inside(c.X, c.Y, c.Z);
    #endregion

    /// <summary>Makes columns on first need rather than all at once, with the given maker.</summary>
    public void MakeLazy(IColumnMaker m)
    {
        maker = m;
        if (m is MapRecipe water && water.Terrain != null)
            water.Terrain.BindWaterPlants(this);
        madeBits = new ulong[regions.Length][];
        touchedBits = new ulong[regions.Length][];
        // A lazy world always reports AnyShaped, because SetForm does not count shapedSpaces while
        // a maker is set.
        alwaysShaped = true;
    }
    private bool making;
    /// <summary>Whether the world builds columns on demand rather than holding every cell up front.</summary>
    public bool Lazy => maker != null;
    private int madeColumns;
    /// <summary>How many columns the map has made so far.</summary>
    public int MadeColumns => madeColumns;

    /// <summary>
    /// The index of a column's piece within its region, 0–255: four bits of x then four bits of z.
    /// </summary>
    private static int ColumnIn(int x, int z) => (x >> 4 & 15) | ((z >> 4 & 15) << 4);
    private bool Made(int ri, int x, int z)
    {
        var bits = madeBits[ri];
        if (bits == null) return false;
        var ci = ColumnIn(x, z);
        return (bits[ci >> 6] & (1UL << (ci & 63))) != 0;
    }
    /// <summary>Whether a column has already been made; always true of a map whose cells are all held.</summary>
    public bool ColumnMade(int pcx, int pcz)
    {
        if (maker == null) return true;
        // The region arrays round up, so a column past the world edge can still have a slot; it is
        // refused here.
        if (pcx < 0 || pcz < 0 || pcx << 4 >= SizeX || pcz << 4 >= SizeZ) return false;
        return Made((pcx >> 4) + (pcz >> 4) * regionsX, pcx << 4, pcz << 4);
    }
    private ushort MakeThenAt(int x, int y, int z)
    { MakeColumn(x >> 4, z >> 4); return FormAt(x, y, z); }
    /// <summary>Raised after a column is made, with the column's coordinates.</summary>
    public event System.Action<int, int> ColumnMadeNow;
    /// <summary>Makes a column if it isn't made yet.</summary>
    public void MakeColumn(int pcx, int pcz)
    {
        // Calling again for a made or out-of-range column does nothing.
        if (maker == null || ColumnMade(pcx, pcz)
            || pcx < 0 || pcz < 0 || pcx << 4 >= SizeX || pcz << 4 >= SizeZ) return;
        var ri = (pcx >> 4) + (pcz >> 4) * regionsX;
        // A region holds 256 columns × piecesY pieces, indexed column | (py << 8).
        regions[ri] ??= new Piece[256 * piecesY];
        // Four ulongs give 256 bits, one for each column of the region.
        madeBits[ri] ??= new ulong[4];
        // Marked made before making, so reads from inside the maker don't make it again.
        var col = (pcx & 15) | ((pcz & 15) << 4);
        madeBits[ri][col >> 6] |= 1UL << (col & 63);
        madeColumns++;
        // Only the outermost making is timed, so a nested column is not counted twice in
        // ColumnsMadeMs.
        var back = making;                      // whether this one is made from inside another's making
        making = true;
        var stamp = back ? 0L : System.Diagnostics.Stopwatch.GetTimestamp();
        try
        {
            // Only the first 60 makings are logged, and any failure to write the log is swallowed
            // so that making goes on.
            if (whoMakes != null && System.Threading.Interlocked.Increment(ref whoMakesCount) <= 60)
                try { System.IO.File.AppendAllText(whoMakes,
                    $"column {pcx}, {pcz} at {System.Diagnostics.Stopwatch.GetTimestamp() / (double)System.Diagnostics.Stopwatch.Frequency:0.0} s\n" + Environment.StackTrace + "\n\n"); }
                catch (Exception) { }
            maker.MakeColumn(this, pcx, pcz);
            // After the generator, so it cannot write over the laid pieces.
            if (overlay != null) LayOverlay(pcx, pcz);
        }
        finally { making = back; }
        // Raised after the overlay is laid and making is reset, so handlers read the finished
        // column.
        ColumnMadeNow?.Invoke(pcx, pcz);
        System.Threading.Interlocked.Increment(ref ColumnsMadeCount);
        if (!back) ColumnsMadeMs += (System.Diagnostics.Stopwatch.GetTimestamp() - stamp) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
    }
    /// <summary>Lays a made column's relief: every piece up to its highest top reads its cells from the relief.</summary>
    public void SetGround(int pcx, int pcz, GroundColumns g)
    {
        // A negative MaxTop means the column has no relief, and nothing is laid.
        if (g.MaxTop < 0) return;
        var ri = (pcx >> 4) + (pcz >> 4) * regionsX;
        var row = regions[ri] ??= new Piece[256 * piecesY];
        var col = (pcx & 15) | ((pcz & 15) << 4);
        // Pieces above the highest top stay null and read as air.
        var top = System.Math.Min(piecesY - 1, g.MaxTop >> 4);
        for (var py = 0; py <= top; py++) row[col | (py << 8)] = new Piece { Ground = g };
        // Buriable only if every below-ground form of the column is opaque.
        var buriable = true;
        for (var i = 0; i < 256 && buriable; i++)
            if (g.Top[i] >= 0 && (!fOpaque[g.UnderForm[i]] || !fOpaque[g.DeepForm[i]])) buriable = false;
        g.Buriable = buriable;
    }
    /// <summary>Whether the piece holding a cell has nothing to draw: empty, or buried in the relief with relief pieces above, below and all round it.</summary>
    public bool NothingToDraw(int x0, int y0, int z0)
    {
        if (!Inside(x0, y0, z0)) return true;
        int cx = x0 >> 4, cz = z0 >> 4, py = y0 >> 4;
        // Making the column first means a null piece below really is air, not a column that is not
        // yet made.
        MakeColumn(cx, cz);
        var p = PieceAt(cx, py, cz);
        if (p == null) return true;                                     // the air above or below
        if (p.Cells != null) return false;
        if (p.Ground == null) return p.Uniform == 0;
        if (!Buried(p, y0)) return false;
        // The pieces above and below must be of the relief too.
        var up = py + 1 < piecesY ? PieceAt(cx, py + 1, cz) : null;
        if (up == null || up.Cells != null || up.Ground == null) return false;
        if (py > 0)
        {
            var down = PieceAt(cx, py - 1, cz);
            if (down == null || down.Cells != null || down.Ground == null) return false;
        }
        for (var i = 0; i < 4; i++)
        {
            var cx2 = cx + (i == 0 ? -1 : i == 1 ? 1 : 0);
            var cz2 = cz + (i == 2 ? -1 : i == 3 ? 1 : 0);
            // A piece at the world's edge always counts as drawable, since its outer face can be
            // seen.
            if (cx2 < 0 || cz2 < 0 || cx2 << 4 >= SizeX || cz2 << 4 >= SizeZ) return false;
            MakeColumn(cx2, cz2);
            var n = PieceAt(cx2, py, cz2);
            if (n == null || n.Cells != null || n.Ground == null || !Buried(n, y0)) return false;
        }
        return true;
    }
    /// <summary>Whether a piece is solid through and through, judged from the relief alone.</summary>
    public bool PieceSolid(int px, int py, int pz)
    {
        if (px < 0 || py < 0 || pz < 0 || px << 4 >= SizeX || pz << 4 >= SizeZ || py >= piecesY) return false;
        MakeColumn(px, pz);
        var p = PieceAt(px, py, pz);
        if (p == null || p.Cells != null || p.Ground == null) return false;
        var g = p.Ground;
        var y0 = py << 4;
        // MinTop must lie above the whole piece, and any hollow must sit fully above or below it.
        return g.Buriable && !g.AnyBottom && g.MinTop > y0 + 15
            && g.SpeckY == null && (g.HollowHigh < 0 || g.HollowHigh < y0 - 1 || g.HollowLow > y0 + 16);
    }

    /// <summary>Whether a piece could hold one of the marked forms, judged without reading its cells. Forms past the end of <paramref name="marked"/> count as marked.</summary>
    public bool PieceMayHold(int px, int py, int pz, bool[] marked)
    {
        // Form 0 is never marked; unknown forms count as marked so that new forms are never
        // missed.
        bool Marked(ushort j) => j != 0 && (j >= marked.Length || marked[j]);
        if (px < 0 || py < 0 || pz < 0 || px << 4 >= SizeX || pz << 4 >= SizeZ || py >= piecesY) return false;
        // The column is not made here, so a piece that is not made is reported as holding nothing.
        var p = regions[(px >> 4) + (pz >> 4) * regionsX]?[(px & 15) | ((pz & 15) << 4) | (py << 8)];
        if (p == null) return false;
        // Loose cells are not scanned and are assumed to hold anything.
        if (p.Cells != null) return true;
        if (p.Ground == null) return Marked(p.Uniform);
        var g = p.Ground;
        for (var i = 0; i < 256; i++)
            if (Marked(g.TopForm[i]) || Marked(g.UnderForm[i]) || Marked(g.DeepForm[i]) || Marked(g.PlantForm[i]) || Marked(g.WaterForm[i])) return true;
        if (g.SpeckForm != null)
            foreach (var col in g.SpeckForm) if (col != null)
                    foreach (var f in col) if (Marked(f)) return true;
        if (g.FillForm != null)
            foreach (var f in g.FillForm) if (Marked(f)) return true;
        return false;
    }

    // What the relief alone settles (see PieceSolid).
    private static bool Buried(Piece p, int y0)
        => p.Ground.Buriable && !p.Ground.AnyBottom && p.Ground.MinTop > y0 + 16
        && (p.Ground.HollowHigh < 0 || p.Ground.HollowHigh < y0 - 1 || p.Ground.HollowLow > y0 + 16);

    // The piece at piece coordinates, without making its column.
    private Piece PieceAt(int pcx, int py, int pcz)
        => regions[(pcx >> 4) + (pcz >> 4) * regionsX]?[(pcx & 15) | ((pcz & 15) << 4) | (py << 8)];
    /// <summary>The relief column a cell of the world is of, or null where there is none, outside the world, or in one that isn't made.</summary>
    public GroundColumns GroundAt(int x, int y, int z)
    {
        if (!Inside(x, y, z)) return null;
        var b = regions[(x >> 8) + (z >> 8) * regionsX]?[(x >> 4 & 15) | ((z >> 4 & 15) << 4) | ((y >> 4) << 8)];
        return b?.Ground;
    }

    /// <summary>
    /// Unmakes every made column that no position in <paramref name="near"/> (cell coordinates) comes within <paramref name="reach"/> cells of, unless the game has changed it; the next look makes it again. Returns how many were unmade.
    /// </summary>
    public int DropFar(System.Collections.Generic.IReadOnlyList<(int, int)> near, int reach)
    {
        // A world that holds every cell never drops any.
        if (maker == null) return 0;
        var dropped = 0;
        for (var ri = 0; ri < regions.Length; ri++)
        {
            var bits = madeBits[ri];
            if (bits == null) continue;
            var pcxFirst = (ri % regionsX) * 16;
            var pczFirst = (ri / regionsX) * 16;
            for (var i = 0; i < 256; i++)
            {
                if ((bits[i >> 6] & (1UL << (i & 63))) == 0) continue;
                var touched = touchedBits[ri];
                // A changed column is kept, since dropping it would lose edits that the maker
                // cannot make again.
                if (touched != null && (touched[i >> 6] & (1UL << (i & 63))) != 0) continue;
                var pcx = pcxFirst + (i & 15);
                var pcz = pczFirst + (i >> 4);
                // Distance is measured from the column's centre, and the reach is widened by 8 to
                // cover half a column.
                var wx = (pcx << 4) + 8;
                var wz = (pcz << 4) + 8;
                var kept = false;
                foreach (var (kx, kz) in near)
                {
                    // The test is a square around each near point, not a circle.
                    if (System.Math.Abs(kx - wx) <= reach + 8 && System.Math.Abs(kz - wz) <= reach + 8) { kept = true; break; }
                }
                if (kept) continue;
                DropColumn(ri, i, pcx, pcz);
                dropped++;
            }
        }
        return dropped;
    }
    /// <summary>Raised when a column is unmade, with the column's coordinates.</summary>
    public event System.Action<int, int> ColumnDropped;
    /// <summary>Unmakes one made column: its cells are forgotten and will be made again on the next look.</summary>
    public void DropColumnAt(int pcx, int pcz)
    {
        if (maker == null || !ColumnMade(pcx, pcz)) return;
        DropColumn((pcx >> 4) + (pcz >> 4) * regionsX, (pcx & 15) | ((pcz & 15) << 4), pcx, pcz);
    }
    private void DropColumn(int ri, int col, int pcx, int pcz)
    {
        var fresh = regions[ri];
        if (fresh != null) for (var py = 0; py < piecesY; py++) fresh[col | (py << 8)] = null;
        // Dropping touches only madeBits; touchedBits stays as it was.
        madeBits[ri][col >> 6] &= ~(1UL << (col & 63));
        madeColumns--;
        var any = false;
        foreach (var w in madeBits[ri]) any |= w != 0;
        // A region with no made column left frees its piece array entirely.
        if (!any) { regions[ri] = null; madeBits[ri] = null; }
        ColumnDropped?.Invoke(pcx, pcz);
    }
    /// <summary>Runs the action over every column that has been made so far.</summary>
    public void ForEachMadeColumn(System.Action<int, int> visit)
    {
        for (var ri = 0; ri < regions.Length; ri++)
        {
            if (regions[ri] == null) continue;
            var pcxFirst = (ri % regionsX) * 16;
            var pczFirst = (ri / regionsX) * 16;
            for (var i = 0; i < 256; i++)
            {
                var pcx = pcxFirst + (i & 15);
                var pcz = pczFirst + (i >> 4);
                // The last region may reach past the world edge.
                if (pcx << 4 >= SizeX || pcz << 4 >= SizeZ) continue;     // the region array rounds up
                if (maker == null || Made(ri, pcx << 4, pcz << 4)) visit(pcx, pcz);
            }
        }
    }
    #region Reading the cells
    /// <summary>What stands in a cell. Air for anything outside the world: it has no edges, so a ray that runs off the end simply escapes.</summary>
    public ushort FormAt(Cell c) => FormAt(c.X, c.Y, c.Z);
    // The form at a cell — what every other query reads from. A lazy world makes the column on the first look.
    public ushort FormAt(int x, int y, int z)
    {
        // Reading outside the world gives air and never makes a column.
        if ((uint)x >= (uint)SizeX || (uint)y >= (uint)SizeY || (uint)z >= (uint)SizeZ) return 0;
        var ri = (x >> 8) + (z >> 8) * regionsX;
        var pieces = regions[ri];
        if (pieces == null || pieces[(x >> 4 & 15) | ((z >> 4 & 15) << 4) | ((y >> 4) << 8)] is not { } p)
            // A column not made yet is made first.
            return maker != null && !Made(ri, x, z) ? MakeThenAt(x, y, z) : (ushort)0;
        // Cell index order inside a piece is x, then z, then y: (x & 15) | (z & 15) << 4 | (y &
        // 15) << 8.
        if (p.Cells is { } cells) return cells[(x & 15) | ((z & 15) << 4) | ((y & 15) << 8)];
        // One cell inside the column's relief.
        if (p.Ground is { } g) return g.FormAt(x & 15, y, z & 15);
        // A piece of one form all over.
        return p.Uniform;
    }

    /// <summary>The full form standing in a cell.</summary>
    public Form FormIn(int x, int y, int z) => forms[FormAt(x, y, z)];
    public Form FormIn(Cell c) => forms[FormAt(c.X, c.Y, c.Z)];
    /// <summary>The whole value of what stands in a cell.</summary>
    public ulong Value(int x, int y, int z) => forms[FormAt(x, y, z)].Value;
    public ulong Value(Cell c) => Value(c.X, c.Y, c.Z);
    /// <summary>The block kind in a cell.</summary>
    public ushort Get(int x, int y, int z) => fKind[FormAt(x, y, z)];
    public ushort Get(Cell c) => Get(c.X, c.Y, c.Z);
    /// <summary>The height of the highest solid cell of a column, -1 for a column with none; a column not made yet is made first.</summary>
    public int HighestSolid(int x, int z)
    {
        if ((uint)x >= (uint)SizeX || (uint)z >= (uint)SizeZ) return -1;
        if (maker != null && !ColumnMade(x >> 4, z >> 4)) MakeColumn(x >> 4, z >> 4);
        var pieces = regions[(x >> 8) + (z >> 8) * regionsX];
        if (pieces == null) return -1;
        var ci = (x >> 4 & 15) | ((z >> 4 & 15) << 4);
        for (var py = piecesY - 1; py >= 0; py--)
        {
            if (pieces[ci | (py << 8)] is not { } p) continue;
            var hi = System.Math.Min(SizeY - 1, (py << 4) + 15);
            // A uniform piece is answered with its top cell without scanning the piece.
            if (p.Cells == null && p.Ground == null) { if (fSolid[p.Uniform] && hi >= py << 4) return hi; }
            else for (var y = hi; y >= py << 4; y--) if (fSolid[FormAt(x, y, z)]) return y;
        }
        return -1;
    }
    public bool Solid(int x, int y, int z) => fSolid[FormAt(x, y, z)];
    public bool Solid(Cell c) => Solid(c.X, c.Y, c.Z);
    /// <summary>Whether what stands in a cell points a way known when it was placed.</summary>
    public bool Aimed(int x, int y, int z) => fAimed[FormAt(x, y, z)];
    public bool Aimed(Cell c) => Aimed(c.X, c.Y, c.Z);
    /// <summary>Whether what stands in a cell is a plant.</summary>
    public bool Plant(int x, int y, int z) => fPlant[FormAt(x, y, z)];
    public bool Plant(Cell c) => Plant(c.X, c.Y, c.Z);
    /// <summary>Whether what stands in a cell is opaque.</summary>
    public bool Opaque(int x, int y, int z) => fOpaque[FormAt(x, y, z)];
    public bool Opaque(Cell c) => Opaque(c.X, c.Y, c.Z);
    /// <summary>Whether what stands in a cell is leaves.</summary>
    public bool Leaves(int x, int y, int z) => fLeaves[FormAt(x, y, z)];
    /// <summary>Whether what stands in a cell is a liquid.</summary>
    public bool Liquid(int x, int y, int z) => fLiquid[FormAt(x, y, z)];
    public bool Liquid(Cell c) => Liquid(c.X, c.Y, c.Z);
    /// <summary>Whether a form is a liquid's — from its id alone, for the swim routes that hold a form and not a cell.</summary>
    public bool IsLiquidForm(ushort form) => fLiquid[form];
    /// <summary>The boxes a cell's form fills, or null for one that fills the whole cell.</summary>
    public Box[] BoxesAt(int x, int y, int z) => forms[FormAt(x, y, z)].Boxes;
    /// <summary>Whether any solid form is sunk into the cell below it.</summary>
    public bool AnySettled => anySettled;
    /// <summary>The boxes of a sunk solid form above that reach down into this cell, or null.</summary>
    public Box[] SettledInto(int x, int y, int z)
    {
        if (!anySettled) return null;
        // FormAt returns air above the top of the world, so the top row needs no special case.
        var above = forms[FormAt(x, y + 1, z)];
        if (above.Below == null || !above.Solid) return null;
        return above.Boxes;
    }
    /// <summary>Whether any form in the world was given a shape other than its block's own — what the mesher checks once per draw, where counting the forms would not be defensible.</summary>
    public bool AnyShaped => alwaysShaped || shapedSpaces > 0;
    /// <summary>How many cells hold a shape other than their block's own — the cheap twin of <see cref="AnyShaped"/>, for anything holding per-cell tables that would be worth not building without a shape.</summary>
    public long ShapedSpaces => shapedSpaces;
    /// <summary>Whether a form is a shape other than its block's own, from its number — for the look built per cell, which has the number only.</summary>
    public bool IsShaped(ushort form) => fShaped[form];
    #endregion

    /// <summary>Whether a point in fixed point lies inside something solid.</summary>
    public bool FilledAt(long x, long y, long z)
    {
        int cx = Fix.Cell(x), cy = Fix.Cell(y), cz = Fix.Cell(z);
        // The offset inside the cell, 0–65535 in fixed point.
        var sx = (int)(x - ((long)cx << 16));
        var sy = (int)(y - ((long)cy << 16));
        var sz = (int)(z - ((long)cz << 16));
        var f = FormAt(cx, cy, cz);
        if (fSolid[f])
        {
            var boxes = forms[f].Boxes;
            if (boxes == null) return true;
            if (InBoxes(boxes, sx, sy, sz)) return true;
        }
        var settled = SettledInto(cx, cy, cz);
        // A settled box sits one cell higher, so the point is shifted down by 65536 before the
        // test.
        return settled != null && InBoxes(settled, sx, sy - 65536, sz);
    }

    private static bool InBoxes(Box[] boxes, int sx, int sy, int sz)
    {
        foreach (var b in boxes)
            if (sx >= b.X0 * Sixteenth && sx < b.X1 * Sixteenth && sy >= b.Y0 * Sixteenth && sy < b.Y1 * Sixteenth
                && sz >= b.Z0 * Sixteenth && sz < b.Z1 * Sixteenth) return true;
        return false;
    }

    /// <summary>Whether a cell's top face is filled whole.</summary>
    public bool TopFilled(int x, int y, int z) => forms[FormAt(x, y, z)].TopFull;
    public bool TopFilled(Cell c) => TopFilled(c.X, c.Y, c.Z);

    #region Placing
    /// <summary>The cells the game placed.</summary>
    public IReadOnlyCollection<Cell> Placed => placed;
    public bool IsPlaced(Cell c) => placed.Contains(c);

    /// <summary>The effects of every zone holding a cell.</summary>
    public ZoneEffect EffectsAt(Cell c)
    {
        var effects = ZoneEffect.None;
        for (var i = 0; i < Zones.Count; i++)
            if (Zones[i].Contains(c)) effects |= Zones[i].Effects;
        return effects;
    }
    public ZoneEffect EffectsAt(long x, long y, long z)
    {
        var effects = ZoneEffect.None;
        for (var i = 0; i < Zones.Count; i++)
            if (Zones[i].Contains(x, y, z)) effects |= Zones[i].Effects;
        return effects;
    }

    public Mark MarkAt(Cell c)
    {
        for (var i = 0; i < Marks.Count; i++)
            if (Marks[i].Cell == c) return Marks[i];
        return null;
    }

    /// <summary>Whether a mark's block still stands in its cell.</summary>
    public bool Standing(Mark m) => Get(m.Cell) == m.Block;

    /// <summary>Whether the zones let a team place in a cell; int.MinValue stands for no team.</summary>
    public bool ZonesAllowPlacing(Cell c, int team)
    {
        for (var i = 0; i < Zones.Count; i++)
        {
            var zone = Zones[i];
            if (!zone.Contains(c)) continue;
            if ((zone.Effects & ZoneEffect.NoBuild) != 0) return false;
            // A zone with a negative team lets every team place; a caller with no team passes
            // every team check.
            if (zone.Team >= 0 && team != int.MinValue && zone.Team != team) return false;
        }
        return true;
    }

    /// <summary>Sets a cell as part of the map.</summary>
    public void SetMap(int x, int y, int z, ulong value) => Put(x, y, z, value, false, true);

    /// <summary>Places a block as the game's own.</summary>
    public void Place(Cell c, ulong value)
    {
        if (!Inside(c)) throw new ArgumentException($"{c} is outside the world");
        Put(c.X, c.Y, c.Z, value, true, true);
    }

    public void Clear(Cell c) => Put(c.X, c.Y, c.Z, 0, false, true);

    /// <summary>Empties every cell the game placed.</summary>
    public void ClearPlaced()
    {
        // The list is copied because Put takes cells out of placed while this runs; partners are
        // off because each half is cleared on its own.
        foreach (var c in new List<Cell>(placed)) Put(c.X, c.Y, c.Z, 0, false, false);
        // Cells Put left in place are forgotten here as well.
        placed.Clear();
    }

    // Puts a value in a cell; with partners, the other half of a tall form goes and comes with it.
    private void Put(int x, int y, int z, ulong value, bool asPlaced, bool partners)
    {
        if (!Inside(x, y, z)) return;
        value = Normal(value);
        var form = FormOf(value);
        var old = FormAt(x, y, z);
        // Nothing is done only when both the form and the placed state already match.
        if (old == form && placed.Contains(new Cell(x, y, z)) == (asPlaced && value != 0)) return;
        if (partners)
        {
            var was = forms[old];
            if (was.Partner != 0)
            {
                var py = y + was.Partner;
                // The partner is cleared only when it is this form's exact other half, so a block
                // that happens to sit there is not wiped.
                if (Inside(x, py, z) && forms[FormAt(x, py, z)].Value == BlockValue.WithUpper(was.Value, !was.Upper))
                    Store(x, py, z, 0, false);
            }
        }
        Store(x, y, z, form, asPlaced && value != 0);
        var now = forms[form];
        if (partners && now.Partner != 0)
        {
            var py = y + now.Partner;
            // partners is false, so the second half does not turn back and place the first.
            if (Inside(x, py, z)) Put(x, py, z, BlockValue.WithUpper(value, !now.Upper), asPlaced, false);
        }
    }

    private void Store(int x, int y, int z, ushort f, bool asPlaced)
    {
        var c = new Cell(x, y, z);
        // Writes made while a column is being made are not changes: no originals, no dirty pieces,
        // and placed is left alone.
        if (making)
        {
            SetForm(x, y, z, f);
            return;
        }
        // Changing runs first on every write; it marks the piece dirty even once the cell's
        // original is kept.
        if (originals != null && Changing(x, y, z) && !originals.ContainsKey(c))
        {
            // Only the first value is kept, so OriginalAt gives what the cell held before it was
            // ever changed.
            originals[c] = forms[FormAt(x, y, z)].Value;
            touchedPieces.Add(Worlds.PieceKey(x >> 4, y >> 4, z >> 4));
            if (maker != null)
            {
                var ci = ColumnIn(x, z);
                var touched = touchedBits[(x >> 8) + (z >> 8) * regionsX] ??= new ulong[4];
                touched[ci >> 6] |= 1UL << (ci & 63);
            }
        }
        SetForm(x, y, z, f);
        if (asPlaced) placed.Add(c);
        else placed.Remove(c);
    }

    private void SetForm(int x, int y, int z, ushort f)
    {
        var ri = (x >> 8) + (z >> 8) * regionsX;
        var pieces = regions[ri];
        if (pieces == null)
        {
            // Writing air into a missing region or piece does nothing, because nothing there
            // already reads as air.
            if (f == 0) return;
            pieces = regions[ri] = new Piece[256 * piecesY];
        }
        var pi = (x >> 4 & 15) | ((z >> 4 & 15) << 4) | ((y >> 4) << 8);
        var p = pieces[pi];
        if (p == null)
        {
            if (f == 0) return;
            p = pieces[pi] = new Piece();
        }
        var ci = (x & 15) | ((z & 15) << 4) | ((y & 15) << 8);
        var old = p.Cells != null ? p.Cells[ci] : p.Ground != null ? p.Ground.FormAt(x & 15, y, z & 15) : p.Uniform;
        if (old == f) return;
        if (p.Cells == null)
        {
            // The piece is pulled apart into its cells the first time one of them changes.
            var cells = new ushort[4096];
            if (p.Ground != null)
            {
                var y0 = y >> 4 << 4;
                // The relief is read at the piece's base height plus the row, matching the cell
                // index order.
                for (var i = 0; i < cells.Length; i++) cells[i] = p.Ground.FormAt(i & 15, y0 + (i >> 8), i >> 4 & 15);
            }
            else if (p.Uniform != 0)
                for (var i = 0; i < cells.Length; i++) cells[i] = p.Uniform;
            p.Cells = cells;
        }
        p.Cells[ci] = f;
        // Shaped cells are not counted in a lazy world; AnyShaped is always on there instead.
        if (maker != null) return;
        if (fShaped[old]) shapedSpaces--;
        if (fShaped[f]) shapedSpaces++;
    }
    #endregion

    #region Changes
    /// <summary>Starts keeping what each changed cell held before.</summary>
    public void TrackChanges()
    {
        if (originals != null) return;
        originals = new Dictionary<Cell, ulong>();
        // The fingerprint is taken only for a world built whole from a recipe; otherwise it stays
        // 0.
        BuiltFingerprint = maker == null && Recipe != null ? ContentFingerprint() : 0u;
    }

    public bool ChangesKept => originals != null;

    /// <summary>The fingerprint of the world as it was built, where it was built whole from a recipe.</summary>
    public uint BuiltFingerprint { get; private set; }

    /// <summary>A fingerprint of every piece that holds anything.</summary>
    public uint ContentFingerprint()
    {
        var hash = 2166136261u;
        for (var ri = 0; ri < regions.Length; ri++)
        {
            var pieces = regions[ri];
            if (pieces == null) continue;
            for (var pi = 0; pi < pieces.Length; pi++)
            {
                var p = pieces[pi];
                if (p == null) continue;
                var y0 = pi >> 8 << 4;
                var pieceHash = 2166136261u;
                var any = false;
                for (var i = 0; i < 4096; i++)
                {
                    var f = p.Cells != null ? p.Cells[i] : p.Ground != null ? p.Ground.FormAt(i & 15, y0 + (i >> 8), i >> 4 & 15) : p.Uniform;
                    var v = forms[f].Value;
                    any |= v != 0;
                    // FNV-1a over the low and then high 32 bits of each value.
                    pieceHash = (pieceHash ^ (uint)v) * 16777619u;
                    pieceHash = (pieceHash ^ (uint)(v >> 32)) * 16777619u;
                }
                // An all-air piece adds nothing, so an empty piece and a missing piece hash the
                // same.
                if (any) hash = Fix.Hash(Fix.Hash(Fix.Hash(hash, ri), pi), (int)pieceHash);
            }
        }
        return hash;
    }

    /// <summary>What a cell held before it was first changed.</summary>
    public ulong OriginalAt(Cell c)
    {
        // A cell that was never changed reports its value now.
        if (originals == null || !originals.TryGetValue(c, out var v)) return Value(c);
        return v;
    }

    /// <summary>The cells changed since changes were kept.</summary>
    public IEnumerable<Cell> Touched => originals == null ? Array.Empty<Cell>() : (IEnumerable<Cell>)originals.Keys;

    public void ForgetChanges() => originals?.Clear();
    #endregion

    #region Whole world
    public long CellCount => (long)SizeX * SizeY * SizeZ;

    /// <summary>The cell at an index running along x, then z, then up.</summary>
    public Cell CellOf(long index)
        => new Cell((int)(index % SizeX), (int)(index / ((long)SizeX * SizeZ)), (int)(index / SizeX % SizeZ));

    public ulong ValueAt(long index)
    {
        var c = CellOf(index);
        return Value(c.X, c.Y, c.Z);
    }

    public void SetValueAt(long index, ulong value)
    {
        var c = CellOf(index);
        // Goes straight to SetForm: no partners, no change tracking, no placed update.
        if (Inside(c)) SetForm(c.X, c.Y, c.Z, FormOf(Normal(value)));
    }

    /// <summary>Sets a cell to a form by number, as loaded.</summary>
    public void SetStored(int x, int y, int z, ushort form)
    {
        if (Inside(x, y, z) && form < forms.Count) SetForm(x, y, z, form);
    }

    public void MarkPlaced(Cell c) => placed.Add(c);

    /// <summary>Runs the action over every cell that is not air, with its block kind.</summary>
    public void ForEachBlock(System.Action<int, int, int, ushort> visit)
    {
        for (var rz = 0; rz < regionsZ; rz++)
            for (var rx = 0; rx < regionsX; rx++)
            {
                var pieces = regions[rx + rz * regionsX];
                if (pieces == null) continue;
                for (var pi = 0; pi < pieces.Length; pi++)
                {
                    var p = pieces[pi];
                    if (p == null || (p.Cells == null && p.Ground == null && p.Uniform == 0)) continue;
                    var x0 = (rx << 8) + ((pi & 15) << 4);
                    var z0 = (rz << 8) + ((pi >> 4 & 15) << 4);
                    var y0 = pi >> 8 << 4;
                    for (var i = 0; i < 4096; i++)
                    {
                        var f = p.Cells != null ? p.Cells[i] : p.Ground != null ? p.Ground.FormAt(i & 15, y0 + (i >> 8), i >> 4 & 15) : p.Uniform;
                        if (f == 0) continue;
                        var x = x0 + (i & 15);
                        var z = z0 + (i >> 4 & 15);
                        var y = y0 + (i >> 8);
                        if (x < SizeX && y < SizeY && z < SizeZ) visit(x, y, z, fKind[f]);
                    }
                }
            }
    }

    public ushort Raw(long index) => Get(CellOf(index));

    /// <summary>Copies every cell the two worlds share from another world.</summary>
    public void CopyFrom(World other)
    {
        for (var y = 0; y < Math.Min(SizeY, other.SizeY); y++)
            for (var z = 0; z < Math.Min(SizeZ, other.SizeZ); z++)
                for (var x = 0; x < Math.Min(SizeX, other.SizeX); x++)
                {
                    var v = other.Value(x, y, z);
                    // Cells that are air in both worlds are skipped so that no empty pieces are
                    // made.
                    if (v != 0 || FormAt(x, y, z) != 0) SetForm(x, y, z, FormOf(Normal(v)));
                }
    }

    /// <summary>A fingerprint of every cell's value.</summary>
    public uint Hash()
    {
        // A lazy world over 2^31 cells is refused, because hashing it would make every column.
        if (maker != null && CellCount > 2147483648L)
            throw new InvalidOperationException("a world this large is never fingerprinted whole: its description and its changes are");
        var low = 2166136261u;
        var high = 0u;
        var anyHigh = false;
        var index = 0L;
        for (var y = 0; y < SizeY; y++)
            for (var z = 0; z < SizeZ; z++)
                for (var x = 0; x < SizeX; x++, index++)
                {
                    var v = forms[FormAt(x, y, z)].Value;
                    // Values that fit in a byte are folded into the low hash; any larger value
                    // adds its position and upper bits into a second hash.
                    low ^= (uint)(v & 255);
                    low *= 16777619u;
                    if (v > 255)
                    {
                        anyHigh = true;
                        high = Fix.Hash(Fix.Hash(Fix.Hash(high, (int)(index & int.MaxValue)), (int)(v >> 8)), (int)(v >> 40));
                    }
                }
        return anyHigh ? Fix.Hash(low, (int)high) : low;
    }
    #endregion

    #region Saved pieces
    /// <summary>Raised after a saved piece is laid into the world.</summary>
    public event System.Action<SavedPiece> PieceLaid;

    /// <summary>The saved pieces laid over the map; setting it lays them over every column there is.</summary>
    public IPieceOverlay Overlay
    {
        get => overlay;
        set
        {
            overlay = value;
            if (overlay == null) return;
            if (maker == null)
            {
                for (var pcz = 0; pcz << 4 < SizeZ; pcz++)
                    for (var pcx = 0; pcx << 4 < SizeX; pcx++)
                        LayOverlay(pcx, pcz);
                return;
            }
            // In a lazy world only the made columns get the overlay now; the others get it in
            // MakeColumn.
            ForEachMadeColumn(LayOverlay);
        }
    }

    /// <summary>Fills a piece's light table: 2 for opaque, 1 for any other block, 0 for air. False if the piece is all air.</summary>
    public bool PieceToLight(int px, int py, int pz, byte[] into)
    {
        if (px < 0 || py < 0 || pz < 0 || px << 4 >= SizeX || pz << 4 >= SizeZ || py >= piecesY) return false;
        MakeColumn(px, pz);
        var p = PieceAt(px, py, pz);
        if (p == null) return false;
        if (p.Cells == null && p.Ground == null)
        {
            if (p.Uniform == 0) return false;
            // Light for a uniform piece is filled in one go; its kind decides 1 against 0.
            var all = fOpaque[p.Uniform] ? (byte)2 : fKind[p.Uniform] != 0 ? (byte)1 : (byte)0;
            if (all == 0) return false;
            for (var i = 0; i < 4096; i++) into[i] = all;
            return true;
        }
        var any = false;
        var y0 = py << 4;
        for (var i = 0; i < 4096; i++)
        {
            var f = p.Cells != null ? p.Cells[i] : p.Ground.FormAt(i & 15, y0 + (i >> 8), i >> 4 & 15);
            var light = fOpaque[f] ? (byte)2 : fKind[f] != 0 ? (byte)1 : (byte)0;
            into[i] = light;
            any |= light != 0;
        }
        return any;
    }

    public bool ColumnOverlaid(int pcx, int pcz) => overlay != null && overlay.For(pcx, pcz) != null;

    private void LayOverlay(int pcx, int pcz)
    {
        var saved = overlay.For(pcx, pcz);
        if (saved == null) return;
        foreach (var s in saved) LayPiece(s);
    }

    /// <summary>Lays a saved piece whole over whatever the piece held.</summary>
    public void LayPiece(SavedPiece s)
    {
        int px = s.X, py = s.Y, pz = s.Z;
        // A piece whose palette or cells are missing or the wrong size is ignored entirely.
        if (s.Palette == null || s.Cells == null || s.Cells.Length != 4096 || s.Palette.Length == 0) return;
        if (px < 0 || py < 0 || pz < 0 || px << 4 >= SizeX || pz << 4 >= SizeZ || py >= piecesY) return;
        var palette = new ushort[s.Palette.Length];
        for (var i = 0; i < palette.Length; i++) palette[i] = FormOf(Normal(s.Palette[i]));
        var ri = (px >> 4) + (pz >> 4) * regionsX;
        var row = regions[ri] ??= new Piece[256 * piecesY];
        var p = row[(px & 15) | ((pz & 15) << 4) | (py << 8)] ??= new Piece();
        var cells = new ushort[4096];
        var uniform = true;
        // A first index out of range falls to the last palette entry, so a bad index can differ
        // from the 0 used below and break uniformity.
        var first = palette[Math.Min(palette.Length - 1, (int)s.Cells[0])];
        for (var i = 0; i < 4096; i++)
        {
            int k = s.Cells[i];
            // Cell indices beyond the palette read as air.
            var f = k < palette.Length ? palette[k] : (ushort)0;
            cells[i] = f;
            uniform &= f == first;
        }
        if (maker == null)
            for (var i = 0; i < 4096; i++)
            {
                // A relief piece is counted as its Uniform here, not as its relief forms.
                var old = p.Cells != null ? p.Cells[i] : p.Uniform;
                if (fShaped[old]) shapedSpaces--;
                if (fShaped[cells[i]]) shapedSpaces++;
            }
        // A laid piece replaces relief and cells alike.
        p.Ground = null;
        if (uniform)
        {
            p.Cells = null;
            p.Uniform = first;
        }
        else
        {
            p.Cells = cells;
            p.Uniform = 0;
        }
        int x0 = px << 4, y0 = py << 4, z0 = pz << 4;
        // Placed cells inside the piece are replaced by the saved list.
        if (placed.Count > 0)
        {
            var inside = new List<Cell>();
            foreach (var c in placed)
                if (c.X >= x0 && c.X < x0 + 16 && c.Y >= y0 && c.Y < y0 + 16 && c.Z >= z0 && c.Z < z0 + 16) inside.Add(c);
            foreach (var c in inside) placed.Remove(c);
        }
        foreach (var i in s.Placed)
            if (i < 4096) placed.Add(new Cell(x0 + (i & 15), y0 + (i >> 8), z0 + (i >> 4 & 15)));
        if (maker != null)
        {
            var ci = ColumnIn(x0, z0);
            var touched = touchedBits[ri] ??= new ulong[4];
            touched[ci >> 6] |= 1UL << (ci & 63);
        }
        var key = Worlds.PieceKey(px, py, pz);
        wholes[key] = new Whole { Packed = s.Packed };
        // A freshly laid piece is no longer a touched one; later edits mark its whole Changed
        // instead.
        touchedPieces.Remove(key);
        // The saved arrays are let go once laid; a saved piece cannot be laid twice.
        s.Palette = null;
        s.Cells = null;
        PieceLaid?.Invoke(s);
    }

    // Marks a piece dirty; false where the piece is a laid whole one, which only notes it changed.
    private bool Changing(int x, int y, int z)
    {
        var key = Worlds.PieceKey(x >> 4, y >> 4, z >> 4);
        // Each change stamps its piece with a rising count, so ClearDirty can forget only what was
        // saved up to a point.
        dirty[key] = ++changeCount;
        if (wholes.Count == 0 || !wholes.TryGetValue(key, out var whole)) return true;
        whole.Changed = true;
        // Cells in a laid whole piece have no originals; the whole piece is written again instead.
        return false;
    }

    public IReadOnlyDictionary<long, Whole> WholePieces => wholes;
    public IReadOnlyDictionary<long, long> DirtyPieces => dirty;
    public long ChangeCount => changeCount;
    public IReadOnlyCollection<long> TouchedPieces => touchedPieces;
    public bool IsWhole(long piece) => wholes.ContainsKey(piece);

    /// <summary>Forgets the pieces dirtied up to a change count.</summary>
    public void ClearDirty(long upTo)
    {
        if (dirty.Count == 0) return;
        var done = new List<long>();
        foreach (var pair in dirty)
            if (pair.Value <= upTo) done.Add(pair.Key);
        foreach (var key in done) dirty.Remove(key);
    }

    /// <summary>Copies a piece's forms into a table of 4096, without making its column.</summary>
    public void PieceForms(int px, int py, int pz, ushort[] into)
    {
        Piece p = null;
        // The column is not made here; a piece that is not made reads as air.
        if (px >= 0 && pz >= 0 && py >= 0 && px << 4 < SizeX && pz << 4 < SizeZ && py < piecesY)
            p = PieceAt(px, py, pz);
        if (p == null)
        {
            Array.Clear(into, 0, 4096);
            return;
        }
        if (p.Cells != null)
        {
            Array.Copy(p.Cells, into, 4096);
            return;
        }
        if (p.Ground != null)
        {
            var y0 = py << 4;
            for (var i = 0; i < 4096; i++) into[i] = p.Ground.FormAt(i & 15, y0 + (i >> 8), i >> 4 & 15);
            return;
        }
        for (var i = 0; i < 4096; i++) into[i] = p.Uniform;
    }

    /// <summary>The value of every form the world has met, by number.</summary>
    public ulong[] FormValues()
    {
        var values = new ulong[forms.Count];
        for (var i = 0; i < values.Length; i++) values[i] = forms[i].Value;
        return values;
    }

    /// <summary>The placed cells by piece, each as its sorted index inside the piece.</summary>
    public Dictionary<long, List<ushort>> PlacedByPiece()
    {
        var byPiece = new Dictionary<long, List<ushort>>();
        foreach (var c in placed)
        {
            var key = Worlds.PieceKey(c.X >> 4, c.Y >> 4, c.Z >> 4);
            if (!byPiece.TryGetValue(key, out var list)) byPiece[key] = list = new List<ushort>();
            list.Add((ushort)((c.X & 15) | ((c.Z & 15) << 4) | ((c.Y & 15) << 8)));
        }
        foreach (var list in byPiece.Values) list.Sort();
        return byPiece;
    }

    /// <summary>Whether a piece holds nothing, without making its column.</summary>
    public bool PieceEmpty(int px, int py, int pz)
    {
        if (px < 0 || pz < 0 || py < 0 || px << 4 >= SizeX || pz << 4 >= SizeZ || py >= piecesY) return true;
        var p = PieceAt(px, py, pz);
        return p == null || p.Cells == null && p.Ground == null && p.Uniform == 0;
    }
    #endregion

    // A piece of 16 × 16 × 16 cells: its cells, a relief column, or one form all over.
    private sealed class Piece
    {
        public ushort Uniform;
        public ushort[] Cells;
        public GroundColumns Ground;
    }

    /// <summary>A piece laid whole from a save, kept packed until it changes.</summary>
    public sealed class Whole
    {
        public byte[] Packed;
        public bool Changed;
    }
}
