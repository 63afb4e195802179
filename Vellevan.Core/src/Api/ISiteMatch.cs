using System.Collections.Generic;
using Vellevan.Core;

namespace Vellevan.Api;

/// <summary>What a site copy keeps, and what it keeps per player.</summary>
public interface ISiteMatch
{
    /// <summary>A saved signal of a copy's own, or zero.</summary>
    double CopySignal(string copy, string name);

    /// <summary>Set a signal a copy keeps.</summary>
    void SetCopySignal(string copy, string name, double amount);

    /// <summary>A player as save data knows them.</summary>
    string PlayerKey(IMatchPlayer player);

    /// <summary>Put an animal's health, tint and sleep back where a copy left them.</summary>
    void Unpack(IMatchAnimal animal, double health, uint tint, bool asleep);

    /// <summary>The parts of an animal's mind a copy keeps.</summary>
    void PackMinds(IMatchAnimal animal, List<(string name, int meter)> meters,
        List<(string name, MemoryValue value)> memory);

    /// <summary>Put the parts of a mind back which the copy kept.</summary>
    void UnpackMinds(IMatchAnimal animal, List<(string name, int meter)> meters,
        List<(string name, MemoryValue value)> memory);

    /// <summary>
    /// How long this copy has been played.
    /// </summary>
    double Played { get; }

    /// <summary>Put an animal a copy kept back.</summary>
    void Adopt(SiteCopy copy, IMatchAnimal animal);

    /// <summary>The way an animal faces, as its saved form.</summary>
    ushort YawOf(IMatchAnimal animal);
}
