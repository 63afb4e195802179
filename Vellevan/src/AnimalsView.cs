using System.Collections.Generic;
using Vellevan.Core;
using Vellevan.Net;
using UnityEngine;

namespace Vellevan;

/// <summary>
/// Draws the animals the server reports near the camera. It makes and drops their bodies by
/// distance, places them, and poses them by their states and written moves. It also plays
/// their voices, engine sounds and cues.
/// </summary>
[DefaultExecutionOrder(30)]
public sealed class AnimalsView : MonoBehaviour
{
    public const float PosedWithin = 96;
    public const float DrawnWithin = 128, DrawnPerTall = 4, KeptBeyond = 32;

    /// How far away an animal of this height is still drawn.
    public static float DrawnRange(float tall) => DrawnWithin + DrawnPerTall * tall;
    public const float ShadowFrom = 0.3f, ShadowWithin = 56;
    public const int MostMadeAFrame = 3;
    public const float TurnSpeed = 540;
    public const float GrazeAfter = 2, GrazeSeconds = 1.6f;
    public const float LeastGap = 5, MostGap = 11;
    public const float MostLook = 25;
    /// How far a voice carries, and how long a new animal waits before it speaks.
    public const float HeardWithin = 24, VoiceWait = 2;
    /// How long a flinch takes to fade after a blow.
    public const float OwnBlowSeconds = 0.3f;
    public const float AmountSeconds = 0.4f, SleepSeconds = 1f / 3;

    public Game? game;
    public Skins? skins;
    /// Where the players are drawn: a carried animal stands on its carrier's head.
    [Tooltip("Where the players are drawn: a carried animal stands on its carrier's head.")]
    public Puppets? puppets;
    public Sounds? sounds;

    public sealed class Shown
    {
        public FigureBody Body = null!;
        public int Kind;
        public bool Shadowed, CastsNow, Ridden;
        /// How fast the animal has been going, smoothed over the last frames, for the pitch
        /// of its engine.
        public float Pace;
        public Vector3 Last;
        public bool Placed;
        public float Yaw;
        public float Step, Walk, Run;
        public bool Grazes;
        public float Stride, Swing, Air;
        public float Flap, Graze, Look;
        public int Flinches = -1, Calls = -1;
        public float Flinch;
        public bool Called;
        public float FlashUntil;
        public bool Flashing;
        public bool Carried;
        public float Sky = 1;
        public Color Hue = LightField.Warm;
        public BodyStateDef State = BodyStates.Defaults[6];
        /// How strongly each move plays, faded towards what the state asks.
        public readonly float[] Amount = Filled(1f);
        /// How fast each move runs on this animal, a speed up or down a clock, not a change of
        /// how far it has come.
        public readonly float[] Speed = Filled(1f);
        /// The seconds each move's clock has been shifted by, so that setting the speed holds
        /// the point of the move in time instead of carrying it away at the new rate.
        public readonly float[] Shift = new float[BodyStates.MoveNames.Length];
        public float SeenAt, VoiceAt;
        public int Voices;
        public float Still, GrazeAt, Grazing, LookTo, LookIn;
        public float Swaying = 1f, Breathing = 1f, Sleep;
        public float Lamp, LampAt;
        public Vector3 Way;
        public BodyStateDef? Hurt;
        public int Plays;
        public uint Dice;
        public float Sway;
        public float Hang;
        public readonly MovementLevels Moving = new();
        public bool Playing(BodyMove m) => (Plays & (1 << (int)m)) != 0;
        static float[] Filled(float v)
        {
            var a = new float[BodyStates.MoveNames.Length];
            for (var i = 0; i < a.Length; i++) a[i] = v;
            return a;
        }
        public bool Fresh = true;
        /// Whether any of the animal's states uses written moves, and the states last laid on
        /// the base and hurt layers.
        public bool Writes;
        public BodyStateDef? WrittenFor, HurtFor;
        /// Which played state was last seen, and when it began, so a repeat of the one just
        /// done starts its own round count.
        public int PlayedSeen;
        public uint PlayedAtSeen;
        public BodyStateDef? Played;
        /// The animal's clock of distance, in metres walked, that a move animating along the
        /// ground reads for its place in where the feet now are.
        public float Metres;
        public readonly List<WrittenPlaying> Writing = new();
        public readonly MovePose Pose = new();
        public readonly List<MoveCue> Fired = new();
        public bool WrittenFresh = true;
        /// The flinch last seen, which play's sound has fired, and whether the played state
        /// has a sound at all.
        public float FlinchSeen;
        public uint SoundedAt;
        public bool PlaySound;
        /// How far the animal's position moved this frame, so that a held thing does too.
        public Vector3 Went;
        /// What is held in the figure's hands, the way a player is dressed.
        public HeldThings? Held;
    }
    /// A written move being played on a layer of the body: held until ended, then fading out.
    public sealed class WrittenPlaying
    {
        public MoveDef Move = null!;
        public int Layer;
        public float Weight, Begun, Own;
        public bool On = true;
        /// Whether it belongs to the state now played; an older one only fades out.
        public bool Current = true;
        /// The position of the move clock last looked at, so a cue being reached shows.
        public float Last = -1;
    }

    public readonly Dictionary<ushort, Shown> shown = new();
    readonly List<ushort> gone = new();
    readonly List<Material> kindSkins = new();
    /// The client's landing count last seen, and when it last changed, so hit sounds stay
    /// quiet just after a landing.
    int landedSeen = -1;
    float landedAt = -10;
    /// Draw every animal in the world, however far away.
    public bool Everywhere { get; set; }
    public int Count => shown.Count;
    /// How many sound cues have played.
    public int CueSounds { get; private set; }
    /// How many effect cues have fired.
    public int CueEffects { get; private set; }
    public Vector3 LastCueSound { get; private set; }
    public Vector3 LastCueEffect { get; private set; }
    public readonly List<(ushort Id, int Part, Vector3 At)> CueEffectsAt = new();
    /// Aimed effect cues fired, by animal and part.
    public readonly List<(ushort Id, int Part, Vector3 At)> CueAimsAt = new();
    /// The body an animal is drawn with this frame.
    public FigureBody? BodyOf(ushort id) => shown.TryGetValue(id, out var s) ? s.Body : null;
    public HeldThings? HeldOf(ushort id) => shown.TryGetValue(id, out var s) ? s.Held : null;
    static bool RiddenNow(GameClient client, ushort id)
    {
        if (client.State.Ride.Mount == id) return true;
        foreach (var o in client.Others.Values) if (o.Mount == id) return true;
        return false;
    }
    /// Where an animal's head is on screen this frame, so a voice can be shown issuing from it.
    public bool TopOf(ushort id, out Vector3 top)
    {
        top = default;
        if (!Drawn(id, out var s)) return false;
        top = s.Body.Root.position + Vector3.up * s.Body.Tall;
        return true;
    }
    public int KindOf(ushort id) => shown.TryGetValue(id, out var s) ? s.Kind : -1;
    public float FlinchOf(ushort id) => shown.TryGetValue(id, out var s) ? s.Flinch : 0;
    public bool FlashingNow(ushort id) => shown.TryGetValue(id, out var s) && s.Flashing;
    public bool CarriedNow(ushort id) => shown.TryGetValue(id, out var s) && s.Carried && s.Body.Root.gameObject.activeSelf;
    public int VoicesOf(ushort id) => shown.TryGetValue(id, out var s) ? s.Voices : 0;
    public float SleepOf(ushort id) => shown.TryGetValue(id, out var s) ? s.Sleep : 0;

    /// The name of the state an animal is drawn in.
    public string? StateOf(ushort id) => shown.TryGetValue(id, out var s) ? s.State.Name : null;
    /// Whether a move is playing on an animal.
    public bool PlaysNow(ushort id, BodyMove move) =>
        shown.TryGetValue(id, out var s) && s.Playing(move);
    /// The played state currently on an animal.
    public string? PlayedOf(ushort id) =>
        shown.TryGetValue(id, out var s) && s.Played != null ? s.Played.Name : null;
    /// Where a point of an animal's part is, and which way its front faces. False when the
    /// animal is not drawn.
    public bool PartPoint(ushort id, int part, CuePoint point, out Vector3 at,
        out Vector3 way)
    {
        at = way = default;
        if (!Drawn(id, out var s) || part < 0 || part >= s.Body.Figure.Parts.Count) return false;
        at = s.Body.Point(part, point);
        s.Body.Front(part, out way);
        return true;
    }
    /// Where a part is pushed to, in animal squares off its resting place, and the way its
    /// front points - the reach and the aim of a grip.
    public bool PartSpot(ushort id, int part, Vector3 squares, out Vector3 at, out Vector3 way)
    {
        at = way = default;
        if (!Drawn(id, out var s) || part < 0 || part >= s.Body.Figure.Parts.Count) return false;
        at = s.Body.Spot(part, squares);
        s.Body.Front(part, out way);
        return true;
    }
    /// Where a spot on a part is, and how the part is turned.
    public bool PartAim(ushort id, int part, Vector3 squares, out Vector3 at,
        out Quaternion turned)
    {
        at = default;
        turned = Quaternion.identity;
        if (!Drawn(id, out var s) || part < 0 || part >= s.Body.Figure.Parts.Count) return false;
        at = s.Body.Spot(part, squares);
        turned = s.Body.Turned(part);
        return true;
    }
    public IReadOnlyList<WrittenPlaying>? WrittenOf(ushort id) =>
        shown.TryGetValue(id, out var s) ? s.Writing : null;
    /// Where the figure's head opening is and which way it faces, or the middle in front at
    /// 80% of the height.
    public bool MouthOf(ushort id, out Vector3 mouth, out Vector3 facing)
    {
        mouth = facing = default;
        if (!Drawn(id, out var s)) return false;
        facing = s.Body.Root.TransformDirection(Vector3.forward);
        facing.y = 0;
        facing = facing.sqrMagnitude > 1e-6f ? facing.normalized : Vector3.forward;
        var head = Breath.HeadOf(s.Body.Figure);
        if (head >= 0)
        {
            mouth = s.Body.Front(head, out _);
            return true;
        }
        var def = defsSeen!.Animals[s.Kind];
        mouth = s.Body.Root.position + Vector3.up * (Fix.ToFloat(def.Height) * 0.8f)
              + facing * Fix.ToFloat(def.HalfWidth);
        return true;
    }

    /// The animal a ray from the eye hits first within reach, or 0, and how far along it is.
    public ushort Aimed(Vector3 eye, Vector3 way, float reach, out float distance)
    {
        ushort hit = 0;
        distance = reach;
        if (defsSeen == null) return 0;
        eye = SceneOrigin.OfBlocks(eye);
        var ray = new Ray(eye, way);
        foreach (var (id, s) in shown)
        {
            // Carried or not yet placed animals cannot be aimed at.
            if (s.Carried || !s.Placed || !s.Body.Root || s.Kind >= defsSeen.Animals.Count) continue;
            var def = defsSeen.Animals[s.Kind];
            var half = Fix.ToFloat(def.HalfWidth);
            var tall = Fix.ToFloat(def.Height);
            var box = new Bounds(s.Body.Root.position + Vector3.up * (tall / 2f),
                new Vector3(half * 2, tall, half * 2));
            // Of the boxes hit within reach, the nearest wins.
            if (box.IntersectRay(ray, out var along) && along <= distance)
            {
                distance = along;
                hit = id;
            }
        }
        return hit;
    }
    public ushort Aimed(Vector3 eye, Vector3 way, float reach) => Aimed(eye, way, reach, out _);

    bool Drawn(ushort id, out Shown s) =>
        shown.TryGetValue(id, out s!) && s.Body != null! && s.Body.Root
        && s.Body.Root.gameObject.activeInHierarchy && defsSeen != null && s.Kind < defsSeen.Animals.Count;

    /// Where an animal's middle is drawn, in the middle of its body vertically.
    public bool MiddleOf(ushort id, out Vector3 middle)
    {
        middle = default;
        if (!Drawn(id, out var s)) return false;
        middle = s.Body.Root.position
               + Vector3.up * (Fix.ToFloat(defsSeen!.Animals[s.Kind].Height) / 2f);
        return true;
    }
    Definitions? defsSeen;
    LevelArt? artSeen;
    Camera? eye;
    EffectsView? effects;
    int skinsReady;

    void Clear()
    {
        foreach (var s in shown.Values) if (s.Body != null! && s.Body.Root) Destroy(s.Body.Root.gameObject);
        shown.Clear();
        kindSkins.Clear();
        defsSeen = null;
        artSeen = null;
        landedSeen = -1;
    }

    void OnDestroy() => Clear();

    void OnEnable() => SceneOrigin.Moved += OriginMoved;
    void OnDisable() => SceneOrigin.Moved -= OriginMoved;
    /// When the scene's origin moves, the last drawn positions move with it, so no animal
    /// seems to walk the shift.
    void OriginMoved(Vector3 shift)
    {
        // Shifting Last with the origin keeps the next frame's walked distance free of the shift.
        foreach (var s in shown.Values) s.Last += shift;
    }

    void LateUpdate()
    {
        if (game == null || !game.Playing)
        {
            if (shown.Count > 0 || defsSeen != null) Clear();
            return;
        }
        var client = game.Client;
        var defs = client.Defs;
        if (defs != defsSeen)
        {
            Clear();
            defsSeen = defs;
            skinsReady = 0;
        }
        if (!ReferenceEquals(game.Art, artSeen))
        {
            kindSkins.Clear();
            artSeen = game.Art;
            skinsReady = 0;
        }

        // One kind's skin is loaded a frame until every kind has one.
        if (defs != null && skinsReady < defs.Animals.Count && game.Art != null)
            SkinOf(skinsReady++, defs);

        if (!eye) eye = Camera.main;
        var camera = eye ? eye.transform.position : Vector3.zero;
        var dt = Mathf.Max(Time.unscaledDeltaTime, 1f / 240);
        /// A change in the landing count marks a landing, and hit sounds are held off just
        /// after one.
        if (client.Landed != landedSeen)
        {
            // The first count seen sets the baseline without marking a landing.
            if (landedSeen >= 0) landedAt = Time.time;
            landedSeen = client.Landed;
        }
        /// Every animal in the world, or only what is near.
        var drawAny = Everywhere;
        var drawn = 0;
        foreach (var (id, ra) in client.Animals)
        {
            var state = ra.State;
            if (state.Kind < 0 || state.Kind >= defs.Animals.Count) continue;
            // Tall things are drawn from further away.
            var range = DrawnRange(Fix.ToFloat(defs.Animals[state.Kind].Height));
            var at = SceneOrigin.Of(state.X, state.Y, state.Z);
            var dx = at.x - camera.x;
            var dy = at.y - camera.y;
            var dz = at.z - camera.z;
            var distanceSq = dx * dx + dy * dy + dz * dz;
            var had = shown.TryGetValue(id, out var s);
            // An animal not yet drawn appears inside its range, but one already drawn is only
            // dropped KeptBeyond further out, so it does not pop in and out at the edge.
            if (!had && distanceSq > range * range && !drawAny) continue;
            if (had && distanceSq > (range + KeptBeyond) * (range + KeptBeyond)
                && !drawAny)
            {
                if (s!.Body.Root) Destroy(s.Body.Root.gameObject);
                shown.Remove(id);
                continue;
            }
            // The range check uses the reported state, and AnimalNow may then change the state, so
            // its kind is checked again.
            if (!client.AnimalNow(id, out state)) continue;
            if (state.Kind < 0 || state.Kind >= defs.Animals.Count) continue;

            if (!had || s!.Kind != state.Kind)
            {
                // At most MostMadeAFrame new bodies are made each frame to spread the cost; a kind
                // change of a drawn animal is always remade.
                if (!had && drawn >= MostMadeAFrame && !drawAny) continue;
                drawn++;
                if (s != null && s.Body.Root) Destroy(s.Body.Root.gameObject);
                s = Make(id, state.Kind, defs);
                if (s == null) { shown.Remove(id); continue; }
                shown[id] = s;
            }
            var skin = SkinOf(state.Kind, defs);
            if (skin != s.Body.Worn) s.Body.Wear(skin);
            if (s.Shadowed)
            {
                // Shadows turn off 8 further away than they turn on, so an animal near the edge
                // does not flicker between the two.
                var wants = distanceSq < (s.CastsNow ? ShadowWithin + 8 : ShadowWithin) * (s.CastsNow ? ShadowWithin + 8 : ShadowWithin) || drawAny;
                if (wants != s.CastsNow) { s.CastsNow = wants; s.Body.CastShadows(wants); }
            }
            var def = defs.Animals[state.Kind];

            Heard(s, state, dt);
            if (state.Right != 0 || state.Left != 0 || s.Held != null)
                (s.Held ??= new HeldThings()).Hold(s.Body, defs,
                    puppets ? puppets.models : null, game, state.Right, state.Left, Time.time);

            if (state.Carrier != 255)
            {
                var carried = CarrierHead(client, state.Carrier, out var top, out var yaw);
                // The body is hidden while its carrier's head cannot be found.
                if (s.Body.Root.gameObject.activeSelf != carried) s.Body.Root.gameObject.SetActive(carried);
                s.Carried = true;
                s.Placed = false;
                if (carried)
                {
                    s.Yaw = yaw;
                    s.Body.Root.SetPositionAndRotation(top, Quaternion.Euler(0, yaw, 0));
                    Ride(s, def, state, dt, Time.time, defs.Moves, ra.Play, client.TickRate, defs);
                    Cues(id, s, camera);
                    Light(s, state.Tint, state.LightsOff);
                    Voice(s, def, top, camera);
                }
                continue;
            }
            if (!s.Body.Root.gameObject.activeSelf) s.Body.Root.gameObject.SetActive(true);
            if (s.Carried) { s.Carried = false; s.Placed = false; }
            var world = SceneOrigin.Of(state.X, state.Y, state.Z);
            // The server's yaw runs 0 to 4095 over a full turn: 1024 is 90 degrees.
            var yawDeg = state.Yaw * 360f / 4096f;
            /// How far it has come since it was last drawn; a jump longer than three is a
            /// teleport, not a walk.
            var walked = s.Placed ? world - s.Last : Vector3.zero;
            // Pace only learns from moves of three or less, so a teleport does not pitch the
            // engine up.
            if (dt > 0 && walked.sqrMagnitude <= 9) s.Pace = Mathf.Lerp(s.Pace, walked.magnitude / dt, 1f - Mathf.Exp(-6 * dt));
            walked.y = 0;
            if (walked.sqrMagnitude > 3 * 3) walked = Vector3.zero;
            // A newly placed animal faces its yaw at once; after that it turns at most TurnSpeed
            // degrees a second.
            s.Yaw = s.Placed ? Mathf.MoveTowardsAngle(s.Yaw, yawDeg, TurnSpeed * dt) : yawDeg;
            s.Last = world;
            s.Placed = true;
            s.Body.Root.SetPositionAndRotation(world, Quaternion.Euler(0, s.Yaw, 0));
            Voice(s, def, world, camera);
            Engine(id, s, def, world, client);
            // Beyond PosedWithin the animal is placed and heard but not posed, unless every animal
            // is drawn.
            if ((world - camera).sqrMagnitude > 96 * 96 && !Everywhere) continue;
            s.Went = walked;
            s.Ridden = RiddenNow(client, id);
            Move(s, def, walked.magnitude, state, dt, Time.time, defs.Moves, ra.Play, client.TickRate, defs);
            Cues(id, s, camera);
            Light(s, state.Tint, state.LightsOff);
        }
        if (sounds != null) sounds.EnginesDone();

        gone.Clear();
        // Animals the client no longer knows are destroyed after the loop, since the dictionary
        // cannot change while it is walked.
        foreach (var id in shown.Keys) if (!client.Animals.ContainsKey(id)) gone.Add(id);
        foreach (var id in gone)
        {
            if (shown[id].Body.Root) Destroy(shown[id].Body.Root.gameObject);
            shown.Remove(id);
        }
    }

    /// A body for an animal of the kind, dressed and in its skin, with its own dice; null for a
    /// kind without a figure.
    public Shown? Make(ushort id, int kind, Definitions defs)
    {
        var def = defs.Animals[kind];
        if (def.Figure < 0 || def.Figure >= defs.Figures.Count) return null;
        var figure = defs.Figures[def.Figure];
        var s = new Shown
        {
            Body = new FigureBody($"Animal {id} ({def.Name})", transform, figure, Fix.ToFloat(def.Size),
                SkinOf(kind, defs), Fix.ToFloat(def.Height) >= ShadowFrom),
            Kind = kind,
            Shadowed = Fix.ToFloat(def.Height) >= ShadowFrom, CastsNow = Fix.ToFloat(def.Height) >= ShadowFrom,
            Walk = Mathf.Max(0.1f, Fix.ToFloat(def.Speed)),
            Run = Mathf.Max(0.1f, Fix.ToFloat(def.Run)),
            Grazes = !figure.Person, Dice = id * 2654435761u ^ 0x5bd1e995u, SeenAt = Time.time,
        };
        s.Step = StepLength(figure, Fix.ToFloat(def.Size));
        BlockBodyView.Dress(s.Body, figure, Fix.ToFloat(def.Size), game);
        s.Writes = Moves.Writes(def.States) || def.States.Exists(st => st.Played);
        s.Sway = Roll(s) * 100;
        s.GrazeAt = GrazeAfter + Roll(s) * 3;
        s.LookIn = 1 + Roll(s) * 3;
        s.LampAt = Roll(s) * 0.15f;
        // A new animal waits VoiceWait plus a random share of its voice interval before it first
        // speaks.
        s.VoiceAt = s.SeenAt + VoiceWait + Roll(s) * Mathf.Max(1, def.VoiceEvery);
        return s;
    }

    void Heard(Shown s, in AnimalState state, float dt)
    {
        /// A new blow flinches the animal, flashes it and plays a hit sound, unless it has
        /// just landed; a call just heard is noted for its voice.
        if (s.Flinches >= 0 && state.Flinches != s.Flinches)
        {
            s.Flinch = 1; s.FlashUntil = Time.time + 0.5f;
            // Hit sounds stay quiet for 0.3 seconds after a landing.
            if (sounds && Time.time - landedAt > 0.3f)
                sounds.PlayAt("hit", s.Body.Root.position + Vector3.up * (s.Body.Tall * 0.6f));
        }
        s.Flinches = state.Flinches;
        // The flinch fades from 1 to 0 over OwnBlowSeconds.
        s.Flinch = Mathf.Max(0, s.Flinch - dt / OwnBlowSeconds);
        if (s.Calls >= 0 && state.Calls != s.Calls) s.Called = true;
        s.Calls = state.Calls;
    }

    /// Where the carrier's head is, for an animal carried on it.
    bool CarrierHead(GameClient client, byte carrier, out Vector3 top, out float yaw)
    {
        top = default; yaw = 0;
        if (!puppets) return false;
        // Another player's carrier is found through the puppets; the own player's head is used
        // unless the player is out.
        if (carrier != client.Id) return puppets.HeadTop(carrier, out top, out yaw);
        if (client.State.Out) return false;
        puppets.OwnHeadTop(out top, out yaw);
        return true;
    }

    /// What a carried animal's body does: no walking or grazing, only the moves its state
    /// asks for.
    public static void Ride(Shown s, AnimalDef def, in AnimalState state, float dt, float time)
        => Ride(s, def, state, dt, time, null, 0, 0);
    public static void Ride(Shown s, AnimalDef def, in AnimalState state, float dt, float time,
        IReadOnlyList<MoveDef>? moves, double tick, int tickRate)
        => Ride(s, def, state, dt, time, moves, tick, tickRate, null);
    /// As Ride, with a definitions file to look what a held thing is dressed as in.
    public static void Ride(Shown s, AnimalDef def, in AnimalState state, float dt, float time,
        IReadOnlyList<MoveDef>? moves, double tick, int tickRate, Definitions? defs)
    {
        // A carried animal neither walks, grazes nor looks, so those values reset each frame.
        s.Stride = s.Swing = s.Air = s.Graze = s.Look = s.LookTo = 0f;
        s.Still = s.Grazing = 0f;
        var written = moves != null && (s.Writes || state.Playing > 0);
        if (written) PlayedNow(s, def, state, moves!, tick, tickRate, time);
        Play(s, def, Situation.Carried, state.Doing, dt, time);
        s.Flap = s.Playing(BodyMove.Flap) ? 1f : 0f;
        s.Sleep = s.Playing(BodyMove.Lie) ? Mathf.MoveTowards(s.Sleep, 1f, dt / SleepSeconds) : 0f;
        // Speed[6] is the Undead move's speed, as in Move.
        s.Hang = s.Playing(BodyMove.Hang) ? Mathf.Lerp(s.Hang, 1f, 1 - Mathf.Exp(-10 * dt * s.Speed[6])) : 0f;
        s.Swaying = s.Playing(BodyMove.Sway) ? Mathf.MoveTowards(s.Swaying, 1f, dt / AmountSeconds) : 0f;
        s.Breathing = s.Playing(BodyMove.Breathe) ? Mathf.MoveTowards(s.Breathing, 1f, dt / AmountSeconds) : 0f;
        var pose = written ? WrittenPose(s, def, state, moves!, tick, tickRate, 0, dt, time) : null;
        if (s.Held != null && defs != null) pose = s.Held.Pose(s.Body, defs, pose, state, tick, tickRate, time);
        var figurePose = new FigurePose
        {
            Flap = s.Flap,
            Flinch = FlinchShown(s),
            Time = time + s.Sway,
            Asleep = Mathf.SmoothStep(0, 1, s.Sleep),
            Moving = Levels(s, time),
            Written = pose,
        };
        s.Body.Pose(in figurePose);
        s.Held?.Place(pose);
    }

    /// Picks the state the body is drawn in, and the hurt state while flinching, and takes the
    /// moves they ask for: hurt first, then what is played, then the state; a move already
    /// taken is not taken again.
    static void Play(Shown s, AnimalDef def, Situation situation, AnimalMove doing, float dt, float time)
    {
        s.State = BodyStates.Pick(def.States, situation, doing, s.Ridden);
        s.Hurt = s.Flinch > 0
            ? BodyStates.Pick(def.States, Situation.Hurt, doing, s.Ridden) : null;
        var mask = 0;
        var clockAt = time + s.Sway;
        void Take(BodyStateDef? st)
        {
            if (st == null) return;
            foreach (var m in st.Moves)
            {
                // Written moves are laid in WrittenPose, not here.
                if (m.Written > 0) continue;
                var bit = 1 << (int)m.Move;
                // Hurt is taken first, then the played state, then the state, so the first to name
                // a move sets its amount and speed.
                if ((mask & bit) != 0) continue;
                mask |= bit;
                var want = m.AmountValue;
                var nextSpeed = m.SpeedValue;
                // A fresh animal takes each amount at once instead of fading in from 1.
                s.Amount[(int)m.Move] = s.Fresh ? want : Mathf.MoveTowards(s.Amount[(int)m.Move], want, dt / AmountSeconds);
                if (nextSpeed != s.Speed[(int)m.Move])
                {
                    // Shifting the clock by clockAt times the old minus the new speed keeps
                    // clockAt * speed + shift unchanged at this instant: at clockAt 10, going from
                    // speed 1 to 2 adds -10, so the clock stays at 10 and only its rate changes.
                    s.Shift[(int)m.Move] += clockAt * (s.Speed[(int)m.Move] - nextSpeed);
                    s.Speed[(int)m.Move] = nextSpeed;
                }
            }
        }
        Take(s.Hurt);
        Take(s.Played);
        Take(s.State);
        if (s.Fresh)
        {
            s.Swaying = (mask & (1 << (int)BodyMove.Sway)) != 0 ? 1f : 0f;
            s.Breathing = (mask & (1 << (int)BodyMove.Breathe)) != 0 ? 1f : 0f;
        }
        s.Plays = mask;
        s.Fresh = false;
    }

    static MovementLevels Levels(Shown s, float time)
    {
        var l = s.Moving;
        var clockAt = time + s.Sway;
        for (var i = 0; i < l.Level.Length; i++)
        {
            l.Level[i] = s.Amount[i];
            l.Clock[i] = clockAt * s.Speed[i] + s.Shift[i];
        }
        l.Level[(int)BodyMove.Sway] = s.Swaying * s.Amount[(int)BodyMove.Sway];
        l.Level[(int)BodyMove.Breathe] = s.Breathing * s.Amount[(int)BodyMove.Breathe];
        l.Level[(int)BodyMove.Hang] = s.Hang * s.Amount[(int)BodyMove.Hang];
        // Flinch and Flapping levels count only while a state asks for them.
        if (!s.Playing(BodyMove.Flinch)) l.Level[(int)BodyMove.Flinch] = 0;
        if (!s.Playing(BodyMove.Flap)) l.Level[(int)BodyMove.Flap] = 0;
        return l;
    }

    static float FlinchShown(Shown s)
    {
        var speed = s.Speed[(int)BodyMove.Flinch];
        // At speed 2 a flinch of 0.6 shows as 1 - 0.4 * 2 = 0.2, so a faster flinch fades sooner.
        return speed == 1 ? s.Flinch : Mathf.Clamp01(1f - (1f - s.Flinch) * speed);
    }

    /// An engine sound for an animal being ridden, pitched by how fast it is going.
    void Engine(ushort id, Shown s, AnimalDef def, Vector3 at, GameClient client)
    {
        var r = def.Ride;
        if (r == null || string.IsNullOrEmpty(r.Engine) || sounds == null
            || game!.Art == null || !RiddenNow(client, id)) return;
        var clip = game.Art.Sound(r.Engine);
        if (!clip) return;
        // The top speed comes from thrust, then air, then hover, then ground running, whichever
        // the ride has first.
        var flat = r.Thrust?.MaxSpeed ?? r.Air?.MaxSpeed ?? r.Hover?.Speed ?? r.Ground.Run;
        // Pace over top speed, at least 1, picks the pitch between EngineLow and EngineHigh.
        var fast = Mathf.Clamp01(s.Pace / Mathf.Max(1f, Fix.ToFloat(flat)));
        sounds.Engine(id, clip, at + Vector3.up * (s.Body.Tall * 0.4f),
            Mathf.Lerp(Fix.ToFloat(r.EngineLow), Fix.ToFloat(r.EngineHigh), fast));
    }

    /// An animal's own voice: a call just heard always plays, otherwise now and then; only
    /// for an animal nearby.
    void Voice(Shown s, AnimalDef def, Vector3 at, Vector3 camera)
    {
        var called = s.Called;
        s.Called = false;
        if (def.Voice.Length == 0) return;
        var time = Time.time;
        var chance = time >= s.VoiceAt;
        // The next chance comes 0.6 to 1.4 voice intervals later, at least one second each.
        if (chance) s.VoiceAt = time + Mathf.Max(1, def.VoiceEvery) * Mathf.Lerp(0.6f, 1.4f, Roll(s));
        // A call heard always speaks; a chance needs VoiceWait since the animal was first drawn.
        if (!called && !(chance && time - s.SeenAt >= VoiceWait)) return;
        if ((at - camera).sqrMagnitude > HeardWithin * HeardWithin) return;
        var clip = game!.Art != null ? game.Art.Sound(def.Voice) : null;
        if (clip && sounds
            && sounds.AnimalVoice(clip, at + Vector3.up * (s.Body.Tall * 0.7f))) s.Voices++;
    }

    /// How far one stride carries the animal: from its longest walking part, scaled with
    /// the animal.
    public static float StepLength(Figure figure, float size)
    {
        var leg = 0.0f;
        foreach (var p in figure.Parts)
            if (p.Moves == PartMoves.Leg) leg = Mathf.Max(leg, p.H);
        // Graze seconds times the longest walking part height times size, over 16: a part 10 high
        // at size 1 gives 1.6 * 10 / 16 = 1.0.
        return Mathf.Max(0.12f, GrazeSeconds * leg * size * 0.0625f);
    }

    /// The animal's own dice: on the client, drawn for no one else.
    public static float Roll(Shown s)
    {
        // A zero seed is replaced by 1, since xorshift stays at zero forever.
        var x = s.Dice == 0 ? 1u : s.Dice;
        x ^= x << 13; x ^= x >> 17; x ^= x << 5;
        s.Dice = x;
        // The low 24 bits over 2^24 give a value in [0, 1).
        return (x & 0xffffff) / (float)0x1000000;
    }

    Material SkinOf(int kind, Definitions defs)
    {
        while (kindSkins.Count < defs.Animals.Count) kindSkins.Add(null!);
        if (kindSkins[kind] == null) kindSkins[kind] = skins ? skins.Of(defs.Animals[kind].Look)! : null!;
        return kindSkins[kind];
    }
    public static void Move(Shown s, AnimalDef def, float walked, in AnimalState state, float dt, float time)
        => Move(s, def, walked, state, dt, time, null, 0, 0);
    /// As Move, with the written moves and the tick they are played at.
    public static void Move(Shown s, AnimalDef def, float walked, in AnimalState state, float dt, float time,
        IReadOnlyList<MoveDef>? moves, double tick, int tickRate)
        => Move(s, def, walked, state, dt, time, moves, tick, tickRate, null);
    /// As Move, with a definitions file to look what a held thing is dressed as in.
    public static void Move(Shown s, AnimalDef def, float walked, in AnimalState state, float dt, float time,
        IReadOnlyList<MoveDef>? moves, double tick, int tickRate, Definitions? defs)
    {
        var speed = walked / dt;
        var target = Mathf.Clamp01(speed / s.Walk);
        var written = moves != null && (s.Writes || state.Playing > 0);
        if (written) PlayedNow(s, def, state, moves!, tick, tickRate, time);
        Play(s, def, BodyStates.SituationOf(false, state.Asleep, state.Grounded, state.Flying, speed, s.Run), state.Doing, dt, time);
        // One stride of Step length moves the stride by pi; it wraps every hundred turns so the
        // float keeps its precision.
        s.Stride += walked * Mathf.PI / s.Step * s.Speed[(int)BodyMove.Stride];
        if (s.Stride > Mathf.PI * 2 * 100) s.Stride -= Mathf.PI * 2 * 100;
        var standing = s.Playing(BodyMove.Stride) ? target : 0;
        s.Swing = Mathf.Lerp(s.Swing, standing, 1 - Mathf.Exp(-10 * dt));
        // Once the animal has nearly stopped swinging, the stride resets so the next walk starts
        // from a standing pose.
        if (standing < 0.02f && s.Swing < 0.03f) s.Stride = 0;
        s.Air = Mathf.Lerp(s.Air, state.Grounded ? 0 : 1f, 1 - Mathf.Exp(-10 * dt));
        s.Hang = Mathf.Lerp(s.Hang, s.Playing(BodyMove.Hang) ? 1 : 0, 1 - Mathf.Exp(-10 * dt * s.Speed[(int)BodyMove.Hang]));
        s.Flap = s.Playing(BodyMove.Flap) ? 1f : Mathf.MoveTowards(s.Flap, 0, dt / AmountSeconds);
        s.Swaying = Mathf.MoveTowards(s.Swaying, s.Playing(BodyMove.Sway) ? 1f : 0f, dt / AmountSeconds);
        s.Breathing = Mathf.MoveTowards(s.Breathing, s.Playing(BodyMove.Breathe) ? 1f : 0f, dt / AmountSeconds);
        s.Sleep = Mathf.MoveTowards(s.Sleep, s.Playing(BodyMove.Lie) ? 1f : 0f, dt / SleepSeconds);
        var grazing = s.Playing(BodyMove.Graze) && s.Sleep <= 0;
        var lookable = s.Playing(BodyMove.LookAbout) && s.Sleep <= 0;
        var orbs = dt * s.Speed[(int)BodyMove.Graze];
        var glances = dt * s.Speed[(int)BodyMove.LookAbout];
        var chewing = false;
        // Without grazing the stillness clock resets and a new delay before the first graze is
        // rolled.
        if (!grazing) { s.Still = 0; s.Grazing = 0; s.GrazeAt = GrazeAfter + Roll(s) * 3; }
        else
        {
            s.Still += orbs;
            if (s.Grazes && s.Grazing <= 0 && s.Still >= s.GrazeAt)
            {
                s.Grazing = GrazeSeconds * (0.85f + Roll(s) * 0.3f);
                // The next graze begins after this one and a gap of LeastGap to MostGap seconds.
                s.GrazeAt = s.Still + s.Grazing + Mathf.Lerp(LeastGap, MostGap, Roll(s));
            }
            chewing = s.Grazing > 0;
            if (chewing) s.Grazing -= orbs;
        }
        if (!lookable) { s.LookTo = 0; }
        else
        {
            if (chewing) s.LookTo = 0;
            s.LookIn -= glances;
            if (s.LookIn <= 0 && s.Grazing <= 0)
            {
                s.LookIn = 2 + Roll(s) * 4;
                // Three in ten glances look straight ahead; the rest turn up to MostLook degrees
                // either side.
                s.LookTo = Roll(s) < 0.3f ? 0f : (Roll(s) * 2 - 1) * MostLook;
            }
        }
        s.Graze = Mathf.MoveTowards(s.Graze, s.Grazing > 0 ? 1f : 0f, orbs / 0.35f);
        s.Look = Mathf.MoveTowards(s.Look, s.LookTo, 40 * glances);
        var pose = written ? WrittenPose(s, def, state, moves!, tick, tickRate, walked, dt, time) : null;
        if (s.Held != null && defs != null) pose = s.Held.Pose(s.Body, defs, pose, state, tick, tickRate, time);
        var figurePose = new FigurePose
        {
            Stride = s.Stride,
            Swing = s.Swing,
            Air = s.Air,
            Graze = Mathf.SmoothStep(0, 1, s.Graze),
            Flap = s.Flap,
            Look = s.Look,
            Flinch = FlinchShown(s),
            Time = time + s.Sway,
            Asleep = Mathf.SmoothStep(0, 1, s.Sleep),
            Moving = Levels(s, time),
            Written = pose,
            Went = s.Went,
        };
        s.Body.Pose(in figurePose);
        s.Held?.Place(pose);
    }


    /// Decides whether the state the server has the animal play is still playing: it runs
    /// for its rounds unless it stays, and its sound fires once, near its start.
    static void PlayedNow(Shown s, AnimalDef def, in AnimalState state, IReadOnlyList<MoveDef> moves,
        double tick, int tickRate, float time)
    {
        var incoming = state.Playing > 0 && state.Playing <= def.States.Count
            && def.States[state.Playing - 1].Played ? def.States[state.Playing - 1] : null;
        var began = incoming != null ? state.Playing : 0;
        var at = incoming != null && tickRate > 0 ? (float)((tick - state.PlayedAt) / tickRate) : -1f;
        // A new play is seen either as a different state index or as the same state begun again at
        // another tick, so a repeat of the one just played starts its own round count.
        if (began != s.PlayedSeen || began != 0 && state.PlayedAt != s.PlayedAtSeen)
        {
            // The moves of the play before go out of date here and only fade out; the new play's
            // moves are added switched off, and the end of this method turns them on while the
            // play runs.
            foreach (var w in s.Writing) if (w.Layer == 1) { w.On = false; w.Current = false; }
            s.PlayedSeen = began;
            s.PlayedAtSeen = state.PlayedAt;
            s.PlaySound = incoming != null && incoming.Sound.Length > 0;
            // A play already under way when the animal is first drawn starts at full weight and
            // counts its sound as fired, so nothing fades in and no late sound plays.
            var eases = s.WrittenFresh && at > 0;
            for (var i = 0; i < incoming?.Moves.Length; i++)
            {
                var use = incoming.Moves[i];
                if (use.Written <= 0 || use.Written > moves.Count) continue;
                s.Writing.Add(new WrittenPlaying
                {
                    Move = moves[use.Written - 1], Layer = 1, Begun = s.Metres, On = false,
                    Weight = eases ? 1f : 0f,
                    Last = eases ? float.NaN : -1f,
                });
            }
            // SoundedAt holds PlayedAt + 1 rather than PlayedAt, so its starting value of zero
            // never matches a play begun at tick zero.
            if (eases) s.SoundedAt = state.PlayedAt + 1;
        }
        var playing = false;
        if (incoming != null && at >= 0)
        {
            var full = Moves.Round(incoming, moves);
            // The clock is in hundredths of a second, so at * 100 is compared with the length of
            // one round times the rounds asked for; a state that stays, or has no length, plays
            // for as long as the server keeps it on.
            playing = incoming.Stays || full <= 0 || at * 100 < full * Mathf.Max(1, state.Rounds);
            if (playing && s.PlaySound && s.SoundedAt != state.PlayedAt + 1)
            {
                s.SoundedAt = state.PlayedAt + 1;
                // The sound only fires near the start of a play, not for one joined late.
                if (at < 0.5f) s.Fired.Add(new MoveCue { Kind = CueKind.Sound, Name = incoming.Sound });
            }
        }
        s.Played = playing ? incoming : null;
        foreach (var w in s.Writing) if (w.Layer == 1 && w.Current) w.On = playing;
    }

    /// The pose the written moves give the body this frame. Each fades in and out over a
    /// fifth of a second, and the layers are added from the hurt one down to the base one. A
    /// move with a stride runs by the distance walked, a played one by the server's clock,
    /// the others by time.
    static MovePose? WrittenPose(Shown s, AnimalDef def, in AnimalState state, IReadOnlyList<MoveDef> moves,
        double tick, int tickRate, float walked, float dt, float time)
    {
        s.Metres += walked;
        Layer(s, 0, s.State, ref s.WrittenFor, moves, time);
        // A flinch that rose this frame is a new blow: the hurt layer's moves are ended and
        // HurtFor is cleared so Layer lays them afresh from the start.
        var hurtNow = s.Flinch > s.FlinchSeen + 0.01f;
        s.FlinchSeen = s.Flinch;
        if (hurtNow) foreach (var w in s.Writing)
                if (w.Layer == 2) w.On = false;
        if (hurtNow) s.HurtFor = null;
        Layer(s, 2, s.Hurt, ref s.HurtFor, moves, time);
        var played = s.PlayedSeen > 0 && s.PlayedSeen <= def.States.Count ? def.States[s.PlayedSeen - 1] : null;
        var scale = played != null && tickRate > 0 ? (float)(((double)tick - s.PlayedAtSeen) / tickRate) * 100 : 0;
        var full = played != null ? Moves.Round(played, moves) : 0;
        var repeat = full * Mathf.Max(1, state.Rounds);
        for (var i = s.Writing.Count - 1; i >= 0; i--)
        {
            var w = s.Writing[i];
            // A NaN Last marks a move laid on the first written frame, which starts at full weight
            // instead of fading in; the fade otherwise takes AmountSeconds * 0.5, a fifth of a
            // second.
            w.Weight = w.Last != w.Last && w.On ? 1f : Mathf.MoveTowards(w.Weight, w.On ? 1f : 0f, dt / (AmountSeconds * 0.5f));
            // A current played move on layer 1 is kept at zero weight, so the next PlayedNow can
            // switch it back on without adding it again.
            if (!w.On && w.Weight <= 0 && (w.Layer != 1 || !w.Current)) { s.Writing.RemoveAt(i); continue; }
            if (!w.On) continue;
            var move = w.Move;
            // A move with a stride reads metres walked since it began, a hurt or base move reads
            // hundredths of a second since it began, and a played move reads the server's clock.
            w.Own = move.Stride != 0 ? Moves.OwnByGround(move, s.Metres - w.Begun)
                  : w.Layer != 1 ? Moves.Own(move, (time - w.Begun) * 100)
                  : move.Loop || full <= 0 ? Moves.Own(move, scale)
                  : Moves.Own(move, scale >= repeat ? full : scale % full);
            Cues(s, w);
        }
        s.WrittenFresh = false;
        if (s.Writing.Count == 0) return null;
        var pose = s.Pose;
        var figure = s.Body.Figure;
        pose.Begin(figure.Parts.Count);
        // Layers are added from hurt (2) down to base (0), each ended before the next, so a higher
        // layer is laid on first.
        for (var layer = 2; layer >= 0; layer--)
        {
            foreach (var w in s.Writing)
            {
                if (w.Layer != layer || w.Weight <= 0) continue;
                pose.Add(figure, w.Move, w.Own, w.Weight);
            }
            pose.EndLayer();
        }
        pose.End();
        return pose.Any ? pose : null;
    }

    /// Lays a state's written moves on a layer when the state changes: moves it no longer
    /// asks for end, and new ones begin.
    static void Layer(Shown s, int layer, BodyStateDef? state, ref BodyStateDef? had,
        IReadOnlyList<MoveDef> moves, float time)
    {
        if (ReferenceEquals(state, had)) return;
        had = state;
        foreach (var w in s.Writing)
        {
            if (w.Layer != layer || !w.On) continue;
            var still = false;
            for (var i = 0; state != null && i < state.Moves.Length; i++)
            {
                var use = state.Moves[i];
                if (use.Written > 0 && use.Written <= moves.Count
                    && ReferenceEquals(moves[use.Written - 1], w.Move)) still = true;
            }
            if (!still) w.On = false;
        }
        if (state == null) return;
        for (var i = 0; i < state.Moves.Length; i++)
        {
            var use = state.Moves[i];
            if (use.Written <= 0 || use.Written > moves.Count) continue;
            var m = moves[use.Written - 1];
            if (s.Writing.Exists(w => w.Layer == layer && w.On && ReferenceEquals(w.Move, m))) continue;
            s.Writing.Add(new WrittenPlaying
            {
                Move = m, Layer = layer,
                Begun = m.Stride != 0 ? s.Metres : time,
                Last = s.WrittenFresh ? float.NaN : -1,
            });
        }
    }

    /// Collects the cues the move's clock passed since it was last looked at, wrapping round
    /// when it went back; a move begun this frame collects none.
    static void Cues(Shown s, WrittenPlaying w)
    {
        var prev = w.Last;
        var o = w.Own;
        w.Last = o;
        // NaN never equals itself: a move begun this frame has no earlier clock reading, so it
        // collects no cues.
        if (prev != prev) return;
        var back = o < prev;
        foreach (var cue in w.Move.Cues)
        {
            if (cue.Kind == CueKind.Tell) continue;
            // When the clock went back the move wrapped, and the cues fire that lie after the old
            // reading or at or before the new one.
            if (back ? cue.At > prev || cue.At <= o : cue.At > prev && cue.At <= o) s.Fired.Add(cue);
        }
    }

    /// Plays what was collected this frame: a sound near the listener, an effect at each part
    /// the cue reaches.
    void Cues(ushort id, Shown s, Vector3 camera)
    {
        if (s.Fired.Count == 0) return;
        var defs = game!.Client.Defs!;
        foreach (var cue in s.Fired)
            if (cue.Kind == CueKind.Sound)
            {
                var at = s.Body.Root.position + Vector3.up * (s.Body.Tall * 0.7f);
                if ((at - camera).sqrMagnitude > HeardWithin * HeardWithin) continue;
                var clip = game.Art != null ? game.Art.Sound(cue.Name) : null;
                if (clip && sounds && sounds.AnimalVoice(clip, at)) { CueSounds++; LastCueSound = at; }
            }
            else if ((cue.Kind == CueKind.Effect || cue.Kind == CueKind.Aimed)
                     && cue.Effect >= 0 && cue.Effect < defs.Effects.Count)
            {
                if (!effects) effects = FindFirstObjectByType<EffectsView>();
                var figure = s.Body.Figure;
                var aim = EffectAim.Ahead;
                if (cue.Kind == CueKind.Aimed && cue.AtTarget
                    && game.Client.Animals.TryGetValue(id, out var held) && held.State.Playing > 0)
                    aim = held.State.PlayAim;
                for (var part = 0; part < figure.Parts.Count; part++)
                {
                    if (!Moves.Reaches(figure, cue.Target, cue.Part, cue.Role, cue.Side, part))
                        continue;
                    var at = s.Body.Point(part, cue.Point);
                    // NearGround is in eighths of a block.
                    if (cue.NearGround > 0 && !NearGround(at, cue.NearGround / 8f)) continue;
                    if (cue.Kind == CueKind.Aimed)
                    {
                        if (effects) effects.AimFromPart(cue.Effect, id, part, cue.Point, aim,
                            cue.Seconds / 100f, at);
                        // Both lists stop growing at 256 entries.
                        if (CueAimsAt.Count < 256) CueAimsAt.Add((id, part, at));
                    }
                    else if (effects) effects.FireAt(cue.Effect, at);
                    CueEffects++;
                    LastCueEffect = at;
                    if (CueEffectsAt.Count < 256) CueEffectsAt.Add((id, part, at));
                }
            }
        s.Fired.Clear();
    }

    bool NearGround(Vector3 at, float within)
    {
        var b = game!.Client.World;
        at = SceneOrigin.ToWorld(at);
        var x = Mathf.FloorToInt(at.x);
        var z = Mathf.FloorToInt(at.z);
        // The search runs down from the point to the given depth, never below 0, looking for a
        // solid block whose top is within reach.
        for (var y = Mathf.FloorToInt(at.y); y >= Mathf.FloorToInt(at.y - within) && y >= 0; y--)
            if (b.Solid(x, y, z) && at.y - (y + 1) <= within) return true;
        return false;
    }

    void Light(Shown s, uint tint, byte lightsOff)
    {
        /// Its lamp parts first, then the light where it stands, looked up now and then.
        Glows(s, lightsOff);
        if (Time.unscaledTime >= s.LampAt)
        {
            // Lamp light is looked up every 0.15 seconds, with the first lookup spread by a rolled
            // offset.
            s.LampAt = Time.unscaledTime + 0.15f;
            LampLit.Of(game!, s.Body.Root.position + Vector3.up * Mathf.Max(0.2f, s.Body.Tall * 0.5f),
                out s.Lamp, out s.Hue, out s.Sky, out s.Way);
        }
        s.Body.Sky(s.Sky, s.Hue, s.Way);
        /// The tint the server gives it, and a red flash fading over half a second after a blow.
        var dyed = tint == 0 ? Color.white : new Color(((tint >> 16) & 0xff) / 255f,
            ((tint >> 8) & 0xff) / 255f, (tint & 0xff) / 255f);
        var left = s.FlashUntil - Time.time;
        s.Flashing = left > 0;
        var flash = s.Flashing
            ? Color.Lerp(Color.white, Puppets.HurtRed, Mathf.Clamp01(left / 0.5f * 1.5f))
            : Color.white;
        s.Body.Light(s.Lamp, flash, dyed);
    }

    /// A glowing part is lit unless every light on it, or on the part it twins, is switched off.
    static void Glows(Shown s, byte lightsOff)
    {
        var figure = s.Body.Figure;
        for (var p = 0; p < figure.Parts.Count; p++)
        {
            if (!figure.Parts[p].Glow) continue;
            // A twin part reads the lights of the part just before it.
            var twin = figure.Parts[p].Twin && p > 0 ? p - 1 : p;
            var has = false;
            var lit = false;
            // Only the first eight lights have a bit in lightsOff.
            for (var i = 0; i < figure.Lights.Count && i < 8; i++)
            {
                if (figure.Lights[i].Part != twin) continue;
                has = true;
                if ((lightsOff & (1 << i)) == 0) lit = true;
            }
            // A glowing part with no lights of its own is always lit.
            s.Body.Glow(p, !has || lit);
        }
    }
}
