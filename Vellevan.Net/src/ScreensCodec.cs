namespace Vellevan.Net;

using System;
using Vellevan.Core;

/// <summary>
/// The screens — each a face of the world bearing a video. Only this concern writes and reads
/// SCREEN changes: its placements, as a live edit, or the lot as a join's first picture.
/// </summary>
public static class ScreensCodec
{
    /// <summary>A screen side less one, six bits; the video index plus one (zero names none), six bits.</summary>
    const int SideBits = 6, VideoBits = 6;

    public static void WritePlay(BitWriter w, in ScreenPlay play)
    {
        // A negative video sends zero, meaning none; indices past 62 are clipped to 63. Video 5
        // goes as 6.
        int sent = play.Video < 0 ? 0 : Math.Min(63, play.Video + 1);
        w.Write((uint)sent, VideoBits);
        // With no video nothing more is sent, and the reader stops at the same place.
        if (sent == 0) return;
        w.UInt(play.Since);
        w.Bool(play.Once);
    }

    public static ScreenPlay ReadPlay(BitReader r)
    {
        int sent = (int)r.Read(VideoBits);
        return sent <= 0 ? ScreenPlay.None : new() { Video = sent - 1, Since = r.UInt(), Once = r.Bool() };
    }

    /// <summary>Every screen of the world — a joiner's first picture — its width and height clipped to at least one square and sent less one in six bits.</summary>
    public static void WriteWorld(BitWriter w, World world)
    {
        // At most 4096 screens go; the reader refuses any count above that.
        int sent = Math.Min(Screens.MostScreens, world.Screens.Count);
        w.VarUInt((uint)sent);
        for (int i = 0; i < sent; i++)
        {
            MapScreen s = world.Screens[i];
            Codec.WriteCell(w, s.Min);
            // Clipped to 1..64, then less one to fit six bits: a width of 64 goes as 63, a width
            // of 0 goes as 0 and reads back as 1.
            w.Write((uint)(Math.Max(1, Math.Min(Screens.MostSide, s.Width)) - 1), SideBits);
            w.Write((uint)(Math.Max(1, Math.Min(Screens.MostSide, s.Height)) - 1), SideBits);
            w.Write((uint)s.Facing, 2);
            w.Write((uint)Math.Max(0, Math.Min(Screens.Loudest, s.Volume)), 4);
            WritePlay(w, s.Play);
        }
    }

    public static void ReadWorld(BitReader r, World world)
    {
        uint count = r.VarUInt();
        // Refused before the loop, so a huge count costs no allocation.
        if (count > Screens.MostScreens) { r.Refuse(); return; }
        int videoCount = world.Defs?.OwnVideos.Count ?? 0;
        for (long i = 0; i < count && !r.Overrun; i++)
        {
            var s = new MapScreen
            {
                Min = Codec.ReadCell(r),
                Width = (int)r.Read(SideBits) + 1,
                Height = (int)r.Read(SideBits) + 1,
                Facing = (Facing)r.Read(2),
                Volume = (int)r.Read(4),
                Play = ReadPlay(r),
            };
            // A short stream adds nothing partial to the world.
            if (r.Overrun) return;
            // A screen whose video lies outside the world's own videos, or whose corners lie
            // outside the world, refuses the whole stream.
            if (s.Volume > Screens.Loudest || s.Play.Video >= videoCount || !world.Inside(s.Min) || !world.Inside(s.Max)) { r.Refuse(); return; }
            world.Screens.Add(s);
        }
    }

    /// <summary>A SCREEN change: the screen's index and what plays on it.</summary>
    public static void WriteChange(BitWriter w, in BlockOp op)
    {
        // A negative index is sent as zero.
        w.VarUInt((uint)Math.Max(0, op.Screen));
        WritePlay(w, op.Play);
    }

    public static BlockOp ReadChange(BitReader r)
    {
        uint n = r.VarUInt();
        // The change is still built after a refusal; the caller must look at the reader's state.
        if (n >= Screens.MostScreens) r.Refuse();
        ScreenPlay play = ReadPlay(r);
        return new() { Kind = OpKind.Screen, Screen = (int)Math.Min(int.MaxValue, n), Play = play, By = 255 };
    }
}
