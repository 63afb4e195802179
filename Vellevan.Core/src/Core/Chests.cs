using System;
using System.Collections.Generic;

namespace Vellevan.Core
{
    // One player edit of a container, the same shape the trades use: a swap of a
    // slot and the cursor holding, or a gather of the cursor.
    public struct ChestMove
    {
        public InvMove Move;
        public byte Slot;      // 0-63 are the container's, 64 and up the player's own

        public ChestMove(InvMove move, int slot)
        {
            Move = move;
            // Clamped to 0-127, so any slot number fits the byte; Apply turns anything past the
            // container's or the hotbar's size away.
            Slot = (byte)Math.Max(0, Math.Min(127, slot));
        }
    }

    // The contents of a container cell: what is in each slot, how much work is
    // on along the way, what a furnace has to burn yet. All whole numbers, and
    // the running work is carried by whole ticks like every other timer here.
    public sealed class ChestState
    {
        public Cell Cell;
        public ushort Kind;            // the container's own tile
        // What the slots hold, in the kind's parts end to end: item 0 nothing
        // and its count zero where empty.
        public byte[] Items;
        public int[] Counts;
        public ItemState[] States;     // the pasture's animals: null where empty
        /// <summary>
        /// The unsigned compare turns away negative slots as well as those past the end.
        /// </summary>
        public ItemState State(int slot) => States != null &&
            (uint)slot < (uint)States.Length ? States[slot] : null;
        public int MadeTicks;          // ticks on what it is making now
        public int BurnLeft;           // ticks of the current piece of fuel left
        public int BurnTotal;          // what that piece was worth, for the fire
        public uint Since;             // the tick the rest of this was worked out
        public int Making = -1;        // the recipe, while something can be made
        public Memory Memory;

        public ChestState(Cell cell, BlockDef kind)
        {
            Cell = cell;
            Kind = kind.Id;
            int n = Chests.Size(kind);
            Items = new byte[n];
            Counts = new int[n];
        }

        public bool Empty
        {
            get
            {
                foreach (int c in Counts)
                {
                    if (c > 0)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        // How many of one item the span holds.
        public int Count(byte item, int from, int to)
        {
            int n = 0;
            for (int i = from; i < to; i++)
            {
                if (Items[i] == item)
                {
                    n += Counts[i];
                }
            }
            return n;
        }

        public void Set(int slot, byte item, int count)
        {
            // An animal carries its own state, so a slot keeps it while it
            // holds the item; anything else carries none.
            Set(slot, item, count, count > 0 && Items[slot] == item
                ? State(slot) : null);
        }

        // With its state: an animal arriving brings what it remembered.
        public void Set(int slot, byte item, int count, ItemState state)
        {
            // An empty slot always reads as item 0 and count 0, whatever was passed.
            Items[slot] = count > 0 ? item : (byte)0;
            Counts[slot] = count > 0 ? count : 0;
            if (count <= 0)
            {
                state = null;
            }
            if (state != null && States == null)
            {
                // The states array is made only when the first state arrives, so containers that
                // never hold an animal never carry one.
                States = new ItemState[Items.Length];
            }
            if (States != null)
            {
                States[slot] = state;
            }
        }
    }

    // What a container keeps, and the work a station inside it gets through:
    // a recipe at a station counts its ticks, burns fuel while it runs, and
    // finishes whether or not anyone is standing there.
    public static class Chests
    {
        public const int ContentLevel = 58;
        public const int MostSlots = 54;
        public const int PlayerSlots = 64;   // where the player's own slots begin
        public const string Input = "input";
        public const string Fuel = "fuel";
        public const string Output = "output";
        // Longest a furnace burns on one piece of fuel: an hour of seconds.
        public const int MostFuelSeconds = 3600;

        // How many slots a kind holds, all its parts together.
        public static int Size(BlockDef kind)
        {
            int n = 0;
            if (kind != null)
            {
                foreach (HoldPart p in kind.Holds)
                {
                    n += p.Size;
                }
            }
            return n;
        }

        /// <summary>
        /// The span of slots a named part covers, as a start and an end past it; (0, 0) where the
        /// kind has no such part.
        /// </summary>
        public static (int Start, int End) Part(BlockDef kind, string name)
        {
            int from = 0;
            foreach (HoldPart p in kind.Holds)
            {
                if (p.Name == name)
                {
                    // Parts lie end to end in the order the kind lists them: with parts of 3 and
                    // 1, the second covers slots 3 to 4.
                    return (from, from + p.Size);
                }
                from += p.Size;
            }
            // A kind with no named parts keeps one list under no name, and
            // every part name a recipe names means that list.
            return kind.Holds.Count == 1 && kind.Holds[0].Name.Length == 0
                ? (0, from)
                : (0, 0);
        }

        public static string PartOf(BlockDef kind, int slot)
        {
            int from = 0;
            foreach (HoldPart p in kind.Holds)
            {
                if (slot < from + p.Size)
                {
                    return p.Name;
                }
                from += p.Size;
            }
            // A slot past every part belongs to no part, the same as the one unnamed list.
            return "";
        }

        public static bool Accepts(BlockDef kind, int slot, byte item, Definitions defs)
        {
            string part = PartOf(kind, slot);
            if (part == Output)
            {
                // No edit by a player ever sets an item into an output slot.
                return false;
            }
            // A fuel slot takes only what burns; where nothing burns at all,
            // any tile will do.
            return part != Fuel || defs.Fuel.Count == 0 ||
                defs.Fuel.ContainsKey(item);
        }

        // An item's own wording: whether it makes a stack or holds itself
        // alone, and what the count rules are then.
        private static bool Stacks(Definitions defs, byte item) =>
            Inventory.Stacks(defs.Item(item));

        private static int MostIn(Definitions defs, byte item) =>
            Stacks(defs, item) ? 999 : 1;

        // One edit against a container; an edit that cannot be carried out as
        // asked leaves it as it was. `changed` receives what the edit moved
        // into and out of the holds, per item.
        public static Hotbar Apply(ChestState c, BlockDef kind, Hotbar h,
            in ChestMove m, Definitions defs, Dictionary<byte, int> changed)
        {
            // Cleared first, so a call that does nothing leaves it empty rather than holding the
            // last edit's numbers.
            changed.Clear();
            if (h == null || c == null)
            {
                return h;
            }
            (byte[] items, int[] counts) = Snapshot(c);
            if (m.Slot < PlayerSlots)
            {
                int s = m.Slot;
                // Slots under PlayerSlots but past this kind's size belong to nothing and are
                // turned away.
                if (s >= c.Items.Length)
                {
                    return h;
                }
                switch (m.Move)
                {
                    case InvMove.Click:
                        h = Click(c, kind, h, s, defs);
                        break;
                    case InvMove.Half:
                        h = Half(c, kind, h, s, defs);
                        break;
                    case InvMove.Shift:
                        if (h.CursorItem == 0)
                        {
                            // Only free-handed: a shift-click with something on the cursor does
                            // nothing.
                            h = Out(c, h, s, defs);
                        }
                        break;
                    case InvMove.One:
                        h = One(c, kind, h, s, defs);
                        break;
                    case InvMove.Gather:
                        if (h.CursorItem == 0)
                        {
                            // With nothing on the cursor the slot is first picked up, so a gather
                            // on a slot collects that slot's item.
                            h = Click(c, kind, h, s, defs);
                        }
                        h = Gather(c, kind, h, defs);
                        break;
                }
            }
            else if (m.Move == InvMove.Shift && h.CursorItem == 0)
            {
                // The player's slot moves into the holds, only when the
                // player is free-handed.
                int hs = m.Slot - PlayerSlots;
                if (hs < h.Size)
                {
                    h = In(c, kind, h, hs, defs);
                }
            }
            else if (m.Move == InvMove.Gather)
            {
                int hs = m.Slot - PlayerSlots;
                if (hs >= h.Size)
                {
                    return h;
                }
                if (h.CursorItem == 0)
                {
                    // The same for a player's slot: picking it up first gives the gather an item
                    // to collect.
                    h = Inventory.Apply(h, new InvAction(InvMove.Click, hs, 0),
                        defs, false, out _, out _, out _);
                }
                h = Gather(c, kind, h, defs);
            }
            // Only the container's slots are compared; what moved in the hotbar is not counted.
            Differences(items, counts, c, changed);
            return h;
        }

        private static (byte[] Items, int[] Counts) Snapshot(ChestState c) =>
            ((byte[])c.Items.Clone(), (int[])c.Counts.Clone());

        private static void Differences(byte[] items, int[] counts,
            ChestState c, Dictionary<byte, int> changed)
        {
            for (int i = 0; i < c.Items.Length; i++)
            {
                if (items[i] != c.Items[i] || counts[i] != c.Counts[i])
                {
                    if (items[i] != 0)
                    {
                        // The old contents count as taken out and the new ones as put in, so an
                        // exchange of two items shows one fall and one rise.
                        changed[items[i]] =
                            (changed.TryGetValue(items[i], out int b) ? b : 0) - counts[i];
                    }
                    if (c.Items[i] != 0)
                    {
                        changed[c.Items[i]] =
                            (changed.TryGetValue(c.Items[i], out int a) ? a : 0) + c.Counts[i];
                    }
                }
            }
            // Moves inside the cell can net to nothing per kind; keep only
            // what actually changed.
            var zero = new List<byte>();
            foreach (KeyValuePair<byte, int> e in changed)
            {
                if (e.Value == 0)
                {
                    zero.Add(e.Key);
                }
            }
            foreach (byte item in zero)
            {
                changed.Remove(item);
            }
        }

        // Put a snapshot back into a cell.
        public static void Restore(ChestState c, byte[] items, int[] counts) =>
            Restore(c, items, counts, null);

        // With what the slots carry: an animal lives in a slot, and a load
        // that copies the items without its states loses what it remembered.
        public static void Restore(ChestState c, byte[] items, int[] counts,
            ItemState[] states)
        {
            Array.Copy(items, c.Items, c.Items.Length);
            Array.Copy(counts, c.Counts, c.Counts.Length);
            // Cloned so the cell does not share its states array with whoever passed it in.
            c.States = states != null ? (ItemState[])states.Clone() : null;
        }

        // A left click on a slot: the cursor's stack against the slot's, merged
        // where the same item stacks and exchanged otherwise. `h` is the
        // cursor, `c` is the chest.
        private static Hotbar Click(ChestState c, BlockDef kind, Hotbar h,
            int slot, Definitions defs)
        {
            byte sitem = c.Items[slot], item = h.CursorItem;
            int scount = c.Counts[slot], cc = h.CursorCount;
            ItemState sstate = c.State(slot), cstate = h.CursorState;
            if (item == 0)
            {
                if (scount <= 0)
                {
                    return h;
                }
                c.Set(slot, 0, 0);
                return h.WithCursor(sitem, scount, sstate);
            }
            if (scount > 0 && sitem == item && Stacks(defs, item))
            {
                if (PartOf(kind, slot) == Output)
                {
                    // Output is taken out, never filled in.
                    int taken = Math.Min(scount, 999 - cc);
                    if (taken <= 0)
                    {
                        return h;
                    }
                    c.Set(slot, sitem, scount - taken);
                    return h.WithCursor(item, cc + taken);
                }
                // The slot fills to 999 at most and the rest stays on the cursor.
                int moved = Math.Min(cc, 999 - scount);
                if (moved <= 0)
                {
                    return h;
                }
                c.Set(slot, sitem, scount + moved);
                return cc <= moved
                    ? h.WithCursor(0, 0)
                    : h.WithCursor(item, cc - moved);
            }
            // A different item, or one that does not stack: the two exchange,
            // where the slot takes it. An item holding itself alone cannot be
            // set down more than one at a time.
            if (!Accepts(kind, slot, item, defs))
            {
                return h;
            }
            // More than one of a lone item on the cursor cannot be put down as it is.
            if (!Stacks(defs, item) && cc > 1)
            {
                return h;
            }
            // The slot's old contents, with their state, go to the cursor in the exchange.
            c.Set(slot, item, cc, cstate);
            return scount <= 0
                ? h.WithCursor(0, 0)
                : h.WithCursor(sitem, scount, sstate);
        }

        // A right click: half the slot's stack up off it, or one more item
        // onto it, where both hold the same.
        private static Hotbar Half(ChestState c, BlockDef kind, Hotbar h,
            int slot, Definitions defs)
        {
            byte sitem = c.Items[slot], item = h.CursorItem;
            int scount = c.Counts[slot], cc = h.CursorCount;
            if (item == 0)
            {
                if (scount <= 0)
                {
                    return h;
                }
                // Rounded up for the cursor: from a stack of 7, 4 come up and 3 stay.
                int picked = Stacks(defs, sitem) ? (scount + 1) / 2 : scount;
                // A stack carries no state; a lone item comes up whole with its own.
                ItemState s = Stacks(defs, sitem) ? null : c.State(slot);
                c.Set(slot, sitem, scount - picked);
                return h.WithCursor(sitem, picked, s);
            }
            if (!Accepts(kind, slot, item, defs))
            {
                return h;
            }
            if (scount > 0 && (sitem != item || !Stacks(defs, item)))
            {
                // A different item or a lone one cannot take one more, so the right click
                // exchanges like a left one.
                return Click(c, kind, h, slot, defs);
            }
            if (scount >= MostIn(defs, item))
            {
                return h;
            }
            c.Set(slot, item, scount + 1, scount <= 0 && !Stacks(defs, item)
                ? h.CursorState : c.State(slot));
            return cc <= 1 ? h.WithCursor(0, 0) : h.WithCursor(item, cc - 1);
        }

        // Shift-click: the slot's stack into the player's hotbar; whatever
        // fits nowhere stays where it was.
        private static Hotbar Out(ChestState c, Hotbar h, int slot,
            Definitions defs)
        {
            if (c.Counts[slot] <= 0)
            {
                return h;
            }
            byte item = c.Items[slot];
            int left;
            // Whatever the hotbar could not fit is left in the slot, state and all.
            Hotbar moved = Inventory.Add(h, item, c.Counts[slot], c.State(slot),
                defs, false, out left);
            c.Set(slot, item, left);
            return moved;
        }

        // Shift-click from the hotbar: the stack into the cell's holds, fuel
        // first where it burns, then the input.
        private static Hotbar In(ChestState c, BlockDef kind, Hotbar h,
            int slot, Definitions defs)
        {
            if (!Inventory.Holds(h, slot, defs))
            {
                return h;
            }
            byte item = h.Item(slot);
            int n = h.Count(slot), left = n;
            ItemState s = h.State(slot);
            (int fs, int fe) = Part(kind, Fuel);
            // A kind with one unnamed list takes everything into that list, since fuel and input
            // there are the same slots.
            bool parted = kind.Holds.Count > 1 || kind.Holds[0].Name.Length > 0;
            if (parted && fe > fs && defs.Fuel.ContainsKey(item))
            {
                // Burnable items fill the fuel part first and only what is left goes to the input.
                left = Put(c, kind, item, left, fs, fe, defs, true, s);
            }
            (int start, int end) = parted
                ? Part(kind, Input)
                : (0, c.Items.Length);
            if (left > 0 && end > start)
            {
                left = Put(c, kind, item, left, start, end, defs, true, s);
            }
            // Nothing moved: the hotbar is handed back untouched.
            if (left == n)
            {
                return h;
            }
            // An item that does not stack leaves its slot whole once moved.
            if (!Stacks(defs, item) && left > 0)
            {
                // A lone item that only partly fitted still leaves its slot empty.
                return h.With(slot, 0, 0);
            }
            return left <= 0 ? h.With(slot, 0, 0) : h.With(slot, item, left);
        }

        private static Hotbar One(ChestState c, BlockDef kind, Hotbar h, int slot,
            Definitions defs)
        {
            byte sitem = c.Items[slot], item = h.CursorItem;
            int scount = c.Counts[slot], cc = h.CursorCount;
            if (item == 0 || cc <= 0 || !Stacks(defs, item) ||
                !Accepts(kind, slot, item, defs))
            {
                return h;
            }
            // An occupied slot takes one more only of the same item and below a full stack.
            if (scount > 0 && (sitem != item || scount >= 999))
            {
                return h;
            }
            // The Max(0, ...) makes an empty slot start from zero whatever count it carried.
            c.Set(slot, item, Math.Max(0, scount) + 1);
            return cc <= 1 ? h.WithCursor(0, 0) : h.WithCursor(item, cc - 1);
        }

        // Gather: the cursor's item off every slot of the cell that can give it
        // up, partial stacks first, full ones last, into the cursor up to a
        // stack. A station's input and fuel are not given up.
        private static Hotbar Gather(ChestState c, BlockDef kind, Hotbar h,
            Definitions defs)
        {
            byte item = h.CursorItem;
            if (item == 0 || !Inventory.Stacks(defs.Item(item)))
            {
                return h;
            }
            int cc = h.CursorCount;
            for (int pass = 0; pass < 2 && cc < 999; pass++)
            {
                for (int s = 0; s < c.Items.Length && cc < 999; s++)
                {
                    if (c.Items[s] != item || c.Counts[s] <= 0)
                    {
                        continue;
                    }
                    string part = PartOf(kind, s);
                    // A station's input and fuel stay where they are so a gather cannot strip a
                    // running recipe.
                    if (part == Input || part == Fuel)
                    {
                        continue;
                    }
                    // First pass takes only partial stacks, second only full ones, so full stacks
                    // are broken last.
                    if ((pass == 0) != (c.Counts[s] >= 999))
                    {
                        continue;
                    }
                    int take = Math.Min(c.Counts[s], 999 - cc);
                    c.Set(s, item, c.Counts[s] - take);
                    cc += take;
                }
            }
            if (cc != h.CursorCount)
            {
                h = h.WithCursor(item, cc);
            }
            // Topped up from the hotbar as well, after the container.
            return Inventory.Gather(h, defs);
        }

        // Take `n` of an item out of the slots in the span, in slot order;
        // returns how many were found.
        public static int Take(ChestState c, byte item, int n, int from, int to)
        {
            int got = 0;
            for (int s = from; s < to && got < n; s++)
            {
                if (c.Items[s] == item && c.Counts[s] > 0)
                {
                    int t = Math.Min(n - got, c.Counts[s]);
                    c.Set(s, item, c.Counts[s] - t);
                    got += t;
                }
            }
            return got;
        }

        // Put `n` of an item into the cell, topping up matching slots first and
        // filling empty ones after, no more than `byPlayer` rules allow. Returns
        // what did not fit.
        public static int Put(ChestState c, BlockDef kind, byte item, int n,
            int from, int to, Definitions defs, bool byPlayer) =>
            Put(c, kind, item, n, from, to, defs, byPlayer, null);

        // With the state the item carries: an empty slot takes it along, so
        // an animal keeps whatever it remembered.
        public static int Put(ChestState c, BlockDef kind, byte item, int n,
            int from, int to, Definitions defs, bool byPlayer, ItemState state)
        {
            int most = MostIn(defs, item);
            for (int s = from; s < to && n > 0; s++)
            {
                // The first pass only tops up stacks already there, so a new slot is opened only
                // once those are full.
                if (c.Items[s] == item && c.Counts[s] > 0 && c.Counts[s] < most &&
                    (!byPlayer || Accepts(kind, s, item, defs)))
                {
                    int t = Math.Min(n, most - c.Counts[s]);
                    c.Set(s, item, c.Counts[s] + t);
                    n -= t;
                }
            }
            for (int s = from; s < to && n > 0; s++)
            {
                // With byPlayer false, as for station output, the slot rules are skipped and
                // output parts may be filled.
                if (c.Counts[s] <= 0 && (!byPlayer || Accepts(kind, s, item, defs)))
                {
                    int t = Math.Min(n, most);
                    // Only a lone item takes the state along; a stack is set down without one.
                    c.Set(s, item, t, Stacks(defs, item) ? null : state);
                    n -= t;
                }
            }
            return n;
        }

        // Can `n` of an item fit into the slots in the span, without
        // taking anything out.
        public static bool Fits(ChestState c, byte item, int n, int from, int to,
            Definitions defs)
        {
            int most = MostIn(defs, item);
            for (int s = from; s < to && n > 0; s++)
            {
                // An empty slot counts as a whole stack; a slot of some other item counts as
                // nothing.
                if (c.Counts[s] <= 0)
                {
                    n -= most;
                }
                else if (c.Items[s] == item)
                {
                    n -= most - c.Counts[s];
                }
            }
            // Fits only counts the space; the slot rules Put applies for a player are not checked.
            return n <= 0;
        }

        // Whether a kind is one the recipes can run inside: it holds something
        // and some recipe lists it as its work tile.
        public static bool Works(BlockDef kind, Definitions defs)
        {
            if (kind == null || kind.Holds.Count == 0)
            {
                return false;
            }
            foreach (RecipeDef r in defs.Recipes)
            {
                // Only recipes marked Alone run inside a station.
                if (r.Alone && r.At == kind.Id)
                {
                    return true;
                }
            }
            return false;
        }

        public static bool NeedsFuel(BlockDef kind, Definitions defs) =>
            defs.Fuel.Count > 0 && kind.StationFuel;

        /// <summary>
        /// Without a need for fuel, having a recipe is enough; with one, the fire must be lit as
        /// well.
        /// </summary>
        public static bool Working(ChestState c, BlockDef kind, Definitions defs) =>
            c.Making >= 0 && (!NeedsFuel(kind, defs) || c.BurnLeft > 0);

        // The station recipe that could be made from what the cell holds right now
        // and whose output would fit, or -1 when nothing can.
        public static int Ready(ChestState c, BlockDef kind, Definitions defs)
        {
            (int from, int to) = Part(kind, Input);
            (int outFrom, int outTo) = Part(kind, Output);
            // The first matching recipe in list order wins when more than one could be made.
            foreach (RecipeDef r in defs.Recipes)
            {
                if (!r.Alone || r.At != kind.Id)
                {
                    continue;
                }
                bool has = true;
                foreach (RecipePart n in r.Needs)
                {
                    // Each need is counted in the input part alone, so what sits in fuel or output
                    // does not count.
                    has &= c.Count(n.Item, from, to) >= n.Count;
                }
                // A recipe giving nothing, item 0, needs no room in the output.
                if (has && (r.Gives == 0 || Fits(c, r.Gives, r.Count, outFrom, outTo, defs)))
                {
                    return r.Id;
                }
            }
            return -1;
        }

        // Ticks a piece of fuel keeps a station lit, or 0 when the item does not
        // burn at all.
        public static int BurnTicks(byte item, Definitions defs, int tickRate) =>
            defs.Fuel.TryGetValue(item, out int seconds)
                ? ItemDef.Ticks(seconds, tickRate) : 0;

        // Works the cell's station recipes through `ticks`. `made` receives
        // what finished, keyed by the recipe's id.
        public static void Advance(ChestState c, BlockDef kind, Definitions defs,
            long ticks, int tickRate, Dictionary<int, int> made)
        {
            bool fuel = NeedsFuel(kind, defs);
            (int fs, int fe) = Part(kind, Fuel);
            (int from, int to) = Part(kind, Input);
            (int outFrom, int outTo) = Part(kind, Output);
            while (true)
            {
                // Checked afresh each round, since finishing one piece uses inputs and fills
                // output, and the next may differ.
                int recipe = Ready(c, kind, defs);
                if (recipe < 0)
                {
                    // With nothing to make the fire burns down on its own.
                    c.Making = -1;
                    // The work on a recipe that can no longer be made is dropped, not kept for
                    // later.
                    c.MadeTicks = 0;
                    // The fire still burns down to nothing, even with no work to use it.
                    int burned = (int)Math.Min(ticks, c.BurnLeft);
                    c.BurnLeft -= burned;
                    return;
                }
                // A change of recipe starts its ticks from zero.
                if (recipe != c.Making)
                {
                    c.Making = recipe;
                    c.MadeTicks = 0;
                }
                // A new piece of fuel is lit only when the fire is out and there is work; no fuel
                // means the work waits.
                if (fuel && c.BurnLeft <= 0 && !Light(c, defs, fs, fe, tickRate))
                {
                    return;
                }
                // Checked after lighting, so a zero-tick call still sets Making and lights the
                // fire.
                if (ticks <= 0)
                {
                    return;
                }
                RecipeDef r = defs.Recipes[recipe];
                // At least one tick, so a recipe that takes no time still ends the loop as ticks
                // run out.
                int need = Math.Max(1, r.Ticks(tickRate));
                // A step ends at the first of the ticks given, the recipe's end or the fire going
                // out: with 50 ticks, 30 of work left and 10 of fire, 10 are worked.
                long step = Math.Min(ticks, need - c.MadeTicks);
                if (fuel)
                {
                    step = Math.Min(step, c.BurnLeft);
                }
                c.MadeTicks += (int)step;
                if (fuel)
                {
                    c.BurnLeft -= (int)step;
                }
                ticks -= step;
                if (c.MadeTicks >= need)
                {
                    foreach (RecipePart n in r.Needs)
                    {
                        Take(c, n.Item, n.Count, from, to);
                    }
                    if (r.Gives != 0)
                    {
                        // Ready checked the output fits, so the full count goes in without the
                        // slot rules a player is held to.
                        Put(c, kind, r.Gives, r.Count, outFrom, outTo, defs, false);
                    }
                    c.MadeTicks = 0;
                    made[recipe] = made.TryGetValue(recipe, out int count) ? count + 1 : 1;
                }
            }
        }

        // Lights the fire with the first fuel in the span that burns, returning
        // whether there was any.
        private static bool Light(ChestState c, Definitions defs, int from, int to,
            int tickRate)
        {
            for (int s = from; s < to; s++)
            {
                if (c.Counts[s] <= 0)
                {
                    continue;
                }
                int ticks = BurnTicks(c.Items[s], defs, tickRate);
                if (ticks > 0)
                {
                    c.Set(s, c.Items[s], c.Counts[s] - 1);
                    // BurnTotal keeps the full worth so how far the fire has gone can be shown.
                    c.BurnLeft = c.BurnTotal = ticks;
                    return true;
                }
            }
            return false;
        }

        // Ticks until the next thing a cell does beyond waiting: 1 while a fire
        // could be lit, the rest of the fuel or the work while a recipe runs,
        // what is left of the fire while nothing can be made, -1 when nothing
        // will happen until the holds change.
        public static long Next(ChestState c, BlockDef kind, Definitions defs,
            int tickRate)
        {
            bool fuel = NeedsFuel(kind, defs);
            int recipe = Ready(c, kind, defs);
            if (recipe < 0)
            {
                // With nothing to make, the next thing is the fire going out, if it is lit.
                return c.BurnLeft > 0 ? c.BurnLeft : -1;
            }
            if (fuel && c.BurnLeft <= 0)
            {
                (int fs, int fe) = Part(kind, Fuel);
                bool burnable = false;
                for (int s = fs; s < fe; s++)
                {
                    burnable |= c.Counts[s] > 0
                        && BurnTicks(c.Items[s], defs, tickRate) > 0;
                }
                // One tick while fuel can be lit, so Advance lights it on the next call.
                return burnable ? 1 : -1;
            }
            int need = Math.Max(1, defs.Recipes[recipe].Ticks(tickRate));
            long left = recipe == c.Making ? need - c.MadeTicks : need;
            if (fuel)
            {
                left = Math.Min(left, c.BurnLeft);
            }
            // At least one tick, so a caller waiting on this always moves forward.
            return Math.Max(1, left);
        }
    }
}
