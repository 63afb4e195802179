using System.Collections.Generic;
using Vellevan.Core;

namespace Vellevan.Api;

/// <summary>What a mod can say about wearing a piece of equipment.</summary>
public interface IEquipMatch
{
    /// <summary>The item worn in a wearing slot.</summary>
    ItemDef? WornIn(IMatchPlayer p, string slot, int n);

    /// <summary>Wear an item in a set slot; false if the slot does not fit it.</summary>
    bool WearIn(IMatchPlayer p, ItemDef item, string slot, int n);

    /// <summary>Take the item off a set slot.</summary>
    void Unwear(IMatchPlayer p, string slot, int n);

    /// <summary>Every item worn in a set slot, with the slot's name and number.</summary>
    List<(string slot, int n, ItemDef item)> WornAll(IMatchPlayer p);
}
