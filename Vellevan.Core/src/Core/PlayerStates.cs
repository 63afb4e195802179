/*
 * Sorts a player into one of nine situations, from sitting to standing, and tests named measures
 * of movement against state definitions. Of picks the situation by a fixed order of checks. A
 * PlayerStateDef says, as a bitmask, which situations it applies in. Up to sixteen values from 0
 * to 1 are packed 4 bits each into a ulong. Holds widens a test's bounds while it already holds,
 * so a state does not flicker at the edge, and Share places a value within a test's range.
 */
using System;

namespace Vellevan.Core
{
    public sealed class PlayerStateDef
    {
        public string Name = "";
        public int Of;
        public int[] Moves = Array.Empty<int>();
        public PlayerTest[] When = Array.Empty<PlayerTest>();
        public sbyte Along = -1;
        public PlayerTest Strength;
        public int Priority;

        /// <summary>
        /// Of is a bitmask of situation numbers, and 0 means every situation. Example: Of = 24
        /// (bits 3 and 4) holds for Swim and Air.
        /// </summary>
        public bool In(int situation) => Of == 0 || (Of & 1 << situation) != 0;
    }

    public static class PlayerStates
    {
        public const int ContentLevel = 72;
        /// <summary>
        /// These numbers are indexes into Names and bit positions in PlayerStateDef.Of.
        /// </summary>
        public const int Sit = 0, Hover = 1, Fly = 2, Swim = 3, Air = 4,
            Sneak = 5, Run = 6, Walk = 7, Stand = 8, Count = 9;
        public const int MostMoves = 8, MostStates = 32, MostTests = 8,
            MostConditions = 16, ValueSteps = 15;
        public const float Still = 0.3f, HoverBelow = 2.5f;
        public const int MostHeight = 64;

        public static readonly string[] Names =
            { "sit", "hover", "fly", "swim", "air", "sneak", "run", "walk", "stand" };
        public static readonly string[] MeasureNames =
            { "speed", "ahead", "rising", "falling", "turning",
              "altitude", "height", "holding" };

        public static int Named(string name) => Array.IndexOf(Names, name);

        public static PlayerMeasure MeasureNamed(string name)
        {
            int i = Array.IndexOf(MeasureNames, name);
            // Measure names map to enum values from 2 upward, in MeasureNames order; an unknown
            // name gives None.
            return i < 0 ? PlayerMeasure.None : (PlayerMeasure)(i + 2);
        }

        public static string MeasureName(PlayerMeasure m) =>
            (byte)m < 2 ? "" : MeasureNames[(byte)m - 2];

        public static int Of(bool seated, bool flying, bool swimming, bool grounded,
                             bool sneaking, float pace, double walk, double run)
        {
            // The order of checks sets priority: sitting beats flying, flying beats swimming, and
            // so on down to standing.
            if (seated) return Sit;
            if (flying) return pace < HoverBelow ? Hover : Fly;
            if (swimming) return Swim;
            if (!grounded) return Air;
            if (sneaking) return Sneak;
            // Running starts above the midpoint of the walk and run speeds. Example: walk 4 and
            // run 8 run above a pace of 6.
            if (pace > (walk + run) * 0.5) return Run;
            return pace > Still ? Walk : Stand;
        }

        /// <summary>
        /// Value i is held in bits 4i to 4i+3, so a stored 15 reads as 1.0; an index outside 0..15
        /// reads as 0.
        /// </summary>
        public static float Value(ulong packed, int i) =>
            i < 0 || i >= MostConditions ? 0 : (float)((packed >> i * 4) & 15) / ValueSteps;

        /// <summary>
        /// The value is clamped to 0..1 and rounded to the nearest of 16 steps; Math.Round goes to
        /// even, so 0.5 gives 7.5 and then 8.
        /// </summary>
        public static int Steps(double value) =>
            (int)Math.Round(Math.Max(0.0, Math.Min(1.0, value)) * ValueSteps);

        public static ulong With(ulong packed, int i, int steps)
        {
            if (i < 0 || i >= MostConditions) return packed;
            // This is a mask of the four bits for value i.
            ulong full = (ulong)ValueSteps << i * 4;
            // Clears the slot, then writes steps clamped to 0..15; an index out of range leaves
            // packed unchanged.
            return (packed & ~full) | (ulong)Math.Max(0, Math.Min(ValueSteps, steps)) << i * 4;
        }

        /// How far a bound may be passed while a test that held keeps holding:
        /// half a block for altitude and height, else a tenth of the bound
        /// (at least 0.2).
        public static float Give(PlayerMeasure m, float bound) =>
            m == PlayerMeasure.Altitude || m == PlayerMeasure.Height
                ? 0.5f : Math.Max(0.2f, Math.Abs(bound) * 0.1f);

        public static bool Holds(in PlayerTest t, float value, bool was)
        {
            float lo = t.Lo, hi = t.Hi;
            // Only a test that held last time gets its bounds widened. Example: Lo 10 and Hi 20
            // for speed become 9 and 22.
            if (was) {
                lo -= Give(t.Kind, lo);
                // An infinite top stays unbounded.
                if (!float.IsInfinity(hi)) hi += Give(t.Kind, hi);
            }
            return value >= lo && value <= hi;
        }

        /// Where the value lies in its range, from 0 at the bottom to 1 at
        /// the top; with no top, 1 once the bottom is reached.
        public static float Share(in PlayerTest t, float value)
        {
            // A top that is not above the bottom is treated like no top.
            if (float.IsInfinity(t.Hi) || t.Hi <= t.Lo) return value >= t.Lo ? 1 : 0;
            return Math.Max(0f, Math.Min(1f, (value - t.Lo) / (t.Hi - t.Lo)));
        }
    }
}
