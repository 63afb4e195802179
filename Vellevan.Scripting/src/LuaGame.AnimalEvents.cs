/*
 * Lets Lua rules work with the match's animals and lets a level declare kinds of animals. Script
 * calls such as a:nearest and animal(kind, place) turn Lua values into players, animals and places
 * in fixed-point units, and give results back as Lua values. The engine's animal events set the
 * shared match field, then call any script handler registered under the event's name. Each animal
 * gets one cached LuaAnimal in animalValues, so handlers always see the same value and Data table
 * for it. Kind tables go into rawKinds as they are written; kinds declared with like are merged
 * and read in ResolveLikes once every kind is known.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Vellevan.Api;
using Vellevan.Core;
using Lua;

namespace Vellevan.Scripting
{
    public sealed partial class LuaGame : Mod, ISiteMaker, ISiteRules
    {
        /// <summary>
        /// Where an animal is aimed: a player, another animal, or a place. A player or an animal no longer in the match is not one.
        /// </summary>
        private AnimalAim Aim(LuaValue v, string what)
        {
            // A player counts only while the players map still has it. An animal counts only while
            // it is not Gone. Any other value is read by Place, which fails on anything it cannot
            // read as a place.
            if (v.TryRead(out LuaPlayer player))
            {
                if (!players.ContainsKey(player.Player)) throw new ScriptFail($"{what}: that player is no longer in the match");
                return AnimalAim.At(player.Player);
            }
            if (v.TryRead(out LuaAnimal rider))
            {
                if (rider.Animal.Gone) throw new ScriptFail($"{what}: that animal is no longer in the match");
                return AnimalAim.At(rider.Animal);
            }
            (long x, long y, long z) = Place(v, what);
            return AnimalAim.At(x, y, z);
        }

        /// <summary>
        /// a:nearest(list, within): the player or animal of the list nearest to the animal, or nil when none is within <c>within</c> blocks.
        /// The list may be a single player or animal. <c>a:nearest(within)</c>, with no list, weighs the match's players.
        /// </summary>
        private LuaValue Nearest(LuaFunctionExecutionContext ctx, LuaAnimal self)
        {
            // There are two call shapes. If the first argument is a number, it is the radius and
            // the candidates are the match's players. Otherwise it is the list, and an optional
            // second argument is the radius.
            LuaValue first = Argument(ctx, 1);
            var from = new List<LuaValue>();
            LuaValue best;
            double radius;
            if (first.Type == LuaValueType.Number)
            {
                radius = Number(ctx, 1, "a:nearest(within): within is in blocks, like a:nearest(6) for the nearest player within 6");
                // Only match players with an entry in players are added, so the candidates are the
                // Lua values this script already gave out.
                foreach (var player in match.Players)
                    if (players.TryGetValue(player, out var p)) from.Add(p.Value);
            }
            else
            {
                // If within is left out, the radius is infinite, so the nearest candidate wins
                // however far away it is.
                if (Argument(ctx, 2).Type != LuaValueType.Nil) radius = Number(ctx, 2, "a:nearest(list, within): within is in blocks, like a:nearest(players(), 6)");
                else radius = double.PositiveInfinity;
                if (first.TryRead(out LuaPlayer _) || first.TryRead(out LuaAnimal _)) from.Add(first);
                else if (first.Type == LuaValueType.Table)
                {
                    //read as a contiguous list, up to the first nil
                    var list = first.Read<LuaTable>();
                    // The cap is only checked against a non-nil entry, so a list of exactly
                    // MostNearest entries passes and one more fails.
                    for (int i = 1; ; i++)
                    {
                        LuaValue entry = list[i];
                        if (entry.Type == LuaValueType.Nil) break;
                        if (i > MostNearest) throw new ScriptFail($"a:nearest: its list has more than {MostNearest} entries; a list of players or animals is never that long");
                        from.Add(entry);
                    }
                }
                else throw new ScriptFail($"a:nearest: its list holds players or animals, like a:nearest(players(), 6)");
            }
            // The radius is checked after both shapes have set it, so one message covers both.
            if (radius < 0) throw new ScriptFail($"a:nearest: within is in blocks, 0 or more, not " + Fields.Show(radius));

            best = LuaValue.Nil;
            // Distances are compared as squares, so no square root is taken in the loop. The limit
            // shrinks to each new best. With within 6 the limit starts at 36; a player 4 blocks
            // away gives 16 ≤ 36 and lowers the limit to 16; one 5 blocks away (25) is then
            // skipped.
            double limit = radius * radius;
            long sx = self.Animal.X, sy = self.Animal.Y, sz = self.Animal.Z;
            foreach (var value in from)
            {
                //only the players and animals still in the match are weighed
                long tx, ty, tz;
                if (value.TryRead(out LuaPlayer target))
                {
                    // A player who is Out, or who has left the players map, is skipped silently
                    // instead of failing, so a stale list still works.
                    if (target.Player.Out || !players.ContainsKey(target.Player)) continue;
                    tx = target.Player.X; ty = target.Player.Y; tz = target.Player.Z;
                }
                else if (value.TryRead(out LuaAnimal animal))
                {
                    // The animal itself is skipped, so a:nearest(animals) never returns the animal
                    // asking.
                    if (animal.Animal.Gone || animal.Animal == self.Animal) continue;
                    tx = animal.Animal.X; ty = animal.Animal.Y; tz = animal.Animal.Z;
                }
                else throw new ScriptFail($"a:nearest: its list holds players or animals, like a:nearest(players(), 6); this one holds " + Fields.Show(value));
                double d = Blocks(sx, sy, sz, tx, ty, tz);
                // Because the test is <=, a later candidate at exactly the best distance takes its
                // place.
                if (d * d <= limit) { limit = d * d; best = value; }  //nearest wins; on a tie, the later one
            }
            return best;
        }

        private static double Blocks(long x, long y, long z, long ox, long oy, long oz)
        {
            // Positions are fixed-point, with 65536 units to a block. Each coordinate is made a
            // double before subtracting, so the long difference cannot overflow. For example, x =
            // 196608 and ox = 65536 give dx = 2 blocks.
            double dx = ((double)x - ox) / 65536.0, dy = ((double)y - oy) / 65536.0, dz = ((double)z - oz) / 65536.0;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        /// <summary>
        /// Turns a fixed-point position into a Lua table of x, y and z in blocks, the inverse of
        /// the /65536 scale. For example, x = 98304 becomes 1.5.
        /// </summary>
        private LuaTable At(long x, long y, long z)
        {
            // In a site's copy, the position is first mapped through the copy's scope, so scripts
            // see coordinates in the site's own frame.
            if (copy != null)
            {
                (x, y, z) = copy.Scope.ToSiteFix(x, y, z);
            }
            return new LuaTable(0, 3) { ["x"] = x / 65536.0, ["y"] = y / 65536.0, ["z"] = z / 65536.0 };
        }

        /// <summary>
        /// animal(kind, place): puts a new animal of a kind onto the match at a place and returns it. In a site's copy, the new animal
        /// is the copy's own.
        /// </summary>
        private LuaValue PutAnimal(LuaFunctionExecutionContext ctx)
        {
            // InMatch runs before any argument is read, so calling outside a match fails with that
            // reason first.
            InMatch("animal(kind, place)");
            string asked = ctx.GetArgument<string>(0);
            // The kind is looked up before the place, so an unknown kind is reported even when the
            // place is also wrong.
            int kind = AnimalNamed(asked, "animal");
            LuaValue v = Argument(ctx, 1);
            if (v.Type == LuaValueType.Nil)
                throw new ScriptFail($"animal(kind, place) needs where to put it, like animal(\"{asked}\", \"meadow\"): a spawn, a zone, a generator or a keeper by name, a player, an animal, or {{ x, z }}");
            (long px, long py, long pz) = Place(v, "animal");
            // Within checks the position after Place has resolved it, so spawns, zones, players
            // and literal tables all go through the same bounds check.
            Within(px, py, pz, "animal");
            IMatchAnimal made = null;
            // made stays null unless the lambda runs and the match returns an animal. In that case
            // the script gets nil instead of a value.
            Engine("animal", () => made = match.PutAnimal(kind, px, py, pz, 0));
            // In a copy, the new animal is adopted before its Lua value is made, so it is the
            // copy's own from its first use.
            if (made != null && copy != null) Adopt(made);
            return made != null ? AnimalValue(made) : LuaValue.Nil;
        }

        /// <summary>
        /// A kind of animal by its name; when there is none of that name, the failure lists the kinds the game declares.
        /// </summary>
        private int AnimalNamed(string name, string what)
        {
            // Named gets a test for whether a name is a kind, and its result is then looked up
            // again by index.
            name = Named(name, n => match.Defs.AnimalIndex(n) >= 0, what);

            int found = match.Defs.AnimalIndex(name);
            if (found >= 0) return found;
            // The list of names for the message comes from Declared.Animals, the kinds this script
            // declared, not from match.Defs.
            var known = Declared.Animals.ConvertAll(k => k.Name);
            string msg;
            if (known.Count != 0)
                msg = $"{what}: \"{name}\" is not a kind of animal{Words.Suggest(name, known)}; the animals are {Words.List(known)}";
            else
                msg = $"{what}: \"{name}\" is not a kind of animal: the game declares none; declare it at the top like animals {{ {(Words.IsId(name) ? name : "lamb")} = {{ body = \"sheep\" }} }}";
            throw new ScriptFail(msg + KitPieces.BringKind(name));
        }

        /// <summary>
        /// The animal's value, made once per animal and kept while it is in the match.
        /// </summary>
        private LuaValue AnimalValue(IMatchAnimal a)
        {
            // A hit returns the stored LuaValue, so Lua sees one identical value per animal, and
            // fields set in its Data persist between events.
            if (animalValues.TryGetValue(a, out var value)) return value.Value;
            var defs = match.Defs.Animals;
            value = new LuaAnimal
            {
                Animal = a,
                Kind = a.Kind >= 0 && a.Kind < defs.Count ? ShownName(defs[a.Kind].Name) : "",
                Data = new LuaTable(),
                Metatable = animalMeta,
            };
            // The LuaValue is made once and stored on the object, so later lookups return that
            // same value and do not wrap the animal again.
            value.Value = new LuaValue(value);
            animalValues[a] = value;
            return value.Value;
        }

        private void ForgetGone()
        {
            // only when more values are kept than the match has animals
            if (animalValues.Count <= match.Animals.Count) return;
            // Gone animals are gathered in the reused goneScratch list first, because the
            // dictionary cannot be changed while its keys are enumerated.
            goneScratch.Clear();
            foreach (var a in animalValues.Keys)
                if (a.Gone) goneScratch.Add(a);
            foreach (var a in goneScratch) animalValues.Remove(a);
        }

        /// <summary>
        /// The engine asks this before calling Think, so animals only think when the script
        /// registered a think handler.
        /// </summary>
        public override bool Thinks => handlers.ContainsKey("think");

        public override void Think(IMatch m, IMatchAnimal animal)
        {
            // Each event stores the match it came with before anything else, because AnimalValue,
            // PlayerValue and the zone helpers all read the match field.
            match = m;
            Fire("think", new LuaValue[] { AnimalValue(animal) });
        }

        public override void Touched(IMatch m, IMatchPlayer player, IMatchAnimal animal)
        {
            match = m;
            // Touch fires only for a player this script knows. An unknown player drops the event
            // instead of passing nil.
            if (handlers.ContainsKey("touch") && players.TryGetValue(player, out var p))
                Fire("touch", new LuaValue[] { p.Value, AnimalValue(animal) });
        }

        public override void Arrived(IMatch m, IMatchAnimal animal)
        {
            match = m;
            if (handlers.ContainsKey("arrive"))
                Fire("arrive", new LuaValue[] { AnimalValue(animal) });
        }

        public override void AnimalEntered(IMatch m, Zone zone, IMatchAnimal animal)
        {
            match = m;
            // In a site's copy, only zones the copy owns fire zone events, so a copy's handlers do
            // not see the level's other zones.
            if (handlers.ContainsKey("animal_enter") && (copy == null || OwnZone(zone)))
                Fire("animal_enter", new LuaValue[] { ZoneValue(zone), AnimalValue(animal) });
        }

        public override void AnimalLeftZone(IMatch m, Zone zone, IMatchAnimal animal)
        {
            match = m;
            if (handlers.ContainsKey("animal_leave") && (copy == null || OwnZone(zone)))
                Fire("animal_leave", new LuaValue[] { ZoneValue(zone), AnimalValue(animal) });
        }

        public override void AnimalOut(IMatch m, IMatchAnimal animal, OutReason why, IMatchPlayer by)
        {
            match = m;
            if (handlers.ContainsKey("animal_out"))
            {
                // The value is fetched before Fire, so the handler gets the cached value with its
                // Data, before the entry is removed below.
                LuaValue value = AnimalValue(animal);
                string reason;
                switch (why)
                {
                    case OutReason.Void: reason = "void"; break;
                    case OutReason.Zone: reason = "zone"; break;
                    case OutReason.Block: reason = "block"; break;
                    // Any reason other than void, zone or block reaches the script as "beaten".
                    default: reason = "beaten"; break;
                }
                // by may be null or a player this script does not know; PlayerValue passes nil for
                // both.
                Fire("animal_out", new LuaValue[] { value, reason, PlayerValue(by) });
            }
            // The cache entry is dropped even when no handler is registered, so the value of an
            // animal that is out is not kept.
            animalValues.Remove(animal);
        }

        public override void AnimalHit(IMatch m, IMatchAnimal animal, IMatchPlayer by, ItemDef item, double amount)
        {
            match = m;
            if (handlers.ContainsKey("animal_hit"))
                Fire("animal_hit", new LuaValue[] { AnimalValue(animal), PlayerValue(by), item != null ? (LuaValue)ShownName(item.Name) : LuaValue.Nil, amount });
        }

        public override void UsedAnimal(IMatch m, IMatchPlayer player, IMatchAnimal animal, ItemDef item)
        {
            match = m;
            if (handlers.ContainsKey("animal_used") && players.TryGetValue(player, out var p))
                Fire("animal_used", new LuaValue[] { p.Value, AnimalValue(animal), item != null ? (LuaValue)ShownName(item.Name) : LuaValue.Nil });
        }

        public override void AnimalDropped(IMatch m, IMatchPlayer player, IMatchAnimal animal)
        {
            match = m;
            if (handlers.ContainsKey("animal_dropped") && players.TryGetValue(player, out var p))
                Fire("animal_dropped", new LuaValue[] { p.Value, AnimalValue(animal) });
        }

        private LuaValue PlayerValue(IMatchPlayer player)
        {
            if (player == null || !players.TryGetValue(player, out var p)) return LuaValue.Nil;
            return p.Value;
        }

        /// <summary>
        /// Keeps a kind's table as it is written; a kind that is like another is declared now and read once all kinds are known.
        /// </summary>
        private bool Liked(Fields animals, Fields kind, string name)
        {
            var raw = new RawKind
            {
                Name = name,
                Table = animals[name].Read<LuaTable>(),
                Call = animals.Call,
                CallLine = animals.CallLine,
                Path = animals.PathTo(name),
                Owner = this,
            };
            rawKinds[name] = raw;
            // Returning false tells the caller that the kind has no like and is to be read
            // directly.
            if (!kind.Has("like")) return false;
            raw.Like = kind.Text("like", null, null);
            // A placeholder declaration with only Name and Like takes its place in
            // Declared.Animals. ResolveLikes later swaps in the fully read kind at the same index,
            // which keeps the order of declaration.
            Declared.Animals.Add(new AnimalDecl { Name = name, Like = raw.Like });
            return true;
        }

        private ScriptError ResolveLikes()
        {
            try
            {
                // Re-reading the kit bodies comes before any merge is read.
                ReadKitBodiesAgain();
                // An index loop is used because each resolved kind replaces its entry in the list
                // being walked.
                for (int i = 0; i < Declared.Animals.Count; i++)
                {
                    AnimalDecl decl = Declared.Animals[i];
                    // A declaration is resolved only when it has a like, has no Figure yet, and
                    // still has its raw table.
                    if (decl.Like != null && decl.Figure == null && rawKinds.TryGetValue(decl.Name, out var raw))
                    {
                        // A new chain is started for each kind, so cycle detection covers only the
                        // likes reached from that kind.
                        LuaTable merged = Merged(raw, new List<RawKind>());
                        var fields = new Fields(this, merged, "animals." + decl.Name, raw.Call, raw.CallLine, raw.Path, "A kind of animal", AnimalKindFields, false);
                        AnimalDecl read = ReadKind(fields, decl.Name);
                        read.Like = raw.Like;
                        // SaysStates reflects only the kind's own table, not states taken from the
                        // kind it is like.
                        read.SaysStates = raw.Table["states"].Type != LuaValueType.Nil;
                        Declared.Animals[i] = read;
                    }
                }
            }
            catch (ScriptFail fail)
            {
                // Any ScriptFail raised while merging or reading becomes a loading error carrying
                // the failure's line. null means all likes were resolved.
                return script.Error(fail.Message, fail.Line, "loading");
            }
            return null;
        }

        /// <summary>
        /// A kind's table with the fields of the kind it is like beneath its own; their states are merged by name.
        /// </summary>
        private LuaTable Merged(RawKind raw, List<RawKind> chain)
        {
            // A kind without like ends the recursion: its own table is the base that every merge
            // is built on.
            if (raw.Like == null) return raw.Table;
            // The chain is shared down the recursion and holds every kind already on this path, so
            // meeting one again means a circle.
            chain.Add(raw);
            RawKind liked = raw.Owner.LikedKind(raw);
            if (chain.Contains(liked))
            {
                chain.Add(liked);
                var steps = new List<string>();
                // The message describes only the loop itself. For a like b and b like a, the chain
                // becomes [a, b, a], and the steps read "a is like b, b is like a".
                for (int i = chain.IndexOf(liked); i + 1 < chain.Count; i++)
                    steps.Add(chain[i].Name + " is like " + chain[i + 1].Name);
                // The line is found through raw.Owner, which may be the level rather than this
                // script, so the like field is located where it was written.
                throw new ScriptFail($"animals.{raw.Name}.like: {string.Join(", ", steps)}: a circle, so none of them has a body to start from. One of them is a kind of its own, like {liked.Name} = {{ body = \"sheep\" }}",
                    raw.Owner.LineOf(raw.Call, raw.CallLine, Extend(raw.Path, "like")));
            }
            // The liked kind is merged by its own owner, so a site's kind that is like a level
            // kind resolves against the level's kinds.
            LuaTable under = liked.Owner.Merged(liked, chain);
            var merged = new LuaTable();
            foreach (var pair in under)
            {
                string key = pair.Key.Type == LuaValueType.String ? pair.Key.Read<string>() : null;
                // Non-string keys always carry over. A string field of the liked kind is dropped
                // when Leaves says the kind's own table replaces it.
                if (key == null || !Leaves(raw.Table, key)) merged[pair.Key] = pair.Value;
            }
            foreach (var pair in raw.Table)
            {
                string key = pair.Key.Type == LuaValueType.String ? pair.Key.Read<string>() : null;
                // like is never copied, so the merged table does not look like another like to the
                // kind reader.
                if (key == "like") continue;
                // states is merged by name only when both sides have a table, and the kind's own
                // states win. In every other case, a field of the kind's own replaces the liked
                // one whole.
                if (key == "states" && pair.Value.Type == LuaValueType.Table && merged["states"].Type == LuaValueType.Table)
                {
                    var states = new LuaTable();
                    foreach (var state in merged["states"].Read<LuaTable>()) states[state.Key] = state.Value;
                    foreach (var state in pair.Value.Read<LuaTable>()) states[state.Key] = state.Value;
                    merged[pair.Key] = states;
                }
                else merged[pair.Key] = pair.Value;
            }
            return merged;
        }

        /// <summary>
        /// Whether a field of the liked kind is left out because the kind's own table sets a field that replaces it.
        /// </summary>
        private static bool Leaves(LuaTable own, string field)
        {
            // Each LikeLeaves entry pairs an own field with the liked fields it replaces. The
            // field is left out if any pair lists it and the own table sets that pair's key.
            foreach (var (key, leaves) in LikeLeaves)
                if (Array.IndexOf(leaves, field) >= 0 && own[key].Type != LuaValueType.Nil) return true;
            return false;
        }

        /// <summary>
        /// Returns a new path one element longer, without changing the caller's path. It is used to
        /// point a failure at a field inside a kind.
        /// </summary>
        private static object[] Extend(object[] path, object field)
        {
            var longer = new object[path.Length + 1];
            path.CopyTo(longer, 0);
            longer[path.Length] = field;
            return longer;
        }

        private RawKind LikedKind(RawKind raw)
        {
            string like = raw.Like;
            // The script's own kinds are looked up first, except under the kind's own name, so a
            // kind never resolves to itself.
            if (like != raw.Name && rawKinds.TryGetValue(like, out var own)) return own;
            // Next come the level's kinds. A kind can therefore be like a level kind even when it
            // has that kind's own name.
            if (level != null && level.rawKinds.TryGetValue(like, out var levels)) return levels;
            int line = LineOf(raw.Call, raw.CallLine, Extend(raw.Path, "like"));
            if (like == raw.Name)
                throw new ScriptFail($"animals.{raw.Name}.like \"{like}\": a kind cannot be like itself. like names another kind, whose fields it takes, like calf = {{ like = \"cow\", size = 0.6 }}", line);
            if (like.IndexOf('.') >= 0)
                throw new ScriptFail($"animals.{raw.Name}.like \"{like}\" is a site's own kind: a site's things are its own, so the level's kinds may not be like one. Write the kind in the level, and let the site's be like it", line);
            // The kinds suggested are this script's and the level's, minus the kind itself, sorted
            // ordinally so the message always lists them in the same order.
            var kinds = new List<string>(rawKinds.Keys);
            if (level != null) kinds.AddRange(level.rawKinds.Keys);
            kinds.Remove(raw.Name);
            kinds.Sort(StringComparer.Ordinal);
            string msg = kinds.Count == 0
                ? $"animals.{raw.Name}.like \"{like}\" is not a kind of animal: the level declares no other. like names another kind, like calf = {{ like = \"cow\", size = 0.6 }}, with cow = {{ body = \"cow\" }} beside it"
                : $"animals.{raw.Name}.like \"{like}\" is not a kind of animal{Words.Suggest(like, kinds)}; the kinds are {Words.List(kinds)}";
            throw new ScriptFail(msg + KitPieces.BringKind(like), line);
        }

        private void ReadBodyStates(Fields fields, string where, AnimalDecl kind)
        {
            // States is reset and SaysStates set before the nil check, so a kind without states
            // still ends up with an empty list.
            kind.States = new List<BodyStateDef>();
            kind.SaysStates = fields.Has("states");
            LuaValue v = fields["states"];
            if (v.Type == LuaValueType.Nil) return;
            if (v.Type != LuaValueType.Table)
                throw fields.Fail(where + ".states is a table of states by name, like states = { run = { \"stride\", \"sway\" } }, not " + Fields.Show(v), "states");
            var states = new Fields(this, v.Read<LuaTable>(), where + ".states", fields.Call, fields.CallLine, fields.PathTo("states"), "", null, false);
            // Every state is read and checked one by one before the pairwise variant check below
            // runs.
            foreach (string name in Keys(states, "state"))
                kind.States.Add(ReadBodyState(states, where, name, kind));

            //two variants of one situation whose words can hold together and are as many: only one could be seen
            List<BodyStateDef> variants = kind.States.FindAll(x => x.Variant);
            // Each unordered pair of variants is compared once, since j starts after i. For
            // example, two variants of run that both say when = "fleeing" have combined words that
            // can hold and one word each, so the second one fails.
            for (int i = 0; i < variants.Count; i++)
            {
                for (int j = i + 1; j < variants.Count; j++)
                {
                    BodyStateDef one = variants[i];
                    BodyStateDef other = variants[j];
                    if (one.Of == other.Of && BodyStates.CanHold(one.When | other.When) && BodyStates.Count(one.When) == BodyStates.Count(other.When))
                        throw states.Fail($"{where}.states: {one.Name} and {other.Name} are both used in place of {BodyStates.SituationNames[one.Of]} while it is {BodyStates.Words(one.When | other.When).Replace(", ", " and ")}, so only one of them could ever be seen. Keep one, or give the other other words", other.Name);
                }
            }
        }

        private BodyStateDef ReadBodyState(Fields s, string where, string name, AnimalDecl kind)
        {
            string at = where + ".states." + name;
            // The name is checked before its value, so a bad key is reported as a name even when
            // its value is also wrong.
            if (!Words.IsId(name))
                throw s.Fail(where + ".states: \"" + name + "\" must be a short name of small letters, digits and _, like run or panic", name);
            LuaValue v = s[name];
            if (v.Type != LuaValueType.Table)
                throw s.Fail($"{at} is a list of ready movements in braces, like {name} = {{ \"stride\", \"sway\" }}, not {Fields.Show(v)}", name);
            var st = new Fields(this, v.Read<LuaTable>(), at, s.Call, s.CallLine, s.PathTo(name), "A state", StateKeys, true);
            var state = new BodyStateDef { Name = name };
            // A state named after a situation replaces that situation; of and when belong only to
            // differently named variants.
            if (BodyStates.SituationNamed(name) >= 0 && (st.Has("of") || st.Has("when")))
                throw st.Fail(at + " is named as a situation, so it replaces " + name + " whole for this kind; of and when make a variant, a state of another name used in place of a situation while the animal does something, like panic = { \"stride\", \"sway\", \"flap\", of = \"run\", when = \"fleeing\" }", st.Has("of") ? "of" : "when");
            if (st.Has("when") && !st.Has("of"))
                throw st.Fail(at + ".when needs of: the situation it is used in place of while its words hold, like of = \"run\" (the situations are " + Words.List(BodyStates.SituationNames) + ")", "when");
            if (st.Has("of"))
            {
                string of = st.Text("of", null, null);
                int situation = BodyStates.SituationNamed(of);
                if (situation < 0)
                    throw st.Fail($"{at}.of \"{of}\" is not a situation{Words.Suggest(of, BodyStates.SituationNames)}; a variant is used in place of one of {Words.List(BodyStates.SituationNames)}", "of");
                if (!st.Has("when"))
                    throw st.Fail($"{at}.of needs when: what the animal must be doing for it to be used in place of {of} ({Words.List(BodyStates.WordNames)}), like when = \"fleeing\". A state used in place of {of} always is named {of}", "of");
                state.Of = situation;
                state.When = ReadWhen(st, at);
            }

            // moves keeps the order written. ready is a bit set of ready-movement indexes, used to
            // catch duplicates.
            var moves = new List<MoveUse>();
            int ready = 0;
            var written = new List<string>();
            for (int i = 0; i < st.List.Count; i++)
            {
                LuaValue entry = st.List[i];
                string move;
                double amount = 1, speed = 1;
                bool numbered = false;
                if (entry.Type == LuaValueType.String)
                {
                    move = entry.Read<string>();
                }
                else if (entry.Type == LuaValueType.Table)
                {
                    var mf = new Fields(this, entry.Read<LuaTable>(), $"{at}[{i + 1}]", st.Call, st.CallLine, st.PathTo(i + 1), "A movement", MoveKeys, true);
                    // A table entry must hold exactly one list item, the movement's name as a
                    // string; the numbers are named fields.
                    if (mf.List.Count != 1 || mf.List[0].Type != LuaValueType.String)
                        throw st.Fail(at + ": a movement with numbers is written { \"flap\", speed = 0.5, amount = 1.3 }: its name in quotes, then its numbers", i + 1);
                    move = mf.List[0].Read<string>();
                    numbered = true;
                    // amount and speed are only read for a ready movement. A numbered entry naming
                    // anything else fails below.
                    if (BodyStates.MoveNamed(move) >= 0)
                    {
                        amount = MoveNumber(mf, at, move, "amount", 0, 3, "how far it turns or moves things");
                        speed = MoveNumber(mf, at, move, "speed", 0.1, 5, "how fast its own clock runs");
                    }
                }
                else
                {
                    throw st.Fail(at + " lists ready movements by name in quotes, or with numbers { \"flap\", speed = 0.5 }; not " + Fields.Show(entry) + ". A movement of the level's own (moves { ... }) is named alone, in quotes", i + 1);
                }

                int index = BodyStates.MoveNamed(move);
                if (index < 0)
                {
                    //a movement of the level's own, filled in once the level's movements are read
                    if (numbered)
                        throw st.Fail($"{at}: \"{move}\" is not a ready movement{Words.Suggest(move, BodyStates.MoveNames)}; numbers are for the ready ones ({Words.List(BodyStates.MoveNames)}), and a movement of the level's own is named alone and plays as it is written", i + 1);
                    if (!Words.IsId(move))
                        throw st.Fail($"{at}: \"{move}\" is not a movement's name: a ready movement ({Words.List(BodyStates.MoveNames)}) or one of the level's own (moves {{ ... }})", i + 1);
                    // The level's own movements are checked for duplicates by name in written,
                    // since they have no ready index to set a bit for.
                    if (written.Contains(move))
                        throw st.Fail(at + " lists " + move + " twice: list each movement once", i + 1);
                    written.Add(move);
                    // Place records the index the placeholder will take, so the movement can be
                    // put in at that slot once the level's movements are read.
                    kind.Written.Add(new WrittenUse { State = state, Place = moves.Count, Name = move, Where = at, Line = st.Line(i + 1) });
                    // The placeholder uses the default scale of 80 for amount and 40 for speed,
                    // with Written at int.MaxValue, until it is filled in.
                    moves.Add(new MoveUse(default(BodyMove), 80, 40) { Written = int.MaxValue });
                }
                else
                {
                    if ((ready & 1 << index) != 0)
                        throw st.Fail(at + " lists " + move + " twice: list each movement once, with its numbers", i + 1);
                    ready |= 1 << index;
                    // Amounts are kept scaled by 80 and speeds by 40, rounded into a byte. For
                    // example, amount 1.3 becomes 104, speed 0.5 becomes 20, and the default 1
                    // becomes 80 and 40. The ranges 0–3 and 0.1–5 give at most 240 and 200.
                    moves.Add(new MoveUse((BodyMove)index, (byte)Math.Round(amount * 80), (byte)Math.Round(speed * 40)));
                }
            }
            state.Moves = moves.ToArray();
            ReadPlayed(st, at, state, kind);
            return state;
        }

        /// <summary>
        /// The fields only a state the rules play may have: holds, stays, seconds and sound.
        /// </summary>
        private void ReadPlayed(Fields st, string at, BodyStateDef state, AnimalDecl kind)
        {
            foreach (string key in new[] { "holds", "stays", "seconds", "sound" })
            {
                // Each of the four keys is checked before any is read, so writing one on a state
                // that is not played fails, naming that key.
                if (st.Has(key) && !state.Played)
                    throw st.Fail($"{at}.{key} is for a state the rules play (a:play(\"...\")): {state.Name} is "
                        + (state.Variant ? "used in place of " + BodyStates.SituationNames[state.Of] + " while its words hold" : "a situation")
                        + ", which the game starts by itself. Give it a name of its own without of, like roar = { \"roar\", holds = true }", key);
            }
            state.Holds = st.Flag("holds", false);
            state.Stays = st.Flag("stays", false);
            if (st.Has("seconds"))
                state.Seconds = (int)Math.Round(st.Number("seconds", 1, 0.1, 600) * 100);
            if (st.Has("sound"))
            {
                state.Sound = st.Text("sound", null, null);
                // The sound is kept with its source line, so a later check can point at it.
                kind.StateSounds.Add((state, st.Line("sound")));
            }
        }

        private static double MoveNumber(Fields mf, string at, string move, string field, double least, double most, string what)
        {
            LuaValue v = mf[field];
            // A missing field gives 1, the game's own value. A number is accepted only within
            // least and most inclusive; for example, an amount of 3.5 fails.
            if (v.Type == LuaValueType.Nil) return 1;
            if (v.Type == LuaValueType.Number && v.Read<double>() >= least && v.Read<double>() <= most) return v.Read<double>();
            throw mf.Fail($"{at}: {move}'s {field} is {what}, {Fields.Show(least)} to {Fields.Show(most)} (1: as the game's own), like {{ \"{move}\", {field} = {(field == "amount" ? "1.3" : "0.5")} }}; not {Fields.Show(v)}", field);
        }

        /// <summary>
        /// A variant's when: one word or a list of them, as bits of what the animal is doing.
        /// </summary>
        private int ReadWhen(Fields st, string at)
        {
            LuaValue v = st["when"];
            var words = new List<string>();
            if (v.Type == LuaValueType.String)
            {
                words.Add(v.Read<string>());
            }
            else if (v.Type == LuaValueType.Table)
            {
                var list = new Fields(this, v.Read<LuaTable>(), at + ".when", st.Call, st.CallLine, st.PathTo("when"), "", Array.Empty<string>(), true);
                foreach (LuaValue entry in list.List)
                {
                    if (entry.Type != LuaValueType.String)
                        throw st.Fail(at + ".when is a word in quotes, or a list of them, like when = \"fleeing\"; not " + Fields.Show(entry), "when");
                    words.Add(entry.Read<string>());
                }
            }
            else
            {
                throw st.Fail(at + ".when is a word in quotes, or a list of them, like when = \"fleeing\"; not " + Fields.Show(v), "when");
            }
            // An empty list fails here, before any bits are built, so a variant always has at
            // least one word.
            if (words.Count == 0)
                throw st.Fail(at + ".when names at least one word: " + Words.List(BodyStates.WordNames), "when");

            int when = 0;
            foreach (string word in words)
            {
                // Each word becomes one bit in the result, and a word named twice fails instead of
                // being ignored.
                int bit = BodyStates.WordNamed(word);
                if (bit < 0)
                    throw st.Fail($"{at}.when: \"{word}\" is not one of the words{Words.Suggest(word, BodyStates.WordNames)}; a word is what the animal is doing: fleeing, following, going (sent somewhere by the rules) or wandering, or ridden (anyone rides it)", "when");
                if ((when & 1 << bit) != 0)
                    throw st.Fail(at + ".when says \"" + word + "\" twice", "when");
                when |= 1 << bit;
            }
            // Words that can never hold together are rejected, and one particular bit adds the
            // note that a ridden animal's own mind waits.
            if (!BodyStates.CanHold(when))
                throw st.Fail(at + ".when: " + BodyStates.Words(when).Replace(", ", " and ") + " never hold together (an animal does one thing at a time"
                    + ((when & 16) != 0 ? ", and while it is ridden its own mind waits: it is not fleeing, following, going or wandering" : "")
                    + "), so this state would never be used: give it one of them", "when");
            return when;
        }

        private void CountBodyStates()
        {
            // The count is taken over all declared kinds together. BodyStates.Counted counts a
            // state that lists no movements as one.
            int count = 0;
            foreach (AnimalDecl kind in Declared.Animals)
                count += BodyStates.Counted(kind.States);
            if (count > 20000)
                throw new ScriptFail("animals: the kinds' states list " + count.ToString("N0", CultureInfo.InvariantCulture)
                    + " movements together (a state that lists none counts as one); a level's list at most " + 20000.ToString("N0", CultureInfo.InvariantCulture)
                    + ". Let kinds share states with like, or take some states away", declaredAt.TryGetValue("animals", out int line) ? line : 0);
        }
    }
}
