namespace Vellevan.Core;

/// <summary>
/// One kind of block space a world has met: a value and all that is worked out from it once
/// (see World.Make), kept by number so a cell holds only the number.
/// </summary>
public sealed class Form
{
    public ushort Id;
    public ulong Value;
    public ushort Kind;
    public BlockDef Def;
    public int State;
    public int Turn;
    public bool Upper;
    public ShapeDef Shape;
    /// <summary>The boxes it fills, or null where it fills its whole cell.</summary>
    public Box[] Boxes;
    /// <summary>Where the other half of a tall form stands: -1 below, 1 above, 0 none.</summary>
    public int Partner;
    /// <summary>Sixteenths it is lowered into the cell below.</summary>
    public int Sunk;
    /// <summary>The boxes of a sunk form that lie in the cell below, or null.</summary>
    public Box[] Below;
    public bool Solid, Aimed, Plant, Opaque, Leaves, Liquid, Hides, TopFull;
    /// <summary>Whether its value gives it a shape other than its block's own.</summary>
    public bool Shaped => BlockValue.Shape(Value) != 0;
    public int Light;
    /// <summary>For each of the six sides, which sixteenths of it are covered.</summary>
    public ulong[][] Covered;
    public ulong[] Voxels;
}
