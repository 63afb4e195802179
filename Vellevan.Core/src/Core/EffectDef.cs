using System.Collections.Generic;

namespace Vellevan.Core;

/// <summary>
/// One particle effect: a single sprite kind, or a stack of layers when any are given.
/// </summary>
public sealed class EffectDef
{
    public string Name = "";
    public string Picture = "";
    public float Rate = 10;
    public int Burst = 12;
    public float Life = 1;
    public float SizeFrom = 0.3f, SizeTo = 0.1f;
    public float Rise = 1, Spread = 0.3f, Gravity;
    public float Area = 0.2f, Wind = 0.5f, Spin;
    public int ColourFrom = 0xFFFFFF, ColourTo = 0xFFFFFF;
    public float AlphaFrom = 1, AlphaTo;
    public bool Glow;
    public int Light;
    /// <summary>
    /// A colour of -1 means no separate light colour is given.
    /// </summary>
    public int LightColour = -1;
    public float Flicker;
    /// <summary>How quickly the particles are pushed out.</summary>
    public float Throw;
    /// <summary>
    /// A cone of 8 matches UsualCone.
    /// </summary>
    public float Cone = 8;

    /// <summary>The limits on what an effect may ask for.</summary>
    public const float MostRate = 200, MostLife = 20, MostSize = 8, MostSpeed = 20, MostArea = 8, MostSpin = 1440;
    public const int MostBurst = 200;
    /// <summary>The most an effect's particles may be pushed.</summary>
    public const float MostThrow = 30;
    public const float MostCone = 60;
    /// <summary>The spread a sprite has when none is given.</summary>
    public const float UsualCone = 8;

    /// <summary>The layers, when one effect is more than one kind layered; while there are any they are used instead of the single kind.</summary>
    public readonly System.Collections.Generic.List<EffectLayer> Layers = new System.Collections.Generic.List<EffectLayer>();
    public bool Layered => Layers.Count > 0;
}
