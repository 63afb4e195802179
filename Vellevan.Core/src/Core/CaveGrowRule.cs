namespace Vellevan.Core;

/// <summary>A plant of the dark, on one in so many places of a cave's floor or ceiling, where the
/// formula (if any) is above nought.</summary>
public struct CaveGrowRule
{
    public ushort Plant;
    public CaveFace On;
    public int OneIn;
    public TerrainFormula Where;
}
