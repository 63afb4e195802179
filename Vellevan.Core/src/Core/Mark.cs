namespace Vellevan.Core;

/// <summary>A block of the map that counts for a team: where it stands, what it is, and whether it can be used.</summary>
public sealed class Mark
{
    public string Name = "";
    public Cell Cell;
    public ushort Block;
    /// <summary>-1 is no team's.</summary>
    public int Team = -1;
    public bool Usable;
}
