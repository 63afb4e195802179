/*
 * Keeps the distant land as square rings of meshes around the camera, each ring coarser and wider
 * than the one inside it, together with far trees and far buildings. The constructor builds
 * per-kind colour tables and sends the ground-slot arrays to the shaders as globals, then makes or
 * takes over the rings. Each frame, Update applies any finished background build and starts a new
 * one on a worker task when the eye has drifted too far from a ring's centre. It also passes each
 * ring an inner cutoff so the ring leaves out what the rings inside it already draw. After a
 * ring's mesh is applied, a light picture of normals and hill shade is worked out on another task
 * and uploaded by Lighten. On a small level started with a "-far-whole" path, one ring covers the
 * whole map and its mesh is read from, or baked into, a binary file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Vellevan.Core;
using UnityEngine;
using Terrain = Vellevan.Core.Terrain;

namespace Vellevan
{
    /// <summary>
    /// The wide land, held as rings of sheets around the eye. A ring is one
    /// <see cref="FarView.Cells"/> by <see cref="FarView.Cells"/> grid, each cell <see cref="Ring.Step"/>
    /// blocks wide, and the rings go out to <see cref="FarView.Reach"/> blocks.
    /// </summary>
    public sealed partial class FarView : IDisposable
    {
        /// <summary>How far from the eye the farthest ring reaches.</summary>
        public static int Reach => Steps[Steps.Length - 1] * (Cells / 2 - Recentre);

        /// <summary>The cells a side of every ring.</summary>
        public const int Cells = 256;

        /// <summary>How far the eye has to move, in cells, before a ring is moved to be in the middle of it again.</summary>
        public const int Recentre = 6;

        /// <summary>
        /// Blocks by which the far ground reaches in under the edge of the near view. Update
        /// subtracts it from the view distance to get the first inner cutoff, and the constructor
        /// subtracts it, times a ring's step, from the ring's half-width where smoothing begins.
        /// </summary>
        public const int UnderTheBlocks = 24;

        public const float HazeShare = 0.15f;
        /// <summary>
        /// These two are sent to the shaders together in the global blue-air vector while
        /// GraphicsItems.BlueAir is on; Update sends zeros otherwise, and Dispose sends zeros too.
        /// </summary>
        public const float BlueAirMost = 0.35f;
        public const float BlueAirOver = 2500f;

        /// <summary>How many kinds of ground the far shader has slots for.</summary>
        public const int Kinds = 8;

        /// <summary>How far the eye has to be under the ground, in blocks, before it can count as buried.</summary>
        public const int BuriedFrom = 16;

        /// <summary>
        /// Degrees the sun must turn away from the direction a ring's shadows were last cast for,
        /// before Lighten casts them again.
        /// </summary>
        private const float ShadeAfter = 1f;
        /// <summary>
        /// The block width of a cell in the single whole-map ring. With WholeCells this gives 2 *
        /// 384 = 768 blocks across, the largest level size WholeCache allows.
        /// </summary>
        private const int WholeStep = 2;
        private const int WholeCells = 384;
        /// <summary>
        /// The first value of a whole-map cache file. ReadOrBake rejects a file that does not begin
        /// with it.
        /// </summary>
        private const uint WholeMark = 843335746u;

        /// <summary>
        /// The block width of one cell in each ring, from the inside out. Each step doubles the one
        /// before, so with the same 256 cells a ring covers twice the width of the ring inside it.
        /// Ring 0 reaches 4 * 128 = 512 blocks either side of its centre.
        /// </summary>
        public static readonly int[] Steps = { 4, 8, 16, 32 };

        /// <summary>
        /// Per-channel factors that darken the far colour of see-through, non-glowing liquids.
        /// </summary>
        public static readonly Vector3 DeepWater = new Vector3(0.45f, 0.62f, 0.95f);

        /// <summary>
        /// Property ids are looked up once here, so the per-frame calls to set them need no string
        /// lookup.
        /// </summary>
        private static readonly int InnerId = Shader.PropertyToID("_Inner");
        private static readonly int BlueAirId = Shader.PropertyToID("_VellevanBlueAir");
        private static readonly int MorphId = Shader.PropertyToID("_Morph");
        private static readonly int LightTexId = Shader.PropertyToID("_LightTex");
        private static readonly int LightId = Shader.PropertyToID("_Light");
        private static readonly int Light2Id = Shader.PropertyToID("_Light2");
        private static readonly int AirSunId = Shader.PropertyToID("_VellevanAirSun");
        private static readonly int LayersId = Shader.PropertyToID("_VellevanFarLayers");
        private static readonly int TintId = Shader.PropertyToID("_VellevanFarTint");
        private static readonly int UnderTintId = Shader.PropertyToID("_VellevanFarUnderTint");
        private static readonly int TopId = Shader.PropertyToID("_VellevanFarTop");
        private static readonly int SideId = Shader.PropertyToID("_VellevanFarSide");
        private static readonly int UnderId = Shader.PropertyToID("_VellevanFarUnder");
        private static readonly int TreesId = Shader.PropertyToID("_VellevanFarTrees");
        private static readonly int DeepId = Shader.PropertyToID("_VellevanFarDeep");

        private readonly Terrain terrain;
        private readonly bool continuousTerrain;
        private readonly int sizeX;
        private readonly int sizeY;
        private readonly int sizeZ;
        /// <summary>
        /// Indexed by block kind. Entry 0 stays transparent black because the filling loop starts
        /// at 1. Crowns, Slots and TrueTint all read this table.
        /// </summary>
        private readonly Color[] colourOf;
        private readonly Color[] liquidOf;
        /// <summary>
        /// The shader slot of each block kind, as filled in by Slots.
        /// </summary>
        private readonly int[] slotOf;
        /// <summary>
        /// Set by Slots when there are more ground kinds than the shader has slots, so that some
        /// kinds share a slot.
        /// </summary>
        private bool manyKinds;
        private readonly Color[] crownOf;
        /// <summary>
        /// Indexed as [region][kind]. Null when no region tints any kind; LandTint and TrueTint
        /// then leave colours as they are.
        /// </summary>
        private readonly Vector3[][] landRatio;
        /// <summary>
        /// Ordered from the innermost ring outwards, or holding only one ring for the whole map.
        /// Entries can be null only after a later FarView has taken them over.
        /// </summary>
        private readonly Ring[] rings;
        public readonly FarTrees Trees;
        public readonly FarBuilt Built;
        private readonly Material builtMaterial;
        /// <summary>
        /// The camera whose far plane Update raised, and that plane's earlier value; Dispose puts
        /// the value back.
        /// </summary>
        private Camera raised;
        private float cameraWas;
        private bool disposed;
        private bool wasBuried;
        private readonly World world;
        /// <summary>
        /// The cache file path, or null when the whole-map mode is off.
        /// </summary>
        private readonly string wholeCache;
        /// <summary>
        /// The block kind that owns each slot, indexed by slot. Starts empty so TrueTint can index
        /// it safely before Slots has run.
        /// </summary>
        private int[] slotKind = new int[0];

        /// <summary>
        /// Set by each constructor to the larger of the world's two sides, kept between 600 and
        /// Reach. A 2000 by 1000 world gives 2000; a 300-wide world gives 600.
        /// </summary>
        public static float FogReach { get; private set; } = 600f;

        /// <summary>
        /// Shrinks as FogReach grows, for example 1.73 / 600 ≈ 0.00288 at the smallest reach.
        /// </summary>
        public static float ClearFog => 1.73f / FogReach;

        /// <summary>
        /// Static, so it is shared across instances. Each Update while the eye is not buried sets
        /// it true, and Dispose sets it false.
        /// </summary>
        public static bool Showing { get; private set; }

        /// <summary>
        /// 3904 * 1.25 = 4880 blocks with the present steps. Update raises a camera's far plane to
        /// this value when it is shorter.
        /// </summary>
        public static float CameraReach => Reach * 1.25f;

        public double LastLightMs { get; private set; }

        public double LastShadeMs { get; private set; }

        /// <summary>
        /// Tiles a side in each ring's mesh: a 4 by 4 grid of 16 tiles while
        /// GraphicsItems.FarCulled is on, one tile otherwise. The whole-map cache file name carries
        /// this count.
        /// </summary>
        public static int TilesAcross => GraphicsItems.FarCulled ? 4 : 1;

        /// <summary>
        /// Light samples a side: 512 for the two inner rings and 256 for the others. With 256 cells
        /// this gives texels of 4 * 256 / 512 = 2 blocks for ring 0, 4 for ring 1, 16 for ring 2
        /// and 32 for ring 3.
        /// </summary>
        public static int LightSide(int ring) => ring >= 2 ? Cells : 512;

        public int RingsShown { get; private set; }

        public double LastMadeMs { get; private set; }

        public int LastColumns { get; private set; }

        public int Triangles { get; private set; }

        public bool Settled
        {
            // True only when every ring has a mesh and has neither a rebuild pending nor a build
            // running. Beyond that, a buried eye is enough; otherwise trees and buildings must
            // also be settled, and a null one counts as settled.
            get
            {
                foreach (var ring in rings)
                    if (!ring.Made || ring.Refresh || ring.Making != null)
                        return false;
                return wasBuried || (Trees == null || Trees.Settled) && (Built == null || Built.Settled);
            }
        }

        /// <summary>
        /// A view with no earlier view to take rings over from, no offset, and continuousTerrain
        /// off.
        /// </summary>
        public FarView(World world, Terrain terrain, LevelArt art, Transform parent)
            : this(world, terrain, art, parent, false, null, default) { }

        /// <summary>
        /// Made after <paramref name="previous"/>, whose finished rings are taken over and moved
        /// by <paramref name="offset"/>, to be made again where they now stand.
        /// </summary>
        internal FarView(World world, Terrain terrain, LevelArt art, Transform parent,
            bool continuousTerrain, FarView previous, Vector2Int offset)
        {
            this.terrain = terrain;
            this.continuousTerrain = continuousTerrain;
            this.world = world;
            sizeX = world.SizeX;
            sizeY = world.SizeY;
            sizeZ = world.SizeZ;

            // Static, so the most recently constructed view decides the fog reach for all of them.
            FogReach = Mathf.Max(600f, Mathf.Min(Reach, Mathf.Max(sizeX, sizeZ)));
            var blocks = world.Defs.Blocks;
            colourOf = new Color[blocks.Count];
            // Without art, every kind gets the same plain green.
            for (int i = 1; i < blocks.Count; i++)
                colourOf[i] = art != null ? art.MeanTop(i, blocks[i]) : new Color(0.3f, 0.4f, 0.2f);

            // The water at a distance, dimmed for deep water as it is up close.
            liquidOf = new Color[blocks.Count];
            for (int i = 1; i < blocks.Count; i++)
            {
                liquidOf[i] = art != null ? art.MeanTop(i, blocks[i]) * 1.03092784f : new Color(0.05f, 0.15f, 0.3f);
                // The multiplication is per channel. Water of mean colour (0.2, 0.4, 0.6) becomes
                // (0.09, 0.248, 0.57), and its alpha is kept.
                if (blocks[i].Shape == BlockShape.Liquid && blocks[i].See > 0 && !blocks[i].Glow)
                    liquidOf[i] = new Color(liquidOf[i].r * DeepWater.x, liquidOf[i].g * DeepWater.y,
                        liquidOf[i].b * DeepWater.z, liquidOf[i].a);
            }

            // Crowns and Slots both read colourOf, so they must come after the loops above. Slots
            // also sends the slot arrays to the shaders as globals and fills slotKind.
            crownOf = Crowns(terrain);

            slotOf = Slots(world, terrain, art);
            landRatio = LandRatios(terrain, blocks);

            var shader = Shader.Find("Vellevan/FarGround");
            // Must be set before the next line, because WholeMap only tests this field.
            wholeCache = WholeCache(sizeX, sizeZ);
            // One ring, at full detail, when the whole level is to be shown.
            rings = new Ring[WholeMap ? 1 : Steps.Length];
            int across = TilesAcross;
            for (int r = 0; r < rings.Length; r++)
            {
                // A finished ring from the earlier view is taken over, and its entry there is set
                // to null so that view's Dispose skips it and does not destroy it.
                if (previous != null && previous.rings[r].Made)
                {
                    Ring moved = previous.rings[r];
                    previous.rings[r] = null;
                    rings[r] = moved;
                    // The old mesh moves with the offset and stays on show, but any pending builds
                    // are dropped. Refresh makes the next Update build the ring again where it now
                    // stands.
                    moved.Centre += offset;
                    moved.Object.transform.localPosition =
                        new Vector3(moved.Centre.x, 0f, moved.Centre.y);
                    moved.Making = null;
                    moved.LightMaking = null;
                    moved.ShadeMaking = null;
                    moved.Refresh = true;
                    // The uploaded light's origin in the _Light vector is shifted by the same
                    // offset, so the old light picture still lines up until a new one arrives.
                    if (moved.LightNow != null)
                    {
                        moved.LightNow.Centre += offset;
                        Vector4 where = moved.Material.GetVector(LightId);
                        moved.Material.SetVector(LightId,
                            new Vector4(where.x + offset.x, where.y + offset.y, where.z, where.w));
                    }
                    // A ring that had no triangles stays hidden.
                    moved.Object.SetActive(moved.Shown > 0);
                }
                else
                {
                    int rStep = WholeMap ? WholeStep : Steps[r];
                    var ringObject = new GameObject(WholeMap
                        ? "Far ground, the whole map"
                        : $"Far ground, every {rStep}");
                    ringObject.transform.SetParent(parent, false);

                    var material = new Material(shader) { name = ringObject.name };
                    if (art != null && art.Blocks)
                        material.SetTexture("_Tex", art.Blocks);
                    // The ring's half-width in blocks: 4 * 128 = 512 for ring 0, or 2 * 192 = 384
                    // for the whole map.
                    float ringDistance = rStep * (UsedCells / 2);
                    // The outermost ring never smooths, since no ring lies beyond it.
                    bool smooth = GraphicsItems.SmoothJoins && r < rings.Length - 1;
                    // For ring 0, smoothing runs from 512 - 24 * 4 = 416 to 512 - 4 * 4 = 496
                    // blocks. The 1e9 pair puts both ends beyond any real distance.
                    material.SetVector(MorphId,
                        smooth
                            ? new Vector4(ringDistance - UnderTheBlocks * rStep, ringDistance - 4f * rStep, 0f, 0f)
                            : new Vector4(1e9f, 1e9f, 0f, 0f));

                    // Every tile shares the ring's one material. Indices are 32-bit because a
                    // single-tile ring of 256 cells has 257 * 257 = 66049 corners, more than
                    // 16-bit indices can address.
                    var tiles = new Tile[across * across];
                    for (int b = 0; b < tiles.Length; b++)
                    {
                        var child = new GameObject(across == 1
                            ? ringObject.name
                            : $"{ringObject.name}, tile {b % across} {b / across}");
                        child.transform.SetParent(ringObject.transform, false);

                        var mesh = new Mesh {
                            name = child.name, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
                        // Marked dynamic because Apply rewrites the mesh on every rebuild.
                        mesh.MarkDynamic();
                        child.AddComponent<MeshFilter>().sharedMesh = mesh;
                        var renderer = child.AddComponent<MeshRenderer>();
                        renderer.sharedMaterial = material;
                        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                        renderer.receiveShadows = false;
                        // Each tile stays inactive until Apply gives it triangles.
                        child.SetActive(false);
                        tiles[b] = new Tile { Object = child, Mesh = mesh };
                    }
                    ringObject.SetActive(false);

                    Texture2D light = null;
                    if (GraphicsItems.FinerSlopes || GraphicsItems.HillShadows)
                    {
                        // One picture the whole ring is lit from, with a border ring of
                        // the terrain either side of the cells, so the ones at the edge
                        // are lit by what really is beside them.
                        light = new Texture2D(LightSamples(r), LightSamples(r),
                            TextureFormat.RGBA32, false, true)
                        {
                            name = ringObject.name + ", light",
                            wrapMode = TextureWrapMode.Clamp,
                            filterMode = FilterMode.Bilinear,
                        };
                        material.SetTexture(LightTexId, light);
                    }
                    // Both vectors stay zero, with the finer-slope and hill-shadow switches off,
                    // until Upload sends the first finished light.
                    material.SetVector(LightId, Vector4.zero);
                    material.SetVector(Light2Id, Vector4.zero);

                    rings[r] = new Ring {
                        Step = rStep, Object = ringObject, Tiles = tiles, Material = material,
                        Light = light };
                }
            }

            // With no far trees at all, the object is disposed and dropped. Settled, Update and
            // Dispose all treat a null here as nothing to do.
            Trees = new FarTrees(world, terrain, art);
            if (!Trees.Any) { Trees.Dispose(); Trees = null; }

            // What is built far off, under a material of its own made from the same shader.
            var builtMaterial = new Material(shader) { name = "Far built" };
            this.builtMaterial = builtMaterial;
            Built = new FarBuilt(world, art, builtMaterial, parent);
        }

        /// <summary>
        /// The colour a grow rule's crown is seen in from far off: the leaves of its tree, or the
        /// mean of the topmost block of every column of its pattern.
        /// </summary>
        private Color[] Crowns(Terrain t)
        {
            // Each grow rule starts with a dark green crown, which stays when the tree has no
            // usable leaf kind or the pattern has no visible block.
            var crowns = new Color[t.Grows.Count];
            for (int g = 0; g < crowns.Length; g++)
            {
                var rule = t.Grows[g];
                crowns[g] = new Color(0.1f, 0.25f, 0.08f, 1f);
                if (rule.Tree != null)
                {
                    if (rule.Tree.Leaves > 0 && rule.Tree.Leaves < colourOf.Length)
                        crowns[g] = colourOf[rule.Tree.Leaves];
                }
                else if (rule.Pattern != null && rule.Pattern.Length != 0)
                {
                    // Holds the highest non-air block of each (x, z) column of the pattern. When
                    // two blocks share the same height, the first one seen is kept.
                    var tops = new Dictionary<(int X, int Z), (int Y, ushort Kind)>();
                    foreach (var cell in rule.Pattern)
                    {
                        ushort kind = BlockValue.Kind(cell.Value);
                        if (kind == 0 || kind >= colourOf.Length) continue;
                        if (!tops.TryGetValue((cell.X, cell.Z), out var top) || cell.Y > top.Y)
                            tops[(cell.X, cell.Z)] = (cell.Y, kind);
                    }
                    // The crown is the plain mean of the column tops. Two columns topped with
                    // (0.2, 0.6, 0.2) and (0.4, 0.4, 0.2) give (0.3, 0.5, 0.2). Alpha is then set
                    // back to 1.
                    if (tops.Count != 0)
                    {
                        var sum = new Color(0f, 0f, 0f, 0f);
                        foreach (var top in tops.Values)
                            sum += colourOf[top.Kind];
                        crowns[g] = sum / tops.Count;
                        crowns[g].a = 1f;
                    }
                }
            }
            return crowns;
        }

        /// <summary>
        /// What each of the terrain's regions does to each kind's colour, as the factor in linear
        /// light that turns the kind's own tint into the region's. Null when no region tints any kind.
        /// </summary>
        private static Vector3[][] LandRatios(Terrain t, IReadOnlyList<BlockDef> blocks)
        {
            var regions = t.Regions;
            // Null when there are no regions, or when no region has a tint colour of zero or
            // above; a negative colour means no tint.
            if (regions == null) return null;
            bool any = false;
            foreach (var r in regions.All)
                foreach (var tint in r.Tints)
                    if (tint.Colour >= 0) any = true;
            if (!any) return null;
            var ratios = new Vector3[regions.Count][];
            for (int ri = 0; ri < regions.Count; ri++)
            {
                ratios[ri] = new Vector3[blocks.Count];
                // A ratio of one leaves a kind's colour as it is, for every kind that a region
                // does not tint.
                for (int i = 0; i < blocks.Count; i++) ratios[ri][i] = Vector3.one;
                foreach (var tint in regions[ri].Tints)
                {
                    if (tint.Colour < 0 || tint.Kind >= blocks.Count) continue;
                    var kindTint = LevelArt.Tint(blocks[tint.Kind]);
                    // The colour is packed as 0xRRGGBB and turned into linear light, as the ratio
                    // requires.
                    var regionTint = new Color(
                        ((tint.Colour >> 16) & 255) / 255f,
                        ((tint.Colour >> 8) & 255) / 255f,
                        (tint.Colour & 255) / 255f).linear;
                    // Each channel of the kind's tint is floored at 0.05 before dividing. A kind
                    // red of 0.5 under a region red of 0.25 gives 0.5; a kind red of 0.01 is
                    // divided as 0.05, so the ratio stays bounded.
                    ratios[ri][tint.Kind] = new Vector3(
                        regionTint.r / Mathf.Max(0.05f, kindTint.r),
                        regionTint.g / Mathf.Max(0.05f, kindTint.g),
                        regionTint.b / Mathf.Max(0.05f, kindTint.b));
                }
            }
            return ratios;
        }

        /// <summary>
        /// The tint the terrain's regions give the mixed kinds at one place of the map, blended by
        /// each region's weight there and each kind's share; one where no region tints anything.
        /// </summary>
        private Vector4 LandTint(int x, int z, ReadOnlySpan<ushort> kinds, ReadOnlySpan<float> shares, int mixed)
        {
            if (landRatio == null) return Vector4.one;
            Span<long> weights = stackalloc long[landRatio.Length];
            // Region weights are read at the position clamped into the map, and are treated as
            // 16.16 fixed point, being divided by 65536 below.
            terrain.RegionWeights(Mathf.Clamp(x, 0, sizeX - 1), Mathf.Clamp(z, 0, sizeZ - 1), weights, 0ul);
            var total = Vector3.zero;
            float sum = 0f;
            for (int c = 0; c < mixed; c++)
            {
                ushort kind = kinds[c];
                for (int ri = 0; ri < weights.Length; ri++)
                {
                    if (weights[ri] <= 0L) continue;
                    // Each kind's share is multiplied by each region's weight. One kind with share
                    // 1, in two regions weighted 32768 each with ratios (2, 1, 1) and (1, 1, 1),
                    // gives (1.5, 1, 1).
                    float w = shares[c] * (weights[ri] / 65536f);
                    var ratio = kind < landRatio[ri].Length ? landRatio[ri][kind] : Vector3.one;
                    total += ratio * w;
                    sum += w;
                }
            }
            // Returns one when nothing had weight, so no tint is applied.
            if (sum <= 0f) return Vector4.one;
            total /= sum;
            return new Vector4(total.x, total.y, total.z, 1f);
        }

        /// <summary>Whether the eye is under the ground of a level with caves, with something solid above it.</summary>
        public bool Buried(Vector3 eye)
        {
            // Only a level that has cave kinds can bury the eye.
            if (terrain.Caves == null || terrain.Caves.Kinds.Count == 0) return false;
            int x = Mathf.Clamp(Mathf.FloorToInt(eye.x), 0, sizeX - 1);
            int z = Mathf.Clamp(Mathf.FloorToInt(eye.z), 0, sizeZ - 1);
            int y = Mathf.FloorToInt(eye.y);
            // FineHeight is fixed point, so it is divided by 65536. With the surface at 80 and the
            // eye at 70, the depth is 10, under 16, so the eye is not buried.
            if (terrain.FineHeight(x, z) / 65536f - eye.y < BuriedFrom) return false;
            // Looks up at most 64 blocks above the eye for a solid block, and stops at the top of
            // the world.
            for (int up = 1; up <= 64 && y + up < sizeY; up++)
                if (world.Solid(x, y + up, z))
                    return true;
            return false;
        }

        /// <summary>
        /// The height of one ground step in blocks: whole, half, or a sixteenth for any other
        /// setting. Slots uses it for the band of side colour.
        /// </summary>
        private static float StepHeight(Terrain t)
        {
            switch (t.Step)
            {
                case GroundStep.Whole: return 1f;
                case GroundStep.Half: return 0.5f;
                default: return 0.0625f;
            }
        }

        /// <summary>
        /// Gives every kind of ground one of the shader's <see cref="Kinds"/> slots, and sends the
        /// slots' layers and colours to the shader. With more kinds than slots, the slots go to the
        /// kinds farthest apart in colour and every other kind shares the slot nearest its colour.
        /// </summary>
        private int[] Slots(World world, Terrain t, LevelArt art)
        {
            var blocks = world.Defs.Blocks;
            var slots = new int[blocks.Count];
            // A value of -1 marks a kind that is not ground. Add marks ground kinds with -2 until
            // they are given a slot.
            for (int k = 0; k < slots.Length; k++) slots[k] = -1;
            var chosen = new List<int>();
            var all = new List<int>();

            void Add(int kind)
            {
                // Air, kinds out of range and kinds already added are ignored, so all holds each
                // ground kind once, in the order first met.
                if (kind <= 0 || kind >= slots.Length || slots[kind] != -1) return;
                slots[kind] = -2;
                all.Add(kind);
            }

            // Squared distance between two colours, measured in gamma space.
            float Distance(int a, int b)
            {
                var ca = colourOf[a].gamma;
                var cb = colourOf[b].gamma;
                return (ca.r - cb.r) * (ca.r - cb.r) + (ca.g - cb.g) * (ca.g - cb.g) + (ca.b - cb.b) * (ca.b - cb.b);
            }

            Vector4 Rgb(Color c) => new Vector4(c.r, c.g, c.b, 1f);

            // The terrain's own rules come first, so the first of them, or the deep kind when
            // there are no rules, is all[0], the seed of the choice below.
            foreach (var rule in t.Rules) Add(rule.Kind);
            Add(t.Deep);
            if (t.Regions != null)
            {
                foreach (var region in t.Regions.All)
                {
                    if (region.Rules == null) continue;
                    foreach (var rule in region.Rules) Add(rule.Kind);
                    Add(region.Deep);
                }
            }

            if (all.Count <= Kinds)
            {
                chosen.AddRange(all);
            }
            else
            {
                // Farthest-point choice: each round adds the unchosen kind whose nearest chosen
                // kind is farthest away. On a tie the kind met earliest wins, because the
                // comparison is strict.
                chosen.Add(all[0]);
                while (chosen.Count < Kinds)
                {
                    int best = -1;
                    float bestDistance = -1f;
                    foreach (int kind in all)
                    {
                        if (chosen.Contains(kind)) continue;
                        float nearest = float.MaxValue;
                        foreach (int other in chosen)
                            nearest = Mathf.Min(nearest, Distance(kind, other));
                        if (nearest > bestDistance)
                        {
                            bestDistance = nearest;
                            best = kind;
                        }
                    }
                    chosen.Add(best);
                }
                manyKinds = true;
            }

            for (int s = 0; s < chosen.Count; s++) slots[chosen[s]] = s;
            // Every kind left over shares the slot of the chosen kind nearest in colour; on a tie
            // the lower slot wins.
            foreach (int kind in all)
            {
                if (slots[kind] >= 0) continue;
                int nearest = 0;
                for (int s = 1; s < chosen.Count; s++)
                    if (Distance(kind, chosen[s]) < Distance(kind, chosen[nearest]))
                        nearest = s;
                slots[kind] = nearest;
            }
            slotKind = chosen.ToArray();
            // Kinds that are not ground get the last used slot, or slot 0 when no kind was chosen
            // at all.
            for (int k = 0; k < slots.Length; k++)
                if (slots[k] < 0) slots[k] = Mathf.Max(0, chosen.Count - 1);

            var layers = new Vector4[Kinds];
            var tints = new Vector4[Kinds];
            var underTints = new Vector4[Kinds];
            var tops = new Vector4[Kinds];
            var sides = new Vector4[Kinds];
            var unders = new Vector4[Kinds];
            for (int s = 0; s < Kinds; s++)
            {
                // Slots past the chosen kinds fall back to kind 0, which gives white tints and
                // grey colours.
                int kind = s < chosen.Count ? chosen[s] : 0;
                // The deep kind, and every kind when the terrain has no Under kind, lies over the
                // deep kind. An under kind that is out of range falls back to the kind itself.
                int under = kind == t.Deep || t.Under == 0 ? t.Deep : t.Under;
                if (under <= 0 || under >= blocks.Count) under = kind;
                var grey = new Color(0.5f, 0.5f, 0.5f);
                layers[s] = new Vector4(
                    art != null ? art.Layer(kind, 4) : 0,
                    art != null ? art.Layer(kind, 0) : 0,
                    art != null ? art.Layer(under, 0) : 0,
                    0f);
                tints[s] = kind > 0 ? Rgb(LevelArt.Tint(blocks[kind])) : Vector4.one;
                underTints[s] = under > 0 ? Rgb(LevelArt.Tint(blocks[under])) : Vector4.one;
                tops[s] = Rgb(kind > 0 ? colourOf[kind] : grey);
                // The side colour is the kind's mean over a band from 0 to one ground step high.
                sides[s] = Rgb(kind > 0 && art != null
                    ? art.MeanBand(kind, 0, StepHeight(t), blocks[kind])
                    : kind > 0 ? colourOf[kind] : grey);
                unders[s] = Rgb(under > 0 && art != null
                    ? art.MeanSide(under, blocks[under])
                    : under > 0 ? colourOf[under] : grey);
            }
            Shader.SetGlobalVectorArray(LayersId, layers);
            Shader.SetGlobalVectorArray(TintId, tints);
            Shader.SetGlobalVectorArray(UnderTintId, underTints);
            Shader.SetGlobalVectorArray(TopId, tops);
            Shader.SetGlobalVectorArray(SideId, sides);
            Shader.SetGlobalVectorArray(UnderId, unders);

            // The w component carries the terrain's UnderDepth, floored at zero.
            var deep = t.Deep > 0 && t.Deep < blocks.Count
                ? art != null ? art.MeanSide(t.Deep, blocks[t.Deep]) : colourOf[t.Deep]
                : new Color(0.5f, 0.5f, 0.5f);
            Shader.SetGlobalVector(DeepId, new Vector4(deep.r, deep.g, deep.b, Mathf.Max(0, t.UnderDepth)));
            return slots;
        }

        public void Update(Camera camera, int viewDistance, float notDrawnFrom = float.MaxValue, bool outsideInSight = true)
        {
            // Does nothing once disposed, or when the camera has been destroyed.
            if (disposed || !camera) return;
            var eye = SceneOrigin.ToWorld(camera.transform.position);
            // When outsideInSight is false, the eye counts as buried whatever the ground around
            // it.
            bool buried = !outsideInSight || Buried(eye);
            // Ring objects are switched only when the buried state changes. A ring comes back only
            // if it is made and has triangles.
            if (buried != wasBuried)
            {
                wasBuried = buried;
                foreach (var ring in rings)
                    if (ring != null && ring.Object)
                        ring.Object.SetActive(!buried && ring.Made && ring.Shown > 0);
            }

            if (buried)
            {
                // Hidden, the rings are still kept where the eye is, but not lit.
                for (int r = 0; r < rings.Length; r++)
                {
                    var ring = rings[r];
                    // Finished builds are still applied while buried, but Lighten is not called,
                    // so no light is uploaded or cast again.
                    if (ring.Making != null && ring.Making.IsCompleted) Apply(ring);
                    var target = Target(eye, ring.Step);
                    // A ring is stale if it was never made, is marked for refresh, or its snapped
                    // target lies more than Recentre steps from its centre on either axis. For
                    // ring 0 that is more than 24 blocks.
                    bool stale = !ring.Made || ring.Refresh
                        || Mathf.Max(Mathf.Abs(target.x - ring.Centre.x), Mathf.Abs(target.y - ring.Centre.y)) > Recentre * ring.Step;
                    if (ring.Making == null && stale) Start(ring, target, r);
                }
                return;
            }

            if (camera.farClipPlane < CameraReach)
            {
                // The camera and its own far plane are remembered the first time that camera is
                // raised, so Dispose can put the plane back.
                if (raised != camera)
                {
                    raised = camera;
                    cameraWas = camera.farClipPlane;
                }
                camera.farClipPlane = CameraReach;
            }

            int shown = 0;
            int triangles = 0;
            // For a view distance of 256 this starts at 232, unless notDrawnFrom is nearer. Trees
            // and buildings get this cutoff before the rings widen it.
            float inner = Mathf.Min(viewDistance - UnderTheBlocks, notDrawnFrom);
            Trees?.Update(eye, Mathf.Max(0f, inner));
            Built?.Update(Mathf.Max(0f, inner));
            // Worked out once a frame and shared by every ring's Lighten.
            var sun = SunWay();
            for (int r = 0; r < rings.Length; r++)
            {
                var ring = rings[r];
                if (ring.Making != null && ring.Making.IsCompleted) Apply(ring);
                if (ring.Light != null) Lighten(ring, sun);
                var target = Target(eye, ring.Step);
                bool stale = !ring.Made || ring.Refresh
                    || Mathf.Max(Mathf.Abs(target.x - ring.Centre.x), Mathf.Abs(target.y - ring.Centre.y)) > Recentre * ring.Step;
                if (ring.Making == null && stale) Start(ring, target, r);
                // Each ring receives the cutoff as widened by the rings inside it, before its own
                // coverage is added.
                ring.Material.SetFloat(InnerId, Mathf.Max(0f, inner));
                if (ring.Made && ring.Object.activeSelf)
                {
                    shown++;
                    triangles += ring.Shown;
                    // The next ring out leaves out what this one already covers.
                    float half = ring.Step * (Cells / 2);
                    float off = Mathf.Max(Mathf.Abs(eye.x - ring.Centre.x), Mathf.Abs(eye.z - ring.Centre.y));
                    inner = Mathf.Max(inner, half - off - ring.Step);
                }
            }
            RingsShown = shown;
            Triangles = triangles;
            Showing = true;
            Shader.SetGlobalVector(BlueAirId, GraphicsItems.BlueAir
                ? new Vector4(BlueAirMost, BlueAirOver, 0f, 0f)
                : Vector4.zero);
        }

        /// <summary>
        /// Rounds to the nearest multiple of the step. Snap(13, 4) rounds 3.25 to 3 and gives 12.
        /// </summary>
        private static int Snap(float v, int step) => Mathf.RoundToInt(v / step) * step;

        /// <summary>How far out from its centre a ring leaves the ground to the ring inside it.</summary>
        private float SkipInside(int index)
        {
            // No hole is left for continuous terrain or the whole map. Otherwise the holes are 76,
            // 400, 800 and 1600 blocks for rings 0 to 3.
            if (continuousTerrain || WholeMap) return 0f;
            return index == 0
                ? 104 - 7 * Steps[index]
                : Steps[index - 1] * 114 - 7 * Steps[index];
        }

        private void Start(Ring ring, Vector2Int at, int index)
        {
            // Everything the worker needs is copied to locals first. MakingAt records where the
            // result belongs, because Apply places the ring there, not where the eye is when the
            // task ends.
            var t = terrain;
            int sx = sizeX, sy = sizeY, sz = sizeZ;
            int step = ring.Step;
            float skip = SkipInside(index);
            // Grows with the step: 1.4 for ring 0 and 8.4 for ring 3.
            float lower = 0.4f + 0.25f * step;
            ring.MakingAt = at;
            int across = TilesAcross;
            Func<RingData> make = () => Make(t, sx, sy, sz, at, step, lower, skip);
            // The whole-map ring goes through ReadOrBake, with the tile count taken now on the
            // main thread.
            ring.Making = Task.Run(() => WholeMap ? ReadOrBake(make, across) : make());
        }

        private static Vector3 SunWay()
        {
            // Points towards the sun: the reverse of the scene sun's forward direction, or the
            // global air-sun vector when there is no active sun. That vector may be short or zero,
            // which Lighten and MakeLight test with sqrMagnitude > 0.25.
            var sun = RenderSettings.sun;
            if (sun && sun.isActiveAndEnabled) return -sun.transform.forward;
            var air = Shader.GetGlobalVector(AirSunId);
            return new Vector3(air.x, air.y, air.z);
        }

        private void Lighten(Ring ring, Vector3 sun)
        {
            // A finished light task is taken only once. Its result becomes the current light, and
            // its sun becomes the sun the shadows were cast for. A null result, from a view
            // disposed while it ran, is dropped without a warning.
            if (ring.LightMaking != null && ring.LightMaking.IsCompleted)
            {
                var task = ring.LightMaking;
                ring.LightMaking = null;
                if (task.Status == TaskStatus.RanToCompletion && task.Result != null)
                {
                    var light = task.Result;
                    ring.LightNow = light;
                    ring.ShadeSun = light.Sun;
                    LastLightMs = light.Ms;
                    Upload(ring, light);
                }
                else if (task.Exception != null)
                {
                    Debug.LogWarning("[Vellevan] the far ground's light could not be worked out: "
                        + task.Exception.GetBaseException().Message);
                }
            }

            if (ring.ShadeMaking != null && ring.ShadeMaking.IsCompleted)
            {
                var task = ring.ShadeMaking;
                ring.ShadeMaking = null;
                // The new shade is written into the alpha of the current light's pixels in place
                // and uploaded again. It is dropped if there is no current light.
                if (task.Status == TaskStatus.RanToCompletion && task.Result != null && ring.LightNow != null)
                {
                    byte[] shade = task.Result;
                    byte[] pixels = ring.LightNow.Pixels;
                    for (int i = 0, n = shade.Length; i < n; i++)
                        pixels[i * 4 + 3] = shade[i];
                    Upload(ring, ring.LightNow);
                }
            }

            // The shadows are cast again once the sun has moved far enough.
            if (GraphicsItems.HillShadows && ring.LightNow != null && ring.LightMaking == null
                && ring.ShadeMaking == null && sun.sqrMagnitude > 0.25f
                && Vector3.Angle(sun, ring.ShadeSun) > ShadeAfter)
            {
                // The worker reads the heights of the light that is current when it starts.
                // ShadeSun is updated now, so the same turn of the sun does not start another task
                // on the next frame.
                var now = ring.LightNow;
                ring.ShadeSun = sun;
                ring.ShadeMaking = Task.Run(() =>
                {
                    var clock = System.Diagnostics.Stopwatch.StartNew();
                    byte[] shade = Shade(now.Heights, now.Side, now.Texel, sun);
                    LastShadeMs = clock.Elapsed.TotalMilliseconds;
                    return shade;
                });
            }
        }

        private void Upload(Ring ring, LightData light)
        {
            // Nothing is uploaded after Dispose, or once the texture has been destroyed.
            if (disposed || !ring.Light) return;
            ring.Light.SetPixelData(light.Pixels, 0, 0);
            ring.Light.Apply(false, false);
            // The light's width in blocks: 2 * 512 = 1024 for ring 0. The vector gives the
            // picture's lower corner, centre minus 512 on each axis, and 1 / 1024 to scale world
            // positions into 0 to 1.
            float width = light.Texel * light.Side;
            ring.Material.SetVector(LightId, new Vector4(
                light.Centre.x - width / 2f, light.Centre.y - width / 2f, 1f / width,
                GraphicsItems.FinerSlopes ? 1f : 0f));
            // x is half a texel in texture coordinates; y is the hill-shadow switch.
            ring.Material.SetVector(Light2Id, new Vector4(
                0.5f / light.Side, GraphicsItems.HillShadows ? 1f : 0f, 0f, 0f));
        }

        /// <summary>
        /// The picture a ring is lit from: the ground's normal in the colour and, with hill shadows
        /// on, how much of the sun reaches it in the alpha, from heights sampled a texel apart.
        /// </summary>
        private LightData MakeLight(Terrain t, int sx, int sz, Vector2Int centre, int step, int side, float skip, Vector3 sun)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            // For ring 0, 4 * 256 / 512 = 2 blocks. The whole map gives 2 * 384 / 768 = 1, and the
            // floor of 1 keeps the texel from reaching zero.
            int texel = Math.Max(1, step * UsedCells / side);
            // One extra sample on each side, so central differences and shade marching at the edge
            // have a neighbour. For ring 0 centred at x = 1000, startX is 1000 - 512 - 2 = 486.
            int across = side + 2;
            int half = texel * side / 2;
            int startX = centre.x - half - texel;
            int startZ = centre.y - half - texel;
            var heights = new float[across * across];
            // Samples inside the hole, which is 4 steps smaller than the inner ring's skip, are
            // left at zero height. That is 60 blocks for ring 0 and 368 for ring 1.
            float hole = skip > 4 * step ? skip - 4 * step : -1f;
            for (int j = 0; j < across; j++)
            {
                for (int i = 0; i < across; i++)
                {
                    // Returns null once disposed; Lighten drops a null result without a warning.
                    if (disposed) return null;
                    int x = startX + i * texel;
                    int z = startZ + j * texel;
                    float dx = x - centre.x;
                    float dz = z - centre.y;
                    if (hole > 0f && dx * dx + dz * dz < hole * hole) continue;
                    if (x < 0 || z < 0 || x >= sx || z >= sz) continue;
                    long fine = t.FineHeight(x, z);
                    if (fine <= 0L) continue;
                    // A sample keeps its height only where there is no bottom, or where the bottom
                    // lies below the surface; otherwise it stays zero.
                    if (t.Bottom == null || t.BottomAt(x, z) < fine)
                        heights[i + j * across] = fine / 65536f;
                }
            }

            var pixels = new byte[side * side * 4];
            for (int r = 0; r < side; r++)
            {
                for (int s = 0; s < side; s++)
                {
                    int at = s + 1 + (r + 1) * across;
                    // Central differences across two texels give the slope, and each normal
                    // component is packed from -1..1 into 0..255. Alpha starts at 255, which means
                    // full sun.
                    float slopeX = (heights[at + 1] - heights[at - 1]) / (2f * texel);
                    float slopeZ = (heights[at + across] - heights[at - across]) / (2f * texel);
                    var normal = new Vector3(-slopeX, 1f, -slopeZ).normalized;
                    int p = (s + r * side) * 4;
                    pixels[p] = (byte)Mathf.RoundToInt((normal.x * 0.5f + 0.5f) * 255f);
                    pixels[p + 1] = (byte)Mathf.RoundToInt((normal.y * 0.5f + 0.5f) * 255f);
                    pixels[p + 2] = (byte)Mathf.RoundToInt((normal.z * 0.5f + 0.5f) * 255f);
                    pixels[p + 3] = 255;
                }
            }

            // With hill shadows on and a usable sun, the alpha is replaced by the shade from
            // Shade.
            if (GraphicsItems.HillShadows && sun.sqrMagnitude > 0.25f)
            {
                byte[] shade = Shade(heights, side, texel, sun);
                for (int i = 0; i < shade.Length; i++)
                    pixels[i * 4 + 3] = shade[i];
            }

            return new LightData {
                Heights = heights, Pixels = pixels, Centre = centre, Texel = texel, Side = side,
                Sun = sun, Ms = clock.Elapsed.TotalMilliseconds };
        }

        /// <summary>
        /// How much of the sun reaches each sample, marching from it towards the sun over the
        /// heights and darkening by the most any of them stands above the ray.
        /// </summary>
        private static byte[] Shade(float[] heights, int side, int texel, Vector3 sun)
        {
            int across = side + 2;

            float Height(float u, float v)
            {
                // Samples are interpolated bilinearly. Anything off the grid is negative infinity,
                // which ends the march.
                if (u < 0f || v < 0f || u >= across - 1 || v >= across - 1) return float.NegativeInfinity;
                int iu = (int)u;
                int iv = (int)v;
                float fu = u - iu;
                float fv = v - iv;
                int at = iu + iv * across;
                return Mathf.Lerp(
                    Mathf.Lerp(heights[at], heights[at + 1], fu),
                    Mathf.Lerp(heights[at + across], heights[at + across + 1], fu),
                    fv);
            }

            var shade = new byte[side * side];
            float flat = Mathf.Sqrt(sun.x * sun.x + sun.z * sun.z);
            // With the sun at or below the horizon, or straight overhead, every sample gets full
            // light.
            if (sun.y <= 0.01f || flat < 0.001f)
            {
                for (int i = 0; i < shade.Length; i++) shade[i] = 255;
                return shade;
            }
            // A unit direction towards the sun across the grid, and rise, the blocks the ray
            // climbs per sample. At 45 degrees with a texel of 2, the ray rises 2 blocks a sample.
            float wayX = sun.x / flat;
            float wayZ = sun.z / flat;
            float rise = sun.y / flat * texel;
            for (int h = 0; h < side; h++)
            {
                for (int i = 0; i < side; i++)
                {
                    int at = i + 1 + (h + 1) * across;
                    // The ray starts half a block above the sample.
                    float own = heights[at] + 0.5f;
                    float dark = 0f;
                    float along = 0f;
                    // Steps grow with n: along runs 1, 2, 3.5, 5.5 and so on. The march ends after
                    // 199 steps, once the ray leaves the grid, or once the darkness reaches 1.
                    for (int n = 1; n < 200 && dark < 1f; n++)
                    {
                        along += Mathf.Max(1f, n * 0.5f);
                        float there = Height(i + 1 + wayX * along, h + 1 + wayZ * along);
                        if (float.IsNegativeInfinity(there)) break;
                        // The height above the ray is divided by a softness that grows with
                        // distance. With a texel of 2 at along 5 the divisor is 1.6, so a ridge
                        // 0.8 above the ray gives 0.5 dark and a shade of 128.
                        float over = (there - (own + rise * along)) / (texel * (0.6f + 0.04f * along));
                        if (over > dark) dark = over;
                    }
                    shade[i + h * side] = (byte)Mathf.RoundToInt(255f * (1f - Mathf.Clamp01(dark)));
                }
            }
            return shade;
        }

        private void Apply(Ring ring)
        {
            // Making is cleared first so Update can start another build. On failure the ring keeps
            // its old mesh and flags; if Refresh is still set, the next Update tries again.
            var task = ring.Making;
            ring.Making = null;
            if (task.IsFaulted || task.IsCanceled || task.Result == null)
            {
                if (task.Exception != null)
                    Debug.LogWarning("[Vellevan] the far ground could not be worked out: "
                        + task.Exception.GetBaseException().Message);
                return;
            }

            var made = task.Result;
            int shown = 0;
            // Tiles are filled up to the smaller of the two counts. A tile with no triangles is
            // cleared and hidden.
            for (int i = 0; i < ring.Tiles.Length && i < made.Tiles.Length; i++)
            {
                var data = made.Tiles[i];
                var mesh = ring.Tiles[i].Mesh;
                mesh.Clear();
                if (data.Triangles.Length != 0)
                {
                    mesh.vertices = data.Positions;
                    mesh.normals = data.Normals;
                    mesh.colors = data.Colours;
                    // UV channels 0 to 4 carry the per-vertex ground, the two share vectors,
                    // coarse and tint data. Bounds are not recalculated here because the data
                    // brings its own.
                    mesh.SetUVs(0, data.Ground);
                    mesh.SetUVs(1, data.SharesA);
                    mesh.SetUVs(2, data.SharesB);
                    mesh.SetUVs(3, data.Coarse);
                    mesh.SetUVs(4, data.Tints);
                    mesh.SetIndices(data.Triangles, MeshTopology.Triangles, 0, false);
                    mesh.bounds = data.Bounds;
                }
                ring.Tiles[i].Object.SetActive(data.Triangles.Length != 0);
                shown += data.Triangles.Length / 3;
            }
            ring.Shown = shown;
            // The ring now stands where its build was started, and its triangle count decides
            // whether it is shown.
            ring.Object.transform.localPosition = new Vector3(ring.MakingAt.x, 0f, ring.MakingAt.y);
            ring.Centre = ring.MakingAt;
            ring.Made = true;
            ring.Refresh = false;
            ring.Object.SetActive(shown > 0 && !wasBuried);

            // After every rebuild a new light is worked out for the new centre, unless one is
            // already running. The old light stays uploaded until the new one arrives.
            if (ring.Light != null && ring.LightMaking == null)
            {
                var t = terrain;
                int sx = sizeX;
                int sz = sizeZ;
                int step = ring.Step;
                int index = Array.IndexOf(rings, ring);
                var centre = ring.Centre;
                var sun = SunWay();
                float skip = SkipInside(index);
                int side = LightSamples(index);
                ring.LightMaking = Task.Run(() => MakeLight(t, sx, sz, centre, step, side, skip, sun));
            }
        }

        public void Dispose()
        {
            // Runs once; later calls return at once. Running light tasks see the flag and return
            // null, and Upload ignores anything that arrives after this point.
            if (disposed) return;
            disposed = true;
            Showing = false;
            Trees?.Dispose();
            Built?.Dispose();
            if (builtMaterial) UnityEngine.Object.Destroy(builtMaterial);
            // The far plane of the last camera Update raised is put back.
            if (raised) raised.farClipPlane = cameraWas;
            Shader.SetGlobalVector(BlueAirId, Vector4.zero);
            foreach (var ring in rings)
            {
                // Skips rings taken over by a later view.
                if (ring == null) continue;
                if (ring.Light) UnityEngine.Object.Destroy(ring.Light);
                foreach (var tile in ring.Tiles)
                {
                    if (tile.Mesh) UnityEngine.Object.Destroy(tile.Mesh);
                    if (tile.Object) UnityEngine.Object.Destroy(tile.Object);
                }
                if (ring.Material) UnityEngine.Object.Destroy(ring.Material);
                if (ring.Object) UnityEngine.Object.Destroy(ring.Object);
            }
        }

        /// <summary>Whether one ring shows the whole map, its mesh kept in a file named on the command line.</summary>
        public bool WholeMap => wholeCache != null;

        /// <summary>
        /// 384 cells for the whole map, 256 otherwise.
        /// </summary>
        private int UsedCells => WholeMap ? WholeCells : Cells;

        /// <summary>
        /// The whole map uses 768 samples, so each texel covers 2 * 384 / 768 = 1 block.
        /// </summary>
        private int LightSamples(int ring) => WholeMap ? 768 : LightSide(ring);

        private string WholeCache(int width, int depth)
        {
            // Only levels of at most 768 by 768 blocks, on terrain that is not continuous, can use
            // the whole-map mode. The command line must hold "-far-whole" followed by a rooted
            // path.
            if (continuousTerrain || width > 768 || depth > 768) return null;
            string[] args = Environment.GetCommandLineArgs();
            int at = Array.IndexOf(args, "-far-whole");
            if (at < 0 || at + 1 >= args.Length || !Path.IsPathRooted(args[at + 1])) return null;
            // The tile count is part of the name, so one-tile and four-tile meshes never share a
            // file. "/x/level" with culling on becomes "/x/level-tiles4.bin".
            return args[at + 1] + "-tiles" + TilesAcross + ".bin";
        }

        /// <summary>
        /// The whole-map ring stays centred at (384, 384), so its 768 blocks cover the level from 0
        /// to 768. Other rings follow the eye, snapped to their step.
        /// </summary>
        private Vector2Int Target(Vector3 eye, int step) =>
            WholeMap
                ? new Vector2Int(WholeCells, WholeCells)
                : new Vector2Int(Snap(eye.x, step), Snap(eye.z, step));

        private FarView.RingData ReadOrBake(Func<RingData> bake, int across)
        {
            // The header holds the mark, tile count, level width and depth, and the terrain
            // fingerprint. Any mismatch sends the code on to bake a new mesh.
            uint fingerprint = terrain.Fingerprint();
            try
            {
                using (var stream = File.OpenRead(wholeCache))
                using (var input = new BinaryReader(stream))
                {
                    if (input.ReadUInt32() != WholeMark || input.ReadInt32() != across)
                        throw new InvalidDataException("not a mesh of this kind");
                    if (input.ReadInt32() != sizeX || input.ReadInt32() != sizeZ || input.ReadUInt32() != fingerprint)
                        throw new InvalidDataException("the mesh of another ground");
                    var tiles = new TileData[across * across];
                    // Each tile is 384 or 96 cells a side. Two triangles a cell bound the corner
                    // count at each * each * 6, and every tile must have exactly (each + 1)²
                    // vertices: 148225 for one tile, 9409 for sixteen.
                    int each = WholeCells / across;
                    for (int i = 0; i < tiles.Length; i++)
                    {
                        int corners = input.ReadInt32();
                        if (corners < 0 || corners > each * each * 6 || corners % 3 != 0)
                            throw new InvalidDataException("a tile that cannot be");
                        var tile = new TileData { Triangles = ReadValues<int>(stream, corners) };
                        tiles[i] = tile;
                        if (corners == 0) continue;
                        int vertices = (each + 1) * (each + 1);
                        foreach (int corner in tile.Triangles)
                            if ((uint)corner >= vertices)
                                throw new InvalidDataException("a corner that is not the tile's");
                        tile.Positions = ReadValues<Vector3>(stream, vertices);
                        tile.Normals = ReadValues<Vector3>(stream, vertices);
                        tile.Colours = ReadValues<Color>(stream, vertices);
                        tile.Ground = ReadValues<Vector4>(stream, vertices);
                        tile.SharesA = ReadValues<Vector4>(stream, vertices);
                        tile.SharesB = ReadValues<Vector4>(stream, vertices);
                        tile.Coarse = ReadValues<Vector4>(stream, vertices);
                        tile.Tints = ReadValues<Vector4>(stream, vertices);
                        var bounds = ReadValues<Vector3>(stream, 2);
                        tile.Bounds = new Bounds(bounds[0], bounds[1]);
                    }
                    // Bytes left over after the last tile mark the file as bad.
                    if (stream.Position != stream.Length)
                        throw new InvalidDataException("more in the file than the mesh");
                    Debug.Log($"[Far view] the whole map's mesh read from {wholeCache}");
                    return new RingData { Tiles = tiles };
                }
            }
            catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException)
            {
                // A missing file is read silently as no cache. A short file raises
                // EndOfStreamException, an IOException, so it is also caught here and the mesh is
                // baked again.
                if (e is not FileNotFoundException and not DirectoryNotFoundException)
                    Debug.LogWarning($"[Far view] the whole map's mesh is made again: {e.Message}");
            }

            // A null bake is passed on and nothing is written.
            var made = bake();
            if (made == null) return null;
            // The mesh is written to a uniquely named file beside the cache and swapped in whole,
            // so the cache file is never seen half-written.
            string temp = wholeCache + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(wholeCache));
                using (var stream = File.Create(temp))
                using (var output = new BinaryWriter(stream))
                {
                    output.Write(WholeMark);
                    output.Write(across);
                    output.Write(sizeX);
                    output.Write(sizeZ);
                    output.Write(fingerprint);
                    // Each tile is written in the order ReadOrBake reads it. Because reading
                    // expects exactly (each + 1)² values in every array, a tile saved with another
                    // count is later rejected and baked again.
                    foreach (var tile in made.Tiles)
                    {
                        output.Write(tile.Triangles.Length);
                        WriteValues(stream, tile.Triangles);
                        if (tile.Triangles.Length == 0) continue;
                        WriteValues(stream, tile.Positions);
                        WriteValues(stream, tile.Normals);
                        WriteValues(stream, tile.Colours);
                        WriteValues(stream, tile.Ground);
                        WriteValues(stream, tile.SharesA);
                        WriteValues(stream, tile.SharesB);
                        WriteValues(stream, tile.Coarse);
                        WriteValues(stream, tile.Tints);
                        // The centre and the size, in that order.
                        WriteValues(stream, new[] { tile.Bounds.center, tile.Bounds.size });
                    }
                }
                if (File.Exists(wholeCache)) File.Replace(temp, wholeCache, null);
                else File.Move(temp, wholeCache);
                Debug.Log($"[Far view] the whole map's mesh made and kept at {wholeCache}");
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                Debug.LogWarning($"[Far view] the whole map's mesh could not be kept (it is shown all the same): {e.Message}");
            }
            finally
            {
                // The temporary file no longer exists after a successful replace or move, and
                // File.Delete does not throw for a missing file.
                try { File.Delete(temp); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
            return made;
        }

        /// <summary>
        /// The array is filled as raw bytes in its in-memory layout. The loop keeps reading because
        /// Read may return fewer bytes than asked, and a zero-byte read means the file ended early.
        /// </summary>
        private static T[] ReadValues<T>(Stream input, int count) where T : unmanaged
        {
            var values = new T[count];
            var bytes = System.Runtime.InteropServices.MemoryMarshal.AsBytes(values.AsSpan());
            while (!bytes.IsEmpty)
            {
                int read = input.Read(bytes);
                if (read == 0) throw new EndOfStreamException();
                bytes = bytes[read..];
            }
            return values;
        }

        private static void WriteValues<T>(Stream output, T[] values) where T : unmanaged =>
            output.Write(System.Runtime.InteropServices.MemoryMarshal.AsBytes(values.AsSpan()));

        /// <summary>
        /// How much the kinds mixed at one place, each under its regions' tint, differ from the
        /// colours of the slots the shader paints them with, as a factor of up to eight.
        /// </summary>
        private Vector4 TrueTint(int x, int z, ReadOnlySpan<ushort> kinds, ReadOnlySpan<float> shares, int mixed)
        {
            // Clamped to 0..8. A slot colour near black gives 1, to avoid dividing by it.
            float Over(float wanted, float here) =>
                here <= 0.0001f ? 1f : Mathf.Clamp(wanted / here, 0f, 8f);

            // Holds no weights when there are no region ratios, and each ratio then stays one.
            Span<long> weights = stackalloc long[landRatio != null ? landRatio.Length : 0];
            if (landRatio != null)
                terrain.RegionWeights(Mathf.Clamp(x, 0, sizeX - 1), Mathf.Clamp(z, 0, sizeZ - 1), weights, 0ul);
            var wanted = Vector3.zero;  // the mixed colour of the kinds themselves, under their regions' tint
            var here = Vector3.zero;    // the mixed colour of the slots the kinds are painted with
            for (int i = 0; i < mixed; i++)
            {
                ushort kind = kinds[i];
                if (kind == 0 || kind >= colourOf.Length || kind >= slotOf.Length) continue;
                var ratio = Vector3.one;
                if (landRatio != null)
                {
                    var total = Vector3.zero;
                    float sum = 0f;
                    for (int j = 0; j < weights.Length; j++)
                    {
                        if (weights[j] <= 0L) continue;
                        float w = weights[j] / 65536f;
                        total += (kind < landRatio[j].Length ? landRatio[j][kind] : Vector3.one) * w;
                        sum += w;
                    }
                    // Unlike LandTint, the regions are averaged by weight alone here; the kind's
                    // share is applied once below.
                    if (sum > 0f) ratio = total / sum;
                }
                // wanted sums each kind's own colour under its tint; here sums the colour of the
                // kind that owns its slot. A kind red of 0.6 painted with a slot red of 0.3 gives
                // a factor of 2.
                int slotIndex = slotOf[kind];
                var lifted = colourOf[kind];
                var layer = slotIndex >= 0 && slotIndex < slotKind.Length ? colourOf[slotKind[slotIndex]] : lifted;
                wanted += Vector3.Scale(new Vector3(lifted.r, lifted.g, lifted.b), ratio) * shares[i];
                here += new Vector3(layer.r, layer.g, layer.b) * shares[i];
            }
            return new Vector4(Over(wanted.x, here.x), Over(wanted.y, here.y), Over(wanted.z, here.z), 1f);
        }

        /// <summary>Whether the eye is buried, so the far ground is not shown.</summary>
        public bool Hidden => wasBuried;

        private sealed class Tile
        {
            public GameObject Object;
            public Mesh Mesh;
        }

        private sealed class LightData
        {
            /// <summary>
            /// Heights is the (Side + 2)² grid in blocks, zero where skipped. Pixels holds Side *
            /// Side * 4 bytes. Texel is the blocks per sample, and Sun the direction the alpha was
            /// cast for.
            /// </summary>
            public float[] Heights;
            public byte[] Pixels;
            public Vector2Int Centre;
            public int Texel;
            public int Side;
            public Vector3 Sun;
            public double Ms;
        }

        private sealed class Ring
        {
            public int Step;
            public GameObject Object;
            public Tile[] Tiles;
            /// <summary>
            /// Shown is the triangle count of the applied mesh, and Centre is where that mesh
            /// stands. MakingAt is where the running build belongs. Refresh asks for a rebuild even
            /// when the eye has not moved.
            /// </summary>
            public int Shown;
            public Material Material;
            public Texture2D Light;
            public Task<LightData> LightMaking;
            public LightData LightNow;
            public Task<byte[]> ShadeMaking;
            public Vector3 ShadeSun;
            public Vector2Int Centre;
            public bool Made;
            public bool Refresh;
            public Task<RingData> Making;
            public Vector2Int MakingAt;
        }

        private sealed class TileData
        {
            /// <summary>
            /// Every per-vertex array runs in step with Positions. Triangles holds three indices
            /// per triangle.
            /// </summary>
            public Vector3[] Positions;
            public Vector3[] Normals;
            public Color[] Colours;
            public Vector4[] Ground;
            public Vector4[] SharesA;
            public Vector4[] SharesB;
            public Vector4[] Coarse;
            public Vector4[] Tints;
            public int[] Triangles;
            public Bounds Bounds;
        }

        private sealed class RingData
        {
            /// <summary>
            /// Tiles run across first: tile b sits at column b % across and row b / across.
            /// </summary>
            public TileData[] Tiles;
        }
    }
}
