namespace Vellevan.Net;

using System;
using Vellevan.Core;

/// <summary>
/// The world's punch rule and the looks other worlds' definitions gave, and each roster entry's
/// look, tint and show-switches.
/// </summary>
public static class TagCodec
{
    /// <summary>Knockback rides in hundredths.</summary>
    const double KnockbackUnit = 100;

    const int LookBits = 6;

    /// <summary>The punch switch and its knockback, then the given looks that still fit beside the world's own skins.</summary>
    public static void WriteRules(BitWriter w, Definitions d)
    {
        w.Bool(d.World.Punch);
        // Knockback clipped to 0..40 and sent in hundredths: 2.5 goes as 250.
        if (d.World.Punch) w.VarUInt((uint)Math.Round(Math.Max(0, Math.Min(40, d.World.PunchKnockback)) * KnockbackUnit));
        // Looks and skins share 32 places, the skins counted up to 16; with 10 skins at most 22
        // given looks go.
        int sent = Math.Min(Math.Max(0, Definitions.MostLooks - Math.Min(Definitions.MostSkins, d.Skins.Count)),
            d.GivenLooks.Count);
        w.Write((uint)sent, LookBits);
        for (int i = 0; i < sent; i++) w.String(d.GivenLooks[i]);
    }

    public static void ReadRules(BitReader r, Definitions d)
    {
        d.World.Punch = r.Bool();
        if (d.World.Punch) d.World.PunchKnockback = Math.Min(4000d, r.VarUInt()) / KnockbackUnit;
        for (int n = (int)r.Read(LookBits), i = 0; i < n && !r.Overrun; i++)
        {
            string look = r.String();
            // Looks past the 32 places are read but dropped; an invalid look is kept as an empty
            // string so later indices stay put.
            if (!r.Overrun && d.Skins.Count + d.GivenLooks.Count < Definitions.MostLooks)
                d.GivenLooks.Add(Skin.IsLook(look) ? look : "");
        }
    }

    public static void WriteLooks(BitWriter w, RosterEntry e)
    {
        w.Write((uint)Math.Max(0, Math.Min(63, e.Look)), 6);
        // Bit 24 marks a tint as set; only the low 24 bits of colour are sent.
        bool tinted = (e.Tint & 0x1000000) != 0;
        w.Bool(tinted);
        if (tinted) w.Write(e.Tint & 0xffffff, 24);
        w.Bool(e.NameHidden);
        w.Bool(e.Hidden);
    }

    public static void ReadLooks(BitReader r, RosterEntry e)
    {
        e.Look = (int)r.Read(6);
        e.Tint = r.Bool() ? 0x1000000u | (uint)r.Read(24) : 0u;
        e.NameHidden = r.Bool();
        e.Hidden = r.Bool();
    }
}
