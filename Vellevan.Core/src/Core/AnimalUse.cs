namespace Vellevan.Core;

/// <summary>What a tool does used on an animal of a kind: what it needs in hand, what it gives (Least to Most of it), what the animal becomes, and how often.</summary>
public sealed class AnimalUse
{
    public string Kind = "";
    public byte Needs;
    public byte Gives;
    public string Becomes;
    public int Least = 1, Most = 1;
    public int EveryMs;
}
