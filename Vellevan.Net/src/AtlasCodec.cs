using System;
using System.Collections.Generic;
using Vellevan.Core;

namespace Vellevan.Net;

/// <summary>
/// The atlas on the wire: its book, a player's mark commands up, and the exploration ledger and
/// board sent down. Every index a read finds is checked against the loaded `Definitions`.
/// </summary>
public static class AtlasCodec
{
    /// <summary>
    /// The most discoveries one event carries; past it the rest are not sent.
    /// </summary>
    public const int MostRegionsAnEvent = 512;

    /// <summary>
    /// The atlas's book onto the wire: its look, its fog, its default reveal, what it shows, its
    /// icons, its zoom range, its frame, its payment, its minimap flag and the sites it names.
    /// </summary>
    public static void WriteTables(BitWriter w, Definitions d)
    {
        AtlasDef a = d.Atlas;
        // The presence bit comes first. When it is false, ReadTables returns at once and leaves
        // d.Atlas as it was.
        w.Bool(a is not null);
        if (a is null) return;
        w.Write((uint)a.Look, 2);
        w.String(a.Picture ?? "");
        w.Write((uint)a.Fog, 2);
        // Reveal is sent clamped to [8, MostRegionsAnEvent], so 3 goes out as 8 and 900 as 512.
        // The reader clamps again, so a hand-built value lands in the same range.
        w.VarUInt((uint)Math.Max(8, Math.Min(MostRegionsAnEvent, a.Reveal)));
        w.Byte((byte)a.Shows);
        // The icon count rides in 4 bits. It is capped to Atlas.Icons.Length because the reader
        // refuses any list longer than that.
        int icons = Math.Min(Atlas.Icons.Length, a.Icons.Length);
        w.Write((uint)icons, 4);
        for (int i = 0; i < icons; i++) w.Write(a.Icons[i], 3);
        // Both zoom ends are kept within [1, 64]. The reader also raises ZoomMost to at least
        // ZoomLeast.
        w.VarUInt((uint)Math.Max(1, Math.Min(64, a.ZoomLeast)));
        w.VarUInt((uint)Math.Max(1, Math.Min(64, a.ZoomMost)));
        w.String(a.Frame ?? "");
        w.Byte(a.Needs);
        w.Bool(a.Minimap);
        w.VarUInt((uint)a.Sites.Count);
        foreach (AtlasSite site in a.Sites)
        {
            // Varints are unsigned, so a negative coordinate is sent as 0.
            w.VarUInt((uint)Math.Max(0, site.X));
            w.VarUInt((uint)Math.Max(0, site.Z));
            // Signed clamps to 12 bits, [-2048, 2047]. The reader refuses any negative text index.
            w.Signed(site.Text, 12);
        }
    }

    /// <summary>
    /// The atlas's book read onto <paramref name="d"/>, sites included: a name that is not one of
    /// <see cref="Pictures"/>' names is no picture.
    /// </summary>
    public static void ReadTables(BitReader r, Definitions d)
    {
        if (!r.Bool()) return;
        AtlasDef a = new()
        {
            Look = (AtlasLook)Math.Min(2u, r.Read(2)),
            Picture = Picture(r),
            Fog = (AtlasFog)r.Read(2),
            Reveal = (int)Math.Max(8, Math.Min(MostRegionsAnEvent, r.VarUInt())),
            Shows = (AtlasShows)r.Byte()
        };
        int icons = (int)r.Read(4);
        // This check runs before the array is allocated, so a bad count costs nothing.
        if (icons > Atlas.Icons.Length) { r.Refuse("an atlas book's icon list is longer than the game's"); return; }
        a.Icons = new byte[icons];
        for (int i = 0; i < icons; i++) a.Icons[i] = (byte)r.Read(3);
        a.ZoomLeast = (int)Math.Max(1, Math.Min(64, r.VarUInt()));
        a.ZoomMost = (int)Math.Max(a.ZoomLeast, Math.Min(64, r.VarUInt()));
        a.Frame = Picture(r);
        a.Needs = r.Byte();
        a.Minimap = r.Bool();
        uint sites = r.VarUInt();
        // The site count is bounded before the loop, so a huge count can't drive it.
        if (sites > 4096) { r.Refuse("an atlas names more sites than the game's ceiling"); return; }
        // The loop stops on overrun, so a short packet doesn't keep reading defaults up to the
        // claimed count.
        for (uint s = 0; s < sites && !r.Overrun; s++)
        {
            AtlasSite site = new()
            {
                X = (int)Math.Min(1 << 20, r.VarUInt()),
                Z = (int)Math.Min(1 << 20, r.VarUInt()),
                Text = r.Signed(12)
            };
            // Site texts index d.Texts, so the texts must already be loaded on d.
            if (site.Text < 0 || site.Text >= d.Texts.Count) { r.Refuse("an atlas names a text this bundle lacks"); return; }
            a.Sites.Add(site);
        }
        if (a.Needs > d.Items.Count) { r.Refuse("an atlas's payment is an item this bundle lacks"); return; }
        // Every refusal in this method returns before this line, so a refused book never replaces
        // d.Atlas.
        d.Atlas = a;
    }

    private static string Picture(BitReader r)
    {
        // A picture name that is not known is kept as the empty string rather than refused.
        string name = r.String() ?? "";
        return Pictures.IsAnyName(name) ? name : "";
    }

    /// <summary>A player's mark command: put a mark down, or remove one by its id.</summary>
    public static void WriteInput(BitWriter w, in PlayerInput input)
    {
        AtlasMarkInput mark = input.Mark;
        w.Bool(mark.Any);
        if (!mark.Any) return;
        w.Bool(mark.Put);
        if (mark.Put)
        {
            w.Write(mark.Icon, 3);
            w.Write(mark.Colour, 3);
            w.VarUInt((uint)Math.Max(0, mark.X));
            w.VarUInt((uint)Math.Max(0, mark.Z));
        }
        else
        {
            w.VarUInt((uint)Math.Max(0, mark.Id));
        }
    }

    /// <summary>
    /// An absent mark leaves input.Mark untouched. A present one is exactly one of Put or Remove,
    /// chosen by the second bit.
    /// </summary>
    public static void ReadInput(BitReader r, ref PlayerInput input)
    {
        if (!r.Bool()) return;
        AtlasMarkInput mark = default;
        if (r.Bool())
        {
            mark.Put = true;
            mark.Icon = (byte)r.Read(3);
            mark.Colour = (byte)r.Read(3);
            // Coordinates are capped at 1 << 20 (1048576).
            mark.X = (int)Math.Min(1 << 20, r.VarUInt());
            mark.Z = (int)Math.Min(1 << 20, r.VarUInt());
        }
        else
        {
            mark.Remove = true;
            // Capping at int.MaxValue keeps the cast from turning a large varint negative.
            mark.Id = (int)Math.Min(int.MaxValue, r.VarUInt());
        }
        input.Mark = mark;
    }

    /// <summary>The word to one player: their welcome byte, and whether the board is open to them.</summary>
    public static byte[] VisibilityPacket(byte welcome, bool open)
        => [2, welcome, open ? (byte)1 : (byte)0];

    /// <summary>
    /// Layout: the whole flag, up to MostRegionsAnEvent regions, then a presence bit and up to 160
    /// markers. Regions past the cap are dropped.
    /// </summary>
    public static void WriteEvent(BitWriter w, bool whole, IReadOnlyList<(long, ulong[])>? regions, IReadOnlyList<AtlasMarker>? markers)
    {
        w.Bool(whole);
        int count = Math.Min(MostRegionsAnEvent, regions?.Count ?? 0);
        w.VarUInt((uint)count);
        for (int i = 0; i < count; i++)
        {
            (long key, ulong[] mask) = regions![i];
            w.VarUInt((uint)Math.Max(0, Atlas.RegionX(key)));
            w.VarUInt((uint)Math.Max(0, Atlas.RegionZ(key)));
            // Every region always sends exactly four mask words. Missing words go out as 0 and
            // extra ones are dropped, because the reader takes a fixed four.
            for (int half = 0; half < 4; half++) w.VarULong((ulong)(mask is not null && half < mask.Length ? mask[half] : 0));
        }
        w.Bool(markers is not null);
        if (markers is null) return;
        // The board is capped at 160 because the reader refuses more.
        int kept = Math.Min(160, markers.Count);
        w.VarUInt((uint)kept);
        for (int i = 0; i < kept; i++)
        {
            AtlasMarker market = markers[i];
            w.VarUInt((uint)Math.Max(0, market.Id));
            w.Write(market.Icon, 3);
            w.Write(market.Colour, 3);
            w.VarUInt((uint)Math.Max(0, market.X));
            w.VarUInt((uint)Math.Max(0, market.Z));
            // The text is clamped to [-1, 4095], which fits the 13 signed bits.
            w.Signed(Math.Max(-1, Math.Min(4095, market.Text)), 13);
            w.Byte(market.Owner);
        }
    }

    /// <summary>
    /// Reads one event onto a joiner's books and gives back its news: whether the server said
    /// everything first (which clears the regions learned before), the discoveries it carries
    /// (taken into those already known), and the board when it carries one. `texts` is the count
    /// of the loaded bundle's texts; a marker naming one past it refuses the whole read.
    /// </summary>
    public static bool ReadEvent(BitReader r, AtlasSeen seen, out List<AtlasMarker>? markers, int texts)
    {
        markers = null;
        bool whole = r.Bool();
        uint count = r.VarUInt();
        // The count is refused before allocating. The checked cast cannot fail once count ≤ 512.
        if (count > MostRegionsAnEvent) { r.Refuse(); return false; }
        var found = new List<(long, ulong[])>(checked((int)count));
        for (uint i = 0; i < count && !r.Overrun; i++)
        {
            // Region coordinates are capped at 1 << 16 before they are made into a key.
            int rx = (int)Math.Min(1 << 16, r.VarUInt());
            int rz = (int)Math.Min(1 << 16, r.VarUInt());
            var mask = new ulong[4];
            for (int half = 0; half < 4; half++) mask[half] = r.VarULong();
            found.Add((Atlas.RegionKey(rx, rz), mask));
        }
        List<AtlasMarker>? board = null;
        // The board's presence bit is read only if the regions read cleanly.
        if (!r.Overrun && r.Bool())
        {
            uint kept = r.VarUInt();
            if (kept > 160) { r.Refuse(); return false; }
            board = new List<AtlasMarker>(checked((int)kept));
            for (uint i = 0; i < kept && !r.Overrun; i++)
            {
                AtlasMarker marker = new()
                {
                    Id = (int)Math.Min(int.MaxValue, r.VarUInt()),
                    Icon = (byte)r.Read(3),
                    Colour = (byte)r.Read(3)
                };
                marker.X = (int)Math.Min(1 << 20, r.VarUInt());
                marker.Z = (int)Math.Min(1 << 20, r.VarUInt());
                marker.Text = r.Signed(13);
                marker.Owner = r.Byte();
                // Only the upper bound is checked, so a negative text such as -1 passes.
                if (marker.Text >= texts) { r.Refuse(); return false; }
                board.Add(marker);
            }
        }
        // seen is changed only after the whole event has read cleanly. A refused or short event
        // leaves the known regions as they were.
        if (r.Overrun) return false;
        // The clear runs before the new regions are taken, so after a whole event seen holds just
        // what that event carried.
        if (whole) seen.Clear();
        foreach ((long key, ulong[] mask) in found) seen.Take(key, mask);
        markers = board;
        return true;
    }
}
