using System.Collections.Generic;

namespace Vellevan.Core;

/// <summary>
/// One version of a match's breaking rules, over the level's own: each block's seconds, tier and
/// material, and each item's speeds (by material) and tier.
/// </summary>
public sealed class DigTable
{
    public int Version;
    public readonly Dictionary<ushort, (int Seconds, byte Tier, byte Material)> Blocks = new();
    public readonly Dictionary<byte, (int[] Speeds, byte Tier)> Items = new();

    /// <summary>A copy as the given version, to change without touching this one.</summary>
    public DigTable Next(int version)
    {
        var t = new DigTable { Version = version };
        foreach (var b in Blocks) t.Blocks[b.Key] = b.Value;
        foreach (var i in Items) t.Items[i.Key] = i.Value;
        return t;
    }
}
