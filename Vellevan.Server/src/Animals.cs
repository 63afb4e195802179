using System;
using System.Collections.Generic;
using Vellevan.Api;
using Vellevan.Core;

namespace Vellevan.Server
{
/// <summary>
/// A creature in the room. The whole animal state across a room, in the one array
/// every room calls <c>Mobs</c>, the name a modder would expect, and the
/// mutations the tick and the veterinarian make are the <c>IServerEffects</c> the
/// engine guarantees (spec/12.modders-platform.md §15). This class is the
/// animal, in the form the room keeps it; <c>PlayerClass</c> is what a player is
/// in the room, and the two share nothing because a player and a creature have
/// nothing in common.
/// </summary>
public sealed class Animal : IMatchAnimal
{
	/// <summary>The room the animal is in; set when it is added, never changed.</summary>
	public Room Room;

	public ushort Id;
	public int Kind;

	/// <summary>
	/// What this creature is, owned because <c>Become</c> lets a match change a
	/// creature mid-life and two rooms must not see one another's changes through
	/// a shared definition (spec/12.modders-platform.md §27).
	/// </summary>
	public AnimalDef Def;
	public MotionState Motion;

	/// <summary>Body yaw in the protocol's angle (<c>0..4095</c>, north at 0).</summary>
	public ushort Yaw;

	/// <summary>A taken animal is gone, its slot free; its key stays because its place in the world save is unknown from here.</summary>
	public bool Gone;

	/// <summary>
	/// Out of the world, not out of the room: the save has this animal, and a
	/// vanished animal was saved without because it was in nobody's sight
	/// (spec/16.world-save.md §57).
	/// </summary>
	public bool Wild;

	/// <summary>The activated piece this animal walked out of, or 0; what a vanished animal returns through.</summary>
	public long WildPiece;

	public uint Born;
	public Session Carrier;
	public uint Tint;

	/// <summary>Flinches drawn so far; when they pass the kind's <c>TameAfter</c>, the creature is tame. 255 is the uncatchable.</summary>
	public byte Flinches;

	/// <summary>Calls heard so far; past <c>CallTameAfter</c>, one call tames what the flinching could not.</summary>
	public byte Calls;

	/// <summary>Lights put out so far; one is the room's, more are this creature's.</summary>
	public byte LightsOff;

	/// <summary>Health now, in the kind's units (spec/12.modders-platform.md §15); for a kind without one this is unused.</summary>
	public double Health;

	public uint StruckAt;
	public uint CalledAt;

	/// <summary>Aloft now, whether it flies of itself or is carried up; read by the clients that animate and by the flyer that will not take one that is not.</summary>
	public bool Flying;

	/// <summary>Keeps the landing speed until it touches down, then the speed is the walk's.</summary>
	public bool Landing;

	/// <summary>The height the set says, where flying is in it (spec/12.modders-platform.md §36); carried up on a throw the way the yaw is not.</summary>
	public int Height;

	/// <summary>The height the hold last asked for, where flying is in it (spec/12.modders-platform.md §36); <c>FlightYLimit</c> is the only bound on it, the way growth and life are what bound the ground.</summary>
	public long WantY;

	/// <summary>How far ahead of the body the hold last asked for, where flying is in it (spec/12.modders-platform.md §36,37); negative asks the writer to leave the target where it stands across it. The height here is <c>WantY</c>, the one sized in blocks, the way ground writes it.</summary>
	public int WantAhead;

	/// <summary>The hold's speed, where flying is in it (spec/12.modders-platform.md §36); 0 leaves the body its own, <c>ANIMAL_FLY_SPEED</c> when nothing of the room's is in it the way the ground is.</summary>
	public uint WantAt;

	/// <summary>The fixed point the hold last asked to hold flight over, where flying is in it (spec/12.modders-platform.md §36); the hold the ground has none of.</summary>
	public bool HoverSet;

	/// <summary>Whether the hover is a standing order to hold at all, the bit the protocol sends.</summary>
	public bool HoverThere;

	/// <summary>Where to hold, given in eighths of a block the way the animal's place is, so a view holds a fixed point the way it holds a wandering one (spec/06.rooms.md §15).</summary>
	public long HoverX;
	public long HoverY;
	public long HoverZ;

	/// <summary>The player being dropped on, where swooping is in it (spec/12.modders-platform.md §37); the swoop the ground has no word for.</summary>
	public Session SwoopPlayer;

	/// <summary>The creature being dropped on, where swooping is in it (spec/12.modders-platform.md §37), the one spot a swoop gives and the air-pocket guard its hitting needs.</summary>
	public Animal SwoopAnimal;

	/// <summary>The tick the swoop runs until (spec/12.modders-platform.md §37); the swoop has no stopping place, so the time it winds itself up is what ends it.</summary>
	public uint SwoopUntil;

	public bool Climbing;
	public long ClimbedY;
	public uint ClimbedUntil;
	public bool Asleep;
	public uint SleepUntil;
	public AnimalMove Move;

	/// <summary>A player told this creature where to go and it has not been in the air since; what the chase-the-player wander keeps checking (spec/06.rooms.md §19a).</summary>
	public bool Told;

	/// <summary>Who this creature is going to, where going is being told somewhere (spec/12.modders-platform.md §36); cleared when the place arrives.</summary>
	public Session ToPlayer;

	/// <summary>What this creature is going to, where going is being told (spec/12.modders-platform.md §36); a direct reference, so the way to it is never asked of anyone else.</summary>
	public Animal ToAnimal;

	/// <summary>The place it was told in directly, where it was (spec/12.modders-platform.md §36); a view reads it through the state. Given in steps of an eighth block, the way ground details are, so a view is never asked to be precise about what a behaviour was not.</summary>
	public long ToX;
	public long ToY;
	public long ToZ;

	/// <summary>Where going is told from (spec/12.modders-platform.md §36), a nearby object's distance away; what the tick measures against to know whether it has got there, and so a taller object the higher.</summary>
	public int Distance;

	/// <summary>The wander's home in whole blocks (spec/12.modders-platform.md §36); carried rather than read off <c>Walk</c>, which every call of wander puts back where it is.</summary>
	public long HomeX;
	public long HomeZ;
	public int HomeRadius;

	public int Walk;
	public int Run;

	/// <summary>
	/// The goal speed the way this creature was told (spec/12.modders-platform.md
	/// §36), where that is running but the wander knows of none: running unless
	/// the wander said walking.
	/// </summary>
	public int GoSpeed;

	/// <summary>A jump the wander asked for and the way is owed; held in the tick's own terms, not the door's.</summary>
	public bool JumpAsked;

	/// <summary>
	/// The step the way to where this creature is aimed has reached (spec/06.rooms.md
	/// §14b); -1 where there is no way. The way says which step to go nowhither
	/// toward, so being here is not what finishes it (spec/12.modders-platform.md §36).
	/// </summary>
	public int WayAt;

	/// <summary>The cell the way was computed for, None where there is none.</summary>
	public Cell WayGoal;
	public bool WayThere;
	public uint PlanAt;
	public uint WaitUntil;
	public bool SetOff;

	/// <summary>How near the nearest thing was at the last measure, how near it is now (spec/12.modders-platform.md §36); what <c>Closer</c> is told of.</summary>
	public long Nearest;
	public uint NearestAt;

	/// <summary>Held walking past where its way pointed until this tick, so an avoidance past a corner of something is not walked back across it.</summary>
	public uint BumpedUntil;

	/// <summary>When the way first lost the step it wants and has not got it back, 0 where it is; what the tick gives up after, so a brick that has settled where the old way went through it does not leave this standing there forever.</summary>
	public uint BlockedSince;

	/// <summary>Whether the way just used put the next step out of reach, and every push since; what the tick stops going with once pushing has cost what a push is good for (spec/06.rooms.md §19b), so a hard wall does not leave it shoving at it forever (spec/12.modders-platform.md §37).</summary>
	public bool Going;

	/// <summary>The body yaw the body was held under the last tick; a push a body could not go (spec/06.rooms.md §19b).</summary>
	public ushort GoingYaw;

	/// <summary>
	/// Where the start of the way that can no longer be followed has been pushed to
	/// (spec/06.rooms.md §19a): the push moves the way rather than replanning it,
	/// the reading of <c>sm_bring</c> in the scenario, which is the way the wander
	/// gets from here to the player when the ground between them is a wall. The
	/// shortened way from there rather than the whole one, so a wall in the middle
	/// of that way is not still there.
	/// </summary>
	public long StretchX;
	public long StretchZ;
	public int StretchLength;

	/// <summary>Flying back to <c>Homeward</c> rather than to the end of its way, where this came from being thrown off the world the animal lives in (spec/12.modders-platform.md §37); what answers over a home the a host gave it and the one wander gave it.</summary>
	public bool Homeward;

	public Knock Knock;
	public uint ThinkAt;
	public readonly Session.Spot[] Trail = new Session.Spot[64];
	public readonly Dictionary<byte, uint> HarmedAt = new Dictionary<byte, uint>();
	public readonly List<Cell> Way = new List<Cell>();
	public int FleeWay = -1;
	public int BlockedWay = -1;
	public readonly List<byte> Touching = new List<byte>();
	public int DoingTold = -1;
	public readonly Dictionary<byte, uint> KickedAt = new Dictionary<byte, uint>();

	/// <summary>Where the water is, per zone, read once when the room is built; an animal swims in every filling of a kind's water that is enough of one and out of the rest, and the spot it is at now is one zone down or none (spec/09.biomes.md §18, spec/12.modders-platform.md §36).</summary>
	public bool[] InZone;

	/// <summary>The liquid it is under now, or none; what "in deep water" asks.</summary>
	public ushort InLiquid;

	/// <summary>Ticks under its head in a way that does it harm (spec/12.modders-platform.md §36), counted so the creature's own body is not asked what a second is of them.</summary>
	public int UnderTicks;

	/// <summary>The tick the animal's air is out at and it has not been to the surface since; 0 is the creature that breathes nothing or is breathing.</summary>
	public uint ShoreAt;

	/// <summary>When it was held there for a reason, so that the being dry does not put it walking while there is a reason to lie still.</summary>
	public uint DoingToldAt;

	/// <summary>Pushes against a wall or another animal since the way was last worked out, which counts fruitless ones (spec/06.rooms.md §19b); the way from here is never worked out again till a stood push asks for one, the reading of <c>sm_follow</c> in the scenario.</summary>
	public uint PushesSince;

	/// <summary>What of the zero push-today limit is left.</summary>
	public int PushesCounted;

	/// <summary>A current the push and the swim are pushing with, held bits of the sixteen directions (spec/06.rooms.md §15).</summary>
	public byte Right;
	public byte Left;

	/// <summary>What is on the creature's back (spec/12.modders-platform.md §37), the seats a kind gives it; the occupants and the couplings live on the Room, which is the one place that moves every one of them.</summary>
	public Session[] Riders;
	public RideRule Tuned;
	public RideState Coast;
	public uint ShotReadyAt;
	public uint ShootsAt;

	/// <summary>What is in hand to draw, an index into the kind's <c>Items</c> list (spec/12.modders-platform.md §36), and the swing's reach limit when that item is heavier than the kind's hands; a kind without any gets the hands and no limit.</summary>
	public byte Attacks;

	/// <summary>The item drawn, an index into the kind's <c>Items</c> list (spec/12.modders-platform.md §36), 255 where the hands are what strikes; the hand a strike costs, the way the player's <c>HandUsed</c> is.</summary>
	public byte Attack;

	/// <summary>The reach limit the drawn item costs the swing, in the units the player's tool reach is in, or 0 where the hands' limit is what applies.</summary>
	public int AttackRow;

	public uint AttackedAt;
	public uint DrawnAt;

	/// <summary>What it remembers and loses by the room's own clock (spec/12.modders-platform.md §28).</summary>
	public Memory Memory;

	/// <summary>How full each meter the kind has is; the kind's own meters to start with (spec/12.modders-platform.md §36), which is what an animal the world made already is.</summary>
	public int[] Meter;

	/// <summary>How a meter's declared drain is done instead, the ones a room tunes (spec/12.modders-platform.md §36); a nameless one to start with.</summary>
	public MeterRule[] TunedMeters;

	public ushort MeterStill;
	public byte MeterTick;

	/// <summary>The kind's effect state being played, one more than its index, 0 where none is (spec/13.entities.md §18).</summary>
	public int Playing;
	public uint PlayedAt;
	public byte Rounds;
	public uint PlaysSince;
	public int PlaysCounted;

	/// <summary>Where to hold a carried creature (spec/11.animals.md §9), whole blocks, or the move's toward and whether it touched down (spec/12.modders-platform.md §37): the thrower at an eighth of a block, the protocol's own unit, at the throw and while it flies up, the clients interpolate between this reading rather than carry a throw's own table (spec/11.animals.md §13); a creature the kind says stays its own height is held where it was thrown and stayed.</summary>
	public long HeldX;
	public long HeldY;
	public long HeldZ;

	/// <summary>The moving thing the creature is on, and where the tick moved it (spec/12.modders-platform.md §37): a still creature differs from these and is tracked, a creature on itself does, and a thing that stops under it is read and nudged again.</summary>
	public BodyStateDef Situated;
	public uint SituatedAt;

	/// <summary>The creature's current form, the state the clients animate from: where it is, which way it is turned and whether it is upright on something, on which a lying one does not stand (spec/13.entities.md §8a).</summary>
	public AnimalState State {
		get
		{
			// Built fresh on every read, so a caller holds a copy of the state at that moment;
			// changing the copy does not change the animal.
			AnimalState st = new AnimalState
			{
				Id = Id,
				Kind = Kind,
				X = Motion.X,
				Y = Motion.Y,
				Z = Motion.Z,
				Yaw = Yaw,
				Grounded = Motion.Grounded,
				Carrier = Carrier != null ? Carrier.Id : (byte) 255,
				Tint = Tint,
				Flinches = Flinches,
				Calls = Calls,
				Asleep = Asleep,
				Doing = Move,
				Flying = Flying,
				Playing = Playing,
				PlayedAt = (uint) (Playing > 0 ? (int) PlayedAt : 0),
				Rounds = Playing > 0 ? Rounds : (byte) 0,
				PlayAim = Playing > 0 ? PlayAim : default(EffectAim),
				Right = Right,
				Left = Left,
				Attacks = Attacks,
				Attack = Attack,
				DrawnAt = DrawnAt,
				HealthBar = Room.AnimalHealthBar(this),
				LightsOff = LightsOff
			};
			return st;
		}
	}

	// Vellevan.Api.IMatchAnimal.
	ushort IMatchAnimal.Id => Id;
	int IMatchAnimal.Kind => Kind;
	bool IMatchAnimal.Gone => Gone;
	long IMatchAnimal.X => Motion.X;
	long IMatchAnimal.Y => Motion.Y;
	long IMatchAnimal.Z => Motion.Z;
	AnimalMove IMatchAnimal.Move => Move;
	bool IMatchAnimal.Told => Told;
	int IMatchAnimal.Walk => Walk;
	int IMatchAnimal.Run => Run;
	void IMatchAnimal.Stand() => Room.TellAnimal(this, AnimalMove.Stand, default(AnimalAim), 0);
	void IMatchAnimal.Wander(long x, long z, int radius) => Room.TellAnimal(this, AnimalMove.Wander, AnimalAim.At(x, 0, z), radius);
	void IMatchAnimal.Flee(AnimalAim from) => Room.TellAnimal(this, AnimalMove.Flee, from, 0);
	void IMatchAnimal.Follow(AnimalAim whom, int distance) => Room.TellAnimal(this, AnimalMove.Follow, whom, distance);
	void IMatchAnimal.Go(AnimalAim to, int speed) => Room.TellAnimal(this, AnimalMove.Go, to, speed);
	void IMatchAnimal.Free() => Room.FreeAnimal(this);
	void IMatchAnimal.Jump() => Room.JumpAnimal(this);
	void IMatchAnimal.MoveTo(long x, long y, long z) => Room.MoveAnimal(this, x, y, z);
	void IMatchAnimal.SetSpeed(int walk, int run) => Room.SetAnimalSpeed(this, walk, run);
	void IMatchAnimal.Remove() => Room.RemoveAnimal(this);

	/// <summary>
	/// A kind with no health of its own reports -1, so a match can tell "no health" apart from a
	/// dead animal at 0.
	/// </summary>
	double IMatchAnimal.Health => Def.Health > 0 ? Health : -1;
	/// <summary>
	/// A player that is not a Session arrives as null, so the harm is dealt as if nobody caused it.
	/// </summary>
	void IMatchAnimal.Hurt(double amount, IMatchPlayer by) => Room.HurtAnimal(this, amount, by as Session);
	void IMatchAnimal.Heal(double amount) => Room.HealAnimal(this, amount);

	IMatchPlayer IMatchAnimal.Carrier => Carrier;
	void IMatchAnimal.Become(int kind) => Room.BecomeAnimal(this, kind);
	uint IMatchAnimal.Tint => Tint;
	void IMatchAnimal.Mark(int rgb) => Room.MarkAnimal(this, rgb);
	void IMatchAnimal.Lights(int n, bool on) => Room.SwitchAnimalLight(this, n, on);
	void IMatchAnimal.Call() => Room.CallAnimal(this);

	bool IMatchAnimal.Flying => Flying;
	void IMatchAnimal.Fly() => Room.FlyAnimal(this);
	void IMatchAnimal.Land() => Room.LandAnimal(this);
	void IMatchAnimal.Swoop(AnimalAim at) => Room.SwoopAnimal(this, at);
	void IMatchAnimal.SetHeight(int height) => Room.SetAnimalHeight(this, height);

	bool IMatchAnimal.Asleep => Asleep;
	void IMatchAnimal.Sleep(double seconds) => Room.SleepAnimal(this, seconds);
	void IMatchAnimal.Wake() => Room.WakeAnimal(this);

	/// <summary>
	/// A carried or gone animal never counts as swimming, whatever its motion last said.
	/// </summary>
	bool IMatchAnimal.Swimming => !Gone && Carrier == null && Motion.Swimming;
	/// <summary>
	/// 0 means no liquid, and it is also what a gone or carried animal reports.
	/// </summary>
	ushort IMatchAnimal.Liquid => Gone || Carrier != null ? (ushort) 0 : InLiquid;
	double IMatchAnimal.Under => Room.UnderSeconds(UnderTicks);
	string IMatchAnimal.StateName => Gone ? null : Room.StateName(this);
	/// <summary>
	/// A carried or gone animal reports 0 movement, so a match does not read the carrier's speed as
	/// the animal's own.
	/// </summary>
	double IMatchAnimal.Moving => Gone || Carrier != null ? 0 : (double) Motion.Across;
	/// <summary>
	/// The y given here is never passed on; only x, z, strength and lift reach the room.
	/// </summary>
	void IMatchAnimal.Push(long x, long y, long z, double strength, double lift) => Room.PushAnimal(this, x, z, strength, lift);

	void IMatchAnimal.SetFight(AnimalFight what, double value) => Room.SetAnimalFight(this, what, value);
	/// <summary>
	/// Any value other than Accuracy or Dodge falls through to the aim.
	/// </summary>
	double IMatchAnimal.Fight(AnimalFight what) => what == AnimalFight.Accuracy ? Room.AccuracyOf(this) : what == AnimalFight.Dodge ? Room.DodgeOf(this) : Room.AimOf(this);
	void IMatchAnimal.Feed(int item) => Room.FeedByRules(this, item);
	Memory IMatchAnimal.Memory => Memory;

	double IMatchAnimal.Meter(string name) => Room.MeterOf(this, name);
	void IMatchAnimal.SetMeter(string name, double value) => Room.SetMeter(this, name, value);
	void IMatchAnimal.TuneMeter(string name, MeterRule rule) => Room.TuneMeter(this, name, rule);
	MeterRule IMatchAnimal.MeterRuleOf(string name) => Room.MeterRuleOf(this, name);

	/// <summary>The current own accuracy; -1 where the match is using the kind's.</summary>
	public double OwnAccuracy = -1;

	/// <summary>The current own dodge; -1 where the match is using the kind's.</summary>
	public double OwnDodge = -1;

	/// <summary>The current own aim; -1 where the match is using the kind's.</summary>
	public double OwnAim = -1;

	/// <summary>
	/// What the kind's effect is played as now (spec/13.entities.md §18); gone
	/// where none is being played. A room can change it through
	/// <c>AnimalState.PlayAim</c>; every change is made through <c>SetPlay</c>, so
	/// the bits are never asked again.
	/// </summary>
	public EffectAim PlayAim = EffectAim.Ahead;

	/// <summary>Stored as -1 when absent.</summary>
	public long PlayHeard = -1;

	/// <summary>Stored as -1 when absent.</summary>
	public long SituatedHeard = -1;

	/// <summary>
	/// Playing holds the index plus one, so 0 (nothing playing) comes out as -1 here, and so does a
	/// gone animal.
	/// </summary>
	int IMatchAnimal.Playing => Gone ? -1 : Playing - 1;
	bool IMatchAnimal.Play(int state, int rounds) => Room.PlayAnimal(this, state, rounds);

	/// <summary>Who is on it now (spec/12.modders-platform.md §38).</summary>
	public bool Ridden
	{
		get
		{
			// A kind with no seats has a null array, which counts as not ridden.
			if (Riders == null) return false;
			foreach (Session s in Riders) if (s != null) return true;
			return false;
		}
	}

	IReadOnlyList<IMatchPlayer> IMatchAnimal.Riders
		=> Riders == null ? Array.Empty<IMatchPlayer>() : Array.ConvertAll(Riders, r => (IMatchPlayer) r);
	IMatchPlayer IMatchAnimal.Driver => Room.DriverOf(this);
	void IMatchAnimal.ThrowOff(double strength) => Room.ThrowOff(this, strength);
	void IMatchAnimal.TuneRiding(RideRule rule) => Room.TuneRiding(this, rule);
	RideRule IMatchAnimal.Ride => Room.RideOf(this);
}

/// <summary>A lasting effect aimed from a player, a creature or a place toward another, with the ticks it began and ends at.</summary>
public sealed class AimedLasting
{
	public byte Serial;
	public int Kind;
	public Session FromPlayer;
	public Animal FromAnimal;
	public long FromX;
	public long FromY;
	public long FromZ;
	public Session TowardPlayer;
	public Animal TowardAnimal;
	public bool Ahead;
	public long TowardX;
	public long TowardY;
	public long TowardZ;
	public uint Began;
	public uint Ends;
}
}
