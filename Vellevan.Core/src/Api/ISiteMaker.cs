using System.Collections.Generic;
using Vellevan.Core;

namespace Vellevan.Api;

/// <summary>Starting a mod's rules for the copy of a place a match plays in.</summary>
public interface ISiteMaker
{
    /// <summary>
    /// Returns null when the mod has no rules for this copy.
    /// </summary>
    Mod? Wake(IMatch match, SiteCopy copy);
}

/// <summary>What a mod does to a site when a match opens it, closes it, or records it.</summary>
public interface ISiteRules
{
    /// <summary>What to do when a match is under way.</summary>
    void Woke(IMatch match, double away, bool first);

    /// <summary>What to do when a match closes.</summary>
    void Sleeping(IMatch match, bool keepAnimals);

    /// <summary>Whether an animal belongs to this site.</summary>
    bool Owns(IMatchAnimal animal);

    /// <summary>Write a copy down.</summary>
    void Pack(IMatch match, SiteSave into);

    /// <summary>
    /// Steps, Hours, Wets and Thinks are switches the host reads; what each one turns on is up to
    /// the host.
    /// </summary>
    bool Steps { get; }

    bool Hours { get; }

    bool Wets { get; }

    bool Thinks { get; }

    /// <summary>Whether a player's movement controls are sent to a copy.</summary>
    bool HearsControls { get; }

    /// <summary>The events a copy hears about.</summary>
    IReadOnlyCollection<string> Hears { get; }
}
