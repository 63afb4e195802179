using System.Collections.Generic;
using System.Numerics;
using Vellevan.Api;
using Vellevan.Core;
using Vellevan.Net;

namespace Vellevan.Server;

// The animals in a match (§13.4): putting one, moving one, doing what it wants, and what
// it does with a player.
public sealed partial class Room {
    /// <summary>The state the animals start a match with: the map's, or none.</summary>
    void PlaceAnimals() {
        // These caps bound the kind and figure indexes sent to clients.
        if (Defs.Animals.Count > Fauna.MostKinds)
            throw new System.InvalidOperationException($"{Info.Id}: a game declares at most 1000 kinds of animal");
        if (Defs.Figures.Count > 1000)
            throw new System.InvalidOperationException($"{Info.Id}: a game's animals are of at most 1000 figures");
        // An animal is a way for the mode to be played; a world built by a level before it cannot have one (§0.8).
        if (Defs.Animals.Count > 0 && Info.ContentLevel < 6)
            throw new System.InvalidOperationException(
                $"{Info.Id}: a mode with animals needs content level 6, and says {Info.ContentLevel}");
        // A flier is a way for the mode to be played; a world built before it cannot have one (§0.8).
        if (Defs.Animals.Exists(k => k.Flies) && Info.ContentLevel < 12)
            throw new System.InvalidOperationException(
                $"{Info.Id}: a mode with animals that fly needs content level 12, and says {Info.ContentLevel}");
        CheckBodyStates();
        CheckMoves();
        foreach (var f in Defs.Figures) {
            string problem = f.Problem();
            if (problem != null)
                throw new System.InvalidOperationException($"{Info.Id}: the figure '{f.Name}' cannot be: {problem}");
        }
        foreach (var d in Defs.Animals) {
            string problem = d.Problem();
            if (problem != null)
                throw new System.InvalidOperationException($"{Info.Id}: the animal '{d.Name}' cannot be: {problem}");
            if (d.Figure < 0 || d.Figure >= Defs.Figures.Count)
                throw new System.InvalidOperationException($"{Info.Id}: the animal '{d.Name}' has no figure");
            if (d.Harms > 0 && !HasHealth)
                throw new System.InvalidOperationException(
                    $"{Info.Id}: the animal '{d.Name}' harms players, who have no health in this mode");
            if (d.Drops >= Defs.Things.Count)
                throw new System.InvalidOperationException(
                    $"{Info.Id}: the animal '{d.Name}' drops a kind of pickup the mode does not declare");
            if (!string.IsNullOrEmpty(d.Voice) && !Defs.HasSound(d.Voice))
                throw new System.InvalidOperationException(
                    $"{Info.Id}: the animal '{d.Name}' calls with \"{d.Voice}\", which is not one of the mode's sounds");
        }
        if (Map.Animals.Count > Fauna.Most)
            throw new System.InvalidOperationException($"{Info.Id}: a map starts with at most 4000 animals");
        foreach (var a in Map.Animals) {
            if (a.Kind < 0 || a.Kind >= Defs.Animals.Count)
                throw new System.InvalidOperationException($"{Info.Id}: an animal on the map is of a kind the game does not declare");
            // Map animals are placed only when opened is null.
            if (opened == null) {
                var start = (Animal)PutAnimal(a.Kind, a.X, a.Y, a.Z, a.Yaw);
                if (start != null) {
                    // Without a Stays radius, home is where the animal was placed.
                    start.HomeX = a.Stays > 0 ? a.HomeX : a.X;
                    start.HomeZ = a.Stays > 0 ? a.HomeZ : a.Z;
                    start.HomeRadius = a.Stays;
                }
            }
        }
    }

    /// <inheritdoc/>
    public IMatchAnimal PutAnimal(int kind, long x, long y, long z, ushort yaw) {
        if (kind < 0 || kind >= Defs.Animals.Count)
            throw new System.ArgumentException(Defs.Animals.Count == 0
                ? "this mode declares no animals" : $"there is no kind of animal {kind}");
        if (Phase == MatchPhase.Win)
            return null;
        if (animals.Count >= Fauna.Most)
            throw new System.InvalidOperationException("at most 4000 animals may be in a match at once: some must go first");
        AnimalDef d = Defs.Animals[kind];
        string size = Fauna.LargerThanTheMap(d, World.SizeX, World.SizeY, World.SizeZ);
        if (size != null)
            throw new System.ArgumentException(size);
        if (volume + d.Volume > Fauna.MostVolume)
            throw new System.InvalidOperationException(Fauna.TooMuchVolume(volume + d.Volume, "this one"));
        // Yaw is masked to 12 bits, a range of 0 to 4095.
        var a = new Animal {
            Room = this, Kind = kind, Def = d, Yaw = (ushort)(yaw & 0xfff), Health = d.Health,
            Flying = d.FliesAlways, Right = d.HoldsRight, Left = d.HoldsLeft,
        };
        a.Meter = Meters.Started(d.Meters);
        StartMemory(a);
        a.Motion.X = x;
        a.Motion.Y = y;
        a.Motion.Z = z;
        if (!MakeRoom(a))
            throw new System.ArgumentException($"there is no room for the animal '{d.Name}' there: the place is inside blocks");
        // Ids wrap below Fauna.MostIds and skip 0 and any id still held by a live animal. The
        // loop assumes a free id exists, which the 4000 cap is there to keep true.
        do { nextAnimal = (ushort)(nextAnimal + 1); if (nextAnimal >= Fauna.MostIds) nextAnimal = 1; }
        while (FindAnimal(nextAnimal) != null);
        a.Id = nextAnimal;
        a.Born = Tick;
        // The first think is spread over the next few ticks by id, so animals placed together do
        // not all think on the same tick. For example, at TickRate 20 a turn is 4 ticks, and id 7
        // first thinks at Tick + 1 + 3.
        a.ThinkAt = Tick + 1 + (uint)(a.Id % System.Math.Max(1, TickRate / 5));   // not all at once
        animals.Add(a);
        byId[a.Id] = a;
        volume += d.Volume;
        RecordAnimal(a);
        Say($"animal {d.Name} {a.Id}");
        return a;
    }

    void RecordAnimal(Animal a) {
        Record(new BlockOp { Kind = OpKind.Animal, Animal = a.State, Placed = true, By = 255 });
        foreach (var s in sessions) CountSent(s, a, 2);
        DoingTold(a);
    }

    void RecordChange(Animal a) {
        Record(new BlockOp { Kind = OpKind.Animal, Animal = a.State, Placed = false, By = 255 });
        DoingTold(a);
    }

    /// <summary>Lifts an animal so none of it is inside blocks: up by a little at a time, never far.</summary>
    bool MakeRoom(Animal a) {
        var t = a.Def.Tuning;
        // The number of lift steps grows with the body's height in cells, plus 3, so a tall body
        // may rise further. If every step overlaps, the position is left raised.
        int steps = System.Math.Max(1, (a.Def.Height + Fix.One - 1) >> 16) + 3;
        for (int i = 0; i <= steps; i++) {
            if (!Motion.Overlaps(World, ref a.Motion, t))
                return true;
            // Each step lifts to the next whole cell, not by a fraction.
            a.Motion.Y = Fix.Of(Fix.Cell(a.Motion.Y) + 1);
        }
        return !Motion.Overlaps(World, ref a.Motion, t);
    }

    // ---- what a mode program may do with an animal -------------------------------------------

    void CheckAnimal(Animal a) {
        if (a == null || a.Gone || !ReferenceEquals(a.Room, this))
            throw new System.InvalidOperationException("that animal is no longer in the match");
    }

    /// <summary>Takes an animal out of the match for good, and tells the players.</summary>
    public void RemoveAnimal(Animal a) {
        if (a == null || a.Gone)
            return;
        if (a.Ridden)
            UnseatAll(a, "gone");
        a.Gone = true;
        animals.Remove(a);
        // The id slot is cleared only if it still points at this animal, in case the id was handed
        // out again.
        if (ReferenceEquals(byId[a.Id], a))
            byId[a.Id] = null;
        // Volume is given back here. PutAnimal and BecomeAnimal check the 1000000 limit against
        // this total.
        volume -= a.Def.Volume;
        if (a.Carrier != null) {
            a.Carrier.CarriedAnimal = null;
            a.Carrier = null;
        }
        Record(new BlockOp { Kind = OpKind.Animal, Animal = new AnimalState { Id = a.Id, Carrier = 255 }, Gone = true, By = 255 });
        Say($"animal gone {a.Id}");
    }

    /// <summary>Tells an animal what to do: `move`, and who or what (if anything).</summary>
    public void TellAnimal(Animal a, AnimalMove move, AnimalAim aim, int amount) {
        CheckAnimal(a);
        if (a.Def.Pushed && move != AnimalMove.None)
            throw new System.InvalidOperationException($"a {a.Def.Name} is moved by what kicks it: use a:push or a:move");
        var s = aim.Player as Session;
        var o = aim.Animal as Animal;
        if (aim.Player != null && (s == null || !sessions.Contains(s)))
            throw new System.ArgumentException("that player is not in the match");
        if (aim.Animal != null && (o == null || o.Gone || !ReferenceEquals(o.Room, this)))
            throw new System.ArgumentException("that animal is no longer in the match");
        if (ReferenceEquals(o, a))
            throw new System.ArgumentException("an animal cannot follow or flee from itself");
        if (move == AnimalMove.Follow && s == null && o == null)
            throw new System.ArgumentException("an animal follows a player or another animal, not a place: send it to a place with go");
        if (amount < 0)
            throw new System.ArgumentException("a distance or a speed cannot be below 0");
        bool home = s == null && o == null;   // where the move aims is where it walks; a player or an animal aims itself
        // A repeated identical order keeps the current path and timers, rather than restarting the
        // plan every time a script sends it.
        bool same = a.Told && a.Move == move && ReferenceEquals(a.ToPlayer, s) && ReferenceEquals(a.ToAnimal, o);
        if (same && home && (move == AnimalMove.Go || move == AnimalMove.Flee))
            same = a.ToX == aim.X && a.ToZ == aim.Z && (move == AnimalMove.Flee || a.ToY == aim.Y);
        if (same && move == AnimalMove.Stay)
            same = a.HomeRadius == amount && (amount == 0 || (a.HomeX == aim.X && a.HomeZ == aim.Z));
        if (move != AnimalMove.None) WakeAnimal(a);   // told to do something, it wakes
        a.Told = true;
        // Distance and speed are set before the same-order return, so a repeat can still change
        // them.
        if (move == AnimalMove.Follow) a.Distance = amount > 0 ? amount : FollowsWithin;
        if (move == AnimalMove.Go) {
            if (amount > Fix.From(12d))
                throw new System.ArgumentException("an animal moves at 0 to 12 blocks a second");
            a.GoSpeed = amount;
        }
        if (same)
            return;
        a.Move = move;
        a.ToPlayer = s;
        a.ToAnimal = o;
        // A place is kept as the target only for moves not aimed at a player or animal. Stay
        // stores it as home instead.
        if (home && move != AnimalMove.Stay) {
            a.ToX = aim.X; a.ToY = aim.Y; a.ToZ = aim.Z;
        }
        if (move == AnimalMove.Stay) {
            a.HomeX = aim.X; a.HomeZ = aim.Z; a.HomeRadius = amount;
        }
        EndSwoop(a);
        StartAfresh(a);
    }

    static void StartAfresh(Animal a) {
        a.Way.Clear();
        a.WayAt = 0;
        a.PlanAt = 0;
        a.WaitUntil = 0;
        a.FleeWay = -1;
        a.Going = false;
        a.Homeward = false;
        a.BlockedWay = -1;
        a.BlockedSince = 0;
        a.HoverSet = a.HoverThere = false;
        a.Climbing = false;
        a.ClimbedUntil = 0;
        a.WantAt = 0u;
    }

    /// <summary>Takes the animal's own orders back.</summary>
    public void FreeAnimal(Animal a) { CheckAnimal(a); a.Told = false; }

    /// <summary>a:jump.</summary>
    public void JumpAnimal(Animal a) { CheckAnimal(a); WakeAnimal(a); a.JumpAsked = true; }

    /// <summary>a:move: sets the animal down at a place (§13.4.5).</summary>
    public void MoveAnimal(Animal a, long x, long y, long z) {
        CheckAnimal(a);
        MotionState was = a.Motion;
        // A fresh MotionState also clears any velocity it had.
        a.Motion = new MotionState { X = x, Y = y, Z = z };
        if (!MakeRoom(a)) {
            a.Motion = was;
            throw new System.ArgumentException("there is no room for the animal there: the place is inside blocks");
        }
        // Setting it down frees the carrier and restores its usual flying.
        if (a.Carrier != null) {        // moving it off a player is putting it down
            a.Carrier.CarriedAnimal = null;
            a.Carrier = null;
            a.Flying = a.Def.FliesAlways;
        }
        EndSwoop(a);
        StartAfresh(a);                 // it stays where its orders say to stay
        RecordAnimal(a);
    }

    /// <summary>a:speed.</summary>
    public void SetAnimalSpeed(Animal a, int walk, int run) {
        CheckAnimal(a);
        int top = Fix.From(12d);
        if (walk < 0 || walk > top || run < 0 || run > top)
            throw new System.ArgumentException("an animal moves at 0 to 12 blocks a second");
        a.Walk = walk;
        a.Run = run;
    }

    /// <summary>A player has left: the animals forget them, and one told to follow them stops.</summary>
    void ForgetByAnimals(Session s) {
        foreach (var a in animals) {
            a.Touching.Remove(s.Id);
            a.HarmedAt.Remove(s.Id);
            a.KickedAt.Remove(s.Id);
            if (ReferenceEquals(a.ToPlayer, s)) {
                a.ToPlayer = null;
                a.Told = false;
                StartAfresh(a);
            }
            if (ReferenceEquals(a.SwoopPlayer, s))
                EndSwoop(a);
        }
    }

    // ---- the animals' turn (Tick step 8) -----------------------------------------------------

    /// <summary>Every animal thinks, un-carried ones walk, and what they did lands (§13.4.6).</summary>
    void StepAnimals() {
        if (animals.Count == 0)
            return;
        waysThisTick = 0;
        uint every = (uint)System.Math.Max(1, TickRate / 5);
        bool thinks = Mod.Thinks && Phase == MatchPhase.Play;
        stepping.Clear();
        // This iterates a copy, because think handlers, hits and removals can change the animals
        // list during the loop.
        stepping.AddRange(animals);
        bool idling = World.Lazy && sessions.Count > 0;
        foreach (var a in stepping) {
            // Gone animals are still in the copy and are skipped here, as are kinds marked Still.
            if (a.Gone || Defs.Animals[a.Kind].Still)
                continue;
            int life = idling && a.Carrier == null ? LifeOf(a) : 0;
            // A sleeping animal still writes a trail slot, so Where finds it at its current spot.
            if (life == (int)Life.Asleep) {   // far from everyone: it has not moved or thought, but it kept the place it holds
                a.Trail[(int)(Tick % 64u)] = new Session.Spot
                    { Tick = Tick, X = a.Motion.X, Y = a.Motion.Y, Z = a.Motion.Z, Out = false, Kept = true };
                continue;
            }
            bool shoots = a.Def.Shoots != null && Phase == MatchPhase.Play && !a.Ridden;
            bool thinksNow = thinks || shoots;
            if (thinksNow && Tick >= a.ThinkAt) {
                uint owed = Tick - a.ThinkAt;
                // This moves ThinkAt to the first turn boundary after now, not just one turn on,
                // so a late animal does not think several times to catch up. For example, with
                // ThinkAt 100, every 4 and Tick 109, owed is 9 and ThinkAt becomes 100 + 4·3 =
                // 112.
                a.ThinkAt += every * (owed / every + 1);   // the next time it is due is ours, not the last time plus the gap
                var who = a;
                // Near animals think every turn. Others think one turn in four, and adding the id
                // staggers which turn that is.
                bool think = life == (int)Life.Near || (Tick / every + a.Id) % 4 == 0;
                // A think owed by a whole turn or more is dropped rather than run late.
                if (owed < every && think && thinks)   // late by a whole turn or more: it waits for the next
                    Raise("think", () => { if (!who.Gone) Mod.Think(this, who); });
                if (owed < every && think && shoots)
                    ShootByItself(a);
            }
            if (a.Carrier != null) {
                Carried(a);
                if (a.Meter != null)
                    StepMeters(a, false);   // being carried is not walking: only the meters go on
            } else if (a.Ridden) {
                RiddenStep(a);   // the rider steers: this step does not think (§13.4.16)
            } else {
                if (a.SleepUntil != 0 && Tick >= a.SleepUntil)
                    WakeAnimal(a);
                if (!a.Asleep && !Holds(a))
                    ByItself(a);
                MoveInput mv = Steer(a, out int vert);
                if (a.Meter != null)
                    LimitByMeters(a, ref mv, ref vert);
                if (a.Motion.Swimming && (a.Def.Swims || !a.Def.Pushed))
                    mv.Jump = true;
                Walk(a, in mv, vert);
                if (a.Meter != null)
                    StepMeters(a, false);
                Notice(a);
            }
            if (!a.Gone)
                a.Trail[(int)(Tick % 64u)] = new Session.Spot
                    { Tick = Tick, X = a.Motion.X, Y = a.Motion.Y, Z = a.Motion.Z, Out = a.Carrier != null, Kept = true };
        }
        Dispatch();
        Doings();   // what the animals did, put back in its place
        Plays();    // the sounds they made
    }

    /// <summary>The nearest player to an animal, as a life (§13.4.6).</summary>
    int LifeOf(Animal a) {
        int ax = Fix.Cell(a.Motion.X), az = Fix.Cell(a.Motion.Z);
        int best = int.MaxValue;
        foreach (var s in sessions) {
            int d = System.Math.Max(System.Math.Abs(Fix.Cell(s.State.Motion.X) - ax), System.Math.Abs(Fix.Cell(s.State.Motion.Z) - az));
            if (d < best) best = d;
        }
        // The distance is in cells along the larger of X or Z, ignoring height. Within NearLife the
        // animal is near. Beyond FarLife it sleeps, and between the two it idles.
        if (best > NearLife) return best > FarLife ? (int)Life.Asleep : (int)Life.Idle;
        return (int)Life.Near;
    }

    /// <summary>A player's animal is where they are, and turns with them.</summary>
    void Carried(Animal a) {
        MotionState m = a.Carrier.State.Motion;
        // A carried animal sits one player height above the carrier's feet.
        a.Motion = new MotionState { X = m.X, Y = m.Y + Defs.Tuning.Height, Z = m.Z };
        a.Yaw = a.Carrier.State.Yaw;
        a.Knock = default;
    }

    /// <summary>Where an animal was at a (possibly fractional) tick — for looking along a throw or a gun into a past world.</summary>
    static bool Where(Animal a, double at, out long x, out long y, out long z) {
        x = y = z = 0;
        // The trail is a 64-slot ring indexed by tick. Each slot's Tick field is checked, so a
        // slot left over from 64 ticks earlier is not mistaken for this one.
        uint from = (uint)System.Math.Max(0d, System.Math.Floor(at));
        uint next = from + 1;
        Session.Spot was = a.Trail[(int)(from % 64u)];
        Session.Spot now = a.Trail[(int)(next % 64u)];
        bool haveFrom = was.Kept && was.Tick == from;
        bool haveNext = now.Kept && now.Tick == next;
        // With no slot on either side, it answers with the present position. That position counts
        // only if the animal is neither held nor gone.
        if (!haveFrom && !haveNext) {       // nothing recorded near then: where it is now
            x = a.Motion.X; y = a.Motion.Y; z = a.Motion.Z;
            return a.Carrier == null && !a.Gone;
        }
        if (!haveFrom) was = now;           // one end only: hold it still
        if (!haveNext) now = was;
        if (was.Out || now.Out)
            return false;                   // in a player's hand between there and then: nowhere
        // The position is interpolated linearly between the two ticks. For example, at = 10.25
        // gives a point a quarter of the way from slot 10 to slot 11.
        double f = System.Math.Max(0d, System.Math.Min(1d, at - from));
        x = was.X + (int)System.Math.Round((now.X - was.X) * f);
        y = was.Y + (int)System.Math.Round((now.Y - was.Y) * f);
        z = was.Z + (int)System.Math.Round((now.Z - was.Z) * f);
        return true;
    }

    // ---- hurting ---------------------------------------------------------------------------------

    /// <summary>A shot, swung, or thrown animal takes `damage`: `animal hit`, and `animal out` if down.
    /// Only when `struck` does the hitter's landed count go up.</summary>
    double HitAnimal(Animal a, Session by, ItemDef item, double damage, in Knock knock, bool struck, out bool landed) {
        landed = false;
        if (a == null || a.Gone || a.Carrier != null)
            return 0;
        // A hit within the gap after the last one does not land.
        int gap = Defs.World.HitGap <= 0 ? 0 : System.Math.Max(1, (Defs.World.HitGap * TickRate + 999) / 1000);
        if (gap > 0 && a.StruckAt != 0 && Tick - a.StruckAt < (uint)gap)
            return 0;
        // The cap counts every hit in the tick, across all animals.
        if (++hitsThisTick > MostHitsATick) {      // more than 32 hits in one tick: the rest are let go
            if (!warnedHits)
                log.Warn($"[{Id}] {Info.Id}: more than 32 hits in one tick; the rest of this tick's are let go");
            warnedHits = true;
            return 0;
        }
        landed = true;
        // StruckAt is at least 1, so 0 can keep meaning never struck.
        a.StruckAt = System.Math.Max(1u, Tick);
        if (by != null && struck) by.Landed++;   // it landed
        // The flinch counter wraps within 0 to 7. The client only needs to see it change.
        a.Flinches = (byte)((a.Flinches + 1) & 7);   // the client nudges the body
        Knock k = knock;
        if (k.Any) {
            // Knocks in one tick add up, and each one's lift goes into Y.
            if (a.Knock.Any) {      // one called twice in a tick: the bumps add up, so a double swing is a harder kick than one
                a.Knock.AddX += knock.AddX;
                a.Knock.AddY += knock.AddY + knock.Lift;
                a.Knock.AddZ += knock.AddZ;
            } else {
                a.Knock = Knock.Adding(knock.AddX, knock.AddY + knock.Lift, knock.AddZ);   // the lift rides on the sum: §7.7
            }
        }
        // Damage is clamped to the health that remains, so taken is never more than was lost. NaN
        // damage, or a kind without health, takes 0.
        double taken = a.Def.Health > 0 && !double.IsNaN(damage) ? System.Math.Max(0d, System.Math.Min(a.Health, damage)) : 0;
        a.Health -= taken;
        RecordChange(a);
        var who = a;
        var hitter = by;
        Say($"animal hit {a.Id}");
        Raise("animal hit", () => Mod.AnimalHit(this, who, hitter, item, taken));
        if (a.Def.Health > 0 && a.Health <= 0)
            BeatenAnimal(a, by, blow: true);
        Dispatch();
        return taken;
    }

    /// <summary>An animal is down: her drops, a mod that knows, and it is taken out.</summary>
    void BeatenAnimal(Animal a, Session by, bool blow = false) {
        if (a.Gone)
            return;
        a.Health = 0;
        // AnimalDrops runs only for a player's blow. The kind's pickup drop below does not depend
        // on who beat it.
        if (blow && by != null) AnimalDrops(a);     // a player's blow beat it
        // At most one pickup drops, and only while fewer than 256 lie about. It is placed on the
        // ground found below the animal.
        if (a.Def.Drops >= 0 && a.Def.Drops < Defs.Things.Count && Phase != MatchPhase.Win
            && Lying() < MostThingsLying && Ground(a.Motion.X, a.Motion.Y + 32768, a.Motion.Z, out long gy))
            PutThing(a.Def.Drops, a.Motion.X, gy, a.Motion.Z, 1);
        var who = a;
        var beater = by;
        Raise("animal out", () => Mod.AnimalOut(this, who, OutReason.Dead, beater));
        // Riders are unseated before RemoveAnimal, so they get the "beaten" reason rather than
        // "gone".
        UnseatAll(a, "beaten");     // its riders get off (§13.4.13)
        RemoveAnimal(a);
    }

    /// <summary>a:hurt: takes away health (§13.4.13).</summary>
    public void HurtAnimal(Animal a, double amount, Session by) {
        CheckAnimal(a);
        if (a.Def.Health <= 0)
            throw new System.InvalidOperationException($"a {a.Def.Name} has no health: give its kind health = 6");
        if (double.IsNaN(amount) || amount < 0 || amount > MostHealthChange)
            throw new System.ArgumentException($"hurt takes 0 to {MostHealthChange}, not {amount}");
        if (Phase == MatchPhase.Win || amount == 0)
            return;
        // A hurter who has left the match is treated as nobody.
        if (by != null && !sessions.Contains(by)) by = null;
        a.Health = System.Math.Max(0, a.Health - amount);
        if (a.Health <= 0)
            BeatenAnimal(a, by);
        else
            HealthShown(a);     // the new count
        Dispatch();
    }

    /// <summary>a:heal: restores up to the kind's full health (§13.4.13).</summary>
    public void HealAnimal(Animal a, double amount) {
        CheckAnimal(a);
        if (a.Def.Health <= 0)
            throw new System.InvalidOperationException($"a {a.Def.Name} has no health: give its kind health = 6");
        if (double.IsNaN(amount) || amount < 0 || amount > MostHealthChange)
            throw new System.ArgumentException($"heal gives 0 to {MostHealthChange}, not {amount}");
        a.Health = System.Math.Min(a.Def.Health, a.Health + amount);
        HealthShown(a);
    }

    // ---- picking up, putting down, hitting, becoming (§13.4.12) ----------------

    /// <summary>A player picks an animal up: in their hands, where they are and as they turn (§13.4.8).</summary>
    public void PickUp(Session s, Animal a) {
        CheckAnimal(a);
        if (s == null || !sessions.Contains(s))
            throw new System.ArgumentException("that player is not in the match");
        if (s.State.Out)
            throw new System.InvalidOperationException($"{s.Name} is out of play");
        Thing holding = Find(s.Carried);
        if (holding != null)
            throw new System.InvalidOperationException($"{s.Name} already carries a {(holding.State.Kind >= 0 ? Defs.Things[holding.State.Kind].Name : "thing")}");
        if (Phase == MatchPhase.Win || ReferenceEquals(s.CarriedAnimal, a))
            return;
        // Already holding another animal, the player sets it down first. PutDown can throw if
        // there is no room.
        if (s.CarriedAnimal != null)
            PutDown(s);
        // An animal held by someone else moves over to this player.
        if (a.Carrier != null)
            a.Carrier.CarriedAnimal = null;
        a.Carrier = s;
        s.CarriedAnimal = a;
        a.Flying = a.Landing = false;
        EndSwoop(a);
        a.Asleep = false;
        a.SleepUntil = 0;
        StartAfresh(a);                 // the orders and the loiter clock go: a held animal is on no errand
        a.Touching.Clear();
        a.Touching.Add(s.Id);           // a held animal cannot hurt its lifter
        Carried(a);
        RecordChange(a);
        Say($"{s.Name} picked up animal {a.Id}");
    }

    /// <summary>A player puts their animal down where they stand, if there is room; `null` if they were not carrying one (§13.4.12).</summary>
    public Animal PutDown(Session s) {
        Animal a = s.CarriedAnimal;
        if (a == null || a.Gone) {
            s.CarriedAnimal = null;
            return null;
        }
        MotionState was = a.Motion;
        MotionState her = s.State.Motion;
        a.Motion = new MotionState { X = her.X, Y = her.Y, Z = her.Z };
        if (!MakeRoom(a)) {
            a.Motion = was;
            throw new System.InvalidOperationException("there is no room to put it down here");
        }
        Release(a);
        Say($"{s.Name} put down animal {a.Id}");
        return a;
    }

    /// <summary>An animal is between player and ground again: it flies away if it knows how, or falls.</summary>
    void Release(Animal a) {
        if (a.Carrier != null)
            a.Carrier.CarriedAnimal = null;
        a.Carrier = null;
        a.Told = false;
        a.Flying = a.Def.FliesAlways;
        StartAfresh(a);
        RecordAnimal(a);
    }

    /// <summary>Putting an animal down when its player dies or leaves: where they stand.</summary>
    void DropAnimal(Session s) {
        Animal a = s.CarriedAnimal;
        if (a == null)
            return;
        if (a.Gone) { s.CarriedAnimal = null; return; }
        MotionState her = s.State.Motion;
        a.Motion = new MotionState { X = her.X, Y = her.Y, Z = her.Z };
        // Without room, it is still released at the player's feet.
        if (!MakeRoom(a))
            a.Motion = new MotionState { X = her.X, Y = her.Y, Z = her.Z };   // no room: it stays where she was
        Release(a);
        var who = a;
        Say($"{s.Name} dropped animal {a.Id}");
        Raise("animal dropped", () => { if (!who.Gone) Mod.AnimalDropped(this, s, who); });
    }

    /// <summary>A player's touch of an animal (§13.4.12): feeding, taking the reins, mounting, a tool, or `animal used`.</summary>
    void UseAnimal(Session s, ushort id) {
        if (Phase != MatchPhase.Play || s.State.Out || s.State.FrozenAt(s.LastSeq))
            return;
        Animal a = FindAnimal(id);
        if (a == null || a.Gone || (a.Carrier != null && !ReferenceEquals(a.Carrier, s)))
            return;
        // Reach is measured from the eye to the animal's box, with 2 blocks of slack.
        if (ToAnimal(s, a) > Fix.ToFloat(Defs.World.Reach) + 2d)
            return;
        // Uses are at least a quarter second apart, for example 5 ticks at TickRate 20.
        if (s.UsedAt != 0 && Tick - s.UsedAt < (uint)System.Math.Max(1d, System.Math.Round(0.25 * TickRate)))
            return;   // the cadence between uses (§13.3.9)
        s.UsedAt = Tick;
        if (Feed(s, a)) return;                      // the animal accepted a drop of her food (§13.4.16)
        if (s.State.Ride.Riding && s.State.Ride.Mount == a.Id && !s.State.Ride.Drives)
            { TakeReins(s, a); return; }             // the child back at the handle: she steers again (§13.4.16)
        RideRule ride = RideOf(a);
        if (!s.State.Ride.Riding && (FigureOf(a)?.Seats.Count ?? 0) > 0
            && ((ride != null && ride.Ride == 1) || Mod.HearsRide)) {
            if (Mount(s, a, -1, false, true, out bool hard) || hard)
                return;   // she is on it, or made to be (§13.4.16)
        }
        if (UseToolOn(s, a))
            return;                       // the animal asked for it (§13.3.10)
        ItemDef item = Held(s);
        Say($"{s.Name} used animal {a.Id}");
        Raise("animal used", () => { if (!a.Gone && sessions.Contains(s)) Mod.UsedAnimal(this, s, a, item); });
    }

    /// <summary>How far a player's eye is from an animal's body.</summary>
    double ToAnimal(Session s, Animal a) {
        MotionState m = s.State.Motion;
        double px = Fix.ToFloat(m.X), py = Fix.ToFloat(m.Y + Defs.Tuning.EyeHeight), pz = Fix.ToFloat(m.Z);
        double ax = Fix.ToFloat(a.Motion.X), ay = Fix.ToFloat(a.Motion.Y), az = Fix.ToFloat(a.Motion.Z);
        double r = Fix.ToFloat(a.Def.HalfWidth);
        double h = Fix.ToFloat(a.Def.Height);
        // This is the distance to the nearest point of the body's box. It is 0 when the eye is
        // inside it.
        double dx = System.Math.Max(0, System.Math.Abs(px - ax) - r), dz = System.Math.Max(0, System.Math.Abs(pz - az) - r);
        double dy = py < ay ? ay - py : py > ay + h ? py - ay - h : 0;
        return System.Math.Sqrt(dx * dx + dy * dy + dz * dz);
    }

    // ---- becoming another animal, lights, colour (§13.4.13) ----

    /// <summary>a:becomeAnimal: the same animal as another kind — keeps its body, where it stands, and its heading.</summary>
    public void BecomeAnimal(Animal a, int kind) {
        CheckAnimal(a);
        if (kind < 0 || kind >= Defs.Animals.Count)
            throw new System.ArgumentException($"there is no kind of animal {kind}");
        AnimalDef second = Defs.Animals[kind];
        AnimalDef first = a.Def;
        MotionState was = a.Motion;
        string size = Fauna.LargerThanTheMap(second, World.SizeX, World.SizeY, World.SizeZ);
        if (size != null)
            throw new System.ArgumentException(size);
        // The volume limit is checked before anything changes, so a refused change leaves the
        // state as it was.
        long v = volume - first.Volume + second.Volume;
        if (v > Fauna.MostVolume)
            throw new System.InvalidOperationException(Fauna.TooMuchVolume(v, "this one"));
        a.Def = second;
        // A carried animal skips the room check, since it rides at the carrier's position.
        if (a.Carrier == null && !MakeRoom(a)) {
            a.Def = first;                      // not by becoming: her state is unchanged if it cannot be
            a.Motion = was;
            throw new System.InvalidOperationException($"there is no room for a {second.Name} where it stands");
        }
        a.Kind = kind;
        a.Health = second.Health;
        StartMeters(a, first);
        StartMemory(a);
        if (a.Ridden) {
            // Riders stay only if the new kind can be ridden and has the same figure, so the seats
            // are the same.
            if (second.Ride == null || second.Figure != first.Figure)
                UnseatAll(a, "gone");     // she could no longer carry her rider, so the rule cannot keep her there
        }
        if (a.Riders != null)   // the body the riders sit on becoming tunes them too: what they feel as it is the body's after the change
            foreach (var r in a.Riders)
                if (r != null && r.State.Ride.Mount == a.Id) {
                    r.State.Ride.Kind = (short)kind;
                    r.State.Ride.Tuned = a.Tuned;
                    if (r.State.Ride.Drives) { r.State.Ride.Meter = a.Meter; r.State.Ride.TunedMeters = a.TunedMeters; }
                }
        a.Right = second.HoldsRight;
        a.Left = second.HoldsLeft;
        a.DrawnAt = 0;
        volume = v;
        if (!second.Flies) {
            a.Flying = a.Landing = false;
            EndSwoop(a);
        }
        EndPlay(a);                             // tricks are this kind's, not that one's
        StartAfresh(a);
        RecordChange(a);
    }

    /// <summary>a:mark: tints the animal (§13.4.13).</summary>
    public void MarkAnimal(Animal a, int rgb) {
        CheckAnimal(a);
        if (rgb < -1 || rgb > 0xffffff)
            throw new System.ArgumentException("a colour is 0xRRGGBB, or -1 for none");
        // Bit 24 marks a tint as set, so black (0) is told apart from no tint.
        uint tint = rgb < 0 ? 0u : 0x1000000u | (uint)rgb;
        if (tint == a.Tint)
            return;
        a.Tint = tint;
        RecordChange(a);
    }

    /// <summary>a:switchLight: sets one of the body's lights on or off (§13.4.13).</summary>
    public void SwitchAnimalLight(Animal a, int n, bool on) {
        CheckAnimal(a);
        int lights = a.Def.Figure >= 0 && a.Def.Figure < Defs.Figures.Count ? Defs.Figures[a.Def.Figure].Lights.Count : 0;
        if (n < 1 || n > lights)
            throw new System.ArgumentException(lights == 0
                ? "its body carries no lights: give the body lights = { ... }"
                : $"its body carries {lights} light{(lights == 1 ? "" : "s")}: n is 1 to {lights}, not {n}");
        byte bit = (byte)(1 << (n - 1));
        // The bit is set when a light is off, so the default 0 means every light is on.
        byte now = on ? (byte)(a.LightsOff & ~bit) : (byte)(a.LightsOff | bit);
        if (now == a.LightsOff)
            return;
        a.LightsOff = now;
        RecordChange(a);
    }
}
