/*
 * Reads a level script's grips, weapon timing and fist rules into Declared, builds the
 * autocomplete vocabulary, and adds the world.ground and world.water calls and the wet and dry
 * events. Loading runs ReadGrips, ReadWeapon and ReadFistRules, which fill Declared and throw
 * ScriptFail through Fields.Fail on bad input. ResolveGrips then runs over those records: it
 * supplies the kit grips they name, resolves kit moves and checks every grip, turning the first
 * ScriptFail into a loading error. A level's own grip or move always shadows a kit one of the same
 * name.
 */
using Lua;
using Lua.Standard;
using Vellevan.Api;
using Vellevan.Core;

namespace Vellevan.Scripting;

/// <summary>A level written in Lua, and the game that plays it.</summary>
public sealed partial class LuaGame : Mod, ISiteMaker, ISiteRules
{
    /// <summary>
    /// Gives the line recorded in declaredAt for a name, or 0 when the name was never recorded.
    /// </summary>
    public int DeclaredOn(string name) => declaredAt.TryGetValue(name, out int line) ? line : 0;
    /// <summary>
    /// The records the readers below add to and ResolveGrips checks: grips, moves, items and rules.
    /// </summary>
    public readonly GameDeclarations Declared = new();

    /// <summary>
    /// Turns each tree declaration into a TreeKind, looking up block names through defs; seed,
    /// sizeX and sizeZ only reach the crown formula's parser.
    /// </summary>
    private static List<TreeKind> MakeTrees(Definitions defs, List<TreeDecl> trees, uint seed, int sizeX, int sizeZ)
    {
        var kinds = new List<TreeKind>();
        foreach (var d in trees)
        {
            // Gaps, Lean and Varies are stored as whole hundredths: a Gaps of 0.25 becomes 25.
            // Math.Round rounds halves to even, so 0.125 gives 12. A null Shades stays null;
            // otherwise each name becomes its block id.
            var kind = new TreeKind
            {
                Name = d.Name,
                Trunk = defs.Block(d.Trunk).Id,
                Leaves = defs.Block(d.Leaves).Id,
                HeightMin = d.HeightMin, HeightMax = d.HeightMax,
                WidthMin = d.WidthMin, WidthMax = d.WidthMax,
                BranchesMin = d.BranchesMin, BranchesMax = d.BranchesMax,
                Gaps = (int)Math.Round(d.Gaps * 100),
                Lean = (int)Math.Round(d.Lean * 100),
                Thick = d.Thick,
                Varies = (int)Math.Round(d.Varies * 100),
                Shades = d.Shades == null ? null : Array.ConvertAll(d.Shades, n => defs.Block(n).Id),
            };
            // A crown is one of the named shapes, or else a formula of its own
            int shape = Array.IndexOf(TreeKind.CrownShapeNames, d.Crown);
            if (shape >= 0)
                kind.Crown = (CrownShape)shape;
            else
            {
                kind.Crown = CrownShape.Formula;
                kind.CrownText = d.Crown;
                // A crown that is not one of the shape names is kept both as text and as a parsed
                // formula; the parser's out value is discarded.
                kind.CrownFormula = TerrainFormula.Parse(d.Crown, seed, sizeX, sizeZ, out _, TreeKind.CrownNames);
            }
            kinds.Add(kind);
        }
        return kinds;
    }

    /// <summary>Everything the script names that the game has recorded as yet: the vocabulary
    /// overlays the embedded types with it, so declared blocks, weapons and events autocomplete
    /// before the build's deploy writes them.</summary>
    public Vocabulary Vocabulary()
    {
        // Collects three sources: the tables in api, the loaded standard libraries, and fixed
        // lists of fields, methods and names for each kind of script value.
        var v = new Vocabulary();
        // The globals whose members are not listed: "on" is the keyed set below
        var shapeless = new HashSet<string>(StringComparer.Ordinal) { "on", "options", "memory" };
        // Each api key becomes a global, and a table global lists its string keys as members
        // unless it is in shapeless.
        foreach (var g in api)
        {
            var name = g.Key.Read<string>();
            v.Globals.Add(name);
            if (g.Value.Type == LuaValueType.Table && !shapeless.Contains(name))
                v.Members[name] = Keys(g.Value.Read<LuaTable>());
        }
        // Library names are also recorded as Library; _G is given no member list, since its table
        // holds every global.
        foreach (var name in libraryNames)
        {
            v.Globals.Add(name);
            v.Library.Add(name);
            var value = script.L.Environment[name];
            if (value.Type == LuaValueType.Table && name != "_G")
                v.Members[name] = Keys(value.Read<LuaTable>());
        }

        // Members of "on" are the event names themselves, not the keys of the on table.
        v.Members["on"] = new(EventNames, StringComparer.Ordinal);
        v.Events.UnionWith(EventNames);
        // Events that are never raised are listed as not yet available, under their on. path.
        foreach (var e in EventsNotRaised)
            v.NotYet.Add("on." + e);
        v.FieldsOf[PlayerWord] = new(PlayerFields, StringComparer.Ordinal);
        v.MethodsOf[PlayerWord] = new(PlayerMethods, StringComparer.Ordinal);
        // Player fields that always read nil are listed as not yet available, under the p. prefix.
        foreach (var name in AlwaysNil) v.NotYet.Add("p." + name);
        v.FieldsOf["zone"] = new(ZoneFields, StringComparer.Ordinal);
        v.MethodsOf["zone"] = new(ZoneMethods, StringComparer.Ordinal);
        v.FieldsOf["mark"] = new(MarkFields, StringComparer.Ordinal);
        v.MethodsOf["mark"] = new(MarkMethods, StringComparer.Ordinal);
        v.FieldsOf["team"] = new(TeamFields, StringComparer.Ordinal);
        v.MethodsOf["team"] = new(TeamMethods, StringComparer.Ordinal);
        v.FieldsOf["generator"] = new(GeneratorFields, StringComparer.Ordinal);
        v.MethodsOf["generator"] = new(GeneratorMethods, StringComparer.Ordinal);
        v.FieldsOf["menu"] = new(MenuFields, StringComparer.Ordinal);
        v.MethodsOf["menu"] = new(MenuMethods, StringComparer.Ordinal);
        v.FieldsOf["thing"] = new(ThingFields, StringComparer.Ordinal);
        v.FieldsOf["animal"] = new(AnimalFields, StringComparer.Ordinal);
        v.MethodsOf["animal"] = new(AnimalMethods, StringComparer.Ordinal);
        v.FieldsOf["label"] = new(LabelReads, StringComparer.Ordinal);
        v.MethodsOf["label"] = new(LabelMethods, StringComparer.Ordinal);
        v.FieldsOf["platform"] = new(PlatformFields, StringComparer.Ordinal);
        v.MethodsOf["platform"] = new(PlatformMethods, StringComparer.Ordinal);
        v.FieldsOf["screen"] = new(ScreenReads, StringComparer.Ordinal);
        v.MethodsOf["screen"] = new(ScreenMethods, StringComparer.Ordinal);

        // Maps each type word to the name written for it; the player is written p and an animal a.
        foreach (var (name, writes) in new (string, string)[]
        {
            (PlayerWord, "p"), ("zone", "zone"), ("mark", "mark"), ("team", "team"),
            ("string", "string"), ("generator", "generator"), ("menu", "menu"), ("thing", "thing"), ("animal", "a"),
            ("label", "label"), ("platform", "platform"), ("screen", "screen"),
        })
        {
            v.Writes[name] = writes;
        }
        // String methods copy the string table's members, and exist only when a string global or
        // library was found above.
        if (v.Members.TryGetValue("string", out var sm))
            v.MethodsOf["string"] = new(sm, StringComparer.Ordinal);
        v.NotYet.UnionWith(notYet);
        v.Declarations.UnionWith(DeclarationNames);
        v.Pieces.UnionWith(PieceNames);
        v.Backgrounds.UnionWith(SoundLibrary.Backgrounds);
        v.Music.UnionWith(SoundLibrary.Music);
        return v;
    }
    /// <summary>
    /// Keeps only string keys, so a table's array entries add nothing; the set sorts by ordinal
    /// comparison.
    /// </summary>
    private static SortedSet<string> Keys(LuaTable t)
    {
        var set = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var pair in t)
            if (pair.Key.TryRead<string>(out var name))
                set.Add(name);
        return set;
    }

    /// <summary>
    /// Gives nil for liquid id 0 or when there is no match; otherwise the block's shown name.
    /// </summary>
    private LuaValue LiquidName(ushort kind)
        => kind != 0 && match != null ? ShownName(match.Defs.Block(kind).Name) : LuaValue.Nil;

    /// <summary>
    /// Adds world.ground and world.water to the world table; both need a match, read the terrain of
    /// the map's recipe and give nil where there is none.
    /// </summary>
    private void WaterCalls(Dictionary<string, LuaValue> world)
    {
        world["ground"] = Function("world.ground", ctx =>
        {
            InMatch("world.ground(x, z)");
            var (x, z) = Column(ctx, "world.ground", "world.ground(x, z) gives the height of the ground's formula there, in blocks with decimals (nil where the level has no terrain), like world.ground(120, 340) or world.ground(p.at)");
            var terrain = match.Map.World.Recipe?.Terrain;
            if (terrain == null) return LuaValue.Nil;
            // FineHeight is read as a fixed-point value in 65536ths of a block, so 4620288 becomes
            // 70.5. With a copy, its BaseY is subtracted so the height is relative to the site.
            return terrain.FineHeight(x, z) / 65536d - (copy != null ? copy.Scope.BaseY : 0);
        });
        world["water"] = Function("world.water", ctx =>
        {
            InMatch("world.water(x, z)");
            var (x, z) = Column(ctx, "world.water", "world.water(x, z) gives the level the water stands at there (a lake's within its shore, else the sea's), in blocks, or nil where there is none, like world.water(120, 340) or world.water(p.at)");
            var terrain = match.Map.World.Recipe?.Terrain;
            // LiquidAt's top is in whole blocks; 0 or less means no water there, so nil is
            // returned.
            int top = terrain == null ? 0 : terrain.LiquidAt(x, z, out _);
            if (top <= 0) return LuaValue.Nil;
            return (double)(top - (copy != null ? copy.Scope.BaseY : 0));
        });
    }
    /// <summary>A column of the map from x and z, or from a place like { x = .., z = .. }
    /// or { x, y, z } / { x, z }.</summary>
    private (int X, int Z) Column(LuaFunctionExecutionContext ctx, string what, string how)
    {
        // Reads a column from two numbers or from one table, whichever the first argument is.
        var first = ctx.HasArgument(0) ? ctx.GetArgument(0) : LuaValue.Nil;
        LuaValue xs, zs;
        if (first.Type == LuaValueType.Table)
        {
            var t = first.Read<LuaTable>();
            // A table with an x field is read by name; otherwise by position, where { 10, 64, 20 }
            // gives z 20 and { 10, 20 }, with no third entry, gives z 20 as well.
            bool named = t["x"].Type != LuaValueType.Nil;
            xs = named ? t["x"] : t[1];
            zs = named ? t["z"] : t[3].Type != LuaValueType.Nil ? t[3] : t[2];
        }
        else
        {
            xs = first;
            zs = ctx.HasArgument(1) ? ctx.GetArgument(1) : LuaValue.Nil;
        }
        if (!Finite(xs) || !Finite(zs))
            throw new ScriptFail(how, 0);
        int x = Down(xs), z = Down(zs);
        // With a copy, the column is first mapped through SiteCell at y 0, so the bounds check
        // below tests map coordinates.
        if (copy != null)
        {
            var cell = SiteCell(x, 0, z, what);
            x = cell.X;
            z = cell.Z;
        }
        var map = match.Map.World;
        // Valid columns run from 0 to SizeX - 1 across and from 0 to SizeZ - 1 along.
        if (x < 0 || z < 0 || x >= map.SizeX || z >= map.SizeZ)
            throw new ScriptFail($"{what}: {{ {x}, {z} }} is outside the map, which is {map.SizeX} across and {map.SizeZ} along", 0);
        return (x, z);
    }

    /// <summary>
    /// True only when the script has a handler for wet or for dry.
    /// </summary>
    public override bool Wets => handlers.ContainsKey("wet") || handlers.ContainsKey("dry");
    public override void Wet(IMatch m, IMatchPlayer player, ushort liquid)
    {
        // The match is stored before firing, so calls made from the handler read this match; a
        // player not in players raises no event.
        match = m;
        if (players.TryGetValue(player, out var p))
            Fire("wet", new LuaValue[] { p.Value, ShownName(m.Defs.Block(liquid).Name) });
    }
    public override void Dry(IMatch m, IMatchPlayer player)
    {
        match = m;
        if (players.TryGetValue(player, out var p))
            Fire("dry", new LuaValue[] { p.Value });
    }

    /// <summary>
    /// A grip the level declares wins over a kit grip of the same name; gives null when neither has
    /// it.
    /// </summary>
    private GripDecl GripNamed(string name)
        => Declared.Grips.Find(g => g.Name == name) ?? kitGrips.Find(g => g.Name == name);
    /// <summary>
    /// Looks moves up in the same order as GripNamed: the level's own first, then the kit's.
    /// </summary>
    private MoveDecl GripMove(string name)
        => Declared.Moves.Find(m => m.Name == name) ?? kitMoves.Find(m => m.Name == name);

    /// <summary>The kit's grips a level uses without declaring them.</summary>
    public IReadOnlyCollection<string> KitGripsTaken
        => kitGrips.ConvertAll(g => g.Name);

    /// <summary>
    /// Swords and bows read timing, and only bows read cooldown; any weapon field given sets
    /// SaysWeapon.
    /// </summary>
    private void ReadWeapon(Fields i, ItemDecl item, string kind)
    {
        var where = "items." + item.Name;
        if (kind is "sword" or "bow") ReadTiming(i, item, where, kind == "bow");
        if (kind == "bow" && i.Has("cooldown"))
        {
            // Number takes a default and then the least and most values allowed.
            item.ShotCooldown = i.Number("cooldown", 0, Weapons.LeastCooldown, Weapons.MostCooldown);
            item.SaysWeapon = true;
        }
        // Without a grip field, item.Grip stays null and GripName falls back to the grip of the
        // item's kind.
        if (!i.Has("grip")) return;
        item.Grip = ReadGripUse(i, where);
        item.SaysWeapon = true;
    }
    /// <summary>The timing a weapon adds to its grip's swing: a charge, automatic
    /// attacks, a combo and the gap between its hits, and a draw for what is not a bow.</summary>
    private void ReadTiming(Fields f, ItemDecl into, string where, bool bow)
    {
        // Each timing field is optional and is read only when present, so an absent field leaves
        // the item's value as it was.
        if (f.Has("charge"))
        {
            into.Charge = f.Number("charge", 0, 0, Weapons.MostCharge);
            into.SaysWeapon = true;
        }
        if (f.Has("auto")) { into.Auto = f.Flag("auto"); into.SaysWeapon = true; }
        if (f.Has("combo"))
        {
            // Each combo entry is a damage factor for one hit in a row; { 1, 1, 1.5 } makes every
            // third hit half again as hard.
            var combo = NumberList(f, "combo",
                "combo = { 1, 1, 1.5 } (every third hit in a row half again as hard)",
                Weapons.LeastFactor, Weapons.MostFactor, 1, Weapons.MostCombo);
            into.Combo = combo;
            into.SaysWeapon = true;
        }
        if (f.Has("combo_gap"))
        {
            into.ComboGap = f.Number("combo_gap", 1, Weapons.LeastComboGap, Weapons.MostComboGap);
            into.SaysWeapon = true;
        }
        // Bows never read draw. Draws records that a draw was given, which later lets a grip with
        // a release stand in for attacks.
        if (bow || !f.Has("draw")) return;
        into.Draw = f.Number("draw", 1, Weapons.LeastDraw, Weapons.MostDraw);
        into.Draws = true;
        into.SaysWeapon = true;
    }
    /// <summary>
    /// A string names a grip, and only its form is checked here; whether it exists is checked in
    /// ResolveGrips. A table is read as the weapon's own grip.
    /// </summary>
    private GripUse ReadGripUse(Fields f, string where)
    {
        var g = f["grip"];
        var use = new GripUse { Where = where + ".grip", Line = f.Line("grip") };
        if (g.Type == LuaValueType.String)
        {
            use.Named = g.Read<string>();
            if (!Words.IsId(use.Named))
                throw f.Fail($"{where}.grip \"{use.Named}\" is not a grip's name: small letters, digits and _, like grip = \"sword\" (the kit's grips: {Words.List(KitGrips.Names)})", "grip");
            return use;
        }
        if (g.Type != LuaValueType.Table)
            throw f.Fail($"{where}.grip names a grip, like grip = \"sword\" (the kit's: {Words.List(KitGrips.Names)}), or " +
                $"writes its own, like grip = {{ rest = \"scythe_rest\", attacks = {{ \"scythe_sweep\" }} }}; not {Fields.Show(g)}", "grip");
        var t = new Fields(this, g.Read<LuaTable>(), use.Where, f.Call, f.CallLine,
            f.PathTo("grip"), "A grip", GripFields, false);
        // The own grip has no name, so later errors about it leave out "(the grip ...)".
        use.Own = ReadGrip(t, null);
        return use;
    }
    /// <summary>
    /// Reads the movement names of one grip; the movements themselves are not looked up here.
    /// </summary>
    private GripDecl ReadGrip(Fields g, string name)
    {
        string Move(string field)
        {
            // Text gives null for an absent field, and that null passes through as "no such
            // movement".
            var n = g.Text(field);
            if (n != null && !Words.IsId(n))
                throw g.Fail($"{g.Where}.{field} names a movement of the level's (moves {{ ... }}) by its name, like {field} = \"sword_rest\"; not \"{n}\"", field);
            return n;
        }
        var grip = new GripDecl { Name = name, Where = g.Where, Line = g.Line() };
        grip.Rest = Move("rest");
        grip.Windup = Move("windup");
        grip.Release = Move("release");
        grip.Guard = Move("guard");
        if (g.Has("attacks"))
        {
            var a = g["attacks"];
            // A lone string becomes a list with that one attack.
            if (a.Type == LuaValueType.String)
                grip.Attacks = [a.Read<string>()];
            else if (a.Type == LuaValueType.Table)
            {
                var t = new Fields(this, a.Read<LuaTable>(), g.Where + ".attacks", g.Call,
                    g.CallLine, g.PathTo("attacks"), "", [], true);
                // A list must hold 1 to 8 movements, played in turn for attacks in a row.
                if (t.List.Count is 0 or > 8)
                    throw g.Fail($"{g.Where}.attacks lists 1 to 8 movements, played in " +
                        $"turn for attacks in a row, like attacks = {{ \"slash_right\", \"slash_left\" }}; this one lists {t.List.Count}", "attacks");
                grip.Attacks = new string[t.List.Count];
                for (int k = 0; k < t.List.Count; k++)
                {
                    var step = t.List[k];
                    if (step.Type != LuaValueType.String || !Words.IsId(step.Read<string>()))
                        throw t.Fail($"{g.Where}.attacks lists movements by name in quotes, like attacks = " +
                            $"{{ \"slash_right\", \"slash_left\" }}; place {k + 1} is {Fields.Show(step)}", k + 1);
                    grip.Attacks[k] = step.Read<string>();
                }
            }
            else throw g.Fail($"{g.Where}.attacks lists movements by name, like attacks = {{ \"slash_right\", " +
                $"\"slash_left\" }}, not {Fields.Show(a)}", "attacks");
        }
        // A grip must name at least one movement of any sort; which movements a weapon needs is
        // checked later by NeedsAttacks and NeedsGuard.
        if (grip.Rest == null && grip.Attacks.Length == 0 && grip.Windup == null && grip.Release == null
            && grip.Guard == null)
            throw g.Fail($"{g.Where} names no movement: give it rest (how it is held), attacks (a list played in " +
                $"turn), windup (played as it is drawn) or release (after a drawn attack), like " +
                $"{{ rest = \"sword_rest\", attacks = {{ \"slash_right\", \"slash_left\" }} }}");
        return grip;
    }
    /// <summary>
    /// Reads the top-level grips table; each key must be an id, each value a table, and each grip
    /// is added to Declared.Grips under its key.
    /// </summary>
    private void ReadGrips(LuaTable t, int line)
    {
        var g = Top(t, "grips", line);
        foreach (var name in Keys(g, "grip"))
        {
            if (!Words.IsId(name))
                throw g.Fail($"grips: \"{name}\" must be a short name of small letters, digits and _, like scythe", name);
            var v = g[name];
            if (v.Type != LuaValueType.Table)
                throw g.Fail($"grips.{name} must be a table naming its movements, like {name} = {{ rest = \"{name}_rest\", attacks = {{ \"{name}_swing\" }} }}, not {Fields.Show(v)}", name);
            var f = new Fields(this, v.Read<LuaTable>(), "grips." + name, g.Call, g.CallLine,
                g.PathTo(name), "A grip", GripFields, false);
            Declared.Grips.Add(ReadGrip(f, name));
        }
    }
    /// <summary>
    /// With no fist field nothing changes. Giving both fist and punch is an error, since fist
    /// replaces punch.
    /// </summary>
    private void ReadFistRules(Fields f)
    {
        if (!f.Has("fist")) return;
        var to = Declared.Rules;
        var v = f["fist"];
        if (v.Type != LuaValueType.Table)
            throw f.Fail("rules.fist is the empty hand as a weapon, a table like fist = { damage = 1, knockback = 1, " +
                $"cooldown = 0.25, reach = 3 }}; not {Fields.Show(v)}", "fist");
        if (f.Has("punch"))
            throw f.Fail("rules says punch and fist: fist = { ... } is the empty hand with all its numbers, and bare hands " +
                "hit with it. Keep fist, and take punch away", "punch");
        var t = new Fields(this, v.Read<LuaTable>(), "rules.fist", f.Call, f.CallLine,
            f.PathTo("fist"), "The fist", FistFields, false);
        // Defaults come before the limits: damage 1 (0 to WorldRules.MostPunchDamage), knockback 1 (0 to 40),
        // reach 3 (1 to 8), cooldown 0.25 (0.05 to 10).
        var fist = new ItemDecl { Name = "fist", Kind = "sword",
            Damage = t.Number("damage", 1, 0, WorldRules.MostPunchDamage), Knockback = t.Number("knockback", 1, 0, WorldRules.MostPunchKnockback),
            Reach = t.Number("reach", 3, 1, 8), Cooldown = t.Number("cooldown", 0.25, Weapons.LeastCooldown, Weapons.MostCooldown) };
        // The fist is read as a sword that is not a bow, so it may take a draw.
        ReadTiming(t, fist, "rules.fist", false);
        if (t.Has("grip")) fist.Grip = ReadGripUse(t, "rules.fist");
        fist.SaysWeapon = true;
        to.Fist = fist;
        // Punch carries the fist's damage and knockback, so both rules agree.
        to.Punch = new PunchDecl { Damage = fist.Damage, Knockback = fist.Knockback };
    }
    // The kit grip a kind of weapon is held with when it names none
    private static string KindGrip(string kind) => kind switch
    {
        "sword" => "sword",
        "bow" => "bow",
        "tool" => "tool",
        "shield" => "shield",
        _ => null,
    };
    // The grip an item names: its own grip's name, else its kind's
    private static string GripName(ItemDecl item) => item.Grip == null ? KindGrip(item.Kind) : item.Grip.Named;
    /// <summary>Supplies the kit grips the level's items and fist name, then checks every
    /// grip and that each weapon's grip has what its kind needs.</summary>
    private ScriptError ResolveGrips()
    {
        // Fills in what the level names but does not declare, then checks each grip against the
        // weapons that hold it.
        try
        {
            var wanted = new SortedSet<string>(StringComparer.Ordinal);
            // Wants only names that are neither declared nor supplied yet and that KitGrips has
            // text for; any other unknown name is left for NoGrip below.
            void Want(string name) { if (name != null && GripNamed(name) == null && KitGrips.Text(name) != null) wanted.Add(name); }
            foreach (var item in Declared.Items) Want(GripName(item));
            var fist = Declared.Rules.Fist;
            // A fist without its own grip wants the kit's fist grip, and so does a punch rule with
            // no fist.
            if (fist != null) Want(fist.Grip != null ? fist.Grip.Named : "fist");
            else if (Declared.Rules.Punch != null) Want("fist");
            // Kit grips are supplied in ordinal name order, and the first failure is returned at
            // once.
            foreach (var name in wanted)
                if (SupplyKitGrip(name) is { } error) return error;
            // Each kit move not resolved as yet
            foreach (var move in kitMoves)
                if (move.Def == null) ResolveMove(move);
            // Each grip: the naming keys, and a kind that strikes needs its moves
            foreach (var grip in Declared.Grips) CheckGrip(grip, grip.Where);
            foreach (var grip in kitGrips) CheckGrip(grip, grip.Where);
            // Items that name no grip are skipped here; named grips must exist, swords need
            // attacks and shields need a guard.
            foreach (var item in Declared.Items)
            {
                if (item.Grip == null) continue;
                if (item.Grip.Own != null) CheckGrip(item.Grip.Own, item.Grip.Where);
                else if (GripNamed(item.Grip.Named) == null) throw NoGrip(item.Grip);
                if (item.Kind == "sword")
                    NeedsAttacks(item.Grip.Own ?? GripNamed(item.Grip.Named), item.Grip.Where, drawn: item.Draws);
                if (item.Kind == "shield")
                    NeedsGuard(item.Grip.Own ?? GripNamed(item.Grip.Named), item.Grip.Where);
            }
            if (fist?.Grip != null)
            {
                if (fist.Grip.Own != null) CheckGrip(fist.Grip.Own, fist.Grip.Where);
                else if (GripNamed(fist.Grip.Named) == null) throw NoGrip(fist.Grip);
                NeedsAttacks(fist.Grip.Own ?? GripNamed(fist.Grip.Named), fist.Grip.Where, drawn: fist.Draws);
            }
        }
        catch (ScriptFail f) { return script.Error(f.Message, f.Line, "loading"); }
        return null;
    }
    private ScriptFail NoGrip(GripUse use)
    {
        // Lists the level's grips and the kit's as candidates, so the message can suggest the
        // nearest name and list both sets.
        var known = Declared.Grips.ConvertAll(g => g.Name);
        known.AddRange(KitGrips.Names);
        return new ScriptFail(
            $"{use.Where} \"{use.Named}\" is not a grip{Words.Suggest(use.Named, known)}: the kit's are {Words.List(KitGrips.Names)}" +
            (Declared.Grips.Count > 0 ? ", and the level's own (grips { ... }) " + Words.List(Declared.Grips.ConvertAll(g => g.Name)) : "") +
            ". Name one of them, or write your own: grip = { rest = \"my_rest\", attacks = { \"my_swing\" } }",
            use.Line);
    }
    private static void NeedsAttacks(GripDecl g, string where, bool drawn)
    {
        // Passes when the grip is null, has any attack, or is used drawn and has a release.
        if (g == null || g.Attacks.Length > 0 || (drawn && g.Release != null)) return;
        throw new ScriptFail($"{where}" + (g.Name != null ? $" (the grip {g.Name})" : "") +
            " has no attacks, and this weapon strikes: list its attacks, played in turn, like " +
            "attacks = { \"slash_right\", \"slash_left\" }" + (drawn ? ", or a release played as it is let go, like " +
            "release = \"smash\"" : ""), g.Line);
    }
    private static void NeedsGuard(GripDecl g, string where)
    {
        // Passes when the grip is null or has a guard; otherwise the shield cannot be raised, so
        // loading fails at the grip's line.
        if (g == null || g.Guard != null) return;
        throw new ScriptFail($"{where}" + (g.Name != null ? $" (the grip {g.Name})" : "") +
            " has no guard, and a shield is raised with the use key: give it a guard, played as it is " +
            "raised, like guard = \"shield_up\" (or take the kit's: grip = \"shield\")", g.Line);
    }
}
