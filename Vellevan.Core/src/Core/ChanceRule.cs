namespace Vellevan.Core;

/// <summary>A blow's chances: how often it lands, how often it is critical and by what factor, and the damage it is drawn between.</summary>
public sealed class ChanceRule
{
    public double HitChance = 1;
    public double CritChance;
    public double Crit = 1.5;
    /// <summary>The damage is drawn from Least to Most; a Most of -1 keeps the plain damage.</summary>
    public int Least = -1, Most = -1;
}
