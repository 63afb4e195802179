/*
 * Builds sound clips and particle textures at run time from code alone. A shared xorshift
 * generator supplies the noise, and each clip method reseeds it first, so every call yields the
 * same samples. Rain and wind render extra tail samples, Seamless crossfades that tail into the
 * head so the clip loops, and Clip copies the looping length into a mono 22050 Hz clip. Thunder
 * plays once and skips the crossfade. The two texture methods fill white RGBA pixels with a soft
 * alpha falloff.
 */
using UnityEngine;

namespace Vellevan {
    public static class MadeSounds {
        /// <summary>
        /// Generator state shared by all clip methods; it must stay nonzero, since xorshift maps
        /// zero to zero.
        /// </summary>
        private static uint state = 0x2545F491u;
        private const int Rate = 22050;

        private static float Noise() {
            state ^= state << 13;
            state ^= state >> 17;
            state ^= state << 5;
            // Keeps the low 24 bits and scales by 2^23, giving [-1, 1): 0 maps to -1 and 0xFFFFFF
            // to just under 1.
            return (float)(state & 0x00FFFFFFu) / 8388608f - 1f;
        }

        private static void Seamless(float[] samples, int blend) {
            int length = samples.Length - blend;
            for (int i = 0; i < blend; i++) {
                float fade = (float)i / blend;
                // At i = 0 the sample equals samples[length], the one that followed the loop end,
                // so wrapping from length - 1 back to 0 stays continuous; by i = blend the fade
                // reaches the original head.
                samples[i] = samples[i] * fade + samples[length + i] * (1f - fade);
            }
            System.Array.Resize(ref samples, length);
        }

        private static AudioClip Clip(string name, float[] samples, int length) {
            AudioClip clip = AudioClip.Create(name, length, 1, Rate, false);
            float[] data = new float[length];
            // Only the first length samples are copied, so length must not exceed the array; the
            // blended loop body sits there.
            System.Array.Copy(samples, data, length);
            clip.SetData(data, 0);
            return clip;
        }

        public static AudioClip Rain() {
            state = 0x1F123BB5u;
            int blend = Rate / 2;
            // A 4 s loop plus 0.5 s of tail: 88200 + 11025 = 99225 samples.
            int count = Rate * 4 + blend;
            float[] samples = new float[count];
            float fast = 0f, slow = 0f, crackle = 0f;
            for (int i = 0; i < count; i++) {
                float noise = Noise();
                // Subtracting the slow one-pole filter from the fast one keeps the band between
                // their cutoffs.
                fast += (noise - fast) * 0.35f;
                slow += (noise - slow) * 0.02f;
                // Noise is uniform on [-1, 1), so this fires with probability 0.00075 per sample,
                // about 16 crackles a second, each decaying by 0.992 per sample.
                if (Noise() > 0.9985f) crackle = 0.9f;
                crackle *= 0.992f;
                samples[i] = (fast - slow) * 0.55f + slow * 0.5f + crackle * Noise() * 0.25f;
            }
            Seamless(samples, blend);
            return Clip("made_rain", samples, Rate * 4);
        }

        public static AudioClip Wind() {
            state = 0x6C078965u;
            int blend = Rate;
            int count = Rate * 6 + blend;
            float[] samples = new float[count];
            float fast = 0f, slow = 0f;
            for (int i = 0; i < count; i++) {
                float t = (float)i / Rate;
                // Gust stays between 0.1 and 1.0, and its 3 s and 2 s periods both divide the 6 s
                // loop.
                float gust = 0.55f + 0.25f * Mathf.Sin(t * Mathf.PI * 2f / 3f) + 0.2f * Mathf.Sin(t * Mathf.PI * 2f / 2f + 1.3f);
                float rate = 0.012f + 0.02f * gust;
                fast += (Noise() - fast) * rate;
                slow += (fast - slow) * rate * 2f;
                // The two cascaded filters leave the signal quiet, and the factor 9 raises its
                // level.
                samples[i] = slow * gust * 9f;
            }
            Seamless(samples, blend);
            return Clip("made_wind", samples, Rate * 6);
        }

        public static AudioClip Thunder() {
            state = 0x9E3779B9u;
            int count = (int)(Rate * 3.5f);
            float[] samples = new float[count];
            float fast = 0f, slow = 0f;
            for (int i = 0; i < count; i++) {
                float t = (float)i / Rate;
                float noise = Noise();
                fast += (noise - fast) * 0.06f;
                slow += (fast - slow) * 0.01f;
                float clap = Mathf.Exp(-t * 9f) * noise * 0.5f;
                float rumble = (0.6f + 0.4f * Mathf.Sin(t * 5.1f) * Mathf.Sin(t * 1.7f)) * Mathf.Exp(-t * 1.1f);
                // The clamp keeps the sum in [-1, 1]; the last factor ramps in over 5 ms (t * 200
                // reaches 1 at t = 0.005), so the clip starts from silence.
                samples[i] = Mathf.Clamp(clap + (fast * 2.2f + slow * 14f) * rumble, -1f, 1f) * Mathf.Min(1f, t * 200f);
            }
            return Clip("made_thunder", samples, count);
        }

        public static Texture2D Dot(int size = 32) {
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "Made dot" };
            texture.wrapMode = TextureWrapMode.Clamp;
            Color32[] pixels = new Color32[size * size];
            for (int y = 0; y < size; y++) {
                for (int x = 0; x < size; x++) {
                    // Distance from the pixel centre to the texture centre, scaled so 1 is an edge
                    // midpoint; corners lie beyond 1 and get zero alpha.
                    float distance = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(size / 2f, size / 2f)) / (size / 2f);
                    float alpha = Mathf.Clamp01(1f - distance);
                    // Smoothstep of the linear falloff; the Color converts to Color32 on
                    // assignment.
                    pixels[y * size + x] = new Color(1f, 1f, 1f, alpha * alpha * (3f - 2f * alpha));
                }
            }
            texture.SetPixels32(pixels);
            texture.Apply();
            return texture;
        }

        public static Texture2D Streak() {
            Texture2D texture = new Texture2D(8, 64, TextureFormat.RGBA32, false) { name = "Made streak" };
            texture.wrapMode = TextureWrapMode.Clamp;
            Color32[] pixels = new Color32[8 * 64];
            for (int y = 0; y < 64; y++) {
                for (int x = 0; x < 8; x++) {
                    // across is 0.875 at the two middle columns and 0.125 at the edges; times 1.4
                    // the middle clamps to 1 and the edges reach 0.175.
                    float across = 1f - Mathf.Abs((x + 0.5f) / 8f - 0.5f) * 2f;
                    // along rises from near 0 at both ends to 1 at mid-height, so the streak
                    // tapers top and bottom.
                    float along = Mathf.Sin((y + 0.5f) / 64f * Mathf.PI);
                    pixels[y * 8 + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(across * 1.4f) * along);
                }
            }
            texture.SetPixels32(pixels);
            texture.Apply();
            return texture;
        }
    }
}
