using Vellevan.Core;

namespace Vellevan.Api;

/// <summary>The state of the items a player holds, and changing how digging works.</summary>
public interface IToolsMatch
{
    /// <summary>The item and state in one place, or zero if that place is empty.</summary>
    byte ItemIn(IMatchPlayer p, int slot, out ItemState state);

    /// <summary>The hand holding a tool, or -1.</summary>
    int HandOf(IMatchPlayer p);

    /// <summary>Set a stack's state, if it still holds that item.</summary>
    bool SetItemState(IMatchPlayer p, int slot, byte item, ItemState state);

    /// <summary>Change how blocks break.</summary>
    void ChangeDigging(DigChange change);

    /// <summary>
    /// A number a caller can compare against an earlier read to see whether digging has changed.
    /// </summary>
    int DigVersion { get; }
}

/// <summary>Changing how mining and the held tool work while the match is running.</summary>
public sealed class DigChange
{
    /// <summary>
    /// Any of Speeds, BreakMs, Tier or MaterialOf left at null or -1 is not part of the change.
    /// </summary>
    public ushort Block;
    public byte Material;
    public byte Item;
    public int[]? Speeds;
    public int BreakMs = -1;
    public int Tier = -1;
    public int MaterialOf = -1;
}
