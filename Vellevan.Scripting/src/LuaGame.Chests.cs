/*
 * Reads a level's Lua declarations for blocks that hold items, the flags on what they keep and on
 * station fuel, the values a block remembers, the looks and effects of block states, and fuel burn
 * times. It also checks them against each other and copies them into the game's definitions.
 * During a match it answers the match's open, put and take questions by calling the script's
 * handlers, and tells the script what stations made. It gives scripts world.holding, world.put,
 * world.take and world.memory. Each entry from the match stores the match in the shared match
 * field before any script code runs, and blockMemories caches one proxy table per cell.
 */
using System.IO.Compression;
using Lua;
using Lua.Runtime;
using Lua.Standard;
using Vellevan.Api;
using Vellevan.Core;

namespace Vellevan.Scripting;

public sealed partial class LuaGame : Mod, ISiteMaker, ISiteRules
{
    public string? ClientSummary { get; private set; }
    public string? ClientNote { get; private set; }
    /// <summary>
    /// True once client text has been set; the two summary properties above are only written from
    /// inside this class.
    /// </summary>
    public bool HasClient => clientText != null;
    /// <summary>
    /// The client word for a control's name; null for a name it does not know.
    /// </summary>
    public static string? ClientWordFor(string? name) =>
        name != null && ClientWords.TryGetValue(name, out var w) ? w : null;

    // ---- chests and worktables: beyond bare blocks ----

    /// <summary>
    /// Read what a block holds (and what it keeps), adding it to the block that was just declared.
    /// </summary>
    private void ReadChest(Fields b, string name, BlockDecl made)
    {
        // The path used in every error below, so a message names the exact declaration, like
        // blocks.oven.holds.
        string where = "blocks." + name;
        var held = b["holds"];
        if (held.Type != LuaValueType.Nil)
        {
            // a liquid or a plant holds nothing: only a block one can stand by and open does.
            if (made.Shape == BlockShape.Liquid || made.Shape == BlockShape.Plant)
                throw b.Fail($"{where} is a {(made.Shape == BlockShape.Liquid ? "liquid" : "plant")}, " +
                    "which holds nothing: give holds to a block one can stand by and open, like a chest", "holds");
            made.Holds = new List<HoldPart>();
            made.HoldsLine = b.Line("holds");
            // A bare number gives one unnamed part of that many plain slots; a table gives named
            // parts like input, fuel and output.
            if (held.Type == LuaValueType.Number)
            {
                if (!Fields.Whole(held, out int n) || n < 1 || n > 54)
                    throw b.Fail($"{where}.holds is how many slots it has, a whole number " +
                        $"from 1 to 54 (its screen's size), not {Fields.Show(held)}; " +
                        "like " + ChestHoldsExample, "holds");
                made.Holds.Add(new HoldPart { Size = n });
            }
            else if (held.Type == LuaValueType.Table)
            {
                // A nested reader over the holds table keeps the call and its line, so errors
                // inside it point at holds and not at the whole block.
                var holds = new Fields(this, held.Read<LuaTable>(), where + ".holds", b.Call, b.CallLine, b.PathTo("holds"));
                var names = Keys(holds, "part");
                if (names.Count == 0)
                    throw b.Fail($"{where}.holds names no slots: holds = 27 (a chest's slots), " +
                        "or holds = { input = 1, fuel = 1, output = 1 } " +
                        "(an oven's)", "holds");
                // a station's own parts first, in their order; any other names after them, by name.
                names.Sort((x, y) =>
                {
                    // IndexOf gives -1 for a name that is not a station part.
                    int xa = Array.IndexOf(StationParts, x), ya = Array.IndexOf(StationParts, y);
                    // Fewer than two unlisted names reach this branch. An unlisted name is scored
                    // 99 so it sorts after every listed one. For example, a listed name at index 2
                    // compared with "spare" gives 2 against 99, so the listed name comes first.
                    // Two unlisted names fall through to ordinal order.
                    if (xa >= 0 || ya >= 0)
                    {
                        int fx = xa < 0 ? 99 : xa, fy = ya < 0 ? 99 : ya;
                        return fx.CompareTo(fy);
                    }
                    return string.CompareOrdinal(x, y);
                });
                int total = 0;
                foreach (var part in names)
                {
                    if (!Words.IsId(part))
                        throw holds.Fail($"{where}.holds: \"{part}\" must be a name of small letters, " +
                            "digits and _, like input", part);
                    var size = holds[part];
                    if (!Fields.Whole(size, out int n) || n < 1 || n > 54)
                        throw holds.Fail($"{where}.holds.{part} is how many slots that part has, " +
                            $"a whole number from 1 to 54, not {Fields.Show(size)}; " +
                            "like " + ChestHoldsExample, part);
                    // Each part passes the 1 to 54 check alone, so the sum is checked after the
                    // loop. For example, input 27, fuel 27 and output 1 each pass, but together
                    // they make 55, which is rejected.
                    total += n;
                    made.Holds.Add(new HoldPart { Name = part, Size = n });
                }
                if (total > 54)
                    throw b.Fail($"{where}.holds has {total} slots in all; a block holds at most " +
                        "54 (its screen's size: six rows of nine). What all blocks hold " +
                        "together is bounded by the world's save, not by a count", "holds");
            }
            else
            {
                throw b.Fail($"{where}.holds says what it holds: {ChestHoldsExample}; " +
                    $"not {Fields.Show(held)}", "holds");
            }
        }
        // This runs after holds has been read, so Holds is already set when the block declares
        // what it holds.
        if (b.Has("keeps"))
        {
            if (made.Holds == null)
                throw b.Fail(where + ".keeps is for a block that holds things (a chest carried full in the " +
                    "hand): give it " + ChestHoldsExample + " first", "keeps");
            // If keeps is not said, KeepsContents keeps whatever value it had; if it is said, the
            // flag defaults to false.
            made.KeepsContents = b.Flag("keeps", false);
        }
        if (b.Has("station_fuel"))
        {
            // The flag defaults to true. StationFuelSaid and the line are recorded so CheckChests
            // can reject station_fuel on a block at which no recipe is made alone.
            made.StationFuel = b.Flag("station_fuel", true);
            made.StationFuelSaid = true;
            made.StationFuelLine = b.Line("station_fuel");
        }
        // what it remembers, and how each starts
        ReadBlockRemembers(b, where, made);
    }

    private void ReadBlockRemembers(Fields b, string where, BlockDecl made)
    {
        // A block with no remembers field leaves made.Remembers null, and UsesChests and
        // CheckChests test for that null.
        if (!b.Has("remembers")) return;
        var remembers = new Fields(this, b.Table("remembers", BlockRemembersExample),
            where + ".remembers", b.Call, b.CallLine, b.PathTo("remembers"));
        var names = Keys(remembers, "remembered name");
        if (names.Count == 0)
            throw remembers.Fail(where + ".remembers names at least one thing, like " + BlockRemembersExample);
        var list = new List<MemoryName>();
        foreach (var name in names)
        {
            if (!Words.IsId(name))
                throw remembers.Fail(where + ".remembers: \"" + name + "\" must be a name of small letters, " +
                    "digits and _, starting with a letter, like owner or locked", name);
            var starts = remembers[name];
            MemoryValue value;
            if (starts.Type == LuaValueType.Number)
            {
                double nn = starts.Read<double>();
                // NaN fails the first test. Both infinities fail the Abs bound, so only finite
                // numbers within a billion either way are kept.
                if (double.IsNaN(nn) || Math.Abs(nn) > 1_000_000_000.0)
                    throw remembers.Fail($"{where}.remembers.{name}: a remembered number is from " +
                        $"{-1_000_000_000} to 1000000000, not {Fields.Show(starts)}", name);
                value = MemoryValue.Number(nn);
            }
            else if (starts.Type == LuaValueType.Boolean) value = MemoryValue.Yes(starts.Read<bool>());
            // "player" remembers a player, kept by who they are; it starts as nobody.
            else if (starts.Type == LuaValueType.String && starts.Read<string>() == PlayerWord)
                value = MemoryValue.Nobody;
            else if (starts.Type == LuaValueType.String) value = MemoryValue.Named(starts.Read<string>());
            else throw remembers.Fail($"{where}.remembers.{name} starts as a number, true or " +
                $"false, \"player\" (a player, kept by who they are), or one of the level's names in " +
                $"quotes, like {BlockRemembersExample}; not {Fields.Show(starts)}", name);
            // Every remembered name keeps its own line, so a later error about its starting word
            // points at it.
            list.Add(new MemoryName { Name = name, Start = value, Line = remembers.Line(name) });
        }
        made.Remembers = list;
    }

    /// <summary>
    /// Read what a state of a block looks like and what it shows, adding it to the state that was
    /// just read.
    /// </summary>
    private void ReadStateLook(Fields s, string where, StateDecl decl)
    {
        // The four keys are read in this fixed order. Each one that is present is checked and then
        // stored in the matching field of the state.
        foreach (var key in new[] { "look", "top", "side", "bottom" })
        {
            if (!s.Has(key)) continue;
            var name = s.Text(key);
            // With a folder of pictures, the named files must exist. Without one, only the shape
            // of the name is checked.
            if (Folder != null)
            {
                if (key == "look")
                {
                    if (!Pictures.IsName(name))
                        throw s.Fail(where + ".look: \"" + name + "\" cannot be a picture's name: " +
                            "small letters, digits and _, starting with a letter, like oven_lit", key);
                    // A throwaway definition with only this look lets Pictures.Missing list every
                    // file that the look needs. The first file missing from the folder raises the
                    // error.
                    var look = new BlockDef { Look = name };
                    foreach (var missing in Pictures.Missing(look, Folder.Has))
                        throw s.Fail($"{where}.look: this level has no picture \"{missing}\" (the file " +
                            $"textures/{missing}.png){Words.Suggest(missing, Folder.Pictures)}." +
                            $"{PictureHelp()}", key);
                }
                else NeedPicture(s, where + "." + key, key, name);
            }
            else if (!Pictures.IsName(name))
                throw s.Fail($"{where}.{key}: \"{name}\" cannot be a picture's name: small letters, " +
                    "digits and _, starting with a letter, like oven_lit", key);
            switch (key)
            {
                case "look": decl.Look = name; break;
                case "top": decl.Top = name; break;
                case "side": decl.Side = name; break;
                // Only bottom reaches the default branch.
                default: decl.Bottom = name; break;
            }
        }
        var ef = s["effect"];
        // Writing false stores "-", which means no effect in this state. CheckChests skips "-"
        // when it looks up effects, and any other string is checked there against the declared
        // effects.
        if (ef.Type == LuaValueType.Boolean && ef.Read<bool>() == false)
            decl.Effect = "-";
        else if (ef.Type == LuaValueType.String) decl.Effect = ef.Read<string>();
        else if (ef.Type != LuaValueType.Nil)
            throw s.Fail(where + ".effect is the name of one of the level's effects it shows in this " +
                "state, like effect = \"oven_smoke\", or false: none in this state; not " + Fields.Show(ef), "effect");
    }

    private void ReadFuel(LuaTable t, int line)
    {
        var fuel = Top(t, "fuel", line);
        foreach (var name in Keys(fuel, "fuel"))
        {
            // Duplicates are caught against everything already added to Declared.Fuel, including
            // entries read earlier.
            if (Declared.Fuel.Exists(f => f.Item1 == name))
                throw fuel.Fail($"fuel: \"{name}\" is said twice", name);
            // a burn time is from a twentieth of a second to an hour.
            var secs = fuel.Number(name, 0, 0.05, 3600);
            // Each entry is stored as its name, seconds and line. CheckChests later checks that
            // the name is an item, and DefineChests turns the seconds into milliseconds.
            Declared.Fuel.Add((name, secs, fuel.Line(name)));
        }
    }

    /// <summary>
    /// Whether the level declares any fuel, stations, blocks that hold or remember things, or
    /// looks and effects of block states.
    /// </summary>
    private bool UsesChests() =>
        Declared.Fuel.Count > 0 || Declared.Recipes.Exists(r => r.Alone) ||
        Declared.Blocks.Exists(b => b.Holds != null || b.Remembers != null ||
            b.StationFuelSaid ||
            b.States.Exists(s => s.Look.Length > 0 || s.Top.Length > 0 || s.Side.Length > 0 ||
                s.Bottom.Length > 0 || s.Effect.Length > 0));

    /// <summary>
    /// The checks across declarations: a recipe made alone needs a block that holds input and
    /// output, fuel must be items, a state's effect must be declared, a remembered word must be
    /// one of the level's, and what the level's blocks remember together is bounded.
    /// </summary>
    private void CheckChests(Definitions defs)
    {
        // The line where recipes was declared, or 0; LineOf uses it to find the line of a recipe's
        // field.
        int at = declaredAt.TryGetValue("recipes", out var line) ? line : 0;
        foreach (var r in Declared.Recipes)
        {
            if (r.At == null)
            {
                // A recipe with no at may not be made alone, because only a block that holds
                // things can make a recipe by itself.
                if (r.Alone) throw new ScriptFail($"recipes.{r.Name}.alone: a recipe made alone is made by a " +
                    "block that holds things, which works on it by itself: give it at = \"oven\" (a block with " +
                    "holds = { input = 1, fuel = 1, output = 1 })", LineOf("recipes", at, r.Name, "alone"));
                continue;
            }
            // a recipe made alone needs a block that holds things; any other is made at a block
            // that holds nothing.
            var holder = Declared.Blocks.Find(b => b.Name == r.At);
            if (r.Alone)
            {
                if (holder?.Holds == null)
                    throw new ScriptFail($"recipes.{r.Name}.alone: \"{r.At}\" holds nothing, so it cannot " +
                        "work on its own: give the block what it holds, like blocks { " +
                        $"{r.At} = {{ ..., holds = {{ input = 1, fuel = 1, output = 1 }} }} }}",
                        LineOf("recipes", at, r.Name, "alone"));
                // One unnamed part means plain slots, which act as both input and output and so
                // pass. Named parts need both an input and an output; fuel alone is not enough.
                if (!(holder.Holds.Count == 1 && holder.Holds[0].Name.Length == 0) &&
                    (!holder.Holds.Exists(p => p.Name == "input") ||
                     !holder.Holds.Exists(p => p.Name == "output")))
                    throw new ScriptFail($"recipes.{r.Name}.alone: \"{r.At}\" holds no " +
                        $"{(holder.Holds.Exists(p => p.Name == "input") ? "output" : "input")} slots: " +
                        "a station works on what is in its input and puts what it makes in its " +
                        "output, like holds = { input = 1, fuel = 1, output = 1 } (plain slots, like " +
                        "holds = 9, are input and output both)", holder.HoldsLine);
                continue;
            }
            // A recipe that is not made alone cannot be made at a holding block, because using
            // that block opens its contents instead of the crafting screen.
            if (holder?.Holds != null)
                throw new ScriptFail($"recipes.{r.Name} is made at \"{r.At}\", a block that holds things: " +
                    "using it opens what it holds, not the crafting screen. Make it alone = true (the block " +
                    "makes it by itself), or make it at another block",
                    LineOf("recipes", at, r.Name, "at"));
        }
        foreach (var (item, _, fuelLine) in Declared.Fuel)
            if (!IsItemName(item)) throw new ScriptFail("fuel names " + NotAnItem(item), fuelLine);
        // Counts every remembered name of every kind across all blocks, not only the word-valued
        // ones.
        int words = 0;
        foreach (var b in Declared.Blocks)
        {
            string where = "blocks." + b.Name;
            // station_fuel is only allowed on a block at which at least one recipe is made alone.
            if (b.StationFuelSaid &&
                !Declared.Recipes.Exists(r => r.Alone && r.At == b.Name))
                throw new ScriptFail($"{where}.station_fuel is a station's (a block that makes a recipe alone " +
                    $"= true): nothing is made at {b.Name} alone. " +
                    $"Take station_fuel away", b.StationFuelLine);
            foreach (var st in b.States)
                if (st.Effect.Length > 0 && st.Effect != "-" &&
                    !Declared.Effects.Exists(e => e.Name == st.Effect))
                    throw new ScriptFail($"{where}.{st.Name}.effect \"{st.Effect}\" is not an effect the level " +
                        $"defines{Words.Suggest(st.Effect, Declared.Effects.ConvertAll(e => e.Name))}: " +
                        $"effects {{ {(Words.IsId(st.Effect) ? st.Effect : "smoke")} = {{ ... }} }}", st.Line);
            if (b.Remembers != null)
            {
                words += b.Remembers.Count;
                foreach (var name in b.Remembers)
                    if (name.Start.Kind == MemoryKind.Word && !levelWords.Contains(name.Start.Word))
                        throw new ScriptFail($"{where}.remembers.{name.Name} starts as " +
                            $"\"{name.Start.Word}\", which is none of the level's names" +
                            $"{Words.Suggest(name.Start.Word, levelWords)}. A remembered word is the " +
                            "name of an item, a block, a kit, a counter, a kind of animal, a team or a " +
                            "text's key (or \"none\"), and \"player\" keeps a player",
                            name.Line);
            }
        }
        if (words > 256)
            throw new ScriptFail($"the level's blocks remember {words} names together; a level's blocks " +
                "remember at most 256 (the bound is on them all, not on each block)", 0);
    }

    /// <summary>
    /// Attach the declared chests and fuel to the definitions.
    /// </summary>
    private void DefineChests(Definitions defs)
    {
        foreach (var b in Declared.Blocks)
        {
            var def = defs.Block(b.Name);
            // A missing definition or id 0 (air) gets nothing attached.
            if (def == null || def.Id == 0) continue; // unknown or air: no chest
            // Each part is copied into a new HoldPart rather than added as the declared object.
            if (b.Holds != null) foreach (var part in b.Holds)
                def.Holds.Add(new HoldPart { Name = part.Name, Size = part.Size });
            def.KeepsContents = b.KeepsContents;
            def.StationFuel = b.StationFuel;
            def.Remembers = b.Remembers;
        }
        foreach (var (itemName, seconds, _) in Declared.Fuel)
        {
            var item = defs.Item(itemName);
            // Seconds become whole milliseconds, so 1.5 s gives 1500 and 0.05 s gives 50. Names
            // with no item definition are skipped.
            if (item != null) defs.Fuel[item.Id] = (int)Math.Round(seconds * 1000);
        }
    }

    // ---- the match's questions, answered by the script (only for what it has an on. for) ----

    public override bool OpenAsked(IMatch m, IMatchPlayer player, Cell at)
    {
        // Stores the match so Chest, ShownName lookups and the world functions called from the
        // handler work on this match.
        match = m;
        return Asked("open", player, Where(at));
    }

    public override bool PutAsked(IMatch m, IMatchPlayer player, Cell at, byte item, int n)
    {
        match = m;
        // The item byte is turned into its script-facing name, and an unknown id passes an empty
        // name.
        return Asked("put", player, Where(at), ShownName(m.Defs.Item(item)?.Name ?? ""), n);
    }

    public override bool TakeAsked(IMatch m, IMatchPlayer player, Cell at, byte item, int n)
    {
        match = m;
        return Asked("take", player, Where(at), ShownName(m.Defs.Item(item)?.Name ?? ""), n);
    }

    /// <summary>
    /// Tells the match whether put and take need to be asked at all; a script with neither handler
    /// is never asked.
    /// </summary>
    public override bool HearsChests => handlers.ContainsKey("put") || handlers.ContainsKey("take");

    /// <summary>Tell the script a station made something (only if it asked; no answers to heed).</summary>
    public override void StationMade(IMatch m, Cell at, RecipeDef recipe, int count)
    {
        match = m;
        // Fire is used instead of Asked, so a return value from the handler has no effect.
        Fire("made", Where(at), ShownName(recipe.Name), count);
    }

    private bool Asked(string name, IMatchPlayer player, params LuaValue[] rest)
    {
        // With no handler, or a player the script does not know, the action goes ahead as if there
        // were no script.
        if (!handlers.TryGetValue(name, out LuaValue handler) || !players.TryGetValue(player, out LuaPlayer? lua))
            return true; // nobody asked: put, take and open themselves, as without a script
        var args = new LuaValue[rest.Length + 1];
        // The handler gets the player's Lua value first, followed by the place and any item and
        // count.
        args[0] = lua.Value;
        Array.Copy(rest, 0, args, 1, rest.Length);
        var result = new LuaValue[1];
        var late = script.CallKeeping(handler, "on." + name, result, args);
        // A failed handler call is reported and the action is refused.
        if (late != null) { Report(late); return false; }
        // Only an explicit false refuses. For example, a handler that returns nothing leaves nil
        // in result[0], which allows the action, and so does returning a number.
        return result[0].Type != LuaValueType.Boolean || result[0].Read<bool>(); // nothing said: yes
    }

    private IChestMatch Chest(string what) =>
        match as IChestMatch ?? throw new ScriptFail(what + ": this match keeps no blocks that hold things", 0);

    // ---- and what the script can do with them ----

    /// <summary>
    /// The world table's chest and memory functions.
    /// </summary>
    private void ChestCalls(Dictionary<string, LuaValue> world)
    {
        world["holding"] = Function("world.holding", ctx =>
        {
            InMatch("world.holding(place)");
            var at = CellArgument(ctx, 0, "world.holding", "world.holding(place) gives what the block there holds, like " +
                "world.holding(at): for an oven { input = { raw_iron = 3 }, fuel = { coal = 1 }, output = {} }, for " +
                "a chest a table of names and counts, like { planks = 12, stick = 4 } (nil for a block that holds " +
                "nothing)");
            var held = Chest("world.holding").HeldIn(at);
            if (held == null) return LuaValue.Nil;
            // Plain slots come back with an empty part name, and then the result is one flat table
            // of names and counts. Otherwise there is one table per part.
            bool flat = held.Count > 0 && held[0].Item1.Length == 0;
            var t = new LuaTable();
            foreach (var (part, item, count) in held)
            {
                var row = t;
                if (!flat)
                {
                    // A part's table is created before empty slots are skipped, so an empty output
                    // still appears as output = {}.
                    if (!t[part].TryRead(out row!)) { row = new LuaTable(); t[part] = row; }
                }
                if (item == 0 || count <= 0) continue;
                string name = ShownName(match!.Defs.Item(item)?.Name ?? "")!;
                // Items whose shown name is empty are left out of the result.
                if (name.Length == 0) continue;
                var had = row[name];
                // Slots holding the same item are added together. For example, two slots of 12
                // planks give planks = 24.
                row[name] = (had.Type == LuaValueType.Number ? had.Read<double>() : 0) + count;
            }
            return t;
        });
        world["put"] = Function("world.put", ctx =>
        {
            InMatch("world.put(place, item, n)");
            var at = CellArgument(ctx, 0, "world.put", "world.put(place, item, n) puts n of an item into the block there and " +
                "gives how many went in, like world.put(at, \"bread\", 3); a fourth word names the part, like " +
                "world.put(at, \"coal\", 8, \"fuel\") (a station's input when not said)");
            string item = Item(ctx, "world.put");
            // Argument 2 is the count. If it is omitted or nil, HowMany gives 1.
            int n = HowMany(ctx, 2, "world.put", "world.put(place, item, n) puts n of an item into the block there and " +
                "gives how many went in, like world.put(at, \"bread\", 3); a fourth word names the part, like " +
                "world.put(at, \"coal\", 8, \"fuel\") (a station's input when not said)");
            string? part = PartArgument(ctx, 3, "world.put(place, item, n) puts n of an item into the block there and " +
                "gives how many went in, like world.put(at, \"bread\", 3); a fourth word names the part, like " +
                "world.put(at, \"coal\", 8, \"fuel\") (a station's input when not said)");
            int put = 0;
            // A null part is passed on as it is. The usage text says this means a station's input,
            // and the count that went in is returned to Lua.
            Engine("world.put", () => put = Chest("world.put").PutInto(at, match!.Defs.Item(item).Id, n, part!));
            return put;
        });
        world["take"] = Function("world.take", ctx =>
        {
            InMatch("world.take(place, item, n)");
            var at = CellArgument(ctx, 0, "world.take", "world.take(place, item, n) takes n of an item out of the block there " +
                "and gives how many came out, like world.take(at, \"iron\", 1); a fourth word names the part, like " +
                "world.take(at, \"iron\", 1, \"output\") (any of its slots when not said)");
            string item = Item(ctx, "world.take");
            int n = HowMany(ctx, 2, "world.take", "world.take(place, item, n) takes n of an item out of the block there " +
                "and gives how many came out, like world.take(at, \"iron\", 1); a fourth word names the part, like " +
                "world.take(at, \"iron\", 1, \"output\") (any of its slots when not said)");
            string? part = PartArgument(ctx, 3, "world.take(place, item, n) takes n of an item out of the block there " +
                "and gives how many came out, like world.take(at, \"iron\", 1); a fourth word names the part, like " +
                "world.take(at, \"iron\", 1, \"output\") (any of its slots when not said)");
            int took = 0;
            // The item name has already been checked by Item, and TakeOut returns how many
            // actually came out.
            Engine("world.take", () => took = Chest("world.take").TakeOut(at, match!.Defs.Item(item).Id, n, part!));
            return took;
        });
        world["memory"] = Function("world.memory", ctx =>
        {
            InMatch("world.memory(place)");
            var at = CellArgument(ctx, 0, "world.memory", "world.memory(place) is what the block there remembers, read and set " +
                "by name, like world.memory(at).owner = p (its kind says what it remembers: remembers = " +
                "{ owner = \"player\", locked = false })");
            Memory? store = null;
            // Reaches the block's memory once through Chest inside Engine before the proxy is
            // returned, so a match without chests fails at this call.
            Engine("world.memory", () => store = Chest("world.memory").BlockMemory(at));
            return BlockMemoryTable(at);
        });
    }

    private static int HowMany(LuaFunctionExecutionContext ctx, int i, string what, string how)
    {
        var given = ctx.HasArgument(i) ? ctx.GetArgument(i) : LuaValue.Nil;
        // An omitted or nil count means 1.
        if (given.Type == LuaValueType.Nil) return 1;
        if (!Fields.Whole(given, out int n) || n < 1 || n > 53946)
            throw new ScriptFail($"{what}: how many is a whole number from 1 to 53946, not " +
                Fields.Show(given) + ". " + how, 0);
        return n;
    }

    /// <summary>
    /// A chest's part argument: null when omitted or nil, else the name given in quotes.
    /// </summary>
    private static string? PartArgument(LuaFunctionExecutionContext ctx, int i, string how)
    {
        var given = ctx.HasArgument(i) ? ctx.GetArgument(i) : LuaValue.Nil;
        // An omitted argument and nil both give null, which means no part was named.
        if (given.Type == LuaValueType.Nil) return null;
        if (given.Type != LuaValueType.String)
            throw new ScriptFail("a part is named in quotes, like \"fuel\"; not " + Fields.Show(given) +
                ". " + how, 0);
        return given.Read<string>();
    }

    private LuaValue BlockMemoryTable(Cell cell)
    {
        // The same cell gets back the same table, so a script can hold on to it and compare it.
        if (blockMemories.TryGetValue(cell, out var cached)) return cached;
        // The cache is emptied all at once when it passes 1024 tables. For example, with 1025
        // cached tables the next new cell clears them all, and the cache then holds only that
        // cell's table.
        if (blockMemories.Count > 1024) blockMemories.Clear();
        var t = new LuaTable();
        // The table holds no values itself. Each read and each write goes through BlockRemembered
        // to the block's current Memory, so a cached table never gets out of date.
        t.Metatable = Locked((_, key) =>
        {
            var (store, i) = BlockRemembered(cell, key);
            return store[i].Kind == MemoryKind.Player
                ? PlayerRemembered(store[i])
                : ToLua(store[i]);
        }, (_, key, value) =>
        {
            var (store, i) = BlockRemembered(cell, key);
            var name = store.Names[i];
            // The setter is chosen by the kind the name was declared with, not by the value now
            // stored, so a remembered value can never change kind.
            store.Set(i, name.Start.Kind == MemoryKind.Player
                ? BlockPlayer(name, value)
                : BlockWord(name, value));
        });
        blockMemories[cell] = t;
        return t;
    }

    private (Memory store, int name) BlockRemembered(Cell cell, LuaValue key)
    {
        InMatch("world.memory");
        string name = key.Type == LuaValueType.String ? key.Read<string>() : Fields.Show(key);
        Memory? store = null;
        // The store is fetched again on every access, so a block that has been replaced or removed
        // gets its current memory, or the Chest error.
        Engine("world.memory(place)." + name, () => store = Chest("world.memory").BlockMemory(cell));
        int i = store!.IndexOf(name);
        if (i >= 0) return (store, i);
        var names = store.Names.ConvertAll(n => n.Name);
        // The block kind standing at the cell names the block in the error.
        string thing = match!.Defs.Block(match.Map.World.Get(cell)).Name;
        throw new ScriptFail($"world.memory(place).{name}: a {thing} remembers no '{name}'" +
            $"{Words.Suggest(name, names)}; it remembers {Words.List(names)}. A new name is declared " +
            "in its kind's remembers = { ... }", 0);
    }

    private MemoryValue BlockWord(MemoryName name, LuaValue value)
    {
        // Numbers and yes/no values are converted by FromLua. Only word-valued names are checked
        // here.
        if (name.Start.Kind != MemoryKind.Word)
            return FromLua(name, value, "world.memory(place)");
        if (value.Type != LuaValueType.String)
            throw new ScriptFail($"world.memory(place).{name.Name} is one of the level's names in quotes " +
                $"(it starts as \"{name.Start.Word}\"), not {Fields.Show(value)}: a remembered name " +
                "keeps the kind it starts with", 0);
        string word = value.Read<string>();
        // A new word must be one of the level's names, the same rule that CheckChests applies to a
        // starting word.
        if (!levelWords.Contains(word))
            throw new ScriptFail($"world.memory(place).{name.Name}: \"{word}\" is none of the " +
                $"level's names{Words.Suggest(word, levelWords)}. A remembered word is the name of " +
                "an item, a block, a kit, a counter, a kind of animal, a team or a text's key (or " +
                "\"none\"): never words of the game's own", 0);
        return MemoryValue.Named(word);
    }

    /// <summary>
    /// A remembered player: a player, or nil for nobody.
    /// </summary>
    private MemoryValue BlockPlayer(MemoryName name, LuaValue value)
    {
        // Assigning nil clears the remembered player to nobody.
        if (value.Type == LuaValueType.Nil) return MemoryValue.Nobody;
        if (value.TryRead<LuaPlayer>(out var lp))
        {
            // A live player is stored by KeyOf and their name, but only while they are still in
            // this match's players.
            if (!players.ContainsKey(lp.Player))
                throw new ScriptFail($"world.memory(place).{name.Name} = p: that player is no longer in the match", 0);
            return MemoryValue.OfPlayer(KeyOf(lp.Player), lp.Player.Name);
        }
        // A player who has left keeps the key and name their away value already carries, so it can
        // be stored again.
        if (value.TryRead<LuaAway>(out var away)) return MemoryValue.OfPlayer(away.Key, away.Name);
        throw new ScriptFail($"world.memory(place).{name.Name} is a player (its kind remembers it as \"player\"): " +
            "set it to a player, like world.memory(at)." + name.Name + " = p, or nil for nobody; not " +
            Fields.Show(value), 0);
    }
}
