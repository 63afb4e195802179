using System;
using System.Collections.Generic;
using System.Linq;
using Vellevan.Api;
using Vellevan.Core;
using Vellevan.Net;
using LiteNetLib.Utils;

namespace Vellevan.Server;

/// <summary>One match: the world, the players in it, and the mod's rules over both.</summary>
public sealed partial class Room : IMatch, IAtlasMatch, IBreathMatch, IChestMatch, IEquipMatch, IHoldingMatch, IScreensMatch, IShootingMatch, ISiteMatch, IToolsMatch, IWordsMatch
{
    /// <summary>Put a player at a spawn point, keeping what they carry and their boosts, with their health made
    /// whole again.</summary>
    public void Place(Session s, in Spawn spawn)
    {
        // The position is re-assigned inside the motion record; the copies are carried over.
        var carried = s.State;
        s.State = new PlayerState
        {
            Motion = new MotionState { X = spawn.X, Y = spawn.Y, Z = spawn.Z },
            Yaw = spawn.Yaw,
            Team = carried.Team,
            Hotbar = carried.Hotbar,
            FrozenUntil = carried.FrozenUntil,
            SpeedBoost = carried.SpeedBoost,
            JumpBoost = carried.JumpBoost,
            Worn = carried.Worn,
            DigBoost = carried.DigBoost,
            ReachBoost = carried.ReachBoost,
            Cooldowns = carried.Cooldowns,
            OffHand = carried.OffHand,
            Equipped = carried.Equipped,
            AttackSpeed = carried.AttackSpeed,
            Fist = carried.Fist,
            RunBoost = carried.RunBoost,
            SneakBoost = carried.SneakBoost,
            GravityBoost = carried.GravityBoost,
            PushBoost = carried.PushBoost,
            GroundBoost = carried.GroundBoost,
            NumbersAtSeq = carried.NumbersAtSeq,
            NextSpeedBoost = carried.NextSpeedBoost,
            NextRunBoost = carried.NextRunBoost,
            NextSneakBoost = carried.NextSneakBoost,
            NextJumpBoost = carried.NextJumpBoost,
            NextGravityBoost = carried.NextGravityBoost,
            NextPushBoost = carried.NextPushBoost,
            NextGroundBoost = carried.NextGroundBoost,
            DigVersion = carried.DigVersion,
            NextDigVersion = carried.NextDigVersion,
            DigAtSeq = carried.DigAtSeq,
        };
        s.State.Motion.Grounded = spawn.Y % 65536 == 0
            && Motion.GroundBelow(World, ref s.State.Motion, Defs.Tuning);
        s.Health = s.MostHealth;
        s.PushWaiting = false;
        s.WaitingPush = default;
        s.LastHitBy = null;
        s.StruckAt = 0;
        s.FallFrom = spawn.Y;
        s.ZoneTicks = 0;
        s.BlockTicks = 0;
    }

    // Wild herds, and the far off pruned away again.

    /// <summary>Note a piece whose wild animals should come into the world, for a player who went near it.</summary>
    private void HerdsOf(int pcx, int pcz) => herdsWaiting.Enqueue((pcx, pcz));

    /// <summary>Put the wild animals of every piece waiting into the world. A piece is done once for its land
    /// animals and once for its water ones; the wild ones are taken away again by <see cref="WildFar"/> when
    /// nobody is near.</summary>
    private void WildHerds()
    {
        var terrain = World.Recipe?.Terrain;
        while (herdsWaiting.Count > 0)
        {
            var (pcx, pcz) = herdsWaiting.Dequeue();
            // The queue is still emptied without terrain, so entries do not build up from tick to
            // tick.
            if (terrain is null) { continue; }
            // The piece coordinates pack into one key, x in the high 32 bits and z in the low; the
            // cast to uint keeps a negative z from filling the high half with ones. For example,
            // piece (2, -1) gives 0x00000002FFFFFFFF, and WildFar unpacks it the same way.
            long pieceKey = ((long)pcx << 32) | (uint)pcz;
            // Both sets are added to before any rule is tried, so a piece counts as done for a
            // pass even when none of its rules puts an animal there; it is tried again only after
            // WildFar removes its key.
            bool byLand = herdsDone.Add(pieceKey), byWater = herdsDoneWater.Add(pieceKey);
            // A piece may sit in the queue several times; once both of its keys are in, later
            // copies are dropped here.
            if (!byLand && !byWater) { continue; }              // all done already, both the land and the water ones
            uint seed = terrain.Height!.Seed;
            for (int h = 0; h < terrain.Herds.Count; h++)
            {
                var rule = terrain.Herds[h];
                // A wild form stands either on land or in water, and there are two passes, so a rule is drawn
                // only in its own pass.
                if (rule.Kind >= 0 && rule.Kind < Defs.Animals.Count &&
                    Defs.Animals[rule.Kind].Water ? !byWater : !byLand) { continue; }
                // Each rule draws from the seed, the piece and its own salt, 1000 plus the rule
                // index, so the same piece gives the same herd every time it is brought back.
                uint pick = Terrain.GrowHash(seed, pcx, pcz, 1000 + h);
                // A OneIn of zero or below turns the rule off. Otherwise one piece in OneIn holds
                // the herd; for example, OneIn 5 keeps the pieces whose pick is a multiple of
                // five.
                if (rule.OneIn <= 0 || pick % (uint)rule.OneIn != 0) { continue; }
                // The middle of the piece: piece 3 spans cells 48 to 63, so its middle is cell 56.
                int wx = pcx * 16 + 8, wz = pcz * 16 + 8;
                if (rule.Where is not null && !terrain.Keeps(rule.Where, wx, wz, pick)) { continue; }
                if (terrain.Regions is not null && rule.Region != terrain.GrowsOwner(terrain.GroundRegion(wx, wz))) { continue; }
                var (topTop, topSurface) = terrain.TopAt(wx, wz, false);
                int depth = terrain.LiquidAt(wx, wz, out _);
                var wildDef = rule.Kind >= 0 && rule.Kind < Defs.Animals.Count ? Defs.Animals[rule.Kind] : null;
                // Whether the ground in the middle of the piece lies under water.
                bool aboveWater = depth > 0 && topTop < depth * 16;
                if (wildDef is null || topTop <= 0) { continue; }
                if (rule.On != 0 && topSurface != rule.On) { continue; }
                // Over water only water forms, forms that always fly, and forms that swim or wade
                // (whichever WadeAsBefore chooses) are put; on dry ground water forms never are.
                if (aboveWater ? (!wildDef.Water && !wildDef.FliesAlways && !(WadeAsBefore ? wildDef.Swims : wildDef.Wades)) : wildDef.Water) { continue; }
                for (int i = 0; i < rule.Count; i++)
                {
                    // Each animal has its own salt, 2000 + h * 64 + i, so it keeps its own spot.
                    // Once Count reaches 64, these salts start to overlap with those of the next
                    // rule.
                    uint roll = Terrain.GrowHash(seed, pcx, pcz, 2000 + h * 64 + i);
                    // Two groups of bits from the roll give offsets from -3 to +3 on each axis, so
                    // the herd spreads over a 7 by 7 patch around the middle.
                    int ai = wx + (int)(roll % 7) - 3, aj = wz + (int)((roll >> 8) % 7) - 3;
                    int floor = World.SizeY - 1;
                    // The floor is the highest solid block in the column, found from the top of
                    // the world downward, and may be a block placed by a player.
                    while (floor > 0 && !World.Solid(ai, floor, aj)) { floor--; }
                    if (!wildDef.FliesAlways)
                    {
                        // Keep to the ground the terrain made, not to a roof built over it.
                        int ceiling = Math.Max(0, Math.Min(World.SizeY - 2, (terrain.TopAt(ai, aj, false).Item1 + 15) / 16 - 1));
                        while (ceiling > 0 && !World.Solid(ai, ceiling, aj)) { ceiling--; }
                        // If the terrain's top is covered by something solid while a higher floor
                        // exists, the spot is under a roof and is skipped.
                        if (ceiling < floor && World.Solid(ai, ceiling + 1, aj)) { continue; }
                        floor = Math.Min(floor, ceiling);
                    }
                    // The animal stands on top of the floor block, one block above its cell.
                    long y = Fix.Of(floor + 1);
                    // A land animal that does not wade is not put where water stands over its feet.
                    if (!aboveWater && !WadeAsBefore && !wildDef.FliesAlways && !wildDef.Wades)
                    {
                        int wetHere = terrain.LiquidAt(ai, aj, out _);
                        if (wetHere > 0 && Fix.Of(wetHere) > y) { continue; }
                    }
                    if (aboveWater)
                    {
                        int wet = terrain.LiquidAt(ai, aj, out _);
                        if (wet <= 0 || Fix.Of(wet) <= y) { continue; }
                        if (wildDef.Water)
                        {
                            // Raised off the bottom by up to its swimming height, while staying under the surface.
                            long under = Fix.Of(wet) - y - wildDef.Height - Fix.From(0.3);
                            if (under < 0) { continue; }
                            y += Math.Min(under, wildDef.FlyHeight);
                        }
                        else if (wildDef.FliesAlways)
                            y = Fix.Of(wet) + 65536L;
                        else if (wildDef.Swims)
                            y = Fix.Of(wet) - wildDef.Height / 2;
                        else if (Fix.Of(wet) - y > 65536L)
                        {
                            // One that wades is not put where the water is more than a block deep.
                            continue;
                        }
                    }
                    try
                    {
                        // The turn comes from 12 bits of the roll, giving 0 to 4095.
                        if (PutAnimal(rule.Kind, Fix.MiddleOf(ai), y, Fix.MiddleOf(aj), (ushort)((roll >> 16) & 4095)) is Animal made)
                        {
                            made.Wild = true;
                            wildPut++;
                            // The piece key is stored so that WildFar can mark the piece as undone
                            // once nobody is near it.
                            made.WildPiece = ((long)pcx << 32) | (uint)pcz;
                            // It keeps near the middle of the piece it came from.
                            made.HomeX = Fix.MiddleOf(wx);
                            made.HomeZ = Fix.MiddleOf(wz);
                            made.HomeRadius = Fix.From(wildDef.Water ? 12 : wildDef.FliesAlways ? 48 : 22);
                        }
                    }
                    catch (Exception)
                    {
                        // One bad form in the data does not stop the rest of the herds, or the rest of the match.
                    }
                }
            }
        }
    }

    /// <summary>Every so often tell the console how many animals there are of each kind, and how many of those
    /// that walk stand in water; and take away the wild animals that nobody is near.</summary>
    private void WildFar()
    {
        if (sessions.Count == 0) { return; }
        // Once every ten seconds, one second after the start of the cycle, and only when the count
        // has moved by more than 8 since the last report.
        if (Tick % (uint)(TickRate * 10) == TickRate && Math.Abs(animals.Count - wildCounted) > 8)
        {
            wildCounted = animals.Count;
            var counts = new Dictionary<string, int>();
            foreach (var everyone in animals) { counts.TryGetValue(everyone.Def.Name, out int n0); counts[everyone.Def.Name] = n0 + 1; }
            var kinds = new List<string>(counts.Keys);
            // The most common kinds come first; ties are sorted by ordinal name so the line stays
            // stable.
            kinds.Sort((x, y) => counts[y] == counts[x] ? string.CompareOrdinal(x, y) : counts[y].CompareTo(counts[x]));
            var text = new System.Text.StringBuilder();
            foreach (string kind in kinds) { text.Append(' ').Append(kind).Append(' ').Append(counts[kind]); }
            log.Info($"[{Id}] animals {animals.Count} of {counts.Count} kinds (wild ones put {wildPut}, gone again {wildWent}):{text}");
        }
        // How many of the animals that walk stand in water, told when it changes.
        if (World.AnyLiquid && Tick % (uint)(TickRate * 10) == TickRate)
        {
            int there = 0, wet = 0, paddling = 0;
            Dictionary<string, int>? breakdown = null;
            foreach (var walking in animals)
            {
                if (walking.Gone || walking.Flying || walking.Carrier is not null || walking.Def.Water || walking.Def.FliesAlways) { continue; }
                there++;
                // Those that wade are counted apart.
                if (!WetCell(Fix.Cell(walking.Motion.X), Fix.Cell(walking.Motion.Y), Fix.Cell(walking.Motion.Z))) { continue; }
                if (walking.Def.Wades) { paddling++; continue; }
                wet++;
                breakdown ??= new Dictionary<string, int>();
                breakdown.TryGetValue(walking.Def.Name, out int n0);
                breakdown[walking.Def.Name] = n0 + 1;
            }
            // The line is logged only when either count changes, so a steady state stays quiet.
            if (wet != wetCounted || paddling != wadingCounted)
            {
                wetCounted = wet; wadingCounted = paddling;
                var what = new System.Text.StringBuilder();
                if (breakdown is not null) { foreach (var kind in breakdown) { what.Append(' ').Append(kind.Key).Append(' ').Append(kind.Value); } }
                log.Info($"[{Id}] of {there} animals that walk, {wet} stand in water{(wet > 0 ? ":" + what : "")}; of those said to wade, {paddling}");
            }
        }
        // The loop runs backward because RemoveAnimal may take the animal out of this list.
        for (int a = animals.Count - 1; a >= 0; a--)
        {
            var one = animals[a];
            // Animals that are carried, ridden, or told, and animals that are not wild, are never
            // pruned.
            if (!one.Wild || one.Gone || one.Carrier is not null || one.Ridden || one.Told) { continue; }
            int far = one.Def.Water ? WildGoneWater : WildGone;
            // Distance is counted in cells as the larger of the x and z gaps. With no sessions it
            // would be int.MaxValue, but the method returns before this point when sessions are
            // empty.
            if (Nearest(Fix.Cell(one.Motion.X), Fix.Cell(one.Motion.Z)) <= far) { continue; }          // still somebody close
            // When nobody is near its piece either, the piece is marked undone, so its herd comes back when
            // somebody returns.
            int fromX = (int)(one.WildPiece >> 32), fromZ = (int)one.WildPiece;
            // Only the pass the animal belongs to is reopened, land or water. If its piece still
            // has somebody near it, the animal goes but the herd is not reopened, so it does not
            // come back at once.
            if (Nearest(fromX * 16 + 8, fromZ * 16 + 8) > far) { (one.Def.Water ? herdsDoneWater : herdsDone).Remove(one.WildPiece); }
            RemoveAnimal(one);
            wildWent++;
        }
    }

    private int Nearest(int x, int z)
    {
        int best = int.MaxValue;
        foreach (var s in sessions)
        {
            int d = Math.Max(Math.Abs(Fix.Cell(s.State.Motion.X) - x), Math.Abs(Fix.Cell(s.State.Motion.Z) - z));
            if (d < best) { best = d; }
        }
        return best;
    }

    /// <summary>Make the ground of the pieces around each player, and queue for their wild herds the pieces near
    /// them that are not yet done for both land and water.</summary>
    private void MakeNear()
    {
        int around = 4;
        var recipe = World.Recipe?.Terrain;
        bool herds = recipe is not null && recipe.Herds.Count > 0;
        foreach (var player in sessions)
        {
            // Shifting by 4 turns a cell into its piece of 16 cells; for example, cell -1 becomes
            // piece -1.
            int pcx = Fix.Cell(player.State.Motion.X) >> 4, pcz = Fix.Cell(player.State.Motion.Z) >> 4;
            for (int dz = -around; dz <= around; dz++)
            {
                for (int dx = -around; dx <= around; dx++)
                {
                    // The ground columns are made even outside the world's bounds; only the herd
                    // queue is kept within them.
                    World.MakeColumn(pcx + dx, pcz + dz);
                    int cx = pcx + dx, cz = pcz + dz;
                    // Pieces outside the world never get a herd, so keys stay non-negative.
                    if (!herds || cx < 0 || cz < 0 || cx >= World.SizeX >> 4 || cz >= World.SizeZ >> 4) { continue; }
                    long key = ((long)cx << 32) | (uint)cz;
                    if (herdsDone.Contains(key) && herdsDoneWater.Contains(key)) { continue; }
                    herdsWaiting.Enqueue((cx, cz));
                }
            }
        }
    }

    private void DropFar()
    {
        var keep = new List<(int, int)>(sessions.Count + 8);
        foreach (var player in sessions) { keep.Add((Fix.Cell(player.State.Motion.X), Fix.Cell(player.State.Motion.Z))); }
        foreach (var walking in animals) { keep.Add((Fix.Cell(walking.Motion.X), Fix.Cell(walking.Motion.Z))); }
        // The spawn points keep their ground too.
        foreach (var spawn in Map.Spawns) { keep.Add((Fix.Cell(spawn.X), Fix.Cell(spawn.Z))); }
        // Ground farther than 256 from every kept point may be dropped; animals count as kept
        // points, so ground under an animal is never dropped from under it.
        World.DropFar(keep, 256);
    }

    /// <summary>Send a player the whole match as it stands, and everyone the roster with them in it.</summary>
    public void Welcome(Session s)
    {
        WriteWelcome(s);
        // The welcome goes on the Control channel, reliable and ordered, so it arrives before any
        // snapshot that is sent on that same channel.
        s.Peer.Send(writer.Buffer, 0, writer.Length,
            1, LiteNetLib.DeliveryMethod.ReliableOrdered);
        // Marked only after the send, so the roster below is also sent to this player and the
        // welcome's world comes first.
        s.Welcomed = true;
        SendRoster();
        // A player who still has to pick what she wants to be is sent the choice.
        if (s.Picking) { SendPick(s); }
        // One set by a mod before they came, now that there is a world to send: owed to them alone.
        if (s.VideoWaiting is not null) { SendVideo(s, s.VideoWaiting); s.VideoWaiting = null; }
        TellLoops(s);
    }

    /// <summary>What a player is sent to make of the match as it is at this tick: the same message, kept so that
    /// one equal to it can be sent again without writing the world out the second time.</summary>
    public byte[] WelcomeFor(Session s)
    {
        WriteWelcome(s);
        var copy = new byte[writer.Length];
        Array.Copy(writer.Buffer, copy, writer.Length);
        return copy;
    }

    private void WriteWelcome(Session s)
    {
        // Pieces laid but not yet sent go out first.
        if (piecesLaid.Count > 0) { FlushPieces(); }
        // The view is brought up to date before it is written.
        if (viewDirty) { RebuildView(); }
        writer.Reset();
        writer.Byte((byte)Msg.Welcome);
        writer.Byte(s.Id);
        writer.Byte((byte)TickRate);
        writer.UInt(Tick);
        writer.UInt(WorldRev);
        // The world the welcome carries counts as already acknowledged.
        s.AckedRev = WorldRev;
        writer.String(Info.Id);
        Codec.WriteTeams(writer, Teams());
        Codec.WriteDefs(writer, Defs);
        Codec.WriteWorld(writer, World);
        // ConvertAll builds a new list on every welcome.
        Codec.WriteThings(writer, things.ConvertAll(t => t.State));
        WelcomeAnimals(s);
        Codec.WriteFuses(writer, Fuses());
        Codec.WriteState(writer, ref s.State);
        Codec.WriteView(writer, view);
        // The acked view and own numbers are set as they are written, so the next snapshot carries
        // them only if they change.
        s.AckedView = view.Version;
        if (s.OwnDirty) { RebuildOwn(s); }
        Codec.WriteOwn(writer, s.Own);
        s.AckedOwn = s.Own.Version;
        Codec.WriteMood(writer, mood);
        writer.UInt(moodTick);
        WelcomeAimed(s);
        writer.String(Mod.WorldTitle ?? Info.Name ?? "");
        writer.Bool(s.CameThrough.HasValue);
        if (s.CameThrough is { } c)
        {
            writer.Byte((byte)c.Turns);
            writer.Int(c.X);
            writer.Int(c.Y);
            writer.Int(c.Z);
        }
    }

    private List<TeamInfo> Teams()
    {
        var teams = new List<TeamInfo>();
        for (int i = 0; i < Lobby.Teams.Length; i++)
        {
            teams.Add(new TeamInfo
            {
                Id = i < Lobby.TeamIds.Length ? Lobby.TeamIds[i] : "",
                Name = Lobby.Teams[i],
                Colour = i < Lobby.TeamColors.Length ? Lobby.TeamColors[i] : 0x808080,
            });
        }
        return teams;
    }

    private void SendRoster()
    {
        var entries = new List<RosterEntry>();
        foreach (var s in sessions) { entries.Add(EntryOf(s)); }
        writer.Reset();
        writer.Byte((byte)Msg.Roster);
        Codec.WriteRoster(writer, entries);
        // Only to those already brought in: one still arriving has the list by the welcome.
        foreach (var player in sessions)
        {
            if (player.Welcomed) { player.Peer.Send(writer.Buffer, 0, writer.Length, 0, LiteNetLib.DeliveryMethod.ReliableOrdered); }
        }
        RosterSent();
    }

    private void SendEvent(Session s, EventKind kind, Text? text)
    {
        if (text is not null) { Heard?.Invoke(s, kind == EventKind.Tell ? "told" : kind == EventKind.Say ? "said" : kind.ToString().ToLowerInvariant(), text); }
        if (!s.Welcomed || s.Peer is null) { return; }
        writer.Reset();
        writer.Byte((byte)Msg.Event);
        writer.Byte((byte)kind);
        if (text is not null) { Codec.WriteText(writer, text); }
        s.Peer.Send(writer.Buffer, 0, writer.Length, 0, LiteNetLib.DeliveryMethod.ReliableOrdered);
    }

    public void Receive(Session s, BitReader r)
    {
        var msg = (Msg)r.Byte();
        // Messages stamped for an earlier welcome of this session are dropped, and so is a header
        // cut short.
        if (r.Byte() != s.Welcomes || r.Overrun) { return; }
        if (msg == Msg.AtlasVisibility)
        {
            // Whether the player's atlas is open.
            byte open = r.Byte();
            // The message is taken only if it is exactly one byte holding 0 or 1, and only from a
            // welcomed player.
            if (!r.Overrun && r.BitsLeft == 0 && open <= 1 && s.Welcomed) { SetAtlasOpen(s, open == 1); }
            return;
        }
        if (msg != Msg.Input) { return; }
        var ackRev = r.UInt();
        var revAck = r.UInt();
        // Acks only move forward and never past what the server has actually issued, so a stale or
        // forged number cannot move them.
        if (revAck > s.AckedRev && revAck <= WorldRev) { s.AckedRev = revAck; }
        var viewAck = r.VarUInt();
        if (viewAck > s.AckedView && viewAck <= view.Version) { s.AckedView = viewAck; }
        var ownAck = r.VarUInt();
        if (ownAck > s.AckedOwn && ownAck <= s.Own.Version) { s.AckedOwn = ownAck; }
        // The inputs come numbered on from the first of them.
        var first = r.UInt();
        // The count takes 3 bits, so it is 0 to 7, but at most 4 inputs are read.
        var count = (int)r.Read(3);
        for (int i = 0; i < count && i < 4; i++)
        {
            var input = Codec.ReadInput(r, ackRev);
            if (r.Overrun) { return; }
            uint seq = first + (uint)i;
            // There is room for two seconds of input at most.
            if (seq <= s.LastSeq || s.Queue.Count >= 2 * TickRate || s.Queue.ContainsKey(seq)) { continue; }   // seen already, or not room enough yet
            s.Queue[seq] = input;
        }
    }

    /// <summary>One tick of the match: the rules, the players, the animals and the world move on, and each player
    /// is sent what changed.</summary>
    public void Step()
    {
        Travels();
        // A match that stays may hold its tick back; nothing else moves when it does.
        if (Info.Stays && !WorldStep()) { return; }
        Tick++;
        eventsThisTick = messagesThisTick = filledThisTick = setThisTick = countedThisTick = hitsThisTick = blastsThisTick = trailThisTick = 0;
        ZonesAt();
        PlatformsAt();
        if (Phase == MatchPhase.Gathering) { Gather(); }
        else if (Phase == MatchPhase.Over) { Ending(); }
        // ToArray makes a copy, so Place and Advance can change the session list without breaking
        // the loop.
        foreach (var s in sessions.ToArray())
        {
            if (s.SpawnPending && Tick >= s.SpawnAt)
            {
                s.SpawnPending = false;
                Place(s, in s.SpawnTo);
                s.State.Out = false;
            }
        }
        Numbers();
        foreach (var s in sessions.ToArray()) { Advance(s); }
        // Where each player was at this tick, kept for looking back on hits.
        foreach (var s in sessions)
        {
            var motion = s.State.Motion;
            // A ring of 64 ticks: tick 130 goes into slot 2, overwriting tick 66.
            s.Trail[(int)(Tick % 64)] = new Session.Spot { Tick = Tick, X = motion.X, Y = motion.Y, Z = motion.Z, Out = s.State.Out, Kept = true };
        }
        World.Platforms?.At(Tick);
        FlyArrows();
        if (World.Platforms is not null) { World.Platforms.Seen = 0; }
        Bombs();
        StepAnimals();
        if (aimedEffects.Count > 0) { Breaths(); }
        // Dropping happens on even seconds, making on each whole second, and pruning half a cycle
        // after dropping, so the three do not fall on the same tick together.
        if (World.Lazy && Tick % (2 * TickRate) == 0) { DropFar(); }
        if (World.Lazy && Tick % TickRate == 0) { MakeNear(); }
        if (World.Lazy && Tick % (2 * TickRate) == TickRate) { WildFar(); }
        // WildHerds runs after MakeNear in the same tick, so newly queued pieces are filled at
        // once.
        if (herdsWaiting.Count > 0) { WildHerds(); }
        if (siteRules is not null) { Sites(); }
        if (anySignals || comingBack.Count > 0) { ComeBack(); }
        if (Phase == MatchPhase.Playing) { Zones(); }
        if (Phase == MatchPhase.Playing) { Passages(); }
        if (Phase == MatchPhase.Playing) { Lands(); }
        if (Phase == MatchPhase.Playing) { Touching(); }
        if (Phase == MatchPhase.Playing && Mod.Meets) { Meetings(); }
        if (World.AnyLiquid) { Waters(); }
        Steps();
        if (Phase == MatchPhase.Playing)
        {
            Generate();
            TakeThings();
        }
        KeepThings();
        MenusInReach();
        Making();
        if (chests.Count > 0 || chestsDue.Count > 0) { ChestsStep(); }
        if (AnyPacks) { PacksStep(); }
        if (Defs.Atlas is not null) { AtlasStep(); }
        ToolsStep();
        if (Phase == MatchPhase.Playing && HasHealth) { HealthTick(); }
        RunTimers();
        if (clockEnds != 0 && !clockFired && Tick >= clockEnds && Phase == MatchPhase.Playing)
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
        if (anySignals && signalsChanged.Count > 0) { HearSignals(); }
        if (collapse) { Collapse(); }
        if (settle) { Settle(); }
        KeepMarkers();
        if (viewDirty) { RebuildView(); }
        foreach (var s in sessions)
        {
            if (s.OwnDirty) { RebuildOwn(s); }
        }
        SendLooks();

        // The blocks changed this tick, a message at a time, to those who have not acknowledged them yet.
        for (int at = 0; at < ops.Count; at += OpsAMessage)
        {
            int n = Math.Min(OpsAMessage, ops.Count - at);
            // The ops of this tick are the last ops.Count revisions; for example, with WorldRev
            // 100 and 5 ops, the first has revision 96.
            uint firstRev = WorldRev - (uint)ops.Count + 1 + (uint)at;
            writer.Reset();
            writer.Byte((byte)Msg.Ops);
            writer.UInt(firstRev);
            writer.VarUInt((uint)n);
            for (int o = 0; o < n; o++)
            {
                var op = ops[at + o];
                Codec.WriteOp(writer, ref op);
            }
            foreach (var s in sessions)
            {
                // Only players who are welcomed and have not yet acked the last op in this batch
                // receive it.
                if (s.Welcomed && s.AckedRev < (uint)((int)firstRev + n - 1)) { s.Peer.Send(writer.Buffer, 0, writer.Length, 0, LiteNetLib.DeliveryMethod.ReliableOrdered); }
            }
        }
        // The ops are cleared after the send; only recent keeps them for repeats.
        ops.Clear();

        // Each player's snapshot: their own state, the changes they may have missed, and what they can see.
        foreach (var s in sessions)
        {
            if (!s.Welcomed) { continue; }
            writer.Reset();
            writer.Byte((byte)Msg.Snapshot);
            writer.UInt(Tick);
            writer.UInt(s.LastSeq);
            writer.UInt(WorldRev);
            Codec.WriteState(writer, ref s.State);
            Codec.WriteHealth(writer, HasHealth, s.Health, s.MostHealth);
            writer.Byte((byte)s.Landed);
            writer.Bool(s.SpawnPending);
            if (s.SpawnPending) { writer.UInt(s.SpawnAt); }
            WriteBlowTaken(s);
            int behind = (int)(WorldRev - s.AckedRev);
            // Only when all the missed ops are still in recent are they repeated, up to
            // RepeatedAtMost; otherwise the player relies on the reliable ops messages.
            int repeat = behind <= recent.Count ? Math.Min(behind, RepeatedAtMost) : 0;
            repeat = WithoutPieces(recent.Count - behind, repeat);
            writer.Byte((byte)repeat);
            if (repeat > 0)
            {
                writer.UInt(s.AckedRev + 1);
                int from = recent.Count - behind;
                for (int i = 0; i < repeat; i++)
                {
                    var op = recent[from + i];
                    Codec.WriteOp(writer, ref op);
                }
            }
            bool viewNew = s.AckedView < view.Version;
            writer.Bool(viewNew);
            if (viewNew) { Codec.WriteView(writer, view); }
            bool ownNew = s.AckedOwn < s.Own.Version;
            writer.Bool(ownNew);
            if (ownNew) { Codec.WriteOwn(writer, s.Own); }
            // At most the last 48 arrow news items are written, so the count fits in a byte.
            int skip = Math.Max(0, arrowNews.Count - 48);
            writer.Byte((byte)(arrowNews.Count - skip));
            for (int i = skip; i < arrowNews.Count; i++)
            {
                var news = arrowNews[i];
                Codec.WriteArrow(writer, ref news.Item1, Tick);
            }
            // A first pass counts the players this one sees, so the count can be written before
            // the entries; both passes have to use the same test.
            int seen = 0;
            foreach (var other in sessions)
            {
                if (other != s && !other.State.Out && Sees(s, other)) { seen++; }
            }
            writer.Byte((byte)seen);
            foreach (var other in sessions)
            {
                if (other != s && !other.State.Out && Sees(s, other)) { WriteOther(other); }
            }
            WriteAnimals(s);
            WriteDigs(s);
            if (OrderSnapshotsWithWelcome)
            {
                s.Peer.Send(writer.Buffer, 0, writer.Length, 1, LiteNetLib.DeliveryMethod.ReliableOrdered);
            }
            else
            {
                s.Peer.Send(writer.Buffer, 0, writer.Length, 0, LiteNetLib.DeliveryMethod.Unreliable);
            }
        }
        // News items are kept until their tick passes, so each one goes out in the snapshots up to
        // that tick.
        arrowNews.RemoveAll(n => n.Item2 <= Tick);
    }

    /// <summary>Before the match: begin it once enough players are in and either the lobby is full or they have
    /// waited long enough.</summary>
    private void Gather()
    {
        if (ByHand) { return; }
        int ready = 0;
        foreach (var s in sessions)
        {
            // Sessions without a peer count as ready, along with welcomed players.
            if (s.Welcomed || s.Peer is null) { ready++; }
        }
        if (ready >= MinPlayers)
        {
            // The waiting time starts when the minimum is first reached and is reset when the
            // count falls back below it.
            if (minReachedAt == 0)
            {
                minReachedAt = Tick;
                viewDirty = true;
            }
            if (ready >= Lobby.MaxPlayers || Tick - minReachedAt >= (uint)(GatherWait * TickRate))
            {
                Begin();
                return;
            }
        }
        else if (minReachedAt != 0)
        {
            minReachedAt = 0;
            viewDirty = true;
        }
    }

    private void Begin()
    {
        Phase = MatchPhase.Playing;
        minReachedAt = 0;
        viewDirty = true;
        SetRules(declaredBuilding, true);
        log.Info($"[{Id}] the match begins with {sessions.Count} players");
        Raise("start", () => Mod.Start(this));
        Dispatch();
    }

    /// <summary>After the match: tell everyone it is over, then close a little later, or at once when nobody is
    /// left.</summary>
    private void Ending()
    {
        if (!overSent && Tick >= overUntil)
        {
            overSent = true;
            // After the Over event is sent, the match closes two seconds later, or sooner if
            // everyone has left.
            closeAt = Tick + (uint)(2 * TickRate);
            foreach (var s in sessions) { SendEvent(s, EventKind.Over, null); }
            log.Info($"[{Id}] the match is over: everyone is sent back");
            return;
        }
        if (overSent && (Tick >= closeAt || sessions.Count == 0)) { closedOwn = true; }
    }
}
