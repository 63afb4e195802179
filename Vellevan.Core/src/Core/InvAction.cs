namespace Vellevan.Core;

/// <summary>One move in the inventory: what, from which slot, to which; Mask the grid boxes a spread covers, Recipe the one laid out.</summary>
public struct InvAction
{
    public InvMove Move;
    public byte Slot, To;
    public uint Mask;
    public int Recipe;

    public InvAction(InvMove move, int slot, int to = 0)
    {
        Move = move; Slot = (byte)slot; To = (byte)to; Mask = 0; Recipe = 0;
    }

    /// <summary>Lays a recipe out in the grid; To 1 lays out as many as can be.</summary>
    public static InvAction Laying(int recipe, bool many) => new InvAction(InvMove.Lay, 0, many ? 1 : 0) { Recipe = recipe };
    /// <summary>Shares the hand out over the boxes of the mask.</summary>
    public static InvAction Spreading(uint mask) => new InvAction(InvMove.Spread, 0) { Mask = mask };
}
