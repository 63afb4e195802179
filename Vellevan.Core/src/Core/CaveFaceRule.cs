namespace Vellevan.Core;

/// <summary>A block laid on a cave's floor or ceiling, on a 16.16 share of it, where the formula
/// (if any) is above nought.</summary>
public struct CaveFaceRule
{
    public CaveFace On;
    public ushort Kind;
    public long Share;
    public TerrainFormula Where;
}
