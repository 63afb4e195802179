/*
 * Steps each session's queued client inputs through the player simulation and then acts on what
 * each step reports: combat, item use, menus, and block placing or mining. Advance takes inputs
 * off the queue in sequence order, and StepOne turns each one into server actions. Every world
 * change goes through Record, which bumps the world revision, keeps the op in the full and recent
 * lists, and passes block changes on to marks, signals, liquid, chests and plants left without
 * ground. Zones and Steps scan sessions for zone entry and exit and for newly stood-on cells.
 * Pushes are scheduled a few inputs ahead of the client. Swings and arrows are judged against
 * where targets were at the tick the shooter saw, read from a 64-slot trail.
 */
using System;
using System.Collections.Generic;
using Vellevan.Api;
using Vellevan.Core;
using Vellevan.Net;

namespace Vellevan.Server
{
    /// <summary>A running match.</summary>
    public sealed partial class Room : IMatch, IAtlasMatch, IBreathMatch, IChestMatch, IEquipMatch, IHoldingMatch,
        IScreensMatch, IShootingMatch, ISiteMatch, IToolsMatch, IWordsMatch
    {
        /// <summary>
        /// Incremented only in Steps, once for each step event raised to the mod.
        /// </summary>
        public int StepsTold { get; private set; }
        public int HoursTold { get; private set; }

        /// <summary>
        /// Raised when a push is scheduled, with the session, the lead in inputs and the current
        /// tick.
        /// </summary>
        public event Action<Session, int, uint> Pushed;

        /// <summary>
        /// Treats each call as one tick. It first sends changed controls and releases any held-back
        /// push, then steps one to three queued inputs, waits on sequence gaps, and idles a starved
        /// player to rest.
        /// </summary>
        void Advance(Session s)
        {
            if (s.Controls != s.ControlsTold && Mod.HearsControls) TellControls(s);
            // A push held back while another was pending is applied only once PushAtSeq reads zero
            // again, so two pushes never overlap.
            if (s.PushWaiting && s.State.PushAtSeq == 0)
            {
                s.PushWaiting = false;
                Push(s, s.WaitingPush);
                s.WaitingPush = default(Knock);
            }

            // A backlog steps several inputs at once so the queue does not keep growing.
            int burst = s.Queue.Count > 6 ? 3 : s.Queue.Count > 3 ? 2 : 1;
            // Burst examples: 7 or more queued gives 3 steps per call, 4 to 6 gives 2, and 3 or
            // fewer gives 1.
            for (int step = 0; step < burst; step++)
            {
                if (s.Queue.Count == 0)
                {
                    // Nothing heard for half a second: let go of the controls and keep
                    // stepping idle until the player has come to rest.
                    if (++s.Starved > TickRate / 2) HoldControls(s, 0);
                    if (s.Starved > TickRate / 2 && !AtRest(s.State))
                        StepOne(s, new PlayerInput {Move = new() {Yaw = s.State.Yaw}, Pitch = s.State.Pitch}, s.LastSeq);
                    // Returning here ends the whole burst, not just this step.
                    return;
                }
                s.Starved = 0;
                // The first entry the queue enumerates is taken as the next input.
                var it = s.Queue.GetEnumerator();
                it.MoveNext();
                uint head = it.Current.Key;
                var input = it.Current.Value;
                // A gap in the sequence is waited on for a few ticks before it is skipped.
                if (head != s.LastSeq + 1 && s.LastSeq != 0 && s.GapWait < 3 && s.Queue.Count < 12) { s.GapWait++; return; }
                s.GapWait = 0;
                // The input is removed before it is stepped, so nothing StepOne triggers sees it
                // still queued.
                s.Queue.Remove(head);
                StepOne(s, input, head);
            }
        }

        /// <summary>
        /// At rest means grounded, zero horizontal velocity in both the V and U components, no push
        /// pending and not slowing.
        /// </summary>
        static bool AtRest(PlayerState s) => s.Motion.Grounded && s.Motion.VX == 0 && s.Motion.VZ == 0
            && s.Motion.UX == 0 && s.Motion.UZ == 0 && s.PushAtSeq == 0 && !s.Slowing;

        /// <summary>
        /// Runs one input through Player.Step, then handles the reported events in a fixed order.
        /// Combat comes first, then item use, menus and falling, then the block edit, and going out
        /// last.
        /// </summary>
        void StepOne(Session s, PlayerInput input, uint seq)
        {
            // Taken before the step so Fell can compare grounded state across it.
            bool wasGrounded = s.State.Motion.Grounded;
            var step = input;
            // The platform tick is the server's own, whatever the client sent.
            if (World.Platforms != null) s.StepWorld = step.World = PlatformTickOf(input);
            var ev = Player.Step(ref s.State, ref step, seq, World, TickRate);
            s.LastSeq = seq;
            HoldControls(s, Controls.Of(input));
            // Drawing a bow or similar cancels sprinting even while the sprint key is held.
            s.Sprinted = Motion.Sprinting(input.Move) && !Player.Drawing(s.State, input, Defs);
            if (ev.Ride.Crashed != 0) Crashed(s, ev.Ride);
            // A dismount key only works while riding, and only if the player drives or the mount
            // has settled.
            if (ev.Ride.Dismount && s.State.Ride.Riding && (s.State.Ride.Drives || MountSettled(s)))
            {
                Dismount(s, "key", 0);
            }
            // When the mount does the attacking, the rider attacks only on the press edge, where
            // Attack is set now but was not on the last input; otherwise the swing Player.Step
            // reports goes to Swing.
            if (MountAttacks(s))
            { if (input.Attack && !s.AttackWas) RiderAttacks(s, input); }
            else if (ev.Swung) Swing(s, input, seq, ev.Strength, ev.Row);
            // Updated on every step so the press edge above is seen across inputs.
            s.AttackWas = input.Attack;
            if (ev.Shot) Shoot(s, input, seq, ev.Power, ev.Strength, ev.Item);
            if (ev.Threw) Throw(s, input, seq, ev.Item);
            if (ev.UsedItem) UsedItem(s, ev.Item);
            if (ev.Ate) Ate(s, ev.Item);
            // Moving or bouncing resets the height that later falls are measured from.
            if (ev.Moved) s.FallFrom = s.State.Motion.Y;
            if (ev.Bounced) s.FallFrom = s.State.Motion.Y;
            if (ev.Interacted) { if (ByHand) Pick(s, input.InteractAt, input.Slot); else Interact(s, input.InteractAt); }
            if (ev.Dropped) DropItem(s, ev.DropItem, ev.DropCount, ev.DropState);
            // Keeper, Choose, ChooseMenu, Pick and Spend arrive one-based, with zero meaning none,
            // hence the minus one. Animal is passed as sent.
            if (input.Keeper != 0) UseKeeper(s, input.Keeper - 1);
            if (input.Animal != 0) UseAnimal(s, input.Animal);
            if (input.Choose != 0) Choose(s, input.ChooseMenu - 1, input.Choose - 1);
            if (input.Pick != 0) Pick(s, input.Pick - 1);
            if (input.Spend != 0) Spend(s, input.Spend - 1);
            if (input.CloseMenu) CloseMenu(s);
            if (input.CraftOpen || input.CraftClose || input.Craft != 0 || input.CraftTake != 0)
                CraftInput(s, input);
            if (input.Chest.Move != 0 || input.ChestClose) ChestInput(s, input);
            if (input.Mark.Any) AtlasInput(s, input.Mark);
            if (input.Equip.Any) EquipInput(s, input.Equip);

            // Fall handling is skipped while out or riding.
            if (!s.State.Out && !s.State.Ride.Riding) Fell(s, wasGrounded);

            if (ev.Kind == EditKind.Place)
            {
                // The op reads World.Value back after placing, so it records what actually settled
                // rather than the requested block.
                World.Place(ev.Cell, Edits.Settled(World, ev.Cell, ev.Block));
                var op = new BlockOp {Cell = ev.Cell, Value = World.Value(ev.Cell), Placed = true, By = s.Id, BySeq = seq};
                Record(op);
                var block = ev.Block;
                var at = ev.Cell;
                Placed(s, at, block);
                // Packs are unpacked into the placed block only outside ByHand mode, and only when
                // the session holds any.
                if (!ByHand && s.Packs != null && s.Packs.Count > 0) Unpack(s, at, block);
                Raise("placed", () => Mod.Placed(this, s, block, at));
                // In ByHand mode the used slot is refilled and Edited reports the cell.
                if (ByHand) { FillAgain(s, input.Slot); Edited?.Invoke(at); }
            }
            else if (ev.Kind == EditKind.Mine)
            {
                var block = World.Get(ev.Cell);
                var at = ev.Cell;
                // Unhooked and counted before the cell clears, while the block is still there.
                var keep = !ByHand && Defs.Block(block).KeepsContents ? Unhook(at, block) : null;
                // Counted alongside the unhooked contents, before the clear, and handed to
                // PackInto later.
                int kept = keep != null ? Have(s, BlockItem(block)) : 0;
                World.Clear(ev.Cell);
                // An op with no value and Placed unset records a cleared cell.
                Record(new BlockOp {Cell = ev.Cell, By = s.Id, BySeq = seq});
                // A break can take an area with it; each cell is an edit of its own.
                List<(Cell, ushort)> extra = ev.Area != null ? new() : null;
                if (ev.Area != null)
                    foreach (var c in ev.Area)
                    {
                        var was = World.Get(c);
                        // Area cells that are already empty are skipped, so they get no op, no
                        // drop and no event.
                        if (was == 0) continue;
                        World.Clear(c);
                        Record(new BlockOp {Cell = c, By = s.Id, BySeq = seq});
                        extra.Add((c, was));
                    }
                // What collapses is no one's doing.
                foreach (var c in Edits.Collapse(World))
                    Record(new BlockOp {Cell = c, By = 255});
                settle = true;
                if (!ByHand) BlockDrops(s, block, at, ev.Gives);
                // Area cells always drop as if they give items, whatever ev.Gives says for the
                // main cell.
                if (!ByHand && extra != null) foreach (var (c, was) in extra) BlockDrops(s, was, c, true);
                // Each closure captures its own cell and block. Area break events are raised
                // before the main cell's event, and PackInto runs before it too.
                if (extra != null) foreach (var (c, was) in extra) { var cc = c; var kk = was; Raise("broken", () => Mod.Broken(this, s, kk, cc)); }
                if (keep != null) PackInto(s, keep, kept, at);
                Raise("broken", () => Mod.Broken(this, s, block, at));
                if (ByHand) Edited?.Invoke(at);
            }

            // Going out before the match has begun only respawns, as does dropping below the void.
            if (ev.Out != 0)
            {
                var why = ev.Out;
                // During gathering, going out only respawns; later it credits the recent hitter
                // and tells the mod why.
                if (Phase == MatchPhase.Gathering) Respawn(s);
                else
                {
                    var by = RecentHitter(s);
                    GoingOut(s, by);
                    Raise("out", () => Mod.Out(this, s, why, by));
                }
            }
            else if (!s.State.Out && Fix.Cell(s.State.Motion.Y) < Defs.World.VoidY)
            {
                // Dropping below VoidY respawns only a player not already out. Fix.Cell turns the
                // fixed-point Y into a cell row for the comparison.
                Respawn(s);
            }

            // Dispatch runs once per step, after every event above has been raised.
            Dispatch();
        }

        /// <summary>
        /// Keeps one flag per zone on each session and raises enter or leave only when a flag
        /// flips.
        /// </summary>
        void Zones()
        {
            var zones = World.Zones;
            if (zones.Count == 0) return;
            // Iterates a copy because event handlers can add or remove sessions.
            foreach (var s in sessions.ToArray())
            {
                // A session may have left while earlier events ran.
                if (!sessions.Contains(s)) continue;
                // Reallocating when the zone count changes resets every flag to false, so a
                // session already inside a zone is told it entered again.
                if (s.InZone == null || s.InZone.Length != zones.Count) s.InZone = new bool[zones.Count];
                var m = s.State.Motion;
                for (int i = 0; i < zones.Count; i++)
                {
                    // An out player counts as outside, so going out raises a leave.
                    bool within = !s.State.Out && zones[i].Contains(m.X, m.Y, m.Z);
                    if (within == s.InZone[i]) continue;
                    s.InZone[i] = within;
                    var z = zones[i];
                    if (within) Raise("enter", () => Mod.Entered(this, z, s));
                    else Raise("leave zone", () => Mod.LeftZone(this, z, s));
                }
                Dispatch();
            }
        }

        /// <summary>
        /// Raises reactions and step events for cells that are under a grounded session now but
        /// were not at the last scan.
        /// </summary>
        void Steps()
        {
            if (!Mod.Steps && !anyStepped) return;
            if (Phase != MatchPhase.Playing) return;
            int half = Defs.Tuning.HalfWidth;
            foreach (var s in sessions.ToArray())
            {
                if (!sessions.Contains(s)) continue;
                var m = s.State.Motion;
                // An out or airborne session gets zero cells, which empties Under, so landing
                // again counts every cell as new. underNow is a shared scratch buffer filled by
                // Footing.Under.
                int n = s.State.Out || !m.Grounded ? 0 : Footing.Under(World, m.X, m.Y, m.Z, half, underNow);
                for (int i = 0; i < n; i++)
                {
                    var c = underNow[i];
                    // Cells that were already underfoot are skipped, so standing still raises
                    // nothing.
                    if (Array.IndexOf(s.Under, c, 0, s.UnderCount) >= 0) continue;
                    var block = World.Get(c);
                    var react = Defs.Blocks[block].Stepped;
                    // Block reactions run even when the mod does not listen for steps.
                    if (react != null) React(c, react);
                    if (!Mod.Steps) continue;
                    StepsTold++;
                    Raise("step", () => Mod.Stepped(this, s, block, c));
                }
                // The scratch cells are copied into the session, because underNow is reused for
                // the next session.
                Array.Copy(underNow, s.Under, n);
                s.UnderCount = n;
                Dispatch();
            }
        }

        /// <summary>
        /// Every world change passes through here, including rules changes, and each one bumps
        /// WorldRev.
        /// </summary>
        void Record(BlockOp op)
        {
            // Pending laid pieces are flushed first so they are recorded ahead of this op.
            if (piecesLaid.Count > 0) FlushPieces();
            WorldRev++;
            // Only block ops reach the mark, signal, water and chest hooks; rules ops skip them.
            if (op.Kind == OpKind.Block)
            {
                touched.Add(op.Cell);
                // Marks are only looked at when the map has any.
                if (marksStanding.Length > 0) MarkChanged(op);
                if (anySignals) SignalCellChanged(op.Cell);
                if (World.AnyLiquid) WaterChanged(op.Cell);
                if (chests.Count > 0) ChestCellChanged(op.Cell);
            }
            ops.Add(op);
            recent.Add(op);
            // Keeps only the newest Remembered ops. Example: Remembered 100 and a count of 101
            // drops the oldest one.
            if (recent.Count > Remembered) recent.RemoveRange(0, recent.Count - Remembered);

            // A plant whose ground is gone goes with it.
            if (op.Kind == OpKind.Block && !World.TopFilled(op.Cell))
            {
                // The plant's removal is recorded through Record again, which checks the cell
                // above it as well, so a whole stack of plants goes with the ground.
                var above = op.Cell.Offset(0, 1, 0);
                if (World.Plant(above))
                {
                    World.Clear(above);
                    Record(new BlockOp {Cell = above, By = op.By, BySeq = op.BySeq});
                }
            }
        }

        /// <summary>
        /// marksStanding caches each mark's standing state by its index in Map.Marks. An event
        /// fires only when a mark goes from standing to fallen.
        /// </summary>
        void MarkChanged(in BlockOp op)
        {
            var mark = World.MarkAt(op.Cell);
            if (mark == null) return;
            int index = Map.Marks.IndexOf(mark);
            bool standing = World.Standing(mark);
            if (standing == marksStanding[index]) return;
            marksStanding[index] = standing;
            // A mark that stands again only updates the cache.
            if (standing) return;
            byte byId = op.By;
            var by = byId == 255 ? null : sessions.Find(x => x.Id == byId);
            log.Info("[" + Id + "] mark " + mark.Name + " broken" + (by != null ? " by " + by.Name : ""));
            Raise("mark broken", () => Mod.MarkBroken(this, mark, by));
        }

        /// <summary>
        /// Tools come first. Otherwise a chest is opened or a station used, and the block's Used
        /// reaction or a usable mark is then also tried, each rate-limited by UsedAt.
        /// </summary>
        void Interact(Session s, Cell at)
        {
            if (Phase != MatchPhase.Playing) return;
            if (UseTool(s, at)) return;
            if (!OpenChest(s, at)) UseStation(s, at);
            // A quarter second in ticks, at least one. Example: TickRate 20 gives 5; TickRate 2
            // rounds 0.5 to 0, and the minimum lifts it to 1.
            uint gap = (uint)Math.Max(1, Math.Round(0.25 * TickRate));
            var used = World.Inside(at) ? Defs.Blocks[World.Get(at)].Used : null;
            if (used != null && Edits.InReach(World, at, s.State.Motion, s.State.ReachBoost))
            {
                // A UsedAt of zero means never used, so the first use is never limited.
                if (s.UsedAt != 0 && Tick - s.UsedAt < gap) return;
                s.UsedAt = Tick;
                React(at, used);
                return;
            }
            var mark = World.MarkAt(at);
            // Only a usable mark that is still standing can be used.
            if (mark == null || !mark.Usable || !World.Standing(mark)) return;
            if (s.UsedAt != 0 && Tick - s.UsedAt < gap) return;
            s.UsedAt = Tick;
            Raise("used", () => Mod.Used(this, s, mark));
        }

        void SetBuilding(bool on) => SetRules(on, Defs.World.InPlay);

        /// <summary>
        /// Does nothing when both flags already match; otherwise it records a rules op with no
        /// session as the author.
        /// </summary>
        void SetRules(bool building, bool inPlay)
        {
            if (Defs.World.Building == building && Defs.World.InPlay == inPlay) return;
            Defs.World.Building = building;
            Defs.World.InPlay = inPlay;
            Record(new BlockOp {Kind = OpKind.Rules, Building = building, InPlay = inPlay, By = 255});
        }

        public void Push(Session s, int vx, int vy, int vz)
        {
            var knock = Knock.Adding(vx, vy, vz);
            Push(s, in knock);
        }

        /// <summary>
        /// A push lands a few inputs ahead so the client can apply it at the same step;
        /// one arriving while another is pending is added to the next.
        /// </summary>
        public void Push(Session s, in Knock knock)
        {
            // While a push is pending, the first waiting knock is copied and any later ones are
            // summed into it component by component, Lift included.
            if (s.State.PushAtSeq != 0)
            {
                if (!s.PushWaiting) s.WaitingPush = knock;
                else
                {
                    s.WaitingPush.AddX += knock.AddX;
                    s.WaitingPush.AddY += knock.AddY;
                    s.WaitingPush.AddZ += knock.AddZ;
                    s.WaitingPush.Lift += knock.Lift;
                }
                s.PushWaiting = true;
                return;
            }
            int lead = Lead(s);
            s.State.Push = knock;
            // The client applies the push at this sequence number, lead inputs after the last one
            // stepped.
            s.State.PushAtSeq = s.LastSeq + (uint)lead;
            Pushed?.Invoke(s, lead, Tick);
        }

        /// <summary>
        /// Round trip in milliseconds becomes ticks rounded up, plus queued inputs plus PushSpare,
        /// clamped to between 1 and LongestPushLead seconds. Example: ping 50 gives 100 ms, which
        /// at TickRate 20 is 2 ticks; with 3 queued and a spare of 2 the lead is 7. An unknown ping
        /// assumes 150 ms, and no peer assumes 0.
        /// </summary>
        int Lead(Session s)
        {
            int roundTrip = s.Peer == null ? 0 : s.Peer.Ping > 0 ? s.Peer.Ping * 2 : 150;
            int ticks = (roundTrip * TickRate + 999) / 1000;
            return Math.Max(1, Math.Min(ticks + s.Queue.Count + PushSpare, (int)Math.Round(LongestPushLead * TickRate)));
        }

        Session RecentHitter(Session s)
        {
            // The last hitter is credited only within 8 seconds of the hit, and only while still
            // in the match.
            if (s.LastHitBy == null || Tick - s.LastHitAt > (uint)(8 * TickRate) || !sessions.Contains(s.LastHitBy)) return null;
            return s.LastHitBy;
        }

        /// <summary>The tick the client saw when it acted, kept within the rewind allowed.</summary>
        double SeenAt(in PlayerInput input)
        {
            double now = Tick;
            double earliest = Tick - LongestRewind * TickRate;
            // Seen is in sixteenths of a tick, so 1600 means tick 100; zero means one tick ago.
            // The result is clamped between the rewind limit and now.
            double seen = input.Seen == 0 ? now - 1 : input.Seen / 16.0;
            return Math.Max(earliest, Math.Min(now, seen));
        }

        /// <summary>
        /// Trail is a 64-slot ring indexed by tick modulo 64, and a slot counts only when Kept and
        /// its Tick matches. Position is interpolated between tick and tick+1: at 100.25, an X
        /// going from 0 to 400 gives 100. With neither slot kept it falls back to the current
        /// position and fails if out.
        /// </summary>
        public static bool Where(Session s, double at, out long x, out long y, out long z)
        {
            x = y = z = 0;
            uint tick = (uint)Math.Max(0, Math.Floor(at));
            uint next = tick + 1;
            var from = s.Trail[(int)(tick % 64)];
            var to = s.Trail[(int)(next % 64)];
            bool hasFrom = from.Kept && from.Tick == tick;
            bool hasTo = to.Kept && to.Tick == next;
            if (!hasFrom && !hasTo)
            {
                var m = s.State.Motion;
                x = m.X;
                y = m.Y;
                z = m.Z;
                return !s.State.Out;
            }
            // With only one end kept, position holds at that point rather than extrapolating.
            if (!hasFrom) from = to;
            if (!hasTo) to = from;
            if (from.Out || to.Out) return false;
            double t = Math.Max(0, Math.Min(1, at - tick));
            x = from.X + (int)Math.Round((to.X - from.X) * t);
            y = from.Y + (int)Math.Round((to.Y - from.Y) * t);
            z = from.Z + (int)Math.Round((to.Z - from.Z) * t);
            return true;
        }

        ItemDef Held(Session s) => s.State.Hotbar == null ? null : Defs.Item(s.State.Hotbar.Item(s.State.Held));

        public ItemDef HeldItem(Session s) => Held(s);

        /// <summary>
        /// Resolves a melee swing against the nearest player or animal at the tick the client saw,
        /// then applies hit chance, criticals, strength scaling and knockback, and reports the
        /// result through Struck.
        /// </summary>
        void Swing(Session s, in PlayerInput input, uint seq, int strength = 65536, int row = 0)
        {
            s.Swings++;
            var held = Held(s);
            // A worn-out held item counts as an empty hand.
            if (held != null && ItemState.WornOut(s.State.Hotbar?.State(s.State.Held), held)) held = null;
            // When punching is on, any held item that is not a sword is replaced by the fist.
            if (held != null && held.Kind != ItemKind.Sword && Defs.World.Punch) held = null;
            var weapon = held ?? (Defs.World.Punch ? Weapons.FistOf(s.State, Defs) : null);
            Told(s, weapon, row, strength);
            // Told still reports the swing before this point; with no weapon, or once the match is
            // over, nothing can be hit.
            if (held == null && !Defs.World.Punch || Phase == MatchPhase.Over) return;

            int reach = weapon.Reach;
            double seen = SeenAt(input);
            double nearest = double.MaxValue;
            Session target = null;
            foreach (var other in sessions)
            {
                if (other == s || other.State.Out || !Where(other, seen, out var ox, out var oy, out var oz)) continue;
                double d = Combat.SwingReaches(World, s.State.Motion, input.Move.Yaw, input.Pitch, reach, ox, oy, oz);
                // A negative distance means out of reach; the nearest target is kept across
                // players and animals.
                if (d >= 0 && d < nearest) { nearest = d; target = other; }
            }
            Animal animal = null;
            foreach (var a in animals)
            {
                if (a.Carrier != null || !Where(a, seen, out var ax, out var ay, out var az)) continue;
                double d = Combat.SwingReaches(World, s.State.Motion, input.Move.Yaw, input.Pitch, reach, ax, ay, az, a.Def.HalfWidth, a.Def.Height);
                // A closer animal replaces any player found earlier.
                if (d >= 0 && d < nearest) { nearest = d; animal = a; target = null; }
            }
            if (target == null && animal == null)
            {
                Struck?.Invoke(new Strike {By = s, Seq = seq, Tick = Tick});
                return;
            }
            // Team-mates are refused before any chance roll when friendly fire is off.
            if (target != null && Friendly(s, target))
            {
                Struck?.Invoke(new Strike {By = s, Target = target, Seq = seq, Tick = Tick, Refused = true});
                return;
            }

            var (lands, amount, crit) = Judged(weapon.Chance, seq, Chance.Player(s.Id),
                target != null ? Chance.Player(target.Id) : Chance.Animal(animal.Id),
                StatOf(s, Stat.Accuracy), target != null ? StatOf(target, Stat.Dodge) : DodgeOf(animal), weapon.Damage);
            if (!lands)
            {
                Miss(s, null, target, animal, held);
                Struck?.Invoke(new Strike {By = s, Target = target, Animal = animal, Seq = seq, Tick = Tick, Missed = true, Strength = strength, Row = row});
                return;
            }

            bool sprinting = Motion.Sprinting(input.Move) && !Player.Drawing(s.State, input, Defs);
            var m = s.State.Motion;
            // A blow struck while falling counts as critical.
            bool falling = !m.Grounded && m.UY < 0;
            // Falling or a crit above 1 is critical, and the multiplier is the larger of the two.
            // Example: falling with crit 1 gives 1.5; crit 2 while falling gives 2.
            bool critical = falling || crit > 1;
            double times = Math.Max(falling ? 1.5 : 1, crit);
            long tx, tz;
            if (target != null) Where(target, seen, out tx, out _, out tz);
            else Where(animal, seen, out tx, out _, out tz);
            // Strength is a fraction of 65536; 32768 halves both the knockback and the damage.
            double share = strength / 65536.0;
            var knock = Combat.Hit(tx - m.X, tz - m.Z, weapon.Knockback * share, sprinting, input.Move.Yaw);
            double damage = amount * share * StatOf(s, Stat.Damage);
            if (critical) damage *= times;
            int shown = critical ? (int)(strength * times) : strength;
            bool landed;
            double dealt = target != null
                ? Hit(target, s, held, damage, in knock, out landed, null, shown, critical, m.X - tx, m.Z - tz)
                : HitAnimal(animal, s, held, damage, in knock, true, out landed);
            // answeredNothing is read and reset right after the hit so it never carries over to a
            // later strike.
            bool nothing = target != null && answeredNothing;
            answeredNothing = false;
            if (landed) ShowAmount(s, dealt, critical, target, animal);
            if (landed && held != null) WearHeld(s, 1);
            Struck?.Invoke(new Strike
            {
                By = s, Target = target, Animal = animal, Seq = seq, Tick = Tick, Amount = dealt,
                InGap = !landed && !nothing, Sprinting = sprinting, Critical = critical, Strength = strength, Row = row,
                Blocked = target != null && landed && target.BlowBlocked, Missed = nothing,
            });
        }

        /// <summary>
        /// A negative team means no team, so such players are never friendly.
        /// </summary>
        bool Friendly(Session a, Session b) => !Defs.World.FriendlyFire && a.Team >= 0 && a.Team == b.Team;

        void Shoot(Session s, in PlayerInput input, uint seq, int power, int strength = 65536, byte bowItem = 0)
        {
            var bow = bowItem != 0 ? Defs.Item(bowItem) : Held(s);
            if (bow == null || Phase == MatchPhase.Over) return;
            // At the cap, the arrow at the front of the list is ended to make room; arrows are
            // appended in the order they are shot.
            if (arrows.Count >= MostArrows) End(arrows[0], ArrowEnd.Gone, (Session)null);
            // Ids wrap past the uint limit and skip zero.
            if (++nextArrow == 0) nextArrow = 1;
            var yaw = RiderYaw(s, input.Move.Yaw, input.Pitch, out short pitch);
            var arrow = new Arrow
            {
                Id = nextArrow, Shooter = s, Bow = bow, Power = power, Seq = seq, Strength = strength,
                Flight = Spread(Combat.Launch(s.State.Motion, yaw, pitch, bow.Speed, power, Defs.Tuning), bow, power, seq, s),
                Born = (uint)Math.Round(SeenAt(input) * 16),
            };
            arrows.Add(arrow);
            Tell(new ArrowNews {Kind = ArrowNewsKind.Shot, Id = arrow.Id, Shooter = s.Id, Item = bow.Id, Born = arrow.Born, Flight = arrow.Flight});
        }

        /// <summary>
        /// Arrow news is held with a due tick 8 ticks ahead.
        /// </summary>
        void Tell(in ArrowNews news) => arrowNews.Add((news, Tick + 8));

        /// <summary>
        /// Advances each arrow one tick and tests it against players and animals where they were at
        /// its own time. Each branch that ends an arrow steps i back so the arrow moved into this
        /// slot is not skipped.
        /// </summary>
        void FlyArrows()
        {
            for (int i = 0; i < arrows.Count; i++)
            {
                var arrow = arrows[i];
                var from = arrow.Flight;
                var end = Combat.Step(ref arrow.Flight, World, arrow.Bow.Gravity, TickRate);
                arrow.Steps++;
                bool laying = arrow.Bow.Kind == ItemKind.Throw;
                if (laying) Lay(arrow, from, arrow.Flight);
                // The arrow's time is its birth tick, stored in sixteenths, plus the steps flown.
                double at = arrow.Born / 16.0 + arrow.Steps;

                Session hit = null;
                double nearest = 2;
                foreach (var p in sessions)
                {
                    if (p == arrow.Shooter || p.State.Out) continue;
                    if (arrow.Shooter != null && Friendly(arrow.Shooter, p)) continue;
                    if (Passes(arrow, Chance.Player(p.Id)) || !Where(p, at, out var px, out var py, out var pz)) continue;
                    double t = Combat.CrossesPlayer(from, arrow.Flight, px, py, pz, Defs.Tuning);
                    if (t >= 0 && t < nearest) { nearest = t; hit = p; }
                }
                Animal hitAnimal = null;
                foreach (var a in animals)
                {
                    if (a.Carrier != null || Spared(arrow, a) || Passes(arrow, Chance.Animal(a.Id))
                        || !Where(a, at, out var ax, out var ay, out var az)) continue;
                    double t = Combat.CrossesBox(from, arrow.Flight, ax, ay, az, a.Def.HalfWidth, a.Def.Height);
                    if (t >= 0 && t < nearest) { nearest = t; hitAnimal = a; hit = null; }
                }

                if (hitAnimal != null)
                {
                    double damage = arrow.Bow.Damage;
                    double times = 1;
                    // Thrown items always land on animals; other projectiles must pass ArrowLands.
                    if (laying || ArrowLands(arrow, null, hitAnimal, out damage, out times))
                    {
                        CutShort(arrow, from, nearest);
                        StruckAnimal(arrow, hitAnimal, at, damage, times);
                        i--;
                    }
                }
                else if (hit != null)
                {
                    var whole = arrow.Flight;
                    CutShort(arrow, from, nearest);
                    if (StoppedByShield(arrow, hit, from, at)) i--;
                    else if (laying)
                    {
                        End(arrow, ArrowEnd.Player, hit);
                        i--;
                        Landed(arrow, hit, at);
                    }
                    else if (!ArrowLands(arrow, hit, null, out var damage, out var times))
                    {
                        // On a miss the arrow gets its full step back and flies on past the
                        // player.
                        arrow.Flight = whole;
                    }
                    else
                    {
                        // Power and strength are both fractions of 65536, so 65536 and 32768 give
                        // 0.5.
                        double share = arrow.Power / 65536.0 * (arrow.Strength / 65536.0);
                        var shooter = sessions.Contains(arrow.Shooter) ? arrow.Shooter : null;
                        Where(hit, at, out var hx, out _, out var hz);
                        // If the shooter has left, knockback follows the arrow's own horizontal
                        // velocity instead.
                        long dx = shooter != null ? hx - shooter.State.Motion.X : from.VX;
                        long dz = shooter != null ? hz - shooter.State.Motion.Z : from.VZ;
                        double amount = damage * share * (shooter != null ? StatOf(shooter, Stat.Damage) : 1) * times;
                        var knock = Combat.Hit(dx, dz, arrow.Bow.Knockback, false, 0);
                        double dealt = Hit(hit, shooter, arrow.Bow, amount, in knock, out bool landed, arrow.ByAnimal,
                            (int)(share * times * 65536), times > 1, 0, 0);
                        bool nothing = answeredNothing;
                        answeredNothing = false;
                        if (landed) ShowAmount(shooter, dealt, times > 1, hit, null);
                        Struck?.Invoke(new Strike
                        {
                            By = arrow.Shooter, Target = hit, Seq = arrow.Seq, Tick = Tick, Arrow = true, Amount = dealt,
                            InGap = !landed && !nothing, ShotBy = arrow.ByAnimal, Critical = times > 1, Missed = nothing,
                        });
                        End(arrow, ArrowEnd.Player, hit);
                        i--;
                    }
                }
                else if (end != FlightEnd.None || arrow.Steps >= ArrowLife * TickRate)
                {
                    // Arrows end on a block hit, on any other flight end, or after ArrowLife
                    // seconds of steps.
                    End(arrow, end == FlightEnd.Block ? ArrowEnd.Block : ArrowEnd.Gone, (Session)null);
                    i--;
                    // Thrown items that stop on a block are landed there.
                    if (laying && end == FlightEnd.Block) Landed(arrow, (Session)null, at);
                }
            }
        }

        /// <summary>Brings an arrow back to the point along this step where it struck.</summary>
        static void CutShort(Arrow arrow, in Flight from, double t)
        {
            // The int cast truncates toward the start. Example: X from 0 to 1000 with t 0.25 gives
            // 250.
            arrow.Flight.X = from.X + (int)((arrow.Flight.X - from.X) * t);
            arrow.Flight.Y = from.Y + (int)((arrow.Flight.Y - from.Y) * t);
            arrow.Flight.Z = from.Z + (int)((arrow.Flight.Z - from.Z) * t);
        }
    }
}
