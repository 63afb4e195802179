using System;

namespace Vellevan.Core;

/// <summary>
/// What a player carries: the nine bar slots, then the backpack's, and the stack on the cursor. Every
/// slot holds one kind with a count and, for an item of its own, a state. Never changed in place:
/// every edit returns a new hotbar.
/// </summary>
public sealed class Hotbar
{
    /// <summary>The slots of the bar itself; the backpack's follow them.</summary>
    internal const int Bar = 9;
    private const int MostBackpack = 27;
    private readonly byte[] items;
    private readonly int[] counts;
    private readonly ItemState[] states;
    public readonly byte CursorItem;
    public readonly int CursorCount;
    public readonly ItemState CursorState;

    private Hotbar(byte[] items, int[] counts, ItemState[] states, byte cursorItem, int cursorCount, ItemState cursorState)
    {
        this.items = items;
        this.counts = counts;
        // All-null states are kept as null, so hotbars without states hash and send alike.
        this.states = states != null && !Array.TrueForAll(states, x => x == null) ? states : null;
        CursorItem = cursorItem;
        CursorCount = cursorItem == 0 ? 0 : Math.Max(0, Math.Min(999, cursorCount));
        CursorState = cursorItem == 0 ? null : cursorState;
    }

    public static readonly Hotbar Empty = EmptyWith(0);

    /// <summary>An empty bar with a backpack of 0 to 27 slots.</summary>
    public static Hotbar EmptyWith(int backpack)
    {
        int size = Bar + Math.Max(0, Math.Min(MostBackpack, backpack));
        return new Hotbar(new byte[size], new int[size], null, 0, 0, null);
    }

    /// <summary>Slots filled from the front; what lies past the size is left out.</summary>
    public static Hotbar Of(byte[] items, int[] counts, int backpack)
    {
        var h = EmptyWith(backpack);
        for (int i = 0; i < h.Size && i < items.Length; i++)
        {
            h.items[i] = items[i];
            h.counts[i] = items[i] == 0 ? 0 : Math.Max(0, Math.Min(999, counts[i]));
        }
        return h;
    }

    public int Size => items.Length;
    public int Backpack => items.Length - Bar;
    public bool AnyState => states != null || CursorState != null;

    /// <summary>A slot out of range reads as empty.</summary>
    public byte Item(int slot) => (uint)slot < (uint)items.Length ? items[slot] : (byte)0;
    public int Count(int slot) => (uint)slot < (uint)items.Length ? counts[slot] : 0;
    public ItemState State(int slot) => states != null && (uint)slot < (uint)states.Length ? states[slot] : null;

    /// <summary>How many of an item the slots hold, the cursor left out.</summary>
    public int Total(byte item)
    {
        int n = 0;
        for (int i = 0; i < items.Length; i++) if (items[i] == item) n += counts[i];
        return n;
    }

    /// <summary>The first slot holding an item, or -1.</summary>
    public int Find(byte item) => Array.IndexOf(items, item);

    /// <summary>
    /// A slot set anew. Item 0 empties it; any other item stays even at count 0 (a bow whose own
    /// arrows are all shot). Counts are held to 0..999.
    /// </summary>
    public Hotbar With(int slot, byte item, int count = 0, ItemState state = null)
    {
        if ((uint)slot >= (uint)items.Length) return this;
        if (item == 0) { count = 0; state = null; }
        var i = (byte[])items.Clone();
        var c = (int[])counts.Clone();
        i[slot] = item;
        c[slot] = Math.Max(0, Math.Min(999, count));
        ItemState[] s = states;
        // A new states array only when this slot gains or loses a state; others share the old one.
        if (state != null || State(slot) != null)
        {
            s = states != null ? (ItemState[])states.Clone() : new ItemState[items.Length];
            s[slot] = state;
        }
        return new Hotbar(i, c, s, CursorItem, CursorCount, CursorState);
    }

    public Hotbar WithCursor(byte item, int count, ItemState state = null) =>
        new Hotbar(items, counts, states, item, count, state);

    public Hotbar WithState(int slot, ItemState state) =>
        Item(slot) != 0 ? With(slot, items[slot], counts[slot], state) : this;

    public uint Hash(uint hash)
    {
        // The size goes in first, so empty hotbars of different backpacks hash apart.
        hash = Fix.Hash(hash, 0x8300 | items.Length);
        for (int i = 0; i < items.Length; i++)
        {
            hash = Fix.Hash(hash, items[i] | (counts[i] << 8));
            if (State(i) != null) hash = ItemState.Hash(State(i), hash);
        }
        hash = Fix.Hash(hash, CursorItem | (CursorCount << 8));
        return CursorState != null ? ItemState.Hash(CursorState, hash) : hash;
    }
}
