/*
 * Handles what a player holds and buys in a match, and the animals in it. DropItem and LetGo put a
 * pickup on the ground when Ground finds footing; otherwise the thing is not created or is
 * removed, and both still announce the drop through Say and a "drop" Raise. Menus are opened at
 * keepers or by rules, closed by MenusInReach once a player strays too far, and bought from by
 * Choose, whose price and visibility come from entry rules layered player, team, then everyone.
 * Rule and menu changes set OwnDirty so RebuildOwn can refresh the per-player OwnView, while
 * RebuildView builds the shared MatchView. Animals are validated and placed by PlaceAnimals
 * through PutAnimal, kept in animals, byId and volume together, recorded as BlockOp entries, and
 * steered by TellAnimal and FreeAnimal.
 */
using System;
using System.Collections.Generic;
using Vellevan.Core;
using Vellevan.Net;
using LiteNetLib;

namespace Vellevan.Server
{
    public sealed partial class Room : Api.IMatch, Api.IAtlasMatch, Api.IBreathMatch, Api.IChestMatch, Api.IEquipMatch, Api.IHoldingMatch, Api.IScreensMatch, Api.IShootingMatch, Api.ISiteMatch, Api.IToolsMatch, Api.IWordsMatch
    {
        /// <summary>drops an item a little in front of the player; it lies there only if there is ground under it</summary>
        private void DropItem(Session s, byte item, int count, ItemState own = null)
        {
            var m = s.State.Motion;
            var ahead = Fix.From(1.2);
            // The point is pushed 1.2 blocks out from the player along the facing given by Yaw,
            // using Sin for X and Cos for Z; Y is lifted by 32768 fixed units, the same lift LetGo
            // uses before asking Ground.
            var x = m.X + Fix.Mul(Fix.Sin(s.State.Yaw), ahead);
            var z = m.Z + Fix.Mul(Fix.Cos(s.State.Yaw), ahead);
            var y = m.Y + 32768L;
            // If the spot ahead is inside a solid cell, such as a wall, the item falls back to the
            // player's own X and Z so it is not placed inside the block.
            if (World.Solid(Fix.Cell(x), Fix.Cell(y), Fix.Cell(z))) { x = m.X; z = m.Z; }
            // This state describes the drop even when nothing is created, so the Raise below
            // always has something to report. Kind -1 marks a plain item rather than a pickup
            // kind, and Carrier 255 means nobody carries it, the same value LetGo sets on release.
            var state = new ThingState { Kind = -1, Item = item, Count = count, X = x, Y = y, Z = z, Carrier = 255 };
            // groundY receives the resting height that the new thing is placed at; when lies is
            // false the item is not created at all.
            var lies = Ground(x, y, z, out var groundY);
            // At the MostThingsLying limit, room is made by removing the first thing in the list
            // that expires (GoesAt not 0) and is not carried. If no such thing exists, the new
            // drop is not placed.
            if (lies && Lying() >= MostThingsLying)
            {
                var oldest = things.Find(t => t.GoesAt != 0 && !t.State.Carried);
                if (oldest != null) Remove(oldest); else lies = false;
            }
            if (lies)
            {
                var thing = NewThing(-1, item, count, x, groundY, z);
                // The item cannot be picked up for 1.5 seconds, for example 30 ticks at a TickRate
                // of 20, and it disappears DroppedLasts seconds after the drop.
                thing.TakeableAt = Tick + (uint)Math.Round(1.5 * TickRate);
                thing.GoesAt = Tick + (uint)Math.Round(DroppedLasts * TickRate);
                thing.Own = own;
                // The reported state is swapped for the real thing's state, so Mod.Dropped sees
                // the thing that actually lies there, including its id.
                state = thing.State;
            }
            // If Defs.Item finds no definition, the ?. yields null and string.Format prints an
            // empty name.
            Say(string.Format("{0} dropped {1} x{2}", s.Name, Defs.Item(item)?.Name, count));
            Raise("drop", () => Mod.Dropped(this, s, state, lies));
        }

        /// <summary>
        /// Returns -1 both when nothing is carried and when the stored Carried id no longer finds a
        /// thing.
        /// </summary>
        public int CarriedKind(Session s)
        {
            var carried = Find(s.Carried);
            return carried == null ? -1 : carried.State.Kind;
        }

        /// <summary>
        /// A negative kind just clears the carried pickup. Any old pickup is removed before a new
        /// one is made, so a player holds at most one through this method.
        /// </summary>
        public void SetCarry(Session s, int kind)
        {
            // Only kinds declared with Carry pass; -1 and other negatives skip the check because
            // they mean "carry nothing".
            if (kind >= 0 && (kind >= Defs.Things.Count || !Defs.Things[kind].Carry))
                throw new ArgumentException(kind >= Defs.Things.Count ? string.Format("there is no kind of pickup {0}", kind) : Defs.Things[kind].Name + " is not carried: declare it with carry = true");
            var old = Find(s.Carried);
            if (old != null) Remove(old);
            // Cleared even when Find returned null, so a stale id does not stay on the session.
            s.Carried = 0;
            // Nothing new is made once the match is over or the player is out; the old pickup is
            // still removed above.
            if (kind >= 0 && Phase != MatchPhase.Over && !s.State.Out)
            {
                var m = s.State.Motion;
                var thing = NewThing(kind, 0, 1, m.X, m.Y, m.Z);
                // Setting Carrier to the player's id, rather than 255, marks it as held. Changed
                // then publishes the new thing before its id is stored on the session.
                thing.State.Carrier = s.Id;
                Changed(thing);
                s.Carried = thing.State.Id;
            }
            // Stats are recomputed on every path, including the clear-only path.
            ApplyStats(s, false);
        }

        /// <summary>the player lets go of everything: ride, menu, craft, chest, animal and the carried pickup</summary>
        private void LetGo(Session s)
        {
            // Everything the player holds is released in turn before the carried pickup is
            // handled.
            if (s.State.Ride.Riding) Dismount(s, "out", 0);
            CloseMenu(s);
            StopCraft(s);
            CloseChest(s);
            DropAnimal(s);
            // Carried is cleared before the null check, so the session loses the reference even
            // when the thing cannot be found.
            var thing = Find(s.Carried);
            s.Carried = 0;
            if (thing == null) return;
            var m = s.State.Motion;
            // The pickup only stays if there is ground below the lifted point and the player is
            // above the world's VoidY; a player who fell into the void loses it.
            var lying = Ground(m.X, m.Y + 32768L, m.Z, out var groundY) && m.Y > Fix.Of(Defs.World.VoidY);
            thing.State.Carrier = 255;
            thing.State.X = m.X;
            // Resting on groundY keeps a pickup dropped in mid-air from floating where the player
            // was.
            thing.State.Y = lying ? groundY : m.Y;
            thing.State.Z = m.Z;
            // Captured before Remove so that the name and the Raise below can still use the
            // released state.
            var state = thing.State;
            if (lying)
            {
                // Same 1.5 second pickup delay as DropItem, but no GoesAt is set here, so this
                // path schedules no expiry.
                thing.TakeableAt = Tick + (uint)Math.Round(1.5 * TickRate);
                Changed(thing);
            }
            else Remove(thing);
            ApplyStats(s, false);
            // Indexing Defs.Things with state.Kind relies on carried things having a valid kind,
            // which SetCarry checks when it creates them.
            Say(s.Name + " let go of " + Defs.Things[state.Kind].Name + (lying ? "" : " (lost in the void)"));
            Raise("drop", () => Mod.Dropped(this, s, state, lying));
        }

        /// <summary>
        /// Valid menus are 0 to Menus.Count - 1; the message tells an empty menu list apart from a
        /// bad index.
        /// </summary>
        private void CheckMenu(int menu)
        {
            if (menu < 0 || menu >= Defs.Menus.Count)
                throw new ArgumentException(Defs.Menus.Count == 0 ? "this mode declares no menus" : string.Format("there is no menu {0}", menu));
        }

        /// <summary>
        /// byRules marks a call made by the mode's rules, which is rate limited; keeper use passes
        /// false and relies on its own cooldown in UseKeeper.
        /// </summary>
        public void OpenMenu(Session s, int menu, int keeper, bool byRules)
        {
            CheckMenu(menu);
            if (byRules)
            {
                // The gap is a quarter second rounded to ticks, with a floor of 1: at a TickRate
                // of 20 that is 5 ticks. A MenuAt of 0 means no earlier open.
                if (s.MenuAt != 0 && Tick - s.MenuAt < (uint)Math.Max(1d, Math.Round(TickRate / 4d)))
                    throw new InvalidOperationException(string.Format("a menu can be opened for a player at most {0} times a second", 4));
                // The time is recorded before the phase check, so a call that is ignored below
                // still counts toward the limit.
                s.MenuAt = Tick;
            }
            // Outside play, or for a player who is out, the call does nothing and raises no error.
            if (Phase != MatchPhase.Playing || s.State.Out) return;
            CloseCraft(s);
            // MenuSerial counts every open and close, so reopening the same menu still changes the
            // OwnView that RebuildOwn copies it into.
            s.Menu = menu; s.MenuKeeper = keeper; s.MenuSerial++; s.OwnDirty = true;
        }

        public void CloseMenu(Session s)
        {
            // With no menu open nothing changes, so the serial is not bumped and no rebuild is
            // requested.
            if (s.Menu < 0) return;
            s.Menu = -1; s.MenuKeeper = -1; s.MenuSerial++; s.OwnDirty = true;
        }

        /// <summary>distance from the player's eye to the keeper's box, in blocks</summary>
        private double ToKeeper(Session s, Keeper k)
        {
            // The keeper is treated as a box 0.35 blocks out from its X and Z on each side and 1.9
            // blocks tall from k.Y; the result is the distance from the eye to the nearest point
            // of that box, 0 when the eye is inside it.
            var m = s.State.Motion;
            var eye = Fix.ToFloat(m.Y + Defs.Tuning.EyeHeight);
            var keeperY = Fix.ToFloat(k.Y);
            var dx = Math.Max(0d, Math.Abs(Fix.ToFloat(m.X) - Fix.ToFloat(k.X)) - 0.35);
            var dz = Math.Max(0d, Math.Abs(Fix.ToFloat(m.Z) - Fix.ToFloat(k.Z)) - 0.35);
            // Example: an eye 3.2 blocks above k.Y gives dy = 3.2 - 1.9 = 1.3; an eye between k.Y
            // and k.Y + 1.9 gives 0.
            var dy = eye < keeperY ? keeperY - eye : eye > keeperY + 1.9 ? eye - keeperY - 1.9 : 0d;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        /// <summary>
        /// Each guard returns quietly, so a bad or early request from a player gets no menu and no
        /// error.
        /// </summary>
        private void UseKeeper(Session s, int k)
        {
            if (Phase != MatchPhase.Playing || k < 0 || k >= Map.Keepers.Count || s.State.Out) return;
            if (s.State.FrozenAt(s.LastSeq)) return;
            var keeper = Map.Keepers[k];
            // Opening allows half a block beyond Reach, while MenusInReach only closes beyond
            // Reach + 2, so small steps do not close an open menu.
            if (ToKeeper(s, keeper) > Fix.ToFloat(Defs.World.Reach) + 0.5) return;
            // A quarter second cooldown between uses, at least 1 tick; for example 5 ticks at a
            // TickRate of 20.
            if (s.UsedAt != 0 && Tick - s.UsedAt < (uint)Math.Max(1d, Math.Round(0.25 * TickRate))) return;
            s.UsedAt = Tick;
            OpenMenu(s, keeper.Menu, k, false);
        }

        /// <summary>closes the menus of players who walked away from their keeper or may no longer use them</summary>
        private void MenusInReach()
        {
            foreach (var s in sessions)
            {
                if (s.Menu < 0) continue;
                // Menus opened without a keeper, where MenuKeeper is -1 or out of range, are never
                // closed for distance here.
                var tooFar = s.MenuKeeper >= 0 && s.MenuKeeper < Map.Keepers.Count
                    && ToKeeper(s, Map.Keepers[s.MenuKeeper]) > Fix.ToFloat(Defs.World.Reach) + 2d;
                if (tooFar || s.State.Out || Phase != MatchPhase.Playing) CloseMenu(s);
            }
        }

        /// <summary>the price and visibility of an entry for a player: the player's rule first, then the team's, then everyone's</summary>
        private void Entry(Session s, int menu, int entry, out Cost[] price, out bool hidden)
        {
            // found and hides are filled separately, so each field takes the first rule that sets
            // it. A player rule that only hides can still take its price from a team or everyone
            // rule.
            Cost[] found = null;
            bool? hides = null;
            void From(EntryRule rule)
            {
                if (rule == null) return;
                if (found == null && rule.Price != null) found = rule.Price;
                if (!hides.HasValue && rule.Hidden.HasValue) hides = rule.Hidden.Value;
            }
            // Order sets precedence: player first, then the team if the player has one, then
            // everyone.
            From(entryForPlayer.TryGetValue((s.Id, menu, entry), out var mine) ? mine : null);
            if (s.Team >= 0)
                From(entryForTeam.TryGetValue((s.Team, menu, entry), out var ours) ? ours : null);
            From(entryForAll.TryGetValue((menu, entry), out var all) ? all : null);
            // Without any rule price, the menu definition's own price array is returned as is;
            // RebuildOwn compares by reference and relies on this.
            price = found ?? Defs.Menus[menu].Entries[entry].Price;
            hidden = hides.GetValueOrDefault();
        }

        /// <summary>
        /// The rule is keyed by player when player is given, whatever team says; otherwise by team
        /// when team &gt;= 0, otherwise for everyone. A null price or hidden leaves that part of an
        /// existing rule unchanged.
        /// </summary>
        public void SetEntry(int menu, int entry, int team, Api.IMatchPlayer player, Cost[] price, bool? hidden)
        {
            CheckMenu(menu);
            var def = Defs.Menus[menu];
            if (entry < 0 || entry >= def.Entries.Count)
                throw new ArgumentException(string.Format("menu '{0}' has no entry {1}", def.Name, entry));
            if (team >= 0) CheckTeam(team);
            if (price != null)
            {
                // A price names up to 4 counters, each checked as a valid counter with an amount
                // from 0 to MostScore.
                if (price.Length > 4)
                    throw new ArgumentException(string.Format("a price names at most {0} counters", 4));
                foreach (var cost in price)
                {
                    CheckCounter(cost.Counter);
                    if (cost.Amount < 0 || cost.Amount > MostScore)
                        throw new ArgumentException(string.Format("a price is 0 to {0}", MostScore));
                }
            }
            var who = player as Session;
            // Only this match's Session objects are accepted as players; any other implementation
            // of the interface is refused.
            if (player != null && who == null) throw new ArgumentException("not a player of this match");
            EntryRule rule;
            var known = who != null ? entryForPlayer.TryGetValue((who.Id, menu, entry), out rule)
                : team >= 0 ? entryForTeam.TryGetValue((team, menu, entry), out rule)
                : entryForAll.TryGetValue((menu, entry), out rule);
            if (!known)
            {
                // The cap counts rules in all three tables together and applies only when a new
                // rule would be added; updating an existing rule is always allowed.
                if (entryForAll.Count + entryForTeam.Count + entryForPlayer.Count >= MostEntryRules)
                    throw new InvalidOperationException(string.Format("at most {0} menu entries can be changed at once (for everyone, teams and players together)", MostEntryRules));
                rule = new EntryRule();
                if (who != null) entryForPlayer[(who.Id, menu, entry)] = rule;
                else if (team >= 0) entryForTeam[(team, menu, entry)] = rule;
                else entryForAll[(menu, entry)] = rule;
            }
            // The price is cloned, so later changes to the caller's array do not reach the rule.
            // This also makes any rule price a new reference, which RebuildOwn reports as
            // repriced.
            if (price != null) rule.Price = (Cost[])price.Clone();
            if (hidden.HasValue) rule.Hidden = hidden;
            // Only the players the rule can affect are marked for an OwnView rebuild: the one
            // player, one team, or everyone.
            foreach (var s in sessions)
                if (who != null ? s == who : team < 0 || s.Team == team)
                    s.OwnDirty = true;
        }

        /// <summary>a player picks an entry of the open menu: pays for it and gets its item</summary>
        private void Choose(Session s, int menu, int entry)
        {
            // The answer starts as Refused, with menu and entry clamped to 0 or more, so every
            // early exit sends a well-formed reply.
            var answer = new MenuAnswer { Menu = Math.Max(0, menu), Entry = Math.Max(0, entry), Result = Answer.Refused, Missing = new Cost[0] };
            // Choices are limited to ChoicesASecond per second, at least 1 tick apart, and a
            // player can only choose from the menu that is open for them.
            var tooSoon = s.ChoseAt != 0 && Tick - s.ChoseAt < (uint)Math.Max(1d, Math.Round(TickRate / ChoicesASecond));
            if (tooSoon || Phase != MatchPhase.Playing || s.State.Out || menu < 0 || menu >= Defs.Menus.Count
                || s.Menu != menu || entry < 0 || entry >= Defs.Menus[menu].Entries.Count)
            {
                SendAnswer(s, answer);
                return;
            }
            // ChoseAt is set only once the request has passed those checks, so refused requests do
            // not start the cooldown.
            s.ChoseAt = Tick;
            var def = Defs.Menus[menu];
            var e = def.Entries[entry];
            Entry(s, menu, entry, out var price, out var hidden);
            // A hidden entry is refused exactly like an invalid one.
            if (hidden) { SendAnswer(s, answer); return; }
            var missing = new List<Cost>();
            // Missing lists the shortfall for each counter: a price of 10 on a counter holding 7
            // gives Amount 3.
            foreach (var cost in price)
                if (s.Counters[cost.Counter] < cost.Amount)
                    missing.Add(new Cost { Counter = cost.Counter, Amount = cost.Amount - s.Counters[cost.Counter] });
            if (missing.Count > 0)
            {
                answer.Result = Answer.TooDear;
                answer.Missing = missing.ToArray();
                Say(s.Name + " cannot pay for " + def.Name + "." + e.Id);
                SendAnswer(s, answer);
                return;
            }
            var item = Defs.Item(e.Item);
            // Wearable items are refused with HaveBetter when Better says the player's current one
            // should be kept; they skip the hotbar space check below.
            if (Wears(item) && !Better(s, item))
            {
                answer.Result = Answer.HaveBetter;
                SendAnswer(s, answer);
                return;
            }
            // An entry with Item 0 gives no item and needs no room.
            if (e.Item != 0 && !Wears(item) && (s.State.Hotbar == null || !Inventory.Fits(s.State.Hotbar, e.Item, e.Count, Defs, false)))
            {
                answer.Result = Answer.Full;
                SendAnswer(s, answer);
                return;
            }
            // Counters are paid only after every check has passed, so a refused choice costs
            // nothing.
            foreach (var cost in price) AddCount(s, cost.Counter, -cost.Amount);
            if (e.Item != 0) Hand(s, item, e.Count, false, out _);
            answer.Result = Answer.Bought;
            Say(s.Name + " bought " + def.Name + "." + e.Id);
            SendAnswer(s, answer);
            Raise("choice", () => Mod.Chose(this, s, def, e));
            // Dispatch runs after the Raise, once the purchase is complete.
            Dispatch();
        }

        private void SendAnswer(Session s, in MenuAnswer answer)
        {
            // Listeners are told before the network checks, so they see answers for sessions that
            // are not welcomed or have no peer.
            Answered?.Invoke(s, answer);
            if (!s.Welcomed || s.Peer == null) return;
            // The shared writer is reset first, because it may still hold an earlier message.
            writer.Reset();
            writer.Byte((byte)Msg.Event);
            writer.Byte((byte)EventKind.Answer);
            Codec.WriteAnswer(writer, in answer);
            // The answer goes on channel 0 with reliable, ordered delivery.
            s.Peer.Send(writer.Buffer, 0, writer.Length, 0, DeliveryMethod.ReliableOrdered);
        }

        public event Action<Session, MenuAnswer> Answered;

        /// <summary>what only this player sees: counters, menu, changed entries, craft, chest, words, bars and sheet</summary>
        private void RebuildOwn(Session s)
        {
            // Counters are cloned so later changes to the session do not alter a view that has
            // already been built. Version grows by one on each rebuild.
            var own = new OwnView { Version = s.Own.Version + 1, Counters = (int[])s.Counters.Clone(), Menu = s.Menu, Keeper = s.MenuKeeper, MenuSerial = s.MenuSerial };
            // With no entry rules at all, the scan over every entry of every menu is skipped and
            // Changes stays empty.
            if (entryForAll.Count + entryForTeam.Count + entryForPlayer.Count > 0)
            {
                for (var m = 0; m < Defs.Menus.Count; m++)
                    for (var i = 0; i < Defs.Menus[m].Entries.Count; i++)
                    {
                        Entry(s, m, i, out var price, out var hidden);
                        // Reference comparison: any price that comes from a rule is a cloned
                        // array, so it counts as repriced even when its amounts equal the default.
                        var repriced = price != Defs.Menus[m].Entries[i].Price;
                        if (hidden || repriced)
                            own.Changes.Add(new EntryChange { Menu = m, Entry = i, Hidden = hidden, Price = repriced ? price : null });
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
            // Clearing the flag marks the view current until something sets OwnDirty again.
            s.OwnDirty = false;
        }

        public int AddEngineText(string template)
        {
            // Engine texts must be added before the first session joins; after that the call
            // throws.
            if (sessions.Count > 0)
                throw new InvalidOperationException("an engine text is added before anyone joins: the games already have the table");
            // An empty Key is what EndWith uses to tell engine texts from the mode's own texts.
            Defs.Texts.Add(new TextDef { Key = "", Template = template });
            return Defs.Texts.Count - 1;
        }

        public bool EndWith(int engineText)
        {
            // Ending twice is not an error: an ended match returns false.
            if (Phase == MatchPhase.Over) return false;
            if (engineText < 0 || engineText >= Defs.Texts.Count || Defs.Texts[engineText].Key != "")
                throw new ArgumentException("not an engine text of this room");
            var text = new Text(engineText, Array.Empty<TextValue>());
            // The line history is replaced by the single engine line, so the view's Lines hold
            // only that text after the match ends.
            lines.Clear();
            lines.Add(("engine", text));
            foreach (var s in sessions) SendEvent(s, EventKind.Say, text);
            End(ResultKind.None, 0);
            log.Info("[" + Id + "] ended by the server: " + Defs.Texts[engineText].Template);
            return true;
        }

        /// <summary>what everyone in the match sees</summary>
        private void RebuildView()
        {
            // BeginsAt is set only while gathering once the minimum was reached: minReachedAt plus
            // GatherWait seconds in ticks, truncated, for example 200 ticks later for 10 seconds
            // at a TickRate of 20. ClosesAt is 0 unless the match is over.
            var v = new MatchView
            {
                Version = view.Version + 1, Phase = Phase, Needed = MinPlayers, Present = sessions.Count,
                BeginsAt = Phase == MatchPhase.Gathering && minReachedAt != 0 ? minReachedAt + (uint)(GatherWait * TickRate) : 0,
                Round = Round, ClockEnds = clockEnds, Result = result, Winner = winner,
                ClosesAt = Phase == MatchPhase.Over ? overUntil : 0,
                Background = background.Now, Music = music.Now, BackgroundSet = background.Set, MusicSet = music.Set,
            };
            // A null scoreboard shows no scores. A non-empty one lists its configured rows, with a
            // player's score read as 0 when none is stored. An empty one falls back to up to 8
            // team rows, or, without teams, up to 8 players in session order.
            if (scoreboard != null)
            {
                if (scoreboard.Count > 0)
                {
                    foreach (var row in scoreboard)
                        v.Scoreboard.Add(new ScoreRow { IsPlayer = row.IsPlayer, Who = row.Who, Score = row.IsPlayer ? (playerScores.TryGetValue((byte)row.Who, out var score) ? score : 0) : teamScores[row.Who] });
                }
                else if (teamScores.Length != 0)
                {
                    for (var t = 0; t < teamScores.Length && v.Scoreboard.Count < 8; t++)
                        v.Scoreboard.Add(new ScoreRow { Who = t, Score = teamScores[t] });
                }
                else
                {
                    foreach (var s in sessions)
                        if (v.Scoreboard.Count < 8)
                            v.Scoreboard.Add(new ScoreRow { IsPlayer = true, Who = s.Id, Score = PlayerScore(s) });
                }
            }
            // Only teams with a state are sent, each paired with its index.
            for (var i = 0; i < teamStates.Length; i++)
                if (teamStates[i] != null) v.TeamStates.Add((i, teamStates[i]));
            v.Counters.AddRange(countersShown);
            foreach (var line in lines) v.Lines.Add(line.Item2);
            v.Marker = marker;
            ViewBars(v);
            view = v;
            viewDirty = false;
        }

        /// <summary>
        /// Replaces the random source with one seeded from the value, so the same seed gives the
        /// same sequence of draws.
        /// </summary>
        public int Seed { set { chance = new Random(value); } }

        public IReadOnlyList<Animal> Animals { get { return animals; } }

        IReadOnlyList<Api.IMatchAnimal> Api.IMatch.Animals { get { return animals; } }

        public int WaysPlanned { get; private set; }

        /// <summary>
        /// Id 0 and ids past byId's length find no animal.
        /// </summary>
        private Animal FindAnimal(ushort id)
        {
            return id > 0 && id < byId.Length ? byId[id] : null;
        }

        /// <summary>the summed volume of the animals in the match</summary>
        public long AnimalVolume { get { return volume; } }

        /// <summary>checks the mode's animals and figures, then places the map's animals</summary>
        private void PlaceAnimals()
        {
            // Every definition and figure is checked before any map animal is placed. Map entries
            // are then checked one at a time while placing, so a bad kind later in the list throws
            // after earlier animals were placed.
            if (Defs.Animals.Count > Fauna.MostKinds)
                throw new InvalidOperationException(string.Format("{0}: a game declares at most {1} kinds of animal", Info.Id, Fauna.MostKinds));
            if (Defs.Figures.Count > 1000)
                throw new InvalidOperationException(string.Format("{0}: a game's animals are of at most {1} figures", Info.Id, 1000));
            if (Defs.Animals.Count > 0 && Info.ContentLevel < Fauna.ContentLevel)
                throw new InvalidOperationException(string.Format("{0}: a mode with animals needs content level {1}, and says {2}", Info.Id, Fauna.ContentLevel, Info.ContentLevel));
            if (Defs.Animals.Exists(k => k.Flies) && Info.ContentLevel < Fauna.FlightContentLevel)
                throw new InvalidOperationException(string.Format("{0}: a mode with animals that fly needs content level {1}, and says {2}", Info.Id, Fauna.FlightContentLevel, Info.ContentLevel));
            CheckBodyStates();
            CheckMoves();
            foreach (var figure in Defs.Figures)
            {
                var flaw = figure.Problem();
                if (flaw != null)
                    throw new InvalidOperationException(Info.Id + ": the figure '" + figure.Name + "' cannot be: " + flaw);
            }
            foreach (var def in Defs.Animals)
            {
                var flaw = def.Problem();
                if (flaw != null)
                    throw new InvalidOperationException(Info.Id + ": the animal '" + def.Name + "' cannot be: " + flaw);
                if (def.Figure < 0 || def.Figure >= Defs.Figures.Count)
                    throw new InvalidOperationException(Info.Id + ": the animal '" + def.Name + "' has no figure");
                if (def.Harms > 0 && !HasHealth)
                    throw new InvalidOperationException(Info.Id + ": the animal '" + def.Name + "' harms players, who have no health in this mode");
                if (def.Drops >= Defs.Things.Count)
                    throw new InvalidOperationException(Info.Id + ": the animal '" + def.Name + "' drops a kind of pickup the mode does not declare");
                if (!string.IsNullOrEmpty(def.Voice) && !Defs.HasSound(def.Voice))
                    throw new InvalidOperationException(Info.Id + ": the animal '" + def.Name + "' calls with \"" + def.Voice + "\", which is not one of the mode's sounds");
            }
            if (Map.Animals.Count > Fauna.Most)
                throw new InvalidOperationException(string.Format("{0}: a map starts with at most {1} animals", Info.Id, Fauna.Most));
            foreach (var p in Map.Animals)
            {
                if (p.Kind < 0 || p.Kind >= Defs.Animals.Count)
                    throw new InvalidOperationException(Info.Id + ": an animal on the map is of a kind the game does not declare");
                // When opened is set, the map's kinds are still checked but no animals are placed.
                if (opened != null) continue;
                var a = (Animal)PutAnimal(p.Kind, p.X, p.Y, p.Z, p.Yaw);
                // PutAnimal returns null once the match is over, and such an entry is skipped.
                if (a == null) continue;
                // A map animal with Stays above 0 wanders around its given home within that
                // radius; otherwise its home is where it starts and the radius is 0.
                a.HomeX = p.Stays > 0 ? p.HomeX : p.X;
                a.HomeZ = p.Stays > 0 ? p.HomeZ : p.Z;
                a.HomeRadius = p.Stays;
            }
        }

        /// <summary>Puts an animal of the given kind at a place, lifting it out of blocks if it can.</summary>
        public Api.IMatchAnimal PutAnimal(int kind, long x, long y, long z, ushort yaw)
        {
            if (kind < 0 || kind >= Defs.Animals.Count)
                throw new ArgumentException(Defs.Animals.Count == 0 ? "this mode declares no animals" : string.Format("there is no kind of animal {0}", kind));
            // No new animal is made once the match is over, and no error is raised.
            if (Phase == MatchPhase.Over) return null;    // the match is over: quietly refused
            if (animals.Count >= Fauna.Most)
                throw new InvalidOperationException(string.Format("at most {0} animals may be in a match at once: some must go first", Fauna.Most));
            var def = Defs.Animals[kind];
            var too = Fauna.LargerThanTheMap(def, World.SizeX, World.SizeY, World.SizeZ);
            if (too != null) throw new ArgumentException(too);
            if (volume + def.Volume > Fauna.MostVolume)
                throw new InvalidOperationException(Fauna.TooMuchVolume(volume + def.Volume, "this one"));
            // Yaw is masked to 12 bits, giving 0 to 4095.
            var a = new Animal
            {
                Room = this, Kind = kind, Def = def, Yaw = (ushort)(yaw & 0xFFF),
                Health = def.Health, Flying = def.FliesAlways, Right = def.HoldsRight, Left = def.HoldsLeft,
                Meter = Meters.Started(def.Meters),
            };
            StartMemory(a);
            a.Motion.X = x; a.Motion.Y = y; a.Motion.Z = z;
            // The place is checked before an id is taken, so an animal refused here uses no id and
            // is not added anywhere.
            if (!MakeRoom(a)) throw new ArgumentException("there is no room for the animal '" + def.Name + "' there: the place is inside blocks");
            // Ids wrap before Fauna.MostIds and skip 0 and any id in use. If every id were taken
            // this loop would not end, but the 4000-animal cap is what keeps that from happening.
            do nextAnimal = (ushort)(nextAnimal + 1 >= Fauna.MostIds ? 1 : nextAnimal + 1); while (FindAnimal(nextAnimal) != null);
            a.Id = nextAnimal;
            a.Born = Tick;
            // Thinking is spread over ticks by id: at a TickRate of 20 the step is id % 4, so
            // animal 6 first thinks at Tick + 3.
            a.ThinkAt = Tick + 1 + (uint)(a.Id % Math.Max(1, TickRate / 5));
            // The list, byId and volume are updated together; RemoveAnimal undoes all three.
            animals.Add(a); byId[a.Id] = a; volume += def.Volume;
            RecordAnimal(a);
            Say(string.Format("animal {0} {1}", def.Name, a.Id));
            return a;
        }

        private void RecordAnimal(Animal a)
        {
            // Placed true marks a new animal, while RecordChange sends the same record with Placed
            // false for an update.
            Record(new BlockOp { Kind = OpKind.Animal, Animal = a.State, Placed = true, By = 255 });
            foreach (var who in sessions)
                CountSent(who, a, 2);
            DoingTold(a);
        }

        private void RecordChange(Animal a)
        {
            Record(new BlockOp { Kind = OpKind.Animal, Animal = a.State, Placed = false, By = 255 });
            DoingTold(a);
        }

        /// <summary>perhaps a little above where it is: a few steps</summary>
        private bool MakeRoom(Animal a)
        {
            var t = a.Def.Tuning;
            // The tries are the animal's height rounded up to whole blocks (a ceiling by a 16-bit
            // shift), at least 1, plus 3.
            var tries = Math.Max(1, (a.Def.Height + Fix.One - 1) >> 16) + 3;
            // Each failed try moves the animal up to the bottom of the next whole cell, and a
            // final check follows the last lift. If every place overlaps blocks, the animal stays
            // lifted and false is returned.
            for (var tried = 0; tried <= tries; tried++)
            {
                if (!Motion.Overlaps(World, ref a.Motion, t)) return true;
                a.Motion.Y = Fix.Of(Fix.Cell(a.Motion.Y) + 1);
            }
            return !Motion.Overlaps(World, ref a.Motion, t);
        }

        private void CheckAnimal(Animal a)
        {
            // Rejects null, removed animals, and animals that belong to another room.
            if (a == null || a.Gone || a.Room != this)
                throw new InvalidOperationException("that animal is no longer in the match");
        }

        /// <summary>Take an animal out of the match</summary>
        public void RemoveAnimal(Animal a)
        {
            // Removing an animal that is already gone, or null, does nothing.
            if (a is null || a.Gone) return;
            if (a.Ridden) UnseatAll(a, "gone");
            a.Gone = true;
            // The byId slot is cleared only if it still points at this animal, so a newer animal
            // already holding that id is not unlinked.
            animals.Remove(a); if (byId[a.Id] == a) byId[a.Id] = null; volume -= a.Def.Volume;
            // The carry link is cleared on both sides so the carrier does not keep a removed
            // animal.
            if (a.Carrier != null) { a.Carrier.CarriedAnimal = null; a.Carrier = null; }
            // The record carries only the id, Carrier 255 and Gone, which is all that is needed to
            // take the animal away.
            Record(new BlockOp { Kind = OpKind.Animal, Animal = new AnimalState { Id = a.Id, Carrier = 255 }, Gone = true, By = 255 });
            Say(string.Format("animal gone {0}", a.Id));
        }

        /// <summary>tells an animal where to go, whom to follow or flee, or where its home is</summary>
        public void TellAnimal(Animal a, AnimalMove move, Api.AnimalAim aim, int amount)
        {
            CheckAnimal(a);
            if (a.Def.Pushed && move != AnimalMove.Stand) throw new InvalidOperationException("a " + a.Def.Name + " is moved by what kicks it: use a:push or a:move");
            var who = aim.Player as Session;
            var other = aim.Animal as Animal;
            if (aim.Player != null && (who == null || !sessions.Contains(who)))
                throw new ArgumentException("that player is not in the match");
            if (aim.Animal != null && (other == null || other.Gone || other.Room != this))
                throw new ArgumentException("that animal is no longer in the match");
            if (other == a)
                throw new ArgumentException("an animal cannot follow or flee from itself");
            if (move == AnimalMove.Follow && who == null && other == null)
                throw new ArgumentException("an animal follows a player or another animal, not a place: send it to a place with go");
            if (amount < 0) throw new ArgumentException("a distance or a speed cannot be below 0");
            var nothing = who == null && other == null;
            // already is true when the order repeats the current one; for a place Go it also needs
            // the same X and Z, and for Wander the same radius and home, with the home ignored
            // when the radius is 0.
            var already = a.Told && a.Move == move && a.ToPlayer == who && a.ToAnimal == other;
            if (already && nothing && move == AnimalMove.Go)
                already = a.ToX == aim.X && a.ToZ == aim.Z;
            if (already && move == AnimalMove.Wander)
                already = a.HomeRadius == amount && (amount == 0 || a.HomeX == aim.X && a.HomeZ == aim.Z);
            // any move but stop wakes the animal first
            if (move != AnimalMove.Stand) WakeAnimal(a);
            // Distance and GoSpeed are applied before the repeat check, so resending the same
            // order can still change them without resetting the path.
            a.Told = true;
            // A Follow amount of 0 uses FollowsWithin as the distance.
            if (move == AnimalMove.Follow) a.Distance = amount > 0 ? amount : FollowsWithin;
            if (move == AnimalMove.Go)
            {
                // GoSpeed is in fixed units per second, from 0 to 12 blocks a second.
                if (amount > Fix.From(12d)) throw new ArgumentException(string.Format("an animal moves at 0 to {0} blocks a second", 12));
                a.GoSpeed = amount;
            }
            if (already) return;
            a.Move = move; a.ToPlayer = who; a.ToAnimal = other;
            // A target place is stored only for orders without a player or animal aim, and not for
            // Wander, which uses the aim as its home instead.
            if (nothing && move != AnimalMove.Wander) { a.ToX = aim.X; a.ToY = aim.Y; a.ToZ = aim.Z; }
            if (move == AnimalMove.Wander) { a.HomeX = aim.X; a.HomeZ = aim.Z; a.HomeRadius = amount; }
            EndSwoop(a);
            // A real change drops any swoop and the planned path, so the animal plans again from
            // scratch.
            StartAfresh(a);
        }

        /// <summary>what a new told thing knows: nothing of the way it goes</summary>
        private static void StartAfresh(Animal a)
        {
            // -1 means no index for FleeWay and BlockedWay, and 0 means no pending time for the
            // tick fields.
            a.Way.Clear(); a.WayAt = 0; a.PlanAt = 0; a.WaitUntil = 0;
            a.FleeWay = -1; a.Going = false; a.Homeward = false;
            a.BlockedWay = -1; a.BlockedSince = 0;
            a.HoverSet = a.HoverThere = false;
            a.Climbing = false; a.ClimbedUntil = 0; a.WantAt = 0;
        }

        /// <summary>let the thing choose what it does now and then</summary>
        public void FreeAnimal(Animal a) { CheckAnimal(a); a.Told = false; }
    }
}
