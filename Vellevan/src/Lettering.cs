using UnityEngine;

namespace Vellevan
{
    /// <summary>
    /// Draws words into a picture's pixels before it becomes a texture, with a small built-in font of
    /// five by seven pixel letters, each six pixels wide at scale one including the gap after it.
    /// </summary>
    public static class Lettering
    {
        /// <summary>The size of one letter in the font, in pixels, before scaling.</summary>
        const int GlyphWidth = 5, GlyphHeight = 7;

        /// <summary>The width of a word at the scale it is asked for, with a gap between letters but none after the last one.</summary>
        public static int Width(string text, int scale) => Mathf.Max(0, text.Length * 6 * scale - scale);

        /// <summary>
        /// Sets one pixel, <paramref name="yTop"/> being measured from the top of the picture; pixels outside
        /// the picture are skipped.
        /// </summary>
        static void Dot(Color32[] px, int w, int h, int x, int yTop, Color32 c)
        {
            // Rows are stored bottom up, so a row counted from the top is flipped: with h = 10,
            // yTop 0 lands in row 9.
            int r = h - 1 - yTop;
            if (x < 0 || r < 0 || x >= w || r >= h) return;
            px[r * w + x] = c;
        }

        /// <summary>Darkens the picture where a word is written over it, so the word stands out against it.</summary>
        static void Shade(Color32[] px, int w, int h, int x, int yTop)
        {
            int r = h - 1 - yTop;
            if (x < 0 || r < 0 || x >= w || r >= h) return;
            var p = px[r * w + x];
            // Keeps 30% of each channel and makes the pixel fully opaque, whatever its alpha was.
            px[r * w + x] = new Color32((byte)(p.r * 0.3f), (byte)(p.g * 0.3f), (byte)(p.b * 0.3f), 255);
        }

        /// <summary>
        /// Writes a word into the picture, <paramref name="yTop"/> being the top of the letters measured from
        /// the top of the picture the way it is seen, and <paramref name="x"/> where the left of the word
        /// starts, or its middle once <paramref name="centred"/> is set.
        /// </summary>
        public static void Write(Color32[] px, int w, int h, int x, int yTop, string text, int scale, Color32 ink,
            bool centred = false)
        {
            // A null word is written as an empty one: a shaded box of just the margin, with no
            // letters.
            text ??= "";
            int wd = Width(text, scale);
            const int margin = 2;
            int pad = margin * scale;
            // Half the width rounds down, so an odd-width word sits one pixel right of true
            // centre.
            if (centred) x -= wd / 2;
            // The shaded box reaches the margin, two pixels per unit of scale, past the letters on
            // every side; it is drawn first so the letters go over it.
            for (int yy = yTop - pad; yy < yTop + GlyphHeight * scale + pad; yy++)
                for (int xx = x - pad; xx < x + wd + pad; xx++)
                    Shade(px, w, h, xx, yy);
            for (int k = 0; k < text.Length; k++)
            {
                char c = text[k];
                // Anything outside printable ASCII, including letters with accents, is drawn as a
                // question mark; g indexes the font from the space.
                int g = c >= ' ' && c <= '~' ? c - ' ' : '?' - ' ';
                for (int cx = 0; cx < GlyphWidth; cx++)
                {
                    byte bits = Font[g * GlyphWidth + cx];
                    for (int cy = 0; cy < GlyphHeight; cy++)
                    {
                        // Bit cy is the cy-th pixel from the top of the column, so bit 0 is the
                        // top row.
                        if (((bits >> cy) & 1) == 0) continue;
                        for (int sx = 0; sx < scale; sx++)
                            for (int sy = 0; sy < scale; sy++)
                                Dot(px, w, h, x + ((k * (GlyphWidth + 1) + cx) * scale) + sx, yTop + cy * scale + sy, ink);
                    }
                }
            }
        }

        /// <summary>A straight line of pixels between two points of the picture, with the given stroke.</summary>
        public static void Line(Color32[] px, int w, int h, Vector2 from, Vector2 to, Color32 c, int thick)
        {
            // The step count is capped so a point far outside the picture cannot make the loop run
            // for millions of steps.
            const float cap = 20000f;
            float span = Mathf.Min(Mathf.Max(Mathf.Abs(to.x - from.x), Mathf.Abs(to.y - from.y)), cap);
            // One step per pixel of the longer axis, and at least one, so equal ends still draw a
            // single dot.
            int steps = Mathf.Max(1, Mathf.CeilToInt(span));
            for (int i = 0; i <= steps; i++)
            {
                var p = Vector2.Lerp(from, to, i / (float)steps);
                // Unlike Write, this measures y from the bottom row of the array, with no flip.
                int x0 = Mathf.RoundToInt(p.x) - thick / 2, y0 = Mathf.RoundToInt(p.y) - thick / 2;
                for (int yy = 0; yy < thick; yy++)
                    for (int xx = 0; xx < thick; xx++)
                    {
                        int x = x0 + xx, y = y0 + yy;
                        if (x < 0 || y < 0 || x >= w || y >= h) continue;
                        px[y * w + x] = c;
                    }
            }
        }

        // The letters themselves, from the space to the tilde: five pixels wide and seven tall, each column one
        // byte with its lowest seven bits the pixels of that column in order from the top.
        static readonly byte[] Font =
        {
            0x00, 0x00, 0x00, 0x00, 0x00, // (space)
            0x00, 0x00, 0x5F, 0x00, 0x00, // !
            0x00, 0x07, 0x00, 0x07, 0x00, // "
            0x14, 0x7F, 0x14, 0x7F, 0x14, // #
            0x24, 0x2A, 0x7F, 0x2A, 0x12, // $
            0x23, 0x13, 0x08, 0x64, 0x62, // %
            0x36, 0x49, 0x55, 0x22, 0x50, // &
            0x00, 0x05, 0x03, 0x00, 0x00, // '
            0x00, 0x1C, 0x22, 0x41, 0x00, // (
            0x00, 0x41, 0x22, 0x1C, 0x00, // )
            0x14, 0x08, 0x3E, 0x08, 0x14, // *
            0x08, 0x08, 0x3E, 0x08, 0x08, // +
            0x00, 0x50, 0x30, 0x00, 0x00, // ,
            0x08, 0x08, 0x08, 0x08, 0x08, // -
            0x00, 0x60, 0x60, 0x00, 0x00, // .
            0x20, 0x10, 0x08, 0x04, 0x02, // /
            0x3E, 0x51, 0x49, 0x45, 0x3E, // 0
            0x00, 0x42, 0x7F, 0x40, 0x00, // 1
            0x42, 0x61, 0x51, 0x49, 0x46, // 2
            0x21, 0x41, 0x45, 0x4B, 0x31, // 3
            0x18, 0x14, 0x12, 0x7F, 0x10, // 4
            0x27, 0x45, 0x45, 0x45, 0x39, // 5
            0x3C, 0x4A, 0x49, 0x49, 0x30, // 6
            0x01, 0x71, 0x09, 0x05, 0x03, // 7
            0x36, 0x49, 0x49, 0x49, 0x36, // 8
            0x06, 0x49, 0x49, 0x29, 0x1E, // 9
            0x00, 0x36, 0x36, 0x00, 0x00, // :
            0x00, 0x56, 0x36, 0x00, 0x00, // ;
            0x08, 0x14, 0x22, 0x41, 0x00, // <
            0x14, 0x14, 0x14, 0x14, 0x14, // =
            0x00, 0x41, 0x22, 0x14, 0x08, // >
            0x02, 0x01, 0x51, 0x09, 0x06, // ?
            0x32, 0x49, 0x79, 0x41, 0x3E, // @
            0x7E, 0x11, 0x11, 0x11, 0x7E, // A
            0x7F, 0x49, 0x49, 0x49, 0x36, // B
            0x3E, 0x41, 0x41, 0x41, 0x22, // C
            0x7F, 0x41, 0x41, 0x22, 0x1C, // D
            0x7F, 0x49, 0x49, 0x49, 0x41, // E
            0x7F, 0x09, 0x09, 0x09, 0x01, // F
            0x3E, 0x41, 0x49, 0x49, 0x7A, // G
            0x7F, 0x08, 0x08, 0x08, 0x7F, // H
            0x00, 0x41, 0x7F, 0x41, 0x00, // I
            0x20, 0x40, 0x41, 0x3F, 0x01, // J
            0x7F, 0x08, 0x14, 0x22, 0x41, // K
            0x7F, 0x40, 0x40, 0x40, 0x40, // L
            0x7F, 0x02, 0x0C, 0x02, 0x7F, // M
            0x7F, 0x04, 0x08, 0x10, 0x7F, // N
            0x3E, 0x41, 0x41, 0x41, 0x3E, // O
            0x7F, 0x09, 0x09, 0x09, 0x06, // P
            0x3E, 0x41, 0x51, 0x21, 0x5E, // Q
            0x7F, 0x09, 0x19, 0x29, 0x46, // R
            0x46, 0x49, 0x49, 0x49, 0x31, // S
            0x01, 0x01, 0x7F, 0x01, 0x01, // T
            0x3F, 0x40, 0x40, 0x40, 0x3F, // U
            0x1F, 0x20, 0x40, 0x20, 0x1F, // V
            0x3F, 0x40, 0x38, 0x40, 0x3F, // W
            0x63, 0x14, 0x08, 0x14, 0x63, // X
            0x07, 0x08, 0x70, 0x08, 0x07, // Y
            0x61, 0x51, 0x49, 0x45, 0x43, // Z
            0x00, 0x7F, 0x41, 0x41, 0x00, // [
            0x02, 0x04, 0x08, 0x10, 0x20, // (backslash)
            0x00, 0x41, 0x41, 0x7F, 0x00, // ]
            0x04, 0x02, 0x01, 0x02, 0x04, // ^
            0x40, 0x40, 0x40, 0x40, 0x40, // _
            0x00, 0x01, 0x02, 0x04, 0x00, // `
            0x20, 0x54, 0x54, 0x54, 0x78, // a
            0x7F, 0x48, 0x44, 0x44, 0x38, // b
            0x38, 0x44, 0x44, 0x44, 0x20, // c
            0x38, 0x44, 0x44, 0x48, 0x7F, // d
            0x38, 0x54, 0x54, 0x54, 0x18, // e
            0x08, 0x7E, 0x09, 0x01, 0x02, // f
            0x0C, 0x52, 0x52, 0x52, 0x3E, // g
            0x7F, 0x08, 0x04, 0x04, 0x78, // h
            0x00, 0x44, 0x7D, 0x40, 0x00, // i
            0x20, 0x40, 0x44, 0x3D, 0x00, // j
            0x7F, 0x10, 0x28, 0x44, 0x00, // k
            0x00, 0x41, 0x7F, 0x40, 0x00, // l
            0x7C, 0x04, 0x18, 0x04, 0x78, // m
            0x7C, 0x08, 0x04, 0x04, 0x78, // n
            0x38, 0x44, 0x44, 0x44, 0x38, // o
            0x7C, 0x14, 0x14, 0x14, 0x08, // p
            0x08, 0x14, 0x14, 0x18, 0x7C, // q
            0x7C, 0x08, 0x04, 0x04, 0x08, // r
            0x48, 0x54, 0x54, 0x54, 0x20, // s
            0x04, 0x3F, 0x44, 0x40, 0x20, // t
            0x3C, 0x40, 0x40, 0x20, 0x7C, // u
            0x1C, 0x20, 0x40, 0x20, 0x1C, // v
            0x3C, 0x40, 0x30, 0x40, 0x3C, // w
            0x44, 0x28, 0x10, 0x28, 0x44, // x
            0x0C, 0x50, 0x50, 0x50, 0x3C, // y
            0x44, 0x64, 0x54, 0x4C, 0x44, // z
            0x00, 0x08, 0x36, 0x41, 0x00, // {
            0x00, 0x00, 0x7F, 0x00, 0x00, // |
            0x00, 0x41, 0x36, 0x08, 0x00, // }
            0x08, 0x04, 0x08, 0x10, 0x08, // ~
        };
    }
}
