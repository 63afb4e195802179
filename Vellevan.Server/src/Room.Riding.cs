using System;
using System.Collections.Generic;
using System.Linq;
using Vellevan.Api;
using Vellevan.Core;

namespace Vellevan.Server {
    public sealed partial class Room : IMatch {
        /// <summary>Sit <paramref name="s"/> on a seat of <paramref name="a"/>, until they
        /// come off or the animal goes. A negative <paramref name="seat"/> takes the driver's
        /// seat when free, else any free one. <paramref name="byRules"/> is for the code
        /// that already settled the seat itself; <paramref name="ask"/> asks the mod first.</summary>
        public bool Mount(Session s, Animal a, int seat, bool byRules, bool ask, out bool refused) {
            refused = false;
            if (s.State.Out || s.State.Ride.Riding || a.Gone || a.Carrier != null
                || s.Carried != 0 || s.CarriedAnimal != null) return false;
            var body = FigureOf(a);
            if (body == null || body.Seats.Count == 0) return false;
            // Riders is sized once, from the figure's seat count at the first mount.
            a.Riders ??= new Session[body.Seats.Count];
            if (seat >= 0) {
                if (seat >= body.Seats.Count || a.Riders[seat] != null) return false;
            } else {
                // The driver's place by default, then any that is free.
                int driver = body.DriverSeat;
                // A driver seat of -1 means the figure has none, and any free seat is taken.
                seat = driver >= 0 && a.Riders[driver] == null
                    ? driver : Array.FindIndex(a.Riders, x => x == null);
                if (seat < 0) return false;
            }
            // A mod answer of true lets the ride begin even where the animal's rule forbids
            // riding; false refuses it outright.
            bool? call = ask ? AskRide(s, a, seat) : null;
            if (call == false) { refused = true; return false; }
            if (call != true && !byRules) {
                var rule = RideOf(a);
                // Without a mod answer and outside the rules path, only a rule whose Ride is 1
                // lets the animal be ridden.
                if (rule == null || rule.Ride != 1) return false;
            }
            // A seat marked for the driver only drives when the animal has a ride rule.
            bool drives = body.Seats[seat].Driver && RideOf(a) != null;
            a.Riders[seat] = s;
            s.State.Ride = new RideState {
                Mount = a.Id, Seat = (byte)seat, Drives = drives, Kind = (short)a.Kind,
                Tuned = a.Tuned, SneakDown = true,
            };
            if (drives) {
                s.State.Ride.Meter = a.Meter;
                s.State.Ride.TunedMeters = a.TunedMeters;
                s.State.Ride.Still = a.MeterStill;
                s.State.Ride.MeterTick = a.MeterTick;
            }
            // A coasting flight is taken up where it was left; otherwise the ride starts
            // from the animal's own motion, in the air only when it is flying or off the
            // ground, and never while it swims.
            var rides = drives ? RideOf(a) : null;
            // The coast is only picked up when it was left by this same animal and was in flight,
            // and its rule can still fly.
            if (drives && a.Coast.Mount == a.Id && a.Coast.Model == 1 && rides.Air != null) {
                s.State.Ride.Body = a.Coast.Body;
                s.State.Ride.Heading = a.Coast.Heading;
                s.State.Ride.Nose = a.Coast.Nose;
                s.State.Ride.Speed = a.Coast.Speed;
                s.State.Ride.Model = 1;
            } else if (drives) {
                bool onGround = Motion.GroundBelow(World, ref a.Motion, a.Def.Tuning);
                bool airborne = (rides.Air != null || rides.Hover != null || rides.Thrust != null)
                    && !a.Motion.Swimming && (a.Flying || !onGround);
                s.State.Ride.Body = new MotionState {
                    X = a.Motion.X, Y = a.Motion.Y, Z = a.Motion.Z,
                    Grounded = !airborne && onGround, TickGrounded = !airborne && onGround,
                    Swimming = a.Motion.Swimming,
                };
                s.State.Ride.Heading = Riding.Fine(a.Yaw);
                if (airborne) {
                    s.State.Ride.Model = 1;
                    // A flying start takes the rule's least air speed so the flight model does not
                    // begin below it; hover and thrust rides start at 0.
                    s.State.Ride.Speed = rides.Air != null ? rides.Air.MinSpeed : 0;
                }
                else if (a.Motion.Swimming && rides.Water != null && a.Def.Swims) s.State.Ride.Model = 2;
            }
            s.State.Motion = Riding.RiderAt(ref a.Motion, a.Yaw, a.Def, body, seat);
            // The fall height restarts at the seat, so the mount is not counted as a fall.
            s.FallFrom = s.State.Motion.Y;
            a.Way.Clear();
            var who = s; var beast = a; int place = seat;
            Raise("mount", () => {
                // The check runs when the event is raised; by then the animal may be gone or the
                // player may have left.
                if (!beast.Gone && sessions.Contains(who))
                    Mod.Mounted(this, who, beast, place);
            });
            Dispatch();
            return true;
        }

        /// <summary>Move <paramref name="s"/> into the free driver's seat of
        /// <paramref name="a"/>, where the animal has a ride rule.</summary>
        bool TakeReins(Session s, Animal a) {
            int seat = FigureOf(a)?.DriverSeat ?? -1;
            if (seat < 0 || a.Riders == null || a.Riders[seat] != null || RideOf(a) == null) return false;
            // A player already seated is taken out of their seat before taking the reins.
            a.Riders[s.State.Ride.Seat] = null;
            s.State.Ride = default;
            // byRules is true and ask is false, so the mod is not asked again and the ride rule
            // check is skipped; the seat and rule were checked above.
            return Mount(s, a, seat, true, false, out _);
        }

        /// <summary>Bring a rider off an animal and put them somewhere they may stand.
        /// <paramref name="throwSpeed"/> is the speed they are thrown clear with.</summary>
        public void Dismount(Session s, string why, int throwSpeed = 0) {
            var ride = s.State.Ride;
            if (!ride.Riding) return;
            var a = FindAnimal(ride.Mount);
            // The meter is read back from the ride before the seat is let go, so what
            // the rider used since the last report is kept.
            if (a != null && ride.Drives) MetersFromRide(a, ride);
            if (a != null && a.Riders != null && ride.Seat < a.Riders.Length
                && ReferenceEquals(a.Riders[ride.Seat], s))
                a.Riders[ride.Seat] = null;
            // Once nobody rides the animal, its coasting stops.
            if (a != null && !a.Ridden) a.Coast = default;
            s.State.Ride = default;
            var stood = s.State.Motion;
            var settled = false;
            // A rider leaving with reason "out", or off a gone or missing animal, keeps the
            // position the ride left them at.
            if (a != null && !a.Gone && why != "out") {
                // Stepped sideways off the animal, to whichever side is clear.
                int sin = Fix.Sin(a.Yaw), cos = Fix.Cos(a.Yaw);
                // The first two places step out across the animal's sides, one player width past
                // its own half width plus a margin; the last two step ahead and behind it, one
                // full animal width out.
                long clear = a.Def.HalfWidth + Defs.Tuning.HalfWidth + Fix.From(0.2);
                long lay = a.Def.HalfWidth * 2 + Defs.Tuning.HalfWidth;
                // Sin and Cos are fixed-point, so each product is shifted right by 16 to bring it
                // back to the scale of the positions.
                var sides = new (long x, long z)[] {
                    (-cos * clear >> 16, sin * clear >> 16), (cos * clear >> 16, -sin * clear >> 16),
                    (-sin * lay >> 16, -cos * lay >> 16), (sin * lay >> 16, cos * lay >> 16),
                };
                foreach (var (dx, dz) in sides) {
                    long x = a.Motion.X + dx, z = a.Motion.Z + dz, y = a.Motion.Y;
                    if (!Player.Fits(World, x, y, z)) continue;
                    stood = new MotionState { X = x, Y = y, Z = z }; settled = true; break;
                }
                // When no side fits, the player is put at the animal's height above its feet; this
                // spot is not tested with Fits.
                if (!settled)
                    // No side is clear: off over the top of it.
                    stood = new MotionState { X = a.Motion.X, Y = a.Motion.Y + a.Def.Height, Z = a.Motion.Z };
            }
            stood.Grounded = stood.TickGrounded = Motion.GroundBelow(World, ref stood, Defs.Tuning);
            if (throwSpeed > 0 && a != null) {
                // Thrown clear of the animal, away from its middle and a little upward.
                long tx = stood.X - a.Motion.X, tz = stood.Z - a.Motion.Z;
                // The length is kept at least 1 so a rider standing right over the animal's middle
                // divides by 1, not 0.
                long tlen = Math.Max(1, Fix.Sqrt(tx * tx + tz * tz));
                stood.UX = (int)(tx * throwSpeed / tlen);
                stood.VX = (int)(tx * throwSpeed / tlen);
                stood.UZ = (int)(tz * throwSpeed / tlen);
                stood.VZ = (int)(tz * throwSpeed / tlen);
                // The upward share is half the throw speed; with throwSpeed 8 the rider rises at 4
                // while the sideways speed totals 8.
                stood.UY = throwSpeed / 2;
                stood.VY = throwSpeed / 2;
                // Grounded is forced off after the ground test so a thrown rider starts in the air
                // even on flat ground.
                stood.Grounded = stood.TickGrounded = false;
            }
            s.State.Motion = stood;
            s.FallFrom = stood.Y;
            var who = s; var beast = a; string reason = why;
            Raise("dismount", () => {
                if (sessions.Contains(who))
                    Mod.Dismounted(this, who, beast, reason);
            });
            Dispatch();
        }

        /// <summary>Whether the animal a rider sits on stands on the ground or swims,
        /// or is gone.</summary>
        bool MountSettled(Session s) {
            var a = FindAnimal(s.State.Ride.Mount);
            return a == null || a.Motion.Grounded || a.Motion.Swimming;
        }

        /// <summary>Every rider off <paramref name="a"/>, thrown clear at a speed from
        /// <paramref name="strength"/>, kept between 0 and 40.</summary>
        public void ThrowOff(Animal a, double strength) {
            if (a.Riders == null) return;
            // Strength is clamped to 0 to 40 before it is made fixed-point; 55 throws at 40 and a
            // negative value at 0, which leaves the riders placed without a throw.
            int speed = Fix.From(Math.Max(0.0, Math.Min(40, strength)));
            // The riders are walked over a copy because Dismount clears each seat in a.Riders as
            // it goes; the copy keeps every rider visited once.
            foreach (var rider in a.Riders.Clone() as Session[])
                if (rider != null) Dismount(rider, "thrown", speed);
        }

        /// <summary>Every rider off <paramref name="a"/>, for the reason given.</summary>
        void UnseatAll(Animal a, string why) {
            if (a.Riders == null) return;
            foreach (var rider in a.Riders.Clone() as Session[])
                if (rider != null)
                    // A beaten mount throws its riders clear.
                    Dismount(rider, why, why == "beaten" ? Fix.From(4) : 0);
        }

        /// <summary>The animal while someone is on it: moved by its driver, by its own
        /// coasting, or by its own walking; then every rider is put back on their seat,
        /// and a seat whose rider rides something else is freed.</summary>
        void RiddenStep(Animal a) {
            var body = FigureOf(a);
            var pilot = DriverOf(a);
            // The driver steers only while their own ride still names this animal; otherwise the
            // animal coasts or walks.
            if (pilot != null && pilot.State.Ride.Drives && pilot.State.Ride.Mount == a.Id) {
                var ride = pilot.State.Ride;
                a.Motion = ride.Body;
                a.Yaw = Riding.Coarse(ride.Heading);
                a.Flying = ride.Model == 1;
                // The ride is kept as the coast so flight carries on if the driver leaves mid-air.
                a.Coast = ride;
                MetersFromRide(a, ride);
            } else if (a.Coast.Mount == a.Id && a.Coast.Model == 1) {
                // A coasting animal keeps flying on its own, under the last turn it was given.
                a.Coast.Body = a.Motion;
                Riding.Coast(ref a.Coast, World, TickRate);
                a.Motion = a.Coast.Body;
                a.Yaw = Riding.Coarse(a.Coast.Heading);
                a.Flying = a.Coast.Model == 1;
                StepMeters(a, true);
            } else {
                // Clearing the model ends any coast, so the walking branch stays in use until a
                // driver takes over.
                a.Coast.Model = 0;
                var ai = new MoveInput { Yaw = a.Yaw };
                Walk(a, ai, 0);
                StepMeters(a, true);
            }
            for (int i = 0; i < a.Riders.Length; i++) {
                var rider = a.Riders[i];
                if (rider == null) continue;
                // A rider now on another animal loses this seat without being moved.
                if (rider.State.Ride.Mount != a.Id) { a.Riders[i] = null; continue; }
                // A driver's position comes from their own ride, so only passengers are moved onto
                // their seats.
                if (!rider.State.Ride.Drives)
                    rider.State.Motion = Riding.RiderAt(ref a.Motion, a.Yaw, a.Def, body, i);
                rider.FallFrom = rider.State.Motion.Y;
            }
        }

        /// <summary>A ridden animal crashed: the mod may refuse it; else the animal is
        /// hurt, and above the throw speed its riders are thrown off and hurt too.</summary>
        void Crashed(Session s, in Riding.Event ev) {
            var a = FindAnimal(s.State.Ride.Mount);
            if (a == null) return;
            var rule = RideOf(a);
            if (rule == null || !rule.Crashes) return;
            string how = ev.Crashed == Riding.Crash.Wall ? "wall"
                : ev.Crashed == Riding.Crash.Ground ? "ground" : "landing";
            double speed = Fix.ToFloat(ev.CrashSpeed);
            Crashes++;
            // The crash is counted before the mod is asked, so a refused crash still counts.
            if (!AskCrash(a, speed, how)) return;
            // Only the speed beyond the rule's crash speed hurts.
            double fell = Math.Max(0d, speed - Fix.ToFloat(rule.CrashSpeed));
            if (a.Def.Health > 0 && fell > 0) HurtAnimal(a, Math.Ceiling(fell), null);
            // Throwing off compares fixed-point speeds directly, so it does not depend on the mod
            // or on any damage done.
            if (ev.CrashSpeed > rule.CrashThrow && a.Riders != null)
                foreach (var rider in a.Riders.Clone() as Session[])
                    if (rider != null) {
                        Dismount(rider, "crash", Fix.From(5));
                        if (HasHealth && fell > 0) Hurt(rider, Math.Ceiling(fell), null, false);
                    }
        }

        /// <summary>The yaw a rider may look at, kept inside the ride rule's cone around
        /// the way the seat faces. <paramref name="heldPitch"/> is the pitch the cone
        /// settled.</summary>
        public ushort RiderYaw(Session s, ushort yaw, short pitch, out short heldPitch) {
            heldPitch = pitch;
            var ride = s.State.Ride;
            if (!ride.Riding) return yaw;
            var a = FindAnimal(ride.Mount);
            var rule = a != null ? RideOf(a) : null;
            if (a == null || rule == null) return yaw;
            ushort facing = ride.Drives ? Riding.Coarse(ride.Heading)
                : Riding.FacingOf(a.Yaw, FigureOf(a), ride.Seat);
            var (outside, look) = Riding.InCone(
                yaw * 360f / 4096f, pitch * 360f / 4096f, facing * 360f / 4096f,
                rule.LookSide, rule.LookUp, rule.LookDown);
            heldPitch = (short)Math.Round(look / 360f * 4096);
            // The mask with 4095 wraps the yaw into one turn, so 4096 becomes 0.
            return (ushort)((int)Math.Round(outside / 360f * 4096) & 4095);
        }

        bool MountAttacks(Session s) {
            var ride = s.State.Ride;
            if (!ride.Drives) return false;
            var a = FindAnimal(ride.Mount);
            var rule = a != null ? RideOf(a) : null;
            // The attack state must exist in the animal's list of states, and a sleeping animal
            // never attacks.
            return rule != null && rule.RiderAttack >= 0
                && rule.RiderAttack < a.Def.States.Count && !a.Asleep;
        }

        /// <summary>A driver's attack makes their animal play the rule's attack state
        /// toward their aim, kept inside the rule's aim cone. Returns false where the rule
        /// or its animal says no, so the button hits as usual.</summary>
        bool RiderAttacks(Session s, in PlayerInput input) {
            var rider = s.State.Ride;
            if (!MountAttacks(s)) return false;
            var a = FindAnimal(rider.Mount);
            var rule = RideOf(a);
            float facing = Riding.Coarse(rider.Heading) * 360f / 4096f;
            var (outside, look) = Riding.InCone(
                input.Move.Yaw * 360f / 4096f, input.Pitch * 360f / 4096f, facing,
                rule.AimCone, rule.AimCone, rule.AimCone);
            double yaw = outside * Math.PI / 180, pitch = look * Math.PI / 180;
            long xx = a.Motion.X;
            // The aim starts three quarters of the way up the animal.
            long yy = a.Motion.Y + a.Def.Height * 3 / 4;
            long zz = a.Motion.Z;
            long reach = 2097152;
            var aim = EffectAim.AtPlace(
                xx + (long)(Math.Sin(yaw) * Math.Cos(pitch) * reach),
                yy + (long)(Math.Sin(pitch) * reach),
                zz + (long)(Math.Cos(yaw) * Math.Cos(pitch) * reach));
            try { PlayAnimal(a, rule.RiderAttack, 1, aim); }
            catch (Exception e) when (e is ArgumentException or InvalidOperationException) { return false; }
            return true;
        }

        public int Crashes { get; private set; }

        /// <summary>Asks the mod whether a ride may begin: null while restoring or when
        /// no answer is expected, and when the mod fails.</summary>
        bool? AskRide(Session s, Animal a, int seat) {
            // While restoring, the mod is not asked, so saved rides come back as they were.
            if (Phase == MatchPhase.Gathering || ByHand || restoring) return null;
            try {
                return Mod.RideAsked(this, s, a, seat);
            } catch (Exception e) { log.Warn($"[{Id}] {Info.Id}: ride failed: {e.Message}"); }
            return null;
        }

        /// <summary>Asks the mod whether a crash counts: yes while restoring or when no
        /// answer is expected, and when the mod fails.</summary>
        bool AskCrash(Animal a, double speed, string how) {
            if (Phase == MatchPhase.Gathering || ByHand || restoring) return true;
            try {
                return Mod.Crashing(this, a, speed, how);
            } catch (Exception e) { log.Warn($"[{Id}] {Info.Id}: crash failed: {e.Message}"); }
            // A mod that throws lets the crash count.
            return true;
        }

        /// <summary>Sets the ride rule an animal is tuned to, for it and for every rider
        /// on it.</summary>
        public void TuneRiding(Animal a, RideRule rule) {
            a.Tuned = rule;
            if (a.Riders == null) return;
            foreach (var rider in a.Riders)
                if (rider != null && rider.State.Ride.Mount == a.Id)
                    rider.State.Ride.Tuned = rule;
        }

        public Memory Memory => worldMemory;

        public event Action<long> WorldKept;

        /// <summary>How many checkpoints were taken, and how many of them failed.</summary>
        public int Checkpoints { get; private set; } = 0;
        public int CheckpointsFailed { get; private set; } = 0;

        /// <summary>How long the capture has cost, in milliseconds.</summary>
        public double CaptureMs { get; private set; } = 0;

        /// <summary>The saved world this room opened from, null when it opened from its
        /// map.</summary>
        public SaveImage Opened => opened;

        /// <summary>Spaces of the saved world whose blocks the level no longer has, and
        /// the kinds they held.</summary>
        public int LostSpaces => saved?.Lost ?? 0;
        public IEnumerable<string> LostKinds => (IEnumerable<string>)saved?.LostKinds ?? Array.Empty<string>();

        /// <summary>Saved pieces still waiting to be laid back.</summary>
        public int PiecesWaiting => saved?.Waiting ?? 0;

        public bool Idle { get; private set; }

        void OpenWorld() {
            remembers = Mod.Remembers;
            if (remembers != null)
                worldMemory = new Memory(remembers.World);
            // The zones and generators are noted before a save is laid over them, so their
            // starting values stay known.
            zonesAtStart = World.Zones.Select(z =>
                (z.Effects, z.Team, z.Hurt, z.Heal)).ToArray();
            generatorsAtStart = Map.Generators.Select(g =>
                (g.Running, g.EveryMs, g.Holds)).ToArray();
            LabelsAtStart();
            ScreensAtStart();
            madeAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // The handler is added before the early return, so pieces are logged whether or not
            // the room opened from a save.
            World.PieceLaid += p => piecesLaid.Add(p);
            if (opened == null) return;
            // A save with no creation time keeps the time just taken.
            madeAt = opened.Head.MadeAt > 0 ? opened.Head.MadeAt : madeAt;
            playedBefore = opened.Head.PlayedSeconds;
            seq = opened.Seq;
            saved = new SaveOverlay(opened, Defs);
            World.Overlay = saved;
            if (saved.Lost > 0)
                log.Warn($"[{Id}] {saved.Lost} spaces of the saved world held blocks the level " +
                    $"no longer has ({string.Join(", ", saved.LostKinds)}): they are air now");
        }

        /// <summary>Hands the world's store to this room and to the rooms of the worlds
        /// its level ships, and forgets what was last written, so everything is written
        /// again on the next save.</summary>
        public void KeepIn(IWorldStore keeper) {
            // A level that ships worlds of its own shares one store among its rooms.
            if (keeper != null && MainRoom == null && keeper is not SharedStore
                && levelMod != null && levelMod.Worlds.Count > 0)
                keeper = new SharedStore(keeper, opened?.Seq ?? 0);
            store = keeper;
            if (MainRoom == null)
                foreach (var w in worldRooms.Values)
                    w.KeepIn(keeper is SharedStore shared ? shared.For(w.WorldHere) : null);
            // Clearing what was last written makes the next save write every part again.
            lastHead = lastPlayers = lastAnimals = lastAtlas = lastDig = null;
            lastSites = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            if (opened != null)
                foreach (var s in opened.Sites)
                    if (Worlds.SiteKey(s.Copy) is { } k)
                        lastSites[k] = null;
            lastChests = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            if (opened != null)
                foreach (var b in opened.Blocks)
                    lastChests[Worlds.ChestsKey(b.Cell.X >> 8, b.Cell.Z >> 8)] = null;
        }

        public IWorldStore Store => store;

        /// <summary>The first tick of a world that was saved: the weather, memory,
        /// chests, atlas, digging, signals, zones, labels, screens, generators, lying
        /// things, returning blocks, herds, animals and sites are set back as the save
        /// says, and every player the save knows waits to come back.</summary>
        void RestoreSave() {
            var head = opened.Head;
            // Time away is never negative, even when the save time is later than the opening time.
            double seconds = Math.Max(0, opened.Opened - head.SavedAt);
            mood = (head.Mood ?? Defs.Mood).Clone();
            // The saved weather keeps its own values except these two, which come from the level's
            // defaults.
            mood.KindShare = 1f;
            mood.Indoors = Defs.Mood.Indoors;
            Weathering.Settle(mood);
            mood.Time = mood.TimeAfter(seconds);
            moodTick = Tick;
            // The hour the log begins with is the hour this world was saved in, so an
            // hour that finished before the save is not spoken again when the tick comes
            // around to it.
            hoursBegun = NotCounting;
            if (worldMemory != null)
                foreach (var (word, v) in head.Memory)
                    worldMemory.Take(word, v, remembers.Words);
            RestoreChests(opened.Blocks, seconds);
            RestoreAtlas(opened.Atlas);
            RestoreDig(opened.Dig);
            int signalled = 0;
            foreach (var (word, amount) in head.Signals) {
                if (amount == 0) continue;
                // Only signals starting with "/" and those of a copy are put back.
                bool ownSignal = word.StartsWith("/", StringComparison.Ordinal);
                if (!ownSignal && !OfACopy(word)) continue;
                // At most 1024 signals are put back; the counter still rises past that, but every
                // later one is skipped.
                if (++signalled > 1024) continue;
                rulesAmounts.TryGetValue(word, out int was);
                rulesAmounts[word] = amount;
                // Only the difference from the amount already held is added, so a word already
                // present is set to the saved amount, not doubled.
                AddTo(word, amount - was);
            }
            if (signalled > 0) HearSignals();
            foreach (var sz in head.Zones) {
                var z = World.Zones.Find(x => x.Name == sz.Name);
                if (z == null) continue;
                z.Effects = sz.Effects;
                // An empty team name clears the team to -1; a name the lobby does not know leaves
                // the zone's team as it was.
                int team = sz.Team.Length == 0 ? -1 : Lobby.TeamIndex(sz.Team);
                if (sz.Team.Length == 0 || team >= 0) z.Team = team;
                if (HasHealth) {
                    // Zone hurt and heal are clamped to 0 through MostHealthChange, and only set
                    // where health is played.
                    z.Hurt = Math.Max(0, Math.Min(MostHealthChange, sz.Hurt));
                    z.Heal = Math.Max(0, Math.Min(MostHealthChange, sz.Heal));
                }
                RestoreZone(z, sz);
            }
            RestoreLabels(head);
            RestoreScreens(head);
            foreach (var sg in head.Generators) {
                int gi = Map.Generators.FindIndex(x => x.Name == sg.Name);
                if (gi < 0) continue;
                var g = Map.Generators[gi];
                // A saved rate of 0 or less leaves the generator's settings as the map has them.
                // Otherwise it is kept to 250 ms to 10 minutes, as SetGenerator takes it.
                if (sg.EveryMs > 0) {
                    g.Running = sg.Running;
                    g.EveryMs = Math.Max(250, Math.Min(600000, sg.EveryMs));
                    g.Holds = Math.Max(1, Math.Min(64, sg.Holds));
                }
                // A negative time to next means no run is set; otherwise the next run is at least
                // one tick ahead.
                generatorAt[gi] = sg.NextIn < 0 ? 0 : Tick + (uint)Math.Max(1, sg.NextIn);
            }
            foreach (var st in head.Things) {
                // Things stop coming back once as many lie about as a match allows.
                if (Lying() >= MostThingsLying) break;
                int kind = st.Kind.Length > 0 ? Defs.ThingIndex(st.Kind) : -1;
                // A saved thing names either a thing kind or an item, and the kind is used when
                // both are given.
                var item = st.Kind.Length == 0 ? Defs.Item(st.Item) : null;
                if (kind < 0 && item == null) continue;
                var t = NewThing(kind, item?.Id ?? 0, Math.Max(1, st.Count), st.X, st.Y, st.Z);
                if (st.From.Length > 0) t.From = Map.FindGenerator(st.From);
                t.TakeableAt = Tick + (uint)Math.Max(0, st.TakeableIn);
                // A negative time to leave means the thing stays; else it leaves no sooner than
                // next tick.
                t.GoesAt = st.GoesIn < 0 ? 0 : Tick + (uint)Math.Max(1, st.GoesIn);
            }
            // A block still on its way back goes on its way, with the ticks it had left.
            foreach (var sc in head.Coming) {
                int bi = Defs.Blocks.FindIndex(b => b.Name == sc.Kind);
                // Index 0 is skipped along with names not found, so a returning block is never the
                // first block kind.
                if (bi <= 0 || !World.Inside(sc.Cell)) continue;
                comingBack.Add((Tick + (uint)Math.Max(1, sc.TicksLeft), sc.Cell, (ushort)bi, sc.State));
            }
            foreach (long k in head.HerdsDone) herdsDone.Add(k);
            foreach (var sa in opened.Animals)
                PutBack(sa);
            RestoreSites(opened.Sites, seconds);
            foreach (var p in opened.Players)
                if (p.Key.Length > 0) away[p.Key] = p;
            for (int i = 0; i < Map.Marks.Count; i++) marksStanding[i] = World.Standing(Map.Marks[i]);
            // Asking the mod starts again from here; the rides and crashes put back above were not
            // asked about.
            restoring = false;
            log.Info($"[{Id}] the world opens again: {opened.PieceCount} pieces, " +
                $"{opened.Players.Count} players, {animals.Count} animals, " +
                $"{(opened.Sites.Count > 0 ? $"{opened.Sites.Count} copies of sites visited, " : "")}{seconds:0} s away");
            Raise("wake", () => Mod.Wake(this, seconds));
        }

        /// <summary>One animal of a saved world goes back where it stood, with its
        /// health, looks, home, speeds, sleep, held items and mind. An animal whose kind
        /// the level no longer has, or that cannot be placed, is left out.</summary>
        void PutBack(SaveAnimal s) {
            int ki = Defs.AnimalIndex(s.Kind);
            if (ki < 0) return;
            Animal a;
            try { a = (Animal)PutAnimal(ki, s.X, s.Y, s.Z, s.Yaw); }
            catch (Exception e) when (e is ArgumentException or InvalidOperationException) { return; }
            if (a == null) return;
            var def = a.Def;
            // Health is at least 0.001 so a saved animal never comes back dead, and no more than
            // its kind allows.
            if (def.Health > 0) a.Health = Math.Max(0.001, Math.Min(def.Health, s.Health));
            a.Tint = s.Tint;
            a.HomeX = s.HomeX; a.HomeZ = s.HomeZ;
            a.HomeRadius = Math.Max(0, s.HomeRadius);
            a.Walk = s.Walk; a.Run = s.Run; a.Height = s.Height;
            a.Flying = def.FliesAlways || (s.Flying && def.Flies);
            // A flying animal never comes back asleep.
            if (s.Asleep && !a.Flying) {
                a.Asleep = true;
                // A sleep time of 0 or less means it sleeps with no end time.
                a.SleepUntil = s.SleepLeft > 0 ? Tick + (uint)s.SleepLeft : 0;
            }
            bool held = s.Right != null || s.Left != null;
            if (held) {
                // Where either hand is saved, a missing or unknown item leaves that hand empty.
                a.Right = Defs.Item(s.Right ?? "")?.Id ?? 0;
                a.Left = Defs.Item(s.Left ?? "")?.Id ?? 0;
            }
            PutMindsBack(a, s.Meters, s.Memory);
            // Only changed tint, sleep or held items are recorded as changes.
            if (a.Tint != 0 || a.Asleep || held) RecordChange(a);
        }

        /// <summary>Gives a connecting player a fresh memory, and where the world stays
        /// and the save knows them, gives back what they left; false for a player the
        /// save does not know.</summary>
        bool Returning(Session s) {
            if (remembers != null)
                s.Remembered = new Memory(remembers.Player);
            // A fresh memory is given even when the player is not returning; the saved record is
            // then used at most once.
            if (!Info.Stays || !away.TryGetValue(s.Key, out var sv)) return false;
            away.Remove(s.Key);
            GiveBack(s, sv, true);
            return true;
        }
    }
}
