using System;

namespace Vellevan.Core;

/// <summary>One slot in a character's gear: the kinds of item it takes, its name and title, how many it holds, and where on the body it sits.</summary>
public sealed class SlotDef
{
    public string Name = "";
    public int Title = -1;
    public ItemKind[] Kinds = Array.Empty<ItemKind>();
    /// <summary>
    /// Items holds raw item ids, copied along with Kinds so a copy never shares arrays.
    /// </summary>
    public byte[] Items = Array.Empty<byte>();
    public int Count = 1;
    public int Body = -1;
    public int First;

    public SlotDef Copy() => new SlotDef
    {
        Name = Name, Title = Title, Kinds = (ItemKind[])Kinds.Clone(),
        Items = (byte[])Items.Clone(), Count = Count, Body = Body, First = First,
    };
}

/// <summary>What a player is wearing or holding: one item to a box, with that item's state where it has one.</summary>
public sealed class Equipped
{
    private readonly byte[] items;
    private readonly ItemState[] states;
    private Equipped(byte[] items, ItemState[] states) { this.items = items; this.states = states; }

    /// <summary>
    /// Box count is clamped to 0..32; states start absent and are made only when needed.
    /// </summary>
    public static Equipped Of(int boxes) => new Equipped(new byte[Math.Max(0, Math.Min(32, boxes))], null);

    public int Size => items.Length;

    /// <summary>
    /// A box out of range reads as 0, the empty item.
    /// </summary>
    public byte Item(int box) => (uint)box < (uint)items.Length ? items[box] : (byte)0;

    /// <summary>The state of the item in a box, if it has any.</summary>
    public ItemState State(int box) => states != null && (uint)box < (uint)states.Length ? states[box] : null;

    public bool Empty
    {
        get { foreach (var i in items) if (i != 0) return false; return true; }
    }

    /// <summary>
    /// Equipped is never changed in place: each edit returns a new value, or this one when the box
    /// is out of range.
    /// </summary>
    public Equipped With(int box, byte item, ItemState state = null)
    {
        if ((uint)box >= (uint)items.Length) return this;
        var copy = (byte[])items.Clone();
        copy[box] = item;

        var moreStates = states != null ? (ItemState[])states.Clone() : null;
        // An empty box never keeps a state.
        if (item == 0) state = null;
        // The state array is made lazily, on the first state set.
        if (state != null && moreStates == null) moreStates = new ItemState[items.Length];
        if (moreStates != null) moreStates[box] = state;

        return new Equipped(copy, moreStates);
    }

    public uint Hash(uint hash)
    {
        // The count is mixed in first, so differing sizes hash apart even when the items match.
        hash = Fix.Hash(hash, 0x8500 | items.Length);
        for (int i = 0; i < items.Length; i++)
        {
            hash = Fix.Hash(hash, items[i]);
            var state = State(i);
            // A box without a state adds nothing, so a missing array and all-null states hash
            // alike.
            if (state != null) hash = ItemState.Hash(state, hash);
        }
        return hash;
    }

    public bool Same(Equipped other)
    {
        if (other == null || other.items.Length != items.Length) return false;
        for (int i = 0; i < items.Length; i++)
        {
            if (items[i] != other.items[i]) return false;
            if (!ItemState.Same(State(i), other.State(i))) return false;
        }
        return true;
    }
}
