/*
 * Turns a figure's block body into chunked meshes and hangs them under the figure's root, centred
 * and scaled. CubesOf copies the blocks into a padded map, meshes it in 16-cell chunks with a
 * shared mesher, and caches the result per body. Dress then adds one renderer object per non-empty
 * mesh kind and a LampLit component. BlockModel builds one standalone block with its own mesh and
 * destroys that mesh when the object goes away.
 */
using System.Collections.Generic;
using Vellevan.Core;
using UnityEngine;

namespace Vellevan
{
    // Builds block meshes for a figure whose body is made of blocks.
    public static class BlockBodyView
    {
        /// <summary>
        /// Holds the four meshes of one 16-cell chunk, with a flag for each saying whether the
        /// mesher put any geometry into it.
        /// </summary>
        sealed class Cube
        {
            public Mesh Solid;
            public Mesh Plants;
            public Mesh Glass;
            public Mesh Leaves;
            public bool AnySolid;
            public bool AnyPlants;
            public bool AnyGlass;
            public bool AnyLeaves;
        }

        /// <summary>
        /// Returns null when the figure, its blocks, the body, the game, its world view or the
        /// client defs are missing, so callers must handle a missing object.
        /// </summary>
        public static GameObject Dress(FigureBody body, Figure figure, float size, Game game)
        {
            var blocks = figure?.Blocks;
            if (blocks == null || body == null || game == null || !game.worldView || game.Client?.Defs == null)
                return null;
            var cut = CubesOf(blocks, game);
            var parent = new GameObject("Blocks " + blocks.Structure);
            parent.transform.SetParent(body.Root, false);
            parent.transform.localScale = Vector3.one * size;
            // The minus one cancels the one-cell border that CubesOf adds, and half the size
            // centres the grid in x and z. For example, SizeX 4 gives an x offset of -(1 + 2) = -3
            // blocks, times size. In y only the border is removed, so the lowest block layer sits
            // at the root.
            parent.transform.localPosition = new Vector3(-(1f + blocks.SizeX / 2f), -1f, -(1f + blocks.SizeZ / 2f)) * size;
            // The world view's material is handed to Art so that the plant, glass and leaf
            // materials are derived from the same base.
            var skin = game.worldView.material;
            foreach (var cube in cut)
            {
                if (cube.AnySolid) Add(parent, cube.Solid, new[] { game.worldView.Drawn }, true);
                // Plant, glass and leaf meshes are drawn only when Art exists, and plants are the
                // one kind that casts no shadows.
                if (cube.AnyPlants && game.Art != null) Add(parent, cube.Plants, new[] { game.Art.Plants(skin) }, false);
                if (cube.AnyGlass && game.Art != null) Add(parent, cube.Glass, game.Art.Glass(skin), true);
                if (cube.AnyLeaves && game.Art != null) Add(parent, cube.Leaves, new[] { game.Art.Leaves(skin) }, true);
            }
            var lit = parent.AddComponent<LampLit>();
            lit.game = game;
            lit.property = "_LampAdd";
            return parent;
        }

        /// <summary>
        /// Each mesh gets its own child object. Receiving shadows is always on here, and only
        /// casting follows the flag.
        /// </summary>
        static void Add(GameObject parent, Mesh mesh, Material[] materials, bool shadows)
        {
            var go = new GameObject(mesh.name);
            go.transform.SetParent(parent.transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterials = materials;
            r.shadowCastingMode = shadows ? UnityEngine.Rendering.ShadowCastingMode.On : UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = true;
        }

        /// <summary>
        /// Caches chunks per body together with the Art they were built with. A cached entry is
        /// reused only while game.Art is the same reference; otherwise it is rebuilt and replaced.
        /// </summary>
        static readonly Dictionary<BlockBody, (LevelArt, List<Cube>)> made = new Dictionary<BlockBody, (LevelArt, List<Cube>)>();
        /// <summary>
        /// One mesher is shared by all builds, so CubesOf resets its Art and clears Light, Sky and
        /// Varied before every use.
        /// </summary>
        static readonly ChunkMesher mesher = new ChunkMesher();

        static List<Cube> CubesOf(BlockBody b, Game game)
        {
            if (made.TryGetValue(b, out var got) && ReferenceEquals(got.Item1, game.Art)) return got.Item2;
            var defs = game.Client.Defs;
            // The map is two cells larger on every axis and blocks are copied one cell in, leaving
            // an empty border all round. For example, a 3x3x3 body gives a 5x5x5 map.
            var map = new GameMap(b.SizeX + 2, b.SizeY + 2, b.SizeZ + 2, defs, null);
            for (var y = 0; y < b.SizeY; y++)
            for (var z = 0; z < b.SizeZ; z++)
            for (var x = 0; x < b.SizeX; x++)
            {
                var id = b.At(x, y, z);
                // Id zero counts as empty and is skipped. Every other block fills a box of exactly
                // one cell.
                if (id != 0) map.Fill(x + 1, y + 1, z + 1, x + 1, y + 1, z + 1, id);
            }
            ChunkMesher.AskCard();
            mesher.Art = game.Art;
            mesher.Light = null;
            mesher.Sky = null;
            mesher.Varied = null;
            var cut = new List<Cube>();
            const int size = 16;
            // The map is walked in 16-cell steps, so a map 20 wide gives chunks starting at x 0
            // and 16.
            for (var y = 0; y < map.World.SizeY; y += size)
            for (var z = 0; z < map.World.SizeZ; z += size)
            for (var x = 0; x < map.World.SizeX; x += size)
            {
                var tag = $"{b.Structure} {x / size} {y / size} {z / size}";
                var o = new Cube
                {
                    Solid = new Mesh { name = "Body blocks " + tag },
                    Plants = new Mesh { name = "Body plants " + tag },
                    Glass = new Mesh { name = "Body glass " + tag },
                    Leaves = game.Art == null ? null : new Mesh { name = "Body leaves " + tag }
                };
                // Build's return value becomes AnySolid, while the other three flags come back
                // through out parameters.
                o.AnySolid = mesher.Build(map.World, x, y, z, o.Solid, o.Plants, o.Glass, o.Leaves, out o.AnyPlants, out o.AnyGlass, out o.AnyLeaves);
                cut.Add(o);
            }
            made[b] = (game.Art, cut);
            return cut;
        }
    }

    // Draws a single block as its own object, using the world's materials for that block.
    public sealed class BlockModel : MonoBehaviour
    {
        /// <summary>
        /// Owned by this component alone, because every Make call creates a new mesh, so OnDestroy
        /// frees it.
        /// </summary>
        Mesh mesh;

        /// <summary>
        /// Returns null unless the block, the game, the world view and its Drawn material all
        /// exist. The mesh comes from ChunkMesher.Single and the materials from the world view's
        /// choice for this block. Unlike Dress, receiving shadows follows the flag here too.
        /// </summary>
        public static GameObject Make(BlockDef block, Game game, Transform parent, float size, bool shadows = true)
        {
            if (block == null || game == null || !game.worldView || !game.worldView.Drawn) return null;
            var go = new GameObject("Block " + block.Name);
            go.transform.SetParent(parent, false);
            go.transform.localScale = Vector3.one * size;
            var model = go.AddComponent<BlockModel>();
            model.mesh = new Mesh { name = "Block " + block.Name };
            ChunkMesher.Single(block, model.mesh, game.Art, game.Client?.Defs);
            go.AddComponent<MeshFilter>().sharedMesh = model.mesh;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterials = game.worldView.DrawnFor(block);
            r.shadowCastingMode = shadows ? UnityEngine.Rendering.ShadowCastingMode.On : UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = shadows;
            var lit = go.AddComponent<LampLit>();
            lit.game = game;
            lit.property = "_LampAdd";
            return go;
        }

        void OnDestroy()
        {
            if (mesh) Destroy(mesh);
        }
    }
}
