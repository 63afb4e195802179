namespace Vellevan.Core;

/// <summary>A prop each item of a kind keeps for itself: a number, a flag, or a text (by its index in Definitions.Texts).</summary>
public sealed class PropDef
{
    public string Name = "";
    public PropKind Kind;
    public double Default;
}
