using System.Collections.Generic;
using Vellevan.Core;

namespace Vellevan.Net;

/// <summary>
/// A player's screen bars onto the wire: their count in three bits, then each one's slot name (a
/// string), its fill in thousandths, an optional text and an optional colour.
/// </summary>
public static class BarsCodec
{
    public static void Write(BitWriter w, List<ScreenBar> bars)
    {
        // At most 4 bars are sent. The count takes 3 bits and the reader refuses anything above 4.
        int count = System.Math.Min(ScreenBar.Most, bars.Count);
        w.Bool(count > 0);
        if (count == 0) return;
        w.Write((uint)count, 3);
        for (int i = 0; i < count; i++)
        {
            ScreenBar bar = bars[i];
            w.String(bar.Slot ?? "");
            // Fill is clamped to [0, 1] and sent in thousandths in 10 bits. For example, 0.4567
            // goes out as 457.
            w.Write((uint)System.Math.Round(System.Math.Max(0f, System.Math.Min(1f, bar.Fill)) * 1000f), 10);
            w.Bool(bar.Text is not null);
            if (bar.Text is not null) Codec.WriteText(w, bar.Text);
            // A negative Colour means no colour is sent. Only the low 24 bits travel.
            w.Bool(bar.Colour >= 0);
            if (bar.Colour >= 0) w.Write((uint)(bar.Colour & 0xFFFFFF), 24);
        }
    }

    /// <summary>Reads them onto <paramref name="bars"/>; a slot name longer than 24 characters refuses.</summary>
    public static void Read(BitReader r, List<ScreenBar> bars, IReadOnlyList<TextDef>? texts = null)
    {
        if (!r.Bool()) return;
        int count = (int)r.Read(3);
        if (count > ScreenBar.Most) { r.Refuse(); return; }
        for (int i = 0; i < count && !r.Overrun; i++)
        {
            // Colour starts at -1 so that a bar sent without a colour reads back the same way.
            ScreenBar bar = new() { Slot = r.String(), Colour = -1 };
            if (bar.Slot.Length > ScreenBar.MostSlot) { r.Refuse(); return; }
            // Ten bits can carry up to 1023, so 1001 to 1023 read as a full bar.
            bar.Fill = System.Math.Min(1000u, r.Read(10)) / 1000f;
            if (r.Bool()) bar.Text = texts is null ? Codec.ReadText(r) : WordsCodec.ReadText(r, texts);
            if (r.Bool()) bar.Colour = (int)(r.Read(24) & 0xFFFFFFu);
            // A bar whose read overran partway is dropped, not added half-filled.
            if (!r.Overrun) bars.Add(bar);
        }
    }
}
