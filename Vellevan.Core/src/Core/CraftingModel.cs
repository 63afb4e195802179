using System.Text.Json;
using System.Text.Json.Serialization;

namespace Vellevan.Core;

/// <summary>What the server said about an item someone tried to make.</summary>
public enum CraftResult : byte
{
    Made = 0,
    Started = 1,
    Missing = 2,
    Full = 3,
    Refused = 4,
    Busy = 5,
    NotHere = 6,
    Stopped = 7,
    WearBetter = 8,
}

/// <summary>The server's answer to a crafting request.</summary>
public struct CraftAnswer
{
    /// <summary>
    /// Short lists the parts that were lacking; Owed lists counters still to pay.
    /// </summary>
    public int Recipe;
    public CraftResult Result;
    public int Made;
    /// <summary>
    /// Short and Owed can be null when nothing was lacking.
    /// </summary>
    public RecipePart[] Short;
    public Cost[] Owed;
    public int Reason;
}

/// <summary>An amount of one counter.</summary>
public struct Cost
{
    public int Counter;
    public int Amount;
}

/// <summary>What the server said about buying from a menu.</summary>
public enum Answer : byte
{
    Bought = 0,
    TooDear = 1,
    Full = 2,
    Refused = 3,
    HaveBetter = 4,
}

/// <summary>
/// Missing says which costs could not be met when Result is TooDear.
/// </summary>
public struct MenuAnswer
{
    public int Menu;
    public int Entry;
    public Answer Result;
    public Cost[] Missing;
}

/// <summary>A change to one menu entry.</summary>
public struct EntryChange
{
    public int Menu;
    public int Entry;
    /// <summary>
    /// Changing an entry sets visibility and price together.
    /// </summary>
    public bool Hidden;
    public Cost[] Price;
}
