/*
 * A UI Toolkit element that paints one small map icon with Painter2D each time it is repainted.
 * Set stores the icon index, fill colour and badge flag and asks for a repaint only when one of
 * them differs. Draw, hooked up in the constructor, reads those fields, fits a unit square at the
 * centre of the content rect and traces the shape named by the icon's entry in Atlas.Icons inside
 * that square.
 */
using Vellevan.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace Vellevan
{
    /// One atlas icon, drawn in vector strokes in a colour it was given:
    /// a star, flag, house, skull, sword, chest or heart by the atlas's
    /// icon names; a name this build doesn't know is drawn as an eye.
    public sealed class AtlasIcon : VisualElement
    {
        /// <summary>
        /// The dark outline colour for every stroke, and the fill for inner details drawn on top of
        /// a shape: the door, eye sockets, lock plate and pupil.
        /// </summary>
        static readonly Color Edge = new Color(0.08f, 0.07f, 0.06f, 0.95f);
        static readonly Color Disc = new Color(0.16f, 0.12f, 0.08f, 0.92f);

        /// <summary>
        /// Until Set is called these are icon 0, white and no badge, so a fresh element draws
        /// Atlas.Icons[0] in white.
        /// </summary>
        byte icon;
        bool badge;
        Color colour = Color.white;

        public AtlasIcon(float size)
        {
            // The icon ignores the pointer, so clicks reach the elements beneath it.
            pickingMode = PickingMode.Ignore;
            style.width = size;
            style.height = size;
            generateVisualContent += Draw;
        }

        /// Which icon this shows in which colour; the badge version draws
        /// a dark disc ringed in its colour behind it.
        public void Set(byte icon, Color colour, bool badge = false)
        {
            // An unchanged call returns here without asking for a repaint.
            if (this.icon == icon && this.colour == colour && this.badge == badge) return;
            this.icon = icon;
            this.colour = colour;
            this.badge = badge;
            // Draw does not run now; it runs on the next repaint.
            MarkDirtyRepaint();
        }

        void Draw(MeshGenerationContext ctx)
        {
            var r = contentRect;
            // s is the side of the largest square that fits the content rect. Below 2 pixels
            // nothing is drawn.
            float s = Mathf.Min(r.width, r.height);
            if (s < 2f) return;
            var p = ctx.painter2D;
            // At maps icon coordinates to pixels around the centre m. For example, with s = 40 and
            // m = (20, 20), At(0.24, 0.08) gives (9.6, 3.2).
            Vector2 m = new Vector2(r.x + r.width / 2f, r.y + r.height / 2f);
            // Icon space 0..1 to pixels (y down).
            Vector2 At(float x, float y) => new Vector2(m.x + (x - 0.5f) * s, m.y + (y - 0.5f) * s);

            if (badge)
            {
                p.fillColor = Disc;
                p.strokeColor = colour;
                // The ring is 7% of the side but never thinner than 1.5 pixels.
                p.lineWidth = Mathf.Max(1.5f, s * 0.07f);
                p.BeginPath();
                // A radius of 0.46 s keeps the stroked ring inside the square.
                p.Arc(m, s * 0.46f, Angle.Degrees(0f), Angle.Degrees(360f));
                p.Fill(UnityEngine.UIElements.FillRule.NonZero);
                p.Stroke();
                // At captures s, so shrinking s here also shrinks every later At point to fit
                // inside the disc. For example, s = 40 becomes 24.8.
                s *= 0.62f;
            }
            // The line width comes from s after any badge shrink, so a badge icon gets thinner
            // strokes.
            p.lineWidth = Mathf.Max(1.2f, s * 0.07f);
            p.strokeColor = Edge;
            p.fillColor = colour;
            p.lineJoin = LineJoin.Round;

            // An icon byte past the end of the table shows the table's last entry.
            switch (Atlas.Icons[Mathf.Clamp(icon, 0, Atlas.Icons.Length - 1)])
            {
                case "star":
                    p.BeginPath();
                    for (int i = 0; i < 10; i++)
                    {
                        // Ten points step 36° from the top, alternating between an outer radius of
                        // 0.47 and an inner radius of 0.2. y is subtracted because pixels run
                        // downward, and the 0.53 centre sits the star slightly low. For example, i
                        // = 0 gives (0.5, 0.06), the top tip.
                        float a = Mathf.PI / 2f + i * Mathf.PI / 5f;
                        float v = i % 2 == 0 ? 0.47f : 0.2f;
                        Vector2 q = At(0.5f + Mathf.Cos(a) * v, 0.53f - Mathf.Sin(a) * v);
                        if (i == 0) p.MoveTo(q); else p.LineTo(q);
                    }
                    p.ClosePath();
                    p.Fill(UnityEngine.UIElements.FillRule.NonZero);
                    p.Stroke();
                    break;
                case "flag":
                    // A pole and a pennant flown to the right.
                    p.BeginPath();
                    // The pole is stroked on its own path and never filled.
                    p.MoveTo(At(0.24f, 0.08f)); p.LineTo(At(0.24f, 0.94f));
                    p.Stroke();
                    p.BeginPath();
                    p.MoveTo(At(0.27f, 0.10f));
                    p.LineTo(At(0.85f, 0.28f));
                    p.LineTo(At(0.27f, 0.48f));
                    p.ClosePath();
                    p.Fill(UnityEngine.UIElements.FillRule.NonZero);
                    p.Stroke();
                    break;
                case "house":
                    p.BeginPath();
                    p.MoveTo(At(0.50f, 0.06f));
                    p.LineTo(At(0.94f, 0.44f));
                    p.LineTo(At(0.82f, 0.44f));
                    p.LineTo(At(0.82f, 0.92f));
                    p.LineTo(At(0.18f, 0.92f));
                    p.LineTo(At(0.18f, 0.44f));
                    p.LineTo(At(0.06f, 0.44f));
                    p.ClosePath();
                    p.Fill(UnityEngine.UIElements.FillRule.NonZero);
                    p.Stroke();
                    // The door is filled in Edge after the body's outline is done, so it gets no
                    // stroke of its own.
                    p.fillColor = Edge;
                    p.BeginPath();
                    p.MoveTo(At(0.42f, 0.92f));
                    p.LineTo(At(0.42f, 0.64f));
                    p.LineTo(At(0.58f, 0.64f));
                    p.LineTo(At(0.58f, 0.92f));
                    p.ClosePath();
                    p.Fill(UnityEngine.UIElements.FillRule.NonZero);
                    break;
                case "skull":
                    p.BeginPath();
                    // Arc radii use s directly rather than At, so they scale the same way as the
                    // points.
                    p.Arc(At(0.5f, 0.42f), s * 0.36f, Angle.Degrees(0f), Angle.Degrees(360f));
                    p.Fill(UnityEngine.UIElements.FillRule.NonZero);
                    p.Stroke();
                    p.BeginPath();
                    p.MoveTo(At(0.32f, 0.64f));
                    p.LineTo(At(0.68f, 0.64f));
                    p.LineTo(At(0.64f, 0.92f));
                    p.LineTo(At(0.36f, 0.92f));
                    p.ClosePath();
                    p.Fill(UnityEngine.UIElements.FillRule.NonZero);
                    p.Stroke();
                    // Both eye sockets are filled in Edge with no outline.
                    p.fillColor = Edge;
                    p.BeginPath();
                    p.Arc(At(0.36f, 0.44f), s * 0.09f, Angle.Degrees(0f), Angle.Degrees(360f));
                    p.Fill(UnityEngine.UIElements.FillRule.NonZero);
                    p.BeginPath();
                    p.Arc(At(0.64f, 0.44f), s * 0.09f, Angle.Degrees(0f), Angle.Degrees(360f));
                    p.Fill(UnityEngine.UIElements.FillRule.NonZero);
                    break;
                case "sword":
                    // Blade to the upper right, guard and grip at the lower
                    // left.
                    p.BeginPath();
                    // The blade is a thin quadrilateral lying along the diagonal.
                    p.MoveTo(At(0.86f, 0.08f));
                    p.LineTo(At(0.94f, 0.16f));
                    p.LineTo(At(0.40f, 0.70f));
                    p.LineTo(At(0.32f, 0.62f));
                    p.ClosePath();
                    p.Fill(UnityEngine.UIElements.FillRule.NonZero);
                    p.Stroke();
                    p.BeginPath();
                    // The guard is a stroke across the blade's base; the next path is the grip,
                    // running down to the lower left.
                    p.MoveTo(At(0.20f, 0.56f));
                    p.LineTo(At(0.46f, 0.82f));
                    p.Stroke();
                    p.BeginPath();
                    p.MoveTo(At(0.34f, 0.70f));
                    p.LineTo(At(0.12f, 0.92f));
                    p.Stroke();
                    break;
                case "chest":
                    p.BeginPath();
                    // The box body is filled and outlined. A stroke at 0.5 marks the lid, then an
                    // Edge lock plate is filled across that line.
                    p.MoveTo(At(0.10f, 0.30f));
                    p.LineTo(At(0.90f, 0.30f));
                    p.LineTo(At(0.90f, 0.86f));
                    p.LineTo(At(0.10f, 0.86f));
                    p.ClosePath();
                    p.Fill(UnityEngine.UIElements.FillRule.NonZero);
                    p.Stroke();
                    p.BeginPath();
                    p.MoveTo(At(0.10f, 0.50f));
                    p.LineTo(At(0.90f, 0.50f));
                    p.Stroke();
                    p.fillColor = Edge;
                    p.BeginPath();
                    p.MoveTo(At(0.44f, 0.44f));
                    p.LineTo(At(0.56f, 0.44f));
                    p.LineTo(At(0.56f, 0.60f));
                    p.LineTo(At(0.44f, 0.60f));
                    p.ClosePath();
                    p.Fill(UnityEngine.UIElements.FillRule.NonZero);
                    break;
                case "heart":
                    p.BeginPath();
                    // Four cubic curves run from the bottom point up the left lobe to the notch at
                    // (0.5, 0.3), then over the right lobe and back down to the point.
                    p.MoveTo(At(0.50f, 0.90f));
                    p.BezierCurveTo(At(0.10f, 0.60f), At(0.02f, 0.30f), At(0.26f, 0.16f));
                    p.BezierCurveTo(At(0.40f, 0.08f), At(0.50f, 0.22f), At(0.50f, 0.30f));
                    p.BezierCurveTo(At(0.50f, 0.22f), At(0.60f, 0.08f), At(0.74f, 0.16f));
                    p.BezierCurveTo(At(0.98f, 0.30f), At(0.90f, 0.60f), At(0.50f, 0.90f));
                    p.ClosePath();
                    p.Fill(UnityEngine.UIElements.FillRule.NonZero);
                    p.Stroke();
                    break;
                // Two curves form an almond outline, and an Edge pupil of radius 0.15 s is filled
                // at its centre.
                default:
                    p.BeginPath();
                    p.MoveTo(At(0.04f, 0.5f));
                    p.BezierCurveTo(At(0.3f, 0.12f), At(0.7f, 0.12f), At(0.96f, 0.5f));
                    p.BezierCurveTo(At(0.7f, 0.88f), At(0.3f, 0.88f), At(0.04f, 0.5f));
                    p.ClosePath();
                    p.Fill(UnityEngine.UIElements.FillRule.NonZero);
                    p.Stroke();
                    p.fillColor = Edge;
                    p.BeginPath();
                    p.Arc(At(0.5f, 0.5f), s * 0.15f, Angle.Degrees(0f), Angle.Degrees(360f));
                    p.Fill(UnityEngine.UIElements.FillRule.NonZero);
                    break;
            }
        }
    }
}
