namespace Vellevan.Core;

/// <summary>One kind of creature that wanders the land: the shape of its box, how fast it
/// goes, and what the player gets for killing it.</summary>
// ------------------------------------------------------------------------------------------
public sealed class AnimalDef
{
    public int Figure;

    public string Name = "";

    /// <summary>A multiplier on the blocks the kind is drawn as, a 16.16 fraction.</summary>
    public int Size = 65536;

    /// <summary>The blocks the creature is drawn as.</summary>
    public string Look = "";

    public int HalfWidth = Fix.From(0.3);
    public int Height = Fix.From(0.9);
    public bool Still;
    public int Speed = Fix.From(2d);
    public int Run = Fix.From(3.5);

    /// <summary>How high a creature climbs in a step, in 16.16 blocks, at most half its height.
    /// Zero is no climbing at all.</summary>
    public int Steps;
    public bool Jumps = true;

    /// <summary>What the creature does.</summary>
    public AnimalMove Does;
    public int Whom = Fauna.Everyone;
    public int Within = Fix.From(6d);

    /// <summary>What the creature has of itself before it is hurt. Harms is what it takes off a
    /// player it touches.</summary>
    public double Health;

    public double Harms;
    public ChanceRule Chance;

    public double Dodge;

    public double Accuracy = 1;

    /// <summary>The item a creature drops when it is killed; -1 is nothing.</summary>
    public int Drops = -1;

    public readonly List<DropDef> ItemDrops = new();

    /// <summary>What a creature says: a sound's name; empty says nothing at all.</summary>
    public string Voice = "";

    /// <summary>Seconds between its calls, 2 to 120.</summary>
    public int VoiceEvery;

    /// <summary>Whether it flies, and whether it always does.</summary>
    public bool Flies;
    public bool FliesAlways;

    public int FlySpeed;

    public int FlyHeight = Fix.From(Fauna.FlyHeight);

    /// <summary>How a kind takes to water: swims in it, or wades.</summary>
    public bool Swims;

    public bool Wades;

    public bool Water;

    public readonly List<BodyStateDef> States = new();

    public RideRule Ride;

    /// <summary>What it fires, or null.</summary>
    public ShootsDef Shoots;

    /// <summary>The meters a creature of this kind keeps of itself.</summary>
    public List<MeterRule> Meters;

    /// <summary>What a creature of this kind remembers between times.</summary>
    public List<MemoryName> Remembers;

    /// <summary>What eating an item does to it; null without any.</summary>
    public List<FoodRule> Eats;

    public FoodRule Food(int item)
    {
        if (Eats == null || item == 0) return null;
        foreach (var r in Eats)
            if (r.Item == item) return r;
        return null;
    }

    /// <summary>How much the kind rolls, a 16.16 share from 0 to 1; zero is none.</summary>
    public int Rolls;

    /// <summary>How much it bounces off what it hits, 0 to 0.95.</summary>
    public int Bounce;

    /// <summary>How far it is kicked, 0 to 3.</summary>
    public int Kicked;

    public bool Pushed => Rolls > 0 || Bounce > 0 || Kicked > 0;

    public byte HoldsRight;

    public byte HoldsLeft;

    private PlayerTuning tuning;
    private int tunedRolls;
    internal PlayerTuning ridden;

    /// <summary>The player tuning an animal's controller runs with, the body taken from the kind
    /// rather than a player. Rebuilt only when the body or what the kind rolls changes.</summary>
    public PlayerTuning Tuning
    {
        get
        {
            // Compared against the fields read off the cached tuning, so a change to any of these
            // after a read makes the next read rebuild it.
            if (tuning == null || tuning.HalfWidth != HalfWidth || tuning.Height != Height
                || tuning.StepHeight != Steps || tuning.WallBounce != Bounce || tunedRolls != Rolls)
            {
                tuning = new()
                {
                    HalfWidth = HalfWidth, Height = Height, EyeHeight = Height - Height / 8,
                    StepHeight = Steps, SneakShare = 65536,
                };
                // The kind's own sliding: at zero rolling every friction is the one the
                // tuning starts with.
                tuning.GroundFriction = Rolling.Friction(
                    tuning.GroundFriction, Rolling.GroundFrictionRolling, Rolls);
                tuning.AirFriction = Rolling.Friction(
                    tuning.AirFriction, Rolling.AirFrictionRolling, Rolls);
                // One bounce for walls and ground alike.
                tuning.WallBounce = tuning.GroundBounce = Bounce;
                tunedRolls = Rolls;
            }
            return tuning;
        }
    }

    /// <summary>How fast it flies: its own flying speed if it has one, else its running speed,
    /// and never under half a block a second.</summary>
    public int FlightSpeed
        => FlySpeed > 0 ? FlySpeed : System.Math.Max(Run, Fix.From(0.5));

    /// <summary>Whether this kind is more than three blocks wide.</summary>
    public bool Big => HalfWidth > Fix.From(Fauna.BigHalf);

    /// <summary>The blocks the kind fills: its width times its width times its height, each
    /// rounded up with a sixty-fourth of a block to spare and at least one.</summary>
    public long Volume
    {
        get
        {
            // A sixty-fourth of a block (1024) is taken off before rounding up, so a body that
            // overhangs a whole block by less than that is not charged another: a width of 1.01
            // counts as 1, 1.02 as 2.
            long across = HalfWidth * 2L + 65536L - 1 - 1024 >> 16;
            long up = Height + 65536L - 1 - 1024 >> 16;
            return System.Math.Max(1L, across) * System.Math.Max(1L, across) * System.Math.Max(1L, up);
        }
    }

    /// <summary>What is wrong with the kind, or null when nothing is.</summary>
    public string Problem()
    {
        // HalfWidth is checked, so the message doubles it to show the full width of 0.2 to 256.
        if (HalfWidth < Fix.From(Fauna.NarrowestHalf) || HalfWidth > Fix.From(Fauna.WidestHalf))
            return $"it is {Fix.ToFloat(HalfWidth) * 2f:0.##} wide; an animal is {Fauna.NarrowestHalf * 2} to {Fauna.WidestHalf * 2}"
                + " blocks wide";
        if (Height < Fix.From(Fauna.Lowest) || Height > Fix.From(Fauna.Tallest))
            return $"it is {Fix.ToFloat(Height):0.##} tall; an animal is {Fauna.Lowest} to {Fauna.Tallest} blocks tall";
        if (Steps < 0 || Steps > Height / 2)
            return $"it steps up {Fix.ToFloat(Steps):0.##} blocks; an animal steps up 0 to half its"
                + $" height ({Fix.ToFloat(Height / 2):0.##})";
        if (Speed < 0 || Speed > Fix.From(Fauna.Fastest) || Run < 0 || Run > Fix.From(Fauna.Fastest))
            return $"an animal moves at 0 to {Fauna.Fastest} blocks a second";
        if (Within < 0 || Within > Fix.From(Fauna.Furthest))
            return $"an animal notices someone within 0 to {Fauna.Furthest} blocks";
        if (double.IsNaN(Health) || Health < 0 || Health > Fauna.MostHealth)
            return $"an animal's health is 0 to {Fauna.MostHealth}";
        if (double.IsNaN(Harms) || Harms < 0 || Harms > Fauna.MostHarms)
            return $"an animal harms a player it touches by 0 to {Fauna.MostHarms}";
        // The call interval is only checked when there is a voice; a silent kind may keep any
        // value.
        if (Voice.Length > 0 && (VoiceEvery < Fauna.ShortestVoice || VoiceEvery > Fauna.LongestVoice))
            return $"an animal calls every {Fauna.ShortestVoice} to {Fauna.LongestVoice} seconds";
        if (FliesAlways && !Flies) return "an animal that always flies is one that flies";
        if (Flies && FlySpeed != 0
         && (FlySpeed < Fix.From(Fauna.SlowestFlight) || FlySpeed > Fix.From(Fauna.FastestFlight)))
            return $"an animal flies at {Fauna.SlowestFlight} to {Fauna.FastestFlight} blocks a second";
        // A kind marked Water may fly as low as a quarter block, though the message gives the
        // limit for other kinds.
        if (Flies && (FlyHeight < Fix.From(Water ? 0.25 : Fauna.LowestFlight) || FlyHeight > Fix.From(Fauna.HighestFlight)))
            return $"an animal keeps {Fauna.LowestFlight} to {Fauna.HighestFlight} blocks above the ground as it flies";
        if (Rolls < 0 || Rolls > 65536) return $"an animal rolls 0 to 1";
        if (Bounce < 0 || Bounce > Fix.From(Rolling.MostBounce))
            return $"an animal bounces 0 to " + Rolling.MostBounce.ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (Kicked < 0 || Kicked > Fix.From(Rolling.MostKicked)) return $"an animal is kicked 0 to {Rolling.MostKicked}";
        // Rolling, bouncing and kicking are driven by hits alone and do not mix with behaviour,
        // flight or being a prop.
        if (Pushed && (Does != 0 || Flies || Still))
            return "a kind that rolls, bounces or is kicked does nothing by itself, never flies and is no prop:"
                + " an animal that walks is steered by its legs, a ball by what hits it";
        return null;
    }
}
