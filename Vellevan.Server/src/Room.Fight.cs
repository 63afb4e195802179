using System.Numerics;
using Vellevan.Api;
using Vellevan.Core;
using Vellevan.Net;
using LiteNetLib;

namespace Vellevan.Server;

/// <summary>A running match: a world, the people and animals in it, and a mod.</summary>
public sealed partial class Room : IMatch, IAtlasMatch, IBreathMatch, IChestMatch, IEquipMatch, IHoldingMatch, IScreensMatch, IShootingMatch, ISiteMatch, IToolsMatch, IWordsMatch
{
    /// <summary>The match runs by hand: it is opened to build in and to look at, not for a player to join.</summary>
    public bool ByHand { get; private set; }
    /// <summary>It is opened to look at; on its way to being built in.</summary>
    public bool Looking { get; private set; }
    /// <summary>A block was placed or broken by hand.</summary>
    public event Action<Cell>? Edited;
    /// <summary>Opens an empty match to be built in: the animals stand still, and every placeable block is at hand.</summary>
    public void OpenToBuild()
    {
        // Opening changes the shared rules and lists, so it is done before anyone is sent them.
        if (sessions.Count > 0) throw new InvalidOperationException("a room is opened to build in before anyone joins");
        ByHand = true;
        var rules = Defs.World;
        rules.Flying = true; rules.Building = true; rules.InPlay = false; rules.KeepMapBlocks = false; rules.Collapse = false; rules.VoidKills = false;
        rules.Health = 0; rules.Regen = 0; rules.FallDamage = false;
        rules.BuildMaxY = World.SizeY;
        rules.Reach += WorldRules.BuildReachBonus;
        rules.Backpack = 27;
        rules.Drop = false;
        // Index 0 is skipped in both loops over blocks, as it is in Pick, where cell 0 is taken as
        // no block.
        for (int i = 1; i < Defs.Blocks.Count; i++) Defs.Blocks[i].BreakMs = BuildBreakMs;
        var held = new List<ItemDef>();
        for (int i = 1; i < Defs.Blocks.Count && held.Count < MostItems; i++)
        {
            var block = Defs.Blocks[i];
            if (!block.Placeable) continue;
            // An existing item is reused once at most, so two blocks never share one item.
            var item = Defs.Items.Find(it => it.Kind == ItemKind.Block && it.Block == block.Id && !held.Contains(it))
                       ?? new ItemDef { Name = block.Name, Kind = ItemKind.Block, Block = block.Id };
            held.Add(item);
        }
        Defs.Items.Clear();
        foreach (var item in held)
        {
            // Each item is reset to a stack of 64 that is kept when it runs out, so a builder
            // never runs dry.
            item.Count = 64; item.Ammo = 0; item.LowerTo = 0; item.Trail = 0; item.OnOut = ItemOnOut.Keep;
            Defs.Add(item);
        }
        Defs.Kits.Clear();
        foreach (var menu in Defs.Menus) menu.Entries.Clear();
        foreach (var thing in Defs.Things) thing.Gives = 0;
        Defs.Recipes.Clear();
        foreach (var zone in Map.Zones) { zone.Effects = ZoneEffect.None; zone.Team = -1; zone.Hurt = zone.Heal = 0; }
        // The zone count stays under 255; marks beyond that get no build zone.
        foreach (var mark in Map.Marks)
            if (Map.Zones.Count < World.MostZones)
                Map.Zones.Add(new Zone { Name = "mark " + mark.Name, Min = mark.Cell, Max = mark.Cell, Effects = ZoneEffect.NoBuild | ZoneEffect.NoBreak });
        StandStill();
    }
    /// <summary>Opens an empty match to be flown about and looked at: nothing to build with, and the animals stand still.</summary>
    public void OpenToLook()
    {
        if (sessions.Count > 0) throw new InvalidOperationException("a room is opened to look at before anyone joins");
        ByHand = true; Looking = true;
        var rules = Defs.World;
        rules.Flying = true; rules.Building = false; rules.InPlay = false; rules.VoidKills = false;
        rules.Health = 0; rules.Regen = 0; rules.FallDamage = false; rules.Drop = false;
        rules.Backpack = 0;
        Defs.Items.Clear();
        Defs.Kits.Clear();
        foreach (var menu in Defs.Menus) menu.Entries.Clear();
        foreach (var thing in Defs.Things) thing.Gives = 0;
        Defs.Recipes.Clear();
        foreach (var zone in Map.Zones) { zone.Effects = ZoneEffect.None; zone.Hurt = zone.Heal = 0; }
        StandStill();
    }
    /// <summary>The animals stand where they are: an editor sits still enough to be looked at.</summary>
    void StandStill()
    {
        foreach (var a in animals) { a.Told = true; a.Move = AnimalMove.Stand; a.ToPlayer = null; a.ToAnimal = null; }
        // A flying animal hovers where it is.
        foreach (var a in animals)
            if (a.Flying) { a.HoverSet = a.HoverThere = true; a.HoverX = a.Motion.X; a.HoverY = a.Motion.Y; a.HoverZ = a.Motion.Z; }
        viewDirty = true;
    }
    Hotbar BuildersHotbar()
    {
        // Never more slots than there are items: nine on the bar and the backpack.
        int slots = Math.Min(Defs.Items.Count, 9 + Defs.World.Backpack);
        var ids = new byte[slots]; var counts = new int[slots];
        for (int i = 0; i < slots; i++) { ids[i] = Defs.Items[i].Id; counts[i] = 64; }
        return Hotbar.Of(ids, counts, Defs.World.Backpack);
    }
    void FillAgain(Session s, int slot)
    {
        var hotbar = s.State.Hotbar;
        if (hotbar is null) return;
        // A slot past the bar wraps to the first.
        if (slot >= 9) slot = 0;
        byte item = hotbar.Item(slot);
        if (item != 0) s.State.Hotbar = hotbar.With(slot, item, 64);
    }
    void Pick(Session s, Cell at, int slot)
    {
        var hotbar = s.State.Hotbar;
        ushort cell = World.Get(at);
        if (hotbar is null || cell == 0) return;
        if (slot >= 9) slot = 0;
        var item = Defs.Items.Find(i => i.Kind == ItemKind.Block && i.Block == cell);
        // Nothing changes when the block is already on the bar or has no item.
        if (item is null || hotbar.Find(item.Id) >= 0) return;
        s.State.Hotbar = hotbar.With(slot, item.Id, 64);
    }
    /// <summary>Held in by the editor's flying: a mode asks this, under Flying.</summary>
    public void HoldBuilding(bool hold)
    {
        // A view-only or joined match never gets building turned back on.
        if (!ByHand || Looking) return;   // it cannot build, and never could
        SetRules(!hold, false);
    }
    // ---------------- animals and tools in one fight ----------------

    /// <summary>How many blows missed, and how many landed as criticals by chance, this run.</summary>
    public int Misses { get; private set; }
    public int ChanceCriticals { get; private set; }
    /// <summary>A blow's news was told: to one striker, or to everyone when that is null.</summary>
    public event Action<BlowNews, Session?>? BlowsTold;

    /// <summary>How often a blow from this one gets in: its own rating, or what its animal was born with.</summary>
    public double AccuracyOf(Animal a) => a.OwnAccuracy >= 0 ? a.OwnAccuracy : a.Def.Accuracy;
    /// <summary>How often a blow at this one gets in: its own rating, or what its animal was born with.</summary>
    public double DodgeOf(Animal a) => a.OwnDodge >= 0 ? a.OwnDodge : a.Def.Dodge;
    /// <summary>How often a shot from this one lands on its mark, a share of its spread: its own rating, or what its animal was born with.</summary>
    public double AimOf(Animal a) => a.OwnAim >= 0 ? a.OwnAim : 1 - (a.Def.Shoots?.Spread ?? Shots.Spread) / StrongestPush;
    double SpreadOf(Animal a) => a.OwnAim >= 0 ? Shots.SpreadOf(a.OwnAim) : a.Def.Shoots?.Spread ?? Shots.Spread;

    /// <summary>Sets one of an animal's own fighting numbers; below zero it goes back to what its animal was born with.</summary>
    public void SetAnimalFight(Animal a, AnimalFight what, double value)
    {
        CheckAnimal(a);
        if (double.IsNaN(value)) throw new ArgumentException("a number, not NaN");
        // Every value below zero is stored as -1, which the ...Of readers take as "use what the
        // animal was born with".
        if (value < 0) value = -1;
        else
        {
            if (what == AnimalFight.Accuracy && value > Stats.Most(Stat.Accuracy))
                throw new ArgumentException($"accuracy is a factor from 0 to {Stats.Most(Stat.Accuracy)} (1 is normal), not {value}");
            if (what == AnimalFight.Dodge && value > 0.9)
                throw new ArgumentException($"dodge is the share of blows that miss it, from 0 to {0.9}, not {value}");
            if (what == AnimalFight.Aim && value > 1)
                throw new ArgumentException($"aim is how tight its shots are, from 0 (wild) to 1 (perfect), not {value}");
        }
        if (what == AnimalFight.Accuracy) a.OwnAccuracy = value;
        else if (what == AnimalFight.Dodge) a.OwnDodge = value;
        else a.OwnAim = value;
    }
    (bool, double, double) Judged(ChanceRule rule, uint step, int by, int to, double accuracy, double dodge, double plain)
    {
        var judged = Chance.Judge(rule, step, by, to, accuracy, dodge, plain);
        // A landed blow whose factor is above 1 counts as a chance critical.
        if (judged.Item1 && judged.Item3 > 1) ChanceCriticals++;
        return judged;
    }
    /// <summary>Where a blow's number shows: a little above the middle of the one struck.</summary>
    void Chest(Session s, out long x, out long y, out long z)
    {
        var m = s.State.Motion;
        x = m.X; y = m.Y + Defs.Tuning.Height * 3 / 5; z = m.Z;
    }
    void Chest(Animal a, out long x, out long y, out long z)
    {
        x = a.Motion.X; y = a.Motion.Y + a.Def.Height * 3 / 5; z = a.Motion.Z;
    }
    void Miss(Session? by, Animal? byAnimal, Session? player, Animal? animal, ItemDef? item)
    {
        Misses++;
        long x, y, z;
        if (player is not null) Chest(player, out x, out y, out z);
        else Chest(animal!, out x, out y, out z);
        TellBlow(new BlowNews { Missed = true, X = x, Y = y, Z = z }, null);
        var beast = byAnimal ?? animal;
        Raise("miss", () => Mod.Missed(this, player, by, item, beast));
        Dispatch();
    }
    void ShowAmount(Session? striker, double amount, bool critical, Session? player, Animal? animal)
    {
        // The comparison is written as !(amount > 0) so NaN is skipped too.
        if (!Defs.World.DamageNumbers || striker is null || !(amount > 0)) return;
        long x, y, z;
        if (player is not null) Chest(player, out x, out y, out z);
        else Chest(animal!, out x, out y, out z);
        // The amount goes out as a whole number of tenths, rounded.
        TellBlow(new BlowNews { Tenths = (int)Math.Round(amount * 10), Critical = critical, X = x, Y = y, Z = z }, striker);
    }
    void TellBlow(in BlowNews news, Session? only)
    {
        foreach (var s in sessions)
        {
            // Only welcomed players with a connection hear it; a striker given but not welcomed
            // hears nothing, while BlowsTold is still raised.
            if (!s.Welcomed || s.Peer is null) continue;
            if (only is not null && s != only) continue;
            writer.Reset();
            writer.Byte((byte)Msg.Event);
            writer.Byte((byte)EventKind.Blow);
            ChanceCodec.WriteBlowNews(writer, in news);
            s.Peer.Send(writer.Buffer, 0, writer.Length, 0, DeliveryMethod.ReliableOrdered);
        }
        BlowsTold?.Invoke(news, only);
    }
    bool AskHitting(Session target, Session? by, ItemDef? item, ref double amount, Animal? shotBy)
    {
        // A finished match, a hand run editor, or a restore lets every hit through without asking
        // the mod.
        if (Phase == MatchPhase.Over || ByHand || restoring) return true;
        try
        {
            return Mod.Hitting(this, target, by, item, ref amount, shotBy);
        }
        catch (Exception e)
        {
            log.Warn($"[{Id}] {Info.Id}: hit failed: {e.Message}");
            return true;
        }
    }

    void Breaths()
    {
        // Walks backwards so removing an entry does not skip the one after it.
        for (int i = aimedEffects.Count - 1; i >= 0; i--)
        {
            var lasting = aimedEffects[i];
            if (Tick >= lasting.Ends) { aimedEffects.RemoveAt(i); continue; }
            // An effect ends early when its source leaves: an animal that is gone or has moved to
            // another room, or a player who left or is out. An effect from a place, with neither
            // set, lasts until its end tick.
            bool gone = lasting.FromAnimal is { } animal ? animal.Gone || animal.Room != this
                                                         : lasting.FromPlayer is { } player && (!sessions.Contains(player) || player.State.Out);
            if (!gone) continue;
            aimedEffects.RemoveAt(i);
            // A zero length news with the same serial tells each client to take that effect down.
            var who = new EffectNews { Kind = lasting.Kind, Seconds = 0f, Aimed = true, Serial = lasting.Serial,
                                       From = EffectAim.AtPlace(0, 0, 0), Toward = EffectAim.Ahead };
            foreach (var s in sessions)
                if (s.Welcomed && s.Peer is not null) SendAimed(s, who);
        }
    }
    void WelcomeAimed(Session s)
    {
        var living = new List<EffectNews>();
        foreach (var lasting in aimedEffects)
            if (Tick < lasting.Ends && NewsFor(s, lasting, (lasting.Ends - Tick) / (double)TickRate, out var news))
                living.Add(news);
        Net.BreathCodec.WriteLasting(writer, living);
    }
    /// <summary>Where the burning end of an animal's moves is, turned and each bone carried along.</summary>
    (double x, double y, double z) MouthOf(Animal a)
    {
        Breath.AnimalMouth(a.Def.Figure >= 0 && a.Def.Figure < Defs.Figures.Count ? Defs.Figures[a.Def.Figure] : null, a.Def, out double rx, out double ry, out double rz);
        var (px, py, pz) = Breath.Turned(rx, ry, rz, a.Yaw);
        // Motion is in fixed point, 65536 to a block, and the mouth offset is in blocks, so the
        // motion is turned into blocks before they are added.
        return (a.Motion.X / 65536d + px, a.Motion.Y / 65536d + py, a.Motion.Z / 65536d + pz);
    }
    /// <summary>A player's breathing head, a few bites ahead: where it looks is where it reaches, and where it burns is where its blow lands.</summary>
    (double x, double y, double z) MouthOf(Session s)
    {
        var m = s.State.Motion;
        var (ex, ey, ez) = Breath.Look(s.State.Yaw, s.State.Pitch);
        // A quarter block out from the eye along the look, so a sweep from a player starts just in
        // front of its face.
        return (m.X / 65536d + ex * 0.25, (m.Y + Defs.Tuning.EyeHeight) / 65536d + ey * 0.25, m.Z / 65536d + ez * 0.25);
    }
    /// <summary>The middle of a player, where a blow or a shot lands and where a sweep measures a gap from.</summary>
    (double x, double y, double z) MiddleOf(Session s)
    {
        var m = s.State.Motion;
        return (m.X / 65536d, (m.Y + Defs.Tuning.Height / 2) / 65536d, m.Z / 65536d);
    }
    static (double x, double y, double z) MiddleOf(Animal a) =>
        (a.Motion.X / 65536d, (a.Motion.Y + a.Def.Height / 2) / 65536d, a.Motion.Z / 65536d);
    /// <summary>Where an animation or a sweep starts.</summary>
    (double x, double y, double z) PointOf(in BreathAim from)
    {
        if (from.Player is not null) return MouthOf(InPlay(from.Player, "starts at"));
        if (from.Animal is not null) return MouthOf(Here(from.Animal, "starts at"));
        if (from.Ahead) throw new ArgumentException("a cone or a line starts at a player, an animal or a place: ahead is only where it may point");
        return (from.X / 65536d, from.Y / 65536d, from.Z / 65536d);
    }
    /// <summary>Where an animation, a cone or a line points: toward a player's middle, an animal's middle, or the way it began is.</summary>
    (double x, double y, double z) WayOf(in BreathAim from, in BreathAim toward, (double x, double y, double z) point)
    {
        (double x, double y, double z) there;
        if (toward.Ahead) return Ahead(from);
        if (toward.Player is not null) there = MiddleOf(InPlay(toward.Player, "points at"));
        else if (toward.Animal is not null) there = MiddleOf(Here(toward.Animal, "points at"));
        else there = (toward.X / 65536d, toward.Y / 65536d, toward.Z / 65536d);
        double dx = there.x - point.x, dy = there.y - point.y, dz = there.z - point.z;
        double length = Math.Sqrt(dx * dx + dy * dy + dz * dz);
        // From a place on it, there being no way it faces, a target standing on that place is taken as straight out: from a cell at (0.5, 1.5, 0.5) toward a place at (0.5, 1.5, 0.5).
        if (length < 1e-9) return from.IsPlace ? (0, 0, 1) : Ahead(from);
        return (dx / length, dy / length, dz / length);
    }
    /// <summary>The way from begun in: where a player or an animal looks. A place faces no way.</summary>
    (double x, double y, double z) Ahead(in BreathAim from)
    {
        if (from.Player is not null) { var s = InPlay(from.Player, "starts at"); return Breath.Look(s.State.Yaw, s.State.Pitch); }
        if (from.Animal is not null) return Breath.Look(Here(from.Animal, "starts at").Yaw, 0);
        throw new ArgumentException("a cone or a line from a place cannot point ahead: a place faces no way. Point it at a player, an animal or a place");
    }
    /// <summary>Counts a cone or a line against one tick's share, and ends the run that asks for more, which signs the asker out.</summary>
    void CountSweep()
    {
        // The share starts over at each new tick; with no sweep asked for in a tick, nothing is
        // reset until the next one is.
        if (sweepsTick != Tick) { sweepsTick = Tick; sweepsThisTick = 0; }
        // The seventeenth sweep in one tick throws, and that ends the run that asked.
        if (sweepsThisTick >= MostSweepsATick) throw new InvalidOperationException("at most 16 cones and lines are asked for in one tick, and this is one more: ask for fewer at once (keep a breath's list, or ask every half second)");
        sweepsThisTick++; Sweeps++;
    }
    /// <summary>The numbers a sweep must be agreed on: a cone or a line reaches 0.5 to 48 blocks.</summary>
    static void CheckSweep(double length, double spread, bool cone)
    {
        // NaN is checked by name because every comparison with NaN is false and it would pass the
        // range test.
        if (double.IsNaN(length) || length < 0.5 || length > 48) throw new ArgumentException($"a {(cone ? "cone" : "line")} reaches {Words(0.5)} to {Words(48)} blocks, not {Words(length)}");
        if (cone)
        {
            if (double.IsNaN(spread) || spread < 1 || spread > 90) throw new ArgumentException($"a cone opens {Words(1)} to {Words(90)} degrees to each side, not {Words(spread)}");
        }
        else if (double.IsNaN(spread) || spread < 0.1 || spread > 8) throw new ArgumentException($"a line is {Words(0.1)} to {Words(8)} blocks thick, not {Words(spread)}");
    }
    /// <summary>The would-be targets: players that are in and are not the asker, and animals that are here and are not it.</summary>
    IEnumerable<(Session? player, Animal? animal, (double x, double y, double z) at, double width, double low, double high)> Candidates(SweepWho who, in BreathAim from)
    {
        var got = new List<(Session?, Animal?, (double x, double y, double z) at, double width, double low, double high)>();
        if (who == SweepWho.Players)
        {
            double wide = Defs.Tuning.HalfWidth / 65536d;
            double tall = Defs.Tuning.Height / 65536d;
            foreach (var s in sessions)
                if (!s.State.Out && s != from.Player as Session)
                    got.Add((s, null, MiddleOf(s), wide, s.State.Motion.Y / 65536d, tall));
        }
        else
        {
            foreach (var a in animals)
                if (!a.Gone && a != from.Animal as Animal)
                    got.Add((null, a, MiddleOf(a), a.Def.HalfWidth / 65536d, a.Motion.Y / 65536d, a.Def.Height / 65536d));
        }
        return got;
    }
    /// <summary>True when nothing blocks the sight from one point to the other.</summary>
    bool Seen((double x, double y, double z) from, (double x, double y, double z) to)
    {
        var (ax, ay, az) = Fixed(from);
        return InSight(ax, ay, az, to.x - from.x, to.y - from.y, to.z - from.z);
    }
    List<Swept> IBreathMatch.Cone(BreathAim from, BreathAim toward, double length, double angle, SweepWho who, bool walls) => Cone(from, toward, length, angle, who, walls);
    public List<Swept> Cone(BreathAim from, BreathAim toward, double length, double angle, SweepWho who, bool walls)
    {
        CheckSweep(length, angle, cone: true);
        var point = PointOf(from);
        var dir = WayOf(from, toward, point);
        // Counted only after the numbers and the aim are checked, so a sweep that throws for a bad
        // argument does not use up the tick's share.
        CountSweep();
        double cosine = Math.Cos(angle * Math.PI / 180);
        var found = new List<Swept>();
        foreach (var c in Candidates(who, from))
        {
            double dx = c.at.x - point.x, dy = c.at.y - point.y, dz = c.at.z - point.z;
            double distance = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            // Distance is from the start to the target's middle, so a tall target whose middle is
            // just out of reach is missed even though its feet are in.
            if (distance > length) continue;
            // A target right where it starts is reached whatever way it points.
            if (distance > 1e-9 && (dx * dir.x + dy * dir.y + dz * dir.z) / distance < cosine) continue;
            if (walls && !Seen(point, c.at)) continue;
            found.Add(new Swept { Player = c.player, Animal = c.animal, Distance = distance });
        }
        // Nearest first, so a caller taking the first hit takes the nearest.
        found.Sort((a, b) => a.Distance.CompareTo(b.Distance));
        return found;
    }
    List<Swept> IBreathMatch.Line(BreathAim from, BreathAim toward, double length, double width, SweepWho who, bool walls, out (long x, long y, long z) end) => Line(from, toward, length, width, who, walls, out end);
    public List<Swept> Line(BreathAim from, BreathAim toward, double length, double width, SweepWho who, bool walls, out (long x, long y, long z) end)
    {
        CheckSweep(length, width, cone: false);
        var point = PointOf(from);
        var dir = WayOf(from, toward, point);
        CountSweep();
        double reach = length;
        // Walls cut the line short at the first solid cell it meets, so targets behind a wall fall
        // outside the shortened reach.
        if (walls && Aim.Cast(World, new Vector3((float)point.x, (float)point.y, (float)point.z), new Vector3((float)dir.x, (float)dir.y, (float)dir.z), (float)length,
                              out _, out _, out float wallDistance) && wallDistance < reach) reach = Math.Max(0, wallDistance);
        // The end is given back in fixed point, 65536 to a block, to match how places are sent:
        // 2.5 blocks becomes 163840.
        var (fex, fey, fez) = Fixed((point.x + dir.x * reach, point.y + dir.y * reach, point.z + dir.z * reach));
        end = ((long)fex, (long)fey, (long)fez);
        double half = width / 2;
        var found = new List<Swept>();
        foreach (var c in Candidates(who, from))
        {
            double dx = c.at.x - point.x, dy = c.at.y - point.y, dz = c.at.z - point.z;
            double distance = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            // A cheap cut before the search: a target further than the reach, the half thickness
            // and its own size allows cannot be touched, so Gap is never run for it. The 1.75
            // times the half width is more than the corner of its box, which is about 1.414 times
            // it.
            if (distance > reach + half + c.width * 1.75 + c.high) continue;
            // The box runs from the feet (low) up by its height (high), and its width is a half
            // width each side of the middle.
            if (Gap(point, dir, reach, c.at.x - c.width, c.low, c.at.z - c.width, c.at.x + c.width, c.low + c.high, c.at.z + c.width) > half) continue;
            if (walls && !Seen(point, c.at)) continue;
            found.Add(new Swept { Player = c.player, Animal = c.animal, Distance = distance });
        }
        found.Sort((a, b) => a.Distance.CompareTo(b.Distance));
        return found;
    }
    /// <summary>The nearest the segment from p along d, for no more than reach, comes to a box: in blocks, and 0 when it goes through it.</summary>
    static double Gap((double x, double y, double z) p, (double x, double y, double z) d, double reach, double x0, double y0, double z0, double x1, double y1, double z1)
    {
        double Square(double t)
        {
            double x = p.x + d.x * t, y = p.y + d.y * t, z = p.z + d.z * t;
            double ax = x < x0 ? x0 - x : x > x1 ? x - x1 : 0;
            double ay = y < y0 ? y0 - y : y > y1 ? y - y1 : 0;
            double az = z < z0 ? z0 - z : z > z1 ? z - z1 : 0;
            return ax * ax + ay * ay + az * az;
        }
        double lo = 0, hi = reach;
        // Ternary search keeps the third whose end is nearer the box; the squared gap along a
        // straight segment to a box only falls and then rises, so this narrows to its least. At
        // most 48 rounds, or until the window is under a millionth of a block.
        for (int s = 0; s < 48 && hi - lo > 1e-6; s++) { double a = lo + (hi - lo) / 3, b = hi - (hi - lo) / 3; if (Square(a) <= Square(b)) hi = b; else lo = a; }
        // The two ends are measured as well, so a least that sits at the very start or at full
        // reach is still found when the search stops short of it.
        return Math.Sqrt(Math.Min(Square((lo + hi) / 2), Math.Min(Square(0), Square(reach))));
    }
    ushort IBreathMatch.FacingOf(IMatchPlayer player) => player is Session s ? s.State.Yaw : (ushort)0;
    ushort IBreathMatch.FacingOf(IMatchAnimal animal) => animal is Animal a ? a.Yaw : (ushort)0;
    bool IBreathMatch.PlayAimed(IMatchAnimal animal, int state, int rounds, BreathAim target)
    {
        if (animal is not Animal a) throw new ArgumentException("that is not an animal of this match");
        return PlayAnimal(a, state, rounds, PlayAimOf(target));
    }
    EffectAim PlayAimOf(in BreathAim target)
    {
        if (target.Ahead) return EffectAim.Ahead;
        // A hidden player is aimed at where it stands now, not by its id.
        if (target.Player is not null) { var s = InPlay(target.Player, "aims at"); return s.Hidden ? AtPlace(MiddleOf(s)) : EffectAim.AtPlayer(s.Id); }
        if (target.Animal is not null) return EffectAim.AtAnimal(Here(target.Animal, "aims at").Id);
        return EffectAim.AtPlace(target.X, target.Y, target.Z);
    }
    void CheckBreath()
    {
        bool aimed = Defs.Effects.Exists(e => e.Throw > 0);
        foreach (var move in Defs.Moves)
            foreach (var cue in move.Cues)
                if (cue.Kind == CueKind.Aimed)
                {
                    aimed = true;
                    // Cue seconds are in hundredths, so they are measured against an aimed
                    // effect's 0.1 to 10 seconds, each in hundredths, as the bounds.
                    if (cue.Seconds < Math.Round(0.1 * Moves.Hundredths) || cue.Seconds > Math.Round(10.0 * Moves.Hundredths))
                        throw new InvalidOperationException($"{Info.Id}: the movement '{move.Name}' has an aimed cue lasting {cue.Seconds / (double)Moves.Hundredths:0.##} seconds; one lasts {Words(0.1)} to {Words(10)}");
                }
        foreach (var effect in Defs.Effects)
            if (float.IsNaN(effect.Throw) || effect.Throw < 0 || effect.Throw > StrongestPush || float.IsNaN(effect.Cone) || effect.Cone < 0 || effect.Cone > EffectDef.MostCone)
                throw new InvalidOperationException($"{Info.Id}: the effect '{effect.Name}' is thrown at 0 to {StrongestPush} metres a second within 0 to 60 degrees");
        // Any thrown effect or aimed cue needs content level 36.
        if (aimed && Info.ContentLevel < 36)
            throw new InvalidOperationException($"{Info.Id}: a mode with an effect thrown or aimed needs content level {36}, and says {Info.ContentLevel}");
    }
}
