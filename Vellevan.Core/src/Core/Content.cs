/*
 * Holds plain definition data. Character definitions carry optional per-stat numbers, and
 * attribute rules turn a stack's attribute values into a stat through a formula. Hold parts name
 * and size the consecutive sections of a container's slots. The container code lays those sections
 * end to end, in list order.
 */
using System;

namespace Vellevan.Core
{
    public sealed class CharacterDef
    {
        public string Name = "";
        public string Text = "";
        public string Look = "";
        public string Kit = "";
        public int Words = -1;
        public string[] Teams = Array.Empty<string>();
        public int Health;
        public int Max;
        public double[] Attributes = Array.Empty<double>();
        public double? Walk;
        public double? Run;
        public double? Sneak;
        public double? Jump;
        public double? Reach;
        public double? Dig;
        public double? Damage;
        public double? Protection;
        public double? Regen;
        public double? Accuracy;
        public double? Dodge;
    }

    public sealed class AttributeRules
    {
        public string[] Names = Array.Empty<string>();
        public double[] Starts = Array.Empty<double>();
        public string[] Texts = Array.Empty<string>();
        public static readonly string[] NumberNames =
        {
            "damage", "protection", "dig", "speed", "jump", "regen", "reach",
            "walk", "run", "sneak", "gravity", "push", "ground", "accuracy",
            "dodge",
        };
        public TerrainFormula[] Numbers = Array.Empty<TerrainFormula>();
        public TerrainFormula MostHealth;
        public const int MostHealthBit = 15;
        public int[] Words = Array.Empty<int>();
        public bool Sheet;
        public int Made;
        public const int MostPoints = 1000;

        public const int Most = 32;
        public const double Least = -1000.0;
        public const double Greatest = 1000.0;

        public bool Any => Names.Length > 0;

        // One stat's number from a stack's values; null where no rule
        // defines it.
        public double? Number(int stat, double[] values)
        {
            // One slot further than the list: the most health is read the
            // way every other number is.
            TerrainFormula rule =
                stat == MostHealthBit ? MostHealth
                : stat < Numbers.Length ? Numbers[stat] : null;
            if (rule == null)
            {
                return null;
            }
            // Each value is passed as a whole number in Fix units, rounded to the nearest: 1.5
            // passes as 1.5 times Fix.One.
            Span<long> passed = stackalloc long[values.Length];
            for (int i = 0; i < values.Length; i++)
            {
                passed[i] = (long)Math.Round(values[i] * Fix.One);
            }
            // The formula is read at position zero. Dividing by Fix.One turns a result of 3 times
            // Fix.One back into 3.0.
            return rule.At(0, 0, passed) / (double)Fix.One;
        }
    }

    public sealed class HoldPart
    {
        /// <summary>
        /// When a kind has a single part and its name is empty, the container code takes any named
        /// part to mean that whole list.
        /// </summary>
        public string Name = "";
        /// <summary>
        /// Offsets come from summing sizes in order. With input 2, fuel 1 and output 1, fuel is
        /// slot 2 and output is slot 3.
        /// </summary>
        public int Size;
    }
}
