/*
 * Serves the methods and fields that scripts call on zone, generator, menu and platform values.
 * Each one checks its arguments first and raises ScriptFail with an example of right use, and only
 * then hands the change to the match through Engine. GeneratorField and MenuField answer field
 * reads, reading live values from the match's objects and handing back method functions that are
 * built elsewhere and passed in. A site copy's game sees only its own players and zones, and its
 * names are shown without the copy's or site's prefix.
 */
using Lua;
using Vellevan.Api;
using Vellevan.Core;

namespace Vellevan.Scripting;

public sealed partial class LuaGame : Mod, ISiteMaker, ISiteRules
{
    /// <summary>The zone methods ZoneMoveMethods adds.</summary>
    private static readonly string[] ZoneMoveNames = ["move", "grow", "has"];

    /// <summary>
    /// Runs through a new ApiScope bound to this game.
    /// </summary>
    LuaValue PickupPut(LuaFunctionExecutionContext ctx) => new ApiScope { game = this }.PutPickup(ctx);

    /// <summary>zone:players(team): the players in it, of one team when one is named.</summary>
    LuaValue ZonePlayers(LuaZone z, LuaFunctionExecutionContext ctx)
    {
        InMatch("zone:players()");
        var who = Argument(ctx, 1);
        // A nil team becomes -1, which every team matches.
        int team = who.Type == LuaValueType.Nil ? -1 : TeamOf(who, "zone:players(team): team is a team (\"red\", or team(\"red\")), or nothing for everyone");
        var list = new List<LuaValue>();
        foreach (var p in match.PlayersIn(z.Zone))
            if ((team < 0 || p.Team == team) && players.TryGetValue(p, out var lp) && InSite(p)) list.Add(lp.Value);
        return List(list);
    }

    /// <summary>zone:set(effect, value): what the zone does from now on.</summary>
    LuaValue SetZone(LuaZone z, LuaFunctionExecutionContext ctx)
    {
        InMatch("zone:set(effect, value)");
        string effect = Name(ctx, 1, $"zone:set(effect, value) names what changes: {Words.List(ZoneEffects)}, like zone(\"lava\"):set(\"kill\", true)");
        var v = Argument(ctx, 2);
        var zone = z.Zone;
        // In a copy, a zone counts as its own only when it is named after the copy or under it.
        if (copy != null && !OwnZone(zone)) throw new ScriptFail("zone:set: that zone is not this site's: a site sets only its own zones", 0);
        switch (effect)
        {
            case "no_build" or "no_break" or "kill":
                if (v.Type != LuaValueType.Boolean) throw new ScriptFail($"zone:set(\"{effect}\", value): value is true or false, not {Fields.Show(v)}", 0);
                var flag = effect == "no_build" ? ZoneEffect.NoBuild : effect == "no_break" ? ZoneEffect.NoBreak : ZoneEffect.Kill;
                // True sets only that flag's bit and false clears it; the other effects stay as
                // they were.
                var effects = v.Read<bool>() ? zone.Effects | flag : zone.Effects & ~flag;
                Engine("zone:set", () => match.SetZone(zone, effects, zone.Team));
                break;
            case "team":
                // Nil becomes -1: the zone then belongs to no team.
                int team = v.Type == LuaValueType.Nil ? -1 : TeamOf(v, "zone:set(\"team\", team): team is a team (\"red\", or team(\"red\")), or nil for none");
                Engine("zone:set", () => match.SetZone(zone, zone.Effects, team));
                break;
            case "hurt" or "heal":
                double n = Number(ctx, 2, $"zone:set(\"{effect}\", n): n is the health a second, like zone(\"lava\"):set(\"{effect}\", 2)");
                if (n < 0 || n > 100) throw new ScriptFail($"zone:set(\"{effect}\", n): n is 0 to 100, not {Fields.Show(n)}", 0);
                // Only the named rate changes; the other is passed on from the zone's current
                // value.
                Engine("zone:set", () => match.SetZoneHealth(zone, effect == "hurt" ? n : zone.Hurt, effect == "heal" ? n : zone.Heal));
                break;
            case "shown":
                ZoneShown(z, v);
                break;
            case "physics":
                // Nil passes null, which takes the zone's physics away.
                var physics = v.Type == LuaValueType.Nil ? null : PhysicsFrom(v, "zone:set(\"physics\", { gravity = 0.5 })");
                Engine("zone:set", () => match.SetZonePhysics(zone, physics));
                break;
            default:
                throw new ScriptFail($"zone:set: \"{effect}\" is not something a zone does{Words.Suggest(effect, ZoneEffects)}; it sets {Words.List(ZoneEffects)}", 0);
        }
        return LuaValue.Nil;
    }

    ValueTask<int> GeneratorSet(LuaFunctionExecutionContext ctx, CancellationToken ct)
    {
        var gen = GeneratorSelf(ctx, "set", "generator(\"coins\"):set(\"every\", 5)").Generator;
        string setting = Name(ctx, 1, $"generator:set(setting, value) names a setting: {Words.List(GeneratorSettings)}, like generator(\"coins\"):set(\"every\", 5)");
        // Both settings start from their current values, so the one not named is sent back
        // unchanged.
        int every = gen.EveryMs, holds = gen.Holds;
        var v = Argument(ctx, 2);
        if (setting == "every")
        {
            // The comparisons are negated so that NaN, which fails both tests, is refused as well.
            if (v.Type != LuaValueType.Number || !(v.Read<double>() >= 0.25) || !(v.Read<double>() <= 600))
                throw new ScriptFail($"generator:set(\"every\", s): s is the seconds each one takes, 0.25 to 600; not {Fields.Show(v)}", 0);
            // Seconds become milliseconds: 1.5 gives 1500, and the least, 0.25, gives 250.
            every = (int)Math.Round(v.Read<double>() * 1000);
        }
        else if (setting == "holds")
        {
            // The value must be a whole number from 1 to 64.
            if (!Fields.Whole(v, out holds) || holds < 1 || holds > 64)
                throw new ScriptFail($"generator:set(\"holds\", n): n is how many there are at most at once, 1 to 64; not {Fields.Show(v)}", 0);
        }
        else throw new ScriptFail($"generator:set: \"{setting}\" is not a generator's setting{Words.Suggest(setting, GeneratorSettings)}; they are {Words.List(GeneratorSettings)}", 0);
        // The generator's running state is kept as it is.
        Engine("generator:set", () => match.SetGenerator(gen, every, holds, gen.Running));
        return new(ctx.Return());
    }

    ValueTask<int> GeneratorStop(LuaFunctionExecutionContext ctx, CancellationToken ct) => GeneratorRuns(ctx, "stop", false);
    ValueTask<int> GeneratorStart(LuaFunctionExecutionContext ctx, CancellationToken ct) => GeneratorRuns(ctx, "start", true);

    ValueTask<int> GeneratorRuns(LuaFunctionExecutionContext ctx, string name, bool running)
    {
        var gen = GeneratorSelf(ctx, name, $"generator(\"coins\"):{name}()").Generator;
        // Every and holds are passed on unchanged; only running changes.
        Engine("generator:" + name, () => match.SetGenerator(gen, gen.EveryMs, gen.Holds, running));
        return new(ctx.Return());
    }

    ValueTask<int> GeneratorField(LuaFunctionExecutionContext ctx, CancellationToken ct, LuaFunction set, LuaFunction stop, LuaFunction start)
    {
        var gen = GeneratorSelf(ctx, "generator", "generator(\"coins\").every").Generator;
        var key = Argument(ctx, 1);
        // A key that is not a string is turned into text with Fields.Show, so the error can name
        // it.
        string name = key.Type == LuaValueType.String ? key.Read<string>() : Fields.Show(key);
        // Fields are read from the generator on each access; name is shown without the copy's
        // prefix, every is turned back into seconds (1500 gives 1.5), and set, stop and start
        // return the functions passed in.
        return new(ctx.Return(name switch
        {
            "name" => ShownPlace(gen.Name),
            "gives" => ShownName(match.Defs.Things[gen.Thing].Name),
            "every" => gen.EveryMs / 1000.0,
            "holds" => gen.Holds,
            "running" => gen.Running,
            "set" => set, "stop" => stop, "start" => start,
            _ => throw new ScriptFail($"a generator has no '{name}'{Words.Suggest(name, Join(GeneratorFields, GeneratorMethods))}. A generator has {Words.List(GeneratorFields)}, and generator:{string.Join(", generator:", GeneratorMethods)}", 0),
        }));
    }

    /// <summary>An entry of a menu by its id.</summary>
    int EntryOf(LuaMenu m, LuaFunctionExecutionContext ctx, string what)
    {
        var def = match.Defs.Menus[m.Menu];
        // what.Substring(5) drops the five letters of "menu:", so "menu:set" shows its example as
        // :set(...).
        string id = Name(ctx, 1, $"{what} names an entry by its id, like menu(\"shop\"):{what.Substring(5)}(\"wool\")");
        // A negative index means the menu has no entry with that id.
        int entry = def.EntryIndex(id);
        if (entry >= 0) return entry;
        var ids = def.Entries.ConvertAll(e => e.Id);
        throw new ScriptFail($"{what}: menu \"{ShownName(def.Name)}\" has no entry \"{id}\"{Words.Suggest(id, ids)}; its entries are {Words.List(ids)}", 0);
    }

    /// <summary>menu:set(id, "price", { coin = 4 }): an entry's price, for whom the handle is.</summary>
    ValueTask<int> MenuSetEntry(LuaFunctionExecutionContext ctx, CancellationToken ct)
    {
        var m = MenuSelf(ctx, "set", "menu(\"shop\"):set(\"wool\", \"price\", { coin = 4 })");
        int entry = EntryOf(m, ctx, "menu:set");
        string what = Name(ctx, 2, "menu:set(id, what, value): what is \"price\", like menu(\"shop\"):set(\"wool\", \"price\", { coin = 4 })");
        // Price is the only part of an entry a match can change.
        if (what != "price") throw new ScriptFail($"menu:set: an entry's \"{what}\" is not set in a match{Words.Suggest(what, new[] { "price" })}; its price is, like menu(\"shop\"):set(\"wool\", \"price\", {{ coin = 4 }})", 0);
        var price = Price(Argument(ctx, 3), "menu:set(id, \"price\", price)");
        // Hidden is passed as null, which leaves visibility as it is, and the handle's team and
        // player say whom the change is for.
        Engine("menu:set", () => match.SetEntry(m.Menu, entry, m.Team, m.Player, price, null));
        return new(ctx.Return());
    }

    /// <summary>
    /// Builds the hide or show function; it names an entry the same way menu:set does and passes a
    /// null price.
    /// </summary>
    LuaFunction MenuShowing(string name, bool hidden) => new(name, (ctx, ct) =>
    {
        var m = MenuSelf(ctx, name, $"menu(\"shop\"):{name}(\"wool\")");
        int entry = EntryOf(m, ctx, "menu:" + name);
        Engine("menu:" + name, () => match.SetEntry(m.Menu, entry, m.Team, m.Player, null, hidden));
        return new(ctx.Return());
    });

    ValueTask<int> MenuField(LuaFunctionExecutionContext ctx, CancellationToken ct, LuaFunction setEntry, LuaFunction hide, LuaFunction show)
    {
        var m = MenuSelf(ctx, "menu", "menu(\"shop\").name");
        var key = Argument(ctx, 1);
        string name = key.Type == LuaValueType.String ? key.Read<string>() : Fields.Show(key);
        // Only name is a field; set, hide and show are the functions passed in.
        return new(ctx.Return(name switch
        {
            "name" => ShownName(match.Defs.Menus[m.Menu].Name),
            "set" => setEntry, "hide" => hide, "show" => show,
            _ => throw new ScriptFail($"a menu has no '{name}'{Words.Suggest(name, Join(MenuFields, MenuMethods))}. A menu has {Words.List(MenuFields)}, and menu:{string.Join(", menu:", MenuMethods)}", 0),
        }));
    }

    /// <summary>A platform value's methods and fields, built the first time a script sees a platform.</summary>
    void PlatformLanguage()
    {
        // The three methods are kept in the methods dictionary shared with the PlatformCalls
        // instance, whose Index handles every field read.
        var calls = new PlatformCalls { game = this, methods = new() };
        calls.methods["stop"] = new LuaFunction("stop", calls.Stop);
        calls.methods["start"] = new LuaFunction("start", calls.Start);
        calls.methods["send"] = new LuaFunction("send", calls.Send);
        platformMeta["__index"] = new LuaFunction("platform", calls.Index);
        // Any write to a platform field fails, and the message points to the methods instead.
        platformMeta["__newindex"] = new LuaFunction("platform=", (ctx, ct) =>
            throw new ScriptFail("a platform's fields cannot be set: move it with platform:send(stop), platform:stop() and platform:start()", 0));
        // Under Lua's rules, a __metatable field makes getmetatable return "locked" and makes
        // setmetatable refuse the value.
        platformMeta["__metatable"] = "locked";
    }

    string BlockName(ushort block) => match.Defs.Block(block).Name;
}
