/*
 * Adds a screen-space light-shaft effect to URP game cameras. Set stores the sun direction,
 * strength and reach, and on its first call subscribes Begin to beginCameraRendering. For each
 * camera, Begin checks that the sun faces the camera and lies near the viewport, writes camera and
 * sun values into one shared material, and enqueues the one shared pass. RecordRenderGraph renders
 * from depth into a quarter-size single-channel texture, ping-pongs it through three spread
 * passes, then draws the result onto the active colour texture. All state is static, so every
 * camera shares one material and one set of settings.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;
using UnityEngine.Experimental.Rendering;

namespace Vellevan
{
    /// <summary>
	/// External light adds a fog near to the sun. No glow around the light itself, only in front of something that blocks it and the space behind that block.
	/// </summary>
	public sealed class LightShafts : ScriptableRenderPass
	{
		public static bool On = true;
		static float strength;
		static bool hooked;
		static UnityEngine.Vector3 toward = UnityEngine.Vector3.up;
		static LightShafts pass;
		static Material material;
		/// <summary>
		/// Reads zero while On is false, but the stored strength is kept for when On is set again.
		/// </summary>
		public static float Strength { get { return On ? strength : 0f; } }
		public static Vector4 Look = new Vector4(2.5f, 0.1f, 0.5f, 0.985f);
		public static float Gain = 0.8f;
		public static float NearShare = 0.0f;
		/// <summary>
		/// Set clamps this to at least 1; it reaches the shader as the y of _ShaftNear.
		/// </summary>
		static float reach = 120f;

		static readonly int SunId = Shader.PropertyToID("_ShaftSun");
		static readonly int WayId = Shader.PropertyToID("_ShaftWay");
		static readonly int PixelId = Shader.PropertyToID("_ShaftPixel");
		static readonly int LookId = Shader.PropertyToID("_ShaftLook");
		static readonly int NearId = Shader.PropertyToID("_ShaftNear");
		static readonly int RightId = Shader.PropertyToID("_ShaftRight");
		static readonly int UpId = Shader.PropertyToID("_ShaftUp");
		static readonly int ForwardId = Shader.PropertyToID("_ShaftForward");

        /// <summary>
		/// Step is the data flows through RenderGraph pass.
		/// </summary>
		private class Step {
            public TextureHandle source;
            public Material material;
            public int pass;
        }

        /// <summary>
		/// Points the sun and sets how strong the fog near it is and how far it reaches. Different gains make it thinner or stronger in different scenes.
		/// </summary>
		public static void Set(UnityEngine.Vector3 way, float gain, float metres = 120f)
		{
			// A zero vector normalizes to zero, so the dot test in Begin then skips every camera.
			toward = way.normalized;
			strength = UnityEngine.Mathf.Max(0f, gain);
			reach = UnityEngine.Mathf.Max(1f, metres);
			// The hooked flag keeps Begin subscribed only once, so later calls just update
			// direction, strength and reach.
			if (hooked)
			{
				return;
			}

			hooked = true;
            RenderPipelineManager.beginCameraRendering += Begin;
        }

        /// <summary>
		/// If the shafts are off or the sun is out of view, this camera gets no extra pass at all.
		/// </summary>
		static void Begin(ScriptableRenderContext context, Camera camera)
		{
			// Scene and preview cameras are skipped. A negative gain is clamped to 0 and also ends
			// here.
			if (!On || strength < 0.001f || camera.cameraType != CameraType.Game) {
				return;
			}

			var data = camera.GetUniversalAdditionalCameraData();
            if (!data || !data.renderPostProcessing || data.scriptableRenderer == null) {
                return;
            }

			Vector3 forward = camera.transform.forward;
			// The sun must be in front of the camera, with a cosine to forward above 0.05, which
			// is roughly within 87 degrees.
			if (Vector3.Dot(forward, toward) <= 0.05f) {
                return;
            }

			// Projects a point 10 units past the near plane along the sun direction to get the
			// sun's viewport position, which is 0 to 1 on screen.
			Vector3 far = camera.WorldToViewportPoint(camera.transform.position + toward * (camera.nearClipPlane + 10f));
			float outside = Mathf.Max(Mathf.Max(-far.x, far.x - 1f), Mathf.Max(-far.y, far.y - 1f));
			// Fade falls linearly from 1 at the viewport edge to 0 half a viewport beyond it. For
			// example, far.x = 1.2 gives outside 0.2 and fade 0.6.
			float fade = 1f - Mathf.Clamp01(outside / 0.5f);
			if (fade <= 0f) {
				return;
			}

			if (!material)
			{
				Shader shader = Shader.Find("Hidden/Vellevan/LightShafts");
				if (!shader) {
					return;
				}
					
				material = CoreUtils.CreateEngineMaterial(shader);
			}

            if (pass == null) {
                pass = new LightShafts();
            }

			// Right and up are scaled by the frustum half-extents at unit distance.
			float half = Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad);
			float width = half * camera.aspect;
			// The w component packs the final intensity: strength times edge fade times Gain.
			material.SetVector(SunId, new UnityEngine.Vector4(far.x, far.y, camera.aspect, strength * fade * Gain));
			material.SetVector(LookId, Look);
			material.SetVector(NearId, new UnityEngine.Vector4(UnityEngine.Mathf.Clamp01(NearShare), reach, 0f, 0f));
			material.SetVector(WayId, new UnityEngine.Vector4(toward.x, toward.y, toward.z, 0f));
			material.SetVector(RightId, camera.transform.right * width);
			material.SetVector(UpId, camera.transform.up * half);
			material.SetVector(ForwardId, forward);
            data.scriptableRenderer.EnqueuePass(pass);
		}

		private LightShafts()
		{
			// Depth input makes cameraDepthTexture available. The intermediate texture keeps the
			// colour target off the back buffer.
			this.renderPassEvent = RenderPassEvent.BeforeRenderingPostProcessing;
            this.requiresIntermediateTexture = true;
            base.ConfigureInput(ScriptableRenderPassInput.Depth);
        }

        public override void RecordRenderGraph(RenderGraph graph, ContextContainer frameData)
		{
			UniversalResourceData resourceData = frameData.Get<UniversalResourceData>();
			if (resourceData.isActiveTargetBackBuffer || !material) {
                return;
            }

            TextureHandle _source = resourceData.activeColorTexture;
            TextureHandle _depth = resourceData.cameraDepthTexture;
            if (!_source.IsValid() || !_depth.IsValid()) {
                return;
            }

			TextureDesc descriptor = graph.GetTextureDesc(_source);
			// Quarter resolution, at least one pixel: 1920x1080 gives 480x270.
			TextureDesc shaftsDesc = new TextureDesc(Mathf.Max(1, descriptor.width/4), Mathf.Max(1, descriptor.height/4), false, false);
			shaftsDesc.colorFormat = GraphicsFormat.R16_SFloat;
			shaftsDesc.filterMode = FilterMode.Bilinear;
			shaftsDesc.wrapMode = TextureWrapMode.Clamp;
			shaftsDesc.name = "Light shafts";
			TextureHandle first = graph.CreateTexture(shaftsDesc);
			shaftsDesc.name = "Light shafts smeared";
			TextureHandle second = graph.CreateTexture(shaftsDesc);

			// The texel size is that of the full-resolution source, not of the quarter textures.
			material.SetVector(PixelId, new UnityEngine.Vector4(1f/Mathf.Max(1, descriptor.width), 1f/Mathf.Max(1, descriptor.height), 0f, 0f));
			// Depth goes to first, then ping-pongs first to second to first to second, and second
			// is finally drawn onto the source with depth bound.
			Draw(graph, "Light shafts: what lights them", _depth, first, 0);
			Draw(graph, "Light shafts: spread 1", first, second, 1);
			Draw(graph, "Light shafts: spread 2", second, first, 2);
			Draw(graph, "Light shafts: spread 3", first, second, 3);
			Draw(graph, "Light shafts: added", second, _source, 4, _depth, true);
		}

		static void Draw(RenderGraph graph, string name, TextureHandle source, TextureHandle target, int shaderPass, TextureHandle depth = default, bool add = false)
			{
			using (var builder = graph.AddRasterRenderPass<Step>(name, out var passData))
			{
				passData.source = source;
				passData.material = material;
				passData.pass = shaderPass;
				builder.UseTexture(source);
				// Depth defaults to an invalid handle, so only the final draw declares it.
				if (depth.IsValid()) {
					builder.UseTexture(depth);
				}

				// ReadWrite keeps the target's existing colour for the adding pass.
				builder.SetRenderAttachment(target, 0, add ? AccessFlags.ReadWrite : AccessFlags.Write);
				builder.SetRenderFunc((Step s, RasterGraphContext context) =>
				{
					// The scale-bias of (1,1,0,0) samples the whole source, unscaled and
					// unshifted.
					Blitter.BlitTexture(context.cmd, s.source, new Vector4(1, 1, 0, 0), s.material, s.pass);
				});
			}
		}
	}
}
