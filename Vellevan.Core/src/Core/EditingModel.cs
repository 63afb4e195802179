/*
 * Carries the outcome of one block edit as an EditEvent, tagged by EditKind, along with EditResult
 * codes that say whether an edit was allowed or why it was not.
 */
using System.Collections.Generic;

namespace Vellevan.Core;

/// <summary>What one edit did.</summary>
public struct EditEvent
{
    public EditKind Kind;
    public Cell Cell;
    public ushort Block;
    public OutReason Out;
    public bool Swung;
    public bool Shot;
    public int Power;
    public Riding.Event Ride;
    public bool Interacted;
    public int Bumped;
    public bool Bounced;
    public bool Dropped;
    public byte DropItem;
    public int DropCount;
    public ItemState DropState;
    public bool ToolBroke;
    public bool Gives;
    /// <summary>
    /// Area may be null, so readers check it before walking its cells.
    /// </summary>
    public List<Cell>? Area;
    public bool Threw;
    public bool UsedItem;
    public bool Ate;
    public byte Item;
    public bool Moved;
    public int Strength;
    public ushort Row;
}

/// <summary>What kind of edit it was.</summary>
public enum EditKind : byte
{
    /// <summary>
    /// None takes 0, so a default EditEvent has Kind None.
    /// </summary>
    None,
    Place,
    Mine,
}

/// <summary>Whether an edit was allowed, and why not.</summary>
public enum EditResult : byte
{
    /// <summary>
    /// Ok is 0, so a zeroed or default EditResult reads as allowed.
    /// </summary>
    Ok = 0,
    Outside = 1,
    TooHigh = 2,
    Occupied = 3,
    NothingToHoldIt = 4,
    WouldFall = 5,
    PlayerInTheWay = 6,
    OutOfReach = 7,
    NothingThere = 8,
    Unbreakable = 9,
    NotHere = 10,
    NotNow = 11,
    NoBuilding = 12,
    NotABlock = 13,
    NoneLeft = 14,
    NeedsTool = 15,
    OwnMark = 16,
}
