using System;
using System.Collections.Generic;

namespace Vellevan.Core;

/// <summary>
/// Fixed-point numbers with 16 fraction bits, and angles in 4096ths of a turn
/// with a sine table that is the same everywhere.
/// </summary>
public static class Fix
{
    public const int Shift = 16;
    public const int One = 65536;
    public const int Half = 32768;
    public const int Turn = 4096;

    private static readonly Dictionary<long, int> perStep = new();
    private static readonly int[] sine = BuildSine();

    public static int From(double value) => (int)Math.Round(value * One);

    public static float ToFloat(int fix) => fix / 65536f;

    public static float ToFloat(long fix) => fix / 65536f;

    /// <summary>
    /// The product is taken in long so that it does not overflow before the shift. For example, 2.0
    /// × 3.0 is (131072 × 196608) &gt;&gt; 16 = 393216.
    /// </summary>
    public static int Mul(int a, int b) => (int)((long)a * b >> Shift);

    /// <summary>
    /// The dividend is widened before shifting. Dividing by 0 throws.
    /// </summary>
    public static int Div(int a, int b) => (int)(((long)a << Shift) / b);

    /// <summary>The whole cell a value lies in.</summary>
    public static int Cell(int fix) => fix >> Shift;

    public static int Cell(long fix) => (int)(fix >> Shift);

    /// <summary>The half cell a value lies in.</summary>
    public static int HalfCell(int fix) => fix >> (Shift - 1);

    public static int HalfCell(long fix) => (int)(fix >> (Shift - 1));

    /// <summary>The low corner of a cell.</summary>
    public static long Of(int cell) => (long)cell << Shift;

    /// <summary>The middle of a cell.</summary>
    public static long MiddleOf(int cell) => ((long)cell << Shift) + Half;

    public static long PlaceFrom(double value) => (long)Math.Round(value * One);

    /// <summary>A long clamped into an int.</summary>
    public static int Small(long value) =>
        value > int.MaxValue ? int.MaxValue : value < int.MinValue ? int.MinValue : (int)value;

    /// <summary>The whole square root, rounded down; 0 for none.</summary>
    public static long Sqrt(long value)
    {
        if (value <= 0) return 0;
        var root = (long)Math.Sqrt(value);
        while (root * root > value) root--;
        while ((root + 1) * (root + 1) <= value) root++;
        return root;
    }

    /// <summary>A factor applied once a step at 20 steps a second, as it comes out
    /// at <paramref name="rate"/> steps a second so that a second's total stays the
    /// same; worked out once for each pair and kept.</summary>
    public static int PerStep(int factor, int rate)
    {
        // At 20 steps a second, or for a factor of 0 or below or of 1 or above, the factor is
        // returned unchanged.
        if (rate == 20 || factor <= 0 || factor >= One) return factor;
        lock (perStep)
        {
            // The factor fills the high bits and the rate the low 16, so each (factor, rate) pair
            // gets its own key.
            var key = (long)factor << Shift | (uint)rate;
            if (perStep.TryGetValue(key, out var known)) return known;
            // The value here is factor^20 in 30 fraction bits, which is one second's total at 20
            // steps a second.
            var target = Power((long)factor << 14, 20);
            long low = 0, high = 1L << 30;
            while (high - low > 1)
            {
                var mid = (low + high) / 2;
                // This finds the largest x with x^rate ≤ factor^20. For example, 0.5 at 40 steps a
                // second gives about 0.7071.
                if (Power(mid, rate) <= target) low = mid;
                else high = mid;
            }
            // The result is rounded from 30 fraction bits back to 16.
            var result = (int)((low + 8192) >> 14);
            perStep[key] = result;
            return result;
        }

        static long Power(long x, int n)
        {
            var power = 1L << 30;
            for (; n > 0; n >>= 1)
            {
                // Each multiply rounds to nearest in 30 fraction bits.
                if ((n & 1) != 0) power = (power * x + (1L << 29)) >> 30;
                x = (x * x + (1L << 29)) >> 30;
            }
            return power;
        }
    }

    private static int[] BuildSine()
    {
        var table = new int[Turn];
        for (var i = 0; i < Turn; i++)
            table[i] = (int)Math.Round(Math.Sin(i * (2 * Math.PI / Turn)) * One);
        return table;
    }

    /// <summary>
    /// The mask wraps any angle, negatives included, into 0 to 4095, because Turn is a power of
    /// two.
    /// </summary>
    public static int Sin(int angle) => sine[angle & (Turn - 1)];

    /// <summary>
    /// The cosine is the sine a quarter turn (1024) ahead.
    /// </summary>
    public static int Cos(int angle) => sine[(angle + Turn / 4) & (Turn - 1)];

    /// <summary>A hash of the sine table, to tell whether two machines share it.</summary>
    public static uint SineHash()
    {
        // This uses FNV-1a: the standard offset basis, then each of a value's four bytes, lowest
        // first.
        var hash = 2166136261u;
        foreach (var value in sine) hash = Hash(hash, value);
        return hash;
    }

    public static uint Hash(uint hash, long value)
    {
        if (value >= int.MinValue && value <= int.MaxValue) return Hash(hash, (int)value);
        // A long that does not fit in an int hashes both halves, with the high half mixed with a
        // constant.
        return Hash(Hash(hash, (int)value), (int)(value >> 32) ^ 1370284032);
    }

    public static uint Hash(uint hash, int value)
    {
        for (var i = 0; i < 4; i++)
        {
            hash ^= (uint)((value >> i * 8) & 255);
            hash *= 16777619u;
        }
        return hash;
    }
}
