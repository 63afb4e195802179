namespace Vellevan.Core;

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
    public bool Measured => Kind >= PlayerMeasure.Speed && Kind <= PlayerMeasure.Height;
}
