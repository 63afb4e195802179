using System;

namespace Vellevan.Core;

/// <summary>
/// A cell of the world, in whole blocks.
/// </summary>
public readonly struct Cell : IEquatable<Cell>
{
    public readonly int X;
    public readonly int Y;
    public readonly int Z;

    /// <summary>The offsets to the six neighbours: +x, -x, +z, -z, +y, -y.</summary>
    public static readonly Cell[] Sides =
    {
        new(1, 0, 0), new(-1, 0, 0), new(0, 0, 1), new(0, 0, -1), new(0, 1, 0), new(0, -1, 0),
    };

    public Cell(int x, int y, int z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public Cell Offset(int dx, int dy, int dz) => new(X + dx, Y + dy, Z + dz);

    public bool Equals(Cell other) => X == other.X && Y == other.Y && Z == other.Z;

    public override bool Equals(object? obj) => obj is Cell other && Equals(other);

    /// <summary>
    /// Equal cells always give equal hashes. Different cells can share one.
    /// </summary>
    public override int GetHashCode() => X * 73856093 ^ Y * 19349663 ^ Z * 83492791;

    public override string ToString() => $"({X}, {Y}, {Z})";

    public static bool operator ==(Cell a, Cell b) => a.Equals(b);

    public static bool operator !=(Cell a, Cell b) => !a.Equals(b);
}
