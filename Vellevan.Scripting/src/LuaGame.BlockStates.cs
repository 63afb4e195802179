/*
 * Reads a block's states, reactions and the signals it hears from its script table into
 * declarations, checks the names they use across every declared block, and turns them into the
 * block definitions the game runs on, resolving names to shape ids and state indexes. It also
 * builds recipe definitions from declared recipes, keeps a site's blasts inside the site, and
 * refuses names a site's file does not remember.
 */
using Lua;
using Vellevan.Api;
using Vellevan.Core;

namespace Vellevan.Scripting;

public sealed partial class LuaGame : Mod, ISiteMaker, ISiteRules
{
    /// <summary>A block's states (states = { "shut", "open" }, each one's own fields under its name), what using it or
    /// stepping on it does (used, stepped), and the signals it hears (hears = { { signal = "power", on = "open" } }).</summary>
    void ReadStates(Fields f, string name, BlockDecl block)
    {
        string where = "blocks." + name;
        var states = f.Table("states");
        if (states != null)
        {
            // The states table is read as a list whose entries are names; each state's own fields
            // sit beside it in the block's table, under that name.
            var names = new Fields(this, states, where + ".states", f.Call, f.CallLine, f.PathTo("states"), "", new string[0], true);
            // Fewer than two states leaves a block nothing to turn between; the upper bound is
            // MostStates.
            if (names.List.Count < 2 || names.List.Count > MostStates)
                throw f.Fail($"{where}.states names 2 to {MostStates} states, like states = {{ \"shut\", \"open\" }}", "states");
            for (int i = 0; i < names.List.Count; i++)
            {
                string state = names.List[i].Type == LuaValueType.String ? names.List[i].Read<string>() : null;
                // A state name may not equal a block field, because a state's fields are read from
                // the block's own table under its name and would clash with that field.
                if (state == null || !Words.IsId(state) || Array.IndexOf(BlockFields, state) >= 0)
                    throw names.Fail($"{where}.states: a state is a name of small letters, digits and _ that is no field of a block, like \"open\"; not {Fields.Show(names.List[i])}", i + 1);
                // Duplicates are refused, so each name stands for exactly one state.
                if (block.States.Exists(s => s.Name == state)) throw names.Fail($"{where}.states names \"{state}\" twice", i + 1);
                var decl = new StateDecl { Name = state, Line = names.Line(i + 1) };
                if (f.Has(state))
                {
                    var s = Entry(f, state, "state", StateFields);
                    string at = where + "." + state;
                    decl.Shape = s.Text("shape");
                    // solid is set only when the state names it, so a state that says nothing
                    // keeps the declaration's default rather than turning solid off.
                    decl.Light = s.Whole("light", -1, 0, 15);
                    if (s.Has("solid")) decl.Solid = s.Flag("solid") ? 1 : 0;
                    decl.LightColour = ReadLightColour(s, at);
                    decl.Look = s.Text("look", ""); decl.Top = s.Text("top", ""); decl.Side = s.Text("side", ""); decl.Bottom = s.Text("bottom", "");
                    decl.Effect = s.Text("effect", "");
                    if (s.Table("sends") is { } sends)
                    {
                        var by = new Fields(this, sends, at + ".sends", f.Call, f.CallLine, s.PathTo("sends"), "What a state sends");
                        foreach (string conduit in Keys(by, "signal")) decl.Sends.Add((conduit, by.Whole(conduit, 1, 1, 15)));
                    }
                }
                // A state is added even when it has no fields of its own, in the order listed;
                // DefineStates keeps that order when it builds the states that names are later
                // looked up in.
                block.States.Add(decl);
            }
        }
        // Each reaction is optional; its to defaults to "next", the state after the current one,
        // and back_after is seconds from 0 to 600.
        foreach (string r in ReactionNames)
        {
            if (!f.Has(r)) continue;
            var rf = Entry(f, r, "reaction", ReactionFields);
            var reaction = new ReactionDecl { To = rf.Text("to", "next"), Sound = rf.Text("sound", ""), Effect = rf.Text("effect", ""),
                BackAfter = rf.Number("back_after", 0, 0, 600), Line = f.Line(r) };
            // "used" fills Used, and any other reaction name fills Stepped.
            if (r == "used") block.Used = reaction; else block.Stepped = reaction;
        }
        if (f.Table("hears") is { } hears)
        {
            var all = new Fields(this, hears, where + ".hears", f.Call, f.CallLine, f.PathTo("hears"), "", new string[0], true);
            if (all.List.Count > MostSignals) throw f.Fail($"{where}.hears names at most {MostSignals} signals", "hears");
            for (int i = 0; i < all.List.Count; i++)
            {
                if (all.List[i].Type != LuaValueType.Table)
                    throw all.Fail($"{where}.hears lists what it hears, like {{ signal = \"power\", on = \"open\", off = \"shut\" }}; not {Fields.Show(all.List[i])}", i + 1);
                // Each entry takes only signal, on, off and at_least; at_least is 1 to 15, and on
                // and off are state names left unchecked until CheckStates.
                var h = new Fields(this, all.List[i].Read<LuaTable>(), $"{where}.hears[{i + 1}]", f.Call, f.CallLine, all.PathTo(i + 1), "A signal heard", new[] { "signal", "on", "off", "at_least" });
                block.Hears.Add(new HearDecl { Signal = h.Text("signal", null, "signal = \"power\""), On = h.Text("on"), Off = h.Text("off"), AtLeast = h.Whole("at_least", 1, 1, 15), Line = all.Line(i + 1) });
            }
        }
    }

    /// <summary>What a block's states, reactions and hearing name: its own states, and shapes the level has.</summary>
    void CheckStates()
    {
        // Raises a ScriptFail at the first name that does not resolve, block by block in declared
        // order.
        foreach (var b in Declared.Blocks)
        {
            string where = "blocks." + b.Name;
            var names = b.States.ConvertAll(s => s.Name);
            // A block that reacts or hears but has no states fails at the line of its used
            // reaction, else its stepped one, else its first hearing.
            if (names.Count == 0 && (b.Used != null || b.Stepped != null || b.Hears.Count > 0))
                throw new ScriptFail($"{where} has no states to turn to: give it states = {{ \"shut\", \"open\" }}", b.Used?.Line ?? b.Stepped?.Line ?? b.Hears[0].Line);
            foreach (var s in b.States)
                if (s.Shape != null && ShapeNamed(s.Shape) == null)
                    throw new ScriptFail($"{where}.{s.Name}.shape \"{s.Shape}\" is not a shape{Words.Suggest(s.Shape, ShapeNames())}; the shapes are {Words.List(ShapeNames())}", s.Line);
            // A reaction's to may be "next" or a state of the same block; a state of another block
            // does not count.
            foreach (var (r, reaction) in new[] { ("used", b.Used), ("stepped", b.Stepped) })
                if (reaction != null && reaction.To != "next" && !names.Contains(reaction.To))
                    throw new ScriptFail($"{where}.{r}.to \"{reaction.To}\" is not one of its states{Words.Suggest(reaction.To, names)}: it is \"next\" or one of {Words.List(names)}", reaction.Line);
            foreach (var h in b.Hears)
                foreach (var to in new[] { h.On, h.Off })
                    if (to != null && !names.Contains(to))
                        throw new ScriptFail($"{where}.hears: \"{to}\" is not one of its states{Words.Suggest(to, names)}; they are {Words.List(names)}", h.Line);
        }
    }

    /// <summary>
    /// The runtime states are built first, in declared order, because the reactions and hearings
    /// below look names up through d.StateIndex on those states.
    /// </summary>
    void DefineStates(Definitions defs, BlockDecl b, BlockDef d)
    {
        foreach (var s in b.States)
        {
            // A state with no shape, or one the definitions do not resolve, gets shape 0.
            var made = new BlockStateDef { Name = s.Name, Shape = s.Shape == null ? 0 : defs.Shape(s.Shape)?.Id ?? 0, Light = s.Light, Solid = s.Solid,
                LightColour = s.LightColour, Look = s.Look, Top = s.Top, Side = s.Side, Bottom = s.Bottom, Effect = s.Effect };
            made.Sends.AddRange(s.Sends);
            d.States.Add(made);
        }
        // BackAfterMs rounds seconds to milliseconds, so back_after = 1.25 gives 1250.
        d.Used = Reaction(b.Used);
        d.Stepped = Reaction(b.Stepped);
        // Only a used reaction makes the block usable; a stepped one does not.
        d.Usable = b.Used != null;
        foreach (var h in b.Hears)
            d.Hears.Add(new BlockHear { Signal = h.Signal, AtLeast = (int)h.AtLeast, On = h.On == null ? -1 : d.StateIndex(h.On), Off = h.Off == null ? -1 : d.StateIndex(h.Off) });

        // "next" is -1: the state after the one it is in.
        BlockReaction Reaction(ReactionDecl r) => r == null ? null : new BlockReaction
            { To = r.To == "next" ? -1 : d.StateIndex(r.To), BackAfterMs = (int)Math.Round(r.BackAfter * 1000), Sound = r.Sound, Effect = r.Effect };
    }

    /// <summary>
    /// Turns each declared recipe into a RecipeDef, with names resolved to ids and seconds to
    /// rounded milliseconds.
    /// </summary>
    void DefineCrafting(Definitions defs)
    {
        foreach (var r in Declared.Recipes)
        {
            // Id is the count before adding, so it equals the recipe's place in defs.Recipes; 0
            // stands for no item or block given, and -1 for no title.
            var made = new RecipeDef
            {
                Id = defs.Recipes.Count, Name = r.Name, Count = r.Count, Gives = r.GivesNothing ? (byte)0 : defs.Item(r.Gives)!.Id,
                At = r.At == null ? (ushort)0 : defs.Block(r.At).Id, Look = r.Look ?? "", Title = r.Title == null ? -1 : defs.TextIndex(r.Title),
                Needs = r.Needs.ConvertAll(new RecipeConverters { defs = defs }.MakePart).ToArray(),
                Keeps = r.Keeps.ConvertAll(k => defs.Item(k)!.Id).ToArray(),
                Pays = r.Pays.ConvertAll(p => new Cost { Counter = defs.CounterIndex(p.Item), Amount = p.Count }).ToArray(),
                TakesMs = (int)Math.Round(r.Takes * 1000), Known = r.Known, Alone = r.Alone,
                Repairs = r.Repairs == null ? (byte)0 : defs.Item(r.Repairs)!.Id, Mends = r.Mends,
            };
            DefinePattern(defs, r, made);
            defs.Recipes.Add(made);
        }
    }

    /// <summary>A site's blast stays inside the site, the whole of its reach.</summary>
    void SiteBlast(long x, long y, long z, double power)
    {
        // Without a site's copy there is no scope to hold the blast in, so it passes unchecked.
        if (copy == null) return;
        // The reach is the power rounded up: power 2.3 reaches 3 cells, so the cube checked runs
        // from the blast's cell minus 3 to plus 3 on each axis.
        int r = (int)Math.Ceiling(power);
        var c = new Cell(Fix.Cell(x), Fix.Cell(y), Fix.Cell(z));
        // Only the two opposite corners of that cube are tested against the site's scope.
        if (!copy.Scope.Holds(c.Offset(-r, -r, -r)) || !copy.Scope.Holds(c.Offset(r, r, r)))
            throw new ScriptFail($"explode: a blast of power {Fields.Show(power)} there reaches outside this site: a site's rules break blocks only inside it", 0);
    }

    /// <summary>A name a site's file does not say it remembers is refused.</summary>
    void Remembered(Dictionary<string, object> kept, List<KeyValuePair<string, object>> declared, string name, string what)
    {
        // Always throws; the message lists the names the site declares, or says it remembers
        // nothing.
        var names = declared.ConvertAll(kv => kv.Key);
        throw new ScriptFail($"{what}.{name} is not something the site remembers{Words.Suggest(name, names)}: it remembers {(names.Count > 0 ? Words.List(names) : "nothing")}, as site {{ remembers = {{ ... }} }} says");
    }
}
