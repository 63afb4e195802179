using System.Collections.Generic;
using Vellevan.Core;
using DVector3 = System.Numerics.Vector3;
using UnityEngine;

namespace Vellevan
{
    /// <summary>
    /// Shows the world's moving platforms: each one's blocks laid in a grid of its own and meshed
    /// with the world's mesher, re-meshed when it moves to another whole-block offset or a block
    /// near it changed, and placed each frame where the client shows it.
    /// </summary>
    [DefaultExecutionOrder(20)]
    public sealed class PlatformsView : MonoBehaviour
    {
        public Game game;
        public int Count => shown.Count;
        public int Made { get; private set; }
        readonly List<Shown> shown = new();
        readonly ChunkMesher mesher = new();
        Core.World madeFor;
        Net.GameClient listening;
        readonly List<Vector3> corners = new();

        sealed class Shown
        {
            public Platform Platform;
            public Core.World Grid; // its blocks' own world, laid at the offset it was meshed at.
            public Vector3Int At;
            public bool Laid; // its blocks are in its grid.
            public Transform Root;
            public Vector3 Place; // where the client shows it this frame.
            public float Stale = -1f; // the time a block near it changed; negative while none has since it was meshed.
            // Its mesh parts, kept across re-meshes.
            public readonly List<MeshFilter> Parts = new();
        }

        /// <summary>
        /// Seconds after a block near a platform changed before the platform is re-meshed.
        /// </summary>
        public const float LitAgainAfter = 0.25f;

        /// <summary>
        /// The platform's lowest corner, where it is shown this frame.
        /// </summary>
        public Vector3 PlaceOf(int platform)
        {
            // A bad index gives a zero vector or no meshes rather than throwing.
            if (platform < 0 || platform >= shown.Count) return default;
            var s = shown[platform];
            return new Vector3(s.Platform.Min.X + s.Place.x, s.Platform.Min.Y + s.Place.y, s.Platform.Min.Z + s.Place.z);
        }

        /// <summary>
        /// The meshes of the platform's parts that are shown now.
        /// </summary>
        public IEnumerable<Mesh> MeshesOf(int platform)
        {
            if (platform < 0 || platform >= shown.Count) yield break;
            foreach (var part in shown[platform].Parts)
                if (part && part.gameObject.activeSelf && part.sharedMesh) yield return part.sharedMesh;
        }

        void LateUpdate()
        {
            var client = game ? game.Client : null;
            if (client == null || !game.Playing || client.World?.Platforms == null
                || !game.worldView || game.worldView.World != client.World)
            {
                // Anything that leaves the world unshown, such as no client, not playing, or the
                // view showing another world, drops every platform and its listener.
                if (madeFor != null) Clear();
                return;
            }
            // A new world rebuilds every Shown from its platforms, so the list indices keep
            // matching the client's platform indices.
            if (madeFor != client.World) Make(client);
            // The mesher's art, light and sky are set again every frame, so they follow any change
            // in the world view.
            ChunkMesher.AskCard();
            // Dressed in the world's own art and light.
            mesher.Art = game.worldView.Art;
            mesher.Light = game.worldView.Light;
            mesher.Sky = game.worldView.Sky;
            mesher.Varied = null;
            Vector3? around = game.worldView.ByArea && Camera.main
                ? SceneOrigin.ToWorld(Camera.main.transform.position) : null;
            var far = WorldView.ViewDistance + 16;
            for (var i = 0; i < shown.Count; i++)
            {
                var s = shown[i];
                var place = client.PlatformShown(i);
                s.Place = new Vector3(place.X, place.Y, place.Z);
                var p = s.Platform;
                // Nearness is a square check on x and z around the platform's centre, at the view
                // distance plus 16.
                var near = around == null || Mathf.Max(
                    Mathf.Abs(around.Value.x - (p.Min.X + s.Place.x + p.SizeX / 2f)),
                    Mathf.Abs(around.Value.z - (p.Min.Z + s.Place.z + p.SizeZ / 2f))) <= far;
                if (s.Root.gameObject.activeSelf != near) s.Root.gameObject.SetActive(near);
                if (!near) continue; // far ones are neither meshed nor placed
                // The grid is laid at the rounded whole-block offset; the fraction left over is
                // made up by Root's position, so moving smoothly only re-meshes when the rounding
                // steps.
                var at = new Vector3Int(Mathf.RoundToInt(place.X), Mathf.RoundToInt(place.Y), Mathf.RoundToInt(place.Z));
                // A nearby change waits LitAgainAfter seconds, so a burst of edits re-meshes once.
                if (!s.Laid || at != s.At || (s.Stale >= 0 && Time.unscaledTime - s.Stale >= LitAgainAfter)) Mesh(s, at);
                var placed = s.Platform;
                // x and z are shifted by the scene origin but y is not, since the scene origin
                // moves only horizontally.
                s.Root.localPosition = new Vector3(placed.Min.X - SceneOrigin.X + s.Place.x, placed.Min.Y + s.Place.y, placed.Min.Z - SceneOrigin.Z + s.Place.z);
            }
        }

        void Make(Net.GameClient client)
        {
            Clear();
            madeFor = client.World;
            listening = client;
            client.BlockChanged += Changed;
            var platforms = client.World.Platforms;
            for (var i = 0; i < platforms.Count; i++)
            {
                var root = new GameObject($"Platform {platforms[i].Name} ({i})").transform;
                root.SetParent(transform, false);
                // Each platform's grid is a whole empty world the same size as the client's and
                // holds only that platform's blocks, so meshing it shows nothing else.
                shown.Add(new Shown { Platform = platforms[i], Grid = new Core.World(madeFor.SizeX, madeFor.SizeY, madeFor.SizeZ, madeFor.Defs), Root = root });
            }
        }

        void Clear()
        {
            if (listening != null) listening.BlockChanged -= Changed;
            listening = null;
            foreach (var s in shown)
            {
                foreach (var part in s.Parts)
                    if (part) Destroy(part.sharedMesh);
                if (s.Root) Destroy(s.Root.gameObject);
            }
            shown.Clear();
            madeFor = null;
        }

        void OnDestroy() => Clear();

        // Marks a platform stale when a block changed within a chunk of it.
        void Changed(Cell c)
        {
            foreach (var s in shown)
            {
                var p = s.Platform;
                var x = p.Min.X + s.At.x;
                var y = p.Min.Y + s.At.y;
                var z = p.Min.Z + s.At.z;
                // A platform already stale keeps the time of its first change, so further edits
                // cannot keep putting its re-mesh off.
                if (s.Stale < 0 && c.X >= x - 16 && c.X < x + p.SizeX + 16
                    && c.Y >= y - 16 && c.Y < y + p.SizeY + 16
                    && c.Z >= z - 16 && c.Z < z + p.SizeZ + 16) s.Stale = Time.unscaledTime;
            }
        }

        // Lays the platform's blocks at the offset and meshes every chunk they cover, four parts
        // a chunk; parts left over from a bigger cut are hidden.
        void Mesh(Shown s, Vector3Int at)
        {
            var p = s.Platform;
            // The old blocks are cleared before laying the new ones; a zero in a platform cell is
            // never written, so it cannot clear a block that overlaps.
            if (s.Laid) Lay(s, s.At, false);
            s.At = at;
            Lay(s, at, true);
            s.Laid = true;
            s.Stale = -1f;
            Made++;
            var originX = p.Min.X + at.x;
            var originY = p.Min.Y + at.y;
            var originZ = p.Min.Z + at.z;
            const int S = 16;
            var used = 0;
            var art = game.worldView.Art;
            var bedrock = game.worldView.material;
            // Floor division keeps chunk indices right for negative origins: -1 belongs to chunk
            // -1, not 0.
            for (var y = FloorDiv(originY, S); y <= FloorDiv(originY + p.SizeY - 1, S); y++)
                for (var z = FloorDiv(originZ, S); z <= FloorDiv(originZ + p.SizeZ - 1, S); z++)
                    for (var x = FloorDiv(originX, S); x <= FloorDiv(originX + p.SizeX - 1, S); x++)
                    {
                        // The four parts of a chunk always take four consecutive indices in a
                        // fixed order, so each holder is reused for the same kind on every
                        // re-mesh.
                        var blocks = Part(s, used++, "Blocks", new[] { game.worldView.Drawn }, true);
                        var plants = Part(s, used++, "Plants", art != null ? new[] { art.Plants(bedrock) } : null, true);
                        var glass = Part(s, used++, "Glass", art != null ? art.Glass(bedrock) : null, true);
                        var leaves = Part(s, used++, "Leaves", art != null ? new[] { art.Leaves(bedrock) } : null, true);
                        var any = mesher.Build(s.Grid, x * S, y * S, z * S,
                            blocks.sharedMesh, plants.sharedMesh, glass.sharedMesh, art != null ? leaves.sharedMesh : null, null, null,
                            out var anyPlants, out var anyGlass, out var anyLeaves, out _, out _);
                        Show(blocks, any, originX, originY, originZ);
                        Show(plants, anyPlants && art != null, originX, originY, originZ);
                        Show(glass, anyGlass && art != null, originX, originY, originZ);
                        Show(leaves, anyLeaves && art != null, originX, originY, originZ);
                    }
            // Holders past the used count stay alive for a later bigger cut, only hidden.
            for (var i = used; i < s.Parts.Count; i++) if (s.Parts[i] && s.Parts[i].gameObject.activeSelf) s.Parts[i].gameObject.SetActive(false);
        }

        // Puts the platform's blocks into its grid at the offset, or takes them out again.
        static void Lay(Shown s, Vector3Int at, bool put)
        {
            var p = s.Platform;
            for (var y = 0; y < p.SizeY; y++)
                for (var z = 0; z < p.SizeZ; z++)
                    for (var x = 0; x < p.SizeX; x++)
                    {
                        var map = p.Values[x + p.SizeX * (z + p.SizeZ * y)];
                        if (map != 0) s.Grid.SetMap(p.Min.X + at.x + x, p.Min.Y + at.y + y, p.Min.Z + at.z + z, put ? map : 0);
                    }
        }

        // One part's holder at its index, made once (hidden, with a dynamic mesh) and refilled on
        // each re-mesh.
        MeshFilter Part(Shown s, int index, string kind, Material[] drawn, bool shadows)
        {
            while (s.Parts.Count <= index) s.Parts.Add(null);
            if (s.Parts[index]) return s.Parts[index];
            var made = new GameObject(kind + " of " + s.Platform.Name);
            made.transform.SetParent(s.Root, false);
            var filter = made.AddComponent<MeshFilter>();
            var mesh = new Mesh { name = made.name };
            mesh.MarkDynamic();
            filter.sharedMesh = mesh;
            var render = made.AddComponent<MeshRenderer>();
            if (drawn != null) render.sharedMaterials = drawn;
            render.shadowCastingMode = shadows ? UnityEngine.Rendering.ShadowCastingMode.On : UnityEngine.Rendering.ShadowCastingMode.Off;
            made.SetActive(false);
            s.Parts[index] = filter;
            return filter;
        }

        // The cut was made at the platform's offset in its grid; its vertices are moved back to
        // the platform's own origin and its bounds recalculated.
        void Show(MeshFilter part, bool any, int x0, int y0, int z0)
        {
            if (any)
            {
                var cut = part.sharedMesh;
                cut.GetVertices(corners);
                var shift = new Vector3(x0, y0, z0);
                // The mesher builds in grid coordinates; taking away the origin leaves vertices
                // relative to the platform's lowest corner, where Root sits.
                for (var i = 0; i < corners.Count; i++) corners[i] -= shift;
                cut.SetVertices(corners);
                cut.RecalculateBounds();
            }
            if (part.gameObject.activeSelf != any) part.gameObject.SetActive(any);
        }

        /// <summary>
        /// Rounds toward negative infinity for a positive b: FloorDiv(-1, 16) is -1, where plain
        /// division gives 0.
        /// </summary>
        static int FloorDiv(int a, int b) => a < 0 ? -(-a + b - 1) / b : a / b;

        /// <summary>
        /// Where the ray meets the nearest shown platform's blocks, each cast in its own grid with
        /// the ray moved by the platform's spot this frame; false with nothing within reach.
        /// </summary>
        public bool Cast(Vector3 eye, Vector3 look, float reach, AimStops stops, out float distance)
        {
            distance = reach;
            var hit = false;
            foreach (var s in shown)
            {
                if (!s.Laid || !s.Root.gameObject.activeSelf) continue;
                // The eye is moved into grid space by the part of the shown place the grid does
                // not hold, the fraction of a block off the laid offset.
                var from = eye - (s.Place - (Vector3)s.At);
                // Each cast is limited to the nearest hit so far, so after the loop distance is
                // the nearest over all platforms, or reach when none is hit.
                if (Aim.Cast(s.Grid, new DVector3(from.x, from.y, from.z), new DVector3(look.x, look.y, look.z),
                        distance, stops, out _, out _, out var at) && at <= distance)
                {
                    distance = at;
                    hit = true;
                }
            }
            return hit;
        }
    }
}
