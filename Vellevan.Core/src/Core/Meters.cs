using System;
using System.Collections.Generic;

namespace Vellevan.Core;

/// <summary>
/// A creature's meters: hunger, tiredness, air, fuel and the like, which fill and drain
/// as it lives and stop what it may do when they empty. The values are one whole number
/// per rule, followed by bit masks saying which meters are spent. Empty names what a
/// spent meter denies: empty.run, empty.fly, empty.jump, empty.walk.
/// </summary>
public static class Meters
{
    /// <summary>How many kinds of doing there are; their names are in DoingNames.</summary>
    public const int Situations = 8;

    /// <summary>The bits in a meter's empty mask: a spent meter denies running.</summary>
    public const byte EmptyRun = 1;

    /// <summary>`empty.fly` denies flying.</summary>
    public const byte EmptyFly = 2;

    /// <summary>`empty.jump` blocks every jump.</summary>
    public const byte EmptyJump = 4;

    /// <summary>`empty.walk` blocks walking, so a meter can stop a being going at all.</summary>
    public const byte EmptyWalk = 8;

    /// <summary>The empty bits as a level names them, in bit order.</summary>
    public static readonly string[] EmptyNames = ["run", "fly", "jump", "walk"];

    public const int Most = 256;

    public const int MostMax = 1000000;

    public const int MostChange = 1000;

    public const int MostRest = 60;

    /// <summary>Crossed bits: the meter ran empty.</summary>
    public const int CrossedEmpty = 1;

    /// <summary>The meter was empty and is filled.</summary>
    public const int CrossedRefilled = 2;

    /// <summary>The meter filled to its most.</summary>
    public const int CrossedFull = 4;

    /// <summary>The meter fell below `tired below`.</summary>
    public const int CrossedTired = 8;

    /// <summary>How many mask numbers follow the values: one bit a meter, thirty-two to a number.</summary>
    public static int Masks(int count) => (count + 31) / 32;

    /// <summary>The length of a values array for this many meters.</summary>
    public static int Length(int count) => count + Masks(count);

    /// <summary>Whether a meter has run empty and has not yet come back.</summary>
    public static bool Spent(int[] values, int count, int i) =>
        values != null && i < count && count + i / 32 < values.Length
        && (values[count + i / 32] & (1 << (i % 32))) != 0;

    /// <summary>
    /// Sets or clears meter i's bit in the mask numbers after the values; bit i lives in number
    /// count + i/32, so meter 33 is bit 1 of the second mask.
    /// </summary>
    static void Mark(int[] values, int count, int i, bool spent)
    {
        if (spent) values[count + i / 32] |= (1 << (i % 32));
        else values[count + i / 32] &= ~(1 << (i % 32));
    }

    /// <summary>How far a spent meter must come back to be unspent again.</summary>
    public static int Back(MeterRule m) => Math.Max(1, Math.Max(m.TiredBelow, m.Max / 10));

    /// <summary>
    /// A meter is spent at zero, and one already spent stays spent until it climbs back to Back, so
    /// a meter hovering near zero does not flicker between spent and unspent.
    /// </summary>
    static bool SpentAt(MeterRule m, bool was, int value)
    {
        // Zero always spends, whatever the meter was before.
        if (value <= 0) return true;
        return was && value < Back(m);
    }

    /// <summary>The meters at their starting levels, with their marks.</summary>
    public static int[] Started(List<MeterRule> rules)
    {
        if (rules == null || rules.Count == 0) return null;
        int n = rules.Count;
        var values = new int[Length(n)];
        for (int i = 0; i < n; i++)
        {
            // The start is held to 0..Max, and a start of zero begins spent.
            values[i] = Math.Max(0, Math.Min(rules[i].Max, rules[i].Start));
            Mark(values, n, i, values[i] <= 0);
        }
        return values;
    }

    /// <summary>A being's values from what it kept, held to the rules; meters it has no value for start at their start.</summary>
    public static int[] Of(List<MeterRule> rules, MeterRule[] tuned, IReadOnlyList<int> given)
    {
        if (rules == null || rules.Count == 0) return null;
        int n = rules.Count;
        var values = new int[Length(n)];
        for (int i = 0; i < n; i++)
        {
            var m = RuleOf(rules, tuned, i);
            // Kept values are held to the being's own rule, so a value saved under a larger Max is
            // cut down to the present one.
            values[i] = i < given.Count
                ? Math.Max(0, Math.Min(m.Max, given[i]))
                : Math.Max(0, Math.Min(m.Max, m.Start));
            Mark(values, n, i, values[i] <= 0);
        }
        return values;
    }

    /// <summary>values with one number set, held to its rule.</summary>
    public static int[] With(List<MeterRule> rules, MeterRule[] tuned, int[] values, int i, long value)
    {
        int n = rules.Count;
        var next = (int[])values.Clone();
        var m = RuleOf(rules, tuned, i);
        // The long is clamped before the cast, so values beyond int range cannot wrap.
        int v = (int)Math.Max(0, Math.Min(m.Max, value));
        next[i] = v;
        // The old mark is read from values, not next, so the spent rule sees what the meter was
        // before this set.
        Mark(next, n, i, SpentAt(m, Spent(values, n, i), v));
        return next;
    }

    /// <summary>The rule for one meter of one being: its own where tuning said otherwise, else the list's.</summary>
    public static MeterRule RuleOf(List<MeterRule> rules, MeterRule[] tuned, int i) =>
        tuned != null && i < tuned.Length && tuned[i] != null ? tuned[i] : rules[i];

    /// <summary>What a being is doing, as a meter reads it: carried outranks being asleep outranks flying, then swimming, then in the air, then running and walking.</summary>
    public static Doing DoingOf(bool carried, bool asleep, bool swimming,
        bool grounded, bool flying, int pace, int walk)
    {
        if (carried) return Doing.Carried;
        if (asleep) return Doing.Sleep;
        if (flying) return Doing.Fly;
        if (swimming) return Doing.Swim;
        if (!grounded) return Doing.Air;
        pace = Math.Abs(pace);
        if (pace > walk + walk / 20) return Doing.Run;
        // below this it is still, not walking
        return pace < StillPace ? Doing.Stand : Doing.Walk;
    }

    /// <summary>A step's meters: each meter's change for what the being is doing is spread over tickRate steps; where nothing changes the same array comes back.</summary>
    public static int[] Step(List<MeterRule> rules, MeterRule[] tuned, int[] values,
        Doing doing, bool ridden, ref ushort still, ref byte tick, int tickRate)
    {
        if (values == null || rules == null) return values;
        // how many steps one change is spread over
        int beat = Math.Max(1, Math.Min(255, tickRate));
        // Phase runs 0..beat-1; tick is stored as a byte, which is why beat is capped at 255.
        int phase = tick % beat;
        int n = rules.Count;
        // values made for other rules are left as they are
        if (values.Length != Length(n)) return values;
        // Still counts steps spent standing or asleep and saturates at ushort.MaxValue rather than
        // wrapping; any other doing resets it.
        still = (doing == Doing.Stand || doing == Doing.Sleep)
            ? (ushort)Math.Min(ushort.MaxValue, still + 1) : (ushort)0;
        tick = (byte)((phase + 1) % beat);
        // the array is copied only when a meter changes
        int[] next = null;
        for (int i = 0; i < n; i++)
        {
            var m = RuleOf(rules, tuned, i);
            // Change is indexed by Doing, so each rule's Change array must have Situations entries
            // in DoingNames order.
            long c = m.Change[(int)doing];
            // while resting, a meter does not fill until the rest time has passed
            if (doing == Doing.Stand || doing == Doing.Sleep)
                if (c > 0 && m.RestMs > 0 && still <= (long)m.RestMs * beat / 1000) c = 0;
            // Riding adds on top of the doing's change, even when resting held that change at
            // zero.
            if (ridden) c += m.Ridden;
            int was = values[i];
            // an idle meter is not touched at all
            int now = c == 0 ? was : (int)Math.Max(0, Math.Min(m.Max, was + c * (phase + 1) / beat - c * phase / beat));
            // A Max below zero makes the clamp above come out as zero; this pulls it back to Max.
            if (now > m.Max) now = m.Max;
            if (now == was) continue;
            next ??= (int[])values.Clone();
            next[i] = now;
            Mark(next, n, i, SpentAt(m, Spent(values, n, i), now));
        }
        return next ?? values;
    }

    /// <summary>What the meters make of this being: the pace it may not pass, and the empty bits of every spent meter joined.</summary>
    public static (int max, byte empty) Limits(List<MeterRule> rules, MeterRule[] tuned, int[] values)
    {
        // 65536 is one metre in the core's fixed point, so no tired meter means a pace cap of one
        // metre a tick.
        int max = 65536;
        byte deny = 0;
        if (values == null || rules == null) return (max, deny);
        int n = rules.Count;
        for (int i = 0; i < n && i < values.Length; i++)
        {
            var m = RuleOf(rules, tuned, i);
            if (Spent(values, n, i)) deny |= m.Empty;
            // A negative TiredBelow turns the tired slowdown off; of several tired meters the
            // slowest TiredSpeed wins.
            if (m.TiredBelow < 0 || values[i] >= m.TiredBelow) continue;
            if (m.TiredSpeed < max) max = m.TiredSpeed;
        }
        return (max, deny);
    }

    /// <summary>What happened to a meter this step, as Crossed bits.</summary>
    public static int Crossed(List<MeterRule> rules, MeterRule[] tuned, int[] was, int[] now, int i)
    {
        int n = rules.Count;
        int bits = 0;
        var m = RuleOf(rules, tuned, i);
        bool before = Spent(was, n, i);
        bool after = Spent(now, n, i);
        if (after && !before) bits |= CrossedEmpty;
        if (before && !after) bits |= CrossedRefilled;
        // Full and tired fire only on the step the line is crossed, not every step a meter stays
        // there.
        if (now[i] >= m.Max && was[i] < m.Max) bits |= CrossedFull;
        if (m.TiredBelow >= 0 && now[i] < m.TiredBelow && was[i] >= m.TiredBelow) bits |= CrossedTired;
        return bits;
    }

    /// <summary>A game unit as a meter value: a thousandth, rounded and held to the meter's range.</summary>
    public static int Of(MeterRule m, double units) =>
        (int)Math.Max(0, Math.Min(m.Max, Math.Round(
            (double.IsNaN(units) ? 0 : Math.Max(-1e7, Math.Min(1e7, units))) * 1000)));

    /// <summary>What a being's meters add to its hash; nothing where it has none, so no other hash changes.</summary>
    public static uint Hash(uint h, int[] values)
    {
        if (values == null) return h;
        // The tag keeps a being with meters from hashing like one without when values happen to
        // match.
        h = Fix.Hash(h, 0x67B3); foreach (int v in values) h = Fix.Hash(h, v);
        return h;
    }

    /// <summary>What a being's tuning adds to its hash, and nothing where it tunes none.</summary>
    public static uint Hash(uint h, MeterRule[] tuned)
    {
        if (tuned == null) return h;
        h = Fix.Hash(h, 0x67B4);
        // Each tuned rule is hashed with its index plus one, and an untuned slot as zero, so a gap
        // and a tuned rule never hash alike.
        for (int i = 0; i < tuned.Length; i++) h = tuned[i] != null ? tuned[i].Hash(Fix.Hash(h, i + 1)) : Fix.Hash(h, 0);
        return h;
    }

    /// <summary>The names of what a being may be doing, in the order of Doing.</summary>
    public static readonly string[] DoingNames =
    ["stand", "walk", "run", "air", "fly", "swim", "sleep", "carried"];

    /// <summary>The pace below which a being on its feet is standing, not walking.</summary>
    public static readonly int StillPace = Fix.From(0.05);

    /// <summary>The meter's crossings, in the order of the Crossed bits.</summary>
    public static readonly string[] Crossings = ["empty", "refilled", "full", "tired"];
}
