using System.Collections.Generic;

namespace Vellevan.Api {
  /// <summary>What an animal makes of a gift fed to it.</summary>
  public sealed class FeedAnswer {
    /// <summary>Given and turned away: nothing taken.</summary>
    public bool Refused;
    /// <summary>The animal's health after the gift.</summary>
    public double Health;
    /// <summary>Items given back to the player, by name and count.</summary>
    public readonly List<(string Name, double N)> Gives = new List<(string Name, double N)>();
  }
}
