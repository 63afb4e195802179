namespace Vellevan.Core;

/// <summary>One who stands in the map and keeps a menu to buy from.</summary>
public sealed class Keeper
{
    public string Name = "";
    public long X, Y, Z;
    /// <summary>In twelve bits, as Fix.Turn.</summary>
    public ushort Yaw;
    public string Look = "";
    public int Menu = -1;
    /// <summary>The item held in hand, or zero.</summary>
    public byte Holds;
}
