namespace Vellevan.Api;

/// <summary>Where a body is and what it is doing.</summary>
public struct BodyLook
{
    /// <summary>
    /// Me is true for the body this rule is running for.
    /// </summary>
    public bool Me;
    public int Team;
    public double X, Y, Z;
    public double Facing;
    public double Height;
    public double Speed;
    public double Moving;
    public int Controls;
    public double StickX, StickZ;
    public bool Grounded;
    public bool Swimming;
    public bool Sneaking;
    public bool Flying;
    public bool Asleep;
    public double Gravity;
    public double Drag;
    public double Push;
    public double Ground;
    public double Jump;
    public bool Floating;
    public int Holding;
    /// <summary>
    /// The id of the animal ridden; Driving says whether this body steers it.
    /// </summary>
    public ushort Riding;
    public bool Driving;
    public int Kind;
    public int Driver;
}

/// <summary>A change in how a body is moving.</summary>
public enum BodyChange : byte
{
    Floating = 0,
    Grounded = 1,
    Swimming = 2,
    Sneaking = 3,
    Flying = 4,
    Holding = 5,
    Riding = 6,
    Asleep = 7,
}

/// <summary>A point on a body.</summary>
public enum BodyPoint : byte
{
    Feet = 0,
    Middle = 1,
    Head = 2,
    Back = 3,
}
