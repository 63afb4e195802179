using System;
using System.Collections.Generic;
using Vellevan.Api;
using Vellevan.Core;
using Vellevan.Net;
using Carrier;
using LiteNetLib;

namespace Vellevan.Server
{
    public sealed partial class Room : IMatch, IAtlasMatch, IBreathMatch, IChestMatch, IEquipMatch, IHoldingMatch,
        IScreensMatch, IShootingMatch, ISiteMatch, IToolsMatch, IWordsMatch
    {
        /// <summary>End the match in favour of the best score, by team when there are teams; a shared best is a draw.</summary>
        public void WinMost()
        {
            int best = int.MinValue;
            int who = -1;
            bool tied = false;
            if (teamScores.Length != 0)
            {
                for (int team = 0; team < teamScores.Length; team++)
                {
                    // A new best clears the tie flag, so only a tie at the final best counts.
                    if (teamScores[team] > best) { best = teamScores[team]; who = team; tied = false; }
                    else if (teamScores[team] == best) tied = true;
                }
            }
            else
            {
                foreach (var session in sessions)
                {
                    int score = PlayerScore(session);
                    if (score > best) { best = score; who = session.Id; tied = false; }
                    else if (score == best) tied = true;
                }
            }
            // No score at all (no teams with entries and no sessions) gives who = -1, which is a
            // draw. A tie for the best score is a draw as well, even if a lower score also ties.
            if (who < 0 | tied)
            {
                Draw();
                return;
            }
            End(teamScores.Length != 0 ? ResultKind.Team : ResultKind.Win, who);
        }

        private void End(ResultKind kind, int who)
        {
            // Ending happens at most once; later calls keep the first result.
            if (Phase == MatchPhase.Over) return;
            Phase = MatchPhase.Over;
            result = kind;
            winner = who;
            // The match shows its result for eight seconds; at a TickRate of 30 that is 240 ticks.
            overUntil = Tick + (uint)(8 * TickRate);
            pending.Clear();
            timers.Clear();
            minReachedAt = 0;
            SetRules(false, false);
            foreach (var session in sessions)
            {
                // uint.MaxValue keeps every player frozen for the rest of the match.
                session.State.FrozenUntil = uint.MaxValue;
                session.SpawnPending = false;
                session.State.MineTicks = 0;
            }
            StopWatches();
            while (arrows.Count > 0) End(arrows[0], ArrowEnd.Vanished, null);
            bombs.Clear();
            viewDirty = true;
            var word = kind switch
                       {
                           ResultKind.EveryoneLost => "everyone lost",
                           ResultKind.EveryoneWins => "everyone wins",
                           ResultKind.Draw => "a draw",
                           ResultKind.Team => Lobby.Teams[who] + " wins",
                           _ => (sessions.Find(x => x.Id == who)?.Name ?? "a player") + " wins",
                       };
            log.Info($"[{Id}] the match ends: {word}");
        }
        /// <summary>Begin the next round and tell the mode.</summary>
        public void StartRound()
        {
            if (Phase == MatchPhase.Over) return;
            Round++;
            viewDirty = true;
            Raise("round start", () => Mod.RoundStart(this));
            Dispatch();
        }

        /// <summary>Put back every block the match has changed, as the map had it.</summary>
        public void ResetWorld()
        {
            bombs.Clear();
            ForgetChests();
            // The set is copied before it is cleared, because SetMap and Record may add cells to
            // it again.
            var spots = new List<Cell>(touched);
            touched.Clear();
            foreach (var spot in spots)
            {
                var want = World.OriginalAt(spot);
                // A placed block is rewritten even when its value matches the map's, so it is
                // turned back into a map block.
                if (World.Value(spot) != want || World.IsPlaced(spot))
                {
                    World.SetMap(spot.X, spot.Y, spot.Z, want);
                    Record(new BlockOp { Cell = spot, Value = want, By = 255 });
                }
            }
            // This is cleared again to drop anything the writes above re-added.
            touched.Clear();
        }

        /// <inheritdoc />
        public int Fill(Zone zone, ulong value)
        {
            if (zone == null) throw new ArgumentException("no such zone");
            if (BlockValue.Kind(value) >= Defs.Blocks.Count)
                throw new ArgumentException($"there is no block {BlockValue.Kind(value)}");
            int x0 = Math.Max(0, zone.Min.X), y0 = Math.Max(0, zone.Min.Y), z0 = Math.Max(0, zone.Min.Z);
            int x1 = Math.Min(World.SizeX - 1, zone.Max.X), y1 = Math.Min(World.SizeY - 1, zone.Max.Y), z1 = Math.Min(World.SizeZ - 1, zone.Max.Z);
            // The clamped bounds can be empty, which gives a volume of 0 and no writes. The long
            // stops a large zone overflowing, for example 2048 * 2048 * 2048.
            long volume = (long)Math.Max(0, x1 - x0 + 1) * Math.Max(0, y1 - y0 + 1) * Math.Max(0, z1 - z0 + 1);
            if (volume > 8192)
                throw new ArgumentException($"zone '{zone.Name}' holds {volume} cells; filling or clearing takes a zone of at most {MostFilled}");
            if (filledThisTick + volume > 16384)
                throw new InvalidOperationException($"at most {MostFilledATick} cells may be filled or cleared in one tick");
            // The whole clamped volume is charged against the budget, whether or not the cells
            // actually change.
            filledThisTick += (int)volume;
            int set = 0;
            for (int y = y0; y <= y1; y++)
                for (int z = z0; z <= z1; z++)
                    for (int x = x0; x <= x1; x++)
                        if (SetCell(new Cell(x, y, z), value))
                            set++;
            // Clearing brings down what rested on what is cleared.
            if (value == 0) foreach (var at in Edits.Collapse(World)) Record(new BlockOp { Cell = at, By = 255 });
            if (set > 0) settle = true;
            return set;
        }

        /// <summary>Write a cell as the world settles it; a plant needs something filled beneath it. Returns
        /// whether the cell changed.</summary>
        private bool SetCell(Cell c, ulong value)
        {
            // The value is settled first, so the sameness test compares what would actually be
            // stored.
            value = Edits.Settled(World, c, value);
            // A placed block with the same value is still rewritten, so it becomes a map block.
            if (World.Value(c) == value && !World.IsPlaced(c)) return false;
            // A plant with nothing filled beneath it is refused, and the cell stays unchanged.
            if (World.IsPlant(BlockValue.Kind(value)) && !World.TopFilled(c.X, c.Y - 1, c.Z)) return false;
            World.SetMap(c.X, c.Y, c.Z, value);
            Record(new BlockOp { Cell = c, Value = value, By = 255 });
            return true;
        }

        private void Collapse()
        {
            collapse = false;
            var fell = Edits.Collapse(World);
            foreach (var c in fell) Record(new BlockOp { Cell = c, By = 255 });
            if (fell.Count > 0) settle = true;
        }

        /// <inheritdoc />
        public ushort BlockAt(Cell cell) => World.Get(cell);

        /// <inheritdoc />
        public ulong ValueAt(Cell cell) => World.Value(cell);

        /// <inheritdoc />
        public bool SetBlock(Cell cell, ulong value)
        {
            if (!World.Inside(cell))
                throw new ArgumentException($"{cell} is outside the world, which is {World.SizeX} across, {World.SizeY} up and {World.SizeZ} along");
            if (BlockValue.Kind(value) >= Defs.Blocks.Count)
                throw new ArgumentException($"there is no block {BlockValue.Kind(value)}");
            // One block is one cell, so the cell budget is shared with filling, clearing and replacing.
            if (setThisTick >= MostSetATick)
                throw new InvalidOperationException("at most 512 single blocks may be set in one tick: fill or replace a zone instead");
            if (filledThisTick >= MostFilledATick)
                throw new InvalidOperationException($"at most {MostFilledATick} cells may be filled, cleared or set in one tick");
            setThisTick++;
            filledThisTick++;
            if (!SetCell(cell, value)) return false;
            // A block that is not solid can leave others unsupported, so a collapse pass is asked
            // for.
            if (!Defs.Block(BlockValue.Kind(value)).Solid) collapse = true;
            settle = true;
            return true;
        }

        /// <inheritdoc />
        public int Replace(Zone zone, ushort from, ushort to)
        {
            if (zone == null) throw new ArgumentException("no such zone");
            if (from >= Defs.Blocks.Count) throw new ArgumentException($"there is no block {from}");
            if (to >= Defs.Blocks.Count) throw new ArgumentException($"there is no block {to}");
            var volume = Inside(zone, out int x0, out int y0, out int z0, out int x1, out int y1, out int z1);
            if (volume > 8192)
                throw new ArgumentException($"zone '{zone.Name}' holds {volume} cells; replacing takes a zone of at most {MostFilled}");
            if (filledThisTick + volume > 16384)
                throw new InvalidOperationException($"at most {MostFilledATick} cells may be filled, cleared or replaced in one tick");
            filledThisTick += (int)volume;
            // The budget is charged even when from equals to, so a call that does nothing still
            // costs cells.
            if (from == to) return 0;
            int done = 0;
            for (int y = y0; y <= y1; y++)
                for (int z = z0; z <= z1; z++)
                    for (int x = x0; x <= x1; x++)
                        if (World.Get(x, y, z) == from)
                        {
                            var value = World.Value(x, y, z);
                            // The block kind changes, while its turn and shape are kept from the
                            // old value.
                            if (SetCell(new Cell(x, y, z), BlockValue.Of(to, 0, BlockValue.Turn(value), BlockValue.Shape(value), false)))
                                done++;
                        }
            if (done == 0) return 0;
            if (!Defs.Block(to).Solid) collapse = true;
            settle = true;
            return done;
        }

        /// <inheritdoc />
        public int Count(Zone zone, ushort block)
        {
            if (zone == null) throw new ArgumentException("no such zone");
            if (block >= Defs.Blocks.Count) throw new ArgumentException($"there is no block {block}");
            var volume = Inside(zone, out int x0, out int y0, out int z0, out int x1, out int y1, out int z1);
            if (volume > 8192)
                throw new ArgumentException($"zone '{zone.Name}' holds {volume} cells; counting takes a zone of at most {MostFilled}");
            // The long stops the sum overflowing before the check.
            if ((long)countedThisTick + volume > 65536)
                throw new InvalidOperationException($"at most {MostCountedATick} cells may be counted in one tick");
            countedThisTick += (int)volume;
            int found = 0;
            for (int y = y0; y <= y1; y++)
                for (int z = z0; z <= z1; z++)
                    for (int x = x0; x <= x1; x++)
                        if (World.Get(x, y, z) == block && !World.FormIn(x, y, z).Upper) found++;
            return found;
        }

        /// <summary>The cells of a zone the world holds, as inclusive bounds, and how many that is in all.</summary>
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

        /// <summary>Set a zone's effects and its team (-1 for no team).</summary>
        public void SetZone(Zone zone, ZoneEffect effects, int team)
        {
            var index = World.Zones.IndexOf(zone);
            if (index < 0) throw new ArgumentException("no such zone");
            // The team must be -1 or a valid team index.
            if (team >= Lobby.Teams.Length || team < -1) throw new ArgumentException($"there is no team {team}");
            if (zone.Effects == effects && zone.Team == team) return;
            zone.Effects = effects;
            zone.Team = team;
            Record(new BlockOp { Kind = OpKind.Zone, Zone = index, Effects = effects, Team = team, By = 255 });
        }

        /// <inheritdoc />
        public void SetZoneHealth(Zone zone, double hurt, double heal)
        {
            if (World.Zones.IndexOf(zone) < 0) throw new ArgumentException("no such zone");
            if (!HasHealth && (hurt > 0 || heal > 0))
                throw new InvalidOperationException("this game has no health: declare it in rules { health = 20 }");
            // A NaN fails every comparison, so it is tested for first.
            if (double.IsNaN(hurt) || double.IsNaN(heal) || hurt < 0 || heal < 0 || hurt > MostHealthChange || heal > MostHealthChange)
                throw new ArgumentException($"a zone hurts or heals 0 to {MostHealthChange} a second");
            zone.Hurt = hurt;
            zone.Heal = heal;
        }

        /// <inheritdoc />
        public IReadOnlyList<IMatchPlayer> PlayersIn(Zone zone)
        {
            var found = new List<IMatchPlayer>();
            foreach (var session in sessions)
            {
                var m = session.State.Motion;
                if (!session.State.Out && zone.Contains(m.X, m.Y, m.Z)) found.Add(session);
            }
            return found;
        }

        /// <summary>Whether the block a mark names still stands.</summary>
        public bool Standing(Mark mark)
        {
            if (mark == null || !Map.Marks.Contains(mark)) throw new ArgumentException("no such mark");
            return World.Standing(mark);
        }

        /// <summary>Put back the block a mark names, as the map had it.</summary>
        public void Restore(Mark mark)
        {
            if (mark == null || !Map.Marks.Contains(mark)) throw new ArgumentException("no such mark");
            // Nothing happens once the match is over, or while the block still stands.
            if (Phase == MatchPhase.Over || World.Standing(mark)) return;      // the square is still there
            World.SetMap(mark.Cell.X, mark.Cell.Y, mark.Cell.Z, mark.Block);
            Record(new BlockOp { Cell = mark.Cell, Value = World.Value(mark.Cell), By = 255 });
        }

        /// <inheritdoc />
        public int Alive(int team)
        {
            CheckTeam(team);
            int alive = 0;
            foreach (var session in sessions)
                if (session.Team == team && !session.OutForGood) alive++;
            return alive;
        }

        /// <inheritdoc />
        public IMatchTimer After(double seconds, Action call) =>
            AddTimer(Ticks(seconds, LongestTimer, "after's wait"), 0, call);

        /// <inheritdoc />
        public IMatchTimer Every(double seconds, Action call)
        {
            // The low end is checked before the wait is turned into ticks.
            if (!(seconds >= ShortestEvery))
                throw new ArgumentException($"every repeats at most ten times a second: its wait must be at least {ShortestEvery} seconds, not {seconds}");
            var ticks = Ticks(seconds, LongestTimer, "every's wait");
            return AddTimer(ticks, ticks, call);
        }

        private IMatchTimer AddTimer(int ticks, int every, Action call)
        {
            if (Phase == MatchPhase.Over) return new Timer { Cancelled = true };
            // Cancelled timers are dropped first, so they do not count towards the limit of 64.
            timers.RemoveAll(t => t.Cancelled);                       // cancels leave husks; make room
            if (timers.Count >= MostTimers)
                throw new InvalidOperationException("at most 64 timers (after and every) can wait at once");
            // A timer always waits at least one tick, so it never fires on the tick it was made.
            var timer = new Timer { At = Tick + (uint)Math.Max(1, ticks), Every = (uint)Math.Max(0, every), Call = call };
            timers.Add(timer);
            return timer;
        }

        private void RunTimers()
        {
            if (timers.Count == 0) return;
            // A copy is iterated because a callback can add timers while this runs.
            foreach (var t in timers.ToArray())
            {
                if (t.Cancelled || Tick < t.At) continue;
                // A repeating timer moves on one period from when it was due, not from now, so a
                // late tick does not drift the schedule.
                if (t.Every > 0) t.At += t.Every;               // due again one period on
                else t.Cancelled = true;                        // then it is over
                Raise("timer", t.Call);
            }
            timers.RemoveAll(t => t.Cancelled);
            Dispatch();
        }

        /// <inheritdoc />
        public void SetClock(double seconds)
        {
            var ticks = Ticks(seconds, LongestClock, "the clock");
            // A clock of zero or less turns the clock off.
            clockEnds = ticks <= 0 ? 0 : Tick + (uint)ticks;
            clockFired = false;
            viewDirty = true;            // and every screen is shown the hands again
        }

        /// <inheritdoc />
        public void Scoreboard(IReadOnlyList<ScoreRow> rows)
        {
            if (rows.Count > 8) throw new ArgumentException("a scoreboard has at most 8 rows");
            foreach (var row in rows)
                if (!row.IsPlayer) CheckTeam(row.Who);
            scoreboard = new List<ScoreRow>(rows);
            viewDirty = true;
        }

        /// <inheritdoc />
        public void SetLine(string slot, Text text)
        {
            Heard?.Invoke(null, "a line on every screen, " + slot, text);
            var index = lines.FindIndex(l => l.Slot == slot);
            if (text == null)
            {
                if (index >= 0) { lines.RemoveAt(index); viewDirty = true; }
                return;
            }
            CheckText(text);
            if (index >= 0)
            {
                // Identical text leaves the view untouched, so nothing is sent again.
                if (lines[index].Text.Same(text)) return;
                lines[index] = (slot, text);
            }
            else
            {
                if (lines.Count >= 4)
                    throw new InvalidOperationException("the screen has at most 4 lines of text; take one away first");
                lines.Add((slot, text));
            }
            viewDirty = true;
        }

        /// <inheritdoc />
        public void SetTeamState(int team, Text text)
        {
            CheckTeam(team);
            if (text != null) CheckText(text);
            var was = teamStates[team];
            // Text that is null or the same as before changes nothing and sends nothing.
            if (was == null ? text == null : was.Same(text)) return;
            teamStates[team] = text;
            viewDirty = true;
        }

        /// <inheritdoc />
        public void Say(Text text)
        {
            CheckText(text);
            CountMessage();
            foreach (var session in sessions)
                SendEvent(session, EventKind.Say, text);
        }

        /// <inheritdoc />
        public void SetBackground(string name) =>
            AskSound(background, name);

        /// <summary>How many times the mood has been asked to change.</summary>
        public int MoodChanges { get; private set; }

        /// <summary>The mood the world is in now.</summary>
        public Mood MoodNow
        {
            get
            {
                var now = mood.Clone();
                // The time shown is worked out from the seconds since the last turn; the stored
                // mood is not changed.
                now.Time = mood.TimeAfter((Tick - moodTick) / (double)TickRate);
                return now;
            }
        }

        /// <inheritdoc />
        public void SetMood(MoodChange change, double seconds)
        {
            if (change == null || change.Empty) return;
            if (double.IsNaN(seconds) || seconds < 0 || seconds > LongestWait)
                throw new ArgumentException("a mood fades over 0 to 600 seconds");
            // A change asked before the last one has turned is laid over it.
            moodNext = moodNext == null ? change : moodNext.Then(change);
            moodNextSeconds = seconds;
            TurnMood();
        }

        /// <summary>Turn the world to what was asked, once the last change has had time to take: clients spread
        /// a change over half a second of their own, and turning twice within it would play both at once.
        /// Each welcomed client is sent the turn.</summary>
        private void TurnMood()
        {
            if (moodNext == null) return;
            // A turn inside the half-second window is left pending in moodNext, to be picked up by
            // a later call.
            if (moodChangedAt != 0 && Tick - moodChangedAt < Math.Round(0.5 * TickRate)) return;

            // The hours told so far are kept across the turn.
            var told = hoursBegun;
            var was = mood;
            mood = moodNext.Over(MoodNow);
            // The weather's progress is carried from the old mood, using the seconds it ran since
            // moodTick, so moodTick must still hold its old value here.
            Weathering.Carry(was, (Tick - moodTick) / (double)TickRate, mood);
            moodTick = Tick;
            KeepHours(moodNext, told);
            // At least 1, because zero means no change has happened yet; a turn on tick 0 would
            // otherwise lift the half-second wait.
            moodChangedAt = Math.Max(1u, Tick);
            moodNext = null;
            MoodChanges++;
            foreach (var session in sessions)
            {
                if (!session.Welcomed || session.Peer == null) continue;
                writer.Reset();
                writer.Byte((byte)Frame.Server); writer.Byte((byte)ServerMsg.Mood);
                Codec.WriteMood(writer, mood);    // the world as it is now
                writer.UInt(moodTick);            // and the hours that pass since then turn it
                // The fade is sent in tenths of a second; for example, 1.5 seconds is sent as
                // 15.
                writer.VarUInt((uint)Math.Round(moodNextSeconds * 10));
                session.Peer.Send(writer.Buffer, 0, writer.Length, 0, DeliveryMethod.ReliableOrdered);
            }
        }

        /// <summary>The hours on the clock, counted on from the last turn of the mood without wrapping at a day.</summary>
        private double HoursRun() => mood.DayMinutes <= 0 ? mood.Time
                                       : mood.Time + (Tick - moodTick) / (double)TickRate / 60.0 / mood.DayMinutes * 24.0;

        /// <inheritdoc />
        public double Hour
        {
            get
            {
                // A day length of zero or less means the time stays fixed.
                if (mood.DayMinutes <= 0) return mood.Time;          // no day: there is an hour, fixed
                double hours = HoursRun();
                // Wraps the hours into the range 0 up to 24; for example, 50.5 gives 2.5.
                return hours - Math.Floor(hours / 24) * 24;
            }
        }

        /// <summary>Tell the mode each hour the clock has begun since the last tick.</summary>
        private void Hours()
        {
            // A mode that does not ask and a mood that stops the day keep no count.
            if (!Mod.Hours || Phase != MatchPhase.Play || mood.DayMinutes <= 0)
            {
                hoursBegun = NotCounting;
                return;
            }
            var full = (long)Math.Floor(HoursRun());
            // A clock set backwards, or the first counted tick, only takes the current hour as the
            // starting point and tells nothing.
            if (hoursBegun == NotCounting || full < hoursBegun) { hoursBegun = full; return; }
            if (full == hoursBegun) return;
            // A short day crosses several hours between ticks: at most a day's worth of them is told.
            for (long h = Math.Max(hoursBegun + 1, full - 23); h <= full; h++)
            {
                // The hour is wrapped into 0..23 even for negative h; for example h = -1 gives
                // (-1 + 24) % 24 = 23.
                int hour = (int)(h % 24 + 24) % 24;
                HoursTold++;
                Raise("hour", () => Mod.HourBegan(this, hour));
            }
            hoursBegun = full;
            Dispatch();
        }

        /// <summary>Carry the count of hours told over a turn of the mood: a change that sets the time, or a mood
        /// without a day, starts the count anew.</summary>
        private void KeepHours(MoodChange change, long told)
        {
            // A change that sets the time, a mood without a day, or a count that was not running
            // all start the count anew rather than carrying it over.
            if (change.Time.HasValue || told == NotCounting || mood.DayMinutes <= 0) { hoursBegun = NotCounting; return; }
            var full = (long)Math.Floor(HoursRun());
            var was = (int)(told % 24 + 24) % 24;
            var now = (int)(full % 24 + 24) % 24;
            // The count is set back by however many folded hours the turn moved the clock, so the
            // hours that follow keep being told in the same step as before the turn. For example,
            // told at 5 and full at 7 after the turn, hoursBegun becomes 5 and hours 6 and 7 are
            // told next.
            hoursBegun = full - ((now - was + 24) % 24);
        }

        /// <summary>How many effects the match has played.</summary>
        public int EffectsPlayed { get; private set; }

        /// <inheritdoc />
        public void PlayEffect(int kind, long x, long y, long z, double seconds)
        {
            if (kind < 0 || kind >= Defs.Effects.Count) throw new ArgumentException(
                Defs.Effects.Count == 0 ? "this game defines no effects" : $"there is no effect {kind}");
            if (double.IsNaN(seconds) || seconds < 0 || seconds > LongestWait)
                throw new ArgumentException("an effect lasts 0 to 600 seconds");
            // Counting happens in one-second windows. A ninth effect within a window is dropped
            // without any error.
            if (Tick - effectsSince >= TickRate) { effectsSince = Tick; effectsCounted = 0; }
            if (++effectsCounted > 8) return;
            EffectsPlayed++;
            var news = new EffectNews { Kind = kind, X = x, Y = y, Z = z, Seconds = (float)seconds };
            foreach (var session in sessions)
            {
                if (!session.Welcomed || session.Peer == null) continue;
                writer.Reset();
                writer.Byte((byte)Frame.Server); writer.Byte((byte)ServerMsg.Effect);
                Codec.WriteEffectNews(writer, news);
                session.Peer.Send(writer.Buffer, 0, writer.Length, 0, DeliveryMethod.ReliableOrdered);
            }
        }

        /// <summary>How many sound plays the match has cast.</summary>
        public int SoundsPlayed { get; private set; }

        /// <inheritdoc />
        public void PlaySound(string name, IMatchPlayer to = null)
        {
            if (!Defs.HasSound(name))
            {
                // The sounds the game makes are listed too.
                var choices = new List<string>(Defs.OwnSounds);
                foreach (var made in Defs.Sounds) choices.Add(made.Name);
                throw new ArgumentException($"\"{name}\" is not one of the level's sounds" + (choices.Count == 0
                    ? " (it has none)"
                    : " (" + string.Join(", ", choices) + ")"));
            }
            var session = to as Session;
            if (to != null)
            {
                if (session == null || session.Room != this) return;       // one no longer here is not played
                // Every player has their own one-second window of four sounds, apart from the
                // window shared by the room.
                if (Tick - session.SoundsSince >= TickRate) { session.SoundsSince = Tick; session.SoundsCounted = 0; }
                if (++session.SoundsCounted > 4) return;                   // a per-player caller keeps its own
            }
            else
            {
                if (Tick - soundsSince >= TickRate) { soundsSince = Tick; soundsCounted = 0; }
                if (++soundsCounted > 4) return;
            }
            SoundsPlayed++;
            foreach (var other in sessions)
            {
                if (!other.Welcomed || other.Peer == null) continue;
                if (session != null && other != session) continue;         // only the player it was played to
                writer.Reset();
                writer.Byte((byte)Frame.Server); writer.Byte((byte)ServerMsg.Sound);
                writer.String(name);
                other.Peer.Send(writer.Buffer, 0, writer.Length, 0, DeliveryMethod.ReliableOrdered);
            }
        }

        /// <summary>How many videos the match has played.</summary>
        public int VideosPlayed { get; private set; }

        /// <inheritdoc />
        public void PlayVideo(string name, IMatchPlayer to = null)
        {
            if (!Defs.HasVideo(name)) throw new ArgumentException(Defs.OwnVideos.Count == 0
                ? $"\"{name}\" is not one of the level's videos (it has none)"
                : $"\"{name}\" is not one of the level's videos ({string.Join(", ", Defs.OwnVideos)})");
            // A video plays at most once in two seconds.
            const double Again = 2.0;
            // At a TickRate of 30 this is 60 ticks.
            uint wait = (uint)Math.Ceiling(Again * TickRate);
            var session = to as Session;
            if (to != null)
            {
                if (session == null || session.Room != this) return;        // one no longer here is not played
                if (session.VideoShown && Tick - session.VideoAt < wait) return;
                session.VideoShown = true;
                session.VideoAt = Tick;
            }
            else
            {
                if (videoShown && Tick - videoAt < wait) return;
                videoShown = true;
                videoAt = Tick;
            }
            VideosPlayed++;
            foreach (var other in sessions)
            {
                if (session != null && other != session) continue;          // only the player it was played to
                // A player who has not landed yet keeps only the newest video that is waiting for
                // them.
                if (!other.Welcomed || other.Peer == null) other.VideoWaiting = name;  // they watch it when they land
                else SendVideo(other, name);
            }
        }

        private void SendVideo(Session s, string name)
        {
            writer.Reset();
            writer.Byte((byte)Frame.Server); writer.Byte((byte)ServerMsg.Video);
            writer.String(name);
            s.Peer.Send(writer.Buffer, 0, writer.Length, 0, DeliveryMethod.ReliableOrdered);
        }

        /// <inheritdoc />
        public void SetMusic(string name) =>
            AskSound(music, name);

        /// <inheritdoc />
        public string BackgroundNow => background.Now;

        /// <inheritdoc />
        public string MusicNow => music.Now;

        /// <summary>Ask a channel to play a sound, or the map's own with "places"; the channel turns when it may.</summary>
        private void AskSound(SoundChannel c, string name)
        {
            var places = name == "places";
            var sound = places ? c.Default : CheckedSound(c.Kind, name);
            // This check comes after the name is validated, so a bad name is reported ahead of the
            // content level.
            if (Info.ContentLevel < 3) throw new InvalidOperationException("a mode that plays sounds needs content level 3");
            c.Next = sound;
            // NextSet records whether the sound was chosen or came from the map, so a later
            // "places" can undo an explicit choice even when the sound name is the same.
            c.NextSet = !places;               // "places" puts back what the map says, whatever was chosen
            TurnSound(c);
        }

        /// <summary>What a mode is allowed to play on a channel: a built-in from it, one of its own sounds,
        /// or "none"/"off"/"" (which put the channel off).</summary>
        private string CheckedSound(SoundKind kind, string name)
        {
            // Null, empty and "none" all become "off", so a channel holds only one spelling for
            // silence.
            string s = string.IsNullOrEmpty(name) || name == "none" ? "off" : name;
            if (s != "off" && !Defs.OwnSounds.Contains(s))
            {
                // A sound the game makes counts when it loops.
                if (Defs.MadeSound(s)?.Loop != true &&
                    !(kind == SoundKind.Background ? SoundLibrary.IsBackground(s) : SoundLibrary.IsMusic(s)))
                    throw new ArgumentException($"\"{name}\" is not {(kind == SoundKind.Background ? "a background sound" : "music")} of the game's library, nor one of the level's own sounds, nor a sound it makes that loops");
            }
            return s;
        }

        /// <summary>Play a sound, or stop one, for this player alone; "places" puts back the map's.</summary>
        public void SetOwnSound(Session s, SoundKind kind, string name)
        {
            var sound = name == "places" ? null : CheckedSound(kind, name);
            if (kind == SoundKind.Background) { if (s.OwnBackground == sound) return; s.OwnBackground = sound; }
            else { if (s.OwnMusic == sound) return; s.OwnMusic = sound; }
            s.OwnDirty = true;
        }

        /// <summary>Turn a channel once its last change has had time to take: clients spread a change over
        /// two seconds of their own, and turning again within it tangles two fades together.</summary>
        private void TurnSound(SoundChannel c)
        {
            if (c.Next == null) return;
            // Nothing to turn when the channel already plays what was asked, or silent music is asked to be off.
            if (c.Next == c.Now || (c.Now.Length == 0 && c.Next == "off" && c.Kind == SoundKind.Music))
                if (c.NextSet == c.Set) { c.Next = null; return; }
            // Two seconds at a TickRate of 30 is 60 ticks. Inside that window the request stays in
            // Next until a later call.
            if (c.ChangedAt != 0 && Tick - c.ChangedAt < Math.Round(2.0 * TickRate)) return;
            c.Now = c.Next;
            c.Set = c.NextSet;
            c.Next = null;
            c.ChangedAt = Math.Max(1u, Tick);
            viewDirty = true;                           // the match's record, which a late joiner is sent
        }

        /// <summary>Check that a counter is one the mode declares.</summary>
        private void CheckCounter(int counter)
        {
            if (counter < 0 || counter >= Defs.Counters.Count)
                throw new ArgumentException(Defs.Counters.Count == 0 ? "this mode has no counters" : $"there is no counter {counter}");
        }

        /// <summary>What a player has counted.</summary>
        public int CountOf(Session s, int counter) { CheckCounter(counter); return s.Counters[counter]; }

        /// <summary>Count a player, never below nothing; the total counted is returned.</summary>
        public int AddCount(Session s, int counter, int add)
        {
            CheckCounter(counter);
            // The result is clamped to the range 0 to 1,000,000; the long stops the sum of a large
            // add overflowing.
            int now = (int)System.Math.Max(0, System.Math.Min(Definitions.MostCount, (long)s.Counters[counter] + add));
            if (now != s.Counters[counter]) { s.Counters[counter] = now; s.OwnDirty = true; }
            return now;
        }

        /// <inheritdoc />
        public void ShowCounter(int counter, bool shown)
        {
            CheckCounter(counter);
            if (shown == countersShown.Contains(counter)) return;
            if (shown) countersShown.Add(counter); else countersShown.Remove(counter);
            viewDirty = true;                                   // late joiners take the marks with the match view
        }

        /// <summary>Out for good: put back each counter it means, then let go of what it carried.</summary>
        private void GoingOut(Session s, Session by)
        {
            PickAgain(s);
            LetGo(s);
            ItemsOnOut(s);
            for (int i = 0; i < s.Counters.Length; i++)
            {
                var on = Defs.Counters[i].OnOut;
                if (on == OnOut.Nothing || s.Counters[i] == 0) continue;
                // A counter moves to the killer only when the killer is another player still in
                // the room, and it is capped at 1,000,000. In every other case it is simply lost.
                if (on == OnOut.GoesToWhomKilled && by != null && by != s && sessions.Contains(by))
                {
                    by.Counters[i] = (int)System.Math.Min(Definitions.MostCount, (long)by.Counters[i] + s.Counters[i]);
                    by.OwnDirty = true;
                }
                s.Counters[i] = 0;
                s.OwnDirty = true;
            }
        }

        /// <summary>Every thing the match is showing: an object, a pickup, or a carried thing's small form.</summary>
        public System.Collections.Generic.List<ThingState> Things =>
            things.ConvertAll(t => t.State);

        private Thing Find(ushort id)
        {
            // An id of 0 never names a thing.
            if (id == 0) return null;
            foreach (var t in things) if (t.State.Id == id) return t;
            return null;
        }

        private void Say(string what) =>
            Happened?.Invoke(what);
    }
}
