using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Vellevan.Core;

namespace Vellevan
{
    /// <summary>
    /// The materials characters are drawn with, asked for by look: a look's own picture, taken from the
    /// current level's art or from an image file of its own, made into a material once and kept; otherwise
    /// one flat colour per character index.
    /// </summary>
    public sealed class Skins : MonoBehaviour
    {
        /// <summary>
        /// This material is copied for every skin, layer and flat colour; without it Made and Layer
        /// give null and Plain cannot make its copy.
        /// </summary>
        [Tooltip("Vellevan/Pictures with no picture of its own: Generated/M_Pictures.mat. Each skin gets a copy.")]
        public Material material;

        /// <summary>The running game, for its definitions and its level art.</summary>
        public Game game;

        /// <summary>Materials already made, by picture name, kept for the rest of the game.</summary>
        readonly Dictionary<string, Material> own = new();

        /// <summary>The level's own pictures' materials, forgotten when the level changes.</summary>
        readonly Dictionary<string, Material> level = new();

        /// <summary>One flat material per colour, for when a look has no picture at all.</summary>
        readonly Dictionary<int, Material> plain = new();

        /// <summary>How much of each skin made here is pale (see <see cref="Pale"/>).</summary>
        readonly Dictionary<Material, float> pale = new();

        /// <summary>Every texture and material made here, destroyed with this component.</summary>
        readonly List<Object> made = new();

        /// <summary>The level's own, gone when the level changes.</summary>
        readonly List<Object> madeForLevel = new();

        /// <summary>The level art the level's materials were made from.</summary>
        LevelArt levelOf;

        /// <summary>One white texture, behind every flat material: see <see cref="Plain"/>.</summary>
        Texture2D white;

        /// <summary>One colour per character index, wrapping round past the end of the list.</summary>
        static readonly Color[] Colours =
        {
            new(0.90f, 0.26f, 0.20f), new(0.20f, 0.47f, 0.92f),
            new(0.98f, 0.76f, 0.16f), new(0.24f, 0.70f, 0.36f),
            new(0.62f, 0.36f, 0.86f), new(0.96f, 0.50f, 0.16f),
            new(0.16f, 0.72f, 0.74f), new(0.92f, 0.40f, 0.66f),
        };

        /// <summary>A skin paler than this share is drawn all over (<c>_AllOver</c>); see <see cref="Pale"/>.</summary>
        public const float LittlePale = 0.25f;

        /// <summary>Gamma to linear values for every byte, built once.</summary>
        static float[] linear;

        /// <summary>The look a character wears, from the running game's definitions when there are any.</summary>
        public string LookOf(int number)
        {
            // Outside a running game with a client, looks come from no definitions at all.
            bool playing = game && game.Playing && game.Client != null;
            return Skin.LookOf(playing ? game.Client.Defs : null, number);
        }

        /// <summary>
        /// The material a character is drawn with: its own picture if it has one, and otherwise a flat colour.
        /// </summary>
        public Material Of(int number) => Of(LookOf(number));

        /// <summary>A look by name: see <see cref="Of(int)"/>.</summary>
        public Material Of(string look)
        {
            string picture = Skin.PictureOf(look ?? "");

            // The level's own pictures are kept apart from the others and forgotten when the level changes.
            LevelArt art = game ? game.Art : null;
            // A change of level art, including to or from none, throws away every material made
            // from the old art before anything is looked up.
            if (!ReferenceEquals(art, levelOf)) ForgetLevel();
            levelOf = art;
            if (art != null && Pictures.IsName(picture))
            {
                // The level's own copy comes before any image file or flat colour cached under the
                // same name.
                if (level.TryGetValue(picture, out var made)) return made;
                // The material is kept in madeForLevel so it is destroyed with the level rather
                // than with this component.
                if (art.Has(picture) && Made(art.Picture(picture), picture, madeForLevel) is { } levels)
                {
                    level[picture] = levels;
                    return levels;
                }
            }

            // Flat colours and failed loads are cached here too, so a missing file is tried only
            // once per picture name.
            if (own.TryGetValue(picture, out var mat)) return mat;

            Material result = null;
            string path = LevelArt.OwnPicture(picture);
            if (path != null)
            {
                // The size is a placeholder; LoadImage resizes the texture to the image it reads.
                var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                try
                {
                    // Only an IOException is caught; a file that is not an image leaves LoadImage
                    // false and result null.
                    if (texture.LoadImage(File.ReadAllBytes(path))) result = Made(texture, picture, made);
                }
                catch (IOException)
                {
                }
                // Made has copied the pixels into a texture of its own, so the loaded one is not
                // needed afterwards.
                Object.Destroy(texture);
            }

            // Abs keeps a negative index inside the list; with eight colours, index 10 uses the
            // third.
            if (!result) result = Plain(Colours[Mathf.Abs(CharacterLooks.Index(look)) % Colours.Length]);
            own[picture] = result;
            return result;
        }

        /// <summary>
        /// The level's own picture as a material of its own, drawn whole with a cutoff. Null when there is no
        /// level art, no such picture or no material to copy.
        /// </summary>
        public Material Layer(string picture)
        {
            LevelArt art = game ? game.Art : null;
            if (art == null || !Pictures.IsName(picture) || !art.Has(picture) || material == null) return null;
            if (!ReferenceEquals(art, levelOf)) ForgetLevel();
            levelOf = art;
            string key = "layer:" + picture;
            // A key with a prefix keeps a layer apart from the skin made from the same picture in
            // the same dictionary.
            if (level.TryGetValue(key, out var made) && made) return made;
            var mat = new Material(material) { name = "Layer " + picture };
            var texture = art.Picture(picture);
            mat.SetTexture("_Tex", texture);
            mat.SetFloat("_Cutoff", 0.5f);
            mat.SetFloat("_AllOver", 0f);
            // Destroyed with the level's other materials (see ForgetLevel).
            madeForLevel.Add(mat);
            level[key] = mat;
            return mat;
        }

        /// <summary>
        /// Whether a look has a picture of its own rather than a flat colour.
        /// </summary>
        public bool Has(string look)
        {
            var mat = Of(look);
            // The shared white texture marks a flat colour, so it does not count as a picture of
            // its own.
            return mat && mat.GetTexture("_Tex") && mat.GetTexture("_Tex") != white;
        }

        /// <summary>A material of one flat colour, made once per colour.</summary>
        public Material Plain(Color colour)
        {
            Color32 c = colour;
            // The key packs the 8-bit red, green and blue; alpha is left out, so colours differing
            // only in alpha share one material.
            int key = c.r << 16 | c.g << 8 | c.b;
            // The check that the material still exists remakes one that has been destroyed
            // elsewhere.
            if (plain.TryGetValue(key, out var pale) && pale) return pale;

            // One white texture, made once, behind every flat material.
            if (!white)
            {
                white = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "White", wrapMode = TextureWrapMode.Clamp };
                white.SetPixels32(new Color32[] { Color.white, Color.white, Color.white, Color.white });
                // Marked no longer readable once uploaded; its pixels are never read back.
                white.Apply(false, true);
                made.Add(white);
            }

            var flat = new Material(material) { name = "Plain " + ColorUtility.ToHtmlStringRGB(colour) };
            flat.SetTexture("_Tex", white);
            flat.SetColor("_Color", colour);
            // A cutoff of zero draws every pixel of the flat material.
            flat.SetFloat("_Cutoff", 0f);
            made.Add(flat);
            plain[key] = flat;
            return flat;
        }

        /// <summary>
        /// The average colour of a picture's opaque pixels, or a light grey when there is no picture or no
        /// opaque pixel in it.
        /// </summary>
        public static Color ColourOf(Texture2D picture)
        {
            // The same grey is returned for no picture and for a picture with no pixel of alpha
            // 128 or more.
            if (!picture) return new Color(0.7f, 0.72f, 0.76f);
            var pixels = picture.GetPixels32();
            long r = 0, g = 0, b = 0, n = 0;
            foreach (Color32 c in pixels)
            {
                if (c.a < 128) continue;
                r += c.r; g += c.g; b += c.b; n++;
            }
            // Sums are long so a large picture cannot overflow them; e.g. two opaque pixels of red
            // 255 and 0 give r = 0.5.
            return n == 0 ? new Color(0.7f, 0.72f, 0.76f) : new Color(r / (255f * n), g / (255f * n), b / (255f * n));
        }

        /// <summary>How much of a skin made here is pale, or -1 for one that was not made here.</summary>
        public float PaleShare(Material skin)
            => skin && pale.TryGetValue(skin, out var share) ? share : -1f;

        /// <summary>
        /// A skin's material made from a picture: the picture spread out to its edges (see <see cref="Spread"/>),
        /// a copy of <see cref="material"/> drawing it, and its pale share remembered. Both are added to
        /// <paramref name="kept"/> to be destroyed later. Null when there is no picture or no material to copy.
        /// </summary>
        Material Made(Texture2D picture, string name, List<Object> kept)
        {
            if (!picture || !material) return null;
            // Paleness is measured on the original, before Spread makes every pixel opaque and so
            // counts the filled edges too.
            float palePart = Pale(picture);

            var spread = Spread(picture, name);
            var mat = new Material(material) { name = "Skin " + name };
            mat.SetTexture("_Tex", spread);
            mat.SetFloat("_Cutoff", 0f);

            // A skin that is mostly coloured rather than pale is drawn all over.
            mat.SetFloat("_AllOver", palePart < LittlePale ? 1f : 0f);
            pale[mat] = palePart;
            kept.Add(spread);
            kept.Add(mat);
            return mat;
        }

        /// <summary>
        /// How much of a picture is pale rather than coloured: the average over its opaque pixels of how little
        /// saturated they are, measured in linear colour, so that whites and greys both count as pale.
        /// </summary>
        public static float Pale(Texture2D picture)
        {
            // The table is filled on first use and shared by every later call.
            if (linear == null)
            {
                linear = new float[256];
                for (int v = 0; v < 256; v++) linear[v] = Mathf.GammaToLinearSpace(v / 255f);
            }
            int count = 0;
            double pale = 0;
            foreach (Color32 c in picture.GetPixels32())
            {
                if (c.a < 128) continue;
                float lr = linear[c.r], lg = linear[c.g], lb = linear[c.b];
                float top = Mathf.Max(lr, Mathf.Max(lg, lb)), low = Mathf.Min(lr, Mathf.Min(lg, lb));
                float saturation = top > 0.0001f ? (top - low) / top : 0f;
                // Saturation 0.3 or below counts as fully pale, 0.45 or above as not pale; 0.375
                // counts as half.
                pale += Mathf.Clamp01((0.45f - saturation) / 0.15f);
                count++;
            }
            return count == 0 ? 0f : (float)(pale / count);
        }

        /// <summary>
        /// Every transparent pixel given the colour of an opaque neighbour, one ring per pass, for one pass per
        /// 64 pixels of width and at least two; then the whole picture made opaque, as a new mipmapped texture.
        /// </summary>
        public static Texture2D Spread(Texture2D picture, string name)
        {
            int w = picture.width, h = picture.height;
            var pixels = picture.GetPixels32();
            var opaque = new bool[pixels.Length];
            for (int i = 0; i < pixels.Length; i++) opaque[i] = pixels[i].a >= 128;
            // A picture 256 wide gets four passes, so colour grows four pixels into transparent
            // areas; pixels farther out keep their own colour.
            int passes = Mathf.Max(2, w / 64);
            var fill = new List<int>();
            for (int n = 0; n < passes; n++)
            {
                // Each ring from the pixels that were opaque before it, not from one grown within the same pass.
                fill.Clear();
                for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
                {
                    int p = y * w + x;
                    if (opaque[p]) continue;
                    // Neighbours are tried left, right, below, above, and the first opaque one
                    // wins.
                    int neighbour = x > 0 && opaque[p - 1] ? p - 1 :
                                    x < w - 1 && opaque[p + 1] ? p + 1 :
                                    y > 0 && opaque[p - w] ? p - w :
                                    y < h - 1 && opaque[p + w] ? p + w : -1;
                    if (neighbour < 0) continue;
                    pixels[p] = pixels[neighbour];
                    fill.Add(p);
                }
                // Marked only after the pass, so a pixel filled this pass cannot feed its
                // neighbour until the next.
                foreach (int p in fill) opaque[p] = true;
            }
            // Every pixel, filled or not, becomes opaque, so the result has no transparency left
            // for the material's cutoff.
            for (int i = 0; i < pixels.Length; i++) pixels[i].a = 255;

            var texture = new Texture2D(w, h, TextureFormat.RGBA32, true) { name = name, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear, anisoLevel = 8 };
            texture.SetPixels32(pixels);
            // Mipmaps are built from the spread colours, so transparent regions do not bleed dark
            // into lower levels; the texture is then no longer readable.
            texture.Apply(true, true);
            return texture;
        }

        /// <summary>
        /// Destroys what was made for the current level and forgets its materials (see <see cref="Of(string)"/>
        /// and <see cref="Layer"/>); everything else stays kept.
        /// </summary>
        void ForgetLevel()
        {
            // Pale shares are dropped before the materials are destroyed, while they can still
            // serve as keys.
            foreach (Object item in madeForLevel)
                if (item is Material material) pale.Remove(material);
            foreach (Object item in madeForLevel) if (item) Destroy(item);
            madeForLevel.Clear();
            level.Clear();
        }

        void OnDestroy()
        {
            ForgetLevel();
            pale.Clear();
            foreach (Object item in made) if (item) Destroy(item);
            made.Clear();
        }
    }
}
