/*
 * Sends the light colour of every block, block state and effect whose LightColour is non-negative.
 * It uses three sections, each a count followed by id and 24-bit colour entries. The reader
 * overwrites only the listed entries. A refused entry is skipped with continue, not aborted, so
 * the entries after it still apply.
 */
using System;
using Vellevan.Core;

namespace Vellevan.Net
{
    /// <summary>
    /// Light on the wire: the sparse push of which block, block-state and effect definitions glow,
    /// and in what colour.
    /// </summary>
    public static class LightCodec
    {
        public static void Write(BitWriter w, Definitions d)
        {
            // Count first, so the decoder can reject a hostile count before the first id.
            int blocks = 0, states = 0, effects = 0;
            // Block 0 is skipped both when counting and when writing, and the reader refuses id 0.
            for (int b = 1; b < d.Blocks.Count; b++)
            {
                var def = d.Blocks[b];
                if (def.LightColour >= 0) blocks++;
                foreach (var st in def.States) if (st.LightColour >= 0) states++;
            }
            // Effects are capped at MostEffects in both loops, so the sent count matches the
            // entries.
            for (int e = 0; e < d.Effects.Count && e < Definitions.MostEffects; e++) if (d.Effects[e].LightColour >= 0) effects++;

            w.VarUInt((uint)blocks);
            for (int b = 1; b < d.Blocks.Count; b++)
            {
                if (d.Blocks[b].LightColour < 0) continue;
                // A negative colour means unlit and is not sent. A sent colour is masked to 24
                // bits.
                w.VarUInt((uint)b); w.Write((uint)(d.Blocks[b].LightColour & 0xFFFFFF), 24);
            }
            w.VarUInt((uint)states);
            for (int b = 1; b < d.Blocks.Count; b++)
            {
                var def = d.Blocks[b];
                for (int s = 0; s < def.States.Count; s++)
                {
                    if (def.States[s].LightColour < 0) continue;
                    w.VarUInt((uint)b); w.VarUInt((uint)s); w.Write((uint)(def.States[s].LightColour & 0xFFFFFF), 24);
                }
            }
            w.VarUInt((uint)effects);
            for (int e = 0; e < d.Effects.Count && e < Definitions.MostEffects; e++)
            {
                if (d.Effects[e].LightColour < 0) continue;
                w.VarUInt((uint)e); w.Write((uint)(d.Effects[e].LightColour & 0xFFFFFF), 24);
            }
        }

        public static void Read(BitReader r, Definitions d)
        {
            // Each count is clamped before its loop, to 65535 blocks, 1048560 states and
            // MostEffects effects. Each loop also stops on overrun.
            int blocks = (int)Math.Min(65535, r.VarUInt());
            for (int i = 0; i < blocks && !r.Overrun; i++)
            {
                uint id = r.VarUInt();
                int c = (int)r.Read(24);
                // The id and colour are both read before the check. A bad entry still uses its
                // bits, so the next entry stays aligned.
                if (id == 0 || id >= d.Blocks.Count) { r.Refuse(); continue; }
                d.Blocks[(int)id].LightColour = c;
            }
            int states = (int)Math.Min(1048560, r.VarUInt());
            for (int i = 0; i < states && !r.Overrun; i++)
            {
                uint b = r.VarUInt(), s = r.VarUInt();
                int c = (int)r.Read(24);
                // The state index is checked against that block's own States list.
                if (b == 0 || b >= d.Blocks.Count || s >= d.Blocks[(int)b].States.Count) { r.Refuse(); continue; }
                d.Blocks[(int)b].States[(int)s].LightColour = c;
            }
            int effects = (int)Math.Min(Definitions.MostEffects, r.VarUInt());
            for (int i = 0; i < effects && !r.Overrun; i++)
            {
                uint e = r.VarUInt(); int c = (int)r.Read(24);
                if (e >= d.Effects.Count) { r.Refuse(); continue; }
                d.Effects[(int)e].LightColour = c;
            }
        }
    }
}
