/*
 * Carries the body slots and worn-item styling as level tables, a person's full equipment with
 * item states, another person's worn items as a sparse list, and one equipment move of input. Each
 * Read method follows its Write method bit for bit. Table reads stop at the first bad entry
 * through Refuse, keeping the slots read so far. Once the slots are read, they are numbered and
 * ArmourBoxKnown is reset before the styling entries, whose wear is checked against
 * Equipment.SlotsOf(d).
 */
using System;
using Vellevan.Core;

namespace Vellevan.Net;

//The body slots, the items worn in them, and each person's equipment.
public static class EquipCodec
{
	private const int BoxBits = 5;

	//Whether the world states any slot or any worn item.
	private static bool Any(Definitions d)
	{
		// The tables are sent whenever any slot, wear or skin is set. Otherwise a single false bit
		// stands for all of them.
		if (d.Slots.Count > 0) return true;
		foreach (ItemDef item in d.Items)
			if (item.Wear >= 0 || item.Skin.Length > 0) return true;
		return false;
	}

	public static void WriteTables(BitWriter w, Definitions d)
	{
		bool has = Any(d);
		w.Bool(has);
		if (!has) return;
		// Six bits allow up to 32 slots. The kinds and items lists each send at most 15 entries in
		// four-bit counts.
		w.Write((uint)Math.Min(32, d.Slots.Count), 6);
		for (int i = 0; i < d.Slots.Count && i < 32; i++)
		{
			SlotDef slot = d.Slots[i];
			w.String(slot.Name);
			w.Bool(slot.Title >= 0);
			if (slot.Title >= 0) w.VarUInt((uint)slot.Title);
			w.Write((uint)Math.Min(15, slot.Kinds.Length), 4);
			for (int j = 0; j < slot.Kinds.Length && j < 15; j++) w.Write((uint)slot.Kinds[j], 4);
			w.Write((uint)Math.Min(15, slot.Items.Length), 4);
			for (int j = 0; j < slot.Items.Length && j < 15; j++) w.Write(slot.Items[j], 8);
			// Count is clamped to 1..32. Body is sent plus one in three bits, so -1 goes as 0.
			w.Write((uint)Math.Max(1, Math.Min(32, slot.Count)), 6);
			w.Write((uint)(slot.Body + 1), 3);
		}
		int styled = 0;
		foreach (ItemDef item in d.Items)
			if (item.Wear >= 0 || item.Skin.Length > 0) styled++;
		w.VarUInt((uint)styled);
		foreach (ItemDef item in d.Items) if (item.Wear >= 0 || item.Skin.Length > 0)
		{
			w.Write(item.Id, 8);
			// Wear is sent plus one in six bits, so -1 (not worn) goes as 0.
			w.Write((uint)(item.Wear + 1), 6);
			w.String(item.Skin);
		}
	}

	public static void ReadTables(BitReader r, Definitions d)
	{
		if (!r.Bool()) return;
		int slots = (int)r.Read(6);
		// Six bits can hold 63, so counts from 33 to 63 are refused before anything is cleared.
		if (slots > 32) { r.Refuse(); return; }
		d.Slots.Clear();
		int rows = 0;
		for (int i = 0; i < slots && !r.Overrun; i++)
		{
			SlotDef slot = new() { Name = r.String() ?? "" };
			if (r.Bool())
			{
				slot.Title = (int)Math.Min(int.MaxValue, r.VarUInt());
				if (slot.Title >= d.Texts.Count) { r.Refuse(); return; }
			}
			int kinds = (int)r.Read(4);
			slot.Kinds = new ItemKind[kinds];
			for (int j = 0; j < kinds; j++)
			{
				uint kind = r.Read(4);
				// Kinds above 11 are refused.
				if (kind > 11) { r.Refuse(); return; }
				slot.Kinds[j] = (ItemKind)kind;
			}
			int items = (int)r.Read(4);
			slot.Items = new byte[items];
			for (int j = 0; j < items; j++)
			{
				slot.Items[j] = (byte)r.Read(8);
				if (d.Item(slot.Items[j]) == null) { r.Refuse(); return; }
			}
			slot.Count = (int)r.Read(6);
			slot.Body = (int)r.Read(3) - 1;
			// A count of 0 is refused; a Body of -1 is allowed.
			if (slot.Count < 1 || slot.Body >= Equipment.Places.Length) { r.Refuse(); return; }
			rows += slot.Count;
			d.Slots.Add(slot);
		}
		// The rows across all slots are capped at 32. For example, two slots of 20 are each
		// accepted but refused together here, after both were added.
		if (rows > 32) { r.Refuse(); return; }
		Equipment.Number(d.Slots);
		d.ArmourBoxKnown = false;
		uint styled = r.VarUInt();
		if (styled > (uint)d.Items.Count) { r.Refuse(); return; }
		for (uint i = 0; i < styled && !r.Overrun; i++)
		{
			ItemDef? item = d.Item((byte)r.Read(8));
			int wear = (int)r.Read(6) - 1;
			string skin = r.String() ?? "";
			if (item == null || wear >= Equipment.SlotsOf(d).Count) { r.Refuse(); return; }
			item.Wear = wear;
			item.Skin = skin;
		}
	}

	/// <summary>
	/// The size goes in six bits, then every cell's item in eight. Only non-empty cells carry a
	/// state bit, and a state only when the bit is set.
	/// </summary>
	public static void WriteState(BitWriter w, Equipped? equipped)
	{
		w.Bool(equipped != null);
		if (equipped == null) return;
		w.Write((uint)equipped.Size, 6);
		for (int i = 0; i < equipped.Size; i++)
		{
			w.Write(equipped.Item(i), 8);
			if (equipped.Item(i) != 0)
			{
				w.Bool(equipped.State(i) != null);
				if (equipped.State(i) != null) ToolsCodec.WriteState(w, equipped.State(i)!);
			}
		}
	}

	public static Equipped? ReadState(BitReader r)
	{
		if (!r.Bool()) return null;
		int cells = (int)r.Read(6);
		if (cells > 32) { r.Refuse(); return null; }
		Equipped result = Equipped.Of(cells);
		for (int i = 0; i < cells && !r.Overrun; i++)
		{
			byte item = (byte)r.Read(8);
			// An empty cell has no state bit after it, matching the writer.
			if (item == 0) continue;
			ItemState? state = r.Bool() ? ToolsCodec.ReadState(r) : null;
			result = result.With(i, item, state);
		}
		return result;
	}

	//Another person's wear: the size and every cell that holds an item.
	public static void WriteRemote(BitWriter w, Equipped? equipped)
	{
		int changed = 0;
		// Only non-empty cells are counted. A null or all-empty equipment sends one false bit, and
		// the reader returns null.
		if (equipped != null) for (int i = 0; i < equipped.Size; i++) if (equipped.Item(i) != 0) changed++;
		w.Bool(changed > 0);
		if (changed == 0) return;
		w.Write((uint)equipped!.Size, 6);
		w.Write((uint)changed, 6);
		for (int i = 0; i < equipped.Size; i++) if (equipped.Item(i) != 0)
		{
			// The cell index is sent in five bits, so only cells 0..31 can be named.
			w.Write((uint)i, 5);
			w.Write(equipped.Item(i), 8);
		}
	}

	public static byte[]? ReadRemote(BitReader r)
	{
		if (!r.Bool()) return null;
		int cells = (int)r.Read(6);
		int changed = (int)r.Read(6);
		if (cells > 32 || changed > cells) { r.Refuse(); return null; }
		// Cells not listed stay 0, meaning empty.
		byte[] result = new byte[cells];
		for (int i = 0; i < changed && !r.Overrun; i++)
		{
			int cell = (int)r.Read(5);
			byte item = (byte)r.Read(8);
			if (cell >= cells) { r.Refuse(); return null; }
			result[cell] = item;
		}
		return result;
	}

	public static void WriteInput(BitWriter w, in PlayerInput input)
	{
		w.Bool(input.Equip.Any);
		if (!input.Equip.Any) return;
		// The move kind takes two bits and its place six.
		w.Write((uint)input.Equip.Move, 2);
		w.Write(input.Equip.At, 6);
	}

	public static void ReadInput(BitReader r, ref PlayerInput input)
	{
		if (!r.Bool()) return;
		EquipMoveKind move = (EquipMoveKind)r.Read(2);
		int at = (int)r.Read(6);
		// A None move still consumes its bits but leaves input.Equip unchanged.
		if (move != EquipMoveKind.None) input.Equip = new EquipMove(move, at);
	}
}
