using System;

namespace Vellevan.Core;

/// <summary>The pictures of things the open game draws by name besides its items' (ItemLooks):
/// what pickups and counters look like, and the items that name no look of their own.</summary>
public static class ThingLooks
{
    public static readonly string[] All = { "coin", "gem", "star", "crown", "apple", "bag" };

    public static bool Has(string look) => Array.IndexOf(All, look) >= 0;

    /// <summary>Whether the game draws a look, as a thing or as an item.</summary>
    public static bool Any(string look) => Has(look) || ItemLooks.Has(look);

    /// <summary>Every look the game draws: the items' first, then the things'.</summary>
    public static string[] Every()
    {
        var every = new string[ItemLooks.All.Length + All.Length];
        ItemLooks.All.CopyTo(every, 0);
        All.CopyTo(every, ItemLooks.All.Length);
        return every;
    }
}
