using UnityEngine;

namespace Vellevan
{
    /// <summary>What a grip does in first person: the weight, turn and shift of the held item and of each arm.</summary>
    public struct ViewPose
    {
        public float Held, Right, Left;
        public Vector3 HeldTurn, HeldShift, RightTurn, RightShift, LeftTurn, LeftShift;
    }
}
