/*
 * Keeps one shown record per entry in the client's thing table. Each frame, LateUpdate drops
 * records whose id has left the table, rebuilds a record's models when its look or copy count
 * changes, then places it. A thing lying on the ground bobs and turns; a carried thing hovers over
 * its carrier or is hidden. Model builds each copy from the first source that works: the level's
 * picture, then a block model, then a tinted cube. Heard is attached to the client's ThingChanged
 * and plays drop and pickup sounds, reading the shown records to decide.
 */
using System.Collections.Generic;
using Vellevan.Core;
using Vellevan.Net;
using UnityEngine;

namespace Vellevan;

/// <summary>
/// Things on the ground: whatever the level strewed about, and anything anyone dropped.
/// Small, bobbing, turning pictures; a carried thing floats above whoever carries it.
/// </summary>
public sealed class ThingsView : MonoBehaviour
{
    public Game game;
    public PlayerView player;
    public Puppets puppets;
    [Tooltip("The level's pictures as things: a thing lying is the picture its kind names.")]
    public PictureModels models;
    public Sounds sounds;

    public const float Size = 0.42f, CarriedSize = 0.5f;
    /// <summary>
    /// Bob is the height swing in scene units, and BobSpeed multiplies time inside the sine.
    /// </summary>
    const float Turn = 90f, // degrees a second
                Bob = 0.08f, BobSpeed = 2.2f;

    const float HeardWithin = 24f; // beyond this, drops and pickups go unheard

    /// <summary>
    /// The gone list is scratch space, reused every frame to collect ids before removing them.
    /// </summary>
    readonly Dictionary<ushort, Shown> shown = new();
    readonly List<ushort> gone = new();

    /// <summary>
    /// This is the client that Heard was last attached to, compared by reference so each new client
    /// is subscribed once.
    /// </summary>
    GameClient? hooked;

    sealed class Shown
    {
        public Transform Root = null!;
        public ThingState State;
        /// <summary>
        /// Models (the copy count) and Look record what the current root was built with, so
        /// LateUpdate can tell when to rebuild.
        /// </summary>
        public int Models;
        public string Look = "";
    }

    /// <summary>How many things are shown.</summary>
    public int Count => shown.Count;
    /// <summary>
    /// Counts only the pickup sounds actually played, not every removal.
    /// </summary>
    public int TakenHeard { get; private set; }

    /// <summary>A dropped thing appears on the ground with a small sound, and a thing taken from the ground goes with another.</summary>
    void Heard(ThingState thing, bool goneNow)
    {
        if (!sounds || game == null || !game.Playing) return;
        if (!goneNow)
        {
            // A drop sounds only for a thing with a negative Kind that is not carried and has no
            // record yet, which means it is newly appearing.
            if (thing.Kind < 0 && !thing.Carried && !shown.ContainsKey(thing.Id))
            {
                var spot = SceneOrigin.Of(thing.X, thing.Y, thing.Z) + Vector3.up * 0.2f;
                // The squared distance is checked against 24² = 576. With no player set, the sound
                // always plays.
                if (!player || (spot - player.Feet).sqrMagnitude <= HeardWithin * HeardWithin) sounds.PlayAt("drop", spot, 0.8f, 1f);
            }
            return;
        }
        // The pickup sound uses the last position stored in the record, not the event's state.
        if (!shown.TryGetValue(thing.Id, out var s) || s.State.Carried) return; // carried: not lying on the ground
        var at = SceneOrigin.Of(s.State.X, s.State.Y, s.State.Z) + Vector3.up * 0.4f;
        if (player && (at - player.Feet).sqrMagnitude > HeardWithin * HeardWithin) return;
        sounds.PlayAt("pickup", at, 0.9f, 1f);
        TakenHeard++;
    }

    void LateUpdate()
    {
        // Leaving play destroys every root and clears hooked, so the next client gets subscribed
        // again.
        if (game == null || !game.Playing)
        {
            foreach (var value in shown.Values)
                if (value.Root) Destroy(value.Root.gameObject);
            shown.Clear();
            hooked = null;
            return;
        }

        var client = game.Client;
        if (!ReferenceEquals(hooked, client))
        {
            hooked = client;
            client.ThingChanged += Heard;
        }

        gone.Clear();
        // Ids are collected first, because removing from a dictionary while enumerating its keys
        // throws.
        foreach (var id in shown.Keys) if (!client.Things.ContainsKey(id)) gone.Add(id);
        foreach (var id in gone)
        {
            if (shown[id].Root) Destroy(shown[id].Root.gameObject);
            shown.Remove(id);
        }

        var now = Time.time;
        foreach (var thing in client.Things.Values)
        {
            if (!shown.TryGetValue(thing.Id, out var record)) shown[thing.Id] = record = new Shown();
            var look = LookOf(client.Defs, in thing);
            // A carried thing is always one copy. Otherwise a Count of 1 gives 1 copy, 3 gives 2,
            // and 7 gives 3.
            var models = thing.Carried ? 1 : thing.Count >= 5 ? 3 : thing.Count >= 2 ? 2 : 1;
            if (!record.Root || record.Look != look || record.Models != models) Make(record, client.Defs, in thing, look, models);
            record.State = thing;
            Place(record, client, now);
        }
    }

    /// <summary>Which look this thing wears, for when it is rebuilt.</summary>
    static string LookOf(Definitions defs, in ThingState thing)
    {
        // A Kind at or above zero indexes defs.Things, and out of range gives an empty look. A
        // negative Kind falls through to the item's look.
        if (thing.Kind >= 0) return thing.Kind < defs.Things.Count ? defs.Things[thing.Kind].Look : "";
        var item = defs.Item(thing.Item);
        return item is null ? "" : item.ShownLook;
    }

    /// <summary>A thing's few copies: the picture laid flat, or the block for a block item.</summary>
    void Make(Shown shown, Definitions defs, in ThingState thing, string look, int models)
    {
        if (shown.Root) Destroy(shown.Root.gameObject);
        shown.Root = new GameObject($"Thing {thing.Id}").transform;
        shown.Root.SetParent(transform, false);
        shown.Look = look;
        shown.Models = models;
        for (var i = 0; i < models; i++)
        {
            var model = Model(defs, in thing, look);
            if (!model) continue;
            model.SetParent(shown.Root, false);
            // Each extra copy is turned i·140° about the root, 0.22 out and 0.08·i lower. The
            // second copy sits at 140° and −0.08; the third at 280° and −0.16.
            if (i > 0) model.localPosition = Quaternion.Euler(0, i * 140f, 0) * new Vector3(0.22f, -0.08f * i, 0);
        }
    }

    Transform Model(Definitions defs, in ThingState thing, string look)
    {
        var holder = new GameObject(look.Length > 0 ? look : "block").transform;
        var picture = look.Length > 0 && models ? models.Make(look, holder, shadows: true, PictureModels.Shape.Flat) : null;
        if (picture)
        {
            var bounds = Bounds(picture);
            var size = Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z));
            // Scales the largest extent to Size. A picture 1.4 across gets a fit of 0.3; near-zero
            // sizes keep a fit of 1.
            var fit = size > 0.001f ? Size / size : 1f;
            picture.transform.localScale *= fit;
            // Bounds are in world space, and the holder is still unparented here, so this moves
            // the bounds' centre onto the holder's origin.
            picture.transform.localPosition -= (bounds.center - holder.position) * fit;
            return holder;
        }

        var item = defs.Item(thing.Item);
        var block = item is { Kind: ItemKind.Block } ? defs.Block(item.Block) : null;
        if (block != null && BlockModel.Make(block, game, holder, 0.3f, shadows: true)) return holder;

        // The last fallback is a 0.3 cube with its collider removed. The colour goes through a
        // property block, so the shared material is unchanged; it is gold when there is no block.
        var cube = GameObject.CreatePrimitive(PrimitiveType.Cube);
        Destroy(cube.GetComponent<Collider>());
        cube.transform.SetParent(holder, false);
        cube.transform.localScale = Vector3.one * 0.3f;
        var renderer = cube.GetComponent<MeshRenderer>();
        if (puppets && puppets.body) renderer.sharedMaterial = puppets.body;
        var properties = new MaterialPropertyBlock();
        properties.SetColor("_BaseColor", block != null ? Hud.Swatch(block) : new Color(1f, 0.8f, 0.2f));
        renderer.SetPropertyBlock(properties);
        return holder;
    }

    static Bounds Bounds(GameObject go)
    {
        var renderers = go.GetComponentsInChildren<Renderer>();
        // With no renderers the bounds have zero size, so Model keeps a fit of 1.
        if (renderers.Length == 0) return new Bounds(go.transform.position, Vector3.zero);
        var bounds = renderers[0].bounds;
        foreach (var r in renderers) bounds.Encapsulate(r.bounds);
        return bounds;
    }

    void Place(Shown shown, GameClient client, float t)
    {
        var thing = shown.State;
        // The phase comes from the id, so neighbouring things do not bob or turn in step.
        var phase = thing.Id * 0.73f;
        if (!thing.Carried)
        {
            shown.Root.gameObject.SetActive(true);
            var at = SceneOrigin.Of(thing.X, thing.Y, thing.Z);
            shown.Root.SetPositionAndRotation(at + Vector3.up * (0.4f + Bob * Mathf.Sin(t * BobSpeed + phase)),
                                              Quaternion.Euler(0, t * Turn + phase * 57f, 0));
            shown.Root.localScale = Vector3.one;
            return;
        }

        var spot = Vector3.zero;
        bool have;
        if (thing.Carrier == client.Id)
        {
            // The player's own carried thing is shown only in third person and while not out, 2.3
            // above the feet.
            have = player && player.ThirdPerson && !client.State.Out;
            spot = player ? player.Feet + Vector3.up * 2.3f : Vector3.zero;
        }
        else have = puppets && puppets.NameSpot(thing.Carrier, out spot);
        // For other carriers the thing is raised 0.45 above their name spot.
        if (have && thing.Carrier != client.Id) spot += Vector3.up * 0.45f;
        shown.Root.gameObject.SetActive(have);
        if (!have) return;
        shown.Root.SetPositionAndRotation(spot, Quaternion.Euler(0, t * Turn, 0));
        // Scaled by 0.5 / 0.42 ≈ 1.19, relative to a lying thing.
        shown.Root.localScale = Vector3.one * (CarriedSize / Size);
    }
}
