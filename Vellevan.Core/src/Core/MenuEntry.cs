using System;

namespace Vellevan.Core;

/// <summary>One entry of a menu: the item and how many it hands over, what it costs, its text and its picture.</summary>
public sealed class MenuEntry
{
    public string Id = "";
    public byte Item;
    public int Count;
    public Cost[] Price = Array.Empty<Cost>();
    /// <summary>A text index, or -1.</summary>
    public int Text = -1;
    public string Look = "";

    /// <summary>Its own look, else its item's.</summary>
    public string ShownLook(Definitions defs) => Look.Length > 0 ? Look : defs.Item(Item)?.ShownLook ?? "";
}
