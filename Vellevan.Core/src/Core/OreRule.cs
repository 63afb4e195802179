namespace Vellevan.Core;

/// <summary>An ore in the stone from one depth under the ground to another, in blocks, in veins,
/// on a 16.16 share of it.</summary>
public struct OreRule
{
    public ushort Kind;
    public int From, To;
    public int Veins;
    public long Share;
}
