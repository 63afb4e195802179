using System;
using Vellevan.Core;

namespace Vellevan.Core;

/// <summary>A screen placed on a wall: its corner, which way it faces, its size and volume,
/// and what it is playing.</summary>
public sealed class MapScreen
{
    /// <summary>The corner of the rectangle, the lowest in every axis.</summary>
    public Cell Min;
    /// <summary>Which way the screen faces.</summary>
    public Facing Facing;
    public string Name = "";
    public int Width = 1, Height = 1;
    public int Volume = 10;
    /// <summary>What it is playing, with when it began and whether it plays once.</summary>
    public ScreenPlay Play = ScreenPlay.None;

    public void Corner(out int x, out int y, out int z)
    {
        y = Min.Y;
        switch (Facing)
        {
            // Each facing starts the screen from a different corner of its cell so Across runs
            // along its face from there; North starts Width cells along x and one cell on in z.
            case Facing.North: x = Min.X + Width; z = Min.Z + 1; break;
            case Facing.East: x = Min.X + 1; z = Min.Z; break;
            case Facing.South: x = Min.X; z = Min.Z; break;
            default: x = Min.X; z = Min.Z + Width; break;
        }
    }

    /// <summary>Which way across its face the axis runs, as the corner's two steps.</summary>
    public void Across(out int dx, out int dz)
    {
        switch (Facing)
        {
            case Facing.North: dx = -1; dz = 0; break;
            case Facing.East: dx = 0; dz = 1; break;
            case Facing.South: dx = 1; dz = 0; break;
            default: dx = 0; dz = -1; break;
        }
    }

    /// <summary>Which way out from the wall the screen faces, one cell.</summary>
    public void Out(out int dx, out int dz)
    {
        switch (Facing)
        {
            case Facing.North: dx = 0; dz = 1; break;
            case Facing.East: dx = 1; dz = 0; break;
            case Facing.South: dx = 0; dz = -1; break;
            default: dx = -1; dz = 0; break;
        }
    }

    /// <summary>The centre point, for a client to place its image by.</summary>
    public void Middle(out double x, out double y, out double z)
    {
        Corner(out int cx, out int cy, out int cz);
        Across(out int dx, out int dz);
        // The centre is half the width along Across from the corner. North with Min.X 10 and Width
        // 4 gives corner x 14, dx -1, so x is 12.
        x = cx + dx * Width / 2.0;
        y = cy + Height / 2.0;
        z = cz + dz * Width / 2.0;
    }

    /// <summary>The opposite corner, the highest in every axis.</summary>
    public Cell Max => Facing == Facing.North || Facing == Facing.South
        ? new(Min.X + Width - 1, Min.Y + Height - 1, Min.Z)
        : new(Min.X, Min.Y + Height - 1, Min.Z + Width - 1);

    /// <summary>How far off it is loud, by its size.</summary>
    public int Reach => Screens.Reach(Width, Height);
}

/// <summary>What a screen is playing: the video, the server tick its playing began at, and
/// whether it plays once.</summary>
public struct ScreenPlay
{
    public int Video;
    public uint Since;
    public bool Once;

    public static ScreenPlay None => new() { Video = -1 };
    public bool On => Video >= 0;
    public bool Same(in ScreenPlay o)
        => Video == o.Video && (Video < 0 || (Since == o.Since && Once == o.Once));

    /// <summary>How many seconds into what it is playing, by the server's ticks since it began,
    /// or -1 where it is not playing.</summary>
    public double At(double serverTick, int tickRate, double length)
    {
        if (Video < 0 || tickRate <= 0) return -1;
        // A tick before Since counts as the start, not as a negative time.
        double has = Math.Max(0, serverTick - Since) / tickRate;
        // With no known length, a looping video stays at zero and a once video reads as done.
        if (length <= 0) return Once ? -1 : 0;
        if (!Once) return has % length;
        // A once video reports -1 when it has run past its end.
        return has < length ? has : -1;
    }
}

public static class Screens
{
    /// <summary>The content level with screens.</summary>
    public const int ContentLevel = 67;

    /// <summary>How many screens a world may place at all.</summary>
    public const int MostScreens = 4096;

    /// <summary>The widest a screen may be.</summary>
    public const int MostSide = 64;

    /// <summary>The loudest a screen may be.</summary>
    public const int Loudest = 10;

    /// <summary>How many of the nearest screens a player's own list holds at a time.</summary>
    public const int MostDrawn = 32;

    /// <summary>How many of those may be playing sound at a time.</summary>
    public const int MostPlaying = 4;

    /// <summary>The least a screen's reach is.</summary>
    public const int LeastReach = 64;

    /// <summary>The furthest the reach grows for the widest screen there may be.</summary>
    public const int MostReach = 256;

    /// <summary>How wide a block's text and readout reach may be.</summary>
    public const int DrawnReach = 320;

    /// <summary>How often a drawn screen may change a second.</summary>
    public const int ChangesASecond = 4;

    public static int Reach(int width, int height)
        => Math.Min(MostReach, Math.Max(LeastReach, 8 * Math.Max(width, height)));
}
