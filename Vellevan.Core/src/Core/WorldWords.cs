/*
 * Limits and helpers for world labels: checks on template placeholders, and stopwatch time worked
 * out and written as minutes, seconds and tenths.
 */
using System;
using System.Collections.Generic;

namespace Vellevan.Core {
  /// <summary>Words in the world: labels pinned to a place, and the stopwatch they can show.</summary>
  public static class WorldWords {
    public const int ContentLevel = 35;

    public const int MostLabels = 65536;
    public const int LabelReach = 32;
    public const int SizeSteps = 10;
    public const int LeastSize = 5;
    public const int MostSize = 30;
    public const int ChangesASecond = 4;
    public const int MostOwnLines = 4;

    public const int MostSlot = 24;
    public const int MostDrawn = 48;
    public const int MarkerColour = 0xFFC72E;

    /// <summary>
    /// Gives the highest numbered blank, not how many blanks there are: "{1} and {3}" gives 3.
    /// Empty braces and non-digits are skipped, and an unclosed brace ends the scan.
    /// </summary>
    public static int Blanks(string template) {
      int count = 0;
      if (template == null) return 0;
      for (int i = 0; i < template.Length; i++) {
        if (template[i] != '{') continue;
        int close = template.IndexOf('}', i);
        if (close < 0) break;
        int n = 0;
        bool digits = close > i + 1;
        for (int j = i + 1; j < close && digits; j++) {
          char c = template[j];
          if (c < '0' || c > '9') digits = false; else n = n * 10 + (c - '0');
        }
        if (digits && n > count) count = n;
        i = close;
      }
      return count;
    }

    public static bool Fits(Text text, IReadOnlyList<TextDef> texts) {
      if (text == null || texts == null || text.Key < 0 || text.Key >= texts.Count) return false;
      // A text may fill no more values than its template's highest blank, and a key value must lie
      // from -16 up to below the count of texts.
      if (text.Values.Length > Blanks(texts[text.Key].Template)) return false;
      foreach (TextValue v in text.Values)
        if (v.Kind == TextValueKind.Key && (v.Value < -16 || v.Value >= texts.Count)) return false;
      return true;
    }

    /// <summary>Seconds a stopwatch shows: a running one counts from its start tick to the server's tick, a stopped one holds its length in ticks.</summary>
    public static double Seconds(WatchState watch, uint tick, double serverTick, int tickRate) {
      if (tickRate <= 0) return 0;
      switch (watch) {
        // A running watch never shows negative time, even when tick is ahead of serverTick.
        case WatchState.Running: return Math.Max(0, serverTick - tick) / tickRate;
        case WatchState.Stopped: return (double)tick / tickRate;
        default: return 0;
      }
    }

    public static string Shown(double seconds) {
      // Capped at 359999.9 seconds. For example, 75.34 seconds gives 753 tenths, which is 1 minute
      // and 153 tenths, shown as 1:15.3.
      long tenths = (long)Math.Floor(Math.Max(0.0, Math.Min(359999.9, seconds)) * 10.0);
      long m = tenths / 600, rest = tenths % 600;
      return m + ":" + (rest / 10).ToString("00") + "." + (rest % 10);
    }
  }
}
