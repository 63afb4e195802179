using UnityEngine;
using UnityEngine.UIElements;

namespace Vellevan;

/// <summary>
/// An arrow: the atlas's own glyph, drawn as the classic filled pennant with an inked
/// outline. It points up — ahead — and the caller turns it towards its heading.
/// </summary>
public sealed class AtlasArrow : VisualElement
{
    /// <summary>
    /// Starts white so a fresh arrow draws visibly before its first Set call.
    /// </summary>
    private Color colour = Color.white;

    /// <summary>
    /// The size is fixed at construction. The shape scales with contentRect, so only a resize of
    /// the element changes it.
    /// </summary>
    public AtlasArrow(float size)
    {
        pickingMode = PickingMode.Ignore;
        style.position = Position.Absolute;
        style.width = size;
        style.height = size;
        // Stroke follows Fill, so the ink outline sits over the fill's edge and the arrow reads on
        // light and dark ground alike.
        generateVisualContent += ctx =>
        {
            var r = contentRect;
            var p = ctx.painter2D;
            p.fillColor = colour;
            p.strokeColor = new Color(0.08f, 0.07f, 0.06f, 0.95f);
            // The outline width never drops below 1.5 pixels. At a size of 27 it is 27 × 0.08 =
            // 2.16.
            p.lineWidth = Mathf.Max(1.5f, r.width * .08f);
            p.lineJoin = LineJoin.Round;
            p.BeginPath();
            // The tip sits near the top and the notch at 72% of the height, so an unrotated arrow
            // points up, towards the far edge.
            p.MoveTo(new Vector2(r.x + r.width * .50f, r.y + r.height * .06f));
            p.LineTo(new Vector2(r.x + r.width * .90f, r.y + r.height * .92f));
            p.LineTo(new Vector2(r.x + r.width * .50f, r.y + r.height * .72f));
            p.LineTo(new Vector2(r.x + r.width * .10f, r.y + r.height * .92f));
            p.ClosePath();
            p.Fill();
            p.Stroke();
        };
    }

    /// <summary>Repaints only when the colour actually changes.</summary>
    public void Set(Color c)
    {
        // Set runs every frame for every arrow, so an unchanged colour must not queue a repaint.
        if (colour == c) return;
        colour = c;
        MarkDirtyRepaint();
    }
}
