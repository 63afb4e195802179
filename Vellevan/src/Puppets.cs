using System.Collections.Generic;
using Vellevan.Core;
using Vellevan.Net;
using UnityEngine;
using UnityEngine.Rendering;

namespace Vellevan
{
    /// <summary>
    /// Other players, and the own body, as mannequins: a body from limb boxes in the character's own look,
    /// carrying whatever item they hold, swinging and flinching. Seen from the own first-person eye, the own
    /// head and arms are hidden so they never cover the lens.
    /// </summary>
    public sealed class Puppets : MonoBehaviour
    {
        public Game game;
        public PlayerView player;
        public Sounds sounds;
        /// <summary>The characters' skins, by look.</summary>
        [Tooltip("The characters' skins, by look.")] public Skins skins;
        /// <summary>The level's pictures as things: what a character holds is the picture its item names.</summary>
        [Tooltip("The level's pictures as things: what a character holds is the picture its item names.")]
        public PictureModels models;
        /// <summary>A plain lit material for a thing that has no picture: <c>Generated/M_Body.mat</c>.</summary>
        [Tooltip("A plain lit material for a thing that has no picture: Generated/M_Body.mat.")]
        public Material body;

        public static readonly Color HurtRed = new Color(1f, 0.28f, 0.22f);
        /// <summary>Where a shield is carried, off the left hand.</summary>
        public static readonly Vector3 ShieldOnArm = new Vector3(-0.05f, 0.12f, 0.15f);
        public const float FlashSeconds = 0.5f;
        public const float SwingSeconds = 0.25f;
        public const float FlinchSeconds = 0.3f;
        /// <summary>Ground covered per stride at a walk.</summary>
        public const float WalkStep = 0.8f;
        public const float RunStep = 1.3f;
        /// <summary>The ground speed at which the limbs swing fully.</summary>
        public const float FullSwingSpeed = 4.3f;

        private Sparks sparks;
        /// <summary>A fixed time for the grips and states to play at, instead of the game's own clock.</summary>
        public float? ClockAt;

        private sealed class Puppet
        {
            public BoxBody Body;
            public Transform Root => Body.Root;
            public Vector3 Last; public bool Placed;
            public float Walked;
            /// <summary>What was under the feet last frame, and there: to carry a body standing on a lift where that lift is.</summary>
            public int CarriedBy = -1;
            public Vector3 CarrierWas;
            public float NameHeight = NameStanding;
            public float Stride, Swing, Sneak, Air, Flinch, Raised, Eat, Crunch;
            public float Attack = 1f;
            public int Swings = -1;
            public int Hurts = -1;
            public byte Item;
            public Transform Held;
            /// <summary>Whether what is held rides the hand's pose.</summary>
            public bool OnGrip;
            public float Drawn;
            public float ShownDraw;
            public float WasDrawn;
            public float Windup;
            public float FlashUntil;
            public bool Flashing;
            public string Look;
            public Color Mark = Color.clear;
            public byte Worn;
            public string WornKey;
            /// <summary>Its parts, lit, worn over the limbs whose boxes they are.</summary>
            public readonly List<GameObject> Armour = new List<GameObject>();
            public float Lamp;
            public float Sky = 1f;
            public Color Hue = LightField.Warm;
            public float LampAt;
            /// <summary>Which way the lamp reaches, unknown until it has been read once.</summary>
            public Vector3 Way;
            public float Breath;
            public float Swim;
            public float Sit;
            public float Fly, Along;
            public float Tilt, Bank;
            public Vector3 Going;
            public float YawWas = float.NaN;
            /// <summary>Which way the body is really pointed, apart from which way the eyes look: the body holds
            /// still and only the head moves while the player looks a little way off.</summary>
            public float BodyYaw = float.NaN;
            /// <summary>What it is doing now, against each of the definition's states.</summary>
            public int Situation = -1;
            public readonly MovePose State = new MovePose();
            public float[] StateWeight = System.Array.Empty<float>();
            public float[] StateFrom = System.Array.Empty<float>();
            public byte[] TestsHeld = System.Array.Empty<byte>();
            public float Pace, Ahead, Ground, Turning, Height;
            public float HeightAt = -1f;
            /// <summary>The team whose colour the scarf shows.</summary>
            public int Team = -1;
            public readonly List<GameObject> Scarf = new List<GameObject>();
            /// <summary>What this body is carrying, when shown held in the world: a tool, a bow, or what shooting draws.</summary>
            public readonly GripPlay Grip = new GripPlay();
            /// <summary>How many shots it has fired, so the next cocks the bow once.</summary>
            public int Shots = -1;
            /// <summary>The shield in the other hand, or worn slung on the back.</summary>
            public readonly GripPlay OffGrip = new GripPlay();
            public byte OffItem;
            public Transform Off;
            public bool OffOnBack;
            public float Guard;
            /// <summary>What a standing body holds.</summary>
            public byte Keeps;
            /// <summary>The two poses laid over one another when a character swings while blocking.</summary>
            public readonly MovePose Both = new MovePose();
        }

        /// <summary>One player's last-frame measures, as the player states' tests read them.</summary>
        private struct Measures
        {
            public float Speed;
            public float Ahead;
            public float Rising;
            public float Falling;
            public float Turning;
            public float Altitude;
            public float Height;
            public byte Held;
            public ulong Conditions;
            public float Of(PlayerMeasure m) => m switch
            {
                PlayerMeasure.Speed => Speed,
                PlayerMeasure.Ahead => Ahead,
                PlayerMeasure.Rising => Rising,
                PlayerMeasure.Falling => Falling,
                PlayerMeasure.Turning => Turning,
                PlayerMeasure.Altitude => Altitude,
                PlayerMeasure.Height => Height,
                _ => 0f,
            };
        }

        private int landedSeen = -1;
        /// <summary>Whether the own hit landed this frame: then the hit sound is played once rather than once per player.</summary>
        private bool landedNow;
        private int ownBlowsSeen = -1;
        /// <summary>The name's height above the head, in blocks, and where it sits standing and crouched.</summary>
        private const float NameAbove = 0.3f;
        private const float NameStanding = 2.05f;
        private const float NameCrouched = 1.95625f;
        /// <summary>Where the own head is, eased between standing and crouched.</summary>
        private float ownHead = 1.75f;
        /// <summary>The ground speed above which a body in water swims rather than wades.</summary>
        public const float SwimsAlong = 0.4f;
        /// <summary>How far forward, in degrees, a swimming body lies.</summary>
        public const float SwimLean = 80f;
        /// <summary>How high above the feet the point a swimming body turns about is, in blocks.</summary>
        public const float SwimHips = 0.63f;
        public const float FlyHover = 1f;
        public const float FlyAlong = 4f;
        public const float FlyLie = 80f;
        public const float FlyMiddle = 0.875f;
        public const float FlyClimb = 60f;
        public const float FlyBack = 15f;
        public const float FlyBankPer = 0.25f;
        public const float FlySidePer = 3f;
        public const float FlyMostBank = 40f;
        public const float StateFade = 0.2f;
        /// <summary>How far the head may move away from the body on its own, in degrees either way.</summary>
        public const float HeadTurns = 50f;

        /// <summary>How far the head may move away from the body while it is sitting, in degrees either way.</summary>
        public const float HeadTurnsRiding = 85f;
        /// <summary>How quickly a body catches the way its player is going.</summary>
        public const float BodyGoes = 0.5f;
        /// <summary>How quickly a body catches the way its player actually faces.</summary>
        public const float BodyFollows = 7f;
        /// <summary>How quickly a body catches where its player wants it because of a swing, a hit, being pushed.</summary>
        public const float BodyFollowsBusy = 14f;
        /// <summary>How far the way a body goes may lie off the look before the body is turned round and walks backwards.</summary>
        public const float BodyBackwards = 95f;

        private Puppet own;

        private static Mesh[] armourMeshes;

        private readonly Dictionary<byte, Puppet> others = new Dictionary<byte, Puppet>();
        private readonly List<byte> gone = new List<byte>();
        private readonly List<Puppet> standing = new List<Puppet>();

        /// <summary>The sparks a hit throws, made on first use and handed the effects' particles.</summary>
        public Sparks SparksHere()
        {
            if (sparks) return sparks;
            sparks = GetComponent<Sparks>();
            if (!sparks) sparks = gameObject.AddComponent<Sparks>();
            var effects = FindFirstObjectByType<EffectsView>();
            if (effects)
            {
                if (!sparks.particles) sparks.particles = effects.particles;
                var made = sparks;
                effects.HitPieces = () => made ? made.Alive : 0;
            }
            return sparks;
        }

        private float GripClock => ClockAt ?? Time.time;

        public float Clock => GripClock;

        public GripPlay GripOf(byte id)
        {
            return others.TryGetValue(id, out var p) ? p.Grip : null;
        }

        public GripPlay OwnGrip => own?.Grip;

        public float TiltOf(byte id)
        {
            return others.TryGetValue(id, out var p) ? p.Tilt : 0f;
        }

        public float BankOf(byte id)
        {
            return others.TryGetValue(id, out var p) ? p.Bank : 0f;
        }

        public float OwnTilt => own == null ? 0f : own.Tilt;

        public int SituationOf(byte id)
        {
            return others.TryGetValue(id, out var p) ? p.Situation : -1;
        }

        public MovePose StateOf(byte id)
        {
            return others.TryGetValue(id, out var p) ? p.State : null;
        }

        /// <summary>How far one of the definition's states, by name, has taken hold of a player.</summary>
        public float StateWeightOf(byte id, string name)
        {
            int index = game?.Client?.Defs?.PlayerStates.FindIndex(s => s.Name == name) ?? -1;
            if (index < 0 || !others.TryGetValue(id, out var p) || index >= p.StateWeight.Length) return 0f;
            return p.StateWeight[index];
        }

        public float SwimOf(byte id)
        {
            return others.TryGetValue(id, out var p) ? p.Swim : 0f;
        }

        public int Count => others.Count;

        public bool HasCharacters => skins && skins.Has(CharacterLooks.All[0]);

        /// <summary>
        /// Worn plates, over the limbs whose boxes they are: a cap over the skull, a guard hanging over the face, a plate over
        /// the chest, a cap on each shoulder. The meshes are shared between all bodies. Lit the same way as the limbs they sit over.
        /// </summary>
        public static void Dress(BoxBody on, Material plate, Material edge, Game game, List<GameObject> pieces)
        {
            void Piece(string name, Transform parent, Mesh mesh, Material material, Vector3 at)
            {
                var g = new GameObject(name);
                g.transform.SetParent(parent, false);
                g.transform.localPosition = at * (1f / 16f);
                g.AddComponent<MeshFilter>().sharedMesh = mesh;
                var r = g.AddComponent<MeshRenderer>();
                r.sharedMaterial = material;
                r.shadowCastingMode = ShadowCastingMode.On;
                g.AddComponent<LampLit>().game = game;
                pieces.Add(g);
            }

            // The armour meshes are made once and shared by every body.
            if (armourMeshes == null)
            {
                armourMeshes = new[]
                {
                    Slab("Helmet cap", new Vector3(8.9f, 3.4f, 8.9f) / 16f),
                    Slab("Helmet guard", new Vector3(8.9f, 4.8f, 2.6f) / 16f),
                    Slab("Chest plate", new Vector3(8.9f, 7.6f, 4.9f) / 16f),
                    Slab("Shoulder", new Vector3(3.9f, 3f, 4.9f) / 16f),
                };
            }
            Piece("Helmet", on.Head, armourMeshes[0], plate, new Vector3(0f, 6.4f, 0f));
            Piece("Helmet guard", on.Head, armourMeshes[1], edge, new Vector3(0f, 2.4f, -3.2f));
            Piece("Chest plate", on.Body, armourMeshes[2], plate, new Vector3(0f, 6.3f, 0f));
            Piece("Right shoulder", on.ArmRight, armourMeshes[3], edge, new Vector3(0.15f, 0.2f, 0f));
            Piece("Left shoulder", on.ArmLeft, armourMeshes[3], edge, new Vector3(-0.15f, 0.2f, 0f));
        }

        private Puppet Make(string look, string label)
        {
            return new Puppet
            {
                Body = new BoxBody(label, transform, skins ? skins.Of(look) : body, true),
                // Each body breathes at its own phase.
                Breath = (label.GetHashCode() & 1023) / 100f,
            };
        }

        /// <summary>The light a body stands in, read from the middle of the body rather than its feet, and only now and then.</summary>
        private void Light(Puppet puppet, Color tint)
        {
            // The light is read at most every 0.15 seconds of real time, one block above the feet.
            if (Time.unscaledTime >= puppet.LampAt)
            {
                puppet.LampAt = Time.unscaledTime + 0.15f;
                LampLit.Of(game, puppet.Root.position + Vector3.up,
                    out puppet.Lamp, out puppet.Hue, out puppet.Sky, out puppet.Way);
            }
            puppet.Body.Light(puppet.Lamp, tint, puppet.Mark);
            puppet.Body.Sky(puppet.Sky, puppet.Hue, puppet.Way);
        }

        /// <summary>Keeps a puppet dressed as its own player, re-dressing only when the look changes.</summary>
        private void Dress(Puppet puppet, GameClient client, byte id)
        {
            string look = PlayerLooks.Look(client, id, skins);
            if (puppet.Look != look)
            {
                puppet.Look = look;
                if (skins) puppet.Body.Wear(skins.Of(look));
            }
            puppet.Mark = PlayerLooks.Mark(client, id);
        }

        private void Show(Puppet puppet, Vector3 at, float yaw, float pitch,
            Vector3 speed, bool grounded, bool sneaking, float draw, float dt, bool swimming = false,
            float windup = 0f, bool seated = false, bool astride = true, bool flying = false,
            Vector3 feet = default, byte held = 0, ulong conditions = 0, float seatYaw = float.NaN)
        {
            puppet.Sit = Mathf.Lerp(puppet.Sit, seated ? 1f : 0f, 1f - Mathf.Exp(-12f * dt));
            if (seated)
            {
                // In a seat there is no walking, wading or flying.
                speed = Vector3.zero;
                grounded = true;
                sneaking = false;
                swimming = false;
                flying = false;
            }
            if (flying)
            {
                swimming = false;
                sneaking = false;
            }
            float wanted = yaw;
            var across = new Vector3(speed.x, 0f, speed.z);
            bool busy = puppet.Attack < 1f || draw > 0f || puppet.Raised > 0.01f || puppet.Eat > 0.01f
                || windup > 0f || puppet.Grip.Playing >= 0 || puppet.Guard > 0.01f;
            // Swimming along, flying or being busy makes the body follow the look, as the lean and
            // the swing must line up with the eyes; otherwise it follows the way it is going.
            yaw = BodyFacing(puppet, wanted, across, seated ? seatYaw : float.NaN, busy || flying || swimming && across.magnitude > SwimsAlong, dt);
            // The head turns off the body by no more than it may.
            float headLimit = seated ? HeadTurnsRiding : HeadTurns;
            // The head carries whatever of the look the body did not take, limited so it never
            // turns further than a neck would.
            float headYaw = Mathf.Clamp(Mathf.DeltaAngle(yaw, wanted), -headLimit, headLimit);
            puppet.Root.SetPositionAndRotation(at, Quaternion.Euler(0f, yaw, 0f));
            float rising = speed.y;
            speed.y = 0f;
            float ground = speed.magnitude;
            var defs = game.Client.Defs;
            // The first frame has no earlier yaw to differ from, so it reads as no turning rather
            // than as a huge spin.
            float spin = float.IsNaN(puppet.YawWas) ? 0f : Mathf.DeltaAngle(puppet.YawWas, wanted) / dt;
            puppet.YawWas = wanted;
            float pace = ground;
            float ahead = Vector3.Dot(speed, Quaternion.Euler(0f, wanted, 0f) * Vector3.forward);
            // All smoothed, so a single update's jolt is not read as a change of gait.
            puppet.Pace = Mathf.Lerp(puppet.Pace, pace, 1f - Mathf.Exp(-10f * dt));
            puppet.Ahead = Mathf.Lerp(puppet.Ahead, ahead, 1f - Mathf.Exp(-10f * dt));
            puppet.Turning = Mathf.Lerp(puppet.Turning, spin, 1f - Mathf.Exp(-8f * dt));
            var eyes = PlayerStates.Of(seated, flying, swimming, grounded, sneaking,
                flying ? puppet.Ahead : puppet.Pace,
                defs != null ? defs.BaseWalk : 4.3, defs != null ? defs.BaseRun : 5.6);
            var measured = new Measures
            {
                Speed = Mathf.Sqrt(pace * pace + rising * rising),
                Ahead = puppet.Ahead, Rising = Mathf.Max(0f, rising), Falling = Mathf.Max(0f, -rising),
                Turning = puppet.Turning, Altitude = feet.y,
                Height = HeightOver(puppet, defs, feet, grounded),
                Held = held, Conditions = conditions,
            };
            bool poses = States(puppet, defs, eyes, measured, dt, out int curled);
            // Situation 4 is flying.
            bool curling = flying || eyes == 4 && curled == 1;
            Fly(puppet, at, yaw, speed, rising, spin, curling,
                flying ? curled != 0 : curled == 1, dt);
            if (curling)
            {
                // A flier is not walking.
                ground = 0f;
            }
            puppet.Swim = Mathf.Lerp(puppet.Swim, swimming && ground > SwimsAlong ? 1f : 0f,
                1f - Mathf.Exp(-6f * dt));
            // Tilt or bank from flying owns the root's rotation; the swim lean is laid only while
            // both are near level, so the two never fight.
            if (puppet.Swim > 0.01f && Mathf.Abs(puppet.Tilt) < 0.5f && Mathf.Abs(puppet.Bank) < 0.5f)
            {
                // Tipped forward about the hips rather than swung round the feet.
                var lean = Quaternion.Euler(0f, yaw, 0f) * Quaternion.Euler(SwimLean * puppet.Swim, 0f, 0f);
                var pivot = Vector3.up * SwimHips;
                // at + pivot - lean * pivot keeps the hips where they were and turns the feet and
                // head round them.
                puppet.Root.SetPositionAndRotation(at + pivot - lean * pivot, lean);
            }
            float swing = Mathf.Clamp01(ground / FullSwingSpeed);
            // Half a cycle per stride's ground covered; running covers more ground per stride.
            puppet.Stride += ground * dt * Mathf.PI / Mathf.Lerp(WalkStep, RunStep, Mathf.Clamp01(ground / 5.6f));
            // 628.31854 is 200 pi, a whole number of cycles, so wrapping leaves the limbs where
            // they were while stopping float precision from running out.
            if (puppet.Stride > 628.31854f) puppet.Stride -= 628.31854f;
            float t = 1f - Mathf.Exp(-14f * dt);
            puppet.Swing = Mathf.Lerp(puppet.Swing, (sneaking ? 0.6f : 1f) * swing, t);
            puppet.Sneak = Mathf.Lerp(puppet.Sneak, sneaking ? 1f : 0f, t);
            puppet.Air = Mathf.Lerp(puppet.Air, grounded ? 0f : 1f, 1f - Mathf.Exp(-10f * dt));
            // Standing still, a stride starts again from its opening stance.
            if (swing < 0.02f && puppet.Swing < 0.03f) puppet.Stride = 0f;
            bool gripping = puppet.Grip.Build(defs, GripClock, windup, pitch);
            bool holds = puppet.Grip.Grip != null;
            puppet.Ground += ground * dt;
            // Wrapped so the ground-driven moves keep their precision; the jump shows at most once
            // every 100000 blocks walked.
            if (puppet.Ground > 100000f) puppet.Ground -= 100000f;
            bool wearing = puppet.Off && !puppet.OffOnBack
                && puppet.OffGrip.Build(defs, GripClock, 0f, 0f, puppet.Guard, null, true);
            var aloft = gripping ? puppet.Grip.Pose : wearing ? puppet.OffGrip.Pose : null;
            // A combined pose is built when the states posed something, or when a weapon and a
            // raised shield must both be shown; otherwise the single pose is used as it is.
            if (poses || gripping && wearing)
            {
                // Copied, not referenced, so laying further poses never changes the state's or the
                // grip's own pose.
                puppet.Both.Copy(poses ? puppet.State : puppet.Grip.Pose);
                if (poses && gripping)
                {
                    // The weapon's pose goes over the state's.
                    puppet.Both.Lay(puppet.Grip.Pose);
                }
                if (wearing)
                {
                    // The shield's pose goes last, over everything else.
                    puppet.Both.Lay(puppet.OffGrip.Pose);
                }
                aloft = puppet.Both;
            }
            puppet.Body.Pose(new BoxPose
            {
                Stride = puppet.Stride,
                Swing = puppet.Swing,
                Sneak = puppet.Sneak,
                Air = puppet.Air,
                Attack = holds && puppet.Grip.Playing >= 0 ? 1f : puppet.Attack,
                Draw = holds && puppet.Grip.Grip.Windup >= 0 ? 0f : Mathf.SmoothStep(0f, 1f, puppet.Raised),
                AimPitch = pitch,
                Eat = Mathf.SmoothStep(0f, 1f, puppet.Eat),
                Bob = Mathf.Abs(Mathf.Sin(Time.time * 9f)),
                HeadPitch = pitch + puppet.Tilt,
                HeadYaw = headYaw,
                Flinch = puppet.Flinch,
                Time = Time.time + puppet.Breath,
                Written = aloft,
                Sit = puppet.Sit,
                Astride = astride,
                Fly = puppet.Fly,
                Along = puppet.Along,
            });
            // The carried item rides the by-bone the pose emits for the hand it is in.
            if (puppet.OnGrip && puppet.Held) OnGrip(puppet.Held, aloft, aloft?.Held ?? 0);
            if (puppet.Off && !puppet.OffOnBack) OnGrip(puppet.Off, aloft, aloft?.OffHeld ?? 0);
        }

        /// <summary>
        /// Which way a body is pointed: the seat's way while seated, the look while it is busy doing something, and
        /// otherwise the way it is going, eased toward that and never left more than <see cref="HeadTurns"/> off the look.
        /// </summary>
        private static float BodyFacing(Puppet puppet, float look, Vector3 across, float seat, bool drivesLook, float dt)
        {
            // NaN never equals itself, so this holds only when a seat yaw was passed; a seated
            // body takes the seat's way outright and forgets how it was going.
            if (seat == seat)
            {
                puppet.Going = Vector3.zero;
                return puppet.BodyYaw = seat;
            }
            // The first frame, or after the own body was hidden and its yaw reset to NaN, the body
            // starts facing the look rather than turning in from north.
            if (puppet.BodyYaw != puppet.BodyYaw) puppet.BodyYaw = look;
            puppet.Going = Vector3.Lerp(puppet.Going, across, 1f - Mathf.Exp(-10f * dt));
            float yaw = puppet.BodyYaw;
            if (drivesLook)
            {
                yaw = look;
            }
            else if (puppet.Going.sqrMagnitude > 0.25f)
            {
                yaw = Mathf.Atan2(puppet.Going.x, puppet.Going.z) * Mathf.Rad2Deg;
                // Going away from the look, the body faces the look and walks backwards.
                if (Mathf.Abs(Mathf.DeltaAngle(look, yaw)) > BodyBackwards) yaw += 180f;
            }
            float follow = puppet.BodyYaw + Mathf.DeltaAngle(puppet.BodyYaw, yaw)
                * (1f - Mathf.Exp(-(drivesLook ? BodyFollowsBusy : BodyFollows) * dt));
            float off = Mathf.DeltaAngle(follow, look);
            // Whatever the easing gives, the body is pulled back to within HeadTurns of the look,
            // so the head clamp in Show never has to reach past it: with the look at 120 and the
            // body at 40, off is 80 and the body is moved on to 70.
            if (Mathf.Abs(off) > HeadTurns) follow += off - Mathf.Sign(off) * HeadTurns;
            // Kept in 0 to 360 so repeated additions of 180 for walking backwards never drift
            // upward.
            return puppet.BodyYaw = Mathf.Repeat(follow, 360f);
        }

        /// <summary>Which way a remote body is really pointed this frame, for whatever else is sitting on it.</summary>
        public float BodyYawOf(byte id)
        {
            return others.TryGetValue(id, out var puppet) ? puppet.BodyYaw : float.NaN;
        }

        /// <summary>
        /// A flier lies forward as it flies ahead, leans back flying backwards, and banks into turns and sideways
        /// movement, up to <see cref="FlyMostBank"/> either way.
        /// </summary>
        private void Fly(Puppet puppet, Vector3 at, float yaw, Vector3 across, float climbing, float turning, bool flying, bool along, float dt)
        {
            var facing = Quaternion.Euler(0f, yaw, 0f);
            var ahead = Vector3.Dot(across, facing * Vector3.forward);
            var lift = Vector3.Dot(across, facing * Vector3.right);
            float wanted = flying ? 1f : 0f;
            // Ahead below FlyHover counts as hovering and at FlyAlong as full flight, eased
            // between; away does the same flying backwards.
            float towards = flying ? Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(FlyHover, FlyAlong, ahead)) : 0f;
            float away = flying ? Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(FlyHover, FlyAlong, -ahead)) : 0f;
            float tilt = 0f, bank = 0f;
            if (flying && along)
            {
                // How far off level the path is, in degrees.
                float climb = Mathf.Clamp(Mathf.Atan2(climbing, Mathf.Max(Mathf.Abs(ahead), 0.5f)) * Mathf.Rad2Deg,
                    -FlyClimb, FlyClimb);
                // Lying forward FlyLie less the climb, so climbing at 30 degrees lies at 50: the
                // body points along its path.
                tilt = (FlyLie - climb) * towards - FlyBack * away;
                // Bank is against the turn and the sideways drift; with a turn of 100 degrees a
                // second at full speed it is 25, and it never passes FlyMostBank.
                bank = Mathf.Clamp(-(turning * FlyBankPer * towards + lift * FlySidePer),
                    -FlyMostBank, FlyMostBank);
            }
            puppet.Fly = Mathf.Lerp(puppet.Fly, wanted, 1f - Mathf.Exp(-8f * dt));
            puppet.Along = Mathf.Lerp(puppet.Along, along ? towards : 0f, 1f - Mathf.Exp(-6f * dt));
            puppet.Tilt = Mathf.Lerp(puppet.Tilt, tilt, 1f - Mathf.Exp(-6f * dt));
            puppet.Bank = Mathf.Lerp(puppet.Bank, bank, 1f - Mathf.Exp(-5f * dt));
            // Near level, the root keeps whatever place Show or the swim lean gave it.
            if (Mathf.Abs(puppet.Tilt) < 0.5f && Mathf.Abs(puppet.Bank) < 0.5f) return;
            // Tipped forward and banked over the body's own middle rather than swung round the feet.
            var lean = Quaternion.Euler(0f, yaw, 0f) * Quaternion.Euler(0f, 0f, puppet.Bank)
                * Quaternion.Euler(puppet.Tilt, 0f, 0f);
            var pivot = Vector3.up * FlyMiddle;
            puppet.Root.SetPositionAndRotation(at + pivot - lean * pivot, lean);
        }

        /// <summary>How often the height over the ground is measured again, in seconds.</summary>
        private const float HeightEvery = 0.1f;

        /// <summary>How far below the feet the ground is, in blocks: looked for only when a state tests it.</summary>
        private float HeightOver(Puppet puppet, Definitions defs, Vector3 feet, bool grounded)
        {
            // The ground search is skipped unless some state tests height, and a grounded body is
            // always at height 0.
            if (grounded || defs == null || !defs.PlayerStates.Exists(st => System.Array.Exists(st.When,
                t => t.Kind == PlayerMeasure.Height) || st.Strength.Kind == PlayerMeasure.Height))
                return puppet.Height = 0f;
            // Measured at most every HeightEvery seconds; between measures the last result is
            // used.
            if (Time.time - puppet.HeightAt < HeightEvery) return puppet.Height;
            puppet.HeightAt = Time.time;
            var world = game.Client.World;
            int bx = Mathf.FloorToInt(feet.x), bz = Mathf.FloorToInt(feet.z);
            int from = Mathf.FloorToInt(feet.y);
            float height = 64f; // nothing solid below: a fall tests as a very great drop
            // Looks down at most 64 blocks and never below the world's floor at 0.
            for (int y = from; y >= 0 && y > from - 64; y--)
            {
                if (!world.Solid(bx, y, bz)) continue;
                // The top of the solid block is y + 1; a foot sunk into it reads as 0, never
                // negative.
                height = Mathf.Max(0f, feet.y - (y + 1));
                break;
            }
            return puppet.Height = height;
        }

        /// <summary>
        /// Blends a player's states in one after another: each state's weight eases toward wherever its tests say it
        /// should be, so a state is taken up and let go of gradually.
        /// </summary>
        private bool States(Puppet puppet, Definitions defs, int situation, in Measures m, float dt, out int along)
        {
            puppet.Situation = situation;
            along = -1;
            var states = defs?.PlayerStates;
            int n = states?.Count ?? 0;
            if (n == 0) return false;
            // The arrays follow the number of defined states; when that changes they are made
            // again and every weight starts from 0.
            if (puppet.StateWeight.Length != n)
            {
                puppet.StateWeight = new float[n];
                puppet.StateFrom = new float[n];
                puppet.TestsHeld = new byte[n];
            }
            bool any = false;
            for (int i = 0; i < n; i++)
            {
                var state = states[i];
                bool holds = state.In(situation);
                byte memory = 0;
                for (int c = 0; c < state.When.Length; c++)
                {
                    var test = state.When[c];
                    // Each test's last result is kept as one bit so a test with a threshold gap
                    // can hold its state until it clearly lets go; this allows no more than 8
                    // tests per state.
                    bool was = (puppet.TestsHeld[i] & (1 << c)) != 0;
                    bool now;
                    // A condition reads from the player's list of conditions.
                    if (test.Kind == PlayerMeasure.Condition) now = PlayerStates.Value(m.Conditions, test.Word) > 0f;
                    else if (test.Kind == PlayerMeasure.Holding)
                        now = m.Held != 0 && m.Held == test.Word;
                    else now = PlayerStates.Holds(ref test, m.Of(test.Kind), was);
                    if (now) memory |= (byte)(1 << c); else holds = false;
                }
                puppet.TestsHeld[i] = memory;
                var taken = state.Strength;
                float strength = taken.Kind == PlayerMeasure.None ? 1f
                    : taken.Kind == PlayerMeasure.Condition ? PlayerStates.Value(m.Conditions, taken.Word)
                    : PlayerStates.Share(ref taken, m.Of(taken.Kind));
                float was_ = puppet.StateWeight[i];
                // A weight moves by dt / StateFade a frame, so a state takes hold fully in 0.2
                // seconds at strength 1.
                float weight = Mathf.MoveTowards(was_, holds ? strength : 0f, dt / StateFade);
                // A state's timed moves restart from the moment it begins to take hold from
                // nothing.
                if (was_ <= 0f && weight > 0f) puppet.StateFrom[i] = GripClock;
                puppet.StateWeight[i] = weight;
                if (weight > 0f) any = true;
            }
            // The flying posture comes from the highest-priority state that names one and has mostly taken hold.
            int best = int.MinValue;
            for (int i = 0; i < n; i++)
                if (states[i].Along >= 0 && puppet.StateWeight[i] > 0.5f && states[i].Priority > best)
                {
                    best = states[i].Priority;
                    along = states[i].Along;
                }
            if (!any) return false;
            var figure = GripPlay.Person;
            puppet.State.Begin(figure.Parts.Count);
            // The states are laid on one after another, highest priority first, equal priorities in the order defined.
            int step = 0, after = int.MaxValue, above = -1;
            while (step++ < n)
            {
                int first = -1;
                for (int i = 0; i < n; i++)
                {
                    int rank = states[i].Priority;
                    if (rank < after || rank == after && i > above)
                        if (first < 0 || rank > states[first].Priority) first = i;
                }
                if (first < 0) break;
                after = states[first].Priority;
                above = first;
                float blend = puppet.StateWeight[first];
                // A state at zero weight still used its turn in the order but lays nothing.
                if (blend <= 0f) continue;
                foreach (int move in states[first].Moves)
                    if (move >= 0 && move < defs.Moves.Count)
                    {
                        // A striding move plays by the ground covered, any other by the time since the state took hold.
                        var def = defs.Moves[move];
                        float poured = def.Stride != 0
                            ? Moves.OwnByGround(def, puppet.Ground)
                            : Moves.Own(def, (GripClock - puppet.StateFrom[first]) * 100f);
                        puppet.State.Add(figure, def, poured, blend, false);
                    }
                puppet.State.EndLayer();
            }
            puppet.State.End();
            return puppet.State.Any;
        }

        /// <summary>
        /// Puts a held thing where its hand's by-bone in the pose has it: turned and shifted by as much as that bone
        /// weighs, and back to rest when the pose has nothing for it.
        /// </summary>
        private static void OnGrip(Transform held, MovePose w, int h)
        {
            // A weight over 1 is limited to 1, and a missing pose or out-of-range hand leaves the
            // thing at rest.
            float s = w != null && w.Any && h < w.Weight.Length ? Mathf.Min(1f, w.Weight[h]) : 0f;
            var turn = s > 0f ? Quaternion.Slerp(Quaternion.identity,
                Quaternion.Euler(w.TurnX[h], w.TurnY[h], w.TurnZ[h]), s) : Quaternion.identity;
            // Shifts are in sixteenths of a block, like the boxes.
            var shift = s > 0f ? new Vector3(w.ShiftX[h], w.ShiftY[h], w.ShiftZ[h]) * (s * (1f / 16f)) : Vector3.zero;
            held.SetLocalPositionAndRotation(shift, turn);
        }

        /// <summary>What a player is wearing, where their puppet is being drawn.</summary>
        public byte WornBy(byte id)
        {
            return others.TryGetValue(id, out var puppet) && puppet.Armour.Count > 0 ? puppet.Worn : (byte)0;
        }

        /// <summary>What the own body is wearing.</summary>
        public byte OwnWorn => own == null || own.Armour.Count <= 0 ? (byte)0 : own.Worn;

        /// <summary>Where a body's shield is carried.</summary>
        public Transform ShieldOf(byte id)
        {
            return others.TryGetValue(id, out var p) ? p.Off : null;
        }

        /// <summary>How far a body has raised the shield it is carrying.</summary>
        public float GuardOf(byte id)
        {
            return others.TryGetValue(id, out var p) ? p.Guard : 0f;
        }

        /// <summary>How far raised the own body's shield is.</summary>
        public float OwnGuard => own == null ? 0f : own.Guard;

        /// <summary>Where the own body's shield is carried.</summary>
        public Transform OwnShield => own?.Off;

        /// <summary>
        /// Keeps the shield in the off hand, or slung on the back while a bow is held, re-made only when either changes,
        /// and raises it while guarding.
        /// </summary>
        private void Shield(Puppet puppet, byte item, bool guarding, bool bowHeld, float dt)
        {
            // The shield is remade when the item or its place changes, or when the item remains
            // but its object was destroyed.
            if (puppet.OffItem != item || puppet.OffOnBack != bowHeld || item != 0 && !puppet.Off)
            {
                puppet.OffItem = item;
                puppet.OffOnBack = bowHeld;
                if (puppet.Off) Destroy(puppet.Off.gameObject);
                puppet.Off = null;
                var def = item != 0 ? game.Client.Defs.Item(item) : null;
                bool inHand = def != null && def.Kind == ItemKind.Shield && !bowHeld;
                // Only a shield in the hand plays a grip; slung on the back it has none.
                puppet.OffGrip.Hold(inHand ? def : null, inHand ? def.Grip : null, GripClock);
                if (def != null && def.Kind == ItemKind.Shield && models)
                {
                    var grip = new GameObject("Shield grip").transform;
                    grip.SetParent(bowHeld ? puppet.Body.Body : puppet.Body.HandLeft, false);
                    var made = models.Make(def.ShownLook, grip, true, PictureModels.Shape.Shield);
                    if (!made)
                    {
                        Destroy(grip.gameObject);
                        // With no picture to show, the item is forgotten so the next frame tries
                        // to make it again.
                        puppet.OffItem = 0;
                    }
                    else
                    {
                        if (bowHeld)
                            grip.SetLocalPositionAndRotation(new Vector3(0f, 5f, -2f) * (1f / 16f) + new Vector3(0f, 0f, -0.051428575f),
                                Quaternion.Euler(0f, 180f, 0f));
                        else made.transform.localPosition = ShieldOnArm;
                        puppet.Off = grip;
                    }
                }
            }
            // Guard rises only with a shield in the hand, taking RaiseSeconds to go from 0 to 1.
            puppet.Guard = Mathf.MoveTowards(puppet.Guard, guarding && puppet.Off && !puppet.OffOnBack ? 1f : 0f, dt / RaiseSeconds);
        }

        /// <summary>What a body is shown swinging: the item itself, or the fist when the world punches and the item has no grip.</summary>
        private static ItemDef Shown(Definitions defs, ItemDef held)
        {
            if (held != null && (held.Kind == ItemKind.Sword || held.Kind == ItemKind.Bow)) return held;
            // A weapon or bow is always shown as itself; an item with its own grip, or any item
            // where the world does not punch, is shown as held; only then does the fist stand in.
            if (!defs.World.Punch || held != null && held.Grip != null) return held;
            return defs.FistNow;
        }

        private static float CooldownOf(ItemDef w)
        {
            // A bow's pace comes from its shots, not a cooldown.
            return w != null && w.Kind != ItemKind.Bow ? w.CooldownMs / 1000f : 0f;
        }

        /// <summary>Puts what a body holds into its hand, re-made only when the item changes.</summary>
        private void Hold(Puppet puppet, byte item)
        {
            // Nothing is remade while the same item is held and shown; an item whose object went
            // missing is made again.
            if (puppet.Item == item && (item == 0 || puppet.Held)) return;
            puppet.Item = item;
            if (puppet.Held) Destroy(puppet.Held.gameObject);
            puppet.Held = null;
            puppet.OnGrip = false;
            var def = item != 0 ? game.Client.Defs.Item(item) : null;
            if (def == null) return;
            bool small = def.Kind == ItemKind.Use || def.Kind == ItemKind.Material
                || def.Kind == ItemKind.Food || def.Kind == ItemKind.Charm;
            if (def.Grip != null && def.Kind != ItemKind.Block && !small && models)
            {
                // A gripped item sits in a grip that the hand's pose turns.
                bool bow = def.Kind == ItemKind.Bow;
                var grip = new GameObject("Grip").transform;
                grip.SetParent(bow ? puppet.Body.HandLeft : puppet.Body.HandRight, false);
                var made = models.Make(def.ShownLook, grip, true, bow ? PictureModels.Shape.Bow : PictureModels.Shape.Blade);
                if (!made)
                {
                    Destroy(grip.gameObject);
                    return;
                }
                made.transform.localRotation = bow ? Quaternion.identity
                    : Quaternion.Euler(0f, 0f, 45f) * Quaternion.Euler(90f, 0f, 0f);
                made.transform.localScale = Vector3.one * WeaponInHand;
                puppet.Held = grip;
                puppet.OnGrip = true;
                return;
            }
            if (def.Kind == ItemKind.Block)
            {
                var block = BlockModel.Make(game.Client.Defs.Block(def.Block), game, puppet.Body.HandRight, BlockInHand, true);
                if (!block)
                {
                    // Clearing the item makes the next call try again.
                    puppet.Item = 0;
                    return;
                }
                block.transform.localPosition = new Vector3(0f, -0.13f, 0.156f);
                block.transform.localRotation = Quaternion.Euler(20f, 30f, 0f);
                puppet.Held = block.transform;
                return;
            }
            if (!models) return;
            bool inLeft = def.Kind == ItemKind.Bow;
            var shape = inLeft ? PictureModels.Shape.Bow : small ? PictureModels.Shape.Small : PictureModels.Shape.Held;
            var thing = models.Make(def.ShownLook, inLeft ? puppet.Body.HandLeft : puppet.Body.HandRight, true, shape);
            if (!thing) return;
            puppet.Held = thing.transform;
            if (inLeft)
            {
                puppet.Held.localRotation = Quaternion.Euler(90f, 0f, 0f);
                return;
            }
            if (small)
            {
                puppet.Held.localScale = Vector3.one * SmallInHand;
                puppet.Held.localPosition = new Vector3(0f, -0.06f, 0.08f);
                puppet.Held.localRotation = Quaternion.Euler(0f, 90f, 0f);
                return;
            }
            puppet.Held.localRotation = Quaternion.Euler(68f, 0f, 0f);
            puppet.Held.localScale = Vector3.one * HeldInHand;
        }

        /// <summary>
        /// Keeps one body's armour dressed as it is worn, re-dressed only when what is worn changes.
        /// </summary>
        private void Wear(Puppet puppet, byte worn, byte[] boxes)
        {
            string key = WornDrawn.Key(worn, boxes);
            if (puppet.WornKey == key) return;
            puppet.WornKey = key;
            puppet.Worn = worn;
            foreach (var piece in puppet.Armour) if (piece != null) Destroy(piece);
            puppet.Armour.Clear();
            WornDrawn.Dress(puppet.Body, game.Client.Defs, worn, boxes, skins, models, game, puppet.Armour);
        }

        /// <summary>The names of the pieces one body is wearing.</summary>
        public List<string> WornPiecesOf(byte id)
        {
            var names = new List<string>();
            if (others.TryGetValue(id, out var puppet)) foreach (var piece in puppet.Armour) if (piece) names.Add(piece.name);
            return names;
        }

        /// <summary>The names of the pieces the own body is wearing.</summary>
        public List<string> OwnWornPieces()
        {
            var names = new List<string>();
            if (own != null) foreach (var piece in own.Armour) if (piece) names.Add(piece.name);
            return names;
        }

        /// <summary>
        /// A scarf across a body's shoulders, in the colour of their team: a player with no team wears none.
        /// </summary>
        private void Scarf(Puppet puppet, int team)
        {
            var teams = game.Client.Teams;
            // A team index out of range counts as none.
            if (team < 0 || team >= teams.Count) team = -1;
            if (puppet.Team == team) return;
            puppet.Team = team;
            foreach (var piece in puppet.Scarf) if (piece != null) Destroy(piece);
            puppet.Scarf.Clear();
            if (team < 0 || !skins) return;
            int colour = teams[team].Colour;
            // The team colour is packed as 0xRRGGBB.
            Tie(puppet.Body, skins.Plain(new Color((colour >> 16 & 255) / 255f, (colour >> 8 & 255) / 255f, (colour & 255) / 255f)), game, puppet.Scarf);
        }

        public static void Tie(BoxBody on, Material colour, Game game, List<GameObject> pieces)
        {
            void Piece(string name, Mesh mesh, Vector3 at)
            {
                var g = new GameObject(name);
                g.transform.SetParent(on.Body, false);
                g.transform.localPosition = at * (1f / 16f);
                g.AddComponent<MeshFilter>().sharedMesh = mesh;
                var r = g.AddComponent<MeshRenderer>();
                r.sharedMaterial = colour;
                r.shadowCastingMode = ShadowCastingMode.On;
                g.AddComponent<LampLit>().game = game;
                pieces.Add(g);
            }

            if (scarfMeshes == null)
            {
                scarfMeshes = new[]
                {
                    Slab("Scarf", new Vector3(9f, 1.8f, 5f) / 16f),
                    Slab("Scarf end", new Vector3(2.2f, 4.6f, 0.8f) / 16f),
                };
            }
            Piece("Scarf", scarfMeshes[0], new Vector3(0f, 9.6f, 0f));
            Piece("Scarf end", scarfMeshes[1], new Vector3(2.2f, 7.4f, -2.7f));
        }

        private static Mesh[] scarfMeshes;

        /// <summary>A plain box as a mesh, with one flat texture coordinate.</summary>
        internal static Mesh Slab(string name, Vector3 size)
        {
            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            var triangles = new List<int>();
            var faces = new[]
            {
                (Vector3.forward, Vector3.left, Vector3.up),
                (Vector3.back, Vector3.right, Vector3.up),
                (Vector3.right, Vector3.forward, Vector3.up),
                (Vector3.left, Vector3.back, Vector3.up),
                (Vector3.up, Vector3.left, Vector3.back),
                (Vector3.down, Vector3.left, Vector3.forward),
            };
            foreach (var face in faces)
            {
                var half = size * 0.5f;
                var n = Vector3.Scale(face.Item1, half);
                var u = Vector3.Scale(face.Item2, half);
                var v = Vector3.Scale(face.Item3, half);
                int start = vertices.Count;
                vertices.Add(n - u - v);
                vertices.Add(n - u + v);
                vertices.Add(n + u + v);
                vertices.Add(n + u - v);
                for (int i = 0; i < 4; i++) { normals.Add(face.Item1); uvs.Add(new Vector2(0.5f, 0.5f)); }
                triangles.Add(start); triangles.Add(start + 1); triangles.Add(start + 2);
                triangles.Add(start); triangles.Add(start + 2); triangles.Add(start + 3);
            }
            var mesh = new Mesh { name = name, hideFlags = HideFlags.HideAndDontSave };
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        private static int TeamOf(GameClient client, byte id)
        {
            foreach (var e in client.Roster) if (e.Id == id) return e.Team;
            return -1;
        }

        /// <summary>Which team a body's scarf shows: the team index, or -1 for none or no player.</summary>
        public int ScarfOf(byte id)
        {
            return others.TryGetValue(id, out var p) && p.Scarf.Count > 0 ? p.Team : -1;
        }

        private void Fight(Puppet puppet, Vector3 at, byte item, int swings, int hurts, float draw, float dt, bool own, int attack = -1, int blow = -1, float blowFrom = float.NaN, bool critical = false, bool blocked = false)
        {
            Hold(puppet, item);
            var defs = game.Client.Defs;
            var held = item != 0 ? defs.Item(item) : null;
            var shown = Shown(defs, held);
            puppet.Grip.Hold(shown, GripPlay.GripOf(shown, defs), GripClock);
            bool striking = held != null && held.Kind == ItemKind.Bow;
            bool chewing = held != null && held.Kind == ItemKind.Food && draw > 0f;
            float grip = shown != null && (shown.Kind == ItemKind.Bow || shown.Draws) ? draw : 0f;
            if (!striking) draw = 0f;
            // A swing that has just been made: every swing counts, so fast clicking still shows one per click.
            if (puppet.Swings >= 0 && swings != puppet.Swings)
            {
                if (puppet.Grip.Grip != null) puppet.Grip.Strike(defs, attack >= 0 ? attack : 0, GripClock, CooldownOf(shown));
                else puppet.Attack = 0f;
                if (sounds && !own) sounds.PlayAt("swing", at + Vector3.up * 1.2f, 1f, 1f);
            }
            // A bow is released when a shot is fired, or for another player when the string stops being drawn.
            if (striking && puppet.Grip.Grip != null)
            {
                if (own)
                {
                    if (puppet.Shots >= 0 && player.Shots != puppet.Shots) puppet.Grip.Release(defs, GripClock);
                    puppet.Shots = player.Shots;
                }
                else if (puppet.WasDrawn > 0.15f && grip <= 0f) puppet.Grip.Release(defs, GripClock);
            }
            puppet.WasDrawn = grip;
            puppet.Windup = grip;
            // A hit that has just landed, thrown back along the way the blow came.
            if (puppet.Hurts >= 0 && hurts != puppet.Hurts)
            {
                // With no strength given, a hit is shown at power 8.
                int power = blow >= 0 ? blow : 8;
                var into = float.IsNaN(blowFrom) ? Vector3.zero
                    : Quaternion.Euler(0f, blowFrom, 0f) * Vector3.forward;
                if (blocked && puppet.Off != null && !puppet.OffOnBack)
                {
                    // A blow caught on a held shield flinches less.
                    puppet.Flinch = 0.35f;
                    var at_ = puppet.Off.TransformPoint(ShieldOnArm) + into * 0.08f;
                    SparksHere().Burst(at_, into, power, Sparks.Kind.Blocked);
                    if (sounds) sounds.BlockAt(at_);
                }
                else
                {
                    puppet.Flinch = 1f;
                    puppet.FlashUntil = Time.time + FlashSeconds;
                    SparksHere().Burst(at + Vector3.up * 1.15f + into * 0.32f, into, power,
                        critical ? Sparks.Kind.Critical : Sparks.Kind.Hit);
                    // When the own hit landed this frame the hit sound was already played once in
                    // LateUpdate.
                    if (sounds && !own && !landedNow) sounds.HitAt(at + Vector3.up * 1.2f, power);
                }
            }
            puppet.Swings = swings;
            puppet.Hurts = hurts;
            puppet.Attack = Mathf.Min(1f, puppet.Attack + dt / SwingSeconds);
            puppet.Flinch = Mathf.Max(0f, puppet.Flinch - dt / FlinchSeconds);
            float left = puppet.FlashUntil - Time.time;
            puppet.Flashing = left > 0f;
            Light(puppet, puppet.Flashing
                ? Color.Lerp(Color.white, HurtRed, Mathf.Clamp01(left / FlashSeconds * 1.5f))
                : Color.white);
            // Starting to draw a bow plays the draw sound once.
            if (sounds && !own && draw > 0f && puppet.Drawn <= 0f) sounds.PlayAt("draw", at + Vector3.up * 1.4f, 0.8f, 1f);
            puppet.Raised = Mathf.MoveTowards(puppet.Raised, draw > 0f ? 1f : 0f, dt / 0.15f);
            puppet.Drawn = draw;
            puppet.Eat = Mathf.MoveTowards(puppet.Eat, chewing ? 1f : 0f, dt / 0.15f);
            puppet.Crunch -= dt;
            if (chewing && puppet.Crunch <= 0f)
            {
                puppet.Crunch = 0.4f;
                if (sounds && !own) sounds.PlayAt("eat", at + Vector3.up * 1.5f, 0.8f, 1f);
            }
        }

        private void LateUpdate()
        {
            if (game == null || !game.Playing) return;
            var client = game.Client;
            // Kept above zero as several rates divide by dt.
            float dt = Mathf.Max(Time.unscaledDeltaTime, 0.0001f);
            client.AdvanceRender(Time.unscaledDeltaTime);

            // A change in the landed count means the own hit struck; the first frame only records
            // it.
            landedNow = landedSeen >= 0 && client.Landed != landedSeen;
            if (landedNow && sounds) sounds.Hit(Weapons.Eighths(client.AttackStrength));
            landedSeen = client.Landed;
            // A blow on the own body caught by its shield.
            if (ownBlowsSeen >= 0 && client.Blows != ownBlowsSeen && client.BlowBlocked && sounds) sounds.Block();
            ownBlowsSeen = client.Blows;

            System.Numerics.Vector3 pos = default;
            float yaw = 0f, pitch = 0f;
            bool grounded = false, sneak = false;
            int under = 0;
            float speedUp = 0f;
            foreach (byte id in client.Others.Keys)
            {
                if (!client.SampleOther(id, out pos, out yaw, out pitch, out grounded, out sneak)) continue;
                // A new player takes the look assigned to its id, or the plain material when no
                // skins are given.
                if (!others.TryGetValue(id, out var puppet)) others[id] = puppet = Make(skins ? skins.LookOf(id) : "", "Player " + (id + 1));
                Dress(puppet, client, id);
                var at = SceneOrigin.OfBlocks(pos.X, pos.Y, pos.Z);
                var speed = puppet.Placed ? at - puppet.Last : Vector3.zero;
                // A lift carries a body standing on it: its movement is not the body's own.
                if (client.OtherOnPlatform(id, out under, out speedUp))
                {
                    var shown = client.PlatformShown(under);
                    var shift = new Vector3(shown.X, shown.Y, shown.Z);
                    // The lift's own movement since last frame is taken off the body's, counted
                    // only once the same lift carried it the frame before.
                    if (puppet.CarriedBy == under) speed -= (shift - puppet.CarrierWas) * speedUp;
                    puppet.CarriedBy = under;
                    puppet.CarrierWas = shift;
                }
                else puppet.CarriedBy = -1;
                // A move of more than 3 blocks a frame is a teleport, shown as standing still.
                if (speed.sqrMagnitude > 9f) speed = Vector3.zero; // a body that just appeared somewhere else did not walk there
                puppet.Last = at;
                puppet.Placed = true;
                bool onGrip = grounded && sneak;
                puppet.NameHeight = Mathf.Lerp(puppet.NameHeight, onGrip ? NameCrouched : NameStanding, 1f - Mathf.Exp(-14f * dt));
                var rival = client.Others[id];
                // Draw arrives in fifteenths.
                float draw = rival.Draw / 15f;
                var rivalShown = Shown(client.Defs, client.Defs.Item(rival.Item));
                float ease = rivalShown != null && (rivalShown.Kind == ItemKind.Bow || rivalShown.Draws)
                    ? 1000f / Mathf.Max(100, rivalShown.DrawMs) : 1f;
                // Between the received steps, the shown draw eases forward no further than one
                // step behind, at the item's draw rate; a draw at 0 or 1 is shown at once.
                puppet.ShownDraw = draw <= 0f || draw >= 1f
                    ? draw : Mathf.Clamp(Mathf.MoveTowards(puppet.ShownDraw, draw, ease * RunStep * dt),
                        draw - 1f / 15f, draw);
                Shield(puppet, rival.OffHand, rival.Guarding,
                    client.Defs.Item(rival.Item) is var held && held != null && held.Kind == ItemKind.Bow, dt);
                Fight(puppet, at, rival.Item, rival.Swings, rival.Hurts, puppet.ShownDraw, dt, false,
                    rival.Struck ? rival.Attack : -1, rival.Hurt ? rival.HurtStrength : -1,
                    rival.Hurt && rival.HurtFrom >= 0 ? rival.HurtFrom * 360f / 64f : float.NaN,
                    rival.Hurt && rival.HurtCritical, rival.Hurt && rival.HurtBlocked);
                bool mounted = rival.Mount != 0;
                // Mounted, the yaw the server sends in 4096ths is the look, while the sampled yaw
                // is passed as the seat's way.
                Show(puppet, at, mounted ? rival.Yaw * 360f / 4096f : yaw, pitch,
                    speed / dt, grounded, onGrip, puppet.ShownDraw, dt,
                    rival.Swimming, puppet.Windup, mounted, Astride(client, rival.Mount, rival.Seat),
                    rival.Flying, new Vector3(pos.X, pos.Y, pos.Z), rival.Item,
                    PlayerLooks.Entry(client, id)?.Conditions ?? 0,
                    mounted ? yaw : float.NaN);
                // After posing, so the seat's placement is laid over where Show put the root.
                if (rival.Mount != 0) OnPosedSeat(puppet, rival.Mount, rival.Seat);
                Wear(puppet, rival.Worn, rival.Equipped);
                Scarf(puppet, TeamOf(client, id));

                speed.y = 0f;
                if (grounded) puppet.Walked += speed.magnitude;
                // A step sound about every 2.1 blocks walked on the ground.
                if (puppet.Walked >= 2.1f)
                {
                    puppet.Walked = 0f;
                    if (sounds) sounds.StepAt(at, client.World);
                }
            }

            gone.Clear();
            // Gathered first because others cannot be changed while it is being enumerated.
            foreach (byte id in others.Keys) if (!client.Others.ContainsKey(id)) gone.Add(id);
            foreach (byte id in gone)
            {
                Forget(others[id]);
                others.Remove(id);
            }
            // Bodies placed where nobody owns them; one removed since it was placed is let go of.
            for (int i = standing.Count - 1; i >= 0; i--)
            {
                var puppet = standing[i];
                if (!puppet.Root) { standing.RemoveAt(i); continue; }
                PoseStanding(puppet);
                Light(puppet, Color.white);
            }

            var self = client.State;
            // The own head eases between standing and crouched.
            ownHead = Mathf.Lerp(ownHead, self.Sneaking && self.Motion.Grounded ? 1.65625f : 1.75f, 1f - Mathf.Exp(-14f * dt));
            if (own == null) own = Make(skins ? skins.LookOf(client.Id) : "", "Own body");
            bool show = (player.ThirdPerson || Settings.FirstPersonBody) && !client.State.Out;
            if (own.Root.gameObject.activeSelf != show) own.Root.gameObject.SetActive(show);
            // While the own body is hidden, counts are kept current so showing it again plays no
            // old swing or hit, and its parts are restored as not under the eye.
            if (!show) { own.Swings = player.Swings; own.Hurts = client.Hurts; own.BodyYaw = float.NaN; UnderTheEye(own, false, 0f, 0f, 0f); return; }
            Dress(own, client, client.Id);
            var motion = client.State.Motion;
            var ownSpeed = new Vector3(Fix.ToFloat(motion.VX), Fix.ToFloat(motion.VY), Fix.ToFloat(motion.VZ));
            var kept = client.State;
            byte active = kept.Hotbar != null ? kept.Hotbar.Item(kept.Held) : (byte)0;
            int attack = own.Grip.Grip?.AttackIndex(client.AttackRow) ?? 0;
            Shield(own, kept.OffHand, kept.Guarding,
                client.Defs.Item(active) is var heldItem && heldItem != null && heldItem.Kind == ItemKind.Bow, dt);

            Fight(own, player.Feet, active, player.Swings, client.Hurts,
                player.Draw > 0f ? player.Draw : player.Windup, dt, true, attack, client.BlowStrength,
                client.BlowFrom >= 0 ? client.BlowFrom * 360f / 64f : float.NaN, client.BlowCritical, client.BlowBlocked);
            MotionState seatMotion = default;
            ushort seatYaw = 0;
            float ownY = kept.Ride.Riding && client.SeatOn(kept.Ride.Mount, kept.Ride.Seat, out seatMotion, out seatYaw)
                ? seatYaw * 360f / 4096f : float.NaN;
            Show(own, player.Feet, player.Yaw, kept.Pitch * 360f / 4096f, ownSpeed,
                motion.Grounded, kept.Sneaking && motion.Grounded, player.Draw, dt,
                motion.Swimming, own.Windup, kept.Ride.Riding,
                Astride(client, kept.Ride.Mount, kept.Ride.Seat), motion.Flying,
                new Vector3(Fix.ToFloat(motion.X), Fix.ToFloat(motion.Y), Fix.ToFloat(motion.Z)), active,
                PlayerLooks.Entry(client, client.Id)?.Conditions ?? 0, ownY);
            if (kept.Ride.Riding) OnPosedSeat(own, kept.Ride.Mount, kept.Ride.Seat);
            Wear(own, kept.Worn, WornDrawn.Boxes(kept.Equipped));
            Scarf(own, TeamOf(client, client.Id));
            // Must run last, once the body has been posed and placed, so the head is laid on the
            // eye from the final pose.
            UnderTheEye(own, !player.ThirdPerson, kept.Pitch * 360f / 4096f, player.Yaw,
                Fix.ToFloat(client.Defs.Tuning.EyeHeight));
        }

        /// <summary>Whether the own body is being drawn around the first-person eye.</summary>
        public bool OwnUnderEye { get; private set; }

        /// <summary>How many of the own body's parts are hidden right now.</summary>
        public int OwnHiddenParts => shadowOnly.Count + switchedOff.Count;
        private readonly List<Renderer> ownParts = new List<Renderer>();
        private readonly HashSet<Renderer> shadowOnly = new HashSet<Renderer>();
        private readonly HashSet<Renderer> switchedOff = new HashSet<Renderer>();

        private void UnderTheEye(Puppet puppet, bool firstPerson, float pitch, float yaw, float eyeHeight)
        {
            var camera = Camera.main ? Camera.main.transform : null;
            var body = puppet.Body;
            var root = puppet.Root;
            float sink = eyeHeight - 1.25f;
            // Only while the own head is within a block of the camera is the body drawn about the
            // eye.
            bool under = firstPerson && camera && root
                && (camera.position - (body.Head.position + root.up * sink)).sqrMagnitude < 1f;
            if (under)
            {
                // Looking down, the body is drawn a little back so the eye does not look into it.
                float drop = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(-pitch / 70f));
                var tilt = Quaternion.Euler(0f, yaw, 0f) * Vector3.back
                    * (0.22f * drop * Mathf.Max(0f, root.up.y));
                // The whole body moves so its head is on the eye.
                root.position += camera.position - root.up * sink - body.Head.position + tilt;
            }
            OwnUnderEye = under;
            if (!root) return;
            root.GetComponentsInChildren(true, ownParts);
            foreach (var part in ownParts)
            {
                var piece = part.transform;
                // The head, the arms and whatever comes right up to the eye are hidden but still cast their shadow;
                // a part that casts none is switched off, and put back as it was once the eye leaves.
                bool hide = under && (piece.IsChildOf(body.Head) || piece.IsChildOf(body.ArmRight)
                    || piece.IsChildOf(body.ArmLeft) || part.bounds.SqrDistance(camera.position) < 0.0484f);
                if (hide)
                {
                    // Each hidden part is recorded once, so restoring gives back exactly the state
                    // it had.
                    if (!shadowOnly.Contains(part) && !switchedOff.Contains(part))
                    {
                        if (part.shadowCastingMode == ShadowCastingMode.Off) { part.enabled = false; switchedOff.Add(part); }
                        else { part.shadowCastingMode = ShadowCastingMode.ShadowsOnly; shadowOnly.Add(part); }
                    }
                }
                else if (shadowOnly.Remove(part)) part.shadowCastingMode = ShadowCastingMode.On;
                else if (switchedOff.Remove(part)) part.enabled = true;
            }
            // A part destroyed while it was hidden is taken out of both.
            shadowOnly.RemoveWhere(r => !r);
            switchedOff.RemoveWhere(r => !r);
        }

        private AnimalsView animalsView;
        private AnimalsView Animals() => animalsView ? animalsView
            : animalsView = FindFirstObjectByType<AnimalsView>();

        /// <summary>
        /// A body sitting on an animal is carried where the drawn animal has its seat, rather than
        /// wherever the server says the player is.
        /// </summary>
        private void OnPosedSeat(Puppet puppet, ushort mount, byte seat)
        {
            var body = Animals() ? animalsView.BodyOf(mount) : null;
            if (body == null || !body.SeatDrawn(seat, out var holds, out var from, out var turn)) return;
            // The seat's turn, given in the animal's frame, is brought into the world's.
            var moved = body.Root.rotation * turn * Quaternion.Inverse(body.Root.rotation);
            var root = puppet.Root;
            // Moved onto the drawn seat, then turned about it.
            var drawn = root.position + (holds - from);
            // The body is moved by the seat's offset, then turned about the seat's point.
            root.SetPositionAndRotation(holds + moved * (drawn - holds), moved * root.rotation);
        }

        /// <summary>
        /// Whether a body sitting on a seat rides astride it, from the mount's own figure: only a seat whose pose is
        /// sidesaddle is ridden otherwise, and anything unknown reads as astride.
        /// </summary>
        private static bool Astride(GameClient client, ushort mount, byte seat)
        {
            if (mount == 0 || client.Defs == null || !client.Animals.TryGetValue(mount, out var animal)) return true;
            int kind = animal.State.Kind;
            if (kind < 0 || kind >= client.Defs.Animals.Count) return true;
            int at = client.Defs.Animals[kind].Figure;
            var figure = at >= 0 && at < client.Defs.Figures.Count ? client.Defs.Figures[at] : null;
            // A seat past the figure's list, or an unknown animal or figure, counts as astride.
            return figure == null || seat >= figure.Seats.Count || figure.Seats[seat].Pose != SeatPose.Sit;
        }

        public void Clear()
        {
            foreach (var p in others.Values) Forget(p);
            others.Clear();
            foreach (var p in standing) Forget(p);
            standing.Clear();
            if (own != null) Forget(own);
            own = null;
            // Reset so the next frame records the counts without playing sounds.
            landedSeen = ownBlowsSeen = -1;
        }

        private void Forget(Puppet puppet)
        {
            if (puppet.Root) Destroy(puppet.Root.gameObject);
        }

        public bool FlashingNow(byte id)
        {
            return others.TryGetValue(id, out var p) && p.Flashing;
        }

        /// <summary>The boxes a remote player's puppet is posed from.</summary>
        public BoxBody BodyOf(byte id)
        {
            return others.TryGetValue(id, out var p) ? p.Body : null;
        }

        /// <summary>The boxes the own body is posed from.</summary>
        public BoxBody OwnBody => own?.Body;

        /// <summary>What a player is holding, where their puppet is being drawn.</summary>
        public Transform HeldBy(byte id)
        {
            return others.TryGetValue(id, out var p) ? p.Held : null;
        }

        /// <summary>
        /// A body put somewhere with nobody behind it, posed by the same machinery as a player's body:
        /// see <see cref="PoseStanding"/>.
        /// </summary>
        public Transform Standing(string look, string label) => Standing(look, label, 0);

        /// <summary>
        /// As <see cref="Standing(string, string)"/>, but holding an item in a hand.
        /// </summary>
        public Transform Standing(string look, string label, byte holds)
        {
            var p = Make(look, label);
            // Standing bodies breathe at a random phase rather than one from their label.
            p.Breath = Random.value * 10f;
            p.Keeps = holds;
            standing.Add(p);
            return p.Root;
        }

        /// <summary>Poses a standing body: at rest, holding what it keeps.</summary>
        private void PoseStanding(Puppet keeper)
        {
            var defs = game.Client.Defs;
            var held = keeper.Keeps != 0 ? defs.Item(keeper.Keeps) : null;
            // Hold returns at once while the same item is kept, so this is cheap each frame.
            if (held != null) Hold(keeper, keeper.Keeps);
            keeper.Grip.Hold(held, GripPlay.GripOf(held, defs), GripClock);
            bool aloft = held != null && keeper.Grip.Build(defs, GripClock, 0f, 0f);
            keeper.Body.Pose(new BoxPose
            {
                Attack = 1f,
                Time = Time.time + keeper.Breath,
                Written = aloft ? keeper.Grip.Pose : null,
            });
            // A held item rides the pose's own turn for the hand it is in, see OnGrip.
            if (keeper.OnGrip && keeper.Held) OnGrip(keeper.Held, aloft ? keeper.Grip.Pose : null, keeper.Grip.Pose.Held);
        }

        /// <summary>What a standing body holds, by its place among the standing bodies.</summary>
        public Transform HeldByStanding(int index)
        {
            return index >= 0 && index < standing.Count ? standing[index].Held : null;
        }

        /// <summary>
        /// The top of a remote player's head, in the game's own blocks, and which way the body faces.
        /// </summary>
        public bool HeadTop(byte id, out Vector3 top, out float yaw)
        {
            top = default; yaw = 0;
            if (!others.TryGetValue(id, out var p) || !p.Placed) return false;
            top = p.Root.position + Vector3.up * (p.NameHeight - NameAbove);
            yaw = p.Root.eulerAngles.y;
            return true;
        }

        /// <summary>The own head's height and which way it faces, from the feet when no body of its own is drawn.</summary>
        public void OwnHeadTop(out Vector3 top, out float yaw)
        {
            bool drawn = own != null && own.Root && own.Root.gameObject.activeSelf;
            top = (drawn ? own.Root.position : player.Feet) + Vector3.up * ownHead;
            yaw = drawn ? own.Root.eulerAngles.y : player.Yaw;
        }

        /// <summary>
        /// Where one remote player's name should be drawn, in the game's own blocks: above the head, eased between
        /// standing and crouched.
        /// </summary>
        public bool NameSpot(byte id, out Vector3 spot)
        {
            spot = default;
            if (!others.TryGetValue(id, out var p) || !p.Placed) return false;
            spot = p.Root.position + Vector3.up * p.NameHeight;
            return true;
        }

        // ──────────────────────────────────────────────────────────────────
        // A shield, in the hand that is not working.

        /// <summary>How long it takes to raise a shield, in seconds.</summary>
        public const float RaiseSeconds = 0.12f;

        /// <summary>The size of a block held in the hand.</summary>
        public const float BlockInHand = 0.26f;

        /// <summary>The size of a small thing held in the hand, such as food.</summary>
        public const float SmallInHand = 0.3f;

        /// <summary>The size of any other picture held in one hand.</summary>
        public const float HeldInHand = 0.95f;

        /// <summary>The size of a gripped weapon or tool.</summary>
        public const float WeaponInHand = 1f;

        public const float NearHide = 0.22f;

        public const float SetBack = 0.22f;

        private const float EyeAway = 1f;

        public void SwingArm(byte id)
        {
            Puppet puppet;
            if (game != null && game.Client != null && id == game.Client.Id) puppet = own;
            else if (!others.TryGetValue(id, out puppet)) return;
            // A swing is started only when none is playing, so repeated calls during a swing do
            // not restart it.
            if (puppet != null && puppet.Attack >= 1f && puppet.Grip.Playing < 0) puppet.Attack = 0f;
        }
    }
}
