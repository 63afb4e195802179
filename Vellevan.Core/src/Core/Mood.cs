using System;

namespace Vellevan.Core;

/// <summary>The outside of the game: the time of day, the sky, the weather, as one group of numbers.</summary>
public sealed class Mood
{
    /// <summary>Clock hours.</summary>
    public float Time = 12f;

    /// <summary>How many real minutes a day lasts; zero or less holds the clock still.</summary>
    public float DayMinutes;

    /// <summary>Colours in 0xRRGGBB; -1 is no colour of its own.</summary>
    public int Sky = -1;
    /// <summary>no horizon the same.</summary>
    public int Horizon = -1;
    /// <summary>How strongly the sky colour is used over the level's own: one is only this, zero is nothing.</summary>
    public float SkyOwn = 1f;
    /// <summary>The same for the horizon colour.</summary>
    public float HorizonOwn = 1f;
    /// <summary>How much of the sky the clouds cover (0 to 1).</summary>
    public float Clouds = 0.45f;

    /// <summary>The kind of clouds drawn.</summary>
    public CloudKind CloudKind;
    /// <summary>and their seed.</summary>
    public int CloudSeed;
    /// <summary>The kind fading off them.</summary>
    public CloudKind FadingKind;
    /// <summary>and its seed.</summary>
    public int FadingSeed;
    /// <summary>How much of the drawn one (0 to 1).</summary>
    public float KindShare = 1f;
    /// <summary>How much of the sun remains when clouds cover it.</summary>
    public float ClearSun;

    /// <summary>Where the sun sets, in degrees, or below zero for the usual.</summary>
    public float Sunset = -1f;
    public float SunHeight = UsualSunHeight;
    public float Moon = 1f;
    public float Haze = UsualHaze;

    public const int MostCloudSeed = 999999;

    /// <summary>How much of the falling kind is showing.</summary>
    public float FallingAmount;

    /// <summary>How much of the floating kind is showing.</summary>
    public float FloatingAmount;

    public const int FramesContentLevel = 62;

    /// <summary>How far fog reaches; zero or less is none.</summary>
    public float Fog;

    /// <summary>The fog's colour; -1 is none of its own.</summary>
    public int FogColour = -1;

    /// <summary>The colour laid over the world.</summary>
    public int Tint = 0xFFFFFF;

    /// <summary>The strength of the night over and above the hour's.</summary>
    public float Dark;

    /// <summary>How much rain is falling.</summary>
    public float Rain;

    /// <summary>The snow counterpart of rain.</summary>
    public float Snow;

    /// <summary>The falling kind's name, "" for none.</summary>
    public string Falling = "";

    /// <summary>The floating kind's name, "" for none.</summary>
    public string Floating = "";

    /// <summary>The falling kind's frame count.</summary>
    public int FallingFrames = 1;

    /// <summary>The floating kind's frame count.</summary>
    public int FloatingFrames = 1;

    /// <summary>The bearing the wind blows from, in degrees.</summary>
    public float WindFrom = 270f;

    /// <summary>How strongly the wind blows.</summary>
    public float Wind;

    /// <summary>The chance of a flash.</summary>
    public float Lightning;

    public float Indoors = UsualIndoors;

    public float Wet;

    public float White;

    public const float MostDayMinutes = 1440f;
    public const float LeastFog = 4f;
    public const float MostFog = 2000f;
    public const float LeastLightning = 2f;
    public const float MostLightning = 120f;
    public const float LeastSunHeight = 10f;
    public const float MostSunHeight = 90f;
    public const float UsualSunHeight = 46f;
    public const float UsualHaze = 0.3f;
    public const float UsualIndoors = 0.2f;
    public const float UsualSunset = 327.995f;
    public const int ContentLevel = 7;
    public const int HazeContentLevel = 8;

    /// <summary>The cloud kinds as a level names them.</summary>
    public static readonly string[] CloudKinds = ["puffs", "streaks", "sheet", "towers"];

    /// <summary>
    /// A shallow copy: every field is a value type or an immutable string, so the clone shares
    /// nothing that can change.
    /// </summary>
    public Mood Clone() => (Mood)MemberwiseClone();

    /// <summary>The clock hour this many seconds on, at the mood's day length.</summary>
    public float TimeAfter(double seconds)
    {
        if (DayMinutes <= 0f) return Time;
        // Seconds to hours: a 24-minute day runs one clock hour per real minute.
        double hours = Time + seconds / 60d / DayMinutes * 24d;
        // Wraps into 0..24 even for negative seconds, where the % operator would give a negative
        // hour.
        return (float)(hours - Math.Floor(hours / 24d) * 24d);
    }

    /// <summary>Blend: moods change over a time, reaching the other at one.</summary>
    public static Mood Blend(Mood a, Mood b, float t)
    {
        // Linear blend used for every continuous field below.
        float L(float x, float y) => x + (y - x) * t;

        // Ends return copies, so a caller can change the result without touching a or b.
        if (t <= 0f) return a.Clone();
        if (t >= 1f) return b.Clone();
        // the hours go the short way round the clock, across midnight if need be
        float span = b.Time - a.Time;
        // From 22 to 2 the span is +4 through midnight, not -20.
        if (span > 12f) span -= 24f;
        else if (span < -12f) span += 24f;
        float time = a.Time + span * t;
        if (time < 0f) time += 24f;
        else if (time >= 24f) time -= 24f;
        // what is not blended is taken from the nearer end
        var keep = t >= 0.5f ? b : a;

        // the sunset's bearing goes the short way round too
        float setting = -1f;
        // Only when a side has its own bearing; a side with none stands for UsualSunset so the
        // blend has something to move from.
        if (a.Sunset >= 0f || b.Sunset >= 0f)
        {
            float sa = a.Sunset >= 0f ? a.Sunset : UsualSunset;
            float sb = b.Sunset >= 0f ? b.Sunset : UsualSunset;
            // The signed shortest turn in -180..180: from 350 to 10 it is +20, not -340.
            float span2 = (((sb - sa) % 360f) + 540f) % 360f - 180f;
            // Added 360 and taken modulo again to keep the result in 0..360 when it goes below
            // zero.
            setting = (((sa + span2 * t) % 360f) + 360f) % 360f;
        }

        // the clouds fade, never jump: toward the drawn kind while the next is already showing
        bool same = a.CloudKind == b.CloudKind && a.CloudSeed == b.CloudSeed;
        (int sky, float skyOwn) = Own(a.Sky, a.SkyOwn, b.Sky, b.SkyOwn, t);
        (int horizon, float horizonOwn) = Own(a.Horizon, a.HorizonOwn, b.Horizon, b.HorizonOwn, t);
        // Fields missing here, such as Indoors' counterparts, fall to the defaults of a new Mood,
        // not to a or b.
        return new Mood
        {
            CloudKind = b.CloudKind, CloudSeed = b.CloudSeed,
            FadingKind = same ? a.FadingKind : a.CloudKind, FadingSeed = same ? a.FadingSeed : a.CloudSeed,
            KindShare = same ? L(a.KindShare, 1f) : t,
            ClearSun = L(a.ClearSun, b.ClearSun),
            Sunset = setting, SunHeight = L(a.SunHeight, b.SunHeight), Moon = L(a.Moon, b.Moon), Haze = L(a.Haze, b.Haze),
            Time = time, DayMinutes = keep.DayMinutes,
            // a side with none contributes the other's own colour, never a blend with nothing
            Sky = sky, Horizon = horizon, SkyOwn = skyOwn, HorizonOwn = horizonOwn,
            Clouds = L(a.Clouds, b.Clouds),
            // off at both ends is off; an end without fog stands for the farthest fog
            Fog = a.Fog <= 0f && b.Fog <= 0f ? 0f
               : L(a.Fog <= 0f ? MostFog : a.Fog, b.Fog <= 0f ? MostFog : b.Fog),
            FogColour = Colour(a.FogColour, b.FogColour, t), Tint = Colour(a.Tint, b.Tint, t),
            Dark = L(a.Dark, b.Dark), Rain = L(a.Rain, b.Rain), Snow = L(a.Snow, b.Snow),
            Falling = keep.Falling, FallingFrames = keep.FallingFrames,
            FloatingFrames = keep.FloatingFrames,
            // a kind the same on both sides blends its amount; a kind that starts or ends
            // is gone at the middle, where it changes
            FallingAmount = a.Falling == b.Falling ? L(a.FallingAmount, b.FallingAmount)
                : Math.Abs(1f - 2f * t) * keep.FallingAmount,
            Floating = keep.Floating,
            FloatingAmount = a.Floating == b.Floating ? L(a.FloatingAmount, b.FloatingAmount)
                : Math.Abs(1f - 2f * t) * keep.FloatingAmount,
            Wind = L(a.Wind, b.Wind),
            WindFrom = keep.WindFrom,
            Lightning = keep.Lightning, Indoors = L(a.Indoors, b.Indoors), White = b.White, Wet = b.Wet,
        };
    }

    // a colour and how strongly it is used, blended between two sides that may have none
    static (int colour, float over) Own(int a, float aShare, int b, float bShare, float t)
    {
        // a side with no colour gives the other's colour, with no share of its own
        if (a < 0 && b < 0) return (-1, 1f);
        // A side without a colour counts as share zero, so its colour fades in from nothing rather
        // than popping in at full share.
        float aOwn = a >= 0 ? aShare : 0f, bOwn = b >= 0 ? bShare : 0f;
        // The colour of the side that has one is used for the whole blend, while only its share
        // moves.
        return (a < 0 ? b : b < 0 ? a : Colour(a, b, t),
            aOwn + (bOwn - aOwn) * t);
    }

    /// <summary>
    /// Blends each 8-bit channel separately, so red never spills into green; t 0.5 from 0x000000 to
    /// 0xFF0000 gives 0x800000.
    /// </summary>
    static int Colour(int a, int b, float t)
    {
        // Rounding keeps an even blend from always falling to the darker channel.
        int Channel(int shift) => (int)Math.Round((((a >> shift) & 0xFF) +
            (((b >> shift) & 0xFF) - ((a >> shift) & 0xFF)) * t));
        // one side has none: that one, at either end, never half of it
        if (a < 0 || b < 0) return t < 0.5f ? a : b;
        // Channels stay within 0..255 only while t is within 0..1, as Blend ensures.
        return (Channel(16) << 16) | (Channel(8) << 8) | Channel(0);
    }
}

/// <summary>What a change of mood says it changes, and nothing for the rest.</summary>
public sealed class MoodChange
{
    /// <summary>
    /// Every field is null when the change leaves it alone; Then and Over rely on null meaning
    /// unset.
    /// </summary>
    public float? Time;
    public float? DayMinutes;
    public float? Clouds;
    public float? Fog;

    /// <summary>The dark overlay: how far night has come on.</summary>
    public float? Dark;
    public float? Rain;
    public float? Snow;

    /// <summary>How much of one kind is on the screen.</summary>
    public float? FallingAmount;
    public float? FloatingAmount;
    public float? Wind;
    public float? WindFrom;
    public float? Lightning;
    public int? Sky;
    public int? Horizon;
    public int? FogColour;
    public int? Tint;

    /// <summary>The kinds named by the change.</summary>
    public string Falling;
    public string Floating;
    public CloudKind? CloudKind;
    public int? CloudSeed;
    public float? ClearSun;
    public float? Sunset;
    public float? SunHeight;
    public float? Moon;
    public float? Haze;
    public float? Indoors;
    public bool? Outside;

    public const int OutsideContentLevel = 72;

    /// <summary>That a change says nothing: it then replaces nothing.</summary>
    public bool Empty =>
        Time == null && DayMinutes == null && Clouds == null
        && Fog == null && Dark == null && Rain == null && Snow == null
        && FallingAmount == null && FloatingAmount == null && Wind == null
        && WindFrom == null && Lightning == null && Sky == null
        && Horizon == null && FogColour == null && Tint == null
        && Falling == null && Floating == null
        && CloudKind == null && CloudSeed == null
        && ClearSun == null && Sunset == null && SunHeight == null
        && Moon == null && Haze == null && Indoors == null
        && Outside == null;

    /// <summary>This change followed by a later one: what the later says wins, the rest is this one's.</summary>
    public MoodChange Then(MoodChange later) => new()
    {
        Time = later.Time ?? Time, DayMinutes = later.DayMinutes ?? DayMinutes,
        Clouds = later.Clouds ?? Clouds, Fog = later.Fog ?? Fog,
        Dark = later.Dark ?? Dark, Rain = later.Rain ?? Rain,
        Snow = later.Snow ?? Snow,
        FallingAmount = later.FallingAmount ?? FallingAmount,
        FloatingAmount = later.FloatingAmount ?? FloatingAmount,
        Wind = later.Wind ?? Wind, WindFrom = later.WindFrom ?? WindFrom,
        Lightning = later.Lightning ?? Lightning,
        Sky = later.Sky ?? Sky, Horizon = later.Horizon ?? Horizon,
        FogColour = later.FogColour ?? FogColour, Tint = later.Tint ?? Tint,
        Falling = later.Falling ?? Falling, Floating = later.Floating ?? Floating,
        FallingFrames = later.Falling != null ? later.FallingFrames : FallingFrames,
        FloatingFrames = later.Floating != null ? later.FloatingFrames : FloatingFrames,
        CloudKind = later.CloudKind ?? CloudKind, CloudSeed = later.CloudSeed ?? CloudSeed,
        ClearSun = later.ClearSun ?? ClearSun,
        Sunset = later.Sunset ?? Sunset, SunHeight = later.SunHeight ?? SunHeight,
        Moon = later.Moon ?? Moon, Haze = later.Haze ?? Haze,
        Indoors = later.Indoors ?? Indoors, Outside = later.Outside ?? Outside
    };

    /// <summary>The mood with what this change names laid over it.</summary>
    public Mood Over(Mood m)
    {
        // Over works on a clone, so the mood passed in never changes.
        var n = m.Clone();
        if (Time != null) n.Time = Time.Value;
        if (DayMinutes != null) n.DayMinutes = DayMinutes.Value;
        // A named sky colour is used in full, dropping any share left over from a blend.
        if (Sky != null) { n.Sky = Sky.Value; n.SkyOwn = 1f; }
        if (Horizon != null) { n.Horizon = Horizon.Value; n.HorizonOwn = 1f; }
        if (Clouds != null) n.Clouds = Clouds.Value;
        if (Fog != null) n.Fog = Fog.Value;
        if (FogColour != null) n.FogColour = FogColour.Value;
        if (Tint != null) n.Tint = Tint.Value;
        if (Dark != null) n.Dark = Dark.Value;
        if (Rain != null) n.Rain = Rain.Value;
        if (Snow != null) n.Snow = Snow.Value;
        // Frame counts travel with the kind's name; a change that names no kind keeps the mood's
        // frames.
        if (Falling != null)
        {
            n.Falling = Falling;
            n.FallingFrames = FallingFrames;
            // a kind must show, where an authored change names none for it
            if (FallingAmount == null && n.FallingAmount <= 0f) n.FallingAmount = 0.5f;
        }
        // A named amount is laid after the kind, so it wins over the half-amount given a new kind.
        if (FallingAmount != null) n.FallingAmount = FallingAmount.Value;
        if (Floating != null)
        {
            n.Floating = Floating;
            n.FloatingFrames = FloatingFrames;
            if (FloatingAmount == null && n.FloatingAmount <= 0f) n.FloatingAmount = 0.5f;
        }
        if (FloatingAmount != null) n.FloatingAmount = FloatingAmount.Value;
        if (Wind != null) n.Wind = Wind.Value;
        if (WindFrom != null) n.WindFrom = WindFrom.Value;
        if (Lightning != null) n.Lightning = Lightning.Value;
        if (CloudKind != null) n.CloudKind = CloudKind.Value;
        if (CloudSeed != null) n.CloudSeed = CloudSeed.Value;
        if (ClearSun != null) n.ClearSun = ClearSun.Value;
        if (Sunset != null) n.Sunset = Sunset.Value;
        if (SunHeight != null) n.SunHeight = SunHeight.Value;
        if (Moon != null) n.Moon = Moon.Value;
        if (Haze != null) n.Haze = Haze.Value;
        if (Indoors != null) n.Indoors = Indoors.Value;
        return n;
    }

    /// <summary>The falling kind's frame count, where the change names one.</summary>
    public int FallingFrames = 1;

    /// <summary>The floating kind's frame count, where the change names one.</summary>
    public int FloatingFrames = 1;
}
