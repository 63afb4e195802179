using System;
using System.Collections.Generic;
using System.Text;

namespace Vellevan.Core;

/// <summary>The kind of one value an on-screen text is filled with.</summary>
public enum TextValueKind : byte { Number = 0, Player = 1, Team = 2, Key = 3 }

/// <summary>One value a text's {n} placeholders are filled from, tagged with its kind.</summary>
public struct TextValue
{
    public TextValueKind Kind;
    public int Value;

    /// <summary>
    /// The number is clamped to plus or minus two million before scaling to thousandths, which
    /// keeps the result inside an int; 1.5 gives 1500.
    /// </summary>
    public static TextValue Number(double n)
        => new() { Kind = TextValueKind.Number,
                   Value = (int)Math.Round(Math.Max(-2e6, Math.Min(2e6, n)) * 1000) };
    public static TextValue Player(byte id) => new() { Kind = TextValueKind.Player, Value = id };
    public static TextValue Team(int team) => new() { Kind = TextValueKind.Team, Value = team };
    public static TextValue Key(int text) => new() { Kind = TextValueKind.Key, Value = text };
    /// <summary>A control's name, carried negative as -1 - control.</summary>
    public static TextValue Control(int control) => new() { Kind = TextValueKind.Key, Value = -1 - control };
    /// <summary>A control value's control index, or -1 for a text one.</summary>
    public int ControlIndex => Kind == TextValueKind.Key && Value < 0 ? -1 - Value : -1;
}

/// <summary>A text as the world holds it: its key and the values its placeholders are filled from.</summary>
public sealed class Text
{
    /// <summary>How many values a text may carry.</summary>
    public const int MostValues = 8;

    public readonly int Key;
    public readonly TextValue[] Values;
    public Text(int key, params TextValue[] values)
    {
        // Over eight values throws; a null array is taken as no values.
        if (values != null && values.Length > MostValues)
            throw new ArgumentException($"a text takes at most {MostValues} values");
        Key = key;
        Values = values ?? Array.Empty<TextValue>();
    }

    public bool Same(Text other)
    {
        if (other == null || other.Key != Key || other.Values.Length != Values.Length) return false;
        for (int i = 0; i < Values.Length; i++)
            if (other.Values[i].Kind != Values[i].Kind || other.Values[i].Value != Values[i].Value) return false;
        return true;
    }

    /// <summary>The text with its values filled in, a placeholder past the text's values
    /// left empty.</summary>
    public string Shown(IReadOnlyList<TextDef> texts, Func<int, string> playerName, Func<int, string> teamName)
        => Shown(texts, playerName, teamName, null);

    /// <summary>As Shown, but a control's name is filled by the given control key lookup.</summary>
    public string Shown(IReadOnlyList<TextDef> texts, Func<int, string> playerName, Func<int, string> teamName,
        Func<int, string>? controlKey)
    {
        // A key outside the list shows as empty rather than throwing.
        if (Key < 0 || Key >= texts.Count) return "";
        return Fill(texts[Key].Template, i =>
        {
            // Fill passes n - 1, so {1} asks for index 0; {0} or a number past the values fills
            // nothing.
            if (i < 0 || i >= Values.Length) return "";
            var v = Values[i];
            return v.Kind switch
            {
                TextValueKind.Number => Number(v.Value),
                TextValueKind.Player => playerName(v.Value) ?? "",
                TextValueKind.Team => teamName(v.Value) ?? "",
                TextValueKind.Key => v.Value < 0
                    ? (controlKey?.Invoke(v.ControlIndex) ?? "")
                    : v.Value < texts.Count ? Fill(texts[v.Value].Template, _ => "") : "",
                _ => "",
            };
        });
    }

    public static string Number(int thousandths)
        => (thousandths / 1000.0).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Fills a template's {n} placeholders with what the given function returns for n - 1.</summary>
    private static string Fill(string template, Func<int, string> blank)
    {
        var b = new StringBuilder(template.Length + 16);
        for (int i = 0; i < template.Length; i++)
        {
            char c = template[i];
            // Only the nearest closing brace is tried; with none, or with digits not between them,
            // the brace is copied as it stands.
            int close = c == '{' ? template.IndexOf('}', i) : -1;
            if (close > i && int.TryParse(template.AsSpan(i + 1, close - i - 1),
                    System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int n))
            {
                b.Append(blank(n - 1));
                // Skips past the closing brace; the loop's step then moves beyond it.
                i = close;
            }
            else b.Append(c);
        }
        return b.ToString();
    }
}

/// <summary>A match's state as its players see it: phase, rounds, result, scoreboard, team
/// states, lines, bars, marker, background and music, and counters.</summary>
public sealed class MatchView
{
    /// <summary>Most rows a match's scoreboard lists.</summary>
    public const int MostRows = 8;

    /// <summary>Most lines a player's readout carries.</summary>
    public const int MostLines = 4;
    public uint Version;
    public MatchPhase Phase;
    public int Needed;
    public int Present;
    public uint BeginsAt;
    public int Round;
    /// <summary>When the running round's clock ends.</summary>
    public uint ClockEnds;
    public ResultKind Result;
    public int Winner;
    /// <summary>When the finished match is shut down.</summary>
    public uint ClosesAt;
    public readonly List<ScoreRow> Scoreboard = new();
    public readonly List<(int Team, Text State)> TeamStates = new();
    public readonly List<Text> Lines = new();

    public Text? TeamState(int team)
    {
        foreach (var (t, text) in TeamStates) if (t == team) return text;
        return null;
    }
    public readonly List<ScreenBar> Bars = new();
    /// <summary>What the match marks in the world right now.</summary>
    public MarkerAim Marker;
    /// <summary>Whether the match set a background.</summary>
    public bool BackgroundSet;
    /// <summary>... and the same about its music.</summary>
    public bool MusicSet;
    /// <summary>... and what it has set.</summary>
    public string Background = "";
    public string Music = "";
    /// <summary>The match's counter values.</summary>
    public readonly List<int> Counters = new();
}

public sealed class OwnView
{
    public uint Version;
    public int Menu = -1, Keeper = -1;
    public int MenuSerial, CraftSerial;
    public int[] Counters = Array.Empty<int>();
    /// <summary>Which of the game's recipes the player knows, in the recipe list's order.</summary>
    public bool[]? Knows;
    public readonly List<EntryChange> Changes = new();
    public int Craft = -1;
    public int Making = -1;
    /// <summary>How many ticks until what has begun is made, zero if nothing is.</summary>
    public int MakingLeft;
    /// <summary>When the making lands, absolute.</summary>
    public uint MakingEnds;
    public string? Background;
    public string? Music;
    public readonly List<Text> Lines = new();
    public readonly List<ScreenBar> Bars = new();
    public WatchState Watch;
    /// <summary>The absolute tick the watch's reading was taken.</summary>
    public uint WatchTick;
    /// <summary>What is marked in the world for the viewer right now.</summary>
    public MarkerAim Marker;
    /// <summary>The chest open for the viewer, or -1 where none is.</summary>
    public int Chest = -1;
    public byte[] ChestItems = Array.Empty<byte>();
    public int[] ChestCounts = Array.Empty<int>();
    /// <summary>The viewer's attributes.</summary>
    public float[]? Attributes;
    /// <summary>How much the viewer has made.</summary>
    public float[]? Made;
    /// <summary>How many points the viewer has.</summary>
    public int Points;
    /// <summary>The open container's cell, serial, item states and work.</summary>
    public Cell ChestCell;
    public int ChestSerial;
    public ItemState[]? ChestStates;
    public int ChestMadeTicks, ChestBurnLeft, ChestBurnTotal;
    public bool ChestWorking;
    /// <summary>What the open container is making, or -1.</summary>
    public int ChestMaking = -1;
    /// <summary>Since when the container has held what it holds now.</summary>
    public uint ChestSince;
    /// <summary>
    /// A counter outside the array reads as zero.
    /// </summary>
    public int Count(int counter) => counter < 0 || counter >= Counters.Length ? 0 : Counters[counter];
    public bool Hidden(int menu, int entry)
    {
        // The first change listed for an entry decides whether it is hidden.
        foreach (var c in Changes) if (c.Menu == menu && c.Entry == entry) return c.Hidden;
        return false;
    }
    public Cost[] Price(MenuDef def, int menu, int entry)
    {
        foreach (var c in Changes) if (c.Menu == menu && c.Entry == entry && c.Price != null) return c.Price;
        // With no price change listed, the menu's own entry price applies.
        return def.Entries[entry].Price;
    }
    public bool Knew(int recipe) => Knows != null && recipe >= 0 && recipe < Knows.Length && Knows[recipe];
}

/// <summary>One loose thing as a client holds it: what it is, where it lies, and who carries it.</summary>
public struct ThingState
{
    public ushort Id;
    public int Kind;
    public byte Item;
    public int Count;
    public long X, Y, Z;
    public const byte NotCarried = 255;
    public byte Carrier;
    public bool Carried => Carrier != NotCarried;
}
