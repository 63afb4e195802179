using Vellevan.Core;

namespace Vellevan
{
    /// <summary>What a person's box body shows this frame, as <see cref="BoxBody.Pose"/> takes it: the walk, the
    /// sneak, the swing of an attack, a drawn bow, eating, the head's turn, sitting and flying, and a written pose.</summary>
    public struct BoxPose
    {
        public float Stride, Swing, Sneak, Air, Attack, Draw, AimPitch, Eat, Bob, HeadPitch, HeadYaw, Flinch, Time;
        public float Sit, Fly, Along;
        public bool Astride;
        public MovePose Written;
    }
}
