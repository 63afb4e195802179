using System.Collections.Generic;

namespace Vellevan.Core;

/// <summary>One kind of thing a memory can hold.</summary>
public enum MemoryKind : byte { Number = 0, Flag = 1, Word = 2, Player = 3 }

/// <summary>One memory's name and what it starts as with a new holder, and which line of its
/// program described it.</summary>
public sealed class MemoryName
{
    public string Name = "";
    public MemoryValue Start;
    public int Line;
}

/// <summary>The names one kind of holder's programs may describe their memory with, in the fields'
/// own order so an opcode addresses its field by index.</summary>
public sealed class MemoryShape
{
    /// <summary>Holder limits: a world's and a player's.</summary>
    public const int MostWorld = 64;
    public const int MostPlayer = 32;

    public readonly List<MemoryName> World = new();
    public readonly List<MemoryName> Player = new();
    /// <summary>The words a memory may hold.</summary>
    public readonly HashSet<string> Words = new(System.StringComparer.Ordinal);

}

/// <summary>One holder's memory: one value per declared name, starting where the description
/// puts it, and only a fitting value of the same kind ever lands in it.</summary>
public sealed class Memory
{
    public readonly List<MemoryName> Names;
    private readonly MemoryValue[] values;

    public Memory(List<MemoryName> names)
    {
        // A null list gives a memory with no squares, so Count is zero and every IndexOf is -1.
        Names = names ?? new List<MemoryName>();
        this.values = new MemoryValue[Names.Count];
        // Each square starts as its name's Start, in the list order, so index i always pairs with
        // Names[i].
        for (int i = 0; i < values.Length; i++) values[i] = Names[i].Start;
    }

    public int Count => values.Length;
    /// <summary>
    /// The first name that matches wins; a duplicate name's later square is never reached by name.
    /// </summary>
    public int IndexOf(string name)
        => Names.FindIndex(n => n.Name == name);
    public MemoryValue this[int i] => values[i];
    /// <summary>
    /// Set writes by index with none of Take's kind or range checks.
    /// </summary>
    public void Set(int i, MemoryValue v) => values[i] = v;

    /// <summary>Lands a value in a named square if it is declared, the same kind, and within
    /// what its kind allows, or reports it will not.</summary>
    public bool Take(string name, MemoryValue v, HashSet<string>? words)
    {
        int i = IndexOf(name);
        // The declared start value fixes a square's kind; a value of another kind is refused.
        if (i < 0 || Names[i].Start.Kind != v.Kind) return false;
        // With no word set given, no word value is ever taken; a null word is looked up as empty.
        if (v.Kind == MemoryKind.Word && (words == null || !words.Contains(v.Word ?? ""))) return false;
        if (v.Kind == MemoryKind.Player && (v.Word ?? "").Length > 256) return false;
        // A number is held to a trillion thousandths either way, that is a billion whole.
        if (v.Kind == MemoryKind.Number && System.Math.Abs(v.Thousandths) > 1000000000000L) return false;
        values[i] = v;
        return true;
    }

    /// <summary>A copy of every square's name and value, in the list order.</summary>
    public List<(string Name, MemoryValue Value)> All()
    {
        var r = new List<(string, MemoryValue)>(values.Length);
        for (int i = 0; i < values.Length; i++) r.Add((Names[i].Name, values[i]));
        return r;
    }
}
