using System;
using System.Buffers;
using System.Globalization;

namespace Vellevan.Core;

/// <summary>The shape of a world's stored state: the part keys and how a save is cut
/// into region envelopes.</summary>
public static class Worlds
{
    public const int ContentLevel = 23;

    /// <summary>What a world keeps about itself.</summary>
    public const string HeadKey = "head";
    /// <summary>What the players are.</summary>
    public const string PlayersKey = "players";
    /// <summary>What the animals are.</summary>
    public const string AnimalsKey = "animals";
    /// <summary>The prefix of each region's entry, followed by its x and z.</summary>
    public const string RegionPrefix = "region:";
    /// <summary>The prefix of one site's copy kept whole, followed by its name.</summary>
    public const string SitePrefix = "site:";
    /// <summary>The world's atlas.</summary>
    public const string AtlasKey = "atlas";
    /// <summary>What the digging does when a world runs with it.</summary>
    public const string DigKey = "dig";
    /// <summary>How long a site copy's name may run.</summary>
    public const int MostCopyName = 48;
    /// <summary>How far a world's key, or a site copy's, may run.</summary>
    public const int MostKey = 64;
    /// <summary>The prefix of the chests a region holds, followed by its x and z.</summary>
    public const string ChestsPrefix = "chests:";

    public static string RegionKey(int rx, int rz)
        => RegionPrefix + rx.ToString(CultureInfo.InvariantCulture) + ":" + rz.ToString(CultureInfo.InvariantCulture);

    /// <summary>The prefix of one world's own part keys, so a world never names another's.</summary>
    public static string WorldPrefix(string world)
    {
        // FNV-1a over the name's UTF-16 chars: start from the offset basis, xor each char in, then
        // multiply by the prime, wrapping in 32 bits. The same name always gives the same prefix,
        // but two names can still share one.
        uint hash = 2166136261;
        foreach (char c in world)
        {
            hash ^= c;
            hash *= 16777619;
        }
        // Eight lowercase hex digits, so a prefix is always ten characters, for example "w" + 8
        // digits + ".".
        return "w" + hash.ToString("x8", CultureInfo.InvariantCulture) + ".";
    }

    /// <summary>The key a site's copy goes under, if its name is one a copy can take.</summary>
    public static string? SiteKey(string copy)
        => IsCopyName(copy) ? SitePrefix + copy : null;

    /// <summary>The copy a key names, if it is a site's copy.</summary>
    public static bool IsSiteKey(string key, out string copy)
    {
        // null! only satisfies the out parameter; callers read copy only when true comes back.
        copy = null!;
        if (key == null || !key.StartsWith(SitePrefix, StringComparison.Ordinal)
            || !IsCopyName(key[SitePrefix.Length..]))
            return false;
        // The same slice as tested above, taken again once it has passed.
        copy = key[SitePrefix.Length..];
        return true;
    }

    /// <summary>Whether a name is one a site's copy can take: lowercase letters, digits,
    /// and underscores, a letter first.</summary>
    public static bool IsCopyName(string name)
    {
        // The first character must be a lowercase letter, so a digit or underscore may not lead.
        if (string.IsNullOrEmpty(name) || name.Length > MostCopyName || name[0] < 'a' || name[0] > 'z')
            return false;
        foreach (char c in name)
            if (!(c >= 'a' && c <= 'z') && !(c >= '0' && c <= '9') && c != '_')
                return false;
        return true;
    }

    /// <summary>The region a key names, if it names one.</summary>
    public static bool IsRegionKey(string key, out int rx, out int rz)
    {
        rx = rz = 0;
        if (key == null || !key.StartsWith(RegionPrefix, StringComparison.Ordinal)) return false;
        // More or fewer than one colon after the prefix gives a part count other than two and the
        // key is refused.
        string[] parts = key[RegionPrefix.Length..].Split(':');
        // NumberStyles.None takes no sign, so a region key never names a negative x or z.
        return parts.Length == 2
            && int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out rx)
            && int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out rz)
            && rx < 256 && rz < 256;
    }

    /// <summary>One piece's key in a save: x in the high half, then z, and y in the low eight bits.</summary>
    public static long PieceKey(int px, int py, int pz)
        => ((long)px << 32) | ((long)pz << 8) | (uint)(py & 255);
    public static int PieceX(long key) => (int)(key >> 32);
    /// <summary>
    /// The mask drops the bits above z's 24, which is why z here never reads negative.
    /// </summary>
    public static int PieceZ(long key) => (int)((key >> 8) & 0x00FF_FFFF);
    public static int PieceY(long key) => (int)(key & 255);

    /// <summary>One stack's key in a region: x and z.</summary>
    public static long ColumnKey(int pcx, int pcz) => ((long)pcx << 32) | (uint)pcz;

    /// <summary>The key a region's chests are saved under.</summary>
    public static string ChestsKey(int rx, int rz)
        => ChestsPrefix + rx.ToString(CultureInfo.InvariantCulture) + ":" + rz.ToString(CultureInfo.InvariantCulture);

    /// <summary>The region a chest's key names, if it is one's.</summary>
    public static bool IsChestsKey(string key, out int rx, out int rz)
    {
        rx = rz = 0;
        // A chests key is checked by putting the region prefix in place of its own, so the two
        // keep the same x:z rules.
        return key != null && key.StartsWith(ChestsPrefix, StringComparison.Ordinal)
            && IsRegionKey(RegionPrefix + key[ChestsPrefix.Length..], out rx, out rz);
    }
}
