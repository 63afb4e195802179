using Vellevan.Core;

namespace Vellevan
{
    /// <summary>
    /// The man's per-level gains. Before each step every level reads 1 and is stamped with
    /// the pose time; the air level follows the pose's air value, clamped to 0..1.
    /// </summary>
    public sealed class MovementLevels
    {
        public readonly float[] Level = new float[BodyStates.MoveNames.Length];
        public readonly float[] Clock = new float[BodyStates.MoveNames.Length];

        public MovementLevels Before(in FigurePose pose)
        {
            // Every step overwrites all entries, so no level carries over from the previous step.
            for (int i = 0; i < Level.Length; i++) { Level[i] = 1f; Clock[i] = pose.Time; }
            // Index 6 is the air level; it is the only entry not left at 1 and is clamped, so an
            // air value of 1.4 gives 1 and -0.2 gives 0.
            Level[6] = UnityEngine.Mathf.Clamp01(pose.Air);
            return this;
        }
    }
}
