/*
 * Turns a 16-block cube of the world into vertex and index data for up to six Unity meshes: solid
 * blocks, plants, glass, leaves, leaf insides and liquid. Collect walks every cell, sends each
 * block to a builder for its shape, and each builder appends quads to the matching Part; Apply
 * then uploads the Parts, so world reads and mesh writes happen in separate calls. Collect sets
 * per-build state at its start: the cube origin, the sky table, the generation stamp `making`, the
 * tint tables and the wanted-mesh flags. Every builder reads that state, so builders only make
 * sense inside a Collect call. The compact vertex layout is used only after AskCard has run;
 * before that, every Part uploads through the plain mesh setters. The static Single builds a
 * standalone one-block mesh centred on the origin.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using Vellevan.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace Vellevan
{
    public sealed class ChunkMesher
    {
        /// <summary>
        /// Edge length of the meshed cube, and also the number of box units along one block edge:
        /// box coordinates run from 0 to Size, and faces at 0 or Size lie on the block boundary.
        /// </summary>
        public const int Size = 16;
        public LevelArt Art;
        /// <summary>
        /// Cleared at the start of each Collect and set once Plant meshes a glowing definition, so
        /// it reports only on the latest build.
        /// </summary>
        public bool GlowingPlants { get; private set; }
        public LightField Light;
        public Vellevan.Core.SkyLight Sky;

        /// <summary>
        /// These seven lists are the blocksPart lists themselves, aliased once in the constructor,
        /// so anything appended here is what blocksPart.Pack and Lay later read.
        /// </summary>
        private readonly List<Vector3> positions;
        private readonly List<Vector3> normals;
        private readonly List<Vector3> uvs;
        private readonly List<Color> colors;
        private readonly List<Vector2> lamps;
        private readonly List<Vector2> tints;
        private readonly List<int> triangles;
        /// <summary>
        /// When true, faces of a leaf that look onto another leaf go to leafInsidePart instead of
        /// leafPart; Collect sets it only when both leaf meshes were requested.
        /// </summary>
        private bool insidesApart;
        /// <summary>
        /// Per-kind flags indexed by block kind; a null array or a kind past its end counts as not
        /// varied. Varied kinds get a per-block brightness, a per-corner drift colour and turned
        /// texture corners.
        /// </summary>
        public bool[] Varied;
        /// <summary>
        /// Added to the texture layer coordinate of faces on a leaf block with no open neighbour,
        /// so those faces carry a layer value with a fractional part.
        /// </summary>
        public const float Whole = 0.25f;
        /// <summary>
        /// Multiplies the tint of a non-leaf face that looks onto a leaf block, and only in worlds
        /// whose definitions contain leaves.
        /// </summary>
        public const float InsideShade = 0.62f;
        /// <summary>
        /// Cells per axis of the cube plus a one-cell ring (16 + 2 = 18); seenInto and skyLevels
        /// index a cell as x + z*18 + y*324, with every coordinate shifted up by one.
        /// </summary>
        private const int Round = Size + 2;
        /// <summary>
        /// A 16-cell edge has 17 corner points, so the drift cache covers a 17-cube grid.
        /// </summary>
        private const int Corners = Size + 1;
        /// <summary>
        /// Raised once per Collect. Entries in the drift and land-tint caches count as valid only
        /// when their stamp equals it, so those arrays need no clearing between builds.
        /// </summary>
        private int making;
        private int fromX, fromY, fromZ;
        private bool anyLeafKind;
        private Definitions leafDefs;
        private bool leafWorld;
        /// <summary>
        /// Upper clamp for each colour channel in Tint; a channel at this value packs to 255.
        /// </summary>
        public const float ColouredMost = 2.4414062f;
        /// <summary>
        /// Sky data for the cube's 16x16 column when the cube is inside the world and the sky is
        /// not forced dark; null sends sky reads to the per-cell fallbacks.
        /// </summary>
        private Vellevan.Core.SkyLight.Column skyNow;
        /// <summary>
        /// Equals the colour flag of the current Collect. Every builder adds exactly one tint per
        /// vertex when it is set, so each Part's Tints list either matches its Positions count or
        /// stays empty. Pack and Plain use tints only in the matching case.
        /// </summary>
        private bool tinting;
        /// <summary>
        /// When true, every sky sample counts as full brightness and skyLevels is neither filled
        /// nor read; each reader of skyLevels checks this flag first.
        /// </summary>
        private bool skyOpen;
        private bool wantPlants, wantGlass, wantLeaves, wantLiquid;

        /// <summary>
        /// Needs to run once before Collect for Parts to use the packed half-float layout; until
        /// then packs stays 0 and every upload goes through Plain.
        /// </summary>
        public static void AskCard() => Part.AskCard();

        private readonly Part blocksPart = new Part();
        /// <summary>
        /// Shading of the four corners of the quad being built, kept so that the triangle split
        /// after the corner loop can compare the two diagonals.
        /// </summary>
        private readonly float[] shade = new float[4];
        private readonly Part plantPart = new Part();
        private readonly Part glassPart = new Part();
        private readonly Part leafPart = new Part();
        private readonly Part leafInsidePart = new Part();
        private readonly Part liquidPart = new Part();
        /// <summary>
        /// Cache for Open over the 18-cube ring: 0 means not yet asked, 1 open, 2 closed.
        /// </summary>
        private readonly byte[] seenInto = new byte[Round * Round * Round];

        public ChunkMesher()
        {
            positions = blocksPart.Positions;
            normals = blocksPart.Normals;
            uvs = blocksPart.Uvs;
            colors = blocksPart.Colors;
            lamps = blocksPart.Lamps;
            tints = blocksPart.Tints;
            triangles = blocksPart.Triangles;
        }

        /// <summary>
        /// Faces come in axis pairs +x, -x, +z, -z, +y, -y, so f ^ 1 is the opposite face, 4 is up
        /// and 5 is down. In every entry u × v equals the negated normal. This fixed handedness is
        /// what lets the shared index orders 0,2,1 and 0,3,2 give every quad the same winding
        /// relative to its normal.
        /// </summary>
        private static readonly (Vector3Int normal, Vector3Int u, Vector3Int v)[] Faces =
        {
            (Vector3Int.right, new Vector3Int(0, 0, 1), Vector3Int.up),
            (Vector3Int.left, new Vector3Int(0, 0, -1), Vector3Int.up),
            (new Vector3Int(0, 0, 1), new Vector3Int(-1, 0, 0), Vector3Int.up),
            (new Vector3Int(0, 0, -1), new Vector3Int(1, 0, 0), Vector3Int.up),
            (Vector3Int.up, new Vector3Int(1, 0, 0), new Vector3Int(0, 0, 1)),
            (Vector3Int.down, new Vector3Int(1, 0, 0), new Vector3Int(0, 0, -1)),
        };
        /// <summary>
        /// Lamp value written for glowing definitions instead of sampled light.
        /// </summary>
        public static readonly Vector2 OwnGlow = new Vector2(2f, 0f);
        public static readonly Vector2 NoTint = Vector2.zero;
        /// <summary>
        /// Brightness for sky levels 0 to 15, indexed directly by a level.
        /// </summary>
        public static readonly float[] SkyBright = SkyCurve();

        /// <summary>
        /// Entry 0 stays 0 and each level below 15 is 0.8 times the one above it, so level 15 gives
        /// 1, level 14 gives 0.8 and level 1 gives about 0.044.
        /// </summary>
        private static float[] SkyCurve()
        {
            var curve = new float[16];
            for (int level = 1; level <= 15; level++) curve[level] = Mathf.Pow(0.8f, 15 - level);
            return curve;
        }

        /// <summary>
        /// Folds sky brightness into lamp.y by adding twice a darkness byte, round((1 - sky) *
        /// 255), capped at 255. Full sky returns the lamp unchanged. For example, sky 0.5 gives
        /// 128, so lamp.y rises by 256; sky 0 raises it by 510.
        /// </summary>
        public static Vector2 WithSky(Vector2 lamp, float sky)
        {
            if (sky >= 1f) return lamp;
            int hundredths = (int)((1f - sky) * 255f + 0.5f);
            return new Vector2(lamp.x, lamp.y + 2f * (hundredths < 255 ? hundredths : 255));
        }

        /// <summary>
        /// Maps this class's face order to the order used by Shapes and Form.Covered, which keeps x
        /// at 0 and 1 but puts y at 2 and 3 and z at 4 and 5.
        /// </summary>
        private static readonly int[] ShapeFace = { 0, 1, 4, 5, 2, 3 };
        /// <summary>
        /// For side faces 0 to 3, this is the Shapes-order index of the neighbour face that looks
        /// back at the liquid, the same as ShapeFace[Opposite(f)]: +x meets -x (1), -x meets +x
        /// (0), +z meets -z (5) and -z meets +z (4).
        /// </summary>
        private static readonly int[] AgainstLiquid = { 1, 0, 5, 4 };
        /// <summary>
        /// Packs a light colour into two floats. In x, each channel is clamped to 0..ColouredMost,
        /// stored as round(sqrt(c / ColouredMost) * 255), and the three are combined as r*65536 +
        /// g*256 + b. The largest result, 16777215, is still an exact float. In y goes the waver
        /// share of luminance. Example: steady zero and waver (ColouredMost, 0, 0) give x =
        /// 16711680 and y = 1.
        /// </summary>
        public static Vector2 Tint(Vector3 steady, Vector3 waver)
        {
            float Kept(float v) => Mathf.Round(Mathf.Sqrt(v / ColouredMost) * 255f);
            var total = steady + waver;
            total = new Vector3(Mathf.Clamp(total.x, 0f, ColouredMost),
                Mathf.Clamp(total.y, 0f, ColouredMost), Mathf.Clamp(total.z, 0f, ColouredMost));
            float luma = 0.2126f * total.x + 0.7152f * total.y + 0.0722f * total.z;
            // The waver luminance divided by the luminance of the clamped total, clamped to 0..1.
            // A near-black total gives 0 rather than dividing by almost nothing.
            float saturation = luma > 1e-4f ? Mathf.Clamp01(
                (0.2126f * waver.x + 0.7152f * waver.y + 0.0722f * waver.z) / luma) : 0f;
            return new Vector2(Kept(total.x) * 65536f + Kept(total.y) * 256f + Kept(total.z), saturation);
        }
        /// <summary>
        /// False only when every tint is (0, 0), which lets Pack and Plain skip the tint stream for
        /// a part with no coloured light.
        /// </summary>
        private static bool AnyTint(List<Vector2> tints)
        {
            foreach (var t in tints) if (t.x != 0 || t.y != 0) return true;
            return false;
        }

        /// <summary>
        /// True when at least one of the six neighbours is neither opaque nor leaves. Results for
        /// cells in the 18-cube ring are cached in seenInto; other cells are recomputed on each
        /// call. Only the leaf paths in Collect call this, which is why Collect clears the cache
        /// only after a build that met a leaf.
        /// </summary>
        private bool Open(World world, int x, int y, int z)
        {
            // The index is read only when inRound holds, because outside the ring it can fall
            // anywhere in the array.
            int index = x - fromX + 1 + (z - fromZ + 1) * Round + (y - fromY + 1) * Round * Round;
            bool inRound = x >= fromX - 1 && x <= fromX + Size && y >= fromY - 1 && y <= fromY + Size
                && z >= fromZ - 1 && z <= fromZ + Size;
            if (inRound && seenInto[index] != 0) return seenInto[index] == 1;
            bool open = false;
            for (int f = 0; f < 6 && !open; f++)
            {
                var n = Faces[f].normal;
                open = !world.Opaque(x + n.x, y + n.y, z + n.z) && !world.Leaves(x + n.x, y + n.y, z + n.z);
            }
            if (inRound) seenInto[index] = (byte)(open ? 1 : 2);
            return open;
        }

        /// <summary>
        /// Returns Variation.Slow for a corner point. Points on the current cube's 17-cube corner
        /// grid are cached and stamped with making, so a corner shared by several faces is computed
        /// once per build; points off the grid are computed on every call.
        /// </summary>
        private Vector3 Drift(int x, int y, int z)
        {
            int dx = x - fromX, dy = y - fromY, dz = z - fromZ;
            if (dx < 0 || dy < 0 || dz < 0 || dx > Size || dy > Size || dz > Size)
                return Variation.Slow(x, y, z);
            int i = dx + dz * Corners + dy * Corners * Corners;
            if (driftMade[i] != making)
            {
                drift[i] = Variation.Slow(x, y, z);
                driftMade[i] = making;
            }
            return drift[i];
        }

        /// <summary>
        /// Fills skyLevels for the ring that starts at (x0-1, y0-1, z0-1). With column data, each
        /// of the 18x18 columns is filled in one call, given the offset dx + dz*18 and a stride of
        /// 324. That matches the y-major layout the per-cell loop below writes one level at a time.
        /// </summary>
        private void FillSky(int x0, int y0, int z0)
        {
            if (skyNow != null)
            {
                for (int dz = 0; dz < Size + 2; dz++)
                for (int dx = 0; dx < Size + 2; dx++)
                    skyNow.Levels(dx + dz * (Size + 2), y0 - 1, Size + 2, skyLevels,
                        dx + dz * (Size + 2), (Size + 2) * (Size + 2));
                return;
            }
            for (int dy = 0; dy < Round; dy++)
            for (int dz = 0; dz < Round; dz++)
            for (int dx = 0; dx < Round; dx++)
                skyLevels[dx + (dz + dy * Round) * Round] =
                    (byte)Sky.Level(x0 - 1 + dx, y0 - 1 + dy, z0 - 1 + dz);
        }

        /// <summary>
        /// Checks all 324 (18x18) column entries. The cube counts as open only if, for every entry,
        /// Dims.Highest is below bottom and either Top is below bottom or Top - Solid + 1 is at or
        /// below bottom. The first column that fails returns false.
        /// </summary>
        private static bool OpenRound(Vellevan.Core.SkyLight.Column col, int bottom)
        {
            for (int column = 0; column < 324; column++)
            {
                if (col.Dims.Highest(column) >= bottom) return false;
                int top = col.Top[column];
                if (top < bottom || top - col.Solid[column] + 1 <= bottom) continue;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Cells inside the ring read the prefilled table. The uint casts turn negative offsets
        /// into large values, so one comparison per axis checks both ends of the range. Cells
        /// outside the ring go through SkyOf.
        /// </summary>
        private float SkyAt(int x, int y, int z)
        {
            if (skyOpen) return 1f;
            int dx = x - fromX + 1, dy = y - fromY + 1, dz = z - fromZ + 1;
            if ((uint)dx >= Size + 2 || (uint)dy >= Size + 2 || (uint)dz >= Size + 2)
                return SkyOf(x, y, z);
            return SkyBright[skyLevels[dx + (dz + dy * (Size + 2)) * (Size + 2)]];
        }

        /// <summary>
        /// Resolves sky brightness one cell at a time: no sky gives 1 and forced darkness gives
        /// SkyBright[0], which is 0. Otherwise the level stored in the column is tried first, and
        /// Sky.Level is used when the column has none.
        /// </summary>
        private float SkyOf(int x, int y, int z)
        {
            if (Sky == null) return 1f;
            if (SkyDark) return SkyBright[0];
            int s = skyNow != null ? skyNow.Level(x, y, z) : -1;
            if (s < 0)
            {
                // Off the main thread, a cell inside the world whose 16x16 column (x >> 4, z >> 4)
                // has no sky data yet is answered with full brightness and counted in SkyAsksLeft
                // instead of being computed.
                if (OffMainThread && Sky.Inside(x, y, z) && !Sky.Has(x >> 4, z >> 4))
                {
                    Interlocked.Increment(ref SkyAsksLeft); return 1f;
                }
                s = Sky.Level(x, y, z);
            }
            return SkyBright[s];
        }

        /// <summary>
        /// Adds one sky sample and, when colour is set, one colour sample; every caller starts from
        /// zero, so each result is a single sample.
        /// </summary>
        private void Gather(int x, int y, int z, bool colour, ref float sky,
            ref Vector3 steady, ref Vector3 waver)
        {
            sky += SkyAt(x, y, z);
            if (colour) ColourAdd(x, y, z, ref steady, ref waver);
        }

        /// <summary>
        /// A face of -1 asks Light for colour without naming a face; the block loop passes the real
        /// face index instead.
        /// </summary>
        private void ColourAdd(int x, int y, int z, ref Vector3 steady,
            ref Vector3 waver, int face = -1)
        {
            Light.ColourAtFace(x, y, z, face, out var a, out var b);
            steady += a; waver += b;
        }

        /// <summary>
        /// Builds only the main mesh. The other builds are switched off because their meshes are
        /// passed as null.
        /// </summary>
        public bool Build(World world, int x0, int y0, int z0, Mesh mesh)
            => Build(world, x0, y0, z0, mesh, null, null, out _, out _);

        public bool Build(World world, int x0, int y0, int z0, Mesh mesh,
            Mesh plantMesh, Mesh glassMesh, out bool anyPlants, out bool anyGlass)
            => Build(world, x0, y0, z0, mesh, plantMesh, glassMesh, null, out anyPlants, out anyGlass, out _);

        /// <summary>
        /// Each shorter overload forwards with null for the meshes it does not take, which turns
        /// those builds off in Collect and Apply.
        /// </summary>
        public bool Build(World world, int x0, int y0, int z0, Mesh mesh,
            Mesh plantMesh, Mesh glassMesh, Mesh leafMesh,
            out bool anyPlants, out bool anyGlass, out bool anyLeaves)
            => Build(world, x0, y0, z0, mesh, plantMesh, glassMesh, leafMesh, null,
                out anyPlants, out anyGlass, out anyLeaves, out _);

        /// <summary>
        /// Leaf insides are never split out here, since the leaf-inside mesh is passed as null.
        /// </summary>
        public bool Build(World world, int x0, int y0, int z0, Mesh mesh,
            Mesh plantMesh, Mesh glassMesh, Mesh leafMesh, Mesh liquidMesh,
            out bool anyPlants, out bool anyGlass, out bool anyLeaves, out bool anyLiquid)
            => Build(world, x0, y0, z0, mesh, plantMesh, glassMesh, leafMesh, null, liquidMesh,
                out anyPlants, out anyGlass, out anyLeaves, out _, out anyLiquid);

        /// <summary>
        /// Leaf insides are split out only when both leaf meshes are given. The return value says
        /// whether the main mesh received any vertices.
        /// </summary>
        public bool Build(World world, int x0, int y0, int z0, Mesh mesh,
            Mesh plantMesh, Mesh glassMesh, Mesh leafMesh, Mesh leafInsideMesh, Mesh liquidMesh,
            out bool anyPlants, out bool anyGlass, out bool anyLeaves, out bool anyLeafInsides,
            out bool anyLiquid)
        {
            Collect(world, x0, y0, z0, plantMesh != null, glassMesh != null,
                leafMesh != null, leafInsideMesh != null && leafMesh != null, liquidMesh != null);
            return Apply(mesh, plantMesh, glassMesh, leafMesh, leafInsideMesh, liquidMesh,
                out anyPlants, out anyGlass, out anyLeaves, out anyLeafInsides, out anyLiquid);
        }

        /// <summary>
        /// Rebuilds every Part's lists for the cube at (x0, y0, z0), then packs them. The flags
        /// choose which kinds get their own part or are dropped; glass, plants and liquid are
        /// skipped outright when their flag is off. The order matters: the parts are cleared first,
        /// then the origin and making stamp are set, then the tint tables are prepared and the sky
        /// source is chosen, and only then does the cell walk run.
        /// </summary>
        public void Collect(World world, int x0, int y0, int z0,
            bool plants, bool glassParts, bool leafParts, bool leafInsides, bool liquids)
        {
            wantPlants = plants; wantGlass = glassParts; wantLeaves = leafParts; wantLiquid = liquids;
            insidesApart = leafInsides;
            GlowingPlants = false;
            leafInsidePart.Clear();
            positions.Clear(); normals.Clear(); uvs.Clear(); colors.Clear(); lamps.Clear(); tints.Clear(); triangles.Clear();
            plantPart.Clear(); glassPart.Clear(); leafPart.Clear(); liquidPart.Clear();
            var defs = world.Defs;
            bool lit = Light != null && Light.Any;
            bool colour = lit && Light.AnyColour;
            tinting = colour;
            fromX = x0; fromY = y0; fromZ = z0;
            // When the stamp would reach int.MaxValue it restarts at 1 and both stamp arrays are
            // cleared, so no old stamp can match. A zeroed stamp never matches, because the first
            // Collect raises making to 1 before any lookup.
            if (++making == int.MaxValue) { making = 1; System.Array.Clear(driftMade, 0, driftMade.Length); System.Array.Clear(tintMade, 0, tintMade.Length); }
            // Runs before the cell walk because LandTint reads the tintKinds, tintLand and tintOwn
            // tables it builds.
            PrepareTints(world);
            skyNow = !SkyDark && Sky != null && world.Inside(x0, y0, z0) ? Sky.For(x0 >> 4, z0 >> 4) : null;
            // Sky counts as open when the world has no sky, or when OpenRound finds the whole ring
            // clear. Forced darkness never counts as open, so its zeroed table is still read.
            skyOpen = !SkyDark && (Sky == null || skyNow != null && OpenRound(skyNow, y0 - 1));
            // Zeroing the table means every cached read maps to SkyBright[0], which is 0, so the
            // whole cube is lit without sky.
            if (SkyDark) { System.Array.Clear(skyLevels, 0, skyLevels.Length); System.Threading.Interlocked.Increment(ref DarkCubes); }
            else if (!skyOpen) FillSky(x0, y0, z0);
            // seenInto gains entries only while leaves are being meshed, so it needs clearing only
            // when the previous build met a leaf.
            if (anyLeafKind) System.Array.Clear(seenInto, 0, seenInto.Length);
            anyLeafKind = false;
            // The scan of every definition for a leaf shape repeats only when a different
            // definitions object arrives.
            if (leafDefs != defs) { leafDefs = defs; leafWorld = defs.Blocks.Exists(b => b.Shape == BlockShape.Leaves); }
            for (int by = y0; by < y0 + Size; by++)
            for (int bz = z0; bz < z0 + Size; bz++)
            for (int bx = x0; bx < x0 + Size; bx++)
            {
                var block = world.FormAt(bx, by, bz);
                // Kind 0 is empty and produces no geometry.
                if (block == 0) continue;
                var form = world.Form(block); var kind = form.Kind; var def = form.Def;
                // Plants and liquids never enter the main mesh; when their mesh was not requested
                // they are simply dropped.
                if (def.Shape == BlockShape.Plant)
                {
                    if (wantPlants) Plant(world, def, kind, bx, by, bz, lit, form.Sunk);
                    continue;
                }
                if (def.Shape == BlockShape.Liquid)
                {
                    if (wantLiquid) Liquid(world, def, kind, bx, by, bz, lit);
                    continue;
                }
                bool glass = def.Shape == BlockShape.Glass;
                if (glass && !wantGlass) continue;
                bool leaf = def.Shape == BlockShape.Leaves;
                bool leafApart = leaf && wantLeaves;
                if (leaf) anyLeafKind = true;
                var tint = LevelArt.Tint(def);
                if (tintKinds.Length != 0) tint = LandTint(kind, bx, bz, tint);
                // A null part means the main lists: leaves land there when no leaf mesh was asked
                // for.
                var part = glass ? glassPart : leafApart ? leafPart : null;
                bool varied = Varied != null && kind < Varied.Length && Varied[kind];
                // own is a per-block brightness factor for varied kinds and 1 for all others;
                // Coloured multiplies it into the tint.
                float own = varied ? Variation.OfBlock(bx, by, bz) : 1f;
                var steady = Vector3.up;
                // In lazy worlds, blocks at the ground surface take a smoothed terrain normal.
                // steady holds that normal, and stays up when GroundNormal declines.
                bool lazy = world.Lazy && GroundNormal(world, bx, by, bz, out steady);
                if (form.Boxes != null)
                {
                    Boxes(world, form, bx, by, bz, tint, part, lit,
                        lazy ? steady : (Vector3?)null, varied, own);
                    continue;
                }
                // A leaf with no open neighbour gets Whole added to its texture layer on every
                // face it emits.
                bool fillIn = leafApart && !Open(world, bx, by, bz);
                for (int f = 0; f < 6; f++)
                {
                    var (normal, u, v) = Faces[f];
                    // No faces are built that look below y = 0.
                    if (by + normal.y < 0) continue;
                    if (world.Opaque(bx + normal.x, by + normal.y, bz + normal.z)) continue;
                    var neighbour = world.Get(bx + normal.x, by + normal.y, bz + normal.z);
                    if (glass && neighbour == kind
                        && world.FormIn(bx + normal.x, by + normal.y, bz + normal.z).Boxes == null) continue;        // pane inside a pane
                    // Between two leaves: if leaves share the main mesh, the face is always
                    // dropped; if leaves are meshed apart, it is kept only when the neighbouring
                    // leaf is itself open.
                    if (leaf && world.Leaves(bx + normal.x, by + normal.y, bz + normal.z)
                        && (!leafApart || !Open(world, bx + normal.x, by + normal.y, bz + normal.z))) continue;
                    // The range 0 to Size asks whether the neighbouring shaped block covers the
                    // whole facing side.
                    if (world.AnyShaped && Covers(world.FormIn(bx + normal.x, by + normal.y, bz + normal.z),
                            Opposite(f), 0, Size, 0, Size)) continue;     // a shaped block hides what it covers
                    var into = insidesApart && leafApart && world.Leaves(bx + normal.x, by + normal.y, bz + normal.z)
                        ? leafInsidePart : part;
                    var dest = into != null ? into.Positions : positions;
                    // center is the middle of the face, half a block out from the block centre
                    // along the normal.
                    var center = new Vector3(bx + 0.5f, by + 0.5f, bz + 0.5f) + 0.5f * (Vector3)normal;
                    int start = dest.Count;
                    // A turned block looks up the texture of the face that would point this way
                    // before turning.
                    float texture = (Art != null ? Art.Layer(kind, form.Turn == 0 ? f : OwnFace(form.Turn, f), form.State) : 0)
                        + (fillIn ? Whole : 0);
                    int nudge = varied ? Variation.Turn(bx, by, bz, f) : 0;
                    int cx = bx + normal.x, cy = by + normal.y, cz = bz + normal.z;
                    // near is the skyLevels index of the cell in front of the face. stepI and
                    // stepJ are the index steps for one cell along u and along v. Example: u =
                    // (0,0,1) gives stepI = 18, and v = up gives stepJ = 324.
                    int near = cx - x0 + 1 + (cz - z0 + 1 + (cy - y0 + 1) * Round) * Round;
                    int stepI = u.x + (u.z + u.y * Round) * Round;
                    int stepJ = v.x + (v.z + v.y * Round) * Round;
                    // A solid face looking onto a leaf is darkened by InsideShade, and leaves
                    // count as shading for its corners.
                    bool roundFace = leafWorld && !leaf && world.Leaves(cx, cy, cz);
                    var faceTint = roundFace
                        ? new Color(tint.r * InsideShade, tint.g * InsideShade, tint.b * InsideShade, tint.a)
                        : tint;
                    for (int k = 0; k < 4; k++)
                    {
                        // k = 0..3 walks the corners (a, b) = (0,0), (1,0), (1,1), (0,1) around
                        // the quad; ga and gb are +1 or -1, pointing from the face centre toward
                        // that corner.
                        int a = k == 1 || k == 2 ? 1 : 0, b = k < 2 ? 0 : 1;
                        int ga = a == 1 ? 1 : -1, gb = b == 1 ? 1 : -1;
                        var position = center + (Vector3)u * (a - 0.5f) + (Vector3)v * (b - 0.5f);
                        dest.Add(position);
                        (into != null ? into.Normals : normals).Add((lazy && f != 5) ? steady : (Vector3)normal);
                        var uv = nudge != 0 ? Variation.Corner(nudge, a, b) : new Vector2(a, b);
                        (into != null ? into.Uvs : uvs).Add(new Vector3(uv.x, uv.y, texture));
                        // o is the side neighbour along u and p the side neighbour along v; the
                        // third sample is the diagonal cell. All three lie in the layer in front
                        // of the face, next to this corner.
                        var (ox, oy, oz) = (cx + u.x * (a == 1 ? 1 : -1), cy + u.y * (a == 1 ? 1 : -1), cz + u.z * (a == 1 ? 1 : -1));
                        var (px, py, pz) = (cx + v.x * (b == 1 ? 1 : -1), cy + v.y * (b == 1 ? 1 : -1), cz + v.z * (b == 1 ? 1 : -1));
                        (bool ai, bool bi, bool ci) = (Shades(world, leaf || roundFace, ox, oy, oz),
                            Shades(world, leaf || roundFace, px, py, pz),
                            Shades(world, leaf || roundFace, ox + v.x * (b == 1 ? 1 : -1),
                                oy + v.y * (b == 1 ? 1 : -1), oz + v.z * (b == 1 ? 1 : -1)));
                        // blockers counts how many of the three cells are open, and is forced to 0
                        // when both side cells shade, even if the diagonal is open. shade maps
                        // 0..3 to 0.45, 0.633, 0.817 and 1. Example: only the u side shades, so
                        // blockers is 2 and shade is 0.817.
                        int blockers = ai && bi ? 0 : 3 - ((ai ? 1 : 0) + (bi ? 1 : 0) + (ci ? 1 : 0));
                        shade[k] = 0.45f + 0.55f * (blockers / 3f);
                        (into != null ? into.Colors : colors).Add(varied
                            ? Coloured(faceTint, own, position, shade[k])
                            : new Color(faceTint.r, faceTint.g, faceTint.b, shade[k]));
                        // Light is averaged over the cell in front of the face plus whichever side
                        // cells are open. The diagonal is added only when it is open and the two
                        // sides do not both shade. Sky and colour below use the same sample set.
                        Vector2 lamp;
                        if (def.Glow) lamp = OwnGlow;
                        else if (!lit) lamp = Vector2.zero;
                        else
                        {
                            var reach = Light.At(cx, cy, cz); int samples = 1;
                            if (!ai) { reach += Light.At(ox, oy, oz); samples++; }
                            if (!bi) { reach += Light.At(px, py, pz); samples++; }
                            if (!ci && !(ai && bi)) { reach += Light.At(ox + v.x * (b == 1 ? 1 : -1), oy + v.y * (b == 1 ? 1 : -1), oz + v.z * (b == 1 ? 1 : -1)); samples++; }
                            lamp = reach / samples;
                        }
                        float reachSky = 1f;
                        if (!skyOpen)
                        {
                            // The same neighbours are reached in the sky table through near plus
                            // stepI and stepJ, signed by ga and gb.
                            float sum = SkyBright[skyLevels[near]]; int n = 1;
                            if (!ai) { sum += SkyBright[skyLevels[near + stepI * ga]]; n++; }
                            if (!bi) { sum += SkyBright[skyLevels[near + stepJ * gb]]; n++; }
                            if (!ci && !(ai && bi)) { sum += SkyBright[skyLevels[near + stepI * ga + stepJ * gb]]; n++; }
                            reachSky = sum / n;
                        }
                        (into != null ? into.Lamps : lamps).Add(WithSky(lamp, reachSky));
                        // Colour samples pass the face index to ColourAtFace and are averaged over
                        // the same open cells before Tint packs them.
                        if (colour)
                        {
                            // glow carries no tint
                            Vector2 corner = NoTint;
                            if (!def.Glow)
                            {
                                Light.ColourAtFace(cx, cy, cz, f, out var sSteady, out var sWaver);
                                int n = 1;
                                if (!ai) { ColourAdd(ox, oy, oz, ref sSteady, ref sWaver, f); n++; }
                                if (!bi) { ColourAdd(px, py, pz, ref sSteady, ref sWaver, f); n++; }
                                if (!ci && !(ai && bi)) { ColourAdd(ox + v.x * (b == 1 ? 1 : -1), oy + v.y * (b == 1 ? 1 : -1), oz + v.z * (b == 1 ? 1 : -1), ref sSteady, ref sWaver, f); n++; }
                                corner = Tint(sSteady / n, sWaver / n);
                            }
                            (into != null ? into.Tints : tints).Add(corner);
                        }
                    }
                    var ixs = into != null ? into.Triangles : triangles;
                    // If corners 0 and 2 together are darker than 1 and 3, the quad is cut along
                    // the 1–3 diagonal, otherwise along 0–2. Either way a lone dark corner sits in
                    // one triangle. Example: shades 0.45, 1, 1, 1 give 1.45 < 2, so the cut runs
                    // along 1–3.
                    if (shade[0] + shade[2] < shade[1] + shade[3])
                    {
                        ixs.Add(start + 1); ixs.Add(start + 3); ixs.Add(start + 2);
                        ixs.Add(start + 1); ixs.Add(start); ixs.Add(start + 3);
                    }
                    else
                    {
                        ixs.Add(start); ixs.Add(start + 2); ixs.Add(start + 1);
                        ixs.Add(start); ixs.Add(start + 3); ixs.Add(start + 2);
                    }
                }
            }
            // Every part is packed here, even the unrequested ones, which stay empty, so Apply
            // only has to upload.
            blocksPart.Pack();
            plantPart.Pack();
            glassPart.Pack();
            leafPart.Pack();
            leafInsidePart.Pack();
            liquidPart.Pack();
        }

        /// <summary>
        /// Uploads each requested part. Each out flag says whether that part had vertices, and the
        /// leaf-inside flag stays false unless insides were split out. Glass is laid as two
        /// submeshes over the same index range.
        /// </summary>
        public bool Apply(Mesh mesh, Mesh plantMesh, Mesh glassMesh, Mesh leafMesh, Mesh leafInsideMesh, Mesh liquidMesh,
            out bool anyPlants, out bool anyGlass, out bool anyLeaves, out bool anyLeafInsides, out bool anyLiquid)
        {
            anyPlants = plantMesh != null && plantPart.Lay(plantMesh, 1);
            anyGlass = glassMesh != null && glassPart.Lay(glassMesh, 2);
            anyLeaves = leafMesh != null && leafPart.Lay(leafMesh, 1);
            anyLeafInsides = insidesApart && leafInsideMesh != null && leafInsidePart.Lay(leafInsideMesh, 1);
            anyLiquid = liquidMesh != null && liquidPart.Lay(liquidMesh, 1);
            return blocksPart.Lay(mesh, 1);
        }

        /// <summary>
        /// Opaque cells always shade a corner; leaf cells shade only when the leaves flag is set.
        /// </summary>
        private static bool Shades(World world, bool leaves, int x, int y, int z)
            => world.Opaque(x, y, z) || leaves && world.Leaves(x, y, z);

        private static int Opposite(int f) => f ^ 1;          // faces pair up along the axes

        /// <summary>
        /// Says whether form hides the given rectangle of its face. Empty kinds and forms that do
        /// not hide never cover. A full block covers when it is opaque. A shaped block checks the
        /// Covered mask of that face, translated to Shapes order through ShapeFace.
        /// </summary>
        private static bool Covers(Form f, int face, int u0, int u1, int v0, int v1)
        {
            if (f.Kind == 0 || !f.Hides) return false;
            if (f.Boxes == null) return f.Opaque;
            return Vellevan.Core.Shapes.Covers(f.Covered[ShapeFace[face]], u0, u1, v0, v1);
        }

        /// <summary>
        /// Turns the world-space face normal back by turn and returns the face index with the
        /// resulting normal; if none matches, the face is left as given.
        /// </summary>
        private static int OwnFace(int turn, int f)
        {
            var w = Vellevan.Core.Shapes.Unturned(turn, Faces[f].normal.x,
                Faces[f].normal.y, Faces[f].normal.z);
            for (int q = 0; q < 6; q++)
                if (Faces[q].normal.x == w.Item1 && Faces[q].normal.y == w.Item2 && Faces[q].normal.z == w.Item3)
                    return q;
            return f;
        }

        /// <summary>
        /// Emits the faces of each box of a shaped block. A face on the block boundary is dropped
        /// when the neighbour block covers its span. An inner face is dropped when the block's own
        /// voxels fill the layer beyond it. Shading only considers corners on block edges, and
        /// light and sky come from a single cell instead of an average.
        /// </summary>
        private void Boxes(World world, Form form, int x, int y, int z,
            Color tint, Part part, bool lit, Vector3? slope = null, bool varied = false,
            float own = 1f)
        {
            var def = form.Def;
            // Coloured-light tints are computed only for non-glowing blocks when the light field
            // has colour.
            bool split = lit && Light.AnyColour && !def.Glow;
            // painted holds for unturned-attitude blocks whose top picture differs from their side
            // picture; it drives cutV below.
            bool painted = Art != null && Vellevan.Core.Shapes.AttitudeOf(form.Turn) == 0
                && Art.Layer(form.Kind, 4) != Art.Layer(form.Kind, 0);
            foreach (var box in form.Boxes)
            {
                (float, float) BetweenOf(Vector3Int dir) => dir.x != 0 ? (box.X0 / 16f, box.X1 / 16f)
                    : dir.y != 0 ? (box.Y0 / 16f, box.Y1 / 16f) : (box.Z0 / 16f, box.Z1 / 16f);
                for (int f = 0; f < 6; f++)
                {
                    var (normal, u, v) = Faces[f];
                    int axis = Axis(normal);
                    var sign = normal.x != 0 ? box.X0 : normal.y != 0 ? box.Y0 : box.Z0;
                    var far = normal.x != 0 ? box.X1 : normal.y != 0 ? box.Y1 : box.Z1;
                    // p is the box plane the face lies on: the box maximum for a face pointing
                    // along +axis, the minimum otherwise.
                    var p = normal.x + normal.y + normal.z > 0 ? far : sign;
                    Vellevan.Core.Shapes.Span(box, ShapeFace[f], out int sA0, out int sA1, out int sB0, out int sB1);
                    // side means the face is on the block boundary, so it is compared with the
                    // neighbour block and lit from the neighbour cell; other faces use this
                    // block's own cell.
                    bool side = p == 0 || p == Size;
                    int cx = x, cy = y, cz = z;
                    if (side)
                    {
                        cx += normal.x; cy += normal.y; cz += normal.z;
                        if (cy < 0) continue;
                        var neighbour = world.FormIn(cx, cy, cz);
                        if (Covers(neighbour, Opposite(f), sA0, sA1, sB0, sB1)) continue;
                        if (def.Shape == BlockShape.Glass && neighbour.Kind == form.Kind
                            && (neighbour.Boxes == null
                                || Vellevan.Core.Shapes.Covers(neighbour.Covered[ShapeFace[Opposite(f)]],
                                    sA0, sA1, sB0, sB1))) continue;       // pane inside a pane
                    }
                    else
                    {
                        // edge is the voxel layer just beyond the face, inside the same block.
                        // Example: a top face at p = 8 checks layer 8, and a bottom face at p = 8
                        // checks layer 7.
                        int edge = normal.x + normal.y + normal.z > 0 ? p : p - 1;
                        if (Vellevan.Core.Shapes.LayerFills(form.Voxels, axis, edge, sA0, sA1, sB0, sB1)) continue;
                    }
                    var dest = part != null ? part.Positions : positions;
                    int start = dest.Count;
                    int texture = Art != null ? Art.Layer(form.Kind,
                        form.Turn == 0 ? f : OwnFace(form.Turn, f), form.State) : 0;
                    float pR = p / 16f;
                    var (aMin, aMax) = BetweenOf(u);
                    float aNear = aMin, aFar = aMax;
                    var (bMin, bMax) = BetweenOf(v);
                    float bNear = bMin, bFar = bMax;
                    bool uHigh = u.x + u.y + u.z > 0, vHigh = v.x + v.y + v.z > 0;
                    // For side faces of a box that stands on the floor but is shorter than a
                    // block, the picture is shifted up by 1 - Y1/16. A half-height box (Y1 = 8)
                    // therefore samples the upper half of the side picture, v running from 0.5 to
                    // 1.
                    float cutV = painted && f < 4 && box.Y0 == 0 && box.Y1 < Size
                        ? 1f - box.Y1 / (float)Size : 0f;
                    var steady = slope.HasValue && f != 5 ? slope.Value : (Vector3)normal;
                    int turn = varied ? Variation.Turn(x, y, z, f) : 0;
                    for (int k = 0; k < 4; k++)
                    {
                        int a = k == 1 || k == 2 ? 1 : 0, b = k < 2 ? 0 : 1;
                        float ap = uHigh ? (a == 1 ? aFar : aNear) : (a == 1 ? aNear : aFar);
                        float bp = vHigh ? (b == 1 ? bFar : bNear) : (b == 1 ? bNear : bFar);
                        var v3 = new Vector3(); v3[axis] = pR; v3[Axis(u)] = ap; v3[Axis(v)] = bp;
                        var q = new Vector3(x, y, z) + v3;
                        dest.Add(q);
                        (part != null ? part.Normals : normals).Add(steady);
                        var picture = new Vector2(uHigh ? ap : 1 - ap, vHigh ? bp : 1 - bp);
                        if (turn != 0) picture = Variation.Turned(turn, picture);
                        (part != null ? part.Uvs : uvs).Add(new Vector3(picture.x, picture.y + cutV, texture));
                        int ga = a == 1 ? 1 : -1, gb = b == 1 ? 1 : -1;
                        // Shading is tested only at corners lying on a block edge; corners inside
                        // the block face count as fully open.
                        bool onU = ap == 0 || ap == 1, onV = bp == 0 || bp == 1;
                        bool ea = onU && world.Opaque(cx + u.x * ga, cy + u.y * ga, cz + u.z * ga),
                             eb = onV && world.Opaque(cx + v.x * gb, cy + v.y * gb, cz + v.z * gb),
                             ec = onU && onV && world.Opaque(cx + u.x * ga + v.x * gb,
                                 cy + u.y * ga + v.y * gb, cz + u.z * ga + v.z * gb);
                        int blockers = ea && eb ? 0 : 3 - ((ea ? 1 : 0) + (eb ? 1 : 0) + (ec ? 1 : 0));
                        shade[k] = 0.45f + 0.55f * (blockers / 3f);
                        (part != null ? part.Colors : colors).Add(varied ? Coloured(tint, own, q, shade[k])
                            : new Color(tint.r, tint.g, tint.b, shade[k]));
                        // For an inner bottom face the sky and colour sample is taken from the
                        // cell below, through Gather's y argument.
                        var v2 = def.Glow ? OwnGlow : !lit ? Vector2.zero : Light.At(cx, cy, cz);
                        float reachSky = 0f; var reachColour = Vector3.zero; var reached = Vector3.zero;
                        Gather(cx, !side && f == 5 ? cy - 1 : cy, cz, split, ref reachSky, ref reachColour, ref reached);
                        (part != null ? part.Lamps : lamps).Add(WithSky(v2, reachSky));
                        if (tinting) (part != null ? part.Tints : tints).Add(split ? Tint(reachColour, reached) : NoTint);
                    }
                    var ixs = part != null ? part.Triangles : triangles;
                    if (shade[0] + shade[2] < shade[1] + shade[3])
                    {
                        ixs.Add(start + 1); ixs.Add(start + 3); ixs.Add(start + 2);
                        ixs.Add(start + 1); ixs.Add(start); ixs.Add(start + 3);
                    }
                    else
                    {
                        ixs.Add(start); ixs.Add(start + 2); ixs.Add(start + 1);
                        ixs.Add(start); ixs.Add(start + 3); ixs.Add(start + 2);
                    }
                }
            }
        }

        /// <summary>
        /// Index of the single non-zero axis of a unit direction: 0 for x, 1 for y, 2 for z.
        /// </summary>
        private static int Axis(Vector3Int d) => d.x != 0 ? 0 : d.y != 0 ? 1 : 2;

        /// <summary>
        /// Gives the terrain's smoothed normal for a block that is the column's top cell or the one
        /// below it. The block must also be the form the terrain column itself holds there. In
        /// every other case it returns false with n left pointing up.
        /// </summary>
        private static bool GroundNormal(World world, int x, int y, int z,
            out Vector3 n)
        {
            n = Vector3.up;
            var column = world.GroundAt(x, y, z);
            if (column == null) return false;
            // lx and lz are the position inside the 16x16 column, indexed lx + lz*16.
            int lx = x & 15, lz = z & 15;
            int top = column.Top[lx + (lz << 4)];
            if (y > top || y < top - 1 || world.FormAt(x, y, z) != column.FormAt(lx, y, lz)) return false;
            var (dx, dy, dz) = Vellevan.Core.Terrain.Normal(column, lx, lz);
            n = new Vector3(dx, dy, dz).normalized;
            return true;
        }

        /// <summary>
        /// Builds a one-block mesh centred on the origin with unlit lamps, except glowing blocks,
        /// which get OwnGlow. Non-plant definitions that have box shapes go to SingleBoxes; plants
        /// get one flat quad; every other block gets a unit cube.
        /// </summary>
        public static void Single(BlockDef def, Mesh mesh, LevelArt art, Definitions defs = null)
        {
            var shape = defs != null && def.Shape != BlockShape.Plant ? defs.Shape(def.ShapeOf(0)) : null;
            if (shape != null && shape.Boxes != null && shape.Boxes.Length != 0)
            {
                SingleBoxes(def, shape, mesh, art);
                return;
            }
            if (def.Shape == BlockShape.Plant)
            {
                var sprite = new Part();
                var spriteTint = LevelArt.Tint(def);
                // A zero alpha marks the sprite's colour, where the block builders put shading or
                // plant height in that channel.
                spriteTint.a = 0f;
                int spriteLayer = art != null ? art.Layer(def.Id, 0) : 0;
                for (int k = 0; k < 4; k++)
                {
                    int a = k == 1 || k == 2 ? 1 : 0, b = k < 2 ? 0 : 1;
                    sprite.Positions.Add(new Vector3(a - 0.5f, b - 0.5f, 0f));
                    sprite.Normals.Add(Vector3.up);
                    sprite.Uvs.Add(new Vector3(a, b, spriteLayer));
                    sprite.Colors.Add(spriteTint);
                    sprite.Lamps.Add(def.Glow ? OwnGlow : Vector2.zero);
                }
                sprite.Triangles.AddRange(new[] { 0, 2, 1, 0, 3, 2 });
                sprite.Into(mesh, 1);
                mesh.RecalculateBounds();
                return;
            }
            // Unit cube: each face is built from the Faces table at half a block from the centre,
            // with the full tint at alpha 1.
            var corners = new List<Vector3>();
            var ways = new List<Vector3>();
            var pictures = new List<Vector3>();
            var colours = new List<Color>();
            var lights = new List<Vector2>();
            var indices = new List<int>();
            var tint = LevelArt.Tint(def);
            tint.a = 1f;
            for (int f = 0; f < 6; f++)
            {
                var (normal, u, v) = Faces[f];
                int start = corners.Count;
                for (int k = 0; k < 4; k++)
                {
                    int a = k == 1 || k == 2 ? 1 : 0, b = k < 2 ? 0 : 1;
                    corners.Add((Vector3)normal * 0.5f + (Vector3)u * (a - 0.5f) + (Vector3)v * (b - 0.5f));
                    ways.Add(normal);
                    pictures.Add(new Vector3(a, b, art != null ? art.Layer(def.Id, f) : 0));
                    colours.Add(tint);
                    lights.Add(def.Glow ? OwnGlow : Vector2.zero);
                }
                indices.Add(start); indices.Add(start + 2); indices.Add(start + 1);
                indices.Add(start); indices.Add(start + 3); indices.Add(start + 2);
            }
            mesh.Clear();
            mesh.SetVertices(corners);
            mesh.SetNormals(ways);
            mesh.SetUVs(0, pictures);
            mesh.SetUVs(1, lights);
            mesh.SetColors(colours);
            // Glass gets a second submesh over the same indices, matching the two parts Apply lays
            // for glass.
            if (def.Shape == BlockShape.Glass)
            {
                mesh.subMeshCount = 2;
                mesh.SetTriangles(indices, 0);
                mesh.SetTriangles(indices, 1);
            }
            else mesh.SetTriangles(indices, 0);
            mesh.RecalculateBounds();
        }

        /// <summary>
        /// Builds a preview of a shaped definition from its unturned boxes. Faces inside the
        /// shape's own voxels are dropped, but faces on a layer's 0 or Size planes are always kept,
        /// including where the two layers of a tall shape meet.
        /// </summary>
        private static void SingleBoxes(BlockDef def, Vellevan.Core.ShapeDef shape, Mesh mesh, LevelArt art)
        {
            var part = new Part();
            var tint = LevelArt.Tint(def); tint.a = 1f;
            var lamp = def.Glow ? OwnGlow : Vector2.zero;
            // Tall shapes are two 16-unit layers, so they are scaled by 1/32 and pivoted at (8,
            // 16, 8); both kinds end up spanning -0.5 to 0.5. Example: a non-tall box edge at x =
            // 16 maps to (16 - 8) / 16 = 0.5.
            float scale = shape.Tall ? 1f / 32f : 1f / 16f;
            var pivot = new Vector3(8f, shape.Tall ? 16f : 8f, 8f);
            for (int f = 0; f < (shape.Tall ? 2 : 1); f++)
            {
                var boxes = shape.Turned(0, f);
                if (boxes == null || boxes.Length == 0) continue;
                var voxels = Vellevan.Core.Shapes.Voxels(boxes);
                foreach (var box in boxes)
                {
                    (float, float) BetweenOf(Vector3Int dir) => dir.x != 0 ? (box.X0 / 16f, box.X1 / 16f)
                        : dir.y != 0 ? (box.Y0 / 16f, box.Y1 / 16f) : (box.Z0 / 16f, box.Z1 / 16f);
                    for (int d = 0; d < 6; d++)
                    {
                        var (normal, u, v) = Faces[d];
                        var axis = Axis(normal);
                        bool high = normal.x + normal.y + normal.z > 0;
                        short sign = axis == 0 ? box.X0 : axis == 1 ? box.Y0 : box.Z0;
                        short far = axis == 0 ? box.X1 : axis == 1 ? box.Y1 : box.Z1;
                        var p = high ? far : sign;
                        Vellevan.Core.Shapes.Span(box, ShapeFace[d], out int sA0, out int sA1, out int sB0, out int sB1);
                        if (p != 0 && p != Size && Vellevan.Core.Shapes.LayerFills(voxels, axis, high ? p : p - 1,
                                sA0, sA1, sB0, sB1)) continue;
                        int layer = art != null ? art.Layer(def.Id, d) : 0;
                        var (aMin, aMax) = BetweenOf(u);
                        var (bMin, bMax) = BetweenOf(v);
                        bool uHigh = u.x + u.y + u.z > 0, vHigh = v.x + v.y + v.z > 0;
                        int start = part.Positions.Count;
                        for (int k = 0; k < 4; k++)
                        {
                            int a = k == 1 || k == 2 ? 1 : 0, b = k < 2 ? 0 : 1;
                            float ap = uHigh ? (a == 1 ? aMax : aMin) : (a == 1 ? aMin : aMax);
                            float bp = vHigh ? (b == 1 ? bMax : bMin) : (b == 1 ? bMin : bMax);
                            var v3 = new Vector3(); v3[axis] = p / 16f; v3[Axis(u)] = ap; v3[Axis(v)] = bp;
                            // Layer f sits 16 units higher before the pivot is taken off and the
                            // scale applied.
                            part.Positions.Add((v3 * Size + new Vector3(0, 16f * f, 0) - pivot) * scale);
                            part.Normals.Add(normal);
                            part.Uvs.Add(new Vector3(uHigh ? ap : 1 - ap, vHigh ? bp : 1 - bp, layer));
                            part.Colors.Add(tint);
                            part.Lamps.Add(lamp);
                        }
                        part.Triangles.Add(start); part.Triangles.Add(start + 2); part.Triangles.Add(start + 1);
                        part.Triangles.Add(start); part.Triangles.Add(start + 3); part.Triangles.Add(start + 2);
                    }
                }
            }
            part.Into(mesh, def.Shape == BlockShape.Glass ? 2 : 1);
            mesh.RecalculateBounds();
        }

        /// <summary>
        /// Appends liquid faces that look onto cells that are not the same liquid, not a water
        /// plant and not opaque. Lamps carries the see-through and glow pair, and Extra carries the
        /// light with sky folded in; Pack and Plain pick Extra up as a third texture channel.
        /// </summary>
        private void Liquid(World world, BlockDef def, ushort kind, int x, int y, int z, bool lit)
        {
            bool Shows(int nx, int ny, int nz)
            {
                var other = world.Get(nx, ny, nz);
                return other != kind && !world.WaterPlant(other) && !world.Opaque(nx, ny, nz);
            }
            var p = liquidPart;

            bool floating = Shows(x, y + 1, z);
            // The surface drops to 0.875 of a block when the cell above is itself visible, and
            // stays at 1 when the same liquid or a hiding block is above.
            float top = floating ? 0.875f : 1f;
            var tint = LevelArt.Tint(def);
            if (tintKinds.Length != 0) tint = LandTint(kind, x, z, tint);
            tint.a = 1f;
            int layer = Art != null ? Art.Layer(kind, 4) : 0;
            // x is def.See divided by 256, clamped to 0..1; y is 1 for glowing liquid.
            var see = new Vector2(Mathf.Clamp01(def.See / 4f / 64f), def.Glow ? 1f : 0f);
            var lamp = !def.Glow && lit ? Light.At(x, y, z) : Vector2.zero;
            float reachSky = 0f; var reachColour = Vector3.zero; var reached = Vector3.zero;
            Gather(x, y, z, tinting && !def.Glow, ref reachSky, ref reachColour, ref reached);
            // Sky is the brighter of this cell and the one above it.
            reachSky = Mathf.Max(reachSky, SkyAt(x, y + 1, z));
            lamp = WithSky(lamp, reachSky);
            var tinted = Tint(reachColour, reached);

            // Emits one quad for face s. The top face sits at the surface height; side faces run
            // from lo to hi. Their v coordinate is fill / top, so a full-height side maps v from 0
            // to 1.
            void Face(int s, float lo, float hi)
            {
                var (normal, u, v) = Faces[s];
                int start = p.Positions.Count;
                for (int k = 0; k < 4; k++)
                {
                    int a = k == 1 || k == 2 ? 1 : 0, b = k < 2 ? 0 : 1;
                    var corner = new Vector3(x + 0.5f, y + 0.5f, z + 0.5f) + (Vector3)normal * 0.5f
                        + (Vector3)u * (a - 0.5f) + (Vector3)v * (b - 0.5f);
                    float run = b;
                    if (s == 4) corner.y = y + top;
                    else if (s < 4) { float fill = b == 0 ? lo : hi; corner.y = y + fill; run = fill / top; }
                    p.Positions.Add(corner);
                    p.Normals.Add(normal);
                    p.Uvs.Add(new Vector3(a, run, layer));
                    p.Colors.Add(tint);
                    p.Lamps.Add(see);
                    p.Extra.Add(lamp);
                    if (tinting) p.Tints.Add(tinted);
                }
                p.Triangles.Add(start); p.Triangles.Add(start + 2); p.Triangles.Add(start + 1);
                p.Triangles.Add(start); p.Triangles.Add(start + 3); p.Triangles.Add(start + 2);
            }

            for (int f = 0; f < 6; f++)
            {
                var normal = Faces[f].normal;
                int nx = x + normal.x, ny = y + normal.y, nz = z + normal.z;
                if (!Shows(nx, ny, nz)) continue;
                // The top face, and faces toward a non-solid or unshaped neighbour, are drawn
                // whole.
                if (f == 4 || !world.Solid(nx, ny, nz) || world.BoxesAt(nx, ny, nz) == null) { Face(f, 0f, top); continue; }
                // Bottom faces against a solid shaped neighbour are never drawn.
                if (f == 5) continue;
                var covered = world.Form(world.FormAt(nx, ny, nz)).Covered;
                if (covered == null) { Face(f, 0f, top); continue; }
                var g = covered[AgainstLiquid[f]];
                // rows is the surface height in sixteenths: 14 for 0.875, 16 for a full block.
                int rows = Mathf.RoundToInt(top * Size);
                // Side faces against a shaped block are split into strips of rows the neighbour
                // leaves uncovered. Example: a neighbour covering rows 0 to 7 with top = 0.875
                // gives one strip from 8/16 up to 0.875.
                for (int r = 0; r < rows;)
                {
                    if (RowCovered(g, r)) { r++; continue; }
                    int s = r;
                    while (r < rows && !RowCovered(g, r)) r++;
                    Face(f, s / (float)Size, r >= rows ? top : r / (float)Size);
                }
            }
        }

        /// <summary>
        /// Each ulong holds four 16-bit rows: r &gt;&gt; 2 picks the word and (r &amp; 3) * 16 the
        /// bit offset. Example: row 5 is bits 16 to 31 of word 1. A row counts as covered if any of
        /// its 16 cells is; a null mask covers nothing.
        /// </summary>
        private static bool RowCovered(ulong[] covered, int r)
            => covered != null && ((covered[r >> 2] >> ((r & 3) * 16)) & 0xffffUL) != 0;

        /// <summary>
        /// Emits two crossed vertical quads per plant, lowered by sunk sixteenths. Tall non-water
        /// plants are treated as clusters: their quads are placed, bent and coloured by their
        /// position in the stack. Light, sky and colour are sampled once per plant and shared by
        /// every vertex.
        /// </summary>
        private void Plant(World world, BlockDef def, ushort block, int x, int y, int z, bool lit,
            int sunk = 0)
        {
            var height = sunk / (float)Size;
            var tint = LevelArt.Tint(def);
            if (tintKinds.Length != 0) tint = LandTint(def.Id, x, z, tint);
            bool cluster = world.Tall(block) > 1 && !world.WaterPlant(block);
            int below = 0, above = 0;
            // The same-kind run is counted up and down from this cell, at most 15 cells each way.
            if (cluster) { while (below < Size - 1 && world.Get(x, y - below - 1, z) == block) below++; while (above < Size - 1 && world.Get(x, y + above + 1, z) == block) above++; }
            float varies = Mathf.Clamp01(def.Varies / 10f);
            // Single plants use picture 0. In a cluster, the top segment uses picture 4, the
            // bottom one picture 5 and middle ones picture 0; a cluster of one counts as a top.
            int layer = Art != null ? Art.Layer(def.Id, !cluster ? 0 : above == 0 ? 4 : below == 0 ? 5 : 0) : 0;
            var open = def.Glow ? OwnGlow : lit ? Light.At(x, y, z) : Vector2.zero;
            if (def.Glow) GlowingPlants = true;
            float reachSky = 0f; var reachColour = Vector3.zero; var reached = Vector3.zero;
            Gather(x, y, z, tinting && !def.Glow, ref reachSky, ref reachColour, ref reached);
            open = WithSky(open, reachSky);
            var wind = Tint(reachColour, reached);
            var p = plantPart;
            if (cluster || varies > 0)
            {
                int n = below + 1 + above;
                // c gives the position jitter and the flip bits. wind0 is a second hash, with
                // shifted inputs, that gives facing (low 16 bits), sweep strength (bits 16 to 23),
                // sweep direction (bits 24 to 29) and stiffness (bits 30 and 31).
                uint c = PlantChance(x, z, def.Id);
                uint wind0 = PlantChance(z + 7919, x - 104729, def.Id + 31);
                float w0 = (c & 0xFFFF) / 65535f - 0.5f, w1 = (c >> 16) / 65535f - 0.5f;
                float ph0 = (wind0 & 0xFFFF) / 65535f, ph1 = (wind0 >> 16 & 0xFF) / 255f, ph2 = (wind0 >> 24 & 0x3F) / 63f;
                // The centre moves by up to ±0.22 * varies on each axis, since w0 and w1 lie in
                // -0.5..0.5.
                float cx = x + 0.5f + w0 * 0.44f * varies, cz = z + 0.5f + w1 * 0.44f * varies;
                float facing = varies > 0 ? ph0 * Mathf.PI : Mathf.PI / 4;
                bool floating = world.WaterPlant(block);
                // Sweep grows with cluster height as 0.3 * n^0.6, capped at 1; water plants never
                // sweep.
                float sweep = floating ? 0f : varies * (0.25f + 0.75f * ph1) * Mathf.Min(1f,
                    0.3f * Mathf.Pow(n, 0.6f));
                float direction = ph2 * Mathf.PI * 2;
                float push = Mathf.Cos(direction) * sweep, roll = Mathf.Sin(direction) * sweep;
                // Stiffness stretches each segment's height: 1 + varies * (k/3 * 0.32 - 0.22) for
                // k = 0..3, so with varies = 1 it ranges from 0.78 to 1.10.
                float stiff = floating ? 1f : 1f + varies * (((wind0 >> 30) & 3) / 3f * 0.32f - 0.22f);
                float baseY = y - below - height;
                for (int side = 0; side < 2; side++)
                {
                    float angle = facing + side * Mathf.PI * 0.5f;
                    // Half-widths are scaled by √2/2, so each quad spans √2, the length of a block
                    // diagonal.
                    float cosR = Mathf.Cos(angle) * .70710678f, sinR = Mathf.Sin(angle) * .70710678f;
                    bool flip = varies > 0 && ((c >> (side == 0 ? 7 : 11)) & 1) != 0;
                    int start = p.Positions.Count;
                    for (int k = 0; k < 4; k++)
                    {
                        int a = k == 1 || k == 2 ? 1 : 0, b = k < 2 ? 0 : 1;
                        float ay = (below + b) * stiff;
                        // pos is the height fraction within the cluster, and reach = pos^1.5 makes
                        // the bend grow toward the top. Example: n = 3 and below = 1 give pos 1/3
                        // at the bottom edge and 2/3 at the top.
                        float pos = (below + b) / (float)n, reach = pos * Mathf.Sqrt(pos);
                        float along = a == 0 ? -1f : 1f;
                        p.Positions.Add(new Vector3(cx + along * cosR + push * reach, baseY + ay,
                            cz + along * sinR + roll * reach));
                        p.Normals.Add(Vector3.up);
                        p.Uvs.Add(new Vector3(flip ? 1 - a : a, b, layer));
                        // Alpha holds the vertex height: height above the cluster base for
                        // clusters, 0 or 1 for single plants.
                        p.Colors.Add(new Color(tint.r, tint.g, tint.b, cluster ? ay : b));
                        p.Lamps.Add(open);
                        if (tinting) p.Tints.Add(wind);
                    }
                    p.Triangles.Add(start); p.Triangles.Add(start + 2); p.Triangles.Add(start + 1);
                    p.Triangles.Add(start); p.Triangles.Add(start + 3); p.Triangles.Add(start + 2);
                }
                return;
            }
            for (int pair = 0; pair < 2; pair++)
            {
                // Two vertical quads crossed over the block along its diagonals.
                var from = pair == 0 ? new Vector3(x, y, z) : new Vector3(x + 1, y, z);
                // Both quads stand on the block floor lowered by sunk / 16 and reach one block up
                // from there.
                var to = pair == 0 ? new Vector3(x + 1, y, z + 1) : new Vector3(x, y, z + 1);
                int start = p.Positions.Count;
                for (int k = 0; k < 4; k++)
                {
                    int a = k == 1 || k == 2 ? 1 : 0, b = k < 2 ? 0 : 1;
                    p.Positions.Add(Vector3.Lerp(from, to, a) + Vector3.up * (b - height));
                    p.Normals.Add(Vector3.up);
                    p.Uvs.Add(new Vector3(a, b, layer));
                    p.Colors.Add(new Color(tint.r, tint.g, tint.b, b));
                    p.Lamps.Add(open);
                    if (tinting) p.Tints.Add(wind);
                }
                p.Triangles.Add(start); p.Triangles.Add(start + 2); p.Triangles.Add(start + 1);
                p.Triangles.Add(start); p.Triangles.Add(start + 3); p.Triangles.Add(start + 2);
            }
        }

        // Deterministic per (x, z, kind).
        private static uint PlantChance(int x, int z, int kind)
        {
            // Each input is multiplied by its own constant and the products are XORed, then two
            // shift-XOR-multiply rounds and a final shift-XOR spread the bits, so the low and high
            // halves can be read as separate values.
            uint h = (uint)x * 2654435761u ^ (uint)z * 2246822519u ^ (uint)kind * 3266489917u;
            h = (h ^ h >> 15) * 739982445u;
            h = (h ^ h >> 12) * 695872825u;
            return h ^ h >> 15;
        }

        /// <summary>
        /// At most this many block kinds get land tints; tintColumns keeps this many slots per
        /// column.
        /// </summary>
        public const int MostLandTints = 16;
        private Regions tintsOf;
        private World tintWorld;
        private ushort[] tintKinds = System.Array.Empty<ushort>();
        private Color[] tintOwn = System.Array.Empty<Color>();
        private Color[][] tintLand;
        /// <summary>
        /// Blended land colour for each of the cube's 16x16 columns and each tinted kind, at index
        /// column * 16 + kind slot; tintMade stamps each column with making.
        /// </summary>
        private readonly Color[] tintColumns = new Color[Size * Size * MostLandTints];
        private readonly int[] tintMade = new int[Size * Size];
        /// <summary>
        /// Rebuilds the tint tables only when the world's region set changes. It collects up to 16
        /// distinct kinds with a colour and a valid definition, their own default colours, and each
        /// region's colour for each kind. tintWorld is refreshed on every call.
        /// </summary>
        private void PrepareTints(World world)
        {
            tintWorld = world;
            var regions = world?.Recipe?.Terrain?.Regions;
            if (regions == tintsOf) return;
            tintsOf = regions;
            var kinds = new List<ushort>();
            if (regions != null) foreach (var r in regions.All) foreach (var t in r.Tints)
                if (t.Colour >= 0 && !kinds.Contains(t.Kind) && kinds.Count < MostLandTints && t.Kind < world.Defs.Blocks.Count) kinds.Add(t.Kind);
            tintKinds = kinds.ToArray();
            tintOwn = new Color[tintKinds.Length];
            for (int i = 0; i < tintKinds.Length; i++) tintOwn[i] = LevelArt.Tint(world.Defs.Blocks[tintKinds[i]]);
            tintLand = new Color[regions?.Count ?? 0][];
            for (int r = 0; r < tintLand.Length; r++)
            {
                tintLand[r] = new Color[tintKinds.Length];
                for (int i = 0; i < tintKinds.Length; i++)
                {
                    int v = regions[r].TintOf(tintKinds[i]);
                    // A packed 0xRRGGBB value becomes a linear colour; a region with no colour for
                    // the kind gets alpha 0, which LandTint reads as fall back to the block's own
                    // tint.
                    tintLand[r][i] = v >= 0 ? new Color((v >> 16 & 255) / 255f, (v >> 8 & 255) / 255f, (v & 255) / 255f).linear
                        : new Color(0, 0, 0, 0);
                }
            }
            // Cached columns were blended from the old tables, so all are marked stale.
            System.Array.Clear(tintMade, 0, tintMade.Length);
        }

        /// <summary>
        /// Replaces the colour of a land-tinted kind with the region-weighted blend for its column.
        /// Other kinds, and columns outside the cube, keep the tint given. The first lookup in a
        /// column blends every tinted kind at once and stamps the column, so later blocks in that
        /// column reuse it.
        /// </summary>
        private Color LandTint(ushort kind, int x, int z, Color tint)
        {
            int i = System.Array.IndexOf(tintKinds, kind);
            if (i < 0) return tint;
            int dx = x - fromX, dz = z - fromZ;
            if (dx < 0 || dz < 0 || dx >= Size || dz >= Size) return tint;
            int column = dx + dz * Size;
            if (tintMade[column] != making)
            {
                var terrain = tintWorld.Recipe.Terrain;
                System.Span<long> weights = stackalloc long[tintsOf.Count];
                // Coordinates are clamped into the world so that edge columns still get weights.
                terrain.RegionWeights(
                    Mathf.Clamp(x, 0, tintWorld.SizeX - 1), Mathf.Clamp(z, 0, tintWorld.SizeZ - 1),
                    weights, 0);
                for (int k = 0; k < tintKinds.Length; k++)
                {
                    float r = 0, g = 0, b = 0, w = 0;
                    for (int rr = 0; rr < weights.Length; rr++)
                    {
                        if (weights[rr] <= 0) continue;
                        // Weights are fixed point over 65536. Example: two regions at 32768 each
                        // give 0.5 apiece, a plain average of their colours.
                        float c = weights[rr] / 65536f;
                        var t = tintLand[rr][k];
                        if (t.a <= 0) t = tintOwn[k];
                        r += t.r * c; g += t.g * c; b += t.b * c; w += c;
                    }
                    tintColumns[column * MostLandTints + k] = w > 0
                        ? new Color(r / w, g / w, b / w, 1)
                        : tintOwn[k];
                }
                tintMade[column] = making;
            }
            var land = tintColumns[column * MostLandTints + i];
            return new Color(land.r, land.g, land.b, tint.a);
        }

        /// <summary>
        /// Corner positions are rounded to whole coordinates before the drift lookup, so faces
        /// sharing a corner get the same drift and the colour stays continuous across them.
        /// </summary>
        private Color Coloured(Color tint, float own, Vector3 corner, float shade)
        {
            var d = Drift(Mathf.RoundToInt(corner.x), Mathf.RoundToInt(corner.y), Mathf.RoundToInt(corner.z));
            return new Color(tint.r * own * d.x, tint.g * own * d.y, tint.b * own * d.z, shade);
        }

        private readonly Vector3[] drift = new Vector3[Corners * Corners * Corners];
        private readonly int[] driftMade = new int[Corners * Corners * Corners];

        /// <summary>
        /// Sky level per cell of the 18-cube ring, stored as bytes that index SkyBright.
        /// </summary>
        private readonly byte[] skyLevels = new byte[Round * Round * Round];
        /// <summary>
        /// Raised atomically each time a sky lookup is answered with full brightness because its
        /// column had no data yet.
        /// </summary>
        public static int SkyAsksLeft;
        public bool OffMainThread;
        public bool SkyDark;
        /// <summary>
        /// Raised atomically by each Collect that runs with the sky forced dark.
        /// </summary>
        public static int DarkCubes;

        /// <summary>
        /// Holds one mesh's vertex lists and, after Pack, a packed copy of them ready for Lay; the
        /// arrays are kept and only grown, so they are reused across builds.
        /// </summary>
        private sealed class Part
        {
            /// <summary>
            /// Stream 0 layout: 12 + 4 + 8 + 12 + 4 = 40 bytes per vertex. Corner must list its
            /// fields in the same order and sizes for the raw upload to line up.
            /// </summary>
            private static readonly VertexAttributeDescriptor[] Packed = new[]
            {
                new VertexAttributeDescriptor(VertexAttribute.Position, VertexAttributeFormat.Float32, 3),
                new VertexAttributeDescriptor(VertexAttribute.Normal, VertexAttributeFormat.SNorm8, 4),
                new VertexAttributeDescriptor(VertexAttribute.Color, VertexAttributeFormat.Float16, 4),
                new VertexAttributeDescriptor(VertexAttribute.TexCoord0, VertexAttributeFormat.Float32, 3),
                new VertexAttributeDescriptor(VertexAttribute.TexCoord1, VertexAttributeFormat.Float16, 2),
            };
            static VertexAttributeDescriptor[] With(params VertexAttributeDescriptor[] more)
            {
                var all = new VertexAttributeDescriptor[Packed.Length + more.Length];
                Packed.CopyTo(all, 0); more.CopyTo(all, Packed.Length);
                return all;
            }
            /// <summary>
            /// The extra channels live in stream 1 as float pairs, interleaved per vertex: light
            /// first when present, then tint.
            /// </summary>
            private static readonly VertexAttributeDescriptor[] PackedAndOne = With(
                new VertexAttributeDescriptor(VertexAttribute.TexCoord2, VertexAttributeFormat.Float32, 2, 1));
            private static readonly VertexAttributeDescriptor[] PackedAndTwo = With(
                new VertexAttributeDescriptor(VertexAttribute.TexCoord2, VertexAttributeFormat.Float32, 2, 1),
                new VertexAttributeDescriptor(VertexAttribute.TexCoord3, VertexAttributeFormat.Float32, 2, 1));
            private static int packs;                                // 0 unasked, 1 / -1: the card takes the format or not
            /// <summary>
            /// Index checks and bounds recalculation are skipped; Lay sets the bounds itself from
            /// packedBounds.
            /// </summary>
            private const MeshUpdateFlags Quietly = MeshUpdateFlags.DontValidateIndices
                | MeshUpdateFlags.DontRecalculateBounds;

            public readonly List<Vector3> Positions = new List<Vector3>();
            public readonly List<Vector3> Normals = new List<Vector3>();
            public readonly List<Vector3> Uvs = new List<Vector3>();
            public readonly List<Color> Colors = new List<Color>();
            public readonly List<Vector2> Lamps = new List<Vector2>();
            public readonly List<int> Triangles = new List<int>();
            /// <summary>
            /// A second per-vertex pair, used only by liquid; it is uploaded only when it has one
            /// entry per vertex.
            /// </summary>
            public readonly List<Vector2> Extra = new List<Vector2>();
            public readonly List<Vector2> Tints = new List<Vector2>();

            private Corner[] packed = System.Array.Empty<Corner>();
            private ushort[] narrow = System.Array.Empty<ushort>();
            private int[] wide = System.Array.Empty<int>();
            private float[] more = System.Array.Empty<float>();
            private int packedCorners, packedIndices, moreEach;
            private bool packedWide, packedNow;
            private Bounds packedBounds;
            private Vector3[] sparePlaces;
            private Vector3[] spareWays;
            private Vector3[] sparePictures;
            private Color[] spareColours;
            private Vector2[] spareLamps;
            private int[] spareNumbers;

            /// <summary>
            /// Lookup tables indexed by the float's sign and exponent bits: HalfBase gives the
            /// half's sign and exponent bits, and HalfShift gives how far the mantissa is shifted
            /// down.
            /// </summary>
            private static readonly ushort[] HalfBase = new ushort[512];
            private static readonly byte[] HalfShift = new byte[512];

            /// <summary>
            /// Exponents too small for a half give 0. Subnormal halves get a partial mantissa,
            /// normal ones keep the exponent with a shift of 13, and anything larger clamps to
            /// 31743, the largest finite half. Example: 1.0f has exponent 0, so it gets (0 + 15)
            /// &lt;&lt; 10 = 15360, which is 1.0 as a half.
            /// </summary>
            static Part()
            {
                for (int i = 0; i < 256; i++)
                {
                    int e = i - 127;
                    ushort half;
                    byte shift;
                    if (e < -24) { half = 0; shift = 24; }
                    else if (e < -14) { half = (ushort)(1024 >> (-e - 14)); shift = (byte)(-e - 1); }
                    else if (e <= 15) { half = (ushort)((e + 15) << 10); shift = 13; }
                    else { half = 31743; shift = 24; }
                    HalfBase[i] = half;
                    HalfBase[i | 256] = (ushort)(half | 32768);
                    HalfShift[i] = shift;
                    HalfShift[i | 256] = shift;
                }
            }

            public void Clear()
            {
                Positions.Clear(); Normals.Clear(); Uvs.Clear(); Colors.Clear(); Lamps.Clear();
                Triangles.Clear(); Extra.Clear(); Tints.Clear();
            }

            public static void AskCard()
            {
                if (packs != 0) return;                                  // decided
                packs = SystemInfo.SupportsVertexAttributeFormat(VertexAttributeFormat.Float16, 4)
                    && SystemInfo.SupportsVertexAttributeFormat(VertexAttributeFormat.Float16, 2)
                    && SystemInfo.SupportsVertexAttributeFormat(VertexAttributeFormat.SNorm8, 4) ? 1 : -1;
            }

            /// <summary>
            /// Converts the lists into the packed vertex array, a 16- or 32-bit index array and the
            /// interleaved extra channels, and records the bounds. An empty part, or a card that
            /// was not confirmed, leaves packedNow false so that Lay uses Plain.
            /// </summary>
            public void Pack()
            {
                packedCorners = Positions.Count;
                packedNow = false;
                if (packedCorners == 0 || packs != 1) return;
                packedNow = true;
                if (packed.Length < packedCorners)
                    packed = new Corner[Mathf.NextPowerOfTwo(packedCorners)];
                var way = Items(Positions, ref sparePlaces);
                var waying = Items(Normals, ref spareWays);
                var colour = Items(Colors, ref spareColours);
                var picture = Items(Uvs, ref sparePictures);
                var lamp = Items(Lamps, ref spareLamps);
                // The bounds start at the first position and grow per vertex; else-if is enough
                // because box never exceeds end.
                var box = way[0]; var end = box;
                for (int i = 0; i < packedCorners; i++)
                {
                    var p = way[i]; var n = waying[i]; var c = colour[i]; var uv = picture[i]; var l = lamp[i];
                    if (p.x < box.x) box.x = p.x; else if (p.x > end.x) end.x = p.x;
                    if (p.y < box.y) box.y = p.y; else if (p.y > end.y) end.y = p.y;
                    if (p.z < box.z) box.z = p.z; else if (p.z > end.z) end.z = p.z;
                    packed[i] = new Corner
                    {
                        Place = p, WayX = Way(n.x), WayY = Way(n.y), WayZ = Way(n.z),
                        Red = Half(c.r), Green = Half(c.g), Blue = Half(c.b), Alpha = Half(c.a),
                        Picture = uv, LampX = Half(l.x), LampY = Half(l.y)
                    };
                }
                packedBounds = new Bounds((box + end) * 0.5f, end - box);
                int count = Triangles.Count;
                packedIndices = count;
                packedWide = packedCorners > 65000;    // the 16-bit index limit
                var ids = Items(Triangles, ref spareNumbers);
                if (packedWide)
                {
                    if (wide.Length < count) wide = new int[Mathf.NextPowerOfTwo(count)];
                    System.Array.Copy(ids, wide, count);
                }
                else
                {
                    if (narrow.Length < count) narrow = new ushort[Mathf.NextPowerOfTwo(count)];
                    for (int i = 0; i < count; i++) narrow[i] = (ushort)ids[i];
                }
                // Extra and tints count only when they have one entry per vertex, and tints also
                // need at least one non-zero value.
                bool hasLight = Extra.Count == packedCorners;
                bool hasTint = Tints.Count == packedCorners && ChunkMesher.AnyTint(Tints);
                moreEach = (hasLight ? 2 : 0) + (hasTint ? 2 : 0);
                if (moreEach == 0) return;
                if (more.Length < packedCorners * moreEach)
                    more = new float[Mathf.NextPowerOfTwo(packedCorners * moreEach)];
                for (int i = 0, o = 0; i < packedCorners; i++)
                {
                    if (hasLight) { more[o++] = Extra[i].x; more[o++] = Extra[i].y; }
                    if (hasTint) { more[o++] = Tints[i].x; more[o++] = Tints[i].y; }
                }
            }

            /// <summary>
            /// Uploads the packed data with a single explicit layout and one submesh per part, each
            /// covering every index. It returns true only for a non-empty part, since an empty one
            /// goes to Plain, which returns false.
            /// </summary>
            public bool Lay(Mesh mesh, int parts)
            {
                if (!packedNow) return Plain(mesh, parts);
                // The vertex layout is dropped so the layout chosen below, which depends on the
                // extra channels, takes effect.
                mesh.Clear(keepVertexLayout: false);
                mesh.SetVertexBufferParams(packedCorners,
                    moreEach == 0 ? Packed : moreEach == 2 ? PackedAndOne : PackedAndTwo);
                mesh.SetVertexBufferData(packed, 0, 0, packedCorners, 0, Quietly);
                if (moreEach > 0) mesh.SetVertexBufferData(more, 0, 0, packedCorners * moreEach, 1, Quietly);
                mesh.SetIndexBufferParams(packedIndices, packedWide ? IndexFormat.UInt32 : IndexFormat.UInt16);
                if (packedWide) mesh.SetIndexBufferData(wide, 0, 0, packedIndices, Quietly);
                else mesh.SetIndexBufferData(narrow, 0, 0, packedIndices, Quietly);
                mesh.subMeshCount = parts;
                var whole = new SubMeshDescriptor(0, packedIndices, MeshTopology.Triangles)
                { firstVertex = 0, vertexCount = packedCorners, bounds = packedBounds };
                for (int i = 0; i < parts; i++) mesh.SetSubMesh(i, whole, Quietly);
                mesh.bounds = packedBounds;
                return true;
            }

            // A list's own backing array when reflection reaches it, else a copy into a spare.
            static T[] Items<T>(List<T> list, ref T[] spare)
            {
                if (Kept<T>.Array != null && Kept<T>.Array.GetValue(list) is T[] kept && kept.Length >= list.Count) return kept;
                if (spare == null || spare.Length < list.Count)
                    spare = new T[Mathf.NextPowerOfTwo(Mathf.Max(1, list.Count))];
                list.CopyTo(spare);
                return spare;
            }

            /// <summary>
            /// Normal component to signed 8-bit: clamped to ±127 and rounded half away from zero,
            /// so 0.5 becomes 64 and -0.5 becomes -64.
            /// </summary>
            static sbyte Way(float v)
                => v >= 1f ? sbyte.MaxValue : v <= -1f ? (sbyte)-127 : (sbyte)(v * 127 + (v >= 0 ? .5f : -.5f));

            /// <summary>
            /// Float to half through the lookup tables. The 23-bit mantissa is shifted down and
            /// truncated, not rounded, and NaN becomes 0.
            /// </summary>
            static ushort Half(float value)
            {
                if (value != value) return 0;                        // NaN
                var bits = new FloatBits { Value = value }.Bits;
                // The shift and mask keep the sign and the eight exponent bits as a 9-bit index.
                // Example: -2.0f gives 384, which maps to 49152, -2 as a half.
                int magnitude = bits >> 23 & 511;
                return (ushort)(HalfBase[magnitude] + ((bits & 8388607) >> HalfShift[magnitude]));
            }

            /// <summary>
            /// Standalone path for meshes built outside Collect: it checks the card, packs and lays
            /// in one call.
            /// </summary>
            public bool Into(Mesh mesh, int parts)
            {
                AskCard();
                Pack();
                return Lay(mesh, parts);
            }

            /// <summary>
            /// Fallback upload through the ordinary setters. Extra goes to channel 2 and tints to
            /// channel 3, or to channel 2 when there is no Extra, matching the order of the packed
            /// stream.
            /// </summary>
            private bool Plain(Mesh mesh, int parts)
            {
                mesh.Clear(false);
                if (Positions.Count == 0) return false;
                mesh.indexFormat = Positions.Count > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16;
                mesh.SetVertices(Positions);
                mesh.SetNormals(Normals);
                mesh.SetUVs(0, Uvs);
                mesh.SetUVs(1, Lamps);
                if (Extra.Count == Positions.Count) mesh.SetUVs(2, Extra);
                if (Tints.Count == Positions.Count && ChunkMesher.AnyTint(Tints))
                    mesh.SetUVs(Extra.Count == Positions.Count ? 3 : 2, Tints);
                mesh.SetColors(Colors);
                mesh.subMeshCount = parts;
                // Every submesh gets the same index list; bounds are computed only with the last
                // one and once more below.
                for (int i = 0; i < parts; i++) mesh.SetTriangles(Triangles, i, i == parts - 1);
                mesh.RecalculateBounds();
                return true;
            }

            /// <summary>
            /// Looks up, once per element type, the private array field named _items on
            /// List&lt;T&gt;; it stays null when that field does not exist.
            /// </summary>
            private static class Kept<T> { public static readonly System.Reflection.FieldInfo Array = typeof(List<T>).GetField("_items", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic); }

            /// <summary>
            /// Packed vertex matching the Packed descriptor: WayW pads the normal to four bytes,
            /// and the four ushorts hold half-float colour.
            /// </summary>
            private struct Corner { public Vector3 Place; public sbyte WayX, WayY, WayZ, WayW; public ushort Red, Green, Blue, Alpha; public Vector3 Picture; public ushort LampX, LampY; }

            /// <summary>
            /// Both fields share offset 0, so writing Value and reading Bits gives the float's raw
            /// bit pattern.
            /// </summary>
            [StructLayout(LayoutKind.Explicit)] private struct FloatBits { [FieldOffset(0)] public float Value; [FieldOffset(0)] public int Bits; }
        }
    }
}
