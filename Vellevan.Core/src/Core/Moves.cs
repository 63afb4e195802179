namespace Vellevan.Core;

using System;
using System.Collections.Generic;

// One dated entry of a move: the axes it drives on a named joint or on every part of a
// role, over a named side, the hinge value at each listed moment, held steady past
// either end. A track has at most six ways: three turns and three shifts
public sealed class MoveTrack
{
    public int Part = -1;               // the named joint driven, or -1 for the named role

    public MoveTarget Target;

    public PartMoves Role;

    public MoveSide Side;

    public bool OutOfStep;              // the far joint drives half the move out

    public ushort[] At = Array.Empty<ushort>();     // hundredths of a second, ascending

    public readonly short[][] Ways = new short[6][]; // six axes, each or absent: x turn, y turn,
                                                    // z turn, then x shift, y shift, z shift

    public bool Turns => Ways[Moves.TurnX] != null || Ways[Moves.TurnY] != null || Ways[Moves.TurnZ] != null;

    public bool Shifts => Ways[Moves.ShiftX] != null || Ways[Moves.ShiftY] != null || Ways[Moves.ShiftZ] != null;

    // every hinge value this track holds, over its times and every way
    public int Numbers
    {
        get
        {
            int numbers = 0;
            foreach (short[] v in Ways)
            {
                if (v != null) numbers += v.Length;
            }

            return numbers;
        }
    }
}

// A moment in a move that sets something off on the body
public sealed class MoveCue
{
    public ushort At;

    public CueKind Kind;

    public MoveTarget Target;

    public PartMoves Role;

    public CuePoint Point;

    public MoveSide Side;

    public int NearGround;

    public bool AtTarget;

    public ushort Seconds;

    public string Name = "";

    public int Effect = -1;

    public int Part = -1;
}

public sealed class MoveDef
{
    public string Name = "";

    public int Body = -1;

    public ushort Length;              // the clock, hundredths of a second

    public bool Loop;

    public ushort Stride;              // ground, centimetres: zero just repeats

    public MoveTrack[] Tracks = Array.Empty<MoveTrack>();

    public MoveCue[] Cues = Array.Empty<MoveCue>();

    public MoveTrack[] View = Array.Empty<MoveTrack>();

    // every hinge value this move holds, over every track
    public int Numbers
    {
        get
        {
            int numbers = 0;
            foreach (MoveTrack track in Tracks)
            {
                numbers += track.Numbers;
            }

            foreach (MoveTrack track in View)
            {
                numbers += track.Numbers;
            }

            return numbers;
        }
    }

    // the first track driving the held item, or null
    public MoveTrack HeldTrack
    {
        get
        {
            foreach (MoveTrack track in Tracks)
            {
                if (track.Target == MoveTarget.Held) return track;
            }

            return null;
        }
    }

    // plays once and stops: neither laps nor follows the ground
    public bool Ends => !Loop && Stride == 0;
}

public static class Moves
{
    public const int ContentLevel = 29;

    public const int TurnX = 0;

    public const int TurnY = 1;

    public const int TurnZ = 2;

    public const int ShiftX = 3;

    public const int ShiftY = 4;

    public const int ShiftZ = 5;

    public const int WayCount = 6;

    public const int MostNumbers = 60000;

    public const int MostCues = 64;

    public const int FewestMoments = 2;

    public const int MostMoments = 64;

    public const int MostTracks = 17;

    public const double ShortestLength = 0.1;

    public const double LongestLength = 60d;

    public const double ShortestStride = 0.2;

    public const double LongestStride = 40d;

    public const double MostTurn = 360d;

    public const double MostShift = 64d;

    public const double LeastNearGround = 0.125;

    public const double MostNearGround = 32d;

    public const int Hundredths = 100;

    public const int Tenths = 10;

    public const int Eighths = 8;

    public const float FadeSeconds = 0.2f;

    public const int MostRounds = 100;

    public const int PlaysASecond = 8;

    public const double LeastSeconds = 0.1;

    public const double MostSeconds = 600d;

    public static readonly string[] AxisNames = { "x", "y", "z" };

    public static readonly string[] RoleNames = { "leg", "arm", "head", "tail", "wing" };

    public static readonly string[] SideNames = { "both", "left", "right" };

    public static readonly string[] PointNames = { "middle", "tip", "foot" };

    // One way's value at a time on the move's clock: eased between moments, held past either end
    public static float Value(ushort[] at, short[] values, float t)
    {
        int count = at.Length;
        if (count == 0) return 0f;
        // Past either end the first or last value holds, so a track never extrapolates; a single
        // moment gives a constant.
        if (t <= at[0]) return values[0];
        if (t >= at[count - 1]) return values[count - 1];

        int i = 0;
        while (i + 2 < count && at[i + 1] <= t) i++;

        float gap = at[i + 1] - at[i];
        // Two equal moments give a zero gap; f is taken as 1 so the later value wins instead of
        // dividing by zero.
        float f = gap > 0f ? (t - at[i]) / gap : 1f;
        // Smoothstep easing: f = 0.25 becomes 0.15625, 0.5 stays 0.5, and the ends keep zero
        // slope.
        f = f * f * (3f - 2f * f);
        return values[i] + (values[i + 1] - values[i]) * f;
    }

    // The move's own clock at a running time: lapped when it loops, held at its end otherwise
    public static float Own(MoveDef move, float t)
    {
        if (t <= 0f || move.Length == 0) return 0f;
        if (!move.Loop) return Math.Min(t, (float)move.Length);

        // C# % keeps the sign of t, so a negative remainder is pushed back into 0..Length.
        float own = t % move.Length;
        return own < 0f ? own + move.Length : own;
    }

    // The move's own clock from the ground covered, one lap per stride
    public static float OwnByGround(MoveDef move, float metres)
    {
        if (move.Stride == 0 || move.Length == 0) return 0f;

        // Metres to centimetres over the stride: 1.5 m with a 50 cm stride is 3 strides, which
        // lands at clock 0 when looping.
        float strides = metres * 100f / move.Stride;
        // A non-looping move reaches its end after one stride and holds there.
        if (!move.Loop) return Math.Min(strides * move.Length, (float)move.Length);
        return (strides - (float)Math.Floor(strides)) * move.Length;
    }

    // The state's own round, or else the longest move in it that plays once and stops
    public static int Round(BodyStateDef state, IReadOnlyList<MoveDef> moves)
    {
        // A state's own seconds override whatever its moves would give.
        if (state.Seconds > 0) return state.Seconds;

        int round = 0;
        foreach (MoveUse use in state.Moves)
        {
            // Written counts from 1; zero means no move, and an index past the list is skipped
            // rather than thrown on.
            if (use.Written > 0 && moves != null && use.Written <= moves.Count)
            {
                MoveDef move = moves[use.Written - 1];
                // Only moves that play once and stop set the round; lapping or striding moves have
                // no natural end.
                if (move.Ends) round = Math.Max(round, (int)move.Length);
            }
        }

        return round;
    }

    // The clock a state's frames are spread over: its round, else its longest lapping
    // move in place, else its longest move of any kind
    public static int Span(BodyStateDef state, IReadOnlyList<MoveDef> moves)
    {
        if (!Writes(state)) return 0;

        int span = Round(state, moves);
        int longest = 0;
        // A nonzero round wins; the lapping and longest fallbacks apply only without one.
        if (span > 0) return span;

        foreach (MoveUse use in state.Moves)
        {
            if (use.Written > 0 && moves != null && use.Written <= moves.Count)
            {
                MoveDef move = moves[use.Written - 1];
                // Striding moves are left out because their clock follows the ground, not the
                // span.
                if (move.Loop && move.Stride == 0) span = Math.Max(span, (int)move.Length);
                longest = Math.Max(longest, (int)move.Length);
            }
        }

        return span > 0 ? span : longest;
    }

    // Where frame k of a strip sits on the span, as a share of it
    public static float Phase(int k, int frames)
    {
        // An even frame count shifts every frame by a quarter frame: with 4 frames they sit at
        // 0.0625, 0.3125, 0.5625, 0.8125 of the span.
        return (k + (frames % 2 == 0 ? 0.25f : 0f)) / Math.Max(1, frames);
    }

    // The last frame that has begun by a time, wrapping to the last frame before the first
    public static int FrameOf(float at, int span, int frames)
    {
        int frame = frames - 1;
        for (int k = 0; k < frames; k++)
        {
            // The 0.001 slack keeps a time landing exactly on a frame's start from falling back to
            // the frame before through float rounding.
            if (Phase(k, frames) * span <= at + 0.001f) frame = k;
        }

        // A time before frame 0's start wraps to the last frame, as in a loop.
        return at + 0.001f < Phase(0, frames) * span ? frames - 1 : frame;
    }

    // The move's own clock at a strip phase; a striding move laps once over the strip
    public static float OwnInStrip(MoveDef move, float phase, int span)
    {
        if (move.Stride == 0) return Own(move, phase * span);
        // A striding move is treated as looping and run over its own Length, so the strip holds
        // exactly one lap whatever the span.
        return Own(new MoveDef { Length = move.Length, Loop = true }, phase * move.Length);
    }

    public static bool Writes(BodyStateDef state)
    {
        MoveUse[] uses = state.Moves;
        for (int i = 0; i < uses.Length; i++)
        {
            if (uses[i].Written > 0) return true;
        }

        return false;
    }

    public static bool Writes(IReadOnlyList<BodyStateDef> states)
    {
        if (states != null)
        {
            foreach (BodyStateDef state in states)
            {
                if (Writes(state)) return true;
            }
        }

        return false;
    }

    public static bool Left(FigurePart part)
    {
        // A part with JointX exactly 0 counts as neither left nor right.
        return part.JointX < 0f;
    }

    // Whether a track aimed this way drives part i of the figure
    public static bool Reaches(Figure figure, MoveTarget target, int part, PartMoves role, MoveSide side, int i)
    {
        FigurePart p = figure.Parts[i];
        bool reaches = target == MoveTarget.Role
            ? p.Moves == role
            : target == MoveTarget.Part && (i == part || i == part + 1 && p.Twin);
        if (!reaches || side == MoveSide.Both) return reaches;
        // Right means a positive JointX; parts on the middle line are reached only with Both.
        if (side != MoveSide.Left) return p.JointX > 0f;
        return Left(p);
    }
}

// What the moves playing on a body add up to: the weight, turn and shift per figure
// part, plus three slots past the parts for the whole body, the held item and the
// off-hand item. Moves are added in layers; each layer only fills what the layers
// before it left uncovered
public sealed class MovePose
{
    public float[] Weight = Array.Empty<float>();

    public float[] TurnX = Array.Empty<float>();       // added turn, degrees

    public float[] TurnY = Array.Empty<float>();

    public float[] TurnZ = Array.Empty<float>();

    public float[] ShiftX = Array.Empty<float>();      // added shift

    public float[] ShiftY = Array.Empty<float>();

    public float[] ShiftZ = Array.Empty<float>();

    private float[] rest = Array.Empty<float>();

    private float[] cover = Array.Empty<float>();

    private float[] turnWeight = Array.Empty<float>();

    private float[] shiftWeight = Array.Empty<float>();

    private readonly float[][] sum = new float[6][];

    private bool layerAny;

    public int Whole { get; private set; }

    public int Held => Whole + 1;

    public int OffHeld => Whole + 2;

    private int Count => Whole + 3;

    public bool Any { get; private set; }

    /// <summary>
    /// Grows the array only when too short; otherwise clears just the first n, and any tail past n
    /// is left as it was.
    /// </summary>
    private static void Size(ref float[] values, int n)
    {
        if (values == null || values.Length < n)
        {
            values = new float[n];
            return;
        }

        Array.Clear(values, 0, n);
    }

    public void Begin(int parts)
    {
        int count = parts + 3;
        Whole = parts;
        Size(ref Weight, count);
        Size(ref TurnX, count);
        Size(ref TurnY, count);
        Size(ref TurnZ, count);
        Size(ref ShiftX, count);
        Size(ref ShiftY, count);
        Size(ref ShiftZ, count);
        Size(ref rest, count);
        // rest starts at 1: the whole weight is still open before the first layer.
        for (int i = 0; i < count; i++)
        {
            rest[i] = 1f;
        }

        Size(ref cover, count);
        Size(ref turnWeight, count);
        Size(ref shiftWeight, count);
        for (int way = 0; way < Moves.WayCount; way++)
        {
            Size(ref sum[way], count);
        }

        Any = layerAny = false;
    }

    public void Add(Figure figure, MoveDef move, float t, float weight, bool offHand = false)
    {
        // A zero or negative weight adds nothing, so it can't mark a layer as having content.
        if (weight <= 0f) return;

        int parts = figure.Parts.Count;
        foreach (MoveTrack track in move.Tracks)
        {
            if (track.Target == MoveTarget.Whole || track.Target == MoveTarget.Held)
            {
                // Whole-body and held tracks skip the part loop; offHand sends a held track to the
                // off-hand slot.
                Take(track.Target == MoveTarget.Whole ? Whole : offHand ? OffHeld : Held, track, move, t, weight, false);
                continue;
            }

            int first = 0;
            int end = parts;
            if (track.Target == MoveTarget.Part)
            {
                first = Math.Max(0, track.Part);
                // A part track can reach at most its own part and the next one (a Twin), so the
                // loop is cut to those two.
                end = Math.Min(parts, track.Part + 2);
            }

            for (int i = first; i < end; i++)
            {
                if (!Moves.Reaches(figure, track.Target, track.Part, track.Role, track.Side, i)) continue;

                FigurePart part = figure.Parts[i];
                bool left = Moves.Left(part);
                float own = t;
                // OutOfStep moves a left part that isn't Late, or a right part that is Late, half
                // the clock: with Length 100 and t 30 it plays at 80 when looping.
                if (track.OutOfStep && left != part.Late)
                {
                    own = t - move.Length * 0.5f;
                    if (move.Loop && move.Length > 0)
                    {
                        // Non-looping moves keep the shifted time unwrapped; Value holds the first
                        // moment for a negative time.
                        own %= move.Length;
                        if (own < 0f) own += move.Length;
                    }
                }

                Take(i, track, move, own, weight, left);
            }
        }
    }

    private void Take(int i, MoveTrack track, MoveDef move, float t, float weight, bool left)
    {
        float Way(int way, float unit)
        {
            if (track.Ways[way] == null) return 0f;
            // Stored values are fixed-point: turns in tenths of a degree, shifts in eighths.
            return Moves.Value(track.At, track.Ways[way], t) / unit;
        }

        // cover counts every track, even one with neither turns nor shifts; the split weights
        // count only the tracks that drive those axes.
        cover[i] += weight;
        if (track.Turns)
        {
            turnWeight[i] += weight;
            float x = Way(Moves.TurnX, Moves.Tenths);
            float y = Way(Moves.TurnY, Moves.Tenths);
            float z = Way(Moves.TurnZ, Moves.Tenths);
            sum[Moves.TurnX][i] += weight * x;
            // Left parts mirror: y turn and z turn swap sign between sides, and so does x shift
            // below.
            sum[Moves.TurnY][i] += weight * (left ? -y : y);
            sum[Moves.TurnZ][i] += weight * (left ? -z : z);
        }

        if (track.Shifts)
        {
            shiftWeight[i] += weight;
            float x = Way(Moves.ShiftX, Moves.Eighths);
            float y = Way(Moves.ShiftY, Moves.Eighths);
            float z = Way(Moves.ShiftZ, Moves.Eighths);
            sum[Moves.ShiftX][i] += weight * (left ? -x : x);
            sum[Moves.ShiftY][i] += weight * y;
            sum[Moves.ShiftZ][i] += weight * z;
        }

        layerAny = true;
    }

    public void EndLayer()
    {
        if (!layerAny) return;

        for (int i = 0; i < Count; i++)
        {
            if (cover[i] <= 0f) continue;

            // A layer covering more than 1 is capped, so it can't take more than the remaining
            // share.
            float covered = Math.Min(1f, cover[i]);
            float share = rest[i] * covered;
            // Sums are averaged over their own track weight, but never over less than the cover:
            // 0.5 weight total gives half strength, not double.
            float turns = Math.Max(turnWeight[i], covered);
            float shifts = Math.Max(shiftWeight[i], covered);
            Weight[i] += share;
            TurnX[i] += share * sum[Moves.TurnX][i] / turns;
            TurnY[i] += share * sum[Moves.TurnY][i] / turns;
            TurnZ[i] += share * sum[Moves.TurnZ][i] / turns;
            ShiftX[i] += share * sum[Moves.ShiftX][i] / shifts;
            ShiftY[i] += share * sum[Moves.ShiftY][i] / shifts;
            ShiftZ[i] += share * sum[Moves.ShiftZ][i] / shifts;
            // What the layer covered is taken from rest: two layers of 0.5 give shares 0.5 and
            // 0.25, leaving 0.25 open.
            rest[i] *= 1f - covered;
            cover[i] = turnWeight[i] = shiftWeight[i] = 0f;
            for (int way = 0; way < Moves.WayCount; way++)
            {
                sum[way][i] = 0f;
            }
        }

        layerAny = false;
        Any = true;
    }

    // Lays a finished pose over this one, by its weight
    public void Lay(MovePose over)
    {
        // Poses sized for a different number of parts are ignored, not resized.
        if (over == null || !over.Any || over.Whole != Whole) return;

        for (int i = 0; i < Count; i++)
        {
            float top = Math.Min(1f, over.Weight[i]);
            if (top <= 0f) continue;

            float under = Math.Min(1f, Weight[i]);
            // Standard over-blending: top 0.5 over under 1 gives total 1; the pose values mix 0.5
            // to 0.5.
            float total = top + under * (1f - top);
            float overShare = top / total;
            float underShare = 1f - overShare;
            TurnX[i] = over.TurnX[i] * overShare + TurnX[i] * underShare;
            TurnY[i] = over.TurnY[i] * overShare + TurnY[i] * underShare;
            TurnZ[i] = over.TurnZ[i] * overShare + TurnZ[i] * underShare;
            ShiftX[i] = over.ShiftX[i] * overShare + ShiftX[i] * underShare;
            ShiftY[i] = over.ShiftY[i] * overShare + ShiftY[i] * underShare;
            ShiftZ[i] = over.ShiftZ[i] * overShare + ShiftZ[i] * underShare;
            Weight[i] = total;
        }

        Any = true;
    }

    public void Copy(MovePose from)
    {
        Begin(from.Whole);
        for (int i = 0; i < Count; i++)
        {
            Weight[i] = from.Weight[i];
            TurnX[i] = from.TurnX[i];
            TurnY[i] = from.TurnY[i];
            TurnZ[i] = from.TurnZ[i];
            ShiftX[i] = from.ShiftX[i];
            ShiftY[i] = from.ShiftY[i];
            ShiftZ[i] = from.ShiftZ[i];
        }

        Any = from.Any;
    }

    public void End()
    {
        // Closes the last layer so its sums aren't lost.
        EndLayer();
        if (!Any) return;

        Any = false;
        for (int i = 0; i < Count; i++)
        {
            float weight = Weight[i];
            if (weight <= 0f) continue;

            Any = true;
            // Values built up as weight-times-value become plain values; a weight above 1 from Lay
            // is capped after.
            TurnX[i] /= weight;
            TurnY[i] /= weight;
            TurnZ[i] /= weight;
            ShiftX[i] /= weight;
            ShiftY[i] /= weight;
            ShiftZ[i] /= weight;
            if (weight > 1f) Weight[i] = 1f;
        }
    }
}
