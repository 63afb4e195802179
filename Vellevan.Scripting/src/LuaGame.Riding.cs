/*
 * Connects the engine's riding to Lua. It decides whether a level needs riding support by checking
 * its declarations and then regex-scanning its comment-free source, and it caches the text result.
 * Engine callbacks record the current match in `match`, map engine players to their Lua wrappers,
 * and call any handlers registered under "ride", "mount", "dismount" or "crash". The Lua methods
 * `p:ride`, `p:dismount`, `a:throw_off` and `a:tune_riding` check their arguments and refuse
 * animals a copied site does not own. They then hand the work to the engine through `Engine`.
 * `TunedRiding`, `SeatOf` and `p:ride` read `match.Defs`, so they rely on a callback having set
 * `match` beforehand.
 */
using System.IO.Compression;
using System.Text.RegularExpressions;
using Vellevan.Api;
using Vellevan.Core;
using Lua;
using Lua.CodeAnalysis.Syntax;
using Lua.IO;
using Lua.Platforms;
using Lua.Runtime;
using Lua.Standard;

namespace Vellevan.Scripting;

/// <summary>Builds a level from Lua text: the level's declarations, its rules, and the handlers its
/// rules (and any behaviors) have.</summary>
public sealed partial class LuaGame : Mod, ISiteMaker, ISiteRules
{
    /// <summary>True when the level declares a body with seats or a ridden animal kind, or its own
    /// text calls the riding verbs (`:ride`, `:dismount`, `:throw_off`, `:tune_riding`) or hears
    /// them (`on.mount`, `on.dismount`, `on.crash`). Every file counts: none of them can say not to.</summary>
    private bool UsesRiding()
    {
        // The declarations are checked again on every call and are not cached; only the slower
        // text scan below keeps its answer.
        foreach (var body in Declared.Bodies)
            if (body.Figure != null && body.Figure.Seats.Count > 0) return true;
        foreach (var kind in Declared.Animals)
            if (kind.Ride != null) return true;
        // A null `callsRiding` means the source has not been scanned yet. Once it is set, later
        // calls skip the regex work entirely.
        if (callsRiding == null)
        {
            // This is set to false before scanning, so a null `Source` or a source where nothing
            // matches caches false rather than rescanning each time.
            callsRiding = false;
            // Comments are stripped first, so a commented-out call does not count. "p : ride ("
            // matches through the `\s*` parts. "on.mounted" does not match, because `\b` needs a
            // word break right after "mount".
            if (Source != null)
                foreach (LevelSource.File f in Source.All)
                    if (Regex.IsMatch(SourceMap.WithoutComments(f.Text), @":\s*(ride|dismount|throw_off|tune_riding)\s*\(|\bon\.(mount|dismount|crash)\b"))
                    { callsRiding = true; break; }
        }
        // At this point `callsRiding` is always set, since the block above assigns it before any
        // early exit.
        return callsRiding.Value;
    }
    /// <summary>True when a declared animal kind rides with more, or the level's own text calls the
    /// ranged riding verbs (`:meter`, `:tune_meter`, `:feed`) or hears them (`on.ride`, `on.feed`,
    /// `on.meter`). Every file counts: none of them can say not to.</summary>
    private bool UsesMoreRiding()
    {
        // This mirrors `UsesRiding`: the declarations are rechecked each call, and only the scan
        // for `:meter`, `:tune_meter`, `:feed`, `on.ride`, `on.feed` and `on.meter` is cached in
        // `callsMoreRiding`.
        foreach (AnimalDecl kind in Declared.Animals)
            if (kind.MoreRiding) return true;
        if (callsMoreRiding == null)
        {
            // Seeding false gives the no-source and no-match cases a cached answer, as in
            // `UsesRiding`.
            callsMoreRiding = false;
            if (Source != null)
                foreach (LevelSource.File f in Source.All)
                    if (Regex.IsMatch(SourceMap.WithoutComments(f.Text), @":\s*(meter|tune_meter|feed)\s*\(|\bon\.(ride|feed|meter)\b"))
                    { callsMoreRiding = true; break; }
        }
        return callsMoreRiding.Value;
    }

    /// <summary>
    /// This is true only while a Lua handler is registered under "ride".
    /// </summary>
    public override bool HearsRide => handlers.ContainsKey("ride");
    /// <summary>
    /// Null means the script gave no answer: there is no handler, the player has no Lua wrapper,
    /// the handler failed, or it returned something other than a boolean.
    /// </summary>
    public override bool? RideAsked(IMatch m, IMatchPlayer player, IMatchAnimal animal, int seat)
    {
        match = m;
        if (!handlers.TryGetValue("ride", out LuaValue fn) || !players.TryGetValue(player, out LuaPlayer p))
            return null;
        // Both indices are bounds-checked, so an unknown kind or figure gives a null body instead
        // of an exception.
        var def = animal.Kind >= 0 && animal.Kind < m.Defs.Animals.Count ? m.Defs.Animals[animal.Kind] : null;
        var body = def != null && def.Figure >= 0 && def.Figure < m.Defs.Figures.Count ? m.Defs.Figures[def.Figure] : null;
        // A seat falls back to its 1-based number as text, so seat 0 on a body with no seat list
        // is passed as "1".
        string seatName = body != null && seat >= 0 && seat < body.Seats.Count ? body.Seats[seat].Name : (seat + 1).ToString();
        var answer = new LuaValue[1];
        // `CallKeeping` writes the handler's first return value into `answer`, and a failure comes
        // back as a `ScriptError` rather than being thrown.
        ScriptError failure = script.CallKeeping(fn, "on.ride", answer, p.Value, AnimalValue(animal), seatName);
        if (failure != null) { Report(failure); return null; }
        // Only a Lua boolean decides the ride: returning nil, a number or nothing yields null.
        return answer[0].Type == LuaValueType.Boolean ? answer[0].Read<bool>() : null;
    }

    /// <summary>
    /// This fires "mount" with the player, the animal and a seat name worked out exactly as in
    /// `RideAsked`. Players without a Lua wrapper are skipped.
    /// </summary>
    public override void Mounted(IMatch m, IMatchPlayer player, IMatchAnimal animal, int seat)
    {
        match = m;
        if (!players.TryGetValue(player, out LuaPlayer p)) return;
        var def = animal.Kind >= 0 && animal.Kind < m.Defs.Animals.Count ? m.Defs.Animals[animal.Kind] : null;
        var body = def != null && def.Figure >= 0 && def.Figure < m.Defs.Figures.Count ? m.Defs.Figures[def.Figure] : null;
        string seatName = body != null && seat >= 0 && seat < body.Seats.Count ? body.Seats[seat].Name : (seat + 1).ToString();
        Fire("mount", p.Value, AnimalValue(animal), seatName);
    }
    public override void Dismounted(IMatch m, IMatchPlayer player, IMatchAnimal animal, string why)
    {
        match = m;
        if (!players.TryGetValue(player, out LuaPlayer p)) return;
        // A null animal reaches Lua as nil, and `why` is passed through unchanged.
        Fire("dismount", p.Value, animal != null ? AnimalValue(animal) : (LuaValue)LuaValue.Nil, why);
    }
    /// <summary>
    /// This returns true when there is no handler, when the handler fails, or when it returns a
    /// non-boolean. Only an explicit `false` from Lua makes it return false.
    /// </summary>
    public override bool Crashing(IMatch m, IMatchAnimal animal, double speed, string how)
    {
        match = m;
        if (!handlers.TryGetValue("crash", out LuaValue fn)) return true;
        var answer = new LuaValue[1];
        // The speed is rounded to two places before Lua sees it, so 12.3456 arrives as 12.35.
        ScriptError failure = script.CallKeeping(fn, "on.crash", answer, AnimalValue(animal), Math.Round(speed, 2), how);
        if (failure != null) { Report(failure); return true; }
        return answer[0].Type != LuaValueType.Boolean || answer[0].Read<bool>();
    }

    /// <summary>The riding rule a `:tune_riding(...)` edit makes, argued into the same legal range
    /// as the structural `riding = {...}` block, or the animal's own back for `()`: keys, the shape
    /// of the animal's kind, and the same per-field checks. Nothing from `rule` is kept when the
    /// call refuses.</summary>
    private RideRule TunedRiding(IMatchAnimal a, LuaValue v, string call)
    {
        // A nil argument (from `a:tune_riding()`) returns null before any kind check runs.
        if (v.Type == LuaValueType.Nil) return null;
        AnimalDef def = a.Kind >= 0 && a.Kind < match.Defs.Animals.Count ? match.Defs.Animals[a.Kind] : null;
        // This reads `match`, which an engine callback must have set. An out-of-range kind gives a
        // null def and lands in this same refusal.
        if (def?.Ride == null) throw new ScriptFail(call + ": a " + (def?.Name ?? "kind") + " is not ridden (its kind says no ride)");
        if (v.Type != LuaValueType.Table)
            throw new ScriptFail(call + "({ ground = { turn = 60 } }) changes its riding numbers; " + call + "() gives its kind's back; not " + Fields.Show(v));
        // The kind's rule is copied, and each field below is overwritten only when its key is
        // present, so omitted keys keep the kind's own values.
        RideRule rule = def.Ride.Copy();
        // The array names the top-level keys this table may use; each nested block gets its own
        // `Fields` with its own key list.
        var f = new Fields(this, v.Read<LuaTable>(), call, call, script.CallerLine(), null, "Riding", new[] { "ground", "air", "water", "crash", "look" }, false);
        if (f.Has("look"))
        {
            var lf = new Fields(this, f.Table("look", "look = { side = 60 }"), call + ".look", call, script.CallerLine(), null, "A rider's look", new[] { "side", "up", "down" }, false);
            if (lf.Has("side")) rule.LookSide = lf.Whole("side", 100, 0, 150);
            if (lf.Has("up")) rule.LookUp = lf.Whole("up", 60, 0, 85);
            if (lf.Has("down")) rule.LookDown = lf.Whole("down", 50, 0, 85);
        }
        if (f.Has("water"))
        {
            // Water tuning is refused when the kind's rule has no swimming part, rather than
            // creating one.
            if (rule.Water == null) throw new ScriptFail(call + ": water is its swimming, and a " + def.Name + " does not swim ridden");
            var wf = new Fields(this, f.Table("water", "water = { speed = 4 }"), call + ".water", call, script.CallerLine(), null, "Riding", SwimFields, false);
            var w = rule.Water;
            if (wf.Has("speed")) w.Speed = Fix.From(wf.Number("speed", 2.5, 0.5, 20));
            if (wf.Has("accel")) w.Accel = Fix.From(wf.Number("accel", 4, 0.5, 40));
            if (wf.Has("turn")) w.Turn = Fix.From(wf.Number("turn", 90, 10, 720));
            if (wf.Has("coast")) w.Coast = Fix.From(wf.Number("coast", 0.5, 0, 1));
            if (wf.Has("dives")) w.Dives = wf.Flag("dives", false);
        }
        if (f.Has("ground"))
        {
            var gf = new Fields(this, f.Table("ground", "ground = { turn = 60 }"), call + ".ground", call, script.CallerLine(), null, "Riding", SteerFields, false);
            var g = rule.Ground;
            if (gf.Has("speed")) g.Speed = Fix.From(gf.Number("speed", 4.0, 0.5, 40));
            if (gf.Has("run")) g.Run = Fix.From(gf.Number("run", 8.0, 0.5, 40));
            if (gf.Has("accel")) g.Accel = Fix.From(gf.Number("accel", 6.0, 0.5, 60));
            if (gf.Has("turn")) g.Turn = Fix.From(gf.Number("turn", 150, 10, 720));
            if (gf.Has("turn_fast")) g.TurnFast = Fix.From(gf.Number("turn_fast", 70, 5, 720));
            if (gf.Has("coast")) g.Coast = Fix.From(gf.Number("coast", 0.5, 0, 1));
            if (gf.Has("brake")) g.Brake = Fix.From(gf.Number("brake", 14.0, 0.5, 100));
            if (gf.Has("reverse")) g.Reverse = Fix.From(gf.Number("reverse", 1.0, 0, 10));
            if (gf.Has("pivot")) g.Pivot = gf.Flag("pivot", true);
            // `jump` is not stored as given: `Characters.JumpSpeedFor` turns it into a jump speed
            // using the kind's tuning.
            if (gf.Has("jump")) g.JumpSpeed = Characters.JumpSpeedFor(gf.Number("jump", 1, 0, 6), def.Tuning);
        }
        // The air branch follows which flying mode the rule already has: thrust first, then hover,
        // then gliding. A rule with both thrust and hover therefore takes thrust fields.
        if (f.Has("air") && rule.Thrust != null)
        {
            var af = new Fields(this, f.Table("air", "air = { accel = 10 }"), call + ".air", call, script.CallerLine(), null, "Riding", ThrustFields, false);
            var th = rule.Thrust;
            if (af.Has("accel")) th.Accel = Fix.From(af.Number("accel", 6.0, 0.1, 60));
            if (af.Has("reverse")) th.Reverse = Fix.From(af.Number("reverse", 3.0, 0, 60));
            if (af.Has("side")) th.Side = Fix.From(af.Number("side", 0.0, 0, 60));
            if (af.Has("lift")) th.Lift = Fix.From(af.Number("lift", 6.0, 0, 60));
            if (af.Has("max_speed")) th.MaxSpeed = Fix.From(af.Number("max_speed", 20.0, 1, 80));
            if (af.Has("turn")) th.Turn = Fix.From(af.Number("turn", 90.0, 5, 360));
            if (af.Has("land_speed")) th.LandSpeed = Fix.From(af.Number("land_speed", 6.0, 1, 60));
        }
        else if (f.Has("air") && rule.Hover != null)
        {
            var af = new Fields(this, f.Table("air", "air = { speed = 8 }"), call + ".air", call, script.CallerLine(), null, "Riding", HoverFields, false);
            var h = rule.Hover;
            if (af.Has("speed")) h.Speed = Fix.From(af.Number("speed", 5.0, 0.5, 40));
            if (af.Has("accel")) h.Accel = Fix.From(af.Number("accel", 6.0, 0.5, 60));
            if (af.Has("coast")) h.Coast = Fix.From(af.Number("coast", 0.8, 0, 1));
            if (af.Has("rise")) h.Rise = Fix.From(af.Number("rise", 3.0, 0.5, 20));
            if (af.Has("turn")) h.Turn = Fix.From(af.Number("turn", 180, 10, 720));
        }
        else if (f.Has("air"))
        {
            // This is reached only when the rule has neither thrust nor hover, so a kind with no
            // flying mode at all is refused here.
            if (rule.Air == null) throw new ScriptFail(call + ": air is its flying, and a " + def.Name + " does not fly ridden");
            var af = new Fields(this, f.Table("air", "air = { min_speed = 12 }"), call + ".air", call, script.CallerLine(), null, "Riding", GlideFields, false);
            var glide = rule.Air;
            if (af.Has("min_speed")) glide.MinSpeed = Fix.From(af.Number("min_speed", 9.0, 1, 60));
            if (af.Has("max_speed")) glide.MaxSpeed = Fix.From(af.Number("max_speed", 26.0, 1, 80));
            if (af.Has("accel")) glide.Accel = Fix.From(af.Number("accel", 3.0, 0.1, 40));
            if (af.Has("turn")) glide.Turn = Fix.From(af.Number("turn", 55.0, 5, 360));
            if (af.Has("pitch_rate")) glide.PitchRate = Fix.From(af.Number("pitch_rate", 40.0, 5, 180));
            if (af.Has("climb")) glide.Climb = Fix.From(af.Number("climb", 35.0, 5, 85));
            if (af.Has("dive")) glide.Dive = Fix.From(af.Number("dive", 60.0, 5, 89));
            if (af.Has("self_level")) glide.SelfLevel = Fix.From(af.Number("self_level", 5.0, 0, 90));
            if (af.Has("land_speed")) glide.LandSpeed = Fix.From(af.Number("land_speed", 11.0, 1, 60));
            if (af.Has("land_angle")) glide.LandAngle = Fix.From(af.Number("land_angle", 20, 1, 60));
        }
        if (f.Has("crash"))
        {
            var cf = new Fields(this, f.Table("crash", "crash = { speed = 10 }"), call + ".crash", call, script.CallerLine(), null, "A crash", new[] { "speed", "throw" }, false);
            if (cf.Has("speed")) rule.CrashSpeed = Fix.From(cf.Number("speed", 12.0, 1, 60));
            if (cf.Has("throw")) rule.CrashThrow = Fix.From(cf.Number("throw", 18.0, 1, 60));
        }
        return rule;
    }

    /// <summary>`p:ride(a [, seat])` and `p:dismount()`: put a player in one of an animal's seats,
    /// or take the player off.</summary>
    private void RidingMethods(Dictionary<string, LuaValue> methods)
    {
        methods["ride"] = Method("ride", "p:ride(a)", (args, p) =>
        {
            // A missing argument becomes nil, which fails `TryRead` and produces the usage
            // message.
            LuaValue arg = args.HasArgument(1) ? args.GetArgument(1) : LuaValue.Nil;
            if (!arg.TryRead(out LuaAnimal a))
                throw new ScriptFail("p:ride(a [, seat]): a is an animal whose body has seats; not " + Fields.Show(arg));
            // When `copy` is set, only animals in `own` may be ridden.
            if (copy != null && !own.Contains(a.Animal))
                throw new ScriptFail("p:ride: that animal is not this site's: a site's rules put players on the site's own animals (those its structure or its rules put)");
            // A gone animal gives false quietly, after the type checks but before any seat checks.
            if (a.Animal.Gone) return false;
            LuaValue sv = args.HasArgument(2) ? args.GetArgument(2) : LuaValue.Nil;
            // -1 stays when no seat is given and is passed to the engine as "no seat chosen".
            int seat = -1;
            AnimalDef def = a.Animal.Kind >= 0 && a.Animal.Kind < match.Defs.Animals.Count ? match.Defs.Animals[a.Animal.Kind] : null;
            Figure body = def != null && def.Figure >= 0 && def.Figure < match.Defs.Figures.Count ? match.Defs.Figures[def.Figure] : null;
            if (body == null || body.Seats.Count == 0)
                throw new ScriptFail("p:ride: a " + (def?.Name ?? "kind") + "'s body has no seats: give it seats in bodies { ... }");
            if (sv.Type == LuaValueType.String)
            {
                string name = sv.Read<string>();
                seat = body.Seats.FindIndex(s => s.Name == name);
                if (seat < 0) throw new ScriptFail($"p:ride: a {def.Name} has no seat \"{name}\"{Words.Suggest(name, body.Seats.ConvertAll(s => s.Name))}; its seats are {Words.List(body.Seats.ConvertAll(s => s.Name))}");
            }
            else if (sv.Type == LuaValueType.Number)
            {
                // Seat numbers are 1-based and truncated, so 1 becomes index 0, and 2.7 becomes
                // index 1, the second seat.
                seat = (int)sv.Read<double>() - 1;
                if (seat < 0 || seat >= body.Seats.Count) throw new ScriptFail($"p:ride: a {def.Name}'s seats are 1 to {body.Seats.Count}, not {Fields.Show(sv)}");
            }
            else if (sv.Type != LuaValueType.Nil)
                throw new ScriptFail("p:ride(a, seat): seat is a seat's name or number; not " + Fields.Show(sv));
            bool rode = false;
            // `rode` is assigned inside the lambda, so the value returned is the engine's own
            // answer from `Ride`.
            Engine("p:ride", () => rode = p.Player.Ride(a.Animal, seat));
            return rode;
        });
        methods["dismount"] = Method("dismount", "p:dismount()", (_, p) =>
        {
            // No arguments are checked; the engine's `Dismount` runs whatever the player's state.
            Engine("p:dismount", () => p.Player.Dismount());
            return LuaValue.Nil;
        });
    }
    private void RidingAnimalLanguage(Dictionary<string, LuaValue> methods)
    {
        methods["throw_off"] = AnimalMethod("throw_off", "a:throw_off(8)", (args, a) =>
        {
            if (copy != null && !own.Contains(a.Animal))
                throw new ScriptFail("a:throw_off: that animal is not this site's: a site's rules throw riders off the site's own animals");
            LuaValue sv = Argument(args, 1);
            // 5 is used when the strength is nil or absent.
            double strength = 5;
            if (sv.Type == LuaValueType.Number) strength = sv.Read<double>();
            else if (sv.Type != LuaValueType.Nil)
                throw new ScriptFail("a:throw_off(strength) throws every rider off, up and away, at that many blocks a second (5 when not said), like a:throw_off(8); not " + Fields.Show(sv));
            // NaN fails every comparison, so it is rejected explicitly along with values outside 0
            // to 40.
            if (double.IsNaN(strength) || strength < 0 || strength > 40.0)
                throw new ScriptFail("a:throw_off(strength): strength is 0 to 40 blocks a second, not " + Fields.Show(sv));
            // Validation runs first, so a bad strength still raises an error on a gone animal,
            // while a valid one simply does nothing.
            if (a.Animal.Gone) return;
            Engine("a:throw_off", () => a.Animal.ThrowOff(strength));
        });
        methods["tune_riding"] = AnimalMethod("tune_riding", "a:tune_riding({ ground = { turn = 60 } })", (args, a) =>
        {
            if (copy != null && !own.Contains(a.Animal))
                throw new ScriptFail("a:tune_riding: that animal is not this site's: a site's rules tune the riding of the site's own animals");
            // The table is validated before the gone check, so a bad table still fails on a
            // removed animal. Null from `()` is passed on to `TuneRiding` as is.
            RideRule rule = TunedRiding(a.Animal, Argument(args, 1), "a:tune_riding");
            if (a.Animal.Gone) return;
            Engine("a:tune_riding", () => a.Animal.TuneRiding(rule));
        });
    }
    /// <summary>What a player's `.riding` is read as: the animal it rides, or nothing when it rides
    /// none.</summary>
    private LuaValue RidingOf(IMatchPlayer p) => p.Riding == null ? LuaValue.Nil : AnimalValue(p.Riding);

    /// <summary>What a player's `.seat` is read as: the seat's name (its 1-based number as text
    /// when the body has no such seat), or nothing when the player rides nobody.</summary>
    private LuaValue SeatOf(IMatchPlayer p)
    {
        IMatchAnimal a = p.Riding;
        // A negative `Seat` is treated like not riding and gives nil.
        if (a == null || p.Seat < 0) return LuaValue.Nil;
        AnimalDef def = a.Kind >= 0 && a.Kind < match.Defs.Animals.Count ? match.Defs.Animals[a.Kind] : null;
        Figure body = def != null && def.Figure >= 0 && def.Figure < match.Defs.Figures.Count ? match.Defs.Figures[def.Figure] : null;
        // When the body or seat index is missing, the 1-based number is used instead, for example
        // seat 2 reads as "3".
        return body != null && p.Seat < body.Seats.Count ? body.Seats[p.Seat].Name : (p.Seat + 1).ToString();
    }
    /// <summary>What an animal's `.riders` is read as: its players, in seat order.</summary>
    private LuaValue RidersOf(IMatchAnimal a)
    {
        // Seat i goes under Lua key i+1, so seat order is kept. A seat that is null or held by a
        // player with no Lua wrapper is assigned nil, which leaves that key empty.
        var t = new LuaTable();
        IReadOnlyList<IMatchPlayer> riders = a.Riders;
        for (int i = 0; i < riders.Count; i++)
            t[i + 1] = riders[i] != null && players.TryGetValue(riders[i], out LuaPlayer p) ? p.Value : LuaValue.Nil;
        return t;
    }
    /// <summary>What an animal's `.driver` is read as: the player driving it, or nothing when it has
    /// no driver.</summary>
    private LuaValue DriverOf(IMatchAnimal a)
        => a.Driver != null && players.TryGetValue(a.Driver, out LuaPlayer p) ? p.Value : LuaValue.Nil;
}
