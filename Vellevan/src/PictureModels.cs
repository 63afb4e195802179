using System.Collections.Generic;
using UnityEngine;

namespace Vellevan
{
    /// <summary>
    /// Pictures made into solid models: the picture's opaque pixels pushed out into a thin shape
    /// with the picture on both faces. One mesh is kept per picture and shape, and one copy of the
    /// material per picture, until the game's art changes.
    /// </summary>
    public sealed class PictureModels : MonoBehaviour
    {
        public Game game;

        [Tooltip("Vellevan/Pictures with no picture of its own: Generated/M_Pictures.mat. Each picture gets a copy.")]
        public Material material;

        // Sizes, thicknesses and grip points of the shapes, in block units and picture fractions.
        public const float ShieldSide = 0.72f;
        public const float ShieldThick = 0.071428575f;
        public const float HandThick = 0.125f;
        public const float Thick = 0.0625f;
        public const float HeldSide = 0.74f;
        public const float BowSide = 1.15f;
        public const float GripAt = 0.13f;
        public const float BowGripAt = 0.66f;
        public const float ArrowTail = 0.12f;
        public const float ArrowTip = 0.9f;
        const int MostGrid = 64;

        readonly Dictionary<string, Mesh> meshes = new();
        readonly Dictionary<string, Material> materials = new();
        LevelArt of;

        LevelArt Art => game ? game.Art : null;

        /// <summary>Whether there is a picture by that name.</summary>
        public bool Has(string picture) => Picture(picture);

        /// <summary>The picture by that name from the game's art, if there is one.</summary>
        public Texture2D Picture(string picture) => Art == null ? null : Art.Picture(picture);

        /// <summary>One of this picture's model, as a child of a parent - a hand's hat, an item in a hand, a rider.</summary>
        public GameObject Make(string picture, Transform parent, bool shadows, Shape shape = Shape.Flat)
        {
            var image = Picture(picture);
            if (!image || !material) return null;
            var art = Art;
            // Meshes and materials belong to one set of art; when the game's art changes they are
            // all destroyed and rebuilt, so a stale picture is never shown.
            if (of != art) Forget();
            of = art;
            // The mesh is one per picture and shape; the material one per picture.
            var key = picture + ":" + shape;
            // The same picture in two shapes gets two meshes, because thickness and fit differ per
            // shape, but both share the one material below.
            if (!meshes.TryGetValue(key, out var shield)) meshes[key] = shield = Build(image, shape, picture);
            if (!materials.TryGetValue(picture, out var pictured))
            {
                // Each picture gets its own copy of the material so its texture can be set without
                // touching the shared one or other pictures.
                materials[picture] = pictured = new Material(material)
                {
                    name = "Picture " + picture,
                };
                pictured.SetTexture("_Tex", image);
            }
            var made = new GameObject(picture);
            made.transform.SetParent(parent, false);
            made.AddComponent<MeshFilter>().sharedMesh = shield;
            var render = made.AddComponent<MeshRenderer>();
            render.sharedMaterial = pictured;
            render.shadowCastingMode = shadows ? UnityEngine.Rendering.ShadowCastingMode.On : UnityEngine.Rendering.ShadowCastingMode.Off;
            render.receiveShadows = shadows;
            var lamp = made.AddComponent<LampLit>();
            lamp.game = game;
            // Without shadows the lamp is pointed at the main camera's transform; with shadows it
            // is left as it is.
            if (!shadows && Camera.main) lamp.at = Camera.main.transform;
            return made;
        }

        void Forget()
        {
            // Only meshes and materials made here are destroyed; the pictures themselves belong to
            // the art and are kept.
            foreach (var mesh in meshes.Values) if (mesh) Destroy(mesh);
            foreach (var material in materials.Values) if (material) Destroy(material);
            meshes.Clear();
            materials.Clear();
        }

        void OnDestroy() => Forget();

        public enum Shape { Flat, Held, Bow, Arrow, Hand, Shield, Sword, Spear, Blade, Mace, Slice, Small, Potion }

        /// <summary>
        /// The picture's model in the given shape: its opaque pixels (at most MostGrid a side)
        /// pushed out to the shape's thickness, the picture on both faces and a rim wherever a
        /// solid cell meets an empty one, then sized, turned and placed for that shape.
        /// </summary>
        public static Mesh Build(Texture2D picture, Shape shape, string name)
        {
            // One grid cell per pixel, at most MostGrid a side; a cell is solid where its sampled
            // pixel is mostly opaque.
            var pixels = picture.GetPixels32();
            var width = picture.width;
            var height = picture.height;
            // The grid is capped at MostGrid a side: a 256x128 picture gives a 64x64 grid, each
            // cell sampling the pixel at its centre, so rim quads stay bounded.
            var gridWidth = Mathf.Min(width, MostGrid);
            var gridHeight = Mathf.Min(height, MostGrid);
            var solid = new bool[gridWidth, gridHeight];
            for (var cy = 0; cy < gridHeight; cy++)
                for (var cx = 0; cx < gridWidth; cx++)
                    solid[cx, cy] = pixels[Mathf.Min(height - 1, (int)((cy + .5f) * height / gridHeight)) * width + Mathf.Min(width - 1, (int)((cx + .5f) * width / gridWidth))].a >= 128;
            var positions = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            var triangles = new List<int>();
            void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 normal, Vector2 ua, Vector2 ub, Vector2 uc, Vector2 ud)
            {
                var first = positions.Count;
                positions.Add(a);
                positions.Add(b);
                positions.Add(c);
                positions.Add(d);
                for (var i = 0; i < 4; i++) normals.Add(normal);
                uvs.Add(ua);
                uvs.Add(ub);
                uvs.Add(uc);
                uvs.Add(ud);
                // Whichever winding makes the quad face along its normal.
                if (Vector3.Dot(Vector3.Cross(b - a, c - a), normal) > 0)
                {
                    triangles.Add(first); triangles.Add(first + 1); triangles.Add(first + 2);
                    triangles.Add(first); triangles.Add(first + 2); triangles.Add(first + 3);
                }
                else
                {
                    triangles.Add(first); triangles.Add(first + 2); triangles.Add(first + 1);
                    triangles.Add(first); triangles.Add(first + 3); triangles.Add(first + 2);
                }
            }
            bool Solid(int x, int y) => x >= 0 && y >= 0 && x < gridWidth && y < gridHeight && solid[x, y];
            // Half the shape's thickness.
            var thick = shape == Shape.Shield ? ShieldThick * .5f : shape == Shape.Hand ? HandThick * .5f : Thick * (shape == Shape.Arrow ? .25f : .5f);
            // The picture on both faces.
            foreach (var side in new[] { -thick, thick })
                Quad(new Vector3(0, 0, side), new Vector3(0, 1, side), new Vector3(1, 1, side), new Vector3(1, 0, side), Vector3.forward * Mathf.Sign(side), new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0));
            // A rim wherever a solid cell meets an empty one or the picture's edge.
            for (var cy = 0; cy < gridHeight; cy++)
                for (var cx = 0; cx < gridWidth; cx++)
                {
                    if (!solid[cx, cy]) continue;
                    var x0 = 1.0f * cx / gridWidth;
                    var x1 = 1.0f * (cx + 1) / gridWidth;
                    var y0 = 1.0f * cy / gridHeight;
                    var y1 = 1.0f * (cy + 1) / gridHeight;
                    // Every rim quad takes the colour of its cell's centre pixel on all four
                    // corners, so the edge shows that pixel's flat colour.
                    var uv = new Vector2((cx + .5f) / gridWidth, (cy + .5f) / gridHeight);
                    if (!Solid(cx - 1, cy)) Quad(new Vector3(x0, y0, -thick), new Vector3(x0, y1, -thick), new Vector3(x0, y1, thick), new Vector3(x0, y0, thick), Vector3.left, uv, uv, uv, uv);
                    if (!Solid(cx + 1, cy)) Quad(new Vector3(x1, y0, -thick), new Vector3(x1, y1, -thick), new Vector3(x1, y1, thick), new Vector3(x1, y0, thick), Vector3.right, uv, uv, uv, uv);
                    if (!Solid(cx, cy - 1)) Quad(new Vector3(x0, y0, -thick), new Vector3(x1, y0, -thick), new Vector3(x1, y0, thick), new Vector3(x0, y0, thick), Vector3.down, uv, uv, uv, uv);
                    if (!Solid(cx, cy + 1)) Quad(new Vector3(x0, y1, -thick), new Vector3(x1, y1, -thick), new Vector3(x1, y1, thick), new Vector3(x0, y1, thick), Vector3.up, uv, uv, uv, uv);
                }
            // Sized, turned and placed for the shape: held ones and the hand from their grip,
            // the bow and the arrow laid along their diagonal, the shield and the flat ones centred.
            Matrix4x4 fit;
            switch (shape)
            {
                case Shape.Held:
                case Shape.Hand:
                case Shape.Sword: case Shape.Spear: case Shape.Blade: case Shape.Mace:
                    // Matrices apply right to left: the grip point is moved to the origin first,
                    // then scaled, then tilted 45 degrees and turned a quarter about y.
                    fit = Matrix4x4.Rotate(Quaternion.Euler(0, 90, 0))
                        * Matrix4x4.Rotate(Quaternion.Euler(0, 0, 45))
                        * Matrix4x4.Scale(Vector3.one * HeldSide)
                        * Matrix4x4.Translate(new Vector3(-GripAt, -GripAt, 0));
                    break;
                case Shape.Bow:
                    fit = Diagonal() * Matrix4x4.Scale(Vector3.one * BowSide) * Matrix4x4.Translate(new Vector3(-BowGripAt, -BowGripAt, 0));
                    break;
                case Shape.Arrow:
                    // The arrow's scale works out to about 0.725, and its origin is moved to the
                    // tip at ArrowTip rather than to a grip.
                    fit = Diagonal() * Matrix4x4.Scale(Vector3.one * (0.8f / (0.78f * Mathf.Sqrt(2f)))) * Matrix4x4.Translate(new Vector3(-ArrowTip, -ArrowTip, 0));
                    break;
                case Shape.Shield:
                    // Turned half round about y.
                    fit = Matrix4x4.Rotate(Quaternion.Euler(0, 180, 0)) * Matrix4x4.Scale(Vector3.one * ShieldSide) * Matrix4x4.Translate(new Vector3(-.5f, -.5f, 0));
                    break;
                default:
                    fit = Matrix4x4.Translate(new Vector3(-.5f, -.5f, 0));
                    break;
            }
            var count = positions.Count;
            for (var i = 0; i < count; i++)
            {
                positions[i] = fit.MultiplyPoint3x4(positions[i]);
                // Normals go through the same fit with no translation and are normalized again,
                // because the uniform scale would otherwise shrink or grow them.
                normals[i] = fit.MultiplyVector(normals[i]).normalized;
            }
            // The arrow gets a second copy, turned a quarter about z, so it shows from the side too.
            if (shape == Shape.Arrow)
            {
                var turn = Quaternion.Euler(0, 0, 90);
                // The triangles are counted before the copy is added, so the copy repeats only the
                // first set, with its indices moved up by the first copy's vertex count.
                var facing = triangles.Count; // the first copy's triangles, repeated for the second.
                for (var i = 0; i < count; i++)
                {
                    positions.Add(turn * positions[i]);
                    normals.Add(turn * normals[i]);
                    uvs.Add(uvs[i]);
                }
                for (var i = 0; i < facing; i++) triangles.Add(triangles[i] + count);
            }
            var mesh = new Mesh
            {
                name = "Picture " + name + " " + shape,
                indexFormat = positions.Count > 65000 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16,
            };
            mesh.SetVertices(positions);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// The turn that lays the picture's diagonal along +z.
        /// </summary>
        static Matrix4x4 Diagonal()
        {
            // The columns are orthonormal, so this is a pure rotation: the picture's x axis goes
            // to -y+z over root two, its y axis to y+z, and its z axis to -x.
            var level = 1 / Mathf.Sqrt(2);
            var spin = Matrix4x4.identity;
            spin.SetColumn(0, new Vector4(0, -level, level, 0));
            spin.SetColumn(1, new Vector4(0, level, level, 0));
            spin.SetColumn(2, new Vector4(-1, 0, 0, 0));
            return spin;
        }
    }
}
