using Vellevan.Core;

namespace Vellevan.Api;

// The round as a cabinet that keeps things in slots sees it.
public interface IToolsMatch
{
    /// <summary>
    /// A number a caller can compare against an earlier read to see whether digging has changed.
    /// </summary>
    int DigVersion { get; }

    // What a slot keeps and how worn: the item's id.
    byte ItemIn(IMatchPlayer p, int slot, out ItemState state);

    // The player's held slot.
    int HandOf(IMatchPlayer p);

    // Sets what a slot keeps and how it is worn.
    bool SetItemState(IMatchPlayer p, int slot, byte item, ItemState state);

    /// <summary>
    /// Applies one change to digging.
    /// </summary>
    void ChangeDigging(DigChange change);
}
