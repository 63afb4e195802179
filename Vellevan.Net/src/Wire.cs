using Vellevan.Core;

namespace Vellevan.Net
{
    // BlockOp is the wire form of one change to the world. It carries no ref
    // into the name kit, because a ref is a pointer inside one session.
    public struct BlockOp
    {
        public OpKind Kind;
        public Cell Cell;
        public ulong Value;

        public bool Placed;
        public byte By;
        public uint BySeq;
        public int Zone;
        public ZoneEffect Effects;
        public int Team;
        public bool Building;
        public bool InPlay;
        public ThingState Thing;
        public bool Gone;
        public AnimalState Animal;
        public uint GoesAt;
        public SavedPiece Piece;
        public ZoneChange ZoneChange;
        public ZoneMove ZoneMove;
        public bool Shown;
        public Physics Physics;
        public int Label;
        public Text Words;
        public int Platform;
        public PlatformRun Run;
        public int Screen;
        public ScreenPlay Play;

        public ushort Block
        {
            // Block is never stored separately; it is read out of Value each time, so Value and
            // Block cannot disagree. Writing Value is the only way to change Block.
            get { return BlockValue.Kind(Value); }
        }
    }

    // TeamInfo is a team as the wire knows it.
    public sealed class TeamInfo
    {
        /// <summary>
        /// Id and Name start as empty strings rather than null, so a new TeamInfo always carries
        /// both.
        /// </summary>
        public string Id = "";
        public string Name = "";
        public int Colour;
    }

    // RosterEntry is one player as the roster carries them. The current Pose
    // is not here.
    public sealed class RosterEntry
    {
        public byte Id;
        public string Name = "";
        /// <summary>
        /// Team starts at -1, unlike the other numeric fields, which start at 0, so an entry that
        /// is never assigned a team is distinct from one on team 0.
        /// </summary>
        public int Team = -1;
        public int Look;
        public uint Tint;
        public bool NameHidden;
        public bool Hidden;
        public bool LightOff;
        public MovingLight OwnLight;
        public Text Words;
        public ulong Conditions;
    }
}
