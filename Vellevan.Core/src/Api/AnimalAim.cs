using Vellevan.Core;

namespace Vellevan.Api {
  /// <summary>Where an animal method's range is measured from: one of an animal, a player, or a point in the world.</summary>
  public struct AnimalAim {
    public IMatchPlayer Player;
    public IMatchAnimal Animal;
    public long X, Y, Z;

    /// <summary>
    /// With neither player nor animal set, the point is used; each maker sets only its own field.
    /// </summary>
    public static AnimalAim At(IMatchPlayer player) => new AnimalAim { Player = player };
    public static AnimalAim At(IMatchAnimal animal) => new AnimalAim { Animal = animal };
    public static AnimalAim At(long x, long y, long z) => new AnimalAim { X = x, Y = y, Z = z };
  }
}
