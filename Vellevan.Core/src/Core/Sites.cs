/*
 * Keeps placed sites and what they save while empty, and maps between a site's own grid and the
 * world. A SiteCopy holds a SiteScope for its placement and a SiteSave for its state, memory,
 * drawers and PackedAnimal records. SiteScope turns the site about the vertical axis by whole
 * quarter turns before offsetting it to its world origin. It does this in both directions for
 * whole cells, for 16.16 fixed-point positions, for facings and for yaws.
 */
using System;
using System.Collections.Generic;

namespace Vellevan.Core;

/// <summary>
/// A generated site (a dungeon): the world cells it was laid in, its name, and
/// what it keeps while it stands empty.
/// </summary>
public sealed class SiteCopy
{
    public const int ContentLevel = 26;

    public SiteScope Scope;
    public int Index;
    public Cell Min => Scope.Min;
    public Cell Max => Scope.Max;
    public string Name = "";
    public string Site = "";
    public SiteSave Save = new SiteSave();
    public int Wakes = 48;

    // How far a cell lies from the site's box, 0 inside.
    public int Distance(Cell c)
    {
        // Gives the largest per-axis gap, measured in whole cells. For example, with Min (0,0,0)
        // and Max (9,9,9), the cell (12,3,-2) has gaps 3, 0 and 2, so its distance is 3.
        Cell min = Min, max = Max;
        int dx = c.X < min.X ? min.X - c.X : c.X > max.X ? c.X - max.X : 0;
        int dy = c.Y < min.Y ? min.Y - c.Y : c.Y > max.Y ? c.Y - max.Y : 0;
        int dz = c.Z < min.Z ? min.Z - c.Z : c.Z > max.Z ? c.Z - max.Z : 0;
        return Math.Max(dx, Math.Max(dy, dz));
    }
}

/// <summary>One animal as a site keeps it.</summary>
public sealed class PackedAnimal
{
    public string Kind = "";
    public string Name = "";
    public int X, Y, Z;
    public ushort Yaw;
    public uint Tint;
    public bool Asleep;
    // Its health, -1 when unknown.
    public double Health = -1;
    public readonly List<(string Name, int Left)> Meters = new();
    public readonly List<(string Name, MemoryValue Value)> Memory = new();
}

/// <summary>
/// What one site keeps apart from its place: the state it stands in, when it
/// was left, its memory, its drawers and its animals.
/// </summary>
public sealed class SiteSave
{
    public SiteState State;
    public double SleptAt;
    public readonly Dictionary<string, object> Memory = new(StringComparer.Ordinal);
    public readonly Dictionary<string, Dictionary<string, object>> Drawers = new(StringComparer.Ordinal);
    public readonly List<PackedAnimal> Animals = new();
}

/// <summary>
/// A site's extent on its own axes, how many quarter turns it is rotated, and the world cell its
/// footprint starts at.
/// </summary>
public readonly struct SiteScope
{
    public readonly int SizeX, SizeY, SizeZ;
    public readonly int Quarters;
    public readonly int OriginX, BaseY, OriginZ;

    public SiteScope(int sizeX, int sizeY, int sizeZ, int quarters, int originX, int baseY, int originZ)
    {
        SizeX = sizeX; SizeY = sizeY; SizeZ = sizeZ;
        // Masking keeps any turn count, including a negative one, within 0 to 3.
        Quarters = quarters & 3; OriginX = originX; BaseY = baseY; OriginZ = originZ;
    }

    /// <summary>
    /// An odd number of quarter turns swaps the site's x and z extents in the world. For example, a
    /// site of size 10 by 4 with Quarters 1 spans 4 cells along world X and 10 along world Z.
    /// </summary>
    public int WorldX => (Quarters & 1) != 0 ? SizeZ : SizeX;
    public int WorldZ => (Quarters & 1) != 0 ? SizeX : SizeZ;

    /// <summary>The scope's lowest and highest cells: the bounds a site walk reads its cells by.</summary>
    public Cell Min => new(OriginX, BaseY, OriginZ);
    public Cell Max => new(OriginX + WorldX - 1, BaseY + SizeY - 1, OriginZ + WorldZ - 1);

    public bool Holds(Cell c) =>
        c.X >= OriginX && c.X < OriginX + WorldX &&
        c.Y >= BaseY && c.Y < BaseY + SizeY &&
        c.Z >= OriginZ && c.Z < OriginZ + WorldZ;

    public bool Inside(int x, int y, int z) => x >= 0 && y >= 0 && z >= 0 && x < SizeX && y < SizeY && z < SizeZ;

    /// <summary>
    /// Rotates the site cell inside the rotated footprint, then adds the origin. ToSite undoes it
    /// exactly. For example, with SizeX 10, SizeZ 4 and Quarters 1, site (2,0,3) lands at an offset
    /// of (3,0,7).
    /// </summary>
    public Cell ToWorld(int x, int y, int z)
    {
        int sx, sz;
        switch (Quarters)
        {
            case 1: sx = z; sz = SizeX - 1 - x; break;
            case 2: sx = SizeX - 1 - x; sz = SizeZ - 1 - z; break;
            case 3: sx = SizeZ - 1 - z; sz = x; break;
            default: sx = x; sz = z; break;
        }
        return new Cell(OriginX + sx, BaseY + y, OriginZ + sz);
    }

    public Cell ToSite(Cell c)
    {
        int lx = c.X - OriginX, lz = c.Z - OriginZ;
        int x, z;
        switch (Quarters)
        {
            case 1: x = SizeX - 1 - lz; z = lx; break;
            case 2: x = SizeX - 1 - lx; z = SizeZ - 1 - lz; break;
            case 3: x = lz; z = SizeZ - 1 - lx; break;
            default: x = lx; z = lz; break;
        }
        return new Cell(x, c.Y - BaseY, z);
    }

    /// <summary>
    /// Positions are continuous, so they reflect across the full extent rather than across size
    /// minus one. With Quarters 2, site x 0 maps to the footprint's far edge.
    /// </summary>
    public (long X, long Y, long Z) ToWorldFix(long x, long y, long z)
    {
        long sx = (long)SizeX << 16, sz = (long)SizeZ << 16;
        long lx, lz;
        switch (Quarters)
        {
            case 1: lx = z; lz = sx - x; break;
            case 2: lx = sx - x; lz = sz - z; break;
            case 3: lx = sz - z; lz = x; break;
            default: lx = x; lz = z; break;
        }
        return (((long)OriginX << 16) + lx, y + Fix.Of(BaseY), ((long)OriginZ << 16) + lz);
    }

    /// <summary>
    /// The inverse of ToWorldFix; Fix.Small narrows each result back to int.
    /// </summary>
    public (int X, int Y, int Z) ToSiteFix(long x, long y, long z)
    {
        long sx = (long)SizeX << 16, sz = (long)SizeZ << 16;
        long lx = x - ((long)OriginX << 16), lz = z - ((long)OriginZ << 16);
        long sfx, sfz;
        switch (Quarters)
        {
            case 1: sfx = sx - lz; sfz = lx; break;
            case 2: sfx = sx - lx; sfz = sz - lz; break;
            case 3: sfx = lz; sfz = sz - lx; break;
            default: sfx = lx; sfz = lz; break;
        }
        return (Fix.Small(sfx), Fix.Small(y - Fix.Of(BaseY)), Fix.Small(sfz));
    }

    public int FacingToWorld(int facing) => (facing + Quarters) & 3;
    public int FacingToSite(int facing) => (facing - Quarters) & 3;
    /// <summary>
    /// A full turn is 4096 yaw units, so each quarter adds 1024 and the result wraps. For example,
    /// Quarters 3 and yaw 3500 give 6572 &amp; 4095 = 2476.
    /// </summary>
    public ushort YawToWorld(int yaw) => (ushort)((yaw + Quarters * 4096 / 4) & 4095);
    public ushort YawToSite(int yaw) => (ushort)((yaw - Quarters * 4096 / 4) & 4095);
}
