using System.Collections.Generic;
using Vellevan.Core;

namespace Vellevan.Net;

/// <summary>
/// Effect news' wire forms: an aim is a kind in two bits and, by kind, a soul's byte, an effect's id
/// or (only where asked for) a place.
/// </summary>
public static class BreathCodec
{
    /// <summary>The most ongoing effects one event names.</summary>
    public const int MostLasting = 64;

    /// <summary>One aim, placed or not: its kind in two bits, then its reference.</summary>
    public static void WriteAim(BitWriter w, in EffectAim a, bool place)
    {
        // The kind takes 2 bits. What follows depends on the kind.
        w.Write((uint)a.Kind & 3, 2);
        switch (a.Kind)
        {
            case AimKind.Player: w.Byte((byte)a.Id); break;
            case AimKind.Animal: w.Write((uint)a.Id, 14); break;
            // A place is only written when asked for. Each axis drops its low 8 bits, and the
            // reader shifts back, so a place returns on a 256-unit grain.
            case AimKind.Place when place: w.Signed(Fix.Small(a.X >> 8), 26); w.Signed(Fix.Small(a.Y >> 8), 24); w.Signed(Fix.Small(a.Z >> 8), 26); break;
        }
    }

    public static EffectAim ReadAim(BitReader r, bool place, bool ahead)
    {
        EffectAim a = new() { Kind = (AimKind)r.Read(2) };
        switch (a.Kind)
        {
            // A soul byte of 255 is refused.
            case AimKind.Player: a.Id = r.Byte(); if (a.Id == 255) r.Refuse(); break;
            // An animal id of 0 is refused.
            case AimKind.Animal: a.Id = (int)r.Read(14); if (a.Id == 0) r.Refuse(); break;
            case AimKind.Place:
                if (place)
                {
                    a.X = (long)r.Signed(26) << 8;
                    a.Y = (long)r.Signed(24) << 8;
                    a.Z = (long)r.Signed(26) << 8;
                }
                break;
            // Unknown kinds are refused unless ahead is true.
            default:
                if (!ahead) r.Refuse();
                break;
        }
        return a;
    }

    /// <summary>
    /// One bit for whether the news is aimed, then its serial byte, its origin (never with a place)
    /// and its terminal (with a place).
    /// </summary>
    public static void WriteAimed(BitWriter w, in EffectNews e)
    {
        w.Bool(e.Aimed);
        if (!e.Aimed) return;
        w.Byte(e.Serial);
        // The origin is written without a place. The reader rebuilds a place origin from the news'
        // own X, Y and Z.
        WriteAim(w, e.From, false);
        WriteAim(w, e.Toward, true);
    }

    public static void ReadAimed(BitReader r, ref EffectNews e)
    {
        e.Aimed = r.Bool();
        if (!e.Aimed) return;
        // e.X, e.Y and e.Z must be read before this method, because a place origin copies them.
        e.Serial = r.Byte();
        e.From = ReadAim(r, false, false);
        if (e.From.Kind == AimKind.Place)
        {
            // A place origin is the news' own position.
            e.From.X = e.X;
            e.From.Y = e.Y;
            e.From.Z = e.Z;
        }
        // The terminal is read with place and ahead, so an unknown kind is accepted here.
        e.Toward = ReadAim(r, true, true);
    }

    /// <summary>
    /// An event's ongoing effects: their count, then each one's effect news.
    /// </summary>
    public static void WriteLasting(BitWriter w, IReadOnlyList<EffectNews> lasting)
    {
        int kept = System.Math.Min(MostLasting, lasting.Count);
        w.VarUInt((uint)kept);
        for (int i = 0; i < kept; i++) Codec.WriteEffectNews(w, lasting[i]);
    }

    public static List<EffectNews> ReadLasting(BitReader r)
    {
        var lasting = new List<EffectNews>();
        uint count = r.VarUInt();
        // The count is refused before the loop so it can't drive a long read.
        if (count > MostLasting) { r.Refuse(); return lasting; }
        for (int i = 0; i < count && !r.Overrun; i++)
        {
            EffectNews effect = Codec.ReadEffectNews(r);
            if (!effect.Aimed) r.Refuse(); // an ongoing effect is always aimed
            lasting.Add(effect);
        }
        return lasting;
    }
}
