using System;
using System.Collections.Generic;
using System.Text;
using Vellevan.Api;
using Vellevan.Core;
using Vellevan.Net;

namespace Vellevan.Server
{
    /// <summary>
    /// One match: its map, its players, and the loop that advances them.
    /// </summary>
    public sealed partial class Room : IMatch, IAtlasMatch, IBreathMatch, IChestMatch, IEquipMatch, IHoldingMatch,
        IScreensMatch, IShootingMatch, ISiteMatch, IToolsMatch, IWordsMatch
    {
        GameMap IMatch.Map => Map;
        Definitions IMatch.Defs => Defs;
        LobbySpec IMatch.Lobby => Lobby;
        Options IMatch.Options => Options;
        IReadOnlyList<IMatchPlayer> IMatch.Players => sessions;
        int IMatch.TickRate => TickRate;

        /// <summary>The map's world: everything on the floor and in the air.</summary>
        public World World => Map.World;

        /// <summary>Whether the recipe gives the players health at all.</summary>
        public bool HasHealth => Defs.World.Health > 0;
        public int ArrowsFlying => arrows.Count;

        public uint Tick { get; private set; }
        public uint WorldRev { get; private set; }
        public IReadOnlyList<Session> Sessions => sessions;
        public MatchPhase Phase { get; private set; } = MatchPhase.Lobby;

        /// <summary>Which round this is.</summary>
        public int Round { get; private set; }

        /// <summary>Closed once this match, or the main room it belongs to, is closed.</summary>
        public bool Closed => closedOwn || MainRoom?.Closed == true;

        public MatchView View => view;

        /// <summary>Why another player cannot join, or null when they can.</summary>
        public string Full() => Phase == MatchPhase.Over ? "the match is over"
            : sessions.Count >= Lobby.MaxPlayers ? $"the match is full ({Lobby.MaxPlayers} players)" : null;

        /// <summary>
        /// Queues a call to the mod, to be run by <see cref="Dispatch"/>; nothing is queued once the
        /// match is over, while it is built by hand or while it is being restored.
        /// </summary>
        void Raise(string what, Action call)
        {
            if (Phase == MatchPhase.Over || ByHand || restoring) return;
            pending.Enqueue((what, call));
        }

        /// <summary>
        /// Runs what is queued until the queue is empty, and never inside another dispatch: a
        /// handler that raises an event has it run after itself by the loop already running.
        ///
        /// <para>
        /// And bounded: once more events than one sane match could make have been run in one tick
        /// (<see cref="eventsThisTick"/>), the rest of them are dropped and that is logged once, so
        /// that a handler which starts itself again costs a bounded amount of one tick.
        /// </para>
        /// </summary>
        void Dispatch()
        {
            const int MaxEventsPerTick = 256;
            if (dispatching) return;
            dispatching = true;
            try
            {
                while (pending.Count > 0)
                {
                    // What one call does can end the match; the rest of the queue has nobody to tell.
                    if (Phase == MatchPhase.Over) { pending.Clear(); return; }
                    if (++eventsThisTick > MaxEventsPerTick)
                    {
                        if (!warnedEvents) log.Warn($"[{Id}] {Info.Id}: more than {MaxEventsPerTick} events in one tick; the rest of this tick's are dropped (does an event start itself again?)");
                        warnedEvents = true;
                        pending.Clear();
                        return;
                    }
                    var (what, call) = pending.Dequeue();
                    Tell(what, call);
                }
            }
            finally { dispatching = false; }
        }

        /// <summary>
        /// Runs one queued call. A handler that throws is a modder's bug, not one that ends the
        /// match, so it is logged and nothing else happens.
        /// </summary>
        void Tell(string what, Action call)
        {
            // Only the exception message is logged. The stack trace is not kept.
            try { call(); }
            catch (Exception e) { log.Warn($"[{Id}] {Info.Id}: {what} failed: {e.Message}"); }
        }

        public Session Join(LiteNetLib.NetPeer peer, string name) => Join(peer, name, team: FewestTeam());

        /// <summary>A player joins the match on the given team.</summary>
        public Session Join(LiteNetLib.NetPeer peer, string name, int team, string account = null)
        {
            // Lowest free id, so a player who left returns to theirs and each room uses small
            // numbers. An id is only ever one byte on the wire.
            byte id = 0;
            while (sessions.Exists(s => s.Id == id)) id++;
            var session = new Session
            {
                Peer = peer,
                Room = this,
                Id = id,
                Name = string.IsNullOrWhiteSpace(name) ? $"Player {id + 1}" : name.Trim(),
                Team = team,
                Account = account,
            };
            session.State.Team = team;
            // The look builders arrive in is theirs; everyone else starts with the hotbar the
            // recipe lays out.
            session.State.Hotbar = ByHand ? BuildersHotbar()
                : Defs.Items.Count > 0 || Defs.Recipes.Count > 0 ? Hotbar.EmptyWith(Defs.World.Backpack) : null;
            session.Counters = new int[Defs.Counters.Count];
            session.Stats = StartStats();
            session.MostHealth = Math.Max(0, Defs.World.Health);
            // Someone joining a match that is already over stays where they are.
            if (Phase == MatchPhase.Over) session.State.FrozenUntil = uint.MaxValue;
            Respawn(session);
            // One who was here and left comes back to themselves, if the world has them saved.
            (string Name, SavePlayer share) back = Returning(session) || MainRoom != null ? (null, default(SavePlayer))
                : ReturningToWorld(session);
            ApplyStats(session, true);
            FirstCharacter(session);
            HearAttributes(session);
            // Health is filled only when a MostHealth attribute exists. Place has already set
            // health to MostHealth at the time of Respawn.
            if (Defs.Attributes.MostHealth != null && HasHealth)
                session.Health = session.MostHealth;
            sessions.Add(session);
            StartPicking(session);
            viewDirty = true;
            log.Info($"[{Id}] {session.Name} joined{(session.Team >= 0 ? " " + Lobby.Teams[session.Team] : "")} ({sessions.Count} of {Lobby.MaxPlayers})");
            Raise("join", () => Mod.Joined(this, session));
            Dispatch();
            // The returning path hands back whatever BackInTheirWorld returns, so the caller must
            // use the returned session.
            if (back.Name != null) return BackInTheirWorld(session, back.Name, back.share);
            ArrivedInWorld(session);
            return session;
        }

        /// <summary>A player leaves the match: what was theirs is let go, and the mod is told.</summary>
        public void Leave(Session session)
        {
            // Leave can be called twice for one connection. The check makes the second call do
            // nothing.
            if (!sessions.Contains(session)) return; // a second close of the same connection does nothing
            SetAtlasOpen(session, false); // a window that outlives them is opened for no one
            LetGo(session);
            // The session is removed before the mod is told, so Mod.Left sees a player list
            // without them.
            sessions.Remove(session);
            ForgetByAnimals(session);
            ForgetMeetings(session);
            ForgetWords(session);
            viewDirty = true;
            log.Info($"[{Id}] {session.Name} left ({sessions.Count} of {Lobby.MaxPlayers})");
            Raise("leave", () => Mod.Left(this, session));
            Dispatch();
            LeftWorld(session);
            SendRoster();
            PicksChanged();
        }

        public int InTeam(int team)
        {
            int n = 0;
            foreach (var s in sessions) if (s.Team == team) n++;
            return n;
        }

        int FewestTeam()
        {
            int teams = Lobby.Teams.Length, best = -1, n = int.MaxValue;
            // On a tie the lowest team wins. With no teams this returns -1, which is a player with
            // no team.
            for (int t = 0; t < teams; t++) { int have = InTeam(t); if (have < n) { n = have; best = t; } }
            return best;
        }

        /// <summary>Used at join and on respawn; put someone where they belong.</summary>
        void Respawn(Session s)
        {
            // Your team's own spawns when it has any, otherwise any spawn of the map. Which one
            // follows from your id, so players are spread evenly around them.
            int mine = 0;
            if (s.Team >= 0) foreach (var sp in Map.Spawns) if (sp.Team == s.Team) mine++;
            // This falls back to any spawn, so Map.Spawns must not be empty or the modulo divides
            // by zero.
            var spawn = Map.Spawns[s.Id % Map.Spawns.Count];
            if (mine > 0)
            {
                int nth = s.Id % mine;
                // This counts down to the nth spawn of the player's team, where nth is Id modulo
                // that team's spawn count.
                foreach (var sp in Map.Spawns) if (sp.Team == s.Team) { if (nth-- == 0) { spawn = sp; break; } }
            }
            Place(s, spawn);
        }

        /// <summary>Puts a player at a spawn, keeping what they carry and what boosts them.</summary>
        public void Place(Session s, in Spawn spawn)
        {
            var old = s.State;
            // A fresh state resets motion and everything per-life. Any new per-player field that
            // must survive a respawn has to be copied here as well.
            s.State = new PlayerState
            {
                Motion = new MotionState
                {
                    X = spawn.X, Y = spawn.Y, Z = spawn.Z,
                },
                Yaw = spawn.Yaw,
                Team = old.Team,
                Hotbar = old.Hotbar,
                FrozenUntil = old.FrozenUntil,
                SpeedBoost = old.SpeedBoost,
                JumpBoost = old.JumpBoost,
                Worn = old.Worn,
                DigBoost = old.DigBoost,
                ReachBoost = old.ReachBoost,
                Cooldowns = old.Cooldowns,
                OffHand = old.OffHand,
                Equipped = old.Equipped,
                AttackSpeed = old.AttackSpeed,
                Fist = old.Fist,
                RunBoost = old.RunBoost,
                SneakBoost = old.SneakBoost,
                GravityBoost = old.GravityBoost,
                PushBoost = old.PushBoost,
                GroundBoost = old.GroundBoost,
                NumbersAtSeq = old.NumbersAtSeq,
                NextSpeedBoost = old.NextSpeedBoost,
                NextRunBoost = old.NextRunBoost,
                NextSneakBoost = old.NextSneakBoost,
                NextJumpBoost = old.NextJumpBoost,
                NextGravityBoost = old.NextGravityBoost,
                NextPushBoost = old.NextPushBoost,
                NextGroundBoost = old.NextGroundBoost,
                DigVersion = old.DigVersion,
                NextDigVersion = old.NextDigVersion,
                DigAtSeq = old.DigAtSeq,
            };
            // A player counts as grounded only when the spawn Y is a whole cell (low 16 bits zero)
            // and ground lies below.
            s.State.Motion.Grounded = (spawn.Y & 0xffffL) == 0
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

        /// <summary>
        /// Queues a piece to be asked, once, which herds the terrain grows there. Land creatures and
        /// water creatures have their own marks, so a piece is done for each separately.
        /// </summary>
        void HerdsOf(int pcx, int pcz) => herdsWaiting.Enqueue((pcx, pcz));

        /// <summary>Grows the herds of every piece that is waiting, all at once.</summary>
        void WildHerds()
        {
            var terrain = World.Recipe?.Terrain;
            ushort liquidKind = default;
            while (herdsWaiting.Count > 0)
            {
                var (pcx, pcz) = herdsWaiting.Dequeue();
                if (terrain is null) continue;
                // The piece key packs pcx into the high 32 bits and pcz, taken as unsigned, into
                // the low 32. For example, pieces (1, -1) and (1, 4294967295) would clash, but a
                // negative pcz keeps its own low word and does not sign-extend over pcx.
                var key = (long)pcx << 32 | (uint)pcz;
                // Both sets are added to before the rules run, so each of land and water is grown
                // at most once per piece until WildFar removes the mark.
                bool land = herdsDone.Add(key), wet = herdsDoneWater.Add(key);
                if (!land && !wet) continue;
                uint seed = terrain.Height.Seed;
                for (int k = 0; k < terrain.Herds.Count; k++)
                {
                    var rule = terrain.Herds[k];
                    // A rule is skipped when its own medium, water or land, is already done for
                    // this piece. A rule whose Kind is out of range counts as a land rule here,
                    // and is then dropped below when def is null.
                    if ((rule.Kind >= 0 && rule.Kind < Defs.Animals.Count && Defs.Animals[rule.Kind].Water) ? !wet : !land) continue;
                    // The salts 1000 + k for the roll and 2000 + k*64 + i for each animal keep the
                    // hashes apart. The per-animal salts stay distinct only while rule.Count is 64
                    // or less.
                    uint roll = Terrain.GrowHash(seed, pcx, pcz, 1000 + k);
                    if (rule.OneIn <= 0 || roll % (uint)rule.OneIn != 0) continue;
                    // This is the centre cell of a 16-cell piece. For example, piece 2 gives cell
                    // 40.
                    int x = pcx * 16 + 8, z = pcz * 16 + 8;
                    if (rule.Where is not null && !terrain.Keeps(rule.Where, x, z, roll)) continue;
                    if (terrain.Regions is not null && rule.Region != terrain.GrowsOwner(terrain.GroundRegion(x, z))) continue;
                    var (topY, block) = terrain.TopAt(x, z, false);
                    int water = terrain.LiquidAt(x, z, ref liquidKind);
                    var def = rule.Kind >= 0 && rule.Kind < Defs.Animals.Count ? Defs.Animals[rule.Kind] : null;
                    // A flooded place grows what lives in the water, not what stands on dry ground.
                    bool wading = water > 0 && topY < water * 16;
                    if (def is null || topY <= 0) continue;
                    if (rule.On != 0 && block != rule.On) continue;
                    if ((wading ? !def.Water && !def.FliesAlways && !(WadeAsBefore ? def.Swims : def.Wades) : def.Water)) continue;
                    for (int i = 0; i < rule.Count; i++)
                    {
                        uint h = Terrain.GrowHash(seed, pcx, pcz, 2000 + k * 64 + i);
                        // The offset is spread from -3 to +3 cells around the piece centre, using
                        // different bits of the same hash for x and z.
                        int tx = x + (int)(h % 7) - 3, tz = z + (int)((h >> 8) % 7) - 3;
                        // Standing on whatever is highest in the cell it lands on; one that does
                        // not fly stands no higher than the terrain's own ground there, and not at
                        // all where something solid covers that ground.
                        int y = World.SizeY - 1;
                        while (y > 0 && !World.Solid(tx, y, tz)) y--;
                        if (!def.FliesAlways)
                        {
                            var (height, _) = terrain.TopAt(tx, tz, false);
                            // The terrain height is in sixteenths of a cell, so dividing by 16
                            // gives cells, rounded up. For example, a height of 160 gives
                            // floor 9. The result is clamped so that floor + 1 stays inside the
                            // world.
                            int floor = Math.Max(0, Math.Min(World.SizeY - 2, (height + 15) / 16 - 1));
                            while (floor > 0 && !World.Solid(tx, floor, tz)) floor--;
                            // Something solid sits right above the terrain's ground, so the ground
                            // is covered and nothing is placed in this cell.
                            if (floor < y && World.Solid(tx, floor + 1, tz)) continue;
                            y = Math.Min(y, floor);
                        }
                        long y2 = Fix.Of(y + 1);
                        // On dry ground, an animal that does not wade is not put where the water
                        // would cover its feet.
                        if (!wading && !WadeAsBefore && !def.FliesAlways && !def.Wades)
                        {
                            int liquid = terrain.LiquidAt(tx, tz, ref liquidKind);
                            if (liquid > 0 && Fix.Of(liquid) > y2) continue;
                        }
                        if (wading)
                        {
                            int depth = terrain.LiquidAt(tx, tz, ref liquidKind);
                            if (depth <= 0 || Fix.Of(depth) <= y2) continue;
                            if (def.Water)
                            {
                                // One that swims is lifted off the bed, as far as the water
                                // above it leaves room for.
                                long pull = Fix.Of(depth) - y2 - def.Height - Fix.From(0.3);
                                if (pull < 0) continue;
                                y2 += Math.Min(pull, def.FlyHeight);
                            }
                            else if (def.FliesAlways)
                            {
                                // 65536 is one cell in this fixed-point format, so a flier hovers
                                // one cell above the surface.
                                y2 = Fix.Of(depth) + 65536;
                            }
                            else if (def.Swims)
                            {
                                // One that swims but is not a water creature floats half under.
                                y2 = Fix.Of(depth) - def.Height / 2;
                            }
                            else if (Fix.Of(depth) - y2 > 65536) continue;
                        }
                        try
                        {
                            // Through the model, so the family's own spawner decides what gets
                            // made rather than the row being filled in here.
                            if (PutAnimal(rule.Kind, Fix.MiddleOf(tx), y2, Fix.MiddleOf(tz),
                                (ushort)(h >> 16 & 0xfff)) is not Animal wild) continue;
                            wild.Wild = true;
                            wildPut++;
                            wild.WildPiece = (long)pcx << 32 | (uint)pcz;
                            wild.HomeX = Fix.MiddleOf(x);
                            wild.HomeZ = Fix.MiddleOf(z);
                            wild.HomeRadius = Fix.From(def.Water ? 12 : def.FliesAlways ? 48 : 22);
                        }
                        catch (Exception) { } // the map named one the game doesn't have
                    }
                }
            }
        }

        /// <summary>
        /// Logs now and then how many animals there are and how many stand in water, and takes back
        /// the wild animals that no player is near any more.
        /// </summary>
        void WildFar()
        {
            if (sessions.Count == 0) return;

            // Once every ten seconds of game time, and only when the count has moved by more than a few.
            if (Tick % (uint)(10 * TickRate) == TickRate && Math.Abs(animals.Count - wildCounted) > 8)
            {
                wildCounted = animals.Count;
                var kinds = new Dictionary<string, int>();
                foreach (var a in animals) kinds[a.Def.Name] = kinds.TryGetValue(a.Def.Name, out int n) ? n + 1 : 1;
                var shown = new List<string>(kinds.Keys);
                shown.Sort((x, y) => kinds[y] == kinds[x] ? string.CompareOrdinal(x, y) : kinds[y].CompareTo(kinds[x]));
                var parts = new StringBuilder();
                foreach (var k in shown) parts.Append(' ').Append(k).Append(' ').Append(kinds[k]);
                log.Info($"[{Id}] animals {animals.Count} of {kinds.Count} kinds (wild ones put {wildPut}, gone again {wildWent}):{parts}");
            }

            // Where there is water, walking animals that stand in it are counted on the same
            // schedule, and logged when that number changes.
            if (World.AnyLiquid && Tick % (uint)(10 * TickRate) == TickRate)
            {
                int walkers = 0, wet = 0, wading = 0;
                Dictionary<string, int> in_ = null;
                foreach (var a in animals)
                {
                    if (a.Gone || a.Flying || a.Carrier is not null || a.Def.Water || a.Def.FliesAlways) continue;
                    walkers++;
                    if (!WetCell(Fix.Cell(a.Motion.X), Fix.Cell(a.Motion.Y), Fix.Cell(a.Motion.Z))) continue;
                    if (a.Def.Wades) { wading++; continue; }
                    wet++;
                    in_ ??= new Dictionary<string, int>();
                    in_[a.Def.Name] = in_.TryGetValue(a.Def.Name, out int s) ? s + 1 : 1;
                }
                if (wet != wetCounted || wading != wadingCounted)
                {
                    wetCounted = wet; wadingCounted = wading;
                    var kinds = new StringBuilder();
                    if (in_ is not null)
                        foreach (var k in in_)
                            kinds.Append(' ').Append(k.Key).Append(' ').Append(k.Value);
                    log.Info($"[{Id}] of {walkers} animals that walk, {wet} stand in water{(wet > 0 ? ":" + kinds : "")}; of those said to wade, {wading}");
                }
            }

            // The loop runs backwards because RemoveAnimal takes entries out of the animals list
            // while it is being walked.
            for (int i = animals.Count - 1; i >= 0; i--)
            {
                var a = animals[i];
                // Animals that are carried, ridden or Told are never taken back, even when no one
                // is near.
                if (!a.Wild || a.Gone || a.Carrier is not null || a.Ridden || a.Told) continue;
                // Water creatures use WildGoneWater, and all others use WildGone.
                int far = a.Def.Water ? WildGoneWater : WildGone;
                if (Nearest(Fix.Cell(a.Motion.X), Fix.Cell(a.Motion.Z)) <= far) continue;
                int cx = (int)(a.WildPiece >> 32), cz = (int)a.WildPiece;
                // When its home piece is far from everyone too, the piece may grow its herd again.
                if (Nearest(cx * 16 + 8, cz * 16 + 8) > far)
                    (a.Def.Water ? herdsDoneWater : herdsDone).Remove(a.WildPiece);
                RemoveAnimal(a);
                wildWent++;
            }
        }

        /// <summary>How many cells away the nearest player is, by the larger of the two horizontal distances.</summary>
        int Nearest(int x, int z)
        {
            int best = int.MaxValue;
            foreach (var s in sessions)
            {
                int d = Math.Max(Math.Abs(Fix.Cell(s.State.Motion.X) - x), Math.Abs(Fix.Cell(s.State.Motion.Z) - z));
                if (d < best) best = d;
            }
            return best;
        }

        /// <summary>
        /// Has the world made four pieces each way around every player, so walking on does not
        /// begin with falling while the next place is made. And queues every such piece whose
        /// herds have not been grown yet.
        /// </summary>
        void MakeNear()
        {
            const int Up = 4;
            foreach (var s in sessions)
            {
                // >> 4 turns a cell into its 16-cell piece. This floors negative cells too, so
                // cell -1 is piece -1.
                int px = Fix.Cell(s.State.Motion.X) >> 4, pz = Fix.Cell(s.State.Motion.Z) >> 4;
                bool herds = World.Recipe?.Terrain is { Herds.Count: > 0 };
                for (int dz = -Up; dz <= Up; dz++)
                for (int dx = -Up; dx <= Up; dx++)
                {
                    int cx = px + dx, cz = pz + dz;
                    // Columns are made even outside the world bounds; only herd queueing is
                    // limited to pieces inside the map.
                    World.MakeColumn(cx, cz);
                    if (!herds || cx < 0 || cz < 0 || cx >= World.SizeX >> 4 || cz >= World.SizeZ >> 4) continue;
                    // A piece is queued again each call while either mark is missing. WildHerds
                    // skips it cheaply once both marks are set.
                    if (!herdsDone.Contains((long)cx << 32 | (uint)cz)
                        || !herdsDoneWater.Contains((long)cx << 32 | (uint)cz)) herdsWaiting.Enqueue((cx, cz));
                }
            }
        }

        /// <summary>
        /// Lets the columns that nothing is near go, measured from every player, every animal and every
        /// spawn. An animal counts where it is standing, not where it was put.
        /// </summary>
        void DropFar()
        {
            var near = new List<(int, int)>(sessions.Count + 8);
            foreach (var s in sessions) near.Add((Fix.Cell(s.State.Motion.X), Fix.Cell(s.State.Motion.Z)));
            foreach (var a in animals) near.Add((Fix.Cell(a.Motion.X), Fix.Cell(a.Motion.Z)));
            foreach (var sp in Map.Spawns) near.Add((Fix.Cell(sp.X), Fix.Cell(sp.Z)));
            // 16 * 16 is the distance passed to DropFar, measured in the same cell units as the
            // points.
            World.DropFar(near, 16 * 16);
        }

        public void Welcome(Session s)
        {
            WriteWelcome(s);
            // Welcomes go on channel 1 and rosters and events on channel 0, so ordering is kept
            // within each kind.
            s.Peer.Send(writer.Buffer, 0, writer.Length, 1, LiteNetLib.DeliveryMethod.ReliableOrdered);
            s.Welcomed = true;
            SendRoster();
            if (s.Picking) SendPick(s);
            if (s.VideoWaiting is not null) { SendVideo(s, s.VideoWaiting); s.VideoWaiting = null; }
            TellLoops(s);
        }

        /// <summary>The same hello as <see cref="Welcome"/>, as bytes for the caller to send.</summary>
        public byte[] WelcomeFor(Session s)
        {
            WriteWelcome(s);
            var hello = new byte[writer.Length];
            Array.Copy(writer.Buffer, hello, writer.Length);
            return hello;
        }

        void WriteWelcome(Session s)
        {
            // Pieces laid since the model last looked are taken in first, so the world a welcome
            // carries has them.
            if (piecesLaid.Count > 0) FlushPieces();
            // Rebuilt right here, so that the welcome carries the view as it is.
            if (viewDirty) RebuildView(); writer.Reset();
            writer.Byte((byte)Msg.Welcome);
            writer.Byte(s.Id);
            writer.Byte((byte)TickRate);
            writer.UInt(Tick);
            writer.UInt(WorldRev);
            // The client gets the world as of this revision, so later changes are sent rather than resent.
            s.AckedRev = WorldRev;
            writer.String(Info.Id);
            Codec.WriteTeams(writer, Teams());
            Codec.WriteDefs(writer, Defs);
            Codec.WriteWorld(writer, World);
            Codec.WriteThings(writer, things.ConvertAll(t => t.State));
            WelcomeAnimals(s);
            Codec.WriteFuses(writer, Fuses());
            Codec.WriteState(writer, in s.State);
            Codec.WriteView(writer, view);
            s.AckedView = view.Version;
            // The player's own view is rebuilt first when it is out of date, so the welcome carries it as it is.
            if (s.OwnDirty) RebuildOwn(s);
            Codec.WriteOwn(writer, s.Own);
            s.AckedOwn = s.Own.Version;
            Codec.WriteMood(writer, mood);
            writer.UInt(moodTick);
            WelcomeAimed(s);
            // The match's title, so the client can name it before the first frame of it.
            writer.String(Mod.WorldTitle ?? Info.Name ?? "");
            // Whether the player came through a crossing, and if so which way it turns and where it is.
            writer.Bool(s.CameThrough.HasValue);
            if (s.CameThrough is Crossing k)
            {
                writer.Byte((byte)k.Turns);
                writer.Int(k.X);
                writer.Int(k.Y);
                writer.Int(k.Z);
            }
        }

        List<TeamInfo> Teams()
        {
            var teams = new List<TeamInfo>();
            for (int i = 0; i < Lobby.Teams.Length; i++)
                teams.Add(new TeamInfo { Id = i < Lobby.TeamIds.Length ? Lobby.TeamIds[i] : "", Name = Lobby.Teams[i], Colour = i < Lobby.TeamColors.Length ? Lobby.TeamColors[i] : 0x808080 });
            return teams;
        }

        void SendRoster()
        {
            var entries = new List<RosterEntry>();
            foreach (var s in sessions) entries.Add(EntryOf(s));
            writer.Reset();
            writer.Byte((byte)Msg.Roster);
            Codec.WriteRoster(writer, entries);
            foreach (var s in sessions)
                if (s.Welcomed) s.Peer.Send(writer.Buffer, 0, writer.Length, 0, LiteNetLib.DeliveryMethod.ReliableOrdered);
            RosterSent();
        }

        void SendEvent(Session s, EventKind kind, Text text)
        {
            if (text is not null)
                Heard?.Invoke(s, kind == EventKind.Tell ? "told" : kind == EventKind.Said ? "said" : kind.ToString().ToLowerInvariant(), text);
            if (!s.Welcomed || s.Peer is null) return; // not connected yet: nothing to send
            writer.Reset();
            writer.Byte((byte)Msg.Event);
            writer.Byte((byte)kind);
            if (text is not null) Codec.WriteText(writer, text);
            s.Peer.Send(writer.Buffer, 0, writer.Length, 0, LiteNetLib.DeliveryMethod.ReliableOrdered);
        }

        public void Receive(Session s, BitReader r)
        {
            var type = (Msg)r.Byte();
            // Every message names the welcome it was made against; one made against another
            // welcome than the current one is stale and is ignored.
            byte version = r.Byte();
            // An overrun here means the message was shorter than its type and version bytes.
            // Nothing from it is trusted.
            if (version != s.Welcomes || r.Overrun) return;

            // Whether the player has the atlas open.
            if (type == Msg.AtlasVisibility)
            {
                byte on = r.Byte();
                // flag bytes are 0 or 1; anything else is a bug or a replay and is ignored.
                if (!r.Overrun && r.BitsLeft == 0 && on <= 1 && s.Welcomed)
                    SetAtlasOpen(s, on == 1);
                return;
            }

            if (type != Msg.Input) return;
            uint tick = r.UInt();
            uint seenRev = r.UInt();
            // Acknowledgements only move forward, and never past what the server has actually
            // sent. Without the upper bound, a client could claim a revision it never saw and then
            // miss the changes it still needs.
            if (seenRev > s.AckedRev && seenRev <= WorldRev) s.AckedRev = seenRev;
            uint seenView = r.VarUInt();
            if (seenView > s.AckedView && seenView <= view.Version) s.AckedView = seenView;
            uint seenOwn = r.VarUInt();
            if (seenOwn > s.AckedOwn && seenOwn <= s.Own.Version) s.AckedOwn = seenOwn;
            uint firstSeq = r.UInt();
            // The count field is three bits, so it can read as high as 7, but only the first four
            // inputs are taken. Any inputs after those stay unread, and that is harmless because
            // the rest of the message is never looked at.
            int count = (int)r.Read(3);
            for (int i = 0; i < count && i < 4; i++)
            {
                var input = Codec.ReadInput(r, tick);
                if (r.Overrun) return;
                uint seq = firstSeq + (uint)i;
                // An input is dropped if its sequence has already been run, if it is already
                // queued, or if the queue already holds two seconds of inputs. For example, at 20
                // ticks a second the queue stops at 40 entries. The cap keeps a flood of inputs
                // from growing the queue without bound.
                if (seq <= s.LastSeq || s.Queue.Count >= 2 * TickRate || s.Queue.ContainsKey(seq)) continue;
                s.Queue[seq] = input;
            }
        }
    }
}
