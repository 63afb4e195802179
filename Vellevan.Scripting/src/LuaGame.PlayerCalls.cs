/*
 * Nested helper classes of a Lua-scripted game mod: a reader for underground terrain entries, line
 * lookups for animal declarations, small name-matching predicates for items and blocks, the
 * Lua-facing methods of a looping-sound handle, and the player methods that scripts call as
 * p:name(...). Each Lua-facing method checks its arguments first and throws ScriptFail with a
 * message that names the call, shows an example and often suggests near names. Most then do their
 * engine work inside LuaGame.Engine. When a value is produced there, it is captured into a local
 * in the lambda and returned once Engine comes back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lua;
using Vellevan.Api;
using Vellevan.Core;

namespace Vellevan.Scripting;

public sealed partial class LuaGame : Vellevan.Api.Mod, Vellevan.Api.ISiteMaker, Vellevan.Api.ISiteRules {
    /// <summary>
    /// Holds what reading terrain.underground needs: the terrain declaration (for its seed), the
    /// cave and part names the formula parser may refer to, the fields table being read, the game,
    /// and the script line used in Fields paths.
    /// </summary>
    sealed class UndergroundReader {
        public TerrainDecl d;
        public List<string> caveNames;
        public List<string> partNames;
        public Fields f;
        public LuaGame game;
        public int line;

        /// <summary>
        /// Returns the rule's "where" text unchanged, or null when the rule has none. The text is
        /// parsed once only to check it; a parse failure throws with the parser's own message
        /// prefixed by the caller's path.
        /// </summary>
        internal string Where(Fields rule, string at) {
            string where = rule.Text("where", null, null);
            if (where == null) return null;
            string said;
            TerrainFormula is_ = TerrainFormula.Parse(
                where, d.Seed, LuaGame.MostSide, LuaGame.MostSide, out said, caveNames);
            if (is_ == null) throw rule.Fail(at + ".where: " + said, "where");
            // A formula whose PartsUsed holds the index partNames.Count + 4 reads shade. The
            // message explains why that is refused: shade comes from the surface.
            if (Array.IndexOf(is_.PartsUsed, partNames.Count + 4) >= 0) {
                throw rule.Fail(at + ".where cannot read shade: the shade comes from what grows on the " +
                    "surface", "where");
            }
            return where;
        }

        /// <summary>
        /// Lazily yields one (fields, path, first block name) triple for each table in the named
        /// list. A missing list yields nothing. Because this is an iterator, the size check and
        /// each entry's checks run only as the caller enumerates, and a bad entry throws after
        /// earlier ones were already yielded.
        /// </summary>
        internal System.Collections.Generic.IEnumerable<System.ValueTuple<Fields, string, string>> Entries(
            string field, string[] allowed, string like) {
            LuaTable list = f.Table(field, null);
            if (list == null) yield break;
            Fields fs = new Fields(game, list, "terrain.underground." + field, "terrain", line,
                f.PathTo(field), "", new string[0], true);
            // The cap of 16 is checked on the whole list before any entry is read, so an over-long
            // list yields nothing at all.
            if (fs.List.Count > 16) {
                throw f.Fail("terrain.underground." + field + ": at most " + 16, field);
            }
            for (int i = 0; i < fs.List.Count; i++) {
                // Paths are 1-based to match Lua indexing: with i = 0 and field "x", the path is
                // "terrain.underground.x[1]". The same i + 1 goes to Fail and PathTo so errors
                // point at the script's own index.
                string at = "terrain.underground." + field + "[" + (i + 1) + "]";
                if (fs.List[i].Type != LuaValueType.Table) {
                    throw fs.Fail(at + " must be like " + like + "; not " + Fields.Show(fs.List[i]),
                        i + 1);
                }
                Fields e = new Fields(game, fs.List[i].Read<LuaTable>(), at, "terrain", line,
                    fs.PathTo(i + 1), "", allowed, true);
                // The positional part must be exactly one string, the block name. Named keys are
                // limited by allowed when e is built, so { "stone", 3 } or { } is refused here.
                if (e.List.Count != 1 || e.List[0].Type != LuaValueType.String) {
                    throw e.Fail(at + " names one block first, like " + like, null);
                }
                yield return (e, at, e.List[0].Read<string>());
            }
        }
    }

    /// <summary>
    /// Finds the script line for one field of an animal declaration by asking game.LineOf for the
    /// path animals → animal name → field, starting from line.
    /// </summary>
    sealed class AnimalLines {
        public LuaGame game;
        public int line;
        internal int LineOf(AnimalDecl k, string field) {
            return game.LineOf("animals", line, new object[] { k.Name, field });
        }
    }

    /// <summary>
    /// Binds one animal so field and option lines can be asked by field name alone. LineOfField and
    /// LineOfOption both do the same lookup.
    /// </summary>
    sealed class AnimalFieldLines {
        public AnimalDecl k;
        public LuaGame.AnimalLines lines;

        internal int LineOfField(string field) {
            return lines.LineOf(k, field);
        }

        internal int LineOfOption(string field) {
            return lines.LineOf(k, field);
        }
    }

    /// <summary>
    /// Name-based predicates for one item: IsCurveBlock matches the item's Block name only when
    /// that block is also a cube, and IsAmmo matches the item's Ammo name.
    /// </summary>
    sealed class CurveItem {
        public ItemDecl item;

        internal bool IsCurveBlock(BlockDecl b) {
            return b.Name == item.Block && b.Shape == BlockShape.Cube;
        }

        internal bool IsAmmo(ItemDecl x) {
            return x.Name == item.Ammo;
        }
    }

    /// <summary>
    /// Predicates comparing names with this item's LowerTo item and Trail block.
    /// </summary>
    sealed class LowerItem {
        public ItemDecl item;

        internal bool IsLowerTo(ItemDecl x) {
            return x.Name == item.LowerTo;
        }

        internal bool IsTrail(BlockDecl b) {
            return b.Name == item.Trail;
        }
    }

    /// <summary>
    /// Matches an item against the LowerTo name of next.
    /// </summary>
    sealed class NextItem {
        public ItemDecl next;

        internal bool IsLowerTo(ItemDecl x) {
            return x.Name == next.LowerTo;
        }
    }

    /// <summary>
    /// The Lua side of a looping sound. methods holds the callable values that Index hands back
    /// when a script reads h.stop or h.set.
    /// </summary>
    sealed class SoundHandle {
        public LuaGame game;
        public Dictionary<string, LuaValue> methods;

        /// <summary>
        /// h:stop(seconds): a missing or nil argument means a fade of 0. Otherwise it must be a
        /// number from 0 to RulesSounds.MostSeconds inclusive, so h:stop(0.2) fades over 0.2
        /// seconds and h:stop(-1) throws. It returns no Lua values.
        /// </summary>
        internal ValueTask<int> Stop(LuaFunctionExecutionContext ctx, CancellationToken ct) {
            LuaSound h = LuaGame.SoundSelf(ctx, "stop", "h:stop() or h:stop(0.2)");
            double fade = 0;
            if (ctx.HasArgument(1) && ctx.GetArgument(1).Type != LuaValueType.Nil) {
                LuaValue v = ctx.GetArgument(1);
                if (v.Type != LuaValueType.Number || v.Read<double>() < 0 ||
                    v.Read<double>() > RulesSounds.MostSeconds) {
                    throw new ScriptFail("h:stop(seconds) fades it out over 0 to " +
                        RulesSounds.MostSeconds + " seconds, like h:stop(0.2); not " + Fields.Show(v), 0);
                }
                fade = v.Read<double>();
            }
            // The fade is narrowed to float only at the engine call; the range check ran on the
            // double.
            LuaGame.Engine("h:stop", () => game.match.StopSound(h.Id, (float)fade));
            return new ValueTask<int>(ctx.Return());
        }

        /// <summary>
        /// h:set(table, seconds): volume and pitch start at -1, and a key left out of the table is
        /// passed to SetSound as -1. For example, h:set({ pitch = 2 }, 0.3) calls SetSound(id, -1,
        /// 2, 0.3).
        /// </summary>
        internal ValueTask<int> Set(LuaFunctionExecutionContext ctx, CancellationToken ct) {
            LuaSound h = LuaGame.SoundSelf(ctx, "set", "h:set({ volume = 1, pitch = 1.5 }, 0.3)");
            if (!ctx.HasArgument(1) || ctx.GetArgument(1).Type != LuaValueType.Table) {
                throw new ScriptFail("h:set takes a table of what changes, like h:set({ volume = 1, " +
                    "pitch = 1.5 }) or h:set({ pitch = 2 }, 0.3) over 0.3 seconds", 0);
            }
            double volume = -1, pitch = -1, seconds = 0;
            LuaValue spec = ctx.GetArgument(1);
            foreach (var e in spec.Read<LuaTable>()) {
                // A non-string key reads as "", which falls to the error branch, so h:set({ 5 })
                // throws naming an empty key.
                string k = e.Key.TryRead<string>(out string s) ? s : "";
                // game.Option checks the range: volume 0 to 1 and pitch 0.25 to 4. A repeated key
                // cannot occur in a Lua table, so each key is set at most once.
                if (k == "volume") volume = game.Option(e.Value, h.Name, "volume", 0, 1,
                    "0 to 1, of the level's own loudness");
                else if (k == "pitch") pitch = game.Option(e.Value, h.Name, "pitch", 0.25, 4,
                    "0.25 to 4 (1: as made)");
                else throw new ScriptFail("h:set({ " + k + " = ... }): a sound's volume and pitch " +
                    "change" + Words.Suggest(k, new[] { "volume", "pitch" }), 0);
            }
            // The same 0 to MostSeconds rule as h:stop applies to the duration of the change; nil
            // or missing means an immediate change (0).
            if (ctx.HasArgument(2) && ctx.GetArgument(2).Type != LuaValueType.Nil) {
                LuaValue v = ctx.GetArgument(2);
                if (v.Type != LuaValueType.Number || v.Read<double>() < 0 ||
                    v.Read<double>() > RulesSounds.MostSeconds) {
                    throw new ScriptFail("h:set({ ... }, seconds): over 0 to " + RulesSounds.MostSeconds +
                        " seconds; not " + Fields.Show(v), 0);
                }
                seconds = v.Read<double>();
            }
            LuaGame.Engine("h:set", () => game.match.SetSound(h.Id, (float)volume, (float)pitch,
                (float)seconds));
            return new ValueTask<int>(ctx.Return());
        }

        /// <summary>
        /// Answers field reads on a sound: argument 0 is the sound and argument 1 the key.
        /// "playing" and "name" are read directly. Any other name returns a method from methods or
        /// throws with a suggestion from the known reads and methods. A non-string key is turned
        /// into its shown form and looked up as a name.
        /// </summary>
        internal ValueTask<int> Index(LuaFunctionExecutionContext ctx, CancellationToken ct) {
            var s = ctx.GetArgument<LuaSound>(0);
            LuaValue k = ctx.GetArgument(1);
            string name = k.Type == LuaValueType.String ? k.Read<string>() : Fields.Show(k);
            switch (name) {
                case "playing":
                    // With no running match, playing reads as false instead of asking the engine.
                    return new ValueTask<int>(ctx.Return(game.match != null && game.match.SoundPlaying(s.Id)));
                case "name":
                    return new ValueTask<int>(ctx.Return(s.Name));
            }
            if (methods.TryGetValue(name, out LuaValue method)) {
                return new ValueTask<int>(ctx.Return(method));
            }
            var known = new List<string>(LuaGame.SoundReads);
            known.AddRange(LuaGame.SoundMethods);
            throw new ScriptFail("a looping sound has no '" + name + "'" +
                Words.Suggest(name, known) +
                ": it has h.playing, h.name, h:stop() and h:set({ ... })", 0);
        }
    }

    /// <summary>
    /// Stores one set of volume, pitch and seconds for sound h so it can be applied later through
    /// the handle's game. Apply reads handle.game.match at the moment it runs.
    /// </summary>
    sealed class SoundChange {
        public LuaSound h;
        public double volume, pitch, seconds;
        public LuaGame.SoundHandle handle;
        internal void Apply() {
            handle.game.match.SetSound(h.Id, (float)volume, (float)pitch, (float)seconds);
        }
    }

    // ---- players and what they are doing ---------------------------------

    sealed partial class PlayerCalls {
        /// <summary>
        /// The game whose match, definitions and helper lookups every player call reads.
        /// </summary>
        public LuaGame game;
        public Dictionary<string, LuaValue> methods;
        /// <summary>
        /// Predicates handed to game.Named. Each is filled on first use with HasKit or HasRefillKit
        /// and then reused.
        /// </summary>
        public Func<string, bool> isKit, isRefillKit;

        /// <summary>
        /// p:spawn(name, after): the name must be a string; after is optional seconds read by
        /// OptionalNumber. The spawn found on the map is passed by reference to Player.Spawn inside
        /// Engine.
        /// </summary>
        internal void Spawn(LuaFunctionExecutionContext ctx, LuaPlayer p) {
            Vellevan.Core.Spawn spawn = default;
            if (!ctx.HasArgument(1) || ctx.GetArgument(1).Type != LuaValueType.String) {
                throw new ScriptFail("p:spawn needs the name of a spawn on the map, like " +
                    "p:spawn(\"red_spawn\")", 0);
            }
            string name = ctx.GetArgument<string>(1);
            double after = LuaGame.OptionalNumber(ctx, 2,
                "p:spawn(name, after): after is the seconds to wait, like p:spawn(\"red_spawn\", 2)");
            // FindSpawn fills spawn, which is passed on to Player.Spawn.
            if (!game.match.Map.FindSpawn(name, out spawn)) {
                // Spawns without a name are left out of the list shown in the error.
                var names = new List<string>();
                foreach (Vellevan.Core.Spawn s in game.match.Map.Spawns) {
                    if (s.Name != null) names.Add(s.Name);
                }
                throw new ScriptFail("p:spawn: the map has no spawn named \"" + name + "\"" +
                    Words.Suggest(name, names) + "; its spawns are " + Words.List(names), 0);
            }
            // The lambda captures the local spawn, which FindSpawn has already filled, so the
            // value passed is the one found.
            LuaGame.Engine("p:spawn", () => p.Player.Spawn(in spawn, after));
        }

        internal void Tell(LuaFunctionExecutionContext ctx, LuaPlayer p) {
            // TextFrom reads argument 1 for the message; the player is only told inside Engine.
            var text = game.TextFrom(ctx, 1, "p:tell");
            LuaGame.Engine("p:tell", () => p.Player.Tell(text));
        }

        internal void Equip(LuaFunctionExecutionContext ctx, LuaPlayer p) {
            // The name goes through game.Named with the kit predicate first, then is checked
            // against Kits. The error differs when the game declares no kits at all.
            string kit = game.Named(
                LuaGame.Name(ctx, 1, "p:equip needs a kit's name, like p:equip(\"fighter\")"),
                isKit ?? (isKit = HasKit), "p:equip");
            if (!game.match.Defs.Kits.ContainsKey(kit)) {
                var k = new List<string>(game.match.Defs.Kits.Keys);
                throw new ScriptFail(k.Count == 0
                    ? "p:equip: the game declares no kits; declare one like kit \"" + kit + "\" { \"planks\" }"
                    : "p:equip: there is no kit \"" + kit + "\"" + Words.Suggest(kit, k) +
                      "; the kits are " + Words.List(k), 0);
            }
            LuaGame.Engine("p:equip", () => p.Player.Equip(kit));
        }

        internal bool HasKit(string n) {
            return game.match.Defs.Kits.ContainsKey(n);
        }

        internal void Give(LuaFunctionExecutionContext ctx, LuaPlayer p) {
            // p:give(item, n): n defaults to 1. A fractional n or NaN throws because NaN !=
            // Math.Floor(NaN).
            string item = game.Item(ctx, "p:give");
            double n = ctx.HasArgument(2) && ctx.GetArgument(2).Type != LuaValueType.Nil
                ? LuaGame.Number(ctx, 2, "p:give(item, n): n is how many") : 1;
            if (n != Math.Floor(n)) throw new ScriptFail("p:give(item, n): n must be a whole number, not " + Fields.Show(n), 0);
            // Negative counts pass through. The count is clamped to the int range before the cast,
            // so 1e12 or infinity becomes 2147483647.
            LuaGame.Engine("p:give", () => p.Player.Give(item, (int)Math.Max(-2147483648.0, Math.Min(2147483647.0, n))));
        }

        /// <summary>
        /// p:count(name) returns the counter's value as a Lua number, read directly without Engine.
        /// p:count(name, add) needs a whole add, such as 1 or -5, applies it inside Engine, and
        /// returns the new total captured in now.
        /// </summary>
        internal LuaValue Count(LuaFunctionExecutionContext ctx, LuaPlayer p) {
            int n;
            int counter = game.CounterNamed(
                LuaGame.Name(ctx, 1, "p:count(name, add) needs a counter's name, like " +
                    "p:count(\"coin\") or p:count(\"coin\", 1)"), "p:count");
            if (!ctx.HasArgument(2) || ctx.GetArgument(2).Type == LuaValueType.Nil) {
                return (LuaValue)(double)p.Player.Count(counter);
            }
            if (!Fields.Whole(ctx.GetArgument(2), out n)) {
                throw new ScriptFail("p:count(name, add): add must be a whole number, like 1 or -5, " +
                    "not " + Fields.Show(ctx.GetArgument(2)), 0);
            }
            int now = 0;
            LuaGame.Engine("p:count", () => now = p.Player.AddCount(counter, n));
            return (LuaValue)(double)now;
        }

        internal void Menu(LuaFunctionExecutionContext ctx, LuaPlayer p) {
            // game.MenuNamed resolves the name to an index, which is what OpenMenu takes.
            int menu = game.MenuNamed(
                LuaGame.Name(ctx, 1, "p:menu(name) needs a menu's name, like p:menu(\"shop\")"), "p:menu");
            LuaGame.Engine("p:menu", () => p.Player.OpenMenu(menu));
        }

        /// <summary>
        /// p:carry(kind): a missing or nil argument gives kind -1, which is passed to Carry to take
        /// away what is carried. Otherwise the kind indexes Defs.Things and must be declared carry
        /// = true.
        /// </summary>
        internal void Carry(LuaFunctionExecutionContext ctx, LuaPlayer p) {
            LuaValue v = ctx.HasArgument(1) ? ctx.GetArgument(1) : LuaValue.Nil;
            int kind = v.Type == LuaValueType.Nil ? -1 : game.PickupNamed(
                LuaGame.Name(ctx, 1, "p:carry(kind) needs a kind of pickup, like p:carry(\"crown\"), " +
                    "or nothing to take it away"), "p:carry");
            if (kind >= 0 && !game.match.Defs.Things[kind].Carry) {
                throw new ScriptFail("p:carry: \"" + game.match.Defs.Things[kind].Name +
                    "\" is not carried: declare it with carry = true", 0);
            }
            LuaGame.Engine("p:carry", () => p.Player.Carry(kind));
        }

        internal void Wear(LuaFunctionExecutionContext ctx, LuaPlayer p) {
            LuaValue v = ctx.HasArgument(1) ? ctx.GetArgument(1) : LuaValue.Nil;
            // A missing or nil argument gives a null item, which is passed to Wear. Otherwise the
            // item must be of kind Armour, and the error lists every armour item.
            string item = v.Type == LuaValueType.Nil ? null : game.Item(ctx, "p:wear");
            if (item != null && game.match.Defs.Item(item).Kind != ItemKind.Armour) {
                var all = game.match.Defs.Items.FindAll(i => i.Kind == ItemKind.Armour)
                    .ConvertAll(i => i.Name);
                throw new ScriptFail(all.Count == 0
                    ? "p:wear: \"" + item + "\" is not armour, and the game declares none: declare it " +
                      "like chain = { kind = \"armour\", protection = 0.2 }"
                    : "p:wear: \"" + item + "\" is not armour" + Words.Suggest(item, all) +
                      "; the armour is " + Words.List(all), 0);
            }
            LuaGame.Engine("p:wear", () => p.Player.Wear(item));
        }

        internal void SetNumber(LuaFunctionExecutionContext ctx, LuaPlayer p) {
            // Delegates to the game-level SetNumber with this player.
            game.SetNumber(ctx, p);
        }

        internal void Travel(LuaFunctionExecutionContext ctx, LuaPlayer p) {
            // p:travel(world, spawn): world must be a string. A non-string spawn is ignored and
            // passed as null. "main" is always accepted; any other world must be in WorldNames.
            var world = ctx.HasArgument(1) && ctx.GetArgument(1).Type == LuaValueType.String
                ? ctx.GetArgument<string>(1) : null;
            if (world == null) {
                throw new ScriptFail("p:travel(world) names the world to go into, like " +
                    "p:travel(\"deep_halls\"): a world of the level's own, or \"main\" for game.lua's map", 0);
            }
            var spawn = ctx.HasArgument(2) && ctx.GetArgument(2).Type == LuaValueType.String
                ? ctx.GetArgument<string>(2) : null;
            if (world != "main" && !game.WorldNames.Contains(world)) {
                throw new ScriptFail("p:travel(\"" + world + "\"): the level has no such world" +
                    (game.WorldNames.Count > 0
                        ? ": it has \"main\" (game.lua's map) and " + Words.List(game.WorldNames) +
                          Words.Suggest(world, game.WorldNames.ToArray())
                        : " of its own (a world is worlds/<name>/world.lua)"), 0);
            }
            // Player.Travel reports failure as a string instead of throwing, so the ScriptFail is
            // raised inside the Engine lambda.
            LuaGame.Engine("p:travel", () => {
                string said = p.Player.Travel(world, spawn);
                if (said != null) throw new ScriptFail("p:travel(\"" + world + "\"): " + said, 0);
            });
        }

        internal void Move(LuaFunctionExecutionContext ctx, LuaPlayer p) {
            // game.Place turns the argument into x, y, z, and Within checks those bounds before
            // the engine is touched.
            var at = game.Place(ctx.HasArgument(1) ? ctx.GetArgument(1) : LuaValue.Nil, "p:move");
            long x = at.Item1, y = at.Item2, z = at.Item3;
            game.Within(x, y, z, "p:move");
            LuaGame.Engine("p:move", () => p.Player.Move(x, y, z));
        }

        internal void Add(LuaFunctionExecutionContext ctx, LuaPlayer p) {
            string name = game.AttributeName(ctx, "p:add");
            double x = LuaGame.Number(ctx, 2, "p:add(name, x): x is how much to add, like p:add(\"strength\", 1)");
            // Add and SetAttribute share ChangeAttribute. The final flag is false here, adding x,
            // and true in SetAttribute, setting it.
            LuaGame.Engine("p:add", () => p.Player.ChangeAttribute(name, x, false));
        }

        internal void SetAttribute(LuaFunctionExecutionContext ctx, LuaPlayer p) {
            string name = game.AttributeName(ctx, "p:set_attribute");
            double x = LuaGame.Number(ctx, 2, "p:set_attribute(name, x): x is what it is now, like " +
                "p:set_attribute(\"strength\", 12)");
            LuaGame.Engine("p:set_attribute", () => p.Player.ChangeAttribute(name, x, true));
        }

        /// <summary>
        /// p:attribute(name) returns the attribute's current value. p:attribute(name, x, seconds)
        /// adds x for that long and returns nil.
        /// </summary>
        internal LuaValue Attribute(LuaFunctionExecutionContext ctx, LuaPlayer p) {
            string name = game.AttributeName(ctx, "p:attribute");
            if (ctx.HasArgument(2) && ctx.GetArgument(2).Type != LuaValueType.Nil) {
                double x = LuaGame.Number(ctx, 2, "p:attribute(name, x, seconds): x is what is added " +
                    "for a time");
                double seconds = LuaGame.Number(ctx, 3, "p:attribute(name, x, seconds): seconds is " +
                    "how long, like p:attribute(\"strength\", 5, 30)");
                // Written as !(seconds > 0) || !(seconds <= 3600) so NaN also fails; 30 passes,
                // while 0 and 3601 throw.
                if (!(seconds > 0) || !(seconds <= 3600)) {
                    throw new ScriptFail("p:attribute(name, x, seconds): seconds is more than 0 and" +
                        " at most 3600, not " + Fields.Show(seconds), 0);
                }
                LuaGame.Engine("p:attribute", () => p.Player.AttributeFor(name, x, seconds));
                return LuaValue.Nil;
            }
            double now = 0;
            LuaGame.Engine("p:attribute", () => now = p.Player.Attribute(name));
            return (LuaValue)now;
        }

        /// <summary>
        /// p:points() returns the current unspent points. p:points(n) gives n, which must be whole
        /// with |n| at most 1000: -1000 passes, 1000.5 and NaN throw.
        /// </summary>
        internal LuaValue Points(LuaFunctionExecutionContext ctx, LuaPlayer p) {
            if (!ctx.HasArgument(1) || ctx.GetArgument(1).Type == LuaValueType.Nil) {
                int have = 0;
                LuaGame.Engine("p:points", () => have = p.Player.Points);
                return (LuaValue)(double)have;
            }
            double n = LuaGame.Number(ctx, 1, "p:points(n): n is how many points to give, like " +
                "p:points(5)");
            if (n != Math.Floor(n) || Math.Abs(n) > 1000) {
                throw new ScriptFail("p:points(n): n is a whole number of points, at most " + 1000 +
                    " either way, like p:points(5); not " + Fields.Show(n), 0);
            }
            // The range check comes first, so a bad n is reported even when the level has no
            // character sheet.
            if (!game.match.Defs.Attributes.Sheet) {
                throw new ScriptFail("p:points gives points to spend on the character sheet, and the " +
                    "level has none: say rules { character_sheet = true } (with attributes { ... })", 0);
            }
            LuaGame.Engine("p:points", () => p.Player.GivePoints((int)n));
            return LuaValue.Nil;
        }

        // A character is a name from the level's own characters. A name that
        // is not there is said here, with the names that are.
        internal LuaValue Become(LuaFunctionExecutionContext ctx, LuaPlayer p) {
            string name = LuaGame.Name(ctx, 1, "p:become needs a character's name, like p:become(\"ninja\")");
            if (!game.match.Defs.CharacterDefs.Exists(c => c.Name == name)) {
                var names = game.match.Defs.CharacterDefs.ConvertAll(c => c.Name);
                throw new ScriptFail(names.Count == 0
                    ? "p:become: the level designs no characters: write characters { ... }"
                    : "p:become: there is no character \"" + name + "\"" + Words.Suggest(name, names) +
                      "; the characters are " + Words.List(names), 0);
            }
            // The result of Player.Become is returned to Lua as a boolean.
            bool became = false;
            LuaGame.Engine("p:become", () => became = p.Player.Become(name));
            return (LuaValue)became;
        }

        internal void Refill(LuaFunctionExecutionContext ctx, LuaPlayer p) {
            // Mirrors p:equip but resolves the name through the refill predicate.
            string kit = game.Named(
                LuaGame.Name(ctx, 1, "p:refill needs a kit's name, like p:refill(\"fighter\")"),
                isRefillKit ?? (isRefillKit = HasRefillKit), "p:refill");
            if (!game.match.Defs.Kits.ContainsKey(kit)) {
                var k = new List<string>(game.match.Defs.Kits.Keys);
                throw new ScriptFail(k.Count == 0
                    ? "p:refill: the game declares no kits; declare one like kit \"" + kit + "\" { \"planks\" }"
                    : "p:refill: there is no kit \"" + kit + "\"" + Words.Suggest(kit, k) +
                      "; the kits are " + Words.List(k), 0);
            }
            LuaGame.Engine("p:refill", () => p.Player.Refill(kit));
        }

        internal bool HasRefillKit(string n) {
            return game.match.Defs.Kits.ContainsKey(n);
        }

        /// <summary>
        /// Returns the animal value the player put down, or nil when PutDown returned nothing.
        /// </summary>
        internal LuaValue PutDown(LuaFunctionExecutionContext ctx, LuaPlayer p) {
            Vellevan.Api.IMatchAnimal put = null;
            LuaGame.Engine("p:put_down", () => put = p.Player.PutDown());
            return put == null ? LuaValue.Nil : game.AnimalValue(put);
        }

        internal void Push(LuaFunctionExecutionContext ctx, LuaPlayer p) {
            // The first argument must be present and non-nil; game.Place then turns a player,
            // animal or place into the point pushed away from.
            LuaValue self = ctx.HasArgument(1) ? ctx.GetArgument(1) : LuaValue.Nil;
            if (self.Type == LuaValueType.Nil) {
                throw new ScriptFail("p:push(from, strength) needs what the player is thrown away " +
                    "from: a player, an animal or a place, like p:push(a, 12)", 0);
            }
            var from = game.Place(self, "p:push");
            long fx = from.Item1, fy = from.Item2, fz = from.Item3;
            // Strength is read as any number and passed on unchanged to Player.Push.
            double strength = LuaGame.Number(ctx, 2,
                "p:push(from, strength): strength is how hard, in blocks a second (1 to "
                + 30 + "), like p:push(a, 12)");
            LuaGame.Engine("p:push", () => p.Player.Push(fx, fy, fz, strength));
        }

        internal void Take(LuaFunctionExecutionContext ctx, LuaPlayer p) {
            string item = game.Item(ctx, "p:take");
            // p:take(item, n): without n, the value -1 is passed to Take. A script-given n must be
            // whole and 0 or more, so it can never be -1. NaN fails the whole-number test.
            double n = ctx.HasArgument(2) && ctx.GetArgument(2).Type != LuaValueType.Nil
                ? LuaGame.Number(ctx, 2, "p:take(item, n): n is how many") : -1;
            if (ctx.HasArgument(2) && ctx.GetArgument(2).Type != LuaValueType.Nil &&
                (n < 0 || n != Math.Floor(n)))
                throw new ScriptFail("p:take(item, n): n must be a whole number of 0 or more, not " + Fields.Show(n), 0);
            // n is capped at the int maximum before the cast, so 1e12 becomes 2147483647.
            LuaGame.Engine("p:take", () => p.Player.Take(item, (int)Math.Min(2147483647.0, n)));
        }
    }
}
