using System.Collections.Generic;
using Vellevan.Core;

namespace Vellevan.Api;

/// <summary>What a mod's storage blocks hold, and the memory kept behind the blocks.</summary>
public interface IChestMatch
{
    /// <summary>What is stored in a block.</summary>
    IReadOnlyList<(string part, byte item, int count)> HeldIn(Cell at);

    /// <summary>Put some of an item into a block, and how many went in.</summary>
    int PutInto(Cell at, byte item, int n, string? part);

    /// <summary>Take some of an item out of a block, and how many came out.</summary>
    int TakeOut(Cell at, byte item, int n, string? part);

    /// <summary>The memory kept for the block at a cell, or null for a block without one.</summary>
    Memory? BlockMemory(Cell at);
}
