using Vellevan.Api;
using Vellevan.Core;
using Lua;
namespace Vellevan.Scripting;
public sealed partial class LuaGame : Mod, ISiteMaker, ISiteRules
{
    /// <summary>
    /// A function belonging to a player, reading the player first: called with a colon,
    /// <c>p:name(...)</c>.
    /// </summary>
    LuaFunction Method(string name, string example,
        Func<LuaFunctionExecutionContext, LuaPlayer, LuaValue> body) =>
        new(name, (ctx, ct) =>
        {
            // Called with a dot instead of a colon, the first argument is missing or is not a
            // player. The error shows the colon form from the example.
            if (!ctx.HasArgument(0) || !ctx.GetArgument(0).TryRead(out LuaPlayer p))
                throw new ScriptFail(name + " is a player's: call it with a colon, " + example);
            // The checks run in this order: in a match, the player still tracked, then in this
            // site. So the reported reason is the broadest one that fails.
            InMatch("p:" + name);
            // A player the match has let go of may still be held by a script that calls this.
            if (!players.ContainsKey(p.Player))
                throw new ScriptFail("p:" + name + ": that player is no longer in the match");
            // A call may only reach the players of the site it is in.
            if (!InSite(p.Player))
                throw new ScriptFail("p:" + name + ": that player is not in this site: a site acts only on the players inside it");
            var result = body(ctx, p);
            // A nil result returns no values at all instead of one nil, so the Lua caller sees
            // zero results.
            return new(result.Type == LuaValueType.Nil ? ctx.Return() : ctx.Return(result));
        });
    /// <summary>
    /// The two arguments a stat write takes: the name of the stat (a string), then what
    /// it becomes.
    /// </summary>
    (Stat, double) StatArguments(LuaFunctionExecutionContext ctx, string what)
    {
        var got = Name(ctx, 1, what + @"(stat, x) names a number first: "
            + Words.List(Stats.Names) + @", like " + what + @"(""damage"", 1.25)");
        // The stat's position in Stats.Names is cast straight to Stat. This relies on the names
        // being listed in the same order as the enum. For example, a name at index 2 becomes
        // (Stat)2.
        int at = Array.IndexOf(Stats.Names, got);
        if (at < 0)
            throw new ScriptFail(what + @": """ + got + @""" is not a number a player has"
                + Words.Suggest(got, Stats.Names) + @"; they are " + Words.List(Stats.Names));
        Stat stat = (Stat)at;
        // The hint for x depends on the stat. Dodge and protection are shares, regen is health per
        // second, and every other stat is a factor where 1 is normal.
        double x = Number(ctx, 2, stat switch
        {
            Stat.Dodge => what + @"(""dodge"", x): x is the share of blows that miss them, like 0.2",
            Stat.Protection => what + @"(""protection"", x): x is the share of each hit taken away, like 0.2",
            Stat.Regen => what + @"(""regen"", x): x is health back each second, like 1",
            _ => $"{what}(\"{got}\", x): x is a factor, 1 is normal, like {what}(\"{got}\", 1.25)",
        });
        return (stat, x);
    }
    /// <summary>
    /// The item an argument names, against the items the game has declared.
    /// </summary>
    string Item(LuaFunctionExecutionContext ctx, string what)
    {
        // Named may accept or adjust the given name using the item test. The check is repeated
        // afterwards, so anything it lets through that is still not a declared item fails with
        // suggestions.
        string got = Named(Name(ctx, 1, what + @" needs an item's name, like " + what + @"(""planks"")"),
            n => match.Defs.Item(n) != null, what);
        if (match.Defs.Item(got) != null) return got;
        var names = match.Defs.Items.ConvertAll(i => i.Name);
        // With no items declared there is nothing to suggest, so the message points to declaring
        // items instead of listing an empty set.
        throw new ScriptFail(names.Count == 0
            ? what + @": the game declares no items { ... }"
            : what + @": there is no item """ + got + @"""" + Words.Suggest(got, names)
                + @"; the items are " + Words.List(names));
    }
    /// <summary>
    /// A function that exists but is not available yet: calling it fails at once, naming
    /// what it is.
    /// </summary>
    static ScriptFail NotYet(string what) =>
        new(what + " is not available yet: it comes with a later part of the rules");
    LuaFunction NotYetFunction(string name)
    {
        // Each name is recorded in notYet when the function is built, before anything calls it.
        notYet.Add(name);
        return new(name, (ctx, ct) => throw NotYet(name));
    }
    /// <summary>
    /// A table of functions that are not available yet, locked: reading a member it does
    /// not have, or writing any, fails.
    /// </summary>
    LuaTable NotYetTable(string name, params string[] members)
    {
        var table = new LuaTable();
        foreach (string member in members)
            table[member] = NotYetFunction(name + "." + member);
        // The locked metatable makes a misspelt member fail with suggestions rather than read as
        // nil. Every write fails, including writes to members that exist.
        table.Metatable = Locked((ctx, key) =>
        {
            // Non-string keys, such as t[1], are shown with Fields.Show so the message can still
            // name them.
            string said = key.Type == LuaValueType.String ? key.Read<string>() : Fields.Show(key);
            throw new ScriptFail($"{name} has no '{said}'{Words.Suggest(said, members)}; it has {Words.List(members)}");
        }, (ctx, key, value) => throw new ScriptFail(name + " is part of the game's language and cannot be changed"));
        return table;
    }
    /// <summary>A metatable that answers reads and writes of missing keys, and hides itself.</summary>
    static LuaTable Locked(Func<LuaFunctionExecutionContext, LuaValue, LuaValue> index,
        Action<LuaFunctionExecutionContext, LuaValue, LuaValue> set) => new()
    {
        ["__index"] = new LuaFunction("index", (ctx, ct) => new(ctx.Return(index(ctx, ctx.GetArgument(1))))),
        ["__newindex"] = new LuaFunction("newindex", (ctx, ct) =>
        {
            set(ctx, ctx.GetArgument(1), ctx.GetArgument(2));
            // __newindex returns nothing. The work is done in set, which for these tables only
            // throws.
            return new(ctx.Return());
        }),
        ["__metatable"] = "locked",
    };
    /// <summary>
    /// A built-in block by its name; any other name is cloth in the given tint.
    /// </summary>
    static BlockDef BuiltIn(string name, int tint) => name switch
    {
        "grass" => new BlockDef { Name = name, Look = "grass", Bottom = "dirt", BreakMs = 500, Span = 2 },
        "earth" => new BlockDef { Name = name, Look = "dirt", BreakMs = 500, Span = 2 },
        "stone" => new BlockDef { Name = name, Look = "stone", BreakMs = 1400, Span = 7 },
        "castle stone" => new BlockDef { Name = name, Look = "brick", BreakMs = 1200, Span = 6 },
        _ => new BlockDef { Name = name, Look = "cloth", Tint = tint, BreakMs = 300, Span = 3 },
    };
    void MapPieces()
    {
        PassagePiece();
        api["island"] = PieceMaker("island", new[] { "name", "at", "radius", "top" }, (f, p) =>
        {
            p.Name = f.Text("name", "");
            At(f, p); // an island sits on the ground
            // "radius = 16" keeps the old circle; a table of two is the island's across and
            // along, for a hill that should not be round: radius = { 16, 20 }.
            var radius = f["radius"];
            // A plain whole number sets both axes, so radius = 16 is a 16 by 16 circle. A table of
            // two sets across and along separately.
            if (Fields.Whole(radius, out int across))
                p.RX = p.RZ = across;
            else if (radius.Type == LuaValueType.Table)
            {
                int[] r = f.Numbers("radius", 2, "radius = { 16, 20 }", new[] { 1, 1 }, new[] { 512, 512 }, required: true);
                p.RX = r[0]; p.RZ = r[1];
            }
            else
                throw f.Fail(radius.Type == LuaValueType.Nil
                    ? "island needs radius, like radius = 16, or radius = { 16, 20 } across and along"
                    : "island.radius must be a whole number or two, like radius = { 16, 20 }, not " + Fields.Show(radius), "radius");
            // This repeats the range for the single-number form, which Fields.Whole does not
            // bound. The table form is already limited to 1 to 512 by Numbers.
            if (p.RX < 1 || p.RZ < 1 || p.RX > 512 || p.RZ > 512)
                throw f.Fail("island.radius must be from 1 to 512", "radius");
            p.Top = f.Whole("top", 0, 3, 1023, "top = 20");
        });
        api["pillar"] = PieceMaker("pillar", new[] { "at", "top", "bottom", "block" }, (f, p) =>
        {
            At(f, p);
            p.Top = f.Whole("top", 0, 0, 1023, "top = 19");
            // The bottom may go no higher than the top already read, so a pillar never runs
            // downward. The top must therefore be read first.
            p.Bottom = f.Whole("bottom", 0, 0, p.Top); // up from here, to the top
            p.Block = f.Text("block", "stone");
        });
        api["keep"] = PieceMaker("keep", new[] { "team", "at", "facing" }, (f, p) =>
        {
            p.Team = f.Text("team", null, "team = \"red\"");
            At(f, p);
            p.Facing = FacingOf(f, "facing", true);
        });
        api["fill"] = PieceMaker("fill", new[] { "from", "to", "block", "cut", "facing", "corner", "upside_down", "lying" }, (f, p) =>
        {
            Box(f, p);
            p.Block = f.Text("block", null, "block = \"stone\" (or \"air\" to clear)"); // "air" hollows out
            ReadCut(f, p);
        });
        api["place"] = PieceMaker("place", new[] { "structure", "at", "facing", "name", "depth", "carve", "into" }, (f, p) =>
        {
            // The name leads: place { "house", at = {240, 160}, facing = "south" } reads as
            // what it is. Still the old way too: a structure = "house" field on a place with
            // no leading name.
            if (f.List.Count > 1)
                throw f.Fail(@"place names one structure, like place { ""house"", at = { 240, 160 }, facing = ""south"" }");
            // A single list entry is the leading structure name. It rules out a structure field as
            // well, so the name is never given twice.
            if (f.List.Count == 1)
            {
                if (f.List[0].Type != LuaValueType.String)
                    throw f.Fail(@"place: its first entry is the structure's name in quotes, like place { ""house"", at = { 240, 160 }, facing = ""south"" }; not " + Fields.Show(f.List[0]), 1);
                if (f.Has("structure"))
                    throw f.Fail(@"place names its structure once: first, or as structure = ""..."", not both", "structure");
                p.Structure = f.List[0].Read<string>();
            }
            else
                p.Structure = f.Text("structure", null, "place { \"house\", at = { 240, 160 }, facing = \"south\" }");
            Spot(f, p); // the corner of its footprint — or, given just two marks, where it stands
            p.Facing = FacingOf(f, "facing", false);
            p.Name = f.Text("name", null);
            if (p.Name != null && !Words.IsId(p.Name))
                throw f.Fail(@"place.name """ + p.Name + @""" must be a short name of small letters, digits and _, like house_1", "name");
            // Under the ground, set by one number; or into = "hillside", cut into the slope's face.
            p.Depth = f.Whole("depth", 0, 1, 1023);
            p.Carve = f.Flag("carve", false);
            string into = f.Text("into");
            if (into != null && into != "hillside")
                throw f.Fail($"place.into is where it is cut into: \"hillside\" (the slope in front of it){Words.Suggest(into, new[] { "hillside" })}; not \"{into}\"", "into");
            p.Into = into != null;
            // Depth and into both measure height from the ground. They need the two-number at
            // form, where Spot sets OnGround.
            if ((p.Depth > 0 || p.Into) && !p.OnGround)
                throw f.Fail($"place: {(p.Depth > 0 ? "depth" : "into")} finds its height from the ground, so give its place across and along only, like at = {{ {p.X}, {p.Z} }}",
                    p.Depth > 0 ? "depth" : "into");
            if (p.Depth > 0 && p.Into)
                throw f.Fail(@"place: depth (under the ground) and into = ""hillside"" (in the slope's face) are two ways to place it: one of them", "into");
        }, true);
        api["tunnel"] = PieceMaker("tunnel", new[] { "from", "to", "width", "height", "style", "every" }, (f, p) =>
        {
            Ends(f, p, "tunnel { from = \"dwarf_gate\", to = { 400, 180, 520 }, width = 3, height = 4 }");
            p.Width = f.Whole("width", 3, 1, 16);
            p.Height = f.Whole("height", 4, 2, 32);
            p.Style = f.Text("style");
            p.Every = f.Whole("every", 4, 1, 256);
        });
        api["bridge"] = PieceMaker("bridge", new[] { "from", "to", "width", "block", "style", "every" }, (f, p) =>
        {
            Ends(f, p, "bridge { from = { 360, 410, 500 }, to = { 380, 410, 500 }, width = 2, block = \"stone\" }");
            p.Width = f.Whole("width", 2, 1, 16);
            p.Block = f.Text("block", null, "block = \"stone\" (what the bridge's deck is made of)");
            p.Style = f.Text("style");
            p.Every = f.Whole("every", 4, 1, 256);
        });
        api["stairs"] = PieceMaker("stairs", new[] { "from", "to", "block", "facing", "open" }, (f, p) =>
        {
            Box(f, p);
            p.Block = f.Text("block", null, "block = \"plank\"");
            if (p.Block == "air")
                throw f.Fail("stairs.block names what the flight is made of, like block = \"plank\": it cannot be \"air\"", "block");
            p.Facing = FacingOf(f, "facing", true); // the way it climbs
            p.Open = f.Flag("open", false);
            // Rise and run are counted inclusively, so from y 10 to 13 is a rise of 4. The run is
            // measured along z when climbing north or south, and along x otherwise.
            int rise = p.Y2 - p.Y + 1;
            int run = (p.Facing == Facing.North || p.Facing == Facing.South) ? p.Z2 - p.Z + 1 : p.X2 - p.X + 1;
            // Only two ratios are allowed: one block per step, where run equals rise, or half a
            // block per step, where run is twice the rise. For example, 4 high needs 4 or 8 long.
            if (run != rise && run != 2 * rise)
                throw f.Fail($"stairs from {{ {p.X}, {p.Y}, {p.Z} }} to {{ {p.X2}, {p.Y2}, {p.Z2} }} is {run} long the way it climbs ({Compass[(int)p.Facing]}) and {rise} high: "
                    + $"a flight {rise} high is {rise} long (a stair block a step) or {2 * rise} long (a slab and a block at each height, half a block a step)", "to");
        });
        api["effect"] = PieceMaker("effect", new[] { "kind", "at" }, (f, p) =>
        {
            p.Effect = f.Text("kind", null, "kind = \"fire\" (one of the game's effects { ... })");
            Spot(f, p);
        });
        api["zone"] = PieceMaker("zone", new[] { "name", "from", "to", "tag", "team", "no_build", "no_break", "kill",
            "hurt", "heal", "air", "show", "colour", "block", "shown", "physics" }, (f, p) =>
        {
            // The zone's own physics, read with the same dials as the game's.
            if (f.Has("physics")) p.Physics = ReadPhysics(f, "zone.physics");
            // Air is built as its own Fields over the nested table with its own allowed keys,
            // AirFields. A misspelt dial inside air is reported at zone.air rather than ignored.
            if (f.Has("air"))
            {
                var air = f["air"];
                if (air.Type != LuaValueType.Table) throw f.Fail("zone.air is a table of the mood's dials, like air = { dark = 0.7, fog = 15 }, not " + Fields.Show(air), "air");
                p.Air = ReadMood(new Fields(this, air.Read<LuaTable>(), "zone.air", f.Call, f.CallLine, f.PathTo("air"), "A zone's air", AirFields, false), "zone.air");
            }
            p.Name = f.Text("name", null, "name = \"hill\"");
            Box(f, p);
            p.Tag = f.Text("tag", "");
            p.Team = f.Text("team");
            if (f.Flag("no_build", false)) p.Effects |= ZoneEffect.NoBuild;
            if (f.Flag("no_break", false)) p.Effects |= ZoneEffect.NoBreak;
            if (f.Flag("kill", false)) p.Effects |= ZoneEffect.Kill;
            p.Hurt = f.Number("hurt", 0, 0, 1000);
            p.Heal = f.Number("heal", 0, 0, 1000);
            ReadZoneLook(f, p);
        });
        api["spawn"] = PieceMaker("spawn", new[] { "name", "at", "facing", "team" }, (f, p) =>
        {
            p.Name = f.Text("name", null, "name = \"red_spawn\"");
            At(f, p);
            p.Facing = FacingOf(f, "facing", false); // which way the fighter stands
            p.Team = f.Text("team");
        });
        // mark { name, at, block, team, use }: a named spot on the map, with what stands there.
        api["mark"] = PieceMaker("mark", new[] { "name", "at", "block", "team", "use" }, (f, p) =>
        {
            p.Name = f.Text("name", null, "name = \"red_heart\"");
            Spot(f, p);
            p.Block = f.Text("block", null, "block = \"heart\"");
            p.Team = f.Text("team"); // team = "red", for the markings that go to a team
            p.Use = f.Flag("use", false);
        });
        // A generator: a spot that makes a kind of pickup on its own. gives names the pickup;
        // every is how many seconds each one takes (at most 600); holds caps how
        // many there are at once.
        api["generator"] = PieceMaker("generator", new[] { "name", "at", "gives", "every", "holds" }, (f, p) =>
        {
            p.Name = f.Text("name", null, "name = \"red_forge\"");
            Spot(f, p);
            p.Gives = f.Text("gives", null, "gives = \"coin\" (a kind of pickup)");
            p.Every = f.Number("every", 1, 0.25, 600);
            p.Holds = f.Whole("holds", 16, 1, 64);
        });
        // A shopkeeper standing at its marking, whose menu names the script's function
        // holding the stock.
        api["keeper"] = PieceMaker("keeper", new[] { "name", "at", "menu", "look", "facing", "holds" }, (f, p) =>
        {
            p.Name = f.Text("name", null, "name = \"red_shop\"");
            Spot(f, p);
            p.Menu = f.Text("menu", null, "menu = \"shop\""); // the script's own function, by name
            p.Look = f.Text("look", "villager");
            NeedLook(f, "keeper.look", "look", p.Look);
            p.Facing = FacingOf(f, "facing", false);
            p.Held = f.Text("holds");
        });
        // An animal: a mob the level places around its marking.
        api["animal"] = PieceMaker("animal", new[] { "kind", "at", "count", "within", "stays", "facing" }, ReadHerd);
        // scatter { block, on, from?, to?, one_in = 8, seed = 1 }: sown over a box, or
        // everywhere when no box is given.
        api["scatter"] = PieceMaker("scatter", new[] { "block", "on", "from", "to", "one_in", "seed" }, (f, p) =>
        {
            // block names what is sown: one plant, or a list of them to choose among.
            var spot = f["block"];
            if (spot.Type == LuaValueType.String) p.Kinds = new[] { spot.Read<string>() };
            else if (spot.Type == LuaValueType.Table)
            {
                var list = new Fields(this, spot.Read<LuaTable>(), "scatter.block", f.Call, f.CallLine, f.PathTo("block"), "", new string[0], true);
                // The list must hold 1 to 8 plant names. An empty table is refused, not taken as
                // nothing.
                if (list.List.Count < 1 || list.List.Count > MostScattered)
                    throw f.Fail($"scatter.block is one plant or a list of 1 to {MostScattered} to choose among, not {list.List.Count}", "block");
                p.Kinds = new string[list.List.Count];
                for (int i = 0; i < p.Kinds.Length; i++)
                {
                    if (list.List[i].Type != LuaValueType.String)
                        throw list.Fail(@"scatter.block's list holds names of blocks in quotes, not " + Fields.Show(list.List[i]), i + 1);
                    p.Kinds[i] = list.List[i].Read<string>();
                }
            }
            else
                throw f.Fail(spot.Type == LuaValueType.Nil
                    ? @"scatter needs block, like block = ""tall_grass"", or a list to choose among: block = { ""flower_red"", ""flower_blue"" }"
                    : @"scatter.block is a block's name or a list of them, like block = ""tall_grass"", or a list to choose among: block = { ""flower_red"", ""flower_blue"" }; not " + Fields.Show(spot), "block");
            p.On = f.Text("on"); // only where the surface block is this
            // The box is optional only as a whole. Giving just one of from and to still goes to
            // Box, which then requires both.
            p.Everywhere = !f.Has("from") && !f.Has("to");
            if (!p.Everywhere) Box(f, p);
            p.OneIn = f.Whole("one_in", 8, 1, 1000);
            // The seed may be any int, negative included, so the same seed gives the same scatter
            // each time.
            p.Seed = f.Whole("seed", 1, int.MinValue, int.MaxValue);
        });
        LabelPiece();
        PlatformPiece();
        ScreenPiece();
    }
    /// <summary>
    /// Both ends of a tunnel or bridge: each a named spot, or three numbers across, up and along.
    /// </summary>
    static void Ends(Fields f, Piece p, string example)
    {
        foreach (string end in new[] { "from", "to" })
        {
            var value = f[end];
            if (value.Type == LuaValueType.String)
            {
                // A string end is kept as a name and left for later lookup. A numeric end is read
                // as three whole numbers, with y bounded 0 to 1023 and x and z 0 to 65535.
                if (end == "from") p.FromName = value.Read<string>();
                else p.ToName = value.Read<string>();
            }
            else
            {
                int[] xyz = f.Numbers(end, 3, example, new[] { 0, 0, 0 }, new[] { 65535, 1023, 65535 }, required: true);
                if (end == "from") { p.X = xyz[0]; p.Y = xyz[1]; p.Z = xyz[2]; }
                else { p.X2 = xyz[0]; p.Y2 = xyz[1]; p.Z2 = xyz[2]; }
            }
        }
    }
    /// <summary>
    /// Where a piece stands: three numbers across, up and along — or two, across and along,
    /// to set it on the ground.
    /// </summary>
    static void Spot(Fields f, Piece p)
    {
        string say = "at = { 20, 21, 32 } (across, up, along), or at = { 20, 32 } to stand on the ground there";
        var got = f.Table("at", say);
        int given = 0;
        // The entries are counted before reading, because two entries and three entries mean
        // different layouts. With two entries, p.Y is 0 and the second number is z.
        foreach (var _ in got) given++;
        p.OnGround = given == 2;
        // Spot allows negative coordinates, down to -65536 across and along and -1024 up, unlike
        // Ends, which starts at 0.
        int[] xyz = f.Numbers("at", p.OnGround ? 2 : 3, say,
            p.OnGround ? new[] { -65536, -65536 } : new[] { -65536, -1024, -65536 },
            p.OnGround ? new[] { 131072, 131072 } : new[] { 131072, 2048, 131072 },
            required: true);
        p.X = xyz[0];
        p.Y = p.OnGround ? 0 : xyz[1];
        p.Z = xyz[p.OnGround ? 1 : 2];
    }
    LuaFunction PieceMaker(string kind, string[] allowed, Action<Fields, Piece> read, bool list = false)
    {
        return new(kind, (ctx, ct) =>
        {
            if (kind == "zone" && ctx.HasArgument(0) && ctx.GetArgument(0).Type == LuaValueType.String)
                return new(ctx.Return(ZoneNamed(ctx.GetArgument<string>(0))));
            if (kind == "mark" && ctx.HasArgument(0) && ctx.GetArgument(0).Type == LuaValueType.String)
                return new(ctx.Return(MarkNamed(ctx.GetArgument<string>(0))));
            if (kind == "generator" && ctx.HasArgument(0) && ctx.GetArgument(0).Type == LuaValueType.String)
                return new(ctx.Return(GeneratorNamed(ctx.GetArgument<string>(0))));
            if (kind == "label" && ctx.HasArgument(0) && ctx.GetArgument(0).Type == LuaValueType.String)
                return new(ctx.Return(LabelNamed(ctx.GetArgument<string>(0))));
            if (kind == "platform" && ctx.HasArgument(0) && ctx.GetArgument(0).Type == LuaValueType.String)
                return new(ctx.Return(PlatformNamed(ctx.GetArgument<string>(0))));
            if (kind == "screen" && ctx.HasArgument(0) && ctx.GetArgument(0).Type == LuaValueType.String)
                return new(ctx.Return(ScreenNamed(ctx.GetArgument<string>(0))));
            if (kind == "effect" && ctx.HasArgument(0) && ctx.GetArgument(0).Type == LuaValueType.String)
            {
                // effect "kind" { at = {..} }: fired straight away.
                FireEffect(ctx);
                return new(ctx.Return());
            }
            if (kind == "animal" && ctx.HasArgument(0) && ctx.GetArgument(0).Type == LuaValueType.String)
                // animal "kind" { at = {..} }: a mob set where it stands.
                return new(ctx.Return(PutAnimal(ctx)));
            // Outside loading, a table call is refused, but a string first argument is still
            // accepted above. So zone "hill", mark "red_heart" and the like act as lookups of a
            // piece by name at any time, and effect "fire" { ... } fires at once.
            if (!loading) throw new ScriptFail(kind + " { ... } is a piece of the map: it goes inside map { ... } at the top of the file");

            // Replays rerun the script, and pieces were already added on the first run, so adding
            // them again here would double every piece in the map.
            if (Replaying) return new(ctx.Return()); // a piece is placed once, at the start
            // Inside a structure's own script, only the kinds in StructurePieceNames may be
            // declared. Every other map piece belongs to the game's map and is refused here with
            // the list of kinds a structure may hold.
            if (runningPiece != null && Array.IndexOf(StructurePieceNames, kind) < 0)
                throw new ScriptFail(runningPiece + " is a piece, and a piece only declares things: " + kind
                    + " { ... } is a piece of the map, which goes in game.lua's map { ... } (a structure declared here may hold " + Words.List(StructurePieceNames) + ")");
            var arg = TableArgument(ctx, kind);
            var p = new Piece { Kind = kind, Line = script.CallerLine() };
            read(new Fields(this, arg, kind, kind, p.Line, null, "A " + kind, allowed, list), p);
            // The piece is still read and returned while passingLevel is set, so its fields are
            // checked and the script gets a value back. It is only left out of the pieces list.
            if (!passingLevel) pieces.Add(p); // a piece the template supplies is passed over
            return new(ctx.Return(new LuaValue(p)));
        });
    }
    static void At(Fields f, Piece p)
    {
        int[] xz = f.Numbers("at", 2, "at = { 16, 32 }",
            new[] { -65536, -65536 }, new[] { 131072, 131072 }, required: true);
        p.X = xz[0];
        p.Z = xz[1];
    }
    /// <summary>Two opposite corners, within the world, any way round ("from" and "to").</summary>
    static void Box(Fields f, Piece p)
    {
        var bottom = new[] { -65536, -1024, -65536 };
        var top = new[] { 131072, 2048, 131072 };
        int[] one = f.Numbers("from", 3, "from = { 10, 20, 10 }", bottom, top, required: true);
        int[] two = f.Numbers("to", 3, "to = { 14, 24, 14 }", bottom, top, required: true);
        // The corners are sorted per axis, so from and to may be given in any order. For example,
        // from x 14 and to x 10 give X = 10 and X2 = 14.
        p.X = Math.Min(one[0], two[0]); p.X2 = Math.Max(one[0], two[0]);
        p.Y = Math.Min(one[1], two[1]); p.Y2 = Math.Max(one[1], two[1]);
        p.Z = Math.Min(one[2], two[2]); p.Z2 = Math.Max(one[2], two[2]);
    }
    /// <summary>Reads the shape of the block a fill lays: a cut, a way to face, a corner, being turned over and lying.</summary>
    static void ReadCut(Fields f, Piece p)
    {
        p.Shape = new ShapeWords { Cut = f.Text("cut"), Facing = f.Text("facing"), Corner = f.Text("corner"),
            UpsideDown = f.Flag("upside_down"), Lying = f.Flag("lying") };
        // Any shape word on an air fill is an error. The first word found, in the order cut,
        // facing, corner, upside_down, lying, is both named in the message and pointed at.
        if (p.Block == "air" && p.Shape.Any)
            throw f.Fail(@"fill: ""air"" has no shape and faces no way: leave " + (p.Shape.Cut != null ? "cut" : p.Shape.Facing != null ? "facing" : p.Shape.Corner != null ? "corner" : p.Shape.UpsideDown ? "upside_down" : "lying") + " out to clear",
                p.Shape.Cut != null ? "cut" : p.Shape.Facing != null ? "facing" : p.Shape.Corner != null ? "corner" : p.Shape.UpsideDown ? "upside_down" : "lying");
    }
    /// <summary>A compass way to face, by its name.</summary>
    static Facing FacingOf(Fields f, string field, bool required)
    {
        // A required facing has no default. An optional one defaults to north.
        string said = f.Text(field, required ? null : "north", required ? field + @" = ""east"" (north, east, south or west)" : null);
        // The index in Compass is cast to Facing, so Compass must list the ways in the enum's
        // order.
        int at = Array.IndexOf(Compass, said);
        if (at < 0)
            throw f.Fail($"{f.Where}.{field} \"{said}\" is not a way to face{Words.Suggest(said, Compass)}; the ways are north (+z), east (+x), south and west", field);
        return (Facing)at;
    }

    void ReadMap(LuaTable t, int line)
    {
        Fields f = Top(t, "map", line, "The map", new[] { "size", "sky" }, true);
        // Each side of the map must be at least 8. Height is at most 1024, and across and along
        // are at most MostSide.
        int[] size = f.Numbers("size", 3, "size = { 112, 64, 64 } (across, up, along)",
            new[] { 8, 8, 8 }, new[] { MostSide, 1024, MostSide }, required: true);
        var map = new MapDecl { SizeX = size[0], SizeY = size[1], SizeZ = size[2], Line = line, Sky = f.Flag("sky", true) };
        // The list part holds the pieces played, in the order written; each piece may be
        // entered once.
        for (int i = 0; i < f.List.Count; i++)
        {
            // Only values made by PieceMaker read as a Piece. A bare table or a string in the list
            // is reported with its entry number, counting from 1 as Lua does.
            if (!f.List[i].TryRead(out Piece piece))
                throw f.Fail($"map: entry {i + 1} is {Fields.Show(f.List[i])}, not a piece of the map; the pieces are {Words.List(PieceNames)}", i + 1);
            // Used marks a piece as already placed. Naming the same piece value twice in the map
            // list, or in a second map, fails here rather than building it twice.
            if (piece.Used) throw f.Fail($"map: entry {i + 1} is a {piece.Kind} already in the map", i + 1);
            piece.Used = true;
            map.Pieces.Add(piece);
        }
        Declared.Map = map;
    }
    /// <summary>
    /// The line of the call a piece comes from, pointed at one of its fields when given.
    /// </summary>
    int PieceLine(Piece p, string field) => LineOf(p.Kind, p.Line, field == null ? null : new object[] { field });
    /// <summary>A piece's fault, against the call that made it.</summary>
    ScriptFail PieceFail(Piece p, string field, string message) => new(message, PieceLine(p, field));
    /// <summary>
    /// The index of the id's team among those the game declared, in the order the game
    /// script declared them.
    /// </summary>
    int TeamIndex(string id) => Declared.Card.Teams.FindIndex(t => t.Id == id);
}
