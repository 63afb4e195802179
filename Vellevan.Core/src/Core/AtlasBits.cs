using System;
using System.Collections.Generic;
using System.Numerics;

namespace Vellevan.Core;

/// <summary>
/// The atlas's fog: the world is cut into areas of 16 by 16 blocks, and areas into regions of 16
/// by 16 areas, each region's areas one bit apiece in four words (bit (az &amp; 15) * 16 + (ax &amp; 15)).
/// Also the icons and colours a mark may have.
/// </summary>
public static class Atlas
{
    /// <summary>The icons a mark may show, by number; three bits carry one.</summary>
    public static readonly string[] Icons = { "star", "flag", "house", "skull", "sword", "chest", "heart", "eye" };

    /// <summary>The icons an atlas offers when its level names none: all of them.</summary>
    public static readonly byte[] UsualIcons = { 0, 1, 2, 3, 4, 5, 6, 7 };

    /// <summary>The colours a player's mark may have, as 0xRRGGBB, and their names; three bits carry one.</summary>
    public static readonly int[] Colours = { 0xD83A2E, 0xE8892B, 0x4FA03A, 0x3A78D8, 0x8A4FC8, 0xF0F0F0, 0xE8C547, 0x303030 };
    public static readonly string[] ColourNames = { "red", "orange", "green", "blue", "purple", "white", "gold", "black" };

    public static long RegionKey(int rx, int rz) => (long)rz << 32 | (uint)rx;
    public static int RegionX(long key) => (int)key;
    public static int RegionZ(long key) => (int)(key >> 32);

    /// <summary>The word and the bit of an area within its region's four words.</summary>
    public static int Word(int ax, int az) => (az & 15) >> 2;
    public static ulong Bit(int ax, int az) => 1UL << ((az & 3) << 4 | ax & 15);

    /// <summary>How many bits are set.</summary>
    public static int Ones(ulong[] words)
    {
        int n = 0;
        foreach (ulong w in words) n += BitOperations.PopCount(w);
        return n;
    }

    /// <summary>How many areas cover a side of the world so many blocks long.</summary>
    public static int AreasAcross(int blocks) => (blocks + 15) >> 4;

    /// <summary>How far a player sees the land about him: the atlas's reveal, and further the
    /// higher he stands over it, a block for every block up to as much again.</summary>
    public static int ReachAt(int reveal, int high) => reveal + Math.Min(reveal, Math.Max(0, high));

    /// <summary>Marks seen every area of the world whose middle lies within reach of (x, z), in
    /// blocks; the regions changed go in changed. How many areas were newly seen.</summary>
    public static int Lift(AtlasSeen seen, int x, int z, int reach, int sizeX, int sizeZ, HashSet<long> changed)
        => Circle(seen, x, z, reach, sizeX, sizeZ, changed, false);

    /// <summary>Lift's other way: the areas within reach are fogged again.</summary>
    public static int Cover(AtlasSeen seen, int x, int z, int reach, int sizeX, int sizeZ, HashSet<long> changed)
        => Circle(seen, x, z, reach, sizeX, sizeZ, changed, true);

    static int Circle(AtlasSeen seen, int x, int z, int reach, int sizeX, int sizeZ, HashSet<long> changed, bool hide)
    {
        int count = 0;
        long most = (long)reach * reach;
        int ax0 = Math.Max(0, (x - reach) >> 4), ax1 = Math.Min(AreasAcross(sizeX) - 1, (x + reach) >> 4);
        int az0 = Math.Max(0, (z - reach) >> 4), az1 = Math.Min(AreasAcross(sizeZ) - 1, (z + reach) >> 4);
        for (int az = az0; az <= az1; az++)
            for (int ax = ax0; ax <= ax1; ax++)
            {
                long dx = (ax << 4) + 8 - x, dz = (az << 4) + 8 - z;
                if (dx * dx + dz * dz > most || !(hide ? seen.Unsee(ax, az) : seen.See(ax, az))) continue;
                count++;
                changed?.Add(RegionKey(ax >> 4, az >> 4));
            }
        return count;
    }

    /// <summary>The share of the world's areas seen, from 0 to 1.</summary>
    public static double Share(AtlasSeen seen, int sizeX, int sizeZ)
    {
        long all = (long)AreasAcross(sizeX) * AreasAcross(sizeZ);
        return all <= 0 ? 0 : Math.Min(1, seen.Count / (double)all);
    }
}
