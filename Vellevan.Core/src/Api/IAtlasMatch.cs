using Vellevan.Core;

namespace Vellevan.Api;

/// <summary>What a mod can make players see and find out.</summary>
public interface IAtlasMatch
{
    /// <summary>
    /// Hide reverses the reveal; the int returned is given by the host.
    /// </summary>
    int RevealAtlas(IMatchPlayer who, int x, int z, int radius, bool hide);
    int RevealRegion(IMatchPlayer who, int region, bool hide);
    void MarkAtlas(IMatchPlayer who, string name, int x, int z, int text, byte icon);
    bool UnmarkAtlas(IMatchPlayer who, string name);
    /// <summary>
    /// The share of the atlas this player has uncovered.
    /// </summary>
    double Explored(IMatchPlayer player);
}
