namespace Vellevan.Core;

/// <summary>One kind of hollow cut in the ground: its shape and sizes, the heights it lies
/// between, how much of it is left standing as pillars (a 16.16 share), and its formulas.</summary>
public struct CaveKind
{
    public CaveShape Shape;
    public int Size, Every, Width, Radius;
    public int From, To;
    public long Pillars;

    /// <summary>Where it is cut, its floor and roof, and the hollow of the level's own; each null
    /// when not given.</summary>
    public TerrainFormula Where, Floor, Roof, Hollow;
}
