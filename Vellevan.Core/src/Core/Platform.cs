/*
 * Moves a block structure along a fixed path of stops, and works out for any tick where it is as
 * fixed-point offsets from its Min cell; BlocksAt turns these into blocks by dividing by 65536.
 * Prepare must run before any position is asked for. It measures each leg and lays out one round
 * as a timeline of legs and rests, according to Loop. A PlatformRun says how to read that timeline
 * from a start tick: going round, where Into is the tick reached in the round, or sent toward one
 * stop, where From is a distance along the path. Stopped, Started and SentTo build the next run
 * from the one in force, and Take keeps the old one in Before so earlier ticks still read it.
 */
namespace Vellevan.Core;

/// <summary>
/// One stretch of motion beginning at Start. With Sent clear it follows the round: it stands at
/// round tick Into, or, when Going, advances one round tick per tick. With Sent set it stands at
/// path distance From, or, when Going, moves toward stop To.
/// </summary>
public struct PlatformRun
{
    public uint Start;
    public bool Sent, Going;
    public uint Into;
    public long From;
    public int To;

    /// <summary>
    /// Every field counts, so two runs giving the same place but starting on different ticks are
    /// not the same.
    /// </summary>
    public bool Same(in PlatformRun o) =>
        Start == o.Start && Sent == o.Sent && Going == o.Going
        && Into == o.Into && From == o.From && To == o.To;
}

public sealed class Platform
{
    public const int MostSide = 16;
    /// <summary>
    /// Counts the first stop too, so a path has at most seven places beyond where it was built.
    /// </summary>
    public const int MostStops = 8;
    /// <summary>
    /// Largest distance, in blocks along any one axis, that a stop may lie from the first.
    /// </summary>
    public const int MostReach = 127;
    /// <summary>
    /// Speed bounds in sixteenths of a block a second: half a block to eight blocks a second.
    /// </summary>
    public const int LeastSpeed = 8;
    public const int MostSpeed = 128;
    /// <summary>
    /// Rest counts tenths of a second, as RestTicks reads it, so this is one minute.
    /// </summary>
    public const int MostRest = 600;

    public string Name = "";
    public Cell Min;                            // where all its places are reckoned from
    public int SizeX, SizeY, SizeZ;
    public ulong[] Values;
    /// <summary>
    /// One form id per cell, in the order FormIn indexes them.
    /// </summary>
    public ushort[] Forms;

    public int[] StopX, StopY, StopZ;           // the places it visits in order
    public int Stops => StopX.Length;           // first is where it was built
    public int Speed, Rest;

    public PlatformLoop Loop;
    public PlatformRun Run, Before;
    public bool HasBefore;

    /// <summary>
    /// Filled by Prepare: the rate it was prepared for, the round's segments in time order, the
    /// round's length in ticks, each leg's starting path distance and length in blocks, the whole
    /// path length, and the leg count.
    /// </summary>
    int rate;
    Segment[] round;
    long roundTicks;
    long[] legBegin;
    int[] legLength;
    long pathLength;
    int legs;

    public int Cells => SizeX * SizeY * SizeZ;

    /// <summary>
    /// Returns null when the stops make a usable path, and otherwise a reason to show. Each leg
    /// must change exactly one axis, so a repeated stop is refused as well as a diagonal one. With
    /// Round the closing leg back to stop 0 is checked too: (0,0,0), (4,0,0), (4,3,0) passes as
    /// Back but fails as Round, since the way home changes both x and y.
    /// </summary>
    public static string PathRefusal(int[] x, int[] y, int[] z, PlatformLoop loop)
    {
        if (x == null || y == null || z == null || x.Length != y.Length
            || x.Length != z.Length) return "its stops are not given";

        if (x.Length < 2 || x.Length > MostStops)
            return "it has " + (x.Length - 1) + " places in its path: it needs 1 to " + (MostStops - 1);

        if (x[0] != 0 || y[0] != 0 || z[0] != 0)
            return "its first stop is where it was built";

        for (int i = 0; i < x.Length; i++)
            if (System.Math.Abs(x[i]) > MostReach || System.Math.Abs(y[i]) > MostReach
                || System.Math.Abs(z[i]) > MostReach)
                return "stop " + i + " is more than " + MostReach + " blocks from where it was built";

        int n = x.Length;
        for (int i = 1; i <= n; i++)
        {
            if (i == n && loop != PlatformLoop.Round) break;
            int s = i - 1, p = i % n;
            int m = (x[s] == x[p] ? 0 : 1) + (y[s] == y[p] ? 0 : 1) + (z[s] == z[p] ? 0 : 1);
            if (m != 1)
                return i == n
                    ? "going round, its last stop and its first differ in " + m
                        + " of x, y and z: a straight leg moves along one of them only"
                    : "stop " + i + " differs from stop " + (i - 1) + " in " + m
                        + " of x, y and z: each moves along one of them only";
        }

        return null;
    }

    public Platform() { }

    // Never fewer than one tick, so a leg is never gone over in no time at all. Speed counts
    // sixteenths of a block a second.
    public static long LegTicks(long blocks, int speed, int tickRate) =>
        System.Math.Max(1, (blocks * 16 * tickRate + speed - 1) / speed);

    /// <summary>
    /// A Rest of 15 at 20 ticks a second gives 15 * 20 / 10 = 30 ticks, rounded down.
    /// </summary>
    public static long RestTicks(int rest, int tickRate) => (long)rest * tickRate / 10;

    /// <summary>
    /// Builds the timeline that every position is read from; a tick rate below 1 is taken as 1.
    /// </summary>
    public void Prepare(int tickRate)
    {
        rate = System.Math.Max(1, tickRate);

        int n = Stops;
        // Round adds a closing leg from the last stop back to stop 0.
        legs = Loop == PlatformLoop.Round ? n : n - 1;

        legBegin = new long[legs];
        legLength = new int[legs];

        long length = 0;

        for (int i = 0; i < legs; i++)
        {
            int from = i, to = (i + 1) % n;
            legBegin[i] = length;
            legLength[i] = System.Math.Abs(StopX[to] - StopX[from])
                + System.Math.Abs(StopY[to] - StopY[from])
                + System.Math.Abs(StopZ[to] - StopZ[from]);
            // Path distances are kept in the same fixed point as offsets, so they compare directly
            // with places.
            length += (long)legLength[i] << Fix.Shift;
        }

        pathLength = length;

        long rest = RestTicks(Rest, rate);
        var list = new System.Collections.Generic.List<Segment>();
        long at = 0;

        void Draw(bool leg, int from, int to, long ticks)
        {
            // A Rest of zero draws no rest segment, so stops are then passed straight through.
            if (ticks <= 0) return;
            list.Add(new Segment { Leg = leg, From = from, To = to, Ticks = ticks, Begin = at });
            at += ticks;
        }

        for (int leg = 0; leg < legs; leg++)
        {
            int from = leg, to = (leg + 1) % n;
            // A 3-block leg at Speed 16 and 20 ticks a second takes ceil(3 * 16 * 20 / 16) = 60
            // ticks.
            Draw(true, from, to, LegTicks(legLength[leg], Speed, rate));
            // Once ends at the last stop with no rest; RoundPoint and Into hold it there after the
            // round.
            if (Loop == PlatformLoop.Once && to == n - 1) break;
            Draw(false, to, to, rest);
        }

        // Back retraces every leg from the last stop to the first and rests at each stop on the
        // way, so its round ends standing at stop 0.
        if (Loop == PlatformLoop.Back)
            for (int leg = legs - 1; leg >= 0; leg--)
            {
                Draw(true, leg + 1, leg, LegTicks(legLength[leg], Speed, rate));
                Draw(false, leg, leg, rest);
            }

        round = list.ToArray();
        // Kept at least 1, because round time is taken modulo it.
        roundTicks = System.Math.Max(1, at);
    }

    /// <summary>
    /// Only the rate is compared.
    /// </summary>
    public bool PreparedFor(int tickRate) => round != null && rate == tickRate;

    public long RoundTicks => roundTicks;

    /// <summary>
    /// New runs start at now + 1, so the tick a change is made on, and any earlier tick, still read
    /// the previous run.
    /// </summary>
    PlatformRun RunFor(uint tick) => tick < Run.Start && HasBefore ? Before : Run;

    public PlatformRun RunAt(uint tick) => RunFor(tick);

    public void OffsetAt(uint tick, out long x, out long y, out long z)
    {
        PlatformRun r = RunFor(tick);
        // A tick before the run's start is read as the start itself.
        long elapsed = tick >= r.Start ? tick - r.Start : 0;

        if (r.Sent) { PathPoint(SentAlong(r, elapsed), out x, out y, out z); return; }

        RoundPoint(r.Going ? r.Into + elapsed : r.Into, out x, out y, out z, out _, out _);
    }

    public (double X, double Y, double Z) BlocksAt(uint tick)
    {
        OffsetAt(tick, out long x, out long y, out long z);
        const double tof = 1.0 / 65536;
        return (x * tof, y * tof, z * tof);
    }

    /// <summary>
    /// Moving means the offset differs between this tick and the next.
    /// </summary>
    public bool MovingAt(uint tick)
    {
        OffsetAt(tick, out long x0, out long y0, out long z0);
        OffsetAt(tick + 1, out long x1, out long y1, out long z1);
        return x0 != x1 || y0 != y1 || z0 != z1;
    }

    // The stop it stands at at the given tick, or -1 while moving or between stops.
    public int StopAt(uint tick)
    {
        // Matches only exact stop places, so a platform halted partway along a leg gives -1.
        if (MovingAt(tick)) return -1;

        OffsetAt(tick, out long x, out long y, out long z);

        for (int i = 0; i < Stops; i++)
            if (x == (long)StopX[i] << Fix.Shift && y == (long)StopY[i] << Fix.Shift
                && z == (long)StopZ[i] << Fix.Shift)
                return i;
        return -1;
    }

    /// <summary>
    /// Reads only Run. It is true on the tick after a leg's last tick, with stop set to that leg's
    /// end. Round time ahead - 1 is the tick just gone: a leg with Begin 40 and Ticks 60 reports
    /// arrival when ahead is 100.
    /// </summary>
    public bool ArrivedAt(uint tick, out int stop)
    {
        stop = -1;
        PlatformRun r = Run;
        // No tick of this run has passed yet.
        if (tick <= r.Start || !r.Going) return false;
        long elapsed = tick - r.Start;

        if (r.Sent)
        {
            long ticks = SentTicks(r);
            // A sent run that is already at its stop takes no ticks, so it reports no arrival.
            if (ticks <= 0 || elapsed != ticks) return false;
            stop = r.To;
            return true;
        }

        long ahead = r.Into + elapsed;
        if (Loop == PlatformLoop.Once && ahead - 1 >= roundTicks) return false;

        long now = Loop == PlatformLoop.Once ? ahead - 1 : (ahead - 1) % roundTicks;
        Segment seg = SegmentAt(now);
        if (!seg.Leg || now - seg.Begin + 1 != seg.Ticks) return false;
        stop = seg.To;
        return true;
    }

    /// <summary>
    /// Turns round time t into a place, a distance along the path and the leg that distance lies
    /// on. SentTo uses the distance to switch from going round to being sent without a jump.
    /// </summary>
    void RoundPoint(long t, out long x, out long y, out long z, out long along, out int pathLeg)
    {
        int n = Stops;
        if (Loop == PlatformLoop.Once && t >= roundTicks)
        {
            StopPlace(n - 1, out x, out y, out z);
            along = pathLength;
            pathLeg = legs - 1;
            return;
        }

        long now = Loop == PlatformLoop.Once ? t : t % roundTicks;
        Segment seg = SegmentAt(now);
        long done = now - seg.Begin;
        StopPlace(seg.From, out long fx, out long fy, out long fz);

        if (!seg.Leg)
        {
            x = fx;
            y = fy;
            z = fz;
            along = StopAlong(seg.To);
            pathLeg = System.Math.Min(legs - 1, seg.To);
            return;
        }

        StopPlace(seg.To, out long tx, out long ty, out long tz);
        x = Along(fx, tx, done, seg.Ticks);
        y = Along(fy, ty, done, seg.Ticks);
        z = Along(fz, tz, done, seg.Ticks);

        // Back's return legs run from a higher stop to a lower one. They are measured on the same
        // path leg from its far end, so along grows only in the forward direction.
        bool forward = Loop == PlatformLoop.Round ? seg.To == (seg.From + 1) % n : seg.To == seg.From + 1;
        pathLeg = forward ? seg.From : seg.To;
        long gone = System.Math.Abs(x - fx) + System.Math.Abs(y - fy) + System.Math.Abs(z - fz);
        along = pathLeg == seg.From
            ? legBegin[pathLeg] + gone
            : legBegin[pathLeg] + ((long)legLength[pathLeg] << Fix.Shift) - gone;
    }

    /// <summary>
    /// Gives the latest segment begun by t; Begin rises through the array, so scanning from the end
    /// finds it first.
    /// </summary>
    Segment SegmentAt(long t)
    {
        Segment[] segments = round;
        for (int i = segments.Length - 1; i >= 0; i--)
            if (t >= segments[i].Begin) return segments[i];
        return segments[0];
    }

    void StopPlace(int stop, out long x, out long y, out long z)
    {
        x = (long)StopX[stop] << Fix.Shift;
        y = (long)StopY[stop] << Fix.Shift;
        z = (long)StopZ[stop] << Fix.Shift;
    }

    /// <summary>
    /// A stop's distance is the end of the leg reaching it; stop 0 stays 0 even though Round's
    /// closing leg also ends there.
    /// </summary>
    long StopAlong(int stop)
    {
        if (stop == 0) return 0;
        int leg = System.Math.Min(legs - 1, stop - 1);
        return legBegin[leg] + ((long)legLength[leg] << Fix.Shift);
    }

    /// <summary>
    /// Round wraps the distance into the path and other loops clamp it to the ends. A distance
    /// exactly on a stop is placed at the end of the earlier leg.
    /// </summary>
    void PathPoint(long along, out long x, out long y, out long z)
    {
        if (Loop == PlatformLoop.Round && pathLength > 0)
        {
            along %= pathLength;
            if (along < 0) along += pathLength;
        }

        along = System.Math.Max(0L, System.Math.Min(pathLength, along));

        int leg = legs - 1;
        for (int i = 0; i < legs; i++)
            if (along <= legBegin[i] + ((long)legLength[i] << Fix.Shift))
            {
                leg = i;
                break;
            }

        int from = leg, to = (leg + 1) % Stops;
        long done = along - legBegin[leg];
        StopPlace(from, out x, out y, out z);
        // A leg changes one axis only, so only one of these moves, and Sign gives its direction.
        x += System.Math.Sign(StopX[to] - StopX[from]) * done;
        y += System.Math.Sign(StopY[to] - StopY[from]) * done;
        z += System.Math.Sign(StopZ[to] - StopZ[from]) * done;
    }

    /// <summary>
    /// Signed path distance from From to the target stop, with the target clamped to a real stop.
    /// Going round, it takes the shorter way, through stop 0 if need be: on a 20-block round, going
    /// from 2 blocks along to a stop at 18 gives 16, more than half, so it becomes -4.
    /// </summary>
    long SentWay(in PlatformRun r)
    {
        long way = StopAlong(System.Math.Max(0, System.Math.Min(Stops - 1, r.To))) - r.From;
        if (Loop == PlatformLoop.Round && pathLength > 0)
        {
            way %= pathLength;
            if (way > pathLength / 2) way -= pathLength;
            else if (way < -pathLength / 2) way += pathLength;
        }
        return way;
    }

    /// <summary>
    /// Rounds up like LegTicks, but on a fixed-point distance, so Speed is shifted to match; 0
    /// means it is already there.
    /// </summary>
    long SentTicks(in PlatformRun r)
    {
        long way = System.Math.Abs(SentWay(r));
        if (way == 0) return 0;
        // Speed counts sixteenths of a block a second.
        long speed = (long)Speed << Fix.Shift;
        return System.Math.Max(1, (way * 16 * rate + speed - 1) / speed);
    }

    long SentAlong(in PlatformRun r, long elapsed)
    {
        if (!r.Going) return r.From;
        long ticks = SentTicks(r);
        return ticks != 0 ? r.From + Along(0, SentWay(r), elapsed, ticks) : r.From;
    }

    /// <summary>
    /// Steps linearly, rounding halves away from zero so both directions round alike. Going from 0
    /// to 10 at done 1 of span 4 gives 3, and going from 0 to -10 gives -3.
    /// </summary>
    static long Along(long from, long to, long done, long span)
    {
        if (span <= 0 || done >= span) return to;
        if (done <= 0) return from;
        long moved = (to - from) * done;
        return from + (moved >= 0 ? (moved + span / 2) / span : -((-moved + span / 2) / span));
    }

    /// <summary>
    /// Holds it where it is at now, starting from now + 1. A sent run keeps its target, so Started
    /// resumes toward it.
    /// </summary>
    public PlatformRun Stopped(uint now)
    {
        PlatformRun r = RunFor(now);
        long elapsed = now >= r.Start ? now - r.Start : 0;
        if (r.Sent)
            return new PlatformRun
            {
                Start = now + 1, Sent = true, Going = false,
                From = SentAlong(r, elapsed), To = r.To
            };
        return new PlatformRun { Start = now + 1, Going = false, Into = Into(r.Going ? r.Into + elapsed : r.Into) };
    }

    /// <summary>
    /// A sent run that has reached its stop returns to the round at the round tick that has it
    /// standing at that stop; otherwise it carries on toward the stop from where it is.
    /// </summary>
    public PlatformRun Started(uint now)
    {
        PlatformRun r = RunFor(now);
        long elapsed = now >= r.Start ? now - r.Start : 0;

        if (r.Sent)
        {
            long along = SentAlong(r, elapsed);
            if (along == StopAlong(System.Math.Max(0, System.Math.Min(Stops - 1, r.To)))
                || r.Going && elapsed >= SentTicks(r))
                return new PlatformRun { Start = now + 1, Going = true, Into = ArrivalInto(r.To) };
            return new PlatformRun
            {
                Start = now + 1, Sent = true, Going = true,
                From = along, To = r.To
            };
        }

        return new PlatformRun { Start = now + 1, Going = true, Into = Into(r.Going ? r.Into + elapsed : r.Into) };
    }

    /// <summary>
    /// Starts it toward the stop from its present path distance, whether it was going round or
    /// already sent.
    /// </summary>
    public PlatformRun SentTo(uint now, int stop)
    {
        PlatformRun r = RunFor(now);
        long elapsed = now >= r.Start ? now - r.Start : 0;
        long along;
        if (r.Sent) along = SentAlong(r, elapsed);
        else RoundPoint(r.Going ? r.Into + elapsed : r.Into, out _, out _, out _, out along, out _);
        return new PlatformRun { Start = now + 1, Sent = true, Going = true, From = along, To = stop };
    }

    /// <summary>
    /// Once stops counting at the end of the round; the other loops wrap.
    /// </summary>
    uint Into(long t) => (uint)(Loop == PlatformLoop.Once ? System.Math.Min(t, roundTicks) : t % roundTicks);

    /// <summary>
    /// Picks the round tick to resume from at a stop. That is the start of its first rest there, or
    /// for Once's last stop the end of the round. Failing both, it is the end of the first leg that
    /// reaches the stop, and 0 if no leg does.
    /// </summary>
    uint ArrivalInto(int stop)
    {
        foreach (Segment s in round)
            if (!s.Leg && s.To == stop) return (uint)s.Begin;
        if (Loop == PlatformLoop.Once && stop == Stops - 1) return (uint)roundTicks;
        foreach (Segment s in round)
            if (s.Leg && s.To == stop) return (uint)(s.Begin + s.Ticks) % (uint)roundTicks;
        return 0;
    }

    /// <summary>
    /// Only the run being replaced is kept, for ticks before the new Start.
    /// </summary>
    public void Take(in PlatformRun run)
    {
        Before = Run;
        HasBefore = true;
        Run = run;
    }

    // Every place it is or goes to, as cells as big as itself, both ends of each leg.
    public void Way(System.Collections.Generic.List<(Cell Low, Cell High)> into)
    {
        int n = Stops;
        // Legs are counted from Loop and the stops here, so this does not depend on Prepare.
        int legs = Loop == PlatformLoop.Round ? n : n - 1;

        for (int i = 0; i < legs; i++)
        {
            int a = i, b = (i + 1) % n;
            // High is inclusive and adds the platform's size: a platform 3 wide moving from 0 to 4
            // in x covers Min.X to Min.X + 6.
            into.Add((new Cell(Min.X + System.Math.Min(StopX[a], StopX[b]),
                               Min.Y + System.Math.Min(StopY[a], StopY[b]),
                               Min.Z + System.Math.Min(StopZ[a], StopZ[b])),
                      new Cell(Min.X + System.Math.Max(StopX[a], StopX[b]) + SizeX - 1,
                               Min.Y + System.Math.Max(StopY[a], StopY[b]) + SizeY - 1,
                               Min.Z + System.Math.Max(StopZ[a], StopZ[b]) + SizeZ - 1)));
        }
    }

    /// <summary>
    /// x varies fastest, then z, then y: in a platform 4 by 2 by 3 in x, y, z, cell (1,1,2) is 1 +
    /// 4 * (2 + 3 * 1) = 21.
    /// </summary>
    public ushort FormIn(int x, int y, int z) =>
        Forms[x + SizeX * (z + SizeZ * y)];

    /// <summary>
    /// One piece of the round: a leg from From to To, or a rest where From equals To, lasting Ticks
    /// ticks from round tick Begin.
    /// </summary>
    struct Segment
    {
        public bool Leg;
        public int From, To;
        public long Ticks, Begin;
    }
}
