using Vellevan.Core;
using UnityEngine;

namespace Vellevan
{
    /// <summary>
    /// The pictures effects are drawn with when no level picture is named, made in code once and kept: the cracks of
    /// a block being dug, a soft puff, a glowing dot, a ring, and the little mesh a shard tumbles as.
    /// </summary>
    public static class EffectPictures
    {
        static readonly Texture2D[] cracks = new Texture2D[Digging.CrackStages + 1];
        static Texture2D puff, glow, ring;
        static Mesh shard;

        /// <summary>The cracks over a block at a stage of digging, 1 to <see cref="Digging.CrackStages"/>: each stage
        /// has the cracks of the one before and longer ones.</summary>
        public static Texture2D Cracks(int stage)
        {
            stage = Mathf.Clamp(stage, 0, Digging.CrackStages);
            if (cracks[stage]) return cracks[stage];
            const int side = 16;
            var pixels = new Color32[side * side];
            // The same seed for every stage, so a later stage grows the earlier cracks rather than drawing new ones.
            var dice = 0x2545f491u;
            float Roll() { dice ^= dice << 13; dice ^= dice >> 17; dice ^= dice << 5; return (dice & 0xffffff) / (float)0x1000000; }
            for (var crack = 0; crack < 6; crack++)
            {
                float x = side / 2f + (Roll() - 0.5f) * 4f, y = side / 2f + (Roll() - 0.5f) * 4f;
                var angle = Roll() * Mathf.PI * 2f;
                // Every crack rolls its whole length; each stage draws two more pixels of it.
                for (var n = 0; n < Digging.CrackStages * 2; n++)
                {
                    angle += (Roll() - 0.5f) * 1.2f;
                    x += Mathf.Cos(angle);
                    y += Mathf.Sin(angle);
                    int px = Mathf.FloorToInt(x), py = Mathf.FloorToInt(y);
                    if (n < stage * 2 && px >= 0 && py >= 0 && px < side && py < side)
                        pixels[py * side + px] = new Color32(20, 16, 12, 220);
                }
            }
            return cracks[stage] = Made("Cracks " + stage, side, pixels, FilterMode.Point);
        }

        /// <summary>A soft round puff of white, for dust and smoke.</summary>
        public static Texture2D Puff => puff ? puff : puff = Round("Puff", r => Mathf.SmoothStep(0f, 1f, 1f - r) * 0.8f);

        /// <summary>A white dot fading out from its middle, for glints and light.</summary>
        public static Texture2D Glow => glow ? glow : glow = Round("Glow", r => (1f - r) * (1f - r));

        static Texture2D Ring => ring ? ring : ring = Round("Ring", r => Mathf.Clamp01(1f - Mathf.Abs(r - 0.8f) * 8f));

        /// <summary>A small wedge of four faces that a shard tumbles as.</summary>
        public static Mesh Shard
        {
            get
            {
                if (shard) return shard;
                var a = new Vector3(-0.5f, -0.3f, -0.3f);
                var b = new Vector3(0.5f, -0.3f, -0.2f);
                var c = new Vector3(0f, -0.3f, 0.5f);
                var d = new Vector3(0.1f, 0.4f, 0f);
                var faces = new[] { (a, c, b), (a, b, d), (b, c, d), (c, a, d) };
                var v = new System.Collections.Generic.List<Vector3>();
                var n = new System.Collections.Generic.List<Vector3>();
                var uv = new System.Collections.Generic.List<Vector2>();
                var tris = new System.Collections.Generic.List<int>();
                foreach (var (p, q, r) in faces)
                {
                    var normal = Vector3.Cross(q - p, r - p).normalized;
                    tris.Add(v.Count); tris.Add(v.Count + 1); tris.Add(v.Count + 2);
                    v.Add(p); v.Add(q); v.Add(r);
                    n.Add(normal); n.Add(normal); n.Add(normal);
                    uv.Add(new Vector2(0f, 0f)); uv.Add(new Vector2(1f, 0f)); uv.Add(new Vector2(0.5f, 1f));
                }
                shard = new Mesh { name = "Shard", hideFlags = HideFlags.HideAndDontSave };
                shard.SetVertices(v);
                shard.SetNormals(n);
                shard.SetUVs(0, uv);
                shard.SetTriangles(tris, 0);
                shard.RecalculateBounds();
                return shard;
            }
        }

        /// <summary>The picture a layer of this kind is drawn with when it names none, and its frames.</summary>
        public static Texture2D For(LayerKind kind, out int frames)
        {
            frames = 1;
            return kind switch
            {
                LayerKind.Smoke or LayerKind.Mist => Puff,
                LayerKind.Ring => Ring,
                // A shard is a solid piece, coloured by its particle.
                LayerKind.Shards => Texture2D.whiteTexture,
                _ => Glow,
            };
        }

        /// <summary>A white picture whose opacity follows the distance from its middle, 0 there and 1 at the edge.</summary>
        static Texture2D Round(string name, System.Func<float, float> opacity)
        {
            const int side = 32;
            var pixels = new Color32[side * side];
            for (var y = 0; y < side; y++)
                for (var x = 0; x < side; x++)
                {
                    var r = new Vector2(x + 0.5f - side / 2f, y + 0.5f - side / 2f).magnitude / (side / 2f);
                    pixels[y * side + x] = new Color32(255, 255, 255, (byte)(r >= 1f ? 0 : Mathf.Clamp01(opacity(r)) * 255f));
                }
            return Made(name, side, pixels, FilterMode.Bilinear);
        }

        static Texture2D Made(string name, int side, Color32[] pixels, FilterMode filter)
        {
            var t = new Texture2D(side, side, TextureFormat.RGBA32, false)
            {
                name = name, wrapMode = TextureWrapMode.Clamp, filterMode = filter, hideFlags = HideFlags.HideAndDontSave,
            };
            t.SetPixels32(pixels);
            t.Apply(false, true);
            return t;
        }
    }
}
