using UnityEngine;

namespace Vellevan
{
    /// <summary>
    /// One-shot particle bursts for hit impacts, emitted from a single child system built on first use.
    ///
    /// <para>Every hit, of every kind, uses the SAME system, so nothing is allocated per hit; the look
    /// comes from each burst rather than from new objects. Crits add an outward crown of sparks; a block
    /// reads cooler and lower.</para>
    ///
    /// <para>This only turns a point + direction into particles, and counts what it throws for a
    /// readout.</para>
    /// </summary>
    public sealed class Sparks : MonoBehaviour
    {
        public enum Kind
        {
            Hit,
            Critical,
            Blocked
        }

        /// <summary>Vellevan/Particles: additive, no picture of its own (EffectsView's) -- a copy glows
        /// with a soft dot.</summary>
        [Tooltip("Vellevan/Particles with no picture of its own (EffectsView's): a copy glows with a soft dot.")]
        public Material particles;

        /// <summary>The fewest sparks in a crit's crown.</summary>
        public const int AtFull = 10;

        /// <summary>The most sparks one burst throws; a crit's crown is capped alike.</summary>
        public const int Most = 24;

        /// <summary>How long a spark lives, and how fast it leaves.</summary>
        public const float Life = 0.38f;

        public const float Speed = 3.2f;

        ParticleSystem system;

        Material made;

        /// <summary>Bursts thrown, sparks thrown -- for a readout.</summary>
        public int Bursts { get; private set; }

        public int Thrown { get; private set; }

        public Vector3 LastAt { get; private set; }

        /// <summary>Sparks currently alive (the system's own count).</summary>
        public int Alive => system ? system.particleCount : 0;

        void Make()
        {
            GameObject go = new GameObject("Hit sparks");
            go.transform.SetParent(transform, false);
            system = go.AddComponent<ParticleSystem>();
            // Stay STOPPED through configuring -- a looping system configures while playing, and some
            // tuning calls are rejected then. Started at the end instead.
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            ParticleSystem.MainModule main = system.main;
            // The system loops but has emission switched off, so it only shows what Burst emits by
            // hand. Looping keeps it alive between hits instead of stopping after one cycle.
            main.loop = true;
            main.playOnAwake = false;
            // World space keeps sparks where they were thrown even if this object moves
            // afterwards.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = Life;
            main.startSize = 0.07f;
            main.gravityModifier = 0.9f;
            // This caps the live sparks. If rapid bursts would pass 512, further Emit calls add
            // nothing for as long as the system is full.
            main.maxParticles = 512;

            ParticleSystem.EmissionModule emission = system.emission;
            emission.enabled = false;
            ParticleSystem.ShapeModule shape = system.shape;
            shape.enabled = false;

            ParticleSystem.SizeOverLifetimeModule overSize = system.sizeOverLifetime;
            overSize.enabled = true;
            overSize.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0.2f));

            ParticleSystem.ColorOverLifetimeModule overColor = system.colorOverLifetime;
            overColor.enabled = true;
            Gradient gradient = new Gradient();
            gradient.SetKeys(
                new[] { new GradientColorKey(new Color(1f, 0.97f, 0.78f), 0f), new GradientColorKey(new Color(1f, 0.62f, 0.18f), 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.9f, 0.6f), new GradientAlphaKey(0f, 1f) });
            overColor.color = gradient;

            ParticleSystemRenderer renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            if (particles)
            {
                // One copy, whatever the caller passes; a glow dot stands in for a texture.
                made = new Material(particles) { name = "Hit sparks" };
                // These property names must match the shader behind the particles material.
                // Setting a name that material lacks has no effect.
                made.SetTexture("_Tex", MadeSounds.Dot(32));
                made.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.One);
                made.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.One);
                made.SetFloat("_Glow", 1f);
                renderer.sharedMaterial = made;
            }
            system.Play();
        }

        public void Burst(Vector3 at, Vector3 towards, int strength)
        {
            Burst(at, towards, strength, Kind.Hit);
        }

        public int CriticalBursts { get; private set; }

        public int BlockedBursts { get; private set; }

        /// <summary>
        /// This builds the system on the first call. Negative strength is allowed, and a hit still
        /// throws at least 2 sparks through the clamp.
        /// </summary>
        public void Burst(Vector3 at, Vector3 towards, int strength, Kind kind)
        {
            if (!system) Make();
            bool blocked = kind == Kind.Blocked;
            // Stronger hits and blocks throw more, but never past the cap.
            int count = Mathf.Clamp(2 + strength + (blocked ? 6 : 0), 2, Most);
            // Flatten the direction: the burst spreads along the ground and lifts up from there.
            towards.y = 0f;
            // Guards the normalize against a zero or near-zero vector. A straight-down or zero
            // direction leaves no horizontal push, and the burst is just the random spread plus
            // the upward lift.
            towards = towards.sqrMagnitude > 0.0001f ? towards.normalized : Vector3.zero;
            ParticleSystem.EmitParams emit = default;
            for (int i = 0; i < count; i++)
            {
                Vector3 direction = (towards * (blocked ? 1.3f : 0.9f) + Random.insideUnitSphere * 0.75f + Vector3.up * (blocked ? 0.3f : 0.55f)).normalized;
                emit.position = at + Random.insideUnitSphere * 0.06f;
                // Blocked sparks leave 1.4 times faster, on top of the 0.6 to 1.25 random spread.
                // With Speed 3.2 a blocked spark moves at about 2.7 to 5.6.
                emit.velocity = direction * Speed * Random.Range(0.6f, 1.25f) * (blocked ? 1.4f : 1f);
                // Size grows with strength. Strength 0 gives 0.8 times the 0.05 to 0.09 base, and
                // strength 16 gives 1.8 times. Blocks shrink the result by a further 0.85.
                emit.startSize = Random.Range(0.05f, 0.09f) * (0.8f + strength / 16f) * (blocked ? 0.85f : 1f);
                emit.startColor = blocked ? new Color(0.92f, 0.95f, 1f) : Color.white;
                system.Emit(emit, 1);
            }
            if (kind == Kind.Critical)
            {
                // A crit throws an outward crown of sparks (under the cap) so it reads apart from a
                // normal hit.
                int crown = Mathf.Clamp(8 + strength, AtFull, Most);
                for (int i = 0; i < crown; i++)
                {
                    // Angles are spread evenly round the circle with a small jitter, so the crown
                    // reads as a ring, not a clump.
                    float angle = i * Mathf.PI * 2f / crown + Random.Range(-0.2f, 0.2f);
                    Vector3 direction = new Vector3(Mathf.Cos(angle), 0.45f + Random.value * 0.4f, Mathf.Sin(angle)).normalized;
                    emit.position = at + direction * 0.12f;
                    emit.velocity = direction * Speed * Random.Range(0.8f, 1.2f);
                    emit.startSize = Random.Range(0.08f, 0.12f);
                    emit.startColor = new Color(0.62f, 0.85f, 1f);
                    system.Emit(emit, 1);
                }
                // Thrown counts sparks requested, crown included. Emissions dropped by the
                // particle cap still count.
                count += crown;
                CriticalBursts++;
            }
            if (blocked) BlockedBursts++;
            Bursts++;
            Thrown += count;
            LastAt = at;
        }

        void OnDestroy()
        {
            // Only the copy made here is destroyed. The passed-in particles material is left
            // alone.
            if (made) Object.Destroy(made);
        }
    }
}
