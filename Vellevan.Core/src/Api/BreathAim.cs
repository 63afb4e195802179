using Vellevan.Core;

namespace Vellevan.Api {
  /// <summary>Where "blow" is aimed at. Exactly one of a player, an animal, a place in the world, or ahead.</summary>
  public struct BreathAim {
    public IMatchPlayer Player;
    public IMatchAnimal Animal;
    public long X, Y, Z;
    /// <summary>Straight ahead, at nothing in particular.</summary>
    public bool Ahead;

    /// <summary>
    /// Each maker sets only one field; the others stay at their defaults, which makes IsPlace hold
    /// only for the place one.
    /// </summary>
    public static BreathAim At(IMatchPlayer player) => new BreathAim { Player = player };
    public static BreathAim At(IMatchAnimal animal) => new BreathAim { Animal = animal };
    public static BreathAim At(long x, long y, long z) => new BreathAim { X = x, Y = y, Z = z };
    public static BreathAim Forward => new BreathAim { Ahead = true };

    /// <summary>
    /// A place aim at 0, 0, 0 and an empty aim look alike.
    /// </summary>
    public bool IsPlace => Player == null && Animal == null && !Ahead;
  }
}
