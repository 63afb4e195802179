/*
 * Reads the riding parts of a level's Lua declarations for animal kinds (a body's seats, and a
 * kind's ride, riding models, rider attack, engine sound and crash) into Seat and RideRule values.
 * Bad input fails with a message naming the field, usually with an example. ReadKindRiding depends
 * on ReadBodySeats having already filled the kind's figure with seats: it refuses a ride without
 * seats and gives plain riding only when seats exist. PlainRiding and the start of ReadKindRiding
 * build the same defaults from the kind's speeds, which riding = { ... } then overrides through
 * Model. DefineRiding later copies the finished ride for a built kind and turns its jump height
 * into a jump speed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using Vellevan.Api;
using Vellevan.Core;
using Lua;

namespace Vellevan.Scripting
{
    public sealed partial class LuaGame : Mod, ISiteMaker, ISiteRules
    {
        /// <summary>A body's seats: { name = "saddle", part = "body", at = {0,7,5}, driver = true };
        /// each seat's pose is "astride" or "sit".</summary>
        void ReadBodySeats(Fields b, Figure figure, string where)
        {
            // Shown in each error about the seats list, so a fix can be copied from the message.
            const string Example = "seats = { { name = \"saddle\", part = \"body\", at = { 0, 7, 5 }, driver = true } }";
            // With no seats key the figure's seat list is left unchanged.
            if (!b.Has("seats")) return;

            var list = b.Table("seats", Example);
            // The entries are read by position from seats.List, which the loop below walks in
            // order.
            var seats = new Fields(this, list, where + ".seats", b.Call, b.CallLine, b.PathTo("seats"), "A body's seats", Array.Empty<string>(), list: true);
            // An empty table fails here rather than meaning no seats; the count must be 1 to
            // Seat.Most.
            if (seats.List.Count == 0 || seats.List.Count > Seat.Most)
                throw b.Fail($"{where}.seats lists 1 to {Seat.Most} seats: {Example}", "seats");

            // Ordinal comparison, so names that differ only in case count as different seats.
            var names = new HashSet<string>(StringComparer.Ordinal);

            for (var i = 0; i < seats.List.Count; i++)
            {
                // Each entry must itself be a table; the index in the message is 1-based to match
                // Lua.
                if (seats.List[i].Type != LuaValueType.Table)
                    throw seats.Fail($"{where}.seats[{i + 1}] is a table: {Example}", i + 1);

                var at = where + ".seats[" + (i + 1) + "]";
                // SeatFields is the list of keys this seat's table may carry.
                var f = new Fields(this, seats.List[i].Read<LuaTable>(), at, b.Call, b.CallLine, b.PathTo("seats"), "A seat", SeatFields);

                var part = f.Text("part", null, "part = \"body\" (the part it is fixed to)");
                // The seat stores the part's index, not its name; a negative index means no part
                // has that name.
                var pi = figure.PartNamed(part);
                if (pi < 0)
                {
                    // A name shared by several parts is listed once in the suggestion and in the
                    // list of parts.
                    var names2 = new List<string>();
                    foreach (var q in figure.Parts) { if (!names2.Contains(q.Name)) names2.Add(q.Name); }
                    throw f.Fail($"{at}.part \"{part}\" is not a part of {figure.Name}{Words.Suggest(part, names2)}; its parts are {Words.List(names2)}", "part");
                }
                var p = figure.Parts[pi];

                if (!f.Has("at")) throw f.Fail(at + " needs at = { x, y, z }: where on the part the rider sits, in squares from its middle (x to the right, y up, z ahead)", "at");
                // The bound of 64 only rejects wild values; the real check against the
                // part's size comes next.
                var place = Decimals(f, "at", 3, "at = { 0, 7, 5 } (squares from the part's middle: x to the right, y up, z ahead)", -64, 64, 0.25);
                // A seat may sit on its part or up to one square past each face: for a part 10
                // squares wide, x runs from -6 to 6.
                if (Math.Abs(place[0]) > p.W / 2 + 1 || Math.Abs(place[1]) > p.H / 2 + 1 || Math.Abs(place[2]) > p.D / 2 + 1)
                    throw f.Fail($"{at}.at = {{ {Fields.Show(place[0])}, {Fields.Show(place[1])}, {Fields.Show(place[2])} }} is outside the part {part} ({p.W} by {p.H} by {p.D} squares, its middle at 0): a seat is on its part, or a square past it", "at");

                // An unnamed seat is named by its 1-based position, so the second seat becomes "2"
                // and can clash with a seat explicitly named "2".
                var name = f.Text("name", (i + 1).ToString(CultureInfo.InvariantCulture), null);
                if (!names.Add(name)) throw f.Fail($"{at}.name \"{name}\": two seats of {figure.Name} are named so; give each its own name", "name");
                // Pose defaults to astride; no other text besides sit is accepted.
                var pose = f.Text("pose", "astride", null);
                if (pose != "astride" && pose != "sit") throw f.Fail(at + ".pose is \"astride\" (legs at the body's sides) or \"sit\" (legs together, as on a bench), not \"" + pose + "\"", "pose");

                // Facing is a whole number of degrees from -180 to 180, and a seat steers only if
                // it says driver = true.
                figure.Seats.Add(new Seat
                {
                    Name = name,
                    Part = pi,
                    X = (float)place[0], Y = (float)place[1], Z = (float)place[2],
                    Facing = f.Whole("facing", 0, -180, 180),
                    Driver = f.Flag("driver", false),
                    Pose = pose == "sit" ? SeatPose.Sit : SeatPose.Astride,
                });
            }

            // Exactly one seat steers.
            var drivers = figure.Seats.FindAll(d => d.Driver).Count;
            // The count covers every seat on the figure; zero and several drivers get separate
            // messages.
            if (drivers != 1)
                throw b.Fail(drivers == 0
                    ? where + ".seats: one seat steers: give it driver = true, like { name = \"saddle\", part = \"body\", at = { 0, 7, 5 }, driver = true }"
                    : $"{where}.seats: {drivers} seats say driver = true; exactly one seat steers", "seats");
        }

        /// <summary>A kind's riding. No ride field: an animal with seats gets its plain riding;
        /// ride = true gets a player on with the use key; ride = "rules" leaves it to p:ride.</summary>
        void ReadKindRiding(Fields a, string where, AnimalDecl kind)
        {
            // Turns fixed-point defaults held by rule objects back into doubles, which Number
            // takes as its default and bounds.
            double F(int fix) => Fix.ToFloat(fix);

            // With no ride field the riding-only fields are refused, but a moving kind with seats
            // still gets plain riding.
            if (!a.Has("ride"))
            {
                foreach (var orphan in new[] { "riding", "crash", "engine", "engine_pitch" })
                    if (a.Has(orphan))
                        throw a.Fail($"{where}.{orphan} is {(orphan == "riding" ? "how it moves ridden" : orphan == "crash" ? "how hard a hit is a crash for it ridden" : "its engine's sound while it is ridden")}, which only a kind that is ridden has: give it ride = true (or \"rules\")", orphan);
                // Ride 0 marks riding that ride = true and ride = "rules" do not ask for; still
                // props and seatless bodies get no ride at all.
                if (!kind.Still && kind.Figure != null && kind.Figure.Seats.Count > 0)
                    kind.Ride = PlainRiding(kind, 0);
                return;
            }
            // 0: ride = false, 1: ride = true (the use key), 2: ride = "rules" (p:ride).
            var val = a["ride"];
            // true maps to 1, false to 0, "rules" to 2; any other value, including other text,
            // becomes 255 and fails below.
            var how = val.Type == LuaValueType.Boolean ? (byte)(val.Read<bool>() ? 1 : 0)
                : val.Type == LuaValueType.String && val.Read<string>() == "rules" ? (byte)2 : (byte)255;
            if (how == 255)
                throw a.Fail(where + ".ride is true (the use key gets a player on), \"rules\" (only p:ride does), or false; not " + Fields.Show(val), "ride");
            // ride = false gives the same plain riding as a missing field, at Ride 0.
            if (how == 0)
            {
                if (!kind.Still && kind.Figure != null && kind.Figure.Seats.Count > 0)
                    kind.Ride = PlainRiding(kind, 0);
                return;
            }
            // Still kinds and kinds without seats can be given ride = true or "rules" only to fail
            // here.
            if (kind.Still)
                throw a.Fail(where + " is still = true, a prop that never moves: nobody rides it. Leave still out, or ride out", "ride");
            if (kind.Figure == null || kind.Figure.Seats.Count == 0)
                throw a.Fail($"{where}.ride: the body {kind.Body} has no seats: give it seats in bodies {{ {kind.Body} = {{ ..., seats = {{ {{ name = \"saddle\", part = \"body\", at = {{ 0, 7, 5 }}, driver = true }} }} }} }}", "ride");

            // ground is the RideRule's own ground rule, so every write through it lands in r.
            var r = new RideRule { Ride = how };
            var ground = r.Ground;
            // Fresh rule objects whose defaults fill any field that riding leaves out.
            var def = new SteerRule();
            var defai = new GlideRule();
            // Speed is floored at 0.5 and run at speed: Speed 4 with Run 3 rides at 4 and runs at
            // 4.
            var speed = Math.Max(0.5, kind.Speed);
            var run = Math.Max(speed, kind.Run);
            ground.Speed = Fix.From(speed);
            ground.Run = Fix.From(run);
            // A kind that jumps and does not fly gets a ride jump height of 1; riding.ground.jump
            // may change it.
            kind.RideJump = kind.Jumps && !kind.Flies ? 1 : 0;
            // With FlySpeed 10 the glide runs from max(3, 6) = 6 to max(12, 20) = 20; with no
            // FlySpeed and run 5, from 5 to 15.
            if (kind.Flies)
            {
                // A flies kind glides by default, from its own flying speed.
                r.Air = new GlideRule
                {
                    MinSpeed = Fix.From(Math.Max(3, kind.FlySpeed > 0 ? kind.FlySpeed * 0.6 : run)),
                    MaxSpeed = Fix.From(Math.Max(12, kind.FlySpeed > 0 ? kind.FlySpeed * 2 : run * 3)),
                };
            }
            // Speed 4 swims at 2.8; speed 10 is capped at 6; speed 0.5 is raised to 1.
            if (kind.Swims)
            {
                // A swimmer swims ridden at a share of its speed.
                r.Water = new SwimRule { Speed = Fix.From(Math.Max(1, Math.Min(speed * 0.7, 6))) };
            }
            // Without riding, the defaults built above are the whole ride.
            if (a.Has("riding"))
            {
                const string Shaped = "riding = { ground = { \"steer\", speed = 4, run = 11 }, air = { \"glide\", min_speed = 9, max_speed = 28 } }";
                var ride = a["riding"];
                if (ride.Type != LuaValueType.Table)
                    throw a.Fail($"{where}.riding is a table of how it moves ridden, like {Shaped}; not {Fields.Show(ride)}", "riding");
                // Only ground, air, water and look may appear inside riding.
                var rf = new Fields(this, ride.Read<LuaTable>(), where + ".riding", a.Call, a.CallLine, a.PathTo("riding"), "Riding", new[] { "ground", "air", "water", "look" });
                if (rf.Has("look"))
                {
                    // riding = { look = { side = 100, up = 60, down = 50 } } limits how far a rider looks.
                    var look = new Fields(this, rf.Table("look", "look = { side = 100, up = 60, down = 50 }"), where + ".riding.look", a.Call, a.CallLine, rf.PathTo("look"), "A rider's look", new[] { "side", "up", "down" });
                    // Each limit falls back to the RideRule's own value and is bounded, side to
                    // 0..150, up and down to 0..85.
                    r.LookSide = look.Whole("side", r.LookSide, 0, 150);
                    r.LookUp = look.Whole("up", r.LookUp, 0, 85);
                    r.LookDown = look.Whole("down", r.LookDown, 0, 85);
                    kind.DrawnRiding = true;
                }
                if (rf.Has("ground"))
                {
                    // ground = { "steer", ... } or { "strafe", speed = 4, accel = 8 }.
                    string way;
                    // Model checks the first entry is one of the named models, puts that name into
                    // way, and returns the table's named fields checked against that model's list.
                    var g = Model(rf, "ground", where + ".riding.ground", new[] { "steer", "strafe" },
                        m => m == "strafe" ? StrafeFields : SteerFields,
                        "ground = { \"steer\", speed = 4, run = 11, turn = 170 } or { \"strafe\", speed = 3 }", out way);
                    // GroundWay is 1 for strafe and 0 for steer.
                    r.GroundWay = (byte)(way == "strafe" ? 1 : 0);
                    if (r.GroundWay == 1)
                    {
                        kind.MoreRiding = true;
                        r.Ground.Turn = Fix.From(360);
                    }
                    // Speed defaults to the kind's floored speed and is bounded to 0.5..40.
                    ground.Speed = Fix.From(g.Number("speed", speed, 0.5, 40));
                    // Run may not fall below the speed just read: a given speed of 6 with a kind's
                    // run of 5 makes run default to 6, and 6 is its least value.
                    ground.Run = Fix.From(g.Number("run", Math.Max(run, Fix.ToFloat(ground.Speed)), Fix.ToFloat(ground.Speed), 40));
                    ground.Accel = Fix.From(g.Number("accel", F(def.Accel), 0.5, 60));
                    // Strafe defaults to turning 360 degrees a second; steer uses SteerRule's
                    // turn.
                    ground.Turn = Fix.From(g.Number("turn", r.GroundWay == 1 ? 360 : F(def.Turn), 10, 720));
                    // Turn_fast, brake, reverse and pivot are read only for steer; turn_fast
                    // defaults to no more than the turn just read.
                    if (r.GroundWay == 0)
                    {
                        ground.TurnFast = Fix.From(g.Number("turn_fast", Math.Min(F(def.TurnFast), F(ground.Turn)), 5, 720));
                        ground.Brake = Fix.From(g.Number("brake", F(def.Brake), 0.5, 100));
                        ground.Reverse = Fix.From(g.Number("reverse", F(def.Reverse), 0, 10));
                        ground.Pivot = g.Flag("pivot", def.Pivot);
                    }
                    ground.Coast = Fix.From(g.Number("coast", F(def.Coast), 0, 1));
                    // A flying kind's jump is refused, since it takes off instead; any other kind
                    // may set the jump height from 0 to 6.
                    if (kind.Flies && g.Has("jump"))
                        throw g.Fail(where + ".riding.ground.jump: a kind that flies takes off with Space instead of jumping (riding.air's run_up says how far it runs first)", "jump");
                    kind.RideJump = g.Number("jump", kind.RideJump, 0, 6);
                }
                if (rf.Has("air"))
                {
                    // Air is accepted only for flying kinds, which also guarantees the default
                    // glide in r.Air exists for the glide branch.
                    if (!kind.Flies)
                        throw rf.Fail(where + ".riding.air is how it flies ridden, which only a kind that flies has: give it flies = true", "air");
                    string way;
                    var m = Model(rf, "air", where + ".riding.air", new[] { "glide", "hover", "thrust" },
                        v => v == "hover" ? HoverFields : v == "thrust" ? ThrustFields : GlideFields,
                        "air = { \"glide\", min_speed = 9, max_speed = 28 }, { \"hover\", speed = 5, rise = 3 } or { \"thrust\", accel = 6, max_speed = 30 }", out way);
                    // Thrust drops the default glide, so the ride has a thrust rule and no glide.
                    if (way == "thrust")
                    {
                        // air = { "thrust", ... } replaces the glide.
                        var defth = new ThrustRule();
                        r.Air = null;
                        // Accel is read first because the defaults below follow it: accel 8 gives
                        // reverse 4 and lift max(8, 12) = 12.
                        var accel = m.Number("accel", F(defth.Accel), 0.1, 60);
                        r.Thrust = new ThrustRule
                        {
                            Accel = Fix.From(accel),
                            Reverse = Fix.From(m.Number("reverse", accel / 2, 0, 60)),
                            Side = Fix.From(m.Number("side", 0, 0, 60)),
                            Lift = Fix.From(m.Number("lift", Math.Max(accel, 12), 0, 60)),
                            MaxSpeed = Fix.From(m.Number("max_speed", kind.FlySpeed > 0 ? Math.Min(kind.FlySpeed, 80) : F(defth.MaxSpeed), 1, 80)),
                            Turn = Fix.From(m.Number("turn", F(defth.Turn), 5, 360)),
                            LandSpeed = Fix.From(m.Number("land_speed", F(defth.LandSpeed), 1, 60)),
                        };
                        // Thrust and an engine both mark the kind as having vehicles.
                        kind.Vehicles = true;
                    }
                    else if (way == "hover")
                    {
                        // air = { "hover", speed = 5, rise = 3 } replaces the glide.
                        var defh = new HoverRule();
                        r.Air = null;
                        // Hover also drops the glide; its speed defaults to the kind's FlySpeed
                        // capped at 40, else HoverRule's speed.
                        r.Hover = new HoverRule
                        {
                            Speed = Fix.From(m.Number("speed", kind.FlySpeed > 0 ? Math.Min(kind.FlySpeed, 40) : F(defh.Speed), 0.5, 40)),
                            Accel = Fix.From(m.Number("accel", F(defh.Accel), 0.5, 60)),
                            Coast = Fix.From(m.Number("coast", F(defh.Coast), 0, 1)),
                            Rise = Fix.From(m.Number("rise", F(defh.Rise), 0.5, 20)),
                            Turn = Fix.From(m.Number("turn", F(defh.Turn), 10, 720)),
                        };
                        // Strafe, hover and swim riding each set MoreRiding.
                        kind.MoreRiding = true;
                    }
                    else
                    {
                        // air = { "glide", ... } overrides the default glide, within bounds.
                        var g = r.Air;
                        // The min and max speeds start from the kind-derived default glide; the
                        // other glide values fall back to a fresh GlideRule.
                        g!.MinSpeed = Fix.From(m.Number("min_speed", Fix.ToFloat(g.MinSpeed), 1, 60));
                        // Max_speed is at least the min_speed just read: with a default of 5 to
                        // 15, min_speed = 20 makes max_speed default to 20 and refuse anything
                        // lower.
                        g.MaxSpeed = Fix.From(m.Number("max_speed", Math.Max(Fix.ToFloat(g.MaxSpeed), Fix.ToFloat(g.MinSpeed)), Fix.ToFloat(g.MinSpeed), 80));
                        g.Accel = Fix.From(m.Number("accel", F(defai.Accel), 0.1, 40));
                        g.Turn = Fix.From(m.Number("turn", F(defai.Turn), 5, 360));
                        g.Bank = Fix.From(m.Number("bank", F(defai.Bank), 0, 80));
                        g.PitchRate = Fix.From(m.Number("pitch_rate", F(defai.PitchRate), 5, 180));
                        g.Climb = Fix.From(m.Number("climb", F(defai.Climb), 5, 85));
                        g.Dive = Fix.From(m.Number("dive", F(defai.Dive), 5, 89));
                        g.SelfLevel = Fix.From(m.Number("self_level", F(defai.SelfLevel), 0, 90));
                        g.LandSpeed = Fix.From(m.Number("land_speed", F(defai.LandSpeed), 1, 60));
                        g.LandAngle = Fix.From(m.Number("land_angle", F(defai.LandAngle), 1, 60));
                        g.RunUp = Fix.From(m.Number("run_up", F(defai.RunUp), 0, 40));
                    }
                }
                // Water is accepted only for swimming kinds, so r.Water already holds the speed
                // derived from the kind.
                if (rf.Has("water"))
                {
                    // water = { "swim", ... } on a swimmer's ride.
                    if (!kind.Swims)
                        throw rf.Fail(where + ".riding.water is how it swims ridden, which only a kind that swims has: give it swims = true", "water");
                    string way;
                    var w = Model(rf, "water", where + ".riding.water", new[] { "swim" },
                        m => SwimFields,
                        "water = { \"swim\", speed = 2.5, turn = 90, dives = true }", out way);
                    // The swim rule is rebuilt, keeping the kind-derived speed as its default;
                    // dives defaults to false.
                    var defw = new SwimRule();
                    r.Water = new SwimRule
                    {
                        Speed = Fix.From(w.Number("speed", F(r.Water?.Speed ?? defw.Speed), 0.5, 20)),
                        Accel = Fix.From(w.Number("accel", F(defw.Accel), 0.5, 40)),
                        Turn = Fix.From(w.Number("turn", F(defw.Turn), 10, 720)),
                        Coast = Fix.From(w.Number("coast", F(defw.Coast), 0, 1)),
                        Dives = w.Flag("dives", false),
                    };
                    kind.MoreRiding = true;
                }
            }
            // Rider_attack names a state; only the kind's states marked Played may be picked.
            if (a.Has("rider_attack"))
            {
                var state = a.Text("rider_attack");
                // The rider attacks with one of the kind's states the rules may play.
                var at = kind.States.FindIndex(st => st.Name == state && st.Played);
                if (at < 0)
                {
                    var played = kind.States.FindAll(st => st.Played).ConvertAll(st => st.Name);
                    // With playable states the message suggests the nearest name; without any, it
                    // shows how to declare one, using the given name when it is an identifier and
                    // fire otherwise.
                    throw a.Fail(played.Count != 0
                        ? $"{where}.rider_attack \"{state}\" is none of its states the rules may play{Words.Suggest((string?)state ?? "", played)}; they are {Words.List(played)}"
                        : $"{where}.rider_attack \"{state}\": a {kind.Name} has no state the rules may play; give it one in states = {{ {(Words.IsId((string?)state ?? "") ? state : "fire")} = {{ ... }} }} (./vellevan guide bodies-and-movements)", "rider_attack");
                }
                // The state is kept as its index in kind.States.
                r.RiderAttack = at;
                // Aim_cone is read only with a rider_attack and is bounded to 5..150.
                r.AimCone = a.Whole("aim_cone", r.AimCone, 5, 150);
                kind.DrawnRiding = true;
            }
            else if (a.Has("aim_cone"))
                throw a.Fail(where + ".aim_cone is how far from its heading its rider_attack is aimed, which only a kind with a rider_attack has", "aim_cone");
            if (a.Has("engine"))
            {
                var wave = a.Text("engine");
                // The engine sound is named by an identifier.
                if (!Words.IsId(wave ?? ""))
                    throw a.Fail(where + ".engine is one of the level's sounds by its name, like engine = \"hum\"", "engine");
                r.Engine = wave;
                if (a.Has("engine_pitch"))
                {
                    // Two pitches, each 0.25 to 4: the first at a standstill, the second at top
                    // speed.
                    var pitch = Decimals(a, "engine_pitch", 2, "engine_pitch = { 0.8, 1.6 } (its pitch at a standstill and at its fastest, each 0.25 to 4)", 0.25, 4, 0.01);
                    r.EngineLow = Fix.From(pitch[0]);
                    r.EngineHigh = Fix.From(pitch[1]);
                }
                kind.Vehicles = true;
            }
            else if (a.Has("engine_pitch"))
                throw a.Fail(where + ".engine_pitch is how its engine's pitch rises with its speed, which only a kind with an engine has: give it engine = \"hum\"", "engine_pitch");
            // crash = { speed = 12, throw = 18 } is how hard a hit is a crash while ridden;
            // crash = false: it never crashes.
            if (a.Has("crash"))
            {
                var crash = a["crash"];
                // Only false or a table is accepted; crash = true falls through to the error
                // below.
                if (crash.Type == LuaValueType.Boolean && !crash.Read<bool>()) r.Crashes = false;
                else if (crash.Type == LuaValueType.Table)
                {
                    var cr = new Fields(this, crash.Read<LuaTable>(), where + ".crash", a.Call, a.CallLine, a.PathTo("crash"), "A crash", new[] { "speed", "throw" });
                    // Speed defaults to a fresh RideRule's crash speed and is bounded to 1..60.
                    r.CrashSpeed = Fix.From(cr.Number("speed", F(new RideRule().CrashSpeed), 1, 60));
                    // Throw is at least the crash speed: speed = 20 makes throw default to at
                    // least 20 and refuse anything lower.
                    r.CrashThrow = Fix.From(cr.Number("throw", Math.Max(F(new RideRule().CrashThrow), F(r.CrashSpeed)), F(r.CrashSpeed), 60));
                }
                else throw a.Fail(where + ".crash is { speed = 12, throw = 18 } (blocks a second: from speed it crashes, from throw its riders are thrown off) or false (it never crashes); not " + Fields.Show(crash), "crash");
            }
            // kind.Ride is set only once every check has passed; the flags set on the kind along
            // the way stay set even if a check fails.
            kind.Ride = r;
        }

        /// <summary>The riding a kind gets from its own speeds: ground, and air or water when it
        /// flies or swims.</summary>
        static RideRule PlainRiding(AnimalDecl kind, byte ride)
        {
            // Builds the same defaults as the start of ReadKindRiding for the given Ride value,
            // and sets kind.RideJump as it goes.
            var r = new RideRule { Ride = ride };
            var speed = Math.Max(0.5, kind.Speed);
            var run = Math.Max(speed, kind.Run);
            r.Ground.Speed = Fix.From(speed);
            r.Ground.Run = Fix.From(run);
            kind.RideJump = kind.Jumps && !kind.Flies ? 1 : 0;
            if (kind.Flies)
            {
                r.Air = new GlideRule
                {
                    MinSpeed = Fix.From(Math.Max(3, kind.FlySpeed > 0 ? kind.FlySpeed * 0.6 : run)),
                    MaxSpeed = Fix.From(Math.Max(12, kind.FlySpeed > 0 ? kind.FlySpeed * 2 : run * 3)),
                };
            }
            if (kind.Swims)
                r.Water = new SwimRule { Speed = Fix.From(Math.Max(1, Math.Min(speed * 0.7, 6))) };
            return r;
        }

        /// <summary>A model's fields off riding = { ground = { "steer", ... } } or { air = {
        /// "glide", ... } }: the model's name first, the named fields checked against its own list.</summary>
        Fields Model(Fields parent, string key, string where,
            string[] models, Func<string, string[]> fieldsOf, string example, out string model)
        {
            // The model's table must be a table whose first positional entry names the model.
            var val = parent[key];
            if (val.Type != LuaValueType.Table)
                throw parent.Fail($"{where} is a table naming its way of moving first, like {example}; not {Fields.Show(val)}", key);
            var list = val.Read<LuaTable>();
            // Lua's first array slot is read with the number key 1.
            var keyValue = list[1.0];
            var name = keyValue.Type == LuaValueType.String ? keyValue.Read<string>() : null;
            if (name == null || Array.IndexOf(models, name) < 0)
            {
                // Names the group of models in the error, so water's message speaks of deep water.
                var which = key == "ground" ? "the ground's" : key == "air" ? "the air's" : "deep water's";
                throw parent.Fail($"{where} names its way of moving first, {which}: {Words.List(Array.ConvertAll(models, x => "\"" + x + "\""))}{(name != null ? Words.Suggest(name, models) : "")}, like {example}; not {Fields.Show(keyValue)}", key);
            }
            model = name;
            // Only string-keyed entries are copied, so the positional model name is not checked as
            // a field.
            var seat = new LuaTable(0, 16);
            foreach (var kv in list)
                if (kv.Key.Type == LuaValueType.String) seat[kv.Key] = kv.Value;
            // fieldsOf picks the allowed keys for the chosen model.
            return new Fields(this, seat, where, parent.Call, parent.CallLine, parent.PathTo(key), "Riding", fieldsOf(name));
        }

        /// <summary>A built kind's own ride, a copy, with the jump speed read off the kind's jump
        /// height; null: nothing rides it.</summary>
        static RideRule? DefineRiding(AnimalDecl k, AnimalDef def)
        {
            // A kind with no ride gives null, so nothing rides the built kind.
            if (k.Ride == null) return null;
            // A copy, so setting the jump speed leaves the declared ride unchanged.
            var r = k.Ride.Copy();
            // Characters.JumpSpeedFor turns the ride jump height into a jump speed using the
            // kind's tuning; a height of 0 means no jump.
            r.Ground.JumpSpeed = k.RideJump > 0 ? Characters.JumpSpeedFor(k.RideJump, def.Tuning) : 0;
            return r;
        }
    }
}
