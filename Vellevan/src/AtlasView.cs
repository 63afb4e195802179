using System;
using System.Collections.Generic;
using Vellevan.Core;
using Vellevan.Net;
using UnityEngine;
using UnityEngine.UIElements;

namespace Vellevan;

/// <summary>
/// The atlas, drawn as a view into the world rather than a map of it: this viewer at the
/// centre, the world turning beneath it, and the things upon it — markers, arrows, names —
/// riding above. One view is kept for the whole match, so opening the atlas does not rebuild
/// anything; only the dials change.
///
/// Nothing here spawns an object per square. One picture per layer, repainted in place; the
/// things that do mark — a name per visible label, an icon per visible marker, an arrow per
/// visible body — are pooled and woken rather than made.
/// </summary>
public sealed class AtlasView : VisualElement
{
    private static readonly Color Gold = new(1f, 0.80f, 0.25f);

    private readonly Hud hud;
    private readonly bool names;
    // The land and the fog sit in the content layer, which is the whole map and is turned
    // and placed as a whole.
    private readonly VisualElement content;
    private readonly VisualElement land, fog, overlay;
    /// <summary>
    /// Scale is in view pixels per world unit. Turn is in clockwise degrees, and 0 keeps the far
    /// edge up.
    /// </summary>
    public float Scale = 1f;
    public float IconSize = 30f;
    public float CentreX, CentreZ, Turn;
    private Label north;
    private readonly List<VisualElement> markerMarks = new List<VisualElement>();
    private readonly List<VisualElement> arrowMarks = new List<VisualElement>();
    private readonly List<VisualElement> labelMarks = new List<VisualElement>();

    /// <summary>The markers drawn for the last viewer — what a click on one is looked up in.</summary>
    public readonly List<AtlasMarker> Drawn = new List<AtlasMarker>();

    public AtlasView(Hud hud, string name, bool names)
    {
        this.hud = hud;
        this.names = names;
        this.name = name;
        style.overflow = Overflow.Hidden;
        style.backgroundColor = AtlasMap.Table;

        // Everything inside turns as one sheet. The content is as large as the whole world
        // and turns about the viewer's own place.
        content = new VisualElement
        {
            name = name + "-content",
            pickingMode = PickingMode.Ignore,
        };
        content.style.position = Position.Absolute;
        content.style.backgroundColor = AtlasMap.Parchment;
        Add(content);

        land = Layer(name + "-land");
        fog = Layer(name + "-fog");
        // Over everything, and never turned: the compass and anything drawn in screen space.
        overlay = new VisualElement { name = name + "-overlay", pickingMode = PickingMode.Ignore };
        overlay.style.position = Position.Absolute;
        overlay.style.left = 0; overlay.style.top = 0; overlay.style.right = 0; overlay.style.bottom = 0;
        Add(overlay);
    }

    /// <summary>One full-world picture, stretched over the content.</summary>
    private VisualElement Layer(string n)
    {
        var l = new VisualElement { name = n, pickingMode = PickingMode.Ignore };
        l.style.position = Position.Absolute;
        l.style.left = 0; l.style.top = 0;
        l.style.backgroundSize = new BackgroundSize(Length.Percent(100), Length.Percent(100));
        content.Add(l);
        return l;
    }

    /// <summary>Where a world point lands, with this viewer at the stated centre.</summary>
    public Vector2 ToView(float x, float z, float sizeZ)
    {
        float w = layout.width, h = layout.height;
        // World z grows towards the far edge while screen y grows downward, hence the minus. For
        // example, with a 400×300 view, Scale 2, centre (100, 50) and no turn, point (110, 40)
        // lands at (220, 170).
        var d = Turned(new Vector2((x - CentreX) * Scale, -(z - CentreZ) * Scale), -Turn);
        return new Vector2(w / 2 + d.x, h / 2 + d.y);
    }

    /// <summary>The world point under a spot in the viewport.</summary>
    public Vector2 ToWorld(Vector2 at)
    {
        float w = layout.width, h = layout.height;
        // This is the inverse of ToView: the screen offset is turned back by +Turn, then unscaled
        // and flipped.
        var d = Turned(new Vector2(at.x - w / 2, at.y - h / 2), Turn);
        return new Vector2(CentreX + d.x / Scale, CentreZ - d.y / Scale);
    }

    /// <summary>A vector turned by clockwise degrees — the direction the arrows turn by.</summary>
    private static Vector2 Turned(Vector2 d, float degrees)
    {
        if (degrees == 0) return d;
        float r = degrees * Mathf.Deg2Rad, c = Mathf.Cos(r), s = Mathf.Sin(r);
        return new Vector2(d.x * c - d.y * s, d.x * s + d.y * c);
    }

    /// <summary>
    /// This unpacks a 0xRRGGBB integer. Any bits above the low 24 are ignored.
    /// </summary>
    private static Color Rgb(int rgb)
        => new Color((rgb >> 16 & 255) / 255f, (rgb >> 8 & 255) / 255f, (rgb & 255) / 255f);

    /// <summary>Repaints the atlas for one viewer.</summary>
    public void Draw(GameClient client, AtlasMap map, List<(Vector2 At, string Text)> labels)
    {
        var h = client.Defs.Atlas;
        float w = layout.width, vh = layout.height;
        // Nothing laid out yet, or nothing to show.
        if (float.IsNaN(w) || w < 2 || map == null) return;

        // The content is the whole world at this scale, positioned so the viewer's point
        // lands in the middle. It turns about that point as one sheet.
        var place = new Vector2(w / 2 - CentreX * Scale,
                                vh / 2 - (map.SizeZ - CentreZ) * Scale);
        content.style.left = place.x;
        content.style.top = place.y;
        content.style.width = map.SizeX * Scale;
        content.style.height = map.SizeZ * Scale;
        // The transform origin is measured in the content's own box. Viewport centre minus content
        // position is therefore the viewer's point, and the sheet turns about the viewer.
        content.style.transformOrigin = new TransformOrigin(new Length(w / 2 - place.x, LengthUnit.Pixel),
                                                            new Length(vh / 2 - place.y, LengthUnit.Pixel), 0);
        content.style.rotate = new Rotate(new Angle(-Turn, AngleUnit.Degree));

        // The land picture at its own step, laid up from the world's bottom edge.
        float lw = (map.Land != null ? map.Land.width * map.Step : map.SizeX) * Scale;
        float lh = (map.Land != null ? map.Land.height * map.Step : map.SizeZ) * Scale;
        land.style.width = lw;
        land.style.height = lh;
        // The land picture may be smaller than the world. Anchoring it to the bottom edge keeps
        // its rows aligned with z = 0.
        land.style.top = map.SizeZ * Scale - lh;
        // The background is reassigned only when the texture differs, which avoids restyling every
        // frame.
        if (map.Land != null && land.style.backgroundImage.value.texture != map.Land)
            land.style.backgroundImage = new StyleBackground(map.Land);

        bool fogged = h.Fog != AtlasFog.None && map.Fog != null;
        fog.style.display = fogged ? DisplayStyle.Flex : DisplayStyle.None;
        if (fogged)
        {
            // The fog picture is sized by its own step and laid up from the bottom edge, like the
            // land.
            float pf = map.FogStep * 16 / map.Fine;
            float fw = map.Fog.width * pf * Scale, fh = map.Fog.height * pf * Scale;
            fog.style.width = fw; fog.style.height = fh;
            fog.style.top = map.SizeZ * Scale - fh;
            if (fog.style.backgroundImage.value.texture != map.Fog)
                fog.style.backgroundImage = new StyleBackground(map.Fog);
        }

        // The fog is looked up in 16-unit cells. For example, x = 37.9 is cast to 37 and shifted
        // to cell 2.
        bool Seen(float x, float z) => !fogged || client.AtlasSeen.Seen((int)x >> 4, (int)z >> 4);
        // A pad lets items just off the edge still draw, so names and icons straddling the border
        // do not pop in and out.
        bool OnView(Vector2 p, float pad) =>
            p.x > -pad && p.y > -pad && p.x < w + pad && p.y < vh + pad;

        // Names: one label each, centred on its place.
        int n = 0;
        if (names && labels != null)
            foreach (var (at, text) in labels)
            {
                if (!Seen(at.x, at.y)) continue;
                var p = ToView(at.x, at.y, map.SizeZ);
                if (!OnView(p, 200)) continue;
                var lab = Take(() =>
                {
                    var t = Ui.Text("", 22, AtlasMap.Ink, true);
                    t.pickingMode = PickingMode.Ignore;
                    t.style.position = Position.Absolute;
                    t.style.translate = new Translate(Length.Percent(-50), Length.Percent(-50));
                    t.style.unityTextAlign = TextAnchor.MiddleCenter;
                    t.style.whiteSpace = WhiteSpace.NoWrap;
                    t.style.letterSpacing = 2;
                    return t;
                }, labelMarks, n++) as Label;
                if (lab.text != text) lab.text = text;
                lab.style.left = p.x;
                lab.style.top = p.y;
            }
        for (int i = n; i < labelMarks.Count; i++)
            labelMarks[i].style.display = DisplayStyle.None;

        // Markers: one icon each, behind the arrows so a walking viewer reads those first.
        Drawn.Clear();
        int m = 0;
        if (((int)h.Shows & 8) != 0)
            foreach (var mk in client.AtlasMarkers)
            {
                var p = ToView(mk.X + 0.5f, mk.Z + 0.5f, map.SizeZ);
                // Drawn takes every marker before the on-view test, so an off-screen marker can
                // still be found.
                Drawn.Add(mk);
                if (!OnView(p, IconSize)) continue;
                var mark = Take(MakeMark, markerMarks, m++);
                (mark[0] as AtlasIcon).Set(mk.Icon,
                    mk.Game ? Gold : Rgb(Atlas.Colours[Mathf.Clamp(mk.Colour, 0, Atlas.Colours.Length - 1)]), mk.Game);
                var msg = mark[1] as Label;
                // Only game markers carry a shown name, and only when names are on. An empty name
                // hides the wash.
                var txt = mk.Game && names ? client.Shown(new Text(mk.Text)) : "";
                if (msg.text != txt) msg.text = txt;
                msg.style.display = txt.Length > 0 ? DisplayStyle.Flex : DisplayStyle.None;
                mark.style.left = p.x;
                mark.style.top = p.y;
            }
        for (int i = m; i < markerMarks.Count; i++)
            markerMarks[i].style.display = DisplayStyle.None;

        // Arrows last, so the things that walk are never hidden behind what stays.
        int a = 0;
        var me = client.State.Motion;
        // The viewer's own arrow always comes first, so it always takes slot 0 of the arrow pool.
        Arrow(ref a, Fix.ToFloat(me.X), Fix.ToFloat(me.Z), client.State.Yaw, Color.white,
              names ? MyName(client) : "", map);

        if (((int)h.Shows & 17) != 0)
            foreach (var (_, o) in client.Others)
            {
                // A body missing from the roster gets team −1 and an empty name, and is drawn in
                // the fallback colour.
                var who = client.Roster.Find(e => e.Id == o.Id);
                int team = who?.Team ?? -1;
                // This skip applies only while bit 16 of Shows is clear and the fog is neither
                // Ground nor Open. Under Teams fog, team-mates still pass.
                if (((int)h.Shows & 16) == 0 && h.Fog != AtlasFog.Party && h.Fog != AtlasFog.None &&
                    !(h.Fog == AtlasFog.Team && team >= 0 && team == MyTeam(client))) continue;
                var colour = team >= 0 && team < client.Teams.Count
                    ? Rgb(client.Teams[team].Colour) : new Color(0.55f, 0.85f, 1f);
                Arrow(ref a, Fix.ToFloat(o.X), Fix.ToFloat(o.Z), o.Yaw,
                      colour, names ? who?.Name ?? "" : "", map);
            }
        for (int i = a; i < arrowMarks.Count; i++)
            arrowMarks[i].style.display = DisplayStyle.None;

        // The compass only has a question to answer when the world is turned. Square with
        // the screen it would always say what the screen already says — the far edge is up —
        // so it is shown only then.
        if (Turn != 0)
        {
            if (north == null)
            {
                north = Ui.Text("N", 16, Ui.Gold, true);
                north.name = name + "-north";
                north.pickingMode = PickingMode.Ignore;
                north.style.position = Position.Absolute;
                north.style.translate = new Translate(Length.Percent(-50), Length.Percent(-50));
                overlay.Add(north);
            }
            // The straight-up of the turned world, carried back out to its place on screen.
            var up = Turned(new Vector2(0, -1), -Turn);
            // N sits on a circle inset 14 pixels inside the smaller half-dimension, so it stays in
            // view on a non-square panel.
            float rim = Mathf.Min(w, vh) / 2 - 14;
            north.style.left = w / 2 + up.x * rim;
            north.style.top = vh / 2 + up.y * rim;
            north.style.display = DisplayStyle.Flex;
        }
        else if (north != null) north.style.display = DisplayStyle.None;
    }

    /// <summary>Whose team, if any and if it can be told.</summary>
    private static int MyTeam(GameClient client) =>
        client.Roster.Find(e => e.Id == client.Id)?.Team ?? -1;

    private static string MyName(GameClient client) =>
        client.Roster.Find(e => e.Id == client.Id)?.Name ?? "";

    /// <summary>A marker: its icon, and its name beneath on a wash of parchment.</summary>
    private VisualElement MakeMark()
    {
        var m = new VisualElement
        {
            pickingMode = PickingMode.Ignore,
            style =
            {
                position = Position.Absolute,
                alignItems = Align.Center,
                translate = new Translate(Length.Percent(-50), -IconSize / 2),
            },
        };
        m.Add(new AtlasIcon(IconSize));
        var l = Ui.Text("", 18, AtlasMap.Ink, true);
        l.pickingMode = PickingMode.Ignore;
        l.style.whiteSpace = WhiteSpace.NoWrap;
        l.style.backgroundColor = new Color(AtlasMap.Parchment.r, AtlasMap.Parchment.g, AtlasMap.Parchment.b, 0.8f);
        Ui.Round(l, 4);
        m.Add(l);
        return m;
    }

    /// <summary>
    /// An arrow: pointed, coloured by who it is, named when names are wanted. The Atlas's
    /// own glyph, pointing up, turned to the heading and inked so it reads on any ground.
    /// </summary>
    private void Arrow(ref int i, float x, float z, ushort yaw, Color colour, string who, AtlasMap map)
    {
        var p = ToView(x, z, map.SizeZ);
        // The label under the arrow has no fixed width, so the wrapper is shifted by half its own
        // width and half the arrow's height to centre the arrow on the point.
        float size = IconSize * .9f;
        var mark = Take(() => {
            var m = new VisualElement { pickingMode = PickingMode.Ignore, style = { position = Position.Absolute, alignItems = Align.Center } };
            var a = new AtlasArrow(size);
            a.style.position = Position.Relative;
            m.Add(a);
            var l = Ui.Text("", 18, AtlasMap.Ink, true);
            l.pickingMode = PickingMode.Ignore;
            l.style.whiteSpace = WhiteSpace.NoWrap;
            m.Add(l);
            m.style.translate = new Translate(Length.Percent(-50), -size / 2);
            return m;
        }, arrowMarks, i++);
        var arrow = mark[0] as AtlasArrow;
        arrow.Set(colour);
        // Yaw counts 4096 steps per turn, so 1024 gives 90°. The overlay is not rotated with the
        // content, so the world's −Turn is applied here as well.
        arrow.style.rotate = new Rotate(new Angle(yaw * 360f / 4096 - Turn, AngleUnit.Degree));
        var label = mark[1] as Label;
        if (label.text != who) label.text = who;
        label.style.display = who.Length > 0 ? DisplayStyle.Flex : DisplayStyle.None;
        mark.style.left = p.x;
        mark.style.top = p.y;
    }

    /// <summary>Takes one mark from a pool, making as many as are wanted and no more.</summary>
    private VisualElement Take(Func<VisualElement> make, List<VisualElement> pool, int i)
    {
        // The pool only grows, up to the largest count ever drawn. Items are hidden rather than
        // removed when fewer are wanted.
        while (pool.Count <= i)
        {
            var v = make();
            // New items join the unturned overlay, so markers, arrows and names stay upright while
            // the world turns.
            overlay.Add(v);
            pool.Add(v);
        }
        pool[i].style.display = DisplayStyle.Flex;
        return pool[i];
    }
}
