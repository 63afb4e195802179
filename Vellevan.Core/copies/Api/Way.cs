namespace Vellevan.Api;

// A direction, a point, a body, or nothing at all.
public struct StageWay
{
    public WayKind Kind;
    public double X, Y, Z;
    public BodyRef Body;
}

public enum WayKind : byte
{
    /// <summary>
    /// None is 0, so a default StageWay has no way at all.
    /// </summary>
    None,
    Ahead,
    Behind,
    Up,
    Down,
    Place,
    Body,
}
