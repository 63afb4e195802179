using System.Numerics;

namespace Vellevan.Core;

/// <summary>Limits and measures shared by the animal kinds of a map.</summary>
public static class Fauna
{
    public const int MostKinds = 1000, Most = 4000, MostIds = 16384;

    /// <summary>
    /// Content levels at which the animal, body and flight features take effect.
    /// </summary>
    public const int ContentLevel = 6;

    public const int BodiesContentLevel = 9;

    public const int FlightContentLevel = 12;

    public const int OldMost = 128;

    public const double MostSleepSeconds = 3600;

    public const long MostVolume = 1_000_000;

    /// <summary>
    /// Whom when the creature regards every player.
    /// </summary>
    public const int Everyone = -1;

    /// <summary>The limits, in blocks, the scripts accept for a kind's size, speed, reach,
    /// health, harm and flight.</summary>
    public const double NarrowestHalf = 0.1, WidestHalf = 256d / 2, Lowest = 0.2, Tallest = 128d,
        Fastest = 12d, Furthest = 64d, BigHalf = 1.5, MostHealth = 1000d, MostHarms = 100d,
        SlowestFlight = 0.5, FastestFlight = 20d, LowestFlight = 1d,
        HighestFlight = 64d, FlyHeight = 6d;

    /// <summary>Seconds between an animal's calls: the usual, and the shortest and longest allowed.</summary>
    public const int VoiceEvery = 8, ShortestVoice = 2, LongestVoice = 120;

    /// <summary>The angle an animal is heading in, a 4096th of a circle, from its horizontal
    /// displacement; zero when it did not move.</summary>
    public static ushort Heading(long dx, long dz)
        => dx == 0 && dz == 0
            ? (ushort)0
            : (ushort)((int)System.Math.Round(System.Math.Atan2(dx, dz) / (2 * System.Math.PI) * 4096) & 0xFFF);

    /// <summary>Why a kind does not fit in a map of the given size, or null when it does.</summary>
    public static string LargerThanTheMap(AnimalDef def, int across, int up, int along)
    {
        string Blocks(long fix) => (fix / 65536d).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        // Widened to long before shifting so a map size of 32768 or more does not overflow.
        if (def.HalfWidth * 2 <= (long)across << 16 && def.HalfWidth * 2 <= (long)along << 16
         && def.Height <= (long)up << 16) return null;
        return $"a {def.Name} is {Blocks(def.HalfWidth * 2)} blocks wide and {Blocks(def.Height)} tall,"
            + $" and this map is {across} across, {up} up and {along} along: "
            + "make the animal smaller or the map bigger";
    }

    /// <summary>What to say when the animals of a match would fill more than the most allowed.</summary>
    public static string TooMuchVolume(long would, string what = "this one")
        => $"the animals of a match may fill a million blocks between them; {what} would make it"
            + $" {would.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)}: take some away, or make them smaller (an animal fills its width times"
            + " its width times its height, in blocks)";

    /// <summary>A kind's speed as a 16.16 share of the top walking speed of the tuning.</summary>
    public static int SpeedFactor(PlayerTuning tuning, int speed)
    {
        double act = tuning.TopSpeed(false, false);
        // A kind at the tuning's top walking speed gets 65536, one whole.
        return Fix.From(Fix.ToFloat(speed) / act);
    }

    /// <summary>A kind's flying speed as a 16.16 share of the top flying speed of the tuning.</summary>
    public static int FlySpeedFactor(PlayerTuning tuning, int speed)
        => Fix.From(Fix.ToFloat(speed) / TopFlight(tuning));

    /// <summary>The fastest a tuning flies: where its acceleration and its air friction balance.</summary>
    public static double TopFlight(PlayerTuning tuning)
        => Fix.ToFloat(tuning.FlyAccel) * Fix.ToFloat(tuning.InputShare)
         / (1 - Fix.ToFloat(tuning.AirFriction));

    /// <summary>The fastest a tuning climbs while flying: where its lift and its drag balance.</summary>
    public static double Climb(PlayerTuning tuning) => Fix.ToFloat(tuning.FlyLift) / (1 - Fix.ToFloat(tuning.FlyDrag));
}
