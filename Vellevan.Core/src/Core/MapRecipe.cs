namespace Vellevan.Core;

/// <summary>What is made of a map when it is loaded: the ground, and every edit
/// made to it, in the order they were made. A column made at any time is put
/// together by running the steps that touch it in that order, which makes the same
/// ground as putting the edits in at the start did.
///
/// Steps are indexed by the regions of 256 columns they touch, in the order they
/// were written, so making a column runs the steps near that column and not those
/// of the whole map.</summary>
public sealed class MapRecipe : IColumnMaker
{
    public Terrain Terrain;

    public readonly List<Step> Steps = new();

    /// <summary>
    /// The numeric kinds are hashed into Fingerprint, so renumbering them changes every map's
    /// checksum.
    /// </summary>
    public enum StepKind : byte { Fill = 1, Island = 2, Cells = 3 }

    public sealed class Step
    {
        public StepKind Kind;
        public int X0, Y0, Z0, X1, Y1, Z1;
        public ulong Value;                 // Fill
        public int Cx, Cz, Rx, Rz, Top;     // Island
        public ushort Surface, Under, Core;
        public List<CellValue> Cells;       // Cells
        /// <summary>Still being added to: runtime edits in its region join it until
        /// another step is written.</summary>
        internal bool Open;
    }

    public struct CellValue { public int X, Y, Z; public ulong Value; }

    /// <summary>Steps by region: region key to step indexes in the order written.</summary>
    private readonly Dictionary<int, List<int>> byRegion = new();
    /// <summary>One series of consecutive single-cell writes per region, so editing
    /// one wall is one step and not one per block.</summary>
    private readonly Dictionary<int, Step> open = new();
    /// <summary>
    /// Region x goes into the high 16 bits and region z into the low 16, so keys are unique while
    /// both are below 65536.
    /// </summary>
    private static int RegionKey(int rx, int rz) => rx << 16 | rz & 0xffff;

    /// <summary>Fills one box of the world as one step, indexed on the regions it
    /// covers.</summary>
    public Step Fill(int x0, int y0, int z0, int x1, int y1, int z1, ulong value)
    {
        // Closing open cell steps keeps order: a cell written after this fill must be a later
        // step, or replay would put the fill over it.
        CloseOpen();
        var etc = new Step
        {
            Kind = StepKind.Fill,
            X0 = Math.Min(x0, x1), Y0 = Math.Min(y0, y1), Z0 = Math.Min(z0, z1),
            X1 = Math.Max(x0, x1), Y1 = Math.Max(y0, y1), Z1 = Math.Max(z0, z1),
            Value = value,
        };
        Add(etc);
        return etc;
    }

    public Step Island(int cx, int cz, int rx, int rz, int top, ushort surface, ushort under, ushort core)
    {
        CloseOpen();
        var etc = new Step
        {
            Kind = StepKind.Island, Cx = cx, Cz = cz, Rx = rx, Rz = rz, Top = top,
            Surface = surface, Under = under, Core = core,
            X0 = cx - rx, X1 = cx + rx, Z0 = cz - rz, Z1 = cz + rz, Y0 = 0, Y1 = top,
        };
        Add(etc);
        return etc;
    }

    /// <summary>Records a block a runtime edit put into the world, so a column made
    /// later starts from the edit rather than from terrain the edit had replaced.
    /// Consecutive ones in a region join one step, grown cell by cell.</summary>
    public void Set(int x, int y, int z, ulong value)
    {
        // Regions are 256 blocks wide, 16 columns of 16; x >> 8 for x = 600 is region 2.
        int key = RegionKey(x >> 8, z >> 8);
        if (!open.TryGetValue(key, out var etc))
        {
            etc = new Step
            {
                Kind = StepKind.Cells, Cells = new List<CellValue>(), Open = true,
                X0 = x, X1 = x, Y0 = y, Y1 = y, Z0 = z, Z1 = z,
            };
            Steps.Add(etc);
            // A cells step is indexed once on its first region; every later cell of it falls in
            // the same region, since the open step is keyed by region.
            Index(Steps.Count - 1, x >> 8, z >> 8, x >> 8, z >> 8);
            open[key] = etc;
        }
        etc.Cells.Add(new CellValue { X = x, Y = y, Z = z, Value = value });
        etc.X0 = Math.Min(etc.X0, x); etc.X1 = Math.Max(etc.X1, x);
        etc.Y0 = Math.Min(etc.Y0, y); etc.Y1 = Math.Max(etc.Y1, y);
        etc.Z0 = Math.Min(etc.Z0, z); etc.Z1 = Math.Max(etc.Z1, z);
    }

    /// <summary>Hands cell writes in as one step, in the order they are given.</summary>
    public void AddCells(List<CellValue> cells)
    {
        CloseOpen();
        // An empty list adds no step, but still closes open steps.
        if (cells.Count == 0) return;
        var etc = new Step { Kind = StepKind.Cells, Cells = cells, X0 = int.MaxValue, Y0 = int.MaxValue, Z0 = int.MaxValue, X1 = int.MinValue, Y1 = int.MinValue, Z1 = int.MinValue };
        foreach (var c in cells)
        {
            etc.X0 = Math.Min(etc.X0, c.X); etc.X1 = Math.Max(etc.X1, c.X);
            etc.Y0 = Math.Min(etc.Y0, c.Y); etc.Y1 = Math.Max(etc.Y1, c.Y);
            etc.Z0 = Math.Min(etc.Z0, c.Z); etc.Z1 = Math.Max(etc.Z1, c.Z);
        }
        Add(etc);
    }

    private void CloseOpen()
    {
        foreach (var etc in open.Values) etc.Open = false;
        open.Clear();
    }

    private void Add(Step s)
    {
        Steps.Add(s);
        Index(Steps.Count - 1, s.X0 >> 8, s.Z0 >> 8, s.X1 >> 8, s.Z1 >> 8);
    }

    private void Index(int step, int rx0, int rz0, int rx1, int rz1)
    {
        rx0 = Math.Max(0, rx0); rz0 = Math.Max(0, rz0);
        if (rx1 < rx0 || rz1 < rz0) return;
        // Region indexes are clamped to 0 through 256, so steps reaching past that are indexed
        // only in the nearest regions.
        rx1 = Math.Min(rx1, 256); rz1 = Math.Min(rz1, 256);
        for (int rz = rz0; rz <= rz1; rz++)
            for (int rx = rx0; rx <= rx1; rx++)
            {
                int key = RegionKey(rx, rz);
                if (!byRegion.TryGetValue(key, out var list)) byRegion[key] = list = new List<int>();
                list.Add(step);
            }
    }

    /// <summary>Lays every step of the recipe over the whole of a world.</summary>
    public void LayAll(World w)
    {
        foreach (var s in Steps) Lay(w, s, 0, 0, w.SizeX - 1, w.SizeZ - 1);
    }

    /// <summary>Lays what a step writes into a box of the world, clipped to both.</summary>
    public static void Lay(World w, Step s, int cx0, int cz0, int cx1, int cz1)
    {
        switch (s.Kind)
        {
            case StepKind.Fill: LayFill(w, s.X0, s.Y0, s.Z0, s.X1, s.Y1, s.Z1, s.Value, cx0, cz0, cx1, cz1); break;
            case StepKind.Island: LayIsland(w, s.Cx, s.Cz, s.Rx, s.Rz, s.Top, s.Surface, s.Under, s.Core, cx0, cz0, cx1, cz1); break;
            case StepKind.Cells:
                foreach (var c in s.Cells)
                    if (c.X >= cx0 && c.X <= cx1 && c.Z >= cz0 && c.Z <= cz1)
                        w.SetMap(c.X, c.Y, c.Z, c.Value);
                break;
        }
    }

    public static void LayFill(World w, int x0, int y0, int z0, int x1, int y1, int z1, ulong value, int cx0, int cz0, int cx1, int cz1)
    {
        int x0c = Math.Max(Math.Max(x0, cx0), 0), x1c = Math.Min(Math.Min(x1, cx1), w.SizeX - 1);
        int z0c = Math.Max(Math.Max(z0, cz0), 0), z1c = Math.Min(Math.Min(z1, cz1), w.SizeZ - 1);
        int y0c = Math.Max(y0, 0), y1c = Math.Min(y1, w.SizeY - 1);
        for (int y = y0c; y <= y1c; y++)
            for (int z = z0c; z <= z1c; z++)
                for (int x = x0c; x <= x1c; x++)
                    w.SetMap(x, y, z, value);
    }

    public static void LayIsland(World w, int cx, int cz, int rx, int rz, int top, ushort surface, ushort under, ushort core, int cx0, int cz0, int cx1, int cz1)
    {
        int x0 = Math.Max(cx - rx, cx0), x1 = Math.Min(cx + rx, cx1);
        int z0 = Math.Max(cz - rz, cz0), z1 = Math.Min(cz + rz, cz1);
        for (int z = z0; z <= z1; z++)
            for (int x = x0; x <= x1; x++)
            {
                long dx = x - cx, dz = z - cz;
                // r is the squared distance across the oval scaled to 1024; 1024 is the rim. At dx
                // = rx / 2, dz = 0, r = 256.
                long r = dx * dx * 1024 / ((long)rx * rx) + dz * dz * 1024 / ((long)rz * rz);
                if (r > 1024) continue;
                long rise = Fix.Sqrt((1024 - r) * 1024);
                // The height is the depth below top, from 2 at the rim to top - 1 at the centre,
                // so an island always has its surface and two under layers.
                int height = 2 + (int)((top - 3) * rise / 1024);
                for (int y = top - height; y <= top; y++)
                    w.SetMap(x, y, z, y == top ? surface : y >= top - 2 ? under : core);
            }
    }

    /// <summary>Makes one column of a lazy world from the start: the terrain, then
    /// everything each step of its region that touches it writes, in the order
    /// written.</summary>
    public void MakeColumn(World w, int pcx, int pcz)
    {
        int bx0 = pcx << 4, bz0 = pcz << 4;
        int bx1 = bx0 + 15, bz1 = bz0 + 15;
        if (Terrain != null) w.SetGround(pcx, pcz, Terrain.Columns(w, bx0, bz0));
        if (Terrain != null && Terrain.Grows.Count > 0) Terrain.LayGrown(w, pcx, pcz);
        // pcx >> 4 is the region of the column: 16 columns make one 256-block region, matching
        // RegionKey's use in Index.
        if (!byRegion.TryGetValue(RegionKey(pcx >> 4, pcz >> 4), out var list)) return;
        foreach (int i in list)
        {
            var s = Steps[i];
            // A region's list holds every step touching the region, so steps whose box misses this
            // column are skipped.
            if (s.X1 < bx0 || s.X0 > bx1 || s.Z1 < bz0 || s.Z0 > bz1) continue;
            Lay(w, s, bx0, bz0, bx1, bz1);
        }
    }

    /// <summary>Lays a step into the columns of a world that are already made,
    /// leaving the rest for when they are made.</summary>
    public static void LayIntoMade(World w, Step s)
    {
        int cx0 = Math.Max(0, s.X0 >> 4), cz0 = Math.Max(0, s.Z0 >> 4);
        int cx1 = Math.Min(w.SizeX - 1 >> 4, s.X1 >> 4);
        int cz1 = Math.Min(w.SizeZ - 1 >> 4, s.Z1 >> 4);
        for (int cz = cz0; cz <= cz1; cz++)
            for (int cx = cx0; cx <= cx1; cx++)
            {
                if (!w.ColumnMade(cx, cz)) continue;
                int bx0 = cx << 4, bz0 = cz << 4;
                Lay(w, s, bx0, bz0, bx0 + 15, bz0 + 15);
            }
    }

    /// <summary>A checksum of the recipe, folded into a map's: two maps told apart
    /// only by this would otherwise hash the same. The terrain's own fold counts first.</summary>
    public uint Fingerprint()
    {
        // 2166136261 is the FNV-1a 32-bit offset basis, the start value when there is no terrain.
        uint h = Terrain != null ? Terrain.Fingerprint() : 2166136261;
        foreach (var s in Steps)
        {
            h = Fix.Hash(h, (int)s.Kind);
            h = Fix.Hash(Fix.Hash(Fix.Hash(h, s.X0), s.Y0), s.Z0);
            h = Fix.Hash(Fix.Hash(Fix.Hash(h, s.X1), s.Y1), s.Z1);
            switch (s.Kind)
            {
                // The value is hashed as its low then high 32 bits, so all 64 bits count.
                case StepKind.Fill: h = Fix.Hash(Fix.Hash(h, (int)s.Value), (int)(s.Value >> 32)); break;
                case StepKind.Island:
                    h = Fix.Hash(Fix.Hash(Fix.Hash(Fix.Hash(Fix.Hash(h, s.Cx), s.Cz), s.Rx), s.Rz), s.Top);
                    h = Fix.Hash(Fix.Hash(Fix.Hash(h, s.Surface), s.Under), s.Core);
                    break;
                case StepKind.Cells:
                    foreach (var c in s.Cells)
                        h = Fix.Hash(Fix.Hash(Fix.Hash(Fix.Hash(Fix.Hash(h, c.X), c.Y), c.Z), (int)c.Value), (int)(c.Value >> 32));
                    break;
            }
        }
        return h;
    }

    public int CellCount
    {
        get { int n = 0; foreach (var s in Steps) if (s.Kind == StepKind.Cells) n += s.Cells.Count; return n; }
    }
}
