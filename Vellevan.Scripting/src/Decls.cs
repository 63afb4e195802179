/*
 * Further declaration holders for recipes, reactions, signals, player tests and states,
 * structures, block states and shapes. They also include a small set of shape modifiers whose
 * flags fold into two derived values. Apart from the two computed properties of ShapeWords,
 * everything here is plain data with defaults.
 */
using System.Collections.Immutable;
using Vellevan.Core;
using Lua;
using Lua.CodeAnalysis.Syntax.Nodes;

namespace Vellevan.Scripting;

public sealed class RecipeDecl
{
    public string Name = "";
    public string? Gives;
    public bool GivesNothing;
    public int Count = 1;
    public bool GivesSaid;
    public string? Look;
    public string? Title;
    public string? At;
    public double Takes;
    /// <summary>
    /// Needs, Keeps and Pays use collection-expression initialisers, so every recipe starts with
    /// its own empty lists.
    /// </summary>
    public readonly List<(string Block, int Count)> Needs = [];
    public readonly List<string> Keeps = [];
    public readonly List<(string Item, int Count)> Pays = [];
    public bool Known = true;
    public string? Repairs;
    public int Mends;
    public bool Alone;
    public string[]? Pattern;
    public readonly Dictionary<char, List<string>> Keys = new();
    public bool Mirror = true;
    public int PatternLine;
}

public sealed class ReactionDecl
{
    public double BackAfter;
    public string To = "next";
    public string Sound = "";
    public string Effect = "";
    public int Line;
}

public sealed class HearDecl
{
    public string? Signal;
    public string? On;
    public string? Off;
    public double AtLeast;
    public int Line;
}

public sealed class PlayerTestDecl
{
    public PlayerMeasure Kind;
    public string? Word;
    public double Lo;
    /// <summary>
    /// Lo starts at 0 and Hi at positive infinity, so a fresh test covers the range from 0 upward
    /// with no upper limit.
    /// </summary>
    public double Hi = double.PositiveInfinity;
}

public sealed class PlayerStateDecl
{
    public string Name = "";
    public int Of;
    public PlayerTestDecl? Strength;
    public string[] Moves = [];
    public List<PlayerTestDecl> When = new();
    public int Priority;
    public string Where = "";
    public int Line;
    public sbyte Along = -1;
}

internal sealed class StructureDecl
{
    public string? Name;
    public int Line;
    public readonly List<Piece> Pieces = new();
    public int MinX, MinY, MinZ, MaxX, MaxY, MaxZ;
    public long Cells;
}

public sealed class StateDecl
{
    public string? Name;
    public string? Shape;
    public int Line;
    public int Light = -1;
    public int Solid = -1;
    public readonly List<(string, int)> Sends = new();
    public int LightColour = -1;
    public string Look = "";
    public string Top = "";
    public string Side = "";
    public string Bottom = "";
    public string Effect = "";
}

public sealed class ShapeDecl
{
    public int Line;
    public bool OfBlock;
    public string Name = "";
    public Box[] Boxes = [];
}

public struct ShapeWords
{
    public string? Cut;
    public string? Facing;
    public string? Corner;
    public bool UpsideDown;
    public bool Lying;

    /// <summary>
    /// True as soon as any one modifier is set, whether one of the three words or either flag.
    /// </summary>
    public bool Any => Cut != null || Facing != null || Corner != null || UpsideDown || Lying;

    /// <summary>
    /// UpsideDown takes precedence over Lying: both set gives 1, only Lying gives 2, neither gives
    /// 0.
    /// </summary>
    public int Attitude => UpsideDown ? 1 : Lying ? 2 : 0;
}
