using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Numerics;
using Vellevan.Api;
using Vellevan.Core;
using Vellevan.Net;
using LiteNetLib;

namespace Vellevan.Server
{
    /// <summary>
    /// One match on a dedicated server: its own player management and its own loop.
    /// </summary>
    public sealed partial class Room : IMatch, IAtlasMatch, IBreathMatch, IChestMatch, IEquipMatch, IHoldingMatch,
        IScreensMatch, IShootingMatch, ISiteMatch, IToolsMatch, IWordsMatch
    {
        /// <summary>
        /// Runs one tick of the match in a fixed order: spawns, player input, world systems, mod
        /// callbacks, then outgoing messages. Block edits made anywhere earlier in the tick are
        /// collected in ops and sent at the end, so the order of the calls above the sending loop
        /// decides what a client sees in this tick's messages.
        /// </summary>
        public void Step()
        {
            // When Info.Stays is set and WorldStep returns false, the tick ends here: Tick is not
            // advanced and nothing below runs. Travels still runs on such ticks.
            Travels();
            if (Info.Stays && !WorldStep()) return;
            Tick++;
            // These per-tick counters restart at zero on every tick that gets this far.
            eventsThisTick = messagesThisTick = filledThisTick = setThisTick = countedThisTick =
                hitsThisTick = blastsThisTick = trailThisTick = 0;
            ZonesAt();
            PlatformsAt();

            if (Phase == MatchPhase.Gather) Gather();
            else if (Phase == MatchPhase.End) Ending();

            // spawning comes first, so a player arriving this step is stepped along with everyone else
            int i;
            // Iterates over a copy, so Place can add or remove sessions without breaking the loop.
            // A spawn becomes due on the tick where Tick first reaches SpawnAt.
            var list0 = sessions.ToArray();
            for (i = 0; i < list0.Length; i++)
            {
                Session s = list0[i];
                if (s.SpawnPending && Tick >= s.SpawnAt)
                {
                    s.SpawnPending = false;
                    Place(s, s.SpawnTo);
                    s.State.Out = false;
                }
            }

            Numbers();

            // step players (movement and safety), merging in newest input
            var list = sessions.ToArray();
            // Each session is stepped through its queued inputs. See Advance for how many inputs
            // one tick may consume.
            for (i = 0; i < list.Length; i++)
            {
                Session s = list[i];
                Advance(s);
            }
            // Records every session's position in a 64-slot ring indexed by Tick % 64. For
            // example, tick 130 goes into slot 2 and overwrites tick 66. Where reads the ring back
            // and checks each slot's Tick, so a slot left over from an older lap is ignored.
            foreach (Session s in sessions)
            {
                MotionState m = s.State.Motion;
                s.Trail[(int)(Tick % 64)] = new Session.Spot { Tick = Tick, X = m.X, Y = m.Y, Z = m.Z, Out = s.State.Out, Kept = true };
            }

            World.Platforms?.At(Tick);
            FlyArrows();
            // Seen is reset only after FlyArrows has run in this tick.
            if (World.Platforms != null) World.Platforms.Seen = 0;
            Bombs();
            StepAnimals();
            if (aimedEffects.Count > 0) Breaths();

            // With a TickRate of 20, DropFar runs on ticks 0, 40, 80 and so on, WildFar on ticks
            // 20, 60, 100, and MakeNear every 20 ticks. The two every-other-second tasks therefore
            // never fall on the same tick.
            if (World.Lazy && Tick % (2 * TickRate) == 0) DropFar();
            // only once a second, not every step
            if (World.Lazy && Tick % TickRate == 0) MakeNear();
            if (World.Lazy && Tick % (2 * TickRate) == TickRate) WildFar();
            if (herdsWaiting.Count > 0) WildHerds();

            if (siteRules != null) Sites();
            if (anySignals || comingBack.Count > 0) ComeBack();
            if (Phase == MatchPhase.Play) Zones();
            if (Phase == MatchPhase.Play) Passages();
            if (Phase == MatchPhase.Play) Lands();
            if (Phase == MatchPhase.Play) Touching();
            if (Phase == MatchPhase.Play && Mod.Meets) Meetings();
            if (World.AnyLiquid) Waters();
            Steps();
            if (Phase == MatchPhase.Play)
            {
                Generate();
                TakeThings();
            }

            KeepThings();
            MenusInReach();
            Making();
            if (chests.Count > 0 || chestsDue.Count > 0) ChestsStep();
            if (AnyPacks) PacksStep();
            if (Defs.Atlas != null) AtlasStep();
            ToolsStep();
            if (Phase == MatchPhase.Play && HasHealth) HealthTick();
            RunTimers();
            // tells the mod once that the clock has run out
            if (clockEnds != 0 && !clockFired && Tick >= clockEnds && Phase == MatchPhase.Play)
            {
                clockFired = true;
                Raise("clock end", () => Mod.ClockEnded(this));
                Dispatch();
            }
            TurnSound(background);
            TurnSound(music);
            TurnSounds();
            TurnMood();
            Hours();
            if (anySignals && signalsChanged.Count > 0) HearSignals();
            if (collapse) Collapse();
            if (settle) Settle();
            KeepMarkers();
            if (viewDirty) RebuildView();
            foreach (var s in sessions)
            {
                if (s.OwnDirty) RebuildOwn(s);
            }

            SendLooks();

            // the blocks changed this step: send op messages, OpsAMessage at a time, then
            // each session's snapshot at its current seq
            for (int sent = 0; sent < ops.Count; sent += OpsAMessage)
            {
                int m = Math.Min(OpsAMessage, ops.Count - sent);
                uint first = WorldRev - (uint)ops.Count + 1 + (uint)sent;
                writer.Reset();
                writer.Byte((byte)Net.MsgKind.Ops);
                writer.UInt(first); writer.VarUInt((uint)m);
                for (i = 0; i < m; i++) Net.Codec.WriteOp(writer, ops[sent + i]);
                // and only to a player who hasn't the whole message yet
                foreach (var s in sessions)
                    if (s.Welcomed && s.AckedRev < first + (uint)m - 1u)
                        s.Peer.Send(writer.Buffer, 0, writer.Length, 0, DeliveryMethod.ReliableOrdered);
            }
            // ops holds only this tick's edits. The longer history used for repeats lives in
            // recent, which Record trims to Remembered entries.
            ops.Clear();

            foreach (var s in sessions)
            {
                if (!s.Welcomed) continue;
                writer.Reset();
                writer.Byte((byte)Net.MsgKind.Snapshot);
                // LastSeq tells the client the newest input the server has applied for it.
                // WorldRev tells it the newest block revision.
                writer.UInt(Tick); writer.UInt(s.LastSeq); writer.UInt(WorldRev);
                Net.Codec.WriteState(writer, s.State);
                Net.Codec.WriteHealth(writer, HasHealth, s.Health, s.MostHealth);
                writer.Byte((byte)s.Landed);
                writer.Bool(s.SpawnPending);
                if (s.SpawnPending) writer.UInt(s.SpawnAt);
                WriteBlowTaken(s);

                // Counts how many revisions this client has not yet acknowledged.
                int behind = (int)(WorldRev - s.AckedRev);
                // the ops of the most recent steps may be missing at this client: they are
                // repeated, up to RepeatedAtMost, while they are still kept in recent
                int catchUp = behind <= recent.Count ? Math.Min(behind, RepeatedAtMost) : 0;
                catchUp = WithoutPieces(recent.Count - behind, catchUp);
                writer.Byte((byte)catchUp);
                if (catchUp > 0)
                {
                    writer.UInt(s.AckedRev + 1);     // so the client can tell the old ops from any it has
                    int first = recent.Count - behind;
                    for (int a = 0; a < catchUp; a++) Net.Codec.WriteOp(writer, recent[first + a]);
                }

                bool viewChanged = s.AckedView < view.Version;
                writer.Bool(viewChanged);
                if (viewChanged) Net.Codec.WriteView(writer, view);
                bool ownChanged = s.AckedOwn < s.Own.Version;
                writer.Bool(ownChanged);
                if (ownChanged) Net.Codec.WriteOwn(writer, s.Own);

                // At most the 48 newest arrow entries are written. Their count must fit the single
                // byte written next.
                int firstArrow = Math.Max(0, arrowNews.Count - 48);
                writer.Byte((byte)(arrowNews.Count - firstArrow));
                for (int j = firstArrow; j < arrowNews.Count; j++) Net.Codec.WriteArrow(writer, arrowNews[j].News, Tick);

                // The count byte goes out before the entries, so it is computed first. The second
                // loop uses the same test, which keeps the count and the entries equal.
                int seenNow = 0;
                foreach (var o in sessions) if (o != s && !o.State.Out && Sees(s, o)) seenNow++;
                writer.Byte((byte)seenNow);
                foreach (var o in sessions)
                {
                    if (o == s || o.State.Out || !Sees(s, o)) continue;
                    WriteOther(o);
                }
                WriteAnimals(s);
                WriteDigs(s);
                // This chooses between reliable-ordered delivery on channel 1 and unreliable
                // delivery on channel 0 for the snapshot.
                if (OrderSnapshotsWithWelcome)
                    s.Peer.Send(writer.Buffer, 0, writer.Length, 1, DeliveryMethod.ReliableOrdered);
                else
                    s.Peer.Send(writer.Buffer, 0, writer.Length, 0, DeliveryMethod.Unreliable);
            }
            // An arrow entry is included in every snapshot until its Until tick, and is dropped
            // only after all sessions have been written.
            arrowNews.RemoveAll(n => n.Until <= Tick);
        }

        /// <summary>
        /// Starts the match once enough players wait. Welcomed sessions count, and so do sessions
        /// with no Peer. The wait starts when MinPlayers is reached. The match begins at
        /// Lobby.MaxPlayers, or after GatherWait seconds: with a TickRate of 20 and a GatherWait of
        /// 10, that is 200 ticks. Falling below the minimum clears minReachedAt, so the wait starts
        /// over. When ByHand is set, this never begins the match.
        /// </summary>
        void Gather()
        {
            if (ByHand) return;
            int waiting = 0;
            foreach (var s in sessions) if (s.Welcomed || s.Peer == null) waiting++;
            if (waiting >= MinPlayers)
            {
                if (minReachedAt == 0) { minReachedAt = Tick; viewDirty = true; }
                if (waiting >= Lobby.MaxPlayers || Tick - minReachedAt >= GatherWait * TickRate) Begin();
            }
            else if (minReachedAt != 0) { minReachedAt = 0; viewDirty = true; }
        }

        void Begin()
        {
            Phase = MatchPhase.Play;
            minReachedAt = 0;
            viewDirty = true;
            // SetRules records a Rules op when the values change, which reaches clients through
            // the normal op stream.
            SetRules(declaredBuilding, true);
            log.Info($"[{Id}] the match begins with {sessions.Count} players");
            Raise("start", () => Mod.Start(this));
            Dispatch();
        }

        /// <summary>
        /// Works in two stages. Once Tick reaches overUntil, every session gets the Over event and
        /// closeAt is set 2 seconds later. On later ticks, closedOwn is set when that time passes
        /// or no sessions remain.
        /// </summary>
        void Ending()
        {
            if (!overSent && Tick >= overUntil)
            {
                overSent = true;
                closeAt = Tick + (uint)(2 * TickRate);
                foreach (var s in sessions) SendEvent(s, EventKind.Over, null);
                log.Info($"[{Id}] the match is over: everyone is sent back");
                return;
            }
            if (overSent && (Tick >= closeAt || sessions.Count == 0)) closedOwn = true;
        }

        /// <summary>
        /// Consumes queued inputs for one session. When the queue is empty for more than TickRate /
        /// 2 ticks, the controls are released. With a TickRate of 20, that happens on the 11th
        /// empty tick in a row.
        /// </summary>
        void Advance(Session s)
        {
            if (s.Controls != s.ControlsTold && Mod.HearsControls) TellControls(s);
            // a knock that had to wait for the one before it goes on once that one has landed
            if (s.PushWaiting && s.State.PushAtSeq == 0)
            {
                s.PushWaiting = false;
                Push(s, s.WaitingPush);
                s.WaitingPush = default;
            }
            // how many inputs to step for this player this tick: more as the queue grows,
            // at most three a tick
            int take = s.Queue.Count > 6 ? 3 : s.Queue.Count > 3 ? 2 : 1;
            for (int t = 0; t < take; t++)
            {
                if (s.Queue.Count == 0)
                {
                    // no input has arrived: after half a second the controls are let go, and a
                    // player who isn't at rest keeps being stepped so they still fall and land
                    if (++s.Starved > TickRate / 2) HoldControls(s, 0);
                    // The synthetic input keeps the current yaw and pitch and reuses LastSeq, so
                    // no sequence number is used up.
                    if (s.Starved > TickRate / 2 && !AtRest(s.State))
                        StepOne(s, new PlayerInput { Move = { Yaw = s.State.Yaw }, Pitch = s.State.Pitch }, s.LastSeq);
                    return;
                }
                s.Starved = 0;
                uint pick = 0; PlayerInput pick_in = default;
                // Takes whichever entry the queue enumerates first.
                foreach (var kv in s.Queue) { pick = kv.Key; pick_in = kv.Value; break; }
                // Waiting happens only after a first input has been applied, for at most 3 ticks
                // in a row, and only while fewer than 12 inputs are queued. Each return counts one
                // tick of waiting, because the next call comes on the next tick.
                if (pick != s.LastSeq + 1 && s.LastSeq != 0 && s.GapWait < 3 && s.Queue.Count < 12)
                {
                    // waits out a missing input for a few ticks so a lost packet's
                    // repeat can fill the hole in, unless the queue has grown long
                    s.GapWait++;
                    return;
                }
                s.GapWait = 0;
                s.Queue.Remove(pick);
                StepOne(s, pick_in, pick);
            }
        }

        /// <summary>True when a player stands still on the ground with no knock coming
        /// and nothing slowing them.</summary>
        static bool AtRest(in PlayerState s) => s.Motion.Grounded && s.Motion.VX == 0 && s.Motion.VZ == 0 && s.Motion.UX == 0 && s.Motion.UZ == 0
            && s.PushAtSeq == 0 && !s.Slowing;

        /// <summary>
        /// Applies one input to a session. Player.Step moves the state, and the events it returns
        /// drive combat, items, menus and block edits. Grounded is captured first because Fell
        /// needs the value from before the move.
        /// </summary>
        void StepOne(Session s, in PlayerInput input, uint seq)
        {
            bool before = s.State.Motion.Grounded;
            var world = input;
            // When platforms exist, the input copy carries the platform tick. The same value is
            // kept in StepWorld.
            if (World.Platforms != null) world.World = s.StepWorld = PlatformTickOf(input);
            var ev = Player.Step(ref s.State, ref world, seq, World, TickRate);
            s.LastSeq = seq;
            HoldControls(s, Controls.Of(input));
            s.Sprinted = Motion.Sprinting(input.Move) && !Player.Drawing(ref s.State, in input, Defs);

            if (ev.Ride.Crashed != Riding.Crash.None) Crashed(s, ev.Ride);

            // getting off a mount only where it has settled, unless the rider drives it
            if (ev.Ride.Dismount && s.State.Ride.Riding && (s.State.Ride.Drives || MountSettled(s)))
                Dismount(s, "key", 0);
            // a mount that attacks does so on the press of the attack button instead of the rider's swing
            if (MountAttacks(s)) { if (input.Attack && !s.AttackWas) RiderAttacks(s, input); }
            else if (ev.Swung) Swing(s, input, seq, ev.Strength, ev.Row);
            // Stored after the check above, so a held attack button fires RiderAttacks only on the
            // tick it is first pressed.
            s.AttackWas = input.Attack;
            if (ev.Shot) Shoot(s, input, seq, ev.Power, ev.Strength, ev.Item);
            if (ev.Threw) Throw(s, input, seq, ev.Item);
            if (ev.UsedItem) UsedItem(s, ev.Item);
            if (ev.Ate) Ate(s, ev.Item);
            // The fall height is measured from the last moving or bouncing step.
            if (ev.Moved || ev.Bounced) s.FallFrom = s.State.Motion.Y;
            if (ev.Interacted)
            {
                if (ByHand) Pick(s, input.InteractAt, input.Slot);
                else Interact(s, input.InteractAt);
            }
            if (ev.Dropped) DropItem(s, ev.DropItem, ev.DropCount, ev.DropState);
            // These input fields use 0 for none and otherwise hold an index plus one. That is why
            // 1 is subtracted before the index is used.
            if (input.Keeper != 0) UseKeeper(s, input.Keeper - 1);
            if (input.Animal != 0) UseAnimal(s, input.Animal);
            if (input.Choose != 0) Choose(s, input.ChooseMenu - 1, input.Choose - 1);
            if (input.Pick != 0) Pick(s, input.Pick - 1);
            if (input.Spend != 0) Spend(s, input.Spend - 1);
            if (input.CloseMenu) CloseMenu(s);
            if (input.CraftOpen || input.CraftClose || input.Craft != 0 || input.CraftTake != 0) CraftInput(s, input);
            if (input.Chest.Move != InvMove.None || input.ChestClose) ChestInput(s, input);
            if (input.Mark.Any) AtlasInput(s, input.Mark);
            if (input.Equip.Any) EquipInput(s, input.Equip);

            if (!s.State.Out && !s.State.Ride.Riding) Fell(s, before);

            if (ev.Kind == EditKind.Place)
            {
                // The stored Value is read back from World after placing, so it reflects what
                // Settled produced rather than the raw ev.Block.
                World.Place(ev.Cell, Core.Edits.Settled(World, ev.Cell, ev.Block));
                var op = new BlockOp { Cell = ev.Cell, Value = World.Value(ev.Cell), Placed = true, By = s.Id, BySeq = seq };
                Record(op);
                var at = ev.Cell; var block = ev.Block;
                Placed(s, at, block);
                if (!ByHand && s.Packs != null && s.Packs.Count > 0) Unpack(s, at, block);
                Raise("placed", () => Mod.Placed(this, s, block, at));
                if (ByHand) { FillAgain(s, input.Slot); Edited?.Invoke(at); }
            }
            else if (ev.Kind == EditKind.Break)
            {
                // The block and its keeping state are read before World.Clear, because once it
                // runs the cell is empty.
                ushort block = World.Get(ev.Cell);
                var at = ev.Cell;
                // a block that keeps its contents is unhooked from them rather than dropping them
                var keeping = !ByHand && Defs.Block(block).KeepsContents ? Unhook(at, block) : null;
                int have = keeping != null ? Have(s, BlockItem(block)) : 0;
                World.Clear(ev.Cell);
                var op = new BlockOp { Cell = ev.Cell, By = s.Id, BySeq = seq };
                Record(op);
                List<(Cell At, ushort Block)> tops = ev.Area != null ? new List<(Cell, ushort)>() : null;
                if (ev.Area != null)
                {
                    foreach (var cell in ev.Area)
                    {
                        ushort b = World.Get(cell);
                        // Empty cells in the area are skipped, so they produce no op, no drop and
                        // no Broken callback.
                        if (b == 0) continue;
                        World.Clear(cell);
                        op = new BlockOp { Cell = cell, By = s.Id, BySeq = seq };
                        Record(op);
                        tops.Add((cell, b));
                    }
                }
                // whatever rested on the broken blocks collapses
                foreach (var c in Vellevan.Core.Edits.Collapse(World))
                {
                    // By is 255 here. MarkChanged treats 255 as no player.
                    op = new BlockOp { Cell = c, By = 255 };
                    Record(op);
                }
                // Settle then runs later in this same Step.
                settle = true;
                if (!ByHand) BlockDrops(s, block, at, ev.Gives);
                if (!ByHand && tops != null) foreach (var (cell, b) in tops) BlockDrops(s, b, cell, true);
                if (tops != null) foreach (var (cell, b) in tops) Raise("broken", () => Mod.Broken(this, s, b, cell));
                // The kept contents are packed only after the drops and the area's Broken
                // callbacks.
                if (keeping != null) PackInto(s, keeping, have, at);
                Raise("broken", () => Mod.Broken(this, s, block, at));
                if (ByHand) Edited?.Invoke(at);
            }

            if (ev.Out != OutReason.None)
            {
                var why = ev.Out;
                // During Gather, going out only respawns the player, with no killer and no Out
                // callback.
                if (Phase == MatchPhase.Gather) Respawn(s);
                else
                {
                    var killer = RecentHitter(s);
                    GoingOut(s, killer);
                    Raise("out", () => Mod.Out(this, s, why, killer));
                }
            }
            else if (!s.State.Out && Fix.Cell(s.State.Motion.Y) < Defs.World.VoidY)
                Respawn(s);
            Dispatch();
        }

        /// <summary>
        /// A zone is told once when a player first stands somewhere it contains and
        /// again on leaving it.
        /// </summary>
        void Zones()
        {
            var zones = World.Zones;
            if (zones.Count == 0) return;
            // Works on a copy and skips sessions that are no longer present, so a handler that
            // removes a player during this loop is tolerated.
            foreach (var s in sessions.ToArray())
            {
                if (!sessions.Contains(s)) continue;
                // When the number of zones changes, every flag is reset to false, so players
                // already inside are entered again.
                if (s.InZone == null || s.InZone.Length != zones.Count) s.InZone = new bool[zones.Count];
                var m = s.State.Motion;
                for (int i = 0; i < zones.Count; i++)
                {
                    // A player who is out counts as outside, so going out raises a leave for every
                    // zone they were in.
                    bool now = !s.State.Out && zones[i].Contains(m.X, m.Y, m.Z);
                    if (now == s.InZone[i]) continue;
                    s.InZone[i] = now; var z = zones[i];
                    if (now) Raise("enter", () => Mod.Entered(this, z, s));
                    else Raise("leave zone", () => Mod.LeftZone(this, z, s));
                }
                Dispatch();
            }
        }

        /// <summary>
        /// Increases once for each Stepped call made to the mod.
        /// </summary>
        public int StepsTold { get; private set; }

        public int HoursTold { get; private set; }

        /// <summary>
        /// The blocks a grounded player ends a step on are told once, when they
        /// arrive there, and again if they leave them and return.
        /// </summary>
        void Steps()
        {
            // Read as (!Mod.Steps && !anyStepped) || Phase != Play.
            if (!Mod.Steps && !anyStepped || Phase != MatchPhase.Play) return;
            int half = Defs.Tuning.HalfWidth;
            foreach (var s in sessions.ToArray())
            {
                if (!sessions.Contains(s)) continue;
                var m = s.State.Motion;
                // Footing.Under fills the shared underNow buffer and returns how many cells it
                // wrote.
                int n = s.State.Out || !m.Grounded ? 0
                    : Footing.Under(World, m.X, m.Y, m.Z, half, underNow);
                for (int k = 0; k < n; k++)
                {
                    var at = underNow[k];
                    // Only cells that were not under the player at the end of their previous step
                    // react, so standing still triggers nothing more.
                    if (Array.IndexOf(s.Under, at, 0, s.UnderCount) >= 0) continue;
                    ushort block = World.Get(at);
                    var reacts = Defs.Blocks[block].Stepped;
                    if (reacts != null) React(at, reacts);
                    if (Mod.Steps) { StepsTold++; Raise("step", () => Mod.Stepped(this, s, block, at)); }
                }
                // s.Under must hold at least as many entries as underNow receives.
                Array.Copy(underNow, s.Under, n); s.UnderCount = n;
                Dispatch();
            }
        }

        /// <summary>
        /// Every block or rules change goes through here. It raises WorldRev once per op, so op i
        /// of ops is a known revision. It then updates the systems that watch cells, and queues the
        /// op for sending and for repeats.
        /// </summary>
        void Record(BlockOp op)
        {
            // Pending pieces are flushed first, so their revisions come before this op.
            if (piecesLaid.Count > 0) FlushPieces();
            WorldRev++;
            if (op.Kind == OpKind.Cell)
            {
                touched.Add(op.Cell);
                if (marksStanding.Length != 0) MarkChanged(op);
                if (anySignals) SignalCellChanged(op.Cell);
                if (World.AnyLiquid) WaterChanged(op.Cell);
                if (chests.Count > 0) ChestCellChanged(op.Cell);
            }
            ops.Add(op);
            recent.Add(op);
            if (recent.Count > Remembered) recent.RemoveRange(0, recent.Count - Remembered);
            // If the cell's top is no longer filled and a plant sits above it, the plant is
            // cleared. Record then calls itself for that cell, so the same check runs on the cell
            // above the plant.
            if (op.Kind == OpKind.Cell && !World.TopFilled(op.Cell))
            {
                var up = op.Cell.Offset(0, 1, 0);
                if (World.Plant(up)) { World.Clear(up); Record(new BlockOp { Cell = up, By = op.By, BySeq = op.BySeq }); }
            }
        }

        /// <summary>
        /// Reports only a mark going from standing to not standing. Rebuilding it updates
        /// marksStanding but raises nothing.
        /// </summary>
        void MarkChanged(in BlockOp op)
        {
            var m = World.MarkAt(op.Cell);
            if (m == null) return;
            int i = Map.Marks.IndexOf(m);
            bool now = World.Standing(m);
            if (now == marksStanding[i]) return;
            marksStanding[i] = now;
            if (now) return;
            byte byId = op.By;
            // By 255 means no player, so no name is logged for such a break.
            var who = byId == 255 ? null : sessions.Find(x => x.Id == byId);
            log.Info($"[{Id}] mark {m.Name} broken{(who != null ? " by " + who.Name : "")}");
            Raise("mark broken", () => Mod.MarkBroken(this, m, who));
        }

        /// <summary>
        /// Tools win over everything else. Chests and stations are tried next, but a block's Used
        /// reaction or a mark is still checked afterwards.
        /// </summary>
        void Interact(Session s, Cell at)
        {
            if (Phase != MatchPhase.Play) return;
            if (UseTool(s, at)) return;
            if (!OpenChest(s, at)) UseStation(s, at);
            var used = World.Inside(at) ? Defs.Blocks[World.Get(at)].Used : null;
            if (used != null && Core.Edits.InReach(World, at, in s.State.Motion, s.State.ReachBoost))
            {
                // The cooldown is a quarter second and at least one tick: 5 ticks at a TickRate of
                // 20. A UsedAt of 0 means the player has never used anything.
                if (s.UsedAt != 0 && Tick - s.UsedAt < Math.Max(1, Math.Round(0.25 * TickRate))) return;
                s.UsedAt = Tick;
                React(at, used);
                return;
            }
            var m = World.MarkAt(at);
            if (m == null || !m.Usable || !World.Standing(m)) return;
            if (s.UsedAt != 0 && Tick - s.UsedAt < Math.Max(1, Math.Round(0.25 * TickRate))) return;
            s.UsedAt = Tick;
            Raise("used", () => Mod.Used(this, s, m));
        }

        void SetBuilding(bool on) => SetRules(on, Defs.World.InPlay);

        void SetRules(bool building, bool inPlay)
        {
            // Records a Rules op only when one of the two values actually changes.
            if (Defs.World.Building == building && Defs.World.InPlay == inPlay) return;
            Defs.World.Building = building;
            Defs.World.InPlay = inPlay;
            Record(new BlockOp { Kind = OpKind.Rules, Building = building, InPlay = inPlay, By = 255 });
        }

        public event Action<Session, int, uint> Pushed;
        public void Push(Session s, int vx, int vy, int vz) => Push(s, Knock.Adding(vx, vy, vz));
        public void Push(Session s, in Knock knock)
        {
            // Only one knock can be pending at a time.
            if (s.State.PushAtSeq != 0)
            {
                // one is already coming: two can't act at once, so later ones add together
                // into one that waits for it
                if (!s.PushWaiting) s.WaitingPush = knock;
                else { s.WaitingPush.AddX += knock.AddX; s.WaitingPush.AddY += knock.AddY; s.WaitingPush.AddZ += knock.AddZ; s.WaitingPush.Lift += knock.Lift; }
                s.PushWaiting = true;
                return;
            }
            // The knock is scheduled for a future input sequence number, not applied now.
            // Player.Step acts on it when the sequence reaches PushAtSeq.
            int lead = Lead(s);
            s.State.Push = knock;
            s.State.PushAtSeq = s.LastSeq + (uint)lead;
            Pushed?.Invoke(s, lead, Tick);
        }

        /// <summary>
        /// Turns twice the peer's Ping, read as milliseconds, into steps, rounding up. Example:
        /// Ping 50 at a TickRate of 20 gives (2000 + 999) / 1000 = 2. A Ping of 0 falls back to 150
        /// ms, which gives 3 steps. A session with no peer gives 0. Queued inputs and PushSpare are
        /// added, the result is capped at LongestPushLead seconds, and it is never below 1.
        /// </summary>
        int Lead(Session s)
        {
            int steps = (((s.Peer == null ? 0 : s.Peer.Ping > 0 ? s.Peer.Ping * 2 : 150) * TickRate) + 999) / 1000;
            return Math.Max(1, Math.Min(steps + s.Queue.Count + PushSpare,
                (int)Math.Round(LongestPushLead * TickRate)));
        }

        Session RecentHitter(Session s)
        {
            // The hit counts for 8 seconds, and only while the hitter is still in the match.
            if (s.LastHitBy == null || Tick - s.LastHitAt > 8u * TickRate || !sessions.Contains(s.LastHitBy)) return null;
            return s.LastHitBy;
        }

        /// <summary>Which moment in the past to judge a player's aiming at: what the
        /// input says it saw, pulled back to at most LongestRewind of this world's
        /// steps ago and to this step at the newest. An input that doesn't say one
        /// is taken to concern the previous step.</summary>
        double SeenAt(in PlayerInput input)
        {
            double now = Tick, oldest = Tick - LongestRewind * TickRate;
            // Seen is in sixteenths of a tick: 1608 gives tick 100.5.
            double seen = input.Seen == 0 ? now - 1 : input.Seen / 16d;
            return Math.Max(oldest, Math.Min(now, seen));
        }

        /// <summary>Where a player's character was at an instant in the past, interpolated
        /// from the positions kept in its trail; where it is now when the trail doesn't
        /// reach that far back. False once the character is out.</summary>
        public static bool Where(Session s, double at, out long x, out long y, out long z)
        {
            x = y = z = 0;
            // Example: at 100.25 reads the slots for ticks 100 and 101 and moves a quarter of the
            // way from the first to the second. A slot holding some other tick counts as missing,
            // and the one found is then used for both.
            uint first = (uint)Math.Max(0, Math.Floor(at)), second = first + 1;
            var a = s.Trail[(int)(first % 64)];
            var b = s.Trail[(int)(second % 64)];
            bool aKept = a.Kept && a.Tick == first, bKept = b.Kept && b.Tick == second;
            if (!aKept && !bKept)                             // never reached that far back: where they are now
            {
                var m = s.State.Motion;
                x = m.X; y = m.Y; z = m.Z;
                return !s.State.Out;
            }
            if (!aKept) a = b;
            if (!bKept) b = a;
            // If either end of the pair was recorded while the character was out, no position is
            // given.
            if (a.Out || b.Out) return false;
            double fraction = Math.Max(0, Math.Min(1, at - first));
            x = a.X + (int)Math.Round((b.X - a.X) * fraction);
            y = a.Y + (int)Math.Round((b.Y - a.Y) * fraction);
            z = a.Z + (int)Math.Round((b.Z - a.Z) * fraction);
            return true;
        }

        ItemDef Held(Session s)
        {
            // A player without a hotbar holds nothing.
            if (s.State.Hotbar == null) return null;
            int item = s.State.Hotbar.Item(s.State.Held);
            return Defs.Item(item);
        }

        /// <summary>Whatever the player holds now</summary>
        public ItemDef HeldItem(Session s) => Held(s);
    }
}
