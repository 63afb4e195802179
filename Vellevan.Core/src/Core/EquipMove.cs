namespace Vellevan.Core;

/// <summary>A request to take one item and put it elsewhere.</summary>
public struct EquipMove
{
    public EquipMoveKind Move;
    public byte At;
    /// <summary>
    /// At is clamped to 0..255 rather than wrapped, so 300 becomes 255 and -1 becomes 0.
    /// </summary>
    public EquipMove(EquipMoveKind move, int at) { Move = move; At = (byte)System.Math.Max(0, System.Math.Min(255, at)); }
    public bool Any => Move != 0;
}
