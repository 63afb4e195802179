namespace Vellevan.Api;

// Which kind a sweep looks for.
public enum SweepWho : byte
{
    /// <summary>
    /// Players is 0, so a default SweepWho looks for players.
    /// </summary>
    Players,
    Animals
}

// One body a sweep found, and how far away it is.
public struct Swept
{
    /// <summary>
    /// Player and Animal let one struct carry a hit of either kind.
    /// </summary>
    public IMatchPlayer Player;
    public IMatchAnimal Animal;
    public double Distance;
}
