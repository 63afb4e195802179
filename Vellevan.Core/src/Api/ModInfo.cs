using System;
using System.Collections.Generic;

namespace Vellevan.Api;

/// <summary>Where a mod may be played; more than one may be set.</summary>
[Flags]
public enum Play : int
{
    /// <summary>
    /// A bit each, so the values can be combined; both set is 3, and a new value must be the next
    /// power of two.
    /// </summary>
    PartyOnly = 1,
    Matchmaking = 2,
}

/// <summary>A mod: its name, what to show, and its choices.</summary>
public sealed class ModInfo
{
    /// <summary>
    /// SeatsFrom, Gathers and Stays are used as they stand here; no rule is kept on them in this
    /// file.
    /// </summary>
    public string? SeatsFrom;
    public bool Gathers;
    public bool Stays;

    public string Id = "";
    public string Name = "";
    public string Blurb = "";
    public Play Play = Play.PartyOnly;
    public int ContentLevel = 1;

    public readonly List<OptionDef> Options = new();

    /// <summary>Add a choice from a list of numbers.</summary>
    public void Option(string id, string label, int[] choices, int start)
    {
        // The start must be one of the choices, so an Options built with nothing chosen is always
        // valid.
        if (Array.IndexOf(choices, start) < 0)
            throw new ArgumentException($"option {id}: {start} is not one of its choices");
        // The choices array is kept as given, not copied, so changing it later changes the option
        // too.
        Options.Add(new OptionDef { Id = id, Label = label, Choices = choices, Start = start });
    }
}
