using System.Collections.Generic;
using Vellevan.Core;
using Vellevan.Host;
using Vellevan.Net;
using UnityEngine;
using UnityEngine.Rendering;
using CoreWorld = Vellevan.Core.World;

namespace Vellevan;

/// <summary>
/// Shows what explosions do, from messages every client receives.
///
/// What is seen:
/// <list type="bullet">
/// <item>the flash, fire swelling and fading, and its light — at the blast,
///       at once, on every client that has the message;</item>
/// <item>the smoke, which takes the light of the air it is in;</item>
/// <item>pieces of block from what is actually broken, from <c>BlockSet</c> —
///       the blocks are the host's, so pieces fly only where the world changed;</item>
/// <item>sparks from a lit fuse, and the hiss, both timed by the block's
///       <c>FuseMs</c>.</item>
/// </list>
///
/// Nothing here is gameplay: this only reads what the game already reads.
/// </summary>
[DefaultExecutionOrder(50)]
public sealed class Blasts : MonoBehaviour
{
    public Game game;
    public PlayerView player;
    public Sounds sounds;

    Hud hud;

    /// <summary>What glows: the flash (Generated/M_Glow.mat).</summary>
    [Tooltip("A glowing additive unlit material: flashes, fire, sparks (Generated/M_Glow.mat).")]
    public Material glow;

    /// <summary>What is see-through: the smoke, fire, embers (Generated/M_Smoke.mat) and a lit bomb's
    /// white flash.</summary>
    [Tooltip("A see-through unlit material: smoke and a lit bomb's white flash (Generated/M_Smoke.mat).")]
    public Material smoke;

    /// <summary>The blocks: what the broken pieces are made of.</summary>
    [Tooltip("The blocks' material, for pieces of what an explosion broke.")]
    public Material blocks;

    /// <summary>The level's light: the smoke is painted in its colours.</summary>
    [Tooltip("The level's mood: smoke takes the light of the air it is in, fire is as bright as what gives light.")]
    public MoodView mood;

    readonly List<Burst> bursts = new();
    readonly List<Bit> bits = new();
    readonly Dictionary<Cell, Fuse> fuses = new();
    readonly List<Cell> fusesGone = new();
    readonly Dictionary<ushort, Mesh> pieceMeshes = new();
    readonly Stack<Bit> spare = new();
    LevelArt piecesOf;
    MaterialPropertyBlock colour;
    Mesh sphere, cube;
    bool hooked;
    GameClient hookedTo;
    int pieces;
    float shake;
    Vector3 shook;

    /// <summary>The blocks, ready to show: the terrain in its own
    /// colours, as the level is.</summary>
    Material Pieces => game && game.worldView ? game.worldView.Drawn : blocks;

    /// <summary>How many explosions have been shown.</summary>
    public int Shown { get; private set; }

    /// <summary>How many misses have been shown.</summary>
    public int MissesShown { get; private set; }

    /// <summary>How many splashes have been shown since this came up.</summary>
    public int Splashed { get; private set; }

    /// <summary>How many bits are flying: sparks, smoke and pieces (for tests).</summary>
    public int Flying => bits.Count;

    /// <summary>How many fuses are burning right now.</summary>
    public int Burning => fuses.Count;

    /// <summary>
    /// A blow that hit nothing: a puff of grey smoke at the touch, drifting
    /// and fading, and a whoosh. It is not a <c>Blast</c> and not any change
    /// to the world: nothing else reacts, which is what makes it read as a
    /// miss and nothing worse.
    /// </summary>
    public void Missed(Vector3 at)
    {
        if (smoke)
            for (int p = 0; p < 7; p++)
            {
                Vector3 dir = Random.onUnitSphere; dir.y = Mathf.Abs(dir.y) * 0.5f;
                Bit b = Take(sphere, smoke);
                b.T.position = at + dir * 0.12f;
                b.Velocity = dir * Random.Range(0.7f, 1.4f);
                b.Spin = Vector3.zero;
                b.Life = Random.Range(0.35f, 0.55f);
                b.Size = Random.Range(0.12f, 0.2f);
                b.Grow = 1.8f; b.FadeIn = 0.04f; b.Gravity = -0.4f;
                float g = Random.Range(0.62f, 0.8f);
                b.Colour = new Color(g, g, g * 0.98f, 0.7f);
                b.Additive = false;
                b.T.localScale = Vector3.one * b.Size;
                Paint(b.R, AsDrawn(b.Colour, glows: false));
            }
        if (sounds) sounds.PlayAt("whoosh", at, 0.75f, 1f);
        MissesShown++;
    }

    void OnEnable() => SceneOrigin.Moved += OriginMoved;
    void OnDisable() => SceneOrigin.Moved -= OriginMoved;

    // When the world comes back near the origin, everything this shows has to
    // come with it: its records, and its transforms directly.
    void OriginMoved(Vector3 shift)
    {
        foreach (Burst b in bursts) b.At += shift;
        // Bursts keep their own position for finding pieces, so it must move along with their
        // transforms.
        SceneOrigin.ShiftChildren(transform, shift);
    }

    void Awake()
    {
        colour = new MaterialPropertyBlock();
        GameObject marker = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        sphere = marker.GetComponent<MeshFilter>().sharedMesh;
        // The collider is removed first because Destroy is deferred; only the shared mesh is kept
        // from the marker.
        Destroy(marker.GetComponent<SphereCollider>());
        Destroy(marker);
        GameObject cubeHolder = GameObject.CreatePrimitive(PrimitiveType.Cube);
        cube = cubeHolder.GetComponent<MeshFilter>().sharedMesh;
        Destroy(cubeHolder);
    }

    Transform Shape(string name, Mesh mesh, Material material, Transform parent)
    {
        GameObject o = new GameObject(name);
        o.transform.SetParent(parent ? parent : transform, false);
        o.AddComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer m = o.AddComponent<MeshRenderer>();
        m.sharedMaterial = material;
        m.shadowCastingMode = ShadowCastingMode.Off;
        m.receiveShadows = false;
        return o.transform;
    }

    void Paint(Renderer r, Color c)
    {
        colour.SetColor("_BaseColor", c);
        r.SetPropertyBlock(colour);
    }

    /// <summary>What a colour becomes when drawn in this level.
    ///
    /// Smoke does not glow: it takes the light of the air it is standing in, so
    /// an explosion in the dark reads dark and one in the sun reads bright.
    /// Fire and sparks are at least as bright as what gives light.</summary>
    Color AsDrawn(Color c, bool glows)
    {
        if (!mood) return c;
        if (glows)
        {
            // Glowing things are never dimmer than their own colour, and brighten in levels whose
            // own light is strong.
            float bright = Mathf.Max(1f, mood.OwnLight * 0.6f);
            return new Color(c.r * bright, c.g * bright, c.b * bright, c.a);
        }
        // Smoke is tinted by the light on things, so it reads dark in a dark level.
        Color use = mood.OnThings;
        return new Color(c.r * use.r, c.g * use.g, c.b * use.b, c.a);
    }

    Bit Take(Mesh mesh, Material material)
    {
        // Bits are recycled through the spare stack; a taken bit is reset here, but the caller
        // must set every other field.
        Bit b = spare.Count > 0 ? spare.Pop() : null;
        if (b == null)
        {
            Transform t = Shape("Bit", mesh, material, null);
            b = new Bit { T = t, R = t.GetComponent<MeshRenderer>() };
        }
        b.T.GetComponent<MeshFilter>().sharedMesh = mesh;
        b.R.sharedMaterial = material;
        b.T.gameObject.SetActive(true);
        b.Age = 0f;
        b.Piece = false;
        bits.Add(b);
        return b;
    }

    void Give(int i)
    {
        Bit b = bits[i];
        bits.RemoveAt(i);
        b.T.gameObject.SetActive(false);
        spare.Push(b);
    }

    /// <summary>A small ember of light: a spark in the air, gone in under a second.
    /// None is added while 300 bits are already flying.</summary>
    public void Ember(Vector3 at, Vector3 velocity, Color c, float size, float life)
    {
        // Embers stop at 300 bits in flight so a blast next to many fuses cannot grow the pool
        // without bound.
        if (!smoke || bits.Count >= 300) return;
        Bit e = Take(sphere, smoke);
        e.T.position = at;
        e.Velocity = velocity;
        e.Spin = Vector3.zero;
        e.Life = life;
        e.Size = size;
        e.Grow = -0.6f; e.FadeIn = 0f; e.Gravity = -1.5f;
        e.Colour = new Color(c.r, c.g, c.b, 0.95f);
        e.Additive = true;
        e.T.localScale = Vector3.one * size;
        Paint(e.R, AsDrawn(e.Colour, glows: true));
    }

    void Clear()
    {
        foreach (Burst b in bursts)
        {
            if (b.Flash) Destroy(b.Flash.gameObject);
            if (b.Core) Destroy(b.Core.gameObject);
            if (b.Heart) Destroy(b.Heart.gameObject);
            if (b.Light) Destroy(b.Light.gameObject);
        }
        bursts.Clear();
        for (int i = bits.Count - 1; i >= 0; i--) Give(i);
        foreach (Fuse f in fuses.Values)
        {
            if (f.Flash) Destroy(f.Flash.gameObject);
            if (f.Spark) Destroy(f.Spark.gameObject);
        }
        fuses.Clear();
        pieces = 0;
        shake = 0f;
    }

    void LateUpdate()
    {
        // Drawn last: anything that moved the player this frame has already done it
        if (game == null || !game.Playing)
        {
            if (hooked) { hooked = false; Clear(); }
            return;
        }

        GameClient c = game.Client;
        // A new client (a rejoin) must be re-hooked: the old BlockSet handler is taken off first,
        // or broken blocks would be reported twice or from a world no longer shown.
        if (!hooked || !ReferenceEquals(hookedTo, c))
        {
            if (hookedTo != null) hookedTo.BlockSet -= Broke;
            hooked = true;
            hookedTo = c;
            Shown = 0;
            // Drained first: explosions from before this are not shown,
            // the world as it now is already has them
            c.BlockSet += Broke;
            // The result is discarded on purpose: this empties the queue so stale blasts are not
            // replayed.
            c.TakeBlasts();
        }

        // Clamped to 0.1 s so a hitch does not leap every bit, fuse and shake timer forward at
        // once.
        float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);

        // Blasts are begun before Explosions runs, so a new burst is aged and drawn in the frame
        // it arrives.
        foreach (BlastNews news in c.TakeBlasts()) Begin(news);
        foreach (BlowNews news in c.TakeBlows())
        {
            Vector3 at = SceneOrigin.Of(news.X, news.Y, news.Z);
            if (news.Missed) Missed(at);
            else
            {
                // The hud shows the figure; it may come up after this
                if (!hud) hud = FindFirstObjectByType<Hud>();
                if (hud && hud.Words != null) hud.Words.ShowAmount(at, news.Tenths, news.Critical);
            }
        }
        Explosions(dt);
        Fuses(c, dt);
        // Splashes get the raw delta because it divides by dt for fall speed; the clamped value
        // would overstate speed after a long frame.
        Splashes(c, Time.unscaledDeltaTime);
        Bits(dt);
        Shake(dt);
    }

    /// <summary>Where each body was last frame, and whether it was in a liquid:
    /// wet now, dry a moment ago and falling fast means it fell in.</summary>
    readonly Dictionary<int, (Vector3 at, bool wet)> bodies = new();
    readonly List<int> bodiesSeen = new();
    readonly List<int> bodiesGone = new();

    void Splashes(GameClient client, float dt)
    {
        CoreWorld w = client.World;
        if (w == null || !w.AnyLiquid || dt <= 0f) { bodies.Clear(); return; }
        bodiesSeen.Clear();
        MotionState me = client.State.Motion;
        if (!client.State.Out)
            Body(-1, new Vector3(Fix.ToFloat(me.X), Fix.ToFloat(me.Y), Fix.ToFloat(me.Z)), w, dt);
        foreach (var o in client.Others)
            Body(o.Key, new Vector3(Fix.ToFloat(o.Value.X), Fix.ToFloat(o.Value.Y), Fix.ToFloat(o.Value.Z)), w, dt);
        // Animals are keyed from 1000 up and the local player uses -1, so their keys do not
        // collide with other players' keys.
        foreach (var a in client.Animals)
            Body(1000 + a.Key, new Vector3(Fix.ToFloat(a.Value.State.X), Fix.ToFloat(a.Value.State.Y), Fix.ToFloat(a.Value.State.Z)), w, dt);
        bodiesGone.Clear();
        // Bodies no longer present are forgotten so a returning body starts fresh instead of
        // comparing with an old position.
        foreach (int k in bodies.Keys) if (!bodiesSeen.Contains(k)) bodiesGone.Add(k);
        foreach (int k in bodiesGone) bodies.Remove(k);
    }

    void Body(int key, Vector3 feet, CoreWorld w, float dt)
    {
        bodiesSeen.Add(key);
        // Columns not yet built are skipped without updating the record, so a body is not judged
        // wet or dry against missing blocks.
        if (!w.ColumnMade(Mathf.FloorToInt(feet.x) >> 4, Mathf.FloorToInt(feet.z) >> 4)) return;
        // The feet, not the eye: this is about having just entered the liquid.
        bool wet = Water.Wet(w, Fix.From(feet.x), Fix.From(feet.y), Fix.From(feet.z), Fix.One, out ushort liquid) > 0;
        // A splash needs wet now, dry last frame and a fall faster than 4 units a second; the
        // first frame a body is seen never splashes.
        if (wet && bodies.TryGetValue(key, out var was) && !was.wet && (was.at.y - feet.y) / dt > 4f)
            Splash(SceneOrigin.OfBlocks(feet), liquid, (was.at.y - feet.y) / dt);
        bodies[key] = (feet, wet);
    }

    /// <summary>A body falling into a liquid at this speed: a splash sound and
    /// drops of the liquid. Public for tests.</summary>
    public void Splash(Vector3 at, ushort liquid, float speed)
    {
        Splashed++;
        BlockDef def = game.Client.Defs.Block(liquid);
        float strength = Mathf.Clamp01(speed / 15f);
        if (sounds) sounds.PlayAt("splash", at, 0.4f + 0.5f * strength, 1f);
        // The sound plays even when no drops can be added because the piece cap is full.
        if (!Pieces || pieces >= MostPiecesAll) return;
        if (!ReferenceEquals(piecesOf, game.Art))
        {
            foreach (Mesh o in pieceMeshes.Values) if (o) Destroy(o);
            pieceMeshes.Clear();
            piecesOf = game.Art;
        }
        if (!pieceMeshes.TryGetValue(liquid, out Mesh mesh))
        {
            mesh = new Mesh { name = "Piece of " + def.Name };
            ChunkMesher.Single(def, mesh, game ? game.Art : null, game ? game.Client?.Defs : null);
            pieceMeshes[liquid] = mesh;
        }
        // From 3 drops at low speed up to 8 at 15 units a second and faster.
        int n = Mathf.Min(8, 3 + Mathf.RoundToInt(5f * strength));
        for (int i = 0; i < n && pieces < MostPiecesAll; i++)
        {
            pieces++;
            Bit b = Take(mesh, Pieces);
            b.Piece = true;
            Vector2 a = Random.insideUnitCircle;
            b.T.position = at + new Vector3(a.x * 0.4f, 0.1f, a.y * 0.4f);
            b.T.rotation = Random.rotation;
            b.Velocity = new Vector3(a.x * 2.5f, Random.Range(3f, 5.5f) * (0.6f + strength), a.y * 2.5f);
            b.Spin = Random.onUnitSphere * Random.Range(120f, 360f);
            b.Life = Random.Range(0.5f, 0.8f);
            b.Size = Random.Range(0.1f, 0.18f);
            b.Grow = 0f; b.FadeIn = 0f; b.Gravity = 20f;
            b.Additive = false;
            b.Colour = Color.clear;
            b.T.localScale = Vector3.one * b.Size;
            b.R.SetPropertyBlock(null);
        }
    }

    public const int MostPieces = 36;
    public const int MostPiecesAll = 140;
    public const int PuffsABlast = 14;
    public const int MostEmbers = 160;
    public const float SplashSpeed = 4f;
    public const int SplashPieces = 8;

    void Begin(in BlastNews news)
    {
        Vector3 at = SceneOrigin.Of(news.X, news.Y, news.Z);
        // Power below 1 is raised to 1 so sizes, light range and shake never shrink to zero.
        float power = Mathf.Max(1f, (float)news.Power);
        Burst b = new() { At = at, Power = power };
        if (glow && smoke)
        {
            b.Flash = Shape("Blast flash", sphere, glow, null);
            b.Flash.position = at;
            b.Core = Shape("Blast fire", sphere, smoke, null);
            b.Core.position = at;
            b.Heart = Shape("Blast heart", sphere, smoke, null);
            b.Heart.position = at;
        }
        GameObject lo = new("Blast light");
        lo.transform.SetParent(transform, false);
        lo.transform.position = at;
        Light l = lo.AddComponent<Light>();
        l.type = LightType.Point;
        l.color = new Color(1f, 0.78f, 0.45f);
        l.range = 4f * power;
        l.intensity = 0f; // brightness comes out of how long it has lived
        l.shadows = LightShadows.None;
        b.Light = l;
        bursts.Add(b);
        Shown++;
        if (smoke)
            for (int p = 0; p < PuffsABlast; p++)
            {
                Vector3 dir = Random.onUnitSphere; dir.y = Mathf.Abs(dir.y) * 0.8f + 0.1f;
                Bit s = Take(sphere, smoke);
                s.T.position = at + dir * 0.3f * power;
                s.Velocity = dir * Random.Range(1.2f, 2.4f) * power;
                s.Spin = Vector3.zero;
                s.Life = Random.Range(1.1f, 1.7f);
                s.Size = Random.Range(0.5f, 0.8f) * Mathf.Sqrt(power);
                s.Grow = 1.6f; s.FadeIn = 0.3f; s.Gravity = -1.2f;
                float g = Random.Range(0.28f, 0.46f);
                s.Colour = new Color(g, g * 0.97f, g * 0.95f, 0.85f);
                s.Additive = false;
                s.T.localScale = Vector3.one * s.Size;
                Paint(s.R, AsDrawn(s.Colour, glows: false));
            }
        for (int p = 0; p < PuffsABlast; p++)
            Ember(at, Random.onUnitSphere * Random.Range(5f, 10f) + Vector3.up * 3f,
                new Color(1f, Random.Range(0.4f, 0.75f), 0.08f), Random.Range(0.1f, 0.18f), Random.Range(0.4f, 0.8f));
        if (sounds) sounds.PlayAt("boom", at, Mathf.Clamp01(0.55f + power * 0.08f), Mathf.Lerp(1.15f, 0.8f, Mathf.InverseLerp(1f, 8f, power)));
        if (player)
        {
            float d = Vector3.Distance(player.transform.position, at);
            float reach = 2f * power + 6f;
            // Shake falls off linearly to zero at reach and grows with power; e.g. power 2 beside
            // the blast gives 0.18.
            if (d < reach) shake = Mathf.Max(shake, 0.18f * (1f - d / reach) * Mathf.Sqrt(power / 2f));
        }
    }

    void Explosions(float dt)
    {
        for (int i = bursts.Count - 1; i >= 0; i--)
        {
            Burst b = bursts[i];
            b.Age += dt;
            // u is the flash's age over MaxAge (0.45 s), so the flash ends before the fire
            // (FireAge 0.7 s) and the burst record (ShownFor 0.8 s); f eases out, e.g. u = 0.5
            // gives f = 0.75.
            float u = b.Age / MaxAge;
            float p = b.Power;
            if (b.Flash)
            {
                // The flash is the brightest a fire gets; it goes out first
                float f = 1f - (1f - Mathf.Clamp01(u)) * (1f - Mathf.Clamp01(u));
                b.Flash.localScale = Vector3.one * Mathf.Lerp(0.5f, 2.1f, f) * p;
                Paint(b.Flash.GetComponent<MeshRenderer>(), AsDrawn(new Color(1f, 0.93f, 0.72f, Mathf.Clamp01(1f - u)), glows: true));
                // The fire swells fast, then fades
                float age = b.Age / FireAge;
                // Ease-out cubic over FireGrows (0.22 s): at 0.11 s the fire is already 1 - 0.5³ =
                // 0.875 of its full size.
                float size = 1f - Mathf.Pow(1f - Mathf.Clamp01(b.Age / FireGrows), 3f);
                // Full strength until age reaches 0.4 (0.28 s), then fading to nothing at FireAge;
                // past it the value clamps to 0.
                float drawn = Mathf.Clamp01((1f - age) / 0.6f);
                b.Core.localScale = Vector3.one * Mathf.Lerp(0.4f, 1.6f, size) * p;
                Paint(b.Core.GetComponent<MeshRenderer>(), AsDrawn(new Color(1f, 0.46f + 0.2f * age, 0.1f, 0.92f * drawn), glows: true));
                // The heart burns bright a beat, then shrinks and goes out
                b.Heart.localScale = Vector3.one * Mathf.Lerp(0.3f, 1.05f, size) * p * (1f - 0.4f * age);
                // The heart's alpha holds until age 0.3 and reaches zero at age 0.75, before the
                // outer fire does.
                Paint(b.Heart.GetComponent<MeshRenderer>(), AsDrawn(new Color(1f, 0.92f, 0.45f, 0.95f * Mathf.Clamp01((0.75f - age) / 0.45f)), glows: true));
            }
            // The light is brightest at birth and dark after 0.35 s, well before the burst is
            // removed at ShownFor.
            if (b.Light) b.Light.intensity = 9f * Mathf.Clamp01(1f - b.Age / 0.35f);
            // Everything a burst made is destroyed together here; Clear must destroy the same four
            // objects or they outlive the record.
            if (b.Age >= ShownFor)
            {
                if (b.Flash) Destroy(b.Flash.gameObject);
                if (b.Core) Destroy(b.Core.gameObject);
                if (b.Heart) Destroy(b.Heart.gameObject);
                if (b.Light) Destroy(b.Light.gameObject);
                bursts.RemoveAt(i);
            }
        }
    }

    // A block that became air near a young burst throws pieces of itself.
    void Broke(Cell cell, ushort before, ushort after)
    {
        // Only a solid block turning into air throws pieces; the cap is shared with splashes so
        // pieces never exceed MostPiecesAll in flight.
        if (after != 0 || before == 0 || !Pieces || pieces >= MostPiecesAll) return;
        Vector3 at = SceneOrigin.OfBlocks(cell.X + 0.5f, cell.Y + 0.5f, cell.Z + 0.5f);
        // The first burst near enough that can still take pieces: a block
        // change does not say which blast made it.
        Burst own = null;
        foreach (Burst o in bursts)
            if (o.Age < 0.6f && Vector3.Distance(o.At, at) <= o.Power + 1.5f && o.Pieces < MostPieces)
            { own = o; break; }
        if (own == null) return;
        BlockDef def = game.Client.Defs.Block(before);
        // The piece meshes are built from the level's art; when the art object changes, every
        // cached mesh is destroyed and rebuilt on demand.
        if (!ReferenceEquals(piecesOf, game.Art))
        {
            foreach (Mesh o in pieceMeshes.Values) if (o) Destroy(o);
            pieceMeshes.Clear();
            piecesOf = game.Art;
        }
        if (!pieceMeshes.TryGetValue(before, out Mesh mesh))
        {
            mesh = new Mesh { name = "Piece of " + def.Name };
            ChunkMesher.Single(def, mesh, game ? game.Art : null, game ? game.Client?.Defs : null);
            pieceMeshes[before] = mesh;
        }
        // Strong blasts break many blocks, so each gives one piece instead of two to spread the
        // shared cap.
        int n = own.Power >= 3f ? 1 : 2;
        for (int i = 0; i < n && own.Pieces < MostPieces; i++)
        {
            own.Pieces++;
            pieces++;
            // Cubes use the terrain material; other shapes use the first material the world view
            // draws that block with.
            Bit s = Take(mesh, def.Shape == BlockShape.Cube || !game.worldView ? Pieces : game.worldView.DrawnFor(def)[0]);
            s.Piece = true;
            Vector3 away = (at - own.At).normalized;
            // A block at the blast's own centre has no direction away, so a random one is used
            // instead of a zero vector.
            if (away.sqrMagnitude < 0.01f) away = Random.onUnitSphere;
            s.T.position = at + Random.insideUnitSphere * 0.3f;
            s.T.rotation = Random.rotation;
            s.Velocity = away * Random.Range(4f, 8f) + Vector3.up * Random.Range(3f, 6.5f);
            s.Spin = Random.onUnitSphere * Random.Range(200f, 520f);
            s.Life = Random.Range(0.9f, 1.4f);
            s.Size = Random.Range(0.26f, 0.38f);
            s.Grow = 0f; s.FadeIn = 0f; s.Gravity = 20f;
            s.Additive = false;
            s.Colour = Color.clear;
            s.T.localScale = Vector3.one * s.Size;
            // A null property block drops any colour left from this bit's earlier life as smoke or
            // an ember, so the piece shows the block's own colours.
            s.R.SetPropertyBlock(null);
        }
    }

    void Bits(float dt)
    {
        for (int i = bits.Count - 1; i >= 0; i--)
        {
            Bit b = bits[i];
            b.Age += dt;
            if (b.Age >= b.Life)
            {
                // The live piece count must drop whenever a piece is recycled, or the cap would
                // fill up for good.
                if (b.Piece) pieces--;
                Give(i);
                continue;
            }
            b.Velocity.y -= b.Gravity * dt;
            // Only bits with negative gravity (rising smoke and embers) are slowed by air; pieces
            // fly freely.
            if (b.Gravity < 0f) b.Velocity *= Mathf.Exp(-2.2f * dt); // air slows smoke
            b.T.position += b.Velocity * dt;
            if (b.Spin != Vector3.zero) b.T.Rotate(b.Spin * dt, Space.World);
            float u = b.Age / b.Life;
            // The floor of 0.05 keeps a shrinking bit (Grow below zero, as embers use) from
            // reaching zero or negative scale.
            float size = b.Size * Mathf.Max(0.05f, 1f + b.Grow * u);
            // Over the last 30 % of life a piece shrinks to nothing, e.g. at u = 0.85 it is half
            // size.
            if (b.Piece && u > 0.7f) size *= 1f - (u - 0.7f) / 0.3f; // they shrink away, not just stop
            b.T.localScale = Vector3.one * size;
            // Pieces have a clear colour and no additive flag, so they are never repainted and
            // keep the block's look.
            if (b.Colour.a > 0f || b.Additive)
            {
                Color c = b.Colour;
                // Alpha falls linearly with age and, when FadeIn is set, also ramps in from zero
                // over the first FadeIn seconds.
                c.a = b.Colour.a * (1f - u) * (b.FadeIn > 0f ? Mathf.Clamp01(b.Age / b.FadeIn) : 1f);
                Paint(b.R, AsDrawn(c, b.Additive));
            }
        }
    }

    void Shake(float dt)
    {
        if (!player) return;
        if (shake <= 0.001f) { shake = 0f; return; }
        // Runs in LateUpdate after the player has moved, so the offset is added on top of this
        // frame's position.
        player.transform.position += new Vector3(Random.Range(-1f, 1f), Random.Range(-1f, 1f), Random.Range(-1f, 1f)) * shake;
        // Decays by e^-7 per second: after 0.1 s about half the shake is left, and below 0.001 it
        // stops.
        shake *= Mathf.Exp(-7f * dt);
    }

    void Fuses(GameClient client, float dt)
    {
        fusesGone.Clear();
        // Fuses the client no longer lists have burned out or been defused; their objects are
        // destroyed before new fuses are added.
        foreach (var have in fuses) if (!client.Fuses.ContainsKey(have.Key)) fusesGone.Add(have.Key);
        foreach (Cell c in fusesGone)
        {
            Fuse f = fuses[c];
            if (f.Flash) Destroy(f.Flash.gameObject);
            if (f.Spark) Destroy(f.Spark.gameObject);
            fuses.Remove(c);
        }
        foreach (var pair in client.Fuses)
        {
            Cell cell = pair.Key;
            if (!fuses.TryGetValue(cell, out Fuse f))
            {
                f = new Fuse();
                if (smoke) f.Flash = Shape("Bomb flash", cube, smoke, null);
                if (smoke) f.Spark = Shape("Bomb spark", sphere, smoke, null);
                fuses[cell] = f;
            }
            Vector3 at = SceneOrigin.OfBlocks(cell.X + 0.5f, cell.Y + 0.5f, cell.Z + 0.5f);
            ushort block = client.World.Get(cell);
            // Without a block at the cell the fuse is taken as 3 s long; otherwise at least 0.5 s,
            // e.g. FuseMs 4000 gives 4 s.
            float fuseS = block != 0 ? Mathf.Max(0.5f, client.Defs.Block(block).FuseMs / 1000f) : 3f;
            // Seconds left from ticks, e.g. 40 ticks left at 20 ticks a second is 2 s; never below
            // zero.
            float until = Mathf.Max(0f, (float)(pair.Value - client.ServerTick) / client.TickRate);
            float burned = 1f - Mathf.Clamp01(until / fuseS);
            // The flash quickens: slow at first, dazzling at the end
            float rate = Mathf.Lerp(2f, 10f, burned * burned);
            float f10 = 0.5f + 0.5f * Mathf.Sin(Time.time * rate * 2f * Mathf.PI);
            // The white flash is painted as it is, not through the level's light
            if (f.Flash)
            {
                f.Flash.position = at;
                f.Flash.localScale = Vector3.one * (1.03f + 0.07f * burned + 0.04f * f10 * burned);
                Paint(f.Flash.GetComponent<MeshRenderer>(), new Color(1f, 1f, 1f, 0.06f + 0.6f * f10 * f10));
            }
            if (f.Spark)
            {
                f.Spark.position = at + Vector3.up * 0.56f;
                f.Spark.localScale = Vector3.one * (0.09f + 0.06f * Random.value);
                Paint(f.Spark.GetComponent<MeshRenderer>(), AsDrawn(new Color(1f, 0.55f + 0.35f * Random.value, 0.1f, 1f), glows: true));
            }
            f.Sparked -= dt;
            if (f.Sparked <= 0f)
            {
                // One spark every 0.05 s at most per fuse, still subject to Ember's 300-bit limit.
                f.Sparked = 0.05f;
                Ember(at + Vector3.up * 0.6f, new Vector3(Random.Range(-1.4f, 1.4f), Random.Range(1.5f, 3.5f), Random.Range(-1.4f, 1.4f)),
                    new Color(1f, Random.Range(0.5f, 0.85f), 0.08f), 0.05f, 0.4f);
            }
            f.Hiss -= dt;
            if (f.Hiss <= 0f)
            {
                f.Hiss = 0.5f;
                if (sounds) sounds.PlayAt("fuse", at, 0.8f, Mathf.Lerp(1f, 1.5f, burned));
            }
        }
    }

    // How long the fire fades over, how long it grows, how long a burst shows,
    // and how long its flash lasts.
    const float FireAge = 0.7f;
    const float FireGrows = 0.22f;
    const float ShownFor = 0.8f;
    const float MaxAge = 0.45f;

    sealed class Burst
    {
        public Vector3 At;
        public float Power, Age;
        public Transform Flash, Core, Heart;
        public Light Light;
        public int Pieces;
    }

    sealed class Bit
    {
        public Transform T;
        public MeshRenderer R;
        public Vector3 Velocity, Spin;
        public float Age, Life, Size, Gravity, Grow, FadeIn;
        public Color Colour;
        public bool Additive, Piece;
    }

    sealed class Fuse
    {
        public Transform Flash, Spark;
        public float Hiss, Sparked;
    }
}
