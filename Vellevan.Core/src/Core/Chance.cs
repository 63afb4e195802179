using System;

namespace Vellevan.Core;

/// <summary>
/// The chances of blows and shots, drawn from the step and who is in it rather than from a running
/// random, so the same blow always comes out the same.
/// </summary>
public static class Chance
{
    /// <summary>Who a draw is for: players by their id, animals above every player; 131072 is no one's.</summary>
    public static int Player(int id) => id;
    public static int Animal(int id) => 65536 + id;

    /// <summary>Whether a blow lands, the damage it does, and its critical factor (1 when not critical).</summary>
    public static (bool, double, double) Judge(ChanceRule rule, uint step, int by, int to, double accuracy, double dodge, double plain)
    {
        // Accuracy is a factor on the chance to land, dodge the share of blows that miss.
        if (Draw(step, by, to, 0) >= (rule?.HitChance ?? 1) * accuracy * (1 - dodge)) return (false, 0, 1);
        if (rule == null) return (true, plain, 1);
        // The damage is a whole amount from Least to Most, each as likely.
        double amount = rule.Most >= 0 ? rule.Least + Math.Floor(Draw(step, by, to, 1) * (rule.Most - rule.Least + 1)) : plain;
        return (true, amount, Draw(step, by, to, 2) < rule.CritChance ? rule.Crit : 1);
    }

    /// <summary>How far off its aim a shot goes, in radians, up to the spread in degrees, and which way round it, in radians.</summary>
    public static (double, double) Spread(double degrees, int power, uint step, int who)
        => (degrees * Draw(step, who, power, 3) * Math.PI / 180, 2 * Math.PI * Draw(step, who, power, 4));

    /// <summary>A share from 0 up to 1.</summary>
    static double Draw(uint step, int by, int to, int what)
    {
        uint h = Fix.Hash(Fix.Hash(Fix.Hash(Fix.Hash(2166136261u, (int)step), by), to), what);
        // FNV alone leaves near inputs near; the shifts and multiplies mix every bit through.
        h ^= h >> 16; h *= 0x7feb352d; h ^= h >> 15; h *= 0x846ca68b; h ^= h >> 16;
        return h / 4294967296.0;
    }
}
