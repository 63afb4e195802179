/*
 * A catalogue of script-facing names kept in ordinal-sorted sets and dictionaries, with two
 * queries over the method sets stored per owner.
 */
using System.Collections.Immutable;

using Lua;

namespace Vellevan.Scripting;

public sealed class Vocabulary
{
    /// <summary>
    /// Each set uses ordinal comparison, so ordering and equality go by exact character codes,
    /// independent of culture.
    /// </summary>
    private static SortedSet<string> Set() => new(StringComparer.Ordinal);

    /// <summary>
    /// Builds a new union of all method sets on every call, so later changes to MethodsOf do not
    /// change a set that was already returned.
    /// </summary>
    public SortedSet<string> AllMethods()
    {
        SortedSet<string> all = Set();
        foreach (var entry in MethodsOf)
            all.UnionWith(entry.Value);
        return all;
    }

    /// <summary>
    /// Lists each key of MethodsOf whose set contains the method, in ordinal key order; an unknown
    /// method gives an empty list.
    /// </summary>
    public List<string> WhoHas(string method)
    {
        var owners = new List<string>();
        foreach (var entry in MethodsOf)
        {
            if (entry.Value.Contains(method))
                owners.Add(entry.Key);
        }
        return owners;
    }

    public readonly SortedSet<string> Globals = Set();
    public readonly SortedDictionary<string, SortedSet<string>> Members = new(StringComparer.Ordinal);
    public readonly SortedDictionary<string, SortedSet<string>> FieldsOf = new(StringComparer.Ordinal);
    public readonly SortedDictionary<string, SortedSet<string>> MethodsOf = new(StringComparer.Ordinal);
    public readonly SortedDictionary<string, string> Writes = new(StringComparer.Ordinal);
    public readonly SortedSet<string> Events = Set();
    public readonly SortedSet<string> NotYet = Set();
    public readonly SortedSet<string> Declarations = Set();
    public readonly SortedSet<string> Pieces = Set();
    public readonly SortedSet<string> Library = Set();
    public readonly SortedSet<string> Backgrounds = Set();
    public readonly SortedSet<string> Music = Set();
}
