/*
 * Builds the Lua side of a match's animals. A global animals() either declares kinds from a table
 * while the script loads or lists the live animals, and a global distance() measures between two
 * places. A dictionary of colon methods holds the animal commands. Each method body runs inside
 * AnimalMethod, which first resolves and checks the animal through AnimalSelf, then checks its own
 * arguments, converts numbers with Fix.From and hands the command to Engine. The animal
 * metatable's __index serves read-only fields before falling back to that dictionary, and
 * __newindex always throws with advice on a:set or a.data.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Vellevan.Api;
using Vellevan.Core;
using Lua;

namespace Vellevan.Scripting;

// The animals: the animals() function, and animal.stand, .wander, .flee, .follow, .go, .free, .jump,
// .move, .set, .remove, .hurt, .heal, .become, .mark and .call.
public sealed partial class LuaGame
{
    /// <summary>
    /// The methods dictionary is a local: scripts reach it only through the __index closure below,
    /// after the six setup calls it is passed to.
    /// </summary>
    private void AnimalLanguage()
    {
        api["animals"] = new LuaFunction("animals", (ctx, ct) =>
        {
            // A missing first argument reads as Nil, so animals() and animals(nil) take the same
            // path.
            LuaValue arg = ctx.HasArgument(0) ? ctx.GetArgument(0) : LuaValue.Nil;
            if (arg.Type == LuaValueType.Table)
            {
                // The table form is a declaration and is accepted only while the script is
                // loading; in a match it throws.
                if (!loading)
                    throw new ScriptFail("animals { ... } declares the kinds of animal at the top of the file, where the game loads, not inside a function. In a match animals() lists the animals, animals(\"lamb\") those of one kind, and animal(\"lamb\", place) puts one");
                // While replaying, the declaration returns before Once, NewNames and ReadAnimals
                // run.
                if (Replaying) return new ValueTask<int>(ctx.Return());
                // The caller's script line is read once and passed to all three calls that follow.
                int line = script.CallerLine();
                Once("animals", line);
                NewNames("animals", arg.Read<LuaTable>(), line);
                ReadAnimals(arg.Read<LuaTable>(), line);
                return new ValueTask<int>(ctx.Return());
            }

            // animals() lists the animals in the match; animals("lamb") only those of one kind.
            InMatch(arg.Type == LuaValueType.Nil ? "animals()" : "animals(kind)");
            // A kind of -1 means no filter: the loop below keeps every animal when kind < 0.
            int kind = -1;
            // AnimalNamed gives the kind's index, the same index later used in
            // match.Defs.Animals[kind] by a:become.
            if (arg.Type == LuaValueType.String) kind = AnimalNamed(arg.Read<string>(), "animals");
            else if (arg.Type != LuaValueType.Nil) throw new ScriptFail("animals(kind): kind is a kind's name in quotes, like animals(\"lamb\"), not " + Fields.Show(arg) + "; animals() lists them all");
            ForgetGone();
            var animals = new List<LuaValue>();
            // When copy is null every animal is listed; otherwise only those also in own are.
            foreach (IMatchAnimal animal in match.Animals)
                if (kind < 0 || animal.Kind == kind)
                    if (copy == null || own.Contains(animal))
                        animals.Add(AnimalValue(animal));
            return new ValueTask<int>(ctx.Return(List(animals)));
        });

        api["distance"] = Function("distance", ctx =>
        {
            InMatch("distance(one, other)");
            // Both arguments must be present and non-nil; HasArgument(1) is false when fewer than
            // two were passed.
            if (!ctx.HasArgument(1) || ctx.GetArgument(0).Type == LuaValueType.Nil || ctx.GetArgument(1).Type == LuaValueType.Nil)
                throw new ScriptFail("distance(one, other) gives the blocks between two players, animals or places, like distance(a, p) or distance(p, \"goal\")");
            // Place accepts a player, an animal or a named place and returns its x, y and z.
            var (ax, ay, az) = Place(ctx.GetArgument(0), "distance");
            var (bx, by, bz) = Place(ctx.GetArgument(1), "distance");
            return Blocks(ax, ay, az, bx, by, bz);
        });

        var methods = new Dictionary<string, LuaValue>
        {
            ["stand"] = AnimalMethod("stand", "a:stand()", (ctx, a) => Engine("a:stand", () => a.Animal.Stand())),
            ["wander"] = AnimalMethod("wander", "a:wander()", (ctx, a) =>
            {
                LuaValue place = Argument(ctx, 1);
                // With no place, Wander gets zeros for the centre and the radius, which the error
                // message below describes as letting it go anywhere.
                if (place.Type == LuaValueType.Nil) { Engine("a:wander", () => a.Animal.Wander(0, 0, 0)); return; }
                // The height is dropped: the wander area is set by x and z only.
                var (x, _, z) = Place(place, "a:wander");
                LuaValue radius = Argument(ctx, 2);
                // The comparisons are negated so that NaN fails both and is rejected, along with
                // anything outside 1 to 256, such as 0.5 or 300.
                if (radius.Type != LuaValueType.Number || !(radius.Read<double>() >= 1) || !(radius.Read<double>() <= 256))
                    throw new ScriptFail($"a:wander(place, radius): radius is how far from the place it may go, 1 to 256 blocks, like a:wander(\"meadow\", 8)" + (radius.Type == LuaValueType.Nil ? "" : ", not " + Fields.Show(radius)) + "; a:wander() lets it go anywhere");
                // The radius is converted before the closure, so Engine's lambda captures the int
                // rather than re-reading the Lua argument.
                int radiusFix = Fix.From(radius.Read<double>());

                Engine("a:wander", () => a.Animal.Wander(x, z, radiusFix));
            }),
            ["flee"] = AnimalMethod("flee", "a:flee(p)", (ctx, a) =>
            {
                LuaValue from = Argument(ctx, 1);
                if (from.Type == LuaValueType.Nil) throw new ScriptFail("a:flee(from) needs whom or what it runs from: a player, another animal or a place, like a:flee(p)");
                // Aim turns a player, animal or place into the AnimalAim the engine takes.
                AnimalAim aim = Aim(from, "a:flee");

                Engine("a:flee", () => a.Animal.Flee(aim));
            }),
            ["follow"] = AnimalMethod("follow", "a:follow(p, 3)", (ctx, a) =>
            {
                LuaValue whom = Argument(ctx, 1);
                // Unlike flee, follow accepts only a player or an animal; a place is refused with
                // a pointer to a:go.
                if (!whom.TryRead(out LuaPlayer p0) && !whom.TryRead(out LuaAnimal _)) throw new ScriptFail("a:follow(whom, distance): it follows a player or another animal, like a:follow(p, 3)" + (whom.Type == LuaValueType.Nil ? "" : ", not " + Fields.Show(whom)) + "; to send it to a place, a:go(place)");
                // Two blocks is the default distance when none is given.
                double keep = 2;
                if (Argument(ctx, 2).Type != LuaValueType.Nil)
                {
                    // Number checks the type, and the line after it checks the range. Both
                    // messages name the same bounds, NearestFollow to FurthestFollow.
                    keep = Number(ctx, 2, $"a:follow(whom, distance): distance is how near it keeps, {Fields.Show(NearestFollow)} to {Fields.Show(FurthestFollow)} blocks, like a:follow(p, 3)");
                    if (keep < NearestFollow || keep > FurthestFollow) throw new ScriptFail($"a:follow(whom, distance): distance is how near it keeps, {Fields.Show(NearestFollow)} to {Fields.Show(FurthestFollow)} blocks, not {Fields.Show(keep)}");
                }
                AnimalAim aim = Aim(whom, "a:follow");
                int keepFix = Fix.From(keep);
                Engine("a:follow", () => a.Animal.Follow(aim, keepFix));
            }),
            ["go"] = AnimalMethod("go", "a:go(\"pen\")", (ctx, a) =>
            {
                LuaValue place = Argument(ctx, 1);
                if (place.Type == LuaValueType.Nil) throw new ScriptFail("a:go(place) needs where it goes: a spawn, a zone, a generator or a keeper by name, a player, an animal, or { x, z }, like a:go(\"pen\"); a:go(place, 4) at 4 blocks a second");
                var (x, y, z) = Place(place, "a:go");
                // A speed of 0 is passed to Go when the argument is omitted.
                int speed = 0;
                if (Argument(ctx, 2).Type != LuaValueType.Nil)
                {
                    double s = Number(ctx, 2, $"a:go(place, speed): speed is in blocks a second, up to {Fauna.Fastest}, like a:go(\"pen\", 4)");
                    // Negated comparisons reject NaN, zero and negative speeds as well as anything
                    // above Fauna.Fastest.
                    if (!(s > 0) || !(s <= Fauna.Fastest))
                        throw new ScriptFail($"a:go(place, speed): speed is in blocks a second, above 0 and up to {Fauna.Fastest}, not {Fields.Show(s)}");
                    speed = Fix.From(s);
                }
                // The place is wrapped with AnimalAim.At, so go always aims at a fixed point, even
                // when a player or animal was named.
                Engine("a:go", () => a.Animal.Go(AnimalAim.At(x, y, z), speed));
            }),
            ["free"] = AnimalMethod("free", "a:free()", (ctx, a) => Engine("a:free", () => a.Animal.Free())),
            ["jump"] = AnimalMethod("jump", "a:jump()", (ctx, a) => Engine("a:jump", () => a.Animal.Jump())),
            ["move"] = AnimalMethod("move", "a:move(\"pen\")", (ctx, a) =>
            {
                LuaValue place = Argument(ctx, 1);
                if (place.Type == LuaValueType.Nil) throw new ScriptFail("a:move(place) needs where it is carried to: a spawn, a zone, a generator or a keeper by name, a player, an animal, or { x, z }, like a:move(\"pen\")");
                var (x, y, z) = Place(place, "a:move");
                // Unlike go, move passes the coordinates straight to MoveTo with no speed.
                Engine("a:move", () => a.Animal.MoveTo(x, y, z));
            }),
            ["set"] = AnimalMethod("set", "a:set(\"speed\", 4)", (ctx, a) =>
            {
                string key = Name(ctx, 1, "a:set(name, x) names what to change: " + Words.List(AnimalSettings) + ", like a:set(\"speed\", 4)");
                // The key must be one of AnimalSettings; Words.Suggest adds a close name when
                // there is one.
                if (Array.IndexOf(AnimalSettings, key) < 0)
                    throw new ScriptFail($"a:set: \"{key}\" is not something of an animal's that can be set" + Words.Suggest(key, AnimalSettings) + $"; it has {Words.List(AnimalSettings)} " + "(walking and running, in blocks a second, the height a flier keeps above the ground, in blocks, and its accuracy, dodge and aim)");
                // The three fight settings pass the raw number to SetAnimalFight with no range
                // check here.
                if (key == "accuracy" || key == "dodge" || key == "aim")
                {
                    SetAnimalFight("a:set", a, key == "accuracy" ? AnimalFight.Accuracy : key == "dodge" ? AnimalFight.Dodge : AnimalFight.Aim, Number(ctx, 2, "a:set(\"" + key + "\", x): x is a number (below 0 gives its kind's back)"));
                    return;
                }
                if (key == "height")
                {
                    double h = Number(ctx, 2, $"a:set(\"height\", x): x is in blocks above the ground, {Fields.Show(Fauna.LowestFlight)} to {Fields.Show(Fauna.HighestFlight)}; 0 gives back its kind's");
                    // Zero is allowed outside the 1 to Fauna.HighestFlight range, because 0 gives back
                    // the kind's own height.
                    if (h != 0 && (h < Fauna.LowestFlight || h > Fauna.HighestFlight))
                        throw new ScriptFail($"a:set(\"height\", x): x is in blocks above the ground, {Fields.Show(Fauna.LowestFlight)} to {Fields.Show(Fauna.HighestFlight)} (0 gives back its kind's), not {Fields.Show(h)}");
                    // A height of 0 also goes through Fix.From and on to SetHeight.
                    int height = Fix.From(h);
                    Engine("a:set", () => a.Animal.SetHeight(height));
                    return;
                }
                // Any other setting key is checked as a speed from 0 to Fauna.Fastest.
                double value = Number(ctx, 2, $"a:set(\"{key}\", x): x is in blocks a second, 0 to {Fauna.Fastest}; 0 gives back its kind's");
                if (value < 0 || value > Fauna.Fastest)
                    throw new ScriptFail($"a:set(\"{key}\", x): x is in blocks a second, 0 to {Fauna.Fastest} (0 gives back its kind's), not {Fields.Show(value)}");
                // SetSpeed takes both walk and run, so the one not being set is read back from the
                // animal now; for example, a:set("run", 6) passes the current Walk together with
                // Fix.From(6).
                int walk = key == "speed" ? Fix.From(value) : a.Animal.Walk, run = key == "run" ? Fix.From(value) : a.Animal.Run;
                Engine("a:set", () => a.Animal.SetSpeed(walk, run));
            }),
            ["remove"] = AnimalMethod("remove", "a:remove()", (ctx, a) => { Engine("a:remove", () => a.Animal.Remove()); animalValues.Remove(a.Animal); }),
            ["hurt"] = AnimalMethod("hurt", "a:hurt(2)", (ctx, a) =>
            {
                // The amount has no range check here.
                double amount = Number(ctx, 1, "a:hurt(n, by) needs how much health to take, like a:hurt(2); by is who did it (a player, or nothing)");
                // ByPlayer gives null for nil, and also for a player not found in players.
                IMatchPlayer? by = ByPlayer(Argument(ctx, 2), "a:hurt(n, by)");
                Engine("a:hurt", () => a.Animal.Hurt(amount, by));
            }),
            ["heal"] = AnimalMethod("heal", "a:heal(2)", (ctx, a) =>
            {
                double amount = Number(ctx, 1, "a:heal(n) needs how much health to give back, like a:heal(2)");
                Engine("a:heal", () => a.Animal.Heal(amount));
            }),
            ["become"] = AnimalMethod("become", "a:become(\"shorn\")", (ctx, a) =>
            {
                int kind = AnimalNamed(Name(ctx, 1, "a:become(kind) needs a kind of animal in quotes, like a:become(\"shorn\")"), "a:become");

                Engine("a:become", () => a.Animal.Become(kind));
                // a.Kind is updated on the Lua side from the definition's name, so a.kind reads
                // the new kind straight away.
                a.Kind = ShownName(match.Defs.Animals[kind].Name);
            }),
            ["mark"] = AnimalMethod("mark", "a:mark(\"red\")", (ctx, a) =>
            {
                // A colour: "red" or "#FF4040", or nothing to take back one put on.
                LuaValue v = Argument(ctx, 1);
                // Only a string keeps a name; for any other non-nil value name is null, and the
                // error message leaves out the suggestion.
                string? name = v.Type == LuaValueType.String ? v.Read<string>() : null;
                // rgb stays -1 when no argument is given, which Mark receives as the way to take
                // the mark away.
                int rgb = -1;
                if (v.Type != LuaValueType.Nil && !Words.Colour(name, out rgb, true))
                    throw new ScriptFail("a:mark(colour): a colour is written \"#RRGGBB\", like \"#FF4040\", or named: " + Words.List(Words.ColourNames) + (name != null ? Words.Suggest(name, Words.ColourNames) : "") + "; not " + Fields.Show(v) + ". a:mark() takes it away");
                Engine("a:mark", () => a.Animal.Mark(rgb));
                // Marked keeps the text the script wrote, such as "#FF4040" or "red", and becomes
                // null when the mark is taken away; the marked field returns it as written.
                a.Marked = name;
            }),
            ["call"] = AnimalMethod("call", "a:call()", (ctx, a) => Engine("a:call", () => a.Animal.Call())),
            // How tight its shots are.
            ["aim"] = AnimalMethod("aim", "a:aim(0.9)", (ctx, a) => SetAnimalFight("a:aim", a, AnimalFight.Aim, Number(ctx, 1, "a:aim(x): x is how tight its shots are, 0 (wild) to 1 (perfect); below 0 gives its kind's back"))),
            // A light of its body by its place, switched on or off.
            ["lights"] = AnimalMethod("lights", "a:lights(1, false)", (ctx, a) =>
            {
                LuaValue v = Argument(ctx, 1), lit = Argument(ctx, 2);
                if (v.Type != LuaValueType.Number || lit.Type != LuaValueType.Boolean)
                    throw new ScriptFail("a:lights(n, on): n is a light of its body by its place (1 for the first written), on is true or false, like a:lights(1, false); not " + Fields.Show(v) + ", " + Fields.Show(lit));
                // The cast truncates toward zero, so 1.9 selects light 1; no range check is made
                // here.
                int place = (int)v.Read<double>();
                bool on = lit.Read<bool>();
                Engine("a:lights", () => a.Animal.Lights(place, on));
            }),
            ["fly"] = AnimalMethod("fly", "a:fly()", (ctx, a) => Engine("a:fly", () => a.Animal.Fly())),
            ["land"] = AnimalMethod("land", "a:land()", (ctx, a) => Engine("a:land", () => a.Animal.Land())),
            ["swoop"] = AnimalMethod("swoop", "a:swoop(p)", (ctx, a) =>
            {
                LuaValue whom = Argument(ctx, 1);
                // The same check as follow: only a player or an animal can be the target.
                if (!whom.TryRead(out LuaPlayer _) && !whom.TryRead(out LuaAnimal _)) throw new ScriptFail("a:swoop(whom): it dives at a player or another animal, like a:swoop(p)" + (whom.Type == LuaValueType.Nil ? "" : ", not " + Fields.Show(whom)) + "; to send it to a place, a:go(place)");
                AnimalAim aim = Aim(whom, "a:swoop");
                Engine("a:swoop", () => a.Animal.Swoop(aim));
            }),
            ["sleep"] = AnimalMethod("sleep", "a:sleep()", (ctx, a) =>
            {
                // Zero seconds, the value when the argument is omitted, is what Sleep gets for
                // sleeping until woken.
                double seconds = 0;
                if (Argument(ctx, 1).Type != LuaValueType.Nil)
                {
                    seconds = Number(ctx, 1, "a:sleep(seconds): seconds is how long it sleeps, like a:sleep(10); a:sleep() sleeps until it is woken (a:wake()) or told to move");
                    // Rejects NaN, zero, negatives and anything over an hour (3600 seconds).
                    if (!(seconds > 0) || !(seconds <= 3600))
                        throw new ScriptFail($"a:sleep(seconds): seconds is above 0 and up to {Fields.Show(3600d)}, not {Fields.Show(seconds)}; a:sleep() sleeps until it is woken (a:wake()) or told to move");
                }
                Engine("a:sleep", () => a.Animal.Sleep(seconds));
            }),
            ["wake"] = AnimalMethod("wake", "a:wake()", (ctx, a) => Engine("a:wake", () => a.Animal.Wake())),
            ["nearest"] = AnimalMethod("nearest", "a:nearest(players(), 6)", (ctx, a) => Nearest(ctx, a)),
            ["distance"] = AnimalMethod("distance", "a:distance(p)", (ctx, a) =>
            {
                LuaValue v = Argument(ctx, 1);
                if (v.Type == LuaValueType.Nil) throw new ScriptFail("a:distance(what) needs a player, an animal or a place, like a:distance(p)");
                var (x, y, z) = Place(v, "a:distance");
                // Measured from the animal's position at the moment of the call.
                return Blocks(a.Animal.X, a.Animal.Y, a.Animal.Z, x, y, z);
            }),
        };

        // The same dictionary is handed to each of these setups before __index closes over it, so
        // lookups see whatever entries it holds by then.
        ShootingLanguage(methods);
        PlayLanguage(methods);
        BallLanguage(methods);
        HoldingLanguage(methods);
        RidingAnimalLanguage(methods);
        MindsAnimalLanguage(methods);

        animalMeta["__index"] = new LuaFunction("animal", (ctx, ct) =>
        {
            // __index receives the animal value itself as argument 0 and the key as argument 1.
            LuaAnimal a = ctx.GetArgument<LuaAnimal>(0);
            LuaValue key = ctx.GetArgument(1);
            // A non-string key is rendered with Fields.Show, so it falls through to default and
            // shows up in the error.
            string field = key.Type == LuaValueType.String ? key.Read<string>()! : Fields.Show(key);
            switch (field)
            {
                case "kind": return new ValueTask<int>(ctx.Return((LuaValue)a.Kind));
                // The animal's own notes.
                case "data": return new ValueTask<int>(ctx.Return((LuaValue)a.Data));
                case "at": return new ValueTask<int>(ctx.Return((LuaValue)At(a.Animal.X, a.Animal.Y, a.Animal.Z)));
                // Move is cast to an int and looked up in AnimalDoing; any value outside the table
                // reads as "stand".
                case "doing": { int v = (int)a.Animal.Move; return new ValueTask<int>(ctx.Return((LuaValue)(v >= 0 && v < AnimalDoing.Length ? AnimalDoing[v] : "stand"))); }
                case "gone": return new ValueTask<int>(ctx.Return((LuaValue)a.Animal.Gone));
                // Its health, or nothing when it cannot be hurt at all.
                case "health": return new ValueTask<int>(ctx.Return(a.Animal.Health >= 0 ? (LuaValue)a.Animal.Health : LuaValue.Nil));

                case "carrier":
                    // The carrier is mapped back through players; a carrier not found there reads
                    // as nil.
                    return new ValueTask<int>(ctx.Return(a.Animal.Carrier != null && players.TryGetValue(a.Animal.Carrier, out LuaPlayer who) ? who.Value : LuaValue.Nil));

                // The colour it is marked with (a:mark), or nothing, and whether it is in the air right now.
                case "marked": return new ValueTask<int>(ctx.Return(a.Marked != null ? (LuaValue)a.Marked : LuaValue.Nil));
                // A gone animal reads false for flying and asleep, whatever the engine flags hold.
                case "flying": return new ValueTask<int>(ctx.Return((LuaValue)(!a.Animal.Gone && a.Animal.Flying)));
                case "asleep": return new ValueTask<int>(ctx.Return((LuaValue)(!a.Animal.Gone && a.Animal.Asleep)));
                // Whether it is swimming, and the liquid it is in.
                case "swimming": return new ValueTask<int>(ctx.Return((LuaValue)a.Animal.Swimming));
                case "liquid": return new ValueTask<int>(ctx.Return(LiquidName(a.Animal.Liquid)));
                case "under": return new ValueTask<int>(ctx.Return((LuaValue)a.Animal.Under));

                // The animal's own name, and the script state it is in, or nothing.
                case "name": return new ValueTask<int>(ctx.Return(a.Name != null ? (LuaValue)a.Name : LuaValue.Nil));
                case "state": { string? s = a.Animal.StateName; return new ValueTask<int>(ctx.Return(s != null ? (LuaValue)s : LuaValue.Nil)); }
                // The sequence it is playing, which way it faces, whether it is moving and what it is holding.
                case "playing": return new ValueTask<int>(ctx.Return(PlayingName(a)));
                case "facing": return new ValueTask<int>(ctx.Return(AnimalFacing(a)));
                case "moving": return new ValueTask<int>(ctx.Return((LuaValue)a.Animal.Moving));
                case "holding": return new ValueTask<int>(ctx.Return(AnimalHolding(a, false)));
                // What is held in its left paw.
                case "holding_left": return new ValueTask<int>(ctx.Return(AnimalHolding(a, true)));
                // The players on its back, and the one driving it.
                case "riders": return new ValueTask<int>(ctx.Return(RidersOf(a.Animal)));
                case "driver": return new ValueTask<int>(ctx.Return(DriverOf(a.Animal)));

                case "memory": return new ValueTask<int>(ctx.Return(AnimalMemory(a)));

                default:
                    // Methods are checked only after every field name, so a field would shadow a
                    // method of the same name.
                    if (methods.TryGetValue(field, out LuaValue m)) return new ValueTask<int>(ctx.Return(m));
                    // The error lists all fields and methods, with a suggestion when the key is
                    // close to one of them.
                    var names = new List<string>(AnimalFields); names.AddRange(AnimalMethods);
                    throw new ScriptFail($"an animal has no '{field}'" + Words.Suggest(field, names) + $". An animal has {Words.List(AnimalFields)}, and a:" + string.Join(", a:", AnimalMethods));
            }
        });
        animalMeta["__newindex"] = new LuaFunction("animal=", (ctx, ct) =>
        {
            // Fields.Show renders a string key in quotes, which is why each use below trims '"'.
            string field = Fields.Show(ctx.GetArgument(1));
            // A settings name gets pointed to a:set; for example, a.run = 5 says a:set("run", 4)
            // changes how fast it runs. Any other name gets pointed to a.data.
            throw new ScriptFail(Array.IndexOf(AnimalSettings, field.Trim('"')) >= 0
                ? $"a.{field.Trim('"')} cannot be set: an animal's fields cannot be set; a:set(\"{field.Trim('"')}\", 4) changes " + (field.Trim('"') == "height" ? "how high above the ground it keeps as it flies" : "how fast it " + (field.Trim('"') == "speed" ? "walks" : "runs"))
                : "a." + field.Trim('"') + " cannot be set: an animal's fields cannot be set: keep the game's own notes in a.data, like a.data.caught = true");
        });
        // With __metatable set, getmetatable on an animal returns "locked" and setmetatable on it
        // fails.
        animalMeta["__metatable"] = "locked";
    }

    // A method of an animal: it takes the animal as its first operand (called with a colon, a:stand()),
    // checks it, names a mistake by how to call it, and gives the command to the engine.
    private LuaFunction AnimalMethod(string name, string example, System.Action<LuaFunctionExecutionContext, LuaAnimal> body)
    {
        // The action form returns no values to Lua.
        return new LuaFunction(name, (ctx, ct) =>
        {
            // AnimalSelf runs before the body, so every method checks its animal before it reads
            // any other argument.
            body(ctx, AnimalSelf(ctx, name, example));
            return new ValueTask<int>(ctx.Return());
        });
    }

    // A method of an animal that returns one of the animal's own values, nearest and the like.
    private LuaFunction AnimalMethod(string name, string example, System.Func<LuaFunctionExecutionContext, LuaAnimal, LuaValue> body)
    {
        // The function form returns exactly one value, the one the body gives.
        return new LuaFunction(name, (ctx, ct) => new ValueTask<int>(ctx.Return(body(ctx, AnimalSelf(ctx, name, example)))));
    }

    private LuaAnimal AnimalSelf(LuaFunctionExecutionContext ctx, string name, string example)
    {
        // Calling with a dot, a.stand(), leaves argument 0 missing or not an animal, and the
        // message shows the colon form.
        if (!ctx.HasArgument(0) || !ctx.GetArgument(0).TryRead(out LuaAnimal a))
            throw new ScriptFail(name + " is an animal's: call it with a colon, " + example);
        // The match check comes after the type check, and the gone check comes last.
        InMatch("a:" + name);
        if (a.Animal.Gone) throw new ScriptFail("a:" + name + ": that animal is no longer in the match");
        return a;
    }

    /// <summary>
    /// An argument past the end reads as Nil, so the method bodies test optional arguments by type
    /// alone.
    /// </summary>
    private static LuaValue Argument(LuaFunctionExecutionContext ctx, int i) => ctx.HasArgument(i) ? ctx.GetArgument(i) : LuaValue.Nil;

    // An optional player (an animal's assailant): a player, or nothing.
    private IMatchPlayer? ByPlayer(LuaValue v, string call)
    {
        if (v.Type == LuaValueType.Nil) return null;
        if (!v.TryRead(out LuaPlayer who)) throw new ScriptFail(call + ": by is a player, not " + Fields.Show(v));
        // A player who is no longer in players is treated the same as no player at all.
        return players.ContainsKey(who.Player) ? who.Player : null;
    }
}
