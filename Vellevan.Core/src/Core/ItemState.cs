using System;

namespace Vellevan.Core;

/// <summary>
/// What one item keeps of its own (ItemDef.OwnState): how many of its uses are spent, and its props'
/// values. Null is a plain item: nothing used, every prop at its default. Never changed in place.
/// </summary>
public sealed class ItemState
{
    public readonly int Used;
    /// <summary>One value per prop of the kind, or null while all are at their defaults.</summary>
    private readonly double[] values;

    private ItemState(int used, double[] values) { Used = used; this.values = values; }

    public int OwnProps => values?.Length ?? 0;
    public double[] OwnValues() => (double[])values?.Clone();

    /// <summary>
    /// A state as given, its values held to what the wire keeps. Nothing used and, where the kind is
    /// known, every value at its default makes no state at all.
    /// </summary>
    public static ItemState Of(ItemDef def, int used, double[] values)
    {
        used = Math.Max(0, used);
        if (values != null)
        {
            values = Array.ConvertAll(values, Kept);
            bool plain = def != null && values.Length == def.Props.Length;
            for (int i = 0; plain && i < values.Length; i++) plain = values[i] == Kept(def.Props[i].Default);
            if (plain || values.Length == 0) values = null;
        }
        return used == 0 && values == null ? null : new ItemState(used, values);
    }

    /// <summary>A prop's value: its own, or the kind's default.</summary>
    public static double Prop(ItemState s, ItemDef def, int i) =>
        s?.values != null && i < s.values.Length ? s.values[i] : def.Props[i].Default;

    public static ItemState WithProp(ItemState s, ItemDef def, int i, double value)
    {
        var v = new double[def.Props.Length];
        for (int k = 0; k < v.Length; k++) v[k] = k == i ? value : Prop(s, def, k);
        return Of(def, s?.Used ?? 0, v);
    }

    /// <summary>The uses spent set anew, held between 0 and the kind's uses (0 for a kind that never wears).</summary>
    public static ItemState WithUsed(ItemState s, ItemDef def, int used) =>
        Of(def, Math.Min(used, Math.Max(0, def.Uses)), s?.values);

    public static int Left(ItemState s, ItemDef def) => Math.Max(0, def.Uses - (s?.Used ?? 0));

    /// <summary>Whether an item that wears has spent all its uses.</summary>
    public static bool WornOut(ItemState s, ItemDef def) => def != null && def.Uses > 0 && (s?.Used ?? 0) >= def.Uses;

    public static bool Same(ItemState a, ItemState b) =>
        a == b || a != null && b != null && a.Used == b.Used
            && (a.values ?? Array.Empty<double>()).AsSpan().SequenceEqual(b.values ?? Array.Empty<double>());

    public static uint Hash(ItemState s, uint hash)
    {
        hash = Fix.Hash(hash, 0x49000000 ^ s.Used);
        if (s.values != null) foreach (double v in s.values) hash = Fix.Hash(hash, Wire(v));
        return hash;
    }

    /// <summary>A value's wire form: whole millionths, so six decimal places cross unchanged.</summary>
    public static long Wire(double v) => (long)Math.Round(v * 1e6);
    public static double FromWire(long wire) => wire / 1e6;

    /// <summary>A value as it is kept: what comes back from its wire form.</summary>
    public static double Kept(double v) => FromWire(Wire(v));
}
