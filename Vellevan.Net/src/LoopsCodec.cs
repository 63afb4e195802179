/*
 * Encodes one SoundNews as a 2-bit op followed only by the fields that op uses. Every op but Once
 * carries an id, and Once and Start carry a name, a location and a reach. Every op but Stop
 * carries volume and pitch, and Stop and Set carry seconds. The reader fills volume 1, pitch 1 and
 * RulesSounds.Reach first, so fields that are not sent keep those defaults.
 */
using System;
using Vellevan.Core;

namespace Vellevan.Net
{
    /// <summary>
    /// Sound news on the wire: a one-off sound, a loop start, a change to a running loop, or a
    /// stop. Where a sound starts is nowhere, on a body, or at a fixed point.
    /// </summary>
    public static class LoopsCodec
    {
        /// <summary>
        /// NaN maps to the low bound, so a NaN volume is sent as 0.
        /// </summary>
        static float Clamp(float v, float lo, float hi) => float.IsNaN(v) ? lo : v < lo ? lo : v > hi ? hi : v;

        public static void Write(BitWriter w, in SoundNews n)
        {
            w.Write((byte)n.Op, 2);
            if (n.Op != SoundOp.Once) w.VarUInt((uint)Math.Max(0, n.Id));
            if (n.Op == SoundOp.Once || n.Op == SoundOp.Start)
            {
                w.String(n.Name ?? "");
                w.Write((uint)n.At.Where, 2);
                if (n.At.Where == SoundWhere.Place)
                {
                    // Each place coordinate drops its low 8 bits, is clamped to int, and is
                    // zigzagged so small negatives stay short. The reader shifts back, so for
                    // example X = 1000 goes as 3 and returns as 768.
                    w.VarUInt(BitWriter.ZigZag((int)Math.Max(int.MinValue, Math.Min(int.MaxValue, n.At.X >> 8))));
                    w.VarUInt(BitWriter.ZigZag((int)Math.Max(int.MinValue, Math.Min(int.MaxValue, n.At.Y >> 8))));
                    w.VarUInt(BitWriter.ZigZag((int)Math.Max(int.MinValue, Math.Min(int.MaxValue, n.At.Z >> 8))));
                }
                else if (n.At.OnBody) w.VarUInt(n.At.Body);
                w.Write((uint)Math.Round(Clamp(n.Reach, RulesSounds.LeastReach, RulesSounds.MostReach)), 7);
            }
            if (n.Op != SoundOp.Stop)
            {
                // Volume goes as 0–127 steps, and pitch in sixty-fourths in 9 bits.
                w.Write((uint)Math.Round(Clamp(n.Volume, 0, 1f) * 127), 7);
                w.Write((uint)Math.Round(Clamp(n.Pitch, RulesSounds.LeastPitch, RulesSounds.MostPitch) * 64), 9);
            }
            // Seconds go in twentieths, capped at 12.75 so the largest value is 255 and fits 8
            // bits.
            if (n.Op == SoundOp.Stop || n.Op == SoundOp.Set) w.Write((uint)Math.Round(Clamp(n.Seconds, 0, 12.75f) * 20), 8);
        }

        public static SoundNews Read(BitReader r)
        {
            var n = new SoundNews { Op = (SoundOp)r.Read(2), Volume = 1f, Pitch = 1f, Reach = RulesSounds.Reach };
            // Ids above int.MaxValue are capped rather than wrapped negative.
            if (n.Op != SoundOp.Once) n.Id = (int)Math.Min(int.MaxValue, r.VarUInt());
            if (n.Op == SoundOp.Once || n.Op == SoundOp.Start)
            {
                n.Name = r.String();
                n.At.Where = (SoundWhere)r.Read(2);
                if (n.At.Where == SoundWhere.Place)
                {
                    n.At.X = (long)BitReader.UnZigZag(r.VarUInt()) << 8;
                    n.At.Y = (long)BitReader.UnZigZag(r.VarUInt()) << 8;
                    n.At.Z = (long)BitReader.UnZigZag(r.VarUInt()) << 8;
                }
                else if (n.At.OnBody) n.At.Body = (ushort)Math.Min(ushort.MaxValue, r.VarUInt());
                // Reach is read as a whole number, 0–127, and then clamped.
                n.Reach = Clamp(r.Read(7), RulesSounds.LeastReach, RulesSounds.MostReach);
            }
            if (n.Op != SoundOp.Stop)
            {
                n.Volume = Clamp(r.Read(7) / 127.0f, 0, 1f);
                n.Pitch = Clamp(r.Read(9) / 64.0f, RulesSounds.LeastPitch, RulesSounds.MostPitch);
            }
            // Seconds are not clamped on read, and 8 bits top out at 255/20 = 12.75.
            if (n.Op == SoundOp.Stop || n.Op == SoundOp.Set) n.Seconds = r.Read(8) / 20.0f;
            return n;
        }
    }
}
