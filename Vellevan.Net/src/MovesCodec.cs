using System;
using Vellevan.Core;

namespace Vellevan.Net;

/// <summary>
/// How a level's moves travel, so a host's authored movements give the same pose on every machine.
/// </summary>
public static class MovesCodec
{
    public const int TurnBits = 13;
    public const int ShiftBits = 11;

    public static void Write(BitWriter w, Definitions d)
    {
        w.VarUInt((uint)d.Moves.Count);
        foreach (MoveDef m in d.Moves)
        {
            w.VarUInt(m.Length);
            w.Bool(m.Loop);
            w.VarUInt(m.Stride);
            // The body is written one higher so that no body, stored as -1, travels as zero.
            w.VarUInt((uint)(m.Body + 1));
            w.VarUInt((uint)m.Tracks.Length);
            foreach (MoveTrack t in m.Tracks) WriteTrack(w, t);
            w.VarUInt((uint)m.Cues.Length);
            foreach (MoveCue c in m.Cues)
            {
                w.VarUInt(c.At);
                w.Write((uint)c.Kind, 3);
                // Effect and aimed cues carry an effect and an aim; every other kind carries
                // only a name.
                if (c.Kind is not CueKind.Effect and not CueKind.Aimed)
                {
                    w.String(c.Name);
                    continue;
                }
                // Negative values are written as zero, since the wire holds only unsigned numbers.
                w.VarUInt((uint)Math.Max(0, c.Effect));
                w.Bool(c.Target == MoveTarget.Role);
                if (c.Target == MoveTarget.Role) w.Write((uint)c.Role, 3); else w.VarUInt((uint)Math.Max(0, c.Part));
                w.Write((uint)c.Point, 2);
                w.Write((uint)c.Side, 2);
                w.VarUInt((uint)Math.Max(0, c.NearGround));
                // Only an aimed cue goes on to carry its target flag and fade seconds.
                if (c.Kind != CueKind.Aimed) continue;
                w.Bool(c.AtTarget);
                w.VarUInt(c.Seconds);
            }
            w.VarUInt((uint)m.View.Length);
            foreach (MoveTrack t in m.View) WriteTrack(w, t);
        }
    }

    private static void WriteTrack(BitWriter w, MoveTrack t)
    {
        w.Write((uint)t.Target, 2);
        if (t.Target == MoveTarget.Part) w.VarUInt((uint)Math.Max(0, t.Part));
        else if (t.Target == MoveTarget.Role) w.Write((uint)t.Role, 3);
        w.Write((uint)t.Side, 2);
        w.Bool(t.OutOfStep);
        w.VarUInt((uint)t.At.Length);
        int last = 0;
        foreach (ushort at in t.At)
        {
            // Times travel as gaps from the previous time, so an ascending list stays small; the
            // reader rebuilds each time as a running sum.
            w.VarUInt((uint)(at - last));
            last = at;
        }
        // Which pivots move.
        uint mask = 0;
        for (int p = 0; p < 6; p++) if (t.Ways[p] != null) mask |= 1u << p;
        w.Write(mask, 6);
        for (int p = 0; p < 6; p++)
        {
            if (t.Ways[p] == null) continue;
            // The first three pivots are turns and take 13 bits each, the last three are shifts
            // and take 11; the reader must pick the same widths for the same pivot.
            int bits = p < 3 ? TurnBits : ShiftBits;
            foreach (short v in t.Ways[p]) w.Signed(v, bits);
        }
    }

    /// <summary>
    /// Reads and validates a track block, refusing on anything out of range and — on a `view` — on a part a view
    /// must not carry, or on any group but the body.
    /// </summary>
    private static MoveTrack ReadTrack(BitReader r, Figure? figure, MoveDef m, uint length, bool view, ref int numbers)
    {
        // A turn is capped at 3600 and a shift at 512, and both fit their widths: 13 signed bits
        // reach 4095, 11 reach 1023.
        int turnCap = (int)Math.Round(10.0 * 360.0);
        int shiftCap = (int)Math.Round(16.0 * 32.0);
        var track = new MoveTrack { Target = (MoveTarget)r.Read(2) };
        if (track.Target == MoveTarget.Part)
        {
            // Clamping before the cast keeps a huge number from turning negative; the range check
            // that follows still refuses it.
            track.Part = (int)Math.Min(r.VarUInt(), 1000u);
            if (view || figure == null || track.Part >= figure.Parts.Count) { r.Refuse(); return null; }
        }
        else if (track.Target == MoveTarget.Role)
        {
            track.Role = (PartMoves)r.Read(3);
            // a view's group can only be the body
            if (track.Role == PartMoves.Still || (int)track.Role > 5 || view && track.Role != PartMoves.Arm) { r.Refuse(); return null; }
        }
        else if (view && track.Target == MoveTarget.Whole) { r.Refuse(); return null; }
        track.Side = (MoveSide)r.Read(2);
        track.OutOfStep = r.Bool();
        uint n = r.VarUInt();
        // A track needs at least two times to move between, and at most 64.
        if ((int)track.Side > 2 || n < 2 || n > 64) { r.Refuse(); return null; }
        track.At = new ushort[n];
        int at = 0;
        for (int j = 0; j < n; j++)
        {
            uint gap = r.VarUInt();
            // Only the first time may be zero, so times rise strictly after it, and none may pass
            // the move's length; the long sum keeps a huge gap from wrapping.
            if (j > 0 && gap == 0 || at + (long)gap > length) { r.Refuse(); return null; }
            at += (int)gap;
            track.At[j] = (ushort)at;
        }
        uint mask = r.Read(6);
        // a track moves by naming a pivot; none named moves nothing, and a group outside a view only turns
        if (mask == 0 || track.Target == MoveTarget.Role && !view && (mask >> 3) != 0) { r.Refuse(); return null; }
        // Stopping on overrun keeps a short stream from filling arrays with padding.
        for (int p = 0; p < 6 && !r.Overrun; p++)
        {
            if ((mask & (1 << p)) == 0) continue;
            bool turn = p < 3;
            int cap = turn ? turnCap : shiftCap;
            int bits = turn ? TurnBits : ShiftBits;
            var values = new short[n];
            for (int k = 0; k < n; k++)
            {
                int v = r.Signed(bits);
                if (v < -cap || v > cap) { r.Refuse(); return null; }
                values[k] = (short)v;
            }
            // a loop returns where it began, so the last way is the first one again
            if (m.Loop && values[0] != values[n - 1]) { r.Refuse(); return null; }
            track.Ways[p] = values;
            // Every value read counts toward the level-wide total, across all moves and views.
            numbers += (int)n;
        }
        // the checks above bound one track; this bounds every track read so far
        if (numbers > 60000) { r.Refuse(); return null; }
        return track;
    }

    public static void Read(BitReader r, Definitions d)
    {
        uint count = r.VarUInt();
        // Each early return leaves the moves read so far in the definitions, with the reader
        // marked refused.
        if (count > 30000) { r.Refuse(); return; }
        int numbers = 0;          // every angle and offset across the level's tracks, so they are bounded
        for (uint i = 0; i < count && !r.Overrun; i++)
        {
            var m = new MoveDef();
            uint length = r.VarUInt();
            m.Loop = r.Bool();
            uint stride = r.VarUInt();
            // Subtracting one undoes the writer's shift, so a zero on the wire becomes -1 and
            // means no body.
            int body = (int)Math.Min(r.VarUInt(), 1000u) - 1;
            // A stride of zero is allowed; any other stride must lie between 20 and 4000.
            if (length < 10 || length > 6000 || (stride != 0 && (stride < 20 || stride > 4000)) || body >= d.Figures.Count) { r.Refuse(); return; }
            m.Length = (ushort)length; m.Stride = (ushort)stride; m.Body = body;
            // With no body there are no parts, so any part-aimed track or cue is refused.
            Figure? figure = body >= 0 ? d.Figures[body] : null;
            uint tracks = r.VarUInt();
            if (tracks < 1 || tracks > 17) { r.Refuse(); return; }
            m.Tracks = new MoveTrack[tracks];
            for (int t = 0; t < tracks && !r.Overrun; t++)
            {
                var readTrack = ReadTrack(r, figure, m, length, false, ref numbers);
                if (readTrack == null) return;
                m.Tracks[t] = readTrack;
            }
            if (r.Overrun) return;
            uint cues = r.VarUInt();
            if (cues > 64) { r.Refuse(); return; }
            m.Cues = new MoveCue[cues];
            for (int c = 0; c < cues && !r.Overrun; c++)
            {
                // The clamp keeps the time within a ushort before it is compared with the length.
                var cue = new MoveCue { At = (ushort)Math.Min(r.VarUInt(), 65535u), Kind = (CueKind)r.Read(3) };
                if (cue.At > length || (int)cue.Kind > 3) { r.Refuse(); return; }
                if (cue.Kind is not CueKind.Effect and not CueKind.Aimed)
                {
                    cue.Name = r.String() ?? "";
                    // A sound cue may use any picture name, while the other named kinds need a
                    // name that Pictures.IsName accepts.
                    if (cue.Kind == CueKind.Sound ? !Pictures.IsAnyName(cue.Name) : !Pictures.IsName(cue.Name)) { r.Refuse(); return; }
                }
                else
                {
                    // an index, a target and two points — bounded; the seconds, bounded
                    cue.Effect = (int)Math.Min(r.VarUInt(), 1000u);
                    if (r.Bool()) { cue.Target = MoveTarget.Role; cue.Role = (PartMoves)r.Read(3); }
                    else { cue.Target = MoveTarget.Part; cue.Part = (int)Math.Min(r.VarUInt(), 1000u); }
                    cue.Point = (CuePoint)r.Read(2);
                    cue.Side = (MoveSide)r.Read(2);
                    cue.NearGround = (int)Math.Min(r.VarUInt(), 100000u);
                    bool aimed = cue.Target == MoveTarget.Role
                        ? cue.Role != PartMoves.Still && (int)cue.Role <= 5
                        : figure != null && cue.Part < figure.Parts.Count;
                    // A group-aimed cue is never checked against the figure, so it stays valid
                    // even with no body.
                    if (cue.Effect >= d.Effects.Count || !aimed || (int)cue.Point > 2 || (int)cue.Side > 2 || cue.NearGround > 256)
                    { r.Refuse(); return; }
                    if (cue.Kind == CueKind.Aimed)
                    {
                        cue.AtTarget = r.Bool();
                        uint seconds = r.VarUInt();
                        if (seconds < 10 || seconds > 1000) { r.Refuse(); return; }
                        cue.Seconds = (ushort)seconds;
                    }
                }
                m.Cues[c] = cue;
            }
            if (r.Overrun) return;
            uint view = r.VarUInt();
            if (view > 3) { r.Refuse(); return; }
            m.View = new MoveTrack[view];
            for (int t = 0; t < view && !r.Overrun; t++)
            {
                var trackView = ReadTrack(r, figure, m, length, true, ref numbers);
                if (trackView == null) return;
                m.View[t] = trackView;
            }
            // A move is only added after all of its tracks, cues and views pass.
            d.Moves.Add(m);
        }
    }
}
