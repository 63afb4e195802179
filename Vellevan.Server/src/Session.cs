using System;
using System.Collections.Generic;
using Vellevan.Api;
using Vellevan.Core;
using LiteNetLib;

namespace Vellevan.Server
{
    /// <summary>
    /// Everything the server knows about one connected person: their connection, who they are, the
    /// player body, their unacked deltas, their queued inputs, the animal they carry.
    /// </summary>
    public sealed class Session : IMatchPlayer
    {
        public NetPeer Peer;
        public Room Room;
        public byte Id;
        public string Name = "";
        public string Account;   // the logged-in account name - blank until the login lands
        /// <summary>
        /// -1 means no team; rules see this value directly through IMatchPlayer.Team.
        /// </summary>
        public int Team = -1;    // the team whose colour is worn, or -1 for none

        // The background and music this player is given.
        public string OwnBackground, OwnMusic;
        public uint AckedOwn;    // the newest revision of the own files the client holds

        public int Menu = -1;
        public int MenuKeeper = -1;
        public int MenuSerial;
        public uint MenuAt;
        public uint ChoseAt;

        public PlayerState State;

        public int[] Counters = new int[0];
        public OwnView Own = new OwnView();
        public bool OwnDirty = true;

        public uint SoundsSince;
        public int SoundsCounted;

        public uint VideoAt;
        public bool VideoShown;
        public string VideoWaiting;

        /// <summary>
        /// Inputs are kept ordered by sequence number, so they can be taken in order even when they
        /// arrive out of order.
        /// </summary>
        public readonly SortedDictionary<uint, PlayerInput> Queue = new SortedDictionary<uint, PlayerInput>();
        public uint LastSeq;

        public readonly Cell[] Under = new Cell[4];   // the cells of the ground under the player, this tick
        public int UnderCount;

        public readonly Spot[] Trail = new Spot[64];
        /// <summary>
        /// Equals the length of Under; UnderCount is expected to stay within it.
        /// </summary>
        public const int MostUnder = 4;

        public Crossing? CameThrough;

        public int DigTold;

        public int Starved;
        public int GapWait;
        public uint UsedAt;
        public double Health, MostHealth;
        public int Swings;
        public int Hurts;   // times it has been hit
        public int Region { get; set; } = -1;   // the region the player is in - -1 if none
        public int RegionX = int.MinValue, RegionZ = int.MinValue;
        public readonly ulong[] Meeting = new ulong[4];   // the ids joined at each seat of this player's mount
        public Session LastHitBy;
        public readonly List<ScreenBar> OwnBars = new List<ScreenBar>();   // the bars on this player's own screen
        public uint LastHitAt;
        public uint StruckAt;
        public int Landed;
        public long FallFrom;

        public Text HeadWords;   // what is held over the head
        public uint HeadSince;
        public int HeadCounted;

        public readonly List<(string, Text)> OwnLines = new List<(string, Text)>();

        public WatchState Watch;
        public uint WatchTick;

        public MarkerAim Marker;
        public uint MarkerSince;
        public int MarkerCounted;

        public bool Welcomed;
        public uint AckedRev, AckedView;
        public byte Welcomes;

        public Knock WaitingPush;   // a push not yet applied in the simulation
        public bool PushWaiting;

        public bool SpawnPending;   // put out and waiting for a respawn
        public Spawn SpawnTo;
        public uint SpawnAt;

        /// <summary>
        /// One flag per one-shot cell, set from the last tick's sweep, so entering a cell can be
        /// told apart from staying in it.
        /// </summary>
        public bool[] InZone;   // the one-shot cells the last tick's ground sweep was in
        public int ZoneTicks;
        public int BlockTicks;

        public ushort Carried;
        public uint MovedAt;
        public AnimalSent[] AnimalsSent;   // per circle, who this client has been told - the delta pass's base
        public int AnimalsMoving;          // how many of those are moving
        public uint PushesSince;
        public int PushesCounted;
        public int Points;   // the match's count for this player
        public bool Sprinted, AttackWas;
        public bool Picking;   // holding Pickup; bars the animal grab until a fresh press
        public uint PickRefused;
        public uint PickGreySent;
        public Animal CarriedAnimal;
        public ushort InLiquid;
        public int UnderTicks;   // ticks the head has been in liquid continuously - reset when it comes clear
        public int LiquidTicks;  // ticks the whole body has been in some liquid

        public bool AtlasTold;                // the start has been said - the framing and the catalogue
        public string AtlasGroup;             // the pack's name - the key the cooldowns are filled under
        public uint AtlasSecond;              // that pack's lazy reset, counted from its first message
        public int AtlasPuts;                 // pictures sent in it - the budget, reset with AtlasSecond
        public bool AtlasOpen;                // the client's counter for the pack - no count when it is clear
        public double[] AttributeOwn;   // the values this player's attributes ride at
        public double[] AttributeSeen;  // the same copies the last scores packet carried
        public readonly List<(int I, double V, uint To)> AttributeTimed = new List<(int I, double V, uint To)>();

        public int Character = -1;   // the player body worn (-1 while the default one)
        /// <summary>
        /// Sized to match the stat names, with one slot per stat.
        /// </summary>
        public double[] Stats = new double[Api.Stats.Names.Length];   // the tweaked list - SetStat changes it
        public readonly List<(Stat Which, double X, uint To)> Timed = new List<(Stat Which, double X, uint To)>();

        /// <summary>
        /// Ordinal comparison makes condition names case-sensitive and independent of culture.
        /// </summary>
        public readonly Dictionary<string, double> Conditions = new Dictionary<string, double>(StringComparer.Ordinal);

        public int Chest = -1;           // the families index of the record open in front of this player - -1 none
        public Cell ChestCell;           // the cell it watches
        public int ChestSerial;          // the client's counter, echoed back in every answer and every move
        public uint ChestAskedAt;        // when the open was asked
        public uint ChestSecond;         // the start of the current second of moves
        public int ChestMoves;           // moves that second
        public List<ChestState> Packs;   // the packs the open made net rooms for

        public int Controls;              // the controls held this tick
        public int ControlsTold;          // the same count at the last scores packet it was written into
        /// <summary>
        /// Tokens in a bucket refilled each second, capping how often control changes are sent.
        /// </summary>
        public int ControlTokens;         // the packets' worth of that this second and the next allow
        public uint ControlSecond;        // the second the bucket was filled

        public int Craft = -1;                // the station open in front of this player - the values as for the chest
        public Cell CraftCell;
        public bool CraftAnywhere;            // the free pane
        public int CraftSerial;
        public uint CraftOpenedAt;
        public uint CraftAskedAt;
        public uint CraftChoseAt;             // last selection - a rapid retap is ignored
        public byte TakeWaiting;

        public bool[] Known;              // every recipe the client could ask about
        public int Making = -1;
        public uint MakingEnds;
        public RecipePart[] MakingTook;   // what was taken out of the player for that lot
        public Cost[] MakingPaid;         // what was charged for that lot
        public int MakingLeft;

        public bool BlowCritical;         // this player's next blow rolls for a critical
        public bool BlowBlocked;
        public int BlowFrom = -1;
        public bool LightOff;
        public MovingLight OwnLight;

        public uint StepWorld;

        public Memory Remembered;   // this player's own book

        public int Look;
        public uint Tint;
        public bool NameHidden, Hidden;

        public uint SwungAt;           // tick the last swing went out - the cooldown is measured from it
        public int SwungAttack, SwungStrength;
        public int Blows;
        public uint BlowAt;            // the strength of the most recent hit, and when, for the sound's force
        public int BlowStrength;

        public struct Spot
        {
            public uint Tick;
            public long X, Y, Z;
            /// <summary>
            /// Out records whether the player was out at that tick.
            /// </summary>
            public bool Out, Kept;   // Kept: this dot is the one stored at Tick
        }

        byte IMatchPlayer.Id => Id;
        string IMatchPlayer.Name => Name;
        int IMatchPlayer.Team => Team;
        bool IMatchPlayer.Out => State.Out;
        long IMatchPlayer.X => State.Motion.X;
        long IMatchPlayer.Y => State.Motion.Y;
        long IMatchPlayer.Z => State.Motion.Z;

        // Put out for good - out and not waiting for a respawn.
        public bool OutForGood => State.Out && !SpawnPending;
        /// <summary>
        /// True only when the player is out and no respawn is pending, so a player waiting to
        /// respawn still counts as in play for the rules.
        /// </summary>
        bool IMatchPlayer.OutForGood => OutForGood;

        /// <summary>
        /// A move is a spawn with no delay.
        /// </summary>
        void IMatchPlayer.MoveTo(in Spawn spawn) => Room.SpawnPlayer(this, spawn, 0);
        void IMatchPlayer.Spawn(in Spawn spawn, double after) => Room.SpawnPlayer(this, spawn, after);
        void IMatchPlayer.PutOut() => Room.PutOut(this);
        void IMatchPlayer.Freeze(double seconds) => Room.Freeze(this, seconds);
        /// <summary>
        /// Speed and jump are ordinary stats, so these go through the same path as SetStat.
        /// </summary>
        void IMatchPlayer.SetSpeed(double factor) => Room.SetStat(this, Api.Stat.Speed, factor);
        void IMatchPlayer.SetJump(double factor) => Room.SetStat(this, Api.Stat.Jump, factor);
        void IMatchPlayer.Equip(string kit) => Room.Equip(this, kit);
        void IMatchPlayer.Give(string item, int count) => Room.Give(this, item, count);
        void IMatchPlayer.Take(string item, int count) => Room.Take(this, item, count);
        void IMatchPlayer.Tell(Text text) => Room.Tell(this, text);
        /// <summary>
        /// Rooms without health report -1 for both health and maximum health, so rules must treat a
        /// negative value as "no health system", not as a dead player.
        /// </summary>
        double IMatchPlayer.Health => Room.HasHealth ? Health : -1;
        double IMatchPlayer.MaxHealth => Room.HasHealth ? MostHealth : -1;
        /// <summary>
        /// An attacker that is not a Session reaches the room as null, so the hit counts as having
        /// no player source.
        /// </summary>
        void IMatchPlayer.Hurt(double amount, IMatchPlayer by) => Room.Hurt(this, amount, by as Session, true);
        void IMatchPlayer.Heal(double amount) => Room.Heal(this, amount);
        void IMatchPlayer.SetMaxHealth(double most) => Room.SetMaxHealth(this, most);
        int IMatchPlayer.Count(int counter) => Room.CountOf(this, counter);
        int IMatchPlayer.AddCount(int counter, int add) => Room.AddCount(this, counter, add);
        /// <summary>
        /// Opened by the rules with no keeper, shown as -1.
        /// </summary>
        void IMatchPlayer.OpenMenu(int menu) => Room.OpenMenu(this, menu, -1, true);
        int IMatchPlayer.Carrying => Room.CarriedKind(this);
        void IMatchPlayer.Carry(int kind) => Room.SetCarry(this, kind);
        byte IMatchPlayer.Worn => State.Worn;
        void IMatchPlayer.Wear(string item) => Room.Wear(this, item);
        void IMatchPlayer.SetStat(Api.Stat stat, double value) => Room.SetStat(this, stat, value);
        double IMatchPlayer.Stat(Api.Stat stat) => Room.StatOf(this, stat);
        void IMatchPlayer.SetStatFor(Api.Stat stat, double value, double seconds) => Room.SetStatFor(this, stat, value, seconds);
        void IMatchPlayer.Move(long x, long y, long z) => Room.MovePlayer(this, x, y, z);
        string IMatchPlayer.Travel(string world, string spawn) =>
            Room.TravelTo(this, world, spawn, null, null);
        string IMatchPlayer.World => Room.WorldHere;
        void IMatchPlayer.Refill(string kit) => Room.Refill(this, kit);
        IMatchAnimal IMatchPlayer.CarriedAnimal => CarriedAnimal;
        /// <summary>
        /// An animal that is not an Animal reaches the room as null.
        /// </summary>
        void IMatchPlayer.PickUp(IMatchAnimal animal) => Room.PickUp(this, animal as Animal);
        IMatchAnimal IMatchPlayer.PutDown() => Room.PutDown(this);
        void IMatchPlayer.Push(long x, long y, long z, double strength) => Room.PushFrom(this, x, y, z, strength);
        bool IMatchPlayer.Sneaking => State.Sneaking;
        int IMatchPlayer.ControlsHeld => Controls;   // the controls the client reported this tick
        /// <summary>
        /// A player who is out reports no pace, whatever speed the motion still holds.
        /// </summary>
        double IMatchPlayer.Pace => State.Out ? 0 : State.Motion.Across;
        ItemDef IMatchPlayer.Holding => Room.HeldItem(this);
        /// <summary>
        /// Swimming needs the player to be in play; motion left over from before being put out does
        /// not count.
        /// </summary>
        bool IMatchPlayer.Swimming => !State.Out && State.Motion.Swimming;
        /// <summary>
        /// A player who is out reports no liquid, so stale liquid state from before being put out
        /// is not seen by the rules.
        /// </summary>
        ushort IMatchPlayer.Liquid => State.Out ? (ushort)0 : InLiquid;
        double IMatchPlayer.Under => Room.UnderSeconds(UnderTicks);
        int IMatchPlayer.Points => Points;

        // What the world at the player's position does to this player's own body.
        Felt IMatchPlayer.Physics { get { Felt value = default; var p = State.OwnPhysics; Room.World.Feel(State.Motion.X, State.Motion.Y, State.Motion.Z, ref p, out value); return value; } }
        void IMatchPlayer.GivePoints(int n) => Room.GivePoints(this, n);
        bool IMatchPlayer.Become(string name) => Room.Become(this, name);
        /// <summary>
        /// An index outside the loaded character definitions, including the default -1, reads as
        /// null rather than throwing.
        /// </summary>
        string IMatchPlayer.Character =>
            Character >= 0 && Character < Room.Defs.CharacterDefs.Count ? Room.Defs.CharacterDefs[Character].Name : null;
        double IMatchPlayer.Attribute(string name) => Room.AttributeOf(this, name);
        void IMatchPlayer.ChangeAttribute(string name, double x, bool set) => Room.ChangeAttribute(this, name, x, set);
        void IMatchPlayer.AttributeFor(string name, double x, double seconds) => Room.AttributeFor(this, name, x, seconds);
        /// <summary>
        /// A null name or a condition never set reads as 0; reading never adds an entry.
        /// </summary>
        double IMatchPlayer.Condition(string name) => name != null && Conditions.TryGetValue(name, out var value) ? value : 0;
        void IMatchPlayer.SetCondition(string name, double value) => Room.SetCondition(this, name, value);
        IReadOnlyDictionary<string, double> IMatchPlayer.Conditions => Conditions;
        int IMatchPlayer.Has(byte item) => Room.Have(this, item);
        bool IMatchPlayer.Knows(int recipe) => Room.Knows(this, recipe);
        void IMatchPlayer.Learn(int recipe, bool learnt) => Room.Learn(this, recipe, learnt);
        void IMatchPlayer.OpenCraft(int station) => Room.OpenCraft(this, station, null, true);
        bool IMatchPlayer.LightOn
        {
            // The stored flag is the inverse, so a new session starts with its light on.
            get => !LightOff;
            // The setter goes through the room rather than changing LightOff here, so the room can
            // act on the switch.
            set => Room.SwitchLight(this, value);
        }

        void IMatchPlayer.SetOwnLight(MovingLight light) => Room.SetOwnLight(this, light);

        /// <summary>
        /// OnPlatform stores the platform index plus one, with 0 meaning none, so the rules see -1
        /// both for no platform and for a player who is out.
        /// </summary>
        int IMatchPlayer.Platform => State.Out ? -1 : State.Motion.OnPlatform - 1;

        bool IMatchPlayer.Ride(IMatchAnimal animal, int seat) =>
            animal is Animal made && Room.Mount(this, made, seat, byRules: true);
        void IMatchPlayer.Dismount() => Room.Dismount(this, "rules", 0);
        IMatchAnimal IMatchPlayer.Riding =>
            State.Ride.Riding ? Room.AnimalById(State.Ride.Mount) : null;
        /// <summary>
        /// A seat is reported only while riding; otherwise -1.
        /// </summary>
        int IMatchPlayer.Seat => State.Ride.Riding ? State.Ride.Seat : -1;

        Memory IMatchPlayer.Memory => Remembered;

        /// <summary>
        /// The account name is the key once logged in; before that the display name is used with a
        /// "name:" prefix, so a guest called "bob" keys as "name:bob" and cannot collide with an
        /// account named "bob".
        /// </summary>
        public string Key => string.IsNullOrEmpty(Account) ? "name:" + Name : Account;
        void IMatchPlayer.SetSound(SoundKind kind, string name) => Room.SetOwnSound(this, kind, name);
        string IMatchPlayer.Look => Room.LookName(this);
        void IMatchPlayer.SetLook(string look) => Room.SetLook(this, look);
        uint IMatchPlayer.Tint => Tint;
        void IMatchPlayer.Mark(int rgb) => Room.MarkPlayer(this, rgb);
        bool IMatchPlayer.NameHidden => NameHidden;
        void IMatchPlayer.HideName(bool hidden) => Room.HideName(this, hidden);
        bool IMatchPlayer.Hidden => Hidden;
        void IMatchPlayer.Hide(bool hidden) => Room.HidePlayer(this, hidden);
        /// <summary>
        /// AttackSpeed is held as a 16.16 fixed-point offset from 1, so 65536 is added first: a
        /// stored 0 reads as 1.0 and a stored 32768 reads as 1.5.
        /// </summary>
        double IMatchPlayer.AttackSpeed => Core.Fix.ToFloat(65536 + State.AttackSpeed);
        void IMatchPlayer.SetAttackSpeed(double factor) => Room.SetAttackSpeed(this, factor);

        // The hands the next blow wears.
        ItemDef IMatchPlayer.Fist => State.Fist;
        void IMatchPlayer.SetFist(ItemDef fist) => Room.SetFist(this, fist);
    }
}
