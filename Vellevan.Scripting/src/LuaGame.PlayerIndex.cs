/*
 * Exposes a player to Lua scripts and validates map pieces while a map is loaded.
 * PlayerIndex.Index answers each field read on a player value, and falls back to a shared method
 * table so that p:method lookups also pass through it. Small holder classes such as PlayerGive and
 * PlayerTravel keep the arguments of a player action and apply them when Run is called; a few also
 * store the result in a field for the caller to read afterwards. PieceChecks gathers the map, the
 * team ids and one name dictionary per kind of piece, and PieceCopy routes a copied piece's names
 * into those same dictionaries. The rest are single-purpose predicates and converters that compare
 * a declaration's name with a stored value.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Vellevan.Api;
using Vellevan.Core;
using Fix = Vellevan.Core.Fix;
using Lua;
using Text = Vellevan.Core.Text;

namespace Vellevan.Scripting;

public sealed partial class LuaGame : Mod, ISiteMaker, ISiteRules
{
    private sealed partial class PlayerIndex
    {
        /// <summary>
        /// Lua __index handler for a player: argument 0 is the player and argument 1 is the key. A
        /// known field name returns its current value. Any other key is looked up in the methods
        /// table, and if it is not there the script fails with a suggestion.
        /// </summary>
        internal ValueTask<int> Index(LuaFunctionExecutionContext ctx, CancellationToken ct)
        {
            LuaPlayer p = ctx.GetArgument<LuaPlayer>(0);
            LuaValue key = ctx.GetArgument(1);
            // A key that is not a string is turned into its shown form. No field matches that
            // form, so it falls through to the method lookup and then to the failure message.
            string name = key.Type == LuaValueType.String ? key.Read<string>() : Fields.Show(key);
            switch (name)
            {
                case "name":
                    return new(ctx.Return(p.Player.Name));
                case "world":
                    return new(ctx.Return(p.Player.World));
                case "team":
                    int team = p.Player.Team;
                    List<TeamDecl> teams = brk.Declared.Card.Teams;
                    // The team number is an index into the card's declared teams. For example,
                    // with two teams, 0 and 1 give their ids, while -1 or 2 give nil.
                    return new(ctx.Return(team >= 0 && team < teams.Count ? (LuaValue)teams[team].Id : LuaValue.Nil));
                case "data":
                    return new(ctx.Return(p.Data));
                case "health":
                    // A negative health value becomes nil for scripts. Max health below does the
                    // same.
                    return new(ctx.Return(p.Player.Health >= 0d ? (LuaValue)p.Player.Health : LuaValue.Nil));
                case "max_health":
                    return new(ctx.Return(p.Player.MaxHealth >= 0d ? (LuaValue)p.Player.MaxHealth : LuaValue.Nil));
                case "role":
                    // Role is always nil.
                    return new(ctx.Return(LuaValue.Nil));
                case "carrying":
                    int carried = p.Player.Carrying;
                    // A negative carried index means nothing is carried. Names are only resolved
                    // while a match exists, so outside a match this is nil.
                    return new(ctx.Return(carried >= 0 && brk.match != null ? (LuaValue)brk.ShownName(brk.match.Defs.Things[carried].Name) : LuaValue.Nil));
                case "character":
                    string character = p.Player.Character;
                    return new(ctx.Return(character != null ? (LuaValue)character : LuaValue.Nil));
                case "conditions":
                    return new(ctx.Return(ConditionsOf(p)));
                case "riding":
                    return new(ctx.Return(brk.RidingOf(p.Player)));
                case "seat":
                    return new(ctx.Return(brk.SeatOf(p.Player)));
                case "here":
                    // Always true for any player reached through this handler.
                    return new(ctx.Return(true));
                case "region":
                    return new(ctx.Return(brk.RegionOf(p.Player)));
                case "region_under":
                    return new(ctx.Return(brk.RegionNameAt(p.Player.X, p.Player.Z, true)));
                case "depth":
                    double? depth = brk.DepthAt(p.Player.X, p.Player.Y, p.Player.Z);
                    return new(ctx.Return(depth.HasValue ? (LuaValue)depth.Value : LuaValue.Nil));
                case "underground":
                    double? below = brk.DepthAt(p.Player.X, p.Player.Y, p.Player.Z);
                    // Counts as underground only when the depth is known and above 0.5. A depth of
                    // 0.4 or a null depth gives false.
                    return new(ctx.Return(below.HasValue && below.Value > 0.5));
                case "platform":
                    return new(ctx.Return(brk.PlatformOf(p.Player)));
                case "physics":
                    Felt felt = p.Player.Physics;
                    // Each fixed-point physics value is turned to float and then widened to
                    // double, so Lua receives a plain number.
                    LuaTable physics = new(0, 5);
                    physics["gravity"] = (double)Fix.ToFloat(felt.Gravity);
                    physics["drag"] = (double)Fix.ToFloat(felt.Drag);
                    physics["push"] = (double)Fix.ToFloat(felt.Push);
                    physics["ground"] = (double)Fix.ToFloat(felt.Ground);
                    physics["jump"] = (double)Fix.ToFloat(felt.Jump);
                    physics["floating"] = felt.Floating;
                    return new(ctx.Return(physics));
                case "numbers":
                    LuaTable numbers = new(0, Stats.Names.Length);
                    // Stat index i is cast to the Stat enum, which relies on Stats.Names listing
                    // names in the same order as the enum values.
                    for (int i = 0; i < Stats.Names.Length; i++)
                        numbers[Stats.Names[i]] = p.Player.Stat((Stat)i);
                    return new(ctx.Return(numbers));
                case "wearing":
                    // A Worn value of 0 means nothing is worn, and the item is only looked up
                    // while a match exists.
                    ItemDef worn = brk.match != null && p.Player.Worn != 0 ? brk.match.Defs.Item(p.Player.Worn) : null;
                    return new(ctx.Return(worn != null ? (LuaValue)brk.ShownName(worn.Name) : LuaValue.Nil));
                case "at":
                    return new(ctx.Return(brk.At(p.Player.X, p.Player.Y, p.Player.Z)));
                case "animal":
                    IMatchAnimal animal = p.Player.CarriedAnimal;
                    return new(ctx.Return(animal != null && !animal.Gone && brk.match != null ? brk.AnimalValue(animal) : LuaValue.Nil));
                case "sneaking":
                    return new(ctx.Return(p.Player.Sneaking));
                case "moving":
                    return new(ctx.Return(p.Player.Pace));
                case "holding":
                    ItemDef held = p.Player.Holding;
                    return new(ctx.Return(held != null ? (LuaValue)brk.ShownName(held.Name) : LuaValue.Nil));
                case "memory":
                    // With no site, the per-player memory is returned; with a site, the player's
                    // drawer is returned instead.
                    if (brk.site == null)
                        return new(ctx.Return(brk.PlayerMemory(p.Player)));
                    return new(ctx.Return(brk.Drawer(p)));
                case "swimming":
                    return new(ctx.Return(p.Player.Swimming));
                case "liquid":
                    return new(ctx.Return(brk.LiquidName(p.Player.Liquid)));
                case "under":
                    return new(ctx.Return(p.Player.Under));
                case "skin":
                    return new(ctx.Return(p.Player.Look));
                case "marked":
                    return new(ctx.Return(Marked(p)));
                case "hidden":
                    return new(ctx.Return(p.Player.Hidden));
                case "facing":
                    return new(ctx.Return(brk.PlayerFacing(p)));
                case "off_hand":
                    return new(ctx.Return(brk.OffHandName(p)));
                case "guarding":
                    IHoldingMatch holding = brk.match as IHoldingMatch;
                    // Matches that do not implement IHoldingMatch report false rather than
                    // failing.
                    return new(ctx.Return(holding != null && holding.Guarding(p.Player)));
                case "explored":
                    return new(ctx.Return(brk.Explored(p)));
                case "controls":
                    return new(ctx.Return(brk.ControlsTable(p.Player)));
                case "held":
                    return new(ctx.Return(brk.HeldItem(p)));
                default:
                    // Method names resolve here so that a p:name(...) call finds its function
                    // through the same __index.
                    if (methods.TryGetValue(name, out LuaValue method))
                        return new(ctx.Return(method));
                    // Fields and methods are combined only for the spelling suggestion; the
                    // message still lists them separately.
                    List<string> known = new(PlayerFields);
                    known.AddRange(PlayerMethods);
                    throw new ScriptFail($"a player has no '{name}'{Words.Suggest(name, known)}. A player has {Words.List(PlayerFields)}, and p:{string.Join(", p:", PlayerMethods)}", 0);
            }
        }
    }

    /// <summary>
    /// Holds a spawn request for later; Run passes the spawn by reference together with the delay.
    /// </summary>
    private sealed class PlayerSpawn
    {
        public LuaPlayer p;
        public Spawn at;
        public double after;

        internal void Run()
        {
            p.Player.Spawn(ref at, after);
        }
    }

    /// <summary>
    /// After Run, now holds the count returned by AddCount for the given counter and amount.
    /// </summary>
    private sealed class PlayerCount
    {
        public int now;
        public LuaPlayer p;
        public int counter;
        public int add;

        internal void Run()
        {
            now = p.Player.AddCount(counter, add);
        }
    }

    private sealed class PlayerMenu
    {
        public LuaPlayer p;
        public int menu;

        internal void Run()
        {
            p.Player.OpenMenu(menu);
        }
    }

    private sealed class PlayerCarry
    {
        public LuaPlayer p;
        public int kind;

        internal void Run()
        {
            p.Player.Carry(kind);
        }
    }

    private sealed class PlayerWear
    {
        public LuaPlayer p;
        public string item;

        internal void Run()
        {
            p.Player.Wear(item);
        }
    }

    /// <summary>
    /// Travel returns null on success or a reason on refusal, and a refusal becomes a script error
    /// naming the world.
    /// </summary>
    private sealed class PlayerTravel
    {
        public LuaPlayer p;
        public string world;
        public string spawn;

        internal void Run()
        {
            string refused = p.Player.Travel(world, spawn);
            if (refused != null)
                throw new ScriptFail("p:travel(\"" + world + "\"): " + refused, 0);
        }
    }

    private sealed class PlayerMove
    {
        public LuaPlayer p;
        public long x;
        public long y;
        public long z;

        internal void Run()
        {
            p.Player.Move(x, y, z);
        }
    }

    /// <summary>
    /// The On and Off pair differ only in the flag passed as the last argument of ChangeAttribute.
    /// </summary>
    private sealed class AttributeChangeOff
    {
        public LuaPlayer p;
        public string name;
        public double x;

        internal void Run()
        {
            p.Player.ChangeAttribute(name, x, false);
        }
    }

    private sealed class AttributeChangeOn
    {
        public LuaPlayer p;
        public string name;
        public double x;

        internal void Run()
        {
            p.Player.ChangeAttribute(name, x, true);
        }
    }

    /// <summary>
    /// After Run, now holds the attribute's current value.
    /// </summary>
    private sealed class AttributeRead
    {
        public LuaPlayer p;
        public string name;
        public double now;

        internal void Run()
        {
            now = p.Player.Attribute(name);
        }
    }

    /// <summary>
    /// Borrows the player and the attribute name from an AttributeRead instead of keeping its own
    /// copies.
    /// </summary>
    private sealed class AttributeFor
    {
        public double x;
        public double seconds;
        public AttributeRead read;

        internal void Run()
        {
            read.p.Player.AttributeFor(read.name, x, seconds);
        }
    }

    private sealed class PlayerRefill
    {
        public LuaPlayer p;
        public string kit;

        internal void Run()
        {
            p.Player.Refill(kit);
        }
    }

    /// <summary>
    /// After Run, put holds whatever animal PutDown returned.
    /// </summary>
    private sealed class PlayerPutDown
    {
        public IMatchAnimal put;
        public LuaPlayer p;

        internal void Run()
        {
            put = p.Player.PutDown();
        }
    }

    private sealed class PlayerPush
    {
        public LuaPlayer p;
        public long x;
        public long y;
        public long z;
        public double strength;

        internal void Run()
        {
            p.Player.Push(x, y, z, strength);
        }
    }

    private sealed class PlayerTake
    {
        public LuaPlayer p;
        public string item;
        public double n;

        internal void Run()
        {
            // The count is capped only at the top before being cast to int, which truncates. For
            // example, 3e9 becomes 2147483647 and 2.7 becomes 2.
            p.Player.Take(item, (int)Math.Min(int.MaxValue, n));
        }
    }

    private sealed class PlayerTell
    {
        public LuaPlayer p;
        public Text text;

        internal void Run()
        {
            p.Player.Tell(text);
        }
    }

    private sealed class PlayerEquip
    {
        public LuaPlayer p;
        public string kit;

        internal void Run()
        {
            p.Player.Equip(kit);
        }
    }

    private sealed class PlayerGive
    {
        public LuaPlayer p;
        public string item;
        public double n;

        internal void Run()
        {
            // The count is clamped at both ends, so -5e9 becomes int.MinValue and 5e9 becomes
            // int.MaxValue. The cast then drops any fraction.
            p.Player.Give(item, (int)Math.Max(int.MinValue, Math.Min(int.MaxValue, n)));
        }
    }

    /// <summary>
    /// Holds the state shared by all piece checks for one map. Each names dictionary maps a name to
    /// the first piece that used it, so a later duplicate can point back to that first piece.
    /// </summary>
    private sealed class PieceChecks
    {
        public LuaGame game;
        public int zonesInAll;
        public MapDecl map;
        public List<string> teamIds;
        public Dictionary<string, Piece> zoneNames;
        public Dictionary<string, Piece> markNames;
        public Dictionary<string, Piece> keeperNames;
        public Dictionary<string, Piece> labelNames;
        public Dictionary<string, Piece> screenNames;
        public Dictionary<string, Piece> generatorNames;

        /// <summary>
        /// Records the first piece for each name and fails on the second one, giving the other
        /// piece's place. The message adds a note when the other piece was made by a keep.
        /// </summary>
        internal void UniqueName(Dictionary<string, Piece> seen, string name, Piece p, string what)
        {
            if (seen.TryGetValue(name, out Piece other))
                throw game.PieceFail(p, "name", $"two {what}s are named \"{name}\" (the other on {game.PlaceWords(other.Line)}{(other.Kind == "keep" ? ", made by its keep" : "")})");
            seen[name] = p;
            // The zone limit is checked after the insert, so the 256th distinct zone name fails.
            // zonesInAll is only reported in the message.
            if (what == "zone" && seen.Count > 255)
                throw game.PieceFail(p, null, $"the map has {zonesInAll} zones (a keep makes two); a game can be told at most 255, and this {p.Kind} goes past it. Join zones that do the same into one bigger zone, or keep fewer");
        }

        /// <summary>
        /// Each coordinate must lie in 0 to Size-1 on its axis. For example, with SizeX 64, x = 64
        /// fails.
        /// </summary>
        internal void InsideMap(Piece p, string field, int x, int y, int z)
        {
            // Only fill, zone, stairs and screen pieces show a y in the echoed coordinates.
            if (x < 0 || x >= map.SizeX || z < 0 || z >= map.SizeZ || y < 0 || y >= map.SizeY)
                throw game.PieceFail(p, field, $"{p.Kind}.{field} {{ {x}, {(p.Kind == "fill" || p.Kind == "zone" || p.Kind == "stairs" || p.Kind == "screen" ? y + ", " : "")}{z} }} is outside the map, which is {map.SizeX} across, {map.SizeY} up and {map.SizeZ} along (counting from 0)");
        }

        /// <summary>
        /// A null team is accepted. The message is different when the card declares no teams at
        /// all.
        /// </summary>
        internal void KnownTeam(Piece p)
        {
            if (p.Team != null && !teamIds.Contains(p.Team))
                throw game.PieceFail(p, "team", teamIds.Count == 0
                    ? p.Kind + ".team \"" + p.Team + "\": the card declares no teams"
                    : $"{p.Kind}.team \"{p.Team}\" is not a team{Words.Suggest(p.Team, teamIds)}; the card's teams are {Words.List(teamIds)}");
        }

        /// <summary>
        /// The checks run in order: air, which only fill pieces accept; declared or built-in
        /// blocks; then team cloth.
        /// </summary>
        internal void KnownBlock(Piece p)
        {
            if (p.Block == "air" && p.Kind == "fill")
                return;
            if (game.Declared.Blocks.Exists(b => b.Name == p.Block) || Array.IndexOf(BuiltInNames, p.Block) >= 0)
                return;
            // A block named "<team> cloth" passes when its prefix is a team id. For example, "red
            // cloth" passes if "red" is a team.
            if (p.Block.EndsWith(" cloth", StringComparison.Ordinal) && teamIds.Contains(p.Block.Substring(0, p.Block.Length - " cloth".Length)))
                return;

            // The list of valid names used in the failure message is built only when the block is
            // unknown.
            List<string> names = game.Declared.Blocks.ConvertAll(b => b.Name);
            names.AddRange(BuiltInNames);
            foreach (string team in teamIds)
                names.Add(team + " cloth");
            throw game.PieceFail(p, "block", $"{p.Kind}.block \"{p.Block}\" is not a kind of block{Words.Suggest(p.Block, names)}; there are {Words.List(names)}{(p.Kind == "fill" ? " and \"air\"" : "")}");
        }

        internal void ShapeAllowed(Piece p, ShapeWords words)
        {
            // block is null for names that are not declared, such as built-ins, and ShapeRefusal
            // receives it as null.
            BlockDecl block = game.Declared.Blocks.Find(b => b.Name == p.Block);
            string refusal = game.ShapeRefusal(p.Kind, words, block, out string field);
            if (refusal != null)
                throw game.PieceFail(p, field == "cut" && words.Cut == null ? "block" : field, refusal);
        }
    }

    private sealed class BlockOfPiece
    {
        public Piece p;

        internal bool Matches(BlockDecl b)
        {
            return b.Name == p.Block;
        }
    }

    private sealed class BlockOfPieceShape
    {
        public Piece p;

        internal bool Matches(BlockDecl b)
        {
            return b.Name == p.Block;
        }
    }

    private sealed class PieceCopy
    {
        public Piece p;
        public PieceChecks checks;

        internal bool IsStructure(StructureDecl x)
        {
            return x.Name == p.Structure;
        }

        /// <summary>
        /// Sends a copied piece's name to the dictionary for its kind, and any unrecognised kind is
        /// treated as a generator. Duplicates across originals and copies fail the same way.
        /// </summary>
        internal void CopyName(string copyName, string what)
        {
            if (what == "zone")
            {
                checks.UniqueName(checks.zoneNames, copyName, p, "zone");
                return;
            }
            if (what == "mark")
            {
                checks.UniqueName(checks.markNames, copyName, p, "mark");
                return;
            }
            if (what == "keeper")
            {
                checks.UniqueName(checks.keeperNames, copyName, p, "keeper");
                return;
            }
            if (what == "label")
            {
                checks.UniqueName(checks.labelNames, copyName, p, "label");
                return;
            }
            if (what == "screen")
            {
                checks.UniqueName(checks.screenNames, copyName, p, "screen");
                return;
            }
            checks.UniqueName(checks.generatorNames, copyName, p, "generator");
        }

        internal bool IsStyle(StructureDecl x)
        {
            return x.Name == p.Style;
        }

        internal bool IsAnimal(AnimalDecl k)
        {
            return k.Name == p.Animal;
        }
    }

    private sealed class PieceStructure
    {
        public Piece p;

        internal bool Matches(StructureDecl s)
        {
            return s.Name == p.Structure;
        }
    }

    private sealed class BlockCalled
    {
        public string name;

        internal bool Matches(BlockDecl b)
        {
            return b.Name == name;
        }
    }

    private sealed class TeamCloth
    {
        public TeamDecl team;

        internal bool Matches(BlockDecl b)
        {
            return b.Name == team.Id + " cloth";
        }
    }

    /// <summary>
    /// Counts plant cells of a single block kind. first latches onto the first plant found, and up
    /// to five coordinates are kept for messages.
    /// </summary>
    private sealed class PlantCount
    {
        public World w;
        public ushort first;
        public int count;
        public List<string> cells;
        public string name;

        internal void At(int x, int y, int z)
        {
            // standing is true when the cell below counts as top-filled.
            Count(x, y, z, w.Get(x, y, z), w.TopFilled(x, y - 1, z));
        }

        internal void Count(int x, int y, int z, ushort b, bool standing)
        {
            // Skips empty cells, blocks that are not plants, and plants of a different kind from
            // the one already latched.
            if (b == 0 || !w.IsPlant(b) || first != 0 && b != first)
                return;
            // Plants that stand on a filled cell are not counted.
            if (standing)
                return;
            first = b;
            count++;
            if (cells.Count < 5)
                cells.Add($"{{ {x}, {y}, {z} }}");
        }

        internal bool Names(Piece p)
        {
            // A piece names the plant either by its block or by an entry in its Kinds array.
            return p.Block == name || p.Kinds != null && Array.IndexOf(p.Kinds, name) >= 0;
        }
    }

    private sealed class MoveNamed
    {
        public WrittenUse w;

        internal bool Matches(MoveDecl x)
        {
            return x.Name == w.Full;
        }
    }

    private sealed class PartMovesOf
    {
        public MoveTrack t;

        internal bool Matches(FigurePart p)
        {
            return p.Moves == t.Role;
        }
    }

    private sealed class PlatformCalls
    {
        public LuaGame game;
        public Dictionary<string, LuaValue> methods;

        /// <summary>
        /// Each platform method first checks that self is a platform, using the usage example for
        /// its message. It then hands the change to Engine under a label and returns no values.
        /// </summary>
        internal ValueTask<int> Stop(LuaFunctionExecutionContext ctx, CancellationToken ct)
        {
            LuaMovingPlatform h = game.PlatformSelf(ctx, "stop", "platform(\"lift\"):stop()");
            Engine("platform:stop", () => game.match.StopPlatform(h.Platform));
            return new(ctx.Return());
        }

        internal ValueTask<int> Start(LuaFunctionExecutionContext ctx, CancellationToken ct)
        {
            LuaMovingPlatform h = game.PlatformSelf(ctx, "start", "platform(\"lift\"):start()");
            Engine("platform:start", () => game.match.StartPlatform(h.Platform));
            return new(ctx.Return());
        }

        internal ValueTask<int> Send(LuaFunctionExecutionContext ctx, CancellationToken ct)
        {
            LuaMovingPlatform h = game.PlatformSelf(ctx, "send", "platform(\"lift\"):send(1)");
            int stops = h.Platform.Stops;
            LuaValue given = Argument(ctx, 1);
            // The stop must be a whole number from 0 to Stops-1. With 3 stops, 0 to 2 are accepted
            // and 3 fails.
            if (!Fields.Whole(given, out int stop) || stop < 0 || stop >= stops)
                throw new ScriptFail($"platform:send(stop): stop is 0 (where it was built) to {stops - 1} (the last place of its path), like platform(\"{h.Platform.Name}\"):send(1); not {Fields.Show(given)}", 0);
            Engine("platform:send", () => game.match.SendPlatform(h.Platform, stop));
            return new(ctx.Return());
        }

        /// <summary>
        /// Lua __index handler for a platform. at, moving and resting require a running match,
        /// because they are read at the match's current tick.
        /// </summary>
        internal ValueTask<int> Index(LuaFunctionExecutionContext ctx, CancellationToken ct)
        {
            LuaMovingPlatform platform = ctx.GetArgument<LuaMovingPlatform>(0);
            LuaValue key = ctx.GetArgument(1);
            string name = key.Type != LuaValueType.String ? Fields.Show(key) : key.Read<string>();
            switch (name)
            {
                case "name":
                    return new(ctx.Return(platform.Platform.Name));
                case "at":
                    game.InMatch("platform.at");
                    (double x, double y, double z) = platform.Platform.BlocksAt(game.match.Tick);
                    LuaTable at = new(0, 3);
                    // The position is rounded to four decimals, so 2.123456 becomes 2.1235.
                    at["x"] = Math.Round(x, 4);
                    at["y"] = Math.Round(y, 4);
                    at["z"] = Math.Round(z, 4);
                    return new(ctx.Return(at));
                case "moving":
                    game.InMatch("platform.moving");
                    return new(ctx.Return(platform.Platform.MovingAt(game.match.Tick)));
                case "resting":
                    game.InMatch("platform.resting");
                    int resting = platform.Platform.StopAt(game.match.Tick);
                    // A negative stop means the platform is between stops, and that is returned as
                    // nil.
                    return new(ctx.Return(resting < 0 ? LuaValue.Nil : (LuaValue)(double)resting));
                default:
                    if (methods.TryGetValue(name, out LuaValue method))
                        return new(ctx.Return(method));
                    List<string> known = new(PlatformFields);
                    known.AddRange(PlatformMethods);
                    throw new ScriptFail($"a platform has no '{name}'{Words.Suggest(name, known)}. A platform has {Words.List(PlatformFields)}, and platform:{string.Join(", platform:", PlatformMethods)}", 0);
            }
        }
    }

    private sealed class PlayerStateReader
    {
        public int hover;
        public Definitions defs;
        public Converter<string, int> moveIndex;

        internal bool Hovers(PlayerStateDecl s)
        {
            // The state applies when its Of bitmask shares any bit with hover.
            return (s.Of & hover) != 0;
        }

        /// <summary>
        /// Turns a test declaration into a runtime PlayerTest, and a null declaration gives the
        /// default value. An infinite Hi stays infinite as a float.
        /// </summary>
        internal PlayerTest Test(PlayerTestDecl t)
        {
            if (t == null)
                return default;
            PlayerTest test = new() { Kind = t.Kind, Lo = (float)t.Lo, Hi = double.IsPositiveInfinity(t.Hi) ? float.PositiveInfinity : (float)t.Hi };
            if (t.Kind == PlayerMeasure.Condition)
                test.Word = defs.PlayerConditions.IndexOf(t.Word);
            else if (t.Kind == PlayerMeasure.Holding)
                test.Word = defs.Item(t.Word)?.Id ?? 0;
            return test;
        }

        internal int MoveIndex(string name)
        {
            // FindIndex returns -1 when no move has this name.
            return defs.Moves.FindIndex(m => m.Name == name);
        }
    }

    private sealed class BlockByName
    {
        public string name;

        internal bool Matches(BlockDecl b)
        {
            return b.Name == name;
        }
    }

    private sealed partial class RecipeConverters
    {
        public Definitions defs;
        public Converter<(string, int), RecipePart> toPart;
        public Converter<string, byte> toByte;
        public Converter<(string, int), Cost> toCost;

        /// <summary>
        /// Converts a (name, count) pair into a recipe part, looking up the item id by name.
        /// </summary>
        internal RecipePart MakePart((string, int) n)
        {
            return new RecipePart { Item = defs.Item(n.Item1).Id, Count = n.Item2 };
        }
    }
}
