/*
 * Sound-place tables go as a presence flag, a count and then each place field by field, with each
 * nullable name and optional condition behind its own flag. An own view carries just its two names
 * the same way. ReadTables rebuilds each place and checks its block ids against the block table
 * already in d. It bounds the lists and two-bit fields, and refuses a place that says nothing or
 * has neither a condition nor a site.
 */
namespace Vellevan.Net;

using System;
using Vellevan.Core;

/// <summary>
/// The world's sound-place tables — each place's sounds, the blocks and zones it stands on and
/// its conditions — and each own view's background and music.
/// </summary>
public static class SoundPlacesCodec
{
    public static void WriteTables(BitWriter w, Definitions d)
    {
        w.Bool(d.SoundPlaces.Count > 0);
        if (d.SoundPlaces.Count == 0) return;
        w.VarUInt((uint)d.SoundPlaces.Count);
        foreach (SoundPlace p in d.SoundPlaces)
        {
            Name(w, p.Background);
            Name(w, p.Music);
            Name(w, p.Where);
            w.VarUInt((uint)p.On.Length);
            foreach (ushort b in p.On) w.VarUInt(b);
            w.Bool(p.SaysZone);
            if (p.SaysZone) Places(w, p.Zones);
            w.Bool(p.Site != null);
            if (p.Site != null) Places(w, p.Copies);
            // Under and Water ride shifted up by one, so -1, 0 and 1 go as 0, 1 and 2; the reader
            // refuses 3.
            w.Write((uint)(p.Under + 1), 2);
            w.Write((uint)(p.Water + 1), 2);
            // Above and Below use long.MinValue and long.MaxValue as unset, so only a bound that
            // is set is written.
            w.Bool(p.Above != long.MinValue);
            if (p.Above != long.MinValue) w.Place(p.Above);
            w.Bool(p.Below != long.MaxValue);
            if (p.Below != long.MaxValue) w.Place(p.Below);
        }
    }

    public static void ReadTables(BitReader r, Definitions d)
    {
        if (!r.Bool()) return;
        int places = (int)r.VarUInt();
        if (places > SoundPlaces.Most) { r.Refuse(); return; }
        for (int i = 0; i < places && !r.Overrun; i++)
        {
            var place = new SoundPlace { Background = Name(r), Music = Name(r), Where = Name(r) };
            int on = (int)r.VarUInt();
            // Block ids are checked against d.Blocks, so the block table has to be read into d
            // before these tables.
            if (on < 0 || on > d.Blocks.Count) { r.Refuse(); return; }
            place.On = new ushort[on];
            for (int j = 0; j < on; j++)
            {
                uint id = r.VarUInt();
                if (id >= d.Blocks.Count) { r.Refuse(); return; }
                place.On[j] = (ushort)id;
            }
            place.SaysZone = r.Bool();
            if (place.SaysZone) place.Zones = Places(r);
            if (r.Bool())
            {
                // Only the site's presence travels: the reader marks it with an empty string and
                // fills Copies, so no site name crosses the wire.
                place.Site = "";
                place.Copies = Places(r);
            }
            uint under = r.Read(2), water = r.Read(2);
            if (under > 2 || water > 2) { r.Refuse(); return; }
            place.Under = (sbyte)(under - 1);
            place.Water = (sbyte)(water - 1);
            if (r.Bool()) place.Above = r.Place();
            if (r.Bool()) place.Below = r.Place();
            // A place is added only after its checks pass; places read before a refused one are
            // already in d.SoundPlaces.
            if (!place.SaysSomething || (!place.HasCondition && place.Site == null)) { r.Refuse(); return; }
            d.SoundPlaces.Add(place);
        }
    }

    public static void WriteOwn(BitWriter w, OwnView o)
    {
        Name(w, o.Background);
        Name(w, o.Music);
    }

    public static void ReadOwn(BitReader r, OwnView o)
    {
        o.Background = Name(r);
        o.Music = Name(r);
    }

    static void Name(BitWriter w, string s)
    {
        w.Bool(s != null);
        if (s != null) w.String(s);
    }

    static string Name(BitReader r) => r.Bool() ? r.String() : null;

    static void Places(BitWriter w, int[] places)
    {
        w.VarUInt((uint)places.Length);
        foreach (var p in places) w.VarUInt((uint)p);
    }

    static int[] Places(BitReader r)
    {
        int count = (int)r.VarUInt();
        // A count above 255 is refused, and each entry is clamped to 255, so a list read back
        // holds values from 0 to 255.
        if (count < 0 || count > 255) { r.Refuse(); return []; }
        var places = new int[count];
        for (int i = 0; i < count; i++) places[i] = (int)Math.Min(255u, r.VarUInt());
        return places;
    }
}
