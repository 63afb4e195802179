// Stand-in for the Unity engine: the render pipeline (Rendering, URP, RenderGraph), video and web requests.
// Nothing reaches a GPU: passes, command buffers and blits do nothing. The pipeline's camera events are raised by
// Engine.Frame. A video "plays" for the length its file states; a web request reads local files only.
using System.Runtime.CompilerServices;
using UnityEngine.Rendering.RenderGraphModule;

namespace UnityEngine.Rendering
{
    public enum BlendMode { One, DstColor, SrcAlpha, OneMinusSrcAlpha }
    public enum CullMode { Off, Back }
    public enum CameraType { Game = 1, SceneView = 2 }
    public enum IndexFormat { UInt16, UInt32 }
    [Flags] public enum MeshUpdateFlags { Default = 0, DontValidateIndices = 1, DontRecalculateBounds = 8 }
    public enum ShadowCastingMode { Off, On, ShadowsOnly }
    public enum GraphicsDeviceType { Null = 4 }
    public enum VertexAttribute { Position, Normal, Color, TexCoord0, TexCoord1, TexCoord2, TexCoord3 }
    public enum VertexAttributeFormat { Float32, Float16, SNorm8 }
    public static class RenderQueue { public const int Geometry = 2000, Transparent = 3000; }

    public struct VertexAttributeDescriptor
    {
        public VertexAttribute attribute; public VertexAttributeFormat format; public int dimension, stream;
        public VertexAttributeDescriptor(VertexAttribute attribute = VertexAttribute.Position, VertexAttributeFormat format = VertexAttributeFormat.Float32, int dimension = 3, int stream = 0)
        { this.attribute = attribute; this.format = format; this.dimension = dimension; this.stream = stream; }
    }

    public struct SubMeshDescriptor
    {
        public int indexStart, indexCount, firstVertex, vertexCount; public MeshTopology topology; public Bounds bounds;
        public SubMeshDescriptor(int indexStart, int indexCount, MeshTopology topology = MeshTopology.Triangles) : this() { this.indexStart = indexStart; this.indexCount = indexCount; this.topology = topology; }
    }

    public struct ScriptableRenderContext { }

    public static class RenderPipelineManager
    {
        public static Action<ScriptableRenderContext, List<Camera>> beginContextRendering, endContextRendering;
        public static Action<ScriptableRenderContext, Camera> beginCameraRendering, endCameraRendering;
    }

    public class RenderPipelineAsset : ScriptableObject { }
    public static class GraphicsSettings { public static RenderPipelineAsset currentRenderPipeline { get; set; } }

    public struct RenderTargetIdentifier
    {
        public Texture texture;
        public static implicit operator RenderTargetIdentifier(Texture t) => new() { texture = t };
    }

    /// <summary>Keeps nothing and draws nothing.</summary>
    public class CommandBuffer
    {
        public string name { get; set; } = "";
        public void Clear() { }
        public void SetRenderTarget(RenderTargetIdentifier target) { }
        public void DrawProcedural(Matrix4x4 matrix, Material material, int shaderPass, MeshTopology topology, int vertexCount, int instanceCount = 1, MaterialPropertyBlock properties = null) { }
        public void Release() { }
    }

    public static class CoreUtils
    {
        public static Material CreateEngineMaterial(Shader shader) => shader ? new Material(shader) { hideFlags = HideFlags.HideAndDontSave } : null;
    }

    public static class Blitter
    {
        public static void BlitTexture(RasterCommandBuffer cmd, TextureHandle source, Vector4 scaleBias, Material material, int pass) { }
    }

    public class ContextItem { }
    public class ContextContainer
    {
        readonly Dictionary<Type, ContextItem> items = new();
        /// <summary>
        /// Creates and stores the item on first request, unlike URP, whose Get throws when the type
        /// has not been created yet.
        /// </summary>
        public T Get<T>() where T : ContextItem, new() => (T)(items.TryGetValue(typeof(T), out var i) ? i : items[typeof(T)] = new T());
    }

    [InlineArray(27)] internal struct Floats27 { float e; }
    /// <summary>Light all round as nine coefficients for each of red, green and blue.</summary>
    public struct SphericalHarmonicsL2
    {
        Floats27 c;
        public float this[int rgb, int coefficient] { get => c[rgb * 9 + coefficient]; set => c[rgb * 9 + coefficient] = value; }
        static void Basis(Vector3 d, Span<float> y)
        {
            d = d.normalized;
            y[0] = 0.282095f; y[1] = 0.488603f * d.y; y[2] = 0.488603f * d.z; y[3] = 0.488603f * d.x;
            y[4] = 1.092548f * d.x * d.y; y[5] = 1.092548f * d.y * d.z; y[6] = 0.315392f * (3 * d.z * d.z - 1);
            y[7] = 1.092548f * d.x * d.z; y[8] = 0.546274f * (d.x * d.x - d.y * d.y);
        }
        public void Clear() => c = default;
        /// <summary>Adds the light as a surface facing it would take it in (the cosine lobe's share of each band).</summary>
        public void AddDirectionalLight(Vector3 direction, Color color, float intensity)
        {
            Span<float> y = stackalloc float[9]; Basis(direction, y);
            for (int i = 0; i < 9; i++)
            {
                float band = i == 0 ? 1f : i < 4 ? 2f / 3f : 0.25f;
                for (int k = 0; k < 3; k++) this[k, i] += color[k] * intensity * y[i] * band;
            }
        }
        public void Evaluate(Vector3[] directions, Color[] results)
        {
            Span<float> y = stackalloc float[9];
            for (int d = 0; d < directions.Length; d++)
            {
                Basis(directions[d], y); var r = new Color(0, 0, 0, 1);
                for (int i = 0; i < 9; i++) { r.r += this[0, i] * y[i]; r.g += this[1, i] * y[i]; r.b += this[2, i] * y[i]; }
                results[d] = r;
            }
        }
        public static SphericalHarmonicsL2 operator *(SphericalHarmonicsL2 a, float f) { for (int i = 0; i < 27; i++) a.c[i] *= f; return a; }
    }

    public class VolumeComponent : ScriptableObject { }
    public class ColorParameter { public Color value; public ColorParameter(Color value) => this.value = value; }
    public class VolumeProfile : ScriptableObject
    {
        public readonly List<VolumeComponent> components = new();
        public bool TryGet<T>(out T component) where T : VolumeComponent => (component = components.OfType<T>().FirstOrDefault()) != null;
    }
    public class Volume : MonoBehaviour { public VolumeProfile profile { get; set; } }
}

namespace UnityEngine.Rendering.Universal
{
    using UnityEngine.Rendering.RenderGraphModule;

    public sealed class Bloom : VolumeComponent { }
    public sealed class ColorAdjustments : VolumeComponent { public ColorParameter colorFilter = new(Color.white); }
    public enum RenderPassEvent { BeforeRenderingPostProcessing = 550 }
    [Flags] public enum ScriptableRenderPassInput { Depth = 1 }

    public abstract class ScriptableRenderPass
    {
        public RenderPassEvent renderPassEvent { get; set; }
        public bool requiresIntermediateTexture { get; set; }
        internal ScriptableRenderPassInput input;
        public void ConfigureInput(ScriptableRenderPassInput passInput) => input = passInput;
        public virtual void RecordRenderGraph(RenderGraph renderGraph, ContextContainer frameData) { }
    }
    /// <summary>Takes passes and draws nothing.</summary>
    public class ScriptableRenderer { public void EnqueuePass(ScriptableRenderPass pass) { } }
    public abstract class ScriptableRendererFeature : ScriptableObject
    {
        public bool isActive { get; private set; } = true;
        public void SetActive(bool active) => isActive = active;
    }
    /// <summary>Internal in URP, public here because GraphicsSetup tests for it.</summary>
    public sealed class ScreenSpaceAmbientOcclusion : ScriptableRendererFeature { }
    public class ScriptableRendererData : ScriptableObject { public List<ScriptableRendererFeature> rendererFeatures { get; } = new(); }
    public class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        public ScriptableRendererData[] rendererDataList { get; set; } = [new ScriptableRendererData()];
        public float renderScale { get; set; } = 1;
        public int shadowCascadeCount { get; set; } = 4;
        public float shadowDistance { get; set; } = 50;
    }
    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        public bool renderPostProcessing { get; set; }
        public bool renderShadows { get; set; } = true;
        public ScriptableRenderer scriptableRenderer { get; } = new();
    }
    public class UniversalAdditionalLightData : MonoBehaviour
    {
        public bool customShadowLayers { get; set; }
        public uint renderingLayers { get; set; } = 1;
        public uint shadowRenderingLayers { get; set; } = 1;
    }
    public static class CameraExtensions
    {
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera)
            => camera.GetComponent<UniversalAdditionalCameraData>() ?? camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
    }
    /// <summary>No camera target exists here, so passes find the back buffer and stop.</summary>
    public class UniversalResourceData : ContextItem
    {
        public TextureHandle activeColorTexture { get; set; }
        public TextureHandle cameraDepthTexture { get; set; }
        public bool isActiveTargetBackBuffer { get; set; } = true;
    }
}

namespace UnityEngine.Rendering.RenderGraphModule
{
    using UnityEngine.Experimental.Rendering;

    [Flags] public enum AccessFlags { Read = 1, Write = 2, ReadWrite = 3 }
    public struct TextureHandle { internal int id; public bool IsValid() => id != 0; }
    public struct TextureDesc
    {
        public int width, height; public GraphicsFormat colorFormat; public FilterMode filterMode; public TextureWrapMode wrapMode; public string name;
        public TextureDesc(int width, int height, bool dynamicResolution = false, bool xrReady = false) : this() { this.width = width; this.height = height; }
    }
    public class RasterCommandBuffer { }
    public class RasterGraphContext { public RasterCommandBuffer cmd { get; } = new(); }
    public delegate void BaseRenderFunc<PassData, ContextType>(PassData data, ContextType renderGraphContext);
    public interface IRasterRenderGraphBuilder : IDisposable
    {
        void UseTexture(in TextureHandle input, AccessFlags flags = AccessFlags.Read);
        void SetRenderAttachment(TextureHandle tex, int index, AccessFlags flags = AccessFlags.Write);
        void SetRenderFunc<PassData>(BaseRenderFunc<PassData, RasterGraphContext> renderFunc) where PassData : class, new();
    }
    /// <summary>Keeps the texture descriptions; passes are recorded and never run.</summary>
    public class RenderGraph
    {
        readonly List<TextureDesc> textures = [default];
        sealed class Builder : IRasterRenderGraphBuilder
        {
            public void UseTexture(in TextureHandle input, AccessFlags flags = AccessFlags.Read) { }
            public void SetRenderAttachment(TextureHandle tex, int index, AccessFlags flags = AccessFlags.Write) { }
            public void SetRenderFunc<PassData>(BaseRenderFunc<PassData, RasterGraphContext> renderFunc) where PassData : class, new() { }
            public void Dispose() { }
        }
        public IRasterRenderGraphBuilder AddRasterRenderPass<PassData>(string passName, out PassData passData) where PassData : class, new() { passData = new(); return new Builder(); }
        public TextureHandle CreateTexture(in TextureDesc desc) { textures.Add(desc); return new TextureHandle { id = textures.Count - 1 }; }
        public TextureDesc GetTextureDesc(TextureHandle texture) => textures[texture.id];
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat { R16_SFloat = 45 }
}

namespace UnityEngine.Video
{
    public enum VideoSource { Url }
    public enum VideoRenderMode { RenderTexture }
    public enum VideoAudioOutputMode { AudioSource }

    /// <summary>Shows no picture. Prepare reads the file's length and size from its MP4 header; playing then runs on
    /// Time until the length is reached (checked by Engine.Frame).</summary>
    public class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);
        public delegate void ErrorEventHandler(VideoPlayer source, string message);
        public event EventHandler prepareCompleted, started, loopPointReached;
        public event ErrorEventHandler errorReceived;
        double startedAt = double.NaN, pausedAt;
        public string url { get; set; }
        public VideoSource source { get; set; }
        public VideoRenderMode renderMode { get; set; }
        public VideoAudioOutputMode audioOutputMode { get; set; }
        public RenderTexture targetTexture { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool isLooping { get; set; }
        public bool skipOnDrop { get; set; } = true;
        public bool waitForFirstFrame { get; set; } = true;
        public ushort controlledAudioTrackCount { get; set; }
        public bool canSetTime => isPrepared;
        public bool isPrepared { get; private set; }
        public bool isPlaying => !double.IsNaN(startedAt);
        public double length { get; private set; }
        public uint width { get; private set; }
        public uint height { get; private set; }
        public double time
        {
            get => isPlaying ? Time.timeAsDouble - startedAt : pausedAt;
            set { if (isPlaying) startedAt = Time.timeAsDouble - value; else pausedAt = value; }
        }
        /// <summary>
        /// Both audio-routing calls ignore their arguments here, unlike Unity, where they choose
        /// which audio tracks play and which AudioSource receives them.
        /// </summary>
        public void EnableAudioTrack(ushort trackIndex, bool enabled) { }
        public void SetTargetAudioSource(ushort trackIndex, AudioSource source) { }
        /// <summary>
        /// Runs synchronously, so prepareCompleted or errorReceived is raised before Prepare
        /// returns, unlike Unity, which prepares in the background and raises prepareCompleted in a
        /// later frame.
        /// </summary>
        public void Prepare()
        {
            byte[] file;
            try { file = File.ReadAllBytes(Uri.TryCreate(url, UriKind.Absolute, out var u) && u.IsFile ? u.LocalPath : url); }
            catch (Exception e) { errorReceived?.Invoke(this, e.Message); return; }
            static long At(byte[] d, int i, int n) { long v = 0; for (int k = 0; k < n; k++) v = v << 8 | d[i + k]; return v; }
            for (int i = 4; i + 100 < file.Length; i++)
            {
                if (file[i] == 'm' && file[i + 1] == 'v' && file[i + 2] == 'h' && file[i + 3] == 'd')
                {
                    bool wide = file[i + 4] == 1; long scale = At(file, i + (wide ? 24 : 16), 4), span = At(file, i + (wide ? 28 : 20), wide ? 8 : 4);
                    if (scale > 0) length = (double)span / scale;
                }
                else if (file[i] == 't' && file[i + 1] == 'k' && file[i + 2] == 'h' && file[i + 3] == 'd' && width == 0)
                {
                    int at = i + (file[i + 4] == 1 ? 92 : 80);
                    width = (uint)(At(file, at, 4) >> 16); height = (uint)(At(file, at + 4, 4) >> 16);
                }
            }
            isPrepared = true;
            prepareCompleted?.Invoke(this);
        }
        /// <summary>
        /// Playback starts on the call itself, unlike Unity, where a video that is not yet prepared
        /// begins only after background preparation finishes.
        /// </summary>
        public void Play()
        {
            if (!isPrepared) Prepare();
            if (!isPrepared || isPlaying) return;
            startedAt = Time.timeAsDouble - pausedAt;
            started?.Invoke(this);
        }
        public void Stop() { startedAt = double.NaN; pausedAt = 0; isPrepared = false; }
        internal void Tick()
        {
            if (!isPlaying || time < length) return;
            if (isLooping) startedAt = Time.timeAsDouble; else { startedAt = double.NaN; pausedAt = 0; }
            loopPointReached?.Invoke(this);
        }
    }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation { }
    public class DownloadHandler { internal byte[] data; }

    /// <summary>Reads file:// addresses only; anything else fails as a connection error.</summary>
    public class UnityWebRequest : IDisposable
    {
        public enum Result { Success, ConnectionError }
        public string url { get; set; }
        public Result result { get; private set; }
        public string error { get; private set; }
        public DownloadHandler downloadHandler { get; set; } = new();
        /// <summary>
        /// Gives the request a plain DownloadHandler, unlike Unity, where this constructor attaches
        /// no download handler and downloadHandler stays null.
        /// </summary>
        public UnityWebRequest(string url) { this.url = url; }
        /// <summary>
        /// The file is read and result is set before this returns, unlike Unity, where the request
        /// runs in the background and result is known only once the returned operation completes.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            try
            {
                var uri = new Uri(url);
                if (!uri.IsFile) throw new IOException("Cannot connect to destination host");
                downloadHandler.data = File.ReadAllBytes(uri.LocalPath);
                result = Result.Success;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or UriFormatException) { result = Result.ConnectionError; error = e.Message; }
            return new UnityWebRequestAsyncOperation();
        }
        public void Dispose() { }
    }

    public class DownloadHandlerAudioClip : DownloadHandler
    {
        internal string name;
        /// <summary>A blank clip named after the file: nothing is decoded or heard here.</summary>
        public static AudioClip GetContent(UnityWebRequest www)
            => www.result == UnityWebRequest.Result.Success && www.downloadHandler is DownloadHandlerAudioClip d ? AudioClip.Create(d.name, 0, 1, 44100, false) : null;
    }

    public static class UnityWebRequestMultimedia
    {
        /// <summary>
        /// audioType is ignored here, unlike Unity, which uses it to decode the downloaded data
        /// into the clip.
        /// </summary>
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
            => new(uri) { downloadHandler = new DownloadHandlerAudioClip { name = Path.GetFileNameWithoutExtension(new Uri(uri).LocalPath) } };
    }
}
