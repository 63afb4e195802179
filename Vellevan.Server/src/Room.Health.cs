using System;
using System.Collections.Generic;
using LiteNetLib;
using Vellevan.Api;
using P = Vellevan.Api.IMatchPlayer;
using Vellevan.Core;
using Vellevan.Net;

namespace Vellevan.Server
{
    /// <summary>
    /// One match running on one world: the players in it, the mode's script and the
    /// rules of the match itself, such as the countdown and when the match ends.
    /// </summary>
    public sealed partial class Room : IMatch
    {
        /// <summary>
        /// Ends an arrow's flight: it stops moving, and the clients and listeners are told where
        /// and how it stopped. It is taken out of the list first, so the loop in End(ResultKind,
        /// int) that keeps ending arrows[0] moves on each time.
        /// </summary>
        private void End(Arrow a, ArrowEnd how, Session met)
        {
            arrows.Remove(a);
            Flight f = a.Flight;
            f.VX = f.VY = f.VZ = 0;
            ArrowNews n = default;
            n.Kind = ArrowNewsKind.Stopped;
            n.Id = a.Id;
            n.Steps = a.Steps;
            n.End = how;
            // When nothing was met the hit id is byte.MinValue, so a receiver cannot tell "no one"
            // apart from the session whose id is 0 by this field alone.
            n.Hit = met != null ? met.Id : byte.MinValue;
            n.Flight = Combat.Rounded(f);
            Tell(n);
            ArrowStopped?.Invoke(a.Id, how, Combat.Rounded(f), a.Steps);
        }

        /// <summary>
        /// An arrow or thrown spear that has hit an animal. The arrow is ended before any damage is
        /// done, so whatever the hit sets off cannot see the arrow still flying.
        /// </summary>
        private void StruckAnimal(Arrow a, Animal beast, double at, double drawn, double luck)
        {
            End(a, ArrowEnd.Animal, null);
            // The shooter counts only while their session is still in the room; a shooter who has
            // left hits as nobody, with no stats and no push from where they stand.
            Session by = a.Shooter != null && sessions.Contains(a.Shooter) ? a.Shooter : null;
            Where(beast, at, out long ax, out _, out long az);
            // With a shooter the push points from the shooter toward the animal; without one it
            // follows the arrow's own flight.
            long relX = by != null ? ax - by.State.Motion.X : a.Flight.VX;
            long relZ = by != null ? az - by.State.Motion.Z : a.Flight.VZ;
            // A spear only does damage and reports a strike when it has no explosion. Either way
            // it lands where it hit rather than vanishing.
            if (a.Bow.Kind == ItemKind.Throw)
            {
                if (a.Bow.Explode == null)
                {
                    double thrown = HitAnimal(beast, by, a.Bow, 0, Combat.Hit(relX, relZ, a.Bow.Knockback, false, 0),
                        true, out bool hitThrown);
                    Struck?.Invoke(new Strike
                    {
                        By = a.Shooter, Animal = beast, Seq = a.Seq, Tick = Tick,
                        Arrow = true, Amount = thrown, InGap = !hitThrown, ShotBy = a.ByAnimal,
                    });
                }
                Landed(a, null, at);
                return;
            }
            // Power is a 16.16 fixed-point share: 65536 is full power, so 32768 halves the damage.
            double power = a.Power / 65536.0;
            double damage = drawn * power * (by != null ? StatOf(by, Stat.Damage) : 1.0) * luck;
            double amount = HitAnimal(beast, by, a.Bow, damage,
                Combat.Hit(relX, relZ, a.Bow.Knockback, false, 0), true, out bool taken);
            // The number is shown only when the hit was taken; a hit let go during the gap still
            // reports a strike, marked InGap.
            if (taken) ShowAmount(by, amount, luck > 1, null, beast);
            Struck?.Invoke(new Strike
            {
                By = a.Shooter, Animal = beast, Seq = a.Seq, Tick = Tick,
                Arrow = true, Amount = amount, InGap = !taken, ShotBy = a.ByAnimal, Critical = luck > 1,
            });
        }

        /// <summary>
        /// Takes a hit on a player and returns the health actually taken, 0 when nothing landed.
        /// The order of the steps matters: the gap and the per-tick cap come first, then blocking
        /// and shields, then the mode's say, and only then are the stats, the push and the death
        /// check applied.
        /// </summary>
        private double Hit(Session target, Session by, ItemDef item, double damage, in Knock knock,
                           out bool landed, Animal shotBy = null, int strength = 65536,
                           bool critical = false, long fromX = 0, long fromZ = 0)
        {
            landed = false;
            answeredNothing = false;
            // The hit gap is in milliseconds and is turned into ticks, rounding up with at least
            // one tick. For example, 500 ms at 20 ticks a second gives (10000 + 999) / 1000 = 10
            // ticks.
            int gap = Defs.World.HitGap <= 0 ? 0
                : Math.Max(1, (Defs.World.HitGap * TickRate + 999) / 1000);
            // A StruckAt of 0 means never struck, so the first hit of the match is never held back
            // by the gap.
            if (gap > 0 && target.StruckAt != 0 && Tick - target.StruckAt < gap) return 0;
            // The counter goes up before the check, so the 33rd hit in a tick and every one after
            // it are dropped. The warning is written once, because warnedHits is never cleared.
            if (++hitsThisTick > MostHitsATick)
            {
                if (!warnedHits) log.Warn($"[{Id}] {Info.Id}: more than 32 hits in one tick; the rest of this tick's are let go");
                warnedHits = true;
                return 0;
            }
            bool through = Blocks(target, fromX, fromZ);
            // A blocked hit pushes the player the way a shield does.
            Knock knockNow = through ? ShieldShove(in knock) : knock;
            // Behind a raised block only the share the off hand lets through is taken.
            if (through) damage *= 1 - OffHandOf(target).BlockShare;
            // A player can take no more than the health left in them.
            double taken = HasHealth
                ? Math.Max(0, Math.Min(target.Health, damage * (1 - Shield(target))))
                : 0;
            // Health is taken before the mode is asked, so the mode sees the player as the hit
            // leaves them; both paths below add it back before doing anything else.
            target.Health -= taken;
            // Handed to the mode, which may change how much the hit does.
            double amount = taken;
            if (!AskHitting(target, by, item, ref amount, shotBy))
            {
                target.Health += taken;  // the hit has been let go: the player is as they were
                answeredNothing = true;
                Miss(by, shotBy, target, null, item);
                return 0;
            }
            // When the mode changes the amount, the first taking is undone and the new amount is
            // clamped again to the range from 0 to the health left. A NaN from the mode counts as
            // 0.
            if (amount != taken)
            {
                target.Health += taken;
                taken = HasHealth
                    ? Math.Max(0, Math.Min(target.Health, double.IsNaN(amount) ? 0 : amount))
                    : 0;
                target.Health -= taken;
            }
            landed = true;
            target.StruckAt = Tick;
            if (by != null) by.Landed++;
            target.Hurts++;
            // Blow gets the knock as given, while Push below gets knockNow, which is the shield's
            // shove when the hit was blocked.
            Blow(target, by, in knock, strength, critical, through);
            target.LastHitBy = by;
            target.LastHitAt = Tick;
            if (knockNow.Any)
            {
                Push(target, in knockNow);
            }
            Raise("hit", () => Mod.Hit(this, target, by, item, taken, shotBy));
            // The death check comes after the mode's hit handler, so that handler still sees the
            // player in the match.
            if (HasHealth && target.Health <= 0) Beaten(target, by);
            Dispatch();
            return taken;
        }

        /// <summary>
        /// A player's health has run out: they are taken off what they ride and put
        /// out, or respawned at once while the match is still getting ready.
        /// </summary>
        private void Beaten(Session s, Session by)
        {
            // A player already out is never beaten twice, so GoingOut and the out event run once
            // per death.
            if (s.State.Out) return;
            // Off an animal it was riding first, or else the rider is standing with nothing under it.
            if (s.State.Ride.Riding) Dismount(s, "out", 0);
            s.Health = 0;
            s.State.Out = true;
            s.State.MineTicks = 0;
            s.State.Drawn = 0;
            s.SpawnPending = false;
            // While the match is getting ready, a death sends the player straight back, and the
            // mode hears of no out.
            if (Phase == MatchPhase.Gathering)
            {
                Respawn(s);
                return;
            }
            GoingOut(s, by);
            Raise("out", () => Mod.Out(this, s, OutReason.Beaten, by));
        }

        /// <summary>
        /// Keeps track of where a player's fall started and, once they land, takes
        /// the fall out of their health. Flying or deep water starts the fall over.
        /// </summary>
        private void Fell(Session s, bool stood)
        {
            // Works on a copy of the motion state; Water.Deep takes it by ref and may change that
            // copy, but never the player's state.
            MotionState next = s.State.Motion;
            if (next.Flying) { s.FallFrom = next.Y; return; }
            if (Water.Deep(World, ref next)) { s.FallFrom = next.Y; return; }
            if (!next.Grounded)
            {
                // In the air only the highest point is kept, so rising and then falling counts
                // from the top of the arc.
                if (next.Y > s.FallFrom) s.FallFrom = next.Y;
                return;
            }
            // The fall is measured before FallFrom is reset, and the reset happens even when no
            // damage follows, so the next fall starts from this landing.
            int distance = Fix.Small(s.FallFrom - next.Y);
            s.FallFrom = next.Y;
            if (stood || !HasHealth || !Defs.World.FallDamage || Phase != MatchPhase.Playing) return;
            if (World.Launch(Motion.Underfoot(World, ref next)) > 0) return;  // a jump pad: jumped from, not landed on
            // Distance is 16.16 fixed point, one block being 65536. A fall of 5.5 blocks gives 5 −
            // 3 = 2 damage, and anything under 4 whole blocks gives none.
            int blocks = distance / 65536 - 3;  // under three blocks: none
            if (blocks > 0) Hurt(s, blocks, null, false);
        }

        /// <summary>Heals players that regenerate and prods those touching hurting zones (at most once each per second).</summary>
        private void HealthTick()
        {
            // The loop runs over a copy, since healing or hurting may put players out or drop
            // them; anyone already gone is skipped.
            foreach (Session s in sessions.ToArray())
            {
                if (s.State.Out || !sessions.Contains(s)) continue;
                // Regen is per second and is spread over the ticks; a negative total does nothing
                // here.
                double gain = (Defs.World.Regen + StatOf(s, Stat.Regen)) / TickRate;
                if (gain > 0 && s.Health < s.MostHealth)
                    s.Health = Math.Min(s.MostHealth, s.Health + gain);
                MotionState motion = s.State.Motion;
                double harm = 0, heal = 0;
                foreach (Zone z in World.Zones)
                    if ((z.Hurt > 0 || z.Heal > 0) && z.Contains(motion.X, motion.Y, motion.Z))
                    {
                        harm += z.Hurt;
                        heal += z.Heal;
                    }
                // Leaving every zone resets the counter, so coming back in acts at once.
                if (harm <= 0 && heal <= 0) { s.ZoneTicks = 0; continue; }
                // first on entering, then every second while staying there
                if (s.ZoneTicks++ % TickRate != 0) continue;
                if (heal > 0) Heal(s, heal);
                if (harm > 0) Hurt(s, harm, null, false);
            }
            Dispatch();
        }

        /// <summary>Outs players that walk into blocks that kill, hurts the ones touching blocks that hurt, and puts out animals touching blocks that kill.</summary>
        private void Touching()
        {
            // When no block declared kills or hurts, the whole pass is skipped.
            if (!touchy) return;
            PlayerTuning pt = Defs.Tuning;
            foreach (Session s in sessions.ToArray())
            {
                if (!sessions.Contains(s)) continue;
                double olds = 0;
                bool fatal = !s.State.Out && Touches(in s.State.Motion, pt.HalfWidth, pt.Height, out olds);
                // Out players, and those touching nothing harmful, get their counter reset so
                // their next touch hurts at once. Hurting blocks are ignored when the game has no
                // health, but killing blocks still put players out.
                if (s.State.Out || (!fatal && (olds <= 0 || !HasHealth))) { s.BlockTicks = 0; continue; }
                if (fatal)
                {
                    s.BlockTicks = 0;
                    OutByBlock(s);
                }
                else if (s.BlockTicks++ % TickRate == 0)
                    Hurt(s, olds, null, false);
                Dispatch();
            }

            // animals it runs into, one by one (PutOut may drop the carrier again)
            if (animals.Count == 0) return;
            // The animals are copied into a reused list, because PutOut can change the animals
            // list while this loop runs.
            touchingAnimals.Clear();
            touchingAnimals.AddRange(animals);
            foreach (Animal a in touchingAnimals)
                if (!a.Gone && a.Carrier == null && Touches(in a.Motion, a.Def.HalfWidth, a.Def.Height, out _))
                    PutOut(a, OutReason.Block);
            Dispatch();
        }

        /// <summary>
        /// Whether a body touches a block that kills; the highest hurt of the blocks
        /// it touches is given out. Shaped blocks count only where their boxes are.
        /// </summary>
        private bool Touches(in MotionState m, int halfWidth, int height, out double hurts)
        {
            hurts = 0;
            bool deadly = false;
            // the span expanded by a smidge, so what only touches a face counts too
            long x0 = m.X - halfWidth - 4096, x1 = m.X + halfWidth + 4096 - 1;
            long y0 = m.Y - 4096, y1 = m.Y + height + 4096 - 1;
            long z0 = m.Z - halfWidth - 4096, z1 = m.Z + halfWidth + 4096 - 1;
            int cx0 = Fix.Cell(x0), cx1 = Fix.Cell(x1), cy0 = Fix.Cell(y0), cy1 = Fix.Cell(y1), cz0 = Fix.Cell(z0), cz1 = Fix.Cell(z1);
            bool anyShaped = World.AnyShaped;
            for (int y = cy0; y <= cy1; y++)
                for (int z = cz0; z <= cz1; z++)
                    for (int x = cx0; x <= cx1; x++)
                    {
                        ushort block = World.Get(x, y, z);
                        // Ids past the tables count as harmless, and so does air.
                        if (block == 0 || block >= blockKills.Length) continue;
                        // Box tests run only for harmful blocks, and only in worlds that have
                        // shaped blocks, so ordinary full cubes skip the lookup. A null box list
                        // counts as a full cell.
                        if (anyShaped && (blockKills[block] || blockHurts[block] > 0))
                        {
                            Box[] boxes = World.BoxesAt(x, y, z);
                            if (boxes != null && !Motion.BoxesMeet(boxes, x, y, z, x0, x1 + 1, y0, y1 + 1, z0, z1 + 1))
                                continue;
                        }
                        deadly |= blockKills[block];
                        if (blockHurts[block] > hurts) hurts = blockHurts[block];
                    }
            return deadly;
        }

        /// <summary>
        /// Puts a player out for walking into a killing block; the kill goes to whoever hit them
        /// most recently, if anyone.
        /// </summary>
        private void OutByBlock(Session s)
        {
            // by the last to hit in this match, the way a shot's hit is counted (kills)
            s.State.Out = true;
            s.State.MineTicks = 0;
            s.State.Drawn = 0;
            s.SpawnPending = false;
            Session by = RecentHitter(s);
            GoingOut(s, by);
            Raise("out", () => Mod.Out(this, s, OutReason.Block, by));
        }

        // ----- what a mode sees and changes of the world -----

        /// <summary>
        /// Hurts a player (they go out at 0 health); more, or a number that is not
        /// one, is an error. Without health it is an error only when asked for.
        /// </summary>
        public void Hurt(Session s, double amount, Session by, bool asked)
        {
            if (!HasHealth)
            {
                if (asked)
                    throw new InvalidOperationException("this game has no health: declare it in rules { health = 20 }");
                return;
            }
            // The checks come before the early returns, so a bad amount throws even for a player
            // who is out, or once the match is over.
            if (double.IsNaN(amount) || amount < 0 || amount > MostHealthChange)
                throw new ArgumentException($"hurt takes 0 to {MostHealthChange}, not {amount}");

            if (s.State.Out || Phase == MatchPhase.Over || amount == 0)
                return;
            s.Health = Math.Max(0, s.Health - amount);
            s.Hurts++;
            // A hurt from another player counts them as the last to hit.
            if (by != null && by != s) { s.LastHitBy = by; s.LastHitAt = Tick; }
            // The hurter passed in, which may be null, is who Beaten credits, not LastHitBy.
            if (s.Health <= 0) Beaten(s, by);
        }

        /// <summary>Gives a player health back, at most up to their most health; more than MostHealthChange is an error.</summary>
        public void Heal(Session s, double amount)
        {
            if (!HasHealth)
                throw new InvalidOperationException("this game has no health: declare it in rules { health = 20 }");
            if (double.IsNaN(amount) || amount < 0 || amount > MostHealthChange)
                throw new ArgumentException($"heal gives 0 to {MostHealthChange}, not {amount}");

            if (s.State.Out) return;
            s.Health = Math.Min(s.MostHealth, s.Health + amount);
        }

        /// <summary>
        /// Sets a player's most health: below 1 or past MostMaxHealth is an error.
        /// </summary>
        public void SetMaxHealth(Session s, double most)
        {
            if (!HasHealth)
                throw new InvalidOperationException("this game has no health: declare it in rules { health = 20 }");
            if (double.IsNaN(most) || most < 1 || most > MostMaxHealth)
                throw new ArgumentException($"the most health is 1 to {MostMaxHealth}, not {most}");

            s.MostHealth = most;
            // Lowering the most health cuts the current health down to it; raising it gives no
            // health back.
            if (s.Health > most) s.Health = most;
        }

        /// <summary>Seconds as the ticks they make; more than the longest allowed is an error.</summary>
        private int Ticks(double seconds, double most, string what)
        {
            if (double.IsNaN(seconds) || seconds < 0 || seconds > most)
                throw new ArgumentException($"{what} must be from 0 to {most} seconds, not {seconds}");
            // The result is rounded to the nearest tick: 0.02 s at 20 ticks a second gives 0.4,
            // which rounds to 0, and so means right away.
            return (int)Math.Round(seconds * TickRate);
        }

        /// <summary>
        /// Revives a player, or puts them in the match when they are not in it yet;
        /// `after` is the wait before coming back: 0 is right away.
        /// </summary>
        public void SpawnPlayer(Session s, in Spawn at, double after)
        {
            int ticks = Ticks(after, LongestWait, "the wait before coming back");
            // The player is placed before Out is cleared. A wait that rounds to 0 ticks spawns
            // them at once.
            if (ticks <= 0) { s.SpawnPending = false; Place(s, in at); s.State.Out = false; return; }
            s.SpawnPending = true;
            s.SpawnTo = at;
            s.SpawnAt = Tick + (uint)ticks;
            // Taking a player out of the match ends whatever they were doing in it.
            if (!s.State.Out) LetGo(s);
            s.State.Out = true;
            s.State.MineTicks = 0;
        }

        /// <summary>Takes a player out of the match for the rest of the round.</summary>
        public void PutOut(Session s)
        {
            if (!s.State.Out) LetGo(s);
            s.SpawnPending = false;
            s.State.Out = true;
            s.State.MineTicks = 0;
        }

        /// <summary>Freezes a player (or melts: 0) for a number of seconds.</summary>
        public void Freeze(Session s, double seconds)
        {
            int ticks = Ticks(seconds, LongestWait, "a freeze");
            if (Phase == MatchPhase.Over) return;
            // A freeze is counted in the player's own input sequence numbers, not in server ticks,
            // starting from the next one they send. 0 clears it.
            s.State.FrozenUntil = (uint)(ticks <= 0 ? 0 : s.LastSeq + 1 + ticks);
        }

        // ----- the player's things: their hotbar and what they wear -----

        private Hotbar HotbarOf(Session s)
        {
            if (s.State.Hotbar == null)
                throw new InvalidOperationException(
                    "this mode declares no items: its players build with every kind of block");

            return s.State.Hotbar;
        }

        private ItemDef ItemNamed(string name)
        {
            return Defs.Item(name)
                   ?? throw new ArgumentException($"there is no item '{name}'");
        }

        /// <summary>
        /// Hands the player the things of a kit (match.equip): each worn one is put
        /// on only when their own slot holds nothing better, and the rest make up
        /// the hotbar.
        /// </summary>
        public void Equip(Session s, string kit)
        {
            // Called only for its check: a mode with no items throws before anything is worn or
            // handed out.
            HotbarOf(s);
            if (kit == null || !Defs.Kits.TryGetValue(kit, out byte[] items))
                throw new ArgumentException($"there is no kit '{kit}'");

            // Worn items never go on the hotbar; an item only gets a slot when it is not worn.
            var kept = new List<byte>();
            foreach (byte id in items)
            {
                ItemDef def = Defs.Item(id);
                if (Wears(def))
                {
                    if (Better(s, def)) PutOn(s, def);
                }
                else kept.Add(id);
            }
            // a counted item from a kit starts at what its declaration gives
            // (Item { count = }): an empty one where counting was meant is no use.
            int[] counts = new int[kept.Count];
            for (int i = 0; i < kept.Count; i++)
                counts[i] = Defs.Item(kept[i])?.Counted == true ? Defs.Item(kept[i]).Count : 1;
            // The kit's hotbar replaces the old one completely; earlier hotbar items are not kept.
            s.State.Hotbar = Hotbar.Of(kept.ToArray(), counts, Defs.World.Backpack);
        }

        /// <summary>
        /// Puts up to count of an item into the player's hand (match.give):
        /// worn ones are handed to their slot, the rest go onto the hotbar,
        /// stacking.
        /// </summary>
        public void Give(Session s, string name, int count)
        {
            Hotbar hotbar = HotbarOf(s);
            ItemDef def = ItemNamed(name);
            if (count < 0 || count > 999)
                throw new ArgumentException($"give takes 0 to 999 at a time, not {count}");
            if (count == 0) return;

            if (Wears(def))
            {
                // Worn items come one at a time, whatever count was asked for.
                Hand(s, def, 1, true, out _);
                return;
            }
            Hotbar after = Inventory.Add(hotbar, def.Id, count, Defs, true, out int left);
            // It is an error only when nothing at all fitted (the same hotbar came back). A
            // partial give keeps what fitted and drops the rest silently.
            if (left > 0 && ReferenceEquals(after, hotbar))
                throw new InvalidOperationException("the player's hotbar and backpack are full: take something first");
            s.State.Hotbar = after;
        }

        /// <summary>
        /// Removes an item from the player's hand (match.take): a worn one by
        /// the slot it is worn in, the rest from the whole inventory — all of
        /// them, or just count of them (a negative count is all of them).
        /// </summary>
        public void Take(Session s, string name, int count)
        {
            Hotbar hotbar = HotbarOf(s);
            ItemDef def = ItemNamed(name);
            // Ammo is cleared from the worn slot and taken off, and the hotbar is not searched.
            if (def.Kind == ItemKind.Ammo)
            {
                if (s.State.Worn == def.Id) s.State.Worn = 0;
                TakeWorn(s, def);
                return;
            }
            TakeWorn(s, def);
            if (def.Kind == ItemKind.Block)
            {
                if (s.State.OffHand == def.Id) s.State.OffHand = 0;
                // Blocks are taken only from the off hand; hotbar slots holding them stay as they
                // are.
                return;          // building blocks are nothing to count
            }
            // int.MaxValue stands for "everything". A negative count, or an item that is not
            // counted, empties every matching slot.
            int left = count < 0 || !def.Counted ? int.MaxValue : count;
            for (int i = 0; i < hotbar.Size && left > 0; i++)
                if (hotbar.Item(i) == def.Id)
                {
                    // Emptying a whole slot leaves left at int.MaxValue, so the loop goes on
                    // through every slot.
                    if (left == int.MaxValue) { hotbar = hotbar.With(i, 0, 0); continue; }
                    int spend = Math.Min(left, hotbar.Count(i));
                    hotbar = Inventory.Spend(hotbar, i, spend);
                    left -= spend;
                }
            s.State.Hotbar = hotbar;
        }

        // ----- messages, the scoreboard and ending the match -----

        /// <summary>
        /// Counts the message a mode is about to send this tick; more than
        /// 16 in one is an error.
        /// </summary>
        private void CountMessage()
        {
            if (++messagesThisTick > MostMessagesATick)
                throw new InvalidOperationException(
                    "at most 16 messages (say and tell) in one tick");
        }

        /// <summary>A message marked with a key the client has a text for, sent to one player.</summary>
        public void Tell(Session s, Text text)
        {
            CheckText(text);
            CountMessage();
            SendEvent(s, EventKind.Tell, text);
        }

        /// <summary>A key outside the texts this world declared is an error.</summary>
        private void CheckText(Text text)
        {
            // Texts are declared by index; a null text, or a key outside the list, is refused
            // before it counts against the message cap.
            if (text == null || text.Key < 0 || text.Key >= Defs.Texts.Count)
                throw new ArgumentException("only a declared text can be shown");
        }

        /// <summary>An error when there is no such team or the mode has no teams.</summary>
        private void CheckTeam(int team)
        {
            if (team < 0 || team >= teamScores.Length)
                throw new ArgumentException(teamScores.Length == 0
                    ? "this mode has no teams"
                    : $"there is no team {team}");
        }

        /// <summary>A team's score now.</summary>
        public int TeamScore(int team)
        {
            CheckTeam(team);
            return teamScores[team];
        }

        /// <summary>
        /// Adds to a team's score (below zero counts: the match is played on
        /// the difference alone).
        /// </summary>
        public void AddTeamScore(int team, int add)
        {
            CheckTeam(team);
            // Scores are clamped to plus or minus MostScore. add is an int, so adding to a score
            // near int.MaxValue could overflow before the clamp is reached.
            teamScores[team] = Math.Max(-MostScore, Math.Min(MostScore, teamScores[team] + add));
            viewDirty = true;
        }

        /// <summary>A player's own score now (nothing yet is 0).</summary>
        public int PlayerScore(P player)
        {
            return playerScores.TryGetValue(player.Id, out int v) ? v : 0;
        }

        /// <summary>Adds to a player's score, below zero included, the way a team's is.</summary>
        public void AddPlayerScore(P player, int add)
        {
            playerScores[player.Id] = Math.Max(-MostScore, Math.Min(MostScore, PlayerScore(player) + add));
            viewDirty = true;
        }

        /// <summary>Ends the match with this team as the winner.</summary>
        public void WinTeam(int team)
        {
            CheckTeam(team);
            End(ResultKind.Team, team);
        }

        /// <summary>Ends the match with this player as the winner.</summary>
        public void WinPlayer(P player)
        {
            End(ResultKind.Player, player.Id);
        }

        /// <summary>Ends the match as a draw.</summary>
        public void Draw()
        {
            End(ResultKind.Draw, 0);
        }

        /// <summary>Ends the match with everyone winning.</summary>
        public void WinEveryone()
        {
            End(ResultKind.Everyone, 0);
        }

        /// <summary>Ends the match with everyone losing.</summary>
        public void Lose()
        {
            End(ResultKind.Lost, 0);
        }

        /// <summary>
        /// Ends the match with whoever has the most score winning; a team score
        /// when the mode has teams, a player score when it has none, or a draw
        /// when the highest score is held by more than one (or there is none).
        /// </summary>
        public void WinMost()
        {
            // Starting best at int.MinValue lets any score, negative ones included, become the
            // leader. bestOn stays −1 only when there are no players, and that ends as a draw.
            int best = int.MinValue, bestOn = -1;
            bool tied = false;
            if (teamScores.Length > 0)
            {
                for (int t = 0; t < teamScores.Length; t++)
                {
                    // tied is cleared whenever a new leader appears, so a tie between lower scores
                    // does not count.
                    if (teamScores[t] > best) { best = teamScores[t]; bestOn = t; tied = false; }
                    else if (teamScores[t] == best) tied = true;
                }
            }
            else
            {
                foreach (Session p in sessions)
                {
                    int v = PlayerScore(p);
                    if (v > best) { best = v; bestOn = p.Id; tied = false; }
                    else if (v == best) tied = true;
                }
            }
            if (bestOn < 0 || tied)
            {
                Draw();
                return;
            }

            End(teamScores.Length > 0 ? ResultKind.Team : ResultKind.Player, bestOn);
        }

        /// <summary>
        /// Puts the match in the Over phase, once: the timers and pending work stop,
        /// the rules switch off, players are frozen, arrows land and the result is
        /// logged.
        /// </summary>
        private void End(ResultKind kind, int who)
        {
            if (Phase == MatchPhase.Over) return;

            Phase = MatchPhase.Over;
            result = kind;
            winner = who;
            // The match stays Over for 8 seconds of ticks.
            overUntil = Tick + (uint)(8 * TickRate);
            pending.Clear();
            timers.Clear();
            minReachedAt = 0;
            SetRules(false, false);
            foreach (Session s in sessions)
            {
                // uint.MaxValue freezes every player present until something sets FrozenUntil
                // again.
                s.State.FrozenUntil = uint.MaxValue;
                s.SpawnPending = false;
                s.State.MineTicks = 0;
            }
            StopWatches();
            while (arrows.Count > 0) End(arrows[0], ArrowEnd.Gone, null);
            bombs.Clear();          // match.reset_world puts the blocks back on its own
            viewDirty = true;

            string note = kind switch
            {
                ResultKind.Lost => "everyone lost",
                ResultKind.Everyone => "everyone wins",
                ResultKind.Draw => "a draw",
                ResultKind.Team => $"{Lobby.Teams[who]} wins",
                _ => $"{sessions.Find(x => x.Id == who)?.Name ?? "a player"} wins",
            };
            log.Info($"[{Id}] the match ends: {note}");
        }

        // ----- the world itself -----

        /// <summary>A mode begins a new round (in round play); a no-op once the match is over.</summary>
        public void StartRound()
        {
            if (Phase == MatchPhase.Over) return;

            Round++;
            viewDirty = true;
            Raise("round start", () => Mod.RoundStart(this));
            Dispatch();
        }

        /// <summary>
        /// Puts back every cell this match has changed since the world was made
        /// (match.reset_world), drops the explosives still burning and forgets the
        /// chests, so nothing from the past of this match is left in the new round.
        /// </summary>
        public void ResetWorld()
        {
            // Explosives and chests are dropped first, so nothing still burning changes the world
            // after it has been put back.
            bombs.Clear();
            ForgetChests();
            // The touched set is copied and cleared before the loop, so anything SetMap or Record
            // might add to it is not walked over this time.
            List<Cell> changed = new List<Cell>(touched);
            touched.Clear();
            foreach (Cell c in changed)
            {
                ulong original = World.OriginalAt(c);
                // Cells whose value matches the original are still put back when they are marked
                // as placed, which clears that mark.
                if (World.Value(c) != original || World.IsPlaced(c))
                {
                    World.SetMap(c.X, c.Y, c.Z, original);
                    Record(new BlockOp { Cell = c, Value = original, By = 255 });
                }
            }
            touched.Clear();
        }

        /// <summary>
        /// Fills a zone with a block (match.fill), or clears it to nothing when
        /// the block is none (match.clear); returns the cells changed. More cells
        /// than MostFilled in one zone, or more than MostFilledATick in one tick
        /// (spent up over several calls), are an error.
        /// </summary>
        public int Fill(Zone zone, ulong value)
        {
            if (zone == null) throw new ArgumentException("no such zone");
            if (BlockValue.Kind(value) >= Defs.Blocks.Count)
                throw new ArgumentException($"there is no block {BlockValue.Kind(value)}");

            int x0 = Math.Max(0, zone.Min.X), y0 = Math.Max(0, zone.Min.Y), z0 = Math.Max(0, zone.Min.Z);
            int x1 = Math.Min(World.SizeX - 1, zone.Max.X), y1 = Math.Min(World.SizeY - 1, zone.Max.Y);
            int z1 = Math.Min(World.SizeZ - 1, zone.Max.Z);
            // Sizes are taken in long, so a large zone cannot overflow before it is checked
            // against MostFilled. An empty or inverted zone gives 0.
            long size = (long)Math.Max(0, x1 - x0 + 1) * Math.Max(0, y1 - y0 + 1) * Math.Max(0, z1 - z0 + 1);
            if (size > MostFilled)
                throw new ArgumentException(
                    $"zone '{zone.Name}' holds {size} cells; filling or clearing takes a zone of at most {MostFilled}");
            if (filledThisTick + size > MostFilledATick)
                throw new InvalidOperationException(
                    $"at most {MostFilledATick} cells may be filled or cleared in one tick");

            // The whole zone counts against the tick's budget, even the cells left unchanged.
            filledThisTick += (int)size;
            int changed = 0;
            for (int y = y0; y <= y1; y++)
                for (int z = z0; z <= z1; z++)
                    for (int x = x0; x <= x1; x++)
                        if (SetCell(new Cell(x, y, z), value)) changed++;

            if (value == 0)
                // blocks left hanging without support fall (Edits.Collapse).
                foreach (Cell c in Edits.Collapse(World)) Record(new BlockOp { Cell = c, By = 255 });
            // what was changed settles from the next tick on.
            if (changed > 0) settle = true;
            return changed;
        }

        /// <summary>
        /// Sets one cell to what was asked, refusing what the game cannot:
        /// the value is settled first, and a plant whose soil is missing stays empty.
        /// </summary>
        private bool SetCell(Cell c, ulong value)
        {
            // The value is settled before it is compared, so a set that settles into what is
            // already there counts as no change.
            value = Edits.Settled(World, c, value);
            if (World.Value(c) == value && !World.IsPlaced(c)) return false;
            // A plant needs a filled top on the cell below; without one the cell is left as it
            // was.
            if (World.IsPlant(BlockValue.Kind(value)) && !World.TopFilled(c.X, c.Y - 1, c.Z)) return false;
            World.SetMap(c.X, c.Y, c.Z, value);
            Record(new BlockOp { Cell = c, Value = value, By = 255 });
            return true;
        }

        private void Collapse()
        {
            collapse = false;
            List<Cell> floating = Edits.Collapse(World);
            foreach (Cell c in floating) Record(new BlockOp { Cell = c, By = 255 });
            if (floating.Count > 0) settle = true;
        }

        /// <summary>The block at a cell.</summary>
        public ushort BlockAt(Cell cell)
        {
            return World.Get(cell);
        }

        /// <summary>The full value at a cell: the block and what it holds to the game (rotation, seat, reinforcement).</summary>
        public ulong ValueAt(Cell cell)
        {
            return World.Value(cell);
        }

        /// <summary>
        /// Sets one cell to a block (match.set_block), at the rotation, shape,
        /// seat and reinforcement its value holds. A cell outside the map is an
        /// error, and so is a block no declaration gave an id; more than 512 single
        /// blocks or MostFilledATick cells in one tick are an error too.
        /// </summary>
        public bool SetBlock(Cell cell, ulong value)
        {
            if (!World.Inside(cell))
                throw new ArgumentException($"{cell} is outside the world, which is {World.SizeX} across, {World.SizeY} up and {World.SizeZ} along");
            if (BlockValue.Kind(value) >= Defs.Blocks.Count)
                throw new ArgumentException($"there is no block {BlockValue.Kind(value)}");
            // The per-tick budgets are spent before SetCell runs, so a set that changes nothing
            // still uses them.
            if (setThisTick >= MostSetATick)
                throw new InvalidOperationException(
                    "at most 512 single blocks may be set in one tick: fill or replace a zone instead");
            if (filledThisTick >= MostFilledATick)
                throw new InvalidOperationException(
                    $"at most {MostFilledATick} cells may be filled, cleared or set in one tick");
            setThisTick++;
            filledThisTick++;
            if (!SetCell(cell, value)) return false;
            // a block taken away lets what hung on it fall
            bool solid = Defs.Block(BlockValue.Kind(value)).Solid;
            // Only a non-solid block schedules a collapse; the collapse runs later, through
            // Collapse().
            if (!solid) collapse = true;
            // and the change settles from the next tick on
            settle = true;
            return true;
        }

        /// <summary>
        /// Changes every cell of a zone holding one block into another
        /// (match.replace), keeping each cell's rotation and shape; returns the
        /// cells changed. A block no declaration gave an id is an error, a zone
        /// of over MostFilled cells too, and again over MostFilledATick in one
        /// tick (spent up over the calls, like fill's).
        /// </summary>
        public int Replace(Zone zone, ushort from, ushort to)
        {
            if (zone == null) throw new ArgumentException("no such zone");
            if (from >= Defs.Blocks.Count) throw new ArgumentException($"there is no block {from}");
            if (to >= Defs.Blocks.Count) throw new ArgumentException($"there is no block {to}");
            long size = Inside(zone, out int x0, out int y0, out int z0, out int x1, out int y1, out int z1);
            if (size > MostFilled)
                throw new ArgumentException(
                    $"zone '{zone.Name}' holds {size} cells; replacing takes a zone of at most {MostFilled}");
            if (filledThisTick + size > MostFilledATick)
                throw new InvalidOperationException(
                    $"at most {MostFilledATick} cells may be filled, cleared or replaced in one tick");
            // Budget is charged before the from == to check, so even a replace that changes
            // nothing uses up the tick's cells.
            filledThisTick += (int)size;
            if (from == to) return 0;
            int changed = 0;
            for (int y = y0; y <= y1; y++)
                for (int z = z0; z <= z1; z++)
                    for (int x = x0; x <= x1; x++)
                        if (World.Get(x, y, z) == from)
                        {
                            ulong v = World.Value(x, y, z);
                            // the same filter as a set (SetCell)
                            if (SetCell(new Cell(x, y, z), BlockValue.Of((int)to, 0, BlockValue.Turn(v), BlockValue.Shape(v), false))) changed++;
                        }
            if (changed == 0) return 0;
            // a change to a none block takes something out the way a set does
            if (!Defs.Block(to).Solid) collapse = true;
            // and settles the way a set does
            settle = true;
            return changed;
        }

        /// <summary>
        /// How many cells of a zone hold a block (match.count). A zone of more
        /// than MostFilled cells is an error, and so is counting more than
        /// MostCountedATick cells in one tick; the upper cell of a block that
        /// takes two is not counted.
        /// </summary>
        public int Count(Zone zone, ushort block)
        {
            if (zone == null) throw new ArgumentException("no such zone");
            if (block >= Defs.Blocks.Count) throw new ArgumentException($"there is no block {block}");
            long size = Inside(zone, out int x0, out int y0, out int z0, out int x1, out int y1, out int z1);
            if (size > MostFilled)
                throw new ArgumentException(
                    $"zone '{zone.Name}' holds {size} cells; counting takes a zone of at most {MostFilled}");
            if (countedThisTick + size > MostCountedATick)
                throw new InvalidOperationException(
                    $"at most {MostCountedATick} cells may be counted in one tick");
            countedThisTick += (int)size;
            int n = 0;
            for (int y = y0; y <= y1; y++)
                for (int z = z0; z <= z1; z++)
                    for (int x = x0; x <= x1; x++)
                        if (World.Get(x, y, z) == block && !World.FormIn(x, y, z).Upper) n++;
            return n;
        }

        /// <summary>The part of a zone inside the world, and how many cells it holds.</summary>
        private long Inside(Zone zone, out int x0, out int y0, out int z0, out int x1, out int y1, out int z1)
        {
            x0 = Math.Max(0, zone.Min.X);
            y0 = Math.Max(0, zone.Min.Y);
            z0 = Math.Max(0, zone.Min.Z);
            x1 = Math.Min(World.SizeX - 1, zone.Max.X);
            y1 = Math.Min(World.SizeY - 1, zone.Max.Y);
            z1 = Math.Min(World.SizeZ - 1, zone.Max.Z);
            return (long)Math.Max(0, x1 - x0 + 1) * Math.Max(0, y1 - y0 + 1) * Math.Max(0, z1 - z0 + 1);
        }
    }
}
