/*
 * Turns a level script's `bodies` table into figures and gives scripts the breath calls `cone`,
 * `line` and `effect`, each checked field by field with an error that shows a working example.
 * ReadBodies walks each named body into ReadBody, which reads the box, passes every part through
 * ReadPart and Decimals, then adds hands, lights and seats and asks the figure itself for a last
 * check. Stepped and HourBegan store the match before firing a script handler. The breath calls
 * run through Start and Toward to resolve where breath starts and where it goes, and Sweep and
 * FireAimed pass the result to the match's IBreathMatch. UsesBreath tells whether any of this is
 * in use, and it caches the result of scanning the source.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Vellevan.Api;
using Vellevan.Core;
using Lua;
using Lua.Loaders;

namespace Vellevan.Scripting
{
    /// <summary>
    /// A level's script as the game sees it: the bodies it declares, the handlers it is called back
    /// with, and the breath it aims through <c>cone</c>, <c>line</c> and <c>effect</c>.
    /// </summary>
    public sealed partial class LuaGame : Mod, ISiteMaker, ISiteRules
    {
        /// <summary>
        /// True only when the script has registered a "step" handler.
        /// </summary>
        public override bool Steps { get { return handlers.ContainsKey("step"); } }
        /// <summary>
        /// Stores the match first so that the handler, and anything it calls, works on this match.
        /// The event is dropped for a player that has no LuaPlayer wrapper. The block's definition
        /// name is passed in its shown form.
        /// </summary>
        public override void Stepped(IMatch m, IMatchPlayer player, ushort block, Cell at)
        {
            match = m;
            LuaPlayer p;
            if (players.TryGetValue(player, out p)) Fire("step", p.Value, ShownName(m.Defs.Block(block).Name), Where(at));
        }
        /// <summary>
        /// True only when the script has registered an "hour" handler.
        /// </summary>
        public override bool Hours { get { return handlers.ContainsKey("hour"); } }
        public override void HourBegan(IMatch m, int hour)
        {
            match = m;
            // The hour reaches Lua as a double, because Lua numbers are read here as doubles.
            Fire("hour", (double)hour);
        }
        // bodies = { rex = { box = {2, 2.6}, { name = "body", size = {8, 8, 12}, at = {0, 8, 0} } }, ... }
        private void ReadBodies(LuaTable t, int line)
        {
            // The bodies already declared count toward the cap of 1000. For example, if 990 bodies
            // are already declared and this table writes 11 more, the level is refused.
            Fields all = Top(t, "bodies", line, "", null, false);
            List<string> keys = Keys(all, "body");
            if (Declared.Bodies.Count + keys.Count > 1000)
                throw all.Fail("bodies: a level writes at most " + 1000 + " bodies, and this one writes " + (Declared.Bodies.Count + keys.Count), null);
            foreach (string name in keys)
            {
                if (!Words.IsId(name))
                    throw all.Fail("bodies: \"" + name + "\" must be a short name of small letters, digits and _, like rex", name);
                // A name the game's Figures already use is refused unless KitBodies also has it. A
                // kit body may therefore be written again under its own name.
                if (Figures.Has(name) && !KitBodies.Has(name))
                    throw all.Fail("bodies." + name + ": " + name + " is one of the game's own bodies: give yours another name, like my_" + name + " (an animal of the game's " + name + " says body = \"" + name + "\" without writing it)", name);
                string of;
                // IsRelief reports a name that ends in "_relief". For "rock_relief", the message
                // suggests "rock", cut by the length of the suffix.
                if (Vellevan.Core.Pictures.IsRelief(name, out of))
                    throw all.Fail("bodies." + name + ": a body's name may not end in " + "_relief" + ", which is how a picture's relief is named (its skin would be taken for one): call it " + name.Substring(0, name.Length - "_relief".Length) + " or the like", name);
                LuaValue v = all[name];
                if (v.Type != LuaValueType.Table)
                    throw all.Fail("bodies." + name + " must be a table { ... }: its box and its parts, like " + name + " = { box = { 1, 1 }, { name = \"body\", size = { 8, 8, 12 }, at = { 0, 8, 0 } } }", name);
                // Each body gets its own Fields, scoped to "bodies.<name>", so that errors inside
                // it point at the body's path and at the call that wrote it.
                Fields b = new Fields(this, v.Read<LuaTable>(), "bodies." + name, all.Call, all.CallLine, all.PathTo(name), "A body", BodyFields, true);
                // The declaration keeps the line where the name was written, so later errors can
                // refer to it.
                Declared.Bodies.Add(new BodyDecl { Name = name, Figure = ReadBody(b, name), Line = all.Line(name) });
            }
        }
        // One body: its box, its parts in the order they are drawn and moved, its hands, lights and seats. { ... }
        private Vellevan.Core.Figure ReadBody(Fields b, string name)
        {
            // A body with a structure field is read as a block body, and its box and parts are
            // never looked at.
            if (b.Has("structure")) return ReadBlockBody(b, name);
            string where = b.Where;
            if (!b.Has("box"))
                throw b.Fail(where + " needs box = { wide, tall }: how wide and how tall it is among the blocks at size 1, in blocks, like box = { 1.4, 2.6 } (the box meets the blocks; the parts are only drawn)", null);
            // With min 0, no upper bound and step 0, Decimals needs each side to be strictly above
            // 0.
            double[] box = Decimals(b, "box", 2, "box = { 1.4, 2.6 } (wide, tall, in blocks)", 0, double.MaxValue, 0);
            // The width is stored as a half width. For example, box = { 1.4, 2.6 } gives HalfWidth
            // 0.7 and Height 2.6, both converted with Fix.From.
            Vellevan.Core.Figure figure = new Vellevan.Core.Figure { Name = name, HalfWidth = Vellevan.Core.Fix.From(box[0] / 2), Height = Vellevan.Core.Fix.From(box[1]) };
            if (b.List.Count == 0)
                throw b.Fail(where + " has no parts: after its box, write each box it is made of, like { name = \"body\", size = { 8, 8, 12 }, at = { 0, 8, 0 } }", "box");
            // Every part's name is gathered first, so that a part's on or like can tell a part written
            // later from one that is not there at all.
            List<string> written = new List<string>();
            // This first pass takes only names that can be read as strings. A part that is not a
            // table is skipped here and refused in the second pass.
            foreach (LuaValue v in b.List)
                if (v.Type == LuaValueType.Table)
                {
                    LuaTable raw = v.Read<LuaTable>();
                    string nickname;
                    if (raw["name"].TryRead(out nickname)) written.Add(nickname);
                }
            // seen grows as parts are read, so only parts earlier in the list can be named by on
            // or like.
            List<string> seen = new List<string>();
            for (int i = 0; i < b.List.Count; i++)
            {
                LuaValue v = b.List[i];
                if (v.Type != LuaValueType.Table)
                    throw b.Fail(where + ": its part " + (i + 1) + " must be a table { ... }, like { name = \"leg\", size = { 4, 12, 4 }, at = { 3, 6, 4 }, moves = \"leg\", both = true }, not " + Fields.Show(v), i + 1);
                LuaTable p = v.Read<LuaTable>();
                string spot;
                { string n; spot = p["name"].TryRead(out n) && Words.IsId(n) ? where + "." + n : where + "[" + (i + 1) + "]"; }
                Fields f = new Fields(this, p, spot, b.Call, b.CallLine, b.PathTo(i + 1), "A part of a body", PartFields, false);
                ReadPart(figure, f, where, written, seen);
            }
            // Hands, lights and seats are read after every part exists, so that they can refer to
            // any part.
            ReadHands(b, figure, where);
            ReadBodyLights(b, figure, where);
            ReadBodySeats(b, figure, where);
            // Problem returns null when the whole figure holds together. Any text it returns
            // becomes the error, pointed at box.
            string told = figure.Problem();
            if (told != null) throw b.Fail(where + " cannot be: " + told, "box");
            return figure;
        }
        // One of its parts: on names the part it sits on, like a part of the same size it is drawn like,
        // and both makes its mirror image on the body's other side; on and like name parts written before it.
        // { name = "leg", size = { 4, 12, 4 }, at = { 3, 6, 4 }, moves = "leg", late = true }
        private void ReadPart(Vellevan.Core.Figure figure, Fields p, string body, List<string> written, List<string> seen)
        {
            string nickname = p.Text("name", null, "name = \"leg\" (its name, used when painting its skin)");
            if (!Words.IsId(nickname)) throw p.Fail(p.Where + ".name \"" + nickname + "\" must be a short name of small letters, digits and _, like front_leg", "name");
            string spot = p.Where;
            // Twins made with both = true are added through Twin and not through the list, so a
            // repeated name in the list is always an error.
            if (seen.Contains(nickname)) throw p.Fail(body + ": two parts are named " + nickname + "; a name is used twice only by a pair, which one part makes with both = true", "name");
            int sixteenths = 32;
            if (!p.Has("size")) throw p.Fail(spot + " needs size = { across, up, along }"
                + " in squares (sixteen to a block), each 1 to " + sixteenths + ", like size = { 6, 20, 8 }", null);
            // Sizes run from 1 to 32 and must be whole numbers, because step is 1. A size of 6.5
            // is refused.
            double[] size = Decimals(p, "size", 3, "size = { 6, 20, 8 } (across, up, along, in squares, each a whole number from 1 to " + sixteenths + ")", 1, sixteenths, 1);
            if (!p.Has("at")) throw p.Fail(spot + " needs at = { x, y, z }: the middle of its box in squares from the middle of the feet (x to the right, y up, z the way it faces), like at = { 6, 10, -2 }", null);
            int eightsPerBlock = 64;
            // Positions are in steps of 0.25 within ±64. For example, 6.25 passes, while 6.3 is
            // refused because 6.3 / 0.25 = 25.2 is not whole.
            double[] at = Decimals(p, "at", 3, "at = { 6, 10, -2 } (squares from the middle of the feet, in quarters, within " + eightsPerBlock + " of them)", -eightsPerBlock, eightsPerBlock, 0.25);
            string moves = p.Text("moves", null, null);
            PartMoves way = PartMoves.Still;
            if (moves != null)
            {
                // The enum value is the name's index plus one. The first name in PartMovesNames
                // becomes (PartMoves)1, and PartMoves.Still is kept for parts with no moves field.
                int i = Array.IndexOf(PartMovesNames, moves);
                if (i < 0) throw p.Fail(spot + ".moves \"" + moves + "\" is not how a part moves" + Words.Suggest(moves, PartMovesNames) + "; a part moves as " + Words.List(PartMovesNames) + ", or leave moves out for one that stays still", "moves");
                way = (PartMoves)(i + 1);
            }
            bool both = p.Flag("both", false);
            bool late = p.Flag("late", false);
            // late is allowed only with Leg or Arm. The message names the moves field as written,
            // or "nothing" when it is absent.
            if (late && way != PartMoves.Leg && way != PartMoves.Arm) throw p.Fail(spot + ".late makes a leg or an arm swing the other way first (the hind legs of four, so the diagonal pairs step together); this part moves as " + (moves ?? "nothing") + ": give it moves = \"leg\", or leave late out", "late");
            // A part at x 0 would mirror onto itself, so both needs x to be off centre.
            if (both && at[0] == 0) throw p.Fail(spot + ".both makes the part's mirror image on the body's other side, but its at has x 0, in the middle, where its mirror image would be itself: set its x to one side (at = { 6, " + Fields.Show(at[1]) + ", " + Fields.Show(at[2]) + " }), or leave both out", "both");
            string on = p.Text("on", null, null), like = p.Text("like", null, null);
            // on and like are checked the same way. A name not yet seen is either written later,
            // which is a wrong order, or not written at all, which triggers a suggestion. Because
            // the part's own name joins seen only at the end, a part that names itself counts as
            // written later.
            foreach ((string, string) warring in new (string, string)[] { ("on", on), ("like", like) })
                if (warring.Item2 != null && !seen.Contains(warring.Item2))
                {
                    Fields f = p;
                    string told = written.Contains(warring.Item2)
                        ? spot + "." + warring.Item1 + " \"" + warring.Item2 + "\" names a part written after it: write the part it " + (warring.Item1 == "on" ? "sits on" : "is drawn like") + " first"
                        : spot + "." + warring.Item1 + " \"" + warring.Item2 + "\" is not a part of " + body + Words.Suggest(warring.Item2, written) + "; its parts are " + Words.List(written);
                    throw f.Fail(told, warring.Item1);
                }
            if (like != null)
            {
                // Indexing by PartNamed is reached only once like is in seen, so the part it looks
                // up already exists in the figure.
                FigurePart drawn = figure.Parts[figure.PartNamed(like)];
                if (drawn.W != size[0] || drawn.H != size[1] || drawn.D != size[2])
                    throw p.Fail(spot + ".like \"" + like + "\": a part is drawn like another only when their boxes are the same size; " + like + " is " + drawn.W + " x " + drawn.H + " x " + drawn.D + " and this one " + Fields.Show(size[0]) + " x " + Fields.Show(size[1]) + " x " + Fields.Show(size[2]), "like");
            }
            // Sizes go in as ints and positions as floats. Decimals has already made sure that
            // these conversions lose nothing that the checks allowed.
            FigurePart made = figure.Add(nickname, (int)size[0], (int)size[1], (int)size[2], (float)at[0], (float)at[1], (float)at[2], way, on, late, like);
            made.Round = p.Flag("round", false);
            made.Glow = p.Flag("glow", false);
            if (p.Has("joint"))
            {
                // The joint follows the same rules as at: within ±64 and in steps of 0.25.
                double[] j = Decimals(p, "joint", 3, "joint = { 6, 20, -2 } (the point it turns about, in squares from the middle of the feet, in quarters, within " + eightsPerBlock + " of them)", -eightsPerBlock, eightsPerBlock, 0.25);
                made.JointX = (float)j[0];
                made.JointY = (float)j[1];
                made.JointZ = (float)j[2];
            }
            // The twin is made only after the part is fully set, including round, glow and joint.
            if (both) figure.Twin(made);
            // The name is recorded last, so that later parts may sit on it or be drawn like it.
            seen.Add(nickname);
        }
        // A field of a few numbers, like box or at: exactly count of them, each a number from min to max
        // and a whole count of step (any, when step is 0); with no upper bound and min 0 each must be above 0.
        private double[] Decimals(Fields f, string field, int count, string example, double min, double max, double step)
        {
            LuaTable t = f.Table(field, example);
            // The numbers are read through a Fields of their own with an empty field list, so an
            // error can point at the n-th number, counted from 1 as in Lua.
            Fields g = new Fields(this, t, f.Where + "." + field, f.Call, f.CallLine, f.PathTo(field), "", new string[0], true);
            string told = f.Where + "." + field + " must be " + count + " numbers, like " + example;
            if (g.List.Count != count) throw f.Fail(told, field);
            double[] v = new double[count];
            for (int j = 0; j < count; j++)
            {
                LuaValue n = g.List[j];
                // A value that is not a number becomes NaN. NaN fails every range test, so it is
                // always refused.
                double d = n.Type == LuaValueType.Number ? n.Read<double>() : double.NaN;
                // A value is on step when d / step lies within 1e-9 of a whole number. For
                // example, with step 0.25, 2.75 gives 11 and passes, and 2.8 gives 11.2 and fails.
                bool onStep = step <= 0 || Math.Abs(d / step - Math.Round(d / step)) < 1e-9;
                // The third test makes min 0 an open bound only when max is double.MaxValue. With
                // box = { 1.4, 0 }, the 0 is refused, while a bounded field whose min is 0 would
                // accept 0.
                if (double.IsNaN(d) || d < min || d > max || (min <= 0 && max == double.MaxValue && d <= 0) || !onStep)
                    throw g.Fail(told + "; " + Fields.Show(n) + " is not one", j + 1);
                v[j] = d;
            }
            return v;
        }
        /// <summary>What an animal's body is: one this script wrote, else one its level wrote, else one
        /// of the game's own.</summary>
        private Vellevan.Core.Figure BodyNamed(string name)
        {
            // The lookup order is this script's own declarations, then the level's declarations
            // when there is a level, then the game's kit bodies, then Figures. A name found at an
            // earlier step hides the same name later on.
            BodyDecl mine = Declared.Bodies.Find(delegate (BodyDecl b) { return b.Name == name; });
            if (mine == null && level != null) mine = level.Declared.Bodies.Find(delegate (BodyDecl b) { return b.Name == name; });
            if (mine != null) return mine.Figure;
            return KitBodies.Has(name) ? KitBody(name) : Figures.Make(name);
        }
        // An effect's throw, its speed in blocks a second (at most EffectDef.MostThrow), and its cone, how far from
        // its aim each one is thrown (8 when not said, at most 60), which only a thrown effect may have.
        private static void ReadThrow(Fields e, string name, EffectDef def)
        {
            // throw defaults to 0 and is capped at EffectDef.MostThrow. A throw of 0 means the
            // effect is not thrown.
            def.Throw = (float)e.Number("throw", 0, 0, EffectDef.MostThrow);
            if (!e.Has("cone")) return;
            // cone is read only after throw, so an effect that has a cone but no throw is refused
            // instead of silently ignored.
            if (def.Throw <= 0) throw e.Fail("effects." + name + ".cone is how far from its aim each one is thrown, and the effect is not thrown: give it throw = 10 too (its speed in blocks a second), or leave cone out", "cone");
            def.Cone = (float)e.Number("cone", 8, 0, 60);
        }
        // cone / line: the breath language's sweeps return the players and animals in reach.
        private void BreathLanguage()
        {
            // cone returns only the list of what it hits.
            api["cone"] = Function("cone", delegate (LuaFunctionExecutionContext ctx)
            {
                (long, long, long) end;
                List<LuaValue> hit = Sweep(ctx, true, out end);
                return List(hit);
            });
            // line is registered as a raw LuaFunction so that it can return two values: the hit
            // list, and the place where the line ended, made with At.
            api["line"] = new LuaFunction("line", delegate (LuaFunctionExecutionContext ctx, System.Threading.CancellationToken ct)
            {
                (long, long, long) end;
                List<LuaValue> hit = Sweep(ctx, false, out end);
                return new ValueTask<int>(ctx.Return(List(hit), At(end.Item1, end.Item2, end.Item3)));
            });
        }
        // effect("name", from, { toward = p, seconds = 1.5 }): one of the effects declared at the top of the
        // level, born at a player, an animal or a place and aimed toward another, lasting seconds (1 when
        // not said).
        private IBreathMatch Breathing()
        {
            // Breath works only when the current match implements IBreathMatch. Otherwise every
            // breath call fails with a script error.
            IBreathMatch b = match as IBreathMatch;
            if (b == null) throw new ScriptFail("breath and beams are not in this match", 0);
            return b;
        }
        private LuaValue FireAimed(LuaFunctionExecutionContext ctx)
        {
            // The name is first resolved through Named against the declared effects. FindIndex
            // then gives its position, and that position is the kind passed to AimEffect.
            string name = Named(ctx.GetArgument<string>(0), delegate (string n) { return Declared.Effects.Exists(delegate (EffectDef e) { return e.Name == n; }); }, "effect");
            int kind = Declared.Effects.FindIndex(delegate (EffectDef e) { return e.Name == name; });
            if (kind < 0)
            {
                // The error tells apart a level with no effects at all, which gets a sample
                // declaration, from a misspelt name, which gets a suggestion and the list of known
                // effects.
                List<string> known = Declared.Effects.ConvertAll(delegate (EffectDef e) { return e.Name; });
                throw new ScriptFail(known.Count == 0
                    ? "effect: \"" + name + "\": the game defines no effects. Define it at the top: effects { " + name + " = { rate = 60, life = 0.7, throw = 10 } }"
                    : "effect: \"" + name + "\" is not an effect the game defines" + Words.Suggest(name, known) + "; its effects are " + Words.List(known), 0);
            }
            BreathAim? from = Start(Argument(ctx, 1), "effect", "effect(\"breath\", a, { toward = p, seconds = 1.5 })", "effect(name, from, { toward = ... }): from is what it is born at: a player, an animal or a place (it rides on a player's or an animal's mouth)");
            BreathAim? aim = null;
            bool pointed = false;
            double seconds = 1;
            // The third argument is read as a table, and every key in it must be in AimedOptions.
            foreach (KeyValuePair<LuaValue, LuaValue> opt in ctx.GetArgument<LuaTable>(2))
            {
                string key = opt.Key.Type == LuaValueType.String ? opt.Key.Read<string>() : null;
                if (key == null || Array.IndexOf(AimedOptions, key) < 0)
                    throw new ScriptFail("effect: " + (key ?? Fields.Show(opt.Key)) + " is not something an aimed effect has" + (key == null ? "" : Words.Suggest(key, AimedOptions)) + "; it has " + Words.List(AimedOptions) + ", like " + ("effect(\"breath\", a, { toward = p, seconds = 1.5 })"), 0);
                // Toward gets from, so that "ahead" can be refused when the effect starts at a
                // place.
                if (key == "toward") { aim = Toward(opt.Value, "effect", "effect(\"breath\", a, { toward = p, seconds = 1.5 })", from); pointed = true; }
                else if (opt.Value.Type != LuaValueType.Number || opt.Value.Read<double>() < 0.1 || opt.Value.Read<double>() > 10)
                    throw new ScriptFail("effect: seconds is how long the aimed effect lasts, " + Fields.Show(0.1) + " to " + Fields.Show(10.0) + " (" + Fields.Show(1.0) + " when not said), not " + Fields.Show(opt.Value) + "; like " + ("effect(\"breath\", a, { toward = p, seconds = 1.5 })"), 0);
                else seconds = opt.Value.Read<double>();
            }
            // toward is required even though aim may still end up null.
            if (!pointed) throw new ScriptFail("effect(name, from, { ... }) needs toward: whom or where it is aimed at, a player, an animal, a place, or \"ahead\" (the way from faces), like effect(\"breath\", a, { toward = p, seconds = 1.5 })", 0);
            // A null from or aim means a player who is out or an animal that is gone. The call
            // then does nothing and returns nil, with no error.
            if (from == null || aim == null) return LuaValue.Nil;
            // The values are copied into locals before the delegate is handed to Engine.
            BreathAim where = from.Value, at = aim.Value;
            Engine("effect", delegate { Breathing().AimEffect(kind, where, at, seconds); });
            return LuaValue.Nil;
        }
        // cone(from, toward, { length, angle, walls, who }) and line(from, toward, { length, width, walls,
        // who }): the players or animals that breath thrown from one place toward another reaches. length
        // (8 when not said, 0.5 to 48) is how far it reaches, a cone's angle (25, 1 to 90) how far it opens
        // to each side of its aim, a line's width (1, up to 8) how thick it is. who is "players" (when not
        // said) or "animals"; walls (true when not said) is whether blocks in the way stop it. A site's
        // rules find only its own players and animals. end is where the line ends.
        private List<LuaValue> Sweep(LuaFunctionExecutionContext ctx, bool cone, out (long, long, long) end)
        {
            (long, long, long) ended;
            // name and example are chosen once so that every message below names the right call.
            string name = cone ? "cone" : "line", example = cone ? "cone(a, p, { length = 8, angle = 25 })" : "line(p, \"ahead\", { length = 20, width = 1 })";
            InMatch(name + "(from, toward, { ... })");
            string needs = name + "(from, toward, { " + (cone ? "length = 8, angle = 25" : "length = 20, width = 1") + " }) needs where it starts and where it points: " + (cone ? "cone(a, p, { length = 8 })" : "line(p, \"ahead\", { length = 20 })");
            LuaValue from = Argument(ctx, 0);
            // Both from and toward must be given. A nil in either gives the same message, which
            // shows a working call.
            if (from.Type == LuaValueType.Nil || Argument(ctx, 1).Type == LuaValueType.Nil) throw new ScriptFail(needs, 0);
            BreathAim? start = Start(from, name, example, needs);
            BreathAim? aim = Toward(Argument(ctx, 1), name, example, start);
            // spread serves as the cone's angle, with a default of 25 degrees, or as the line's
            // width, with a default of 1 block.
            double length = 8; double spread = cone ? 25 : 1; SweepWho who = SweepWho.Players; bool walls = true;
            LuaValue opts = Argument(ctx, 2);
            if (opts.Type != LuaValueType.Nil)
            {
                if (opts.Type != LuaValueType.Table) throw new ScriptFail(name + "(from, toward, options): after where it points come its options in braces, like " + example + ", not " + Fields.Show(opts), 0);
                // The allowed keys come from ConeOptions or LineOptions, so a key that belongs to
                // the other call is refused as unknown.
                string[] known = cone ? ConeOptions : LineOptions;
                foreach (KeyValuePair<LuaValue, LuaValue> row in opts.Read<LuaTable>())
                {
                    string key = row.Key.Type == LuaValueType.String ? row.Key.Read<string>() : null;
                    if (key == null || Array.IndexOf(known, key) < 0) throw new ScriptFail(name + ": " + (key ?? Fields.Show(row.Key)) + " is not something a " + name + " has" + (key == null ? "" : Words.Suggest(key, known)) + "; it has " + Words.List(known) + ", like " + example, 0);
                    LuaValue v = row.Value; double n = v.Type == LuaValueType.Number ? v.Read<double>() : double.NaN;
                    switch (key)
                    {
                        case "length":
                            // The test is written as !(in range), so a NaN from a value that is
                            // not a number is refused too.
                            if (!(n >= 0.5 && n <= 48)) throw new ScriptFail(name + ": length is how far it reaches, " + Fields.Show(0.5) + " to " + Fields.Show(48.0) + " blocks (" + Fields.Show(8.0) + " when not said), not " + Fields.Show(v) + "; like " + example, 0);
                            length = n; break;
                        case "angle":
                            if (!(n >= 1 && n <= 90)) throw new ScriptFail("cone: angle is how far it opens to each side of its aim, " + Fields.Show(1.0) + " to " + Fields.Show(90.0) + " degrees (" + Fields.Show(25.0) + " when not said), not " + Fields.Show(v) + "; like " + example, 0);
                            spread = n; break;
                        case "width":
                            if (!(n >= 0.1 && n <= 8)) throw new ScriptFail("line: width is how thick it is, " + Fields.Show(0.1) + " to " + Fields.Show(8.0) + " blocks (" + Fields.Show(1.0) + " when not said), not " + Fields.Show(v) + "; like " + example, 0);
                            spread = n; break;
                        case "who":
                            string asked = v.Type == LuaValueType.String ? v.Read<string>() : null; int found = asked != null ? Array.IndexOf(SweepWhom, asked) : -1;
                            // who is stored as its index in SweepWhom, turned into a SweepWho
                            // value.
                            if (found < 0) throw new ScriptFail(name + ": who is whom it finds, \"players\" (when not said) or \"animals\", not " + Fields.Show(v) + (asked == null ? "" : Words.Suggest(asked, SweepWhom)), 0); who = (SweepWho)found; break;
                        default:
                            // Any other accepted key is read as walls, and it must be a boolean.
                            if (v.Type != LuaValueType.Boolean) throw new ScriptFail(name + ": walls is whether blocks in the way count, true (when not said) or false, not " + Fields.Show(v), 0);
                            walls = v.Read<bool>(); break;
                    }
                }
            }
            List<LuaValue> hit = new List<LuaValue>();
            // When start or aim is null, nothing is hit. end then falls back to the starting
            // place, or else to the player's or animal's position, or else to (0, 0, 0).
            if (start == null || aim == null) { end = start != null && start.Value.IsPlace ? (start.Value.X, start.Value.Y, start.Value.Z) : from.TryRead<LuaPlayer>(out LuaPlayer fp) ? (fp.Player.X, fp.Player.Y, fp.Player.Z) : from.TryRead<LuaAnimal>(out LuaAnimal fa) ? (fa.Animal.X, fa.Animal.Y, fa.Animal.Z) : default; return hit; }
            BreathAim from2 = start.Value, aim2 = aim.Value;
            List<Swept> swept = null;
            // An out parameter cannot be captured by an anonymous method in C#, so the line's end
            // is collected in ended and copied into end afterwards.
            ended = (default(long), default(long), default(long));
            Engine(name, delegate
            {
                // Only Line reports where the sweep ended. For a cone, end stays (0, 0, 0).
                swept = cone ? Breathing().Cone(from2, aim2, length, spread, who, walls) : Breathing().Line(from2, aim2, length, spread, who, walls, out ended);
            });
            end = ended;
            // A player is returned only if it has a Lua wrapper and InSite accepts it. An animal
            // is returned when copy is null, or else only when it is in own.
            foreach (Swept s in swept)
                if (s.Player != null) { if (players.TryGetValue(s.Player, out LuaPlayer p) && InSite(s.Player)) hit.Add(p.Value); }
                else if (s.Animal != null) { if (copy == null || own.Contains(s.Animal)) hit.Add(AnimalValue(s.Animal)); }
            return hit;
        }
        // Where breath starts: a player, an animal or a place.
        private BreathAim? Start(LuaValue v, string what, string example, string needs)
        {
            // Unlike Toward, a nil start fails here with the message that needs supplies.
            if (v.Type == LuaValueType.Nil) throw new ScriptFail(needs, 0);
            if (v.TryRead<LuaPlayer>(out LuaPlayer player))
            {
                // An untracked player or one that is out gives null, and callers read null as "do
                // nothing".
                if (!players.ContainsKey(player.Player) || player.Player.Out) return null;
                if (!InSite(player.Player)) throw new ScriptFail(what + ": that player is not in this site: a site's rules aim from and at the players inside it", 0);
                return BreathAim.At(player.Player);
            }
            if (v.TryRead<LuaAnimal>(out LuaAnimal animal))
            {
                if (animal.Animal.Gone) return null;
                // When copy is set, breath may start only at an animal in own.
                if (copy != null && !own.Contains(animal.Animal)) throw new ScriptFail(what + ": that animal is not this site's: a site's rules aim from and at its own animals", 0);
                return BreathAim.At(animal.Animal);
            }
            // "ahead" is refused as a starting point because it has no position of its own.
            if (v.Type == LuaValueType.String && v.Read<string>() == "ahead") throw new ScriptFail(what + ": \"ahead\" is where it points, the way what it starts at faces; it starts at a player, an animal or a place, like " + example, 0);
            if (v.Type != LuaValueType.String && v.Type != LuaValueType.Table) throw new ScriptFail(what + ": it starts at a player, an animal or a place (a zone, a spawn, { x, y, z } ...), like " + example + ", not " + Fields.Show(v), 0);
            (long X, long Y, long Z) xyz = Place(v, what); long x = xyz.X, y = xyz.Y, z = xyz.Z;
            // Only a starting place is passed through Within. Players and animals are returned
            // before this point.
            Within(x, y, z, what);
            // Places are raised by 65536 on y before they are used as breath points. Toward
            // applies the same shift.
            return BreathAim.At(x, y + 65536, z);
        }
        // Where breath goes, whom or where: a player, an animal, a place, or "ahead".
        private BreathAim? Toward(LuaValue v, string what, string example, BreathAim? from)
        {
            if (v.Type == LuaValueType.String && v.Read<string>() == "ahead")
            {
                // "ahead" depends on the facing of what the breath starts at, so it is refused
                // when the start is a place. When from is null, "ahead" is still accepted.
                if (from != null && from.Value.IsPlace) throw new ScriptFail(what + ": toward = \"ahead\" is the way what it starts at faces, and a place faces no way: point it at a player, an animal or a place, like " + example, 0);
                return BreathAim.Forward;
            }
            if (v.TryRead<LuaPlayer>(out LuaPlayer player))
            {
                if (!players.ContainsKey(player.Player) || player.Player.Out) return null;
                if (!InSite(player.Player)) throw new ScriptFail(what + ": that player is not in this site: a site's rules aim at the players inside it", 0);
                return BreathAim.At(player.Player);
            }
            if (v.TryRead<LuaAnimal>(out LuaAnimal animal))
            {
                if (animal.Animal.Gone) return null;
                if (copy != null && !own.Contains(animal.Animal)) throw new ScriptFail(what + ": that animal is not this site's: a site's rules aim at its own animals", 0);
                return BreathAim.At(animal.Animal);
            }
            // Nil reaches this point, because only strings and tables go on to Place. The message
            // leaves out the "not ..." part for nil.
            if (v.Type != LuaValueType.String && v.Type != LuaValueType.Table) throw new ScriptFail(what + ": toward is a player, an animal, a place (a zone, a spawn, { x, y, z } ...) or \"ahead\", like " + example + (v.Type == LuaValueType.Nil ? "" : ", not " + Fields.Show(v)), 0);
            (long X, long Y, long Z) xyz = Place(v, what); long x = xyz.X, y = xyz.Y, z = xyz.Z;
            return BreathAim.At(x, y + 65536, z);
        }
        private LuaValue FacingDegrees(ushort yaw)
        {
            // When copy is set, the yaw is first turned into the site's frame with
            // Scope.YawToSite, and then converted to degrees.
            return Vellevan.Core.Breath.Degrees(copy != null ? copy.Scope.YawToSite(yaw) : (int)yaw);
        }
        private LuaValue PlayerFacing(LuaPlayer p)
        {
            IBreathMatch b = match as IBreathMatch;
            // Returns nil when the match has no breath.
            return b == null ? LuaValue.Nil : FacingDegrees(b.FacingOf(p.Player));
        }
        private LuaValue AnimalFacing(LuaAnimal a)
        {
            IBreathMatch b = match as IBreathMatch;
            // Returns nil for an animal that is gone, or when the match has no breath.
            return a.Animal.Gone || b == null ? LuaValue.Nil : FacingDegrees(b.FacingOf(a.Animal));
        }
        private BreathAim PlayTarget(LuaValue v, string state, LuaAnimal self)
        {
            string example = "a:play(\"" + state + "\", { target = p })";
            LuaAnimal asked;
            // An animal that aims at itself is refused before Toward runs.
            if (v.TryRead(out asked) && asked.Animal == self.Animal)
                throw new ScriptFail("a:play(\"" + state + "\", { target = ... }): an animal does not aim at itself: aim at a player, another animal, a place or \"ahead\"", 0);
            // The animal is passed as from, so "ahead" is allowed and means its own facing.
            BreathAim? at = Toward(v, "a:play", example, BreathAim.At(self.Animal));
            // A target that is out or gone resolves to null, and the play then aims ahead instead
            // of failing.
            return at ?? BreathAim.Forward;
        }
        // Whether anything here aims breath: an effect with a throw speed, a move with a breath cue, or a
        // call in the level's source that says toward = (looked for once, then kept).
        private bool UsesBreath()
        {
            // The declared effects and moves are checked on every call. Only the source scan is
            // cached.
            if (Declared.Effects.Exists(delegate (EffectDef e) { return e.Throw > 0; }) ||
                Declared.Moves.Exists(delegate (MoveDecl m) { return m.Cues.Exists(delegate (CueDecl c) { return c.Kind == CueKind.Aimed; }); }))
                return true;
            if (callsAimed == null)
            {
                // The cache is set to false before scanning, so the scan runs only once even when
                // Source is null.
                callsAimed = false;
                if (Source != null)
                    foreach (LevelSource.File file in Source.All)
                        if (Regex.IsMatch(SourceMap.WithoutComments(file.Text), @"\{[^{}]*\btoward\s*=(?!=)")) { callsAimed = true; break; }
            }
            return callsAimed.Value;
        }
        public int BuiltCells { get; private set; }
    }
}
