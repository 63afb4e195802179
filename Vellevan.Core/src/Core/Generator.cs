namespace Vellevan.Core;

/// <summary>A place that makes things of one kind now and then, up to a pile it holds (its saved state is SavedGenerator).</summary>
public sealed class Generator
{
    public string Name = "";
    public long X, Y, Z;
    /// <summary>The kind of thing, an index in Definitions.Things.</summary>
    public int Thing;
    public int EveryMs;
    public int Holds;
    public bool Running = true;
}
