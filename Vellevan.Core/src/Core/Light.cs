namespace Vellevan.Core;

using System;

// An aimed light: its reach, brightness, cone, blink and colour list. With a blink
// set, the colours take turns, one per blink.
public sealed class MovingLight
{
    public const int WarmWhite = 0xFFF1D6;

    public const int MostColours = 8;

    public const float LeastReach = 1f;

    public const float MostReach = 64f;

    public const float MostCone = 89f;

    public const float LeastBrightness = 0.1f;

    public const float MostBrightness = 3f;

    public const float LeastBlink = 0.05f;

    public const float MostBlink = 10f;

    public const float BrightMiddle = 0.5f;

    public const int ContentLevel = 47;

    public float Reach = 8f;

    public float Cone;

    public int[] Colours = { 0xFFF1D6 };

    public float Brightness = 1f;

    public float Flicker;

    public float Blink;

    public ShadowRule Shadows = ShadowRule.Off;

    // A light's intensity at a reach: its brightness scaled by the square of the reach
    public static float Strength(float reach, float brightness) => brightness * reach * reach / 9f;

    public int ColourAt(double seconds)
    {
        // A blink of zero, below zero or NaN fails the > test, so the light keeps its first
        // colour.
        if (!(Blink > 0f) || Colours.Length <= 1)
        {
            // An empty colour list falls back to warm white, not an error.
            return Colours.Length == 0 ? WarmWhite : Colours[0];
        }

        // One colour per blink period: with Blink 0.5 and three colours, 1.2 seconds is period 2,
        // the third colour.
        return Colours[(int)Math.Floor(seconds / Blink) % Colours.Length];
    }

    public bool Same(MovingLight other)
    {
        if (other == null || Cone != other.Cone || Reach != other.Reach || Brightness != other.Brightness
            || Flicker != other.Flicker || Blink != other.Blink || Shadows != other.Shadows
            || Colours.Length != other.Colours.Length)
        {
            return false;
        }

        for (int i = 0; i < Colours.Length; i++)
        {
            if (Colours[i] != other.Colours[i]) return false;
        }

        return true;
    }

    public MovingLight Copy()
    {
        MovingLight copy = (MovingLight)MemberwiseClone();
        // The colour list is cloned so that editing the copy leaves this light unchanged.
        copy.Colours = (int[])Colours.Clone();
        return copy;
    }
}

// A light fixed to one part of a body's figure: its offset from the part, its tilt
// and turn, and the moving light it shows
public sealed class BodyLight
{
    public const int Most = 8;

    public const float MostTilt = 89f;

    public const float MostTurn = 180f;

    public const int AimContentLevel = 55;

    public int Part;

    public float X;

    public float Y;

    public float Z;

    public float Tilt;

    public float Turn;

    public MovingLight Light;
}
