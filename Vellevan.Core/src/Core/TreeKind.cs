using System;

namespace Vellevan.Core;

/// <summary>
/// A kind of tree the ground grows: its trunk and leaves, the range of its heights (from the
/// ground to the top of its crown), widths (of its crown) and branches, the shape of its crown,
/// and how its leaves vary. Gaps, Lean and Varies are hundredths.
/// </summary>
public sealed class TreeKind
{
    /// <summary>The named crowns, in <see cref="CrownShape"/>'s order; any other crown is a formula.</summary>
    public static readonly string[] CrownShapeNames = { "round", "cone", "column", "umbrella" };

    /// <summary>What a crown's formula reads besides x and z (across from its middle): y up from
    /// its middle, w its width and h its height.</summary>
    public static readonly string[] CrownNames = { "y", "w", "h" };

    public string Name = "";
    public ushort Trunk, Leaves;
    public int HeightMin, HeightMax, WidthMin, WidthMax, BranchesMin, BranchesMax;
    public CrownShape Crown;
    public TerrainFormula CrownFormula;
    public string CrownText;

    /// <summary>The share of its crown left out, how far it leans at its top for each block of
    /// height, and the share of its leaves that are one of its shades.</summary>
    public int Gaps, Lean, Varies;

    /// <summary>How wide its trunk is: 1 or 2 blocks.</summary>
    public int Thick = 1;

    public ushort[] Shades;

    /// <summary>How far it reaches from its root: its crown's half width, its lean, its branches'
    /// tufts and its thickness together.</summary>
    public int Reach => (WidthMax + 1) / 2 + (Lean * HeightMax + 99) / 100 + 2 + (Thick - 1);

    /// <summary>The sizes one tree grows to, in blocks.</summary>
    public struct Shape
    {
        public int Height, Width, Branches, CrownBottom, CrownHeight;
    }

    static readonly int[] WayX = { 1, 1, 0, -1, -1, -1, 0, 1 };
    static readonly int[] WayZ = { 0, 1, 1, 1, 0, -1, -1, -1 };

    /// <summary>The sizes of the tree grown by a rule at a root, the same wherever it is asked.</summary>
    public Shape ShapeAt(uint seed, int x, int z, int rule)
    {
        uint dice = Dice(seed, x, z, rule);
        var s = new Shape
        {
            Height = Math.Max(2, HeightMin + Roll(ref dice, HeightMax - HeightMin + 1)),
            Width = Math.Max(1, WidthMin + Roll(ref dice, WidthMax - WidthMin + 1)),
            Branches = BranchesMin + Roll(ref dice, BranchesMax - BranchesMin + 1),
        };
        // A cone or a column takes most of the height, an umbrella a flat top, a round crown is
        // as tall as it is wide; at least one block of trunk stays under any of them.
        int crown = Crown switch
        {
            CrownShape.Cone => s.Height * 2 / 3,
            CrownShape.Column => s.Height * 3 / 4,
            CrownShape.Umbrella => (s.Width + 2) / 3,
            _ => Math.Min(s.Width, s.Height * 2 / 3),
        };
        s.CrownHeight = Math.Max(1, Math.Min(s.Height - 1, crown));
        s.CrownBottom = s.Height - s.CrownHeight;
        return s;
    }

    /// <summary>
    /// Grows the tree a rule roots at a place into cells, from its root: y 0 is the block above
    /// the ground. The trunk goes first, then the branches with their tufts, then the crown; a
    /// cell already taken keeps what it has.
    /// </summary>
    public void Grow(uint seed, int x, int z, int rule, List<MapRecipe.CellValue> cells)
    {
        Shape s = ShapeAt(seed, x, z, rule);
        uint dice = ~Dice(seed, x, z, rule);
        var taken = new HashSet<(int, int, int)>();
        void Put(int px, int py, int pz, ushort block)
        {
            if (taken.Add((px, py, pz)))
                cells.Add(new MapRecipe.CellValue { X = px, Y = py, Z = pz, Value = BlockValue.Of(block) });
        }

        // The lean is spread up the trunk: at the top it is Lean hundredths of the height.
        int way = Roll(ref dice, 8), lean = Lean * s.Height / 100;
        int top = Math.Max(0, s.Height - 2);
        for (int y = 0; y <= top; y++)
            for (int tz = 0; tz < Thick; tz++)
                for (int tx = 0; tx < Thick; tx++)
                    Put(WayX[way] * lean * y / s.Height + tx, y, WayZ[way] * lean * y / s.Height + tz, Trunk);

        // Each branch leaves the trunk below the crown and reaches out at most half the crown's
        // width, rising a block every second step, with a tuft of leaves at its end.
        for (int b = 0; b < s.Branches; b++)
        {
            int dir = Roll(ref dice, 8), by = s.Height / 3 + Roll(ref dice, Math.Max(1, s.CrownBottom - s.Height / 3 + 1));
            int bx = WayX[way] * lean * by / s.Height, bz = WayZ[way] * lean * by / s.Height;
            int length = 1 + Roll(ref dice, (s.Width + 1) / 2);
            for (int step = 1; step <= length; step++)
            {
                bx += WayX[dir]; bz += WayZ[dir];
                if (step % 2 == 0) by++;
                Put(bx, by, bz, Trunk);
            }
            Put(bx, by + 1, bz, Leaves);
            for (int i = 0; i < 8; i += 2) Put(bx + WayX[i], by, bz + WayZ[i], Leaves);
        }

        // The crown is tested at each cell's middle, across from the axis over the trunk's top and
        // up from the crown's own middle.
        int cx = WayX[way] * lean * top / s.Height, cz = WayZ[way] * lean * top / s.Height;
        int half = s.Width / 2;
        double r = s.Width / 2.0;
        Span<long> parts = stackalloc long[3];
        parts[1] = s.Width * TerrainFormula.One;
        parts[2] = s.CrownHeight * TerrainFormula.One;
        for (int j = 0; j < s.CrownHeight; j++)
        {
            double up = (j + 0.5) / s.CrownHeight;
            parts[0] = (2 * j + 1 - s.CrownHeight) * TerrainFormula.One / 2;
            // The radius of a row: a cone narrows to its top, an umbrella widens to it, a column
            // keeps its width and a round crown is an ellipsoid.
            double across = Crown switch
            {
                CrownShape.Cone => r * (1 - up) + 0.5,
                CrownShape.Umbrella => r * up + 0.5,
                CrownShape.Column => r,
                _ => r * Math.Sqrt(Math.Max(0, 1 - (2 * up - 1) * (2 * up - 1))),
            };
            for (int dz = -half; dz <= half; dz++)
                for (int dx = -half; dx <= half; dx++)
                {
                    bool inside = Crown == CrownShape.Formula && CrownFormula != null
                        ? CrownFormula.At(dx, dz, parts, parts[0]) > 0
                        : dx * dx + dz * dz <= across * across;
                    if (!inside || Roll(ref dice, 100) < Gaps) continue;
                    ushort leaf = Shades != null && Shades.Length > 0 && Roll(ref dice, 100) < Varies
                        ? Shades[Roll(ref dice, Shades.Length)] : Leaves;
                    Put(cx + dx, s.CrownBottom + j, cz + dz, leaf);
                }
        }
    }

    static uint Dice(uint seed, int x, int z, int rule)
        => Fix.Hash(Fix.Hash(Fix.Hash(Fix.Hash(2166136261u, (int)seed), x), z), rule);

    /// <summary>A number below n from the dice, which it moves on; 0 when n is 1 or less.</summary>
    static int Roll(ref uint dice, int n)
    {
        dice = dice * 1664525 + 1013904223;
        return n <= 1 ? 0 : (int)((dice >> 8) % (uint)n);
    }
}
