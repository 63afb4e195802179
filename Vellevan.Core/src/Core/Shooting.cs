using System;
using System.Globalization;

namespace Vellevan.Core;

/// <summary>
/// How an animal shoots: the item it fires, how often, how far it reaches, and
/// how far off its aim a shot may go.
/// </summary>
public sealed class ShootsDef
{
    public byte Item;
    public double Leads;
    public bool Aims;
    /// <summary>
    /// The default is 2 seconds, or 2000 ms.
    /// </summary>
    public int EveryMs = (int)Math.Round(Shots.Every * 1000);
    public int Range = Fix.From(Shots.Range);
    public int Targets = -1;
    public double Spread = Shots.Spread;

    /// <summary>What is wrong with the settings, or null when they will do.</summary>
    public string Problem()
    {
        string Show(double d) => d.ToString("0.##", CultureInfo.InvariantCulture);

        // The limits are rounded the same way as the stored value, so 0.5 seconds is allowed when
        // it is exactly 500 ms.
        if (EveryMs < Math.Round(Shots.ShortestEvery * 1000) || EveryMs > Math.Round(Shots.LongestEvery * 1000))
            return $"an animal shoots every {Show(Shots.ShortestEvery)} to {Show(Shots.LongestEvery)} seconds";
        if (Range < Fix.From(Shots.NearestRange) || Range > Fix.From(Shots.FurthestRange))
            return $"an animal shoots at players {Show(Shots.NearestRange)} to {Show(Shots.FurthestRange)} blocks away";
        // A NaN would get past both range checks, so it is tested for on its own.
        if (double.IsNaN(Spread) || Spread < 0 || Spread > Shots.MostSpread)
            return "an animal's shots are off their aim by 0 to " + Show(Shots.MostSpread) + " degrees";
        return null;
    }
}

/// <summary>
/// The defaults and limits of an animal's shots: seconds between them, reach in
/// blocks, and spread in degrees.
/// </summary>
public static class Shots
{
    public const double Every = 2;
    public const double Range = 12;
    public const double Spread = 3;
    public const double ShortestEvery = 0.5;
    public const double LongestEvery = 60;
    public const double NearestRange = 2;
    public const double FurthestRange = 48;
    public const double MostSpread = 30;
    public const int ContentLevel = 28;

    /// <summary>The spread of a shot for an aim from 0 (all of the spread) to 1 (dead on).</summary>
    public static double SpreadOf(double aim) => MostSpread * (1 - Math.Max(0d, Math.Min(1d, aim)));
}
