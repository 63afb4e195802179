/*
 * Turns the match's callbacks into calls of the handlers a script stored under on, and builds the
 * globals, lists and player methods that a script can reach. Each callback first stores the match
 * it was given, then looks the player up in players, so a player has to arrive through Came before
 * its other events reach the script; events for players not in players are dropped. Blocks, cells,
 * marks and things become Lua values and go to Fire, which can trace the call to Heard, runs the
 * handler and passes any error to Report. Language puts locked metatables on on, options, the
 * global environment and the player metatable, so every script read and write passes through those
 * checks. The players, handlers, dataAway and errors collections are shared by all of these paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Threading.Tasks.Sources;
using Vellevan.Api;
using Vellevan.Core;
using Lua;
using Lua.Runtime;
using LuaFunction = Lua.LuaFunction;

namespace Vellevan.Scripting;

/// <summary>
/// The mechanics of it: what the match's events mean to a lua game, together with the language it speaks.
/// </summary>
public sealed partial class LuaGame: Mod, ISiteMaker, ISiteRules
{
    /// <summary>
    /// Gives the arriving player a script-side wrapper in players and fires on.come; within a site
    /// copy the player goes to Register instead, and no on.come is fired.
    /// </summary>
    public override void Came(IMatch m, IMatchPlayer player, string from)
    {
        match = m;
        if (copy != null)
            // A site's worlds meet along the site's one list of players, not along a world's.
        {
            Register(player);
        }
        else
        {
            // A returning player gets back the table saved when they left (see Went). Remove takes
            // it out of dataAway, so it is restored once only. A player with no name always starts
            // with an empty table.
            var data = player.Name is { } name && dataAway.Remove(name, out var away) ? away : new LuaTable();
            var lp = new LuaPlayer { Player = player, Data = data, Metatable = playerMeta };
            // The wrapper holds a LuaValue of itself, so every event for this player passes the
            // same value and a script can compare players with ==.
            lp.Value = new LuaValue(lp);
            players[player] = lp;
            Fire("come", lp.Value, from);
        }
    }

    /// <summary>
    /// on.go fires while the player is still in players, so the handler can still read their Data;
    /// the entry is removed afterwards in every case, including in a site copy.
    /// </summary>
    public override void Went(IMatch m, IMatchPlayer player, string to)
    {
        match = m;
        if (copy == null && players.TryGetValue(player, out var lp))
        {
            Fire("go", lp.Value, to);
            if (player.Name != null) // left rejoins with their counts
            {
                dataAway[player.Name] = lp.Data;
            }
        }

        players.Remove(player);
    }

    /// <summary>
    /// A script's on.out replaces the default respawn completely: once a handler is set, nothing
    /// here puts the player back, even when Respawn is on.
    /// </summary>
    public override void Out(IMatch m, IMatchPlayer player, OutReason why, IMatchPlayer? by)
    {
        match = m;
        if (!players.TryGetValue(player, out var lp))
        {
            return;
        }

        if (handlers.ContainsKey("out"))
        {
            // Any reason not listed, including values added to OutReason later, reaches the script
            // as "rules". The killer is nil when there is no by, or when by is not in this world's
            // players.
            Fire("out", lp.Value,
                (why is OutReason.Crushed ? "crushed"
                    : why is OutReason.Block ? "block"
                    : why is OutReason.Beaten ? "beaten"
                    : why is OutReason.Zone ? "zone"
                    : why is OutReason.Void ? "void"
                    : "rules")!,
                by != null && players.TryGetValue(by, out var killer) ? killer.Value : LuaValue.Nil);
        }
        else if (Declared.Rules.Respawn && copy == null) // the default: put back the way the game began
        {
            // The spawn is taken by ref, so it is copied into a local first.
            var start = StartOf(player);
            player.Spawn(ref start, 2);
        }
    }

    /// <summary>
    /// Chooses a start point in three steps: the first map spawn tagged with the player's team,
    /// then a spawn named after the card's team id plus "_spawn" (for example "red_spawn"), then a
    /// spawn picked by player id.
    /// </summary>
    private Spawn StartOf(IMatchPlayer player)
    {
        var places = match.Map.Spawns;
        var s = default(Spawn);
        foreach (var sp in places)
        {
            // A negative Team skips both team steps and goes straight to the id-based pick.
            if (player.Team >= 0 && sp.Team == player.Team)
            {
                return sp;
            }
        }

        if (player.Team >= 0 && match.Map.FindSpawn(Declared.Card.Teams[player.Team].Id + "_spawn", out s))
        {
            return s;
        }

        // Spreads players without a team spawn by id: with 3 spawns, id 7 gets index 7 % 3 = 1.
        return places[player.Id % places.Count];
    }

    /// <summary>
    /// Both Hit overloads do nothing, so damage does not raise an on event here.
    /// </summary>
    public override void Hit(IMatch m, IMatchPlayer player, IMatchPlayer? by, ItemDef item, double amount)
    {
    }

    public override void Hit(IMatch m, IMatchPlayer player, IMatchPlayer? by, ItemDef item, double amount,
        IMatchAnimal animal)
    {
    }

    public override void Entered(IMatch m, Zone zone, IMatchPlayer player)
    {
        match = m;
        if (players.TryGetValue(player, out var lp))
        {
            Fire("enter", ZoneValue(zone), lp.Value);
        }
    }

    public override void LeftZone(IMatch m, Zone zone, IMatchPlayer player)
    {
        match = m;
        if (players.TryGetValue(player, out var lp))
        {
            Fire("leave_zone", ZoneValue(zone), lp.Value);
        }
    }

    public override void Placed(IMatch m, IMatchPlayer player, ushort block, Cell at)
    {
        match = m;
        if (players.TryGetValue(player, out var lp))
        {
            // The block id is turned into its definition's name through ShownName, so the script
            // gets a name where the match gives a number.
            Fire("placed", lp.Value, ShownName(m.Defs.Block(block).Name), Where(at));
        }
    }

    public override void Broken(IMatch m, IMatchPlayer player, ushort block, Cell at)
    {
        match = m;
        if (players.TryGetValue(player, out var lp))
        {
            Fire("broken", lp.Value, ShownName(m.Defs.Block(block).Name), Where(at));
        }
    }

    public override void ClockEnded(IMatch m)
    {
        match = m;
        // Has no player argument, so it fires whatever players holds.
        Fire("clock_end");
    }

    public override void MarkBroken(IMatch m, Mark mark, IMatchPlayer? by)
    {
        match = m;
        // Fires even when by is null or is not one of this world's players; the second argument is
        // then nil.
        Fire("mark_broken", MarkValue(mark),
            by != null && players.TryGetValue(by, out var lp) ? lp.Value : LuaValue.Nil);
    }

    public override void Used(IMatch m, IMatchPlayer player, Mark mark)
    {
        match = m;
        if (players.TryGetValue(player, out var lp))
        {
            Fire("used", lp.Value, MarkValue(mark));
        }
    }

    public override void PickedUp(IMatch m, IMatchPlayer player, ThingState thing)
    {
        match = m;
        if (players.TryGetValue(player, out var lp))
        {
            Fire("pickup", lp.Value, ThingValue(thing, true));
        }
    }

    public override void Dropped(IMatch m, IMatchPlayer player, ThingState thing, bool lying)
    {
        match = m;
        if (players.TryGetValue(player, out var lp))
        {
            Fire("drop", lp.Value, ThingValue(thing, lying));
        }
    }

    public override void Chose(IMatch m, IMatchPlayer player, MenuDef menu, MenuEntry entry)
    {
        match = m;
        // Inside a site copy, a menu whose name is unchanged by ShownName is dropped here, and
        // only menus whose name ShownName alters reach the player lookup below.
        if (copy is { } sc && ShownName(menu.Name) == menu.Name)
        {
            return; // chose's menu is the scope's: only a pick of a site-named menu is heard
        }

        if (players.TryGetValue(player, out var lp))
        {
            Fire("choice", lp.Value, ShownName(menu.Name), entry.Id);
        }
    }

    public override void UsedItem(IMatch m, IMatchPlayer player, ItemDef item)
    {
        match = m;
        if (players.TryGetValue(player, out var lp))
        {
            Fire("use_item", lp.Value, ShownName(item.Name));
        }
    }

    /// <summary>
    /// player may be null. The landing is still reported then, with nil as the first argument,
    /// while a non-null player who is not in players is dropped.
    /// </summary>
    public override void Landed(IMatch m, IMatchPlayer? player, ItemDef item, Cell at)
    {
        match = m;
        if (player == null)
        {
            Fire("land", LuaValue.Nil, ShownName(item.Name), Where(at));
        }
        else if (players.TryGetValue(player, out var lp))
        {
            Fire("land", lp.Value, ShownName(item.Name), Where(at));
        }
    }

    /// <summary>
    /// A thing in a world as a table: what it is (an item or a thing's kind), how many, whether it lies, and where.
    /// </summary>
    private LuaTable ThingValue(ThingState t, bool lying)
    {
        var v = new LuaTable(0, 5);
        // Kind below zero marks a loose item, so the name comes from the item definitions (a
        // missing item gives "") and not from Things. The item field below records the same test.
        v["kind"] = ShownName(t.Kind < 0 ? (match.Defs.Item(t.Item)?.Name ?? "") : match.Defs.Things[t.Kind].Name);
        v["item"] = t.Kind < 0;
        v["count"] = (double)t.Count;
        v["lying"] = lying;
        // The thing's coordinates go through Fix.Cell to become a Cell, and Where then maps it
        // into site cells when this is a copy.
        v["at"] = Where(new Cell(Fix.Cell(t.X), Fix.Cell(t.Y), Fix.Cell(t.Z)));
        ThingSeen(v, t.Id);
        return v;
    }

    /// <summary>
    /// A cell as a world sees it: inside a site its positions read in the site's own cells, wherever the copy is.
    /// </summary>
    private LuaTable Where(Cell c)
    {
        if (copy is { } sc)
        {
            // Without this a site script would see positions of wherever the copy happens to sit,
            // not the site's own cells.
            c = sc.Scope.ToSite(c);
        }

        return new LuaTable(0, 3) { ["x"] = (double)c.X, ["y"] = (double)c.Y, ["z"] = (double)c.Z };
    }

    /// <summary>
    /// Runs the handler stored for the event and passes any error to Report. If no handler is set
    /// it returns quietly, and no Heard trace is written either.
    /// </summary>
    private void Fire(string name, params LuaValue[] args)
        // heard: a handler's call as it runs, each player by name, strings quoted.
    {
        // This guard comes before the handler lookup, so it throws even when no script handles the
        // event.
        if (Array.IndexOf(EventsNotRaised, name) >= 0)
        {
            throw new InvalidOperationException(
                $"on.{name} is raised now: take \"{name}\" out of LuaGame.EventsNotRaised, so the maker bot's checker allows it");
        }

        if (!handlers.TryGetValue(name, out var fn))
        {
            return;
        }

        if (Heard != null)
        {
            var words = new List<string>();
            foreach (var v in args)
            {
                // Each argument becomes one word: a player becomes their name, a string gets
                // quotes, and a number is written with at most three decimals in invariant culture
                // (2.5 stays "2.5", 1.23456 becomes "1.235"). Any other value becomes its
                // lowercased type name, such as "table".
                words.Add(v.TryRead<LuaPlayer>(out var lp) ? lp.Player.Name
                    : v.Type == LuaValueType.String ? "\"" + v.Read<string>() + "\""
                    : v.Type == LuaValueType.Nil ? "nil"
                    : v.Type == LuaValueType.Number
                        ? v.Read<double>().ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)
                    : v.Type.ToString().ToLowerInvariant());
            }

            Heard($"on.{name}({string.Join(", ", words)})");
        }

        // The chunk name given to Call is "on.<name>", so errors from this handler carry that
        // label.
        Report(script.Call(fn, $"on.{name}", args));
    }

    /// <summary>
    /// A callback the script registered directly: named by what the maker wrote.
    /// </summary>
    private void CallBack(LuaValue fn, string during)
    {
        Report(script.Call(fn, during));
    }

    /// <summary>
    /// Keeps a bounded list of distinct errors, newest last. Two errors count as the same when
    /// their ToString text matches.
    /// </summary>
    private void Report(ScriptError? e)
    {
        if (e == null)
        {
            return;
        }

        level?.Report(e); // what any of a site's worlds gets wrong, the level reports too
        var said = e.ToString();
        var again = errors.Find(x => x.ToString() == said);
        if (again != null)
            // the same mistake, fired again: one reply, counted, moved to the newest place
        {
            // A repeat returns before the capacity check and before Warn, so a handler that fails
            // every tick warns once and then only raises Count.
            again.Count++;
            errors.Remove(again);
            errors.Add(again);
            return;
        }
        else
        {
            errors.Add(e);
        }

        if (errors.Count > ErrorsKept)
        {
            // Only a new error can push the list past ErrorsKept, so dropping index 0 (the oldest)
            // brings it back to the limit.
            errors.RemoveAt(0);
        }

        // When a level exists it already got the error above, so Warn is skipped here and the text
        // is not printed twice.
        if (level == null)
        {
            Warn?.Invoke(Id + ": " + said);
        }
    }

    /// <summary>
    /// Builds the language in order: the declaration, mood and map parts, then on, options and the
    /// list helpers, then the remaining parts, and at last the environment lookup. That lookup
    /// reads api, so api must be complete before the lookup is built.
    /// </summary>
    private void Language()
    {
        Declarations();
        MoodLanguage();
        MapPieces();

        var on = new LuaTable();
        on.Metatable = Locked(
            (_, key) => key.TryRead<string>(out var name) && handlers.TryGetValue(name, out var fn) ? fn : LuaValue.Nil,
            (_, key, value) =>
            {
                // While passingLevel is set, assignments to on are dropped silently, before any of
                // the checks below.
                if (passingLevel)
                {
                    return;
                }

                var name = key.Type == LuaValueType.String ? key.Read<string>() : null;
                if (runningPiece != null)
                {
                    throw new ScriptFail(runningPiece + " is a piece, and a piece only declares things: put the rules (on." + (name ?? "...") + ") in game.lua, or make this a site (sites/<name>.lua), which has rules of its own");
                }

                if (site != null && name != null && Array.IndexOf(NotInASiteEvents, name) >= 0)
                {
                    throw new ScriptFail("on." + name + " is not heard in a site: a site hears on.start (once, the first time it wakes), on.wake(away), on.sleep(), and what happens inside it; the world's rules hear players joining and leaving, rounds and the clock");
                }

                if (site != null && name == "meet")
                {
                    throw new ScriptFail("on.meet is not heard in a site: players meeting is the world's to hear, as a game of tag is: put function on.meet(p, other) in game.lua");
                }

                // A name is accepted if it is in EventNames, or, inside a site, in SiteEvents. For
                // example, on.strat = f throws, and the message can add a suggestion from
                // Words.Suggest.
                if (name == null || Array.IndexOf(EventNames, name) < 0 && (site == null || Array.IndexOf(SiteEvents, name) < 0))
                {
                    throw new ScriptFail($"on.{name ?? Fields.Show(key)} is not an event{(name == null ? "" : Words.Suggest(name, EventNames))}. The events are {Words.List(EventNames)}");
                }

                // Assigning nil removes the handler, so Fire goes back to its quiet return (and
                // Out goes back to its default respawn).
                if (value.Type == LuaValueType.Nil)
                {
                    handlers.Remove(name);
                    return;
                }

                if (value.Type != LuaValueType.Function)
                {
                    throw new ScriptFail($"on.{name} must be a function: function on.{name}(...) ... end");
                }

                handlers[name] = value;
            });
        api["on"] = on;

        // options.x: what the party chose for the options the card declares, read at run time.
        var options = new LuaTable();
        options.Metatable = Locked(
            (_, key) =>
            {
                var name = key.Type == LuaValueType.String ? key.Read<string>() : Fields.Show(key);
                // optionValues stays null until the lobby has chosen, so reading options at the
                // top level of a file always throws.
                if (optionValues == null)
                {
                    throw new ScriptFail("options." + name + " is chosen in the lobby, after the game loads: read it inside a function under on");
                }

                if (optionValues.TryGetValue(name, out var chosen))
                {
                    // Options are handed to scripts as numbers.
                    return (double)chosen;
                }

                var names = new List<string>(optionValues.Keys);
                throw new ScriptFail(names.Count == 0
                    ? "there is no option '" + name + "': the card declares no options"
                    : $"there is no option '{name}'{Words.Suggest(name, names)}; the card's options are {Words.List(names)}");
            },
            (_, _, _) => throw new ScriptFail("options are the party leader's choices: a script reads them and cannot change them"));
        api["options"] = options;

        // players: this world's in join order; players.next(list[, after]) walks it.
        listMeta["__call"] = new LuaFunction("players.next", (ctx, _) =>
        {
            var t = ctx.GetArgument<LuaTable>(0);
            int next;
            // A missing or non-whole argument 2 starts again from index 1.
            if (ctx.HasArgument(2) && Fields.Whole(ctx.GetArgument(2), out var after))
            {
                next = after + 1;
            }
            else
            {
                next = 1;
            }

            var v = t[(LuaValue)(double)next];
            return new ValueTask<int>(v.Type == LuaValueType.Nil
                ? ctx.Return(LuaValue.Nil)
                : ctx.Return((LuaValue)(double)next, v));
        });
        listMeta["__metatable"] = "locked";
        api["worlds"] = new LuaFunction("worlds", (ctx, _) =>
        {
            var names = WorldNames;
            var t = new LuaTable(names.Count + 1, 0);
            // The resulting list is "main" followed by WorldNames from index 2 on; with names a
            // and b it is {main, a, b}.
            t[(LuaValue)1.0] = "main"; // the game's own world
            for (var k = 0; k < names.Count; k++)
            {
                t[(LuaValue)(double)(k + 2)] = names[k];
            }

            t.Metatable = listMeta;
            return new ValueTask<int>(ctx.Return(t));
        });
        api["players"] = new LuaFunction("players", (ctx, _) =>
        {
            var t = new LuaTable(players.Count, 0);
            int i = 0;
            // Before any match is stored the list is empty. Otherwise it follows match.Players and
            // keeps only players known here for whom InSite holds.
            if (match != null) // in join order
            {
                foreach (var mp in match.Players)
                {
                    if (players.TryGetValue(mp, out var lp) && InSite(mp))
                    {
                        t[(LuaValue)(double)++i] = lp.Value;
                    }
                }
            }

            t.Metatable = listMeta;
            return new ValueTask<int>(ctx.Return(t));
        });
        api["random"] = new LuaFunction("random", (ctx, _) =>
        {
            if (!ctx.HasArgument(0) || !Fields.Whole(ctx.GetArgument(0), out var n) || n < 1)
            {
                throw new ScriptFail("random(n) picks a whole number from 1 to n: n must be a whole number of 1 or more");
            }

            // Next's upper bound is exclusive, so n + 1 makes n possible: random(6) gives 1 to 6.
            return new ValueTask<int>(ctx.Return((LuaValue)(double)chance.Next(1, n + 1)));
        });

        RulesLanguage();
        ThingsLanguage();
        AnimalLanguage();
        BreathLanguage();
        MemoryLanguage();
        MindsLanguage();
        PlayerLanguage();
        if (site != null) // a site's file is read in this game's language
        {
            SiteLanguage();
        }

        // A name that isn't part of the language and isn't written before its reader: the reply says what the game would have answered and points at it.
        var known = new List<string>();
        // known holds every api name and feeds the suggestions given for unknown globals.
        foreach (var kv in api)
        {
            known.Add(kv.Key.Read<string>());
        }

        // Records the names already in the environment (the Lua libraries) before the locking
        // metatable goes on.
        foreach (var kv in script.L.Environment)
        {
            if (kv.Key.TryRead<string>(out var lib))
            {
                libraryNames.Add(lib);
            }
        }

        // The global lookup only sees names missing from the environment table itself. It checks,
        // in this order, the names a piece may not use, then the api, then ClientWords, and then
        // throws an unknown-name error, with a suggestion when one is close.
        script.L.Environment.Metatable = Locked(
            (_, key) =>
            {
                if (runningPiece != null && key.TryRead<string>(out var pieceForbids) &&
                    Array.IndexOf(NotInAPiece, pieceForbids) >= 0)
                {
                    throw new ScriptFail(NotInAPieceWords(pieceForbids));
                }

                var v = api[key];
                if (v.Type != LuaValueType.Nil)
                {
                    return v;
                }

                var shown = key.Type == LuaValueType.String ? key.Read<string>() : Fields.Show(key);
                if (ClientWords.TryGetValue(shown, out var how))
                {
                    throw new ScriptFail(how);
                }

                var soon = Words.Suggest(shown, known);
                throw new ScriptFail(soon.Length > 0
                    ? "unknown name '" + shown + "'" + soon
                    : "unknown name '" + shown + "': it is not part of a game's language and nothing was given that name before this line. A game declares " + Words.List(DeclarationNames) + "; its map is made of " + Words.List(PieceNames));
            },
            (ctx, key, value) =>
            {
                // Names from the api cannot be set as globals, which keeps game.lua from hiding
                // part of the language.
                if (api[key].Type != LuaValueType.Nil)
                {
                    throw new ScriptFail(
                        $"'{key}' is part of the game's language and cannot be replaced: give your own variable another name");
                }

                if (runningPiece != null)
                {
                    var what = key.Type == LuaValueType.String ? key.Read<string>() : Fields.Show(key);
                    throw new ScriptFail(runningPiece + " is a piece, and a piece only declares things: '" + what +
                                         "' would be a name every file of the level sees. " + $"Keep it to this piece (local {what} = ..., or local function {what}(...)), or put rules and names the whole level shares in game.lua");
                }

                // Any other name is stored in the environment table itself (argument 0), so later
                // reads find it there without coming back through this metatable.
                ctx.GetArgument<LuaTable>(0)[key] = value;
            });
    }

    private string NotInAPieceWords(string name)
    {
        // The advice differs for "remembers", which a site may also use; every other forbidden
        // name is sent to game.lua alone.
        return runningPiece + " is a piece, and a piece only declares things (blocks, items, animals, structures ...): " + name + " { ... } belongs in game.lua" +
               (name == "remembers"
                   ? ", or in a site (sites/<name>.lua), which remembers things of its own"
                   : ", with the level's card, ground, map and rules");
    }

    private void PlayerLanguage()
        // The player's methods: what a script does to the player it points at.
    {
        // Methods that need this game go through a PlayerCalls tied to it, and the rest come from
        // the shared Calls.Instance. Each example text is what Method shows a script when the call
        // is misused.
        var pc = new PlayerCalls { game = this };
        var m = new Dictionary<string, LuaValue>
        {
            ["spawn"] = Method("spawn", "p:spawn(\"red_spawn\")", pc.Spawn),
            ["freeze"] =
                Method("freeze", "p:freeze(3)", Calls.Instance.Freeze),
            ["speed"] = Method("speed", "p:speed(1.5)", Calls.Instance.Speed),
            ["jump"] = Method("jump", "p:jump(2)", Calls.Instance.Jump),
            ["reach"] = Method("reach", "p:reach(1.5)", Calls.Instance.Reach),
            ["out"] = Method("out", "p:out()", Calls.Instance.PutOut),
            ["tell"] = Method("tell", "p:tell(\"hello\")",
                pc.Tell),
            ["equip"] = Method("equip", "p:equip(\"fighter\")",
                pc.Equip),
            ["give"] = Method("give", "p:give(\"planks\", 16)", pc.Give),
            ["hurt"] = Method("hurt", "p:hurt(2)", Calls.Instance.Hurt),
            ["heal"] = Method("heal", "p:heal(2)", Calls.Instance.Heal),
            ["set_max_health"] = Method("set_max_health", "p:set_max_health(30)",
                Calls.Instance.SetMaxHealth),
            ["count"] = Method("count", "p:count(\"coin\")",
                pc.Count),
            ["menu"] = Method("menu", "p:menu(\"shop\")",
                pc.Menu),
            ["carry"] = Method("carry", "p:carry(\"crown\")", pc.Carry),
            ["wear"] = Method("wear", "p:wear(\"chain\")", pc.Wear),
            ["set"] = Method("set", "p:set(\"damage\", 1.25)", SetNumber),
            ["travel"] = Method("travel", "p:travel(\"deep_halls\")",
                pc.Travel),
            ["move"] = Method("move", "p:move(place)", pc.Move),
            ["add"] = Method("add", "p:add(\"strength\", 1)",
                pc.Add),
            ["set_attribute"] = Method("set_attribute", "p:set_attribute(\"strength\", 12)",
                pc.SetAttribute),
            ["attribute"] = Method("attribute", "p:attribute(\"strength\")",
                pc.Attribute),
            ["points"] = Method("points", "p:points(5)", pc.Points),
            ["become"] = Method("become", "p:become(\"ninja\")",
                pc.Become),
            ["refill"] = Method("refill", "p:refill(\"fighter\")", pc.Refill),
            ["pick_up"] = Method("pick_up", "p:pick_up(a)", Calls.Instance.PickUp),
            ["put_down"] = Method("put_down", "p:put_down()", pc.PutDown),
            ["push"] = Method("push", "p:push(a, 12)", pc.Push),
            ["take"] = Method("take", "p:take(\"planks\")", pc.Take),
        };

        CraftMethods(m);
        AtlasMethods(m);
        SlotMethods(m);
        ToolMethods(m);
        TagMethods(m);
        ConditionMethods(m);
        WordsMethods(m);
        MovingLightMethods(m);
        WeaponMethods(m);
        HoldingMethods(m);
        RidingMethods(m);
        // Every name in PlayerMethods that none of the parts above supplied gets a stub from
        // NotYetFunction, so p:name always resolves to a function.
        foreach (var name in PlayerMethods)
        {
            if (!m.ContainsKey(name))
            {
                m[name] = NotYetFunction("p:" + name);
            }
        }

        // A read on a player looks first at the methods and then at PlayerFields; only after both
        // does it fall back to the player's own Data table. So p.speed always gives the method,
        // whatever Data holds under "speed".
        playerMeta["__index"] = new LuaFunction(PlayerWord, (ctx, _) =>
        {
            var lp = ctx.GetArgument<LuaPlayer>(0);
            var key = ctx.GetArgument(1);
            if (key.TryRead<string>(out var name) && m.TryGetValue(name, out var f))
            {
                return new ValueTask<int>(ctx.Return(f));
            }
            // The player's own fields come next: p.team, p.health and the rest of PlayerFields.
            if (name != null && Array.IndexOf(PlayerFields, name) >= 0) return new PlayerIndex { brk = this }.Index(ctx, default);

            return new ValueTask<int>(ctx.Return(lp.Data[key]));
        });
        // Every write lands in Data, which Went keeps for a named player and Came gives back when
        // they return.
        playerMeta["__newindex"] = new LuaFunction("player=", (ctx, _) =>
        {
            var lp = ctx.GetArgument<LuaPlayer>(0);
            lp.Data[ctx.GetArgument(1)] = ctx.GetArgument(2);
            return new ValueTask<int>(0);
        });
        playerMeta["__metatable"] = "locked";
    }

    /// <summary>
    /// Adapts a method that returns nothing to the overload that returns a value, giving nil to
    /// Lua.
    /// </summary>
    private LuaFunction Method(string name, string example, Action<LuaFunctionExecutionContext, LuaGame.LuaPlayer> body)
    {
        return Method(name, example, (ctx, p) =>
        {
            body(ctx, p);
            return LuaValue.Nil;
        });
    }
}
