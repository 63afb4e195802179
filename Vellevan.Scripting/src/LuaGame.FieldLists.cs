/*
 * Answers Lua questions about zones and decides whether zone motion needs tracking, then holds the
 * static name tables for the scripted declarations and Lua objects. Positions are fixed-point,
 * 65536 units to a block. ZoneHas resolves a player, an animal or a named or literal place and
 * tests it against the zone's box. ZoneCorner and ZoneFloor read the box back, and ZoneCorner maps
 * it into the site's frame when `copy` is set. UsesZoneMoves checks declared pieces first and
 * caches a one-time regex scan of the sources in `callsZoneMoves`. Some tables depend on order:
 * FaceOn turns a position in Faces into a CaveFace, and two tables are built from ones declared
 * above them.
 */
using System.Text.RegularExpressions;
using Lua;
using Lua.Standard;
using Vellevan.Api;
using Vellevan.Core;

namespace Vellevan.Scripting;

public sealed partial class LuaGame : Mod, ISiteMaker, ISiteRules
{
    /// <summary>Whether a player, an animal or a place lies inside the zone.</summary>
    private bool ZoneHas(Zone zone, LuaValue v)
    {
        // A player is tested first, then an animal. A player marked Out, or an animal marked Gone,
        // is never inside, whatever its coordinates.
        if (v.TryRead<LuaPlayer>(out var p)) return !p.Player.Out && zone.Contains(p.Player.X, p.Player.Y, p.Player.Z);
        if (v.TryRead<LuaAnimal>(out var a)) return !a.Animal.Gone && zone.Contains(a.Animal.X, a.Animal.Y, a.Animal.Z);
        // Only a table or a string can be a place. Anything else, such as a number or a boolean,
        // fails here with the value shown in the message, before Place is asked to resolve it.
        if (v.Type is not LuaValueType.Table and not LuaValueType.String)
            throw new ScriptFail("zone:has(...) takes a player, an animal or a place (a spawn, a zone, a generator or a keeper by name, or { x, y, z }), like zone(\"ring\"):has(p); not " + Fields.Show(v));
        // Place resolves a spawn, zone, generator or keeper name, or an { x, y, z } table, to
        // coordinates. The "zone:has" label names the call in its errors.
        var (x, y, z) = Place(v, "zone:has");
        // A table place is turned into a Cell with Fix.Cell on each axis and tested as a block. A
        // named place is tested at the point Place returned.
        return v.Type is LuaValueType.Table
            ? zone.Contains(new Cell(Fix.Cell(x), Fix.Cell(y), Fix.Cell(z)))
            : zone.Contains(x, y, z);
    }

    /// <summary>A zone's low or high corner in blocks, in the site's own frame when this game is a site's copy.</summary>
    private LuaValue ZoneCorner(Zone zone, bool high)
    {
        // Converts fixed-point units to blocks, rounded to four decimals: 98304 / 65536 gives 1.5.
        double B(long v) => Math.Round(v / 65536d, 4);
        var b = zone.Box;
        // Lower-case names hold the low corner and upper-case names the high corner, starting in
        // the game's own frame.
        long x = b.X0, y = b.Y0, z = b.Z0, X = b.X1, Y = b.Y1, Z = b.Z1;
        // A non-null `copy` means this game is a site's copy, so both corners are mapped into the
        // site's frame.
        if (copy is not null)
        {
            var (x0, y0, z0) = copy.Scope.ToSiteFix(b.X0, b.Y0, b.Z0);    // one corner …
            var (x1, y1, z1) = copy.Scope.ToSiteFix(b.X1, b.Y1, b.Z1);    // … and the other, whatever way they face
            // After mapping, a corner may lie on the other side in x or z, so those axes are
            // re-sorted with Min and Max. y keeps the order the two mapped corners came out in.
            x = Math.Min(x0, x1); X = Math.Max(x0, x1); y = y0; Y = y1; z = Math.Min(z0, z1); Z = Math.Max(z0, z1);
        }
        // The high corner is reported one block (65536 units) below the stored upper bound. An X
        // of 655360 reads back as x = 9, while a low X0 of 0 reads as 0.
        return new LuaTable { ["x"] = high ? B(X - 65536) : B(x), ["y"] = high ? B(Y - 65536) : B(y), ["z"] = high ? B(Z - 65536) : B(z) };
    }

    /// <summary>The middle of a zone's floor.</summary>
    private static (long X, long Y, long Z) ZoneFloor(Zone zone)
    {
        var box = zone.Box;
        // x and z are the integer midpoints of the box, and y is its low bound. X0 = 0 and X1 =
        // 327680 give 163840, which is 2.5 blocks.
        return ((box.X0 + box.X1) / 2, box.Y0, (box.Z0 + box.Z1) / 2);
    }

    /// <summary>Whether a map or a site draws a shown zone, or the sources grow or move one.</summary>
    private bool UsesZoneMoves()
    {
        // A zone piece with a non-default Show counts as shown. It returns true before any source
        // scan, and these piece checks run again on every call.
        if (Declared.Map != null && Declared.Map.Pieces.Exists(p => p.Kind == "zone" && p.Show != default)) return true;
        foreach (var site in Declared.Sites)
            if (site.Pieces.Exists(p => p.Kind == "zone" && p.Show != default)) return true;
        // A null `callsZoneMoves` means the sources have not been scanned yet. Once it is set,
        // this method never scans again.
        if (callsZoneMoves is null)
        {
            // Set to false before scanning, so a game without Source, or with sources that make no
            // match, caches "no moves".
            callsZoneMoves = false;
            if (Source != null)
            {
                foreach (var file in Source.All)
                {
                    // Comments are stripped first, so a grow or move call that has been commented
                    // out does not count.
                    var text = SourceMap.WithoutComments(file.Text);
                    // The first pattern matches `:grow(` on any value. The second matches only a
                    // move called straight on `zone("literal")`, such as `zone("ring"):move(`. A
                    // move on a zone held in a local variable does not match it.
                    if (Regex.IsMatch(text, @":\s*grow\s*\(") || Regex.IsMatch(text, @"\bzone\s*\(\s*""[^""]*""\s*\)\s*:\s*move\s*\("))
                    {
                        // One match is enough, so the scan stops at the first matching file.
                        callsZoneMoves = true;
                        break;
                    }
                }
            }
        }
        return callsZoneMoves.Value;
    }

    /// <summary>
    /// The keys an animal kind's card may hold. The names in LikeLeaves are drawn from this list.
    /// </summary>
    private static readonly string[] AnimalKindFields = ["body", "look", "size", "speed", "run", "jumps", "steps", "does",
        "from", "whom", "within", "health", "harms", "drops", "voice", "voice_every", "flies", "fly_speed", "fly_height", "still", "swims", "wades",
        "lives", "states", "like", "shoots", "shoots_every", "range", "targets", "spread", "rolls", "bounce", "kicked", "holds", "hit_chance", "damage", "crit_chance", "crit", "aim", "leads", "accuracy", "dodge", "ride", "riding", "crash", "rider_attack", "aim_cone", "engine", "engine_pitch", "meters", "eats", "remembers"];
    /// <summary>
    /// The same behaviours as AnimalDoing, without "go".
    /// </summary>
    private static readonly string[] AnimalDoes = ["stand", "wander", "flee", "follow"];

    /// <summary>What an animal may be asked to do ('go' runs the route it was asked to).</summary>
    private static readonly string[] AnimalDoing = ["stand", "wander", "flee", "follow", "go"];
    /// <summary>
    /// The names an animal's Lua value can be read by.
    /// </summary>
    private static readonly string[] AnimalFields = ["kind", "data", "at", "doing", "gone", "health", "carrier", "marked", "flying",
        "asleep", "swimming", "liquid", "under", "state", "playing", "facing", "moving", "holding", "holding_left", "riders", "driver", "memory"];
    /// <summary>
    /// The calls an animal's Lua value offers. The first five match AnimalDoing.
    /// </summary>
    private static readonly string[] AnimalMethods = ["stand", "wander", "flee", "follow", "go", "free", "jump", "move", "set", "remove",
        "nearest", "distance", "hurt", "heal", "become", "mark", "call", "fly", "land", "swoop", "sleep", "wake", "lights", "aim", "shoot", "play", "push", "hold", "throw_off", "tune_riding", "meter", "tune_meter", "feed"];

    /// <summary>
    /// The settings an animal may be given.
    /// </summary>
    private static readonly string[] AnimalSettings = ["speed", "run", "height", "accuracy", "dodge", "aim"];


    /// <summary>
    /// The keys a state entry may hold.
    /// </summary>
    private static readonly string[] StateKeys = ["of", "when", "holds", "stays", "seconds", "sound"];
    /// <summary>
    /// The keys a move entry may hold, amount and speed.
    /// </summary>
    private static readonly string[] MoveKeys = ["amount", "speed"];

    /// <summary>
    /// Pairs a section key with the fields that belong to it. "steps" belongs to both "body" and
    /// "size", and every field named here is also in AnimalKindFields.
    /// </summary>
    private static readonly (string Section, string[] Fields)[] LikeLeaves = [
        ("does", ["from", "whom", "within"]), ("flies", ["fly_speed", "fly_height"]), ("body", ["look", "steps"]), ("size", ["steps"])];

    /// <summary>
    /// The keys the atlas card may hold.
    /// </summary>
    private static readonly string[] AtlasFields = ["look", "fog", "reveal", "shows", "markers", "zoom", "frame", "needs",
        "minimap"];
    private static readonly string[] AtlasShowNames = ["party", "sites", "regions", "markers", "players"];
    /// <summary>
    /// Four situations: walk, run, stand and sleep.
    /// </summary>
    private static readonly Situation[] Rolled = [Situation.Walk, Situation.Run, Situation.Stand, Situation.Sleep];
    /// <summary>
    /// The same six names as SeatFields, listed in a different order.
    /// </summary>
    private static readonly string[] BlockSeatFields = ["name", "at", "facing", "driver", "pose", "part"];
    private static readonly string[] BodyFields = ["box", "hands", "lights", "seats", "structure"];
    /// <summary>
    /// The keys a body part may hold. "round" and "moves" are the two that IsBall looks at.
    /// </summary>
    private static readonly string[] PartFields = ["name", "size", "at", "joint", "moves", "both", "late", "on", "like", "round", "glow"];

    /// <summary>
    /// "roll" here matches PartMoves.Roll, which IsBall checks.
    /// </summary>
    private static readonly string[] PartMovesNames = ["leg", "arm", "head", "tail", "wing", "roll"];

    /// <summary>
    /// The options an aimed call takes, a target and a time.
    /// </summary>
    private static readonly string[] AimedOptions = ["toward", "seconds"];
    /// <summary>
    /// Cone and line share who and walls. A cone is sized by angle and a line by width.
    /// </summary>
    private static readonly string[] ConeOptions = ["length", "angle", "who", "walls"];
    private static readonly string[] LineOptions = ["length", "width", "who", "walls"];

    /// <summary>What a cone or a line over a site's animals or only its players is handed.</summary>
    private static readonly string[] SweepWhom = ["players", "animals"];

    /// <summary>What each cave shape's card keeps.</summary>
    private static readonly Dictionary<CaveShape, string[]> CaveFields = new() {
        [CaveShape.Tunnels]   = ["size", "every"],
        [CaveShape.Halls] = ["size", "pillars"],
        [CaveShape.Chasm] = ["width"],
        [CaveShape.Deep]   = ["from", "to", "floor", "roof"],
        [CaveShape.Shafts]   = ["every", "radius"],
        [CaveShape.Geodes] = ["size"],
        [CaveShape.Hollow]  = ["hollow"],
    };
    /// <summary>
    /// The union of every CaveFields list, plus "where", which no single shape lists.
    /// </summary>
    private static readonly string[] AllCaveFields = ["size", "every", "pillars", "width", "from", "to", "floor", "roof", "radius", "hollow", "where"];
    /// <summary>
    /// Matches a call to noise3 or ridged3 as a whole word, allowing spaces before the parenthesis,
    /// so `noise3 (` matches but `mynoise3(` does not.
    /// </summary>
    private static readonly Regex ThreeD = new(@"\b(noise3|ridged3)\s*\(");

    /// <summary>
    /// The position in this array becomes the CaveFace value in FaceOn, so floor is 0 and ceiling
    /// is 1. Reordering the array changes which face each word gives.
    /// </summary>
    private static readonly string[] Faces = ["floor", "ceiling"];

    /// <summary>
    /// Reads the rule's "on" text, using `fallback` when it is absent, and returns its position in
    /// Faces as a CaveFace. Any other word throws an error that starts with `at`, offers close
    /// matches from Faces, and points at the "on" field.
    /// </summary>
    internal static CaveFace FaceOn(Fields rule, string at, string fallback)
    {
        var o = rule.Text("on", fallback);
        int v = Array.IndexOf(Faces, o);
        if (v < 0) throw rule.Fail($"{at}.on is the face of a hollow it lies on: \"floor\" (the block under a hollow) or \"ceiling\" (the block over it){Words.Suggest(o, Faces)}; not \"{o}\"", "on");
        return (CaveFace)v;
    }

    /// <summary>Whether a figure has a round or a rolling part.</summary>
    internal static bool IsBall(Figure f) => f?.Parts.Exists(p => p.Round || p.Moves == PartMoves.Roll) == true;

    /// <summary>
    /// The keys a character's card may hold.
    /// </summary>
    private static readonly string[] CharacterFields = ["name", "look", "walk", "run", "sneak", "jump", "reach", "dig", "damage",
        "protection", "regen", "accuracy", "dodge", "health", "kit", "teams", "max", "attributes"];

    /// <summary>
    /// The three aim rules: block, face or none.
    /// </summary>
    private static readonly string[] AimRules = ["block", "face", "none"];

    /// <summary>
    /// The keys a chest may hold.
    /// </summary>
    private static readonly string[] ChestFields = ["holds", "keeps", "station_fuel", "remembers"];

    /// <summary>What a cooking station's card may keep: its three places.</summary>
    private static readonly string[] StationParts = ["input", "fuel", "output"];
    /// <summary>
    /// Maps each word that belongs to the client script to a message pointing to the rules' own way
    /// of doing the same thing.
    /// </summary>
    private static readonly Dictionary<string, string> ClientWords = new() {
        ["hear"] = "hear is the client script's word (client.lua), for a sound one player's own game makes at once: the rules play a sound with play(name), or play(name, p) for one player",
        ["me"]  = "me() is the client script's (client.lua): there it is the player whose game runs it; the rules have players(), and the player each event names",
        ["now"] = "now() is the client script's clock (client.lua): the rules count time with after, every and hud.clock",
        ["log"] = "log is the client script's (client.lua), a line for its maker: the rules' mistakes are told by ./vellevan check",
    };
    /// <summary>
    /// The keys a control entry may hold.
    /// </summary>
    private static readonly string[] ControlFields = ["key", "text", "others"];
    /// <summary>
    /// Every top-level declaration name. KeyedDeclarations, NotInAPiece and SiteThings all take
    /// their names from this list.
    /// </summary>
    public static readonly string[] DeclarationNames = ["card", "texts", "shapes", "blocks", "items", "kit", "pickups", "counters", "menu", "rules", "sound", "sounds", "mood", "effects", "bodies", "moves", "animals", "structures", "trees", "terrain", "map", "recipes", "remembers", "grips", "characters", "attributes", "numbers", "fuel", "atlas", "slots", "controls"];
    /// <summary>
    /// The same three rules as RulesOnOut.
    /// </summary>
    public static readonly string[] OnOutRules = ["keep", "lose", "drop"];

    // ---------------------------------------------------------------------------
    // items: what each kind of an item's card is handed.
    private static readonly string[] ItemKinds = ["block", "sword", "bow", "ammo", "tool", "food", "armour", "throw", "use", "material", "shield", "charm"];

    /// <summary>
    /// Adds "lower" to the three on_out rules. Every kind in ItemFields also lists "lower_to".
    /// </summary>
    public static readonly string[] ItemOnOutRules = ["keep", "lose", "drop", "lower"];
    public static readonly string[] RulesOnOut = ["keep", "lose", "drop"];

    /// <summary>
    /// Eight 24-bit colour values, one per team slot.
    /// </summary>
    private static readonly int[] TeamColours = [0xE63329, 0x296BEB, 0x3DBE4B, 0xF2C230, 0xF2862E, 0x9B59D9, 0xF06BB0, 0x2EBFB8];
    /// <summary>
    /// The three watch rules: all, team or none.
    /// </summary>
    public static readonly string[] WatchRules = ["all", "team", "none"];
    /// <summary>
    /// The declarations whose entries are kept under names.
    /// </summary>
    private static readonly string[] KeyedDeclarations = ["texts", "shapes", "blocks", "items", "pickups", "counters", "sounds", "effects", "bodies",
        "animals", "structures", "trees", "recipes", "moves", "grips", "characters"];

    /// <summary>
    /// The keys a block's card may hold. LiquidFields and ActingFields are both drawn from this
    /// list.
    /// </summary>
    private static readonly string[] BlockFields = ["look", "top", "side", "bottom", "tint", "sound", "light", "glow", "effect", "break_time",
        "breakable", "span", "varies", "bouncy", "slippery", "hurts", "blast_proof", "fuse", "explode", "shape", "solid", "aimed", "slide", "bounce", "launch", "speed", "jump", "kills", "swim", "see", "light_colour", "beam", "material", "hardness", "unbreakable", "tier", "grid"];
    /// <summary>
    /// The keys a liquid may hold.
    /// </summary>
    private static readonly string[] LiquidFields = ["look", "tint", "light", "glow", "sound", "hurts", "kills", "swim", "see", "shape", "light_colour"];

    /// <summary>
    /// The block keys that act on what touches or stands on the block.
    /// </summary>
    public static readonly string[] ActingFields = ["slide", "bounce", "launch", "speed", "jump", "hurts", "kills"];
    /// <summary>
    /// "liquid" is one of the looks a block may take.
    /// </summary>
    public static readonly string[] BlockLooks = ["cube", "plant", "glass", "leaves", "liquid"];

    /// <summary>What each kind of item's card may keep, keyed by its kind.</summary>
    private static readonly Dictionary<string, string[]> ItemFields = new() {
        ["block"]  = ["kind", "block", "count", "on_out", "lower_to"],
        ["sword"]  = ["kind", "damage", "knockback", "reach", "cooldown", "look", "on_out", "lower_to", "charge", "auto", "combo", "combo_gap", "draw", "grip", "hit_chance", "crit_chance", "crit"],
        ["bow"]    = ["kind", "damage", "draw", "speed", "gravity", "knockback", "arrows", "arrow_back", "look", "on_out", "lower_to", "cooldown", "charge", "auto", "combo", "combo_gap", "grip", "hit_chance", "crit_chance", "crit", "spread"],
        ["ammo"]   = ["kind", "count", "look", "on_out", "lower_to"],
        ["tool"]   = ["kind", "breaks", "speed", "look", "on_out", "lower_to", "grip"],
        ["food"]   = ["kind", "heal", "count", "look", "on_out", "lower_to"],
        ["armour"] = ["kind", "protection", "look", "on_out", "lower_to"],
        ["throw"]  = ["kind", "speed", "gravity", "count", "cooldown", "explode", "trail", "trail_length", "damage", "knockback", "look", "on_out", "lower_to", "spread"],
        ["use"]    = ["kind", "cooldown", "count", "look", "on_out", "lower_to"],
        ["material"] = ["kind", "count", "look", "on_out", "lower_to"],
        ["shield"] = ["kind", "block", "look", "on_out", "lower_to", "grip"],
        ["charm"]  = ["kind", "look", "count", "on_out", "lower_to"],
    };
    /// <summary>
    /// The keys a counter may hold.
    /// </summary>
    private static readonly string[] CounterFields = ["look", "on_out"];
    /// <summary>
    /// The keys a menu entry may hold.
    /// </summary>
    private static readonly string[] EntryFields = ["id", "item", "count", "text", "price", "look"];

    /// <summary>
    /// Each of these names is also in EffectFields.
    /// </summary>
    public static readonly string[] LayeredEffectFields = ["layers", "throw", "cone", "light", "flicker", "light_colour"];


    /// <summary>
    /// Static initialisers run in the order they appear, so this must stay above LayerFields. Moved
    /// below it, the entries that reuse it would be null.
    /// </summary>
    private static readonly string[] PieceFields = ["colour", "opacity", "size", "life", "rate", "burst", "count", "rise", "spread", "speed", "gravity", "drag",
        "turbulence", "area", "spin", "wind", "inherit", "from", "picture", "frames"];
    /// <summary>
    /// Twelve lists, one per position. Entries 1 to 3 and 5 share the PieceFields array itself, and
    /// entry 4 is built by Join from PieceFields and "flicker".
    /// </summary>
    private static readonly string[][] LayerFields = [
        ["colour", "opacity", "size", "life", "rate", "burst", "flicker", "area", "picture", "frames"],
        PieceFields, PieceFields, PieceFields, Join(PieceFields, ["flicker"]), PieceFields,
        ["colour", "opacity", "size", "life", "rate", "burst", "count", "rise", "spread", "speed", "gravity", "drag", "area", "spin", "wind", "inherit", "from"],
        ["colour", "opacity", "size", "life", "rate", "burst", "picture", "frames"],
        ["colour", "opacity", "size", "life", "picture"],
        ["colour", "reach", "brightness", "flicker", "life"],
        ["strength", "size", "life", "rate", "burst", "count", "rise", "spread", "speed", "turbulence", "area", "wind", "inherit", "from"],
        ["colour", "reach", "brightness", "life", "size"],
    ];

    private static readonly string[] CarriedFields = ["flies_with", "bursts"];
    private static readonly string[] DigBlockFields = ["dig"];
    private static readonly string[] DigFields = ["chips", "effect", "sound"];
    /// <summary>
    /// HoldsFields and HandsFields hold the same two names, right and left.
    /// </summary>
    private static readonly string[] HoldsFields = ["right", "left"];
    private static readonly string[] HandsFields = ["right", "left"];
    private static readonly string[] HandFields = ["part", "at"];
    /// <summary>
    /// The options a sound may be played with.
    /// </summary>
    private static readonly string[] SoundPlayFields = ["at", "loop", "volume", "pitch", "reach"];
    private static readonly string[] SoundReads = ["playing", "name"];
    private static readonly string[] SoundMethods = ["stop", "set"];

    /// <summary>
    /// Every event name a script may handle.
    /// </summary>
    public static readonly string[] EventNames = ["start", "round_start", "join", "leave", "out", "enter", "leave_zone",
        "touch", "hit", "placed", "broken", "used", "mark_broken", "pickup", "drop", "choice", "clock_end", "use_item", "land",
        "step", "hour", "signal", "think", "arrive", "animal_enter", "animal_leave", "animal_out", "animal_hit", "animal_used", "animal_dropped",
        "wet", "dry", "craft_try", "craft", "wake", "come", "go", "meet", "played", "cue", "become", "attribute", "spend", "miss", "mount", "dismount",
        "crash", "ride", "feed", "meter", "region", "open", "put", "take", "made", "platform", "marker", "atlas", "use_tool", "wear", "unwear", "control"];
    /// <summary>
    /// Empty: it lists no event.
    /// </summary>
    public static readonly string[] EventsNotRaised = [];

    /// <summary>
    /// The names a player's Lua value can be read by.
    /// </summary>
    private static readonly string[] PlayerFields = ["name", "team", "data", "health", "max_health", "role", "carrying", "wearing", "at", "animal", "sneaking",
        "moving", "holding", "swimming", "liquid", "under", "memory", "skin", "marked", "hidden", "facing", "off_hand", "guarding",
        "numbers", "character", "physics", "riding", "seat", "here", "region", "region_under", "platform", "depth", "underground",
        "explored", "held", "controls", "world", "conditions"];

    /// <summary>
    /// "role" is also in PlayerFields.
    /// </summary>
    private static readonly string[] AlwaysNil = ["role"];
    /// <summary>
    /// The calls a player's Lua value offers.
    /// </summary>
    private static readonly string[] PlayerMethods = ["spawn", "equip", "give", "take", "freeze", "speed", "jump", "reach", "hurt", "heal",
        "set_max_health", "mark", "out", "tell", "menu", "count", "carry", "wear", "set", "move", "travel", "refill", "pick_up", "put_down", "push", "become", "add",
        "set_attribute", "attribute", "points", "has", "items", "learn", "forget", "knows", "craft", "mark_map", "unmark_map", "reveal_map", "look", "hide",
        "show", "label", "marker", "text", "stopwatch", "bar", "light", "light_on", "attack_speed", "fist", "condition", "shield", "ride", "dismount", "unwear", "worn", "worn_all"];
    /// <summary>
    /// The names a thing lying in the world can be read by.
    /// </summary>
    private static readonly string[] ThingFields = ["kind", "item", "count", "lying", "at"];
    /// <summary>
    /// Declarations that may not appear inside a piece. Every name here is in DeclarationNames.
    /// </summary>
    private static readonly string[] NotInAPiece = ["card", "terrain", "map", "rules", "mood", "sound", "remembers"];
    /// <summary>
    /// Every kind of piece a map may place. SitePieceNames is drawn from this list.
    /// </summary>
    public static readonly string[] PieceNames = ["island", "pillar", "keep", "fill", "zone", "spawn", "mark", "generator", "keeper",
        "effect", "animal", "scatter", "stairs", "place", "label", "platform", "tunnel", "bridge", "screen", "passage"];

    /// <summary>The four directions.</summary>
    private static readonly string[] Compass = ["north", "east", "south", "west"];

    /// <summary>
    /// The block names that exist without being declared.
    /// </summary>
    private static readonly string[] BuiltInNames = ["grass", "earth", "stone", "castle stone"];

    /// <summary>
    /// The three ways to end a match: win, lose or draw.
    /// </summary>
    private static readonly string[] EndingCalls = ["win", "lose", "draw"];

    /// <summary>
    /// The keys a meter may hold.
    /// </summary>
    private static readonly string[] MeterFields = ["max", "start", "change", "tired", "empty", "rest", "shown"];
    /// <summary>
    /// The situations a meter's "change" may name, from standing to being ridden.
    /// </summary>
    private static readonly string[] ChangeFields = ["stand", "walk", "run", "air", "fly", "swim", "sleep", "carried", "ridden"];

    /// <summary>
    /// The keys a mood may hold.
    /// </summary>
    public static readonly string[] MoodFields = ["time", "day", "sky", "horizon", "clouds", "fog", "fog_colour", "tint", "dark", "rain", "snow", "falling", "falling_amount",
        "falling_frames", "floating", "floating_amount", "floating_frames", "wind", "wind_from", "lightning", "fade", "cloud_kind", "cloud_seed", "clear_sun", "sunset", "sun_height",
        "moon", "haze", "indoors"];
    /// <summary>
    /// MoodFields without day, wind_from, lightning, fade, sunset, sun_height, moon, haze and
    /// indoors, and with "outside" added.
    /// </summary>
    public static readonly string[] AirFields = ["time", "sky", "horizon", "clouds", "fog", "fog_colour", "tint",
        "dark", "rain", "snow", "falling", "falling_amount", "falling_frames", "floating", "floating_amount",
        "floating_frames", "wind", "cloud_kind", "cloud_seed", "clear_sun", "outside"];
    /// <summary>
    /// The same four directions as Compass.
    /// </summary>
    private static readonly string[] Winds = ["north", "east", "south", "west"];

    /// <summary>
    /// The keys an effect may hold.
    /// </summary>
    public static readonly string[] EffectFields = ["picture", "rate", "burst", "life", "size", "rise", "spread", "gravity", "area", "spin", "wind", "colour", "fade", "glow",
        "light", "flicker", "throw", "cone", "light_colour", "layers"];
    /// <summary>
    /// The keys a move may hold.
    /// </summary>
    private static readonly string[] MoveFields = ["length", "loop", "stride", "body", "cues", "view"];
    private static readonly string[] ViewParts = ["held", "arm"];
    /// <summary>
    /// The keys a track may hold.
    /// </summary>
    private static readonly string[] TrackFields = ["part", "role", "at", "turn", "shift", "side", "out_of_step"];
    /// <summary>
    /// The keys a cue may hold.
    /// </summary>
    private static readonly string[] CueFields = ["at", "sound", "effect", "tell", "on", "where", "side", "near_ground", "toward", "seconds"];
    private static readonly string[] PlayFields = ["times", "target"];
    private static readonly string[] CueAims = ["target", "ahead"];

    private static readonly string[] LightFields = ["cone", "reach", "colour", "brightness", "flicker", "blink", "shadows"];
    /// <summary>
    /// LightFields plus part, at, tilt and turn.
    /// </summary>
    private static readonly string[] BodyLightFields = ["part", "at", "tilt", "turn", "cone", "reach", "colour", "brightness", "flicker", "blink", "shadows"];
    /// <summary>
    /// The keys a beam may hold.
    /// </summary>
    private static readonly string[] BeamFields = ["cone", "reach", "tilt", "turn", "colour", "brightness", "flicker"];
    /// <summary>
    /// The keys a physics setting may hold.
    /// </summary>
    private static readonly string[] PhysicsFields = ["gravity", "drag", "push", "ground", "jump"];
    /// <summary>
    /// The keys a platform piece may hold. "loop" takes one of PlatformLoops.
    /// </summary>
    private static readonly string[] PlatformPieceFields = ["name", "from", "to", "path", "speed", "wait", "loop", "running"];
    private static readonly string[] PlatformLoops = ["back", "round", "once"];
    /// <summary>
    /// The names a platform's Lua value can be read by.
    /// </summary>
    private static readonly string[] PlatformFields = ["name", "at", "moving", "resting"];
    private static readonly string[] PlatformMethods = ["stop", "start", "send"];
    /// <summary>
    /// The keys a player state entry may hold.
    /// </summary>
    private static readonly string[] PlayerStateKeys = ["of", "when", "strength", "priority", "along"];
    /// <summary>
    /// Seven (low, high) pairs kept in a fixed order. Only the second, fifth and sixth allow
    /// negative values.
    /// </summary>
    private static readonly (double Low, double High)[] MeasureBounds = [(0, 200), (-200, 200), (0, 200), (0, 200),
        (-3600, 3600), (-1024, 4096), (0, 64)];

    /// <summary>
    /// The keys a recipe may hold.
    /// </summary>
    private static readonly string[] RecipeFields = ["gives", "needs", "keeps", "pays", "at", "takes", "known",
        "look", "title", "alone", "repairs", "mends", "pattern", "keys", "mirror"];
    private static readonly string[] DropFields = ["drops", "hard"];

    /// <summary>
    /// The keys a region may hold.
    /// </summary>
    public static readonly string[] RegionFields = ["colour", "around", "radius", "ragged", "where", "height", "ground", "grows", "tint", "air", "sound", "name", "banner"];
    /// <summary>
    /// The keys the regions declaration holds for itself.
    /// </summary>
    private static readonly string[] RegionsOwnFields = ["map", "scale", "edge", "ragged"];

    /// <summary>
    /// The same names as AirFields, with "haze" in place of "outside".
    /// </summary>
    public static readonly string[] RegionAirFields = ["time", "sky", "horizon", "clouds", "fog", "fog_colour", "tint", "dark", "rain", "snow", "falling",
        "falling_amount", "falling_frames", "floating", "floating_amount", "floating_frames", "wind", "cloud_kind", "cloud_seed", "clear_sun", "haze"];

    private static readonly string[] SeatFields = ["name", "part", "at", "facing", "driver", "pose"];

    /// <summary>
    /// Each of the lists from here to SwimFields names the settings for one way of moving.
    /// </summary>
    private static readonly string[] SteerFields = ["speed", "run", "accel", "turn", "turn_fast", "coast", "brake", "reverse", "pivot", "jump"];

    private static readonly string[] GlideFields = ["min_speed", "max_speed", "accel", "turn", "bank", "pitch_rate",
        "climb", "dive", "self_level", "land_speed", "land_angle", "run_up"];
    private static readonly string[] StrafeFields = ["speed", "run", "accel", "coast", "turn", "jump"];
    private static readonly string[] HoverFields = ["speed", "accel", "coast", "rise", "turn"];
    private static readonly string[] ThrustFields = ["accel", "reverse", "side", "lift", "max_speed", "turn", "land_speed"];
    private static readonly string[] SwimFields = ["speed", "accel", "turn", "coast", "dives"];

    // ---------------------------------------------------------------------------
    // Zones: what a zone's Lua end reads and is asked to do.

    private static readonly string[] ZoneFields = ["name", "tag", "team", "from", "to", "moving"];
    /// <summary>
    /// "move" and "grow" are the two calls UsesZoneMoves scans the sources for.
    /// </summary>
    private static readonly string[] ZoneMethods = ["players", "set", "move", "grow", "has"];
    /// <summary>
    /// The effects a zone may have.
    /// </summary>
    private static readonly string[] ZoneEffects = ["no_build", "no_break", "kill", "team",
        "hurt", "heal", "shown", "physics"];
    /// <summary>
    /// The calls the HUD offers.
    /// </summary>
    private static readonly string[] HudCalls = ["scoreboard", "clock", "text", "team_state", "counter", "marker"];
    /// <summary>
    /// The names a mark can be read by.
    /// </summary>
    private static readonly string[] MarkFields = ["name", "team", "standing"];
    private static readonly string[] MarkMethods = ["restore"];
    /// <summary>
    /// The names a team can be read by.
    /// </summary>
    private static readonly string[] TeamFields = ["id", "name", "alive"];
    private static readonly string[] TeamMethods = ["players", "set", "add"];

    /// <summary>
    /// The keys an explosion may hold.
    /// </summary>
    private static readonly string[] ExplodeFields = ["power", "damage", "knockback", "by"];

    /// <summary>
    /// The keys a screen piece may hold.
    /// </summary>
    private static readonly string[] ScreenPieceFields = ["name", "from", "to", "facing", "video", "volume", "once"];
    private static readonly string[] ScreenReads = ["name", "video", "once"];
    private static readonly string[] ScreenMethods = ["play", "stop"];
    private static readonly string[] ShotOptions = ["spread"];

    /// <summary>
    /// Every name here is also in PieceNames.
    /// </summary>
    public static readonly string[] SitePieceNames = ["fill", "stairs", "animal", "zone", "mark", "keeper", "generator", "effect", "scatter", "place",
        "label", "screen"];

    /// <summary>
    /// Every name here is also in DeclarationNames.
    /// </summary>
    public static readonly string[] SiteThings = ["blocks", "shapes", "items", "pickups", "kit", "menu", "effects", "sounds", "bodies", "animals", "texts", "recipes", "moves"];
    /// <summary>
    /// "wake" is in EventNames, but "sleep" is not.
    /// </summary>
    private static readonly string[] SiteEvents = ["wake", "sleep"];

    /// <summary>Match-only events, which a site never raises: a site isn't a match.</summary>
    private static readonly string[] NotInASiteEvents = ["join", "leave", "round_start", "clock_end", "craft_try", "atlas"];

    /// <summary>
    /// The keys a site's card may hold.
    /// </summary>
    private static readonly string[] SiteFields = ["size", "ground", "wakes", "remembers", "player_remembers", "shares", "hears", "building",
        "breaking", "music", "background", "title"];

    /// <summary>
    /// The keys a slot may hold.
    /// </summary>
    private static readonly string[] SlotFields = ["name", "takes", "count", "body"];

    /// <summary>
    /// The item kinds from ItemKinds that may be worn. It leaves out block, ammo, food and shield.
    /// </summary>
    private static readonly string[] WearableKinds = ["armour", "charm", "sword", "bow", "tool", "use", "material", "throw"];
    private static readonly string[] WearFields = ["wear", "skin"];

    /// <summary>
    /// The keys that say where a sound plays.
    /// </summary>
    private static readonly string[] SoundPlaceFields = ["background", "music", "where", "on", "zone", "under", "water", "above", "below"];

    // ---------------------------------------------------------------------------
    // sound: what a sound is made of.

    public static readonly string[] SoundFields = ["voices", "volume", "echo", "echo_time", "loop", "time"];
    /// <summary>
    /// The keys a single voice of a sound may hold.
    /// </summary>
    public static readonly string[] VoiceFields = ["wave", "notes", "pitch", "bend", "time", "attack", "decay", "sustain", "release", "volume",
        "vibrato", "vibrato_speed", "duty", "lowpass", "highpass", "repeats"];
    /// <summary>
    /// The waveforms a voice may use.
    /// </summary>
    public static readonly string[] Waves = ["sine", "square", "saw", "triangle", "noise"];
    /// <summary>
    /// SoundFields and VoiceFields are both declared above this, so neither is null when Together
    /// runs.
    /// </summary>
    private static readonly string[] SoundOrVoiceFields = Together(SoundFields, VoiceFields);

    /// <summary>
    /// The keys a block state may hold.
    /// </summary>
    public static readonly string[] StateFields = ["shape", "light", "solid", "sends", "light_colour", "look", "top", "side", "bottom", "effect"];
    /// <summary>
    /// The keys a block reaction may hold.
    /// </summary>
    public static readonly string[] ReactionFields = ["to", "sound", "effect", "back_after"];
    public static readonly string[] ReactionNames = ["used", "stepped"];
    /// <summary>
    /// Every name here is also in SitePieceNames.
    /// </summary>
    public static readonly string[] StructurePieceNames = ["fill", "stairs", "animal"];
    private static readonly string[] PunchFields = ["damage", "knockback"];
    public static readonly string[] StepNames = ["whole", "half", "fine"];
    /// <summary>
    /// The keys a generator piece may hold.
    /// </summary>
    private static readonly string[] GeneratorFields = ["name", "gives", "every", "holds", "running"];
    private static readonly string[] GeneratorMethods = ["set", "stop", "start"];
    /// <summary>
    /// The two generator fields that can be changed later, both also in GeneratorFields.
    /// </summary>
    private static readonly string[] GeneratorSettings = ["every", "holds"];
    private static readonly string[] MenuFields = ["name"];
    private static readonly string[] MenuMethods = ["set", "hide", "show"];
    /// <summary>
    /// The keys a tool item may hold.
    /// </summary>
    private static readonly string[] ToolItemFields = ["speeds", "tier", "uses", "keeps_worn", "area", "use_on", "use_on_animals", "props"];
    /// <summary>
    /// Every name here is also in ToolItemFields.
    /// </summary>
    private static readonly string[] WornItemFields = ["uses", "keeps_worn", "props"];
    private static readonly string[] PropItemFields = ["props"];
    private static readonly string[] AnimalUseFields = ["gives", "becomes", "every", "needs"];
    private static readonly string[] DigRuleFields = ["hand", "in_water", "flying"];
    private static readonly string[] ItemReads = ["kind", "name", "slot", "uses", "uses_left", "worn_out", "props"];
    private static readonly string[] MaterialSets = ["hardness", "tier"];
    /// <summary>
    /// MaterialSets plus "material".
    /// </summary>
    private static readonly string[] BlockSets = ["hardness", "tier", "material"];
    private static readonly string[] ItemSets = ["speeds", "tier"];

    /// <summary>
    /// The keys a tree may hold.
    /// </summary>
    public static readonly string[] TreeFields = ["trunk", "leaves", "height", "width", "crown", "branches", "gaps", "lean", "thick", "varies", "shades"];
    private static readonly string[] GripFields = ["rest", "attacks", "windup", "release", "guard"];
    /// <summary>
    /// The keys a fist may hold.
    /// </summary>
    private static readonly string[] FistFields = ["damage", "knockback", "reach", "cooldown", "charge", "auto", "combo", "combo_gap", "draw", "grip"];
    /// <summary>
    /// FistFields without "grip".
    /// </summary>
    private static readonly string[] OwnFistFields = ["damage", "knockback", "reach", "cooldown", "charge", "auto", "combo", "combo_gap", "draw"];
    /// <summary>
    /// The keys a label piece may hold.
    /// </summary>
    private static readonly string[] LabelFields = ["name", "at", "text", "size", "colour", "shown"];
    private static readonly string[] LabelReads = ["name", "shown"];
    private static readonly string[] LabelMethods = ["set", "hide", "show"];
    private static readonly string[] StopwatchWords = ["start", "stop", "clear"];
    private static readonly string[] WorldOwnDeclarations = ["map", "terrain", "sound"];
    private static readonly string[] ZoneShows = ["wall", "pool"];
    /// <summary>
    /// The six directions plus "sides".
    /// </summary>
    private static readonly string[] ZoneSides = ["up", "down", "north", "east", "south", "west", "sides"];
}
