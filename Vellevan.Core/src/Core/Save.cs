using System;
using System.Collections.Generic;
using System.Linq;

namespace Vellevan.Core;

/// <summary>One value a memory holds: a number, a flag, a word, or a player.</summary>
public struct MemoryValue
{
    public const double Most = 1e9;

    /// <summary>
    /// Nobody is a player value with an empty key and name.
    /// </summary>
    public static readonly MemoryValue Nobody = new() { Kind = MemoryKind.Player, Word = "", Who = "" };

    public MemoryKind Kind;
    /// <summary>What a number is, in thousandths.</summary>
    public long Thousandths;
    public bool Flag;
    public string Word;
    public string Who;

    public double AsNumber => Thousandths / 1000.0;

    /// <summary>
    /// The number is clamped to plus or minus Most before scaling, so 2.5 becomes 2500 thousandths
    /// and 5e9 becomes 1e12.
    /// </summary>
    public static MemoryValue Number(double n)
        => new() { Kind = MemoryKind.Number, Thousandths = (long)System.Math.Round(
            System.Math.Max(-Most, System.Math.Min(Most, n)) * 1000) };
    public static MemoryValue Yes(bool b) => new() { Kind = MemoryKind.Flag, Flag = b };
    public static MemoryValue Named(string w) => new() { Kind = MemoryKind.Word, Word = w ?? "" };
    /// <summary>One player: stored by its key with its name alongside.</summary>
    public static MemoryValue OfPlayer(string key, string name)
        => new() { Kind = MemoryKind.Player, Word = key ?? "", Who = name ?? "" };

    /// <summary>Whether two values are the same kind and the same thing.</summary>
    public bool Same(in MemoryValue o)
        => Kind == o.Kind && Thousandths == o.Thousandths && Flag == o.Flag
           && ((byte)Kind < (byte)MemoryKind.Word || Word == o.Word)
           && (Kind != MemoryKind.Player || Who == o.Who);
}

/// <summary>What a world saves about one zone.</summary>
public sealed class SavedZone
{
    public string Name = "";
    public string Team = "";
    public global::Vellevan.Core.ZoneEffect Effects;
    public double Hurt, Heal;
    public bool Moved;
    public bool Moving;
    public global::Vellevan.Core.ZoneBox Box;
    public global::Vellevan.Core.ZoneBox To;
    public long MsLeft;
    public bool? Shown;
}

/// <summary>What a world saves about one on-screen label.</summary>
public sealed class SavedLabel
{
    public string Name = "";
    public string Text = "";
    public bool Shown = true;
    public readonly List<(global::Vellevan.Core.TextValueKind Kind, string Word, long Number)> Values
        = new();
}

/// <summary>One screen: the video it is playing and whether it plays once.</summary>
public sealed class SavedScreen
{
    public string Name = "";
    public string Video = "";
    public bool Once;
}

/// <summary>One thing's saved state: what it is and how many, where it lies, the item it
/// was made of, and where it came from.</summary>
public sealed class SavedThing
{
    public string Kind = "";
    public int Count;
    public string Item = "";
    public long X, Y, Z;
    public int TakeableIn;
    public string From = "";
    /// <summary>
    /// -1 stands for no delay here, as NextIn does for a generator.
    /// </summary>
    public int GoesIn = -1;
}

/// <summary>One generator's machinery: its timer, what is left of it, and how much it holds.</summary>
public sealed class SavedGenerator
{
    public string Name = "";
    public int EveryMs;
    public bool Running;
    public int NextIn = -1;
    public int Holds;
}

/// <summary>One thing still arriving at a cell.</summary>
public sealed class SavedComing
{
    public global::Vellevan.Core.Cell Cell;
    public string Kind = "";
    public int State, TicksLeft;
}

/// <summary>The digging: the blocks broken by hand, and the materials lying where they fell.</summary>
public sealed class SaveDig
{
    public readonly List<(string Kind, int X, int Z, string Was)> Blocks = new();
    public readonly List<(string Kind, List<(string Item, int Count)> Content, int Left)> Items = new();
}
/// <summary>An item out of a pack: how worn it is and its props.</summary>
public sealed class SavedItem
{
    public int Used;
    public readonly List<(string Name, double Value, string Word)> Props = new();
}

/// <summary>A placed block's machinery as the world's save holds it: what it is, where it is,
/// its slots, the props of its items, what it makes, and its memory.</summary>
public sealed class SavedBlock
{
    public global::Vellevan.Core.Cell Cell;
    public string Kind = "";
    public readonly List<(int Serves, string Item, int Count)> Slots = new();
    public readonly Dictionary<int, SavedItem> Own = new();
    public string Making = "";
    public readonly List<(string Name, MemoryValue Value)> Memory = new();
    public int MadeMs, BurnLeftMs, BurnTotalMs;
}

/// <summary>What a world's atlas holds: the fog of each world's map, and the markers set.</summary>
public sealed class SaveAtlas
{
    public readonly List<(string World, List<(long Cell, ulong[] Fog)> Fog)> Fogs = new();
    public readonly List<(long Cell, ulong[] Fog)> ForAll = new();
    public readonly List<(string World, string Name, global::Vellevan.Core.AtlasMarker Mark)> Markers = new();
    /// <summary>Markers noted in a game, each by the game it belongs to and its name.</summary>
    public readonly List<(string World, string Game, string Name, global::Vellevan.Core.AtlasMarker Mark)> GameMarkers = new();
    public int NextMarker = 1;
}

public sealed class SaveHead
{
    public const int Format = 1;
    public int ContentLevel;
    public string Level = "";
    public readonly List<(string Name, MemoryValue Value)> Memory = new();
    public Mood Mood = new();
    public readonly List<(string Name, int Count)> Signals = new();
    public readonly List<SavedZone> Zones = new();
    public readonly List<SavedThing> Things = new();
    public readonly List<SavedGenerator> Generators = new();
    public readonly List<SavedComing> Coming = new();
    public readonly List<long> HerdsDone = new();
    public readonly List<SavedLabel> Labels = new();
    public readonly List<SavedScreen> Screens = new();
    public long MadeAt;
    public long SavedAt;
    /// <summary>How many seconds the world had run since it began.</summary>
    public long PlayedSeconds;
    public long Seq;
}

public sealed class SavePlayer
{
    public string Key = "";
    public string Team = "";
    public long X, Y, Z;
    public ushort Yaw;
    public short Pitch;
    public double Health, MostHealth;
    public readonly List<(string Key, int Count)> Slots = new();
    /// <summary>Each pack slot's props keyed by the slot's index.</summary>
    public readonly Dictionary<int, SavedItem> Own = new();
    /// <summary>What the player had on.</summary>
    public string Worn = "";
    public readonly List<SavedBlock> Packs = new();
    public readonly List<(string Name, int Count)> Counters = new();
    public int Held;
    public readonly List<(string Name, MemoryValue Value)> Memory = new();
    /// <summary>The recipes the player has met, with whether they know them.</summary>
    public readonly List<(string Name, bool Known)> Recipes = new();
    /// <summary>What the player is making and what is left of its time to make.</summary>
    public string Making = "";
    public int MakingLeft;
    /// <summary>What it took at the start, by each item's kind.</summary>
    public readonly List<(string Item, int Count)> MakingTook = new();
    /// <summary>Of what it cost, how much had been paid.</summary>
    public readonly List<(string Item, int Count)> MakingPaid = new();
    public int MakingTicks;
    /// <summary>What the player is holding in the off hand. Empty is nothing.</summary>
    public string OffHand = "";
    /// <summary>What the player's body wears besides the hand.</summary>
    public readonly List<(string Item, int Part, string Which)> Equipped = new();
    public readonly Dictionary<int, SavedItem> EquippedOwn = new();
}

public sealed class SaveAnimal
{
    public string Kind = "";
    public long X, Y, Z;
    public ushort Yaw;
    public double Health;
    public readonly List<(string Name, int Count)> Meters = new();
    public uint Tint;
    public readonly List<(string Name, MemoryValue Value)> Memory = new();
    /// <summary>Whether it is asleep and how much of that it has left, whether it is
    /// airborne, and where it belongs.</summary>
    public bool Asleep;
    public int SleepLeft;
    public bool Flying;
    public long HomeX, HomeZ;
    public int HomeRadius;
    /// <summary>Its size and its gait.</summary>
    public int Height, Walk, Run;
    public string Right;
    public string Left;
}

/// <summary>One site: its copy, its own memory, the slept hours it has been owed, its drawers,
/// and the animals found in it.</summary>
public sealed class SaveSite
{
    public string Copy = "";
    public string Site = "";
    public readonly List<(string Name, MemoryValue Value)> Memory = new();
    public double Slept;
    /// <summary>Its drawers' keys and the values each holds.</summary>
    public readonly List<(string Key, List<(string Name, MemoryValue Value)> Memory)> Drawers
        = new();
    public readonly List<PackedAnimal> Animals = new();
}

/// <summary>One piece of a region as the save holds it: its place and its cells.</summary>
public sealed class SavedPiece
{
    public int X, Y, Z;
    /// <summary>The cells as packed bytes.</summary>
    public byte[] Packed;
    public ulong[] Palette;
    public ushort[] Cells;
    /// <summary>Where modelled content is set into the piece's cells.</summary>
    public ushort[] Placed = Array.Empty<ushort>();
}

/// <summary>A save envelope's body as a reader holds it: the bytes kept under one key, undecoded.</summary>
public sealed class SavePart
{
    public string Key = "";
    public byte[] Data;
}

/// <summary>One region as a save holds it: its coordinates and its pieces.</summary>
public sealed class SaveRegion
{
    public int X, Z;
    /// <summary>Each stack's kind of block, keyed by its column.</summary>
    public readonly Dictionary<int, string> Kinds = new();
    /// <summary>Each stack's shape, keyed by its column.</summary>
    public readonly Dictionary<int, string> Shapes = new();
    public readonly List<SavedPiece> Pieces = new();
}

/// <summary>A whole world as one saved: its singles, its regions, and the other envelopes
/// as a reader holds them, undecoded.</summary>
public sealed class SaveImage
{
    /// <summary>
    /// Opened is set to the Unix seconds at the moment the image is made, not read from a save.
    /// </summary>
    public long Seq, Opened = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), Bytes;
    public SaveHead Head = new();
    public readonly List<SavePlayer> Players = new();
    public readonly List<SaveAnimal> Animals = new();
    public readonly List<SaveSite> Sites = new();
    public readonly List<SavedBlock> Blocks = new();
    public SaveAtlas Atlas;
    public SaveDig Dig;
    public readonly Dictionary<string, byte[]> Others = new(StringComparer.Ordinal);
    /// <summary>What each region holds, keyed by its id.</summary>
    public readonly Dictionary<long, SaveRegion> Regions = new();

    /// <summary>How many pieces all the regions hold together.</summary>
    public int PieceCount
    {
        get
        {
            int count = 0;
            foreach (var region in Regions.Values) count += region.Pieces.Count;
            return count;
        }
    }

    /// <summary>A region's id: its x in the high half, its z in the low half.</summary>
    public static long RegionId(int rx, int rz) => ((long)rx << 32) | (uint)rz;
}
