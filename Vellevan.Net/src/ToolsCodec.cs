/*
 * A definitions' dig data goes under one flag, set only when some dig speed, block material or
 * tier, or item tool field differs from its plain value; blocks and items then send only those
 * rows. The reader fills d.World, d.Materials, d.Blocks and d.Items in place, refusing counts and
 * indices outside the tables already read. The dig table, item states and hotbar states are
 * separate messages that share WriteState and its zigzag-coded levels. Each reader expects the
 * same tables or slot layout the writer had.
 */
namespace Vellevan.Net;

using System;
using Vellevan.Core;

/// <summary>
/// The material-and-tool table under one flag: the world's dig speeds, each block's material and
/// tier, and each item's speeds, tier, wear, dig area and props; besides it the dig table and the
/// item states a hotbar carries.
/// </summary>
public static class ToolsCodec
{
    static bool Any(Definitions d)
    {
        WorldRules w = d.World;
        // Any dig speed other than 65536 counts as something to send.
        if (w.DigHand != 65536 || w.DigInWater != 65536 || w.DigFlying != 65536) return true;
        foreach (var b in d.Blocks) if (b.Material != 0 || b.Tier != 0) return true;
        foreach (var i in d.Items) if (Has(i)) return true;
        return false;
    }

    /// <summary>
    /// An item goes out only when at least one of these tool fields is set; the reader leaves items
    /// not listed untouched.
    /// </summary>
    static bool Has(ItemDef i) => i.Speeds.Length != 0 || i.Tier != 0 || i.Uses > 0 || i.KeepsWorn || i.Props.Length != 0 || i.DigsArea;

    public static void WriteTables(BitWriter w, Definitions d)
    {
        bool sent = Any(d);
        w.Bool(sent);
        if (!sent) return;
        w.Int(d.World.DigHand);
        w.Int(d.World.DigInWater);
        w.Int(d.World.DigFlying);
        // Only the number of materials less one is carried, not their names; the reader appends
        // that many empty names to d.Materials.
        w.VarUInt((uint)Math.Max(0, d.Materials.Count - 1));
        int changed = 0; // only the rows differing go
        foreach (var b in d.Blocks) if (b.Material != 0 || b.Tier != 0) changed++;
        // Counted in a first pass so the reader knows how many rows follow before reading any.
        w.VarUInt((uint)changed);
        foreach (var b in d.Blocks)
            if (b.Material != 0 || b.Tier != 0)
            {
                w.VarUInt(b.Id);
                w.Write(b.Material, 6);
                w.Write(b.Tier, 4);
            }
        int carried = 0;
        foreach (var i in d.Items) if (Has(i)) carried++;
        w.VarUInt((uint)carried);
        foreach (var i in d.Items)
        {
            if (!Has(i)) continue;
            // Item ids ride in eight bits, matching the byte lookup d.Item on the reading side.
            w.Write(i.Id, 8);
            int speeds = Math.Min(64, i.Speeds.Length);
            w.VarUInt((uint)speeds);
            // Index 0 of Speeds is never sent and stays zero on the reader, though the count still
            // includes it.
            for (int n = 1; n < speeds; n++) w.Int(i.Speeds[n]);
            w.Write(i.Tier, 4);
            w.VarUInt((uint)Math.Max(0, Math.Min(1000000, i.Uses)));
            w.Bool(i.KeepsWorn);
            w.Write(i.AreaX, 3);
            w.Write(i.AreaY, 3);
            w.Write(i.AreaZ, 3);
            int props = Math.Min(16, i.Props.Length);
            // Five bits for up to sixteen props; the reader refuses anything above sixteen.
            w.Write((uint)props, 5);
            for (int n = 0; n < props; n++)
            {
                w.String(i.Props[n].Name);
                w.Write((uint)i.Props[n].Kind, 2);
                WriteValue(w, i.Props[n].Default);
            }
        }
    }

    public static void ReadTables(BitReader r, Definitions d)
    {
        if (!r.Bool()) return;
        d.World.DigHand = r.Int();
        d.World.DigInWater = r.Int();
        d.World.DigFlying = r.Int();
        uint count = r.VarUInt();
        // Material indices ride in six bits, so at most 63 further materials are taken.
        if (count > 63) { r.Refuse(); return; }
        for (uint n = 0; n < count; n++) d.Materials.Add("");
        uint rows = r.VarUInt();
        if (rows > d.Blocks.Count) { r.Refuse(); return; }
        for (uint row = 0; row < rows && !r.Overrun; row++)
        {
            uint id = r.VarUInt();
            byte material = (byte)r.Read(6), tier = (byte)r.Read(4);
            // Block 0 and ids past the block table are refused, and a material may be at most
            // count, the highest index the writer could have sent.
            if (id == 0 || id >= d.Blocks.Count || material > count) { r.Refuse(); return; }
            d.Blocks[(int)id].Material = material;
            d.Blocks[(int)id].Tier = tier;
        }
        uint carried = r.VarUInt();
        if (carried > d.Items.Count) { r.Refuse(); return; }
        for (uint row = 0; row < carried && !r.Overrun; row++)
        {
            ItemDef item = d.Item((byte)r.Read(8));
            if (item == null) { r.Refuse(); return; }
            uint speeds = r.VarUInt();
            // At most one speed per material slot: with count 3, up to four speeds, index 0
            // included.
            if (speeds > 64 || speeds > count + 1) { r.Refuse(); return; }
            item.Speeds = new int[(int)speeds];
            for (int i = 1; i < speeds; i++) item.Speeds[i] = r.Int();
            item.Tier = (byte)r.Read(4);
            item.Uses = (int)Math.Min(1000000u, r.VarUInt());
            item.KeepsWorn = r.Bool();
            // Three bits give 0 to 7; each area side is clamped into 1 to 5.
            item.AreaX = (byte)Math.Max(1u, Math.Min(5u, r.Read(3)));
            item.AreaY = (byte)Math.Max(1u, Math.Min(5u, r.Read(3)));
            item.AreaZ = (byte)Math.Max(1u, Math.Min(5u, r.Read(3)));
            int props = (int)r.Read(5);
            if (props > 16) { r.Refuse(); return; }
            item.Props = new PropDef[props];
            for (int n = 0; n < props; n++)
            {
                // Kind is clamped to 2 since two bits could give 3.
                var p = new PropDef { Name = r.String() ?? "", Kind = (PropKind)Math.Min(2, r.Read(2)) };
                p.Default = ReadValue(r);
                // A Text prop's default indexes d.Texts, so the text table must be read before
                // these tables.
                if (p.Kind == PropKind.Text && (p.Default < 0 || p.Default >= d.Texts.Count)) { r.Refuse(); return; }
                item.Props[n] = p;
            }
        }
    }

    /// <summary>The dig table: its version, its block rows and its item rows.</summary>
    public static void WriteDigTable(BitWriter w, DigTable t)
    {
        w.VarUInt((uint)Math.Max(0, t.Version));
        w.VarUInt((uint)t.Blocks.Count);
        foreach (var r in t.Blocks)
        {
            w.VarUInt(r.Key);
            w.VarUInt((uint)Math.Max(0, r.Value.Item1));
            w.Write(r.Value.Item2, 4);
            w.Write(r.Value.Item3, 6);
        }
        w.VarUInt((uint)t.Items.Count);
        foreach (var r in t.Items)
        {
            w.Write(r.Key, 8);
            int n = r.Value.Item1?.Length ?? 0;
            w.Bool(r.Value.Item1 != null);
            if (r.Value.Item1 != null)
            {
                w.VarUInt((uint)n);
                for (int i = 0; i < n; i++) w.Int(r.Value.Item1[i]);
            }
            w.Write(r.Value.Item2, 4);
        }
    }

    public static DigTable ReadDigTable(BitReader r, Definitions d)
    {
        var t = new DigTable { Version = (int)Math.Min(int.MaxValue, r.VarUInt()) };
        uint blocks = r.VarUInt();
        if (blocks > d.Blocks.Count) { r.Refuse(); return null; }
        for (uint n = 0; n < blocks && !r.Overrun; n++)
        {
            uint b = r.VarUInt();
            int wear = (int)Math.Min(int.MaxValue, r.VarUInt());
            byte tier = (byte)r.Read(4), material = (byte)r.Read(6);
            // Material is checked against d.Materials, so ReadTables must already have filled it;
            // any refusal or overrun yields null rather than a partial table.
            if (b == 0 || b >= d.Blocks.Count || material >= d.Materials.Count) { r.Refuse(); return null; }
            // A repeated block id overwrites its earlier row.
            t.Blocks[(ushort)b] = (wear, tier, material);
        }
        uint nameless = r.VarUInt();
        if (nameless > d.Items.Count) { r.Refuse(); return null; }
        for (uint n = 0; n < nameless && !r.Overrun; n++)
        {
            byte item = (byte)r.Read(8);
            int[] speeds = null;
            if (r.Bool())
            {
                uint speeds_n = r.VarUInt();
                if (speeds_n > d.Materials.Count) { r.Refuse(); return null; }
                speeds = new int[(int)speeds_n];
                for (int i = 0; i < speeds_n; i++) speeds[i] = r.Int();
            }
            byte tier = (byte)r.Read(4);
            // An item id with no definition is refused; a repeated id overwrites its earlier row.
            if (d.Item(item) == null) { r.Refuse(); return null; }
            t.Items[item] = (speeds, tier);
        }
        return r.Overrun ? null : t;
    }

    // a level rides as its wire form, its sign folded in by zigzag, as a varint

    static void WriteValue(BitWriter w, double v)
    {
        long q = ItemState.Wire(v);
        // Zigzag keeps small negatives short: q = 3 goes as 6, and q = -3 as (-6) ^ (-1) = 5.
        w.VarULong((ulong)((q << 1) ^ (q >> 63)));
    }

    static double ReadValue(BitReader r)
    {
        ulong z = r.VarULong();
        // Undoing it, z = 5 gives 2 ^ -1 = -3, and z = 6 gives 3.
        return ItemState.FromWire((long)(z >> 1 ^ (ulong)-(long)(z & 1)));
    }

    /// <summary>
    /// One item's own state: how often it was used, and its own levels, at most sixteen.
    /// </summary>
    public static void WriteState(BitWriter w, ItemState st)
    {
        // Used is clamped to 0 through 1000000 on both sides.
        w.VarUInt((uint)Math.Max(0, Math.Min(1000000, st.Used)));
        var values = st.OwnValues();
        int levels = Math.Min(16, values?.Length ?? 0);
        w.Write((uint)levels, 5);
        for (int n = 0; n < levels; n++) WriteValue(w, values[n]);
    }

    public static ItemState ReadState(BitReader r)
    {
        int used = (int)Math.Min(1000000u, r.VarUInt());
        int n = (int)r.Read(5);
        if (n > 16) { r.Refuse(); return null; }
        // With no levels, values stays null rather than an empty array.
        double[] values = n > 0 ? new double[n] : null;
        for (int i = 0; i < n; i++) values[i] = ReadValue(r);
        return ItemState.Of(null, used, values);
    }

    /// <summary>A hotbar's item states, under a flag whether it carries any.</summary>
    public static void WriteHotbarStates(BitWriter w, Hotbar h)
    {
        w.Bool(h.AnyState);
        if (!h.AnyState) return;
        // Only slots holding an item get a flag, so the reader must already hold the same items
        // per slot to stay in step.
        for (int n = 0; n < h.Size; n++) if (h.Item(n) != 0)
        {
            var st = h.State(n);
            w.Bool(st != null);
            if (st != null) WriteState(w, st);
        }
        if (h.CursorItem != 0)
        {
            w.Bool(h.CursorState != null);
            if (h.CursorState != null) WriteState(w, h.CursorState);
        }
    }

    public static Hotbar ReadHotbarStates(BitReader r, Hotbar h)
    {
        if (!r.Bool()) return h;
        for (int n = 0; n < h.Size && !r.Overrun; n++)
            if (h.Item(n) != 0 && r.Bool()) h = h.WithState(n, ReadState(r));
        if (h.CursorItem != 0 && !r.Overrun && r.Bool()) h = h.WithCursor(h.CursorItem, h.CursorCount, ReadState(r));
        return h;
    }

    /// <summary>One plain hotbar's states — the above's, an array of them rather than a Hotbar's.</summary>
    public static void WriteSlotStates(BitWriter w, byte[] items, ItemState[] states, int n)
    {
        bool sent = false;
        // The flag is set only when some filled slot among the first n has a state; otherwise
        // nothing more is written.
        if (states != null) for (int i = 0; i < n && i < states.Length; i++)
            if (states[i] != null && items[i] != 0) sent = true;
        w.Bool(sent);
        if (!sent) return;
        for (int i = 0; i < n; i++) if (items[i] != 0)
        {
            var st = i < states.Length ? states[i] : null;
            w.Bool(st != null);
            if (st != null) WriteState(w, st);
        }
    }

    public static ItemState[] ReadSlotStates(BitReader r, byte[] items)
    {
        if (!r.Bool()) return null;
        var states = new ItemState[items.Length];
        // The reader walks every entry of items, so it must list the same slots, with the same
        // filled ones, as the writer's first n.
        for (int i = 0; i < items.Length && !r.Overrun; i++)
            if (items[i] != 0 && r.Bool()) states[i] = ReadState(r);
        // Empty slots, and filled slots whose flag was false, stay null.
        return states;
    }
}
