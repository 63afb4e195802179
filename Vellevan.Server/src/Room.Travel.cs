using Vellevan.Api;
using Vellevan.Core;
using Vellevan.Net;
using LiteNetLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Vellevan.Server;

public sealed partial class Room : IMatch, IAtlasMatch, IBreathMatch, IChestMatch,
    IEquipMatch, IHoldingMatch, IScreensMatch, IShootingMatch, ISiteMatch,
    IToolsMatch, IWordsMatch
{
    // The saved image of one of the match's worlds, read off the opened save
    // the first time it is asked for and kept; null when the match keeps no
    // worlds or nothing was opened.
    private SaveImage WorldSave(string name)
    {
        if (!Info.Stays || opened == null) return null;
        if (!worldSaves.TryGetValue(name, out SaveImage saved))
            worldSaves[name] = saved = SaveCodec.WorldImage(opened, name);
        return saved;
    }

    // The world a player's key is kept in: a loaded world room that holds
    // them away, or a saved world image that lists them; null when the match
    // keeps no worlds, the key is empty, or no world holds them.
    private string KeptIn(string key)
    {
        if (!Info.Stays || string.IsNullOrEmpty(key)) return null;
        foreach (string name in levelMod.Worlds)
        {
            if (worldRooms.TryGetValue(name, out Room room))
            {
                if (room.away.ContainsKey(key)) return name;
                continue;
            }
            SaveImage live = WorldSave(name);
            if (live != null && live.Players.Exists(p => p.Key == key)) return name;
        }
        return null;
    }

    // What a returning player left in another world: taken out of that
    // world's room and given back to them here.
    private (string World, SavePlayer What) ReturningToWorld(Session s)
    {
        string world = KeptIn(s.Key);
        if (world == null) return default;
        Room there = WorldRoom(world);
        if (there == null || ReferenceEquals(there, this)
            || !there.away.TryGetValue(s.Key, out SavePlayer kept)) return default;
        there.away.Remove(s.Key);
        GiveBack(s, kept, false);
        return (world, kept);
    }

    // Moves a player to the world they were kept in, where they stood there.
    // Returns the same session when nothing moves them.
    private Session BackInTheirWorld(Session s, string world, SavePlayer kept)
    {
        Room there = WorldRoom(world);
        if (there == null || ReferenceEquals(there, this) || !sessions.Contains(s))
            return s;
        SavePlayer carried = PlayerRecord(s);
        carried.X = kept.X; carried.Y = kept.Y; carried.Z = kept.Z;
        carried.Yaw = kept.Yaw; carried.Pitch = kept.Pitch;
        Depart(s, world);
        Session back = there.Arrive(s.Peer, s.Name, s.Team, s.Account,
            carried, "main", null, null, default, true);
        back.Welcomes = s.Welcomes;
        if (s.Peer != null) s.Peer.Tag = back;
        return back;
    }

    // Asks for a player to be moved to another of the match's worlds; the
    // move is made on the tick (Travels). Returns why it cannot be, or null.
    public string TravelTo(Session s, string world, string spawn = null,
        Spawn? at = null, Crossing? through = null)
    {
        if (s == null || !sessions.Contains(s)) return "the player is not in this world";
        if (world == WorldHere) return "the player is in \"" + world + "\" already";
        bool reachable = world == "main";
        foreach (string other in MatchMain.levelMod.Worlds)
            reachable |= other == world;
        if (!reachable) return "the level has no world \"" + world + "\"";
        // One move at a time: a second ask replaces the first.
        travels.RemoveAll(t => ReferenceEquals(t.Who, s));
        travels.Add(new Travel { Who = s, World = world,
                                 Spawn = spawn, At = at, Through = through });
        return null;
    }

    // Makes the moves asked for since the last tick.
    private void Travels()
    {
        if (travels.Count == 0) return;
        Travel[] asked = travels.ToArray();
        travels.Clear();
        foreach (Travel t in asked)
        {
            Session s = t.Who;
            if (!sessions.Contains(s)) continue;            // they have gone
            Room to = WorldRoom(t.World);
            if (to == null || ReferenceEquals(to, this)) continue;
            Spawn? at = t.At;
            if (!at.HasValue && t.Spawn != null)
            {
                Spawn named = to.Map.Spawns.Find(sp => sp.Name == t.Spawn);
                if (named.Name == t.Spawn) at = named;
            }
            SavePlayer carried = PlayerRecord(s);
            string from = WorldHere;
            MotionState going = s.State.Motion;
            Depart(s, t.World);
            Session came = to.Arrive(s.Peer, s.Name, s.Team, s.Account,
                carried, from, at, t.Through, going);
            came.Welcomes = (byte)(s.Welcomes + 1);
            came.CameThrough = t.Through;
            if (s.Peer != null)
            {
                s.Peer.Tag = came;
                to.Welcome(came);               // this room did not send the welcome
            }
        }
    }

    // A player who crosses one of the map's passages is moved to the world
    // on its other side, at the matching passage there.
    private void Passages()
    {
        List<Vellevan.Core.Passage> passes = Map.Passages;
        if (passes.Count == 0) return;
        foreach (Session s in sessions)
        {
            if (s.State.Out) continue;
            MotionState st = s.State.Motion;
            double bx = Fix.ToFloat(st.X), bz = Fix.ToFloat(st.Z), by = Fix.ToFloat(st.Y);
            foreach (Vellevan.Core.Passage p in passes)
            {
                // Near a passage, the world behind it is loaded ahead of them.
                if (System.Math.Abs(bx - p.At.X) <= 64 && System.Math.Abs(bz - p.At.Z) <= 64
                    && System.Math.Abs(by - p.At.Y) <= 64)
                    WorldRoom(p.To);
                if (!p.Crossed(bx, by, bz)) continue;
                Vellevan.Core.Passage dest = WorldRoom(p.To)?.Map.Passages
                    .Find(e => e.Name == p.Name);
                if (dest == null) break;
                // One move at a time: Travels moves an asked-for player first.
                if (travels.Exists(t => ReferenceEquals(t.Who, s))) break;
                Vellevan.Core.Crossing cross = p.Onto(dest);
                double x = 0, y = 0, z = 0;
                cross.Apply(bx, by, bz, ref x, ref y, ref z);
                Spawn at = new Spawn { X = Fix.PlaceFrom(x), Y = Fix.PlaceFrom(y), Z = Fix.PlaceFrom(z), Yaw = (ushort)cross.Yaw(s.State.Yaw) };
                TravelTo(s, p.To, at: at, through: cross);
                break;
            }
        }
    }

    // Takes a player out of this room's world, telling the mod first.
    private void Depart(Session s, string to)
    {
        SetAtlasOpen(s, false);
        Raise("go", () => Mod.Went(this, s, to));
        Dispatch();                     // and every hook it asks is made now
        sessions.Remove(s);
        ForgetByAnimals(s);
        ForgetMeetings(s);
        ForgetWords(s);
        viewDirty = true;
        log.Info($"[{Id}] {s.Name} went to \"{to}\" ({sessions.Count} of {Lobby.MaxPlayers} here)");
        SendRoster();
        PicksChanged();
    }

    // Puts a player into this room with what they carried, where they are
    // placed and, through a crossing, the speed they came with.
    // <paramref name="keptThere"/> is passed on to GiveBack.
    private Session Arrive(NetPeer peer, string name, int team, string account,
        SavePlayer carried, string from, Spawn? at, Crossing? through,
        MotionState going, bool keptThere = false)
    {
        byte id = 0;
        while (sessions.Exists(x => x.Id == id)) id++;
        Session session = new()
        {
            Peer = peer, Room = this, Id = id, Name = name, Team = team, Account = account,
        };
        session.State.Team = team;
        session.State.Hotbar =
            ByHand ? BuildersHotbar()
            : Defs.Items.Count > 0 || Defs.Recipes.Count > 0
                ? Hotbar.EmptyWith(Defs.World.Backpack) : null;
        session.Counters = new int[Defs.Counters.Count];
        session.Stats = StartStats();
        session.MostHealth = Math.Max(0, Defs.World.Health);
        Respawn(session);
        if (remembers != null) session.Remembered = new Memory(remembers.Player);
        if (at.HasValue) Place(session, at.Value);
        if (carried != null) GiveBack(session, carried, keptThere);
        if (carried != null) session.State.Pitch = carried.Pitch;
        if (through is { } crossing && at.HasValue)
        {
            // Their speed, turned the way the crossing turns them.
            Crossing.Turn(crossing.Turns, going.VX, going.VZ, out double vx, out double vz);
            session.State.Motion.VX = (int)Math.Round(vx);
            session.State.Motion.VY = going.VY;
            session.State.Motion.VZ = (int)Math.Round(vz);
            session.State.Motion.Grounded = going.Grounded;
        }
        ApplyStats(session, true);
        sessions.Add(session);
        viewDirty = true;
        log.Info($"[{Id}] {session.Name} came from \"{from}\" ({sessions.Count} of {Lobby.MaxPlayers} here)");
        Raise("come", () => Mod.Came(this, session, from));
        Dispatch();
        ArrivedInWorld(session);
        SendRoster();
        return session;
    }

    // How many of this level's zones are moving now.
    public int ZonesMoving => movingZones.Count;

    // How long the last tick's zone moves took, in milliseconds.
    public double ZonesMs { get; private set; }

    // Checks the map's zones at the start, holds fine ones within the world
    // and remembers whether each was shown.
    private void CheckZones()
    {
        shownAtStart = new bool[Map.Zones.Count];
        ZoneBox worldInside = ZoneBox.Whole(World);
        for (int i = 0; i < Map.Zones.Count; i++)
        {
            Vellevan.Core.Zone zone = Map.Zones[i];
            if (zone.Show > ZoneShow.Pool ||
                zone.Show == ZoneShow.Pool && (zone.Block == 0 || zone.Block >= Defs.Blocks.Count))
                throw new InvalidOperationException(
                    Info.Id + ": zone '" + zone.Name +
                    "' is drawn as a pool of no kind of block the match has");
            zone.Colour &= 0xFFFFFF;
            if (zone.Fine)
            {
                ZoneBox box = zone.Box.HeldWithin(ref worldInside);
                zone.Place(ref box);
            }
            shownAtStart[i] = zone.Shown;
        }
    }

    private void ZonesAt()
    {
        if (movingZones.Count == 0) return;
        Stopwatch watch = Stopwatch.StartNew();
        for (int n = movingZones.Count - 1; n >= 0; n--)
        {
            Vellevan.Core.Zone zone = movingZones[n];
            if (zone.Move == null) { movingZones.RemoveAt(n); continue; }
            zone.At(Tick);
            // At its end the move is over.
            if (Tick >= zone.Move.End)
            {
                zone.Move = null;
                movingZones.RemoveAt(n);
            }
        }
        ZonesMs = watch.Elapsed.TotalMilliseconds;
    }

    /// <summary>Moves a level's zone to <paramref name="to"/> over
    /// <paramref name="seconds"/> seconds, held within the world. Zero moves
    /// it at once.</summary>
    public void MoveZone(Vellevan.Core.Zone zone, ZoneBox to, double seconds)
    {
        int index = zone == null ? -1 : World.Zones.IndexOf(zone);
        if (index < 0) throw new ArgumentException("no such zone");
        if (double.IsNaN(seconds) || seconds < 0 || seconds > ZoneMove.MostSeconds)
            throw new ArgumentException("a zone moves over 0 to " + ZoneMove.MostSeconds + " seconds, not " + seconds);

        ZoneBox worldInside = ZoneBox.Whole(World);
        to = to.HeldWithin(ref worldInside);
        ZoneBox from = zone.Box;
        double ticks = seconds * TickRate;
        uint spanned = (uint)Math.Round(ticks);
        if (spanned == 0 && zone.Move == null && from == to) return;
        ZoneMove move = new() { From = from, To = to, Start = Tick, End = Tick + spanned };
        if (spanned == 0)
        {
            zone.Place(ref to);
            zone.Move = null;
            movingZones.Remove(zone);
        }
        else
        {
            zone.Move = move;
            if (!movingZones.Contains(zone)) movingZones.Add(zone);
        }
        Record(new BlockOp
        {
            Kind = OpKind.Zone,
            Zone = index,
            ZoneChange = ZoneChange.Move,
            ZoneMove = move,
            By = 255
        });
    }

    /// <summary>Sets whether a level's zone is drawn. Only a zone that has a
    /// look can be shown or hidden.</summary>
    public void ShowZone(Vellevan.Core.Zone zone, bool shown)
    {
        int index = zone == null ? -1 : World.Zones.IndexOf(zone);
        if (index < 0) throw new ArgumentException("no such zone");
        if (zone.Show == ZoneShow.None)
            throw new InvalidOperationException("zone '" + zone.Name + "' has no look to show or hide: give it one " +
                "in the map, show = \"wall\" or show = \"pool\"");
        if (zone.Shown == shown) return;
        zone.Shown = shown;
        Record(new BlockOp
        {
            Kind = OpKind.Zone,
            Zone = index,
            ZoneChange = ZoneChange.Shown,
            Shown = shown,
            By = 255
        });
    }

    /// <summary>Sets the physics inside a zone. Plain physics on a zone that
    /// has none set changes nothing.</summary>
    public void SetZonePhysics(Vellevan.Core.Zone zone, Physics physics)
    {
        int index = zone == null ? -1 : World.Zones.IndexOf(zone);
        if (index < 0) throw new ArgumentException("no such zone");
        if (physics != null && physics.Plain && zone.Physics == null) return;
        if (zone.Physics == null ? physics == null
            : physics != null && zone.Physics.Same(physics)) return;
        zone.Physics = physics?.Copy();
        World.PhysicsChanged();
        Record(new BlockOp
        {
            Kind = OpKind.Zone,
            Zone = index,
            ZoneChange = ZoneChange.Physics,
            Physics = zone.Physics,
            By = 255
        });
    }

    // Whether a zone has been moved, is moving, or is shown differently
    // from the start.
    private bool ZoneChangedSinceStart(int i)
    {
        Vellevan.Core.Zone zone = World.Zones[i];
        return zone.Fine || zone.Move != null ||
            (i < shownAtStart.Length && shownAtStart[i] != zone.Shown);
    }

    private void KeepZone(Vellevan.Core.Zone z, SavedZone saved)
    {
        saved.Moved = z.Fine;
        if (z.Fine) saved.Box = z.Box;
        if (z.Move != null)
        {
            saved.Moving = true;
            saved.To = z.Move.To;
            // What is left of the move in ms, at least one.
            saved.MsLeft = Math.Max(1, (long)(((ulong)z.Move.End - Tick) * 1000UL)
                / Math.Max(1, TickRate));
        }
        saved.Shown = z.Shown;
    }

    private void RestoreZone(Vellevan.Core.Zone zone, SavedZone saved)
    {
        ZoneBox worldInside = ZoneBox.Whole(World);
        if (saved.Moved)
        {
            ZoneBox box = saved.Box.HeldWithin(ref worldInside);
            zone.Place(ref box);
        }
        if (saved.Moving && saved.MsLeft > 0)
        {
            // At least a tick, at most the longest a zone move may last.
            long ticks = Math.Max(1, Math.Min((long)(ZoneMove.MostSeconds * TickRate),
                (saved.MsLeft * TickRate + 500) / 1000));
            zone.Move = new ZoneMove
            {
                From = zone.Box, To = saved.To.HeldWithin(ref worldInside),
                Start = Tick, End = Tick + (uint)ticks,
            };
            if (!movingZones.Contains(zone)) movingZones.Add(zone);
        }
        if (saved.Shown.HasValue && zone.Show != ZoneShow.None)
            zone.Shown = saved.Shown.Value;
    }

    public static int PushSpare = 2;
    public static double LongestPushLead = 0.2;

    private static readonly int Passed = Fix.From(0.3);
    private static readonly int FollowsWithin = Fix.From(2.0);
    private static readonly int RunsFrom = Fix.From(6.0);
    private static readonly int CloseIn = Fix.From(2.0);
    private static readonly int[] WayX = { 1, -1, 0, 0, 1, 1, -1, -1 };
    private static readonly int[] WayZ = { 0, 0, 1, -1, 1, -1, 1, -1 };
    private static readonly bool WadeAsBefore =
        Environment.GetEnvironmentVariable("VELLEVAN_WADE_AS_BEFORE") == "1";
    private static readonly ushort[] EightWays = { 0, 512, 1024, 1536, 2048, 2560, 3072, 3584 };

    private sealed class Timer : IMatchTimer
    {
        public uint At;

        public uint Every;

        public Action Call;

        public bool Cancelled;

        public void Cancel()
        {
            Cancelled = true;
        }
    }

    private sealed class Arrow
    {
        public ushort Id;

        public Session Shooter;

        public ItemDef Bow;

        public Flight Flight;

        public uint Born;

        public int Steps;

        public int ShooterKind = -1;

        public int Strength = 65536;

        public int Power;

        public uint Seq;

        public int Laid;

        public Cell LastLaid = new Cell(int.MinValue, 0, 0);

        public Animal ByAnimal;

        public Animal AimedAt;

        public List<int> Passed;
    }

    private sealed class Thing
    {
        public ThingState State;

        public Generator From;

        public uint TakeableAt;

        public uint GoesAt;

        public ItemState Own;
    }

    private sealed class EntryRule
    {
        public Cost[] Price;
        public bool? Hidden;
    }

    private sealed class SoundChannel
    {
        public readonly SoundKind Kind;

        public string Now;

        public string Next;

        public uint ChangedAt;

        public readonly string Default;

        public bool Set;

        public bool NextSet;

        public SoundChannel(SoundKind kind, string now)
        {
            Kind = kind;
            Now = (Default = now);
        }
    }

    private sealed class LitBomb
    {
        public Cell Cell;

        public ushort Block;

        public uint GoesAt;

        public Session By;

        public int Chain;
    }

    private sealed class Kept
    {
        public bool Ok;

        public bool Wrote;

        public long Seq;

        public long ChangeMark;

        public byte[] Head;

        public byte[] Players;

        public byte[] Animals;

        public Dictionary<long, byte[]> Packed;

        public Dictionary<string, byte[]> Sites;

        public Dictionary<string, byte[]> Chests;

        public byte[] Atlas;

        public byte[] Dig;
    }

    /// <summary>
    /// Steps an arrow's flight tick by tick, with drag and gravity, to find
    /// how long it takes to cover a distance (<see cref="Seconds"/>) and how
    /// far above or below a height it is when it gets there (<see cref="Over"/>).
    /// </summary>
    private readonly struct Flier
    {
        private readonly double speed;

        private readonly double drag;

        private readonly double fall;

        private readonly double fastest;

        private readonly int tickRate;

        private readonly int most;

        public Flier(double speed, int gravity, int tickRate)
        {
            this.speed = speed;
            this.tickRate = tickRate;
            drag = Fix.PerStep(Combat.ArrowDrag, tickRate) / 65536.0;
            fall = gravity / tickRate / 65536.0;
            fastest = (double)Combat.MostFall / 65536.0;
            most = ArrowLife * tickRate;
        }

        public double Seconds(double pitch, double across, double never)
        {
            double farAlready = 0.0;
            double speedNow = speed * Math.Cos(pitch);
            for (int n = 0; n < most && speedNow > 1E-06; n++)
            {
                double far = farAlready + speedNow / (double)tickRate;
                if (far >= across)
                {
                    return ((double)n + (across - farAlready) / (far - farAlready)) / tickRate;
                }
                speedNow *= drag;
                farAlready = far;
            }
            return never;
        }

        public double Over(double pitch, double across, double up, out double reached, out bool rose)
        {
            double farAlready = 0.0;
            double upAlready = 0.0;
            double flies = speed * Math.Cos(pitch);
            double rising = speed * Math.Sin(pitch);
            rose = up <= 0.0;
            for (int n = 0; n < most; n++)
            {
                double far = farAlready + flies / (double)tickRate;
                double up2 = upAlready + rising / (double)tickRate;
                flies *= drag;
                rising = rising * drag - fall;
                if (rising < -fastest)
                {
                    rising = -fastest;
                }
                if (up2 >= up) rose = true;
                if (far >= across)
                {
                    reached = across;
                    return upAlready + (up2 - upAlready) * ((far > farAlready) ? ((across - farAlready) / (far - farAlready)) : 1.0) - up;
                }
                // Falling and below the height before reaching the distance:
                // it never gets there.
                if (up2 < up && up2 < upAlready)
                {
                    reached = (upAlready > up) ? farAlready + (far - farAlready) * (upAlready - up) / (upAlready - up2) : farAlready;
                    return double.NegativeInfinity;
                }
                farAlready = far;
                upAlready = up2;
            }
            reached = farAlready;
            return double.NegativeInfinity;
        }
    }

    private sealed partial class SiteRouter : Mod
    {
        public readonly Mod World;

        private readonly Room room;

        public SiteRouter(Mod world, Room room)
        {
            World = world;
            this.room = room;
        }

        private void At(int i, string what, Action<Mod> call)
        {
            if (i >= 0) room.Site(i, what, call);
        }

        public override void Describe(ModInfo info)
        {
            World.Describe(info);
        }

        public override LobbySpec Lobby(Vellevan.Api.Options options)
        {
            return World.Lobby(options);
        }

        public override void Define(Definitions defs, Vellevan.Api.Options options)
        {
            World.Define(defs, options);
        }

        public override GameMap BuildMap(Definitions defs, Vellevan.Api.Options options)
        {
            return World.BuildMap(defs, options);
        }

        public override void Start(IMatch m)
        {
            World.Start(m);
        }

        public override void RoundStart(IMatch m)
        {
            World.RoundStart(m);
        }

        public override void ClockEnded(IMatch m)
        {
            World.ClockEnded(m);
        }

        public override int CraftAsked(IMatch m, IMatchPlayer player, RecipeDef recipe)
        {
            return World.CraftAsked(m, player, recipe);
        }

        public override MemoryShape Remembers => World.Remembers;

        public override void Wake(IMatch m, double away)
        {
            World.Wake(m, away);
        }

        public override void Joined(IMatch m, IMatchPlayer player)
        {
            World.Joined(m, player);
            room.EachAwake("join", (Mod r) => r.Joined(m, player));
        }

        public override void Left(IMatch m, IMatchPlayer player)
        {
            World.Left(m, player);
            room.EachAwake("leave", (Mod r) => r.Left(m, player));
        }

        public override void Came(IMatch m, IMatchPlayer player, string from)
        {
            World.Came(m, player, from);
            room.EachAwake("join", (Mod r) => r.Joined(m, player));
        }

        public override void Went(IMatch m, IMatchPlayer player, string to)
        {
            World.Went(m, player, to);
            room.EachAwake("leave", (Mod r) => r.Left(m, player));
        }

        public override IReadOnlyList<string> Worlds => World.Worlds;

        public override string WorldName => World.WorldName;

        public override string WorldTitle => World.WorldTitle;

        public override Mod WorldMod(string name)
        {
            return World.WorldMod(name);
        }

        public override void Out(IMatch m, IMatchPlayer player, OutReason why, IMatchPlayer by)
        {
            // The site the player is in, read before the world's hook runs.
            int got = room.SiteOf(player);
            World.Out(m, player, why, by);
            At(got, "out", (Mod r) => r.Out(m, player, why, by));
        }

        public override void Hit(IMatch m, IMatchPlayer player, IMatchPlayer by, ItemDef item, double amount, IMatchAnimal animal)
        {
            World.Hit(m, player, by, item, amount, animal);
            At(room.SiteOf(player), "hit", (Mod r) => r.Hit(m, player, by, item, amount, animal));
        }

        public override bool Hitting(IMatch m, IMatchPlayer player, IMatchPlayer by, ItemDef item, ref double amount, IMatchAnimal animal)
        {
            if (!World.Hitting(m, player, by, item, ref amount, animal)) return false;
            // What the site changes is passed on, and it may stop the hit.
            bool does = true;
            double so = amount;
            At(room.SiteOf(player), "hit", (Mod r) => does = r.Hitting(m, player, by, item, ref so, animal));
            amount = so;
            return does;
        }

        public override void Mounted(IMatch m, IMatchPlayer player, IMatchAnimal animal, int seat)
        {
            World.Mounted(m, player, animal, seat);
            At(room.SiteOf(player), "mount", (Mod r) => r.Mounted(m, player, animal, seat));
        }

        public override void Dismounted(IMatch m, IMatchPlayer player, IMatchAnimal animal, string why)
        {
            World.Dismounted(m, player, animal, why);
            At(room.SiteOf(player), "dismount", (Mod r) => r.Dismounted(m, player, animal, why));
        }

        public override bool Crashing(IMatch m, IMatchAnimal animal, double speed, string how)
        {
            return World.Crashing(m, animal, speed, how);
        }
    }
}
