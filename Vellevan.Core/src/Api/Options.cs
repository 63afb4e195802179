using System;
using System.Collections.Generic;

namespace Vellevan.Api;

/// <summary>A mod's settings for one match: a number for each option.</summary>
public sealed class Options
{
    /// <summary>
    /// Holds exactly one entry per declared option once the constructor returns.
    /// </summary>
    readonly Dictionary<string, int> values = new();

    /// <summary>Take the settings chosen, and check them against what the mod says they can be.</summary>
    public Options(ModInfo info, IDictionary<string, int>? chosen = null)
    {
        // Every option gets a value, its Start unless chosen, so Int never fails for a declared
        // id.
        foreach (var option in info.Options)
        {
            var value = option.Start;
            if (chosen != null && chosen.TryGetValue(option.Id, out var given))
            {
                // A chosen value outside the list throws rather than falling back, so a bad lobby
                // setting never reaches a match.
                if (Array.IndexOf(option.Choices, given) < 0)
                    throw new ArgumentException(
                        $"option {option.Id}: {given} is not one of {string.Join(", ", option.Choices)}"
                    );
                value = given;
            }
            // Indexing by id means a repeated option id keeps the last one's value.
            values[option.Id] = value;
        }

        // Checked after filling, so any chosen key that names no option is refused; an empty or
        // null chosen gives all starts.
        if (chosen != null)
            foreach (var id in chosen.Keys)
                if (!values.ContainsKey(id))
                    throw new ArgumentException($"{info.Id} has no option '{id}'");
    }

    /// <summary>The number chosen for an option.</summary>
    public int Int(string id)
    {
        // Only ids the mod declared exist; anything else throws.
        if (!values.TryGetValue(id, out var value))
            throw new ArgumentException($"no option '{id}'");
        return value;
    }

    /// <summary>Whether a yes/no option is on.</summary>
    public bool On(string id) => Int(id) != 0;
}
