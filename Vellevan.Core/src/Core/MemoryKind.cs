namespace Vellevan.Core;

/// <summary>
/// The four kinds of value a Memory can hold.
/// </summary>
public enum MemoryKind : byte
{
    /// <summary>A whole number.</summary>
    Number,

    /// <summary>True or false.</summary>
    Flag,

    /// <summary>A piece of text.</summary>
    Word,

    /// <summary>A player, or nobody.</summary>
    Player,
}
