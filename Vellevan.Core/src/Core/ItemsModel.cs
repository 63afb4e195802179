namespace Vellevan.Core;

public enum ItemKind : byte
{
    Block = 0,
    Sword = 1,
    Bow = 2,
    Tool = 3,
    Food = 4,
    Ammo = 5,
    Armour = 6,
    Throw = 7,
    Use = 8,
    Material = 9,
    Shield = 10,
    Charm = 11,
}

public struct ItemNumber
{
    public int Stat;
    public double Factor;
}

/// <summary>What happens to an item when its holder is out.</summary>
public enum ItemOnOut : byte
{
    /// <summary>
    /// AsRules leaves it to the match's rules; the other values override them.
    /// </summary>
    AsRules = 0,
    Keep = 1,
    Lose = 2,
    Drop = 3,
    Lower = 4,
}

/// <summary>When an item's numbers count.</summary>
public enum ItemWhen : byte
{
    Carried = 0,
    Held = 1,
    Worn = 2,
}

/// <summary>
/// A short form of ItemOnOut without AsRules and Lower.
/// </summary>
public enum OnOut : byte
{
    Keep = 0,
    Lose = 1,
    Drop = 2,
}

/// <summary>What a block gives off as it is dug.</summary>
public enum DigWay : byte
{
    Material = 0,
    Chips = 1,
    Dust = 2,
    Splinters = 3,
    Clods = 4,
    Pour = 5,
    Leaves = 6,
    Fibres = 7,
    Shards = 8,
    None = 9,
}

/// <summary>How a flight ended.</summary>
public enum FlightEnd : byte
{
    /// <summary>
    /// None means the flight is still going.
    /// </summary>
    None = 0,
    Block = 1,
    Gone = 2,
}
