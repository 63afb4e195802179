/*
 * Turns the sky's mood into what is seen and heard about the player: rain streaks, snowflakes,
 * falling and floating pictures, rain splashes, and the rain, wind and thunder sounds. Start
 * builds every particle system and sound source once. Every particle is placed by hand from
 * LateUpdate, since none of them emits on its own. LateUpdate first follows the game client and
 * its world. It then adds up how many particles each kind is owed this frame, places each one in
 * the sky over the camera and gives it just enough life to reach the ground below. Last, it eases
 * the sound volumes and times the thunder after each flash.
 */
using UnityEngine;
using System.Collections.Generic;
using Vellevan.Core;

namespace Vellevan
{
    /// <summary>
    /// The downpour. The Mood says how hard it rains and snows, and the particles here do it —
    /// streaks for rain, flakes for snow, which begin far up and keep falling until the ground
    /// stops them. Wind leans them. Without a light on the air they fade to nothing. They follow
    /// the player, so the storm is over the square whether you walk around it or not.
    /// </summary>
    [DefaultExecutionOrder(70)]
    public sealed class Weather : MonoBehaviour
    {
        /// <summary>
        /// Set in the scene. Without a playing game, a shown mood or a camera, nothing new is
        /// emitted and the sounds ease down to silence.
        /// </summary>
        public Game game;
        public MoodView mood;
        public Camera eye;

        /// <summary>A particle material with no picture of its own — each kind is a copy with
        /// its own.</summary>
        [Tooltip("Vellevan/Particles with no picture of its own: Generated/M_Particles.mat. Each kind of thing in the air gets a copy.")]
        public Material particles;

        /// <summary>
        /// Near rain and snow start within this many units of the camera across the ground. Far
        /// rain and snow start in a ring between 20 and FarAround units out.
        /// </summary>
        const float Around = 20f;
        const float RainAbove = 9f + 4f;
        const float SnowAbove = 9f;
        /// <summary>
        /// Where no ground lies under a particle, it is stopped this far below the camera.
        /// </summary>
        const float VoidBelow = 26f;
        const float FarAround = 48f;
        const float RainFarRate = 1700f;
        const float SnowFarRate = 420f;

        ParticleSystem rain, snow, falling, floating;
        Material rainLook, snowLook, fallingLook, floatingLook;
        Texture2D dot, streak;

        static readonly Color RainColour = new Color(0.72f, 0.80f, 0.95f);
        const float RainSlant = 0.9f;
        const float RainSpeed = 24f;
        const float SnowSpeed = 2.3f;
        const float FallSpeed = 1.6f;

        /// <summary>
        /// These are the particles per second at full strength. Each is scaled by the mood's amount
        /// for that kind.
        /// </summary>
        const float RainRate = 1500f;                          // per second
        const float SnowRate = 520f;
        const float FallRate = 140f;
        const float FloatRate = 45f;

        /// <summary>
        /// Each of these is a running count of particles owed, so fractions carry from frame to
        /// frame. At Rain 0.5 and a frame of 0.016 s, rain is owed 0.5 × 1500 × 0.016 = 12 streaks
        /// that frame.
        /// </summary>
        float rainOwed, snowOwed, fallOwed, floatOwed;
        float rainFarOwed, snowFarOwed;
        /// <summary>
        /// These hold the picture name and frame count last put on each material. LateUpdate
        /// compares them with the mood to see when to swap pictures.
        /// </summary>
        string fallingShown, floatingShown;
        int fallingFrames = 1, floatingFrames = 1;
        LevelArt artShown;

        /// <summary>
        /// These are read-only counts of the live particles. They read zero for any system not yet
        /// made.
        /// </summary>
        public int Raining => (rain ? rain.particleCount : 0) + (rainFar ? rainFar.particleCount : 0);
        public int Snowing => (snow ? snow.particleCount : 0) + (snowFar ? snowFar.particleCount : 0);
        public int Splashing => splash ? splash.particleCount : 0;
        public int Falling => falling ? falling.particleCount : 0;
        /// <summary>
        /// This is the number of tiles in the falling kind's sheet. A picture shown whole counts as
        /// 1, and a missing system counts as 0.
        /// </summary>
        public int FallingTiles => falling
            ? (falling.textureSheetAnimation.enabled
                ? falling.textureSheetAnimation.numTilesX * falling.textureSheetAnimation.numTilesY : 1)
            : 0;
        public int Floating => floating ? floating.particleCount : 0;

        // what is heard of the sky above — set each frame
        public float RainHeard { get; private set; }
        public float WindHeard { get; private set; }
        public int ThunderHeard { get; private set; }

        void Start()
        {
            dot = MadeSounds.Dot();
            streak = MadeSounds.Streak();
            // The far kinds pass sharedLook, so they reuse the material that the near kind has
            // just put into rainLook or snowLook. The near kind must therefore be made first.
            rain = Make("Rain", ref rainLook, streak, 3200, true);
            snow = Make("Snow", ref snowLook, dot, 5200, false);
            rainFar = Make("Far rain", ref rainLook, streak, 3600, true, sharedLook: true);
            snowFar = Make("Far snow", ref snowLook, dot, 4200, false, sharedLook: true);
            // Splashes hang off the near rain only.
            splash = Splashes(rain);
            falling = Make("Falling", ref fallingLook, dot, 1600, false);
            floating = Make("Floating", ref floatingLook, dot, 500, false);
            if (floatingLook) floatingLook.SetFloat("_Lit", 0f);
            // The far systems share these materials, so each value set here reaches them as well.
            if (rainLook) rainLook.SetFloat("_Least", 0.1f);
            if (snowLook) snowLook.SetFloat("_Least", 0.17f);
            if (rainLook) { rainLook.SetColor("_Color", RainColour); rainLook.SetFloat("_LampInColour", 1f); }
            if (snowLook) { snowLook.SetColor("_Color", Color.white); snowLook.SetFloat("_LampInColour", 1f); }
            if (fallingLook) fallingLook.SetFloat("_Least", 0.13f);

            // Floating pictures fade in over the first fifth of their life. They stay fully opaque
            // until three quarters of the way, then fade out by the end.
            var cols = floating.colorOverLifetime;
            cols.enabled = true;
            var fade = new Gradient();
            fade.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f), new GradientAlphaKey(1f, 0.75f), new GradientAlphaKey(0f, 1f) });
            cols.color = fade;

            // Rain and wind loop from the start at zero volume. Thunder is played only when a
            // flash has been heard.
            rainSound = Voice("Rain sound", MadeSounds.Rain(), true);
            windSound = Voice("Wind sound", MadeSounds.Wind(), true);
            thunderSound = Voice("Thunder", MadeSounds.Thunder(), false);
        }

        ParticleSystem rainFar, snowFar;

        ParticleSystem splash;
        Material splashLook;

        /// <summary>Where rain comes down it mists up a little way off the thing it hits —
        /// small grey-white flecks thrown off the top, only the downpour of it.</summary>
        ParticleSystem Splashes(ParticleSystem from)
        {
            // With no rain system there is nothing to splash off, and this returns null.
            if (!from) return null;
            GameObject go = new GameObject("Splashes");
            go.transform.SetParent(from.transform, false);
            var ps = go.AddComponent<ParticleSystem>();
            // The new system is stopped and cleared before its main module is set, so it has no
            // running state while being set up.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            // These particles are made only by the burst below, each time a rain particle dies.
            // They never loop or play by themselves.
            main.loop = false;
            main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 2400;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.14f, 0.26f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.7f, 1.6f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.018f, 0.035f);
            main.gravityModifier = 0.45f;
            main.startColor = new Color(0.85f, 0.9f, 1f, 0.6f);

            var em = ps.emission;
            em.enabled = true;
            em.rateOverTime = 0f;
            // Each death throws 2 to 4 flecks at once.
            em.SetBursts(new[] { new ParticleSystem.Burst(0f, 2, 4) });

            var shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Hemisphere;
            shape.radius = 0.03f;
            // Turning the hemisphere -90 degrees about X points its open side up, so the flecks
            // are thrown upward off the surface before gravity pulls them back.
            shape.rotation = new Vector3(-90f, 0f, 0f);

            splashLook = particles ? new Material(particles) { name = "Splash look" } : null;
            if (splashLook) { splashLook.SetTexture("_Tex", dot); splashLook.SetFloat("_Least", 0.1f); }
            var r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = splashLook;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;

            var subs = from.subEmitters;
            subs.enabled = true;
            // The splash system becomes a death sub-emitter of the rain. A streak that ends its
            // life where Sky put its floor sprays there, and InheritNothing keeps the streak's
            // speed and colour off the flecks.
            subs.AddSubEmitter(ps, ParticleSystemSubEmitterType.Death, ParticleSystemSubEmitterProperties.InheritNothing);
            return ps;
        }

        /// <summary>
        /// Builds one looping particle system under this object. Its emission and shape are off, so
        /// particles come only from Emit calls in LateUpdate. With sharedLook false, it makes a new
        /// material copied from particles, stores it through look and gives it the picture. With
        /// sharedLook true, it puts the material already in look on the renderer.
        /// </summary>
        ParticleSystem Make(string name, ref Material look, Texture2D picture, int most, bool stretched, bool sharedLook = false)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(transform, false);
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true;
            main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = most;
            main.startSpeed = 0f;
            main.gravityModifier = 0f;
            var em = ps.emission; em.enabled = false;
            var shape = ps.shape; shape.enabled = false;

            if (!sharedLook)
            {
                // With no particles material assigned, look is null and the renderer gets no
                // material.
                look = particles ? new Material(particles) { name = name + " look" } : null;
                if (look) look.SetTexture("_Tex", picture);
            }
            var r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = look;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            r.renderMode = stretched ? ParticleSystemRenderMode.Stretch : ParticleSystemRenderMode.Billboard;
            // Stretched particles are drawn as streaks along their velocity, so the rain's speed
            // sets how long each streak looks.
            if (stretched) { r.velocityScale = 0.035f; r.lengthScale = 1f; }
            ps.Play();
            return ps;
        }

        /// <summary>
        /// Makes a 2D sound source under this object that starts silent. Only looping voices start
        /// playing here.
        /// </summary>
        AudioSource Voice(string name, AudioClip clip, bool loop)
        {
            var source = new GameObject(name).AddComponent<AudioSource>();
            source.transform.SetParent(transform, false);
            source.clip = clip;
            source.loop = loop;
            source.playOnAwake = false;
            source.spatialBlend = 0f;
            source.volume = 0f;
            if (loop) source.Play();
            return source;
        }

        AudioSource rainSound, windSound, thunderSound;
        int flashesHeard;
        /// <summary>
        /// This is when the next thunder is due, in unscaled seconds. A value of -1 means none is
        /// waiting.
        /// </summary>
        float thunderAt = -1f;

        void OnDestroy()
        {
            // Only the materials and textures made here are destroyed. The shared particles
            // material is left alone.
            foreach (var m in new[] { rainLook, snowLook, fallingLook, floatingLook, splashLook })
                if (m) Destroy(m);
            if (dot) Destroy(dot);
            if (streak) Destroy(streak);
        }

        World world;
        System.Collections.Generic.Dictionary<long, int> tops;
        Vellevan.Net.GameClient hooked;

        void Follow(Vellevan.Net.GameClient client)
        {
            // Nothing changes while the same client is followed and its world is unchanged.
            // Otherwise the block-change handler moves to the new client, the cached column tops
            // are dropped, and every particle already in the air is cleared, because it was placed
            // against the old world.
            if (client == hooked && (client == null || client.World == world)) return;
            if (hooked != null) hooked.BlockChanged -= Forget;
            hooked = client;
            world = client != null ? client.World : null;
            tops = null;
            if (client != null) client.BlockChanged += Forget;

            foreach (var ps in new[] { rain, snow, falling, floating, rainFar, snowFar, splash })
                if (ps) ps.Clear();
        }

        void Forget(Cell c)
        {
            // A changed block makes its column's cached top stale, so that column is dropped and
            // found again on its next use.
            if (tops != null && world != null && world.Inside(c.X, 0, c.Z))
                tops.Remove(c.X + ((long)c.Z << 20));
        }

        int Top(int x, int z)
        {
            // Returns the y of the highest solid cell in column (x, z), or -1 if the column has
            // none. Outside the world, or with no world, it returns -1000. Sky and the sound check
            // treat any negative answer as having no ground.
            if (world == null || x < 0 || z < 0 || x >= world.SizeX || z >= world.SizeZ) return -1000;
            tops ??= new System.Collections.Generic.Dictionary<long, int>();
            // The key packs x into the low 20 bits and z above them. For x = 5 and z = 3 the key
            // is 5 + 3 × 1048576 = 3145733, the same key that Forget removes.
            long key = x + ((long)z << 20);
            if (tops.TryGetValue(key, out int found)) return found;

            // a column not made yet: answer off the recipe rather than writing back, so
            // the level build finds it still to do
            if (!world.ColumnMade(x >> 4, z >> 4))
            {
                var t = world.Recipe?.Terrain;
                // This uses the terrain's FineHeight with its low 16 bits dropped, less one, and
                // does not cache it. With no recipe terrain it returns -1, as for an empty column.
                return t == null ? -1 : (int)(t.FineHeight(x, z) >> 16) - 1;
            }
            // The cache is wiped whole once it holds more than 1,048,576 columns.
            if (tops.Count > 1 << 20) tops.Clear();
            int top = -1;
            // This scans down from the world's top until it meets the first solid cell.
            for (int y = world.SizeY - 1; y >= 0; y--) if (world.Solid(x, y, z)) { top = y; break; }
            return tops[key] = top;
        }

        /// <summary>How much of the cell at (x,y,z) is there, 0..1 — what it would take to bury a
        /// thing that lands on it. A slab or a stair is part of a cell, so sitting on one has to
        /// come out above its top and not inside it.</summary>
        float TopOf(int x, int y, int z)
        {
            // Before its column is made, or with no world, a cell counts as full. Otherwise it is
            // as high as the tallest box in it, in sixteenths, capped at 16. A slab with boxes up
            // to 8 gives 0.5, and an empty box list gives 0.
            var boxes = world != null && world.ColumnMade(x >> 4, z >> 4) ? world.BoxesAt(x, y, z) : null;
            if (boxes == null) return 1f;
            int top = 0;
            foreach (var b in boxes) top = Mathf.Max(top, b.Y1);
            return Mathf.Min(16, top) / 16f;
        }

        bool Sky(Vector3 camera, float above, float speed, out Vector3 at, out float life,
            float below = 0f, bool far = false)
        {
            // Picks a start point for one particle and the life that ends it at the ground below.
            // It returns false when that life would be 0.02 seconds or less, and the owed particle
            // is then dropped.
            Vector2 around = Random.insideUnitCircle * Around;
            if (far)
            {
                float angle = Random.value * Mathf.PI * 2f;
                // Squaring before the lerp spreads far points evenly over the area of the ring,
                // not bunched at its inner edge. For a random value of 0.5, the distance is √1352,
                // about 36.8.
                float dist = Mathf.Sqrt(Mathf.Lerp(20f * 20f, FarAround * FarAround, Random.value));
                around = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * dist;
            }
            // Snow and falling kinds start anywhere from below under the camera to above over it.
            // Rain starts between three quarters of above and all of it.
            float height = below > 0f ? Random.Range(-below, above) : above * Random.Range(0.75f, 1f);
            at = new Vector3(camera.x + around.x, camera.y + height, camera.z + around.y);

            Vector3 block = SceneOrigin.ToWorld(at);
            int top = Top(Mathf.FloorToInt(block.x), Mathf.FloorToInt(block.z));
            float floor = top <= -1000 || top < 0 ? (camera.y - VoidBelow) : top + TopOf(Mathf.FloorToInt(block.x), top, Mathf.FloorToInt(block.z));
            // For example, rain 13 units over a camera at y = 10 starts at y = 23. Over a full
            // cell topped at y = 5 its floor is 6, so its life is (23 − 6) / 24, about 0.71 s.
            life = (at.y - floor) / speed;
            return life > 0.02f;
        }

        void LateUpdate()
        {
            var client = game != null && game.Playing ? game.Client : null;
            Follow(client);
            var mood = this.mood ? this.mood.Shown : null;
            bool active = client != null && mood != null && eye != null;
            // Sky weather is made only while the world view reports the outside in sight, or when
            // there is no world view.
            bool weather = active && (!game.worldView || game.worldView.OutsideInSight);

            float dt = Time.unscaledDeltaTime;
            Vector3 wind = this.mood ? this.mood.Wind : Vector3.zero;
            Vector3 camera = eye ? eye.transform.position : Vector3.zero;

            // The cap keeps a long frame from pouring out a flood at once. Without weather the
            // count is reset rather than saved up.
            rainOwed = weather ? Mathf.Min(rainOwed + mood.Rain * RainRate * dt, 400f) : 0f;
            rainFarOwed = weather ? Mathf.Min(rainFarOwed + mood.Rain * RainFarRate * dt, 450f) : 0f;
            while (rainOwed >= 1f)
            {
                if (Sky(camera, RainAbove, RainSpeed, out Vector3 at, out float life))
                    rain.Emit(new ParticleSystem.EmitParams
                    {
                        position = at,
                        velocity = new Vector3(wind.x * RainSlant, -RainSpeed, wind.z * RainSlant),
                        startLifetime = life,
                        startSize = Random.Range(0.02f, 0.035f),
                        startColor = LampWhere(at, life, RainSpeed, 0.5f)
                    }, 1);
                // A place the sky turned down still uses up one owed particle, so a covered area
                // thins the rain rather than moving it elsewhere.
                rainOwed -= 1f;
            }
            while (rainFarOwed >= 1f)
            {
                // Far rain starts higher than near rain and gets larger streaks and a fainter
                // alpha.
                if (Sky(camera, 20.8f, RainSpeed, out Vector3 at, out float life, far: true))
                    rainFar.Emit(new ParticleSystem.EmitParams
                    {
                        position = at,
                        velocity = new Vector3(wind.x * RainSlant, -RainSpeed, wind.z * RainSlant),
                        startLifetime = life,
                        startSize = Random.Range(0.03f, 0.05f),
                        startColor = LampWhere(at, life, RainSpeed, 0.4f)
                    }, 1);
                rainFarOwed -= 1f;
            }

            snowOwed = weather ? Mathf.Min(snowOwed + mood.Snow * SnowRate * dt, 300f) : 0f;
            snowFarOwed = weather ? Mathf.Min(snowFarOwed + mood.Snow * SnowFarRate * dt, 300f) : 0f;
            while (snowOwed >= 1f)
            {
                // Snow life is capped at 14 seconds, so flakes over a deep drop vanish before they
                // land.
                if (Sky(camera, SnowAbove, SnowSpeed, out Vector3 at, out float life, below: 6f))
                    snow.Emit(new ParticleSystem.EmitParams
                    {
                        position = at,
                        // snow blows; it does not plummet
                        velocity = new Vector3(wind.x * 0.5f + Random.Range(-0.4f, 0.4f), -SnowSpeed * Random.Range(0.8f, 1.2f),
                            wind.z * 0.5f + Random.Range(-0.4f, 0.4f)),
                        startLifetime = Mathf.Min(life, 14f),
                        startSize = Random.Range(0.1f, 0.2f),
                        startColor = LampWhere(at, life, SnowSpeed, 0.95f)
                    }, 1);
                snowOwed -= 1f;
            }
            while (snowFarOwed >= 1f)
            {
                if (Sky(camera, SnowAbove + 4.5f, SnowSpeed, out Vector3 at, out float life, below: 8f, far: true))
                    snowFar.Emit(new ParticleSystem.EmitParams
                    {
                        position = at,
                        // snow blows; it does not plummet
                        velocity = new Vector3(wind.x * 0.5f + Random.Range(-0.4f, 0.4f), -SnowSpeed * Random.Range(0.8f, 1.2f),
                            wind.z * 0.5f + Random.Range(-0.4f, 0.4f)),
                        startLifetime = Mathf.Min(life, 16f),
                        startSize = Random.Range(0.14f, 0.26f),
                        startColor = LampWhere(at, life, SnowSpeed, RainSlant)
                    }, 1);
                snowFarOwed -= 1f;
            }

            var art = game != null ? game.Art : null;
            // When the mood's falling picture, its frame count or the level art changes, the
            // picture and sheet are swapped. Flakes already in the air are cleared so none keep
            // the old picture.
            if (active && (mood.Falling != fallingShown || mood.FallingFrames != fallingFrames || art != artShown))
            {
                fallingShown = mood.Falling; fallingFrames = mood.FallingFrames;
                Picture(fallingLook, art, mood.Falling);
                Sheet(falling, mood.FallingFrames);
                falling.Clear();
            }
            if (active && (mood.Floating != floatingShown || mood.FloatingFrames != floatingFrames || art != artShown))
            {
                floatingShown = mood.Floating; floatingFrames = mood.FloatingFrames;
                Picture(floatingLook, art, mood.Floating);
                Sheet(floating, mood.FloatingFrames);
                floating.Clear();
            }
            // This is recorded after both checks, so a change of art swaps both kinds in the same
            // frame.
            artShown = art;

            // With no falling picture named, nothing falls and the count resets.
            bool falls = weather && mood.Falling.Length > 0;
            fallOwed = falls ? Mathf.Min(fallOwed + mood.FallingAmount * FallRate * dt, 120f) : 0f;
            // Falling pictures are always drawn full white and are not coloured by lamps.
            Color white = Color.white; white.a = 1f;
            while (fallOwed >= 1f)
            {
                if (Sky(camera, 9f, FallSpeed, out Vector3 at, out float life, below: 6f))
                    falling.Emit(new ParticleSystem.EmitParams
                    {
                        position = at,
                        velocity = new Vector3(wind.x * 0.7f + Random.Range(-0.6f, 0.6f), -FallSpeed * Random.Range(0.7f, 1.3f),
                            wind.z * 0.7f + Random.Range(-0.6f, 0.6f)),
                        startLifetime = Mathf.Min(life, 16f),
                        startSize = Random.Range(0.2f, 0.34f),
                        startColor = white,
                        rotation = Random.Range(0f, 360f),
                        angularVelocity = Random.Range(-120f, 120f)
                    }, 1);
                fallOwed -= 1f;
            }

            // Floating follows active, not weather, so it goes on where the outside is out of
            // sight.
            bool floats = active && mood.Floating.Length > 0;
            floatOwed = floats ? Mathf.Min(floatOwed + mood.FloatingAmount * FloatRate * dt, 60f) : 0f;
            while (floatOwed >= 1f)
            {
                // Floating particles are placed anywhere within 12 units of the camera, and a
                // point inside a filled cell is skipped.
                Vector3 at = camera + Random.insideUnitSphere * 12f;
                if (world == null || !world.FilledAt(Fix.From(at.x), Fix.From(at.y), Fix.From(at.z)))
                    floating.Emit(new ParticleSystem.EmitParams
                    {
                        position = at,
                        // gentle drift, with the wind over it
                        velocity = Random.insideUnitSphere * 0.25f + wind * 0.15f,
                        startLifetime = Random.Range(4f, 7f),
                        startSize = Random.Range(0.12f, 0.22f),
                        startColor = Color.white,
                        rotation = Random.Range(0f, 360f),
                        angularVelocity = Random.Range(-40f, 40f)
                    }, 1);
                floatOwed -= 1f;
            }

            // the sky as it is heard — a roof over it turns it down
            float vol = Settings.VolumeBackground / 100f;
            Vector3 here = SceneOrigin.ToWorld(camera);
            // The camera counts as under a roof when its column's top block reaches above it. A
            // roof turns rain down to 40% and wind down to 60%.
            bool over = active && Top(Mathf.FloorToInt(here.x), Mathf.FloorToInt(here.z)) + 1 > camera.y;
            // The heard levels move toward their targets at 0.8 and 0.6 per second, so a roof or a
            // change of mood fades in or out rather than cutting.
            RainHeard = Mathf.MoveTowards(RainHeard, active ? mood.Rain * (over ? 0.4f : 1f) : 0f, dt * 0.8f);
            WindHeard = Mathf.MoveTowards(WindHeard, active ? Mathf.Clamp01(mood.Wind * RainSlant) * (over ? 0.6f : 1f) : 0f, dt * 0.6f);
            rainSound.volume = RainHeard * 0.55f * vol;
            windSound.volume = WindHeard * 0.5f * vol;

            if (this.mood && this.mood.Flashes != flashesHeard)
            {
                // Every new flash count moves the thunder time, so flashes close together are
                // heard as one clap.
                flashesHeard = this.mood.Flashes;
                // the light comes first, as it does; the sound after
                if (active) thunderAt = Time.unscaledTime + 0.4f + MoodView.Chance(flashesHeard * 31 + 7) * 1.8f;
            }
            // Thunder due while inactive is let go unplayed, and ThunderHeard counts only claps
            // that played.
            if (thunderAt > 0f && Time.unscaledTime >= thunderAt)
            {
                thunderAt = -1f;
                if (active)
                {
                    thunderSound.pitch = 0.85f + MoodView.Chance(flashesHeard * 17 + 3) * 0.3f;
                    thunderSound.volume = RainSlant * vol * (over ? 0.7f : 1f);
                    thunderSound.Play();
                    ThunderHeard++;
                }
            }
        }

        /// <summary>What the lamps along the way, coming down, would let them be seen in —
        /// nothing where none reach, so a storm over a long way with the lights on still goes
        /// dark behind them all the way down.</summary>
        Color LampWhere(Vector3 at, float life, float speed, float alpha)
        {
            // Without any lights in the world view, particles are black at the given alpha.
            var light = game != null && game.worldView ? game.worldView.Light : null;
            if (light == null || !light.Any) return new Color(0, 0, 0, alpha);

            // The lamp light is taken 1.2 units above where the particle will stop, clamped at its
            // starting point. Light near the ground therefore colours the whole particle.
            Vector3 down = at + Vector3.down * Mathf.Max(0, life * speed - 1.2f);
            LampLit.Of(game, down, out float amount, out Color colour, out _);
            // The lamp colour goes to linear space, then is scaled by the lamp amount. The alpha
            // passes through as given.
            Color lin = colour.linear;
            return new Color(lin.r * amount, lin.g * amount, lin.b * amount, alpha);
        }

        /// <summary>Lays a run of frames over the picture as one square grid of tiles; a single
        /// frame, or a count that does not make a whole square grid, shows the picture whole.</summary>
        public static void Sheet(ParticleSystem ps, int frames)
        {
            if (!ps) return;

            // Four frames give a 2×2 grid, played once across each particle's life. Six frames
            // round to 2 tiles a side, but 4 is not 6, so the picture is shown whole, as it is for
            // 1 frame.
            int tiles = Mathf.RoundToInt(Mathf.Sqrt(frames));
            var tsa = ps.textureSheetAnimation;
            tsa.enabled = frames > 1 && tiles * tiles == frames;
            if (!tsa.enabled) return;
            tsa.mode = ParticleSystemAnimationMode.Grid;
            tsa.numTilesX = tiles;
            tsa.numTilesY = tiles;
            tsa.animation = ParticleSystemAnimationType.WholeSheet;
            tsa.timeMode = ParticleSystemAnimationTimeMode.Lifetime;
            tsa.frameOverTime = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0, 0, 1, 1));
            tsa.startFrame = new ParticleSystem.MinMaxCurve(0);
            tsa.cycleCount = 1;
        }

        void Picture(Material look, LevelArt art, string name)
        {
            if (!look) return;
            // With no art or no name, the plain dot texture is used.
            var picture = art != null && name.Length > 0 ? art.Picture(name) : null;
            look.SetTexture("_Tex", picture ? picture : dot);
        }
    }
}
