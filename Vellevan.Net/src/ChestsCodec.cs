/*
 * Packs chest-related data into a bit stream and reads it back: the storage parts and per-state
 * looks of blocks, plus one flag per recipe, in the definitions tables; chest clicks in player
 * input; and the open chest in a player's own view. The tables section sends no block, state or
 * recipe counts, so it relies on the receiver already holding the same lists in the same order,
 * and both sides skip block 0. The reader checks picture and effect names with Pictures and calls
 * Refuse on bad storage parts. The open chest carries its slots, then its slot states through
 * ToolsCodec, then an optional furnace section.
 */
using System;
using Vellevan.Core;

namespace Vellevan.Net;

/// <summary>Carries block storage parts, per-state looks, recipe flags and
/// the contents of an open chest.</summary>
public static class ChestsCodec
{
    // MARK: Tables

    public static void WriteTables(BitWriter w, Definitions d)
    {
        // One flag skips the whole section when no block has storage parts and no state has its
        // own look or effect.
        bool any = false;
        foreach (BlockDef b in d.Blocks)
        {
            any |= b.Holds.Count > 0;
            foreach (BlockStateDef s in b.States) any |= s.OwnLook || s.Effect.Length > 0;
        }
        w.Bool(any);
        if (!any) return;
        for (int i = 1; i < d.Blocks.Count; i++)
        {
            BlockDef b = d.Blocks[i];
            // Each part's size is clamped to 1..MostSlots; the reader refuses the stream once the
            // running total of sizes passes MostSlots.
            w.Write((uint)Math.Min(Chests.MostSlots, b.Holds.Count), 6);
            for (int k = 0; k < b.Holds.Count && k < Chests.MostSlots; k++)
            {
                w.String(b.Holds[k].Name);
                w.Write((uint)Math.Max(1, Math.Min(Chests.MostSlots, b.Holds[k].Size)), 6);
            }
            foreach (BlockStateDef s in b.States)
            {
                // Each state in the block's list gets a flag bit, and the reader walks the same
                // list.
                bool own = s.OwnLook || s.Effect.Length > 0;
                w.Bool(own);
                if (!own) continue;
                w.String(s.Look); w.String(s.Top); w.String(s.Side);
                w.String(s.Bottom); w.String(s.Effect);
            }
        }
        // One bit is sent for each recipe, with no count in front.
        foreach (RecipeDef r in d.Recipes) w.Bool(r.Alone);
    }

    public static void ReadTables(BitReader r, Definitions d)
    {
        if (!r.Bool()) return;
        for (int i = 1; i < d.Blocks.Count && !r.Overrun; i++)
        {
            BlockDef b = d.Blocks[i];
            int holds = (int)r.Read(6);
            int sizes = 0;
            for (int k = 0; k < holds && !r.Overrun; k++)
            {
                var h = new HoldPart { Name = r.String() ?? "", Size = (int)r.Read(6) };
                sizes += h.Size;
                // A size of 0, a total above MostSlots, or a non-empty name that fails
                // Pictures.IsName makes the reader refuse and abandon the rest of the tables.
                if (h.Size < 1 || sizes > Chests.MostSlots
                    || (h.Name.Length > 0 && !Pictures.IsName(h.Name))) { r.Refuse(); return; }
                // Parts are added to whatever b.Holds already holds.
                b.Holds.Add(h);
            }
            foreach (BlockStateDef s in b.States)
            {
                if (!r.Bool()) continue;
                s.Look = Picture(r); s.Top = Picture(r); s.Side = Picture(r);
                s.Bottom = Picture(r);
                string e = r.String() ?? "";
                // The effect keeps "-" or any name Pictures knows; anything else becomes empty.
                s.Effect = e == "-" || Pictures.IsAnyName(e) ? e : "";
            }
        }
        for (int i = 0; i < d.Recipes.Count && !r.Overrun; i++) d.Recipes[i].Alone = r.Bool();
    }

    // The picture travels as its name; a name the receiver does not know
    // becomes no picture rather than the wrong one.
    private static string Picture(BitReader r)
    {
        string n = r.String() ?? "";
        return Pictures.IsAnyName(n) ? n : "";
    }

    // MARK: Chests

    private static bool Sent(InvMove m)
    {
        // Only these five moves cross the wire; any other move sends nothing.
        return m == InvMove.Click || m == InvMove.Shift
            || m == InvMove.Half || m == InvMove.One || m == InvMove.Gather;
    }

    public static void WriteInput(BitWriter w, in PlayerInput input)
    {
        bool send = Sent(input.Chest.Move);
        // An input with no chest action costs a single bit.
        w.Bool(send || input.ChestClose);
        if (!send && !input.ChestClose) return;
        w.Bool(send);
        if (send)
        {
            w.Write((uint)input.Chest.Move, 4);
            w.Write(input.Chest.Slot, 7);
        }
        w.Bool(input.ChestClose);
    }

    public static void ReadInput(BitReader r, ref PlayerInput input)
    {
        if (!r.Bool()) return;
        if (r.Bool())
        {
            // The move is capped at 12 and then filtered through Sent, so an unknown move is
            // dropped while its slot bits are still read.
            var m = (InvMove)Math.Min(12u, r.Read(4));
            byte slot = (byte)r.Read(7);
            if (Sent(m)) input.Chest = new ChestMove(m, slot);
        }
        input.ChestClose = r.Bool();
    }

    /// <summary>An open chest crosses as its block, serial, cell and slots;
    /// an empty slot crosses as its item byte alone.</summary>
    public static void WriteOwn(BitWriter w, OwnView o)
    {
        // A nonzero serial is sent even when no chest block is set, and in that case nothing
        // follows the serial.
        bool chest = o.Chest >= 0 || o.ChestSerial != 0;
        w.Bool(chest);
        if (!chest) return;
        // Chest is shifted up by one so that -1 crosses as 0; the reader caps the result at 65536,
        // giving at most 65535.
        w.VarUInt((uint)(Math.Max(-1, o.Chest) + 1));
        w.VarUInt((uint)Math.Max(0, o.ChestSerial));
        if (o.Chest < 0) return;
        Codec.WriteCell(w, o.ChestCell);
        int slots = Math.Min(Chests.MostSlots, o.ChestItems.Length);
        w.Write((uint)slots, 6);
        for (int i = 0; i < slots; i++)
        {
            // An empty slot (item 0) sends no count.
            w.Write(o.ChestItems[i], 8);
            if (o.ChestItems[i] != 0)
                w.VarUInt((uint)Math.Max(0, Math.Min(999, o.ChestCounts[i])));
        }
        // Slot states come after the items because ToolsCodec reads them back against the item
        // array.
        ToolsCodec.WriteSlotStates(w, o.ChestItems, o.ChestStates, slots);
        // A blend in progress crosses with its ticks and fuel, so the
        // furnace's window opens with the time it has.
        w.Bool(o.ChestMaking >= 0 || o.ChestBurnLeft > 0);
        if (o.ChestMaking < 0 && o.ChestBurnLeft <= 0) return;
        // ChestMaking is clamped to -1..249 and crosses as 0..250 in one byte.
        w.Write((uint)(Math.Max(-1, Math.Min(249, o.ChestMaking)) + 1), 8);
        w.VarUInt((uint)Math.Max(0, o.ChestMadeTicks));
        w.VarUInt((uint)Math.Max(0, o.ChestBurnLeft));
        w.VarUInt((uint)Math.Max(0, o.ChestBurnTotal));
        w.Bool(o.ChestWorking);
        w.UInt(o.ChestSince);
    }

    public static void ReadOwn(BitReader r, OwnView o)
    {
        if (!r.Bool()) return;
        o.Chest = (int)Math.Min(65536u, r.VarUInt()) - 1;
        o.ChestSerial = (int)Math.Min(int.MaxValue, r.VarUInt());
        if (o.Chest < 0) return;
        o.ChestCell = Codec.ReadCell(r);
        int slots = (int)r.Read(6);
        // The 6-bit count can reach 63; anything above MostSlots refuses the stream.
        if (slots > Chests.MostSlots) { r.Refuse(); return; }
        o.ChestItems = new byte[slots];
        o.ChestCounts = new int[slots];
        for (int i = 0; i < slots && !r.Overrun; i++)
        {
            o.ChestItems[i] = (byte)r.Read(8);
            if (o.ChestItems[i] != 0)
                o.ChestCounts[i] = (int)Math.Min(999u, r.VarUInt());
        }
        o.ChestStates = ToolsCodec.ReadSlotStates(r, o.ChestItems);
        // When this flag is clear, the furnace fields on o keep their previous values.
        if (!r.Bool()) return;
        o.ChestMaking = (int)r.Read(8) - 1;
        o.ChestMadeTicks = (int)Math.Min(int.MaxValue, r.VarUInt());
        o.ChestBurnLeft = (int)Math.Min(int.MaxValue, r.VarUInt());
        o.ChestBurnTotal = (int)Math.Min(int.MaxValue, r.VarUInt());
        o.ChestWorking = r.Bool();
        o.ChestSince = r.UInt();
    }
}
