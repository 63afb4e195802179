using Vellevan.Core;
using UnityEngine;

namespace Vellevan
{
    /// <summary>What an animal's figure shows this frame, as <see cref="FigureBody.Pose"/> takes it: the walk, grazing,
    /// flapping, a look aside, a flinch, sleep, the levels of its moves and a written pose.</summary>
    public struct FigurePose
    {
        public float Stride, Swing, Air, Graze, Flap, Look, Flinch, Time, Asleep;
        public MovementLevels Moving;
        public MovePose Written;
        /// <summary>How far the animal moved this frame.</summary>
        public Vector3 Went;
    }
}
