using System;
using System.Collections.Generic;
using System.Linq;
using Vellevan.Api;
using Vellevan.Core;
using Vellevan.Net;
using LiteNetLib;
using LiteNetLib.Utils;

namespace Vellevan.Server;

public sealed partial class Room : IMatch, IToolsMatch, ISiteMatch, IHoldingMatch, IWordsMatch, IChestMatch, IEquipMatch, IAtlasMatch, IShootingMatch, IScreensMatch, IBreathMatch
{
    // How stats reach everyone else: each relayed position says in which set of stat numbers
    // it was made, and the numbers travel only with the stats.

    // Stat changes for a connected player land at a later sequence instead of right away, so
    // every machine walks the same path with the same numbers.
    private void ApplyStats(Session s, bool now = false)
    {
        var held = Find(s.Carried);
        var slows = held != null && held.State.Kind >= 0 ? Defs.Things[held.State.Kind].Slows : Fix.One;
        var norm = StatOf(s, Stat.Speed);
        var speed = norm * StatOf(s, Stat.Walk);
        var run = norm * StatOf(s, Stat.Run);
        var sneak = norm * StatOf(s, Stat.Sneak);
        // The ground speed is scaled by what the carried thing slows by; every value here is a
        // boost, the stat minus one. For example, speed 1 with Slows 0.5 gives a boost of -0.5.
        var speedBoost = Fix.Mul(Fix.From(speed), slows) - Fix.One;
        // Run and sneak are kept relative to the ground speed, and are 0 when the ground speed is
        // not positive, which keeps the division away from zero.
        var runBoost = speed > 0 ? Fix.From(run / speed) - Fix.One : 0;
        var sneakBoost = speed > 0 ? Fix.From(sneak / speed) - Fix.One : 0;
        var jump = Fix.From(StatOf(s, Stat.Jump)) - Fix.One;
        var physics = new BodyPhysics
        {
            Gravity = Fix.From(StatOf(s, Stat.Gravity)),
            Push = Fix.From(StatOf(s, Stat.Push)),
            Ground = Fix.From(StatOf(s, Stat.Ground)),
        };
        Moving(s, speedBoost, runBoost, sneakBoost, jump, in physics, now);
        s.State.DigBoost = Fix.From(StatOf(s, Stat.Dig)) - Fix.One;
        s.State.ReachBoost = Fix.From(StatOf(s, Stat.Reach)) - Fix.One;
    }

    private void Moving(Session s, int speed, int run, int sneak, int jump,
        in BodyPhysics physics, bool now)
    {
        var st = s.State;
        // A nonzero NumbersAtSeq means a change is already waiting to land, so the new numbers are
        // compared with the pending ones, not with those in force.
        var agreed = st.NumbersAtSeq != 0;
        // The physics numbers arrive as plain values and are stored as boosts, so 1 is no change.
        var gravity = physics.Gravity - Fix.One;
        var push = physics.Push - Fix.One;
        var ground = physics.Ground - Fix.One;
        var current = agreed
            ? st.NextSpeedBoost == speed && st.NextRunBoost == run && st.NextSneakBoost == sneak
              && st.NextJumpBoost == jump && st.NextGravityBoost == gravity && st.NextPushBoost == push
              && st.NextGroundBoost == ground
            : st.SpeedBoost == speed && st.RunBoost == run && st.SneakBoost == sneak
              && st.JumpBoost == jump && st.GravityBoost == gravity && st.PushBoost == push
              && st.GroundBoost == ground;
        if (current) return;
        // A player with no peer, or a forced change, takes the numbers at once and clears any
        // pending set, so nothing stale lands later.
        if (now || s.Peer == null)
        {
            s.State.SpeedBoost = speed;
            s.State.RunBoost = run;
            s.State.SneakBoost = sneak;
            s.State.JumpBoost = jump;
            s.State.GravityBoost = gravity;
            s.State.PushBoost = push;
            s.State.GroundBoost = ground;
            s.State.NumbersAtSeq = 0;
            s.State.NextSpeedBoost = s.State.NextRunBoost = s.State.NextSneakBoost =
                s.State.NextJumpBoost = 0;
            s.State.NextGravityBoost = s.State.NextPushBoost = s.State.NextGroundBoost = 0;
        }
        else
        {
            s.State.NextSpeedBoost = speed;
            s.State.NextRunBoost = run;
            s.State.NextSneakBoost = sneak;
            s.State.NextJumpBoost = jump;
            s.State.NextGravityBoost = gravity;
            s.State.NextPushBoost = push;
            s.State.NextGroundBoost = ground;
            // The sequence is only pushed forward when no change is pending or the pending one is
            // already due; a second change before that sequence just overwrites the Next values
            // and keeps the earlier landing point, so peers never see the numbers jump backwards.
            if (!agreed || s.State.NumbersAtSeq <= s.LastSeq)
                s.State.NumbersAtSeq = s.LastSeq + (uint)Lead(s);
        }
    }

    // What leaving the match does to an item: its own rule where it declares one, otherwise
    // the world's.
    private ItemOnOut RuleFor(ItemDef item)
    {
        // Only Default defers to the world; any world rule other than Lose or Drop means keeping
        // the item.
        if (item.OnOut != ItemOnOut.AsRules) return item.OnOut;
        return Defs.World.OnOut switch
        {
            OnOut.Lose => ItemOnOut.Lose,
            OnOut.Drop => ItemOnOut.Drop,
            _ => ItemOnOut.Keep,
        };
    }

    private void ItemsOnOut(Session s)
    {
        var h = s.State.Hotbar;
        if (h == null) return;
        // Whatever is held on the cursor is put away first.
        if (h.CursorItem != 0)
        {
            var put = new InvAction(InvMove.PutBack, 0, 0);
            var moved = false;
            byte movedItem = 0;
            var movedCount = 0;
            // The cursor stack is put back into the hotbar before the slots are walked, so it
            // follows the same rules as the slot it lands in.
            h = Inventory.Apply(h, ref put, Defs, false, out moved, out movedItem, out movedCount);
        }
        // Each slot follows its item's rule; a stack left in the world keeps its own state.
        var drops = new List<(byte, int, ItemState)>();
        for (var i = 0; i < h.Size; i++)
        {
            var id = h.Item(i);
            var def = Defs.Item(id);
            if (def == null) continue;
            switch (RuleFor(def))
            {
                // Lose empties the slot and leaves nothing in the world; only Drop makes a lying
                // stack.
                case ItemOnOut.Lose:
                    h = h.With(i, 0, 0);
                    break;
                case ItemOnOut.Drop:
                    // Only a slot that really holds something becomes a drop; the slot is emptied
                    // either way.
                    if (Inventory.Holds(h, i, Defs))
                        drops.Add((id, h.Count(i), h.State(i)));
                    h = h.With(i, 0, 0);
                    break;
                case ItemOnOut.Lower:
                    var next = Defs.Item(def.LowerTo);
                    // A downgrade with no lower item empties the slot; a counted lower item gets
                    // its full count, any other a count of 1.
                    h = next == null ? h.With(i, 0, 0) : h.With(i, next.Id,
                        next.Counted ? next.Count : 1);
                    break;
            }
        }
        s.State.Hotbar = h;
        var worn = Worn(s);
        if (worn != null)
        {
            switch (RuleFor(worn))
            {
                case ItemOnOut.Lose:
                    s.State.Worn = 0;
                    break;
                case ItemOnOut.Drop:
                    drops.Add((worn.Id, 1, null));
                    s.State.Worn = 0;
                    break;
                case ItemOnOut.Lower:
                    // A worn piece only downgrades into armour, and the off hand only into a
                    // shield; anything else leaves the place empty.
                    s.State.Worn = (byte)(Defs.Item(worn.LowerTo) is { Kind: ItemKind.Armour }
                        ? worn.LowerTo : 0);
                    break;
            }
        }
        EquippedOnOut(s, (id, count, state) => drops.Add((id, count, state)));
        var shield = OffHandOf(s);
        if (shield != null)
        {
            switch (RuleFor(shield))
            {
                case ItemOnOut.Lose:
                    s.State.OffHand = 0;
                    break;
                case ItemOnOut.Drop:
                    drops.Add((shield.Id, 1, null));
                    s.State.OffHand = 0;
                    break;
                case ItemOnOut.Lower:
                    s.State.OffHand = (byte)(Defs.Item(shield.LowerTo) is { Kind: ItemKind.Shield }
                        ? shield.LowerTo : 0);
                    break;
            }
        }
        if (drops.Count == 0) return;
        var m = s.State.Motion;
        // The things land on the ground below where the player stood; at or below the void
        // line they are lost.
        if (!Ground(m.X, m.Y + Fix.One / 2, m.Z, out var surface) || m.Y <= Fix.Of(Defs.World.VoidY))
        {
            Say(s.Name + "'s things were lost in the void");
            return;
        }
        foreach (var (id, count, state) in drops)
        {
            // When too many things lie about, the first one that would vanish anyway makes room.
            if (Lying() >= MostThingsLying)
            {
                var settled = things.Find(t => t.GoesAt != 0 && !t.State.Carried);
                if (settled == null) break;
                Remove(settled);
            }
            var t = NewThing(-1, id, count, m.X, surface, m.Z);
            // Dropped things cannot be picked up for 1.5 seconds; at 20 ticks a second that is 30
            // ticks.
            t.TakeableAt = Tick + (uint)Math.Round(1.5 * TickRate);
            t.GoesAt = Tick + (uint)Math.Round(DroppedLasts * TickRate);
            // The dropped stack keeps its state.
            t.Own = state;
            Say(s.Name + " left " + Defs.Item(id)?.Name + " x" + count + " where they went out");
        }
    }

    private bool Has(Hotbar h, byte item)
    {
        for (var i = 0; i < h.Size; i++)
        {
            var id = h.Item(i);
            // The downgrade chain is followed at most 16 steps, so a loop of LowerTo items cannot
            // hang the search; an item counts as held when any form it would downgrade to is held.
            for (var n = 0; id != 0 && n < 16; n++)
            {
                if (id == item) return true;
                var def = Defs.Item(id);
                id = def != null && def.OnOut == ItemOnOut.Lower ? def.LowerTo : (byte)0;
            }
        }

        return false;
    }

    // Fills a player up from one of the mode's kits. A thing to wear is put on when it is
    // better than what is worn; anything else goes into the hotbar.
    public void Refill(Session s, string kit)
    {
        // Called only for its check; it is expected to throw for a player who has left.
        _ = HotbarOf(s); // a player who has left cannot be refilled
        if (kit == null || !Defs.Kits.TryGetValue(kit, out var contents))
            throw new ArgumentException("there is no kit '" + kit + "'");
        foreach (var id in contents)
        {
            var def = Defs.Item(id);
            if (def == null) continue;
            if (Wears(def))
            {
                if (Better(s, def)) PutOn(s, def);
                continue;
            }
            var h = s.State.Hotbar;
            if (Has(h, id))
            {
                // A stacking thing already carried is topped up to the kit's count.
                if (!def.Counted) continue;
                // A counted thing that does not stack gets a fresh add of the kit's count, as a
                // new stack.
                if (!Inventory.Stacks(def))
                {
                    s.State.Hotbar = Inventory.Add(h, id, def.Count, Defs, true, out _);
                    continue;
                }
                var held = h.Total(id);
                // Stacking things are only topped up to the kit's count, never cut down; holding 3
                // of a kit's 10 adds 7.
                if (held < def.Count)
                    s.State.Hotbar = Inventory.Add(h, id, def.Count - held, Defs, false,
                        out _);
                continue;
            }
            s.State.Hotbar = Inventory.Add(h, id, def.Counted ? def.Count : 1, Defs, true, out _);
        }
    }

    // Ate and used: what using an item does beyond this is the mode's to decide. An item
    // the mode does not declare has nothing done at all.
    private void UsedItem(Session s, byte id)
    {
        var def = Defs.Item(id);
        if (def == null || Phase != MatchPhase.Playing) return;
        Say(s.Name + " used " + def.Name);
        // Mod code runs through Raise, so whatever it does on failure is handled there, not here.
        Raise("use item", () => Mod.UsedItem(this, s, def));
    }

    private void Ate(Session s, byte id)
    {
        var def = Defs.Item(id);
        // Eating does nothing in a match without health or for a player who is out; healing stops
        // at MostHealth.
        if (def == null || !HasHealth || s.State.Out) return;
        if (def.Heal > 0) s.Health = Math.Min(s.MostHealth, s.Health + def.Heal);
        Say(s.Name + " ate " + def.Name);
    }

    // What a player wears on the off hand, if it is a shield the mode declares.
    private ItemDef OffHandOf(Session s)
    {
        var def = s.State.OffHand == 0 ? null : Defs.Item(s.State.OffHand);
        return def is { Kind: ItemKind.Shield } ? def : null;
    }

    // Whether a thing is one that is worn at all: armour or a shield.
    private static bool Wears(ItemDef def) =>
        def != null && (def.Kind == ItemKind.Armour || def.Kind == ItemKind.Shield);

    // A thing goes on where it belongs: a shield on the off hand, an armour piece in the
    // equipment box the mode declares for it.
    private void PutOn(Session s, ItemDef def)
    {
        if (def.Kind == ItemKind.Shield) { s.State.OffHand = def.Id; return; }
        var slot = Equipment.BoxFor(ref s.State, Defs, def);
        Equipment.Put(ref s.State, Defs, slot, def.Id);
    }

    // Only a shield that blocks a bigger share is put on in place of the one worn now.
    private bool BetterShield(Session s, ItemDef shield)
    {
        var on = OffHandOf(s);
        return on == null || shield.BlockShare > on.BlockShare;
    }

    public void SetOffHand(IMatchPlayer player, ItemDef shield)
    {
        if (player is not Session s || !sessions.Contains(s))
            throw new ArgumentException("that player is not in the match");
        if (shield == null) { s.State.OffHand = 0; return; }
        // The shield must be the very instance the match declares under that id, not an equal
        // copy.
        if (!ReferenceEquals(Defs.Item(shield.Id), shield) || shield.Kind != ItemKind.Shield)
            throw new ArgumentException(shield.Name + " is not a shield: declare it with kind = \"shield\"");
        s.State.OffHand = shield.Id;
    }

    public ItemDef OffHand(IMatchPlayer player) => player is Session s ? OffHandOf(s) : null;

    public bool Guarding(IMatchPlayer player) =>
        player is Session s && !s.State.Out && s.State.Guarding && OffHandOf(s) != null;

    // Whether a blow from a direction stops against the target's shield: the target guards
    // with a shield and faces where the blow comes from.
    private bool Blocks(Session target, long fromX, long fromZ) =>
        !target.State.Out && target.State.Guarding && OffHandOf(target) != null &&
            Holding.FromFront(target.State.Yaw, fromX, fromZ);

    // The knock that gets through a shield: a small share of what would otherwise have
    // gone into the target.
    private static Knock ShieldShove(in Knock k)
    {
        if (!k.Any) return k;
        // Only the sideways push gets through a shield, scaled by 0.2; the upward part is
        // dropped.
        return Knock.Adding((int)(k.AddX * 0.2), 0, (int)(k.AddZ * 0.2));
    }

    // An arrow that lands on a shield is stopped there and does no harm; a thrown thing
    // lands where it was stopped.
    private bool StoppedByShield(Arrow a, Session met, in Flight from, double at)
    {
        // The blow comes from the direction opposite to the flight, which is why the velocity is
        // negated.
        if (!Blocks(met, -from.VX, -from.VZ)) return false;
        End(a, ArrowEnd.Player, met);
        // Hurts is raised even though the blocked arrow records an Amount of 0.
        met.Hurts++;
        BlowFrom(met, -from.VX, -from.VZ,
            Weapons.Eighths((int)((long)a.Power * a.Strength >> Fix.Shift)), critical: false, blocked: true);
        Struck?.Invoke(new Strike
        {
            By = a.Shooter, Target = met, Seq = a.Seq, Tick = Tick, Arrow = true, Amount = 0,
            Blocked = true, ShotBy = a.ByAnimal,
        });
        Say(met.Name + "'s shield stopped a " + a.Bow.Name);
        if (a.Bow.Kind == ItemKind.Throw) Landed(a, null, at);
        return true;
    }

    // The knock a victim takes: the angle it came from, how hard, and whether it was a crit
    // or blocked.
    private void BlowFrom(Session target, long fromX, long fromZ, int eighths, bool critical,
        bool blocked)
    {
        target.Blows++;
        target.BlowAt = Tick;
        target.BlowStrength = eighths;
        target.BlowFrom = WeaponsCodec.Way(fromX, fromZ);
        target.BlowCritical = critical;
        target.BlowBlocked = blocked;
    }

    // The health bar a player shows: 0 shows none, otherwise one past the player's share of
    // health.
    private int HealthBarOf(Session s) =>
        !Defs.World.HealthBars || !HasHealth || s.State.Out ? 0
            : Holding.HealthShare(s.Health, s.MostHealth) + 1;

    // The health bar an animal shows, the way a player's is: 0 shows none.
    public byte AnimalHealthBar(Animal a) => (byte)(Defs.World.HealthBars && a.Def.Health > 0
        ? Holding.HealthShare(a.Health, a.Def.Health) + 1 : 0);

    // A change of an animal's health is recorded when its bar is shown.
    private void HealthShown(Animal a)
    {
        if (!a.Gone && Defs.World.HealthBars && a.Def.Health > 0) RecordChange(a);
    }

    // What an animal swings with: a melee weapon or bow in its right hand, else in its left.
    private ItemDef AnimalWeapon(Animal a)
    {
        var right = Defs.Item(a.Right);
        if (right is { Kind: ItemKind.Sword or ItemKind.Bow }) return right;
        var left = Defs.Item(a.Left);
        return left is { Kind: ItemKind.Sword or ItemKind.Bow } ? left : null;
    }

    private void AnimalAttacks(Animal a)
    {
        var def = AnimalWeapon(a);
        if (def == null) return;
        var combot = (uint)ItemDef.Ticks(def.ComboGapMs, TickRate);
        // A swing within the combo gap moves on to the next attack in the row; the row wraps at
        // 840, and a slower swing starts again at 0.
        a.AttackRow = a.AttackedAt != 0 && Tick - a.AttackedAt <= combot
            ? (a.AttackRow + 1) % 840 : 0;
        // AttackedAt never stays 0, because 0 means the animal has never attacked.
        a.AttackedAt = Math.Max(1U, Tick);
        // The current attack of the weapon's grip, like the player's own swing.
        a.Attack = (byte)(def.Grip?.AttackIndex(a.AttackRow) ?? 0);
        // The attack counter wraps within three bits, 0 to 7.
        a.Attacks = (byte)(a.Attacks + 1 & 7);
        // A drawn bow is let go once the swing is out.
        a.DrawnAt = 0;
        RecordChange(a);
    }

    private double AnimalBlow(Animal a, Session s, double harm, out bool blocked, bool critical = false)
    {
        var def = AnimalWeapon(a);
        if (def != null)
        {
            // An animal with a weapon turns to where its stroke comes down.
            FaceTowards(a, s);
            AnimalAttacks(a);
        }
        var mine = s.State.Motion;
        var fromX = a.Motion.X - mine.X;
        var fromZ = a.Motion.Z - mine.Z;
        blocked = Blocks(s, fromX, fromZ);
        // A blocked blow loses the shield's BlockShare of the harm; a share of 0.75 turns 8 harm
        // into 2.
        if (blocked) harm *= 1 - OffHandOf(s).BlockShare;
        // A bare-handed blow that is neither blocked nor critical says nothing more.
        if (def == null && !blocked && !critical) return harm;
        BlowFrom(s, fromX, fromZ, 8, critical, blocked);
        // A blow fully soaked by the shield still counts as a hurt.
        if (blocked && harm <= 0) s.Hurts++;
        return harm;
    }

    private ItemDef DrawnBow(Animal a, ItemDef item)
    {
        if (item is not { Kind: ItemKind.Bow }) return null;
        // A bow counts only when it is the weapon the animal swings with.
        var def = AnimalWeapon(a);
        return def is { Kind: ItemKind.Bow } ? item : null;
    }

    private void Draw(Animal a, uint from)
    {
        if (a.DrawnAt == from) return;
        a.DrawnAt = from;
        RecordChange(a);
    }

    // Turns an animal towards a player.
    private void FaceTowards(Animal a, Session s)
    {
        var m = s.State.Motion;
        var dx = m.X - a.Motion.X;
        var dz = m.Z - a.Motion.Z;
        // With no distance between them there is no heading, so the yaw is left as it was.
        if (dx == 0 && dz == 0) return;
        a.Yaw = Fauna.Heading(dx, dz);
    }

    // What an animal holds in its hands, as the mode says; a change is recorded.
    public void Hold(IMatchAnimal animal, ItemDef right, ItemDef left)
    {
        if (animal is not Animal a) throw new ArgumentException("that is not an animal of this match");
        CheckAnimal(a);
        foreach (var item in new[] { right, left })
        {
            if (item != null && !ReferenceEquals(Defs.Item(item.Id), item))
                throw new ArgumentException(item.Name + " is not one of the match's items");
        }
        // Holding anything needs a body that has hands.
        var fig = a.Def.Figure >= 0 && a.Def.Figure < Defs.Figures.Count
            ? Defs.Figures[a.Def.Figure] : null;
        // Holding anything needs at least one hand on the figure; emptying both hands needs none.
        if ((right != null || left != null) && (fig?.RightHand == null && fig?.LeftHand == null))
            throw new InvalidOperationException("a " + a.Def.Name + "'s body has no hands to hold anything");
        var r = right != null ? right.Id : (byte)0;
        var l = left != null ? left.Id : (byte)0;
        // Setting the same hands again records nothing and keeps any drawn bow.
        if (a.Right == r && a.Left == l) return;
        a.Right = r;
        a.Left = l;
        // A bow drawn in the old hands is let go.
        a.DrawnAt = 0;
        RecordChange(a);
    }

    // What an animal holds in either hand: 0 is nothing.
    public ItemDef Held(IMatchAnimal animal, bool left)
    {
        if (animal is not Animal a || a.Gone) return null;
        return Defs.Item(left ? a.Left : a.Right);
    }

    // Checks that a mode using shields, held things, hands or health bars declares what
    // they hold and asks for the content level they need.
    private void CheckHolding()
    {
        var any = Defs.World.HealthBars
            || Defs.Items.Exists(i => i.Kind == ItemKind.Shield)
            || World.Keepers.Exists(k => k.Holds != 0)
            || Defs.Figures.Exists(f => !f.Person && (f.RightHand != null || f.LeftHand != null));
        foreach (var def in Defs.Animals)
        {
            if (def.HoldsRight == 0 && def.HoldsLeft == 0) continue;
            any = true;
            foreach (var hold in new[] { def.HoldsRight, def.HoldsLeft })
            {
                if (hold != 0 && Defs.Item(hold) == null)
                    throw new InvalidOperationException(Info.Id +
                        ": the animal '" + def.Name + "' holds an item the mode does not declare");
            }
            var fig = def.Figure >= 0 && def.Figure < Defs.Figures.Count ? Defs.Figures[def.Figure] : null;
            if (fig == null || (fig.RightHand == null && fig.LeftHand == null))
                throw new InvalidOperationException(Info.Id +
                    ": the animal '" + def.Name + "' holds things, and its body has no hands");
        }

        foreach (var keeper in World.Keepers)
        {
            if (keeper.Holds != 0 && Defs.Item(keeper.Holds) == null)
                throw new InvalidOperationException(Info.Id + ": the keeper '" + keeper.Name +
                    "' holds an item the mode does not declare");
        }
        // The content level check comes last, after the item and hand checks, so a broken mode
        // fails on its first real fault.
        if (any && Info.ContentLevel < Holding.ContentLevel)
            throw new InvalidOperationException(Info.Id + ": a mode with shields, things held by " +
                "animals or keepers, hands of its own or health bars needs content level 42, and says " +
                Info.ContentLevel);
    }

    // Switches a player's own light and marks the roster for sending.
    public void SwitchLight(Session s, bool on)
    {
        if (s.LightOff == !on) return;
        s.LightOff = !on;
        rosterDirty = true;
    }

    // The light a player carries of their own.
    public void SetOwnLight(Session s, MovingLight light)
    {
        // A light equal to the current one changes nothing and does not mark the roster.
        if (s.OwnLight == null ? light == null : light != null && s.OwnLight.Same(light)) return;
        // Its own copy: two players must not share one.
        s.OwnLight = light?.Copy();
        rosterDirty = true;
    }

    // Gives an animal a fresh memory from its kind's rules; what it remembered before is
    // carried over where the new memory takes it.
    private void StartMemory(Animal a)
    {
        var was = a.Memory;
        a.Memory = a.Def.Remembers != null ? new Memory(a.Def.Remembers) : null;
        // Only values the new memory accepts through Take carry over from the old memory.
        if (was != null && a.Memory != null)
            foreach (var (name, val) in was.All())
                a.Memory.Take(name, val, Mod.LevelWords);
    }

    // An animal's meters by name and what its memory holds, to be put back later.
    private static void MindsOf(Animal a, List<(string, int)> meters,
        List<(string, MemoryValue)> memory)
    {
        var rules = a.Def.Meters;
        if (rules != null && a.Meter != null)
            for (var i = 0; i < rules.Count && i < a.Meter.Length; i++)
                meters.Add((rules[i].Name, a.Meter[i]));
        if (a.Memory != null) memory.AddRange(a.Memory.All());
    }

    private void PutMindsBack(Animal a, List<(string, int)> meters,
        List<(string, MemoryValue)> memory)
    {
        var rules = a.Def.Meters;
        // Meters the kind no longer has are left out.
        if (rules != null && a.Meter != null && meters.Count > 0)
        {
            var was = new int[rules.Count];
            // This starts from the current values, so meters not named in the list keep what they
            // hold.
            Array.Copy(a.Meter, was, rules.Count);
            foreach (var (name, value) in meters)
            {
                var i = rules.FindIndex(m => m.Name == name);
                if (i >= 0) was[i] = value;
            }
            // Names the kind no longer has are skipped, and the result passes back through
            // Meters.Of for the kind's rules.
            a.Meter = Meters.Of(rules, a.TunedMeters, was);
        }
        if (a.Memory != null)
            foreach (var (name, val) in memory) a.Memory.Take(name, val, Mod.LevelWords);
    }

    // Puts back and packs up an animal's meters and memory for the mode.
    public void UnpackMinds(IMatchAnimal animal, List<(string, int)> meters,
        List<(string, MemoryValue)> memory)
    {
        if (animal is Animal a && !a.Gone) PutMindsBack(a, meters, memory);
    }

    public void PackMinds(IMatchAnimal animal, List<(string, int)> meters,
        List<(string, MemoryValue)> memory)
    {
        if (animal is Animal a && !a.Gone) MindsOf(a, meters, memory);
    }

    // An animal's meter by its name, or -1 where it has none.
    private static int MeterIndex(Animal a, string name)
    {
        var rules = a.Def.Meters;
        if (rules == null || a.Meter == null) return -1;
        for (var i = 0; i < rules.Count; i++) if (rules[i].Name == name) return i;
        return -1;
    }

    private int MeterAt(Animal a, string name)
    {
        CheckAnimal(a);
        var i = MeterIndex(a, name);
        if (i < 0) throw new ArgumentException("a " + a.Def.Name + " has no meter \"" + name + "\"");
        return i;
    }

    // What a meter holds, in the rule's units; it keeps thousandths of them.
    public double MeterOf(Animal a, string name) => a.Meter[MeterAt(a, name)] / 1000.0;

    public MeterRule MeterRuleOf(Animal a, string name) =>
        Meters.RuleOf(a.Def.Meters, a.TunedMeters, MeterAt(a, name));

    public void SetMeter(Animal a, string name, double units)
    {
        var at = MeterAt(a, name);
        // A change the meter does not record is not a change: filling what is already full
        // says nothing to anyone.
        var now = Meters.Of(Meters.RuleOf(a.Def.Meters, a.TunedMeters, at), units);
        var was = a.Meter;
        var fixed_ = Meters.With(a.Def.Meters, a.TunedMeters, was, at, now);
        // Nothing is sent when neither the value nor the spent state has changed.
        if (fixed_[at] == was[at] && Meters.Spent(fixed_, a.Def.Meters.Count, at)
            == Meters.Spent(was, a.Def.Meters.Count, at)) return;
        MetersNow(a, fixed_);
        // MetersCrossed gets both the old and the new arrays, so thresholds are judged on the
        // change.
        MetersCrossed(a, was, fixed_);
        Dispatch();
    }

    // Tunes one meter of an animal for this match. What the meter holds is cut down to the
    // new maximum.
    public void TuneMeter(Animal a, string name, MeterRule rule)
    {
        var at = MeterAt(a, name);
        var was = a.Meter;
        var tuned = a.TunedMeters != null ? (MeterRule[])a.TunedMeters.Clone()
            : new MeterRule[a.Def.Meters.Count];
        tuned[at] = rule;
        // When no meter is tuned any more, the tuning array goes back to null.
        if (Array.TrueForAll(tuned, m => m == null)) tuned = null;
        a.TunedMeters = tuned;
        var now = Meters.RuleOf(a.Def.Meters, tuned, at);
        var shown = DriverOf(a);
        // The driver's ride state shares the new tunings, even when the value needs no cut.
        if (shown != null && shown.State.Ride.Mount == a.Id) shown.State.Ride.TunedMeters = tuned;
        // A value at or below the new maximum is kept, and nothing is dispatched.
        if (a.Meter[at] <= now.Max) return;
        var cut = Meters.With(a.Def.Meters, tuned, was, at, now.Max);
        MetersNow(a, cut);
        MetersCrossed(a, was, cut);
        Dispatch();
    }

    // Sets an animal's meters, also on the ride state of the player driving it.
    private void MetersNow(Animal a, int[] now)
    {
        a.Meter = now;
        var shown = DriverOf(a);
        // Only a player who drives this very mount gets its meters mirrored into the ride state.
        if (shown != null && shown.State.Ride.Drives && shown.State.Ride.Mount == a.Id)
            shown.State.Ride.Meter = now;
    }

    // An animal's meters when it is made, keeping those its former kind had by the same name.
    private static void StartMeters(Animal a, AnimalDef was)
    {
        var rules = a.Def.Meters;
        var had = a.Meter;
        // Tunings do not carry over to a new kind.
        a.TunedMeters = null;
        if (rules == null || had == null || was?.Meters == null)
        {
            a.Meter = Meters.Started(rules);
            return;
        }
        var kept = new int[rules.Count];
        for (var i = 0; i < rules.Count; i++)
        {
            var j = was.Meters.FindIndex(m => m.Name == rules[i].Name);
            // A meter carries over by name from the former kind; one the old kind lacked, or past
            // the end of the old values, takes its rule's Start.
            kept[i] = j >= 0 && j < had.Length ? had[j] : rules[i].Start;
        }
        a.Meter = Meters.Of(rules, null, kept);
    }
}
