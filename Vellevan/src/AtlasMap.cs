using System;
using System.Threading.Tasks;
using Vellevan.Core;
using Vellevan.Net;
using UnityEngine;

namespace Vellevan
{
    /// The country drawn as a map: a land picture, its pixels made off the
    /// main thread and taken in as a texture once ready, and a fog picture
    /// over it that darkens toward ink what was not seen, rebuilt only
    /// where the seen regions changed.
    public sealed class AtlasMap : IDisposable
    {
        /// The country's longest side drawn as a picture, in pixels.
        public const int MostSide = 512;

        /// The fog's longest side, in cells.
        public const int MostFogSide = 1024;

        /// Fog pixels per cell at most.
        public const int MostFine = 4;

        /// <summary>
        /// The height-step multiplier used in the shading.
        /// </summary>
        public const float Relief = 2.5f;

        public readonly int SizeX, SizeZ;

        /// The land's blocks per pixel, the fog's scale per cell, and the
        /// fog's fine pixels to a cell.
        public int Step { get; private set; }
        public int FogStep { get; private set; }
        public int Fine { get; private set; }

        /// The fog picture: clear where seen, clouded and inked where not.
        public Texture2D Fog { get; private set; }

        /// Whether the land picture is built.
        public bool Ready { get; private set; }

        readonly AtlasDef def;
        Task<Color32[]> making;
        int width, height, fogChanges;
        /// <summary>
        /// Volatile so that the background land task sees Dispose's write and gives up.
        /// </summary>
        volatile bool disposed;   // read by the land task
        float[] cells;
        Color32[] fogPixels;
        int cellsX, cellsZ;

        public Texture2D Land { get; private set; }

        /// Starts the land: the level's own picture where the atlas names
        /// one, else the blocks read off the main thread.
        public AtlasMap(GameClient client, LevelArt art)
        {
            def = client.Defs.Atlas;
            var world = client.World;
            SizeX = world.SizeX; SizeZ = world.SizeZ;
            Step = System.Math.Max(1, (System.Math.Max(SizeX, SizeZ) + MostSide - 1) / MostSide);
            width = (SizeX + Step - 1) / Step; height = (SizeZ + Step - 1) / Step;
            var picture = def.Look == AtlasLook.Picture ? art?.Picture(def.Picture) : null;
            if (picture != null) { Land = picture; Ready = true; return; }
            var blocks = client.Defs.Blocks;
            var colours = new Color[blocks.Count];
            for (int k = 0; k < colours.Length; k++) colours[k] = art != null ? art.MeanTop(k, blocks[k]) : Color.gray;
            making = Task.Run(() => disposed ? null : FromBlocks(world, colours));
        }

        /// Takes the land in once its task is done, and redraws the fog
        /// when the client's seen map changed.
        public void Update(GameClient client)
        {
            if (!Ready && making != null && making.IsCompleted)
            {
                // A faulted or empty task only logs a warning, and Ready stays false for good once
                // making is cleared.
                if (making.Status == TaskStatus.RanToCompletion && making.Result != null) Take(making.Result);
                else UnityEngine.Debug.LogWarning("[Vellevan] the atlas's land could not be drawn: "
                    + making.Exception?.GetBaseException().Message);
                making = null;
            }
            // A map with Clearly fog never builds the fog, so Fog stays null.
            if (def.Fog == AtlasFog.None) return;
            // Skips the redraw while the seen count has not changed; a null Fog always forces the
            // first draw.
            if (client.AtlasChanges == fogChanges && Fog != null) return;
            fogChanges = client.AtlasChanges;
            DrawFog(client.AtlasSeen);
        }

        // Builds the land texture on the main thread from the task's pixels.
        void Take(Color32[] land)
        {
            // Texture2D is made here, on the main thread, because Unity textures cannot be built
            // on the worker.
            if (disposed || land == null) return;
            var t = new Texture2D(width, height, TextureFormat.RGBA32, false);
            t.name = "Atlas land";
            t.filterMode = FilterMode.Bilinear;
            t.wrapMode = TextureWrapMode.Clamp;
            Land = t;
            Land.SetPixels32(land);
            Land.Apply(false, false);
            Ready = true;
        }

        void DrawFog(AtlasSeen seen)
        {
            int regionsX = Atlas.AreasAcross(SizeX), regionsZ = Atlas.AreasAcross(SizeZ);
            // Square cells, FogStep a side, as many fine pixels a cell as
            // fit.
            FogStep = System.Math.Max(1, (System.Math.Max(regionsX, regionsZ) + MostFogSide - 1) / MostFogSide);
            int fogX = System.Math.Max(1, (regionsX + FogStep - 1) / FogStep);
            int fogZ = System.Math.Max(1, (regionsZ + FogStep - 1) / FogStep);
            // Fine fills up to 1024 pixels, capped at 4; with 300 cells it is min(4, 3) = 3,
            // giving 900 pixels.
            Fine = System.Math.Max(1, System.Math.Min(4, MostFogSide / System.Math.Max(fogX, fogZ)));
            int fineX = fogX * Fine, fineZ = fogZ * Fine;
            // A full rebuild when every region changed, or on the first draw, or when the size or
            // the cells changed.
            bool rebuildAll = seen.AllTouched || Fog == null || Fog.width != fineX || Fog.height != fineZ || cells == null;
            if (Fog == null || Fog.width != fineX || Fog.height != fineZ)
            {
                if (Fog != null) UnityEngine.Object.Destroy(Fog);
                var t = new Texture2D(fineX, fineZ, TextureFormat.RGBA32, false);
                t.name = "Atlas fog";
                t.filterMode = FilterMode.Bilinear;
                t.wrapMode = TextureWrapMode.Clamp;
                Fog = t;
            }
            if (rebuildAll)
            {
                cellsX = fogX; cellsZ = fogZ;
                cells = new float[fogX * fogZ];
                fogPixels = new Color32[fineX * fineZ];
                foreach (var key in seen.Regions.Keys) Cells(seen, key);
                Pixels(0, 0, fogX - 1, fogZ - 1);
            }
            else
            {
                foreach (var key in seen.Touched)
                {
                    // The region's cells, padded by one cell so the blend
                    // reaches its edge.
                    int cx0 = (Atlas.RegionX(key) << 4) / FogStep;
                    int cz0 = (Atlas.RegionZ(key) << 4) / FogStep;
                    int cx1 = (Atlas.RegionX(key) + 1 << 4) / FogStep;
                    int cz1 = (Atlas.RegionZ(key) + 1 << 4) / FogStep;
                    Cells(seen, key);
                    // Bilinear samples reach one cell beyond, so the padding repaints the pixels
                    // that blend across the edge.
                    Pixels(cx0 - 1, cz0 - 1, cx1 + 1, cz1 + 1);
                }
            }
            // Touched and AllTouched are cleared here, so the next update redraws only newer
            // changes.
            seen.Touched.Clear();
            seen.AllTouched = false;
            Fog.SetPixels32(fogPixels);
            Fog.Apply(false, false);
        }

        void Cells(AtlasSeen seen, long key)
        {
            int x0 = Atlas.RegionX(key) << 4, z0 = Atlas.RegionZ(key) << 4;
            int gx0 = x0 / FogStep, gz0 = z0 / FogStep;
            int gx1 = (x0 + 16 - 1) / FogStep, gz1 = (z0 + 16 - 1) / FogStep;
            // The seen share of a cell: with FogStep 2, 3 of 4 seen gives 0.75.
            float frac = 1f / (FogStep * (float)FogStep);
            // Cells past the fog grid's edge are skipped.
            for (int cz = gz0; cz <= gz1 && cz < cellsZ; cz++)
                for (int cx = gx0; cx <= gx1 && cx < cellsX; cx++)
                {
                    int n = 0;
                    for (int j = 0; j < FogStep; j++)
                        for (int i = 0; i < FogStep; i++)
                            if (seen.Seen(cx * FogStep + i, cz * FogStep + j)) n++;
                    cells[cx + cz * cellsX] = Mathf.Min(1f, n * frac);
                }
        }

        /// <summary>
        /// Clamped at the edges, so samples outside the grid repeat the border cell.
        /// </summary>
        float Cell(int cx, int cz) => cells[Mathf.Clamp(cx, 0, cellsX - 1) + Mathf.Clamp(cz, 0, cellsZ - 1) * cellsX];

        // Paints the fog pixels from bilinear samples of the cells.
        void Pixels(int x0, int z0, int x1, int z1)
        {
            int px = cellsX * Fine;
            x0 = System.Math.Max(0, x0); z0 = System.Math.Max(0, z0);
            x1 = System.Math.Min(cellsX - 1, x1); z1 = System.Math.Min(cellsZ - 1, z1);
            for (int py = z0 * Fine; py < (z1 + 1) * Fine; py++)
                for (int qx = x0 * Fine; qx < (x1 + 1) * Fine; qx++)
                {
                    // Pixel centres in cell space, offset by half a cell; with Fine 4, pixel 0
                    // maps to -0.375.
                    float fx = (qx + 0.5f) / Fine - 0.5f, fz = (py + 0.5f) / Fine - 0.5f;
                    int ix = Mathf.FloorToInt(fx), iz = Mathf.FloorToInt(fz);
                    float tx = fx - ix, tz = fz - iz;
                    float seen = Mathf.Lerp(Mathf.Lerp(Cell(ix, iz), Cell(ix + 1, iz), tx), Mathf.Lerp(Cell(ix, iz + 1), Cell(ix + 1, iz + 1), tx), tz);
                    // Clear while most is seen, dense where the map is
                    // mostly unseen.
                    float cloud = 0.97f * (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.25f, 0.6f, seen)));
                    if (cloud < 0.01f) { fogPixels[qx + py * px] = default; continue; }
                    // An ink band along the edge of what was seen, grained.
                    float ink = Mathf.Clamp01(1f - Mathf.Abs(seen - 0.3f) / 0.14f);
                    float noise = 1f + 0.035f * Grain(qx, py) + 0.05f * Smooth(qx / (Fine * 3f), py / (Fine * 3f));
                    Color c = Color.Lerp(Parchment, Ink, 0.45f * ink) * noise;
                    c.a = Mathf.Max(cloud, 0.9f * ink);
                    fogPixels[qx + py * px] = c;
                }
        }

        // Hashed pseudo-noise in -1..1.
        static float Grain(int x, int z)
        {
            // Odd multipliers and xor shifts mix the coordinates; the low 10 bits map 0..1023 to
            // -1..1.
            int a = x * 374761393 + z * 668265263;
            int b = (a ^ (int)((uint)a >> 13)) * 1274126177;
            return ((b ^ (int)((uint)b >> 16)) & 1023) / 511.5f - 1f;
        }

        // The grain smoothly blended between whole points.
        static float Smooth(float x, float z)
        {
            int ix = Mathf.FloorToInt(x), iz = Mathf.FloorToInt(z);
            float tx = x - ix, tz = z - iz;
            // Smoothstep weights give the blend a zero slope at the whole points, so there are no
            // creases.
            tx = tx * tx * (3f - 2f * tx);
            tz = tz * tz * (3f - 2f * tz);
            return Mathf.Lerp(Mathf.Lerp(Grain(ix, iz), Grain(ix + 1, iz), tx), Mathf.Lerp(Grain(ix, iz + 1), Grain(ix + 1, iz + 1), tx), tz);
        }

        // A slope's brightness under light from the north-west.
        static float Shade(float hx, float hz)
        {
            var normal = new Vector3(-hx, 1f, -hz).normalized;
            var light = new Vector3(-0.6f, 0.75f, 0.6f).normalized;
            // Clamped to 0.55..1.2, so steep slopes never go black and lit ones brighten by at
            // most 20%.
            return Mathf.Clamp(0.45f + 0.75f * Vector3.Dot(normal, light), 0.55f, 1.2f);
        }

        // The land read block by block: each pixel the colour of the top
        // solid block at its centre, shaded by the height steps to its
        // neighbours and grained.
        Color32[] FromBlocks(World world, Color[] colours)
        {
            int fw = width, fh = height, step = Step;
            var h = new int[fw * fh];
            var top = new ushort[fw * fh];
            for (int j = 0; j < fh; j++)
                for (int i = 0; i < fw; i++)
                {
                    // Each pixel reads the block at the centre of its step square, clamped to the
                    // world's edge.
                    int x = System.Math.Min(world.SizeX - 1, i * step + step / 2);
                    int z = System.Math.Min(world.SizeZ - 1, j * step + step / 2);
                    int y = world.HighestSolid(x, z);
                    h[i + j * fw] = y;
                    top[i + j * fw] = y >= 0 ? world.Get(x, y, z) : (ushort)0;
                }
            var px = new Color32[fw * fh];
            for (int j = 0; j < fh; j++)
                for (int i = 0; i < fw; i++)
                {
                    int n = i + j * fw;
                    int hh = h[n];
                    // A column with no solid block is drawn fully transparent.
                    if (hh < 0) { px[n] = new Color32(0, 0, 0, 0); continue; }
                    // Slopes toward the west and south neighbours; at the picture's border a
                    // missing neighbour counts as level.
                    int hw = i > 0 ? h[n - 1] : hh, hn = j + 1 < fh ? h[n + fw] : hh;
                    // A block id with no colour in the table is drawn grey.
                    var c = top[n] < colours.Length ? colours[top[n]] : Color.grey;
                    c *= Shade((hh - hw) / (float)step * 1.5f, (hn - hh) / (float)step * 1.5f);
                    c *= 1f + 0.03f * Grain(i, j);
                    c.a = 1f;
                    px[n] = c;
                }
            return px;
        }

        /// Releases the land and fog textures; a land task still running
        /// gives up.
        public void Dispose()
        {
            disposed = true;
            // Only the land texture this map built.
            if (Land != null && Land.name == "Atlas land")
                UnityEngine.Object.Destroy(Land);
            if (Fog != null)
                UnityEngine.Object.Destroy(Fog);
        }

        public static readonly Color Parchment = new Color(0.86f, 0.79f, 0.63f);
        public static readonly Color Ink = new Color(0.24f, 0.18f, 0.12f);
        public static readonly Color Table = new Color(0.25f, 0.18f, 0.12f);
    }
}
