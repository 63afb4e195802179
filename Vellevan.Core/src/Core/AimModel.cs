/*
 * Aiming choices stored as bytes, plus an int Facing numbered clockwise: North 0, East 1, South 2,
 * West 3.
 */
namespace Vellevan.Core;

public enum AimKind : byte
{
    Ahead = 0,
    Place = 1,
    Player = 2,
    Animal = 3,
}

public enum AimLines : byte
{
    Block = 0,
    Face = 1,
    None = 2,
}

public enum AimStops : byte
{
    Solid = 0,
    Aimed = 1,
}

public enum Facing : int
{
    North = 0,
    East = 1,
    South = 2,
    West = 3,
}
