namespace Vellevan.Core;

/// <summary>A count a player keeps, like coins: its name, its picture, and what happens to it when the player is out.</summary>
public sealed class CounterDef
{
    public string Name = "";
    public string Look = "";
    public OnOut OnOut;
}
