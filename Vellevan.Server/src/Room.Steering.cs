/*
 * Steers each creature every tick and then moves its body. Steer turns the creature's Move mode
 * into a MoveInput and a speed: ordinary creatures walk a list of cells in a.Way, which Plan,
 * PlanWander, PlanFlee, ToShore and ToDry fill, while big ones walk straight stretches that
 * WanderBig and FleeBig choose, each checked with Ahead. Walk then runs the physics step with that
 * input and records BumpedUntil and BlockedSince, which Steer and SteerBig read on later ticks to
 * decide on jumps and replans. Notice handles falling out of the world, kill zones, zone entry and
 * exit, and player contact, raising mod events through Raise with a check that the creature is not
 * gone. All of this state lives on the Animal, and path searches are capped at four per tick.
 */
namespace Vellevan.Server;

using System;
using Vellevan.Api;
using Vellevan.Core;

public sealed partial class Room : IMatch, IBreathMatch, IHoldingMatch, IToolsMatch, IChestMatch,
    IShootingMatch, IEquipMatch, IAtlasMatch, IWordsMatch, IScreensMatch, ISiteMatch
{
    /// <summary>What a creature asks to do this tick, and at what speed.</summary>
    private MoveInput Steer(Animal a, out int speed)
    {
        var def = a.Def;
        // The order of these early exits matters. Held, pushed, flying, asleep and big creatures
        // each return before the cell-by-cell way following below. Of these, only the pushed
        // branch goes through Asked and so keeps a pending jump.
        if (a.Playing > 0 && Holds(a)) return Held(a, out speed);
        if (def.Pushed)
        {
            speed = def.Speed;
            // A pushed creature only faces its yaw at its base speed, adding a jump if one was
            // asked for.
            return Asked(a, new MoveInput { Yaw = a.Yaw });
        }

        if (a.Flying) return SteerAir(a, out speed);
        if (a.Asleep)
        {
            speed = def.Speed;
            // A sleeper drops any pending jump and asks for no movement.
            a.JumpAsked = false;
            return new MoveInput { Yaw = a.Yaw };
        }

        if (def.Big) return SteerBig(a, out speed);
        speed = a.Walk != 0 ? a.Walk : def.Speed;
        var input = new MoveInput { Yaw = a.Yaw };
        // Swimming counts as grounded for swimmers, so they can plan ways from the water.
        var grounded = a.Motion.Grounded || (a.Motion.Swimming && def.Swims);
        var from = new Cell(Fix.Cell(a.Motion.X), Fix.Cell(a.Motion.Y), Fix.Cell(a.Motion.Z));
        // The walker keeps dry only for wandering or fleeing creatures (see KeepsDry), so paths
        // planned with it avoid wet cells.
        var how = new Walker(World, def, KeepsDry(a));
        // A non-swimmer in the water is sent ashore at most once a second (ShoreAt). This only
        // happens when it has no way left, or when the last cell of its way is not one it can
        // stand on. A way that ends on standable ground is kept.
        if (a.Motion.Swimming && !def.Swims && Tick >= a.ShoreAt
            && (a.WayAt >= a.Way.Count || !how.Stands(a.Way[a.Way.Count - 1]))) ToShore(a, in how, from);
        switch (a.Move)
        {
            case AnimalMove.Wander:
                // On its first wandering tick it waits a random 0 to 3 seconds, unless Told is
                // set.
                if (!a.SetOff) { a.SetOff = true; if (!a.Told) a.WaitUntil = Tick + (uint)chance.Next(3 * TickRate); }
                // A new short wander is planned only after the old way is used up, the creature is
                // on the ground, and its pause has passed.
                if (a.WayAt >= a.Way.Count && grounded && Tick >= a.WaitUntil) PlanWander(a, in how, from);
                break;

            case AnimalMove.Flee:
                speed = a.Run != 0 ? a.Run : def.Run;
                // It replans when the quarter-second PlanAt passes or the way runs out, and only
                // while the source it flees from can be located.
                if (grounded && (Tick >= a.PlanAt || a.WayAt >= a.Way.Count) && Where(a, out var fx, out _, out var fz))
                {
                    PlanFlee(a, in how, from, fx, fz);
                    // If no direction led farther off (FleeWay is -1) while wet cells were
                    // avoided, it tries again with a walker that allows wet ground.
                    if (a.FleeWay < 0 && how.Dry) PlanFlee(a, new Walker(World, def, false), from, fx, fz);
                }
                break;

            case AnimalMove.Follow:
                if (Where(a, out var tx, out var ty, out var tz))
                {
                    var dx = tx - a.Motion.X;
                    var dz = tz - a.Motion.Z;
                    var dy = ty - a.Motion.Y;
                    // d is the squared horizontal distance, compared in long with squared limits.
                    var d = dx * dx + dz * dz;
                    //near enough: nothing more to plan
                    if (d <= (long)a.Distance * a.Distance && Math.Abs(dy) <= 131072)
                    {
                        // 131072 is two cells in these units, since cells convert to positions by
                        // a shift of 16. Clearing the way makes it stand, facing the target unless
                        // it stands exactly on it.
                        a.Way.Clear();
                        a.WayAt = 0;
                        if (d > 0) a.Yaw = input.Yaw = Fauna.Heading(dx, dz);
                        break;
                    }

                    // Past RunsFrom it runs to catch up.
                    if (d > (long)RunsFrom * RunsFrom) speed = a.Run != 0 ? a.Run : def.Run;
                    var goal = new Cell(Fix.Cell((int)tx), Fix.Cell((int)ty), Fix.Cell((int)tz));
                    var surface = default(Cell);
                    // The goal is moved onto the ground surface near the target when one is found,
                    // so a target in the air still gives a reachable cell.
                    if (how.Ground(goal.X, goal.Y, goal.Z, out surface)) goal = surface;
                    // For example, a goal one cell over in X and one in Z sums to 2 and forces a
                    // replan, while drifting a single cell does not.
                    var movedOn = Math.Abs(goal.X - a.WayGoal.X) + Math.Abs(goal.Z - a.WayGoal.Z)
                        + Math.Abs(goal.Y - a.WayGoal.Y) >= 2;
                    //the plan goes stale when the mark moved off its goal, or it reached its end
                    //and the followed lies farther
                    if (grounded && Tick >= a.PlanAt && (movedOn || (a.WayAt >= a.Way.Count && a.WayThere)))
                        Plan(a, in how, from, goal, 1);
                    //a plan that found no path is tried again only after a while
                    else if (grounded && a.WayAt >= a.Way.Count && !a.WayThere && Tick >= a.PlanAt + (uint)(2 * TickRate))
                        Plan(a, in how, from, goal, 1);
                    //close by with no way left: straight at it
                    if (a.Distance < Fix.One && a.WayAt >= a.Way.Count
                        && d <= (long)CloseIn * CloseIn && Math.Abs(dy) <= 65536)
                    { a.Yaw = input.Yaw = Fauna.Heading(dx, dz); input.MoveZ = 127; }
                }
                break;

            case AnimalMove.Go:
                if (a.GoSpeed != 0) speed = a.GoSpeed;
                if (a.WayAt >= a.Way.Count && grounded)
                {
                    var goal = new Cell(Fix.Cell(a.ToX), Fix.Cell(a.ToY), Fix.Cell(a.ToZ));
                    // It has arrived when it stands in the goal's column within one cell of its
                    // height. The arrived event is deferred and skipped if the creature has gone
                    // by then.
                    if (from.X == goal.X && from.Z == goal.Z && Math.Abs(from.Y - goal.Y) <= 1)
                    { a.Move = AnimalMove.Stand; var who = a; Raise("arrived", () => { if (!who.Gone) Mod.Arrived(this, who); }); }
                    else if (Tick >= a.PlanAt + (uint)(a.WayGoal == goal && !a.WayThere ? 2 * TickRate : 0))
                        Plan(a, in how, from, goal, 0);
                }
                break;
        }

        if (a.WayAt < a.Way.Count)
        {
            var an = a.Way[a.WayAt];
            // This is the offset to the centre of the next cell: the cell shifted into position
            // units plus half a cell (32768).
            var qx = ((long)an.X << 16) + 32768 - a.Motion.X;
            var qz = ((long)an.Z << 16) + 32768 - a.Motion.Z;
            // A cell counts as passed within Passed on both axes. Progress tracking then restarts
            // for the next cell.
            if (Math.Abs(qx) <= Passed && Math.Abs(qz) <= Passed)
            {
                a.WayAt++;
                a.Nearest = long.MaxValue;
                a.NearestAt = Tick;
                if (a.WayAt >= a.Way.Count)
                {
                    if (a.Move == AnimalMove.Wander)
                        a.WaitUntil = Tick + (uint)(TickRate + chance.Next(3 * TickRate));
                    return Asked(a, input);
                }
                an = a.Way[a.WayAt];
                qx = ((long)an.X << 16) + 32768 - a.Motion.X;
                qz = ((long)an.Z << 16) + 32768 - a.Motion.Z;
            }
            //nothing closer for long — the way broke: dropped
            var gap = qx * qx + qz * qz;
            // Nearest keeps the smallest squared gap seen. If it has not shrunk for over a second,
            // the way is dropped, a replan waits half a second, and a wanderer also pauses half a
            // second.
            if (gap < a.Nearest) { a.Nearest = gap; a.NearestAt = Tick; }
            else if (Tick - a.NearestAt > (uint)TickRate)
            {
                a.Way.Clear();
                a.WayAt = 0;
                a.PlanAt = Tick + (uint)(TickRate / 2);
                if (a.Move == AnimalMove.Wander) a.WaitUntil = Tick + (uint)(TickRate / 2);
                return Asked(a, input);
            }
            a.Yaw = input.Yaw = Fauna.Heading(qx, qz);
            input.MoveZ = 127;
            // It jumps only when the next cell rises more than the walker climbs and Walk recorded
            // a bump recently (BumpedUntil).
            if (def.Jumps && grounded && an.Y - from.Y > how.Climbs && Tick <= a.BumpedUntil)
                input.Jump = true;
        }

        return Asked(a, input);
    }

    /// <summary>
    /// JumpAsked stays set until Walk clears it, so a requested jump is added to every input until
    /// the body next steps.
    /// </summary>
    private static MoveInput Asked(Animal a, MoveInput input)
    {
        if (a.JumpAsked) input.Jump = true;
        return input;
    }

    /// <summary>Sets one that can't swim a straight way to the nearest ground in rings out from
    /// it, at most once a second.</summary>
    private void ToShore(Animal a, in Walker walker, Cell here)
    {
        // ShoreAt limits this search to once a second, whether or not ground is found.
        a.ShoreAt = Tick + (uint)TickRate;
        var bestCell = here; long best = long.MaxValue;
        var at = default(Cell);
        // Only the perimeter of each square ring is searched, and the search stops after the first
        // ring with any ground in it. Within that ring the nearest cell wins, so at r=1 ground at
        // (1,0), with d=1, beats (1,1), with d=2. Ground is looked up from two cells above so that
        // a raised bank is found.
        for (var r = 1; r <= 16 && best == long.MaxValue; r++)
            for (var dz = -r; dz <= r; dz++)
                for (var dx = -r; dx <= r; dx++)
                {
                    if (Math.Abs(dx) != r && Math.Abs(dz) != r) continue;
                    if (!walker.Ground(here.X + dx, here.Y + 2, here.Z + dz, out at)) continue;
                    var d = (long)dx * dx + (long)dz * dz;
                    if (d < best) { best = d; bestCell = at; }
                }

        // With no ground within 16 rings, the current way is left as it is.
        if (best == long.MaxValue) return;
        a.Way.Clear();
        // The way is one straight cell, not a searched path. WayThere is set so it is treated as a
        // reachable goal.
        a.Way.Add(bestCell);
        a.WayAt = 0;
        a.WayGoal = bestCell;
        a.WayThere = true;
        a.Nearest = long.MaxValue;
        a.NearestAt = Tick;
    }

    /// <summary>
    /// Only wanderers and fleers keep dry, and only in a world with liquid, when WadeAsBefore is
    /// off, and for creatures that neither wade nor live in water.
    /// </summary>
    private bool KeepsDry(Animal a)
        => !WadeAsBefore && World.AnyLiquid && !a.Def.Wades && !a.Def.Water &&
           (a.Move == AnimalMove.Wander || a.Move == AnimalMove.Flee);

    /// <summary>Is a cell wet — in water, or over it?</summary>
    private bool WetCell(int x, int y, int z)
        => World.AnyLiquid && (Water.Wet(World, ((long)x << 16) + 32768, (long)y << 16,
            ((long)z << 16) + 32768, Fix.One, out _) > 0 || World.Liquid(x, y - 1, z));

    /// <summary>Plans it a way to the nearest dry ground in rings out from it, so a wet wanderer
    /// comes back out; <c>false</c> when there is none near.</summary>
    private bool ToDry(Animal a, in Walker walker, Cell here)
    {
        // This is the same ring search as ToShore, but wet ground is skipped, so the nearest dry
        // cell within 16 rings wins.
        var bestCell = here; long best = long.MaxValue;
        var at = default(Cell);
        for (var r = 1; r <= 16 && best == long.MaxValue; r++)
            for (var dz = -r; dz <= r; dz++)
                for (var dx = -r; dx <= r; dx++)
                {
                    if (Math.Abs(dx) != r && Math.Abs(dz) != r) continue;
                    if (!walker.Ground(here.X + dx, here.Y + 2, here.Z + dz, out at) || walker.Wet(at))
                        continue;
                    var d = (long)dx * dx + (long)dz * dz;
                    if (d < best) { best = d; bestCell = at; }
                }

        if (best == long.MaxValue) return false;
        // Plan can be refused by the per-tick cap or return an empty way. In both cases the
        // creature heads straight at the dry cell instead.
        if (!Plan(a, in walker, here, bestCell, 0) || a.Way.Count == 0)
        {
            a.Way.Clear();
            a.Way.Add(bestCell);
            a.WayAt = 0;
            a.WayGoal = bestCell;
            a.WayThere = true;
            a.Nearest = long.MaxValue;
            a.NearestAt = Tick;
        }

        return true;
    }

    private void PlanWander(Animal a, in Walker walker, Cell here)
    {
        a.Way.Clear();
        a.WayAt = 0;
        a.Nearest = long.MaxValue;
        a.NearestAt = Tick;
        // A dry-keeping wanderer standing in the wet first goes to dry ground. With none near, it
        // falls through to the usual wander.
        if (walker.Dry && walker.Wet(here) && ToDry(a, in walker, here)) return;
        long homeD = a.HomeRadius;
        if (homeD > 0)
        {
            var hx = a.HomeX - a.Motion.X;
            var hz = a.HomeZ - a.Motion.Z;
            // Outside its home circle it heads back instead of wandering.
            if (hx * hx + hz * hz > homeD * homeD)
            {
                // The path home respects PlanAt and may stop within half the home radius in cells,
                // with a minimum of 1; a radius of 8 cells gives 4.
                if (Tick >= a.PlanAt)
                    Plan(a, in walker, here, new Cell(Fix.Cell(a.HomeX), here.Y, Fix.Cell(a.HomeZ)),
                        Math.Max(1, Fix.Cell(a.HomeRadius) / 2));
                // If no way home was made, because the plan was refused or nothing was found, it
                // waits a second before the next try.
                if (a.Way.Count == 0) a.WaitUntil = Tick + (uint)TickRate;
                return;
            }
        }

        //a few tries at a short way in one of the eight directions, kept inside its home
        var to = default(Cell);
        // The loop stops as soon as any try adds a cell.
        for (var tries = 0; tries < 3 && a.Way.Count == 0; tries++)
        {
            var dir = chance.Next(8);
            // Each try is 2 to 6 steps long and stops at the first step the walker refuses.
            var length = 2 + chance.Next(5);
            var at = here;
            for (var step = 0; step < length; step++)
            {
                if (!walker.Step(at, WayX[dir], WayZ[dir], out to)) break;
                if (homeD > 0)
                {
                    // Each step's cell centre is tested against the home circle. The first step
                    // outside ends the try, and the steps before it are kept.
                    var hx = a.HomeX - (((long)to.X << 16) + 32768);
                    var hz = a.HomeZ - (((long)to.Z << 16) + 32768);
                    if (hx * hx + hz * hz > homeD * homeD) break;
                }
                a.Way.Add(to);
                at = to;
            }
        }

        if (a.Way.Count == 0) a.WaitUntil = Tick + (uint)TickRate;
    }

    private void PlanFlee(Animal a, in Walker walker, Cell here, long fromX, long fromZ)
    {
        // PlanAt is set even when no direction is found, so fleeing replans every quarter second
        // (at least one tick).
        a.PlanAt = Tick + (uint)Math.Max(1, TickRate / 4);
        var ox = a.Motion.X - fromX;
        var oz = a.Motion.Z - fromZ;
        var now = ox * ox + oz * oz;
        // NotCounting is the floor that a direction's score must beat.
        long best = NotCounting;
        int bestDir = -1;

        //three steps along each way
        var to = default(Cell);
        for (var dir = 0; dir < 8; dir++)
        {
            var at = here;
            var steps = 0;
            for (; steps < 3; steps++)
            {
                if (!walker.Step(at, WayX[dir], WayZ[dir], out to)) break;
                at = to;
            }

            // A direction with no possible first step is skipped. One that ends after one or two
            // steps is still scored by where it stops.
            if (steps == 0) continue;
            var ax = ((long)at.X << 16) + 32768 - fromX;
            var az = ((long)at.Z << 16) + 32768 - fromZ;
            var d = ax * ax + az * az;
            //only a way that leads farther off; the farthest wins
            if (d < now) continue;
            //the way it fled before is favoured, not back and forth at every plan
            if (dir == a.FleeWay) d += d / 8;
            // For example, the previous direction scoring 800 becomes 900 and beats a new one at
            // 850.
            if (d <= best) continue;
            best = d;
            bestDir = dir;
        }

        a.Way.Clear();
        a.WayAt = 0;
        a.Nearest = long.MaxValue;
        a.NearestAt = Tick;
        // FleeWay stays -1 when nothing was found; Steer reads that to retry with a walker that
        // allows wet ground.
        a.FleeWay = bestDir;
        if (bestDir < 0) return;
        var last = here;
        // The chosen direction is walked again to build the way, because to was overwritten by the
        // later directions in the search.
        for (var step = 0; step < 3; step++)
        {
            if (!walker.Step(last, WayX[bestDir], WayZ[bestDir], out to)) break;
            a.Way.Add(to);
            last = to;
        }
    }

    /// <summary>Finds it a way to the goal, at most four plans a tick; <c>false</c> when none
    /// could be made this tick.</summary>
    private bool Plan(Animal a, in Walker walker, Cell here, Cell goal, int near)
    {
        // When refused by the cap, the way, WayThere and PlanAt are left untouched, so callers try
        // again on a later tick.
        if (waysThisTick >= 4) return false;
        waysThisTick++;
        WaysPlanned++;
        // WayThere records whether the search reached the goal. Follow and Go use it to choose
        // between a quick replan and a two-second wait.
        a.WayThere = finder.Find(in walker, here, goal, near, a.Way, 1500);
        a.WayAt = 0;
        a.WayGoal = goal;
        // A fresh plan holds off the next one for half a second, at least one tick.
        a.PlanAt = Tick + (uint)Math.Max(1, TickRate / 2);
        a.Nearest = long.MaxValue;
        a.NearestAt = Tick;
        return true;
    }

    /// <summary>Steers a creature too big to walk a way cell by cell: it goes in straight
    /// stretches where the ground ahead lets it.</summary>
    private MoveInput SteerBig(Animal a, out int speed)
    {
        var def = a.Def;
        speed = a.Walk != 0 ? a.Walk : def.Speed;
        var input = new MoveInput { Yaw = a.Yaw };
        //blocked for a second or more
        var wanting = a.BlockedSince != 0 && Tick - a.BlockedSince >= (uint)TickRate;
        // Clearing BlockedSince makes the blocked reaction fire once per second of blocking, not
        // every tick.
        if (wanting) a.BlockedSince = 0;
        switch (a.Move)
        {
            case AnimalMove.Stand:
                a.Going = false;
                break;

            case AnimalMove.Wander:
                WanderBig(a, wanting);
                break;

            case AnimalMove.Flee:
                speed = a.Run != 0 ? a.Run : def.Run;
                if (Where(a, out var yx, out _, out var yz)) FleeBig(a, yx, yz, wanting);
                else a.Going = false;
                break;

            case AnimalMove.Follow:
            case AnimalMove.Go:
                if (!Where(a, out var tx, out var ty, out var tz))
                { a.Going = false; break; }

                var dx = tx - a.Motion.X;
                var dz = tz - a.Motion.Z;
                var dy = ty - a.Motion.Y;
                if (a.Move == AnimalMove.Go)
                {
                    //arrived when the mark lies within its footprint and it stands on the ground
                    if (a.GoSpeed != 0) speed = a.GoSpeed;
                    // It has arrived when the mark lies within its half width on both axes, within
                    // its height, and it is on the ground.
                    if (Math.Abs(dx) <= def.HalfWidth && Math.Abs(dz) <= def.HalfWidth
                        && Math.Abs(dy) <= def.Height && a.Motion.Grounded)
                    { a.Going = false; a.Move = AnimalMove.Stand;
                      var who = a; Raise("arrived", () => { if (!who.Gone) Mod.Arrived(this, who); }); break; }
                }
                else
                {
                    //counted near enough at the distance asked, from the edge of its footprint
                    var side = (long)a.Distance + def.HalfWidth;
                    if (dx * dx + dz * dz <= side * side) { a.Going = false; if (dx != 0 || dz != 0) a.Yaw = input.Yaw = Fauna.Heading(dx, dz); break; }
                    var far = (long)RunsFrom + def.HalfWidth;
                    if (dx * dx + dz * dz > far * far) speed = a.Run != 0 ? a.Run : def.Run;
                }

                //blocked: waits a while before it heads off again
                if (wanting) a.PlanAt = Tick + (uint)(2 * TickRate);
                // Until PlanAt passes it stands still. This holds after a block (two seconds) or
                // after no ground ahead (half a second).
                if (Tick < a.PlanAt) { a.Going = false; break; }
                var heading = Fauna.Heading(dx, dz);
                if (!Ahead(a, heading))
                {
                    a.Going = false;
                    a.PlanAt = Tick + (uint)Math.Max(1, TickRate / 2);
                    break;
                }

                // The heading is recomputed every tick straight at the target. StretchLength is 0
                // because only WanderBig measures stretches.
                a.Going = true;
                a.GoingYaw = heading;
                a.StretchLength = 0;
                break;
        }

        if (a.Going)
        {
            a.Yaw = input.Yaw = a.GoingYaw;
            input.MoveZ = 127;
        }

        return input;
    }

    /// <summary>
    /// Is there ground it can step onto just past its footprint along a heading — and, for a dry
    /// one ([dry]), not wet ground unless it already stands in the wet?
    /// </summary>
    private bool Ahead(Animal a, ushort yaw, bool dry = false)
    {
        // X follows the sine of the yaw and Z the cosine, the same convention Along and Inside
        // use.
        double sx = Fix.ToFloat(Fix.Sin(yaw));
        double sz = Fix.ToFloat(Fix.Cos(yaw));
        // Dividing by the larger axis component puts the probe one cell past the square
        // footprint's edge. With a half width of 1 on a diagonal, 2/0.707 is about 2.83, which
        // gives offsets of about 2 on each axis.
        var reach = (Fix.ToFloat(a.Def.HalfWidth) + 1f) / Math.Max(1e-6, Math.Max(Math.Abs(sx), Math.Abs(sz)));
        var tx = Fix.Cell(a.Motion.X + Fix.From(sx * reach));
        var tz = Fix.Cell(a.Motion.Z + Fix.From(sz * reach));

        if (tx < 0 || tz < 0 || tx >= World.SizeX || tz >= World.SizeZ) return false;
        //the highest solid cell within the steps it climbs up and falls down
        var here = a.Motion.Y;
        var span = a.Def.Steps;
        var top = Fix.Cell(here + span) - 1;
        // Taking a cell as 65536 units, a creature standing at height 10 with Steps of one cell
        // scans cells 10 down to 5.
        var low = Fix.Cell(here - span - 196608 + 65536 - 1) - 1;
        for (var cz = Math.Min(top, World.SizeY - 1); cz >= Math.Max(low, 0); cz--)
        {
            if (!World.Solid(tx, cz, tz)) continue;
            // A dry creature refuses wet ground ahead only while it stands dry itself, so it can
            // still walk out of water.
            if (dry && WetCell(tx, cz + 1, tz)
                && !WetCell(Fix.Cell(a.Motion.X), Fix.Cell(a.Motion.Y), Fix.Cell(a.Motion.Z)))
                return false;
            // Only the highest solid cell in range counts. The step is refused if the cell above
            // it kills.
            return (World.EffectsAt(new Cell(tx, cz + 1, tz)) & ZoneEffect.Kill) == 0;
        }

        return false;
    }

    private static void Along(Animal a, ushort yaw, long far, out long x, out long z)
    {
        // The fixed-point sine and cosine are scaled by far and shifted back down by 16.
        x = a.Motion.X + (Fix.Sin(yaw) * far >> 16);
        z = a.Motion.Z + (Fix.Cos(yaw) * far >> 16);
    }

    private void WanderBig(Animal a, bool blocked)
    {
        if (!a.SetOff) { a.SetOff = true; if (!a.Told) a.WaitUntil = Tick + (uint)chance.Next(3 * TickRate); }
        var homeD = (long)a.HomeRadius;
        var hx = a.HomeX - a.Motion.X;
        var hz = a.HomeZ - a.Motion.Z;
        // A creature counts as outside when it is beyond HomeRadius. With no home radius it is
        // never outside.
        var outside = homeD > 0 && hx * hx + hz * hz > homeD * homeD;
        var dry = KeepsDry(a);
        //a dry one standing in the wet away from home heads home as well
        if (dry && homeD > 0 && !outside && hx * hx + hz * hz > 65536L * 65536
            && WetCell(Fix.Cell(a.Motion.X), Fix.Cell(a.Motion.Y), Fix.Cell(a.Motion.Z))) outside = true;

        if (a.Going)
        {
            //the stretch ends when it is walked, leads away from home, or has no ground ahead
            var walked = (a.Motion.X - a.StretchX) * (a.Motion.X - a.StretchX)
                + (a.Motion.Z - a.StretchZ) * (a.Motion.Z - a.StretchZ);
            // The stretch is walked once the squared distance from its start reaches StretchLength
            // squared.
            var overStretch = walked >= (long)a.StretchLength * a.StretchLength;
            // The heading leads away from home when its dot product with the home-to-creature
            // vector is positive. A homeward stretch is never ended this way.
            var headingAway = outside && !a.Homeward
                && Fix.Sin(a.GoingYaw) * -hx + Fix.Cos(a.GoingYaw) * -hz > 0;
            var noWay = !Ahead(a, a.GoingYaw, dry);
            // On a block it stops and can choose again at once. The blocked direction is excluded
            // from the next choice, but a homeward heading is never excluded.
            if (blocked) { a.Going = false; a.BlockedWay = a.Homeward ? -1 : Array.IndexOf(EightWays, a.GoingYaw); a.WaitUntil = Tick; }
            else if (overStretch || headingAway || noWay
                || (a.Homeward && !outside))
            {
                a.Going = false;
                // An ordinary stretch walked to its end pauses 2 to 6 seconds. Every other ending
                // pauses one second.
                a.WaitUntil = Tick + (uint)(overStretch && !a.Homeward ? chance.Next(2 * TickRate, 6 * TickRate + 1) : TickRate);
            }

            if (a.Going) return;
        }

        // New stretches start only on the ground and after the pause.
        if (Tick < a.WaitUntil || !a.Motion.Grounded) return;
        var need = a.Def.HalfWidth * 2L;
        if (outside)
        {
            var go = Fauna.Heading(hx, hz);
            if (!Ahead(a, go, dry)) { a.WaitUntil = Tick + (uint)TickRate; return; }
            // The homeward stretch is as long as the distance to the home centre, capped to int.
            Start(a, go, (int)Math.Min(int.MaxValue, Math.Sqrt((double)hx * hx + (double)hz * hz)), true);
            return;
        }

        // span is 2 to 6 body widths; a half width of one cell gives 4 to 12 cells.
        var span = need * 2 + (long)(chance.NextDouble() * need * 4);
        int best = -1, found = 0; long reach = 0;
        for (var way = 0; way < 8; way++)
        {
            if (way == a.BlockedWay || !Ahead(a, EightWays[way], dry)) continue;
            var far = homeD > 0 ? Inside(a, EightWays[way]) : span;
            if (far < 65536) continue; //less than a cell isn't a stretch
            // Choosing with chance.Next(++found) == 0 over the usable directions gives each one an
            // equal chance in a single pass.
            if (chance.Next(++found) == 0) { best = way; reach = Math.Min(span, far); }
        }

        // The blocked direction is excluded only for this one choice.
        a.BlockedWay = -1;
        if (best < 0) { a.WaitUntil = Tick + (uint)TickRate; return; }
        Start(a, EightWays[best], (int)Math.Min(2147483647L, reach), false);
    }

    /// <summary>How far it may go along a heading before it leaves its home circle.</summary>
    private static long Inside(Animal a, ushort yaw)
    {
        var x = (double)a.Motion.X - a.HomeX;
        var z = (double)a.Motion.Z - a.HomeZ;
        var radius = (double)a.HomeRadius;
        var sx = Fix.ToFloat(Fix.Sin(yaw));
        var sz = Fix.ToFloat(Fix.Cos(yaw));
        var along = x * sx + z * sz;
        // This solves for where a ray from the creature crosses the home circle, using a unit
        // heading. At the centre with radius R, along is 0 and the result is R. A negative value
        // under the root means the ray misses the circle, and the result is 0.
        var sink = along * along - (x * x + z * z) + radius * radius;
        if (sink < 0) return 0;
        return (long)Math.Max(0, -along + Math.Sqrt(sink));
    }

    private static void Start(Animal a, ushort yaw, int length, bool homeward)
    {
        a.Going = true;
        a.GoingYaw = yaw;
        // The stretch is measured from where it starts.
        a.StretchX = a.Motion.X;
        a.StretchZ = a.Motion.Z;
        a.StretchLength = length;
        a.Homeward = homeward;
    }

    private void FleeBig(Animal a, long fromX, long fromZ, bool blocked)
    {
        //blocked: plans again at once, not the way it was blocked on
        if (blocked) { a.PlanAt = 0; a.BlockedWay = a.FleeWay; }
        else if (Tick < a.PlanAt && (!a.Going || Ahead(a, a.GoingYaw))) return;
        a.PlanAt = Tick + (uint)Math.Max(1, TickRate / 4);
        var ox = a.Motion.X - fromX;
        var oz = a.Motion.Z - fromZ;
        var now = ox * ox + oz * oz;
        long best = NotCounting;
        int bestDir = -1;
        var need = a.Def.HalfWidth * 2L;
        for (var way = 0; way < 8; way++)
        {
            if (way == a.BlockedWay || !Ahead(a, EightWays[way])) continue;
            // Each direction is scored by the point one body width along it.
            Along(a, EightWays[way], need, out var ax, out var az);
            ax -= fromX; az -= fromZ;
            var d = ax * ax + az * az;
            if (d < now) continue; //only a way that leads farther off
            if (way == a.FleeWay) d += d / 8; //the way it fled before is favoured
            if (d <= best) continue;
            best = d;
            bestDir = way;
        }

        a.BlockedWay = -1;
        a.FleeWay = bestDir;
        if (bestDir < 0) { a.Going = false; return; }
        // The flee stretch has length 0. It ends only when FleeBig replans, because WanderBig
        // alone checks stretch length.
        Start(a, EightWays[bestDir], 0, false);
    }

    // Body ------------------------------------------------------------------------------------

    private void Walk(Animal a, in MoveInput input, int speed)
    {
        var t = a.Def.Tuning;
        var before = a.Motion;
        // An idle creature asks for nothing, has no knockback, is on the ground, and every
        // velocity component is zero.
        var idle = input.MoveZ == 0 && !input.Jump && !a.Knock.Any
            && before.Grounded && before.VX == 0 && before.VZ == 0 && before.UX == 0 && before.UZ == 0;
        // A pending jump is used up here, whether or not the body then moves.
        a.JumpAsked = false;
        //an idle one standing on plain ground is left as it is
        if (idle && Motion.GroundBelow(World, ref a.Motion, t)
            && World.Launch(Motion.Underfoot(World, ref a.Motion)) == 0)
        {
            // Skipping physics still clears the blocked timer and finishes a landing.
            a.BlockedSince = 0;
            if (a.Landing) Landed(a);
            return;
        }

        if (a.Flying) a.Motion.Flying = true;
        var adjust = a.Flying ? Fauna.FlySpeedFactor(t, speed) : Fauna.SpeedFactor(t, speed);
        var hit = Motion.Step(ref a.Motion, in input, t, World, TickRate,
            adjust, Fix.One, false, ref a.Knock, a.Flying);
        //a body with a figure of its own keeps its whole footprint clear of the blocks
        var figure = a.Def.Figure >= 0 && a.Def.Figure < Defs.Figures.Count ? Defs.Figures[a.Def.Figure] : null;
        if (figure?.Blocks != null)
        {
            var bits = Rows.KeepClear(World, ref a.Motion, ref before, a.Yaw, Rows.Of(a.Def, figure), t);
            // Bit 1 of the result counts as hit bit 1 and bit 4 as hit bit 2. Only those two hit
            // bits are kept below.
            if ((bits & 1) != 0) hit |= 1;
            if ((bits & 4) != 0) hit |= 2;
        }

        hit &= 3;
        // BumpedUntil lets Steer jump for a short while after a bump: a quarter second, at least 2
        // ticks.
        if (hit != 0) a.BumpedUntil = Tick + (uint)Math.Max(2, TickRate / 4);
        if (hit == 0 || input.MoveZ == 0) a.BlockedSince = 0;
        else if (a.BlockedSince == 0) a.BlockedSince = Math.Max(1u, Tick);
        if (a.Landing && a.Motion.Grounded) Landed(a);
    }

    /// <summary>Down on the ground after flying: it walks again.</summary>
    private static void Landed(Animal a)
    {
        a.Flying = a.Landing = false;
        a.Motion.Flying = false;
        StartAfresh(a);
    }

    // Watch -----------------------------------------------------------------------------------

    private void Notice(Animal a)
    {
        var at = new Cell(Fix.Cell(a.Motion.X), Fix.Cell(a.Motion.Y), Fix.Cell(a.Motion.Z));
        // Falling below the void height or standing in a kill effect removes it in any phase. Zone
        // and touch events only run while playing.
        if (at.Y < Defs.World.VoidY) { PutOut(a, OutReason.Void); return; }
        if ((World.EffectsAt(a.Motion.X, a.Motion.Y, a.Motion.Z) & ZoneEffect.Kill) != 0)
        { PutOut(a, OutReason.Block); return; }
        if (Phase != MatchPhase.Playing) return;

        //zones it came into or left, in the order the zones were added
        var made = World.Zones;
        if (made.Count > 0)
        {
            // When the zone count changes, the flags reset to false, so every zone it stands in
            // raises enter again.
            if (a.InZone == null || a.InZone.Length != made.Count) a.InZone = new bool[made.Count];
            for (var i = 0; i < made.Count; i++)
            {
                var now = made[i].Contains(a.Motion.X, a.Motion.Y, a.Motion.Z);
                if (now == a.InZone[i]) continue;
                a.InZone[i] = now;
                var zone = made[i];
                var who = a;
                if (now) Raise("animal enter", () => { if (!who.Gone) Mod.AnimalEntered(this, zone, who); });
                else Raise("animal leave zone", () => { if (!who.Gone) Mod.AnimalLeftZone(this, zone, who); });
            }
        }

        var tuning = Defs.Tuning;
        // Touch reach is the two half widths plus 0.05 of a cell.
        var reach = a.Def.HalfWidth + tuning.HalfWidth + Fix.From(0.05);
        foreach (var you in sessions)
        {
            var m = you.State.Motion;
            //a player riding it doesn't touch it
            var near = !you.State.Out && you.State.Ride.Mount != a.Id
                && Math.Abs(m.X - a.Motion.X) <= reach && Math.Abs(m.Z - a.Motion.Z) <= reach
                && m.Y <= a.Motion.Y + a.Def.Height
                && !(a.Motion.Y > m.Y + tuning.Height);
            // Harm and Kick run on every tick of contact, not only when contact starts.
            if (near && a.Def.Harms > 0) Harm(a, you);
            if (near && a.Def.Kicked > 0) Kick(a, you);
            // Touching makes the touch event fire once when contact starts. It is cleared silently
            // when contact ends.
            var was = a.Touching.Contains(you.Id);
            if (near != was)
            {
                if (!near) a.Touching.Remove(you.Id);
                else
                {
                    a.Touching.Add(you.Id);
                    var who = a; var by = you;
                    // The deferred touch is dropped if the creature has gone or the player's
                    // session is no longer present.
                    Raise("touch", () => { if (!who.Gone && sessions.Contains(by)) Mod.Touched(this, by, who); });
                }
            }
        }
    }

}
