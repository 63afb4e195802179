/*
 * Describes an effect to show, with its place, length and aim, and byte-backed kinds for cues, cue
 * points, layer origins and layers.
 */
namespace Vellevan.Core;

/// <summary>An effect to show.</summary>
public struct EffectNews
{
    public int Kind;
    public long X, Y, Z;
    public float Seconds;
    public bool Aimed;
    public byte Serial;
    public EffectAim From;
    public EffectAim Toward;
}

public enum CueKind : byte
{
    Sound = 0,
    Effect = 1,
    Tell = 2,
    Aimed = 3,
}

public enum CuePoint : byte
{
    Middle = 0,
    Tip = 1,
    Foot = 2,
}

public enum LayerFrom : byte
{
    Middle = 0,
    Top = 1,
}

public enum LayerKind : byte
{
    Glow = 0,
    Flame = 1,
    Smoke = 2,
    Sparks = 3,
    Embers = 4,
    Mist = 5,
    Shards = 6,
    Ring = 7,
    Trail = 8,
    Light = 9,
    Shimmer = 10,
    Flash = 11,
    // the client's names for the same layers
    Candle = Flame,
    Sparkle = Glow,
    Rain = Sparks,
    Petal = Embers,
    Debris = Mist,
    Shard = Shards,
    Ripple = Ring,
    Tail = Shimmer,
    /// <summary>
    /// Several names here share one number, such as Flame, Candle and Particles at 1, so converting
    /// 1 back to a name can yield any of them.
    /// </summary>
    Particles = Flame,
}
