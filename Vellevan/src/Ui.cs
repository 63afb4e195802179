using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace Vellevan;

/// <summary>
/// Shared help for the interface's pages, so they all look the same without each carrying its own copy.
/// The surfaces are dark glass with large, weighted text and a warm gold accent.
/// </summary>
public static class Ui
{
    // Shared palette: deep ink glass, soft white ink, one warm gold accent.
    public static readonly Color Ink = new(0.08f, 0.13f, 0.20f, 0.72f);
    public static readonly Color Paper = new(1f, 1f, 1f, 0.95f);
    public static readonly Color Gold = new(1f, 0.78f, 0.18f);
    public static readonly Color Card = new(0.07f, 0.12f, 0.19f, 0.88f);
    public static readonly Color Soft = new(0.76f, 0.83f, 0.93f);
    public static readonly Color Green = new(0.40f, 0.88f, 0.50f);
    public static readonly Color OnGold = new(0.10f, 0.12f, 0.16f);
    public static readonly Color Plain = new(0.24f, 0.36f, 0.52f);
    public static readonly Color Line = new(1f, 1f, 1f, 0.14f);

    /// <summary>
    /// Picks a button's face and ink in Button; Plain is also what any other value gets.
    /// </summary>
    public enum Kind { Main, Plain, Yes, Quiet }

    public static void Round(VisualElement e, float radius)
    {
        e.style.borderTopLeftRadius = radius; e.style.borderTopRightRadius = radius;
        e.style.borderBottomLeftRadius = radius; e.style.borderBottomRightRadius = radius;
    }

    public static void Border(VisualElement e, float width, Color color)
    {
        e.style.borderTopWidth = width; e.style.borderBottomWidth = width; e.style.borderLeftWidth = width; e.style.borderRightWidth = width;
        e.style.borderTopColor = color; e.style.borderBottomColor = color; e.style.borderLeftColor = color; e.style.borderRightColor = color;
    }

    public static void Pad(VisualElement e, float vertical, float horizontal)
    {
        e.style.paddingTop = vertical; e.style.paddingBottom = vertical; e.style.paddingLeft = horizontal; e.style.paddingRight = horizontal;
    }

    public static void NoMargin(VisualElement e)
    {
        e.style.marginTop = 0; e.style.marginBottom = 0; e.style.marginLeft = 0; e.style.marginRight = 0;
    }

    /// <summary>A text label: chosen size and ink, optionally bold; no margins and no side padding.</summary>
    public static Label Text(string text, float size, Color color, bool bold = false, string name = null)
    {
        var label = new Label(text) { name = name };
        // Rich text is off, so text that reaches a label or button is shown exactly as given.
        label.enableRichText = false;
        label.style.fontSize = size;
        label.style.color = color;
        if (bold) label.style.unityFontStyleAndWeight = FontStyle.Bold;
        NoMargin(label);
        label.style.paddingLeft = 0; label.style.paddingRight = 0;
        return label;
    }

    /// <summary>A rounded glass panel; children are placed by the caller inside its padding.</summary>
    public static VisualElement Panel(string name = null, float padding = 24)
    {
        var panel = new VisualElement { name = name, style = { backgroundColor = Card } };
        Round(panel, 18);
        Pad(panel, padding, padding);
        return panel;
    }

    /// <summary>A row of children laid out side by side, vertically centred.</summary>
    public static VisualElement Row()
    {
        return new VisualElement { style = { flexDirection = FlexDirection.Row, alignItems = Align.Center } };
    }

    /// <summary>An un-pickable element that grows to fill (for pushing what follows to the right).</summary>
    public static VisualElement Grow()
    {
        return new VisualElement { pickingMode = PickingMode.Ignore, style = { flexGrow = 1 } };
    }

    /// <summary>
    /// A rounded button: a solid face coloured by its kind, large bold type and a lighter face on hover.
    /// Sizes scale with <paramref name="size"/>.
    /// </summary>
    public static Button Button(string name, string text, System.Action clicked, Kind kind = Kind.Plain, float size = 24)
    {
        Color colour, ink;
        switch (kind)
        {
            case Kind.Main: colour = Gold; ink = OnGold; break;
            case Kind.Yes: colour = new Color(0.22f, 0.62f, 0.34f); ink = Color.white; break;
            // The quiet face is the card colour at 0.78 alpha, and it is the only kind drawn with
            // a border.
            case Kind.Quiet: colour = new Color(Card.r, Card.g, Card.b, 0.78f); ink = Paper; break;
            default: colour = Plain; ink = Color.white; break;
        }
        var button = new Button(clicked) { name = name };
        button.text = text;
        button.enableRichText = false;
        button.style.fontSize = size;
        button.style.unityFontStyleAndWeight = FontStyle.Bold;
        // Everything derives from size: at 24 the button is 48 high, at least 86.4 wide, with 19.2
        // side padding and a 12 radius.
        button.style.height = size * 2f;
        button.style.minWidth = size * 3.6f;
        Pad(button, 0, size * 0.8f);
        NoMargin(button);
        Round(button, size * 0.5f);
        button.style.backgroundColor = colour;
        button.style.color = ink;
        Border(button, kind == Kind.Quiet ? 2 : 0, kind == Kind.Quiet ? new Color(1, 1, 1, 0.35f) : Color.clear);
        // Hover lightens the face only while the button is enabled; leaving always restores the
        // face it had.
        button.RegisterCallback<PointerEnterEvent>(_ => { if (button.enabledInHierarchy) button.style.backgroundColor = Lighter(colour); });
        button.RegisterCallback<PointerLeaveEvent>(_ => { button.style.backgroundColor = colour; });
        return button;
    }

    /// <summary>
    /// Each channel goes up by 0.1, capped at 1, and alpha is raised to at least 0.18 so that
    /// near-clear faces still show a hover.
    /// </summary>
    static Color Lighter(Color c) => new(Mathf.Min(1, c.r + 0.1f), Mathf.Min(1, c.g + 0.1f), Mathf.Min(1, c.b + 0.1f), Mathf.Max(c.a, 0.18f));

    /// <summary>Repaints an existing button and its hover.</summary>
    public static void Colour(Button button, Color back, Color ink)
    {
        button.style.backgroundColor = back; button.style.color = ink;
        // These handlers are added alongside any earlier ones and never replace them. Whichever
        // runs last sets the face.
        button.RegisterCallback<PointerEnterEvent>(_ => { if (button.enabledInHierarchy) button.style.backgroundColor = Lighter(back); });
        button.RegisterCallback<PointerLeaveEvent>(_ => { button.style.backgroundColor = back; });
    }

    public static Color Hex(string hex)
    {
        var value = HexRgb(hex);
        return new Color(((value >> 16) & 0xFF) / 255f, ((value >> 8) & 0xFF) / 255f, (value & 0xFF) / 255f);
    }

    /// <summary>
    /// Only "#" followed by six hex digits is parsed; anything else gives the fallback 0x8C8C99.
    /// </summary>
    public static int HexRgb(string hex) =>
        hex is { Length: 7 } && hex[0] == '#' && int.TryParse(hex.AsSpan(1), System.Globalization.NumberStyles.HexNumber, null, out var value)
            ? value : 0x8C8C99;

    /// <summary>A round, coloured badge (a small dot), for presence and such.</summary>
    public static VisualElement Dot(Color color, float size = 14)
    {
        var dot = new VisualElement { pickingMode = PickingMode.Ignore, style = { width = size, height = size, flexShrink = 0, backgroundColor = color } };
        Round(dot, size / 2);
        return dot;
    }

    /// <summary>Shows or hides an element, avoiding redundant style writes when nothing changes.</summary>
    public static void Show(VisualElement e, bool shown)
    {
        var display = shown ? DisplayStyle.Flex : DisplayStyle.None;
        // The display style is written only when it differs, which avoids needless style writes.
        if (e.style.display != display) e.style.display = display;
    }

    /// <summary>Pins an element to cover its parent (for overlays).</summary>
    public static void Fill(VisualElement e)
    {
        e.style.position = Position.Absolute;
        e.style.left = 0; e.style.right = 0; e.style.top = 0; e.style.bottom = 0;
    }
}
