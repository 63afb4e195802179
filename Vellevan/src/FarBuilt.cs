/*
 * Builds a coarse, low-detail mesh of a block world for drawing far off. When the world has a
 * recipe, a background task replays it into a sparse map of solid, non-plant cells, and sets very
 * large fills aside as plain boxes. Until that task finishes, cells stays null and edits reported
 * through Changed wait in pending. When Update sees the task done, it groups cells into 2×2×2
 * coarse cells indexed by 64-cell tile, then builds one mesh per tile plus one for the boxes.
 * Later edits are re-read from the world at most once a second, and only the tiles they touch are
 * rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Vellevan.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace Vellevan
{
    public sealed class FarBuilt : IDisposable
    {
        /// <summary>
        /// Width of a drawn tile in fine cells along x and z. Each tile gets its own GameObject and
        /// mesh.
        /// </summary>
        public const int Tile = 64;

        /// <summary>
        /// A clamped fill with more than 262,144 cells is kept as one box instead of being written
        /// cell by cell.
        /// </summary>
        private const int BigFill = 1 << 18;

        /// <summary>
        /// A coarse cell is drawn, and hides its neighbours' shared faces, only when at least this
        /// many of its eight fine cells are filled.
        /// </summary>
        private const int Least = 3;

        /// <summary>
        /// Coarse cells keyed by CoarseKey; only cells with at least one filled fine cell have an
        /// entry.
        /// </summary>
        private readonly Dictionary<long, Coarse> coarse = new Dictionary<long, Coarse>();
        /// <summary>
        /// Coarse keys grouped by tile, where the tile is the coarse cell's fine x and z divided by
        /// Tile. Sets may be left empty after removals.
        /// </summary>
        private readonly Dictionary<Vector2Int, HashSet<long>> byTile = new Dictionary<Vector2Int, HashSet<long>>();
        private readonly Dictionary<Vector2Int, (GameObject, Mesh)> drawn = new Dictionary<Vector2Int, (GameObject, Mesh)>();
        private readonly World world;
        /// <summary>
        /// top, side and counts are indexed by block kind. Kind 0 is never set in counts, so it
        /// always reads false and never counts as filled.
        /// </summary>
        private readonly Color[] top;
        private readonly Color[] side;
        private readonly bool[] counts;
        private readonly Transform parent;
        private readonly Material material;

        /// <summary>
        /// Fine cell key to block kind, holding only counted kinds. It is null while the replay
        /// task is still running.
        /// </summary>
        private Dictionary<long, ushort> cells;
        /// <summary>
        /// Boxes from large fills: lower corner, exclusive upper corner and kind. The replay task
        /// fills this list, and it is read only after that task has completed.
        /// </summary>
        private List<(Vector3Int, Vector3Int, ushort)> big = new List<(Vector3Int, Vector3Int, ushort)>();
        private GameObject bigObject;
        private Task<Dictionary<long, ushort>> first;
        private readonly HashSet<Cell> pending = new HashSet<Cell>();
        private float nextChanges;
        private bool disposed;

        public int Blocks { get; private set; }
        public int TilesDrawn => drawn.Count;
        /// <summary>
        /// True once the replay result has been taken in and every reported change has been
        /// applied.
        /// </summary>
        public bool Settled => first == null && pending.Count == 0;

        public FarBuilt(World world, LevelArt art, Material material, Transform parent)
        {
            this.world = world;
            this.material = material;
            this.parent = parent;

            var blocks = world.Defs.Blocks;
            top = new Color[blocks.Count];
            side = new Color[blocks.Count];
            counts = new bool[blocks.Count];
            for (int k = 1; k < blocks.Count; k++)
            {
                // Plants are left out of the far mesh, so their kinds never enter cells or big.
                counts[k] = blocks[k].Shape != BlockShape.Plant;
                top[k] = art != null ? art.MeanTop(k, blocks[k]) : Color.gray;
                side[k] = art != null ? art.MeanSide(k, blocks[k]) : Color.gray;
            }

            var recipe = world.Recipe;
            int sx = world.SizeX, sy = world.SizeY, sz = world.SizeZ;
            // Plain locals are captured so the background lambda does not reach through this
            // object's fields.
            var bigBoxes = big;
            var countsOf = counts;
            first = recipe == null ? null : Task.Run(() => Replay(recipe, sx, sy, sz, countsOf, bigBoxes));
            // Without a recipe there is nothing to replay, so the map starts empty and changes can
            // be applied at once.
            if (first == null) cells = new Dictionary<long, ushort>();
        }

        /// <summary>
        /// Packs y into the low 11 bits, z into the next 17 and x above them. Keys stay distinct
        /// only while y &lt; 2048 and z &lt; 131072; Update decodes with the same masks.
        /// </summary>
        private static long Fine(int x, int y, int z) => ((long)x << 28) | ((long)z << 11) | y;
        /// <summary>
        /// Same packing for coarse cells with 10 bits for cy and 16 for cz. CoarseOf reverses it
        /// and returns (cx, cy, cz).
        /// </summary>
        private static long CoarseKey(int cx, int cy, int cz) => ((long)cx << 26) | ((long)cz << 10) | cy;
        private static (int, int, int) CoarseOf(long key) => ((int)(key >> 26), (int)(key & 1023), (int)((key >> 10) & 65535));

        private struct Replaying
        {
            public int sx, sy, sz;
            public bool[] counts;
            public Dictionary<long, ushort> cells;
        }

        private struct Coarse
        {
            public byte Count;
            public ushort Kind;
            public ushort Top;
        }

        /// <summary>
        /// Runs on a worker thread. It plays the steps in order into a fresh map, so a later step
        /// overwrites or clears earlier cells, and large fills go to bigBoxes instead.
        /// </summary>
        private static Dictionary<long, ushort> Replay(MapRecipe recipe, int sx, int sy, int sz, bool[] counts, List<(Vector3Int, Vector3Int, ushort)> bigBoxes)
        {
            var run = new Replaying {
                sx = sx,
                sy = sy,
                sz = sz,
                counts = counts,
                cells = new Dictionary<long, ushort>(),
            };
            foreach (var step in recipe.Steps)
            {
                switch (step.Kind)
                {
                    case MapRecipe.StepKind.Fill:
                        {
                            // Clamp the step's inclusive box to the world. A box lying fully
                            // outside ends up with x1 < x0 (or similar) and is skipped.
                            int x0 = Math.Max(0, step.X0), y0 = Math.Max(0, step.Y0), z0 = Math.Max(0, step.Z0);
                            int x1 = Math.Min(run.sx - 1, step.X1), y1 = Math.Min(run.sy - 1, step.Y1), z1 = Math.Min(run.sz - 1, step.Z1);
                            if (x1 < x0 || y1 < y0 || z1 < z0) break;
                            long volume = (long)(x1 - x0 + 1) * (y1 - y0 + 1) * (z1 - z0 + 1);
                            ushort kind = BlockValue.Kind(step.Value);
                            // A large fill of a counted kind becomes one box with an exclusive
                            // upper corner. A large fill of air or plants is dropped without
                            // clearing any cells.
                            if (volume > BigFill)
                            {
                                if (kind != 0 && kind < run.counts.Length && run.counts[kind])
                                    bigBoxes.Add((new Vector3Int(x0, y0, z0), new Vector3Int(x1 + 1, y1 + 1, z1 + 1), kind));
                                break;
                            }
                            for (int y = y0; y <= y1; y++)
                                for (int z = z0; z <= z1; z++)
                                    for (int x = x0; x <= x1; x++) Think(x, y, z, step.Value, ref run);
                            break;
                        }
                    case MapRecipe.StepKind.Cells:
                        foreach (var cell in step.Cells) Think(cell.X, cell.Y, cell.Z, cell.Value, ref run);
                        break;
                    case MapRecipe.StepKind.Island:
                        {
                            if (step.Rx <= 0 || step.Rz <= 0) break;
                            for (int z = step.Cz - step.Rz; z <= step.Cz + step.Rz; z++)
                                for (int x = step.Cx - step.Rx; x <= step.Cx + step.Rx; x++)
                                {
                                    // Normalised squared distance from the centre on a 1024 scale,
                                    // where 1024 is the ellipse edge. For example, x - Cx = Rx / 2
                                    // with z = Cz gives 256.
                                    long across = (long)(x - step.Cx) * (x - step.Cx) * 1024 / ((long)step.Rx * step.Rx)
                                                  + (long)(z - step.Cz) * (z - step.Cz) * 1024 / ((long)step.Rz * step.Rz);
                                if (across > 1024) continue;
                                long rise = Fix.Sqrt((1024 - across) * 1024);
                                // Height runs from 2 when rise is 0 up to Top - 1 when rise is
                                // 1024. The column therefore spans height + 1 cells, ending at
                                // Top.
                                int height = 2 + (int)((step.Top - 3) * rise / 1024);
                                for (int y = step.Top - height; y <= step.Top; y++)
                                    Think(x, y, z, y == step.Top ? step.Surface : y >= step.Top - 2 ? step.Under : step.Core, ref run);
                                }
                            break;
                        }
                }
            }
            return run.cells;
        }

        /// <summary>
        /// Writes one replayed cell. Out-of-world cells are ignored, and air, unknown or plant
        /// kinds erase the cell so a later step can carve earlier ones.
        /// </summary>
        private static void Think(int x, int y, int z, ulong value, ref Replaying run)
        {
            if (x < 0 || y < 0 || z < 0 || x >= run.sx || y >= run.sy || z >= run.sz) return;
            ushort b = BlockValue.Kind(value);
            long i = Fine(x, y, z);
            if (b == 0 || b >= run.counts.Length || !run.counts[b])
                run.cells.Remove(i);
            else
                run.cells[i] = b;
        }

        /// <summary>
        /// Rebuilds one coarse cell from its eight fine cells: fine x = 2cx+k, y = 2cy+i, z =
        /// 2cz+j. It then keeps the coarse map and the tile index in step.
        /// </summary>
        private void Recount(int cx, int cy, int cz)
        {
            long key = CoarseKey(cx, cy, cz);
            int count = 0;
            ushort inner = 0;
            int voices = 0;
            for (int i = 0; i < 2; i++)
                for (int j = 0; j < 2; j++)
                    for (int k = 0; k < 2; k++)
                        if (cells.TryGetValue(Fine(2 * cx + k, 2 * cy + i, 2 * cz + j), out var block))
                        {
                            count++;
                            // Majority vote over the filled cells. If one kind fills most of them
                            // it ends up in inner; otherwise inner is just the last surviving
                            // candidate.
                            if (voices == 0) { inner = block; voices = 1; }
                            else if (block == inner) voices++;
                            else voices--;
                        }
            ushort cover = 0;
            int columns = 0;
            for (int j = 0; j < 2; j++)
                for (int k = 0; k < 2; k++)
                    if (cells.TryGetValue(Fine(2 * cx + k, 2 * cy + 1, 2 * cz + j), out var top)
                        || cells.TryGetValue(Fine(2 * cx + k, 2 * cy, 2 * cz + j), out top))
                    {
                        if (columns == 0) { cover = top; columns = 1; }
                        else if (top == cover) columns++;
                        else columns--;
                    }
            // Tile of the coarse cell's lower fine corner. For example, cx = 40 gives fine x 80
            // and tile x 1.
            var place = new Vector2Int(2 * cx / Tile, 2 * cz / Tile);
            if (count == 0)
            {
                coarse.Remove(key);
                if (byTile.TryGetValue(place, out var gone)) gone.Remove(key);
                return;
            }
            // Count is at most 8, so it fits in a byte. Top falls back to inner when no column
            // vote was made.
            coarse[key] = new Coarse { Count = (byte)count, Kind = inner, Top = cover != 0 ? cover : inner };
            if (!byTile.TryGetValue(place, out var held)) byTile[place] = held = new HashSet<long>();
            held.Add(key);
        }

        /// <summary>
        /// Offsets of two fine cells in x and z. An edit near a tile edge then also redraws the
        /// neighbouring tile, whose faces depend on this coarse cell through Shown.
        /// </summary>
        private static readonly (int, int)[] Round = { (0, 0), (-2, 0), (2, 0), (0, -2), (0, 2) };

        private bool Shown(int cx, int cy, int cz)
        {
            return coarse.TryGetValue(CoarseKey(cx, cy, cz), out var grown) && grown.Count >= Least;
        }

        /// <summary>
        /// Only queues the cell. The world is read for it later, in Update, so repeated edits to
        /// one cell cost one read.
        /// </summary>
        public void Changed(Cell c) { if (!disposed) pending.Add(c); }

        public void Update(float inner)
        {
            if (disposed) return;
            // Runs once, on the first Update after the replay task ends. A faulted or cancelled
            // task leaves an empty map, and its error is logged.
            if (first is {IsCompleted: true} working)
            {
                first = null;
                cells = working.Status == TaskStatus.RanToCompletion ? working.Result : new Dictionary<long, ushort>();
                if (working.Exception != null) Debug.LogWarning($"[Vellevan] what is built far off could not be worked out: {working.Exception.GetBaseException()}");
                // Decode every fine key into its coarse key first, so each coarse cell is
                // recounted only once instead of up to eight times.
                var places = new HashSet<long>();
                foreach (long i in cells.Keys)
                {
                    int x = (int)(i >> 28), z = (int)((i >> 11) & 131071), y = (int)(i & 2047);
                    places.Add(CoarseKey(x >> 1, y >> 1, z >> 1));
                }
                foreach (long key in places)
                {
                    var (cx, cy, cz) = CoarseOf(key);
                    Recount(cx, cy, cz);
                }
                // The key list is copied before drawing, and every tile that has a coarse entry is
                // drawn here. The boxes are drawn only at this point.
                foreach (var tile in new List<Vector2Int>(byTile.Keys)) DrawTile(tile);
                Recounted();
                DrawBig();
            }
            // Changes are applied at most once per second of unscaled time, and only after cells
            // exists. Changes queued during the replay are applied in the same call that takes in
            // its result.
            if (cells != null && pending.Count > 0 && Time.unscaledTime >= nextChanges)
            {
                nextChanges = Time.unscaledTime + 1;
                var touched = new HashSet<Vector2Int>();
                foreach (var c in pending)
                {
                    if (!world.Inside(c.X, c.Y, c.Z)) continue;
                    ushort block = world.Get(c.X, c.Y, c.Z);
                    long i = Fine(c.X, c.Y, c.Z);
                    // Same rule as Think. The world's current kind replaces or clears the cell,
                    // whatever value the change carried.
                    if (block == 0 || block >= counts.Length || !counts[block]) cells.Remove(i);
                    else cells[i] = block;
                    Recount(c.X >> 1, c.Y >> 1, c.Z >> 1);
                    foreach (var (dx, dz) in Round) touched.Add(new Vector2Int(Math.Max(0, c.X + dx) / Tile, Math.Max(0, c.Z + dz) / Tile));
                }
                pending.Clear();
                foreach (var tile in touched) DrawTile(tile);
                Recounted();
            }
            // Passed to the material each frame, even when nothing was rebuilt.
            if (material) material.SetFloat("_Inner", inner);
        }

        // ---- all the faces of one group: two triangles a face, a normal
        // against each vertex, a colour for the whole face
        private static void Face(List<Vector3> p, List<Vector3> n, List<Color> c, List<int> t,
            Vector3 a, Vector3 b, Vector3 cc, Vector3 d, Vector3 normal, Color colour)
        {
            // Four vertices share the face's normal and colour. Triangles (0, 1, 2) and (0, 2, 3)
            // make the quad, so the corner order passed in sets which way the face points.
            int at = p.Count;
            p.Add(a); p.Add(b); p.Add(cc); p.Add(d);
            for (int i = 0; i < 4; i++) { n.Add(normal); c.Add(colour); }
            t.Add(at); t.Add(at + 1); t.Add(at + 2); t.Add(at); t.Add(at + 2); t.Add(at + 3);
        }

        /// <summary>
        /// Rebuilds one tile's mesh from its coarse cells. A face is emitted only where the
        /// neighbouring coarse cell is not shown, so faces between shown cells are never built.
        /// </summary>
        private void DrawTile(Vector2Int tile)
        {
            var verts = new List<Vector3>();
            var normals = new List<Vector3>();
            var colours = new List<Color>();
            var tris = new List<int>();
            // Vertices are relative to the tile's corner, and the tile object is placed at that
            // corner under parent.
            var origin = new Vector3(tile.x * Tile, 0, tile.y * Tile);
            if (byTile.TryGetValue(tile, out var places))
                foreach (long key in places)
                {
                    var grown = coarse[key];
                    // Sparse coarse cells stay in the index but are not drawn. Their neighbours
                    // still draw faces toward them, because Shown treats them as empty.
                    if (grown.Count < Least) continue;
                    var (cx, cy, cz) = CoarseOf(key);
                    // A coarse cell spans two world units on each axis, from a to b.
                    var a = new Vector3(2 * cx, 2 * cy, 2 * cz) - origin;
                    var b = a + new Vector3(2, 2, 2);
                    var surface = top[grown.Top];
                    var rest = side[grown.Kind];
                    if (!Shown(cx, cy + 1, cz))
                        Face(verts, normals, colours, tris,
                            new Vector3(a.x, b.y, a.z), new Vector3(a.x, b.y, b.z), new Vector3(b.x, b.y, b.z), new Vector3(b.x, b.y, a.z), Vector3.up, surface);
                    if (!Shown(cx, cy - 1, cz))
                        Face(verts, normals, colours, tris,
                            new Vector3(a.x, a.y, b.z), new Vector3(a.x, a.y, a.z), new Vector3(b.x, a.y, a.z), new Vector3(b.x, a.y, b.z), Vector3.down, rest * 0.6f);
                    if (!Shown(cx, cy, cz + 1))
                        Face(verts, normals, colours, tris,
                            new Vector3(a.x, a.y, b.z), new Vector3(b.x, a.y, b.z), new Vector3(b.x, b.y, b.z), new Vector3(a.x, b.y, b.z), Vector3.forward, rest);
                    if (!Shown(cx, cy, cz - 1))
                        Face(verts, normals, colours, tris,
                            new Vector3(b.x, a.y, a.z), new Vector3(a.x, a.y, a.z), new Vector3(a.x, b.y, a.z), new Vector3(b.x, b.y, a.z), Vector3.back, rest);
                    if (!Shown(cx + 1, cy, cz))
                        Face(verts, normals, colours, tris,
                            new Vector3(b.x, a.y, b.z), new Vector3(b.x, a.y, a.z), new Vector3(b.x, b.y, a.z), new Vector3(b.x, b.y, b.z), Vector3.right, rest);
                    if (!Shown(cx - 1, cy, cz))
                        Face(verts, normals, colours, tris,
                            new Vector3(a.x, a.y, a.z), new Vector3(a.x, a.y, b.z), new Vector3(a.x, b.y, b.z), new Vector3(a.x, b.y, a.z), Vector3.left, rest);
                }
            // When the tile has no entry, existing is (null, null), so the Unity null checks below
            // treat it as absent.
            drawn.TryGetValue(tile, out var existing);
            if (verts.Count == 0)
            {
                // A tile left with no faces has its mesh and object destroyed and is forgotten, so
                // a later redraw creates them again.
                if (existing.Item1) { UnityEngine.Object.Destroy(existing.Item2); UnityEngine.Object.Destroy(existing.Item1); drawn.Remove(tile); }
                return;
            }
            var mesh = existing.Item2;
            if (!existing.Item1)
            {
                var go = new GameObject($"Far built {tile.x} {tile.y}");
                go.transform.SetParent(parent, false);
                go.transform.localPosition = origin;
                // 32-bit indices let a tile hold more than 65,535 vertices.
                mesh = new Mesh { name = go.name, indexFormat = IndexFormat.UInt32 };
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                var renderer = go.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = material;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                drawn[tile] = (go, mesh);
            }
            mesh.Clear();
            mesh.SetVertices(verts);
            mesh.SetNormals(normals);
            mesh.SetColors(colours);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
        }

        /// <summary>
        /// Counts coarse cells at or above Least, the same rule that decides what is drawn.
        /// </summary>
        private void Recounted()
        {
            int count = 0;
            foreach (var grown in coarse.Values) if (grown.Count >= Least) count++;
            Blocks = count;
        }

        /// <summary>
        /// Builds one mesh for every large-fill box in world coordinates. Each box gets five faces,
        /// with no underside, and boxes do not hide each other's faces.
        /// </summary>
        private void DrawBig()
        {
            if (big.Count == 0) return;
            var verts = new List<Vector3>();
            var normals = new List<Vector3>();
            var colours = new List<Color>();
            var tris = new List<int>();
            foreach (var (lo, hi, block) in big)
            {
                var a = (Vector3)lo;
                var b = (Vector3)hi;
                var surface = top[block];
                var rest = side[block];
                Face(verts, normals, colours, tris, new Vector3(a.x, b.y, a.z), new Vector3(a.x, b.y, b.z), new Vector3(b.x, b.y, b.z), new Vector3(b.x, b.y, a.z), Vector3.up, surface);
                Face(verts, normals, colours, tris, new Vector3(a.x, a.y, b.z), new Vector3(b.x, a.y, b.z), new Vector3(b.x, b.y, b.z), new Vector3(a.x, b.y, b.z), Vector3.forward, rest);
                Face(verts, normals, colours, tris, new Vector3(b.x, a.y, a.z), new Vector3(a.x, a.y, a.z), new Vector3(a.x, b.y, a.z), new Vector3(b.x, b.y, a.z), Vector3.back, rest);
                Face(verts, normals, colours, tris, new Vector3(b.x, a.y, b.z), new Vector3(b.x, a.y, a.z), new Vector3(b.x, b.y, a.z), new Vector3(b.x, b.y, b.z), Vector3.right, rest);
                Face(verts, normals, colours, tris, new Vector3(a.x, a.y, a.z), new Vector3(a.x, a.y, b.z), new Vector3(a.x, b.y, b.z), new Vector3(a.x, b.y, a.z), Vector3.left, rest);
            }
            // This object is kept outside drawn, so Dispose finds its mesh through the MeshFilter.
            bigObject = new GameObject("Far built, great fills");
            bigObject.transform.SetParent(parent, false);
            var mesh = new Mesh { name = bigObject.name, indexFormat = IndexFormat.UInt32 };
            mesh.SetVertices(verts);
            mesh.SetNormals(normals);
            mesh.SetColors(colours);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
            bigObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = bigObject.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
        }

        /// <summary>
        /// Destroys every tile mesh and object and the box mesh. After the first call, repeat calls
        /// return at once and Update and Changed do nothing.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            foreach (var (go, mesh) in drawn.Values)
            {
                if (mesh) UnityEngine.Object.Destroy(mesh);
                if (go) UnityEngine.Object.Destroy(go);
            }
            drawn.Clear();
            if (bigObject)
            {
                var filter = bigObject.GetComponent<MeshFilter>();
                if (filter && filter.sharedMesh) UnityEngine.Object.Destroy(filter.sharedMesh);
                UnityEngine.Object.Destroy(bigObject);
            }
        }
    }
}
