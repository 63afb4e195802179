using System;

namespace Vellevan.Core;

/// <summary>How an item is held: its moves at rest, winding up, letting go and guarding (-1 for none), and its attacks in turn.</summary>
public sealed class GripDef
{
    public int Rest = -1, Windup = -1, Release = -1, Guard = -1;
    public int[] Attacks = Array.Empty<int>();

    /// <summary>Which attack a swing of a row is: they take turns, and none gives 0.</summary>
    public int AttackIndex(int row) => Attacks.Length == 0 ? 0 : row % Attacks.Length;
}
