using System;

namespace Vellevan.Core;

/// <summary>How a block breaks, and the way a dig stage reads.</summary>
public static class Digging
{
    /// <summary>The crack stages a block shows while it is being dug.</summary>
    public const int CrackStages = 5;

    /// <summary>How finely a block is divided, in parts of a block.</summary>
    public const int Sixteenths = 16;

    /// <summary>The way a block gives way when it comes apart. A block may name its own way; otherwise its shape and its material between them decide it.</summary>
    public static DigWay WayOf(BlockDef def)
    {
        if (def == null) return DigWay.None;
        // A block's own dig way overrides everything below.
        if (def.Dig != 0) return def.Dig;

        var shape = def.Shape;
        if (shape == BlockShape.Glass) return DigWay.Shards;
        if (shape == BlockShape.Liquid) return DigWay.None;
        if (shape == BlockShape.Plant || shape == BlockShape.Leaves) return DigWay.Leaves;

        switch (Pictures.Material(def))
        {
            case "stone":
                // Stone whose look names ice, glass or crystal shatters like glass rather than
                // chipping.
                return def.Look.Contains("ice") || def.Look.Contains("glass") || def.Look.Contains("crystal")
                    ? DigWay.Shards : DigWay.Chips;
            case "wood": return DigWay.Splinters;
            case "sand":
            case "snow": return DigWay.Pour;
            case "leaves": return DigWay.Leaves;
            case "cloth": return DigWay.Fibres;
            case "water": return DigWay.None;
        }

        // Any other material, or none, comes apart in clods.
        return DigWay.Clods;
    }

    /// <summary>Which stage a block shows at how far along it is: five even steps, with something past nothing always reading as at least the first.</summary>
    public static int CrackStage(double share)
    {
        if (share <= 0) return 0;
        // With five stages a share of 0.01 reads as 1, 0.5 as 3, and anything from 0.8 up as 5,
        // capped there.
        return Math.Max(1, Math.Min(CrackStages, (int)Math.Ceiling(share * CrackStages)));
    }

    /// <summary>
    /// Names are in DigWay order; the names are stored separately from the enum.
    /// </summary>
    public static readonly string[] Ways = { "chips", "dust", "splinters", "clods", "pour", "leaves", "fibres", "shards", "none" };
}
