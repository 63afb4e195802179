using System;
using System.Collections.Generic;

namespace Vellevan.Core;

/// <summary>
/// Digging with what is in hand: how fast a block goes, whether it gives its drops, and the wear on
/// the tool. A block's time, tier and material and a tool's speeds and tier are read from the dig
/// table of the version given (Definitions.DigTables), where it has them, else from the definitions.
/// </summary>
public static class Tools
{
    private static DigTable Table(Definitions defs, int version) =>
        version != 0 && defs.DigTables.TryGetValue(version, out var t) ? t : null;

    public static byte MaterialOf(Definitions defs, int version, ushort block) =>
        Table(defs, version) is { } t && t.Blocks.TryGetValue(block, out var b) ? b.Material : defs.Block(block).Material;

    private static int BlockTier(Definitions defs, int version, ushort block) =>
        Table(defs, version) is { } t && t.Blocks.TryGetValue(block, out var b) ? b.Tier : defs.Block(block).Tier;

    /// <summary>A block's time by hand in milliseconds; a table row keeps it in its Seconds.</summary>
    private static int BreakMs(Definitions defs, int version, ushort block) =>
        Table(defs, version) is { } t && t.Blocks.TryGetValue(block, out var b) ? b.Seconds : defs.Block(block).BreakMs;

    /// <summary>How many times as fast as a hand a tool digs each material, at scale 65 536, by material index.</summary>
    public static int[] SpeedsOf(Definitions defs, int version, ItemDef item) =>
        Table(defs, version) is { } t && t.Items.TryGetValue(item.Id, out var i) && i.Speeds != null ? i.Speeds : item.Speeds;

    public static int TierOf(Definitions defs, int version, ItemDef item) =>
        Table(defs, version) is { } t && t.Items.TryGetValue(item.Id, out var i) ? i.Tier : item.Tier;

    /// <summary>The tool in a slot, while it is there to use and not worn out.</summary>
    public static ItemDef Working(Hotbar h, Definitions defs, int slot)
    {
        var def = h != null ? defs.Item(h.Item(slot)) : null;
        return def is { Kind: ItemKind.Tool } && Inventory.Holds(h, slot, defs) ? def : null;
    }

    /// <summary>Whether a tool takes a block down: one it names (or any), of a tier it reaches.</summary>
    public static bool Breaks(Definitions defs, int version, ItemDef tool, ushort block) =>
        tool != null && tool.CanBreak(block) && TierOf(defs, version, tool) >= BlockTier(defs, version, block);

    /// <summary>A block of tier 0 gives its drops to anyone; one of a higher tier only to a whole tool that breaks it.</summary>
    public static bool GivesDrops(Definitions defs, int version, ItemDef item, ItemState state, ushort block) =>
        BlockTier(defs, version, block) == 0
        || item != null && !ItemState.WornOut(state, item) && Breaks(defs, version, item, block);

    /// <summary>Whether breaking a block wears what is in hand: anything that takes time, plants aside.</summary>
    public static bool Wears(Definitions defs, int version, ushort block) =>
        block != 0 && BreakMs(defs, version, block) > 0 && defs.Block(block).Shape != BlockShape.Plant;

    /// <summary>
    /// How fast a player digs a block, at scale 65 536: the hand's rate, times the tool's speed for
    /// the block's material where the tool breaks it (its DigSpeed when it names no speeds), times
    /// the player's own boost, slowed in water and off the ground.
    /// </summary>
    public static int DigSpeed(in PlayerState s, Definitions defs, int slot, ushort block)
    {
        long speed = defs.World.DigHand;
        var tool = Working(s.Hotbar, defs, slot);
        if (tool != null && Breaks(defs, s.DigVersion, tool, block))
        {
            int[] speeds = SpeedsOf(defs, s.DigVersion, tool);
            int m = MaterialOf(defs, s.DigVersion, block);
            speed = speed * (speeds.Length == 0 ? tool.DigSpeed : m < speeds.Length && speeds[m] > 0 ? speeds[m] : Fix.One) >> 16;
        }
        speed = speed * (Fix.One + s.DigBoost) >> 16;
        if (s.Motion.Swimming) speed = speed * defs.World.DigInWater >> 16;
        if (!s.Motion.Grounded) speed = speed * defs.World.DigFlying >> 16;
        return (int)Math.Max(1, Math.Min(int.MaxValue, speed));
    }

    /// <summary>Ticks to break a block, rounded up and never under one: 500 ms at 20 ticks and speed 2 is 5.</summary>
    public static int BreakTicks(in PlayerState s, Definitions defs, int slot, ushort block, int tickRate)
    {
        long speed = DigSpeed(in s, defs, slot, block);
        long ticks = (BreakMs(defs, s.DigVersion, block) * (long)tickRate * Fix.One + 1000 * speed - 1) / (1000 * speed);
        return (int)Math.Max(1, Math.Min(int.MaxValue, ticks));
    }

    /// <summary>
    /// The cells a dig of an area takes: the target first, then the rest of the tool's box, AreaX
    /// across and AreaY up around the target and AreaZ deep away from the eye, that the tool breaks.
    /// </summary>
    public static List<Cell> AreaCells(in PlayerState s, World w, ItemDef hand, Cell target)
    {
        // The box lies along the axis the eye looks down most, from the eye to the target's middle.
        long dx = ((long)target.X << 16) + 32768 - s.Motion.X;
        long dy = ((long)target.Y << 16) + 32768 - s.Motion.Y - w.Defs.Tuning.EyeHeight;
        long dz = ((long)target.Z << 16) + 32768 - s.Motion.Z;
        Cell deep, across, up;
        if (Math.Abs(dy) > Math.Max(Math.Abs(dx), Math.Abs(dz))) { deep = new Cell(0, dy < 0 ? -1 : 1, 0); across = new Cell(1, 0, 0); up = new Cell(0, 0, 1); }
        else if (Math.Abs(dx) >= Math.Abs(dz)) { deep = new Cell(dx < 0 ? -1 : 1, 0, 0); across = new Cell(0, 0, 1); up = new Cell(0, 1, 0); }
        else { deep = new Cell(0, 0, dz < 0 ? -1 : 1); across = new Cell(1, 0, 0); up = new Cell(0, 1, 0); }
        var cells = new List<Cell> { target };
        for (int d = 0; d < hand.AreaZ; d++)
            for (int a = -(hand.AreaX - 1) / 2; a <= hand.AreaX / 2; a++)
                for (int u = -(hand.AreaY - 1) / 2; u <= hand.AreaY / 2; u++)
                {
                    if (d == 0 && a == 0 && u == 0) continue;
                    var c = target.Offset(deep.X * d + across.X * a + up.X * u, deep.Y * d + across.Y * a + up.Y * u,
                        deep.Z * d + across.Z * a + up.Z * u);
                    if (Edits.CanBreak(w, c, s.Team) == EditResult.Ok && Breaks(w.Defs, s.DigVersion, hand, w.Get(c))) cells.Add(c);
                }
        return cells;
    }

    /// <summary>
    /// Wears the item in a slot by n uses, where its kind wears. Returns whether it wore out now; one
    /// worn out leaves its slot empty, unless its kind keeps worn items.
    /// </summary>
    public static bool Use(ref Hotbar h, Definitions defs, int slot, int n)
    {
        var def = defs.Item(h.Item(slot));
        var was = h.State(slot);
        if (def == null || def.Uses <= 0 || n <= 0 || ItemState.WornOut(was, def)) return false;
        var now = ItemState.WithUsed(was, def, (was?.Used ?? 0) + n);
        bool broke = ItemState.WornOut(now, def);
        h = broke && !def.KeepsWorn ? h.With(slot, 0) : h.WithState(slot, now);
        return broke;
    }
}
