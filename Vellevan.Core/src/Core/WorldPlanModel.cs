/*
 * Plain data for planning a world: cave shapes and faces, cave fills, levelled places, lakes,
 * ground rules, ground steps, and block, crown and cloud shapes.
 */
using System;
using System.Runtime.CompilerServices;

namespace Vellevan.Core;

/// <summary>The shapes a cave can be cut in.</summary>
public enum CaveShape : byte
{
    Tunnels = 0,
    Halls = 1,
    Chasm = 2,
    Deep = 3,
    Shafts = 4,
    Geodes = 5,
    Hollow = 6,
}

/// <summary>Which way around a pocket of stone goes.</summary>
public enum CaveFace : byte
{
    Floor = 0,
    Ceiling = 1,
}

public struct CaveFill
{
    /// <summary>
    /// Kind is a ushort, the same width as the block values that BlockAt returns in IMatch.
    /// </summary>
    public ushort Kind;
    public int Below;
}

public struct LevelPlace
{
    public int X;
    public int Z;
    public int Radius;
    public int Height;
}

public struct Lake
{
    public int X;
    public int Z;
    public int Radius;
    public int Level;
    public int Depth;
    public ushort Kind;
}

/// <summary>Which block the ground is made of, and when.</summary>
public struct GroundRule
{
    public When Test;
    public long Height;
    public ushort Kind;
    public TerrainFormula Where;

    public enum When : byte
    {
        /// <summary>
        /// Always is 0, so a GroundRule left at its default tests Always.
        /// </summary>
        Always = 0,
        Above = 1,
        Below = 2,
        Steep = 3,
        Flat = 4,
        NearWater = 5,
        UnderWater = 6,
    }
}

public enum GroundStep : byte
{
    Whole = 0,
    Half = 1,
    Fine = 2,
}

public enum BlockShape : byte
{
    /// <summary>
    /// Cube is 0, so a zeroed BlockShape is Cube; in the same way, Round is the zero CrownShape and
    /// Puffs the zero CloudKind.
    /// </summary>
    Cube = 0,
    Plant = 1,
    Glass = 2,
    Leaves = 3,
    Liquid = 4,
}

public enum CrownShape : byte
{
    Round = 0,
    Cone = 1,
    Column = 2,
    Umbrella = 3,
    Formula = 4,
}

public enum CloudKind : byte
{
    Puffs = 0,
    Streaks = 1,
    Sheet = 2,
    Towers = 3,
}
