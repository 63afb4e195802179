/*
 * Runs a match room's sounds, animal doings, body-state checks, roster looks, player meetings,
 * held tools and digging tables. A looping sound lives in loopsPlaying from start to stop, and its
 * changes may wait in setsWaiting until TurnSounds sends them; players who come in later get the
 * playing loops through TellLoops. Look, tint and hiding changes only set rosterDirty, and
 * SendLooks sends at most one roster per quarter second. Meetings keeps one bit per pair of
 * players and raises "meet" only when that bit flips to near. ChangeDigging stacks versioned dig
 * tables in Defs.DigTables, and DigForSave and RestoreDig carry the current one through a save by
 * names.
 */
using System;
using System.Collections.Generic;
using Vellevan.Api;
using Vellevan.Core;
using LiteNetLib;
using Vellevan.Net;
using Fix      = Vellevan.Core.Fix;
using Session  = Vellevan.Server.Session;
using NetPeer  = LiteNetLib.NetPeer;

namespace Vellevan.Server;

public sealed partial class Room : IMatch, IAtlasMatch, IBreathMatch, IChestMatch,
    IEquipMatch, IHoldingMatch, IScreensMatch, IShootingMatch, ISiteMatch,
    IToolsMatch, IWordsMatch
{
    #region Sounds
    /// <summary>
    /// Plays a level sound at a place. A looping sound gets an id, by which
    /// it can be changed or stopped; a one-off sound returns <c>0</c>.
    /// </summary>
    public int PlaySoundAt(string name, SoundAt at, float volume, float pitch, float reach, bool loop)
    {
        // An unknown name throws before the content level is checked, for one-off and looping
        // sounds alike.
        if (!Defs.HasSound(name))
        {
            throw new ArgumentException($"\"{name}\" is not one of the level's sounds");
        }

        if (Info.ContentLevel < 70)
        {
            throw new InvalidOperationException("a mode that plays sounds at a place or looping needs content level 70");
        }

        // Every value is clamped before it is sent or stored: volume 1.5 becomes 1, pitch 0.1
        // becomes 0.25, and reach 200 becomes 96.
        var news = new SoundNews
        {
            Op = loop ? SoundOp.Start : SoundOp.Once,
            Name = name,
            At = at,
            Volume = Math.Max(0f, Math.Min(1f, volume)),
            Pitch = Math.Max(0.25f, Math.Min(4f, pitch)),
            Reach = Math.Max(8f, Math.Min(96f, reach)),
        };

        if (!loop)
        {
            // One-off sounds are counted in windows of TickRate ticks. With TickRate 20 and
            // onceSince 100, ticks 100 to 119 share one window, and tick 120 starts a new one.
            if (Tick - onceSince >= (uint)TickRate)
            {
                onceSince = Tick;
                onceCounted = 0;
            }

            // The 17th one-off sound in a window and every later one return 0 without sending, so
            // the caller cannot tell a dropped sound from a sent one.
            if (++onceCounted > 16)
            {
                return 0;
            }

            // SoundsAtPlayed counts only one-off sounds that were actually sent.
            SoundsAtPlayed++;
            Tell(in news);
            return 0;
        }

        // At most 256 loops play at once. Later starts throw until some loop is stopped.
        if (loopsPlaying.Count >= 256)
        {
            throw new InvalidOperationException("256 looping sounds play already: stop the ones no longer needed (h:stop())");
        }

        // The stored copy takes the clamped values from news, so TellLoops and SendSet work from
        // the same numbers the players received.
        var playing = new LoopPlaying
        {
            Id = nextLoop++,
            Name = name,
            At = at,
            Volume = news.Volume,
            Pitch = news.Pitch,
            Reach = news.Reach,
        };
        // The loop is stored before it is told, so a player let in from here on gets it through
        // TellLoops.
        loopsPlaying[playing.Id] = playing;
        LoopsStarted++;
        // The players receive the id with the start, so later Set and Stop news can name the loop.
        news.Id = playing.Id;
        Tell(in news);
        return playing.Id;
    }

    /// <summary>Stops a looping sound, fading it out over the given seconds.</summary>
    public void StopSound(int id, float fade)
    {
        // An unknown or already stopped id is ignored.
        if (!loopsPlaying.Remove(id))
        {
            return;
        }

        // Waiting changes for this loop are dropped, so TurnSounds will not send a Set after the
        // Stop.
        setsWaiting.RemoveAll(x => x.Id == id);
        // The fade is clamped to 0 to 10 seconds.
        var news = new SoundNews
        {
            Op = SoundOp.Stop,
            Id = id,
            Seconds = Math.Max(0f, Math.Min(10f, fade)),
        };
        Tell(in news);
    }

    /// <summary>
    /// Changes a looping sound's volume or pitch (a negative value keeps it).
    /// Changes coming too quickly after the last one wait for <see cref="TurnSounds"/>.
    /// </summary>
    public void SetSound(int id, float volume, float pitch, float seconds)
    {
        // Changes to unknown or stopped loops are ignored.
        if (!loopsPlaying.TryGetValue(id, out var playing))
        {
            return;
        }

        // A negative value keeps the current setting, so volume only needs its upper bound here.
        if (volume >= 0f)
        {
            playing.Volume = Math.Min(1f, volume);
        }

        if (pitch >= 0f)
        {
            playing.Pitch = Math.Max(0.25f, Math.Min(4f, pitch));
        }

        // The fade time is stored even when the change has to wait, so the last call's seconds are
        // the ones sent.
        playing.WaitingSeconds = Math.Max(0f, Math.Min(10f, seconds));
        // The minimum gap between two Set messages is a tenth of a second and at least one tick: 3
        // ticks at TickRate 30, 1 tick at TickRate 5.
        uint gap = (uint)Math.Max(1, TickRate / 10);
        // SetAt 0 means no Set was sent yet. A loop is queued only once; later calls within the
        // gap just overwrite its values, so the delayed send carries the newest ones.
        if (playing.SetAt != 0 && Tick - playing.SetAt < gap)
        {
            if (!playing.SetWaiting)
            {
                playing.SetWaiting = true;
                setsWaiting.Add(playing);
            }

            return;
        }

        SendSet(playing);
    }

    public bool SoundPlaying(int id) => loopsPlaying.ContainsKey(id);

    private void SendSet(LoopPlaying p)
    {
        // Tick 0 is stored as 1, so SetAt 0 keeps meaning never set.
        p.SetAt = Tick == 0 ? 1 : Tick;
        p.SetWaiting = false;
        var news = new SoundNews
        {
            Op = SoundOp.Set,
            Id = p.Id,
            Volume = p.Volume,
            Pitch = p.Pitch,
            Seconds = p.WaitingSeconds,
        };
        Tell(in news);
    }

    /// <summary>
    /// Sends the changes that waited long enough and, once a second, stops
    /// the loops whose player or animal is gone.
    /// </summary>
    private void TurnSounds()
    {
        if (setsWaiting.Count > 0)
        {
            uint gap = (uint)Math.Max(1, TickRate / 10);
            // The list is walked backwards, so RemoveAt does not skip the entry that moves into
            // the freed place.
            for (int i = setsWaiting.Count - 1; i >= 0; i--)
            {
                var waiting = setsWaiting[i];
                if (Tick - waiting.SetAt >= gap)
                {
                    setsWaiting.RemoveAt(i);
                    // A loop stopped while waiting is no longer sent.
                    if (loopsPlaying.ContainsKey(waiting.Id))
                    {
                        SendSet(waiting);
                    }
                }
            }
        }

        // The check for loops whose body is gone runs only on ticks that are multiples of
        // TickRate, that is, once a second.
        if (loopsPlaying.Count == 0 || Tick % (uint)Math.Max(1, TickRate) != 0)
        {
            return;
        }

        // Ids are gathered first, because StopSound removes from loopsPlaying, which is being
        // enumerated.
        loopsGone.Clear();
        foreach (var p in loopsPlaying.Values)
        {
            // A player loop ends when no session has that id. An animal loop ends when FindAnimal
            // finds nothing or the animal is gone.
            if (p.At.Where == SoundWhere.Player && !sessions.Exists(x => x.Id == p.At.Body))
            {
                loopsGone.Add(p.Id);
            }
            else if (p.At.Where == SoundWhere.Animal && (FindAnimal(p.At.Body)?.Gone ?? true))
            {
                loopsGone.Add(p.Id);
            }
        }

        foreach (int id in loopsGone)
        {
            // Loops whose body is gone stop at once, without a fade.
            StopSound(id, 0f);
        }
    }

    /// <summary>Tells a player who comes in about the loops already playing.</summary>
    private void TellLoops(Session s)
    {
        // Each loop is sent to the newcomer as a Start with its current values, so Set changes
        // made earlier are included.
        foreach (var p in loopsPlaying.Values)
        {
            var news = new SoundNews
            {
                Op = SoundOp.Start,
                Id = p.Id,
                Name = p.Name,
                At = p.At,
                Volume = p.Volume,
                Pitch = p.Pitch,
                Reach = p.Reach,
            };
            Send(s, in news);
        }
    }

    /// <summary>
    /// Only welcomed sessions with a peer hear sound news.
    /// </summary>
    private void Tell(in SoundNews news)
    {
        foreach (var s in sessions)
        {
            if (s.Welcomed && s.Peer != null)
            {
                Send(s, in news);
            }
        }
    }

    private void Send(Session s, in SoundNews news)
    {
        // The shared writer is reset for each message. The layout is the Msg.Event byte, the
        // EventKind.SoundAt byte, then the codec's payload. ReliableOrdered keeps each loop's
        // Start, Set and Stop in order.
        writer.Reset();
        writer.Byte((byte)Msg.Event);
        writer.Byte((byte)EventKind.SoundAt);
        LoopsCodec.Write(writer, in news);
        s.Peer.Send(writer.Buffer, 0, writer.Length, 0, DeliveryMethod.ReliableOrdered);
    }
    #endregion

    #region Doings
    /// <summary>What an animal is doing, as far as its states show it.</summary>
    private int DoingOf(Animal a)
    {
        // Before CheckBodyStates has built the arrays, or for a kind outside them, the doing is 0.
        if (doingShows == null || a.Kind < 0 || a.Kind >= doingShows.Length)
        {
            return 0;
        }

        // The doing combines the animal's Move, for kinds with variant states, with 8 for kinds
        // that show flying while the animal flies. Move 3 while flying gives 3 | 8 = 11.
        return (doingShows[a.Kind] ? (int)a.Move : 0) | (flyingShows[a.Kind] && a.Flying ? 8 : 0);
    }

    private void DoingTold(Animal a)
    {
        // Keeps the doing last told and its tick, which Doings compares against.
        a.DoingTold = DoingOf(a);
        a.DoingToldAt = Tick;
    }

    /// <summary>Records the animals whose doing changed, at most twice a second each.</summary>
    private void Doings()
    {
        if (!TellsDoings)
        {
            return;
        }

        // A half-second gap: 10 ticks at TickRate 20.
        uint gap = (uint)Math.Max(1, TickRate / 2);
        foreach (var a in animals)
        {
            // A negative DoingTold means nothing was told yet, so the change is recorded without
            // waiting for the gap.
            if (!a.Gone && DoingOf(a) != a.DoingTold
                && (a.DoingTold < 0 || Tick - a.DoingToldAt >= gap))
            {
                RecordChange(a);
            }
        }
    }
    #endregion

    #region Body states
    /// <summary>
    /// Checks the animals' states and notes which animals show what they do.
    /// </summary>
    private void CheckBodyStates()
    {
        // Checks every animal kind, and the first problem throws with the mode's and the kind's
        // names.
        int figures = 0;
        bool anyStates = false;
        foreach (var more in Defs.Animals)
        {
            var problem = BodyStates.Problem(more.States, Defs.Moves.Count);
            if (problem != null)
            {
                throw new InvalidOperationException($"{Info.Id}: the animal '{more.Name}' cannot be: {problem}");
            }

            figures += BodyStates.Counted(more.States);
            anyStates |= more.States.Count > 0;
        }

        // The limit of 20000 applies to the sum over all kinds, not to each kind.
        if (figures > 20000)
        {
            throw new InvalidOperationException($"{Info.Id}: the kinds' states list {figures} movements; a game's list at most 20000 together");
        }

        // Content level 27 is needed only when some kind has states.
        if (anyStates && Info.ContentLevel < 27)
        {
            throw new InvalidOperationException($"{Info.Id}: a mode with animals' states needs content level 27, and says {Info.ContentLevel}");
        }

        // Both arrays are indexed by kind, in the order of Defs.Animals, which is the range
        // DoingOf checks.
        doingShows = new bool[Defs.Animals.Count];
        flyingShows = new bool[Defs.Animals.Count];
        for (int i = 0; i < Defs.Animals.Count; i++)
        {
            foreach (var st in Defs.Animals[i].States)
            {
                doingShows[i] |= st.Variant;
                // A kind shows flying if any of its states has Of 2 or 3, or is named "fly" or
                // "air".
                flyingShows[i] |= st.Of is 2 or 3 || st.Name is "fly" or "air";
            }
        }
    }
    #endregion

    #region States
    /// <summary>
    /// The name of the state the animal is in.
    /// </summary>
    public string StateName(Animal a) => StateOf(a).Name;

    /// <summary>
    /// The state the animal is in now.
    /// </summary>
    private BodyStateDef StateOf(Animal a)
    {
        var d = a.Def;
        // A still animal is handed to the state picker with speed 0, whatever its motion says.
        var still = d.Still || (World.Lazy && sessions.Count > 0 && a.Carrier == null && LifeOf(a) == 2);
        var situation = BodyStates.SituationOf(
            onSomeone: a.Carrier != null,
            asleep: a.Asleep,
            grounded: a.Motion.Grounded,
            flying: a.Flying,
            speed: still ? 0f : (float)a.Motion.Across,
            fullSpeed: MathF.Max(0.1f, Fix.ToFloat(d.Run)));
        // The state depends on the situation, the animal's Move and whether it is ridden.
        return BodyStates.Pick(d.States, situation, a.Move, a.Ridden);
    }
    #endregion

    #region Roster
    /// <summary>Whether a player may see another one.</summary>
    public static bool Sees(Session viewer, Session other)
        => !other.Hidden || viewer.Team >= 0 && viewer.Team == other.Team;

    /// <summary>
    /// Counts the "meet" events raised by Meetings.
    /// </summary>
    public int MeetingsTold { get; private set; }

    /// <summary>
    /// Counts the rosters noted by RosterSent.
    /// </summary>
    public int RostersSent { get; private set; }

    /// <summary>What the players should know about a player.</summary>
    public RosterEntry EntryOf(Session s) => new()
    {
        Id = s.Id,
        Name = s.Name,
        Team = s.Team,
        Look = s.Look,
        Tint = s.Tint,
        NameHidden = s.NameHidden,
        Hidden = s.Hidden,
        Words = s.HeadWords,
        LightOff = s.LightOff,
        OwnLight = s.OwnLight,
        Conditions = ConditionsOf(s),
    };

    /// <summary>Notes a sent roster and when the next may go, so as not to flood the players.</summary>
    private void RosterSent()
    {
        // Clears the dirty flag and holds the next roster back a quarter second: with TickRate 20,
        // a roster sent at tick 100 lets the next one go at tick 105.
        RostersSent++;
        rosterDirty = false;
        rosterAt = Tick + (uint)Math.Max(1, TickRate / 4);
    }

    private void SendLooks()
    {
        // Changes made in between only keep rosterDirty set, so several of them go out in one
        // roster.
        if (rosterDirty && Tick >= rosterAt)
        {
            SendRoster();
        }
    }
    #endregion

    #region Looks
    /// <summary>The player's look, or the skin he gets by default.</summary>
    public string? LookName(Session s)
        => (s.Look > 0 ? Defs.LookNamed(s.Look) : null)
            ?? Skin.LookOf(Defs, s.Id);

    /// <summary>Sets a look, or takes it away at <c>null</c>.</summary>
    public void SetLook(Session s, string? look)
    {
        // Look 0 means no own look. A name that LookNumber maps to 0 is unknown and throws.
        int figure = look == null ? 0 : Defs.LookNumber(look);
        if (look != null && figure == 0)
        {
            throw new ArgumentException($"\"{look}\" is not one of the match's looks: its skins or the looks it gives");
        }

        // An unchanged look does not mark the roster dirty.
        if (s.Look == figure)
        {
            return;
        }

        s.Look = figure;
        rosterDirty = true;
    }

    /// <summary>Colours the player; <c>-1</c> — no longer.</summary>
    public void MarkPlayer(Session s, int rgb)
    {
        // Accepts 0x000000 to 0xFFFFFF, or -1 for no colour.
        if (rgb is < -1 or > 0xFFFFFF)
        {
            throw new ArgumentException("a colour is 0xRRGGBB, or -1 for none");
        }

        // Bit 24 marks a colour as set, so black (0 becomes 0x1000000) differs from no colour (0).
        // 0xFF8800 becomes 0x1FF8800.
        uint tint = rgb < 0 ? 0 : 0x1000000 | (uint)rgb;
        if (s.Tint == tint)
        {
            return;
        }

        s.Tint = tint;
        rosterDirty = true;
    }

    /// <summary>Hides the player's name or shows it to everyone.</summary>
    public void HideName(Session s, bool hidden)
    {
        if (s.NameHidden == hidden)
        {
            return;
        }

        s.NameHidden = hidden;
        rosterDirty = true;
    }

    /// <summary>Hides the player from all but his team.</summary>
    public void HidePlayer(Session s, bool hidden)
    {
        if (s.Hidden == hidden)
        {
            return;
        }

        s.Hidden = hidden;
        rosterDirty = true;
    }
    #endregion

    #region Meetings
    private void Meetings()
    {
        // Two players are near when X and Z each differ by less than 2 × (HalfWidth + TouchReach),
        // and Y by less than Height + 8192.
        int hd = Defs.Tuning.HalfWidth;
        int h = Defs.Tuning.Height;
        long doorsAcross = 2L * (hd + TouchReach);
        long doorsUp = h + 8192L;
        for (int a = 0; a < sessions.Count; a++)
        {
            var p = sessions[a];
            // Each unordered pair of players is checked once.
            for (int b = a + 1; b < sessions.Count; b++)
            {
                var q = sessions[b];
                // The pair's bit is kept only in the lower id's Meeting array, at the higher id's
                // position.
                var (low, high) = p.Id < q.Id ? (p, q) : (q, p);
                var ps = p.State.Motion;
                var qs = q.State.Motion;
                bool near = !p.State.Out && !q.State.Out
                    && System.Math.Abs(ps.X - qs.X) < doorsAcross
                    && System.Math.Abs(ps.Z - qs.Z) < doorsAcross
                    && System.Math.Abs(ps.Y - qs.Y) < doorsUp;
                // Id 70 maps to word 70 >> 6 = 1 and bit 70 & 63 = 6.
                int word = high.Id >> 6;
                ulong bit = 1UL << (high.Id & 63);
                bool was = (low.Meeting[word] & bit) != 0;
                // Only changes matter: a pair that stays near raises nothing again.
                if (near == was)
                {
                    continue;
                }

                // Moving apart clears the bit, so the next approach raises "meet" again.
                if (!near)
                {
                    low.Meeting[word] &= ~bit;
                    continue;
                }

                low.Meeting[word] |= bit;
                // Squared horizontal speeds are computed in long, so the products cannot overflow
                // int. The faster player comes first, and on a tie the lower id does.
                long wp = (long)ps.UX * ps.UX + (long)ps.UZ * ps.UZ;
                long wq = (long)qs.UX * qs.UX + (long)qs.UZ * qs.UZ;
                Session first;
                Session second;
                if (wp > wq)
                {
                    first = p;
                    second = q;
                }
                else if (wq > wp)
                {
                    first = q;
                    second = p;
                }
                else
                {
                    (first, second) = (low, high);
                }
                MeetingsTold++;
                // The handler runs later, so it checks that both players are still in the room
                // before telling the mode.
                Raise("meet", () =>
                {
                    if (sessions.Contains(first) && sessions.Contains(second))
                    {
                        Mod.Met(this, first, second);
                    }
                });
            }
        }

        // Raised meetings are dispatched once, after every pair has been checked.
        Dispatch();
    }

    /// <summary>
    /// Must be forgotten — or it stays when a new player gets
    /// that id in this room.
    /// </summary>
    private void ForgetMeetings(Session gone)
    {
        // Clears the gone player's bit in every session's array, then the gone player's own array.
        int word = gone.Id >> 6;
        ulong bit = 1UL << (gone.Id & 63);
        foreach (var p in sessions)
        {
            p.Meeting[word] &= ~bit;
        }

        Array.Clear(gone.Meeting, 0, gone.Meeting.Length);
    }
    #endregion

    #region Digging versions and items
    /// <summary>
    /// The version of the digging table now in force.
    /// </summary>
    public int DigVersion => digVersion;

    private int DigLead => Math.Max(1, TickRate / 2);

    public byte ItemIn(IMatchPlayer p, int slot, out ItemState? state)
    {
        // A caller that is not a Session, a slot out of range, or a slot that Inventory.Holds
        // rejects gives item 0 and a null state.
        state = null;
        var hotbar = (p as Session)?.State.Hotbar;
        if (hotbar == null || slot < 0 || slot >= hotbar.Size || !Inventory.Holds(hotbar, slot, Defs))
        {
            return 0;
        }

        state = hotbar.State(slot);
        return hotbar.Item(slot);
    }

    public int HandOf(IMatchPlayer p) => (p as Session)?.State.Held ?? 0;

    public bool SetItemState(IMatchPlayer p, int slot, byte item, ItemState state)
    {
        if (p is not Session s)
        {
            return false;
        }

        var hotbar = s.State.Hotbar;
        // The item given must still be in the slot, so a state meant for one item cannot land on
        // another.
        if (hotbar == null || slot < 0 || slot >= hotbar.Size || hotbar.Item(slot) != item)
        {
            return false;
        }

        var itemDef = Defs.Item(item);
        if (itemDef == null)
        {
            return false;
        }

        // A worn-out item that does not keep when worn empties its slot. This still counts as
        // success.
        if (ItemState.WornOut(state, itemDef) && !itemDef.KeepsWorn)
        {
            s.State.Hotbar = hotbar.With(slot, 0);
            Say($"{s.Name}'s {itemDef.Name} broke");
            return true;
        }

        s.State.Hotbar = hotbar.WithState(slot, state);
        return true;
    }
    #endregion

    #region Tools
    private void WearHeld(Session s, int uses = 1)
    {
        var hotbar = s.State.Hotbar;
        if (hotbar == null)
        {
            return;
        }

        // The name is read before use, because after breaking the slot holds 0.
        var name = Defs.Item(hotbar.Item(s.State.Held))?.Name;
        // "broke" is said only when Tools.Use reports true and the held slot is empty afterwards.
        if (Tools.Use(ref hotbar, Defs, s.State.Held, uses) && hotbar.Item(s.State.Held) == 0)
        {
            Say($"{s.Name}'s {name} broke");
        }

        // Tools.Use changed the local copy through ref, so the result is written back to the
        // player.
        s.State.Hotbar = hotbar;
    }

    /// <summary>The tool in hand, if it can work.</summary>
    private ItemDef? WorkingTool(Session s) => Tools.Working(s.State.Hotbar, Defs, s.State.Held);

    /// <summary>A player uses the tool in hand on a block, which turns into
    /// what the tool's <c>UseOn</c> says.</summary>
    private bool UseTool(Session s, Cell at)
    {
        // No working tool, a player who is out, a cell outside the world, or a cell out of reach
        // ends the use.
        var tool = WorkingTool(s);
        if (tool == null || s.State.Out || !World.Inside(at)
            || !Edits.InReach(World, at, ref s.State.Motion, s.State.ReachBoost))
        {
            return false;
        }

        ushort kind = World.Get(at);
        // known is true when the tool's UseOn maps the current block to the one it becomes.
        bool known = tool.UseOn.TryGetValue(kind, out ushort become);
        // An unmapped block still goes on when the mode hears use_tool, so the mode can handle it.
        if (!known && !Mod.HearsUseTool)
        {
            return false;
        }

        // A quarter-second cooldown of at least one tick (5 ticks at TickRate 20). During it, the
        // use is claimed when the block is mapped, but nothing happens.
        if (s.UsedAt != 0 && Tick - s.UsedAt < Math.Max(1, Math.Round(0.25 * TickRate)))
        {
            return known;
        }

        if (Mod.HearsUseTool)
        {
            // A refusal also starts the cooldown, and the use counts as handled.
            if (!ToolAllowed(s, at, null))
            {
                s.UsedAt = Tick;
                return true;
            }

            // The mode may have changed the block or the tool in hand.
            if (World.Get(at) != kind || WorkingTool(s) != tool)
            {
                return true;
            }
        }

        // The mode allowed the use, but the tool has no mapping for this block.
        if (!known)
        {
            return false;
        }

        // The block kind was read before SetBlock, so the message names both the old and the new
        // block.
        s.UsedAt = Tick;
        SetBlock(at, become);
        WearHeld(s);
        Say($"{s.Name} made {Defs.Block(kind).Name} into {Defs.Block(become).Name}");
        return true;
    }

    /// <summary>
    /// Asks the mode whether the tool may be used here.
    /// </summary>
    private bool ToolAllowed(Session s, Cell at, Animal a)
    {
        // While ByHand or restoring is set, the mode is not asked.
        if (ByHand || restoring)
        {
            return true;
        }

        // An exception from the mode is logged and counts as a refusal.
        try
        {
            return Mod.ToolAsked(this, s, s.State.Held, at, a);
        }
        catch (Exception e)
        {
            log.Warn($"[{Id}] {Info.Id}: use_tool failed: {e.Message}");
            return false;
        }
    }

    /// <summary>Puts the block the tool left.</summary>
    private void SetBlock(Cell at, ushort kind)
    {
        // When SetCell reports no change, neither collapse nor settle is flagged.
        if (!SetCell(at, BlockValue.Of(kind)))
        {
            return;
        }

        // A non-solid block also flags collapse. Every change flags settle.
        if (!Defs.Block(kind).Solid)
        {
            collapse = true;
        }

        settle = true;
    }
    #endregion

    #region Tools and animals
    /// <summary>
    /// A player uses the tool in hand on an animal.
    /// </summary>
    private bool UseToolOn(Session s, Animal a)
    {
        var tool = WorkingTool(s);
        if (tool == null)
        {
            return false;
        }

        // Uses are matched by the animal kind's name.
        var use = tool.UseOnAnimals.Find(u => u.Kind == a.Def.Name);
        if (use == null && !Mod.HearsUseTool)
        {
            return false;
        }

        if (Mod.HearsUseTool)
        {
            // Unlike on blocks, a refusal here starts no cooldown.
            if (!ToolAllowed(s, default, a))
            {
                return true;
            }

            // The mode may have removed the animal or changed the tool in hand.
            if (a.Gone || WorkingTool(s) != tool)
            {
                return true;
            }
        }

        if (use == null)
        {
            return false;
        }

        // givesAgainAt holds, for each animal, the first tick at which it gives again.
        if (givesAgainAt.TryGetValue(a.Id, out uint again) && Tick < again)
        {
            Say($"{s.Name}: {a.Def.Name} {a.Id} gives nothing yet");
            return true;
        }

        // A needed item is consumed from the hotbar. A stackable stack of 3 drops to 2, and a
        // single item or one that does not stack empties its slot.
        if (use.Needs != 0)
        {
            var hotbar = s.State.Hotbar;
            int held = hotbar?.Find(use.Needs) ?? -1;
            if (held < 0 || !Inventory.Holds(hotbar, held, Defs))
            {
                Say($"{s.Name} needs {Defs.Item(use.Needs)?.Name} for that");
                return true;
            }

            var needed = Defs.Item(use.Needs)!;
            s.State.Hotbar = Inventory.Stacks(needed) && hotbar.Count(held) > 1
                ? hotbar.With(held, use.Needs, hotbar.Count(held) - 1)
                : hotbar.With(held, 0);
        }

        if (use.Gives != 0)
        {
            // The amount is Least, plus DropChance.Next(Most - Least + 1) when Most is above
            // Least. With Least 1 and Most 3, Next(3) is added to 1.
            int n = use.Most > use.Least ? use.Least + DropChance.Next(use.Most - use.Least + 1) : use.Least;
            // Whatever GiveMade could not place is laid at the animal's position, 32768 higher on
            // Y.
            int left = GiveMade(s, use.Gives, n);
            if (left > 0)
            {
                Lay(use.Gives, left, a.Motion.X, a.Motion.Y + 32768L, a.Motion.Z);
            }
        }

        if (use.EveryMs > 0)
        {
            // Milliseconds become ticks, computed in long and at least 1: 1500 ms at TickRate 20
            // gives 30 ticks.
            givesAgainAt[a.Id] = Tick + (uint)Math.Max(1, (long)use.EveryMs * TickRate / 1000);
        }

        // An unknown target kind, or the kind the animal already is, changes nothing.
        if (use.Becomes != null)
        {
            int was = a.Kind;
            int to = Defs.Animals.FindIndex(k => k.Name == use.Becomes);
            if (to >= 0 && to != was)
            {
                BecomeAnimal(a, to);
                if (use.EveryMs > 0)
                {
                    // Since EveryMs > 0, givesAgainAt[a.Id] was just set, and turningBack records
                    // the old kind together with that tick.
                    turningBack.Add((a.Id, was, givesAgainAt[a.Id]));
                }
            }
        }

        // The tool wears only when the use went through.
        WearHeld(s);
        Say($"{s.Name} used {tool.Name} on {a.Def.Name} {a.Id}");
        return true;
    }
    #endregion

    #region Saved
    private SavedItem SaveItem(ItemState st, ItemDef def)
    {
        var saved = new SavedItem { Used = st.Used };
        // Props are saved only when the item has its own. Each is stored by name: text props as
        // their text key, or "" when the index is out of range, and other props as their number
        // with a null text.
        if (st.OwnProps > 0)
        {
            for (int i = 0; i < def.Props.Length; i++)
            {
                double v = ItemState.Prop(st, def, i);
                saved.Props.Add(def.Props[i].Kind == PropKind.Text
                    ? (def.Props[i].Name, 0, v >= 0 && v < Defs.Texts.Count ? Defs.Texts[(int)v].Key : "")
                    : (def.Props[i].Name, v, null));
            }
        }

        return saved;
    }

    private ItemState LoadItem(SavedItem it, ItemDef def)
    {
        double[]? props = null;
        // Props start from their defaults. Saved entries whose names the item no longer has are
        // skipped.
        if (it.Props.Count > 0 && def.Props.Length > 0)
        {
            props = new double[def.Props.Length];
            for (int i = 0; i < props.Length; i++)
            {
                props[i] = def.Props[i].Default;
            }

            foreach (var (name, number, words) in it.Props)
            {
                int i = Array.FindIndex(def.Props, x => x.Name == name);
                if (i < 0)
                {
                    continue;
                }

                // A text prop changes only when its saved key is still found.
                if (def.Props[i].Kind == PropKind.Text)
                {
                    int t = words != null ? Defs.TextIndex(words) : -1;
                    if (t >= 0)
                    {
                        props[i] = t;
                    }
                }
                else if (words == null)
                {
                    // Number and flag props are read only from entries that carry no text, and
                    // flags become 0 or 1.
                    props[i] = def.Props[i].Kind == PropKind.Flag ? (number != 0 ? 1 : 0) : number;
                }
            }
        }

        // Used is capped at the item's Uses, or at 0 for items without uses.
        return ItemState.Of(def, Math.Min(it.Used, def.Uses > 0 ? def.Uses : 0), props);
    }
    #endregion

    #region Digging tables
    public void ChangeDigging(DigChange c)
    {
        if (c == null)
        {
            return;
        }

        // The next table builds on the current version, or on an empty table when the current
        // version is 0 or missing.
        var current = digVersion != 0 && Defs.DigTables.TryGetValue(digVersion, out var was) ? was : new DigTable();
        var next = current.Next(digVersion + 1);
        if (c.Material != 0)
        {
            // A material change reaches every block, from 1 up, whose material under the current
            // version matches it.
            for (int i = 1; i < Defs.Blocks.Count; i++)
            {
                if (Tools.MaterialOf(Defs, digVersion, (ushort)i) == c.Material)
                {
                    setBlock((ushort)i, c, next);
                }
            }
        }

        // Block 0 and blocks out of range are ignored.
        if (c.Block != 0 && c.Block < Defs.Blocks.Count)
        {
            setBlock(c.Block, c, next);
        }

        if (c.Item != 0)
        {
            var item = Defs.Item(c.Item);
            if (item != null)
            {
                // Speeds are cloned, so the new table shares no array with the change or the older
                // table. A tier given is clamped to 1 to 15, and a negative one keeps the current
                // tier.
                next.Items[c.Item] = (c.Speeds != null
                    ? (int[])c.Speeds.Clone()
                    : (int[])Tools.SpeedsOf(Defs, digVersion, item).Clone(),
                    c.Tier >= 0 ? (byte)Math.Max(1, Math.Min(15, c.Tier)) : (byte)Tools.TierOf(Defs, digVersion, item));
            }
        }

        // The new version becomes current, and digChanged is set.
        Defs.DigTables[next.Version] = next;
        digVersion = next.Version;
        digChanged = true;
        // Past 8 tables, versions below the lowest one any session still uses are dropped. That is
        // its DigVersion, or its NextDigVersion while DigAtSeq is set, so more than 8 tables can
        // remain.
        if (Defs.DigTables.Count > 8)
        {
            int low = digVersion;
            foreach (var s in sessions)
            {
                low = Math.Min(low, s.State.DigVersion);
                if (s.State.DigAtSeq != 0)
                {
                    low = Math.Min(low, s.State.NextDigVersion);
                }
            }

            var drop = new List<int>();
            foreach (int v in Defs.DigTables.Keys)
            {
                if (v < low)
                {
                    drop.Add(v);
                }
            }

            foreach (int v in drop)
            {
                Defs.DigTables.Remove(v);
            }
        }

        // A block's row in the next table: what the change gives, the rest as it stood.
        void setBlock(ushort block, DigChange ch, DigTable into)
        {
            // Starts from the row already in the next table, for instance one written by the
            // material pass, or else from the block's definition. A negative field in the change
            // keeps the old value.
            var d = Defs.Block(block);
            var row = into.Blocks.TryGetValue(block, out var had) ? had : (Seconds: d.BreakMs, d.Tier, d.Material);
            into.Blocks[block] = (ch.BreakMs >= 0 ? ch.BreakMs : row.Seconds, ch.Tier >= 0 ? (byte)ch.Tier : row.Tier,
                ch.MaterialOf >= 0 ? (byte)ch.MaterialOf : row.Material);
        }
    }

    private void SendDigTable(Session s, DigTable t)
    {
        // Sessions without a peer are skipped.
        if (s.Peer == null)
        {
            return;
        }

        // Same layout as sound news, with EventKind.Dig and the table's codec payload.
        writer.Reset();
        writer.Byte((byte)Msg.Event);
        writer.Byte((byte)EventKind.Dig);
        ToolsCodec.WriteDigTable(writer, t);
        s.Peer.Send(writer.Buffer, 0, writer.Length, 0, DeliveryMethod.ReliableOrdered);
    }
    #endregion

    #region Saving digging
    /// <summary>The room's own digging table, for saving.</summary>
    private SaveDig? DigForSave()
    {
        // Version 0 or a missing table gives null, and nothing is saved.
        if (digVersion == 0 || !Defs.DigTables.TryGetValue(digVersion, out var t))
        {
            return null;
        }

        var n = new SaveDig();
        // Blocks and materials are saved by name, so a saved table does not depend on numeric ids.
        foreach (var (kind, e) in t.Blocks)
        {
            n.Blocks.Add((Defs.Block(kind).Name, e.Seconds, e.Tier, Defs.Materials[e.Material]));
        }

        foreach (var (item, (speeds, tier)) in t.Items)
        {
            var list = new List<(string, int)>();
            if (speeds != null)
            {
                // Speeds start at material index 1, and only positive speeds are kept.
                for (int i = 1; i < speeds.Length && i < Defs.Materials.Count; i++)
                {
                    if (speeds[i] > 0)
                    {
                        list.Add((Defs.Materials[i], speeds[i]));
                    }
                }
            }

            n.Items.Add((Defs.Item(item).Name, list, tier));
        }

        return n;
    }

    /// <summary>Puts the saved digging table back after loading.</summary>
    private void RestoreDig(SaveDig? d)
    {
        if (d == null)
        {
            return;
        }

        // The restored table becomes a new version, one above the current one.
        var table = new DigTable { Version = digVersion + 1 };
        foreach (var (block, seconds, tier, material) in d.Blocks)
        {
            var b = Defs.Blocks.Find(x => x.Name == block);
            if (b != null && b.Id != 0)
            {
                // A block's time is at least 1 second and its tier at most 15; unknown
                // blocks and block 0 are skipped.
                table.Blocks[b.Id] = (Math.Max(1, seconds), (byte)Math.Min(15, tier), Defs.MaterialIndex(material));
            }
        }

        // Items whose names are unknown are skipped.
        foreach (var (item, speeds, tier) in d.Items)
        {
            var def = Defs.Item(item);
            if (def == null)
            {
                continue;
            }

            var sp = new int[Defs.Materials.Count];
            foreach (var (material, seconds) in speeds)
            {
                // Materials that are unknown, or whose index is 0, are skipped. The others keep
                // their saved speed.
                if (Defs.MaterialIndex(material) is var index and > 0)
                {
                    sp[index] = seconds;
                }
            }

            // The tier is clamped to 1 to 15.
            table.Items[def.Id] = (sp, (byte)Math.Max(1, Math.Min(15, tier)));
        }

        // Registers the table and makes it current.
        Defs.DigTables[table.Version] = table;
        digVersion = table.Version;
    }
    #endregion
}
