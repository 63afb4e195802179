using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Vellevan.Api;
using Vellevan.Core;
using Lua;

namespace Vellevan.Scripting
{
    /// <summary>One level, as Lua.</summary>
    public sealed partial class LuaGame : Mod, ISiteMaker, ISiteRules
    {
        /// <summary>The tools gathered as the script declared them, folded into what the match speaks: the hand's digging speeds, each
        /// block's material and tier, and each tool's speeds, tier, wear, reach, what blocks and animals it works on, and its own values.</summary>
        private void DefineTools(Definitions defs)
        {
            RulesDecl r = Declared.Rules;
            defs.World.DigHand = Fix.From(r.DigHand);
            defs.World.DigInWater = Fix.From(r.DigInWater);
            defs.World.DigFlying = Fix.From(r.DigFlying);
            foreach (BlockDecl d in Declared.Blocks)
            {
                BlockDef def = defs.Block(d.Name);
                if (def is null)
                    continue;
                if (d.Material is not null)
                {
                    // MaterialIndex gives 0 for a name not yet listed, so a new material is
                    // appended once and the lookup below then finds its real index; index 0 is
                    // taken to mean "none", so no material is ever stored there.
                    if (defs.MaterialIndex(d.Material) == 0)
                        defs.Materials.Add(d.Material);
                    def.Material = defs.MaterialIndex(d.Material);
                }
                // Tier is cut to a byte, so the declared value must already lie within 0 to 255
                // for it to survive unchanged.
                def.Tier = (byte)d.Tier;
            }
            foreach (ItemDecl d in Declared.Items)
            {
                ToolDecl t = d.Tool;
                if (t is null)
                    continue;
                ItemDef def = defs.Item(d.Name);
                // A tool that names no speeds keeps whatever Speeds the definition already had
                // instead of getting an empty table.
                if (t.Speeds.Count > 0)
                {
                    // The speed table is sized to the materials known at this point, so all
                    // blocks' materials must be added in the loop above before any tool is read; a
                    // speed naming a material never listed lands in slot 0.
                    def.Speeds = new int[defs.Materials.Count];
                    foreach ((string material, double secs) in t.Speeds)
                        def.Speeds[defs.MaterialIndex(material)] = Fix.From(secs);
                }
                def.Tier = (byte)t.Tier;
                def.Uses = t.Uses;
                def.KeepsWorn = t.KeepsWorn;
                // Each reach is stored as a byte, so only 0 to 255 survives the cast.
                def.AreaX = (byte)t.AreaX;
                def.AreaY = (byte)t.AreaY;
                def.AreaZ = (byte)t.AreaZ;
                foreach ((string block, string becomes) in t.UseOn)
                    def.UseOn[defs.Block(block).Id] = defs.Block(becomes).Id;
                foreach (AnimalUseDecl a in t.UseOnAnimals)
                    def.UseOnAnimals.Add(new AnimalUse
                    {
                        Kind = a.Kind,
                        Gives = a.Gives is null ? (byte)0 : defs.Item(a.Gives).Id,
                        Least = a.Least, Most = a.Most, Becomes = a.Becomes,
                        EveryMs = (int)Math.Round(a.Every * 1000.0),
                        Needs = a.Needs is null ? (byte)0 : defs.Item(a.Needs).Id,
                    });
                def.Props = t.Props.ConvertAll(p => new PropDef
                {
                    Name = p.Name,
                    Kind = p.Kind,
                    Default = p.Kind == PropKind.Text ? defs.TextIndex(p.Text) : p.Number,
                }).ToArray();
            }
        }

        /// <summary>Whether the level handles <c>use_tool</c>.</summary>
        public override bool HearsUseTool => handlers.ContainsKey("use_tool");

        public override bool ToolAsked(IMatch m, IMatchPlayer player, int slot, Cell at, IMatchAnimal animal)
        {
            // The match is kept before the handler runs, since the item and place readers below go
            // through it.
            match = m;
            LuaValue whom = ItemObject(player, slot);
            return Asked("use_tool", player, new[]
            {
                whom,
                (LuaValue)(animal is null ? (LuaValue)Where(at) : AnimalValue(animal)),
            });
        }

        /// <summary>The level's material, block and item declarers, and the locked table a declaration's digging is read through.</summary>
        private void ToolCalls()
        {
            api["material"] = DefhandClosure("material", "material(\"stone\"):set(\"hardness\", 0.5)");
            api["block"] = DefhandClosure("block", "block(\"granite\"):set(\"tier\", 2)");
            api["item"] = DefhandClosure("item", "item(\"iron_pick\"):set(\"speeds\", { stone = 8 })");
            set = new LuaFunction("set", SetOnDeclaration);
            digMeta["__index"] = new LuaFunction("dig", DigIndex);
            // Writing into the digging table always fails, so changes go only through :set, where
            // they are checked.
            digMeta["__newindex"] = new LuaFunction("dig=", (_, _) => throw new ScriptFail(
                "change digging with :set, like material(\"stone\"):set(\"hardness\", 0.5)", 0));
            // A string in __metatable makes getmetatable return it and makes setmetatable fail, so
            // scripts cannot swap the handlers out.
            digMeta["__metatable"] = "locked";
        }

        /// <summary>A name as shown, read back as the level's own: the same name.</summary>
        private static string ShownToOwn(string name)
        {
            return name;
        }

        /// <summary>The running match as one that keeps items' own states; a match that keeps none is a failure naming what asked.</summary>
        private IToolsMatch ToolsOf(string what)
        {
            InMatch(what);
            // A match that keeps no item states is a script failure, not a null, so every reader
            // that goes through here stops at this point.
            return match as IToolsMatch ?? throw new ScriptFail($"{what}: this match keeps no items' own states", 0);
        }

        /// <summary>The item in a player's hand.</summary>
        private LuaValue HeldItem(LuaPlayer p)
        {
            IToolsMatch m = ToolsOf("p.held");
            return ItemObject(p.Player, m.HandOf(p.Player));
        }


        /// <summary>The item in a player's slot as the script's handle to it, or nil for an empty slot.</summary>
        private LuaValue ItemObject(IMatchPlayer player, int slot)
        {
            byte kind = ToolsOf("p:item").ItemIn(player, slot, out _);
            // An empty slot reads as kind 0 and becomes nil, so scripts test for an empty hand
            // with nil.
            if (kind == 0)
                return LuaValue.Nil;
            // The item metatable is built on the first item handed out, before any handle can
            // reach it.
            ItemLanguage();
            return new(new LuaItem { Metatable = itemMeta, Player = player, Slot = slot, Item = kind });
        }

        /// <summary>A player's own method for items: <c>p:item(slot)</c>.</summary>
        private void ToolMethods(Dictionary<string, LuaValue> methods)
        {
            methods["item"] = Method("item", "p:item(1)", (ctx, p) =>
            {
                string why = "p:item(slot) is the item in a slot: 1 to 9 the hotbar's, then the backpack's (p:item(10) its first), like p:item(1)";
                // Slots run 1 to 36 for the script and 0 to 35 inside: p:item(1) is slot 0,
                // p:item(10) is slot 9.
                if (!Fields.Whole(ctx.HasArgument(1) ? ctx.GetArgument(1) : LuaValue.Nil, out int n) || n is < 1 or > 36)
                    throw new ScriptFail(why, 0);
                return ItemObject(p.Player, n - 1);
            });
        }

        /// <summary>An item handle's tools, definition and state as they are now, failing when the item is no longer in the slot the
        /// script read it from.</summary>
        private (IToolsMatch Tools, ItemDef Def, ItemState State) ItemNow(LuaItem it, string what)
        {
            IToolsMatch tools = ToolsOf(what);
            byte kind = tools.ItemIn(it.Player, it.Slot, out ItemState state);
            // A handle remembers only the slot and the kind; if the kind there has changed, it is
            // stale and fails rather than act on another item. The same kind put back into the
            // slot still passes.
            if (kind != it.Item)
                throw new ScriptFail($"{what}: that {ShownName(match.Defs.Item(it.Item)?.Name ?? "item")} is no longer in slot {it.Slot + 1}: read p.held or p:item(slot) again", 0);
            return (tools, match.Defs.Item(kind), state);
        }

        private static string KindWord(ItemKind k) => k switch
        {
            ItemKind.Block => "block", ItemKind.Sword => "sword", ItemKind.Bow => "bow", ItemKind.Ammo => "ammo", ItemKind.Tool => "tool",
            ItemKind.Armour => "armour", ItemKind.Throw => "throw", ItemKind.Use => "use", ItemKind.Material => "material",
            ItemKind.Shield => "shield", ItemKind.Charm => "charm", _ => "food",
        };

        /// <summary>One of an item's state's values as the script reads it: a flag as a boolean, a text as its key's shown name (nil when
        /// out of range), and a number as a number.</summary>
        private LuaValue PropValue(ItemDef def, ItemState state, int i)
        {
            double raw = ItemState.Prop(state, def, i);
            return def.Props[i].Kind switch
            {
                PropKind.Flag => (LuaValue)(raw != 0),
                PropKind.Text => (int)raw is int w && w >= 0 && w < match.Defs.Texts.Count ? ShownName(match.Defs.Texts[w].Key) : LuaValue.Nil,
                _ => raw,
            };
        }

        /// <summary>An item's words beyond reading through it, lifted once when one is asked: <c>s:mend(n)</c> gives back <c>n</c> of its
        /// <c>uses</c>--whole, and <c>item:mend()</c> mends it whole-- and <c>s.uses_left</c> sets the rest itself, clamped by the
        /// definition the item was read against.</summary>
        private void ItemLanguage()
        {
            // This runs once per game; later calls find the tables already set up.
            if (itemLanguage)
                return;
            itemLanguage = true;
            LuaFunction mend = new("mend", (ctx, _) =>
            {
                // Only a colon call passes the item as the first argument, so a dot call lands
                // here and fails with a hint.
                LuaItem it = ctx.HasArgument(0) && ctx.GetArgument(0).TryRead<LuaItem>(out LuaItem t)
                    ? t
                    : throw new ScriptFail("mend is an item's: call it with a colon, p.held:mend(50)", 0);
                (IToolsMatch tools, ItemDef def, ItemState state) = ItemNow(it, "item:mend");
                LuaValue givenLuaValue = ctx.HasArgument(1) ? ctx.GetArgument(1) : LuaValue.Nil;
                if (!Fields.Whole(givenLuaValue, out int given) || given < 0)
                    throw new ScriptFail("item:mend(n) takes back n of its uses spent, like p.held:mend(50); item:mend() mends it whole", 0);
                // With no argument Whole has already passed, and a missing count means mend it
                // whole: the largest int, clamped below.
                if (givenLuaValue.Type == LuaValueType.Nil)
                    given = Int32.MaxValue;
                // An item that never wears mends nothing and reports 0, and its state is left as
                // it was.
                if (def.Uses <= 0)
                    return new ValueTask<int>(ctx.Return((LuaValue)0));
                int before = state?.Used ?? 0;
                // The subtraction is done in long so that before minus Int32.MaxValue cannot
                // overflow; the result is held at 0 or above. For example, 30 used with 50 given
                // leaves 0 used and returns 30.
                int now = (int)Math.Max(0, (long)before - given);
                Engine("item:mend", () => tools.SetItemState(it.Player, it.Slot, it.Item, ItemState.WithUsed(state, def, now)));
                return new ValueTask<int>(ctx.Return((LuaValue)(double)(before - now)));
            });
            itemMeta["__index"] = new LuaFunction("item", (ctx, ct) =>
            {
                LuaItem it = ctx.GetArgument<LuaItem>(0);
                var word = ctx.GetArgument(1);
                string s = word.Type == LuaValueType.String ? word.Read<string>() : Fields.Show(word);
                // mend is returned before the slot check, so looking up the method itself never
                // fails on a stale handle.
                if (s == "mend")
                    return new ValueTask<int>(ctx.Return((LuaValue)mend));
                (_, ItemDef def, ItemState state) = ItemNow(it, "item." + s);
                switch (s)
                {
                    case "kind": return new ValueTask<int>(ctx.Return((LuaValue)KindWord(def.Kind)));
                    case "name": return new ValueTask<int>(ctx.Return((LuaValue)ShownName(def.Name)));
                    case "slot": return new ValueTask<int>(ctx.Return((LuaValue)(double)(it.Slot + 1)));
                    case "uses": return new ValueTask<int>(ctx.Return((LuaValue)(double)def.Uses));
                    // A tool that never wears has no uses_left and reads it as nil, not 0.
                    case "uses_left": return new ValueTask<int>(def.Uses <= 0
                        ? ctx.Return(LuaValue.Nil)
                        : ctx.Return((LuaValue)(double)ItemState.Left(state, def)));
                    case "worn_out": return new ValueTask<int>(ctx.Return((LuaValue)ItemState.WornOut(state, def)));
                    case "props": return new ValueTask<int>(ctx.Return(new LuaValue(new LuaItemProps
                        { Metatable = propsMeta, Of = it })));
                    default: throw new ScriptFail($"an item has no '{s}'{Words.Suggest(s, ItemReads)}. An item has {Words.List(ItemReads)}, and item:mend(n)", 0);
                }
            });
            itemMeta["__newindex"] = new LuaFunction("item=", (ctx, _) =>
            {
                LuaItem it = ctx.GetArgument<LuaItem>(0);
                var word = ctx.GetArgument(1);
                string s = word.Type == LuaValueType.String ? word.Read<string>() : Fields.Show(word);
                if (s != "uses_left")
                    throw new ScriptFail("an item's " + s + " cannot be set: its uses_left can (s.uses_left = 10), and its values through s.props (s.props.kills = 3)", 0);
                (IToolsMatch tools, ItemDef def, ItemState state) = ItemNow(it, "item.uses_left");
                if (def.Uses <= 0)
                    throw new ScriptFail(ShownName(def.Name) + " never wears (it says no uses), so it has no uses_left to set", 0);
                // uses_left is kept as uses spent: with uses 100, setting uses_left to 10 stores
                // 90 used.
                if (!Fields.Whole(ctx.GetArgument(2), out int left) || left < 0 || left > def.Uses)
                    throw new ScriptFail($"item.uses_left is a whole number from 0 to its uses ({def.Uses}), not {Fields.Show(ctx.GetArgument(2))}", 0);
                Engine("item.uses_left", () => tools.SetItemState(it.Player, it.Slot, it.Item, ItemState.WithUsed(state, def, def.Uses - left)));
                return new ValueTask<int>(ctx.Return());
            });
            itemMeta["__metatable"] = "locked";

            // ---- p.held.props: one of the item's values by its name, and assigning one by it: a flag with a bool, a text with its key, a number within a billion ----
            propsMeta["__index"] = new LuaFunction("props", (ctx, ct) =>
            {
                LuaItemProps pr = ctx.GetArgument<LuaItemProps>(0);
                var what = ctx.GetArgument(1);
                string word = what.Type == LuaValueType.String ? what.Read<string>() : Fields.Show(what);
                (_, ItemDef def, ItemState state) = ItemNow(pr.Of, $"props.{word}");
                int index = Array.FindIndex(def.Props, p => p.Name == word);
                if (index < 0)
                    throw new ScriptFail(PropsSay(def, word), 0);
                return new ValueTask<int>(ctx.Return(PropValue(def, state, index)));
            });
            propsMeta["__newindex"] = new LuaFunction("props=", (ctx, _) =>
            {
                LuaItemProps pr = ctx.GetArgument<LuaItemProps>(0);
                var what = ctx.GetArgument(1);
                string word = what.Type == LuaValueType.String ? what.Read<string>() : Fields.Show(what);
                (IToolsMatch tools, ItemDef def, ItemState state) = ItemNow(pr.Of, $"props.{word}");
                int index = Array.FindIndex(def.Props, p => p.Name == word);
                if (index < 0)
                    throw new ScriptFail(PropsSay(def, word), 0);
                LuaValue v = ctx.GetArgument(2);
                double value;
                switch (def.Props[index].Kind)
                {
                    case PropKind.Flag:
                        if (v.Type != LuaValueType.Boolean)
                            throw new ScriptFail($"props.{word} is true or false, not {Fields.Show(v)}", 0);
                        value = v.Read<bool>() ? 1 : 0;
                        break;
                    case PropKind.Text:
                        string key = v.Type == LuaValueType.String ? v.Read<string>() : null;
                        // A text is checked against the level's texts by its key and stored as its
                        // index; an unknown key or a value that is not a string gives -1 and
                        // fails.
                        int at = key is null ? -1 : match.Defs.TextIndex(OwnText(key));
                        if (at < 0)
                            throw new ScriptFail($"props.{word} is one of the level's texts by its key, "
                                + $"like s.props.{word} = \"dawnbringer\"; not {Fields.Show(v)}", 0);
                        value = at;
                        break;
                    default:
                        if (v.Type != LuaValueType.Number)
                            throw new ScriptFail($"props.{word} is a number, not {Fields.Show(v)}", 0);
                        value = v.Read<double>();
                        // NaN and infinities are turned away along with anything past a billion
                        // either way.
                        if (double.IsNaN(value) || double.IsInfinity(value) || Math.Abs(value) > 1e9)
                            throw new ScriptFail($"props.{word} is a number within a billion either way, not {Fields.Show(v)}", 0);
                        break;
                }
                Engine($"props.{word}", () => tools.SetItemState(pr.Of.Player, pr.Of.Slot, pr.Of.Item, ItemState.WithProp(state, def, index, value)));
                return new ValueTask<int>(ctx.Return());
            });
            propsMeta["__metatable"] = "locked";
        }

        /// <summary>Why an item has no value of that name: it carries none at all, or it carries others, which are named.</summary>
        private static string PropsSay(ItemDef def, string name)
        {
            string[] have = Array.ConvertAll(def.Props, p => p.Name);
            return have.Length == 0
                ? $"{def.Name} carries no values of its own: give its kind some, like props = {{ {(Words.IsId(name) ? name : "kills")} = 0 }}"
                : $"{def.Name} carries no value '{name}'{Words.Suggest(name, have)}; it carries {Words.List(have)}";
        }

        // ---- calling back in, where the match asks something of the level while it runs ----

        /// <summary>One of the level's global functions, called by name with a bound player: what it returns, shown as text, or the error
        /// it raised. A name that is not a function of the level, or a player the level was never bound for, is asked of nothing.</summary>
        public string CallFor(string function, IMatchPlayer player)
        {
            // An unknown function or a player that was never bound returns null without calling
            // anything.
            if (!(script.L.Environment.TryGetValue(function, out LuaValue h) && h.Type == LuaValueType.Function)
                || !players.TryGetValue(player, out LuaPlayer p))
                return null;
            LuaValue[] back = new LuaValue[1];
            // One slot keeps the first value the function returns; any further ones are dropped.
            var failed = script.CallKeeping(h.Read<LuaFunction>(), function, back, p.Value);
            if (failed is not null)
            {
                Report(failed);
                // The error goes to the report as well as back as text, so the caller sees it
                // without having to catch anything.
                return "error: " + failed;
            }
            return back[0].Type switch
            {
                LuaValueType.Nil => null,
                LuaValueType.String => back[0].Read<string>(),
                LuaValueType.Number => Fields.Show(back[0].Read<double>()),
                LuaValueType.Boolean => back[0].Read<bool>() ? "true" : "false",
                _ => back[0].TypeToString(),
            };
        }

        // ---- values that cross the language into handlers ----

        private string OwnText(string key) => key;

        // ---- trees: the kinds a level may grow, each its own shape, named in trees = { } ----

        private void ReadTrees(LuaTable t, int line)
        {
            Fields trees = Top(t, "trees", line);
            foreach (string tree in Keys(trees, "tree"))
            {
                if (!Words.IsId(tree))
                    throw trees.Fail($"trees: \"{tree}\" must be a short name of small letters, digits and _, like oak", tree);
                // The limit is checked before each tree is added, so the 1024th is accepted and
                // the 1025th fails.
                if (Declared.Trees.Count >= 1024)
                    throw trees.Fail("trees: a level has at most 1024 kinds of tree", tree);
                Fields e = Entry(trees, tree, "kind of tree", TreeFields);
                string where = "trees." + tree;
                var d = new TreeDecl { Name = tree, Line = trees.Line(tree) };
                d.Trunk = e.Text("trunk", null, "trunk = \"log\" (the block of its trunk and branches)");
                d.Leaves = e.Text("leaves", null, "leaves = \"leaves\" (the block of its crown)");
                (d.HeightMin, d.HeightMax) = Range(e, "height", 5, 9, 2, 48, where,
                    "height = { 5, 11 } (how tall each is, ground to the top of its crown: each tree between the two)");
                (d.WidthMin, d.WidthMax) = Range(e, "width", 4, 6, 1, 21, where,
                    "width = { 4, 8 } (how wide its crown is)");
                (d.BranchesMin, d.BranchesMax) = Range(e, "branches", 0, 0, 0, 8, where,
                    "branches = { 2, 5 } (how many branches, each with a tuft of leaves)");
                d.Crown = e.Text("crown", "round", null);
                d.Gaps = e.Number("gaps", 0, 0, 0.6);
                d.Lean = e.Number("lean", 0, 0, 0.5);
                // thick is 1 or 2 only, so it adds at most one block to the reach below.
                d.Thick = e.Whole("thick", 1, 1, 2);
                d.Varies = e.Number("varies", 0, 0, 1);
                LuaValue shades = e["shades"];
                if (shades.Type == LuaValueType.Table)
                {
                    LuaTable list = shades.Read<LuaTable>();
                    List<string> names = new();
                    // Only the array part, 1 to ArrayLength, is read; named keys in the table are
                    // ignored.
                    for (int i = 1; i <= list.ArrayLength; i++)
                    {
                        LuaValue b = list[i];
                        if (b.Type != LuaValueType.String)
                            throw e.Fail($"{where}.shades is a list of blocks of leaves, like shades = {{ \"leaves_light\", \"leaves_dark\" }}", "shades");
                        names.Add(b.Read<string>());
                    }
                    // The count is checked only after every entry is read, so a wrong type fails
                    // before an overlong list does.
                    if (names.Count > 8)
                        throw e.Fail($"{where}.shades: at most 8 blocks", "shades");
                    d.Shades = names.ToArray();
                }
                else if (shades.Type != LuaValueType.Nil)
                    throw e.Fail($"{where}.shades is a list of blocks of leaves, like shades = {{ \"leaves_light\", \"leaves_dark\" }}", "shades");
                // A crown is one of the named shapes, or a formula that parses.
                if (Array.IndexOf(TreeKind.CrownShapeNames, d.Crown) < 0)
                {
                    // Any crown outside the named shapes has to parse as a formula, tried here
                    // once against the largest side, so a bad formula fails when it is declared
                    // and not while trees grow.
                    var tested = TerrainFormula.Parse(d.Crown, 1, MostSide, MostSide, out string why, TreeKind.CrownNames);
                    if (tested is null)
                        throw e.Fail($"{where}.crown \"{d.Crown}\" is not a crown's shape ({Words.List(TreeKind.CrownShapeNames)}) nor a formula: {why}. A crown's formula is above nought inside it, with x and z across from its middle, y up from it, w its width and h its height, like \"1 - (x*x + z*z)/(w*w/4) - y*y/(h*h/4)\"", "crown");
                }
                // How far a tree reaches from its root --its crown's half width, its lean, its branches' tufts and its thickness together-- is held to a limit.
                int reach = (d.WidthMax + 1) / 2 + (int)Math.Ceiling(d.Lean * d.HeightMax) + 2 + (d.Thick - 1);
                if (reach > 16)
                    throw e.Fail($"{where} reaches too far from its root: its crown's half width, how far it leans at its top and its branches' tufts together must be at most 16 blocks (narrower, or leaning less)", "width");
                Declared.Trees.Add(d);
            }
        }

        /// <summary>A height or a spread, read as the pair: absent is the pair given, one number is a pair of itself, and two let one
        /// kind vary --a width to its spread, a height to its summits--, the pair least first, each from the floor to the ceiling.</summary>
        private static (int Low, int High) Range(Fields e, string field, int fallbackLow, int fallbackHigh, int least, int most, string where, string example)
        {
            LuaValue v = e[field];
            if (v.Type == LuaValueType.Nil)
                return (fallbackLow, fallbackHigh);
            if (v.Type == LuaValueType.Number)
            {
                double n = v.Read<double>();
                // A number has to be whole and within the floor and the ceiling; 5 reads as the
                // pair (5, 5).
                if (n != Math.Floor(n) || n < least || n > most)
                    throw e.Fail($"{where}.{field} is a whole number from {least} to {most}, like {example}; not {Fields.Show(v)}", field);
                return ((int)n, (int)n);
            }
            if (v.Type == LuaValueType.Table)
            {
                LuaTable pair = v.Read<LuaTable>();
                LuaValue lo = pair[1.0], hi = pair[2.0];
                // A pair needs exactly two numbers in the array part; anything else falls through
                // to the general failure below.
                if (lo.Type == LuaValueType.Number && hi.Type == LuaValueType.Number && pair.ArrayLength == 2)
                {
                    double a = lo.Read<double>(), b = hi.Read<double>();
                    // The low value is checked against the floor and the high one against the
                    // ceiling, and together with a <= b that keeps both inside the range.
                    if (a == Math.Floor(a) && b == Math.Floor(b) && a >= least && b <= most && a <= b)
                        return ((int)a, (int)b);
                    throw e.Fail($"{where}.{field} = {{ {a}, {b} }}: the least first, then the most, whole numbers from {least} to {most}, like {example}", field);
                }
            }
            throw e.Fail($"{where}.{field} is one number or two, like {example}; not {Fields.Show(v)}", field);
        }

        /// <summary>A tree's own blocks, and its shades, said at the declaration: each must be a kind of block --the level's own or a
        /// built-in--, and not a plant or an object with a shape of its own: a tree is grown of whole blocks.</summary>
        private void CheckTrees()
        {
            var names = Declared.Blocks.ConvertAll(b => b.Name);
            names.AddRange(BuiltInNames);
            foreach (TreeDecl d in Declared.Trees)
                foreach ((string block, string role) in ShadesToo(d))
                    if (!names.Contains(block))
                        throw new ScriptFail($"trees.{d.Name}.{role}: \"{block}\" is not a kind of block{Words.Suggest(block, names)}; declare it in blocks, like log = {{ look = \"log\" }}", d.Line);
                    else if (Declared.Blocks.Find(b => b.Name == block) is { } decl
                        && (decl.Shape == BlockShape.Plant || decl.OwnShape is not null))
                        throw new ScriptFail($"trees.{d.Name}.{role}: \"{block}\" is {(decl.Shape == BlockShape.Plant ? "a plant" : "an object with a shape of its own")}: a tree is grown of whole blocks", d.Line);
        }

        /// <summary>A tree's own blocks, with the role each plays: its trunk, its leaves and each of its shades.</summary>
        private static List<(string Block, string Role)> ShadesToo(TreeDecl d)
        {
            List<(string Block, string Role)> named = new() { (d.Trunk, "trunk"), (d.Leaves, "leaves") };
            // roles and named are the same list, so the shades added below are returned too.
            List<(string Block, string Role)> roles = named;
            if (d.Shades is not null)
                foreach (string s in d.Shades)
                    named.Add((s, "shades"));
            return roles;
        }
    }
}
