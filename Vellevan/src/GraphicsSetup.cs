using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Vellevan
{
    /// <summary>
    /// Sets the game window's mode and size, the render scale, and the picture settings the player chose:
    /// v-sync, the frame cap, shadows and screen-space ambient occlusion. <see cref="Restore"/> gives back what was changed.
    /// </summary>
    public static class GraphicsSetup
    {
        /// <summary>The screen height, in lines, up to which the picture is drawn at full scale.</summary>
        public const int MostLines = 1440;

        /// <summary>The smallest screen size offered.</summary>
        public const int SmallestWidth = 1280;
        public const int SmallestHeight = 720;

        /// <summary>
        /// The render scale for a screen this many lines tall: 1.0 up to <see cref="MostLines"/>, less on taller
        /// screens, clamped to [0.5, 1.0]. Always 1.0 with full resolution asked for or an unknown height.
        /// </summary>
        public static float ScaleFor(int lines, bool fullResolution)
        {
            if (fullResolution || lines <= 0) return 1f;
            // 1440 lines give 1.0, 2160 lines give 1440/2160 ≈ 0.667, and 2880 lines or more stop
            // at the 0.5 floor.
            return Mathf.Clamp(MostLines / (float)lines, 0.5f, 1f);
        }

        /// <summary>The render scale the last change of screen height set.</summary>
        public static float Scale { get; private set; } = 1f;

        /// <summary>How big the screen is being drawn right now, e.g. "1280 x 720".</summary>
        public static string Drawn => $"{Mathf.RoundToInt(Screen.width * Scale)} x {Mathf.RoundToInt(Screen.height * Scale)}";

        /// <summary>
        /// Starting at -1, no real height or settings version matches these, so the first call to
        /// Apply always does the work.
        /// </summary>
        private static int appliedHeight = -1;
        private static int appliedVersion = -1;
        /// <summary>
        /// Starting far in the past lets NoticeScreen act at once when no change has been made here
        /// yet.
        /// </summary>
        private static float screenChangedAt = -10f;

        /// <summary>Whether the command line holds this flag.</summary>
        private static bool Flag(string flag)
            => Array.IndexOf(Environment.GetCommandLineArgs(), flag) >= 0;

        /// <summary>Set the screen, the picture settings and the render scale. Call each frame.</summary>
        public static void Apply(Camera eye)
        {
            // Comparing against the settings version means the screen and look strings are rebuilt
            // only after something in the settings changed, not every frame.
            if (Settings.Version != appliedVersion)
            {
                appliedVersion = Settings.Version;

                // The screen mode and its size: only when they changed.
                string screen = $"{Settings.FullScreen}|{Settings.Resolution}";
                // While pictures are being taken the screen is left as it is, and appliedScreen
                // stays unchanged, so the change is made once that ends.
                if (screen != appliedScreen && !Settings.ForPictures)
                {
                    // A null appliedScreen marks the first pass, when ApplyScreen may leave the
                    // screen alone.
                    bool atStart = appliedScreen == null;
                    appliedScreen = screen;
                    ApplyScreen(atStart);
                }

                // The look: again whenever a setting or the camera changed.
                string look = $"{Settings.VSync}|{Settings.FrameLimit}|{Settings.Shadows}|{Settings.SoftDarkening}|"
                            + (eye ? eye.GetInstanceID() : 0);
                if (look != appliedLook)
                {
                    appliedLook = look;
                    ApplyLook(eye);
                }
            }
            else if (eye && eye.GetInstanceID() != shadowsFor)
            {
                // With the look string and the version cleared, the next frame runs the whole look
                // again against the new camera's instance id.
                appliedLook = null;    // a reload built a new eye: put the picture on it again
                appliedVersion = -1;
            }
            // The render scale follows the real screen height, so a resize from outside the
            // settings still changes it.
            if (Screen.height != appliedHeight)
            {
                appliedHeight = Screen.height;
                Scale = ScaleFor(Screen.height, Flag("-fullres"));
                // In the editor the asset is a shared project file, so its render scale is left
                // alone and only Scale changes.
                if (!Application.isEditor && GraphicsSettings.currentRenderPipeline is UniversalRenderPipelineAsset asset)
                {
                    // This has to come before the write, so that Restore gets back the asset's
                    // value from before any change.
                    Remember(asset);
                    asset.renderScale = Scale;
                }
            }
            // This runs every frame, even with nothing changed, to catch a switch of mode made
            // from outside the game.
            NoticeScreen();
        }

        /// <summary>
        /// Put the screen in the chosen mode and size. At start, with no size chosen and the mode already right, the screen is left alone.
        /// </summary>
        private static void ApplyScreen(bool atStart)
        {
            FullScreenMode mode = Settings.FullScreen ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed;
            Vector2Int? chosen = Chosen;
            // The first pass with no size chosen and the mode already right skips the switch, so
            // the game does not flicker at start.
            if (chosen == null && atStart && Screen.fullScreenMode == mode) return;
            // This opens the two-second window in which NoticeScreen does not treat this switch as
            // the player's own.
            screenChangedAt = Time.unscaledTime;
            if (ScreenHook != null)
            {
                // Where no size is chosen the hook gets 0 by 0.
                ScreenHook(chosen?.x ?? 0, chosen?.y ?? 0, mode);
                return;
            }
            // A chosen size sets mode and size together, while with no size only the mode changes
            // and the current size stays.
            if (chosen.HasValue) Screen.SetResolution(chosen.Value.x, chosen.Value.y, mode);
            else Screen.fullScreenMode = mode;
        }

        /// <summary>Stands in for changing the screen, under the tests.</summary>
        public static Action<int, int, FullScreenMode> ScreenHook;

        /// <summary>
        /// When the player switches between window and fullscreen by other means, save that as the setting,
        /// once the last change made here has had time to settle.
        /// </summary>
        private static void NoticeScreen()
        {
            if (Application.isEditor || Application.isBatchMode || Settings.ForPictures || ScreenHook != null
                || Time.unscaledTime - screenChangedAt < 2f) return;

            // Any mode that is not Windowed counts as fullscreen, exclusive mode included.
            bool fullNow = Screen.fullScreenMode != FullScreenMode.Windowed;
            if (fullNow == Settings.FullScreen) return;
            Settings.FullScreen = fullNow;
            // Setting appliedScreen to the new value keeps Apply from pushing the mode it just
            // read back onto the screen.
            appliedScreen = $"{Settings.FullScreen}|{Settings.Resolution}";
        }

        /// <summary>Put the picture the way the player chose: v-sync, the frame cap, the shadows and the soft darkening.</summary>
        private static void ApplyLook(Camera eye)
        {
            // -novsync overrides the setting and also lifts the frame cap below.
            bool dead = Flag("-novsync");
            bool sync = Settings.VSync && !dead;
            // With null only the quality settings are remembered, since the asset is taken
            // separately below.
            Remember(null);                    // the quality settings, once
            QualitySettings.vSyncCount = sync ? 1 : 0;

            // No frame cap with v-sync on, with -novsync, or with no limit set.
            Application.targetFrameRate = sync || dead || Settings.FrameLimit == 0 ? -1 : Settings.FrameLimit;

            Settings.ShadowLook look = Settings.Shadows;

            // Whether the eye draws shadows at all.
            if (eye)
            {
                shadowsFor = eye.GetInstanceID();
                var data = eye.GetUniversalAdditionalCameraData();
                if (data) data.renderShadows = look != Settings.ShadowLook.Off;
            }
            if (GraphicsSettings.currentRenderPipeline is UniversalRenderPipelineAsset urp)
            {
                Remember(urp);

                bool simple = look == Settings.ShadowLook.Simple;
                // Simple shadows never reach farther than the asset's own distance, only less far:
                // with 120 remembered the distance becomes 60.
                urp.shadowDistance = simple ? Mathf.Min(SimpleShadowDistance, distanceWas) : distanceWas;
                // Other modes go back to the remembered values, so switching from Simple to Full
                // gives back the asset's distance and cascades.
                urp.shadowCascadeCount = simple ? 1 : cascadesWas;   // one map, one draw
            }

            // The light's own setting, remembered once so switching any way goes back clean.
            if (!sun)
            {
                // RenderSettings.sun is read only while no sun is held, so its own shadow setting
                // is taken once, before any change.
                sun = RenderSettings.sun;
                if (sun) sunWas = sun.shadows;
            }
            // A sun with no shadows to begin with is never changed, so Simple does not switch hard
            // shadows on.
            if (sun && sunWas != LightShadows.None)
                sun.shadows = look == Settings.ShadowLook.Simple ? LightShadows.Hard : sunWas;
            SoftDarkening(Settings.SoftDarkening);
        }

        /// <summary>The farthest shadow distance for simple shadows.</summary>
        public const float SimpleShadowDistance = 60f;

        /// <summary>
        /// Switch the renderers' screen-space ambient occlusion on or off.
        /// The renderer's setting for it is remembered for <see cref="Restore"/>.
        /// </summary>
        public static void SoftDarkening(bool on)
        {
            if (!(GraphicsSettings.currentRenderPipeline is UniversalRenderPipelineAsset urp)) return;
            foreach (ScriptableRendererData data in urp.rendererDataList)
            {
                if (data == null) continue;
                foreach (ScriptableRendererFeature feature in data.rendererFeatures)
                {
                    if (feature is ScreenSpaceAmbientOcclusion)
                    {
                        // Only the first state seen for each feature is kept, so repeated calls
                        // never overwrite what Restore gives back.
                        if (!softWas.Exists(f => f.feature == feature)) softWas.Add((feature, feature.isActive));
                        feature.SetActive(on);
                    }
                }
            }
        }

        /// <summary>Whether any renderer's screen-space ambient occlusion is on right now — what <see cref="SoftDarkening"/> set.</summary>
        public static bool SoftDarkeningNow
        {
            get
            {
                if (!(GraphicsSettings.currentRenderPipeline is UniversalRenderPipelineAsset urp)) return false;
                foreach (ScriptableRendererData data in urp.rendererDataList)
                {
                    if (data == null) continue;
                    foreach (ScriptableRendererFeature feature in data.rendererFeatures)
                        if (feature is ScreenSpaceAmbientOcclusion && feature.isActive) return true;
                }
                return false;
            }
        }

        /// <summary>
        /// The shadow settings as they stand right now: whether the eye draws them, the asset's distance and cascades, and the sun's shadows.
        /// </summary>
        public static (bool eye, float distance, int cascades, LightShadows sun) ShadowsNow(Camera eye)
        {
            // With no camera or no extra data, the eye counts as drawing no shadows.
            UniversalAdditionalCameraData data = eye ? eye.GetUniversalAdditionalCameraData() : null;
            var urp = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
            return (data != null && data.renderShadows,
                    urp ? urp.shadowDistance : 0f,
                    urp ? urp.shadowCascadeCount : 0,
                    RenderSettings.sun ? RenderSettings.sun.shadows : LightShadows.None);
        }

        /// <summary>Remember the quality settings and the asset's own values, once.</summary>
        private static void Remember(UniversalRenderPipelineAsset urp)
        {
            // Quality and asset values are remembered apart, because ApplyLook can run where no
            // URP asset is set.
            if (!rememberedQuality)
            {
                rememberedQuality = true;
                vsyncWas = QualitySettings.vSyncCount;
            }
            if (urp == null || remembered) return;
            remembered = true;
            scaleWas = urp.renderScale;
            distanceWas = urp.shadowDistance;
            cascadesWas = urp.shadowCascadeCount;
        }
        /// <summary>
        /// These defaults apply only if Restore runs before anything was remembered; the remembered
        /// flag keeps them from being written in that case.
        /// </summary>
        private static float scaleWas = 1f, distanceWas = 120f;
        private static int cascadesWas = 4;

        /// <summary>
        /// Give back what was changed: in the editor, the asset's values, v-sync, the frame cap and the ambient occlusion; everywhere, the sun's shadows.
        /// </summary>
        public static void Restore()
        {
            // Outside the editor, asset and quality changes are not kept between runs, so only the
            // sun and the cached state are reset.
            if (Application.isEditor)
            {
                if (remembered && GraphicsSettings.currentRenderPipeline is UniversalRenderPipelineAsset urp)
                {
                    urp.renderScale = scaleWas;
                    urp.shadowDistance = distanceWas;
                    urp.shadowCascadeCount = cascadesWas;
                }
                if (rememberedQuality) QualitySettings.vSyncCount = vsyncWas;
                Application.targetFrameRate = -1;
                // Clearing the flags lets the next play session remember fresh values.
                remembered = rememberedQuality = false;
                foreach (var (feature, was) in softWas)
                    if (feature) feature.SetActive(was);
                softWas.Clear();
            }
            if (sun) sun.shadows = sunWas;
            sun = null;
            // Clearing the cached keys makes the next Apply set everything again from the start.
            appliedHeight = appliedVersion = -1;
            appliedLook = null;
            appliedScreen = null;
            shadowsFor = 0;
            Scale = 1f;
        }

        static string appliedScreen, appliedLook;
        static int shadowsFor;
        static Light sun;
        static LightShadows sunWas;
        static bool remembered, rememberedQuality;
        static int vsyncWas;

        private static readonly List<(ScriptableRendererFeature feature, bool was)> softWas = new List<(ScriptableRendererFeature, bool)>();

        /// <summary>Stands in for the screen sizes the display reports, under the tests.</summary>
        public static Func<IEnumerable<Vector2Int>> ScreenSizesHook;

        /// <summary>
        /// The screen sizes offered, biggest first: the screen's own size, then every reported size no smaller than the smallest,
        /// no bigger than the screen, and of about the screen's shape.
        /// </summary>
        public static List<Vector2Int> Offered()
        {
            Vector2Int own = OwnSize;
            var offered = new List<Vector2Int> { own };
            IEnumerable<Vector2Int> all = ScreenSizesHook != null ? ScreenSizesHook() : ScreenSizes();
            // A screen with no known height is taken to be 16:9.
            float same = own.y > 0 ? own.x / (float)own.y : 16f / 9f;
            foreach (Vector2Int size in all)
                if (size.x >= SmallestWidth && size.y >= SmallestHeight && size.x <= own.x && size.y <= own.y
                    && Mathf.Abs(size.x / (float)size.y - same) <= same * 0.03f && !offered.Contains(size))
                    offered.Add(size);
            // Sorted by area, largest first, so the screen's own size ends up ahead of any smaller
            // one.
            offered.Sort((a, b) => (b.x * b.y).CompareTo(a.x * a.y));
            return offered;
        }

        /// <summary>A screen size as text, e.g. "1920x1080".</summary>
        public static string Text(Vector2Int size) => $"{size.x}x{size.y}";

        /// <summary>The screen size <see cref="Text"/> wrote; false where the text names none.</summary>
        public static bool TryParse(string text, out Vector2Int size)
        {
            size = default;
            if (string.IsNullOrEmpty(text)) return false;
            string[] part = text.Split('x');
            // Each side must be a whole positive number: "1920x1080" passes, while "1920x",
            // "0x720" or "a x b" fail.
            if (part.Length != 2 || !int.TryParse(part[0], out int w) || !int.TryParse(part[1], out int h) || w <= 0 || h <= 0) return false;
            size = new Vector2Int(w, h);
            return true;
        }

        /// <summary>The size the settings name: that size where it is offered, the screen's own size where not; null where they name none.</summary>
        public static Vector2Int? Chosen
            => TryParse(Settings.Resolution, out Vector2Int size) ? Offered().Contains(size) ? size : OwnSize : (Vector2Int?)null;

        /// <summary>Stands in for the screen's own size, under the tests.</summary>
        public static Func<Vector2Int> OwnSizeHook;

        /// <summary>The screen's own size: the bigger of the window's display and the current resolution.</summary>
        public static Vector2Int OwnSize
        {
            get
            {
                if (OwnSizeHook != null) return OwnSizeHook();
                DisplayInfo here = Screen.mainWindowDisplayInfo;
                Resolution now = Screen.currentResolution;
                var inWindow = new Vector2Int(here.width, here.height);
                var inFullscreen = new Vector2Int(now.width, now.height);
                // The products are taken as long, so large sizes cannot overflow int.
                return (long)inWindow.x * inWindow.y >= (long)inFullscreen.x * inFullscreen.y ? inWindow : inFullscreen;
            }
        }

        private static IEnumerable<Vector2Int> ScreenSizes()
        {
            foreach (Resolution resolution in Screen.resolutions) yield return new Vector2Int(resolution.width, resolution.height);
        }
    }
}
