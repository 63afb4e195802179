using System.Collections.Generic;

namespace Vellevan
{
    // Player preferences.  These persist across launches through PlayerPrefs and apply
    // to the running client as they change.
    public static class Settings
    {
        // When set, every change stays in memory only and nothing is written to
        // PlayerPrefs; the visual settings read as fixed values so that every
        // picture run looks the same.
        static bool forPictures;

        public static bool ForPictures
        {
            get => forPictures;
            set
            {
                // Flipping the mode bumps Version even though no stored value changes, because the
                // visual getters below answer differently in a picture run.
                if (forPictures == value) return;
                forPictures = value; Version++;
            }
        }
        public static int Version { get; private set; }

        // Field of view.
        public const int NarrowestView = 30;
        public const int WidestView = 110;
        public const int ViewStep = 5;
        public const int StartingView = 70;
        public static int FieldOfView
        {
            get => Int(FovKey, StartingView, fit: Fit);
            // The value is fitted before it is stored, so the stored number is always a step
            // inside 30-110.
            set => SetInt(FovKey, Fit(value));
        }
        // The nearest multiple of 5°, clamped.
        public static int Fit(int degrees) => Step(degrees, NarrowestView, WidestView, ViewStep);

        // Whether the world is drawn through the helmet.
        public static bool ViewEffects
        {
            get => Flag(EffectsKey, true);
            set => SetFlag(EffectsKey, value);
        }

        public static bool MountView
        {
            get => Flag(MountViewKey, true);
            set => SetFlag(MountViewKey, value);
        }

        // Whether your own body is drawn in first person.
        public static bool FirstPersonBody
        {
            get => Flag(FirstPersonBodyKey, true);
            set => SetFlag(FirstPersonBodyKey, value);
        }

        // Mouselook sensitivity.  100 is how the game has always felt.
        public const int SlowestMouse = 10;
        public const int FastestMouse = 300;
        public const int MouseStep = 5;
        public const int NormalMouse = 100;
        public static int MouseSpeed
        {
            get => Int(MouseKey, NormalMouse, fit: FitMouse);
            // Stored as the nearest multiple of 5 within 10-300; for example, 102 becomes 100.
            set => SetInt(MouseKey, FitMouse(value));
        }
        public static int FitMouse(int percent) => Step(percent, SlowestMouse, FastestMouse, MouseStep);

        // Whether looking up means looking down.
        public static bool InvertMouse
        {
            get => Flag(InvertKey, false);
            set => SetFlag(InvertKey, value);
        }

        // The keys, as the player has changed them.
        public static string KeyChanges
        {
            get => Text(KeysKey, "");
            // Null is stored as empty so the stored key is kept rather than deleted.
            set => SetText(KeysKey, value ?? "");
        }

        // The level's keys, kept apart from the player's own.
        public static string LevelKeyChanges
        {
            get => Text(LevelKeysKey, "");
            // Null is stored as empty, as with the player's keys.
            set => SetText(LevelKeysKey, value ?? "");
        }

        // Window mode.  Not yet chosen, it follows the current screen mode.
        public static bool FullScreen
        {
            // The default is taken from the screen mode at the first read and then stays cached.
            // It does not follow later screen changes until the setting is forgotten.
            get => Flag(FullKey,
                       UnityEngine.Screen.fullScreenMode != UnityEngine.FullScreenMode.Windowed);
            set => SetFlag(FullKey, value);
        }

        // The chosen screen resolution; `null` means not yet chosen.
        public static string Resolution
        {
            // A null fallback means "not chosen" survives the cache as null.
            get => Text(ResolutionKey, null);
            set => SetText(ResolutionKey, value);
        }

        public enum ShadowLook { Off, Simple, Best }
        public static ShadowLook Shadows
        {
            // A run with pictures is always the Best setting.
            get => ForPictures ? ShadowLook.Best
                   : (ShadowLook)Int(ShadowsKey, (int)ShadowLook.Best,
                       (int v) => System.Math.Max(0, System.Math.Min(2, v)));
            // The value is written as its number without clamping; reads clamp it to 0-2.
            set => SetInt(ShadowsKey, (int)value);
        }

        // How many moving lights are drawn.  A run with pictures always gets Many.
        public enum LightsLook { Few, Some, Many }
        public static LightsLook MovingLights
        {
            get => ForPictures ? LightsLook.Many
                   : (LightsLook)Int(MovingLightsKey, (int)LightsLook.Some,
                       (int v) => System.Math.Max(0, System.Math.Min(2, v)));
            set => SetInt(MovingLightsKey, (int)value);
        }

        // The pair of light counts allowed at each setting.
        public static (int, int) MovingLightsBudget(LightsLook look)
        {
            // Many, and anything outside the enum, falls to the default arm.
            switch (look)
            {
                case LightsLook.Some: return (8, 8);
                case LightsLook.Few: return (4, 2);
                default: return (16, 16);
            }
        }

        // Glow (on by default).  Always on in a picture run.
        public static bool Glow
        {
            get => ForPictures || Flag(GlowKey, true);
            set => SetFlag(GlowKey, value);
        }

        // Light shafts (on by default).
        public static bool LightShafts
        {
            get => ForPictures || Flag(ShaftsKey, true);
            set => SetFlag(ShaftsKey, value);
        }

        // The sun's shadow (on by default).
        public static bool CloudShadows
        {
            get => ForPictures || Flag(CloudShadowsKey, true);
            set => SetFlag(CloudShadowsKey, value);
        }

        // Soft darkening (on by default).
        public static bool SoftDarkening
        {
            get => ForPictures || Flag(SoftDarkKey, true);
            set => SetFlag(SoftDarkKey, value);
        }

        // Surface detail (on by default).
        public static bool SurfaceDetail
        {
            get => ForPictures || Flag(SurfaceKey, true);
            set => SetFlag(SurfaceKey, value);
        }

        // Vertical sync (on by default); always off in a picture run.
        public static bool VSync
        {
            get => !ForPictures && Flag(VSyncKey, true);
            set => SetFlag(VSyncKey, value);
        }

        // Frame limit: the number of frames per second the game aims for; 0 is no
        // limit.  The default is 120.
        public const int StartingFrameLimit = 120;
        public static readonly int[] FrameLimits = new int[] { 30, 60, 120, 0 };
        public static int FrameLimit
        {
            get => Int(LimitKey, StartingFrameLimit, FitLimit);
            set => SetInt(LimitKey, FitLimit(value));
        }
        /// <summary>
        /// Only listed values are kept. An unlisted one such as 144 becomes 120, while 0 is valid
        /// and means no limit.
        /// </summary>
        static int FitLimit(int v) =>
            System.Array.IndexOf(FrameLimits, v) < 0 ? StartingFrameLimit : v;

        // How far a player can see, one of the distances offered.
        public const int StartingViewDistance = 192;
        public static readonly int[] ViewDistances = new int[]{ 128, 192, 256, 384 };
        public static int ViewDistance
        {
            get => Int(DistanceKey, StartingViewDistance, FitDistance);
            set => SetInt(DistanceKey, FitDistance(value));
        }
        /// <summary>
        /// An unlisted distance such as 200 becomes 192 rather than the nearest listed one.
        /// </summary>
        static int FitDistance(int v) =>
            System.Array.IndexOf(ViewDistances, v) < 0 ? StartingViewDistance : v;

        public enum EffectDetail { Low, Medium, High }
        public static EffectDetail EffectsDetail
        {
            get => ForPictures ? EffectDetail.High
                   : (EffectDetail)Int(DetailKey, (int)EffectDetail.High,
                       (int v) => System.Math.Max(0, System.Math.Min(2, v)));
            set => SetInt(DetailKey, (int)value);
        }

        // Whether the letters over the buttons are drawn - an aid, not a control.
        public static bool ShowNumbers
        {
            get => Flag(NumbersKey, true);
            set => SetFlag(NumbersKey, value);
        }

        public static bool MinimapTurns
        {
            get => Flag(MinimapKey, false);
            set => SetFlag(MinimapKey, value);
        }

        // Volume 0-100.  A picture run is silent.
        public const int Loudest = 100;
        public const int StartingMusic = 70;
        public static int VolumeAll
        {
            // The picture run reads as silent, but the setter still records the player's level
            // underneath.
            get => ForPictures ? 0
                   : Int(AllKey, 100, fit: FitVolume);
            set => SetInt(AllKey, FitVolume(value));
        }
        public static int VolumeSounds
        {
            get => Int(SoundsKey, 100, fit: FitVolume);
            set => SetInt(SoundsKey, FitVolume(value));
        }
        public static int VolumeBackground
        {
            get => Int(BackgroundKey, 100, fit: FitVolume);
            set => SetInt(BackgroundKey, FitVolume(value));
        }
        public static int VolumeMusic
        {
            get => Int(MusicKey, 70, fit: FitVolume);
            set => SetInt(MusicKey, FitVolume(value));
        }
        /// <summary>
        /// Clamps without stepping, so any value from 0 to 100 is kept as is.
        /// </summary>
        static int FitVolume(int v) => System.Math.Max(0, System.Math.Min(100, v));

        // The agent in use: "codex", or "claude" for anything else.
        public static string Agent
        {
            // Any stored text other than the first name reads as the second, so an unknown stored
            // value never escapes.
            get => Text(AgentKey, "claude") == "codex"
                ? "codex" : "claude";
            // Writes are normalised the same way, so only the two names are ever stored.
            set => SetText(AgentKey, value == "codex" ? "codex" : "claude");
        }

        // Round to the nearest step within the range (nearest, not truncated).
        static int Step(int value, int low, int high, int step) =>
            System.Math.Max(low, System.Math.Min(high,
                (int)System.Math.Round(value / (double)step, System.MidpointRounding.AwayFromZero) * step));

        const string FovKey = "fov";
        const string EffectsKey = "view-effects";
        const string MountViewKey = "mount-view";
        const string FirstPersonBodyKey = "first-person-body";
        const string MouseKey = "mouse-speed";
        const string InvertKey = "mouse-invert";
        const string KeysKey = "keys";
        const string LevelKeysKey = "level-keys";
        const string FullKey = "full-screen";
        const string ResolutionKey = "resolution";
        const string ShadowsKey = "shadows";
        const string VSyncKey = "vsync";
        const string LimitKey = "frame-limit";
        const string NumbersKey = "show-numbers";
        const string MinimapKey = "minimap-turns";
        const string AllKey = "volume-all";
        const string SoundsKey = "volume-sounds";
        const string BackgroundKey = "volume-background";
        const string MusicKey = "volume-music";
        const string AgentKey = "agent";
        const string GlowKey = "glow";
        const string ShaftsKey = "light-shafts";
        const string MovingLightsKey = "moving-lights";
        const string CloudShadowsKey = "cloud-shadows";
        const string SoftDarkKey = "soft-darkening";
        const string SurfaceKey = "surface-detail";
        const string DistanceKey = "view-distance";
        const string DetailKey = "effects-detail";

        // Reads and writes go through PlayerPrefs - except inside a picture run,
        // where they stay in memory only (see ForPictures).
        static readonly Dictionary<string, int> ints = new Dictionary<string, int>();
        static readonly Dictionary<string, bool> flags = new Dictionary<string, bool>();
        static readonly Dictionary<string, string> texts = new Dictionary<string, string>();

        static int Int(string name, int fallback, System.Func<int, int> fit)
        {
            // Caches and PlayerPrefs are keyed by the id from Profile.Key, not the bare name.
            string id = Profile.Key(name);
            // The first read of each id is cached, so PlayerPrefs is read at most once per id
            // until Forget removes it. Only a stored value goes through fit; the fallback is
            // cached as given.
            if (!ints.TryGetValue(id, out int v))
                ints[id] = v = UnityEngine.PlayerPrefs.HasKey(id)
                    ? fit(UnityEngine.PlayerPrefs.GetInt(id)) : fallback;
            return v;
        }

        static void SetInt(string name, int value)
        {
            string id = Profile.Key(name);
            // A value equal to the cached one is skipped only if PlayerPrefs already holds the
            // key, so explicitly choosing a default still writes it and makes it persist.
            if (ints.TryGetValue(id, out int old) && old == value
                && UnityEngine.PlayerPrefs.HasKey(id)) return;
            ints[id] = value;
            if (!ForPictures) UnityEngine.PlayerPrefs.SetInt(id, value);
            Saved();
        }

        static bool Flag(string name, bool fallback)
        {
            string id = Profile.Key(name);
            if (!flags.TryGetValue(id, out bool v))
                flags[id] = v = UnityEngine.PlayerPrefs.HasKey(id)
                    ? UnityEngine.PlayerPrefs.GetInt(id) != 0 : fallback;
            return v;
        }

        static void SetFlag(string name, bool value)
        {
            string id = Profile.Key(name);
            if (flags.TryGetValue(id, out bool old) && old == value
                && UnityEngine.PlayerPrefs.HasKey(id)) return;
            flags[id] = value;
            if (!ForPictures) UnityEngine.PlayerPrefs.SetInt(id, value ? 1 : 0);
            Saved();
        }

        static string Text(string name, string fallback)
        {
            string id = Profile.Key(name);
            if (!texts.TryGetValue(id, out string v))
                texts[id] = v = UnityEngine.PlayerPrefs.HasKey(id)
                    ? UnityEngine.PlayerPrefs.GetString(id) : fallback;
            return v;
        }

        static void SetText(string name, string value)
        {
            string id = Profile.Key(name);
            // There is no early return for an unchanged value here, so every set saves and bumps
            // Version.
            texts[id] = value;
            if (!ForPictures)
            {
                // Null removes the stored key, so the next fresh read returns the getter's
                // fallback.
                if (value == null)
                    UnityEngine.PlayerPrefs.DeleteKey(id);
                else
                    UnityEngine.PlayerPrefs.SetString(id, value);
            }
            Saved();
        }

        // A changed setting is saved and bumps Version so anything shown from the
        // settings can be redone.
        static void Saved()
        {
            // In a picture run nothing is flushed, but Version still moves so displays refresh.
            if (!ForPictures) UnityEngine.PlayerPrefs.Save();
            Version++;
        }

        static void Forget(string name)
        {
            // The id is removed from all three caches because the kind of the setting is not known
            // here. The next read reloads from PlayerPrefs or falls back to the default.
            string id = Profile.Key(name);
            // In a picture run only the in-memory copy is dropped, so the stored value comes back
            // on the next read.
            if (!ForPictures) UnityEngine.PlayerPrefs.DeleteKey(id);
            ints.Remove(id);
            flags.Remove(id);
            texts.Remove(id);
        }

        // Every setting but the field of view and the level's keys.
        static readonly string[] Others = new string[] { EffectsKey, MountViewKey, FirstPersonBodyKey, MouseKey, InvertKey, KeysKey, FullKey, ResolutionKey,
            ShadowsKey, VSyncKey, LimitKey, NumbersKey, AllKey,
            SoundsKey, BackgroundKey, MusicKey, AgentKey,
            GlowKey, ShaftsKey, MovingLightsKey, CloudShadowsKey, SoftDarkKey, SurfaceKey, DistanceKey, DetailKey };

        // Back to the defaults for every setting except the field of view.
        public static void ForgetSwitches()
        {
            // Each Forget leaves the save to the single Saved below, so the whole reset is one
            // flush and one Version bump.
            foreach (string name in Others) Forget(name);
            Saved();
        }

        // The field of view and nothing else, back to its default.
        public static void ForgetFieldOfView()
        {
            // Saved is called here because Forget itself neither flushes nor bumps Version.
            Forget(FovKey);
            Saved();
        }

        // Back to the defaults for every setting, the field of view among them.
        public static void ForgetAll()
        {
            // ForgetSwitches ends with Saved, which also covers this field-of-view removal.
            Forget(FovKey);
            ForgetSwitches();
        }
    }
}
