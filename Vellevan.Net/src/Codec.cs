/*
 * Turns every message and definition table the game exchanges into a bit stream and reads it back.
 * Each WriteX method has a ReadX partner that walks the same fields, widths and optional groups in
 * the same order, so any change must be made on both sides at once. Writers clamp or mask values
 * into their fields. Readers clamp again, cap counts, call Refuse on values out of range, throw
 * InvalidDataException on bad map or terrain data, and stop loops once the reader reports Overrun.
 * Large messages end by handing the stream to sibling codecs (Holds, Riding, Platforms, Equip,
 * Controls and others) in a fixed sequence that both sides must repeat.
 */
using Vellevan.Core;
using System;
using System.Collections.Generic;
using System.IO;

namespace Vellevan.Net;

/// Everything that can appear on the wire, written and read in exactly the same order by matching Write and Read methods. Readers refuse what they cannot trust rather than carry on with it.
public static class Codec {
    /// <summary>
    /// ReadConnect compares the first 32 bits of a join request with this constant and gives up
    /// before reading anything else when they differ.
    /// </summary>
    public const uint Magic = 0x42524B48;  // "BRKH"
    /// <summary>
    /// A player id of 255 stands for no one. Ops, things and animals carry it when no player caused
    /// or holds them, and WriteOp leaves out the sequence number when By equals it.
    /// </summary>
    public const byte Nobody = 255;

    public const int MaxInputsPerPacket = 4;

    // Positions travel with their low eight bits dropped.
    public const int AcrossBits = 26;

    /// Item ids are eight bits.
    public const int ItemIdBits = 8;
    /// <summary>
    /// Cells travel with 18 signed bits for x and z and 12 signed bits for y, as WriteCell and
    /// ReadCell show.
    /// </summary>
    public const int CellAcrossBits = 18;

    public const int AnimalPlaceShift = 11;  // animal positions travel shifted down by this many bits
    public const int AnimalYawShift = 4;     // animal yaws in 256ths of a turn
    /// <summary>
    /// Animal x and z, already shifted down by AnimalPlaceShift, get this many signed bits in a
    /// place update; y gets a literal 15.
    /// </summary>
    public const int AnimalAcrossBits = 23;
    /// <summary>
    /// Animal ids use 14 bits everywhere they travel: in ops, in animal lists, in place updates and
    /// in the input's Animal field. An id above 16383 therefore cannot be sent as it stands.
    /// </summary>
    public const int AnimalIdBits = 14;

    // -- Client to server: the join request and each tick's input.

    public static void WriteConnect(BitWriter w, string name, string ticket, string room) {
        // The join request is the magic, then the build's protocol and content levels in 16 bits
        // each, then three strings; ReadConnect expects exactly this order.
        w.UInt(Magic);
        w.Write(Build.Protocol, 16);
        w.Write(Build.ContentLevel, 16);
        w.String(name);
        w.String(ticket);
        w.String(room);
    }

    public static bool ReadConnect(BitReader r, out int protocol, out int content, out string name, out string ticket, out string room) {
        // Every output gets a default first, so a caller sees zeros and empty strings when the
        // magic check fails.
        protocol = content = 0; name = ticket = room = "";
        if (r.UInt() != Magic) return false;
        protocol = (int)r.Read(16);
        content = (int)r.Read(16);
        name = r.String(); ticket = r.String(); room = r.String();
        // Success means only that the magic matched and nothing ran past the end. The protocol and
        // content numbers are returned for the caller to judge.
        return !r.Overrun;
    }

    public static void WriteCell(BitWriter w, Cell c) {
        // A coordinate outside the range of these signed widths cannot arrive unchanged, because
        // ReadCell reads the same widths back.
        w.Signed(c.X, CellAcrossBits); w.Signed(c.Y, 12); w.Signed(c.Z, CellAcrossBits);
    }
    public static Cell ReadCell(BitReader r) => new Cell(r.Signed(CellAcrossBits), r.Signed(12), r.Signed(CellAcrossBits));

    /// <summary>
    /// Sends one tick's input, putting optional groups behind a flag bit so that an idle tick costs
    /// little. ReadInput must mirror every flag and field in this order, including the five sibling
    /// codecs at the end. newest is the latest tick the writer knows, and it must agree with the
    /// reader's newest for Seen to come back exactly.
    /// </summary>
    public static void WriteInput(BitWriter w, in PlayerInput input, uint newest) {
        w.Signed(input.Move.MoveX, 8); w.Signed(input.Move.MoveZ, 8);
        w.Write(input.Move.Yaw, 12); w.Signed(input.Pitch, 12);
        w.Bool(input.Move.Jump); w.Bool(input.Move.Sprint); w.Bool(input.Move.Sneak);
        w.Bool(input.Move.Fly); w.Write(input.Move.FlySpeed, 3);
        // Edit takes two bits. Target and Block follow only for the kinds that need them: any edit
        // carries a cell, and only a place carries the block id.
        w.Write((uint)input.Edit, 2);
        w.Write(input.Slot, 4);
        if (input.Edit != EditKind.None) WriteCell(w, input.Target);
        if (input.Edit == EditKind.Place) w.VarUInt(input.Block);
        // Met rides only behind Attack, so ReadInput leaves it false whenever no attack was sent.
        w.Bool(input.Attack); if (input.Attack) w.Bool(input.Met); w.Bool(input.Use);
        // The tick seen rides as a zigzag distance back from the newest tick.
        w.Bool(input.Seen != 0);
        // Example: newest 100 and Seen 1590 give 1600 - 1590 = 10, which zigzags to 20. ReadInput
        // with the same newest turns 20 back into 10, and 1600 - 10 = 1590. The clamp to
        // ±1,000,000 keeps the distance inside an int before the cast.
        if (input.Seen != 0) w.VarUInt(BitWriter.ZigZag((int)Math.Max(-1000000L, Math.Min(1000000L, newest * 16L - input.Seen))));
        w.Bool(input.Interact);
        if (input.Interact) WriteCell(w, input.InteractAt);
        w.Bool(input.Inv.Move != InvMove.None);
        // An inventory action carries a 4-bit move, a 6-bit slot and a 4-bit destination. Spread
        // adds a 25-bit mask, and Lay adds a recipe clamped to 0..255 so that it fits in eight
        // bits.
        if (input.Inv.Move != InvMove.None) { w.Write((uint)input.Inv.Move, 4); w.Write(input.Inv.Slot, 6); w.Write(input.Inv.To, 4);
            if (input.Inv.Move == InvMove.Spread) w.Write(input.Inv.Mask, 25);
            if (input.Inv.Move == InvMove.Lay) w.Write((uint)Math.Max(0, Math.Min(255, input.Inv.Recipe)), 8); }
        w.Bool(input.Keeper != 0);
        if (input.Keeper != 0) w.Write(input.Keeper, 5);
        w.Bool(input.Animal != 0);
        if (input.Animal != 0) w.Write(input.Animal, AnimalIdBits);
        w.Bool(input.Choose != 0);
        if (input.Choose != 0) { w.Write(input.ChooseMenu, 4); w.Write(input.Choose, 5); }
        w.Bool(input.CloseMenu);
        w.Bool(input.CraftOpen); w.Bool(input.CraftClose);
        // CraftTake is sent as presence plus one bit. 0 sends only the false flag, 2 sends the
        // flag and true, and 1 sends the flag and false. Any other nonzero value also sends false
        // and reads back as 1.
        w.Bool(input.CraftTake != 0); if (input.CraftTake != 0) w.Bool(input.CraftTake == 2);
        w.Bool(input.Craft != 0);
        // CraftCount is clamped to 1..RecipeDef.MostAtOnce before it goes into four bits, and
        // ReadInput applies the same clamp.
        if (input.Craft != 0) { w.Write(input.Craft, 8); w.Write((uint)Math.Max(1, Math.Min(RecipeDef.MostAtOnce, (int)input.CraftCount)), 4); }
        w.Bool(input.Pick != 0); if (input.Pick != 0) w.Write(input.Pick, 6);
        w.Bool(input.Spend != 0); if (input.Spend != 0) w.Write(input.Spend, 6);
        // The sibling codecs append their own fields in this fixed order, and ReadInput calls
        // their readers in the same order. PlatformsCodec also receives newest on both sides.
        Vellevan.Net.ChestsCodec.WriteInput(w, in input);
        Vellevan.Net.PlatformsCodec.WriteInput(w, in input, newest);
        Vellevan.Net.AtlasCodec.WriteInput(w, in input);
        Vellevan.Net.EquipCodec.WriteInput(w, in input);
        Vellevan.Net.ControlsCodec.WriteInput(w, in input);
    }

    public static PlayerInput ReadInput(BitReader r, uint newest) {
        // Starts from default so that every field behind an unset flag stays zero or false,
        // matching what WriteInput leaves out.
        PlayerInput i = default;
        i.Move.MoveX = (sbyte)r.Signed(8); i.Move.MoveZ = (sbyte)r.Signed(8);
        i.Move.Yaw = (ushort)r.Read(12); i.Pitch = (short)r.Signed(12);
        i.Move.Jump = r.Bool(); i.Move.Sprint = r.Bool(); i.Move.Sneak = r.Bool();
        // FlySpeed is capped at the last index of Motion.FlySpeeds, so a three-bit value past the
        // end of that table still names a valid entry.
        i.Move.Fly = r.Bool(); i.Move.FlySpeed = (byte)Math.Min(Motion.FlySpeeds.Length - 1, (int)r.Read(3));
        i.Edit = (EditKind)r.Read(2);
        i.Slot = (byte)r.Read(4);
        if (i.Edit != EditKind.None) i.Target = ReadCell(r);
        // A VarUInt can carry more than sixteen bits, so the block id is capped at 65535 before
        // the narrowing cast.
        if (i.Edit == EditKind.Place) i.Block = (ushort)Math.Min(65535u, r.VarUInt());
        i.Attack = r.Bool();
        if (i.Attack) i.Met = r.Bool();
        i.Use = r.Bool();
        // This undoes WriteInput against the reader's own newest. The Max(1) keeps Seen nonzero,
        // because zero means "nothing seen" and only the flag bit told us a value was sent.
        if (r.Bool()) i.Seen = (uint)Math.Max(1L, newest * 16L - BitReader.UnZigZag(r.VarUInt()));
        i.Interact = r.Bool();
        if (i.Interact) i.InteractAt = ReadCell(r);
        if (r.Bool()) {
            // Move is capped at 12 before it is converted. Mask and Recipe are read only for the
            // Spread and Lay moves, matching WriteInput.
            i.Inv = new InvAction { Move = (InvMove)Math.Min(12u, r.Read(4)), Slot = (byte)r.Read(6), To = (byte)r.Read(4) };
            if (i.Inv.Move == InvMove.Spread) i.Inv.Mask = r.Read(25);
            if (i.Inv.Move == InvMove.Lay) i.Inv.Recipe = (int)r.Read(8);
        }
        if (r.Bool()) i.Keeper = (byte)r.Read(5);
        if (r.Bool()) i.Animal = (ushort)r.Read(AnimalIdBits);
        if (r.Bool()) { i.ChooseMenu = (byte)r.Read(4); i.Choose = (byte)r.Read(5); }
        i.CloseMenu = r.Bool();
        i.CraftOpen = r.Bool(); i.CraftClose = r.Bool();
        // Reverses the CraftTake encoding: true gives 2 and false gives 1.
        if (r.Bool()) i.CraftTake = r.Bool() ? (byte)2 : (byte)1;
        if (r.Bool()) { i.Craft = (byte)r.Read(8); i.CraftCount = (byte)Math.Max(1, Math.Min(RecipeDef.MostAtOnce, (int)r.Read(4))); }
        // Pick and Spend arrive in six bits (0..63) and are capped at 32.
        if (r.Bool()) i.Pick = (byte)Math.Min(32u, r.Read(6));
        if (r.Bool()) i.Spend = (byte)Math.Min(32u, r.Read(6));
        Vellevan.Net.ChestsCodec.ReadInput(r, ref i);
        Vellevan.Net.PlatformsCodec.ReadInput(r, ref i, newest);
        Vellevan.Net.AtlasCodec.ReadInput(r, ref i);
        // Equip and Controls are read only while the reader has not overrun. The three sibling
        // readers before them run unconditionally.
        if (!r.Overrun) Vellevan.Net.EquipCodec.ReadInput(r, ref i);
        if (!r.Overrun) Vellevan.Net.ControlsCodec.ReadInput(r, ref i);
        return i;
    }

    // -- Server to one client: the sender's own state, exact.

    public static void WriteState(BitWriter w, in PlayerState s) {
        // The player's own state goes out exactly: positions through Place, and velocities and the
        // other motion terms as whole ints, followed by flags and optional groups. ReadState must
        // read the same fields in the same order, including the sibling codecs, the craft grid,
        // the dig versions and EquipCodec at the end.
        w.Place(s.Motion.X); w.Place(s.Motion.Y); w.Place(s.Motion.Z);
        w.Int(s.Motion.VX); w.Int(s.Motion.VY); w.Int(s.Motion.VZ);
        w.Int(s.Motion.UX); w.Int(s.Motion.UY); w.Int(s.Motion.UZ);
        // Phase travels as a VarUInt and ReadState caps it at 255. JumpWait gets seven bits, so
        // only 0..127 survives.
        w.VarUInt((uint)s.Motion.Phase); w.Write((uint)s.Motion.JumpWait, 7);
        w.Bool(s.Motion.Grounded); w.Bool(s.Motion.TickGrounded);
        w.Write(s.Motion.OnPlatform, 4); w.VarUInt(s.Motion.TickBlock);
        w.Bool(s.Motion.Flying); w.Bool(s.Motion.Swimming);
        w.Write(s.Yaw, 12); w.Signed(s.Pitch, 12);
        w.Bool(s.Sneaking);
        w.Bool(s.MineTicks > 0);
        // The mining cell and tick count are sent only while MineTicks is positive; otherwise the
        // reader leaves both at zero.
        if (s.MineTicks > 0) { WriteCell(w, s.MineCell); w.VarUInt((uint)s.MineTicks); }
        // A pending knock is sent together with the sequence it applies at. A PushAtSeq of zero
        // means there is none and costs one bit.
        w.Bool(s.PushAtSeq != 0); if (s.PushAtSeq != 0) { WriteKnock(w, s.Push); w.UInt(s.PushAtSeq); }
        w.Bool(s.Slowing);
        w.Signed(s.Team, 6);  // -1 while on no team
        w.Bool(s.Out);
        w.Bool(s.FrozenUntil != 0); if (s.FrozenUntil != 0) w.UInt(s.FrozenUntil);
        // Speed and jump boosts share one flag. If either is nonzero both are sent, so the reader
        // fills in both or neither.
        w.Bool(s.SpeedBoost != 0 || s.JumpBoost != 0); if (s.SpeedBoost != 0 || s.JumpBoost != 0) { w.Int(s.SpeedBoost); w.Int(s.JumpBoost); }
        // A null hotbar is sent as a single false bit and comes back null.
        w.Bool(s.Hotbar != null); if (s.Hotbar != null) WriteHotbar(w, s.Hotbar);
        w.Write(s.Held, 4);
        w.Bool(s.ReadyAt != 0); if (s.ReadyAt != 0) w.UInt(s.ReadyAt);
        w.Bool(s.Drawn != 0); if (s.Drawn != 0) w.VarUInt((uint)s.Drawn);
        w.Bool(s.ReloadAt != 0); if (s.ReloadAt != 0) w.UInt(s.ReloadAt);
        w.Bool(s.AttackDown);
        w.Write(s.Worn, 8);
        w.Bool(s.DigBoost != 0); if (s.DigBoost != 0) w.Int(s.DigBoost);
        w.Bool(s.ReachBoost != 0); if (s.ReachBoost != 0) w.Int(s.ReachBoost);
        // Run and sneak boosts also share a flag and travel as a pair.
        w.Bool(s.RunBoost != 0 || s.SneakBoost != 0); if (s.RunBoost != 0 || s.SneakBoost != 0) { w.Int(s.RunBoost); w.Int(s.SneakBoost); }
        w.Bool(s.NumbersAtSeq != 0);
        // The pending boost numbers ride with the sequence at which they take effect. The gravity,
        // push and ground trio sits behind a second flag, so the common case adds only one bit.
        if (s.NumbersAtSeq != 0) { w.UInt(s.NumbersAtSeq); w.Int(s.NextSpeedBoost); w.Int(s.NextRunBoost); w.Int(s.NextSneakBoost); w.Int(s.NextJumpBoost);
            bool wide = s.NextGravityBoost != 0 || s.NextPushBoost != 0 || s.NextGroundBoost != 0;
            w.Bool(wide); if (wide) { w.Int(s.NextGravityBoost); w.Int(s.NextPushBoost); w.Int(s.NextGroundBoost); } }
        // The current gravity, push and ground boosts travel as a trio behind one flag, like the
        // pending trio above.
        w.Bool(s.GravityBoost != 0 || s.PushBoost != 0 || s.GroundBoost != 0);
        if (s.GravityBoost != 0 || s.PushBoost != 0 || s.GroundBoost != 0) { w.Int(s.GravityBoost); w.Int(s.PushBoost); w.Int(s.GroundBoost); }
        // Cooldown rows are counted in four bits, and each row carries an 8-bit item and a 32-bit
        // end tick. A null Cooldowns sends zero rows.
        int rows = s.Cooldowns?.Count ?? 0;
        w.Write((uint)rows, 4);
        for (int i = 0; i < rows; i++) { w.Write(s.Cooldowns.Item(i), 8); w.UInt(s.Cooldowns.Until(i)); }
        w.Bool(s.MoveAtSeq != 0);
        if (s.MoveAtSeq != 0) { w.Place(s.MoveX); w.Place(s.MoveY); w.Place(s.MoveZ); w.UInt(s.MoveAtSeq); }
        WeaponsCodec.WriteState(w, in s);
        HoldsCodec.WriteState(w, in s);
        RidingCodec.WriteState(w, in s);
        // The craft grid comes after the three sibling codecs, and ReadState reads it in that same
        // position.
        CraftGridState(w, s.Grid);
        w.Bool(s.DigVersion != 0 || s.DigAtSeq != 0);
        // The group is present when either DigVersion or DigAtSeq is nonzero, and NextDigVersion
        // rides along with them. Both versions are floored at zero before the unsigned encoding.
        if (s.DigVersion != 0 || s.DigAtSeq != 0) { w.VarUInt((uint)Math.Max(0, s.DigVersion)); w.VarUInt((uint)Math.Max(0, s.NextDigVersion)); w.UInt(s.DigAtSeq); }
        EquipCodec.WriteState(w, s.Equipped);
    }

    public static void WriteKnock(BitWriter w, in Knock k) {
        // Seven ints in a fixed order, which ReadKnock reads back in the same order.
        w.Int(k.ScaleAcross); w.Int(k.ScaleUp); w.Int(k.AddX); w.Int(k.AddY); w.Int(k.AddZ); w.Int(k.UpTo); w.Int(k.Lift);
    }

    public static Knock ReadKnock(BitReader r) => new Knock { ScaleAcross = r.Int(), ScaleUp = r.Int(), AddX = r.Int(), AddY = r.Int(), AddZ = r.Int(), UpTo = r.Int(), Lift = r.Int() };

    static void CraftGridState(BitWriter w, CraftGrid g) {
        // A missing grid costs one bit and reads back as null.
        w.Bool(g != null);
        if (g == null) return;
        // The side goes in three bits, and ReadCraftGrid refuses anything outside
        // CraftGrid.LeastSide..MostSide.
        w.Write((uint)g.Side, 3);
        // Items and states are copied out slot by slot so that ToolsCodec can append the tool
        // states after all the item and count fields.
        var items = new byte[g.Size]; var slots = new ItemState[g.Size];
        for (int s = 0; s < g.Size; s++) { items[s] = g.Item(s); slots[s] = g.State(s);
            w.Bool(g.Item(s) != 0);
            if (g.Item(s) != 0) { w.Write(g.Item(s), 8); w.VarUInt((uint)g.Count(s)); } }
        ToolsCodec.WriteSlotStates(w, items, slots, g.Size);
    }

    static CraftGrid ReadCraftGrid(BitReader r) {
        if (!r.Bool()) return null;
        int side = (int)r.Read(3);
        // An invalid side refuses the stream and returns null before any slot is read.
        if (side < CraftGrid.LeastSide || side > CraftGrid.MostSide) { r.Refuse(); return null; }
        var grid = CraftGrid.Of(side);
        var items = new byte[grid.Size]; var counts = new int[grid.Size];
        // Slots are read into plain arrays first, stopping on overrun. Each count is capped at
        // 999.
        for (int s = 0; s < grid.Size && !r.Overrun; s++)
            if (r.Bool()) { items[s] = (byte)r.Read(8); counts[s] = (int)Math.Min(999u, r.VarUInt()); }
        // ToolsCodec receives the items so it knows which slots have state to read. A null result
        // rebuilds the slots without state.
        var slots = ToolsCodec.ReadSlotStates(r, items);
        // The grid is built by repeated With calls, one for each nonempty slot. Each call returns
        // the grid used by the next.
        for (int s = 0; s < grid.Size; s++) if (items[s] != 0) grid = grid.With(s, items[s], counts[s], slots != null ? slots[s] : null);
        return grid;
    }

    public static void WriteHotbar(BitWriter w, Hotbar h) {
        // The backpack size goes first because ReadHotbar derives the slot count from it as 9 +
        // backpack. h.Size must therefore equal 9 + h.Backpack for both sides to read the same
        // number of slots.
        w.Write((uint)h.Backpack, 5);
        for (int s = 0; s < h.Size; s++) {
            byte slot = h.Item(s);
            w.Bool(slot != 0);
            if (slot != 0) { w.Write(slot, 8); w.VarUInt((uint)h.Count(s)); }
        }
        // The item held on the cursor follows the slots and is present only when it is nonzero.
        w.Bool(h.CursorItem != 0); if (h.CursorItem != 0) { w.Write(h.CursorItem, 8); w.VarUInt((uint)h.CursorCount); }
        ToolsCodec.WriteHotbarStates(w, h);
    }

    public static Hotbar ReadHotbar(BitReader r) {
        // Backpack is capped at 27, which gives at most 36 slots. For example, a sent 3 means that
        // 12 slot entries follow.
        int backpack = (int)Math.Min(27u, r.Read(5));
        int size = 9 + backpack;
        var slots = new byte[size]; var counts = new int[size];
        for (int s = 0; s < size; s++)
            if (r.Bool()) { slots[s] = (byte)r.Read(8); counts[s] = (int)Math.Min(999u, r.VarUInt()); }
        var h = Hotbar.Of(slots, counts, backpack);
        // The cursor count gets the same 999 cap as the slot counts.
        if (r.Bool()) { byte g = (byte)r.Read(8); h = h.WithCursor(g, (int)Math.Min(999u, r.VarUInt())); }
        // Tool states come last, and ToolsCodec returns the hotbar that carries them.
        return ToolsCodec.ReadHotbarStates(r, h);
    }

    public static PlayerState ReadState(BitReader r) {
        PlayerState s = default;
        // Mirrors WriteState field for field. Each optional group stays at its default when its
        // flag bit is false.
        s.Motion.X = r.Place(); s.Motion.Y = r.Place(); s.Motion.Z = r.Place();
        s.Motion.VX = r.Int(); s.Motion.VY = r.Int(); s.Motion.VZ = r.Int();
        s.Motion.UX = r.Int(); s.Motion.UY = r.Int(); s.Motion.UZ = r.Int();
        // Phase is capped at 255 on read.
        s.Motion.Phase = (int)Math.Min(255u, r.VarUInt()); s.Motion.JumpWait = (int)r.Read(7);
        s.Motion.Grounded = r.Bool(); s.Motion.TickGrounded = r.Bool();
        // A platform index above Platforms.Most refuses the stream, although the value read is
        // still stored.
        s.Motion.OnPlatform = (byte)r.Read(4); if (s.Motion.OnPlatform > Platforms.Most) r.Refuse();
        s.Motion.TickBlock = (ushort)Math.Min(65535u, r.VarUInt());
        s.Motion.Flying = r.Bool(); s.Motion.Swimming = r.Bool();
        s.Yaw = (ushort)r.Read(12); s.Pitch = (short)r.Signed(12);
        s.Sneaking = r.Bool();
        if (r.Bool()) { s.MineCell = ReadCell(r); s.MineTicks = (int)r.VarUInt(); }
        if (r.Bool()) { s.Push = ReadKnock(r); s.PushAtSeq = r.UInt(); }
        s.Slowing = r.Bool();
        // The team comes back from six signed bits, with -1 meaning no team, as WriteState sends
        // it.
        s.Team = r.Signed(6);
        s.Out = r.Bool();
        if (r.Bool()) s.FrozenUntil = r.UInt();
        if (r.Bool()) { s.SpeedBoost = r.Int(); s.JumpBoost = r.Int(); }
        if (r.Bool()) s.Hotbar = ReadHotbar(r);
        s.Held = (byte)r.Read(4);
        if (r.Bool()) s.ReadyAt = r.UInt();
        // Drawn is capped at 100000 on read.
        if (r.Bool()) s.Drawn = (int)Math.Min(100000u, r.VarUInt());
        if (r.Bool()) s.ReloadAt = r.UInt();
        s.AttackDown = r.Bool();
        s.Worn = (byte)r.Read(8);
        if (r.Bool()) s.DigBoost = r.Int();
        if (r.Bool()) s.ReachBoost = r.Int();
        if (r.Bool()) { s.RunBoost = r.Int(); s.SneakBoost = r.Int(); }
        if (r.Bool()) { s.NumbersAtSeq = r.UInt(); s.NextSpeedBoost = r.Int(); s.NextRunBoost = r.Int(); s.NextSneakBoost = r.Int(); s.NextJumpBoost = r.Int();
            if (r.Bool()) { s.NextGravityBoost = r.Int(); s.NextPushBoost = r.Int(); s.NextGroundBoost = r.Int(); } }
        if (r.Bool()) { s.GravityBoost = r.Int(); s.PushBoost = r.Int(); s.GroundBoost = r.Int(); }
        // The row count is capped at 8 on read, and each row's 32-bit end tick is read whole.
        int rows = (int)Math.Min(8u, r.Read(4));
        var items = new byte[rows]; var untils = new uint[rows];
        for (int i = 0; i < rows; i++) { items[i] = (byte)r.Read(8);
            untils[i] = r.UInt(); }
        // Cooldowns.Of receives two parallel arrays of the same length, one entry per row.
        s.Cooldowns = Cooldowns.Of(items, untils);
        if (r.Bool()) { s.MoveX = r.Place(); s.MoveY = r.Place(); s.MoveZ = r.Place(); s.MoveAtSeq = r.UInt(); }
        WeaponsCodec.ReadState(r, ref s);
        HoldsCodec.ReadState(r, ref s);
        // From here on, each step runs only if the reader has not overrun. A short packet
        // therefore leaves the later fields at their defaults.
        if (!r.Overrun) Vellevan.Net.RidingCodec.ReadState(r, ref s);
        if (!r.Overrun) s.Grid = ReadCraftGrid(r);
        // Dig versions are capped at int.MaxValue before the cast, so a large VarUInt cannot turn
        // negative.
        if (!r.Overrun && r.Bool()) { s.DigVersion = (int)Math.Min(int.MaxValue, r.VarUInt()); s.NextDigVersion = (int)Math.Min(int.MaxValue, r.VarUInt()); s.DigAtSeq = r.UInt(); }
        if (!r.Overrun) s.Equipped = Vellevan.Net.EquipCodec.ReadState(r);
        return s;
    }

    // -- Server to everyone else: where a player is right now.

    public static void WriteRemote(BitWriter w, byte id, in PlayerState s, byte item, int swings, int hurts, int draw)
        => WriteRemote(w, id, in s, item, swings, hurts, draw, -1, 0, -2, 0);
    /// <summary>
    /// The shorter overloads fill the rest with neutral values. Attack -1 and hurtFrom -2 mean no
    /// strike and no hurt. A health bar of 0 and critical and blocked both false then pass to the
    /// longest overload.
    /// </summary>
    public static void WriteRemote(BitWriter w, byte id, in PlayerState s, byte item, int swings, int hurts, int draw,
        int attack, int strength, int hurtFrom, int hurtStrength)
        => WriteRemote(w, id, in s, item, swings, hurts, draw, attack, strength, hurtFrom, hurtStrength, 0, false, false);
    /// <summary>
    /// Sends where another player is and what they are doing, at low precision: positions lose
    /// their low eight bits, counters wrap and small amounts are clamped. ReadRemote must be called
    /// with the same told value as this writer.
    /// </summary>
    public static void WriteRemote(BitWriter w, byte id, in PlayerState s, byte item, int swings, int hurts, int draw,
        int attack, int strength, int hurtFrom, int hurtStrength, int healthBar, bool critical, bool blocked,
        int platformLess = 0, int controls = 0, int told = Controls.Count) {
        w.Byte(id);
        // ReadRemote shifts each received value back left by eight. A sent 0x123 therefore becomes
        // 0x12300, and the low eight bits of the sender's position are lost on every axis.
        w.Signed(Fix.Small(s.Motion.X >> 8), AcrossBits);
        w.Signed(Fix.Small(s.Motion.Y >> 8), 20);
        w.Signed(Fix.Small(s.Motion.Z >> 8), AcrossBits);
        w.Write(s.Yaw, 12); w.Signed(s.Pitch, 12);
        w.Bool(s.Motion.Grounded); w.Bool(s.Sneaking);
        w.Write(item, 8);
        // Swings and hurts keep only their low three bits, so nine swings arrive as 1.
        w.Write((uint)(swings & 7), 3);
        w.Write((uint)(hurts & 7), 3);
        w.Write((uint)Math.Max(0, Math.Min(15, draw)), 4);
        w.Write(s.Worn, 8);
        w.Bool(s.Motion.Swimming);
        w.Bool(attack >= 0);
        // An attack sends its kind capped at 7 and a strength clamped to 0..15. A negative attack
        // sends only the false flag.
        if (attack >= 0) { w.Write((uint)Math.Min(7, attack), 3); w.Write((uint)Math.Max(0, Math.Min(15, strength)), 4); }
        w.Bool(hurtFrom >= -1);  // -2: nothing this tick; otherwise what the hurt came from (-1: nobody's blow)
        // A hurt sends its strength clamped to 0..15. The source follows in six bits only when it
        // is a player (hurtFrom ≥ 0), and ReadRemote turns a missing source into -1.
        if (hurtFrom >= -1) { w.Write((uint)Math.Max(0, Math.Min(15, hurtStrength)), 4); w.Bool(hurtFrom >= 0); if (hurtFrom >= 0) w.Write((uint)hurtFrom, 6); }
        // HoldsCodec is told whether a hurt was sent, through the same hurtFrom ≥ -1 test as the
        // hurt flag above.
        Vellevan.Net.HoldsCodec.WriteRemote(w, s.OffHand, s.Guarding, healthBar, hurtFrom >= -1, critical, blocked);
        Vellevan.Net.RidingCodec.WriteRemote(w, in s);
        Vellevan.Net.PlatformsCodec.WriteRemote(w, s.Motion.OnPlatform, platformLess);
        Vellevan.Net.EquipCodec.WriteRemote(w, s.Equipped);
        Vellevan.Net.ControlsCodec.WriteRemote(w, controls, s.Motion.Flying, told);
    }

    public static RemoteState ReadRemote(BitReader r, int told = Controls.Count) {
        // Positions are shifted back by eight bits into longs. HurtFrom starts at -1 and keeps
        // that value unless a hurt with a player source arrives.
        var p = new RemoteState { Id = r.Byte(),
            X = (long)r.Signed(AcrossBits) << 8, Y = (long)r.Signed(20) << 8, Z = (long)r.Signed(AcrossBits) << 8,
            Yaw = (ushort)r.Read(12), Pitch = (short)r.Signed(12), Grounded = r.Bool(), Sneaking = r.Bool(),
            Item = (byte)r.Read(8), Swings = (byte)r.Read(3), Hurts = (byte)r.Read(3), Draw = (byte)r.Read(4), Worn = (byte)r.Read(8),
            Swimming = r.Bool(), HurtFrom = -1 };
        // Struck and Hurt are set only by their flag bits, so a remote with no event this tick
        // keeps both false.
        if (r.Bool()) { p.Struck = true; p.Attack = (byte)r.Read(3); p.Strength = (byte)r.Read(4); }
        if (r.Bool()) { p.Hurt = true; p.HurtStrength = (byte)r.Read(4); p.HurtFrom = r.Bool() ? (sbyte)r.Read(6) : (sbyte)-1; }
        Vellevan.Net.HoldsCodec.ReadRemote(r, ref p);
        // Each sibling reader after HoldsCodec runs only while the stream has not overrun.
        if (!r.Overrun) (p.Mount, p.Seat) = Vellevan.Net.RidingCodec.ReadRemote(r);
        if (!r.Overrun) Vellevan.Net.PlatformsCodec.ReadRemote(r, ref p);
        if (!r.Overrun) p.Equipped = Vellevan.Net.EquipCodec.ReadRemote(r);
        if (!r.Overrun) Vellevan.Net.ControlsCodec.ReadRemote(r, ref p, told);
        return p;
    }

    /// The sender's own remaining and greatest health, in units of 0.1, rounded up.
    public static void WriteHealth(BitWriter w, bool has, double health, double most) {
        w.Bool(has);
        if (!has) return;
        // When health times ten lands a hair above a whole number through floating-point error,
        // subtracting 1e-9 keeps Ceiling from adding one. A real fraction still rounds up: 7.23
        // sends 73. Both values are clamped to 0..100000 tenths.
        w.VarUInt((uint)Math.Max(0, Math.Min(100000, Math.Ceiling(health * 10 - 1e-9))));
        w.VarUInt((uint)Math.Max(0, Math.Min(100000, Math.Ceiling(most * 10 - 1e-9))));
    }

    // -- Arrows. A shot carries its flight; a stop says how many steps it flew and what it hit.

    public static void WriteArrow(BitWriter w, in ArrowNews a, uint tick) {
        // The first bit tells a stop from a shot. Both kinds carry the arrow id and its position,
        // with y in 24 bits rather than the 20 used for players.
        w.Bool(a.Kind == ArrowNewsKind.Stopped);
        w.Write(a.Id, 16);
        var f = a.Flight;
        w.Signed(Fix.Small(f.X >> 8), AcrossBits); w.Signed(Fix.Small(f.Y >> 8), 24); w.Signed(Fix.Small(f.Z >> 8), AcrossBits);
        if (a.Kind == ArrowNewsKind.Shot) {
            // The shot's age is sent as tick*16 - Born, clamped to 0..1,000,000, so Born counts
            // sixteenths of a tick. ReadArrow subtracts the age from its own tick*16. Example:
            // tick 50 and Born 780 send 20, and a reader at tick 50 turns that back into 780.
            w.Byte(a.Shooter); w.Write(a.Item, ItemIdBits); w.VarUInt((uint)Math.Max(0L, Math.Min(1000000L, (long)tick * 16 - a.Born)));
            // Velocities drop eight bits into 20 signed bits each, and ReadArrow shifts them back
            // as ints.
            w.Signed(Fix.Small(f.VX >> 8), 20); w.Signed(Fix.Small(f.VY >> 8), 20); w.Signed(Fix.Small(f.VZ >> 8), 20);
        } else {
            // A stop sends the number of steps the arrow flew, floored at 0, and a two-bit end. A
            // player hit adds the id of the player struck.
            w.VarUInt((uint)Math.Max(0, a.Steps));
            w.Write((byte)a.End, 2);
            if (a.End == ArrowEnd.Player) w.Byte(a.Hit);
        }
    }

    public static ArrowNews ReadArrow(BitReader r, uint tick) {
        // The first bit decides the kind exactly as WriteArrow chose it: true is a stop and false
        // is a shot.
        var a = new ArrowNews { Kind = r.Bool() ? ArrowNewsKind.Stopped : ArrowNewsKind.Shot, Id = (ushort)r.Read(16) };
        a.Flight.X = (long)r.Signed(AcrossBits) << 8; a.Flight.Y = (long)r.Signed(24) << 8; a.Flight.Z = (long)r.Signed(AcrossBits) << 8;
        if (a.Kind == ArrowNewsKind.Shot) {
            // The age is capped at 1,000,000 and Born is floored at 0, so a reader whose tick*16
            // is smaller than the age gets Born 0.
            a.Shooter = r.Byte(); a.Item = (byte)r.Read(ItemIdBits); a.Born = (uint)Math.Max(0L, (long)tick * 16 - Math.Min(1000000u, r.VarUInt()));
            a.Flight.VX = r.Signed(20) << 8; a.Flight.VY = r.Signed(20) << 8; a.Flight.VZ = r.Signed(20) << 8;
            return a;
        }
        // Steps are capped at 100000 on read.
        a.Steps = (int)Math.Min(100000u, r.VarUInt());
        a.End = (ArrowEnd)r.Read(2);
        if (a.End == ArrowEnd.Player) a.Hit = r.Byte();
        return a;
    }

    // -- Changes to the world, one op at a time.

    public static void WriteOp(BitWriter w, in BlockOp op) {
        // The op kind goes in four bits, followed by a body chosen by kind. ReadOp switches on the
        // same kind and reads the same body.
        w.Write((byte)op.Kind, 4);
        switch (op.Kind) {
            case OpKind.Platform: PlatformsCodec.WriteChange(w, in op); return;
            case OpKind.Screen: ScreensCodec.WriteChange(w, in op); return;
            case OpKind.Fuse: WriteCell(w, op.Cell); w.UInt(op.GoesAt); return;
            // The zone index is written as a byte ahead of ZoneCodec's body, and ReadOp hands that
            // byte to ZoneCodec.ReadChange.
            case OpKind.Zone: w.Byte((byte)op.Zone); ZoneCodec.WriteChange(w, in op); return;
            case OpKind.Rules: w.Bool(op.Building); w.Bool(op.InPlay); return;
            case OpKind.Thing:
                // A removed thing sends only its id and the gone bit.
                w.Write(op.Thing.Id, 16); w.Bool(op.Gone);
                if (!op.Gone) WriteThing(w, in op.Thing);
                return;
            case OpKind.Animal:
                w.Write(op.Animal.Id, AnimalIdBits); w.Bool(op.Gone);
                if (op.Gone) return;
                // A live animal sends Placed before its full state; a gone one stops after the
                // gone bit.
                w.Bool(op.Placed); WriteAnimal(w, in op.Animal);
                return;
            case OpKind.Piece: WritePiece(w, op.Piece); return;
            case OpKind.Label: WordsCodec.WriteLabelChange(w, in op); return;
            default:
                // Every other kind is a plain cell change: the cell, the 64-bit value, the placed
                // flag and the player who made it. That player's sequence follows only when the
                // player is not Nobody.
                WriteCell(w, op.Cell); w.VarULong(op.Value); w.Bool(op.Placed);
                w.Byte(op.By); if (op.By != Nobody) w.UInt(op.BySeq);
                return;
        }
    }

    public static BlockOp ReadOp(BitReader r, IReadOnlyList<TextDef> texts = null) {
        var kind = (OpKind)r.Read(4);
        // Platform and Screen are dispatched before the range check below, so only the other kinds
        // are held to 9 or less.
        if (kind == OpKind.Platform) return PlatformsCodec.ReadChange(r);
        if (kind == OpKind.Screen) return ScreensCodec.ReadChange(r);
        // An unknown kind refuses the stream and returns a Rules op owned by Nobody, so the caller
        // still receives a value.
        if ((int)kind > 9) { r.Refuse(); return new BlockOp { Kind = OpKind.Rules, By = Nobody }; }
        if (kind == OpKind.Label) return WordsCodec.ReadLabelChange(r, texts);
        if (kind == OpKind.Fuse) return new BlockOp { Kind = kind, Cell = ReadCell(r), GoesAt = r.UInt(), By = Nobody };
        if (kind == OpKind.Zone) return ZoneCodec.ReadChange(r, r.Byte());
        if (kind == OpKind.Rules) return new BlockOp { Kind = kind, Building = r.Bool(), InPlay = r.Bool(), By = Nobody };
        if (kind == OpKind.Thing) {
            ushort id = (ushort)r.Read(16);
            bool gone = r.Bool();
            // A gone thing is rebuilt with Kind -1 and Carrier Nobody, because nothing else about
            // it was sent.
            var thing = gone ? new ThingState { Id = id, Kind = -1, Carrier = Nobody } : ReadThing(r, id);
            return new BlockOp { Kind = kind, Thing = thing, Gone = gone, By = Nobody };
        }
        if (kind == OpKind.Animal) {
            ushort id = (ushort)r.Read(AnimalIdBits);
            // A gone animal is given only its id and Carrier Nobody.
            if (r.Bool()) return new BlockOp { Kind = kind, Animal = new AnimalState { Id = id, Carrier = Nobody }, Gone = true, By = Nobody };
            bool placed = r.Bool();
            return new BlockOp { Kind = kind, Animal = ReadAnimal(r, id), Placed = placed, By = Nobody };
        }
        if (kind == OpKind.Piece) return new BlockOp { Kind = kind, Piece = ReadPiece(r), By = Nobody };
        // The plain cell change reads cell, value and placed flag in WriteOp's order, and By
        // decides whether a 32-bit BySeq follows.
        var op = new BlockOp { Cell = ReadCell(r), Value = r.VarULong() };
        op.Placed = r.Bool();
        op.By = r.Byte();
        if (op.By != Nobody) op.BySeq = r.UInt();
        return op;
    }

    static void WriteThing(BitWriter w, in ThingState t) {
        // A negative Kind marks a thing that is an item. It sends the item id in place of the
        // five-bit kind, and ReadThing restores Kind -1.
        w.Bool(t.Kind < 0);
        if (t.Kind < 0) w.Write(t.Item, ItemIdBits); else w.Write((uint)t.Kind, 5);
        // Count is floored at 0 here, and ReadThing caps it at 1,000,000.
        w.VarUInt((uint)Math.Max(0, t.Count));
        w.Signed(Fix.Small(t.X >> 8), AcrossBits); w.Signed(Fix.Small(t.Y >> 8), 20); w.Signed(Fix.Small(t.Z >> 8), AcrossBits);
        w.Byte(t.Carrier);
    }

    static ThingState ReadThing(BitReader r, ushort id) {
        var t = new ThingState { Id = id };
        if (r.Bool()) { t.Kind = -1; t.Item = (byte)r.Read(ItemIdBits); } else t.Kind = (int)r.Read(5);
        t.Count = (int)Math.Min(1000000u, r.VarUInt());
        t.X = (long)r.Signed(AcrossBits) << 8; t.Y = (long)r.Signed(20) << 8; t.Z = (long)r.Signed(AcrossBits) << 8;
        t.Carrier = r.Byte();
        return t;
    }

    public static void WriteThings(BitWriter w, IReadOnlyList<ThingState> things) {
        // A count, then each thing's 16-bit id and body. ReadThings stops after 4096 entries or on
        // overrun.
        w.VarUInt((uint)things.Count);
        foreach (var t in things) { w.Write(t.Id, 16); WriteThing(w, in t); }
    }

    public static List<ThingState> ReadThings(BitReader r) {
        var things = new List<ThingState>();
        int n = (int)r.VarUInt();
        for (int i = 0; i < n && i < 4096 && !r.Overrun; i++) { ushort id = (ushort)r.Read(16); things.Add(ReadThing(r, id)); }
        return things;
    }

    static void WriteAnimal(BitWriter w, in AnimalState a) {
        // Kind is floored at 0 and sent in ten bits.
        w.Write((uint)Math.Max(0, a.Kind), 10);
        w.Signed(Fix.Small(a.X >> 8), AcrossBits); w.Signed(Fix.Small(a.Y >> 8), 20); w.Signed(Fix.Small(a.Z >> 8), AcrossBits);
        w.Write(a.Yaw, 12); w.Bool(a.Grounded); w.Byte(a.Carrier);
        // Only the low 24 colour bits of a tint are sent.
        w.Bool(a.Tint != 0); if (a.Tint != 0) w.Write(a.Tint & 0xFFFFFF, 24);
        // Flinches and calls keep only their low three bits, so they behave as counters that wrap
        // at 8.
        w.Write(a.Flinches & 7u, 3); w.Write(a.Calls & 7u, 3);
        w.Bool(a.Asleep);
        // The activity goes in three bits, and ReadAnimal refuses any value above 4.
        w.Write((uint)a.Doing & 7u, 3);
        w.Bool(a.Flying);
        w.Bool(a.Playing > 0);
        if (a.Playing > 0) {
            // A playing animal sends its clip as Playing - 1, the 32-bit start, and Rounds - 1 in
            // seven bits; Rounds 0 sends 0, the same as Rounds 1. Example: Playing 5 and Rounds 3
            // send 4 and 2, which ReadAnimal turns back into 5 and 3.
            w.VarUInt((uint)(a.Playing - 1)); w.UInt(a.PlayedAt); w.Write((uint)(Math.Max(0, a.Rounds - 1) & 127), 7);
            BreathCodec.WriteAim(w, in a.PlayAim, true);
        }
        HoldsCodec.WriteAnimal(w, in a);
        // LightsOff rides last, after HoldsCodec's part, and only when it is nonzero.
        w.Bool(a.LightsOff != 0); if (a.LightsOff != 0) w.Write(a.LightsOff, 8);
    }

    static AnimalState ReadAnimal(BitReader r, ushort id) {
        var a = new AnimalState { Id = id, Kind = (int)r.Read(10) };
        a.X = (long)r.Signed(AcrossBits) << 8; a.Y = (long)r.Signed(20) << 8; a.Z = (long)r.Signed(AcrossBits) << 8;
        a.Yaw = (ushort)r.Read(12); a.Grounded = r.Bool(); a.Carrier = r.Byte();
        // The reader sets bit 24 so that a sent tint of 0 (black) stays nonzero. Zero means "no
        // tint", and WriteAnimal sends the colour only when the tint is nonzero.
        if (r.Bool()) a.Tint = 0x1000000u | r.Read(24);
        a.Flinches = (byte)r.Read(3); a.Calls = (byte)r.Read(3);
        a.Asleep = r.Bool();
        uint doing = r.Read(3);
        // Values 5..7 refuse the stream, and the stored activity is capped at 4 either way.
        if (doing > 4) r.Refuse();
        a.Doing = (AnimalMove)Math.Min(doing, 4u);
        a.Flying = r.Bool();
        if (r.Bool()) {
            uint clip = r.VarUInt();
            // A clip of 20000 or more refuses the stream, and Playing is capped at 20001 in any
            // case.
            if (clip >= 20000) r.Refuse();
            a.Playing = (int)Math.Min(clip, 20000u) + 1;
            a.PlayedAt = r.UInt();
            // Seven bits plus one gives 1..128, and more than 100 rounds refuses the stream.
            a.Rounds = (byte)(r.Read(7) + 1);
            if (a.Rounds > 100) r.Refuse();
            a.PlayAim = BreathCodec.ReadAim(r, true, true);
        }
        HoldsCodec.ReadAnimal(r, ref a);
        // LightsOff is read only when there has been no overrun; otherwise it stays 0.
        if (!r.Overrun && r.Bool()) a.LightsOff = (byte)r.Read(8);
        return a;
    }

    public static void WriteAnimals(BitWriter w, IReadOnlyList<AnimalState> animals) {
        // Same layout as WriteThings, but with 14-bit ids. ReadAnimals refuses any count over
        // 16384.
        w.VarUInt((uint)animals.Count);
        foreach (var a in animals) { w.Write(a.Id, AnimalIdBits); WriteAnimal(w, in a); }
    }

    public static List<AnimalState> ReadAnimals(BitReader r) {
        var animals = new List<AnimalState>();
        uint n = r.VarUInt();
        // An oversized count refuses the stream and returns an empty list without reading any
        // animal.
        if (n > 16384) { r.Refuse(); return animals; }
        for (int i = 0; i < n && !r.Overrun; i++) { ushort id = (ushort)r.Read(AnimalIdBits); animals.Add(ReadAnimal(r, id)); }
        return animals;
    }

    public static void WriteAnimalPlace(BitWriter w, ushort id, int x, int y, int z, byte yaw, bool grounded) {
        // The caller passes coordinates already shifted down by AnimalPlaceShift and a yaw in
        // 256ths of a turn; only the reader shifts them back. Example: a yaw byte of 64 becomes 64
        // << 4 = 1024 of the 4096-step yaw, which is a quarter turn.
        w.Write(id, AnimalIdBits);
        w.Signed(x, AnimalAcrossBits); w.Signed(y, 15); w.Signed(z, AnimalAcrossBits);
        w.Byte(yaw); w.Bool(grounded);
    }

    /// <summary>
    /// Positions come back multiplied by 2^11, so their low eleven bits are zero. Carrier is set to
    /// Nobody because this update does not carry one.
    /// </summary>
    public static AnimalState ReadAnimalPlace(BitReader r) => new AnimalState { Id = (ushort)r.Read(AnimalIdBits),
        X = (long)r.Signed(AnimalAcrossBits) << AnimalPlaceShift, Y = (long)r.Signed(15) << AnimalPlaceShift, Z = (long)r.Signed(AnimalAcrossBits) << AnimalPlaceShift,
        Yaw = (ushort)(r.Byte() << AnimalYawShift), Grounded = r.Bool(), Carrier = Nobody };

    // -- The map: a recipe plus the cells changed since it was laid, or plain runs of values.

    static void ZigZag(BitWriter w, int v) => w.VarUInt((uint)((v << 1) ^ (v >> 31)));
    /// <summary>
    /// Zigzag maps signed values to unsigned ones so that small magnitudes stay short as VarUInts:
    /// 0→0, -1→1, 1→2, -2→3. This reader undoes the mapping; for example 3 gives 1 ^ -1 = -2.
    /// </summary>
    static int ZigZag(BitReader r) { uint u = r.VarUInt(); return (int)(u >> 1) ^ -(int)(u & 1); }
    /// <summary>
    /// The long versions use the same mapping over 64 bits, with a shift of 63.
    /// </summary>
    static void ZigZagLong(BitWriter w, long v) => w.VarULong((ulong)((v << 1) ^ (v >> 63)));
    static long ZigZagLong(BitReader r) { ulong u = r.VarULong(); return (long)(u >> 1) ^ -(long)(u & 1); }

    public static void WriteWorld(BitWriter w, World world) {
        // The sizes come first because ReadWorld builds the World from them before it reads
        // anything else.
        w.VarUInt((uint)world.SizeX); w.VarUInt((uint)world.SizeY); w.VarUInt((uint)world.SizeZ);
        // The recipe form is used only when the world keeps its changes; otherwise every cell is
        // sent as runs.
        var recipe = world.ChangesKept ? world.Recipe : null;
        w.Bool(recipe != null);
        if (recipe != null) {
            WriteRecipe(w, recipe);
            // The fingerprint of the world as built from the recipe lets the reader notice when
            // its own build came out differently.
            w.UInt(world.BuiltFingerprint);
            var touched = new List<Cell>(world.Touched);
            w.VarUInt((uint)touched.Count);
            var before = default(Cell);
            // Each touched cell is sent as a zigzagged difference from the previous one, starting
            // from (0,0,0), followed by its full value. ReadWorld applies the cells in the same
            // sequence.
            foreach (var c in touched) { WriteCellDelta(w, c, before); before = c; w.VarULong(world.Value(c)); }
            WriteWholePieces(w, world);
        } else {
            // Runs of equal values, x fastest, then z, then y.
            ulong value = world.Value(0, 0, 0);
            // The run starts at 0 with the value of the first cell, so the first iteration only
            // counts that cell. A run is cut at uint.MaxValue so that its count fits the VarUInt.
            // Example: values A A B along x write (A,2) when B arrives, and B then starts a new
            // run of 1.
            long run = 0;
            for (int y = 0; y < world.SizeY; y++)
                for (int z = 0; z < world.SizeZ; z++)
                    for (int x = 0; x < world.SizeX; x++) {
                        ulong v = world.Value(x, y, z);
                        if (v == value && run < uint.MaxValue) run++;
                        else { w.VarULong(value); w.VarUInt((uint)run); value = v; run = 1; }
                    }
            // The last run is written after the loop, because inside the loop a run is written
            // only when a different value ends it.
            w.VarULong(value); w.VarUInt((uint)run);
        }
        // The placed cells, zones, marks, keepers and effects follow either map form, in the order
        // ReadWorld reads them.
        w.VarUInt((uint)world.Placed.Count);
        foreach (var c in world.Placed) WriteCell(w, c);
        w.Byte((byte)world.Zones.Count);
        // A zone sends its bounds, four-bit effects, signed team and air change before ZoneCodec's
        // own fields.
        foreach (var z in world.Zones) { WriteCell(w, z.Min); WriteCell(w, z.Max); w.Write((uint)z.Effects, 4); w.Signed(z.Team, 6); WriteAir(w, z.Air); ZoneCodec.WriteZone(w, z); }
        w.Byte((byte)world.Marks.Count);
        foreach (var m in world.Marks) { WriteCell(w, m.Cell); w.VarUInt(m.Block); w.Signed(m.Team, 6); w.Bool(m.Usable); }
        w.Write((uint)world.Keepers.Count, 5);
        // A keeper sends its name, exact position, 12-bit yaw, look and four-bit menu.
        foreach (var k in world.Keepers) { w.String(k.Name); w.Place(k.X); w.Place(k.Y); w.Place(k.Z); w.Write(k.Yaw, 12); w.String(k.Look); w.Write((uint)k.Menu, 4); }
        // At most 128 effects are sent, and the count is clamped to match the loop.
        w.Write((uint)Math.Min(128, world.Effects.Count), 8);
        for (int i = 0; i < world.Effects.Count && i < 128; i++) { var e = world.Effects[i]; w.Write((uint)e.Kind, 6); w.Place(e.X); w.Place(e.Y); w.Place(e.Z); }
        WordsCodec.WriteLabels(w, world.Labels);
        HoldsCodec.WriteKeepers(w, world);
        PlatformsCodec.WriteWorld(w, world);
        ScreensCodec.WriteWorld(w, world);
        // NoSky is the last field, after the platform and screen tables.
        w.Bool(world.NoSky);
    }

    public static World ReadWorld(BitReader r, Definitions defs) {
        int sizeX = (int)r.VarUInt(), sizeY = (int)r.VarUInt(), sizeZ = (int)r.VarUInt();
        // The world is created at the sent size before any map data is applied to it.
        var world = new World(sizeX, sizeY, sizeZ, defs);
        if (r.Bool()) {
            var recipe = ReadRecipe(r, defs, sizeX, sizeZ);
            world.Recipe = recipe;
            // A recipe with terrain is made lazy; any other recipe is laid in full now. Either
            // way, this happens before world.TrackChanges is called and before the changed cells
            // below are applied on top.
            if (recipe.Terrain != null) world.MakeLazy(recipe); else recipe.LayAll(world);
            uint fingerprint = r.UInt();
            world.TrackChanges();
            // A zero fingerprint skips the comparison. Otherwise Mismatch records whether this
            // side's build differs from the sender's.
            world.Mismatch = fingerprint != 0 && world.BuiltFingerprint != fingerprint;
            int changed = (int)r.VarUInt();
            var before = default(Cell);
            // Changed cells are decoded against the previous cell exactly as WriteWorld encoded
            // them.
            for (int i = 0; i < changed && !r.Overrun; i++) { var c = ReadCellDelta(r, before); before = c; world.SetMap(c.X, c.Y, c.Z, r.VarULong()); }
            ReadWholePieces(r, world);
        } else ReadRuns(r, world);
        int placed = (int)r.VarUInt();
        for (int i = 0; i < placed && !r.Overrun; i++) world.MarkPlaced(ReadCell(r));
        // The counts below are bounded by their field widths or by explicit caps (64 marks, 16
        // keepers, 128 effects), and each loop stops on overrun.
        int zones = r.Byte();
        for (int i = 0; i < zones && !r.Overrun; i++) {
            // Object initializers run top to bottom, so the zone's fields are read in the order
            // WriteWorld wrote them.
            var z = new Zone { Min = ReadCell(r), Max = ReadCell(r), Effects = (ZoneEffect)r.Read(4), Team = r.Signed(6), Air = ReadAir(r) };
            ZoneCodec.ReadZone(r, z, defs, world);
            world.Zones.Add(z);
        }
        int marks = r.Byte();
        for (int i = 0; i < marks && i < 64 && !r.Overrun; i++)
            world.Marks.Add(new Mark { Cell = ReadCell(r), Block = (ushort)Math.Min(65535u, r.VarUInt()), Team = r.Signed(6), Usable = r.Bool() });
        int keepers = (int)r.Read(5);
        for (int i = 0; i < keepers && i < 16 && !r.Overrun; i++)
            world.Keepers.Add(new Keeper { Name = r.String(), X = r.Place(), Y = r.Place(), Z = r.Place(), Yaw = (ushort)r.Read(12), Look = r.String(), Menu = (int)r.Read(4) });
        int effects = (int)r.Read(8);
        for (int i = 0; i < effects && i < 128 && !r.Overrun; i++)
            world.Effects.Add(new PlacedEffect { Kind = (int)r.Read(6), X = r.Place(), Y = r.Place(), Z = r.Place() });
        // The tail (labels, keeper extras, platforms, screens, NoSky) is read in the order
        // WriteWorld wrote it. The last three are read only when there has been no overrun.
        WordsCodec.ReadLabels(r, world.Labels, defs.Texts);
        HoldsCodec.ReadKeepers(r, world);
        if (!r.Overrun) PlatformsCodec.ReadWorld(r, world);
        if (!r.Overrun) ScreensCodec.ReadWorld(r, world);
        if (!r.Overrun) world.NoSky = r.Bool();
        return world;
    }

    // Runs in the order they were written; a run of empty cells only moves the cursor.
    static void ReadRuns(BitReader r, World world) {
        // done counts the cells consumed so far. The cursor x, y, z walks in the written order: x
        // fastest, then z, then y.
        long total = world.CellCount, done = 0;
        int x = 0, y = 0, z = 0;
        while (done < total && !r.Overrun) {
            ulong value = r.VarULong();
            long run = r.VarUInt();
            // A zero run, or a run that would pass the world's cell count, throws
            // InvalidDataException, which stops the whole world read.
            if (run <= 0 || done + run > total) throw new InvalidDataException("bad world data");
            done += run;
            if (value == 0) {
                // Skipping converts the cursor to a linear index, adds the run and converts back.
                // Example: SizeX 4, SizeZ 3 and a cursor at x 2, z 1, y 0 give index 6. A run of 7
                // gives 13, so x = 1, z = 3 % 3 = 0 and y = 13 / 12 = 1.
                long at = x + world.SizeX * (z + (long)world.SizeZ * y) + run;
                x = (int)(at % world.SizeX);
                z = (int)(at / world.SizeX % world.SizeZ);
                y = (int)(at / ((long)world.SizeX * world.SizeZ));
            } else {
                // The value is normalized and turned into a stored form once per run, then written
                // into each cell as the cursor advances.
                ushort form = world.FormOf(world.Normal(value));
                for (long i = 0; i < run; i++) {
                    world.SetStored(x, y, z, form);
                    if (++x >= world.SizeX) { x = 0; if (++z >= world.SizeZ) { z = 0; y++; } }
                }
            }
        }
    }

    public static void WritePiece(BitWriter w, SavedPiece p) {
        // Piece coordinates are unsigned. ReadPiece refuses an x or z of 4096 or more and a y of
        // 64 or more.
        w.VarUInt((uint)p.X); w.VarUInt((uint)p.Y); w.VarUInt((uint)p.Z);
        var placed = p.Placed ?? Array.Empty<ushort>();
        w.VarUInt((uint)placed.Length);
        // Each placed position is a 12-bit index inside the piece, so indices run 0..4095. A null
        // list sends a count of zero.
        foreach (ushort at in placed) w.Write(at, 12);
        var packed = p.Packed ?? Array.Empty<byte>();
        // The packed bytes are length-prefixed, and ReadPiece refuses more than 1048576 of them.
        w.VarUInt((uint)packed.Length);
        w.Bytes(packed, 0, packed.Length);
    }

    public static SavedPiece ReadPiece(BitReader r) {
        var p = new SavedPiece { X = (int)r.VarUInt(), Y = (int)r.VarUInt(), Z = (int)r.VarUInt() };
        // On a refusal the piece is returned as filled so far, without its remaining fields being
        // read.
        if (p.X >= 4096 || p.Z >= 4096 || p.Y >= 64) { r.Refuse(); return p; }
        uint placed = r.VarUInt();
        if (placed > 4096) { r.Refuse(); return p; }
        p.Placed = new ushort[placed];
        for (int i = 0; i < placed && !r.Overrun; i++) p.Placed[i] = (ushort)r.Read(12);
        uint packed = r.VarUInt();
        if (packed > 1048576) { r.Refuse(); return p; }
        // A null from Bytes is replaced by an empty array.
        p.Packed = r.Bytes((int)packed) ?? Array.Empty<byte>();
        return p;
    }

    static void WriteWholePieces(BitWriter w, World world) {
        // The keys are sorted so that the pieces go out in ascending key order.
        var keys = new List<long>(world.WholePieces.Keys);
        keys.Sort();
        w.VarUInt((uint)keys.Count);
        // With no pieces, only the zero count is written and no placed map is built.
        if (keys.Count == 0) return;
        var placedByPiece = world.PlacedByPiece();
        // The form values and the 4096-entry form buffer are made when the first piece needs
        // repacking and then reused. PieceForms overwrites the buffer for each piece.
        ulong[] values = null;
        ushort[] forms = null;
        foreach (long key in keys) {
            var whole = world.WholePieces[key];
            var piece = new SavedPiece { X = Worlds.PieceX(key), Y = Worlds.PieceY(key), Z = Worlds.PieceZ(key), Packed = whole.Packed };
            // A piece is repacked from the live world when it has changed or has never had packed
            // bytes; otherwise its stored bytes are sent unchanged.
            if (whole.Changed || piece.Packed == null) {
                if (values == null) values = world.FormValues();
                if (forms == null) forms = new ushort[4096];
                world.PieceForms(piece.X, piece.Y, piece.Z, forms);
                piece.Packed = SaveCodec.PackPiece(forms, values);
            }
            // Placed positions come from a per-piece map built once for all pieces, and a piece
            // with no entry sends none.
            if (placedByPiece.TryGetValue(key, out var placed)) piece.Placed = placed.ToArray();
            WritePiece(w, piece);
        }
    }

    static void ReadWholePieces(BitReader r, World world) {
        uint n = r.VarUInt();
        // More than 1048576 pieces refuses the stream, and a count of zero leaves the world's
        // Overlay untouched.
        if (n > 1048576) { r.Refuse(); return; }
        if (n == 0) return;
        var table = new PieceTable();
        // A piece read during an overrun is not added. The finished table becomes the world's
        // Overlay.
        for (int i = 0; i < n && !r.Overrun; i++) { var p = ReadPiece(r); if (!r.Overrun) table.Add(p); }
        world.Overlay = table;
    }

    static void WriteCellDelta(BitWriter w, Cell c, Cell before) {
        // Cells are sent as zigzagged differences on each axis, so cells close to the previous one
        // give small numbers.
        ZigZag(w, c.X - before.X); ZigZag(w, c.Y - before.Y); ZigZag(w, c.Z - before.Z);
    }
    static Cell ReadCellDelta(BitReader r, Cell before) =>
        new Cell(before.X + ZigZag(r), before.Y + ZigZag(r), before.Z + ZigZag(r));

    public static void WriteRecipe(BitWriter w, MapRecipe recipe) {
        // The terrain flag comes first, and ReadRecipe reads the terrain before the steps.
        w.Bool(recipe.Terrain != null);
        if (recipe.Terrain != null) WriteTerrain(w, recipe.Terrain);
        w.VarUInt((uint)recipe.Steps.Count);
        foreach (var s in recipe.Steps) {
            // Each step is a kind byte followed by a body, and ReadRecipe throws on any kind it
            // does not know.
            w.Byte((byte)s.Kind);
            switch (s.Kind) {
                case MapRecipe.StepKind.Fill:
                    // Fill corners and island shape numbers are signed and zigzagged, while the
                    // island's blocks go as plain VarUInts.
                    ZigZag(w, s.X0); ZigZag(w, s.Y0); ZigZag(w, s.Z0);
                    ZigZag(w, s.X1); ZigZag(w, s.Y1); ZigZag(w, s.Z1);
                    w.VarULong(s.Value);
                    break;
                case MapRecipe.StepKind.Island:
                    ZigZag(w, s.Cx); ZigZag(w, s.Cz); ZigZag(w, s.Rx); ZigZag(w, s.Rz); ZigZag(w, s.Top);
                    w.VarUInt(s.Surface); w.VarUInt(s.Under); w.VarUInt(s.Core);
                    break;
                case MapRecipe.StepKind.Cells:
                    w.VarUInt((uint)s.Cells.Count);
                    var before = default(Cell);
                    // A Cells step delta-codes its cells from (0,0,0), and the chain starts again
                    // for each step.
                    foreach (var c in s.Cells) { var cell = new Cell(c.X, c.Y, c.Z); WriteCellDelta(w, cell, before); before = cell; w.VarULong(c.Value); }
                    break;
            }
        }
    }

    public static MapRecipe ReadRecipe(BitReader r, Definitions defs, int sizeX, int sizeZ) {
        var recipe = new MapRecipe();
        if (r.Bool()) recipe.Terrain = ReadTerrain(r, sizeX, sizeZ);
        int count = (int)r.VarUInt();
        for (int s = 0; s < count && !r.Overrun; s++) {
            switch ((MapRecipe.StepKind)r.Byte()) {
                case MapRecipe.StepKind.Fill:
                    int x0 = ZigZag(r), y0 = ZigZag(r), z0 = ZigZag(r), x1 = ZigZag(r), y1 = ZigZag(r), z1 = ZigZag(r);
                    recipe.Fill(x0, y0, z0, x1, y1, z1, r.VarULong());
                    break;
                case MapRecipe.StepKind.Island:
                    int cx = ZigZag(r), cz = ZigZag(r), rx = ZigZag(r), rz = ZigZag(r), top = ZigZag(r);
                    recipe.Island(cx, cz, rx, rz, top, (ushort)r.VarUInt(), (ushort)r.VarUInt(), (ushort)r.VarUInt());
                    break;
                case MapRecipe.StepKind.Cells:
                    int n = (int)r.VarUInt();
                    var prev = default(Cell);
                    // Only the initial capacity is capped at 65536; the loop still reads all n
                    // entries, and the list grows as the cells arrive.
                    var cells = new System.Collections.Generic.List<MapRecipe.CellValue>(Math.Min(n, 65536));
                    for (int i = 0; i < n && !r.Overrun; i++) {
                        var c = ReadCellDelta(r, prev); prev = c;
                        cells.Add(new MapRecipe.CellValue { X = c.X, Y = c.Y, Z = c.Z, Value = r.VarULong() });
                    }
                    recipe.AddCells(cells);
                    break;
                default: throw new InvalidDataException("bad map description");
            }
        }
        return recipe;
    }

    static void WriteTerrain(BitWriter w, Terrain t) {
        // The height and bottom formulas go as text along with the seed. ReadTerrain holds the
        // text back and parses it only after the parts the formulas may name have been read.
        w.String(t.Height.Text); w.UInt(t.Height.Seed);
        w.Bool(t.Bottom != null); if (t.Bottom != null) w.String(t.Bottom.Text);
        w.Byte((byte)t.Step);
        // A water height formula is flagged by -1 in place of the water level.
        ZigZag(w, t.WaterHeight == null ? t.Water : -1);
        // With a water formula, the ceiling follows the text, and ReadTerrain rejects a ceiling of
        // 1024 or more.
        if (t.WaterHeight != null) { w.String(t.WaterHeight.Text); w.VarUInt((uint)t.WaterCeiling); }
        w.VarUInt(t.WaterKind);
        w.VarUInt((uint)t.Rules.Count);
        // Ground rules send their test, height and kind here; their where-formulas wait until
        // after the trees.
        foreach (var r in t.Rules) { w.Byte((byte)r.Test); ZigZagLong(w, r.Height); w.VarUInt(r.Kind); }
        w.VarUInt(t.Under);
        w.VarUInt(t.Deep);
        w.VarUInt((uint)t.UnderDepth);
        w.VarUInt((uint)t.Levels.Count);
        foreach (var l in t.Levels) { ZigZag(w, l.X); ZigZag(w, l.Z); ZigZag(w, l.Radius); ZigZag(w, l.Height); }
        w.VarUInt((uint)t.Grows.Count);
        foreach (var g in t.Grows) {
            // Grow rules send their fixed fields and pattern here. Their tree and where-formula
            // come later, after the trees, in the same rule order.
            w.VarUInt(g.Plant); w.VarUInt((uint)g.OneIn); w.VarUInt(g.On); w.VarUInt((uint)g.Reach);
            int pn = g.Pattern?.Length ?? 0;
            w.VarUInt((uint)pn);
            for (int i = 0; i < pn; i++) { var c = g.Pattern[i]; ZigZag(w, c.X); ZigZag(w, c.Y); ZigZag(w, c.Z); w.VarULong(c.Value); }
        }
        var pics = t.Pictures;
        w.VarUInt((uint)(pics != null ? pics.Length : 0));
        // Each picture sends its width, its height and exactly width*height bytes. ReadTerrain
        // rejects more than 8 pictures or a side longer than 4096.
        if (pics != null) foreach (var p in pics) { w.VarUInt((uint)p.Width); w.VarUInt((uint)p.Height); w.Bytes(p.Values, 0, p.Width * p.Height); }
        w.VarUInt((uint)t.Parts.Count);
        // Parts and fields go as pairs of name and formula text, and the reader orders and parses
        // them.
        for (int i = 0; i < t.Parts.Count; i++) { w.String(t.PartNames[i]); w.String(t.Parts[i].Text); }
        w.VarUInt((uint)t.Fields.Count);
        for (int i = 0; i < t.Fields.Count; i++) { w.String(t.FieldNames[i]); w.String(t.Fields[i].Text); }
        w.VarUInt((uint)t.Trees.Count);
        foreach (var k in t.Trees) {
            w.String(k.Name); w.VarUInt(k.Trunk); w.VarUInt(k.Leaves);
            w.VarUInt((uint)k.HeightMin); w.VarUInt((uint)k.HeightMax); w.VarUInt((uint)k.WidthMin); w.VarUInt((uint)k.WidthMax);
            // Only a formula crown carries text, and "0" is sent when it has none.
            w.Byte((byte)k.Crown); if (k.Crown == CrownShape.Formula) w.String(k.CrownText ?? "0");
            w.VarUInt((uint)k.BranchesMin); w.VarUInt((uint)k.BranchesMax); w.VarUInt((uint)k.Gaps);
            w.VarUInt((uint)k.Lean); w.VarUInt((uint)k.Thick); w.VarUInt((uint)k.Varies);
            w.VarUInt((uint)(k.Shades?.Length ?? 0));
            if (k.Shades != null) foreach (var id in k.Shades) w.VarUInt(id);
        }
        // Each grow rule's tree is sent as its index in Trees plus one, so 0 means no tree.
        foreach (var g in t.Grows) { w.VarUInt((uint)(g.Tree == null ? 0 : t.Trees.IndexOf(g.Tree) + 1));
            w.Bool(g.Where != null); if (g.Where != null) w.String(g.Where.Text); }
        // Rule where-formulas follow in the order of t.Rules, each behind its own flag.
        foreach (var r in t.Rules) { w.Bool(r.Where != null); if (r.Where != null) w.String(r.Where.Text); }
        w.VarUInt((uint)t.Lakes.Count);
        foreach (var l in t.Lakes) { ZigZag(w, l.X); ZigZag(w, l.Z); ZigZag(w, l.Radius); ZigZag(w, l.Level); ZigZag(w, l.Depth); w.VarUInt(l.Kind); }
        // Regions and caves are both optional and come last, regions first.
        w.Bool(t.Regions != null); if (t.Regions != null) WriteRegions(w, t);
        w.Bool(t.Caves != null); if (t.Caves != null) WriteCaves(w, t.Caves);
    }

    static void WriteCaves(BitWriter w, Caves caves) {
        // First come the cave kinds, then the face, ore, fill and plant rules, each list with its
        // own count. ReadCaves throws on more than 16 entries in any of them.
        w.VarUInt((uint)caves.Kinds.Count);
        foreach (var k in caves.Kinds) {
            w.Byte((byte)k.Shape); w.VarUInt((uint)k.Size); w.VarUInt((uint)k.Every); w.VarUInt((uint)k.Width); w.VarUInt((uint)k.Radius);
            ZigZag(w, k.From); ZigZag(w, k.To); w.VarULong((ulong)k.Pillars);
            // The four optional formulas go in this fixed order: where, floor, roof, hollow.
            foreach (var f in new[] { k.Where, k.Floor, k.Roof, k.Hollow }) { w.Bool(f != null); if (f != null) w.String(f.Text); }
        }
        w.VarUInt((uint)caves.Faces.Count);
        foreach (var f in caves.Faces) { w.Byte((byte)f.On); w.VarUInt(f.Kind); w.VarULong((ulong)f.Share); w.Bool(f.Where != null); if (f.Where != null) w.String(f.Where.Text); }
        w.VarUInt((uint)caves.Ores.Count);
        foreach (var o in caves.Ores) { w.VarUInt(o.Kind); ZigZag(w, o.From); ZigZag(w, o.To); w.VarUInt((uint)o.Veins); w.VarULong((ulong)o.Share); }
        w.VarUInt((uint)caves.Fills.Count);
        foreach (var f in caves.Fills) { w.VarUInt(f.Kind); ZigZag(w, f.Below); }
        w.VarUInt((uint)caves.Plants.Count);
        foreach (var p in caves.Plants) { w.VarUInt(p.Plant); w.Byte((byte)p.On); w.VarUInt((uint)p.OneIn); w.Bool(p.Where != null); if (p.Where != null) w.String(p.Where.Text); }
        WriteAir(w, caves.Air);
        // Haze rides beside the air change.
        bool haze = caves.Air?.Haze.HasValue ?? false;
        w.Bool(haze);
        // Haze is an 8-bit share written apart from WriteAir. ReadCaves attaches it to the air
        // change and creates one if WriteAir sent none.
        if (haze) w.Write(Share(caves.Air.Haze.Value, 8), 8);
    }

    static Caves ReadCaves(BitReader r, Terrain t, uint seed, int sizeX, int sizeZ) {
        var caves = new Caves();
        int kinds = (int)r.VarUInt();
        // The limits here throw instead of refusing, so a bad cave section fails the whole read.
        if (kinds > 16) throw new InvalidDataException($"a ground has at most {16} kinds of hollow, not {kinds}");
        var caveNames = t.CaveNames;
        var whereNames = t.WhereNames;
        // Formula reads an optional formula, parses it against the given name list with this
        // terrain's seed and size, and throws if parsing fails.
        TerrainFormula Formula(IReadOnlyList<string> names) {
            if (!r.Bool()) return null;
            var f = TerrainFormula.Parse(r.String(), seed, sizeX, sizeZ, out string problem, names);
            if (f == null) throw new InvalidDataException("bad cave formula: " + problem);
            return f;
        }
        int RuleCount() {
            int n = (int)r.VarUInt();
            if (n > 16) throw new InvalidDataException($"at most {16} rules of what lies in the caves, not {n}");
            return n;
        }
        for (int i = 0; i < kinds && !r.Overrun; i++) {
            // Shape is capped at 6 and the numeric fields at 4096, or 65536 for pillars.
            var k = new CaveKind { Shape = (CaveShape)Math.Min(6, (int)r.Byte()) };
            k.Size = (int)Math.Min(4096u, r.VarUInt());
            k.Every = (int)Math.Min(4096u, r.VarUInt());
            k.Width = (int)Math.Min(4096u, r.VarUInt());
            k.Radius = (int)Math.Min(4096u, r.VarUInt());
            k.From = ZigZag(r); k.To = ZigZag(r);
            k.Pillars = (long)Math.Min(65536ul, r.VarULong());
            // Where and Hollow are parsed against the cave names, Floor and Roof against the where
            // names.
            k.Where = Formula(caveNames);
            k.Floor = Formula(whereNames);
            k.Roof = Formula(whereNames);
            k.Hollow = Formula(caveNames);
            // A Hollow-shaped kind must carry its hollow formula.
            if (k.Shape == CaveShape.Hollow && k.Hollow == null) throw new InvalidDataException("a hollow of the level's own has no formula");
            caves.Kinds.Add(k);
        }
        // RuleCount is called once per list as its loop starts, so each count is read exactly
        // where WriteCaves put it.
        for (int i = 0, n = RuleCount(); i < n && !r.Overrun; i++)
            caves.Faces.Add(new CaveFaceRule { On = (CaveFace)Math.Min(1, (int)r.Byte()), Kind = (ushort)r.VarUInt(), Share = (long)Math.Min(65536ul, r.VarULong()), Where = Formula(caveNames) });
        for (int i = 0, n = RuleCount(); i < n && !r.Overrun; i++)
            caves.Ores.Add(new OreRule { Kind = (ushort)r.VarUInt(), From = ZigZag(r), To = ZigZag(r), Veins = (int)Math.Min(64u, r.VarUInt()), Share = (long)Math.Min(65536ul, r.VarULong()) });
        for (int i = 0, n = RuleCount(); i < n && !r.Overrun; i++)
            caves.Fills.Add(new CaveFill { Kind = (ushort)r.VarUInt(), Below = ZigZag(r) });
        for (int i = 0, n = RuleCount(); i < n && !r.Overrun; i++)
            caves.Plants.Add(new CaveGrowRule { Plant = (ushort)r.VarUInt(), On = (CaveFace)Math.Min(1, (int)r.Byte()), OneIn = (int)Math.Min(1000000u, r.VarUInt()), Where = Formula(caveNames) });
        caves.Air = ReadAir(r);
        // The haze flag follows the air change. When it is set, an air change is created if needed
        // to hold the haze.
        if (r.Bool()) {
            if (caves.Air == null) caves.Air = new MoodChange();
            caves.Air.Haze = Share(r, 8);
        }
        return caves;
    }

    static void WriteRegions(BitWriter w, Terrain t) {
        var regions = t.Regions;
        // Region 0 is never sent: the count goes out as Count - 1, and the loop starts at 1.
        w.VarUInt((uint)regions.Edge);
        w.VarUInt((uint)(regions.Count - 1));
        for (int i = 1; i < regions.Count; i++) {
            var g = regions[i];
            w.String(g.Name);
            // Colour is sent only when it is nonnegative, and WriteColour adds its own flag bit
            // after this one.
            w.Bool(g.Colour >= 0); if (g.Colour >= 0) WriteColour(w, g.Colour);
            w.Bool(g.Shaped);
            // A shaped region sends its centre, radius and raggedness. The reader caps the radius
            // at 1048576 and the raggedness at 1024.
            if (g.Shaped) { ZigZag(w, g.X); ZigZag(w, g.Z); w.VarUInt((uint)g.Radius); w.VarUInt((uint)g.Ragged); }
            w.Bool(g.Where != null); if (g.Where != null) w.String(g.Where.Text);
            w.Bool(g.Height != null); if (g.Height != null) w.String(g.Height.Text);
            // A region's own ground rules carry their where-formulas inline, unlike the terrain's
            // rules, which send them after the trees.
            w.Bool(g.Rules != null);
            if (g.Rules != null) {
                w.VarUInt((uint)g.Rules.Count);
                foreach (var rule in g.Rules) {
                    w.Byte((byte)rule.Test); ZigZagLong(w, rule.Height); w.VarUInt(rule.Kind);
                    w.Bool(rule.Where != null); if (rule.Where != null) w.String(rule.Where.Text);
                }
                w.VarUInt(g.Under); w.VarUInt(g.Deep); w.VarUInt((uint)g.UnderDepth);
            }
            w.Bool(g.OwnGrows);
            w.VarUInt((uint)g.Tints.Length);
            foreach (var tint in g.Tints) { w.VarUInt(tint.Kind); w.Bool(tint.Colour >= 0); if (tint.Colour >= 0) WriteColour(w, tint.Colour); }
            WriteAir(w, g.Air);
            bool haze = g.Air?.Haze.HasValue ?? false;
            w.Bool(haze);
            // Haze rides behind its own flag after the air change, as it does for caves.
            if (haze) w.Write(Share(g.Air.Haze.Value, 8), 8);
            w.Bool(g.Background != null); if (g.Background != null) w.String(g.Background);
            w.Bool(g.Music != null); if (g.Music != null) w.String(g.Music);
            w.Bool(g.Text != null); if (g.Text != null) w.String(g.Text);
            w.Bool(g.Banner);
        }
        w.Bool(regions.Map != null);
        if (regions.Map != null) {
            var map = regions.Map;
            w.VarUInt((uint)map.Width); w.VarUInt((uint)map.Height); w.VarUInt((uint)map.Scale); w.VarUInt((uint)map.Ragged);
            // Each square's region index goes out plus one, so -1 is sent as 0.
            foreach (int square in map.Squares()) w.VarUInt((uint)(square + 1));
        }
        // Each grow rule's region index goes last, zigzagged so that -1 survives.
        foreach (var grow in t.Grows) ZigZag(w, grow.Region);
    }

    static Regions ReadRegions(BitReader r, Terrain t, uint seed, int sizeX, int sizeZ) {
        // Edge is capped at 4096, and each region read below is appended to regions.All.
        var regions = new Regions { Seed = seed, Edge = (int)Math.Min(4096u, r.VarUInt()) };
        int count = (int)r.VarUInt();
        // The sent count leaves out region 0, hence the + 1 when checking against the limit of 64.
        if (count + 1 > 64) throw new InvalidDataException($"a ground has at most {64} lands, not {count + 1}");
        string problem;
        for (int i = 1; i <= count && !r.Overrun; i++) {
            var g = new Region { Name = r.String() };
            if (r.Bool()) g.Colour = ReadColour(r);
            g.Shaped = r.Bool();
            if (g.Shaped) { g.X = ZigZag(r); g.Z = ZigZag(r); g.Radius = (int)Math.Min(1048576u, r.VarUInt()); g.Ragged = (int)Math.Min(1024u, r.VarUInt()); }
            if (r.Bool()) {
                // Where formulas are parsed against the where names and Height against the part
                // names, which ReadTerrain has already filled in.
                g.Where = TerrainFormula.Parse(r.String(), seed, sizeX, sizeZ, out problem, t.WhereNames);
                if (g.Where == null) throw new InvalidDataException("bad region where: " + problem);
            }
            if (r.Bool()) {
                g.Height = TerrainFormula.Parse(r.String(), seed, sizeX, sizeZ, out problem, t.PartNames);
                if (g.Height == null) throw new InvalidDataException("bad region height: " + problem);
            }
            if (r.Bool()) {
                int rules = (int)r.VarUInt();
                if (rules > 64) throw new InvalidDataException("too many rules of a region's ground");
                g.Rules = new List<GroundRule>();
                for (int k = 0; k < rules && !r.Overrun; k++) {
                    var rule = new GroundRule { Test = (GroundRule.When)r.Byte(), Height = ZigZagLong(r), Kind = (ushort)r.VarUInt() };
                    if (r.Bool()) {
                        rule.Where = TerrainFormula.Parse(r.String(), seed, sizeX, sizeZ, out problem, t.WhereNames);
                        if (rule.Where == null) throw new InvalidDataException("bad region ground where: " + problem);
                    }
                    g.Rules.Add(rule);
                }
                // The under depth is capped at 64.
                g.Under = (ushort)r.VarUInt(); g.Deep = (ushort)r.VarUInt(); g.UnderDepth = (int)Math.Min(64u, r.VarUInt());
            }
            g.OwnGrows = r.Bool();
            int tints = (int)r.VarUInt();
            // More than 256 tints throws.
            if (tints > 256) throw new InvalidDataException("too many tints of a region");
            var shades = new RegionTint[tints];
            for (int k = 0; k < tints && !r.Overrun; k++) shades[k] = new RegionTint { Kind = (ushort)r.VarUInt(), Colour = r.Bool() ? ReadColour(r) : -1 };
            g.Tints = shades;
            g.Air = ReadAir(r);
            if (r.Bool()) {
                if (g.Air == null) g.Air = new MoodChange();
                g.Air.Haze = Share(r, 8);
            }
            // Background and music names go through SoundName, while the text is read as it
            // stands.
            if (r.Bool()) g.Background = SoundName(r);
            if (r.Bool()) g.Music = SoundName(r);
            if (r.Bool()) g.Text = r.String();
            g.Banner = r.Bool();
            regions.All.Add(g);
        }
        if (r.Bool()) {
            int width = (int)Math.Min(4096u, r.VarUInt()), height = (int)Math.Min(4096u, r.VarUInt());
            int scale = (int)Math.Min(1024u, r.VarUInt()), ragged = (int)Math.Min(1024u, r.VarUInt());
            // The square reader returns each sent value minus one, after capping it at 1024, so
            // the largest index is 1023. Once the stream has overrun it returns -2. FromSquares
            // returning null throws.
            regions.Map = RegionMap.FromSquares(width, height, scale, ragged, () => r.Overrun ? -2 : (int)Math.Min(1024u, r.VarUInt()) - 1, regions.Count);
            if (regions.Map == null) throw new InvalidDataException("bad map of regions");
        }
        foreach (var grow in t.Grows) {
            grow.Region = ZigZag(r);
            // A grow rule's region must be -1 or an index below regions.Count.
            if (grow.Region < -1 || grow.Region >= regions.Count) throw new InvalidDataException("a rule of what grows names a land there is not");
        }
        return regions;
    }

    static Terrain ReadTerrain(BitReader r, int sizeX, int sizeZ) {
        // The height and bottom texts are read now but parsed later, once the part names they may
        // use are known.
        string heightText = r.String();
        uint seed = r.UInt();
        string bottomText = r.Bool() ? r.String() : null;
        var t = new Terrain();
        t.Step = (GroundStep)r.Byte();
        // A water value of -1 means a formula follows in place of a fixed level, and Water is then
        // reset to 0.
        t.Water = ZigZag(r);
        string waterText = null;
        if (t.Water == -1) {
            t.Water = 0;
            waterText = r.String();
            uint ceiling = r.VarUInt();
            // The ceiling must be below 1024.
            if (ceiling >= 1024) throw new InvalidDataException("water height exceeds the world");
            t.WaterCeiling = (int)ceiling;
        }
        t.WaterKind = (ushort)r.VarUInt();
        int rules = (int)r.VarUInt();
        // At most 64 rules are read here; their where-formulas are attached after the trees.
        for (int i = 0; i < rules && i < 64 && !r.Overrun; i++)
            t.Rules.Add(new GroundRule { Test = (GroundRule.When)r.Byte(), Height = ZigZagLong(r), Kind = (ushort)r.VarUInt() });
        t.Under = (ushort)r.VarUInt();
        t.Deep = (ushort)r.VarUInt();
        t.UnderDepth = (int)Math.Min(64u, r.VarUInt());
        int levels = (int)r.VarUInt();
        // At most 1024 levels and 16384 grow rules are read.
        for (int i = 0; i < levels && i < 1024 && !r.Overrun; i++)
            t.Levels.Add(new LevelPlace { X = ZigZag(r), Z = ZigZag(r), Radius = ZigZag(r), Height = ZigZag(r) });
        int grows = (int)r.VarUInt();
        for (int i = 0; i < grows && i < 16384 && !r.Overrun; i++) {
            var g = new GrowRule { Plant = (ushort)r.VarUInt(), OneIn = (int)r.VarUInt(), On = (ushort)r.VarUInt(), Reach = (int)Math.Min(64u, r.VarUInt()) };
            int pattern = (int)r.VarUInt();
            if (pattern > 0) {
                // A pattern keeps at most 65536 cells.
                g.Pattern = new MapRecipe.CellValue[Math.Min(pattern, 65536)];
                for (int k = 0; k < g.Pattern.Length && !r.Overrun; k++)
                    g.Pattern[k] = new MapRecipe.CellValue { X = ZigZag(r), Y = ZigZag(r), Z = ZigZag(r), Value = r.VarULong() };
            }
            t.Grows.Add(g);
        }
        uint pictureCount = r.VarUInt();
        // More than eight pictures throws.
        if (pictureCount > 8) throw new InvalidDataException("too many ground pictures");
        var pictures = new TerrainFormula.FormulaPicture[pictureCount];
        for (int i = 0; i < pictureCount && !r.Overrun; i++) {
            uint width = r.VarUInt(), height = r.VarUInt();
            if (width > 4096 || height > 4096) throw new InvalidDataException("a ground picture is too large");
            // A short read yields a zero-filled picture of the stated size.
            pictures[i] = new TerrainFormula.FormulaPicture { Width = (int)width, Height = (int)height, Values = r.Bytes((int)(width * height)) ?? new byte[width * height] };
        }
        t.Pictures = pictureCount > 0 ? pictures : null;
        // The pictures are stored on TerrainFormula's shared static before any of this terrain's
        // formulas are parsed below.
        TerrainFormula.Pictures = t.Pictures;
        int partCount = (int)r.VarUInt();
        var parts = new List<(string, string)>();
        // Parts are read as name and text pairs. OrderParts parses them into PartNames and Parts
        // and returns a problem text on failure.
        for (int i = 0; i < partCount && i <= 32 && !r.Overrun; i++) parts.Add((r.String(), r.String()));
        string problem = Terrain.OrderParts(parts, seed, sizeX, sizeZ, t.PartNames, t.Parts).Item1;
        if (problem != null) throw new InvalidDataException("bad ground part: " + problem);
        if (waterText != null) {
            // The water height is parsed only now, against the part names just built.
            t.WaterHeight = TerrainFormula.Parse(waterText, seed, sizeX, sizeZ, out problem, t.PartNames);
            if (t.WaterHeight == null) throw new InvalidDataException("bad water height: " + problem);
        }
        int fieldCount = (int)r.VarUInt();
        // Parts and fields together may number at most 64.
        if (t.Parts.Count + fieldCount > 64) throw new InvalidDataException("too many ground fields");
        var fields = new List<(string, string)>();
        for (int i = 0; i < fieldCount && !r.Overrun; i++) fields.Add((r.String(), r.String()));
        problem = Terrain.OrderFields(fields, seed, sizeX, sizeZ, t.PartNames, t.FieldNames, t.Fields).Item1;
        if (problem != null) throw new InvalidDataException("bad ground field: " + problem);
        // The height formula is parsed after the parts and fields, against the part names.
        t.Height = TerrainFormula.Parse(heightText, seed, sizeX, sizeZ, out problem, t.PartNames);
        if (t.Height == null) throw new InvalidDataException("bad ground formula: " + problem);
        int trees = (int)r.VarUInt();
        for (int i = 0; i < trees && i < 2048 && !r.Overrun; i++) {
            // Tree sizes are capped on read: height at 48, width at 21, and the crown shape at 4.
            var k = new TreeKind { Name = r.String(), Trunk = (ushort)r.VarUInt(), Leaves = (ushort)r.VarUInt(),
                HeightMin = (int)Math.Min(48u, r.VarUInt()), HeightMax = (int)Math.Min(48u, r.VarUInt()),
                WidthMin = (int)Math.Min(21u, r.VarUInt()), WidthMax = (int)Math.Min(21u, r.VarUInt()),
                Crown = (CrownShape)Math.Min(4, (int)r.Byte()) };
            if (k.Crown == CrownShape.Formula) {
                k.CrownText = r.String();
                k.CrownFormula = TerrainFormula.Parse(k.CrownText, seed, sizeX, sizeZ, out problem, TreeKind.CrownNames);
                if (k.CrownFormula == null) throw new InvalidDataException("bad crown formula: " + problem);
            }
            k.BranchesMin = (int)Math.Min(8u, r.VarUInt());
            k.BranchesMax = (int)Math.Min(8u, r.VarUInt());
            k.Gaps = (int)Math.Min(60u, r.VarUInt());
            k.Lean = (int)Math.Min(50u, r.VarUInt());
            // Thick is held to 1..2, and at most eight shades are read.
            k.Thick = (int)Math.Max(1u, Math.Min(2u, r.VarUInt()));
            k.Varies = (int)Math.Min(100u, r.VarUInt());
            int shades = (int)Math.Min(8u, r.VarUInt());
            if (shades > 0) {
                k.Shades = new ushort[shades];
                for (int s = 0; s < shades; s++) k.Shades[s] = (ushort)r.VarUInt();
            }
            t.Trees.Add(k);
        }
        // The tree reference and where-formula of each grow rule follow the trees and are read in
        // the same order as t.Grows, matching WriteTerrain.
        foreach (var g in t.Grows) {
            int tree = (int)r.VarUInt();
            // An index of 0, or one out of range, leaves the rule with no tree. A valid index also
            // copies the tree's reach over the reach sent earlier for the rule.
            if (tree > 0 && tree <= t.Trees.Count) { g.Tree = t.Trees[tree - 1]; g.Reach = g.Tree.Reach; }
            if (r.Bool()) {
                g.Where = TerrainFormula.Parse(r.String(), seed, sizeX, sizeZ, out problem, t.WhereNames);
                if (g.Where == null) throw new InvalidDataException("bad grows where: " + problem);
            }
        }
        for (int i = 0; i < t.Rules.Count; i++) {
            if (!r.Bool()) continue;
            var rule = t.Rules[i];
            rule.Where = TerrainFormula.Parse(r.String(), seed, sizeX, sizeZ, out problem, t.WhereNames);
            if (rule.Where == null) throw new InvalidDataException("bad ground where: " + problem);
            t.Rules[i] = rule;
        }
        int lakes = (int)Math.Min(1024u, r.VarUInt());
        // The count is capped at 1024 before being compared with 64, so any count above 64 throws.
        if (lakes > 64) throw new InvalidDataException($"a ground has at most {64} lakes, not {lakes}");
        for (int i = 0; i < lakes && !r.Overrun; i++) {
            var l = new Lake { X = ZigZag(r), Z = ZigZag(r), Radius = ZigZag(r), Level = ZigZag(r), Depth = ZigZag(r), Kind = (ushort)Math.Min(65535u, r.VarUInt()) };
            // Each lake must have a radius of 1..4096 and a depth of 0..1024.
            if (l.Radius < 1 || l.Radius > 4096 || l.Depth < 0 || l.Depth > 1024) throw new InvalidDataException("bad lake");
            t.Lakes.Add(l);
        }
        if (bottomText != null) {
            // The bottom formula is parsed only now that all parts are known.
            t.Bottom = TerrainFormula.Parse(bottomText, seed, sizeX, sizeZ, out problem, t.PartNames);
            if (t.Bottom == null) throw new InvalidDataException("bad ground formula: " + problem);
        }
        // Regions are read before caves, after every other terrain field.
        if (r.Bool()) t.Regions = ReadRegions(r, t, seed, sizeX, sizeZ);
        if (r.Bool()) t.Caves = ReadCaves(r, t, seed, sizeX, sizeZ);
        return t;
    }

    /// Amounts ride as shares of their largest value in a fixed number of bits.
    static void Scaled(BitWriter w, float v, float most, int bits) => w.Write(Share(v / most, bits), bits);
    /// <summary>
    /// Example: a rate of 50 against a maximum of 200 in 12 bits sends round(0.25 * 4095) = 1024,
    /// which reads back as 1024 / 4095 * 200 ≈ 50.01.
    /// </summary>
    static float Scaled(BitReader r, float most, int bits) => Share(r, bits) * most;

    /// <summary>
    /// Signed amounts map -most..most onto the share 0..1. Example: 0 with a maximum of 20 in 11
    /// bits gives 0.5 * 2047 = 1023.5, which rounds to 1024 and reads back as about 0.0098 rather
    /// than exactly zero.
    /// </summary>
    static void Signed(BitWriter w, float v, float most, int bits) => w.Write(Share(v / most * .5f + .5f, bits), bits);
    static float SignedOf(BitReader r, float most, int bits) => (Share(r, bits) - .5f) * 2f * most;

    public static void WriteEffect(BitWriter w, EffectDef e) {
        // An effect definition sends its names, then each amount scaled against a fixed maximum,
        // then the colours in 24 bits and the shares in six bits. ReadEffect must use the same
        // maxima and widths.
        w.String(e.Name); w.String(e.Picture);
        // Burst is clamped to 0..200 so that it fits in eight bits.
        Scaled(w, e.Rate, 200f, 12); w.Write((uint)Math.Max(0, Math.Min(200, e.Burst)), 8); Scaled(w, e.Life, 20f, 10);
        Scaled(w, e.SizeFrom, 8f, 10); Scaled(w, e.SizeTo, 8f, 10); Signed(w, e.Rise, 20f, 11); Scaled(w, e.Spread, 20f, 10);
        Signed(w, e.Gravity, 20f, 11); Scaled(w, e.Area, 8f, 8); Scaled(w, e.Spin, 1440f, 8); w.Write(Share(e.Wind, 6), 6);
        w.Write((uint)(e.ColourFrom & 0xFFFFFF), 24); w.Write((uint)(e.ColourTo & 0xFFFFFF), 24);
        w.Write(Share(e.AlphaFrom, 6), 6); w.Write(Share(e.AlphaTo, 6), 6); w.Bool(e.Glow);
        w.Write((uint)Math.Max(0, Math.Min(15, e.Light)), 4);
        w.Write(Share(e.Flicker, 6), 6); Scaled(w, e.Throw, 30f, 9); Scaled(w, e.Cone, 60f, 7);
    }

    /// <summary>
    /// Life is floored at 0.05 on read. Both names pass through PictureName, which turns a name it
    /// does not accept into an empty string.
    /// </summary>
    public static EffectDef ReadEffect(BitReader r) => new EffectDef {
        Name = PictureName(r), Picture = PictureName(r),
        Rate = Scaled(r, 200f, 12), Burst = (int)Math.Min(200, r.Read(8)), Life = Math.Max(.05f, Scaled(r, 20f, 10)),
        SizeFrom = Scaled(r, 8f, 10), SizeTo = Scaled(r, 8f, 10), Rise = SignedOf(r, 20f, 11), Spread = Scaled(r, 20f, 10),
        Gravity = SignedOf(r, 20f, 11), Area = Scaled(r, 8f, 8), Spin = Scaled(r, 1440f, 8), Wind = Share(r, 6),
        ColourFrom = (int)r.Read(24), ColourTo = (int)r.Read(24), AlphaFrom = Share(r, 6), AlphaTo = Share(r, 6),
        Glow = r.Bool(), Light = (int)r.Read(4), Flicker = Share(r, 6), Throw = Scaled(r, 30f, 9), Cone = Scaled(r, 60f, 7) };

    public static void WriteEffectNews(BitWriter w, in EffectNews e) {
        w.Write((uint)e.Kind, 6);
        w.Signed(Fix.Small(e.X >> 8), AcrossBits); w.Signed(Fix.Small(e.Y >> 8), 24); w.Signed(Fix.Small(e.Z >> 8), AcrossBits);
        // Seconds travel in tenths, clamped to 0..600; for example, 2.34 s goes as 23.
        w.VarUInt((uint)Math.Round(Math.Max(0f, Math.Min(600f, e.Seconds)) * 10));
        BreathCodec.WriteAimed(w, in e);
    }

    public static EffectNews ReadEffectNews(BitReader r) {
        var e = new EffectNews { Kind = (int)r.Read(6),
            X = (long)r.Signed(AcrossBits) << 8, Y = (long)r.Signed(24) << 8, Z = (long)r.Signed(AcrossBits) << 8,
            Seconds = Math.Min(600f, r.VarUInt() / 10f) };
        // BreathCodec reads the aim part that WriteAimed appended.
        BreathCodec.ReadAimed(r, ref e);
        return e;
    }

    // A share between 0 and 1 in so many bits.
    static uint Share(float v, int bits) => (uint)Math.Round(Math.Max(0f, Math.Min(1, v)) * ((1 << bits) - 1));
    /// <summary>
    /// A value is clamped to 0..1 and scaled to 2^bits - 1, rounding to the nearest. Example: 0.5
    /// in 8 bits is 127.5, which Math.Round's even rounding makes 128; it reads back as 128 / 255 ≈
    /// 0.502.
    /// </summary>
    static float Share(BitReader r, int bits) => r.Read(bits) / (float)((1 << bits) - 1);

    // A colour rides whole or not at all: twenty-five bits apiece, or one for none.
    static void WriteColour(BitWriter w, int colour) { w.Bool(colour >= 0); if (colour >= 0) w.Write((uint)(colour & 0xFFFFFF), 24); }
    /// <summary>
    /// A negative colour means none and reads back as -1; only the low 24 bits of a colour are
    /// kept.
    /// </summary>
    static int ReadColour(BitReader r) => !r.Bool() ? -1 : (int)r.Read(24);

    /// <summary>
    /// The full sky and weather state, written field by field in the order ReadMood reads it.
    /// Amounts are eight-bit shares and colours are optional, while times and angles become shares
    /// or tenths.
    /// </summary>
    public static void WriteMood(BitWriter w, Mood m) {
        w.Write(Share(m.Time / 24f, 16), 16);               // the time of day
        w.VarUInt((uint)Math.Round(Math.Max(0f, Math.Min(1440f, m.DayMinutes)) * 10));  // the day's length, in tenths of a minute
        WriteColour(w, m.Sky); WriteColour(w, m.Horizon);
        w.Write(Share(m.Clouds, 8), 8);
        // Fog is a whole number clamped to 0..2000.
        w.VarUInt((uint)Math.Round(Math.Max(0f, Math.Min(2000f, m.Fog))));
        WriteColour(w, m.FogColour); w.Write((uint)(m.Tint & 0xFFFFFF), 24);
        w.Write(Share(m.Dark, 8), 8); w.Write(Share(m.Rain, 8), 8); w.Write(Share(m.Snow, 8), 8);
        w.String(m.Falling); w.Write(Share(m.FallingAmount, 8), 8);
        w.String(m.Floating); w.Write(Share(m.FloatingAmount, 8), 8);
        // The wind direction is brought into 0..360 before it becomes a nine-bit share. Example:
        // -90 gives (-90 % 360 + 360) % 360 = 270, a share of 0.75.
        w.Write(Share(m.Wind, 8), 8); w.Write(Share((m.WindFrom % 360 + 360) % 360 / 360, 9), 9);
        // Lightning is sent in tenths, clamped to 0..120.
        w.VarUInt((uint)Math.Round(Math.Max(0f, Math.Min(120f, m.Lightning)) * 10));
        w.Write((uint)m.CloudKind & 3, 2); w.VarUInt((uint)Math.Max(0, Math.Min(999999, m.CloudSeed)));
        w.Write(Share(m.ClearSun, 8), 8);
        WriteSunset(w, m.Sunset);
        // The sun height is sent in half degrees, clamped to 10..90, so the byte holds 20..180.
        w.Write((uint)Math.Round(Math.Max(10f, Math.Min(90f, m.SunHeight)) * 2), 8);
        w.Write(Share(m.Moon, 8), 8);
        w.Write(Share(m.Haze, 8), 8);
        w.Write(Share(m.Indoors, 8), 8);
        w.Write(Share(m.Wet, 8), 8); w.Write(Share(m.White, 8), 8);
        // Frame counts go as n - 1 in six bits. FramesOf puts 1 in place of any count that
        // EffectLayer does not accept.
        w.Write((uint)(FramesOf(m.FallingFrames) - 1), 6); w.Write((uint)(FramesOf(m.FloatingFrames) - 1), 6);
    }
    static int FramesOf(int n) => EffectLayer.IsFrames(n) ? n : 1;

    static int ReadFrames(BitReader r) {
        // A frame count the layer does not accept refuses the stream and becomes 1.
        int n = (int)r.Read(6) + 1;
        if (EffectLayer.IsFrames(n)) return n;
        r.Refuse();
        return 1;
    }

    static void WriteSunset(BitWriter w, float sunset) {
        w.Bool(sunset >= 0);
        // The sunset goes in tenths of a degree after being brought into 0..360, and modulo 3600
        // folds a rounded 3600 back to 0. Example: 359.96 rounds to 3600 and is sent as 0.
        if (sunset >= 0) w.Write((uint)Math.Round((sunset % 360 + 360) % 360 * 10) % 3600, 12);
    }

    /// <summary>
    /// A negative sunset means none and comes back as -1; any other value is capped at 359.9.
    /// </summary>
    static float ReadSunset(BitReader r) => !r.Bool() ? -1 : Math.Min(3599u, r.Read(12)) / 10f;

    /// <summary>
    /// Object initializers run top to bottom, so each field is read in WriteMood's order.
    /// </summary>
    public static Mood ReadMood(BitReader r) => new Mood {
        Time = Share(r, 16) * 24,
        DayMinutes = Math.Min(1440f, r.VarUInt() / 10f),
        Sky = ReadColour(r), Horizon = ReadColour(r), Clouds = Share(r, 8),
        Fog = Math.Min(2000f, r.VarUInt()), FogColour = ReadColour(r), Tint = (int)r.Read(24),
        Dark = Share(r, 8), Rain = Share(r, 8), Snow = Share(r, 8),
        Falling = PictureName(r), FallingAmount = Share(r, 8), Floating = PictureName(r), FloatingAmount = Share(r, 8),
        Wind = Share(r, 8), WindFrom = Share(r, 9) * 360,
        Lightning = Math.Min(120f, r.VarUInt() / 10f), CloudKind = (CloudKind)r.Read(2), CloudSeed = (int)Math.Min(999999u, r.VarUInt()), ClearSun = Share(r, 8), Sunset = ReadSunset(r), SunHeight = Math.Max(10f, Math.Min(90f, r.Read(8) / 2f)), Moon = Share(r, 8), Haze = Share(r, 8),
        Indoors = Share(r, 8), Wet = Share(r, 8), White = Share(r, 8),
        FallingFrames = ReadFrames(r), FloatingFrames = ReadFrames(r) };

    // A weather change's sky (a zone): only what it sets rides.
    public static void WriteAir(BitWriter w, MoodChange c) {
        // Every field of a change is optional. Amount and Colour write a presence bit before the
        // value, and a set colour costs two flag bits, because WriteColour adds its own.
        void Amount(float? v) { w.Bool(v.HasValue); if (v.HasValue) w.Write(Share(v.Value, 8), 8); }
        void Colour(int? v) { w.Bool(v.HasValue); if (v.HasValue) WriteColour(w, v.Value); }
        // A null or empty change is a single false bit, which ReadAir turns into null.
        w.Bool(c != null && !c.Empty);
        if (c == null || c.Empty) return;
        w.Bool(c.Time.HasValue); if (c.Time.HasValue) w.Write(Share(c.Time.Value / 24f, 16), 16);
        Colour(c.Sky); Colour(c.Horizon); Amount(c.Clouds);
        w.Bool(c.Fog.HasValue); if (c.Fog.HasValue) w.VarUInt((uint)Math.Round(Math.Max(0f, Math.Min(2000f, c.Fog.Value))));
        Colour(c.FogColour); Colour(c.Tint);
        Amount(c.Dark); Amount(c.Rain); Amount(c.Snow);
        // A falling or floating picture carries its frame count right after its name, and its
        // amount is a separate optional field.
        w.Bool(c.Falling != null); if (c.Falling != null) { w.String(c.Falling); w.Write((uint)(FramesOf(c.FallingFrames) - 1), 6); } Amount(c.FallingAmount);
        w.Bool(c.Floating != null); if (c.Floating != null) { w.String(c.Floating); w.Write((uint)(FramesOf(c.FloatingFrames) - 1), 6); } Amount(c.FloatingAmount);
        Amount(c.Wind);
        w.Bool(c.CloudKind.HasValue); if (c.CloudKind.HasValue) w.Write((uint)c.CloudKind.Value & 3, 2);
        w.Bool(c.CloudSeed.HasValue); if (c.CloudSeed.HasValue) w.VarUInt((uint)Math.Max(0, Math.Min(999999, c.CloudSeed.Value)));
        Amount(c.ClearSun);
        // Outside is a nullable flag: one bit for presence and one for the value.
        w.Bool(c.Outside.HasValue); if (c.Outside.HasValue) w.Bool(c.Outside.Value);
    }

    public static MoodChange ReadAir(BitReader r) {
        float? Amount() => r.Bool() ? Share(r, 8) : (float?)null;
        int? Colour() => r.Bool() ? ReadColour(r) : (int?)null;
        // Returns null when no change was sent, so callers must be ready for a null air.
        if (!r.Bool()) return null;
        var c = new MoodChange();
        if (r.Bool()) c.Time = Share(r, 16) * 24;
        c.Sky = Colour(); c.Horizon = Colour(); c.Clouds = Amount();
        if (r.Bool()) c.Fog = Math.Min(2000f, r.VarUInt());
        c.FogColour = Colour(); c.Tint = Colour();
        c.Dark = Amount(); c.Rain = Amount(); c.Snow = Amount();
        if (r.Bool()) { c.Falling = PictureName(r); c.FallingFrames = ReadFrames(r); } c.FallingAmount = Amount();
        if (r.Bool()) { c.Floating = PictureName(r); c.FloatingFrames = ReadFrames(r); } c.FloatingAmount = Amount();
        c.Wind = Amount();
        if (r.Bool()) c.CloudKind = (CloudKind)r.Read(2);
        if (r.Bool()) c.CloudSeed = (int)Math.Min(999999u, r.VarUInt());
        c.ClearSun = Amount();
        if (r.Bool()) c.Outside = r.Bool();
        return c;
    }

    // A menu entry's or a recipe's price: up to four counters (three bits each) and how much of each.
    public static void WritePrice(BitWriter w, Cost[] price) {
        // At most four costs are sent. The count and each counter go in three bits, and each
        // amount is floored at 0.
        w.Write((uint)Math.Min(4, price.Length), 3);
        for (int i = 0; i < price.Length && i < 4; i++) { w.Write((uint)price[i].Counter, 3); w.VarUInt((uint)Math.Max(0, price[i].Amount)); }
    }

    public static Cost[] ReadPrice(BitReader r) {
        // The count is capped at 4 and each amount at 1,000,000.
        int n = (int)Math.Min(4, r.Read(3));
        var price = new Cost[n];
        for (int i = 0; i < n; i++) price[i] = new Cost { Counter = (int)r.Read(3), Amount = (int)Math.Min(1000000u, r.VarUInt()) };
        return price;
    }

    public static void WriteDefs(BitWriter w, Definitions d) {
        // Block 0 is not sent. The count is Blocks.Count - 1, and ReadDefs adds each block it
        // receives through defs.Add.
        w.VarUInt((uint)(d.Blocks.Count - 1));
        for (int i = 1; i < d.Blocks.Count; i++) {
            var b = d.Blocks[i];
            w.String(b.Name); w.String(b.Look); w.Write((uint)b.Tint, 24); w.Bool(b.Solid);
            w.VarUInt((uint)b.BreakMs); w.VarUInt((uint)b.Span); w.VarUInt((uint)Math.Max(0, b.FuseMs));
            // The face pictures and the sound share one flag; all four are sent if any of them is
            // nonempty.
            bool faces = b.Top.Length > 0 || b.Side.Length > 0 || b.Bottom.Length > 0 || b.Sound.Length > 0;
            w.Bool(faces);
            if (faces) { w.String(b.Top); w.String(b.Side); w.String(b.Bottom); w.String(b.Sound); }
            // Light is clamped to 0..15 and sent with Glow only when either of them is set.
            bool lit = b.Light > 0 || b.Glow;
            w.Bool(lit);
            if (lit) { w.Write((uint)Math.Max(0, Math.Min(15, b.Light)), 4); w.Bool(b.Glow); }
            w.Bool(b.Effect.Length > 0); if (b.Effect.Length > 0) w.String(b.Effect);
            // Shape data is sent when the shape is not 0 or the block is not aimed. Plants add a
            // variation count of 0..10, and liquids add a swim value of 10..100 and a see value of
            // 0..255.
            bool shaped = b.Shape != 0 || !b.Aimed;
            w.Bool(shaped);
            if (shaped) {
                w.Write((uint)b.Shape, 3); w.Bool(b.Aimed);
                if (b.Shape == BlockShape.Plant) w.Write((uint)Math.Max(0, Math.Min(10, b.Varies)), 4);
                if (b.Shape == BlockShape.Liquid) { w.Write((uint)Math.Max(10, Math.Min(100, b.Swim)), 7); w.Write((uint)Math.Max(0, Math.Min(255, b.See)), 8); }
            }
            w.Bool(b.Moves);
            // Movement fields go in fixed widths of 7, 7, 9, 9 and 9 bits, and ReadDefs refuses
            // values outside the BlockDef limits.
            if (b.Moves) { w.Write((uint)b.Slide, 7); w.Write((uint)b.Bounce, 7); w.Write((uint)b.Launch, 9); w.Write((uint)b.SpeedOn, 9); w.Write((uint)b.JumpOn, 9); }
        }
        // Only the shapes from OwnShapesFrom onward are sent, and the reader appends them with
        // defs.AddShape.
        w.VarUInt((uint)Math.Max(0, d.Shapes.Count - d.OwnShapesFrom));
        for (int i = d.OwnShapesFrom; i < d.Shapes.Count; i++) {
            var boxes = d.Shapes[i].Boxes;
            w.Write((uint)boxes.Length, 6);
            // Box corners lie in a 16 × 32 × 16 grid, with x and z in five bits and y in six.
            foreach (var x in boxes) { w.Write((uint)x.X0, 5); w.Write((uint)x.Y0, 6); w.Write((uint)x.Z0, 5); w.Write((uint)x.X1, 5); w.Write((uint)x.Y1, 6); w.Write((uint)x.Z1, 5); }
        }
        // A second pass over the blocks follows the shapes, so that each block's shape indexes can
        // refer to the shapes just sent.
        for (int i = 1; i < d.Blocks.Count; i++) {
            var b = d.Blocks[i];
            bool own = b.OwnShape != 0 || b.States.Count > 0 || b.Usable;
            w.Bool(own);
            if (own) {
                w.VarUInt((uint)b.OwnShape);
                w.VarUInt((uint)b.States.Count);
                // Each state's light is clamped to -1..15 in six signed bits and its solid value
                // to -1..1 in three signed bits.
                foreach (var s in b.States) { w.VarUInt((uint)s.Shape); w.Signed(Math.Max(-1, Math.Min(15, s.Light)), 6); w.Signed(Math.Max(-1, Math.Min(1, s.Solid)), 3); }
                w.Bool(b.Usable);
            }
        }
        var t = d.Tuning;
        // The tuning values are written in this exact order, which ReadDefs repeats field by
        // field.
        foreach (int v in new[] { t.HalfWidth, t.Height, t.EyeHeight, t.GroundAccel, t.SprintFactor, t.AirAccel, t.AirSprintAccel,
            t.GroundFriction, t.AirFriction, t.Gravity, t.Drag, t.JumpSpeed, t.SprintJump, t.InputShare, t.SneakShare, t.UseShare, t.Rest,
            t.JumpWaitTicks, t.FlyAccel, t.FlySprintAccel, t.FlyLift, t.FlyDrag }) w.Int(v);
        // The world rules follow the tuning in a fixed order, which ReadDefs repeats.
        w.Bool(t.SneakGuardsEdges);
        w.Bool(d.World.Collapse); w.Int(d.World.VoidY); w.Int(d.World.BuildMaxY);
        w.Int(d.World.Reach); w.Bool(d.World.KeepMapBlocks); w.Bool(d.World.Flying);
        w.Bool(d.World.Compass); w.Bool(d.World.Building); w.Bool(d.World.InPlay); w.Bool(d.World.VoidKills);
        w.VarUInt((uint)Math.Max(0, d.World.Health));
        w.Write((uint)d.World.Watch, 2);
        // Backpack is clamped to 0..27, the same limit that ReadHotbar uses.
        w.Write((uint)Math.Max(0, Math.Min(27, d.World.Backpack)), 5);
        w.Bool(d.World.Drop);
        // The item count is one byte, and each item's breaks list is capped at 255 entries.
        w.Byte((byte)d.Items.Count);
        foreach (var it in d.Items) {
            w.String(it.Name); w.Write((byte)it.Kind, 4); w.VarUInt(it.Block); w.VarUInt((uint)it.Count);
            w.Byte((byte)Math.Min(255, it.Breaks.Length));
            for (int s = 0; s < it.Breaks.Length && s < 255; s++) w.VarUInt(it.Breaks[s]);
            w.String(it.Look); w.Int(it.Reach);
            w.VarUInt((uint)it.CooldownMs); w.VarUInt((uint)it.DrawMs);
            w.Int(it.Speed); w.Int(it.Gravity); w.Byte(it.Ammo); w.VarUInt((uint)it.ArrowBackMs);
            w.Int(it.DigSpeed);
            // Protection is sent in thousandths, clamped to 0..1000.
            w.VarUInt((uint)Math.Max(0, Math.Min(1000, Math.Round(it.Protection * 1000))));
            w.Bool(it.UsedUp);
        }
        w.VarUInt((uint)d.Texts.Count);
        foreach (var text in d.Texts) { w.String(text.Key); w.String(text.Template); }
        w.String(d.Background);
        w.String(d.Music);
        // Counters, things and menus have counts of four, six and four bits.
        w.Write((uint)d.Counters.Count, 4);
        foreach (var c in d.Counters) { w.String(c.Name); w.String(c.Look); }
        w.Write((uint)d.Things.Count, 6);
        foreach (var th in d.Things) { w.String(th.Name); w.String(th.Look); w.Bool(th.Carry); }
        w.Write((uint)d.Menus.Count, 4);
        foreach (var m in d.Menus) {
            w.String(m.Name); w.Signed(m.Title, 12);
            w.Write((uint)m.Entries.Count, 5);
            foreach (var e in m.Entries) { w.String(e.Id); w.Write(e.Item, 8); w.VarUInt((uint)Math.Max(0, e.Count)); w.Signed(e.Text, 12); w.String(e.Look); WritePrice(w, e.Price); }
        }
        w.String(d.FilesAt); w.String(d.FilesName);
        // Own sounds, effects, made sounds and skins are each capped at their Definitions maximum,
        // with the count capped to match the loop.
        w.Write((uint)Math.Min(Definitions.MostOwnSounds, d.OwnSounds.Count), 6);
        for (int i = 0; i < d.OwnSounds.Count && i < Definitions.MostOwnSounds; i++) w.String(d.OwnSounds[i]);
        WriteMood(w, d.Mood);
        w.Write((uint)Math.Min(Definitions.MostEffects, d.Effects.Count), 6);
        for (int i = 0; i < d.Effects.Count && i < Definitions.MostEffects; i++) WriteEffect(w, d.Effects[i]);
        w.Write((uint)Math.Min(Definitions.MostMadeSounds, d.Sounds.Count), 6);
        for (int i = 0; i < d.Sounds.Count && i < Definitions.MostMadeSounds; i++) WriteSound(w, d.Sounds[i]);
        w.Write((uint)Math.Min(Definitions.MostSkins, d.Skins.Count), 5);
        for (int i = 0; i < d.Skins.Count && i < Definitions.MostSkins; i++) w.String(d.Skins[i]);
        // The sibling codecs' tables follow in this fixed order, and ReadDefs calls their readers
        // in the same order.
        TagCodec.WriteRules(w, d);
        WriteFauna(w, d);
        WriteRecipes(w, d);
        StatesCodec.Write(w, d);
        LightCodec.Write(w, d);
        WeaponsCodec.WriteTables(w, d);
        HoldsCodec.WriteTables(w, d);
        EffectsCodec.Write(w, d);
        CharactersCodec.WriteTables(w, d);
        LightsCodec.WriteTables(w, d);
        SoundPlacesCodec.WriteTables(w, d);
        RidingCodec.WriteTables(w, d);
        BlockBodyCodec.WriteTables(w, d);
        ChestsCodec.WriteTables(w, d);
        AtlasCodec.WriteTables(w, d);
        VideosCodec.WriteTables(w, d);
        ToolsCodec.WriteTables(w, d);
        GridCodec.WriteTables(w, d);
        EquipCodec.WriteTables(w, d);
        ClientCodec.WriteTables(w, d);
        ControlsCodec.WriteTables(w, d);
        PlayerStatesCodec.WriteTables(w, d);
    }

    public static Definitions ReadDefs(BitReader r) {
        var defs = new Definitions();
        int blocks = (int)r.VarUInt();
        // At most 65534 blocks are read. defs.Add returns the stored definition, so the optional
        // groups below can be filled in on it.
        for (int i = 0; i < blocks && i < 65534 && !r.Overrun; i++) {
            var b = defs.Add(new BlockDef {
                Name = r.String(), Look = PictureName(r), Tint = (int)r.Read(24), Solid = r.Bool(), BreakMs = (int)r.VarUInt(), Span = (int)r.VarUInt(),
                FuseMs = (int)Math.Min(600000u, r.VarUInt()) });
            if (r.Bool()) { b.Top = PictureName(r); b.Side = PictureName(r); b.Bottom = PictureName(r); b.Sound = SoundName(r); }
            if (r.Bool()) { b.Light = (int)r.Read(4); b.Glow = r.Bool(); }
            if (r.Bool()) b.Effect = PictureName(r);
            if (r.Bool()) {
                uint s = r.Read(3);
                // An unknown shape refuses the stream and is reset to 0 before the conversion.
                if (s > (uint)BlockShape.Liquid) { s = 0; r.Refuse(); }
                b.Shape = (BlockShape)s; b.Aimed = r.Bool();
                if (b.Shape == BlockShape.Plant) { b.Varies = (int)r.Read(4);
                    if (b.Varies > BlockDef.MostVaries) r.Refuse(); }
                if (b.Shape == BlockShape.Liquid) { b.Swim = (int)r.Read(7); b.See = (int)r.Read(8);
                    if (b.Swim < BlockDef.LeastSwim || b.Swim > BlockDef.MostSwim) r.Refuse(); }
            }
            if (r.Bool()) { b.Slide = (int)r.Read(7); b.Bounce = (int)r.Read(7); b.Launch = (int)r.Read(9);
                b.SpeedOn = (int)r.Read(9); b.JumpOn = (int)r.Read(9);
                if (b.Slide > BlockDef.MostSlide || b.Bounce > BlockDef.MostBounce || b.Launch > BlockDef.MostLaunch
                    || b.SpeedOn < BlockDef.LeastSpeedOn || b.SpeedOn > BlockDef.MostSpeedOn || b.JumpOn > BlockDef.MostJumpOn) r.Refuse(); }
        }
        // Own shapes are capped at 8000 and named own1, own2 and so on in the order they arrive.
        int owned = (int)Math.Min(8000u, r.VarUInt());
        for (int i = 0; i < owned && !r.Overrun; i++) {
            int n = (int)r.Read(6);
            var boxes = new Box[n];
            for (int b = 0; b < n; b++) {
                int bx0 = (int)r.Read(5), by0 = (int)r.Read(6), bz0 = (int)r.Read(5),
                    bx1 = (int)r.Read(5), by1 = (int)r.Read(6), bz1 = (int)r.Read(5);
                // A box must have positive extent on every axis, end within 16 × 32 × 16, and
                // belong to a shape of at most 32 boxes. Otherwise the stream is refused, although
                // the box is still stored with its far corner clamped.
                if (bx1 <= bx0 || by1 <= by0 || bz1 <= bz0 || bx1 > 16 || bz1 > 16 || by1 > 32 || n > 32) r.Refuse();
                boxes[b] = new Box(bx0, by0, bz0, Math.Min(16, bx1), Math.Min(32, by1), Math.Min(16, bz1)); }
            defs.AddShape("own" + (i + 1), boxes);
        }
        // The second pass starts at block 1, matching WriteDefs, and refuses any shape index that
        // has not been defined.
        for (int i = 1; i < defs.Blocks.Count && !r.Overrun; i++) if (r.Bool()) {
            var b = defs.Blocks[i];
            b.OwnShape = (int)r.VarUInt();
            if (b.OwnShape >= defs.Shapes.Count) { b.OwnShape = 0; r.Refuse(); }
            int states = (int)Math.Min(256u, r.VarUInt());
            for (int s = 0; s < states && !r.Overrun; s++) {
                int shape = (int)r.VarUInt(); if (shape >= defs.Shapes.Count) { shape = 0; r.Refuse(); }
                int light = r.Signed(6), solid = r.Signed(3);
                b.States.Add(new BlockStateDef { Name = "state" + s, Shape = shape, Light = Math.Max(-1, Math.Min(15, light)), Solid = Math.Max(-1, Math.Min(1, solid)) }); }
            b.Usable = r.Bool();
        }
        // The tuning is read in the order of WriteDefs' array, and JumpWaitTicks is clamped to
        // 0..100.
        var t = defs.Tuning;
        t.HalfWidth = r.Int(); t.Height = r.Int(); t.EyeHeight = r.Int(); t.GroundAccel = r.Int(); t.SprintFactor = r.Int();
        t.AirAccel = r.Int(); t.AirSprintAccel = r.Int(); t.GroundFriction = r.Int(); t.AirFriction = r.Int(); t.Gravity = r.Int();
        t.Drag = r.Int(); t.JumpSpeed = r.Int(); t.SprintJump = r.Int(); t.InputShare = r.Int(); t.SneakShare = r.Int();
        t.UseShare = r.Int(); t.Rest = r.Int(); t.JumpWaitTicks = Math.Max(0, Math.Min(100, r.Int()));
        t.FlyAccel = r.Int(); t.FlySprintAccel = r.Int(); t.FlyLift = r.Int(); t.FlyDrag = r.Int();
        t.SneakGuardsEdges = r.Bool();
        defs.World.Collapse = r.Bool(); defs.World.VoidY = r.Int(); defs.World.BuildMaxY = r.Int();
        defs.World.Reach = r.Int(); defs.World.KeepMapBlocks = r.Bool(); defs.World.Flying = r.Bool();
        defs.World.Compass = r.Bool(); defs.World.Building = r.Bool(); defs.World.InPlay = r.Bool(); defs.World.VoidKills = r.Bool();
        defs.World.Health = (int)Math.Min(100000u, r.VarUInt());
        defs.World.Watch = (WatchRule)Math.Min(2u, r.Read(2));
        defs.World.Backpack = (int)Math.Min(27u, r.Read(5));
        defs.World.Drop = r.Bool();
        int items = r.Byte();
        for (int i = 0; i < items && i < Definitions.MostItems && !r.Overrun; i++) {
            // Kind is capped at 11 and the block id at 65535.
            var it = new ItemDef { Name = r.String(), Kind = (ItemKind)Math.Min(11u, r.Read(4)),
                Block = (ushort)Math.Min(65535u, r.VarUInt()),
                Count = (int)r.VarUInt() };
            // The breaks array is sized by the byte just read, so it holds 0..255 entries.
            it.Breaks = new ushort[r.Byte()];
            for (int s = 0; s < it.Breaks.Length; s++) it.Breaks[s] = (ushort)Math.Min(65535u, r.VarUInt());
            it.Look = r.String(); it.Reach = r.Int();
            it.CooldownMs = (int)Math.Min(600000u, r.VarUInt()); it.DrawMs = (int)Math.Min(600000u, r.VarUInt());
            it.Speed = r.Int(); it.Gravity = r.Int(); it.Ammo = r.Byte(); it.ArrowBackMs = (int)Math.Min(600000u, r.VarUInt());
            it.DigSpeed = r.Int();
            // Protection comes back as a fraction of at most 1.0.
            it.Protection = Math.Min(1000u, r.VarUInt()) / 1000.0;
            it.UsedUp = r.Bool();
            defs.Add(it);
        }
        int words = (int)r.VarUInt();
        for (int i = 0; i < words && i < 1024 && !r.Overrun; i++) defs.Texts.Add(new TextDef { Key = r.String(), Template = r.String() });
        defs.Background = SoundName(r);
        defs.Music = SoundName(r);
        int counters = (int)r.Read(4);
        for (int i = 0; i < counters && i < Definitions.MostCounters && !r.Overrun; i++) defs.Counters.Add(new CounterDef { Name = r.String(), Look = r.String() });
        int things = (int)r.Read(6);
        for (int i = 0; i < things && i < Definitions.MostThings && !r.Overrun; i++) defs.Things.Add(new ThingDef { Name = r.String(), Look = r.String(), Carry = r.Bool() });
        int menus = (int)r.Read(4);
        for (int i = 0; i < menus && i < Definitions.MostMenus && !r.Overrun; i++) {
            var m = new MenuDef { Name = r.String(), Title = r.Signed(12) };
            int entries = (int)r.Read(5);
            for (int j = 0; j < entries && j < Definitions.MostEntries && !r.Overrun; j++) m.Entries.Add(new MenuEntry { Id = r.String(), Item = (byte)r.Read(8),
                Count = (int)Math.Min(999u, r.VarUInt()), Text = r.Signed(12),
                Look = r.String(), Price = ReadPrice(r) });
            defs.Menus.Add(m);
        }
        defs.FilesAt = r.String(); defs.FilesName = r.String();
        int sounds = (int)r.Read(6);
        // Sound names that PictureName rejects come back empty and are dropped.
        for (int i = 0; i < sounds && i < Definitions.MostOwnSounds && !r.Overrun; i++) { var s = PictureName(r); if (s.Length > 0) defs.OwnSounds.Add(s); }
        defs.Mood = ReadMood(r);
        int effects = (int)r.Read(6);
        for (int i = 0; i < effects && i < Definitions.MostEffects && !r.Overrun; i++) defs.Effects.Add(ReadEffect(r));
        int made = (int)r.Read(6);
        double seconds = 0;
        // A made sound is kept only if it reads cleanly, fits under MostMadeSounds, reports no
        // Problem, has a new name, and keeps the running total of synth seconds at 240 or less.
        // Rejected sounds are still read so that the stream stays in step.
        for (int i = 0; i < made && !r.Overrun; i++) { var s = ReadSound(r);
            if (!r.Overrun && defs.Sounds.Count < Definitions.MostMadeSounds && s.Problem() == null && defs.MadeSound(s.Name) == null
                && seconds + Synth.Seconds(s) <= 240) { seconds += Synth.Seconds(s); defs.Sounds.Add(s); } }
        int skins = (int)r.Read(5);
        // Skins are kept only if Skin.IsLook accepts them and there is room under MostSkins.
        for (int i = 0; i < skins && !r.Overrun; i++) { var name = r.String(); if (!r.Overrun && defs.Skins.Count < Definitions.MostSkins && Skin.IsLook(name)) defs.Skins.Add(name); }
        // Tag rules, fauna, recipes, states and light are read unconditionally; the rest only when
        // there has been no overrun.
        TagCodec.ReadRules(r, defs);
        ReadFauna(r, defs);
        ReadRecipes(r, defs);
        StatesCodec.Read(r, defs);
        LightCodec.Read(r, defs);
        if (!r.Overrun) Vellevan.Net.WeaponsCodec.ReadTables(r, defs);
        if (!r.Overrun) Vellevan.Net.HoldsCodec.ReadTables(r, defs);
        if (!r.Overrun) Vellevan.Net.EffectsCodec.Read(r, defs);
        if (!r.Overrun) Vellevan.Net.CharactersCodec.ReadTables(r, defs);
        if (!r.Overrun) Vellevan.Net.LightsCodec.ReadTables(r, defs);
        if (!r.Overrun) Vellevan.Net.SoundPlacesCodec.ReadTables(r, defs);
        if (!r.Overrun) Vellevan.Net.RidingCodec.ReadTables(r, defs);
        if (!r.Overrun) Vellevan.Net.BlockBodyCodec.ReadTables(r, defs);
        if (!r.Overrun) Vellevan.Net.ChestsCodec.ReadTables(r, defs);
        if (!r.Overrun) Vellevan.Net.AtlasCodec.ReadTables(r, defs);
        if (!r.Overrun) Vellevan.Net.VideosCodec.ReadTables(r, defs);
        if (!r.Overrun) Vellevan.Net.ToolsCodec.ReadTables(r, defs);
        if (!r.Overrun) Vellevan.Net.GridCodec.ReadTables(r, defs);
        if (!r.Overrun) Vellevan.Net.EquipCodec.ReadTables(r, defs);
        if (!r.Overrun) Vellevan.Net.ClientCodec.ReadTables(r, defs);
        if (!r.Overrun) Vellevan.Net.ControlsCodec.ReadTables(r, defs);
        if (!r.Overrun) Vellevan.Net.PlayerStatesCodec.ReadTables(r, defs);
        return defs;
    }

    static string PictureName(BitReader r) {
        string name = r.String();
        // Returns the name only if Pictures.IsAnyName accepts it, and an empty string otherwise.
        return Pictures.IsAnyName(name) ? name : "";
    }

    static string SoundName(BitReader r) {
        string name = r.String();
        // Names of up to 32 characters pass; longer ones pass only if Pictures.IsSiteName accepts
        // them.
        return name.Length > 32 && !Pictures.IsSiteName(name) ? "" : name;
    }

    static void WriteRecipes(BitWriter w, Definitions defs) {
        w.Bool(defs.World.HandsBreak);
        w.Bool(defs.World.Crafting);
        // At most MostRecipes recipes are sent, with the count in eight bits.
        int count = Math.Min(Definitions.MostRecipes, defs.Recipes.Count);
        w.Write((uint)count, 8);
        for (int i = 0; i < count; i++) {
            var rc = defs.Recipes[i];
            w.Write(rc.Gives, 8);
            w.VarUInt((uint)Math.Max(0, rc.Count));
            w.String(rc.Look); w.Signed(rc.Title, 12);
            w.Write((uint)Math.Min(RecipeDef.MostNeeds, rc.Needs.Length), 3);
            for (int s = 0; s < rc.Needs.Length && s < RecipeDef.MostNeeds; s++) { w.Write(rc.Needs[s].Item, 8); w.VarUInt((uint)Math.Max(0, rc.Needs[s].Count)); }
            w.Write((uint)Math.Min(RecipeDef.MostKeeps, rc.Keeps.Length), 3);
            for (int s = 0; s < rc.Keeps.Length && s < RecipeDef.MostKeeps; s++) w.Write(rc.Keeps[s], 8);
            WritePrice(w, rc.Pays);
            // At goes as a VarUInt, and the time is clamped to 0..MostTakesMs.
            w.VarUInt(rc.At); w.VarUInt((uint)Math.Max(0, Math.Min(RecipeDef.MostTakesMs, rc.TakesMs)));
            w.Bool(rc.Known);
        }
    }

    static void ReadRecipes(BitReader r, Definitions defs) {
        defs.World.HandsBreak = r.Bool();
        defs.World.Crafting = r.Bool();
        int count = (int)r.Read(8);
        // A count above MostRecipes refuses the stream before any recipe is read.
        if (count > Definitions.MostRecipes) { r.Refuse(); return; }
        for (int i = 0; i < count && !r.Overrun; i++) {
            // Recipes are numbered in arrival order and named recipe0, recipe1 and so on.
            var rc = new RecipeDef { Id = i, Name = "recipe" + i, Gives = (byte)r.Read(8), Count = (int)Math.Min(999u, r.VarUInt()) };
            rc.Look = PictureName(r);
            rc.Title = r.Signed(12);
            int needs = (int)r.Read(3);
            // Every need is still read past the limit so the stream stays in step; the recipe is refused.
            if (needs > RecipeDef.MostNeeds) r.Refuse();
            rc.Needs = new RecipePart[Math.Min(needs, RecipeDef.MostNeeds)];
            for (int s = 0; s < needs && !r.Overrun; s++) { var part = new RecipePart { Item = (byte)r.Read(8), Count = (int)Math.Min(999u, r.VarUInt()) }; if (s < rc.Needs.Length) rc.Needs[s] = part; }
            int keeps = (int)r.Read(3);
            if (keeps > RecipeDef.MostKeeps) r.Refuse();
            rc.Keeps = new byte[Math.Min(keeps, RecipeDef.MostKeeps)];
            for (int s = 0; s < keeps && !r.Overrun; s++) { byte item = (byte)r.Read(8); if (s < rc.Keeps.Length) rc.Keeps[s] = item; }
            rc.Pays = ReadPrice(r);
            rc.At = (ushort)Math.Min(65535u, r.VarUInt());
            rc.TakesMs = (int)Math.Min(RecipeDef.MostTakesMs, r.VarUInt());
            rc.Known = r.Bool();
            // Item ids count from 1 here, so needs and keeps must lie in 1..Items.Count, while
            // Gives may be 0. At must name a block, Title must be -1 or a text index, and each
            // cost's counter must exist. A recipe that fails refuses the stream and ends the read.
            bool ok = rc.Gives <= defs.Items.Count && rc.At < defs.Blocks.Count && rc.Title >= -1 && rc.Title < defs.Texts.Count;
            foreach (var part in rc.Needs) ok &= part.Item >= 1 && part.Item <= defs.Items.Count;
            foreach (byte item in rc.Keeps) ok &= item >= 1 && item <= defs.Items.Count;
            foreach (var cost in rc.Pays) ok &= cost.Counter < defs.Counters.Count;
            if (!ok) { r.Refuse(); return; }
            defs.Recipes.Add(rc);
        }
    }

    // Figures and the animals built on them. Part sizes and offsets ride in quarters of a square.
    static void WriteFauna(BitWriter w, Definitions defs) {
        // Figures go before animals because each animal names its figure by index.
        w.VarUInt((uint)defs.Figures.Count);
        foreach (var f in defs.Figures) {
            w.Bool(f.Person);
            w.Write((uint)f.Parts.Count, 5);
            foreach (var p in f.Parts) {
                // Part sizes go as size - 1 in five bits, so sizes 1..32 survive.
                w.Write((uint)(p.W - 1), 5); w.Write((uint)(p.H - 1), 5); w.Write((uint)(p.D - 1), 5);
                // Offsets and joints go as quarters in ten signed bits. Example: 1.3 squares is
                // round(5.2) = 5 quarters, which reads back as 1.25.
                w.Signed(Quarters(p.X), 10); w.Signed(Quarters(p.Y), 10); w.Signed(Quarters(p.Z), 10);
                w.Signed(Quarters(p.JointX), 10); w.Signed(Quarters(p.JointY), 10); w.Signed(Quarters(p.JointZ), 10);
                w.Write((uint)p.Moves, 3);
                // On goes plus one, so -1 is sent as 0.
                w.Bool(p.Late); w.Bool(p.Twin); w.Bool(p.Round); w.Bool(p.Glow); w.Write((uint)(p.On + 1), 5); w.Write((uint)p.Skin, 5);
            }
        }
        w.VarUInt((uint)defs.Animals.Count);
        foreach (var a in defs.Animals) {
            w.String(a.Name); w.Write((uint)a.Figure, 10);
            w.String(a.Look);
            // Sizes and speeds drop eight bits, and the reader's shift back leaves their low eight
            // bits zero.
            w.Write((uint)a.Size, 24);
            w.Write((uint)(a.HalfWidth >> 8), 20);
            w.Write((uint)(a.Height >> 8), 20);
            w.Write((uint)(a.Speed >> 8), 16);
            w.Write((uint)(a.Run >> 8), 16);
            w.String(a.Voice ?? "");
            // VoiceEvery is sent as 0 when there is no voice, and clamped to 0..255 otherwise.
            w.Write((uint)(string.IsNullOrEmpty(a.Voice) ? 0 : Math.Max(0, Math.Min(255, a.VoiceEvery))), 8);
            w.Bool(a.Still);
        }
    }

    // Squares to quarters, rounded.
    static int Quarters(float squares) => (int)Math.Round(squares * 4);

    static void ReadFauna(BitReader r, Definitions defs) {
        int figures = (int)r.VarUInt();
        // More than 1000 figures refuses the stream before any figure is read.
        if (figures > 1000) { r.Refuse(); return; }
        for (int i = 0; i < figures && !r.Overrun; i++) {
            var f = new Figure { Person = r.Bool() };
            int n = (int)r.Read(5);
            // A figure needs 1..16 parts.
            bool ok = n >= 1 && n <= 16;
            for (int j = 0; j < n && !r.Overrun; j++) {
                var p = new FigurePart { W = (int)r.Read(5) + 1, H = (int)r.Read(5) + 1, D = (int)r.Read(5) + 1 };
                p.X = r.Signed(10) / 4f; p.Y = r.Signed(10) / 4f; p.Z = r.Signed(10) / 4f;
                p.JointX = r.Signed(10) / 4f; p.JointY = r.Signed(10) / 4f; p.JointZ = r.Signed(10) / 4f;
                uint moves = r.Read(3);
                p.Moves = (PartMoves)Math.Min(moves, 6u);
                p.Late = r.Bool(); p.Twin = r.Bool(); p.Round = r.Bool(); p.Glow = r.Bool(); p.On = (int)r.Read(5) - 1; p.Skin = (int)r.Read(5);
                // Each part may hang only from an earlier part (On < j, with -1 for none) and may
                // use a skin index no greater than its own position. A moves value above 6 also
                // fails the figure.
                ok &= moves <= 6u && p.On < j && p.Skin <= j;
                // A person's parts are named after the skin part of the same size.
                if (f.Person)
                    for (int k = 0; k < Skin.Parts.Length; k++)
                        if (p.W == Skin.Wide(k) && p.H == Skin.Tall(k) && p.D == Skin.Deep(k)) { p.Name = Skin.Parts[k]; break; }
                f.Parts.Add(p);
            }
            // One bad figure refuses the stream and stops the whole fauna read, so no animals are
            // read after it.
            if (!ok || f.Problem() != null) { r.Refuse(); return; }
            defs.Figures.Add(f);
        }
        int animals = (int)r.VarUInt();
        if (animals > 1000) { r.Refuse(); return; }
        for (int i = 0; i < animals && !r.Overrun; i++) {
            var a = new AnimalDef { Name = r.String(), Figure = (int)r.Read(10) };
            string texture = r.String();
            // A look that Skin.IsLook does not accept becomes empty.
            a.Look = Skin.IsLook(texture) ? texture : "";
            a.Size = (int)r.Read(24);
            a.HalfWidth = (int)r.Read(20) << 8;
            a.Height = (int)r.Read(20) << 8;
            a.Speed = (int)r.Read(16) << 8;
            a.Run = (int)r.Read(16) << 8;
            string voice = r.String() ?? "";
            a.VoiceEvery = (int)r.Read(8);
            // A voice is kept only if it has a name, IsAnyName accepts it and it has a nonzero
            // interval; otherwise both the voice and the interval are cleared.
            a.Voice = voice.Length > 0 && Pictures.IsAnyName(voice) && a.VoiceEvery > 0 ? voice : "";
            if (a.Voice.Length == 0) a.VoiceEvery = 0;
            a.Still = r.Bool();
            // An animal whose figure index does not exist refuses the stream and ends the read.
            if (a.Figure >= defs.Figures.Count) { r.Refuse(); return; }
            defs.Animals.Add(a);
        }
    }

    // One of the world's own made sounds: its settings, then up to eight voices and their notes.
    public static void WriteSound(BitWriter w, MadeSoundDef s) {
        w.String(s.Name);
        // The settings and each voice's parameters are raw floats, in the order ReadSound reads
        // them.
        w.Float(s.Volume); w.Float(s.Echo); w.Float(s.EchoTime);
        w.Bool(s.Loop);
        // At most eight voices are sent, with a four-bit count.
        w.Write((uint)Math.Min(8, s.Voices.Count), 4);
        for (int i = 0; i < s.Voices.Count && i < 8; i++) {
            var v = s.Voices[i];
            w.Write((uint)v.Wave, 3);
            w.Float(v.Time); w.Float(v.Pitch); w.Float(v.Bend);
            w.Float(v.Attack); w.Float(v.Decay); w.Float(v.Sustain); w.Float(v.Release);
            w.Float(v.Volume); w.Float(v.Vibrato); w.Float(v.VibratoSpeed); w.Float(v.Duty);
            w.Float(v.LowPass); w.Float(v.HighPass); w.Bool(v.Repeat);
            int notes = Math.Min(1024, v.Steps.Length);
            // Notes are capped at 1024 under an eleven-bit count, with each note in seven bits.
            w.Write((uint)notes, 11);
            for (int n = 0; n < notes; n++) w.Write(v.Steps[n], 7);
        }
    }

    public static MadeSoundDef ReadSound(BitReader r) {
        var s = new MadeSoundDef { Name = PictureName(r), Volume = r.Float(), Echo = r.Float(), EchoTime = r.Float(), Loop = r.Bool() };
        int voices = (int)r.Read(4);
        for (int i = 0; i < voices && !r.Overrun; i++) {
            var v = new VoiceDef {
                Wave = (Wave)r.Read(3),
                Time = r.Float(), Pitch = r.Float(), Bend = r.Float(),
                Attack = r.Float(), Decay = r.Float(), Sustain = r.Float(), Release = r.Float(),
                Volume = r.Float(), Vibrato = r.Float(), VibratoSpeed = r.Float(), Duty = r.Float(),
                LowPass = r.Float(), HighPass = r.Float(), Repeat = r.Bool() };
            int notes = (int)r.Read(11);
            var steps = new byte[Math.Min(notes, 1024)];
            // Every sent note is read, but only the first 1024 are kept.
            for (int n = 0; n < notes && !r.Overrun; n++) { byte note = (byte)r.Read(7); if (n < steps.Length) steps[n] = note; }
            v.Steps = steps;
            s.Voices.Add(v);
        }
        return s;
    }

    // Teams: id, name and colour.
    public static void WriteTeams(BitWriter w, IReadOnlyList<TeamInfo> teams) {
        // Teams send a four-bit count, then each team's id, name and 24-bit colour.
        w.Write((uint)teams.Count, 4);
        foreach (var t in teams) { w.String(t.Id); w.String(t.Name); w.Write((uint)t.Colour, 24); }
    }

    public static List<TeamInfo> ReadTeams(BitReader r) {
        var teams = new List<TeamInfo>();
        int n = (int)r.Read(4);
        for (int i = 0; i < n && !r.Overrun; i++) teams.Add(new TeamInfo { Id = r.String(), Name = r.String(), Colour = (int)r.Read(24) });
        return teams;
    }

    public static void WriteText(BitWriter w, Text text) {
        // A text is a key and a four-bit count of typed values, each value zigzagged.
        w.VarUInt((uint)text.Key);
        w.Write((uint)text.Values.Length, 4);
        foreach (var v in text.Values) { w.Write((uint)v.Kind, 2); w.VarUInt(BitWriter.ZigZag(v.Value)); }
    }

    public static Text ReadText(BitReader r) {
        int key = (int)r.VarUInt();
        int values = (int)r.Read(4);
        // All sent values are read, but only the first Text.MostValues are kept.
        var vs = new TextValue[Math.Min(values, Text.MostValues)];
        for (int i = 0; i < values && !r.Overrun; i++) {
            var v = new TextValue { Kind = (TextValueKind)r.Read(2), Value = BitReader.UnZigZag(r.VarUInt()) };
            if (i < vs.Length) vs[i] = v;
        }
        return new Text(key, vs);
    }

    // What everyone shares about the match.
    public static void WriteView(BitWriter w, MatchView v) {
        // The shared match view sends its version and phase, the player counts capped at 127, the
        // times, the scoreboard and team texts, the result and names, and then WordsCodec's marker
        // and BarsCodec's bars.
        w.VarUInt(v.Version);
        w.Write((uint)v.Phase, 2);
        w.Write((uint)Math.Min(v.Needed, 127), 7);
        w.Write((uint)Math.Min(v.Present, 127), 7);
        w.UInt(v.BeginsAt);
        w.VarUInt((uint)v.Round);
        w.UInt(v.ClockEnds);
        w.Write((uint)v.Scoreboard.Count, 4);
        // Each scoreboard row carries a flag for whether it is a player, a byte naming it and a
        // zigzagged score.
        foreach (var row in v.Scoreboard) { w.Bool(row.IsPlayer); w.Byte((byte)row.Who); w.VarUInt(BitWriter.ZigZag(row.Score)); }
        w.Write((uint)v.TeamStates.Count, 4);
        foreach (var (team, text) in v.TeamStates) { w.Write((uint)team, 4); WriteText(w, text); }
        w.Write((uint)v.Lines.Count, 3);
        foreach (var l in v.Lines) WriteText(w, l);
        w.Write((uint)v.Result, 3);
        w.Byte((byte)v.Winner);
        w.UInt(v.ClosesAt);
        w.String(v.Background);
        w.String(v.Music);
        w.Write((uint)Math.Min(8, v.Counters.Count), 4);
        // At most eight counters are sent, three bits each.
        for (int i = 0; i < v.Counters.Count && i < 8; i++) w.Write((uint)v.Counters[i], 3);
        WordsCodec.WriteAim(w, v.Marker);
        BarsCodec.Write(w, v.Bars);
        w.Bool(v.BackgroundSet); w.Bool(v.MusicSet);
    }

    public static MatchView ReadView(BitReader r) {
        var v = new MatchView { Version = r.VarUInt(), Phase = (MatchPhase)r.Read(2), Needed = (int)r.Read(7), Present = (int)r.Read(7), BeginsAt = r.UInt(), Round = (int)r.VarUInt(), ClockEnds = r.UInt() };
        int rows = (int)r.Read(4);
        for (int i = 0; i < rows && !r.Overrun; i++) v.Scoreboard.Add(new ScoreRow { IsPlayer = r.Bool(), Who = r.Byte(), Score = BitReader.UnZigZag(r.VarUInt()) });
        int teams = (int)r.Read(4);
        for (int i = 0; i < teams && !r.Overrun; i++) { int team = (int)r.Read(4); v.TeamStates.Add((team, ReadText(r))); }
        int lines = (int)r.Read(3);
        for (int i = 0; i < lines && !r.Overrun; i++) v.Lines.Add(ReadText(r));
        // Result is capped at 5.
        v.Result = (ResultKind)Math.Min(5u, r.Read(3));
        v.Winner = r.Byte();
        v.ClosesAt = r.UInt();
        v.Background = SoundName(r);
        v.Music = SoundName(r);
        int counters = (int)r.Read(4);
        for (int i = 0; i < counters && !r.Overrun; i++) v.Counters.Add((int)r.Read(3));
        v.Marker = WordsCodec.ReadAim(r);
        // The bars and the two set flags are read only when there has been no overrun.
        if (!r.Overrun) BarsCodec.Read(r, v.Bars);
        if (!r.Overrun) { v.BackgroundSet = r.Bool(); v.MusicSet = r.Bool(); }
        return v;
    }

    // What only this player sees: craft, menu and counters. The craft part rides only where it has something to say; the chosen recipe is offset by one so "none" is zero.
    public static void WriteOwn(BitWriter w, OwnView o) {
        w.VarUInt(o.Version);
        w.Write((uint)Math.Min(Definitions.MostCounters, o.Counters.Length), 4);
        for (int i = 0; i < o.Counters.Length && i < Definitions.MostCounters; i++) w.VarUInt((uint)Math.Max(0, o.Counters[i]));
        w.Signed(o.Menu, 5);
        w.Signed(o.Keeper, 6);
        w.VarUInt((uint)o.MenuSerial);
        w.VarUInt((uint)o.Changes.Count);
        foreach (var ch in o.Changes) { w.Write((uint)ch.Menu, 3); w.Write((uint)ch.Entry, 5); w.Bool(ch.Hidden); w.Bool(ch.Price != null); if (ch.Price != null) WritePrice(w, ch.Price); }
        // The craft flag is set when any craft field has something to send: a chosen recipe, a
        // serial, a knows list or something being made.
        bool craft = o.Craft >= 0 || o.CraftSerial != 0 || o.Knows != null || o.Making >= 0;
        w.Bool(craft);
        // Without craft data the trailing codecs are written straight away, in the same order as
        // at the end of the full path.
        if (!craft) { WordsCodec.WriteOwn(w, o); BarsCodec.Write(w, o.Bars); CharactersCodec.WriteSheet(w, o); SoundPlacesCodec.WriteOwn(w, o); ChestsCodec.WriteOwn(w, o); return; }
        // Craft is floored at -1 and sent plus one; for example, recipe 4 goes as 5, and ReadOwn
        // subtracts one.
        w.VarUInt((uint)(Math.Max(-1, o.Craft) + 1));
        w.VarUInt((uint)Math.Max(0, o.CraftSerial));
        int taught = Math.Min(Definitions.MostRecipes, o.Knows?.Length ?? 0);
        w.VarUInt((uint)taught);
        // Knows is sent as a list of flags, capped at MostRecipes.
        for (int i = 0; i < taught; i++) w.Bool(o.Knows![i]);
        w.Bool(o.Making >= 0);
        // Something being made sends its eight-bit recipe, its 32-bit end and a count left clamped
        // to 0..15.
        if (o.Making >= 0) { w.Write((uint)o.Making, 8); w.UInt(o.MakingEnds); w.Write((uint)Math.Max(0, Math.Min(15, o.MakingLeft)), 4); }
        WordsCodec.WriteOwn(w, o);
        BarsCodec.Write(w, o.Bars);
        CharactersCodec.WriteSheet(w, o);
        SoundPlacesCodec.WriteOwn(w, o);
        ChestsCodec.WriteOwn(w, o);
    }

    public static OwnView ReadOwn(BitReader r, IReadOnlyList<TextDef> texts = null) {
        var o = new OwnView { Version = r.VarUInt() };
        int counters = (int)r.Read(4);
        // The counters array is sized by the four-bit count just read.
        o.Counters = new int[counters];
        for (int i = 0; i < counters; i++) o.Counters[i] = (int)Math.Min(1000000u, r.VarUInt());
        o.Menu = r.Signed(5);
        o.Keeper = r.Signed(6);
        o.MenuSerial = (int)Math.Min(int.MaxValue, r.VarUInt());
        // At most 192 menu entry changes are read.
        int changes = (int)Math.Min(192u, r.VarUInt());
        for (int i = 0; i < changes && !r.Overrun; i++) {
            var ch = new EntryChange { Menu = (int)r.Read(3), Entry = (int)r.Read(5), Hidden = r.Bool() };
            if (r.Bool()) ch.Price = ReadPrice(r);
            o.Changes.Add(ch);
        }
        // This branch must read the same trailing codecs in the same order as WriteOwn's.
        if (!r.Bool()) { WordsCodec.ReadOwn(r, o, texts); if (!r.Overrun) BarsCodec.Read(r, o.Bars, texts); if (!r.Overrun) CharactersCodec.ReadSheet(r, o); if (!r.Overrun) SoundPlacesCodec.ReadOwn(r, o); if (!r.Overrun) ChestsCodec.ReadOwn(r, o); return o; }
        // Craft comes back as the sent value minus one, capped so that 65535 is the largest recipe
        // index.
        o.Craft = (int)Math.Min(65536u, r.VarUInt()) - 1;
        o.CraftSerial = (int)Math.Min(int.MaxValue, r.VarUInt());
        uint taught = r.VarUInt();
        // A knows list longer than MostRecipes refuses the stream and returns the view as read so
        // far.
        if (taught > Definitions.MostRecipes) { r.Refuse(); return o; }
        o.Knows = new bool[(int)taught];
        for (int i = 0; i < (int)taught && !r.Overrun; i++) o.Knows[i] = r.Bool();
        if (r.Bool()) { o.Making = (int)r.Read(8); o.MakingEnds = r.UInt(); o.MakingLeft = (int)r.Read(4); }
        WordsCodec.ReadOwn(r, o, texts);
        if (!r.Overrun) BarsCodec.Read(r, o.Bars, texts);
        if (!r.Overrun) CharactersCodec.ReadSheet(r, o);
        if (!r.Overrun) SoundPlacesCodec.ReadOwn(r, o);
        if (!r.Overrun) ChestsCodec.ReadOwn(r, o);
        return o;
    }

    public static void WriteCraftAnswer(BitWriter w, in CraftAnswer a) {
        // Recipe is clamped to 0..255 and Made to 0..15.
        w.Write((uint)Math.Max(0, Math.Min(255, a.Recipe)), 8);
        w.Write((uint)a.Result, 4);
        w.Write((uint)Math.Max(0, Math.Min(15, a.Made)), 4);
        // At most 15 shortages are sent.
        int have = Math.Min(15, a.Short?.Length ?? 0);
        w.Write((uint)have, 4);
        for (int i = 0; i < have; i++) { w.Write(a.Short![i].Item, 8); w.VarUInt((uint)Math.Max(0, a.Short[i].Count)); }
        // A null owed price is sent as an empty one.
        WritePrice(w, a.Owed ?? System.Array.Empty<Cost>());
        w.Signed(a.Reason, 12);
    }

    public static CraftAnswer ReadCraftAnswer(BitReader r) {
        // Result is capped at 8, and shortage counts at 9990.
        var a = new CraftAnswer { Recipe = (int)r.Read(8), Result = (CraftResult)Math.Min(8u, r.Read(4)), Made = (int)r.Read(4) };
        int have = (int)r.Read(4);
        a.Short = new RecipePart[have];
        for (int i = 0; i < have && !r.Overrun; i++) a.Short[i] = new RecipePart { Item = (byte)r.Read(8), Count = (int)Math.Min(9990u, r.VarUInt()) };
        a.Owed = ReadPrice(r);
        a.Reason = r.Signed(12);
        return a;
    }

    // The answer to one menu pick (spending, granting).
    public static void WriteAnswer(BitWriter w, in MenuAnswer a) {
        w.Write((uint)a.Menu, 3);
        w.Write((uint)a.Entry, 5);
        w.Write((uint)a.Result, 3);
        // A null missing price is sent as an empty one, and ReadAnswer caps Result at 4.
        WritePrice(w, a.Missing ?? System.Array.Empty<Cost>());
    }

    public static MenuAnswer ReadAnswer(BitReader r) => new MenuAnswer { Menu = (int)r.Read(3), Entry = (int)r.Read(5), Result = (Answer)Math.Min(4u, r.Read(3)), Missing = ReadPrice(r) };

    public static void WriteBlast(BitWriter w, in BlastNews b) {
        w.Signed(Fix.Small(b.X >> 8), AcrossBits); w.Signed(Fix.Small(b.Y >> 8), 24); w.Signed(Fix.Small(b.Z >> 8), AcrossBits);
        // Power goes in eighths, clamped to 0..255, so at most 31.875 survives.
        w.Write((uint)Math.Max(0f, Math.Min(255f, (float)Math.Round(b.Power * 8))), 8);
    }

    // A blast's place and its power in eighths.
    public static BlastNews ReadBlast(BitReader r) => new BlastNews { X = (long)r.Signed(AcrossBits) << 8, Y = (long)r.Signed(24) << 8, Z = (long)r.Signed(AcrossBits) << 8, Power = r.Read(8) / 8.0 };

    public static void WriteFuses(BitWriter w, IReadOnlyList<(Cell At, uint GoesAt)> fuses) {
        // At most 255 fuses are sent, each as a cell plus a 32-bit time.
        w.Write((uint)Math.Min(255, fuses.Count), 8);
        for (int i = 0; i < fuses.Count && i < 255; i++) { WriteCell(w, fuses[i].At); w.UInt(fuses[i].GoesAt); }
    }

    public static List<(Cell At, uint GoesAt)> ReadFuses(BitReader r) {
        var list = new List<(Cell, uint)>();
        int n = (int)r.Read(8);
        for (int i = 0; i < n && !r.Overrun; i++) list.Add((ReadCell(r), r.UInt()));
        return list;
    }

    public static void WriteRoster(BitWriter w, List<RosterEntry> roster) {
        // The roster count is one byte.
        w.Byte((byte)roster.Count);
        foreach (var p in roster) {
            w.Byte(p.Id); w.String(p.Name);
            w.Signed(p.Team, 5);  // -1 while on no team
            // The looks, head text, lights and states follow for each entry in this order, and
            // ReadRoster reads them in the same order.
            TagCodec.WriteLooks(w, p);
            WordsCodec.WriteHead(w, p);
            LightsCodec.WriteRoster(w, p);
            PlayerStatesCodec.WriteRoster(w, p);
        }
    }

    public static List<RosterEntry> ReadRoster(BitReader r, IReadOnlyList<TextDef> texts = null) {
        var list = new List<RosterEntry>();
        int n = r.Byte();
        for (int i = 0; i < n && !r.Overrun; i++) {
            var p = new RosterEntry { Id = r.Byte(), Name = r.String(), Team = r.Signed(5) };
            TagCodec.ReadLooks(r, p);
            WordsCodec.ReadHead(r, p, texts);
            LightsCodec.ReadRoster(r, p);
            // The states part is read only when there has been no overrun.
            if (!r.Overrun) PlayerStatesCodec.ReadRoster(r, p);
            list.Add(p);
        }
        return list;
    }
}
