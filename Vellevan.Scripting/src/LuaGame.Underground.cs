using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

using Vellevan.Api;
using Vellevan.Core;

using Lua;

namespace Vellevan.Scripting
{
    public sealed partial class LuaGame : Mod, ISiteMaker, ISiteRules
    {
        // What built.txt lays that the map has no place for: cells off its sides, and plants with no ground under them.
        public int BuiltOutside { get; private set; }
        public int BuiltNoGround { get; private set; }

        private string BuiltShown
        {
            get
            {
                // built.txt sits beside the level's own file
                var file = script.File;
                var slash = file.LastIndexOf('/');
                return (slash < 0 ? "" : file.Substring(0, slash + 1)) + "built.txt";
            }
        }
        private GameScriptException BuiltError(string message, int line)
        {
            return new GameScriptException(new ScriptError { File = BuiltShown, Line = line, Message = message });
        }
        
        // What the level's folder says was built (built.txt): each run's block checked against the level's blocks, and its places off the map counted.
        private void ReadBuilt(Definitions defs)
        {
            if (Folder == null)
                return;
            var text = Folder.Built(out var err);
            // A folder error is reported at line 0, since it comes before any line of the file is
            // read.
            if (err != null)
                throw BuiltError(err, 0);
            if (text == null)
                return;
            List<BuiltRun> runs;
            try { runs = BuiltFile.Read(text); }
            catch (BuiltMistake m) { throw BuiltError(m.Message, m.Line); }
            var known = new List<string>();
            // Index 0 is skipped, so the first entry of defs.Blocks is never a name built.txt may
            // use; air is allowed by name below.
            for (var i = 1; i < defs.Blocks.Count; i++)
                known.Add(defs.Blocks[i].Name);
            var map = Declared.Map; int cells = 0, beyond = 0;
            foreach (var run in runs)
            {
                // A run whose block is unknown stops the whole read with the run's own line, so no
                // part of the file is kept.
                if (run.Block != "air" && !known.Contains(run.Block))
                    throw BuiltError(
                        $"\"{run.Block}\" is not a kind of block of this level{Words.Suggest(run.Block, known)}; its kinds, with those its map makes itself, are {Words.List(known)}. " +
                        $"Declare it in blocks {{ ... }} again, or take the line out", run.Line);
                cells += run.Count;
                // every place of the run that lies off the map is counted
                for (var k = 0; k < run.Count; k++)
                    if (run.X + k < 0 || run.X + k >= map.SizeX || run.Y < 0 || run.Y >= map.SizeY || run.Z < 0 || run.Z >= map.SizeZ)
                        beyond++;
            }
            // The runs are kept only after every one has passed, so a failed read leaves the
            // earlier runs in place.
            built = runs; BuiltCells = cells; BuiltOutside = beyond;
        }

        // The runs stamped into a map: the blocks that are not plants first, then the plants, which need a filled block under them.
        // Cells the map marks are left alone; a plant with no ground is not laid, only counted.
        private void LayBuilt(GameMap map, Definitions defs)
        {
            if (built == null)
                return;
            var marked = new HashSet<Cell>();
            foreach (var mark in map.Marks)
                marked.Add(mark.Cell);
            var asking = map.Asking;
            var laid = new List<Cell>(); int bare = 0;
            // Plants go on the second pass, so ground laid by the same file is already there when
            // a plant checks for it, whatever order the runs come in.
            foreach (var want in new[] { false, true })
                foreach (var run in built)
                {
                    // Air stands as id 0 and is not looked up, since it is never in defs' named
                    // blocks; any other name was checked in ReadBuilt.
                    var block = run.Block == "air" ? (ushort)0 : defs.Block(run.Block).Id;
                    if (asking.IsPlant(block) != want)
                        continue;
                    for (var k = 0; k < run.Count; k++)
                    {
                        var cell = new Cell(run.X + k, run.Y, run.Z);
                        // Cells off the map were counted in ReadBuilt and are skipped here; marked
                        // cells keep what the map put there.
                        if (asking.Inside(cell) && !marked.Contains(cell))
                        {
                            // The plant's ground is the cell below; if nothing fills it the plant
                            // is only counted, not set.
                            if (want && !asking.TopFilled(cell.X, cell.Y - 1, cell.Z))
                                // a plant with nothing under it
                                bare++;
                            else
                            {
                                map.Set(cell.X, cell.Y, cell.Z, block);
                                // A cell that ends up not solid may leave plants above it without
                                // ground; those are cleared after both passes.
                                if (!asking.Solid(cell))
                                    laid.Add(cell);
                            }
                        }
                    }
                }
            // Each column is walked upward, clearing plants while the block under each has no
            // filled top, and stopping at a marked cell or the first thing that is not a plant.
            foreach (var cell in laid)
                for (var rest = cell.Offset(0, 1, 0); asking.Plant(rest) && !asking.TopFilled(rest.X, rest.Y - 1, rest.Z) && !marked.Contains(rest); rest = rest.Offset(0, 1, 0))
                    // the plants above a cell left without ground go with it
                    map.Set(rest.X, rest.Y, rest.Z, 0);
            BuiltNoGround = bare;
        }

        public GameMap BuildMapWithoutBuilt(Definitions defs) => Build(defs, false, true);

        // Reads terrain.caves: the hollow within the ground, each a kind's name and its paired values checked here; where and hollow are formulas of the same language as the ground's own.
        private List<CaveDecl> ReadCaves(Lua.LuaTable t, Fields owner, int line, List<string> partNames, TerrainDecl d)
        {
            var caves = new Fields(this, t, "terrain.caves", "terrain", line, owner.PathTo("caves"), "", Array.Empty<string>(), true);
            if (caves.List.Count == 0)
                throw owner.Fail("terrain.caves lists the kinds of hollow under the ground, like { \"tunnels\", size = 3, every = 40 }, { \"halls\", size = 60, where = \"smooth((depth - 120) / 10)\" } or { hollow = \"noise3(30) - 0.8\" }", "caves");
            if (caves.List.Count > 16)
                throw owner.Fail("terrain.caves: at most 16 kinds of hollow", "caves");
            // depth is added to the names a cave formula can read, so a part or field of the same
            // name would be ambiguous and is refused first.
            if (partNames.Contains("depth") || d.FieldOrder.Contains("depth"))
                throw owner.Fail("terrain.caves: in a cave's formula depth is how far below the ground a place is, and the ground has a part or a field named depth: name it otherwise", "caves");
            // where reads the ground's own fields and parts, and depth
            var withWhere = WhereNamesOf(partNames, d);
            // hollow and where both read depth; the deep's floor and roof read only the ground's
            // names, without depth.
            var withHollow = new List<string>(withWhere); withHollow.Add("depth");

            var kinds = new List<CaveDecl>();
            for (var k = 0; k < caves.List.Count; k++)
            {
                var at = $"terrain.caves[{k + 1}]";
                var item = caves.List[k];
                if (item.Type != LuaValueType.Table)
                    throw caves.Fail($"{at} is a kind of hollow, like {{ \"tunnels\", size = 3, every = 40 }}, {{ \"halls\", size = 60, where = \"smooth((depth - 120) / 10)\" }} or {{ hollow = \"noise3(30) - 0.8\" }}; not {Fields.Show(item)}", k + 1);
                var i = new Fields(this, item.Read<LuaTable>(), at, "terrain", line, caves.PathTo(k + 1), $"A kind of hollow", AllCaveFields, true);

                var cave = new CaveDecl();
                string name;
                // A table with no listed entry is a formula-only kind; its hollow field is read
                // further down in the default branch.
                if (i.List.Count == 0)
                {
                    // a kind given only by a formula of its own (hollow)
                    if (!i.Has("hollow"))
                        throw i.Fail($"{at} names its kind first ({string.Join(", ", Array.FindAll(Caves.ShapeNames, n => n != "hollow"))}), or gives a formula of its own, hollow = \"noise3(30) - 0.8\" (hollow where above nought)");
                    cave.Shape = CaveShape.Hollow;
                }
                else
                {
                    if (i.List.Count != 1 || i.List[0].Type != LuaValueType.String)
                        throw i.Fail($"{at} names one kind first, like {{ \"tunnels\", size = 3, every = 40 }}, {{ \"halls\", size = 60, where = \"smooth((depth - 120) / 10)\" }} or {{ hollow = \"noise3(30) - 0.8\" }}");
                    var shape = i.List[0].Read<string>();
                    var taken = Array.IndexOf(Caves.ShapeNames, shape);
                    // hollow is in ShapeNames so its index maps to CaveShape.Hollow, but it may
                    // not be named first; it is given only as a field.
                    if (taken < 0 || shape == "hollow")
                        throw i.Fail($"{at}: \"{shape}\" is not a kind of hollow{Words.Suggest(shape, Caves.ShapeNames)}: tunnels, halls, chasm, deep, shafts or geodes; or a formula of the level's own, {{ hollow = \"...\" }}");
                    cave.Shape = (CaveShape)taken;
                }
                name = Caves.ShapeNames[(int)cave.Shape];
                // where is allowed for every shape, so it is left out of the per-shape field
                // check.
                foreach (var field in AllCaveFields)
                    if (field != "where" && i.Has(field) && Array.IndexOf(CaveFields[cave.Shape], field) < 0)
                        throw i.Fail($"{at}: {field} is not a {name}'s; a {name} says {string.Join(", ", CaveFields[cave.Shape])} and where", field);
                switch (cave.Shape)
                {
                    case CaveShape.Tunnels:
                        cave.Size = i.Whole("size", 3, 1, 32);
                        cave.Every = i.Whole("every", 40, 8, 1024);
                        break;
                    case CaveShape.Halls:
                        cave.Size = i.Whole("size", 48, 8, 1024);
                        // Pillars is kept as a fixed-point share with 65536 as one: pillars = 0.25
                        // is stored as 16384.
                        cave.Pillars = (long)System.Math.Round(i.Number("pillars", 0d, 0d, 1d) * 65536d);
                        break;
                    case CaveShape.Chasm:
                        cave.Width = i.Whole("width", 8, 2, 128);
                        break;
                    case CaveShape.Deep:
                        // A default of 0 is below the least of 1, so from is in practice required;
                        // the same holds for to below.
                        cave.From = i.Whole("from", 0, 1, 1023, "from = 40 (the lowest height the deep reaches)");
                        cave.To = i.Whole("to", 0, 2, 1023, "to = 160 (the highest height the deep reaches)");
                        if (cave.To <= cave.From)
                            throw i.Fail($"{at}: to ({cave.To}) is the deep's top and from ({cave.From}) its bottom: to is the higher", "to");
                        cave.Floor = i.Text("floor", null);
                        cave.Roof = i.Text("roof", null);
                        foreach (var id in new[] { ("floor", cave.Floor), ("roof", cave.Roof) })
                        {
                            var text = id.Item2; if (text == null) continue;
                            var part = TerrainFormula.Parse(text, d.Seed, MostSide, MostSide, out var problem, withWhere);
                            if (part == null) throw i.Fail($"{at}.{id.Item1}: {problem}", id.Item1);
                            // The index of shade is partNames.Count + 4, just past the ground's
                            // parts and the names after them, so any formula reading it is
                            // refused.
                            if (System.Array.IndexOf(part.PartsUsed, partNames.Count + 4) >= 0) throw i.Fail($"{at}.{id.Item1} cannot read shade: the shade comes from what grows on the surface", id.Item1);
                        }
                        break;
                    case CaveShape.Shafts:
                        cave.Every = i.Whole("every", 200, 16, 4096);
                        cave.Radius = i.Whole("radius", 2, 1, 16);
                        break;
                    case CaveShape.Geodes:
                        cave.Size = i.Whole("size", 6, 2, 64);
                        break;
                    default:
                        cave.Hollow = i.Text("hollow", null); // the formula the kind is
                        break;
                }
                // every kind may say where it digs at all
                cave.Where = i.Text("where", null);
                // where and hollow are parsed here only to report errors at load; MakeCaves parses
                // them again when the ground is built.
                foreach (var id in new[] { ("where", cave.Where), ("hollow", cave.Hollow) })
                {
                    var text = id.Item2; if (text == null) continue;
                    var part = TerrainFormula.Parse(text, d.Seed, MostSide, MostSide, out var problem, withHollow);
                    if (part == null) throw i.Fail($"{at}.{id.Item1}: {problem}", id.Item1);
                    if (System.Array.IndexOf(part.PartsUsed, partNames.Count + 4) >= 0) throw i.Fail($"{at}.{id.Item1} cannot read shade: the shade comes from what grows on the surface", id.Item1);
                }
                kinds.Add(cave);
            }
            return kinds;
        }

        // Reads terrain.underground: what lies in the hollow — faces on its floors and ceilings, ores in the rock, fluid in the deep part of the caves, plants in the chambers, and the caves' air.
        private UndergroundDecl ReadUnderground(Lua.LuaTable t, Fields owner, int line, List<string> partNames, TerrainDecl d)
        {
            var ug = new Fields(this, t, "terrain.underground", "terrain", line, owner.PathTo("underground"), "What lies in the caves",
                new[] { "ground", "ores", "fill", "grows", "air" }, false);
            var x = new UndergroundDecl();
            var withWhere = new List<string>(WhereNamesOf(partNames, d)); withWhere.Add("depth");
            foreach (var (f, at, kind) in Items("ground", new[] { "on", "share", "where" }, "{ \"moss\", on = \"floor\" }"))
                x.Faces.Add((kind, Face(f, at, "floor"), (long)System.Math.Round(f.Number("share", 1d, 0d, 1d) * 65536d), WhereText(f, at)));
            foreach (var (f, at, kind) in Items("ores", new[] { "depth", "veins", "share" }, "{ \"iron\", depth = { 100, 400 }, veins = 6, share = 0.004 }"))
            {
                // Both ends run from 0 to 1024 blocks under the ground, and the shallower must
                // come first.
                var depth = f.Numbers("depth", 2, "depth = { 100, 400 } (how deep it lies, from and to, in blocks under the ground)", new[] { 0, 0 }, new[] { 1024, 1024 }, true);
                if (depth[1] < depth[0])
                    throw f.Fail($"{at}.depth = {{ {depth[0]}, {depth[1]} }}: the first is the shallower, like depth = {{ {depth[1]}, {depth[0]} }}", "depth");
                // The ore's share is fixed point like the others: 0.004 becomes round(262.144) =
                // 262.
                x.Ores.Add((kind, depth[0], depth[1], f.Whole("veins", 4, 1, 32), (long)System.Math.Round(f.Number("share", 0.005d, 0.0001d, 0.5) * 65536d)));
            }
            foreach (var (f, at, kind) in Items("fill", new[] { "below" }, "{ \"lava\", below = 20 }"))
                x.Fills.Add((kind, f.Whole("below", 0, 1, 1024, "below = 20 (every hollow space under this height is filled with it)")));
            foreach (var (f, at, kind) in Items("grows", new[] { "on", "one_in", "where" }, "{ \"glow_mushroom\", on = \"floor\", one_in = 30 }"))
                x.Plants.Add((kind, Face(f, at, "floor"), f.Whole("one_in", 20, 1, 1000000), WhereText(f, at)));
            // the air in the caves, read like a region's
            var air = ug.Table("air");
            if (air != null)
                x.Air = ReadMood(new Fields(this, air, "terrain.underground.air", "terrain", line, ug.PathTo("air"), "The underground's air", RegionAirFields, false), "terrain.underground.air");
            return x;

            IEnumerable<(Fields, string, string)> Items(string field, string[] allowed, string like) => new UndergroundReader { f = ug, game = this, line = line }.Entries(field, allowed, like);
            CaveFace Face(Fields e, string at, string fallback)
            {
                string on = e.Text("on", fallback);
                if (on != "floor" && on != "ceiling") throw e.Fail($"{at}.on is \"floor\" or \"ceiling\", not \"{on}\"", "on");
                return on == "floor" ? CaveFace.Floor : CaveFace.Ceiling;
            }
            string WhereText(Fields e, string at) => new UndergroundReader { d = d, caveNames = withWhere, partNames = partNames }.Where(e, at);
        }

        // Everything the underground names is a kind of the level's blocks, and its shape rules hold: what sets a hollow's floor and roof is a solid block, what is in a vein is in the rock, what fills a part of the caves is a liquid, and what grows in a chamber is a plant.
        private void CheckUnderground(UndergroundDecl u, Action<string, string> known)
        {
            // known reports an unknown name; Of then gives null, and the shape checks below are
            // skipped for it.
            BlockDecl Of(string name, string at) { known(name, at); return Declared.Blocks.Find(kind => kind.Name == name); }
            var d = Declared.Terrain;
            foreach (var face in u.Faces)
            {
                var b = Of(face.Block, "terrain.underground.ground");
                if (b != null && (!b.Solid || b.Shape == BlockShape.Plant || b.Shape == BlockShape.Liquid))
                    throw new ScriptFail($"terrain.underground.ground: a hollow's floor or ceiling is a solid block, and \"{face.Block}\" is {(b.Shape == BlockShape.Plant ? "a plant: plants go in grows" : b.Shape == BlockShape.Liquid ? "a liquid: liquids go in fill" : "not solid")}", d.Line);
            }
            foreach (var ore in u.Ores)
            {
                var b = Of(ore.Block, "terrain.underground.ores");
                // An ore's block has to be solid and shaped as a plain block.
                if (b != null && (!b.Solid || b.Shape != BlockShape.Cube))
                    throw new ScriptFail($"terrain.underground.ores: an ore lies in the rock, a solid block, and \"{ore.Block}\" is not one", d.Line);
            }
            foreach (var fill in u.Fills)
            {
                var b = Of(fill.Block, "terrain.underground.fill");
                if (b != null && b.Shape != BlockShape.Liquid)
                    throw new ScriptFail($"terrain.underground.fill: what fills the hollows below a height is a liquid (shape = \"liquid\"), and \"{fill.Block}\" is not one: declare it like {fill.Block} = {{ look = \"lava\", shape = \"liquid\" }}", d.Line);
            }
            foreach (var plant in u.Plants)
            {
                var b = Of(plant.Block, "terrain.underground.grows");
                if (b != null && b.Shape != BlockShape.Plant)
                    throw new ScriptFail($"terrain.underground.grows: what grows in the caves is a plant (shape = \"plant\"), and \"{plant.Block}\" is not one", d.Line);
            }
        }

        // The caves and what lies in them as the ground builds them: their formulas parsed, their blocks as ids.
        private static Caves MakeCaves(List<CaveDecl> list, Terrain t, uint seed, int sizeX, int sizeZ)
        {
            TerrainFormula Formula(string text, IReadOnlyList<string> with) =>
                text != null ? TerrainFormula.Parse(text, seed, sizeX, sizeZ, out _, with) : null;

            var caves = new Caves();
            var caveNames = t.CaveNames;
            var whereNames = t.WhereNames;
            foreach (var kind in list)
                caves.Kinds.Add(new CaveKind { Shape = kind.Shape, Size = kind.Size, Every = kind.Every, Width = kind.Width, Radius = kind.Radius, From = kind.From, To = kind.To, Pillars = kind.Pillars, Where = Formula(kind.Where, caveNames), Hollow = Formula(kind.Hollow, caveNames), Floor = Formula(kind.Floor, whereNames), Roof = Formula(kind.Roof, whereNames) });
            return caves;
        }
        private static void MakeUnderground(UndergroundDecl u, Terrain t, Definitions defs, uint seed, int sizeX, int sizeZ)
        {
            // a block's declaration becomes its id; an unknown name was already a load error, so its kind is nought where there is no such one
            ushort Kind(string name) => defs.Has(name) ? defs.Block(name).Id : (ushort)0;
            TerrainFormula Formula(string text) => text != null ? TerrainFormula.Parse(text, seed, sizeX, sizeZ, out _, t.CaveNames) : null;

            var underground = t.Caves;
            foreach (var i in u.Faces)
                underground.Faces.Add(new CaveFaceRule { Kind = Kind(i.Item1), On = i.Item2, Share = i.Item3, Where = Formula(i.Item4) });
            foreach (var i in u.Ores)
                underground.Ores.Add(new OreRule { Kind = Kind(i.Item1), From = i.Item2, To = i.Item3, Veins = i.Item4, Share = i.Item5 });
            foreach (var i in u.Fills)
                underground.Fills.Add(new CaveFill { Kind = Kind(i.Item1), Below = i.Item2 });
            foreach (var i in u.Plants)
                underground.Plants.Add(new CaveGrowRule { Plant = Kind(i.Item1), On = i.Item2, OneIn = i.Item3, Where = Formula(i.Item4) });
            underground.Air = u.Air;
        }

        // How far below the ground's top a place is, in blocks: none where the ground has no height rule or the place is off the map.
        private double? DepthAt(long x, long y, long z)
        {
            var t = match?.Map?.World?.Recipe?.Terrain;
            var world = match?.Map?.World;
            // Without a height formula the ground has no top, so depth has no meaning.
            if (t?.Height == null || world == null)
                return null;
            var cx = Fix.Cell(x); var cz = Fix.Cell(z);
            // Only x and z are bounded here; y may be above or below the map and still gives a
            // depth.
            if (cx < 0 || cz < 0 || cx >= world.SizeX || cz >= world.SizeZ)
                return null;
            // TopAt gives the top in sixteenths of a block; times 4096 puts it in units of 65536
            // per block, the same as y. A top of 160 sixteenths becomes 655360, which is block 10.
            var surface = t.TopAt(cx, cz, false).Item1 * 4096;
            // The gap over 65536 is blocks below the top, rounded to four places; nought or less
            // means at or over the ground.
            return System.Math.Round((surface - y) / 65536d, 4);
        }

        // Adds world.depth and world.hollow: what the ground says about a place.
        private void CaveCalls(Dictionary<string, LuaValue> world)
        {
            world["depth"] = Function("world.depth", ctx =>
            {
                GroundFormula("world.depth");
                return PlaceOfField(ctx, 0, "world.depth(x, y, z) gives how far a place is under the ground's top there, in blocks (nought or less: over it), like world.depth(120, 40, 300), or at a place: world.depth(p)", true, out var x, out var y, out var z)
                    ? DepthAt(x, y, z) is double d ? d : LuaValue.Nil : LuaValue.Nil;
            });
            world["hollow"] = Function("world.hollow", ctx =>
            {
                var t = GroundFormula("world.hollow");
                if (!PlaceOfField(ctx, 0, "world.hollow(x, y, z) says whether the ground's caves made a place hollow (as the formula made it, whatever was dug or built since), like world.hollow(120, 40, 300)", true, out var x, out var y, out var z))
                    return LuaValue.Nil;
                var cx = Fix.Cell(x); var cy = Fix.Cell(y); var cz = Fix.Cell(z);
                // the block the column's top lies in
                var surface = t.TopAt(cx, cz, false).Item1; var bottom = surface % 16 > 0 ? surface / 16 : surface / 16 - 1;
                // HollowAt works from the formulas, not from the map's blocks, so what was dug or
                // built since does not change it.
                return t.HollowAt(cx, cy, cz, bottom);
            });
        }

        // Whether the ground has caves or an underground, or any of its formulas says x, y, z or noise3 (as whole words, not inside other names).
        private static bool UsesUnderground(TerrainDecl d)
        {
            // ThreeD matches x, y, z or noise3 as whole words, so names that only contain them do
            // not count.
            bool Has(string text) => text != null && ThreeD.IsMatch(text);
            if (d == null)
                return false;
            if (d.Caves != null || d.Underground != null)
                return true;
            if (Has(d.Height) || Has(d.Bottom))
                return true;
            foreach (var part in d.Parts)
                if (Has(part.Item2))
                    return true;
            foreach (var field in d.Fields)
                if (Has(field.Item2))
                    return true;
            foreach (var rule in d.Rules)
                if (Has(rule.Item4))
                    return true;
            foreach (var grow in d.Grows)
                if (Has(grow.Item5))
                    return true;
            return false;
        }

        // An item's damage: one number, or two whole numbers its blow is drawn between (then the least is its damage).
        private double ItemDamage(Fields i, string where, ItemDecl item, double fallback)
        {
            // A plain number is the damage; a table goes to DamageRange for a drawn range.
            if (i["damage"].Type != LuaValueType.Table)
                return i.Number("damage", fallback, 0d, 100d);
            var (least, most) = DamageRange(i, where);
            // A table damage also sets the chance rule's range, and the returned least becomes the
            // item's plain damage, so code reading only the number sees the low end: damage = { 2,
            // 4 } gives 2.
            item.Chance ??= new ChanceRule(); item.Chance.Least = least; item.Chance.Most = most;
            return least;
        }
        private (int least, int most) DamageRange(Fields f, string where)
        {
            var shape = "damage = { 2, 4 } (a whole amount from 2 to 4 each blow)";
            var t = f["damage"].Read<LuaTable>();
            if (t.ArrayLength != 2 || t[1d].Type != LuaValueType.Number || t[2d].Type != LuaValueType.Number)
                throw f.Fail($"{where}.damage is a number, or two whole numbers it draws between each blow, like {shape}", "damage");
            var least = t[1d].Read<double>(); var most = t[2d].Read<double>();
            // Floor checks keep both ends whole before the casts below; a value like 2.5 fails
            // here rather than being cut to 2.
            if (least != System.Math.Floor(least) || most != System.Math.Floor(most) || least < 0 || most > 100)
                throw f.Fail($"{where}.damage = {{ {Fields.Show(least)}, {Fields.Show(most)} }}: two whole numbers from 0 to 100, like {shape}", "damage");
            if (least > most)
                throw f.Fail($"{where}.damage = {{ {Fields.Show(least)}, {Fields.Show(most)} }}: the least first, then the most, like damage = {{ {Fields.Show(most)}, {Fields.Show(least)} }}", "damage");
            // The casts are exact because both ends were just checked whole and within 0 to
            // 100.
            return ((int)least, (int)most);
        }
        // An item's chances: a sword's or a bow's blow may say them, a bow or a thrown item its spread.
        private void ReadItemChance(Fields i, string where, ItemDecl item, string kind)
        {
            if (kind == "sword" || kind == "bow")
                ReadChanceFields(i, where, ref item.Chance, "its blow");
            if (kind == "bow" || kind == "throw")
            {
                if (i.Has("spread"))
                    item.Spread = i.Number("spread", 0d, 0d, 30d);
            }
        }
        // A blow's chances, where they are said: hit_chance the chance it lands, crit_chance how often it is critical and crit the factor (which needs a crit_chance).
        private void ReadChanceFields(Fields f, string where, ref ChanceRule rule, string what)
        {
            // crit alone is refused so a factor never stands without a chance; crit_chance alone
            // gets crit's default of 1.5.
            if (f.Has("crit") && !f.Has("crit_chance"))
                throw f.Fail($"{where}.crit is a critical blow's factor: say how often one comes too, like crit_chance = 0.1, crit = 2", "crit");
            // The rule is made only when a chance is said, so a blow that says none keeps a null
            // rule.
            if (f.Has("hit_chance"))
                (rule ??= new ChanceRule()).HitChance = f.Number("hit_chance", 1d, 0d, 1d);
            if (f.Has("crit_chance"))
            {
                (rule ??= new ChanceRule()).CritChance = f.Number("crit_chance", 0d, 0d, 1d);
                rule.Crit = f.Number("crit", 1.5d, 1d, 10d);
            }
        }

        // A kind's chances: damage is what its touch's harm is drawn between each blow, hit_chance, crit_chance and crit as for a blow; only a kind that harms says them. Then its accuracy and dodge.
        private void ReadKindChance(Fields a, string where, AnimalDecl kind)
        {
            var harms = kind.Harms > 0;
            var shoots = a.Has("shoots");
            // Every chance field needs harms above 0; the first one given without it is reported.
            foreach (var name in new[] { "hit_chance", "damage", "crit_chance", "crit" })
                if (a.Has(name) && !harms)
                    throw a.Fail($"{where}.{name} is {(name == "damage" ? "what its touch harms, drawn between two each blow" : name == "hit_chance" ? "the chance its touch lands" : "how often its touch is critical and by how much")}, " +
                        "which only a kind that harms has: give it harms = 2 (health its touch takes)" + (shoots ? "; a kind that shoots aims with aim = 0.8, its arrows' chance is its bow's" : ""), name);
            if (a.Has("damage"))
            {
                // For a kind, damage has to be a table; its single number is harms.
                if (a["damage"].Type != LuaValueType.Table)
                    throw a.Fail($"{where}.damage is two whole numbers its touch's harm is drawn between each blow, like damage = {{ 4, 10 }} (harms = {Fields.Show(kind.Harms)} alone is the one number)", "damage");
                var (least, most) = DamageRange(a, where);
                kind.Chance ??= new ChanceRule(); kind.Chance.Least = least; kind.Chance.Most = most;
            }
            ReadChanceFields(a, where, ref kind.Chance, "its touch");
            if (a.Has("accuracy") && !harms && !shoots)
                throw a.Fail($"{where}.accuracy is a factor on its blows' chance to land, which only a kind that harms (harms = 2) or shoots (shoots = \"bow\") has", "accuracy");
            // accuracy defaults to 1 and dodge to 0 even when neither is said.
            kind.Accuracy = a.Number("accuracy", 1d, 0d, Stats.Most(Stat.Accuracy));
            kind.Dodge = a.Number("dodge", 0d, 0d, 0.9d);
        }

        // A shooter's aim: aim from 0 (wild) to 1 (perfect), or spread in degrees, not both; and leads.
        private void ReadAim(Fields a, string where, ShootsDecl s)
        {
            if (a.Has("aim") && a.Has("spread"))
                throw a.Fail($"{where}: aim and spread both say how far off its aim it shoots: keep aim = {Fields.Show(a.Number("aim", 0.9d, 0d, 1d))} (0 wild to 1 perfect) or spread (degrees), not both", "aim");
            if (a.Has("aim"))
            {
                // aim from 0 to 1 is turned into a spread; either one marks the shooter as saying
                // its chance.
                s.Spread = Shots.SpreadOf(a.Number("aim", 0.9d, 0d, 1d));
                s.SaysChance = s.Aims = true;
            }
            if (a.Has("leads"))
            {
                s.Leads = a.Number("leads", 0d, 0d, 1d);
                s.SaysChance = true;
            }
        }

        // Sets one part of an animal's fight: the factor on its blows' chance to land, the share of blows that miss it, or how tight its shots are; below nought gives its kind's back.
        private void SetAnimalFight(string call, LuaAnimal a, AnimalFight what, double x)
        {
            var most = what == AnimalFight.Accuracy ? Stats.Most(Stat.Accuracy) : what == AnimalFight.Dodge ? 0.9 : 1.0;
            var shape = what == AnimalFight.Accuracy ? "a factor on its blows' chance to land (1 is normal)" : what == AnimalFight.Dodge ? "the share of blows that miss it" : "how tight its shots are, 0 (wild) to 1 (perfect)";
            // Only NaN and values over the top are refused; any value below nought asks for the
            // kind's own value back.
            if (double.IsNaN(x) || x > most)
                throw new ScriptFail($"{call}: x is {shape}, at most {Fields.Show(most)} (below 0 gives its kind's back), not {Fields.Show(x)}", 0);
            Engine(call, () => a.Animal.SetFight(what, x));
        }
    }
}
