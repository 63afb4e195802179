/*
 * Turns what a level's script names into the engine's own terms. Places given as players, animals,
 * names or { x, y, z } tables become map positions, and names of counters, pickups, menus and
 * generators become indexes or handles; every wrong name fails with a ScriptFail that suggests
 * near names. It also reads the tool side of a level: a block's material, hardness and tier, the
 * rules of digging, and the fields an item of a tool kind may have. CheckTools then tests those
 * against the level's blocks, animals, items and texts, so it means something only once they are
 * all read. While a site copy is set, place lookups go to SitePlace, SiteTablePlace and
 * SitePointPlace instead of the match's map.
 */
using Vellevan.Api;
using Vellevan.Core;
using System.Linq;
using Lua;
using Lua.Runtime;
using Lua.Standard;
using System.IO.Compression;
using System.Buffers;

namespace Vellevan.Scripting;


// The level's game in Lua: what makes its map (ISiteMaker) and the rules it plays by
// (ISiteRules)
public sealed partial class LuaGame : Mod, ISiteMaker, ISiteRules
{
    // Where a place the script named is: a player (their block), an animal (its block), a
    // spawn, a zone, a generator or a keeper by name, or the { x, y, z } the level reads it as.
    // With a site copy, SitePlace, SiteTablePlace and SitePointPlace find it there
    private (long X, long Y, long Z) Place(Lua.LuaValue v, string what)
    {
        // Every failure below ends with this text, so the script is told all the forms a place may
        // take.
        const string asks = "a place is a spawn, a zone, a generator or a keeper by name (\"middle\"), a player, an animal, or { x, y, z } (or { x, z }: on the ground there; whole numbers name a block, numbers with decimals the very point, as p.at gives one)";
        var map = match.Map;
        // A player's or an animal's own position is given back as it stands, with no bounds check,
        // unlike a table's.
        if (v.TryRead(out LuaPlayer? player)) return (player.Player.X, player.Player.Y, player.Player.Z);
        if (v.TryRead(out LuaAnimal? animal)) return (animal.Animal.X, animal.Animal.Y, animal.Animal.Z);
        if (v.Type == Lua.LuaValueType.String)
        {
            // A name is a spawn, a zone, a generator or a keeper
            string named = v.Read<string>();
            // With a site copy the name is looked up there, and the match's spawns, zones,
            // generators and keepers are not asked.
            if (copy != null) return SitePlace(named, what);
            Spawn spawn = default;
            // Lookups go in this order, so a spawn and a zone of one name give the spawn.
            if (map.FindSpawn(named, out spawn)) return (spawn.X, spawn.Y, spawn.Z);
            if (map.FindZone(named) is { } zone) return ZoneFloor(zone);
            if (map.FindGenerator(named) is { } generator) return (generator.X, generator.Y, generator.Z);
            if (map.FindKeeper(named) is { } keeper) return (keeper.X, keeper.Y, keeper.Z);
            // The names are gathered only for the suggestion in the failure; spawns with no name
            // are left out.
            var names = new List<string>();
            foreach (var sp in map.Spawns) if (sp.Name != null) names.Add(sp.Name);
            foreach (var zo in map.Zones) names.Add(zo.Name);
            foreach (var ge in map.Generators) names.Add(ge.Name);
            foreach (var ke in map.Keepers) names.Add(ke.Name);
            throw new ScriptFail($"{what}: the map has no place named \"{named}\"{Words.Suggest(named, names)}; {asks}", 0);
        }
        // Anything that is not a player, an animal, a text or a table fails here.
        if (v.Type != Lua.LuaValueType.Table) throw new ScriptFail(what + ": " + asks, 0);

        var table = v.Read<Lua.LuaTable>();
        // Only the key "x" decides the form: with it the table is read by x, y and z, without it
        // by position. So { y = 1, z = 2 } is read as a list, and { 10, 20 } gives xv = 10, yv =
        // 20 and zv as nil.
        var xv = table["x"].Type != Lua.LuaValueType.Nil ? table["x"] : table[1.0];
        var yv = table["x"].Type != Lua.LuaValueType.Nil ? table["y"] : table[2.0];
        var zv = table["x"].Type != Lua.LuaValueType.Nil ? table["z"] : table[3.0];
        // The ground form is a list with no third element: { 10, 20 } then has z = 20 and no y. A
        // keyed table never takes this form, since it needs "x" to be absent.
        bool ground = table["x"].Type == Lua.LuaValueType.Nil && table[3.0].Type == Lua.LuaValueType.Nil;
        // The number branch below is taken when every coordinate it needs is a finite number under
        // 1e7 and at least one has decimals. For example { 10.5, 3 } goes to PointPlace(10.5,
        // null, 3); { 10, 3 } goes on to the block reading.
        if (ground) { zv = yv; yv = Lua.LuaValue.Nil; }

        // Numbers with decimals name a point: where something walks, or where a line's
        // end meets it. Whole numbers name a block, everywhere a place is asked for
        if (Point(xv, out double px) && Point(zv, out double pz)
            && (ground || Point(yv, out double py))
            && (!Fields.Whole(xv, out _) || !Fields.Whole(zv, out _) || (!ground && !Fields.Whole(yv, out _))))
            return PointPlace(px, ground ? null : yv.Read<double>(), pz, what);

        // Here every coordinate asked for must be whole; a text, a missing y in the keyed form, or
        // a number Point refused all end in the same failure.
        if (!Fields.Whole(xv, out int x) || !Fields.Whole(zv, out int z)
            || (!ground && !Fields.Whole(yv, out _)))
            throw new ScriptFail(what + ": " + asks, 0);
        // A ground place passes null for y, so the site copy finds the height itself.
        if (copy != null) return SiteTablePlace(x, ground ? null : (int)yv.Read<double>(), z, what);
        // The column is clamped into the map only so GroundAt is asked inside it; the bounds test
        // below still refuses the unclamped x or z. A ground place stands one block above the
        // ground: ground at 40 gives y = 41.
        int y = ground ? map.GroundAt(Math.Max(0, Math.Min(map.World.SizeX - 1, x)), Math.Max(0, Math.Min(map.World.SizeZ - 1, z))) + 1 : (int)yv.Read<double>();
        // A ground place over the top block gives y equal to SizeY, which fails here too.
        if (x < 0 || z < 0 || y < 0 || x >= map.World.SizeX || z >= map.World.SizeZ || y >= map.World.SizeY)
        throw new ScriptFail($"{what}: {{ {x}, {y}, {z} }} is outside the map, which is {map.World.SizeX} across, {map.World.SizeY} up and {map.World.SizeZ} along", 0);
    // Block numbers become the level's position units here; x and z go through Fix.MiddleOf, y
    // through Fix.Of.
    return (Fix.MiddleOf(x), Fix.Of(y), Fix.MiddleOf(z));
    }

    // A place's number may have decimals, as long as it is one the map has: a number too big
    // is not a place it can mean
    private static bool Point(Lua.LuaValue v, out double n)
    {
        // n is set first so the out value is assigned on every return.
        n = 0;
        if (v.Type != Lua.LuaValueType.Number) return false;
        n = v.Read<double>();
        // NaN, infinities and numbers of 1e7 or more give false, so for example 1e8 is left to the
        // whole-number test in Place.
        return !double.IsNaN(n) && !double.IsInfinity(n) && Math.Abs(n) < 1e7;
    }

    // A point's place: the column it stands over, and then its floor, or the height the
    // script asked for as it gave y
    private (long X, long Y, long Z) PointPlace(double x, double? y, double z, string what)
    {
        var map = match.Map;
        if (copy != null) return SitePointPlace(x, y, z, what);
        // The column is the floor of each coordinate: 3.7 gives 3 and -0.5 gives -1, which is
        // clamped for GroundAt and then refused by the bounds test.
        int cx = (int)Math.Floor(x), cz = (int)Math.Floor(z);
        // A y the script gave is kept with its decimals; without one the point stands one above
        // the ground of its clamped column.
        double at = y ?? map.GroundAt(Math.Max(0, Math.Min(map.World.SizeX - 1, cx)), Math.Max(0, Math.Min(map.World.SizeZ - 1, cz))) + 1;
        // The bounds are tested on the unrounded numbers: with SizeX of 64, x = 63.99 passes and x
        // = 64 fails.
        if (x < 0 || z < 0 || at < 0 || x >= map.World.SizeX || z >= map.World.SizeZ || at >= map.World.SizeY)
            throw new ScriptFail($"{what}: {{ {Fields.Show(x)}, {Fields.Show(at)}, {Fields.Show(z)} }} is outside the map, which is {map.World.SizeX} across, {map.World.SizeY} up and {map.World.SizeZ} along", 0);
        return ((long)Fix.From(x), (long)Fix.From(at), (long)Fix.From(z));
    }

    // Counters and kinds of pickup by their names, met the same way everywhere
    private int CounterNamed(string name, string what)
    {
        // Before a match the counter is found by name among the declared counters; in a match its
        // index comes from the match's defs.
        int index = match != null ? match.Defs.CounterIndex(name) : Declared.Counters.FindIndex(c => c.Name == name);
        if (index >= 0) return index;
        // The suggested names come from the declared counters in either case.
        var names = Declared.Counters.ConvertAll(c => c.Name);
        throw new ScriptFail(names.Count == 0
            ? $"{what}: \"{name}\" is not a counter: the game declares none; declare it like counters {{ {name} = {{ look = \"coin\" }} }}"
            : $"{what}: \"{name}\" is not a counter{Words.Suggest(name, names)}; the counters are {Words.List(names)}", 0);
    }

    /// <summary>
    /// Unlike CounterNamed, this asks only the match's defs. The name is first passed through Named
    /// with a test of whether those defs know it, and whatever Named returns is looked up again.
    /// </summary>
    private int PickupNamed(string name, string what)
    {
        name = Named(name, n => match.Defs.ThingIndex(n) >= 0, what);
        int index = match.Defs.ThingIndex(name);
        if (index >= 0) return index;
        var names = Declared.Pickups.ConvertAll(c => c.Name);
        throw new ScriptFail(names.Count == 0
            ? $"{what}: \"{name}\" is not a kind of pickup: the game declares none; declare it like pickups {{ {name} = {{ look = \"coin\" }} }}"
            : $"{what}: \"{name}\" is not a kind of pickup{Words.Suggest(name, names)}; the pickups are {Words.List(names)}", 0);
    }

    // A menu by its name, among the ones the match's game declares
    private int MenuNamed(string name, string what)
    {
        // As PickupNamed, but among the match's menus; the listed names are the declared menus.
        name = Named(name, n => match.Defs.MenuIndex(n) >= 0, what);
        int index = match.Defs.MenuIndex(name);
        if (index >= 0) return index;
        var names = Declared.Menus.ConvertAll(c => c.Name);
        throw new ScriptFail(names.Count == 0
            ? $"{what}: there is no menu \"{name}\": the game declares none; declare it like menu \"{name}\" {{ {{ id = \"wool\", item = \"wool\" }} }}"
            : $"{what}: there is no menu \"{name}\"{Words.Suggest(name, names)}; the menus are {Words.List(names)}", 0);
    }

    // A generator of the map by its name, with one handle kept for each generator
    private LuaValue GeneratorNamed(string name)
    {
        // InMatch is called with the call as the script wrote it, before any lookup.
        InMatch($"generator(\"{name}\")");
        // The name goes through PlaceName for the lookup, while the failures show it as the script
        // gave it.
        var found = match.Map.FindGenerator(PlaceName(name));
        if (found is null)
        {
            var names = match.Map.Generators.ConvertAll(x => x.Name);
            throw new ScriptFail(names.Count == 0 ? $"generator(\"{name}\"): the map has no generators" : $"generator(\"{name}\"): the map has no generator of that name{Words.Suggest(name, names)}; its generators are {Words.List(names)}", 0);
        }
        // generators holds one handle for each generator met, so each call with one name gives
        // back the same LuaValue.
        if (!generators.TryGetValue(found, out var handle))
        {
            handle = new LuaGenerator { Generator = found, Metatable = generatorMeta };
            // The handle keeps its own LuaValue, and that kept value is what every later call
            // returns.
            handle.Value = new Lua.LuaValue(handle);
            generators[found] = handle;
        }
        return handle.Value;
    }

    // A menu's handle, for nobody in particular, a player or a team
    private LuaValue MenuHandle(string name, Lua.LuaValue who)
    {
        // Unlike generators, a menu gets a new handle at every call.
        int index = MenuNamed(name, $"menu(\"{name}\")");
        var handle = new LuaMenu { Menu = index, Metatable = menuMeta };
        // A player sets Player; any other value but nil must be a team, through TeamOf; nil sets
        // neither, for everyone.
        if (who.TryRead(out LuaPlayer? player)) handle.Player = player.Player;
        else if (who.Type != Lua.LuaValueType.Nil) handle.Team = TeamOf(who, "menu(name, who): who is a player, a team (\"red\", or team(\"red\")), or nothing for everyone");
        return new Lua.LuaValue(handle);
    }

    // The generator a generator's method runs on, and its match being still running
    private LuaGenerator GeneratorSelf(Lua.LuaFunctionExecutionContext ctx, string name, string example)
    {
        // A method called with a dot has no generator as its first argument, and fails with the
        // example of the colon form.
        if (!(ctx.HasArgument(0) && ctx.GetArgument(0).TryRead(out LuaGenerator? handle)))
            throw new ScriptFail(name + " is a generator's: call it with a colon, " + example, 0);
        // The match is checked only after the handle is known to be a generator's.
        InMatch("generator:" + name);
        return handle;
    }

    // The menu a menu's method runs on, and its match being still running
    private LuaMenu MenuSelf(Lua.LuaFunctionExecutionContext ctx, string name, string example)
    {
        // As GeneratorSelf, but the first argument must be a menu's handle.
        if (!(ctx.HasArgument(0) && ctx.GetArgument(0).TryRead(out LuaMenu? handle)))
            throw new ScriptFail(name + " is a menu's: call it with a colon, " + example, 0);
        InMatch("menu:" + name);
        return handle;
    }

    // What an item whose kind is tool, sword, bow, use, armour, shield or charm may say of
    // itself beyond its look; other kinds say none
    private static string[] ToolFieldsFor(string kind)
    {
        // An unknown kind gets no fields, so ReadToolItem returns at once for it.
        if (kind == "tool") return ToolItemFields;
        if (kind == "sword" || kind == "bow" || kind == "use") return WornItemFields;
        if (kind == "armour" || kind == "shield" || kind == "charm") return PropItemFields;
        return [];
    }

    /// <summary>
    /// Reads only the fields present; a block that gives none of them is left as it was.
    /// </summary>
    private void ReadToolBlock(Fields b, string name, BlockDecl made)
    {
        string at = "blocks." + name;
        if (b.Has("material"))
        {
            string made2 = b.Text("material", null, null);
            if (!Words.IsId(made2)) throw b.Fail(at + ".material is a word of the level's own for what it is made of, of small letters, digits and _, like material = \"stone\" (tools speak in it: speeds = { stone = 4 }); not \"" + made2 + "\"", "material");
            made.Material = made2;
        }
        if (b.Has("hardness"))
        {
            if (b.Has("break_time")) throw b.Fail(at + " says both hardness and break_time, which are one thing: how many seconds it takes by hand. Keep one", "hardness");
            // Hardness is in seconds and held as whole milliseconds: 1.25 becomes 1250.
            made.BreakMs = (int)Math.Round(b.Number("hardness", 0.5, 0, 60) * 1000);
        }
        // Breakable is the opposite of the unbreakable flag; giving both words is refused.
        if (b.Has("unbreakable")) { if (b.Has("breakable")) throw b.Fail(at + " says both unbreakable and breakable: keep one", "unbreakable"); made.Breakable = !b.Flag("unbreakable", false); }
        if (b.Has("tier")) made.Tier = b.Whole("tier", 0, 0, 15);
    }

    private void ReadDigRules(Fields f, RulesDecl r)
    {
        // With no dig table the rules keep the values they had.
        if (!f.Has("dig")) return;
        var raw = f["dig"];
        if (raw.Type != Lua.LuaValueType.Table) throw f.Fail("rules.dig says how fast hands dig and what slows digging, like dig = { hand = 1, in_water = 0.2, flying = 0.2 }; not " + Fields.Show(raw), "dig");
        var d = new Fields(this, raw.Read<Lua.LuaTable>(), "rules.dig", f.Call, f.CallLine, f.PathTo("dig"), "Digging's rules", DigRuleFields, false);
        // Each factor defaults to 1, which is also what UsesTools compares with, so a dig table
        // that changes nothing does not make the level use tools.
        r.DigHand = d.Number("hand", 1, 0.05, 20);
        r.DigInWater = d.Number("in_water", 1, 0.01, 1);
        r.DigFlying = d.Number("flying", 1, 0.01, 1);
    }

    private void ReadToolItem(Fields i, string name, string kind, ItemDecl item)
        {
            // An item becomes a tool only if it gives at least one field of its kind's list;
            // otherwise item.Tool is not set here.
            var allFields = ToolFieldsFor(kind);
            bool has = false;
            foreach (var f in allFields) if (i.Has(f)) has = true;
            if (!has) return;
            string at = "items." + name;
            var tool = new ToolDecl { Line = i.Line(null) };
            if (i.Has("speeds"))
            {
                var raw = i["speeds"];
                if (raw.Type != Lua.LuaValueType.Table) throw i.Fail(at + ".speeds says how many times as fast as a hand it breaks each material, like speeds = { stone = 4, ore = 2 }; not " + Fields.Show(raw), "speeds");
                var s = new Fields(this, raw.Read<Lua.LuaTable>(), at + ".speeds", i.Call, i.CallLine, i.PathTo("speeds"), "A tool's speeds");
                // Each key is a material and its value a multiple of hand speed; whether a block
                // has that material is left to CheckTools.
                foreach (var m in Keys(s, "material"))
                {
                    if (!Words.IsId(m)) throw s.Fail(at + $".speeds: \"{m}\" is a material's name, of small letters, digits and _, as a block says it (material = \"stone\")", m);
                    // A speed is a multiple of hand speed, from 0.05 up to 100
                    tool.Speeds.Add((m, s.Number(m, 1, 0.05, 100)));
                }
                // An empty speeds table is refused, and more than 63 materials too, the same cap
                // CheckTools puts on the blocks' materials.
                if (tool.Speeds.Count == 0) throw i.Fail(at + ".speeds names no material: speeds = { stone = 4 }", "speeds");
                if (tool.Speeds.Count > 63) throw i.Fail($"{at}.speeds names {tool.Speeds.Count} materials; a level has at most 63", "speeds");
            }
            if (i.Has("tier"))
                tool.Tier = i.Whole("tier", 1, 1, 15, null);
            if (i.Has("uses"))
            {
                // A "use" item with a count is used up, so it cannot also wear down by uses.
                if (kind == "use" && i.Has("count")) throw i.Fail(at + ": a \"use\" item with a count is used up, one at each use; uses is for one that wears and is kept. Take count or uses away", "uses");
                tool.Uses = i.Whole("uses", 0, 1, 1000000, null);
            }
            tool.KeepsWorn = i.Flag("keeps_worn", false);
            // keeps_worn is refused while Uses is 0, that is when the item gives no uses.
            if (tool.KeepsWorn && tool.Uses == 0) throw i.Fail(at + ".keeps_worn leaves it lying broken in its slot when its uses are spent: give it uses = 100 too", "keeps_worn");
            if (i.Has("area"))
            {
                var raw = i["area"];
                string what = $"{at}.area is how many blocks a dig breaks: across, up and deep, like area = {{ 3, 3, 1 }} (a hammer), each 1 to 5";
                if (raw.Type != Lua.LuaValueType.Table) throw i.Fail(what + "; not " + Fields.Show(raw), "area");
                var args = new Fields(this, raw.Read<Lua.LuaTable>(), at + ".area", i.Call, i.CallLine, i.PathTo("area"), "", [], list: true);
                // area must be a list of exactly three whole numbers, across, up and deep, each
                // from 1 to 5.
                if (args.List.Count != 3) throw i.Fail(what, "area");
                var n = new int[3];
                for (int k = 0; k < 3; k++)
                    if (!Fields.Whole(args.List[k], out n[k]) || n[k] < 1 || n[k] > 5) throw i.Fail(what + "; not " + Fields.Show(args.List[k]), "area");
                // speeds has been read above, so this test sees it; an area tool also needs speeds
                // or breaks.
                if (tool.Speeds.Count == 0 && !i.Has("breaks")) throw i.Fail(at + ".area breaks the blocks round the one dug that the tool breaks: give it speeds = { stone = 3 } (or breaks = { ... }) too", "area");
                tool.AreaX = n[0]; tool.AreaY = n[1]; tool.AreaZ = n[2];
            }
            if (i.Has("use_on"))
            {
                var raw = i["use_on"];
                if (raw.Type != Lua.LuaValueType.Table) throw i.Fail(at + ".use_on says what the use key makes of a block with it, like use_on = { grass = \"path\" }; not " + Fields.Show(raw), "use_on");
                var table = new Fields(this, raw.Read<Lua.LuaTable>(), at + ".use_on", i.Call, i.CallLine, i.PathTo("use_on"), "A tool's use_on");
                // Each key is a block and its value the block it turns into; both names are tested
                // in CheckTools.
                foreach (var b in Keys(table, "block"))
                {
                    if (table[b].Type != Lua.LuaValueType.String) throw table.Fail($"{at}.use_on.{b} names the kind of block it becomes, like {b} = \"path\"", b);
                    tool.UseOn.Add((b, table.Text(b, null, null)));
                }
            }
            if (i.Has("use_on_animals"))
            {
                var raw = i["use_on_animals"];
                const string what = "use_on_animals says what the use key does with it at a kind of animal, like use_on_animals = { sheep = { gives = { \"wool\", 1, 3 }, becomes = \"shorn_sheep\", every = 300 } }";
                if (raw.Type != Lua.LuaValueType.Table) throw i.Fail(at + "." + what + "; not " + Fields.Show(raw), "use_on_animals");
                var menu = new Fields(this, raw.Read<Lua.LuaTable>(), at + ".use_on_animals", i.Call, i.CallLine, i.PathTo("use_on_animals"), "A tool's use_on_animals");
                foreach (var animal in Keys(menu, "animal"))
                {
                    var e = Entry(menu, animal, "use on an animal", AnimalUseFields);
                    var use = new AnimalUseDecl { Kind = animal };
                    var gives = e["gives"];
                    // gives is an item's name, a list { item, least } or { item, least, most }, or
                    // nothing. For a name alone Least and Most are left as AnimalUseDecl starts
                    // them.
                    if (gives.Type == Lua.LuaValueType.String)
                        use.Gives = gives.Read<string>();
                    else if (gives.Type == Lua.LuaValueType.Table)
                    {
                        var given = new Fields(this, gives.Read<Lua.LuaTable>(), at + ".use_on_animals." + animal + ".gives", e.Call, e.CallLine, e.PathTo("gives"), "", [], list: true);
                        string goods = at + ".use_on_animals." + animal + ".gives is an item, or an item and how many: { \"wool\", 1, 3 } (one to three)";
                        if (given.List.Count < 2 || given.List.Count > 3 || given.List[0].Type != Lua.LuaValueType.String) throw e.Fail(goods, "gives");
                        use.Gives = given.List[0].Read<string>();
                        if (!Fields.Whole(given.List[1], out use.Least) || use.Least < 1 || use.Least > 999) throw e.Fail(goods, "gives");
                        // Most starts equal to Least, so { "wool", 2 } gives exactly two and {
                        // "wool", 1, 3 } one to three; a most below the least is refused.
                        use.Most = use.Least;
                        if (given.List.Count == 3 && (!Fields.Whole(given.List[2], out use.Most) || use.Most < use.Least || use.Most > 999)) throw e.Fail(goods, "gives");
                    }
                    else if (gives.Type != Lua.LuaValueType.Nil)
                        throw e.Fail(at + ".use_on_animals." + animal + ".gives is an item's name, like gives = \"milk\"", "gives");
                    use.Becomes = e.Text("becomes", null, null);
                    use.Every = e.Number("every", 0, 0, 86400);
                    use.Needs = e.Text("needs", null, null);
                    // An entry must give an item or turn the animal into another kind, or both.
                    if (use.Gives == null && use.Becomes == null) throw e.Fail(at + ".use_on_animals." + animal + " gives something or turns the animal into another kind: gives = \"wool\", becomes = \"shorn_sheep\"", null);
                    tool.UseOnAnimals.Add(use);
                }
            }
            if (i.Has("props"))
            {
                var raw = i["props"];
                if (raw.Type != Lua.LuaValueType.Table) throw i.Fail(at + ".props are the values each one carries of its own, by name, each as a new one has it: props = { kills = 0, blessed = false, title = \"plain_blade\" }; not " + Fields.Show(raw), "props");
                var props = new Fields(this, raw.Read<Lua.LuaTable>(), at + ".props", i.Call, i.CallLine, i.PathTo("props"), "An item's props");
                var names = Keys(props, "value");
                // At most 16 props, and none on a "use" item with a count.
                if (names.Count > 16) throw i.Fail($"{at}.props has {names.Count} values; an item carries at most 16", "props");
                if (kind == "use" && i.Has("count")) throw i.Fail(at + ": a \"use\" item with a count is used up and piles; props are for one that is kept: take count or props away", "props");
                foreach (var p in names)
                {
                    if (!Words.IsId(p)) throw props.Fail(at + $".props: \"{p}\" must be a short name of small letters, digits and _, like kills", p);
                    var raw2 = props[p];
                    var decl = new PropDecl { Name = p };
                    // A number is stored through ItemState.Kept, a flag as 1 or 0, and a text as a
                    // key of texts, which CheckTools looks up.
                    if (raw2.Type == Lua.LuaValueType.Number)
                    {
                        decl.Kind = PropKind.Number;
                        decl.Number = ItemState.Kept(raw2.Read<double>());
                    }
                    else if (raw2.Type == Lua.LuaValueType.Boolean)
                    {
                        decl.Kind = PropKind.Flag;
                        decl.Number = raw2.Read<bool>() ? 1 : 0;
                    }
                    else if (raw2.Type == Lua.LuaValueType.String)
                    {
                        decl.Kind = PropKind.Text;
                        decl.Text = raw2.Read<string>();
                    }
                    else throw props.Fail($"{at}.props.{p} is a number, true or false, or one of the level's texts by its key (a legendary blade's name); not {Fields.Show(raw2)}", p);
                    tool.Props.Add(decl);
                }
            }
            // item.Tool is set only after every field has been read without failing.
            item.Tool = tool;
        }

        // A level's tools are spoken in its materials: a tool that breaks at no material of
        // the level's, or a block, animal, item or text it names that the level does not have,
        // is a mistake the level is told of now rather than during a match
        private void CheckTools()
        {
            // The line of an item's field, or 0 when no line was recorded for items.
            int Line(ItemDecl item, string field) => declaredAt.TryGetValue("items", out int at) ? LineOf("items", at, item.Name, field) : 0;
            var held = new List<string>();
            // held lists each distinct material the blocks name, in the order first met.
            foreach (var b in Declared.Blocks) if (b.Material != null && !held.Contains(b.Material)) held.Add(b.Material);
            if (held.Count > 63)
            {
                // When no line was recorded for blocks, trigger stays 0.
                declaredAt.TryGetValue("blocks", out int trigger);
                throw new ScriptFail($"blocks: the level's blocks are made of {held.Count} materials; a level has at most 63", trigger);
            }
            var creatures = Declared.Animals.ConvertAll(a => a.Name);
            foreach (var item in Declared.Items)
            {
                var tool = item.Tool;
                if (tool == null) continue;
                string owner = "items." + item.Name;
                // Every material of a tool's speeds must be one some block is made of.
                foreach (var (material, _) in tool.Speeds)
                    if (!held.Contains(material))
                    {
                        // The message differs when no block names a material at all, and then
                        // shows how to give one.
                        string why = held.Count != 0
                            ? $"{owner}.speeds names \"{material}\", which no block is made of{Words.Suggest(material, held)}; the blocks' materials are {Words.List(held)}"
                            : $"{owner}.speeds names \"{material}\", and no block says what it is made of: give blocks theirs, like granite = {{ look = \"stone\", material = \"{material}\" }}";
                        throw new ScriptFail(why, Line(item, "speeds"));
                    }
                // Both the block used on and the block it becomes must be kinds of block.
                foreach (var (found, becomes) in tool.UseOn)
                {
                    if (!IsBlockName(found))
                        throw new ScriptFail($"{owner}.use_on names \"{found}\", which is not a kind of block{Words.Suggest(found, Declared.Blocks.ConvertAll(b => b.Name))}", Line(item, "use_on"));
                    if (!IsBlockName(becomes))
                        throw new ScriptFail($"{owner}.use_on.{found} becomes \"{becomes}\", which is not a kind of block{Words.Suggest(becomes, Declared.Blocks.ConvertAll(b => b.Name))}", Line(item, "use_on"));
                }
                foreach (var use in tool.UseOnAnimals)
                {
                    string at = owner + ".use_on_animals." + use.Kind;
                    // The animal, what it becomes, what it gives and what it needs must all be
                    // known to the level.
                    if (!creatures.Contains(use.Kind))
                        throw new ScriptFail($"{owner}.use_on_animals names \"{use.Kind}\", which is not a kind of animal of the level{Words.Suggest(use.Kind, creatures)}", Line(item, "use_on_animals"));
                    if (use.Becomes != null && !creatures.Contains(use.Becomes))
                        throw new ScriptFail($"{at}.becomes \"{use.Becomes}\" is not a kind of animal of the level{Words.Suggest(use.Becomes, creatures)}", Line(item, "use_on_animals"));
                    if (use.Gives != null && !IsItemName(use.Gives))
                        throw new ScriptFail(at + ".gives names " + NotAnItem(use.Gives), Line(item, "use_on_animals"));
                    if (use.Needs != null && !IsItemName(use.Needs))
                        throw new ScriptFail(at + ".needs names " + NotAnItem(use.Needs), Line(item, "use_on_animals"));
                }
                // A text prop's value must be a key of texts; the example in the failure uses the
                // value itself only when it is a valid name.
                foreach (var d in tool.Props)
                    if (d.Kind == PropKind.Text && !Declared.Texts.ContainsKey(d.Text))
                        throw new ScriptFail($"{owner}.props.{d.Name} is \"{d.Text}\", which is not a key of texts{Words.Suggest(d.Text, new List<string>(Declared.Texts.Keys))}: a value in words is one of the level's texts, like texts {{ {(Words.IsId(d.Text) ? d.Text : "plain_blade")} = \"A plain blade\" }}", Line(item, "props"));
            }
        }

        // Whether a level's tools matter at all: a block with a material or a tier, an item
        // that is a tool, digging's rules changed, or a recipe that repairs
        private bool UsesTools()
            => Declared.Blocks.Exists(b => b.Material != null || b.Tier > 0)
                || Declared.Items.Exists(i => i.Tool != null)
                || Declared.Rules.DigHand != 1 || Declared.Rules.DigInWater != 1 || Declared.Rules.DigFlying != 1
                || Declared.Recipes.Exists(r => r.Repairs != null);
}
