/*
 * Handles a level's movements, the Lua `a:play` call, the lights of players, bodies and blocks,
 * and a place's physics factors. Movement names that animal states, grips or player states play
 * decide which movements go into the definitions, and each written use is then pointed at its
 * movement's position. The same set of played names feeds the notes about unplayed movements, and
 * `MoveNumbers` feeds both the 60,000-number limit and the summary text. All three light readers
 * build their light through `LightFrom`, each with its own shadow rule. `UsesMoves` and
 * `UsesMovingLights` scan the script source at most once and keep the answer in a nullable field.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Vellevan.Api;
using Vellevan.Core;
using Lua;

namespace Vellevan.Scripting
{
    public sealed partial class LuaGame : Mod, ISiteMaker, ISiteRules
    {
        // Whether two movements both turn, or both shift, the same part or the whole body, and which.
        static bool Twice(MoveDef a, MoveDef b, Figure figure, out string what)
        {
            // `what` is set before the loop so it is never left unassigned, and on a false return
            // it stays empty.
            what = "";
            // The loop runs one pass more than there are parts, and that final index, equal to
            // Parts.Count, stands for the whole body rather than a part.
            for (int i = 0; i <= figure.Parts.Count; i++)
            {
                bool whole = i == figure.Parts.Count;
                // The flags gather over every track of each movement, so one track that turns and
                // another that shifts the same part both count.
                bool aTurns = false, aShifts = false, bTurns = false, bShifts = false;
                // On a part pass a whole-body track never counts, and on the whole-body pass only
                // whole-body tracks count. `Reaches` decides whether a part track's target, part,
                // role and side reach part i.
                foreach (var track in a.Tracks)
                    if (whole ? track.Target == MoveTarget.Whole : track.Target != MoveTarget.Whole && Vellevan.Core.Moves.Reaches(figure, track.Target, track.Part, track.Role, track.Side, i))
                    { aTurns |= track.Turns; aShifts |= track.Shifts; }
                foreach (var track in b.Tracks)
                    if (whole ? track.Target == MoveTarget.Whole : track.Target != MoveTarget.Whole && Vellevan.Core.Moves.Reaches(figure, track.Target, track.Part, track.Role, track.Side, i))
                    { bTurns |= track.Turns; bShifts |= track.Shifts; }
                // The ternary keeps the whole-body pass from indexing Parts[Count].
                var part = whole ? "the whole body" : "its " + figure.Parts[i].Name;
                // Turning is checked before shifting, and parts in order before the whole body, so
                // only the first clash is reported. For example, if both movements turn part 2,
                // named "head", the result is true with what = "turn its head".
                if (aTurns && bTurns) { what = "turn " + part; return true; }
                if (aShifts && bShifts) { what = "shift " + part; return true; }
            }
            return false;
        }

        // A level's movements hold at most 60,000 numbers; past that, the largest are named.
        void CountMoves()
        {
            // Only declared movements are counted; kit movements are not part of this sum.
            int numbers = MoveNumbers();
            // A total of exactly 60,000 passes. At 60,001 the method throws.
            if (numbers <= 60000) return;
            var moves = new List<MoveDecl>(Declared.Moves);
            // The sort puts the most numbers first and breaks ties by ordinal name, so the same
            // level always names the same three movements.
            moves.Sort((x, y) => y.Numbers != x.Numbers ? y.Numbers.CompareTo(x.Numbers) : string.CompareOrdinal(x.Name, y.Name));
            // At most three are named, fewer if fewer are declared. Each gets its count in
            // invariant N0 form, so 61234 reads "61,234".
            var largest = moves.GetRange(0, Math.Min(3, moves.Count)).ConvertAll(x => x.Name + " (" + x.Numbers.ToString("N0", CultureInfo.InvariantCulture) + ")");
            // The error points at the line where "moves" was declared, or at 0 if no line was
            // recorded.
            throw new ScriptFail(
                $"moves: the level's movements hold {numbers.ToString("N0", CultureInfo.InvariantCulture)} numbers together (one for each value a track gives at a moment); " +
                $"a level's hold at most {60000.ToString("N0", CultureInfo.InvariantCulture)}. The largest: {Words.List(largest)}. Give their tracks fewer moments, " +
                "let kinds share a movement written by role, or take some away",
                declaredAt.TryGetValue("moves", out int line) ? line : 0);
        }

        int MoveNumbers()
        {
            // Sums Numbers over the declared movements. With none declared the total is 0.
            int numbers = 0;
            foreach (var move in Declared.Moves) numbers += move.Numbers;
            return numbers;
        }

        // Every movement something plays goes into the definitions, and each written use points at its movement.
        void DefineMoves(Definitions defs)
        {
            // With neither declared nor kit movements, the definitions are left untouched and no
            // use is rewritten.
            if (Declared.Moves.Count == 0 && kitMoves.Count == 0) return;
            // Ordinal comparison makes movement names case-sensitive. The set holds every name
            // something can play: animals' written state uses, weapon grips and player states.
            var used = new HashSet<string>(StringComparer.Ordinal);
            foreach (var animal in Declared.Animals) foreach (var use in animal.Written) used.Add(use.Full);
            used.UnionWith(GripMoveNames());
            used.UnionWith(PlayerStateMoveNames());
            var indices = new Dictionary<string, int>(StringComparer.Ordinal);
            // Declared movements come before kit movements, so when both are used they take
            // definition indices in that order.
            var all = new List<MoveDecl>(Declared.Moves);
            all.AddRange(kitMoves);
            foreach (var move in all)
            {
                // A movement nothing plays, or one without a built definition, is skipped entirely
                // and takes no index.
                if (!used.Contains(move.Name) || move.Def == null) continue;
                move.Def.Name = move.Name;
                // The body becomes a figure index in the definitions, or -1 when the movement
                // names no body.
                move.Def.Body = move.BodyName != null ? defs.FigureIndex(move.BodyName) : -1;
                // Only Effect and Aimed cues are resolved to effect indices. EffectNames is read
                // at the cue's own position, so the two arrays line up by index.
                for (int i = 0; i < move.Def.Cues.Length; i++)
                    if (move.Def.Cues[i].Kind == CueKind.Effect || move.Def.Cues[i].Kind == CueKind.Aimed)
                        move.Def.Cues[i].Effect = defs.EffectIndex(move.EffectNames[i]);
                // The index is taken before Add, so it equals the movement's position in
                // defs.Moves.
                indices[move.Name] = defs.Moves.Count;
                defs.Moves.Add(move.Def);
            }
            foreach (var animal in Declared.Animals) foreach (var use in animal.Written)
                if (indices.TryGetValue(use.Full, out int index)) use.State.Moves[use.Place].Written = index + 1;
        }

        bool UsesMoves()
        {
            // Declared movements, or any state that says play, settle the question without
            // scanning source.
            if (Declared.Moves.Count > 0 || Declared.Animals.Exists(k => k.States.Exists(s => s.SaysPlay))) return true;
            // A null callsPlay means the source has not been scanned yet. After the first scan its
            // answer is reused.
            if (callsPlay == null)
            {
                callsPlay = false;
                if (Source != null) foreach (var file in Source.All)
                    {
                        // The pattern is matched with comments removed, so a commented-out call
                        // does not count. It matches a colon call such as "a : play (" but not a
                        // bare "play(".
                        if (System.Text.RegularExpressions.Regex.IsMatch(SourceMap.WithoutComments(file.Text), @":\s*play\s*\("))
                        { callsPlay = true; break; }
                    }
            }
            return callsPlay == true;
        }

        public string MovesSaid()
        {
            // Returns null when no movements are declared.
            if (Declared.Moves.Count == 0) return null;
            int numbers = MoveNumbers();
            // With 2 movements holding 45,000 numbers this reads: the level's 2 movements hold
            // 45,000 numbers of the 60,000 a level may (15,000 left).
            return $"the level's {Declared.Moves.Count} {(Declared.Moves.Count == 1 ? "movement holds" : "movements hold")} {numbers.ToString("N0", CultureInfo.InvariantCulture)} numbers of the {60000.ToString("N0", CultureInfo.InvariantCulture)} a level may ({(60000 - numbers).ToString("N0", CultureInfo.InvariantCulture)} left)";
        }

        public List<string> MoveNotes()
        {
            var notes = new List<string>();
            // This is the same played set that DefineMoves builds, so a movement noted here is one
            // DefineMoves leaves out.
            var played = new HashSet<string>(StringComparer.Ordinal);
            foreach (var animal in Declared.Animals) foreach (var use in animal.Written) played.Add(use.Full);
            played.UnionWith(GripMoveNames());
            played.UnionWith(PlayerStateMoveNames());
            // Only declared movements get this note; kit movements never do.
            foreach (var move in Declared.Moves)
                if (!played.Contains(move.Name)) notes.Add(
                    $"moves.{move.Name} is in no kind's states, no weapon's grip and no player's state, so nothing plays it: list it in a state, like stand = {{ \"breathe\", \"{ShownName(move.Name)}\" }}, in a grip, or in rules.states");
            foreach (var animal in Declared.Animals)
            {
                // Animals without a figure have no parts to compare roles against.
                if (animal.Figure == null) continue;
                var said = new HashSet<string>(StringComparer.Ordinal);
                foreach (var use in animal.Written)
                {
                    // The movement is looked up among declared movements only, by the use's full
                    // name.
                    var move = Declared.Moves.Find(x => x.Name == use.Full);
                    if (move?.Def == null) continue;
                    foreach (var track in move.Def.Tracks)
                    {
                        // Only role tracks are checked, and a track is passed over as soon as any
                        // part of the figure moves as that role.
                        if (track.Target != MoveTarget.Role || animal.Figure.Parts.Exists(p => p.Moves == track.Role)) continue;
                        // The role's enum value is used one-based into RoleNames.
                        var role = Vellevan.Core.Moves.RoleNames[(int)track.Role - 1];
                        // Keying `said` on use name and role reports each pair once per animal,
                        // even when several tracks or uses repeat it.
                        if (said.Add(use.Name + "/" + role)) notes.Add(
                            $"animals.{animal.Name}: {use.Name} moves every {role}, and the body {animal.Body} has no part that moves as a {role}, so that track moves nothing on a {animal.Name}");
                    }
                }
            }
            return notes;
        }

        void PlayLanguage(Dictionary<string, LuaValue> methods)
        {
            methods["play"] = new LuaFunction("play", (ctx, ct) =>
            {
                // A colon call passes the animal as argument 0. A dot call or a non-animal fails
                // here.
                if (!ctx.HasArgument(0) || !ctx.GetArgument(0).TryRead<LuaAnimal>(out var animal)) throw new ScriptFail(
                    "play is an animal's: call it with a colon, a:play(\"sneeze\")", 0);
                InMatch("a:play");
                // A gone animal returns false instead of raising an error.
                if (animal.Animal.Gone) return new(ctx.Return(false));
                // A site's rules play only its own animals' states.
                if (copy != null && !own.Contains(animal.Animal)) throw new ScriptFail(
                    "a:play: that animal is not this site's: a site's rules play the states of the site's own animals (those its structure or its rules put)", 0);
                var argument = Argument(ctx, 1);
                // With no state given, Play(-1, 0) stops what plays, and the engine's result is
                // returned.
                if (argument.Type == LuaValueType.Nil)
                {
                    bool stopped = false;
                    Engine("a:play", () => stopped = animal.Animal.Play(-1, 0));
                    return new(ctx.Return(stopped));
                }
                var def = match.Defs.Animals[animal.Animal.Kind];
                // Only states marked Played are offered in the messages below.
                var names = def.States.FindAll(s => s.Played).ConvertAll(s => s.Name);
                var shown = ShownName(def.Name);
                // The offered text either lists those states or explains how to give the kind one
                // when there are none.
                var offered = names.Count == 0
                    ? $"a {shown} has no state the rules play: give its kind one, a state of a name that is no situation's and without of, like states = {{ sneeze = {{ \"sneeze\" }} }}"
                    : $"the states the rules may play on a {shown} are {Words.List(names)}";
                if (argument.Type != LuaValueType.String) throw new ScriptFail(
                    $"a:play(state) names a state of its kind in quotes, like {"a:play(\"sneeze\")"}, not {Fields.Show(argument)}; a:play() stops what plays. {Capital(offered)}", 0);
                var name = argument.Read<string>();
                // The name must match a state exactly and that state must be Played; otherwise the
                // call fails.
                var index = def.States.FindIndex(s => s.Name == name);
                if (index < 0 || !def.States[index].Played)
                {
                    // There are three failure cases: the name is a situation the game starts by
                    // itself, the state stands in for a situation under conditions (Of and When),
                    // or no state has that name, in which case a close name is suggested.
                    int situation = BodyStates.SituationNamed(name);
                    var other = index >= 0 ? def.States[index] : null;
                    var why = situation >= 0
                        ? $"{name} is a state the game starts by itself (the situations: {Words.List(BodyStates.SituationNames)}); the rules play a state of another name. {Capital(offered)}"
                        : other != null
                            ? $"{name} is used in place of {BodyStates.SituationNames[other.Of]} while it is {BodyStates.Words(other.When).Replace(", ", " and ")}, which the game sees by itself. {Capital(offered)}"
                            : $"a {shown} has no state \"{name}\"{Words.Suggest(name, names)}; {offered}";
                    throw new ScriptFail($"a:play(\"{name}\"): {why}", 0);
                }
                // The defaults are one round and no aim.
                int times = 1;
                BreathAim? target = null;
                var options = Argument(ctx, 2);
                if (options.Type != LuaValueType.Nil)
                {
                    if (options.Type != LuaValueType.Table) throw new ScriptFail(
                        $"a:play(\"{name}\", options): after the state come its options in braces, like a:play(\"{name}\", {{ times = 3 }}), not {Fields.Show(options)}", 0);
                    // Each key must be a string found in PlayFields, and a non-string key is shown
                    // as it is in the error.
                    foreach (var pair in options.Read<LuaTable>())
                    {
                        var key = pair.Key.Type == LuaValueType.String ? pair.Key.Read<string>() : null;
                        if (key == null || Array.IndexOf(PlayFields, key) < 0) throw new ScriptFail(
                            $"a:play(\"{name}\", ...): {key ?? Fields.Show(pair.Key)} is not something a play has{(key == null ? "" : Words.Suggest(key, PlayFields))}; it has {Words.List(PlayFields)}, like {{ times = 3 }}", 0);
                        // "target" goes through PlayTarget. Any other accepted key is read as
                        // times, a whole number from 1 to Moves.MostRounds, so 0 or 2.5 fails.
                        if (key == "target") target = PlayTarget(pair.Value, name, animal);
                        else if (!Fields.Whole(pair.Value, out times) || times < 1 || times > Moves.MostRounds) throw new ScriptFail(
                            $"a:play(\"{name}\", {{ times = ... }}): times is how many rounds it plays, a whole number from 1 to {Moves.MostRounds}, not {Fields.Show(pair.Value)}", 0);
                    }
                }
                // Sleep is checked only after the arguments, so a malformed call reports its own
                // error first.
                if (animal.Animal.Asleep) throw new ScriptFail(
                    $"a:play(\"{name}\"): the {shown} is asleep, and an animal asleep plays nothing: wake it first (a:wake())", 0);
                bool played = false;
                // Without a target the animal plays directly. With a target the play goes through
                // the breathing system's PlayAimed with the same state and rounds.
                if (target == null) Engine("a:play", () => played = animal.Animal.Play(index, times));
                else Engine("a:play", () => played = Breathing().PlayAimed(animal.Animal, index, times, target.Value));
                return new(ctx.Return(played));
            });
        }

        // The text with its first letter in capitals.
        static string Capital(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

        // What an animal's rules are playing right now: nil when it is gone or plays nothing.
        LuaValue PlayingName(LuaAnimal animal)
        {
            // Nil before any match is known, and nil for a gone animal.
            if (animal.Animal.Gone || match == null) return LuaValue.Nil;
            int index = animal.Animal.Playing;
            var states = match.Defs.Animals[animal.Animal.Kind].States;
            // A Playing index outside the kind's states, such as a negative one when nothing
            // plays, also gives nil.
            if (index < 0 || index >= states.Count) return LuaValue.Nil;
            return states[index].Name;
        }
        // Every state change, passed to a "played" handler.
        public override void Played(IMatch m, IMatchAnimal animal, int state)
        {
            // The match is stored so that later Lua calls, such as PlayingName, read the current
            // definitions.
            match = m;
            // Without a "played" handler nothing more is done.
            if (!handlers.ContainsKey("played")) return;
            var states = m.Defs.Animals[animal.Kind].States;
            // A state index outside the list is passed as an empty name, not as nil.
            Fire("played", AnimalValue(animal), state >= 0 && state < states.Count ? states[state].Name : "");
        }

        // Every cue, passed to a "cue" handler.
        public override void Cue(IMatch m, IMatchAnimal animal, string name)
        {
            // The match is stored even when no "cue" handler exists.
            match = m;
            if (handlers.ContainsKey("cue")) Fire("cue", AnimalValue(animal), name);
        }

        // A light given as a table under key, read like any other light.
        Vellevan.Core.MovingLight ReadMovingLight(Fields parent, string where, string key, ShadowRule shadows)
        {
            var value = parent[key];
            if (value.Type != LuaValueType.Table) throw parent.Fail(
                $"{where}.{key} is a table of what the light is, like {key} = {{ cone = 28, reach = 26, colour = \"#FFF4DC\" }} (a flashlight) or {{ reach = 9, flicker = 0.2 }} (a lantern), not {Fields.Show(value)}", key);
            // The nested fields carry the path where.key and accept only LightFields.
            var f = new Fields(this, value.Read<LuaTable>(), where + "." + key, parent.Call, parent.CallLine, parent.PathTo(key), "A light", LightFields);
            return LightFrom(f, where + "." + key, shadows);
        }

        Vellevan.Core.MovingLight LightFrom(Fields f, string where, ShadowRule shadows)
        {
            // The shadow rule comes from the caller: On for body lights, Own for a player's light
            // and Off for block beams. A "shadows" field can replace it.
            var made = new Vellevan.Core.MovingLight() { Shadows = shadows };
            // Cone and blink are set only when given, so a light without them keeps MovingLight's
            // own values.
            if (f.Has("cone")) made.Cone = (float)f.Number("cone", 30, 1, MovingLight.MostCone);
            // Reach defaults to 8, brightness to 1 and flicker to 0 within 0 to 1, each kept
            // within its MovingLight limits.
            made.Reach = (float)f.Number("reach", 8, MovingLight.LeastReach, MovingLight.MostReach);
            made.Brightness = (float)f.Number("brightness", 1, MovingLight.LeastBrightness, MovingLight.MostBrightness);
            made.Flicker = (float)f.Number("flicker", 0, 0, 1);
            if (f.Has("blink")) made.Blink = (float)f.Number("blink", 0.5, MovingLight.LeastBlink, MovingLight.MostBlink);
            if (f.Has("colour"))
            {
                // One colour or a list it steps through (blink sets how long each
                // holds), at most eight.
                var value = f["colour"];
                var colours = new List<int>();
                // The same example text closes every colour error below.
                const string shapes = "colour = \"#FFF4DC\", a colour's name, or a list it steps through, colour = { \"#FF2020\", \"#2040FF\" } with blink = 0.5";
                if (value.Type == LuaValueType.String) colours.Add(Colour(value.Read<string>(), where, shapes, f));
                else if (value.Type == LuaValueType.Table)
                {
                    var table = value.Read<LuaTable>();
                    // Only the table's array part, 1 to ArrayLength, is read. Keyed entries are
                    // not looked at.
                    for (int i = 1; i <= table.ArrayLength; i++)
                    {
                        if (table[i].Type != LuaValueType.String) throw f.Fail(
                            $"{where}.colour: {shapes}; not {Fields.Show(table[i])}", "colour");
                        colours.Add(Colour(table[i].Read<string>(), where, shapes, f));
                    }
                    // An empty list fails, and so does a ninth colour.
                    if (colours.Count == 0 || colours.Count > 8) throw f.Fail(
                        @$"{where}.colour lists 1 to 8 colours, like colour = {{ ""#FF2020"", ""#2040FF"" }}", "colour");
                }
                else throw f.Fail($"{where}.colour: {shapes}; not {Fields.Show(value)}", "colour");
                made.Colours = colours.ToArray();
            }
            // A light that steps through two or more colours needs a positive blink, because blink
            // sets how long each colour holds.
            if (made.Colours.Length > 1 && made.Blink <= 0) throw f.Fail(
                $"{where}.colour lists colours to step through: say how long each shows, like blink = 0.5", "colour");
            if (f.Has("shadows"))
            {
                var value = f["shadows"];
                // true gives On, false gives Off and "own" gives Own; any other value fails.
                if (value.Type == LuaValueType.Boolean) made.Shadows = value.Read<bool>() ? ShadowRule.On : ShadowRule.Off;
                else if (value.Type == LuaValueType.String && value.Read<string>() == "own") made.Shadows = ShadowRule.Own;
                else throw f.Fail($"{where}.shadows is \"own\" (only in its carrier's own game), true (in every game) or false; not " + Fields.Show(value), "shadows");
            }
            return made;
        }

        int Colour(string text, string where, string example, Fields f)
        {
            if (!Words.Colour(text, out int parsed, true)) throw f.Fail(
                $@"{where}.colour ""{text}"" is not a colour{Words.Suggest(text, Words.ColourNames)}: {example}", "colour");
            // Only the low 24 bits are kept, so 0xFF123456 becomes 0x123456.
            return parsed & 0xFFFFFF;
        }

        // Each body's own lights: each on a part, at given squares from it,
        // straight ahead unless a tilt or a turn says otherwise.
        void ReadBodyLights(Fields b, Figure figure, string where)
        {
            // A body's lights are optional.
            if (!b.Has("lights")) return;
            var lights = b.Table("lights", @"lights = { { part = ""body"", at = { -5, 4, 12 }, cone = 35, reach = 30 } }");
            var all = new Fields(this, lights, where + ".lights", b.Call, b.CallLine, b.PathTo("lights"), "A body's lights", Array.Empty<string>(), true);
            // The list must hold one to eight lights.
            if (all.List.Count == 0 || all.List.Count > 8) throw b.Fail(
                where + ".lights lists 1 to 8 lights: lights = { { part = \"body\", at = { -5, 4, 12 }, cone = 35, reach = 30 } }", "lights");
            for (int i = 0; i < all.List.Count; i++)
            {
                if (all.List[i].Type != LuaValueType.Table) throw all.Fail(
                    $"{where}.lights[{i + 1}] is a table: " + "lights = { { part = \"body\", at = { -5, 4, 12 }, cone = 35, reach = 30 } }", i + 1);
                var f = new Fields(this, all.List[i].Read<LuaTable>(), $"{where}.lights[{i + 1}]", b.Call, b.CallLine, b.PathTo("lights"), "A body's light", BodyLightFields);
                var partName = f.Text("part", null, "part = \"body\" (the part it is on)");
                int part = figure.PartNamed(partName);
                // Parts are listed with repeated names dropped, for the suggestion and the list in
                // the message.
                if (part < 0) { var parts = new List<string>(); foreach (var p in figure.Parts) if (!parts.Contains(p.Name)) parts.Add(p.Name); throw f.Fail($@"{where}.lights[{i + 1}].part ""{partName}"" is not a part of {figure.Name}{Words.Suggest(partName, parts)}; its parts are {Words.List(parts)}", "part"); }
                // Without "at" the light sits at the part's middle; with it, three numbers each
                // within -64 to 64.
                var at = f.Has("at") ? Decimals(f, "at", 3, "at = { -5, 4, 12 } (squares from the part's middle: x to the right, y up, z ahead)", -64, 64, 0.25) : new double[3];
                // Tilt and turn are rounded to whole numbers, so a tilt of 12.6 becomes 13.
                float tilt = (float)Math.Round(f.Number("tilt", 0, -89, 89)), turn = (float)Math.Round(f.Number("turn", 0, -180, 180));
                // Body lights cast shadows unless their own "shadows" field says otherwise.
                figure.Lights.Add(new BodyLight { Part = part, X = (float)at[0], Y = (float)at[1], Z = (float)at[2], Tilt = tilt, Turn = turn, Light = LightFrom(f, $"{where}.lights[{i + 1}]", ShadowRule.On) });
            }
        }
        void MovingLightMethods(Dictionary<string, LuaValue> methods)
        {
            methods["light"] = Method("light", "p:light({ reach = 6, colour = \"#80FFC0\" })", (ctx, p) =>
            {
                // A table builds a light. false or a missing argument leaves `made` null, so
                // SetOwnLight(null) takes the light away. true and any other value fail.
                var light = ctx.HasArgument(1) ? ctx.GetArgument(1) : default;
                Vellevan.Core.MovingLight made = null;
                if (light.Type == LuaValueType.Table)
                {
                    var f = new Fields(this, light.Read<LuaTable>(), "p:light", "p:light", script.CallerLine(), null, "A light", LightFields);
                    made = LightFrom(f, "p:light", ShadowRule.Own);
                }
                else if ((light.Type != LuaValueType.Boolean || light.Read<bool>()) && light.Type != LuaValueType.Nil) throw new ScriptFail(
                    "p:light({ reach = 6, colour = \"#80FFC0\" }) gives a player a light of their own; p:light(false) takes it away; not " + Fields.Show(light), 0);
                Engine("p:light", () => p.Player.SetOwnLight(made));
            });
            methods["light_on"] = Method("light_on", "p:light_on(false)", (ctx, p) =>
            {
                var on = ctx.HasArgument(1) ? ctx.GetArgument(1) : default;
                // With no argument the call reads the hand light's state instead of setting it.
                if (on.Type == LuaValueType.Nil)
                {
                    bool now = true;
                    Engine("p:light_on", () => now = p.Player.LightOn);
                    return now;
                }
                if (on.Type != LuaValueType.Boolean) throw new ScriptFail(
                    "p:light_on(on) switches the light in their hand on (true) or off (false), like p:light_on(not p:light_on()); p:light_on() reads it; not " + Fields.Show(on), 0);
                bool value = on.Read<bool>();
                Engine("p:light_on", () => p.Player.LightOn = value);
                // Setting returns nothing to Lua.
                return default;
            });
        }

        // A block's own light, shining the way the block faces.
        void ReadBlockBeam(Fields b, string where, BlockDecl made)
        {
            var value = b["beam"];
            if (value.Type != LuaValueType.Table) throw b.Fail($"{where}.beam is a table of the light the block shines the way it faces, like beam = {{ cone = 30, reach = 48, tilt = 40, colour = \"#FFE8B0\" }} (a floodlight), not {Fields.Show(value)}", "beam");
            var f = new Fields(this, value.Read<LuaTable>(), where + ".beam", b.Call, b.CallLine, b.PathTo("beam"), "A block's beam", BeamFields);
            // A list of colours is refused before LightFrom, because a beam is worked into the
            // world's light once.
            if (f.Has("colour") && f["colour"].Type == LuaValueType.Table) throw f.Fail($"{where}.beam.colour is one colour, like colour = \"#FFE8B0\": a block's beam is worked into the world's light once and does not step through colours (a light that blinks goes on a body: lights = {{ ... }})", "colour");
            // Beams default to no shadows, and tilt and turn are rounded like a body light's.
            made.Beam = LightFrom(f, where + ".beam", ShadowRule.Off);
            made.BeamTilt = (float)Math.Round(f.Number("tilt", 0, -89, 89));
            made.BeamTurn = (float)Math.Round(f.Number("turn", 0, -180, 180));
        }

        // Whether any block's beam, any body light aimed off ahead, or any glowing part is declared.
        bool UsesLightAim()
        {
            // Any block beam, any body light tilted or turned, or any glowing part makes this
            // true.
            foreach (var block in Declared.Blocks) if (block.Beam != null) return true;
            foreach (var body in Declared.Bodies) if (body.Figure != null)
            {
                foreach (var light in body.Figure.Lights) if (light.Tilt != 0 || light.Turn != 0) return true;
                foreach (var part in body.Figure.Parts) if (part.Glow) return true;
            }
            return false;
        }

        bool UsesMovingLights()
        {
            // Item lights, body lights, or a script call to light, light_on or lights all count;
            // the source scan runs once and is cached in callsLights.
            foreach (var item in Declared.Items) if (item.Light != null) return true;
            foreach (var body in Declared.Bodies) if (body.Figure != null && body.Figure.Lights.Count > 0) return true;
            if (callsLights == null)
            {
                callsLights = false;
                if (Source != null) foreach (var file in Source.All)
                    {
                        // As with play, the call is matched only in colon form with comments
                        // removed.
                        if (System.Text.RegularExpressions.Regex.IsMatch(SourceMap.WithoutComments(file.Text), @":\s*(light|light_on|lights)\s*\("))
                        { callsLights = true; break; }
                    }
            }
            return callsLights == true;
        }

        Physics ReadPhysics(Fields parent, string where)
        {
            var value = parent["physics"];
            if (value.Type != LuaValueType.Table) throw parent.Fail(
                $"{where} is a table of factors of the level's, like physics = {{ gravity = 0, drag = 0.02, push = 0.25 }}, not {Fields.Show(value)}", "physics");
            var f = new Fields(this, value.Read<LuaTable>(), where, parent.Call, parent.CallLine, parent.PathTo("physics"), "A place's physics", PhysicsFields);
            // Each factor defaults to 1 and is kept within its own range, for example gravity from
            // -4 to 8, before Fix.From converts it.
            return new Physics
            {
                Gravity = Fix.From(f.Number("gravity", 1, -4, 8)),
                Drag = Fix.From(f.Number("drag", 1, 0, 20)),
                Push = Fix.From(f.Number("push", 1, 0, 10)),
                Ground = Fix.From(f.Number("ground", 1, 0, 4)),
                Jump = Fix.From(f.Number("jump", 1, 0, 10)),
            };
        }
    }
}
