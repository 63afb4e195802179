namespace Vellevan.Core;

/// <summary>Where an effect is aimed, by id: ahead, a place, a player or an animal (the wire twin of BreathAim and AnimalAim).</summary>
public struct EffectAim
{
    public AimKind Kind;
    /// <summary>The player's or the animal's id.</summary>
    public int Id;
    public long X, Y, Z;

    public static EffectAim Ahead => new EffectAim { Kind = AimKind.Ahead };
    public static EffectAim AtPlace(long x, long y, long z) => new EffectAim { Kind = AimKind.Place, X = x, Y = y, Z = z };
    public static EffectAim AtPlayer(int id) => new EffectAim { Kind = AimKind.Player, Id = id };
    public static EffectAim AtAnimal(int id) => new EffectAim { Kind = AimKind.Animal, Id = id };
}
