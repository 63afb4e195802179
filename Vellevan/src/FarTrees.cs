/*
 * Draws distant trees as GPU instances without building their blocks: each growing rule gets two
 * box meshes, a layered one for the middle distance and a merged one for the far distance. Update,
 * called once a frame, collects finished tiles, queues the nearest missing tiles on worker tasks
 * (MakeTile), and at most every quarter second runs Gather. Gather splits tiles in reach into the
 * two passes, sorts each pass into angular slices around the eye, and uploads them as pairs of
 * Vector4s per tree. DrawFor runs before each game or scene camera renders and issues one
 * instanced draw per run of visible slices. The tiles, slices and buffers it reads are written
 * only by Update on the main thread; worker tasks only read terrain and fill their own arrays.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Vellevan.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace Vellevan
{
    // The forest you see instead of drawing it. Every tile's trees are one
    // line each in a buffer in GPU memory; one call per kind of tree then
    // draws all of them in the tile.
    //
    // The trees cast and receive no shadows, and are drawn only for the
    // cameras that render them.
    public sealed class FarTrees : IDisposable
    {
        /// <summary>
        /// Side of a square tile in world cells; tile keys are positions divided by this and
        /// floored, so x = 300 lies in tile 2.
        /// </summary>
        public const int Tile = 128;

        /// <summary>
        /// The middle pass is drawn out to MidReach + Tile (728 m), while only tiles whose nearest
        /// point is within Reach are made, gathered, or drawn by the far pass.
        /// </summary>
        public const float MidReach = 600f;
        public const float Reach = 1500f;
        /// <summary>
        /// Sent as the first two parts of _Fade; tiles nearer than FadeTo go into the middle pass.
        /// </summary>
        private const float FadeFrom = 660f;
        private const float FadeTo = 720f;

        // The far pass fades away over this many metres from its outer edge.
        public const float FadeOut = 300f;

        private readonly Terrain terrain;
        private readonly int sizeX;
        private readonly int sizeZ;
        /// <summary>
        /// The terrain's height seed, shared by the model trees and every per-tree hash, so their
        /// shapes and ratios agree.
        /// </summary>
        private readonly uint seed;

        // One entry for each way of growing a tree: each kind of tree, and
        // each pattern of bricks.
        private readonly List<int> rules = new List<int>();
        /// <summary>
        /// For tree rules, the shape the meshes were grown from; each tree's second vector is its
        /// own shape divided by this one.
        /// </summary>
        private readonly TreeKind.Shape[] models;
        private readonly Mesh[] mid;
        private readonly Mesh[] far;
        private readonly Material material;
        /// <summary>
        /// One buffer per rule, replaced only when too small, holding two Vector4s per tree sorted
        /// by slice.
        /// </summary>
        private readonly GraphicsBuffer[] midBuffers;
        private readonly GraphicsBuffer[] farBuffers;
        /// <summary>
        /// Counts are in trees, which is half the number of vectors uploaded.
        /// </summary>
        private readonly int[] midCounts;
        private readonly int[] farCounts;
        private readonly MaterialPropertyBlock[] midProps;
        private readonly MaterialPropertyBlock[] farProps;

        /// <summary>
        /// Finished tiles: for each tile key, one array per rule of tree vector pairs.
        /// </summary>
        private readonly Dictionary<Vector2Int, Vector4[][]> tiles = new Dictionary<Vector2Int, Vector4[][]>();
        /// <summary>
        /// Tiles being made on worker tasks; a key is never in both this and tiles at once.
        /// </summary>
        private readonly Dictionary<Vector2Int, Task<Vector4[][]>> making = new Dictionary<Vector2Int, Task<Vector4[][]>>();

        // Sorted by direction from the eye: sixteen slices, each tree
        // written into its slice at gather time. The camera then hands the
        // shader only the slices that overlap its field of view.
        private const int Slices = 16;
        /// <summary>
        /// Scratch slice index per tree, grown to a power of two and reused by every BySlice call.
        /// </summary>
        private byte[] sliceOf = new byte[0];
        /// <summary>
        /// Slices + 1 entries per rule: entry s is the first tree of slice s, and the last entry is
        /// the tree count.
        /// </summary>
        private readonly int[][] midSlices;
        private readonly int[][] farSlices;

        // One property block for each run of slices a pass can draw.
        private readonly MaterialPropertyBlock[][] midRuns;
        private readonly MaterialPropertyBlock[][] farRuns;
        private static readonly int StartId = Shader.PropertyToID("_TreeStart");

        /// <summary>
        /// Trees submitted in the last camera's draws; a tree in both passes counts twice.
        /// </summary>
        public int DrawnLast { get; private set; }
        /// <summary>
        /// Trees in tiles within Reach at the last gather, each counted once.
        /// </summary>
        public int Shown { get; private set; }

        /// <summary>
        /// Where the current slices were sorted from; InView widens or gives up on culling as the
        /// camera moves away from it.
        /// </summary>
        private Vector3 gatheredAt;
        private readonly List<Vector4>[] midGathered;
        private readonly List<Vector4>[] farGathered;
        private Vector4[][] midSorted;
        private Vector4[][] farSorted;
        /// <summary>
        /// Set when a tile arrives or the eye enters a new tile, and cleared when Gather runs.
        /// </summary>
        private bool changed;
        private float nextGather;
        /// <summary>
        /// Scratch write positions for the counting sort in BySlice.
        /// </summary>
        private readonly int[] placeOf = new int[Slices];

        /// <summary>
        /// Starts at a key no real tile has, so the first Update always counts as a move.
        /// </summary>
        private Vector2Int lastTile = new Vector2Int(int.MinValue, int.MinValue);
        /// <summary>
        /// Also read by worker tasks, which stop and return null once it is set.
        /// </summary>
        private bool disposed;
        /// <summary>
        /// Tiles in reach not yet made or queued, or 1 while every worker is busy; it keeps Settled
        /// false.
        /// </summary>
        private int pendingNear;
        /// <summary>
        /// At most this many tiles are in flight; half the cores, but between 2 and 8.
        /// </summary>
        private static readonly int Workers = Mathf.Clamp(SystemInfo.processorCount / 2, 2, 8);
        private static readonly int TreesId = Shader.PropertyToID("_Trees");
        private static readonly int InnerId = Shader.PropertyToID("_Inner");
        private static readonly int OuterId = Shader.PropertyToID("_Outer");
        private static readonly int FadeId = Shader.PropertyToID("_Fade");
        private static readonly int ModelId = Shader.PropertyToID("_Model");

        // Time spent making tiles, summed over all worker threads.
        public static long TileTicks;
        /// <summary>
        /// Incremented once per tile made, whether or not it finished; shared by every instance.
        /// </summary>
        public static long TilesMade;

        /// <summary>
        /// False when no rule can grow a tree here or the shader was not found; Update and drawing
        /// then do nothing.
        /// </summary>
        public bool Any { get { return rules.Count > 0 && material != null; } }
        /// <summary>
        /// Also false while a gather waits for its quarter-second slot or while tiles in reach are
        /// still waiting for a free worker.
        /// </summary>
        public bool Settled
        {
            // Nothing in flight.
            get { return making.Count == 0 && !changed && pendingNear == 0; }
        }

        public int Tiles { get { return tiles.Count; } }
        /// <summary>
        /// Chooses the rules to draw, builds each one's two meshes, and creates the material.
        /// Per-rule arrays all share the index i into rules, not into terrain.Grows.
        /// </summary>
        public FarTrees(World world, Terrain terrain, LevelArt art)
        {
            this.terrain = terrain;
            sizeX = world.SizeX;
            sizeZ = world.SizeZ;
            seed = terrain.Height.Seed;
            // A rule counts only if it grows at all (OneIn above zero) and has either a tree kind
            // or a non-empty block pattern.
            for (int i = 0; i < terrain.Grows.Count; i++)
            {
                GrowRule rule = terrain.Grows[i];

                if (rule.OneIn > 0 && (rule.Tree != null || (rule.Pattern != null && rule.Pattern.Length > 0))) rules.Add(i);
            }

            int count = rules.Count;
            models = new TreeKind.Shape[count];
            mid = new Mesh[count];
            far = new Mesh[count];
            midBuffers = new GraphicsBuffer[count];
            farBuffers = new GraphicsBuffer[count];
            midCounts = new int[count];
            farCounts = new int[count];
            midProps = new MaterialPropertyBlock[count];
            farProps = new MaterialPropertyBlock[count];
            midSlices = new int[count][];
            farSlices = new int[count][];
            midRuns = new MaterialPropertyBlock[count][];
            farRuns = new MaterialPropertyBlock[count][];
            midGathered = new List<Vector4>[count];
            farGathered = new List<Vector4>[count];
            midSorted = new Vector4[count][];
            farSorted = new Vector4[count][];
            for (int i = 0; i < count; i++)
            {
                midSlices[i] = new int[Slices + 1];
                farSlices[i] = new int[Slices + 1];
                midGathered[i] = new List<Vector4>();
                farGathered[i] = new List<Vector4>();
                midSorted[i] = new Vector4[0];
                farSorted[i] = new Vector4[0];
                // Nine property blocks per pass, enough for the most runs Draw can issue.
                midRuns[i] = new MaterialPropertyBlock[9];
                farRuns[i] = new MaterialPropertyBlock[9];
                for (int j = 0; j < midRuns[i].Length; j++)
                {
                    midRuns[i][j] = new MaterialPropertyBlock();
                    farRuns[i][j] = new MaterialPropertyBlock();
                }
            }

            List<BlockDef> defs = world.Defs.Blocks;
            for (int i = 0; i < count; i++)
            {
                GrowRule rule = terrain.Grows[rules[i]];

                MapRecipe.CellValue[] pattern = rule.Pattern;
                // A tree rule has no fixed pattern, so one average tree is grown once at (0, 0)
                // and its cells stand in for the pattern.
                if (rule.Tree != null)
                {
                    // Drawn at its average height and width, with the fewest
                    // branches.
                    TreeKind kind = rule.Tree;
                    TreeKind shape = new TreeKind
                    {
                        Name = kind.Name,
                        Trunk = kind.Trunk,
                        Leaves = kind.Leaves,
                        Crown = kind.Crown,
                        CrownFormula = kind.CrownFormula,
                        CrownText = kind.CrownText,
                        HeightMin = (kind.HeightMin + kind.HeightMax) / 2,
                        HeightMax = (kind.HeightMin + kind.HeightMax) / 2,
                        WidthMin = (kind.WidthMin + kind.WidthMax) / 2,
                        WidthMax = (kind.WidthMin + kind.WidthMax) / 2,
                        BranchesMin = kind.BranchesMin,
                        BranchesMax = kind.BranchesMin,
                        Thick = kind.Thick
                    };
                    var cells = new List<MapRecipe.CellValue>();
                    shape.Grow(seed, 0, 0, rules[i], cells);
                    // ShapeAt is given the same seed, position and rule as Grow, so the recorded
                    // model matches the grown cells.
                    models[i] = shape.ShapeAt(seed, 0, 0, rules[i]);
                    pattern = cells.ToArray();
                }

                // Both passes come from the same cells and tints: the middle mesh follows each
                // level's outline, the far mesh is one box per kind.
                mid[i] = Layers(pattern, (k, f) => LayerOf(defs, art, k, f), k => TintOf(defs, k), false);
                far[i] = Layers(pattern, (k, f) => LayerOf(defs, art, k, f), k => TintOf(defs, k), true);
                midProps[i] = new MaterialPropertyBlock();
                farProps[i] = new MaterialPropertyBlock();
            }

            Shader shader = Shader.Find("Vellevan/FarTrees");
            // Without the shader there is no material, Any is false, and the class never draws or
            // makes tiles.
            material = shader == null ? null : new Material(shader) { name = "Far trees" };
            if (material != null && art != null && art.Blocks) material.SetTexture("_Tex", art.Blocks);

            // Only subscribed when something can be drawn; Dispose removes the handler.
            if (Any) RenderPipelineManager.beginCameraRendering += DrawFor;
        }

        /// <summary>
        /// Gives texture layer 0 when there is no art or the kind is outside the block list.
        /// </summary>
        private static int LayerOf(List<BlockDef> defs, LevelArt art, ushort kind, int face)
        {
            if (art == null || kind >= defs.Count) return 0;
            return art.Layer(kind, face);
        }

        /// <summary>
        /// Kinds outside the block list are drawn untinted white.
        /// </summary>
        private static Color TintOf(List<BlockDef> defs, ushort kind)
        {
            if (kind >= defs.Count) return Color.white;
            return LevelArt.Tint(defs[kind]);
        }

        // One box per run of equal layers, or with merged one box per kind
        // of block.
        private static Mesh Layers(MapRecipe.CellValue[] pattern, Func<ushort, int, int> layerOf, Func<ushort, Color> tintOf, bool merged)
        {
            // Groups the pattern's cells by block kind; empty cells (kind 0) are left out.
            var byKind = new Dictionary<ushort, List<MapRecipe.CellValue>>();
            foreach (MapRecipe.CellValue cell in pattern)
            {
                ushort k = BlockValue.Kind(cell.Value);
                if (k == 0) continue;
                if (!byKind.TryGetValue(k, out List<MapRecipe.CellValue> cells)) byKind[k] = cells = new List<MapRecipe.CellValue>();
                cells.Add(cell);
            }

            // The wood is whichever kind fills the most of the grid.
            ushort wood = 0;
            int most = -1;
            foreach (KeyValuePair<ushort, List<MapRecipe.CellValue>> k in byKind)
            {
                // Ties keep the kind enumerated first, since only a strictly larger count replaces
                // it.
                if (k.Value.Count > most) { most = k.Value.Count; wood = k.Key; }
            }
            int lowest = int.MaxValue;
            // Needs at least one non-empty cell, so that the wood kind has an entry.
            foreach (MapRecipe.CellValue cell in byKind[wood]) lowest = Math.Min(lowest, cell.Y);

            var boxes = new List<(Vector3 min, Vector3 max, ushort kind)>();
            foreach (KeyValuePair<ushort, List<MapRecipe.CellValue>> item in byKind)
            {
                // Other kinds only count below the lowest wood.
                bool the_wood = item.Key == wood;
                // For each level Y, the smallest and largest X and Z of this kind's cells, kept in
                // ascending Y.
                var rows = new SortedDictionary<int, (int, int, int, int)>();
                foreach (MapRecipe.CellValue cell in item.Value)
                {
                    if (!the_wood && cell.Y >= lowest) continue;
                    if (rows.TryGetValue(cell.Y, out (int a, int b, int d, int e) r)) rows[cell.Y] = (Math.Min(r.a, cell.X), Math.Max(r.b, cell.X), Math.Min(r.d, cell.Z), Math.Max(r.e, cell.Z));
                    else rows[cell.Y] = (cell.X, cell.X, cell.Z, cell.Z);
                }
                // A kind whose cells all lie at or above the lowest wood gives no box.
                if (rows.Count == 0) continue;

                if (merged)
                {
                    // The merged form takes the bounding box of every level of this kind.
                    int low = int.MaxValue, high = int.MinValue, west = int.MaxValue, east = int.MinValue, north = int.MaxValue, south = int.MinValue;
                    foreach (KeyValuePair<int, (int a, int b, int d, int e)> row in rows)
                    {
                        int y = row.Key;
                        (int a, int b, int d, int e) r = row.Value;
                        low = Math.Min(low, y);
                        high = Math.Max(high, y);
                        west = Math.Min(west, r.a);
                        east = Math.Max(east, r.b);
                        north = Math.Min(north, r.d);
                        south = Math.Max(south, r.e);
                    }
                    // Wood at least two blocks wide is inset by half a block.
                    float inset = the_wood && east - west >= 2 ? 0.5f : 0f;
                    // Cells are whole blocks, so the far edge is one past the largest index; wood
                    // spanning X 0 to 4 gives a box from 0.5 to 4.5.
                    boxes.Add((new Vector3(west + inset, low, north + inset), new Vector3(east + 1 - inset, high + 1, south + 1 - inset), item.Key));
                    continue;
                }

                // int.MinValue marks that no run has started yet.
                int run = int.MinValue;
                int runBottom = int.MinValue;
                (int west, int east, int north, int south) box = default;
                foreach (KeyValuePair<int, (int a, int b, int d, int e)> row in rows)
                {
                    int y = row.Key;
                    (int a, int b, int d, int e) r = row.Value;
                    // A level extends the run only if it is directly above the run's top and has
                    // the same outline. Levels 3, 4 and 5 at (0, 0, 0, 0) make one box from y 3 to
                    // 6, and a wider level 6 starts a new box.
                    if (run != int.MinValue && y == runBottom + 1 && r.Equals(box)) { runBottom = y; continue; }
                    if (run != int.MinValue) boxes.Add((new Vector3(box.west, run, box.north), new Vector3(box.east + 1, runBottom + 1, box.south + 1), item.Key));
                    run = runBottom = y;
                    box = r;
                }
                // The last run is still open when the loop ends and is closed here.
                boxes.Add((new Vector3(box.west, run, box.north), new Vector3(box.east + 1, runBottom + 1, box.south + 1), item.Key));
            }

            var v = new List<Vector3>();
            var n = new List<Vector3>();
            var c = new List<Color>();
            var u = new List<Vector2>();
            var t = new List<int>();

            // A box standing on the pattern's lowest level reaches two blocks
            // further down.
            int ground = int.MaxValue;
            // Ground is the lowest level of the whole pattern, empty cells included.
            foreach (MapRecipe.CellValue cv in pattern) ground = Math.Min(ground, cv.Y);

            foreach ((Vector3 min, Vector3 max, ushort kind) in boxes)
            {
                // Sides and top are pulled in 0.03 so boxes of neighbouring kinds do not share
                // faces.
                Vector3 lo = min + new Vector3(0.03f, 0f, 0.03f);
                Vector3 hi = max - new Vector3(0.03f, 0.03f, 0.03f);
                // The bottom is lowered by two blocks, which hides the gap where the ground sits
                // lower than the root.
                if (min.y <= ground) lo.y -= 2f;

                Color colour = tintOf(kind);
                // Face 4 gives the top's layer and face 0 the layer for all four sides.
                float top = layerOf(kind, 4);
                float side = layerOf(kind, 0);
                // Marks the wood kind's faces with 1 in the second UV channel, so the per-tree
                // crown scale can tell them apart.
                float crown = kind == wood ? 1f : 0f;

                // Top, north, south, east, west: an open box, because nothing
                // looks at any of these from the underside.
                Quad(v, n, c, u, t, new Vector3(lo.x, hi.y, lo.z), new Vector3(lo.x, hi.y, hi.z), new Vector3(hi.x, hi.y, hi.z), new Vector3(hi.x, hi.y, lo.z), Vector3.up, colour, top, crown);
                Quad(v, n, c, u, t, new Vector3(lo.x, lo.y, hi.z), new Vector3(hi.x, lo.y, hi.z), new Vector3(hi.x, hi.y, hi.z), new Vector3(lo.x, hi.y, hi.z), Vector3.forward, colour, side, crown);
                Quad(v, n, c, u, t, new Vector3(hi.x, lo.y, lo.z), new Vector3(lo.x, lo.y, lo.z), new Vector3(lo.x, hi.y, lo.z), new Vector3(hi.x, hi.y, lo.z), Vector3.back, colour, side, crown);
                Quad(v, n, c, u, t, new Vector3(hi.x, lo.y, hi.z), new Vector3(hi.x, lo.y, lo.z), new Vector3(hi.x, hi.y, lo.z), new Vector3(hi.x, hi.y, hi.z), Vector3.right, colour, side, crown);
                Quad(v, n, c, u, t, new Vector3(lo.x, lo.y, lo.z), new Vector3(lo.x, lo.y, hi.z), new Vector3(lo.x, hi.y, hi.z), new Vector3(lo.x, hi.y, lo.z), Vector3.left, colour, side, crown);
            }

            var mesh = new Mesh { name = merged ? "Far tree, two boxes" : "Far tree, its layers" };
            mesh.SetVertices(v);
            mesh.SetNormals(n);
            mesh.SetColors(c);
            mesh.SetUVs(0, u);
            mesh.SetTriangles(t, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Appends four corners in order and two triangles, (a, b, d) and (a, d, e); every corner
        /// carries the face normal, tint, and (layer, crown) as its UV.
        /// </summary>
        private static void Quad(List<Vector3> v, List<Vector3> n, List<Color> c, List<Vector2> u, List<int> t, Vector3 a, Vector3 b, Vector3 d, Vector3 e, Vector3 normal, Color colour, float layer, float crown)
        {
            int i = v.Count;
            v.Add(a); v.Add(b); v.Add(d); v.Add(e);
            for (int k = 0; k < 4; k++) { n.Add(normal); c.Add(colour); u.Add(new Vector2(layer, crown)); }
            t.Add(i); t.Add(i + 1); t.Add(i + 2); t.Add(i); t.Add(i + 2); t.Add(i + 3);
        }

        /// <summary>
        /// Wraps MakeTileTimed so its running time is added to the shared totals even when it stops
        /// early or throws.
        /// </summary>
        private Vector4[][] MakeTile(Vector2Int key)
        {
            long t0 = Stopwatch.GetTimestamp();
            try { return MakeTileTimed(key); }
            finally
            {
                long dt = Stopwatch.GetTimestamp() - t0;
                Interlocked.Add(ref TileTicks, dt);
                long n = Interlocked.Increment(ref TilesMade);
                string log = Environment.GetEnvironmentVariable("VELLEVAN_PREP_LOG");
                // Only every fiftieth tile writes the log, and only when the environment variable
                // names a path.
                if (log != null && n % 50 == 0)
                {
                    // Converts summed ticks to milliseconds per tile; 50 tiles taking 500 ms of
                    // thread time in total log 10.0 ms. A failed write is ignored.
                    try { File.WriteAllText(log + ".trees", string.Format("far trees: {0} tiles, {1:0.0} ms a tile of threads' time\n", n, TileTicks * 1000.0 / Stopwatch.Frequency / n)); }
                    catch (Exception) { }
                }
            }
        }

        /// <summary>
        /// Runs on a worker task. Walks every cell of the tile and, for each rule that roots there,
        /// writes two vectors: position and size, then shape ratios.
        /// </summary>
        private Vector4[][] MakeTileTimed(Vector2Int key)
        {
            var sets = new List<Vector4>[rules.Count];
            for (int i = 0; i < rules.Count; i++) sets[i] = new List<Vector4>();
            int x0 = key.x * Tile;
            int z0 = key.y * Tile;

            // The quick tally of which rules can be here at all.
            bool[] maybe = terrain.RulesNear(x0, z0, x0 + Tile - 1, z0 + Tile - 1);

            // Filled by each successful RootAt call and reused across cells.
            int root = 0;
            for (int dz = 0; dz < Tile; dz++)
            {
                for (int dx = 0; dx < Tile; dx++)
                {
                    // Checked per cell, so Dispose stops a running tile within one cell; Update
                    // drops the null result.
                    if (disposed) return null;
                    int x = x0 + dx;
                    int z = z0 + dz;
                    // Tiles on the world's edge only cover the cells inside it.
                    if (x < 0 || z < 0 || x >= sizeX || z >= sizeZ) continue;

                    for (int i = 0; i < rules.Count; i++)
                    {
                        int r = rules[i];
                        // A null tally means every rule is tried.
                        if (maybe != null && !maybe[r]) continue;
                        GrowRule rule = terrain.Grows[r];

                        if (!terrain.RootAt(r, x, z, ref root)) continue;
                        uint hash = Terrain.GrowHash(seed, x, z, r);
                        // Eight bits of the hash scale the tree from 0.86 to 1.14; a byte of 0
                        // gives 0.86 and 255 gives 1.14.
                        float size = 0.86f + 0.28f * ((hash >> 20) & 255) / 255f;

                        // The root value shifted right by four is stored as the tree's height.
                        sets[i].Add(new Vector4(x, root >> 4, z, size));

                        // The tree's own shape, scaled against the model the
                        // mesh was built from.
                        if (rule.Tree != null)
                        {
                            TreeKind.Shape s = rule.Tree.ShapeAt(seed, x, z, r);
                            TreeKind.Shape m = models[i];

                            // A tree whose leaves are left out here is drawn
                            // with no crown.
                            bool none = terrain.LeftOut(rule.Tree.Leaves, x, z);
                            // Width and crown height as ratios to the model, the crown bottom
                            // itself, and the crown bottom as a ratio. Max(1, …) keeps zero model
                            // sizes from dividing by zero, and 0.0001 shrinks a crown that is left
                            // out to nothing. Pattern rules store a zero vector so every tree
                            // stays two vectors long.
                            sets[i].Add(new Vector4(
                                none ? 0.0001f : (float)s.Width / Mathf.Max(1, m.Width),
                                none ? 0.0001f : (float)s.CrownHeight / Mathf.Max(1, m.CrownHeight),
                                s.CrownBottom,
                                (float)s.CrownBottom / Mathf.Max(1, m.CrownBottom)));
                        }
                        else sets[i].Add(Vector4.zero);
                    }
                }
            }

            var data = new Vector4[rules.Count][];
            for (int i = 0; i < rules.Count; i++) data[i] = sets[i].ToArray();
            return data;
        }

        // To be called from the main thread, once a frame, with the centre of
        // the window.
        public void Update(Vector3 eye, float inner)
        {
            // Does nothing after Dispose or when nothing can be drawn.
            if (disposed || !Any) return;

            List<Vector2Int> done = null;
            foreach (KeyValuePair<Vector2Int, Task<Vector4[][]>> item in making)
            {
                // Finished keys are collected first, because making cannot change while it is
                // being enumerated.
                if (item.Value.IsCompleted) (done ?? (done = new List<Vector2Int>())).Add(item.Key);
            }
            if (done != null)
                foreach (Vector2Int key in done)
                {
                    Task<Vector4[][]> job = making[key];
                    making.Remove(key);
                    // A faulted, cancelled or null tile is simply dropped; it is neither made nor
                    // in flight, so a later Update queues it again.
                    if (job.Status == TaskStatus.RanToCompletion && job.Result != null)
                    {
                        tiles[key] = job.Result;
                        changed = true;
                    }
                }

            var here = new Vector2Int(Mathf.FloorToInt(eye.x / Tile), Mathf.FloorToInt(eye.z / Tile));
            if (here != lastTile) { lastTile = here; changed = true; }

            // Tile radius to scan: ceil(1500 / 128) + 1 = 13, a square of 27 by 27 tiles around
            // the eye.
            int mid = Mathf.CeilToInt(Reach / Tile) + 1;
            pendingNear = 0;

            // Only a few tiles in flight at once, nearest first, so the queue
            // follows the eye.
            if (making.Count < Workers)
            {
                var batch = new List<(float, Vector2Int)>();
                for (int dz = here.y - mid; dz <= here.y + mid; dz++)
                    for (int dx = here.x - mid; dx <= here.x + mid; dx++)
                    {
                        var key = new Vector2Int(dx, dz);
                        // Tiles with a negative key or starting past the world's size are skipped.
                        if (dx < 0 || dz < 0 || dx * Tile >= sizeX || dz * Tile >= sizeZ) continue;
                        float d = Distance(key, eye);
                        // Only tiles within Reach of the eye are made; tiles already done or in
                        // flight are skipped.
                        if (d > Reach || tiles.ContainsKey(key) || making.ContainsKey(key)) continue;
                        pendingNear++;
                        batch.Add((d, key));
                    }
                batch.Sort((a, b) => a.Item1.CompareTo(b.Item1));
                for (int i = 0; i < batch.Count && making.Count < Workers; i++)
                {
                    Vector2Int key = batch[i].Item2;
                    // The key is copied per iteration, so each task captures its own tile.
                    making[key] = Task.Run(() => MakeTile(key));
                }
            }
            else pendingNear = 1;

            // Gathering is limited to once every quarter second of unscaled time; a change that
            // arrives in between waits, because changed stays set.
            if (changed && Time.unscaledTime >= nextGather)
            {
                nextGather = Time.unscaledTime + 0.25f;
                changed = false;
                Gather(eye);
            }
            // Set every frame, even when no gather ran.
            material.SetFloat(InnerId, inner);
        }

        /// <summary>
        /// Called by the render pipeline before each camera renders. It skips cameras other than
        /// game and scene-view cameras, and issues the draws for the camera given.
        /// </summary>
        private void DrawFor(ScriptableRenderContext context, Camera camera)
        {
            if (disposed || camera == null) return;
            if (camera.cameraType != CameraType.Game && camera.cameraType != CameraType.SceneView) return;

            Vector3 eye = camera.transform.position;
            // A fixed box around the camera, wide enough for the far reach in every direction, so
            // the instanced draws are not culled by their bounds.
            var bounds = new Bounds(eye, new Vector3(3256f, 4096f, 3256f));

            // Only the slices the camera faces are drawn, unless it cannot
            // tell, in which case every slice is.
            Span<bool> seen = stackalloc bool[Slices];
            // seen is only filled when InView returns true; otherwise every slice is drawn.
            bool all = !InView(camera, seen);

            int total = 0;
            for (int i = 0; i < rules.Count; i++)
            {
                // The model's crown bottom goes to the shader as _Model.x.
                var model = new Vector4(models[i].CrownBottom, 0, 0, 0);

                // The middle pass reaches MidReach + Tile with a fade sign of 1; the far pass
                // reaches Reach with -1, which also switches on its FadeOut.
                total += Draw(camera, mid[i], midBuffers[i], midCounts[i], midSlices[i], midRuns[i], model, bounds, MidReach + Tile, 1f, all, seen);
                total += Draw(camera, far[i], farBuffers[i], farCounts[i], farSlices[i], farRuns[i], model, bounds, Reach, -1f, all, seen);
            }
            DrawnLast = total;
        }

        // False to draw every slice.
        private bool InView(Camera camera, Span<bool> seen)
        {
            // Culling by slice can be turned off in the graphics settings; BySlice then puts every
            // tree in one slice.
            if (!GraphicsItems.FarCulled) return false;

            // Looking steeply down sees every slice.
            Vector3 facing = camera.transform.forward;
            // A forward vector below -0.6 in y looks down at more than about 37 degrees.
            if (facing.y < -0.6f) return false;

            // World space, and measured from where this set of trees was
            // gathered.
            Vector3 eye = SceneOrigin.ToWorld(camera.transform.position);
            float moved = new Vector2(eye.x - gatheredAt.x, eye.z - gatheredAt.z).magnitude;
            // Beyond 48 m from the gather point the slice angles no longer fit, so every slice is
            // drawn.
            if (moved > 48f) return false;

            // Half the view across the plane, widened for the eye having moved
            // since gathering, by a margin, and by half a slice.
            float across = Mathf.Atan(Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad) * Mathf.Max(1f, camera.aspect));
            // Widens by the angle the eye's offset can shift a tree at 160 m; moving 48 m adds
            // about 17.5 degrees.
            float slack = Mathf.Asin(Mathf.Clamp01(moved / 160f));
            // Without movement the example above gives about 45.7 + 12 + 11.25, roughly 69 degrees
            // either side.
            float half = across + slack + 12f * Mathf.Deg2Rad + Mathf.PI / Slices;

            float towards = Mathf.Atan2(facing.x, facing.z);
            float each = 2f * Mathf.PI / Slices;
            for (int i = 0; i < Slices; i++)
            {
                // Slice i's centre angle, matching BySlice's layout: slice 8 is centred just
                // clockwise of +Z.
                float angle = -Mathf.PI + (i + 0.5f) * each;
                seen[i] = Mathf.Abs(Mathf.DeltaAngle(angle * Mathf.Rad2Deg, towards * Mathf.Rad2Deg)) * Mathf.Deg2Rad <= half;
            }
            return true;
        }

        /// <summary>
        /// Draws the given pass, either whole or as one instanced call per unbroken run of seen
        /// slices, and returns the trees submitted.
        /// </summary>
        private int Draw(Camera camera, Mesh mesh, GraphicsBuffer buffer, int count, int[] slices, MaterialPropertyBlock[] runs, Vector4 model, Bounds bounds, float outer, float fade, bool all, Span<bool> seen)
        {
            if (count == 0 || buffer == null) return 0;
            if (all)
            {
                // With culling off, all trees are one run from tree 0.
                Run(camera, mesh, buffer, runs[0], model, bounds, outer, fade, 0, count);
                return count;
            }
            int shown = 0;
            int used = 0;
            // Runs never join across slice 15 and slice 0, so a view facing -Z makes two calls.
            for (int i = 0; i < Slices && used < runs.Length; )
            {
                if (!seen[i]) { i++; continue; }
                int first = i;
                while (i < Slices && seen[i]) i++;
                int start = slices[first];
                int stop = slices[i];
                // i has already moved past the run, so skipping an empty run here cannot loop
                // forever.
                if (stop <= start) continue;
                // Each run uses its own property block, so runs of one pass never share a block
                // within one camera's draws.
                Run(camera, mesh, buffer, runs[used++], model, bounds, outer, fade, start, stop - start);
                shown += stop - start;
            }
            return shown;
        }

        /// <summary>
        /// Issues one instanced draw of count trees starting at tree start, which is an offset in
        /// trees, not vectors.
        /// </summary>
        private void Run(Camera camera, Mesh mesh, GraphicsBuffer buffer, MaterialPropertyBlock props, Vector4 model, Bounds bounds, float outer, float fade, int start, int count)
        {
            props.SetBuffer(TreesId, buffer);
            props.SetFloat(OuterId, outer);
            // _Fade holds FadeFrom, FadeTo, the pass sign, and FadeOut for the far pass only.
            props.SetVector(FadeId, new Vector4(FadeFrom, FadeTo, fade, fade < 0 ? FadeOut : 0f));
            props.SetVector(ModelId, model);
            props.SetFloat(StartId, start);
            var parameters = new RenderParams(material)
            {
                camera = camera,
                worldBounds = bounds,
                matProps = props,
                shadowCastingMode = ShadowCastingMode.Off,
                receiveShadows = false
            };
            Graphics.RenderMeshPrimitives(ref parameters, mesh, 0, count);
        }

        /// <summary>
        /// Distance in XZ from a point to the nearest part of a tile, 0 inside it. For tile (2, 0),
        /// spanning x 256 to 384, and a point at x 100, z 50, it is 156.
        /// </summary>
        private static float Distance(Vector2Int key, Vector3 at)
        {
            float west = key.x * Tile;
            float north = key.y * Tile;
            float dx = Mathf.Max(0, Mathf.Max(west - at.x, at.x - (west + Tile)));
            float dz = Mathf.Max(0, Mathf.Max(north - at.z, at.z - (north + Tile)));
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        // Collects the trees of every tile in reach into the middle and far
        // passes, drops tiles that are too far away, and uploads both.
        private void Gather(Vector3 eye)
        {
            // The gathered lists are reused each time and cleared first.
            List<Vector2Int> gone = null;
            List<Vector4>[] here = midGathered;
            List<Vector4>[] out_ = farGathered;
            for (int i = 0; i < rules.Count; i++) { here[i].Clear(); out_[i].Clear(); }
            int shown = 0;
            foreach (KeyValuePair<Vector2Int, Vector4[][]> t in tiles)
            {
                float d = Distance(t.Key, eye);
                // Tiles between Reach and Reach + 2 Tiles (1756 m) are kept but not drawn, so
                // turning back does not make them again.
                if (d > Reach + 2 * Tile) (gone ?? (gone = new List<Vector2Int>())).Add(t.Key);
                else if (d <= Reach)
                {
                    // The two passes overlap where the middle one fades out.
                    bool inner = d < FadeTo;
                    // A tile joins the far pass once its nearest point is 478.24 m or more away,
                    // so tiles from 478.24 to 720 m are in both passes.
                    bool far_ = d + 181.76f >= FadeFrom;
                    for (int i = 0; i < rules.Count; i++)
                    {
                        if (inner) here[i].AddRange(t.Value[i]);
                        if (far_) out_[i].AddRange(t.Value[i]);
                        // Counts vectors once per tile, halved below into trees.
                        shown += t.Value[i].Length;
                    }
                }
            }

            if (gone != null) foreach (Vector2Int key in gone) tiles.Remove(key);
            // Stored before sorting, since the slices below are measured from this eye.
            gatheredAt = eye;

            for (int i = 0; i < rules.Count; i++)
            {
                // Sorted by angle from this eye, and each pass keeps its own
                // count.
                int midCount = BySlice(here[i], eye, midSlices[i], ref midSorted[i]);
                int farCount = BySlice(out_[i], eye, farSlices[i], ref farSorted[i]);
                Upload(ref midBuffers[i], midSorted[i], midCount, out midCounts[i]);
                Upload(ref farBuffers[i], farSorted[i], farCount, out farCounts[i]);
            }
            // shown counted vectors, two per tree.
            Shown = shown / 2;
        }

        // Trees are pairs of vectors, so a slice is a run of pairs.
        private int BySlice(List<Vector4> trees, Vector3 eye, int[] starts, ref Vector4[] sorted)
        {
            // Counting sort of trees into sixteen angular slices around the eye. It fills starts
            // and sorted, and returns the number of vectors to upload.
            int count = trees.Count / 2;
            Array.Clear(starts, 0, starts.Length);
            // The sorted array grows to a power of two, never below 512 vectors; 1300 vectors give
            // 2048.
            if (sorted.Length < trees.Count) sorted = new Vector4[Mathf.NextPowerOfTwo(Mathf.Max(trees.Count, 512))];
            if (count == 0) return 0;
            // Without culling the trees keep their order, and every start from slice 1 on equals
            // the count, so all lie in slice 0.
            if (!GraphicsItems.FarCulled)
            {
                trees.CopyTo(sorted);
                for (int s = 1; s <= Slices; s++) starts[s] = count;
                return trees.Count;
            }
            if (sliceOf.Length < count) sliceOf = new byte[Mathf.NextPowerOfTwo(count)];
            byte[] slice = sliceOf;
            float slot = 2f * Mathf.PI / Slices;
            for (int i = 0; i < count; i++)
            {
                Vector4 at = trees[i * 2];
                // Atan2 of X over Z plus π, divided into π/8 slots. A tree due +Z gives (0 + π) /
                // (π/8) = slice 8, while one due -Z gives 16, clamped to 15.
                int s = (int)((Mathf.Atan2(at.x - eye.x, at.z - eye.z) + Mathf.PI) / slot);
                slice[i] = (byte)Mathf.Clamp(s, 0, Slices - 1);
                starts[slice[i] + 1]++;
            }
            // Turns per-slice counts into starting positions; the last entry becomes the total.
            for (int s = 0; s < Slices; s++) starts[s + 1] += starts[s];
            int[] place = placeOf;
            for (int s = 0; s < Slices; s++) place[s] = starts[s];
            for (int i = 0; i < count; i++)
            {
                // Each tree's pair goes to the next free place in its slice, so trees within a
                // slice keep their gathered order.
                int j = place[slice[i]]++;
                sorted[j * 2] = trees[i * 2];
                sorted[j * 2 + 1] = trees[i * 2 + 1];
            }
            return trees.Count;
        }

        /// <summary>
        /// Copies length vectors into the buffer and reports trees as half that. With no trees it
        /// leaves the buffer untouched, and a zero count stops Draw using it.
        /// </summary>
        private static void Upload(ref GraphicsBuffer buffer, Vector4[] data, int length, out int count)
        {
            count = length / 2;
            if (count == 0) return;
            // A buffer is replaced only when too small, sized to a power of two of at least 512
            // vectors; the old one is released first.
            if (buffer == null || buffer.count < length)
            {
                buffer?.Release();
                buffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, Mathf.NextPowerOfTwo(Mathf.Max(length, 512)), sizeof(float) * 4);
            }
            buffer.SetData(data, 0, 0, length);
        }

        /// <summary>
        /// Safe to call twice. It stops worker tasks through the flag, unsubscribes from rendering,
        /// and frees the buffers, meshes and material.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            RenderPipelineManager.beginCameraRendering -= DrawFor;
            foreach (GraphicsBuffer b in midBuffers)
                b?.Release();
            foreach (GraphicsBuffer b in farBuffers)
                b?.Release();
            foreach (Mesh m in mid)
                if (m != null) UnityEngine.Object.Destroy(m);
            foreach (Mesh m in far)
                if (m != null) UnityEngine.Object.Destroy(m);
            if (material != null) UnityEngine.Object.Destroy(material);
        }
    }
}
