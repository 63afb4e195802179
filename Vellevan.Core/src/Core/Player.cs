using System.Collections.Generic;

namespace Vellevan.Core;

/// The player: the body it controls and its own numbers.
public struct PlayerState
{
    public MotionState Motion;
    public ushort Yaw;
    public short Pitch;
    public bool Sneaking;

    public Cell MineCell;
    public int MineTicks;

    public Knock Push;
    public uint PushAtSeq;
    public bool Slowing;
    public int Team;
    public bool Out;
    public uint FrozenUntil;
    public int SpeedBoost;
    public int JumpBoost;

    /// Walking-speed multipliers while sprinting, while sneaking.
    public int RunBoost, SneakBoost;

    /// Where those numbers head and when, same as the ones above.
    public int NextSpeedBoost, NextRunBoost, NextSneakBoost, NextJumpBoost;
    public uint NumbersAtSeq;

    /// Gravity, springiness and the friction of the ground, as offsets on top of Fix.One.
    public int GravityBoost, PushBoost, GroundBoost;

    /// Where those numbers head and when, same as the ones above.
    public int NextGravityBoost, NextPushBoost, NextGroundBoost;

    /// What the player carries. Null: nothing is carried and only the fist is used.
    public Hotbar Hotbar;

    /// What the hand is on. Change it and anything drawn up for the old item is forfeit.
    public byte Held;

    /// When the last swing's recovery runs out; before it, another swing falls flat.
    public uint ReadyAt;
    public bool AttackDown;
    public int Drawn;

    /// When the next arrow is back, while arrows are coming back by themselves.
    public uint ReloadAt;

    /// What the body wears.
    public byte Worn;

    /// Extra digging speed, fixed point.
    public int DigBoost;

    /// How much farther the player reaches than the world's own range.
    public int ReachBoost;

    public BodyPhysics OwnPhysics => new BodyPhysics
    {
        Gravity = Fix.One + GravityBoost,
        Push = Fix.One + PushBoost, Ground = Fix.One + GroundBoost,
    };

    /// Item cooldowns, one per item id.
    public Cooldowns Cooldowns;

    /// A requested move, held until it fits or its tick passes.
    public long MoveX, MoveY, MoveZ;
    public uint MoveAtSeq;

    /// When the player last threw a punch.
    public uint LastAttack;

    public ushort Row;

    /// How long the attack button has been held on a weapon that draws, in ticks.
    public int Windup;

    /// Attack speed offset: changing it changes how long a swing takes.
    public int AttackSpeed;

    /// The fist's numbers.
    public ItemDef Fist;

    /// The off-hand item, 0 for nothing.
    public byte OffHand;

    /// Whether the off-hand item is up this tick.
    public bool Guarding;

    /// Whether this body is a rider on an animal right now.
    public RideState Ride;

    /// The dig version in force, the one that takes over and when.
    public int DigVersion, NextDigVersion;
    public uint DigAtSeq;

    public CraftGrid Grid;

    public Equipped Equipped;

    public uint Hash(uint hash)
    {
        if (Equipped is not null) hash = Equipped.Hash(hash);
        hash = Motion.Hash(hash);
        hash = Fix.Hash(hash, Yaw);
        hash = Fix.Hash(hash, Pitch);
        hash = Fix.Hash(hash, Sneaking ? 1 : 0);
        hash = Fix.Hash(hash, MineCell.X); hash = Fix.Hash(hash, MineCell.Y); hash = Fix.Hash(hash, MineCell.Z);
        hash = Fix.Hash(hash, MineTicks);
        hash = Push.Hash(hash);
        hash = Fix.Hash(hash, (int)PushAtSeq);
        hash = Fix.Hash(hash, Slowing ? 1 : 0);
        hash = Fix.Hash(hash, Team);
        hash = Fix.Hash(hash, Out ? 1 : 0);
        hash = Fix.Hash(hash, (int)FrozenUntil);
        hash = Fix.Hash(hash, SpeedBoost);
        hash = Fix.Hash(hash, JumpBoost);
        // Both boosts are hashed only when one is nonzero, with a tag in front so the pair can't
        // be mistaken for neighbouring fields.
        if (RunBoost != 0 || SneakBoost != 0) { hash = Fix.Hash(hash, 0x7501); hash = Fix.Hash(hash, RunBoost); hash = Fix.Hash(hash, SneakBoost); }
        // NumbersAtSeq of 0 means nothing is scheduled, so the pending numbers count only while a
        // change is queued.
        if (NumbersAtSeq != 0)
        {
            hash = Fix.Hash(hash, 0x7502); hash = Fix.Hash(hash, (int)NumbersAtSeq);
            hash = Fix.Hash(hash, NextSpeedBoost); hash = Fix.Hash(hash, NextRunBoost);
            hash = Fix.Hash(hash, NextSneakBoost); hash = Fix.Hash(hash, NextJumpBoost);
            if (NextGravityBoost != 0 || NextPushBoost != 0 || NextGroundBoost != 0)
            { hash = Fix.Hash(hash, 0x8602); hash = Fix.Hash(hash, NextGravityBoost); hash = Fix.Hash(hash, NextPushBoost); hash = Fix.Hash(hash, NextGroundBoost); }
        }
        if (GravityBoost != 0 || PushBoost != 0 || GroundBoost != 0)
        { hash = Fix.Hash(hash, 0x8601); hash = Fix.Hash(hash, GravityBoost); hash = Fix.Hash(hash, PushBoost); hash = Fix.Hash(hash, GroundBoost); }
        hash = Fix.Hash(hash, Held);
        hash = Fix.Hash(hash, (int)ReadyAt);
        hash = Fix.Hash(hash, Drawn);
        hash = Fix.Hash(hash, (int)ReloadAt);
        hash = Fix.Hash(hash, AttackDown ? 1 : 0);
        hash = Fix.Hash(hash, Worn);
        hash = Fix.Hash(hash, DigBoost);
        hash = Cooldowns.Hash(Cooldowns, hash);
        hash = Fix.Hash(hash, (int)MoveAtSeq);
        // The requested spot counts only while a move is pending; Step zeroes it together with
        // MoveAtSeq.
        if (MoveAtSeq != 0) { hash = Fix.Hash(hash, MoveX); hash = Fix.Hash(hash, MoveY); hash = Fix.Hash(hash, MoveZ); }
        if (ReachBoost != 0) hash = Fix.Hash(hash, ReachBoost);
        if (LastAttack != 0) { hash = Fix.Hash(hash, (int)LastAttack); hash = Fix.Hash(hash, Row); }
        // Optional fields are mixed with a distinct high-byte tag so that equal values in
        // different fields don't hash alike.
        if (Windup != 0) hash = Fix.Hash(hash, Windup ^ 0x57000000);
        if (AttackSpeed != 0) hash = Fix.Hash(hash, AttackSpeed ^ 0x53000000);
        if (Fist is not null) hash = FistHash(Fist, hash);
        if (OffHand != 0) hash = Fix.Hash(hash, OffHand ^ 0x4F000000);
        if (Guarding) hash = Fix.Hash(hash, 0x47000001);
        hash = Ride.Hash(hash);
        if (DigVersion != 0 || DigAtSeq != 0) { hash = Fix.Hash(hash, 0x7304); hash = Fix.Hash(hash, DigVersion); hash = Fix.Hash(hash, NextDigVersion); hash = Fix.Hash(hash, (int)DigAtSeq); }
        if (Grid is not null) hash = Grid.Hash(hash);
        // A missing hotbar hashes as -1, which keeps "carries nothing" apart from an empty hotbar.
        return Hotbar is null ? Fix.Hash(hash, -1) : Hotbar.Hash(hash);
    }

    /// The fist's numbers, folded into the hash.
    private static uint FistHash(ItemDef f, uint hash)
    {
        hash = Fix.Hash(hash, f.Reach);
        hash = Fix.Hash(hash, f.CooldownMs);
        hash = Fix.Hash(hash, f.ChargeMs);
        hash = Fix.Hash(hash, f.Auto ? 1 : 0);
        hash = Fix.Hash(hash, f.ComboGapMs);
        hash = Fix.Hash(hash, f.Draws ? f.DrawMs : -1);
        foreach (var step in f.Combo) hash = Fix.Hash(hash, step);
        return Fix.Hash(hash, f.Combo.Length);
    }

    /// Used to verify prediction: has reality reached the state we guessed?
    public bool Same(in PlayerState other)
    {
        // Both sides start from the same seed, so equal hashes are taken to mean equal states.
        uint a = Hash(2166136261), b = other.Hash(2166136261);
        return a == b;
    }

    /// Whether the player is frozen at `seq`.
    public bool FrozenAt(uint seq) => FrozenUntil != 0 && seq < FrozenUntil;
}

/// What a body has put down on each item that holds one down, keyed by item id.
/// Null is a body with nothing down.
public sealed class Cooldowns
{
    /// No more cooldowns than this at once.
    public const int Most = 8;

    private readonly byte[] items;
    private readonly uint[] until;

    private Cooldowns(byte[] items, uint[] until) { this.items = items; this.until = until; }

    public int Count => items.Length;
    public byte Item(int i) => items[i];
    public uint Until(int i) => until[i];

    /// Until what seq this item's cooldown runs — 0 for none.
    public static uint Of(Cooldowns c, byte item)
    {
        if (c == null) return 0;
        for (int i = 0; i < c.items.Length; i++)
            if (c.items[i] == item) return c.until[i];
        return 0;
    }

    /// This item's cooldown ending at `ends`, its old entry dropped. A full list gives up
    /// whichever one expires first to make room.
    public static Cooldowns With(Cooldowns c, byte item, uint ends)
    {
        // With no list, the new entry is the only one.
        int n = c != null ? c.items.Length : 0;
        List<byte> its = new(n + 1);
        List<uint> ends_ = new(n + 1);
        for (int i = 0; i < n; i++)
            if (c!.items[i] != item) { its.Add(c.items[i]); ends_.Add(c.until[i]); }
        // The item's own old entry was already dropped, so a refresh never evicts another item;
        // only a genuinely new item on a full list does.
        if (its.Count >= Most)
        {
            int oldest = 0;
            // Ties keep the earliest entry, so the same inputs always evict the same slot on every
            // copy.
            for (int i = 1; i < ends_.Count; i++) if (ends_[i] < ends_[oldest]) oldest = i;
            its.RemoveAt(oldest); ends_.RemoveAt(oldest);
        }
        its.Add(item); ends_.Add(ends);
        return new Cooldowns(its.ToArray(), ends_.ToArray());
    }

    /// The same cooldowns with every one already past `seq` dropped — null when that left none.
    public static Cooldowns Pruned(Cooldowns c, uint seq)
    {
        if (c == null) return null;
        int n = 0;
        // A cooldown ending exactly at `seq` counts as past.
        for (int i = 0; i < c.items.Length; i++) if (c.until[i] > seq) n++;
        // Nothing expired: the same instance comes back, with no copy made.
        if (n == c.items.Length) return c;
        if (n == 0) return null;
        var its = new byte[n]; var ends = new uint[n];
        for (int i = 0, j = 0; i < c.items.Length; i++)
            if (c.until[i] > seq) { its[j] = c.items[i]; ends[j] = c.until[i]; j++; }
        return new Cooldowns(its, ends);
    }

    /// A cooldown list built from a whole list at once, with null as the empty one.
    public static Cooldowns Of(byte[] items, uint[] until) =>
        items.Length == 0 ? null : new Cooldowns(items, until);

    /// Just the contents, with null hashed the same as empty.
    public static uint Hash(Cooldowns c, uint hash)
    {
        if (c == null) return Fix.Hash(hash, 0);
        hash = Fix.Hash(hash, c.items.Length);
        for (int i = 0; i < c.items.Length; i++)
        { hash = Fix.Hash(hash, c.items[i]); hash = Fix.Hash(hash, (int)c.until[i]); }
        return hash;
    }
}

public static class Player
{
    /// Whether the held item is being drawn this tick: a bow with arrows or food that can be eaten.
    public static bool Drawing(in PlayerState s, in PlayerInput input, Definitions defs)
    {
        if (!input.Use || s.Hotbar == null) return false;
        int slot = input.Slot < Hotbar.Bar ? (int)input.Slot : 0;
        var item = defs.Item(s.Hotbar.Item(slot));
        if (item == null) return false;
        if (item.Kind == ItemKind.Food) return CanEat(s.Hotbar, slot, defs);
        return item.Kind == ItemKind.Bow && ArrowsFor(s.Hotbar, slot, item, defs) > 0;
    }

    public static int DigSpeed(in PlayerState s, Definitions defs, int slot, ushort block) =>
        Tools.DigSpeed(in s, defs, slot, block);

    /// Whether a body fits at this spot.
    public static bool Fits(World w, long x, long y, long z)
    {
        var probe = new MotionState { X = x, Y = y, Z = z };
        return !Motion.Overlaps(w, in probe, w.Defs.Tuning);
    }

    public static EditEvent Step(ref PlayerState s, in PlayerInput input, uint seq, World w, int tickRate)
    {
        var done = default(EditEvent);
        // Scheduled changes land at the start of the tick whose seq reaches them, before anything
        // reads them this tick.
        if (s.DigAtSeq != 0 && seq >= s.DigAtSeq)
        { s.DigVersion = s.NextDigVersion; s.NextDigVersion = 0; s.DigAtSeq = 0; }
        if (s.NumbersAtSeq != 0 && seq >= s.NumbersAtSeq)
        {
            s.SpeedBoost = s.NextSpeedBoost; s.RunBoost = s.NextRunBoost;
            s.SneakBoost = s.NextSneakBoost; s.JumpBoost = s.NextJumpBoost;
            s.GravityBoost = s.NextGravityBoost; s.PushBoost = s.NextPushBoost;
            s.GroundBoost = s.NextGroundBoost;
            s.NumbersAtSeq = 0; s.NextSpeedBoost = s.NextRunBoost = s.NextSneakBoost = s.NextJumpBoost = 0;
            s.NextGravityBoost = s.NextPushBoost = s.NextGroundBoost = 0;
        }
        if (s.MoveAtSeq != 0 && seq >= s.MoveAtSeq)
        {
            // A move that doesn't fit, or one for a player who is out, is dropped, not retried.
            if (!s.Out && Fits(w, s.MoveX, s.MoveY, s.MoveZ))
            {
                // Velocity and other motion are reset; only Phase and JumpWait carry over to the
                // new spot.
                s.Motion = new MotionState { X = s.MoveX, Y = s.MoveY, Z = s.MoveZ,
                                          Phase = s.Motion.Phase, JumpWait = s.Motion.JumpWait };
                var motion = s.Motion;
                // The body counts as grounded only when its Y sits on a whole cell and there's
                // ground below.
                s.Motion.Grounded = s.Motion.TickGrounded = motion.Y % Fix.One == 0 && Motion.GroundBelow(w, in motion, w.Defs.Tuning);
                // Moving abandons any dig in progress.
                s.MineTicks = 0;
                done.Moved = true;
            }
            s.MoveAtSeq = 0; s.MoveX = s.MoveY = s.MoveZ = 0;
        }
        // Cooldowns are pruned even while out, so the list shrinks as seq advances.
        s.Cooldowns = Cooldowns.Pruned(s.Cooldowns, seq);

        // An out player still takes scheduled changes and moves above, but does nothing else.
        if (s.Out) { s.MineTicks = 0; s.Guarding = false; return done; }

        bool frozen = s.FrozenAt(seq);
        // Clears an expired freeze, so FrozenUntil reads 0 again once it's over.
        if (s.FrozenUntil != 0 && !frozen) s.FrozenUntil = 0;
        if (s.ReadyAt != 0 && seq >= s.ReadyAt) s.ReadyAt = 0;
        // A frozen player keeps only the way they face.
        var move = frozen ? new MoveInput { Yaw = input.Move.Yaw } : input.Move;
        if (!frozen) move.Pitch = input.Pitch;
        s.Guarding = !frozen && Guarding(in s, in input, w.Defs);
        bool crushed = false;

        if (s.Ride.Riding)
        {
            // This body is mounted: the ride steps instead of the body's own motion.
            done.Ride = Riding.Step(ref s.Ride, in move, w, tickRate);
            // A Kind outside the animal list leaves the rider's Motion as it was.
            if (s.Ride.Drives && s.Ride.Kind >= 0 && s.Ride.Kind < w.Defs.Animals.Count)
            {
                var kind = w.Defs.Animals[s.Ride.Kind];
                Figure figure = kind.Figure >= 0 && kind.Figure < w.Defs.Figures.Count ? w.Defs.Figures[kind.Figure] : null;
                s.Motion = Riding.RiderAt(in s.Ride.Body, Riding.Coarse(s.Ride.Heading),
                    kind, figure, s.Ride.Seat);
            }

            if (s.PushAtSeq != 0 && seq >= s.PushAtSeq) { s.Push = new Knock(); s.PushAtSeq = 0; }
            s.Slowing = false;
            s.Yaw = input.Move.Yaw; s.Pitch = input.Pitch; s.Sneaking = false;
        }
        else
        {
            var push = s.PushAtSeq != 0 && seq >= s.PushAtSeq ? s.Push : new Knock();
            if (s.Slowing)
            {
                // Sprinting into someone slows the sprinter.
                if (!(s.PushAtSeq != 0 && seq >= s.PushAtSeq)) push = Knock.Adding(0, 0, 0);
                // For example, 0.6 of the sideways scale: a sprinter hitting someone keeps 60% of
                // it.
                push.ScaleAcross = Fix.Mul(push.ScaleAcross, SlowAfterSprintHit);
            }
            int speed = Fix.One + s.SpeedBoost;
            // Sprint always wins over sneak: holding both is just running.
            if (s.RunBoost != 0 && Motion.Sprinting(in move)) speed = Fix.Mul(speed, Fix.One + s.RunBoost);
            else if (s.SneakBoost != 0 && move.Sneak) speed = Fix.Mul(speed, Fix.One + s.SneakBoost);
            var physics = s.OwnPhysics;
            // Drawing or guarding holds the player still.
            bool locked = !frozen && (Drawing(in s, in input, w.Defs) || s.Guarding);
            int bump = Motion.Step(ref s.Motion, in move, w.Defs.Tuning, w, tickRate, speed, Fix.One + s.JumpBoost,
                locked, ref push,
                w.Defs.World.Flying, in physics, input.World);
            // Bits 0–1 of the step result are the bump, bit 2 a bounce, bit 3 a crush.
            done.Bumped = bump & 3; done.Bounced = (bump & 4) != 0;
            crushed = (bump & 8) != 0;
            // Once the push is spent, a push that was due is cleared and the sprint slowdown ends.
            if (!push.Any) { if (s.PushAtSeq != 0 && seq >= s.PushAtSeq) { s.Push = new Knock(); s.PushAtSeq = 0; } s.Slowing = false; }
            s.Yaw = input.Move.Yaw; s.Pitch = input.Pitch; s.Sneaking = move.Sneak;
        }

        var rules = w.Defs.World;
        var feet = new Cell(Fix.Cell(s.Motion.X), Fix.Cell(s.Motion.Y), Fix.Cell(s.Motion.Z));
        // Out by the void, by a kill zone, or by being crushed.
        OutReason? how = rules.VoidKills && feet.Y < rules.VoidY ? OutReason.Void
            : (w.EffectsAt(s.Motion.X, s.Motion.Y, s.Motion.Z) & ZoneEffect.Kill) != 0 ? OutReason.Zone
            : crushed ? OutReason.Crushed : (OutReason?)null;
        if (how is { } reason) { s.Out = true; s.MineTicks = 0; done.Out = reason; return done; }

        // One inventory command, applied before any of the fight or mining below reads the slot.
        if (input.Inv.Move != InvMove.None && s.Hotbar != null && Grids.Moves(s.Grid, in input.Inv))
            Grids.Apply(ref s.Hotbar, ref s.Grid, in input.Inv, w.Defs);
        else if (input.Inv.Move != InvMove.None && s.Hotbar != null)
            s.Hotbar = Inventory.Apply(s.Hotbar, in input.Inv, w.Defs, rules.Drop && !frozen,
                out done.Dropped, out done.DropItem, out done.DropCount, out done.DropState);

        // An out-of-range slot falls back to slot 0.
        int slot = input.Slot < Hotbar.Bar ? (int)input.Slot : 0;

        if (input.Edit == EditKind.Mine && CanBreak(in s, w, input.Target, slot, seq) == EditResult.Ok)
        {
            // The count goes on only while the same cell is targeted; a new cell starts again from
            // 1.
            if (s.MineTicks > 0 && s.MineCell == input.Target) s.MineTicks++;
            else { s.MineCell = input.Target; s.MineTicks = 1; }

            ushort held = w.Get(input.Target);
            ItemDef hand = s.Hotbar != null ? Tools.Working(s.Hotbar, w.Defs, slot) : null;
            // An item that digs an area takes as long as the slowest cell in it and wears
            // once for every cell that wears it.
            var area = hand is { DigsArea: true } ? Tools.AreaCells(in s, w, hand, input.Target) : null;
            int ticks = Tools.BreakTicks(in s, w.Defs, slot, held, tickRate);
            // Entry 0 of the area is the target itself, which is already counted above.
            if (area is not null) for (int k = 1; k < area.Count; k++) ticks = System.Math.Max(ticks, Tools.BreakTicks(in s, w.Defs, slot, w.Get(area[k]), tickRate));
            if (s.MineTicks >= ticks)
            {
                done.Kind = EditKind.Mine; done.Cell = input.Target; s.MineTicks = 0;
                done.Gives = Tools.GivesDrops(w.Defs, s.DigVersion, s.Hotbar != null ? w.Defs.Item(s.Hotbar.Item(slot)) : null,
                    s.Hotbar?.State(slot), held);
                // The held item wears once for the target, when it isn't empty and the block wears
                // tools.
                int broke = s.Hotbar != null && s.Hotbar.Item(slot) != 0 && Tools.Wears(w.Defs, s.DigVersion, held) ? 1 : 0;
                if (area is not null && area.Count > 1)
                {
                    // The target is taken out, so done.Area lists only the extra cells.
                    area.RemoveAt(0); done.Area = area;
                    foreach (var c in area) if (Tools.Wears(w.Defs, s.DigVersion, w.Get(c))) broke++;
                }
                if (broke > 0) done.ToolBroke = Tools.Use(ref s.Hotbar, w.Defs, slot, broke);
            }
        }
        else s.MineTicks = 0;

        if (input.Edit == EditKind.Place && CanPlace(in s, w, input.Target, slot, input.Block, seq, out var placed) == EditResult.Ok)
        {
            done.Kind = EditKind.Place; done.Cell = input.Target; done.Block = placed;
            TakeOne(ref s, slot);
        }

        if (input.Interact && !frozen && Edits.InReach(w, input.InteractAt, in s.Motion, s.ReachBoost))
            done.Interacted = true;

        Fight(ref s, in input, seq, w.Defs, tickRate, frozen, ref done);
        return done;
    }

    /// What the attack and use buttons do this tick, from whatever the player is holding:
    /// a punch, a sword swing, eating, using an item with a cooldown, or drawing a bow.
    static void Fight(ref PlayerState s, in PlayerInput input, uint seq, Definitions defs, int tickRate, bool frozen, ref EditEvent done)
    {
        // An edge trigger: true only on the tick the button goes down.
        bool pressed = input.Attack && !s.AttackDown;
        s.AttackDown = input.Attack;

        byte slot = input.Slot < Hotbar.Bar ? input.Slot : (byte)0;
        if (slot != s.Held)   // a new item in hand: what the old one was doing is over
        {
            s.Held = slot; s.Drawn = 0; s.Windup = 0;
            // Switching items while a combo is remembered sets Row to this marker value.
            if (s.LastAttack != 0) s.Row = 839;
        }
        // Unsigned subtraction handles seq wrapping; the combo is forgotten once the gap passes
        // the remembered window.
        if (s.LastAttack != 0 && seq - s.LastAttack > (uint)Weapons.Remembered(tickRate)) { s.LastAttack = 0; s.Row = 0; }

        var weapon = s.Hotbar != null ? defs.Item(s.Hotbar.Item(slot)) : null;
        // A worn-out item acts as nothing in hand.
        if (weapon is { Uses: > 0 } && ItemState.WornOut(s.Hotbar!.State(slot), weapon)) weapon = null;

        bool sword = weapon is { Kind: ItemKind.Sword };
        // Punching, when the world allows it and nothing else wants the buttons.
        if (!sword && defs.World.Punch
            && !Drawing(in s, in input, defs) && !s.Guarding)
            Melee(ref s, in input, seq, Weapons.FistOf(in s, defs), tickRate, frozen, pressed, ref done);
        else if (!sword) s.Windup = 0;

        if (s.Hotbar == null) { s.Drawn = 0; return; }
        // Reload runs before the held item is read, so an arrow that returns this tick can be shot
        // straight away.
        Reload(ref s, seq, defs, tickRate);

        if (weapon is null || frozen)
        {
            s.Drawn = 0;
            if (frozen) s.Windup = 0;
            return;
        }

        if (sword)
        {
            s.Drawn = 0;
            // Guarding takes the place of attacking.
            if (s.Guarding) { s.Windup = 0; return; }
            Melee(ref s, in input, seq, weapon, tickRate, frozen, pressed, ref done);
            return;
        }

        if (weapon.Kind == ItemKind.Food)
        {
            if (!input.Use || !CanEat(s.Hotbar, slot, defs)) { s.Drawn = 0; return; }
            s.Drawn++;
            if (s.Drawn >= ItemDef.Ticks(weapon.DrawMs, tickRate))
            {
                done.Ate = true; done.Item = weapon.Id;
                s.Hotbar = Inventory.Spend(s.Hotbar, slot, 1);
                s.Drawn = 0;
            }
            return;
        }

        // An item with a use cooldown: one Use press, then the cooldown.
        if (weapon.HasUseCooldown)
        {
            s.Drawn = 0;
            // The cooldown check uses seq strictly below its end, matching Pruned.
            if (!input.Use || !defs.World.InPlay || Cooldowns.Of(s.Cooldowns, weapon.Id) > seq) return;
            if (weapon.Counted && s.Hotbar.Count(slot) <= 0) return;
            if (weapon.Kind == ItemKind.Throw) done.Threw = true; else done.UsedItem = true;
            done.Item = weapon.Id;
            if (weapon.Counted) s.Hotbar = Inventory.Spend(s.Hotbar, slot, 1);
            s.Cooldowns = Cooldowns.With(s.Cooldowns, weapon.Id,
                seq + (uint)Weapons.Ticks(weapon.CooldownMs, tickRate, s.AttackSpeed));
            return;
        }

        if (weapon.Kind != ItemKind.Bow) { s.Drawn = 0; return; }

        int full = Weapons.Ticks(weapon.DrawMs, tickRate, s.AttackSpeed);
        bool armed = ArrowsFor(s.Hotbar, slot, weapon, defs) > 0;
        if (input.Use && armed)
        {
            // A new draw waits out the bow's own shot cooldown first.
            if (s.Drawn == 0 && weapon.ShotCooldownMs > 0 && Cooldowns.Of(s.Cooldowns, weapon.Id) > seq) return;
            if (s.Drawn < full) s.Drawn++;
            // Auto: the arrow fires the moment the charge is full.
            if (weapon.Auto && s.Drawn >= full)
            {
                Shoot(ref s, slot, weapon, defs, seq, tickRate, full, ref done);
            }
        }
        else
        {
            // Released: fires only if something had been drawn long enough.
            if (s.Drawn > 0 && !input.Use && armed && s.Drawn >= System.Math.Max(1, tickRate / 10))
            {
                Shoot(ref s, slot, weapon, defs, seq, tickRate, full, ref done);
            }

            s.Drawn = 0;
        }
    }

    /// A melee strike: a weapon that draws is wound up while the key is down and swung on
    /// release (or when full, if Auto); anything else swings on the press, or while held if Auto.
    static void Melee(ref PlayerState s, in PlayerInput input, uint seq, ItemDef w,
        int tickRate, bool frozen, bool pressed, ref EditEvent done)
    {
        if (frozen) { s.Windup = 0; return; }

        if (w.Draws)
        {
            int full = Weapons.Ticks(w.DrawMs, tickRate, s.AttackSpeed);
            if (input.Attack)
            {
                // Waits while a swing is recovering, unless a wind-up was already under way.
                if (s.Windup == 0 && s.ReadyAt != 0) return;   // nothing held over from the last swing: wait it out
                if (s.Windup < full) s.Windup++;
                if (w.Auto && s.Windup >= full)
                {
                    s.Windup = 0;
                    Strike(ref s, in input, seq, w, Fix.One, tickRate, ref done);
                }
            }
            else if (s.Windup > 0)
            {
                // Released: strikes with the share of the wind-up actually held.
                int share = Weapons.Share(s.Windup, full);
                s.Windup = 0;
                Strike(ref s, in input, seq, w, share, tickRate, ref done);
            }
        }
        else
        {
            s.Windup = 0;
            if ((w.Auto ? input.Attack : pressed) && s.ReadyAt == 0) Strike(ref s, in input, seq, w, Fix.One, tickRate, ref done);
        }
    }

    /// One strike, whatever swung it.
    static void Strike(ref PlayerState s, in PlayerInput input, uint seq, ItemDef w, int share,
        int tickRate, ref EditEvent done)
    {
        done.Swung = true;
        done.Strength = Weapons.Attacked(ref s, w, seq, tickRate, share);
        done.Row = s.Row;
        // A sprinting hit on a target slows the striker.
        if (input.Attack && input.Met && Motion.Sprinting(in input.Move)) s.Slowing = true;
        s.ReadyAt = seq + (uint)Weapons.Ticks(w.CooldownMs, tickRate, s.AttackSpeed);
    }

    private static void Shoot(ref PlayerState s, int slot, ItemDef bow, Definitions defs,
        uint seq, int tickRate, int full, ref EditEvent done)
    {
        // The power is the drawn fraction in fixed point: 15 of 20 ticks gives 0.75 × Fix.One.
        done.Shot = true; done.Power = (int)((long)s.Drawn * Fix.One / full);
        done.Strength = Weapons.Attacked(ref s, bow, seq, tickRate, Fix.One);
        done.Row = s.Row;
        done.Item = bow.Id;
        UseArrow(ref s, slot, bow, defs, seq, tickRate);
        if (bow.Uses > 0 && s.Hotbar != null) done.ToolBroke |= Tools.Use(ref s.Hotbar, defs, slot, 1);
        if (bow.ShotCooldownMs > 0)
            s.Cooldowns = Cooldowns.With(s.Cooldowns, bow.Id, seq + (uint)Weapons.Ticks(bow.ShotCooldownMs, tickRate, s.AttackSpeed));
        s.Drawn = 0;
    }

    /// Arrows on hand for `bow` — its own ammo item's total anywhere in the hotbar when it
    /// has one, or the held bow's own slot count when it has none.
    public static int ArrowsFor(Hotbar h, int slot, ItemDef bow, Definitions defs)
    {
        if (h == null || bow is not { Kind: ItemKind.Bow }) return 0;
        return bow.Ammo == 0 ? h.Count(slot) : h.Total(bow.Ammo);
    }

    /// The arrow a shot spends: one off the bow's own slot count (with its reload queued if
    /// it has one), or one of its ammo item from the first slot holding any.
    private static void UseArrow(ref PlayerState s, int slot, ItemDef bow, Definitions defs, uint seq, int tickRate)
    {
        if (bow.Ammo == 0)
        {
            // A bow without ammo keeps its own arrows as the slot count.
            s.Hotbar = s.Hotbar.With(slot, bow.Id, s.Hotbar.Count(slot) - 1);
            // The reload timer isn't restarted if it's already running.
            if (bow.ArrowBackMs > 0 && s.ReloadAt == 0) s.ReloadAt = seq + (uint)ItemDef.Ticks(bow.ArrowBackMs, tickRate);
            return;
        }
        for (int i = 0; i < s.Hotbar.Size; i++)
            if (s.Hotbar.Item(i) == bow.Ammo && s.Hotbar.Count(i) > 0)
            { s.Hotbar = Inventory.Spend(s.Hotbar, i, 1); break; }
    }

    /// Arrows coming back by themselves: the first self-loading bow short of full gets one
    /// back each time its reload runs out.
    private static void Reload(ref PlayerState s, uint seq, Definitions defs, int tickRate)
    {
        // Only the first bow that is short of arrows is served; the rest wait their turn.
        for (int i = 0; i < Hotbar.Bar; i++)
        {
            var bow = defs.Item(s.Hotbar.Item(i));
            if (bow == null || bow.Kind != ItemKind.Bow || bow.Ammo != 0 || bow.ArrowBackMs <= 0 || s.Hotbar.Count(i) >= bow.Count) continue;
            // The first time a bow is found short, the timer starts and no arrow comes back yet.
            if (s.ReloadAt == 0) { s.ReloadAt = seq + (uint)ItemDef.Ticks(bow.ArrowBackMs, tickRate); return; }
            if (seq >= s.ReloadAt)
            {
                s.Hotbar = s.Hotbar.With(i, bow.Id, s.Hotbar.Count(i) + 1);
                s.ReloadAt = s.Hotbar.Count(i) < bow.Count ? seq + (uint)ItemDef.Ticks(bow.ArrowBackMs, tickRate) : 0;
            }
            return;
        }
        // No bow needs arrows, so no reload is pending.
        s.ReloadAt = 0;
    }

    /// Whether eating is possible: the world has health, is in play, and something is held.
    public static bool CanEat(Hotbar h, int slot, Definitions defs)
    {
        return defs.World.Health > 0 && defs.World.InPlay
            && h != null && h.Count(slot) > 0;
    }

    /// Whether the off-hand shield is up this tick: Use is down and the held item doesn't
    /// want the Use key itself.
    public static bool Guarding(in PlayerState s, in PlayerInput input, Definitions defs)
    {
        if (!input.Use || s.OffHand == 0) return false;
        if (defs.Item(s.OffHand) is not { Kind: ItemKind.Shield }) return false;
        // With no hotbar, nothing competes for the Use key.
        if (s.Hotbar == null) return true;
        int slot = input.Slot < Hotbar.Bar ? (int)input.Slot : 0;
        var hand = defs.Item(s.Hotbar.Item(slot));
        return hand is null || !UsesTheUseKey(hand.Kind);
    }

    /// Which kinds of held item the Use key does anything for.
    public static bool UsesTheUseKey(ItemKind kind) => kind switch
    {
        ItemKind.Block or ItemKind.Bow or ItemKind.Food or ItemKind.Throw => true,
        _ => kind == ItemKind.Use
    };

    public static EditResult CanPlace(in PlayerState s, World w, Cell c, int slot, ushort block, uint seq, out ushort placed)
    {
        placed = 0;
        if (s.Out || s.FrozenAt(seq)) return EditResult.NotNow;
        if (!w.Defs.World.Building) return EditResult.NoBuilding;
        // With no hotbar the requested block is used directly; with one, the held block item
        // decides it.
        ushort b = block;
        if (s.Hotbar != null)
        {
            var item = w.Defs.Item(s.Hotbar.Item(slot));
            if (item == null || item.Kind != ItemKind.Block) return EditResult.NotABlock;
            if (s.Hotbar.Count(slot) <= 0) return EditResult.NoneLeft;
            b = item.Block;
        }
        if (b == 0 || b >= w.Defs.Blocks.Count || !w.Defs.Block(b).Placeable) return EditResult.NotABlock;
        var result = Edits.CanPlace(w, c, b, in s.Motion, s.Team, s.ReachBoost);
        if (result == EditResult.Ok) placed = b;
        return result;
    }

    public static EditResult CanBreak(in PlayerState s, World w, Cell c, int slot, uint seq)
    {
        if (s.Out || s.FrozenAt(seq)) return EditResult.NotNow;
        if (!w.Defs.World.Building) return EditResult.NoBuilding;
        var result = Edits.CanBreak(w, c, in s.Motion, s.Team, s.ReachBoost);
        if (result != EditResult.Ok) return result;
        // Plants can be broken without a tool.
        if (s.Hotbar != null && w.Defs.ToolsNeeded && !w.Plant(c))
        {
            var tool = Tools.Working(s.Hotbar, w.Defs, slot);
            if (tool == null || !Tools.Breaks(w.Defs, s.DigVersion, tool, w.Get(c))) return EditResult.NeedsTool;
        }
        return EditResult.Ok;
    }

    public static void TakeOne(ref PlayerState s, int slot)
    {
        // Slots outside 0–8 are ignored.
        if (s.Hotbar == null || slot < 0 || slot >= Hotbar.Bar) return;
        s.Hotbar = Inventory.Spend(s.Hotbar, slot, 1);
    }

    public static readonly int SlowAfterSprintHit = Fix.From(0.6);
}
