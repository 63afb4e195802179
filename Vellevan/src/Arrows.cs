using System.Collections.Generic;
using Vellevan.Core;
using Vellevan.Net;
using UnityEngine;

namespace Vellevan
{
    /// Draws the shots in flight: one model per arrow in the snapshot, set
    /// where the simulation put it. A bow's arrow is the level's "arrow"
    /// model, turned along its velocity. A missile is a thrown thing: its
    /// own look's model, or a sphere when the table has none, spun end over
    /// end. A stopped arrow stays until the steps the server counts
    /// (StopSteps) have run, then goes.
    public sealed class Arrows : MonoBehaviour
    {
        /// The scale of a thrown thing in flight.
        public const float ThrownSize = 0.6f;

        /// The scale of a thrown fireball in flight.
        public const float FireballSize = 1.3f;

        /// The running game whose client holds the arrows.
        public Game game;

        /// The level's pictures as things: an arrow in flight and a thing
        /// thrown are the level's own pictures.
        [Tooltip("The level's pictures as things: an arrow in flight and a thing thrown are the level's own pictures.")]
        public PictureModels models;

        /// The effects' own sounds: a stranger's shot, throws included.
        public Sounds sounds;

        /// Explosions and embers (Blasts): a fireball's flame trail.
        [Tooltip("Explosions and embers (Blasts): a fireball's flame trail.")]
        public Blasts blasts;

        /// <summary>
        /// Keyed by the arrow's id, so each arrow gets one model for as long as the client's
        /// snapshot holds that id.
        /// </summary>
        readonly Dictionary<ushort, Drawn> drawn = new Dictionary<ushort, Drawn>();
        /// <summary>
        /// Scratch list reused every frame, so that ids are not removed from drawn while it is
        /// being enumerated.
        /// </summary>
        readonly List<ushort> gone = new List<ushort>();
        EffectsView effects;

        /// <summary>
        /// Looks the effects view up lazily and caches it; it is searched for again on every call
        /// while none exists.
        /// </summary>
        bool Effects()
            => effects
               || (effects = FindFirstObjectByType<EffectsView>()) != null;

        sealed class Drawn
        {
            public Transform Model;
            public bool Seen, Landed, Thrown, Fire;
            public float Trail;
        }

        /// In the frame just drawn: the arrows in flight.
        public int Shown { get; private set; }

        /// Among them thrown things.
        public int ThrownShown { get; private set; }

        /// <summary>
        /// LateUpdate runs after the frame's other updates, so the models sit where the simulation
        /// put them for this frame.
        /// </summary>
        void LateUpdate()
        {
            if (game == null || !game.Playing)
            {
                // Outside play every model is destroyed, so a later game starts with no leftovers.
                Clear();
                return;
            }
            var client = game.Client;
            Shown = ThrownShown = 0;
            // One Flight reused for every arrow and filled by ArrowNow through ref; only its
            // values for the current arrow count.
            Flight f = default;
            foreach (var view in client.Arrows.Values)
            {
                if (!drawn.TryGetValue(view.Id, out var d))
                {
                    // A missile is drawn as a thrown thing, anything else
                    // as an arrow.
                    bool thrown = view.Bow != null && view.Bow.Kind == ItemKind.Throw;
                    // Thrown, Fire and the model are chosen once, when the id is first seen, and
                    // are never redone for that id.
                    drawn[view.Id] = d = new Drawn
                    {
                        Thrown = thrown,
                        Fire = thrown && view.Bow.ShownLook == "fireball",
                        Model = thrown ? MakeThrown(view.Bow) : Make()
                    };
                }
                // When not live, the arrow is hidden and skips sounds, effects and placement for
                // this frame.
                bool live = client.ArrowNow(view, out f);
                // A stopped arrow ends once its StopSteps have run; a bow's
                // arrow kept where it landed stays.
                bool ended = view.Stopped
                    && (view.End != ArrowEnd.Kept || d.Thrown)
                    && (client.RenderTick * 16f - view.Born) / 16f >= view.StopSteps;
                // Only a live arrow that has not ended and has a model is counted and placed
                // below.
                var thisArrow = live && !ended && d.Model != null;
                // A thrown thing the effects carry is hidden: the effect
                // draws it instead of its body.
                bool unseen = thisArrow && (!d.Thrown || view.Bow.FliesWith < 0 || !Effects());
                // Toggled only on a change, so SetActive is not called on every frame.
                if (d.Model && d.Model.gameObject.activeSelf != unseen)
                    d.Model.gameObject.SetActive(unseen);
                if (!live)
                    continue;
                var pos = SceneOrigin.Of(f.X, f.Y, f.Z);

                // Heard once, where it is first seen; not for our own shots.
                if (!d.Seen)
                {
                    d.Seen = true;
                    // Seen is set even when no sound plays, so a shot is never heard late on a
                    // later frame.
                    if (sounds && view.Shooter != client.Id)
                        sounds.PlayAt(d.Thrown ? "throw" : "shoot", pos);
                }
                // Felt once, where it lands.
                if (view.Stopped && !d.Landed
                    && (client.RenderTick * 16f - view.Born) / 16f >= view.StopSteps)
                {
                    // Landed is set once, so the landing sound and effects fire once per arrow id.
                    d.Landed = true;
                    if (sounds && view.End == ArrowEnd.Kept)
                        sounds.PlayAt(d.Thrown ? "drop" : "arrow_land", pos, d.Thrown ? 0.8f : 1f);
                    // Effects at the spot it lands; a freed arrow bursts
                    // with no kind.
                    if (Effects()
                        && view.Bow != null && (view.Bow.FliesWith >= 0 || view.Bow.Bursts >= 0))
                        effects.Landed(view.Id, pos,
                            velocity: new Vector3(f.VX, f.VY, f.VZ).normalized,
                            burst: view.End == ArrowEnd.Freed ? -1 : view.Bow.Bursts);
                }
                // A hidden or ended arrow still gets its landing above, but is not placed or
                // counted.
                if (!thisArrow)
                    continue;
                Shown++;
                // A shot with an effect of its own carries it along.
                if (view.Bow != null && view.Bow.FliesWith >= 0 && Effects())
                    effects.Carry(view.Id, view.Bow.FliesWith, pos, new Vector3(f.VX, f.VY, f.VZ));
                if (d.Thrown)
                {
                    // A thrown thing: where it is, spun end over end (client
                    // animation, never part of the replayed motion).
                    ThrownShown++;
                    d.Model.position = pos;
                    // Spin rates in degrees per second, scaled by frame time, so the spin is the
                    // same at any frame rate.
                    d.Model.Rotate(new Vector3(420f, 250f, 90f) * Time.deltaTime, Space.Self);
                    d.Trail -= Time.deltaTime;
                    // Embers only for a fireball the effects do not carry; a carried one is drawn
                    // by the effect instead.
                    if (d.Fire && blasts && d.Trail <= 0f && view.Bow.FliesWith < 0)
                    {
                        // About forty embers a second at most, whatever the frame rate.
                        d.Trail = 0.025f;
                        blasts.Ember(pos + Random.insideUnitSphere * 0.12f, Random.insideUnitSphere * Arrows.ThrownSize,
                            new Color(1f, Random.Range(0.35f, 0.75f), 0.1f), Random.Range(0.14f, 0.26f), Random.Range(0.25f, 0.45f));
                    }
                }
                else
                {
                    var vel = new Vector3(f.VX, f.VY, f.VZ);
                    // Any non-zero arrow velocity has a non-zero square magnitude; preserve the previous rotation for zero velocity.
                    d.Model.SetPositionAndRotation(pos, vel.sqrMagnitude > 0f ? Quaternion.LookRotation(vel) : d.Model.rotation);
                }
            }
            // Models whose ids left the snapshot are destroyed, so a stale id never keeps a model
            // alive.
            gone.Clear();
            foreach (var item in drawn)
                if (!client.Arrows.ContainsKey(item.Key))
                    gone.Add(item.Key);
            foreach (var id in gone)
            {
                if (drawn[id].Model)
                    Destroy(drawn[id].Model.gameObject);
                drawn.Remove(id);
            }
        }

        /// A thrown thing travelling: its model from the level's table by
        /// its look, else a sphere. Spun in LateUpdate; not part of the
        /// replayed motion.
        Transform MakeThrown(ItemDef item)
        {
            var pivot = new GameObject("Thrown " + item.Name).transform;
            pivot.SetParent(transform, false);
            // Falls back to a sphere when there is no model table or the look has no model.
            if (!(models ? models.Make(item.ShownLook, pivot, true, PictureModels.Shape.Flat) : null))
            {
                var ball = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                // The sphere's collider is removed, so the drawn shot never collides with
                // anything.
                Destroy(ball.GetComponent<Collider>());
                ball.transform.SetParent(pivot, false);
            }
            // Scaled on the pivot, so a table model and the fallback sphere share the same size.
            pivot.localScale = Vector3.one * (item.ShownLook == "fireball" ? Arrows.FireballSize : Arrows.ThrownSize);
            // A random start pose, so thrown things launched together do not spin in step.
            pivot.rotation = Random.rotation;
            return pivot;
        }

        /// An arrow in flight: the level's own "arrow" model, turned along
        /// its velocity in LateUpdate; without one, a thin shaft under a
        /// pivot of its own, lying behind the pivot along its forward.
        Transform Make()
        {
            var model = models ? models.Make("arrow",
                transform, true, PictureModels.Shape.Arrow) : null;
            if (model)
                return model.transform;
            var shaft = GameObject.CreatePrimitive(PrimitiveType.Cube);
            Destroy(shaft.GetComponent<Collider>());
            shaft.transform.SetParent(transform, false);
            // The shaft is 0.8 long and centred at -0.4, so it runs from the pivot back to -0.8;
            // with LookRotation the tip leads.
            var pivot = new GameObject("Arrow").transform;
            pivot.SetParent(transform, false);
            shaft.transform.SetParent(pivot, false);
            shaft.transform.localScale = new Vector3(0.03f, 0.03f, 0.8f);
            shaft.transform.localPosition = new Vector3(0, 0, -0.4f);
            return pivot;
        }

        void Clear()
        {
            foreach (var d in drawn.Values)
                if (d.Model)
                    Destroy(d.Model.gameObject);
            drawn.Clear();
            // ThrownShown is left as it was; LateUpdate resets it before it counts again.
            Shown = 0;
        }
    }
}
