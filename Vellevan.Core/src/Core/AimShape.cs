namespace Vellevan.Core;

using System.Numerics;

/// <summary>What one block is: used to show what a pickaxe or a punch will hit, and to put the
/// tile that goes on a face against that face.</summary>
public static class AimShape {
    /// <summary>
    /// A thirty-second of a sixteenth of a block: cuts and joins closer than this count as the same
    /// place, well under the sixteenth that box ends snap to.
    /// </summary>
    private const float Eps = 0.0078125f / 4;

    // --------------------------------------------------------------------------------------
    /// The parts of the block at a cell, each a box of sixteenths rescaled to [0,1]. A bare cell
    /// is the whole block.
    public static void Boxes(World w, Cell c, List<(Vector3 A, Vector3 B)> into)
    {
        into.Clear();
        // A plant has no boxes of its own and gets one fixed stalk, two sixteenths in from each
        // side and 0.85 high.
        if (w.Plant(c))
        {
            float side = 2f / 16;
            into.Add((new Vector3(side, 0, side), new Vector3(1 - side, 0.85f, 1 - side)));
            return;
        }
        // Only a solid cell is asked for boxes; a cell that is not solid, or a solid one with
        // none, falls to the whole block.
        var parts = w.Solid(c.X, c.Y, c.Z) ? w.BoxesAt(c.X, c.Y, c.Z) : null;
        if (parts == null || parts.Length == 0) { into.Add((Vector3.Zero, Vector3.One)); return; }
        foreach (var b in parts)
            into.Add((new Vector3(b.X0, b.Y0, b.Z0) / 16, new Vector3(b.X1, b.Y1, b.Z1) / 16));
    }

    // --------------------------------------------------------------------------------------
    /// What to draw: the outline of the union of the boxes. Every edge of every box is cut at
    /// every plane level with the end of a box, and there is a line wherever the outside of the
    /// solid turns a corner along it; pieces that lie on the same line are joined into one.
    public static void Edges(List<(Vector3 A, Vector3 B)> boxes, List<(Vector3 A, Vector3 B)> into)
    {
        into.Clear();
        var planes = new List<float>(boxes.Count * 2);
        // What cuts a boundary by how much, so that two boxes seen from two sides show the same
        // line rather than each drawing its own near-identical copy one ulp away from the other.
        var keep = new Dictionary<(int Axis, int Y, int Z), List<(float, float)>>();
        for (int axis = 0; axis < 3; axis++)
        {
            // The two axes across the edge, in cyclic order, so each axis sees the other two the
            // same way round.
            int n1 = (axis + 1) % 3, n2 = (axis + 2) % 3;
            planes.Clear();
            foreach (var (a, b) in boxes)
            {
                planes.Add(Get(a, axis));
                planes.Add(Get(b, axis));
            }
            // Sorted so the walk along an edge meets the cut levels in order and each piece starts
            // where the last ended.
            planes.Sort();
            foreach (var (a, b) in boxes)
                for (int side = 0; side < 4; side++)
                {
                    // The corner of the box in this direction.
                    float i1 = (side & 1) == 0 ? Get(a, n1) : Get(b, n1);
                    float i2 = (side & 2) == 0 ? Get(a, n2) : Get(b, n2);
                    float end = Get(b, axis), along = Get(a, axis);
                    foreach (float u in planes)
                    {
                        // Levels at or behind where the edge has got to cut nothing and are
                        // skipped.
                        if (u <= along + Eps) continue;
                        float hi = Math.Min(u, end);
                        // Tested at the middle of the piece, so the corner's state is read away
                        // from any cut at its ends.
                        if (Turns(boxes, axis, n1, n2, (along + hi) / 2, i1, i2))
                        {
                            // Keyed by the edge's position in 256ths, so the same line reached
                            // from two boxes lands in one list even when the floats differ
                            // slightly.
                            var key = (axis, Key(i1), Key(i2));
                            if (!keep.TryGetValue(key, out var run)) keep[key] = run = new List<(float, float)>();
                            run.Add((along, hi));
                        }
                        along = hi;
                        // The edge is done once it reaches the far end of its own box; later
                        // levels lie past it.
                        if (along >= end - Eps) break;
                    }
                }
        }
        foreach (var kv in keep)
        {
            var (axis, k1, k2) = kv.Key;
            int n1 = (axis + 1) % 3, n2 = (axis + 2) % 3;
            // Back from 256ths to block units: a key of 128 is a line at 0.5.
            float i1 = k1 / 256f, i2 = k2 / 256f;
            var runs = kv.Value;
            runs.Sort((x, y) => x.Item1.CompareTo(y.Item1));
            float lo = runs[0].Item1, hi = runs[0].Item2;
            // Runs one past the end so the last open span is written out by the else branch.
            for (int r = 1; r <= runs.Count; r++)
                if (r < runs.Count && runs[r].Item1 <= hi + Eps)
                    hi = Math.Max(hi, runs[r].Item2);
                else
                {
                    into.Add((Point(axis, n1, n2, lo, i1, i2), Point(axis, n1, n2, hi, i1, i2)));
                    if (r < runs.Count) { lo = runs[r].Item1; hi = runs[r].Item2; }
                }
        }
    }

    /// A corner turns when, hugging it, the solid is on only one of the four sides, or on three,
    /// or on exactly two that are diagonally opposite: a checkerboard of two boxes meeting at an
    /// edge.
    private static bool Turns(List<(Vector3, Vector3)> boxes, int axis, int u, int v,
                              float m, float pu, float pv)
    {
        // Each quadrant round the corner is probed eight Eps off the edge, far enough to clear
        // rounding on the box ends.
        bool a = Filled(boxes, axis, u, v, m, pu - 8 * Eps, pv - 8 * Eps);
        bool b = Filled(boxes, axis, u, v, m, pu + 8 * Eps, pv - 8 * Eps);
        bool c = Filled(boxes, axis, u, v, m, pu - 8 * Eps, pv + 8 * Eps);
        bool d = Filled(boxes, axis, u, v, m, pu + 8 * Eps, pv + 8 * Eps);
        int n = (a ? 1 : 0) + (b ? 1 : 0) + (c ? 1 : 0) + (d ? 1 : 0);
        // Two filled on one side is a flat wall with no corner; two filled diagonally is a corner
        // from each box, so it is drawn.
        return n == 1 || n == 3 || (n == 2 && a == d);
    }

    private static bool Filled(List<(Vector3, Vector3)> boxes, int axis, int u, int v,
                               float m, float pu, float pv)
    {
        foreach (var (a, b) in boxes)
        {
            // Strict comparisons: a probe on a box's face counts as outside it.
            if (m <= Get(a, axis) || m >= Get(b, axis)) continue;
            if (pu <= Get(a, u) || pu >= Get(b, u)) continue;
            if (pv <= Get(a, v) || pv >= Get(b, v)) continue;
            return true;
        }
        return false;
    }

    /// <summary>Where a click with a tile would put it: the face, on the side the normal points
    /// to, of the box whose face the point lies nearest to, within a fiftieth of a block both
    /// off the face and past its edges. <c>from</c> and <c>to</c> are the face's two corners;
    /// false when no box has such a face.</summary>
    public static bool Face(List<(Vector3 From, Vector3 To)> boxes, Cell normal, Vector3 point,
                            out Vector3 from, out Vector3 to)
    {
        from = to = default;
        // A zero normal names no face and finds nothing.
        int axis = normal.X != 0 ? 0 : normal.Y != 0 ? 1 : normal.Z != 0 ? 2 : -1;
        if (axis < 0) return false;
        int u = (axis + 1) % 3, v = (axis + 2) % 3;
        bool hi = (axis == 1 ? normal.Y : axis == 0 ? normal.X : normal.Z) > 0;
        float best = float.PositiveInfinity;
        foreach (var (a, b) in boxes)
        {
            float face = hi ? Get(b, axis) : Get(a, axis);
            float gap = Math.Abs(Get(point, axis) - face);
            // Of all faces in reach the nearest wins; a tie keeps the first box.
            if (gap <= 0.02f && gap < best
                && Get(point, u) >= Get(a, u) - 0.02f && Get(point, u) <= Get(b, u) + 0.02f
                && Get(point, v) >= Get(a, v) - 0.02f && Get(point, v) <= Get(b, v) + 0.02f)
            {
                best = gap;
                // The face keeps the box's span on the other two axes and is flattened onto the
                // face level.
                from = With(a, axis, face);
                to = With(b, axis, face);
            }
        }
        return best < float.PositiveInfinity;
    }

    // --------------------------------------------------------------------------------------
    private static int Key(float x) => (int)MathF.Round(x * 256);

    private static float Get(Vector3 p, int axis) => axis == 0 ? p.X : axis == 1 ? p.Y : p.Z;

    private static Vector3 With(Vector3 p, int axis, float x)
        => axis == 0 ? new Vector3(x, p.Y, p.Z) : axis == 1 ? new Vector3(p.X, x, p.Z) : new Vector3(p.X, p.Y, x);

    private static Vector3 Point(int axis, int u, int v, float along, float pu, float pv)
    {
        var p = new Vector3();
        Set(ref p, axis, along); Set(ref p, u, pu); Set(ref p, v, pv);
        return p;
    }

    private static void Set(ref Vector3 p, int axis, float x)
    { if (axis == 0) p.X = x; else if (axis == 1) p.Y = x; else p.Z = x; }
}
