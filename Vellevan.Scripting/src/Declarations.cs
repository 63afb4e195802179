/*
 * Mutable declaration holders that are filled in field by field, each with defaults for whatever a
 * script leaves unset and often a source line. Nearly all members are plain fields. The only
 * computed parts are a move's location label and an extension method that totals the row lengths
 * of a jagged short array. The list members are readonly references created with each object, so
 * they are filled in place and never swapped for another list.
 */
using System.Collections.Immutable;
using Vellevan.Core;
using Lua;

namespace Vellevan.Scripting;

internal sealed class MoveDecl
{
    public string? Body;
    public string? BodyName;
    public ushort Length;
    public ushort Stride;
    public bool Loop;
    public int Numbers;
    public int Line;
    public int BodyLine;
    public MoveDef Def;
    /// <summary>
    /// Built from Name on every read, so it follows later changes to Name; with the default empty
    /// Name it reads "moves.".
    /// </summary>
    public string Where => "moves." + Name;
    public string Name = "";
    public readonly List<TrackDecl> Tracks = new();
    public readonly List<CueDecl> Cues = new();
    public readonly List<TrackDecl> View = new();
    /// <summary>
    /// Starts as an empty array rather than null, so it can be enumerated straight away.
    /// </summary>
    public string[] EffectNames = [];
}

internal sealed class WrittenUse
{
    public BodyStateDef State;
    public int Place;
    public int Line;
    public string Name = "";
    public string Full = "";
    public string Where = "";
}

internal static class TrackWays
{
    /// <summary>
    /// Adds the lengths of the non-null rows and skips null rows; rows of length 2, null and 3 give
    /// 5. The outer array itself must not be null, as the foreach would throw.
    /// </summary>
    public static int Sum(this short[][] ways)
    {
        int sum = 0;
        foreach (short[] way in ways)
        {
            if (way != null)
                sum += way.Length;
        }
        return sum;
    }
}

public sealed class DropDecl
{
    public string? Item;
    public int CallLine;
    /// <summary>
    /// Least, Most and Chance all start at 1, so an untouched declaration describes a count of
    /// exactly one at a chance of 1.
    /// </summary>
    public int Least = 1;
    public int Most = 1;
    public double Chance = 1;
    public string Call = "";
    public object[] Path = [];
}

public sealed class PunchDecl
{
    public double Damage = 1;
    public double Knockback = 1;
}

public sealed class ShootsDecl
{
    public double Leads;
    public bool SaysChance;
    public bool Aims;
    public string Item = "";
    public double Every = 2;
    public double Range = 12;
    public double Spread = 3;
    public string Targets = "players";
}

public sealed class SlotDecl
{
    public string? Title;
    public string? Body;
    public int Line;
    public string Name = "";
    public readonly List<string> Takes = new();
    public int Count = 1;
}

public sealed class TerrainDecl
{
    public uint Seed;
    public string? Height;
    public string? Bottom;
    public bool Newer;
    public bool UsesGroundWhere;
    public bool UsesShade;
    public string? Under;
    public int Line;
    public int Water;
    public string? WaterHeight;
    public string? Liquid;
    public bool UsesWater;
    public RegionsDecl? Regions;
    public List<CaveDecl>? Caves;
    public UndergroundDecl Underground;
    public GroundStep Step = GroundStep.Half;
    public readonly List<(string, string)> Parts = new();
    public readonly List<(string, GroundRule.When, long, string)> Rules = new();
    public string Deep = "stone";
    public int UnderDepth = 3;
    public readonly List<LevelPlace> Levels = new();
    public readonly List<(string, int, string, int, string)> Grows = new();
    public readonly List<LakeDecl> Lakes = new();
    public readonly List<(string, string)> Fields = new();
    public readonly List<string> FieldOrder = new();
}

public sealed class LakeDecl
{
    public int X;
    public int Z;
    public int Radius;
    public int Level;
    public int Depth;
    public string? Liquid;
    public int Place;
}

public sealed class TreeDecl
{
    public string? Name;
    public string? Trunk;
    public string? Leaves;
    public int BranchesMin;
    public int BranchesMax;
    public double Gaps;
    public double Lean;
    public double Varies;
    public string[]? Shades;
    public int Line;
    public string Crown = "round";
    public int HeightMin = 5;
    public int HeightMax = 9;
    public int WidthMin = 4;
    public int WidthMax = 6;
    public int Thick = 1;
}

public sealed class ToolDecl
{
    public int Tier;
    public int Uses;
    public bool KeepsWorn;
    public int Line;
    public readonly List<(string, double)> Speeds = new();
    public int AreaX = 1;
    public int AreaY = 1;
    public int AreaZ = 1;
    public readonly List<(string, string)> UseOn = new();
    public readonly List<AnimalUseDecl> UseOnAnimals = new();
    public readonly List<PropDecl> Props = new();
}

public sealed class AnimalUseDecl
{
    public string Kind = "";
    public string? Gives;
    public string? Becomes;
    public string? Needs;
    public double Every;
    public int Least = 1, Most = 1;
}

public sealed class PropDecl
{
    public PropKind Kind;
    public double Number;
    public string? Text;
    public string Name = "";
}

public sealed class GripDecl
{
    public string? Name;
    public string? Rest;
    public string? Windup;
    public string? Release;
    public string? Guard;
    public int Line;
    public string[] Attacks = [];
    public string Where = "";
}

public sealed class GripUse
{
    public string? Named;
    public GripDecl? Own;
    public int Line;
    public string Where = "";
}
