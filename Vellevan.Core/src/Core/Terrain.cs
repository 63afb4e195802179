using System;
using System.Collections.Generic;

namespace Vellevan.Core;

/// <summary>
/// The plan of a map's ground, and the maker of its columns from it: the height formula and the
/// parts and fields it reads, the lands, the levelled places and lakes, what the ground is made of,
/// the water, what grows on it and the caves under it. Everything is worked out from the plan and
/// the place alone, so the same plan makes the same columns whenever and in whatever order asked.
/// </summary>
public sealed class Terrain
{
    private const long One = TerrainFormula.One;

    /// <summary>The names a where formula reads beside the parts, in this order, then y and the fields:
    /// the ground's height, its slope, how much it faces north and east, the trees' shade and the water's level.</summary>
    public static readonly string[] GroundNames = { "ground", "slope", "north", "east", "shade", "water" };

    public TerrainFormula Height, Bottom, WaterHeight;
    public GroundStep Step;
    /// <summary>The sea's level in blocks (0: none); WaterHeight, where given, is kept under WaterCeiling.</summary>
    public int Water, WaterCeiling;
    public ushort WaterKind, Under, Deep;
    public int UnderDepth = 3;
    public readonly List<GroundRule> Rules = new();
    public readonly List<LevelPlace> Levels = new();
    public readonly List<Lake> Lakes = new();
    public readonly List<GrowRule> Grows = new();
    public readonly List<HerdRule> Herds = new();
    public readonly List<TreeKind> Trees = new();
    public readonly List<TerrainFormula> Parts = new(), Fields = new();
    public readonly List<string> PartNames = new(), FieldNames = new();
    public TerrainFormula.FormulaPicture[] Pictures;
    public Regions Regions;
    public Caves Caves;

    private bool[] waterPlants;
    private bool? shadeRead;

    private uint Seed => Height?.Seed ?? 0;
    // The values the names read: the parts, the ground names, y, the fields, and a cave's depth.
    private int Names => PartNames.Count + 8 + FieldNames.Count;

    /// <summary>The names a where formula reads: the parts, the ground names, y and the fields.</summary>
    public List<string> WhereNames
    {
        get { var n = new List<string>(PartNames); n.AddRange(GroundNames); n.Add("y"); n.AddRange(FieldNames); return n; }
    }

    /// <summary>The names a cave's formula reads: the where names and depth, how far under the top a place is.</summary>
    public List<string> CaveNames
    {
        get { var n = WhereNames; n.Add("depth"); return n; }
    }

    /// <summary>How far round a place made level the ground is pulled back to it, in blocks.</summary>
    public static int Blend(int radius) => Math.Max(4, radius / 2);

    /// <summary>A hash of a place for a use (salt), the same on every machine.</summary>
    public static uint GrowHash(uint seed, int x, int z, int salt)
    {
        uint h = seed * 0x9E3779B1u ^ (uint)x * 0x85EBCA77u ^ (uint)z * 0xC2B2AE3Du ^ (uint)salt * 0x27D4EB2Fu;
        h = (h ^ h >> 15) * 0x2C1B3C6Du;
        h = (h ^ h >> 12) * 0x297A2D39u;
        return h ^ h >> 15;
    }

    /// <summary>The way the ground of a made column faces, from its fine heights, not yet of length one.</summary>
    public static (float, float, float) Normal(GroundColumns column, int lx, int lz)
    {
        var f = column.Fine;
        int c = lx + 1 + (lz + 1) * 18;
        return ((f[c - 1] - f[c + 1]) / 131072f, 1f, (f[c - 18] - f[c + 18]) / 131072f);
    }

    /// <summary>Parses the parts so each reads only those before it, taking them in the order given where they
    /// allow; the names and formulas are added in that order. The error and the part it is of, or nulls.</summary>
    public static (string, string) OrderParts(List<(string, string)> parts, uint seed, int sizeX, int sizeZ,
        List<string> names, List<TerrainFormula> terms) => Order(parts, seed, sizeX, sizeZ, names, names, terms);

    /// <summary>Parses the fields the same way; a field reads the parts, the ground names, y and the fields before it.</summary>
    public static (string, string) OrderFields(List<(string, string)> fields, uint seed, int sizeX, int sizeZ,
        List<string> partNames, List<string> names, List<TerrainFormula> terms)
    {
        var reads = new List<string>(partNames);
        reads.AddRange(GroundNames);
        reads.Add("y");
        return Order(fields, seed, sizeX, sizeZ, reads, names, terms);
    }

    private static (string, string) Order(List<(string, string)> all, uint seed, int sizeX, int sizeZ,
        List<string> reads, List<string> names, List<TerrainFormula> terms)
    {
        var left = new List<(string, string)>(all);
        while (left.Count > 0)
        {
            int was = left.Count;
            for (int i = 0; i < left.Count; i++)
            {
                var f = TerrainFormula.Parse(left[i].Item2, seed, sizeX, sizeZ, out _, reads);
                if (f == null) continue;
                reads.Add(left[i].Item1);
                if (names != reads) names.Add(left[i].Item1);
                terms.Add(f);
                left.RemoveAt(i--);
            }
            if (left.Count == was)
            {
                TerrainFormula.Parse(left[0].Item2, seed, sizeX, sizeZ, out string error, reads);
                return (error, left[0].Item1);
            }
        }
        return (null, null);
    }

    /// <summary>Notes which growing things are water plants, which grow under the water and nowhere else.</summary>
    public void BindWaterPlants(World w)
    {
        var wet = new bool[Grows.Count];
        for (int i = 0; i < wet.Length; i++) wet[i] = Grows[i].Plant != 0 && w.WaterPlant(Grows[i].Plant);
        waterPlants = wet;
    }

    #region Heights
    // The parts at a column into v, then the height there before the places made level and the lakes.
    private long Natural(int x, int z, Span<long> v)
    {
        for (int i = 0; i < Parts.Count; i++) v[i] = Parts[i].At(x, z, v);
        long h = Height == null ? 0 : Height.At(x, z, v);
        if (Regions == null || !Regions.AnyHeight) return h;
        // Each land with a height of its own pulls the ground to it by its share there.
        Span<long> w = stackalloc long[Regions.Count];
        Regions.LandWeights(x, z, w, Regions.Formulas);
        long blended = 0;
        for (int i = 0; i < w.Length; i++)
            if (w[i] > 0) blended += TerrainFormula.Mul(w[i], Regions[i].Height != null ? Regions[i].Height.At(x, z, v) : h);
        return blended;
    }

    // The height with the places made level and the lakes' bowls and rims.
    private long Shaped(int x, int z, long h)
    {
        foreach (var l in Levels)
        {
            long d = TerrainFormula.Distance((long)(x - l.X) * One, (long)(z - l.Z) * One);
            long r = l.Radius * One, blend = Blend(l.Radius) * One;
            if (d >= r + blend) continue;
            long share = d <= r ? One : One - TerrainFormula.Fade(TerrainFormula.Div(d - r, blend));
            h += TerrainFormula.Mul(l.Height * One - h, share);
        }
        foreach (var k in Lakes)
        {
            long d = TerrainFormula.Distance((long)(x - k.X) * One, (long)(z - k.Z) * One);
            long r = k.Radius * One, inner = r * 3 / 4, level = k.Level * One;
            if (d >= r) continue;
            if (d < inner)
            {
                long t = TerrainFormula.Div(d, inner);
                h = Math.Min(h, level - TerrainFormula.Mul(k.Depth * One, One - TerrainFormula.Mul(t, t)));
            }
            // The rim holds the water in: it stands at the water's level and falls back to the ground outside.
            else if (h < level) h += TerrainFormula.Mul(level - h, One - TerrainFormula.Fade(TerrainFormula.Div(d - inner, r - inner)));
        }
        return h;
    }

    /// <summary>The height of the ground by its formulas, the lands' and the places made level and lakes, 65536 to a block.</summary>
    public long FineHeight(int x, int z)
    {
        Span<long> v = stackalloc long[Math.Max(1, PartNames.Count)];
        return Shaped(x, z, Natural(x, z, v));
    }

    /// <summary>The height of the ground by its formulas and the lands' alone, before places are made level and lakes dug.</summary>
    public long HeightAt(int x, int z)
    {
        Span<long> v = stackalloc long[Math.Max(1, PartNames.Count)];
        return Natural(x, z, v);
    }

    /// <summary>The height under which the ground is air (0 without a bottom).</summary>
    public long BottomAt(int x, int z)
    {
        Span<long> v = stackalloc long[Math.Max(1, PartNames.Count)];
        Natural(x, z, v);
        return BottomAt(x, z, v);
    }

    private long BottomAt(int x, int z, ReadOnlySpan<long> parts) => Bottom == null ? 0 : Bottom.At(x, z, parts);

    /// <summary>The value of a part at a column.</summary>
    public long PartAt(int part, int x, int z)
    {
        Span<long> v = stackalloc long[Math.Max(1, PartNames.Count)];
        Natural(x, z, v);
        return v[part];
    }

    // The top of the ground in sixteenths of a block, by the step it climbs in.
    private int Top16(long fine)
    {
        long top = Step switch
        {
            GroundStep.Whole => (fine + 32768 >> 16) << 4,
            GroundStep.Half => (fine + 16384 >> 15) << 3,
            _ => fine + 2048 >> 12,
        };
        return (int)Math.Max(0, Math.Min(World.MostUp * 16L, top));
    }
    #endregion

    #region What the names read
    // Every value the names read at a column, with y at the ground; the ground's fine height.
    private long Sample(int x, int z, Span<long> v)
    {
        long h = Shaped(x, z, Natural(x, z, v));
        Span<long> s = stackalloc long[Math.Max(1, PartNames.Count)];
        long west = Shaped(x - 1, z, Natural(x - 1, z, s)), east = Shaped(x + 1, z, Natural(x + 1, z, s));
        long north = Shaped(x, z - 1, Natural(x, z - 1, s)), south = Shaped(x, z + 1, Natural(x, z + 1, s));
        Fill(x, z, v, h, west, east, north, south);
        return h;
    }

    // The ground names and the fields at a column, its parts already in v.
    private void Fill(int x, int z, Span<long> v, long h, long west, long east, long north, long south)
    {
        int p = PartNames.Count;
        long facesEast = (west - east) / 2, facesNorth = (south - north) / 2;
        v[p] = h;
        v[p + 1] = Math.Max(Math.Abs(facesEast), Math.Abs(facesNorth));
        v[p + 2] = facesNorth;
        v[p + 3] = facesEast;
        v[p + 4] = (shadeRead ??= Reads(p + 4)) ? ShadeAt(x, z) : 0;
        v[p + 5] = Level(x, z, v, out _) * One;
        FieldsAt(x, z, v, h);
    }

    // y and the fields read at it.
    private void FieldsAt(int x, int z, Span<long> v, long y)
    {
        int p = PartNames.Count + 6;
        v[p] = y;
        for (int i = 0; i < Fields.Count; i++) v[p + 1 + i] = Fields[i].At(x, z, v, y);
    }

    // Whether any where formula reads a name.
    private bool Reads(int name)
    {
        var all = new List<TerrainFormula>(Fields);
        foreach (var r in Rules) all.Add(r.Where);
        foreach (var g in Grows) all.Add(g.Where);
        foreach (var h in Herds) all.Add(h.Where);
        if (Regions != null)
            foreach (var land in Regions.All)
            {
                all.Add(land.Where);
                if (land.Rules != null) foreach (var r in land.Rules) all.Add(r.Where);
            }
        return all.Exists(f => f != null && Array.IndexOf(f.PartsUsed, name) >= 0);
    }

    /// <summary>A field at a column, read at a height (65536 to a block).</summary>
    public long FieldAt(int field, int x, long y, int z)
    {
        Span<long> v = stackalloc long[Names];
        Sample(x, z, v);
        FieldsAt(x, z, v, y);
        return v[PartNames.Count + 7 + field];
    }

    /// <summary>A formula of the where names at a column, read at a height.</summary>
    public long WhereAtColumn(TerrainFormula formula, int x, int z, long y)
    {
        Span<long> v = stackalloc long[Names];
        Sample(x, z, v);
        FieldsAt(x, z, v, y);
        return formula.At(x, z, v, y);
    }

    /// <summary>Whether a where formula keeps a column: its share there is over the pick's low 16 bits.</summary>
    public bool Keeps(TerrainFormula where, int x, int z, uint pick)
    {
        Span<long> v = stackalloc long[Names];
        long h = Sample(x, z, v);
        return where.At(x, z, v, h) > (pick & 65535);
    }

    /// <summary>How much of a column lies under the crowns of the trees that may root round it, 0 to 65536.</summary>
    public long ShadeAt(int x, int z)
    {
        long shade = 0;
        for (int r = 0; r < Grows.Count; r++)
        {
            var g = Grows[r];
            if (g.Tree == null || g.OneIn <= 0) continue;
            int half = g.Tree.WidthMax / 2;
            for (int dz = -half; dz <= half; dz++)
                for (int dx = -half; dx <= half; dx++)
                    if (dx * dx + dz * dz <= half * half && GrowHash(Seed, x + dx, z + dz, r) % (uint)g.OneIn == 0)
                        shade += (One - shade) / 2;
        }
        return shade;
    }
    #endregion

    #region Water
    // The level the water would stand at over a column, a lake's within its shore else the sea's, in blocks.
    private int Level(int x, int z, ReadOnlySpan<long> parts, out ushort kind)
    {
        foreach (var k in Lakes)
        {
            long dx = x - k.X, dz = z - k.Z, inner = k.Radius * 3L / 4;
            if (dx * dx + dz * dz < inner * inner) { kind = k.Kind; return k.Level; }
        }
        kind = WaterKind;
        if (WaterHeight != null) return (int)Math.Max(0, Math.Min(WaterCeiling, WaterHeight.At(x, z, parts) >> 16));
        return Water;
    }

    /// <summary>The level the water stands at over a column in blocks, and its kind; 0 where none stands over the ground.</summary>
    public int LiquidAt(int x, int z, out ushort kind)
    {
        Span<long> v = stackalloc long[Math.Max(1, PartNames.Count)];
        long fine = Shaped(x, z, Natural(x, z, v));
        int level = Level(x, z, v, out kind);
        if (kind != 0 && level * 16 > Top16(fine)) return level;
        kind = 0;
        return 0;
    }

    public int WaterAt(int x, int z) => LiquidAt(x, z, out _);
    #endregion

    #region Lands
    /// <summary>Each land's share of a column, 65536 in all, leaving out the unlaid lands.</summary>
    public void RegionWeights(int x, int z, Span<long> w, ulong unlaid = 0)
    {
        if (Regions == null || Regions.FirstFormula >= Regions.Count || (Regions.Formulas & ~unlaid) == 0)
        {
            Weights(x, z, w, unlaid, default);
            return;
        }
        Span<long> v = stackalloc long[Names];
        Sample(x, z, v);
        Weights(x, z, w, unlaid, v);
    }

    // The lands by the map and their shapes, then those laid by formula (which read the sampled values v).
    private void Weights(int x, int z, Span<long> w, ulong unlaid, ReadOnlySpan<long> v)
    {
        if (Regions == null) { w.Clear(); if (w.Length > 0) w[0] = One; return; }
        Regions.LandWeights(x, z, w, unlaid);
        if (v.IsEmpty) return;
        for (int i = Regions.FirstFormula; i < Regions.Count && i < w.Length; i++)
            if (Regions[i].Where != null && (unlaid & 1UL << i) == 0)
                Regions.Layer(w, i, Regions[i].Where.At(x, z, v, v[PartNames.Count]));
    }

    public int StrongestRegion(int x, int z, ulong unlaid = 0)
    {
        if (Regions == null) return 0;
        Span<long> w = stackalloc long[Regions.Count];
        RegionWeights(x, z, w, unlaid);
        return Regions.Strongest(w);
    }

    /// <summary>The land of someone at a column who was in another: held until the new one leads it by an eighth, so a border is not crossed to and fro.</summary>
    public int RegionHeld(int x, int z, int before)
    {
        if (Regions == null) return 0;
        Span<long> w = stackalloc long[Regions.Count];
        RegionWeights(x, z, w);
        int best = Regions.Strongest(w);
        return before >= 0 && before < w.Length && w[before] + One / 8 > w[best] ? before : best;
    }

    public long RegionShare(int region, int x, int z, ulong unlaid = 0)
    {
        if (Regions == null) return region == 0 ? One : 0;
        Span<long> w = stackalloc long[Regions.Count];
        RegionWeights(x, z, w, unlaid);
        return region >= 0 && region < w.Length ? w[region] : 0;
    }

    /// <summary>The land whose ground a column is made of: one with ground rules of its own, else the level's (0).</summary>
    public int GroundRegion(int x, int z)
    {
        if (Regions == null) return 0;
        Span<long> v = stackalloc long[Names];
        Sample(x, z, v);
        return GroundRegion(x, z, v);
    }

    private int GroundRegion(int x, int z, ReadOnlySpan<long> v)
    {
        if (Regions == null) return 0;
        // A land without ground of its own leaves the ground beneath it; one on the painted map, the level's.
        ulong bare = 0;
        for (int i = 1; i < Regions.Count && i < 64; i++) if (Regions[i].Rules == null) bare |= 1UL << i;
        Span<long> w = stackalloc long[Regions.Count];
        Weights(x, z, w, bare, v);
        for (int i = 1; i < w.Length; i++)
            if (Regions[i].Rules == null) { w[0] += w[i]; w[i] = 0; }
        return Regions.Pick(w, x, z, v[PartNames.Count + 1]);
    }

    /// <summary>The land whose growing rules hold in a land's ground: the land itself where it grows its own, else -1, the level's.</summary>
    public int GrowsOwner(int region)
        => Regions != null && region > 0 && region < Regions.Count && Regions[region].OwnGrows ? region : -1;

    /// <summary>Whether the land a column is most of leaves a kind out.</summary>
    public bool LeftOut(ushort kind, int x, int z) => Regions != null && Regions[StrongestRegion(x, z)].Without(kind);

    /// <summary>Which growing rules may root in a box of columns by their lands; null where every one may.</summary>
    public bool[] RulesNear(int x0, int z0, int x1, int z1)
    {
        if (Regions == null) return null;
        ulong lands = Regions.LandsNear(x0, z0, x1, z1);
        var maybe = new bool[Grows.Count];
        for (int r = 0; r < maybe.Length; r++)
        {
            int k = Grows[r].Region;
            maybe[r] = k < 0 || k >= 64 || (lands >> k & 1) != 0;
        }
        return maybe;
    }
    #endregion

    #region The ground
    // What a column is made of: its top, the block under it and how deep, the deep, and the land they are of.
    private (ushort, ushort, ushort, int, int) Made(int x, int z, ReadOnlySpan<long> v, int top16)
    {
        List<GroundRule> rules = Rules;
        ushort under = Under, deep = Deep;
        int depth = UnderDepth, land = GroundRegion(x, z, v);
        if (land > 0)
        {
            var r = Regions[land];
            (rules, under, deep, depth) = (r.Rules, r.Under, r.Deep, r.UnderDepth);
        }
        int p = PartNames.Count;
        long h = v[p], slope = v[p + 1], level = v[p + 5];
        for (int i = 0; i < rules.Count; i++)
        {
            var rule = rules[i];
            bool holds = rule.Test switch
            {
                GroundRule.When.Always => true,
                GroundRule.When.Above => h > rule.Height,
                GroundRule.When.Below => h < rule.Height,
                GroundRule.When.Steep => slope > One,
                GroundRule.When.Flat => slope < One / 4,
                GroundRule.When.NearWater => level > 0 && h < level + 2 * One,
                GroundRule.When.UnderWater => level > 0 && top16 < (level >> 16) * 16,
                _ => false,
            };
            if (holds && (rule.Where == null || rule.Where.At(x, z, v, h) > (GrowHash(Seed, x, z, 3000 + i) & 65535)))
                return (rule.Kind, under, deep, depth, land);
        }
        return (under != 0 ? under : deep, under, deep, depth, land);
    }

    /// <summary>The top of the ground at a column in sixteenths of a block, and the kind of its top block;
    /// with hollows, a cave that opens there lowers it. (0, 0) where there is no ground.</summary>
    public (int, ushort) TopAt(int x, int z, bool hollows = true)
    {
        Span<long> v = stackalloc long[Names];
        long h = Sample(x, z, v);
        int top = Top16(h);
        if (top <= 0 || Bottom != null && BottomAt(x, z, v) >= h) return (0, 0);
        var (kind, under, deep, depth, _) = Made(x, z, v, top);
        if (!hollows || Caves == null || Caves.Kinds.Count == 0) return (top, kind);
        int cell = (top + 15) / 16 - 1, y = cell;
        while (y > 0 && HollowAt(x, y, z, cell, v)) y--;
        if (y == cell) return (top, kind);
        return ((y + 1) * 16, y > cell - depth && under != 0 ? under : deep);
    }

    /// <summary>Whether a growing rule roots at a column, and where: the top of the ground there in sixteenths.</summary>
    public bool RootAt(int rule, int x, int z, ref int root)
    {
        var g = Grows[rule];
        uint hash = GrowHash(Seed, x, z, rule);
        if (g.OneIn <= 0 || hash % (uint)g.OneIn != 0) return false;
        Span<long> v = stackalloc long[Names];
        long h = Sample(x, z, v);
        int top = Top16(h);
        if (top <= 0 || Bottom != null && BottomAt(x, z, v) >= h) return false;
        var (kind, _, _, _, land) = Made(x, z, v, top);
        if (!Roots(rule, x, z, v, top, kind, land, hash)) return false;
        int cell = (top + 15) / 16 - 1;
        if (Caves != null && Caves.Kinds.Count > 0 && HollowAt(x, cell, z, cell, v)) return false;
        root = top;
        return true;
    }

    // The tests of a rule past its roll: on what, in or out of the water, in which land, and where.
    private bool Roots(int rule, int x, int z, ReadOnlySpan<long> v, int top16, ushort surface, int land, uint hash)
    {
        var g = Grows[rule];
        if (g.On != 0 && surface != g.On) return false;
        bool wet = v[PartNames.Count + 5] > 0 && (v[PartNames.Count + 5] >> 16) * 16 > top16;
        if (wet != (waterPlants != null && waterPlants[rule])) return false;
        if (Regions != null && g.Region != GrowsOwner(land)) return false;
        return g.Where == null || g.Where.At(x, z, v, v[PartNames.Count]) > (hash >> 16);
    }

    /// <summary>The 16 × 16 columns from a corner: the ground, its water and plants, its caves and what lies in them.
    /// Trees and patterns are laid apart, by LayGrown.</summary>
    public GroundColumns Columns(World w, int bx, int bz)
    {
        var g = new GroundColumns();
        int p = PartNames.Count, n = Names, sizeY = w.SizeY;
        var values = new long[256 * n];
        Span<long> s = stackalloc long[Math.Max(1, p)];
        for (int j = 0; j < 18; j++)
            for (int i = 0; i < 18; i++)
            {
                int x = bx + i - 1, z = bz + j - 1;
                var v = i > 0 && j > 0 && i < 17 && j < 17 ? values.AsSpan((i - 1 | j - 1 << 4) * n, n) : s;
                g.Fine[i + j * 18] = Shaped(x, z, Natural(x, z, v));
            }
        var forms = new Dictionary<ulong, ushort>();
        ushort FormOf(ulong value)
        {
            if (!forms.TryGetValue(value, out var f)) forms[value] = f = w.FormOf(w.Normal(value));
            return f;
        }
        var caves = Caves;
        bool cuts = caves != null && caves.Kinds.Count > 0, lies = caves != null && caves.Faces.Count + caves.Ores.Count + caves.Plants.Count > 0;
        var cut = cuts || lies ? new bool[256 * sizeY] : null;
        var specks = new List<(short, ushort)>();
        int low = int.MaxValue, high = -1;
        g.MinTop = int.MaxValue;
        for (int i = 0; i < 256; i++)
        {
            int x = bx + (i & 15), z = bz + (i >> 4), c = (i & 15) + 1 + ((i >> 4) + 1) * 18;
            var v = values.AsSpan(i * n, n);
            long h = g.Fine[c];
            Fill(x, z, v, h, g.Fine[c - 1], g.Fine[c + 1], g.Fine[c - 18], g.Fine[c + 18]);
            int top16 = Top16(h), top = Math.Min(sizeY - 1, (top16 + 15) / 16 - 1);
            int bottom = Bottom == null ? 0 : (int)Math.Max(0, Math.Min(sizeY, BottomAt(x, z, v) + One - 1 >> 16));
            if (bottom > top || top16 <= 0) top = -1;
            // Water stands only where its level is over the ground; the caves under it are flooded too.
            int level = Level(x, z, v, out ushort liquid);
            g.Water[i] = (short)(liquid == 0 || level * 16 <= top16 ? 0 : Math.Min(sizeY, level));
            g.WaterForm[i] = FormOf(liquid);
            g.Top[i] = (short)top;
            g.Bottom[i] = (short)bottom;
            g.MinTop = Math.Min(g.MinTop, top);
            g.MaxTop = Math.Max(g.MaxTop, Math.Max(top, g.Water[i] - 1));
            if (top < 0) continue;
            g.AnyBottom |= bottom > 0;
            var (kind, under, deep, depth, land) = Made(x, z, v, top16);
            // A top short of a whole block is a layer of its sixteenths, and a plant on it sinks to it.
            int part = top == (top16 + 15) / 16 - 1 ? top16 & 15 : 0;
            g.TopForm[i] = FormOf(part == 0 ? kind : BlockValue.Of(kind, 0, 0, Shapes.Layer(part).Id));
            g.UnderForm[i] = FormOf(under != 0 ? under : deep);
            g.DeepForm[i] = FormOf(deep);
            g.UnderDepth[i] = (byte)Math.Min(255, depth + 1);
            for (int r = 0; r < Grows.Count && top + 1 < sizeY; r++)
            {
                var grow = Grows[r];
                uint hash = GrowHash(Seed, x, z, r);
                if (grow.Plant == 0 || grow.Tree != null || grow.Pattern != null || grow.OneIn <= 0 || hash % (uint)grow.OneIn != 0
                    || !Roots(r, x, z, v, top16, kind, land, hash) || Regions != null && Regions[land].Without(grow.Plant)) continue;
                g.PlantForm[i] = FormOf(part == 0 ? grow.Plant : BlockValue.WithSink(grow.Plant, 16 - part));
                g.MaxTop = Math.Max(g.MaxTop, top + 1);
                break;
            }
            if (cuts)
            {
                for (int y = Math.Max(1, bottom); y <= top; y++)
                    if (cut[i * sizeY + y] = HollowAt(x, y, z, top, v)) { low = Math.Min(low, y); high = Math.Max(high, y); }
                if (cut[i * sizeY + top]) g.PlantForm[i] = 0;
            }
            if (!lies) continue;
            specks.Clear();
            for (int y = Math.Max(1, bottom); y <= top; y++)
            {
                ushort speck = Speck(x, y, z, top, bottom, v, cut, i * sizeY);
                if (speck != 0) specks.Add(((short)y, FormOf(speck)));
            }
            if (specks.Count == 0) continue;
            g.SpeckForm ??= new ushort[256][];
            g.SpeckY ??= new short[256][];
            g.SpeckForm[i] = specks.ConvertAll(k => k.Item2).ToArray();
            g.SpeckY[i] = specks.ConvertAll(k => k.Item1).ToArray();
        }
        if (high >= 0)
        {
            (g.HollowLow, g.HollowHigh, g.HollowWords) = (low, high, (high - low >> 6) + 1);
            g.Hollows = new ulong[256 * g.HollowWords];
            for (int i = 0; i < 256; i++)
                for (int y = low; y <= high; y++)
                    if (cut[i * sizeY + y]) g.Hollows[i * g.HollowWords + (y - low >> 6)] |= 1UL << (y - low & 63);
        }
        if (caves != null && caves.Fills.Count > 0)
        {
            g.FillForm = caves.Fills.ConvertAll(f => FormOf(f.Kind)).ToArray();
            g.FillBelow = caves.Fills.ConvertAll(f => f.Below).ToArray();
        }
        return g;
    }

    /// <summary>Lays what grows whole in a made column: the trees and patterns rooted in it or near enough to reach into it.</summary>
    public void LayGrown(World w, int pcx, int pcz)
    {
        int x0 = pcx << 4, z0 = pcz << 4;
        var cells = new List<MapRecipe.CellValue>();
        for (int r = 0; r < Grows.Count; r++)
        {
            var g = Grows[r];
            if (g.Tree == null && g.Pattern == null || g.OneIn <= 0) continue;
            int reach = g.Tree != null ? g.Tree.Reach : g.Reach;
            for (int z = z0 - reach; z < z0 + 16 + reach; z++)
                for (int x = x0 - reach; x < x0 + 16 + reach; x++)
                {
                    int root = 0;
                    if (!RootAt(r, x, z, ref root)) continue;
                    cells.Clear();
                    if (g.Tree != null) g.Tree.Grow(Seed, x, z, r, cells);
                    else cells.AddRange(g.Pattern);
                    var land = Regions?[StrongestRegion(x, z)];
                    // A tree stands in what the ground leaves open, its foot in the ground's top layer.
                    int y0 = root >> 4;
                    foreach (var c in cells)
                    {
                        int cx = x + c.X, cy = y0 + c.Y, cz = z + c.Z;
                        if (cx < x0 || cx >= x0 + 16 || cz < z0 || cz >= z0 + 16 || !w.Inside(cx, cy, cz)) continue;
                        if (land != null && land.Without(BlockValue.Kind(c.Value))) continue;
                        if (g.Tree != null && c.Y != 0 && w.Get(cx, cy, cz) != 0 && !w.IsPlant(w.Get(cx, cy, cz))) continue;
                        w.SetMap(cx, cy, cz, c.Value);
                    }
                }
        }
    }
    #endregion

    #region Caves
    /// <summary>Whether the caves cut a cell, as the formulas make it; top is the cell the column's top lies in.</summary>
    public bool HollowAt(int x, int y, int z, int top)
    {
        if (Caves == null || Caves.Kinds.Count == 0) return false;
        Span<long> v = stackalloc long[Names];
        Sample(x, z, v);
        return HollowAt(x, y, z, top, v);
    }

    // y, the fields and depth at a cell into v; y in 65536ths.
    private long AtCell(int x, int y, int z, int top, Span<long> v)
    {
        long at = (long)y * One;
        FieldsAt(x, z, v, at);
        v[Names - 1] = (long)(top - y) * One;
        return at;
    }

    private bool HollowAt(int x, int y, int z, int top, Span<long> v)
    {
        if (Caves == null || y < 1 || y > top) return false;
        long at = AtCell(x, y, z, top, v);
        for (int k = 0; k < Caves.Kinds.Count; k++)
        {
            var c = Caves.Kinds[k];
            if (c.Where != null && c.Where.At(x, z, v, at) <= One / 2) continue;
            if (Cut(c, k, x, y, z, top, v, at)) return true;
        }
        return false;
    }

    // Whether one kind of hollow cuts a cell.
    private bool Cut(in CaveKind c, int k, int x, int y, int z, int top, ReadOnlySpan<long> v, long at)
    {
        uint seed = Seed + 7919u * (uint)(k + 1);
        long fx = x * One, fz = z * One;
        switch (c.Shape)
        {
            case CaveShape.Tunnels:
            {
                // Where two noises both pass nought: winding tubes about Size across, Every apart.
                long every = Math.Max(8, c.Every) * One, r = c.Size * One * One / (2 * every);
                long a = TerrainFormula.Gradient3(seed, fx, at, fz, every), b = TerrainFormula.Gradient3(seed + 1, fx, at, fz, every);
                return a * a + b * b < r * r;
            }
            case CaveShape.Halls:
                if (c.Pillars > 0 && TerrainFormula.Noise(seed + 2, fx, fz, 6 * One) < c.Pillars) return false;
                return TerrainFormula.Gradient3(seed, fx, at * 2, fz, Math.Max(8, c.Size) * One) > One * 3 / 10;
            case CaveShape.Chasm:
                return top - y < 6 * c.Width && Math.Abs(TerrainFormula.Gradient(seed, fx, fz, 24L * Math.Max(2, c.Width) * One)) < One / 48;
            case CaveShape.Deep:
            {
                long floor = c.From * One + (c.Floor?.At(x, z, v, at) ?? 0), roof = c.To * One + (c.Roof?.At(x, z, v, at) ?? 0);
                return at >= floor && at < roof && y < top - 3;
            }
            case CaveShape.Shafts:
            {
                int every = Math.Max(16, c.Every), r = Math.Max(1, c.Radius), gx = Floor(x, every), gz = Floor(z, every);
                uint h = GrowHash(seed, gx, gz, 0), room = (uint)Math.Max(1, every - 2 * r);
                int dx = x - (gx * every + r + (int)(h % room)), dz = z - (gz * every + r + (int)((h >> 12) % room));
                return dx * dx + dz * dz <= r * r && top - y < every / 2 + (int)((h >> 20) % (uint)every);
            }
            case CaveShape.Geodes:
            {
                // One ball in a third of the cubes of four sizes a side, kept inside its cube.
                int span = 4 * Math.Max(2, c.Size), r = Math.Max(1, c.Size / 2), gx = Floor(x, span), gy = Floor(y, span), gz = Floor(z, span);
                uint h = GrowHash(seed + (uint)gy, gx, gz, 1), room = (uint)(span - 2 * r);
                if (GrowHash(seed + (uint)gy, gx, gz, 2) % 3 != 0) return false;
                int dx = x - (gx * span + r + (int)(h % room)), dy = y - (gy * span + r + (int)((h >> 10) % room)), dz = z - (gz * span + r + (int)((h >> 20) % room));
                return dx * dx + dy * dy + dz * dz <= r * r;
            }
            default:
                return c.Hollow != null && c.Hollow.At(x, z, v, at) > 0;
        }
    }

    private static int Floor(int a, int b) => a >= 0 ? a / b : -((-a - 1) / b) - 1;

    // What lies in a cell of a column apart from its layers: a face of a cave's floor or ceiling, an ore, or a plant of the dark; 0 for none.
    private ushort Speck(int x, int y, int z, int top, int bottom, Span<long> v, bool[] cut, int at)
    {
        var caves = Caves;
        bool hollow = cut[at + y], floor = y < top && cut[at + y + 1], ceiling = y > bottom && y > 1 && cut[at + y - 1];
        if (hollow)
        {
            bool onFloor = y - 1 >= Math.Max(1, bottom) && !cut[at + y - 1], underCeiling = y + 1 <= top && !cut[at + y + 1];
            for (int k = 0; k < caves.Plants.Count; k++)
            {
                var p = caves.Plants[k];
                if (!(p.On == CaveFace.Floor ? onFloor : underCeiling) || p.OneIn <= 0 || GrowHash(Seed + (uint)y, x, z, 5000 + k) % (uint)p.OneIn != 0) continue;
                if (p.Where == null || p.Where.At(x, z, v, AtCell(x, y, z, top, v)) > 0) return p.Plant;
            }
            return 0;
        }
        for (int k = 0; k < caves.Faces.Count; k++)
        {
            var f = caves.Faces[k];
            if (!(f.On == CaveFace.Floor ? floor : ceiling) || (GrowHash(Seed + (uint)y, x, z, 6000 + k) & 65535) >= f.Share) continue;
            if (f.Where == null || f.Where.At(x, z, v, AtCell(x, y, z, top, v)) > 0) return f.Kind;
        }
        for (int k = 0; k < caves.Ores.Count; k++)
        {
            var o = caves.Ores[k];
            int depth = top - y, veins = Math.Max(1, Math.Min(64, o.Veins));
            if (depth < o.From || depth > o.To) continue;
            // Ore gathers in cubes of four a side, a cube in so many holding a vein of some of its cells.
            uint seed = Seed + 104729u * (uint)(k + 1);
            if ((GrowHash(seed + (uint)(y >> 2), x >> 2, z >> 2, 7000) & 65535) < o.Share * 64 / veins
                && GrowHash(seed + (uint)y, x, z, 7001) % 64 < (uint)veins) return o.Kind;
        }
        return 0;
    }
    #endregion

    /// <summary>A checksum of everything the plan makes the ground from.</summary>
    public uint Fingerprint()
    {
        uint h = 2166136261;
        void Text(string text)
        {
            if (text != null) foreach (char c in text) h = Fix.Hash(h, c);
            h = Fix.Hash(h, '|');
        }
        void Numbers(params long[] all) { foreach (var a in all) h = Fix.Hash(h, a); }
        Text(Height?.Text); Text(Bottom?.Text); Text(WaterHeight?.Text);
        Numbers(Seed, (long)Step, Water, WaterCeiling, WaterKind, Under, Deep, UnderDepth);
        foreach (var r in Rules) { Numbers((long)r.Test, r.Height, r.Kind); Text(r.Where?.Text); }
        foreach (var l in Levels) Numbers(l.X, l.Z, l.Radius, l.Height);
        foreach (var l in Lakes) Numbers(l.X, l.Z, l.Radius, l.Level, l.Depth, l.Kind);
        for (int i = 0; i < Parts.Count; i++) { Text(PartNames[i]); Text(Parts[i].Text); }
        for (int i = 0; i < Fields.Count; i++) { Text(FieldNames[i]); Text(Fields[i].Text); }
        foreach (var t in Trees)
        {
            Text(t.Name); Text(t.CrownText);
            Numbers(t.Trunk, t.Leaves, t.HeightMin, t.HeightMax, t.WidthMin, t.WidthMax, t.BranchesMin, t.BranchesMax,
                (long)t.Crown, t.Gaps, t.Lean, t.Thick, t.Varies);
            if (t.Shades != null) foreach (var s in t.Shades) Numbers(s);
        }
        foreach (var g in Grows)
        {
            Numbers(g.Plant, g.OneIn, g.On, g.Reach, g.Region, Trees.IndexOf(g.Tree));
            Text(g.Where?.Text);
            if (g.Pattern != null) foreach (var c in g.Pattern) Numbers(c.X, c.Y, c.Z, (long)c.Value, (long)(c.Value >> 32));
        }
        if (Pictures != null) foreach (var p in Pictures) Numbers(p?.Mark() ?? 0);
        if (Regions != null) h = Regions.Fingerprint(h);
        if (Caves != null)
        {
            foreach (var k in Caves.Kinds)
            {
                Numbers((long)k.Shape, k.Size, k.Every, k.Width, k.Radius, k.From, k.To, k.Pillars);
                Text(k.Where?.Text); Text(k.Floor?.Text); Text(k.Roof?.Text); Text(k.Hollow?.Text);
            }
            foreach (var f in Caves.Faces) { Numbers((long)f.On, f.Kind, f.Share); Text(f.Where?.Text); }
            foreach (var o in Caves.Ores) Numbers(o.Kind, o.From, o.To, o.Veins, o.Share);
            foreach (var f in Caves.Fills) Numbers(f.Kind, f.Below);
            foreach (var p in Caves.Plants) { Numbers(p.Plant, (long)p.On, p.OneIn); Text(p.Where?.Text); }
        }
        return h;
    }
}
