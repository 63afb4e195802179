/*
 * Plain records that a level's scripts fill in: sounds and pieces are Lua user data, so each
 * carries the metatable Lua attaches to it, while the map, eat, track and cue declarations are
 * ordinary objects holding what a script declared. A map gathers its pieces in one list.
 */
namespace Vellevan.Scripting;
using Vellevan.Core;
using Lua;
using System.Collections.Generic;
// A sound handed to a script.
sealed class LuaSound : ILuaUserData
{
    public int Id;
    /// <summary>
    /// ILuaUserData requires this property.
    /// </summary>
    public LuaTable? Metatable { get; set; }
    public string Name = "";
}
// One piece record as the script gave it.
sealed class Piece : ILuaUserData
{
    public int Line;
    public bool Used;
    public string? Name, Block, Team, To;
    public int X, Y, Z, X2, Y2, Z2, RX, RZ, Top, Bottom;
    public Facing Facing;
    public ZoneEffect Effects;
    public bool OnGround, Use;
    public double Hurt, Heal;
    public string? Gives, Menu, Look;
    public double Every;
    public int Holds;
    public MoodChange Air;
    public Physics Physics;
    public string? Effect, Animal;
    public int Count, Scatter, Stays;
    public string[]? Kinds;
    public string? On;
    public bool Everywhere;
    public int OneIn, Seed;
    public ShapeWords Shape;
    public bool Open;
    public string? Structure;
    public bool NamedBySite;
    public ZoneShow Show;
    public string? Words;
    public uint Ink;
    public string? Held;
    public int[]? StopX, StopY, StopZ;
    public int Speed16, Rest10;
    public PlatformLoop Loop;
    public int Depth;
    public bool Carve, Into;
    public string? FromName, ToName, Style;
    public int Width, Height;
    public string? Video;
    public bool Once;
    public LuaTable? Metatable { get; set; }
    /// <summary>
    /// Reads through to the piece's shape words, so it always matches Shape.Cut.
    /// </summary>
    public string CutName => Shape.Cut;
    public string Kind = "", Tag = "";
    public int Colour = 0x60C8FF;
    /// <summary>
    /// Fields a script leaves out keep these starting values: shown, running, size 1 and loudness
    /// 1.
    /// </summary>
    public bool Shown = true;
    public double Size = 1;
    public bool Running = true;
    public double Loud = 1;
}
// The map a level declares: its size, its sky, and every piece placed in it.
public sealed class MapDecl
{
    public int SizeX, SizeY, SizeZ, Line;
    /// <summary>
    /// A map has a sky unless a script turns it off.
    /// </summary>
    public bool Sky = true;
    /// <summary>
    /// Internal, not public, because Piece is internal and a public field cannot expose a less
    /// accessible type.
    /// </summary>
    internal readonly List<Piece> Pieces = [];
}
// One eat record: the item, the health it gives, and what else it gives.
public sealed class EatDecl
{
    public string Item = "";
    public double Health;
    public int Line;
    /// <summary>
    /// Each pair is a name and its amount, kept in the order added.
    /// </summary>
    public readonly List<(string, double)> Gives = [];
}
sealed class TrackDecl
{
    public ushort[] At = [];
    /// <summary>
    /// Six slots, each null until a script's way fills it.
    /// </summary>
    public readonly short[][] Ways = new short[6][];
    public string? Part, Role;
    public string Where = "";
    public MoveSide Side;
    public bool SideSaid, OutOfStep;
    public int Line;
}
sealed class CueDecl
{
    public string Name = "", Where = "";
    public ushort At;
    public ushort Seconds;
    public CueKind Kind;
    public string? On;
    public CuePoint Point;
    public MoveSide Side;
    public int NearGround;
    public int Line;
    public bool AtTarget;
}
