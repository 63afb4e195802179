/*
 * Encodes players' control bits and held keys, and the level's own control definitions, as bit
 * fields. Each Read method takes the fields in the order its Write method puts them. Optional
 * parts sit behind a presence bit, so an idle input or an all-clear control mask costs a single
 * bit.
 */
using System;
using Vellevan.Core;

namespace Vellevan.Net;

public static class ControlsCodec
{
	public static void WriteRemote(BitWriter w, int controls, bool flying, int told = Controls.Count)
	{
		w.Bool(flying);
		// Keeps only the low told bits: with told = 3, a mask of 0b1111 is sent as 0b111. The
		// reader must pass the same told to stay in step.
		controls &= (1 << told) - 1;
		w.Bool(controls != 0);
		if (controls != 0) w.Write((uint)controls, told);
	}

	public static void ReadRemote(BitReader r, ref RemoteState s, int told = Controls.Count)
	{
		s.Flying = r.Bool();
		s.Controls = r.Bool() ? (int)r.Read(told) : 0;
	}

	public static void WriteInput(BitWriter w, in PlayerInput input)
	{
		bool any = input.AttackKey || input.UseKey || input.Held != 0;
		w.Bool(any);
		if (!any) return;
		w.Bool(input.AttackKey);
		w.Bool(input.UseKey);
		w.Bool(input.Held != 0);
		if (input.Held != 0) w.Write(input.Held, 16);
	}

	public static void ReadInput(BitReader r, ref PlayerInput input)
	{
		if (!r.Bool()) return;
		input.AttackKey = r.Bool();
		input.UseKey = r.Bool();
		if (r.Bool()) input.Held = (ushort)r.Read(16);
	}

	public static void WriteTables(BitWriter w, Definitions d)
	{
		// Five bits cap the count at 31, and the reader refuses anything above Controls.MostOwn.
		w.Write((uint)d.Controls.Count, 5);
		foreach (ControlDef control in d.Controls)
		{
			w.String(control.Name);
			w.Bool(control.Key != null);
			if (control.Key != null) w.String(control.Key);
			w.Bool(control.Text >= 0);
			if (control.Text >= 0) w.VarUInt((uint)control.Text);
			w.Bool(control.Others);
		}
	}

	public static void ReadTables(BitReader r, Definitions d)
	{
		int count = (int)r.Read(5);
		if (count > Controls.MostOwn)
		{
			r.Refuse($"{count} controls of the level's own; a level names at most 16");
			return;
		}
		d.Controls.Clear();
		for (int i = 0; i < count && !r.Overrun; i++)
		{
			ControlDef control = new() { Name = r.String() };
			if (r.Bool()) control.Key = r.String();
			// The varint is clamped to int.MaxValue so a huge value cannot wrap negative; the
			// check against the text count then refuses it.
			if (r.Bool()) control.Text = (int)Math.Min(int.MaxValue, r.VarUInt());
			control.Others = r.Bool();
			if (control.Text >= d.Texts.Count)
			{
				r.Refuse($"the control {control.Name} names text {control.Text}, past the tables' texts");
				return;
			}
			d.Controls.Add(control);
		}
	}
}
