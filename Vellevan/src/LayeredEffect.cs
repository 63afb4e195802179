/*
 * Builds one on-screen effect from an EffectDef: the constructor turns each entry of the
 * definition's Layers into a light, a trail or a hand-fed particle system, all parented under one
 * Root object. The caller drives it in a fixed cycle: Start places it and lets every layer begin,
 * Move feeds new positions each frame and derives a smoothed Velocity from them, Step advances the
 * layers (emission, wind, gravity, shader values, bouncing), and Stop ends emission. Done reports
 * when every layer has finished, after which Clear hides Root so the object can be started again,
 * or Destroy frees it. Lights gathers the lights that layers give off into a caller's list.
 * Materials are cached in a static table shared by every effect, keyed by texture, frame count and
 * kind, and the whole table is dropped when a different shared material is passed in.
 */
using System;
using System.Collections.Generic;
using Vellevan.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace Vellevan
{
    /// <summary>
    /// One effect on screen, built from the layers its definition lists rather than from a particle
    /// system someone wrote. Each layer becomes a light, a trail or a particle system fed by hand.
    /// </summary>
    public sealed class LayeredEffect
    {
        /// <summary>
        /// An int passed in by the caller; the light and candle flicker use it as a Perlin noise
        /// offset, so effects with different Kind values flicker out of step.
        /// </summary>
        public readonly int Kind;
        /// <summary>
        /// The definition that the layers were built from; Top and Emit still read Throw, Cone and
        /// Layers from it.
        /// </summary>
        public readonly EffectDef Def;
        /// <summary>
        /// Parent of every layer's GameObject: Start activates it, Clear deactivates it, and
        /// Destroy removes it together with those children.
        /// </summary>
        public readonly GameObject Root;
        /// <summary>
        /// Kept in Def.Layers order, and every per-frame call walks the layers in that order.
        /// </summary>
        private readonly List<Layer> layers = new List<Layer>();

        /// <summary>
        /// Becomes false after Clear and true again after Start or Move; while it is false, Move
        /// sets the position without working out a velocity from the previous one.
        /// </summary>
        private bool placed;
        /// <summary>
        /// The position from the previous Start or Move, used as the base for the velocity
        /// estimate.
        /// </summary>
        private Vector3 lastAt;
        /// <summary>Whether the block at x, y, z is solid; null where nothing should bounce.</summary>
        public Func<int, int, int, bool> Solid;
        /// <summary>
        /// Multiplies every light's Brightness, for both light layers and flash pieces.
        /// </summary>
        private const float LightStrength = 6f;
        /// <summary>
        /// Written to the property block only for Tail layers.
        /// </summary>
        private static readonly int StrengthId = Shader.PropertyToID("_Strength");
        /// <summary>Where it is, where it is moving, and whether it is still doing anything.</summary>
        public Vector3 At { get; private set; }
        /// <summary>
        /// Kept at unit length: Start falls back to up and Move keeps the previous value when given
        /// a near-zero direction.
        /// </summary>
        public Vector3 Way { get; private set; } = Vector3.up;
        /// <summary>
        /// A smoothed estimate made in Move; Emit adds a share of it (Inherit) to each new piece.
        /// </summary>
        public Vector3 Velocity { get; private set; }
        /// <summary>
        /// True only for lasting effects, from Start until Stop.
        /// </summary>
        public bool Emitting { get; private set; }
        /// <summary>
        /// Set for effects that are not lasting: these emit their bursts in Begin only, and their
        /// StoppedAt equals their start time.
        /// </summary>
        public bool Once { get; private set; }
        /// <summary>Pieces are thrown to the side Way faces rather than in every direction.</summary>
        public bool Against { get; private set; }
        /// <summary>
        /// The time passed to Start; the light fade-in and the flash light fade count from it.
        /// </summary>
        public float Began { get; private set; }
        /// <summary>When Emitting stopped — the pieces still in the air outlive it, which is the point.</summary>
        public float StoppedAt { get; private set; } = float.MaxValue;

        /// <summary>Scales the gravity of every layer.</summary>
        public float Pull = 1f;

        /// <summary>
        /// The material's _Bright is read once per pieces layer and then overridden per frame for
        /// flickering candles.
        /// </summary>
        static readonly int BrightId = Shader.PropertyToID("_Bright");
        /// <summary>
        /// Lamp, sky and lamp colour come in through Step each frame and go to every pieces layer's
        /// property block.
        /// </summary>
        static readonly int LampId = Shader.PropertyToID("_Lamp");
        static readonly int SkyId = Shader.PropertyToID("_Sky");
        static readonly int HueId = Shader.PropertyToID("_LampColor");

        /// <summary>
        /// Root is created under parent, keeping its local transform (the false argument), and is
        /// left active; each layer builds its own child object beneath it.
        /// </summary>
        public LayeredEffect(int kind, EffectDef def, Transform parent, Material shared,
            Func<string, Texture2D> picture)
        {
            Kind = kind; Def = def;
            Root = new GameObject("Effect " + def.Name);
            Root.transform.SetParent(parent, false);
            foreach (var l in def.Layers)
            {
                // Light and Trail entries get their own classes, Flash becomes a pieces layer in
                // flash mode, and every other kind becomes an ordinary pieces layer.
                switch (l.Kind)
                {
                    case LayerKind.Light:      layers.Add(new LightLayer(l)); break;
                    case LayerKind.Trail:      layers.Add(new TrailLayer(this, l, shared, picture)); break;
                    case LayerKind.Flash:      layers.Add(new PiecesLayer(this, l, true, shared, picture)); break;
                    default:                   layers.Add(new PiecesLayer(this, l, false, shared, picture)); break;
                }
            }
        }

        /// <summary>Pieces on the stage right now, for whatever is watching.</summary>
        public int Pieces { get { int n = 0; foreach (var l in layers) n += l.Alive; return n; } }

        /// <summary>The particle systems of the layers.</summary>
        public IEnumerable<ParticleSystem> Systems
        {
            // Only pieces layers have a particle system, so lights and trails add nothing here.
            get { foreach (var l in layers) if (l is PiecesLayer p) yield return p.System; }
        }

        /// <summary>
        /// Returns the first pieces layer of that kind, or null when there is none, which is always
        /// the case for Light and Trail kinds.
        /// </summary>
        public ParticleSystem SystemOf(LayerKind kind)
        {
            foreach (var l in layers) if (l is PiecesLayer p && p.L.Kind == kind) return p.System;
            return null;
        }

        /// <param name="share">Scales how many pieces a burst gives.</param>
        public void Start(Vector3 at, Vector3 way, bool lasting, bool against, float share, float now)
        {
            // lastAt is reset with At so the next Move measures movement from here; any way
            // shorter than 0.001 becomes up.
            At = lastAt = at; Way = way.sqrMagnitude > 1e-6f ? way.normalized : Vector3.up;
            // lasting makes Emitting true and Once false, and not lasting does the reverse, so
            // exactly one of the two holds after Start.
            Velocity = Vector3.zero; Emitting = lasting; Once = !lasting; Against = against;
            // A one-off is treated as stopped the moment it starts, so its fades and Done count
            // from now; a lasting one keeps float.MaxValue, which makes now - StoppedAt hugely
            // negative until Stop.
            Began = now; StoppedAt = lasting ? float.MaxValue : now; placed = true;
            // Clear leaves Root inactive, so it has to be switched back on before anything is
            // drawn.
            Root.SetActive(true);
            // share reaches each layer so that bursts can scale their piece counts.
            foreach (var l in layers) l.Begin(this, share);
        }

        /// <summary>
        /// Where it is now; the velocity follows how far it moved since the last call, and a jump
        /// too large to be movement resets it.
        /// </summary>
        public void Move(Vector3 at, Vector3 way, float dt)
        {
            // A near-zero way leaves the previous direction in place.
            if (way.sqrMagnitude > 1e-6f) Way = way.normalized;
            // Velocity is only derived once there is a previous position and dt is large enough to
            // divide by.
            if (placed && dt > 1e-4f)
            {
                var v = (at - lastAt) / dt;
                // 3600 is 60 squared, so a move faster than 60 units a second is treated as a
                // teleport and zeroes the velocity. Otherwise it eases toward the measured value
                // by min(1, dt*12): at dt = 1/60 that is 0.2 of the gap per frame, and at dt of
                // 1/12 or more it jumps straight to it.
                Velocity = v.sqrMagnitude > 3600f ? Vector3.zero : Vector3.Lerp(Velocity, v, Mathf.Min(1f, dt * 12f));
            }
            At = at; lastAt = at; placed = true;
        }

        /// <summary>
        /// Has effect only once per Start: one-off effects already have Emitting false, so for them
        /// StoppedAt stays at the start time.
        /// </summary>
        public void Stop(float now)
        {
            if (!Emitting) return;
            Emitting = false; StoppedAt = now;
            // Of the shown layers, only the trail acts on this.
            foreach (var l in layers) l.Stopped();
        }

        /// <summary>
        /// Environment values are passed through unchanged; pieces layers turn wind into force and
        /// lamp, hue and sky into shader values.
        /// </summary>
        public void Step(float now, float dt, float share, Vector3 wind, float lamp, Color hue, float sky)
        {
            foreach (var l in layers) l.Step(this, now, dt, share, wind, lamp, hue, sky);
        }

        /// <summary>
        /// A lasting effect is never done while it emits; after that, every layer must agree. One
        /// layer still fading keeps the whole effect alive.
        /// </summary>
        public bool Done(float now)
        {
            if (Emitting) return false;
            foreach (var l in layers) if (!l.Done(this, now)) return false;
            return true;
        }

        /// <summary>
        /// Empties particles and trail points and hides Root. Because placed becomes false, the
        /// next Move will not compute a velocity from the old position. StoppedAt is left alone
        /// until the next Start.
        /// </summary>
        public void Clear()
        {
            foreach (var l in layers) l.Clear();
            Emitting = false; placed = false;
            Root.SetActive(false);
        }

        /// <summary>
        /// Root is tested with Unity's object truth check, which is false once the object has
        /// already been destroyed.
        /// </summary>
        public void Destroy()
        {
            foreach (var l in layers) l.Destroy();
            if (Root) UnityEngine.Object.Destroy(Root);
        }

        /// <summary>
        /// Appends (position, colour, reach, strength) entries without clearing the list, so one
        /// list can collect lights from many effects.
        /// </summary>
        public void Lights(float now, List<(Vector3 at, Color hue, float reach, float strength)> into)
        {
            foreach (var l in layers) l.Light(this, now, into);
        }

        /// <summary>Where a burst starts: up the smoke column it came from.</summary>
        Vector3 Top()
        {
            // Uses the first smoke layer of the definition as the column that a burst rises from.
            EffectLayer smoke = null;
            foreach (var l in Def.Layers) if (l.Kind == LayerKind.Smoke) { smoke = l; break; }
            // Without a smoke layer it falls back to life 0.8, drag 1 and rise 1.
            float life = smoke != null ? smoke.Life : 0.8f;
            float d = smoke != null ? smoke.Drag : 1f, r = smoke != null ? smoke.Rise : 1f;
            var at = At;
            if (Def.Throw > 0f)
            {
                // Distance travelled at speed Throw under exponential drag d over life:
                // Throw*(1-e^(-d*life))/d, or plain Throw*life when drag is near zero. For Throw
                // 4, d 1 and life 0.8 that gives 4*0.551, about 2.2, which is then scaled by a
                // random 0.5 to 1.
                float along = d > 0.01f ? Def.Throw * (1 - Mathf.Exp(-d * life)) / d : Def.Throw * life;
                at += Way * along * UnityEngine.Random.Range(0.5f, 1f);
            }
            // Lifts the start by rise*life times a random 0.45 to 0.85, plus 0.1; with the
            // defaults that is 0.46 to 0.78 above the effect.
            at += Vector3.up * (r * life * UnityEngine.Random.Range(0.45f, 0.85f) + 0.1f);
            // Each call adds its own jitter inside a 0.25 radius, so pieces emitted together do
            // not stack.
            return at + UnityEngine.Random.insideUnitSphere * 0.25f;
        }

        /// <summary>
        /// Unpacks 0xRRGGBB into channels; for example 0xff8000 gives (1, 0.502, 0, a).
        /// </summary>
        static Color Rgb(int rgb, float a = 1f)
            => new Color(((rgb >> 16) & 255) / 255f, ((rgb >> 8) & 255) / 255f, (rgb & 255) / 255f, a);

        /// <summary>
        /// Spreads the layer's colours evenly over the lifetime and picks a fade shape by kind;
        /// head selects the trail shape instead. With no colours it falls back to white, and a
        /// single colour is written twice, at times 0 and 1.
        /// </summary>
        static Gradient Gradient(EffectLayer l, bool head)
        {
            var colours = l.Colours != null && l.Colours.Length > 0 ? l.Colours : new[] { 0xffffff };
            var ck = new GradientColorKey[colours.Length == 1 ? 2 : colours.Length];
            for (int i = 0; i < ck.Length; i++)
                ck[i] = new GradientColorKey(Rgb(colours[Mathf.Min(i, colours.Length - 1)]), ck.Length == 1 ? 0f : (float)i / (ck.Length - 1));
            // Opacity is clamped to 0..1 before it scales every alpha key.
            var o = Mathf.Clamp01(l.Opacity);
            GradientAlphaKey[] ak;
            // The trail shape is fully opaque at time 0, 60% at 0.4 and clear at the end.
            if (head) ak = new[] { new GradientAlphaKey(o, 0f), new GradientAlphaKey(o * 0.6f, 0.4f), new GradientAlphaKey(0f, 1f) };
            else switch (l.Kind)
            {
                // Candle fades in by 0.18, holds until 0.6 and then fades out.
                case LayerKind.Candle:
                    ak = new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(o, 0.18f), new GradientAlphaKey(o, 0.6f), new GradientAlphaKey(0f, 1f) };
                    break;
                // Smoke appears almost at once, by 0.06, and loses only 15% by mid-life.
                case LayerKind.Smoke:
                    ak = new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(o, 0.06f), new GradientAlphaKey(o * 0.85f, 0.45f), new GradientAlphaKey(0f, 1f) };
                    break;
                case LayerKind.Petal:
                    ak = new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(o, 0.2f), new GradientAlphaKey(o * 0.7f, 0.6f), new GradientAlphaKey(0f, 1f) };
                    break;
                case LayerKind.Debris:
                    ak = new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(o, 0.3f), new GradientAlphaKey(o * 0.8f, 0.7f), new GradientAlphaKey(0f, 1f) };
                    break;
                case LayerKind.Sparkle:
                    // two phases: it comes in, dims, comes back and goes out
                    ak = new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(o, 0.1f), new GradientAlphaKey(o * 0.45f, 0.28f),
                                 new GradientAlphaKey(o, 0.46f), new GradientAlphaKey(o * 0.4f, 0.68f), new GradientAlphaKey(0f, 1f) };
                    break;
                case LayerKind.Ripple:
                    // a ring on the floor: it comes in quickly and then simply thins
                    ak = new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(o, 0.05f), new GradientAlphaKey(o * 0.6f, 0.5f), new GradientAlphaKey(0f, 1f) };
                    break;
                case LayerKind.Tail:
                    ak = new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(o, 0.2f), new GradientAlphaKey(o * 0.8f, 0.7f), new GradientAlphaKey(0f, 1f) };
                    break;
                // Flash starts at full opacity with no fade-in.
                case LayerKind.Flash:
                    ak = new[] { new GradientAlphaKey(o, 0f), new GradientAlphaKey(o * 0.6f, 0.3f), new GradientAlphaKey(0f, 1f) };
                    break;
                // Any other kind holds full opacity until 0.7 and then fades out.
                default:
                    ak = new[] { new GradientAlphaKey(o, 0f), new GradientAlphaKey(o, 0.7f), new GradientAlphaKey(0f, 1f) };
                    break;
            }
            var g = new Gradient();
            g.SetKeys(ck, ak);
            return g;
        }

        /// <summary>
        /// Shared by every effect and layer; the key is texture name plus instance id, frame count
        /// and kind, so layers that use the same picture and kind share one material.
        /// </summary>
        static readonly Dictionary<(string, int, LayerKind), Material> materials = new Dictionary<(string, int, LayerKind), Material>();

        /// <summary>
        /// The shared material that the cached copies were made from.
        /// </summary>
        static Material lastShared;

        /// <summary>
        /// Destroys every cached material and empties the table; the next Material call builds new
        /// ones.
        /// </summary>
        public static void ForgetMaterials()
        {
            foreach (var m in materials.Values) if (m) UnityEngine.Object.Destroy(m);
            materials.Clear();
        }

        /// <summary>One material per picture + kind, built on the shared shader.</summary>
        static Material Material(Material shared, EffectLayer l, LayerKind kind, Func<string, Texture2D> picture, out int frames)
        {
            // A different shared material empties the cache, so cached copies always come from the
            // one in current use.
            if (shared != lastShared) { ForgetMaterials(); lastShared = shared; }
            // The picture callback is consulted only when the layer names a picture and a callback
            // was given.
            var texture = !string.IsNullOrEmpty(l.Picture) && picture != null ? picture(l.Picture) : null;
            // A found picture uses the layer's Frames, at least 1; without one, EffectPictures.For
            // supplies both texture and frame count.
            frames = texture ? Mathf.Max(1, l.Frames) : 1;
            if (!texture) texture = EffectPictures.For(kind, out frames);
            // these kinds draw the plain glow dot unless the layer names a picture of its own
            if (kind == LayerKind.Flash || kind == LayerKind.Candle || kind == LayerKind.Sparkle || kind == LayerKind.Rain)
            { if (string.IsNullOrEmpty(l.Picture)) { texture = EffectPictures.Glow; frames = 1; } }
            // An empty string stands in for the texture part when there is no texture.
            var key = (texture ? texture.name + texture.GetInstanceID() : "", frames, kind);
            // The truth check on hit skips entries whose material has been destroyed, so a new one
            // is built in their place.
            if (materials.TryGetValue(key, out var hit) && hit) return hit;
            // The name indexes EffectLayer.Names by the kind's number.
            var m = new Material(shared) { name = "Effect layer " + EffectLayer.Names[(int)kind] };
            m.SetTexture("_Tex", texture);

            // Additive kinds use source factor One instead of SrcAlpha.
            bool additive = kind == LayerKind.Candle || kind == LayerKind.Smoke || kind == LayerKind.Rain
                || kind == LayerKind.Sparkle || kind == LayerKind.Ripple || kind == LayerKind.Trail
                || kind == LayerKind.Flash;
            // _Mode is 2 for Tail, 3 for Shard, 0 for additive kinds and 1 for the rest.
            float mode = kind == LayerKind.Tail ? 2f : kind == LayerKind.Shard ? 3f : additive ? 0f : 1f;
            m.SetFloat("_Mode", mode);
            // With source One the colour is added without being scaled by alpha, while
            // OneMinusSrcAlpha still lets alpha dim what lies behind; the others use ordinary
            // alpha blending.
            m.SetFloat("_SrcBlend", additive ? (float)BlendMode.One : (float)BlendMode.SrcAlpha);
            m.SetFloat("_DstBlend", (float)BlendMode.OneMinusSrcAlpha);
            // Depth writing is off for every layer material.
            m.SetFloat("_ZWrite", 0f);
            // Only shards, which are meshes, cull back faces; billboards draw both sides.
            m.SetFloat("_Cull", kind == LayerKind.Shard ? (float)CullMode.Back : (float)CullMode.Off);
            // Per-kind shader settings as (bright, hot, occlude, soft, near fade range); kinds not
            // listed get 1, 0, 0, 0 and 0.2..0.6.
            var (bright, hot, occlude, soft, near) = kind switch
            {
                LayerKind.Candle => (1.8f, 0.6f, 0f, 0.3f, new Vector2(0.3f, 1.2f)),
                LayerKind.Smoke => (1.3f, 0.8f, 0.35f, 0.35f, new Vector2(0.45f, 1.7f)),
                LayerKind.Rain => (3.2f, 0.8f, 0.2f, 0.1f, new Vector2(0.2f, 0.8f)),
                LayerKind.Sparkle => (2.6f, 0.6f, 0.1f, 0.1f, new Vector2(0.2f, 0.8f)),
                LayerKind.Ripple => (1.6f, 0.3f, 0.1f, 0.15f, new Vector2(0.3f, 1f)),
                LayerKind.Trail => (1.8f, 0.5f, 0.2f, 0.2f, new Vector2(0.3f, 1f)),
                LayerKind.Flash => (3.5f, 1f, 0f, 0.5f, new Vector2(0.5f, 2f)),
                LayerKind.Petal => (1f, 0f, 0f, 0.8f, new Vector2(0.6f, 2.2f)),
                LayerKind.Debris => (1f, 0f, 0f, 1f, new Vector2(0.8f, 2.6f)),
                LayerKind.Tail => (1f, 0f, 0f, 0.5f, new Vector2(0.5f, 1.5f)),
                _ => (1f, 0f, 0f, 0f, new Vector2(0.2f, 0.6f)),
            };
            m.SetFloat("_Bright", bright);
            m.SetFloat("_Hot", hot);
            m.SetFloat("_Cool", kind == LayerKind.Smoke ? 0.8f : 0f);
            m.SetFloat("_Occlude", occlude);
            m.SetFloat("_Soft", soft);
            // The near-fade range goes in the x and y of a vector.
            m.SetVector("_NearFade", new Vector4(near.x, near.y, 0, 0));
            // 2990 is just below Unity's Transparent queue of 3000, so tail materials draw before
            // ordinary transparent ones.
            if (kind == LayerKind.Tail) m.renderQueue = 2990;
            materials[key] = m;
            return m;
        }

        /// <summary>
        /// The contract each layer keeps: Begin on Start, Step every frame, Stopped when emission
        /// ends, Done to report finishing, Clear for reuse, and Light to add lights. Alive counts
        /// what is still on screen.
        /// </summary>
        abstract class Layer
        {
            /// <summary>
            /// The definition entry that this layer was built from.
            /// </summary>
            public readonly EffectLayer L;
            protected Layer(EffectLayer l) { L = l; }
            public virtual int Alive => 0;
            public abstract void Begin(LayeredEffect e, float share);
            public virtual void Stopped() { }
            public abstract void Step(LayeredEffect e, float now, float dt, float share, Vector3 wind, float lamp, Color hue, float sky);
            public abstract bool Done(LayeredEffect e, float now);
            public abstract void Clear();
            public virtual void Destroy() { }
            public virtual void Light(LayeredEffect e, float now, List<(Vector3 at, Color hue, float reach, float strength)> into) { }
        }

        /// <summary>A source that glows with nothing of its own to show -- an oven's fire window, a lamp's bulb.</summary>
        sealed class LightLayer : Layer
        {
            /// <summary>
            /// Shows nothing itself; it acts only through Light and Done.
            /// </summary>
            public LightLayer(EffectLayer l) : base(l) { }
            public override void Begin(LayeredEffect e, float share) { }
            public override void Step(LayeredEffect e, float now, float dt, float share, Vector3 wind, float lamp, Color hue, float sky) { }
            /// <summary>
            /// Done once the fade has passed since stopping: Life for one-offs and 0.3 s otherwise.
            /// While emitting, StoppedAt is float.MaxValue, so this is false.
            /// </summary>
            public override bool Done(LayeredEffect e, float now) => now - e.StoppedAt > Fade(e);
            public override void Clear() { }
            float Fade(LayeredEffect e) => e.Once ? L.Life : 0.3f;
            public override void Light(LayeredEffect e, float now, List<(Vector3 at, Color hue, float reach, float strength)> into)
            {
                // While emitting, k ramps up over 0.08 s (0.04 s in gives 0.5). After stopping it
                // falls as (1-t)^2 across the fade, so a third of the way through k is about 0.44,
                // and once t reaches 1 no light is added.
                float k;
                if (e.Emitting) k = Mathf.Clamp01((now - e.Began) / 0.08f);
                else { var t = (now - e.StoppedAt) / Mathf.Max(0.05f, Fade(e)); if (t >= 1) return; k = (1 - t) * (1 - t); }
                // Two Perlin octaves weighted 0.6 and 0.4 give n of roughly 0 to 1, and each
                // effect Kind reads a different stretch of noise.
                if (L.Flicker > 0f)
                {
                    // not a sine: a real flame leads and trails
                    float n = Mathf.PerlinNoise(now * 7f + e.Kind * 1.7f, 0.3f) * 0.6f +
                              Mathf.PerlinNoise(now * 17f, 0.7f + e.Kind) * 0.4f;
                    // The factor is 1 - 0.6F + 1.2F*n, which equals 1 at n = 0.5; with Flicker 1
                    // it swings roughly from 0.4 to 1.6.
                    k *= 1f - L.Flicker * 0.6f + L.Flicker * 0.6f * 2f * n;
                }
                // Sits 0.25 above the effect and takes the first colour, so Colours needs at least
                // one entry here.
                into.Add((e.At + Vector3.up * 0.25f, Rgb(L.Colours[0]), L.Reach, L.Brightness * LightStrength * k));
            }
        }

        /// <summary>
        /// Pieces drawn by one particle system that emits nothing on its own: every piece is born
        /// here by hand, placed and thrown as the layer says.
        /// </summary>
        sealed class PiecesLayer : Layer
        {
            /// <summary>
            /// Exposed to callers through Systems and SystemOf.
            /// </summary>
            public readonly ParticleSystem System;
            /// <summary>
            /// Reused every frame to carry per-frame shader values onto the renderer.
            /// </summary>
            private readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
            private readonly ParticleSystemRenderer renderer;
            /// <summary>
            /// The material's _Bright at construction, used as the base for candle flicker.
            /// </summary>
            private readonly float bright;
            /// <summary>
            /// The fractional piece count carried from frame to frame for continuous emission.
            /// </summary>
            private float owed;
            public readonly bool Flash;
            /// <summary>
            /// One buffer shared by every pieces layer; maxParticles is capped at 2000, so a single
            /// system always fits.
            /// </summary>
            static readonly ParticleSystem.Particle[] buffer = new ParticleSystem.Particle[2048];
            /// <summary>
            /// Continuous emission gives at most this many pieces per frame.
            /// </summary>
            private const int MostBornAFrame = 64;
            /// <summary>
            /// Flips on every candle piece, so core and outer flames alternate.
            /// </summary>
            private bool core;
            /// <summary>
            /// The per-vertex data sent to the shader; UV2 and AnimBlend carry the blend between
            /// flipbook frames.
            /// </summary>
            static readonly List<ParticleSystemVertexStream> Streams = new List<ParticleSystemVertexStream>
            {
                ParticleSystemVertexStream.Position, ParticleSystemVertexStream.Normal, ParticleSystemVertexStream.Color,
                ParticleSystemVertexStream.UV, ParticleSystemVertexStream.UV2, ParticleSystemVertexStream.AnimBlend,
            };

            /// <summary>
            /// Builds a child object with its own particle system under Root, takes a cached
            /// material and configures every module through Shape.
            /// </summary>
            public PiecesLayer(LayeredEffect e, EffectLayer l, bool flash, Material shared, Func<string, Texture2D> picture) : base(l)
            {
                Flash = flash;
                var go = new GameObject(EffectLayer.Names[(int)l.Kind]);
                go.transform.SetParent(e.Root.transform, false);
                System = go.AddComponent<ParticleSystem>();
                // Stops and clears the new system straight away, so nothing shows until Begin
                // plays it.
                System.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                renderer = go.GetComponent<ParticleSystemRenderer>();
                renderer.shadowCastingMode = ShadowCastingMode.Off; renderer.receiveShadows = false;
                // May hand back a material that other layers already use, since materials are
                // cached.
                var material = LayeredEffect.Material(shared, l, l.Kind, picture, out int frames);
                bright = material.GetFloat(BrightId);
                renderer.sharedMaterial = material;
                Shape(l, frames);
            }

            /// <summary>
            /// Counts the live particles.
            /// </summary>
            public override int Alive => System.particleCount;

            /// <summary>
            /// Turns the layer's numbers into module settings; pieces come only from Emit, and Step
            /// changes only the force afterwards.
            /// </summary>
            void Shape(EffectLayer l, int frames)
            {
                var main = System.main;
                // Not looping and not playing on awake, so the only pieces are those Emit creates.
                main.loop = false; main.playOnAwake = false;
                main.duration = 1f;
                // Candle pieces live in local space and follow the transform that Step moves to
                // At; all other kinds stay in the world where they were born.
                main.simulationSpace = l.Kind == LayerKind.Candle ? ParticleSystemSimulationSpace.Local : ParticleSystemSimulationSpace.World;
                // Start speed is 0 because Emit sets each piece's velocity.
                main.startSpeed = 0f; main.startLifetime = l.Life;
                main.startSize = Mathf.Max(0.02f, l.SizeFrom);
                // Built-in gravity stays off; gravity goes through the force module so that Step
                // can scale it by Pull.
                main.gravityModifier = 0;
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                // Capacity: 4 for flash, Rate for bursts, and Rate*Life*1.3 for continuous layers
                // to cover the life jitter. Rate 20 and life 2 give 52, plus 8 makes 60, clamped
                // to 8..2000.
                float most = Flash ? 4f : l.Burst ? l.Rate : l.Rate * l.Life * 1.3f;
                main.maxParticles = Mathf.Clamp(Mathf.CeilToInt(most) + 8, 8, 2000);

                // Built-in emission and shape are both off.
                var em = System.emission; em.enabled = false;
                var sh = System.shape; sh.enabled = false;

                var vel = System.velocityOverLifetime;
                // Rising runs only when |Rise| > 0.001, with each piece getting 0.8 to 1.2 times
                // Rise upward.
                vel.enabled = Mathf.Abs(l.Rise) > 0.001f;
                vel.space = ParticleSystemSimulationSpace.World;
                vel.x = new ParticleSystem.MinMaxCurve(0f, 0f); vel.y = new ParticleSystem.MinMaxCurve(l.Rise * 0.8f, l.Rise * 1.2f); vel.z = new ParticleSystem.MinMaxCurve(0f, 0f);

                var force = System.forceOverLifetime;
                force.enabled = true; force.space = ParticleSystemSimulationSpace.World;
                // This is only a starting value; every Step rewrites it with wind and Pull.
                force.x = 0f; force.y = -l.Gravity; force.z = 0f;

                var drag = System.limitVelocityOverLifetime;
                // Drag runs only when Drag > 0; the limit of 1000 with dampen 0 leaves drag as the
                // only effect.
                drag.enabled = l.Drag > 0f;
                drag.limit = 1000f; drag.dampen = 0;
                drag.drag = l.Drag;
                drag.multiplyDragByParticleSize = false; drag.multiplyDragByParticleVelocity = false;

                var noise = System.noise;
                // Turbulence is on only when it is positive; smoke gets faster, denser noise than
                // other kinds.
                noise.enabled = l.Turbulence > 0f;
                noise.strength = l.Turbulence;
                noise.frequency = l.Kind == LayerKind.Smoke ? 0.9f : 0.45f;
                noise.scrollSpeed = l.Kind == LayerKind.Smoke ? 1.2f : 0.35f;
                noise.octaveCount = 2; noise.damping = true;
                noise.quality = ParticleSystemNoiseQuality.Medium;

                var grow = System.sizeOverLifetime;
                // The end size as a multiple of the start; any SizeFrom of 0.02 or less counts as
                // no change.
                float ratio = l.SizeFrom > 0.02f ? l.SizeTo / l.SizeFrom : 1f;
                // Size over life runs only when the size changes, or always for candles.
                grow.enabled = !Mathf.Approximately(ratio, 1f) || l.Kind == LayerKind.Candle;
                // Rain and shards scale linearly; others start at slope 2*(ratio-1) and end flat,
                // so with ratio 3 they grow fast at slope 4 and settle at 3.
                var seen = l.Kind == LayerKind.Rain || l.Kind == LayerKind.Shard ? AnimationCurve.Linear(0, 1, 1, ratio)
                    : new AnimationCurve(new Keyframe(0, 1, 0, (ratio - 1) * 2), new Keyframe(1, ratio, 0, 0));
                if (l.Kind == LayerKind.Candle)
                    // a candle's flame breathes in its own scale
                    seen = new AnimationCurve(new Keyframe(0, 0.85f), new Keyframe(1, 1.15f));
                // A constant multiplier of 1 on the curve.
                grow.size = new ParticleSystem.MinMaxCurve(1f, seen);

                var col = System.colorOverLifetime;
                col.enabled = true;
                // a candle and a flash take their colour from the start colour, so only the fade is white here
                col.color = l.Kind != LayerKind.Candle && !Flash ? Gradient(l, false)
                    : Gradient(new EffectLayer { Colours = new[] { 0xffffff }, Opacity = 1f, Kind = l.Kind }, false);

                // Flipbook only for more than one frame; the grid side is round(sqrt(frames)), so
                // 16 frames make a 4x4 sheet.
                if (frames > 1)
                {
                    int grid = Mathf.RoundToInt(Mathf.Sqrt(frames));
                    var anim = System.textureSheetAnimation;
                    anim.enabled = true; anim.mode = ParticleSystemAnimationMode.Grid;
                    anim.numTilesX = grid; anim.numTilesY = grid;
                    anim.animation = ParticleSystemAnimationType.WholeSheet;
                    anim.timeMode = ParticleSystemAnimationTimeMode.Lifetime;
                    // One pass through the whole sheet over each piece's lifetime.
                    anim.frameOverTime = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0, 0, 1, 1));
                    anim.startFrame = new ParticleSystem.MinMaxCurve(0f);
                    anim.cycleCount = 1;
                }

                // Rain stretches along its velocity, ripples lie flat, shards use a mesh and the
                // rest face the camera.
                renderer.renderMode = l.Kind switch
                {
                    LayerKind.Rain => ParticleSystemRenderMode.Stretch,
                    LayerKind.Ripple => ParticleSystemRenderMode.HorizontalBillboard,
                    LayerKind.Shard => ParticleSystemRenderMode.Mesh,
                    _ => ParticleSystemRenderMode.Billboard,
                };
                // Rain streak length grows with speed by 0.035 and a base of 1.6.
                if (l.Kind == LayerKind.Rain) { renderer.velocityScale = 0.035f; renderer.lengthScale = 1.6f; }
                if (l.Kind == LayerKind.Shard)
                {
                    renderer.mesh = EffectPictures.Shard;
                    renderer.alignment = ParticleSystemRenderSpace.Local; // oriented with the piece, tumbling
                }
                // Shards take local alignment so their mesh turns with each piece's rotation;
                // every other kind is aligned to the view.
                renderer.alignment = l.Kind == LayerKind.Shard ? ParticleSystemRenderSpace.Local : ParticleSystemRenderSpace.View;
                // A billboard is never drawn larger than 0.7 of the viewport.
                renderer.maxParticleSize = 0.7f;
                // Glowing layers skip sorting; the others are sorted by distance.
                renderer.sortMode = l.Glows ? ParticleSystemSortMode.None : ParticleSystemSortMode.Distance;
                // Nudges draw order between layers at the same distance: debris and petals are
                // pushed back and candle, rain and flash forward; flash takes -2 only when the
                // kind is not listed.
                renderer.sortingFudge = l.Kind switch
                { LayerKind.Petal => 2f, LayerKind.Debris => 3f, LayerKind.Ripple => 1f, LayerKind.Rain => -1f,
                  LayerKind.Candle => -1.5f, _ => Flash ? -2f : 0f };
                renderer.SetActiveVertexStreams(Streams);

                // Rotation over life is off except for shards.
                var rot = System.rotationOverLifetime; rot.enabled = false;
                if (l.Kind == LayerKind.Shard)
                {
                    // 3D rotation and size must be on, or Emit's rotation3D and startSize3D would
                    // not apply.
                    main.startRotation3D = true; main.startSize3D = true;
                    rot.enabled = true; rot.separateAxes = true;
                    // Spin is in degrees; each axis tumbles at a random rate between -Spin and
                    // +Spin, converted to radians.
                    float a = l.Spin * Mathf.Deg2Rad;
                    rot.x = new ParticleSystem.MinMaxCurve(-a, a);
                    rot.y = new ParticleSystem.MinMaxCurve(-a, a);
                    rot.z = new ParticleSystem.MinMaxCurve(-a, a);
                }
            }

            /// <summary>
            /// Clears leftovers from a previous run and plays before any piece is emitted.
            /// </summary>
            public override void Begin(LayeredEffect e, float share)
            {
                System.Clear(true); System.Play(true);
                owed = 0;
                // Candle pieces live in local space, so the transform must be at At before they
                // are born.
                if (L.Kind == LayerKind.Candle) System.transform.position = e.At;
                // A flash is one piece, and it never emits again.
                if (Flash) { Emit(e, 1, 1f); return; }
                // One-off effects and burst layers emit everything now; continuous layers wait for
                // Step.
                if (e.Once || L.Burst)
                {
                    // A one-off candle gives two pieces, one core and one outer; otherwise it is
                    // round(Rate*share).
                    int n = L.Kind == LayerKind.Candle && e.Once ? 2 : Mathf.RoundToInt(L.Rate * share);
                    // Rounding can give 0: Rate 1 with share 0.3 rounds to 0, so one piece is
                    // forced whenever Rate >= 1 and share > 0.05.
                    if (n == 0 && L.Rate >= 1f && share > 0.05f) n = 1;
                    Emit(e, n, share);
                }
            }

            /// <summary>
            /// Emits continuous pieces, then, only if any are alive, updates forces, shader values
            /// and bouncing.
            /// </summary>
            public override void Step(LayeredEffect e, float now, float dt, float share, Vector3 wind, float lamp, Color hue, float sky)
            {
                // Keeps candle flames on the moving effect.
                if (L.Kind == LayerKind.Candle) System.transform.position = e.At;
                // Only continuous layers of a lasting effect that is still emitting add pieces
                // here.
                if (e.Emitting && !e.Once && !L.Burst && !Flash)
                {
                    // Rate 30 with share 1 at dt 0.016 owes 0.48 pieces a frame, so frames
                    // alternate between 0 and 1 pieces. Only the fraction is kept, so whole pieces
                    // above 64 are not carried over.
                    owed += L.Rate * share * dt;
                    int n = Mathf.Min((int)owed, MostBornAFrame); owed -= (int)owed;
                    if (n > 0) Emit(e, n, share);
                }
                // Nothing alive means no forces, shader values or bounces are needed.
                if (System.particleCount == 0) return;

                var force = System.forceOverLifetime;
                // Wind acts only sideways, at half the layer's Wind, and gravity is scaled by the
                // effect's Pull.
                force.x = wind.x * L.Wind * 0.5f; force.y = -L.Gravity * e.Pull; force.z = wind.z * L.Wind * 0.5f;

                // Reads the current block first, so values set in earlier frames survive.
                renderer.GetPropertyBlock(block);
                if (L.Flicker > 0f && L.Kind == LayerKind.Candle)
                {
                    // a flame's light is never level, and each flame flickers on its own
                    float n = Mathf.PerlinNoise(now * 9f + e.Kind, 0.5f) * 0.65f
                            + Mathf.PerlinNoise(now * 23f, 1.5f + e.Kind) * 0.35f;
                    // The factor 1 - F + 2F*n leaves brightness unchanged at n = 0.5; with Flicker
                    // 0.5 it ranges from 0.5x to 1.5x bright.
                    block.SetFloat(BrightId, bright * (1f - L.Flicker + L.Flicker * 2f * n));
                }
                block.SetFloat(LayeredEffect.LampId, lamp);
                block.SetFloat(LayeredEffect.SkyId, sky);
                block.SetColor(LayeredEffect.HueId, hue);
                if (L.Kind == LayerKind.Tail) block.SetFloat(StrengthId, L.Strength);
                // Bouncing runs only for falling rain or shards, and only when a Solid test is
                // set.
                renderer.SetPropertyBlock(block);

                // falling pieces bounce off the blocks in their way, where the map says what is solid
                if (e.Solid != null && (L.Kind == LayerKind.Rain || L.Kind == LayerKind.Shard) && L.Gravity > 0f)
                    Bounce(e, dt);
            }

            /// <summary>
            /// Each piece that has moved into a solid block is put back where it was last frame and
            /// reflected off the face it crossed, losing speed.
            /// </summary>
            void Bounce(LayeredEffect e, float dt)
            {
                // Reads the live pieces into the shared buffer.
                int n = System.GetParticles(buffer);
                bool any = false;
                for (int i = 0; i < n; i++)
                {
                    var p = buffer[i];
                    var at = p.position;
                    // Blocks are unit cells, found by flooring each coordinate.
                    int bx = Mathf.FloorToInt(at.x), by = Mathf.FloorToInt(at.y), bz = Mathf.FloorToInt(at.z);
                    if (!e.Solid(bx, by, bz)) continue;
                    var v = p.velocity;
                    var before = at - v * dt; // where it came from: the face it hit along is the one it moved off
                    int ox = Mathf.FloorToInt(before.x), oy = Mathf.FloorToInt(before.y), oz = Mathf.FloorToInt(before.z);
                    // A crossing through a floor or ceiling wins: y reverses at 35% and x and z
                    // keep 60%, so (1,-5,0) becomes (0.6,1.75,0). A side crossing reverses only
                    // that axis, and a piece that was already inside the cell keeps 20% of its
                    // speed.
                    if (oy != by) { v.y = -v.y * 0.35f; v.x *= 0.6f; v.z *= 0.6f; }
                    else if (ox != bx) v.x = -v.x * 0.35f;
                    else if (oz != bz) v.z = -v.z * 0.35f;
                    else v *= 0.2f;
                    // The piece goes back to last frame's position, outside the block, with its
                    // new velocity.
                    p.velocity = v; p.position = before;
                    buffer[i] = p;
                    any = true;
                }
                // Writes back only when something bounced.
                if (any) System.SetParticles(buffer, n);
            }

            /// <summary>
            /// Creates n pieces one at a time, each with its own start point, velocity, life, size,
            /// colour and rotation.
            /// </summary>
            void Emit(LayeredEffect e, int n, float share)
            {
                // Positions come from here, not from the shape module.
                var emit = new ParticleSystem.EmitParams { applyShapeToPosition = false };
                // Pieces follow the throw only when the definition throws, the layer is marked
                // thrown and it starts from the middle.
                bool thrown = e.Def.Throw > 0f && L.Thrown && L.From == LayerFrom.Middle;
                // Its forward axis is Way; for a nearly vertical Way the up hint switches to
                // forward so the rotation stays defined.
                var thrownRight = Quaternion.LookRotation(e.Way, Mathf.Abs(e.Way.y) > 0.99f ? Vector3.forward : Vector3.up);
                for (int i = 0; i < n; i++)
                {
                    // Top is called once per piece, so each gets its own random start up the smoke
                    // column.
                    Vector3 from = L.From == LayerFrom.Top ? e.Top() : e.At;
                    Vector3 v;
                    if (thrown)
                    {
                        // thrown along Way, inside the effect's cone
                        float c = Mathf.Lerp(Mathf.Cos(e.Def.Cone * Mathf.Deg2Rad), 1f, UnityEngine.Random.value);
                        float s = Mathf.Sqrt(Mathf.Max(0f, 1 - c * c));
                        float th = UnityEngine.Random.value * 2f * Mathf.PI;
                        // Start points are spread over a disk of radius Area that faces along Way.
                        var flat = UnityEngine.Random.insideUnitCircle * L.Area;
                        from += thrownRight * new Vector3(flat.x, flat.y, 0);
                        // The local direction (s cos th, s sin th, c) is turned into the world, at
                        // Throw times 0.85 to 1.15.
                        v = thrownRight * (new Vector3(s * Mathf.Cos(th), s * Mathf.Sin(th), c) * (e.Def.Throw * UnityEngine.Random.Range(0.85f, 1.15f)));
                    }
                    else
                    {
                        // Otherwise pieces start inside a sphere of radius Area and fly in any
                        // direction.
                        from += UnityEngine.Random.insideUnitSphere * L.Area;
                        var dir = UnityEngine.Random.onUnitSphere;
                        // Against flips any direction pointing away from Way into the half that
                        // faces it.
                        if (e.Against && Vector3.Dot(dir, e.Way) < 0) dir = -dir;
                        // Speed is 55% to 100% of Speed.
                        v = dir * (L.Speed * UnityEngine.Random.Range(0.55f, 1f));
                    }
                    // Adds random spread and a share (Inherit) of the effect's own velocity.
                    v += UnityEngine.Random.insideUnitSphere * L.Spread + e.Velocity * L.Inherit;
                    // Candle positions become relative to At, where the local-space transform
                    // sits.
                    if (L.Kind == LayerKind.Candle) from -= e.At;
                    // Ripples ignore all of the above: they sit on the ground under the effect and
                    // do not move.
                    if (L.Kind == LayerKind.Ripple) { from = Ground(e, e.At); v = Vector3.zero; }
                    emit.position = from; emit.velocity = v;

                    float life = L.Life * UnityEngine.Random.Range(0.8f, 1.2f);
                    // A flash lives exactly Life; other pieces live 80% to 120% of it.
                    emit.startLifetime = Flash ? L.Life : life;
                    // Size is SizeFrom (at least 0.02) times 0.8 to 1.2.
                    float size = Mathf.Max(0.02f, L.SizeFrom) * UnityEngine.Random.Range(0.8f, 1.2f);
                    if (L.Kind == LayerKind.Candle)
                    {
                        // Every other candle piece is a core: half size, first colour at full
                        // Opacity; the rest use the last colour at 70% Opacity.
                        core = !core;
                        size = core ? size * 0.5f : size;
                        emit.startColor = Rgb(core ? L.Colours[0] : L.Colours[L.Colours.Length - 1], L.Opacity * (core ? 1f : 0.7f));
                    }
                    else if (Flash) emit.startColor = Rgb(L.Colours[0]);
                    else emit.startColor = Color.white;
                    // Non-candle, non-flash pieces start white and take their colour from the
                    // colour-over-life gradient.
                    emit.startSize = size;
                    // Shards get a random 3D orientation and uneven width, height and depth, so no
                    // two look alike.
                    if (L.Kind == LayerKind.Shard)
                    {
                        emit.rotation3D = new Vector3(UnityEngine.Random.value * 360f, UnityEngine.Random.value * 360f, UnityEngine.Random.value * 360f);
                        emit.startSize3D = new Vector3(size * UnityEngine.Random.Range(0.6f, 1f),
                            size * UnityEngine.Random.Range(0.9f, 1.4f), size * UnityEngine.Random.Range(0.5f, 0.9f));
                    }
                    else { emit.rotation = UnityEngine.Random.value * 360f; emit.angularVelocity = UnityEngine.Random.Range(-L.Spin, L.Spin); }
                    // Emits this one piece with its settings.
                    System.Emit(emit, 1);
                }
            }

            /// <summary>
            /// Looks at the effect's own cell and the three below it and returns the point 0.04
            /// above the first solid one. At y 5.3 with cell 4 solid it returns y 5.04; with no
            /// hit, or no Solid test, it returns the point unchanged.
            /// </summary>
            static Vector3 Ground(LayeredEffect e, Vector3 at)
            {
                if (e.Solid == null) return at;
                int x = Mathf.FloorToInt(at.x), z = Mathf.FloorToInt(at.z);
                int y0 = Mathf.FloorToInt(at.y);
                for (int d = 0; d <= 3; d++) if (e.Solid(x, y0 - d, z)) return new Vector3(at.x, y0 - d + 1.04f, at.z);
                return at;
            }

            /// <summary>
            /// Done once no pieces remain and 0.05 s have passed since stopping; while emitting,
            /// StoppedAt is float.MaxValue, so this stays false.
            /// </summary>
            public override bool Done(LayeredEffect e, float now) => System.particleCount == 0 && now - e.StoppedAt > 0.05f;
            /// <summary>
            /// Removes the pieces but leaves the system playing.
            /// </summary>
            public override void Clear() => System.Clear(true);

            public override void Light(LayeredEffect e, float now, List<(Vector3 at, Color hue, float reach, float strength)> into)
            {
                // Only flash pieces give light.
                if (!Flash) return;
                // Fades as (1-f)^2 over Life from the start, so halfway through the strength is a
                // quarter.
                float f = (now - e.Began) / Mathf.Max(0.05f, L.Life);
                if (f >= 1) return;
                // Placed 0.3 above the effect, in the first colour.
                into.Add((e.At + Vector3.up * 0.3f, Rgb(L.Colours[0]), L.Reach, L.Brightness * LightStrength * (1 - f) * (1 - f)));
            }
        }

        /// <summary>
        /// A line drawn behind the effect while it moves and emits; a one-off effect leaves none.
        /// </summary>
        sealed class TrailLayer : Layer
        {
            /// <summary>
            /// Follows the effect's position and draws a line while it emits.
            /// </summary>
            private readonly TrailRenderer trail;
            /// <summary>
            /// Set by Begin and cleared by Clear; until Begin, Step neither moves the trail nor
            /// switches it on.
            /// </summary>
            private bool started;

            /// <summary>
            /// Builds a child trail under Root and configures its time, width, colours and material
            /// from the layer.
            /// </summary>
            public TrailLayer(LayeredEffect e, EffectLayer l, Material shared, Func<string, Texture2D> picture) : base(l)
            {
                var go = new GameObject("Trail");
                go.transform.SetParent(e.Root.transform, false);
                trail = go.AddComponent<TrailRenderer>();
                // Points last Life seconds, at least 0.05.
                trail.time = Mathf.Max(0.05f, l.Life);
                trail.minVertexDistance = 0.06f;
                trail.alignment = LineAlignment.View;
                trail.textureMode = LineTextureMode.Stretch;
                trail.numCapVertices = 2;
                trail.shadowCastingMode = ShadowCastingMode.Off; trail.receiveShadows = false;
                // Width eases from 1 to SizeTo/SizeFrom along the trail, or to 0 when SizeFrom is
                // not positive.
                trail.widthCurve = new AnimationCurve(new Keyframe(0, 1), new Keyframe(1, l.SizeFrom > 0 ? l.SizeTo / l.SizeFrom : 0));
                trail.widthMultiplier = Mathf.Max(0.02f, l.SizeFrom);
                // Uses the trail fade shape, opaque at the head.
                trail.colorGradient = LayeredEffect.Gradient(l, true);
                // Always takes a Trail-kind material, whatever the layer's own kind.
                trail.material = LayeredEffect.Material(shared, l, LayerKind.Trail, picture, out _);
                // Stays off until Begin.
                trail.emitting = false;
            }

            public override void Begin(LayeredEffect e, float share)
            {
                // Old points are cleared and the transform moved to At before emitting is turned
                // on, so the new trail starts at the effect.
                trail.Clear();
                trail.transform.position = e.At;
                // One-off effects draw no trail.
                trail.emitting = !e.Once;
                started = true;
            }

            public override void Step(LayeredEffect e, float now, float dt, float share, Vector3 wind, float lamp, Color hue, float sky)
            {
                if (!started) return;
                trail.transform.position = e.At;
                // Emission follows the effect, so the trail ends once Stop has been called.
                trail.emitting = e.Emitting;
            }

            public override void Stopped() => trail.emitting = false;
            /// <summary>
            /// Done once the last points have outlived the trail time, plus 0.05 s, after stopping.
            /// </summary>
            public override bool Done(LayeredEffect e, float now) => !e.Emitting && now - e.StoppedAt > trail.time + 0.05f;
            /// <summary>
            /// started goes false, so Step leaves the trail alone until the next Begin.
            /// </summary>
            public override void Clear() { trail.Clear(); trail.emitting = false; started = false; }
            /// <summary>
            /// Counts as one live piece while any trail points remain.
            /// </summary>
            public override int Alive => started && trail.positionCount > 0 ? 1 : 0;
        }
    }
}
