/*
 * Holds one effect layer's settings as public fields. Usual fills in a preset for each kind, Copy
 * duplicates a layer without sharing its colour array, and IsFrames checks that a frame count
 * forms a square grid. Thrown, Lights and Glows read only Kind and may overlap: Flame is both
 * thrown and glowing, and Flash both lights and glows. Nothing here clamps the fields to the Most
 * and Least constants.
 */
using System;

namespace Vellevan.Core;

/// <summary>One layer of an effect: what kind of thing it draws, how its particles move, and how they look over their life.</summary>
public sealed class EffectLayer
{
    /// <summary>
    /// Kind selects the preset in Usual and decides which of Thrown, Lights and Glows hold.
    /// </summary>
    public LayerKind Kind;
    public float Rate;
    public bool Burst;
    public float Rise, Spread, Speed, Gravity, Drag, Turbulence;
    public float Area, Spin, Wind, Inherit;
    public LayerFrom From;
    /// <summary>
    /// Reach and Strength stay 0 except where a preset sets them: Light and Flash set Reach, and
    /// Shimmer sets Strength.
    /// </summary>
    public float Reach, Flicker, Strength;

    public string Picture = "";
    /// <summary>
    /// The default of 1 is the smallest count IsFrames accepts.
    /// </summary>
    public int Frames = 1;
    /// <summary>
    /// The initializer runs per instance, so each new layer starts with its own one-colour array.
    /// </summary>
    public int[] Colours = { 0xFFFFFF };
    public float Opacity = 1;
    public float Life = 1;
    public float SizeFrom = 0.3f, SizeTo = 0.3f;
    public float Brightness = 1;

    public const int ContentLevel = 43;
    /// <summary>
    /// The Flame preset uses exactly MostColours, four colours.
    /// </summary>
    public const int MostLayers = 12, MostColours = 4;
    /// <summary>
    /// The Flash preset's life of 0.15 is still above LeastLife.
    /// </summary>
    public const float MostRate = 400, LeastLife = 0.05f, MostLife = 20, LeastSize = 0.02f, MostSize = 12;
    public const float MostSpeed = 40, MostRise = 20, MostGravity = 20, MostDrag = 10, MostTurbulence = 4;
    public const float MostArea = 8, MostSpin = 1440, MostReach = 32, MostBrightness = 8;
    /// <summary>
    /// 64 is the largest count that IsFrames accepts, as an 8 by 8 grid.
    /// </summary>
    public const int MostFrames = 64;

    /// <summary>Whether the layer throws particles out over time.</summary>
    public bool Thrown => Kind == LayerKind.Flame || Kind == LayerKind.Smoke || Kind == LayerKind.Sparks || Kind == LayerKind.Embers
        || Kind == LayerKind.Mist || Kind == LayerKind.Shards || Kind == LayerKind.Shimmer;

    /// <summary>Whether the layer lights what is near it.</summary>
    public bool Lights => Kind == LayerKind.Light || Kind == LayerKind.Flash;

    /// <summary>Whether the layer is drawn glowing.</summary>
    public bool Glows => Kind == LayerKind.Glow || Kind == LayerKind.Flame || Kind == LayerKind.Sparks || Kind == LayerKind.Embers
        || Kind == LayerKind.Ring || Kind == LayerKind.Trail || Kind == LayerKind.Flash;

    /// <summary>Whether a picture may be cut into this many frames: a square grid, no more than the most.</summary>
    public static bool IsFrames(int n)
    {
        // Rounding the square root absorbs floating-point error. For 16, sqrt gives 4 and 4 * 4 =
        // 16, which passes; for 12 it gives 3.46, which rounds to 3, and 9 ≠ 12, which fails.
        int side = (int)Math.Round(Math.Sqrt(n));
        // The n >= 1 test fails zero and negative counts whatever side comes to.
        return n >= 1 && n <= MostFrames && side * side == n;
    }

    /// <summary>A layer of the given kind with the settings it usually has.</summary>
    public static EffectLayer Usual(LayerKind kind)
    {
        // A kind with no case below keeps the field defaults: white, rate 0, life 1, size 0.3.
        var layer = new EffectLayer { Kind = kind };
        switch (kind)
        {
            // Equal start and end sizes keep the glow one size over its life.
            case LayerKind.Glow:
                layer.Colours = new[] { 0xFFF6D8, 0xFFA040 };
                layer.Rate = 14; layer.Life = 0.3f;
                layer.SizeFrom = layer.SizeTo = 1;
                layer.Flicker = 0.15f; layer.Opacity = 0.9f;
                break;
            case LayerKind.Flame:
                // Four colours, the most MostColours allows, listed from the lightest to the
                // darkest.
                layer.Colours = new[] { 0xFFF2B8, 0xFFA43A, 0xF0501A, 0x701A0A };
                layer.Rate = 40; layer.Life = 0.7f;
                layer.SizeFrom = 0.35f; layer.SizeTo = 1.1f;
                layer.Rise = 1.4f; layer.Spread = 0.25f; layer.Turbulence = 0.7f; layer.Drag = 1;
                layer.Area = 0.15f; layer.Spin = 30; layer.Inherit = 0.6f;
                break;
            case LayerKind.Smoke:
                layer.Colours = new[] { 0x4A4542, 0x2C2826 };
                layer.Opacity = 0.55f;
                layer.Rate = 10; layer.Life = 2.5f;
                layer.SizeFrom = 0.5f; layer.SizeTo = 2.6f;
                layer.Rise = 1; layer.Spread = 0.2f; layer.Turbulence = 0.5f; layer.Drag = 0.8f;
                layer.Area = 0.2f; layer.Spin = 20; layer.Wind = 1; layer.Inherit = 0.3f;
                break;
            // Sparks and Shards both use Speed 5, Spread 1.5 and Gravity 9.8, so they fall. Shards
            // also bursts and spins.
            case LayerKind.Sparks:
                layer.Colours = new[] { 0xFFF4B0, 0xFF8A20 };
                layer.Rate = 20; layer.Life = 0.8f;
                layer.SizeFrom = 0.06f; layer.SizeTo = 0.03f;
                layer.Speed = 5; layer.Spread = 1.5f; layer.Gravity = 9.8f; layer.Drag = 0.3f;
                layer.Inherit = 0.5f;
                break;
            case LayerKind.Embers:
                layer.Colours = new[] { 0xFFD070, 0xFF4A10 };
                layer.Rate = 6; layer.Life = 2.5f;
                layer.SizeFrom = 0.07f; layer.SizeTo = 0.03f;
                layer.Rise = 1.2f; layer.Spread = 0.4f; layer.Turbulence = 1; layer.Wind = 1;
                layer.Area = 0.3f; layer.Flicker = 0.5f; layer.Inherit = 0.3f;
                break;
            case LayerKind.Mist:
                layer.Colours = new[] { 0xE8F0F8 };
                layer.Opacity = 0.3f;
                layer.Rate = 6; layer.Life = 3;
                layer.SizeFrom = 0.8f; layer.SizeTo = 2.6f;
                layer.Rise = 0.15f; layer.Spread = 0.3f; layer.Drag = 1; layer.Turbulence = 0.3f; layer.Wind = 0.7f;
                layer.Area = 0.4f; layer.Spin = 10; layer.Inherit = 0.2f;
                break;
            case LayerKind.Shards:
                layer.Colours = new[] { 0xDCEAF2 };
                // Shards and Ring are the only presets that set Burst.
                layer.Burst = true;
                layer.Rate = 16; layer.Life = 1.2f;
                layer.SizeFrom = 0.14f; layer.SizeTo = 0.1f;
                layer.Speed = 5; layer.Spread = 1.5f; layer.Gravity = 9.8f; layer.Drag = 0.2f;
                layer.Spin = 540;
                break;
            case LayerKind.Ring:
                layer.Colours = new[] { 0xFFE2A8 };
                layer.Burst = true;
                layer.Rate = 1; layer.Life = 0.5f;
                layer.SizeFrom = 0.5f; layer.SizeTo = 5;
                layer.Opacity = 0.8f;
                break;
            // Trail sets no Rate, so it stays 0, and its size shrinks to 0.
            case LayerKind.Trail:
                layer.Colours = new[] { 0xFFFFFF };
                layer.Life = 0.4f;
                layer.SizeFrom = 0.4f; layer.SizeTo = 0;
                layer.Opacity = 0.8f;
                break;
            // Light and Flash, the two kinds counted by Lights, are the presets that set Reach and
            // Brightness.
            case LayerKind.Light:
                layer.Colours = new[] { 0xFFB060 };
                layer.Reach = 8; layer.Brightness = 1; layer.Life = 0.4f;
                break;
            // Shimmer sets no colours, so it keeps the default white array.
            case LayerKind.Shimmer:
                layer.Strength = 0.5f;
                layer.Rate = 6; layer.Life = 1;
                layer.SizeFrom = 0.8f; layer.SizeTo = 1.6f;
                layer.Rise = 1; layer.Area = 0.2f; layer.Opacity = 1; layer.Inherit = 0.4f;
                break;
            case LayerKind.Flash:
                layer.Colours = new[] { 0xFFF4E0 };
                layer.Reach = 10; layer.Brightness = 3; layer.Life = 0.15f;
                layer.SizeFrom = 2; layer.SizeTo = 3.5f;
                break;
        }
        return layer;
    }

    public EffectLayer Copy()
    {
        // MemberwiseClone copies every field, but Colours would still be shared without the clone
        // below, so editing the copy's colours would change the original. Picture is a string and
        // needs no copy.
        var copy = (EffectLayer)MemberwiseClone();
        copy.Colours = (int[])Colours.Clone();
        return copy;
    }

    /// <summary>
    /// The twelve names are in the same order as the twelve cases in Usual.
    /// </summary>
    public static readonly string[] Names = { "glow", "flame", "smoke", "sparks", "embers", "mist", "shards", "ring", "trail", "light", "shimmer", "flash" };
    public static readonly string[] FromNames = { "middle", "top" };
}
