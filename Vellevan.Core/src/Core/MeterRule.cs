/*
 * Holds the settings of a meter rule and of a food rule. Copy gives a meter rule its own Change
 * array, and Hash folds the numeric meter settings (not Name or Shown) into a running checksum in
 * a fixed order.
 */
namespace Vellevan.Core;

/// <summary>A number a player carries, that actions move and the clock drains.</summary>
public sealed class MeterRule
{
    public string Name = "";
    public int Max = 100000;
    public int Start = 100000;
    /// <summary>Change per second, per action.</summary>
    public int[] Change = new int[8];
    public int Ridden;
    public int TiredBelow = -1;
    public int TiredSpeed = 65536;
    public string Shown = "";
    public byte Empty;
    public int RestMs;

    public MeterRule Copy()
    {
        var c = (MeterRule)MemberwiseClone();
        // MemberwiseClone would share the Change array, so it is cloned to keep edits to the copy
        // off the original.
        c.Change = (int[])Change.Clone();
        return c;
    }

    public uint Hash(uint h)
    {
        h = Fix.Hash(h, Max); h = Fix.Hash(h, Start);
        foreach (int v in Change) h = Fix.Hash(h, v);
        h = Fix.Hash(h, Ridden); h = Fix.Hash(h, TiredBelow); h = Fix.Hash(h, TiredSpeed); h = Fix.Hash(h, (int)Empty); h = Fix.Hash(h, RestMs);
        return h;
    }
}
public sealed class FoodRule
{
    public int Item;
    public double Health;
    public readonly List<(int meter, int n)> Gives = new();
}
