using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Vellevan.Api;
using Vellevan.Core;
using Lua;
using Lua.Runtime;

namespace Vellevan.Scripting;

public sealed partial class LuaGame : Mod, ISiteMaker, ISiteRules
{
    private void FieldCalls(Dictionary<string, LuaValue> world)
    {
        // world.field("temperature", x, y, z): the named ground field at a point, or at a place: world.field("temperature", p).
        world["field"] = Function("world.field", ctx =>
        {
            var ground = GroundFormula("world.field");
            var wanted = Argument(ctx, 0);
            var name = wanted.Type is LuaValueType.String ? wanted.Read<string>() : null;
            if (name is null) throw new ScriptFail("world.field(name, x, y, z) gives a field of the ground there, like world.field(\"temperature\", 120, 64, 300), " +
                "or at a place: world.field(\"temperature\", p)" + (wanted.Type is LuaValueType.Nil ? "" : "; not " + Fields.Show(wanted)));
            // Field names are matched exactly, case included. On a miss, the message suggests a
            // near name, or shows how to declare fields if the ground has none.
            var i = ground.FieldNames.IndexOf(name);
            // In the example declaration, the name the script used is reused only when it is a
            // valid identifier, so the suggested Lua stays valid.
            if (i < 0) throw new ScriptFail(
                ground.FieldNames.Count == 0 ? $"world.field(\"{name}\"): this level's ground has no fields; declare them in terrain {{ fields = {{ {(Words.IsId(name) ? name : "temperature")} = \"28 - 0.18*y\" }} }}"
                                             : $"world.field(\"{name}\"): the ground has no field \"{name}\"{Words.Suggest(name, ground.FieldNames)}; its fields are {Words.List(ground.FieldNames)}");
            if (!PlaceOfField(ctx, 1, "world.field(name, x, y, z) gives a field of the ground there, like world.field(\"temperature\", 120, 64, 300), or at a place: world.field(\"temperature\", p)", true, out var x, out var y, out var z)) return LuaValue.Nil;
            // Field values are 16.16 fixed point. Dividing by 65536 gives the real number, so
            // 1966080 reads as 30.0.
            return ground.FieldAt(i, Fix.Cell(x), y, Fix.Cell(z)) / 65536d;
        });

        // world.ground(x, z): the ground's height there by its formula alone, in blocks, as a real number.
        world["ground"] = Function("world.ground", ctx =>
        {
            var ground = GroundFormula("world.ground");
            if (!PlaceOfField(ctx, 0, "world.ground(x, z) gives the ground's height there by its formula, in blocks, like world.ground(120, 300)", false, out var x, out _, out var z)) return LuaValue.Nil;
            // FineHeight is fixed point as well. Rounding to four decimals hides the fixed-point
            // noise, so 4194304 + 3 reads as 64.0.
            return Rounded(ground.FineHeight(Fix.Cell(x), Fix.Cell(z)));
        });

        // world.part(name, x, z): the named part of the ground there.
        world["part"] = Function("world.part", ctx =>
        {
            var ground = GroundFormula("world.part");
            var wanted = Argument(ctx, 0);
            var name = wanted.Type is LuaValueType.String ? wanted.Read<string>() : null;
            if (name is null) throw new ScriptFail("world.part(name, x, z) gives a part of the ground there, like world.part(\"peaks\", 120, 300)" + (wanted.Type is LuaValueType.Nil ? "" : "; not " + Fields.Show(wanted)));
            var i = ground.PartNames.IndexOf(name);
            if (i < 0) throw new ScriptFail(
                ground.PartNames.Count == 0 ? $"world.part(\"{name}\"): this level's ground has no parts; declare them in terrain {{ parts = {{ {(Words.IsId(name) ? name : "peaks")} = \"fractal(300, 6, 0.5)\" }} }}"
                                            : $"world.part(\"{name}\"): the ground has no part \"{name}\"{Words.Suggest(name, ground.PartNames)}; its parts are {Words.List(ground.PartNames)}");
            if (!PlaceOfField(ctx, 1, "world.part(name, x, z) gives a part of the ground there, like world.part(\"peaks\", 120, 300)", false, out var x, out _, out var z)) return LuaValue.Nil;
            return ground.PartAt(i, Fix.Cell(x), Fix.Cell(z)) / 65536d;
        });

        // world.shade(x, z): that ground's canopy shade there, 0 to 1.
        world["shade"] = Function("world.shade", ctx =>
        {
            var ground = GroundFormula("world.shade");
            if (!PlaceOfField(ctx, 0, "world.shade(x, z) gives how much of the ground there lies under the trees' crowns, 0 to 1, like world.shade(120, 300)", false, out var x, out _, out var z)) return LuaValue.Nil;
            return ground.ShadeAt(Fix.Cell(x), Fix.Cell(z)) / 65536d;
        });

        RegionCalls(world);
        CaveCalls(world);

        // world.water(x, z): the level the water stands at there, in blocks, or nil where there is no water.
        world["water"] = Function("world.water", ctx =>
        {
            var ground = GroundFormula("world.water");
            if (!PlaceOfField(ctx, 0, "world.water(x, z) gives the level the water stands at there, in blocks (nil: no water), like world.water(120, 300)", false, out var x, out _, out var z)) return LuaValue.Nil;
            var level = ground.WaterAt(Fix.Cell(x), Fix.Cell(z));
            // A level of zero or below means no water there. It is returned as nil, so a script
            // cannot mistake it for water at height 0.
            return level <= 0 ? LuaValue.Nil : level;
        });
    }

    // A by-formula ground's own height, in blocks, to four decimals.
    private static double Rounded(long fine) => Math.Round(fine / 65536d, 4);

    // The ground's formula, which world.field, world.ground, world.part, world.shade and world.water read;
    // a level whose ground is not made by a formula fails.
    private Terrain GroundFormula(string call)
    {
        // InMatch runs first, so a call made before a match exists fails there, before match! is
        // dereferenced on the next line.
        InMatch(call + "(...)");
        // Any missing link from the match down to the terrain makes ground null, and it falls
        // through to the same failure as a ground that has no height formula.
        var ground = match!.Map?.World?.Recipe?.Terrain;
        return ground?.Height is not null ? ground
            : throw new ScriptFail($"{call}: this level's ground is not made by a formula (terrain {{ height = \"...\" }}): there is nothing of it to ask", 0);
    }

    // The place every answer about the ground takes: world.part("peaks", 120, 300) is the peaks at a point, world.part("peaks", p) at a place,
    // and in a local copy a point or a place of it is put where it stands in the level.
    // A place outside the world gives false, and the call nil.
    private bool PlaceOfField(LuaFunctionExecutionContext ctx, int at, string how, bool withY, out long x, out long y, out long z)
    {
        var first = Argument(ctx, at);
        x = y = z = 0;
        if (first.Type is LuaValueType.Number)
        {
            // A point is three numbers when the field varies with height (world.field) and two
            // otherwise. The y of a two-number point stays 0.
            var need = withY ? 3 : 2;
            var c = new double[need];
            for (var k = 0; k < need; k++)
            {
                var a = Argument(ctx, at + k);
                // NaN and infinity are rejected before clamping, because Math.Clamp would pass NaN
                // through unchanged and would turn infinity into a bound the script never asked
                // for.
                if (a.Type is not LuaValueType.Number || double.IsNaN(a.Read<double>()) || double.IsInfinity(a.Read<double>())) throw new ScriptFail(how);
                // Coordinates are clamped to ±1e7 blocks so that Fix.From stays in range. A script
                // asking at 1e12 is answered as if at 1e7, which lies outside any world, so the
                // call gives nil.
                c[k] = Math.Clamp(a.Read<double>(), -1e7, 1e7);
            }
            var px = c[0];
            var py = withY ? c[1] : 0;
            // Without y, the second number is z: world.ground(120, 300) reads x = 120, z = 300.
            var pz = withY ? c[2] : c[1];
            x = Fix.From(px);
            y = Fix.From(py);
            z = Fix.From(pz);
            // In a local copy, the script's numbers are relative to the copy, so they are moved
            // into level coordinates before the bounds check. A place given by name, table, player
            // or animal is not moved this way.
            if (copy is not null)
            {
                var world = copy.Scope.ToWorldFix(x, y, z);
                x = world.X;
                y = world.Y;
                z = world.Z;
            }
        }
        else if (first.Type is LuaValueType.String or LuaValueType.Table || first.TryRead<LuaPlayer>(out _) || first.TryRead<LuaAnimal>(out _))
        {
            (x, y, z) = Place(first, how[..how.IndexOf('(')]);
        }
        else throw new ScriptFail(how + (first.Type is LuaValueType.Nil ? "" : "; not " + Fields.Show(first)));
        var m = match!.Map!.World;
        var cx = Fix.Cell(x);
        var cz = Fix.Cell(z);
        // Only x and z are bounded: a point above or below the world is still answered. An x of
        // exactly SizeX is outside, because cells run 0 to SizeX - 1.
        return cx >= 0 && cz >= 0 && cx < m.SizeX && cz < m.SizeZ;
    }

    private void ReadCraftingRules(Fields f, RulesDecl r)
    {
        // rules.crafting: crafting is on, with its flag unknown (true unless said).
        var c = new Fields(this, f["crafting"].Read<LuaTable>(), "rules.crafting", f.Call, f.CallLine, f.PathTo("crafting"),
            "The crafting rules", ["unknown"]);
        r.Crafting = true;
        r.CraftUnknown = c.Flag("unknown", true);
    }

    private void ReadPattern(Fields r, string where, RecipeDecl recipe)
    {
        const string PatternExample = "pattern = { \"PPP\", \" S \", \" S \" } (rows of letters, top first; a space is an empty box)";
        // Keys and mirror only mean something alongside a pattern, so each is rejected on its own
        // before the early return below would skip it silently.
        if (r.Has("keys") && !r.Has("pattern"))
            throw r.Fail($"{where}.keys say what the letters of a pattern are: give it pattern = {{ \"PPP\", \" S \", \" S \" }} too", "keys");
        if (r.Has("mirror") && !r.Has("pattern"))
            throw r.Fail($"{where}.mirror says whether a pattern's mirror image counts: it goes with pattern = {{ ... }}", "mirror");
        if (!r.Has("pattern")) return;
        // A recipe says what it uses either box by box (pattern) or as a list (needs), never both.
        if (r.Has("needs")) throw r.Fail($"{where} says both pattern and needs: a pattern says what it uses, box by box. Keep one", "needs");
        var value = r["pattern"];
        if (value.Type is not LuaValueType.Table) throw r.Fail($"{where}.pattern is {PatternExample}; not {Fields.Show(value)}", "pattern");
        var rows = new Fields(this, value.Read<LuaTable>(), where + ".pattern", r.Call, r.CallLine, r.PathTo("pattern"), "", [], list: true);
        // Rows and widths are capped at 5, which matches the largest grid the recipe checks allow
        // without a custom station grid.
        if (rows.List.Count == 0 || rows.List.Count > 5) throw r.Fail($"{where}.pattern has 1 to 5 rows: {PatternExample}", "pattern");
        recipe.Pattern = new string[rows.List.Count];
        var width = -1;
        for (var y = 0; y < rows.List.Count; y++)
        {
            if (rows.List[y].Type is not LuaValueType.String) throw r.Fail(where + ".pattern's rows are text in quotes: " + PatternExample, "pattern");
            var text = rows.List[y].Read<string>()!;
            if (text.Length == 0 || text.Length > 5) throw r.Fail($"{where}.pattern's row \"{text}\" is 1 to 5 boxes across", "pattern");
            // Every row must be as wide as the first. The message quotes row 0 as the reference,
            // and row 0 is always filled by this point.
            if (width >= 0 && text.Length != width) throw r.Fail($"{where}.pattern's rows are all as wide: \"{recipe.Pattern[0]}\" is {width} across and \"{text}\" {text.Length} (a space is an empty box)", "pattern");
            width = text.Length;
            recipe.Pattern[y] = text;
        }
        // All-space rows are accepted one by one, but a pattern made only of spaces uses nothing
        // and is refused.
        if (Array.TrueForAll(recipe.Pattern, row => row.Trim().Length == 0)) throw r.Fail($"{where}.pattern has nothing in it: {PatternExample}", "pattern");
        recipe.PatternLine = r.Line("pattern");
        var keysValue = r["keys"];
        // The failure is attributed to "pattern", because a pattern without keys is what is wrong.
        if (keysValue.Type is not LuaValueType.Table) throw r.Fail($"{where}.keys say what each letter of its pattern is, like keys = {{ P = \"planks\", S = {{ \"stick\", \"bamboo\" }} }}", "pattern");
        var keys = new Fields(this, keysValue.Read<LuaTable>(), where + ".keys", r.Call, r.CallLine, r.PathTo("keys"), "A pattern's keys");
        foreach (var letter in keys.Names)
        {
            // A key must be exactly one character, since the grid is matched letter by letter. A
            // space is excluded because a space is an empty box.
            if (letter.Length != 1 || letter == " ") throw keys.Fail($"{where}.keys: \"{letter}\" is one letter of the pattern, like P = \"planks\"", letter);
            var names = new List<string>();
            var item = keys[letter];
            if (item.Type is LuaValueType.String) names.Add(item.Read<string>()!);
            else if (item.Type is LuaValueType.Table)
            {
                foreach (var name in new Fields(this, item.Read<LuaTable>(), where + ".keys." + letter, r.Call, r.CallLine, keys.PathTo(letter), "", [], list: true).List)
                {
                    if (name.Type is not LuaValueType.String) throw keys.Fail($"{where}.keys.{letter} is an item, or a group of items by name, like {letter} = {{ \"stick\", \"bamboo\" }}", letter);
                    names.Add(name.Read<string>()!);
                }
                // Empty tables and tables of more than 15 names are refused. A single string is
                // always one name.
                if (names.Count == 0 || names.Count > 15) throw keys.Fail($"{where}.keys.{letter} names 1 to 15 items", letter);
            }
            else throw keys.Fail($"{where}.keys.{letter} is an item, or a group of items, like {letter} = \"planks\"", letter);
            // Checked against the level's items by name later; here only that they hold one.
            recipe.Keys[letter[0]] = names;
        }
        // The whole grid says in its own letters what fits in it, and the letters it says are its own.
        foreach (var row in recipe.Pattern)
            for (var x = 0; x < row.Length; x++)
            {
                var c = row[x];
                if (c != ' ' && !recipe.Keys.ContainsKey(c))
                    throw r.Fail($"{where}.pattern has the letter {c}, which keys does not say: give it keys = {{ {c} = \"...\" }}", "pattern");
            }
        // The reverse check of the loop above: a key no row uses is an error rather than being
        // ignored, so both sets of letters are equal.
        foreach (var letter in recipe.Keys.Keys)
        {
            var used = false;
            foreach (var row in recipe.Pattern) if (row.IndexOf(letter) >= 0) used = true;
            if (!used) throw r.Fail($"{where}.keys says {letter}, which its pattern never has", "keys");
        }
        recipe.Mirror = r.Flag("mirror", true);
        // This runs after the letter checks, so with more than 9 keys an unused or missing letter
        // is reported first.
        if (recipe.Keys.Count > 9) throw r.Fail($"{where}.keys name at most 9 letters", "keys");
    }

    // Checks each pattern once the level's items and blocks are known: its keys name items, it fits the grid it is made in,
    // a station's or, by hand, 2 by 2, and it is not made alone.
    private void CheckPatterns()
    {
        var declared = declaredAt.TryGetValue("recipes", out var at) ? at : 0;
        foreach (var decl in Declared.Recipes)
        {
            if (decl.Pattern is null) continue;
            var where = "recipes." + decl.Name;
            var recipeLine = LineOf("recipes", declared, decl.Name, "keys");
            foreach (var key in decl.Keys)
                foreach (var name in key.Value)
                    if (!IsItemName(name)) throw new ScriptFail($"{where}.keys.{key.Key} names {NotAnItem(name)}", recipeLine);
            var grid = 2;
            // A station with no grid of its own gives 3 by 3. Making by hand gives 2 by 2. A
            // station name with no matching block also falls back to 3.
            if (decl.At != null) { var station = Declared.Blocks.Find(b => b.Name == decl.At); grid = station is { Grid: not 0 } ? station.Grid : 3; }
            // Only the trimmed size counts: blank outer rows and columns do not take up grid
            // space, so a 3 by 3 pattern with a blank border fits 2 by 2.
            var (_, gw, gh) = Grids.Trimmed(decl.Pattern);
            if (gw > grid || gh > grid) throw new ScriptFail($"{where}.pattern is {gw} by {gh}, and it is made {(decl.At is null ? "by hand, in a grid of 2 by 2" : $"at {decl.At}, in a grid of {grid} by {grid}")}: " +
                (decl.At is null ? "make it at a station (at = \"workbench\") or fit it in 2 by 2" : $"give {decl.At} grid = {Math.Max(gw, gh)}, or fit the pattern in {grid} by {grid}"), LineOf("recipes", declared, decl.Name, "pattern"));
            // An alone recipe is checked after the size check, so an oversized alone pattern
            // reports its size first.
            if (decl.Alone) throw new ScriptFail(where + " is made alone by its station from what lies in it, which has no grid: it takes needs = { ... }, not a pattern", recipeLine);
        }
    }

    // A pattern is this level's data at last: its keys carry item ids, and its grid says in which letters.
    private void DefinePattern(Definitions defs, RecipeDecl r, RecipeDef made)
    {
        if (r.Pattern is null) return;
        // The pattern is cloned so that later changes to the declaration cannot reach the defined
        // recipe.
        made.Pattern = (string[])r.Pattern.Clone();
        made.Mirror = r.Mirror;
        // A key's names in order are its choice, each its own item's id.
        foreach (var key in r.Keys) made.Keys[key.Key] = key.Value.ConvertAll(n => defs.Item(n)!.Id).ToArray();
        // Needs are worked out from the finished pattern and keys, so this must come after both
        // are set.
        made.Needs = Grids.NeedsOf(made.Pattern, made.Keys);
    }

    private void DefineGrids(Definitions defs)
    {
        foreach (var b in Declared.Blocks)
            if (b.Grid != 0 && defs.Block(b.Name) is { } made) made.Grid = (byte)b.Grid;
    }

    private bool UsesGrids() => Declared.Recipes.Exists(r => r.Pattern is not null) ||
        Declared.Blocks.Exists(b => b.Grid != 0) || !Declared.Rules.CraftUnknown;

    // What an animal kind holds: one name for its right hand, or a table with right and left;
    // a table that names neither fails, and so does a body with no hands.
    private void ReadHolds(Fields a, string where, AnimalDecl kind)
    {
        if (!a.Has("holds")) return;
        var value = a["holds"];
        if (value.Type is LuaValueType.String) kind.HoldsRight = value.Read<string>();
        else if (value.Type is LuaValueType.Table)
        {
            var hands = new Fields(this, value.Read<LuaTable>(), where + ".holds", a.Call, a.CallLine, a.PathTo("holds"), "What it holds", HoldsFields);
            kind.HoldsRight = hands.Text("right");
            kind.HoldsLeft = hands.Text("left");
            if (kind.HoldsRight is null && kind.HoldsLeft is null) throw hands.Fail(where + ".holds holds nothing: give it right = \"sword\" or left = \"shield\", or leave holds out");
        }
        else throw a.Fail($"{where}.holds names what it holds, items of the level's: {HoldsExample}; not {Fields.Show(value)}", "holds");
        // A kind's own figure must hold in a hand it has: a cow holds nothing by its own body, so it may not hold.
        var body = kind.Figure;
        // Only a body with no hand at all is refused here. A single missing hand is checked per
        // item later in CheckHolds, once item kinds are known.
        if (body is not null && body.RightHand is null && body.LeftHand is null)
            throw a.Fail($"{where}.holds: the body {kind.Body} has no hands to hold anything (a cow holds nothing). " +
                $"A body of the level's own says where its hands are: bodies {{ {(Words.IsId(kind.Body) ? kind.Body : "orc")} = {{ ..., hands = {{ right = {{ part = \"arm\", at = {{ 0, -6, 1 }} }} }} }} }}; the person body has its two", "holds");
    }

    // A body's hands, when its own body says where they are.
    private void ReadHands(Fields b, Figure figure, string where)
    {
        const string HandsExample = "hands = { right = { part = \"arm\", at = { 0, -6, 1 } }, left = { part = \"arm\", at = { 0, -6, 1 } } }";
        if (!b.Has("hands")) return;
        var hands = b.Table("hands", HandsExample);
        var fields = new Fields(this, hands, where + ".hands", b.Call, b.CallLine, b.PathTo("hands"), "A body's hands", HandsFields);
        if (!fields.Has("right") && !fields.Has("left")) throw fields.Fail(where + ".hands names no hand: " + HandsExample);
        figure.RightHand = ReadHand(fields, figure, "right", where);
        figure.LeftHand = ReadHand(fields, figure, "left", where);
    }

    private HandPoint? ReadHand(Fields hands, Figure f, string side, string where)
    {
        const string HandExample = "{ part = \"arm\", at = { 0, -6, 1 } }";
        const string PointExample = "{ 0, -6, 1 } (squares from the part's middle, in quarters)";
        if (!hands.Has(side)) return null;
        var example = side + " = " + HandExample;
        var fields = new Fields(this, hands.Table(side, example), where + ".hands." + side, hands.Call, hands.CallLine, hands.PathTo(side), "A hand", HandFields);
        var name = fields.Text("part", example: "part = \"arm\" (the part it is on)")!;
        // The right hand looks for a part with X > 0 and the left for X < 0. A part at X = 0 only
        // matches as the fallback of the first part with that name.
        var part = PartOnSide(f, name, side == "left");
        if (part < 0)
        {
            var parts = new List<string>();
            // Duplicate names, such as the two "arm" parts, are listed once in the message.
            foreach (var p in f.Parts) if (!parts.Contains(p.Name)) parts.Add(p.Name);
            throw fields.Fail($"{where}.hands.{side}.part \"{name}\" is not a part of {f.Name}{Words.Suggest(name, parts)}; its parts are {Words.List(parts)}", "part");
        }
        if (!fields.Has("at")) throw fields.Fail(where + ".hands." + side + " needs at = { x, y, z }: where on its part the grip is, in squares from the part's middle " +
            "(x to the right, y up, z ahead), like at = { 0, -6, 1 } for the lower end of an arm 12 tall");
        // Grip coordinates are limited to ±64 in steps of 0.25, a quarter square.
        var v = Decimals(fields, "at", 3, $"at = {PointExample}", -64, 64, 0.25);
        var point = new HandPoint { Part = part, X = (float)v[0], Y = (float)v[1], Z = (float)v[2] };
        var problem = Holding.HandProblem(f, point, side);
        if (problem is not null) throw fields.Fail($"{where}.hands.{side}: {problem}", "at");
        return point;
    }

    // The part of that name on this side of a body, or else its first of that name (a part in the middle, between the two arms),
    // or none (-1).
    private static int PartOnSide(Figure f, string name, bool left)
    {
        var first = -1;
        for (var i = 0; i < f.Parts.Count; i++)
        {
            var p = f.Parts[i];
            if (p.Name != name) continue;
            if (first < 0) first = i;
            if (left ? p.X < 0 : p.X > 0) return i;
        }
        return first;
    }

    // An animal kind's holds name items of the level's, and its body has a hand for each: a bow held right may go in the left hand.
    private void CheckHolds(AnimalDecl k, Func<string, int> line)
    {
        var figure = k.Figure;
        if (k.HoldsRight is null && k.HoldsLeft is null) return;
        // The right hand is checked before the left, so a kind missing both hands reports the
        // right one.
        foreach (var (name, left) in new[] { (k.HoldsRight, false), (k.HoldsLeft, true) })
        {
            if (name is null) continue;
            var item = HeldNamed(name, $"animals.{k.Name}.holds", line("holds"));
            if (figure is not null)
            {
                var handed = item.Kind == "bow";
                // A bow may go in the left hand even when it is named for the right, so a
                // right-held bow needs only one of the two hands. A left-held item always needs a
                // left hand.
                if (!(left ? figure.LeftHand is not null : figure.RightHand is not null || (handed && figure.LeftHand is not null)))
                    throw new ScriptFail($"animals.{k.Name}.holds: the body {k.Body} has no {(left ? "left" : "right")} hand for \"{name}\": " +
                        $"give the body one (hands = {{ {(left ? "left" : "right")} = {{ part = \"arm\", at = {{ 0, -6, 1 }} }} }}), or hold it in the hand it has" +
                        (left ? ", holds = { right = \"" + name + "\" }" : ", holds = { left = \"" + name + "\" }"), line("holds"));
            }
        }
    }

    // An item the level declares, of a kind a hand may hold: armour is worn, and a block is no item.
    private ItemDecl HeldNamed(string name, string where, int line)
    {
        var item = Declared.Items.Find(i => i.Name == name);
        // Armour is left out of the suggestions, since naming it would only fail at the next
        // check.
        var names = Declared.Items.FindAll(i => i.Kind != "armour").ConvertAll(i => i.Name);
        if (item is null) throw new ScriptFail((IsBlockName(name)
            ? where + " \"" + name + "\" is a block: a hand holds one of the level's items (a block's own item, kind = \"block\", is one)"
            : $"{where} \"{name}\" is not one of the level's items{Words.Suggest(name, names)}") +
            (names.Count == 0 ? $"; declare it first, like items {{ club = {{ kind = \"sword\", damage = 3, look = \"club\" }} }}" : "; its items are " + Words.List(names)), line);
        if (item.Kind == "armour") throw new ScriptFail(where + " \"" + name + "\" is armour, which is worn, not held in a hand: hold a weapon, a tool or a shield", line);
        return item;
    }

    private void CheckKeeperHolds(Piece p)
    {
        if (p.Held is null) return;
        HeldNamed(p.Held, "keeper \"" + p.Name + "\".holds", p.Line);
    }

    /// <summary>
    /// 0 means holds nothing. A name with no defined item also gives 0.
    /// </summary>
    private static byte KeeperHolds(Definitions defs, Piece p) => p.Held is null ? (byte)0 : defs.Item(p.Held)?.Id ?? 0;

    // Once a level is defined: whether it shows health bars, its shields' block share, and what its animal kinds hold.
    private void DefineHolding(Definitions defs)
    {
        defs.World.HealthBars = Declared.Rules.HealthBars;
        // A shield of the level's own takes its block share.
        foreach (var item in Declared.Items)
            if (item.Kind == "shield" && defs.Item(item.Name) is { } shield) shield.BlockShare = item.BlockShare;
        foreach (var kind in Declared.Animals)
        {
            var id = defs.AnimalIndex(kind.Name);
            if (id < 0) continue;
            // As with keepers, an unknown item name becomes 0, empty, instead of failing at
            // definition.
            defs.Animals[id].HoldsRight = kind.HoldsRight is null ? (byte)0 : defs.Item(kind.HoldsRight)?.Id ?? 0;
            defs.Animals[id].HoldsLeft = kind.HoldsLeft is null ? (byte)0 : defs.Item(kind.HoldsLeft)?.Id ?? 0;
        }
    }

    // Whether the level uses holding: health bars, a shield, an item with a held look, a kind or a keeper that holds,
    // a body with hands, or a script that calls hold or shield.
    private bool UsesHolding()
    {
        if (Declared.Rules.HealthBars || Declared.Items.Exists(i => i.Kind == "shield")) return true;
        // Held looks count only for a level without a Folder.
        if (Folder is null && Declared.Items.Exists(i => i.Look is not null && Array.IndexOf(Holding.Looks, i.Look) >= 0)) return true;
        if (Declared.Animals.Exists(k => k.HoldsRight is not null || k.HoldsLeft is not null)) return true;
        if (Declared.Bodies.Exists(b => b.Figure is { } f && (f.RightHand is not null || f.LeftHand is not null))) return true;
        if (Declared.Map is not null && Declared.Map.Pieces.Exists(p => p.Kind == "keeper" && p.Held is not null)) return true;
        if (Declared.Sites.Exists(s => s.Pieces.Exists(p => p.Kind == "keeper" && p.Held is not null))) return true;
        if (Source is null) return false;
        // A script that calls :hold( or :shield( uses it too.
        foreach (var file in Source.All)
            if (Regex.IsMatch(SourceMap.WithoutComments(file.Text), @":\s*(hold|shield)\s*\(")) return true;
        return false;
    }

    // The match as one that knows holding, or a failure where it does not.
    private IHoldingMatch Holder() => match as IHoldingMatch ?? throw new ScriptFail("holding things is not in this match");

    // A name a creature holds in a match: an item of the level's, and no armour.
    private Vellevan.Core.ItemDef MatchHeld(LuaValue v, string what, string example)
    {
        // The names are built before the type check, so that the not-found message can list them.
        var names = match!.Defs.Items.FindAll(i => i.Kind != ItemKind.Armour).ConvertAll(i => ShownName(i.Name));
        if (v.Type is not LuaValueType.String) throw new ScriptFail(what + ": an item's name in quotes, like " + example + (v.Type is LuaValueType.Nil ? "" : ", not " + Fields.Show(v)));
        var name = v.Read<string>()!;
        // Named resolves the script's spelling to a defined name, and the result is looked up
        // again by that name.
        var item = match.Defs.Item(Named(name, n => match.Defs.Item(n) is not null, what));
        if (item is null) throw new ScriptFail($"{what}: \"{name}\" is not one of the level's items{Words.Suggest(name, names)}; its items are {Words.List(names)}");
        if (item.Kind == ItemKind.Armour) throw new ScriptFail(what + ": \"" + name + "\" is armour, which is worn, not held in a hand: hold a weapon, a tool or a shield");
        return item;
    }
}
