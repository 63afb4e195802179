/*
 * judges arrows against players and animals, bends shots by an item's spread and leads animal
 * shots at moving players, lets players pick a character and layers its stats, and keeps the
 * server's chests. each chest state lives in `chests` under its lower cell. a timed job sits in
 * both `chestsDue`, sorted by due tick, and `chestDueAt`, which maps a cell to its tick, and every
 * add or removal touches both so the sorted entry can be found again. `Settle` counts work up to
 * the current tick and runs before contents are read, moved, packed or planned. dug chests that
 * keep their contents ride in a player's `Packs` list until placed, dropped or saved.
 */
using System;
using System.Collections.Generic;
using Vellevan.Api;
using Vellevan.Core;
using Vellevan.Net;
using LiteNetLib;

namespace Vellevan.Server
{
    public sealed partial class Room : IMatch, IAtlasMatch, IBreathMatch, IChestMatch, IEquipMatch, IHoldingMatch,
        IScreensMatch, IShootingMatch, ISiteMatch, IToolsMatch, IWordsMatch
    {
        // one arrow against one target. true when it should land, the draw and
        // luck handed back for Struck's sake.
        private bool ArrowLands(Arrow a, Session met, Animal beast, out double drawn, out double luck) {
            // the shooter counts for accuracy and the miss report only while its session is still
            // in the room; `a.Shooter` itself still seeds the draw and is named in `Struck`.
            Session shooter = a.Shooter != null && sessions.Contains(a.Shooter) ? a.Shooter : null;
            // the shooter's draw comes from the shooting animal where there is one, else the
            // shooting player, else a fixed value.
            int shooterD = a.ByAnimal != null ? Chance.Animal((int)a.ByAnimal.Id)
                : (a.Shooter != null ? Chance.Player((int)a.Shooter.Id) : 131072);
            // the target's draw is the player's where `met` is set, otherwise the animal's, so
            // `beast` must be set whenever `met` is null.
            int draw = met != null ? Chance.Player((int)met.Id) : Chance.Animal((int)beast.Id);
            // a shot from a living animal is measured by that animal's accuracy;
            // otherwise by the stat of the player who shot it.
            double acc = a.ByAnimal != null && !a.ByAnimal.Gone ? AccuracyOf(a.ByAnimal)
                : shooter != null ? StatOf(shooter, Stat.Accuracy) : 1;
            // dodge follows the same choice as the draw: the player's stat, otherwise the animal's
            // own.
            double dodge = met != null ? StatOf(met, Stat.Dodge) : DodgeOf(beast);
            bool hit;
            (hit, drawn, luck) = Judged(a.Bow.Chance, a.Seq != 0 ? a.Seq : a.Born, shooterD, draw, acc, dodge, a.Bow.Damage);
            if (hit) return true;
            // a miss marks the target as passed, so it spends its chance once.
            a.Passed ??= new List<int>(); a.Passed.Add(draw);
            // `Miss` gets the shooter only when it is still present, while the strike below names
            // `a.Shooter` as it stands.
            Miss(shooter, a.ByAnimal, met, beast, a.Bow);
            Struck?.Invoke(new Strike { By = a.Shooter, Target = met, Animal = beast, Seq = a.Seq, Tick = Tick, Arrow = true, Missed = true, ShotBy = a.ByAnimal });
            return false;
        }

        // whether a target already spent its chance on this arrow by a miss.
        private static bool Passes(Arrow a, int who) => a.Passed != null && a.Passed.Contains(who);

        // turns a flight away from straight by the item's spread, drawn from the
        // player's own chance; unmoved where the item keeps no spread at all.
        private static Flight Spread(Flight f, ItemDef item, int power, uint seq, Session s) {
            // a spread of zero or less leaves the flight exactly as given.
            if (item.Spread <= 0) return f;
            // `off` is the angle away from straight and `round` the angle about the line of
            // flight, both from the player's own chance, so the same seq and player turn the shot
            // the same way.
            var (off, round) = Chance.Spread(item.Spread, power, seq, Chance.Player((int)s.Id));
            double ux = f.VX, uy = f.VY, uz = f.VZ;
            // `m` is the flight's speed in its own integer units; a speed under 1 cannot be made a
            // direction, so such a flight is returned unturned.
            double m = Math.Sqrt(ux * ux + uy * uy + uz * uz);
            if (m < 1) return f;
            (ux, uy, uz) = Turned(ux / m, uy / m, uz / m, off, round);
            f.VX = (int)Math.Round(ux * m);
            f.VY = (int)Math.Round(uy * m);
            f.VZ = (int)Math.Round(uz * m);
            return Combat.Rounded(f);
        }

        // the direction turned: off off from where it was, rolled round it by round.
        private static (double, double, double) Turned(double x, double y, double z, double off, double round) {
            // `(-z, 0, x)` is level and at a right angle to the direction, since its dot product
            // with `(x, y, z)` is `-zx + xz = 0`.
            double ax = -z, az = x;
            double n = Math.Sqrt(ax * ax + az * az);
            // a shot straight up or down has no level part, so the x axis is taken instead of
            // dividing by nearly zero.
            if (n < 1e-9) { ax = 1; az = 0; n = 1; }
            ax /= n; az /= n;
            // the player's up, forward crossed with that axis.
            double ux = y * az, uy = z * ax - x * az, uz = -y * ax;
            double c = Math.Cos(off), s = Math.Sin(off);
            double cr = Math.Cos(round), sr = Math.Sin(round);
            // the result is `d·cos(off) + (a·cos(round) + u·sin(round))·sin(off)`. `a` and `u` are
            // unit length and at right angles to `d`, so the result is unit length and lies `off`
            // away from `d`. `off = 0` returns the direction unchanged, and `round = 0` turns it
            // purely sideways along the level axis.
            return (x * c + (ax * cr + ux * sr) * s,
                    y * c + uy * sr * s,
                    z * c + (az * cr + uz * sr) * s);
        }

        // leads an animal's shot at a moving player by the flight time,
        // guessed twice from where the target will be.
        private void Lead(Animal a, AnimalAim at, ItemDef item, long ox, long oy, long oz, ref long tx, ref long ty, ref long tz) {
            // the lead factor comes from the animal's shooting def; zero or an absent def means
            // the shot is aimed where the target stands.
            double f = a.Def.Shoots?.Leads ?? 0;
            // only a player target is led, and only with an item that has a flight speed.
            if (f <= 0 || at.Player is not Session t || item.Speed <= 0) return;
            var tm = t.State.Motion;
            // a target with no level motion needs no lead; height is never led.
            if (tm.UX == 0 && tm.UZ == 0) return;
            // `gx` and `gz` keep the first aim point, so each guess is that point plus motion over
            // the flight time and guesses do not pile up.
            long gx = tx, gz = tz;
            // the first pass times the flight to where the player is now, and the second times it
            // to the point the first pass led to.
            for (int i = 0; i < 2; i++) {
                double dt = FlightSeconds((tx - ox) / 65536.0, (ty - oy) / 65536.0, (tz - oz) / 65536.0, item, TickRate);
                tx = gx + (long)(tm.UX * dt * f);
                tz = gz + (long)(tm.UZ * dt * f);
            }
        }

        public bool Become(Session s, string name) {
            // the name must match a character def exactly; an unknown name throws rather than
            // returning false.
            int ix = Defs.CharacterDefs.FindIndex(c => c.Name == name);
            if (ix < 0) throw new ArgumentException("there is no character \"" + name + "\"");
            var def = Defs.CharacterDefs[ix];
            // asking for the character already held only ends picking and succeeds, without
            // reapplying look, health or kit.
            if (s.Character == ix) { EndPicking(s); return true; }
            // a character that lists teams needs the player on a valid team whose id is in that
            // list; one with no teams is open to all.
            if (def.Teams.Length > 0 && (s.Team < 0 || s.Team >= Lobby.TeamIds.Length
                || Array.IndexOf(def.Teams, Lobby.TeamIds[s.Team]) < 0)) return false;
            // `Max` counts other players already holding the character, so with `Max` 2 and two
            // others on it the request fails.
            if (def.Max > 0 && sessions.FindAll(o => o != s && o.Character == ix).Count >= def.Max) return false;
            string from = s.Character >= 0 ? Defs.CharacterDefs[s.Character].Name : null;
            // the mod may refuse; it is told the old character's name, or null when there was
            // none.
            if (!Mod.Becoming(this, s, name, from)) return false;
            s.Character = ix;
            bool roster = Defs.PlayerConditions.Contains(name);
            if (roster) rosterDirty = true;
            if (def.Look.Length > 0) SetLook(s, def.Look);
            // a character with its own health raises the cap and fills the player to it.
            if (def.Health > 0 && HasHealth) { SetMaxHealth(s, def.Health); s.Health = s.MostHealth; }
            if (def.Kit.Length > 0) Refill(s, def.Kit);
            ApplyStats(s, false);
            HearAttributes(s);
            // health is filled once more after attributes are heard, where an attribute sets most
            // health, so the cap those attributes give is the one filled to.
            if (Attrs.MostHealth != null && HasHealth) s.Health = s.MostHealth;
            Say(s.Name + " became " + name);
            // picking ends before others are checked, because this player's new character can fill
            // a character to its `Max` for them.
            EndPicking(s);
            PicksChanged();
            return true;
        }

        private void StartPicking(Session s)
        {
            // picking only happens under the pick rule and when there is at least one character.
            if (Defs.CharacterRule != CharacterRule.Pick || Defs.CharacterDefs.Count == 0) return;
            s.Picking = true;
            // refusals are forgotten on each fresh pick, so characters refused earlier can be
            // tried again.
            s.PickRefused = 0;
            SendPick(s);
        }

        private void PickAgain(Session s)
        {
            // picking again after this point only happens where the defs allow it.
            if (Defs.PickAgain) StartPicking(s);
        }

        private void EndPicking(Session s)
        {
            // a player not picking gets no message, so ending twice sends once.
            if (!s.Picking) return;
            s.Picking = false;
            SendPick(s);
        }

        // the characters a player cannot pick now, one bit each: barred by
        // team, already full, or refused before.
        public uint PickGrey(Session s)
        {
            uint grey = 0;
            // only the first 32 characters fit in the mask; any beyond that are never greyed here.
            for (int i = 0; i < Defs.CharacterDefs.Count && i < 32; i++)
            {
                var c = Defs.CharacterDefs[i];
                bool team = c.Teams.Length == 0 || (s.Team >= 0 && s.Team < Lobby.TeamIds.Length
                    && Array.IndexOf(c.Teams, Lobby.TeamIds[s.Team]) >= 0);
                bool room = c.Max <= 0 || sessions.FindAll(o => o != s && o.Character == i).Count < c.Max;
                // e.g. characters 0 and 2 barred give a mask of 0b101, which is 5.
                if (!team || !room || (s.PickRefused & (1u << i)) != 0) grey |= 1u << i;
            }
            return grey;
        }

        public void Pick(Session s, int i)
        {
            // picks from players not picking, or outside the list and the 32 bits, are ignored.
            if (!s.Picking || i < 0 || i >= Defs.CharacterDefs.Count || i >= 32) return;
            // a greyed choice is refused at once, and the screen is resent so the client matches
            // again.
            if ((PickGrey(s) & (1u << i)) != 0) { SendPick(s); return; }
            if (!Become(s, Defs.CharacterDefs[i].Name))
            {
                // a character that `Become` turned down is marked refused, so it shows greyed
                // until picking starts again.
                s.PickRefused |= 1u << i;
                SendPick(s);
            }
        }

        private void SendPick(Session s)
        {
            uint grey = PickGrey(s);
            // the mask is kept as sent even when nothing goes over the network, and `PicksChanged`
            // compares against it.
            s.PickGreySent = grey;
            // listeners hear every pick screen, including those for players not yet welcomed or
            // with no peer.
            PickSent?.Invoke(s, s.Picking, grey);
            if (!s.Welcomed || s.Peer == null) return;
            // the message is the event byte, the pick kind, whether picking is on, then the grey
            // mask, sent reliably and in order on channel 0.
            writer.Reset();
            writer.Byte((byte)Msg.Event);
            writer.Byte((byte)EventKind.Pick);
            writer.Bool(s.Picking);
            writer.UInt(grey);
            s.Peer.Send(writer.Buffer, 0, writer.Length, 0, DeliveryMethod.ReliableOrdered);
        }

        // resends the pick screen to those whose greyed characters changed.
        private void PicksChanged()
        {
            foreach (var s in sessions)
                if (s.Picking && PickGrey(s) != s.PickGreySent) SendPick(s);
        }

        /// <summary>
        /// carries the player, whether they are picking, and the grey mask sent to them.
        /// </summary>
        public event Action<Session, bool, uint> PickSent;

        private void FirstCharacter(Session s)
        {
            // under the first rule every player is given the first character, without the mod
            // being asked.
            if (Defs.CharacterRule != CharacterRule.First || Defs.CharacterDefs.Count == 0) return;
            s.Character = -1;
            var def = Defs.CharacterDefs[0];
            s.Character = 0;
            if (def.Look.Length > 0) SetLook(s, def.Look);
            if (def.Health > 0 && HasHealth) { SetMaxHealth(s, def.Health); s.Health = s.MostHealth; }
            if (def.Kit.Length > 0) Refill(s, def.Kit);
            // unlike `Become`, this applies stats with `true` and hears no attributes.
            ApplyStats(s, true);
        }

        private double CharacterLayer(Session s, Stat stat, double v)
        {
            // a number set by an attribute replaces the character's own value for that stat.
            var a = AttributeNumber(s, stat);
            if (a != null) return Apply(stat, v, a.Value);
            if (s.Character < 0 || s.Character >= Defs.CharacterDefs.Count) return v;
            var c = Defs.CharacterDefs[s.Character];
            // movement and reach are ratios to the base value, so a walk of 6 over a base walk of
            // 4 gives 1.5. the other stats are used as the def gives them, and any stat not named
            // leaves `v` unchanged.
            double? n = stat switch
            {
                Stat.Walk => c.Walk / Defs.BaseWalk,
                Stat.Run => c.Run / Defs.BaseRun,
                Stat.Sneak => c.Sneak / Defs.BaseSneak,
                Stat.Jump => c.Jump / Defs.BaseJump,
                Stat.Reach => c.Reach / Fix.ToFloat(Defs.World.Reach),
                Stat.Dig => c.Dig,
                Stat.Damage => c.Damage,
                Stat.Protection => c.Protection,
                Stat.Regen => c.Regen,
                Stat.Accuracy => c.Accuracy,
                Stat.Dodge => c.Dodge,
                _ => null,
            };
            return n == null ? v : Apply(stat, v, n.Value);
        }

        private Cell ChestCellOf(Cell c)
        {
            // a cell holding an upper form belongs to the chest in the cell below it, so both
            // halves of a tall block share one state.
            if (!World.Inside(c) || !World.FormIn(c).Upper) return c;
            return c.Offset(0, -1, 0);
        }

        public ChestState ChestIn(Cell c, bool make = false) => ChestAt(c, make);

        private ChestState ChestAt(Cell c, bool make) {
            // cells outside the world never hold a chest.
            if (!World.Inside(c)) return null;
            c = ChestCellOf(c);
            var block = World.Get(c);
            if (chests.TryGetValue(c, out var s)) {
                if (s.Kind == block) return s;
                // a state whose block kind no longer matches is dropped through `ChestGone`, which
                // lays what it held, and a new one may be made below.
                ChestGone(s); // changed under it
            }
            if (!make) return null;
            var def = Defs.Block(block);
            // only blocks that hold things or remember something get a state.
            if (!def.HoldsThings && def.Remembers == null) return null;
            // `Since` starts at the current tick so a new chest owes no past work.
            var made = new ChestState(c, def) { Since = Tick };
            if (def.Remembers != null) made.Memory = new Memory(def.Remembers);
            chests[c] = made;
            return made;
        }

        // work done since the work was last counted, up to this tick.
        private void Settle(ChestState c)
        {
            // `Since` moves to now even when no time has passed; e.g. `Since` 100 at tick 160 runs
            // 60 ticks of work.
            long ticks = Tick - c.Since;
            c.Since = Tick;
            if (ticks > 0) Work(c, ticks);
        }

        // runs a chest's work for the given ticks and raises what it made.
        private void Work(ChestState c, long ticks)
        {
            var def = Defs.Block(c.Kind);
            // blocks without work do nothing, not even a repaint.
            if (!Chests.Works(def, Defs)) return;
            // `chestMade` is a field reused by every call. `Advance` fills it with a count per
            // recipe index, so it is only read before the next `Work`.
            chestMade.Clear();
            Chests.Advance(c, def, Defs, ticks, TickRate, chestMade);
            // the look is checked even when nothing was made, so a fire going out still changes
            // the block.
            Lit(c, def);
            if (chestMade.Count == 0) return;
            var at = c.Cell;
            foreach (var made in chestMade)
            {
                var recipe = Defs.Recipes[made.Key];
                int n = made.Value;
                // the cell, recipe and count are copied into locals so that the raised call keeps
                // this entry's values.
                Raise("made", () => Mod.StationMade(this, at, recipe, n));
            }
            // watchers are marked only when something was made.
            Viewers(c);
        }

        // whether the chest's form keeps up with the work it is doing, so that
        // the look of the block is the look of the work.
        private void Lit(ChestState c, BlockDef def)
        {
            // only blocks with a "lit" state change their look with work.
            int lit = def.StateIndex("lit");
            if (lit < 0) return;
            int off = def.StateIndex("off");
            // an idle chest shows "off" where the block has one, otherwise state 0.
            int want = Chests.Working(c, def, Defs) ? lit : (off >= 0 ? off : 0);
            // repainted only where the form is still the chest's own.
            var form = World.FormIn(c.Cell);
            if (form.Kind == c.Kind && form.State != want) SetStateAt(c.Cell, want);
        }

        // this chest's next point, as a tick, weighing the clocks of all its
        // work; queued for when that tick comes.
        private void Plan(ChestState c)
        {
            // the sorted set is keyed by due tick and cell, so the old tick has to be fetched from
            // the map to remove the old entry.
            if (chestDueAt.TryGetValue(c.Cell, out var old))
            {
                chestsDue.Remove((old, c.Cell.X, c.Cell.Y, c.Cell.Z));
                chestDueAt.Remove(c.Cell);
            }
            var def = Defs.Block(c.Kind);
            // chests with no work, or with no next point (`Next` below 0), are left with no entry.
            if (!Chests.Works(def, Defs)) return;
            long at = Chests.Next(c, def, Defs, TickRate);
            if (at < 0) return;
            // e.g. at tick 1000 with the next point 40 ticks away, the chest is due at 1040; sums
            // past the unsigned range are held at its top.
            uint due = (uint)Math.Min(uint.MaxValue, Tick + at);
            chestsDue.Add((due, c.Cell.X, c.Cell.Y, c.Cell.Z));
            chestDueAt[c.Cell] = due;
        }

        // the open menus that show this chest mark it once to its watchers.
        private void Viewers(ChestState c) {
            foreach (var w in sessions)
                if (w.Chest >= 0 && w.ChestCell == c.Cell) w.OwnDirty = true;
        }

        // a chest's contents changed: its work and plan are brought up to date.
        private void ChestChanged(ChestState c)
        {
            // zero ticks counts no time, but the block's look is checked again against the new
            // contents.
            if (Chests.Works(Defs.Block(c.Kind), Defs)) Work(c, 0);
            Plan(c);
            Viewers(c);
        }

        private void ChestsStep()
        {
            // the set is ordered by due tick first, so `Min` is always the earliest chest due.
            while (chestsDue.Count > 0)
            {
                var first = chestsDue.Min;
                // the first entry still in the future ends the pass, because every later entry is
                // due no sooner.
                if (first.Item1 > Tick) break;
                chestsDue.Remove(first);
                var cell = new Cell(first.Item2, first.Item3, first.Item4);
                chestDueAt.Remove(cell);
                // an entry whose chest has gone is just dropped; a live one is settled and planned
                // again.
                if (chests.TryGetValue(cell, out var c)) { Settle(c); Plan(c); Viewers(c); }
            }
            // open chests close when the match is not playing, the player is out, or the chest is
            // out of reach or no longer there.
            foreach (var s in sessions)
                if (s.Chest >= 0 && (Phase != MatchPhase.Playing || s.State.Out || !ChestHere(s)))
                {
                    CloseChest(s);
                }
        }

        // whether any block keeps what it holds when it is dug.
        private bool AnyPacks => anyPacks ??= Defs.Blocks.Exists(b => b.KeepsContents);

        // where the chests' own clocks silence while the world is still: ticks
        // from here are caught up when the world stirs again.
        private void ChestsStill(long worldStep) {
            // only the first still point is kept, so repeated calls while still do not shorten the
            // catch up.
            if (chestsStillSince < 0) chestsStillSince = worldStep;
        }
        private void ChestsWake(long worldStep) {
            if (chestsStillSince < 0) return;
            // e.g. still from step 500 and woken at 800 gives 300 ticks to catch up.
            long ticks = worldStep - chestsStillSince;
            chestsStillSince = -1;
            CatchUp(ticks);
        }
        private void CatchUp(long ticks) {
            if (ticks <= 0 || chests.Count == 0) return;
            // a copy of the chests is walked, so chests added or removed by raised events do not
            // break the loop.
            foreach (var c in new List<ChestState>(chests.Values)) {
                if (!Chests.Works(Defs.Block(c.Kind), Defs)) continue;
                // work up to now is counted first, then the still ticks are run on top, and then
                // the next point is planned from the result.
                Settle(c); Work(c, ticks); Plan(c);
            }
        }

        private bool ChestHere(Session s)
        {
            // `s.Chest` holds the block id that was opened, so a block swapped in the cell ends
            // the view.
            if (!World.Inside(s.ChestCell) || World.Get(s.ChestCell) != s.Chest) return false;
            // the player may stand up to two cells beyond the usual reach before the chest closes.
            return ToCell(s, s.ChestCell) <= Fix.ToFloat(Defs.World.Reach) + 2;
        }

        private bool OpenChest(Session s, Cell at) {
            // false means the cell is not a chest; true means the press was taken as a chest press
            // even when nothing opens.
            if (!World.Inside(at)) return false;
            at = ChestCellOf(at);
            var def = Defs.Block(World.Get(at));
            if (!def.HoldsThings) return false;
            if (!Edits.InReach(World, at, ref s.State.Motion, s.State.ReachBoost)) return true;
            // one ask every so often, so holding the button asks once.
            uint gap = (uint)Math.Max(1, Math.Round(TickRate / 4.0));
            if (s.ChestAskedAt != 0 && Tick - s.ChestAskedAt < gap) return true;
            s.ChestAskedAt = Tick;
            if (Phase != MatchPhase.Playing || s.State.Out || ByHand) return true;
            // pressing on the chest already open does nothing more.
            if (s.Chest >= 0 && s.ChestCell == at) return true;
            bool open;
            try { open = Mod.OpenAsked(this, s, at); }
            catch (Exception e) { log.Warn("[" + Id + "] " + Info.Id + ": open failed: " + e.Message); open = false; }
            if (!open) return true;
            // other menus close first, so only the chest is open.
            CloseMenu(s);
            CloseCraft(s);
            // the state is made on opening, then brought up to date and planned before the player
            // sees it.
            var c = ChestAt(at, make: true);
            Settle(c);
            Plan(c);
            s.Chest = def.Id;
            s.ChestCell = at;
            // the serial rises on every open and close, so the client can tell one opening from
            // the next even at the same cell.
            s.ChestSerial++;
            s.OwnDirty = true;
            return true;
        }

        public void CloseChest(Session s)
        {
            // closing with nothing open changes nothing and sends nothing.
            if (s.Chest < 0) return;
            s.Chest = -1;
            s.ChestSerial++;
            s.OwnDirty = true;
        }

        private void ChestInput(Session s, in PlayerInput input)
        {
            // a move is applied before a close, so one input can do both.
            if (input.Chest.Move != InvMove.None) MoveInChest(s, input.Chest);
            if (input.ChestClose) CloseChest(s);
        }

        private void MoveInChest(Session s, ChestMove m)
        {
            if (s.Chest < 0 || Phase != MatchPhase.Playing || s.State.Out || !ChestHere(s)) return;
            // moves are counted per whole second of ticks; e.g. tick 45 at 20 ticks a second is
            // second 2. moves past 20 in one second are dropped.
            uint sec = Tick / (uint)Math.Max(1, TickRate);
            if (sec != s.ChestSecond) { s.ChestSecond = sec; s.ChestMoves = 0; }
            if (++s.ChestMoves > 20) return;
            var c = ChestAt(s.ChestCell, make: true);
            if (c == null) return;
            Settle(c);
            var def = Defs.Block(c.Kind);
            // items, counts and states are copied before the move, so a refusal can put them back.
            var before = (byte[])c.Items.Clone();
            var befC = (int[])c.Counts.Clone();
            var befS = c.States != null ? (ItemState[])c.States.Clone() : null;
            // `Apply` returns the hotbar after the move and fills `chestChanged` with each item's
            // net change.
            var hot = Chests.Apply(c, def, s.State.Hotbar, ref m, Defs, chestChanged);
            if (chestChanged.Count == 0 && hot == s.State.Hotbar) return;
            // a refusal by the mod keeps the chest where it stood.
            if (chestChanged.Count > 0 && Mod.HearsChests && !Allowed(s, c.Cell))
            {
                Chests.Restore(c, before, befC, befS);
                // the player's view is marked so the client drops the refused move; the hotbar is
                // left unchanged too.
                s.OwnDirty = true;
                return;
            }
            // the hotbar is only taken once the move stands.
            s.State.Hotbar = hot;
            ChestChanged(c);
        }

        // the mod is asked once for every item put into a chest and once for
        // every one taken out.
        private bool Allowed(Session s, Cell at)
        {
            try
            {
                // each entry is one item kind with its net change, so the mod is asked once per
                // kind with the whole count. a single refusal refuses the whole move, and an error
                // from the mod is logged and counts as a refusal.
                foreach (var changed in chestChanged)
                {
                    byte item = changed.Key;
                    int d = changed.Value;
                    if (d > 0 && !Mod.PutAsked(this, s, at, item, d)) return false;
                    if (d < 0 && !Mod.TakeAsked(this, s, at, item, -d)) return false;
                }
                return true;
            }
            catch (Exception e) { log.Warn("[" + Id + "] " + Info.Id + ": put or take failed: " + e.Message); return false; }
        }

        private void OwnChest(Session s, OwnView o)
        {
            // the serial is copied even when the chest is closed, so the client still sees the
            // close.
            o.ChestSerial = s.ChestSerial;
            if (s.Chest < 0 || !chests.TryGetValue(s.ChestCell, out var c)) return;
            o.Chest = s.Chest;
            o.ChestCell = s.ChestCell;
            // the arrays are copies, so the view never shares them with the live chest.
            o.ChestItems = (byte[])c.Items.Clone();
            o.ChestCounts = (int[])c.Counts.Clone();
            o.ChestStates = c.States != null ? (ItemState[])c.States.Clone() : null;
            o.ChestMaking = c.Making;
            o.ChestMadeTicks = c.MadeTicks;
            o.ChestBurnLeft = c.BurnLeft;
            o.ChestBurnTotal = c.BurnTotal;
            o.ChestWorking = Chests.Working(c, Defs.Block(c.Kind), Defs);
            o.ChestSince = c.Since;
        }

        // a cell changed: a chest whose block is no longer there is gone.
        private void ChestCellChanged(Cell cell)
        {
            if (!chests.TryGetValue(cell, out var c)) return;
            // the same kind still in the cell keeps the chest; a different kind, or a cell outside
            // the world, ends it.
            if (World.Inside(cell) && World.Get(cell) == c.Kind) return;
            ChestGone(c);
        }

        // forgets a chest, closes it for its viewers and lays what it held
        // where it stood.
        private void ChestGone(ChestState c)
        {
            // the chest leaves the map, the sorted set and the due map together, so no timed entry
            // points at it.
            chests.Remove(c.Cell);
            if (chestDueAt.TryGetValue(c.Cell, out var due))
            {
                chestsDue.Remove((due, c.Cell.X, c.Cell.Y, c.Cell.Z));
                chestDueAt.Remove(c.Cell);
            }
            foreach (var s in sessions)
                if (s.Chest >= 0 && s.ChestCell == c.Cell) CloseChest(s);
            // while restoring, or once the match is over, contents vanish and nothing is laid.
            if (restoring || Phase == MatchPhase.Over) return;
            long x = Fix.MiddleOf(c.Cell.X), y = Fix.MiddleOf(c.Cell.Y), z = Fix.MiddleOf(c.Cell.Z);
            for (int i = 0; i < c.Items.Length; i++)
                if (c.Counts[i] > 0 && c.Items[i] != 0) Lay(c.Items[i], c.Counts[i], x, y, z);
        }

        private void ForgetChests()
        {
            // unlike `ChestGone`, nothing is laid; every view is closed.
            chests.Clear();
            chestsDue.Clear();
            chestDueAt.Clear();
            foreach (var s in sessions) CloseChest(s);
        }

        // the item that places this block, 0 where there is none.
        private byte BlockItem(ushort kind)
        {
            // the first block item for the kind is taken where several exist.
            var item = Defs.Items.Find(i => i.Kind == ItemKind.Block && i.Block == kind);
            if (item == null) return 0;
            return item.Id;
        }

        // takes a chest that keeps its contents off its cell as it is dug,
        // or null where there is nothing worth keeping.
        private ChestState Unhook(Cell at, ushort kind)
        {
            // only blocks that keep their contents are taken up, and only inside the world.
            if (!Defs.Block(kind).KeepsContents || !World.Inside(at)) return null;
            at = ChestCellOf(at);
            if (!chests.TryGetValue(at, out var c) || c.Kind != kind) return null;
            Settle(c);
            bool remembered = false;
            // memory differing from its starting values counts as worth keeping, as do items, work
            // in hand or fuel still burning.
            if (c.Memory != null)
                for (int i = 0; i < c.Memory.Count; i++)
                    remembered |= !c.Memory[i].Same(ref c.Memory.Names[i].Start);
            // a chest with nothing worth keeping returns null and stays in `chests`.
            if (c.Empty && c.Making < 0 && c.BurnLeft <= 0 && !remembered) return null;
            // it is removed like `ChestGone` does it, but its contents are kept in the state
            // rather than laid.
            chests.Remove(at);
            if (chestDueAt.TryGetValue(at, out var due))
            {
                chestsDue.Remove((due, at.X, at.Y, at.Z));
                chestDueAt.Remove(at);
            }
            foreach (var s in sessions)
                if (s.Chest >= 0 && s.ChestCell == at) CloseChest(s);
            return c;
        }

        // a dug chest goes into the player's packs where its item reached
        // them, otherwise its contents are laid where it stood.
        private void PackInto(Session s, ChestState c, int had, Cell at)
        {
            byte item = BlockItem(c.Kind);
            // `had` is the count before the dig, so a larger count now means the dug block's item
            // reached the player; e.g. 2 before and 3 now keeps the pack.
            if (item != 0 && Have(s, item) > had)
            {
                (s.Packs ??= new List<ChestState>()).Add(c);
                return;
            }
            LayAll(c, Fix.MiddleOf(at.X), Fix.MiddleOf(at.Y), Fix.MiddleOf(at.Z));
        }

        // a placed chest block takes back the last pack of its kind.
        private void Unpack(Session s, Cell at, ushort kind)
        {
            if (s.Packs == null) return;
            // the last pack of the kind comes out first, so the chest picked up most recently is
            // the one placed.
            int ix = s.Packs.FindLastIndex(p => p.Kind == kind);
            if (ix < 0) return;
            var c = s.Packs[ix];
            s.Packs.RemoveAt(ix);
            at = ChestCellOf(at);
            if (chests.ContainsKey(at)) return;
            // `Since` is reset, so time carried in a pack is not counted as work.
            c.Cell = at;
            c.Since = Tick;
            chests[at] = c;
            ChestChanged(c);
        }

        // packs beyond the items of their kind a player still has are laid
        // at the player's feet.
        private void PacksStep()
        {
            foreach (var s in sessions)
            {
                if (s.Packs == null || s.Packs.Count == 0) continue;
                for (int i = 0; i < s.Packs.Count; i++)
                {
                    ushort kind = s.Packs[i].Kind;
                    byte item = BlockItem(kind);
                    int have = item != 0 ? Have(s, item) : 0;
                    // with more packs of a kind than items held, packs are laid from the front of
                    // the list, so the latest stay; e.g. 3 packs and 2 items lays the first.
                    if (s.Packs.FindAll(p => p.Kind == kind).Count > have)
                    {
                        var c = s.Packs[i];
                        s.Packs.RemoveAt(i);
                        // stepping back after the removal keeps the next pack from being skipped.
                        i--;
                        var m = s.State.Motion;
                        // contents are laid at the player's position, raised by a fixed offset.
                        LayAll(c, m.X, m.Y + 32768, m.Z);
                    }
                }
            }
        }

        private void LayAll(ChestState c, long x, long y, long z)
        {
            // the same guard as `ChestGone`: nothing is laid while restoring or once the match is
            // over.
            if (restoring || Phase == MatchPhase.Over) return;
            for (int i = 0; i < c.Items.Length; i++)
                if (c.Counts[i] > 0 && c.Items[i] != 0) Lay(c.Items[i], c.Counts[i], x, y, z);
        }

        private void PacksToSave(Session s, SavePlayer p)
        {
            if (s.Packs == null) return;
            // each pack is saved through `Saved` in list order.
            foreach (var c in s.Packs) p.Packs.Add(Saved(c));
        }

        private void PacksFromSave(Session s, SavePlayer p)
        {
            // the save replaces any packs held, and the list stays null when no pack restores.
            s.Packs = null;
            foreach (var b in p.Packs)
            {
                var c = Restored(b);
                if (c != null) (s.Packs ??= new List<ChestState>()).Add(c);
            }
        }
    }
}
