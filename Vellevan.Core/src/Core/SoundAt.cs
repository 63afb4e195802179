namespace Vellevan.Core;

/// <summary>Where a sound is: at a point in the world, or on a body.</summary>
public struct SoundAt
{
    /// <summary>
    /// SoundWhere decides whether Body or the X, Y, Z point places the sound.
    /// </summary>
    public SoundWhere Where;
    public long X, Y, Z;
    public ushort Body;

    /// <summary>Whether the sound moves with a body.</summary>
    public bool OnBody => Where == SoundWhere.Player || Where == SoundWhere.Animal;
}
