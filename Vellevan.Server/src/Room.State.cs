using System;
using System.Collections.Generic;
using Vellevan.Api;
using Vellevan.Core;
using Vellevan.Net;

namespace Vellevan.Server
{
    public sealed partial class Room
    {
        public event Action<Session, CraftAnswer> CraftAnswered;

        private List<SavePart> ChestsForSave()
        {
            var parts = new List<SavePart>();
            if (chests.Count == 0) return parts;
            // Bring working blocks up to now before saving. The still mark is then moved to now,
            // so the same stretch is not caught up twice.
            if (chestsStillSince >= 0) { CatchUp(worldSteps - chestsStillSince); chestsStillSince = worldSteps; }
            var regions = new SortedDictionary<long, List<SavedBlock>>();
            foreach (var chest in chests.Values) {
                Settle(chest);
                bool remembered = false;
                if (chest.Memory != null)
                    for (int i = 0; i < chest.Memory.Count; i++)
                        remembered |= !chest.Memory[i].Same(ref chest.Memory.Names[i].Start);
                // A chest that holds nothing, makes nothing, burns nothing and remembers only its
                // defaults is left out of the save.
                if (chest.Empty && chest.Making < 0 && chest.BurnLeft <= 0 && !remembered) continue;
                var block = Saved(chest);
                // Regions are 256 cells a side, since the shift is 8. The shift floors, so x = 300
                // goes to region 1 and x = -1 to region -1.
                long region = SaveImage.RegionId(chest.Cell.X >> 8, chest.Cell.Z >> 8);
                if (!regions.TryGetValue(region, out var cells)) regions[region] = cells = new List<SavedBlock>();
                cells.Add(block);
            }
            foreach (var pair in regions) {
                // Sort each region's blocks by Y, then Z, then X, so the same chests always pack
                // into the same bytes whatever order the dictionary gave them in.
                pair.Value.Sort((x, y) => x.Cell.Y != y.Cell.Y ? x.Cell.Y.CompareTo(y.Cell.Y)
                    : x.Cell.Z != y.Cell.Z ? x.Cell.Z.CompareTo(y.Cell.Z) : x.Cell.X.CompareTo(y.Cell.X));
                // The region id's upper 32 bits and lower 32 bits are passed back as the region's
                // two coordinates.
                parts.Add(new SavePart { Key = Worlds.ChestsKey((int)(pair.Key >> 32), (int)pair.Key), Data = SaveCodec.PackChests(pair.Value) });
            }
            // Parts are sorted by ordinal key order, so it does not depend on culture.
            parts.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));
            return parts;
        }

        /// <summary>
        /// Converts ticks to milliseconds, clamped to int. For example, 50 ticks at 20 ticks a
        /// second is 2500 ms. Max(1) keeps a zero tick rate from dividing by zero.
        /// </summary>
        private int Ms(long ticks) => (int)Math.Min(int.MaxValue, ticks * 1000L / Math.Max(1, TickRate));

        private SavedBlock Saved(ChestState c)
        {
            var b = new SavedBlock { Cell = c.Cell, Kind = Defs.Block(c.Kind).Name };
            // Slots with no count, or with an item these definitions no longer know, are not
            // saved.
            for (int i = 0; i < c.Items.Length; i++) if (c.Counts[i] > 0 && Defs.Item(c.Items[i]) != null) {
                b.Slots.Add((i, Defs.Item(c.Items[i]).Name, c.Counts[i]));
                if (c.State(i) != null) b.Own[i] = SaveItem(c.State(i), Defs.Item(c.Items[i]));
            }
            // A recipe index outside the current list saves as nothing being made.
            if (c.Making >= 0 && c.Making < Defs.Recipes.Count) {
                b.Making = Defs.Recipes[c.Making].Name;
                b.MadeMs = Ms(c.MadeTicks);
            }
            b.BurnLeftMs = Ms(c.BurnLeft);
            b.BurnTotalMs = Ms(c.BurnTotal);
            if (c.Memory != null) b.Memory.AddRange(c.Memory.All());
            return b;
        }

        private ChestState Restored(SavedBlock b)
        {
            var def = Defs.Blocks.Find(blk => blk.Name == b.Kind);
            // A saved kind that is gone, or that no longer holds or remembers anything, is dropped
            // and returns null.
            if (def == null || (!def.HoldsThings && def.Remembers == null)) return null;
            var c = new ChestState(b.Cell, def) { Since = Tick };
            var deferred = new List<(byte, int)>();
            foreach (var (slot, item, count) in b.Slots) {
                var def2 = Defs.Item(item);
                if (def2 == null || count <= 0) continue;
                // An item goes straight back into its old slot only while that slot exists and is
                // still empty. Anything else is deferred, and the count is capped at 999 for
                // stacking items and 1 for the rest.
                if (slot < c.Items.Length && c.Counts[slot] == 0)
                    c.Set(slot, def2.Id, Math.Min(count, Inventory.Stacks(def2) ? 999 : 1),
                        b.Own.TryGetValue(slot, out var o) ? LoadItem(o, def2) : null);
                else deferred.Add((def2.Id, count));
            }
            // Deferred items are put wherever there is room, after the direct placements so they
            // do not take those slots. What is left over is not kept.
            foreach (var (item, count) in deferred) Chests.Put(c, def, item, count, 0, c.Items.Length, Defs, false);
            // A saved recipe is resumed only if a recipe of that name is made alone at this very
            // block kind.
            int making = b.Making.Length > 0 ? Defs.Recipes.FindIndex(r => r.Name == b.Making && r.Alone && r.At == def.Id) : -1;
            if (making >= 0) { c.Making = making; c.MadeTicks = TicksOf(b.MadeMs); }
            c.BurnLeft = TicksOf(b.BurnLeftMs);
            // The total is never below what is left, so burnt-so-far never goes negative.
            c.BurnTotal = Math.Max(c.BurnLeft, TicksOf(b.BurnTotalMs));
            if (def.Remembers != null) {
                c.Memory = new Memory(def.Remembers);
                foreach (var (name, value) in b.Memory) c.Memory.Take(name, value, Mod.LevelWords);
            }
            return c;
        }

        /// <summary>
        /// Converts milliseconds to ticks in long, so a large ms value cannot overflow. For
        /// example, 2500 ms at 20 ticks a second is 50 ticks.
        /// </summary>
        private int TicksOf(int ms) => (int)Math.Min(int.MaxValue, (long)ms * TickRate / 1000);

        /// <summary>The blocks that were here when the world was closed, set up where they were.</summary>
        private void RestoreChests(List<SavedBlock> blocks, double secondsAway)
        {
            foreach (var b in blocks) {
                // A chest already at the cell wins over the saved one.
                if (chests.ContainsKey(b.Cell)) continue;
                var chest = Restored(b);
                if (chest != null) chests[chest.Cell] = chest;
            }
            // Catch-up runs once, after every chest is in place. Negative time away counts as
            // none, and 3.5 s at 20 ticks a second is 70 ticks.
            CatchUp((long)Math.Round(Math.Max(0, secondsAway) * TickRate));
            // Planning comes after catch-up, so it starts from the caught-up state.
            foreach (var c in chests.Values) Plan(c);
        }

        private void StartChests()
        {
            // Only lazy worlds whose definitions have some working block need columns to wake
            // chests.
            if (!World.Lazy || !Defs.Blocks.Exists(b => Chests.Works(b, Defs))) return;
            // a column made now lights the working blocks that stand in it
            World.ColumnMadeNow += (pcx, pcz) => {
                if (chests.Count == 0) return;
                foreach (var c in chests.Values)
                    if (c.Cell.X >> 4 == pcx && c.Cell.Z >> 4 == pcz) {
                        var def = Defs.Block(c.Kind);
                        if (Chests.Works(def, Defs)) Lit(c, def);
                    }
            };
        }

        /// <summary>A cell that can hold things; outside the world or a block that holds nothing is an error, naming the call that asked.</summary>
        private BlockDef Holder(Cell at, string call)
        {
            if (!World.Inside(at)) throw new ArgumentException(string.Format("{0} is outside the world", at));
            BlockDef def = Defs.Block(World.Get(ChestCellOf(at)));
            if (!def.HoldsThings) throw new ArgumentException(string.Format("the block at {0} ({1}) holds nothing: {2} is for a block that says holds = ...", at, def.Id == 0 ? "air" : def.Name, call));
            return def;
        }

        /// <summary>The slots of a named part of the block. With no part named, taking out uses every slot, and putting in uses
        /// the <c>input</c> part where the block has one and every slot otherwise.</summary>
        private (int start, int end) PartNamed(BlockDef def, string part, bool forPutting)
        {
            if (part == null) {
                if (!forPutting) return (0, Chests.Size(def));
                var part2 = Chests.Part(def, "input");
                // A block whose input part is empty takes puts into every slot.
                return part2.Item2 > part2.Item1 ? part2 : (0, Chests.Size(def));
            }
            int start = 0;
            foreach (var p in def.Holds) {
                if (p.Name == part) return (start, start + p.Size);
                start += p.Size;
            }
            // Parts with no name are listed as "(plain slots)" in the error.
            var names = def.Holds.ConvertAll(x => x.Name.Length == 0 ? "(plain slots)" : x.Name);
            throw new ArgumentException("a " + def.Name + " holds no part \"" + part + "\"; it holds " + string.Join(", ", names));
        }

        /// <summary>Every slot of the block with the name of its part, and what it holds.</summary>
        public IReadOnlyList<(string part, byte item, int count)> HeldIn(Cell at)
        {
            if (!World.Inside(at)) return null;
            BlockDef def = Defs.Block(World.Get(ChestCellOf(at)));
            if (!def.HoldsThings) return null;
            // Passing false makes no state, so a block never used reports every slot as item 0,
            // count 0.
            ChestState c = ChestAt(at, false);
            // Settled and planned first, so the counts read are current.
            if (c != null) { Settle(c); Plan(c); }
            var all = new List<(string, byte, int)>();
            int start = 0;
            foreach (var p in def.Holds)
                for (int i = 0; i < p.Size; i++, start++)
                    all.Add((p.Name, c != null ? c.Items[start] : (byte)0, c != null ? c.Counts[start] : 0));
            return all;
        }

        /// <summary>How much of it does really go in; the block may be full or the wrong one.</summary>
        public int PutInto(Cell at, byte item, int n, string part)
        {
            BlockDef def = Holder(at, "world.put");
            if (Defs.Item(item) == null) throw new ArgumentException(string.Format("there is no item {0}", item));
            if (n <= 0) return 0;
            var (start, end) = PartNamed(def, part, true);
            ChestState chest = ChestAt(at, true);
            Settle(chest);            // up to now, before what is put in starts cooking
            n = Math.Min(n, 53946);
            int left = Chests.Put(chest, def, item, n, start, end, Defs, false);
            int went = n - left;
            if (went > 0) ChestChanged(chest);
            return went;
        }

        /// <summary>How much came out; the rest stays where it was.</summary>
        public int TakeOut(Cell at, byte item, int n, string part)
        {
            BlockDef def = Holder(at, "world.take");
            if (Defs.Item(item) == null) throw new ArgumentException(string.Format("there is no item {0}", item));
            if (n <= 0) return 0;
            var (start, end) = PartNamed(def, part, false);
            ChestState chest = ChestAt(at, false);
            // With no state there is nothing to take, and none is made just to look.
            if (chest == null) return 0;
            Settle(chest);
            int got = Chests.Take(chest, item, n, start, end);
            if (got > 0) ChestChanged(chest);
            return got;
        }

        /// <summary>The memory of the block at a cell; a block that remembers nothing is an error.</summary>
        public Memory BlockMemory(Cell at)
        {
            if (!World.Inside(at)) throw new ArgumentException(string.Format("{0} is outside the world", at));
            BlockDef def = Defs.Block(World.Get(ChestCellOf(at)));
            if (def.Remembers == null) throw new ArgumentException(string.Format("the block at {0} ({1}) remembers nothing: give its kind remembers = {{ ... }}", at, def.Id == 0 ? "air" : def.Name));
            // Passing true creates the state, so a remembering block always has its memory to
            // return.
            return ChestAt(at, true).Memory;
        }

        /// <summary>Sets a player's condition, held between 0 and 1; the roster is sent again only when its step changes.</summary>
        public void SetCondition(Session s, string name, double value)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("a condition has a name");
            if (double.IsNaN(value)) throw new ArgumentException("a condition is 0 to 1, not NaN");
            // Values are clamped to 0..1. Zero removes the entry, so a missing name reads as 0.
            value = Math.Max(0, Math.Min(1, value));
            s.Conditions.TryGetValue(name, out double was);
            if (value <= 0) s.Conditions.Remove(name);
            else s.Conditions[name] = value;
            // Only conditions in the definitions' list are shown, and only a change of step marks
            // the roster for sending.
            if (Defs.PlayerConditions.Contains(name) && PlayerStates.Steps(was) != PlayerStates.Steps(value)) rosterDirty = true;
        }

        /// <summary>A player's conditions, packed as steps into one number.</summary>
        private ulong ConditionsOf(Session s)
        {
            List<string> names = Defs.PlayerConditions;
            if (names.Count == 0) return 0;
            string character = s.Character >= 0 && s.Character < Defs.CharacterDefs.Count ? Defs.CharacterDefs[s.Character].Name : null;
            string team = s.Team >= 0 && s.Team < Lobby.TeamIds.Length ? Lobby.TeamIds[s.Team] : null;
            ulong bits = 0;
            // At most 16 conditions fit into the packed number.
            for (int slot = 0; slot < names.Count && slot < PlayerStates.MostConditions; slot++) {
                string name = names[slot];
                // A condition named like the player's character or team always shows full.
                int counter = name == character || name == team ? PlayerStates.ValueSteps
                    : s.Conditions.TryGetValue(name, out double v) ? PlayerStates.Steps(v) : 0;
                bits = PlayerStates.With(bits, slot, counter);
            }
            return bits;
        }

        /// <summary>The control bits shared and told, worked out once for each set of definitions.</summary>
        private void ControlsFor(Definitions defs)
        {
            // The cache is kept by reference, so it is worked out again only when the definitions
            // object changes.
            if (defs == controlsOf) return;
            controlsOf = defs;
            sharedControls = Controls.Shared(defs);
            toldControls = Controls.Told(defs);
        }

        /// <summary>Holds a player's buttons; a mode that does not hear controls has them noted as told at once, otherwise they are told.</summary>
        private void HoldControls(Session s, int now)
        {
            s.Controls = now;
            if (!Mod.HearsControls) { s.ControlsTold = now; return; }
            TellControls(s);
        }

        /// <summary>Tells the mode which buttons changed, up to a fixed number of changes a second for each player.</summary>
        private void TellControls(Session s)
        {
            int changed = s.Controls ^ s.ControlsTold;
            if (changed == 0) return;
            // The allowance refills once a full second of ticks has passed. Tick 0 is stored as 1,
            // because 0 means never started.
            if (Tick - s.ControlSecond >= TickRate || s.ControlSecond == 0) { s.ControlSecond = Tick == 0 ? 1u : Tick; s.ControlTokens = ControlsASecond; }
            ControlsFor(Defs);
            // Only the told bits are looked at, from the lowest up, so low buttons are told first
            // when the allowance runs short.
            for (int bit = 0; bit < toldControls && changed != 0; bit++) {
                int mask = 1 << bit;
                if ((changed & mask) == 0) continue;
                if (s.ControlTokens <= 0) return;                  // whatever is left is told later
                s.ControlTokens--;
                changed &= ~mask;
                // Flips just this bit, so the told state now matches the held one for it.
                s.ControlsTold ^= mask;
                bool down = (s.Controls & mask) != 0;
                string name = Controls.Name(mask, Defs);
                // The player may leave before the event runs, so the mode is called only if the
                // session is still in the room.
                if (name != null) { Session who = s; Raise("control", () => { if (sessions.Contains(who)) Mod.Control(this, who, name, down); }); }
            }
        }

        /// <summary>Which recipes a player knows, made from the recipes' defaults when missing or out of date.</summary>
        private bool[] KnownBy(Session s)
        {
            // When the number of recipes changes, the list is rebuilt from defaults, and what was
            // learnt before is lost.
            if (s.Known == null || s.Known.Length != Defs.Recipes.Count) {
                s.Known = new bool[Defs.Recipes.Count];
                for (int i = 0; i < s.Known.Length; i++) s.Known[i] = Defs.Recipes[i].Known;
            }
            return s.Known;
        }

        /// <summary>A recipe number that does not exist is an error.</summary>
        private void CheckRecipe(int recipe)
        {
            if (recipe < 0 || recipe >= Defs.Recipes.Count)
                throw new ArgumentException(Defs.Recipes.Count == 0 ? "this mode has no recipes" : string.Format("there is no recipe {0}", recipe));
        }

        /// <summary>Every unit carried in the hotbar and worn, plus what is equipped outside the armour box.</summary>
        public int Have(Session s, byte item)
        {
            int n = Crafting.Have(s.State.Hotbar, s.State.Worn, item, Defs);
            Equipped has = s.State.Equipped;
            if (has != null)
                for (int i = 0; i < has.Size; i++) if (has.Item(i) == item && i != Equipment.ArmourBox(Defs)) n++;
            return n;
        }

        /// <summary>Whether a player knows a recipe.</summary>
        public bool Knows(Session s, int recipe) { CheckRecipe(recipe); return KnownBy(s)[recipe]; }

        /// <summary>Teaches or unteaches a recipe; forgetting the one being made stops it.</summary>
        public void Learn(Session s, int recipe, bool learnt)
        {
            CheckRecipe(recipe);
            bool[] known = KnownBy(s);
            if (known[recipe] == learnt) return;
            known[recipe] = learnt;
            s.OwnDirty = true;
            // Forgetting the recipe being made stops it.
            if (!learnt && s.Making == recipe) StopMaking(s, true);
        }

        /// <summary>Opens the crafting screen at a station, or by hand with station 0. Opened by the rules, a bad call is an error;
        /// asked by the player, it is quietly ignored. Either way at most four times a second for each player.</summary>
        public void OpenCraft(Session s, int station, Cell? at, bool byRules)
        {
            if (station < 0 || station >= Defs.Blocks.Count || (station != 0 && !Defs.IsStation((ushort)station)))
                throw new ArgumentException(station > 0 && station < Defs.Blocks.Count ? "nothing is made at " + Defs.Block(station).Name : string.Format("there is no station {0}", station));
            if (station == 0) {
                bool byHand = Defs.Recipes.Exists(r => r.At == 0);
                if (!byHand) { if (byRules) throw new InvalidOperationException("nothing of this game is made by hand: every recipe says where it is made (at = ...)"); return; }
            }
            // The least gap between opens, in ticks: 20 ticks a second gives 5, and never less
            // than 1.
            uint min = (uint)Math.Max(1, Math.Round(TickRate / 4.0));
            if (byRules) {
                // A CraftOpenedAt of 0 means never opened, so the first open is never refused.
                if (s.CraftOpenedAt != 0 && Tick - s.CraftOpenedAt < min) throw new InvalidOperationException(string.Format("the crafting screen can be opened for a player at most {0} times a second", 4.0));
                s.CraftOpenedAt = Tick;
            } else {
                if (station == 0 && !Defs.World.Crafting) return;
                if (s.CraftAskedAt != 0 && Tick - s.CraftAskedAt < min) return;
                s.CraftAskedAt = Tick;
            }
            if (Phase != MatchPhase.Playing || s.State.Out || ByHand) return;
            // Station making stops when the screen moves to another station, another cell, or
            // between a cell and anywhere. Making by hand goes on.
            if (!(s.Craft == station && (!at.HasValue ? s.CraftAnywhere : !s.CraftAnywhere && s.CraftCell == at.Value))
                && s.Making >= 0 && Defs.Recipes[s.Making].At != 0) StopMaking(s, true);
            CloseMenu(s);
            // The grid is 2 a side by hand. At a station it is the block's grid size, or 3 when
            // that is 0.
            int side = station != 0 ? (Defs.Block(station).Grid == 0 ? 3 : Defs.Block(station).Grid) : 2;
            // A grid of another size gives its things back before the new grid is made.
            if (s.State.Grid != null && s.State.Grid.Side != side) GridBack(s);
            if (s.State.Grid == null) s.State.Grid = CraftGrid.Of(side);   // keeps what was arranged on a grid of the same size
            s.Craft = station; s.CraftAnywhere = !at.HasValue; s.CraftCell = at ?? default; s.CraftSerial++; s.OwnDirty = true;
        }

        /// <summary>Gives the grid's things back to the hotbar, dropping what does not fit, and clears the grid.</summary>
        private void GridBack(Session s)
        {
            if (s.State.Grid == null) return;
            var spill = new List<(byte item, int count, ItemState own)>();
            if (s.State.Hotbar != null) s.State.Hotbar = Grids.Back(s.State.Hotbar, s.State.Grid, Defs, spill);
            foreach (var (item, count, own) in spill) DropItem(s, item, count, own);
            s.State.Grid = null;
        }

        /// <summary>Shuts the screen the player has open, stopping what is being made at a station and giving back the grid.</summary>
        public void CloseCraft(Session s)
        {
            if (s.Craft < 0) { GridBack(s); return; }
            // Only making at a station stops when the screen closes; making by hand goes on.
            if (s.Making >= 0 && Defs.Recipes[s.Making].At != 0) StopMaking(s, true);
            GridBack(s);
            s.TakeWaiting = 0;            // a take still waiting goes with the screen
            s.Craft = -1; s.CraftAnywhere = false; s.CraftSerial++; s.OwnDirty = true;
        }

        /// <summary>Shuts the screen and stops whatever is still being made, also by hand.</summary>
        private void StopCraft(Session s) { CloseCraft(s); if (s.Making >= 0) StopMaking(s, true); }

        private void UseStation(Session s, Cell at)
        {
            // With no recipes, or a cell outside the world, the press does nothing.
            if (Defs.Recipes.Count == 0 || !World.Inside(at)) return;
            ushort station = World.Get(at);
            if (!Defs.IsStation(station) || !Edits.InReach(World, at, ref s.State.Motion, s.State.ReachBoost)) return;
            OpenCraft(s, station, at, false);
        }

        /// <summary>How far the player's eyes are from a cell's nearest face, in blocks.</summary>
        private double ToCell(Session s, Cell c)
        {
            var m = s.State.Motion;
            double x = Fix.ToFloat(m.X), y = Fix.ToFloat(m.Y + Defs.Tuning.EyeHeight), z = Fix.ToFloat(m.Z);
            double dx = Math.Max(0, Math.Max(c.X - x, x - (c.X + 1)));
            double dy = Math.Max(0, Math.Max(c.Y - y, y - (c.Y + 1)));
            double dz = Math.Max(0, Math.Max(c.Z - z, z - (c.Z + 1)));
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        /// <summary>Whether the station the screen was opened at is still there and still within reach.</summary>
        private bool StationHere(Session s)
        {
            if (s.Craft <= 0 || s.CraftAnywhere) return true;         // by hand or anywhere: nothing to move away from
            if (!World.Inside(s.CraftCell) || World.Get(s.CraftCell) != s.Craft) return false;
            return ToCell(s, s.CraftCell) <= Fix.ToFloat(Defs.World.Reach) + 2;   // the reach, with a margin
        }

        private void CraftInput(Session s, in PlayerInput input)
        {
            if (input.CraftOpen) OpenCraft(s, 0, null, false);
            if (input.Craft != 0) Craft(s, input.Craft - 1, input.CraftCount);
            if (input.CraftTake != 0) TakeResult(s, input.CraftTake == 2);
            if (input.CraftClose) CloseCraft(s);
        }

        /// <summary>Makes a recipe the player chose from the list, after the same checks before and after the rules are asked,
        /// and answers the player in every case.</summary>
        private void Craft(Session s, int recipe, int count)
        {
            var answer = new CraftAnswer { Recipe = Math.Max(0, recipe), Result = CraftResult.Busy, Reason = -1 };
            // Choices come too soon after the last one, or a recipe that does not exist, are
            // answered Busy without counting as a choice.
            if ((s.CraftChoseAt != 0 && Tick - s.CraftChoseAt < Math.Max(1, Math.Round(TickRate / ChoicesASecond)))
                || recipe < 0 || recipe >= Defs.Recipes.Count) { SendCraftAnswer(s, answer); return; }
            s.CraftChoseAt = Tick;
            RecipeDef r = Defs.Recipes[recipe];
            // The player needs the right screen open, the recipe known and the station still in
            // reach.
            if (Phase != MatchPhase.Playing || s.State.Out || s.Craft < 0 || r.At != s.Craft
                || !KnownBy(s)[recipe] || !StationHere(s)) { SendCraftAnswer(s, answer); return; }
            if (s.Making >= 0) { answer.Result = CraftResult.Busy; SendCraftAnswer(s, answer); return; }
            if (!Ready(s, r, ref answer)) { SendCraftAnswer(s, answer); return; }
            int veto = AskRules(s, r);
            if (veto != -1) { answer.Result = CraftResult.NotHere; answer.Reason = veto >= 0 ? veto : -1; Say(s.Name + " may not make " + r.Name); SendCraftAnswer(s, answer); Dispatch(); return; }
            // what was asked with is not trusted to still hold once the mode has decided
            if (Phase != MatchPhase.Playing || s.State.Out || s.Craft != r.At || s.Making >= 0 || !Ready(s, r, ref answer))
            { SendCraftAnswer(s, answer); Dispatch(); return; }
            // One choice makes 1 to 10 at most.
            count = Math.Max(1, Math.Min(10, count));
            if (r.TakesMs > 0) { Begin(s, r, count); answer.Result = CraftResult.Started; SendCraftAnswer(s, answer); Dispatch(); return; }
            // How many times the player's things and counters allow, up to count.
            int takes = Crafting.Times(r, s.State.Hotbar, s.State.Worn, c => s.Counters[c], Defs, count);
            if (Wears(Defs.Item(r.Gives))) takes = Math.Min(takes, 1);   // things that wear down are made one at a time
            if (r.Repairs != 0) takes = Math.Min(takes, 1);              // one tool is mended at a time
            while (takes > 1 && !Fits(s, r, takes, out _, out _)) takes--;   // as many as fit
            Make(s, r, takes);
            answer.Result = CraftResult.Made; answer.Made = takes;
            Say($"{s.Name} made {r.Name} x{takes}");
            SendCraftAnswer(s, answer);
            int made = takes; Raise("craft", () => Mod.Crafted(this, s, r, made));
            Dispatch();
        }

        /// <summary>Takes the result of what is laid out on the grid, once or as many times as it allows; a take asked too soon
        /// after the last choice waits.</summary>
        private void TakeResult(Session s, bool all)
        {
            // A take that comes too soon is remembered, 2 for all and 1 for one, rather than
            // answered. Closing the screen clears it.
            if (s.CraftChoseAt != 0 && Tick - s.CraftChoseAt < Math.Max(1, Math.Round(TickRate / ChoicesASecond))) { s.TakeWaiting = (byte)(all ? 2 : 1); return; }
            s.TakeWaiting = 0;
            CraftGrid g = s.State.Grid;
            // Without a grid or an open screen nothing matches, and the answer is Busy.
            int rec = g != null && s.Craft >= 0 ? Grids.Match(g, Defs, s.Craft, out _) : -1;
            var answer = new CraftAnswer { Recipe = Math.Max(0, rec), Result = CraftResult.Busy, Reason = -1 };
            if (rec < 0 || Phase != MatchPhase.Playing || s.State.Out
                || !StationHere(s)) { SendCraftAnswer(s, answer); return; }
            s.CraftChoseAt = Tick;
            RecipeDef r = Defs.Recipes[rec];
            // Unknown recipes can be taken from the grid only where the world allows it.
            if (!Defs.World.CraftUnknown && !KnownBy(s)[rec]) { SendCraftAnswer(s, answer); return; }
            if (s.Making >= 0) { answer.Result = CraftResult.Busy; SendCraftAnswer(s, answer); return; }
            shortItems.Clear(); shortCounters.Clear();
            // Each kept item needs at least one carried. Each counter payment reports how much is
            // still owed.
            foreach (byte keep in r.Keeps) if (Crafting.Have(s.State.Hotbar, s.State.Worn, keep, Defs) < 1) shortItems.Add(new RecipePart { Item = keep, Count = 1 });
            foreach (Cost c in r.Pays) if (s.Counters[c.Counter] < c.Amount) shortCounters.Add(new Cost { Counter = c.Counter, Amount = c.Amount - s.Counters[c.Counter] });
            if (shortItems.Count > 0 || shortCounters.Count > 0)
            { answer.Result = CraftResult.Missing; answer.Short = shortItems.ToArray(); answer.Owed = shortCounters.ToArray(); SendCraftAnswer(s, answer); return; }
            int veto = AskRules(s, r);
            if (veto != -1) { answer.Result = CraftResult.NotHere; answer.Reason = veto >= 0 ? veto : -1; SendCraftAnswer(s, answer); Dispatch(); return; }
            // what was worked out from what was asked with is not trusted to still hold once the mode has decided
            g = s.State.Grid;
            // The grid must still match the same recipe. ruleRec then says how many times it can
            // be taken.
            if (g == null || Grids.Match(g, Defs, s.Craft, out int ruleRec) != rec || s.Making >= 0)
            { SendCraftAnswer(s, answer); Dispatch(); return; }
            int count = all ? ruleRec : 1;
            // For example, taking all from a grid that allows 5, for a recipe paying 3 from a
            // counter at 10, gives 3.
            foreach (Cost c in r.Pays) if (c.Amount > 0) count = Math.Min(count, s.Counters[c.Counter] / c.Amount);
            if (r.Repairs != 0) count = Math.Min(count, 1);              // one tool is mended per taking
            // Always at least 1 and at most 64 per take.
            count = Math.Max(1, Math.Min(count, 64));
            if (r.TakesMs > 0)
            {
                // Timed recipes take the grid's parts only once, and keep what was taken and paid
                // so a stop can give it back.
                CraftGrid after = Grids.Take(g, r, 1);
                s.MakingTook = Taken(g, after); s.State.Grid = after;
                foreach (Cost c in r.Pays) AddCount(s, c.Counter, -c.Amount);
                s.MakingPaid = (Cost[])r.Pays.Clone();
                // MakingEnds is the tick the making finishes, from the recipe's time at the
                // current tick rate.
                s.Making = r.Id; s.MakingEnds = Tick + (uint)r.Ticks(TickRate); s.MakingLeft = 0; s.OwnDirty = true;
                answer.Result = CraftResult.Started; SendCraftAnswer(s, answer); Dispatch(); return;
            }
            s.State.Grid = Grids.Take(g, r, count);
            foreach (Cost c in r.Pays) AddCount(s, c.Counter, -c.Amount * count);
            Give(s, r, count);
            answer.Result = CraftResult.Made; answer.Made = count;
            Say($"{s.Name} made {r.Name} x{count} from the grid");
            SendCraftAnswer(s, answer);
            int made = count; Raise("craft", () => Mod.Crafted(this, s, r, made));
            Dispatch();
        }
    }
}
