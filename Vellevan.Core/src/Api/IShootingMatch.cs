using Vellevan.Core;

namespace Vellevan.Api;

/// <summary>A lobby choice: named, shown in a menu, and read by that name.</summary>
public sealed class OptionDef
{
    public string Id = "";
    public string Label = "";
    public int[] Choices = System.Array.Empty<int>();
    public int Start;
}

/// <summary>Firing shots.</summary>
public interface IShootingMatch
{
    /// <summary>Fire one shot from an animal.</summary>
    bool Shoot(IMatchAnimal from, AnimalAim at, ItemDef item, double spread);

    /// <summary>Fire one shot from a point.</summary>
    bool Shoot(long x, long y, long z, AnimalAim at, ItemDef item, double spread);
}
