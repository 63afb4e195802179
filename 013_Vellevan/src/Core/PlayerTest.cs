namespace Vellevan.Core;

/// Measurements derived from a player's replay.
public enum PlayerMeasure : byte
{
    Jumps = 2,
    Connects = 3,
    Drawn = 4,
    Walked = 5,
    Strikes = 6,
    Impulses = 7,
    ImpulseAngle = 8,
}

/// One measurement and the range it is expected to fall in.
public struct PlayerTest
{
    public PlayerMeasure Kind;
    public int Word;
    public float Lo;
    public float Hi;

    /// <summary>
    /// Only these kinds count as measurements; any other value is skipped.
    /// </summary>
    public bool Measured => Kind >= PlayerMeasure.Jumps && Kind <= PlayerMeasure.ImpulseAngle;
}
