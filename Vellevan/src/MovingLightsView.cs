/*
 * Each frame gathers the lamps wanted now (the local player's held and eye lamps, other players'
 * lamps, animals' body lamps and the light field's current beams) into one list, each with a
 * squared camera distance and a key. It then ranks that list and lights its front entries with a
 * pool of reused scene lights, within the lit and shadow budgets, and switches the rest off. A
 * still animal's lamp that bakes goes into a separate beam list instead, which is handed to the
 * world's light field only when the list or the field has changed. LateUpdate clears both lists
 * first, so nothing carries over from an earlier frame.
 */
using System;
using System.Collections.Generic;
using Vellevan.Core;
using Vellevan.Net;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using Quaternion = UnityEngine.Quaternion;
using Vector3 = UnityEngine.Vector3;

namespace Vellevan
{
    /// <summary>The lights that move: a lamp carried, a lamp at the eyes, an animal's lamps and the light
    ///     field's beams. The most wanted of them are drawn by a pool of scene lights, within the settings'
    ///     budget; a still animal's steady lamp is handed to the light field instead.</summary>
    public sealed class MovingLightsView : MonoBehaviour
    {
        public PlayerView player;

        // Moving lamps light and shadow the world's layer; beams light their own and cast onto bodies.
        private const uint MovingLayer = 1u << 0;
        private const uint BeamLayer = 1u << 1;
        public const uint BodyLayer = 1u << 3;
        /// <summary>
        /// A mask holding both the moving lamps' layer and the layer that beams cast shadows onto.
        /// </summary>
        public const uint BodiesLayers = MovingLayer | BodyLayer;

        // A beam's shadow starts a little way out, so the surface it leaves does not shadow itself.
        private const float BeamShadowsFrom = 0.7f;
        /// <summary>
        /// The field the beams were last given to, compared by reference, so a new field is given
        /// the beams even when they have not changed.
        /// </summary>
        private LightField beamsField;
        private AnimalsView animals;
        // Round lamps cast at most this many shadows at once.
        private const int MostRoundShadows = 2;

        private readonly List<LightField.Beam> fieldBeams = new List<LightField.Beam>();
        /// <summary>
        /// Keeps one MovingLight per beam value, so a beam keeps the same shape from frame to
        /// frame.
        /// </summary>
        private readonly Dictionary<LightField.Beam, MovingLight> beamLights = new Dictionary<LightField.Beam, MovingLight>();
        /// <summary>
        /// Runs parallel to lights: entry i is the URP data on light i.
        /// </summary>
        private readonly List<UniversalAdditionalLightData> lightData = new List<UniversalAdditionalLightData>();
        private readonly List<Wanted> wanted = new List<Wanted>();
        /// <summary>
        /// The pool only grows; entries below the used count are on this frame and the rest are
        /// off.
        /// </summary>
        private readonly List<Light> lights = new List<Light>();
        public int BeamsDrawn { get; private set; }

        /// <summary>How many lamps were lit, and how many of those cast a shadow; beams are not counted.</summary>
        public int Lit { get; private set; }
        public int Shadowed { get; private set; }

        /// <summary>The lights being drawn this frame.</summary>
        public IEnumerable<Light> Shown
        {
            get
            {
                // Beams sort after every lamp and Lit counts only lamps, so the first Lit pool
                // entries are exactly the lamps drawn, without beams.
                for (int i = 0; i < Lit && i < lights.Count; i++) yield return lights[i];
            }
        }
        private readonly List<LightField.Beam> beams = new List<LightField.Beam>();
        /// <summary>
        /// A copy of the beams last given, kept because beams is cleared every frame.
        /// </summary>
        private readonly List<LightField.Beam> beamsGiven = new List<LightField.Beam>();
        private readonly Plane[] frustum = new Plane[6];

        private void OnDestroy()
        {
            foreach (var light in lights)
            {
                // A light already destroyed with the scene compares false and is skipped.
                if (light) Destroy(light.gameObject);
            }
        }

        private void LateUpdate()
        {
            Game game = player ? player.Game : null;
            // With no client, nothing is gathered, Draw switches every pooled light off, and the
            // field keeps the beams it has.
            GameClient client = game != null && game.Playing ? game.Client : null;
            wanted.Clear();
            beams.Clear();
            if (client != null && client.Defs != null) Gather(client, game);
            Draw(client);
            GiveBeams(game, client != null);
        }

        /// <summary>Hands the gathered beams to the world's light field — only when they, or the field,
        ///     have changed since they were last given.</summary>
        private void GiveBeams(Game game, bool gathered)
        {
            WorldView world = game != null ? game.worldView : null;
            var field = world ? world.Light : null;
            // With no field, forget what was given, so the next field gets the beams afresh.
            if (field == null)
            {
                beamsField = null;
                beamsGiven.Clear();
                return;
            }
            if (!gathered) return;
            if (field == beamsField && Same(beams, beamsGiven)) return;
            world.SetBeams(beams);
            beamsField = field;
            beamsGiven.Clear();
            beamsGiven.AddRange(beams);
        }

        private static bool Same(List<LightField.Beam> a, List<LightField.Beam> b)
        {
            if (a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++)
            {
                // Order counts: the same beams in another order are treated as a change and given
                // again.
                if (!a[i].Equals(b[i])) return false;
            }
            return true;
        }

        /// <summary>A lamp of a single colour, or one that does not blink, can be baked into the field.</summary>
        private static bool Bakes(MovingLight l) =>
            l.Colours.Length <= 1 || l.Blink <= 0f;

        private void Gather(GameClient client, Game game)
        {
            Definitions defs = client.Defs;
            float eye = Fix.ToFloat(defs.Tuning.EyeHeight);
            // The camera position only ranks lamps by distance; the player's feet stand in when
            // there is no main camera.
            Vector3 camera = Camera.main ? Camera.main.transform.position : player.Feet;

            // With no roster entry for this player, the held lamp counts as switched on.
            RosterEntry own = client.Roster.Find(e => e.Id == client.Id);
            if (!client.State.Out)
            {
                // Pitch is negated because a positive X rotation in Unity tips the view down.
                Quaternion look = Quaternion.Euler(-player.Pitch, player.Yaw, 0f);
                ItemDef item = player.HeldItem;
                if (item?.Light != null && !(own != null && own.LightOff))
                {
                    // The keys are fixed per lamp and seed each lamp's flicker noise.
                    Add(Hand(player.Feet + Vector3.up * eye, look), look * Vector3.forward, item.Light, true, camera, 1);
                }
                // The lamp at the eyes does not answer the switch.
                if (own?.OwnLight != null) Add(player.Feet + Vector3.up * (eye - 0.2f), look * Vector3.forward, own.OwnLight, true, camera, 2);
            }

            System.Numerics.Vector3 pos = default;
            float yaw = 0f, pitch = 0f;
            bool ignored = false, crouching = false;
            foreach (var kv in client.Others)
            {
                byte id = kv.Key;
                if (!client.SampleOther(id, out pos, out yaw, out pitch, out ignored, out crouching)) continue;

                // A crouching player's lamps sit 0.3 lower.
                Vector3 at = new Vector3(pos.X, pos.Y, pos.Z) + Vector3.up * (eye - (crouching ? 0.3f : 0f));
                Quaternion look = Quaternion.Euler(-pitch, yaw, 0f);

                RosterEntry entry = client.Roster.Find(e => e.Id == id);
                ItemDef held = defs.Item(kv.Value.Item);
                // Each player gets four keys from 1000 + id × 4, so player 3's lamps take 1012 and
                // 1013, and no two players share one.
                if (held?.Light != null && !(entry != null && entry.LightOff)) Add(Hand(at, look), look * Vector3.forward, held.Light, false, camera, 1000 + id * 4);
                if (entry?.OwnLight != null) { Add(at + Vector3.down * 0.2f, look * Vector3.forward, entry.OwnLight, false, camera, 1001 + id * 4); }
            }

            // The animals' lamps too.
            if (!animals) animals = FindFirstObjectByType<AnimalsView>();
            if (animals)
            {
                foreach (var kv in client.Animals)
                {
                    AnimalState state = kv.Value.State;
                    AnimalDef def = state.Kind >= 0 && state.Kind < defs.Animals.Count ? defs.Animals[state.Kind] : null;
                    Figure figure = def != null && def.Figure >= 0 && def.Figure < defs.Figures.Count ? defs.Figures[def.Figure] : null;
                    if (figure == null || figure.Lights.Count == 0) continue;
                    for (int i = 0; i < figure.Lights.Count; i++)
                    {
                        // Bit i of LightsOff switches lamp i off; 0b101 turns off lamps 0 and 2.
                        if ((state.LightsOff & (1 << i)) != 0) continue;
                        BodyLight b = figure.Lights[i];
                        // A lamp whose body part the animals view cannot place is skipped this
                        // frame.
                        if (!animals.PartAim(kv.Key, b.Part, new Vector3(b.X, b.Y, b.Z), out Vector3 at, out Quaternion look)) continue;
                        // The lamp's own tilt and turn apply after the part's rotation, so it
                        // turns with the part.
                        Vector3 way = look * Quaternion.Euler(-b.Tilt, b.Turn, 0f) * Vector3.forward;
                        // A still animal's lamp that bakes goes to the field as a beam, and is not also lit here.
                        if (def.Still && Bakes(b.Light))
                        {
                            // A lamp with no colours is given a fixed default colour.
                            int colour = b.Light.Colours.Length > 0 ? b.Light.Colours[0] : 0xfff1d6;
                            beams.Add(new LightField.Beam(SceneOrigin.ToWorld(at), way, b.Light.Cone, b.Light.Reach, colour, b.Light.Brightness, b.Light.Flicker));
                            continue;
                        }
                        // The rest are lit here, keyed far above any player's.
                        Add(at, way, b.Light, false, camera, 100000 + kv.Key * 8 + i);
                    }
                }
            }

            // The light field's beams, lit here as well.
            LightField field = game.worldView ? game.worldView.Light : null;
            fieldBeams.Clear();
            if (field != null) field.BeamsNow(fieldBeams);
            // Cleared all at once past 1024 entries, so beams that come and go cannot grow the
            // cache without end.
            if (beamLights.Count > 1024) beamLights.Clear();
            foreach (var beam in fieldBeams)
            {
                if (!beamLights.TryGetValue(beam, out MovingLight shape))
                {
                    beamLights[beam] = shape = new MovingLight
                    {
                        Cone = beam.Cone,
                        Reach = beam.Reach,
                        Colours = new[] { beam.Colour },
                        Brightness = beam.Brightness,
                        Flicker = beam.Flicker,
                        Shadows = ShadowRule.On,
                    };
                }
                // Field beams are placed in block coordinates and turned into scene positions
                // here.
                Vector3 at = SceneOrigin.OfBlocks(beam.At);
                // The beam's hash is its flicker key, so equal beams flicker alike.
                wanted.Add(new Wanted { At = at, Way = beam.Way, Light = shape, Far = (at - camera).sqrMagnitude, Key = beam.GetHashCode(), Beam = true });
            }
        }

        /// <summary>
        /// Offsets the lamp to the right of, below and ahead of the eye, in the look's own frame.
        /// </summary>
        private static Vector3 Hand(Vector3 eye, Quaternion look) => eye + look * new Vector3(0.28f, -0.25f, 0.95f);

        private void Add(Vector3 at, Vector3 way, MovingLight light, bool own, Vector3 camera, int key) =>
            wanted.Add(new Wanted { At = at, Way = way, Light = light, Own = own, Far = (at - camera).sqrMagnitude, Key = key });

        /// <summary>Whether a lamp's range can reach anything the camera looks at.</summary>
        public static bool OnScreen(Plane[] frustum, Vector3 at, float reach) =>
            GeometryUtility.TestPlanesAABB(frustum, new Bounds(at, Vector3.one * (2f * Mathf.Max(reach, 0.5f))));

        /// <summary>
        /// The sort puts an own lamp 40 units away before another player's lamp 2 units away, and a
        /// beam after both.
        /// </summary>
        private void Draw(GameClient client)
        {
            // Own lamps first, then the nearest; beams last.
            wanted.Sort((x, y) => x.Beam != y.Beam ? (x.Beam ? 1 : -1)
                                : x.Own != y.Own ? (x.Own ? -1 : 1)
                                : x.Far.CompareTo(y.Far));

            var (litMax, shadowMax) = Settings.MovingLightsBudget(Settings.MovingLights);
            if (Settings.Shadows == Settings.ShadowLook.Off || !GraphicsItems.DrawnShadows) shadowMax = 0;
            // With no light budget the loop below stops at once and every pooled light goes off.
            if (!GraphicsItems.DrawnLights) litMax = 0;

            // This time drives blinking colours and flicker; TickRate is floored at 1 so it never
            // divides by zero.
            double sim = client != null ? client.RenderTick / Mathf.Max(1, client.TickRate) : Time.time;
            Camera camera = Camera.main;
            // With no main camera the frustum is not worked out and no lamp is culled.
            if (camera) GeometryUtility.CalculateFrustumPlanes(camera, frustum);
            // maxShadows counts round lamps given a shadow, held under MostRoundShadows; spot
            // lamps share only shadowMax.
            int used = 0, shadows = 0, maxShadows = 0, casting = 0, shadowed = 0;
            int usedBeams = 0;
            foreach (var w in wanted)
            {
                // Beams fill slots from this same lit budget, but only after every lamp that got
                // one.
                if (used >= litMax) break;
                if (camera && !OnScreen(frustum, w.At, w.Light.Reach)) continue;
                int colour = w.Light.ColourAt(sim);
                // A negative colour is a dark moment of a blink; the lamp is skipped without using
                // a slot.
                if (colour < 0) continue;
                // Round lamps cast only a few shadows; a beam is drawn only to cast one.
                bool shadow = shadows < shadowMax && w.Light.Shadows != ShadowRule.Off
                    && (w.Light.Cone > 0f || maxShadows < MostRoundShadows);
                if (w.Beam && !shadow) continue;
                UniversalAdditionalLightData data;
                Light light;
                // New lights are made only when the used count reaches the end of the pool, and
                // both lists grow together so their indexes match.
                while (lights.Count <= used)
                {
                    light = new GameObject("Moving light").AddComponent<Light>();
                    light.transform.SetParent(null, false);
                    light.renderMode = LightRenderMode.ForcePixel;
                    lights.Add(light);
                    data = light.gameObject.AddComponent<UniversalAdditionalLightData>();
                    data.customShadowLayers = true;
                    data.shadowRenderingLayers = MovingLayer;
                    lightData.Add(data);
                }

                data = lightData[used];
                light = lights[used++];
                uint layer = w.Beam ? BeamLayer : MovingLayer;
                // Layers are set only when they differ, so unchanged lights are not touched each
                // frame.
                if ((uint)data.renderingLayers != layer) data.renderingLayers = layer;
                uint shadowLayer = w.Beam ? BodyLayer : MovingLayer;
                if ((uint)data.shadowRenderingLayers != shadowLayer) data.shadowRenderingLayers = shadowLayer;
                light.shadowNearPlane = w.Beam ? BeamShadowsFrom : 0.2f;
                bool spot = w.Light.Cone > 0f;
                light.type = spot ? LightType.Spot : LightType.Point;
                light.transform.position = w.At;
                // A near-zero direction keeps the light's last rotation.
                if (w.Way.sqrMagnitude > 1e-6f) light.transform.rotation = Quaternion.LookRotation(w.Way);
                if (spot)
                {
                    // Cone is a half-angle: a cone of 30 gives a 60° spot with a 30° inner angle,
                    // kept between 2° and 178°.
                    light.spotAngle = Mathf.Clamp(w.Light.Cone * 2f, 2f, 178f);
                    light.innerSpotAngle = light.spotAngle * 0.5f;
                }
                light.range = w.Light.Reach;
                // Unpacks 0xRRGGBB, so 0x336699 gives red 0.2, green 0.4 and blue 0.6.
                light.color = new Color(((colour >> 16) & 0xff) / 255f, ((colour >> 8) & 0xff) / 255f, (colour & 0xff) / 255f);
                // Perlin noise in 0 to 1 dims the light by up to 0.6 × Flicker, so a flicker of
                // 0.5 can drop it to 0.7; the key gives each lamp its own row of noise.
                float flick = w.Light.Flicker > 0f
                    ? 1f - w.Light.Flicker * 0.6f * Mathf.PerlinNoise((float)sim * 9f, w.Key * 0.37f)
                    : 1f;
                light.intensity = MovingLight.Strength(w.Light.Reach, w.Light.Brightness) * flick;
                light.shadows = shadow ? LightShadows.Soft : LightShadows.None;
                if (shadow)
                {
                    shadows++;
                    if (!spot) maxShadows++;
                }
                if (w.Beam)
                {
                    usedBeams++;
                }
                else
                {
                    // Beams are counted on their own.
                    casting++;
                    if (shadow) shadowed++;
                }
                light.enabled = true;
            }

            // The lamps the ranking passed over go off.
            for (int i = used; i < lights.Count; i++)
            {
                // Only lights still on are switched off, so ones already off are left alone.
                if (lights[i].enabled) lights[i].enabled = false;
            }

            Lit = casting;
            Shadowed = shadowed;
            BeamsDrawn = usedBeams;
        }

        /// <summary>
        /// One light wanted this frame: Far is the squared distance to the camera, Key seeds
        /// flicker, Own ranks the local player's lamps first, and Beam marks the field's beams.
        /// </summary>
        private struct Wanted
        {
            public Vector3 At;
            public Vector3 Way;
            public MovingLight Light;
            public bool Own;
            public float Far;
            public int Key;
            public bool Beam;
        }
    }
}
