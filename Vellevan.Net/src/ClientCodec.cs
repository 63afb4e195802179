/*
 * Sends a level's client script and one flag behind a presence bit; ReadTables must take the same
 * fields in the same order that WriteTables puts them.
 */
using System;
using System.Text;
using Vellevan.Core;

namespace Vellevan.Net;

public static class ClientCodec
{
	public static void WriteTables(BitWriter w, Definitions d)
	{
		bool has = !string.IsNullOrEmpty(d.ClientScript);
		w.Bool(has);
		if (!has) return;
		byte[] script = Encoding.UTF8.GetBytes(d.ClientScript);
		w.VarUInt((uint)script.Length);
		w.Align();
		w.Bytes(script, 0, script.Length);
		w.Bool(d.TellsControls);
	}

	public static void ReadTables(BitReader r, Definitions d)
	{
		if (!r.Bool()) return;
		uint length = r.VarUInt();
		// The length is checked before aligning or reading any bytes, so an oversized length is
		// refused without allocating its buffer.
		if (length > ClientScripts.MostBytes)
		{
			r.Refuse($"a client script of {length} bytes; a level's file holds at most {ClientScripts.MostBytes}");
			return;
		}
		r.Align();
		byte[] script = r.Bytes((int)length);
		if (script == null) return;
		if (Array.IndexOf(script, (byte)0) >= 0) { r.Refuse("a client script holding a zero byte"); return; }
		d.ClientScript = Encoding.UTF8.GetString(script);
		d.TellsControls = r.Bool();
	}
}
