using System;
using System.Collections.Generic;
using Vellevan.Core;
using Vellevan.Net;
using UnityEngine;

namespace Vellevan
{
    // Draws server-fired effects and shows the cues of the animations that are running
    // (docs/EFFECTS.md, docs/ANIMATION.md). One system is kept per kind, and a burst is emitted
    // from the place the server fired at, so it costs nothing to watch (docs/THEMES.md).
    // The bursts come once, the cues keep streaming and the animation heard is the one running
    // (docs/NON-BLOCKING.md).
    [DefaultExecutionOrder(75)]
    public sealed class EffectsView : MonoBehaviour
    {
        public Game game;
        public MoodView mood;
        public Camera eye;

        [Tooltip("Vellevan/Particles with no picture of its own: Generated/M_Particles.mat. Each effect gets a copy.")]
        public Material particles;

        // The living ones kept and dealt with at once aimed at places. Layered effects ride along
        // class by class: at this size there aren't that many alive, always (docs/EFFECTS.md).
        public const int MostAlive = 64;

        // How close the eye has to be before an effect's sprites are drawn at all.
        public const float Near = 56f;

        private MaterialPropertyBlock lampBlock;

        private static readonly int LampId = Shader.PropertyToID("_Lamp");

        private static readonly int SkyId = Shader.PropertyToID("_Sky");

        private static readonly int HueId = Shader.PropertyToID("_LampColor");
        private readonly List<Alive> alive = new();
        private readonly Stack<ParticleSystem> spare = new();
        private readonly Dictionary<int, Material> looks = new();

        private readonly Dictionary<long, int> blocks = new();
        private int[] ofBlock = new int[0];
        private readonly List<(float rank, long key, int kind, Vector3 at)> wanted = new();
        private int[][] ofState = new int[0][];
        /// <summary>
        /// Marker key for entries that aren't standing on a block or a placed effect. Block keys
        /// are never negative, and placed effects use -1 - index, so long.MinValue can't collide
        /// with either.
        /// </summary>
        private const long Fired = long.MinValue;
        private readonly List<Aimed> aiming = new();
        private Texture2D dot;
        private GameClient hooked;
        private World world;
        private LevelArt artShown;
        private float nextLook;
        private readonly Dictionary<int, Stack<LayeredEffect>> layeredSpare = new();

        // How long a piece made different reads still out at the far end.
        private const float MostLayeredSeconds = 30f;

        // The running animations' own ways of making an effect appear (docs/ANIMATION.md).
        private AnimalsView animalsView;

        // A reading with no velocity is a place held still, and the body beside itself sets its
        // settling by how long against the ground it lay (docs/EFFECTS.md).
        // An own body's mouth is 'OwnAhead' from its eye down by 'OwnBelow' — the eye carried
        // to where the body is the whole time, and third person taken back away; a far one's is
        // the body's eye over its feet, out along its own look the same way (docs/EFFECTS.md).
        public const float OwnAhead = 0.6f;

        public const float OwnBelow = 0.3f;
        private const int MostBornAFrame = 64;

        /// <summary>Known effects in the world right now, for the dev session.</summary>
        public int AliveCount => alive.Count;

        private Material layeredMaterial;
        private readonly List<(Vector3 at, Color colour, float range, float intensity)> lightsWanted = new();
        private readonly List<Light> lights = new();
        private Plane[] frustum = new Plane[6];
        private float budgetShare = 1f;
        private readonly Dictionary<int, Riding> riding = new();
        public Func<int> DigPieces;
        public Func<int> HitPieces;

        // Fewer lights on a device that asked for less, kept near the eye (docs/EFFECTS.md).
        public const int MostLights = 8;

        // The near and the far of how much of an effect's own length a piece is given: all of it
        // close to, and the rest far off (docs/EFFECTS.md).
        public const float FullNear = 14f;
        public const float FarShare = 0.3f;

        // A piece the camera isn't looking at is given a share of its life less each minute its
        // place kept between looks, at the slowest rate a device asked for, held still at the floor
        // a piece needs to read (docs/EFFECTS.md).
        public const float OutOfView = 0.25f;

        // How many layered pieces each effects detail keeps alive at once, off the device's own
        // frame budget: Economy, Balanced, High (docs/BASE-GAME.md). The far end is given a share
        // of whatever is spare (docs/EFFECTS.md).
        public static readonly int[] Budgets = { 1500, 4000, 9000 };

        // Scripted ones an animation started: one per actor a time, so a cast can not leak into
        // the animals the world carries (docs/EFFECTS.md).
        public const int MostScripted = 32;
        private readonly Dictionary<int, Scripted> scripted = new();
        private readonly List<int> scriptedDone = new();
        private int nextScripted = 1;


        /// <summary>
        /// Packs a cell into one long: x in bits 0-16, z in bits 17-33, y from bit 34 up. x and z
        /// must stay below 131072, or they spill into the next field. Example: (3, 2, 5) gives 3 |
        /// 5&lt;&lt;17 | 2&lt;&lt;34.
        /// </summary>
        private static long CellKey(int x, int y, int z) => x | ((long)z << 17) | ((long)y << 34);

        /// <summary>Particles alive across them (layered ones counted by pieces).</summary>
        public int Particles
        {
            get
            {
                int total = 0;
                foreach (EffectsView.Alive entry in alive)
                {
                    if (entry.System) total += entry.System.particleCount;
                    else if (entry.Layered != null) total += entry.Layered.Pieces;
                }

                return total;
            }
        }

        /// <summary>Blocks that currently have an effect standing on them.</summary>
        public int BlocksWithEffects => blocks.Count;

        private void OnEnable() => SceneOrigin.Moved += OriginMoved;

        private void OnDisable() => SceneOrigin.Moved -= OriginMoved;

        // Local space is the square's: the world's own points go through SceneOrigin, so a
        // rebase carries this whole system with the square (docs/WORLD.md).
        private void OriginMoved(Vector3 shift) => SceneOrigin.ShiftChildren(transform, shift);

        public DigView Dig { get; private set; }

        private void Awake()
        {
            dot = MadeSounds.Dot(32);
            Dig = gameObject.AddComponent<DigView>();
            Dig.effects = this;
        }

        private void OnDestroy()
        {
            foreach (Material look in looks.Values)
                if (look) Destroy(look);
            if (dot) Destroy(dot);
            ForgetLayered();
            if (layeredMaterial) Destroy(layeredMaterial);
        }

        private void Follow(GameClient client)
        {
            // Nothing to rebuild while the same client, art and world are still shown. Any change
            // tears down every effect and every cached material, then hooks onto the new world.
            if (client == hooked && (client == null || (game.Art == artShown && client.World == world))) return;
            if (hooked != null) hooked.BlockSet -= BlockSet;
            if (world != null)
            {
                world.ColumnMadeNow -= ColumnMade;
                world.ColumnDropped -= ColumnDropped;
            }

            // Everything shown belongs to the old world or art, so it is all retired before the
            // new tables are built.
            foreach (EffectsView.Alive entry in alive) Retire(entry);
            alive.Clear();
            foreach (EffectsView.Aimed entry in aiming) Retire(entry.Shown);
            aiming.Clear();
            ForgetLayered();
            ForgetScripted();
            foreach (Material look in looks.Values)
                if (look) Destroy(look);
            looks.Clear();
            blocks.Clear();
            hooked = client;
            artShown = client != null ? game.Art : null;
            world = client != null ? client.World : null;
            nextLook = 0f;
            if (client == null) return;
            client.BlockSet += BlockSet;
            world.ColumnMadeNow += ColumnMade;
            world.ColumnDropped += ColumnDropped;
            // What each block's colliding state stands on, from the definitions in force.
            Definitions defs = client.Defs;
            // At least one slot is kept, so the block-id index works even when the definitions
            // list no blocks. Block 0 is always -1.
            ofBlock = new int[Math.Max(1, defs.Blocks.Count)];
            ofState = new int[ofBlock.Length][];
            bool any = false;
            for (int block = 0; block < ofBlock.Length; block++)
            {
                // -1 means the block has no effect. Block 0 and ids past the definitions never get
                // one.
                ofBlock[block] = block > 0 && block < defs.Blocks.Count && defs.Blocks[block].Effect.Length > 0
                    ? defs.EffectIndex(defs.Blocks[block].Effect)
                    : -1;
                any |= ofBlock[block] >= 0;
                if (block == 0 || block >= defs.Blocks.Count) continue;
                // Only the blocks a state says something about get their own list (docs/BRICKS.md);
                // the rest stand on the block's own effect.
                if (!defs.Blocks[block].States.Exists(st => st.Effect.Length > 0)) continue;
                List<BlockStateDef> states = defs.Blocks[block].States;
                ofState[block] = new int[states.Count];
                for (int state = 0; state < states.Count; state++)
                {
                    string named = states[state].Effect;
                    // An empty state effect falls back to the block's own effect. "-" turns it off
                    // for that state. Any other name is looked up.
                    ofState[block][state] = named.Length == 0
                        ? ofBlock[block]
                        : named == "-"
                            ? -1
                            : defs.EffectIndex(named);
                    any |= ofState[block][state] >= 0;
                }
            }

            // With no effect on any block, scanning the world is skipped.
            if (!any) return;
            world.ForEachBlock((x, y, z, block) =>
            {
                int kind = EffectOf(x, y, z, block);
                if (kind >= 0) blocks[CellKey(x, y, z)] = kind;
            });
        }

        /// <summary>The burst's mouth: its own stand, or a part of an animal, moving (docs/EFFECTS.md).</summary>
        private int EffectOf(int x, int y, int z, ushort block)
        {
            // Ids outside the table built by Follow have no effect.
            if (block >= ofBlock.Length) return -1;
            int[] named = block < ofState.Length ? ofState[block] : null;
            if (named == null) return ofBlock[block];
            // The colliding state stands the cell on: when it carries its own effect that is the mouth.
            int form = world.FormIn(x, y, z).State;
            // A state index outside the list falls back to the block's own effect.
            return form >= 0 && form < named.Length ? named[form] : ofBlock[block];
        }

        private void ColumnMade(int pcx, int pcz)
        {
            // Skips the scan when no block or state carries an effect. Otherwise all 16x16 cells
            // of the column are read at every height.
            if (ofBlock == null) return;
            bool any = false;
            foreach (int kind in ofBlock) any |= kind >= 0;
            foreach (int[] states in ofState)
                if (states != null)
                    foreach (int kind in states)
                        any |= kind >= 0;
            if (!any) return;
            // The column's cells run from pcx<<4 to pcx<<4 + 15 (and the same for z). Column 2,
            // for example, covers cells 32-47.
            for (int y = 0; y < world.SizeY; y++)
            for (int z = pcz << 4; z < (pcz << 4) + 16; z++)
            for (int x = pcx << 4; x < (pcx << 4) + 16; x++)
            {
                ushort block = world.Get(x, y, z);
                int kind = block > 0 ? EffectOf(x, y, z, block) : -1;
                if (kind >= 0) blocks[CellKey(x, y, z)] = kind;
            }
        }

        private void ColumnDropped(int pcx, int pcz)
        {
            if (blocks.Count == 0) return;
            List<long> gone = new();
            foreach (long key in blocks.Keys)
                if ((int)((key & 0x1FFFF) >> 4) == pcx && (int)((key >> 17 & 0x1FFFF) >> 4) == pcz) gone.Add(key);
            foreach (long key in gone) blocks.Remove(key);
        }

        private void BlockSet(Cell c, ushort before, ushort after)
        {
            // Cells outside the world are ignored. Otherwise the standing entry follows the new
            // block: it is added, replaced or removed.
            if (world == null || !world.Inside(c)) return;
            long key = CellKey(c.X, c.Y, c.Z);
            int kind = EffectOf(c.X, c.Y, c.Z, after);
            if (kind >= 0) blocks[key] = kind;
            else blocks.Remove(key);
            // Forces the next LateUpdate to do a full look, so the change shows without waiting up
            // to 0.3 s.
            nextLook = 0f;
        }

        /// <summary>
        /// Unpacks 0xRRGGBB into 0-1 channels. For example, 0xFF8000 gives (1, 0.502, 0).
        /// </summary>
        private static Color Rgb(int rgb, float alpha) => new(((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f,
            (rgb & 0xFF) / 255f, alpha);

        /// <summary>
        /// One material per effect kind, built on first use and cleared when the world or art
        /// changes. Effects with no picture use the dot texture.
        /// </summary>
        private Material Look(int kind, EffectDef def)
        {
            if (looks.TryGetValue(kind, out Material look)) return look;
            look = new Material(particles) { name = "Effect " + def.Name };
            Texture2D picture = game.Art != null && def.Picture.Length > 0
                ? game.Art.Picture(def.Picture)
                : null;
            look.SetTexture("_Tex", picture != null ? picture : dot);
            // Pictures are lit like the rest of the world; glowing ones like lamps (docs/EFFECTS.md).
            look.SetFloat("_SrcBlend", def.Glow
                ? 1
                : 5);
            look.SetFloat("_DstBlend", def.Glow && def.Throw <= 0f
                ? 1
                : 10);
            look.SetFloat("_Glow", def.Glow
                ? 1f
                : 0f);
            looks[kind] = look;
            return look;
        }

        /// <summary>
        /// Reuses a parked system when one is spare. New ones start stopped and cleared, as
        /// shadowless billboards under this transform.
        /// </summary>
        private ParticleSystem Take()
        {
            if (spare.Count > 0)
            {
                ParticleSystem recycled = spare.Pop();
                recycled.gameObject.SetActive(true);
                return recycled;
            }

            GameObject child = new("Effect");
            child.transform.SetParent(transform, false);
            ParticleSystem ps = child.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystemRenderer pr = child.GetComponent<ParticleSystemRenderer>();
            pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            pr.receiveShadows = false;
            pr.renderMode = ParticleSystemRenderMode.Billboard;
            return ps;
        }

        // Everything between a burst and a lasting reading is tunable in the descriptor
        // (docs/EFFECTS.md).
        private void Shape(ParticleSystem ps, int kind, EffectDef def, bool lasting)
        {
            // Clears whatever a recycled system still held from the kind it showed before.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = ps.main;
            main.loop = true;
            main.playOnAwake = false;
            // World simulation space means particles already out stay put when the emitter moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // Life, size and throw are jittered by about 15-20% either way. A Life of 2, for
            // example, gives 1.6-2.4 s.
            main.startLifetime = new ParticleSystem.MinMaxCurve(def.Life * 0.8f, def.Life * 1.2f);
            main.startSpeed = 0f;
            // Size is floored at 0.02 so SizeTo / SizeFrom further down never divides by zero.
            main.startSize = new ParticleSystem.MinMaxCurve(Mathf.Max(0.02f, def.SizeFrom) * 0.85f,
                Mathf.Max(0.02f, def.SizeFrom) * 1.15f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, def.Spin > 0f
                ? Mathf.PI * 2f
                : 0f);
            main.gravityModifier = 0f;
            // Room for the steady stream over a jittered life plus the burst and 8 spare, held
            // between 16 and 1200. For example, Rate 20, Life 2 and Burst 10 gives ceil(52) + 18 =
            // 70.
            main.maxParticles = Mathf.Clamp(Mathf.CeilToInt(def.Rate * def.Life * 1.3f) + def.Burst + 8, 16, 1200);

            ParticleSystem.EmissionModule emission = ps.emission;
            // Only a lasting effect with a positive Rate streams. Bursts are emitted by hand by
            // the caller.
            emission.enabled = lasting && def.Rate > 0f;
            emission.rateOverTime = def.Rate;

            ParticleSystem.ShapeModule shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = Mathf.Max(0.01f, def.Area);
            ps.transform.rotation = Quaternion.identity;
            // A burst that carries goes out the way its mouth looks, held in a cone about the look
            // (docs/EFFECTS.md): Throw is the speed and Cone the half-angle, the rest is the shape's.
            if (def.Throw > 0f)
            {
                main.startSpeed = new ParticleSystem.MinMaxCurve(def.Throw * 0.85f, def.Throw * 1.15f);
                shape.shapeType = ParticleSystemShapeType.Cone;
                shape.angle = Mathf.Clamp(def.Cone, 0f, 60f);
                shape.radiusThickness = 1f;
                shape.arc = 360f;
                // Turns the cone's local +Z to world up. A caller may rotate the transform
                // afterwards to aim the cone.
                ps.transform.rotation = Quaternion.LookRotation(Vector3.up, Vector3.forward);
            }

            ParticleSystem.VelocityOverLifetimeModule velocity = ps.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.World;
            velocity.x = new ParticleSystem.MinMaxCurve(-def.Spread, def.Spread);
            velocity.y = new ParticleSystem.MinMaxCurve(def.Rise * 0.8f, def.Rise * 1.2f);
            velocity.z = new ParticleSystem.MinMaxCurve(-def.Spread, def.Spread);

            ParticleSystem.SizeOverLifetimeModule size = ps.sizeOverLifetime;
            size.enabled = !Mathf.Approximately(def.SizeFrom, def.SizeTo);
            size.size = new ParticleSystem.MinMaxCurve(1f,
                AnimationCurve.Linear(0f, 1f, 1f, def.SizeTo / Mathf.Max(0.02f, def.SizeFrom)));

            ParticleSystem.RotationOverLifetimeModule rotate = ps.rotationOverLifetime;
            rotate.enabled = def.Spin > 0f;
            rotate.z = new ParticleSystem.MinMaxCurve(-def.Spin * Mathf.Deg2Rad, def.Spin * Mathf.Deg2Rad);

            ParticleSystem.ColorOverLifetimeModule colour = ps.colorOverLifetime;
            colour.enabled = true;
            Gradient gradient = new();
            gradient.SetKeys(
                new[]
                    { new GradientColorKey(Rgb(def.ColourFrom, 1f), 0f), new GradientColorKey(Rgb(def.ColourTo, 1f), 1f) },
                new[]
                {
                    new GradientAlphaKey(0f, 0f), new GradientAlphaKey(def.AlphaFrom, 0.08f),
                    new GradientAlphaKey(def.AlphaTo, 1f),
                });
            colour.color = gradient;

            ps.GetComponent<ParticleSystemRenderer>().sharedMaterial = Look(kind, def);
        }

        /// <summary>
        /// Layered effects go back to their per-kind spare stack. Legacy systems are cleared,
        /// deactivated and pushed onto the spare stack for Take.
        /// </summary>
        private void Retire(EffectsView.Alive entry)
        {
            if (entry.Layered != null)
            {
                GiveLayered(entry.Layered);
                entry.Layered = null;
                return;
            }

            if (!entry.System) return;
            entry.System.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            entry.System.gameObject.SetActive(false);
            spare.Push(entry.System);
        }

        private EffectsView.Alive Begin(long key, int kind, Vector3 at, EffectDef def, bool lasting)
        {
            EffectsView.Alive entry = Make(key, kind, at, def, lasting);
            alive.Add(entry);
            return entry;
        }

        // Whichever way the effect is carried; Begin keeps the ones taken from the render list,
        // Aim the ones that follow a part of an animal.
        private EffectsView.Alive Make(long key, int kind, Vector3 at, EffectDef def, bool lasting)
        {
            if (def.Layered && LayeredMaterial())
            {
                EffectsView.Alive entry = new()
                    { Kind = kind, At = at, Key = key, Layered = TakeLayered(kind, def) };
                entry.Layered.Start(at, Vector3.up, lasting, false, ShareAt(at, eye ? eye.transform.position : at),
                    Time.unscaledTime);
                return entry;
            }

            EffectsView.Alive legacy = new() { System = Take(), Kind = kind, At = at, Key = key };
            legacy.System.transform.position = at;
            Shape(legacy.System, kind, def, lasting);
            legacy.System.Play();
            return legacy;
        }

        private void LateUpdate()
        {
            GameClient client = game != null && game.Playing
                ? game.Client
                : null;
            Follow(client);
            // Nothing is shown without a client, a camera and the base particle material.
            if (client == null || !eye || !particles) return;
            Definitions defs = client.Defs;
            float now = Time.unscaledTime;
            Vector3 camera = eye.transform.position;
            // The bursts whose cause arrived since the last look, lit where they are fired.
            foreach (EffectNews news in client.TakeEffects())
            {
                if (news.Kind < 0 || news.Kind >= defs.Effects.Count) continue;
                EffectDef def = defs.Effects[news.Kind];
                Vector3 at = SceneOrigin.Of(news.X, news.Y, news.Z);
                // Server bursts are kept out to twice Near, since 4·Near² is (2·Near)². Standing
                // effects are cut off at Near itself.
                if ((at - camera).sqrMagnitude > 4f * EffectsView.Near * EffectsView.Near) continue;
                // A lasting one keeps the server's alive alone; its burst, if an emitter has none,
                // stays whatever the descriptor says (docs/EFFECTS.md).
                EffectsView.Alive entry = Begin(EffectsView.Fired, news.Kind, at, def, news.Seconds > 0f);
                // Bursts, and lasting effects with no stream, get their particles emitted by hand
                // at once.
                if (entry.Layered == null && (news.Seconds <= 0f || def.Rate <= 0f))
                    entry.System.Emit(Mathf.Max(1, def.Burst));
                entry.Until = now + news.Seconds;
                // Legacy entries outlast their end by 1.3 × Life, the longest a jittered particle
                // can live. Layered ones get MostLayeredSeconds at most, and usually end earlier
                // when Done reports.
                entry.Gone = entry.Layered != null
                    ? now + news.Seconds + EffectsView.MostLayeredSeconds
                    : entry.Until + def.Life * 1.3f;
            }

            // Legacy fires end on their seconds and are gone when their particles are. A layered
            // fire is also gone when every piece and light has been (docs/EFFECTS.md).
            for (int i = alive.Count - 1; i >= 0; i--)
            {
                EffectsView.Alive entry = alive[i];
                // Only fired entries time out here. Standing ones are managed by the full look
                // below.
                if (entry.Key != EffectsView.Fired) continue;
                if (entry.Layered != null)
                {
                    if (now >= entry.Until) entry.Layered.Stop(now);
                    if (entry.Layered.Done(now) || now >= entry.Gone)
                    {
                        Retire(entry);
                        alive.RemoveAt(i);
                    }

                    continue;
                }

                if (now >= entry.Until)
                {
                    ParticleSystem.EmissionModule emission = entry.System.emission;
                    if (emission.enabled) emission.enabled = false;
                }

                if (now >= entry.Gone)
                {
                    Retire(entry);
                    alive.RemoveAt(i);
                }
            }

            this.Aim(client, defs, now, camera);
            StepScripted(now);
            // What the world carries, kept and painted at the quicker rate so it reads as the
            // moment it happened without dealing with everything it could hold on that account.
            if (now < nextLook)
            {
                Carry(defs);
                return;
            }

            nextLook = now + 0.3f;
            wanted.Clear();
            World world = client.World;
            for (int i = 0; i < world.Effects.Count; i++)
            {
                PlacedEffect placed = world.Effects[i];
                if (placed.Kind < 0 || placed.Kind >= defs.Effects.Count) continue;
                Vector3 at = SceneOrigin.Of(placed.X, placed.Y, placed.Z);
                float rank = (at - camera).sqrMagnitude;
                if (rank > EffectsView.Near * EffectsView.Near) continue;
                // The number kept among each kind's own standings, so there is still one system per
                // kind a frame regardless of how many come and go.
                wanted.Add((rank, -1 - i, placed.Kind, at));
            }

            foreach (KeyValuePair<long, int> block in blocks)
            {
                // Reads x, z and y back out of the CellKey layout. y is everything above bit 34,
                // so no mask is applied to it.
                int x = (int)(block.Key & 0x1FFFF), z = (int)((block.Key >> 17) & 0x1FFFF),
                    y = (int)(block.Key >> 34);
                Vector3 at = SceneOrigin.OfBlocks(x + .5f, y + 1.15f, z + .5f);
                float rank = (at - camera).sqrMagnitude;
                if (rank > EffectsView.Near * EffectsView.Near) continue;
                wanted.Add((rank, block.Key, block.Value, at));
            }

            // Nearest first, so the cap below drops the farthest.
            wanted.Sort((a, b) => a.rank.CompareTo(b.rank));
            // What is running counts against the frame's room too, kept first, or it would stop the
            // long ones and be thrown among the collectibles (docs/ANIMATION.md).
            int running = aiming.Count;
            foreach (EffectsView.Alive entry in alive) if (entry.Key == EffectsView.Fired) running++;
            int roomForHalted = Mathf.Max(0, EffectsView.MostAlive - running);
            if (wanted.Count > roomForHalted) wanted.RemoveRange(roomForHalted, wanted.Count - roomForHalted);

            for (int i = alive.Count - 1; i >= 0; i--)
            {
                EffectsView.Alive entry = alive[i];
                if (entry.Key == EffectsView.Fired) continue;
                // A standing entry survives only if its key is still wanted with the same kind. A
                // block whose effect kind changed is therefore rebuilt.
                if (wanted.FindIndex(w => w.key == entry.Key && w.kind == entry.Kind) >= 0) continue;
                Retire(entry);
                alive.RemoveAt(i);
            }

            foreach ((_, long key, int kind, Vector3 at) in wanted)
                if (alive.FindIndex(a => a.Key == key) < 0)
                    Begin(key, kind, at, defs.Effects[kind], true);
            Carry(defs);
        }

        /// <summary>The burst a registration's mouth got, shown at once (docs/EFFECTS.md).</summary>
        public void FireAt(int kind, Vector3 at)
        {
            GameClient client = game != null && game.Playing
                ? game.Client
                : null;
            // Effect kinds out of range, or no client or material, do nothing.
            if (client == null || !particles || kind < 0 || kind >= client.Defs.Effects.Count) return;
            Follow(client);
            EffectDef def = client.Defs.Effects[kind];
            EffectsView.Alive entry = Begin(EffectsView.Fired, kind, at, def, false);
            if (entry.Layered == null) entry.System.Emit(Mathf.Max(1, def.Burst));
            // The burst ends now and is retired once its particles have lived out.
            entry.Until = Time.unscaledTime;
            entry.Gone = entry.Until + (entry.Layered != null
                ? EffectsView.MostLayeredSeconds
                : def.Life * 1.3f);
            FiredAtPlaces++;
            LastFiredAt = at;
        }

        /// <summary>Bursts put down since (tests and the session's counts).</summary>
        public int FiredAtPlaces { get; private set; }

        /// <summary>Where the last burst the shim put down was made (the session test reads it).</summary>
        public Vector3 LastFiredAt { get; private set; }

        // What the world carries each frame, so the effects drift with it (docs/EFFECTS.md):
        // the moving air and, for those that ask, their own settling below or the shared pull.
        // A cloud, a swirl of gnats, a fall of leaves, dust that floats off and settles: every
        // effect the engine has now, none of them one absolute figure (docs/THEMES.md).
        private void Carry(Definitions defs)
        {
            // Read from the world each look: a definition arriving once would be turned against
            // every body at its spawn (docs/EFFECTS.md).
            Vector3 wind = mood != null ? mood.Wind : Vector3.zero;
            LightField field = game.worldView ? game.worldView.Light : null;
            // What this effect was given: the block's own, asked for about once a look so the
            // torch is lit from what is around it (docs/EFFECTS.md).
            if (lampBlock == null)
                lampBlock = new MaterialPropertyBlock();
            foreach (EffectsView.Alive entry in alive) CarryOne(entry, defs, wind, field);
            foreach (EffectsView.Aimed entry in aiming) CarryOne(entry.Shown, defs, wind, field);
            foreach (EffectsView.Scripted entry in scripted.Values) CarryOne(entry.Shown, defs, wind, field);
            // A gone body's air is put down and the carry is given back, once (docs/EFFECTS.md).
            RidingLost(Time.unscaledTime);
            StepLayered(defs, wind);
        }

        /// <summary>The app's pull on something here, in blocks a second: the applied gravity scaled by what the block there has of its own (docs/EFFECTS.md).</summary>
        private float PullAt(Vector3 at)
        {
            // With no world the pull is 1. Otherwise it is the gravity the world reports for that
            // spot, converted from fixed point.
            if (world == null) return 1f;
            World w = world;
            long x = Fix.PlaceFrom(at.x), y = Fix.PlaceFrom(at.y), z = Fix.PlaceFrom(at.z);
            Felt felt = default;
            BodyPhysics physics = BodyPhysics.None;
            w.Feel(x, y, z, ref physics, out felt);
            return Fix.ToFloat(felt.Gravity);
        }

        private void CarryOne(EffectsView.Alive entry, Definitions defs, Vector3 wind, LightField field)
        {
            // Skips layered entries, which have no System, and kinds the current definitions no
            // longer list.
            if (!entry.System || entry.Kind >= defs.Effects.Count) return;
            EffectDef def = defs.Effects[entry.Kind];
            ParticleSystem.ForceOverLifetimeModule carry = entry.System.forceOverLifetime;
            carry.enabled = true;
            carry.space = ParticleSystemSimulationSpace.World;
            // Wind is halved and scaled by the effect's own Wind factor. Gravity is Gravity times
            // the pull read at the emitter.
            carry.x = wind.x * def.Wind * 0.5f;
            carry.y = -def.Gravity * PullAt(entry.System.transform.position);
            carry.z = wind.z * def.Wind * 0.5f;
            // The lamp decides the colour and the glow of what reads around itself, so a
            // light-carrying effect has its particles full-coloured and brightened by what is at
            // the place, and left alone otherwise (docs/EFFECTS.md).
            ParticleSystem.MainModule main = entry.System.main;
            main.startColor = Color.white;
            float lamp = 0f;
            float sky = 1f;
            Color near = LightField.Warm;
            // Glowing effects keep lamp 0 and sky 1, so they aren't shaded by the lamps around
            // them.
            if (!def.Glow) LampLit.Of(game, entry.At, out lamp, out near, out sky);
            // The property block is only rewritten when lamp or sky moves by at least 0.01, or the
            // colour changes.
            if (Mathf.Abs(lamp - entry.Lamp) < 0.01f && Mathf.Abs(sky - entry.Sky) < 0.01f &&
                near == entry.Hue)
                return;
            entry.Lamp = lamp;
            entry.Sky = sky;
            entry.Hue = near;
            ParticleSystemRenderer renderer = entry.System.GetComponent<ParticleSystemRenderer>();
            renderer.GetPropertyBlock(lampBlock);
            lampBlock.SetFloat(LampId, lamp);
            lampBlock.SetFloat(SkyId, sky);
            lampBlock.SetColor(HueId, near);
            renderer.SetPropertyBlock(lampBlock);
        }

        /// <summary>Aimed effects alive right now (the dev session reads it).</summary>
        public int AimedAlive => aiming.Count;

        /// <summary>Aimed effects an animation's cue put down (tests and the session's counts).</summary>
        public int AimedAtCues { get; private set; }

        /// <summary>One aimed effect as it is shown now: its system, mouth and way, whether it rides and whether the server sent it.</summary>
        public bool AimedAt(int i, out ParticleSystem system, out Vector3 mouth, out Vector3 way, out bool riding,
            out bool server)
        {
            system = null;
            mouth = way = Vector3.zero;
            riding = server = false;
            // Out-of-range indices return false with every output cleared.
            if (i < 0 || i >= aiming.Count) return false;
            EffectsView.Aimed entry = aiming[i];
            // A layered effect reports its particle layer's system.
            system = entry.Shown.System ? entry.Shown.System : entry.Shown.Layered?.SystemOf(LayerKind.Particles);
            mouth = entry.Mouth;
            way = entry.Way;
            riding = entry.Riding;
            server = entry.Server;
            return true;
        }

        // The effects that leave a mouth toward a target: the ones the server lists for as long
        // as it lists them, and the ones an animation's cue put down for their seconds.
        private void Aim(GameClient client, Definitions defs, float now, Vector3 camera)
        {
            // Negative deltas are clamped to zero, so Owed never shrinks below what was spent.
            float dt = Mathf.Max(0f, Time.unscaledDeltaTime);
            foreach (AimedEffect aimed in client.AimedEffects)
            {
                EffectNews news = aimed.News;
                // Server aims are dropped when the kind is unknown or MostAlive aims are already
                // running.
                if (news.Kind < 0 || news.Kind >= defs.Effects.Count || aiming.Count >= EffectsView.MostAlive) continue;
                // A serial that is already shown and still open isn't started twice. Once it is
                // ending, the same serial may start a new one.
                if (aiming.Exists(x => x.Server && x.Serial == news.Serial && x.Shown.Until == float.MaxValue)) continue;
                Vector3 at = SceneOrigin.Of(news.X, news.Y, news.Z);
                if ((at - camera).sqrMagnitude > 4f * EffectsView.Near * EffectsView.Near) continue;
                EffectsView.Aimed made = new()
                {
                    Server = true, Serial = news.Serial, News = news, From = news.From, Toward = news.Toward,
                    Mouth = at,
                };
                made.Shown = Make(EffectsView.Fired, news.Kind, at, defs.Effects[news.Kind], true);
                // MaxValue means the effect stays open until the server stops listing it.
                made.Shown.Until = made.Shown.Gone = float.MaxValue;
                aiming.Add(made);
            }

            for (int i = aiming.Count - 1; i >= 0; i--)
            {
                EffectsView.Aimed entry = aiming[i];
                if (entry.Shown.Kind >= defs.Effects.Count)
                {
                    Retire(entry.Shown);
                    aiming.RemoveAt(i);
                    continue;
                }

                EffectDef def = defs.Effects[entry.Shown.Kind];
                // A server one ends once the server no longer lists it.
                if (entry.Server && entry.Shown.Until == float.MaxValue && !Lasting(client, entry))
                {
                    entry.Shown.Until = now;
                    entry.Shown.Gone = now + def.Life * 1.3f;
                }

                if (entry.Shown.Layered != null)
                {
                    if (now >= entry.Shown.Until) entry.Shown.Layered.Stop(now);
                    // Retired only once it has stopped emitting and its pieces are done.
                    if (!entry.Shown.Layered.Emitting && entry.Shown.Layered.Done(now))
                    {
                        Retire(entry.Shown);
                        aiming.RemoveAt(i);
                    }
                    else
                        entry.Riding = now < entry.Shown.Until && Place(client, entry);

                    continue;
                }

                if (now >= entry.Shown.Gone)
                {
                    Retire(entry.Shown);
                    aiming.RemoveAt(i);
                    continue;
                }

                entry.Riding = now < entry.Shown.Until && Place(client, entry);
                // The pieces are born here by hand, from the mouth and along the way.
                ParticleSystem.EmissionModule emission = entry.Shown.System.emission;
                // Automatic emission stays off, because pieces are born by hand in Born from the
                // live mouth and way.
                if (emission.enabled) emission.enabled = false;
                // While the mouth can't be placed, nothing is owed, so there is no catch-up burst
                // when it returns.
                if (!entry.Riding)
                    entry.Owed = 0f;
                else if (def.Rate > 0f)
                {
                    // Fractions carry over between frames. At Rate 30 and 60 fps, for example, a
                    // piece is born about every other frame. At most MostBornAFrame are born in
                    // one frame.
                    entry.Owed += def.Rate * dt;
                    int born = Mathf.Min((int)entry.Owed, MostBornAFrame);
                    entry.Owed -= (int)entry.Owed;
                    for (int n = 0; n < born; n++) Born(entry, def);
                }
                else if (!entry.Burst)
                {
                    entry.Burst = true;
                    for (int n = Mathf.Max(1, def.Burst); n > 0; n--) Born(entry, def);
                }
            }
        }

        // One piece out of the mouth: thrown ones inside the cone about the way, the rest
        // anywhere within the effect's area.
        private void Born(EffectsView.Aimed entry, EffectDef def)
        {
            // The fallback up vector avoids a degenerate LookRotation when the way is almost
            // vertical.
            Quaternion look = Quaternion.LookRotation(entry.Way,
                Mathf.Abs(entry.Way.y) > 0.99f ? Vector3.forward : Vector3.up);
            ParticleSystem.EmitParams piece = new() { applyShapeToPosition = false };
            if (def.Throw > 0f)
            {
                // Cosine is drawn between cos(Cone) and 1, so the direction falls inside the cone
                // about the way. Area offsets the start position across the mouth.
                float along = Mathf.Lerp(Mathf.Cos(def.Cone * Mathf.Deg2Rad), 1f, UnityEngine.Random.value);
                float across = Mathf.Sqrt(Mathf.Max(0f, 1f - along * along));
                float turn = UnityEngine.Random.value * 2f * Mathf.PI;
                Vector2 off = UnityEngine.Random.insideUnitCircle * Mathf.Max(0f, def.Area);
                piece.position = entry.Mouth + look * new Vector3(off.x, off.y, 0f);
                piece.velocity = look * new Vector3(across * Mathf.Cos(turn), across * Mathf.Sin(turn), along) *
                                 (def.Throw * UnityEngine.Random.Range(0.85f, 1.15f));
            }
            else
            {
                piece.position = entry.Mouth + UnityEngine.Random.insideUnitSphere * Mathf.Max(0f, def.Area);
                piece.velocity = Vector3.zero;
            }

            entry.Shown.System.Emit(piece, 1);
        }

        private static bool Lasting(GameClient client, EffectsView.Aimed entry)
        {
            foreach (AimedEffect aimed in client.AimedEffects)
                if (aimed.News.Serial == entry.Serial && aimed.News.Kind == entry.News.Kind)
                    return true;
            return false;
        }

        private AnimalsView Animals()
        {
            // Looked up lazily and cached. The lookup is repeated only while none is found.
            if (!animalsView) animalsView = FindFirstObjectByType<AnimalsView>();
            return animalsView;
        }

        // Where the mouth is this look and which way it points; false when the body it comes
        // from can't be found.
        private bool Place(GameClient client, EffectsView.Aimed entry)
        {
            Vector3 mouth, look, way;
            if (!entry.Server)
            {
                AnimalsView animals = Animals();
                // Cue effects come from an animal part. Server effects come from a player, an
                // animal or a fixed point.
                if (!animals || !animals.PartPoint(entry.Animal, entry.Part, entry.Point, out mouth, out look))
                    return false;
            }
            else if (entry.From.Kind == AimKind.Player)
            {
                if (!PlayerMouth(client, (byte)entry.From.Id, out mouth, out look)) return false;
            }
            else if (entry.From.Kind == AimKind.Animal)
            {
                AnimalsView animals = Animals();
                if (!animals || !animals.MouthOf((ushort)entry.From.Id, out mouth, out look)) return false;
            }
            else
            {
                mouth = PointOf(in entry.From);
                look = Vector3.up;
            }

            // With no target the effect follows the mouth's look. If the target is lost, the last
            // way is kept.
            if (entry.Toward.Kind == AimKind.Ahead)
                way = look;
            else if (TargetOf(client, in entry.Toward, out Vector3 target))
                way = target - mouth;
            else
                way = entry.HasWay ? entry.Way : look;
            // A target sitting on the mouth would give a zero way, so the look is used instead.
            if (way.sqrMagnitude < 1e-6f) way = look;
            way.Normalize();
            entry.Way = way;
            entry.HasWay = true;
            entry.Mouth = mouth;
            entry.Shown.At = mouth;
            if (entry.Shown.Layered != null)
                entry.Shown.Layered.Move(mouth, way, Time.unscaledDeltaTime);
            else
                entry.Shown.System.transform.SetPositionAndRotation(mouth,
                    Quaternion.LookRotation(way, Mathf.Abs(way.y) > 0.99f ? Vector3.forward : Vector3.up));
            return true;
        }

        private static Vector3 PointOf(in EffectAim aim) => SceneOrigin.Of(aim.X, aim.Y, aim.Z);

        private bool PlayerMouth(GameClient client, byte id, out Vector3 mouth, out Vector3 look)
        {
            mouth = look = Vector3.zero;
            float eyeHeight = Fix.ToFloat(client.Defs.Tuning.EyeHeight);
            if (id == client.Id)
            {
                PlayerView player = game.player;
                if (!player || client.State.Out) return false;
                look = Quaternion.Euler(-player.Pitch, player.Yaw, 0f) * Vector3.forward;
                // Own mouth in first person is OwnAhead out along the look and OwnBelow down. In
                // third person it is 0.25 out from the eye.
                Vector3 eyeAt = player.Feet + Vector3.up * eyeHeight;
                mouth = player.ThirdPerson
                    ? eyeAt + look * 0.25f
                    : eyeAt + look * OwnAhead + Vector3.down * OwnBelow;
                return true;
            }

            System.Numerics.Vector3 feet = default;
            float yaw = 0f, pitch = 0f;
            bool grounded = false, crouching = false;
            if (!client.SampleOther(id, out feet, out yaw, out pitch, out grounded, out crouching)) return false;
            look = Quaternion.Euler(-pitch, yaw, 0f) * Vector3.forward;
            // Other players' mouths sit at eye height, OwnBelow lower when crouching, and 0.25
            // along the look.
            mouth = new Vector3(feet.X, feet.Y, feet.Z) + Vector3.up * (eyeHeight - (crouching ? OwnBelow : 0f)) +
                    look * 0.25f;
            return true;
        }

        private bool TargetOf(GameClient client, in EffectAim aim, out Vector3 at)
        {
            at = default;
            // Players are aimed at halfway up their body height.
            float half = Fix.ToFloat(client.Defs.Tuning.Height) / 2f;
            switch (aim.Kind)
            {
                case AimKind.Place:
                    at = PointOf(in aim);
                    return true;
                case AimKind.Player:
                    if (aim.Id == client.Id)
                    {
                        if (!game.player || client.State.Out) return false;
                        at = game.player.Feet + Vector3.up * half;
                        return true;
                    }

                    System.Numerics.Vector3 feet = default;
                    float yaw = 0f, pitch = 0f;
                    bool grounded = false, crouching = false;
                    if (!client.SampleOther((byte)aim.Id, out feet, out yaw, out pitch, out grounded, out crouching))
                        return false;
                    at = new Vector3(feet.X, feet.Y + half, feet.Z);
                    return true;
                case AimKind.Animal:
                    AnimalsView animals = Animals();
                    return animals && animals.MiddleOf((ushort)aim.Id, out at);
                default:
                    return false;
            }
        }

        /// <summary>An effect an animation's cue fires from a part of an animal, toward its target for the seconds given (docs/ANIMATION.md).</summary>
        public void AimFromPart(int kind, ushort animal, int part, CuePoint point, EffectAim toward, float seconds,
            Vector3 at)
        {
            GameClient client = game != null && game.Playing
                ? game.Client
                : null;
            // Cue effects are refused once MostAlive aims are running.
            if (client == null || !particles || kind < 0 || kind >= client.Defs.Effects.Count ||
                aiming.Count >= EffectsView.MostAlive) return;
            Follow(client);
            EffectDef def = client.Defs.Effects[kind];
            EffectsView.Aimed entry = new() { Animal = animal, Part = part, Point = point, Toward = toward, Mouth = at };
            entry.Shown = Make(EffectsView.Fired, kind, at, def, true);
            // Cues last at least 0.1 s.
            entry.Shown.Until = Time.unscaledTime + Mathf.Max(0.1f, seconds);
            entry.Shown.Gone = entry.Shown.Until + def.Life * 1.3f;
            aiming.Add(entry);
            AimedAtCues++;
        }

        /// <summary>How many pieces the layered ones on screen hold right now: the dev session reads it, and the budget is kept under it (docs/EFFECTS.md).</summary>
        public int LayeredPieces { get; private set; }

        /// <summary>How many layered pieces the device keeps for effects at once (tests and the session's counts, docs/EFFECTS.md).</summary>
        public int Budget => EffectsView.Budgets[Mathf.Clamp((int)Settings.EffectsDetail, 0, EffectsView.Budgets.Length - 1)];

        /// <summary>Share of its intended life a piece is given this frame, as the budget is overdrawn (docs/EFFECTS.md).</summary>
        public float BudgetShare => budgetShare;

        /// <summary>Lamp-fed lights lit on the last look (tests: a lamp's colour reaches what is near it).</summary>
        public int LightsLit { get; private set; }

        /// <summary>Layered effects keeping something alive right now: the dev session reads it (docs/EFFECTS.md).</summary>
        public int LayeredAlive
        {
            get
            {
                int count = 0;
                foreach (EffectsView.Alive entry in alive) if (entry.Layered != null) count++;
                foreach (EffectsView.Aimed entry in aiming) if (entry.Shown.Layered != null) count++;
                foreach (EffectsView.Riding entry in riding.Values) if (entry.Shown.Layered != null) count++;
                return count;
            }
        }

        private Material LayeredMaterial()
        {
            if (layeredMaterial) return layeredMaterial;
            Shader shader = Shader.Find("Vellevan/Effects");
            if (!shader) return null;
            layeredMaterial = new Material(shader) { name = "Effects" };
            return layeredMaterial;
        }

        private LayeredEffect TakeLayered(int kind, EffectDef def)
        {
            if (layeredSpare.TryGetValue(kind, out Stack<LayeredEffect> stack) && stack.Count > 0)
            {
                LayeredEffect recycled = stack.Pop();
                // A descriptor changed under the old one: it is rebuilt rather than re-aimed (docs/EFFECTS.md).
                if (recycled.Def == def) return recycled;
                recycled.Destroy();
            }

            LayeredEffect effect = new(kind, def, transform, LayeredMaterial(), name =>
            {
                if (game.Art == null) return null;
                return game.Art.Picture(name);
            });
            effect.Solid = Solid;
            return effect;
        }

        private void GiveLayered(LayeredEffect effect)
        {
            if (effect == null) return;
            effect.Clear();
            if (!layeredSpare.TryGetValue(effect.Kind, out Stack<LayeredEffect> stack))
                layeredSpare[effect.Kind] = stack = new Stack<LayeredEffect>();
            // Up to 24 spares are kept per kind. Anything more is destroyed.
            if (stack.Count < 24) stack.Push(effect);
            else effect.Destroy();
        }

        private void ForgetLayered()
        {
            foreach (Stack<LayeredEffect> stack in layeredSpare.Values)
                foreach (LayeredEffect effect in stack)
                    effect.Destroy();
            layeredSpare.Clear();
            // A kept carried effect is given back for the next run (docs/EFFECTS.md).
            foreach (EffectsView.Riding entry in riding.Values) Retire(entry.Shown);
            riding.Clear();
            LayeredEffect.ForgetMaterials();
            foreach (Light light in lights)
                if (light) light.enabled = false;
        }

        private bool Solid(int x, int y, int z)
        {
            // The world's own square of the cells (docs/EFFECTS.md): colliding or Standable is its
            // surface, Walkable is air. Cells outside the square are air.
            x += SceneOrigin.X;
            z += SceneOrigin.Z;
            return world != null && world.Inside(x, y, z) && world.Solid(x, y, z);
        }

        /// <summary>Share of its intended life a piece of this effect is given at this place (docs/EFFECTS.md).</summary>
        private float ShareAt(Vector3 at, Vector3 camera)
        {
            float share = 1f;
            float distance = Vector3.Distance(at, camera);
            if (distance > EffectsView.FullNear)
                share = Mathf.Lerp(1f, EffectsView.FarShare,
                    Mathf.Clamp01((distance - EffectsView.FullNear) / (EffectsView.Near - EffectsView.FullNear)));
            // Effects outside the view frustum, tested with a 4-unit box, get a quarter share.
            if (!GeometryUtility.TestPlanesAABB(frustum, new Bounds(at, Vector3.one * 4f)))
                share *= EffectsView.OutOfView;
            return share * budgetShare;
        }

        private void StepLayered(Definitions defs, Vector3 wind)
        {
            if (!eye) return;
            float now = Time.unscaledTime;
            // Time steps are capped at 0.1 s so a stall doesn't throw pieces far.
            float dt = Mathf.Clamp(Time.unscaledDeltaTime, 0f, 0.1f);
            Vector3 camera = eye.transform.position;
            GeometryUtility.CalculateFrustumPlanes(eye, frustum);

            int pieces = 0;
            foreach (EffectsView.Alive entry in alive) if (entry.Layered != null) pieces += entry.Layered.Pieces;
            foreach (EffectsView.Aimed entry in aiming) if (entry.Shown.Layered != null) pieces += entry.Shown.Layered.Pieces;
            foreach (EffectsView.Riding entry in riding.Values)
                if (entry.Shown.Layered != null)
                    pieces += entry.Shown.Layered.Pieces;
            // The budget is shared with the works of digging and of breaking (docs/EFFECTS.md): those
            // are one piece each and kept by the same arithmetic before kind, and a layered
            // effect textures its pieces out of what they take (docs/ANIMATION.md). What is spare
            // for it is a share of its size this frame.
            int digging = DigPieces != null ? DigPieces() : 0;
            int breaking = HitPieces != null ? HitPieces() : 0;
            LayeredPieces = pieces;
            int budget = Budget;
            // Layered, dig and hit pieces all count against the same budget.
            float overdrawn = (pieces + digging + breaking) / (float)Mathf.Max(1, budget);
            budgetShare =
                overdrawn <= 0.75f ? 1f : Mathf.Clamp01((1f - overdrawn) / (1f - 0.75f));
            lightsWanted.Clear();

            foreach (EffectsView.Alive entry in alive)
                if (entry.Layered != null) StepOne(entry, entry.Layered, now, dt, camera, wind, true);
            foreach (EffectsView.Aimed entry in aiming)
                if (entry.Shown.Layered != null)
                    StepOne(entry.Shown, entry.Shown.Layered, now, dt, camera, wind, entry.Riding);
            foreach (EffectsView.Riding entry in riding.Values)
                if (entry.Shown.Layered != null) StepOne(entry.Shown, entry.Shown.Layered, now, dt, camera, wind, true);

            Lights(camera);
        }

        private void StepOne(EffectsView.Alive entry, LayeredEffect effect, float now, float dt, Vector3 camera,
            Vector3 wind, bool emit)
        {
            // The lamp a place lights with is asked for about three times a second: what a lamp
            // does between is read out before time.
            if (now >= entry.LitAt)
            {
                entry.LitAt = now + 0.3f;
                LampLit.Of(game, effect.At, out entry.Lamp, out entry.Hue, out entry.Sky);
            }

            // The body's own settling into water: its gravity scaled by what the block it stands in
            // has of its own (docs/BODIES.md), zero when not in one.
            effect.Pull = PullAt(effect.At);
            effect.Step(now, dt, emit ? ShareAt(effect.At, camera) : 0f, wind,
                Mathf.Max(0f, entry.Lamp), entry.Hue, entry.Sky < 0f ? 1f : entry.Sky);
            effect.Lights(now, lightsWanted);
        }

        private void Lights(Vector3 camera)
        {
            // Only the MostLights requested lights nearest the camera are lit. The rest of the
            // pool is disabled, not destroyed.
            lightsWanted.Sort((a, b) => (a.at - camera).sqrMagnitude.CompareTo((b.at - camera).sqrMagnitude));
            int lit = Mathf.Min(MostLights, lightsWanted.Count);
            while (lights.Count < lit)
            {
                Light light = new GameObject("Effect light").AddComponent<Light>();
                light.transform.SetParent(transform, false);
                light.type = LightType.Point;
                light.shadows = LightShadows.None;
                light.renderMode = LightRenderMode.ForcePixel;
                lights.Add(light);
            }

            for (int i = 0; i < lights.Count; i++)
            {
                Light light = lights[i];
                if (i >= lit)
                {
                    if (light.enabled) light.enabled = false;
                    continue;
                }

                (Vector3 at, Color colour, float range, float intensity) = lightsWanted[i];
                light.enabled = true;
                light.transform.position = at;
                light.color = colour;
                light.range = range;
                light.intensity = intensity;
            }

            LightsLit = lit;
        }

        /// <summary>How many kinds are carried right now (the dev session reads it).</summary>
        public int RidingCount => riding.Count;

        /// <summary>Puts a carried effect where the body it comes with is this look; born once,
        /// kept while the place asks (docs/EFFECTS.md).</summary>
        public void Carry(int key, int kind, Vector3 at, Vector3 velocity)
        {
            GameClient client = game != null && game.Playing
                ? game.Client
                : null;
            if (client == null || !particles || kind < 0 || kind >= client.Defs.Effects.Count) return;
            Follow(client);
            EffectDef def = client.Defs.Effects[kind];
            float now = Time.unscaledTime;
            // A key's effect is made on first sight. Later calls only move it and refresh Seen.
            if (!riding.TryGetValue(key, out EffectsView.Riding entry))
            {
                entry = new EffectsView.Riding { Shown = Make(EffectsView.Fired, kind, at, def, true) };
                riding[key] = entry;
                entry.Shown.Until = entry.Shown.Gone = float.MaxValue;
                // First placement is a move with zero time, so nothing is carried from a stale
                // position.
                if (entry.Shown.Layered != null) entry.Shown.Layered.Move(at, velocity, 0f);
            }

            entry.Seen = now;
            if (entry.Shown.Layered != null) entry.Shown.Layered.Move(at, velocity, Time.unscaledDeltaTime);
            else if (entry.Shown.System)
            {
                entry.Shown.At = at;
                entry.Shown.System.transform.position = at;
            }
        }

        /// <summary>No velocity makes the arrived burst's direction from what the body felt (docs/EFFECTS.md).</summary>
        public void Landed(int key, Vector3 at, Vector3 velocity, int burst)
        {
            if (riding.TryGetValue(key, out EffectsView.Riding entry))
            {
                // It keeps its own place held still: a new one is never claimed (docs/EFFECTS.md).
                Stop(entry.Shown);
                alive.Add(entry.Shown);
                riding.Remove(key);
            }

            // The burst faces back against the arrival velocity. It is flagged as against a
            // surface only when that velocity is not about zero.
            if (burst >= 0) Burst(burst, at, -velocity, velocity.sqrMagnitude > 1e-4f);
        }

        // No sighting in time is taken for the thing being gone, kept for a carry that missed its
        // moment (docs/EFFECTS.md).
        private readonly List<int> ridingGone = new();

        private void RidingLost(float now)
        {
            ridingGone.Clear();
            foreach (KeyValuePair<int, EffectsView.Riding> carry in riding)
                if (now - carry.Value.Seen > OutOfView) ridingGone.Add(carry.Key);
            foreach (int key in ridingGone) Landed(key, riding[key].Shown.At, Vector3.zero, -1);
        }

        /// <summary>Ending one that is still on: its air stops being fed and it is gone in time.</summary>
        private void Stop(EffectsView.Alive entry)
        {
            float now = Time.unscaledTime;
            if (entry.Layered != null) entry.Layered.Stop(now);
            else if (entry.System)
            {
                ParticleSystem.EmissionModule emission = entry.System.emission;
                emission.enabled = false;
            }

            entry.Until = now;
            // Legacy ends live 1.3 × Life, or 1 s if the kind is no longer known. Layered ends
            // live MostLayeredSeconds.
            entry.Gone = now + (entry.Layered == null
                ? game?.Client != null && entry.Kind < game.Client.Defs.Effects.Count
                    ? game.Client.Defs.Effects[entry.Kind].Life * 1.3f
                    : 1f
                : EffectsView.MostLayeredSeconds);
        }

        /// <summary>A contact burst at a place, off the registration's colour (docs/EFFECTS.md).</summary>
        public void Burst(int kind, Vector3 at, Vector3 way, bool against)
        {
            GameClient client = game != null && game.Playing
                ? game.Client
                : null;
            if (client == null || !particles || kind < 0 || kind >= client.Defs.Effects.Count) return;
            Follow(client);
            EffectDef def = client.Defs.Effects[kind];
            float now = Time.unscaledTime;
            // The spray this effect always had, thrown along the way it was aimed (docs/ANIMATION.md).
            if (!def.Layered)
            {
                FireAt(kind, at);
                return;
            }

            EffectsView.Alive entry = new() { Kind = kind, At = at, Key = EffectsView.Fired };
            entry.Layered = TakeLayered(kind, def);
            // Start is told not to keep lasting and whether it hit a surface.
            entry.Layered.Start(at, way, false, against, ShareAt(at, eye ? eye.transform.position : at), now);
            entry.Until = now;
            entry.Gone = now + EffectsView.MostLayeredSeconds;
            alive.Add(entry);
            FiredAtPlaces++;
            LastFiredAt = at;
        }

        /// <summary>A held choice's effect, made to be stepped without being drawn (docs/TRY-ON.md).</summary>
        public EffectsView.Still MakeStill(int kind, Transform parent, Vector3 at, Vector3 way, bool lasting,
            float lastsFor, Func<int, int, int, bool> solid)
        {
            GameClient client = game != null && game.Playing
                ? game.Client
                : null;
            if (client == null || kind < 0 || kind >= client.Defs.Effects.Count) return null;
            EffectDef def = client.Defs.Effects[kind];
            EffectsView.Still still = new() { Def = def, Lasting = lasting, LastsFor = lastsFor };
            if (def.Layered && LayeredMaterial())
            {
                LayeredEffect effect = new(kind, def, parent, LayeredMaterial(), name =>
                {
                    if (game.Art == null) return null;
                    return game.Art.Picture(name);
                });
                effect.Solid = solid;
                // Preview effects run at full share from time 0. Their systems are paused so
                // Still.Step simulates them by hand.
                effect.Start(at, way, lasting, false, 1f, 0f);
                foreach (ParticleSystem ps in effect.Systems)
                    ps.Pause(true);
                foreach (TrailRenderer trail in effect.Root.GetComponentsInChildren<TrailRenderer>(true))
                    trail.enabled = false;
                still.Layered = effect;
                return still;
            }

            // One without picture pieces keeps the old way of showing.
            GameObject child = new("Effect " + def.Name);
            child.transform.SetParent(parent, false);
            ParticleSystem system = child.AddComponent<ParticleSystem>();
            ParticleSystemRenderer pr = child.GetComponent<ParticleSystemRenderer>();
            pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            pr.receiveShadows = false;
            child.transform.position = at;
            Shape(system, kind, def, lasting);
            if (def.Throw > 0f)
                child.transform.rotation = Quaternion.LookRotation(way,
                    Mathf.Abs(way.y) > 0.99f
                        ? Vector3.forward
                        : Vector3.up);
            system.Play();
            // Preview bursts are emitted up front, then paused with the rest.
            if (!lasting || def.Rate <= 0f)
                system.Emit(Mathf.Max(1, def.Burst));
            system.Pause(true);
            still.Legacy = system;
            return still;
        }

        /// <summary>An effect a script started and may stop, kept apart from the ones the world carries.</summary>
        public int ScriptedCount => scripted.Count;

        /// <summary>Scripted effects still running, ending ones excluded.</summary>
        public int ScriptedLiving
        {
            get
            {
                int count = 0;
                foreach (EffectsView.Scripted entry in scripted.Values)
                    if (!entry.Stopping) count++;
                return count;
            }
        }

        /// <summary>Begins a scripted one; lasting stands until it is stopped, otherwise for the seconds or a burst.</summary>
        public int Script(int kind, Vector3 at, Vector3 way, float seconds, bool lasting)
        {
            GameClient client = game != null && game.Playing
                ? game.Client
                : null;
            if (client == null || !particles || kind < 0 || kind >= client.Defs.Effects.Count) return 0;
            Follow(client);
            int running = 0;
            foreach (EffectsView.Scripted other in scripted.Values) if (!other.Stopping) running++;
            // Only running effects count toward MostScripted. Ending ones don't block new ones.
            if (running >= EffectsView.MostScripted) return 0;
            EffectDef def = client.Defs.Effects[kind];
            // With neither lasting nor seconds the effect is a one-off burst that is already
            // ending when it is made.
            bool held = lasting || seconds > 0f;
            EffectsView.Alive made = Make(EffectsView.Fired, kind, at, def, held);
            Aim(made, def, way);
            float now = Time.unscaledTime;
            EffectsView.Scripted entry = new() { Shown = made, Lasting = lasting };
            if (!held)
            {
                if (made.Layered == null) made.System.Emit(Mathf.Max(1, def.Burst));
                entry.Until = now;
                entry.Stopping = true;
                entry.Gone = now + (made.Layered != null
                    ? EffectsView.MostLayeredSeconds
                    : def.Life * 1.3f);
            }
            else if (!lasting)
                entry.Until = now + seconds;

            // Ids start at 1. 0 is returned for refused requests.
            int id = nextScripted++;
            scripted[id] = entry;
            ScriptedMade++;
            return id;
        }

        /// <summary>Where a lasting (or still ending) one is shown now and which way it points.</summary>
        public void ScriptMove(int id, Vector3 at, Vector3 way)
        {
            // Ending effects no longer move.
            if (!scripted.TryGetValue(id, out EffectsView.Scripted entry) || entry.Stopping) return;
            EffectsView.Alive shown = entry.Shown;
            shown.At = at;
            if (shown.Layered != null)
            {
                shown.Layered.Move(at, way.sqrMagnitude > 1e-6f ? way.normalized : Vector3.up, Time.unscaledDeltaTime);
                return;
            }

            if (!shown.System) return;
            shown.System.transform.position = at;
            if (way.sqrMagnitude > 1e-6f && game?.Client != null && shown.Kind < game.Client.Defs.Effects.Count)
                Aim(shown, game.Client.Defs.Effects[shown.Kind], way);
        }

        /// <summary>Stops emitting and is gone when the air it already put down has been.</summary>
        public void ScriptStop(int id)
        {
            if (!scripted.TryGetValue(id, out EffectsView.Scripted entry) || entry.Stopping) return;
            Ending(entry, Time.unscaledTime);
        }

        /// <summary>Whether one is still on and not ending.</summary>
        public bool ScriptAlive(int id) => scripted.TryGetValue(id, out EffectsView.Scripted entry) && !entry.Stopping;

        private void Ending(EffectsView.Scripted scripted, float now)
        {
            scripted.Stopping = true;
            scripted.Until = now;
            EffectsView.Alive shown = scripted.Shown;
            if (shown.Layered != null)
            {
                shown.Layered.Stop(now);
                scripted.Gone = now + EffectsView.MostLayeredSeconds;
                return;
            }

            if (shown.System)
            {
                ParticleSystem.EmissionModule emission = shown.System.emission;
                emission.enabled = false;
            }

            EffectDef def = game?.Client != null && shown.Kind < game.Client.Defs.Effects.Count
                ? game.Client.Defs.Effects[shown.Kind]
                : null;
            // 2 s is used when the kind is no longer known.
            scripted.Gone = now + (def != null
                ? def.Life * 1.3f
                : 2f);
        }

        private static void Aim(EffectsView.Alive shown, EffectDef def, Vector3 way)
        {
            // Only legacy throwing systems are rotated, and only for a non-zero way.
            if (shown.Layered != null || !shown.System || def.Throw <= 0f || way.sqrMagnitude < 1e-6f) return;
            Vector3 wayNow = way.normalized;
            shown.System.transform.rotation = Quaternion.LookRotation(wayNow,
                Mathf.Abs(wayNow.y) > 0.99f
                    ? Vector3.forward
                    : Vector3.up);
        }

        private void StepScripted(float now)
        {
            if (scripted.Count == 0) return;
            scriptedDone.Clear();
            foreach (KeyValuePair<int, EffectsView.Scripted> entry in scripted)
            {
                EffectsView.Scripted scripted = entry.Value;
                // Timed effects start ending once their seconds run out. Lasting ones wait for
                // ScriptStop.
                if (!scripted.Stopping && !scripted.Lasting && now >= scripted.Until) Ending(scripted, now);
                if (!scripted.Stopping) continue;
                if (scripted.Shown.Layered != null
                        ? scripted.Shown.Layered.Done(now) || now >= scripted.Gone
                        : now >= scripted.Gone)
                    scriptedDone.Add(entry.Key);
            }

            // Removed after the loop, because the dictionary can't change while it is being
            // enumerated.
            foreach (int id in scriptedDone)
            {
                Retire(scripted[id].Shown);
                scripted.Remove(id);
            }
        }

        private void ForgetScripted()
        {
            foreach (EffectsView.Scripted entry in scripted.Values) Retire(entry.Shown);
            scripted.Clear();
        }

        /// <summary>Scripted effects ever put down (tests and the dev session's counts).</summary>
        public int ScriptedMade { get; private set; }

        /// <summary>The system showing a scripted one right now (tests and the dev session's counts).</summary>
        public ParticleSystem ScriptedSystem(int id) =>
            scripted.TryGetValue(id, out EffectsView.Scripted entry)
                ? entry.Shown.System
                : null;
        private sealed class Alive
        {
            public ParticleSystem System;
            public int Kind;
            public Vector3 At;
            public long Key;
            public float Until;
            public float Gone;
            public LayeredEffect Layered;
            public float LitAt;
            /// <summary>
            /// -1 marks lamp and sky as not yet sampled, so the first CarryOne always writes the
            /// property block.
            /// </summary>
            public float Lamp = -1f;
            public float Sky = -1f;
            public Color Hue = LightField.Warm;
        }

        private sealed class Aimed
        {
            public EffectsView.Alive Shown;
            public bool Server;
            public byte Serial;
            public EffectNews News;
            public EffectAim From;
            public EffectAim Toward;
            public ushort Animal;
            public int Part = -1;
            public CuePoint Point;
            public Vector3 Way;
            public bool HasWay;
            public bool Riding;
            public bool Burst;
            public Vector3 Mouth;
            public float Owed;
        }

        private sealed class Riding
        {
            public EffectsView.Alive Shown;
            public float Seen;
        }

        /// <summary>A held choice's layered effect, stepped while its card is held so it is already
        /// moving when the object rests (docs/TRY-ON.md).</summary>
        public sealed class Still
        {
            private readonly List<(Vector3 at, Color colour, float range, float intensity)> wanted = new();
            public LayeredEffect Layered;
            public ParticleSystem Legacy;
            public EffectDef Def;
            public bool Lasting;
            public float LastsFor;

            public void Step(float now, float dt)
            {
                // A preview emits only while lasting and before LastsFor. After that it just plays
                // out.
                bool stillOn = Lasting && now < LastsFor;
                if (Layered != null)
                {
                    if (!stillOn && Layered.Emitting) Layered.Stop(now);
                    Layered.Step(now, dt, 1f, Vector3.zero, 0f, LightField.Warm, 1f);
                    // The systems were paused when made, so they are advanced here by hand without
                    // restarting.
                    foreach (ParticleSystem ps in Layered.Systems) ps.Simulate(dt, true, false, false);
                    return;
                }

                if (!Legacy) return;
                ParticleSystem.EmissionModule emission = Legacy.emission;
                emission.enabled = stillOn && Def.Rate > 0f;
                Legacy.Simulate(dt, true, false, false);
            }

            public List<(Vector3 at, Color colour, float range, float intensity)> Lights(float now)
            {
                wanted.Clear();
                Layered?.Lights(now, wanted);
                return wanted;
            }

            public IEnumerable<ParticleSystem> Systems
            {
                get
                {
                    if (Layered != null)
                    {
                        foreach (ParticleSystem ps in Layered.Systems) yield return ps;
                        yield break;
                    }

                    if (Legacy) yield return Legacy;
                }
            }

            public void Destroy()
            {
                Layered?.Destroy();
                if (Legacy) UnityEngine.Object.Destroy(Legacy.gameObject);
            }
        }

        // Playing out while the space keeps the button (docs/ANIMATION.md).
        private sealed class Scripted
        {
            public EffectsView.Alive Shown;
            public bool Lasting;
            public float Until;
            public float Gone;
            public bool Stopping;
        }
    }
}
