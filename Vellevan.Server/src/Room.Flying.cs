/*
 * Lets a running match steer its flying and swimming animals, apply feeding and sleep, equip
 * players and keep player and team stats. Public commands (fly, land, swoop, height, sleep, wake)
 * only set fields on the Animal: Flying, Landing, SwoopUntil, Height, Asleep and SleepUntil.
 * SteerAir reads those fields each tick, picks a horizontal goal and a wanted height, then turns
 * them into a MoveInput through Push and the jump or sneak keys. Commands that change height needs
 * clear WantAt, so the cached ground height in OverTheGround is worked out again on the next tick.
 * Team stats are built lazily, and StatOf merges them with a player's own values.
 */
using System;
using Vellevan.Api;
using Vellevan.Core;

namespace Vellevan.Server
{
    /// <summary>A running match: a loaded map and the people and animals in it, ticking together at a fixed
    /// rate.</summary>
    public sealed partial class Room : IMatch, IAtlasMatch, IBreathMatch, IChestMatch, IEquipMatch, IHoldingMatch,
        IScreensMatch, IShootingMatch, ISiteMatch, IToolsMatch, IWordsMatch
    {
        /// <summary>
        /// Applies a feeding to an animal. A mod answer takes precedence over the item's FoodRule,
        /// and meter changes, healing and the eat animation each apply only when they have an
        /// effect.
        /// </summary>
        private void Fed(Animal a, FoodRule food, FeedAnswer answer)
        {
            int[] meter = a.Meter;
            // now starts as the very same array as meter, so a reference comparison afterwards
            // shows whether any Add replaced it.
            int[] now = meter;
            void Add(int o, long amount)
            {
                // Indices outside the kind's meters, zero amounts and animals without a meter
                // array are ignored.
                if (now == null || o < 0 || o >= a.Def.Meters.Count || amount == 0) return;
                // The sum is taken as a long, and Meters.With is given the kind's and the animal's
                // tuned meter rules.
                now = Meters.With(a.Def.Meters, a.TunedMeters, now, o, now[o] + amount);
            }
            double health;
            if (answer != null)
            {
                // The mod gives amounts as shares, and these are scaled to a meter's thousandths.
                foreach (var (name, amount) in answer.Gives) Add(MeterIndex(a, name), (long)Math.Round(amount * 1000.0));
                health = answer.Health;
            }
            else
            {
                // FoodRule amounts are already meter indices and thousandths, so they are added
                // unscaled; a mod share of 0.25 would instead arrive as 250.
                foreach (var (o, amount) in food.Gives) Add(o, amount);
                health = food.Health;
            }
            // Change notices and threshold checks run only when some Add actually produced a new
            // array.
            if (now != meter) { MetersNow(a, now); MetersCrossed(a, meter, now); }
            // Only kinds with positive full health heal, and only while hurt. For example, with
            // health 7 of 10 and food giving 5, the result is capped at 10.
            if (health > 0 && a.Def.Health > 0 && a.Health < a.Def.Health)
            {
                a.Health = Math.Min(a.Def.Health, a.Health + health);
                RecordChange(a);
            }
            // A sleeping animal does not play the eat state, and it is played only when the kind
            // has an eat state marked Played.
            int state = a.Asleep ? -1 : a.Def.States.FindIndex(st => st.Name == "eat" && st.Played);
            if (state >= 0) PlayAnimal(a, state, 1);
            Dispatch();
        }

        /// <summary>Asks the mod what a feeding does: null where no feeding is asked of it now, or where the
        /// mod fails.</summary>
        private FeedAnswer AskFeed(Session s, Animal a, ItemDef item)
        {
            // While gathering, under manual control or while restoring, the mod is not asked, and
            // a null answer makes Fed use the FoodRule instead.
            if (Phase == MatchPhase.Gathering || ByHand || restoring) return null;
            try { return Mod.Feeding(this, s, a, item.Name); }
            catch (Exception e) { log.Warn($"[{Id}] {Info.Id}: feed failed: {e.Message}"); return null; }
        }

        /// <summary>
        /// A stored height of 0 means the kind's own FlyHeight, which is what SetAnimalHeight
        /// stores for 0.
        /// </summary>
        private static int FlyHeightOf(Animal a) => a.Height == 0 ? a.Def.FlyHeight : a.Height;

        public void FlyAnimal(Animal a)
        {
            // Validation comes before any state change, so a rejected call leaves the animal
            // untouched.
            CheckAnimal(a);
            if (!a.Def.Flies) throw new InvalidOperationException(
                $"a {a.Def.Name} cannot fly: give its kind flies = true");
            if (a.Carrier != null) throw new InvalidOperationException(
                $"the {a.Def.Name} is carried: put it down first (p:put_down())");
            // CannotFly is checked only for an animal on the ground; one already in the air is
            // just woken and stops landing.
            if (!a.Flying && CannotFly(a)) return;
            WakeAnimal(a);
            // Clearing Landing lets a call made mid-descent send the animal back up without
            // restarting its movement.
            a.Landing = false;
            if (a.Flying) return;
            a.Flying = true;
            // StartAfresh runs only on the switch from ground to air.
            StartAfresh(a);
        }

        public void LandAnimal(Animal a)
        {
            CheckAnimal(a);
            // Calls that would change nothing are ignored, so repeated land requests do not
            // restart the descent.
            if (!a.Flying || a.Landing) return;
            if (!GroundUnder(a)) throw new InvalidOperationException(
                $"the {a.Def.Name} is over nothing: there is no ground under it to land on; send it over the ground first, like a:go(\"meadow\")");
            // A swoop is dropped because SteerAir's landing branch runs before any swoop handling
            // and would otherwise leave it hanging.
            EndSwoop(a);
            a.Landing = true;
            StartAfresh(a);
        }

        public void SwoopAnimal(Animal a, AnimalAim at)
        {
            CheckAnimal(a);
            Session player = at.Player as Session;
            Animal other = at.Animal as Animal;
            // The target must be an actual Session or Animal of this room; a place is refused.
            if (player == null && other == null)
                throw new ArgumentException("an animal swoops at a player or another animal, not at a place: send it to a place with go");
            if (at.Player != null && (player == null || !sessions.Contains(player)))
                throw new ArgumentException("that player is not in the match");
            if (at.Animal != null && (other == null || other.Gone || !ReferenceEquals(other.Room, this)))
                throw new ArgumentException("that animal is no longer in the match");
            if (ReferenceEquals(other, a)) throw new ArgumentException("an animal cannot swoop at itself");
            if (!a.Def.Flies) throw new InvalidOperationException(
                $"a {a.Def.Name} cannot fly: give its kind flies = true");
            if (a.Carrier != null) throw new InvalidOperationException(
                $"the {a.Def.Name} is carried: put it down first (p:put_down())");
            // Unlike FlyAnimal, CannotFly is checked even for an animal already flying.
            if (CannotFly(a)) return;
            WakeAnimal(a);
            a.Landing = false;
            // An animal on the ground takes off first; one already flying keeps its current
            // movement.
            if (!a.Flying) { a.Flying = true; StartAfresh(a); }
            // Repeating the same swoop while one is running keeps the current timer instead of
            // extending it.
            if (a.SwoopUntil != 0 && ReferenceEquals(a.SwoopPlayer, player) && ReferenceEquals(a.SwoopAnimal, other)) return;
            a.SwoopPlayer = player;
            a.SwoopAnimal = other;
            // The swoop lasts five seconds, for example 100 ticks at 20 ticks a second. Math.Max
            // keeps the end tick nonzero, because 0 means no swoop.
            a.SwoopUntil = Math.Max(1, Tick + (uint)Math.Round(5.0 * TickRate));
            // Zeroing WantAt makes OverTheGround work its height out again on the next tick.
            a.WantAt = 0;
        }

        /// <summary>
        /// Zero in SwoopUntil and WantAt is the no-swoop, recompute-now state that SteerAir and
        /// OverTheGround look for.
        /// </summary>
        private static void EndSwoop(Animal a)
        {
            a.SwoopPlayer = null;
            a.SwoopAnimal = null;
            a.SwoopUntil = 0;
            a.WantAt = 0;
        }

        public void SetAnimalHeight(Animal a, int height)
        {
            CheckAnimal(a);
            if (!a.Def.Flies) throw new InvalidOperationException(
                $"a {a.Def.Name} cannot fly: give its kind flies = true");
            // Height is in fixed-point blocks: 0, or 1 to 64 blocks inclusive.
            if (height != 0 && (height < Fix.From(1) || height > Fix.From(64)))
                throw new ArgumentException($"an animal keeps {1} to {64} blocks above the ground as it flies (0 gives back its kind's)");
            a.Height = height;
            // The cached wanted height is cleared so the new height takes effect on the next tick.
            a.WantAt = 0;
        }

        public void SleepAnimal(Animal a, double seconds)
        {
            CheckAnimal(a);
            // NaN is refused explicitly, because the range comparisons alone would let it through.
            if (double.IsNaN(seconds) || seconds < 0 || seconds > Fauna.MostSleepSeconds)
                throw new ArgumentException($"an animal sleeps 0 to {Fauna.MostSleepSeconds} seconds (0: until it is woken or told to move), not {seconds}");
            if (a.Flying) throw new InvalidOperationException(
                $"a {a.Def.Name} in the air cannot sleep: land it first (a:land()), then put it asleep once it stands");
            if (a.Carrier != null) throw new InvalidOperationException(
                $"the {a.Def.Name} is carried: put it down first (p:put_down())");
            // A positive duration becomes at least one tick, for example 2.5 s at 20 ticks a
            // second gives Tick + 50. Zero stores 0, which means sleep until woken, and Math.Max
            // keeps a timed sleep from landing on 0.
            a.SleepUntil = (uint)(seconds > 0
                ? Math.Max(1u, Tick + (uint)Math.Max(1.0, Math.Round(seconds * TickRate)))
                : 0u);
            a.JumpAsked = false;
            // An animal already asleep only gets its new timer, with no second EndPlay or change
            // notice.
            if (a.Asleep) return;
            a.Asleep = true;
            EndPlay(a);
            RecordChange(a);
        }

        public void WakeAnimal(Animal a)
        {
            CheckAnimal(a);
            // The timer is cleared even when the animal is awake, so no pending timed sleep
            // survives. FlyAnimal and SwoopAnimal rely on this.
            a.SleepUntil = 0;
            if (!a.Asleep) return;
            a.Asleep = false;
            RecordChange(a);
        }

        /// <summary>True where a solid block lies somewhere below the animal's centre or one of the four
        /// points around it.</summary>
        private bool GroundUnder(Animal a)
        {
            // Offset is the half-width less one fixed unit, so the four side points stay just
            // inside the body's edge.
            int offset = Math.Max(0, a.Def.HalfWidth - 1);
            int head = Math.Min(World.SizeY - 1, Fix.Cell(a.Motion.Y));
            for (int i = 0; i < 5; i++)
            {
                // i = 0 is the centre. i = 1 to 4 take the corners (-,+), (+,+), (-,-) and (+,-)
                // of x and z offsets.
                int x = Fix.Cell(a.Motion.X + (i == 0 ? 0 : i % 2 == 0 ? offset : -offset));
                int z = Fix.Cell(a.Motion.Z + (i == 0 ? 0 : i < 3 ? offset : -offset));
                // Points outside the world are skipped, so an animal over the edge with no point
                // inside finds no ground.
                if (x < 0 || z < 0 || x >= World.SizeX || z >= World.SizeZ) continue;
                // Each column is scanned from the animal's own y cell down to the bottom of the
                // world.
                for (int y = head; y >= 0; y--) if (World.Solid(x, y, z)) return true;
            }
            return false;
        }

        /// <summary>Steers a flying animal for this tick: it comes down while landing, chases what it swoops
        /// at, or else hovers, wanders, flees, follows or goes where it is sent, holding a height over the
        /// ground it passes and keeping under the water's top where it swims.</summary>
        private MoveInput SteerAir(Animal a, out int speed)
        {
            AnimalDef def = a.Def;
            speed = def.FlightSpeed;
            MoveInput input = new MoveInput { Yaw = a.Yaw };
            a.JumpAsked = false;
            // After half a second blocked, the animal climbs to the sky. Once it is free again,
            // its current y is held as a floor for one more second (see the ClimbedUntil check
            // below), so it does not drop straight back into the obstacle.
            if (a.BlockedSince != 0 && Tick - a.BlockedSince >= Math.Max(1, TickRate / 2)) a.Climbing = true;
            else if (a.Climbing && a.BlockedSince == 0) { a.Climbing = false; a.ClimbedY = a.Motion.Y; a.ClimbedUntil = Tick + (uint)TickRate; }
            long goalX = a.Motion.X, goalZ = a.Motion.Z;
            bool stop = true, set = false;
            bool faceGoal = true;
            long wantY = 0;
            // NotCounting marks that no following target sets a lowest height.
            long atY = NotCounting;

            // Landing takes priority over everything else: the goal is the current spot with stop
            // set, so Push only brakes, and sneak takes the animal down.
            if (a.Landing)
            {
                Push(a, ref input, goalX, goalZ, speed, true, double.MaxValue, false);
                input.Sneak = true;
                return input;
            }
            // Swooping reports false once the swoop has run out, its target has gone or it has
            // been reached, and the swoop then ends in the same tick.
            if (a.SwoopUntil != 0 && !Swooping(a, out goalX, out wantY, out goalZ)) { EndSwoop(a); goalX = a.Motion.X; goalZ = a.Motion.Z; }
            if (a.SwoopUntil != 0)
            {
                // OffTheGround may return int.MinValue where there is no ground, which Math.Max
                // makes harmless.
                wantY = Math.Max(wantY, OffTheGround(a));
                // A swoop runs at one and a half times flight speed but never above StrongestPush
                // blocks. set skips terrain following, so the target's height is chased directly.
                speed = (int)Math.Min((long)Fix.From(StrongestPush), (long)Math.Round(def.FlightSpeed * 1.5));
                stop = false;
                set = true;
            }
            else switch (a.Move)
            {
                case AnimalMove.Stand:
                    Hover(a, ref goalX, ref goalZ, ref wantY, ref set);
                    break;
                case AnimalMove.Wander:
                    WanderAir(a, ref goalX, ref goalZ);
                    break;
                case AnimalMove.Flee:
                    if (Where(a, out long fromX, out _, out long fromZ))
                    {
                        // The goal lies 16 blocks straight away from the threat. Closer than a
                        // sixteenth of a block, the direction is undefined, so the current heading
                        // is used instead.
                        long ahead = a.Motion.X - fromX, beside = a.Motion.Z - fromZ;
                        double far = Math.Sqrt((double)ahead * ahead + (double)beside * beside);
                        if (far < Fix.One / 16.0) { ahead = Fix.Sin(a.Yaw); beside = Fix.Cos(a.Yaw); far = Fix.One; }
                        goalX = a.Motion.X + (long)(ahead / far * 16.0 * Fix.One);
                        goalZ = a.Motion.Z + (long)(beside / far * 16.0 * Fix.One);
                        stop = false;
                    }
                    else Hover(a, ref goalX, ref goalZ, ref wantY, ref set);
                    break;
                case AnimalMove.Follow:
                    if (Where(a, out long chaseX, out long heightY, out long chaseZ))
                    {
                        long dx = chaseX - a.Motion.X, dz = chaseZ - a.Motion.Z;
                        double far = Math.Sqrt((double)dx * dx + (double)dz * dz);
                        atY = heightY;
                        // The goal stops Distance short of the target along the line. For example,
                        // 10 blocks away with Distance 3 gives step 0.7, a goal 7 blocks along.
                        if (far > a.Distance)
                        {
                            double step = (far - a.Distance) / far;
                            goalX = a.Motion.X + (long)(dx * step);
                            goalZ = a.Motion.Z + (long)(dz * step);
                        }
                        else if (far > 0) a.Yaw = Fauna.Heading(dx, dz);
                        // Within Distance the animal only turns to look at the target, and Push
                        // must not turn it towards its own position.
                        faceGoal = far > a.Distance;
                    }
                    break;
                case AnimalMove.Go:
                    // A nonzero GoSpeed replaces the kind's flight speed for this trip.
                    if (a.GoSpeed != 0) speed = a.GoSpeed;
                    long toDx = a.ToX - a.Motion.X, toDy = a.ToY - a.Motion.Y, toDz = a.ToZ - a.Motion.Z;
                    double across = Math.Sqrt((double)toDx * toDx + (double)toDz * toDz) / Fix.One;
                    double straight = Math.Sqrt((double)toDx * toDx + (double)toDy * toDy + (double)toDz * toDz) / Fix.One;
                    goalX = a.ToX; goalZ = a.ToZ;
                    // Within 8 blocks horizontally it holds the target's height, but at least one
                    // block over the ground; further out it follows the terrain.
                    if (across <= 8.0)
                    {
                        wantY = Math.Max(a.ToY, OffTheGround(a));
                        set = true;
                    }
                    // Within 1.5 blocks in a straight line it counts as arrived and becomes a
                    // hover fixed at the target, so Hover holds that height too.
                    if (straight <= 1.5)
                    {
                        a.Move = AnimalMove.Stand; a.HoverSet = true; a.HoverThere = true;
                        a.HoverX = a.ToX; a.HoverY = Math.Max(a.ToY, OffTheGround(a)); a.HoverZ = a.ToZ;
                        // The lambda captures its own copy of the animal and calls the mod only if
                        // the animal still exists when the event runs.
                        Animal who = a;
                        Raise("arrived", () => { if (!who.Gone) Mod.Arrived(this, who); });
                    }
                    break;
            }

            // Goals are clamped so the body plus half a block stays inside the world, and << 16
            // turns block counts into fixed point.
            long margin = def.HalfWidth + (Fix.One / 2);
            goalX = Math.Max(margin, Math.Min(((long)World.SizeX << 16) - margin, goalX));
            goalZ = Math.Max(margin, Math.Min(((long)World.SizeZ << 16) - margin, goalZ));
            double through = double.MaxValue;
            // Without a set height the animal follows the terrain along its way.
            if (!set)
            {
                wantY = OverTheGround(a, goalX - a.Motion.X, goalZ - a.Motion.Z, out int ahead);
                double steep = (wantY - (double)a.Motion.Y) / Fix.One;
                // Where the ground rises more than a block, horizontal pace is cut so there is
                // time to climb first. For example, ground 4 blocks ahead, half-width 0.5 and a
                // 3-block rise give Climb × 3 ÷ 3.
                if (steep > 1) through = Fauna.Climb(def.Tuning) * Math.Max(0, (ahead - def.HalfWidth) / (double)Fix.One - 0.5) / steep;
            }
            if (atY != NotCounting) wantY = Math.Max(wantY, atY);
            if (Tick < a.ClimbedUntil) wantY = Math.Max(wantY, a.ClimbedY);
            // No wanted height lets the body poke out of the world's top, and a climbing animal
            // aims straight for that ceiling.
            long sky = Fix.Of(World.SizeY) - def.Height;
            if (a.Climbing) wantY = sky;
            wantY = Math.Min(wantY, sky);
            // Swimmers stay 0.3 block under the water's top, and where no water is found they aim
            // one block lower to sink towards it.
            if (def.Water)
            {
                int under = WaterTop(Fix.Cell(a.Motion.X), Fix.Cell(a.Motion.Z),
                    Fix.Cell(a.Motion.Y + def.Height / 2));
                if (under != int.MinValue) wantY = Math.Min(wantY, Fix.Of(under) - def.Height - Fix.From(0.3));
                else wantY = Math.Min(wantY, a.Motion.Y - Fix.One);
            }
            Push(a, ref input, goalX, goalZ, speed, stop, through, faceGoal);
            // A half-block dead band keeps the animal from switching between rising and sinking
            // every tick.
            if (a.Motion.Y < wantY - Fix.One / 2) input.Jump = true;
            else if (a.Motion.Y > wantY + Fix.One / 2) input.Sneak = true;
            return input;
        }

        /// <summary>The goal a hovering animal holds: the spot where it began to hover, and that spot's height
        /// too once it was sent there.</summary>
        private static void Hover(Animal a, ref long goalX, ref long goalZ, ref long wantY, ref bool set)
        {
            // The first hover records the current spot, and later calls keep returning it.
            if (!a.HoverSet) { a.HoverSet = true; a.HoverX = a.Motion.X; a.HoverY = a.Motion.Y; a.HoverZ = a.Motion.Z; }
            goalX = a.HoverX;
            goalZ = a.HoverZ;
            // Only a hover reached by arriving from Go fixes a height; otherwise the height comes
            // from the terrain.
            if (!a.HoverThere) return;
            wantY = a.HoverY;
            set = true;
        }

        private static void Push(Animal a, ref MoveInput input, long goalX, long goalZ, int speed, bool stop,
            double limit, bool faceGoal)
        {
            PlayerTuning tune = a.Def.Tuning; double top = Fix.ToFloat(speed);
            double gx = (goalX - a.Motion.X) / (double)Fix.One, gz = (goalZ - a.Motion.Z) / (double)Fix.One;
            double far = Math.Sqrt(gx * gx + gz * gz);
            // Pace is zero within 0.01 block. It is full speed when not stopping, zero inside
            // StopsWithin, and otherwise slows with distance. For example, 0.5 block away caps it
            // at 3 blocks a second.
            double pace = far < 0.01 ? 0 : !stop ? top : far < StopsWithin ? 0 : Math.Min(top, 6.0 * far);
            pace = Math.Max(0.0, Math.Min(pace, limit));
            double aimX = far < 0.01 ? 0 : gx / far * pace, aimZ = far < 0.01 ? 0 : gz / far * pace;
            // Velocities below the tuning's Rest threshold count as standing still.
            double vx = Math.Abs(a.Motion.VX) < tune.Rest ? 0 : a.Motion.VX / (double)Fix.One;
            double vz = Math.Abs(a.Motion.VZ) < tune.Rest ? 0 : a.Motion.VZ / (double)Fix.One;
            // The input is the gap between the wanted and the current velocity, so existing drift
            // is steered out rather than added to.
            double inputX = aimX - vx, inputZ = aimZ - vz;
            double asked = Math.Sqrt(inputX * inputX + inputZ * inputZ);
            double drive = Fix.ToFloat(tune.FlyAccel) * Fix.ToFloat(tune.InputShare)
                * Fix.ToFloat(Fauna.FlySpeedFactor(tune, speed));
            // The gap is scaled by one tick's flying push into 0 to 127. For example, a gap half
            // the push gives 64.
            int along = drive > 0 ? (int)Math.Round(127.0 * Math.Min(1.0, asked / drive)) : 0;
            // Inputs under 2 are dropped, leaving yaw and stick untouched.
            if (along >= 2)
            {
                input.Yaw = Fauna.Heading((long)(inputX * Fix.One), (long)(inputZ * Fix.One));
                input.MoveZ = (sbyte)along;
            }
            // Facing follows the goal only when moving faster than 0.3 blocks a second, which
            // avoids jitter near the goal.
            if (faceGoal && pace > 0.3) a.Yaw = Fauna.Heading((long)(gx * Fix.One), (long)(gz * Fix.One));
        }

        private void WanderAir(Animal a, ref long goalX, ref long goalZ)
        {
            // On the first wander, an animal not told to move waits a random time under three
            // seconds, so a flock does not set off at once.
            if (!a.SetOff) { a.SetOff = true; if (!a.Told) a.WaitUntil = Tick + (uint)chance.Next(3 * TickRate); }
            // HoverSet doubles as a flag here: the first call sets the wander goal to the current
            // position.
            if (!a.HoverSet) { a.HoverSet = true; a.StretchX = a.Motion.X; a.StretchZ = a.Motion.Z; }
            if (a.Going)
            {
                long ahead = a.StretchX - a.Motion.X, beside = a.StretchZ - a.Motion.Z;
                // within three quarters of a block
                bool reached = ahead * ahead + beside * beside <= 2415919104L;
                bool barred = a.BlockedSince != 0 && Tick - a.BlockedSince >= TickRate;
                if (reached || barred)
                {
                    a.Going = false;
                    // A goal blocked for a second is dropped and the animal settles where it is.
                    // Either way it then waits 0.5 to 2.5 seconds.
                    if (barred) { a.StretchX = a.Motion.X; a.StretchZ = a.Motion.Z; a.BlockedSince = 0; }
                    a.WaitUntil = Tick + (uint)(TickRate / 2 + chance.Next(2 * TickRate));
                }
            }
            if (!a.Going && Tick >= a.WaitUntil) PickAirWander(a);
            goalX = a.StretchX;
            goalZ = a.StretchZ;
        }

        private void PickAirWander(Animal a)
        {
            double x = Fix.ToFloat(a.Motion.X), z = Fix.ToFloat(a.Motion.Z);
            double radius = Fix.ToFloat(a.HomeRadius), hx = Fix.ToFloat(a.HomeX), hz = Fix.ToFloat(a.HomeZ);
            double gx = x, gz = z;
            // An animal outside its home circle heads straight back to the centre.
            if (a.HomeRadius > 0 && (x - hx) * (x - hx) + (z - hz) * (z - hz) > radius * radius)
            {
                gx = hx; gz = hz;
            }
            else
            {
                double ahead = chance.NextDouble() * 2.0 * Math.PI;
                // A random heading and a distance of 3 to 12 blocks, pulled inside 90% of the home
                // radius where there is one.
                double far = 3.0 + chance.NextDouble() * 9.0;
                gx = x + Math.Sin(ahead) * far; gz = z + Math.Cos(ahead) * far;
                if (a.HomeRadius > 0)
                {
                    double dx = gx - hx, dz = gz - hz, span = Math.Sqrt(dx * dx + dz * dz);
                    if (span > 0.9 * radius)
                    {
                        gx = hx + dx / span * 0.9 * radius;
                        gz = hz + dz / span * 0.9 * radius;
                    }
                }
            }
            double margin = Fix.ToFloat(a.Def.HalfWidth) + 0.5;
            gx = Math.Max(margin, Math.Min(World.SizeX - margin, gx));
            gz = Math.Max(margin, Math.Min(World.SizeZ - margin, gz));
            if (a.Def.Water)
            {
                bool reached = Swimmable(a, (int)Math.Floor(gx), (int)Math.Floor(gz));
                // Swimmers try up to six more goals, with a shrinking reach from 2–10 blocks down
                // to 2–5, and stay put if none is deep enough.
                for (int tried = 0; !reached && tried < 6; tried++)
                {
                    double ahead = chance.NextDouble() * 2.0 * Math.PI;
                    double far = 2.0 + chance.NextDouble() * (8 - tried);
                    gx = Math.Max(margin, Math.Min(World.SizeX - margin, x + Math.Sin(ahead) * far));
                    gz = Math.Max(margin, Math.Min(World.SizeZ - margin, z + Math.Cos(ahead) * far));
                    reached = Swimmable(a, (int)Math.Floor(gx), (int)Math.Floor(gz));
                }
                if (!reached) { gx = x; gz = z; }
            }
            a.StretchX = Fix.From(gx); a.StretchZ = Fix.From(gz);
            a.Going = true;
        }

        /// <summary>Where a swooping animal aims: the middle of the player or animal it swoops at. False once
        /// the swoop has run out, its target is gone, or the animal has reached its target.</summary>
        private bool Swooping(Animal a, out long x, out long y, out long z)
        {
            // The outs start at the animal's own position, so a false result leaves a harmless
            // goal.
            x = a.Motion.X; y = a.Motion.Y; z = a.Motion.Z;
            if (Tick >= a.SwoopUntil) return false;
            long width, height, targetY;
            if (a.SwoopPlayer != null)
            {
                Session s = a.SwoopPlayer;
                // A player who is out or has left the match ends the swoop.
                if (s.State.Out || !sessions.Contains(s)) return false;
                MotionState motion = s.State.Motion;
                x = motion.X; z = motion.Z; targetY = motion.Y;
                width = Defs.Tuning.HalfWidth; height = Defs.Tuning.Height;
            }
            else
            {
                Animal other = a.SwoopAnimal;
                if (other == null || other.Gone) return false;
                x = other.Motion.X; z = other.Motion.Z; targetY = other.Motion.Y;
                width = other.Def.HalfWidth; height = other.Def.Height;
            }
            // The bodies' half-widths plus 0.05 block. When the boxes overlap on both axes and in
            // height, the target counts as reached and the swoop ends.
            long across = a.Def.HalfWidth + width + Fix.From(0.05);
            if (!(Math.Abs(x - a.Motion.X) > across || Math.Abs(z - a.Motion.Z) > across
                || targetY > a.Motion.Y + a.Def.Height || a.Motion.Y > targetY + height)) return false;
            // The wanted y lines up the centres of the two bodies vertically.
            y = (int)(targetY + height / 2 - a.Def.Height / 2);
            return true;
        }

        /// <summary>The height a flying animal holds over the ground: its fly height over the highest ground
        /// under its body or up to eight blocks along its way, worked out again every tenth of a second.</summary>
        /// <param name="wayX">The horizontal way it is heading in this tick, along which the ground is looked at.</param>
        /// <param name="ahead">Receives how far ahead the highest ground was found.</param>
        private long OverTheGround(Animal a, long wayX, long wayZ, out int ahead)
        {
            // The cached answer is reused until WantAt, so the ground is sampled at most every
            // tenth of a second, and at least every tick.
            if (a.WantAt != 0 && Tick < a.WantAt)
            {
                ahead = a.WantAhead;
                return a.WantY;
            }
            a.WantAt = Math.Max(1, Tick + (uint)Math.Max(1, TickRate / 10));
            double offset = Fix.ToFloat(a.Def.HalfWidth);
            double way = Math.Sqrt((double)wayX * wayX + (double)wayZ * wayZ);
            // Below half a block of way, the animal counts as not going and only the ground under
            // its body is sampled.
            bool going = way >= Fix.One / 2.0;
            double ux = going ? wayX / way : 0, uz = going ? wayZ / way : 0;
            double fx = Fix.ToFloat(a.Motion.X), fz = Fix.ToFloat(a.Motion.Z);
            int head = Fix.Cell(a.Motion.Y + a.Def.Height - 1);
            // For non-swimmers, water counts as ground so they fly over it. Swimmers see only
            // solid blocks.
            bool overWater = !a.Def.Water;
            int under = GroundTop(Fix.Cell(a.Motion.X), Fix.Cell(a.Motion.Z), head, overWater);
            double where = 0;
            double reach = going ? offset + 8.0 : offset;
            // The sample grid runs one block at a time from behind the body to its front, plus 8
            // blocks when going. It adds side rows at ± half-width only for bodies wider than one
            // block.
            int sides = offset > 0.5 ? 1 : 0;
            for (double backs = -offset; backs <= reach + 1e-9; backs++)
                for (int across = -sides; across <= sides; across++)
                {
                    double x, z;
                    if (going) { x = fx + ux * backs + uz * across * offset; z = fz + uz * backs - ux * across * offset; }
                    else { x = fx + backs; z = fz + across * offset; }
                    int below = GroundTop((int)Math.Floor(x), (int)Math.Floor(z), head, overWater);
                    // Only strictly higher ground moves the distance ahead, which is never
                    // negative, and the first highest sample wins.
                    if (below > under) { under = below; where = Math.Max(0, backs); }
                }
            ahead = Fix.From(where);
            // Without ground in any sampled column, the current y is kept; otherwise the wanted y
            // is the ground top plus the fly height.
            long wantY = under == int.MinValue ? a.Motion.Y : ((long)under << 16) + FlyHeightOf(a);
            a.WantY = wantY;
            a.WantAhead = ahead;
            return wantY;
        }

        /// <summary>One block over the top of the ground right under the animal's centre, or int.MinValue
        /// where there is none.</summary>
        private long OffTheGround(Animal a)
        {
            int under = GroundTop(Fix.Cell(a.Motion.X), Fix.Cell(a.Motion.Z),
                Fix.Cell(a.Motion.Y + a.Def.Height - 1), !a.Def.Water);
            // int.MinValue passes through unchanged as a long, so callers must Math.Max it against
            // a real height.
            return under == int.MinValue ? int.MinValue : Fix.Of(under + 1);
        }

        /// <summary>The y just over the top of the ground in this column at or below head: where head is
        /// inside the ground, the top of that run of ground above it. The ground is solid blocks and, with
        /// overWater, liquid too. int.MinValue where there is nothing below or the column is outside the world.</summary>
        private int GroundTop(int x, int z, int head, bool overWater = false)
        {
            if (x < 0 || z < 0 || x >= World.SizeX || z >= World.SizeZ) return int.MinValue;
            int y = Math.Max(0, Math.Min(head, World.SizeY - 1));
            // A head inside the ground climbs to the top of that run. For example, solid from 3 to
            // 5 with head 4 gives 6; head 8 scans down and also gives 6.
            if (World.Solid(x, y, z) || overWater && World.Liquid(x, y, z))
            {
                while (y + 1 < World.SizeY && (World.Solid(x, y + 1, z) || overWater && World.Liquid(x, y + 1, z))) y++;
                return y + 1;
            }
            for (; y >= 0; y--)
                if (World.Solid(x, y, z) || overWater && World.Liquid(x, y, z)) return y + 1;
            return int.MinValue;
        }

        /// <summary>The y just over the top of the water in this column, where there is liquid at y or up to
        /// eight blocks below it; int.MinValue where there is none.</summary>
        private int WaterTop(int x, int z, int y)
        {
            if (x < 0 || z < 0 || x >= World.SizeX || z >= World.SizeZ) return int.MinValue;
            y = Math.Max(0, Math.Min(y, World.SizeY - 1));
            // Only up to eight blocks below y are searched, so deeper water counts as none.
            for (int down = 0; down <= 8 && y - down >= 0; down++)
                if (World.Liquid(x, y - down, z))
                {
                    int run = y - down;
                    while (run + 1 < World.SizeY && World.Liquid(x, run + 1, z)) run++;
                    return run + 1;
                }
            return int.MinValue;
        }

        /// <summary>True where the water in this column is deep enough for the animal's whole body to swim
        /// in.</summary>
        private bool Swimmable(Animal a, int x, int z)
        {
            int top = WaterTop(x, z, Fix.Cell(a.Motion.Y + a.Def.Height / 2));
            if (top == int.MinValue) return false;
            // Rounds the body height up to whole blocks and adds one. For example, 1.5 blocks
            // gives 3 liquid cells under the top.
            int above = ((int)a.Def.Height + 65535 >> 16) + 1;
            for (int up = 1; up <= above; up++) if (top - up < 0 || !World.Liquid(x, top - up, z)) return false;
            return true;
        }

        /// <summary>
        /// Worn id 0 means nothing worn.
        /// </summary>
        private ItemDef Worn(Session s) => s.State.Worn == 0 ? null : Defs.Item(s.State.Worn);

        /// <summary>Whether an armour is worth putting on: one that fits a slot that is empty or holds
        /// something that protects less, or a shield better than the one carried.</summary>
        private bool Better(Session s, ItemDef armour)
        {
            if (armour.Kind == ItemKind.Shield) return BetterShield(s, armour);
            int box = Equipment.BoxFor(ref s.State, Defs, armour);
            // Armour with no fitting slot is never better, and an empty slot always takes it.
            if (box < 0) return false;
            ItemDef there = Defs.Item(Equipment.ItemIn(ref s.State, Defs, box));
            return there == null || armour.Protection > there.Protection;
        }

        /// <summary>Gives a player an item: an armour is put on where it is better, anything else goes to the
        /// hotbar. left is how many were not taken.</summary>
        private bool Hand(Session s, ItemDef item, int count, bool keepOne, out int left)
        {
            if (Wears(item))
            {
                // Armour is taken one at a time whatever count is: left is 0 if put on and 1 if
                // refused.
                left = Better(s, item) ? 0 : 1;
                if (left == 0) PutOn(s, item);
                return left == 0;
            }
            s.State.Hotbar = Inventory.Add(s.State.Hotbar, item.Id, count, Defs, keepOne, out left);
            // Success means at least one was taken. With a count of 0, Math.Max makes success mean
            // nothing was left over.
            return left < Math.Max(1, count);
        }

        public void Wear(Session s, string name)
        {
            HotbarOf(s);
            // A null name takes off what is worn by clearing Worn.
            if (name == null) { s.State.Worn = 0; return; }
            ItemDef armour = ItemNamed(name);
            int box = Equipment.BoxFor(ref s.State, Defs, armour);
            if (box < 0) throw new ArgumentException(
                $"{name} is worn in no slot of the level: declare it with kind = \"armour\", or give a slot takes = {{ \"{name}\" }}");
            Equipment.Put(ref s.State, Defs, box, armour.Id);
        }

        public double Shield(Session s)
        {
            double hit = Equipment.Protection(ref s.State, Defs);
            // Equipment and stat protection combine as independent shares, capped at 80%. For
            // example, 0.5 and 0.2 give 1 − 0.5 × 0.8 = 0.6.
            return Math.Min(0.8, 1 - (1 - hit) * (1 - StatOf(s, Stat.Protection)));
        }

        /// <summary>A team's stat values, made for every team at their start the first time any is read or
        /// changed.</summary>
        private double[] TeamStats(int team)
        {
            // All teams are created at once on first use, each starting from Stats.Start values.
            if (teamStats == null)
            {
                teamStats = new double[Lobby.Teams.Length][];
                for (int i = 0; i < teamStats.Length; i++) teamStats[i] = StartStats();
            }
            return teamStats[team];
        }

        private static double[] StartStats()
        {
            double[] values = new double[Stats.Names.Length];
            for (int i = 0; i < values.Length; i++) values[i] = Stats.Start((Stat)i);
            return values;
        }

        private static void CheckStat(Stat stat, double value)
        {
            string name = Stats.Names[(int)stat];
            double least = Stats.Least(stat);
            double most = Stats.Most(stat);
            // NaN and values outside the stat's range are refused with a message fitting that
            // stat.
            if (!double.IsNaN(value) && value >= least && value <= most) return;
            string message;
            switch (stat)
            {
                case Stat.Protection:
                    message = $"protection is a share of each hit taken away, from 0 to {most} (0.2 takes a fifth), not {value}";
                    break;
                case Stat.Dodge:
                    message = $"dodge is the share of blows that miss them, from 0 to {most} (0.2: one in five), not {value}";
                    break;
                case Stat.Regen:
                    message = $"regen is health back each second, from 0 to {most}, not {value}";
                    break;
                default:
                    message = $"{name} is a factor from {least} to {most} (1 is normal), not {value}";
                    break;
            }
            throw new ArgumentException(message);
        }

        /// <summary>What a stat is worth to a player: their own value combined with their team's, then
        /// layered.</summary>
        public double StatOf(Session s, Stat stat)
        {
            // A player with no valid team gets the stat's start value as the team part.
            double other = s.Team >= 0 && s.Team < Lobby.Teams.Length ? TeamStats(s.Team)[(int)stat] : Stats.Start(stat);
            return Layered(s, stat, Stats.Combine(stat, s.Stats[(int)stat], other));
        }

        /// <summary>Changes a player's own value of one stat and applies it to them.</summary>
        public void SetStat(Session s, Stat stat, double value)
        {
            // Checked before storing, so a refused value leaves the old one in place.
            CheckStat(stat, value);
            s.Stats[(int)stat] = value;
            ApplyStats(s, false);
        }

        /// <summary>Changes a team's value of one stat and applies it to every player on that team.</summary>
        public void SetTeamStat(int team, Stat stat, double value)
        {
            CheckTeam(team);
            CheckStat(stat, value);
            TeamStats(team)[(int)stat] = value;
            // Only sessions now in the match are updated; changes to team stats take effect on
            // others through StatOf later.
            foreach (Session teammate in sessions)
                if (teammate.Team == team) ApplyStats(teammate, false);
        }

        /// <summary>A team's value of one stat.</summary>
        public double TeamStat(int team, Stat stat)
        {
            // Reading also triggers the lazy creation of every team's stats.
            CheckTeam(team);
            return TeamStats(team)[(int)stat];
        }
    }
}
