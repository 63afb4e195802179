/*
 * Reads the terrain.regions table of a level's declaration into a RegionsDecl, checks the block,
 * sound and text names its lands carry once the level's declarations are in, reads the painted map
 * picture into a grid of land numbers, and builds the terrain's Regions from all of it. The calls
 * run in that order: ReadRegions while the terrain is read, CheckRegions (which ends with
 * ReadRegionMap) after blocks and texts are declared, and MakeRegions when the world is built.
 * Number 0 is always the level's own land, and declared lands are numbered from 1 in list order,
 * with painted and shaped lands before those found by a formula. The same numbering serves
 * world.region, world.region_weight and the "region" event for Lua scripts.
 */
namespace Vellevan.Scripting;

using Vellevan.Api;
using Vellevan.Core;
using Lua;

public sealed partial class LuaGame
{
    /// <summary>terrain.regions' table: the painted map of the lands, and the lands. Every rule name is checked once the declarations are in (CheckRegions).</summary>
    RegionsDecl ReadRegions(LuaTable t, Fields owner, int line, List<string> partNames, TerrainDecl declaration)
    {
        var fields = new Fields(this, t, "terrain.regions", "terrain", line, owner.PathTo("regions"));
        var decl = new RegionsDecl { Line = line, Fields = fields };
        if (fields.Has("map"))
        {
            decl.Map = fields.Text("map");
            if (!Pictures.IsName(decl.Map)) throw fields.Fail($"terrain.regions.map is the name of the level's picture the lands are painted on, like map = \"regions\" (textures/regions.png); \"{decl.Map}\" cannot be a picture's name", "map");
        }
        // Scale and edge are read whether or not there is a map. Ragged is read only when written,
        // so otherwise decl.Ragged keeps the value RegionsDecl starts it with; MakeRegions uses
        // the scale instead whenever ragged is below zero.
        decl.Scale = fields.Whole("scale", 16, 1, 1024);
        decl.Edge = fields.Whole("edge", 64, 0, 4096);
        if (fields.Has("ragged")) decl.Ragged = fields.Whole("ragged", 0, 0, 1024);
        // Edge is allowed without a map, but scale and ragged only describe the picture, so
        // writing either without map fails here and names the key that was given.
        if (!decl.Fields.Has("map") && (fields.Has("scale") || fields.Has("ragged"))) throw fields.Fail("terrain.regions: scale and ragged are the painted map's: give the lands a map, map = \"regions\" (the picture textures/regions.png)", fields.Has("scale") ? "scale" : "ragged");
        var names = new List<string>();
        // Any key that is not one of the table's own settings (map, scale and the like) is taken
        // to be a land's name.
        foreach (var key in Keys(fields, "region"))
        {
            if (Array.IndexOf(RegionsOwnFields, key) < 0) names.Add(key);
        }
        if (names.Count == 0) throw owner.Fail("terrain.regions names its lands, like regions = { map = \"regions\", shire = { colour = \"#7CCF6A\" }, mordor = { colour = \"#3A2A2A\", ground = { \"ash_soil\" } } }", "regions");
        // A land's number must fit the map's byte cells together with the level's own land at 0.
        // For example, 63 named lands use numbers 0 to 63, which is 64 values, while 64 named
        // lands would need 65.
        if (names.Count + 1 > 64) throw owner.Fail($"terrain.regions: a world has at most 63 lands, beside the level's own; it names {names.Count}", "regions");
        // Lua table enumeration has no defined order, so the lands are sorted by the line they are
        // written on, with ties on the same line sorted by ordinal name. Numbering therefore
        // follows the source.
        names.Sort((a, b) => fields.Line(a) == fields.Line(b) ? string.CompareOrdinal(a, b) : fields.Line(a).CompareTo(fields.Line(b)));
        // The lands found by a formula come after the others.
        var painted = new List<RegionDecl>();
        var shaped = new List<RegionDecl>();
        foreach (var name in names)
        {
            string here = $"terrain.regions.{name}";
            // When the key is one of the own settings in another case, such as "Map", no
            // suggestion is appended.
            if (!IsRegionName(name)) throw fields.Fail($"\"{name}\" cannot be a land's name: small letters, digits and _, starting with a letter, like shire{(Array.IndexOf(RegionsOwnFields, name.ToLowerInvariant()) >= 0 ? "" : Words.Suggest(name, RegionsOwnFields))}", name);
            var value = fields[name];
            if (value.Type != LuaValueType.Table) throw fields.Fail($"{here} is a land: a table of where it is and what it is like, like {name} = {{ colour = \"#7CCF6A\", ground = {{ \"grass\" }} }}; not {Fields.Show(value)}{Words.Suggest(name, RegionsOwnFields)}", name);
            // The land's own Fields accepts only the keys in RegionFields and reports errors under
            // the land's path.
            var lf = new Fields(this, value.Read<LuaTable>(), here, "terrain", line, fields.PathTo(name), "A land", RegionFields);
            var land = new RegionDecl { Name = name, Line = fields.Line(name), Fields = lf };
            // A land says where it is in exactly one way: a colour, a shape, or a formula of the ground.
            int keys = 0;
            // The colour is parsed before the map check, so a badly written colour is reported as
            // that even in a level without a map. decl.Map was read above, before any land, which
            // is why it can be tested here.
            if (lf.Has("colour"))
            {
                keys++;
                string colour = lf.Text("colour");
                if (!Words.Colour(colour, out int picked)) throw lf.Fail($"{here}.colour is its colour on the painted map, written \"#RRGGBB\", like \"#7CCF6A\", not \"{colour}\"", "colour");
                if (decl.Map == null) throw lf.Fail($"{here}.colour is its colour on the painted map, and the lands have none: give them one, map = \"regions\" (the level's picture textures/regions.png, drawn by textures/regions.lua)", "colour");
                land.Colour = picked;
            }
            if (lf.Has("around"))
            {
                keys++;
                // Each coordinate is limited to 0 to 65535 at reading time. Whether the place lies
                // inside the map is checked only in CheckRegions, which receives the map's size.
                var at = lf.Numbers("around", 2, "around = { 400, 300 }", new[] { 0, 0 }, new[] { 65535, 65535 }, true);
                land.Shaped = true;
                land.X = at[0];
                land.Z = at[1];
                // Radius and ragged are only read next to around. Anywhere else, the branch below
                // refuses them.
                land.Radius = lf.Whole("radius", 0, 1, MostSide, "radius = 200 (how far it reaches from around, in blocks)");
                land.Ragged = lf.Whole("ragged", 0, 0, 1024);
            }
            else if (lf.Has("radius") || lf.Has("ragged")) throw lf.Fail($"{here}: radius and ragged make a shape round a place, which needs around = {{ x, z }}, like around = {{ 400, 300 }}, radius = 200", lf.Has("radius") ? "radius" : "ragged");
            if (lf.Has("where"))
            {
                keys++;
                land.Where = lf.Text("where");
                // The formula is parsed here only to report its errors early, with MostSide for
                // both sides. MakeRegions parses the same text again with the map's real size and
                // the terrain's where names.
                var formula = TerrainFormula.Parse(land.Where, declaration.Seed, MostSide, MostSide, out string failure, WhereNamesOf(partNames, declaration));
                if (formula == null) throw lf.Fail($"{here}.where: {failure}", "where");
                // Among the names given by WhereNamesOf, the part numbered partNames.Count + 4 is
                // the one this message calls shade. A formula that uses it is refused.
                if (Array.IndexOf(formula.PartsUsed, partNames.Count + 4) >= 0) throw lf.Fail($"{here}.where cannot read shade: the shade comes from what grows, which the lands decide", "where");
            }
            // Each of colour, around and where added one to keys, so keys is 0 when none was given
            // and above 1 when several were.
            if (keys == 0) throw lf.Fail($"{here} says where it is: colour = \"#7CCF6A\" (its colour on the painted map), around = {{ 400, 300 }} with radius = 200 (a shape), or where = \"smooth((ground - 95) / 8)\" (a formula of the ground: a share, 0 to 1)", null);
            if (keys > 1) throw lf.Fail($"{here} says where it is in {keys} ways: one of colour, around or where (two lands may share a place: the one written later is laid over the other)", null);
            if (lf.Has("height"))
            {
                // Where was read before height, so land.Where is already set for a formula land at
                // this point.
                if (land.Where != null) throw lf.Fail($"{here} is found by a formula of the ground, which reads the land the other lands make: it cannot have a height of its own. Give it a colour on the map or a shape round a place for that", "height");
                land.Height = lf.Text("height", null, "height = \"40 + 70*ridged(140, 5, 0.5)\" (its own height formula; blended into the next land's across the border)");
                var found = TerrainFormula.Parse(land.Height, declaration.Seed, MostSide, MostSide, out string why, partNames);
                if (found == null) throw lf.Fail($"{here}.height: {FieldInHeight(why, declaration, "height")}", "height");
                // A height formula that needs newer features marks the whole terrain declaration
                // through the OR, and the flag is never cleared here.
                declaration.Newer |= found.Newer;
            }
            var ground = lf.Table("ground", null);
            if (ground != null)
            {
                land.OwnGround = true;
                // ReadGround appends this land's ground rules to land.Rules and returns the blocks
                // under the surface and their depth.
                var (under, deep, depth) = ReadGround(ground, lf, "ground", $"{here}.ground", line, partNames, declaration, land.Rules);
                land.Under = under;
                land.Deep = deep;
                land.UnderDepth = depth;
                // A ground table that yields no rules gets one rule, grass always, so a land with
                // its own ground never reaches MakeRegions with an empty rule list.
                if (land.Rules.Count == 0) land.Rules.Add(("grass", GroundRule.When.Always, 0L, null));
            }
            var grows = lf.Table("grows", null);
            if (grows != null)
            {
                land.OwnGrows = true;
                // ReadGrows fills land.Grows, which MakeRegions later turns into the land's own
                // growth under its land number.
                ReadGrows(grows, lf, "grows", $"{here}.grows", line, partNames, declaration, land.Grows);
            }
            var tint = lf.Table("tint", null);
            if (tint != null)
            {
                var tf = new Fields(this, tint, $"{here}.tint", "terrain", line, lf.PathTo("tint"));
                // A tint's keys are kinds of block of the level: the name check waits for the declarations (CheckRegions).
                foreach (var key in Keys(tf, "block"))
                {
                    string colour = tf.Text(key);
                    // NoWord skips the colour check and is stored as written. MakeRegions turns it
                    // into colour -1.
                    if (colour != NoWord && !Words.Colour(colour, out _)) throw tf.Fail($"{here}.tint.{key} is a colour laid over the block's look there, \"#RRGGBB\" like \"#7CCF6A\", or \"none\": none of it there (leaves = \"none\": bare branches); not \"{colour}\"", key);
                    land.Tints.Add((key, colour));
                }
            }
            var air = lf.Table("air", null);
            // A land's air takes only the keys in RegionAirFields and is read by the same ReadMood
            // as the level's own.
            if (air != null) land.Air = ReadMood(new Fields(this, air, $"{here}.air", "terrain", line, lf.PathTo("air"), "A land's air", RegionAirFields), $"{here}.air");
            var sound = lf.Table("sound", null);
            if (sound != null)
            {
                var sf = new Fields(this, sound, $"{here}.sound", "terrain", line, lf.PathTo("sound"), "A land's sound", new[] { "background", "music" });
                land.Background = sf.Text("background");
                land.Music = sf.Text("music");
                // At least one of background and music must be present. Each name is kept
                // unchecked until CheckRegions passes it to PlaceSound.
                if (land.Background == null && land.Music == null) throw sf.Fail($"{here}.sound says what plays there: background = \"sky\", music = \"mystery\", or both (\"none\": silence there)", null);
            }
            land.Text = lf.Text("name");
            // CheckRegions refuses a banner without a name only when banner is written out. A land
            // that leaves banner unwritten never fails for having no name.
            land.Banner = lf.Flag("banner", true);
            (land.Where != null ? shaped : painted).Add(land);
        }
        // This list order sets every land's number: painted and shaped lands first, then formula
        // lands, each group in sorted source order.
        decl.List.AddRange(painted);
        decl.List.AddRange(shaped);
        // A map with a picture needs lands for its colours.
        if (decl.Map != null && !decl.List.Exists(delegate (RegionDecl land)
        {
            return land.Colour >= 0;
        }))
        {
            throw fields.Fail("terrain.regions.map is a picture of the lands, and no land has a colour on it: give each painted land its colour, like shire = { colour = \"#7CCF6A\" }", "map");
        }
        return decl;
    }
    /// <summary>Every name a region carries, checked once the blocks are declared: its ground and grows, its tints' blocks, its shape inside the map, its sounds and its text; then the painted map is read.</summary>
    void CheckRegions(TerrainDecl declaration, MapDecl map, Action<string, string> known)
    {
        var decl = declaration.Regions;
        // Tint keys may name any declared block or any built-in name, so both lists go into the
        // words a tint is checked against.
        var words = Declared.Blocks.ConvertAll(declared => declared.Name);
        words.AddRange(BuiltInNames);
        var texts = new List<string>(Declared.Texts.Keys);
        foreach (var land in decl.List)
        {
            string here = $"terrain.regions.{land.Name}";
            var lf = land.Fields;
            // Only lands with their own ground or growth have names to check there. The others
            // leave those tables empty.
            if (land.OwnGround) CheckGroundBlocks(land.Rules, land.Under, land.Deep, here + ".ground", known);
            if (land.OwnGrows) CheckGrowers(land.Grows, here + ".grows", known);
            foreach (var (block, lay) in land.Tints)
            {
                if (!words.Contains(block)) throw lf.Fail($"{here}.tint.{block}: \"{block}\" is not a kind of block of the level{Words.Suggest(block, words)}; a tint is laid over a kind of block's look there, like tint = {{ grass = \"#7CCF6A\", leaves = \"none\" }}", "tint");
            }
            if (land.Shaped)
            {
                // Around was limited to zero and above when read, so only the upper edge is tested
                // against the map's size here.
                if (land.X >= map.SizeX || land.Z >= map.SizeZ) throw lf.Fail($"{here}.around = {{ {land.X}, {land.Z} }} is outside the map, which is {map.SizeX} across and {map.SizeZ} along", "around");
            }
            // The method group is wrapped once as a delegate so PlaceSound can report its failures
            // against this land's fields.
            Func<string, object, ScriptFail> fail = lf.Fail;
            // PlaceSound's result replaces the written name, and MakeRegions copies that value
            // into the Region.
            if (land.Background != null) land.Background = PlaceSound(land.Background, SoundKind.Background, $"{here}.sound.background", fail);
            if (land.Music != null) land.Music = PlaceSound(land.Music, SoundKind.Music, $"{here}.sound.music", fail);
            if (land.Text != null && !Declared.Texts.ContainsKey(land.Text))
            {
                throw lf.Fail($"{here}.name is the land's name as players see it, a text of the level's: \"{land.Text}\" is not declared in texts {{ ... }}{Words.Suggest(land.Text, texts)}" + (texts.Count > 0 ? $". Texts: {Words.List(texts)}" : $": add it, like texts {{ {land.Text} = \"The Shire\" }}"), "name");
            }
            // The check needs both that banner was written and that it is true. Banner = false
            // without a name passes.
            if (land.Text == null && lf.Has("banner") && land.Banner) throw lf.Fail($"{here}.banner shows the land's name as one comes into it, and it has none: give it name = \"{land.Name}_name\" (a text of the level's)", "banner");
        }
        // The picture is read last, after every land has passed, because ReadRegionMap matches
        // pixels against the lands' colours.
        if (decl.Map != null) ReadRegionMap(decl);
    }
    /// <summary>The painted map of the lands: each opaque pixel takes the land whose colour is nearest (within 48 per channel); see-through pixels are the level's own land. Cell (x, z) is the picture's pixel (x, height-1-z) from its top left.</summary>
    void ReadRegionMap(RegionsDecl decl)
    {
        var fields = decl.Fields;
        string name = decl.Map;
        if (Folder == null) throw fields.Fail($"terrain.regions.map: the lands are painted on the level's picture {name}.png, and this level is not read from a folder of its own", "map");
        string png = Path.Combine(Folder.Path, "textures", $"{name}.png");
        // In a folder that takes anything, a missing picture is passed over quietly. decl.Cells
        // stays unset and MakeRegions builds no RegionMap.
        if (Folder.TakesAnything && !File.Exists(png)) return;
        if (!Folder.Has(name)) throw fields.Fail($"terrain.regions.map: the level has no picture \"{name}\" (the file textures/{name}.png): draw it with a script, textures/regions.lua (size(256), then paint each land in its colour), and ./vellevan draw regions", "map");
        string problem = Folder.Problem(name);
        if (problem != null) throw fields.Fail($"terrain.regions.map: the picture {name}.png {problem}", "map");
        Drawing.Picture picture;
        // Only read, format and access errors become a level error. Any other exception passes
        // through unchanged.
        try { picture = Drawing.Png.Decode(File.ReadAllBytes(png)); } catch (Exception caught) when (caught is IOException || caught is FormatException || caught is UnauthorizedAccessException) { throw fields.Fail($"terrain.regions.map: the picture {name}.png cannot be read: {caught.Message}", "map"); }
        // Each painted land's colour, numbered by its place in the list: 0 is the level's own land.
        var lands = new List<(int Colour, int Index, string Name)>();
        // Lands without a colour still use up their number. With shire painted, ring shaped and
        // mordor painted, shire is 1 and mordor 3, and no pixel can become 2.
        for (int i = 0; i < decl.List.Count; i++)
        {
            if (decl.List[i].Colour >= 0) lands.Add((decl.List[i].Colour, i + 1, decl.List[i].Name));
        }
        // Each cell holds one byte, which is enough because ReadRegions allows at most 64 land
        // numbers.
        var cells = new byte[picture.Width * picture.Height];
        for (int row = 0; row < picture.Height; row++)
        {
            for (int x = 0; x < picture.Width; x++)
            {
                int at = (row * picture.Width + x) * 4;
                // Rows are flipped so that z grows upward. In a 256-pixel-high picture the top
                // row, row 0, becomes z = 255, and the bottom row becomes z = 0.
                int i = x + (picture.Height - 1 - row) * picture.Width;
                // Pixels with alpha below 128 belong to the level's own land, number 0, and are
                // not matched against any colour.
                if (picture.Rgba[at + 3] < 128) { cells[i] = 0; continue; }
                int red = picture.Rgba[at], green = picture.Rgba[at + 1], blue = picture.Rgba[at + 2];
                int best = -1, gap = int.MaxValue;
                foreach (var (colour, index, _) in lands)
                {
                    int tone = colour >> 16 & 255;
                    int shade = colour >> 8 & 255;
                    int other = colour & 255;
                    // The distance is the largest difference in any one channel. Pixel (120, 200,
                    // 100) against #7CCF6A, which is (124, 207, 106), differs by 4, 7 and 6, so
                    // its distance is 7.
                    int off = Math.Max(Math.Abs(red - tone), Math.Max(Math.Abs(green - shade), Math.Abs(blue - other)));
                    // The comparison is strict, so on a tie the land earlier in the list keeps the
                    // pixel.
                    if (off < gap) { gap = off; best = index; }
                }
                // A pixel too far from every colour is still accepted when it lies near the line
                // between two lands' colours. It then goes to the nearest land, which is not
                // necessarily one of that pair.
                if (best >= 0 && gap > RegionColourNear && BetweenTwo(red, green, blue, lands)) gap = 0;
                // The error reports the pixel by row from the top, as in the picture, not by the
                // flipped z.
                if (best < 0 || gap > RegionColourNear) throw fields.Fail($"terrain.regions.map: the picture {name}.png has the colour #{red:X2}{green:X2}{blue:X2} at pixel {x}, {row} (from its top left), which is no land's: " + $"the lands' colours are {string.Join(", ", lands.ConvertAll(colour => $"#{colour.Colour:X6} ({colour.Name})"))}; paint each pixel in one of them (within 48 of it), or leave it see-through for the level's own land", "map");
                cells[i] = (byte)best;
            }
        }
        // Size and cells are stored together only after every pixel has passed, so a failing
        // picture leaves decl unchanged.
        decl.Width = picture.Width;
        decl.Height = picture.Height;
        decl.Cells = cells;
    }
    /// <summary>Whether a colour lies within 48 per channel of the line between two lands' colours: an antialiased edge between two painted lands.</summary>
    static bool BetweenTwo(int red, int green, int blue, List<(int Colour, int Index, string Name)> colours)
    {
        // Every unordered pair of colours is tried once. With fewer than two painted lands the
        // loops never run and the answer is false.
        for (int i = 0; i < colours.Count; i++)
        {
            for (int j = i + 1; j < colours.Count; j++)
            {
                int a = colours[i].Colour, b = colours[j].Colour;
                double rx = a >> 16 & 255, gx = a >> 8 & 255, bx = a & 255;
                // V runs from the first colour to the second, in RGB space.
                double vx = (b >> 16 & 255) - rx, vy = (b >> 8 & 255) - gx, vz = (b & 255) - bx;
                double length = vx * vx + vy * vy + vz * vz;
                // Two lands with the same colour give a line of length zero, and the pair is
                // skipped to avoid dividing by zero.
                if (length <= 0) continue;
                // Share is the projection of the pixel onto the line, clamped to 0 and 1 so the
                // nearest point stays between the two colours.
                double share = Math.Max(0, Math.Min(1, ((red - rx) * vx + (green - gx) * vy + (blue - bx) * vz) / length));
                // For example, with colours (0, 0, 0) and (200, 0, 0) and pixel (100, 30, 0),
                // share is 100*200/40000 = 0.5. The nearest point is (100, 0, 0), and the largest
                // channel difference is 30, which must not exceed RegionColourNear.
                if (Math.Max(Math.Abs(red - (rx + share * vx)), Math.Max(Math.Abs(green - (gx + share * vy)), Math.Abs(blue - (bx + share * vz))))
                    <= RegionColourNear) return true;
            }
        }
        return false;
    }
    /// <summary>terrain.regions made into the world's lands: each declared land's formulas, ground rules, tints and sounds, the painted map, and each land's own growth.</summary>
    void MakeRegions(Core.Definitions defs, Core.Terrain terrain, TerrainDecl declaration, MapDecl map)
    {
        var decl = declaration.Regions;
        // Regions starts from the terrain's seed and the declared edge, and each declared land is
        // appended in list order.
        var regions = new Regions { Seed = declaration.Seed, Edge = decl.Edge };
        foreach (var land in decl.List)
        {
            var d = new Region
            {
                Name = land.Name, Colour = land.Colour,
                Shaped = land.Shaped, X = land.X, Z = land.Z, Radius = land.Radius, Ragged = land.Ragged,
                Text = land.Text, Banner = land.Banner, Air = land.Air, Background = land.Background, Music = land.Music, OwnGrows = land.OwnGrows,
            };
            // The failure text is discarded here, because the same text was already parsed in
            // ReadRegions. This parse uses the map's own size and terrain.WhereNames.
            if (land.Where != null) d.Where = TerrainFormula.Parse(land.Where, declaration.Seed, map.SizeX, map.SizeZ, out _, terrain.WhereNames);
            if (land.Height != null) d.Height = TerrainFormula.Parse(land.Height, declaration.Seed, map.SizeX, map.SizeZ, out _, terrain.PartNames);
            if (land.OwnGround)
            {
                d.Rules = new List<GroundRule>();
                // Each rule tuple from ReadGround becomes a GroundRule. Its block name is turned
                // into a kind, and its optional where text into a formula.
                foreach (var (block, test, height, where) in land.Rules)
                {
                    d.Rules.Add(new GroundRule
                    {
                        Kind = How(block), Test = test, Height = height,
                        Where = where == null ? null : TerrainFormula.Parse(where, declaration.Seed, map.SizeX, map.SizeZ, out _, terrain.WhereNames),
                    });
                }
                // Under and deep are converted only for lands with their own ground, so the others
                // keep the Region's defaults.
                d.Under = How(land.Under);
                d.Deep = How(land.Deep);
                d.UnderDepth = land.UnderDepth;
            }
            var tints = new List<RegionTint>();
            foreach (var (block, lay) in land.Tints)
            {
                int colour = -1;
                // The colour was checked in ReadRegions, so Words.Colour's result is not tested
                // again. NoWord leaves -1, which means the tint removes the block's look there.
                if (lay != NoWord) Words.Colour(lay, out colour);
                tints.Add(new RegionTint { Kind = How(block), Colour = colour });
            }
            d.Tints = tints.ToArray();
            regions.All.Add(d);
        }
        // A RegionMap exists only when the picture was read. Unset ragged takes the scale instead.
        if (decl.Cells != null) regions.Map = new RegionMap(decl.Width, decl.Height, decl.Scale, decl.Ragged < 0 ? decl.Scale : decl.Ragged, decl.Cells);
        terrain.Regions = regions;
        // Regions number i matches decl.List[i - 1], since 0 is the level's own land. Growth is
        // made only for lands with their own, under the land's number.
        for (int i = 1; i < regions.Count; i++)
        {
            if (!decl.List[i - 1].OwnGrows) continue;
            MakeGrows(defs, terrain, decl.List[i - 1].Grows, i, map);
        }

        // Every block name in this method goes through KindNamed with the same definitions.
        ushort How(string block) => KindNamed(block, defs);
    }
    /// <summary>The match's terrain when it has lands; null otherwise.</summary>
    Core.Terrain Lands
    {
        get
        {
            // Any missing link, from the match down to the terrain, gives null, as does a terrain
            // without regions.
            var terrain = match?.Map?.World?.Recipe?.Terrain;
            if (terrain == null || terrain.Regions == null) return null;
            return terrain;
        }
    }
    Lua.LuaValue RegionNameAt(long x, long z, bool under = false)
    {
        var lands = Lands;
        if (lands == null) return Lua.LuaValue.Nil;
        var world = match.Map.World;
        // Places outside the world's cells give nil rather than a land.
        int cx = Fix.Cell(x), cz = Fix.Cell(z);
        if (cx < 0 || cz < 0 || cx >= world.SizeX || cz >= world.SizeZ) return Lua.LuaValue.Nil;
        // With under, Regions.Formulas is passed in place of 0. A result of 0, the level's own
        // land, is also nil to scripts.
        int at = lands.StrongestRegion(cx, cz, under ? lands.Regions.Formulas : 0);
        return at <= 0 ? Lua.LuaValue.Nil : lands.Regions[at].Name;
    }
    /// <summary>The optional trailing { under = true } of world.region and world.region_weight: the land beneath the lands found by a formula.</summary>
    bool UnderOption(LuaFunctionExecutionContext ctx, int at, string how)
    {
        // A missing or nil option is the same as under = false.
        if (ctx.ArgumentCount <= at) return false;
        var honest = Argument(ctx, at);
        if (honest.Type == LuaValueType.Nil) return false;
        if (honest.Type != LuaValueType.Table) throw new ScriptFail($"{how}; its last argument may be {{ under = true }}, not {Fields.Show(honest)}", 0);
        bool under = false;
        // An empty table gives false. Any key other than under, or a value that is not a boolean,
        // is refused.
        foreach (var pair in honest.Read<LuaTable>())
        {
            string key = pair.Key.Type == LuaValueType.String ? pair.Key.Read<string>() : null;
            if (key != "under" || pair.Value.Type != LuaValueType.Boolean) throw new ScriptFail($"{how}; its options are {{ under = true }} (the land beneath the lands found by a formula), not {key ?? Fields.Show(pair.Key)} = {Fields.Show(pair.Value)}", 0);
            under = pair.Value.Read<bool>();
        }
        return under;
    }
    /// <summary>Which land the player stands in: nil where only the level's own is. The player's own answer first; where it is not known yet, the cell's.</summary>
    Lua.LuaValue RegionOf(IMatchPlayer player)
    {
        var lands = Lands;
        if (lands == null) return Lua.LuaValue.Nil;
        int at = player.Region;
        // A player land number outside the valid range means it is not known yet, so the land of
        // the player's cell is used.
        if (at < 0 || at >= lands.Regions.Count) return RegionNameAt(player.X, player.Z);
        return at <= 0 ? Lua.LuaValue.Nil : lands.Regions[at].Name;
    }
    /// <summary>world.region and world.region_weight.</summary>
    void RegionCalls(Dictionary<string, Lua.LuaValue> world)
    {
        world["region"] = Function("world.region", delegate (LuaFunctionExecutionContext ctx)
        {
            InMatch("world.region(...)");
            // X and z take two arguments, so the options come third. A place takes one, so they
            // come second.
            bool under = UnderOption(ctx, Argument(ctx, 0).Type == LuaValueType.Number ? 2 : 1, "world.region(x, z) gives the name of the land there (nil: the level's own), like world.region(120, 300), or at a place: world.region(p); world.region(x, z, { under = true }) the land beneath the lands found by a formula");
            // When PlaceOfField gives no place, the call returns nil without an error.
            if (!PlaceOfField(ctx, 0, "world.region(x, z) gives the name of the land there (nil: the level's own), like world.region(120, 300), or at a place: world.region(p); world.region(x, z, { under = true }) the land beneath the lands found by a formula", false, out long px, out long py, out long pz)) return Lua.LuaValue.Nil;
            return RegionNameAt(px, pz, under);
        });
        world["region_weight"] = Function("world.region_weight", delegate (LuaFunctionExecutionContext ctx)
        {
            InMatch("world.region_weight(...)");
            var lands = Lands;
            // The name follows the place at the same offset as the options in world.region.
            int offset = Argument(ctx, 0).Type == LuaValueType.Number ? 2 : 1;
            var honest = Argument(ctx, offset);
            string name = honest.Type == LuaValueType.String ? honest.Read<string>() : null;
            // An explicit nil asks for the level's own land. With region_weight(p, nil) the
            // argument count is 2, which is more than the offset 1, so asked is true. Leaving the
            // name out entirely is an error.
            bool asked = honest.Type == LuaValueType.Nil && ctx.ArgumentCount > offset;
            if (name == null && !asked) throw new ScriptFail($"world.region_weight(x, z, name) gives how much of the ground there is that land's, 0 to 1, like world.region_weight(120, 300, \"mordor\"), or at a place: world.region_weight(p, \"mordor\"); nil for the level's own land: world.region_weight(p, nil); and {{ under = true }} at the end for the share beneath the lands found by a formula" + (honest.Type == LuaValueType.Nil ? "" : $"; not {Fields.Show(honest)}"), 0);
            bool under = UnderOption(ctx, offset + 1, "world.region_weight(x, z, name) gives how much of the ground there is that land's, 0 to 1, like world.region_weight(120, 300, \"mordor\"), or at a place: world.region_weight(p, \"mordor\"); nil for the level's own land: world.region_weight(p, nil); and { under = true } at the end for the share beneath the lands found by a formula");
            if (asked)
            {
                if (!PlaceOfField(ctx, 0, "world.region_weight(x, z, name) gives how much of the ground there is that land's, 0 to 1, like world.region_weight(120, 300, \"mordor\"), or at a place: world.region_weight(p, \"mordor\"); nil for the level's own land: world.region_weight(p, nil); and { under = true } at the end for the share beneath the lands found by a formula", false, out long x, out long y, out long z)) return Lua.LuaValue.Nil;
                // A level without lands is all its own land.
                if (lands == null) return 1.0;
                // The share is fixed point with 65536 as the whole, rounded to four places. For
                // example, 32768 gives 0.5.
                return Math.Round(lands.RegionShare(0, Fix.Cell(x), Fix.Cell(z), under ? lands.Regions.Formulas : 0) / 65536d, 4);
            }
            if (lands == null) throw new ScriptFail($"world.region_weight(\"{name}\"): this level's ground has no lands; declare them in terrain {{ regions = {{ {(Words.IsId(name) ? name : "shire")} = {{ ... }} }} }}", 0);
            // Anything at 0 or below is refused, so only declared lands, numbered 1 and up, can be
            // asked for by name.
            int which = lands.Regions.IndexOf(name);
            if (which <= 0)
            {
                var names = new List<string>();
                // The listed names start at 1 and leave out the level's own land, which has no
                // name.
                for (int i = 1; i < lands.Regions.Count; i++) names.Add(lands.Regions[i].Name);
                throw new ScriptFail($"world.region_weight: the ground has no land \"{name}\"{Words.Suggest(name, names)}; its lands are {Words.List(names)}", 0);
            }
            if (!PlaceOfField(ctx, 0, "world.region_weight(x, z, name) gives how much of the ground there is that land's, 0 to 1, like world.region_weight(120, 300, \"mordor\"), or at a place: world.region_weight(p, \"mordor\"); nil for the level's own land: world.region_weight(p, nil); and { under = true } at the end for the share beneath the lands found by a formula", false, out long x2, out long y2, out long z2)) return Lua.LuaValue.Nil;
            return Math.Round(lands.RegionShare(which, Fix.Cell(x2), Fix.Cell(z2), under ? lands.Regions.Formulas : 0) / 65536d, 4);
        });
    }
    /// <summary>A player came into another land: the level's "region" handlers get the player, the land now and the land before (nil: the level's own).</summary>
    public override void RegionChanged(IMatch m, IMatchPlayer player, string now, string before)
    {
        // The match is stored before firing so that handlers calling world functions find it.
        // Players unknown to the script fire nothing.
        match = m;
        if (players.TryGetValue(player, out var lp))
        {
            Fire("region", new Lua.LuaValue[] { lp.Value, now != null ? now : Lua.LuaValue.Nil, before != null ? before : Lua.LuaValue.Nil });
        }
    }
}
