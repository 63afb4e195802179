using System.Collections.Generic;

namespace Vellevan.Core;

/// <summary>A menu a keeper sells from: its title (a text index, or -1) and its entries.</summary>
public sealed class MenuDef
{
    public string Name = "";
    public int Title = -1;
    public readonly List<MenuEntry> Entries = new();

    /// <summary>Where the entry with this id stands, or -1.</summary>
    public int EntryIndex(string id) => Entries.FindIndex(e => e.Id == id);
}
