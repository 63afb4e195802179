using System;

namespace Vellevan.Core {
  /// <summary>How wet and how white a world is, eased towards the rain and snow falling on it. Wetting and drying are both measured by the second, never by how often somebody checks.</summary>
  public static class Weathering {
    public const float WetSeconds = 10f;
    public const float DrySeconds = 60f;
    public const float WhiteSeconds = 30f;
    public const float ThawSeconds = 120f;

    public static float Wet(Mood m, double seconds) { return Towards(m.Wet, m.Rain, seconds, WetSeconds, DrySeconds); }
    public static float White(Mood m, double seconds) { return Towards(m.White, m.Snow, seconds, WhiteSeconds, ThawSeconds); }

    static float Towards(float from, float falling, double seconds, float comes, float goes) {
      // NaN or negative elapsed time changes nothing.
      if (double.IsNaN(seconds) || seconds < 0) seconds = 0;
      // Wetting speed grows with how hard it falls, capped at 1; with nothing falling it dries at
      // a fixed rate. Rain 0.5 for 10 seconds adds 0.5.
      double value = falling > 0
        ? from + seconds * Math.Min(1.0, falling) / comes
        : from - seconds / goes;
      return (float)Math.Max(0, Math.Min(1, value));
    }

    /// <summary>Jumps straight to where the falling weather leads, with nothing in between to wait for.</summary>
    public static void Settle(Mood m) {
      // Any rain, however light, settles to fully wet.
      m.Wet = m.Rain > 0 ? 1 : 0;
      m.White = m.Snow > 0 ? 1 : 0;
    }

    /// <summary>Eases the wetness and whiteness of <paramref name="before"/> over <paramref name="seconds"/> into <paramref name="now"/>.</summary>
    public static void Carry(Mood before, double seconds, Mood now) {
      // Each is stepped from the value before; the rain and snow of now are not read.
      now.Wet = Step(Wet(before, seconds));
      now.White = Step(White(before, seconds));
    }

    // Rounded to steps of 1/255, so either fits in one byte.
    static float Step(float v) => (float)Math.Round(Math.Max(0, Math.Min(1, v)) * 255) / 255;
  }
}
