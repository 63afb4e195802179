/*
 * Feeds the block light, its colour and the sky level at a point into the renderers under an
 * object, through a MaterialPropertyBlock. LateUpdate samples at most once every 0.12 seconds of
 * unscaled time through the static Of. It writes to the renderers only when a value has moved. Of
 * falls back to no lamp light, the warm hue and full sky when there is no world view.
 */
using Vellevan;
using Vellevan.Core;
using UnityEngine;

namespace Vellevan
{
    /// Feeds the renderers of a held or placed thing the block light, its colour and the
    /// sky level at its place.
    public sealed class LampLit : MonoBehaviour
    {
        public Game game;
        /// Where the light is taken: this thing's own place, or (for what is in the hand)
        /// the eye's.
        [Tooltip("Where the light is taken: this thing's own place, " +
                 "or (for what is in the hand) the eye's.")]
        public Transform at;
        /// <summary>
        /// Shader property ids are looked up once; the lamp property's name can be changed, so its
        /// id is recomputed before each write.
        /// </summary>
        private static readonly int SkyId = Shader.PropertyToID("_Sky");
        private static readonly int HueId = Shader.PropertyToID("_LampColor");
        public string property = "_Lamp";

        /// <summary>
        /// These start at -1, so even the no-view defaults (lamp 0, sky 1) count as changed and are
        /// written on the first sample.
        /// </summary>
        private float shown = -1f;
        private float skyShown = -1f;
        private Color hueShown = Color.clear;
        private Renderer[] renderers;
        private MaterialPropertyBlock block;
        private float next;
        private int id;

        /// The block light, its colour and the sky level at a place.
        public static void Of(Game game, Vector3 at,
            out float lamp, out Color hue, out float sky)
        {
            Of(game, at, out lamp, out hue, out sky, out _);
        }

        /// Said with the direction the coloured light comes from as well.
        public static void Of(Game game, Vector3 at, out float lamp, out Color hue, out float sky, out Vector3 way)
        {
            way = Vector3.zero;
            lamp = 0f;
            hue = LightField.Warm;
            sky = 1f;
            // The point is turned into world coordinates through SceneOrigin before the light and
            // sky data are sampled.
            at = SceneOrigin.ToWorld(at);
            var view = game != null ? game.worldView : null;
            if (!view)
            {
                return;
            }
            var light = view.Light;
            if (light != null && light.Any)
            {
                lamp = light.At(at);
                // With coloured light, lamp becomes the brightest channel and hue is scaled so
                // that channel is 1, then converted to gamma. For example, (0.4, 0.2, 0.1) gives a
                // lamp of 0.4 and a hue of (1, 0.5, 0.25) before the conversion.
                if (light.Colour(at, out var coloured, out way))
                {
                    var highest = Mathf.Max(coloured.r, Mathf.Max(coloured.g, coloured.b));
                    lamp = highest;
                    hue = (highest > 0.0001f
                        ? new Color(coloured.r / highest, coloured.g / highest, coloured.b / highest)
                        : Color.white).gamma;
                }
            }
            if (view.Sky != null)
            {
                // The point is floored to whole block coordinates; >> 4 then gives the 16-wide
                // column, and negative values floor too, so x = -1 falls in column -1.
                var here = (int)Mathf.Floor(at.x);
                var up = (int)Mathf.Floor(at.y);
                var across = (int)Mathf.Floor(at.z);
                // Inside the level's inside box the sky is the darkest table entry. Inside the sky
                // area, in a column with no data, it is guessed. Otherwise the stored level
                // indexes ChunkMesher.SkyBright.
                sky = view.InInsideBox(here, up, across)
                    ? ChunkMesher.SkyBright[0]
                    : view.Sky.Inside(here, up, across) && !view.Sky.Has(here >> 4, across >> 4)
                        ? view.SkyGuess(here, up, across)
                        : ChunkMesher.SkyBright[view.Sky.Level(here, up, across)];
            }
        }

        private void Awake()
        {
            block = new MaterialPropertyBlock();
            id = Shader.PropertyToID(property);
        }

        private void LateUpdate()
        {
            if (Time.unscaledTime < next)
            {
                return;
            }
            // Unscaled time keeps sampling going even when the game's time scale is changed.
            next = Time.unscaledTime + 0.12f;
            Of(game, (at ? at : transform).position, out var lamp, out var hue,
                out var sky);
            // A change of 0.01 or more in lamp or sky, or any change in hue, triggers a write.
            if (Mathf.Abs(lamp - shown) < 0.01f && Mathf.Abs(sky - skyShown) < 0.01f
                                                && hue == hueShown)
            {
                return;
            }
            shown = lamp;
            skyShown = sky;
            hueShown = hue;
            if (renderers == null)
            {
                // Renderers are collected once, inactive ones included, on the first write;
                // children added later are not picked up.
                renderers = GetComponentsInChildren<Renderer>(true);
            }
            id = Shader.PropertyToID(property);
            foreach (var renderer in renderers)
            {
                if (!renderer)
                {
                    continue;
                }
                // Reading the block first keeps any other properties already set on the renderer.
                renderer.GetPropertyBlock(block);
                block.SetFloat(id, lamp);
                block.SetFloat(SkyId, sky);
                block.SetColor(HueId, hue);
                renderer.SetPropertyBlock(block);
            }
        }
    }
}
