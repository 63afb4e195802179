/*
 * Gives scripts handles for a material, a block or an item by name, and one shared :set that
 * changes how digging goes in the running match. DefhandClosure makes a handle, DigIndex answers
 * its name and set, and SetOnDeclaration checks the field and value, resolves the handle's name to
 * an index or id, fills one DigChange and hands it to the match's tools through Engine.
 */
using Lua;
using Vellevan.Api;
using Vellevan.Core;

namespace Vellevan.Scripting;

public sealed partial class LuaGame : Mod, ISiteMaker, ISiteRules
{
    /// <summary>The :set every material, block and item handle shares.</summary>
    LuaFunction set;

    /// <summary>material(name), block(name), item(name): a handle whose :set changes how digging goes in a match.</summary>
    LuaFunction DefhandClosure(string kind, string example) => new(kind, (ctx, ct) =>
    {
        string name = Name(ctx, 0, $"{kind}(name) needs a {kind}'s name, like {example}");
        // Only the name is kept; it is resolved each time :set is called, so a wrong name fails
        // there rather than here.
        return new(ctx.Return(new LuaValue(new LuaDigHandle { Kind = kind, Name = name, Metatable = digMeta })));
    });

    ValueTask<int> DigIndex(LuaFunctionExecutionContext ctx, CancellationToken ct)
    {
        var h = ctx.GetArgument<LuaDigHandle>(0);
        var key = Argument(ctx, 1);
        // A key that is not a string is shown as text, so the error can still name it.
        string name = key.Type == LuaValueType.String ? key.Read<string>() : Fields.Show(key);
        return new(ctx.Return(name switch
        {
            "name" => h.Name,
            "set" => set,
            _ => throw new ScriptFail($"a {h.Kind} has no '{name}'{Words.Suggest(name, new[] { "name", "set" })}: it has {h.Kind}.name and {h.Kind}:set(what, value)", 0),
        }));
    }

    /// <summary>h:set(what, value): a material's or a block's hardness and tier (a block's material too), an item's speeds and tier.</summary>
    ValueTask<int> SetOnDeclaration(LuaFunctionExecutionContext ctx, CancellationToken ct)
    {
        // The handle must be the first argument, which h:set(...) passes and a call with a dot and
        // no handle does not.
        if (!ctx.HasArgument(0) || !ctx.GetArgument(0).TryRead(out LuaDigHandle h))
            throw new ScriptFail("set is a material's, a block's or an item's: call it with a colon, like material(\"stone\"):set(\"hardness\", 0.5)", 0);
        string what = $"{h.Kind}(\"{h.Name}\"):set";
        var tools = ToolsOf(what);
        var sets = h.Kind == "material" ? MaterialSets : h.Kind == "block" ? BlockSets : ItemSets;
        string field = Name(ctx, 1, $"{what}(what, value) names what changes: {Words.List(sets)}");
        if (Array.IndexOf(sets, field) < 0)
            throw new ScriptFail($"{what}: a {h.Kind}'s \"{field}\" is not something it changes{Words.Suggest(field, sets)}; it changes {Words.List(sets)}", 0);
        var defs = match.Defs;
        var change = new DigChange();
        // Exactly one of Material, Block or Item is filled, naming what the change applies to.
        if (h.Kind == "material") change.Material = MaterialOf(h.Name, what);
        else if (h.Kind == "block") change.Block = BlockNamed(h.Name, what);
        else
        {
            var item = defs.Item(Named(h.Name, n => defs.Item(n) != null, what));
            change.Item = item?.Id ?? throw new ScriptFail($"{what}: there is no item \"{h.Name}\"{Words.Suggest(h.Name, defs.Items.ConvertAll(i => i.Name))}", 0);
        }
        var v = Argument(ctx, 2);
        switch (field)
        {
            case "hardness":
                // Seconds become rounded milliseconds, so 0.5 gives 500; the range is checked
                // after rounding, which allows up to 60000.
                change.BreakMs = (int)Math.Round(Number(ctx, 2, $"{what}(\"hardness\", s): s is how many seconds it takes by hand, 0 to 60") * 1000);
                if (change.BreakMs < 0 || change.BreakMs > 60000) throw new ScriptFail($"{what}(\"hardness\", s): s is 0 to 60, not {Fields.Show(v)}", 0);
                break;
            case "tier":
                if (!Fields.Whole(v, out change.Tier) || change.Tier < 0 || change.Tier > 15) throw new ScriptFail($"{what}(\"tier\", n): n is a whole number from 0 to 15, not {Fields.Show(v)}", 0);
                break;
            case "material":
                change.MaterialOf = MaterialOf(Name(ctx, 2, $"{what}(\"material\", name) names one of the level's materials, like \"stone\""), what);
                break;
            default:
                // Any other field the kind allows is read as speeds: a table from material names
                // to multiples of the hand's speed.
                if (v.Type != LuaValueType.Table) throw new ScriptFail($"{what}(\"speeds\", {{ stone = 8 }}): the speeds are a table of materials, not {Fields.Show(v)}", 0);
                // One slot per material, by material index; materials the table leaves out stay 0,
                // which Tools.DigSpeed reads as the hand's own speed.
                change.Speeds = new int[defs.Materials.Count];
                foreach (var (m, speed) in v.Read<LuaTable>())
                {
                    // Written as negated comparisons, the check also refuses NaN, which fails both
                    // tests.
                    if (speed.Type != LuaValueType.Number || !(speed.Read<double>() >= 0.05) || !(speed.Read<double>() <= 100))
                        throw new ScriptFail($"{what}(\"speeds\", ...): a speed is 0.05 to 100 times a hand's, not {Fields.Show(speed)}", 0);
                    change.Speeds[MaterialOf(m.Type == LuaValueType.String ? m.Read<string>() : Fields.Show(m), what)] = Fix.From(speed.Read<double>());
                }
                break;
        }
        // The whole change is handed over at once, only after every part of it has been checked.
        Engine(what, () => tools.ChangeDigging(change));
        return new(ctx.Return());
    }

    /// <summary>One of the level's materials, by the name its blocks give it.</summary>
    byte MaterialOf(string name, string what)
    {
        // An index of 0 counts as no material, so a name that gives 0 fails; the names offered in
        // the error skip empty entries.
        byte index = match.Defs.MaterialIndex(name);
        if (index > 0) return index;
        var names = match.Defs.Materials.FindAll(m => m.Length > 0);
        throw new ScriptFail($"{what}: \"{name}\" is not a material of the level's{Words.Suggest(name, names)}; its materials are {(names.Count > 0 ? Words.List(names) : "none (a block says material = \"stone\")")}", 0);
    }
}
