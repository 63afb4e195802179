using System;

namespace Vellevan.Core;

/// <summary>
/// The rules of what a hotbar holds: what stacks and how far, adding and spending, and the moves a
/// player makes with the cursor (InvMove). Slots 0-8 are the bar, the backpack's follow.
/// </summary>
public static class Inventory
{
    /// <summary>The most one slot holds of a kind that stacks.</summary>
    private const int MostInStack = 999;

    /// <summary>
    /// Whether a kind piles up as a count in one slot: a counted kind whose items keep no state of
    /// their own. Any other kind lies one piece to a slot.
    /// </summary>
    public static bool Stacks(ItemDef def) => def != null && def.Counted && !def.OwnState;

    /// <summary>Whether a slot holds something to use now: a known item, some of it, not worn out.</summary>
    public static bool Holds(Hotbar h, int slot, Definitions defs)
    {
        var def = defs.Item(h.Item(slot));
        return def != null && h.Count(slot) > 0 && !ItemState.WornOut(h.State(slot), def);
    }

    public static Hotbar Add(Hotbar h, byte item, int count, Definitions defs, bool allowCustomPastStack, out int left) =>
        Add(h, item, count, null, defs, allowCustomPastStack, out left);

    /// <summary>
    /// Puts count of an item in: onto stacks already there, then into empty slots, the bar first.
    /// A piece that does not stack takes an empty slot with its state, holding at most the kind's
    /// count (one for a kind not counted); with allowCustomPastStack a counted piece holds the whole count asked.
    /// left is what did not fit; when nothing fits, the same hotbar comes back.
    /// </summary>
    public static Hotbar Add(Hotbar h, byte item, int count, ItemState state, Definitions defs, bool allowCustomPastStack, out int left) =>
        Put(h, item, count, state, defs, allowCustomPastStack, 0, h.Size, out left);

    public static bool Fits(Hotbar h, byte item, int count, Definitions defs, bool allowCustomPastStack)
    {
        Add(h, item, count, defs, allowCustomPastStack, out int left);
        return left == 0;
    }

    /// <summary>n fewer in a slot; one run down to nothing is emptied.</summary>
    public static Hotbar Spend(Hotbar h, int slot, int n)
    {
        int left = h.Count(slot) - n;
        return left > 0 ? h.With(slot, h.Item(slot), left, h.State(slot)) : h.With(slot, 0);
    }

    /// <summary>The cursor's stack topped up from the slots, part stacks first and full ones last.</summary>
    public static Hotbar Gather(Hotbar h, Definitions defs)
    {
        byte item = h.CursorItem;
        int cc = h.CursorCount;
        if (item == 0 || !Stacks(defs.Item(item))) return h;
        for (int pass = 0; pass < 2; pass++)
            for (int i = 0; i < h.Size && cc < MostInStack; i++)
            {
                int n = h.Count(i);
                if (h.Item(i) != item || (pass == 0) != (n < MostInStack)) continue;
                int take = Math.Min(n, MostInStack - cc);
                h = n > take ? h.With(i, item, n - take) : h.With(i, 0);
                cc += take;
            }
        return cc == h.CursorCount ? h : h.WithCursor(item, cc);
    }

    public static Hotbar Apply(Hotbar h, in InvAction a, Definitions defs, bool drop,
        out bool dropped, out byte item, out int count) =>
        Apply(h, in a, defs, drop, out dropped, out item, out count, out _);

    /// <summary>
    /// One move of the player's. drop says whether things may be dropped; what was dropped comes
    /// out as dropped, item, count and state. A move that cannot be made leaves the hotbar as it was.
    /// </summary>
    public static Hotbar Apply(Hotbar h, in InvAction a, Definitions defs, bool drop,
        out bool dropped, out byte item, out int count, out ItemState state)
    {
        dropped = false; item = 0; count = 0; state = null;
        int s = a.Slot;
        bool inside = s < h.Size;
        switch (a.Move)
        {
            case InvMove.Click:
                if (inside) h = Click(h, s, defs);
                break;
            case InvMove.Half:
                if (inside && h.CursorItem == 0) h = Half(h, s, defs);
                // With something in hand: one of it down where it stacks, else as a click.
                else if (inside) h = Stacks(defs.Item(h.CursorItem)) && (h.Item(s) == 0 || h.Item(s) == h.CursorItem)
                    ? One(h, s, defs) : Click(h, s, defs);
                break;
            case InvMove.One:
                if (inside) h = One(h, s, defs);
                break;
            case InvMove.Gather:
                if (!inside) break;
                // With an empty hand the slot is picked up first, so there is a kind to gather.
                if (h.CursorItem == 0) h = Click(h, s, defs);
                h = Gather(h, defs);
                break;
            case InvMove.Shift:
                // Across between the bar and the backpack, onto stacks there first.
                if (!inside || h.Backpack == 0 || h.Item(s) == 0) break;
                bool bar = s < Hotbar.Bar;
                var moved = Put(h.With(s, 0), h.Item(s), h.Count(s), h.State(s), defs, true,
                    bar ? Hotbar.Bar : 0, bar ? h.Size : Hotbar.Bar, out int rest);
                if (rest < h.Count(s)) h = rest > 0 ? moved.With(s, h.Item(s), rest, h.State(s)) : moved;
                break;
            case InvMove.Number:
                // The slot and the bar slot To change places.
                if (inside && a.To < Hotbar.Bar && a.To != s)
                    h = h.With(a.To, h.Item(s), h.Count(s), h.State(s)).With(s, h.Item(a.To), h.Count(a.To), h.State(a.To));
                break;
            case InvMove.Drop:
            case InvMove.DropAll:
                if (!drop || !inside || h.Item(s) == 0) break;
                // One off a stack, or the whole slot: all of it, or a piece that does not stack.
                dropped = true; item = h.Item(s);
                count = a.Move == InvMove.Drop && Stacks(defs.Item(item)) ? 1 : h.Count(s);
                state = count == h.Count(s) ? h.State(s) : null;
                h = Spend(h, s, count);
                break;
            case InvMove.DropCursor:
                if (!drop || h.CursorItem == 0) break;
                dropped = true; item = h.CursorItem; count = h.CursorCount; state = h.CursorState;
                h = h.WithCursor(0, 0);
                break;
            case InvMove.PutBack:
                // The cursor's stack back into the slots; what finds no room is dropped where
                // dropping is allowed, and otherwise stays in hand.
                if (h.CursorItem == 0) break;
                var back = Put(h.WithCursor(0, 0), h.CursorItem, h.CursorCount, h.CursorState, defs, true, 0, h.Size, out int left);
                if (left > 0 && drop) { dropped = true; item = h.CursorItem; count = left; state = h.CursorState; }
                h = left > 0 && !drop ? back.WithCursor(h.CursorItem, left, h.CursorState) : back;
                break;
        }
        return h;
    }

    /// <summary>Add over the slots from to to (past it).</summary>
    private static Hotbar Put(Hotbar h, byte item, int count, ItemState state, Definitions defs, bool custom,
        int from, int to, out int left)
    {
        left = Math.Max(0, count);
        var def = defs.Item(item);
        if (def == null) return h;
        bool stacks = Stacks(def);
        int most = stacks || custom && def.Counted ? MostInStack : def.Counted ? Math.Max(1, def.Count) : 1;
        if (stacks)
            for (int i = from; i < to && left > 0; i++)
            {
                if (h.Item(i) != item || h.Count(i) >= MostInStack) continue;
                int n = Math.Min(left, MostInStack - h.Count(i));
                h = h.With(i, item, h.Count(i) + n);
                left -= n;
            }
        for (int i = from; i < to && left > 0; i++)
        {
            if (h.Item(i) != 0) continue;
            int n = Math.Min(left, most);
            h = h.With(i, item, n, stacks ? null : state);
            left -= n;
        }
        return h;
    }

    /// <summary>A left click: the cursor's stack onto a like stack, as far as it holds, or the two change places.</summary>
    private static Hotbar Click(Hotbar h, int s, Definitions defs)
    {
        byte si = h.Item(s), ci = h.CursorItem;
        int sc = h.Count(s), cc = h.CursorCount;
        if (ci == 0) return si == 0 ? h : h.With(s, 0).WithCursor(si, sc, h.State(s));
        if (si == ci && Stacks(defs.Item(ci)))
        {
            int n = Math.Min(cc, MostInStack - sc);
            return n <= 0 ? h : h.With(s, si, sc + n).WithCursor(cc > n ? ci : (byte)0, cc - n);
        }
        return h.With(s, ci, cc, h.CursorState).WithCursor(si, sc, h.State(s));
    }

    /// <summary>A right click with an empty hand: the larger half of a stack up (7 gives 4), a lone piece whole.</summary>
    private static Hotbar Half(Hotbar h, int s, Definitions defs)
    {
        byte si = h.Item(s);
        int sc = h.Count(s);
        if (si == 0) return h;
        bool stacks = Stacks(defs.Item(si));
        int taken = stacks ? (sc + 1) / 2 : sc;
        var rest = sc > taken ? h.With(s, si, sc - taken) : h.With(s, 0);
        return rest.WithCursor(si, taken, stacks ? null : h.State(s));
    }

    /// <summary>One of the cursor's stack into an empty slot or onto a like stack short of full.</summary>
    private static Hotbar One(Hotbar h, int s, Definitions defs)
    {
        byte si = h.Item(s), ci = h.CursorItem;
        int cc = h.CursorCount;
        if (ci == 0 || cc <= 0 || !Stacks(defs.Item(ci))) return h;
        if (si != 0 && (si != ci || h.Count(s) >= MostInStack)) return h;
        return h.With(s, ci, h.Count(s) + 1).WithCursor(cc > 1 ? ci : (byte)0, cc - 1);
    }
}
