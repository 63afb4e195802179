namespace Vellevan.Core
{
    /// Where a player in a body sits.
    public sealed class Seat
    {
        public string Name = "";
        public int Part;
        /// <summary>
        /// X, Y and Z are the coordinates of the seat's centre within the body.
        /// </summary>
        public float X, Y, Z;                    // its centre
        public int Facing;                       // which way it faces in the body
        public bool Driver;
        public SeatPose Pose;

        public const int Most = 8;
    }
}
