/*
 * Each frame this turns a weather-and-time mood into what the scene shows: it fills shader
 * globals, the sky material, the sun, the camera's clear and the listener's muffle. LateUpdate
 * picks the mood. That is a held mood if Hold set one; otherwise it is the client's MoodNow with
 * the land's regions, any cave bed, the eye's zones and any liquid laid over it in that order. It
 * then blends from what was last shown, plays lightning, works out ground wetness and passes the
 * result to Apply. Shown, from and the fade timers carry the blend across frames. The white
 * balance, the sample ways and the gather factor are static and worked out once.
 */
using System;
using System.Collections.Generic;

using Vellevan.Net;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Vellevan
{
	/// <summary>Makes a mood move the sky, the fog and the light.</summary>
	[DefaultExecutionOrder(60)]
	public sealed partial class MoodView : MonoBehaviour
	{
		/// <summary>
		/// LateUpdate uses the game's Playing flag, Client and worldView; UnderLiquid uses its Art
		/// for the liquid tint when there is one.
		/// </summary>
		public Game game;

		[Tooltip("The game's camera: a zone's own air is that of the zone its eye is in.")]
		public Camera eye;

		[Tooltip("The scene's one directional light: the sun by day, the moon by night.")]
		public Light sun;

		[Tooltip("The scene's global volume: its colour filter is the mood's wash of colour.")]
		public Volume volume;

		/// <summary>
		/// The shortest blend in seconds when the eye steps into another zone's air. A running fade
		/// that has longer left keeps its remaining time instead.
		/// </summary>
		const float ZoneFade = 1.5f;

		/// <summary>The room we last stood in, and how many mood changes of it we have seen.</summary>
		GameClient of;
		/// <summary>
		/// LateUpdate compares this with client.MoodChanges each frame, and a difference starts a
		/// fade. It is reset whenever the client object changes.
		/// </summary>
		int changesSeen;

		/// <summary>How long the current fade has, and how long it has been going.</summary>
		float fadeTotal, fadeElapsed;

		/// <summary>
		/// A copy of the scene's skybox material that takes its place in RenderSettings.skybox, so
		/// the asset itself is not edited. OnDestroy destroys it.
		/// </summary>
		UnityEngine.Material sky;
		/// <summary>
		/// Found in the volume's profile by Take. It stays null when the profile has no colour
		/// adjustments, and Take looks again on every OnEnable.
		/// </summary>
		ColorAdjustments grade;
		Bloom bloom;
		/// <summary>
		/// The cloud offset sent as the first two parts of the drift vector in Depth. Hold sets it
		/// from DriftAfter, and so does a change of client.
		/// </summary>
		Vector2 drift;
		/// <summary>
		/// True once the current lightning slot has struck, or was joined too late to strike. It is
		/// worked out again whenever the slot number changes.
		/// </summary>
		bool flashed;

		/// <summary>The one picture of the air, drawn again only when the sun's way has changed.</summary>
		RenderTexture airPicture;
		/// <summary>
		/// Built from the sky's own shader with the VELLEVAN_AIR_LUT keyword on; DrawAir runs its
		/// pass 0 into airPicture.
		/// </summary>
		Material airDrawer;
		/// <summary>
		/// Reused for every redraw; it is cleared and refilled each time DrawAir decides to draw.
		/// </summary>
		CommandBuffer airCommands;
		/// <summary>
		/// The sun way airPicture was last drawn for. Setting it to zero forces the next DrawAir to
		/// draw again.
		/// </summary>
		Vector3 airSun;
		/// <summary>
		/// The air picture is 256 texels across by 128 up.
		/// </summary>
		const int AirAcross = 256, AirUp = 128;

		/// <summary>
		/// While this is non-null, LateUpdate paints this cloned mood and never reads the client.
		/// Hold(null) clears it.
		/// </summary>
		Vellevan.Core.Mood held;
		/// <summary>
		/// Set by Jump and consumed by the next live LateUpdate, which drops any running fade.
		/// </summary>
		bool jumped;
		float swayed;
		/// <summary>
		/// The seconds into the held mood; the held path of LateUpdate works Wet and White out
		/// again from these each frame.
		/// </summary>
		float heldSeconds;

		/// <summary>
		/// The liquid kind under the eye this frame and last frame. LateUpdate cancels any fade
		/// when the two differ.
		/// </summary>
		ushort underKind, underWas;
		/// <summary>
		/// Found on, or added to, the scene's AudioListener the first time Muffle is asked to turn
		/// on.
		/// </summary>
		UnityEngine.AudioLowPassFilter muffle;
		/// <summary>
		/// The least Dark a mood gets while the eye is in liquid.
		/// </summary>
		public const float UnderDark = 0.37f;
		/// <summary>
		/// The low-pass cutoff in hertz set on the muffle filter when it is first found or added.
		/// </summary>
		public const float MuffledAbove = 900f;
		/// <summary>
		/// The camera's clear flags from before SkyUnderLiquid switched them to a solid colour;
		/// they are put back when it switches off.
		/// </summary>
		UnityEngine.CameraClearFlags clearWas;
		bool clearedForLiquid;

		public const float SunStrength = 1.7f;
		public const float MoonStrength = 0.36f;
		/// <summary>
		/// Balance scales the balanced noon sun so its luminance equals this.
		/// </summary>
		const float SunBright = 1.526f;
		public const float LowSun = 0.7f;
		/// <summary>
		/// LightFrom softly keeps a light's height above this value.
		/// </summary>
		public const float LeastLightHeight = 0.2f;
		const float NightColour = 0.55f;
		public const float Sheen = 0.4f;
		public const float OwnLightByDay = 1.5f;
		public const float OwnLightInTheDark = 6f;
		/// <summary>
		/// Fog density below which Depth sends no sky fog; FarView supplies its own value while it
		/// shows.
		/// </summary>
		public const float ClearFog = 0.003f;
		/// <summary>
		/// Cloud amounts above this start to count as cover in AirOf, and cover is full at 1.
		/// </summary>
		public const float UsualClouds = 0.45f;
		const float SkyPower = 36f;
		const float DiscPower = 40f;
		/// <summary>
		/// Scales the sun's light through the air onto the clouds in KeyAt.
		/// </summary>
		const float CloudGain = 2.864789f;
		public const float HazeFrom = 100f;
		/// <summary>
		/// The haze strength sent to shaders is this times the mood's haze, or times 0.15 of that
		/// while FarView shows.
		/// </summary>
		public const float HazeMost = 0.005f;
		public const float HazeThins = 60f;
		public const float HazeMostBelow = 1.5f;
		const float HazeGreyInRain = 0.6f;
		/// <summary>
		/// Rain or snow raise the haze to at least this times their amount, and cloud cover is
		/// scaled by it where it greys the sky.
		/// </summary>
		const float HazeInRain = 0.8f;
		public const float SkyFogDepth = 60f;
		public const float CloudShadowDepth = 0.7f;
		public const float ShaftsBySun = 1f;
		public const float ShaftsByMoon = 0.15f;
		public const float ShaftsReachClear = 160f;
		public const float ShaftsReachHazy = 40f;
		/// <summary>
		/// SunColour raises each normalised channel to this power, which moves the sun's colour
		/// toward white.
		/// </summary>
		const float SunDepth = 0.65f;
		/// <summary>
		/// The deepest the light dips around sunrise and sunset in Dip.
		/// </summary>
		const float SunsetShade = 0.65f;

		SphericalHarmonicsL2 skyLight;
		SphericalHarmonicsL2 allRound;
		bool skyLightMade;
		Vector3 skyLightSun;
		Vector4 skyLightKey;
		int skyLightOwn;
		/// <summary>
		/// The cached result of Measure; zero means it has not been measured yet.
		/// </summary>
		static float gather;
		/// <summary>
		/// Makes Balance run at most once per process.
		/// </summary>
		static bool balanced;

		/// <summary>The world's wind this moment.</summary>
		public UnityEngine.Vector3 Wind { get; private set; }

		/// <summary>
		/// Lightning brightness from 0 to 1. Lightning makes it fall at 4 per second above 0.5 and
		/// at 1.1 per second below, so a full flash drops to half in 0.125 s and then dies in about
		/// another 0.45 s.
		/// </summary>
		public float Flash { get; private set; }

		/// <summary>How many lightning flashes this view has played.</summary>
		public int Flashes { get; private set; }

		/// <summary>
		/// Set from Weathering.Wet with the held mood or the room's mood; Depth sends it together
		/// with White.
		/// </summary>
		public float Wet { get; private set; }

		public float White { get; private set; }

		/// <summary>
		/// Every step of Take checks before it builds anything, so calling it again on each enable
		/// only fills what is still missing.
		/// </summary>
		void OnEnable() => Take();

		/// <summary>Finds the skybox, the sun and the volume the first time.</summary>
		void Take()
		{
			// The material is copied only once. A later OnEnable finds sky already set and leaves
			// the swapped skybox alone.
			if (!sky && RenderSettings.skybox)
			{
				sky = new Material(RenderSettings.skybox) { name = "Sky of this moment" };
				RenderSettings.skybox = sky;
			}
			// A half-float linear target, so sky values above 1 are kept. HideAndDontSave keeps it
			// out of the scene and out of saving.
			if (sky && !airPicture)
			{
				airPicture = new RenderTexture(AirAcross, AirUp, 0, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear)
				{ name = "The air", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, hideFlags = HideFlags.HideAndDontSave };
				airPicture.Create();
				// A material of its own, so turning the LUT keyword on does not change how the
				// visible sky draws.
				airDrawer = new Material(sky.shader) { name = "The air's drawer", hideFlags = HideFlags.HideAndDontSave };
				airDrawer.EnableKeyword("VELLEVAN_AIR_LUT");
				airCommands = new CommandBuffer { name = "The air" };
				airSun = Vector3.zero;
			}
			// With no light given, it falls back to the scene's sun in RenderSettings.
			if (!sun)
				sun = RenderSettings.sun;
			if (grade == null && volume && volume.profile)
				volume.profile.TryGet(out grade);
			if (bloom == null && volume && volume.profile)
				volume.profile.TryGet(out bloom);
		}

		/// <summary>
		/// The shader globals are zeroed and the shafts set to strength 0 so materials stop showing
		/// haze, clouds, wetness and sky fog once this view is gone.
		/// </summary>
		void OnDestroy()
		{
			// Destroy cannot be used outside play mode, so the editor path uses DestroyImmediate.
			// Objects that are already gone are skipped.
			void Gone(UnityEngine.Object o)
			{
				if (!o) return;
				if (Application.isPlaying) Destroy(o);
				else DestroyImmediate(o);
			}
			Shader.SetGlobalVector(HazeId, Vector4.zero);
			Shader.SetGlobalVector(CloudsId, Vector4.zero);
			Shader.SetGlobalVector(IndoorsId, Vector4.zero);
			Shader.SetGlobalVector(WetId, Vector4.zero);
			Shader.SetGlobalVector(SkyFogId, Vector4.zero);
			LightShafts.Set(Vector3.up, 0f, 120f);
			Gone(sky);
			Gone(airDrawer);
			// Frees the texture's GPU memory before the object itself is destroyed.
			if (airPicture) airPicture.Release();
			Gone(airPicture);
			airCommands?.Release();
		}

		/// <summary>Draws the picture of the air for the sun's way, unless it is already drawn for it.</summary>
		void DrawAir(Vector3 toSun)
		{
			// Nothing is drawn until Take has built both the picture and its material, which
			// happens only when the scene has a skybox.
			if (!airPicture || !airDrawer) return;
			// A render texture can lose its contents (IsCreated turns false). It is made again,
			// and airSun is zeroed so the check below cannot skip the redraw.
			if (!airPicture.IsCreated())
			{
				airPicture.Create();
				airSun = Vector3.zero;
			}
			// The picture is redrawn only when the sun has moved more than 1e-5 in distance, since
			// sqrMagnitude is compared with 1e-10.
			if ((toSun - airSun).sqrMagnitude < 1e-10f) return;
			airSun = toSun;
			airDrawer.SetVector("_SunDir", toSun);
			airCommands.Clear();
			airCommands.SetRenderTarget(airPicture);
			// Three vertices are drawn with no mesh; pass 0 of the drawer's shader decides where
			// they land.
			airCommands.DrawProcedural(Matrix4x4.identity, airDrawer, 0, MeshTopology.Triangles, 3);
			Graphics.ExecuteCommandBuffer(airCommands);
		}

		/// <summary>An hour painted over the mood's own, or none.</summary>
		public float? HourShown { get; set; }

		/// <summary>Whether the haze and the fog are masked off.</summary>
		public bool AirCleared { get; set; }

		/// <summary>Takes the next mood whole, without a fade.</summary>
		public void Jump() => jumped = true;

		/// <summary>Holds a mood painted, as it would stand `seconds` into it.</summary>
		public void Hold(Vellevan.Core.Mood m, float seconds = 0f, float flash = 0f)
		{
			// The mood is cloned, so later edits by the caller leave the held mood unchanged. A
			// null mood ends the hold, and LateUpdate goes back to the live mood.
			held = m?.Clone();
			if (held == null) return;
			Take();
			// The clouds are placed as they would have drifted after `seconds`, and the lightning
			// way is pinned to HeldFlashWay.
			drift = DriftAfter(held, seconds);
			swayed = seconds;
			heldSeconds = seconds;
			Flash = Mathf.Clamp01(flash);
			FlashWay = HeldFlashWay;
			Shown = held.Clone();
			Wet = Vellevan.Core.Weathering.Wet(held, seconds);
			White = Vellevan.Core.Weathering.White(held, seconds);
			// A dt of 0 means anything Apply advances by time stays still while a mood is held.
			Apply(held, 0f);
		}

		void LateUpdate()
		{
			// The held path runs every frame and returns early, so fades, lightning timing, zones
			// and liquid are all skipped. SkyUnderLiquid(false) puts back any liquid clear.
			if (held != null)
			{
				Shown = held.Clone();
				Wet = Vellevan.Core.Weathering.Wet(held, heldSeconds);
				White = Vellevan.Core.Weathering.White(held, heldSeconds);
				Apply(held, 0f);
				SkyUnderLiquid(false);
				return;
			}
			// Unscaled time keeps fades and flash decay going at real speed even when
			// Time.timeScale is 0.
			float dt = Time.unscaledDeltaTime;
			// The shared default mood, used when there is no playing client.
			Vellevan.Core.Mood target = Clear;
			int air = -1;
			GameClient client = game != null && game.Playing ? game.Client : null;
			if (client != null)
			{
				target = client.MoodNow ?? Clear;
				// A painted hour is set on a clone, so the client's own mood is not changed.
				if (HourShown.HasValue)
				{
					target = target.Clone();
					target.Time = HourShown.Value;
					target.DayMinutes = 0; // a painted hour has no day to look between
				}
				if (eye)
				{
					// The camera position is taken into world space and floored to its cell. An x
					// of -0.5 lands in cell -1.
					Vector3 world = SceneOrigin.ToWorld(eye.transform.position);
					Vellevan.Core.Cell at = new Vellevan.Core.Cell(Mathf.FloorToInt(world.x), Mathf.FloorToInt(world.y), Mathf.FloorToInt(world.z));
					target = LandsAir(client.World, at.X, at.Z, target);
					target = CavesAir(client.World, world, target, game != null && game.worldView != null ? game.worldView.EyeInDarkNow : 1f);
					List<Vellevan.Core.Zone> zones = client.World.Zones;
					// Zones are applied in list order, each over the result so far, so a later
					// zone wins where two overlap. `air` ends as the index of the last one that
					// matched.
					for (int i = 0; i < zones.Count; i++)
					{
						if (zones[i].Air == null || !zones[i].Contains(at)) continue;
						target = zones[i].Air.Over(target);
						air = i;
					}
					target = UnderLiquid(client.World, world, target);
				}
			}
			// With no client or no camera, this still runs with no world so underKind drops to 0
			// and the muffle turns off.
			if (client == null || !eye) UnderLiquid(null, Vector3.zero, target);
			// Crossing the waterline is taken whole, not faded.
			if (underWas != underKind)
			{
				// The waterline crossing drops the fade and takes the current zone as known, so no
				// zone fade starts on the same frame.
				underWas = underKind;
				fadeTotal = 0f;
				airWas = air;
			}
			if (client != of)
			{
				// Another room: its mood is not faded into.
				of = client;
				changesSeen = client != null ? client.MoodChanges : 0;
				// The clouds are placed where they would be after the server's elapsed seconds,
				// ServerTick / TickRate. Tick 6000 at 20 ticks a second gives 300 s.
				drift = client != null && client.TickRate > 0 ? DriftAfter(target, (float)(client.ServerTick / (double)client.TickRate)) : Vector2.zero;
				airWas = air;
				fadeTotal = 0f;
				flashSlot = -1;
			}
			else if (client != null)
			{
				// A changed mood is blended in rather than snapped, measured from what is on screen now.
				if (client.MoodChanges != changesSeen)
				{
					changesSeen = client.MoodChanges;
					// At least 0.02 s, so a zero or negative MoodFade still gives a short blend
					// rather than dividing by zero.
					Fade(Mathf.Max(0.02f, client.MoodFade));
				}
				// Stepping into another zone's air fades too.
				if (air != airWas)
				{
					airWas = air;
					// The zone fade lasts at least 1.5 s, or whatever the running fade has left if
					// that is longer. A 4 s fade that is 1 s in gives 3 s.
					Fade(Mathf.Max(ZoneFade, fadeTotal - fadeElapsed));
				}
			}
			// Only the target is cleared, so switching this on while a fade runs blends the haze
			// out, and otherwise it takes effect at once.
			if (AirCleared)
			{
				target = target.Clone();
				target.Haze = 0f;
				target.Fog = 0f;
			}
			// A jump also marks the current zone and mood changes as seen, so the frames after it
			// do not start fades for them.
			if (jumped)
			{
				jumped = false;
				airWas = air;
				fadeTotal = 0f;
				if (client != null) changesSeen = client.MoodChanges;
			}
			else if (fadeTotal > 0f)
			{
				fadeElapsed += dt;
				if (fadeElapsed >= fadeTotal) fadeTotal = 0f;
			}
			// SmoothStep eases the blend. A quarter of the way through the fade the weight is
			// 0.156, and halfway it is 0.5.
			Shown = fadeTotal > 0f
				? Vellevan.Core.Mood.Blend(from, target, Mathf.SmoothStep(0f, 1f, fadeElapsed / fadeTotal))
				: target.Clone();
			// Lightning reads Shown.Lightning, so it must follow the line above. Ground and Apply
			// then work from the same frame's Shown.
			Lightning(client, dt);
			Ground(client);
			Apply(Shown, dt);
			bool noSky = client != null && client.World != null && client.World.NoSky;
			SkyUnderLiquid(underKind != 0 || noSky);
			// In a world with no sky, the clear colour goes from fog toward black by how far the
			// eye is in the dark. With no worldView it is fully black.
			if (noSky && underKind == 0 && eye) eye.backgroundColor = Color.Lerp(RenderSettings.fogColor, Color.black, game != null && game.worldView != null ? game.worldView.EyeInDarkNow : 1f);
		}

		/// <summary>The terrain's regions' own air at a column, blended by how much of it each covers.</summary>
		public static Vellevan.Core.Mood LandsAir(Vellevan.Core.World world, int x, int z, Vellevan.Core.Mood target)
		{
			// With no terrain or no regions, the target comes back unchanged.
			Vellevan.Core.Terrain land = world?.Recipe?.Terrain;
			if (land?.Regions == null) return target;
			// Columns outside the world take the nearest edge column.
			x = Mathf.Clamp(x, 0, world.SizeX - 1);
			z = Mathf.Clamp(z, 0, world.SizeZ - 1);
			Span<long> shares = stackalloc long[land.Regions.Count];
			// One share per region, filled by RegionWeights for the regions that carry their own
			// air. The shares are fixed point, with 65536 meaning the whole column.
			land.RegionWeights(x, z, shares, land.Regions.Overlays(r => r.Air != null));
			Vellevan.Core.Mood painted = null;
			float drawn = 0f;
			for (int i = 0; i < shares.Length; i++)
			{
				if (shares[i] <= 0) continue; // an overlay that covers none of this column casts no vote
				// A share of 32768 counts as half of the column.
				float share = shares[i] / 65536f;
				Vellevan.Core.MoodChange air = land.Regions[i].Air;
				Vellevan.Core.Mood p = air != null ? air.Over(target) : target;
				drawn += share;
				if (painted == null) { painted = p.Clone(); continue; }
				// Weighting by share/drawn makes each mood count in proportion to its share. With
				// three equal thirds, the second is blended at 1/2 and the third at 1/3.
				painted = Vellevan.Core.Mood.Blend(painted, p, share / drawn);
			}
			// When no region covers the column, the target is returned as it came.
			return painted ?? target;
		}

		/// <summary>A cave bed's own air, blended in as far as the eye is under the ground and in the dark.
		/// <param name="dark">How far the eye is in the dark this moment (0..1).</param></summary>
		public static Vellevan.Core.Mood CavesAir(Vellevan.Core.World world, Vector3 at, Vellevan.Core.Mood target, float dark = 1f)
		{
			Vellevan.Core.Terrain land = world?.Recipe?.Terrain;
			Vellevan.Core.MoodChange bed = land?.Caves?.Air;
			// Only terrain whose caves have their own air changes anything.
			if (bed == null) return target;
			int x = Mathf.Clamp(Mathf.FloorToInt(at.x), 0, world.SizeX - 1), z = Mathf.Clamp(Mathf.FloorToInt(at.z), 0, world.SizeZ - 1);
			// Ground height minus eye height, less 2, over 6, times darkness. With ground at 40
			// and the eye at 35 this gives (40−35−2)/6 = 0.5. The eye must be more than 2 below
			// the surface to count at all, and 8 or more below for the full bed.
			float under = Mathf.Clamp01((land.FineHeight(x, z) / 65536f - at.y - 2f) / 6f) * Mathf.Clamp01(dark);
			return under <= 0 ? target : Vellevan.Core.Mood.Blend(target, bed.Over(target), under);
		}

		/// <summary>Starts a blend from what is on screen now, over `seconds`.</summary>
		void Fade(float seconds)
		{
			// From is a copy of Shown, so a fade that starts in the middle of another fade begins
			// from the half-blended picture, with no jump.
			from = Shown.Clone();
			fadeTotal = seconds;
			fadeElapsed = 0f;
		}

		/// <summary>The liquid kind the eye stands in (0 in open air).</summary>
		public ushort UnderKind => underKind;

		/// <summary>Finds the liquid the eye is in, tints the fog with it and muffles the sound while it is.</summary>
		Vellevan.Core.Mood UnderLiquid(Vellevan.Core.World world, Vector3 at, Vellevan.Core.Mood target)
		{
			underKind = 0;
			// -1 marks open air. Depth allows sky fog only while this is negative.
			underSee = -1f;
			// AnyLiquid lets worlds without liquid skip the lookup. The eye's position goes to
			// Water.Below as fixed-point values.
			if (world != null && world.AnyLiquid && Vellevan.Core.Water.Below(world, Vellevan.Core.Fix.From(at.x), Vellevan.Core.Fix.From(at.y), Vellevan.Core.Fix.From(at.z), out ushort kind))
			{
				underKind = kind;
				Vellevan.Core.BlockDef def = world.Defs.Block(kind);
				// This is a quarter of the block's See value.
				underSee = def.See / 4f;
				// The tint comes from the game's art for the block's top when there is art;
				// otherwise the block's tint times Sheen is used.
				Color tint = game != null && game.Art != null ? game.Art.MeanTop(kind, def) : LevelArt.Tint(def) * Sheen;
				// The tint is turned to gamma space before packing, because Depth unpacks
				// FogColour with Rgb and then takes .linear.
				Color shown = tint.gamma;
				target = target.Clone();
				// The colour is packed as 0xRRGGBB. (1, 0.5, 0) packs to 255<<16 | 128<<8 | 0.
				target.FogColour = Mathf.RoundToInt(Mathf.Clamp01(shown.r) * 255f) << 16 | Mathf.RoundToInt(Mathf.Clamp01(shown.g) * 255f) << 8 | Mathf.RoundToInt(Mathf.Clamp01(shown.b) * 255f);
				target.Dark = Mathf.Max(target.Dark, UnderDark);
			}
			// This is called on every path, so leaving the liquid turns the filter off.
			Muffle(underKind != 0);
			return target;
		}

		/// <summary>Clears the camera to the fog's colour instead of the sky while `under`.</summary>
		void SkyUnderLiquid(bool under)
		{
			if (!eye) return;
			if (under)
			{
				// The flags are saved only on the first frame under, so later frames do not
				// overwrite them with SolidColor.
				if (!clearedForLiquid)
				{
					clearWas = eye.clearFlags;
					clearedForLiquid = true;
				}
				eye.clearFlags = CameraClearFlags.SolidColor;
				eye.backgroundColor = RenderSettings.fogColor;
				return;
			}
			if (clearedForLiquid)
			{
				eye.clearFlags = clearWas;
				clearedForLiquid = false;
			}
		}

		/// <summary>Turns a low-pass filter on the scene's audio listener on or off.</summary>
		void Muffle(bool on)
		{
			// Turning off when no filter was ever made does nothing, which avoids searching for a
			// listener.
			if (!on && !muffle) return;
			if (!muffle)
			{
				// If no listener exists, the search is tried again on each later call asking for
				// the muffle.
				AudioListener listener = FindAnyObjectByType<AudioListener>();
				if (!listener) return;
				muffle = listener.GetComponent<AudioLowPassFilter>();
				if (!muffle) muffle = listener.gameObject.AddComponent<AudioLowPassFilter>();
				muffle.cutoffFrequency = MuffledAbove;
			}
			if (muffle.enabled != on) muffle.enabled = on;
		}

		/// <summary>
		/// This unpacks 0xRRGGBB into 0..1 channels: 0xFF8000 gives (1, 0.502, 0).
		/// </summary>
		static Color Rgb(int rgb) => new Color((rgb >> 16 & 255) / 255f, (rgb >> 8 & 255) / 255f, (rgb & 255) / 255f);

		/// <summary>The way into the sun at an hour, on the usual path.</summary>
		public static Vector3 SunAt(float hour) => SunAt(hour, -1f, 46f);

		/// <summary>The way into the sun at an hour, for a sunset bearing and a noon height in degrees.</summary>
		public static Vector3 SunAt(float hour, float sunset, float height)
		{
			// Hour 12 gives turn 0 and the noon way. Hour 18 gives π/2 and the level onwards way.
			// Hour 0 or 24 gives ±π and the way opposite noon, below the horizon.
			float turn = (hour - 12f) / 12f * Mathf.PI;
			// The stored Noon and Onwards match what the general branch builds for a 327.995°
			// bearing and a 46° noon height, to rounding.
			if (sunset < 0f && height == 46f)
				return (Noon * Mathf.Cos(turn) + Onwards * Mathf.Sin(turn)).normalized;
			// A negative sunset means the usual 327.995° bearing. The noon height is clamped to
			// 10–90°.
			float bearing = (sunset < 0f ? 327.995f : sunset) * Mathf.Deg2Rad;
			float up = Mathf.Clamp(height, 10f, 90f) * Mathf.Deg2Rad;
			Vector3 onwards = new Vector3(Mathf.Sin(bearing), 0f, Mathf.Cos(bearing));
			// The noon way is level and at right angles to onwards, then tilted up by the height,
			// so the sun moves in a tilted circle through noon and both level points.
			Vector3 noon = new Vector3(-Mathf.Cos(bearing), 0f, Mathf.Sin(bearing)) * Mathf.Cos(up) + Vector3.up * Mathf.Sin(up);
			return (noon * Mathf.Cos(turn) + onwards * Mathf.Sin(turn)).normalized;
		}

		/// <summary>
		/// This takes the path from a mood's own time, sunset bearing and sun height.
		/// </summary>
		public static Vector3 SunAt(Vellevan.Core.Mood m) => SunAt(m.Time, m.Sunset, m.SunHeight);

		public SphericalHarmonicsL2 AllRoundNow => allRound;

		/// <summary>
		/// Builds the sky for a mood and a sun way in a fixed order: each field needs the ones
		/// before it (Power needs Exposure, Cloud needs CloudBase, CloudLit needs Tint).
		/// </summary>
		static Air AirOf(Vellevan.Core.Mood m, Vector3 toSun)
		{
			Air air = new Air { ToSun = toSun, Clouds = m.Clouds };
			// Day eases from 0 with the sun at y -0.24 to 1 at y 0.22.
			air.Day = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-0.24f, 0.22f, toSun.y));
			// Cover is the square of how far clouds rise past 0.45 toward 1. Clouds at 0.725 give
			// over 0.5 and cover 0.25.
			float over = Mathf.Clamp01((m.Clouds - UsualClouds) / 0.55f);
			air.Cover = over * over;
			// Dark 1 leaves a tenth of the light.
			air.Dim = 1f - m.Dark * 0.9f;
			// The moon is taken as opposite the sun: it rises as the sun's y falls from -0.02 to
			// -0.25.
			air.MoonUp = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.02f, 0.25f, -toSun.y));
			air.MoonLit = m.Moon * air.MoonUp;
			air.Night = NightSky * (0.55f + 0.45f * air.MoonLit);
			// Heavy cover pulls the exposure back toward 1.
			air.Exposure = Mathf.Lerp(Exposure(toSun.y), 1f, air.Cover);
			air.Power = SkyPower * air.Exposure;
			air.Zenith = SkyModel.Sky(Vector3.up, toSun) * air.Power + air.Night;
			air.Horizon = air.Night * 2.4f;
			// The horizon is four level samples at 90° steps, each at a quarter of the power, plus
			// 2.4 times the night sky.
			for (int i = 0; i < 4; i++)
			{
				float turn = i * Mathf.PI / 2f;
				air.Horizon += SkyModel.Sky(new Vector3(Mathf.Sin(turn), 0.04f, Mathf.Cos(turn)), toSun) * (air.Power / 4f);
			}
			// A negative Sky or Horizon means the mood sets none, and its share is then 0.
			air.OwnZenith = m.Sky >= 0 ? Linear(m.Sky) : air.Zenith;
			air.OwnHorizon = m.Horizon >= 0 ? Linear(m.Horizon) : air.Horizon;
			air.OwnZenithShare = m.Sky >= 0 ? Mathf.Clamp01(m.SkyOwn) : 0f;
			air.OwnHorizonShare = m.Horizon >= 0 ? Mathf.Clamp01(m.HorizonOwn) : 0f;
			air.SeenZenith = Vector3.Lerp(air.Zenith, air.OwnZenith, air.OwnZenithShare);
			air.SeenHorizon = Vector3.Lerp(air.Horizon, air.OwnHorizon, air.OwnHorizonShare);
			air.CloudBase = Vector3.Lerp(air.SeenHorizon * 0.6f, Vector3.one * Grey(air.SeenHorizon) * 0.55f, 0.6f);
			air.Tint = Tint(m);
			// The & 3 keeps the index within the four cloud-kind tables.
			Vector4[] layers = SkyModel.Kinds[(int)m.CloudKind & 3];
			float shade = Mathf.Lerp(1f, 0.5f, air.Cover);
			air.Cloud = Vector3.Lerp(air.SeenZenith * 0.7f + air.SeenHorizon * 0.15f, air.CloudBase, air.Cover) * shade;
			air.CloudLit = KeyAt(in air, m, layers[3].x) * Under(m.CloudKind, layers[0], m.Clouds);
			return air;
		}

		/// <summary>The light on the clouds at a height: the sun's through the air by day, the moon's by night.</summary>
		static Vector3 KeyAt(in Air air, Vellevan.Core.Mood m, float above)
		{
			// Down to a sun y of -0.1 the clouds take the sun's tinted light through the air;
			// lower than that they take moonlight.
			if (air.ToSun.y > -0.1f)
				return Vector3.Scale(SkyModel.Through(air.ToSun, 200f + above), air.Tint) * (CloudGain * air.Exposure);
			return MoonOnClouds * (air.MoonUp * (0.15f + 0.85f * m.Moon));
		}

		static float Under(Vellevan.Core.CloudKind kind, Vector4 high, float clouds)
		{
			// Kinds that are not decks pass all the light. Deck kinds cut up to 85%, by clouds
			// times the first layer's w.
			if (!SkyModel.Deck(kind)) return 1f;
			return 1f - 0.85f * Mathf.Clamp01(clouds * high.w);
		}

		public float CloudShadows { get; private set; }

		/// <summary>Sends the air, the haze, the clouds and the light shafts to the shaders.</summary>
		void Depth(Vellevan.Core.Mood m, in Air air, float fogDensity, float lit)
		{
			Vector3 toSun = air.ToSun;
			float cover = air.Cover;
			// Pictured is 1 in the HazeId w only when both the air picture and the sky exist.
			bool pictured = airPicture && sky;
			if (pictured) Shader.SetGlobalTexture(AirLutId, airPicture);
			Shader.SetGlobalVector(AirSunId, Vec4(toSun, air.Power));
			Shader.SetGlobalVector(AirNightId, Vec4(air.Night, air.MoonLit));
			Shader.SetGlobalVector(AirZenithId, Vec4(air.OwnZenith, air.OwnZenithShare));
			Shader.SetGlobalVector(AirHorizonId, Vec4(air.OwnHorizon, air.OwnHorizonShare));
			Shader.SetGlobalVector(AirCloudId, Vec4(air.CloudBase, cover * HazeInRain));
			Shader.SetGlobalVector(SkyAboveId, Vec4(Vector3.Lerp(air.SeenZenith, air.CloudBase, cover * HazeInRain) * air.Dim, 1f));
			// A negative FogColour sends a zero haze colour; Max(0, …) only keeps Rgb from
			// unpacking a negative number.
			Color fog = (Rgb(Mathf.Max(0, m.FogColour)) * air.Dim).linear;
			Shader.SetGlobalVector(HazeColourId, m.FogColour >= 0 ? new Vector4(fog.r, fog.g, fog.b, 1f) : Vector4.zero);
			// Rain or snow raise the haze to at least 0.8 times their amount.
			float haze = Mathf.Max(Mathf.Clamp01(m.Haze), HazeInRain * Mathf.Clamp01(Mathf.Max(m.Rain, m.Snow)));
			Shader.SetGlobalVector(HazeId, new Vector4(fogDensity, HazeMost * haze * (FarView.Showing ? 0.15f : 1f), 1f / HazeThins, pictured ? 1f : 0f));
			Shader.SetGlobalVector(IndoorsId, new Vector4(Mathf.Clamp01(m.Indoors), sun ? sun.shadowStrength : 0.85f, 0f, 1f));
			Shader.SetGlobalVector(WetId, new Vector4(Wet, White, 0f, 0f));
			float clearFog = FarView.Showing ? FarView.ClearFog : ClearFog;
			// Sky fog is the fog density above the clear level. Density 0.01 against 0.003 gives
			// 0.007. It is off when there is no fog, when the air is cleared, or while the eye is
			// in liquid.
			float skyFog = m.Fog > 0f && !AirCleared && underSee < 0f ? Mathf.Max(0f, fogDensity - clearFog) : 0f;
			Shader.SetGlobalVector(SkyFogId, new Vector4(skyFog, SkyFogDepth, 0f, 0f));
			Shader.SetGlobalVector(HazeLookId, new Vector4(air.Dim, HazeGreyInRain * Mathf.Clamp01(Mathf.Max(m.Rain, m.Snow)), HazeFrom, HazeMostBelow));
			// Cloud shadows fade in as the sun's y goes from 0.087 to 0.208, about 5° to 12° up,
			// and thin with cover.
			float shadows = Settings.CloudShadows && m.Clouds > 0f
				? CloudShadowDepth * (1f - cover) * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.087f, 0.208f, toSun.y))
				: 0f;
			CloudShadows = shadows;
			// WindFrom + 180 turns the way the wind comes from into the way it blows toward.
			Vector3 downwind = Quaternion.Euler(0f, m.WindFrom + 180f, 0f) * Vector3.forward;
			Vector2 seed = SkyModel.Seed(m.CloudSeed);
			Vector2 fadingSeed = SkyModel.Seed(m.FadingSeed);
			Shader.SetGlobalTexture(CloudNoiseId, SkyModel.Noise);
			Shader.SetGlobalVector(CloudsId, new Vector4(m.Clouds, m.KindShare, m.ClearSun, shadows));
			Shader.SetGlobalVector(CloudDriftId, new Vector4(drift.x, drift.y, downwind.x, downwind.z));
			Shader.SetGlobalVector(CloudSeedsId, new Vector4(seed.x, seed.y, fadingSeed.x, fadingSeed.y));
			Shader.SetGlobalVector(CloudSunId, Vec4(toSun, 0f));
			Vector4[] layers = SkyModel.Kinds[(int)m.CloudKind & 3];
			Vector4[] layersWas = SkyModel.Kinds[(int)m.FadingKind & 3];
			// Six layers go out for both the current cloud kind and the kind fading out; the ids
			// are three high and three low.
			for (int i = 0; i < 6; i++)
			{
				Shader.SetGlobalVector(CloudLayerIds[i], layers[i]);
				Shader.SetGlobalVector(CloudLayerWasIds[i], layersWas[i]);
			}
			float risen = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-0.03f, 0.02f, toSun.y));
			float low = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.25f, 0.6f, toSun.y));
			float clouded = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.1f, 0.5f, m.Clouds));
			// Sun shafts are strongest with a low sun. With the sun high, clouds of 0.5 or more
			// still give 0.6. Shafts need the sun risen and fade as cover grows.
			float bySun = ShaftsBySun * Mathf.Max(low, 0.6f * clouded) * risen * (1f - cover);
			float byMoon = ShaftsByMoon * air.MoonLit * (1f - cover);
			float reach = Mathf.Lerp(ShaftsReachClear, ShaftsReachHazy, Mathf.Clamp01(m.Haze));
			LightShafts.On = Settings.LightShafts;
			// Only the stronger source casts shafts. The moon's come from -toSun.
			if (bySun >= byMoon) LightShafts.Set(toSun, bySun, reach);
			else LightShafts.Set(-toSun, byMoon, reach);
			Shader.SetGlobalFloat(SoftDarkId, lit);
			Shader.SetGlobalFloat(ReliefId, Settings.SurfaceDetail ? 1f : 0f);
			Vector3 side = Vector3.Lerp(Vector3.Lerp(air.SeenHorizon, air.SeenZenith, 0.4f), air.CloudBase, cover * HazeInRain) * air.Dim;
			// Sheen compares the light from the sides in allRound with the sky colour at the
			// sides, limited to 0..4.
			Shader.SetGlobalFloat(SheenId, Mathf.Clamp(Lum(Side(allRound)) / Mathf.Max(1e-05f, Lum(side)), 0f, 4f));
		}

		/// <summary>The mean light from the four level ways.</summary>
		static Color Side(SphericalHarmonicsL2 sh)
		{
			// The static way and result arrays are reused, so no array is made per call.
			sh.Evaluate(sideWays, sideLight);
			return (sideLight[0] + sideLight[1] + sideLight[2] + sideLight[3]) * 0.25f;
		}

		static float Lum(Vector3 c) => 0.2126f * c.x + 0.7152f * c.y + 0.0722f * c.z;

		static float Lum(Color c) => 0.2126f * c.r + 0.7152f * c.g + 0.0722f * c.b;

		/// <summary>The way a light comes from, kept softly above `LeastLightHeight`.</summary>
		public static Vector3 LightFrom(Vector3 way)
		{
			Vector3 level = new Vector3(way.x, 0f, way.z);
			float across = level.magnitude;
			// Straight up or down has no bearing to keep, so it is only normalised.
			if (across < 0.0001f) return way.normalized;
			float below = way.y - LeastLightHeight;
			// This is a soft maximum of way.y and 0.2, with a softness of 0.08. A way.y of 0.2
			// gives 0.24, -0.5 gives about 0.202, and high values stay almost as they are.
			float height = 0.5f * (way.y + LeastLightHeight + Mathf.Sqrt(below * below + 0.0064f));
			// The bearing is kept and a unit way is rebuilt at the new height.
			return level / across * Mathf.Sqrt(Mathf.Max(0f, 1f - height * height)) + Vector3.up * height;
		}

		static Vector3 SunColour(Vector3 toSun)
		{
			// The colour given by SkyModel.Through at the sun's height, with its brightest channel
			// brought to 1.
			Vector3 through = SkyModel.Through(new Vector3(0f, Mathf.Max(toSun.y, 0f), 1f), 0f);
			float most = Mathf.Max(through.x, Mathf.Max(through.y, through.z), 1e-06f);
			return new Vector3(Mathf.Pow(through.x / most, SunDepth), Mathf.Pow(through.y / most, SunDepth), Mathf.Pow(through.z / most, SunDepth));
		}

		/// <summary>
		/// Gives 1 except around sunrise and sunset. It falls to 0.65 as the sun's y goes from -0.1
		/// to 0, stays there to 0.08, and climbs back to 1 by 0.35.
		/// </summary>
		static float Dip(float sunUp)
		{
			return 1f - (1f - SunsetShade) * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-0.1f, 0f, sunUp))
				* (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.08f, 0.35f, sunUp)));
		}

		/// <summary>Ways over the upper half sphere in rings, each with the share of the sphere it stands for.</summary>
		static (Vector3, float)[] Ways()
		{
			// Seven bands between these edges in degrees, holding 16, 16, 16, 14, 12, 8 and 4
			// ways: 86 in all.
			float[] rings = { 0f, 6f, 14f, 24f, 36f, 50f, 66f, 90f };
			int[] counts = { 16, 16, 16, 14, 12, 8, 4 };
			int total = 0;
			foreach (int count in counts) total += count;
			(Vector3, float)[] ways = new (Vector3, float)[total];
			int at = 0;
			for (int i = 0; i < counts.Length; i++)
			{
				float lowest = rings[i] * Mathf.Deg2Rad;
				float highest = rings[i + 1] * Mathf.Deg2Rad;
				float middle = 0.5f * (lowest + highest);
				// Each band's solid angle, 2π(sin high − sin low), is split evenly among its ways,
				// so all the weights add up to 2π, the upper half sphere.
				float weight = 2f * Mathf.PI * (Mathf.Sin(highest) - Mathf.Sin(lowest)) / counts[i];
				for (int j = 0; j < counts[i]; j++)
				{
					// Odd bands are turned by half a step so their ways fall between those of the
					// band below.
					float turn = (j + 0.5f * (i & 1)) / counts[i] * 2f * Mathf.PI;
					ways[at++] = (new Vector3(Mathf.Sin(turn) * Mathf.Cos(middle), Mathf.Sin(middle), Mathf.Cos(turn) * Mathf.Cos(middle)), weight);
				}
			}
			return ways;
		}

		static float Gather => gather > 0f ? gather : (gather = Measure());

		/// <summary>
		/// A sky of white 1 all round is projected and read looking up. Its inverse scales later
		/// projections so a uniform sky of 1 reads 1 up.
		/// </summary>
		static float Measure()
		{
			SphericalHarmonicsL2 sh = default;
			sh.Clear();
			foreach (var (way, weight) in Round)
				sh.AddDirectionalLight(way, Color.white, weight);
			Color[] up = new Color[1];
			sh.Evaluate(new[] { Vector3.up }, up);
			return 1f / Mathf.Max(1e-06f, up[0].g);
		}

		static Vector3 Up(SphericalHarmonicsL2 sh)
		{
			sh.Evaluate(upOnly, evaluated);
			return new Vector3(evaluated[0].r, evaluated[0].g, evaluated[0].b);
		}

		/// <summary>The light from all round: the sky and the clouds above, the ground below, brought to `level` looking up.</summary>
		static SphericalHarmonicsL2 AllRound(in Air air, float level, float colourKept, Vector3 lightOnGround)
		{
			SphericalHarmonicsL2 sh = default;
			sh.Clear();
			Vector3 toMoon = -air.ToSun;
			foreach (var (way, weight) in Round)
			{
				// Clear sky is the sky model, plus night light that grows toward the horizon, plus
				// a glow around the moon's way raised to the fourth power.
				Vector3 clear = SkyModel.Sky(way, air.ToSun) * air.Power
					+ air.Night * (1f + 1.4f * (1f - way.y))
					+ air.Night * (air.MoonLit * 2f * Mathf.Pow(Mathf.Clamp01(Vector3.Dot(way, toMoon)), 4f));
				float up = Mathf.Pow(way.y, 0.55f);
				// Up = y^0.55 mixes the mood's own horizon and zenith colours, with shares that
				// vary the same way. Cover takes off up to 45%.
				Vector3 own = Vector3.Lerp(clear, Vector3.Lerp(air.OwnHorizon, air.OwnZenith, up), Mathf.Lerp(air.OwnHorizonShare, air.OwnZenithShare, up)) * (1f - 0.45f * air.Cover);
				float clouded = Mathf.Clamp01(air.Clouds * (0.55f + 0.45f * air.Cover) * (1.15f - 0.3f * way.y));
				Vector3 cloud = air.Cloud + air.CloudLit * (0.05f + 0.45f * Mathf.Pow(Mathf.Clamp01(Vector3.Dot(way, air.ToSun)), 4f));
				// WhiteInv is the balance Balance found; it starts as one.
				Vector3 light = Vector3.Scale(Vector3.Lerp(own, cloud, clouded) * air.Dim, whiteInv);
				sh.AddDirectionalLight(way, new Color(light.x, light.y, light.z), weight * Gather);
			}
			// The sky is scaled so that looking up reads `level` luminance.
			sh *= level / Mathf.Max(1e-06f, Lum(Up(sh)));
			// Each of the nine L2 coefficients is pulled toward its grey. ColourKept 1 keeps the
			// colour and 0 leaves it grey.
			for (int i = 0; i < 9; i++)
			{
				float r = sh[0, i];
				float g = sh[1, i];
				float b = sh[2, i];
				float grey = 0.2126f * r + 0.7152f * g + 0.0722f * b;
				sh[0, i] = grey + colourKept * (r - grey);
				sh[1, i] = grey + colourKept * (g - grey);
				sh[2, i] = grey + colourKept * (b - grey);
			}
			// Ground bounce is the albedo times half the direct light on the ground plus the sky's
			// up light. It is added mirrored below the horizon.
			Vector3 ground = Vector3.Scale(GroundAlbedo, lightOnGround * 0.5f + Up(sh));
			Color fromGround = new Color(ground.x, ground.y, ground.z);
			foreach (var (way, weight) in Round)
				sh.AddDirectionalLight(new Vector3(way.x, -way.y, way.z), fromGround, weight * Gather);
			// The ground adds some light to the up reading, so the level is set again.
			sh *= level / Mathf.Max(1e-06f, Lum(Up(sh)));
			return sh;
		}

		static float LevelUp(float day, float around)
		{
			// The luminance a level of light should have for this day share and dimming, from
			// night and day colours weighted 0.541 for the sky and 0.463 for the sides.
			Color skyColour = (Color.Lerp(AirSkyNight, AirSkyDay, day) * around).linear;
			Color sideColour = (Color.Lerp(AirSideNight, AirSideDay, day) * around).linear;
			return Lum(skyColour) * 0.541f + Lum(sideColour) * 0.463f;
		}

		/// <summary>Once: finds the white balance that makes the plain mood's noon white, and how bright things stand then.</summary>
		static void Balance()
		{
			// The flag is set first, so the work below runs once per process.
			if (balanced) return;
			balanced = true;
			Vellevan.Core.Mood plain = new Vellevan.Core.Mood();
			Vector3 toSun = SunAt(plain);
			Air air = AirOf(plain, toSun);
			float level = LevelUp(air.Day, air.Dim * (1f - 0.25f * air.Cover));
			Vector3 from = LightFrom(toSun);
			// Three passes each divide whiteInv by the colour seen looking up, bringing the plain
			// noon light close to neutral. The last pass records thingsAtNoon.
			for (int i = 0; i < 3; i++)
			{
				Vector3 colour = Balanced(SunColour(toSun));
				Vector3 light = colour * (SunBright / Lum(colour));
				SphericalHarmonicsL2 sh = AllRound(in air, level, 1f, light * from.y);
				Vector3 total = light * from.y + Up(sh);
				Vector3 seen = total / Lum(total);
				whiteInv = new Vector3(whiteInv.x / seen.x, whiteInv.y / seen.y, whiteInv.z / seen.z);
				if (i == 2) thingsAtNoon = Lum(ThingsRaw(sh, light));
			}
		}

		static Vector3 Balanced(Vector3 c)
		{
			// Balanced, then scaled so the brightest channel is 1.
			c = Vector3.Scale(c, whiteInv);
			return c / Mathf.Max(1e-06f, Mathf.Max(c.x, Mathf.Max(c.y, c.z)));
		}

		static Color Things(SphericalHarmonicsL2 sh, Vector3 light, float flash)
		{
			// The light on things is measured against plain noon, with the flash added as white.
			// Each channel is capped at 1.5.
			Color c = ThingsRaw(sh, light) / Mathf.Max(0.0001f, thingsAtNoon) + Color.white * flash;
			return new Color(Mathf.Min(c.r, 1.5f), Mathf.Min(c.g, 1.5f), Mathf.Min(c.b, 1.5f), 1f);
		}

		static Color ThingsRaw(SphericalHarmonicsL2 sh, Vector3 light) => AirRaw(sh) + new Color(light.x, light.y, light.z) * 0.45f;

		static Color AirRaw(SphericalHarmonicsL2 sh)
		{
			sh.Evaluate(thingWays, thingLight);
			// The weights are 0.4 for up and 0.15 for each of four sides, 1.0 in all.
			return thingLight[0] * 0.4f + (thingLight[1] + thingLight[2] + thingLight[3] + thingLight[4]) * 0.15f;
		}

		/// <summary>
		/// Exposure is 1 with the sun low and falls to 0.6 once the sun's y reaches 0.45.
		/// </summary>
		public static float Exposure(float sunUp) => Mathf.Lerp(1f, 0.6f, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.06f, 0.45f, sunUp)));

		static Vector3 Linear(int rgb)
		{
			Color c = Rgb(rgb).linear;
			return new Vector3(c.r, c.g, c.b);
		}

		static float Grey(Vector3 c) => 0.3f * c.x + 0.55f * c.y + 0.15f * c.z;

		static Vector4 Vec4(Vector3 v, float w) => new Vector4(v.x, v.y, v.z, w);

		/// <summary>The sky's own colour, half taken, as a tint for the light.</summary>
		static Vector3 Tint(Vellevan.Core.Mood m)
		{
			// With no own colours, the tint is white. Otherwise the horizon colour is used first
			// and the sky colour if there is none.
			if (m.Horizon < 0 && m.Sky < 0) return Vector3.one;
			Vector3 own = Linear(m.Horizon >= 0 ? m.Horizon : m.Sky);
			float share = Mathf.Clamp01(m.Horizon >= 0 ? m.HorizonOwn : m.SkyOwn);
			float most = Mathf.Max(own.x, Mathf.Max(own.y, own.z), 0.001f);
			// A share of 1 moves only halfway to the own colour, normalised to its brightest
			// channel.
			return Vector3.Lerp(Vector3.one, own / most, 0.5f * share);
		}

		/// <summary>How far the clouds have drifted after a mood's seconds.</summary>
		static UnityEngine.Vector2 DriftAfter(Vellevan.Core.Mood m, float seconds)
		{
			// The wind vector toward downwind times 0.016 per second, plus a steady 0.0018 per
			// second along +x. A wind of 10 for 100 s gives 16 downwind plus 0.18 in x.
			UnityEngine.Vector3 way = UnityEngine.Quaternion.Euler(0f, m.WindFrom + 180f, 0f) * UnityEngine.Vector3.forward * m.Wind;
			return new Vector2(way.x, way.z) * (seconds * 0.016f) + new Vector2(seconds * 0.0018f, 0f);
		}

		/// <summary>A number in [0, 1) hashed from `n`.</summary>
		public static float Chance(int n)
		{
			// Multiply and xor-shift mixing. The low 24 bits are divided by 2^24, so the result is
			// below 1.
			uint h = (uint)n * 0x9E3779B1u;
			h = (h ^ h >> 16) * 0x7FEB352Du;
			h = (h ^ h >> 15) * 0x846CA68Bu;
			return ((h ^ h >> 16) & 16777215u) / 16777216f;
		}

		/// <summary>Strikes once in each span of the mood's `Lightning` seconds of server time, at a hashed moment and from a hashed way.</summary>
		void Lightning(GameClient client, float dt)
		{
			Flash = Mathf.Max(0f, Flash - dt * (Flash > 0.5f ? 4f : 1.1f));
			float every = Shown.Lightning;
			// Without a client, without lightning or without a tick rate, the slot is dropped so
			// the next storm works its slot out afresh.
			if (client == null || every <= 0f || client.TickRate <= 0)
			{
				flashSlot = -1;
				return;
			}
			double now = (double)client.ServerTick / client.TickRate;
			int slot = (int)(now / every);
			// One strike per slot, at a hashed point in its first 80%. With every 30 s, slot 4 and
			// chance 0.5, it strikes at 4.4 × 30 = 132 s.
			double strikes = (slot + Chance(slot) * 0.8) * every;
			if (slot != flashSlot)
			{
				flashSlot = slot;
				// A slot entered more than 0.25 s after its strike time, such as on joining, is
				// skipped rather than flashing late.
				flashed = now > strikes + 0.25;
			}
			if (!flashed && now >= strikes)
			{
				flashed = true;
				Flash = 1f;
				Flashes++;
				// The strike comes from 12–40° above level, at any bearing, with each drawn from
				// its own hash of the slot.
				FlashWay = (Quaternion.Euler(-(12f + Chance(slot * 5 + 1) * 28f), Chance(slot * 7 + 3) * 360f, 0f) * Vector3.forward).normalized;
			}
		}

		/// <summary>How wet and how white the ground stands since the room's mood began.</summary>
		void Ground(GameClient client)
		{
			if (client != null && client.Mood != null && client.TickRate > 0)
			{
				// Seconds since the room's mood began. 1200 ticks at 20 a second is 60 s, and a
				// server clock behind MoodTick counts as 0.
				double seconds = client.ServerTick >= client.MoodTick ? (double)(client.ServerTick - client.MoodTick) / client.TickRate : 0d;
				// This uses the room's mood rather than the blended Shown, so fades do not change
				// wetness.
				Wet = Vellevan.Core.Weathering.Wet(client.Mood, seconds);
				White = Vellevan.Core.Weathering.White(client.Mood, seconds);
				return;
			}
			Wet = White = 0f;
		}

		/// <summary>The mood as it is painted now.</summary>
		public Vellevan.Core.Mood Shown { get; private set; } = new Vellevan.Core.Mood();

		public float Daylight { get; private set; } = 1f;

		/// <summary>The way from the scene into the sun this moment.</summary>
		public UnityEngine.Vector3 ToSun { get; private set; } = Vector3.up;

		/// <summary>The way the lightning comes from this moment.</summary>
		public UnityEngine.Vector3 FlashWay { get; private set; } = HeldFlashWay;

		/// <summary>What the screen was walking from when the last fade began.</summary>
		Vellevan.Core.Mood from = new Vellevan.Core.Mood();

		/// <summary>The zone whose air the eye was in last (-1 none).</summary>
		int airWas = -1;
		/// <summary>
		/// -1 means no slot is known, so the next strike check works its slot out again.
		/// </summary>
		int flashSlot = -1;
		float underSee = -1f;

		public Color OnThings { get; private set; } = Color.white;

		public float OwnLight { get; private set; } = 1f;

		/// <summary>The way the lightning comes from while a mood is held.</summary>
		public static readonly Vector3 HeldFlashWay = (Quaternion.Euler(-18f, 40f, 0f) * Vector3.forward).normalized;

		/// <summary>
		/// Every edit in LateUpdate, LandsAir and UnderLiquid works on a clone or a blend, so this
		/// shared instance is not changed.
		/// </summary>
		static readonly Vellevan.Core.Mood Clear = new Vellevan.Core.Mood();

		static readonly int SwayId = Shader.PropertyToID("_VellevanSway");
		/// <summary>
		/// The unit noon and level onwards ways for the usual sun path.
		/// </summary>
		static readonly Vector3 Noon = new Vector3(-0.589f, 0.719f, -0.368f).normalized;
		static readonly Vector3 Onwards = new Vector3(-0.53f, 0f, 0.848f).normalized;
		static readonly Color AirSkyDay = new Color(0.6f, 0.74f, 0.98f);
		static readonly Color AirSideDay = new Color(0.62f, 0.68f, 0.72f);
		static readonly Color AirSkyNight = new Color(0.11f, 0.14f, 0.26f);
		static readonly Color AirSideNight = new Color(0.08f, 0.1f, 0.18f);
		static readonly Color MoonWas = new Color(0.55f, 0.65f, 1f);
		static readonly Color MoonLight = new Color(0.68f, 0.75f, 0.95f);
		static readonly Vector3 GroundAlbedo = new Vector3(0.18f, 0.2f, 0.1f);
		static readonly Vector3 NightSky = new Vector3(0.0035f, 0.006f, 0.018f);
		static readonly Vector3 MoonDisc = new Vector3(0.92f, 0.95f, 1.02f);
		static readonly Vector3 MoonOnClouds = new Vector3(0.045f, 0.052f, 0.075f);

		static readonly int DaylightId = Shader.PropertyToID("_VellevanDaylight");
		static readonly int OwnLightId = Shader.PropertyToID("_VellevanOwnLight");
		static readonly int ThingsLightId = Shader.PropertyToID("_VellevanThingsLight");
		static readonly int AirLightId = Shader.PropertyToID("_VellevanAirLight");
		static readonly int AirLutId = Shader.PropertyToID("_VellevanAirLut");
		static readonly int AirSunId = Shader.PropertyToID("_VellevanAirSun");
		static readonly int AirNightId = Shader.PropertyToID("_VellevanAirNight");
		static readonly int AirZenithId = Shader.PropertyToID("_VellevanAirZenith");
		static readonly int AirHorizonId = Shader.PropertyToID("_VellevanAirHorizon");
		static readonly int AirCloudId = Shader.PropertyToID("_VellevanAirCloud");
		static readonly int HazeColourId = Shader.PropertyToID("_VellevanHazeColour");
		static readonly int HazeId = Shader.PropertyToID("_VellevanHaze");
		static readonly int HazeLookId = Shader.PropertyToID("_VellevanHazeLook");
		static readonly int SoftDarkId = Shader.PropertyToID("_VellevanSoftDark");
		static readonly int CloudNoiseId = Shader.PropertyToID("_VellevanCloudNoise");
		static readonly int CloudsId = Shader.PropertyToID("_VellevanClouds");
		static readonly int CloudDriftId = Shader.PropertyToID("_VellevanCloudDrift");
		static readonly int CloudSeedsId = Shader.PropertyToID("_VellevanCloudSeeds");
		static readonly int CloudSunId = Shader.PropertyToID("_VellevanCloudSun");
		static readonly int ReliefId = Shader.PropertyToID("_VellevanRelief");
		static readonly int SheenId = Shader.PropertyToID("_VellevanSheen");
		static readonly int SkyAboveId = Shader.PropertyToID("_VellevanSkyAbove");
		static readonly int IndoorsId = Shader.PropertyToID("_VellevanIndoors");
		static readonly int WetId = Shader.PropertyToID("_VellevanWet");
		static readonly int SkyFogId = Shader.PropertyToID("_VellevanSkyFog");
		static readonly int[] CloudLayerIds =
		{
			Shader.PropertyToID("_VellevanCloudHi0"), Shader.PropertyToID("_VellevanCloudHi1"), Shader.PropertyToID("_VellevanCloudHi2"),
			Shader.PropertyToID("_VellevanCloudLo0"), Shader.PropertyToID("_VellevanCloudLo1"), Shader.PropertyToID("_VellevanCloudLo2"),
		};
		static readonly int[] CloudLayerWasIds =
		{
			Shader.PropertyToID("_VellevanCloudHiWas0"), Shader.PropertyToID("_VellevanCloudHiWas1"), Shader.PropertyToID("_VellevanCloudHiWas2"),
			Shader.PropertyToID("_VellevanCloudLoWas0"), Shader.PropertyToID("_VellevanCloudLoWas1"), Shader.PropertyToID("_VellevanCloudLoWas2"),
		};

		static readonly Vector3[] sideWays = { Vector3.forward, Vector3.right, Vector3.back, Vector3.left };
		static readonly Color[] sideLight = new Color[4];
		static readonly (Vector3, float)[] Round = Ways();
		static readonly Vector3[] upOnly = { Vector3.up };
		static readonly Color[] evaluated = new Color[1];
		/// <summary>
		/// Starts as one; Balance refines it once.
		/// </summary>
		static Vector3 whiteInv = Vector3.one;
		/// <summary>
		/// The luminance of things at plain noon, which Things divides by so that noon reads as 1.
		/// </summary>
		static float thingsAtNoon = 1f;
		static readonly Vector3[] thingWays = { Vector3.up, Vector3.forward, Vector3.right, Vector3.back, Vector3.left };
		static readonly Color[] thingLight = new Color[5];

		/// <summary>The sky worked out for a mood and a sun.</summary>
		struct Air
		{
			public Vector3 ToSun;
			public Vector3 Night;
			public Vector3 Zenith;
			public Vector3 Horizon;
			public Vector3 OwnZenith;
			public Vector3 OwnHorizon;
			public Vector3 SeenZenith;
			public Vector3 SeenHorizon;
			public Vector3 CloudBase;
			public Vector3 Tint;
			public Vector3 Cloud;
			public Vector3 CloudLit;
			/// <summary>
			/// Day runs from 0 at night to 1 in daylight; Cover is cloud beyond the usual amount,
			/// squared; Dim is what Dark leaves.
			/// </summary>
			public float Day;
			public float Cover;
			public float Dim;
			public float MoonUp;
			public float MoonLit;
			public float Exposure;
			public float Power;
			public float OwnZenithShare;
			public float OwnHorizonShare;
			public float Clouds;
		}
	}
}
