using System;
using System.Collections.Generic;
using System.Globalization;

namespace Vellevan.Core;

/// <summary>
/// One box of a figure: its size and place in squares (16 to a block), how it
/// moves, what it sits on and whose drawing it wears.
/// </summary>
public sealed class FigurePart
{
    /// <summary>The part's name.</summary>
    public string Name = "";
    /// <summary>Its size in squares.</summary>
    public int W = 1, H = 1, D = 1;
    /// <summary>Its middle, in squares from the figure's middle.</summary>
    public float X, Y, Z;
    /// <summary>The point it turns about, in squares from the figure's middle;
    /// <see cref="Figure.DefaultJoint"/> puts it where its kind of move turns.</summary>
    public float JointX, JointY, JointZ;
    public PartMoves Moves;
    public bool Late;
    /// <summary>Whether the part is the mirrored half of another (<see cref="Figure.Twin"/>).</summary>
    public bool Twin;
    /// <summary>The part whose drawing this one wears: an earlier part of the same
    /// size, or its own index.</summary>
    public int Skin;
    /// <summary>Drawn round: a round part must be as wide as it is tall and deep.</summary>
    public bool Round;
    public bool Glow;
    /// <summary>The part this one sits on, always an earlier one, or -1 for none.</summary>
    public int On = -1;
}

/// <summary>
/// A figure: its parts, each sitting on nothing or on one listed before it, with
/// the faces of their drawings laid out on a square skin of one of <see cref="Sides"/>.
/// </summary>
public sealed class Figure
{
    /// <summary>The parts, in order.</summary>
    public readonly List<FigurePart> Parts = new();
    /// <summary>Where the hands are, on a part (optional).</summary>
    public HandPoint? RightHand, LeftHand;
    /// <summary>Its half width and its height, in fixed point.</summary>
    public int HalfWidth = Fix.From(0.3), Height = Fix.From(0.9);
    public readonly List<BodyLight> Lights = new();
    /// <summary>Where passengers sit.</summary>
    public readonly List<Seat> Seats = new();
    public string Name = "";
    /// <summary>Whether the drawn thing is the player rather than a creature.</summary>
    public bool Person;
    public BlockBody? Blocks;

    /// <summary>The most boxes a figure may have.</summary>
    public const int MostParts = 16;
    /// <summary>The biggest a box side is, in squares.</summary>
    public const int LargestBox = 32;
    /// <summary>The furthest a box's middle or joint may stand from the figure's
    /// middle, in squares.</summary>
    public const int FurthestPart = 64;

    /// <summary>The skin sides a figure's faces may be laid out on, smallest first.</summary>
    public static readonly int[] Sides = { 32, 64, 128 };

    /// <summary>The side of the skin the faces are laid on: the smallest of
    /// <see cref="Sides"/> they fit on, <see cref="FurthestPart"/> for a person,
    /// 0 if they fit on none. Laid out once and kept.</summary>
    public int Side
    {
        // Reading Side lays out the faces on first use. The layout is never redone, so parts
        // changed after the first read keep stale faces.
        get { Lay(); return _side; }
    }

    private int _side;
    private int[]? _faceX, _faceY;

    /// <summary>The index of the seat a driver takes, or -1.</summary>
    public int DriverSeat => Seats.FindIndex(s => s.Driver);

    /// <summary>The part with this name, or -1.</summary>
    public int PartNamed(string name) => Parts.FindIndex(p => p.Name == name);

    /// <summary>One of a box's six faces' size in squares: faces 0-1 are width
    /// by height, 2-3 depth by height, 4-5 width by depth.</summary>
    public void FaceSize(int part, int face, out int across, out int down)
    {
        var p = Parts[part];
        switch (face)
        {
            case 0 or 1: across = p.W; down = p.H; break;
            case 2 or 3: across = p.D; down = p.H; break;
            default: across = p.W; down = p.D; break;
        }
    }

    /// <summary>Where a part's face lies on the skin, and its size: a part shows
    /// the faces of the part whose drawing it wears.</summary>
    public void FaceAt(int part, int face, out int x, out int y, out int across, out int down)
    {
        Lay();
        var skin = Parts[part].Skin;
        FaceSize(skin, face, out across, out down);
        x = _faceX![skin * 6 + face];
        y = _faceY![skin * 6 + face];
    }

    /// <summary>Lays the faces out. A person's come from the player skin's parts
    /// of the same names. Otherwise the faces of parts drawing their own, tallest
    /// first, go in rows, a square apart and two between rows, on the smallest
    /// side they fit.</summary>
    private void Lay()
    {
        // The face arrays are sized from Parts.Count at first layout, so parts added later would
        // index past them.
        if (_faceX != null) return;
        _faceX = new int[Parts.Count * 6];
        _faceY = new int[Parts.Count * 6];
        if (Person)
        {
            // A person always uses a skin of FurthestPart (64) a side, with its faces taken from
            // the player skin, not packed here.
            _side = FurthestPart;
            for (var i = 0; i < Parts.Count; i++)
            {
                // When the player skin has no part of this name, PartNamed gives -1 and Math.Max
                // falls back to its part 0.
                var part = Skin.PartNamed(Parts[Parts[i].Skin].Name);
                for (var face = 0; face < 6; face++)
                {
                    Skin.FaceAt(Math.Max(0, part), face, out var x, out var y,
                        out _, out _);
                    _faceX[i * 6 + face] = x;
                    _faceY[i * 6 + face] = y;
                }
            }
            return;
        }

        var faces = new List<(int part, int face, int across, int down)>();
        // Only parts that draw their own faces get space. Parts sharing another's drawing reuse
        // that part's faces through Skin.
        for (int i = 0; i < Parts.Count; i++) if (Parts[i].Skin == i)
            for (int face = 0; face < 6; face++)
            {
                FaceSize(i, face, out var across, out var down);
                faces.Add((i, face, across, down));
            }

        var order = new List<int>();
        for (var i = 0; i < faces.Count; i++) order.Add(i);
        // Faces are sorted tallest first, with ties kept in their original order, so the same
        // figure always lays out the same way.
        order.Sort((a, b) => faces[b].down == faces[a].down
            ? a.CompareTo(b) : faces[b].down.CompareTo(faces[a].down));
        _side = 0;
        foreach (var side in Sides)
        {
            var x = 0;
            var y = 0;
            var band = 0;
            var fits = true;
            foreach (var i in order)
            {
                var f = faces[i];
                // A face wider than the side can never fit, whatever the row.
                if (f.across > side) { fits = false; break; }
                // Starting a new row moves down by the tallest face so far plus 2. Within a row,
                // faces are 1 apart.
                if (x + f.across > side) { x = 0; y += band + 2; band = 0; }
                // If the faces overflow at this size, the next larger side is tried. Positions
                // already written are overwritten by that try.
                if (y + f.down > side) { fits = false; break; }
                _faceX[f.part * 6 + f.face] = x;
                _faceY[f.part * 6 + f.face] = y;
                x += f.across + 1;
                band = Math.Max(band, f.down);
            }
            // When no side fits, Side stays 0, which Problem reports.
            if (!fits) continue;
            _side = side;
            return;
        }
    }

    /// <summary>Why the figure cannot be used, as a sentence; null if it can.</summary>
    public string? Problem()
    {
        if (Parts.Count == 0) return "it has no boxes";
        if (Parts.Count > MostParts)
            return $"it has {Parts.Count} boxes; a body has at most {MostParts} (a pair made with both = true counts as two)";
        for (var i = 0; i < Parts.Count; i++)
        {
            var p = Parts[i];
            if (p.W < 1 || p.H < 1 || p.D < 1
                || p.W > LargestBox || p.H > LargestBox || p.D > LargestBox)
                return $"its part \"{p.Name}\" is {p.W} x {p.H} x {p.D} squares; a box is 1 to {LargestBox} squares each way (16 squares are one block)";
            if (Math.Abs(p.X) > FurthestPart || Math.Abs(p.Y) > FurthestPart || Math.Abs(p.Z) > FurthestPart ||
                Math.Abs(p.JointX) > FurthestPart || Math.Abs(p.JointY) > FurthestPart || Math.Abs(p.JointZ) > FurthestPart)
                return $"its part \"{p.Name}\" lies more than {FurthestPart} squares from its feet";
            // Requiring the parent to come earlier means one pass in list order reaches every
            // parent before its child, and cycles cannot form.
            if (p.On >= i || p.On < -1)
                return $"its part \"{p.Name}\" sits on a part written after it: write the part it sits on first";
            // A skin can only point back one step, to a part that draws itself, so sharing never
            // chains.
            if (p.Skin < 0 || p.Skin > i || Parts[p.Skin].Skin != p.Skin)
                return $"its part \"{p.Name}\" is drawn like a part that is itself drawn like another";
            if (p.Skin != i && (Parts[p.Skin].W != p.W || Parts[p.Skin].H != p.H || Parts[p.Skin].D != p.D))
                return $"its part \"{p.Name}\" is drawn like \"{Parts[p.Skin].Name}\", which is of another size: two parts share a drawing only when their boxes are the same";
            if (p.Round && (p.W != p.H || p.H != p.D))
                return $"its part \"{p.Name}\" is round and {p.W} x {p.H} x {p.D} squares: a round part is a ball, as wide as it is tall and deep, like size = {{ 8, 8, 8 }}";
        }
        // Side is checked after the size checks, because the layout uses W, H and D.
        if (Side == 0)
            return $"its boxes' faces do not fit on a skin of {Sides[^1]} squares a side: make the boxes smaller or fewer";
        // HalfWidth is compared in fixed point. A half width of 128 blocks shows as 256 blocks
        // wide.
        if (HalfWidth < Fix.From(Fauna.NarrowestHalf) || HalfWidth > Fix.From(Fauna.WidestHalf))
            return $"it is {Fix.ToFloat(HalfWidth) * 2:0.##} blocks wide among the blocks; an animal is {Fauna.NarrowestHalf * 2} to {Fauna.WidestHalf * 2}";
        if (Height < Fix.From(Fauna.Lowest) || Height > Fix.From(Fauna.Tallest))
            return $"it is {Fix.ToFloat(Height):0.##} blocks tall among the blocks; an animal is {Fauna.Lowest} to {Fauna.Tallest}";
        return Holding.HandProblem(this, RightHand, "right") ?? Holding.HandProblem(this, LeftHand, "left");
    }

    /// <summary>Adds a box with its default joint; <paramref name="on"/> names
    /// the part it sits on, <paramref name="like"/> the part whose drawing it wears.</summary>
    public FigurePart Add(string name, int w, int h, int d, float x, float y, float z, PartMoves moves = PartMoves.Still, string? on = null, bool late = false, string? like = null)
    {
        // A new part draws its own faces by default (Skin is its own index).
        var p = new FigurePart { Name = name, W = w, H = h, D = d, X = x, Y = y, Z = z, Moves = moves, Late = late, Skin = Parts.Count };
        DefaultJoint(p);
        // If no part has the given name, PartNamed gives -1, which counts as sitting on nothing.
        // If a part named "like" is missing, Skin becomes -1, which Problem rejects.
        if (on != null) p.On = PartNamed(on);
        if (like != null) p.Skin = PartNamed(like);
        Parts.Add(p);
        return p;
    }

    /// <summary>Adds a box and its mirrored half (<see cref="FigurePart.Twin"/>).</summary>
    public void AddPair(string name, int w, int h, int d, float x, float y, float z,
        PartMoves moves = PartMoves.Still, string? on = null, bool late = false, string? like = null)
    {
        var p = Add(name, w, h, d, x, y, z, moves, on, late, like);
        Twin(p);
    }

    /// <summary>Adds a box's mirrored half across x: it sits on the twin of its
    /// parent when that twin follows the parent.</summary>
    public FigurePart Twin(FigurePart of)
    {
        // The twin keeps its original's Skin, so both halves share one drawing. X and JointX are
        // mirrored.
        var twin = new FigurePart
        {
            Name = of.Name, W = of.W, H = of.H, D = of.D,
            X = -of.X, Y = of.Y, Z = of.Z,
            JointX = -of.JointX, JointY = of.JointY, JointZ = of.JointZ,
            Moves = of.Moves, Late = of.Late, Twin = true, Skin = of.Skin,
            On = of.On >= 0 && of.On + 1 < Parts.Count && Parts[of.On + 1].Twin
                ? of.On + 1 : of.On,
            Round = of.Round, Glow = of.Glow,
        };
        Parts.Add(twin);
        return twin;
    }

    /// <summary>Puts a part's joint where its kind of move turns it, or at its
    /// middle when it does not move.</summary>
    public static void DefaultJoint(FigurePart p)
    {
        p.JointX = p.X;
        p.JointY = p.Y;
        p.JointZ = p.Z;
        switch (p.Moves)
        {
            // Legs and arms turn at their top end. For example, a part 10 high with its middle at
            // Y = 15 gets JointY = 20.
            case PartMoves.Leg or PartMoves.Arm: p.JointY = p.Y + p.H / 2f; break;
            case PartMoves.Head: p.JointZ = p.Z - p.D / 2f; break;
            case PartMoves.Tail: p.JointY = p.Y + p.H / 2f; p.JointZ = p.Z + p.D / 2f; break;
            // A wing turns at its inner edge, the side nearer x = 0. At X = 0, Math.Sign gives 0
            // and the joint stays at the middle.
            case PartMoves.Wing: p.JointY = p.Y + p.H / 2f; p.JointX = p.X - Math.Sign(p.X) * p.W / 2f; break;
        }
    }
}

/// <summary>
/// The figures the engine builds itself.
/// </summary>
public static class Figures
{
    /// <summary>Figures this engine has.</summary>
    public static readonly string[] Names = { "person" };

    public static bool Has(string name) => Array.IndexOf(Names, name) >= 0;

    /// <summary>The figure with this name, or null: the person is a head, a body,
    /// two arms and two legs, with a hand at the lower end of each arm.</summary>
    public static Figure? Make(string name)
    {
        var f = new Figure { Name = name };
        // Only "person" is built here. Any other name gives null.
        if (name != "person") return null;
        f.Person = true;
        f.HalfWidth = Fix.From(0.3);
        f.Height = Fix.From(1.8);
        // The head turns at its lower face (Y = 24 - 8/2 = 20) and at its middle depth, not at its
        // back.
        f.Add("head", 8, 8, 8, 0, 24, 0, PartMoves.Head).JointY = 20;
        f.Parts[0].JointZ = 0;
        f.Add("body", 8, 10, 4, 0, 15, 0);
        f.AddPair("arm", 3, 10, 4, 5.5f, 15, 0, PartMoves.Arm);
        // Parts 2 and 3 are the arm pair, so this depends on the order of the Add calls. The
        // shoulders sit 3.5 above the arms' middles rather than at their tops (20).
        f.Parts[2].JointY = f.Parts[3].JointY = 18.5f; // the shoulders
        f.AddPair("leg", 4, 10, 4, 2, 5, 0, PartMoves.Leg);
        // A hand sits 4 below an arm's middle, about its lower end, matching PersonHandY and
        // PersonHandZ.
        f.RightHand = new HandPoint { Part = 2, Y = -4, Z = 0.5f };
        f.LeftHand = new HandPoint { Part = 3, Y = -4, Z = 0.5f };
        return f;
    }
}

/// <summary>
/// A hand's place on a figure: the part it is on and its offset from that part's
/// middle, in squares.
/// </summary>
public sealed class HandPoint
{
    public float X, Y, Z;
    public int Part = -1;
}

/// <summary>
/// Holding items: where hands are and the rules that go with holding.
/// </summary>
public static class Holding
{
    /// <summary>Content level this module's consumers were written against.</summary>
    public const int ContentLevel = 42;
    public const double DefaultBlock = 0.7;
    public const double BlockedShove = 0.2;
    /// <summary>The steps a health meter has.</summary>
    public const int HealthSteps = 31;
    public const double LongestHeldDraw = 3;
    /// <summary>Where a person's hand sits on its arm, from the arm's middle.</summary>
    public const float PersonHandY = -4, PersonHandZ = 0.5f;

    /// <summary>What is wrong with a hand point, in the figure file's words: null
    /// if there is none, else it must be on a part and within a square of its box.</summary>
    public static string? HandProblem(Figure f, HandPoint? h, string which)
    {
        if (h == null) return null;
        if (h.Part < 0 || h.Part >= f.Parts.Count) return $"its {which} hand is on no part of the body";
        var p = f.Parts[h.Part];
        // A hand may stand up to one square outside its box on each axis. For example, an arm 3 ×
        // 10 × 4 allows |X| ≤ 2.5, |Y| ≤ 6 and |Z| ≤ 3.
        if (Math.Abs(h.X) > p.W / 2f + 1 || Math.Abs(h.Y) > p.H / 2f + 1 || Math.Abs(h.Z) > p.D / 2f + 1)
            return $"its {which} hand's at = {{ {Show(h.X)}, {Show(h.Y)}, {Show(h.Z)} }} lies outside its part \"{p.Name}\" ({p.W} x {p.H} x {p.D} squares, from its middle): " +
                $"keep it within {Show(p.W / 2f + 1)}, {Show(p.H / 2f + 1)} and {Show(p.D / 2f + 1)} of the middle, like at = {{ 0, {Show(-p.H / 2f)}, 1 }} for the lower end";
        return null;
    }

    private static string Show(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>The looks a held item may have.</summary>
    public static readonly string[] Looks = { "spear", "mace", "war_hammer", "round_shield", "kite_shield" };

    /// <summary>Whether an offset (dx, dz) lies in front of a heading of
    /// <paramref name="yaw"/>, in 4096ths of a turn (straight to the side counts);
    /// false for no offset at all.</summary>
    public static bool FromFront(ushort yaw, long dx, long dz)
    {
        if (dx == 0 && dz == 0) return false;
        // The heading turns yaw from 4096ths of a turn into radians. The sign of the dot product
        // with the facing (sin, cos) tells front from back.
        var bearing = yaw * 2 * Math.PI / 4096;
        return dx * Math.Sin(bearing) + dz * Math.Cos(bearing) >= 0;
    }

    /// <summary>How many of <see cref="HealthSteps"/> steps a health meter shows:
    /// rounded up, so any health left is at least one step; 0 for no health.</summary>
    public static int HealthShare(double health, double most)
    {
        // Written with ! so that NaN health or a NaN maximum also gives 0.
        if (!(health > 0) || !(most > 0)) return 0;
        // The small epsilon stops an exact share from rounding up through float error. For
        // example, 10 of 31 at a maximum of 31 must show 10 steps, not 11.
        return Math.Max(1, Math.Min(HealthSteps,
            (int)Math.Ceiling(health / most * HealthSteps - 1e-9)));
    }
}
