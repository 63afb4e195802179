using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Lua;
using Vellevan.Api;
using Vellevan.Core;

namespace Vellevan.Scripting
{
    // One level as a Lua script: what it declares, and the rules its scripts run in a match.
    public sealed partial class LuaGame : Mod, ISiteMaker, ISiteRules
    {
        // A shape's boxes, as Vellevan.Core's shapes check them: each box is x0, y0, z0, x1, y1, z1 in whole sixteenths of a block.
        Box[] ReadBoxes(Fields f, string field, string where)
        {
            var list = f[field];
            if (list.Type != LuaValueType.Table)
            {
                throw f.Fail(where + " must be a list of boxes, like { { 0, 0, 0, 16, 8, 16 } } (one box: a slab; each box x0, y0, z0, x1, y1, z1 in sixteenths of a block); not "
                    + Fields.Show(list), field);
            }
            // Each list is read through Fields so that a wrong entry is reported with its path
            // inside the field, down to the box and then the number.
            var boxes = new Fields(this, list.Read<LuaTable>(), where, f.Call, f.CallLine, f.PathTo(field), "A shape", Array.Empty<string>(), true);
            var read = new List<int[]>();
            for (int i = 0; i < boxes.List.Count; i++)
            {
                var box = boxes.List[i];
                if (box.Type != LuaValueType.Table)
                {
                    throw boxes.Fail(where + ": box " + (i + 1) + " must be { x0, y0, z0, x1, y1, z1 }, like { 0, 0, 0, 16, 8, 16 }; not "
                        + Fields.Show(box), i + 1);
                }
                var numbers = new Fields(this, box.Read<LuaTable>(), where + "[" + (i + 1) + "]", f.Call, f.CallLine, boxes.PathTo(i + 1), "A box", Array.Empty<string>(), true);
                // A box's count of numbers is not checked here; a box with fewer than six numbers
                // is left for Shapes.Wrong to refuse before the boxes are built.
                var sides = new int[numbers.List.Count];
                for (int j = 0; j < sides.Length; j++)
                {
                    var number = numbers.List[j];
                    double value;
                    // The value must be a Lua number that reads as a double with no fractional
                    // part, so 8.0 is taken as 8 while 8.5 and "8" are refused.
                    if (number.Type != LuaValueType.Number || !number.TryRead<double>(out value) || value != Math.Floor(value))
                    {
                        throw numbers.Fail(where + ": box " + (i + 1) + " is whole numbers of sixteenths of a block, like { 0, 0, 0, 16, 8, 16 }; its number "
                            + (j + 1) + " is " + Fields.Show(number), j + 1);
                    }
                    // Out-of-range sides are clamped rather than refused, to -1 at the low end and
                    // 64 at the high end, so the cast to int cannot overflow; whether
                    // a box fits the block is left to Shapes.Wrong below.
                    sides[j] = (int)Math.Max(-1D, Math.Min(64D, value));
                }
                read.Add(sides);
            }
            // Shapes.Wrong is asked only after every box has been read as whole numbers, so its
            // refusal is about the shape as a whole, and it is reported against the field rather
            // than a single box.
            var wrong = Vellevan.Core.Shapes.Wrong(read);
            if (wrong != null)
            {
                throw f.Fail(where + ": " + wrong, field);
            }
            var result = new Box[read.Count];
            for (int i = 0; i < result.Length; i++)
            {
                var s = read[i];
                // Every list reaching this point has passed Shapes.Wrong, so indexes 0 to 5 are
                // relied on to exist.
                result[i] = new Box(s[0], s[1], s[2], s[3], s[4], s[5]);
            }
            return result;
        }

        // The ready shapes' names as a refusal lists them, the layers told as one.
        static List<string> ReadyShapeNames()
        {
            var names = new List<string>();
            foreach (var ready in Shapes.Ready)
            {
                // The layers are left out one by one and named once as a range below, so a refusal
                // does not list fifteen near-identical names.
                if (!ready.Name.StartsWith("layer_", StringComparison.Ordinal))
                {
                    names.Add(ready.Name);
                }
            }
            names.Add("layer_1 to layer_15");
            return names;
        }

        ShapeDef ShapeNamed(string name)
        {
            var ready = Vellevan.Core.Shapes.ReadyNamed(name);
            if (ready != null)
            {
                return ready;
            }
            // Only a level's own shapes that do not belong to a block can be named as a cut; a
            // block's shape stays that block's own.
            var own = Declared.Shapes.Find(
                delegate(ShapeDecl s) { return s.Name == name && !s.OfBlock; });
            // A level's own shape gets its height worked out from its boxes, since the later turn
            // and attitude checks rely on Tall.
            return own == null ? null
                : new ShapeDef { Name = own.Name, Boxes = own.Boxes, Tall = Vellevan.Core.Shapes.Tall(own.Boxes) };
        }

        // Every shape a level might cut: the ready ones, and the level's own shapes that are not a block's.
        List<string> ShapeNames()
        {
            var names = new List<string>();
            foreach (var ready in Vellevan.Core.Shapes.Ready)
            {
                names.Add(ready.Name);
            }
            foreach (var shape in Declared.Shapes)
            {
                if (!shape.OfBlock)
                {
                    names.Add(shape.Name);
                }
            }
            return names;
        }

        // Why a shape's words do not hold, if they do not, and the field to blame: the cut, the way it faces or the corner it stands in, and its attitude.
        internal string ShapeRefusal(string the, ShapeWords w, BlockDecl kind, out string field)
        {
            field = "cut";
            ShapeDef shape = null;
            // A block's own shape is used only when no cut is written; a written cut both replaces
            // it and makes Uncuttable apply.
            if (w.Cut != null)
            {
                shape = ShapeNamed(w.Cut);
                if (shape == null)
                {
                    var cuts = ShapeNames();
                    return the + ": \"" + w.Cut + "\" is not a shape"
                        + Words.Suggest(w.Cut, cuts) + "; the ready ones are "
                        + Words.List(ReadyShapeNames())
                        + (Declared.Shapes.Exists(delegate(ShapeDecl d) { return !d.OfBlock; })
                            ? ", and the level's own " + Words.List(Declared.Shapes.FindAll(
                                delegate(ShapeDecl d) { return !d.OfBlock; }).ConvertAll(
                                delegate(ShapeDecl d) { return d.Name; })) : " (shapes { ... } writes more)");
                }
                // kind may be null when the words are checked without a block, so only the shape
                // name is checked then.
                if (kind != null)
                {
                    var refusal = Uncuttable(kind);
                    if (refusal != null)
                    {
                        return the + ": " + refusal;
                    }
                }
            }
            else if (kind != null && kind.OwnShape != null)
            {
                // This falls back to OwnShapeOf when the own shape is not a ready or free shape,
                // so a block's own declared shape is still found.
                shape = ShapeNamed(kind.OwnShape) ?? OwnShapeOf(kind);
            }
            // Attitude is checked before facing and corner, so a block written both upside_down
            // and lying is blamed on lying even if its facing is also wrong.
            if (w.UpsideDown && w.Lying)
            {
                field = "lying";
                return the + ": a block is upside_down or lying, not both";
            }
            if (shape != null && shape.Tall && (w.UpsideDown || w.Lying))
            {
                field = w.UpsideDown ? "upside_down" : "lying";
                return the + ": " + shape.Name + " is two spaces tall: it is only turned (facing), never upside down or lying";
            }
            if (w.Facing != null && Array.IndexOf(Vellevan.Core.Shapes.Facings, w.Facing) < 0)
            {
                field = "facing";
                return the + ": \"" + w.Facing + "\" is not a way to face" + Words.Suggest(w.Facing, Vellevan.Core.Shapes.Facings)
                    + "; the ways are north (+z), east (+x), south and west";
            }
            if (w.Corner != null && Array.IndexOf(Vellevan.Core.Shapes.Corners, w.Corner) < 0)
            {
                field = "corner";
                return the + ": \"" + w.Corner + "\" is not a corner" + Words.Suggest(w.Corner, Vellevan.Core.Shapes.Corners)
                    + "; the corners are north_east, south_east, south_west or north_west";
            }
            // With no shape, a whole block, the way counts as Turned, so a facing is allowed and
            // optional but a corner is refused below.
            var way = shape?.Way ?? ShapeWay.Facing;
            if (way == ShapeWay.Corner)
            {
                if (w.Facing != null)
                {
                    field = "facing";
                    return the + ": " + shape.Name + " takes a corner, not a facing: the corner it"
                        + " stands in, like corner = \"north_east\" ("
                        + "north_east, south_east, south_west or north_west" + ")";
                }
                if (w.Corner == null)
                {
                    field = "corner";
                    return the + ": " + shape.Name + " needs a corner, the corner it stands in, like corner = \"north_east\" ("
                        + "north_east, south_east, south_west or north_west" + ")";
                }
                // For a corner shape, the only checks are that a corner is given and no facing is;
                // attitude was already checked above.
                return null;
            }
            if (w.Corner != null)
            {
                field = "corner";
                return shape == null
                    ? the + ": a whole block takes no corner: corner goes with a cut that stands in one, like cut = \"post\", corner = \"north_east\""
                    : the + ": " + shape.Name + " takes a facing, not a corner (corners are for post, stair_corner and stair_inner)";
            }
            // Only a shape whose way is Facing must have a facing; a Turned one may leave it out
            // and keep facing 0.
            if (way == ShapeWay.Facing && w.Facing == null)
            {
                field = "facing";
                return the + ": " + shape.Name + " needs a facing, " + WayMeans(shape.Name)
                    + ", like facing = \"north\" (" + "north, east, south or west" + ")";
            }
            return null;
        }

        // What a way a block stands turned means of its shape: a half's way is the side that is filled, a pane or a beam's the way it runs.
        static string WayMeans(string shape) => shape == "half" ? "the side that is filled"
            : (shape == "pane" || shape == "beam") ? "which way it runs (a pane facing north runs east and west)"
            : "the side where it is full height (one climbs towards it)";

        // The shape a block keeps in its own data, written or not.
        ShapeDef OwnShapeOf(BlockDecl b)
        {
            if (b.OwnShape == null)
            {
                return null;
            }
            var ready = ShapeNamed(b.OwnShape);
            if (ready != null)
            {
                return ready;
            }
            var own = Declared.Shapes.Find(
                delegate(ShapeDecl s) { return s.Name == b.OwnShape; });
            return own == null ? null
                : new ShapeDef { Name = b.Name, Boxes = own.Boxes, Tall = Vellevan.Core.Shapes.Tall(own.Boxes) };
        }

        // Why a block cannot be cut to a shape, in words, if it cannot.
        internal static string Uncuttable(BlockDecl b)
        {
            if (b.Shape == BlockShape.Plant)
            {
                return "\"" + b.Name + "\" is a plant: a plant is not cut to a shape";
            }
            if (b.Shape == BlockShape.Liquid)
            {
                return "\"" + b.Name + "\" is a liquid: a liquid fills its whole space and is not cut to a shape";
            }
            if (b.OwnShape != null)
            {
                return "\"" + b.Name + "\" has a shape of its own (shape = ...): it is an object, and is not cut; declare the material without a shape to cut it";
            }
            // The checks run in order, so a plant or a liquid is named as such even if it also has
            // its own shape or states.
            return b.States.Count == 0 ? null
                : "\"" + b.Name + "\" has states of its own: it is an object, and is not cut";
        }

        // One shape's words, as a block value: its cut, the way it faces (or the corner it stands in), and its attitude.
        internal static ulong ValueOf(Definitions defs, ushort kind, ShapeWords w)
        {
            var def = w.Cut == null ? null : defs.Shape(w.Cut);
            // With no cut, the value stores shape id 0 and the block's state-0 shape is used only
            // to tell whether it is Tall for Valid.
            var shape = def ?? defs.Shape(defs.Block(kind).ShapeOf(0));
            int way = 0;
            if (w.Corner != null)
            {
                // Math.Max turns a name that is not found (-1) into 0; the names were meant to be
                // checked by ShapeRefusal beforehand.
                way = Math.Max(0, Array.IndexOf(Vellevan.Core.Shapes.Corners, w.Corner));
            }
            else if (w.Facing != null)
            {
                way = Math.Max(0, Array.IndexOf(Vellevan.Core.Shapes.Facings, w.Facing));
            }
            var turn = Vellevan.Core.Shapes.Valid(Vellevan.Core.Shapes.Turn(way, w.Attitude), shape != null && shape.Tall);
            return BlockValue.Of(kind, 0, turn, def != null ? def.Id : 0);
        }

        // A stored value's words (null where a thing is not what a shape would have): its cut, and the way it faces — a corner (a corner shape stands in one) or a facing — and its attitude.
        internal static void WordsOf(Definitions defs, ulong value, out string cut, out string way, out string attitude)
        {
            int shape = BlockValue.Shape(value);
            int turn = BlockValue.Turn(value);
            // Shape id 0 means no cut, so the shape comes from the block's current state; cut is
            // then reported as null, not as that shape's name.
            var def = shape == 0 ? defs.Shape(defs.Block(BlockValue.Kind(value)).ShapeOf(BlockValue.State(value))) : defs.Shape(shape);
            cut = shape != 0 && def != null ? def.Name : null;
            int f = Vellevan.Core.Shapes.FacingOf(turn);
            int a = Vellevan.Core.Shapes.AttitudeOf(turn);
            way = def != null && def.Way == ShapeWay.Corner ? Vellevan.Core.Shapes.Corners[f]
                : (f == 0 && (def == null || def.Way != ShapeWay.Facing) ? null : Vellevan.Core.Shapes.Facings[f]);
            attitude = a == 2 ? "lying" : a == 1 ? "upside_down" : null;
        }

        // ----- shooting --------------------------------------------------------------------------

        // A kind's "shoots": its item (a level's bow or item to throw), how often, how far, who. Its structure's own words only say what a table has to: the item by name, the numbers by their ranges, the targets by a team of the level's card (or "players"); what the item is beside that is checked on the level, where its items are known.
        void ReadShooting(Fields a, string where, AnimalDecl kind)
        {
            if (!a.Has("shoots"))
            {
                // The shooting options are refused without shoots so a misplaced option is
                // reported instead of silently ignored.
                foreach (var extra in new[] { "shoots_every", "range", "targets", "spread", "aim", "leads" })
                {
                    if (a.Has(extra))
                    {
                        throw a.Fail(where + "." + extra + " is " + ShootingWords(extra)
                            + ", which only a kind that shoots has: give it shoots = \"bow\" (one of the level's bows or things to throw), or leave " + extra + " out", extra);
                    }
                }
                return;
            }
            if (kind.Still)
            {
                throw a.Fail(where + " is still = true, a prop that never moves nor thinks, so it would never shoot by itself: leave still out (an animal that does = \"stand\", as one does when nothing is said, holds its post and shoots), or leave shoots out and shoot with it from the rules (a:shoot)", "shoots");
            }
            var shoots = new ShootsDecl { Item = a.Text("shoots", null, "shoots = \"bow\" (one of the level's bows or things to throw)") };
            // Each number has a default and a range, for example every 2 seconds within 0.5 to 60
            // and range 12 within 2 to 48; how a value outside its range is treated is left to
            // Fields.Number.
            shoots.Every = a.Number("shoots_every", Shots.Every, Shots.ShortestEvery, Shots.LongestEvery);
            shoots.Range = a.Number("range", Shots.Range, Shots.NearestRange, Shots.FurthestRange);
            shoots.Targets = a.Text("targets", "players", null);
            shoots.Spread = a.Number("spread", Shots.Spread, 0, Shots.MostSpread);
            // Kind and target are only syntax-checked here; CheckShooting checks them against the
            // level's items and the card's teams once those are known.
            ReadAim(a, where, shoots);
            kind.Shoots = shoots;
        }

        // What an option of an animal's "shoots" is for, as text to read: for the refusal that it is not for a kind that cannot shoot (and says the option's name).
        static string ShootingWords(string field)
        {
            switch (field)
            {
                case "shoots_every":
                    return "the seconds between its shots";
                case "range":
                    return "how near the player it shoots at must be";
                case "targets":
                    return "whom it shoots at";
                case "aim":
                    return "how tight its shots are";
                case "leads":
                    return "how far ahead of a moving player it aims";
                default:
                    return "how far off its aim a shot may be";
            }
        }

        // What an item's kind is, as the words a refusal about the wrong one names it with.
        static string KindWords(string kind)
        {
            return kind == "ammo" ? "ammunition (what a bow shoots, not a bow)"
                : kind == "armour" ? "armour"
                : kind == "food" ? "food"
                : kind == "use" ? "an item of kind \"use\""
                : "a " + kind;
        }

        // The two kinds of item an animal can shoot, as what the level has of them — for the refusals that no shooting is written.
        string Shootable(List<string> names)
        {
            return names.Count == 0
                ? "the level declares no bow and nothing to throw: declare one, like items { bow = { kind = \"bow\", damage = 2 } }"
                : "the level's bows and things to throw are " + Words.List(names);
        }

        void CheckShooting(AnimalDecl k, Func<string, int> line)
        {
            var s = k.Shoots;
            if (s == null)
            {
                return;
            }
            var canShoot = Declared.Items.FindAll(
                delegate(ItemDecl i) { return i.Kind == "bow" || i.Kind == "throw"; }).ConvertAll(
                delegate(ItemDecl i) { return i.Name; });
            var item = Declared.Items.Find(
                delegate(ItemDecl i) { return i.Name == s.Item; });
            // A block name is checked before the general "not an item" refusal, so that case gets
            // its own clearer message.
            if (item == null && IsBlockName(s.Item))
            {
                throw new ScriptFail("animals." + k.Name + ".shoots \"" + s.Item
                    + "\" is a block: an animal shoots a bow or throws a thing to throw; " + Shootable(canShoot), line("shoots"));
            }
            if (item == null)
            {
                throw new ScriptFail("animals." + k.Name + ".shoots \"" + s.Item
                    + "\" is not one of the level's items" + Words.Suggest(s.Item, canShoot)
                    + ": an animal shoots a bow or throws a thing to throw; " + Shootable(canShoot), line("shoots"));
            }
            if (item.Kind != "bow" && item.Kind != "throw")
            {
                throw new ScriptFail("animals." + k.Name + ".shoots \"" + s.Item + "\" is " + KindWords(item.Kind)
                    + ": an animal shoots a bow or throws a thing to throw; " + Shootable(canShoot), line("shoots"));
            }
            // Any targets other than "players" must be one of the card's team ids; with no teams
            // at all, only "players" can pass.
            if (s.Targets != "players")
            {
                var teams = Declared.Card.Teams.ConvertAll(delegate(TeamDecl t) { return t.Id; });
                if (!teams.Contains(s.Targets))
                {
                    throw new ScriptFail(teams.Count == 0
                        ? "animals." + k.Name + ".targets \"" + s.Targets + "\": the card declares no teams; say \"players\" (everyone), or leave targets out"
                        : "animals." + k.Name + ".targets \"" + s.Targets + "\" is not a team" + Words.Suggest(s.Targets, teams)
                            + "; it is \"players\" (everyone) or one of the card's teams: " + Words.List(teams), line("targets"));
                }
            }
        }

        Vellevan.Core.ShootsDef DefineShooting(Definitions defs, AnimalDecl k)
        {
            var s = k.Shoots;
            if (s == null)
            {
                return null;
            }
            var item = defs.Item(s.Item);
            return new Vellevan.Core.ShootsDef
            {
                Item = item?.Id ?? 0,
                EveryMs = (int)Math.Round(s.Every * 1000),
                Range = Fix.From(s.Range),
                Targets = s.Targets == "players" ? -1 : TeamIndex(s.Targets),
                Spread = s.Spread,
                Leads = s.Leads,
                Aims = s.Aims
            };
        }

        // Whether the level's rules may shoot at all: an animal declares shooting (shoots = "bow"), or a rules source calls :shoot() — the sources are searched at most once.
        bool UsesShooting()
        {
            if (Declared.Animals.Exists(delegate(AnimalDecl k) { return k.Shoots != null; }))
            {
                return true;
            }
            // callsShoot is a nullable cache: null means not yet searched, so the sources are
            // scanned at most once and a false result is kept too.
            if (callsShoot == null)
            {
                callsShoot = false;
                if (Source != null)
                {
                    foreach (var file in Source.All)
                    {
                        // Comments are removed before the regex so a :shoot( inside a comment does
                        // not count; SourceMap.Calls is tried first.
                        if (SourceMap.Calls(file.Text, "shoot") || Regex.IsMatch(SourceMap.WithoutComments(file.Text), @":\s*shoot\s*\("))
                        {
                            callsShoot = true;
                            break;
                        }
                    }
                }
            }
            return (bool)callsShoot;
        }

        void ShootingLanguage(Dictionary<string, LuaValue> methods)
        {
            // a:shoot(target, item, options): the animal shoots at a player, another animal or a place; true if it shot.
            methods["shoot"] = AnimalMethod("shoot", "a:shoot(p, \"bow\")",
                delegate(LuaFunctionExecutionContext ctx, LuaAnimal a)
                {
                    // This applies only when copy is set, which is a site's copy: then an animal
                    // is allowed only if it is in own.
                    if (copy != null && !own.Contains(a.Animal))
                    {
                        throw new ScriptFail("a:shoot: that animal is not this site's: a site's rules shoot with the site's own animals (those its structure or its rules put)", 0);
                    }
                    var at = ShotTarget(Argument(ctx, 1), "a:shoot", "a:shoot(p, \"bow\")", a.Animal);
                    var item = ShotItem(Argument(ctx, 2), "a:shoot", "a:shoot(p, \"bow\")");
                    var spread = ShotSpread(Argument(ctx, 3), "a:shoot", "a:shoot(p, \"bow\", { spread = 4 })");
                    // The target and the item are still checked before a gone player or animal
                    // turns the shot into a quiet false, so a misspelt item is reported even then.
                    if (at == null)
                    {
                        return false;
                    }
                    var shot = false;
                    Engine("a:shoot", delegate { shot = Shooting().Shoot(a.Animal, (AnimalAim)at, item, spread); });
                    return shot;
                });

            // shoot(from, target, item, options): a shot from a place, like a tower, at a player, an animal or a place; true if it shot.
            api["shoot"] = Function("shoot", delegate(LuaFunctionExecutionContext ctx)
            {
                InMatch("shoot(from, target, item)");
                var fromArg = Argument(ctx, 0);
                // The "from" argument is checked by what it is before Place reads it, so a player
                // or an animal passed there gets a message pointing to a:shoot.
                if (fromArg.TryRead<LuaPlayer>(out _) || fromArg.TryRead<LuaAnimal>(out _))
                {
                    throw new ScriptFail("shoot(from, target, item): from is a place, a tower (a zone, a spawn, { x, y, z } ...): an animal shoots with a:shoot(target, item), and a player with a bow of their own", 0);
                }
                if (fromArg.Type != LuaValueType.String && fromArg.Type != LuaValueType.Table)
                {
                    throw new ScriptFail("shoot(from, target, item) shoots from a place, a tower (a zone, a spawn, { x, y, z } ...), at a player, an animal or a place, like shoot(\"tower\", a, \"bow\")" + (fromArg.Type == LuaValueType.Nil ? "" : "; from is not " + Fields.Show(fromArg)), 0);
                }
                var xyz = Place(fromArg, "shoot");
                long tx = xyz.Item1, ty = xyz.Item2, tz = xyz.Item3;
                // The tower's place must lie within the allowed area; a place given as a target is
                // not checked this way.
                Within(tx, ty, tz, "shoot");
                var at = ShotTarget(Argument(ctx, 1), "shoot", "shoot(\"tower\", a, \"bow\")", null);
                var item = ShotItem(Argument(ctx, 2), "shoot", "shoot(\"tower\", a, \"bow\")");
                var spread = ShotSpread(Argument(ctx, 3), "shoot", "shoot(\"tower\", a, \"bow\", { spread = 4 })");
                if (at == null)
                {
                    return false;
                }
                var shot = false;
                Engine("shoot", delegate { shot = Shooting().Shoot(tx, ty, tz, (AnimalAim)at, item, spread); });
                return shot;
            });
        }

        // The match's shooting, where the match has it.
        Vellevan.Api.IShootingMatch Shooting()
        {
            return (match as Vellevan.Api.IShootingMatch) ?? throw new ScriptFail("shooting is not in this match", 0);
        }

        // What an animal or a tower shoots at: a player (gone is not an aim: nil), another animal (itself never the animal shooting; an animal in another site not this one's), or a place.
        AnimalAim? ShotTarget(LuaValue v, string what, string example, Vellevan.Api.IMatchAnimal self)
        {
            if (v.TryRead<LuaPlayer>(out var player))
            {
                // A player who left or is out is a quiet miss (nil and no shot), not an error,
                // since that can happen between ticks.
                if (!players.ContainsKey(player.Player) || player.Player.Out)
                {
                    return null;
                }
                if (!InSite(player.Player))
                {
                    throw new ScriptFail(what + ": that player is not in this site: a site's rules shoot only at the players inside it", 0);
                }
                return AnimalAim.At(player.Player);
            }
            if (v.TryRead<LuaAnimal>(out var animal))
            {
                // The check on itself runs before the check on gone, so shooting at itself is
                // refused even when the animal is gone.
                if (ReferenceEquals(animal.Animal, self))
                {
                    throw new ScriptFail(what + ": an animal does not shoot at itself: aim at a player, another animal or a place", 0);
                }
                if (animal.Animal.Gone)
                {
                    return null;
                }
                if (copy != null && !own.Contains(animal.Animal))
                {
                    throw new ScriptFail(what + ": that animal is not this site's: a site's rules shoot only at its own animals, the players inside it and places inside it", 0);
                }
                return AnimalAim.At(animal.Animal);
            }
            if (v.Type == LuaValueType.String || v.Type == LuaValueType.Table)
            {
                var xyz = Place(v, what);
                long ax = xyz.Item1, ay = xyz.Item2, az = xyz.Item3;
                return AnimalAim.At(ax, ay, az);
            }
            throw new ScriptFail(what + "(target, item): target is a player, an animal or a place (a zone, a spawn, { x, y, z } ...), like " + example
                + (v.Type == LuaValueType.Nil ? "" : ", not " + Fields.Show(v)), 0);
        }

        // An item to shoot with, resolved from its declared name: a bow or a thing to throw; anything else is refused, naming the level's own.
        ItemDef ShotItem(LuaValue v, string what, string example)
        {
            var shootable = match.Defs.Items.FindAll(
                delegate(ItemDef i) { return i.Kind == ItemKind.Bow || i.Kind == ItemKind.Throw; }).ConvertAll(
                delegate(ItemDef i) { return ShownName(i.Name); });
            if (v.Type != LuaValueType.String)
            {
                throw new ScriptFail(what + "(target, item): item is the name of a bow or a thing to throw in quotes, like " + example
                    + (v.Type == LuaValueType.Nil ? "" : ", not " + Fields.Show(v)) + "; " + Shootable(shootable), 0);
            }
            var typed = v.Read<string>();
            // A name can resolve to a block as well as an item, so a block name reaches the
            // refusal that calls it a block rather than "not an item".
            var name = Named(typed, delegate(string n)
            {
                return match.Defs.Item(n) != null || match.Defs.Blocks.Exists(
                    delegate(BlockDef b) { return b.Name == n; });
            }, what);
            var def = match.Defs.Item(name);
            if (def != null && (def.Kind == ItemKind.Bow || def.Kind == ItemKind.Throw))
            {
                return def;
            }
            if (def != null)
            {
                throw new ScriptFail(what + ": \"" + typed + "\" is " + KindWords(def.Kind.ToString().ToLowerInvariant())
                    + ", not a bow or a thing to throw; " + Shootable(shootable), 0);
            }
            if (match.Defs.Blocks.Exists(delegate(BlockDef b) { return b.Name == name; }))
            {
                throw new ScriptFail(what + ": \"" + typed + "\" is a block, not a bow or a thing to throw; " + Shootable(shootable), 0);
            }
            throw new ScriptFail(what + ": \"" + typed + "\" is not one of the level's items" + Words.Suggest(typed, shootable)
                + "; " + Shootable(shootable), 0);
        }

        // A shot's options, as Lua gives them: "spread", how far off its aim it may be (0 to 30 degrees); absent -1 (the item's own).
        static double ShotSpread(LuaValue v, string what, string example)
        {
            if (v.Type == LuaValueType.Nil)
            {
                return -1;
            }
            if (v.Type != LuaValueType.Table)
            {
                throw new ScriptFail(what + ": after the item come its options in braces, like " + example
                    + " (spread: how far off its aim each shot may be, 0 to " + Fields.Show(Shots.MostSpread) + " degrees), not " + Fields.Show(v), 0);
            }
            // An empty options table gives spread 0, a tight shot, unlike nil, which gives -1 for
            // the item's own spread.
            double spread = 0;
            foreach (var pair in v.Read<LuaTable>())
            {
                var key = pair.Key.Type == LuaValueType.String ? pair.Key.Read<string>() : null;
                if (key == null || Array.IndexOf(ShotOptions, key) < 0)
                {
                    throw new ScriptFail(what + ": " + (key ?? Fields.Show(pair.Key)) + " is not something a shot has"
                        + (key == null ? "" : Words.Suggest(key, ShotOptions)) + "; it has " + Words.List(ShotOptions) + ", like " + example, 0);
                }
                // Spread runs from 0 to Shots.MostSpread degrees inclusive; the value is read again once
                // it has passed the check.
                if (pair.Value.Type != LuaValueType.Number || pair.Value.Read<double>() < 0 || pair.Value.Read<double>() > Shots.MostSpread)
                {
                    throw new ScriptFail(what + ": spread is how far off its aim each shot may be, 0 to " + Fields.Show(Shots.MostSpread) + " degrees, not " + Fields.Show(pair.Value), 0);
                }
                spread = pair.Value.Read<double>();
            }
            return spread;
        }

        LuaValue ShooterValue(Vellevan.Api.IMatchAnimal animal)
        {
            var value = AnimalValue(animal);
            if (animal.Gone)
            {
                // A gone animal's cached Lua value is dropped once it has been handed out, so the
                // cache does not keep gone animals; a later call builds a fresh value.
                animalValues.Remove(animal);
            }
            return value;
        }

        // The declared site of that name, or null.
        SiteDecl SiteNamed(string name)
        {
            return name == null ? null : Declared.Sites.Find(delegate(SiteDecl s) { return s.Name == name; });
        }

        public bool NamedBySite(string copy)
        {
            return Declared.Map != null && Declared.Map.Pieces.Exists(
                delegate(Piece p) { return p.Kind == "place" && p.Name == copy && p.NamedBySite; });
        }

        public bool SiteForgets(string name, out string text)
        {
            var declared = SiteNamed(name);
            text = declared?.Text ?? "";
            // A site forgets when it has handlers but remembers nothing for itself or for players;
            // its text is given back even when the result is false.
            return declared != null && declared.Handlers.Count > 0 && declared.Remembers.Count == 0 && declared.PlayerRemembers.Count == 0;
        }

        public List<string> SiteNames
        {
            get
            {
                return Declared.Sites.ConvertAll(delegate(SiteDecl s) { return s.Name; });
            }
        }
    }
}
