using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Vellevan.Api;
using Vellevan.Core;
using Vellevan.Net;
using LiteNetLib;

namespace Vellevan.Server;

/// <summary>One match of one mode, played by its own players until time is up. Mods play it: they
/// decide when it begins and ends, when to load a map and when to spawn the pickups. The engine keeps
/// the clock and remembers who won.</summary>
public sealed partial class Room : IMatch
{
    // ------------------------------------------------------------------ //
    //  The things themselves: the pickups lying about the map             //
    // ------------------------------------------------------------------ //

    /// <summary>Makes a thing and puts it about the map, under the next free id.</summary>
    private Thing NewThing(int kind, byte item, int count, long x, long y, long z)
    {
        // Ids are ushort and wrap past 65535 back to 1, skipping 0 (the id for "none", as Carried
        // == 0 shows) and any id still held by a live thing, so a long match reuses ids only after
        // their things are gone.
        do { nextThing = (ushort)(nextThing + 1); if (nextThing == 0) nextThing = 1; } while (Find(nextThing) != null);
        // Carrier 255 means carried by no one, the same value Remove and Took use.
        var t = new Thing { State = new ThingState { Id = nextThing, Kind = kind, Item = item, Count = count, X = x, Y = y, Z = z, Carrier = 255 } };
        things.Add(t);
        Changed(t);
        return t;
    }

    /// <summary>
    /// Every change to a thing is recorded as an op with By = 255, so it is attributed to no
    /// player.
    /// </summary>
    private void Changed(Thing t) => Record(new BlockOp
    {
        Kind = OpKind.Thing,
        Thing = t.State,
        By = 255,
    });
    private void Remove(Thing t)
    {
        things.Remove(t);
        // Removal is recorded as a Gone op holding only the id, with Kind -1, since the thing's
        // other state no longer matters.
        Record(new BlockOp
        {
            Kind = OpKind.Thing,
            Thing = new ThingState { Id = t.State.Id, Kind = -1, Carrier = 255 },
            Gone = true,
            By = 255,
        });
    }

    /// <summary>How many things lie about the map rather than being carried by someone.</summary>
    private int Lying()
    {
        int left = 0;
        // Carried things do not count toward the cap of 256 lying things, so a player picking one
        // up frees a slot for a generator.
        foreach (var t in things) if (!t.State.Carried) left++;
        return left;
    }

    /// <summary>Puts a thing of a kind about the map, where they say. For a mode that makes pickups some
    /// other way than through generators.</summary>
    public ThingState PutThing(int kind, long x, long y, long z, int count)
    {
        if (kind < 0 || kind >= Defs.Things.Count)
            throw new ArgumentException(Defs.Things.Count == 0
                ? "this mode declares no pickups"
                : $"there is no kind of pickup {kind}");
        // The pile limit of 64 matches the most a generator may hold.
        if (count < 1 || count > 64) throw new ArgumentException($"a pile is 1 to {64}, not {count}");
        // Once the match is ending, nothing more is put down.
        if (Phase == MatchPhase.Ending) return default;
        // This throws where Generate only skips, because a mode calling this directly should learn
        // that the cap stops it.
        if (Lying() >= MostThingsLying)
            throw new InvalidOperationException(
                $"at most {MostThingsLying} things may lie in a match at once: some must be taken first");
        var t = NewThing(kind, 0, count, x, y, z);
        Say($"put {Defs.Things[kind].Name} {t.State.Id}");
        return t.State;
    }

    /// <summary>Sets how often a generator makes a thing, how many it holds and whether it runs, also
    /// while it is running.</summary>
    public void SetGenerator(Generator g, int everyMs, int holds, bool running)
    {
        int i = Map.Generators.IndexOf(g);
        if (i < 0) throw new ArgumentException("no such generator");
        // A generator makes one every quarter of a second at the shortest, and every ten minutes at
        // the longest.
        if (everyMs < 250 || everyMs > 600000)
            throw new ArgumentException($"a generator makes one every {250 / 1000.0} to {600000 / 1000} seconds");
        if (holds < 1 || holds > 64) throw new ArgumentException($"a generator holds 1 to {64}");
        // The next-make tick is only pulled earlier, never pushed later. For example, at 20 ticks
        // a second, going from 10 s to 1 s with 150 ticks left makes the next one come in 20
        // ticks, while going from 1 s to 10 s keeps the pending tick.
        if (g.EveryMs != everyMs && generatorAt[i] != 0)
            // Sooner than the new rate says: a generator of a shorter rate is not made to wait out the
            // other's time.
            generatorAt[i] = Math.Min(generatorAt[i], Tick + (uint)ItemDef.Ticks(everyMs, TickRate));
        g.EveryMs = everyMs;
        g.Holds = holds;
        g.Running = running;
    }

    /// <summary>Makes the things the running generators make as their time comes, topping up the pile a
    /// generator still has lying to the most it holds.</summary>
    private void Generate()
    {
        for (int i = 0; i < Map.Generators.Count; i++)
        {
            var g = Map.Generators[i];
            if (!g.Running) continue;
            // A zero tick means the generator has not started, so its first thing comes on the
            // tick it first runs.
            if (generatorAt[i] == 0) generatorAt[i] = Tick;
            if (Tick < generatorAt[i]) continue;
            // The next tick is set before the pile is checked, so a full pile still uses up its
            // turn and does not make things faster once it is taken.
            generatorAt[i] = Tick + (uint)ItemDef.Ticks(g.EveryMs, TickRate);
            Thing t = null;
            // Only a pile from this generator that still lies about is topped up. Once it is
            // carried, the next turn starts a new pile.
            foreach (var h in things) if (h.From == g && !h.State.Carried) { t = h; break; }
            if (t != null)
            {
                if (t.State.Count < g.Holds) { t.State.Count++; Changed(t); }
            }
            else if (Lying() < MostThingsLying)
                NewThing(g.Thing, 0, 1, g.X, g.Y, g.Z).From = g;
        }
    }

    /// <summary>Takes away the dropped things whose time to lie about has run out.</summary>
    private void KeepThings()
    {
        // The list is walked backwards because Remove takes items out of it during the loop.
        for (int i = things.Count - 1; i >= 0; i--)
        {
            var t = things[i];
            // GoesAt 0 means the thing never expires. A thing that is carried is kept even when
            // its time has passed.
            if (t.GoesAt != 0 && Tick >= t.GoesAt && !t.State.Carried) Remove(t);
        }
    }

    /// <summary>Whether a player is close enough to a thing to take it.</summary>
    private bool Reaches(Session s, in ThingState t)
    {
        var m = s.State.Motion;
        var tn = Defs.Tuning;
        // The reach box is the player's half width plus 0.7 blocks on each side, and it spans from
        // half a block below the feet to half a block above the head.
        long side = tn.HalfWidth + Fix.From(0.7);
        return Math.Abs(t.X - m.X) <= side && Math.Abs(t.Z - m.Z) <= side
            && t.Y >= m.Y - Fix.From(0.5) && t.Y <= m.Y + tn.Height + Fix.From(0.5);
    }

    /// <summary>Gives the things lying about the map to the players who reach them.</summary>
    private void TakeThings()
    {
        foreach (var t in things.ToArray())    // iterated copy: a thing is not there after it is taken
        {
            // Contains is checked again because taking one thing can remove another from the list,
            // for example the cap eviction in other paths. TakeableAt delays pickup right after a
            // drop.
            if (t.State.Carried || Tick < t.TakeableAt || !things.Contains(t)) continue;
            foreach (var s in sessions)
            {
                if (s.State.Out || !Reaches(s, t.State)) continue;
                // When Take returns false, the thing is still there, whole or in part, so the next
                // player in reach may take the rest.
                if (Take(s, t)) break;
            }
        }
        // Dispatch runs once after all takes, not once per take.
        Dispatch();
    }

    private bool Take(Session s, Thing t)
    {
        var st = t.State;
        int taken = 0;
        // A negative kind marks a dropped item, not a declared pickup kind.
        if (st.Kind < 0)
        {
            // A dropped item: it goes into the player's hotbar as it was.
            if (s.State.Hotbar == null) return false;
            var item = Defs.Item(st.Item);
            if (item == null) return false;
            if (Wears(item))
            {
                // It is worn: if it cannot be put on, it stays where it lies.
                if (!Hand(s, item, 1, false, out _)) return false;
                Remove(t);
                Took(s, st, 1);
                return true;
            }
            bool stack = Inventory.Stacks(item);
            // The thing's own item state goes in with the stack.
            var hot = Inventory.Add(s.State.Hotbar, st.Item, st.Count, t.Own, Defs,
                allowCustomPastStack: false, out int leftover);
            // For a stacking item, a take fails only when nothing fitted. For an item that does
            // not stack, the whole count must fit or nothing is taken.
            if (stack ? leftover >= st.Count : leftover > 0) return false;
            s.State.Hotbar = hot;
            taken = stack ? st.Count - leftover : st.Count;
            if (stack && leftover > 0)
            {
                // What did not fit stays lying.
                t.State.Count = leftover; Changed(t);
                // The part taken is reported, but false is returned so other players can still
                // take the rest.
                Took(s, st, taken);
                return false;
            }
        }
        else
        {
            var k = Defs.Things[st.Kind];
            if (k.Carry)
            {
                // A player carries at most one pickup at a time, tracked by id in s.Carried.
                if (s.Carried != 0) return false;
                if (st.Count > 1)
                {
                    // The player gets one of the pile, the rest stays lying.
                    t.State.Count--; Changed(t);
                    // The carried one becomes a new thing under its own id and takes no From, so
                    // its generator keeps topping up the pile that is left.
                    var one = NewThing(st.Kind, 0, 1, st.X, st.Y, st.Z);
                    one.State.Carrier = s.Id; Changed(one);
                    s.Carried = one.State.Id;
                }
                else
                {
                    t.State.Carrier = s.Id;
                    t.From = null;     // it is not going back to the stand for having been taken
                    Changed(t);
                    s.Carried = st.Id;
                }
                ApplyStats(s, false);
                Took(s, st, 1);
                // The return is true only when the whole pile went to this player.
                return st.Count <= 1;
            }

            if (k.Gives != 0)
            {
                // It gives an item: worn at once if it is worn, else put into the hotbar.
                if (s.State.Hotbar == null) return false;
                var piece = Defs.Item(k.Gives);
                if (Wears(piece))
                {
                    if (!Hand(s, piece, 1, false, out _)) return false;
                    if (st.Count > 1)
                    {
                        t.State.Count--; Changed(t);
                        Took(s, st, 1);
                        return false;
                    }
                    Remove(t);
                    Took(s, st, 1);
                    return true;
                }
                var hot = s.State.Hotbar;
                // Each unit of the pile gives k.Count of the item. Units are added one at a time
                // until one no longer fits in full, and the hotbar is committed only after the
                // loop.
                for (int i = 0; i < st.Count; i++)
                {
                    var next = Inventory.Add(hot, k.Gives, k.Count, Defs,
                        allowCustomPastStack: false, out int skipped);
                    if (skipped > 0) break;
                    hot = next;
                    taken++;
                }
                if (taken == 0) return false;
                s.State.Hotbar = hot;
                if (taken < st.Count)
                {
                    // What did not fit stays lying.
                    t.State.Count -= taken; Changed(t);
                    Took(s, st, taken);
                    return false;
                }
            }
            else
            {
                // A pile of its counter, and that is all there is to it.
                taken = st.Count;
                // A negative Counts means the pickup adds to no counter, but it is taken all the
                // same. For example, a pile of 3 of a kind worth 5 adds 15.
                if (k.Counts >= 0) AddCount(s, k.Counts, k.Count * st.Count);
            }
        }
        Remove(t);
        Took(s, st, taken);
        return true;
    }

    /// <summary>Reports a thing a player took and tells the mod about it.</summary>
    private void Took(Session s, ThingState st, int taken)
    {
        // st is a copy of the state, so changing its count to what was taken does not touch what
        // still lies.
        st.Count = taken;
        st.Carrier = 255;
        Say($"{s.Name} took {(st.Kind >= 0 ? Defs.Things[st.Kind].Name : Defs.Item(st.Item)?.Name)} x{taken}");
        Raise("pickup", () => Mod.PickedUp(this, s, st));
    }

    /// <summary>Finds the height a thing put down at a spot lies at: the spot itself where what is there
    /// holds it up, else the top of the first solid block straight below. False when there is nothing
    /// below, which is the void.</summary>
    private bool Ground(long x, long y, long z, out long groundY)
    {
        var world = World;
        // If the body at the spot holds things up, meaning its gravity is below 1024, the thing
        // lies where it was put.
        if (world.Feel(x, y, z, out var body, out var felt) && felt.Gravity < 1024)
        {
            groundY = y;
            return true;
        }
        int cx = Fix.Cell(x), cz = Fix.Cell(z);
        groundY = 0;
        // The search starts at the cell of y, clamped to the top of the world, and a solid cell c
        // gives a ground of c+1 in fixed point.
        for (int cell = Math.Min(World.SizeY - 1, Fix.Cell(y)); cell >= 0; cell--)
        {
            if (World.Solid(cx, cell, cz)) { groundY = ((long)cell + 1) << Fix.Shift; return true; }
        }
        return false;
    }

    /// <summary>Puts a thing of an item about the map at its player, a little in front of them and on
    /// whatever stands below that point.</summary>
    private void DropItem(Session s, byte item, int count, ItemState own = null)
    {
        var m = s.State.Motion;
        // Just in front of the player, where they look; inside a block, at their feet instead.
        int dist = Fix.From(1.2);
        long nx = m.X + Fix.Mul(Fix.Sin((int)s.State.Yaw), dist);
        long nz = m.Z + Fix.Mul(Fix.Cos((int)s.State.Yaw), dist);
        // 32768 is added to y before the cell checks and the ground search start there.
        long ny = m.Y + 32768;
        // If the spot ahead is inside a solid block, the drop falls back to the player's own
        // column so the item does not lie in a wall.
        if (World.Solid(Fix.Cell(nx), Fix.Cell(ny), Fix.Cell(nz))) { nx = m.X; nz = m.Z; }
        var st = new ThingState { Kind = -1, Item = item, Count = count, X = nx, Y = ny, Z = nz, Carrier = 255 };
        // Whether it lies: at the cap a dropped thing makes room for it; with nothing below it falls
        // into the void.
        bool stands = Ground(nx, ny, nz, out long ground);
        if (stands && Lying() >= MostThingsLying)
        {
            // At the cap, the first thing with an expiry that lies about is evicted. Generator
            // piles and placed things have no GoesAt, so they are never evicted. If there is
            // nothing to evict, the drop is lost.
            var t = things.Find(t => t.GoesAt != 0 && !t.State.Carried);
            if (t != null) Remove(t);
            else stands = false;
        }
        if (stands)
        {
            var t = NewThing(-1, item, count, nx, ground, nz);
            t.TakeableAt = Tick + (uint)Math.Round(1.5 * TickRate);
            // TakeableAt keeps the dropper from taking the item back at once. GoesAt makes dropped
            // items expire after DroppedLasts seconds.
            t.GoesAt = Tick + (uint)Math.Round(DroppedLasts * TickRate);
            // The item's own state goes with it.
            t.Own = own; st = t.State;
        }
        Say($"{s.Name} dropped {Defs.Item(item)?.Name} x{count}");
        // This is copied to a local so the deferred lambda captures the final value.
        bool lies = stands;
        Raise("drop", () => Mod.Dropped(this, s, st, lies));
    }

    /// <summary>The kind of pickup a player carries, or -1 when they carry none.</summary>
    public int CarriedKind(Session s)
    {
        var t = Find(s.Carried);
        return t == null ? -1 : t.State.Kind;
    }

    /// <summary>Gives a player what a mod wants them to carry, taking what they had: a pickup that may
    /// be carried, or nothing at all.</summary>
    public void SetCarry(Session s, int kind)
    {
        // A negative kind means carry nothing. Any other kind must be declared carryable.
        if (kind >= 0 && (kind >= Defs.Things.Count || !Defs.Things[kind].Carry))
            throw new ArgumentException(kind >= Defs.Things.Count
                ? $"there is no kind of pickup {kind}"
                : $"{Defs.Things[kind].Name} is not carried: declare it with carry = true");
        var had = Find(s.Carried);
        // What was carried is taken away, not dropped.
        if (had != null) Remove(had);
        s.Carried = 0;
        // Once the match is ending, or for a player who is out, nothing new is carried.
        if (kind >= 0 && Phase != MatchPhase.Ending && !s.State.Out)
        {
            var m = s.State.Motion;
            var t = NewThing(kind, 0, 1, m.X, m.Y, m.Z);
            t.State.Carrier = s.Id; Changed(t);
            s.Carried = t.State.Id;
        }
        ApplyStats(s, false);
    }

    /// <summary>Lets a player go of what they hold: it lies where they are, or is lost when they are in
    /// the void.</summary>
    private void LetGo(Session s)
    {
        // Everything a player holds or has open is released before the carried pickup, so nothing
        // stays bound to a player who is out.
        if (s.State.Ride.Riding) Dismount(s, "out", 0);
        CloseMenu(s); StopCraft(s); CloseChest(s);
        DropAnimal(s);
        var t = Find(s.Carried);
        s.Carried = 0;
        if (t == null) return;
        var m = s.State.Motion;
        // A ground below is not enough: a player below VoidY counts as in the void, and the pickup
        // is lost.
        bool stands = Ground(m.X, m.Y + 32768, m.Z, out long ground) && m.Y > Fix.Of(Defs.World.VoidY);
        t.State.Carrier = 255;
        t.State.X = m.X; t.State.Y = stands ? ground : m.Y; t.State.Z = m.Z;
        // st refers to the same object as t.State, so the coordinates just set are reported.
        var st = t.State;
        if (stands)
        {
            // The pickup does not get GoesAt here, so it does not expire like a dropped item
            // would.
            t.TakeableAt = Tick + (uint)Math.Round(1.5 * TickRate);
            Changed(t);
        }
        else Remove(t);         // into the void
        ApplyStats(s, false);
        // Kind is always a declared pickup here, because only declared kinds are carried.
        Say(s.Name + " let go of " + Defs.Things[st.Kind].Name + (stands ? "" : " (lost in the void)"));
        Raise("drop", () => Mod.Dropped(this, s, st, stands));
    }

    // ------------------------------------------------------------------ //
    //  The menus                                                         //
    // ------------------------------------------------------------------ //

    /// <summary>Throws unless the mode declares this menu.</summary>
    private void CheckMenu(int menu)
    {
        if (menu < 0 || menu >= Defs.Menus.Count)
            throw new ArgumentException(Defs.Menus.Count == 0
                ? "this mode declares no menus"
                : $"there is no menu {menu}");
    }

    /// <summary>Shows a menu to a player, from a keeper or not. Opened by the rules, it may be at most
    /// four times a second for a player; only while the match is open and the player is in.</summary>
    public void OpenMenu(Session s, int menu, int keeper, bool byRules)
    {
        CheckMenu(menu);
        if (byRules)
        {
            // The rules may open a menu for a player at most four times a second.
            if (s.MenuAt != 0 && Tick - s.MenuAt < Math.Max(1, Math.Round(TickRate / 4.0)))
                throw new InvalidOperationException($"a menu can be opened for a player at most {4} times a second");
            s.MenuAt = Tick;
        }
        // The rate stamp is taken before this check, so a refused open still counts toward the
        // limit.
        if (Phase != MatchPhase.Open || s.State.Out) return;
        CloseCraft(s);    // two pages are not up at once
        s.Menu = menu;
        s.MenuKeeper = keeper;
        // MenuSerial changes on every open or close, so the client can tell a reopened menu from
        // the same one.
        s.MenuSerial++;
        s.OwnDirty = true;
    }

    /// <summary>Puts away the menu a player has up.</summary>
    public void CloseMenu(Session s)
    {
        if (s.Menu < 0) return;
        s.Menu = -1;
        s.MenuKeeper = -1;
        s.MenuSerial++;
        s.OwnDirty = true;
    }

    /// <summary>How far a player's eyes are from a keeper's body, in blocks.</summary>
    private double ToKeeper(Session s, Keeper k)
    {
        var m = s.State.Motion;
        double px = Fix.ToFloat(m.X), py = Fix.ToFloat(m.Y + Defs.Tuning.EyeHeight), pz = Fix.ToFloat(m.Z);
        double kx = Fix.ToFloat(k.X), ky = Fix.ToFloat(k.Y), kz = Fix.ToFloat(k.Z);
        // The keeper counts as a box 0.7 blocks wide and 1.9 tall from its base, and distance is
        // measured from the eyes to the nearest point of that box.
        double horizontal = Math.Max(0, Math.Abs(px - kx) - 0.35) + 0, deep = Math.Max(0, Math.Abs(pz - kz) - 0.35) + 0;
        double above = py < ky ? ky - py : py > ky + 1.9 ? py - ky - 1.9 : 0;
        return Math.Sqrt(horizontal * horizontal + above * above + deep * deep);
    }

    /// <summary>Uses a keeper a player is near: shows them its menu. At most four times a second.</summary>
    private void UseKeeper(Session s, int k)
    {
        if (Phase != MatchPhase.Open || k < 0 || k >= Map.Keepers.Count || s.State.Out) return;
        if (s.State.FrozenAt(s.LastSeq)) return;
        var keeper = Map.Keepers[k];
        // Half a block of slack over reach allows for positions that lag a little.
        if (ToKeeper(s, keeper) > Fix.ToFloat(Defs.World.Reach) + 0.5) return;   // stale
        // A use that comes too soon is dropped quietly. It does not throw, unlike OpenMenu for the
        // rules.
        if (s.UsedAt != 0 && Tick - s.UsedAt < Math.Max(1, Math.Round(0.25 * TickRate))) return;
        s.UsedAt = Tick;
        OpenMenu(s, keeper.Menu, k, false);
    }

    /// <summary>Puts away the menus of players who went out of reach of their keeper, are out, or whose
    /// match is no longer open.</summary>
    private void MenusInReach()
    {
        foreach (var s in sessions)
        {
            if (s.Menu < 0) continue;
            // Closing allows 2 blocks past reach, more than opening allows, so a menu does not
            // flicker at the edge. A menu with no keeper is not closed for distance.
            if ((s.MenuKeeper >= 0 && s.MenuKeeper < Map.Keepers.Count
                    && ToKeeper(s, Map.Keepers[s.MenuKeeper]) > Fix.ToFloat(Defs.World.Reach) + 2)
                || s.State.Out || Phase != MatchPhase.Open) CloseMenu(s);
        }
    }

    /// <summary>The price and the hiding an entry shows a player: the player's rule first, then the
    /// team's, then the one for everyone, else the declaration's.</summary>
    private void Entry(Session s, int menu, int entry, out Cost[] price, out bool hidden)
    {
        Cost[] found = null; bool? hides = null;
        void From(EntryRule rule)
        {
            if (rule == null) return;
            // Each field comes from the most specific rule that sets it, so a player rule may set
            // only hiding and still take its price from the team rule.
            if (found == null && rule.Price != null) found = rule.Price;
            if (hides == null && rule.Hidden != null) hides = rule.Hidden.Value;
        }
        From(entryForPlayer.TryGetValue((s.Id, menu, entry), out var own) ? own : null);
        if (s.Team >= 0 && entryForTeam.TryGetValue((s.Team, menu, entry), out var team)) From(team);
        if (entryForAll.TryGetValue((menu, entry), out var all)) From(all);
        price = found ?? Defs.Menus[menu].Entries[entry].Price;
        hidden = hides ?? false;
    }

    /// <summary>Sets how a menu entry is shown: its price and whether it is hidden, for one player, for
    /// all of a team, or else for everyone, for as long as the match runs. What the entry gives stays
    /// the rules'.</summary>
    public void SetEntry(int menu, int entry, int team, IMatchPlayer player, Cost[] price, bool? hidden)
    {
        CheckMenu(menu);
        var def = Defs.Menus[menu];
        if (entry < 0 || entry >= def.Entries.Count)
            throw new ArgumentException($"menu '{def.Name}' has no entry {entry}");
        if (team >= 0) CheckTeam(team);
        if (price != null)
        {
            if (price.Length > 4) throw new ArgumentException($"a price names at most {4} counters");
            foreach (var cost in price)
            {
                CheckCounter(cost.Counter);
                if (cost.Amount < 0 || cost.Amount > MostScore)
                    throw new ArgumentException($"a price is 0 to {MostScore}");
            }
        }
        var who = player as Session;
        if (player != null && who == null) throw new ArgumentException("not a player of this match");
        EntryRule rule;
        // A player's rule takes precedence over a team's, and a team's over the rule for everyone.
        // The team argument is ignored when a player is given.
        bool known = who != null ? entryForPlayer.TryGetValue((who.Id, menu, entry), out rule)
            : team >= 0 ? entryForTeam.TryGetValue((team, menu, entry), out rule)
            : entryForAll.TryGetValue((menu, entry), out rule);
        if (!known)
        {
            // The cap counts rules of all three tables together and applies only when adding a new
            // rule. Updating an existing one always works.
            if (entryForAll.Count + entryForTeam.Count + entryForPlayer.Count >= MostEntryRules)
                throw new InvalidOperationException(
                    $"at most {MostEntryRules} menu entries can be changed at once (for everyone, teams and players together)");
            rule = new EntryRule();
            if (who != null) entryForPlayer[(who.Id, menu, entry)] = rule;
            else if (team >= 0) entryForTeam[(team, menu, entry)] = rule;
            else entryForAll[(menu, entry)] = rule;
        }
        // The price is cloned so a caller who later changes its array does not change the rule.
        if (price != null) rule.Price = (Cost[])price.Clone();
        if (hidden.HasValue) rule.Hidden = hidden;
        foreach (var s in sessions)
            if (who != null ? s == who : team < 0 || s.Team == team) s.OwnDirty = true;
    }

    /// <summary>A player chose an entry of the menu they have up: it is paid for and given if it can
    /// be, and the player is answered either way.</summary>
    private void Choose(Session s, int menu, int entry)
    {
        // A refusal echoes menu and entry clamped to zero, because the request's values may be out
        // of range.
        var answer = new MenuAnswer { Menu = Math.Max(0, menu), Entry = Math.Max(0, entry), Result = Answer.Refused, Missing = new Cost[0] };
        // The rate stamp is set only after these checks pass, so refused choices do not use up the
        // rate.
        if ((s.ChoseAt != 0 && Tick - s.ChoseAt < Math.Max(1, Math.Round(TickRate / ChoicesASecond)))
            || Phase != MatchPhase.Open || s.State.Out || menu < 0 || menu >= Defs.Menus.Count
            || s.Menu != menu || entry < 0 || entry >= Defs.Menus[menu].Entries.Count)
        {
            SendAnswer(s, answer);
            return;
        }
        s.ChoseAt = Tick;
        var def = Defs.Menus[menu];
        var e = def.Entries[entry];
        Entry(s, menu, entry, out var price, out bool hidden);
        // A hidden entry is refused as if it did not exist, without saying why.
        if (hidden)
        {
            SendAnswer(s, answer);
            return;
        }
        var missing = new List<Cost>();
        foreach (var cost in price)
            if (s.Counters[cost.Counter] < cost.Amount)
                missing.Add(new Cost { Counter = cost.Counter, Amount = cost.Amount - s.Counters[cost.Counter] });
        if (missing.Count > 0)
        {
            answer.Result = Answer.CannotPay;
            answer.Missing = missing.ToArray();
            Say($"{s.Name} cannot pay for {def.Name}.{e.Id}");
            SendAnswer(s, answer);
            return;
        }
        var item = Defs.Item(e.Item);
        // Worn items are checked for being better than what is worn, not for room in the hotbar.
        if (Wears(item) && !Better(s, item))
        {
            answer.Result = Answer.NotBetter;
            SendAnswer(s, answer);
            return;
        }
        if (e.Item != 0 && !Wears(item)
            && (s.State.Hotbar == null || !Inventory.Fits(s.State.Hotbar, e.Item, e.Count, Defs, false)))
        {
            answer.Result = Answer.NoRoom;
            SendAnswer(s, answer);
            return;
        }
        // Payment comes only after every check has passed, so a refused choice never takes
        // counters.
        foreach (var cost in price) AddCount(s, cost.Counter, -cost.Amount);
        if (e.Item != 0) Hand(s, item, e.Count, false, out _);
        answer.Result = Answer.Bought;
        Say($"{s.Name} bought {def.Name}.{e.Id}");
        SendAnswer(s, answer);
        Raise("choice", () => Mod.Chose(this, s, def, e));
        Dispatch();
    }

    private void SendAnswer(Session s, in MenuAnswer a)
    {
        // The event fires for every answer, even to players not yet welcomed, so tests see
        // refusals too.
        Answered?.Invoke(s, a);
        if (!s.Welcomed || s.Peer == null) return;
        writer.Reset();
        writer.Byte(14);
        writer.Byte(3);
        Codec.WriteAnswer(writer, in a);
        s.Peer.Send(writer.Buffer, 0, writer.Length, 0, DeliveryMethod.ReliableOrdered);
    }

    /// <summary>Raised for every answer to a player's menu choice.</summary>
    public event Action<Session, MenuAnswer> Answered;

    /// <summary>Builds what a player sees of their own: counters, the menu they have up and the entries
    /// changed for them.</summary>
    private void RebuildOwn(Session s)
    {
        var own = new OwnView
        {
            Version = s.Own.Version + 1,
            Counters = (int[])s.Counters.Clone(),
            Menu = s.Menu,
            Keeper = s.MenuKeeper,
            MenuSerial = s.MenuSerial,
        };
        if (entryForAll.Count + entryForTeam.Count + entryForPlayer.Count > 0)
        {
            for (int m = 0; m < Defs.Menus.Count; m++)
                for (int i = 0; i < Defs.Menus[m].Entries.Count; i++)
                {
                    Entry(s, m, i, out var price, out bool hidden);
                    // This compares references: only a price from a rule differs from the declared
                    // array, and only then is it sent.
                    bool priced = price != Defs.Menus[m].Entries[i].Price;
                    if (hidden || priced)
                        own.Changes.Add(new EntryChange { Menu = m, Entry = i, Hidden = hidden, Price = priced ? price : null });
                }
        }
        OwnCraft(s, own);
        OwnChest(s, own);
        OwnWords(s, own);
        OwnBars(s, own);
        OwnSheet(s, own);
        own.Background = s.OwnBackground;
        own.Music = s.OwnMusic;
        s.Own = own;
        s.OwnDirty = false;
    }

    /// <summary>Adds an engine text to the table the games translate the engine's texts from. It has to
    /// come before anyone joins, which is when the games get the table.</summary>
    public int AddEngineText(string template)
    {
        if (sessions.Count > 0)
            throw new InvalidOperationException("an engine text is added before anyone joins: the games already have the table");
        // An empty key marks a text as the engine's. EndWith accepts only these.
        Defs.Texts.Add(new TextDef { Key = "", Template = template });
        return Defs.Texts.Count - 1;
    }

    /// <summary>Ends the match with an engine text told to everyone, unless it has ended already.
    /// Whether there was something to end.</summary>
    public bool EndWith(int engineText)
    {
        if (Phase == MatchPhase.Ending) return false;
        // An engine text is checked by index and by its empty key, so a mode's keyed texts are
        // refused.
        if (engineText < 0 || engineText >= Defs.Texts.Count || Defs.Texts[engineText].Key != "")
            throw new ArgumentException("not an engine text of this room");
        var text = new Text(engineText, System.Array.Empty<TextValue>());
        // The lines are replaced by the ending text, so the view shows only it.
        lines.Clear(); lines.Add(("engine", text));
        foreach (var s in sessions) SendEvent(s, EventKind.Say, text);
        // End runs after the text is sent, so players receive it before the match closes.
        End(ResultKind.MatchClosed, 0);
        log.Info($"[{Id}] ended by the server: {Defs.Texts[engineText].Template}");
        return true;
    }

    private void RebuildView()
    {
        var nv = new MatchView
        {
            Version = view.Version + 1,
            Phase = Phase,
            Needed = MinPlayers,
            Present = sessions.Count,
            BeginsAt = Phase != MatchPhase.Gathering || minReachedAt == 0
                ? 0u : (uint)(minReachedAt + GatherWait * TickRate),
            Round = Round,
            ClockEnds = clockEnds,
            Result = result,
            Winner = winner,
            ClosesAt = Phase == MatchPhase.Ending ? overUntil : 0,
            Background = background.Now,
            Music = music.Now,
            BackgroundSet = background.Set,
            MusicSet = music.Set,
        };
        // The board: the rows set, with their scores as they are now; an empty set shows the teams'
        // scores, or without teams the first players'.
        if (scoreboard != null)
        {
            if (scoreboard.Count > 0)
                foreach (var row in scoreboard)
                    nv.Scoreboard.Add(new ScoreRow { IsPlayer = row.IsPlayer, Who = row.Who,
                        Score = row.IsPlayer ? (playerScores.TryGetValue((byte)row.Who, out int ps) ? ps : 0)
                            : teamScores[row.Who] });
            else
            {
                if (teamScores.Length != 0)
                {
                    // At most 8 rows are shown when the board is filled by default.
                    for (int i = 0; i < teamScores.Length && nv.Scoreboard.Count < 8; i++)
                        nv.Scoreboard.Add(new ScoreRow { Who = i, Score = teamScores[i] });
                }
                else
                {
                    foreach (var s in sessions) if (nv.Scoreboard.Count < 8)
                        nv.Scoreboard.Add(new ScoreRow { IsPlayer = true, Who = s.Id, Score = PlayerScore(s) });
                }
            }
        }
        for (int i = 0; i < teamStates.Length; i++) if (teamStates[i] != null) nv.TeamStates.Add((i, teamStates[i]));
        // countersShown is added by value at build time, so later changes need another rebuild.
        nv.Counters.AddRange(countersShown);
        // In the texts' order: the names of the texts play no part in what is said to all.
        foreach (var (_, text) in lines) nv.Lines.Add(text);
        nv.Marker = marker;
        ViewBars(nv);
        view = nv; viewDirty = false;
    }

    /// <summary>Seeds the match's random numbers. Useful for a test which replays the ticks.</summary>
    public int Seed { set => chance = new Random(value); }

    // ------------------------------------------------------------------ //
    //  The animals of the match                                         //
    // ------------------------------------------------------------------ //

    public IReadOnlyList<Animal> Animals => animals;
    IReadOnlyList<IMatchAnimal> IMatch.Animals => animals;

    public int WaysPlanned { get; private set; }

    /// <summary>
    /// Id 0 and ids past the table mean no animal.
    /// </summary>
    private Animal FindAnimal(ushort id) => id == 0 || id >= byId.Length ? null : byId[id];

    public long AnimalVolume => volume;
}
