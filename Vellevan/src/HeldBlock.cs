using Vellevan.Core;
using Vellevan.Net;
using UnityEngine;

namespace Vellevan
{
    // Held in the player's right hand, seen from a small camera that looks out
    // through it, over whatever they are holding: first person only.
    //
    // Behind the player's view, the bodies and the world share one depth
    // buffer, so a thing held in front of the camera has to be drawn at
    // another depth: the camera renders it into its own buffer, reaching its
    // edges out past the screen's, then lays that picture up over the view.
    // The world buffer meets its face first on anything in between, so the
    // body stays where it is in the world and the frame's edges are never cut,
    // at any depth you look.
    [DefaultExecutionOrder(100)]
    public sealed class HeldBlock : MonoBehaviour
    {
        public Game game;
        public PlayerView player;

        [Tooltip("The level's pictures as things: what is in the hand is the picture its item names.")]
        public PictureModels models;
        [Tooltip("The characters' skins: an empty hand is the player's own arm in theirs.")]
        public Skins skins;
        [Tooltip("Where the shoulder of an empty hand's arm is, in the camera's space, and how big the arm is drawn.")]
        public Vector3 armRest = new Vector3(0.6f, -0.58f, 0.36f);
        public float armSize = 0.8f;
        [Tooltip("Where a block rests, in the camera's space, and how big it is.")]
        public Vector3 rest = new Vector3(0.4f, -0.32f, 0.66f);
        public float size = 0.2f;
        [Tooltip("Seconds one swing of a block takes.")]
        public float swingTime = 0.24f;
        [Tooltip("Where an item's grip rests, in the camera's space, and how big items are drawn (their models are life size).")]
        public Vector3 itemRest = new Vector3(0.36f, -0.38f, 0.6f);
        public float itemSize = 0.37f;
        public float bowSize = 0.32f;
        [Tooltip("Seconds a sword's slash takes (a quarter of a second, as Minecraft's), and a bow's rising to the eye.")]
        public float slashTime = 0.25f, raiseTime = 0.14f;

        // How far along the bow the nocked arrow sits before it is drawn.
        public const float ArrowLength = 0.8f;

        Transform block, lens, holder, item, bowString, nocked;
        // The empty hand's arm (its own parts store nothing, so one mesh, drawn
        // once, serves the batching of every arm).
        Transform arm;
        MeshRenderer armShown;
        Mesh armMesh;
        int armClicksSeen;
        float punch = 1;
        MaterialPropertyBlock armBlock;
        Color armMarked = Color.clear;

        // The lens is placed and scaled to match the camera's field of view:
        // its far plane then lies beyond the player's arms, and everything from
        // there to its edges is drawn into its buffer.
        Camera eye;

        // An instance no picture shares, drawn in the world's own lit shader
        // (Shaders/Held) with its batches' materials in each of its faces.
        Mesh mesh;
        MeshRenderer shown;
        int shownBlock = -1, placedSeen, swingsSeen;
        float swing = 1;
        // Mutable: a reload reads the new one's meshes as this one's materials.
        LevelArt shownArt;
        // What the held look is right now (null while a block is shown).
        string shownLook;
        float slash = 1, toss = 1, lift = 1;
        float raised;
        Vector3 sway;
        Vector3 stringRest;

        // A thing is held life size against a sword (which paints as long as a
        // block is tall); the small ones are drawn about half that.
        [Tooltip("How big things thrown, used and eaten are drawn in the hand, against a sword's size (their models are about half a metre).")]
        public float smallSize = 0.62f;

        // Eating chews (a bite every tick) and drinking empties the bottle over
        // the rest of the drink: how open the mouth is.
        float mouth;
        int throwsSeen, usesSeen;

        // The wielded piece is placed by a rig, as the body's and the arms' are,
        // with a screen's content and kind's design (a grip's in Grip.cs).
        readonly GripPlay grip = new GripPlay();

        // The game's own time that this view's placement is driven along (its
        // menu, when it is one; the game's, otherwise), and the unscaled moment
        // before which it stands still (a hit-stop: a blow at its instant,
        // showing its reach without its impact, while the world's view stands
        // too).
        public float? ViewAt;
        float viewTime, stopUntil;
        public float ViewTime => viewTime;
        public int Meshed { get; private set; }
        public LevelArt MeshedFrom => shownArt;
        /// <summary>Whether a held block is drawn now.</summary>
        public bool BlockShown => shown && shown.enabled;
        /// <summary>Whether the player's own empty-hand arm is drawn now.</summary>
        public bool ArmShown => armShown && armShown.enabled;
        [Tooltip("Seconds the player's own view stands still as their blow lands (a hit-stop), and how far a weapon still recovering is held lower, in metres.")]
        public float hitStop = 0.06f, recoverDrop = 0.07f;
        int feltSeen;
        int gripSwingsSeen, gripShotsSeen;
        /// <summary>A hit-stops this player's view has stood: each time a blow
        /// landed on them, whether it met a guard (and the shield's view took
        /// its knock with it) or passed (and their own view did).</summary>
        public int Stops { get; private set; }
        /// <summary>Whether this player's view is holding still at this moment.
        /// Stood through the start of each blow, not only those that land: the
        /// strike is when their own arm moves and its reach is shown, which is
        /// what there is to read against (their own action, not a thing
        /// happening to them).</summary>
        public bool Stopped => Time.unscaledTime < stopUntil;

        // The left hand: a bow pulls with both.
        Transform leftSide, leftArm;
        MeshRenderer leftShown;
        // The shield held on the player's own view: its picture (the same one
        // the wielders see on their arm), raised behind the empty hand and held
        // out with a bow's draw.
        Transform shieldHolder, shield;
        string shieldLook;
        float shieldRaise;
        [Tooltip("Where a shield's middle rests, in the camera's space, and how big it is drawn against its picture's size.")]
        public Vector3 shieldRest = new Vector3(-0.47f, -0.47f, 0.66f);
        public float shieldSize = 0.62f;
        readonly GripPlay shieldGrip = new GripPlay();
        int shieldBlowsSeen = -1;
        /// <summary>Whether a shield is shown over the view now.</summary>
        public bool ShieldShown => shield && shield.gameObject.activeInHierarchy;
        /// <summary>How far the shield is raised to the guard (0 down .. 1 up).</summary>
        public float ShieldRaised => shieldRaise;
        /// <summary>The transform the shield is held at (its place in the view's
        /// space): for pointing at a thing the player's aim meets, from here
        /// rather than the shield's far-off picture.</summary>
        public Transform Shield => shieldHolder;
        /// <summary>The wielded piece's play (for telling which of its cycles it
        /// is in, where a menu ties a thing to one).</summary>
        public GripPlay Grip => grip;
        public bool LeftArmShown => leftShown && leftShown.enabled;

        float CooldownSeconds(ItemDef w)
        {
            // A bow's wait is not turned into seconds here; zero tells the rig there is no
            // cooldown to show.
            if (w == null || w.Kind == ItemKind.Bow) return 0; // a bow waits its own time out
            // The cooldown is counted in ticks, then divided by the tick rate: 10 ticks at a rate
            // of 20 is half a second.
            return (float)Weapons.Ticks(w.CooldownMs, game.Client.TickRate, game.Client.State.AttackSpeed)
                 / game.Client.TickRate;
        }

        void Start()
        {
            eye = GetComponent<Camera>();

            // The camera's own frame: like the screen's arms and reticle, this
            // camera's drawing stands off it, sized to its clip planes alone.
            lens = new GameObject("Held block lens").transform;
            lens.SetParent(transform, false);

            var shell = new GameObject("Held block");
            block = shell.transform;
            block.SetParent(lens, false);
            mesh = new Mesh { name = "Held block" };
            shell.AddComponent<MeshFilter>().sharedMesh = mesh;
            shown = shell.AddComponent<MeshRenderer>();
            shown.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            shown.receiveShadows = false;
            shown.enabled = false;
            // It is lit as the world is (Shaders/Held): the lamps at its hand,
            // and the sun where its face meets the daylight, as any face would.
            var own = shell.AddComponent<LampLit>();
            own.game = game;
            own.property = "_LampAdd";
            own.at = transform;

            // A thing held carries its model under a small frame, turned as the
            // hand sets it.
            holder = new GameObject("Held item").transform;
            holder.SetParent(lens, false);
        }

        // What is shown, each frame: a held block while the hand carries one; a
        // flat sprite of what the item in hand shows while it carries one that
        // shows something; and the player's own arm (held to be used or thrown)
        // over a character's view: their own model would cover it.
        void LateUpdate()
        {
            // The placement is driven along the game's own time, which only the
            // game's clock ticks (so a menu over the scene stands the mid-air
            // motions still, as its other effects do); the unscaled counters
            // below keep the client's own clipping (its blows and uses).
            bool playing = game != null && game.Playing && player != null
                && !player.ThirdPerson && !game.Client.State.Out;
            // Each blow that lands on this player (whoever's it is, one their
            // own guard met or one a weapon reached them with) stands their view
            // still at its instant, from there to its end: the blow's reach is
            // what the wielder watches, and what the guard's hold is judged on.
            if (player != null && player.Felt != feltSeen)
            {
                feltSeen = player.Felt;
                stopUntil = Time.unscaledTime + hitStop;
                Stops++;
            }
            // The view clock advances on unscaled time, so a paused game scale does not stop it,
            // but it does not move while a hit-stop lasts; the stopped span is skipped, not caught
            // up later.
            if (Time.unscaledTime >= stopUntil) viewTime += Time.unscaledDeltaTime;
            // A set ViewAt overrides the clock after the hit-stop step, so a scrubbed view shows
            // exactly the time given, whatever a stop would have held.
            if (ViewAt != null) viewTime = ViewAt.Value;
            // The shield is shown whether or not an item in hand has a look of
            // its own to share the arm with.
            ShowShield(playing);

            ItemDef held = playing ? player.HeldItem : null;
            // Blocks are never looked up as pictures, and without a models set no item has a look,
            // so everything falls back to a block or the bare arm.
            string look = held != null && held.Kind != ItemKind.Block && models ? held.ShownLook : null;
            if (look != null && !models.Has(look)) look = null; // unshared item: a sword, a potion, etc.
            // A block is shown only when the item has no picture of its own, so a picture always
            // wins over a block.
            BlockDef place = playing && look == null ? player.HeldBlock : null;
            if (shown.enabled != (place != null)) shown.enabled = place != null;
            ShowItem(look, held);

            // A character shows no arms of their own: their hand, naked, is
            // their arm in their skin instead (alongside anything shown above,
            // which it does not cover: it belongs to the hand).
            bool bare = playing && place == null && look == null && skins;
            if (armShown && armShown.enabled != bare) armShown.enabled = bare;
            if (leftShown && !bare && leftShown.enabled) leftShown.enabled = false;
            // With nothing to draw the rest is skipped, so the lens, sway and poses keep their
            // last values until something is held again.
            if (place == null && look == null && !bare) return;

            // The lens spans out to the screen's edges at whatever distance its
            // drawings stand (their far plane), so nothing is cut off at any
            // depth, while everything in the world between them is covered by
            // the world's own buffer instead.
            float half = eye.fieldOfView * 0.5f * Mathf.Deg2Rad;
            // The vertical angle of the layer's own frame is 70 degrees, so its half is 35.
            // Scaling the lens by the ratio of tangents makes the layer fill the same screen as
            // the camera: at a 90 degree field of view, tan 45 / tan 35 is about 1.43, so the lens
            // is drawn 1.43 times wider and taller; at 70 degrees the scale is exactly 1.
            float deskHalf = 35f * Mathf.Deg2Rad; // the layer's own 70 degrees, vertical
            float scale = Mathf.Tan(half) / Mathf.Tan(deskHalf);
            // Only x and y are stretched; depth stays 1, so the held things keep their distance
            // from the camera and only their spread on the screen follows the field of view.
            lens.localScale = new Vector3(scale, scale, 1);

            // Motion on the screen: the player's own speed, in their own space,
            // drags the hand against it a little. Smoothed, so the beat of a
            // motive (the thrust of a vine pass) does not jitter the block.
            var mine = game.Client.State.Motion;
            Vector3 world = new Vector3(Fix.ToFloat(mine.VX), Fix.ToFloat(mine.VY), Fix.ToFloat(mine.VZ));
            Vector3 local = transform.InverseTransformDirection(world);
            // Speed is scaled by 0.006 and clamped to 0.05 below, so a speed of about 8.3 units a
            // second already drags the hand its full distance; faster motion adds no more sway.
            Vector3 drag = new Vector3(-local.x, -local.y, 0) * 0.006f;
            // The blend factor 1 - e^(-10 dt) makes the smoothing independent of frame rate: at 60
            // frames a second it is about 0.15 per frame, and the sway settles most of the way in
            // a tenth of a second.
            sway = Vector3.Lerp(sway, Vector3.ClampMagnitude(drag, 0.05f), 1 - Mathf.Exp(-10 * Time.unscaledDeltaTime));

            // Exactly one of block, item or arm is laid out each frame; the order here decides
            // which wins when more than one could apply.
            if (place != null) { ShowBlock(place); return; }
            if (look != null) { Pose(held); return; }

            // The empty hand: the arm its character is in, at the player's own
            // model's place for a hand (outstretched, in their view), banged
            // forward when they clip.
            ShowArm();
        }

        /// <summary>A hand with nothing in it, on a character: their own arm
        /// where their model's is, in their skin, banged forward when they
        /// clip.</summary>
        void ShowArm()
        {
            // The arm is built on first use, so a player who never empties a hand never makes its
            // mesh; its clicks are taken as seen then, so an old click does not fire a punch the
            // moment it appears.
            if (!arm)
            {
                var shell = new GameObject("Own arm");
                arm = shell.transform;
                arm.SetParent(lens, false);
                // A forearm and a hand, left bare (no sleeve, as a character is
                // clad entire): life size at the hand's place on their model,
                // straightened to point forward.
                armMesh = BoxBody.Box("Own arm", 2,
                    new Vector3(0, -3.5f, 0), false, 0);
                shell.AddComponent<MeshFilter>().sharedMesh = armMesh;
                armShown = shell.AddComponent<MeshRenderer>();
                armShown.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                armShown.receiveShadows = false;
                // Lit as the bodies are: the lamps at the player's own hand, and
                // the sun where its skin meets the daylight, as any body would.
                var own = shell.AddComponent<LampLit>();
                own.game = game;
                own.at = transform;
                armClicksSeen = player.Clicks;
            }
            Material skin = skins.Of(PlayerLooks.Look(game.Client, game.Client.Id, skins));
            if (armShown.sharedMaterial != skin) armShown.sharedMaterial = skin;
            // The mark, as on the bodies: a Trainer's hand in their school's
            // stripe, the shader's own tint over the one skin.
            Color mark = PlayerLooks.Mark(game.Client, game.Client.Id);
            // The property block is rewritten only when the mark changes, so an unchanged mark
            // costs nothing per frame.
            if (mark != armMarked)
            {
                armMarked = mark;
                if (armBlock == null) armBlock = new MaterialPropertyBlock();
                armShown.GetPropertyBlock(armBlock);
                // A clear mark is written as white with zero alpha, so the shader adds no tint;
                // any other mark is written fully opaque whatever its own alpha was.
                armBlock.SetColor(MarkId, mark.a <= 0
                    ? new Color(1, 1, 1, 0) : new Color(mark.r, mark.g, mark.b, 1));
                armShown.SetPropertyBlock(armBlock);
            }
            armShown.enabled = true;
            // A fight with nothing in the hand is still played by the shared rig
            // (its weapon the thing's own bare answer, its grip in the held
            // item's place, the body its own): the one way the wielded view is
            // drawn, wherever the hand is empty.
            Definitions defs = game.Client.Defs;
            ItemDef fist = defs.World.Punch ? Weapons.FistOf(ref game.Client.State, defs) : null;
            GripDef fistGrip = GripPlay.GripOf(fist, defs);
            // Holding null with the grip clears the rig, so an empty hand with no fist weapon
            // leaves no stale pose from an earlier weapon.
            grip.Hold(fistGrip != null ? fist : null, fistGrip, viewTime);
            if (fistGrip != null)
            {
                if (player.Swings != gripSwingsSeen)
                {
                    gripSwingsSeen = player.Swings;
                    grip.Strike(defs, fistGrip.AttackIndex(game.Client.AttackRow), viewTime, CooldownSeconds(fist));
                }
                // While the rig plays the fist, clicks are swallowed here, so switching back to
                // the plain arm does not replay a punch made under the rig.
                armClicksSeen = player.Clicks; // the rig strikes; not this arm's own

                // The punch value is still run while the rig plays, so breaking keeps its looping
                // bang on top of the rig's own pose.
                if (player.Breaking && punch >= 1) punch = 0;
                punch = Mathf.Min(1f, punch + Time.unscaledDeltaTime / swingTime);
                // Raising the phase to 0.6 before the sine reaches the peak early: the bang peaks
                // at about 31 percent of the swing, not halfway, and then decays more slowly.
                float wind = Mathf.Sin(Mathf.Pow(punch, 0.6f) * Mathf.PI);
                // The rig's hand, cast as a yarn and straightened to point to
                // what the player aims at, offset by the body's own turn and
                // pull to the right shoulder.
                var pose = grip.View(defs, viewTime, player.Windup);
                ArmAt(arm, pose.RightTurn, pose.RightShift, wind);
                // The second hand's arm when the rig holds a thing (or a block)
                // in it: the same skin under its own lag, riding that hand's
                // clip and the steeling of a block in it.
                ShowLeftArm(skin, pose.Left > 0.01f, pose.LeftTurn, pose.LeftShift);
                return;
            }
            // Swings are marked seen while no rig plays, so a later fist weapon does not strike at
            // once for swings made before it.
            gripSwingsSeen = player.Swings;
            if (leftShown) leftShown.enabled = false;
            // A new clip strikes: the hand banging forward, dipping as it goes
            // (hardest at the start), clearing when it is done.
            if (player.Clicks != armClicksSeen)
            {
                armClicksSeen = player.Clicks;
                punch = 0;
            }
            // Breaking (holding the clip down) loops the strike.
            if (player.Breaking && punch >= 1) punch = 0;
            punch = Mathf.Min(1f, punch + Time.unscaledDeltaTime / swingTime);
            float wind2 = Mathf.Sin(Mathf.Pow(punch, 0.6f) * Mathf.PI);
            arm.localPosition = armRest + sway + new Vector3(-0.16f, 0.06f, 0.16f) * wind2;
            arm.localRotation = Quaternion.Euler(-118 - 24 * wind2, -16 - 22 * wind2, 0)
                * Quaternion.Euler(0, 0, -12);
            arm.localScale = Vector3.one * armSize;
        }

        /// <summary>Lays one of the rig's hands out in the view: its placement
        /// (offset by a body's turn and pull), with its impetus, to the arm's
        /// fixed rear of the frame (holders riding the lens's stretch).</summary>
        void ArmAt(Transform a, Vector3 turn, Vector3 shift, float knock)
        {
            // The rig's shift is divided by 16, reading it in pixel units of a 16 to the block
            // model.
            a.localPosition = armRest + sway + shift / 16f + new Vector3(-0.16f, 0.06f, 0.16f) * knock;
            a.localRotation = GripPlay.Turned(turn) * Quaternion.Euler(-118 - 24 * knock, -16 - 22 * knock, 0)
                * Quaternion.Euler(0, 0, -12);
            a.localScale = Vector3.one * armSize;
        }

        /// <summary>The second hand's arm in the view (a bow drawn back across
        /// the body, a block steeled between them), hidden while unheld.</summary>
        void ShowLeftArm(Material skin, bool shown, Vector3 turn, Vector3 shift)
        {
            if (!leftSide)
            {
                leftSide = new GameObject("Own left side").transform;
                leftSide.SetParent(lens, false);
                // The left side mirrors the right by a negative x scale, so the same arm mesh and
                // ArmAt placement serve both hands.
                leftSide.localScale = new Vector3(-1, 1, 1);
                var shell = new GameObject("Own left arm");
                leftArm = shell.transform;
                leftArm.SetParent(leftSide, false);
                // The left arm reuses the right arm's mesh, so this must run only after ShowArm
                // has built it; OnDestroy frees that one mesh for both.
                shell.AddComponent<MeshFilter>().sharedMesh = armMesh;
                leftShown = shell.AddComponent<MeshRenderer>();
                leftShown.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                leftShown.receiveShadows = false;
                var own = shell.AddComponent<LampLit>();
                own.game = game;
                own.at = transform;
            }
            if (leftShown.sharedMaterial != skin) leftShown.sharedMaterial = skin;
            if (leftShown.enabled != shown) leftShown.enabled = shown;
            if (shown) ArmAt(leftArm, turn, shift, 0);
        }

        void ShowBlock(BlockDef def)
        {
            // Batched with the set when it exists: every face of a block's
            // picture then shares one material, and the chunk meshes that draw
            // those pictures are copies of this one (their face corners lifted
            // onto the other four sides).
            if (shownBlock != def.Id || shownArt != game.Art)
            {
                shownBlock = def.Id;
                shownArt = game.Art; // the set's live copies, auto-adopters included
                shown.sharedMaterials = game.worldView.DrawnFor(def); // live ids too
                ChunkMesher.Single(def, mesh, game.Art, game.Client?.Defs);
                Meshed++;
                // Starting at 0.55 lands past the swing's peak, so a new block appears already
                // settling instead of playing a full punch.
                swing = 0.55f; // snap in mid-swing (a new set, not a punch)
            }

            // Each placement restarts the swing from the beginning, even in the middle of the last
            // one.
            if (player.Placed != placedSeen) { placedSeen = player.Placed; swing = 0f; }
            // Breaking (holding the click down) loops the swing.
            if (player.Breaking && swing >= 1f) swing = 0;
            swing = Mathf.Min(1f, swing + Time.unscaledDeltaTime / swingTime);
            float wind = Mathf.Sin(Mathf.Pow(swing, 0.6f) * Mathf.PI);
            block.localPosition = rest + sway + new Vector3(-0.1f, -0.06f, 0.16f) * wind;
            block.localRotation = Quaternion.Euler(12 + 50 * wind, -32 - 14 * wind, 6);
            block.localScale = Vector3.one * size;
        }

        // Makes the model of what the hand shows whenever that changes: the
        // item's picture in its shape, with a nocked arrow on a bow.
        void ShowItem(string look, ItemDef held)
        {
            // Nothing is rebuilt while the look is unchanged, unless the look is set and its model
            // has been destroyed.
            if (look == shownLook && (look == null || item)) return;
            shownLook = look;
            if (item) Destroy(item.gameObject);
            item = null;
            bowString = nocked = null;
            if (look == null) return;
            // Things drunk, shared or eaten are held as a potion is; a bow as a
            // bow; anything else as its picture's slice.
            bool bottled = held.Kind == ItemKind.Use || held.Kind == ItemKind.Material
                || held.Kind == ItemKind.Charm || held.Kind == ItemKind.Food;
            PictureModels.Shape mount = held.Kind == ItemKind.Bow ? PictureModels.Shape.Bow
                : bottled ? PictureModels.Shape.Potion : PictureModels.Shape.Slice;
            var made = models.Make(look, holder, false, mount);
            // When the model fails the look is forgotten, so the next frame tries to make it
            // again.
            if (!made) { shownLook = null; return; }
            item = made.transform;
            // Bottled things are drawn at half size.
            if (bottled) item.localScale = Vector3.one * 0.5f;
            // A nocked arrow on the string (hidden until the bow is drawn past
            // its threshold): the bow's one shared shape, like the potion's.
            if (held.Kind == ItemKind.Bow)
            {
                var nock = models.Make("arrow", item, false, PictureModels.Shape.Arrow);
                if (nock) { nocked = nock.transform; nock.SetActive(false); }
            }
            // All action counters are taken as seen on a change of item, so actions made with the
            // last item do not play on the new one.
            swingsSeen = gripSwingsSeen = player.Swings;
            gripShotsSeen = player.Shots;
            throwsSeen = player.Throws; usesSeen = player.Uses;
            toss = lift = 1; slash = 1; raised = 0;
            swing = 0.55f; // snap in mid-swing, like a new set
        }

        /// <summary>Height (metres) the held thing is dropped while its weapon is
        /// still held on to and not ready to strike again.</summary>
        public float Lowered { get; private set; }

        /// <summary>Where an item's grip is and how it is turned as it rests in the
        /// hand, and the pose of a clip: a sword's slash, a bow's draw as it rises
        /// to the eye along its stave's own line, a banked thing flung sliding down
        /// and whirling end over end from the hand to the left, a potion lifted to
        /// the mouth, and the player's own clip a forward bang.</summary>
        void Pose(ItemDef held)
        {
            float dt = Time.unscaledDeltaTime;
            if (held.Kind == ItemKind.Use || held.Kind == ItemKind.Material
                || held.Kind == ItemKind.Charm || held.Kind == ItemKind.Food) { grip.Hold(null, null, viewTime); Small(held, dt); return; }
            holder.localScale = Vector3.one * (held.Kind == ItemKind.Bow ? bowSize : itemSize);
            grip.Hold(held.Grip != null ? held : null, held.Grip, viewTime);

            // A thing with a grip of its own (remade from its idea: its length
            // along the arm, its pivot where held, its angle from straight up):
            // its wielder quills and whirls it by its own time's clock, the
            // player's own swing (its held-item clip) banging it by each of its
            // strikes (sword or bow its one); a bow steadies on the eye as it is
            // drawn.
            if (held.Grip != null)
            {
                Gripped(held, game.Client.Defs, dt);
                return;
            }

            if (held.Kind == ItemKind.Bow)
            {
                // Everything charges as it is held: a pull, an inhale, a wind-up.
                float draw = player.Draw;
                // Raising eases at 1 / raiseTime per second, so with 0.14 a full rise takes 0.14
                // seconds either way.
                raised = Mathf.MoveTowards(raised, draw > 0 ? 1f : 0f, dt / raiseTime);
                float eased = Mathf.SmoothStep(0, 1, raised);
                holder.localPosition = Vector3.Lerp(itemRest + new Vector3(0, 0.04f, 0.06f),
                    new Vector3(0.08f, -0.09f, 0.58f), eased) + sway;
                holder.localRotation = Quaternion.Slerp(Quaternion.Euler(-10, -30, 28),
                    Quaternion.Euler(-3, -28, 16), eased);
                // The nocked arrow stands on its shaft's own foot (the nock's tip
                // at the assembly's zero, its head whittled away with the wood),
                // and slides back with the draw, so the bow's own line is what
                // the eye toward it is taken along.
                if (nocked)
                {
                    nocked.gameObject.SetActive(draw > 0.02f);
                    nocked.localPosition = new Vector3(0, 0,
                        ArrowLength * (1 - 0.55f * draw));
                    nocked.localRotation = Quaternion.identity;
                }
                return;
            }

            // A sword's swing a quarter of a second; the player's own clip a
            // little longer (its bang wants a visible ramp and decay).
            if (player.Swings != swingsSeen)
            {
                swingsSeen = player.Swings;
                slash = 0;
            }
            slash = Mathf.Min(1f, slash + dt / slashTime);
            // This tests swing, not slash: breaking loops the hand's bang while the slash runs
            // only on a new swing.
            if (player.Breaking && swing >= 1f) swing = 0;
            swing = Mathf.Min(1f, swing + dt / swingTime);

            // Drawing back by the hilt, then snapping forward, across flat.
            float turn = slash >= 1f ? 0 : slash < 0.22f ? Mathf.SmoothStep(0, 1, slash / 0.22f)
                : 1 - Mathf.SmoothStep(0, 1, (slash - 0.22f) / 0.3f);
            float snap = slash >= 1f || slash < 0.22f ? 0 : Mathf.Sin(Mathf.Clamp01((slash - 0.22f) / 0.78f) * Mathf.PI);
            float wind = Mathf.Sin(Mathf.Pow(swing, 0.6f) * Mathf.PI);
            float pitch = 32 - 28 * turn + 58 * snap;
            float tilt = 12 + 10 * turn + 28 * snap + 45 * wind;
            holder.localPosition = itemRest + sway + new Vector3(0.05f * turn - 0.24f * snap, 0.04f * turn + 0.07f * snap, 0.04f * snap)
                + new Vector3(-0.06f, -0.04f, 0.1f) * wind;
            holder.localRotation = Quaternion.Euler(tilt, 0, 0) * Quaternion.Euler(0, 0, pitch)
                * Quaternion.Euler(0, 90, 0);
        }

        /// <summary>Plays a thing with its own grip: its wielder's held-item clip
        /// banging it by each of its strikes (a sword's swing or a bow's shot),
        /// its weapon a whirling yarn on the rig, held either short of ready to
        /// draw (waiting the player's own recovery out) the thing hangs that bit
        /// lower; and a bow's nocked arrow slides back with the player's
        /// draw.</summary>
        void Gripped(ItemDef held, Definitions defs, float dt)
        {
            GripDef g = held.Grip;
            bool bow = held.Kind == ItemKind.Bow;
            if (player.Swings != gripSwingsSeen)
            {
                gripSwingsSeen = player.Swings;
                // A bow does not strike on a swing; its release is driven by Shots instead.
                if (!bow) grip.Strike(defs, g.AttackIndex(game.Client.AttackRow), viewTime, CooldownSeconds(held));
            }
            if (bow && player.Shots != gripShotsSeen)
            {
                gripShotsSeen = player.Shots;
                grip.Release(defs, viewTime);
            }

            // How far the thing is held down, a still breath (a weapon that
            // cannot yet strike again): from the player's own recovery, which
            // mirrors the game's ready time (the game's readiness during play,
            // the server's own echoed in a menu's scrub, the charge as the rest).
            float press = bow ? player.Draw : player.Windup;
            ViewPose pose = grip.View(defs, viewTime, press);
            float ready = player.Readiness(out bool locked, out bool exempt);
            // The drop applies only while locked and not exempt: a weapon 25 percent ready with a
            // 0.07 drop sits about 0.0525 lower, and at full readiness it sits at rest.
            float drop = locked && !exempt ? recoverDrop * (1 - Mathf.Clamp01(ready)) : 0;

            // The player's own clip adds the hand's bang forward, as the thing's
            // own wind; the rig's placement turns the thing's resting pose, its
            // grip (and a thrown thing's drop) carrying it.
            if (player.Breaking && swing >= 1f) swing = 0;
            swing = Mathf.Min(1f, swing + dt / swingTime);
            float blow = Mathf.Sin(Mathf.Pow(swing, 0.6f) * Mathf.PI);
            Vector3 restP = bow ? itemRest + new Vector3(0, 0.04f, 0.06f) : itemRest;
            Quaternion restQ = bow
                ? Quaternion.Euler(-10, -30, 28)
                : Quaternion.Euler(12, 0, 0) * Quaternion.Euler(0, 0, 32) * Quaternion.Euler(0, 90, 0);
            holder.localPosition = restP + sway + pose.HeldShift / 16f
                + new Vector3(0, -drop, 0)
                + new Vector3(-0.06f, -0.04f, 0.1f) * blow;
            holder.localRotation = GripPlay.Turned(pose.HeldTurn)
                * Quaternion.Euler(45 * blow, 0, 0) * restQ;

            // The nocked arrow shows while the bow is drawn and slides back
            // with the draw.
            if (bow && nocked)
            {
                nocked.gameObject.SetActive(press > 0.02f);
                nocked.localPosition = new Vector3(0, 0, ArrowLength * (1 - 0.55f * press));
                nocked.localRotation = Quaternion.identity;
            }
            Lowered = drop;
        }

        /// <summary>A banked thing or a potion in the hand: how it rests at its
        /// own place and turn (the hand on the left holding a rock, the hand on
        /// the right the bottle by its neck), its current action's clock (a rock
        /// flung down, around and clear; a potion lifted, tilted back and lowered
        /// again as its bar empties), and its picture (which the kind passes as
        /// it runs, as it should not only after: a potion's bar draining is its
        /// use's clock too).</summary>
        void Small(ItemDef held, float dt)
        {
            holder.localScale = Vector3.one * itemSize * smallSize;
            // Tossing takes 0.32 seconds and lifting 0.45, each restarting on a new throw or use.
            if (player.Throws != throwsSeen) { throwsSeen = player.Throws; toss = 0; }
            if (player.Uses != usesSeen) { usesSeen = player.Uses; lift = 0; }
            toss = Mathf.Min(1f, toss + dt / 0.32f);
            lift = Mathf.Min(1f, lift + dt / 0.45f);
            // How far the mouth is open: a bite every tick while eating (the
            // item's own grip), the bottle's neck met to the lip while drinking.
            mouth = Mathf.MoveTowards(mouth, player.Eating ? 1f : 0f, dt / 0.18f);
            float eased = Mathf.SmoothStep(0, 1, mouth);
            // The first 35 percent of a toss rears the hand back; the rest clears it downwards.
            float rear = toss < 0.35f ? Mathf.Sin(toss / 0.35f * Mathf.PI / 2) : 0;
            float clear = toss < 0.35f ? 0 : 1 - Mathf.SmoothStep(0, 1, (toss - 0.35f) / 0.65f);
            float lifting = Mathf.Sin(Mathf.Clamp01(lift) * Mathf.PI);
            // Chewing shakes the hand gently, a bite to the tick.
            float bob = player.Eating ? Mathf.Abs(Mathf.Sin(Time.unscaledTime * 10)) : 0;
            Vector3 rest = itemRest + new Vector3(-0.02f, 0.15f, 0f);
            Vector3 raised = new Vector3(0.05f, -0.17f, 0.45f) + new Vector3(0, 0.025f * bob, 0);
            holder.localPosition = Vector3.Lerp(rest, raised, eased) + sway
                + new Vector3(-0.12f, 0.16f, 0.35f) * rear
                + new Vector3(0, -0.22f, 0) * clear * (1 - rear * 0.5f)
                + new Vector3(0, 0.08f, 0.02f) * lifting;
            holder.localRotation = Quaternion.Euler(-15 - 40 * rear + 20 * eased, -20 + 120 * lifting, 10 - 25 * eased);
            // The item is hidden from 12 to 30 percent of a toss, while it is leaving the hand.
            if (item) item.gameObject.SetActive(toss >= 0.3f || toss < 0.12f);
        }

        // The shield in the other hand: its picture raised behind the empty
        // hand while its wielder guards, bowed when it meets a blow (the same
        // FIFO edge the avatars' shields flinch by, the damage's own mark at
        // the blow's fire), its leather riding the left arm under a bow's
        // lag; down at the side the rest of the time. Shown only where the
        // wielder sees one (first person, playing, an item or the place
        // empty either way: it is a second claim on the hand).
        void ShowShield(bool playing)
        {
            GameClient client = game != null ? game.Client : null;
            // A zero off-hand id means nothing is held there.
            ItemDef shield = playing && client.State.OffHand != 0
                ? client.Defs.Item(client.State.OffHand) : null;
            string look = shield != null && shield.Kind == ItemKind.Shield
                && models && models.Has(shield.ShownLook) ? shield.ShownLook : null;
            if (look != shieldLook || (look != null && !this.shield))
            {
                shieldLook = look;
                if (this.shield) Destroy(this.shield.gameObject);
                this.shield = null;
                if (look != null)
                {
                    if (!shieldHolder)
                    {
                        shieldHolder = new GameObject("Held shield").transform;
                        shieldHolder.SetParent(lens, false);
                    }
                    var made = models.Make(look, shieldHolder, false, PictureModels.Shape.Shield);
                    if (made) this.shield = made.transform; else shieldLook = null;
                }
            }
            if (!this.shield) { shieldRaise = 0; return; }

            float dt = Time.unscaledDeltaTime;
            // The rig holds the shield up to the leather (the player's own
            // guard reads as its mouth here) and drives the empty hand in step;
            // a blow dents it and the arm with it.
            shieldGrip.Hold(shield, shield.Grip, viewTime);
            shieldRaise = Mathf.MoveTowards(shieldRaise, client.State.Guarding ? 1f : 0f, dt / 0.12f);
            // The first count is taken as seen, so blows before the shield was shown do not knock
            // it.
            if (shieldBlowsSeen < 0) shieldBlowsSeen = client.Blows; // already met: no welcoming flourish
            if (client.Blows != shieldBlowsSeen)
            {
                shieldBlowsSeen = client.Blows;
                // Only blocked blows knock the shield; blows that pass still update the count.
                if (client.BlowBlocked) shieldKnock = 1f;
            }
            shieldKnock = Mathf.MoveTowards(shieldKnock, 0f, dt / 0.22f);
            ViewPose pose = shieldGrip.View(client.Defs, viewTime, 0, Mathf.SmoothStep(0, 1, shieldRaise));
            // The quarter sine makes the dent full at once and fall off most slowly at first; the
            // knock clears in 0.22 seconds.
            float dent = Mathf.Sin(shieldKnock * Mathf.PI * 0.5f);
            shieldHolder.localPosition = shieldRest + sway + pose.HeldShift / 16f
                + new Vector3(0.02f, 0.01f, -0.07f) * dent;
            shieldHolder.localRotation = GripPlay.Turned(pose.HeldTurn)
                * Quaternion.Euler(12 - 8 * dent, -20, 0);
            shieldHolder.localScale = Vector3.one * shieldSize;
        }
        /// <summary>How far the shield's hand recoils from a blow it took (1 at
        /// the impact, easing over a fifth of a second).</summary>
        float shieldKnock;

        /// <summary>
        /// Both meshes are made in code and owned here, so they are destroyed with this component.
        /// </summary>
        void OnDestroy() { if (mesh) Destroy(mesh); if (armMesh) Destroy(armMesh); }

        static readonly int MarkId = Shader.PropertyToID("_Mark");
    }
}
