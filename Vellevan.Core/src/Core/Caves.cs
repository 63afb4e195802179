namespace Vellevan.Core;

/// <summary>The hollows under a ground and what lies in them: the kinds of hollow cut, the blocks
/// of their floors and ceilings, the ores, the liquids below a height, the plants of the dark, and
/// the air down there.</summary>
public sealed class Caves
{
    /// <summary>The hollows by name, in <see cref="CaveShape"/>'s order; the last is a formula of
    /// the level's own.</summary>
    public static readonly string[] ShapeNames = { "tunnels", "halls", "chasm", "deep", "shafts", "geodes", "hollow" };

    public readonly List<CaveKind> Kinds = new();
    public readonly List<CaveFaceRule> Faces = new();
    public readonly List<OreRule> Ores = new();
    public readonly List<CaveFill> Fills = new();
    public readonly List<CaveGrowRule> Plants = new();
    public MoodChange Air;

    /// <summary>Whether anything lies in the hollows.</summary>
    public bool AnyUnderground => Faces.Count + Ores.Count + Fills.Count + Plants.Count > 0 || Air != null;
}
