// Stand-in for the Unity engine: meshes, materials, shaders, textures, cameras, lights, renderers, particles and sound.
// They keep the values given and draw or play nothing. Shader.Find gives a blank placeholder shader of that name.
// Texture2D keeps its pixels (LoadImage reads PNG); a screenshot is a plain black PNG.
using System.IO.Compression;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, RGBAFloat = 20 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum RenderTextureFormat { ARGB32 = 0, ARGBHalf = 2, Default = 7, DefaultHDR = 9 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum MeshTopology { Triangles = 0, Lines = 3 }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum LightRenderMode { ForcePixel }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
        public int mipmapCount { get; protected set; } = 1;
        public bool isReadable { get; protected set; } = true;
        protected static int Mips(int w, int h, bool chain) => chain ? 1 + (int)MathF.Log2(Math.Max(1, Math.Max(w, h))) : 1;
        protected static Color32[] Smaller(Color32[] p, int w, int h)
        {
            int sw = Math.Max(1, w / 2), sh = Math.Max(1, h / 2); var o = new Color32[sw * sh];
            for (int y = 0; y < sh; y++) for (int x = 0; x < sw; x++)
            {
                int x1 = Math.Min(w - 1, x * 2 + 1), y1 = Math.Min(h - 1, y * 2 + 1);
                Color32 a = p[y * 2 * w + x * 2], b = p[y * 2 * w + x1], c = p[y1 * w + x * 2], d = p[y1 * w + x1];
                o[y * sw + x] = new((byte)((a.r + b.r + c.r + d.r) / 4), (byte)((a.g + b.g + c.g + d.g) / 4), (byte)((a.b + b.b + c.b + d.b) / 4), (byte)((a.a + b.a + c.a + d.a) / 4));
            }
            return o;
        }
    }

    /// <summary>Pixels are kept bottom row first, as the engine keeps them.</summary>
    public class Texture2D : Texture
    {
        Color32[] pixels;
        readonly bool mipChain;
        readonly TextureFormat format;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear = false)
        {
            this.width = width; this.height = height; this.format = format; this.mipChain = mipChain;
            pixels = new Color32[width * height]; mipmapCount = Mips(width, height, mipChain);
        }
        static Texture2D white;
        public static Texture2D whiteTexture { get { if (!white) { white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" }; Array.Fill(white.pixels, new Color32(255, 255, 255, 255)); } return white; } }
        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        public Color[] GetPixels() => pixels.Select(p => (Color)p).ToArray();
        public void SetPixels32(Color32[] colors) => Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length));
        public void SetPixelData<T>(T[] data, int mipLevel, int sourceDataStartIndex = 0) where T : struct
        {
            var bytes = System.Runtime.InteropServices.MemoryMarshal.AsBytes(data.AsSpan()).Slice(sourceDataStartIndex * System.Runtime.CompilerServices.Unsafe.SizeOf<T>());
            int each = format == TextureFormat.RGB24 ? 3 : 4;
            // Only mip level 0 of an RGBA32 or RGB24 texture is written. Other formats and other
            // levels are dropped without any error, whereas Unity writes them.
            if (mipLevel != 0 || (format != TextureFormat.RGBA32 && format != TextureFormat.RGB24)) return;
            for (int i = 0; i < pixels.Length && i * each + each <= bytes.Length; i++)
                pixels[i] = new(bytes[i * each], bytes[i * each + 1], bytes[i * each + 2], each == 4 ? bytes[i * each + 3] : (byte)255);
        }
        /// <summary>
        /// Only the readable flag changes. A Texture2D's smaller mip levels are never filled here,
        /// whereas Unity's Apply with updateMipmaps regenerates them from level 0.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { if (makeNoLongerReadable) isReadable = false; }
        void Reinitialize(int width, int height) { this.width = width; this.height = height; pixels = new Color32[width * height]; mipmapCount = Mips(width, height, mipChain); }
        /// <summary>Reads the render target's pixels: nothing is ever drawn there, so they are clear.</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            for (int y = 0; y < (int)source.height; y++) for (int x = 0; x < (int)source.width; x++)
                if (x + destX < width && y + destY < height) pixels[(y + destY) * width + x + destX] = new Color32(0, 0, 0, 255);
        }
        /// <summary>Reads a PNG (8-bit grey, RGB, palette, grey-alpha or RGBA; not interlaced) and takes its size.</summary>
        public bool LoadImage(byte[] data)
        {
            // Only PNG is read here. A JPG, which Unity's LoadImage also reads, gives false in
            // this stub.
            var read = Png.Decode(data);
            if (read == null) return false;
            (int w, int h, Color32[] top) = read.Value;
            Reinitialize(w, h);
            for (int y = 0; y < h; y++) Array.Copy(top, (h - 1 - y) * w, pixels, y * w, w);
            return true;
        }
        public byte[] EncodeToPNG()
        {
            var top = new Color32[pixels.Length];
            for (int y = 0; y < height; y++) Array.Copy(pixels, y * width, top, (height - 1 - y) * width, width);
            return Png.Encode(width, height, top);
        }
    }

    public class Texture2DArray : Texture
    {
        readonly Dictionary<(int, int), Color32[]> layers = new();
        public int depth { get; }
        public Texture2DArray(int width, int height, int depth, TextureFormat format, bool mipChain, bool linear = false)
        {
            this.width = width; this.height = height; this.depth = depth; mipmapCount = Mips(width, height, mipChain);
        }
        int Side(int v, int mip) => Math.Max(1, v >> mip);
        public Color32[] GetPixels32(int arrayElement, int miplevel = 0)
            => layers.TryGetValue((arrayElement, miplevel), out var p) ? (Color32[])p.Clone() : new Color32[Side(width, miplevel) * Side(height, miplevel)];
        public void SetPixels32(Color32[] colors, int arrayElement, int miplevel = 0) => layers[(arrayElement, miplevel)] = (Color32[])colors.Clone();
        /// <summary>With updateMipmaps, each layer's smaller levels are box-filtered from its top level.</summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            if (updateMipmaps)
                for (int l = 0; l < depth; l++)
                    for (int m = 1; m < mipmapCount && layers.TryGetValue((l, m - 1), out var above); m++)
                        layers[(l, m)] = Smaller(above, Side(width, m - 1), Side(height, m - 1));
            if (makeNoLongerReadable) isReadable = false;
        }
    }

    public class RenderTexture : Texture
    {
        bool created;
        public static RenderTexture active { get; set; }
        public int depth { get; set; }
        readonly RenderTextureFormat format;
        public int antiAliasing { get; set; } = 1;
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        { this.width = width; this.height = height; this.depth = depth; this.format = format; }
        public bool Create() => created = true;
        public bool IsCreated() => created;
        public void Release() => created = false;
    }

    static class Png
    {
        static readonly uint[] crcs = Enumerable.Range(0, 256).Select(n => { uint c = (uint)n; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1; return c; }).ToArray();
        static uint Crc(byte[] b) { uint c = 0xFFFFFFFF; foreach (var x in b) c = crcs[(c ^ x) & 0xFF] ^ (c >> 8); return c ^ 0xFFFFFFFF; }
        static int Be(byte[] d, int i) => d[i] << 24 | d[i + 1] << 16 | d[i + 2] << 8 | d[i + 3];

        public static (int, int, Color32[])? Decode(byte[] d)
        {
            if (d == null || d.Length < 33 || Be(d, 0) != unchecked((int)0x89504E47)) return null;
            int w = 0, h = 0, depth = 0, type = 0; byte[] palette = [], alpha = [];
            var packed = new MemoryStream();
            for (int i = 8; i + 8 <= d.Length;)
            {
                int n = Be(d, i); string kind = System.Text.Encoding.ASCII.GetString(d, i + 4, 4);
                if (n < 0 || i + 12 + n > d.Length) return null;
                if (kind == "IHDR") { w = Be(d, i + 8); h = Be(d, i + 12); depth = d[i + 16]; type = d[i + 17]; if (d[i + 20] != 0) return null; }
                else if (kind == "PLTE") palette = d[(i + 8)..(i + 8 + n)];
                else if (kind == "tRNS") alpha = d[(i + 8)..(i + 8 + n)];
                else if (kind == "IDAT") packed.Write(d, i + 8, n);
                else if (kind == "IEND") break;
                i += 12 + n;
            }
            int channels = type switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 };
            if (depth != 8 || channels == 0 || w <= 0 || h <= 0) return null;
            byte[] raw;
            try { packed.Position = 0; using var z = new ZLibStream(packed, CompressionMode.Decompress); var o = new MemoryStream(); z.CopyTo(o); raw = o.ToArray(); }
            catch (InvalidDataException) { return null; }
            int stride = w * channels;
            if (raw.Length < h * (stride + 1)) return null;
            var rows = new byte[h * stride];
            for (int y = 0; y < h; y++)
            {
                int f = raw[y * (stride + 1)], src = y * (stride + 1) + 1, at = y * stride;
                for (int x = 0; x < stride; x++)
                {
                    int a = x >= channels ? rows[at + x - channels] : 0, b = y > 0 ? rows[at - stride + x] : 0, c = x >= channels && y > 0 ? rows[at - stride + x - channels] : 0;
                    int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
                    int add = f switch { 1 => a, 2 => b, 3 => (a + b) / 2, 4 => pa <= pb && pa <= pc ? a : pb <= pc ? b : c, _ => 0 };
                    rows[at + x] = (byte)(raw[src + x] + add);
                }
            }
            var px = new Color32[w * h];
            for (int i = 0; i < w * h; i++)
            {
                int s = i * channels;
                px[i] = type switch
                {
                    0 => new(rows[s], rows[s], rows[s], 255),
                    2 => new(rows[s], rows[s + 1], rows[s + 2], 255),
                    3 => rows[s] * 3 + 2 < palette.Length ? new(palette[rows[s] * 3], palette[rows[s] * 3 + 1], palette[rows[s] * 3 + 2], rows[s] < alpha.Length ? alpha[rows[s]] : (byte)255) : default,
                    4 => new(rows[s], rows[s], rows[s], rows[s + 1]),
                    _ => new(rows[s], rows[s + 1], rows[s + 2], rows[s + 3]),
                };
            }
            return (w, h, px);
        }

        /// <summary>An RGBA PNG of the pixels, top row first.</summary>
        public static byte[] Encode(int w, int h, Color32[] top)
        {
            var raw = new MemoryStream();
            using (var z = new ZLibStream(raw, CompressionLevel.Fastest, true))
                for (int y = 0; y < h; y++) { z.WriteByte(0); for (int x = 0; x < w; x++) { var c = top[y * w + x]; z.Write([c.r, c.g, c.b, c.a]); } }
            var o = new MemoryStream();
            o.Write([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
            void Chunk(string kind, byte[] body)
            {
                byte[] all = [.. System.Text.Encoding.ASCII.GetBytes(kind), .. body];
                o.Write([(byte)(body.Length >> 24), (byte)(body.Length >> 16), (byte)(body.Length >> 8), (byte)body.Length]);
                o.Write(all); uint c = Crc(all); o.Write([(byte)(c >> 24), (byte)(c >> 16), (byte)(c >> 8), (byte)c]);
            }
            Chunk("IHDR", [(byte)(w >> 24), (byte)(w >> 16), (byte)(w >> 8), (byte)w, (byte)(h >> 24), (byte)(h >> 16), (byte)(h >> 8), (byte)h, 8, 6, 0, 0, 0]);
            Chunk("IDAT", raw.ToArray());
            Chunk("IEND", []);
            return o.ToArray();
        }
    }

    public static class ScreenCapture
    {
        /// <summary>Nothing is drawn, so the picture is the screen's size in plain black.</summary>
        public static void CaptureScreenshot(string filename, int superSize = 1)
        {
            int w = Screen.width * Math.Max(1, superSize), h = Screen.height * Math.Max(1, superSize);
            File.WriteAllBytes(filename, Png.Encode(w, h, Enumerable.Repeat(new Color32(0, 0, 0, 255), w * h).ToArray()));
        }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new();
        static readonly Dictionary<int, object> globals = new();
        /// <summary>
        /// Find builds a fresh placeholder for any name, so a null check on its result never trips,
        /// and two calls with one name give two different objects. Unity's Shader.Find gives null
        /// for a shader that does not exist.
        /// </summary>
        Shader(string name) { this.name = name; }
        /// <summary>A blank placeholder of that name: no shader sources exist here.</summary>
        public static Shader Find(string name) => new(name);
        public static int PropertyToID(string name) { lock (ids) { if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1; return id; } }
        public static void SetGlobalFloat(int id, float v) => globals[id] = v;
        public static void SetGlobalVector(int id, Vector4 v) => globals[id] = v;
        public static void SetGlobalTexture(int id, Texture v) => globals[id] = v;
        public static void SetGlobalVectorArray(int id, Vector4[] v) => globals[id] = v.ToArray();
        public static Vector4 GetGlobalVector(int id) => globals.TryGetValue(id, out var v) && v is Vector4 x ? x : default;
    }

    /// <summary>Property values by id, for materials and property blocks.</summary>
    public class PropertyValues : Object
    {
        internal readonly Dictionary<int, object> values = new();
        T Get<T>(int id) => values.TryGetValue(id, out var v) && v is T t ? t : default;
        public void SetFloat(int id, float v) => values[id] = v;
        public void SetFloat(string name, float v) => SetFloat(Shader.PropertyToID(name), v);
        public void SetColor(int id, Color v) => values[id] = (Vector4)v;
        public void SetColor(string name, Color v) => SetColor(Shader.PropertyToID(name), v);
        public void SetVector(int id, Vector4 v) => values[id] = v;
        public void SetVector(string name, Vector4 v) => SetVector(Shader.PropertyToID(name), v);
        public void SetTexture(int id, Texture v) => values[id] = v;
        public void SetTexture(string name, Texture v) => SetTexture(Shader.PropertyToID(name), v);
        public void SetBuffer(int id, GraphicsBuffer v) => values[id] = v;
        public float GetFloat(int id) => Get<float>(id);
        public Vector4 GetVector(int id) => Get<Vector4>(id);
        public Texture GetTexture(int id) => Get<Texture>(id);
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        internal void Clear() => values.Clear();
    }

    public sealed class MaterialPropertyBlock : PropertyValues { }

    public class Material : PropertyValues
    {
        readonly HashSet<string> keywords = new();
        readonly Dictionary<string, string> tags = new();
        readonly Dictionary<string, bool> passes = new();
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; renderQueue = source.renderQueue;
            foreach (var kv in source.values) values[kv.Key] = kv.Value;
            keywords.UnionWith(source.keywords);
            foreach (var kv in source.tags) tags[kv.Key] = kv.Value;
        }
        public void EnableKeyword(string k) => keywords.Add(k);
        public void SetOverrideTag(string tag, string value) => tags[tag] = value;
        public void SetShaderPassEnabled(string pass, bool on) => passes[pass] = on;
    }


    /// <summary>Keeps what is set; bounds are worked out from the vertices.</summary>
    public class Mesh : Object
    {
        readonly List<Vector3> verts = new(), norms = new();
        readonly List<Color> cols = new();
        readonly Dictionary<int, List<Vector4>> uvs = new();
        readonly List<int[]> parts = new();
        readonly List<SubMeshDescriptor> descriptors = new();
        VertexAttributeDescriptor[] layout = [];
        readonly Dictionary<int, Array> streams = new();
        Array indices;
        int bufferVertices;
        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public int vertexCount => Math.Max(verts.Count, bufferVertices);
        public int subMeshCount { get => Math.Max(parts.Count, descriptors.Count); set { while (parts.Count < value) parts.Add([]); if (parts.Count > value) parts.RemoveRange(value, parts.Count - value); } }
        public Vector3[] vertices { get => verts.ToArray(); set { verts.Clear(); verts.AddRange(value); } }
        public Vector3[] normals { get => norms.ToArray(); set { norms.Clear(); norms.AddRange(value); } }
        public Color[] colors { get => cols.ToArray(); set { cols.Clear(); cols.AddRange(value); } }
        public void Clear(bool keepVertexLayout = true)
        {
            // keepVertexLayout is ignored, so the layout from SetVertexBufferParams always
            // survives Clear. vertexBufferCount and GetVertexBufferStride still follow it
            // afterwards, whereas Unity drops the layout when the argument is false.
            verts.Clear(); norms.Clear(); cols.Clear(); uvs.Clear(); parts.Clear(); descriptors.Clear(); streams.Clear();
            indices = null; bufferVertices = 0; bounds = default;
        }
        public void MarkDynamic() { }
        public void RecalculateBounds()
        {
            if (verts.Count == 0) { bounds = default; return; }
            var b = new Bounds(verts[0], Vector3.zero);
            foreach (var v in verts) b.Encapsulate(v);
            bounds = b;
        }
        public void GetVertices(List<Vector3> into) { into.Clear(); into.AddRange(verts); }
        public void SetVertices(IList<Vector3> v) { verts.Clear(); verts.AddRange(v); }
        public void SetNormals(IList<Vector3> v) { norms.Clear(); norms.AddRange(v); }
        public void SetColors(IList<Color> v) { cols.Clear(); cols.AddRange(v); }
        public void SetUVs(int channel, IList<Vector2> v) => uvs[channel] = v.Select(x => (Vector4)x).ToList();
        public void SetUVs(int channel, IList<Vector3> v) => uvs[channel] = v.Select(x => (Vector4)x).ToList();
        public void SetUVs(int channel, IList<Vector4> v) => uvs[channel] = v.ToList();
        /// <summary>
        /// Any index list is kept as given. Unity rejects indices past the vertex count with an
        /// error and leaves the submesh unchanged.
        /// </summary>
        public void SetTriangles(IList<int> t, int submesh, bool calculateBounds = true)
        {
            if (subMeshCount <= submesh) subMeshCount = submesh + 1;
            parts[submesh] = t.ToArray();
            if (calculateBounds) RecalculateBounds();
        }
        /// <summary>
        /// The topology argument is dropped, so a line list is stored exactly like a triangle list.
        /// </summary>
        public void SetIndices(IList<int> t, MeshTopology topology, int submesh, bool calculateBounds = true) => SetTriangles(t, submesh, calculateBounds);
        public int vertexBufferCount => layout.Length > 0 ? layout.Max(a => a.stream) + 1 : verts.Count > 0 ? 1 : 0;
        static readonly int[] sizes = [4, 2, 1, 1, 2, 2, 1, 1, 2, 2, 4, 4];
        /// <summary>
        /// Without a layout, every UV channel counts 16 bytes whatever its dimension. Unity sizes a
        /// channel set from Vector2 at 8 bytes, so positions plus two Vector2 channels give a
        /// stride of 12 + 32 = 44 here against 28 in Unity.
        /// </summary>
        public int GetVertexBufferStride(int stream) => layout.Length > 0 ? layout.Where(a => a.stream == stream).Sum(a => sizes[(int)a.format] * a.dimension)
            : stream == 0 ? 12 + (norms.Count > 0 ? 12 : 0) + (cols.Count > 0 ? 16 : 0) + 16 * uvs.Count : 0;
        public uint GetIndexCount(int submesh) => (uint)(submesh < descriptors.Count ? descriptors[submesh].indexCount : submesh < parts.Count ? parts[submesh].Length : 0);
        public void SetVertexBufferParams(int vertexCount, params VertexAttributeDescriptor[] attributes) { bufferVertices = vertexCount; layout = attributes; }
        /// <summary>
        /// Buffer data is kept apart from the vertex lists, so vertices, GetVertices and
        /// RecalculateBounds never see the positions written here. In Unity they do.
        /// </summary>
        public void SetVertexBufferData<T>(IList<T> data, int dataStart, int meshBufferStart, int count, int stream = 0, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct
            => streams[stream] = data.Skip(dataStart).Take(count).ToArray();
        public void SetIndexBufferParams(int indexCount, IndexFormat format) => indexFormat = format;
        public void SetIndexBufferData<T>(IList<T> data, int dataStart, int meshBufferStart, int count, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct
            => indices = data.Skip(dataStart).Take(count).ToArray();
        public void SetSubMesh(int index, SubMeshDescriptor desc, MeshUpdateFlags flags = MeshUpdateFlags.Default)
        {
            while (descriptors.Count <= index) descriptors.Add(default);
            descriptors[index] = desc;
            if (desc.bounds.size != Vector3.zero) bounds = desc.bounds;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        MaterialPropertyBlock block;
        Material[] materials = [];
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public uint renderingLayerMask { get; set; } = 1;
        public Material sharedMaterial { get => materials.FirstOrDefault(); set => materials = [value]; }
        public Material[] sharedMaterials { get => materials.ToArray(); set => materials = value.ToArray(); }
        /// <summary>As in the engine, reading it gives this renderer its own copy.</summary>
        public Material material
        {
            // A name already ending in " (Instance)" counts as already copied. An instance taken
            // from another renderer therefore stays shared here, where Unity would copy it again
            // for this renderer.
            get { if (materials.Length > 0 && materials[0] && !materials[0].name.EndsWith(" (Instance)")) materials[0] = new Material(materials[0]) { name = materials[0].name + " (Instance)" }; return sharedMaterial; }
            set => sharedMaterial = value;
        }
        public void GetPropertyBlock(MaterialPropertyBlock into) { into.Clear(); if (block != null) foreach (var kv in block.values) into.values[kv.Key] = kv.Value; }
        public void SetPropertyBlock(MaterialPropertyBlock from) { block = new(); if (from != null) foreach (var kv in from.values) block.values[kv.Key] = kv.Value; }
        /// <summary>The mesh's bounds carried to the world.</summary>
        public Bounds bounds
        {
            get
            {
                var local = GetComponent<MeshFilter>()?.sharedMesh?.bounds ?? default;
                var m = transform.localToWorldMatrix; var b = new Bounds(m.MultiplyPoint3x4(local.center), Vector3.zero);
                for (int i = 0; i < 8; i++) b.Encapsulate(m.MultiplyPoint3x4(local.center + Vector3.Scale(local.extents, new Vector3((i & 1) * 2 - 1, (i & 2) - 1, (i & 4) / 2 - 1))));
                return b;
            }
        }
    }
    public class MeshRenderer : Renderer { }

    public class Collider : Component { }
    public class SphereCollider : Collider { }
    public class BoxCollider : Collider { }

    public class Camera : Behaviour
    {
        float? setAspect;
        /// <summary>The first enabled camera tagged "MainCamera".</summary>
        public static Camera main => Engine.live.OfType<Camera>().FirstOrDefault(c => c.isActiveAndEnabled && c.gameObject.tag == "MainCamera");
        public float fieldOfView { get; set; } = 60;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5;
        public Color backgroundColor { get; set; } = new(0.19f, 0.3f, 0.47f, 0);
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public int cullingMask { get; set; } = -1;
        public CameraType cameraType { get; set; } = CameraType.Game;
        public RenderTexture targetTexture { get; set; }
        int pixelWidth => targetTexture ? targetTexture.width : Screen.width;
        int pixelHeight => targetTexture ? targetTexture.height : Screen.height;
        public float aspect { get => setAspect ?? (float)pixelWidth / Math.Max(1, pixelHeight); set => setAspect = value; }
        public void ResetAspect() => setAspect = null;
        /// <summary>Draws nothing; the render pipeline's begin and end camera events are raised.</summary>
        public void Render()
        {
            var context = new ScriptableRenderContext();
            Engine.Guard(() => RenderPipelineManager.beginCameraRendering?.Invoke(context, this));
            Engine.Guard(() => RenderPipelineManager.endCameraRendering?.Invoke(context, this));
        }
        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            var v = transform.InverseTransformPoint(p);
            var s = transform.lossyScale; v = Vector3.Scale(v, s);
            if (orthographic) return new(0.5f + v.x / (4 * orthographicSize * aspect) * 2, 0.5f + v.y / (4 * orthographicSize) * 2, v.z);
            float t = MathF.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad), z = MathF.Abs(v.z) < 1e-6f ? 1e-6f : v.z;
            return new(0.5f + 0.5f * v.x / (z * t * aspect), 0.5f + 0.5f * v.y / (z * t), v.z);
        }
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1;
        public float range { get; set; } = 10;
        public float spotAngle { get; set; } = 30;
        public float innerSpotAngle { get; set; } = 21.8f;
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1;
        public float shadowNearPlane { get; set; } = 0.2f;
        public LightRenderMode renderMode { get; set; }
    }

    public static class RenderSettings
    {
        public static Material skybox { get; set; }
        public static Light sun { get; set; }
        public static Color fogColor { get; set; } = Color.gray;
    }

    public struct RenderParams
    {
        public Material material; public Camera camera; public MaterialPropertyBlock matProps; public bool receiveShadows;
        public ShadowCastingMode shadowCastingMode; public Bounds worldBounds;
        public RenderParams(Material mat) : this() { material = mat; receiveShadows = true; }
    }

    public sealed class GraphicsBuffer
    {
        public enum Target { Structured = 16 }
        public int count { get; }
        public GraphicsBuffer(Target target, int count, int stride) { this.count = count; }
        /// <summary>
        /// The data is not kept; only the count given to the constructor survives. Unity uploads it
        /// to the GPU buffer.
        /// </summary>
        public void SetData<T>(T[] data, int managedBufferStartIndex, int graphicsBufferStartIndex, int count) where T : struct { }
        public void Release() { }
    }

    /// <summary>Draws nothing.</summary>
    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) { }
        public static void ExecuteCommandBuffer(CommandBuffer buffer) { }
        public static void RenderMeshPrimitives(in RenderParams rparams, Mesh mesh, int submeshIndex, int instanceCount = 1) { }
    }

    public struct FrameTiming { public double gpuFrameTime; }
    /// <summary>There is no GPU, so no timings are ever ready.</summary>
    public static class FrameTimingManager
    {
        public static void CaptureFrameTimings() { }
        public static uint GetLatestTimings(uint numFrames, FrameTiming[] timings) => 0;
    }

    // Particles: they keep their settings; emitted particles stay where they were put and count until their lifetime ends.
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemScalingMode { Hierarchy }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemAnimationMode { Grid }
    public enum ParticleSystemAnimationTimeMode { Lifetime }
    public enum ParticleSystemAnimationType { WholeSheet }
    public enum ParticleSystemNoiseQuality { Medium }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, Mesh }
    public enum ParticleSystemRenderSpace { View, Local }
    public enum ParticleSystemSortMode { None, Distance }
    public enum ParticleSystemSubEmitterType { Death }
    [Flags] public enum ParticleSystemSubEmitterProperties { InheritNothing = 0 }
    public enum ParticleSystemVertexStream { Position, Normal, Color, UV, UV2, AnimBlend }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoConstants }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode; public float constantMin, constantMax, curveMultiplier; public AnimationCurve curve;
            public MinMaxCurve(float constant) : this() { constantMin = constantMax = constant; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; this.curve = curve; }
            internal float Typical => mode == ParticleSystemCurveMode.Curve ? curveMultiplier * (curve?.Evaluate(0) ?? 1) : (constantMin + constantMax) / 2;
            public static implicit operator MinMaxCurve(float v) => new(v);
        }
        public struct MinMaxGradient
        {
            public Color colorMin, colorMax; public Gradient gradient;
            public MinMaxGradient(Color c) : this() { colorMin = colorMax = c; }
            public MinMaxGradient(Gradient g) : this() { gradient = g; colorMin = colorMax = Color.white; }
            public Color color { get => colorMax; set => colorMin = colorMax = value; }
            public static implicit operator MinMaxGradient(Color c) => new(c);
            public static implicit operator MinMaxGradient(Gradient g) => new(g);
        }
        public struct Burst { public float time; public short minCount, maxCount; public Burst(float time, short min, short max) { this.time = time; minCount = min; maxCount = max; } }
        public struct EmitParams
        {
            public Vector3 position, velocity, rotation3D, startSize3D; public float rotation, angularVelocity, startSize, startLifetime;
            public Color32 startColor; public bool applyShapeToPosition;
        }
        public struct Particle
        {
            public Vector3 position, velocity; public float remainingLifetime, startLifetime, startSize, rotation; public Color32 startColor;
        }
        public class MainModule
        {
            public float duration = 5; public bool loop = true, playOnAwake = true, startSize3D, startRotation3D; public int maxParticles = 1000;
            public ParticleSystemScalingMode scalingMode; public ParticleSystemSimulationSpace simulationSpace;
            public MinMaxGradient startColor = Color.white; public MinMaxCurve startLifetime = 5, startSize = 1, startSpeed = 5, startRotation, gravityModifier;
        }
        public class ColorOverLifetimeModule { public bool enabled; public MinMaxGradient color; }
        public class EmissionModule { public bool enabled = true; public MinMaxCurve rateOverTime = 10; public Burst[] bursts = []; public void SetBursts(Burst[] b) => bursts = b.ToArray(); }
        public class ForceOverLifetimeModule { public bool enabled; public ParticleSystemSimulationSpace space; public MinMaxCurve x, y, z; }
        public class VelocityOverLifetimeModule { public bool enabled; public ParticleSystemSimulationSpace space; public MinMaxCurve x, y, z; }
        public class LimitVelocityOverLifetimeModule { public bool enabled, multiplyDragByParticleSize, multiplyDragByParticleVelocity; public float dampen; public MinMaxCurve drag, limit; }
        public class NoiseModule { public bool enabled, damping; public MinMaxCurve strength, frequency, scrollSpeed; public int octaveCount = 1; public ParticleSystemNoiseQuality quality; }
        public class RotationOverLifetimeModule { public bool enabled, separateAxes; public MinMaxCurve x, y, z; }
        public class ShapeModule { public bool enabled = true; public float angle = 25, arc = 360, radius = 1, radiusThickness = 1; public Vector3 rotation; public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone; }
        public class SizeOverLifetimeModule { public bool enabled; public MinMaxCurve size; }
        public class SubEmittersModule
        {
            public bool enabled; public readonly List<(ParticleSystem, ParticleSystemSubEmitterType, ParticleSystemSubEmitterProperties)> emitters = new();
            public void AddSubEmitter(ParticleSystem system, ParticleSystemSubEmitterType type, ParticleSystemSubEmitterProperties properties) => emitters.Add((system, type, properties));
        }
        public class TextureSheetAnimationModule
        {
            public bool enabled; public ParticleSystemAnimationMode mode; public ParticleSystemAnimationType animation; public ParticleSystemAnimationTimeMode timeMode;
            public int numTilesX = 1, numTilesY = 1, cycleCount = 1; public MinMaxCurve frameOverTime, startFrame;
        }
        public MainModule main { get; } = new();
        public ColorOverLifetimeModule colorOverLifetime { get; } = new();
        public EmissionModule emission { get; } = new();
        public ForceOverLifetimeModule forceOverLifetime { get; } = new();
        public VelocityOverLifetimeModule velocityOverLifetime { get; } = new();
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime { get; } = new();
        public NoiseModule noise { get; } = new();
        public RotationOverLifetimeModule rotationOverLifetime { get; } = new();
        public ShapeModule shape { get; } = new();
        public SizeOverLifetimeModule sizeOverLifetime { get; } = new();
        public SubEmittersModule subEmitters { get; } = new();
        public TextureSheetAnimationModule textureSheetAnimation { get; } = new();

        readonly List<(Particle p, float born)> alive = new();
        void Age() => alive.RemoveAll(a => Time.time - a.born >= a.p.startLifetime);
        public int particleCount { get { Age(); return alive.Count; } }
        public void Emit(int count)
        {
            // Every particle starts at the transform's position with zero velocity and the main
            // module's mid values. Unlike Unity, the shape module and startSpeed are not applied.
            for (int i = 0; i < count && alive.Count < main.maxParticles; i++)
                alive.Add((new Particle { position = transform.position, startLifetime = main.startLifetime.Typical, remainingLifetime = main.startLifetime.Typical, startSize = main.startSize.Typical, startColor = main.startColor.color }, Time.time));
        }
        public void Emit(EmitParams e, int count)
        {
            // Only startLifetime falls back to the main module. An unset startSize gives size 0
            // and an unset startColor gives transparent black, whereas Unity uses the main module
            // for any EmitParams field not assigned.
            float life = e.startLifetime > 0 ? e.startLifetime : main.startLifetime.Typical;
            for (int i = 0; i < count && alive.Count < main.maxParticles; i++)
                alive.Add((new Particle { position = e.position, velocity = e.velocity, startLifetime = life, remainingLifetime = life, startSize = e.startSize, rotation = e.rotation, startColor = e.startColor }, Time.time));
        }
        public int GetParticles(Particle[] into)
        {
            Age(); int n = Math.Min(into.Length, alive.Count);
            for (int i = 0; i < n; i++) { var p = alive[i].p; p.remainingLifetime = p.startLifetime - (Time.time - alive[i].born); into[i] = p; }
            return n;
        }
        public void SetParticles(Particle[] from, int size)
        {
            alive.Clear();
            for (int i = 0; i < size; i++) if (from[i].remainingLifetime > 0) alive.Add((from[i], Time.time - (from[i].startLifetime - from[i].remainingLifetime)));
        }
        /// <summary>
        /// Play, Pause and Simulate move no particles, and rateOverTime and bursts never emit. Only
        /// Emit and SetParticles add particles here, unlike Unity, which emits while playing and
        /// advances time in Simulate.
        /// </summary>
        public void Play(bool withChildren = true) { }
        public void Pause(bool withChildren = true) { }
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting) { if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) alive.Clear(); }
        public void Clear(bool withChildren = true) => alive.Clear();
        public void Simulate(float t, bool withChildren = true, bool restart = true, bool fixedTimeStep = true) { if (restart) alive.Clear(); }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderSpace alignment { get; set; }
        public ParticleSystemRenderMode renderMode { get; set; }
        public ParticleSystemSortMode sortMode { get; set; }
        public float lengthScale = 2, velocityScale, maxParticleSize = 0.5f, sortingFudge;
        public Mesh mesh { get; set; }
        public readonly List<ParticleSystemVertexStream> streams = new();
        public void SetActiveVertexStreams(List<ParticleSystemVertexStream> s) { streams.Clear(); streams.AddRange(s); }
    }

    public enum LineAlignment { View }
    public enum LineTextureMode { Stretch }
    public class TrailRenderer : Renderer
    {
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }
        public Gradient colorGradient { get; set; } = new();
        public AnimationCurve widthCurve { get; set; } = new();
        public bool emitting { get; set; } = true;
        public float time = 5, minVertexDistance = 0.1f, widthMultiplier = 1;
        public int numCapVertices { get; set; }
        /// <summary>
        /// No trail points are ever recorded, so positionCount is always 0 and Clear has nothing to
        /// remove. Unity records points as the transform moves.
        /// </summary>
        public int positionCount => 0;
        public void Clear() { }
    }

    // Sound: clips keep their samples; a source counts as playing for its clip's length, and nothing is heard.
    public enum AudioRolloffMode { Linear }
    public enum AudioType { MPEG = 13, OGGVORBIS = 14, WAV = 20 }
    public class AudioClip : Object
    {
        float[] data;
        int samples, channels, frequency;
        public float length => frequency > 0 ? (float)samples / frequency : 0;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new() { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        public bool SetData(float[] from, int offsetSamples) { Array.Copy(from, 0, data, offsetSamples * channels, Math.Min(from.Length, data.Length - offsetSamples * channels)); return true; }
    }
    public class AudioSource : Behaviour
    {
        float startedAt = -1;
        public AudioClip clip { get; set; }
        public float volume = 1, pitch = 1, spatialBlend, dopplerLevel = 1, minDistance = 1, maxDistance = 500;
        public bool loop, playOnAwake = true;
        public int priority { get; set; } = 128;
        public AudioRolloffMode rolloffMode { get; set; }
        float Played => (Time.time - startedAt) * MathF.Abs(pitch);
        public bool isPlaying => startedAt >= 0 && clip && (loop || Played < clip.length);
        public float time { get => isPlaying ? (loop && clip.length > 0 ? Played % clip.length : Played) : 0; set => startedAt = Time.time - value / Math.Max(1e-6f, MathF.Abs(pitch)); }
        public void Play() => startedAt = Time.time;
        public void Stop() => startedAt = -1;
        public void PlayOneShot(AudioClip clip, float volumeScale = 1) { }
    }
    public class AudioListener : Behaviour { public static float volume { get; set; } = 1; public static bool pause { get; set; } }
    public class AudioLowPassFilter : Behaviour { public float cutoffFrequency { get; set; } = 5000; }
}
