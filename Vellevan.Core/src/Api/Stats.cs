using System;
using Vellevan.Core;

namespace Vellevan.Api {
  /// <summary>Every stat: where it starts, how it combines, and how far it can be pushed.</summary>
  public static class Stats {
    /// <summary>
    /// Protection, dodge and regen start at zero; every other stat is a multiplier starting at one.
    /// </summary>
    public static double Start(Stat s) => s == Stat.Protection || s == Stat.Dodge || s == Stat.Regen ? 0 : 1;
    /// <summary>Stats that combine as shares of what is left, 1 - (1 - a)(1 - b), rather than by multiplying.</summary>
    public static bool Share(Stat s) => s == Stat.Protection || s == Stat.Dodge;
    public static double Least(Stat s) => s == Stat.Gravity ? -4.0 : s == Stat.Dig ? 0.1 : 0;
    /// <summary>The highest a combined stat may be.</summary>
    public static double Most(Stat s) => s == Stat.Damage ? 10.0
      : s == Stat.Protection ? 0.8
      : s == Stat.Dodge ? 0.9
      : s == Stat.Dig ? 10.0
      : s == Stat.Regen ? 100.0
      : s == Stat.Gravity ? 8.0
      : s == Stat.Push ? 10.0
      : 4.0;

    /// <summary>A player's own value and the team's combined into one, held within <see cref="Least"/> and <see cref="Most"/>.</summary>
    public static double Combine(Stat s, double own, double team) {
      // Protection 0.5 with team 0.5 gives 0.75, then capped at 0.8; regen adds; the rest
      // multiply, so damage 2 by 3 gives 6.
      double v = Share(s) ? 1 - (1 - own) * (1 - team) : s == Stat.Regen ? own + team : own * team;
      return Math.Max(Least(s), Math.Min(Most(s), v));
    }

    /// <summary>Stat names, indexed by the Stat enum's value.</summary>
    public static readonly string[] Names = AttributeRules.NumberNames;
  }
}
