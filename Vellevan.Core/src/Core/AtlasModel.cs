using System;

namespace Vellevan.Core;

/// <summary>Who shares what is revealed on the atlas.</summary>
public enum AtlasFog : byte
{
    /// <summary>
    /// Party shares with everyone, Team with teammates, Player with no one else.
    /// </summary>
    Party = 0,
    Team = 1,
    Player = 2,
    None = 3,
}

public enum AtlasLook : byte
{
    Painted = 0,
    Land = 1,
    Picture = 2,
}

/// <summary>What the atlas shows; more than one may be set.</summary>
[Flags]
public enum AtlasShows : byte
{
    /// <summary>
    /// Flags can be combined; Sites with Players is 18.
    /// </summary>
    None = 0,
    Party = 1,
    Sites = 2,
    Regions = 4,
    Markers = 8,
    Players = 16,
}

public struct AtlasSite
{
    public int X;
    public int Z;
    public int Text;
}

/// <summary>
/// Says which target a marker follows; Place means a fixed point.
/// </summary>
public enum MarkerAimKind : byte
{
    None = 0,
    Player = 1,
    Animal = 2,
    Thing = 3,
    Place = 4,
}
