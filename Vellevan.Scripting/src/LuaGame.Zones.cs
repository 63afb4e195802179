/*
 * Gives the game's Lua scripts their view of zones, marks and screens, and the shared argument
 * readers these rely on. Zones, marks and screens each get a metatable whose __index answers field
 * names and hands out method functions, whose __newindex refuses every write, and whose
 * __metatable is "locked". Each zone, mark and screen gets one cached Lua value, so a script sees
 * the same value each time it asks. The readers for numbers, names, teams, block kinds and texts
 * turn bad input into ScriptFail messages that suggest near names. Most entry points call InMatch
 * first, so they fail at the top of a file where match is null; the file also declares screen
 * pieces, lays them into the map and reads declared shapes.
 */
using System.IO.Compression;
using System.Text.RegularExpressions;
using Vellevan.Api;
using Vellevan.Core;
using Lua;

namespace Vellevan.Scripting;

/// A game read from its Lua scripts: its map, its pieces, and the language the scripts speak.
public sealed partial class LuaGame : Mod, ISiteMaker, ISiteRules
{
    /// <summary>A zone as a game sees it: its name, its position, what is in it, and its forms as callables.</summary>
    void ZoneLanguage()
    {
        // Each method first resolves its zone through ZoneSelf, which checks the colon call and
        // that a match is running, before doing any work.
        var methods = new Dictionary<string, LuaValue>
        {
            ["players"] = new LuaFunction("players", (ctx, ct) => new(ctx.Return(ZonePlayers(ZoneSelf(ctx, "players", "zone:players(team(\"red\"))"), ctx)))),
            ["set"] = new LuaFunction("set", (ctx, ct) => new(ctx.Return(SetZone(ZoneSelf(ctx, "set", "zone:set(\"block_floor\")"), ctx))))
        };
        // The move methods go into this same dictionary, which __index consults only after its own
        // switch, so a name handled by the switch is never looked up here.
        ZoneMoveMethods(methods);
        zoneMeta["__index"] = new LuaFunction("zone", (ctx, ct) =>
        {
            // Reading any field of a zone goes through ZoneSelf, so even zone.name fails outside a
            // match.
            var z = ZoneSelf(ctx, "zone", "zone(\"hill\"):players(team(\"red\"))");
            var field = ctx.GetArgument(1);
            // A non-string key such as zone[1] is turned into its shown form, so it reaches the
            // "has no" error below instead of failing while being read.
            string name = field.Type == LuaValueType.String ? field.Read<string>() : Fields.Show(field);
            switch (name)
            {
                case "name": return new(ctx.Return(ShownPlace(z.Zone.Name)));
                case "tag": return new(ctx.Return(z.Zone.Tag));
                // True only while a match exists, the zone has a Move and the current tick is
                // before its End: with End 100, tick 99 gives true and tick 100 gives false.
                case "moving": return new(ctx.Return(match != null && z.Zone.Move != null && match.Tick < z.Zone.Move.End));
                case "team":
                    var teams = Declared.Card.Teams;
                    // A team index outside the declared list, including a negative one, gives nil
                    // instead of an out-of-range error.
                    return new(ctx.Return(z.Zone.Team < 0 || z.Zone.Team >= teams.Count ? (LuaValue)LuaValue.Nil : teams[z.Zone.Team].Id));
                // The from/to fields are the raw Min and Max cells, both inclusive, which is why
                // the sizes below add 1.
                case "x/from": return new(ctx.Return(z.Zone.Min.X));
                case "y/from": return new(ctx.Return(z.Zone.Min.Y));
                case "z/from": return new(ctx.Return(z.Zone.Min.Z));
                case "x/to": return new(ctx.Return(z.Zone.Max.X));
                case "y/to": return new(ctx.Return(z.Zone.Max.Y));
                case "z/to": return new(ctx.Return(z.Zone.Max.Z));
                case "x" or "y" or "z" or "width" or "depth" or "height":
                    // Its middle on its floor, and its size; a turned copy's zone measures along the site's own ways.
                    var (mx, my, mz) = ZoneFloor(z.Zone);
                    var (min, max) = (z.Zone.Min, z.Zone.Max);
                    // Inside a site copy that owns this zone, an odd number of quarter turns swaps
                    // world X and Z, so a box spanning x 0..3 and z 0..1 reports width 2 and depth
                    // 4 instead of 4 and 2.
                    bool turned = copy != null && OwnZone(z.Zone) && (copy.Scope.Quarters & 1) != 0;
                    return new(ctx.Return(name switch
                    {
                        "x" => Fix.ToFloat(mx), "y" => Fix.ToFloat(my), "z" => Fix.ToFloat(mz),
                        "width" => turned ? max.Z - min.Z + 1 : max.X - min.X + 1,
                        "depth" => turned ? max.X - min.X + 1 : max.Z - min.Z + 1,
                        _ => max.Y - min.Y + 1
                    }));
            }
            // Names missing from the switch fall through to the method table before the error is
            // raised.
            if (methods.TryGetValue(name, out var method))
                return new(ctx.Return(method));
            // This list feeds only Words.Suggest; the message below names the fields itself and
            // adds the move names.
            var suggest = new List<string> { "name", "team", "x", "y", "z", "width", "depth", "height", "x/from", "x/to", "y/from", "y/to", "z/from", "z/to", "set" };
            suggest.AddRange(ZoneMoveNames);
            throw new ScriptFail($"a zone has no '{name}'{Words.Suggest(name, suggest)}. A zone has name, team, x, y, z, width, depth, height, x/from, x/to, y/from, y/to, z/from, z/to, set and " +
                Words.List([.. ZoneMoveNames]), 0);
        });
        // Every assignment to a zone throws, and the message points to the methods that do change
        // the world.
        zoneMeta["__newindex"] = new LuaFunction("zone=",
            (ctx, ct) => throw new ScriptFail("a zone's fields cannot be set: work its blocks with zone:set(...), its people with zone:players(team(...)), or zone:move(from, to) if both you and the player are moved", 0));
        // Under standard Lua rules, getmetatable now returns this string and setmetatable refuses
        // to replace the metatable.
        zoneMeta["__metatable"] = "locked";
    }

    void MarkLanguage()
    {
        // A single restore function is made here and handed out by __index for every mark; it
        // reads its mark from the colon argument.
        var restore = new LuaFunction("restore", (ctx, ct) =>
        {
            if (!ctx.HasArgument(0) || !ctx.GetArgument(0).TryRead<LuaMark>(out var m))
                throw new ScriptFail("restore is a mark's: call it with a colon, mark(\"red_heart\"):restore()", 0);

            // The match is checked before it is touched; Engine turns an ArgumentException or
            // InvalidOperationException from Restore into a script error.
            InMatch("mark:restore()");
            Engine("mark:restore", () => match!.Restore(m.Mark));
            return new(ctx.Return());
        });
        markMeta["__index"] = new LuaFunction("mark", (ctx, ct) =>
        {
            // Unlike zones, name and team are read without InMatch; only standing asks the match
            // and so checks for one.
            var m = ctx.GetArgument<LuaMark>(0);
            var field = ctx.GetArgument(1);
            string name = field.Type == LuaValueType.String ? field.Read<string>() : Fields.Show(field);
            switch (name)
            {
                case "name": return new(ctx.Return(ShownPlace(m.Mark.Name)));
                case "team":
                    var teams = Declared.Card.Teams;
                    // Like a zone's team, an index outside the declared teams gives nil.
                    return new(ctx.Return(m.Mark.Team >= 0 && m.Mark.Team < teams.Count ? (LuaValue)teams[m.Mark.Team].Id : LuaValue.Nil));
                case "standing":
                    InMatch("mark.standing");
                    return new(ctx.Return(match!.Standing(m.Mark)));
                case "restore": return new(ctx.Return(restore));
            }
            // Suggestions cover both the fields and the methods, while the message lists the
            // fields and restore.
            var suggest = new List<string>(MarkFields);
            suggest.AddRange(MarkMethods);
            throw new ScriptFail($"a mark has no '{name}'{Words.Suggest(name, suggest)}. A mark has {Words.List(MarkFields)}, and mark:restore()", 0);
        });
        markMeta["__newindex"] = new LuaFunction("mark=",
            (ctx, ct) => throw new ScriptFail("a mark's fields cannot be set: break it in play, or put it back with mark(\"name\"):restore()", 0));
        markMeta["__metatable"] = "locked";
    }

    /// <summary>
    /// Keeps one LuaMark per Mark, so repeated lookups return the same Lua value and compare equal
    /// in scripts.
    /// </summary>
    LuaValue MarkValue(Mark mark)
    {
        if (!marks.TryGetValue(mark, out var value))
        {
            value = new LuaMark { Mark = mark, Metatable = markMeta };
            // The LuaValue wraps the object itself, so it can only be stored after the object
            // exists.
            value.Value = new LuaValue(value);
            marks[mark] = value;
        }
        return value.Value;
    }

    LuaValue MarkNamed(string name)
    {
        // The call as the script wrote it is put into the error raised outside a match.
        InMatch("mark(\"" + name + "\")");
        var mark = match!.Map.FindMark(PlaceName(name));
        if (mark != null)
            return MarkValue(mark);

        // On a miss the error lists every mark on the map, or says there are none.
        var names = match!.Map.Marks.ConvertAll(m => m.Name);
        throw new ScriptFail(names.Count == 0
            ? $"mark(\"{name}\"): the map has no marks"
            : $"mark(\"{name}\"): the map has no mark of that name{Words.Suggest(name, names)}; its marks are {Words.List(names)}", 0);
    }

    /// <summary>
    /// Methods are called with a colon, so argument 0 must be the zone; a dot call or a wrong value
    /// fails with the given example.
    /// </summary>
    LuaZone ZoneSelf(LuaFunctionExecutionContext ctx, string name, string example)
    {
        if (!ctx.HasArgument(0) || !ctx.GetArgument(0).TryRead<LuaZone>(out var z))
            throw new ScriptFail(name + " is a zone's: call it with a colon, " + example, 0);

        InMatch("zone:" + name);
        return z;
    }

    /// <summary>
    /// Same caching as MarkValue: one LuaZone per Zone, its value kept inside it.
    /// </summary>
    LuaValue ZoneValue(Zone zone)
    {
        if (!zones.TryGetValue(zone, out var value))
        {
            value = new LuaZone { Zone = zone, Metatable = zoneMeta };
            value.Value = new LuaValue(value);
            zones[zone] = value;
        }
        return value.Value;
    }

    LuaValue ZoneNamed(string name)
    {
        InMatch("zone(\"" + name + "\")");
        var zone = match!.Map.FindZone(PlaceName(name));
        if (zone != null)
            return ZoneValue(zone);

        var names = match!.Map.Zones.ConvertAll(z => z.Name);
        throw new ScriptFail(names.Count == 0
            ? $"zone(\"{name}\"): the map has no zones"
            : $"zone(\"{name}\"): the map has no zone of that name{Words.Suggest(name, names)}; its zones are {Words.List(names)}", 0);
    }

    // a zone's name, or the zone itself.
    Zone ZoneArgument(LuaFunctionExecutionContext ctx, int i, string how)
    {
        // A missing argument counts as nil and so ends in the how error.
        var v = ctx.HasArgument(i) ? ctx.GetArgument(i) : LuaValue.Nil;
        if (v.TryRead<LuaZone>(out var z))
            return z.Zone;

        if (v.Type == LuaValueType.String)
            return ZoneNamed(v.Read<string>()).Read<LuaZone>().Zone;

        throw new ScriptFail(how, 0);
    }

    /// <summary>A declared text, with the values of its blanks (for messages).</summary>
    Text TextFrom(LuaFunctionExecutionContext ctx, int first, string what) => TextFrom(ctx, first, what, ctx.ArgumentCount);

    /// <summary>A declared text and its blank values, over the arguments before end.</summary>
    Text TextFrom(LuaFunctionExecutionContext ctx, int first, string what, int end)
    {
        // A snapshot of the declared keys, used only to build messages.
        var keys = new List<string>(Declared.Texts.Keys);
        if (!ctx.HasArgument(first) || ctx.GetArgument(first).Type != LuaValueType.String)
            throw new ScriptFail(keys.Count == 0
                ? $"{what} shows a text declared in texts {{ ... }}, and the game declares none: add texts {{ hello = \"Hello!\" }} at the top"
                : $"{what} needs the key of a text declared in texts {{ ... }} first, like {what}(\"{keys[0]}\")", 0);

        // The given key passes through Named, then must still be declared and have an index in the
        // match's definitions; otherwise index stays -1 and the error below fires.
        string key = Named(ctx.GetArgument<string>(first), k => Declared.Texts.ContainsKey(k), what);
        int index = Declared.Texts.ContainsKey(key) ? match!.Defs.TextIndex(key) : -1;
        if (index < 0)
            throw new ScriptFail($"{what}: \"{key}\" is not declared in texts {{ ... }}{Words.Suggest(key, keys)}. A game shows only its declared texts" +
                (keys.Count > 0 ? ": " + Words.List(keys) : ""), 0);

        const int Max = 8;
        // Blank values are the arguments after the key and before end: with first 0 and end 3
        // there are 2 values. If end is at or before first + 1, the array below is empty.
        int count = end - first - 1;
        if (count > Max)
            throw new ScriptFail($"{what}: a text takes at most {Max} values for its blanks", 0);

        // Math.Max keeps a negative count from making a negative-length array.
        var values = new TextValue[Math.Max(0, count)];
        for (int i = 0; i < values.Length; i++)
        {
            var v = ctx.GetArgument(first + 1 + i);
            // Tests run in this order: number, player, team table, control table, then a string
            // that names a declared text; anything else throws.
            if (v.Type == LuaValueType.Number)
            {
                values[i] = TextValue.Number(v.Read<double>());
            }
            else if (v.TryRead<LuaGame.LuaPlayer>(out var p))
            {
                values[i] = TextValue.Player(p.Player.Id);
            }
            else if (v.Type == LuaValueType.Table && TeamTable(v.Read<LuaTable>()) is { } team)
            {
                values[i] = TextValue.Team(team);
            }
            else if (v.Type == LuaValueType.Table && ControlTable(v.Read<LuaTable>()) is { } control)
            {
                values[i] = TextValue.Control(control);
            }
            else if (v.Type == LuaValueType.String &&
                     Named(v.Read<string>(), k => Declared.Texts.ContainsKey(k), what) is { } nested &&
                     Declared.Texts.ContainsKey(nested) &&
                     match!.Defs.TextIndex(nested) is >= 0 and var nestedIndex)
            {
                values[i] = TextValue.Key(nestedIndex);
            }
            else
            {
                // A string gets its own message, because a game may not show raw words and must
                // name a declared text instead.
                throw v.Type == LuaValueType.String
                    ? new ScriptFail($"{what}: blank {i + 1} is \"{v.Read<string>()}\", which is not a declared text. A blank takes " +
                        "a number, a player (p), a team (team(\"red\")), a control's key (control(\"dash\")) or the key of another text in texts { ... }: " +
                        "a game cannot show words of its own. To show a player's name, pass the player itself", 0)
                    : new ScriptFail($"{what}: blank {i + 1} is {Fields.Show(v)}; a blank takes a number, a player, a team (team(\"red\")), a control's key (control(\"dash\")) or the key of a declared text", 0);
            }
        }
        return new Text(index, values);
    }

    /// <summary>The metatable that marks a table as a team; it is called like a list.</summary>
    LuaTable TeamMeta(int team)
    {
        // Team metatables are made on demand up to the asked index, each a distinct table, so the
        // metatable's identity alone names the team; each shares the list's __call.
        while (teamMetas.Count <= team)
        {
            var team2 = new LuaTable();
            team2["__call"] = listMeta["__call"];
            team2["__metatable"] = "locked";
            teamMetas.Add(team2);
        }
        return teamMetas[team];
    }

    /// <summary>The table's team, when it is one that team(...) has made, or null when it is not.</summary>
    int? TeamTable(LuaTable t) => t.Metatable is { } m && teamMetas.IndexOf(m) is var at && at >= 0 ? at : null;

    /// <summary>
    /// Wraps a body that yields one value into a Lua function returning it.
    /// </summary>
    LuaFunction Function(string name, Func<LuaFunctionExecutionContext, LuaValue> body) =>
        new(name, (ctx, ct) => new(ctx.Return(body(ctx))));

    /// <summary>A namespace of the game's own: locked, and naming what it has when asked for what it lacks.</summary>
    LuaTable Table(string name, Dictionary<string, LuaValue> members)
    {
        // The members are copied in first; the Locked metatable then handles reads of absent keys
        // by listing the names it has, and handles writes by refusing them.
        var table = new LuaTable();
        foreach (var member in members)
            table[member.Key] = member.Value;

        var names = new List<string>(members.Keys);
        table.Metatable = Locked(
            (_, key) =>
            {
                string what = key.Type == LuaValueType.String ? key.Read<string>() : Fields.Show(key);
                throw new ScriptFail($"{name} has no '{what}'{Words.Suggest(what, names)}; it has {Words.List(names)}", 0);
            },
            (_, key, value) => throw new ScriptFail($"{name} is part of the game's language and cannot be changed", 0));
        return table;
    }

    LuaTable List(List<LuaValue> values)
    {
        // Lua lists are 1-based, so element i goes to key i + 1; listMeta makes the table callable
        // as a list.
        var t = new LuaTable(values.Count, 0);
        for (int i = 0; i < values.Count; i++)
            t[i + 1] = values[i];
        t.Metatable = listMeta;
        return t;
    }

    /// <summary>
    /// Guards every call that needs a running match; at file top level match is null.
    /// </summary>
    void InMatch(string what)
    {
        if (match == null)
            throw new ScriptFail($"{what} acts on a match: use it inside a function under on, not at the top of the file", 0);
    }

    /// <summary>A thing of the game's asked to do what it cannot; read by the player rather than cut short.</summary>
    static void Engine(string what, Action call)
    {
        // Only these two exception types become script errors; any other exception passes through
        // unchanged.
        try { call(); }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException) { throw new ScriptFail(what + ": " + e.Message, 0); }
    }

    /// <summary>
    /// Rejects a missing argument, a non-number, NaN and infinity, all with the same caller-given
    /// message.
    /// </summary>
    static double Number(LuaFunctionExecutionContext ctx, int i, string how)
    {
        if (!ctx.HasArgument(i) || ctx.GetArgument(i).Type != LuaValueType.Number)
            throw new ScriptFail(how, 0);

        double n = ctx.GetArgument<double>(i);
        if (double.IsNaN(n) || double.IsInfinity(n))
            throw new ScriptFail(how, 0);

        return n;
    }

    /// <summary>A number that may be left out or nil, which then counts as 0.</summary>
    static double OptionalNumber(LuaFunctionExecutionContext ctx, int i, string how) =>
        !ctx.HasArgument(i) || ctx.GetArgument(i).Type == LuaValueType.Nil ? 0 : Number(ctx, i, how);

    /// <summary>
    /// Only real strings are accepted; a number is not turned into a name.
    /// </summary>
    static string Name(LuaFunctionExecutionContext ctx, int i, string how)
    {
        if (!ctx.HasArgument(i) || ctx.GetArgument(i).Type != LuaValueType.String)
            throw new ScriptFail(how, 0);

        return ctx.GetArgument<string>(i);
    }

    /// <summary>A function, which the game's callbacks are.</summary>
    LuaValue FunctionArgument(LuaFunctionExecutionContext ctx, int i, string how)
    {
        // Returns the value itself and not a typed function, so it can be stored and called later.
        if (!ctx.HasArgument(i) || ctx.GetArgument(i).Type != LuaValueType.Function)
            throw new ScriptFail(how, 0);

        return ctx.GetArgument(i);
    }

    /// <summary>
    /// A missing argument is treated as nil, which TeamOf rejects with how.
    /// </summary>
    int TeamArgument(LuaFunctionExecutionContext ctx, int i, string how) => TeamOf(ctx.HasArgument(i) ? ctx.GetArgument(i) : LuaValue.Nil, how);

    int TeamOf(LuaValue v, string how)
    {
        var declared = Declared.Card.Teams;
        // A team table from team(...) gives its index directly; any other table drops through to
        // the string test and fails.
        if (v.Type == LuaValueType.Table)
        {
            if (TeamTable(v.Read<LuaTable>()) is { } team)
                return team;
        }
        if (v.Type != LuaValueType.String)
        {
            throw new ScriptFail(how, 0);
        }

        string id = v.Read<string>();
        // The id must match a declared team id exactly; there is no case folding.
        int at = declared.FindIndex(x => x.Id == id);
        if (at >= 0)
            return at;

        var names = declared.ConvertAll(x => x.Id);
        throw new ScriptFail(names.Count == 0 ? "there is no team \"" + id + "\": the card declares no teams"
            : $"there is no team \"{id}\"{Words.Suggest(id, names)}; the teams are {Words.List(names)}", 0);
    }

    ushort BlockNamed(string name, string what)
    {
        // "air" is always 0, without a lookup, and needs no match.
        if (name == "air")
            return 0;

        name = Named(name, n => match!.Defs.Blocks.Exists(b => b.Name == n), what);

        var names = match!.Defs.Blocks.ConvertAll(b => b.Name);
        // Index 0 is what "air" stands for, so a lookup only succeeds above 0; the first entry is
        // then removed from the listing, which names "air" separately.
        int index = names.IndexOf(name);
        if (index > 0)
            return (ushort)index;

        names.RemoveAt(0);
        throw new ScriptFail($"{what}: there is no kind of block \"{name}\"{Words.Suggest(name, names)}; the kinds are {Words.List(names)} (and \"air\")", 0);
    }

    // screen { ... }: a piece that shows one of the level's videos on a wall.
    void ScreenPiece()
    {
        // The lambda reads the screen's fields from f into the piece p and throws through f.Fail,
        // naming the field at fault.
        api["screen"] = PieceMaker("screen", ScreenPieceFields, (f, p) =>
        {
            p.Name = f.Text("name", null, "name = \"plaza\"");
            if (!Words.IsId(p.Name))
                throw f.Fail($"screen.name \"{p.Name}\" must be a short name of small letters, digits and _, like plaza_tv", "name");

            // After Box the piece's extent is taken from X..X2, Y..Y2 and Z..Z2.
            Box(f, p);
            p.Facing = FacingOf(f, "facing", true);
            // One block thick along the way it faces.

            bool northSouth = p.Facing is Facing.North or Facing.South;
            string axis = northSouth ? "z" : "x";
            // A screen facing north or south must have one z; otherwise one x. For example, facing
            // north with z 5 and 5 passes, but z 5 and 6 fails.
            int thickness = northSouth ? p.Z : p.X, facingThickness = northSouth ? p.Z2 : p.X2;
            if (thickness != facingThickness)
                throw f.Fail($"screen \"{p.Name}\" faces {Compass[(int)p.Facing]}, so it is one block thick along {axis}: from and to give {axis} {thickness} and {facingThickness}. " +
                    $"Give both the {axis} of the wall it hangs on (the picture is on that wall's {Compass[(int)p.Facing]} side), like {ScreenExample}", "to");

            // The width runs along x for north or south, along z otherwise, counted inclusively: x
            // 0..63 is 64 and passes, while x 0..64 is 65 and fails.
            int across = northSouth ? p.X2 - p.X + 1 : p.Z2 - p.Z + 1, down = p.Y2 - p.Y + 1;
            if (across > 64 || down > 64)
                throw f.Fail($"screen \"{p.Name}\" is {across} blocks wide and {down} tall: a screen is at most 64 each way", "to");

            // The video is optional; when given, it must be in the level's folder, and with no
            // folder every video is refused.
            p.Video = f.Has("video") ? f.Text("video", null, "video = \"news\" (a video of the level's: videos/news.mp4)") : null;
            if (p.Video != null && (Folder == null || !Folder.HasVideo(p.Video)))
                throw f.Fail(NotAVideo("screen \"" + p.Name + "\": video", p.Video), "video");

            // MakeScreen clamps this value to 0..1 once more when it scales it.
            p.Loud = f.Number("volume", 1, 0, 1);
            p.Once = f.Flag("once", false);
            // once only makes sense with a video to play, so it is refused without one.
            if (p.Once && p.Video == null)
                throw f.Fail("screen \"" + p.Name + "\" plays once, but shows no video: give it one, like video = \"intro\", or leave once out", "once");
        }, false);
        // The screen metatable is set up whenever the screen piece is registered.
        ScreenLanguage();
    }

    string NotAVideo(string what, string name)
    {
        var have = Folder != null ? new List<string>(Folder.Videos) : [];
        // The suggested command uses the script's name when that is a valid video name, and
        // "intro" otherwise.
        string add = Videos.IsName(name) ? name : "intro";
        return what + ": \"" + name + "\" is not one of the level's videos" + (have.Count == 0
            ? $": the level has none. Make one with ./vellevan make video {add} \"what it shows\"; it lands in {Videos.PathOf(add)}"
            : Words.Suggest(name, have) + "; it has " + Words.List(have));
    }

    /// <summary>A level holds at most 4096 screens, its sites' copies included.</summary>
    void CheckScreenCount(int screens)
    {
        // Copies of sites count as well, and the error points at the line where map was declared.
        if (screens > 4096)
            throw new ScriptFail($"map: the level has {screens} screens with its sites' copies; a level has at most 4096 together (a game draws only the nearest, but every one is sent to each player as they join)", declaredAt["map"]);
    }

    /// <summary>The level's own screens, where its pieces stand.</summary>
    void LayScreens(GameMap map, Definitions defs)
    {
        // Only pieces of kind "screen" become screens, each with its declared corner as its
        // minimum cell.
        foreach (var p in Declared.Map!.Pieces)
        {
            if (p.Kind != "screen")
                continue;

            bool northSouth = p.Facing is Facing.North or Facing.South;
            map.World.Screens.Add(MakeScreen(p, p.Name, new Cell(p.X, p.Y, p.Z),
                northSouth ? p.X2 - p.X + 1 : p.Z2 - p.Z + 1, p.Y2 - p.Y + 1, p.Facing, defs));
        }
    }

    /// <summary>A site's own screen, placed through the copy's scope, its facing turned with it.</summary>
    void LaySiteScreen(GameMap map, Definitions defs, SiteCopy copy, Piece p)
    {
        // Both corners go through the copy's scope, and a turn can swap or reverse axes, so the
        // minimum is taken axis by axis and the spans use absolute differences.
        Cell size = copy.Scope.ToWorld(p.X, p.Y, p.Z), far = copy.Scope.ToWorld(p.X2, p.Y2, p.Z2);
        // The facing is turned as well, so the choice between x and z for the width is made in
        // world terms.
        var facing = (Facing)copy.Scope.FacingToWorld((int)p.Facing);
        bool northSouth = facing is Facing.North or Facing.South;
        var min = new Cell(Math.Min(size.X, far.X), Math.Min(size.Y, far.Y), Math.Min(size.Z, far.Z));
        // The copy-qualified name is what ScreenNamed later filters on, using the copy's name
        // followed by a dot.
        map.World.Screens.Add(MakeScreen(p, CopyName(copy.Name, p.Name), min,
            (northSouth ? Math.Abs(size.X - far.X) : Math.Abs(size.Z - far.Z)) + 1, Math.Abs(size.Y - far.Y) + 1, facing, defs));
    }

    static MapScreen MakeScreen(Piece p, string name, Cell min, int width, int height, Facing facing, Definitions defs)
    {
        // A missing video, or one absent from defs.OwnVideos, gives -1 and so ScreenPlay.None.
        int video = p.Video == null ? -1 : defs.OwnVideos.IndexOf(p.Video);

        return new() { Name = name, Min = min, Width = width, Height = height, Facing = facing,
            Volume = (int)Math.Round(Math.Max(0, Math.Min(1, p.Loud)) * Screens.Loudest),
            Play = video < 0 ? ScreenPlay.None : new ScreenPlay { Video = video, Once = p.Once } };
    }

    /// <summary>A screen value: its methods on what it plays, and its name, its position and its size through the metatable.</summary>
    void ScreenLanguage()
    {
        // play checks the video against the level's folder before asking the match, and returns a
        // status sentence instead of a boolean.
        var play = new LuaFunction("play", (ctx, ct) =>
        {
            var s = ScreenSelf(ctx, "play", "screen:play(\"news\")");
            string video = Name(ctx, 1, "the name of the level's video to play");
            if (Folder == null || !Folder.HasVideo(video)) throw new ScriptFail(NotAVideo("screen:play", video));
            // A false result means the screen waits for a player, and the returned message says
            // so.
            bool plays = Screening().PlayScreen(s.Screen, video, false);
            return new(ctx.Return(!plays ? "the screen waits for a player" : "the screen plays the video to its people (the data is sent once)"));
        });
        var stop = new LuaFunction("stop", (ctx, ct) =>
        {
            var s = ScreenSelf(ctx, "stop", "screen:stop()");
            // StopScreen reports whether anything was playing, which picks the message.
            bool gone = Screening().StopScreen(s.Screen);
            return new(ctx.Return(!gone ? "the screen has nothing to stop" : "the screen goes dark (the data is sent once)"));
        });

        screenMeta["__index"] = new LuaFunction("screen", (ctx, ct) =>
        {
            var s = ScreenSelf(ctx, "screen", "screen(\"wall\"):play(\"intro\")");
            // Unlike zones and marks, a non-string key here fails at once with the list of fields.
            string name = Name(ctx, 1, "the name of a field: name, x/from, y/from, z/from, x/to, y/to, z/to, x, y, z, width, height, depth, play or stop");
            switch (name)
            {
                case "name": return new(ctx.Return(ShownPlace(s.Screen.Name)));
                // A screen's x, y and z are its Min corner as whole numbers, not a middle point as
                // for zones.
                case "x" or "y" or "z": return new(ctx.Return(name == "x" ? s.Screen.Min.X : name == "y" ? s.Screen.Min.Y : s.Screen.Min.Z));

                case "x/from":
                case "y/from":
                case "z/from":
                {
                    var min = s.Screen.Min;
                    return new(ctx.Return(name == "x/from" ? min.X : name == "y/from" ? min.Y : min.Z));
                }

                case "x/to":
                case "y/to":
                case "z/to":
                {
                    // The far corner is rebuilt from Min, Width and Height. Width runs along x
                    // when facing north or south and along z when facing east or west, and the
                    // other horizontal axis is one block: facing north at (10,5,3), width 4 and
                    // height 2 give (13,6,3).
                    var far = new Cell(s.Screen.Min.X + (s.Screen.Facing is Facing.North or Facing.South ? s.Screen.Width : 1) - 1,
                                       s.Screen.Min.Y + s.Screen.Height - 1,
                                       s.Screen.Min.Z + (s.Screen.Facing is Facing.East or Facing.West ? s.Screen.Width : 1) - 1);
                    return new(ctx.Return(name == "x/to" ? far.X : name == "y/to" ? far.Y : far.Z));
                }

                // depth is the z span, which equals Width only for an east or west facing screen
                // and is 1 otherwise.
                case "width" or "height" or "depth": return new(ctx.Return(name == "width" ? s.Screen.Width : name == "height" ? s.Screen.Height :
                    (s.Screen.Facing is Facing.East or Facing.West ? s.Screen.Width : 1)));

                case "play": return new(ctx.Return(play));
                case "stop": return new(ctx.Return(stop));
            }
            // Suggestions are drawn from the screen piece's field names.
            throw new ScriptFail($"a screen has no '{name}'{Words.Suggest(name, ScreenPieceFields)}. A screen has name, x, y, z, x/from, x/to, y/from, y/to, z/from, z/to, width, height, depth, play and stop", 0);
        });
        screenMeta["__newindex"] = new LuaFunction("screen=",
            (ctx, ct) => throw new ScriptFail("a screen's fields cannot be set: show a video on it with screen(\"name\"):play(\"video\"), and make it dark with :stop()", 0));
        screenMeta["__metatable"] = "locked";
    }

    /// <summary>The screen a method was called on with a colon.</summary>
    LuaScreen ScreenSelf(LuaFunctionExecutionContext ctx, string name, string example)
    {
        // Like ZoneSelf, this requires a colon call and a running match.
        if (!ctx.HasArgument(0) || !ctx.GetArgument(0).TryRead<LuaScreen>(out var s))
            throw new ScriptFail(name + " is a screen's: call it with a colon, " + example, 0);

        InMatch("screen:" + name);
        return s;
    }

    /// <summary>A screen by name, from the match's map; its value is made once and kept.</summary>
    LuaValue ScreenNamed(string name)
    {
        InMatch("screen(\"" + name + "\")");
        var world = match!.Map.World;
        // The name index is rebuilt when it is absent or the match's map is a different object; if
        // two screens share a name, the later one wins.
        if (screensByName == null || !ReferenceEquals(screensOf, match!.Map))
        {
            screensByName = new(world.Screens.Count, StringComparer.Ordinal);
            foreach (var s in world.Screens)
                screensByName[s.Name] = s;
            screensOf = match!.Map;
        }
        if (screensByName.TryGetValue(PlaceName(name), out var screen))
        {
            // One LuaScreen per screen, so a script gets the same value for the same screen.
            if (!screenValues.TryGetValue(screen, out var value))
            {
                value = new LuaScreen { Screen = screen, Metatable = screenMeta };
                value.Value = new LuaValue(value);
                screenValues[screen] = value;
            }
            return value.Value;
        }

        // On a miss, only names in the caller's scope are listed: outside a copy those without a
        // dot, inside one those that start with the copy's name and a dot.
        var names = new List<string>();
        foreach (var s in world.Screens)
            if (copy == null ? s.Name.IndexOf('.') < 0 : s.Name.StartsWith(copy.Name + ".", StringComparison.Ordinal))
                names.Add(ShownPlace(s.Name));

        string what = copy != null ? "the site" : "the map";
        // The listing stops at 40 names and ends with "..." when there are more.
        throw new ScriptFail(names.Count == 0
            ? $"screen(\"{name}\"): {what} has no screens; put one in it, like {ScreenExample}"
            : $"screen(\"{name}\"): {what} has no screen of that name{Words.Suggest(name, names)}; its screens are {Words.List(names.Count > 40 ? names.GetRange(0, 40) : names)}{(names.Count > 40 ? " ..." : "")}", 0);
    }

    /// <summary>The match's screens, or the game's fault when it has none.</summary>
    IScreensMatch Screening() => match as IScreensMatch ?? throw new ScriptFail("screens are not in this match", 0);

    /// <summary>Whether the game uses screens (for a match that does not have some).</summary>
    /// <remarks>The level's own pieces, the sites' own, and the source of the game's scripts itself.</remarks>
    bool UsesScreens()
    {
        // Declared pieces are checked first; the costlier scan of the script source runs only when
        // no level or site piece is a screen.
        if (Declared.Map?.Pieces.Exists(p => p.Kind == "screen") == true)
            return true;

        foreach (var site in Declared.Sites)
            if (site.Pieces.Exists(p => p.Kind == "screen"))
                return true;

        // The source scan is done once and kept in callsScreens for every later call.
        if (callsScreens == null)
        {
            callsScreens = false;
            if (Source != null)
            {
                foreach (var f in Source.All)
                {
                    // Comments are stripped first; the pattern needs screen followed by "(" and a
                    // quote, not preceded by ".", ":" or a word character, so screen ( "wall" )
                    // counts but obj.screen("wall") and myscreen("wall") do not.
                    if (Regex.IsMatch(SourceMap.WithoutComments(f.Text), @"(?<![.:\w])screen\s*\(\s*[""']"))
                    {
                        callsScreens = true;
                        break;
                    }
                }
            }
        }
        return callsScreens.Value;
    }

    /// <summary>shapes { boat = { {left=1,...}, ... }, ... }: made-up shapes to give a block.</summary>
    void ReadShapes(LuaTable t, int line)
    {
        var f = Top(t, "shapes", line, "", null, false);
        // The count starts from boxes already declared, so the 8000 cap covers every shape read so
        // far.
        int made = 0;
        foreach (var s in Declared.Shapes)
            made += s.Boxes.Length;
        foreach (string name in Keys(f, "shape"))
        {
            // A name is checked in order: valid id, not a ready shape, not a reserved look name,
            // not already declared.
            if (!Words.IsId(name))
                throw f.Fail($"shapes: \"{name}\" must be a short name of small letters, digits and _, like column", name);
            if (Vellevan.Core.Shapes.ReadyNamed(name) != null)
                throw f.Fail($"shapes.{name}: {name} is one of the ready shapes ({Words.List(ReadyShapeNames())}): use it as it is, or give yours another name, like my_{name}", name);
            if (Array.IndexOf(Vellevan.Core.Shapes.Reserved, name) >= 0)
                throw f.Fail($"shapes.{name}: \"{name}\" names a block's look (shape = \"cube\", \"plant\", \"glass\" or \"leaves\"): give the shape another name", name);
            if (Declared.Shapes.Exists(s => s.Name == name))
                throw f.Fail($"shapes.{name} is written twice", name);

            var boxes = ReadBoxes(f, name, "shapes." + name);
            made += boxes.Length;
            // The cap is checked after this shape's boxes are counted and before it is added, so
            // an overflowing shape is never stored.
            if (made > 8000)
                throw f.Fail($"shapes: a level's shapes have at most 8000 boxes in all, and these reach {made}", name);

            Declared.Shapes.Add(new ShapeDecl { Name = name, Boxes = boxes, Line = f.Line(name) });
        }
    }
}
