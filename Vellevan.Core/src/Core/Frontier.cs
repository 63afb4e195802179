/*
 * Maps player input to control bitmasks, models a small immutable crafting grid, applies inventory
 * actions to that grid, and describes blocks and their states. Control masks put the built-in
 * controls in the low bits in the order of Names, with controls from the loaded definitions
 * shifted above them. Grids.Apply sends each InvAction to a private handler, and each handler
 * replaces both the Hotbar and the CraftGrid through ref. Match finds the recipe the grid holds
 * and how many rounds it covers, and Take consumes them. Block lookups that take a state use the
 * state's value when it is set and otherwise fall back to the block's own value.
 */
using System;
using System.Collections.Generic;

namespace Vellevan.Core
{
    /// <summary>
    /// Built-in control i owns bit 1 &lt;&lt; i, in the order of Names. Own control j from the
    /// definitions owns bit 1 &lt;&lt; (Count + j). For example, Attack is 128, and own control 0
    /// is 512.
    /// </summary>
    public static class Controls
    {
        public const int Forward = 1 << 0;
        public const int Back = 1 << 1;
        public const int Left = 1 << 2;
        public const int Right = 1 << 3;
        public const int Jump = 1 << 4;
        public const int Sneak = 1 << 5;
        public const int Sprint = 1 << 6;
        public const int Attack = 1 << 7;
        public const int Use = 1 << 8;
        public const int Count = 9;
        /// <summary>
        /// With Count at 9, this is 511, which sets every built-in bit and no own bit.
        /// </summary>
        public const int All = (1 << Count) - 1;
        public const int MostOwn = 16;
        public const int ContentLevel = 70;
        public const string SheetKey = "k";

        public static readonly string[] Names = new[]
        {
            "forward", "back", "left", "right", "jump", "sneak", "sprint", "attack", "use"
        };

        public static readonly string[] FreeKeys = new[]
        {
            "r", "f", "g", "z", "x", "b", "n", "h", "j", "l", "u", "y", "i", "o", "p", "k",
            "mouse3", "mouse4", "mouse5", "wheel_up", "wheel_down"
        };

        public static readonly string[] GameKeys = new[]
        {
            "w", "a", "s", "d", "space", "shift", "ctrl", "q", "e", "c", "m", "v", "t", "/",
            "tab", "esc", "1", "2", "3", "4", "5", "6", "7", "8", "9", "f2", "f3", "f5", "f11",
            "mouse1", "mouse2"
        };

        public const int MouseContentLevel = 75;
        public const string WheelUp = "<Mouse>/wheelUp";
        public const string WheelDown = "<Mouse>/wheelDown";

        public static bool NewerKey(string key)
        {
            return key == "mouse3" || key == "wheel_up" || key == "wheel_down";
        }

        public const int WheelRests = 2;
        public const int StickHolds = 32;

        // A control's path handed to Unity's input.
        public static string Path(string key)
        {
            // A null or empty key gives null rather than a bare keyboard prefix.
            if (string.IsNullOrEmpty(key)) { return null; }
            if (key == "mouse3") { return "<Mouse>/middleButton"; }
            if (key == "mouse4") { return "<Mouse>/backButton"; }
            if (key == "mouse5") { return "<Mouse>/forwardButton"; }
            if (key == "wheel_up") { return WheelUp; }
            if (key == "wheel_down") { return WheelDown; }
            // Any name not handled above is taken as a keyboard control, so "space" becomes
            // "<Keyboard>/space".
            return "<Keyboard>/" + key;
        }

        /// <summary>
        /// A stick axis sets a direction bit only at 32 or beyond in either direction. For example,
        /// MoveZ 40 sets Forward (1), MoveX -50 sets Left (4), and values from -31 to 31 set
        /// neither. The literals 1 to 32 are the same values as Forward through Sneak.
        /// </summary>
        public static int Of(in MoveInput m)
        {
            return (m.MoveZ >= 32 ? 1 : 0) | (m.MoveZ <= -32 ? 2 : 0) | (m.MoveX <= -32 ? 4 : 0) | (m.MoveX >= 32 ? 8 : 0) | (m.Jump ? 16 : 0) | (m.Sneak ? 32 : 0) | (m.Sprint ? Sprint : 0);
        }

        // Own controls ride the bits above the built-ins.
        public const int OwnMask = 65535;

        // The built-in bits, with the held own controls shifted above them.
        public static int Of(in PlayerInput input)
        {
            // Held is cut to its low 16 bits before the shift by Count. Own bit 0 therefore lands
            // on bit 9 and the highest kept bit lands on bit 24. For example, Held 1 with the
            // attack key down gives 128 | 512 = 640.
            return Of(in input.Move) | (input.AttackKey ? Attack : 0) | (input.UseKey ? Use : 0) | ((input.Held & OwnMask) << Count);
        }

        // The bits a controls list spans: the built-ins, then one per own binding.
        public static int Told(Definitions defs)
        {
            // Null definitions span only the built-ins, which gives 9.
            return Count + (defs != null ? defs.Controls.Count : 0);
        }

        // All spanned bits, less those of own controls that others do not share.
        public static int Shared(Definitions defs)
        {
            // Starts with every spanned bit set, then clears the bit of each own control whose
            // Others flag is false. With two own controls this starts at 2047, and if the second
            // has Others false, bit 10 is cleared and the result is 1023.
            int wholly = (1 << Told(defs)) - 1;
            if (defs != null)
            {
                for (int i = 0; i < defs.Controls.Count; i++)
                {
                    if (!defs.Controls[i].Others) { wholly &= ~(1 << (Count + i)); }
                }
            }
            return wholly;
        }

        // A control's own bit, by name. Zero for a name neither taken natively
        // nor handed in from the loaded definitions.
        public static int Bit(string name, Definitions defs = null)
        {
            // Built-in names are searched first, so an own control that reuses a built-in name
            // resolves to the built-in bit. Among own controls, the first one with a matching name
            // wins.
            int i = System.Array.IndexOf(Names, name);
            if (i >= 0) { return 1 << i; }
            if (defs != null && name != null)
            {
                for (int j = 0; j < defs.Controls.Count; j++)
                {
                    if (defs.Controls[j].Name == name) { return 1 << (Count + j); }
                }
            }
            return 0;
        }

        /// <summary>
        /// This is the inverse of Bit. Only a value with exactly one matching bit set gets a name.
        /// Zero, combined masks and bits past the defined controls return null.
        /// </summary>
        public static string Name(int bit, Definitions defs = null)
        {
            for (int i = 0; i < Count; i++) { if (bit == 1 << i) { return Names[i]; } }
            if (defs != null)
            {
                for (int j = 0; j < defs.Controls.Count; j++)
                {
                    if (bit == 1 << (Count + j)) { return defs.Controls[j].Name; }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns null for null definitions or an index outside the own-control list, so callers
        /// can pass any index.
        /// </summary>
        public static ControlDef Own(Definitions defs, int index)
        {
            return defs == null || index < 0 || index >= defs.Controls.Count ? null : defs.Controls[index];
        }
    }

    /// <summary>
    /// One own control from the definitions. Its index in Definitions.Controls fixes its bit at
    /// Count + index. When Others is false, Shared leaves that bit out.
    /// </summary>
    public sealed class ControlDef
    {
        public string Name = "";
        public int Text = -1;
        public bool Others = true;
        public string Key;
    }

    // The crafting grid: a small square of boxes, each holding one kind with a
    // count and an optional state. Every move returns a new grid.
    public sealed class CraftGrid
    {
        /// <summary>
        /// Grid boxes are addressed in InvAction slots from this number up. Apply subtracts it to
        /// get a box index, and slots below it are hotbar slots.
        /// </summary>
        public const int Base = 36;
        public const int LeastSide = 2;
        public const int MostSide = 5;
        public const int StationSide = 3;
        public readonly int Side;
        /// <summary>
        /// Boxes are stored row by row, so box = y * Side + x. Layout and Patterned both rely on
        /// this. Item 0 marks an empty box.
        /// </summary>
        private readonly byte[] items;
        private readonly ushort[] counts;
        /// <summary>
        /// This is null whenever no box has a state, so a grid without states carries no array.
        /// </summary>
        private readonly ItemState[] states;

        private CraftGrid(int side, byte[] items, ushort[] counts, ItemState[] states)
        {
            Side = side;
            this.items = items;
            this.counts = counts;
            // An array holding only nulls collapses to null. A grid whose states were all cleared
            // is then stored the same way as one that never had any.
            this.states = states != null && !Array.TrueForAll(states, x => x == null) ? states : null;
        }

        public static CraftGrid Of(int side)
        {
            // The side is clamped to 2..5. Of(7) builds a 5 by 5 grid of 25 boxes, and Of(0)
            // builds a 2 by 2 grid.
            side = Math.Max(LeastSide, Math.Min(MostSide, side));
            return new CraftGrid(side, new byte[side * side], new ushort[side * side], null);
        }

        public int Size { get { return items.Length; } }

        public byte Item(int box)
        {
            // The unsigned cast folds negative indexes into the range check. Any box outside the
            // grid reads as empty with count 0.
            return (uint)box < (uint)items.Length ? items[box] : (byte)0;
        }

        public int Count(int box)
        {
            return (uint)box < (uint)items.Length ? counts[box] : 0;
        }

        public ItemState State(int box)
        {
            return states != null && (uint)box < (uint)states.Length ? states[box] : null;
        }

        public bool Empty
        {
            // Only kinds are checked, because With always sets the count to zero when the kind is
            // zero.
            get { foreach (byte b in items) { if (b != 0) { return false; } } return true; }
        }

        public CraftGrid With(int box, byte item, int count, ItemState state = null)
        {
            // A box outside the grid returns this grid unchanged.
            if ((uint)box >= (uint)items.Length) { return this; }
            // Counts are clamped to 0..999. An empty kind forces a zero count, and a zero count
            // empties the box and drops its state, so an empty box never keeps a kind or state.
            // For example, a count of 1200 stores 999, and a count of -2 empties the box.
            count = item == 0 ? 0 : Math.Max(0, Math.Min(999, count));
            if (count == 0) { item = 0; state = null; }
            // Both arrays are copied, so the previous grid stays valid and unchanged for anyone
            // still holding it.
            var itemsCopy = (byte[])items.Clone();
            var countsCopy = (ushort[])counts.Clone();
            itemsCopy[box] = item;
            countsCopy[box] = (ushort)count;
            ItemState[] s = states;
            // The state array is copied only when this box gains or loses a state. Otherwise it is
            // shared with the old grid, and that is fine because no grid writes to it after
            // construction.
            if (state != null || State(box) != null)
            {
                s = states != null ? (ItemState[])states.Clone() : new ItemState[items.Length];
                s[box] = state;
            }
            return new CraftGrid(Side, itemsCopy, countsCopy, s);
        }

        /// <summary>
        /// Folds in the side with a tag, then each box with its kind in the low byte and its count
        /// shifted up by 8. A box's state is folded in only when present.
        /// </summary>
        public uint Hash(uint hash)
        {
            hash = Fix.Hash(hash, 0x8200 | Side);
            for (int i = 0; i < items.Length; i++)
            {
                hash = Fix.Hash(hash, items[i] | (counts[i] << 8));
                if (State(i) != null) { hash = ItemState.Hash(State(i), hash); }
            }
            return hash;
        }

        /// <summary>
        /// Compares by value, including states. Equal sides mean equal array lengths, so the loop
        /// indexes both grids safely.
        /// </summary>
        public bool Same(CraftGrid other)
        {
            if (ReferenceEquals(this, other)) { return true; }
            if (other == null || other.Side != Side) { return false; }
            for (int i = 0; i < items.Length; i++)
            {
                if (items[i] != other.items[i] || counts[i] != other.counts[i] ||
                    !ItemState.Same(State(i), other.State(i))) { return false; }
            }
            return true;
        }
    }

    public static class Grids
    {
        public const int ContentLevel = 65;
        // A safety bound only; what 'All' can really spend is bounded by stacks.
        public const int MostRounds = 64;

        // A kind that stacks, by Inventory.Stacks.
        private static bool Stacks(Definitions defs, byte item)
        {
            // Needs non-null definitions. Every handler below passes them through unchecked.
            return Inventory.Stacks(defs.Item(item));
        }

        // True when an action is about crafting and lands here rather than on the
        // hotbar: spread, recipe placement, grid boxes and shift-moves.
        public static bool Moves(CraftGrid g, in InvAction a)
        {
            // When a grid exists, Spread, Lay and Shift always count, whatever the slot. Other
            // moves count only on grid slots. A shift on a hotbar slot is routed here and moves
            // the stack into the grid.
            return g != null && (a.Move == InvMove.Spread || a.Move == InvMove.Lay || a.Slot >= CraftGrid.Base ||
                (a.Move == InvMove.Shift));
        }

        /// <summary>
        /// A null hotbar or grid leaves both untouched. Click, Half and One act only on grid slots,
        /// and moves not listed are ignored.
        /// </summary>
        public static void Apply(ref Hotbar h, ref CraftGrid g, in InvAction a, Definitions defs)
        {
            if (h == null || g == null) { return; }
            switch (a.Move)
            {
                case InvMove.Click: if (a.Slot >= CraftGrid.Base) { Click(ref h, ref g, a.Slot - CraftGrid.Base, defs); } break;
                case InvMove.Half: if (a.Slot >= CraftGrid.Base) { Half(ref h, ref g, a.Slot - CraftGrid.Base, defs); } break;
                case InvMove.Shift:
                    if (a.Slot >= CraftGrid.Base) { Out(ref h, ref g, a.Slot - CraftGrid.Base, defs); }
                    else if (a.Slot < h.Size) { In(ref h, ref g, a.Slot, defs); }
                    break;
                case InvMove.Spread: Spread(ref h, ref g, a.Mask, defs); break;
                // A nonzero To asks for as many rounds as the stock allows instead of one.
                case InvMove.Lay: Lay(ref h, ref g, a.Recipe, a.To != 0, defs); break;
                case InvMove.One: if (a.Slot >= CraftGrid.Base) { One(ref h, ref g, a.Slot - CraftGrid.Base, defs); } break;
                case InvMove.Gather:
                    if (a.Slot >= CraftGrid.Base)
                    {
                        // With an empty hand, the box's stack is picked up first, and then the
                        // hotbar's gather runs with it in hand.
                        if (h.CursorItem == 0) { Click(ref h, ref g, a.Slot - CraftGrid.Base, defs); }
                        h = Inventory.Gather(h, defs);
                    }
                    break;
            }
        }

        // Right-click with a stack in hand: exactly one joins the box, when it is
        // empty or of the same stacking kind and not full.
        private static void One(ref Hotbar h, ref CraftGrid g, int box, Definitions defs)
        {
            if (box >= g.Size) { return; }
            byte item = g.Item(box);
            byte ci = h.CursorItem;
            int count = g.Count(box);
            int cc = h.CursorCount;
            // Only a stacking kind can be dropped one at a time, and an empty hand does nothing.
            if (ci == 0 || cc <= 0 || !Stacks(defs, ci)) { return; }
            if (item != 0 && (item != ci || count >= 999)) { return; }
            // For example, a box holding 4 of kind 7 and a hand of 10 of kind 7 become 5 and 9. A
            // hand of 1 ends empty.
            g = g.With(box, ci, (item != 0 ? count : 0) + 1);
            h = cc > 1 ? h.WithCursor(ci, cc - 1) : h.WithCursor(0, 0);
        }

        // What a click does with a grid box, mirroring the inventory's swap.
        private static void Click(ref Hotbar h, ref CraftGrid g, int box, Definitions defs)
        {
            if (box >= g.Size) { return; }
            byte slot = g.Item(box);
            byte cursor = h.CursorItem;
            int sc = g.Count(box), cc = h.CursorCount;
            ItemState ss = g.State(box);
            ItemState cs = h.CursorState;

            // An empty hand takes the whole box, state included. Clicking an empty box with an
            // empty hand does nothing.
            if (cursor == 0) { if (slot == 0) { return; } g = g.With(box, 0, 0); h = h.WithCursor(slot, sc, ss); }
            else if (slot == cursor && Stacks(defs, cursor))
            {
                // Same stacking kind: as much as fits joins the box. With 995 in the box and 10 in
                // hand, room is 4, so the box holds 999 and the hand keeps 6.
                int room = Math.Min(cc, 999 - sc);
                // A full box of the same kind is left alone rather than swapped.
                if (room <= 0) { return; }
                g = g.With(box, slot, sc + room);
                h = h.WithCursor(cc > room ? cursor : (byte)0, cc - room);
            }
            else
            {
                // Otherwise the hand and the box swap, states included. Placing onto an empty box
                // empties the hand.
                g = g.With(box, cursor, cc, cs);
                h = slot != 0 ? h.WithCursor(slot, sc, ss) : h.WithCursor(0, 0);
            }
        }

        private static void Half(ref Hotbar h, ref CraftGrid g, int box, Definitions defs)
        {
            if (box >= g.Size) { return; }
            byte slot = g.Item(box);
            byte cursor = h.CursorItem;
            int sc = g.Count(box), cc = h.CursorCount;

            if (cursor == 0)
            {
                if (slot == 0) { return; }
                // An empty hand takes the larger half of a stacking kind: from 7 it takes 4 and
                // leaves 3, and from 1 it takes 1. A non-stacking kind is taken whole, with its
                // state.
                int taken = Stacks(defs, slot) ? (sc + 1) / 2 : sc;
                ItemState taken_s = Stacks(defs, slot) ? null : g.State(box);
                // When the remainder is zero, With empties the box.
                g = g.With(box, slot, sc - taken, g.State(box)); h = h.WithCursor(slot, taken, taken_s); return;
            }
            // A different kind, or a non-stacking kind in the box, falls back to the plain swap of
            // Click.
            if (slot != 0 && (slot != cursor || !Stacks(defs, cursor))) { Click(ref h, ref g, box, defs); return; }
            // A full box takes nothing more.
            if (sc >= 999) { return; }
            // A non-stacking hand over an empty box places the whole hand, with its state, through
            // Click.
            if (!Stacks(defs, cursor)) { Click(ref h, ref g, box, defs); return; }
            // Otherwise exactly one item from the hand joins the box.
            g = g.With(box, cursor, sc + 1);
            h = cc > 1 ? h.WithCursor(cursor, cc - 1) : h.WithCursor(0, 0);
        }

        // Shift+click on a grid box: the stack moves into the hotbar, as far as it fits.
        private static void Out(ref Hotbar h, ref CraftGrid g, int box, Definitions defs)
        {
            // Needs an empty hand and a filled box.
            if (box >= g.Size || g.Item(box) == 0 || h.CursorItem != 0) { return; }
            byte item = g.Item(box);
            // Whatever the hotbar could not take comes back in left and stays in the box with its
            // state.
            h = Inventory.Add(h, item, g.Count(box), g.State(box), defs, false, out int left);
            g = left > 0 ? g.With(box, item, left, g.State(box)) : g.With(box, 0, 0);
        }

        // Shift+click on a hotbar/pack slot: the stack moves into the grid —
        // partial grid stacks fill first, then the first empty box.
        private static void In(ref Hotbar h, ref CraftGrid g, int slot, Definitions defs)
        {
            // Needs an empty hand and a slot that Inventory.Holds accepts.
            if (h.CursorItem != 0 || !Inventory.Holds(h, slot, defs)) { return; }
            byte item = h.Item(slot);
            int left = h.Count(slot);
            ItemState ls = h.State(slot);
            // First pass: partial boxes of the same stacking kind are topped up in box order, with
            // no states.
            if (Stacks(defs, item)) for (int b = 0; b < g.Size && left > 0; b++)
            {
                if (g.Item(b) != item || g.Count(b) >= 999) { continue; }
                int room = Math.Min(left, 999 - g.Count(b));
                g = g.With(b, item, g.Count(b) + room);
                left -= room;
            }
            // Second pass: the whole remainder goes into the first empty box only, carrying the
            // slot's state. For example, 20 of a kind with box 0 holding 990 of it leaves box 0 at
            // 999, the other 11 land in the first empty box, and the slot empties.
            for (int b = 0; b < g.Size && left > 0; b++)
            {
                if (g.Item(b) != 0) { continue; }
                g = g.With(b, item, left, ls);
                left = 0;
            }
            // When nothing moved, the hotbar is left as it was.
            if (left == h.Count(slot)) { return; }
            h = left > 0 ? h.With(slot, item, left) : h.With(slot, 0, 0);
        }

        // Dragging the cursor stack across grid boxes spreads it evenly, each box
        // taking floor(held / boxes) and the rest returning to the hand. Items
        // that do not stack, or a single box, act as a click instead.
        private static void Spread(ref Hotbar h, ref CraftGrid g, uint mask, Definitions defs)
        {
            byte item = h.CursorItem;
            int held = h.CursorCount;
            if (item == 0 || held <= 0) { return; }
            bool stacks = Stacks(defs, item);
            var boxes = new List<int>();
            // Only mask bits 0 to 31 are read, and only for boxes inside the grid.
            for (int b = 0; b < g.Size && b < 32; b++)
            {
                if (((int)mask & (1 << b)) == 0) { continue; }
                // Targets are empty boxes, and boxes of the same stacking kind that are not full.
                if (g.Item(b) == 0 || (stacks && g.Item(b) == item && g.Count(b) < 999)) { boxes.Add(b); }
            }
            if (boxes.Count == 0) { return; }
            if (!stacks || boxes.Count == 1) { Click(ref h, ref g, boxes[0], defs); return; }

            // For example, 10 held over 3 boxes gives 3 each, and 1 returns to the hand. With
            // fewer items than boxes, each box gets one and only the first boxes in the list, as
            // many as there are items, are kept. So 2 held over 3 boxes fills the first two and
            // empties the hand.
            int each = held / boxes.Count, added = 0;
            if (each == 0) { each = 1; boxes.RemoveRange(held, boxes.Count - held); }
            foreach (int b in boxes)
            {
                // A nearly full box takes only what fits, and its surplus returns to the hand.
                int put = Math.Min(each, 999 - g.Count(b));
                g = g.With(b, item, g.Count(b) + put);
                added += put;
            }
            int left = held - added;
            h = left > 0 ? h.WithCursor(item, left) : h.WithCursor(0, 0);
        }

        // Recipe-book placement: the grid is first merged back into the inventory,
        // then the named recipe's layout is laid into it from what the player is
        // holding. With 'All', it lays as many rounds as the stacks allow, capped
        // at MostRounds.
        private static void Lay(ref Hotbar h, ref CraftGrid g, int recipe, bool all, Definitions defs)
        {
            // Needs a valid recipe index and an empty hand.
            if (recipe < 0 || recipe >= defs.Recipes.Count || h.CursorItem != 0) { return; }
            var rec = defs.Recipes[recipe];
            // Pour the grid back into the inventory, keeping states; when any box
            // does not fit, nothing changes.
            var probe = h;
            // The grid is poured into a copy of the hotbar. The real hotbar and grid are replaced
            // only after every box fits.
            for (int b = 0; b < g.Size; b++)
            {
                if (g.Item(b) == 0) { continue; }
                probe = Inventory.Add(probe, g.Item(b), g.Count(b), g.State(b), defs, false, out int rest);
                if (rest > 0) { return; }
            }
            h = probe;
            // The grid is cleared at the same side before laying.
            g = CraftGrid.Of(g.Side);

            var layout = Layout(rec, g.Side, defs);
            // An empty layout, for a pattern too large for this side or a recipe with no needs,
            // leaves the grid empty after the pour.
            if (layout.Count == 0) { return; }

            // What the inventory holds of each kind.
            var left = new Dictionary<byte, int>();
            // Totals per kind, counted over the slots that Inventory.Holds accepts.
            for (int s = 0; s < h.Size; s++)
            {
                if ((h.Item(s) != 0 && Inventory.Holds(h, s, defs))) { left[h.Item(s)] = left.TryGetValue(h.Item(s), out int c) ? c + h.Count(s) : h.Count(s); }
            }
            // How many rounds the inventory can pay for.
            int rounds = 1;
            if (all)
            {
                // Stock is summed once for each cell that names a kind, so this first estimate can
                // run high, and Fits then lowers it. For example, two cells of count 1 both naming
                // a kind with 10 in stock give perRound 2 and stacks 20, so the estimate is 10
                // rounds. Fits rejects 10 to 6 and accepts 5.
                int perRound = 0, stacks = 0;
                foreach (var cell in layout)
                {
                    perRound += cell.Count;
                    foreach (byte item in cell.Items) { stacks += left.TryGetValue(item, out int c) ? c : 0; }
                }
                // Never below one round, so a short stock still lays what it can.
                rounds = Math.Max(1, Math.Min(MostRounds, perRound > 0 ? stacks / perRound : 1));
                while (rounds > 1 && !Fits(left, layout, rounds, defs)) { rounds--; }
            }

            // Each layout box takes its ingredient, the kind most still owed,
            // from the last hotbar boxes holding it.
            var owed = new Dictionary<byte, int>(left);
            foreach (var cell in layout)
            {
                // The kind with the most still owed is chosen from the cell's list. Zero means
                // none of its kinds is in stock, and that box stays empty.
                byte item = Kind(owed, cell.Items);
                if (item == 0) { continue; }
                bool stacks = Stacks(defs, item);
                // A non-stacking item takes one, never a stack's worth.
                int need = stacks ? cell.Count * rounds : 1;
                // Capped at what is owed, so a short stock leaves the box with fewer than asked.
                need = Math.Min(need, owed[item]);
                owed[item] -= need;
                // A non-stacking item keeps its state with it into the grid.
                for (int s = h.Size - 1; s >= 0 && need > 0; s--)
                {
                    // Slots are scanned from the last one back, and each slot must pass
                    // Inventory.Holds.
                    if (h.Item(s) != item || !Inventory.Holds(h, s, defs)) { continue; }
                    int take = stacks ? Math.Min(need, h.Count(s)) : 1;
                    ItemState st = stacks ? null : h.State(s);
                    // The taken amount adds to what the box already holds, and a state is carried
                    // only for a non-stacking kind.
                    g = g.With(cell.Box, item, g.Count(cell.Box) + take, st);
                    h = stacks && h.Count(s) - take > 0 ? h.With(s, item, h.Count(s) - take) : h.With(s, 0, 0);
                    need -= take;
                }
            }
        }

        /// <summary>
        /// Picks the listed kind with the highest positive count. Because the comparison is strict,
        /// ties go to the earlier kind. Returns 0 when no listed kind has any left.
        /// </summary>
        private static byte Kind(Dictionary<byte, int> left, byte[] items)
        {
            byte best = 0;
            int seen = 0;
            foreach (byte item in items)
            {
                if (left.TryGetValue(item, out int count) && count > seen) { best = item; seen = count; }
            }
            return best;
        }

        /// <summary>
        /// Simulates a lay of this many rounds on a copy of the stock. A non-stacking ingredient
        /// asks for int.MaxValue past one round, so a layout using one only ever fits a single
        /// round.
        /// </summary>
        private static bool Fits(Dictionary<byte, int> have, List<(int Box, byte[] Items, int Count, int Cell)> plan, int rounds, Definitions defs)
        {
            var left = new Dictionary<byte, int>(have);
            foreach (var cell in plan)
            {
                byte[] items = cell.Items;
                int per = cell.Count;
                byte item = Kind(left, items);
                if (item == 0) { return false; }
                int need = Stacks(defs, item) ? per * rounds : (rounds > 1 ? int.MaxValue : 1);
                if (left[item] < need) { return false; }
                left[item] -= need;
            }
            return true;
        }

        /// <summary>
        /// Each entry holds the box, the kinds it accepts, the count per round and the cell number.
        /// A patterned recipe is trimmed and laid from the top-left corner with count 1, and its
        /// cell number is its key's index among the sorted keys. In a 3-wide grid, trimmed cell
        /// (1,1) is box 4. A shapeless recipe puts need i in box i with its count, and drops needs
        /// past side * side.
        /// </summary>
        public static List<(int Box, byte[] Items, int Count, int Cell)> Layout(RecipeDef r, int side, Definitions defs)
        {
            var layout = new List<(int Box, byte[] Items, int Count, int Cell)>();
            if (r.Patterned)
            {
                var (lines, width, height) = Trimmed(r.Pattern);
                // A pattern larger than the grid yields an empty layout.
                if (width > side || height > side) { return layout; }
                // Keys in ascending order; a cell carries its key's index.
                var ordered = new List<char>(r.Keys.Keys); ordered.Sort();
                for (int y = 0; y < height; y++) for (int x = 0; x < width; x++)
                {
                    // Short pattern lines read as spaces past their end.
                    char ch = x < lines[y].Length ? lines[y][x] : ' ';
                    // Characters with no key entry are skipped like blanks.
                    if (ch == ' ' || !r.Keys.TryGetValue(ch, out var items)) { continue; }
                    layout.Add((y * side + x, items, 1, ordered.IndexOf(ch)));
                }
                return layout;
            }
            for (int i = 0; i < r.Needs.Length && i < side * side; i++)
            {
                layout.Add((i, new[] { r.Needs[i].Item }, r.Needs[i].Count, i));
            }
            return layout;
        }

        // A pattern's ingredient amounts, keyed by item and summed over every box
        // it fills — what a recipe costs.
        public static RecipePart[] NeedsOf(string[] pattern, Dictionary<char, byte[]> keys)
        {
            // Counts each key character over the whole pattern, charged to the first kind in that
            // key's list. Keys whose first kinds match are merged. For example, {"##","##"} with
            // '#' naming kind 5 gives one part: kind 5, count 4. Keys with null or empty lists are
            // skipped.
            var parts = new List<RecipePart>();
            foreach (var kv in keys)
            {
                if (kv.Value == null || kv.Value.Length == 0) { continue; }
                int count = 0;
                foreach (string line in pattern) foreach (char ch in line) if (ch == kv.Key) { count++; }
                if (count == 0) { continue; }
                int at = parts.FindIndex(p => p.Item == kv.Value[0]);
                if (at >= 0) { parts[at] = new RecipePart { Item = kv.Value[0], Count = parts[at].Count + count }; }
                else { parts.Add(new RecipePart { Item = kv.Value[0], Count = count }); }
            }
            return parts.ToArray();
        }

        // The bounding box of a pattern's filled keys, so a recipe fits in any
        // grid that can hold it.
        public static (string[] Lines, int Width, int Height) Trimmed(string[] pattern)
        {
            // For example, {" # ", " # "} gives x0 = x1 = 1, y0 = 0 and y1 = 1, so the result is
            // {"#","#"} with width 1 and height 2.
            int x0 = int.MaxValue, x1 = -1, y0 = int.MaxValue, y1 = -1;

            for (int y = 0; y < pattern.Length; y++) for (int x = 0; x < pattern[y].Length; x++)
            {
                if (pattern[y][x] == ' ') { continue; }
                x0 = Math.Min(x0, x); x1 = Math.Max(x1, x); y0 = Math.Min(y0, y); y1 = Math.Max(y1, y);
            }
            // A pattern of only blanks, or one with no lines, gives no lines and a size of 0 by 0.
            if (y1 < 0) { return (Array.Empty<string>(), 0, 0); }
            var lines = new string[y1 - y0 + 1];
            for (int y = y0; y <= y1; y++)
            {
                // Padding lets lines shorter than x1 be cut without running past their end.
                string line = pattern[y].PadRight(x1 + 1);
                lines[y - y0] = line.Substring(x0, x1 - x0 + 1);
            }
            return (lines, x1 - x0 + 1, y1 - y0 + 1);
        }

        // The recipe the grid holds right now, and how many rounds it holds,
        // or -1 when nothing matches. Recipes for another station are skipped.
        public static int Match(CraftGrid g, Definitions defs, int station, out int rounds)
        {
            // Rounds stays 0 whenever the result is -1.
            rounds = 0;
            if (g == null || g.Empty) { return -1; }
            foreach (var r in defs.Recipes)
            {
                if (r.Alone) { continue; }
                // A station of 0 on a recipe means it matches at any station.
                if (r.At != 0 && r.At != station) { continue; }
                int n = r.Patterned ? Patterned(g, r) : Shapeless(g, r);
                // The first recipe in definition order that matches wins.
                if (n > 0) { rounds = n; return r.Id; }
            }
            return -1;
        }

        // Pattern match: the occupied boxes must be the pattern's bounding box,
        // each taking an item the key names, mirrored too when allowed. Rounds is
        // the smallest stack, capped at MostRounds.
        private static int Patterned(CraftGrid g, RecipeDef r)
        {
            // This is the bounding box of the occupied boxes, so the pattern may sit anywhere in
            // the grid.
            int x0 = int.MaxValue, x1 = -1, y0 = int.MaxValue, y1 = -1;
            for (int i = 0; i < g.Size; i++)
            {
                if (g.Item(i) == 0) { continue; }
                int y = i / g.Side, x = i % g.Side;
                x0 = Math.Min(x0, x); x1 = Math.Max(x1, x); y0 = Math.Min(y0, y); y1 = Math.Max(y1, y);
            }
            var (lines, width, height) = Trimmed(r.Pattern);
            // The occupied area must have exactly the trimmed pattern's size.
            if (x1 - x0 + 1 != width || y1 - y0 + 1 != height) { return 0; }
            // The second pass, used only when mirroring is allowed, reads pattern columns from
            // right to left.
            for (int pass = 0; pass < (r.Mirror ? 2 : 1); pass++)
            {
                int rounds = int.MaxValue;
                bool ok = true;
                for (int y = 0; y < height && ok; y++) for (int x = 0; x < width && ok; x++)
                {
                    int px = pass == 0 ? x : width - 1 - x;
                    char ch = px < lines[y].Length ? lines[y][px] : ' ';
                    int box = (y0 + y) * g.Side + x0 + x;
                    // A blank pattern cell requires an empty box, and a filled one requires a kind
                    // its key lists.
                    if (ch == ' ' ? g.Item(box) != 0 :
                        g.Item(box) == 0 || !r.Keys.TryGetValue(ch, out var items) || Array.IndexOf(items, g.Item(box)) < 0) { ok = false; break; }
                    // Rounds is the smallest stack under a filled cell. For example, counts 3, 5
                    // and 2 give 2, and stacks of 100 are capped at 64.
                    if (ch != ' ') { rounds = Math.Min(rounds, g.Count(box)); }
                }
                if (ok) { return Math.Max(1, Math.Min(rounds, MostRounds)); }
            }
            return 0;
        }

        // Shapeless match: the grid must hold exactly these kinds and nothing else.
        private static int Shapeless(CraftGrid g, RecipeDef r)
        {
            // A recipe with no needs never matches shapelessly.
            if (r.Needs.Length == 0) { return 0; }
            var seen = new Dictionary<byte, int>();
            for (int i = 0; i < g.Size; i++)
            {
                if (g.Item(i) == 0) { continue; }
                seen[g.Item(i)] = seen.TryGetValue(g.Item(i), out int c) ? c + g.Count(i) : g.Count(i);
            }
            // The number of distinct kinds in the grid must equal the number of needs, so any
            // extra kind fails.
            if (seen.Count != r.Needs.Length) { return 0; }
            int rounds = MostRounds;
            foreach (var part in r.Needs)
            {
                // For example, needs of 2 of kind A and 1 of kind B, against a grid holding 5 A
                // and 3 B, give rounds = min(64, 2, 3) = 2.
                if (!seen.TryGetValue(part.Item, out int c) || c < part.Count) { return 0; }
                rounds = Math.Min(rounds, c / Math.Max(1, part.Count));
            }
            return rounds;
        }

        // Consumes what the rounds needed: a patterned recipe takes that many
        // from every occupied box, a shapeless one takes each need from the
        // boxes holding it, last first.
        public static CraftGrid Take(CraftGrid g, RecipeDef r, int rounds)
        {
            // After a pattern match, every occupied box belongs to the pattern, so each one loses
            // rounds items. A box that reaches zero empties.
            if (r.Patterned)
            {
                for (int i = 0; i < g.Size; i++) { if (g.Item(i) != 0) { g = g.With(i, g.Item(i), g.Count(i) - rounds, g.State(i)); } }
                return g;
            }
            foreach (var part in r.Needs)
            {
                // For example, 2 per round over 2 rounds takes 4, starting from the last box. With
                // boxes 1 and 4 holding 3 each, box 4 empties and box 1 drops to 2.
                int left = part.Count * rounds;
                for (int i = g.Size - 1; i >= 0 && left > 0; i--)
                {
                    if (g.Item(i) != part.Item) { continue; }
                    int take = Math.Min(left, g.Count(i));
                    g = g.With(i, part.Item, g.Count(i) - take, g.State(i));
                    left -= take;
                }
            }
            return g;
        }

        // Returns the craft grid's stacks to the inventory; what does not fit is
        // listed in 'left'.
        public static Hotbar Back(Hotbar h, CraftGrid g, Definitions defs, List<(byte, int, ItemState)> left)
        {
            // Only the hotbar is returned, and the grid passed in is not changed.
            if (h == null || g == null) { return h; }
            for (int i = 0; i < g.Size; i++)
            {
                if (g.Item(i) == 0) { continue; }
                h = Inventory.Add(h, g.Item(i), g.Count(i), g.State(i), defs, false, out int x);
                // A null list means the overflow is simply not recorded.
                if (x > 0) { left?.Add((g.Item(i), x, g.State(i))); }
            }
            return h;
        }
    }

    /// <summary>
    /// The per-state lookups below read the state's own value only when the index is inside States
    /// and that value is set. Otherwise they use the block's field.
    /// </summary>
    public sealed class BlockDef
    {
        public ushort Id;
        public readonly List<BlockStateDef> States = new List<BlockStateDef>();
        // The block's own shape, or 0 for none.
        public int OwnShape;
        public const int PlantBreakMs = 100;
        public MovingLight Beam;
        public float BeamTilt;
        public float BeamTurn;
        /// <summary>
        /// True only for a plain block: a nonzero id, not a plant or liquid, no own shape and no
        /// states.
        /// </summary>
        public bool Cuttable
        {
            get
            {
                return Id != 0 && Shape != BlockShape.Plant && Shape != BlockShape.Liquid
                    && OwnShape == 0 && States.Count == 0;
            }
        }
        public bool Usable;
        public BlockReaction Used;
        public BlockReaction Stepped;
        public const int ShapesContentLevel = 10;
        public BlockShape Shape;
        public int Varies;
        public const int MostVaries = 10;
        public bool BlastProof;
        public int FuseMs;
        public Blast Explode;
        public int Light;
        public const int MostLight = 15;
        public const int StatesContentLevel = 16;
        public bool Glow;
        public int Slide;
        public int Bounce;
        public int Launch;
        public double Hurts;
        public bool Kills;
        public const int MostSlide = 100;
        public const int MostBounce = 100;
        public const int MostLaunch = 400;
        public readonly List<BlockHear> Hears = new List<BlockHear>();
        /// <summary>
        /// A block without states counts as having one.
        /// </summary>
        public int StateCount
        {
            get
            {
                return System.Math.Max(1, States.Count);
            }
        }
        /// <summary>
        /// True when any slide, bounce or launch is set, or when the speed or jump value differs
        /// from 100.
        /// </summary>
        public bool Moves
        {
            get
            {
                return Slide != 0 || Bounce != 0 || Launch != 0 || SpeedOn != 100 || JumpOn != 100;
            }
        }
        /// <summary>
        /// A state shape of 0 falls back to OwnShape.
        /// </summary>
        public int ShapeOf(int state)
        {
            return state >= 0 && state < States.Count && States[state].Shape != 0
                ? States[state].Shape : OwnShape;
        }
        /// <summary>
        /// Returns -1 when no state has that name. With duplicate names, the first one is used.
        /// </summary>
        public int StateIndex(string name)
        {
            return States.FindIndex(s => s.Name == name);
        }
        public int LightOf(int state)
        {
            // A state light of 0 is real and overrides the block. Only a negative value falls
            // back.
            return state >= 0 && state < States.Count && States[state].Light >= 0
                ? States[state].Light : Light;
        }
        public int LightColourOf(int state)
        {
            return state >= 0 && state < States.Count && States[state].LightColour >= 0
                ? States[state].LightColour : LightColour;
        }
        /// <summary>
        /// With a beam, a block that gives no light in any form shows its beam always. Otherwise
        /// the beam shows only in lit states. For example, block light 0 with state lights 0 and 12
        /// shows the beam only in the second state.
        /// </summary>
        public bool BeamIn(int state)
        {
            if (Beam == null) { return false; }
            bool switched = Light > 0;
            foreach (BlockStateDef s in States) { switched |= s.Light > 0; }
            return !switched || LightOf(state) > 0;
        }
        public bool SolidIn(int state)
        {
            // A state value of 1 means solid and 0 means not solid. A negative value, or an index
            // outside States, uses the block's Solid.
            return state >= 0 && state < States.Count && States[state].Solid >= 0
                ? States[state].Solid == 1 : Solid;
        }
        public const int ActingContentLevel = 11;
        /// <summary>
        /// True when the block hears anything, or when any of its states sends on a conduit.
        /// </summary>
        public bool Signals
        {
            get
            {
                if (Hears.Count > 0) { return true; }
                foreach (BlockStateDef s in States) { if (s.Sends.Count > 0) { return true; } }
                return false;
            }
        }
        public const int CutsContentLevel = 13;
        public const int DefaultSwim = 55;
        public int Swim = DefaultSwim;
        public const int LeastSwim = 10;
        public const int MostSwim = 100;
        public int See = DefaultSee;
        public const int DefaultSee = 48;
        public const int MostSee = 255;
        public const int LiquidContentLevel = 21;
        public string Name = "";
        public string Look = "";
        public string Top = "";
        public string Side = "";
        public string Bottom = "";
        public string Sound = "";
        public bool Hard;
        public byte Material;
        public byte Tier;
        public byte Grid;
        public int Tint = 0xFFFFFF;
        public bool Solid = true;
        public bool Aimed = true;
        public int BreakMs = 500;
        public DigWay Dig;
        public int Span = 4;
        public string Effect = "";
        public bool Placeable
        {
            get
            {
                // Needs a nonzero id, must be solid or aimed at, and must not be a liquid.
                return Id != 0 && (Solid || Aimed) && Shape != BlockShape.Liquid;
            }
        }
        public bool Opaque
        {
            get
            {
                return Solid && Shape == BlockShape.Cube;
            }
        }
        public const int LeastSpeedOn = 20;
        public const int MostSpeedOn = 300;
        public int SpeedOn = 100;
        public const int MostJumpOn = 400;
        public int JumpOn = 100;
        public const double MostHurts = 100.0;
        /// <summary>
        /// This is the ceiling of BreakMs * tickRate / 1000. For example, 500 ms at 20 ticks gives
        /// 10, and 250 ms at 30 ticks gives 8 rather than 7.5.
        /// </summary>
        public int BreakTicks(int tickRate)
        {
            return (BreakMs * tickRate + 999) / 1000;
        }
        public int BreakTicks(int tickRate, int speed)
        {
            // Speed is a multiplier in units of 1/65536, so 65536 means no change. A value of zero
            // or below also falls back to the plain rate.
            if (speed <= 0 || speed == 65536)
            {
                return BreakTicks(tickRate);
            }
            // This rounds up in long arithmetic, and the result is then kept between 1 and
            // int.MaxValue. For example, 500 ms at 20 ticks with speed 131072 gives 786431999 /
            // 131072000 = 5, half of the plain 10.
            long pieces = ((long)BreakMs * tickRate * 65536L + 1000L * speed - 1) / (1000L * speed);
            return (int)Math.Max(1L, Math.Min((long)int.MaxValue, pieces));
        }
        public readonly List<DropDef> Drops = new List<DropDef>();
        public int LightColour = -1;
        public int DigEffect = -1;
        public string DigSound = "";
        public bool HoldsThings
        {
            get
            {
                return Holds.Count > 0;
            }
        }
        public readonly List<HoldPart> Holds = new List<HoldPart>();
        public bool KeepsContents;
        public bool StationFuel = true;
        public List<MemoryName> Remembers;
    }

    public sealed class BlockStateDef
    {
        public int Shape;
        public const string NoEffect = "-";
        /// <summary>
        /// True when any of the four look names is set on this state.
        /// </summary>
        public bool OwnLook { get { return Look.Length > 0 || Top.Length > 0 || Side.Length > 0 || Bottom.Length > 0; } }
        public string Name = "";
        // Negative: the block's own. Zero is real.
        public int Light = -1;
        // -1 the block's own, 0 not solid, 1 solid.
        public int Solid = -1;
        // The conduit this state sends on, and at what power.
        public readonly List<(string Conduit, int Power)> Sends = new List<(string, int)>();
        // Negative: the block's own.
        public int LightColour = -1;
        public string Look = "";
        public string Top = "";
        public string Side = "";
        public string Bottom = "";
        public string Effect = "";
    }
}
