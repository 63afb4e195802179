using System;
using System.Collections.Generic;

namespace Vellevan.Core;

/// <summary>
/// One box of a shape: sixteenths of a block, measured from the block's corner.
/// Its heights may run up to 32, so a shape may reach into the space above it.
/// </summary>
public readonly struct Box : IEquatable<Box>
{
    public readonly short X0, Y0, Z0, X1, Y1, Z1;

    public Box(int x0, int y0, int z0, int x1, int y1, int z1)
    {
        X0 = (short)x0; Y0 = (short)y0; Z0 = (short)z0;
        X1 = (short)x1; Y1 = (short)y1; Z1 = (short)z1;
    }

    public static readonly Box Whole = new(0, 0, 0, 16, 16, 16);

    public bool Equals(Box o) =>
        X0 == o.X0 && Y0 == o.Y0 && Z0 == o.Z0 && X1 == o.X1 && Y1 == o.Y1 && Z1 == o.Z1;

    public override bool Equals(object obj) => obj is Box b && Equals(b);

    /// <summary>
    /// The fields are packed into overlapping bits, so equal boxes always hash the same but
    /// different boxes may collide.
    /// </summary>
    public override int GetHashCode() => X0 | Y0 << 5 | Z0 << 11 | X1 << 16 | Y1 << 21 | Z1 << 27;

    public override string ToString() => $"{{ {X0}, {Y0}, {Z0}, {X1}, {Y1}, {Z1} }}";
}

/// <summary>
/// A shape a block may take: its boxes, the way it turns, and its boxes for
/// each turn, worked out once.
/// </summary>
public sealed class ShapeDef
{
    public int Id;
    public string Name = "";
    public ShapeWay Way;
    public Box[] Boxes = Array.Empty<Box>();
    public bool Tall;

    /// <summary>
    /// One entry for each of the 12 turns, filled in the first time it is asked for.
    /// </summary>
    private readonly Box[][][] turned = new Box[Shapes.Turns][][];

    // The boxes of one turn, split into the lower (0) and the upper (1) block.
    public Box[] Turned(int turn, int part)
    {
        // Tall shapes fold to their facing, so several turns share the same entry.
        turn = Shapes.Valid(turn, Tall);
        var all = turned[turn];
        if (all == null)
        {
            var boxes = new Box[Boxes.Length];
            for (int i = 0; i < Boxes.Length; i++) boxes[i] = Shapes.Oriented(Boxes[i], turn);
            all = new[] { Shapes.Part(boxes, 0), Shapes.Part(boxes, 1) };
            turned[turn] = all;
        }
        // part & 1 means any odd part is read as the upper block.
        return all[part & 1];
    }
}

/// <summary>
/// The ready-made shapes and the little they do: a turn's boxes, the sixteenths
/// of their faces, and their voxels.
/// </summary>
public static class Shapes
{
    public const int Sixteen = 16;
    /// <summary>
    /// 4 facings times 3 attitudes.
    /// </summary>
    public const int Turns = 12;
    public const int MostBoxes = 32;
    public const int MostBoxesInAll = 8000;
    public const int ContentLevel = 14;

    // How the one degree of freedom is told apart: facing="south" for the shapes
    // that turn by a facing, and corner="south_east" for the ones that turn by a corner.
    public static readonly string[] Facings = { "north", "east", "south", "west" };
    public static readonly string[] Corners = { "north_east", "south_east", "south_west", "north_west" };
    public static readonly string[] Attitudes = { "upright", "upside_down", "lying" };

    // Ready-made shapes, by number and by name.
    private static readonly List<ShapeDef> ready = new();
    private static readonly Dictionary<string, ShapeDef> readyByName = new(StringComparer.Ordinal);

    // Words that already mean something of their own.
    public static readonly string[] Reserved =
        { "cube", "plant", "glass", "leaves", "whole", "air", "liquid" };

    public const int East = 0;
    public const int West = 1;
    public const int Up = 2;
    public const int Down = 3;
    public const int North = 4;
    public const int South = 5;

    /// <summary>The turn of a facing (0 to 3) and an attitude (0 to 2).</summary>
    public static int Turn(int facing, int attitude) =>
        (facing & 3) + 4 * Math.Max(0, Math.Min(2, attitude));

    public static int FacingOf(int turn) => turn & 3;

    /// <summary>
    /// Turns 12 to 15 would read as attitude 3 and are clamped to 2.
    /// </summary>
    public static int AttitudeOf(int turn) => Math.Min(2, (turn >> 2) & 3);

    /// <summary>A turn a shape can take: a tall shape only turns by its facing, and a turn out of range is 0.</summary>
    public static int Valid(int turn, bool tall)
    {
        if (turn < 0 || turn >= Turns) return 0;
        // Only facings 0 to 3 are left for a tall shape.
        return tall ? turn & 3 : turn;
    }

    static Shapes()
    {
        void Add(string name, ShapeWay way, Box[] boxes) =>
            AddReady(new ShapeDef { Name = name, Way = way, Boxes = boxes });

        Box B(int x0, int y0, int z0, int x1, int y1, int z1) => new(x0, y0, z0, x1, y1, z1);
        const int s = 16;

        // The ready shapes, numbered from one in the order they are added, and a
        // layer of each height.
        Add("slab", ShapeWay.None, new[] { B(0, 0, 0, s, 8, s) });
        Add("slab_top", ShapeWay.None, new[] { B(0, 8, 0, s, 16, s) });
        Add("stair", ShapeWay.Facing, new[] { B(0, 0, 0, s, 8, s), B(0, 8, 8, s, 16, s) });
        Add("stair_top", ShapeWay.Facing, new[] { B(0, 8, 0, s, 16, s), B(0, 0, 8, s, 8, s) });
        Add("half", ShapeWay.Facing, new[] { B(0, 0, 8, s, 16, s) });
        Add("post", ShapeWay.Corner, new[] { B(8, 0, 8, 16, 16, 16) });
        Add("stair_corner", ShapeWay.Corner, new[] { B(0, 0, 0, s, 8, s), B(8, 8, 8, 16, 16, 16) });
        Add("stair_inner", ShapeWay.Corner, new[] { B(0, 0, 0, s, 8, s), B(0, 8, 8, s, 16, s), B(8, 8, 0, 16, 16, 8) });
        Add("wall", ShapeWay.None, new[] { B(4, 0, 4, 12, 16, 12) });
        Add("pole", ShapeWay.None, new[] { B(6, 0, 6, 10, 16, 10) });
        Add("pane", ShapeWay.Facing, new[] { B(0, 0, 7, s, 16, 9) });
        Add("carpet", ShapeWay.None, new[] { B(0, 0, 0, s, 1, s) });
        Add("beam", ShapeWay.Facing, new[] { B(6, 6, 0, 10, 10, 16) });
        // layer_1 to layer_15; a layer of 16 would be a whole block.
        for (int i = 1; i < s; i++) Add("layer_" + i, ShapeWay.None, new[] { B(0, 0, 0, s, i, s) });
    }

    private static void AddReady(ShapeDef s)
    {
        // The number is the order a shape was added, starting at 1, so adding shapes anywhere but
        // the end renumbers the later ones.
        s.Id = ready.Count + 1;
        s.Tall = Tall(s.Boxes);
        ready.Add(s);
        // A shape added under a name already in use replaces the old one by name but keeps its
        // place in Ready.
        readyByName[s.Name] = s;
    }

    /// <summary>The ready shapes, in number order.</summary>
    public static IReadOnlyList<ShapeDef> Ready => ready;

    public static ShapeDef ReadyNamed(string name) =>
        name != null && readyByName.TryGetValue(name, out var s) ? s : null;

    /// <summary>The ready layer of n sixteenths, from 1 to 15.</summary>
    public static ShapeDef Layer(int sixteenths) =>
        ReadyNamed("layer_" + Math.Max(1, Math.Min(15, sixteenths)));

    /// <summary>True when any box of it reaches above one block.</summary>
    public static bool Tall(Box[] boxes)
    {
        foreach (var b in boxes) if (b.Y1 > 16) return true;
        return false;
    }

    /// <summary>
    /// Why a list of boxes will not do as a shape, or null when it will.
    /// </summary>
    public static string Wrong(IReadOnlyList<int[]> boxes)
    {
        if (boxes.Count == 0)
            return "a shape needs at least one box, like { { 0, 0, 0, 16, 8, 16 } } (a slab)";
        if (boxes.Count > MostBoxes)
            return $"a shape has at most {MostBoxes} boxes, not {boxes.Count}: every body that touches the block asks each of them";
        for (int i = 0; i < boxes.Count; i++)
        {
            int[] b = boxes[i];
            if (b.Length != 6)
                return $"box {i + 1} needs six numbers, {{ x0, y0, z0, x1, y1, z1 }}, in sixteenths of a block";
            for (int a = 0; a < 6; a++)
            {
                // Only the heights, y0 and y1, may reach 32.
                int most = a == 1 || a == 4 ? 32 : Sixteen;
                if (b[a] < 0 || b[a] > most)
                    return $"box {i + 1}: {b[a]} is not from 0 to {most} (sixteenths of a block{(most > Sixteen ? "; up to 32 reaches into the space above" : "")})";
            }
            if (b[3] <= b[0] || b[4] <= b[1] || b[5] <= b[2])
                return $"box {i + 1}: each end must be larger than its start ({{ {b[0]}, {b[1]}, {b[2]}, {b[3]}, {b[4]}, {b[5]} }})";
        }
        bool whole = false;
        // The whole box is refused only when it stands alone; together with other boxes it is
        // allowed.
        foreach (var b in boxes) if (b[0] == 0 && b[1] == 0 && b[2] == 0 && b[3] == Sixteen && b[4] == Sixteen && b[5] == Sixteen) whole = true;
        if (whole && boxes.Count == 1)
            return "that box is the whole block space: leave the shape out for a whole block";
        return null;
    }

    /// <summary>
    /// A box turned into one of the poses: its attitude first, then its facing.
    /// </summary>
    public static Box Oriented(Box b, int turn)
    {
        int att = AttitudeOf(turn);
        if (att == 1)
        {
            // Upside down: the box is mirrored about the middle height, so y 0..8 becomes 8..16.
            b = new Box(b.X0, Sixteen - b.Y1, b.Z0, b.X1, Sixteen - b.Y0, b.Z1);
        }
        else if (att == 2)
        {
            // Lying: z becomes height and height becomes z; a box from 0 to 16 in z ends up from 0
            // to 16 in y.
            b = new Box(b.X0, Sixteen - b.Z1, b.Y0, b.X1, Sixteen - b.Z0, b.Y1);
        }
        for (int t = FacingOf(turn); t > 0; t--)
        {
            // One quarter turn about the block's upright.
            b = new Box(b.Z0, b.Y0, Sixteen - b.X1, b.Z1, b.Y1, Sixteen - b.X0);
        }
        return b;
    }

    /// <summary>The boxes at one part of the block: one block high, cropped; each begins at zero.</summary>
    public static Box[] Part(Box[] boxes, int part)
    {
        // Part 0 covers heights 0 to 16 and part 1 covers 16 to 32; the upper part is moved down
        // by 16.
        int b0 = part == 0 ? 0 : Sixteen;
        int b1 = b0 + Sixteen;
        var list = new List<Box>(boxes.Length);
        foreach (var b in boxes)
        {
            int y0 = Math.Max(b.Y0, b0), y1 = Math.Min(b.Y1, b1);
            if (y1 > y0) list.Add(new Box(b.X0, y0 - b0, b.Z0, b.X1, y1 - b0, b.Z1));
        }
        return list.ToArray();
    }

    /// <summary>
    /// Which sixteenths of one face the boxes close: a bit for each, set where a
    /// box lies against the face.
    /// </summary>
    public static ulong[] Covered(Box[] boxes, int face)
    {
        // 256 bits, one for each sixteenth of the face, in four words of 64.
        var bits = new ulong[4];
        foreach (var b in boxes)
        {
            bool at = face switch
            {
                East => b.X1 == Sixteen,
                West => b.X0 == 0,
                Up => b.Y1 == Sixteen,
                Down => b.Y0 == 0,
                North => b.Z1 == Sixteen,
                _ => b.Z0 == 0,
            };
            if (!at) continue;
            Span(b, face, out int u0, out int u1, out int v0, out int v1);
            for (int v = v0; v < v1; v++) for (int u = u0; u < u1; u++)
                {
                    // u + 16v runs from 0 to 255; bit >> 6 picks the word.
                    int bit = u + Sixteen * v;
                    bits[bit >> 6] |= 1UL << (bit & 63);
                }
        }
        return bits;
    }

    /// <summary>Where a face runs across a box: two coordinates along it and two up it.</summary>
    public static void Span(Box b, int face, out int u0, out int u1, out int v0, out int v1)
    {
        switch (face)
        {
            case East or West: u0 = b.Z0; u1 = b.Z1; v0 = b.Y0; v1 = b.Y1; break;
            case Up or Down: u0 = b.X0; u1 = b.X1; v0 = b.Z0; v1 = b.Z1; break;
            default: u0 = b.X0; u1 = b.X1; v0 = b.Y0; v1 = b.Y1; break;
        }
    }

    public static bool Full(ulong[] covered) =>
        covered[0] == ulong.MaxValue && covered[1] == ulong.MaxValue &&
        covered[2] == ulong.MaxValue && covered[3] == ulong.MaxValue;

    /// <summary>
    /// True when a rectangle of a Covered map is closed all over.
    /// </summary>
    public static bool Covers(ulong[] covered, int u0, int u1, int v0, int v1)
    {
        if (covered == null) return false;
        // An out-of-range rectangle counts as not covered rather than throwing; a rectangle with
        // nothing in it is covered.
        if (u0 < 0 || v0 < 0 || u1 > Sixteen || v1 > Sixteen) return false;
        for (int v = v0; v < v1; v++) for (int u = u0; u < u1; u++)
            {
                int bit = u + Sixteen * v;
                if ((covered[bit >> 6] & (1UL << (bit & 63))) == 0) return false;
            }
        return true;
    }

    /// <summary>The face another block shows to one of this one's: its own mirror.</summary>
    public static int Opposite(int face) => face ^ 1;

    /// <summary>One shape's voxels within its own block, sixteen to a side, bottom layer first.</summary>
    public static ulong[] Voxels(Box[] boxes)
    {
        // 4096 voxels in 64 words; anything above 16 or below 0 is left out.
        var voxels = new ulong[64];
        foreach (var b in boxes)
            for (int y = Math.Max(0, (int)b.Y0); y < Math.Min((int)b.Y1, 16); y++)
                for (int z = b.Z0; z < b.Z1; z++)
                    for (int x = b.X0; x < b.X1; x++)
                    {
                        // x first, then z, then y, so each 256-bit layer of y is four whole words.
                        int bit = x + Sixteen * (z + Sixteen * y);
                        voxels[bit >> 6] |= 1UL << (bit & 63);
                    }
        return voxels;
    }

    /// <summary>A shape's boxes moved down by some sixteenths.</summary>
    public static Box[] Lowered(Box[] boxes, int by)
    {
        var r = new Box[boxes.Length];
        for (int i = 0; i < boxes.Length; i++)
            r[i] = new Box(boxes[i].X0, boxes[i].Y0 - by, boxes[i].Z0, boxes[i].X1, boxes[i].Y1 - by, boxes[i].Z1);
        return r;
    }

    /// <summary>The part of a shape inside its own block.</summary>
    public static Box[] Within(Box[] boxes)
    {
        var list = new List<Box>(boxes.Length);
        foreach (var b in boxes)
        {
            int y0 = Math.Max(0, (int)b.Y0), y1 = Math.Min(Sixteen, (int)b.Y1);
            if (y1 > y0) list.Add(new Box(b.X0, y0, b.Z0, b.X1, y1, b.Z1));
        }
        return list.ToArray();
    }

    /// <summary>The part of a shape below its own block, raised by one block into the space of the block below, or null.</summary>
    public static Box[] BelowIt(Box[] boxes)
    {
        List<Box> list = null;
        foreach (var b in boxes)
        {
            // Only boxes that reach below 0, as left by Lowered; the top is cut at 0 before moving
            // up.
            if (b.Y0 < 0)
                (list ??= new List<Box>()).Add(new Box(b.X0, b.Y0 + Sixteen, b.Z0, b.X1, Math.Min(0, (int)b.Y1) + Sixteen, b.Z1));
        }
        return list?.ToArray();
    }

    /// <summary>Whether one of a shape's voxels is solid.</summary>
    public static bool Filled(ulong[] voxels, int x, int y, int z)
    {
        // The unsigned cast turns negative values into large ones, so a single check covers both
        // ends of the range.
        if ((uint)x >= 16 || (uint)y >= 16 || (uint)z >= 16) return false;
        int bit = x + Sixteen * (z + Sixteen * y);
        return (voxels[bit >> 6] & (1UL << (bit & 63))) != 0;
    }

    /// <summary>Whether a layer of one axis is solid within a rectangle.</summary>
    public static bool LayerFills(ulong[] voxels, int axis, int layer, int u0, int u1, int v0, int v1)
    {
        if ((uint)layer >= 16) return false;
        for (int v = v0; v < v1; v++)
            for (int u = u0; u < u1; u++)
            {
                // Axis 1 is y, 0 is x, and any other value is z; u and v map in the same way as
                // Span.
                bool filled = axis switch
                {
                    1 => Filled(voxels, u, layer, v),
                    0 => Filled(voxels, layer, v, u),
                    _ => Filled(voxels, u, v, layer),
                };
                if (!filled) return false;
            }
        return true;
    }

    /// <summary>A cell offset back out of one pose's space into the shape's upright.</summary>
    public static (int X, int Y, int Z) Unturned(int turn, int dx, int dy, int dz)
    {
        // Undoes the facing first, then the attitude, the reverse of the order in Oriented.
        for (int t = FacingOf(turn); t > 0; t--)
            (dx, dz) = (-dz, dx);
        switch (AttitudeOf(turn))
        {
            case 1: dy = -dy; break;
            case 2: (dy, dz) = (dz, -dy); break;
        }
        return (dx, dy, dz);
    }

    /// <summary>The turn a facing or corner word names for a shape, or -1 when they do not fit it.</summary>
    public static int TurnFor(ShapeDef s, string facing, string corner)
    {
        if (s.Way == ShapeWay.Corner)
        {
            if (facing != null || corner == null) return -1;
            // The turn of a corner is just its index, with attitude 0.
            int c = System.Array.IndexOf(Corners, corner);
            return c >= 0 ? c : -1;
        }
        if (corner != null) return -1;
        // A shape that turns by facing needs a facing word; any other shape without one gets turn
        // 0.
        if (facing == null) return s.Way == ShapeWay.Facing ? -1 : Turn(0, 0);
        int f = System.Array.IndexOf(Facings, facing);
        return f >= 0 ? f : -1;
    }

    /// <summary>The word of a pose: its facing or corner, or null when it has none.</summary>
    public static string WayWord(ShapeDef s, int turn)
    {
        int facing = FacingOf(turn);
        // Corners has 4 entries, so facing 0 to 3 is always in range.
        if (s.Way == ShapeWay.Corner) return Corners[facing];
        return s.Way == ShapeWay.Facing || facing != 0 ? Facings[facing] : null;
    }

    /// <summary>A pose of a shape in words.</summary>
    public static string Describe(ShapeDef s, int turn)
    {
        if (s == null) return "a whole block";
        string where = WayWord(s, turn);
        string then = AttitudeOf(turn) switch { 1 => ", upside down", 2 => ", lying on its side", _ => "" };
        // Corner shapes always have a word, so where is never null here.
        string pose = s.Way == ShapeWay.Corner ? " in the " + where.Replace('_', '-') + " corner"
            : where != null ? " facing " + where : "";
        return s.Name switch
        {
            "slab" => "a slab" + then,
            "slab_top" => "a slab in the upper half" + then,
            "half" => "a half wall on the " + where + " side" + then,
            _ => $"{(StartsWithVowel(s.Name) ? "an" : "a")} {s.Name.Replace('_', ' ')}{pose}{then}",
        };
    }

    private static bool StartsWithVowel(string s) => s.Length > 0 && "aeiou".IndexOf(char.ToLowerInvariant(s[0])) >= 0;
}
