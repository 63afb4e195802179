using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;
using Vellevan.Api;
using Vellevan.Core;
using Vellevan.Drawing;
using Lua;

namespace Vellevan.Scripting;

public sealed partial class LuaGame : Mod, ISiteMaker, ISiteRules
{
    void PlaceStructure(GameMap map, Definitions defs, Piece p)
    {
        var structure = Declared.Structures.Find(x => x.Name == p.Structure);
        GameMap made = StructureMap(structure, defs);
        int turns = (int)p.Facing;

        // Where it stands. Given: y measured from its bottom. On the ground: the ground at its middle. Into
        // a hill: a hole dug back into it. Or carved into what is already there, whatever its height.
        int y = p.Y;
        if (p.OnGround)
        {
            int g = map.GroundAt(p.X, p.Z);
            // With no ground under the middle, the placement asks for an explicit height instead.
            if (g < 0) throw PieceFail(p, "at", $"place \"{p.Structure}\" at {{ {p.X}, {p.Z} }} has no ground under its middle: give its height, at = {{ {p.X}, 20, {p.Z} }}, or put it on the ground");
            // The copy stands one above the ground block.
            y = g + 1;
        }
        var frame = new CopyFrame(structure, turns, p.X, p.Z, y);
        // Integer division truncates toward zero: MinX -3 and MaxX 4 give column 0.
        int spanX = (structure.MinX + structure.MaxX) / 2;            // the column it stands on (its middle)
        if (p.Depth > 0)
        {
            // Depth lowers the copy from wherever it would stand, and it wins over Into.
            y -= p.Depth;
            frame = new CopyFrame(structure, turns, p.X, p.Z, y);
        }
        else if (p.Into)
        {
            // The cell one past MaxZ at the floor's height, in the middle column, is the ground
            // just in front of the copy. It is turned with the copy, so "in front" follows its
            // facing.
            Cell d = frame.At(spanX, structure.MinY, structure.MaxZ + 1);
            // The front cell can lie just outside the map, so it is clamped to the edge. The full
            // bounds check comes later.
            int g = map.GroundAt(Math.Max(0, Math.Min(map.World.SizeX - 1, d.X)),
                                 Math.Max(0, Math.Min(map.World.SizeZ - 1, d.Z)));
            if (g < 0) throw PieceFail(p, "into", $"place \"{p.Structure}\" into the hillside at {{ {p.X}, {p.Z} }}: no ground in front of it to stand its floor on");
            y = g + 1;                                                 // the floor: the ground in front of it
            frame = new CopyFrame(structure, turns, p.X, p.Z, y);
        }

        // Sinking and digging in imply carving, so those copies never get a footing.
        bool cutting = p.Carve || p.Depth > 0 || p.Into;
        World world = map.World;
        int spanY = structure.MaxY - structure.MinY + 1;
        // This check runs after y is final and before anything is written, so a piece that does
        // not fit throws with the map unchanged.
        if (frame.OriginX < 0 || frame.OriginZ < 0 || frame.OriginX + frame.SizeX > world.SizeX
            || frame.OriginZ + frame.SizeZ > world.SizeZ || y < 0 || y + spanY > world.SizeY)
            throw PieceFail(p, "at", $"place \"{p.Structure}\" at {{ {p.X}, {p.Z} }}: the copy ({frame.SizeX} across, {spanY} up, {frame.SizeZ} along, standing at height {y}) does not fit in the map, which is {world.SizeX} across, {world.SizeY} up and {world.SizeZ} along");

        if (cutting)
        {
            // What the level holds already is carved away first, so what the copy holds is all there is where they touch.
            map.Fill(frame.OriginX, y, frame.OriginZ, frame.OriginX + frame.SizeX - 1, y + spanY - 1, frame.OriginZ + frame.SizeZ - 1, 0);
        }
        else if (p.OnGround)
        {
            // The block just under the copy's middle is what its footing is laid from.
            ulong under = map.Asking.Value(p.X, y - 1, p.Z);
            LayFooting(map, frame.OriginX, frame.OriginZ, frame.SizeX, frame.SizeZ, y, under);
        }

        // Its parts, then its own. Kinds are the recipe's; a block kind says what it holds, copied turned.
        foreach (MapRecipe.Step s in made.Recipe.Steps)
        {
            switch (s.Kind)
            {
                case MapRecipe.StepKind.Fill:
                    Cell a = frame.At(s.X0, s.Y0, s.Z0), b = frame.At(s.X1, s.Y1, s.Z1);
                    // Turning the copy can swap which corner is smaller on an axis, so the box is
                    // rebuilt from the per-axis min and max before it is filled.
                    map.Fill(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z),
                             Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z), TurnedValue(defs, s.Value, turns));
                    break;
                case MapRecipe.StepKind.Cells:
                    foreach (MapRecipe.CellValue c in s.Cells)
                    {
                        Cell d = frame.At(c.X, c.Y, c.Z);
                        map.Set(d.X, d.Y, d.Z, TurnedValue(defs, c.Value, turns));
                    }
                    break;
            }
        }

        foreach (Piece q in structure.Pieces)
        {
            // Only animals are copied. Other pieces inside the structure are not placed with it.
            if (q.Kind != "animal") continue;                          // only its animals are copied
            // An animal on the ground is put at the structure's bottom layer, whatever its own y.
            Cell at = frame.At(q.X, q.OnGround ? structure.MinY : q.Y, q.Z);
            copiesFigures.Add(new Piece { Kind = "animal", Line = p.Line, Animal = q.Animal, Count = q.Count, Scatter = q.Scatter,
                Stays = q.Stays, Facing = (Facing)(((int)q.Facing + turns) & 3), X = at.X, Y = at.Y, Z = at.Z, OnGround = q.OnGround, Used = true });
        }
        // The zone covers the whole checked bounds, from y up through spanY layers.
        if (p.Name != null)
        {
            // Its name marks the space it takes as a zone.
            map.Zones.Add(new Zone { Name = p.Name, Tag = structure.Name, Team = -1, Copy = true,
                Min = new Cell(frame.OriginX, y, frame.OriginZ), Max = new Cell(frame.OriginX + frame.SizeX - 1, y + spanY - 1, frame.OriginZ + frame.SizeZ - 1) });
        }
    }

    /// <summary>Reads rules.punch and rules.looks: whether bare hands hit and how hard, and the looks
    /// the rules give players during a match. A level that never asked raises no punch.</summary>
    void ReadTagRules(Fields f)
    {
        RulesDecl rules = Declared.Rules;
        if (f.Has("punch"))
        {
            LuaValue v = f["punch"];
            // True gives a default punch and false gives null, which turns punching off again.
            if (v.Type == LuaValueType.Boolean) rules.Punch = v.Read<bool>() ? new PunchDecl() : null;
            else if (v.Type == LuaValueType.Table)
            {
                Fields p = new Fields(this, v.Read<LuaTable>(), "rules.punch", f.Call, f.CallLine, f.PathTo("punch"), "A punch", PunchFields, false);
                rules.Punch = new PunchDecl { Damage = p.Number("damage", 1, 0, WorldRules.MostPunchDamage), Knockback = p.Number("knockback", 1, 0, WorldRules.MostPunchKnockback) };
            }
            else throw f.Fail("rules.punch is true (bare hands hit: a shove, and 1 health in a game with health), false, or a table like punch = { damage = 0, knockback = 0.4 }; not " + Fields.Show(v), "punch");
        }
        if (f.Has("looks"))
        {
            // Its own fields: a look's name is the skin's, but the list is the rules'.
            Fields l = new Fields(this, f.Table("looks", null), "rules.looks", f.Call, f.CallLine, f.PathTo("looks"), "", System.Array.Empty<string>(), true);
            if (l.List.Count == 0) throw f.Fail("rules.looks is empty; rules.looks lists the looks the rules give players during a match (p:look), like looks = { \"zombie\", \"seeker\" }", "looks");
            // Looks and skins share one limit of 32, so a level with 30 skins can declare only 2
            // looks.
            if (rules.Skins.Count + l.List.Count > Definitions.MostLooks) throw f.Fail(
                $"rules.looks has {l.List.Count} looks{(rules.Skins.Count > 0 ? $" and rules.skins {rules.Skins.Count}" : "")}; a level names at most {Definitions.MostLooks} "
                + "looks and skins together (each is a skin every player's game holds for the match)", "looks");
            // A second rules.looks replaces the first. Duplicate names in the list are kept once.
            rules.Looks.Clear();
            for (int i = 0; i < l.List.Count; i++)
            {
                if (l.List[i].Type != LuaValueType.String) throw l.Fail("rules.looks lists the looks the rules give players during a match (p:look), like looks = { \"zombie\", \"seeker\" }, not " + Fields.Show(l.List[i]), i + 1);
                string look = l.List[i].Read<string>();
                NeedLook(l, "rules.looks", i + 1, look);
                if (!rules.Looks.Contains(look)) rules.Looks.Add(look);
            }
        }
    }

    void DefineTag(Definitions defs)
    {
        PunchDecl p = Declared.Rules.Punch;
        // Punch damage and knockback are copied only when punching is on.
        defs.World.Punch = p != null;
        if (p != null) { defs.World.PunchDamage = p.Damage; defs.World.PunchKnockback = p.Knockback; }
        defs.GivenLooks.AddRange(Declared.Rules.Looks);
    }

    /// <summary>Whether anything uses tag at all: rules.punch, rules.looks, the game's own callback
    /// (handlers["meet"]) or, read off the files, the player calls that change what tag reads (look, hide, show, set name, mark).</summary>
    bool UsesTag()
    {
        RulesDecl r = Declared.Rules;
        // The regex runs on the source with comments stripped, so a call that appears only in a
        // comment does not turn tag on.
        if (r.Punch != null || r.Looks.Count > 0 || handlers.ContainsKey("meet")) return true;
        foreach (LevelSource.File f in Source.All)
        {
            string text = SourceMap.WithoutComments(f.Text);
            if (Regex.IsMatch(text, @":\s*look\s*\(|:\s*(hide|show)\s*\(\s*\)|:\s*set\s*\(\s*[""']name[""']")) return true;
            // mark counts only in a level that declares no animals
            if (Declared.Animals.Count == 0 && Regex.IsMatch(text, @":\s*mark\s*\(")) return true;
        }
        return false;
    }

    public override bool Meets => handlers.ContainsKey("meet");

    /// <summary>Called when two players in one match touch: fires meet(one, other) with the two as
    /// game.lua knows them, a no-op for a player it does not know.</summary>
    public override void Met(IMatch m, IMatchPlayer one, IMatchPlayer other)
    {
        // Match is stored before meet fires, because the player calls inside meet read match.Defs.
        match = m;
        // Meet fires only when both players are known. If either is unknown, nothing happens.
        if (players.TryGetValue(one, out LuaPlayer x) && players.TryGetValue(other, out LuaPlayer y))
            Fire("meet", new[] { x.Value, y.Value });
    }

    /// <summary>Refuses the calls that change a player's look when the script runs as a site's rules.</summary>
    void NotInSite(string what)
    {
        if (site != null) throw new ScriptFail(what + " is not in a site: a player's look belongs to the world's rules, in game.lua (a site's rules read p.skin, p.marked and p.hidden)", 0);
    }

    /// <summary>The per-player tag calls: a look, a mark, the name shown or hidden, and hide/show.</summary>
    void TagMethods(Dictionary<string, LuaValue> methods)
    {
        methods["look"] = Method("look", "p:look(\"zombie\")", (ctx, p) =>
        {
            NotInSite("p:look");
            // A missing argument is treated as nil, so p:look() and p:look(nil) both restore the
            // player's own look.
            LuaValue v = ctx.HasArgument(1) ? ctx.GetArgument(1) : LuaValue.Nil;
            if (v.Type == LuaValueType.Nil)
            {
                Engine("p:look", () => p.Player.SetLook(null));      // their own: back to their colours
                return;
            }
            if (v.Type != LuaValueType.String)
                throw new ScriptFail("p:look(name) gives a player one of the level's looks, like p:look(\"zombie\"), and p:look() gives them back their own; not " + Fields.Show(v), 0);
            string look = v.Read<string>();
            // A look number of 0 means the level holds no such look or skin.
            if (match.Defs.LookNumber(look) == 0)
            {
                var known = new List<string>(match.Defs.Skins);          // a level's looks and its skins
                known.AddRange(match.Defs.GivenLooks);
                throw new ScriptFail($"p:look: \"{look}\" is not a look of this level{Words.Suggest(look, known)}. Declare it: rules {{ looks = {{ \"{look}\" }} }}", 0);
            }
            Engine("p:look", () => p.Player.SetLook(look));
        });
        methods["mark"] = Method("mark", "p:mark(\"red\")", (ctx, p) =>
        {
            NotInSite("p:mark");
            LuaValue v = ctx.HasArgument(1) ? ctx.GetArgument(1) : LuaValue.Nil;
            string given = v.Type == LuaValueType.String ? v.Read<string>() : null;
            // -1 stays when no colour is given, so p:mark() passes -1 and takes the mark away.
            int rgb = -1;
            if (v.Type != LuaValueType.Nil && !Words.Colour(given, out rgb, true))
                throw new ScriptFail("p:mark(colour): a colour is written \"#RRGGBB\", like \"#40C040\", or named: " + Words.List(Words.ColourNames) + (given != null ? Words.Suggest(given, Words.ColourNames) : "") + "; not " + Fields.Show(v) + ". p:mark() takes it away", 0);
            Engine("p:mark", () => p.Player.Mark(rgb));
            // The name is stored only after the engine call has been queued. It stays null for a
            // mark removed or given as nil.
            p.Marked = given;                             // what p.marked reads back
        });
        methods["set"] = Method("set", "p:set(\"damage\", 1.25)", (ctx, p) =>
        {
            string which = ctx.HasArgument(1) && ctx.GetArgument(1).Type == LuaValueType.String ? ctx.GetArgument<string>(1) : null;
            // An unknown name errors here only when it is close to "name". Any other unknown name
            // goes on to SetNumber.
            if (which != null && which != "name" && System.Array.IndexOf(Vellevan.Api.Stats.Names, which) < 0 && Words.Suggest(which, new[] { "name" }).Length > 0)
                throw new ScriptFail($"p:set: \"{which}\" is not something a player has (did you mean name?); p:set(\"name\", false) hides their name, and the numbers are " + Words.List(Vellevan.Api.Stats.Names), 0);
            if (which == "name")
            {
                NotInSite("p:set(\"name\", ...)");
                LuaValue v = ctx.HasArgument(2) ? ctx.GetArgument(2) : LuaValue.Nil;
                if (v.Type != LuaValueType.Boolean) throw new ScriptFail("p:set(\"name\", shown): shown is true or false (false: their name is not shown over their head), not " + Fields.Show(v), 0);
                bool hidden = !v.Read<bool>();
                Engine("p:set", () => p.Player.HideName(hidden));
                return;
            }
            SetNumber(ctx, p);
        });
        methods["hide"] = Method("hide", "p:hide()", (ctx, p) => { NotInSite("p:hide"); Engine("p:hide", () => p.Player.Hide(true)); });
        methods["show"] = Method("show", "p:show()", (ctx, p) => { NotInSite("p:show"); Engine("p:show", () => p.Player.Hide(false)); });
    }

    /// <summary>The player's mark as p.marked reads it: nil when they have none, the colour's name as
    /// it was given, otherwise the colour as #RRGGBB.</summary>
    static LuaValue Marked(LuaPlayer p)
    {
        uint tint = p.Player.Tint;
        // A tint of 0 means no mark, even if a name is still stored.
        if (tint == 0) return LuaValue.Nil;
        string name = p.Marked;
        // The top byte is masked off, so tint 0xFF40C040 reads back as "#40C040". A name given as
        // a colour is returned as it was written.
        return name ?? "#" + (tint & 0xFFFFFF).ToString("X6", CultureInfo.InvariantCulture);
    }

    /// <summary>Reads each picture named in terrain.pictures, beside game.lua, as its red channel, bottom
    /// row first: a picture that is too large stops the level. With none named (or no level folder) the
    /// pictures are cleared.</summary>
    void LoadFormulaPictures()
    {
        // Both are cleared first, so a failure part way through leaves no pictures rather than a
        // stale set.
        formulaPictures = null;
        TerrainFormula.Pictures = null;
        if (formulaPictureNames.Count == 0 || Folder == null) return;
        var loaded = new List<TerrainFormula.FormulaPicture>();
        foreach (string name in formulaPictureNames)
        {
            string path = System.IO.Path.Combine(Folder.Path, name + ".png");
            if (!System.IO.File.Exists(path))
            {
                // A folder that takes anything may go without it.
                if (Folder.TakesAnything) continue;
                throw new ScriptFail($"terrain.pictures: there is no picture {name}.png beside game.lua", 0);
            }
            // 2 << 20 is 2,097,152 bytes, the 2 MB named in the message. The file size is checked
            // before decoding, so an oversized file is never read.
            if (new FileInfo(path).Length > 2 << 20) throw new ScriptFail($"terrain.pictures: {name}.png is larger than a picture may be (2 MB)", 0);
            Picture p = Png.Decode(File.ReadAllBytes(path));
            if (p.Width > MostFormulaPictureSide || p.Height > MostFormulaPictureSide)
                throw new ScriptFail($"terrain.pictures: {name}.png is {p.Width} by {p.Height}: at most {MostFormulaPictureSide} a side (it is laid over the whole map, so a smaller one serves a larger map)", 0);
            // Width and height are both at most 4096, so this array holds at most 16,777,216
            // bytes.
            var values = new byte[p.Width * p.Height];                // bottom row first
            for (int y = 0; y < p.Height; y++)
                for (int x = 0; x < p.Width; x++)
                    values[(p.Height - 1 - y) * p.Width + x] = p.Rgba[(y * p.Width + x) * 4];   // the red channel
            loaded.Add(new TerrainFormula.FormulaPicture { Width = p.Width, Height = p.Height, Values = values });
        }
        // If every named picture was skipped because the folder takes anything, the result is
        // null, not an empty array.
        formulaPictures = loaded.Count > 0 ? loaded.ToArray() : null;
        TerrainFormula.Pictures = formulaPictures;
    }

    /// <summary>The names a where may use: its parts, the ground names (Terrain.GroundNames),
    /// y and the fields themselves.</summary>
    static List<string> WhereNamesOf(List<string> partNames, TerrainDecl d)
    {
        var names = new List<string>(partNames);
        names.AddRange(Vellevan.Core.Terrain.GroundNames);
        names.Add("y");
        names.AddRange(d.FieldOrder);
        return names;
    }

    /// <summary>Says what to do when a formula failed because it reads a field: the fields are read at
    /// the ground the formula makes, so a part is what both can read.</summary>
    static string FieldInHeight(string error, TerrainDecl d, string what)
    {
        foreach ((string n, string _) in d.Fields)
            if (error != null && error.Contains("\"" + n + "\""))
                return $"the {what} cannot read the field {n}: the fields are read at the ground (y, ground, the slopes), which the {what} makes; use a part (terrain {{ parts = {{ ... }} }}) for what both need";
        return error;
    }

    void ReadTerrain(LuaTable t, int line)
    {
        Fields f = Top(t, "terrain", line, "The ground", new[] { "seed", "step", "height", "bottom", "parts", "fields", "level", "ground", "grows", "water", "liquid", "lakes", "regions", "caves", "underground", "pictures" }, false);
        // Reading terrain again starts from no pictures. They are loaded later, by name, in
        // LoadFormulaPictures.
        TerrainFormula.Pictures = null;
        formulaPictures = null;
        formulaPictureNames.Clear();
        LuaValue pix = f["pictures"];
        if (pix.Type == LuaValueType.Table)
        {
            LuaTable names = pix.Read<LuaTable>();
            // Only the array part is counted and read. Named keys in pictures are not looked at
            // here.
            if (names.ArrayLength > MostFormulaPictures) throw f.Fail($"terrain.pictures names {names.ArrayLength} pictures: at most {MostFormulaPictures}", "pictures");
            for (int j = 1; j <= names.ArrayLength; j++)
            {
                LuaValue v = names[(LuaValue)(double)j];
                if (v.Type != LuaValueType.String || !Skin.IsLook(v.Read<string>()))
                    throw f.Fail("terrain.pictures is a list of the level's pictures beside game.lua by name, like pictures = { \"rivers\" } (rivers.png)", "pictures");
                formulaPictureNames.Add(v.Read<string>());
            }
        }
        else if (pix.Type != LuaValueType.Nil) throw f.Fail("terrain.pictures is a list of the level's pictures beside game.lua by name, like pictures = { \"rivers\" } (rivers.png)", "pictures");
        // The climb: the height field alone, or each part worked out in order (terrain.parts) and the
        // height formula writing height from them.
        var terrain = new TerrainDecl { Line = line };
        // The seed defaults to 1 and is never negative, so the cast to uint keeps its value.
        terrain.Seed = (uint)f.Whole("seed", 1, 0, int.MaxValue);
        string stepName = f.Text("step", "half");
        int step = System.Array.IndexOf(StepNames, stepName);
        if (step < 0) throw f.Fail($"terrain.step \"{stepName}\" is not a step{Words.Suggest(stepName, StepNames)}: \"whole\" (the ground climbs in whole blocks), \"half\" (in half blocks, walked up without jumping) or \"fine\" (in sixteenths)", "step");
        // The position in StepNames becomes the GroundStep value, so the two must list the steps
        // in the same order.
        terrain.Step = (GroundStep)(byte)step;
        terrain.Height = f.Text("height", null, "height = \"20 + 12*hills(80)\" (a formula: how high the ground is at each column, in blocks)");
        terrain.Bottom = f.Text("bottom");
        if (f["water"].Type == LuaValueType.String) terrain.WaterHeight = f.Text("water");
        var partNames = new List<string>();
        LuaTable fieldTable = f.Table("fields");
        List<string> fieldNames = fieldTable != null ? Keys(new Fields(this, fieldTable, "terrain.fields", "terrain", line, f.PathTo("fields"), "", null, false), "field") : new List<string>();
        LuaTable parts = f.Table("parts");
        if (parts != null)                                             // read in order, so each part's formula sees the ones read before it
        {
            var p = new Fields(this, parts, "terrain.parts", "terrain", line, f.PathTo("parts"), "", null, false);
            foreach (string n in Keys(p, "part"))
                terrain.Parts.Add((n, p.Text(n, null, n + " = \"fractal(300, 6, 0.5)\" (a formula, used by its name in height)")));
            var terms = new List<TerrainFormula>();
            (string partError, string part) = Vellevan.Core.Terrain.OrderParts(terrain.Parts, terrain.Seed, MostSide, MostSide, partNames, terms);
            if (partError != null)
            {
                // A part that names a field fails in OrderParts. If a field by that name exists,
                // the plain error is replaced with the reason: parts come before fields.
                string field = fieldNames.Find(i => partError.Contains("\"" + i + "\""));   // a field named where a part follows it
                if (field != null)
                    partError = "it reads the field " + field + ": a part is worked out before the fields (the fields may read the parts, not the other way round)";
                throw p.Fail("terrain.parts." + part + ": " + partError, part);
            }
            // Newer is set once any part exists, and each formula below can also set it.
            terrain.Newer = terrain.Parts.Count > 0;
        }
        if (fieldTable != null)
        {
            // Read after the parts: a formula here may read the parts and the ground.
            var fl = new Fields(this, fieldTable, "terrain.fields", "terrain", line, f.PathTo("fields"), "", null, false);
            foreach (string n in Keys(fl, "field"))
                terrain.Fields.Add((n, fl.Text(n, null, n + " = \"28 - 0.18*y - 6*north\" (a formula of the ground at a place: y is the height it is read at)")));
            (string fieldError, string field) = Vellevan.Core.Terrain.OrderFields(terrain.Fields, terrain.Seed, MostSide, MostSide, partNames, terrain.FieldOrder, new List<TerrainFormula>());
            if (fieldError != null) throw fl.Fail($"terrain.fields.{field}: {fieldError}", field);
        }
        // Height, bottom and water are parsed against the part names, not the fields.
        // FieldInHeight explains the failure when one of them reads a field.
        foreach ((string what, string formula) in new[] { ("height", terrain.Height), ("bottom", terrain.Bottom), ("water", terrain.WaterHeight) })
        {
            if (formula == null) continue;
            TerrainFormula eq = TerrainFormula.Parse(formula, terrain.Seed, MostSide, MostSide, out string error, partNames);
            if (eq == null) throw f.Fail($"terrain.{what}: " + FieldInHeight(error, terrain, what), what);
            terrain.Newer |= eq.Newer;
        }
        // Places made level: a spot, a radius and the height it is flattened to.
        LuaTable levels = f.Table("level");
        if (levels != null)
        {
            var ff = new Fields(this, levels, "terrain.level", "terrain", line, f.PathTo("level"), "", System.Array.Empty<string>(), true);
            // At most 256 level places, each radius 1 to 4096 and height 0 to 1023, with at inside
            // the largest map.
            if (ff.List.Count > MostLevels) throw f.Fail($"terrain.level: at most {MostLevels} places made level", "level");
            for (int i = 0; i < ff.List.Count; i++)
            {
                LuaValue v = ff.List[i];
                if (v.Type != LuaValueType.Table) throw ff.Fail($"terrain.level: place {i + 1} must be like {"{ at = { 100, 100 }, radius = 30, height = 34 }"}; not {Fields.Show(v)}", i + 1);
                var fp = new Fields(this, v.Read<LuaTable>(), $"terrain.level[{i + 1}]", "terrain", line, ff.PathTo(i + 1), "A place made level", new[] { "at", "radius", "height" }, false);
                int[] at = fp.Numbers("at", 2, "at = { 100, 100 }", new[] { 0, 0 }, new[] { MostSide - 1, MostSide - 1 }, true);
                terrain.Levels.Add(new LevelPlace { X = at[0], Z = at[1], Radius = fp.Whole("radius", 0, 1, 4096, "radius = 30"), Height = fp.Whole("height", 0, 0, 1023, "height = 34") });
            }
        }
        // What the ground is made of, what grows on it, its water, regions, caves and what lies
        // underground. With no ground table the ground is grass over earth.
        LuaTable ground = f.Table("ground");
        if (ground != null)
        {
            var g = ReadGround(ground, f, "ground", $"terrain.ground", line, partNames, terrain, terrain.Rules);
            (terrain.Under, terrain.Deep, terrain.UnderDepth) = (g.under, g.deep, g.underDepth);
        }
        LuaTable grows = f.Table("grows");
        if (grows != null) ReadGrows(grows, f, "grows", "terrain.grows", line, partNames, terrain, terrain.Grows);
        ReadWater(f, terrain, line);
        // The grass fallback is added only after ground, grows and water have run, so it appears
        // only when none of them added a rule.
        if (terrain.Rules.Count == 0) terrain.Rules.Add(("grass", GroundRule.When.Always, 0, null));
        // Without a ground table the layer under the surface is earth. With one, it comes from its
        // under field, which may be nil.
        if (ground == null) terrain.Under = "earth";
        LuaTable regions = f.Table("regions");
        if (regions != null) terrain.Regions = ReadRegions(regions, f, line, partNames, terrain);
        LuaTable levelCaves = f.Table("caves");
        if (levelCaves != null) terrain.Caves = ReadCaves(levelCaves, f, line, partNames, terrain);
        LuaTable scatters = f.Table("underground");
        if (scatters != null) terrain.Underground = ReadUnderground(scatters, f, line, partNames, terrain);
        Declared.Terrain = terrain;

    }

    /// <summary>Reads a list of ground rules: a rule in words (like "snow above 90"), or a table naming
    /// one block with above, below or a where formula. Returns under, deep and under_depth.</summary>
    (string under, string deep, int underDepth) ReadGround(LuaTable ground, Fields owner, string field, string where, int line,
        List<string> partNames, TerrainDecl d, List<(string name, GroundRule.When when, long val, string formula)> rules)
    {
        var g = new Fields(this, ground, where, "terrain", line, owner.PathTo(field), "What the ground is made of", new[] { "under", "deep", "under_depth" }, true);
        // A ground table holds at most 16 rules.
        if (g.List.Count > MostGroundRules) throw owner.Fail($"{where}: at most {MostGroundRules} rules", field);
        for (int i = 0; i < g.List.Count; i++)
        {
            LuaValue v = g.List[i];
            if (v.Type == LuaValueType.Table)
            {
                var rule = new Fields(this, v.Read<LuaTable>(), $"{where}[{i + 1}]", "terrain", line, g.PathTo(i + 1), "A rule of the ground", new[] { "where", "above", "below" }, true);
                // The block is the table's one list entry. A second list value, or a non-string
                // one, is refused.
                if (rule.List.Count != 1 || rule.List[0].Type != LuaValueType.String)
                    throw rule.Fail($"{where}: rule {i + 1} names one block first, like {"{ \"snow\", where = \"smooth((ground - 190 - 30*fractal(150, 4, 0.5)) / 18)\" }"}");
                if (rule.Has("above") && rule.Has("below"))
                    throw rule.Fail($"{where}: rule {i + 1} says above and below: one of them (a band is two rules)", "below");
                GroundRule.When when = rule.Has("above") ? GroundRule.When.Above : rule.Has("below") ? GroundRule.When.Below : GroundRule.When.Always;
                // Above and below are kept in 65536ths of a block, so a fraction survives as a
                // whole number: above = 90.5 is stored as 5931008, and the allowed range 0 to 1024
                // fits easily in a long.
                long val = when == GroundRule.When.Always ? 0 : (long)System.Math.Round(rule.Number(rule.Has("above") ? "above" : "below", 0, 0, 1024) * 65536);
                string formula = rule.Text("where");
                if (formula != null)
                {
                    var names = WhereNamesOf(partNames, d);
                    TerrainFormula eq = TerrainFormula.Parse(formula, d.Seed, MostSide, MostSide, out string error, names);
                    if (eq == null) throw rule.Fail($"{where}[{i + 1}].where: {error}", "where");
                    d.UsesGroundWhere = true;
                    // PartsUsed indexes the names from WhereNamesOf: the parts first, then the
                    // ground names. partNames.Count + 4 is therefore the fifth ground name and + 5
                    // the sixth, so this depends on the order of Terrain.GroundNames.
                    if (System.Array.IndexOf(eq.PartsUsed, partNames.Count + 4) >= 0) d.UsesShade = true;
                    if (System.Array.IndexOf(eq.PartsUsed, partNames.Count + 5) >= 0) d.UsesWater = true;
                }
                rules.Add((rule.List[0].Read<string>(), when, val, formula));
            }
            else if (v.Type == LuaValueType.String)
            {
                (string name, GroundRule.When when, long height) = GroundRuleOf(v.Read<string>(), g, i + 1, where);
                // Shore and deep rules need the water, so they mark it as used, just as a where
                // formula reading water does.
                if (when == GroundRule.When.NearWater || when == GroundRule.When.UnderWater) d.UsesWater = true;
                rules.Add((name, when, height, null));
            }
            else throw g.Fail($"{where}: rule {i + 1} is words, like \"grass\", \"snow above 90\", \"rock where steep\" or \"sand near water\", or a block with a where, like {{ \"snow\", where = \"...\" }}; not {Fields.Show(v)}", i + 1);
        }
        // Defaults are no under block, stone for deep, and 3 for under_depth, within 0 to 16.
        return (g.Text("under"), g.Text("deep", "stone"), g.Whole("under_depth", 3, 0, 16));
    }
}
