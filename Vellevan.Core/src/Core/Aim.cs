/*
 * Finds the first block a ray meets within reach by walking the grid one cell boundary at a time
 * and testing each solid cell's sixteenth-of-a-block boxes with slab intersection, so a
 * half-height or shaped block is hit only where it has substance. The shorter Cast overloads
 * forward to the full one. The full Cast checks the starting cell first, then steps along the ray.
 * At each step it tests, in order, a block sunk down from the cell above, the cell's own solid
 * form, and an aimed cell that is not solid.
 */
using System;
using System.Numerics;

namespace Vellevan.Core;

/// <summary>Ray picking against the blocks themselves, to whatever sub-voxel form each one has.</summary>
public static class Aim
{
    /// <summary>
    /// Passing 0 for stops means any solid cell ends the cast, without asking w.Aimed.
    /// </summary>
    public static bool Cast(World w, Vector3 origin, Vector3 direction, float reach, out Cell hit, out Cell face, out float distance)
        => Cast(w, origin, direction, reach, 0, out hit, out face, out distance);

    /// <summary>Stepping cell by cell along the ray and testing each solid cell's boxes, so a block as seen is a block as hit.</summary>
    public static bool Cast(World w, Vector3 origin, Vector3 direction, float reach, AimStops stops, out Cell hit, out Cell face, out float distance)
        => Cast(w, origin, direction, reach, stops, out hit, out face, out distance, out var _);

    /// <summary>The same test, with the point where the ray met the block.</summary>
    public static bool Cast(World w, Vector3 origin, Vector3 direction, float reach, AimStops stops, out Cell hit, out Cell face, out float distance, out Vector3 point)
    {
        hit = default;
        face = default;
        distance = 0;
        point = origin;
        // The direction is normalised so every distance below is in world units along the ray; a
        // near-zero direction returns false with point left at origin.
        float length = direction.Length();
        if (length < 1e-6f) return false;
        direction /= length;

        // Floor maps negative coordinates correctly: -0.5 falls in cell -1, where a plain cast
        // would give 0.
        int x = (int)MathF.Floor(origin.X);
        int y = (int)MathF.Floor(origin.Y);
        int z = (int)MathF.Floor(origin.Z);

        // The loop below tests a cell only after crossing into it, so the cell holding the origin
        // is checked here.
        if (w.Solid(x, y, z))
        {
            var boxes = w.BoxesAt(x, y, z);
            // Null boxes are treated as a whole cell. An origin inside the form is a hit at
            // distance 0 with no face.
            if (boxes == null || InBoxes(origin, x, y, z, boxes))
            {
                // An unaimed cell under stops ends the cast with no hit; it does not look past
                // this cell.
                if (stops == 0 || w.Aimed(x, y, z)) { hit = new Cell(x, y, z); return true; }
                return false;
            }
            // The origin is in the cell but outside its boxes, and the ray may still meet them
            // ahead.
            if (BoxesMet(origin, direction, x, y, z, boxes, out float at, out var side))
            {
                if (at > reach || (stops != 0 && !w.Aimed(x, y, z))) return false;
                hit = new Cell(x, y, z); face = side; distance = at;
                point = origin + direction * at;
                return true;
            }
        }

        int stepX = Math.Sign(direction.X), stepY = Math.Sign(direction.Y), stepZ = Math.Sign(direction.Z);
        // Ray distance to the first boundary on each axis. For example, origin.X 2.3 and
        // direction.X 0.6 give (3 - 2.3) / 0.6 ≈ 1.17, and each later X boundary is Delta = 1 /
        // 0.6 ≈ 1.67 further.
        float nextX = Next(origin.X, direction.X, x), nextY = Next(origin.Y, direction.Y, y), nextZ = Next(origin.Z, direction.Z, z);
        float deltaX = Delta(direction.X), deltaY = Delta(direction.Y), deltaZ = Delta(direction.Z);

        for (;;)
        {
            // Steps across whichever boundary is nearest, with ties going to X, then Y. The face
            // entered points against the step.
            if (nextX <= nextY && nextX <= nextZ)
            {
                distance = nextX; nextX += deltaX; x += stepX; face = new Cell(-stepX, 0, 0);
            }
            else if (nextY <= nextZ)
            {
                distance = nextY; nextY += deltaY; y += stepY; face = new Cell(0, -stepY, 0);
            }
            else
            {
                distance = nextZ; nextZ += deltaZ; z += stepZ; face = new Cell(0, 0, -stepZ);
            }

            // The reach check uses the distance where the ray enters the cell. Box hits inside the
            // cell are checked against reach separately.
            if (distance > reach) return false;

            // A block sunk from the cell above reaches into this one: its boxes are where it stands.
            var sideways = w.AnySettled ? w.SettledInto(x, y, z) : null;
            // The sunk block's boxes are tested at y + 1 because they are stored relative to its
            // own cell, and the hit reports that upper cell.
            if (sideways != null && BoxesMet(origin, direction, x, y + 1, z, sideways, out float sideAt, out var sideFace) && sideAt <= reach
                && (stops == 0 || w.Aimed(x, y + 1, z)))
            {
                // Only where it is the nearest thing the ray reaches here.
                var behind = w.Solid(x, y, z) ? w.BoxesAt(x, y, z) : null;
                // The sunk block wins if this cell is empty, or if this cell's own boxes are
                // missed or lie no nearer. A solid cell with null boxes counts as full, so it wins
                // instead.
                if (!w.Solid(x, y, z) || (behind != null && (!BoxesMet(origin, direction, x, y, z, behind, out float behindAt, out _) || sideAt <= behindAt)))
                {
                    hit = new Cell(x, y + 1, z); face = sideFace; distance = sideAt;
                    point = origin + direction * sideAt;
                    return true;
                }
            }

            if (w.Solid(x, y, z))
            {
                var boxes = w.BoxesAt(x, y, z);
                // Without boxes the hit is at the entry distance, with the face set by the step.
                if (boxes == null)
                {
                    if (stops == 0 || w.Aimed(x, y, z)) { hit = new Cell(x, y, z); point = origin + direction * distance; return true; }
                    return false;
                }
                // The ray passed through the empty part of this cell, so stepping goes on.
                if (!BoxesMet(origin, direction, x, y, z, boxes, out float at, out var side)) continue;
                if (at > reach || (stops != 0 && !w.Aimed(x, y, z))) return false;
                hit = new Cell(x, y, z); face = side; distance = at;
                point = origin + direction * at;
                return true;
            }

            // Aiming at what is not solid: a plant is hit only where its own box is met.
            if (stops == AimStops.Aimed && w.Aimed(x, y, z))
            {
                // A non-plant aimed cell is hit where the ray enters it.
                if (!w.Plant(x, y, z)) { hit = new Cell(x, y, z); point = origin + direction * distance; return true; }
                if (PlantMet(origin, direction, x, y, z, out float plantAt))
                {
                    if (plantAt > reach) return false;
                    hit = new Cell(x, y, z); distance = plantAt; point = origin + direction * plantAt; return true;
                }
            }
        }
    }

    /// <summary>A plant's box, narrower than the cell and shorter than a block.</summary>
    public const float PlantWidth = 0.75f, PlantHeight = 0.85f;

    /// <summary>
    /// The plant box is centred in x and z: width 0.75 spans x + 0.125 to x + 0.875 and rises 0.85
    /// from the cell floor. Because near starts at 0, any part behind the origin is ignored.
    /// </summary>
    private static bool PlantMet(Vector3 o, Vector3 d, int x, int y, int z, out float at)
    {
        float near = 0, far = float.PositiveInfinity;
        at = 0;
        if (!Slab(o.X, d.X, x + (1 - PlantWidth) / 2, x + (1 + PlantWidth) / 2, ref near, ref far)
            || !Slab(o.Y, d.Y, y, y + PlantHeight, ref near, ref far)
            || !Slab(o.Z, d.Z, z + (1 - PlantWidth) / 2, z + (1 + PlantWidth) / 2, ref near, ref far)) return false;
        at = near;
        return true;
    }

    /// <summary>
    /// Narrows the [near, far] interval to where the ray lies between low and high on one axis. If
    /// the ray runs parallel, it either lies inside the slab or misses it.
    /// </summary>
    private static bool Slab(float origin, float direction, float low, float high, ref float near, ref float far)
    {
        if (direction == 0) return origin >= low && origin <= high;
        float a = (low - origin) / direction, b = (high - origin) / direction;
        // With a negative direction the high plane is crossed first, so the two distances swap.
        if (a > b) (a, b) = (b, a);
        if (a > near) near = a;
        if (b < far) far = b;
        return near <= far;
    }

    /// <summary>Whether a point lies inside boxes, in sixteenths of a block from the cell.</summary>
    private static bool InBoxes(Vector3 p, int x, int y, int z, Box[] boxes)
    {
        // Converts to sixteenths relative to the cell, so a point halfway across reads 8. Low
        // edges are inclusive and high edges exclusive.
        float px = (p.X - x) * 16, py = (p.Y - y) * 16, pz = (p.Z - z) * 16;
        foreach (var b in boxes)
            if (px >= b.X0 && px < b.X1 && py >= b.Y0 && py < b.Y1 && pz >= b.Z0 && pz < b.Z1) return true;
        return false;
    }

    /// <summary>The nearest box the ray meets, and the side it entered that box through.</summary>
    private static bool BoxesMet(Vector3 o, Vector3 d, int x, int y, int z, Box[] boxes, out float at, out Cell face)
    {
        // Keeps the nearest entry over all boxes, and infinity means none has been met yet.
        at = float.PositiveInfinity;
        face = default;
        foreach (var b in boxes)
        {
            float near = 0, far = float.PositiveInfinity;
            // If no axis raises near above 0, the ray starts inside the box, and the face stays
            // default.
            int nearAxis = -1;
            if (!Side(o.X, d.X, x + b.X0 / 16f, x + b.X1 / 16f, 0, ref near, ref far, ref nearAxis)
                || !Side(o.Y, d.Y, y + b.Y0 / 16f, y + b.Y1 / 16f, 1, ref near, ref far, ref nearAxis)
                || !Side(o.Z, d.Z, z + b.Z0 / 16f, z + b.Z1 / 16f, 2, ref near, ref far, ref nearAxis)) continue;
            // A tie keeps the earlier box.
            if (near >= at) continue;
            at = near;
            face = nearAxis switch
            {
                0 => new Cell(-Math.Sign(d.X), 0, 0),
                1 => new Cell(0, -Math.Sign(d.Y), 0),
                2 => new Cell(0, 0, -Math.Sign(d.Z)),
                _ => default,
            };
        }
        return at < float.PositiveInfinity;
    }

    /// <summary>
    /// Works like Slab, but also records which axis last pushed near out. That axis is the side the
    /// ray entered through.
    /// </summary>
    private static bool Side(float origin, float direction, float low, float high, int axis, ref float near, ref float far, ref int nearAxis)
    {
        if (direction == 0) return origin >= low && origin <= high;
        float a = (low - origin) / direction, b = (high - origin) / direction;
        if (a > b) (a, b) = (b, a);
        if (a > near) { near = a; nearAxis = axis; }
        if (b < far) far = b;
        return near <= far;
    }

    /// <summary>
    /// This is the distance to the cell's far edge in the direction of travel: cell + 1 when moving
    /// up, cell when moving down, and never when still.
    /// </summary>
    private static float Next(float origin, float direction, int cell) =>
        direction > 0 ? (cell + 1 - origin) / direction : direction < 0 ? (cell - origin) / direction : float.PositiveInfinity;

    private static float Delta(float direction) => direction == 0 ? float.PositiveInfinity : 1 / MathF.Abs(direction);
}
