using System.Collections.Generic;
using Vellevan.Core;
using Vellevan.Net;
using UnityEngine;
using ParticleSystem = UnityEngine.ParticleSystem;

namespace Vellevan
{
    /// <summary>
    /// Everything you watch when somebody is in a block. Cracks form and spread
    /// where mining is in progress, the block lets go in character, and a handful
    /// of bits thrown off it fall and disappear. Another player's digging is
    /// shown from what the server reports of it, the same way as your own.
    /// </summary>
    [DefaultExecutionOrder(80)]
    public sealed class DigView : MonoBehaviour
    {
        private static readonly int TexId = Shader.PropertyToID("_Tex");

        // Outward normal, then the face's own u and v axes.
        private static readonly (Vector3Int n, Vector3Int u, Vector3Int v)[] Faces =
        {
            (new(1, 0, 0), new(0, 0, 1), new(0, 1, 0)), (new(-1, 0, 0), new(0, 0, -1), new(0, 1, 0)),
            (new(0, 0, 1), new(-1, 0, 0), new(0, 1, 0)), (new(0, 0, -1), new(1, 0, 0), new(0, 1, 0)),
            (new(0, 1, 0), new(1, 0, 0), new(0, 0, 1)), (new(0, -1, 0), new(1, 0, 0), new(0, 0, -1)),
        };

        private Transform root;
        public EffectsView effects;

        public const int MostChips = 48;
        public const float Farthest = 24f;
        private const float SwingSeconds = 0.24f;     // until the held tool says otherwise
        private LevelArt meshesOf;
        private GameClient hooked;
        private PlayerView player;
        private Sounds sounds;
        private Puppets puppets;
        private HeldBlock held;
        private ParticleSystem dust, glints;
        private Material crackMaterial;
        private Mesh quad;
        private MaterialPropertyBlock crackBlock;
        private Hotbar hotbarBefore;
        private float breakAt = -10f;
        private Vector3 breakWhere;
        private Transform Root
        {
            get
            {
                if (!root)
                {
                    root = new GameObject("Digging").transform;
                    root.SetParent(transform, false);
                    root.gameObject.AddComponent<WorldRoot>();
                }
                return root;
            }
        }

        private Game Game => effects ? effects.game : null;

        public int ChipCount => chips.Count;

        /// <summary>Swings that were shown, your own and everybody else's.</summary>
        public int Hits { get; private set; }
        public int Breaks { get; private set; }

        /// <summary>Items shown rising into the hand after one of your breaks.</summary>
        public int Pops { get; private set; }
        public int CracksShown
        {
            get
            {
                var n = 0;
                foreach (var (_, digger) in diggers)
                    if (digger.CrackShown && digger.CrackShown.enabled)
                        n++;
                return n;
            }
        }

        public int CrackStageOf(int digger) =>
            diggers.TryGetValue(digger, out var d) && d.CrackShown && d.CrackShown.enabled ? d.Stage : 0;

        public DigWay LastWay { get; private set; }

        private void Start()
        {
            if (effects)
                effects.DigPieces = () => chips.Count
                    + (dust ? dust.particleCount : 0) + (glints ? glints.particleCount : 0);
        }

        private void OnDestroy()
        {
            foreach (var mesh in meshes.Values)
                if (mesh) Destroy(mesh);
            if (crackMaterial) Destroy(crackMaterial);
            if (quad) Destroy(quad);
        }

        private void LateUpdate()
        {
            var game = Game;
            var client = game != null && game.Playing ? game.Client : null;
            // The client is compared by reference every frame, so a new session, leaving play or a
            // lost game each unhooks the old BlockSet handler and clears every chip, crack and
            // pending break before the new client is hooked.
            if (!ReferenceEquals(client, hooked))
            {
                if (hooked != null)
                    hooked.BlockSet -= BlockSet;
                Clear();
                hooked = client;
                if (client != null)
                    client.BlockSet += BlockSet;
            }
            if (client == null || client.World == null) return;
            if (!player) player = game.player;
            if (!sounds) sounds = FindFirstObjectByType<Sounds>();
            if (!puppets) puppets = FindFirstObjectByType<Puppets>();
            if (!held) held = FindFirstObjectByType<HeldBlock>();

            // A pack with different art must not keep drawing the old one's bits.
            if (!ReferenceEquals(meshesOf, game.Art))
            {
                foreach (var mesh in meshes.Values)
                    if (mesh) Destroy(mesh);
                meshes.Clear();
                dustColours.Clear();
                meshesOf = game.Art;
            }

            // The camera's clock, not the simulation's.
            var now = Time.unscaledTime;
            // Capped at 0.1 s, so a hitch or a return from the background moves chips at most one
            // tenth of a second's worth instead of launching them through walls.
            var dt = Mathf.Clamp(Time.unscaledDeltaTime, 0f, 0.1f);
            var eye = game.player ? SceneOrigin.ToWorld(game.player.transform.position) : Vector3.zero;
            var own = client.State;

            // Your own first, from your own state: it shows the instant you hold.
            if (player && own.MineTicks > 0 && !own.Out)
            {
                var cell = own.MineCell;
                var was = client.World.Get(cell);
                // Air gives a total of 1 instead of asking the tool rules for a break time. With
                // MineTicks 6 and a total of 24, share is 0.25.
                var total = was == 0 ? 1 : Tools.BreakTicks(ref own, client.Defs, own.Held, was, client.TickRate);
                // The Max(1, …) keeps a zero total from dividing by zero, and Clamp01 holds share
                // in 0..1 when the ticks run past the total.
                var share = Mathf.Clamp01((float)own.MineTicks / Mathf.Max(1, total));
                // The face you are aiming at when you are; otherwise the one your
                // view meets first.
                Vector3 normal;
                if (player.Aiming && player.AimedBlock == cell)
                {
                    var space = player.AimedSpace;
                    normal = new Vector3(space.X - cell.X, space.Y - cell.Y, space.Z - cell.Z);
                    // The aimed space is the empty cell in front of the struck face, so the
                    // difference is a unit axis. Any other length, for example zero or a diagonal,
                    // means the aim cannot be read as a face, and the face toward the eye is used
                    // instead.
                    if (normal.sqrMagnitude != 1f)
                        normal = FaceTowards(cell, eye);
                }
                else
                    normal = FaceMet(client.World, cell,
                        SceneOrigin.ToWorld(player.Feet) + Vector3.up * Fix.ToFloat(client.Defs.Tuning.EyeHeight),
                        Quaternion.Euler(-player.Pitch, player.Yaw, 0f) * Vector3.forward);
                // Your own digger always uses key -1, which no server id can take, so it never
                // collides with another player's entry.
                Dig(-1, cell, share, normal, now, eye, true, client);
            }

            // Everybody else's, as the server reports it.
            System.Numerics.Vector3 at = default;
            float yaw = 0f, pitch = 0f;
            bool ignored = false, crouch = false;
            foreach (var news in client.Digs)
            {
                // Your own digging is already drawn from local state above; the server's report of
                // it would draw it a second time, late.
                if (news.Id == client.Id)
                    continue;
                var cell = news.Cell;
                // A digger far enough away that no head would tilt towards it says
                // nothing that matters.
                if ((new Vector3(cell.X + 0.5f, cell.Y + 0.5f, cell.Z + 0.5f) - eye).sqrMagnitude > DigView.Farthest * DigView.Farthest)
                    continue;
                // Interpolated like every other body, so the face is read where
                // the digger is drawn.
                if (!client.SampleOther(news.Id, out at, out yaw, out pitch, out ignored, out crouch))
                    continue;
                // The eye, lowered a little when crouching.
                var head = new Vector3(at.X, at.Y, at.Z)
                    + Vector3.up * (Fix.ToFloat(client.Defs.Tuning.EyeHeight) - (crouch ? 0.3f : 0f));
                var look = Quaternion.Euler(-pitch, yaw, 0f) * Vector3.forward;
                // Progress arrives in sixteenths, so 8 means half done.
                Dig(news.Id, cell, news.Sixteenths / 16f, FaceMet(client.World, cell, head, look), now, eye, false, client);
            }

            // Diggers not heard from this frame are dropped with their cracks.
            gone.Clear();
            // Every digger touched this frame has Seen set to exactly this frame's now, so
            // anything older was not reported and is dropped.
            foreach (var (key, digger) in diggers)
                if (digger.Seen < now)
                    gone.Add(key);
            foreach (var key in gone)
            {
                Forget(diggers[key]);
                diggers.Remove(key);
            }

            Chips(client.World, now, dt, eye);
            Popped(client, now);
        }

        /// <summary>
        /// Set one digger's cracks from its progress, and throw some bits on
        /// every swing, paced by the held tool.
        /// </summary>
        private void Dig(int key, Cell cell, float share, Vector3 normal, float now,
            Vector3 eye, bool own, GameClient client)
        {
            if (!diggers.TryGetValue(key, out var digger))
                diggers[key] = digger = new Digger { Cell = cell, NextHit = now + 0.07f };
            if (digger.Cell != cell)
            {
                // Moved on: the swings start again on the new block.
                digger.Cell = cell;
                digger.Hits = 0;
                digger.NextHit = now + 0.07f;
            }
            digger.Seen = now;
            digger.Normal = normal;
            digger.Share = share;
            // Remembered whether this one was yours: the break arrives from the
            // server later, and only your own is followed into the hotbar.
            dug[cell] = (now, own);

            var was = client.World.Get(cell);
            // Once the cell is air there is nothing to crack or strike. The crack is hidden but
            // the digger is kept until it stops being reported.
            if (was == 0)
            {
                if (digger.CrackShown)
                    digger.CrackShown.enabled = false;
                return;
            }
            var def = client.Defs.Block(was);
            Cracks(digger, client.World, cell, normal, Digging.CrackStage(share));

            if (now < digger.NextHit)
                return;
            // One swing came and went: bits off, and a sound, paced by the tool's
            // own swing rate so a fist reads slow and a pickaxe quick.
            var rate = held ? held.swingTime : SwingSeconds;
            // Never faster than 0.1 s a swing, whatever the tool reports, so a zero or tiny swing
            // time cannot throw bits every frame.
            digger.NextHit = now + Mathf.Max(0.1f, rate);
            digger.Hits++;
            Hits++;
            // Your own swing lands where your own view meets the face; this only
            // decides where the bits fly from.
            Vector3? strike = null;
            var fwd = Vector3.zero;
            if (own && player)
            {
                strike = SceneOrigin.ToWorld(player.Feet) + Vector3.up * Fix.ToFloat(client.Defs.Tuning.EyeHeight);
                fwd = Quaternion.Euler(-player.Pitch, player.Yaw, 0f) * Vector3.forward;
            }
            var point = HitPoint(client.World, cell, normal, strike, fwd);
            Hit(def, point, normal, digger.Hits, eye);
            // The arm moves for every digger, not only your own, so somebody
            // else's digging looks alive instead of frozen in its last frame.
            if (puppets) puppets.SwingArm(own ? client.Id : (byte)key);
        }

        /// <summary>
        /// Bits off a block you are swinging at, in its own character: chips,
        /// shatters, splinters, crumbles, leaves and fibres, the block's own
        /// effect, and a sound. Only cosmetic.
        /// </summary>
        private void Hit(BlockDef def, Vector3 at, Vector3 normal, int hits, Vector3 eye)
        {
            // Bits are not worth spending beyond what can be seen.
            var near = (at - eye).magnitude <= Farthest;
            // LastWay records the most recent swing even when it was too far away to throw
            // anything.
            var way = Digging.WayOf(def);
            LastWay = way;
            if (near)
                switch (way)
                {
                    case DigWay.Chips:
                        Throw(def, at, normal, 4, 0.06f, 0.12f, 2.6f, Shape.Chunk);
                        Dust(def, at, normal, 4, 0.5f);
                        break;
                    // Grit sprung loose by a blow: a soft puff that settles at
                    // once, so a long dig does not fog the area it is digging in.
                    case DigWay.Dust:
                        Dust(def, at, normal, 7, 0.7f);
                        break;
                    case DigWay.Splinters:
                        Throw(def, at, normal, 4, 0.05f, 0.08f, 2.8f, Shape.Splinter);
                        break;
                    case DigWay.Clods:
                        Throw(def, at, normal, 3, 0.09f, 0.15f, 2f, Shape.Chunk);
                        Dust(def, at, normal, 2, 0.35f);
                        break;
                    case DigWay.Pour:
                        Pour(def, at, normal, 12);
                        break;
                    case DigWay.Leaves:
                        Throw(def, at, normal, 4, 0.1f, 0.15f, 1.4f, Shape.Leaf);
                        break;
                    case DigWay.Fibres:
                        Throw(def, at, normal, 5, 0.06f, 0.09f, 1.2f, Shape.Fibre);
                        break;
                    case DigWay.Shards:
                        Throw(def, at, normal, 5, 0.05f, 0.1f, 3.2f, Shape.Shard);
                        Glint(at, normal, 4);
                        break;
                }
            if (def.DigEffect >= 0 && effects)
                effects.Burst(def.DigEffect, at + normal * 0.05f, normal, true);
            if (!sounds)
                return;
            // The blow's own sound, higher as it goes on: a long dig rings until
            // the thing breaks, instead of going quiet after the first knock.
            var pitch = 1.05f + 0.06f * Mathf.Min(hits, 8);
            // An art pack's own dig sound wins when it names one and has it. Otherwise the
            // material's place sound stands in, a little quieter.
            if (def.DigSound.Length > 0 && Game.Art != null && Game.Art.Sound(def.DigSound))
                sounds.PlayClipAt(Game.Art.Sound(def.DigSound), at, 0.55f, pitch);
            else
                sounds.PlayAt("place_" + Pictures.Material(def), at, 0.45f, pitch);
        }

        private void Throw(BlockDef def, Vector3 at, Vector3 normal, int count,
            float least, float most, float speed, Shape shape)
        {
            for (var pieces = 0; pieces < count; pieces++)
            {
                // One of six mesh variants per block, so neighbouring chips of the same block show
                // different parts of its picture.
                var chip = Take(def, Random.Range(0, 6));
                // Null means the MostChips cap is reached; the rest of the burst is dropped
                // instead of recycling chips that are still flying.
                if (chip == null)
                    return;
                var size = Random.Range(least, most);
                chip.T.localPosition = at + normal * 0.03f + Random.insideUnitSphere * 0.08f;
                chip.T.rotation = Random.rotation;
                // The face's own way, spread into a fan: a wall of stone sends its
                // bits into the room rather than down through the floor behind it.
                var away = (normal + Random.insideUnitSphere * 0.75f + Vector3.up * 0.55f).normalized;
                chip.Velocity = away * speed * Random.Range(0.6f, 1.1f);
                chip.Spin = Random.onUnitSphere * Random.Range(200f, 600f);
                chip.Life = Random.Range(0.55f, 0.95f);
                chip.Gravity = 18f;
                chip.Drag = 0.4f;
                chip.Sway = 0f;
                chip.Size = Vector3.one * size;
                switch (shape)
                {
                    // A splinter is long and thin, and spins as it flies.
                    case Shape.Splinter:
                        chip.Size = new Vector3(size * 0.35f, size * 0.35f, size * 2.6f);
                        break;
                    case Shape.Leaf:
                        // A leaf that barely falls and keeps turning where the air moves it.
                        chip.Size = new Vector3(size, size * 0.12f, size);
                        chip.Gravity = 2.2f;
                        chip.Drag = 2.5f;
                        chip.Sway = 2.2f;
                        chip.Life = Random.Range(1.1f, 1.6f);
                        chip.Spin *= 0.3f;
                        break;
                    // A long, thin bit that sways, for dry grass and string.
                    case Shape.Fibre:
                        chip.Size = new Vector3(size * 0.2f, size * 0.2f, size * 2f);
                        chip.Gravity = 4f;
                        chip.Drag = 2f;
                        chip.Sway = 1f;
                        chip.Life = Random.Range(0.9f, 1.3f);
                        break;
                    case Shape.Shard:
                        chip.Size = new Vector3(size, size * 0.3f, size * 0.8f);
                        break;
                    case Shape.Big:
                        chip.Gravity = 20f;
                        chip.Life = Random.Range(0.8f, 1.2f);
                        break;
                }
                chip.T.localScale = chip.Size;
            }
        }

        /// <summary>
        /// Small grains that trickle down off the face, each a little lower and
        /// faster than the one before.
        /// </summary>
        private void Pour(BlockDef def, Vector3 at, Vector3 normal, int count)
        {
            for (var pieces = 0; pieces < count; pieces++)
            {
                var chip = Take(def, Random.Range(0, 6));
                if (chip == null)
                    return;
                var size = Random.Range(0.03f, 0.055f);
                // Each grain starts 0.025 lower and falls 0.12 faster than the one before. The
                // twelfth of a pour of 12 starts 0.275 below the first, so the burst reads as a
                // trickle instead of a puff.
                chip.T.localPosition = at + normal * 0.04f + Random.insideUnitSphere * 0.05f + Vector3.down * (pieces * 0.025f);
                chip.T.rotation = Random.rotation;
                chip.Velocity = normal * Random.Range(0.3f, 0.8f) + Random.insideUnitSphere * 0.15f
                    + Vector3.down * (pieces * 0.12f);
                chip.Spin = Random.onUnitSphere * 200f;
                chip.Life = Random.Range(0.6f, 0.9f);
                chip.Gravity = 12f;
                chip.Drag = 0.6f;
                chip.Sway = 0f;
                chip.Size = Vector3.one * size;
                chip.T.localScale = chip.Size;
            }
        }

        private void Dust(BlockDef def, Vector3 at, Vector3 normal, int count, float size)
        {
            if (!MakeParticles())
                return;
            var tint = DustColour(def);
            var emit = new ParticleSystem.EmitParams { applyShapeToPosition = false };
            for (var i = 0; i < count; i++)
            {
                // The particle systems simulate in world space, which ignores Root's transform, so
                // block-space positions are converted here. Chips, as children of Root, are not
                // converted.
                emit.position = SceneOrigin.OfBlocks(at + normal * 0.08f + Random.insideUnitSphere * 0.1f);
                emit.velocity = normal * Random.Range(0.4f, 1f) + Random.insideUnitSphere * 0.4f + Vector3.up * 0.25f;
                emit.startSize = size * Random.Range(0.6f, 1.1f);
                emit.startLifetime = Random.Range(0.55f, 0.9f);
                // Only the alpha varies per grain; the colour is the block's cached dust colour.
                emit.startColor = (Color32)new Color(tint.r, tint.g, tint.b, Random.Range(0.35f, 0.55f));
                emit.rotation = Random.value * 360f;
                dust.Emit(emit, 1);
            }
        }

        private void Glint(Vector3 at, Vector3 normal, int count)
        {
            if (!MakeParticles())
                return;
            var emit = new ParticleSystem.EmitParams { applyShapeToPosition = false };
            for (var i = 0; i < count; i++)
            {
                emit.position = SceneOrigin.OfBlocks(at + normal * 0.05f + Random.insideUnitSphere * 0.12f);
                emit.velocity = (normal + Random.insideUnitSphere) * Random.Range(0.8f, 2f);
                emit.startSize = Random.Range(0.05f, 0.11f);
                emit.startLifetime = Random.Range(0.2f, 0.4f);
                emit.startColor = (Color32)new Color(1f, 1f, 1f, 1f);
                glints.Emit(emit, 1);
            }
        }

        /// <summary>
        /// The colour a broken block leaves behind: the average of what it is
        /// made of, lifted a little toward a pale grey.
        /// </summary>
        private Color DustColour(BlockDef def)
        {
            // Cached by block id. The cache is emptied when the art pack changes, since the colour
            // is read from the pack's pictures.
            if (dustColours.TryGetValue(def.Id, out var cached))
                return cached;
            // Without art, a fixed warm grey stands in, then is lifted 35% toward the pale grey
            // like any other colour.
            var material = Game.Art != null ? Game.Art.MeanSide(def.Id, def) : new Color(0.6f, 0.58f, 0.55f);
            return dustColours[def.Id] = Color.Lerp(material, new Color(0.85f, 0.82f, 0.78f), 0.35f);
        }

        /// <summary>
        /// A recently dug block turning to air is the break: bits fly out of the
        /// whole cell, and when the digging was your own the hotbar is watched
        /// for what the break gives.
        /// </summary>
        private void BlockSet(Cell cell, ushort before, ushort after)
        {
            // Only a solid block turning into air counts as a break, and only when somebody was
            // seen digging that cell in the last 0.6 s. A block removed any other way bursts
            // nothing.
            if (after != 0 || before == 0 || !dug.TryGetValue(cell, out var seen) || Time.unscaledTime - seen.when > 0.6f)
                return;
            var game = Game;
            if (game == null || game.Client == null) return;
            var def = game.Client.Defs.Block(before);
            var at = new Vector3(cell.X + 0.5f, cell.Y + 0.5f, cell.Z + 0.5f);
            var eye = game.player ? SceneOrigin.ToWorld(game.player.transform.position) : at;
            // Removed before the distance test, so a far break still clears its entry and cannot
            // fire a second burst if the cell is refilled and emptied.
            dug.Remove(cell);
            if ((at - eye).sqrMagnitude > Farthest * Farthest)
                return;
            Breaks++;
            var shape = Digging.WayOf(def);
            // Blocks that fall instead of breaking throw no bits of their own; only their dig
            // effect below still plays.
            if (shape != DigWay.None)
            {
                for (var chip = 0; chip < 9; chip++)
                {
                    var outward = Random.onUnitSphere;
                    Throw(def, at + outward * 0.3f, outward, 1, 0.14f, 0.22f, 3f, shape switch
                    {
                        DigWay.Leaves => Shape.Leaf,
                        DigWay.Fibres => Shape.Fibre,
                        DigWay.Splinters => Shape.Splinter,
                        DigWay.Shards => Shape.Shard,
                        _ => Shape.Big,
                    });
                }
                // Dust only for ways that make grit. Leaves, fibre, splinter and glitter breaks
                // stay clean.
                if (shape is DigWay.Chips or DigWay.Clods or DigWay.Dust or DigWay.Pour)
                    Dust(def, at, Vector3.up, 9, 0.8f);
                // A little sparkle off a mineral: the tell that it is worth chasing.
                if (shape == DigWay.Shards)
                    Glint(at, Vector3.up, 10);
            }
            if (def.DigEffect >= 0 && effects)
                effects.Burst(def.DigEffect, at, Vector3.up, false);
            // The hotbar as it was, so what arrives from the server can be told
            // apart: a pop is what arrived, not what was dropped.
            if (seen.own && game.Client.State.Hotbar != null)
            {
                // The hotbar is kept by reference. Popped treats a different reference as the sign
                // that the server's update has arrived.
                hotbarBefore = game.Client.State.Hotbar;
                breakAt = Time.unscaledTime;
                breakWhere = at;
            }
        }

        /// <summary>
        /// An item rises and vanishes into the player when what a break gave
        /// arrives in the hotbar. Count what went up, not what was there before,
        /// so a second stack of the same thing in another slot cannot hide behind it.
        /// </summary>
        private void Popped(GameClient client, float now)
        {
            if (hotbarBefore == null)
                return;
            // What has not arrived within 1.2 s of the break is no longer tied to it, so a later
            // pickup shows no pop.
            if (now - breakAt > 1.2f)
            {
                hotbarBefore = null;
                return;
            }
            var hand = client.State.Hotbar;
            if (hand == null || ReferenceEquals(hand, hotbarBefore))
                return; // Nothing has arrived yet.
            byte gained = 0;
            // Stops at the first item whose total rose across all slots, so at most one item pops
            // per break.
            for (var i = 0; i < hand.Size && gained == 0; i++)
            {
                var item = hand.Item(i);
                if (item == 0) continue;
                var before = 0;
                for (var j = 0; j < hotbarBefore.Size; j++)
                    if (hotbarBefore.Item(j) == item) before += hotbarBefore.Count(j);
                var after = 0;
                for (var j = 0; j < hand.Size; j++)
                    if (hand.Item(j) == item) after += hand.Count(j);
                if (after > before)
                    gained = item;
            }
            // Cleared whether or not anything rose, so one break yields at most one look at the
            // hotbar.
            hotbarBefore = null;
            var def = client.Defs.Item(gained);
            // Nothing gained gives no definition here and shows nothing. A full set of chips also
            // drops the pop.
            if (def == null || chips.Count >= MostChips) return;
            Chip chip;
            if (def.Kind == ItemKind.Block)
            {
                // A block item reuses the block's own first chip mesh at a quarter scale.
                chip = Take(client.Defs.Block(def.Block), 0);
                if (chip == null) return;
                chip.Size = Vector3.one * 0.25f;
            }
            else
            {
                var models = FindFirstObjectByType<PictureModels>();
                var shape = models ? models.Make(def.ShownLook, Root, false, PictureModels.Shape.Flat) : null;
                if (!shape) return;
                // This chip has no MeshFilter or renderer of its own. Give checks for that and
                // destroys the model instead of putting it back for reuse.
                chip = new Chip { T = shape.transform, Size = Vector3.one * 0.3f };
                chips.Add(chip);
            }
            // Age and Life are set after Take, which resets Age and clears Pop on reused chips.
            chip.Pop = true;
            chip.Age = 0f;
            chip.Life = 0.45f;
            chip.T.localPosition = breakWhere;
            chip.T.localScale = chip.Size;
            // Only a starting target; Chips moves it to the player every frame while the player
            // exists.
            chip.To = player ? SceneOrigin.ToWorld(player.Feet) + Vector3.up * 1.1f : breakWhere;
            Pops++;
        }

        private Chip Take(BlockDef def, int variant)
        {
            // The one place the cap is enforced for block chips. Both Throw and Pour stop their
            // loop when this returns null.
            if (chips.Count >= MostChips)
                return null;
            var game = Game;
            var chip = spare.Count > 0 ? spare.Pop() : null;
            if (chip == null)
            {
                var machine = new GameObject("Chip");
                machine.transform.SetParent(Root, false);
                chip = new Chip
                {
                    T = machine.transform,
                    F = machine.AddComponent<MeshFilter>(),
                    R = machine.AddComponent<MeshRenderer>(),
                };
                chip.R.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                chip.R.receiveShadows = false;
            }
            chip.F.sharedMesh = MeshOf(def, variant);
            // Cube blocks share the world's main material. Other shapes take the first material
            // drawn for that block.
            chip.R.sharedMaterial = !game.worldView ? null
                : def.Shape == BlockShape.Cube ? game.worldView.Drawn : game.worldView.DrawnFor(def)[0];
            chip.T.gameObject.SetActive(true);
            chip.Age = 0f;
            chip.Bounced = false;
            chip.Pop = false;
            // About one full turn in radians, so swaying chips thrown together do not move in
            // step.
            chip.Phase = Random.value * 6.3f;
            chips.Add(chip);
            return chip;
        }

        /// <summary>
        /// One block's own fragment: a unit cube of its material, each face
        /// showing a random quarter of that face's picture, so chips of the same
        /// block differ. Made once per block and variant.
        /// </summary>
        private Mesh MeshOf(BlockDef def, int variant)
        {
            var art = Game.Art;
            // The middle part of the key is always 0 here. A mesh destroyed elsewhere fails the
            // truth test and is rebuilt.
            if (meshes.TryGetValue((def.Id, 0, variant), out var made) && made)
                return made;
            var mesh = new Mesh { name = "Chip of " + def.Name };
            var at = new List<Vector3>();
            var normals = new List<Vector3>();
            var uv = new List<Vector3>();
            var uv1 = new List<Color>();
            var uv2 = new List<Vector2>();
            var triangles = new List<int>();
            var tint = LevelArt.Tint(def);
            tint.a = 1f;
            // Seeded from id and variant, so a given block and variant always shows the same
            // corner of its pictures, even after being rebuilt.
            var shape = new System.Random(def.Id * 31 + variant * 7 + 1);
            const float Inset = 0.25f;
            for (var face = 0; face < 6; face++)
            {
                var (n, u, v) = Faces[face];
                var at0 = at.Count;
                var scale = 1f - Inset;
                // The window is 0.25 of the picture, so its start lies in 0..0.75 and the window
                // stays inside 0..1 on both axes.
                var cellU = (float)shape.NextDouble() * scale;
                var cellV = (float)shape.NextDouble() * scale;
                // The third UV coordinate carries the picture layer for this face; without art
                // every face uses layer 0.
                var height = art != null ? art.Layer(def.Id, face) : 0;
                for (var corner = 0; corner < 4; corner++)
                {
                    var su = corner == 1 || corner == 2 ? 1 : 0;
                    var sv = corner < 2 ? 0 : 1;
                    // Corners run (0,0), (1,0), (1,1), (0,1) in u and v, centred on the face half
                    // a unit out along its normal.
                    at.Add((Vector3)n * 0.5f + (Vector3)u * (su - 0.5f) + (Vector3)v * (sv - 0.5f));
                    normals.Add(n);
                    uv.Add(new Vector3(cellU + su * Inset, cellV + sv * Inset, height));
                    uv1.Add(tint);
                    uv2.Add(def.Glow ? ChunkMesher.OwnGlow : Vector2.zero);
                }
                // Wound so the front faces out along n, given the u and v axes in Faces.
                triangles.Add(at0); triangles.Add(at0 + 2); triangles.Add(at0 + 1);
                triangles.Add(at0); triangles.Add(at0 + 3); triangles.Add(at0 + 2);
            }
            mesh.SetVertices(at);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uv);
            mesh.SetUVs(1, uv2);
            mesh.SetColors(uv1);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
            meshes[(def.Id, 0, variant)] = mesh;
            return mesh;
        }

        /// <summary>
        /// Every bit falls, slows and turns while it is up, then is gone; a
        /// popped item is drawn up into the player instead.
        /// </summary>
        private void Chips(World world, float now, float dt, Vector3 eye)
        {
            // Runs backwards because Give removes the current entry, which would skip the next
            // chip in a forward loop.
            for (var i = chips.Count - 1; i >= 0; i--)
            {
                var chip = chips[i];
                chip.Age += dt;
                if (chip.Age >= chip.Life)
                {
                    Give(i);
                    continue;
                }
                var t = chip.Age / chip.Life;
                if (chip.Pop)
                {
                    // Drawn upwards into the body, shrinking as it goes.
                    if (player)
                        chip.To = SceneOrigin.ToWorld(player.Feet) + Vector3.up * 1.1f;
                    // The step covers dt's share of the time left, so the item lands on its target
                    // as its life ends. With Life 0.45, Age 0.3 and dt 0.015, it moves 0.015 /
                    // 0.165, about 9%, of the remaining way.
                    var to = Vector3.Lerp(chip.T.localPosition, chip.To, Mathf.Clamp01(dt / Mathf.Max(0.02f, chip.Life - chip.Age + dt)))
                        + Vector3.up * Mathf.Sin(t * Mathf.PI) * 0.02f;
                    chip.T.localPosition = to;
                    chip.T.Rotate(Vector3.up, 540f * dt, Space.World);
                    chip.T.localScale = chip.Size * (1f - 0.6f * t);
                    continue;
                }
                chip.Velocity.y -= chip.Gravity * dt;
                chip.Velocity *= Mathf.Exp(-chip.Drag * dt);
                var move = chip.Velocity * dt;
                if (chip.Sway > 0f)
                    move += new Vector3(Mathf.Sin(now * 3.1f + chip.Phase), 0f, Mathf.Cos(now * 2.7f + chip.Phase))
                        * (chip.Sway * dt * 0.4f);
                var at = chip.T.localPosition + move;
                var cx = Mathf.FloorToInt(at.x);
                // The cell is tested at the chip's bottom face, not its centre, so a chip rests on
                // a block instead of sinking halfway in.
                var cy = Mathf.FloorToInt(at.y - chip.Size.y * 0.5f);
                var cz = Mathf.FloorToInt(at.z);
                if (world.Inside(cx, cy, cz) && world.Solid(cx, cy, cz))
                {
                    // One bounce at the most; then it rests rather than jitters.
                    if (!chip.Bounced && Mathf.FloorToInt(chip.T.localPosition.y - chip.Size.y * 0.5f) != cy)
                    {
                        chip.Velocity = new Vector3(chip.Velocity.x * 0.5f, -chip.Velocity.y * 0.3f, chip.Velocity.z * 0.5f);
                        chip.Bounced = true;
                    }
                    else
                        chip.Velocity = Vector3.zero;
                    // The blocked move is dropped entirely; the chip stays where it was this
                    // frame.
                    at = chip.T.localPosition;
                }
                chip.T.localPosition = at;
                // Resting chips stop turning.
                if (chip.Velocity.sqrMagnitude > 0.01f)
                    chip.T.Rotate(chip.Spin * dt, Space.World);
                // Shrink out over the last stretch rather than vanishing whole.
                chip.T.localScale = t > 0.7f ? chip.Size * (1f - (t - 0.7f) / 0.3f) : chip.Size;
            }
        }

        private void Give(int i)
        {
            var chip = chips[i];
            chips.RemoveAt(i);
            // Only a popped picture model lacks a MeshFilter; pooled chips always have one.
            if (chip.F == null)
            {
                if (chip.T) Destroy(chip.T.gameObject);
                return;
            }
            chip.T.gameObject.SetActive(false);
            spare.Push(chip);
        }

        private void Clear()
        {
            // Backwards, for the same removal reason as Chips.
            for (var i = chips.Count - 1; i >= 0; i--)
                Give(i);
            foreach (var digger in diggers.Values)
                Forget(digger);
            diggers.Clear();
            dug.Clear();
            hotbarBefore = null;
            if (dust) dust.Clear(true);
            if (glints) glints.Clear(true);
        }

        // --- cracks ---------------------------------------------------------

        /// <summary>
        /// The crack picture for the stage, laid over the face across the block's
        /// own visible bounds, its texture set again only when the stage changes.
        /// The quad stands off the face a little so it never shares depth with
        /// it, and is sorted after the world geometry it lies over.
        /// </summary>
        private void Cracks(Digger digger, World world, Cell cell, Vector3 normal, int stage)
        {
            // Stage 0 or below hides the crack but keeps its object, so it can show again without
            // being rebuilt.
            if (stage <= 0)
            {
                if (digger.CrackShown) digger.CrackShown.enabled = false;
                return;
            }
            // Without the effects shader there is no crack material, and no crack is drawn at all.
            if (!digger.Crack)
            {
                if (!CrackMaterial())
                    return;
                var machine = new GameObject("Cracks");
                machine.transform.SetParent(Root, false);
                machine.AddComponent<MeshFilter>().sharedMesh = Quad();
                digger.CrackShown = machine.AddComponent<MeshRenderer>();
                digger.CrackShown.sharedMaterial = crackMaterial;
                digger.CrackShown.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                digger.CrackShown.receiveShadows = false;
                digger.Crack = machine.transform;
            }
            Bounds(world, cell, out var lo, out var hi);
            var centre = (lo + hi) * 0.5f;
            var half = (hi - lo) * 0.5f;
            // Which way is up along the face: up for the sides, north when the
            // face is the floor or the ceiling.
            var along = new Vector3(Mathf.Abs(normal.x), Mathf.Abs(normal.y), Mathf.Abs(normal.z));
            // Centred on the occupied box's face and raised 0.004 along the normal. The material's
            // depth offset covers what this small gap does not.
            var spot = new Vector3(cell.X, cell.Y, cell.Z) + centre + Vector3.Scale(normal, half) + normal * 0.004f;
            // LookRotation with -normal makes the quad, which faces -z, face out of the block.
            // Floor and ceiling faces take +z as their up, since up would be parallel to the
            // normal.
            digger.Crack.SetPositionAndRotation(spot, Quaternion.LookRotation(-normal,
                along.y > 0.5f ? Vector3.forward : Vector3.up));
            var span = Vector3.Scale(hi - lo, Vector3.one - along);
            // The scale picks the two box extents lying in the face's plane. For an x face that is
            // z by y; for a y face it is x by z.
            digger.Crack.localScale = new Vector3(along.x > 0.5f ? span.z : span.x, along.y > 0.5f ? span.z : span.y, 1f);
            digger.CrackShown.enabled = true;
            // The quad is reposed every frame because the box can change, but the property block
            // is only rebuilt when the stage moves.
            if (digger.Stage == stage)
                return;
            digger.Stage = stage;
            crackBlock ??= new MaterialPropertyBlock();
            crackBlock.SetTexture(TexId, EffectPictures.Cracks(stage));
            digger.CrackShown.SetPropertyBlock(crackBlock);
        }

        /// <summary>
        /// The tightest box the block actually occupies, so bars and stairs are
        /// crossed by the marks instead of floating over the air next to them.
        /// </summary>
        private static void Bounds(World world, Cell cell, out Vector3 lo, out Vector3 hi)
        {
            lo = Vector3.zero;
            hi = Vector3.one;
            var boxes = world.BoxesAt(cell.X, cell.Y, cell.Z);
            if (boxes == null || boxes.Length == 0)
                return;
            // Starts inverted, so the first box sets both corners.
            lo = Vector3.one * 2f;
            hi = Vector3.one * -1f;
            foreach (var box in boxes)
            {
                // Box extents are in sixteenths of a block.
                lo = Vector3.Min(lo, new Vector3(box.X0, box.Y0, box.Z0) / 16f);
                hi = Vector3.Max(hi, new Vector3(box.X1, box.Y1, box.Z1) / 16f);
            }
            lo = Vector3.Max(lo, Vector3.zero);
            hi = Vector3.Min(hi, Vector3.one);
            // Degenerate or paper-flat stays as the whole cube.
            if (hi.x <= lo.x || hi.y <= lo.y || hi.z <= lo.z)
            {
                lo = Vector3.zero;
                hi = Vector3.one;
            }
        }

        /// <summary>
        /// References are cleared too, so Cracks rebuilds the quad if this digger is shown again.
        /// </summary>
        private void Forget(Digger digger)
        {
            if (digger.Crack)
                Destroy(digger.Crack.gameObject);
            digger.Crack = null;
            digger.CrackShown = null;
        }

        private Material CrackMaterial()
        {
            if (crackMaterial)
                return crackMaterial;
            var shader = Shader.Find("Vellevan/Effects");
            if (!shader)
                return null;
            crackMaterial = new Material(shader) { name = "Cracks" };
            crackMaterial.SetFloat("_Mode", 4f);
            // The blend is source times destination colour plus nothing, which darkens what is
            // behind by the crack picture and leaves white untouched.
            crackMaterial.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.DstColor);
            crackMaterial.SetFloat("_DstBlend", 0f);
            crackMaterial.SetFloat("_ZWrite", 0f);
            crackMaterial.SetFloat("_OffsetFactor", -1f);
            crackMaterial.SetFloat("_OffsetUnits", -1f);
            crackMaterial.SetFloat("_Soft", 0f);
            // Drawn after opaque world geometry so there is a face to multiply onto.
            crackMaterial.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Geometry + 50;
            return crackMaterial;
        }

        /// <summary>
        /// A unit quad in the plane z = 0, facing -z. Scaled and posed per block
        /// rather than made per face, so cracks cost no allocation once the first
        /// one exists.
        /// </summary>
        private Mesh Quad()
        {
            if (quad)
                return quad;
            quad = new Mesh { name = "Cracks" };
            quad.SetVertices(new List<Vector3>
            {
                new(-0.5f, -0.5f, 0f), new(-0.5f, 0.5f, 0f), new(0.5f, 0.5f, 0f), new(0.5f, -0.5f, 0f),
            });
            // The zw pair repeats uv, so the shader finds the same coordinates whichever pair it
            // reads.
            quad.SetUVs(0, new List<Vector4>
            {
                new(0f, 0f, 0f, 0f), new(0f, 1f, 0f, 1f), new(1f, 1f, 1f, 1f), new(1f, 0f, 1f, 0f),
            });
            quad.SetNormals(new List<Vector3>
            {
                Vector3.back, Vector3.back, Vector3.back, Vector3.back,
            });
            quad.SetColors(new List<Color>
            {
                Color.white, Color.white, Color.white, Color.white,
            });
            quad.SetTriangles(new[] { 0, 1, 2, 0, 2, 3 }, 0);
            quad.RecalculateBounds();
            return quad;
        }

        // --- which way a block is being worked on, and where -----------------

        /// <summary>
        /// The face of the cell that faces a point: its own axis only, used when
        /// nothing aimed at it says more.
        /// </summary>
        private static Vector3 FaceTowards(Cell cell, Vector3 from)
        {
            // Ties go to x, then y, so a point exactly on a diagonal still names one face.
            var centre = new Vector3(cell.X + 0.5f, cell.Y + 0.5f, cell.Z + 0.5f);
            var d = from - centre;
            var a = new Vector3(Mathf.Abs(d.x), Mathf.Abs(d.y), Mathf.Abs(d.z));
            if (a.x >= a.y && a.x >= a.z)
                return new Vector3(Mathf.Sign(d.x), 0f, 0f);
            if (a.y >= a.z)
                return new Vector3(0f, Mathf.Sign(d.y), 0f);
            return new Vector3(0f, 0f, Mathf.Sign(d.z));
        }

        /// <summary>
        /// The face a head looking along a ray passes through first. A ray does
        /// not enter at the face the cell centre's angle names when the block's
        /// own box does not span that side of it: a half-height slab seen from
        /// nearly level is crossed in its top face.
        /// </summary>
        private static Vector3 FaceMet(World world, Cell cell, Vector3 from, Vector3 look)
        {
            Bounds(world, cell, out var lo16, out var hi16);
            var lo = new Vector3(cell.X, cell.Y, cell.Z) + lo16;
            var hi = new Vector3(cell.X, cell.Y, cell.Z) + hi16;
            var best = float.NegativeInfinity;
            var axis = -1;
            for (var i = 0; i < 3; i++)
            {
                // A ray parallel to this axis never crosses its planes. From outside the slab it
                // cannot meet the box, so the face toward the eye stands in.
                if (Mathf.Abs(look[i]) < 1e-5f)
                {
                    if (from[i] < lo[i] || from[i] > hi[i])
                        return FaceTowards(cell, from);
                    continue;
                }
                // The slab test: the largest of the three entry distances is where the ray enters
                // the box, and its axis names the face.
                var a = (lo[i] - from[i]) / look[i];
                var b = (hi[i] - from[i]) / look[i];
                var near = Mathf.Min(a, b);
                if (near > best)
                {
                    best = near;
                    axis = i;
                }
            }
            // All three look components were near zero, so there is no direction to read.
            if (axis < 0)
                return FaceTowards(cell, from);
            var normal = Vector3.zero;
            // The face entered points against the ray.
            normal[axis] = look[axis] > 0f ? -1f : 1f;
            return normal;
        }

        /// <summary>
        /// Where a struck block's pieces fly from.
        ///
        /// When the striker's own view is known and looks into the face, the
        /// strike is where the swing actually lands, projected onto the face and
        /// kept on it. Otherwise it is a jittered point in the middle of the
        /// thing that was struck, on that face.
        /// </summary>
        private static Vector3 HitPoint(World world, Cell cell, Vector3 normal, Vector3? eye, Vector3 forward)
        {
            Bounds(world, cell, out var lo16, out var hi16);
            var lo = new Vector3(cell.X, cell.Y, cell.Z) + lo16;
            var hi = new Vector3(cell.X, cell.Y, cell.Z) + hi16;
            var middle = (lo + hi) * 0.5f + Vector3.Scale(normal, (hi - lo) * 0.5f);
            // Only when the view heads into the face. Looking along it or away from it would put
            // the meeting point far off or behind the eye.
            if (eye != null && Vector3.Dot(forward, normal) < -1e-3f)
            {
                // Distance along the view to the face's plane, measured at the face's middle.
                var along = Vector3.Dot(middle - eye.Value, normal) / Vector3.Dot(forward, normal);
                var met = eye.Value + forward * along;
                // Clamped to the box, so a swing that lands past the block's edge still throws
                // from its rim.
                return new Vector3(Mathf.Clamp(met.x, lo.x, hi.x), Mathf.Clamp(met.y, lo.y, hi.y), Mathf.Clamp(met.z, lo.z, hi.z))
                    + normal * 0.01f;
            }
            var jitter = Vector3.Scale(Random.insideUnitSphere * 0.25f,
                Vector3.one - new Vector3(Mathf.Abs(normal.x), Mathf.Abs(normal.y), Mathf.Abs(normal.z)));
            return middle + jitter + normal * 0.01f;
        }

        /// <summary>
        /// The shared particle systems, made the first time anything is dug.
        /// </summary>
        private bool MakeParticles()
        {
            if (dust && glints)
                return true;
            var shader = Shader.Find("Vellevan/Effects");
            if (!shader)
                return false;
            dust = Particles("Dust", shader, true);
            glints = Particles("Glints", shader, false);
            // Both systems must exist together; if either cannot be made, no dust or glints are
            // emitted.
            return dust && glints;
        }

        private ParticleSystem Particles(string name, Shader shader, bool lit)
        {
            var machine = new GameObject(name);
            machine.transform.SetParent(Root, false);
            var p = machine.AddComponent<ParticleSystem>();
            // Cleared before setup, so nothing appears until Emit is called.
            p.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = p.main;
            main.loop = false;
            main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // Start speed is 0 because each emitted particle carries its own velocity.
            main.startSpeed = 0f;                 // every particle brings its own velocity
            main.maxParticles = 256;
            // Dust drifts up a little; glints fall.
            main.gravityModifier = lit ? -0.02f : 0.3f;
            var emission = p.emission;
            emission.enabled = false;
            var shape = p.shape;
            shape.enabled = false;
            var limit = p.limitVelocityOverLifetime;
            limit.enabled = true;
            // The limit is set high enough never to bite; the module is on only for its drag.
            limit.limit = 1000f;
            limit.drag = lit ? 2.2f : 1.5f;
            var size = p.sizeOverLifetime;
            size.enabled = true;
            // Dust puffs out; a glint shrinks away.
            size.size = new ParticleSystem.MinMaxCurve(1f, lit
                ? new AnimationCurve(new Keyframe(0f, 0.6f, 0f, 1.6f), new Keyframe(1f, 1.7f))
                : AnimationCurve.Linear(0f, 1f, 1f, 0.2f));
            var alpha = p.colorOverLifetime;
            alpha.enabled = true;
            var fade = new Gradient();
            fade.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                lit
                    ? new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f), new GradientAlphaKey(0f, 1f) }
                    : new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
            alpha.color = fade;

            var streams = new List<ParticleSystemVertexStream>
            {
                ParticleSystemVertexStream.Position, ParticleSystemVertexStream.Normal,
                ParticleSystemVertexStream.Color, ParticleSystemVertexStream.UV,
            };
            var renderer = machine.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.maxParticleSize = 0.5f;
            renderer.SetActiveVertexStreams(streams);
            var material = new Material(shader) { name = name };
            material.SetTexture(TexId, lit ? EffectPictures.Puff : EffectPictures.Glow);
            // Lit dust uses ordinary alpha blending. Glints use One for the source, which adds
            // their light onto what is behind them.
            material.SetFloat("_Mode", lit ? 1f : 0f);
            material.SetFloat("_SrcBlend", (float)(lit
                ? UnityEngine.Rendering.BlendMode.SrcAlpha : UnityEngine.Rendering.BlendMode.One));
            material.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            // A glint must be a little hotter than a puff to be seen.
            material.SetFloat("_Bright", lit ? 1f : 3.5f);
            material.SetFloat("_Hot", lit ? 0f : 1f);
            material.SetFloat("_Soft", 0.2f);
            material.SetVector("_NearFade", new Vector4(0.15f, 0.5f, 0f, 0f));
            renderer.sharedMaterial = material;
            p.Play();
            return p;
        }

        // --- state ----------------------------------------------------------

        /// <summary>
        /// Bits in the air, each carrying its own velocity, spin and remaining
        /// life, and those put by to be used again.
        /// </summary>
        private readonly List<Chip> chips = new();
        private readonly Stack<Chip> spare = new();

        /// <summary>
        /// Other players are keyed by their server id; those ids are never -1.
        /// </summary>
        private readonly Dictionary<int, Digger> diggers = new(); // key: player id, self is -1
        private readonly List<int> gone = new();

        /// <summary>
        /// Keyed by block id, an unused 0 and the chip variant.
        /// </summary>
        private readonly Dictionary<(ushort, int, int), Mesh> meshes = new();
        private readonly Dictionary<ushort, Color> dustColours = new();
        /// <summary>
        /// When a cell was last seen being dug, and whether by you; BlockSet reads and removes it.
        /// </summary>
        private readonly Dictionary<Cell, (float when, bool own)> dug = new();

        private sealed class Chip
        {
            public Transform T;
            public MeshRenderer R;
            public MeshFilter F;
            public Vector3 Velocity;
            public Vector3 Spin;
            public float Age, Life, Gravity, Drag, Sway, Phase;
            public bool Bounced, Pop;
            public Vector3 Size;
            public Vector3 To;
        }

        /// <summary>
        /// State kept per digger between frames: its current cell, swing timing, last crack stage
        /// and its crack quad.
        /// </summary>
        private sealed class Digger
        {
            public Cell Cell;
            public float NextHit, Seen;
            public int Hits;
            public Vector3 Normal;
            public float Share;
            public Transform Crack;
            public MeshRenderer CrackShown;
            public int Stage;
        }

        private enum Shape { Chunk, Splinter, Leaf, Fibre, Shard, Grain, Big }
    }
}
