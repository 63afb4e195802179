namespace Vellevan.Core;

// A body's say in the world's feel: gravity, drag, push, ground and jump as fixed-point
// factors, 65536 being the plain world's own
public sealed class Physics
{
    public const int ContentLevel = 46;

    public const double LeastGravity = -4d;

    public const double MostGravity = 8d;

    public const double MostDrag = 20d;

    public const double MostPush = 10d;

    public const double MostGround = 4d;

    public const double MostJump = 10d;

    /// <summary>
    /// Gravity under 1024, 1/64 of plain, counts as floating, in either direction.
    /// </summary>
    public const int FloatBelow = 1024;

    public int Gravity = 65536;

    public int Drag = 65536;

    public int Push = 65536;

    public int Ground = 65536;

    public int Jump = 65536;

    /// <summary>
    /// 65536 is 1.0 in 16.16 fixed point, so plain means every factor is left as the world has it.
    /// </summary>
    public bool Plain => Gravity == 65536 && Drag == 65536 && Push == 65536 && Ground == 65536 && Jump == 65536;

    /// <summary>
    /// Only value fields, so a memberwise clone shares nothing.
    /// </summary>
    public Physics Copy() => (Physics)MemberwiseClone();

    public bool Same(Physics other)
    {
        return other != null && Gravity == other.Gravity && Drag == other.Drag && Push == other.Push
            && Ground == other.Ground && Jump == other.Jump;
    }
}

// The feel in one body's own terms, fixed-point with 65536 as the plain world's own
public struct BodyPhysics
{
    public int Gravity;

    public int Push;

    public int Ground;

    /// <summary>
    /// None is every factor at plain 1.0, not zero.
    /// </summary>
    public static BodyPhysics None => new() { Gravity = 65536, Push = 65536, Ground = 65536 };

    public bool Plain => Gravity == 65536 && Push == 65536 && Ground == 65536;
}

// The feel a body ends up with, fixed-point as above
public struct Felt
{
    public int Gravity;

    public int Drag;

    public int Push;

    public int Ground;

    public int Jump;

    public bool Floating => System.Math.Abs(Gravity) < Physics.FloatBelow;
}
