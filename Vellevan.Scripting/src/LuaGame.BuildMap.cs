using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;

using Lua;
using Lua.Standard;

using Vellevan.Core;
using Vellevan.Api;

namespace Vellevan.Scripting;

public sealed partial class LuaGame : Mod, ISiteMaker, ISiteRules
{
    /// <summary>
    /// Fails the level when the map leaves a plant with no solid block under it.
    /// </summary>
    private void PlantsStand(GameMap map, Definitions defs)
    {
        if (!defs.Blocks.Exists(b => b.Shape == BlockShape.Plant)) return;
        var asking = map.Asking;
        var first = (ushort)0;
        var count = 0;
        var cells = new List<string>();
        if (asking.Lazy)
        {
            // Only the cells the recipe planted are looked at, read chunk by chunk.
            var plants = new List<(int x, int y, int z)>();
            foreach (var st in map.Recipe.Steps)
                if (st.Kind == MapRecipe.StepKind.Cells)
                    foreach (var c in st.Cells)
                    { if (asking.IsPlant(c.Value.Kind())) plants.Add((c.X, c.Y, c.Z)); }
                else if (st.Kind == MapRecipe.StepKind.Fill && asking.IsPlant(st.Value.Kind()))
                    for (var y = st.Y0; y <= st.Y1; y++)
                        for (var z = st.Z0; z <= st.Z1; z++)
                            for (var x = st.X0; x <= st.X1; x++) plants.Add((x, y, z));
            var o = new int[plants.Count];
            for (var i = 0; i < o.Length; i++) o[i] = i;
            // Indices are sorted rather than the cells themselves, so each result lands back at
            // its cell's own index. The order groups cells by 16-wide column chunk (x >> 4, then z
            // >> 4), and the index breaks ties so the order is total and repeatable.
            Array.Sort(o, (a, b) =>
            {
                var (ax, _, az) = plants[a];
                var (bx, _, bz) = plants[b];
                // For example, x = 17 and x = 31 both shift to chunk 1, while x = 32 falls in
                // chunk 2.
                return (ax >> 4) == (bx >> 4)
                    ? (az >> 4) == (bz >> 4)
                        ? a.CompareTo(b)
                        : (az >> 4).CompareTo(bz >> 4)
                    : (ax >> 4).CompareTo(bx >> 4);
            });
            var valueAt = new ushort[plants.Count];
            var filledBelow = new bool[plants.Count];
            // Reads go in chunk order so each chunk is visited in one run. The checks below still
            // run in recipe order, because the results are stored by original index.
            foreach (var i in o)
            {
                var (x, y, z) = plants[i];
                // The block under the plant is asked for at y - 1. For a plant at y = 0 that is
                // below the map, and what TopFilled gives there decides the result.
                valueAt[i] = asking.Get(x, y, z); filledBelow[i] = asking.TopFilled(x, y - 1, z);
            }
            for (var i = 0; i < plants.Count; i++)
                CheckPlant(plants[i].x, plants[i].y, plants[i].z, valueAt[i], filledBelow[i]);
        }
        else
            for (var y = 0; y < asking.SizeY; y++)
                for (var z = 0; z < asking.SizeZ; z++)
                    for (var x = 0; x < asking.SizeX; x++)
                        CheckCell(x, y, z);
        if (first == 0) return;
        var name = defs.Block(first).Name;
        var at = Declared.Map.Pieces.FindLast(PlantPiece);
        var group = $"the map leaves the plant \"{name}\" over nothing at {string.Join(", ", cells)}{(count > cells.Count ? $" and {count - cells.Count} more cells" : "")}: " +
            "a plant stands on a solid block. Lay scatter and plants after the pieces that shape the ground (islands, fills, keeps), and empty no ground under them";
        throw at != null ? PieceFail(at, at.Kind == "scatter" ? null : "block", group)
                         : new ScriptFail(group, declaredAt["map"]);

        void CheckCell(int x, int y, int z) => CheckPlant(x, y, z, asking.Get(x, y, z), asking.TopFilled(x, y - 1, z));
        // A plant standing on nothing is counted, all of the first such kind, the first five places kept to show.
        void CheckPlant(int x, int y, int z, ushort b, bool standing)
        {
            if (b == 0 || !asking.IsPlant(b) || first != 0 && b != first || standing) return;
            first = b;
            count++;
            if (cells.Count < 5) cells.Add($"{{ {x}, {y}, {z} }}");
        }
        bool PlantPiece(Piece p) => p.Block == name || p.Kinds != null && Array.IndexOf(p.Kinds, name) >= 0;
    }

    /// <summary>
    /// Lays a flight of stairs climbing towards the piece's facing; a run twice
    /// as long as it climbs is laid in slabs and full blocks. Unless open, the
    /// steps are filled down to the bottom.
    /// </summary>
    private static void Stairs(GameMap map, Definitions defs, ushort block, Piece p)
    {
        var along = p.Facing == Facing.North || p.Facing == Facing.South;
        var climbs = p.Y2 - p.Y + 1;
        var over = along ? p.Z2 - p.Z + 1 : p.X2 - p.X + 1;
        // A run of exactly twice the climb is laid at half steps. With climbs = 3 and over = 6, k
        // = 0..5 gives levels 0,0,1,1,2,2, as slab, block, slab, block and so on. Any other run
        // uses one stair per line, and its levels go up to p.Y + over - 1, which can pass Y2 when
        // over > climbs.
        var half = over == 2 * climbs;
        var stair = ValueOf(defs, block, new ShapeWords { Cut = "stair", Facing = Compass[(int)p.Facing] });
        var slab = ValueOf(defs, block, new ShapeWords { Cut = "slab" });
        int first = along ? p.X : p.Z, last = along ? p.X2 : p.Z2;
        for (var k = 0; k < over; k++)
        {
            // The flight starts at the edge opposite its facing and climbs towards it. Facing
            // north, it starts at Z and rises as z grows; facing south, it starts at Z2 and rises
            // as z shrinks.
            var line = p.Facing == Facing.North ? p.Z + k
                : p.Facing == Facing.South ? p.Z2 - k
                : p.Facing == Facing.East ? p.X + k : p.X2 - k;
            var level = p.Y + (half ? k / 2 : k);
            // An even step is the slab and an odd step the full block, so each pair rises by one
            // whole block.
            var piece = half ? k % 2 == 0 ? slab : block : stair;
            for (var across = first; across <= last; across++)
            {
                var x = along ? across : line;
                var z = along ? line : across;
                map.Set(x, level, z, piece);
                if (!p.Open)
                    for (var below = p.Y; below < level; below++) map.Set(x, below, z, block);
            }
        }
    }

    /// <summary>
    /// Builds a level's map. withBuilt (the default) sets down the places'
    /// standing blocks; blocksOnly stops once the blocks, marks and plants
    /// are down, without generators, keepers, zones, animals, effects,
    /// spawns or labels.
    /// </summary>
    private GameMap Build(Definitions defs, bool withBuilt = true, bool blocksOnly = false)
    {
        var map = new GameMap(Declared.Map.SizeX, Declared.Map.SizeY,
                              Declared.Map.SizeZ, defs, MakeTerrain(defs, Declared.Map));
        map.World.NoSky = !Declared.Map.Sky;
        copiesFigures.Clear();
        siteMarks.Clear();
        siteStanding.Clear();
        foreach (var p in Declared.Map.Pieces)
            switch (p.Kind)
            {
                case "island":
                    map.Island(p.X, p.Z, p.RX, p.RZ, p.Top,
                                   Block("grass"), Block("earth"), Block("stone"));
                    break;
                case "pillar":
                    map.Pillar(p.X, p.Z, p.Bottom, p.Top, Block(p.Block));
                    break;
                case "fill":
                    map.Fill(p.X, p.Y, p.Z, p.X2, p.Y2, p.Z2,
                                 p.Block == "air" ? (ushort)0 : ValueOf(defs, Block(p.Block), p.Shape));
                    break;
                case "stairs":
                    Stairs(map, defs, Block(p.Block), p);
                    break;
                case "place":
                    // A site named in a map: the whole site, where the map puts it.
                    var namedSite = SiteNamed(p.Structure);
                    if (namedSite != null) { PlaceSite(map, defs, p, namedSite); break; }
                    PlaceStructure(map, defs, p); break;
                case "tunnel":
                    CarveTunnel(map, defs, p); break;
                case "bridge":
                    LayBridge(map, defs, p); break;
                case "keep":
                    // GroundAt below 0 means no ground in that column. A keep is placed from the
                    // ground as it stands at this point in the piece order, so pieces laid later
                    // do not count.
                    if (map.GroundAt(p.X, p.Z) < 0)
                        throw PieceFail(p, "at", $"keep {{ team = \"{p.Team}\" }} has no ground at {{ {p.X}, {p.Z} }}: put it on an island, or after the piece it stands on");
                    map.Keep(p.X, p.Z, p.Facing, TeamIndex(p.Team), p.Team,
                                 Block("castle stone"), Block(p.Team + " cloth"));
                    break;
                case "scatter":
                    Scatter(map, defs, p); break;
                case "platform":
                    CutPlatform(map, p); break;
            }
        // A passage cuts a hole through whatever is standing, so it is laid
        // after every piece that can stand.
        foreach (var p in Declared.Map.Pieces)
            if (p.Kind == "passage")
                LayPassage(map, PassageOf(p), Block(p.Block));
        // The places' marks, laid on the standing ground.
        foreach (var p in Declared.Map.Pieces)
            if (p.Kind == "mark")
            {
                var h = p.Y;
                if (p.OnGround)
                {
                    // Height is one above the highest ground. With no ground, GroundAt below 0
                    // gives h <= 0, which is refused below.
                    h = map.GroundAt(p.X, p.Z) + 1;
                    if (h <= 0)
                        throw PieceFail(p, "at", $"mark \"{p.Name}\" at {{ {p.X}, {p.Z} }} has no ground under it: give its height, at = {{ {p.X}, 20, {p.Z} }}, or put it on an island");
                    // A column whose ground is at the topmost layer leaves no room above it.
                    if (h >= Declared.Map.SizeY)
                        throw PieceFail(p, "at", $"mark \"{p.Name}\" at {{ {p.X}, {p.Z} }} would stand above the top of the map");
                }
                map.AddMark(p.Name, new Cell(p.X, h, p.Z), Block(p.Block),
                            p.Team == null ? -1 : TeamIndex(p.Team), p.Use);
            }
        // Site marks go after the map's own marks and before the plant check, so the check sees
        // every block and mark.
        LaySiteMarks(map, defs);
        // After every block and mark is down.
        PlantsStand(map, defs);
        // With withBuilt false, the sites' standing blocks are left out, but the map is still
        // finished the same way.
        if (withBuilt) LayBuilt(map, defs);
        if (blocksOnly)
        {
            // Built() is called on both return paths. A map from blocksOnly has every block but
            // none of the placed things.
            map.Built();
            return map;
        }
        // The generators and the keepers.
        foreach (var p in Declared.Map.Pieces)
            if (p.Kind == "generator" || p.Kind == "keeper")
            {
                int floor;
                if (p.OnGround)
                {
                    // As with marks, no ground gives floor <= 0, which fails. Unlike marks, there
                    // is no check against the top of the map here.
                    floor = map.GroundAt(p.X, p.Z) + 1;
                    if (floor <= 0)
                        throw PieceFail(p, "at", $"{p.Kind} \"{p.Name}\" at {{ {p.X}, {p.Z} }} has no ground under it: give its height, at = {{ {p.X}, 20, {p.Z} }}, or put it on an island");
                }
                else floor = p.Y;
                // Positions are fixed-point values at the middle of the cell, not at its corner.
                long mx = Fix.MiddleOf(p.X), mz = Fix.MiddleOf(p.Z);
                if (p.Kind == "generator")
                    map.Generators.Add(new Generator
                    {
                        Name = p.Name, X = mx, Y = Fix.Of(floor), Z = mz,
                        Thing = defs.ThingIndex(p.Gives),
                        EveryMs = (int)Math.Round(p.Every * 1000.0), Holds = p.Holds,
                    });
                else
                    map.Keepers.Add(new Keeper
                    {
                        Name = p.Name, X = mx, Y = Fix.Of(floor), Z = mz,
                        Yaw = (ushort)GameMap.Yaw(p.Facing), Look = p.Look,
                        Menu = defs.MenuIndex(p.Menu),
                        Holds = KeeperHolds(defs, p),
                    });
            }
        LaySiteStanding(map, defs);
        // The places' effect areas.
        foreach (var p in Declared.Map.Pieces)
            if (p.Kind == "zone")
                map.Zones.Add(new Zone
                {
                    Name = p.Name, Tag = p.Tag,
                    Team = p.Team == null ? -1 : TeamIndex(p.Team),
                    Min = new Cell(p.X, p.Y, p.Z), Max = new Cell(p.X2, p.Y2, p.Z2),
                    Effects = p.Effects, Hurt = p.Hurt, Heal = p.Heal,
                    Air = p.Air != null && !p.Air.Empty ? p.Air : null, Physics = p.Physics?.Copy(),
                    Show = p.Show, Colour = p.Colour,
                    Block = p.Show == ZoneShow.Pool ? Block(p.Block) : (ushort)0,
                    Shown = p.Shown,
                });
        // The level's own animals.
        foreach (var p in Declared.Map.Pieces)
            if (p.Kind == "animal")
                PlaceHerd(map, defs, p);
        // Figures gathered from copied sites while laying the pieces above are placed as herds
        // after the level's own animals.
        foreach (var p in copiesFigures)
            PlaceHerd(map, defs, p);
        foreach (var p in Declared.Map.Pieces)
            if (p.Kind == "effect")
            {
                var kind = defs.EffectIndex(p.Effect);
                if (kind < 0)
                {
                    var names = defs.Effects.ConvertAll(e => e.Name);
                    throw PieceFail(p, "kind", names.Count > 0
                        ? $"effect: kind \"{p.Effect}\" is not an effect the game defines{Words.Suggest(p.Effect, names)}; its effects are {Words.List(names)}"
                        : $"effect: kind \"{p.Effect}\": the game defines no effects. Define it first: effects {{ {p.Effect} = {{ rate = 10, life = 1 }} }}");
                }
                // A rate of zero or less would show nothing at a fixed place, so it is refused
                // rather than placed.
                if (defs.Effects[kind].Rate <= 0f)
                    throw PieceFail(p, "kind", $"effect: \"{p.Effect}\" lasts no time (rate = 0), so nothing would show at a place: give it a rate, or fire it from the rules with effect(\"{p.Effect}\", where)");
                // The limit is checked before adding, so at most 128 effects are ever placed.
                if (map.World.Effects.Count >= World.MostEffects)
                    throw PieceFail(p, null, $"a map has at most {World.MostEffects} effects at places");
                // An effect set on the ground sits one above the ground. With no ground this gives
                // 0, which still passes the bounds check.
                var effY = p.OnGround ? map.GroundAt(p.X, p.Z) + 1 : p.Y;
                if (p.X < 0 || p.X >= map.World.SizeX || p.Z < 0 || p.Z >= map.World.SizeZ
                    || effY < 0 || effY >= map.World.SizeY)
                    throw PieceFail(p, "at", $"effect.at {{ {p.X}, {(p.OnGround ? "" : p.Y + ", ")}{p.Z} }} is outside the map, which is {map.World.SizeX} across, {map.World.SizeY} up and {map.World.SizeZ} along (counting from 0)");
                map.World.Effects.Add(new PlacedEffect
                {
                    Kind = kind, X = Fix.MiddleOf(p.X), Y = Fix.MiddleOf(effY), Z = Fix.MiddleOf(p.Z),
                });
            }
        // The spawns.
        foreach (var p in Declared.Map.Pieces)
            if (p.Kind == "spawn")
            {
                // The message says "below or above": GroundAt below 0 means the column holds no
                // block at all.
                if (map.GroundAt(p.X, p.Z) < 0)
                    throw PieceFail(p, "at", $"spawn \"{p.Name}\" at {{ {p.X}, {p.Z} }} has nothing to stand on: no block anywhere below or above it");
                map.SpawnOn(p.X, p.Z, GameMap.Yaw(p.Facing),
                            p.Team == null ? -1 : TeamIndex(p.Team), p.Name);
            }
        // Labels, screens and the platform-way check run last, once every placed thing is down.
        LayLabels(map, defs);
        LayScreens(map, defs);
        CheckPlatformWays(map);
        map.Built();
        return map;

        ushort Block(string name) => Resolve(name, (null, defs));
    }

    /// <summary>
    /// What this level remembers, or null if it remembers nothing.
    /// </summary>
    public override MemoryShape Remembers
        => Declared.Remembers;

    /// <summary>
    /// The level's own words for the game's things (the items, the kits,
    /// the blocks, the counters, the animals, the teams, the texts), plus none.
    /// </summary>
    public override HashSet<string> LevelWords
        => levelWords;

    /// <summary>
    /// Carries on with the given match after the given time away, firing the
    /// level's wake event.
    /// </summary>
    public override void Wake(IMatch m, double away)
    {
        // The match is set before the event fires, so handlers for wake can already reach match
        // and memory.
        match = m;
        Fire("wake", new LuaValue[] { away });
    }

    // ── the memory: the store's shape and what it reads as
    // ───────────────────────────────────────────────────

    private void MemoryLanguage()
    {
        api["remembers"] = Declaration("remembers", ReadRemembers);
        // memory = {...}: the world's one store, read and written through its names.
        var memory = new LuaTable();
        // Both the reading and writing sides look the name up afresh on every access, so the table
        // always follows the current match's memory.
        memory.Metatable = Locked(
            (_, key) => { var (m, i) = Remembered(WorldMemory("memory"), key, "memory", "world"); return ToLua(m[i]); },
            (_, key, value) => { var (m, i) = Remembered(WorldMemory("memory"), key, "memory", "world"); m.Set(i, FromLua(m.Names[i], value, "memory")); });
        api["memory"] = memory;
    }

    private Memory WorldMemory(string what)
    {
        InMatch(what);
        // Memory is null when the level declares no world part in remembers.
        return match.Memory ?? throw new ScriptFail(what + ": this level remembers nothing for the world. Declare what it remembers at the top of the file, like remembers { world = { day = 1 } }", 0);
    }

    /// <summary>
    /// p.memory: one table per player, kept while the player may come back.
    /// Once more than 64 are kept, the tables of players no longer in the
    /// match are dropped before a new one is made.
    /// </summary>
    private LuaValue PlayerMemory(IMatchPlayer player)
    {
        // The same Lua table is handed back for a player each time, so scripts can compare it or
        // hold on to it.
        if (playerMemories.TryGetValue(player, out var memory)) return memory;

        // The cleanup starts only once more than 64 tables are kept, that is from 65 on. If every
        // kept player is still in the match, nothing is dropped and the dictionary keeps growing.
        if (playerMemories.Count > 64)
        {
            var gone = new List<IMatchPlayer>();
            foreach (var id in playerMemories.Keys)
                if (!players.ContainsKey(id)) gone.Add(id);
            foreach (var id in gone) playerMemories.Remove(id);
        }
        memory = new LuaTable();
        memory.Metatable = Locked(
            (_, key) => { var (m, i) = Remembered(OfPlayer(player), key, "p.memory", PlayerWord); return ToLua(m[i]); },
            (_, key, value) => { var (m, i) = Remembered(OfPlayer(player), key, "p.memory", PlayerWord); m.Set(i, FromLua(m.Names[i], value, "p.memory")); });
        playerMemories[player] = memory;
        return memory;
    }

    /// <summary>
    /// The player's own memory, or the fault if the player is gone or the
    /// level remembers nothing of its players.
    /// </summary>
    private Memory OfPlayer(IMatchPlayer player)
    {
        InMatch("p.memory");
        if (!players.ContainsKey(player)) throw new ScriptFail("p.memory: that player is no longer in the match", 0);
        return player.Memory ?? throw new ScriptFail("p.memory: this level remembers nothing of its players. Declare what it remembers at the top of the file, like remembers { player = { xp = 0 } }", 0);
    }

    private static ValueTuple<Memory, int> Remembered(Memory store, LuaValue key, string what, string part)
    {
        // A key that is not a string is named by its shown form. That form never matches a
        // declared name, so it falls through to the fault.
        var name = key.Type == LuaValueType.String ? key.Read<string>() : Fields.Show(key);
        var i = store.IndexOf(name);
        if (i >= 0) return (store, i);
        var names = store.Names.ConvertAll(n => n.Name);
        throw new ScriptFail(names.Count == 0
            ? $"{what}.{name}: this level remembers nothing for the {part}. Declare it at the top of the file, like remembers {{ {part} = {{ {name} = 0 }} }}"
            : $"{what}.{name}: the {part} remembers no '{name}'{Words.Suggest(name, names)}; it remembers {Words.List(names)}. A new name is declared in remembers {{ {part} = {{ ... }} }}", 0);
    }

    /// <summary>
    /// A remembered value as Lua reads it: a number, true or false, or a word.
    /// </summary>
    private static LuaValue ToLua(in MemoryValue v) => v.Kind switch
    {
        MemoryKind.Number => v.AsNumber,
        MemoryKind.Flag => v.Flag,
        _ => v.Word ?? "",
    };

    /// <summary>
    /// A value a level writes into a name is that name's kind, or the fault.
    /// </summary>
    private MemoryValue FromLua(MemoryName name, LuaValue value, string what)
    {
        var at = what + "." + name.Name;
        switch (name.Start.Kind)
        {
            case MemoryKind.Number:
                // NaN and infinities are refused even though they are numbers in Lua.
                if (value.Type != LuaValueType.Number || !value.TryRead(out double n)
                    || double.IsNaN(n) || double.IsInfinity(n))
                    throw new ScriptFail($"{at} is a number (it starts as {Fields.Show(name.Start.AsNumber)}), not {Fields.Show(value)}: a remembered name keeps the kind it starts with", 0);
                // The range is ±1000000000 inclusive, the same bound that ReadNames applies to
                // starting values.
                if (Math.Abs(n) > 1000000000)
                    throw new ScriptFail(at + ": a remembered number is from -1000000000 to 1000000000, not " + Fields.Show(n), 0);
                return MemoryValue.Number(n);
            // This guarded case must come before the plain Flag case, or a value of the wrong kind
            // would be read as a bool.
            case MemoryKind.Flag when value.Type != LuaValueType.Boolean:
                throw new ScriptFail($"{at} is true or false (it starts as {(name.Start.Flag ? "true" : "false")}), not {Fields.Show(value)}: a remembered name keeps the kind it starts with", 0);
            case MemoryKind.Flag:
                return MemoryValue.Yes(value.Read<bool>());
            default:
                // A remembered word is one of the level's own names.
                var mustKnow = Declared.Remembers.Words;
                if (value.Type != LuaValueType.String)
                    throw new ScriptFail($"{at} is one of the level's names in quotes (it starts as \"{name.Start.Word}\"), not {Fields.Show(value)}: a remembered name keeps the kind it starts with", 0);
                var written = value.Read<string>();
                if (!mustKnow.Contains(written))
                    throw new ScriptFail($"{at}: \"{written}\" is none of the level's names{Words.Suggest(written, mustKnow)}. A remembered word is the name of an item, a block, a kit, a counter, a kind of animal, a team or a text's key (or \"none\"): never words of the game's own", 0);
                return MemoryValue.Named(written);
        }
    }

    private void ReadRemembers(LuaTable t, int line)
    {
        var f = Top(t, "remembers", line, "Remembers", new[] { "world", PlayerWord }, false);
        var shape = new MemoryShape();
        ReadNames(f, "world", shape.World, 64);
        ReadNames(f, PlayerWord, shape.Player, 32);
        Declared.Remembers = shape;
    }

    private void ReadNames(Fields f, string part, List<MemoryName> into, int most)
    {
        var list = f.Table(part, null);
        if (list == null) return;
        var names = new Fields(this, list, "remembers." + part, "remembers", f.CallLine, new object[] { part });
        var all = Keys(names, "remembered name");
        if (all.Count > most)
            throw names.Fail($"remembers.{part} has {all.Count} names; it holds at most {most}. Keep fewer, or keep a count in one number", all[most]);
        foreach (var name in all)
        {
            if (!Words.IsId(name))
                throw names.Fail($"remembers.{part}: \"{name}\" must be a name of small letters, digits and _, starting with a letter, like day or bridge_built", name);
            var start = names[name];
            MemoryValue kept;
            if (start.Type == LuaValueType.Number)
            {
                var value = start.Read<double>();
                // Infinities fail through Math.Abs here, so NaN needs its own test.
                if (double.IsNaN(value) || Math.Abs(value) > 1000000000)
                    throw names.Fail($"remembers.{part}.{name}: a remembered number is from -1000000000 to 1000000000, not {Fields.Show(start)}", name);
                kept = MemoryValue.Number(value);
            }
            else if (start.Type == LuaValueType.Boolean) kept = MemoryValue.Yes(start.Read<bool>());
            else if (start.Type == LuaValueType.String) kept = MemoryValue.Named(start.Read<string>());
            else throw names.Fail($"remembers.{part}.{name} starts as a number, true or false, or one of the level's names in quotes (an item, a block, a kit, a counter, a kind of animal, a team or a text's key), like {name} = 0; not {Fields.Show(start)}", name);
            into.Add(new MemoryName { Name = name, Start = kept, Line = names.Line(name) });
        }
    }

    /// <summary>
    /// Gathers the level's own words and checks every remembered word's start
    /// against them.
    /// </summary>
    private void CheckRemembers(Definitions defs)
    {
        // The words a level may write in a remembered word's place. The set's
        // own buffer is reused: only what it holds changes.
        var admitted = levelWords;
        // The set is the one exposed as LevelWords. It is rebuilt here even when the level
        // remembers nothing, so LevelWords is filled in either case.
        admitted.Clear();
        foreach (var b in defs.Blocks)
            if (b.Id != 0) admitted.Add(b.Name);
        foreach (var i in defs.Items) admitted.Add(i.Name);
        foreach (var kit in defs.Kits.Keys) admitted.Add(kit);
        foreach (var c in defs.Counters) admitted.Add(c.Name);
        foreach (var k in defs.Animals) admitted.Add(k.Name);
        foreach (var t in Declared.Card.Teams) admitted.Add(t.Id);
        foreach (var line in Declared.Texts.Keys) admitted.Add(line);
        admitted.Add(NoWord);
        var shape = Declared.Remembers;
        if (shape == null) return;
        // The shape's own copy is what FromLua checks written words against.
        shape.Words.Clear();
        shape.Words.UnionWith(admitted);
        foreach (var (part, list) in new[] { ("world", shape.World), (PlayerWord, shape.Player) })
            foreach (var name in list)
                if (name.Start.Kind == MemoryKind.Word && !admitted.Contains(name.Start.Word))
                    throw new ScriptFail($"remembers.{part}.{name.Name} starts as \"{name.Start.Word}\", which is none of the level's names{Words.Suggest(name.Start.Word, admitted)}. " +
                        "A remembered word is the name of an item, a block, a kit, a counter, a kind of animal, a team or a text's key (or \"none\"): never words of the game's own", name.Line);
    }

    // ── the world stays: a level that never ends has no round and no verdict
    // Where the card says stays = true, a line that still ends a round fails
    // where it stands, when the file is read.
    // ───────────────────────────────────────────────────

    /// <summary>
    /// Only where the world stays: refuses round handlers and ending calls.
    /// </summary>
    private void CheckStays(string text)
    {
        if (!Declared.Card.Stays) return;
        var code = SourceMap.WithoutComments(text);
        int Line(int index)
        {
            var n = 1;
            for (var i = 0; i < index && i < code.Length; i++) if (code[i] == '\n') n++;
            return n;
        }

        // The match runs on the code with comments taken out, so a commented-out handler does not
        // fail the file.
        var roundStart = Regex.Match(code, @"\bon\s*\.\s*round_start\b");
        if (roundStart.Success)
            throw new ScriptFail("on.round_start: a world that stays has no rounds. a world that stays (card { stays = true }) has no end: tell the players with say(...), and keep what happened in memory (remembers { ... })", Line(roundStart.Index));
        // Strings blanks text only inside quotes and keeps the length, so the index still maps to
        // the right line. The lookbehinds skip obj.win(, obj:win(, mywin( and a definition such as
        // function win(.
        var ending = Regex.Match(Strings(code), @"(?<![\w.:])(?<!function\s+)(win|lose|draw)\s*[(""'{]|(?<![\w.:])round\s*\.\s*start\s*\(");
        if (ending.Success)
            throw new ScriptFail((ending.Groups[1].Success ? ending.Groups[1].Value : "round.start") + "(...) ends a match, and a world that stays (card { stays = true }) has no end: tell the players with say(...), and keep what happened in memory (remembers { ... })", Line(ending.Index));
        // These checks on the source text are backed by calls that fail at run time, for any call
        // the text checks did not catch.
        foreach (var word in EndingCalls)
            api[word] = Refusing($"{word}(...)", "a world that stays (card { stays = true }) has no end: tell the players with say(...), and keep what happened in memory (remembers { ... })");
        api["round"] = Table("round", new Dictionary<string, LuaValue>
        {
            ["start"] = Refusing("round.start(...)", "a world that stays (card { stays = true }) has no end: tell the players with say(...), and keep what happened in memory (remembers { ... })"),
        });
    }

    private static LuaFunction Refusing(string what, string why) => new(what,
        (_, _) => throw new ScriptFail($"{what} ends a match, and {why}", 0));

    /// <summary>
    /// The code with the inside of every quoted string blanked out, so that a
    /// word inside a string is not taken for a call.
    /// </summary>
    private static string Strings(string code)
    {
        var chars = code.ToCharArray();
        for (var i = 0; i < chars.Length; i++)
        {
            var quote = chars[i];
            if (quote != '"' && quote != '\'') continue;
            i++;
            while (i < chars.Length && chars[i] != quote && chars[i] != '\n')
            {
                // An escaped character is blanked along with its backslash, so \" does not end the
                // string. A quote that is never closed stops at the end of the line.
                if (chars[i] == '\\' && i + 1 < chars.Length) { chars[i] = ' '; i++; }
                chars[i] = ' ';
                i++;
            }
        }
        return new string(chars);
    }

    private void ReadKindMinds(Fields f, string where, AnimalDecl kind)
    {
        ReadKindMeters(f, where, kind);
        ReadKindEats(f, where, kind);
        ReadKindRemembers(f, where, kind);
    }
}
