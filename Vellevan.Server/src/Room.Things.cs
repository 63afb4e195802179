/*
 * Script-facing operations of a match room: zones, marks, timers, the clock and scoreboard, screen
 * text, mood and hour of day, effects, sounds, videos, counters, pickups and generators. Public
 * methods check their arguments and throw ArgumentException or InvalidOperationException. They
 * then change room state and either Record a BlockOp, set viewDirty or a session's OwnDirty, or
 * build an Event message in the shared writer and send it ReliableOrdered to sessions that are
 * welcomed and have a peer. Private methods such as RunTimers, Hours, TurnMood, TurnSound,
 * Generate, KeepThings and TakeThings compare pending state with Tick, and several pass callbacks
 * to Raise and then call Dispatch. The writer is reset before each message, so messages are built
 * and sent one at a time.
 */
using System;
using System.Collections.Generic;
using LiteNetLib;
using Vellevan.Api;
using Vellevan.Core;
using Vellevan.Net;

namespace Vellevan.Server;

public sealed partial class Room : IMatch, IAtlasMatch, IBreathMatch, IChestMatch, IEquipMatch, IHoldingMatch, IScreensMatch, IShootingMatch, ISiteMatch, IToolsMatch, IWordsMatch {

    // ---- world, zones, marks, generators ------------------------------

    public void SetZone(Zone zone, ZoneEffect effects, int team) {
        // The zone's position in World.Zones, not the object, goes into the recorded op, so a zone
        // missing from that list cannot be described and is rejected.
        int index = World.Zones.IndexOf(zone);
        if (index < 0) {
            throw new ArgumentException("no such zone");
        }
        // -1 passes this check, as does 0 up to Lobby.Teams.Length - 1. With two teams, -1, 0 and
        // 1 pass and 2 throws.
        if (team >= Lobby.Teams.Length || team < -1) {
            throw new ArgumentException(string.Format("there is no team {0}", team));
        }
        // No op is recorded when nothing changes, so repeated identical calls add nothing to the
        // record.
        if (zone.Effects == effects && zone.Team == team) {
            return;
        }
        zone.Effects = effects;
        zone.Team = team;
        Record(new BlockOp { Kind = OpKind.Zone, Zone = index, Effects = effects, Team = team, By = 255 });
    }

    public void SetZoneHealth(Zone zone, double hurt, double heal) {
        if (World.Zones.IndexOf(zone) < 0) {
            throw new ArgumentException("no such zone");
        }
        // Zero rates pass even without health, so a script can always clear a zone's rates.
        if (!HasHealth && (hurt > 0.0 || heal > 0.0)) {
            throw new InvalidOperationException("this game has no health: declare it in rules { health = 20 }");
        }
        // NaN fails every comparison, so it needs its own test; without it, NaN would slip past
        // both the range checks.
        if (double.IsNaN(hurt) || double.IsNaN(heal) || hurt < 0.0 || heal < 0.0 || hurt > MostHealthChange || heal > MostHealthChange) {
            throw new ArgumentException(string.Format("a zone hurts or heals 0 to {0} a second", MostHealthChange));
        }
        // These rates are only stored on the zone. Unlike SetZone, no op is recorded.
        zone.Hurt = hurt;
        zone.Heal = heal;
    }

    /// <summary>
    /// A player is in the zone when the point of its motion state is inside it; players that are
    /// Out are skipped. A new list is built on each call.
    /// </summary>
    public IReadOnlyList<IMatchPlayer> PlayersIn(Zone zone) {
        var players = new List<IMatchPlayer>();
        foreach (Session s in sessions) {
            MotionState m = s.State.Motion;
            if (!s.State.Out && zone.Contains(m.X, m.Y, m.Z)) {
                players.Add(s);
            }
        }
        return players;
    }

    public bool Standing(Mark mark) {
        if (mark == null || !Map.Marks.Contains(mark)) {
            throw new ArgumentException("no such mark");
        }
        // The mark must be in Map.Marks, but whether it stands is asked of World.
        return World.Standing(mark);
    }

    public void Restore(Mark mark) {
        if (mark == null || !Map.Marks.Contains(mark)) {
            throw new ArgumentException("no such mark");
        }
        // Once the match is over, or while the mark already stands, nothing is written or
        // recorded.
        if (Phase == MatchPhase.Over || World.Standing(mark)) {
            return;
        }
        World.SetMap(mark.Cell.X, mark.Cell.Y, mark.Cell.Z, (ulong)mark.Block);
        // The recorded value is read back from World after the write, so the op carries whatever
        // the world now holds at that cell.
        Record(new BlockOp { Cell = mark.Cell, Value = World.Value(mark.Cell), By = 255 });
    }

    public int Alive(int team) {
        CheckTeam(team);
        int alive = 0;
        foreach (Session s in sessions) {
            // Only OutForGood excludes a player, so a member who is only Out for now still counts
            // as alive.
            if (s.Team == team && !s.OutForGood) {
                alive++;
            }
        }
        return alive;
    }

    // ---- timers ----------------------------------------------------------

    public IMatchTimer After(double seconds, Action call) {
        // Every is 0, so this timer fires once.
        return AddTimer(Ticks(seconds, LongestTimer, "after's wait"), 0, call);
    }

    public IMatchTimer Every(double seconds, Action call) {
        // Written as a negated >= so that NaN is rejected too.
        if (!(seconds >= ShortestEvery)) {
            throw new ArgumentException(string.Format("every repeats at most ten times a second: its wait must be at least {0} seconds, not {1}", ShortestEvery, seconds));
        }
        int ticks = Ticks(seconds, LongestTimer, "every's wait");
        // The first wait and the repeat interval are the same number of ticks.
        return AddTimer(ticks, ticks, call);
    }

    private IMatchTimer AddTimer(int ticks, int every, Action call) {
        // After the match ends, the caller gets a cancelled handle that is never added to the
        // list, so nothing fires.
        if (Phase == MatchPhase.Over) {
            return new Timer { Cancelled = true };
        }
        // Cancelled timers are pruned first so they do not count against MostTimers.
        timers.RemoveAll(t => t.Cancelled);
        if (timers.Count >= MostTimers) {
            throw new InvalidOperationException(string.Format("at most {0} timers (after and every) can wait at once", MostTimers));
        }
        // A wait of zero ticks still lands on the next tick. For example, at Tick 100 with ticks
        // 0, At is 101. A negative every becomes 0, meaning no repeat.
        var timer = new Timer { At = Tick + (uint)Math.Max(1, ticks), Every = (uint)Math.Max(0, every), Call = call };
        timers.Add(timer);
        return timer;
    }

    private void RunTimers() {
        if (timers.Count == 0) {
            return;
        }
        // The loop runs over a copy because AddTimer can prune and add to timers while this pass
        // is running.
        foreach (Timer t in timers.ToArray()) {
            if (!t.Cancelled && Tick >= t.At) {
                // A repeating timer moves on from its due tick, not from now. At 100 with Every 30
                // becomes 130, so a late pass fires it once and keeps its cadence.
                if (t.Every > 0u) {
                    t.At += t.Every;
                } else {
                    // A one-shot timer is marked before it is raised, and the RemoveAll after the
                    // loop drops it.
                    t.Cancelled = true;
                }
                Raise("timer", t.Call);
            }
        }
        timers.RemoveAll(t => t.Cancelled);
        Dispatch();
    }

    // ---- clock and scoreboard -------------------------------------------

    public void SetClock(double seconds) {
        // Zero or negative ticks set clockEnds to 0. Otherwise the end is Tick plus the ticks, so
        // at Tick 1000 with 600 ticks it is 1600.
        int ticks = Ticks(seconds, LongestClock, "the clock");
        clockEnds = (uint)(ticks <= 0 ? 0 : (int)Tick + ticks);
        // Clearing clockFired lets the new end fire again.
        clockFired = false;
        viewDirty = true;
    }

    public void Scoreboard(IReadOnlyList<ScoreRow> rows) {
        // Team rows are checked against the teams; player rows are not checked here.
        if (rows.Count > 8) {
            throw new ArgumentException(string.Format("a scoreboard has at most {0} rows", 8));
        }
        foreach (ScoreRow row in rows) {
            if (!row.IsPlayer) {
                CheckTeam(row.Who);
            }
        }
        // The rows are copied into a new list, so later changes to the caller's list do not reach
        // the scoreboard.
        scoreboard = new List<ScoreRow>(rows);
        viewDirty = true;
    }

    // ---- on every screen -----------------------------------------------

    public void SetLine(string slot, Text text) {
        // Heard is invoked before any check, even for a removal or for text that is then rejected.
        Heard?.Invoke(null, "a line on every screen, " + slot, text);
        // Lines are keyed by slot. A null text removes the slot, and removing an absent slot
        // changes nothing.
        int index = lines.FindIndex(l => l.Item1 == slot);
        if (text == null) {
            if (index >= 0) {
                lines.RemoveAt(index);
                viewDirty = true;
            }
            return;
        }
        CheckText(text);
        if (index >= 0) {
            // When the slot already shows the same text, the view is not marked dirty.
            if (lines[index].Item2.Same(text)) {
                return;
            }
            lines[index] = (slot, text);
        } else {
            // The four-line limit applies only to new slots; replacing an existing slot always
            // succeeds.
            if (lines.Count >= 4) {
                throw new InvalidOperationException(string.Format("the screen has at most {0} lines of text; take one away first", 4));
            }
            lines.Add((slot, text));
        }
        viewDirty = true;
    }

    public void SetTeamState(int team, Text text) {
        CheckTeam(team);
        if (text != null) {
            CheckText(text);
        }
        Text old = teamStates[team];
        // Null and non-null texts are compared so that Same is never called on null, and any
        // change marks the view dirty.
        if (old == null ? text == null : old.Same(text)) {
            return;
        }
        teamStates[team] = text;
        viewDirty = true;
    }

    public void Say(Text text) {
        CheckText(text);
        // CountMessage runs once per call, however many sessions receive the text.
        CountMessage();
        foreach (Session s in sessions) {
            SendEvent(s, EventKind.Say, text);
        }
    }

    public void SetBackground(string name) {
        AskSound(background, name);
    }

    // ---- mood and hours --------------------------------------------------

    public int MoodChanges { get; private set; }

    public Mood MoodNow {
        get {
            // The stored mood is advanced by the seconds since moodTick. For example, 40 ticks at
            // a TickRate of 20 gives 2 seconds.
            Mood now = mood.Clone();
            now.Time = mood.TimeAfter((double)(Tick - moodTick) / TickRate);
            return now;
        }
    }

    public void SetMood(MoodChange change, double seconds) {
        // A null or empty change is ignored and does not throw.
        if (change == null || change.Empty) {
            return;
        }
        if (double.IsNaN(seconds) || seconds < 0.0 || seconds > LongestWait) {
            throw new ArgumentException("a mood fades over 0 to 600 seconds");
        }
        // A change that arrives while one is pending is merged with Then, and the latest fade time
        // wins.
        moodNext = moodNext == null ? change : moodNext.Then(change);
        moodNextSeconds = seconds;
        TurnMood();
    }

    private void TurnMood() {
        if (moodNext == null) {
            return;
        }
        // Changes are at least half a second apart; at a TickRate of 20 that is 10 ticks. Inside
        // that gap the change stays in moodNext for a later call. A moodChangedAt of 0 means no
        // change has happened yet.
        if (moodChangedAt != 0u && Tick - moodChangedAt < (uint)Math.Round(0.5 * TickRate)) {
            return;
        }
        // hoursBegun is captured before the change so that KeepHours can carry on the hour count.
        long told = hoursBegun;
        Mood old = mood;
        // The change is laid over MoodNow, so the time already run is folded in before moodTick is
        // reset.
        mood = moodNext.Over(MoodNow);
        Weathering.Carry(old, (double)(Tick - moodTick) / TickRate, mood);
        moodTick = Tick;
        KeepHours(moodNext, told);
        // Math.Max keeps 0 free to mean never changed, even at Tick 0.
        moodChangedAt = Math.Max(1u, Tick);
        moodNext = null;
        MoodChanges++;
        foreach (Session s in sessions) {
            if (s.Welcomed && s.Peer != null) {
                writer.Reset();
                writer.Byte((byte)Msg.Event);
                writer.Byte((byte)EventKind.Mood);
                Codec.WriteMood(writer, mood);
                // Clients get the new mood together with the tick it starts from.
                writer.UInt(moodTick);
                // The fade goes out in tenths of a second.
                writer.VarUInt((uint)Math.Round(moodNextSeconds * 10));
                s.Peer.Send(writer.Buffer, 0, writer.Length, 0, DeliveryMethod.ReliableOrdered);
            }
        }
    }

    /// <summary>
    /// Gives the running hour count without wrapping: mood.Time plus elapsed minutes divided by
    /// DayMinutes times 24. With DayMinutes 24, 60 seconds adds one hour.
    /// </summary>
    private double HoursRun() {
        // A DayMinutes of zero or less stops the clock at mood.Time.
        if (mood.DayMinutes <= 0f) {
            return mood.Time;
        }
        return mood.Time + (double)(Tick - moodTick) / TickRate / 60.0 / mood.DayMinutes * 24.0;
    }

    public double Hour {
        get {
            if (mood.DayMinutes <= 0f) {
                return mood.Time;
            }
            double hours = HoursRun();
            // Floor-based wrapping keeps the result in [0, 24), even for negative values: 26.5
            // gives 2.5 and -1 gives 23.
            return hours - Math.Floor(hours / 24.0) * 24.0;
        }
    }

    private void Hours() {
        // Whenever hours are off, outside play, or the day is frozen, counting resets, so resuming
        // later raises no backlog.
        if (!Mod.Hours || Phase != MatchPhase.Playing || mood.DayMinutes <= 0f) {
            hoursBegun = NotCounting;
            return;
        }
        long now = (long)Math.Floor(HoursRun());
        // On the first count, or if time went backwards, the count only resynchronises and no hour
        // is raised.
        if (hoursBegun == NotCounting || now < hoursBegun) {
            hoursBegun = now;
            return;
        }
        if (now == hoursBegun) {
            return;
        }
        // At most 24 hours are raised per call. For example, with hoursBegun 5 and now 40, the
        // loop runs h from 17 to 40.
        for (long h = Math.Max(hoursBegun + 1L, now - 23L); h <= now; h++) {
            // The double modulo maps negative counts into 0 to 23, so -1 gives 23.
            int hour = (int)(h % 24L + 24L) % 24;
            HoursTold++;
            // hour is a fresh local in each iteration, so each callback keeps its own value.
            Raise("hour", () => Mod.HourBegan(this, hour));
        }
        hoursBegun = now;
        Dispatch();
    }

    private void KeepHours(MoodChange change, long told) {
        // A change that sets Time directly stops counting, and Hours restarts from the new hour
        // without raising any.
        if (change.Time.HasValue || told == NotCounting || mood.DayMinutes <= 0f) {
            hoursBegun = NotCounting;
            return;
        }
        long now = (long)Math.Floor(HoursRun());
        int toldHour = (int)(told % 24L + 24L) % 24;
        int nowHour = (int)(now % 24L + 24L) % 24;
        // The count is set back so that the hour last told stays the last one raised. With the
        // told hour at 6 and the new hour at 8, hoursBegun becomes now - 2, so the next Hours call
        // raises 7 and 8.
        hoursBegun = now - (nowHour - toldHour + 24) % 24;
    }

    // ---- temporary effects ---------------------------------------------

    public int EffectsPlayed { get; private set; }

    public void PlayEffect(int kind, long x, long y, long z, double seconds) {
        if (kind < 0 || kind >= Defs.Effects.Count) {
            throw new ArgumentException(Defs.Effects.Count == 0 ? "this game defines no effects" : string.Format("there is no effect {0}", kind));
        }
        if (double.IsNaN(seconds) || seconds < 0.0 || seconds > LongestWait) {
            throw new ArgumentException("an effect lasts 0 to 600 seconds");
        }
        // The budget is counted in one-second windows of ticks; a window opens on the first call
        // after the previous one closed.
        if (Tick - effectsSince >= (uint)TickRate) {
            effectsSince = Tick;
            effectsCounted = 0;
        }
        // The ninth and later effects in a window are dropped silently and do not count toward
        // EffectsPlayed.
        if (++effectsCounted > 8) {
            return;
        }
        EffectsPlayed++;
        // Seconds is narrowed to float for the message.
        var news = new EffectNews { Kind = kind, X = x, Y = y, Z = z, Seconds = (float)seconds };
        foreach (Session s in sessions) {
            if (s.Welcomed && s.Peer != null) {
                writer.Reset();
                writer.Byte((byte)Msg.Event);
                writer.Byte((byte)EventKind.Effect);
                Codec.WriteEffectNews(writer, ref news);
                s.Peer.Send(writer.Buffer, 0, writer.Length, 0, DeliveryMethod.ReliableOrdered);
            }
        }
    }

    public int SoundsPlayed { get; private set; }

    public void PlaySound(string name, IMatchPlayer to = null) {
        if (!Defs.HasSound(name)) {
            // The error lists the level's own sounds first, then the names of made sounds.
            var names = new List<string>(Defs.OwnSounds);
            foreach (MadeSoundDef made in Defs.Sounds) {
                names.Add(made.Name);
            }
            throw new ArgumentException("\"" + name + "\" is not one of the level's sounds" + (names.Count == 0 ? " (it has none)" : " (" + string.Join(", ", names) + ")"));
        }
        Session only = to as Session;
        if (to != null) {
            // A target that is not a Session in this room makes the call do nothing.
            if (only == null || only.Room != this) {
                return;
            }
            // Each player gets its own budget of four sounds a second, apart from the room's
            // budget. A sound sent to one player does not use up the room's budget.
            if (Tick - only.SoundsSince >= (uint)TickRate) {
                only.SoundsSince = Tick;
                only.SoundsCounted = 0;
            }
            if (++only.SoundsCounted > 4) {
                return;
            }
        } else {
            if (Tick - soundsSince >= (uint)TickRate) {
                soundsSince = Tick;
                soundsCounted = 0;
            }
            if (++soundsCounted > 4) {
                return;
            }
        }
        SoundsPlayed++;
        foreach (Session s in sessions) {
            if (s.Welcomed && s.Peer != null && (only == null || s == only)) {
                writer.Reset();
                writer.Byte((byte)Msg.Event);
                writer.Byte((byte)EventKind.Sound);
                writer.String(name);
                s.Peer.Send(writer.Buffer, 0, writer.Length, 0, DeliveryMethod.ReliableOrdered);
            }
        }
    }

    public int VideosPlayed { get; private set; }

    public void PlayVideo(string name, IMatchPlayer to = null) {
        if (!Defs.HasVideo(name)) {
            throw new ArgumentException("\"" + name + "\" is not one of the level's videos" + (Defs.OwnVideos.Count == 0 ? " (it has none)" : " (" + string.Join(", ", Defs.OwnVideos) + ")"));
        }
        // Videos are at least two seconds apart; at a TickRate of 30 that is 60 ticks, rounded up.
        uint apart = (uint)Math.Ceiling(2.0 * TickRate);
        Session only = to as Session;
        if (to != null) {
            if (only == null || only.Room != this) {
                return;
            }
            // A false VideoShown means no video yet, so the first video skips the gap.
            if (only.VideoShown && Tick - only.VideoAt < apart) {
                return;
            }
            only.VideoShown = true;
            only.VideoAt = Tick;
        } else {
            if (videoShown && Tick - videoAt < apart) {
                return;
            }
            videoShown = true;
            videoAt = Tick;
        }
        VideosPlayed++;
        foreach (Session s in sessions) {
            if (only == null || s == only) {
                if (!s.Welcomed || s.Peer == null) {
                    // A session that is not welcomed or has no peer keeps the name for later. Only
                    // the latest waiting name is kept.
                    s.VideoWaiting = name;
                } else {
                    SendVideo(s, name);
                }
            }
        }
    }

    private void SendVideo(Session s, string name) {
        writer.Reset();
        writer.Byte((byte)Msg.Event);
        writer.Byte((byte)EventKind.Video);
        writer.String(name);
        // s.Peer is used directly; PlayVideo calls this only for sessions with a peer.
        s.Peer.Send(writer.Buffer, 0, writer.Length, 0, DeliveryMethod.ReliableOrdered);
    }

    public void SetMusic(string name) {
        AskSound(music, name);
    }

    public string BackgroundNow => background.Now;

    public string MusicNow => music.Now;

    private void AskSound(SoundChannel channel, string name) {
        // "places" goes back to the channel's default and clears NextSet; any other name is
        // checked first.
        bool places = name == "places";
        string sound = places ? channel.Default : CheckedSound(channel.Kind, name);
        // The name is checked before the content level, so a bad name throws ArgumentException
        // first.
        if (Info.ContentLevel < SoundLibrary.ContentLevel) {
            throw new InvalidOperationException(string.Format("a mode that plays sounds needs content level {0}", SoundLibrary.ContentLevel));
        }
        // The sound is only requested here; TurnSound may hold it back while the channel is
        // cooling down.
        channel.Next = sound;
        channel.NextSet = !places;
        TurnSound(channel);
    }

    private string CheckedSound(SoundKind kind, string name) {
        // null, the empty string and "none" all mean "off".
        string sound = string.IsNullOrEmpty(name) || name == "none" ? "off" : name;
        // A sound is accepted if it is one of the level's own sounds, a made sound that loops, or
        // in the game library for its kind.
        if (sound != "off" && !Defs.OwnSounds.Contains(sound) && !(Defs.MadeSound(sound)?.Loop ?? false)) {
            bool known = kind == SoundKind.Background ? SoundLibrary.IsBackground(sound) : SoundLibrary.IsMusic(sound);
            if (!known) {
                throw new ArgumentException("\"" + name + "\" is not " + (kind == SoundKind.Background ? "a background sound" : "music") + " of the game's library, nor one of the level's own sounds, nor a sound it makes that loops");
            }
        }
        return sound;
    }

    public void SetOwnSound(Session s, SoundKind kind, string name) {
        // For a session, "places" becomes null. Only a real change marks the session's own state
        // dirty.
        string sound = name == "places" ? null : CheckedSound(kind, name);
        if (kind == SoundKind.Background) {
            if (s.OwnBackground == sound) {
                return;
            }
            s.OwnBackground = sound;
        } else {
            if (s.OwnMusic == sound) {
                return;
            }
            s.OwnMusic = sound;
        }
        s.OwnDirty = true;
    }

    private void TurnSound(SoundChannel channel) {
        if (channel.Next == null) {
            return;
        }
        // A request for the sound already playing, with the same Set flag, is dropped. For music,
        // "off" counts as the same as an empty Now.
        if ((channel.Next == channel.Now || (channel.Now.Length == 0 && channel.Next == "off" && channel.Kind == SoundKind.Music)) && channel.NextSet == channel.Set) {
            channel.Next = null;
            return;
        }
        // Changes on a channel are at least two seconds apart; a change that comes earlier stays
        // in Next for a later call.
        if (channel.ChangedAt != 0u && Tick - channel.ChangedAt < (uint)Math.Round(2.0 * TickRate)) {
            return;
        }
        channel.Now = channel.Next;
        channel.Set = channel.NextSet;
        channel.Next = null;
        // Math.Max keeps 0 free to mean never changed.
        channel.ChangedAt = Math.Max(1u, Tick);
        viewDirty = true;
    }

    // ---- counters ----------------------------------------------------------

    private void CheckCounter(int counter) {
        if (counter < 0 || counter >= Defs.Counters.Count) {
            throw new ArgumentException(Defs.Counters.Count == 0 ? "this mode has no counters" : string.Format("there is no counter {0}", counter));
        }
    }

    public int CountOf(Session s, int counter) {
        CheckCounter(counter);
        return s.Counters[counter];
    }

    public int AddCount(Session s, int counter, int add) {
        CheckCounter(counter);
        // The sum is worked out in long and clamped to 0 to MostCount, so it cannot overflow an
        // int. For example, 5 plus -8 gives 0.
        long count = Math.Max(0L, Math.Min(Definitions.MostCount, (long)s.Counters[counter] + add));
        if (count != s.Counters[counter]) {
            s.Counters[counter] = (int)count;
            s.OwnDirty = true;
        }
        // The clamped count is returned even when nothing changed.
        return (int)count;
    }

    public void ShowCounter(int counter, bool shown) {
        CheckCounter(counter);
        // Asking for the state a counter already has changes nothing and does not mark the view
        // dirty.
        if (shown == countersShown.Contains(counter)) {
            return;
        }
        if (shown) {
            countersShown.Add(counter);
        } else {
            countersShown.Remove(counter);
        }
        viewDirty = true;
    }

    private void GoingOut(Session s, Session by) {
        // When a player goes out, held picks, holds and items are dealt with before counters.
        PickAgain(s);
        LetGo(s);
        ItemsOnOut(s);
        for (int i = 0; i < s.Counters.Length; i++) {
            OnOut onOut = Defs.Counters[i].OnOut;
            // Keep counters are left as they are; every other counter that is not zero is cleared.
            if (onOut != OnOut.Keep && s.Counters[i] != 0) {
                // A Drop counter passes to the player who caused the out, if that is another
                // session still in the room. The sum is capped at MostCount; otherwise the value
                // is lost.
                if (onOut == OnOut.Drop && by != null && by != s && sessions.Contains(by)) {
                    by.Counters[i] = (int)Math.Min(Definitions.MostCount, (long)by.Counters[i] + s.Counters[i]);
                    by.OwnDirty = true;
                }
                s.Counters[i] = 0;
                s.OwnDirty = true;
            }
        }
    }

    // ---- things ------------------------------------------------------------

    public List<ThingState> Things => things.ConvertAll(t => t.State);

    private Thing Find(ushort id) {
        // Id 0 never names a thing. The search is a linear scan of things.
        if (id == 0) {
            return null;
        }
        foreach (Thing t in things) {
            if (t.State.Id == id) {
                return t;
            }
        }
        return null;
    }

    private void Say(string what) {
        Happened?.Invoke(what);
    }

    private Thing NewThing(int kind, byte item, int count, long x, long y, long z) {
        // Ids go up, skip 0 when the ushort wraps, and skip ids that are still in use.
        do {
            nextThing++;
            if (nextThing == 0) {
                nextThing = 1;
            }
        } while (Find(nextThing) != null);
        // A new thing starts with Carrier 255, the same value Took gives to a taken thing's state.
        var thing = new Thing { State = new ThingState { Id = nextThing, Kind = kind, Item = item, Count = count, X = x, Y = y, Z = z, Carrier = 255 } };
        things.Add(thing);
        Changed(thing);
        return thing;
    }

    private void Changed(Thing t) {
        Record(new BlockOp { Kind = OpKind.Thing, Thing = t.State, By = 255 });
    }

    private void Remove(Thing t) {
        things.Remove(t);
        // A removal is recorded as a state with the old id, Kind -1 and Gone set.
        Record(new BlockOp { Kind = OpKind.Thing, Thing = new ThingState { Id = t.State.Id, Kind = -1, Carrier = 255 }, Gone = true, By = 255 });
    }

    /// <summary>
    /// Only things that are not carried count as lying.
    /// </summary>
    private int Lying() {
        int lying = 0;
        foreach (Thing t in things) {
            if (!t.State.Carried) {
                lying++;
            }
        }
        return lying;
    }

    public ThingState PutThing(int kind, long x, long y, long z, int count) {
        if (kind < 0 || kind >= Defs.Things.Count) {
            throw new ArgumentException(Defs.Things.Count == 0 ? "this mode declares no pickups" : string.Format("there is no kind of pickup {0}", kind));
        }
        if (count < 1 || count > 64) {
            throw new ArgumentException(string.Format("a pile is 1 to {0}, not {1}", 64, count));
        }
        if (Phase == MatchPhase.Over) {
            // Once the match is over, nothing is made and a default state is returned.
            return default;
        }
        // The limit counts only lying things, so carried things do not block new ones.
        if (Lying() >= MostThingsLying) {
            throw new InvalidOperationException(string.Format("at most {0} things may lie in a match at once: some must be taken first", MostThingsLying));
        }
        Thing thing = NewThing(kind, 0, count, x, y, z);
        Say(string.Format("put {0} {1}", Defs.Things[kind].Name, thing.State.Id));
        return thing.State;
    }

    public void SetGenerator(Generator g, int everyMs, int holds, bool running) {
        int index = Map.Generators.IndexOf(g);
        if (index < 0) {
            throw new ArgumentException("no such generator");
        }
        // The wait is in milliseconds, from 250 to 600000.
        if (everyMs < 250 || everyMs > 600000) {
            throw new ArgumentException(string.Format("a generator makes one every {0} to {1} seconds", 0.25, 600));
        }
        if (holds < 1 || holds > 64) {
            throw new ArgumentException(string.Format("a generator holds 1 to {0}", 64));
        }
        // On a rate change, a scheduled next item is only ever brought forward. If it was due at
        // Tick+500 and the new rate gives Tick+100, it moves to Tick+100. A value of 0 is left for
        // Generate.
        if (g.EveryMs != everyMs && generatorAt[index] != 0u) {
            generatorAt[index] = Math.Min(generatorAt[index], Tick + (uint)ItemDef.Ticks(everyMs, TickRate));
        }
        g.EveryMs = everyMs;
        g.Holds = holds;
        g.Running = running;
    }

    private void Generate() {
        for (int i = 0; i < Map.Generators.Count; i++) {
            Generator g = Map.Generators[i];
            if (!g.Running) {
                continue;
            }
            // On a generator's first running tick, it is due at once.
            if (generatorAt[i] == 0u) {
                generatorAt[i] = Tick;
            }
            if (Tick < generatorAt[i]) {
                continue;
            }
            // The next time is set before anything is made, so a full generator or the lying limit
            // still uses up this turn.
            generatorAt[i] = Tick + (uint)ItemDef.Ticks(g.EveryMs, TickRate);
            Thing pile = null;
            foreach (Thing t in things) {
                // Each generator keeps at most one lying pile. The pile grows by one per turn up
                // to Holds, instead of adding new things.
                if (t.From == g && !t.State.Carried) {
                    pile = t;
                    break;
                }
            }
            if (pile != null) {
                if (pile.State.Count < g.Holds) {
                    pile.State.Count++;
                    Changed(pile);
                }
            } else if (Lying() < MostThingsLying) {
                NewThing(g.Thing, 0, 1, g.X, g.Y, g.Z).From = g;
            }
        }
    }

    private void KeepThings() {
        // The loop runs backwards so that Remove does not shift entries that have not been checked
        // yet.
        for (int i = things.Count - 1; i >= 0; i--) {
            // A GoesAt of 0 never expires, and carried things stay even after their time.
            if (things[i].GoesAt != 0u && Tick >= things[i].GoesAt && !things[i].State.Carried) {
                Remove(things[i]);
            }
        }
    }

    private bool Reaches(Session s, in ThingState t) {
        MotionState m = s.State.Motion;
        PlayerTuning tuning = Defs.Tuning;
        // The reach is a box: half the body width plus 0.7 in X and Z, and from 0.5 below the feet
        // to 0.5 above the head in Y, in Fix units.
        long reach = tuning.HalfWidth + Fix.From(0.7);
        return Math.Abs(t.X - m.X) <= reach && Math.Abs(t.Z - m.Z) <= reach
            && t.Y >= m.Y - Fix.From(0.5) && t.Y <= m.Y + tuning.Height + Fix.From(0.5);
    }

    private void TakeThings() {
        // The loop runs over a copy because Take adds and removes things. Contains skips things
        // already removed during this pass.
        foreach (Thing t in things.ToArray()) {
            if (t.State.Carried || Tick < t.TakeableAt || !things.Contains(t)) {
                continue;
            }
            foreach (Session s in sessions) {
                // The first session that reaches the thing and takes it whole ends the search. A
                // partial take returns false, so later sessions can take the rest.
                if (!s.State.Out && Reaches(s, in t.State) && Take(s, t)) {
                    break;
                }
            }
        }
        Dispatch();
    }

    /// <summary>
    /// Returns true only when the thing no longer lies as a pile, either removed or carried whole.
    /// Each amount taken is reported through Took.
    /// </summary>
    private bool Take(Session s, Thing t) {
        ThingState st = t.State;
        int taken = 0;
        // A negative Kind marks a lying item, named by State.Item, rather than a pickup kind.
        if (st.Kind < 0) {
            if (s.State.Hotbar == null) {
                return false;
            }
            ItemDef item = Defs.Item(st.Item);
            if (item == null) {
                return false;
            }
            if (Wears(item)) {
                if (!Hand(s, item, 1, false, out _)) {
                    return false;
                }
                Remove(t);
                Took(s, st, 1);
                return true;
            }
            bool stacks = Inventory.Stacks(item);
            Hotbar after = Inventory.Add(s.State.Hotbar, st.Item, st.Count, t.Own, Defs, false, out int left);
            // A stacking item fails only when none of it fits. For example, with a pile of 10,
            // left 10 is a refusal and left 3 takes 7 and leaves a pile of 3. A non-stacking item
            // must fit whole.
            if (stacks ? left >= st.Count : left > 0) {
                return false;
            }
            s.State.Hotbar = after;
            taken = stacks ? st.Count - left : st.Count;
            if (stacks && left > 0) {
                t.State.Count = left;
                Changed(t);
                Took(s, st, taken);
                return false;
            }
        } else {
            ThingDef def = Defs.Things[st.Kind];
            if (def.Carry) {
                // A player carries one thing at a time. A pile of several has one split off as a
                // new carried thing.
                if (s.Carried != 0) {
                    return false;
                }
                if (st.Count > 1) {
                    t.State.Count--;
                    Changed(t);
                    Thing one = NewThing(st.Kind, 0, 1, st.X, st.Y, st.Z);
                    one.State.Carrier = s.Id;
                    Changed(one);
                    s.Carried = one.State.Id;
                } else {
                    t.State.Carrier = s.Id;
                    t.From = null;
                    Changed(t);
                    s.Carried = st.Id;
                }
                ApplyStats(s, false);
                Took(s, st, 1);
                // The whole thing is carried only when the pile was a single item.
                return st.Count <= 1;
            }
            if (def.Gives != 0) {
                if (s.State.Hotbar == null) {
                    return false;
                }
                ItemDef given = Defs.Item(def.Gives);
                if (Wears(given)) {
                    if (!Hand(s, given, 1, false, out _)) {
                        return false;
                    }
                    if (st.Count > 1) {
                        t.State.Count--;
                        Changed(t);
                        Took(s, st, 1);
                        return false;
                    }
                    Remove(t);
                    Took(s, st, 1);
                    return true;
                }
                Hotbar bar = s.State.Hotbar;
                // Each unit of the pile gives def.Count of def.Gives, added one unit at a time
                // until one does not fit. For example, if the third of three does not fit, 2 are
                // taken and the pile keeps 1.
                for (int i = 0; i < st.Count; i++) {
                    Hotbar next = Inventory.Add(bar, def.Gives, def.Count, Defs, false, out int over);
                    if (over > 0) {
                        break;
                    }
                    bar = next;
                    taken++;
                }
                if (taken == 0) {
                    return false;
                }
                s.State.Hotbar = bar;
                if (taken < st.Count) {
                    t.State.Count -= taken;
                    Changed(t);
                    Took(s, st, taken);
                    return false;
                }
            } else {
                // A kind that gives no item is always taken whole. Its counter gains Count times
                // the pile size; when Counts is negative, no counter changes.
                taken = st.Count;
                if (def.Counts >= 0) {
                    AddCount(s, def.Counts, def.Count * st.Count);
                }
            }
        }
        Remove(t);
        Took(s, st, taken);
        return true;
    }

    private void Took(Session s, ThingState st, int taken) {
        // The state the mod receives shows the amount taken and Carrier 255, not the pile that was
        // left.
        st.Count = taken;
        st.Carrier = 255;
        Say(string.Format("{0} took {1} x{2}", s.Name, st.Kind >= 0 ? Defs.Things[st.Kind].Name : Defs.Item(st.Item)?.Name, taken));
        Raise("pickup", () => Mod.PickedUp(this, s, st));
    }

    private bool Ground(long x, long y, long z, out long groundY) {
        BodyPhysics physics = BodyPhysics.None;
        Felt felt = default;
        // Where the point feels gravity below 1024, the ground is the point's own height.
        if (World.Feel(x, y, z, ref physics, out felt) && felt.Gravity < 1024) {
            groundY = y;
            return true;
        }
        int cellX = Fix.Cell(x);
        int cellZ = Fix.Cell(z);
        groundY = 0L;
        // The scan runs down from the point's cell, clamped to the top of the world. The first
        // solid cell gives the ground at its top face in 16.16 fixed point: cell 3 gives 4 << 16,
        // which is 262144. If no cell is solid, the result is false and groundY is 0.
        for (int cellY = Math.Min(World.SizeY - 1, Fix.Cell(y)); cellY >= 0; cellY--) {
            if (World.Solid(cellX, cellY, cellZ)) {
                groundY = (cellY + 1L) << 16;
                return true;
            }
        }
        return false;
    }
}
