using System;
using System.Text.Json.Serialization;

namespace Vellevan.Core;

/// <summary>The ways a player can move items between stacks.</summary>
public enum InvMove : byte
{
    /// <summary>
    /// Values are sent as bytes, so their order must not change.
    /// </summary>
    None = 0,
    Click = 1,
    Half = 2,
    Shift = 3,
    Number = 4,
    Drop = 5,
    DropAll = 6,
    PutBack = 7,
    DropCursor = 8,
    Spread = 9,
    Lay = 10,
    One = 11,
    Gather = 12,
}

/// <summary>The ways a player can move equipment.</summary>
public enum EquipMoveKind : byte
{
    None = 0,
    Click = 1,
    Shift = 2,
    Wear = 3,
}

/// <summary>
/// Which side of a stack a move takes from.
/// </summary>
public enum MoveSide : byte
{
    Both = 0,
    Left = 1,
    Right = 2,
}

public enum MoveTarget : byte
{
    Part = 0,
    Whole = 1,
    Role = 2,
    Held = 3,
}
