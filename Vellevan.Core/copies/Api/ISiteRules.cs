using System.Collections.Generic;
using Vellevan.Core;

namespace Vellevan.Api;

// The colony's rules as one site sees them.
public interface ISiteRules
{
    // The match moves on again.
    void Woke(IMatch match, double away, bool first);

    /// <summary>
    /// The match pauses, the counterpart of Woke; keepAnimals says whether stored animals stay.
    /// </summary>
    void Sleeping(IMatch match, bool keepAnimals);

    // Whether an animal in a round is this brick's own.
    bool Owns(IMatchAnimal animal);

    bool Steps { get; }
    bool Hours { get; }

    bool Wets { get; }

    // Whether a colony of this brick runs minds at all.
    bool Thinks { get; }

    bool HearsControls { get; }

    // The other sounds this brick's rounds hear.
    IReadOnlyCollection<string> Hears { get; }

    /// <summary>
    /// Writes this site's state into the given save.
    /// </summary>
    void Pack(IMatch match, SiteSave into);
}
