using System.Collections.Generic;
using Vellevan.Core;

namespace Vellevan.Api;

// The running match as seen from a brick being played in it.
public interface ISiteMatch
{
    // How far into the round the match is now.
    double Played { get; }

    /// <summary>
    /// The string key a match uses for a player.
    /// </summary>
    string PlayerKey(IMatchPlayer player);

    // The signal a named copy holds now.
    double CopySignal(string copy, string name);

    // Sets the signal a named copy holds.
    void SetCopySignal(string copy, string name, double amount);

    void Adopt(SiteCopy copy, IMatchAnimal animal);

    /// <summary>
    /// An animal's facing, held in a ushort, so it runs 0 to 65535.
    /// </summary>
    ushort YawOf(IMatchAnimal animal);

    /// <summary>
    /// Restores an animal's health, tint and sleep state, alongside UnpackMinds.
    /// </summary>
    void Unpack(IMatchAnimal animal, double health, uint tint, bool asleep);

    // An animal's minds and memories, for the colony's record.
    void PackMinds(IMatchAnimal animal, List<(string Mind, int Level)> meters, List<(string Trait, MemoryValue Value)> memory);

    // An animal's restored minds and memories.
    void UnpackMinds(IMatchAnimal animal, List<(string Mind, int Level)> meters, List<(string Trait, MemoryValue Value)> memory);
}
