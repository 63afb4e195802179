using System;

namespace Vellevan.Core;

/// <summary>Where a breath starts and which way it goes: headings in 4096ths of a turn, a body
/// facing +z at heading 0 with +x on its right, places in blocks.</summary>
public static class Breath
{
    /// <summary>A heading in degrees, from 0 up to 360.</summary>
    public static double Degrees(int yaw) => (yaw & (Fix.Turn - 1)) * 360.0 / Fix.Turn;

    /// <summary>The way a heading and a pitch (up is positive) look, one block long.</summary>
    public static (double x, double y, double z) Look(int yaw, int pitch)
    {
        Combat.Look((ushort)yaw, (short)pitch, out double x, out double y, out double z);
        return (x, y, z);
    }

    /// <summary>An offset from a body, turned with the body to its heading.</summary>
    public static (double x, double y, double z) Turned(double x, double y, double z, int yaw)
    {
        double a = yaw * 2 * Math.PI / Fix.Turn, sin = Math.Sin(a), cos = Math.Cos(a);
        return (x * cos + z * sin, y, z * cos - x * sin);
    }

    /// <summary>The figure's head: its first part that moves as a head, or -1.</summary>
    public static int HeadOf(Figure figure) => figure == null ? -1 : figure.Parts.FindIndex(p => p.Moves == PartMoves.Head);

    /// <summary>Where an animal's mouth is before it turns, in blocks from the middle of its feet:
    /// the front of its head, or without one the middle of its front at 80% of its height.</summary>
    public static void AnimalMouth(Figure figure, AnimalDef def, out double x, out double y, out double z)
    {
        int head = HeadOf(figure);
        if (head >= 0)
        {
            var p = figure.Parts[head];
            double size = Fix.ToFloat(def.Size) / 16;
            (x, y, z) = (p.X * size, p.Y * size, (p.Z + p.D / 2f) * size);
            return;
        }
        (x, y, z) = (0, Fix.ToFloat(def.Height) * 0.8, Fix.ToFloat(def.HalfWidth));
    }
}
