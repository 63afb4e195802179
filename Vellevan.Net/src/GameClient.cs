/*
 * Keeps a client's copy of a networked game in step with a server, using LiteNetLib for transport.
 * Connect sends the join request; Poll hands arriving welcome, op, snapshot, roster and event
 * messages to the readers, which fill the world, other players, animals, arrows and capped event
 * queues that callers empty with the Take methods. Step predicts the own player one tick ahead
 * from each input, guesses block edits at once and sends recent inputs; snapshots then replay
 * unacknowledged inputs from the input and prediction rings and undo guesses the server did not
 * confirm. AdvanceRender keeps RenderTick a little behind ServerTick so other players, animals and
 * platforms are drawn blended between received states. Feed reports bodies to ClientRules as they
 * come into sight, change and go, diffing against what it last reported.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using LiteNetLib;
using LiteNetLib.Utils;
using Vellevan.Api;
using Vellevan.Core;

namespace Vellevan.Net
{
    /// <summary>
    /// LiteNetLib calls the On methods below from inside PollEvents, so every message is read on
    /// the thread that calls Poll.
    /// </summary>
    public sealed class GameClient : INetEventListener
    {
        /// <summary>
        /// Script rules that Feed reports bodies to; null means no rules are running. EndRules
        /// stops them and forgets what they were told.
        /// </summary>
        public ClientRules Rules;
        /// <summary>
        /// An animal is first reported when it is within this many blocks of the own player, and
        /// only leaves once it is beyond AnimalLeave, so one hovering near the edge is not seen and
        /// gone over and over.
        /// </summary>
        public const double AnimalReach = 64.0;
        public const double AnimalLeave = 72.0;
        /// <summary>
        /// Seconds between animal sweeps in Feed, measured in the same clock as its now argument.
        /// </summary>
        public const double AnimalLookEvery = 0.25;
        /// <summary>
        /// What each body looked like when last reported to the rules. A key here means the rules
        /// were told Seen and have not yet been told Gone.
        /// </summary>
        private readonly Dictionary<BodyRef, Told> told = new();
        /// <summary>
        /// Bodies to report as gone, rebuilt on each Feed call and removed only after all feeding
        /// is done.
        /// </summary>
        private readonly List<BodyRef> going = new();
        /// <summary>
        /// Time of the next animal sweep; 0 after EndRules, so the next Feed sweeps at once.
        /// </summary>
        private double nextAnimalLook;

        /// <summary>
        /// Size of the input and prediction rings, both indexed by Seq % Ring. A snapshot can only
        /// be replayed from when its ack is fewer than this many inputs behind Seq.
        /// </summary>
        private const int Ring = 512;
        private NetManager net;
        private NetPeer server;
        /// <summary>
        /// The own player's predicted state, overwritten with the server's truth and replayed
        /// forward in Reconcile.
        /// </summary>
        public PlayerState State;
        public Action<string> Trace;
        /// <summary>
        /// Optional lookup from a control number to the text of its bound key, used by ControlShown
        /// before the defined default key.
        /// </summary>
        public Func<int, string> ControlKey;

        /// <summary>
        /// Fills the list with every body the rules know of: the own player first when known, then
        /// other players, then animals, each group in dictionary order. The list is cleared first,
        /// so the caller can reuse it.
        /// </summary>
        public void ScriptSees(List<BodyRef> into)
        {
            into.Clear();

            // Itself first, every time.
            var me = BodyRef.Player(Id);
            if (told.ContainsKey(me))
                into.Add(me);

            foreach (var pair in told)
                if (pair.Key.IsPlayer && !pair.Key.Equals(me))
                    into.Add(pair.Key);
            foreach (var pair in told)
                if (pair.Key.IsAnimal)
                    into.Add(pair.Key);
        }

        /// <summary>
        /// True while the rules have been told this body is seen and not yet told it is gone.
        /// </summary>
        public bool ScriptSees(BodyRef body) => told.ContainsKey(body);

        /// <summary>
        /// Reports one round of changes to the rules. Players are looked at on every call, animals
        /// at most once per AnimalLookEvery, and removals come last. Any callback may stop the
        /// rules, so later steps check Stopped.
        /// </summary>
        public void Feed(double now)
        {
            var rules = Rules;
            // Nothing is reported until joined with a world and running rules.
            if (rules == null || rules.Stopped || !Joined || World == null)
                return;
            FeedOne(rules, BodyRef.Player(Id), now);
            foreach (var pair in Others)
                FeedOne(rules, BodyRef.Player(pair.Key), now);

            // Others is rebuilt by each snapshot, so a player the rules know of who is missing
            // from it has left sight and is queued to go.
            going.Clear();
            foreach (var pair in told)
                if (pair.Key.IsPlayer && pair.Key.Id != Id && !Others.ContainsKey((byte)pair.Key.Id))
                    going.Add(pair.Key);

            if (now >= nextAnimalLook)
            {
                // The next sweep is set from now, not from the last one, so time missed by a slow
                // caller is not caught up with a burst of sweeps.
                nextAnimalLook = now + AnimalLookEvery;
                FeedAnimals(rules, now);
            }

            // Each removal is dropped from told before Gone is called, so ScriptSees already
            // answers false inside the callback.
            foreach (var body in going)
            {
                told.Remove(body);
                rules.Gone(body);
                if (rules.Stopped)
                    return;
            }
        }

        /// <summary>
        /// Stops and drops the rules, and forgets every body reported, so new rules start by seeing
        /// everything afresh.
        /// </summary>
        public void EndRules()
        {
            Rules?.Stop();
            Rules = null;
            told.Clear();
            nextAnimalLook = 0;
        }

        /// <summary>
        /// The last reported values FeedOne compares a fresh look against; only fields that differ
        /// are reported.
        /// </summary>
        class Told
        {
            /// <summary>
            /// One bit per control, bit i set while control i is held.
            /// </summary>
            public int Controls;
            public bool Floating, Grounded, Swimming, Sneaking, Flying, Asleep;
            public int Holding;
            public ushort Riding;
        }

        /// <summary>
        /// Sweeps the known animals, feeding those in reach and queuing the rest as gone when they
        /// were known. Distances are taken from the own predicted position, not the smoothed one.
        /// </summary>
        void FeedAnimals(ClientRules rules, double now)
        {
            // Reach limits in 16.16 fixed point, the units positions are kept in: 64 blocks is
            // 4194304 and 72 blocks is 4718592.
            long enter = (long)(AnimalReach * (1 << 16)), leave = (long)(AnimalLeave * (1 << 16));
            var my = State.Motion;
            foreach (var pair in Animals)
            {
                // An animal with no shown state is neither fed nor queued here.
                if (!AnimalNow(pair.Key, out var animal))
                    continue;
                // Widened to long before squaring, so large coordinates do not overflow the sum.
                long dx = animal.X - my.X, dz = animal.Z - my.Z, dy = animal.Y - my.Y;
                double reach = Math.Sqrt((double)dx * dx + (double)dy * dy + (double)dz * dz);
                var body = BodyRef.Animal(pair.Key);
                bool there = told.ContainsKey(body);
                // The limit depends on whether the animal is already known: one 70 blocks away
                // stays if known (70 <= 72) but is not yet seen if new (70 > 64).
                if (there ? reach <= leave : reach <= enter)
                    FeedOne(rules, body, now);
                else if (there)
                    going.Add(body);
                // A callback from FeedOne may have stopped the rules; nothing more is reported
                // then.
                if (rules.Stopped)
                    return;
            }
            // Animals the server has removed altogether are queued too, unless already queued for
            // being out of reach.
            foreach (var pair in told)
                if (pair.Key.IsAnimal && !Animals.ContainsKey(pair.Key.Id) && !going.Contains(pair.Key))
                    going.Add(pair.Key);
        }

        /// <summary>
        /// Reports one body. On first sight it records everything and sends Seen plus a press for
        /// each held control; afterwards it sends only what differs from the record. If LookAt
        /// fails, nothing is sent and the body is not queued to go.
        /// </summary>
        void FeedOne(ClientRules rules, BodyRef body, double now)
        {
            if (rules.Stopped || !LookAt(body, out var look))
                return;
            if (!told.TryGetValue(body, out var was))
            {
                // The record is stored before Seen is called, so ScriptSees(body) already answers
                // true inside the callback.
                told[body] = was = new Told
                {
                    Controls = look.Controls, Floating = look.Floating, Grounded = look.Grounded,
                    Swimming = look.Swimming, Sneaking = look.Sneaking, Flying = look.Flying,
                    Asleep = look.Asleep, Holding = look.Holding, Riding = look.Riding
                };
                rules.Seen(body);
                // Only held controls are reported on first sight; released ones are assumed.
                // Controls.Told bounds how many bits are looked at.
                for (int i = 0; i < Controls.Told(Defs); i++)
                    if ((look.Controls & 1 << i) != 0)
                        rules.Control(body, 1 << i, true);
                return;
            }
            // XOR keeps only changed bits: was 0b0101 and now 0b0110 give 0b0011, so control 0 is
            // reported released and control 1 pressed.
            int bits = look.Controls ^ was.Controls;
            if (bits != 0)
            {
                was.Controls = look.Controls;
                for (int i = 0; i < Controls.Told(Defs); i++)
                    if ((bits & 1 << i) != 0)
                        rules.Control(body, 1 << i, (look.Controls & 1 << i) != 0);
            }
            // Players report floating, grounded, swimming, sneaking, flying, holding and riding;
            // animals report only flying and asleep.
            if (body.IsPlayer)
            {
                Change(rules, body, BodyChange.Floating, look.Floating, ref was.Floating);
                Change(rules, body, BodyChange.Grounded, look.Grounded, ref was.Grounded);
                Change(rules, body, BodyChange.Swimming, look.Swimming, ref was.Swimming);
                Change(rules, body, BodyChange.Sneaking, look.Sneaking, ref was.Sneaking);
                Change(rules, body, BodyChange.Flying, look.Flying, ref was.Flying);
                // Holding and riding pass the new value first and the old one second, and the
                // record is updated even when the rules do not listen for that change.
                if (look.Holding != was.Holding)
                {
                    int from = was.Holding;
                    was.Holding = look.Holding;
                    if (rules.Hears(BodyChange.Holding))
                        rules.Changed(body, BodyChange.Holding, look.Holding, from);
                }
                if (look.Riding != was.Riding)
                {
                    ushort from = was.Riding;
                    was.Riding = look.Riding;
                    if (rules.Hears(BodyChange.Riding))
                        rules.Changed(body, BodyChange.Riding, look.Riding, from);
                }
            }
            else
            {
                Change(rules, body, BodyChange.Flying, look.Flying, ref was.Flying);
                Change(rules, body, BodyChange.Asleep, look.Asleep, ref was.Asleep);
            }
        }

        /// <summary>
        /// Updates the record whether or not the rules listen, so a change nobody heard is never
        /// reported later as if new. Booleans are sent as 1 and 0, with the old value opposite the
        /// new.
        /// </summary>
        static void Change(ClientRules rules, BodyRef body, BodyChange change, bool now, ref bool told)
        {
            if (now == told)
                return;
            told = now;
            if (rules.Hears(change))
                rules.Changed(body, change, now ? 1 : 0, now ? 0 : 1);
        }

        /// <summary>
        /// Builds what the rules can see of a body: position in blocks, facing, height, team,
        /// controls, speed and the forces felt where it stands. Team, Kind and Driver start at -1
        /// for unknown. Returns false when there is no world or definitions, or the body has no
        /// state.
        /// </summary>
        public bool LookAt(BodyRef body, out BodyLook look)
        {
            look = new BodyLook { Team = -1, Kind = -1, Driver = -1 };
            if (World == null || Defs == null)
                return false;
            if (body.IsPlayer)
            {
                byte id = (byte)body.Id;
                // The own player is read from the predicted state rather than from a snapshot.
                if (id == Id)
                    return LookAtMe(ref look);
                // Another player needs both a latest state and an interpolated sample; either
                // missing gives false.
                if (!Others.TryGetValue(id, out var s) || !SampleOther(id, out var at, out float yaw,
                    out _, out _, out _))
                    return false;
                look.X = at.X;
                look.Y = at.Y;
                look.Z = at.Z;
                // The sampled yaw in degrees goes back to the 4096-step circle first: 90 degrees
                // gives 1024 steps.
                look.Facing = Breath.Degrees((int)Math.Round(yaw * 4096f / 360f));
                // Player height comes from the shared tuning in 16.16, the same for every player.
                look.Height = Defs.Tuning.Height / 65536.0;
                look.Team = TeamOf(id);
                look.Controls = s.Controls;
                look.Grounded = s.Grounded;
                look.Sneaking = s.Sneaking;
                look.Swimming = s.Swimming;
                look.Flying = s.Flying;
                look.Holding = s.Item;
                look.Riding = s.Mount;
                // Driving means the player's seat is the mount's driver seat; DriverSeatOf gives
                // -1 when that seat cannot be found.
                look.Driving = s.Mount != 0 && s.Seat == DriverSeatOf(s.Mount);
                // Speed uses the last two received states, not the drawn position, so it is the
                // server's pace between snapshots.
                if (trails.TryGetValue(id, out var trail) && trail.Count >= 2)
                {
                    var a = trail[trail.Count - 2];
                    var b = trail[trail.Count - 1];
                    Speeds(b.State.X - a.State.X, b.State.Y - a.State.Y, b.State.Z - a.State.Z,
                        b.Tick - a.Tick, out look.Speed, out look.Moving);
                }
                // Forces are felt at the last received position with no own physics.
                Felt(s.X, s.Y, s.Z, BodyPhysics.None, ref look);
                return true;
            }
            // An animal needs both its entry and a shown state at the current render tick.
            if (!Animals.TryGetValue(body.Id, out var animal) || !AnimalNow(body.Id, out var shown))
                return false;
            look.Kind = shown.Kind;
            // Animal positions are 16.16 fixed-point integers; dividing by 65536 gives blocks.
            look.X = shown.X / 65536.0;
            look.Y = shown.Y / 65536.0;
            look.Z = shown.Z / 65536.0;
            look.Facing = Breath.Degrees(shown.Yaw);
            var def = shown.Kind >= 0 && shown.Kind < Defs.Animals.Count ? Defs.Animals[shown.Kind] : null;
            // An animal of unknown kind is given height 1.
            look.Height = def != null ? def.Height / 65536.0 : 1;
            look.Grounded = shown.Grounded;
            look.Flying = shown.Flying;
            look.Asleep = shown.Asleep;
            var steps = animal.Trail;
            if (steps.Count >= 2)
            {
                var a = steps[steps.Count - 2];
                var b = steps[steps.Count - 1];
                // Animal trail steps carry their tick in Id.
                Speeds(b.X - a.X, b.Y - a.Y, b.Z - a.Z, b.Id - a.Id, out look.Speed, out look.Moving);
            }
            // The driver is the own player when it drives this mount, else the first other player
            // found sitting in the mount's driver seat.
            if (State.Ride.Riding && State.Ride.Mount == body.Id && State.Ride.Drives)
                look.Driver = Id;
            else
                foreach (var pair in Others)
                    if (pair.Value.Mount == body.Id && pair.Value.Seat == DriverSeatOf(body.Id))
                    {
                        look.Driver = pair.Key;
                        break;
                    }
            Felt(shown.X, shown.Y, shown.Z, BodyPhysics.None, ref look);
            return true;
        }

        /// <summary>
        /// The own player's look, blended from ShownBefore towards State by ShownBlend clamped to
        /// 0..1, so it matches what is drawn between ticks. With was.X = 65536, me.X = 131072 and
        /// blend 0.25, X comes to 81920, or 1.25 blocks.
        /// </summary>
        bool LookAtMe(ref BodyLook look)
        {
            var me = State.Motion;
            var was = ShownBefore.Motion;
            float blend = Math.Max(0, Math.Min(1, ShownBlend));
            // A ShownBefore at the exact origin is taken as never set, and the current position is
            // used alone.
            bool both = blend < 1 && (was.X != 0 || was.Y != 0 || was.Z != 0);
            look.Me = true;
            look.X = (both ? was.X + (double)(me.X - was.X) * blend : me.X) / 65536.0;
            look.Y = (both ? was.Y + (double)(me.Y - was.Y) * blend : me.Y) / 65536.0;
            look.Z = (both ? was.Z + (double)(me.Z - was.Z) * blend : me.Z) / 65536.0;
            look.Facing = Breath.Degrees(State.Yaw);
            look.Height = Defs.Tuning.Height / 65536.0;
            look.Team = State.Team;
            // The newest input; with Seq 0 no input has been stepped yet, so controls and stick
            // read as zero.
            var input = inputs[Seq % Ring];
            look.Controls = Seq == 0 ? 0 : Controls.Of(input);
            // Stick axes are divided by 127, so a full push of 127 gives 1.
            look.StickX = Seq == 0 ? 0 : input.Move.MoveX / 127.0;
            look.StickZ = Seq == 0 ? 0 : input.Move.MoveZ / 127.0;
            // Speed is the length of UX, UY, UZ converted out of 16.16.
            look.Speed = Math.Sqrt((double)me.UX * me.UX + (double)me.UY * me.UY + (double)me.UZ * me.UZ) / 65536;
            look.Moving = me.Across;
            look.Grounded = me.Grounded;
            look.Swimming = me.Swimming;
            look.Sneaking = State.Sneaking;
            look.Flying = me.Flying;
            // Holding is 0 when there is no hotbar.
            look.Holding = State.Hotbar == null ? 0 : State.Hotbar.Item(State.Held);
            look.Riding = State.Ride.Riding ? State.Ride.Mount : (ushort)0;
            look.Driving = State.Ride.Riding && State.Ride.Drives;
            Felt(me.X, me.Y, me.Z, State.OwnPhysics, ref look);
            return true;
        }

        /// <summary>
        /// Asks the world what forces act at a fixed-point position and turns each from 16.16 into
        /// a double.
        /// </summary>
        void Felt(long x, long y, long z, in BodyPhysics own, ref BodyLook look)
        {
            Vellevan.Core.Felt felt = default;
            World.Feel(x, y, z, in own, out felt);
            look.Gravity = felt.Gravity / 65536.0;
            look.Drag = felt.Drag / 65536.0;
            look.Push = felt.Push / 65536.0;
            look.Ground = felt.Ground / 65536.0;
            look.Jump = felt.Jump / 65536.0;
            look.Floating = felt.Floating;
        }

        /// <summary>
        /// Speed and across-the-ground speed between two states in blocks per second. At TickRate
        /// 60, dx = 131072 over 30 ticks is 2 blocks in 0.5 s, so 4. Zero or negative ticks leave
        /// both at 0.
        /// </summary>
        void Speeds(long dx, long dy, long dz, long ticks, out double speed, out double moving)
        {
            speed = moving = 0;
            if (ticks <= 0)
                return;
            double s = (double)ticks / TickRate;
            speed = Math.Sqrt((double)dx * dx + (double)dy * dy + (double)dz * dz) / 65536 / s;
            moving = Math.Sqrt((double)dx * dx + (double)dz * dz) / 65536 / s;
        }

        /// <summary>
        /// Follows animal, kind, definition and figure to the figure's driver seat; any missing
        /// link gives -1.
        /// </summary>
        int DriverSeatOf(ushort animal)
        {
            if (!Animals.TryGetValue(animal, out var a))
                return -1;
            int kind = a.State.Kind;
            if (kind < 0 || kind >= Defs.Animals.Count)
                return -1;
            int figure = Defs.Animals[kind].Figure;
            return figure >= 0 && figure < Defs.Figures.Count ? Defs.Figures[figure].DriverSeat : -1;
        }

        /// <summary>
        /// Linear scan of the roster; -1 when the player is not listed.
        /// </summary>
        int TeamOf(byte id)
        {
            var list = Roster;
            for (int i = 0; i < list.Count; i++)
                if (list[i].Id == id)
                    return list[i].Team;
            return -1;
        }

        /// <summary>
        /// Counters of every sound message heard, including ones dropped by the caps below.
        /// </summary>
        public int RulesOnceHeard { get; private set; }
        public int RulesStartsHeard { get; private set; }
        public int RulesStopsHeard { get; private set; }
        /// <summary>
        /// Loops started by the rules, keyed by loop id; Start refuses new ids once 256 are held.
        /// </summary>
        public readonly Dictionary<int, RulesLoop> RulesLoops = new();
        public sealed class RulesLoop
        {
            public int Id;
            public string Name;
            public SoundAt At;
            public float Volume, Pitch, Reach, Seconds;
            /// <summary>
            /// Raised on each Set, so a player of the loop can tell its volume, pitch or seconds
            /// changed.
            /// </summary>
            public int Version;
        }
        /// <summary>
        /// One-shot sounds, at most 16 between takes; extra ones are dropped.
        /// </summary>
        readonly List<SoundNews> rulesOnce = new();
        readonly List<(int Id, float Seconds)> rulesStopped = new();

        /// <summary>
        /// Hands over everything queued and empties the queue; the caller owns the returned list.
        /// </summary>
        public List<SoundNews> TakeRulesOnce()
        {
            var list = new List<SoundNews>(rulesOnce);
            rulesOnce.Clear();
            return list;
        }
        public List<(int Id, float Seconds)> TakeRulesStopped()
        {
            var list = new List<(int, float)>(rulesStopped);
            rulesStopped.Clear();
            return list;
        }

        /// <summary>
        /// Applies one rules sound message. An overrun read drops it whole.
        /// </summary>
        void HearRulesSound(BitReader r)
        {
            var news = LoopsCodec.Read(r);
            if (r.Overrun)
                return;
            switch (news.Op)
            {
                case SoundOp.Once:
                    RulesOnceHeard++;
                    if (rulesOnce.Count < 16)
                        rulesOnce.Add(news);
                    break;
                case SoundOp.Start:
                    RulesStartsHeard++;
                    // A Start for an id already held always replaces it, resetting its Version and
                    // Seconds; a new id is refused while 256 loops are held.
                    if (RulesLoops.Count >= 256 && !RulesLoops.ContainsKey(news.Id))
                        break;
                    RulesLoops[news.Id] = new RulesLoop
                    {
                        Id = news.Id, Name = news.Name, At = news.At, Volume = news.Volume,
                        Pitch = news.Pitch, Reach = news.Reach,
                    };
                    break;
                case SoundOp.Stop:
                    RulesStopsHeard++;
                    // A stop is queued for the player only when a loop of that id was actually
                    // playing.
                    if (RulesLoops.Remove(news.Id) && rulesStopped.Count < 256)
                        rulesStopped.Add((news.Id, news.Seconds));
                    break;
                case SoundOp.Set:
                    // A Set for an unknown id is ignored.
                    if (!RulesLoops.TryGetValue(news.Id, out var loop))
                        break;
                    loop.Volume = news.Volume;
                    loop.Pitch = news.Pitch;
                    loop.Seconds = news.Seconds;
                    loop.Version++;
                    break;
            }
        }

        /// <summary>
        /// The vertical offset from this cell to its partner cell, 0 when its form has none.
        /// </summary>
        int PartnersOf(Cell c) => World.FormIn(c).Partner;

        /// <summary>
        /// Announces a changed cell and its partner cells both before and after, so both halves of
        /// a two-cell shape are redrawn. With partnerBefore 1 and no partner now, the cell and the
        /// one above it are announced; a partner that stays the same is announced once.
        /// </summary>
        void Changed(Cell c, int partnerBefore)
        {
            BlockChanged?.Invoke(c);
            int partner = World.FormIn(c).Partner;
            if (partnerBefore != 0)
                BlockChanged?.Invoke(c.Offset(0, partnerBefore, 0));
            if (partner != 0 && partner != partnerBefore)
                BlockChanged?.Invoke(c.Offset(0, partner, 0));
        }

        /// <summary>
        /// Block edits made locally ahead of the server, each with the value needed to undo it.
        /// Apply removes one when the server's op for its cell arrives; Reconcile undoes any still
        /// here once acknowledged.
        /// </summary>
        readonly List<Guess> guesses = new();

        public bool Joined { get; private set; }
        public string Problem { get; private set; }
        /// <summary>
        /// The own player's id, set by the welcome.
        /// </summary>
        public byte Id { get; private set; }
        /// <summary>
        /// Server ticks per second; 60 until a welcome says otherwise.
        /// </summary>
        public int TickRate { get; private set; } = 60;
        public string ModId { get; private set; } = "";
        public Definitions Defs { get; private set; }
        public World World { get; private set; }
        public List<TeamInfo> Teams = new();
        /// <summary>
        /// Inputs stepped since the last welcome; 0 means none yet.
        /// </summary>
        public uint Seq { get; private set; }
        /// <summary>
        /// Count of world ops applied; only the op numbered WorldRev + 1 is ever applied next.
        /// </summary>
        public uint WorldRev { get; private set; }
        /// <summary>
        /// Raised only by snapshots newer than the current value.
        /// </summary>
        public uint ServerTick { get; private set; }
        /// <summary>
        /// Set by the caller: how far drawing has come between ShownBefore and State. LookAtMe,
        /// PlatformShown and AnimalNow blend with it.
        /// </summary>
        public float ShownBlend = 1;
        public PlayerState ShownBefore;
        public bool AtlasOpen { get; private set; }
        public readonly AtlasSeen AtlasSeen = new AtlasSeen { Tracks = true };
        public List<AtlasMarker> AtlasMarkers = new();
        /// <summary>
        /// Change counters like this one let a caller notice news by comparing with a value it
        /// kept.
        /// </summary>
        public int AtlasChanges;
        public bool Picking { get; private set; }
        public uint PickGrey { get; private set; }
        public int PickChanges { get; private set; }
        public bool MatchOver { get; private set; }
        public readonly List<DigNews> Digs = new();
        public MatchView View { get; private set; } = new MatchView();
        readonly List<(EventKind Kind, Text Words)> heard = new();
        public OwnView Own { get; private set; } = new OwnView();
        public readonly Dictionary<ushort, ThingState> Things = new();
        public readonly Dictionary<ushort, RemoteAnimal> Animals = new();
        /// <summary>
        /// Rebuilt from scratch by each accepted snapshot.
        /// </summary>
        public readonly Dictionary<byte, RemoteState> Others = new();
        public List<RosterEntry> Roster = new();
        public string WorldTitle { get; private set; } = "";
        public event Action<ThingState, bool> ThingChanged;
        public event Action<AnimalState, bool> AnimalChanged;
        public int AnimalChanges { get; private set; }
        // The step it is being shown where it was, so it gets there smoothly
        // between the ones the server has sent rather than a step at a time.
        public float RenderTick { get; private set; }
        /// <summary>
        /// 0 before connecting.
        /// </summary>
        public int Ping => server?.Ping ?? 0;
        public long BytesReceived => net?.Statistics.BytesReceived ?? 0;
        readonly List<MenuAnswer> answers = new();
        readonly List<CraftAnswer> craftAnswers = new();
        /// <summary>
        /// For each other player, the last 32 received states with their snapshot ticks, oldest
        /// first.
        /// </summary>
        readonly Dictionary<byte, List<(uint Tick, RemoteState State)>> trails = new();
        public event Action<Cell> BlockChanged;
        public event Action<Cell, ushort, ushort> BlockSet;
        public event Action Swung;
        public event Action Shot;
        public event Action ToolBroke;
        public int AttackRow { get; private set; }
        public int AttackStrength { get; private set; } = 65536;
        // What the mood is, so the sky is the same colour for everyone.
        public Mood Mood { get; private set; }
        /// <summary>
        /// The server tick the current mood was sent at; MoodNow counts forward from it.
        /// </summary>
        public uint MoodTick { get; private set; }
        public float MoodFade { get; private set; }
        public int MoodChanges { get; private set; }
        // What the mood has come to by now.
        public Mood MoodNow
        {
            get
            {
                if (Mood == null)
                    return null;
                var mood = Mood.Clone();
                mood.Time = Mood.TimeAfter(ServerTick >= MoodTick && TickRate > 0
                    ? (ServerTick - MoodTick) / (double)TickRate : 0);
                return mood;
            }
        }
        /// <summary>
        /// Plain effects, at most 32 between takes.
        /// </summary>
        readonly List<Vellevan.Core.EffectNews> effects = new();
        public List<Vellevan.Core.EffectNews> TakeEffects()
        {
            var list = new List<Vellevan.Core.EffectNews>(effects);
            effects.Clear();
            return list;
        }
        /// <summary>
        /// Aimed effects in play, at most 64 at once, and those heard before joining, held until
        /// the welcome replays them.
        /// </summary>
        readonly List<AimedEffect> aimed = new();
        readonly List<AimedEffect> aimedEarly = new();
        public IReadOnlyList<AimedEffect> AimedEffects => aimed;
        public int AimedHeard { get; private set; }
        public int AimedEnded { get; private set; }

        /// <summary>
        /// Keeps aimed effects by serial. Seconds of zero or less ends one; otherwise it lasts
        /// until ServerTick + Seconds * TickRate, so 2.5 s heard at tick 1000 at 60 ticks per
        /// second lasts to 1150.
        /// </summary>
        void HearAimed(in Vellevan.Core.EffectNews e)
        {
            // Before the welcome there are no ticks or definitions, so up to 64 are buffered as
            // they came.
            if (!Joined)
            {
                if (aimedEarly.Count < 64)
                    aimedEarly.Add(new AimedEffect { News = e });
                return;
            }
            var serial = e.Serial;
            int index = aimed.FindIndex(a => a.News.Serial == serial);
            if (e.Seconds <= 0)
            {
                if (index >= 0)
                {
                    aimed.RemoveAt(index);
                    AimedEnded++;
                }
                return;
            }
            // Effects of unknown kind are dropped, as are all when there are no definitions.
            if (Defs == null || e.Kind < 0 || e.Kind >= Defs.Effects.Count)
                return;
            double until = ServerTick + (double)e.Seconds * TickRate;
            var held = new AimedEffect { News = e, Until = until };
            AimedHeard++;
            // A serial already held is refreshed in its place; a new one is added only below the
            // cap.
            if (index >= 0)
                aimed[index] = held;
            else if (aimed.Count < 64)
                aimed.Add(held);
        }

        /// <summary>
        /// Walks backwards so removing does not skip entries. An effect goes when it has run out,
        /// when its animal is gone, or when its source is another player no longer on a roster that
        /// has entries.
        /// </summary>
        void PruneAimed()
        {
            for (int i = aimed.Count - 1; i >= 0; i--)
            {
                var n = aimed[i].News;
                bool gone = aimed[i].Until <= ServerTick
                    || (n.From.Kind == AimKind.Animal && !Animals.ContainsKey((ushort)n.From.Id))
                    || (n.From.Kind == AimKind.Player && n.From.Id != Id && Roster.Count > 0
                        && !Roster.Exists(e => e.Id == n.From.Id));
                if (gone)
                    aimed.RemoveAt(i);
            }
        }

        /// <summary>
        /// Own sounds, at most 16 between takes.
        /// </summary>
        readonly List<string> ownSounds = new();
        public List<string> TakeSounds()
        {
            var list = new List<string>(ownSounds);
            ownSounds.Clear();
            return list;
        }

        readonly List<string> ownVideos = new();
        /// <summary>
        /// Names are checked against the definitions at take time; every name is cleared either
        /// way.
        /// </summary>
        public List<string> TakeVideos()
        {
            var list = new List<string>();
            foreach (string name in ownVideos)
                if (Defs != null && Defs.HasVideo(name))
                    list.Add(name);
            ownVideos.Clear();
            return list;
        }
        public int VideosShown { get; private set; }
        public event Action<byte> Threw, Used, Ate;
        /// <summary>
        /// Cells with a pending fuse and the time it goes off; Apply adds new cells only while
        /// fewer than 256 are held.
        /// </summary>
        public readonly Dictionary<Cell, uint> Fuses = new();
        readonly List<BlastNews> blasts = new();
        public List<BlastNews> TakeBlasts()
        {
            var list = new List<BlastNews>(blasts);
            blasts.Clear();
            return list;
        }
        public int BlastsHeard { get; private set; }
        readonly List<BlowNews> blows = new();
        public List<BlowNews> TakeBlows()
        {
            var list = new List<BlowNews>(blows);
            blows.Clear();
            return list;
        }
        public int MissesHeard { get; private set; }
        public int AmountsHeard { get; private set; }
        public int Hurts { get; private set; }
        /// <summary>
        /// -1 until a snapshot reports health.
        /// </summary>
        public double Health { get; private set; } = -1;
        public double MostHealth { get; private set; } = -1;
        public int Landed { get; private set; }
        public int Blows { get; private set; }
        /// <summary>
        /// The last landing counter and 3-bit blow counter from snapshots; differences between them
        /// are added to Landed and Blows.
        /// </summary>
        byte landedHeard;
        bool landedKnown;
        int blowsHeard;
        public int BlowStrength { get; private set; }
        public int BlowFrom { get; private set; } = -1;
        public bool BlowCritical { get; private set; }
        public bool BlowBlocked { get; private set; }
        public int Bumped { get; private set; }
        public uint ComesBackAt { get; private set; }
        public bool OutOnServer { get; private set; }
        /// <summary>
        /// Out for good means joined, out on the server, with no return tick, outside the gathering
        /// phase.
        /// </summary>
        public bool OutForGood => Joined && OutOnServer && ComesBackAt == 0 && View.Phase != MatchPhase.Gathering;
        /// <summary>
        /// Arrows beyond this many push out the one flying longest.
        /// </summary>
        public const int MostArrows = 96;
        public readonly Dictionary<ushort, ArrowView> Arrows = new();
        /// <summary>
        /// Diagnostic counts of corrections, late pushes, rollbacks and server overrides kept by
        /// Reconcile and Apply.
        /// </summary>
        public int Corrections { get; private set; }
        public float WorstCorrection { get; private set; }
        public float LastCorrection { get; private set; }
        public int LatePushes { get; private set; }
        public int WorstLateness { get; private set; }
        public int Rollbacks { get; private set; }
        public int Overruled { get; private set; }
        public int Unlike { get; private set; }

        /// <summary>
        /// Reused for every input packet; after Step it still holds the last one, which SendAgain
        /// resends.
        /// </summary>
        readonly BitWriter writer = new BitWriter(512);
        readonly PlayerInput[] inputs = new PlayerInput[Ring];
        readonly PlayerState[] predicted = new PlayerState[Ring];
        /// <summary>
        /// Ops heard before the welcome, with their numbers, applied in order at the end of the
        /// welcome.
        /// </summary>
        readonly List<(uint At, BlockOp Op)> early = new();
        /// <summary>
        /// The newest snapshot whose world revision is ahead of ours, held until the ops reach it.
        /// </summary>
        Pending waiting;

        /// <summary>
        /// One local edit: the input number it came from, its cell, and the value and placed flag
        /// to restore.
        /// </summary>
        struct Guess
        {
            public uint Seq;
            public Cell Cell;
            public ulong Before;
            public bool BeforePlaced;
            public bool Placed;
        }

        struct Pending
        {
            public bool Has;
            public uint Ack;
            public uint Rev;
            public PlayerState State;
        }

        /// <summary>
        /// Starts LiteNetLib with this client as listener and sends the join request as the
        /// connection payload. Latency and loss turn on simulated lag and drops; driven runs the
        /// network in manual mode, advanced by Poll and after each send.
        /// </summary>
        public void Connect(string host, int port, string name, string ticket = "", string room = "",
            int latency = 0, int loss = 0, bool driven = false, int seed = 0)
        {
            net = new NetManager(this)
            {
                AutoRecycle = true,
                EnableStatistics = true,
                DisconnectTimeout = 8000,
                UpdateTime = 5,
                IPv6Enabled = false,
                ChannelsCount = 2,
                SimulateLatency = latency > 0,
                SimulationMinLatency = latency,
                SimulationMaxLatency = latency + Math.Max(1, latency / 5),
                SimulatePacketLoss = loss > 0,
                SimulationPacketLossChance = loss,
            };
            this.driven = driven;
            if (driven)
                net.StartInManualMode(0);
            else
                net.Start();
            writer.Reset();
            Codec.WriteConnect(writer, name, ticket, room);
            var data = new NetDataWriter();
            data.Put(writer.Buffer, 0, writer.Length);
            server = net.Connect(host, port, data);
        }

        /// <summary>
        /// Stops the network; the world, state and counters are kept as they are.
        /// </summary>
        public void Disconnect()
        {
            net?.Stop();
            net = null;
            Joined = false;
            AtlasOpen = false;
        }

        /// <summary>
        /// Does nothing before Connect. In driven mode it moves the network clock on by one tick's
        /// length before handling events.
        /// </summary>
        public void Poll()
        {
            if (net == null)
                return;
            if (driven)
                net.ManualUpdate(DrivenStepMs());
            net.PollEvents();
        }

        /// <summary>
        /// Steps taken at the current driven rate; both reset when TickRate changes.
        /// </summary>
        long drivenSteps;
        int drivenRate;

        public int PlatformRuns { get; private set; }

        public const int PlatformDrift = 8;

        bool driven;
        uint platformTick;
        uint ackHeard;
        uint platformTickBefore;

        // The cycle length, so steps fall on whole seconds.
        int DrivenStepMs()
        {
            if (drivenRate != TickRate)
            {
                drivenRate = TickRate;
                drivenSteps = 0;
            }
            drivenSteps++;
            return (int)(drivenSteps * 1000 / drivenRate - (drivenSteps - 1) * 1000 / drivenRate);
        }

        /// <summary>
        /// The platform tick sent with each input: the server tick plus inputs not yet
        /// acknowledged. ServerTick 500, Seq 110, ackHeard 100 gives 510. It otherwise moves one
        /// per step and snaps to that target when more than PlatformDrift away; it never goes below
        /// 1, since 0 means unset.
        /// </summary>
        uint PlatformTickFor()
        {
            long want = (long)ServerTick + (long)(Seq - Math.Min(Seq, ackHeard));
            long now = platformTick == 0 ? want : platformTick + 1;
            if (Math.Abs(now - want) > PlatformDrift)
                now = want;
            platformTickBefore = platformTick;
            platformTick = (uint)Math.Max(1, now);
            return platformTick;
        }

        public uint PlatformTick => platformTick;

        /// <summary>
        /// A platform's offset in blocks as drawn, blended from the previous platform tick to the
        /// current one by ShownBlend. Before any step it uses ServerTick; a bad index gives zero.
        /// </summary>
        public Vector3 PlatformShown(int platform)
        {
            var all = World?.Platforms;
            if (all == null || platform < 0 || platform >= all.Count)
                return default;
            var p = all[platform];
            uint now = platformTick != 0 ? platformTick : Math.Max(1, ServerTick);
            uint before = platformTickBefore != 0 ? platformTickBefore : now;
            p.OffsetAt(now, out long x, out long y, out long z);
            float blend = Math.Max(0, Math.Min(1, ShownBlend));
            if (before == now || blend >= 1)
                return new Vector3(x / 65536f, y / 65536f, z / 65536f);
            p.OffsetAt(before, out long fx, out long fy, out long fz);
            return new Vector3(
                (fx + (x - fx) * blend) / 65536f,
                (fy + (y - fy) * blend) / 65536f,
                (fz + (z - fz) * blend) / 65536f);
        }

        /// <summary>
        /// How another player is held to a platform: Platform is -1 for none, Share fades 0..1
        /// between free and carried position, and Less is the tick offset last reported.
        /// </summary>
        class Rider
        {
            public int Platform = -1;
            public float Share;
            public int Less;
        }
        readonly Dictionary<byte, Rider> riders = new();

        /// <summary>
        /// True only while the player is attached to a platform that still exists, with some share.
        /// </summary>
        public bool OtherOnPlatform(byte id, out int platform, out float share)
        {
            platform = -1;
            share = 0;
            if (!riders.TryGetValue(id, out var r) || r.Platform < 0 || r.Share <= 0)
                return false;
            if (World?.Platforms == null || r.Platform >= World.Platforms.Count)
                return false;
            platform = r.Platform;
            share = r.Share;
            return true;
        }

        /// <summary>
        /// The tick a received state's platform offset belongs to: its own platform tick when on
        /// one, else the snapshot tick shifted by the rider's last offset.
        /// </summary>
        static long StepTickOf(uint tick, in RemoteState s, Rider r) =>
            s.OnPlatform != 0 ? s.PlatformTick : (long)tick + (r?.Less ?? 0);

        /// <summary>
        /// Moves each other player's platform attachment towards the platform under them at
        /// RenderTick. Share fades in and out over at least RiderChange seconds, longer when their
        /// tick is far from ours. Without platforms every rider is dropped.
        /// </summary>
        void AdvanceRiders(float seconds)
        {
            var all = World?.Platforms;
            if (all == null || all.Count == 0)
            {
                if (riders.Count > 0)
                    riders.Clear();
                return;
            }
            foreach (var pair in trails)
            {
                var steps = pair.Value;
                if (steps.Count == 0)
                    continue;
                riders.TryGetValue(pair.Key, out var rider);
                int i = 0;
                // Finds the first received state at or after RenderTick; the one before it
                // brackets the drawn moment.
                while (i < steps.Count && steps[i].Tick < RenderTick)
                    i++;
                var earlier = steps[Math.Max(0, i - 1)].State;
                var later = steps[Math.Min(steps.Count - 1, i)].State;
                // OnPlatform counts from 1, with 0 meaning none; the later state wins.
                int target = later.OnPlatform != 0 ? later.OnPlatform - 1
                    : earlier.OnPlatform != 0 ? earlier.OnPlatform - 1 : -1;
                if (target >= all.Count)
                    target = -1;
                if (target < 0 && rider == null)
                    continue;
                rider ??= riders[pair.Key] = new Rider();
                // Skew is the gap in seconds between our platform tick and the rider's; it
                // stretches the fade when larger. With skew 0.5 and a 0.016 s frame the rate is
                // 0.032, about half a second to full.
                float skew = rider.Platform >= 0
                    ? Math.Abs((platformTick != 0 ? platformTick : ServerTick) - (RenderTick + rider.Less)) / Math.Max(1, TickRate)
                    : 0;
                float rate = seconds / Math.Max(RiderChange, skew);
                // The same platform or a fully faded rider moves straight to the target; any other
                // change fades out first and switches only at zero, so a rider is never blended
                // between two platforms.
                if (target >= 0 && (rider.Platform == target || rider.Share <= 0))
                {
                    rider.Platform = target;
                    rider.Share = Math.Min(1, rider.Share + rate);
                    continue;
                }
                rider.Share = Math.Max(0, rider.Share - rate);
                if (rider.Share <= 0)
                    rider.Platform = target;
            }
        }

        public const float RiderChange = 0.25f;

        /// <summary>
        /// Runs one local tick: numbers and stores the input, predicts the own player, applies any
        /// block edit at once as a guess, and sends the newest inputs unreliably. Does nothing
        /// before joining.
        /// </summary>
        public void Step(in PlayerInput given)
        {
            if (!Joined)
                return;
            Seq++;
            var input = given;
            // Attacks, uses and drawn bows with no seen tick are stamped with the render tick in
            // sixteenths: 997.5 gives 15960.
            if (input.Seen == 0 && (input.Attack || input.Use || State.Drawn > 0) && RenderTick > 0)
                input.Seen = (uint)(RenderTick * 16);
            if (World.Platforms != null)
                input.World = PlatformTickFor();
            // Stored before stepping, since Reconcile replays from this ring.
            inputs[Seq % Ring] = input;
            // Moving zones are put where they were at ServerTick before predicting.
            ZonesAt(ServerTick);
            var locally = Player.Step(ref State, ref input, Seq, World, TickRate);
            // The prediction for this input, compared with the server's truth once acknowledged.
            predicted[Seq % Ring] = State;
            Bumped = locally.Bumped;
            if (locally.Swung || locally.Shot)
            {
                AttackStrength = locally.Strength;
                AttackRow = locally.Row;
            }
            if (locally.Swung)
                Swung?.Invoke();
            if (locally.Shot)
                Shot?.Invoke();
            if (locally.Threw)
                Threw?.Invoke(locally.Item);
            if (locally.UsedItem)
                Used?.Invoke(locally.Item);
            if (locally.Ate)
                Ate?.Invoke(locally.Item);
            if (locally.ToolBroke)
                ToolBroke?.Invoke();
            // A local edit is recorded as a guess with the value it replaces, applied at once,
            // then announced.
            if (locally.Kind != EditKind.None)
            {
                var before = World.Get(locally.Cell);
                int formerPartner = PartnersOf(locally.Cell);
                guesses.Add(new Guess
                {
                    Seq = Seq,
                    Cell = locally.Cell,
                    Before = World.Value(locally.Cell),
                    BeforePlaced = World.IsPlaced(locally.Cell),
                    Placed = locally.Kind == EditKind.Place,
                });
                if (locally.Kind == EditKind.Place)
                    World.Place(locally.Cell, Edits.Settled(World, locally.Cell, locally.Block));
                else
                    World.Clear(locally.Cell);
                Changed(locally.Cell, formerPartner);
                BlockSet?.Invoke(locally.Cell, before, World.Get(locally.Cell));
                // What else breaks along with it goes at once.
                if (locally.Area != null)
                    foreach (var cell in locally.Area)
                    {
                        var getting = World.Get(cell);
                        if (getting == 0)
                            continue;
                        int formerPartner2 = PartnersOf(cell);
                        guesses.Add(new Guess
                        {
                            Seq = Seq, Cell = cell, Before = World.Value(cell),
                            BeforePlaced = World.IsPlaced(cell), Placed = false,
                        });
                        World.Clear(cell);
                        Changed(cell, formerPartner2);
                        BlockSet?.Invoke(cell, getting, 0);
                    }
                // Mining a cell under a plant also clears the plant above it, guessed the same
                // way.
                var stem = locally.Cell.Offset(0, 1, 0);
                if (locally.Kind == EditKind.Mine && World.Plant(stem))
                {
                    ushort above = World.Get(stem);
                    guesses.Add(new Guess
                    {
                        Seq = Seq, Cell = stem, Before = World.Value(stem),
                        BeforePlaced = World.IsPlaced(stem), Placed = false,
                    });
                    World.Clear(stem);
                    BlockChanged?.Invoke(stem);
                    BlockSet?.Invoke(stem, above, 0);
                }
            }
            // The newest inputs, up to four, go in every packet, so one lost packet loses no
            // input. With Seq 2 only two are sent.
            int carry = (int)Math.Min(4u, Seq);
            writer.Reset();
            // Layout: type byte 1, welcome count, server tick, world revision, view and own
            // versions, first input number, 3-bit count, then the inputs.
            writer.Byte((byte)1);
            writer.Byte((byte)Welcomes);
            writer.UInt(ServerTick);
            writer.UInt(WorldRev);
            writer.VarUInt(View.Version);
            writer.VarUInt(Own.Version);
            writer.UInt(Seq - (uint)carry + 1);
            writer.Write((uint)carry, 3);
            for (uint s = Seq - (uint)carry + 1; s <= Seq; s++)
                Codec.WriteInput(writer, inputs[s % Ring], ServerTick);
            server.Send(writer.Buffer, 0, writer.Length, 0, DeliveryMethod.Unreliable);
            // In driven mode the packet is flushed at once.
            if (driven)
                net.ManualUpdate(0);
        }

        /// <summary>
        /// Opens or closes the atlas and tells the server reliably. Returns false when not joined,
        /// when nothing changes, or when opening is not allowed by the atlas for the current
        /// hotbar; closing needs no check.
        /// </summary>
        public bool SetAtlasOpen(bool open)
        {
            if (!Joined || open == AtlasOpen)
                return false;
            var atlas = Defs.Atlas;
            if (open && (atlas == null || !atlas.CanOpen(State.Hotbar)))
                return false;
            AtlasOpen = open;
            server?.Send(AtlasCodec.VisibilityPacket((byte)Welcomes, open), DeliveryMethod.ReliableOrdered);
            if (driven)
                net.ManualUpdate(0);
            return true;
        }

        /// <summary>
        /// Resends the last input packet, if any was built.
        /// </summary>
        public void SendAgain()
        {
            if (Joined && writer.Length > 0)
                server.Send(writer.Buffer, 0, writer.Length, 0, DeliveryMethod.Unreliable);
            if (Joined && driven)
                net.ManualUpdate(0);
        }

        /// <summary>
        /// The first byte picks the message type; unknown types are ignored.
        /// </summary>
        public void OnNetworkReceive(NetPeer peer, NetPacketReader reader, byte channelNumber, DeliveryMethod deliveryMethod)
        {
            var r = new BitReader(reader.RawData, reader.Position, reader.AvailableBytes);
            switch ((Msg)r.Byte())
            {
                case Msg.Welcome:
                    ReadWelcome(r);
                    break;
                case Msg.Ops:
                    ReadOps(r);
                    break;
                case Msg.Snapshot:
                    ReadSnapshot(r);
                    break;
                case Msg.Roster:
                {
                    // The roster is replaced only when it was read without overrun.
                    var names = Codec.ReadRoster(r, Defs?.Texts);
                    if (!r.Overrun)
                        Roster = names;
                    break;
                }
                case Msg.Event:
                    ReadEvent(r);
                    break;
            }
        }

        /// <summary>
        /// Reads one event. Each kind is read whole first and dropped on overrun; queued kinds have
        /// caps, beyond which news is lost but counters still count.
        /// </summary>
        void ReadEvent(BitReader r)
        {
            var kind = (EventKind)r.Byte();
            switch (kind)
            {
                case EventKind.Over:
                    MatchOver = true;
                    break;
                case EventKind.Answer:
                {
                    var answer = Codec.ReadAnswer(r);
                    if (!r.Overrun && answers.Count < 32)
                        answers.Add(answer);
                    break;
                }
                case EventKind.Pick:
                {
                    bool open = r.Bool();
                    uint grey = r.UInt();
                    if (r.Overrun)
                        break;
                    Picking = open;
                    PickGrey = grey;
                    PickChanges++;
                    break;
                }
                case EventKind.Dig:
                {
                    // Dig tables need definitions to be read; without them nothing is read.
                    var t = Defs != null ? ToolsCodec.ReadDigTable(r, Defs) : null;
                    if (t != null)
                    {
                        Defs.DigTables[t.Version] = t;
                        // With more than 16 versions the lowest is dropped unless it is the
                        // current or next one in use, in which case the count may stay above 16.
                        if (Defs.DigTables.Count > 16)
                        {
                            int low = int.MaxValue;
                            foreach (int v in Defs.DigTables.Keys)
                                low = Math.Min(low, v);
                            if (low != State.DigVersion && low != State.NextDigVersion)
                                Defs.DigTables.Remove(low);
                        }
                    }
                    break;
                }
                case EventKind.Atlas:
                    if (AtlasCodec.ReadEvent(r, AtlasSeen, out var markers, Defs?.Texts.Count ?? 0))
                    {
                        if (markers != null)
                            AtlasMarkers = markers;
                        AtlasChanges++;
                    }
                    break;
                case EventKind.Craft:
                {
                    var answer = Codec.ReadCraftAnswer(r);
                    if (!r.Overrun && craftAnswers.Count < 32)
                        craftAnswers.Add(answer);
                    break;
                }
                case EventKind.Mood:
                {
                    var read = Codec.ReadMood(r);
                    uint tick = r.UInt();
                    // Fade comes in tenths of a second and is capped at 600 s: 125 gives 12.5 s.
                    float fade = Math.Min(600, r.VarUInt() / 10f);
                    if (r.Overrun)
                        break;
                    Mood = read;
                    MoodTick = tick;
                    MoodFade = fade;
                    MoodChanges++;
                    break;
                }
                case EventKind.Effect:
                {
                    var news = Codec.ReadEffectNews(r);
                    // Aimed effects go to HearAimed; others are queued only when their kind is
                    // defined.
                    if (!r.Overrun && news.Aimed)
                        HearAimed(news);
                    else if (!r.Overrun && Defs != null && news.Kind < Defs.Effects.Count && effects.Count < 32)
                        effects.Add(news);
                    break;
                }
                case EventKind.Sound:
                {
                    string name = r.String();
                    if (!r.Overrun && Defs != null && Defs.HasSound(name) && ownSounds.Count < 16)
                        ownSounds.Add(name);
                    break;
                }
                case EventKind.SoundAt:
                    HearRulesSound(r);
                    break;
                case EventKind.Video:
                {
                    string name = r.String();
                    // VideosShown counts every well-formed name, even those past the cap of 4.
                    if (r.Overrun || !Videos.IsName(name))
                        break;
                    VideosShown++;
                    if (ownVideos.Count < 4)
                        ownVideos.Add(name);
                    break;
                }
                case EventKind.Blast:
                {
                    var news = Codec.ReadBlast(r);
                    if (r.Overrun)
                        break;
                    BlastsHeard++;
                    if (blasts.Count < 32)
                        blasts.Add(news);
                    break;
                }
                case EventKind.Blow:
                {
                    var news = ChanceCodec.ReadBlowNews(r);
                    if (r.Overrun)
                        break;
                    if (news.Missed)
                        MissesHeard++;
                    else
                        AmountsHeard++;
                    if (blows.Count < 32)
                        blows.Add(news);
                    break;
                }
                // Any other event carries a text, queued with its kind for TakeHeard.
                default:
                {
                    var words = Codec.ReadText(r);
                    if (!r.Overrun && heard.Count < 32)
                        heard.Add((kind, words));
                    break;
                }
            }
        }

        public List<MenuAnswer> TakeAnswers()
        {
            var list = new List<MenuAnswer>(answers);
            answers.Clear();
            return list;
        }

        public List<CraftAnswer> TakeCraftAnswers()
        {
            var list = new List<CraftAnswer>(craftAnswers);
            craftAnswers.Clear();
            return list;
        }

        public List<(EventKind Kind, Text Words)> TakeHeard()
        {
            var list = new List<(EventKind, Text)>(heard);
            heard.Clear();
            return list;
        }

        /// <summary>
        /// Renders a text with player, team and control names filled in; empty without definitions.
        /// </summary>
        public string Shown(Text text) => Defs == null ? "" : text.Shown(Defs.Texts, PlayerName, TeamName, ControlShown);

        /// <summary>
        /// Order of choice: the key ControlKey gives, then, only when no ControlKey is set, the
        /// defined default key, then the control's text template or its name. Unknown controls give
        /// "".
        /// </summary>
        public string ControlShown(int control)
        {
            var defined = Controls.Own(Defs, control);
            if (defined == null)
                return "";
            string bound = ControlKey?.Invoke(control);
            if (!string.IsNullOrEmpty(bound))
                return bound;
            if (ControlKey == null && defined.Key != null)
                return KeyShown(defined.Key);
            return defined.Text >= 0 && defined.Text < Defs.Texts.Count ? Defs.Texts[defined.Text].Template : defined.Name;
        }

        /// <summary>
        /// Friendly key names: "mouse4" gives "Mouse 4", "mouse3" gives "Middle click", "q" gives
        /// "Q".
        /// </summary>
        public static string KeyShown(string key)
        {
            if (string.IsNullOrEmpty(key))
                return "";
            switch (key)
            {
                case "mouse3": return "Middle click";
                case "wheel_up": return "Wheel up";
                case "wheel_down": return "Wheel down";
                default: return key.StartsWith("mouse", StringComparison.Ordinal)
                    ? "Mouse " + key.Substring(5) : key.ToUpperInvariant();
            }
        }

        /// <summary>
        /// "" when the id is not on the roster.
        /// </summary>
        public string PlayerName(int id)
        {
            var list = Roster;
            for (int i = 0; i < list.Count; i++)
                if (list[i].Id == id)
                    return list[i].Name;
            return "";
        }

        /// <summary>
        /// "" for a team number outside the list.
        /// </summary>
        public string TeamName(int team)
        {
            return team < 0 || team >= Teams.Count ? "" : Teams[team].Name;
        }

        /// <summary>
        /// Reads a welcome into a throwaway client and returns why it failed, or null when it would
        /// join.
        /// </summary>
        public static string WelcomeProblem(byte[] message, int length)
        {
            var client = Welcomed(message, length);
            return client.Joined ? null : client.Problem ?? "the server's welcome could not be read";
        }

        /// <summary>
        /// A fresh client holding only what the welcome gives; Problem is set when it is not a
        /// welcome or cannot be read.
        /// </summary>
        public static GameClient Welcomed(byte[] message, int length)
        {
            var client = new GameClient();
            var r = new BitReader(message, 0, length);
            if (r.Byte() != (byte)Msg.Welcome)
            {
                client.Problem = "it is not a welcome";
                return client;
            }
            client.ReadWelcome(r);
            return client;
        }

        /// <summary>
        /// Raised by each welcome after the first while joined, and sent as a byte in every input
        /// packet.
        /// </summary>
        public int Welcomes { get; private set; }

        public Crossing? CameThrough { get; private set; }

        /// <summary>
        /// A welcome that throws one of these while reading leaves the client unjoined with the
        /// reason in Problem.
        /// </summary>
        void ReadWelcome(BitReader r)
        {
            try
            {
                ReadWelcomeParts(r);
            }
            catch (Exception e) when (e is ArgumentException || e is InvalidOperationException
                || e is IndexOutOfRangeException || e is OverflowException)
            {
                Joined = false;
                Problem = "the server's welcome could not be read: " + e.Message;
            }
        }

        /// <summary>
        /// Marks the welcome unread, naming the part that failed and the reader's reason when it
        /// has one.
        /// </summary>
        void Unread(BitReader r, string part)
        {
            Joined = false;
            Problem = "the server's welcome could not be read, in " + part + ": "
                + (r.Why ?? "a value this game does not take");
        }

        /// <summary>
        /// Reads the welcome in stream order, so the parts cannot be reordered. A repeat welcome
        /// while joined clears atlas state and mood changes first, so the welcome's own mood is
        /// taken.
        /// </summary>
        void ReadWelcomeParts(BitReader r)
        {
            AtlasOpen = false;
            if (Joined)
            {
                MoodChanges = 0;
                Welcomes++;
                AtlasSeen.Clear();
                AtlasMarkers = new();
                AtlasChanges++;
            }
            Id = r.Byte();
            TickRate = r.Byte();
            ServerTick = r.UInt();
            WorldRev = r.UInt();
            ModId = r.String();
            Teams = Codec.ReadTeams(r);
            Defs = Codec.ReadDefs(r);
            // Tables and world are checked for overrun before anything that depends on them is
            // read.
            if (r.Overrun)
            {
                Unread(r, "its tables");
                return;
            }
            World = Codec.ReadWorld(r, Defs);
            if (r.Overrun)
            {
                Unread(r, "its world");
                return;
            }
            // A fresh welcome opens a fresh world: the server's own counter
            // runs from 1 again, so it must start again too or every message
            // after it is turned away.
            World.Platforms?.Prepare(TickRate);
            // Platform ticks, acknowledgements and riders start again with the new world.
            platformTick = platformTickBefore = 0;
            ackHeard = 0;
            riders.Clear();
            ZonesAt(ServerTick);
            Things.Clear();
            foreach (var thing in Codec.ReadThings(r))
                Things[thing.Id] = thing;
            Animals.Clear();
            foreach (var animal in Codec.ReadAnimals(r))
                if (animal.Kind < Defs.Animals.Count && animal.Id != 0)
                    Animals[animal.Id] = new RemoteAnimal(animal, ServerTick);
            AnimalChanges++;
            Fuses.Clear();
            foreach (var (at, time) in Codec.ReadFuses(r))
                Fuses[at] = time;
            State = Codec.ReadState(r);
            View = Codec.ReadView(r);
            Own = Codec.ReadOwn(r, Defs.Texts);
            var mood = Codec.ReadMood(r);
            uint moodTick = r.UInt();
            // The welcome's mood is taken only when no mood event has been heard since the counter
            // was last reset.
            if (MoodChanges == 0 && !r.Overrun)
            {
                Mood = mood;
                MoodTick = moodTick;
                MoodFade = 0;
            }
            // Lasting aimed effects, played in once the welcome is read.
            var breaths = BreathCodec.ReadLasting(r);
            WorldTitle = r.String();
            CameThrough = null;
            if (r.Bool())
                CameThrough = new Crossing
                {
                    Turns = r.Byte(), X = r.Int(), Y = r.Int(), Z = r.Int(),
                };
            // Input numbering starts again, and slot 0 holds the welcome state as the base for an
            // ack of 0.
            Seq = 0;
            guesses.Clear();
            predicted[0] = State;
            // Joined only when the whole welcome was read without overrun.
            Joined = !r.Overrun;
            if (!Joined)
            {
                Unread(r, "what is in its world, the player or the screen");
                return;
            }
            // Aimed effects are rebuilt from the welcome's lasting ones, then from those buffered
            // before joining.
            aimed.Clear();
            foreach (var news in breaths)
                HearAimed(news);
            foreach (var held in aimedEarly)
                HearAimed(held.News);
            aimedEarly.Clear();
            // A step that arrived before the world it changes would land in
            // the wrong world or none, and the rest after it never would.
            early.Sort((a, b) => a.At.CompareTo(b.At));
            foreach (var (at, op) in early)
                if (at == WorldRev + 1)
                    Apply(op);
            early.Clear();
        }

        /// <summary>
        /// Ops come numbered from start. Before joining they are buffered; after, only the next
        /// expected number applies. With WorldRev 10, ops 9 to 12 apply only 11 and 12, leaving
        /// WorldRev at 12.
        /// </summary>
        void ReadOps(BitReader r)
        {
            uint start = r.UInt();
            int count = (int)r.VarUInt();
            for (int i = 0; i < count && !r.Overrun; i++)
            {
                var op = Codec.ReadOp(r, Defs?.Texts);
                if (r.Overrun)
                    break;
                if (!Joined)
                    early.Add((start, op));
                else if (start == WorldRev + 1)
                    Apply(op);
                start++;
            }
            // A held snapshot is reconciled once the ops have caught up with its revision.
            if (waiting.Has && WorldRev >= waiting.Rev)
            {
                waiting.Has = false;
                Reconcile(waiting.Ack, waiting.State);
            }
        }

        /// <summary>
        /// Applies one numbered op. WorldRev is raised first for every op, even one ignored for a
        /// bad index, so the numbering stays aligned with the server. Kinds not handled above are
        /// block edits.
        /// </summary>
        void Apply(BlockOp op)
        {
            WorldRev++;
            if (op.Kind == OpKind.Zone)
            {
                if (op.Zone >= 0 && op.Zone < World.Zones.Count)
                    ApplyZone(World.Zones[op.Zone], op);
                return;
            }
            if (op.Kind == OpKind.Rules)
            {
                Defs.World.Building = op.Building;
                Defs.World.InPlay = op.InPlay;
                return;
            }
            if (op.Kind == OpKind.Platform)
            {
                var all = World.Platforms;
                if (all != null && op.Platform >= 0 && op.Platform < all.Count
                    && PlatformsCodec.Fits(all[op.Platform], op.Run))
                {
                    all.Take(op.Platform, ref op.Run);
                    PlatformRuns++;
                }
                return;
            }
            if (op.Kind == OpKind.Fuse)
            {
                if (Fuses.Count < 256 || Fuses.ContainsKey(op.Cell))
                    Fuses[op.Cell] = op.GoesAt;
                return;
            }
            if (op.Kind == OpKind.Thing)
            {
                if (op.Gone)
                    Things.Remove(op.Thing.Id);
                else
                    Things[op.Thing.Id] = op.Thing;
                ThingChanged?.Invoke(op.Thing, op.Gone);
                return;
            }
            if (op.Kind == OpKind.Animal)
            {
                ApplyAnimal(op);
                return;
            }
            if (op.Kind == OpKind.Piece)
            {
                ApplyPiece(op.Piece);
                return;
            }
            if (op.Kind == OpKind.Screen)
            {
                if (op.Screen >= 0 && op.Screen < World.Screens.Count
                    && op.Play.Video < (Defs?.OwnVideos.Count ?? 0))
                {
                    World.Screens[op.Screen].Play = op.Play;
                    ScreenChanges++;
                }
                return;
            }
            if (op.Kind == OpKind.Label)
            {
                if (op.Label >= 0 && op.Label < World.Labels.Count && op.Words != null)
                {
                    World.Labels[op.Label].Text = op.Words;
                    World.Labels[op.Label].Shown = op.Shown;
                    LabelChanges++;
                }
                return;
            }
            // A block op for a cell settles every guess on it; one not matching this player's own
            // input is counted as overruled.
            for (int i = guesses.Count - 1; i >= 0; i--)
                if (guesses[i].Cell == op.Cell)
                {
                    if (op.By != Id || op.BySeq != guesses[i].Seq)
                        Overruled++;
                    guesses.RemoveAt(i);
                }
            // A fuse is cleared when its cell changes, unless the new block has a fuse of its own.
            if (Fuses.Count > 0
                && Fuses.ContainsKey(op.Cell)
                && !(op.Block != 0 && Defs.Block(op.Block).FuseMs > 0))
                Fuses.Remove(op.Cell);
            // An op that leaves the cell's value and placed flag as they are changes nothing and
            // announces nothing.
            ulong value = World.Normal(op.Value);
            if (World.Value(op.Cell) == value && World.IsPlaced(op.Cell) == (op.Placed && value != 0))
                return;
            ushort was = World.Get(op.Cell);
            int formerPartner = PartnersOf(op.Cell);
            // Empty clears, placed places, anything else is set straight into the map.
            if (value == 0)
                World.Clear(op.Cell);
            else if (op.Placed)
                World.Place(op.Cell, value);
            else
                World.SetMap(op.Cell.X, op.Cell.Y, op.Cell.Z, value);
            Changed(op.Cell, formerPartner);
            BlockSet?.Invoke(op.Cell, was, World.Get(op.Cell));
        }

        public int ZoneMoves { get; private set; }
        public int LabelChanges { get; private set; }
        public int ScreenChanges { get; private set; }

        /// <summary>
        /// Puts every moving zone where it is at the given tick.
        /// </summary>
        void ZonesAt(uint tick)
        {
            var zones = World.Zones;
            for (int i = 0; i < zones.Count; i++)
                if (zones[i].Move != null)
                    zones[i].At(tick);
        }

        void ApplyZone(Zone zone, BlockOp op)
        {
            switch (op.ZoneChange)
            {
                case ZoneChange.Move:
                {
                    var move = op.ZoneMove;
                    if (move == null || !ZoneCodec.Fits(move.From, World) || !ZoneCodec.Fits(move.To, World))
                        break;
                    // A move turned just before this is cut off where this one
                    // begins, not refused.
                    if (zone.Move != null)
                        zone.Move.Before = null;
                    move.Before = zone.Move;
                    zone.Move = move;
                    zone.At(ServerTick);
                    ZoneMoves++;
                    break;
                }
                case ZoneChange.Shown:
                    zone.Shown = op.Shown;
                    break;
                case ZoneChange.Physics:
                    zone.Physics = op.Physics;
                    // The world is told after a zone's physics are swapped.
                    World.PhysicsChanged();
                    break;
                default:
                    zone.Effects = op.Effects;
                    zone.Team = op.Team;
                    break;
            }
        }

        /// <summary>
        /// Reads the whole snapshot before deciding anything, so the reader is not left
        /// mid-message. It is dropped when not joined, overrun, or not newer than ServerTick, as an
        /// old or repeated packet would be.
        /// </summary>
        void ReadSnapshot(BitReader r)
        {
            uint tick = r.UInt();
            uint ack = r.UInt();
            uint worldRev = r.UInt();
            var mine = Codec.ReadState(r);
            bool had = r.Bool();
            // Health and most health come in tenths: 255 is 25.5.
            double health = had ? r.VarUInt() / 10.0 : -1;
            double most = had ? r.VarUInt() / 10.0 : -1;
            byte heard = r.Byte();
            uint comesBack = r.Bool() ? r.UInt() : 0;
            bool newest = r.Bool();
            int blowAt = 0, strengthAt = 0, from = -1;
            bool critical = false, blocked = false;
            if (newest)
            {
                // Newest blow: a 3-bit counter, 4-bit strength, optional 6-bit attacker id,
                // critical and blocked flags.
                blowAt = (int)r.Read(3);
                strengthAt = (int)r.Read(4);
                from = r.Bool() ? (int)r.Read(6) : -1;
                critical = r.Bool();
                blocked = r.Bool();
            }
            int runCount = r.Byte();
            uint runAt = runCount > 0 ? r.UInt() : 0;
            var run = runCount > 0 ? new BlockOp[runCount] : null;
            for (int i = 0; i < runCount; i++)
                run[i] = Codec.ReadOp(r, Defs?.Texts);
            MatchView match = r.Bool() ? Codec.ReadView(r) : null;
            OwnView own = r.Bool() ? Codec.ReadOwn(r, Defs?.Texts) : null;
            int arrowCount = r.Byte();
            var arrows = arrowCount > 0 ? new ArrowNews[arrowCount] : null;
            for (int i = 0; i < arrowCount; i++)
                arrows[i] = Codec.ReadArrow(r, tick);
            int count = r.Byte();
            if (!Joined || r.Overrun || tick <= ServerTick)
                return;
            ServerTick = tick;
            // The acknowledgement only moves forward and never past Seq.
            if (ack > ackHeard && ack <= Seq)
                ackHeard = ack;
            ZonesAt(tick);
            if (aimed.Count > 0)
                PruneAimed();
            // A hurt is counted when health drops between two snapshots that both report it.
            if (health >= 0 && Health >= 0 && health < Health)
                Hurts++;
            Health = health;
            if (landedKnown)
                Landed += (byte)(heard - landedHeard);
            landedHeard = heard;
            landedKnown = true;
            if (newest)
            {
                // Three-bit wraparound: 1 after 6 gives (1 - 6) & 7 = 3 new blows.
                int turns = (blowAt - blowsHeard) & 7;
                if (turns > 0)
                {
                    // Every hit counted, however many came at once; only the
                    // most recent one's strength and such is here to show.
                    Blows += turns;
                    BlowStrength = strengthAt;
                    BlowFrom = from;
                    BlowCritical = critical;
                    BlowBlocked = blocked;
                }
                blowsHeard = blowAt;
            }
            MostHealth = most;
            ComesBackAt = comesBack;
            OutOnServer = mine.Out;
            for (int i = 0; i < arrowCount; i++)
                Hear(arrows[i]);
            PruneArrows();
            // Ops carried in the snapshot apply only in turn from the next expected number.
            for (int i = 0; i < runCount; i++)
                if ((int)runAt + i == WorldRev + 1)
                    Apply(run[i]);
            // View and own data are replaced only by a newer version.
            if (match != null && match.Version > View.Version)
                View = match;
            if (own != null && own.Version > Own.Version)
                Own = own;

            // Players missing from this snapshot stop being known.
            Others.Clear();
            for (int i = 0; i < count && !r.Overrun; i++)
            {
                var remote = Codec.ReadRemote(r, Controls.Told(Defs));
                if (remote.OnPlatform != 0)
                {
                    // A platform rider's platform tick is the snapshot tick moved by its offset,
                    // not below 0.
                    remote.PlatformTick = (uint)Math.Max(0, tick + remote.PlatformLess);
                    if (!riders.TryGetValue(remote.Id, out var rider))
                        riders[remote.Id] = rider = new Rider();
                    rider.Less = remote.PlatformLess;
                }
                Others[remote.Id] = remote;
                if (!trails.TryGetValue(remote.Id, out var trail))
                    trails[remote.Id] = trail = new List<(uint, RemoteState)>();
                trail.Add((tick, remote));
                // Each trail keeps its newest 32 states.
                if (trail.Count > 32)
                    trail.RemoveAt(0);
            }
            // A 5-bit count, so at most 31 animal positions per snapshot; unknown animals are
            // skipped.
            int stillCount = (int)r.Read(5);
            for (int i = 0; i < stillCount && !r.Overrun; i++)
            {
                var animal = Codec.ReadAnimalPlace(r);
                if (!r.Overrun && Animals.TryGetValue(animal.Id, out var runAnimal))
                    runAnimal.Heard(tick, animal, TickRate);
            }
            DigCodec.Read(r, Digs);

            // When the server's world is ahead of ours, the replay would run on the wrong blocks,
            // so it waits for the ops; only the newest such snapshot is held.
            if (worldRev > WorldRev)
            {
                waiting = new Pending { Has = true, Ack = ack, Rev = worldRev, State = mine };
                return;
            }
            waiting.Has = false;
            Reconcile(ack, mine);
        }

        /// <summary>
        /// A shot starts an arrow unless its id is known or its item is not defined; any other news
        /// stops a flying arrow.
        /// </summary>
        void Hear(in ArrowNews news)
        {
            if (news.Kind == ArrowNewsKind.Shot)
            {
                if (Arrows.ContainsKey(news.Id) || Defs.Item(news.Item) == null)
                    return;
                if (Arrows.Count >= MostArrows)
                {
                    // Whatever has been moving longest is given up for one heard now.
                    ushort drop = 0;
                    uint oldest = uint.MaxValue;
                    foreach (var p in Arrows.Values)
                        if (p.Born < oldest)
                        {
                            oldest = p.Born;
                            drop = p.Id;
                        }
                    Arrows.Remove(drop);
                }
                Arrows[news.Id] = new ArrowView(news, Defs.Item(news.Item), TickRate, ServerTick);
            }
            else if (Arrows.TryGetValue(news.Id, out var arrow) && !arrow.Stopped)
                arrow.Stop(news, ServerTick);
        }

        /// <summary>
        /// Stopped arrows go 10 s after stopping; flying ones go 30 s after birth, counted in
        /// sixteenths of a tick: 480 / 16 = 30 s.
        /// </summary>
        void PruneArrows()
        {
            if (Arrows.Count == 0)
                return;
            var drop = new List<ushort>();
            foreach (var arrow in Arrows.Values)
                if (arrow.Stopped
                        ? ServerTick > arrow.StoppedTick + TickRate * 10
                        : ServerTick * 16.0 > arrow.Born + TickRate * 480.0)
                    drop.Add(arrow.Id);
            foreach (var id in drop)
                Arrows.Remove(id);
        }

        /// <summary>
        /// An arrow's position at RenderTick. One that has come to rest in a platform is moved by
        /// how far the platform has gone since the step it stuck.
        /// </summary>
        public bool ArrowNow(ArrowView arrow, out Flight at)
        {
            if (!arrow.At(RenderTick, World, out at))
                return false;
            if (arrow.Stopped
                && (RenderTick * 16.0 - arrow.Born) / 16.0 >= arrow.StopSteps
                && arrow.InPlatform(World, out var platform, out var step))
            {
                World.Platforms[platform].OffsetAt(step, out long ox, out long oy, out long oz);
                var now = PlatformShown(platform);
                at.X += (long)Math.Round(now.X * 65536) - ox;
                at.Y += (long)Math.Round(now.Y * 65536) - oy;
                at.Z += (long)Math.Round(now.Z * 65536) - oz;
            }
            return true;
        }

        /// <summary>Where it is being shown at, kept in step with the tick the
        /// server is behind by so the past one is reached smoothly, and so a
        /// stall does not pile up and then catch up.</summary>
        public void AdvanceRender(float seconds)
        {
            float want = ServerTick - 2.5f;
            RenderTick += seconds * TickRate;
            if (Math.Abs(want - RenderTick) > TickRate / 2f)
                RenderTick = want;
            else
                RenderTick += (want - RenderTick) * Math.Min(1, seconds * 3);
            // Animals and platform riders move with the render tick.
            foreach (var a in Animals.Values)
                a.Advance(RenderTick, seconds * TickRate, TickRate);
            AdvanceRiders(seconds);
        }

        public bool OtherNow(byte id, out RemoteState state) => Others.TryGetValue(id, out state);

        /// <summary>Where another player is being shown at: between the last two
        /// states received, at the point the rendering tick has reached, which
        /// is a little way behind so one packet either way does not matter.</summary>
        public bool SampleOther(byte id, out Vector3 position, out float yaw, out float pitch, out bool grounded, out bool sneaking)
        {
            position = Vector3.Zero;
            yaw = pitch = 0;
            grounded = true;
            sneaking = false;
            if (!Others.TryGetValue(id, out var state) || !trails.TryGetValue(id, out var trail) || trail.Count == 0)
                return false;
            if (state.Mount != 0 && SeatOn(state.Mount, state.Seat, out var placed, out ushort facing))
            {
                position = new Vector3(placed.X / 65536f, placed.Y / 65536f, placed.Z / 65536f);
                yaw = facing * 360f / 4096f;
                pitch = trail[trail.Count - 1].State.Pitch * 360f / 4096f;
                grounded = false;
                return true;
            }
            int after = 0;
            while (after < trail.Count && trail[after].Tick < RenderTick)
                after++;
            var before = trail[Math.Max(0, after - 1)];
            var later = trail[Math.Min(trail.Count - 1, after)];
            float span = later.Tick - before.Tick;
            float blend = span > 0 ? Math.Min(1, Math.Max(0, (RenderTick - before.Tick) / span)) : 1;
            // A jump too far in one move is a teleport and drawn as one.
            const float km = 65536f;
            long mx = later.State.X - before.State.X, my = later.State.Y - before.State.Y, mz = later.State.Z - before.State.Z;
            // 25 * 65536 * 65536 is five blocks squared in 16.16 units; a longer move is drawn as
            // a jump.
            if (mx * mx + my * my + mz * mz > 25L * 65536 * 65536)
                blend = 1;
            position = new Vector3(
                (before.State.X + mx * blend) / km,
                (before.State.Y + my * blend) / km,
                (before.State.Z + mz * blend) / km);
            if (riders.TryGetValue(id, out var rider) && rider.Platform >= 0 && rider.Share > 0)
            {
                if (World?.Platforms != null && rider.Platform < World.Platforms.Count)
                {
                    var p = World.Platforms[rider.Platform];
                    // Each state's platform offset is taken at its own tick, so the player's place
                    // relative to the platform is blended, then the drawn platform offset is
                    // added.
                    p.OffsetAt((uint)Math.Max(0, StepTickOf(before.Tick, before.State, rider)),
                        out long abx, out long aby, out long abz);
                    p.OffsetAt((uint)Math.Max(0, StepTickOf(later.Tick, later.State, rider)),
                        out long alx, out long aly, out long alz);
                    long lbx = before.State.X - abx, lby = before.State.Y - aby, lbz = before.State.Z - abz;
                    long llx = later.State.X - alx, lly = later.State.Y - aly, llz = later.State.Z - alz;
                    var o = PlatformShown(rider.Platform);
                    var at = new Vector3(
                        (float)((lbx + (double)(llx - lbx) * blend) / km) + o.X,
                        (float)((lby + (double)(lly - lby) * blend) / km) + o.Y,
                        (float)((lbz + (double)(llz - lbz) * blend) / km) + o.Z);
                    position = rider.Share >= 1 ? at : Vector3.Lerp(position, at, rider.Share);
                }
            }
            // The shortest turn on the 4096-step circle: 4000 to 100 gives 196, not -3900.
            int twist = (later.State.Yaw - before.State.Yaw + 4096 + 2048) % 4096 - 2048;
            yaw = (before.State.Yaw + twist * blend) * 360f / 4096f;
            pitch = (before.State.Pitch + (later.State.Pitch - before.State.Pitch) * blend) * 360f / 4096f;
            grounded = later.State.Grounded;
            sneaking = later.State.Sneaking;
            return true;
        }

        public int PiecesLaid { get; private set; }

        /// <summary>
        /// Lays a saved piece of 16x16x16 cells. One for an unbuilt column waits in the world's
        /// piece table.
        /// </summary>
        void ApplyPiece(SavedPiece p)
        {
            if (p == null || p.Packed == null)
                return;
            PiecesLaid++;
            if (!World.ColumnMade(p.X, p.Z))
            {
                // An unbuilt column is unknown here, so what was cut there
                // is kept for after it is built rather than dropped.
                var table = World.Overlay as PieceTable;
                if (table == null)
                    World.Overlay = table = new PieceTable();
                table.Add(p);
                return;
            }
            if (!SaveCodec.UnpackPiece(p.Packed, p))
                return;
            // Only the cells whose shape actually changed are told, not the
            // whole 4096 of them.
            var before = new ushort[4096];
            World.PieceForms(p.X, p.Y, p.Z, before);
            World.LayPiece(p);
            var after = new ushort[4096];
            World.PieceForms(p.X, p.Y, p.Z, after);
            int ox = p.X << 4, oy = p.Y << 4, oz = p.Z << 4;
            for (int i = 0; i < after.Length; i++)
                if (before[i] != after[i])
                    BlockChanged?.Invoke(new Cell(ox + (i & 15), oy + (i >> 8), oz + ((i >> 4) & 15)));
        }

        /// <summary>
        /// Removes, adds or updates an animal. New ones need a nonzero id, a known kind and fewer
        /// than 16384 held. A placed update moves it; otherwise its other fields are copied. News
        /// goes out only when kind, carrier, tint or sleep differ.
        /// </summary>
        void ApplyAnimal(BlockOp op)
        {
            var s = op.Animal;
            if (op.Gone)
            {
                if (Animals.Remove(s.Id))
                    AnimalNews(s, gone: true);
                if (aimed.Count > 0)
                    PruneAimed();
                return;
            }
            if (!Animals.TryGetValue(s.Id, out var animal))
            {
                if (s.Id == 0 || Defs == null || s.Kind >= Defs.Animals.Count || Animals.Count >= 16384)
                    return;
                Animals[s.Id] = new RemoteAnimal(in s, ServerTick);
                AnimalNews(s, gone: false);
                return;
            }
            bool known = animal.State.Kind != s.Kind || animal.State.Carrier != s.Carrier
                || animal.State.Tint != s.Tint || animal.State.Asleep != s.Asleep;
            if (s.Kind >= Defs.Animals.Count)
                return;
            if (op.Placed)
                animal.Placed(s, ServerTick);
            else
            {
                animal.State.Kind = s.Kind;
                animal.State.Carrier = s.Carrier;
                animal.State.Tint = s.Tint;
                animal.State.LightsOff = s.LightsOff;
                animal.State.Flinches = s.Flinches;
                animal.State.Calls = s.Calls;
                animal.State.Asleep = s.Asleep;
                animal.State.Doing = s.Doing;
                animal.State.Flying = s.Flying;
                animal.State.Playing = s.Playing;
                animal.State.PlayedAt = s.PlayedAt;
                animal.State.Rounds = s.Rounds;
                animal.State.PlayAim = s.PlayAim;
                animal.State.Right = s.Right;
                animal.State.Left = s.Left;
                animal.State.Attacks = s.Attacks;
                animal.State.Attack = s.Attack;
                animal.State.DrawnAt = s.DrawnAt;
                animal.State.HealthBar = s.HealthBar;
            }
            if (known)
                AnimalNews(animal.State, gone: false);
        }

        void AnimalNews(AnimalState s, bool gone)
        {
            AnimalChanges++;
            AnimalChanged?.Invoke(s, gone);
        }

        /// <summary>
        /// An animal the own player drives is drawn from the predicted ride, blended with
        /// ShownBefore; any other is sampled at its own play tick.
        /// </summary>
        public bool AnimalNow(ushort id, out AnimalState shown)
        {
            shown = default;
            if (!Animals.TryGetValue(id, out var animal))
                return false;
            if (State.Ride.Drives && State.Ride.Mount == id)
            {
                shown = animal.State;
                var body = State.Ride.Body;
                long bx = body.X, by = body.Y, bz = body.Z;
                int heading = State.Ride.Heading;
                if (ShownBefore.Ride.Drives && ShownBefore.Ride.Mount == id && ShownBlend < 1)
                {
                    var was = ShownBefore.Ride.Body;
                    float blend = Math.Max(0, ShownBlend);
                    bx = was.X + (long)Math.Round((body.X - was.X) * blend);
                    by = was.Y + (long)Math.Round((body.Y - was.Y) * blend);
                    bz = was.Z + (long)Math.Round((body.Z - was.Z) * blend);
                    // The cast to short keeps the heading difference in -32768..32767, so 65530 to
                    // 4 turns by 10.
                    int twist = (short)(State.Ride.Heading - ShownBefore.Ride.Heading);
                    heading = ShownBefore.Ride.Heading + (int)Math.Round(twist * blend);
                }
                shown.X = (int)bx;
                shown.Y = (int)by;
                shown.Z = (int)bz;
                shown.Yaw = Riding.Coarse(heading);
                shown.Grounded = body.Grounded;
                shown.Flying = State.Ride.Model == 1;
                return true;
            }
            return AnimalAt(id, animal.Play, out shown);
        }

        /// <summary>
        /// Where a seat on a mount is and which way it faces, from the mount as drawn. False when
        /// the mount or its kind is unknown.
        /// </summary>
        public bool SeatOn(ushort mount, int seat, out MotionState feet, out ushort facing)
        {
            feet = default;
            facing = 0;
            if (Defs == null || !AnimalNow(mount, out var shown) || shown.Kind < 0
                || shown.Kind >= Defs.Animals.Count)
                return false;
            var def = Defs.Animals[shown.Kind];
            var figure = def.Figure >= 0 && def.Figure < Defs.Figures.Count ? Defs.Figures[def.Figure] : null;
            var body = new MotionState { X = shown.X, Y = shown.Y, Z = shown.Z };
            feet = Riding.RiderAt(body, shown.Yaw, def, figure, seat);
            facing = Riding.FacingOf(shown.Yaw, figure, seat);
            return true;
        }

        /// <summary>Where my own body is being shown as sitting, where it is
        /// riding one and is not at its wheel; false otherwise.</summary>
        public bool PassengerNow(out MotionState feet)
        {
            feet = default;
            return State.Ride.Riding && !State.Ride.Drives
                && SeatOn(State.Ride.Mount, State.Ride.Seat, out feet, out _);
        }

        /// <summary>Where a creature is being shown at by the tick the rendering
        /// is at, blended between the places it was last heard standing. False
        /// if nothing of that id is known to be out there.</summary>
        public bool AnimalAt(ushort id, double tick, out AnimalState shown)
        {
            shown = default;
            if (!Animals.TryGetValue(id, out var animal))
                return false;
            shown = animal.State;
            var steps = animal.Trail;
            if (steps.Count == 0)
                return true;
            int after = 0;
            while (after < steps.Count && steps[after].Id <= tick)
                after++;
            var previous = steps[Math.Max(0, after - 1)];
            var next = steps[Math.Min(steps.Count - 1, after)];
            double from = previous.Id, to = next.Id;
            double blend = 1;
            if (after > 0 && after < steps.Count && to > from)
            {
                if (animal.Stood(after - 1, TickRate))
                    from = Math.Max(from, to - TickRate / 6);
                blend = tick <= from ? 0 : Math.Min(1, (tick - from) / (to - from));
            }
            else if (after == 0)
                next = previous;
            shown.X = (int)(previous.X + (int)Math.Round((next.X - previous.X) * blend));
            shown.Y = (int)(previous.Y + (int)Math.Round((next.Y - previous.Y) * blend));
            shown.Z = (int)(previous.Z + (int)Math.Round((next.Z - previous.Z) * blend));
            int twist = (next.Yaw - previous.Yaw + 4096 + 2048) % 4096 - 2048;
            shown.Yaw = (ushort)((previous.Yaw + (int)Math.Round(twist * blend) + 4096) & 4095);
            shown.Grounded = blend < 0.5 ? previous.Grounded : next.Grounded;
            return true;
        }

        /// <summary>
        /// Undoes acknowledged guesses, replaces the own state with the server's and replays every
        /// later input. Corrections are counted only when the own position actually moves, and not
        /// for passengers or seat changes.
        /// </summary>
        void Reconcile(uint ack, in PlayerState truth)
        {
            if (ack > Seq)
                ack = Seq;
            bool overruled = false;
            // A confirmed guess was already removed by Apply, so any left at or below the ack was
            // not done by the server and is rolled back.
            for (int i = guesses.Count - 1; i >= 0; i--)
            {
                var guess = guesses[i];
                if (guess.Seq <= ack)
                {
                    guesses.RemoveAt(i);
                    int formerPartner = PartnersOf(guess.Cell);
                    if (guess.Before == 0)
                        World.Clear(guess.Cell);
                    else if (guess.BeforePlaced)
                        World.Place(guess.Cell, guess.Before);
                    else
                        World.SetMap(guess.Cell.X, guess.Cell.Y, guess.Cell.Z, guess.Before);
                    Changed(guess.Cell, formerPartner);
                    Rollbacks++;
                    overruled = true;
                }
            }
            // Whether the prediction for the ack is still in the ring.
            bool have = Seq - ack < Ring;
            // A server push that the prediction at the ack lacks was applied late; lateness counts
            // inputs since it.
            if (truth.PushAtSeq != 0 && truth.PushAtSeq <= Seq && have && predicted[ack % Ring].PushAtSeq != truth.PushAtSeq)
            {
                LatePushes++;
                WorstLateness = Math.Max(WorstLateness, (int)(Seq - truth.PushAtSeq) + 1);
            }
            // Nothing to redo when the prediction matched and no guess was undone.
            if (have && !overruled && predicted[ack % Ring].Same(truth))
                return;
            if (have && !predicted[ack % Ring].Same(truth))
                Unlike++;
            var before = State.Motion;
            if (have)
            {
                var won = predicted[ack % Ring].Motion;
                if (won.Hash(0) != truth.Motion.Hash(0))
                {
                    float jump = 0;
                    Trace?.Invoke($"correction at step {ack} (now {Seq}): moved {jump * 100:0.0} cm; server push at {truth.PushAtSeq}, mine at {predicted[ack % Ring].PushAtSeq}; speed server ({truth.Motion.VX},{truth.Motion.VY},{truth.Motion.VZ}) mine ({won.VX},{won.VY},{won.VZ}); grounded {truth.Motion.Grounded}/{won.Grounded}");
                }
            }
            bool seat = have && predicted[ack % Ring].Ride.Mount != truth.Ride.Mount;
            State = truth;
            predicted[ack % Ring] = State;
            uint start = have ? ack + 1 : Seq + 1;
            for (uint s = start; s <= Seq; s++)
            {
                var redone = Player.Step(ref State, ref inputs[s % Ring], s, World, TickRate);
                // A place guessed for an input that still awaits the server keeps its item spent,
                // even if the replay does not place.
                if (redone.Kind != EditKind.Place && inputs[s % Ring].Edit == EditKind.Place
                    && guesses.Exists(g => g.Seq == s && g.Placed))
                    Player.TakeOne(ref State, inputs[s % Ring].Slot);
                predicted[s % Ring] = State;
            }
            if (State.Ride.Riding && !State.Ride.Drives)
                return;
            if (seat)
                return;
            long jx = State.Motion.X - before.X;
            long jy = State.Motion.Y - before.Y;
            long jz = State.Motion.Z - before.Z;
            if (jx != 0 || jy != 0 || jz != 0)
            {
                float jump = Fix.Sqrt(jx * jx + jy * jy + jz * jz) / 65536f;
                Trace?.Invoke($"seen to jump {jump * 100:0.0} cm: corrected from step {ack} (now {Seq}), grounded {truth.Motion.Grounded}, phase {truth.Motion.Phase}");
                Corrections++;
                LastCorrection = jump;
                if (jump > WorstCorrection)
                    WorstCorrection = jump;
            }
        }

        /// <summary>
        /// The prediction stored for an input number, valid for the last Ring inputs.
        /// </summary>
        public PlayerState Predicted(uint seq) => predicted[seq % Ring];

        public void OnPeerConnected(NetPeer peer) { }
        /// <summary>
        /// The server's text, when it sent some, becomes the problem; otherwise the disconnect
        /// reason.
        /// </summary>
        public void OnPeerDisconnected(NetPeer peer, DisconnectInfo info)
        {
            Joined = false;
            AtlasOpen = false;
            Problem = info.AdditionalData != null && info.AdditionalData.AvailableBytes > 0
                ? System.Text.Encoding.UTF8.GetString(info.AdditionalData.RawData, info.AdditionalData.Position, info.AdditionalData.AvailableBytes)
                : string.Format("disconnected ({0})", info.Reason);
        }
        public void OnNetworkError(IPEndPoint endPoint, SocketError socketError) => Problem = string.Format("network error {0}", socketError);
        public void OnNetworkReceiveUnconnected(IPEndPoint remoteEndPoint, NetPacketReader reader, UnconnectedMessageType messageType) { }
        public void OnNetworkLatencyUpdate(NetPeer peer, int latency) { }
        /// <summary>
        /// A client refuses every incoming connection.
        /// </summary>
        public void OnConnectionRequest(ConnectionRequest request) => request.Reject();
    }
}
