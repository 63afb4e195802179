/*
 * Runs one game server: a LiteNetLib UDP listener that admits players into rooms and steps those
 * rooms once per Step call. A player comes in without a ticket to the open room or to a named
 * plain room. With a lobby ticket, a player comes to a match of a built-in mode, a workshop game
 * or a level from the cache, or to a persistent world. Slow work such as fetching a game, loading
 * it, building a room or opening a world's store runs on background threads, and its result comes
 * back through Do, whose queue Step drains right after polling the socket. A join that needs
 * something still being made ready is held, retried by RetryHeld when a load or build finishes,
 * and refused by ServeHeld once it has waited HoldSeconds. After the rooms step, Step closes
 * finished and empty matches, tends the worlds and recounts the load for the lobby heartbeat; Stop
 * gives open worlds a last checkpoint before the socket closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using Vellevan.Api;
using Vellevan.Core;
using Vellevan.Net;
using LiteNetLib;
using LiteNetLib.Utils;

namespace Vellevan.Server;

// One game server. It owns the rooms and steps them, one frame after another, with no
// thread of its own for the rooms: Step() is called by whoever holds the clock, and when
// the server is driven the socket is polled from there too. Stop() lets the server go.
public sealed class GameServer : INetEventListener
{
    private readonly ServerConfig cfg;
    private readonly ILog log;
    /// <summary>
    /// Null until Start makes it, so Port falls back to the configured port and BytesSent reports 0
    /// before then.
    /// </summary>
    private NetManager net;

    // The room the server was built around, made again when its match is over; null when
    // there is none to make again.
    private Func<Room> remakeDefault;

    // Driven mode: the steps handed out so far, so the milliseconds add up to whole seconds.
    private long drivenSteps;

    /// <summary>
    /// Mode ids of the form "level:&lt;game&gt;" name levels from the level cache; IsLevelMode
    /// tests for this prefix, and LevelMode and JoinWorld strip it off to get the game id.
    /// </summary>
    public const string LevelPrefix = "level:";
    /// <summary>
    /// Bound on levelVersions: LetGoOfLevels evicts unused entries before a new one is added once
    /// the count reaches 16.
    /// </summary>
    public const int MostLevelsKept = 16;
    /// <summary>
    /// Sentence and reason code given to the hub, or to a world ticket, when Worlds is false.
    /// </summary>
    public const string NoWorlds = "this game server does not keep worlds";
    public const string NoWorldsReason = "no_worlds";
    /// <summary>
    /// Mode ids of the form "w:&lt;game&gt;" name games made in the workshop, fetched from the
    /// backend as Lua text.
    /// </summary>
    public const string WorkshopPrefix = "w:";
    /// <summary>
    /// Registered in each workshop room through AddEngineText so WorkshopChanged can end the room
    /// with it; it is also the refusal for a ticket older than the newest published version.
    /// </summary>
    public const string ChangedSentence = "This game was changed. Start it again to play the new version.";
    public const int MostVersionsKept = 32;
    /// <summary>
    /// Bound on the game's source in characters, checked after any JSON wrapper has been taken off.
    /// </summary>
    public const int MostGameBytes = 262144;
    /// <summary>
    /// Bound on the raw bytes of the backend's answer, checked while it is read, so a huge answer
    /// is cut off before it is all in memory.
    /// </summary>
    public const int MostAnswerBytes = 2097152;
    /// <summary>
    /// Registered in each world room so Lose can end the room with it, and used as the disconnect
    /// reason when a lost world's room is dropped.
    /// </summary>
    public const string WorldLostSentence = "The world could not be kept. It is closed.";

    /// <summary>
    /// Seconds a finished match id is remembered (one hour), during which tickets naming it are
    /// refused and OpenLevel will not open it again.
    /// </summary>
    private const double FinishedKept = 3600;
    /// <summary>
    /// Seconds added to a ticket's expiry, both when checking it and as the lifetime of its
    /// recorded nonce.
    /// </summary>
    private const long ClockLeeway = 10;
    /// <summary>
    /// A failed fetch may be tried again after 10 seconds; a version whose content failed to load
    /// gets RetryAt = MaxValue and is not tried again.
    /// </summary>
    private const double FetchAgainSeconds = 10;
    /// <summary>
    /// 16 MiB stack for Work threads, which run mod loading and room building.
    /// </summary>
    private const int WorkStack = 16777216;
    /// <summary>
    /// Bound on newestVersion; past it, ForgetQuietGames drops games nothing here uses before a new
    /// game is added.
    /// </summary>
    private const int MostGamesRemembered = 4096;

    /// <summary>
    /// Public and writable; ServeHeld refuses a held join once it has waited this many seconds
    /// since its first attempt.
    /// </summary>
    public static double HoldSeconds = 4;
    private static readonly TimeSpan FetchTimeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Bound handed to KeepAtLast for a world's last checkpoint; shutdown waits for all worlds for
    /// this plus 5 seconds.
    /// </summary>
    public static double WorldLastSeconds = 20;

    /// <summary>
    /// Set by StartLevels; being non-null is what makes Folders, and so Worlds, true.
    /// </summary>
    private LevelCache levelCache;
    private readonly Catalogue modes;
    private readonly TicketReader tickets;
    /// <summary>
    /// Made by StartLobby when every backend setting is present; Stop tells it the server is going
    /// and drops it.
    /// </summary>
    private Backend backend;
    /// <summary>
    /// Written by CountLoad at the end of each step and read by Heartbeat and the public counters
    /// without a lock, hence volatile.
    /// </summary>
    private volatile int playersNow;
    private volatile int matchesNow;
    /// <summary>
    /// Fixed JSON halves built once by StartLobby: the start ends with a comma and the end begins
    /// with one, so Heartbeat only puts the live counts between them.
    /// </summary>
    private string heartbeatStart;
    private string heartbeatEnd;
    private readonly WorkshopSupport workshop;
    private Hub hub;
    private HttpClient fetcher;
    /// <summary>
    /// Counts successful workshop fetches; incremented with Interlocked from work threads and read
    /// with Volatile.Read.
    /// </summary>
    private int fetches;
    /// <summary>
    /// Set by KeepWorldsAtLast; OpenWorld refuses new worlds and opening threads give up once it is
    /// true.
    /// </summary>
    private volatile bool stopping;
    private int worldsOpened;
    private int worldsClosed;
    private int worldsLost;

    /// <summary>
    /// Every room that is stepped, by id; lobby matches and open worlds also have their room here
    /// under the same id.
    /// </summary>
    private readonly Dictionary<string, Room> rooms = new Dictionary<string, Room>();
    /// <summary>
    /// Reused buffer so stepping the rooms allocates nothing per step.
    /// </summary>
    private readonly List<Room> stepping = new List<Room>();
    /// <summary>
    /// Keyed "game/number", for example "abc/3"; holds loading, loaded and failed level versions.
    /// </summary>
    private readonly Dictionary<string, LevelVersion> levelVersions = new Dictionary<string, LevelVersion>();
    /// <summary>
    /// Match id to the answers waiting for MakeLevelRoom, so two requests for one match share a
    /// single build.
    /// </summary>
    private readonly Dictionary<string, List<Action<string, string>>> levelRooms = new Dictionary<string, List<Action<string, string>>>();
    /// <summary>
    /// Lobby matches by id; the same room also sits in rooms.
    /// </summary>
    private readonly Dictionary<string, Match> matches = new Dictionary<string, Match>();
    /// <summary>
    /// Reused buffer, because matches cannot be removed while CloseEmptyMatches enumerates them.
    /// </summary>
    private readonly List<Match> closing = new List<Match>();
    /// <summary>
    /// Match id to the uptime second it ended; pruned by Finished after FinishedKept.
    /// </summary>
    private readonly Dictionary<string, double> finished = new Dictionary<string, double>();
    /// <summary>
    /// Nonce to the Unix second after which ForgetNonces may drop it; by then the ticket's expiry
    /// check refuses it anyway.
    /// </summary>
    private readonly Dictionary<string, long> usedNonces = new Dictionary<string, long>();
    /// <summary>
    /// Time base, in seconds since the server was made, for every EmptySince, UsedAt, RetryAt and
    /// Since value.
    /// </summary>
    private readonly Stopwatch uptime = Stopwatch.StartNew();
    private readonly Dictionary<string, WorkshopVersion> versions = new Dictionary<string, WorkshopVersion>();
    /// <summary>
    /// Game id to the highest version WorkshopChanged has been told of; older tickets and rooms are
    /// turned away with ChangedSentence.
    /// </summary>
    private readonly Dictionary<string, int> newestVersion = new Dictionary<string, int>();
    /// <summary>
    /// Join requests waiting for a load or a room build; see Hold, RetryHeld and ServeHeld.
    /// </summary>
    private readonly List<Held> held = new List<Held>();
    /// <summary>
    /// Match ids whose room is being built on a work thread, shared by level and workshop builds so
    /// one id is not built twice.
    /// </summary>
    private readonly HashSet<string> building = new HashSet<string>();
    /// <summary>
    /// Worlds by id, in every state from Opening to the end of Closing or Lost.
    /// </summary>
    private readonly Dictionary<string, WorldRoom> worlds = new Dictionary<string, WorldRoom>();
    /// <summary>
    /// The last rescue folder of a world whose entry has been removed, so RescuedTo can still
    /// answer.
    /// </summary>
    private readonly Dictionary<string, string> lastRescued = new Dictionary<string, string>();

    public GameServer(ServerConfig cfg, ILog log, Catalogue modes = null, WorkshopSupport workshop = null)
    {
        this.cfg = cfg;
        this.log = log;
        // Without a catalogue the server offers no modes of its own, but can still play levels,
        // workshop games and worlds.
        this.modes = modes ?? new Catalogue("");

        this.workshop = workshop;

        // The ticket key is read once, when the server starts. A key that is there but not
        // readable is a broken server, not a server without tickets.
        if (!string.IsNullOrEmpty(cfg.TicketKey) && !string.IsNullOrEmpty(cfg.ServerId))
            tickets = new TicketReader(cfg.TicketKey);
    }

    public ServerConfig Config => cfg;
    public int TickRate => cfg.TickRate;
    public long Tick { get; private set; }
    /// <summary>
    /// Before Start this is the configured port; after it, the port the socket is bound to.
    /// </summary>
    public int Port => net != null ? net.LocalPort : cfg.Port;
    public IReadOnlyDictionary<string, Room> Rooms => rooms;
    public Room DefaultRoom { get; private set; } // the open game's room, if there is one

    // Rooms whose match is over are taken away, and their players let go. When it was the
    // open room, it is made again, so one can play again without finding another server.
    private void CloseFinishedRooms()
    {
        // Ended rooms are collected first because rooms cannot be changed while it is being
        // enumerated.
        List<Room> ended = null;
        foreach (Room r in rooms.Values)
            if (r.Closed)
                (ended ??= new List<Room>()).Add(r);
        if (ended == null) return;

        foreach (Room room in ended)
        {
            rooms.Remove(room.Id);
            // The sessions are copied before disconnecting; Tag is cleared first so
            // OnPeerDisconnected finds no Session and does not call Leave on the room being taken
            // away.
            foreach (Session s in new List<Session>(room.Sessions))
                if (s.Peer != null)
                {
                    s.Peer.Tag = null;
                    s.Peer.Disconnect(Encoding.UTF8.GetBytes("the match is over"));
                }
            // A room that was a lobby match also leaves matches, and its id goes to finished so
            // tickets naming it are refused for an hour.
            if (matches.Remove(room.Id)) Finished(room.Id);
            log.Info($"room '{room.Id}' closed: its match is over");
            if (room != DefaultRoom) continue;

            DefaultRoom = null;
            // A local copy, so the closure below remakes with this function even if remakeDefault
            // is changed meanwhile.
            var remake = remakeDefault;
            if (remake == null) continue;

            // Driven: the room is made now, on the calling thread, and added at the next step.
            if (cfg.Driven)
            {
                try
                {
                    // Runs on the stepping thread, so the time it takes counts in this step.
                    Room fresh = remake();
                    // The room is added through Do at the next step; the DefaultRoom check keeps a
                    // room set as default meanwhile from being replaced.
                    Do(() => { if (DefaultRoom == null) AddRoom(fresh, asDefault: true, remake: remake); });
                }
                catch (Exception ex) { log.Warn("the open room could not be made again: " + ex.Message); }
                continue;
            }

            // Remaking is slow, and it must not hold up the steps: the room is made off to
            // the side and added when it is done, between steps.
            _ = Task.Run(() =>
            {
                try
                {
                    Room fresh = remake();
                    Do(() => { if (DefaultRoom == null) AddRoom(fresh, asDefault: true, remake: remake); });
                }
                catch (Exception ex)
                {
                    Do(() => log.Warn("the open room could not be made again: " + ex.Message));
                }
            });
        }
    }

    // Add a playing room to the server.
    public void AddRoom(Room room, bool asDefault = false, Func<Room> remake = null)
    {
        // A room with the same id is replaced; remake is kept only when the room becomes the
        // default.
        rooms[room.Id] = room;
        // Rooms the room adds through this hook go into rooms and are stepped, but are neither
        // matches nor defaults.
        room.AddWorldRoom = r => AddRoom(r);
        if (asDefault) { DefaultRoom = room; remakeDefault = remake; }
        log.Info($"room '{room.Id}': {room.Info.Name}, {room.Lobby.MaxPlayers} seats, " +
                 $"world {room.World.SizeX} x {room.World.SizeY} x {room.World.SizeZ}");
    }

    // The network comes up; the rooms are then stepped by Step.
    public bool Start()
    {
        // Two channels, an 8 s disconnect timeout and 5 ms internal updates. Simulated latency
        // spans cfg.SimulateLatency to that plus a fifth of it, at least 1 ms: 100 gives 100 to
        // 120 ms, and 3 gives 3 to 4 ms.
        net = new NetManager(this)
        {
            AutoRecycle = true,
            EnableStatistics = true,
            UnconnectedMessagesEnabled = true,
            BroadcastReceiveEnabled = true,
            DisconnectTimeout = 8000,
            UpdateTime = 5,
            IPv6Enabled = false,
            ChannelsCount = 2,
            // Simulated network conditions, for playing with a bad connection; none by default:
            SimulateLatency = cfg.SimulateLatency > 0,
            SimulationMinLatency = cfg.SimulateLatency,
            SimulationMaxLatency = cfg.SimulateLatency + Math.Max(1, cfg.SimulateLatency / 5),
            SimulatePacketLoss = cfg.SimulateLoss > 0,
            SimulationPacketLossChance = cfg.SimulateLoss,
        };

        // Driven mode starts without LiteNetLib's own thread, and Step advances it with
        // ManualUpdate; Loopback binds to the local addresses, so only this machine can connect.
        bool listening = cfg.Driven
            ? net.StartInManualMode(cfg.Loopback ? IPAddress.Loopback : IPAddress.Any,
                                    cfg.Loopback ? IPAddress.IPv6Loopback : IPAddress.IPv6Any, cfg.Port)
            : cfg.Loopback
                ? net.Start(IPAddress.Loopback, IPAddress.IPv6Loopback, cfg.Port)
                : net.Start(cfg.Port);
        // On failure nothing else starts, and the caller gets false.
        if (!listening)
        {
            log.Warn($"could not listen on UDP {cfg.Port}");
            return false;
        }

        // The same numbers are checked in OnConnectionRequest and sent in the heartbeat.
        log.Info($"server '{cfg.Name}' on UDP {Port}, protocol {Build.Protocol}, content {Build.ContentLevel}, " +
                 $"{cfg.TickRate} ticks/s, at most {cfg.MaxPlayers} players");

        // StartLevels comes before StartLobby because the heartbeat reads Folders and Worlds once,
        // when it is built; StartLobby also needs the bound Port.
        StartLevels();
        StartLobby();
        StartWorkshop();
        return true;
    }

    // --- things asked of the game's thread ----------------------------------------------
    //
    // Work done on other threads never touches the rooms itself. It puts an order here, and
    // the order is carried out on the game's thread at the beginning of a step, in the order
    // given.

    private readonly ConcurrentQueue<Action> commands = new ConcurrentQueue<Action>();
    /// <summary>
    /// Safe to call from any thread; the queued actions run on the stepping thread, first in, first
    /// out.
    /// </summary>
    public void Do(Action command) => commands.Enqueue(command);

    // The worst step the server has had (after its first 120 ticks), and the whole of the
    // time the steps have taken.
    public double WorstStepMs { get; private set; }
    public double TotalStepMs { get; private set; }
    public long WorstStepTick { get; private set; }
    /// <summary>
    /// Clears only the worst step; TotalStepMs keeps adding up.
    /// </summary>
    public void ResetWorstStep() { WorstStepMs = 0; WorstStepTick = 0; }

    private readonly Stopwatch clock = new Stopwatch();

    /// <summary>
    /// Order within a step: network in, socket callbacks, queued commands, Tick, the rooms,
    /// housekeeping, and in driven mode the network out; the time of all of it goes into the step
    /// statistics.
    /// </summary>
    public void Step()
    {
        clock.Restart();
        if (cfg.Driven)
            net.ManualUpdate(DrivenStepMs());
        // LiteNetLib's callbacks (OnConnectionRequest, OnNetworkReceive and the rest) run inside
        // this call, on this thread, before the queued commands.
        net.PollEvents();
        // Commands queued by a command during this loop are also run in it, because it goes on
        // until the queue is empty.
        while (commands.TryDequeue(out Action command))
            command();

        Tick++;

        // A room's step may add rooms, so the rooms are stepped from a copy of the list the
        // server had when the step began.
        stepping.Clear();
        stepping.AddRange(rooms.Values);
        foreach (Room room in stepping)
            room.Step();

        // The housekeeping runs after the rooms, so a room closed in this step is taken away in
        // the same step.
        CloseFinishedRooms();
        CloseEmptyMatches();
        KeepWorlds();
        ServeHeld();
        // Last, so the heartbeat counts reflect the rooms and matches closed above.
        CountLoad();
        if (cfg.Driven)
            // On the way out, so what this step sent leaves within the step.
            net.ManualUpdate(0);

        double step = clock.Elapsed.TotalMilliseconds;
        TotalStepMs += step;
        // The first 120 ticks are left out of the worst step.
        if (step > WorstStepMs && Tick > 120)
        {
            WorstStepMs = step;
            WorstStepTick = Tick;
        }
    }

    /// <summary>
    /// Hands out whole milliseconds that add up exactly: at 60 ticks/s the steps get 16, 17, 17,
    /// ... (1000/60 = 16, 2000/60 - 16 = 17, 3000/60 - 33 = 17), and 60 steps make exactly 1000 ms.
    /// </summary>
    private int DrivenStepMs()
    {
        drivenSteps++;
        return (int)(drivenSteps * 1000 / cfg.TickRate - (drivenSteps - 1) * 1000 / cfg.TickRate);
    }

    /// <summary>
    /// The hub and the fetcher stop first. Worlds then get their last checkpoint, blocking for up
    /// to WorldLastSeconds + 5 s; then the backend is told and the socket closes.
    /// </summary>
    public void Stop()
    {
        StopWorkshop();
        KeepWorldsAtLast();
        backend?.Stop(cfg.ServerId);
        backend = null;
        net?.Stop();
        log.Info("server stopped");
    }

    public long BytesSent => net?.Statistics.BytesSent ?? 0;

    // --- the network ---------------------------------------------------------------------

    public void OnConnectionRequest(ConnectionRequest request)
    {
        NetDataReader data = request.Data;
        // The connect packet carries the protocol version, the content level, the name, and either
        // a lobby ticket or a room id; an unreadable packet is refused like a wrong version.
        if (!Codec.ReadConnect(new BitReader(data.RawData, data.Position, data.AvailableBytes),
                out int version, out int content, out string name, out string ticket, out string roomId)
            || version != Build.Protocol)
        {
            Refuse(request, $"different game version (server {Build.Protocol}, you {version}): update the game");
            return;
        }
        // Everything about a ticket, whether for a match or for a world, is checked in JoinMatch.
        if (!string.IsNullOrEmpty(ticket))
        {
            JoinMatch(request, ticket, content, -1);
            return;
        }

        // With no room id the open room is meant; a named room is found only when it is neither a
        // match nor a world, since those are joined with a ticket.
        Room room = string.IsNullOrEmpty(roomId)
            ? DefaultRoom
            : rooms.TryGetValue(roomId, out Room named) && !matches.ContainsKey(roomId) && !worlds.ContainsKey(roomId) ? named : null;
        if (room == null)
        {
            // A server with tickets and no open room tells the player to come through the lobby.
            Refuse(request, DefaultRoom == null && tickets != null
                ? "this server's matches are joined from the lobby"
                : "no such match on this server");
            return;
        }
        if (content < room.Info.ContentLevel)
        {
            Refuse(request, "this mode needs a newer game: update needed");
            return;
        }
        // The server-wide player cap is checked first, then the room's own limit.
        string full = ServerFull(null) ?? room.Full();
        if (full != null)
        {
            Refuse(request, full);
            return;
        }

        // The Session is kept in the peer's Tag, which the other network callbacks use to route to
        // the room.
        NetPeer peer = request.Accept();
        peer.Tag = room.Join(peer, name);
        // In driven mode the welcome is sent here, right after the join.
        if (cfg.Driven)
            OnPeerConnected(peer);
    }

    /// <summary>
    /// The reason goes back to the client as UTF-8 bytes in the reject packet.
    /// </summary>
    private static void Refuse(ConnectionRequest request, string why)
        => request.Reject(Encoding.UTF8.GetBytes(why));

    public void OnPeerConnected(NetPeer peer)
    {
        // A peer whose Tag was cleared, or never set, is ignored by this and the next two
        // callbacks.
        if (peer.Tag is Session session)
            session.Room.Welcome(session);
    }

    public void OnPeerDisconnected(NetPeer peer, DisconnectInfo disconnectInfo)
    {
        if (peer.Tag is Session session)
            session.Room.Leave(session);
    }

    public void OnNetworkReceive(NetPeer peer, NetPacketReader reader, byte channelNumber, DeliveryMethod deliveryMethod)
    {
        // The BitReader reads the packet's own buffer from its current position; with AutoRecycle
        // on, LiteNetLib reuses the packet once this callback returns, so Receive has to be done
        // with it by then.
        if (peer.Tag is Session session)
            session.Room.Receive(session, new BitReader(reader.RawData, reader.Position, reader.AvailableBytes));
    }

    public void OnNetworkError(IPEndPoint endPoint, SocketError socketError)
        => log.Warn($"network error {socketError} from {endPoint}");

    public void OnNetworkReceiveUnconnected(IPEndPoint remoteEndPoint, NetPacketReader reader, UnconnectedMessageType messageType) { }

    public void OnNetworkLatencyUpdate(NetPeer peer, int latency) { }

    // --- levels put on the servers ---------------------------------------------------------

    public bool Folders => levelCache != null;
    public LevelCache LevelCache => levelCache;

    /// <summary>
    /// An ordinal prefix test; null is not a level mode.
    /// </summary>
    public static bool IsLevelMode(string mode)
        => mode != null && mode.StartsWith(LevelPrefix, StringComparison.Ordinal);

    /// <summary>
    /// Builds a JSON array of the quoted ids, such as ["a","b"], for the heartbeat's testsFor
    /// field.
    /// </summary>
    private string TestsForJson()
    {
        var sb = new StringBuilder("[");
        for (int i = 0; i < cfg.TestsFor.Length; i++)
        {
            if (i > 0) sb.Append(',');
            Json.Quote(sb, cfg.TestsFor[i]);
        }
        return sb.Append(']').ToString();
    }

    private void StartLevels()
    {
        // Levels need both loader delegates, a cache folder, the backend URL and the server key;
        // without any of them Folders stays false and the level paths refuse.
        if (workshop?.LoadFolder == null || workshop.CheckFolder == null || string.IsNullOrEmpty(cfg.CacheFolder)
            || string.IsNullOrEmpty(cfg.BackendUrl) || string.IsNullOrEmpty(cfg.ServerKey))
            return;

        levelCache = new LevelCache(cfg.CacheFolder, cfg.BackendUrl, cfg.ServerKey, log);
        log.Info("levels: levels put on our servers are checked and played here; their files are kept in " + levelCache.Root);
        if (cfg.TestsFor.Length != 0)
            log.Info("TEST MODE: the hub and the lobby give this server only the levels and parties of " +
                     string.Join(", ", cfg.TestsFor) + "; it offers the lobby no mode of its own");
    }

    // Asked by the hub, from another thread: a level's match (or a world) is opened ahead of its players.
    public void OpenLevel(string game, int number, string match, bool world, Dictionary<string, object> options,
                          int players, Action<string, string> answer)
    {
        Do(() =>
        {
            if (world)
            {
                OpenWorld(game, number, match, options, players, answer);
                return;
            }
            if (!Folders)
            {
                answer("files", "this game server does not play levels put on our servers");
                return;
            }
            // The game id has to be valid, the version at least 1 and the match id 1 to 64
            // characters long.
            if (!LevelPaths.IsGameId(game) || number < 1 || string.IsNullOrEmpty(match) || match.Length > 64)
            {
                answer("files", "the hub named no level, version or match this server can open");
                return;
            }

            string modeId = LevelPrefix + game;
            if (matches.TryGetValue(match, out Match open))
            {
                // Asking again for the same level, version and running match succeeds, so a
                // repeated request from the hub is harmless.
                if (open.Mode == modeId && open.Version == number && open.Room.Phase != MatchPhase.Over)
                {
                    answer(null, null);
                    return;
                }
                answer("busy", "another match has that id on this server");
                return;
            }
            // Ids of open rooms and of recently finished matches cannot be opened again.
            if (rooms.ContainsKey(match) || finished.ContainsKey(match))
            {
                answer("busy", "a room with that id was here: it cannot be opened again");
                return;
            }

            int playing = 0;
            foreach (Room r in rooms.Values)
                playing += r.Sessions.Count;
            // At least one seat is reserved even when the hub gives 0 players: with MaxPlayers 32
            // and 30 playing, 4 players are refused (34 > 32), while 0 counts as 1 and fits (31).
            if (playing + Math.Max(1, players) > cfg.MaxPlayers)
            {
                answer("full", $"the server is full ({cfg.MaxPlayers} players)");
                return;
            }

            // The callback runs now if the version is ready or failed, or later on the stepping
            // thread when LoadLevel finishes.
            WithLevel(game, number, v =>
            {
                if (v.Problem != null)
                {
                    answer(v.Reason ?? "files", v.Problem);
                    return;
                }
                // Missing options are treated as an empty set, so the mode's starting values
                // apply.
                if (!v.Mode.Choose(options ?? new Dictionary<string, object>(), out Dictionary<string, int> chosen, out string why))
                {
                    answer("loads", why);
                    return;
                }
                // ahead = true lets CloseEmptyMatches wait longer for the players to come.
                MakeLevelRoom(match, v, chosen, true, answer);
            });
        });
    }

    /// <summary>
    /// Returns true with the loaded mode. Otherwise it returns false after either refusing the
    /// request or holding it while the level loads; held requests come back through RetryHeld.
    /// </summary>
    private bool LevelMode(ConnectionRequest request, string text, int content, double since, Ticket t, out OfferedMode mode)
    {
        mode = null;
        if (!Folders)
        {
            Refuse(request, "this server does not play levels put on our servers");
            return false;
        }
        // The caller has checked the prefix, so what follows it is the game id.
        string game = t.Mode.Substring(LevelPrefix.Length);
        if (!LevelPaths.IsGameId(game))
        {
            Refuse(request, "this server does not offer the mode '" + t.Mode + "'");
            return false;
        }
        if (t.Version < 1)
        {
            Refuse(request, "the ticket names no version of the level: ask the lobby for a new one");
            return false;
        }

        LevelVersion v = Level(game, (int)t.Version);
        // While loading, the request is held rather than refused; LoadLevel's completion calls
        // RetryHeld.
        if (v.Loading)
        {
            Hold(request, text, t.Match, content, since);
            return false;
        }
        if (v.Problem != null)
        {
            Refuse(request, v.Problem);
            return false;
        }
        // Marks the version as just used, so LetGoOfLevels evicts others first.
        v.UsedAt = uptime.Elapsed.TotalSeconds;
        mode = v.Mode;
        return true;
    }

    private void OpenLevelRoomFor(ConnectionRequest request, string text, int content, double since, Ticket t,
                                  Dictionary<string, int> chosen)
    {
        // Held first: once the room is registered, RetryHeld runs JoinMatch again, which finds the
        // match and lets the player in.
        Hold(request, text, t.Match, content, since);
        // If the version is gone from levelVersions or has no mode, nothing is built, and the held
        // request waits until ServeHeld refuses it.
        if (levelVersions.TryGetValue(t.Mode.Substring(LevelPrefix.Length) + "/" + t.Version.ToString(), out LevelVersion v)
            && v.Mode != null)
        {
            MakeLevelRoom(t.Match, v, chosen, false, (reason, why) =>
            {
                if (reason != null)
                    RefuseHeld(t.Match, "this match could not be started on this server");
            });
        }
    }

    private LevelVersion Level(string game, int number)
    {
        string key = game + "/" + number.ToString();
        double now = uptime.Elapsed.TotalSeconds;
        // A version is loaded when unknown, or when it failed, is not loading and its RetryAt has
        // passed; a "loads" failure has RetryAt = MaxValue and stays failed.
        if (!levelVersions.TryGetValue(key, out LevelVersion v) || (v.Problem != null && !v.Loading && now >= v.RetryAt))
            v = LoadLevel(game, number);
        return v;
    }

    private void WithLevel(string game, int number, Action<LevelVersion> then)
    {
        LevelVersion v = Level(game, number);
        if (v.Loading)
        {
            // The waiting action runs from LoadLevel's completion, on the stepping thread.
            v.Then.Add(() => then(v));
            return;
        }
        then(v);
    }

    private LevelVersion LoadLevel(string game, int number)
    {
        string key = game + "/" + number.ToString();
        if (!levelVersions.TryGetValue(key, out LevelVersion v))
        {
            // Room is made before a new entry goes in; a retry reuses its old entry.
            LetGoOfLevels();
            v = new LevelVersion { Game = game, Number = number };
            levelVersions[key] = v;
        }
        v.Loading = true;
        // Clearing the old problem makes waiting callers see a clean state once loading ends.
        v.Problem = v.Reason = null;
        v.UsedAt = uptime.Elapsed.TotalSeconds;

        // The cache and loader are read into locals on the stepping thread; the work thread uses
        // only these copies and its own values.
        LevelCache cache = levelCache;
        Func<string, string, Func<Mod>> load = workshop.LoadFolder;
        string mode = LevelPrefix + game;
        Work("Level " + key, () =>
        {
            Stopwatch watch = Stopwatch.StartNew();
            OfferedMode offered = null;
            string reason = null;
            // Prepare brings the level's files into the cache; unplayable separates content that
            // cannot be played ("loads", never retried) from a fetch that can be tried again
            // ("files").
            string problem = cache.Prepare(game, number, CancellationToken.None, out LevelCache.Version files, out bool unplayable);
            if (problem != null)
                reason = unplayable ? "loads" : "files";
            double fetched = watch.Elapsed.TotalMilliseconds;

            if (problem == null)
            {
                try
                {
                    // The loader gives a factory for the mod; Catalogue.Check tries it and returns
                    // the mode it offers, or what is wrong.
                    Func<Mod> make = load(mode, files.Folder);
                    string wrong = Catalogue.Check(mode, make, out offered);
                    if (wrong != null)
                        problem = "this level cannot be played: " + wrong;
                }
                catch (Exception ex)
                {
                    problem = "this level cannot be played: " + ex.Message;
                }
                if (problem != null)
                {
                    reason = "loads";
                    // Files of a level that cannot be played are released at once rather than kept
                    // in the cache.
                    cache.Release(files);
                    files = null;
                }
            }
            double ms = watch.Elapsed.TotalMilliseconds;

            // The results go back to the stepping thread, where the version and everything waiting
            // on it are updated together.
            Do(() =>
            {
                v.Loading = false;
                v.Mode = problem == null ? offered : null;
                v.Problem = problem;
                v.Reason = reason;
                v.Held = files;
                // A content failure is not retried; a file failure may be retried
                // FetchAgainSeconds from now.
                v.RetryAt = reason == "loads" ? double.MaxValue : uptime.Elapsed.TotalSeconds + FetchAgainSeconds;
                if (problem == null)
                    log.Info($"level {key}: {(files.Fetched > 0 ? $"{files.Fetched} files fetched ({files.FetchedBytes / 1024d:0.#} KB)" : "its files were here")} " +
                             $"in {fetched:0} ms, loaded in {ms - fetched:0} ms: {offered.Info.Name}");
                else
                    log.Warn("level " + key + ": " + problem);

                // The waiting actions are copied and cleared before running, so an action that
                // starts a new wait is not lost or run twice.
                Action[] waiting = v.Then.ToArray();
                v.Then.Clear();
                foreach (Action then in waiting)
                    then();
                // Held joins run JoinMatch again, now finding the version loaded or failed.
                RetryHeld();
            });
        });
        return v;
    }

    private void LetGoOfLevels()
    {
        // Evicts the least recently used version that is neither loading nor played, releasing its
        // files; when every version is loading or played the loop stops, and the count can pass
        // 16.
        while (levelVersions.Count >= MostLevelsKept)
        {
            LevelVersion oldest = null;
            foreach (LevelVersion v in levelVersions.Values)
                if (!v.Loading && !LevelPlayed(v) && (oldest == null || v.UsedAt < oldest.UsedAt))
                    oldest = v;
            if (oldest == null) return;

            levelVersions.Remove(oldest.Game + "/" + oldest.Number.ToString());
            levelCache.Release(oldest.Held);
        }
    }

    private bool LevelPlayed(LevelVersion v)
    {
        string modeId = LevelPrefix + v.Game;
        foreach (Match m in matches.Values)
            if (m.Mode == modeId && m.Version == v.Number)
                return true;
        // A level also counts as played while a world of that version is not closing.
        return WorldPlays(v.Game, v.Number);
    }

    private void MakeLevelRoom(string matchId, LevelVersion v, Dictionary<string, int> chosen, bool ahead, Action<string, string> done)
    {
        // A build for this match is already running, so this caller just waits for its result.
        if (levelRooms.TryGetValue(matchId, out List<Action<string, string>> waiting))
        {
            waiting.Add(done);
            return;
        }
        // The id is being built by the workshop path, which has no answer list here.
        if (!building.Add(matchId))
        {
            done("busy", "the match is being made ready on this server");
            return;
        }
        levelRooms[matchId] = new List<Action<string, string>> { done };

        string modeId = LevelPrefix + v.Game;
        string key = v.Game + "/" + v.Number.ToString();
        int number = v.Number;
        // Values for the work thread are copied now, so it reads no server state.
        int tickRate = cfg.TickRate;
        OfferedMode mode = v.Mode;
        v.UsedAt = uptime.Elapsed.TotalSeconds;

        Work("Room " + matchId, () =>
        {
            Room room = null;
            string problem = null;
            Stopwatch watch = Stopwatch.StartNew();
            try
            {
                // The room is built off the stepping thread, so a slow build does not hold up the
                // steps.
                room = new Room(matchId, mode.Make(), chosen, tickRate, log, null);
            }
            catch (Exception ex)
            {
                problem = ex.Message;
            }
            double ms = watch.Elapsed.TotalMilliseconds;

            Do(() =>
            {
                // Back on the stepping thread: the id is free to build again, and the waiting
                // answers are taken.
                building.Remove(matchId);
                levelRooms.TryGetValue(matchId, out List<Action<string, string>> answers);
                levelRooms.Remove(matchId);

                string reason = null, why = null;
                if (problem != null)
                {
                    log.Warn($"match {matchId}: level {key} could not be started: {problem}");
                    reason = "loads";
                    why = "the level could not be started: " + problem;
                }
                else if (matches.ContainsKey(matchId) || rooms.ContainsKey(matchId))
                {
                    reason = "busy";
                    why = "another match has that id on this server";
                }
                else
                {
                    // Ahead marks a match opened before its players, which CloseEmptyMatches keeps
                    // for the longer of its two waits.
                    matches[matchId] = new Match { Id = matchId, Mode = modeId, Room = room, Version = number, Ahead = ahead };
                    rooms[matchId] = room;
                    log.Info($"match {matchId}: room opened for level {key} {Shown(chosen)}, made in {ms:0} ms off the game's thread" +
                             $"{(ahead ? ", before its players come" : "")}");
                }

                // Every caller that waited on this build gets the same answer.
                if (answers != null)
                    foreach (Action<string, string> answer in answers)
                        answer(reason, why);
                // Held tickets for this match can now join it.
                RetryHeld();
            });
        });
    }

    private void Finished(string match)
    {
        // Entries older than FinishedKept are pruned on each call: a match ended at 100 s is
        // forgotten by the first call after 3700 s.
        double now = uptime.Elapsed.TotalSeconds;
        List<string> old = null;
        foreach (KeyValuePair<string, double> f in finished)
            if (now - f.Value > FinishedKept)
                (old ??= new List<string>()).Add(f.Key);
        if (old != null)
            foreach (string id in old)
                finished.Remove(id);
        finished[match] = now;
    }

    // --- the lobby -------------------------------------------------------------------------

    public Catalogue Modes => modes;
    public Backend Backend => backend;
    public int PlayersNow => playersNow;
    public int MatchesNow => matchesNow;

    private void StartLobby()
    {
        // Tickets are taken even without a backend; the heartbeat below needs all four settings.
        if (tickets != null)
            log.Info($"lobby: server '{cfg.ServerId}' takes join tickets for {modes.Modes.Count} modes: {ModeNames()}");

        if (string.IsNullOrEmpty(cfg.BackendUrl) || string.IsNullOrEmpty(cfg.ServerKey)
            || string.IsNullOrEmpty(cfg.ServerId) || string.IsNullOrEmpty(cfg.Address))
            return;

        // The heartbeat is built in two fixed halves around the live counts; see Heartbeat.
        var sb = new StringBuilder("{\"serverId\":");
        Json.Quote(sb, cfg.ServerId);
        sb.Append(",\"name\":");
        Json.Quote(sb, cfg.Name);
        sb.Append(",\"address\":");
        Json.Quote(sb, cfg.Address);
        sb.Append(",\"port\":").Append(Json.Number(Port)).Append(',');
        heartbeatStart = sb.ToString();

        sb.Clear().Append(",\"version\":");
        // The protocol number is sent as a JSON string, written with the invariant culture.
        Json.Quote(sb, Build.Protocol.ToString(CultureInfo.InvariantCulture));
        sb.Append(",\"region\":");
        Json.Quote(sb, cfg.Region);
        bool testing = cfg.TestsFor.Length != 0;
        // In test mode the lobby is offered no modes of the server's own and no packages.
        sb.Append(",\"modes\":").Append(testing ? "[]" : modes.CardsJson());
        if (Packages && !testing)
            sb.Append(",\"packages\":true");
        sb.Append(",\"folders\":").Append(Folders ? "true" : "false")
          .Append(",\"worlds\":").Append(Worlds ? "true" : "false")
          .Append(",\"contentLevel\":").Append(Json.Number(Build.ContentLevel));
        if (testing)
            sb.Append(",\"testsFor\":").Append(TestsForJson());
        heartbeatEnd = sb.Append('}').ToString();

        backend = new Backend(cfg.BackendUrl, cfg.ServerKey, log);
        // The backend calls Heartbeat for the body and sends it every HeartbeatSeconds.
        backend.Start(Heartbeat, cfg.HeartbeatSeconds);
    }

    private string ModeNames()
    {
        var names = new List<string>();
        foreach (OfferedMode m in modes.Modes)
            names.Add(m.Id);
        return names.Count != 0 ? string.Join(", ", names) : "none";
    }

    /// <summary>
    /// Only the player, cap and match counts change between heartbeats; they come from the volatile
    /// fields that CountLoad writes.
    /// </summary>
    private string Heartbeat()
        => heartbeatStart +
           $"\"players\":{Json.Number(playersNow)},\"maxPlayers\":{Json.Number(cfg.MaxPlayers)},\"matches\":{Json.Number(matchesNow)}" +
           heartbeatEnd;

    private void CountLoad()
    {
        int players = 0;
        foreach (Room r in rooms.Values)
            players += r.Sessions.Count;
        playersNow = players;
        // Open and lost worlds count as matches; opening and closing ones do not.
        matchesNow = matches.Count + WorldsHeld();
    }

    /// <summary>
    /// Returns the refusal, or null when there is room. A rejoining session is not counted: with
    /// MaxPlayers 10 and 10 sessions, a rejoin counts 9 and is let in.
    /// </summary>
    private string ServerFull(Session replacing)
    {
        int players = 0;
        foreach (Room r in rooms.Values)
            players += r.Sessions.Count;
        if (replacing != null)
            players--;
        return players < cfg.MaxPlayers ? null : $"the server is full ({cfg.MaxPlayers} players)";
    }

    /// <summary>
    /// heldSince is -1 on a first attempt; a retry passes the first attempt's time, so the hold
    /// deadline counts from then and not from the retry.
    /// </summary>
    private void JoinMatch(ConnectionRequest request, string text, int content, double heldSince = -1)
    {
        if (tickets == null)
        {
            Refuse(request, "this server does not take tickets from the lobby");
            return;
        }
        if (!tickets.Read(text, out Ticket t, out string why))
        {
            Refuse(request, why);
            return;
        }

        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        if (t.Server != cfg.ServerId)
        {
            Refuse(request, "the ticket is for another server");
            return;
        }
        // With Expires 1000, a ticket is taken up to now = 1010 and refused from 1011.
        if (t.Expires + ClockLeeway < now)
        {
            Refuse(request, "the ticket has expired: ask the lobby for a new one");
            return;
        }
        ForgetNonces(now);
        // The nonce is recorded only when a player is accepted, so a held ticket tried again is
        // not refused as used.
        if (usedNonces.ContainsKey(t.Nonce))
        {
            Refuse(request, "the ticket has been used already: ask the lobby for a new one");
            return;
        }
        // World tickets go their own way, and skip the mode and match checks below.
        if (t.World)
        {
            JoinWorld(request, text, content, heldSince, t);
            return;
        }

        bool workshopMode = IsWorkshopMode(t.Mode);
        bool levelMode = IsLevelMode(t.Mode);
        OfferedMode mode;
        if (workshopMode)
        {
            if (!WorkshopMode(request, text, content, heldSince, t, out mode))
                return;
        }
        else if (levelMode)
        {
            if (!LevelMode(request, text, content, heldSince, t, out mode))
                return;
        }
        else if (!modes.TryGet(t.Mode, out mode))
        {
            Refuse(request, "this server does not offer the mode '" + t.Mode + "'");
            return;
        }

        // Built-in modes have version 0; workshop and level modes are tied to the ticket's
        // version.
        int version = workshopMode || levelMode ? (int)t.Version : 0;
        if (!mode.Choose(t.Options, out Dictionary<string, int> chosen, out why))
        {
            Refuse(request, why);
            return;
        }
        if (content < mode.Info.ContentLevel)
        {
            Refuse(request, "this mode needs a newer game: update needed");
            return;
        }
        // A match that ended recently cannot be joined or opened again under the same id.
        if (finished.ContainsKey(t.Match))
        {
            Refuse(request, "that match is over");
            return;
        }

        matches.TryGetValue(t.Match, out Match match);
        if (match != null && match.Room.Phase == MatchPhase.Over)
        {
            Refuse(request, "that match is over");
            return;
        }
        // A room with this id that is not a match, such as the open room or a world, cannot be
        // joined with a match ticket.
        if (match == null && rooms.ContainsKey(t.Match))
        {
            Refuse(request, "the ticket names an open room, not a match");
            return;
        }
        // A ticket has to agree with its running match in mode, version and options.
        if (match != null && (match.Mode != t.Mode || match.Version != version || !SameOptions(match.Room, chosen)))
        {
            Refuse(request, "the ticket's mode or options are not those of its match");
            return;
        }

        LobbySpec lobby;
        try
        {
            // A running match's lobby is taken as it is; otherwise the mode's lobby for these
            // options, which may throw.
            lobby = match != null ? match.Room.Lobby : mode.LobbyFor(chosen);
        }
        catch (Exception ex)
        {
            log.Warn(t.Mode + ": its lobby failed: " + ex.Message);
            Refuse(request, "this match could not be started on this server");
            return;
        }

        int team = -1;
        // A mode without teams refuses a ticket naming one; a team mode needs a known team name,
        // which becomes its index.
        if (lobby.Teams.Length == 0)
        {
            if (t.Team != null)
            {
                Refuse(request, mode.Info.Name + " has no teams, but the ticket names team '" + t.Team + "'");
                return;
            }
        }
        else
        {
            if (t.Team == null)
            {
                Refuse(request, "the ticket names no team, and " + mode.Info.Name + " is played in teams");
                return;
            }
            team = lobby.TeamIndex(t.Team);
            if (team < 0)
            {
                Refuse(request, mode.Info.Name + " has no team '" + t.Team + "'");
                return;
            }
        }

        // A player already in this match under the same account is replaced by the new connection.
        Session again = match != null ? Find(match.Room.Sessions, t.Account) : null;
        string full = ServerFull(again);
        if (full == null && match != null)
        {
            // With an 8-player match, 8 in it and the account among them, 8 - 1 = 7 < 8, so the
            // rejoin fits; team seats are counted the same way.
            if (match.Room.PlayersInMatch - (again == null ? 0 : 1) >= lobby.MaxPlayers)
                full = $"the match is full ({lobby.MaxPlayers} players)";
            else if (team >= 0 && match.Room.InTeam(team) - (again != null && again.Team == team ? 1 : 0) >= lobby.Seats)
                full = $"team {lobby.Teams[team]} is full ({lobby.Seats} {(lobby.Seats == 1 ? "player" : "players")})";
        }
        if (full != null)
        {
            Refuse(request, full);
            return;
        }

        // No match yet for a workshop or level ticket: the room is built off the stepping thread,
        // and the request is held until then.
        if (match == null && workshopMode)
        {
            OpenWorkshopRoom(request, text, content, heldSince, t, mode, chosen);
            return;
        }
        if (match == null && levelMode)
        {
            OpenLevelRoomFor(request, text, content, heldSince, t, chosen);
            return;
        }
        if (match == null)
        {
            Room room;
            try
            {
                // A built-in mode's room is built right here, on the stepping thread.
                room = new Room(t.Match, mode.Make(), chosen, cfg.TickRate, log, null);
            }
            catch (Exception ex)
            {
                log.Warn($"match {t.Match}: {t.Mode} could not be started: {ex.Message}");
                Refuse(request, "this match could not be started on this server");
                return;
            }
            match = new Match { Id = t.Match, Mode = t.Mode, Room = room };
            matches[t.Match] = match;
            rooms[t.Match] = room;
            log.Info($"match {t.Match}: room opened for {t.Mode} {Shown(chosen)}");
        }

        if (again != null)
        {
            // Tag is cleared before Leave and Disconnect, so the old peer's disconnect does not
            // make the session leave a second time.
            again.Peer.Tag = null;
            match.Room.Leave(again);
            again.Peer.Disconnect(Encoding.UTF8.GetBytes("you joined this match again from another game"));
        }

        // The nonce is kept until the ticket's expiry plus leeway, after which the expiry check
        // alone refuses the ticket.
        usedNonces[t.Nonce] = t.Expires + ClockLeeway;
        NetPeer peer = request.Accept();
        peer.Tag = match.Room.Join(peer, t.Name, team, t.Account);
        if (cfg.Driven)
            OnPeerConnected(peer);
        // A joined match is no longer empty and no longer waiting for its first players.
        match.EmptySince = -1;
        match.Ahead = false;
    }

    private static Session Find(IReadOnlyList<Session> sessions, string account)
    {
        foreach (Session s in sessions)
            if (s.Account == account)
                return s;
        return null;
    }

    private static bool SameOptions(Room room, Dictionary<string, int> chosen)
    {
        // The asked options are filled out by Options as the room's own were, so values left at
        // their defaults still compare equal.
        var asked = new Options(room.Info, chosen);
        foreach (OptionDef def in room.Info.Options)
            if (asked.Int(def.Id) != room.Options.Int(def.Id))
                return false;
        return true;
    }

    private static string Shown(Dictionary<string, int> chosen)
    {
        // For example {size=2, rounds=3} shows as "size=2 rounds=3".
        if (chosen.Count == 0) return "(starting options)";
        var parts = new List<string>();
        foreach (KeyValuePair<string, int> c in chosen)
            parts.Add($"{c.Key}={c.Value}");
        return string.Join(" ", parts);
    }

    private void ForgetNonces(long now)
    {
        if (usedNonces.Count == 0) return;
        List<string> old = null;
        // Nonces are collected first, since the dictionary cannot be changed while it is
        // enumerated.
        foreach (KeyValuePair<string, long> n in usedNonces)
            if (n.Value < now)
                (old ??= new List<string>()).Add(n.Key);
        if (old != null)
            foreach (string nonce in old)
                usedNonces.Remove(nonce);
    }

    private void CloseEmptyMatches()
    {
        if (matches.Count == 0) return;
        double now = uptime.Elapsed.TotalSeconds;
        foreach (Match m in matches.Values)
        {
            // An ahead match waits the longer of the two: with EmptyMatchSeconds 30 and
            // AheadSeconds 120 it closes after 120 s empty.
            double wait = m.Ahead ? Math.Max(cfg.EmptyMatchSeconds, cfg.AheadSeconds) : cfg.EmptyMatchSeconds;
            // A match with players resets its timer and is no longer ahead; the first empty step
            // starts the timer, and the match closes once the wait has passed.
            if (m.Room.PlayersInMatch > 0)
            {
                m.EmptySince = -1;
                m.Ahead = false;
            }
            else if (m.EmptySince < 0)
                m.EmptySince = now;
            else if (now - m.EmptySince >= wait)
                closing.Add(m);
        }

        foreach (Match m in closing)
        {
            // Unlike a room that ended its match itself, an empty match's id does not go to
            // finished.
            matches.Remove(m.Id);
            rooms.Remove(m.Id);
            // Rooms the match added through AddWorldRoom go with it.
            foreach (Room r in m.Room.WorldRooms)
                rooms.Remove(r.Id);
            double waited = m.Ahead ? Math.Max(cfg.EmptyMatchSeconds, cfg.AheadSeconds) : cfg.EmptyMatchSeconds;
            log.Info($"match {m.Id}: room closed, empty for {waited.ToString("0.#", CultureInfo.InvariantCulture)} s" +
                     $"{(m.Ahead ? " (nobody came)" : "")}");
        }
        closing.Clear();
    }

    // --- games made in the workshop --------------------------------------------------------

    public bool Packages => workshop?.Load != null && !string.IsNullOrEmpty(cfg.BackendUrl) && !string.IsNullOrEmpty(cfg.ServerKey);
    public Hub Hub => hub;
    public int WorkshopFetches => Volatile.Read(ref fetches);
    public int HeldJoins => held.Count;

    public static bool IsWorkshopMode(string mode)
        => mode != null && mode.StartsWith(WorkshopPrefix, StringComparison.Ordinal);

    public static bool IsGameId(string s) => LevelPaths.IsGameId(s);

    private void StartWorkshop()
    {
        if (!Packages) return;
        // The client has no timeout of its own, because Fetch bounds each request with its own
        // cancellation token.
        fetcher = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        log.Info("workshop: games made in the workshop are played here (packages); their files come from the backend");
        // The hub also needs the Check delegate and a server id; without them packages are still
        // played, but nothing hub-driven happens.
        if (workshop.Check == null || string.IsNullOrEmpty(cfg.ServerId))
            return;
        hub = new Hub(cfg.BackendUrl, cfg.ServerKey, cfg.ServerId, workshop, this, log);
        hub.Start();
    }

    private void StopWorkshop()
    {
        hub?.Stop();
        hub = null;
        fetcher?.Dispose();
        fetcher = null;
    }

    private bool WorkshopMode(ConnectionRequest request, string text, int content, double since, Ticket t, out OfferedMode mode)
    {
        mode = null;
        if (!Packages)
        {
            Refuse(request, "this server does not run games made in the workshop");
            return false;
        }
        string game = t.Mode.Substring(WorkshopPrefix.Length);
        if (!IsGameId(game))
        {
            Refuse(request, "this server does not offer the mode '" + t.Mode + "'");
            return false;
        }
        if (t.Version < 1)
        {
            Refuse(request, "the ticket names no version of the game: ask the lobby for a new one");
            return false;
        }
        int number = (int)t.Version;
        // A ticket for a version older than the newest known one is turned away, so players come
        // back with the new version.
        if (newestVersion.TryGetValue(game, out int newest) && number < newest)
        {
            Refuse(request, ChangedSentence);
            return false;
        }

        string key = game + "/" + number.ToString();
        double now = uptime.Elapsed.TotalSeconds;
        // A version is loaded when unknown, or when it failed, is not loading and its RetryAt has
        // passed.
        if (!versions.TryGetValue(key, out WorkshopVersion v) || (v.Problem != null && !v.Loading && now >= v.RetryAt))
            v = Load(game, number);
        if (v.Loading)
        {
            Hold(request, text, t.Match, content, since);
            return false;
        }
        if (v.Problem != null)
        {
            Refuse(request, v.Problem);
            return false;
        }
        v.UsedAt = now;
        mode = v.Mode;
        return true;
    }

    private void Hold(ConnectionRequest request, string text, string match, int content, double since)
        => held.Add(new Held
        {
            Request = request,
            Ticket = text,
            Match = match,
            Content = content,
            Since = since >= 0 ? since : uptime.Elapsed.TotalSeconds
        });

    private void RetryHeld()
    {
        if (held.Count == 0) return;
        // The list is copied and cleared first, because JoinMatch may hold the request again and
        // add it back.
        Held[] waiting = held.ToArray();
        held.Clear();
        foreach (Held h in waiting)
            JoinMatch(h.Request, h.Ticket, h.Content, h.Since);
    }

    private void ServeHeld()
    {
        if (held.Count == 0) return;
        double now = uptime.Elapsed.TotalSeconds;
        // Goes backwards so RemoveAt does not skip the next entry. With HoldSeconds 4, a request
        // held at 10.0 s is refused at the first step at or after 14.0 s.
        for (int i = held.Count - 1; i >= 0; i--)
            if (!(now - held[i].Since < HoldSeconds))
            {
                Refuse(held[i].Request, "the game is still being made ready on this server: try again in a moment");
                held.RemoveAt(i);
            }
    }

    private void RefuseHeld(string match, string why)
    {
        // Refuses every held request for this match id, going backwards for the same reason as
        // ServeHeld.
        for (int i = held.Count - 1; i >= 0; i--)
            if (held[i].Match == match)
            {
                Refuse(held[i].Request, why);
                held.RemoveAt(i);
            }
    }

    private WorkshopVersion Load(string game, int number)
    {
        string key = game + "/" + number.ToString();
        if (!versions.TryGetValue(key, out WorkshopVersion v))
        {
            // Room is made before a new entry is added; a retry reuses its entry.
            LetGoOfVersions();
            v = new WorkshopVersion { Game = game, Number = number };
            versions[key] = v;
        }
        v.Loading = true;
        v.Problem = null;
        v.UsedAt = uptime.Elapsed.TotalSeconds;

        // The version's URL on the backend, and a file name under which the loader takes the text.
        string url = $"{cfg.BackendUrl}/workshop/games/{game}/versions/{number}";
        string modeId = WorkshopPrefix + game;
        string fileName = $"{game}/v{number}.lua";
        Func<string, string, string, Func<Mod>> load = workshop.Load;
        // The current client is taken now; if the workshop has stopped it is null, and Fetch gives
        // up at once.
        HttpClient http = fetcher;
        string serverKey = cfg.ServerKey;

        Work("Workshop " + key, () =>
        {
            Stopwatch watch = Stopwatch.StartNew();
            OfferedMode mode = null;
            string problem = Fetch(http, url, serverKey, out string text);
            bool lasting = false;
            double fetched = watch.Elapsed.TotalMilliseconds;
            if (problem == null)
            {
                // A fetch that succeeded is counted, and the version is not fetched again, even if
                // loading it fails below.
                Interlocked.Increment(ref fetches);
                lasting = true;
                try
                {
                    Func<Mod> make = load(modeId, fileName, text);
                    string wrong = Catalogue.Check(modeId, make, out mode);
                    if (wrong != null)
                        problem = "this game cannot be played: " + wrong;
                }
                catch (Exception ex)
                {
                    problem = "this game cannot be played: " + ex.Message;
                }
            }
            double ms = watch.Elapsed.TotalMilliseconds;

            Do(() =>
            {
                v.Loading = false;
                v.Mode = problem == null ? mode : null;
                v.Problem = problem;
                // A fetch failure may be tried again after FetchAgainSeconds; after a good fetch
                // the result stands.
                v.RetryAt = lasting ? double.MaxValue : uptime.Elapsed.TotalSeconds + FetchAgainSeconds;
                if (problem == null)
                    log.Info($"workshop {game} v{number}: fetched ({text.Length / 1024d:0.#} K characters) in {fetched:0} ms " +
                             $"and loaded in {ms - fetched:0} ms: {mode.Info.Name}");
                else
                    log.Warn($"workshop {game} v{number}: {problem}");
                RetryHeld();
            });
        });
        return v;
    }

    private static string Fetch(HttpClient http, string url, string serverKey, out string text)
    {
        text = null;
        if (http == null)
            return "the server is stopping";
        try
        {
            using var timeout = new CancellationTokenSource(FetchTimeout);
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Add("X-Server-Key", serverKey);
            using HttpResponseMessage response = http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token)
                                                     .GetAwaiter().GetResult();
            int status = (int)response.StatusCode;
            // 404 means the backend has no such version; any status other than 200 is worth trying
            // again later.
            if (status == 404)
                return "the lobby has no such version of this game";
            if (status != 200)
                return $"the game's file could not be fetched (HTTP {status}): try again in a moment";

            string body;
            using (Stream stream = response.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
            using (var bytes = new MemoryStream())
            {
                // The body is read in 16 KB pieces into memory.
                byte[] buffer = new byte[16384];
                int read;
                while ((read = stream.ReadAsync(buffer, 0, buffer.Length, timeout.Token).GetAwaiter().GetResult()) > 0)
                {
                    // Checked before writing: with 2,090,000 bytes read and 16,384 more arriving,
                    // 2,106,384 > 2,097,152, so the answer is too big.
                    if (bytes.Length + read > MostAnswerBytes)
                        return "the game's file is too big to be played";
                    bytes.Write(buffer, 0, read);
                }
                // Decoded as UTF-8 without throwing on bad bytes, which become replacement
                // characters; GetBuffer avoids a copy, and only the first Length bytes are read.
                body = new UTF8Encoding(false, false).GetString(bytes.GetBuffer(), 0, (int)bytes.Length);
            }

            // A JSON answer (any media type ending in "json", in any case) has to be an object
            // whose "lua" member is a string; that string is the game.
            if ((response.Content.Headers.ContentType?.MediaType ?? "").EndsWith("json", StringComparison.OrdinalIgnoreCase))
            {
                if (!(Json.Parse(body) is Dictionary<string, object> answer) || !answer.TryGetValue("lua", out object lua)
                    || !(lua is string source))
                    return "the lobby's answer for this game has no \"lua\"";
                body = source;
            }
            // This bound is on characters of the source, after any JSON wrapper.
            if (body.Length > MostGameBytes)
                return "the game's file is too big to be played";

            text = body;
            return null;
        }
        catch (OperationCanceledException)
        {
            return "the game's file could not be fetched in time: try again in a moment";
        }
        catch (FormatException)
        {
            return "the lobby's answer for this game could not be read";
        }
        catch (Exception ex)
        {
            return "the game's file could not be fetched (" + ex.GetBaseException().Message + "): try again in a moment";
        }
    }

    private void LetGoOfVersions()
    {
        // Same eviction as LetGoOfLevels, without files to release: the least recently used
        // version that is neither loading nor played goes.
        while (versions.Count >= MostVersionsKept)
        {
            WorkshopVersion oldest = null;
            foreach (WorkshopVersion v in versions.Values)
                if (!v.Loading && !Played(v) && (oldest == null || v.UsedAt < oldest.UsedAt))
                    oldest = v;
            if (oldest == null) return;
            versions.Remove(oldest.Game + "/" + oldest.Number.ToString());
        }
    }

    private bool Played(WorkshopVersion v)
    {
        string modeId = WorkshopPrefix + v.Game;
        foreach (Match m in matches.Values)
            if (m.Mode == modeId && m.Version == v.Number)
                return true;
        // Worlds do not play workshop games, so only matches count.
        return false;
    }

    private void OpenWorkshopRoom(ConnectionRequest request, string text, int content, double since, Ticket t,
                                  OfferedMode mode, Dictionary<string, int> chosen)
    {
        // Held first; RetryHeld lets the request in once the match exists, or sees it refused.
        Hold(request, text, t.Match, content, since);
        // A build for this id is already running, and the held request waits for it.
        if (!building.Add(t.Match))
            return;

        string matchId = t.Match;
        string modeId = t.Mode;
        string game = t.Mode.Substring(WorkshopPrefix.Length);
        int number = (int)t.Version;
        int tickRate = cfg.TickRate;

        Work("Room " + matchId, () =>
        {
            Room room = null;
            int changed = -1;
            string problem = null;
            Stopwatch watch = Stopwatch.StartNew();
            try
            {
                room = new Room(matchId, mode.Make(), chosen, tickRate, log, null);
                // The index of ChangedSentence in the room's texts, kept in the Match so
                // WorkshopChanged can end the room with it.
                changed = room.AddEngineText(ChangedSentence);
            }
            catch (Exception ex)
            {
                problem = ex.Message;
            }
            double ms = watch.Elapsed.TotalMilliseconds;

            Do(() =>
            {
                // Back on the stepping thread, the outcome is checked in order: a failed build, a
                // newer version published meanwhile, then an id taken meanwhile.
                building.Remove(matchId);
                if (problem != null)
                {
                    log.Warn($"match {matchId}: {modeId} v{number} could not be started: {problem}");
                    RefuseHeld(matchId, "this match could not be started on this server");
                }
                else if (newestVersion.TryGetValue(game, out int newest) && number < newest)
                    RefuseHeld(matchId, ChangedSentence);
                else if (matches.ContainsKey(matchId) || rooms.ContainsKey(matchId))
                    RefuseHeld(matchId, "this match could not be started on this server");
                else
                {
                    matches[matchId] = new Match { Id = matchId, Mode = modeId, Room = room, Version = number, ChangedText = changed };
                    rooms[matchId] = room;
                    log.Info($"match {matchId}: room opened for {modeId} v{number} {Shown(chosen)}, made in {ms:0} ms off the game's thread");
                }
                // Runs in every case: on success held tickets join, and after a refusal no held
                // request for this match remains.
                RetryHeld();
            });
        });
    }

    // Slow work (fetching, loading, building rooms) runs on a thread of its own, with a big stack.
    private void Work(string name, Action work)
    {
        // A background thread, so it does not keep the process alive; an exception is logged
        // through Do on the stepping thread.
        new Thread(() =>
        {
            try
            {
                work();
            }
            catch (Exception ex)
            {
                Do(() => log.Warn(name + ": " + ex.Message));
            }
        }, WorkStack) { IsBackground = true, Name = name }.Start();
    }

    // A newer version of a workshop game was published: the rooms of older ones end.
    public int WorkshopChanged(string game, int number)
    {
        if (!IsGameId(game) || number < 1)
            return 0;
        // When the table is full and the game is new, games nothing here uses are forgotten first.
        if (newestVersion.Count >= MostGamesRemembered && !newestVersion.ContainsKey(game))
            ForgetQuietGames();
        if (!newestVersion.TryGetValue(game, out int newest) || number > newest)
            newestVersion[game] = number;

        string modeId = WorkshopPrefix + game;
        int ended = 0;
        foreach (Match m in matches.Values)
            if (m.Mode == modeId && m.Version < number && m.ChangedText >= 0 && m.Room.EndWith(m.ChangedText))
                ended++;

        var older = new List<string>();
        foreach (KeyValuePair<string, WorkshopVersion> v in versions)
            if (v.Value.Game == game && v.Value.Number < number && !v.Value.Loading)
                older.Add(v.Key);
        foreach (string key in older)
            versions.Remove(key);

        log.Info($"workshop {game}: version {number} is the newest; {ended} room{(ended == 1 ? "" : "s")} of an older one ended");
        // Held tickets for older versions come back through JoinMatch and are refused with
        // ChangedSentence.
        RetryHeld();
        return ended;
    }

    private void ForgetQuietGames()
    {
        // A game counts as in use if any version of it is cached or any match plays it; the rest
        // are dropped. When every game is in use, nothing is removed and the table grows past its
        // bound.
        var inUse = new HashSet<string>();
        foreach (WorkshopVersion v in versions.Values)
            inUse.Add(v.Game);
        foreach (Match m in matches.Values)
            if (IsWorkshopMode(m.Mode))
                inUse.Add(m.Mode.Substring(WorkshopPrefix.Length));

        var quiet = new List<string>();
        foreach (string game in newestVersion.Keys)
            if (!inUse.Contains(game))
                quiet.Add(game);
        foreach (string game in quiet)
            newestVersion.Remove(game);
    }

    // --- worlds ----------------------------------------------------------------------------

    public bool Worlds => Folders && !string.IsNullOrEmpty(cfg.ServerId);

    /// <summary>
    /// The configured rescue folder, or "rescue" next to the program, made absolute.
    /// </summary>
    public string RescueRoot => Path.GetFullPath(!string.IsNullOrEmpty(cfg.RescueFolder)
        ? cfg.RescueFolder
        : Path.Combine(AppContext.BaseDirectory, "rescue"));

    public Room WorldRoomOf(string worldId)
    {
        // An opening or closing world has no room to show.
        if (!worlds.TryGetValue(worldId, out WorldRoom w) || (w.State != WorldState.Open && w.State != WorldState.Lost))
            return null;
        return w.Room;
    }

    public BackendStore WorldStoreOf(string worldId)
        => worlds.TryGetValue(worldId, out WorldRoom w) ? w.Store : null;

    public bool HasWorld(string worldId) => worlds.ContainsKey(worldId);

    public string RescuedTo(string worldId)
    {
        // A world still present answers with its own rescue folder; one already removed answers
        // with the last folder recorded for it.
        if (worlds.TryGetValue(worldId, out WorldRoom w))
            return w.Rescued;
        return lastRescued.TryGetValue(worldId, out string folder) ? folder : null;
    }

    public int WorldsOpened => worldsOpened;
    public int WorldsClosed => worldsClosed;
    public int WorldsLost => worldsLost;

    private void OpenWorld(string game, int number, string worldId, Dictionary<string, object> options, int players,
                           Action<string, string> answer)
    {
        if (!Worlds)
        {
            answer(NoWorldsReason, NoWorlds);
            return;
        }
        if (!BackendStore.IsWorldId(worldId) || !LevelPaths.IsGameId(game) || number < 1)
        {
            answer("save", "the hub named no world, level or version this server can open");
            return;
        }

        if (worlds.TryGetValue(worldId, out WorldRoom known))
        {
            if (known.State == WorldState.Opening)
            {
                known.Waiting.Add(answer);
                return;
            }
            if (known.State == WorldState.Open)
            {
                if (known.Game != game)
                {
                    answer("busy", "a world with that id of another level is open on this server");
                    return;
                }
                if (known.Version != number)
                    log.Info($"world {worldId}: asked for with version {number} of its level; it plays version {known.Version} until it is let go");
                answer(null, null);
                return;
            }
            // Lost or closing: opened again once it is gone.
            known.Again.Add(() => OpenWorld(game, number, worldId, options, players, answer));
            return;
        }

        // Shutdown blocks only new worlds; requests for known ones are answered above.
        if (stopping)
        {
            answer("busy", "the server is stopping");
            return;
        }
        if (rooms.ContainsKey(worldId) || matches.ContainsKey(worldId))
        {
            answer("busy", "a room with that id is open on this server");
            return;
        }

        // The same capacity rule as OpenLevel: at least one seat is reserved.
        int playing = 0;
        foreach (Room r in rooms.Values)
            playing += r.Sessions.Count;
        if (playing + Math.Max(1, players) > cfg.MaxPlayers)
        {
            answer("full", $"the server is full ({cfg.MaxPlayers} players)");
            return;
        }

        // The entry is made as Opening before the level loads, so later requests for this world
        // wait on it instead of opening it twice.
        var w = new WorldRoom { Id = worldId, Game = game, Version = number, State = WorldState.Opening };
        worlds[worldId] = w;
        w.Waiting.Add(answer);

        WithLevel(game, number, v =>
        {
            if (v.Problem != null)
            {
                OpenFailed(w, v.Reason ?? "files", v.Problem);
                return;
            }
            // A level has to declare itself a world in its card to be opened as one.
            if (!v.Mode.Info.Stays)
            {
                OpenFailed(w, "loads", "this version of the level is not a world: its card does not say stays = true");
                return;
            }
            if (!v.Mode.Choose(options ?? new Dictionary<string, object>(), out Dictionary<string, int> chosen, out string why))
            {
                OpenFailed(w, "loads", why);
                return;
            }
            v.UsedAt = uptime.Elapsed.TotalSeconds;
            OpenWorldRoom(w, v.Mode, chosen);
        });
    }

    private void OpenWorldRoom(WorldRoom w, OfferedMode mode, Dictionary<string, int> chosen)
    {
        string worldId = w.Id;
        string game = w.Game;
        string url = cfg.BackendUrl;
        string key = cfg.ServerKey;
        string serverId = cfg.ServerId;
        int number = w.Version;
        int tickRate = cfg.TickRate;

        Work("World " + worldId, () =>
        {
            Stopwatch watch = Stopwatch.StartNew();
            var store = new BackendStore(url, key, worldId, serverId, number, log);
            // Set before Open, so KeepWorldsAtLast can close the store of a world still opening.
            w.Store = store;
            string problem = store.Open(out string reason);
            SaveImage save = null;
            Room room = null;
            int lostText = -1;

            if (problem == null)
            {
                try
                {
                    // No save means a new world, as the log line below shows.
                    save = store.Load();
                }
                catch (Exception ex) when (ex is InvalidDataException || ex is IOException)
                {
                    problem = "its save could not be read: " + ex.Message;
                    reason = "save";
                }
            }
            double read = watch.Elapsed.TotalMilliseconds;

            if (problem == null)
            {
                try
                {
                    room = new Room(worldId, mode.Make(), chosen, tickRate, log, save);
                    // The index of WorldLostSentence, used by Lose to end the room.
                    lostText = room.AddEngineText(WorldLostSentence);
                }
                catch (Exception ex)
                {
                    problem = "the level could not be started" + (save != null ? " with its save" : "") + ": " + ex.Message;
                    reason = "loads";
                }
            }
            double built = watch.Elapsed.TotalMilliseconds - read;

            // A world built while the server began stopping is given up, and its store is closed
            // below.
            if (problem == null && stopping)
            {
                problem = "the server is stopping";
                reason = "busy";
            }
            if (problem != null)
                store.Close();

            Do(() =>
            {
                if (problem != null)
                {
                    OpenFailed(w, reason ?? "save", problem);
                    return;
                }
                if (rooms.ContainsKey(worldId) || matches.ContainsKey(worldId))
                {
                    // The store is closed in the background so the step does not wait on it.
                    Task.Run(() => store.Close());
                    OpenFailed(w, "busy", "a room with that id is open on this server");
                    return;
                }

                // From here the room keeps its state in the store.
                room.KeepIn(store);
                w.Room = room;
                w.LostText = lostText;
                w.State = WorldState.Open;
                // The empty timer starts at once, so a world nobody joins is let go after
                // WorldEmptySeconds.
                w.EmptySince = uptime.Elapsed.TotalSeconds;
                rooms[worldId] = room;
                worldsOpened++;

                string what = save != null
                    ? $"checkpoint {store.OpenedSeq.ToString(CultureInfo.InvariantCulture)}: {store.OpenedParts} parts, " +
                      $"{(store.ReadBytes / 1024d).ToString("0.#", CultureInfo.InvariantCulture)} KB " +
                      $"({save.PieceCount} pieces, {save.Players.Count} players, {save.Animals.Count} animals)"
                    : "a new world";
                log.Info($"world {worldId}: opened for level {game} v{number} \"{store.Name}\", {what}; " +
                         $"the lease taken in {store.OpenMs.ToString("0", CultureInfo.InvariantCulture)} ms, " +
                         $"the save read in {store.ReadMs.ToString("0", CultureInfo.InvariantCulture)} ms, " +
                         $"the room built in {built.ToString("0", CultureInfo.InvariantCulture)} ms, off the game's thread");

                // Copied and cleared before answering, so an answer that touches this world sees
                // no stale list.
                Action<string, string>[] waiting = w.Waiting.ToArray();
                w.Waiting.Clear();
                foreach (Action<string, string> answer in waiting)
                    answer(null, null);
                // Held world tickets now find the world open.
                RetryHeld();
            });
        });
    }

    private void OpenFailed(WorldRoom w, string reason, string problem)
    {
        log.Warn($"world {w.Id}: could not be opened ({reason}): {problem}");
        // The entry is removed before the Again actions run, so they start a fresh open instead of
        // queuing again.
        worlds.Remove(w.Id);
        Action<string, string>[] waiting = w.Waiting.ToArray();
        w.Waiting.Clear();
        foreach (Action<string, string> answer in waiting)
            answer(reason, problem);
        RefuseHeld(w.Id, "the world could not be opened on this server: " + problem);
        foreach (Action again in w.Again)
            again();
    }

    private void JoinWorld(ConnectionRequest request, string text, int content, double heldSince, Ticket t)
    {
        if (!Worlds)
        {
            Refuse(request, NoWorlds);
            return;
        }
        // A world ticket names a level mode, and its match id has to be a valid world id.
        string game = IsLevelMode(t.Mode) ? t.Mode.Substring(LevelPrefix.Length) : null;
        if (game == null || !LevelPaths.IsGameId(game) || !BackendStore.IsWorldId(t.Match))
        {
            Refuse(request, "the ticket names no world this server can open");
            return;
        }
        if (t.Version < 1)
        {
            Refuse(request, "the ticket names no version of the level: ask the lobby for a new one");
            return;
        }

        // A world not open yet holds the request and starts opening it, unless it is already
        // opening; a lost or closing world queues the open on its Again list.
        if (!worlds.TryGetValue(t.Match, out WorldRoom w) || w.State != WorldState.Open)
        {
            Hold(request, text, t.Match, content, heldSince);
            if (w == null || w.State != WorldState.Opening)
                OpenWorld(game, (int)t.Version, t.Match, t.Options, 1, (reason, why) =>
                {
                    // On success nothing is done here; the held request gets in through RetryHeld.
                    if (reason != null)
                        RefuseHeld(t.Match, "the world could not be opened on this server: " + why);
                });
            return;
        }

        Room room = w.Room;
        if (w.Game != game)
        {
            Refuse(request, "the ticket's level is not the world's");
            return;
        }
        if (content < room.Info.ContentLevel)
        {
            Refuse(request, "this mode needs a newer game: update needed");
            return;
        }

        LobbySpec lobby = room.Lobby;
        int team = -1;
        if (lobby.Teams.Length == 0)
        {
            if (t.Team != null)
            {
                Refuse(request, room.Info.Name + " has no teams, but the ticket names team '" + t.Team + "'");
                return;
            }
        }
        else
        {
            if (t.Team == null)
            {
                Refuse(request, "the ticket names no team, and " + room.Info.Name + " is played in teams");
                return;
            }
            team = lobby.TeamIndex(t.Team);
            if (team < 0)
            {
                Refuse(request, room.Info.Name + " has no team '" + t.Team + "'");
                return;
            }
        }

        Session again = Find(room.Sessions, t.Account);
        string full = ServerFull(again);
        // World capacity counts the room's sessions, leaving out a rejoining one.
        if (full == null && room.Sessions.Count - (again == null ? 0 : 1) >= lobby.MaxPlayers)
            full = $"the world is full ({lobby.MaxPlayers} players)";
        if (full != null)
        {
            Refuse(request, full);
            return;
        }

        if (again != null)
        {
            again.Peer.Tag = null;
            room.Leave(again);
            again.Peer.Disconnect(Encoding.UTF8.GetBytes("you joined this world again from another game"));
        }
        // A ticket for another version of the level is let in; the world keeps the version it was
        // opened with.
        if (t.Version != w.Version)
            log.Info($"world {w.Id}: {t.Name} comes with a ticket for version {t.Version}; the world plays version {w.Version}");

        usedNonces[t.Nonce] = t.Expires + ClockLeeway;
        NetPeer peer = request.Accept();
        peer.Tag = room.Join(peer, t.Name, team, t.Account);
        if (cfg.Driven)
            OnPeerConnected(peer);
        // A world with a player is no longer timed as empty.
        w.EmptySince = -1;
    }

    private void KeepWorlds()
    {
        if (worlds.Count == 0) return;
        double now = uptime.Elapsed.TotalSeconds;
        List<WorldRoom> gone = null;
        foreach (WorldRoom w in worlds.Values)
        {
            if (w.State == WorldState.Open)
            {
                if (w.Store.Lost)
                    Lose(w);
                else if (w.Room.Sessions.Count > 0)
                    w.EmptySince = -1;
                else if (w.EmptySince < 0)
                    w.EmptySince = now;
                else if (now - w.EmptySince >= cfg.WorldEmptySeconds)
                    Shut(w, now - w.EmptySince);
            }
            // A lost world's room is dropped once it has left rooms, closed, or emptied; until
            // then players still in it see the end message.
            if (w.State == WorldState.Lost && !w.RoomGone
                && (!rooms.ContainsKey(w.Id) || w.Room.Closed || w.Room.Sessions.Count == 0))
            {
                DropWorldRoom(w, WorldLostSentence);
                w.RoomGone = true;
            }
            // Both halves have to be done: RoomGone on the stepping thread, StoreLetGo from the
            // background task.
            if ((w.State == WorldState.Lost || w.State == WorldState.Closing) && w.RoomGone && w.StoreLetGo)
                (gone ??= new List<WorldRoom>()).Add(w);
        }
        if (gone == null) return;

        foreach (WorldRoom w in gone)
        {
            worlds.Remove(w.Id);
            if (w.Rescued != null)
                lastRescued[w.Id] = w.Rescued;
            // Requests that came while the world was going now open it again.
            foreach (Action again in w.Again)
                again();
        }
        // Held tickets for a removed world come back and start a fresh open.
        RetryHeld();
    }

    private void DropWorldRoom(WorldRoom w, string why)
    {
        // Removed only if the room under this id is still the world's own room.
        if (rooms.TryGetValue(w.Id, out Room room) && room == w.Room)
            rooms.Remove(w.Id);
        foreach (Session s in new List<Session>(w.Room.Sessions))
            if (s.Peer != null)
            {
                // Tag is cleared before Disconnect so OnPeerDisconnected does not call Leave for
                // these players.
                s.Peer.Tag = null;
                s.Peer.Disconnect(Encoding.UTF8.GetBytes(why));
            }
    }

    // The world's store lost its lease or its writes: the world takes no more changes, its
    // players are told, and its save is rescued to a folder.
    private void Lose(WorldRoom w)
    {
        w.State = WorldState.Lost;
        worldsLost++;
        // The save is captured before KeepIn(null) takes the store from the room; a failed capture
        // means nothing can be rescued.
        WorldCapture cap = null;
        try
        {
            cap = w.Room.Capture(true);
        }
        catch (Exception ex)
        {
            log.Warn("world " + w.Id + ": its save could not be taken for the rescue: " + ex.Message);
        }
        w.Room.KeepIn(null);
        try
        {
            w.Room.EndWith(w.LostText);
        }
        catch (ArgumentException ex)
        {
            log.Warn("world " + w.Id + ": its players could not be told: " + ex.Message);
        }
        // Logged as a warning, with the players told and the rescue folder.
        int players = w.Room.Sessions.Count;
        log.Warn($"world {w.Id}: {w.Store.LostWhy}. It takes no more changes, its {players} player{(players == 1 ? " is" : "s are")} told, " +
                 $"and it closes; its save goes to {RescueRoot}");

        BackendStore store = w.Store;
        string id = w.Id;
        // The rescue and the store's close run in the background; Going lets KeepWorldsAtLast wait
        // for them, and the results come back through Do.
        w.Going = Task.Run(() =>
        {
            string rescued = cap != null ? Rescue(id, cap) : null;
            store.Close();
            Do(() =>
            {
                w.Rescued = rescued;
                w.StoreLetGo = true;
            });
        });
    }

    private void Shut(WorldRoom w, double emptyFor)
    {
        // The room is dropped at once, disconnecting anyone in it, and the last checkpoint runs in
        // the background.
        w.State = WorldState.Closing;
        DropWorldRoom(w, "the world was let go");
        w.RoomGone = true;
        log.Info($"world {w.Id}: nobody in it for {emptyFor.ToString("0", CultureInfo.InvariantCulture)} s: its last checkpoint, then it is let go");
        w.Going = Task.Run(() =>
        {
            string said = LetGo(w);
            Do(() =>
            {
                w.StoreLetGo = true;
                worldsClosed++;
                log.Info("world " + w.Id + ": " + said);
            });
        });
    }

    private string LetGo(WorldRoom w)
    {
        Stopwatch watch = Stopwatch.StartNew();
        bool kept = false;
        try
        {
            kept = w.Room.KeepAtLast(WorldLastSeconds);
        }
        catch (Exception ex)
        {
            log.Warn("world " + w.Id + ": its last checkpoint failed: " + ex.Message);
        }
        if (kept)
            return "let go: its last checkpoint is kept on our servers and its lease is ended, in " +
                   watch.Elapsed.TotalMilliseconds.ToString("0", CultureInfo.InvariantCulture) + " ms";

        string rescued = null;
        try
        {
            rescued = Rescue(w.Id, w.Room.Capture(true));
        }
        catch (Exception ex)
        {
            log.Warn("world " + w.Id + ": its save could not be taken for the rescue: " + ex.Message);
        }
        w.Store.Close();
        w.Rescued = rescued;
        return "let go, but its last checkpoint could not be made whole on our servers (" +
               (w.Store.LostWhy ?? "not within " + WorldLastSeconds.ToString("0", CultureInfo.InvariantCulture) + " s") + "): " +
               (rescued != null ? "its save is in " + rescued : "and its save could not be rescued");
    }

    private string Rescue(string worldId, WorldCapture cap)
    {
        try
        {
            string root = RescueRoot;
            Directory.CreateDirectory(root);
            // The folder is named <world id>-<Unix seconds>; if that folder exists, -2, -3 and so
            // on are added until the name is free.
            string stamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
            string name = worldId + "-" + stamp;
            for (int n = 2; Directory.Exists(Path.Combine(root, name)); n++)
                name = $"{worldId}-{stamp}-{n.ToString(CultureInfo.InvariantCulture)}";

            var folder = new FolderStore(root, name, log);
            List<SavePart> parts = cap.Pack();
            bool ok = false;
            using (var done = new ManualResetEventSlim())
            {
                // Seq is at least 1; the write reports through a callback, and the wait below
                // bounds it at 30 s, after which ok stays false.
                folder.Write(Math.Max(1L, cap.Head.Seq), parts, Array.Empty<string>(), kept =>
                {
                    ok = kept;
                    done.Set();
                });
                done.Wait(TimeSpan.FromSeconds(30));
            }
            folder.Close();
            if (!ok)
            {
                log.Warn("world " + worldId + ": its save could not be written to " + folder.Folder);
                return null;
            }

            long size = 0;
            // The rescued size is the sum of the parts, for the log.
            foreach (SavePart part in parts)
                size += part.Data.Length;
            log.Warn($"world {worldId}: its save is rescued in {folder.Folder} ({parts.Count} parts, " +
                     $"{(size / 1024d).ToString("0.#", CultureInfo.InvariantCulture)} KB)");
            return folder.Folder;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is InvalidDataException)
        {
            log.Warn("world " + worldId + ": its save could not be rescued: " + ex.Message);
            return null;
        }
    }

    // The server stops: every open world gets its last checkpoint, in parallel, within a bound.
    private void KeepWorldsAtLast()
    {
        stopping = true;
        if (worlds.Count == 0) return;

        Stopwatch watch = Stopwatch.StartNew();
        var going = new List<Task>();
        int kept = 0;
        int open = 0;
        foreach (WorldRoom w in worlds.Values)
        {
            if (w.State == WorldState.Open)
            {
                open++;
                WorldRoom world = w;
                going.Add(Task.Run(() =>
                {
                    string said = LetGo(world);
                    if (world.Rescued == null)
                        Interlocked.Increment(ref kept);
                    log.Info("world " + world.Id + ": the server stops: " + said);
                }));
            }
            else if (w.Going != null)
                going.Add(w.Going);
            else if (w.State == WorldState.Opening && w.Store != null)
                going.Add(Task.Run(() => w.Store.Close()));
        }

        try
        {
            // Waits for WorldLastSeconds + 5 s (25 s with the default); a task still running by
            // then is left behind.
            Task.WaitAll(going.ToArray(), TimeSpan.FromSeconds(WorldLastSeconds + 5));
        }
        catch (AggregateException ex)
        {
            log.Warn("worlds: letting them go failed: " + ex.GetBaseException().Message);
        }
        if (open > 0)
            log.Info($"worlds: {kept} of {open} kept whole on our servers as the server stops, " +
                     $"in {watch.Elapsed.TotalMilliseconds.ToString("0", CultureInfo.InvariantCulture)} ms");
    }

    private bool WorldPlays(string game, int number)
    {
        foreach (WorldRoom w in worlds.Values)
            if (w.Game == game && w.Version == number && w.State != WorldState.Closing)
                return true;
        return false;
    }

    private int WorldsHeld()
    {
        int count = 0;
        foreach (WorldRoom w in worlds.Values)
            if (w.State == WorldState.Open || w.State == WorldState.Lost)
                count++;
        return count;
    }

    /// <summary>
    /// One version of a level: Mode once loaded, or Problem and Reason once failed; RetryAt says
    /// when a failure may be retried, Held is the cache's handle on its files, and Then holds
    /// actions waiting for the load.
    /// </summary>
    private sealed class LevelVersion
    {
        public string Game;
        public int Number;
        public OfferedMode Mode;
        public string Problem;
        public string Reason;
        public bool Loading;
        public double RetryAt;
        public double UsedAt;
        public LevelCache.Version Held;
        public readonly List<Action> Then = new List<Action>();
    }

    /// <summary>
    /// A lobby match: Ahead while it waits for the first players, ChangedText as the registered
    /// index or -1, and EmptySince as the uptime second it emptied, or -1 while not empty.
    /// </summary>
    private sealed class Match
    {
        public string Id;
        public string Mode;
        public Room Room;
        public int Version;
        public bool Ahead;
        public int ChangedText = -1;
        public double EmptySince = -1;
    }

    /// <summary>
    /// One fetched workshop version: Mode once loaded, or Problem with RetryAt, and UsedAt for
    /// eviction.
    /// </summary>
    private sealed class WorkshopVersion
    {
        public string Game;
        public int Number;
        public OfferedMode Mode;
        public string Problem;
        public bool Loading;
        public double RetryAt;
        public double UsedAt;
    }

    /// <summary>
    /// A join request kept until what it needs is ready; Since is the first attempt's time in
    /// uptime seconds.
    /// </summary>
    private sealed class Held
    {
        public ConnectionRequest Request;
        public string Ticket;
        public string Match;
        public int Content;
        public double Since;
    }

    /// <summary>
    /// Store is volatile because the work thread sets it. Going is the background task letting the
    /// world go, RoomGone and StoreLetGo mark the two halves of removal, Waiting holds open
    /// answers, and Again holds opens for after removal.
    /// </summary>
    private sealed class WorldRoom
    {
        public string Id;
        public string Game;
        public int Version;
        public WorldState State;
        public Room Room;
        public volatile BackendStore Store;
        public Task Going;
        public bool RoomGone;
        public bool StoreLetGo;
        public string Rescued;
        public int LostText = -1;
        public double EmptySince = -1;
        public readonly List<Action<string, string>> Waiting = new List<Action<string, string>>();
        public readonly List<Action> Again = new List<Action>();
    }

    /// <summary>
    /// Opening becomes Open, or the entry is removed on failure; Open becomes Lost when the store
    /// is lost, or Closing when it stays empty; Lost and Closing entries are removed once both
    /// halves are done.
    /// </summary>
    private enum WorldState
    {
        Opening = 0,
        Open = 1,
        Lost = 2,
        Closing = 3,
    }
}
