/*
 * Computes sky colour and cloud inputs as pure static functions with no per-frame state. Sky
 * marches a view ray from the eye to the top of the atmosphere and uses Depth, the optical depth
 * of an exponential layer, to find how much sunlight reaches each sample and how much survives
 * back to the eye; Through uses the same Depth for sunlight reaching a height. Noise builds the
 * four-channel cloud texture on first use from Perlin and Cells, evens out each channel with
 * Spread, and keeps the result in a static field for every later call.
 */
using UnityEngine;
using Vellevan.Core;

namespace Vellevan
{
    /// <summary>
    /// The sky: single scattering of sunlight through an exponential atmosphere of air and haze over a
    /// planet, with the tiling noise texture and the per-kind parameters the clouds are drawn with.
    /// </summary>
    public static class SkyModel
    {
        /// <summary>
        /// Distances are in metres: the eye sits 200 m above Ground and Top is 60 km above it, and
        /// the haze has its own scale height, scattering and extinction.
        /// </summary>
        public const float Ground = 6.36e6f, Eye = 6.3602e6f, Top = 6.42e6f, AirHeight = 8e3f, HazeHeight = 1.2e3f, HazeScatter = 1.4e-6f, HazeExtinct = 1.56e-6f, HazeG = 0.86f;
        public const int Steps = 12;
        /// <summary>
        /// CloudGround divides the step index in Sky, so with Steps equal to it the last sample
        /// lands exactly at the end of the ray; Again weights that method's third term.
        /// </summary>
        public const float Again = 0.022f, CloudGround = 12f;
        public const int NoiseSize = 256;

        /// <summary>The optical depth from radius <paramref name="r"/> along a ray at cosine <paramref name="c"/> to the vertical, for scale height <paramref name="h"/>.</summary>
        public static float Depth(float r, float c, float h)
        {
            // With c = 1 and r = Ground the result is h * 1 * y / y = h, so the vertical depth of
            // the air from the ground is 8000.
            float x = r / h;
            float y = Mathf.Sqrt(2.5f * 0.62831855f * x);
            float z = Mathf.Exp((Ground - r) / h);
            // Rays that point up use a single closed-form estimate.
            if (c >= 0f)
                return h * z * y / ((y - 1f) * c + 1f);
            // A downward ray passes a lowest point at radius r * s; its depth is twice the depth
            // from that point minus the depth from r looking the mirrored way up, and the exponent
            // is capped at 40 so Exp cannot overflow.
            float s = Mathf.Sqrt(Mathf.Max(0f, 1f - c * c));
            float w = Mathf.Exp(Mathf.Min((Ground - r * s) / h, 40f));
            return h * (2f * Mathf.Sqrt(2.5f * 0.62831855f * x * s) * w - z * y / ((y - 1f) * -c + 1f));
        }

        static Vector3 Exp(Vector3 v) => new(Mathf.Exp(v.x), Mathf.Exp(v.y), Mathf.Exp(v.z));

        /// <summary>
        /// Ozone appears only in extinction and never in the scattered light, so it only dims.
        /// </summary>
        public static readonly Vector3 AirScatter = new Vector3(5.802e-06f, 1.3558e-05f, 3.31e-05f), Ozone = new Vector3(6.5e-07f, 1.881e-06f, 8.5e-08f) * 3.5f;

        /// <summary>The air's transmittance of sunlight down to a given height.</summary>
        public static Vector3 Through(Vector3 toSun, float height)
        {
            // toSun.y is used directly as the cosine to the vertical, so toSun has to be a unit
            // vector.
            float r = Ground + height;
            float air = Depth(r, toSun.y, AirHeight);
            float haze = Depth(r, toSun.y, HazeHeight);
            return Exp(-(AirScatter + Ozone) * air - Vector3.one * (HazeExtinct * haze));
        }

        public static Vector3 Sky(Vector3 d, Vector3 toSun)
        {
            // Directions below the horizon are flattened onto it before normalising, so the march
            // never reaches the ground.
            d.y = Mathf.Max(d.y, 0f);
            d.Normalize();

            float y = d.y;
            // Distance from the eye to the sphere of radius Top: looking straight up (y = 1) it is
            // Top - Eye = 59800 m.
            float length = -Eye * y + Mathf.Sqrt(Eye * Eye * (y * y - 1f) + Top * Top);
            Vector3 cloudU = Vector3.zero, groundU = Vector3.zero, aheadU = Vector3.zero;
            float heightPlus = 0f, hazePlus = 0f;
            float at = 0f;

            for (int i = 0; i < Steps; i++)
            {
                // Samples are spaced by u squared, so they crowd near the eye where the air is
                // densest: the first ends at length / 144 and the last at length.
                float u = (i + 1f) / CloudGround;
                float x = length * u * u;
                float step = x - at;
                // Each sample is taken at the middle of its segment, with the planet centre as
                // origin and the eye at (0, Eye, 0).
                float r = (x + at) * 0.5f;
                at = x;
                Vector3 sample = new Vector3(d.x * r, Eye + d.y * r, d.z * r);
                float dist = sample.magnitude;
                float c = Vector3.Dot(sample, toSun) / dist;

                float hair = Mathf.Exp((Ground - dist) / AirHeight), hhaze = Mathf.Exp((Ground - dist) / HazeHeight);
                // These running sums are the optical depth from the eye to this sample, current
                // segment included.
                heightPlus += hair * step;
                hazePlus += hhaze * step;

                float depAir = Depth(dist, c, AirHeight), depHaze = Depth(dist, c, HazeHeight);
                Vector3 transPrefix = -(AirScatter + Ozone) * heightPlus - Vector3.one * (HazeExtinct * hazePlus);
                // Light scattered here is dimmed twice: along the view path back to the eye and
                // along the sun path down to this sample.
                Vector3 trans = Exp(transPrefix - (AirScatter + Ozone) * depAir - Vector3.one * (HazeExtinct * depHaze));
                cloudU += trans * (hair * step);
                groundU += trans * (hhaze * step);

                // A second sun direction, shifted up by 0.11 in cosine, gives the light for
                // aheadU; its weight Clamp01(h * 3 + 0.3) is zero once h drops to -0.1.
                float h = c + 0.11f;
                Vector3 again = Exp(transPrefix - (AirScatter + Ozone) * Depth(dist, h, AirHeight) - Vector3.one * (HazeExtinct * Depth(dist, h, HazeHeight)));
                aheadU += again * (hair * step * Mathf.Clamp01(h * 3f + 0.3f));
            }

            // Rayleigh phase for the air, Cornette-Shanks for the haze.
            float cos = Vector3.Dot(d, toSun);
            float scatter = 0.059683103f * (1f + cos * cos);
            float g = HazeG;
            float hazePhase = 0.119366206f * (1f - g * g) * (1f + cos * cos) / ((2f + g * g) * Mathf.Pow(1f + g * g - 2f * g * cos, 1.5f));
            // The last term grows as the sun sets: at toSun.y = 0 its factor is 1 + 2.5 * 0.2 =
            // 1.5, and it reaches 3.5 at toSun.y = -0.1333 or lower.
            return Vector3.Scale(cloudU, AirScatter) * scatter + groundU * (HazeScatter * hazePhase) + Vector3.Scale(aheadU, AirScatter) * (Again * (1f + 2.5f * Mathf.Clamp01(0.2f - toSun.y * 6f)));
        }

        public static bool Deck(CloudKind kind) => kind == CloudKind.Sheet || kind == CloudKind.Streaks;

        /// <summary>An offset into the cloud noise for a seed, from two chance values of it.</summary>
        public static Vector2 Seed(int seed) => new Vector2(MoodView.Chance(seed * 7 + 1) * 64f, MoodView.Chance(seed * 7 + 2) * 64f);

        /// <summary>
        /// The tiling four-channel noise texture of the clouds: layered gradient noise, inverted cellular noise,
        /// broad gradient noise and fine gradient noise.
        /// </summary>
        public static Texture2D Noise
        {
            get
            {
                // Built once and kept for every later call; HideAndDontSave keeps the texture out
                // of scenes.
                if (noise) return noise;
                var channels = new float[4][];
                for (int c = 0; c < 4; c++) channels[c] = new float[NoiseSize * NoiseSize];
                for (int y = 0; y < NoiseSize; y++)
                    for (int x = 0; x < NoiseSize; x++)
                    {
                        float u = x / (float)NoiseSize;
                        float v = y / (float)NoiseSize;
                        int i = y * NoiseSize + x;
                        // Each cell count divides evenly across u in [0, 1), and Perlin and Cells
                        // wrap cell indices, so every channel tiles.
                        channels[0][i] = Perlin(u, v, 4, 11) + Perlin(u, v, 8, 12) * 0.4f + Perlin(u, v, 16, 13) * 0.15f;
                        channels[1][i] = 1f - Cells(u, v, 8, 21) + (1f - Cells(u, v, 16, 22)) * 0.5f + (1f - Cells(u, v, 32, 23)) * 0.25f;
                        channels[2][i] = Perlin(u, v, 2, 31) + Perlin(u, v, 4, 32) * 0.4f;
                        channels[3][i] = Perlin(u, v, 32, 41) + Perlin(u, v, 64, 42) * 0.5f;
                    }

                // The uniform spread applied to each channel itself (Its own average and spread), not to a channel against the whole picture's.
                Color32[] pixels = new Color32[NoiseSize * NoiseSize];
                var spread = new float[4][];
                for (int c = 0; c < 4; c++) spread[c] = Spread(channels[c]);
                for (int i = 0; i < pixels.Length; i++)
                    pixels[i] = new Color32(Byte(spread[0][i]), Byte(spread[1][i]), Byte(spread[2][i]), Byte(spread[3][i]));
                // The texture is created linear with mipmaps, and Apply(true, false) builds them
                // and leaves the pixels readable.
                noise = new Texture2D(NoiseSize, NoiseSize, TextureFormat.RGBA32, true, true) { name = "Clouds' noise", wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Trilinear, anisoLevel = 1, hideFlags = HideFlags.HideAndDontSave };
                noise.SetPixels32(pixels);
                noise.Apply(true, false);
                return noise;
            }
        }

        static Texture2D noise;

        /// <summary>
        /// Rounds to the nearest byte and clamps anything outside 0 to 255.
        /// </summary>
        static byte Byte(float v) => (byte)Mathf.Clamp(Mathf.RoundToInt(v * 255f), 0, 255);

        static float[] Spread(float[] v)
        {
            double average = 0, squares = 0;
            foreach (float x in v) { average += x; squares += x * x; }
            average /= v.Length;
            // Rescales to mean 0.5 and deviation 0.2, so values 2.5 deviations out reach 0 or 1
            // and beyond that are clamped; the 1e-12 floor turns a flat channel into all 0.5
            // rather than a division by zero.
            double deviation = System.Math.Sqrt(System.Math.Max(1e-12, squares / v.Length - average * average));
            var result = new float[v.Length];
            for (int i = 0; i < v.Length; i++) result[i] = Mathf.Clamp01(0.5f + (float)((v[i] - average) / deviation) * 0.2f);
            return result;
        }

        static uint Hash(int x, int y, int salt)
        {
            // Unchecked lets the multiplications wrap instead of throwing on overflow.
            unchecked
            {
                int n = x * 374761393 + y * 668265263 + salt * (int)0x85EBCA77;
                n = (n ^ (int)((uint)n >> 13)) * 1274126177;
                return (uint)(n ^ (int)((uint)n >> 16));
            }
        }

        /// <summary>
        /// Smooth step whose first and second derivatives vanish at 0 and 1, so cells join without
        /// creases; Fade(0.5) = 0.5.
        /// </summary>
        static float Fade(float t) => t * t * t * (t * (t * 6f - 15f) + 10f);

        /// <summary>Tileable gradient noise: normalised coordinates, <paramref name="cells"/> cells across.</summary>
        static float Perlin(float u, float v, int cells, int salt)
        {
            float Corner(int cx, int cy, float dx, float dy)
            {
                // The double modulo maps negative indices and index cells back into [0, cells),
                // which makes opposite edges share gradients; the low ten bits pick one of 1024
                // directions.
                float angle = (Hash((cx % cells + cells) % cells, (cy % cells + cells) % cells, salt) & 1023u) / 1024f * 2f * Mathf.PI;
                return Mathf.Cos(angle) * dx + Mathf.Sin(angle) * dy;
            }
            float x = u * cells, y = v * cells;
            int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y);
            float fx = x - x0, fy = y - y0;
            float a = Corner(x0, y0, fx, fy), b = Corner(x0 + 1, y0, fx - 1, fy), c = Corner(x0, y0 + 1, fx, fy - 1), d = Corner(x0 + 1, y0 + 1, fx - 1, fy - 1);
            float sx = Fade(fx), sy = Fade(fy);
            return Mathf.Lerp(Mathf.Lerp(a, b, sx), Mathf.Lerp(c, d, sx), sy);
        }

        /// <summary>Tileable cellular noise: the distance to the nearest jittered point, <paramref name="cells"/> cells across.</summary>
        static float Cells(float u, float v, int cells, int salt)
        {
            float x = u * cells, y = v * cells;
            int cx = Mathf.FloorToInt(x), cy = Mathf.FloorToInt(y);
            // A cell's own point lies less than the square root of 2 away, so the starting value
            // of 9 is always replaced.
            float best = 9f;
            for (int oy = -1; oy <= 1; oy++) for (int ox = -1; ox <= 1; ox++)
                {
                    int qx = cx + ox, qy = cy + oy;
                    uint h = Hash((qx % cells + cells) % cells, (qy % cells + cells) % cells, salt);
                    // Bits 0 to 9 and 10 to 19 of the hash place the point inside its cell.
                    float px = qx + (h & 1023u) / 1024f, py = qy + (h >> 10 & 1023u) / 1024f;
                    float dx = px - x, dy = py - y;
                    best = Mathf.Min(best, dx * dx + dy * dy);
                }
            return Mathf.Sqrt(best);
        }

        /// <summary>Six parameter vectors for each kind of cloud.</summary>
        public static readonly Vector4[][] Kinds =
        {
            new[] { new Vector4(7800, 1/30f, 6, 0.28f), new Vector4(0.08f, 1f, 0.1f, 1.8f), new Vector4(0, 0.35f, 0, 0), new Vector4(1500f, 1/9f, 1.2f, 1), new Vector4(0.05f, 6, 1, 1), new Vector4(0.12f, 0f, 900, 0.05f) },
            new[] { new Vector4(8500, 1/24f, 7, 1.3f), new Vector4(0.045f, 1.5f, 0.15f, 1.8f), new Vector4(0, 0, 0, 0), new Vector4(5200, 1/16f, 4, 0.5f), new Vector4(0.08f, 1.3f, 0.2f, 1.3f), new Vector4(0, 0.45f, 0, 0) },
            new[] { new Vector4(1100, 1/18f, 1.6f, 1.3f), new Vector4(0.04f, 10f, 0.25f, 0.8f), new Vector4(0.25f, 0, 0, 0), new Vector4(650, 1/6f, 2, 0.42f), new Vector4(0.05f, 4, 0.6f, 1.6f), new Vector4(0.35f, 0.3f, 0, 0) },
            new[] { new Vector4(1300, 1/22f, 1, 1), new Vector4(0.035f, 16f, 1, 0.8f), new Vector4(0.55f, 0, 4500, 0.02f), new Vector4(750f, 1/6f, 1.5f, 0.4f), new Vector4(0.05f, 5, 0.7f, 1.8f), new Vector4(0.35f, 0.5f, 0, 0) },
        };
    }
}
