namespace Vellevan.Core;

/// <summary>A kind of thing lying about to be picked up: it adds to a counter, gives an item, or is carried.</summary>
public sealed class ThingDef
{
    public string Name = "";
    public string Look = "";
    public bool Carry;
    /// <summary>What carrying it does to the carrier's speed, in fixed point: Fix.One is not at all.</summary>
    public int Slows = Fix.One;
    public int Count = 1;
    /// <summary>The counter it adds to, or -1.</summary>
    public int Counts = -1;
    /// <summary>The item it gives, or zero.</summary>
    public byte Gives;
}
