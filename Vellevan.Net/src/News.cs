using Vellevan.Core;

namespace Vellevan.Net;

// An effect shown on a player until a given time.
public struct AimedEffect
{
    public EffectNews News;
    public double Until;
}

// An arrow shot or stopped.
public struct ArrowNews
{
    public ArrowNewsKind Kind;
    public ushort Id;
    public byte Shooter;
    public byte Item;
    public uint Born;
    public Flight Flight;
    public int Steps;
    public ArrowEnd End;
    public byte Hit;
}

// A blast at a place.
public struct BlastNews
{
    public long X;
    public long Y;
    public long Z;
    public double Power;
}

// A blow landed or missed.
public struct BlowNews
{
    public bool Missed;
    public bool Critical;
    /// <summary>
    /// Damage is counted in tenths.
    /// </summary>
    public int Tenths;
    public long X;
    public long Y;
    public long Z;
}

// A player's digging progress on a cell.
public struct DigNews
{
    public byte Id;
    public Cell Cell;
    /// <summary>
    /// Progress is counted in sixteenths of a full dig.
    /// </summary>
    public int Sixteenths;
}

// Another player as a client sees it.
public struct RemoteState
{
    public byte Id;
    public long X;
    public long Y;
    public long Z;
    public ushort Yaw;
    public short Pitch;
    public bool Grounded;
    public bool Sneaking;
    public byte Item;
    public byte Swings;
    public byte Hurts;
    public byte Draw;
    public byte Worn;
    public byte[] Equipped;
    public bool Swimming;
    public bool Struck;
    public byte Attack;
    public byte Strength;
    public bool Hurt;
    public byte HurtStrength;
    public sbyte HurtFrom;
    public byte OffHand;
    public byte HealthBar;
    public bool Guarding;
    public bool HurtCritical;
    public bool HurtBlocked;
    public ushort Mount;
    public byte Seat;
    public bool Flying;
    public int Controls;
    public byte OnPlatform;
    /// <summary>
    /// This is signed, so negative values are possible.
    /// </summary>
    public sbyte PlatformLess;
    public uint PlatformTick;
}

// A sound to play, start, stop or change.
public struct SoundNews
{
    public SoundOp Op;
    public int Id;
    public string Name;
    public SoundAt At;
    public float Volume;
    public float Pitch;
    public float Reach;
    public float Seconds;
}
