using System;
using System.Collections.Generic;

namespace Vellevan.Core;

/// <summary>
/// Where a player keeps worn things: the armour places and the boxes of the slots
/// a world's body is dressed by. Boxes are numbered slot by slot, in slot order,
/// each slot holding <see cref="SlotDef.Count"/> of them from <see cref="SlotDef.First"/>.
/// </summary>
public static class Equipment
{
    /// <summary>Content level this module's consumers were written against.</summary>
    public const int ContentLevel = 66;

    /// <summary>The most boxes a dress has.</summary>
    public const int MostBoxes = 32;

    /// <summary>The names of the armour places, in order.</summary>
    public static readonly string[] Places = { "head", "chest", "legs", "feet", "hands", "back" };

    /// <summary>
    /// These match the positions in Places, so Places[Head] is "head" and so on; reorder both
    /// together.
    /// </summary>
    public const int Head = 0;
    public const int Chest = 1;
    public const int Legs = 2;
    public const int Feet = 3;
    public const int Hands = 4;
    public const int Back = 5;

    /// <summary>The arrangement used when a world defines no slots: one armour
    /// box each for the head, chest, legs and feet.</summary>
    public static readonly SlotDef[] Defaults =
    {
        new() { Name = Places[0], Kinds = new[] { ItemKind.Armour }, Body = Head,  First = Head },
        new() { Name = Places[1], Kinds = new[] { ItemKind.Armour }, Body = Chest, First = Chest },
        new() { Name = Places[2], Kinds = new[] { ItemKind.Armour }, Body = Legs,  First = Legs },
        new() { Name = Places[3], Kinds = new[] { ItemKind.Armour }, Body = Feet,  First = Feet },
    };

    /// <summary>The slots a world's body is dressed by: what its definitions say,
    /// else <see cref="Defaults">the default arrangement</see>.</summary>
    public static IReadOnlyList<SlotDef> SlotsOf(Definitions? d) =>
        d is { Slots.Count: > 0 } ? d.Slots : Defaults;

    /// <summary>Numbers slots in order: the first slot starts at box 0 and each
    /// next slot's boxes follow on from where the last one stopped.</summary>
    public static void Number(List<SlotDef> slots)
    {
        // Slots are numbered by list order, so inserting or reordering slots shifts every later
        // slot's boxes, and with them any boxes saved by number.
        var first = 0;
        foreach (var slot in slots)
        {
            slot.First = first;
            first += slot.Count;
        }
    }

    /// <summary>The boxes a dress has: all its slots' boxes, capped at
    /// <see cref="MostBoxes"/>.</summary>
    public static int Boxes(Definitions? d)
    {
        var most = 0;
        // A zero-count slot adds nothing here but still takes part in name lookups.
        foreach (var slot in SlotsOf(d)) most += slot.Count;
        return Math.Min(MostBoxes, most);
    }

    /// <summary>The slot a box belongs to, and which one of its boxes (0-based),
    /// or null if no slot owns it.</summary>
    public static SlotDef? SlotOf(Definitions? d, int box, out int n)
    {
        n = 0;
        foreach (var slot in SlotsOf(d))
        {
            // Slots are checked in order, so if two slots overlap, the earlier one owns the box. A
            // box past every slot, or a negative one, gets null with n left at 0.
            if (box >= slot.First && box < slot.First + slot.Count) { n = box - slot.First; return slot; }
        }
        return null;
    }

    /// <summary>The slot a dress has with this name, or null.</summary>
    public static SlotDef? Named(Definitions? d, string name)
    {
        foreach (var slot in SlotsOf(d)) if (slot.Name == name) return slot;
        return null;
    }

    /// <summary>The index of a slot by name, or -1.</summary>
    public static int IndexOf(Definitions? d, string name)
    {
        var slots = SlotsOf(d);
        for (var i = 0; i < slots.Count; i++) if (slots[i].Name == name) return i;
        return -1;
    }

    /// <summary>The box a world keeps its one worn armour item in: the chest slot
    /// when it takes armour, else the first slot that does; -1 if none does.
    /// Worked out once and kept on the definitions.</summary>
    public static int ArmourBox(Definitions? d)
    {
        // The answer is cached on the definitions, so changing their slots afterwards also needs
        // ArmourBoxKnown cleared. With no definitions nothing is cached and the box is worked out
        // from the defaults on every call.
        if (d is { ArmourBoxKnown: true }) return d.ArmourBoxAt;
        var place = -1;
        foreach (var slot in SlotsOf(d))
        {
            // A chest slot wins even when it is listed after other armour slots. Only its first
            // box is used, whatever its Count.
            if (slot.Name == "chest" && Array.IndexOf(slot.Kinds, ItemKind.Armour) >= 0)
            { place = slot.First; break; }
        }
        if (place < 0) foreach (var slot in SlotsOf(d))
        {
            if (Array.IndexOf(slot.Kinds, ItemKind.Armour) >= 0) { place = slot.First; break; }
        }
        // A result of -1 is cached too, so a world whose slots take no armour never rescans them.
        if (d != null) { d.ArmourBoxAt = place; d.ArmourBoxKnown = true; }
        return place;
    }

    /// <summary>Whether an item can be put on a slot: an item that names a slot
    /// to wear on fits only that one; else the slot takes its kind or names it.</summary>
    public static bool Fits(Definitions? d, ItemDef? item, SlotDef? slot)
    {
        if (item == null || slot == null) return false;
        // A Wear index past the slot list fits nothing, rather than falling back to Kinds or
        // Items.
        if (item.Wear >= 0)
            return item.Wear < SlotsOf(d).Count && ReferenceEquals(SlotsOf(d)[item.Wear], slot);
        return Array.IndexOf(slot.Kinds, item.Kind) >= 0 || Array.IndexOf(slot.Items, item.Id) >= 0;
    }

    /// <summary>Whether an item fits any slot of this world.</summary>
    public static bool Wearable(Definitions? d, ItemDef? item)
    {
        foreach (var slot in SlotsOf(d)) if (Fits(d, item, slot)) return true;
        return false;
    }

    /// <summary>The item in a box: the worn armour for the armour box, else the
    /// equipped item; 0 for an empty box or a negative one.</summary>
    public static byte ItemIn(in PlayerState s, Definitions? d, int box)
    {
        if (box < 0) return 0;
        // The armour box is read from Worn and never from the equipment map, even when the map has
        // something at that index.
        if (box == ArmourBox(d)) return s.Worn;
        return s.Equipped?.Item(box) ?? 0;
    }

    /// <summary>The instance state in a box, or null (the armour box, a negative
    /// box, or nothing equipped).</summary>
    public static ItemState? StateIn(in PlayerState s, Definitions? d, int box)
    {
        if (box < 0 || box == ArmourBox(d)) return null;
        return s.Equipped?.State(box);
    }

    /// <summary>Puts an item (0 to empty a box), with its instance state, into a
    /// box this world has: the armour box sets the worn armour, any other the
    /// equipment map, which is dropped once it is empty.</summary>
    public static void Put(ref PlayerState s, Definitions? d, int box, byte item,
        ItemState? state = null)
    {
        // Boxes past the cap (MostBoxes) or past every slot are ignored without error.
        if (box < 0 || box >= Boxes(d)) return;
        if (box == ArmourBox(d)) { s.Worn = item; return; }
        // The map is made only when needed and is sized to the current box count.
        var e = s.Equipped ?? Equipped.Of(Boxes(d));
        e = e.With(box, item, state);
        // Clearing the last item drops the map, so "nothing equipped" is always null rather than
        // an empty map.
        s.Equipped = e.Empty ? null : e;
    }

    /// <summary>The box an item goes on, or -1. With <paramref name="slotName"/>,
    /// only that slot, which must fit the item; else the slot the item says it
    /// wears on. For such a slot, <paramref name="n"/> &gt; 0 picks its n-th box
    /// (1-based, -1 past its end), else its first empty box, else its first box.
    /// Otherwise armour goes to the armour box when that fits it, and anything
    /// else to the first empty box of a fitting slot, or the first fitting box
    /// when all are full.</summary>
    public static int BoxFor(in PlayerState s, Definitions? d, ItemDef? item,
        string? slotName = null, int n = 0)
    {
        if (item == null) return -1;
        var slots = SlotsOf(d);
        // An explicit slot name overrides the item's own Wear slot.
        var only = slotName != null ? Named(d, slotName)
            : item.Wear >= 0 && item.Wear < slots.Count ? slots[item.Wear] : null;
        // A named slot that is missing or does not fit gives -1. A Wear slot is not checked again,
        // since Fits already takes it for the item.
        if (slotName != null && (only == null || !Fits(d, item, only))) return -1;
        if (only != null)
        {
            // n counts from 1. For example, with First = 4, Count = 2 and n = 2, the result is box
            // 5, and n = 3 gives -1.
            if (n > 0) return n > only.Count ? -1 : only.First + n - 1;
            for (var box = only.First; box < only.First + only.Count; box++)
                if (ItemIn(s, d, box) == 0) return box;
            return only.First;
        }
        // Armour goes to the armour box even when that box is already worn, which means it
        // replaces what is there.
        if (item.Kind == ItemKind.Armour && ArmourBox(d) >= 0
            && Fits(d, item, SlotOf(d, ArmourBox(d), out _))) return ArmourBox(d);
        var full = -1;
        foreach (var slot in slots) if (Fits(d, item, slot))
        {
            for (var box = slot.First; box < slot.First + slot.Count; box++)
            {
                if (ItemIn(s, d, box) == 0) return box;
                // The first fitting box is remembered so that, when everything is full, the item
                // replaces what is in that box.
                if (full < 0) full = box;
            }
        }
        return full;
    }

    /// <summary>Every kept item, by box: (box, item id, instance state).</summary>
    public static IEnumerable<(int box, byte item, ItemState? state)> All(
        PlayerState s, Definitions? d)
    {
        var boxes = Boxes(d);
        for (var box = 0; box < boxes; box++)
        {
            var id = Equipment.ItemIn(s, d, box);
            if (id != 0) yield return (box, id, StateIn(s, d, box));
        }
    }

    /// <summary>How much a dress keeps a blow from landing: its items' <see cref="ItemDef.Protection"/>
    /// added up, at most 0.8 so some harm always gets through; 0 is no armour at all.</summary>
    public static double Protection(in PlayerState s, Definitions? d)
    {
        var total = 0d;
        foreach (var (_, id, _) in All(s, d))
        {
            // Item ids the definitions do not know add no protection.
            if (d!.Item(id) is { } item) total += item.Protection;
        }
        // For example, three items of 0.3 each add up to 0.9 and are capped to 0.8.
        return Math.Min(0.8, total);
    }
}
