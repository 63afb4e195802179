/*
 * Sends the effect tables in three counted sections: layered effects with their layers, items that
 * name a flight or burst effect, and blocks stating their own digging way, effect or sound. Floats
 * are quantized into fixed bit widths through the Share helpers, so they read back only
 * approximately and are clamped to each field's range. Indices that may be -1 are sent plus one so
 * they fit an unsigned varint. Read refuses bad entries but still consumes their bits, so the
 * fields after them stay aligned.
 */
using System;
using Vellevan.Core;

namespace Vellevan.Net;

//The layered effects, the flight and burst effects of items, and the
//digging way, effect and sound of each block.
public static class EffectsCodec
{
	private static uint Share(float v, int bits)
	{
		// Clamps v to 0..1 and then maps it onto the width's integer range. With 7 bits, 0.5 gives
		// Math.Round(63.5) = 64.
		return (uint)Math.Round(Math.Max(0f, Math.Min(1f, v)) * ((1 << bits) - 1));
	}

	private static float Share(BitReader r, int bits)
	{
		// This is the inverse of the writer, so a value only comes back close to what was sent: 64
		// of 127 reads back as about 0.504, not exactly 0.5.
		return r.Read(bits) / (float)((1 << bits) - 1);
	}

	private static void Scaled(BitWriter w, float v, float most, int bits)
	{
		w.Write(Share(v / most, bits), bits);
	}

	private static float Scaled(BitReader r, float most, int bits)
	{
		return Share(r, bits) * most;
	}

	private static void Signed(BitWriter w, float v, float most, int bits)
	{
		// Maps -most..most onto 0..1 so a signed value fits an unsigned field. With most 20, a
		// Rise of -20 sends 0 and 20 sends the top value; anything beyond is clamped.
		w.Write(Share(v / most * .5f + .5f, bits), bits);
	}

	private static float SignedOf(BitReader r, float most, int bits)
	{
		return (Share(r, bits) - .5f) * 2f * most;
	}

	public static void Write(BitWriter w, Definitions d)
	{
		int styled = 0;
		// Only the first 32 effects are considered, which matches the reader's cap of 32 entries.
		for (int i = 0; i < d.Effects.Count && i < 32; i++) if (d.Effects[i].Layered) styled++;
		w.VarUInt((uint)styled);
		for (int i = 0; i < d.Effects.Count && i < 32; i++)
		{
			EffectDef e = d.Effects[i];
			if (!e.Layered) continue;
			// Each entry names its effect index, so the effects that are not layered can be left
			// out entirely.
			w.VarUInt((uint)i);
			int most = Math.Min(12, e.Layers.Count);
			// Four bits could hold 15, but at most 12 layers are sent, and the reader refuses a
			// count over 12.
			w.Write((uint)most, 4);
			for (int j = 0; j < most; j++) WriteLayer(w, e.Layers[j]);
		}
		int themed = 0;
		foreach (ItemDef item in d.Items) if (item.FliesWith >= 0 || item.Bursts >= 0) themed++;
		w.VarUInt((uint)themed);
		foreach (ItemDef item in d.Items) if (item.FliesWith >= 0 || item.Bursts >= 0)
		{
			w.Write(item.Id, 8);
			// The values are sent plus one so that -1 (none) goes as 0.
			w.VarUInt((uint)(item.FliesWith + 1));
			w.VarUInt((uint)(item.Bursts + 1));
		}
		int mining = 0;
		// The count starts at block 1. Block 0 is never sent, and the reader refuses it.
		for (int i = 1; i < d.Blocks.Count; i++) if (Own(d.Blocks[i])) mining++;
		w.VarUInt((uint)mining);
		for (int i = 1; i < d.Blocks.Count; i++)
		{
			BlockDef b = d.Blocks[i];
			if (!Own(b)) continue;
			w.VarUInt((uint)i);
			w.Write((uint)b.Dig, 4);
			w.VarUInt((uint)(b.DigEffect + 1));
			w.String(b.DigSound ?? "");
		}
	}

	//A block stating what its breaking looks or sounds like.
	private static bool Own(BlockDef b)
		=> b.Dig != 0 || b.DigEffect >= 0 || !string.IsNullOrEmpty(b.DigSound);

	private static void WriteLayer(BitWriter w, EffectLayer l)
	{
		w.Write((uint)l.Kind, 4);
		w.String(l.Picture ?? "");
		// Frames are clamped to 1..64 and sent minus one, so 64 still fits in six bits.
		w.Write((uint)(Math.Max(1, Math.Min(64, l.Frames)) - 1), 6);
		int colours = Math.Max(1, Math.Min(4, l.Colours?.Length ?? 0));
		w.Write((uint)(colours - 1), 2);
		for (int i = 0; i < colours; i++)
			w.Write((uint)((l.Colours != null && i < l.Colours.Length ? l.Colours[i] : 0xFFFFFF) & 0xFFFFFF), 24);
		w.Write(Share(l.Opacity, 7), 7);
		Scaled(w, l.Rate, 400f, 12);
		w.Bool(l.Burst);
		Scaled(w, l.Life, 20f, 11);
		Scaled(w, l.SizeFrom, 12f, 11);
		Scaled(w, l.SizeTo, 12f, 11);
		Signed(w, l.Rise, 20f, 11);
		Scaled(w, l.Spread, 20f, 10);
		Scaled(w, l.Speed, 40f, 10);
		Signed(w, l.Gravity, 20f, 11);
		Scaled(w, l.Drag, 10f, 9);
		Scaled(w, l.Turbulence, 4f, 8);
		Scaled(w, l.Area, 8f, 9);
		Scaled(w, l.Spin, 1440f, 9);
		w.Write(Share(l.Wind, 6), 6);
		w.Write(Share(l.Inherit, 6), 6);
		w.Write((uint)l.From, 2);
		Scaled(w, l.Reach, 32f, 9);
		Scaled(w, l.Brightness, 8f, 9);
		w.Write(Share(l.Flicker, 6), 6);
		w.Write(Share(l.Strength, 6), 6);
	}

	private static EffectLayer ReadLayer(BitReader r)
	{
		EffectLayer l = new();
		uint kind = r.Read(4);
		if (kind >= (uint)EffectLayer.Names.Length) r.Refuse();
		// Even a refused kind is clamped to the last name, so the layer holds a valid enum while
		// reading continues.
		l.Kind = (LayerKind)Math.Min(kind, (ulong)EffectLayer.Names.Length - 1);
		string name = r.String();
		// A picture name not accepted by Pictures.IsAnyName is replaced by an empty string.
		l.Picture = Pictures.IsAnyName(name) ? name : "";
		l.Frames = (int)r.Read(6) + 1;
		if (!EffectLayer.IsFrames(l.Frames)) l.Frames = 1;
		int colours = (int)r.Read(2) + 1;
		l.Colours = new int[colours];
		for (int i = 0; i < colours; i++) l.Colours[i] = (int)r.Read(24);
		l.Opacity = Share(r, 7);
		l.Rate = Scaled(r, 400f, 12);
		l.Burst = r.Bool();
		// Life never reads below 0.05, even when 0 was sent.
		l.Life = Math.Max(.05f, Scaled(r, 20f, 11));
		l.SizeFrom = Scaled(r, 12f, 11);
		l.SizeTo = Scaled(r, 12f, 11);
		l.Rise = SignedOf(r, 20f, 11);
		l.Spread = Scaled(r, 20f, 10);
		l.Speed = Scaled(r, 40f, 10);
		l.Gravity = SignedOf(r, 20f, 11);
		l.Drag = Scaled(r, 10f, 9);
		l.Turbulence = Scaled(r, 4f, 8);
		l.Area = Scaled(r, 8f, 9);
		l.Spin = Scaled(r, 1440f, 9);
		l.Wind = Share(r, 6);
		l.Inherit = Share(r, 6);
		uint from = r.Read(2);
		// A From value past the known names falls back to 0.
		l.From = from < (uint)EffectLayer.FromNames.Length ? (LayerFrom)from : 0;
		l.Reach = Scaled(r, 32f, 9);
		l.Brightness = Scaled(r, 8f, 9);
		l.Flicker = Share(r, 6);
		l.Strength = Share(r, 6);
		return l;
	}

	public static void Read(BitReader r, Definitions d)
	{
		int most = (int)Math.Min(32u, r.VarUInt());
		for (int i = 0; i < most && !r.Overrun; i++)
		{
			uint kind = r.VarUInt();
			int count = (int)r.Read(4);
			// A refused count or unknown kind still has its layers read, keeping the following
			// bits aligned; the layers are kept only for a known kind.
			if (count > 12) r.Refuse();
			bool known = kind < (uint)d.Effects.Count;
			if (!known) r.Refuse();
			for (int j = 0; j < count && !r.Overrun; j++)
			{
				EffectLayer l = ReadLayer(r);
				if (known && !r.Overrun)
					d.Effects[(int)kind].Layers.Add(l);
			}
		}
		int items = (int)Math.Min(250u, r.VarUInt());
		for (int i = 0; i < items && !r.Overrun; i++)
		{
			byte id = (byte)r.Read(8);
			// Each value is clamped to int.MaxValue before one is subtracted, so 0 becomes -1
			// (none) and a huge varint cannot wrap.
			int flies = (int)Math.Min(int.MaxValue, r.VarUInt()) - 1;
			int bursts = (int)Math.Min(int.MaxValue, r.VarUInt()) - 1;
			ItemDef? item = d.Item(id);
			// A refused entry leaves the item's effects as they were.
			if (item == null || flies >= d.Effects.Count || bursts >= d.Effects.Count) r.Refuse();
			else { item.FliesWith = flies; item.Bursts = bursts; }
		}
		int mining = (int)Math.Min(65535u, r.VarUInt());
		for (int i = 0; i < mining && !r.Overrun; i++)
		{
			uint block = r.VarUInt();
			uint way = r.Read(4);
			int effect = (int)Math.Min(int.MaxValue, r.VarUInt()) - 1;
			string sound = r.String();
			// Block 0, blocks past the table, ways above 9, unknown effects and sounds over 65
			// characters are refused.
			if (block == 0 || block >= (uint)d.Blocks.Count || way > 9
				|| effect >= d.Effects.Count || sound.Length > 65) r.Refuse();
			else
			{
				BlockDef b = d.Blocks[(int)block];
				b.Dig = (DigWay)way;
				b.DigEffect = effect;
				b.DigSound = sound;
			}
		}
	}
}
