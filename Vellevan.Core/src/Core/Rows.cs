using System;

namespace Vellevan.Core;

/// <summary>
/// A long body, like one built of blocks, meets the world as a row of boxes along the way it
/// faces: its own box in the middle and more of the same size before and behind it, each given
/// by how far along its heading it stands, in fixed point.
/// </summary>
public static class Rows
{
    /// <summary>The boxes besides the middle one that cover a length with boxes of a width: as
    /// many as it takes, an odd count, evenly spread so the ends reach the length's ends.</summary>
    public static int[] Make(long width, long length)
    {
        if (width <= 0 || length <= width) return Array.Empty<int>();
        long count = (length + width - 1) / width;
        if (count % 2 == 0) count++;
        long step = (length - width) / (count - 1);
        var row = new int[count - 1];
        for (int i = 0; i < row.Length / 2; i++)
        {
            row[2 * i] = (int)(step * (i + 1));
            row[2 * i + 1] = (int)-(step * (i + 1));
        }
        return row;
    }

    /// <summary>The row of a kind whose figure is built of blocks, at the kind's size.</summary>
    public static int[] Of(AnimalDef kind, Figure f)
        => f?.Blocks == null ? Array.Empty<int>() : Make(kind.HalfWidth * 2L, (long)f.Blocks.SizeZ * kind.Size);

    /// <summary>Whether every box of the row, facing the heading, is clear of the world.</summary>
    public static bool Clear(World w, in MotionState body, ushort yaw, int[] row, PlayerTuning t)
    {
        int sin = Fix.Sin(yaw), cos = Fix.Cos(yaw);
        foreach (int along in row)
        {
            var box = body;
            box.X += (long)along * sin >> 16;
            box.Z += (long)along * cos >> 16;
            if (Motion.Overlaps(w, in box, t)) return false;
        }
        return true;
    }

    /// <summary>Takes the body back toward where it was, axis by axis, until its row is clear:
    /// x, then z, then both, then up and down as well. The axes taken back: 1 x, 2 y, 4 z.</summary>
    public static int KeepClear(World w, ref MotionState body, in MotionState before, ushort yaw, int[] row, PlayerTuning t)
    {
        if (Clear(w, in body, yaw, row, t)) return 0;
        var moved = body;
        foreach (int axes in new[] { 1, 4, 5, 7 })
        {
            body.X = (axes & 1) != 0 ? before.X : moved.X;
            body.Y = (axes & 2) != 0 ? before.Y : moved.Y;
            body.Z = (axes & 4) != 0 ? before.Z : moved.Z;
            if (axes == 7 || Clear(w, in body, yaw, row, t)) return axes;
        }
        return 7;
    }
}
