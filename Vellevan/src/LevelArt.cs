using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;
using Vellevan.Core;

namespace Vellevan
{
    // What one match looks like and sounds like: its game's own pictures on top of the kit's, one
    // stack of them for all its blocks, and its own sounds. Made when the match is set up and
    // released when the match is left.
    public sealed class LevelArt : IDisposable
    {
        /// <summary>
        /// Together these set the range of the stack's side.
        /// </summary>
        public const int LeastSize = 16;
        public const int MostSize = 512;

        // The kit's game, the common body every game wears whatever it brings.
        public const string Common = "common";
        // How tall one relief step stands, against a face a metre wide.
        public const float ReliefDepth = 0.0625f;

        string kit;
        int fromKit;

        public Texture2DArray Blocks { get; private set; }
        public Texture2DArray Relief { get; private set; }
        public bool HasRelief { get; private set; }
        // The folder this match's pictures were read from, null where no game's folder is to be found.
        public string Folder { get; private set; }

        /// <summary>
        /// This is the folder that holds the Assets folder.
        /// </summary>
        static string Project => Path.GetDirectoryName(Application.dataPath);
        static string GamesRoot
        {
            get => ShippedRoot ?? (Application.isEditor ? Path.Combine(Project, "Games")
                : Path.Combine(Application.streamingAssetsPath, "Games"));
        }
        static string KitFolder
        {
            get
            {
                // A shipped build and a set root read the kit from under Games. Only the editor
                // without a root reads it from the Guide folder.
                string path = ShippedRoot != null || !Application.isEditor ? Path.Combine(GamesRoot, "kit") : Path.Combine(Project, "Guide", "kit");
                return Directory.Exists(path) ? path : null;
            }
        }
        public static string ShippedRoot;

        // A folder the game ships under Games: its full path, or null where there is no such folder.
        // The name must be lowercase letters, digits and hyphens.
        public static string Shipped(string name)
        {
            // Only lowercase letters, digits and hyphens are accepted, so the name cannot carry
            // separators or dots and always stays one folder under Games.
            if (string.IsNullOrEmpty(name) || name.Length > 64) return null;
            foreach (char c in name)
                if ((c < 'a' || c > 'z') && (c < '0' || c > '9') && c != '-') return null;
            string path = Path.Combine(GamesRoot, name);
            return Directory.Exists(path) ? path : null;
        }

        // One picture of the program's own, read from the common game's or the kit's textures, or
        // null where neither has it.
        public static string OwnPicture(string name)
        {
            if (!Pictures.IsName(name)) return null;
            foreach (string folder in new[] { Shipped(Common), KitFolder })
            {
                if (folder == null) continue;
                string path = Path.Combine(folder, "textures", name + ".png");
                if (File.Exists(path)) return path;
            }
            return null;
        }

        static bool IsShipped(string folder)
        {
            if (folder == null) return false;
            try
            {
                // No trailing separator: GetDirectoryName would take it for the folder itself.
                string parent = Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar));
                return Path.GetFullPath(parent) == Path.GetFullPath(GamesRoot);
            }
            catch (ArgumentException) { return false; }
        }

        // Where this match's pictures are to be found: the path the definitions carry where the
        // server runs here and that folder exists, otherwise the folder shipped under the game's name.
        public static string FolderFor(Definitions defs, bool serverHere)
        {
            // Outside paths are only used where the server runs here, they are rooted, and they
            // exist. Otherwise the folder is looked up by the game's name among those shipped.
            if (serverHere && defs.FilesAt.Length > 0 && Path.IsPathRooted(defs.FilesAt) && Directory.Exists(defs.FilesAt))
                return defs.FilesAt;
            return Shipped(defs.FilesName);
        }

        // Whether a picture of a valid name is there as a file in the folder.
        static bool Exists(string folder, string name)
            => folder != null && Pictures.IsAnyName(name) && File.Exists(Path.Combine(folder, Pictures.PathOf(name, false)));

        // Reads what ships with the game and makes of it what the blocks' faces are painted with.
        // Wherever the kit has one as well, its own picture fills what the game does not give; whatever
        // neither has shows plain.
        public static LevelArt Load(Definitions defs, string folder)
        {
            // The kit only fills in for folders shipped under Games. A folder from anywhere else
            // gets no kit fallback.
            LevelArt art = new LevelArt { Folder = folder, kit = IsShipped(folder) ? KitFolder : null };
            bool Has(string name) => Exists(folder, name) || Exists(art.kit, name);
            List<string> faces = new List<string>();
            List<BlockShape> kinds = new List<BlockShape>();
            int Layer(string name, BlockShape shape)
            {
                // An empty name means the face has no picture and uses the plain slice.
                if (name.Length == 0) return 0;
                // The same picture on a non-solid shape gets its own key and slice, because
                // grating and other cut shapes change its pixels (gaps, bleeding) in ways a solid
                // block's copy must not see.
                string key = shape == BlockShape.Cube ? name : name + SeeThrough + (int)shape;
                if (art.layerOf.TryGetValue(key, out int at)) return at;
                // A picture that cannot be read is remembered as slice 0, the plain face, so later
                // faces naming it neither retry the read nor add a slice.
                if (!art.Read(folder, name)) return (art.layerOf[key] = 0);
                faces.Add(name);
                kinds.Add(shape);
                // Slices are counted from 1, since slice 0 is always the plain face: the first
                // picture added lands in slice 1.
                return (art.layerOf[key] = faces.Count);
            }
            int blocks = defs.Blocks.Count;
            art.top = new int[blocks]; art.side = new int[blocks]; art.bottom = new int[blocks];
            // Block 0 is skipped, so its faces stay at slice 0 in every array.
            for (int i = 1; i < blocks; i++)
            {
                // A forced shape wears its pictures like a solid block.
                BlockShape shape = defs.Blocks[i].Shape == BlockShape.Liquid ? BlockShape.Cube : defs.Blocks[i].Shape;
                art.top[i] = Layer(Pictures.Face(defs.Blocks[i], 4, Has), shape);
                art.side[i] = Layer(Pictures.Face(defs.Blocks[i], 0, Has), shape);
                art.bottom[i] = Layer(Pictures.Face(defs.Blocks[i], 5, Has), shape);
            }
            art.stateLayers = new int[blocks][];
            for (int i = 1; i < blocks; i++)
            {
                BlockDef def = defs.Blocks[i];
                if (!def.States.Exists(st => st.OwnLook)) continue;
                BlockShape shape = def.Shape == BlockShape.Liquid ? BlockShape.Cube : def.Shape;
                int[] layers = new int[def.States.Count * 3];
                for (int z = 0; z < def.States.Count; z++)
                {
                    layers[z * 3] = Layer(Pictures.StateFace(def, z, 4, Has), shape);
                    layers[z * 3 + 1] = Layer(Pictures.StateFace(def, z, 0, Has), shape);
                    layers[z * 3 + 2] = Layer(Pictures.StateFace(def, z, 5, Has), shape);
                }
                art.stateLayers[i] = layers;
            }
            // Decoded now, and only the pictures this match names: never the whole folder.
            foreach (string name in Pictures.Needed(defs, Has))
                art.Read(folder, name);
            int size = LeastSize;
            foreach (string name in faces)
                size = Mathf.Max(size, Mathf.Max(art.pictures[name].width, art.pictures[name].height));
            // The stack is square at the largest picture's side rounded up to a power of two,
            // between 16 and 512. For example, a largest picture of 100 x 60 gives 128, and one of
            // 700 gives 1024, clamped to 512.
            size = Mathf.Min(MostSize, Mathf.NextPowerOfTwo(size));
            // One slice per face picture: slice 0 plain, the rest one picture each.
            art.Blocks = new Texture2DArray(size, size, faces.Count + 1, TextureFormat.RGBA32, true, false)
                { name = "Block pictures", filterMode = FilterMode.Trilinear, anisoLevel = 8, wrapMode = TextureWrapMode.Clamp };
            art.Blocks.SetPixels32(Plain(size), 0, 0);
            art.means = new Color[faces.Count + 1];
            art.means[0] = Mean(Plain(size));
            // Each picture's first level fitted, and what its smaller copies need kept for below.
            var fitted = new List<(int, Color32[], bool, bool)>();
            for (int i = 0; i < faces.Count; i++)
            {
                Color32[] level = Fitted(art.pictures[faces[i]], size);
                art.means[i + 1] = Mean(level);
                if (kinds[i] == BlockShape.Leaves)
                {
                    // Gaps works on a copy of the fitted level, and the copy then becomes the
                    // level used from here on.
                    bool gapped = Gaps(level = (Color32[])level.Clone(), size);
                    // Bleeding only runs where Gaps left the picture as it was, that is, where it
                    // already had clear parts of its own.
                    if (!gapped) Bleed(level, size);
                    fitted.Add((i + 1, level, true, gapped));
                }
                else if (kinds[i] != BlockShape.Cube)
                {
                    Bleed(level, size);
                    fitted.Add((i + 1, level, kinds[i] == BlockShape.Plant, false));
                }
                else
                {
                    // Solid pictures never use the alpha coverage scaling, and their smaller
                    // copies average the colours plainly, without weighting by alpha.
                    fitted.Add((i + 1, level, false, true));
                }
                art.Blocks.SetPixels32(level, i + 1, 0);
            }
            // The stack stays readable because the smaller levels are written into it below and
            // MeanBand reads it back later. The engine's own mip chain made here is overwritten
            // wherever a picture was fitted.
            art.Blocks.Apply(updateMipmaps: true, makeNoLongerReadable: false);
            if (fitted.Count > 0)
            {
                var timed = System.Diagnostics.Stopwatch.StartNew();
                // Every picture's whole chain of smaller copies, made by hand over the engine's own.
                foreach ((int at, Color32[] level, bool holds, bool gaps) in fitted)
                {
                    Color32[] was = level;
                    // The share covered is measured once, on the full-size level, and every
                    // smaller level is scaled to match it.
                    float covered = holds ? Covered(level, 1f) : 0f;
                    // Each level's side is half the one before. For size 64, levels 1 to 6 have
                    // sides 32, 16, 8, 4, 2 and 1.
                    for (int mip = 1, side = size / 2; mip < art.Blocks.mipmapCount; mip++, side = Mathf.Max(1, side / 2))
                    {
                        // Each level is made from the previous smaller one, not from the full
                        // picture, so the source side is always twice the target side.
                        was = Smaller(was, side * 2, side, gaps);
                        art.Blocks.SetPixels32(holds ? Holding(was, covered) : was, at, mip);
                    }
                }
                // Only the top level was given to the engine's chain. Updating mipmaps here would
                // throw away the hand-made levels.
                art.Blocks.Apply(updateMipmaps: false);
                SmallerCopiesMs = timed.Elapsed.TotalMilliseconds;
                SmallerCopiesOf = fitted.Count;
            }
            art.MakeRelief(faces, kinds, size);
            if (art.Missing.Count > 0)
                Debug.Log($"[Vellevan] {art.Missing.Count} pictures of this match are not there and show plain: {string.Join(", ", art.Missing)}"
                    + (folder != null ? $" (in {folder})" : " (the match's folder was not found)"));
            int got = 0;
            foreach (Texture2D picture in art.pictures.Values) if (picture) got++;
            Debug.Log($"[Vellevan] {got} pictures of this match read: {art.fromKit} from the kit, the others from {folder ?? "nowhere"}");
            return art;
        }

        // One picture as a texture, cached; null where none could be read.
        readonly Dictionary<string, Texture2D> pictures = new Dictionary<string, Texture2D>();
        // The folder each of those pictures was really read from.
        readonly Dictionary<string, string> readFrom = new Dictionary<string, string>();
        // The pictures this match names that could not be read.
        public readonly List<string> Missing = new List<string>();
        // Where each face picture lies in the picture stack, and each block's slice per face.
        readonly Dictionary<string, int> layerOf = new Dictionary<string, int>();
        int[] top = new int[0], side = new int[0], bottom = new int[0];
        // Where the layers of each block's states lie in the picture stack: the three faces of each
        // state in turn, where one carries a look of its own at all.
        int[][] stateLayers = new int[0][];
        readonly Dictionary<string, AudioClip> sounds = new Dictionary<string, AudioClip>();

        // The alpha below which cut-out faces show what is behind them.
        public const float Cutoff = 0.5f;
        // What the key of a face is marked with when its shape is not solid.
        const string SeeThrough = "|clear";

        // The share of a leaf picture that is cut open.
        public const float LeafGaps = 0.3f;

        // A state's own picture on a face, the block's own where it has none.
        public int Layer(int block, int face, int state)
        {
            int[] layers = block >= 0 && block < stateLayers.Length ? stateLayers[block] : null;
            // A block or state outside the stored range, or one without a look of its own, falls
            // back to the block's own faces.
            if (layers == null || state < 0 || state * 3 + 2 >= layers.Length) return Layer(block, face);
            // Face 4 is the top and face 5 the bottom, and any other face number counts as a side.
            return layers[state * 3 + (face == 5 ? 2 : face == 4 ? 0 : 1)];
        }

        // Whether a picture of this name is there, read or not yet.
        public bool Has(string name)
            => !string.IsNullOrEmpty(name)
               && (pictures.TryGetValue(name, out Texture2D memo) ? memo != null : Exists(Folder, name) || Exists(kit, name));

        // One picture of this match by its name, read where this match's own folder has one and the
        // kit's where it does not, cached either way.
        public Texture2D Picture(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (pictures.TryGetValue(name, out Texture2D memo)) return memo;
            // Until the stack exists, and again after Dispose, no new picture is read.
            return !Pictures.IsName(name) || !Blocks ? null : Read(Folder, name);
        }
        // Reads one picture, from the folder or else the kit, and caches it.
        Texture2D Read(string folder, string name)
        {
            if (pictures.TryGetValue(name, out Texture2D memo)) return memo;
            Texture2D picture = null;
            // A picture is taken from the kit only where the match's own folder lacks it, and each
            // such picture counts once toward the kit total, since cached names return early.
            if (!Exists(folder, name) && Exists(kit, name)) { folder = kit; fromKit++; }
            if (Exists(folder, name))
            {
                try
                {
                    byte[] bytes = File.ReadAllBytes(Path.Combine(folder, Pictures.PathOf(name, false)));
                    picture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = name, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
                    int most = Skin.MostSideOf(name);
                    // A picture larger than its kind allows is treated like one that cannot be
                    // read.
                    if (!picture.LoadImage(bytes) || picture.width > most || picture.height > most)
                    {
                        // Unreadable, or larger than such a picture may be: it shows plain instead.
                        Kill(picture);
                        picture = null;
                    }
                    else readFrom[name] = folder;
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { picture = null; }
            }
            // Every failed read is listed once, and the null result is cached too.
            if (!picture && !Missing.Contains(name)) Missing.Add(name);
            return pictures[name] = picture;
        }

        // The plain face: a light grey with a little per-pixel noise, the same on every machine.
        static Color32[] Plain(int size)
        {
            var pixels = new Color32[size * size];
            for (int y = 0; y < size; y++) for (int x = 0; x < size; x++)
            {
                // This hash depends only on x and y, so the noise is the same on every run and
                // machine. The shade stays within 214 to 229.
                uint hash = (uint)(x * 73856093 ^ y * 19349663); hash ^= hash >> 13; hash *= 1540483477u; hash ^= hash >> 15;
                byte shade = (byte)((hash & 15u) + 214);
                pixels[y * size + x] = new Color32(shade, shade, shade, 255);
            }
            return pixels;
        }

        // One picture to the block's face, the aspect broken rather than cropped.
        static Color32[] Fitted(Texture2D picture, int size)
        {
            Color32[] source = picture.GetPixels32();
            int came = picture.width, go = picture.height;
            if (came == size && go == size) return source;
            Color32[] pixels = new Color32[size * size];
            for (int y = 0; y < size; y++) for (int x = 0; x < size; x++)
            {
                // One source pixel at least wide and high, so enlarging a small picture still reads
                // one source pixel here.
                int from = x * came / size, to = Mathf.Max(from + 1, (x + 1) * came / size);
                int stepped = y * go / size, reached = Mathf.Max(stepped + 1, (y + 1) * go / size);
                int red = 0, green = 0, blue = 0, opaque = 0, pixelsHit = 0;
                // The bounds checks keep the widened range inside the source at its last row and
                // column.
                for (int j = stepped; j < reached && j < go; j++)
                    for (int i = from; i < to && i < came; i++)
                    {
                        Color32 p = source[j * came + i];
                        red += p.r; green += p.g; blue += p.b; opaque += p.a; pixelsHit++;
                    }
                // The averages are taken straight on the stored bytes, not in linear light.
                if (pixelsHit > 0) pixels[y * size + x] = new Color32((byte)(red / pixelsHit), (byte)(green / pixelsHit), (byte)(blue / pixelsHit), (byte)(opaque / pixelsHit));
            }
            return pixels;
        }

        // Fills what the picture leaves clear with its neighbours' colours (still clear), spreading
        // outwards from the drawn pixels: linear filtering then never picks up a foreign colour at
        // the edges.
        static void Bleed(Color32[] pixels, int size)
        {
            Queue<int> queue = new Queue<int>();
            bool[] done = new bool[pixels.Length];
            for (int i = 0; i < pixels.Length; i++)
                if (pixels[i].a > 0) { done[i] = true; queue.Enqueue(i); }
            // A wholly clear picture has nothing to spread from and is left as it is.
            if (queue.Count == 0) return;
            while (queue.Count > 0)
            {
                int i = queue.Dequeue();
                int x = i % size, y = i / size;
                // A pixel takes the colour of whichever drawn pixel reaches it first in breadth
                // order, and stays fully clear.
                void Spread(int j) { if (!done[j]) { done[j] = true; pixels[j] = new Color32(pixels[i].r, pixels[i].g, pixels[i].b, 0); queue.Enqueue(j); } }
                if (x > 0) Spread(i - 1);
                if (x < size - 1) Spread(i + 1);
                if (y > 0) Spread(i - size);
                if (y < size - 1) Spread(i + size);
            }
        }

        // Cuts the darkest share of a wholly opaque picture open, measured on a softened grid of its
        // brightness. Returns false, leaving the picture as it is, where it already has clear parts.
        const int GapGrid = 64;
        static bool Gaps(Color32[] pixels, int size)
        {
            // Any alpha below 128 counts as the picture already having clear parts.
            foreach (Color32 p in pixels) if (p.a < 128) return false;
            // The size is a power of two of at least 16, so the step divides it exactly. For
            // example, 512 gives a 64-cell grid with step 8, and 16 gives a 16-cell grid with step
            // 1.
            int grid = Mathf.Min(size, GapGrid), step = size / grid;
            float[] walls = new float[grid * grid];
            for (int y = 0; y < size; y++) for (int x = 0; x < size; x++)
            {
                Color32 p = pixels[y * size + x];
                // Each cell sums its pixels' weighted brightness, so cell values are compared only
                // with one another.
                walls[(y / step) * grid + x / step] += p.r * 0.3f + p.g * 0.59f + p.b * 0.11f;
            }
            float[] soft = new float[grid * grid];
            // Reads wrap around the edges, so the picture is treated as tiling.
            float at(int cx, int cy) => soft[((cy + grid) % grid) * grid + (cx + grid) % grid];
            for (int cy = 0; cy < grid; cy++) for (int cx = 0; cx < grid; cx++)
            {
                float sum = 0f;
                for (int qy = -1; qy <= 1; qy++) for (int qx = -1; qx <= 1; qx++)
                    sum += walls[((cy + qy + grid) % grid) * grid + (cx + qx + grid) % grid]
                        * (qx == 0 && qy == 0 ? 4f : qx == 0 || qy == 0 ? 2f : 1f);
                // The weights are 4 in the centre, 2 on each edge and 1 on each corner, which add
                // up to 16, so this is a weighted mean.
                soft[cy * grid + cx] = sum / 16f;
            }
            float[] sorted = (float[])soft.Clone();
            System.Array.Sort(sorted);
            // This is the cell value at the 30% point. For example, 64 x 64 = 4096 cells gives
            // index 1229, so about the darkest 30% of the picture is cut open.
            float cut = sorted[Mathf.Clamp(Mathf.RoundToInt(sorted.Length * LeafGaps), 0, sorted.Length - 1)];
            for (int y = 0; y < size; y++) for (int x = 0; x < size; x++)
            {
                // Each pixel's centre is mapped into cell coordinates, so the cut edges follow the
                // softened grid smoothly rather than in blocks.
                float gx = (x + 0.5f) / step - 0.5f, gy = (y + 0.5f) / step - 0.5f;
                int x0 = Mathf.FloorToInt(gx), y0 = Mathf.FloorToInt(gy);
                float tx = gx - x0, ty = gy - y0;
                float liked = Mathf.Lerp(Mathf.Lerp(at(x0, y0), at(x0 + 1, y0), tx), Mathf.Lerp(at(x0, y0 + 1), at(x0 + 1, y0 + 1), tx), ty);
                if (liked < cut) pixels[y * size + x].a = 0;
            }
            return true;
        }

        // The picture made smaller by a box filter averaged in linear light, the colours weighted by
        // their alpha unless plain is asked for.
        static Color32[] Smaller(Color32[] from, int big, int side, bool plain = false)
        {
            var to = new Color32[side * side];
            int step = big / side;
            for (int y = 0; y < side; y++)
                for (int x = 0; x < side; x++)
                {
                    int red = 0, green = 0, blue = 0, opaque = 0, pixelsHit = 0;
                    // The alpha-weighted sums can reach 65535 x 255 per pixel times the box area,
                    // so they are kept in longs.
                    long alit = 0, alig = 0, alib = 0;
                    for (int j = 0; j < step; j++)
                        for (int i = 0; i < step; i++)
                        {
                            Color32 p = from[(y * step + j) * big + x * step + i];
                            int lr = LightOf[p.r], lg = LightOf[p.g], lb = LightOf[p.b];
                            red += lr; green += lg; blue += lb;
                            opaque += p.a; pixelsHit++;
                            alit += lr * p.a; alig += lg * p.a; alib += lb * p.a;
                        }
                    // Weighting by alpha keeps the colours of clear pixels out of the visible
                    // ones. Where a box is wholly clear, the plain mean is used instead.
                    to[y * side + x] = opaque > 0 && !plain
                        ? new Color32(ByteOf[alit / opaque], ByteOf[alig / opaque], ByteOf[alib / opaque], (byte)(opaque / pixelsHit))
                        : new Color32(ByteOf[red / pixelsHit], ByteOf[green / pixelsHit], ByteOf[blue / pixelsHit], (byte)(opaque / pixelsHit));
                }
            return to;
        }

        // How long the smaller copies of the last Load took, and of how many pictures.
        public static double SmallerCopiesMs { get; private set; }
        public static int SmallerCopiesOf { get; private set; }

        // Each byte of a picture's colours as linear light in sixteen bits.
        static ushort[] MakeLightOf()
        {
            var table = new ushort[256];
            for (int i = 0; i < 256; i++)
            {
                double v = i / 255.0;
                // This is the standard sRGB to linear curve, scaled to the full sixteen-bit range.
                table[i] = (ushort)System.Math.Round((v <= 0.04045 ? v / 12.92 : System.Math.Pow((v + 0.055) / 1.055, 2.4)) * (0xffff + 0.0));
            }
            return table;
        }
        // And back: sixteen-bit linear light to a picture's byte.
        static byte[] MakeByteOf()
        {
            var table = new byte[0x10000];
            for (int i = 0; i < 0x10000; i++)
            {
                double v = i / 65535.0;
                // This is the inverse sRGB curve, so ByteOf[LightOf[b]] comes back to b or very
                // close to it.
                table[i] = (byte)System.Math.Round((v <= 0.0031308 ? v * 12.92 : 1.055 * System.Math.Pow(v, 1 / 2.4) - 0.055) * 0xff);
            }
            return table;
        }
        static readonly ushort[] LightOf = MakeLightOf();
        static readonly byte[] ByteOf = MakeByteOf();
        static readonly (string, AudioType)[] SoundKinds = { (".ogg", AudioType.OGGVORBIS), (".wav", AudioType.WAV), (".mp3", AudioType.MPEG) };

        // The share of a picture's pixels whose alpha, scaled, reaches the cutoff.
        static float Covered(Color32[] pixels, float scale)
        {
            int covered = 0;
            float reaches = Cutoff * 255f;
            for (int i = 0; i < pixels.Length; i++) if (pixels[i].a * scale >= reaches) covered++;
            return (float)covered / pixels.Length;
        }
        // A smaller level with its alpha scaled, the scale found by halving, so it keeps the share
        // covered that the full-size picture has.
        static Color32[] Holding(Color32[] level, float covered)
        {
            float weak = 0.25f, strong = 8f;
            // The loop runs 16 halvings of the range 0.25 to 8. The upper bound is the one used, so
            // the level covers at least the full picture's share where the range allows it.
            for (int i = 0; i < 16; i++)
            {
                float mid = (weak + strong) / 2;
                if (Covered(level, mid) < covered) weak = mid; else strong = mid;
            }
            var holding = new Color32[level.Length];
            for (int i = 0; i < level.Length; i++)
            {
                Color32 p = level[i];
                holding[i] = new Color32(p.r, p.g, p.b, (byte)Mathf.Clamp(Mathf.RoundToInt(p.a * strong), 0, 255));
            }
            return holding;
        }

        // The reliefs: one map per face picture at half its size, read from the relief file that
        // ships beside the picture. A face without one stays flat; where no face has one, the stack
        // is a single small flat slice.
        void MakeRelief(List<string> faces, List<BlockShape> kinds, int size)
        {
            var reliefs = new Color32[faces.Count][];
            // Reliefs are half the block size but never smaller than 8. For example, a 16 stack
            // gives 8 and a 512 stack gives 256.
            int side = Mathf.Max(8, size / 2);
            for (int i = 0; i < faces.Count; i++)
                reliefs[i] = kinds[i] == BlockShape.Plant ? null : ReliefOf(faces[i], side);
            HasRelief = Array.Exists(reliefs, r => r != null);
            int layers = HasRelief ? faces.Count + 1 : 1, relief = HasRelief ? side : 4;
            // Relief data is linear, not colour, so it is stored without sRGB conversion.
            Relief = new Texture2DArray(relief, relief, layers, TextureFormat.RGBA32, true, true)
                { name = "Block reliefs", filterMode = FilterMode.Trilinear, anisoLevel = 8, wrapMode = TextureWrapMode.Clamp };
            // Flat: facing straight out, no shine, no metal.
            var anywhere = new Color32[relief * relief];
            // A red and green of 128 encode a facing of straight out (x = y = 0). Blue 0 means no
            // shine and alpha 0 means no metal.
            for (int i = 0; i < anywhere.Length; i++) anywhere[i] = new Color32(128, 128, 0, 0);
            Relief.SetPixels32(anywhere, 0, 0);
            if (HasRelief) for (int i = 0; i < faces.Count; i++) Relief.SetPixels32(reliefs[i] ?? anywhere, i + 1, 0);
            // Nothing reads the reliefs back, so the CPU copy is dropped.
            Relief.Apply(updateMipmaps: true, makeNoLongerReadable: true);
        }
        // A relief map for the picture as it was read: its own file beside the picture, of the
        // picture's size or half of it, or null where there is none to use.
        Color32[] ReliefOf(string name, int side)
        {
            // The relief is only looked for beside the folder the picture itself was read from, so
            // a kit picture takes a kit relief.
            if (!pictures.TryGetValue(name, out Texture2D picture) || !picture || !readFrom.TryGetValue(name, out string folder)) return null;
            string path = Path.Combine(folder, Pictures.PathOf(name, true));
            if (!File.Exists(path)) return null;
            var relief = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            try
            {
                byte[] bytes;
                try { bytes = File.ReadAllBytes(path); }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { return null; }
                if (!relief.LoadImage(bytes)) return null;
                int width = relief.width, height = relief.height;
                // The only sizes accepted are the picture's own size or exactly half of it on both
                // axes. For example, a 64 x 64 picture accepts a 64 x 64 or a 32 x 32 relief.
                if ((width != picture.width || height != picture.height)
                    && (width * 2 != picture.width || height * 2 != picture.height))
                {
                    // Any other size is a mistake, shown flat like one unreadable.
                    Debug.Log($"[Vellevan] the relief of {name} is {width} x {height}, neither its picture's size ({picture.width} x {picture.height}) nor half: shown flat");
                    return null;
                }
                var pixels = relief.GetPixels32();
                var height0 = Resampled(pixels, width, height, side, 0);
                var shine = Resampled(pixels, width, height, side, 1);
                var metal = Resampled(pixels, width, height, side, 2);
                return Facing(height0, shine, metal, side);
            }
            finally { Kill(relief); }
        }
        // One channel of a picture at the output's size, averaged where it shrinks and interpolated
        // where it grows, wrapping at the edges.
        static float[] Resampled(Color32[] from, int w, int h, int side, int channel)
        {
            float At(int x, int y)
            {
                x = (x % w + w) % w; y = (y % h + h) % h;
                Color32 p = from[y * w + x];
                return (channel == 0 ? p.r : channel == 1 ? p.g : p.b) / 255f;
            }
            var to = new float[side * side];
            for (int y = 0; y < side; y++) for (int x = 0; x < side; x++)
            {
                // Shrinking or equal sizes use a box average, and only growing sizes use bilinear
                // interpolation, which wraps like the picture.
                if (w >= side)
                {
                    int from_x = x * w / side, to_x = Mathf.Max(from_x + 1, (x + 1) * w / side);
                    int y0 = y * h / side, y1 = Mathf.Max(y0 + 1, (y + 1) * h / side);
                    float total = 0;
                    for (int j = y0; j < y1; j++) for (int i = from_x; i < to_x; i++) total += At(i, j);
                    to[y * side + x] = total / ((to_x - from_x) * (y1 - y0));
                }
                else
                {
                    float sx = (x + 0.5f) * w / side - 0.5f, sy = (y + 0.5f) * h / side - 0.5f;
                    int x0 = Mathf.FloorToInt(sx), y0 = Mathf.FloorToInt(sy);
                    float tx = sx - x0, ty = sy - y0;
                    to[y * side + x] = Mathf.Lerp(Mathf.Lerp(At(x0, y0), At(x0 + 1, y0), tx), Mathf.Lerp(At(x0, y0 + 1), At(x0 + 1, y0 + 1), tx), ty);
                }
            }
            return to;
        }
        static Color32[] Facing(float[] height, float[] shine, float[] metal, int side)
        {
            // The direction each texel faces, from the height's slopes, in red and green; shine in
            // blue and metal in alpha.
            byte B(float v) => (byte)Mathf.Clamp(Mathf.RoundToInt(v * 255f), 0, 255);
            var pixels = new Color32[side * side];
            // The slope scale grows with the map's side. At side 256 it is 0.0625 x 128 = 8, so a
            // full height step between neighbours tilts the facing steeply.
            float steep = ReliefDepth * side / 2f;
            for (int y = 0; y < side; y++) for (int x = 0; x < side; x++)
            {
                // Neighbours wrap around the edges, matching a tiling face.
                int lx = y * side + (x + side - 1) % side, rx = y * side + (x + 1) % side;
                int uy = (y + side - 1) % side * side + x, dy = (y + 1) % side * side + x;
                float slopeX = (height[rx] - height[lx]) * steep, slopeY = (height[dy] - height[uy]) * steep;
                Vector3 facing = new Vector3(-slopeX, -slopeY, 1).normalized;
                int at = y * side + x;
                pixels[at] = new Color32(
                    (byte)Mathf.Clamp(128 + Mathf.RoundToInt(facing.x * 127f), 1, 255),
                    (byte)Mathf.Clamp(128 + Mathf.RoundToInt(facing.y * 127f), 1, 255),
                    B(shine[at]), B(metal[at]));
            }
            return pixels;
        }
        // What a picture stack costs on the card: about a third more than the base level (the chain
        // halving to almost nothing) for every slice.
        public static long Weight(Texture2DArray t)
        {
            if (!t) return 0;
            long bytes = 0;
            // Every level is counted at 4 bytes per texel. For example, one 512 slice with its
            // full chain comes to 1,398,100 bytes, about 1.33 times the base of 1,048,576.
            for (int w = t.width, h = t.height, level = 0; level < t.mipmapCount; level++, w = Mathf.Max(1, w / 2), h = Mathf.Max(1, h / 2))
                bytes += (long)w * h * 4;
            return bytes * t.depth;
        }
        static Color Mean(Color32[] pixels)
        {
            double red = 0, green = 0, blue = 0;
            int seen = 0;
            foreach (var p in pixels) if (p.a >= 128)
            {
                red += Mathf.GammaToLinearSpace(p.r / 255f); green += Mathf.GammaToLinearSpace(p.g / 255f); blue += Mathf.GammaToLinearSpace(p.b / 255f); seen++;
            }
            return seen > 0 ? new Color((float)(red / seen), (float)(green / seen), (float)(blue / seen)) : new Color(0.5f, 0.5f, 0.5f);
        }
        Color[] means;  // per slice, linear
        public Color MeanTop(int block, BlockDef def)
        {
            int layer = Layer(block, 4);
            // The index to the means is checked, since means is null until Load has run.
            Color was = means != null && layer < means.Length ? means[layer] : new Color(0.5f, 0.5f, 0.5f);
            Color paint = Tint(def); return new Color(was.r * paint.r * 0.97f, was.g * paint.g * 0.97f, was.b * paint.b * 0.97f, 1f);
        }
        public Color MeanSide(int block, BlockDef def)
        {
            int layer = Layer(block, 0);
            Color was = means != null && layer < means.Length ? means[layer] : new Color(0.5f, 0.5f, 0.5f);
            Color paint = Tint(def); return new Color(was.r * paint.r * 0.97f, was.g * paint.g * 0.97f, was.b * paint.b * 0.97f, 1f);
        }
        // The mean of a block's face over its lowest rows, the given share of its height, read from
        // a small level of the stack; the whole face's mean where that cannot be read.
        public Color MeanBand(int block, int face, float fromTop, BlockDef def)
        {
            int layer = Layer(block, face);
            Color paint = Tint(def);
            Color whole = means != null && layer < means.Length ? means[layer] : new Color(0.5f, 0.5f, 0.5f);
            // Slice 0 and a full-height band go straight to the stored mean.
            if (Blocks && fromTop < 0.999f && layer > 0)
            {
                int small = 0, huge = Blocks.width;
                // This takes the first level whose side is 64 or less. For example, 512 gives
                // level 3 at side 64, and a 16 stack stays at level 0.
                while (huge > 64 && small < Blocks.mipmapCount - 1) { huge /= 2; small++; }
                try
                {
                    var level = Blocks.GetPixels32(layer, small);
                    // For example, at side 64 and fromTop = 0.25, 16 rows are read.
                    int rows = Mathf.Clamp(Mathf.CeilToInt(huge * fromTop), 1, huge);
                    var band = new Color32[rows * huge];
                    // This copies the last rows in the level's pixel order.
                    System.Array.Copy(level, (huge - rows) * huge, band, 0, band.Length);
                    whole = Mean(band);
                }
                catch (UnityException) { }
            }
            return new Color(whole.r * paint.r * 0.97f, whole.g * paint.g * 0.97f, whole.b * paint.b * 0.97f, 1f);
        }
        // The slice a block uses on a face (0 where it has no other picture of its own).
        public int Layer(int block, int face)
        {
            if (block < 0 || block >= top.Length) return 0;
            switch (face)
            {
                case 5: return bottom[block];
                case 4: return top[block];
                default: return side[block];
            }
        }

        public AudioClip Sound(string name)
            => name != null && sounds.TryGetValue(name, out AudioClip clip) ? clip : null;
        // How many of the game's sounds were made from their definitions.
        public int Made { get; private set; }
        // Makes the game's defined sounds, each on a worker (up to four minutes of them in all), then
        // reads the sound files that ship in the match's folder.
        public System.Collections.IEnumerator LoadSounds(Definitions defs)
        {
            double was = 0;
            foreach (var definition in defs.Sounds)
            {
                if (sounds.ContainsKey(definition.Name) || definition.Problem() != null) continue;
                was += Synth.Seconds(definition);
                // The time is added before the check, so the sound that would pass 240 seconds is
                // not made, and no later sound is made either.
                if (was > 240) break;
                Task<float[]> making = Task.Run(() => Synth.Render(definition));
                while (!making.IsCompleted) yield return null;
                // Dispose sets Blocks to null, which ends the coroutine instead of adding clips to
                // a released match.
                if (Blocks == null) yield break;  // the match was left meanwhile
                if (making.IsFaulted)
                {
                    Debug.Log($"[Vellevan] the level's sound {definition.Name} could not be made: {making.Exception?.GetBaseException().Message}");
                    continue;
                }
                float[] samples = making.Result;
                // The clips are made mono at 32000 samples a second, and each sample count is its
                // length.
                AudioClip clip = AudioClip.Create("made_" + definition.Name, samples.Length, 1, 32000, false);
                clip.SetData(samples, 0);
                sounds[definition.Name] = clip;
                Made++;
            }
            if (Folder == null) yield break;
            foreach (string name in defs.OwnSounds)
            {
                if (!Pictures.IsAnyName(name) || sounds.ContainsKey(name)) continue;
                foreach ((string ending, AudioType type) in SoundKinds)
                {
                    string path = Path.Combine(Folder, Pictures.SoundPathOf(name, ending));
                    if (!File.Exists(path)) continue;
                    // The local file is read through a file URI so the engine can decode it as
                    // audio.
                    using var request = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, type);
                    yield return request.SendWebRequest();
                    if (Blocks == null) yield break;  // left while reading
                    AudioClip clip = request.result == UnityWebRequest.Result.Success ? DownloadHandlerAudioClip.GetContent(request) : null;
                    if (clip) { clip.name = "own_" + name; sounds[name] = clip; }
                    else Debug.Log($"[Vellevan] the level's sound {name}{ending} could not be read: {request.error}");
                    // Only the first file found for a name is tried. If it fails to load, the
                    // other endings are not tried.
                    break;
                }
            }
        }

        // A block's tint as a linear colour, white where it has none.
        public static Color Tint(BlockDef def)
            => def.Tint == 0xffffff ? Color.white : new Color(((def.Tint >> 16) & 255) / 255f, ((def.Tint >> 8) & 255) / 255f, (def.Tint & 255) / 255f).linear;


        // The step sound a material uses: snow steps like sand, leaves softly, others as themselves.
        public static string Step(string material)
            => material == "snow" ? "sand" : material == "leaves" ? "soft" : material;

        // --- Housekeeping ----------------------------------------------------

        // Release everything made for this match (its textures, materials and sounds), so a run
        // does not hold on to the level it left.
        static void Kill(UnityEngine.Object o) { if (Application.isPlaying) UnityEngine.Object.Destroy(o); else UnityEngine.Object.DestroyImmediate(o); }
        public void Dispose()
        {
            foreach (var picture in pictures.Values) if (picture) Kill(picture);
            pictures.Clear();
            foreach (var clip in sounds.Values) if (clip) Kill(clip);
            sounds.Clear();
            if (Blocks) Kill(Blocks);
            if (Relief) Kill(Relief);
            if (material) Kill(material);
            if (plants) Kill(plants);
            if (leaves) Kill(leaves);
            if (liquid) Kill(liquid);
            if (glass != null) foreach (var m in glass) if (m) Kill(m);
            // The fields are cleared so the material getters make nothing from released textures,
            // and so running coroutines can tell the match was left.
            Blocks = null; Relief = null; material = null; plants = null; leaves = null; liquid = null; glass = null;
        }

        // This match's materials, made once from the shared one with this match's picture stacks.
        Material material, plants, leaves, liquid;
        Material[] glass;
        public Material Material(Material shared)
        {
            if (!material && shared)
            {
                material = new Material(shared) { name = "Blocks of this match" };
                material.SetTexture("_Tex", Blocks);
                material.SetTexture("_Relief", Relief);
                material.SetFloat("_HasRelief", HasRelief ? 1 : 0);
            }
            return material;
        }
        public Material Plants(Material shared)
        {
            // Each derived material is copied from this match's block material, so it inherits its
            // picture stacks.
            if (!plants && Material(shared))
            {
                plants = new Material(Material(shared)) { name = "Plants of this match" };
                plants.EnableKeyword("_VELLEVAN_CUT");
                plants.SetFloat("_Plant", 1);
                plants.SetFloat("_Cutoff", Cutoff);
                plants.SetFloat("_Cull", (float)UnityEngine.Rendering.CullMode.Off);  // thin sides seen from behind as well
                // 2450 is the alpha-tested queue, after opaque blocks and before transparent ones.
                plants.renderQueue = 2450;
            }
            return plants;
        }
        public Material Leaves(Material shared)
        {
            if (!leaves && Material(shared))
            {
                leaves = new Material(Material(shared)) { name = "Leaves of this match" };
                leaves.EnableKeyword("_VELLEVAN_CUT");
                leaves.SetFloat("_Leaves", 1);
                leaves.SetFloat("_Cutoff", Cutoff);
                leaves.renderQueue = 2450;  // like the plants
            }
            return leaves;
        }
        // A glass block's materials: [0] cut out at the picture's clear spaces, [1] blended over
        // what is behind it, writing no depth and casting no shadow.
        public Material[] Glass(Material shared)
        {
            if (glass == null && Material(shared))
            {
                var seeThrough = new Material(Material(shared)) { name = "Glass of this match" };
                seeThrough.EnableKeyword("_VELLEVAN_CUT");
                seeThrough.SetFloat("_Cutoff", Cutoff);
                seeThrough.renderQueue = 2450;
                var through = new Material(Material(shared)) { name = "Glass seen through, of this match" };
                through.EnableKeyword("_VELLEVAN_CLEAR");
                through.SetFloat("_Cutoff", Cutoff);
                through.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
                through.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                // Writing no depth lets what lies behind show through, and it is why this material
                // is drawn in the transparent queue.
                through.SetFloat("_ZWrite", 0f);
                through.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
                through.SetOverrideTag("RenderType", "Transparent");
                foreach (string pass in new[] { "ShadowCaster", "DepthOnly", "DepthNormals" })
                    through.SetShaderPassEnabled(pass, false);
                glass = new[] { seeThrough, through };
            }
            return glass;
        }
        // A liquid block's material: the liquid shader's own, with this match's pictures.
        public Material Liquid(Material shared)
        {
            // The liquid material is only made once the stack exists. The shared material is not
            // used for it.
            if (!liquid && Blocks)
            {
                Shader shader = Shader.Find("Vellevan/Liquid");
                // Where the shader is not built in, liquids get no material at all.
                if (!shader) return null;
                liquid = new Material(shader) { name = "Liquids of this match" };
                liquid.SetTexture("_Tex", Blocks);
                // Drawn with the transparent ones, after everything under and around it.
                liquid.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
            }
            return liquid;
        }
        public Material[] For(BlockDef def, Material shared)
            => def.Shape == BlockShape.Plant ? new[] { Plants(shared) }
             : def.Shape == BlockShape.Glass ? Glass(shared)
             : new[] { Material(shared) };
    }
}
