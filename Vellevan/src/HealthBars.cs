using System.Collections.Generic;
using Vellevan.Core;
using Vellevan.Net;
using UnityEngine;
using UnityEngine.UIElements;

namespace Vellevan;

/// <summary>
/// The health bars the world server asks for: a thin green-to-red bar over
/// every other player and animal near enough to read.
/// </summary>
public sealed class HealthBars
{
    public int Shown { get; private set; }
    /// <summary>The share the last bar put up was drawn for.</summary>
    public int LastShare { get; private set; } = -1;

    public const float Width = 56f;
    public const float Height = 8f;
    /// <summary>How far above the top of an animal its bar stands, in meters. A player's
    /// stands over their name (<see cref="OverName"/>).</summary>
    public const float OverAnimal = 0.35f;
    /// <summary>
    /// Pixels above a player's spot their bar stands, when there is a name to clear: the
    /// name below it, the bar on top, the way Minecraft puts them. With the name hidden
    /// (<see cref="PlayerLooks.NameHidden"/>) the bar drops back onto the spot.
    /// </summary>
    public const float OverName = 26f;

    private sealed class Bar
    {
        public VisualElement Root;
        public VisualElement Fill;
        /// <summary>The share the fill is drawn for, out of 31.</summary>
        public int Share = -1;
    }

    private readonly VisualElement layer;
    private readonly Dictionary<byte, Bar> players = [];
    private readonly Dictionary<ushort, Bar> animals = [];
    private readonly List<byte> playersGone = [];
    private readonly List<ushort> animalsGone = [];

    /// <summary>
    /// The layer fills the names element and ignores picking, so bars never take pointer input from
    /// the UI underneath.
    /// </summary>
    public HealthBars(VisualElement names)
    {
        layer = new VisualElement
        {
            name = "health-bars",
            pickingMode = PickingMode.Ignore,
        };
        layer.style.position = Position.Absolute;
        layer.style.left = 0;
        layer.style.right = 0;
        layer.style.top = 0;
        layer.style.bottom = 0;
        names.Add(layer);
    }

    public void Clear()
    {
        foreach (Bar bar in players.Values)
        {
            bar.Root.RemoveFromHierarchy();
        }
        foreach (Bar bar in animals.Values)
        {
            bar.Root.RemoveFromHierarchy();
        }

        players.Clear();
        animals.Clear();
        Shown = 0;
    }

    private Bar Make(string name)
    {
        VisualElement root = new() { name = name, pickingMode = PickingMode.Ignore };
        root.style.position = Position.Absolute;
        root.style.width = Width;
        root.style.height = Height;
        // Shifted left by half its width and up by its full height, so the left/top set in Place
        // mark the bar's bottom centre.
        root.style.translate = new Translate(Length.Percent(-50), Length.Percent(-100));
        root.style.backgroundColor = new Color(0.08f, 0.06f, 0.06f, 0.78f);
        Ui.Round(root, 3);
        Ui.Border(root, 1, new Color(0f, 0f, 0f, 0.85f));

        VisualElement fill = new() { pickingMode = PickingMode.Ignore };
        fill.style.position = Position.Absolute;
        fill.style.left = 1;
        fill.style.top = 1;
        fill.style.bottom = 1;
        Ui.Round(fill, 2);
        root.Add(fill);

        // New bars start hidden until Place decides they are in view.
        root.style.display = DisplayStyle.None;
        layer.Add(root);
        return new Bar { Root = root, Fill = fill };
    }

    /// <summary>Green when topped up, red when about to go.</summary>
    public static Color FillColour(float share)
    {
        if (share > 0.5f)
        {
            // Above half, yellow blends to green: share 0.75 is halfway between them.
            return Color.Lerp(new Color(1f, 0.82f, 0.18f), new Color(0.30f, 0.86f, 0.32f), (share - 0.5f) * 2f);
        }
        // At or below half, red blends to yellow: share 0 is pure red, 0.5 pure yellow.
        return Color.Lerp(new Color(0.92f, 0.16f, 0.12f), new Color(1f, 0.82f, 0.18f), share * 2f);
    }

    /// <summary>One bar, where there is a reading for it and it is in view; hidden otherwise.</summary>
    private bool Place(Bar b, int share, Vector3 spot, float up, Camera eye, Vector3 from, Vector3 ahead, Vector2 size)
    {
        float dist = Vector3.Distance(spot, from);
        // Hidden when there is no reading (share below zero), at 40 meters or more, behind or
        // inside the near clip plane, or before the panel has a laid-out size (NaN or zero width).
        bool show = share >= 0 && dist < 40f && Vector3.Dot(spot - from, ahead) > eye.nearClipPlane && !float.IsNaN(size.x) && size.x > 0f;
        b.Root.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
        if (!show)
        {
            return false;
        }

        // Width and colour are only restyled when the share changes; Share starts at -1 so the
        // first shown reading always sets them.
        if (share != b.Share)
        {
            b.Share = share;
            float share01 = share / 31f;
            // The fill sits 1 pixel inside the border on each side, so full health is 54 pixels
            // wide; share 15 gives 54 * 15/31, about 26 pixels.
            b.Fill.style.width = Mathf.Max(0f, (Width - 2f) * share01);
            b.Fill.style.backgroundColor = FillColour(share01);
        }
        Vector3 vp = eye.WorldToViewportPoint(spot);
        b.Root.style.left = vp.x * size.x;
        // Viewport y grows upward while panel top grows downward, hence the flip; up lifts the bar
        // by that many pixels.
        b.Root.style.top = (1f - vp.y) * size.y - up;
        // Fully opaque up to 32 meters, then fading linearly to nothing at 40; at 36 meters
        // opacity is 0.5.
        b.Root.style.opacity = Mathf.Clamp01((40f - dist) / 8f);

        Shown++;
        LastShare = share;
        return true;
    }

    /// <summary>
    /// One bar per player and per animal, where the world server asked for them and
    /// the thing sent a reading in its <c>HealthBar</c>.
    /// </summary>
    public void Late(GameClient client, Camera eye, Puppets puppets, AnimalsView animalsView, VisualElement panel)
    {
        // Counts the bars put up this frame; Place adds one for each bar it shows.
        Shown = 0;
        bool show = client.Defs != null && client.Defs.World.HealthBars;
        Vector3 from = eye.transform.position;
        Vector3 ahead = eye.transform.forward;
        Vector2 size = panel.layout.size;

        // Keys are collected first and removed afterwards, since a dictionary cannot be changed
        // while it is being enumerated.
        playersGone.Clear();
        foreach (byte who in players.Keys)
        {
            if (!show || !client.Others.ContainsKey(who))
            {
                playersGone.Add(who);
            }
        }
        foreach (byte who in playersGone)
        {
            players[who].Root.RemoveFromHierarchy();
            players.Remove(who);
        }
        animalsGone.Clear();
        foreach (ushort id in animals.Keys)
        {
            if (!show || !client.Animals.ContainsKey(id))
            {
                animalsGone.Add(id);
            }
        }
        foreach (ushort id in animalsGone)
        {
            animals[id].Root.RemoveFromHierarchy();
            animals.Remove(id);
        }
        // Bars were all removed above when the world turns them off, so nothing is left drawn.
        if (!show)
        {
            return;
        }

        foreach (KeyValuePair<byte, RemoteState> kv in client.Others)
        {
            byte who = kv.Key;
            // A bar is only made once a reading arrives; one that already exists is kept so a
            // later 0 hides it rather than leaving it drawn at the old share.
            if (kv.Value.HealthBar == 0 && !players.ContainsKey(who))
            {
                continue;
            }
            if (!players.TryGetValue(who, out Bar b))
            {
                players[who] = b = Make($"health-{who}");
            }
            // Over the player's name, the way Minecraft puts it, so the name stays readable;
            // on the spot itself once the name is hidden (see NameHidden).
            if (!puppets || !puppets.NameSpot(who, out Vector3 spot))
            {
                b.Root.style.display = DisplayStyle.None;
                continue;
            }
            // The wire value is offset by one: 0 means no reading, so 1 becomes share 0 and 32
            // becomes share 31; anything sent as 0 reaches Place as -1 and hides the bar.
            Place(b, kv.Value.HealthBar - 1, spot, PlayerLooks.NameHidden(client, who) ? 0f : OverName, eye, from, ahead, size);
        }

        foreach (KeyValuePair<ushort, RemoteAnimal> kv in client.Animals)
        {
            ushort id = kv.Key;
            AnimalState s = kv.Value.State;
            if (s.HealthBar == 0 && !animals.ContainsKey(id))
            {
                continue;
            }
            if (!animals.TryGetValue(id, out Bar b))
            {
                animals[id] = b = Make($"health-animal-{id}");
            }
            if (!animalsView || !animalsView.TopOf(id, out Vector3 top))
            {
                b.Root.style.display = DisplayStyle.None;
                continue;
            }
            Place(b, s.HealthBar - 1, top + Vector3.up * OverAnimal, 0f, eye, from, ahead, size);
        }
    }
}
