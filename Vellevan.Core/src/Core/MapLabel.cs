using System;

namespace Vellevan.Core {
  /// <summary>A label pinned to a place in the world.</summary>
  public sealed class MapLabel {
    public long X, Y, Z;
    public uint Colour;

    /// <summary>How far away it can be read, growing with its size.</summary>
    public float Reach => WorldWords.LabelReach * Size / (float)WorldWords.SizeSteps;

    /// <summary>The colour to draw, white when none is set.</summary>
    public int Rgb => Colour == 0 ? 0xFFFFFF : (int)Colour & 0xFFFFFF;

    /// <summary>
    /// Empty name and text by default, never null.
    /// </summary>
    public string Name = "";
    public Text Text = new Text(0, Array.Empty<TextValue>());
    public int Size = 10;
    public bool Shown = true;
  }
}
