using System;
using System.Collections.Generic;
using Vellevan.Core;

namespace Vellevan.Net;

// Messages, marker aims, map labels and a player's own view on the wire.
public static class WordsCodec
{
    const int UpBits = 20;
    /// <summary>
    /// 26 bits across and 20 bits up are the whole-unit ranges that remain after the low 8 bits are
    /// dropped.
    /// </summary>
    const int PosShift = 8; // fractional bits a position drops on the wire
    const int MostLines = 4;

    // reads a message: no more than eight values, and refused where the text table doesn't fit it.
    public static Text ReadText(BitReader r, IReadOnlyList<TextDef>? texts)
    {
        // The table index is capped at int.MaxValue so it doesn't go negative when cast.
        var key = (int)Math.Min(int.MaxValue, r.VarUInt());
        var n = (int)r.Read(4);
        if (n > Text.MostValues) { r.Refuse(); return new(0, Array.Empty<TextValue>()); }
        var values = new TextValue[n];
        // Each value's kind takes two bits, and the value is zigzag-decoded so negative numbers
        // stay short on the wire.
        for (var i = 0; i < n && !r.Overrun; i++) values[i] = new TextValue { Kind = (TextValueKind)r.Read(2), Value = BitReader.UnZigZag(r.VarUInt()) };

        var t = new Text(key, values);
        // The text is only checked against a table when one is given and the read finished;
        // without a table any shape is accepted.
        if (texts is not null && !r.Overrun && !WorldWords.Fits(t, texts)) r.Refuse();
        return t;
    }

    /// writes an aim to <paramref name="w" />.
    public static void WriteAim(BitWriter w, in MarkerAim a)
    {
        w.Write((uint)a.Kind, 3);
        switch (a.Kind)
        {
            case MarkerAimKind.None: return;
            case MarkerAimKind.Player: w.Byte((byte)a.Id); break;
            case MarkerAimKind.Animal: w.Write((uint)a.Id, 14); break;
            case MarkerAimKind.Thing: w.Write((uint)a.Id, 16); break;
            default:
                // The position loses its low eight bits and is squeezed into its field width, so
                // aims round to whole units.
                w.Signed(Fix.Small(a.X >> PosShift), 26);
                w.Signed(Fix.Small(a.Y >> PosShift), UpBits);
                w.Signed(Fix.Small(a.Z >> PosShift), 26);
                break;
        }

        var coloured = a.Colour != 0;
        w.Bool(coloured);
        // Bit 24 of a colour marks it as set, which lets black (0) still be sent; only the 24
        // colour bits travel.
        if (coloured) w.Write(a.Colour & 0xFFFFFF, 24);
    }

    /// reads an aim back off <paramref name="r" />, confirming what it picked up.
    public static MarkerAim ReadAim(BitReader r)
    {
        var k = r.Read(3);
        // Only kinds 0 to 4 exist, so the other three-bit values are refused.
        if (k > 4) { r.Refuse(); return default; }
        var a = new MarkerAim { Kind = (MarkerAimKind)k };
        switch (a.Kind)
        {
            case MarkerAimKind.None: return a;
            case MarkerAimKind.Player: a.Id = r.Byte(); break;
            case MarkerAimKind.Animal: a.Id = (int)r.Read(14); break;
            case MarkerAimKind.Thing: a.Id = (int)r.Read(16); break;
            default:
                a.X = r.Signed(26) << PosShift;
                a.Y = r.Signed(UpBits) << PosShift;
                a.Z = r.Signed(26) << PosShift;
                break;
        }

        // The set bit is put back so the colour reads as nonzero even when it is black.
        if (r.Bool()) a.Colour = 0x1000000 | r.Read(24);
        return a;
    }

    /// sends the count, then each label—a position, a text, a size, a colour if any, and whether it is shown.
    public static void WriteLabels(BitWriter w, IReadOnlyList<MapLabel> labels)
    {
        // No more than 65,536 labels are written, which matches the limit the reader refuses
        // above.
        var n = Math.Min(WorldWords.MostLabels, labels.Count);
        w.VarUInt((uint)n);
        for (var i = 0; i < n; i++)
        {
            var l = labels[i];
            w.Signed(Fix.Small(l.X >> PosShift), 26);
            w.Signed(Fix.Small(l.Y >> PosShift), UpBits);
            w.Signed(Fix.Small(l.Z >> PosShift), 26);
            Codec.WriteText(w, l.Text);
            // The size is clamped to 5..30 to fit in five bits and to pass the reader's range
            // check.
            w.Write((uint)Math.Max(WorldWords.LeastSize, Math.Min(WorldWords.MostSize, l.Size)), 5);
            var coloured = l.Colour != 0;
            w.Bool(coloured);
            if (coloured) w.Write(l.Colour & 0xFFFFFF, 24);
            w.Bool(l.Shown);
        }
    }

    /// reads it back, refusing a count or a size out of range.
    public static void ReadLabels(BitReader r, List<MapLabel> into, IReadOnlyList<TextDef>? texts)
    {
        var n = r.VarUInt();
        if (n > WorldWords.MostLabels) { r.Refuse(); return; }
        for (var i = 0u; i < n && !r.Overrun; i++)
        {
            var l = new MapLabel { X = r.Signed(26) << PosShift, Y = r.Signed(UpBits) << PosShift, Z = r.Signed(26) << PosShift };
            l.Text = ReadText(r, texts);
            l.Size = (int)r.Read(5);
            if (l.Size < WorldWords.LeastSize || l.Size > WorldWords.MostSize) { r.Refuse(); return; }
            if (r.Bool()) l.Colour = 0x1000000 | r.Read(24);
            l.Shown = r.Bool();
            // A label whose read ran past the end is dropped instead of being half-added.
            if (!r.Overrun) into.Add(l);
        }
    }

    /// sends what changed of one label—its words and whether it is shown.
    public static void WriteLabelChange(BitWriter w, in BlockOp op)
    {
        w.VarUInt((uint)Math.Max(0, op.Label));
        // A missing text is sent as an empty text with table index zero.
        Codec.WriteText(w, op.Words ?? new Text(0, Array.Empty<TextValue>()));
        w.Bool(op.Shown);
    }

    /// reads it back.
    public static BlockOp ReadLabelChange(BitReader r, IReadOnlyList<TextDef>? texts)
    {
        // By 255 marks the change as coming from the server rather than from a player.
        var op = new BlockOp { Kind = OpKind.Label, By = 255 };
        op.Label = (int)Math.Min(int.MaxValue, r.VarUInt());
        op.Words = ReadText(r, texts);
        op.Shown = r.Bool();
        return op;
    }

    /// carries a player's own lines, watch and marker—or a single flag when there is none.
    public static void WriteOwn(BitWriter w, OwnView o)
    {
        var any = o.Lines.Count > 0 || o.Watch != WatchState.None || o.Marker.On;
        w.Bool(any);
        if (!any) return;
        var n = Math.Min(MostLines, o.Lines.Count);
        // Three bits hold up to seven lines, but no more than MostLines (four) are ever sent.
        w.Write((uint)n, 3);
        for (var i = 0; i < n; i++) Codec.WriteText(w, o.Lines[i]);
        w.Write((uint)o.Watch, 2);
        if (o.Watch != WatchState.None) w.UInt(o.WatchTick);
        WriteAim(w, o.Marker);
    }

    /// reads it back, keeping the bounds a message itself keeps.
    public static void ReadOwn(BitReader r, OwnView o, IReadOnlyList<TextDef>? texts)
    {
        if (!r.Bool()) return;
        var n = (int)r.Read(3);
        if (n > MostLines) { r.Refuse(); return; }
        // Lines are appended, so the caller owns clearing the list before reading.
        for (var i = 0; i < n && !r.Overrun; i++) o.Lines.Add(ReadText(r, texts));
        var w = r.Read(2);
        // Watch has three states, so the fourth two-bit value is refused.
        if (w > 2) { r.Refuse(); return; }
        o.Watch = (WatchState)w;
        if (o.Watch != WatchState.None) o.WatchTick = r.UInt();
        o.Marker = ReadAim(r);
    }

    /// sends a roster entry's words, where it has any.
    public static void WriteHead(BitWriter w, RosterEntry e)
    {
        w.Bool(e.Words is not null);
        if (e.Words is not null) Codec.WriteText(w, e.Words);
    }

    /// reads what <see cref="WriteHead" /> wrote.
    public static void ReadHead(BitReader r, RosterEntry e, IReadOnlyList<TextDef>? texts)
    {
        if (r.Bool()) e.Words = ReadText(r, texts);
    }
}
