using Vellevan.Core;

namespace Vellevan.Net;

/// <summary>
/// A <see cref="BlowNews"/> on the wire: the missed flag and the critical flag, then a hit's number in
/// 16 bits (a miss has none), then the point it landed at, each axis at a 256-unit grain.
/// </summary>
public static class ChanceCodec
{
    // The bits of each horizontal axis of the point.
    private const int AcrossBits = 26;

    public static void WriteBlowNews(BitWriter w, in BlowNews n)
    {
        w.Bool(n.Missed);
        w.Bool(n.Critical);
        // A miss carries no number. A hit's tenths are clamped to [0, 65535].
        if (!n.Missed) w.Write((uint)System.Math.Max(0, System.Math.Min(65535, n.Tenths)), 16);
        // Each axis drops its low 8 bits before packing. The reader shifts back, so the point
        // returns on a 256-unit grain.
        w.Signed(Fix.Small(n.X >> 8), AcrossBits);
        w.Signed(Fix.Small(n.Y >> 8), 24);
        w.Signed(Fix.Small(n.Z >> 8), AcrossBits);
    }

    public static BlowNews ReadBlowNews(BitReader r)
    {
        // Missed is read before Critical, the order they were written. A miss leaves Tenths at its
        // default.
        BlowNews n = new() { Missed = r.Bool(), Critical = r.Bool() };
        if (!n.Missed) n.Tenths = (int)r.Read(16);
        n.X = (long)r.Signed(AcrossBits) << 8;
        n.Y = (long)r.Signed(24) << 8;
        n.Z = (long)r.Signed(AcrossBits) << 8;
        return n;
    }
}
