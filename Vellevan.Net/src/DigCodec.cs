using System;
using System.Collections.Generic;
using Vellevan.Core;

namespace Vellevan.Net;

//The digs news carries, each its cell and how far worked it stands of
//the hits it needs, in sixteenths.
public static class DigCodec
{
	public const int MostDigs = 64;

	public static void Write(BitWriter w, IReadOnlyList<DigNews>? digs)
	{
		// At most 64 digs go out; later ones in the list are dropped without notice.
		int most = Math.Min(MostDigs, digs?.Count ?? 0);
		w.VarUInt((uint)most);
		for (int i = 0; i < most; i++)
		{
			w.Byte(digs![i].Id);
			Codec.WriteCell(w, digs[i].Cell);
			// Sixteenths are clamped to 0..15 to fit four bits.
			w.Write((uint)Math.Max(0, Math.Min(15, digs[i].Sixteenths)), 4);
		}
	}

	public static void Read(BitReader r, List<DigNews> into)
	{
		into.Clear();
		uint most = r.VarUInt();
		if (most > (uint)MostDigs)
		{
			r.Refuse();
			return;
		}
		for (int i = 0; i < (int)most && !r.Overrun; i++)
		{
			DigNews d = new()
			{
				Id = r.Byte(),
				Cell = Codec.ReadCell(r),
				Sixteenths = (int)r.Read(4),
			};
			// A dig cut short by running out of bits is not added.
			if (!r.Overrun) into.Add(d);
		}
	}

	//How far a digging stands of the hits it needs, sixteenths.
	public static int SixteenthsOf(int spent, int needed)
		=> needed > 0 ? Math.Max(0, Math.Min(15, spent * 16 / needed)) : 0;
}
