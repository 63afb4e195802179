using System;
using System.Collections.Generic;
using Vellevan.Api;
using Vellevan.Core;
using Vellevan.Net;

namespace Vellevan.Server
{
    /// <summary>One match's room, or one of its extra worlds.</summary>
    public sealed partial class Room : IMatch, IAtlasMatch, IBreathMatch, IChestMatch, IEquipMatch, IHoldingMatch, IScreensMatch, IShootingMatch, ISiteMatch, IToolsMatch, IWordsMatch
    {
        /// <summary>
        /// Run once per tick. It sends each session the dig table it has not yet been told, then
        /// schedules its switch to that table, and finally turns animals back once their time
        /// comes.
        /// </summary>
        private void ToolsStep()
        {
            if (digVersion != 0)
            {
                for (int i = 0; i < sessions.Count; i++)
                {
                    var s = sessions[i];
                    // A session is told each dig version only once. DigTold records that, so the
                    // table is not resent every tick.
                    if (s.DigTold != digVersion && Defs.DigTables.TryGetValue(digVersion, out var t))
                    {
                        SendDigTable(s, t);
                        s.DigTold = digVersion;
                    }
                    ref var st = ref s.State;
                    // DigAtSeq of 0 means no switch is pending. The switch is set DigLead inputs
                    // past the last one seen, so the session changes tables at a known input
                    // sequence instead of at once.
                    if (st.DigAtSeq == 0 && st.DigVersion != digVersion)
                    {
                        st.NextDigVersion = digVersion;
                        st.DigAtSeq = s.LastSeq + (uint)DigLead;
                    }
                }
            }

            if (turningBack.Count == 0) return;
            // This walks backwards so that RemoveAt does not shift entries the loop has not
            // reached yet.
            for (int i = turningBack.Count - 1; i >= 0; i--)
            {
                var (id, what, at) = turningBack[i];
                if (Tick < at) continue;
                turningBack.RemoveAt(i);
                var animal = FindAnimal(id);
                // The animal may have left or gone out since it was queued. Then the entry is
                // dropped and nothing happens.
                if (animal != null && !animal.Gone) BecomeAnimal(animal, what);
            }
        }

        /// <summary>How many cells have been flooded so far.</summary>
        public int Flooded { get; private set; }
        /// <summary>Flooded cells still to be.</summary>
        public int FloodsWaiting => floods.Count;

        /// <summary>The recipe's terrain, if the world has one.</summary>
        private Terrain Formula => World.Recipe?.Terrain;

        /// <summary>A cell's filling changed: if it is empty or liquid, it and its neighbours may flood.</summary>
        private void WaterChanged(Cell c)
        {
            ushort now = World.Get(c);
            // An empty cell may be filled itself. A liquid cell can only spread, so its six
            // neighbours are weighed instead.
            if (now == 0) { Consider(c); return; }
            if (!World.IsLiquid(now)) return;
            foreach (var side in Cell.Sides) Consider(c.Offset(side.X, side.Y, side.Z));
        }

        private void Consider(Cell c)
        {
            // The flooding set keeps a cell from being queued twice while it waits.
            if (flooding.Contains(c) || !Water.Floods(World, Formula, c.X, c.Y, c.Z, out ushort _)) return;
            flooding.Add(c);
            // Every entry is due exactly 4 ticks after it was queued. That keeps the queue ordered
            // by due tick, so Flood only needs to peek at the front.
            floods.Enqueue((c, Tick + 4));
        }

        private void Flood()
        {
            int step = 0;
            // At most 48 queued cells are handled per tick, so a large spill spreads over several
            // ticks. Anything left waits for the next call.
            while (floods.Count > 0 && step < 48 && floods.Peek().Item2 <= Tick)
            {
                var (c, _) = floods.Dequeue();
                flooding.Remove(c);
                step++;
                // The world may have changed while the cell waited, so the cell is weighed again.
                // Flooded counts only cells SetCell actually changed.
                if (!Water.Floods(World, Formula, c.X, c.Y, c.Z, out ushort fill)) continue;
                if (SetCell(c, fill)) Flooded++;
            }
        }

        /// <summary>Consider every empty cell of a volume, clamped to the world, for flooding, and say how many cells were
        /// queued.</summary>
        public int FloodWithin(int x0, int y0, int z0, int x1, int y1, int z1)
        {
            // A world with no liquid at all cannot flood, so the scan is skipped.
            if (!World.AnyLiquid) return 0;
            int before = floods.Count;
            // The bounds are clamped to the world on each axis. For example, x0 = -3, x1 = 2 scans
            // x = 0 to 2, and a range lying wholly outside the world scans nothing.
            for (int y = Math.Max(0, y0); y <= Math.Min(World.SizeY - 1, y1); y++)
            for (int z = Math.Max(0, z0); z <= Math.Min(World.SizeZ - 1, z1); z++)
            for (int x = Math.Max(0, x0); x <= Math.Min(World.SizeX - 1, x1); x++)
                if (World.Get(x, y, z) == 0) Consider(new Cell(x, y, z));
            // Cells that were already waiting are not counted again, so this is only the number
            // newly queued.
            return floods.Count - before;
        }

        /// <summary>How many seconds a number of ticks is.</summary>
        public double UnderSeconds(int ticks) => (double)ticks / TickRate;

        /// <summary>After movement: spread waiting floods, note who stands in or is under liquid, raise the wet and dry
        /// hooks, and harm or put out players and animals in liquid that hurts or kills while the match is being played.</summary>
        private void Waters()
        {
            // Floods spread before anyone is weighed, so bodies are judged against this tick's
            // liquid.
            if (floods.Count > 0) Flood();
            bool fighting = Phase == MatchPhase.Playing;
            var tuning = Defs.Tuning;
            // The ids are copied first and each session is looked up again. A wet or dry hook, or
            // the harm that follows, may remove players while this loop runs.
            var ids = new List<int>();
            foreach (var s in sessions) ids.Add(s.Id);
            foreach (int id in ids)
            {
                var s = sessions.Find(x => x.Id == id);
                if (s == null) continue;
                ushort feet = 0;
                {
                    ushort head = 0;
                    // A player who is out is treated as dry and not under. Their UnderTicks
                    // resets, and the dry hook fires when they left liquid.
                    if (!s.State.Out)
                    {
                        var body = s.State.Motion;
                        Water.Wet(World, ref body, tuning, out feet);
                        Water.Below(World, body.X, body.Y + tuning.EyeHeight, body.Z, out head);
                    }
                    // UnderTicks counts consecutive ticks with liquid at eye height. It returns to
                    // 0 on the first tick the head is clear.
                    s.UnderTicks = head != 0 ? s.UnderTicks + 1 : 0;
                    if (feet != s.InLiquid)
                    {
                        ushort from = s.InLiquid;
                        s.InLiquid = feet;
                        // The hooks fire only while playing. InLiquid is still updated outside
                        // play, so no stale wet or dry event fires later.
                        if (fighting && Mod.Wets)
                        {
                            if (from != 0) Raise("dry", () => Mod.Dry(this, s));
                            if (feet != 0) Raise("wet", () => Mod.Wet(this, s, feet));
                        }
                    }
                    if (fighting) LiquidHarm(s, feet, head);
                }
                // Events raised for this player are dispatched before the next player is handled.
                Dispatch();
            }

            if (animals.Count == 0) return;
            touchingAnimals.Clear();
            // Animals are copied into touchingAnimals so that putting one out does not change the
            // list being walked.
            touchingAnimals.AddRange(animals);
            foreach (var a in touchingAnimals)
            {
                if (a.Gone) continue;
                ushort feet = 0;
                ushort head = 0;
                // A carried animal is weighed as dry and not under.
                if (a.Carrier == null)
                {
                    var own = a.Def.Tuning;
                    Water.Wet(World, ref a.Motion, own, out feet);
                    Water.Below(World, a.Motion.X, a.Motion.Y + own.EyeHeight, a.Motion.Z, out head);
                }
                a.InLiquid = feet;
                a.UnderTicks = head != 0 ? a.UnderTicks + 1 : 0;
                if (!fighting) continue;
                // Animals only drown from liquid that kills. Liquid that only hurts does not harm
                // them.
                if (Defs.Block(feet).Kills || Defs.Block(head).Kills) PutOut(a, OutReason.Block);
            }
            Dispatch();
        }

        private void LiquidHarm(Session s, ushort feet, ushort eyes)
        {
            var inFeet = Defs.Block(feet);
            var inEyes = Defs.Block(eyes);
            bool kills = (feet != 0 && inFeet.Kills) || (eyes != 0 && inEyes.Kills);
            // The stronger hurt of feet or eyes is used, capped at MostHealthChange.
            double rate = Math.Min(MostHealthChange,
                Math.Max(feet != 0 ? inFeet.Hurts : 0, eyes != 0 ? inEyes.Hurts : 0));
            // !(rate > 0) also treats a NaN rate as no harm. Leaving harmful liquid resets the
            // count, so re-entering hurts at once.
            if (s.State.Out || (!kills && (!(rate > 0) || !HasHealth)))
            {
                s.LiquidTicks = 0;
                return;
            }
            if (kills)
            {
                s.LiquidTicks = 0;
                OutByBlock(s);
                return;
            }
            // Harm is dealt on the first tick in the liquid and then once every TickRate ticks.
            // With TickRate 20 that is ticks 0, 20, 40 and so on.
            if (s.LiquidTicks++ % TickRate == 0) Hurt(s, rate, null, false);
        }

        /// <summary>
        /// This is never below 1, so a swing or blow still counts as recent for at least one tick
        /// at very low tick rates.
        /// </summary>
        private int RecentTicks => Math.Max(1, TickRate / 2);

        /// <summary>What a player holds for melee: the weapon in the hand, otherwise the fist when punching is allowed, and
        /// nothing when it is not.</summary>
        private ItemDef MeleeHeld(Session s)
        {
            var held = Held(s);
            if (held != null && held.Kind == ItemKind.Sword) return held;
            // With punching off, a player holding no weapon has nothing to swing.
            return Defs.World.Punch ? Weapons.FistOf(ref s.State, Defs) : null;
        }
        /// <summary>Note a swing by player s: when, which attack of the weapon's grip it was (0 when there is none), and
        /// its strength in eighths.</summary>
        private void Told(Session s, ItemDef weapon, int row, int strength)
        {
            s.SwungAt = Tick;
            // A weapon without a grip reports attack 0.
            s.SwungAttack = weapon?.Grip?.AttackIndex(row) ?? 0;
            s.SwungStrength = Weapons.Eighths(strength);
        }

        /// <summary>A felt blow: its strength in eighths, whether it was critical or blocked, when, and where it came from.</summary>
        /// <param name="by">The player it was thrown by, or null.</param>
        private void Blow(Session target, Session? by, in Knock knock, int strength, bool critical = false, bool blocked = false)
        {
            target.Blows++;
            target.BlowAt = Tick;
            target.BlowStrength = Weapons.Eighths(strength);
            target.BlowCritical = critical;
            target.BlowBlocked = blocked;
            // Against the knock if there is one; otherwise toward the attacker; otherwise nowhere.
            var me = target.State.Motion;
            // The knock is negated in long, so negating the lowest int cannot overflow. -1 means
            // no direction. WriteOther sends -2 when the blow is not recent.
            target.BlowFrom = (knock.AddX != 0 || knock.AddZ != 0)
                ? WeaponsCodec.Way(-(long)knock.AddX, -(long)knock.AddZ)
                : by != null && (object)by != (object)target
                    ? WeaponsCodec.Way(by.State.Motion.X - me.X, by.State.Motion.Z - me.Z)
                    : -1;
        }

        /// <summary>How far a player's draw has gone, 0 to 15, as others see it: a bow's or a sling's draw, otherwise the
        /// windup of a melee weapon that draws.</summary>
        private int DrawShown(Session other, ItemDef held)
        {
            var st = other.State;
            // A bow scales its draw time by attack speed, but a sling passes 0 instead. The 15L
            // product is done in long to avoid overflow. For example, Drawn 10 of 20 ticks shows
            // 15*10/20 = 7, and past full draw it stays at 15.
            if (held != null && held.Kind == ItemKind.Bow && st.Drawn > 0)
                return (int)Math.Min(15, 15L * st.Drawn / Weapons.Ticks(held.DrawMs, TickRate,
                    held.Kind == ItemKind.Bow ? st.AttackSpeed : 0));
            // A melee windup shows only for a weapon that draws. Otherwise it is 0.
            if (st.Windup <= 0) return 0;
            var w = MeleeHeld(other);
            if (w == null || !w.Draws) return 0;
            return (int)Math.Min(15, 15L * st.Windup / Weapons.Ticks(w.DrawMs, TickRate, st.AttackSpeed));
        }

        private void WriteOther(Session other)
        {
            // ControlsFor runs before the write, so sharedControls and toldControls match the
            // current Defs.
            ControlsFor(Defs);
            var st = other.State;
            byte held = st.Hotbar != null ? st.Hotbar.Item(st.Held) : (byte)0;
            // A SwungAt or BlowAt of 0 means never, and a swing or blow is shown for RecentTicks
            // ticks only.
            bool swung = other.SwungAt != 0 && Tick - other.SwungAt <= RecentTicks;
            bool blown = other.BlowAt != 0 && Tick - other.BlowAt <= RecentTicks;
            Codec.WriteRemote(writer, other.Id, ref st, held, other.Swings, other.Hurts, DrawShown(other, Defs.Item(held)),
                swung ? other.SwungAttack : -1, other.SwungStrength,
                blown ? other.BlowFrom : -2, other.BlowStrength, HealthBarOf(other),
                other.BlowCritical, other.BlowBlocked, PlatformLess(other),
                Defs.TellsControls ? other.Controls & sharedControls : 0, toldControls);
        }

        /// <summary>The blow a player felt, for their own screen: a counter, its strength, where it came from if known, and
        /// whether it was critical or blocked.</summary>
        private void WriteBlowTaken(Session s)
        {
            bool felt = s.BlowAt != 0 && Tick - s.BlowAt <= RecentTicks;
            writer.Bool(felt);
            if (!felt) return;
            // The counter has 3 bits and wraps after 7. The screen can still tell a new blow from
            // the last one as long as fewer than 8 arrive between writes.
            writer.Write((uint)(s.Blows & 7), 3);
            // Strength is clamped to 0..15 before being written in 4 bits.
            writer.Write((uint)Math.Max(0, Math.Min(15, s.BlowStrength)), 4);
            writer.Bool(s.BlowFrom >= 0);
            // The 6-bit direction is written only when it is known. The flag before it tells the
            // reader whether to read it.
            if (s.BlowFrom >= 0) writer.Write((uint)s.BlowFrom, 6);
            writer.Bool(s.BlowCritical);
            writer.Bool(s.BlowBlocked);
        }

        /// <summary>Check that every weapon's combo and grip fit the tables: at most eight combo factors, at most eight
        /// attacks, and every movement named exists.</summary>
        private void CheckGrips()
        {
            void Check(ItemDef w, string what)
            {
                if (w.Combo.Length > 8)
                    throw new InvalidOperationException($"{Info.Id}: {what} has a combo of {w.Combo.Length} factors; a weapon's has at most 8");
                var g = w.Grip;
                if (g == null) return;
                if (g.Attacks.Length > 8 || !In(g.Rest) || !In(g.Windup) || !In(g.Release) || !In(g.Guard) || Array.Exists(g.Attacks, d => d < 0 || d >= Defs.Moves.Count))
                    throw new InvalidOperationException($"{Info.Id}: {what}'s grip names a movement the tables do not have, or more than 8 attacks");
            }
            // -1 is accepted for rest, windup, release and guard, meaning no movement. Attack
            // entries must name a real movement.
            bool In(int m) => m >= -1 && m < Defs.Moves.Count;
            foreach (var w in Defs.Items) Check(w, $"the item '{w.Name}'");
            if (Defs.Fist != null) Check(Defs.Fist, "the fist");
        }

        /// <summary>Set one player's attack speed factor.</summary>
        public void SetAttackSpeed(Session s, double factor)
        {
            // The NaN check is separate because NaN fails every comparison and would otherwise
            // pass both bounds.
            if (double.IsNaN(factor) || factor < 0.2 || factor > 5)
                throw new ArgumentException(FormattableString.Invariant($"an attack speed is 0.2 to 5 times, not {factor}"));
            s.State.AttackSpeed = Fix.From(factor) - Fix.One;
        }

        /// <summary>Give one player their own bare hands, or null for the default ones; only where punching is allowed.</summary>
        public void SetFist(Session s, ItemDef? fist)
        {
            if (fist != null && !Defs.World.Punch)
                throw new InvalidOperationException("bare hands hit nobody in this level: give it rules { punch = true }, or rules { fist = { ... } }");
            s.State.Fist = fist;
        }

        /// <summary>How many label changes were recorded.</summary>
        public int LabelChangesSent { get; private set; }

        /// <summary>How many paced changes were refused for coming too fast.</summary>
        public int WordsLetGo { get; private set; }
        private bool Paced(ref uint since, ref int counted)
        {
            // A since of 0 means never. Tick is raised to at least 1 so that a window opened on
            // tick 0 is not mistaken for unset.
            if (since == 0 || Tick - since >= TickRate) { since = Math.Max(1, Tick); counted = 0; }
            // Each window of TickRate ticks allows 4 changes. With TickRate 20, a fifth change
            // within 20 ticks is refused and counted in WordsLetGo.
            if (++counted <= 4) return true;
            WordsLetGo++;
            return false;
        }

        /// <summary>Check that a text is valid and its values fit its declared blanks.</summary>
        private void CheckWords(Text text)
        {
            CheckText(text);
            if (!WorldWords.Fits(text, Defs.Texts))
                throw new ArgumentException($"the text \"{Defs.Texts[text.Key].Key}\" has {WorldWords.Blanks(Defs.Texts[text.Key].Template)} blanks, and {text.Values.Length} values were given");
        }

        private int LabelIndex(MapLabel label)
        {
            int i = label == null ? -1 : World.Labels.IndexOf(label);
            if (i < 0) throw new ArgumentException("no such label");
            // The pacing arrays are rebuilt whenever the label count changes. Pacing history is
            // lost then.
            if (labelSince == null || labelSince.Length != World.Labels.Count)
            { labelSince = new uint[World.Labels.Count]; labelCounted = new int[World.Labels.Count]; }
            return i;
        }

        /// <summary>Change a label's words. True once they are (or already were) what was asked; false when the change
        /// comes too fast, and nothing changed.</summary>
        public bool SetLabel(MapLabel label, Text text)
        {
            int i = LabelIndex(label);
            // The words are checked before the sameness test, so a bad text throws even when it
            // would change nothing.
            CheckWords(text);
            // Asking for the current words spends none of the pace.
            if (label.Text.Same(text)) return true;
            if (!Paced(ref labelSince[i], ref labelCounted[i])) return false;
            label.Text = text;
            TellLabel(i);
            return true;
        }

        /// <summary>Show or hide a label. False when showing it comes too fast, and nothing changed.</summary>
        public bool ShowLabel(MapLabel label, bool shown)
        {
            int i = LabelIndex(label);
            if (label.Shown == shown) return true;
            // Hiding is never paced. Only showing counts against the limit.
            if (shown && !Paced(ref labelSince[i], ref labelCounted[i])) return false;
            label.Shown = shown;
            TellLabel(i);
            return true;
        }

        /// <summary>Record a label's current words and visibility as an operation.</summary>
        private void TellLabel(int i)
        {
            var l = World.Labels[i];
            LabelChangesSent++;
            Record(new BlockOp { Kind = OpKind.Label, Label = i, Words = l.Text, Shown = l.Shown, By = 255 });
        }

        private Session SessionOf(IMatchPlayer player)
        {
            var s = player as Session;
            if (s == null || !sessions.Contains(s)) throw new ArgumentException("that player is no longer in the match");
            return s;
        }

        /// <summary>Set the words over a player's head, or null for none. False when the change comes too fast, and
        /// nothing changed.</summary>
        public bool SetHeadWords(IMatchPlayer player, Text text)
        {
            var s = SessionOf(player);
            if (text != null) CheckWords(text);
            // Two nulls count as the same. Clearing the words is never paced.
            if (s.HeadWords == null ? text == null : s.HeadWords.Same(text)) return true;
            if (text != null && !Paced(ref s.HeadSince, ref s.HeadCounted)) return false;
            s.HeadWords = text;
            rosterDirty = true;
            return true;
        }

        public Text HeadWords(IMatchPlayer player) => SessionOf(player).HeadWords;

        /// <summary>Aim a marker, the room's when player is null, at a player, an animal, a thing or a place. An aim at
        /// something missing clears it. False when the change comes too fast, and nothing changed.</summary>
        public bool SetMarker(IMatchPlayer? player, MarkerAim aim)
        {
            var s = player == null ? null : SessionOf(player);
            if (aim.Kind > MarkerAimKind.Place) throw new ArgumentException("a marker is on a player, an animal, a thing or a place");
            if (aim.Kind == MarkerAimKind.Player && sessions.Find(x => x.Id == aim.Id) == null) aim = default;
            // The id is range-checked before the ushort cast, so an out-of-range id cannot wrap
            // onto another animal or thing.
            if (aim.Kind == MarkerAimKind.Animal && (aim.Id <= 0 || aim.Id >= Fauna.MostIds || FindAnimal((ushort)aim.Id) == null)) aim = default;
            if (aim.Kind == MarkerAimKind.Thing && (aim.Id <= 0 || aim.Id > ushort.MaxValue || Find((ushort)aim.Id) == null)) aim = default;
            if (aim.Kind == MarkerAimKind.Place)
            {
                // A place is clamped to the world's edges in fixed point, not rejected.
                aim.X = Math.Max(0, Math.Min(Fix.Of(World.SizeX), aim.X));
                aim.Y = Math.Max(0, Math.Min(Fix.Of(World.SizeY), aim.Y));
                aim.Z = Math.Max(0, Math.Min(Fix.Of(World.SizeZ), aim.Z));
            }
            // The colour is zeroed when no marker is set, so any cleared aim compares equal to the
            // default.
            if (aim.Kind == MarkerAimKind.None) aim.Colour = 0;
            var was = s == null ? marker : s.Marker;
            if (was.Same(ref aim)) return true;
            // Only aiming at a different target is paced. Moving or recolouring on the same
            // target, or turning a marker off, is free.
            if (aim.On && !was.SameThing(ref aim))
                if (!(s == null ? Paced(ref markerSince, ref markerCounted) : Paced(ref s.MarkerSince, ref s.MarkerCounted)))
                    return false;
            if (s == null) { marker = aim; viewDirty = true; } else { s.Marker = aim; s.OwnDirty = true; }
            // markersOn is only raised here. KeepMarkers lowers it once no marker is left.
            markersOn |= aim.On;
            return true;
        }

        public MarkerAim Marker(IMatchPlayer player) => player == null ? marker : SessionOf(player).Marker;

        /// <summary>Set a line on a player's own screen by slot name, or remove it when text is null. A player has at most
        /// four lines.</summary>
        public void SetOwnLine(IMatchPlayer player, string slot, Text text)
        {
            var s = SessionOf(player);
            // Heard sees the request before it is validated, including one that then throws.
            Heard?.Invoke(s, "a line on their screen, " + slot, text);
            if (string.IsNullOrEmpty(slot) || slot.Length > WorldWords.MostSlot) throw new ArgumentException($"a slot's name is 1 to {WorldWords.MostSlot} characters");
            int i = s.OwnLines.FindIndex(l => l.Item1 == slot);
            if (text == null)
            {
                if (i >= 0) { s.OwnLines.RemoveAt(i); s.OwnDirty = true; }
                return;
            }
            CheckWords(text);
            // Replacing the words in an existing slot does not count against the four-line limit.
            if (i >= 0) { if (s.OwnLines[i].Item2.Same(text)) return; s.OwnLines[i] = (slot, text); }
            else
            {
                if (s.OwnLines.Count >= WorldWords.MostOwnLines) throw new InvalidOperationException($"a player's own screen has at most {WorldWords.MostOwnLines} lines; take one away first, like p:text(\"{s.OwnLines[0].Item1}\")");
                s.OwnLines.Add((slot, text));
            }
            s.OwnDirty = true;
        }

        /// <summary>Start a player's stopwatch from the current tick.</summary>
        public void StartStopwatch(IMatchPlayer player)
        {
            var s = SessionOf(player);
            s.Watch = WatchState.Running;
            s.WatchTick = Tick;
            s.OwnDirty = true;
        }

        /// <summary>Stop a running stopwatch, keeping the ticks it counted, and say its reading in seconds.</summary>
        public double StopStopwatch(IMatchPlayer player)
        {
            var s = SessionOf(player);
            // From here on WatchTick holds the ticks counted, not the start tick. Stopping a watch
            // that is not running keeps its reading.
            if (s.Watch == WatchState.Running) { s.Watch = WatchState.Stopped; s.WatchTick = Tick - s.WatchTick; s.OwnDirty = true; }
            return StopwatchSeconds(s);
        }

        /// <summary>Clear a player's stopwatch.</summary>
        public void ClearStopwatch(IMatchPlayer player)
        {
            var s = SessionOf(player);
            if (s.Watch == WatchState.None) return;
            s.Watch = WatchState.None;
            s.WatchTick = 0;
            s.OwnDirty = true;
        }

        /// <summary>A player's stopwatch reading in seconds, or -1 when it is not set.</summary>
        public double StopwatchSeconds(IMatchPlayer player)
        {
            var s = SessionOf(player);
            return s.Watch == WatchState.None ? -1 : WorldWords.Seconds(s.Watch, s.WatchTick, Tick, TickRate);
        }

        /// <summary>Add one player's own lines, stopwatch and marker to a view.</summary>
        private void OwnWords(Session s, OwnView o)
        {
            foreach (var line in s.OwnLines) o.Lines.Add(line.Item2);
            o.Watch = s.Watch;
            o.WatchTick = s.WatchTick;
            o.Marker = s.Marker;
        }

        /// <summary>Clear markers whose player, animal or thing is gone.</summary>
        private void KeepMarkers()
        {
            if (!markersOn) return;
            bool still = false;
            if (marker.On && Lost(in marker)) { marker = default; viewDirty = true; }
            still |= marker.On;
            foreach (var s in sessions)
            {
                if (s.Marker.On && Lost(in s.Marker)) { s.Marker = default; s.OwnDirty = true; }
                still |= s.Marker.On;
            }
            // Recomputed each call, so KeepMarkers and ForgetWords return at once when no marker
            // is on.
            markersOn = still;
        }

        private bool Lost(in MarkerAim a)
        {
            int id = a.Id;
            return a.Kind switch
            {
                MarkerAimKind.Player => sessions.Find(x => x.Id == id) == null,
                MarkerAimKind.Animal => FindAnimal((ushort)id) == null,
                MarkerAimKind.Thing => Find((ushort)id) == null,
                _ => false,
            };
        }

        /// <summary>A player gone: clear every marker aimed at them.</summary>
        private void ForgetWords(Session gone)
        {
            if (!markersOn) return;
            if (marker.Kind == MarkerAimKind.Player && marker.Id == gone.Id) { marker = default; viewDirty = true; }
            foreach (var s in sessions)
                if (s.Marker.Kind == MarkerAimKind.Player && s.Marker.Id == gone.Id) { s.Marker = default; s.OwnDirty = true; }
        }

        /// <summary>Stop every running stopwatch in the room.</summary>
        private void StopWatches()
        {
            foreach (var s in sessions)
                if (s.Watch == WatchState.Running) StopStopwatch(s);
        }

        /// <summary>Check the map's labels and remember their words and visibility at the start.</summary>
        private void LabelsAtStart()
        {
            if (World.Labels.Count > WorldWords.MostLabels)
                throw new InvalidOperationException($"{Info.Id}: a map has at most {WorldWords.MostLabels} labels, its sites' copies' too, and this one has {World.Labels.Count}");
            // Labels are refused below content level 35.
            if (World.Labels.Count > 0 && Info.ContentLevel < WorldWords.ContentLevel)
                throw new InvalidOperationException($"{Info.Id}: a map with labels needs content level 35, and says {Info.ContentLevel}");
            labelsAtStart = new (Text, bool)[World.Labels.Count];
            for (int i = 0; i < labelsAtStart.Length; i++)
            {
                var l = World.Labels[i];
                if (l.Text == null || !WorldWords.Fits(l.Text, Defs.Texts) || l.Size < 5 || l.Size > 30)
                    throw new InvalidOperationException($"{Info.Id}: label '{l.Name}' shows no declared text, more values than its blanks, or a size past 5 to 30 tenths");
                labelsAtStart[i] = (l.Text, l.Shown);
            }
        }

        /// <summary>Save every label that differs from how it started.</summary>
        private void KeepLabels(SaveHead h)
        {
            if (labelsAtStart == null) return;
            for (int i = 0; i < World.Labels.Count && i < labelsAtStart.Length; i++)
            {
                var l = World.Labels[i];
                // Only labels that changed since the start are saved. Unchanged ones keep the
                // map's own state on restore.
                if (l.Text.Same(labelsAtStart[i].Item1) && l.Shown == labelsAtStart[i].Item2) continue;
                // Texts, teams and controls are saved by name rather than index, so a save
                // survives reordered tables.
                var saved = new SavedLabel { Name = l.Name, Text = Defs.Texts[l.Text.Key].Key, Shown = l.Shown };
                foreach (var v in l.Text.Values)
                {
                    if (v.Kind == TextValueKind.Number)
                        saved.Values.Add((v.Kind, "", (long)v.Value));
                    else if (v.Kind == TextValueKind.Team)
                        saved.Values.Add((v.Kind, v.Value >= 0 && v.Value < Lobby.TeamIds.Length ? Lobby.TeamIds[v.Value] : "", 0L));
                    else if (v.Kind == TextValueKind.Key && v.Value < 0)
                        saved.Values.Add((v.Kind, ControlSaved + Controls.Own(Defs, v.ControlIndex)?.Name, 0L));
                    else if (v.Kind == TextValueKind.Key)
                        saved.Values.Add((v.Kind, v.Value >= 0 && v.Value < Defs.Texts.Count ? Defs.Texts[v.Value].Key : "", 0L));
                    else
                        saved.Values.Add((TextValueKind.Player, "", 0L));
                }
                h.Labels.Add(saved);
            }
        }

        /// <summary>Put saved labels back by name, where their text still exists and fits.</summary>
        private void RestoreLabels(SaveHead h)
        {
            foreach (var saved in h.Labels)
            {
                var l = World.Labels.Find(x => x.Name == saved.Name);
                if (l == null) continue;
                // Visibility is restored even when the text can no longer be restored.
                l.Shown = saved.Shown;
                int key = Defs.TextIndex(saved.Text);
                if (key < 0 || saved.Text == "") continue;
                var values = new List<TextValue>();
                foreach (var (kind, word, number) in saved.Values)
                {
                    int team = kind == TextValueKind.Team ? Lobby.TeamIndex(word) : -1;
                    int text = kind == TextValueKind.Key && word != "" ? Defs.TextIndex(word) : -1;
                    int control = kind == TextValueKind.Key && word.StartsWith(ControlSaved, StringComparison.Ordinal) ? Defs.ControlIndex(word.Substring(ControlSaved.Length)) : -1;
                    // Numbers are clamped to ±2,000,000,000 before narrowing to int. Anything
                    // unresolvable becomes player 255.
                    values.Add(kind == TextValueKind.Number ? new TextValue { Kind = kind, Value = (int)Math.Max(-2000000000L, Math.Min(2000000000L, number)) }
                        : team >= 0 ? TextValue.Team(team)
                        : text >= 0 ? TextValue.Key(text)
                        : control >= 0 ? TextValue.Control(control)
                        : TextValue.Player(255));
                }
                // A text with more than 8 values, or one that no longer fits its blanks, leaves
                // the label's current words.
                var restored = values.Count <= 8 ? new Text(key, values.ToArray()) : null;
                if (restored != null && WorldWords.Fits(restored, Defs.Texts)) l.Text = restored;
            }
        }

        /// <summary>The match's main room, when this is one of its extra worlds.</summary>
        public Room MainRoom { get; private set; }

        public Room MatchMain => MainRoom ?? this;

        public string WorldHere => Mod.WorldName ?? "main";

        public IEnumerable<Room> WorldRooms => MatchMain.worldRooms.Values;

        public int PlayersInMatch
        {
            get
            {
                var main = MatchMain;
                int count = main.sessions.Count;
                foreach (var r in main.worldRooms.Values) count += r.sessions.Count;
                return count;
            }
        }

        /// <summary>The match's room for a named world, made and begun on first use; null when the level has no such world.</summary>
        public Room WorldRoom(string name)
        {
            var main = MatchMain;
            if (name == "main") return main;
            // Extra worlds are always made and held by the main room, so asking from an extra
            // world is passed up to it.
            if ((object)main != this) return main.WorldRoom(name);
            if (worldRooms.TryGetValue(name, out var room)) return room;
            var mod = levelMod.WorldMod(name);
            if (mod == null) return null;
            // The new room shares the main room's hook for added world rooms, and it is begun at
            // once if it is still waiting.
            room = new Room(Id + "/" + name, mod, chosenOptions, TickRate, log, WorldSave(name)) { MainRoom = this, AddWorldRoom = AddWorldRoom };
            if (store is SharedStore shared) room.KeepIn(shared.For(name));
            worldRooms[name] = room;
            if (room.Phase == MatchPhase.Gathering) room.Begin();
            AddWorldRoom?.Invoke(room);
            log.Info("[" + Id + "] world \"" + name + "\" made: room '" + room.Id + "'");
            return room;
        }
    }
}
