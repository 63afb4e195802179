using System;
using System.Collections.Generic;
using System.Numerics;

namespace Vellevan.Core;

/// <summary>The door on the building rules. Every way of changing a block in the world asks here whether it may.</summary>
public static class Edits
{
    /// <summary>Whose block, when the caller cares about nobody's. Negative, because a team is never negative, so nothing that means a team can also mean this.</summary>
    public const int AnyTeam = int.MinValue;

    /// <summary>
    /// With no team given, the zone test is asked for nobody in particular.
    /// </summary>
    public static EditResult CanPlace(World w, Cell c, ushort block) => CanPlace(w, c, block, AnyTeam);
    public static EditResult CanPlace(World w, Cell c, ushort block, int team)
    {
        if (!w.Inside(c)) return EditResult.Outside;
        if (c.Y >= w.Defs.World.BuildMaxY) return EditResult.TooHigh;

        // What is in the way. Air is open; a plant gives way to anything but a plant, and a liquid to anything but a plant or a liquid.
        if (w.Get(c) != 0 && (!w.Plant(c) || w.IsPlant(block)) && (!w.Liquid(c) || w.IsPlant(block) || w.IsLiquid(block))) return EditResult.Occupied;

        // Whose ground it is.
        if (!w.ZonesAllowPlacing(c, team)) return EditResult.NotHere;

        // And nothing a platform is standing in.
        if (w.Platforms != null && w.Platforms.InWay(c)) return EditResult.NotHere;

        var def = w.Form(w.FormOf(w.Normal(block)));
        bool below;

        // A block with another half needs the room for it too, by the same rules.
        if (def.Partner != 0)
        {
            // Partner is a signed vertical offset, so the other half may sit above or below.
            var other = new Cell(c.X, c.Y + def.Partner, c.Z);
            if (!w.Inside(other)) return EditResult.Outside;
            if (other.Y >= w.Defs.World.BuildMaxY) return EditResult.TooHigh;
            // Stricter than the first cell: any plant or liquid gives way here, whatever is being
            // placed.
            if (w.Get(other) != 0 && !w.Plant(other) && !w.Liquid(other)) return EditResult.Occupied;
            if (!w.ZonesAllowPlacing(other, team)) return EditResult.NotHere;
            if (w.Platforms != null && w.Platforms.InWay(other)) return EditResult.NotHere;
        }

        // A plant must stand on filled ground.
        if (w.IsPlant(block))
        {
            // A plant needs only the ground under it and skips the neighbour and support tests
            // below.
            if (!w.TopFilled(c.X, c.Y - 1, c.Z)) return EditResult.NothingToHoldIt;
            return EditResult.Ok;
        }

        // And something to hold onto. A block surrounded by air has nothing to hang on.
        below = false;
        // Any one solid neighbour on any side counts, not only the cell beneath despite the name.
        foreach (var side in Cell.Sides)
        {
            if (w.Solid(c.X + side.X, c.Y + side.Y, c.Z + side.Z)) { below = true; break; }
        }
        if (!below) return EditResult.NothingToHoldIt;

        // A solid block must also hold where it is set down.
        if (w.Defs.Block(block).Solid && !Support.WouldHold(w, c, block)) return EditResult.WouldFall;

        return EditResult.Ok;
    }

    /// <summary>What a placed form is, settled: a shaped block over ground whose top falls short of a whole block is sunk to rest on that top.</summary>
    public static ulong Settled(World w, Cell c, ulong value)
    {
        value = w.Normal(value);
        // Already sunk or already shaped values are left as they are, so settling twice changes
        // nothing.
        if (value == 0 || BlockValue.Sink(value) != 0 || BlockValue.Shape(value) != 0) return value;
        var form = w.Form(w.FormOf(value));
        // Two-part blocks, plants and forms with no boxes or no shape are never sunk.
        if (form.Boxes == null || form.Partner != 0 || form.Shape == null || form.Plant) return value;
        var ground = w.FormIn(c.X, c.Y - 1, c.Z);
        if (!ground.Solid || ground.Boxes == null || ground.Partner != 0) return value;
        int top = 0;
        // Box heights are in sixteenths; the tallest top, capped at 16, is the ground's surface.
        foreach (var b in ground.Boxes) top = Math.Max(top, Math.Min(16, (int)b.Y1));
        // Empty ground or a full-height top leaves nothing to sink into.
        if (top <= 0 || top >= 16) return value;
        // A ground top of 10 sixteenths gives a sink of 6, so the block rests on that top.
        return w.Normal(BlockValue.WithSink(value, 16 - top));
    }

    public static EditResult CanPlace(World w, Cell c, ushort block, in MotionState player, int team = AnyTeam, int reachBoost = 0)
    {
        // Reach is tested first, so an out-of-reach cell reports that before any other reason.
        if (!InReach(w, c, player, reachBoost)) return EditResult.OutOfReach;

        // What is set down, settled, so the form tested against the player is the one it ends up with.
        var def = w.Form(w.FormOf(Settled(w, c, block)));

        // A solid block may not stand in the player, nor may its other half.
        bool solid = w.Defs.Block(block).Solid;
        if (solid && Motion.Touches(player, w.Defs.Tuning, c, def.Boxes)) return EditResult.PlayerInTheWay;
        if (solid && def.Partner != 0)
        {
            // The other half is tested in its own upper or lower form, chosen by the sign of the
            // offset.
            var other = w.Form(w.FormOf(w.Normal(BlockValue.WithUpper(block, def.Partner > 0))));
            if (Motion.Touches(player, w.Defs.Tuning, new Cell(c.X, c.Y + def.Partner, c.Z), other.Boxes)) return EditResult.PlayerInTheWay;
        }

        // The player-free rules run last, so player overlap wins over every other refusal.
        return CanPlace(w, c, block, team);
    }

    public static EditResult CanBreak(World w, Cell c, int team = AnyTeam)
    {
        if (!w.Inside(c)) return EditResult.Outside;
        var v = w.Get(c);
        // A cell that cannot be aimed at reads as empty for breaking.
        if (v == 0 || !w.Aimed(c)) return EditResult.NothingThere;
        if (w.Defs.Block(v).BreakMs <= 0) return EditResult.Unbreakable;

        // Skips the lookup entirely while no marks exist.
        var mark = w.Marks.Count > 0 ? w.MarkAt(c) : null;

        // A team's mark on this very block: that team may not break its own.
        bool markHere = mark != null && mark.Team >= 0 && mark.Block == v;
        // Only the marking team is refused; other teams and AnyTeam fall through.
        if (markHere && team == mark.Team) return EditResult.OwnMark;

        // What the map put there, and not what anyone has built, stays when the world keeps its map blocks.
        if (w.Defs.World.KeepMapBlocks && !markHere && !w.IsPlaced(c)) return EditResult.Unbreakable;

        // Tested after the mark and map rules, so those reasons take precedence over a zone
        // refusal.
        if ((w.EffectsAt(c) & ZoneEffect.NoBreak) != 0) return EditResult.NotHere;

        return EditResult.Ok;
    }

    public static EditResult CanBreak(World w, Cell c, in MotionState player, int team = AnyTeam, int reachBoost = 0)
        => InReach(w, c, player, reachBoost) ? CanBreak(w, c, team) : EditResult.OutOfReach;

    /// <summary>Breaks a block and returns whatever that left without support.</summary>
    public static List<Cell> Break(World w, Cell c)
    {
        w.Clear(c);
        // Only the first wave is returned; Collapse repeats the check until nothing more falls.
        return Support.Falling(w);
    }

    /// <summary>Collapses everything that has lost its support, re-examining each time something falls so a whole hanging structure comes down rather than just the block next to the break.</summary>
    public static List<Cell> Collapse(World w)
    {
        var fallen = new List<Cell>();
        // Ends once a pass finds nothing unsupported; each cell is cleared before the next search
        // sees it.
        for (var pass = Support.Falling(w); pass.Count > 0; pass = Support.Falling(w))
        {
            foreach (var c in pass) w.Clear(c);
            fallen.AddRange(pass);
        }
        return fallen;
    }

    /// <summary>Whether a cell is within reach of an eye, measured to the nearest point of the cell rather than to its middle.</summary>
    public static bool InReach(World w, Cell c, in MotionState player, int reachBoost = 0)
    {
        var t = w.Defs.Tuning;
        var dx = Outside(player.X, c.X);
        var dy = Outside(player.Y + t.EyeHeight, c.Y);
        var dz = Outside(player.Z, c.Z);
        // Distances are in 16.16 units, squared in long so large coordinates do not overflow.
        long r = ReachOf(w.Defs, reachBoost);
        return dx * dx + dy * dy + dz * dz <= r * r;
    }

    /// <summary>How far that is with a boost, in 16.16 fixed point: no boost is the world's own reach, a boost of minus one whole or less is no reach at all, and the result is capped.</summary>
    public static int ReachOf(Definitions d, int reachBoost)
    {
        if (reachBoost == 0) return d.World.Reach;
        // A boost is a 16.16 factor added to one: 0x8000 gives 1.5 times the reach, and anything
        // at or below -0x10000 gives 0.
        long r = (long)d.World.Reach * Math.Max(0, (1 << 16) + reachBoost) >> 16;
        // The cap is four times WorldRules.MostReach in the same units.
        return (int)Math.Min(WorldRules.MostReach * 4L, r);
    }

    /// <summary>How far a coordinate lies outside a cell's extent, zero when it is within it.</summary>
    private static long Outside(long at, int cell)
    {
        // A cell spans [cell << 16, (cell + 1) << 16] in 16.16 units.
        long low = (long)cell << 16, high = low + (1 << 16);
        if (at < low) return low - at;
        if (at > high) return at - high;
        return 0;
    }
}
