using System;
using Vellevan.Api;
using Vellevan.Core;

namespace Vellevan.Server;

public sealed partial class Room : IMatch, IAtlasMatch, IBreathMatch, IChestMatch, IEquipMatch, IHoldingMatch,
    IScreensMatch, IShootingMatch, ISiteMatch, IToolsMatch, IWordsMatch
{
    public void JumpAnimal(Animal a)
    {
        CheckAnimal(a);
        WakeAnimal(a);
        a.JumpAsked = true;
    }

    public void MoveAnimal(Animal a, long x, long y, long z)
    {
        CheckAnimal(a);
        var was = a.Motion;
        a.Motion = new MotionState { X = x, Y = y, Z = z };
        if (!MakeRoom(a)) {
            a.Motion = was;
            throw new ArgumentException("there is no room for the animal there: the place is inside blocks");
        }
        if (a.Carrier != null) {
            a.Carrier.CarriedAnimal = null;
            a.Carrier = null;
            a.Flying = a.Def.FliesAlways;
        }
        EndSwoop(a);
        StartAfresh(a);
        RecordAnimal(a);
    }

    public void SetAnimalSpeed(Animal a, int walk, int run)
    {
        CheckAnimal(a);
        var most = Fix.From(12d);
        if (walk < 0 || walk > most || run < 0 || run > most) {
            throw new ArgumentException("an animal moves at 0 to 12 blocks a second");
        }
        a.Walk = walk;
        a.Run = run;
    }

    /// <summary>Clear everything the animals remember about a player, and stop any of them
    /// following or swooping at that player.</summary>
    private void ForgetByAnimals(Session s)
    {
        foreach (var a in animals) {
            a.Touching.Remove(s.Id);
            a.HarmedAt.Remove(s.Id);
            a.KickedAt.Remove(s.Id);
            if (a.ToPlayer == s) {
                a.ToPlayer = null;
                a.Told = false;
                StartAfresh(a);
            }
            if (a.SwoopPlayer == s) EndSwoop(a);
        }
    }

    private void StepAnimals()
    {
        if (animals.Count == 0) return;
        waysThisTick = 0;
        // Thinking runs about five times a second whatever the tick rate, and at least once a tick
        // below 5 ticks a second.
        uint every = (uint)Math.Max(1, TickRate / 5);
        bool thinks = Mod.Thinks && Phase == MatchPhase.Playing;
        stepping.Clear();
        // The loop runs over a copy, because thinking, shooting and stepping can add or remove
        // animals.
        stepping.AddRange(animals);
        bool lazy = World.Lazy && sessions.Count > 0;
        foreach (var a in stepping) {
            if (a.Gone) continue;
            if (Defs.Animals[a.Kind].Still) continue;
            // Carried animals always count as near, because they follow their carrier.
            int life = lazy && a.Carrier == null ? LifeOf(a) : 0;
            // Animals beyond FarLife are not stepped at all, but still get a trail entry each tick
            // so Where can place them.
            if (life == 2) {
                a.Trail[Tick % 64] = new Session.Spot {
                    Tick = Tick, X = a.Motion.X, Y = a.Motion.Y, Z = a.Motion.Z,
                    Out = false, Kept = true,
                };
                continue;
            }
            bool shoots = a.Def.Shoots != null && Phase == MatchPhase.Playing && !a.Ridden;
            if ((thinks || shoots) && Tick >= a.ThinkAt) {
                //at the next tick of the rate from when it was last asked, not from now
                uint n = Tick - a.ThinkAt;
                // Moves ThinkAt past the current tick in whole steps of the rate, so the schedule
                // keeps its phase. Example: every = 4, ThinkAt = 10, Tick = 19: n = 9, ThinkAt
                // becomes 10 + 4 * 3 = 22.
                a.ThinkAt += every * (n / every + 1);
                var animal = a;
                // Animals in the middle band (life 1) think on only one turn in four, staggered by
                // Id so they do not all think on the same tick.
                bool toldNow = life == 0 || (Tick / every + a.Id) % 4 == 0;
                // When n reaches a whole period the animal missed at least one turn; that late
                // turn is skipped rather than run now, so a backlog never fires in a burst.
                if (n < every && toldNow && thinks)
                    Raise("think", () => { if (!animal.Gone) Mod.Think(this, animal); });
                if (n < every && toldNow && shoots) ShootByItself(a);
            }
            if (a.Carrier != null) {
                Carried(a);
                if (a.Meter != null) StepMeters(a, false);
            }
            else if (a.Ridden) RiddenStep(a);
            else {
                if (a.SleepUntil != 0 && Tick >= a.SleepUntil) WakeAnimal(a);
                if (!a.Asleep && !Holds(a)) ByItself(a);
                var intent = Steer(a, out int speed);
                if (a.Meter != null) LimitByMeters(a, ref intent, ref speed);
                if (a.Motion.Swimming && (a.Def.Swims || !a.Def.Pushed)) intent.Jump = true;
                Walk(a, in intent, speed);
                if (a.Meter != null) StepMeters(a, false);
                Notice(a);
            }
            // Carried animals are marked Out so Where declines to place them.
            if (!a.Gone) a.Trail[Tick % 64] = new Session.Spot {
                Tick = Tick, X = a.Motion.X, Y = a.Motion.Y, Z = a.Motion.Z,
                Out = a.Carrier != null, Kept = true,
            };
        }
        Dispatch();
        Doings();
        Plays();
    }

    /// <summary>How far an animal is from the nearest player: 0 within <see cref="NearLife"/> blocks, 1 beyond
    /// that, and 2 beyond <see cref="FarLife"/>.</summary>
    private int LifeOf(Animal a)
    {
        int x = Fix.Cell(a.Motion.X), z = Fix.Cell(a.Motion.Z);
        int nearest = int.MaxValue;
        foreach (var s in sessions) {
            int d = Math.Max(Math.Abs(Fix.Cell(s.State.Motion.X) - x), Math.Abs(Fix.Cell(s.State.Motion.Z) - z));
            if (d < nearest) nearest = d;
        }
        if (nearest > NearLife) return nearest > FarLife ? 2 : 1;
        return 0;
    }

    /// <summary>Carried by a player: the animal sits on top of them and faces where they face.</summary>
    private void Carried(Animal a)
    {
        var at = a.Carrier.State.Motion;
        a.Motion = new MotionState { X = at.X, Y = at.Y + Defs.Tuning.Height, Z = at.Z };
        a.Yaw = a.Carrier.State.Yaw;
        a.Knock = default;
    }

    /// <summary>Wherever an animal was at an instant, worked out from the two recordings one
    /// tick apart around it, or from one of them when there is no other to lean on.</summary>
    private static bool Where(Animal a, double at, out long x, out long y, out long z)
    {
        x = y = z = 0;
        // Trail holds 64 ticks keyed by Tick % 64; the Tick check on each slot throws out a slot
        // overwritten by a later lap.
        uint before = (uint)Math.Max(0d, Math.Floor(at));
        uint after = before + 1;
        var early = a.Trail[before % 64];
        var late = a.Trail[after % 64];
        bool hadBefore = early is { Kept: true } && early.Tick == before;
        bool hadAfter = late is { Kept: true } && late.Tick == after;
        if (!hadBefore && !hadAfter) {
            //nothing this much in the past: where it is now is all there is to lean on (one
            //that is out, or that has gone, says nothing about somewhere for a mod to stand)
            x = a.Motion.X; y = a.Motion.Y; z = a.Motion.Z;
            return a.Carrier == null && !a.Gone;
        }
        // With only one side recorded, both ends are that one and the position is taken as it
        // stands.
        if (!hadBefore) early = late;
        if (!hadAfter) late = early;
        if (early.Out || late.Out) return false;
        // Example: at = 10.25 gives before = 10 and f = 0.25, a quarter of the way from tick 10's
        // spot to tick 11's.
        double f = Math.Max(0d, Math.Min(1d, at - before));
        x = early.X + (int)Math.Round((late.X - early.X) * f);
        y = early.Y + (int)Math.Round((late.Y - early.Y) * f);
        z = early.Z + (int)Math.Round((late.Z - early.Z) * f);
        return true;
    }

    private double HitAnimal(Animal a, Session by, ItemDef item, double damage, in Knock knock,
        bool struck, out bool landed)
    {
        landed = false;
        if (a == null || a.Gone || a.Carrier != null) return 0d;
        //the least time between one hit on this animal and the next
        int gap = Defs.World.HitGap <= 0 ? 0
            : Math.Max(1, (Defs.World.HitGap * TickRate + 999) / 1000);
        // StruckAt is 0 for never struck, which is why it is stored as at least 1 below.
        if (gap > 0 && a.StruckAt != 0 && Tick - a.StruckAt < (uint)gap) return 0d;
        //no more than this many hits in one tick; said once
        if (++hitsThisTick > MostHitsATick) {
            if (!warnedHits) log.Warn($"[{Id}] {Info.Id}: more than {MostHitsATick} hits in one tick; the rest of this tick's are let go");
            warnedHits = true;
            return 0d;
        }
        landed = true;
        a.StruckAt = Math.Max(1, Tick);
        if (by != null && struck) by.Landed++;
        // Flinches and Calls are 3-bit counters that wrap 7 to 0, so a change shows even when the
        // value was seen before.
        a.Flinches = (byte)(a.Flinches + 1 & 7);
        if (knock.Any) {
            // Knocks that land in the same tick add up instead of replacing one another; Lift is
            // folded into the upward part.
            if (a.Knock.Any) { a.Knock.AddX += knock.AddX; a.Knock.AddY += knock.AddY + knock.Lift; a.Knock.AddZ += knock.AddZ; }
            else a.Knock = Knock.Adding(knock.AddX, knock.AddY + knock.Lift, knock.AddZ);
        }
        //no more is taken than there is life left, and nothing from an animal without health
        double taken = a.Def.Health > 0 && !double.IsNaN(damage) ? Math.Max(0d, Math.Min(a.Health, damage)) : 0d;
        a.Health -= taken;
        RecordChange(a);
        var who = a; var hitter = by;
        Say($"animal hit {a.Id}");
        Raise("animal hit", () => Mod.AnimalHit(this, who, hitter, item, taken));
        // Only animals whose kind has health can be beaten by a hit.
        if (a.Def.Health > 0 && a.Health <= 0) BeatenAnimal(a, by, blow: true);
        Dispatch();
        return taken;
    }

    /// <summary>An animal's health has run out: it drops what it carries and is gone.</summary>
    private void BeatenAnimal(Animal a, Session by, bool blow = false)
    {
        if (a.Gone) return;
        a.Health = 0;
        if (blow && by != null) AnimalDrops(a);
        // The kind's own drop only comes when the drop index is a real thing, the match is not
        // paused, fewer than 256 things lie about, and ground is found under it.
        if (a.Def.Drops >= 0 && a.Def.Drops < Defs.Things.Count
            && Phase != MatchPhase.Gathering
            && Lying() < MostThingsLying
            && Ground(a.Motion.X, a.Motion.Y + 32768, a.Motion.Z, out long dy)) {
            PutThing(a.Def.Drops, a.Motion.X, dy, a.Motion.Z, 1);
        }
        var who = a; var beater = by;
        Raise("animal out", () => Mod.AnimalOut(this, who, OutReason.Beaten, beater));
        UnseatAll(a, "beaten");
        RemoveAnimal(a);
    }

    /// <summary>Take life off an animal directly, the way a mod's command does, and the animal
    /// is gone if the life runs out.</summary>
    public void HurtAnimal(Animal a, double amount, Session by)
    {
        CheckAnimal(a);
        if (a.Def.Health <= 0) throw new InvalidOperationException(
            $"a {a.Def.Name} has no health: give its kind health = 6");
        if (double.IsNaN(amount) || amount < 0 || amount > MostHealthChange)
            throw new ArgumentException($"hurt takes 0 to {MostHealthChange}, not {amount}");
        if (Phase == MatchPhase.Gathering || amount == 0) return;
        // A hurter who has left the match is not credited.
        if (by != null && !sessions.Contains(by)) by = null;
        a.Health = Math.Max(0d, a.Health - amount);
        if (a.Health <= 0) BeatenAnimal(a, by);
        else HealthShown(a);
        Dispatch();
    }

    public void HealAnimal(Animal a, double amount)
    {
        CheckAnimal(a);
        if (a.Def.Health <= 0) throw new InvalidOperationException(
            $"a {a.Def.Name} has no health: give its kind health = 6");
        if (double.IsNaN(amount) || amount < 0 || amount > MostHealthChange)
            throw new ArgumentException($"heal gives 0 to {MostHealthChange}, not {amount}");
        a.Health = Math.Min(a.Def.Health, a.Health + amount);
        HealthShown(a);
    }

    public void PickUp(Session s, Animal a)
    {
        CheckAnimal(a);
        if (s is null || !sessions.Contains(s)) throw new ArgumentException("that player is not in the match");
        if (s.State.Out) throw new InvalidOperationException($"{s.Name} is out of play");
        var carried = Find(s.Carried);
        if (carried != null) throw new InvalidOperationException($"{s.Name} already carries a {(carried.State.Kind >= 0 ? Defs.Things[carried.State.Kind].Name : "thing")}");
        // Picking up the one already held does nothing, even after the checks above.
        if (Phase == MatchPhase.Gathering || s.CarriedAnimal == a) return;
        if (s.CarriedAnimal != null) PutDown(s);
        // Takes it off any other player who held it, so an animal has only one carrier.
        if (a.Carrier != null) a.Carrier.CarriedAnimal = null;
        a.Carrier = s;
        s.CarriedAnimal = a;
        a.Flying = a.Landing = false;
        EndSwoop(a);
        a.Asleep = false;
        a.SleepUntil = 0; //carrying one wakes it
        StartAfresh(a);
        // The carrier is counted as touching the animal so its touch is not reported as new.
        a.Touching.Clear();
        a.Touching.Add(s.Id);
        Carried(a);
        RecordChange(a);
        Say($"{s.Name} picked up animal {a.Id}");
    }

    public Animal PutDown(Session s)
    {
        var a = s.CarriedAnimal;
        if (a is null || a.Gone) { s.CarriedAnimal = null; return null; }
        //it goes down where the player is, or not at all
        var back = a.Motion;
        var at = s.State.Motion;
        a.Motion = new MotionState { X = at.X, Y = at.Y, Z = at.Z };
        if (!MakeRoom(a)) {
            a.Motion = back;
            throw new InvalidOperationException("there is no room to put it down here");
        }
        Release(a);
        Say($"{s.Name} put down animal {a.Id}");
        return a;
    }

    private void Release(Animal a)
    {
        if (a.Carrier != null) a.Carrier.CarriedAnimal = null;
        a.Carrier = null;
        a.Told = false;
        a.Flying = a.Def.FliesAlways;
        StartAfresh(a);
        RecordAnimal(a);
    }

    /// <summary>The animal a player takes out of their own hands: where it is dropped is where
    /// the player is, and the mod is told about it.</summary>
    private void DropAnimal(Session s)
    {
        var a = s.CarriedAnimal;
        if (a == null) return;
        if (a.Gone) { s.CarriedAnimal = null; return; }
        var at = s.State.Motion;
        a.Motion = new MotionState { X = at.X, Y = at.Y, Z = at.Z };
        // Unlike PutDown, a drop never fails: with no room the animal is left at the player's spot
        // anyway.
        if (!MakeRoom(a)) a.Motion = new MotionState { X = at.X, Y = at.Y, Z = at.Z };
        Release(a);
        var who = a;
        Say($"{s.Name} dropped animal {a.Id}");
        Raise("animal dropped", () => {
            if (!who.Gone) Mod.AnimalDropped(this, s, who);
        });
    }

    private void UseAnimal(Session s, ushort id)
    {
        if (Phase != MatchPhase.Playing || s.State.Out || s.State.FrozenAt(s.LastSeq)) return;
        var a = FindAnimal(id);
        if (a == null || a.Gone || (a.Carrier != null && a.Carrier != s)) return;
        // Reach is given two blocks of slack.
        if (ToAnimal(s, a) > Fix.ToFloat(Defs.World.Reach) + 2) return;
        //uses are paced: no more than one a quarter of a second
        if (s.UsedAt != 0 && Tick - s.UsedAt < Math.Max(1d, Math.Round(0.25 * TickRate))) return;
        s.UsedAt = Tick;
        //a held thing that is food for this animal feeds it rather than being used on it
        if (Feed(s, a)) return;
        if (s.State.Ride.Riding && s.State.Ride.Mount == a.Id && !s.State.Ride.Drives) { TakeReins(s, a); return; }
        var rule = RideOf(a);
        if (!s.State.Ride.Riding && FigureOf(a)?.Seats.Count > 0
            && (rule?.Ride == 1 || Mod.HearsRide)) {
            // Stops here when mounting worked, or when the mod took the ride request.
            if (Mount(s, a, -1, false, true, out bool handled) || handled) return;
        }
        if (UseToolOn(s, a)) return;
        //a mod can react to a player using one of its animals, with what was held
        var item = Held(s);
        Say($"{s.Name} used animal {a.Id}");
        Raise("animal used", () => {
            if (!a.Gone && sessions.Contains(s)) Mod.UsedAnimal(this, s, a, item);
        });
    }

    /// <summary>The distance from a player's eye to where an animal stands, to the nearest
    /// point of it along each axis: the figure's real width and height, so a tall animal's
    /// foot is no nearer than its own size makes it. In blocks.</summary>
    private double ToAnimal(Session s, Animal a)
    {
        var at = s.State.Motion;
        double sx = Fix.ToFloat(at.X), sy = Fix.ToFloat(at.Y + Defs.Tuning.EyeHeight), sz = Fix.ToFloat(at.Z);
        double ax = Fix.ToFloat(a.Motion.X), ay = Fix.ToFloat(a.Motion.Y), az = Fix.ToFloat(a.Motion.Z);
        double hw = Fix.ToFloat(a.Def.HalfWidth), h = Fix.ToFloat(a.Def.Height);
        double dx = Math.Max(0d, Math.Abs(sx - ax) - hw), dz = Math.Max(0d, Math.Abs(sz - az) - hw);
        double dy = sy < ay ? ay - sy : sy > ay + h ? sy - ay - h : 0d;
        return Math.Sqrt(dx * dx + dy * dy + dz * dz);
    }

    public void BecomeAnimal(Animal a, int kind)
    {
        CheckAnimal(a);
        if (kind < 0 || kind >= Defs.Animals.Count) throw new ArgumentException($"there is no kind of animal {kind}");
        var now = Defs.Animals[kind];
        //the new kind must fit where the animal stands, or nothing changes
        var old = a.Def;
        var where = a.Motion;
        var too = Fauna.LargerThanTheMap(now, World.SizeX, World.SizeY, World.SizeZ);
        if (too != null) throw new ArgumentException(too);
        // The total animal volume across the match stays at no more than 1000000, counting the new
        // kind in place of the old.
        long again = volume - old.Volume + now.Volume;
        if (again > Fauna.MostVolume) throw new InvalidOperationException(Fauna.TooMuchVolume(again, "this one"));
        a.Def = now;
        // A carried animal sits on its carrier, so there is no room check for it.
        if (a.Carrier == null && !MakeRoom(a)) {
            a.Def = old;
            a.Motion = where;
            throw new InvalidOperationException("there is no room for a " + now.Name + " where it stands");
        }
        a.Kind = kind;
        a.Health = now.Health;
        StartMeters(a, old);
        StartMemory(a);
        // Riders are thrown off when the new kind cannot be ridden or has a different figure,
        // since its seats may differ.
        if (a.Ridden
            && (now.Ride == null || now.Figure != old.Figure)) {
            UnseatAll(a, "gone");
        }
        // Riders who stay have their ride state switched to the new kind and tuning; the driver
        // also takes over the meters.
        if (a.Riders is { } ridden) foreach (var x in ridden) if (x?.State.Ride.Mount == a.Id) {
            x.State.Ride.Kind = (short)kind;
            x.State.Ride.Tuned = a.Tuned;
            if (x.State.Ride.Drives) { x.State.Ride.Meter = a.Meter; x.State.Ride.TunedMeters = a.TunedMeters; }
        }
        a.Right = now.HoldsRight;
        a.Left = now.HoldsLeft;
        a.DrawnAt = 0;
        volume += now.Volume - old.Volume;
        if (!now.Flies) {
            a.Flying = a.Landing = false;
            EndSwoop(a);
        }
        EndPlay(a);
        StartAfresh(a);
        RecordChange(a);
    }

    /// <summary>Put a colour mark every player sees on an animal, or take it off with -1.</summary>
    public void MarkAnimal(Animal a, int rgb)
    {
        CheckAnimal(a);
        if (rgb < -1 || rgb > 0xFFFFFF) throw new ArgumentException("a colour is 0xRRGGBB, or -1 for none");
        // Bit 24 marks a tint as set, so black (0) can still be told apart from no mark (0).
        uint mark = rgb < 0 ? 0 : 0x01000000u | (uint)rgb;
        if (mark == a.Tint) return;
        a.Tint = mark;
        RecordChange(a);
    }

    /// <summary>Turn one of an animal's own lights off or back on: just the mask.</summary>
    public void SwitchAnimalLight(Animal a, int n, bool on)
    {
        CheckAnimal(a);
        int count = a.Def.Figure >= 0 && a.Def.Figure < Defs.Figures.Count ? Defs.Figures[a.Def.Figure].Lights.Count : 0;
        if (n < 1 || n > count) throw new ArgumentException(count == 0
            ? "its body carries no lights: give the body lights = { ... }"
            : $"its body carries {count} light{(count == 1 ? "" : "s")}: n is 1 to {count}, not {n}");
        // Light n (from 1) is bit n - 1 of LightsOff; a set bit means off.
        byte one = (byte)(1 << (n - 1));
        var set = on ? (byte)(a.LightsOff & ~one) : (byte)(a.LightsOff | one);
        if (set == a.LightsOff) return;
        a.LightsOff = set;
        RecordChange(a);
    }

    /// <summary>Ask an animal to say the sound it says when talked to (voice = ...): no more
    /// than once every half second.</summary>
    public void CallAnimal(Animal a)
    {
        CheckAnimal(a);
        if (string.IsNullOrEmpty(a.Def.Voice)) throw new InvalidOperationException(
            $"a {a.Def.Name} has no voice: give its kind voice = \"...\", one of the level's sounds");
        // Example: at 20 ticks a second the animal can be called again after 10 ticks.
        if (a.CalledAt != 0 && Tick - a.CalledAt < Math.Max(1, TickRate / 2)) return;
        a.CalledAt = Math.Max(1, Tick);
        a.Calls = (byte)(a.Calls + 1 & 7);
        RecordChange(a);
    }

    /// <summary>Push a player away from a point, at most four times a second each.</summary>
    public void PushFrom(Session s, long x, long y, long z, double strength)
    {
        if (double.IsNaN(strength) || strength < 1 || strength > StrongestPush)
            throw new ArgumentException($"a push is {1} to {StrongestPush} blocks a second, not {strength}");
        if (s.State.Out || Phase == MatchPhase.Gathering) return;
        // Counts pushes over a window of one second of ticks, starting again once a full second
        // has gone by.
        if (Tick - s.PushesSince >= TickRate) { s.PushesSince = Tick; s.PushesCounted = 0; }
        if (++s.PushesCounted > 4) return;
        var at = s.State.Motion;
        double ax = at.X - x, az = at.Z - z, d = Math.Sqrt(ax * ax + az * az);
        // When the player stands on the point there is no direction away from it, so they are
        // pushed the way they face.
        if (d < 1) { ax = Fix.ToFloat(Fix.Sin(s.State.Yaw)); az = Fix.ToFloat(Fix.Cos(s.State.Yaw)); d = Math.Sqrt(ax * ax + az * az); }
        //and a lift with it, a third of the push
        double up = Math.Min(8d, strength / 3);
        this.Push(s, Knock.Adding(Fix.From(ax / d * strength), Fix.From(up), Fix.From(az / d * strength)));
        Say($"{s.Name} is pushed at {strength:0.#}");
    }

    /// <summary>Where something is being followed right now, if there is anywhere behind that
    /// to use. One that has got out of reach or gone no longer is found this way.</summary>
    private bool Where(Animal a, out long x, out long y, out long z)
    {
        x = a.ToX; y = a.ToY; z = a.ToZ;
        if (a.ToPlayer != null) {
            // A followed player who is out of play or has left the match counts as lost.
            if (a.ToPlayer.State.Out || !sessions.Contains(a.ToPlayer)) return false;
            var at = a.ToPlayer.State.Motion;
            x = at.X; y = at.Y; z = at.Z;
        }
        else if (a.ToAnimal != null) {
            if (a.ToAnimal.Gone) return false;
            x = a.ToAnimal.Motion.X; y = a.ToAnimal.Motion.Y; z = a.ToAnimal.Motion.Z;
        }
        return true;
    }

    public Session NearestPlayer(Animal a, int team, int within)
    {
        Session best = null;
        // Distances are compared squared, so nothing is found beyond within; a tie later in the
        // list wins.
        long bestDistance = (long)within * within;
        foreach (var s in sessions) {
            if (s.State.Out) continue;
            if (team != -1 && s.Team != team) continue;
            var at = s.State.Motion;
            long dx = at.X - a.Motion.X, dy = at.Y - a.Motion.Y, dz = at.Z - a.Motion.Z;
            long d = dx * dx + dy * dy + dz * dz;
            if (d > bestDistance) continue;
            bestDistance = d;
            best = s;
        }
        return best;
    }

    /// <summary>What an animal does when no mod has told it anything, or what it was told to
    /// follow or flee can no longer be found: its kind's own way, towards or away from the
    /// nearest player within its reach.</summary>
    private void ByItself(Animal a)
    {
        if (a.Def.Pushed) return;
        if (a.Told && (a.Move == AnimalMove.Follow || a.Move == AnimalMove.Flee)
            && !Where(a, out _, out _, out _)) a.Told = false;
        if (a.Told) return;
        var move = a.Def.Does;
        Session toward = null;
        if (move == AnimalMove.Follow || move == AnimalMove.Flee) {
            toward = NearestPlayer(a, a.Def.Whom, a.Def.Within);
            if (toward == null) move = AnimalMove.Wander;
        }
        else if (move == AnimalMove.Go) move = AnimalMove.Stand;
        // Nothing is restarted when the behaviour has not changed, so the animal does not start
        // over every tick.
        if (a.Move == move && a.ToPlayer == toward && a.ToAnimal == null) return;
        a.Move = move;
        a.ToPlayer = toward;
        a.ToAnimal = null;
        a.Distance = FollowsWithin;
        a.GoSpeed = 0;
        StartAfresh(a);
    }
}
