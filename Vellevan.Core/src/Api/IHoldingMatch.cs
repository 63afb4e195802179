using Vellevan.Core;

namespace Vellevan.Api;

/// <summary>Rules for how the held tools and shields are used.</summary>
public interface IHoldingMatch
{
    /// <summary>Set an animal's held tools.</summary>
    void Hold(IMatchAnimal animal, ItemDef right, ItemDef left);

    /// <summary>One hand's tool as it stands.</summary>
    ItemDef Held(IMatchAnimal animal, bool left);

    /// <summary>Set a player's second hooked tool.</summary>
    void SetOffHand(IMatchPlayer player, ItemDef shield);

    /// <summary>A player's second hooked tool as it stands, if their character has one.</summary>
    ItemDef? OffHand(IMatchPlayer player);

    /// <summary>Whether a player is holding their shield up.</summary>
    bool Guarding(IMatchPlayer player);
}
