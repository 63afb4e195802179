/*
 * Runs several per-animal and per-session rules for a room: meters, item and timed stats, moving
 * platforms, played body states with their cues, region banners and riding lookups. StepMeters
 * turns an animal's motion into an activity, advances its meters and reports every threshold
 * crossed, while LimitByMeters and CannotFly read the same limits to restrain movement. Layered
 * builds a stat value from the character layer, carried, held, worn and equipped items and
 * unexpired timed entries, and Numbers drops expired timed entries and reapplies stats.
 * StartPlatforms validates platforms and allocates per-platform call windows; Stop, Start and Send
 * pass a rate limit before NewRun applies and records the new run. Plays and Situated turn elapsed
 * time into Tell cues through Falls, and events go through Raise with Dispatch after them.
 */
using System;
using System.Collections.Generic;
using Vellevan.Api;
using Vellevan.Core;
using Vellevan.Net;

namespace Vellevan.Server
{
    public sealed partial class Room : IMatch, IAtlasMatch, IBreathMatch, IChestMatch, IEquipMatch, IHoldingMatch, IScreensMatch, IShootingMatch, ISiteMatch, IToolsMatch, IWordsMatch
    {
        /// <summary>
        /// Pace is the first item of Meters.Limits and scales the walk speed as a 16.16 factor. For
        /// example, Walk 0, Def.Speed 1000 and pace 32768 give walk 1000*32768&gt;&gt;16 = 500,
        /// which DoingOf compares with the horizontal speed. Crossings are reported only when Step
        /// returns a different array reference from the one passed in.
        /// </summary>
        private void StepMeters(Animal a, bool ridden)
        {
            var def = a.Def;
            // Animals with no meter array, and kinds with no meter rules, are left alone.
            if (a.Meter == null || def.Meters == null) return;
            int pace = Vellevan.Core.Meters.Limits(def.Meters, a.TunedMeters, a.Meter).Item1;
            long vx = a.Motion.VX, vz = a.Motion.VZ;
            // The root of the squared horizontal velocity is capped at int.MaxValue before the
            // cast.
            int speed = (int)Math.Min(int.MaxValue, Fix.Sqrt(vx * vx + vz * vz));
            int walk = (int)((long)(a.Walk != 0 ? a.Walk : def.Speed) * pace >> 16);
            var doing = Vellevan.Core.Meters.DoingOf(a.Carrier != null, a.Asleep, a.Motion.Swimming, a.Motion.Grounded, a.Flying, speed, walk);
            var was = a.Meter;
            // MeterStill and MeterTick are passed by ref, so Step keeps its counters on the animal
            // between calls.
            a.Meter = Vellevan.Core.Meters.Step(def.Meters, a.TunedMeters, was, doing, ridden, ref a.MeterStill, ref a.MeterTick, TickRate);
            if (was != a.Meter) MetersCrossed(a, was, a.Meter);
        }
        /// <summary>
        /// Takes meter state carried in a RideState. The two counters are copied whenever both
        /// arrays exist. The array itself is adopted only when it is a different reference of the
        /// same length, and only then are crossings reported.
        /// </summary>
        private void MetersFromRide(Animal a, in RideState r)
        {
            if (r.Meter == null || a.Meter == null) return;
            a.MeterStill = r.Still;
            a.MeterTick = r.MeterTick;
            if (a.Meter == r.Meter || r.Meter.Length != a.Meter.Length) return;
            var was = a.Meter;
            a.Meter = r.Meter;
            MetersCrossed(a, was, a.Meter);
        }
        /// <summary>
        /// For each meter whose value or Spent figure changed, Crossed returns a bit mask, and each
        /// set bit c raises one "meter" event naming the rule and Meters.Crossings[c]. Nothing is
        /// raised when the mod does not hear meters or the arrays do not have the length the rules
        /// need.
        /// </summary>
        private void MetersCrossed(Animal a, int[] was, int[] now)
        {
            var rules = a.Def.Meters;
            if (rules == null || was == null || now == null || !Mod.HearsMeters) return;
            if (was.Length != now.Length || now.Length != Vellevan.Core.Meters.Length(rules.Count)) return;
            for (int m = 0; m < rules.Count; m++)
            {
                if (was[m] == now[m] && Vellevan.Core.Meters.Spent(was, rules.Count, m) == Vellevan.Core.Meters.Spent(now, rules.Count, m)) continue;
                int crossed = Vellevan.Core.Meters.Crossed(rules, a.TunedMeters, was, now, m);
                for (int c = 0; c < Vellevan.Core.Meters.Crossings.Length; c++)
                {
                    if ((crossed & 1 << c) == 0) continue;
                    // The name and crossing are copied into locals, so the closure captures fixed
                    // values and not the loop variables m and c, which keep changing.
                    string name = rules[m].Name, how = Vellevan.Core.Meters.Crossings[c];
                    // The closure checks a.Gone when it runs, so a removed animal raises no
                    // crossing.
                    Raise("meter", () => { if (!a.Gone) Mod.MeterCrossed(this, a, name, how); });
                }
            }
        }
        /// <summary>
        /// Bit 2 of the limits mask is the one that forces a landing in LimitByMeters.
        /// </summary>
        private static bool CannotFly(Animal a)
            => a.Meter != null && (Vellevan.Core.Meters.Limits(a.Def.Meters, a.TunedMeters, a.Meter).Item2 & 2) != 0;
        /// <summary>
        /// Applies the limits mask in this order: bit 1 caps speed at the walk speed on the ground,
        /// then pace scales the capped speed. Bit 8 stops horizontal movement and jumping on the
        /// ground, bit 4 stops jumping, and bit 2 makes a flyer over ground land unless it always
        /// flies. For example, speed 2000, walk 1000, bit 1 and pace 49152 give 1000, then 750.
        /// </summary>
        private void LimitByMeters(Animal a, ref MoveInput input, ref int speed)
        {
            var (pace, limits) = Vellevan.Core.Meters.Limits(a.Def.Meters, a.TunedMeters, a.Meter);
            // A pace of exactly one with no limits leaves input and speed untouched.
            if (pace == Fix.One && limits == 0) return;
            if ((limits & 1) != 0 && !a.Flying)
                speed = Math.Min(speed, a.Walk != 0 ? a.Walk : a.Def.Speed);
            if (pace != Fix.One)
                speed = (int)((long)speed * pace >> 16);
            if ((limits & 8) != 0 && !a.Flying)
            {
                input.MoveX = 0;
                input.MoveZ = 0;
                input.Jump = false;
            }
            if ((limits & 4) != 0) input.Jump = false;
            // Landing is set here, and the !a.Landing test keeps a landing in progress from being
            // started again on later calls.
            if ((limits & 2) != 0 && a.Flying && !a.Landing && !a.Def.FliesAlways && GroundUnder(a))
            {
                EndSwoop(a);
                a.Landing = true;
                StartAfresh(a);
            }
        }

        /// <summary>
        /// Computed once and kept in itemNumbers: true if any item kind has numbers or attributes.
        /// </summary>
        private bool ItemNumbers => itemNumbers ??= Defs.Items.Exists(i => i.Numbers.Length > 0 || i.Attributes.Length > 0);

        /// <summary>
        /// Order matters: character layer first, then hotbar items, worn and off-hand items,
        /// equipped items, unexpired timed entries, and finally the clamp to Stats.Least and
        /// Stats.Most.
        /// </summary>
        private double Layered(Session s, Stat stat, double v)
        {
            v = CharacterLayer(s, stat, v);
            // With no item numbers and no timed entries, the value skips item work. It is returned
            // unclamped only when there is no character and no attributes.
            if (!ItemNumbers && s.Timed.Count == 0)
                return s.Character < 0 && !Attrs.Any ? v
                    : Math.Max(Stats.Least(stat), Math.Min(Stats.Most(stat), v));
            if (ItemNumbers)
            {
                var h = s.State.Hotbar;
                if (h != null)
                    for (int i = 0; i < h.Size; i++)
                    {
                        var d = Defs.Item(h.Item(i));
                        if (d != null && d.Numbers.Length > 0
                            && (d.When == ItemWhen.Carried || d.When == ItemWhen.Held && i == s.State.Held))
                            for (int n = Math.Max(1, Math.Min(8, d.When == ItemWhen.Carried ? h.Count(i) : 1)), copy = 0; copy < n; copy++)
                                v = With(stat, v, d.Numbers);
                    }
                // Only Worn items count from the worn and off-hand slots, so an item whose When is
                // Held adds nothing there.
                foreach (byte id in new[] { s.State.Worn, s.State.OffHand })
                    if (Defs.Item(id) is { } d && d.Numbers.Length > 0 && d.When == ItemWhen.Worn)
                        v = With(stat, v, d.Numbers);
                foreach (var d in EquippedDefs(s))
                    if (d.Numbers.Length > 0 && CountsWorn(d))
                        v = With(stat, v, d.Numbers);
            }
            // Entries whose end tick has passed are ignored even before Numbers removes them.
            foreach (var (timedStat, factor, until) in s.Timed)
                if (timedStat == stat && until > Tick)
                    v = Apply(stat, v, factor);
            return Math.Max(Stats.Least(stat), Math.Min(Stats.Most(stat), v));
        }
        /// <summary>
        /// Every number for this stat applies in array order, so several matching numbers compound.
        /// </summary>
        static double With(Stat stat, double v, Vellevan.Core.ItemNumber[] numbers)
        {
            foreach (var k in numbers) if (k.Stat == (int)stat) v = Apply(stat, v, k.Factor);
            return v;
        }
        /// <summary>
        /// Share stats combine as independent chances. For example 0.5 and 0.2 give 1 - 0.5*0.8 =
        /// 0.6. Regen adds, and every other stat multiplies.
        /// </summary>
        static double Apply(Stat stat, double v, double x) => Stats.Share(stat) ? 1 - (1 - v) * (1 - x)
            : stat == Stat.Regen ? v + x : v * x;

        /// <summary>
        /// Keeps one timed entry per stat: a new call replaces the old one. Duration rounds to
        /// ticks with a minimum of one, so 0.5 seconds at 20 ticks a second lasts 10 ticks, and 0
        /// seconds lasts 1. timedCount goes up so Numbers does not return early, and stats apply at
        /// once.
        /// </summary>
        public void SetStatFor(Session s, Stat stat, double value, double seconds)
        {
            CheckStat(stat, value);
            s.Timed.RemoveAll(p => p.Item1 == stat);
            s.Timed.Add((stat, value, Tick + (uint)Math.Max(1.0, Math.Round(seconds * TickRate))));
            timedCount++;
            ApplyStats(s, false);
        }
        /// <summary>
        /// Drops expired timed and attribute entries from every session. Stats and attributes are
        /// reapplied for a session when item numbers exist, or when that session lost an entry.
        /// timedCount is then reset to the true remaining total, so it falls to zero once all
        /// entries expire.
        /// </summary>
        private void Numbers()
        {
            if (!ItemNumbers && timedCount == 0) return;
            int after = 0;
            foreach (var s in sessions)
            {
                int was = s.Timed.Count + s.AttributeTimed.Count;
                s.Timed.RemoveAll(p => p.Item3 <= Tick);
                s.AttributeTimed.RemoveAll(p => p.Item3 <= Tick);
                after += s.Timed.Count + s.AttributeTimed.Count;
                if (ItemNumbers || s.Timed.Count + s.AttributeTimed.Count != was)
                {
                    ApplyStats(s, false);
                    HearAttributes(s);
                }
            }
            timedCount = after;
        }

        /// <summary>
        /// Incremented once for each platform arrival that PlatformsAt sees.
        /// </summary>
        public int PlatformArrivals { get; private set; }
        /// <summary>
        /// Incremented each time PlatformCallCounts refuses a call.
        /// </summary>
        public int PlatformCallsRefused { get; private set; }

        /// <summary>
        /// Throws on the first bad platform, naming the room. An empty set becomes null so later
        /// passes skip platforms entirely. Each platform needs a path PathRefusal accepts, a box of
        /// 1 to 16 cells on each side with one value per cell, speed 8 to 128 and rest 0 to 600.
        /// Forms are filled for every platform before set.Prepare runs.
        /// </summary>
        private void StartPlatforms()
        {
            var set = World.Platforms;
            if (set == null) return;
            if (set.Count == 0) { World.Platforms = null; return; }
            if (set.Count > 8)
                throw new InvalidOperationException($"{Info.Id}: a map has at most 8 platforms, and this one has {set.Count}");
            foreach (var p in set.List)
            {
                var refused = Vellevan.Core.Platform.PathRefusal(p.StopX, p.StopY, p.StopZ, p.Loop);
                if (refused != null)
                    throw new InvalidOperationException($"{Info.Id}: platform '{p.Name}': {refused}");
                if (p.SizeX < 1 || p.SizeY < 1 || p.SizeZ < 1 || p.SizeX > 16 || p.SizeY > 16 || p.SizeZ > 16
                    || p.Values == null || p.Values.Length != p.Cells)
                    throw new InvalidOperationException($"{Info.Id}: platform '{p.Name}' is not a box of 1 to 16 blocks on each side");
                if (p.Speed < 8 || p.Speed > 128 || p.Rest < 0 || p.Rest > 600)
                    throw new InvalidOperationException($"{Info.Id}: platform '{p.Name}' moves at {p.Speed} sixteenths of a block a second and rests {p.Rest} tenths of a second");
                p.Forms = new ushort[p.Cells];
                for (int i = 0; i < p.Cells; i++)
                    p.Forms[i] = World.FormOf(World.Normal(p.Values[i]));
            }
            set.Prepare(TickRate);
            set.Ways();
            platformCalls = new List<uint>[set.Count];
            // Each platform gets its own list of recent call ticks for the rate limit.
            for (int i = 0; i < set.Count; i++) platformCalls[i] = new List<uint>(4);
        }
        /// <summary>
        /// Uses the client's world tick when it is nonzero and between 30 ticks behind and 6 ticks
        /// ahead of Tick, or falls back to Tick. At Tick 1000, 975 and 1006 are kept, while 960 and
        /// 1007 give 1000. The ulong casts keep w+30 and Tick+6 from wrapping.
        /// </summary>
        private uint PlatformTickOf(in PlayerInput input)
        {
            uint w = input.World;
            return w != 0 && (ulong)w + 30 >= Tick && (ulong)w <= (ulong)Tick + 6 ? w : Tick;
        }
        /// <summary>
        /// Only a player standing on a platform gets an offset: StepWorld minus Tick, clamped to
        /// -128..127.
        /// </summary>
        private int PlatformLess(Session s)
            => s.State.Motion.OnPlatform != 0 ? (int)Math.Max(-128, Math.Min(127, (long)s.StepWorld - (long)Tick)) : 0;
        private void PlatformsAt()
        {
            var set = World.Platforms;
            if (set == null) return;
            for (int i = 0; i < set.Count; i++)
            {
                var p = set[i];
                // ArrivedAt gives the stop reached at this tick, and Dispatch follows each
                // arrival's event.
                if (!p.ArrivedAt(Tick, out int stop)) continue;
                PlatformArrivals++;
                Raise("platform", () => Mod.PlatformStopped(this, p, stop));
                Dispatch();
            }
        }
        /// <summary>
        /// A sliding one-second window per platform allows 4 calls. At 20 ticks a second, calls at
        /// ticks 100 to 103 pass and one at 110 is refused, but one at 120 passes because tick 100
        /// has left the window.
        /// </summary>
        private bool PlatformCallCounts(int i)
        {
            var times = platformCalls[i];
            // Tick - t is unsigned, so the age is correct as long as no entry is newer than Tick.
            times.RemoveAll(t => Tick - t >= (uint)TickRate);
            if (times.Count >= 4) { PlatformCallsRefused++; return false; }
            times.Add(Tick);
            return true;
        }
        /// <summary>
        /// A null platform, a room without platforms, or a platform not in the list throws
        /// ArgumentException.
        /// </summary>
        private int PlatformIndex(Vellevan.Core.Platform platform)
        {
            int i = platform == null || World.Platforms == null ? -1 : World.Platforms.List.IndexOf(platform);
            if (i < 0) throw new ArgumentException("no such platform");
            return i;
        }
        /// <summary>
        /// The run is applied to the set first, then recorded as a Platform op with By 255.
        /// </summary>
        private void NewRun(int i, in PlatformRun run)
        {
            World.Platforms.Take(i, run);
            Record(new BlockOp { Kind = OpKind.Platform, Platform = i, Run = run, By = 255 });
        }
        public void StopPlatform(Vellevan.Core.Platform platform)
        {
            int i = PlatformIndex(platform);
            // A platform already standing still is left alone before the rate limit is checked, so
            // such calls use no budget.
            if (!platform.RunAt(Tick).Going) return;
            if (!PlatformCallCounts(i)) return;
            NewRun(i, platform.Stopped(Tick));
        }
        public void StartPlatform(Vellevan.Core.Platform platform)
        {
            int i = PlatformIndex(platform);
            var run = platform.RunAt(Tick);
            // A platform moving on its own route is left alone, but one heading to a sent stop can
            // be started again.
            if (run.Going && !run.Sent) return;
            if (!PlatformCallCounts(i)) return;
            NewRun(i, platform.Started(Tick));
        }
        public void SendPlatform(Vellevan.Core.Platform platform, int stop)
        {
            int i = PlatformIndex(platform);
            // A bad stop index throws before the rate limit is consulted.
            if (stop < 0 || stop >= platform.Stops)
                throw new ArgumentException($"platform '{platform.Name}' has stops 0 to {platform.Stops - 1}, not {stop}");
            if (!PlatformCallCounts(i)) return;
            NewRun(i, platform.SentTo(Tick, stop));
        }

        /// <summary>
        /// Throws on the first bad movement, when the movements' numbers total more than 60000, or
        /// when written movements or played states need a higher content level. It then marks each
        /// animal kind that has a state the game chooses itself whose movements hold Tell cues;
        /// Plays uses these marks to run Situated only for those kinds.
        /// </summary>
        private void CheckMoves()
        {
            int numbers = 0;
            foreach (var m in Defs.Moves)
            {
                numbers += m.Numbers;
                var problem = MoveProblem(m);
                if (problem != null)
                    throw new InvalidOperationException($"{Info.Id}: the movement '{m.Name}' cannot be: {problem}");
            }
            if (numbers > 60000)
                throw new InvalidOperationException($"{Info.Id}: the movements hold {numbers} numbers; a game's hold at most 60000 together");
            if (Defs.Animals.Exists(k => k.States.Exists(s => s.SaysPlay || Vellevan.Core.Moves.Writes(s))) && Info.ContentLevel < Vellevan.Core.Moves.ContentLevel)
                throw new InvalidOperationException($"{Info.Id}: a mode with written movements or states the rules play needs content level 29, and says {Info.ContentLevel}");
            situationTells = new bool[Defs.Animals.Count];
            for (int i = 0; i < Defs.Animals.Count; i++)
                foreach (var state in Defs.Animals[i].States)
                    if (!state.Played && Tells(state))
                        situationTells[i] = anySituationTells = true;
            CheckBreath();
            CheckGrips();
        }
        /// <summary>
        /// Returns the first problem found, or null. A negative Body is allowed, but then any track
        /// or cue that targets a part fails.
        /// </summary>
        private string MoveProblem(MoveDef m)
        {
            var body = m.Body >= 0 && m.Body < Defs.Figures.Count ? Defs.Figures[m.Body] : null;
            if (m.Body >= Defs.Figures.Count) return "its body is not among the figures";
            if (m.Length == 0 || m.Tracks.Length == 0) return "it has no length or no tracks";
            foreach (var track in m.Tracks)
                if (track.Target == MoveTarget.Part && (body == null || track.Part < 0 || track.Part >= body.Parts.Count))
                    return "a track names a part its body does not have";
            foreach (var cue in m.Cues)
                if ((cue.Kind == CueKind.Effect || cue.Kind == CueKind.Aimed)
                    && (cue.Effect < 0 || cue.Effect >= Defs.Effects.Count
                        || cue.Target == MoveTarget.Part && (body == null || cue.Part < 0 || cue.Part >= body.Parts.Count)))
                    return "a cue names an effect or a part the tables do not have";
            return null;
        }
        /// <summary>
        /// Written is a 1-based index into Defs.Moves, and 0 or an out-of-range value is skipped.
        /// Only movements with Stride 0 are searched for Tell cues.
        /// </summary>
        private bool Tells(BodyStateDef s)
        {
            foreach (var use in s.Moves)
            {
                if (use.Written <= 0 || use.Written > Defs.Moves.Count) continue;
                var m = Defs.Moves[use.Written - 1];
                if (m.Stride != 0) continue;
                foreach (var cue in m.Cues)
                    if (cue.Kind == CueKind.Tell) return true;
            }
            return false;
        }

        public bool PlayAnimal(Animal a, int state, int rounds) => PlayAnimal(a, state, rounds, EffectAim.Ahead);
        /// <summary>
        /// A negative state stops playing; only states of 0 or more are validated. Play and stop
        /// calls share a budget of 8 per one-second window, and the ninth returns false even for a
        /// stop with nothing playing. Playing holds state+1 so 0 means nothing.
        /// </summary>
        public bool PlayAnimal(Animal a, int state, int rounds, EffectAim aim)
        {
            CheckAnimal(a);
            var states = a.Def.States;
            if (state >= 0)
            {
                if (state >= states.Count || !states[state].Played)
                    throw new ArgumentException(state >= states.Count ? $"a {a.Def.Name} has no state {state}"
                        : $"the state {states[state].Name} is one the game starts by itself, not one the rules play");
                if (rounds < 1 || rounds > Crowd)
                    throw new ArgumentException($"a state is played 1 to {Crowd} times, not {rounds}");
                if (a.Asleep)
                    throw new InvalidOperationException($"the {a.Def.Name} is asleep, and an animal asleep plays nothing: wake it first (a:wake())");
            }
            if (Tick - a.PlaysSince >= (uint)TickRate)
            {
                a.PlaysSince = Tick;
                a.PlaysCounted = 0;
            }
            if (++a.PlaysCounted > 8) return false;
            if (state < 0)
            {
                if (a.Playing == 0) return true;
                a.Playing = 0;
                playingAnimals.Remove(a);
                RecordChange(a);
                return true;
            }
            a.Playing = state + 1;
            a.PlayedAt = Tick;
            a.Rounds = (byte)rounds;
            a.PlayAim = aim;
            // PlayHeard starts at -1 so Falls counts a cue placed at time 0 on the first pass.
            a.PlayHeard = -1;
            // The position at the start is kept for Held, which steers a flyer back to it.
            a.HeldX = a.Motion.X;
            a.HeldY = a.Motion.Y;
            a.HeldZ = a.Motion.Z;
            if (!playingAnimals.Contains(a)) playingAnimals.Add(a);
            RecordChange(a);
            Say($"animal {a.Id} plays {states[state].Name}");
            return true;
        }
        /// <summary>
        /// Clears play silently, with no RecordChange and no event.
        /// </summary>
        private void EndPlay(Animal a)
        {
            if (a.Playing == 0) return;
            a.Playing = 0;
            playingAnimals.Remove(a);
        }
        private BodyStateDef PlayedState(Animal a)
            => a.Playing <= 0 || a.Playing > a.Def.States.Count ? null : a.Def.States[a.Playing - 1];
        private bool Holds(Animal a) => a.Playing > 0 && (PlayedState(a)?.Holds ?? false);
        /// <summary>
        /// A held animal gets only its yaw and no jump. A flyer is also pushed toward its held X
        /// and Z at flight speed, and it climbs or sinks when it is more than 32768 above or below
        /// its held Y.
        /// </summary>
        private MoveInput Held(Animal a, out int speed)
        {
            speed = a.Def.Speed;
            a.JumpAsked = false;
            var input = new MoveInput { Yaw = a.Yaw };
            if (!a.Flying) return input;
            speed = a.Def.FlightSpeed;
            Push(a, ref input, a.HeldX, a.HeldZ, speed, true, double.MaxValue, false);
            if (a.Motion.Y < a.HeldY - 32768) input.Jump = true;
            else if (a.Motion.Y > a.HeldY + 32768) input.Sneak = true;
            return input;
        }
        /// <summary>
        /// The loop runs backward so RemoveAt(i) does not skip entries. Elapsed ticks times 100 are
        /// compared with round*rounds*TickRate, so round is in hundredths of a second. At 20 ticks
        /// a second, round 150 and 2 rounds end after 60 ticks. States that stay, or have a zero
        /// round, never end.
        /// </summary>
        private void Plays()
        {
            for (int i = playingAnimals.Count - 1; i >= 0; i--)
            {
                var a = playingAnimals[i];
                var state = a.Gone ? null : PlayedState(a);
                if (state == null)
                {
                    if (!a.Gone) a.Playing = 0;
                    playingAnimals.RemoveAt(i);
                    continue;
                }
                long since = (Tick - a.PlayedAt) * 100L;
                int round = Vellevan.Core.Moves.Round(state, Defs.Moves);
                long length = (long)round * a.Rounds * TickRate;
                bool ends = !state.Stays && round > 0;
                // An ending state's heard time stops at its length, so cues past the end are not
                // told.
                long heard = ends ? Math.Min(since, length) : since;
                if (heard > a.PlayHeard) HearPlayed(a, state, a.PlayHeard, heard, round, a.Rounds);
                a.PlayHeard = Math.Max(a.PlayHeard, heard);
                if (ends && since >= length)
                {
                    int played = a.Playing - 1;
                    a.Playing = 0;
                    playingAnimals.RemoveAt(i);
                    Raise("played", () => { if (!a.Gone) Mod.Played(this, a, played); });
                }
            }
            if (anySituationTells)
                foreach (var a in animals)
                    if (!a.Gone && a.Kind < situationTells.Length && situationTells[a.Kind])
                        Situated(a);
            Dispatch();
        }
        /// <summary>
        /// Cue times are scaled by TickRate into the same units as from and to. Looping movements
        /// repeat each movement length without limit. Other movements repeat each round, up to the
        /// number of rounds, and only when the cue falls within the round.
        /// </summary>
        private void HearPlayed(Animal a, BodyStateDef state, long from, long to, int round, int rounds)
        {
            long roundLength = (long)round * TickRate;
            foreach (var use in state.Moves)
            {
                if (use.Written <= 0 || use.Written > Defs.Moves.Count) continue;
                var m = Defs.Moves[use.Written - 1];
                if (m.Stride != 0) continue;
                foreach (var cue in m.Cues)
                {
                    if (cue.Kind != CueKind.Tell) continue;
                    long at = (long)cue.At * TickRate;
                    long times = m.Loop ? Falls(at, (long)m.Length * TickRate, from, to, -1)
                        : roundLength > 0 && cue.At <= round ? Falls(at, roundLength, from, to, rounds) : 0;
                    for (long n = 0; n < times; n++) Tell(a, cue.Name);
                }
            }
        }
        /// <summary>
        /// The state the game chooses is followed only while it has Tell cues. A change resets the
        /// start tick and heard time so the new state's cues count from zero. Cues of movements
        /// that do not loop fire once.
        /// </summary>
        private void Situated(Animal a)
        {
            var state = StateOf(a);
            if (!Tells(state)) state = null;
            if (state != a.Situated)
            {
                a.Situated = state;
                a.SituatedAt = Tick;
                a.SituatedHeard = -1;
            }
            if (state == null) return;
            long now = (Tick - a.SituatedAt) * 100L;
            foreach (var use in state.Moves)
            {
                if (use.Written <= 0 || use.Written > Defs.Moves.Count) continue;
                var m = Defs.Moves[use.Written - 1];
                if (m.Stride != 0) continue;
                foreach (var cue in m.Cues)
                {
                    if (cue.Kind != CueKind.Tell) continue;
                    long at = (long)cue.At * TickRate;
                    long times = m.Loop ? Falls(at, (long)m.Length * TickRate, a.SituatedHeard, now, -1)
                        : Falls(at, 1, a.SituatedHeard, now, 1);
                    for (long n = 0; n < times; n++) Tell(a, cue.Name);
                }
            }
            a.SituatedHeard = now;
        }
        private void Tell(Animal a, string name)
            => Raise("cue", () => { if (!a.Gone) Mod.Cue(this, a, name); });
        /// <summary>
        /// Counts the times first+k*period, with k ≥ 0, that fall in (from, to], and only k below
        /// limit when limit is positive. For example, first 100, period 300, from 150 and to 800
        /// count 400 and 700, giving 2; with limit 2 only 400 remains.
        /// </summary>
        private static long Falls(long first, long period, long from, long to, long limit)
        {
            if (period <= 0 || to < first || limit == 0) return 0;
            long last = (to - first) / period;
            long before = from < first ? -1 : (from - first) / period;
            if (limit > 0) last = Math.Min(last, limit - 1);
            return Math.Max(0, last - before);
        }

        public int LandsTold { get; private set; }

        /// <summary>
        /// Iterates over a copy of sessions and checks each is still present, because Dispatch
        /// inside the loop may remove sessions. Work happens only when a player enters a new cell.
        /// A banner is shown only when the player had a region before and its text is found.
        /// </summary>
        private void Lands()
        {
            var terrain = World.Recipe?.Terrain;
            if (terrain?.Regions == null) return;
            foreach (var s in sessions.ToArray())
            {
                if (!sessions.Contains(s) || s.State.Out) continue;
                var p = s.State.Motion;
                int x = Fix.Cell(p.X), z = Fix.Cell(p.Z);
                if (x == s.RegionX && z == s.RegionZ) continue;
                s.RegionX = x;
                s.RegionZ = z;
                if (x < 0 || z < 0 || x >= World.SizeX || z >= World.SizeZ) continue;
                int before = s.Region;
                int now = terrain.RegionHeld(x, z, before);
                if (now == before) continue;
                s.Region = now;
                var region = terrain.Regions[now];
                if (before >= 0 && region.Banner && region.Text != null)
                {
                    int text = Defs.TextIndex(region.Text);
                    if (text >= 0)
                    {
                        Tell(s, new Vellevan.Core.Text(text, Array.Empty<TextValue>()));
                        LandsTold++;
                    }
                }
                // Region 0 is reported as no name on either side.
                string nowName = now > 0 ? region.Name : null;
                string beforeName = before > 0 ? terrain.Regions[before].Name : null;
                Raise("region", () => Mod.RegionChanged(this, s, nowName, beforeName));
                Dispatch();
            }
        }

        public Animal AnimalById(ushort id) => FindAnimal(id);
        /// <summary>
        /// Out-of-range figure indices give null.
        /// </summary>
        private Figure FigureOf(Animal a)
            => a.Def.Figure < 0 || a.Def.Figure >= Defs.Figures.Count ? null : Defs.Figures[a.Def.Figure];
        /// <summary>
        /// A tuned ride rule, when present, replaces the kind's own.
        /// </summary>
        public RideRule RideOf(Animal a) => a.Tuned ?? a.Def.Ride;
        /// <summary>
        /// The figure names the driver's seat. No figure, no riders or a seat out of range give
        /// null.
        /// </summary>
        public Session DriverOf(Animal a)
        {
            int seat = FigureOf(a)?.DriverSeat ?? -1;
            if (a.Riders == null || seat < 0 || seat >= a.Riders.Length) return null;
            return a.Riders[seat];
        }
        /// <summary>
        /// Discards the out value of the full Mount overload.
        /// </summary>
        public bool Mount(Session s, Animal a, int seat = -1, bool byRules = false)
            => Mount(s, a, seat, byRules, true, out _);
    }
}
