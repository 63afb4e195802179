using System.Text.Json;
using System.Text.Json.Serialization;

namespace Vellevan.Core;

/// <summary>What an animal is doing, so a client can show it.</summary>
public struct AnimalState
{
    /// <summary>
    /// Matches IMatchAnimal.Id.
    /// </summary>
    public ushort Id;
    public int Kind;

    public long X, Y, Z;

    public ushort Yaw;

    /// <summary>Whether it is standing on something.</summary>
    public bool Grounded;

    /// <summary>What player carries it, or 255 for no one.</summary>
    public byte Carrier;

    public uint Tint;

    /// <summary>
    /// Flinches and Calls are counters; a client sees a new one when the number moves.
    /// </summary>
    public byte Flinches;

    public byte Calls;

    public bool Asleep;

    public AnimalMove Doing;

    public bool Flying;

    /// <summary>
    /// 255 in Carrier means carried by no one.
    /// </summary>
    public const byte NotCarried = 255;

    public int Playing;
    /// <summary>
    /// The tick the state began, so a late client can work out how far in it is.
    /// </summary>
    public uint PlayedAt;
    public byte Rounds;
    public EffectAim PlayAim;
    /// <summary>
    /// The held item in each hand.
    /// </summary>
    public byte Right, Left;

    public byte Attacks;
    public byte Attack;

    public uint DrawnAt;
    public byte HealthBar;
    public byte LightsOff;
}

/// <summary>How an animal is told to move.</summary>
public enum AnimalMove : byte
{
    /// <summary>
    /// Holds the order given, not what the body is doing; Doing covers that.
    /// </summary>
    Stand = 0,
    Wander = 1,
    Flee = 2,
    Follow = 3,
    Go = 4,
}

/// <summary>What a body is doing just now.</summary>
public enum Doing : byte
{
    Stand = 0,
    Walk = 1,
    Run = 2,
    Air = 3,
    Fly = 4,
    Swim = 5,
    Sleep = 6,
    Carried = 7,
}

public enum BodyMove : byte
{
    Stride = 0,
    Sway = 1,
    Breathe = 2,
    Graze = 3,
    LookAbout = 4,
    Flap = 5,
    Hang = 6,
    Lie = 7,
    Flinch = 8,
    Roll = 9,
}
