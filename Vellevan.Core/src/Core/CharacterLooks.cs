using System;

namespace Vellevan.Core;

/// <summary>The characters the open game draws by name, each a skin every player's game holds
/// (the picture skin_&lt;name&gt;); a level without skins of its own gives its players these.</summary>
public static class CharacterLooks
{
    public static readonly string[] All = { "villager", "knight", "goblin", "zombie", "seeker" };

    public static bool Has(string look) => Index(look) >= 0;

    /// <summary>Its place in All, or -1.</summary>
    public static int Index(string look) => Array.IndexOf(All, look);
}
