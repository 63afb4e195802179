/*
 * Builds one match from a mod and then admits and removes players. The constructor asks the mod to
 * describe itself, read its options, define its content and build its map, then checks every limit
 * and throws InvalidOperationException on the first one broken. After that it starts the match's
 * subsystems and enters either the gathering phase or the playing phase. Join and Leave change the
 * session list and then tell the mod through Raise and Dispatch. Raise queues each mod callback,
 * Dispatch runs the queue up to a cap per tick, and Tell logs any exception a callback throws
 * instead of passing it on.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Vellevan.Api;
using Vellevan.Core;
using Vellevan.Net;
using LiteNetLib;
using LiteNetLib.Utils;

namespace Vellevan.Server
{
	/// <summary>One match of one mod: what is being played, its world, its sessions, its clock.</summary>
	public sealed partial class Room : IMatch, IAtlasMatch, IBreathMatch, IChestMatch, IEquipMatch, IHoldingMatch, IScreensMatch, IShootingMatch, ISiteMatch, IToolsMatch, IWordsMatch
	{
		public readonly ModInfo Info = new ModInfo();
		public readonly Definitions Defs = new Definitions();
		private readonly List<Session> sessions = new List<Session>();
		private readonly List<BlockOp> ops = new List<BlockOp>();
		private readonly List<BlockOp> recent = new List<BlockOp>();
		/// <summary>Reused to pack what goes out each tick.</summary>
		private readonly BitWriter writer = new BitWriter(2048);
		public int GatherWait = 10;
		private readonly HashSet<Cell> touched = new HashSet<Cell>();
		private readonly Dictionary<byte, int> playerScores = new Dictionary<byte, int>();
		private readonly Queue<(string what, System.Action call)> pending = new Queue<(string what, System.Action call)>();
		private readonly List<Timer> timers = new List<Timer>();
		private readonly List<Arrow> arrows = new List<Arrow>();
		private readonly List<(ArrowNews, uint)> arrowNews = new List<(ArrowNews, uint)>();
		private readonly List<(string text, Text line)> lines = new List<(string, Text)>();
		private MatchView view = new MatchView();
		private bool viewDirty = true;
		private readonly List<Thing> things = new List<Thing>();
		private readonly List<int> countersShown = new List<int>();
		private readonly Dictionary<(int team, int counter), EntryRule> entryForAll = new Dictionary<(int, int), EntryRule>();
		private readonly Dictionary<(int team, int counter, int thing), EntryRule> entryForTeam = new Dictionary<(int, int, int), EntryRule>();
		private readonly Dictionary<(byte player, int counter, int thing), EntryRule> entryForPlayer = new Dictionary<(byte, int, int), EntryRule>();
		private readonly Queue<(int column, int world)> herdsWaiting = new Queue<(int, int)>();
		private readonly HashSet<long> herdsDone = new HashSet<long>();
		private readonly HashSet<long> herdsDoneWater = new HashSet<long>();
		private int wildCounted = -1;
		private int wetCounted = -1;
		private int wadingCounted = -1;
		private readonly Cell[] underNow = new Cell[4];
		private double[] blockHurts = new double[1];
		private bool[] blockKills = new bool[1];
		private readonly List<Animal> touchingAnimals = new List<Animal>();
		private long hoursBegun = long.MinValue;
		private readonly List<Animal> animals = new List<Animal>();
		private readonly List<Animal> stepping = new List<Animal>();
		private readonly Animal[] byId = new Animal[16384];
		private readonly PathFinder finder = new PathFinder();
		/// <summary>
		/// Seeded with a fixed number, so a new room draws the same sequence of values each time it
		/// is created.
		/// </summary>
		private Random chance = new Random(20261112);
		private readonly int[] chosen = new int[10];
		private readonly int[] urgencies = new int[10];
		/// <summary>
		/// Keyed with an ordinal comparer, as are the other string-keyed maps here, so keys that
		/// differ only in letter case are separate entries.
		/// </summary>
		private readonly Dictionary<string, AtlasSeen> fogs = new Dictionary<string, AtlasSeen>(StringComparer.Ordinal);
		private readonly AtlasSeen fogForAll = new AtlasSeen();
		private readonly Dictionary<string, HashSet<long>> fogChanged = new Dictionary<string, HashSet<long>>(StringComparer.Ordinal);
		private readonly Dictionary<string, List<(AtlasMarker Marker, string Owner)>> partyMarkers = new Dictionary<string, List<(AtlasMarker, string)>>(StringComparer.Ordinal);
		private readonly List<(string, AtlasMarker)> gameMarkers = new List<(string, AtlasMarker)>();
		private readonly Dictionary<string, List<(string, AtlasMarker)>> playerMarkers = new Dictionary<string, List<(string, AtlasMarker)>>(StringComparer.Ordinal);
		private readonly HashSet<string> markersChanged = new HashSet<string>(StringComparer.Ordinal);
		private readonly HashSet<string> playerMarkersChanged = new HashSet<string>(StringComparer.Ordinal);
		private int nextMarker = 1;
		private readonly List<ScreenBar> bars = new List<ScreenBar>();
		private readonly List<LitBomb> bombs = new List<LitBomb>();
		private readonly Queue<uint> blastTicks = new Queue<uint>();
		private readonly List<AimedLasting> aimedEffects = new List<AimedLasting>();
		private readonly Dictionary<Cell, ChestState> chests = new Dictionary<Cell, ChestState>();
		/// <summary>
		/// A sorted set of tuples orders its entries by the first element, then the second, and so
		/// on, so enumeration starts with the smallest first value.
		/// </summary>
		private readonly SortedSet<(uint, int, int, int)> chestsDue = new SortedSet<(uint, int, int, int)>();
		private readonly Dictionary<Cell, uint> chestDueAt = new Dictionary<Cell, uint>();
		private readonly Dictionary<byte, int> chestChanged = new Dictionary<byte, int>();
		private readonly Dictionary<int, int> chestMade = new Dictionary<int, int>();
		private long chestsStillSince = -1;
		private int sharedControls = 511;
		private int toldControls = 9;
		private readonly List<RecipePart> shortItems = new List<RecipePart>();
		private readonly List<Cost> shortCounters = new List<Cost>();
		private readonly List<DigNews> digs = new List<DigNews>();
		private List<uint>[] platformCalls = new List<uint>[0];
		private readonly List<Animal> playingAnimals = new List<Animal>();
		private readonly Dictionary<string, SavePlayer> away = new Dictionary<string, SavePlayer>(StringComparer.Ordinal);
		private readonly List<SavedPiece> piecesLaid = new List<SavedPiece>();
		/// <summary>
		/// The only collection in this list built to be filled from several threads at once.
		/// </summary>
		private readonly ConcurrentQueue<Kept> keptQueue = new ConcurrentQueue<Kept>();
		private Dictionary<string, byte[]> lastSites = new Dictionary<string, byte[]>(StringComparer.Ordinal);
		private Dictionary<string, byte[]> lastChests = new Dictionary<string, byte[]>(StringComparer.Ordinal);
		private bool lastOk = true;
		private readonly Dictionary<long, byte[]> packedKept = new Dictionary<long, byte[]>();
		private readonly Dictionary<Cell, uint> placesReady = new Dictionary<Cell, uint>();
		private readonly Dictionary<string, int> signalSums = new Dictionary<string, int>();
		private readonly Dictionary<string, int> rulesAmounts = new Dictionary<string, int>();
		private readonly Dictionary<Cell, List<(string, int)>> sending = new Dictionary<Cell, List<(string, int)>>();
		private readonly Dictionary<string, HashSet<Cell>> hearing = new Dictionary<string, HashSet<Cell>>();
		private readonly Dictionary<Cell, List<string>> heardBy = new Dictionary<Cell, List<string>>();
		private readonly Dictionary<string, int> signalsChanged = new Dictionary<string, int>();
		private readonly List<(uint, Cell, ushort, int)> comingBack = new List<(uint, Cell, ushort, int)>();
		private readonly Dictionary<long, List<int>> siteSquares = new Dictionary<long, List<int>>();
		private readonly Dictionary<IMatchAnimal, int> siteAnimals = new Dictionary<IMatchAnimal, int>();
		private readonly Dictionary<Zone, int> siteZones = new Dictionary<Zone, int>();
		private readonly List<int> awakeSites = new List<int>();
		private readonly Dictionary<int, LoopPlaying> loopsPlaying = new Dictionary<int, LoopPlaying>();
		private readonly List<LoopPlaying> setsWaiting = new List<LoopPlaying>();
		private readonly List<int> loopsGone = new List<int>();
		private int nextLoop = 1;
		public bool TellsDoings { get; set; } = true;
		private readonly Dictionary<ushort, uint> givesAgainAt = new Dictionary<ushort, uint>();
		private readonly List<(ushort, int, uint)> turningBack = new List<(ushort, int, uint)>();
		private readonly Queue<(Cell, uint)> floods = new Queue<(Cell, uint)>();
		private readonly HashSet<Cell> flooding = new HashSet<Cell>();
		private readonly Dictionary<string, Room> worldRooms = new Dictionary<string, Room>(StringComparer.Ordinal);
		private readonly Dictionary<string, SaveImage> worldSaves = new Dictionary<string, SaveImage>(StringComparer.Ordinal);
		private readonly List<Travel> travels = new List<Travel>();
		private readonly List<Zone> movingZones = new List<Zone>();
		private bool[] shownAtStart = new bool[0];

		/// <summary>
		/// Each step reads what the steps before it made. Options needs Info from Describe, and
		/// Define and BuildMap need the Options and Defs built just above them. Any broken rule
		/// throws before the room is used.
		/// </summary>
		public Room(string id, Mod mod, IDictionary<string, int> chosen, int tickRate, ILog log, SaveImage save = null)
		{
			Id = id;
			Mod = mod;
			// levelMod keeps the mod as it was passed in, because Mod is replaced below by what
			// WithSites returns.
			levelMod = mod;
			chosenOptions = chosen;
			TickRate = tickRate;
			this.log = log;
			opened = save;
			restoring = save != null;
			mod.Describe(Info);
			Options = new Options(Info, chosen);
			Lobby = mod.Lobby(Options);
			mod.Define(Defs, Options);
			Map = mod.BuildMap(Defs, Options);
			Mod = WithSites(mod);
			// Respawn indexes Map.Spawns with a modulo, so this check is what keeps that from
			// dividing by zero.
			if (Map.Spawns.Count == 0) { throw new InvalidOperationException(Info.Id + ": the map has no place to start"); }
			MinPlayers = Math.Max(1, Lobby.MinPlayers);
			// Zero teams is allowed, meaning a free-for-all, as is 2 to 8. Exactly one team, or
			// more than eight, is refused.
			if (Lobby.Teams.Length == 1 || Lobby.Teams.Length > 8)
			{
				throw new InvalidOperationException(Info.Id + ": a mode has no teams, or 2 to 8, not " + Lobby.Teams.Length);
			}
			teamScores = new int[Lobby.Teams.Length];
			teamStates = new Text[Lobby.Teams.Length];
			if (Map.Marks.Count > World.MostMarks) { throw new InvalidOperationException(Info.Id + ": a map has at most 64 marks"); }
			if (Map.Zones.Count > World.MostZones)
			{
				throw new InvalidOperationException(Info.Id + ": a map has at most 255 zones, and this one has " + Map.Zones.Count);
			}
			CheckZones();
			StartPlatforms();
			marksStanding = new bool[Map.Marks.Count];
			for (int i = 0; i < Map.Marks.Count; i++)
			{
				Mark mark = Map.Marks[i];
				// A team of -1 passes, along with 0 up to one less than the team count. A team of
				// 3 is refused when the mode has three teams.
				if (!World.Inside(mark.Cell) || mark.Team >= Lobby.Teams.Length || mark.Team < -1)
				{
					throw new InvalidOperationException(Info.Id + ": mark '" + mark.Name + "' is outside the world or names a team the mode lacks");
				}
				marksStanding[i] = World.Standing(mark);
			}
			if (Map.Generators.Count > GameMap.MostGenerators) { throw new InvalidOperationException(Info.Id + ": a map has at most 32 generators"); }
			if (Map.Keepers.Count > World.MostKeepers) { throw new InvalidOperationException(Info.Id + ": a map has at most 16 keepers"); }
			foreach (Keeper keeper in Map.Keepers)
			{
				// Each keeper's Menu must index an existing entry in Defs.Menus, and each
				// generator's Thing below must index an existing entry in Defs.Things.
				if (keeper.Menu < 0 || keeper.Menu >= Defs.Menus.Count)
				{
					throw new InvalidOperationException(Info.Id + ": keeper '" + keeper.Name + "' has no menu");
				}
			}
			foreach (Generator generator in Map.Generators)
			{
				if (generator.Thing < 0 || generator.Thing >= Defs.Things.Count)
				{
					throw new InvalidOperationException(Info.Id + ": generator '" + generator.Name + "' makes no kind of thing");
				}
			}
			// Holds one entry for each generator, in the same order as Map.Generators.
			generatorAt = new uint[Map.Generators.Count];
			if (Defs.World.Backpack < 0 || Defs.World.Backpack > 27)
			{
				throw new InvalidOperationException(Info.Id + ": a backpack has 0 to 27 slots");
			}
			// Any counters, things, menus, keepers or backpack slots require content level 4. A
			// mode with none of these may declare a lower level.
			if ((Defs.Counters.Count > 0 || Defs.Things.Count > 0 || Defs.Menus.Count > 0 || Map.Keepers.Count > 0 || Defs.World.Backpack > 0) && Info.ContentLevel < 4)
			{
				throw new InvalidOperationException(Info.Id + ": a mode with counters, pickups, menus, keepers or a backpack needs content level 4, and says " + Info.ContentLevel);
			}
			// Change tracking is switched on before the chest, atlas, world and signal setup that
			// follows it.
			World.TrackChanges();
			StartChests();
			StartAtlas();
			OpenWorld();
			StartSignals();
			// Only a lazily made world with herds in its terrain recipe gets herds. HerdsOf runs
			// now for each column already made and is hooked to run for every column made later,
			// so no column is missed either way.
			if (World.Lazy && World.Recipe?.Terrain != null && World.Recipe.Terrain.Herds.Count > 0)
			{
				World.ForEachMadeColumn(HerdsOf);
				World.ColumnMadeNow += HerdsOf;
			}
			if (World.AnyShaped && Info.ContentLevel < Shapes.ContentLevel)
			{
				throw new InvalidOperationException(Info.Id + ": a map with blocks cut to shapes, or of a shape of their own, needs content level 14, and says " + Info.ContentLevel);
			}
			declaredBuilding = Defs.World.Building;
			ResolveSoundPlaces();
			// The sound must fit its kind, and "off" is refused here even if it fits.
			if (!Defs.SoundFits(Defs.Background, SoundKind.Background) || Defs.Background == "off")
			{
				throw new InvalidOperationException(Info.Id + ": \"" + Defs.Background + "\" is not a background sound of the game's library, nor one of the level's own sounds");
			}
			if (!Defs.SoundFits(Defs.Music, SoundKind.Music) || Defs.Music == "off")
			{
				throw new InvalidOperationException(Info.Id + ": \"" + Defs.Music + "\" is not music of the game's library, nor one of the level's own sounds");
			}
			mood = Defs.Mood.Clone();
			Weathering.Settle(mood);
			if (Defs.Effects.Count > Definitions.MostEffects) { throw new InvalidOperationException(Info.Id + ": a game defines at most 32 effects"); }
			if (World.Effects.Count > World.MostEffects) { throw new InvalidOperationException(Info.Id + ": a map has at most 128 effects at places"); }
			foreach (PlacedEffect placed in World.Effects)
			{
				if (placed.Kind < 0 || placed.Kind >= Defs.Effects.Count)
				{
					throw new InvalidOperationException(Info.Id + ": an effect on the map is of a kind the game does not define");
				}
			}
			foreach (BlockDef block in Defs.Blocks)
			{
				if (block.Effect.Length > 0 && Defs.EffectIndex(block.Effect) < 0)
				{
					throw new InvalidOperationException(Info.Id + ": block '" + block.Name + "' shows the effect '" + block.Effect + "', which the game does not define");
				}
			}
			if (Defs.OwnSounds.Count > Definitions.MostOwnSounds)
			{
				throw new InvalidOperationException(Info.Id + ": a level has at most 32 sounds of its own, and this one has " + Defs.OwnSounds.Count);
			}
			if (Defs.Sounds.Count > Definitions.MostMadeSounds)
			{
				throw new InvalidOperationException(Info.Id + ": a level makes at most 32 sounds, and this one has " + Defs.Sounds.Count);
			}
			// Adds up how long each made sound lasts, so the level is judged on the total rather
			// than on each sound alone.
			double seconds = 0;
			foreach (MadeSoundDef sound in Defs.Sounds)
			{
				string problem = sound.Problem();
				if (problem != null)
				{
					throw new InvalidOperationException(Info.Id + ": the sound '" + sound.Name + "' cannot be made: " + problem);
				}
				seconds += Synth.Seconds(sound);
			}
			if (seconds > Definitions.MostMadeSeconds)
			{
				throw new InvalidOperationException(Info.Id + ": the sounds a level makes last at most 240 seconds together, and this one's last " + seconds.ToString("0"));
			}
			if ((Defs.Background.Length > 0 || Defs.Music.Length > 0) && Info.ContentLevel < SoundLibrary.ContentLevel)
			{
				throw new InvalidOperationException(Info.Id + ": a mode that names a sound needs content level 3, and says " + Info.ContentLevel);
			}
			background = new SoundChannel(SoundKind.Background, Defs.Background);
			music = new SoundChannel(SoundKind.Music, Defs.Music);
			// Only solid blocks that hurt or kill are recorded. The two arrays stay at length 1
			// until the first such block grows them to one slot per block. touchy then records
			// that at least one block hurts or kills on touch.
			foreach (BlockDef block in Defs.Blocks)
			{
				if (!block.Solid || !(block.Hurts > 0 || block.Kills)) { continue; }
				if (blockHurts.Length < Defs.Blocks.Count)
				{
					blockHurts = new double[Defs.Blocks.Count];
					blockKills = new bool[Defs.Blocks.Count];
				}
				// A Hurts value above MostHealthChange is cut down to MostHealthChange. A value of
				// zero or below is stored as 0, so a killing block that does not hurt keeps 0
				// here.
				blockHurts[block.Id] = block.Hurts > 0 ? Math.Min(MostHealthChange, block.Hurts) : 0;
				blockKills[block.Id] = block.Kills;
				touchy = true;
			}
			CheckShooters();
			CheckHolding();
			PlaceAnimals();
			// A gathering match waits with building off and play off. A match that does not gather
			// plays at once, restoring the save if one was given and raising the mod's start
			// otherwise. Dispatch runs straight away so that start's effects are in place before
			// the view is built.
			if (Info.Gathers)
			{
				Phase = MatchPhase.Gathering;
				Defs.World.Building = false;
				Defs.World.InPlay = false;
			}
			else
			{
				Phase = MatchPhase.Playing;
				if (opened != null) { RestoreSave(); }
				else { Raise("start", () => mod.Start(this)); }
				Dispatch();
			}
			RebuildView();
		}

		GameMap IMatch.Map => Map;
		Definitions IMatch.Defs => Defs;
		LobbySpec IMatch.Lobby => Lobby;
		Options IMatch.Options => Options;
		IReadOnlyList<IMatchPlayer> IMatch.Players => sessions;
		int IMatch.TickRate => TickRate;
		public World World => Map.World;
		public bool HasHealth => Defs.World.Health > 0;
		public int ArrowsFlying => arrows.Count;
		public uint Tick { get; private set; }
		public uint WorldRev { get; private set; }
		public IReadOnlyList<Session> Sessions => sessions;
		public MatchPhase Phase { get; private set; }
		public int Round { get; private set; }
		/// <summary>
		/// Also true once a linked main room has closed, even if this room's own flag is not set.
		/// </summary>
		public bool Closed { get { return closedOwn || MainRoom != null && MainRoom.Closed; } }
		public MatchView View => view;
		/// <summary>Whether a new player can be let into this match, and if not, why.</summary>
		public string Full()
		{
			if (Phase == MatchPhase.Over) { return "the match is over"; }
			// Null means the player may join. Any other value is the reason they may not.
			return sessions.Count >= Lobby.MaxPlayers ? "the match is full (" + Lobby.MaxPlayers + " players)" : null;
		}
		/// <summary>Queue something that happens during the tick; everything it causes this tick runs
		/// before the next tick, so the state never moves in the middle of a step.</summary>
		private void Raise(string what, System.Action call)
		{
			// Nothing is queued once the match is over, while ByHand is set, or while a save is
			// being restored, so mod callbacks do not fire in those states.
			if (Phase == MatchPhase.Over || ByHand || restoring) { return; }
			pending.Enqueue((what, call));
		}

		private void Dispatch()
		{
			// The dispatching flag makes a call from inside a running callback return at once.
			// Anything that callback raises is then taken by the loop already running, so the
			// queue is never drained by two loops at the same time.
			if (dispatching) { return; }
			dispatching = true;
			try
			{
				while (pending.Count > 0)
				{
					// If a callback ends the match, everything still queued is thrown away.
					if (Phase == MatchPhase.Over) { pending.Clear(); return; }
					// eventsThisTick counts across every Dispatch in the tick, so a callback that
					// keeps raising events cannot loop forever. The warning is logged only once
					// per room, but the queue is cleared every time the cap is passed.
					if (++eventsThisTick > MostEventsATick)
					{
						if (!warnedEvents) { log.Warn("[" + Id + "] " + Info.Id + ": more than 256 events in one tick; the rest of this tick's are dropped (does an event start itself again?)"); }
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

		private void Tell(string what, System.Action call)
		{
			// Only the exception's message is logged, and the loop carries on with the next queued
			// call.
			try { call(); }
			catch (Exception boom) { log.Warn("[" + Id + "] " + Info.Id + ": " + what + " failed: " + boom.Message); }
		}

		public Session Join(NetPeer peer, string name)
		{
			// Puts a new player into the team with the fewest players, signed in as nobody.
			return Join(peer, name, FewestTeam(), null);
		}

		/// <param name="account">Who has signed in: null for a guest, and for a game that has no accounts.</param>
		public Session Join(NetPeer peer, string name, int team, string account)
		{
			byte id = 0;
			// Takes the lowest id not in use. With ids 0, 1 and 3 taken, the new player gets 2.
			while (sessions.Exists(s => s.Id == id)) { id++; }
			// A blank or missing name becomes "Player " plus the id plus one, so id 2 gives
			// "Player 3". Any other name is trimmed.
			Session session = new Session{Peer = peer, Room = this, Id = id, Name = string.IsNullOrWhiteSpace(name) ? "Player " + (id + 1) : name.Trim(), Team = team, Account = account};
			session.State.Team = team;
			// ByHand gives the builder's hotbar. Otherwise any items or recipes give an empty
			// hotbar sized by the backpack, and a match with neither gives no hotbar.
			session.State.Hotbar = ByHand ? BuildersHotbar() : Defs.Items.Count > 0 || Defs.Recipes.Count > 0 ? Hotbar.EmptyWith(Defs.World.Backpack) : null;
			session.Counters = new int[Defs.Counters.Count];
			session.Stats = StartStats();
			session.MostHealth = Math.Max(0, Defs.World.Health);
			// Someone who joins after the match is over stays frozen for good.
			if (Phase == MatchPhase.Over) { session.State.FrozenUntil = uint.MaxValue; }
			Respawn(session);
			// The check for a return to another world is made only when Returning finds nothing
			// and the room has no main room. In every other case Item1 stays null, and the player
			// stays here.
			var back = Returning(session) || MainRoom != null ? default(ValueTuple<string, SavePlayer>) : ReturningToWorld(session);
			ApplyStats(session, true);
			FirstCharacter(session);
			HearAttributes(session);
			// Health is filled only after ApplyStats, so it starts at MostHealth as the stats
			// leave it.
			if (Defs.Attributes.MostHealth != null && HasHealth) { session.Health = session.MostHealth; }
			// The session is added before the join is raised, so Mod.Joined already finds the
			// player in Players.
			sessions.Add(session);
			StartPicking(session);
			viewDirty = true;
			log.Info("[" + Id + "] " + session.Name + " joined" + (session.Team >= 0 ? " " + Lobby.Teams[session.Team] : "") + " (" + sessions.Count + " of " + Lobby.MaxPlayers + ")");
			Raise("join", () => Mod.Joined(this, session));
			Dispatch();
			// A player going back to a saved world gets whatever BackInTheirWorld returns, not the
			// session built here.
			if (back.Item1 != null) { return BackInTheirWorld(session, back.Item1, back.Item2); }
			ArrivedInWorld(session);
			return session;
		}

		public void Leave(Session session)
		{
			// Leaving a second time, or leaving a room the session never joined, does nothing.
			if (!sessions.Contains(session)) { return; }
			SetAtlasOpen(session, false);
			LetGo(session);
			// The session is taken out before Mod.Left is raised, so the mod no longer sees it
			// among the players.
			sessions.Remove(session);
			ForgetByAnimals(session);
			ForgetMeetings(session);
			ForgetWords(session);
			viewDirty = true;
			log.Info("[" + Id + "] " + session.Name + " left (" + sessions.Count + " of " + Lobby.MaxPlayers + ")");
			Raise("leave", () => Mod.Left(this, session));
			Dispatch();
			LeftWorld(session);
			SendRoster(); PicksChanged();
		}

		public int InTeam(int team)
		{
			int count = 0;
			foreach (Session s in sessions)
			{
				if (s.Team == team) { count++; }
			}
			return count;
		}

		private int FewestTeam()
		{
			// The team with fewest players, first on a tie.
			int best = -1;
			int least = int.MaxValue;
			for (int i = 0; i < Lobby.Teams.Length; i++)
			{
				int count = InTeam(i);
				if (count < least) { best = i; least = count; }
			}
			return best;
		}

		/// <summary>So that each of a team's players stands at their own place, by slot.</summary>
		private void Respawn(Session s)
		{
			int same = 0;
			// Counts the spawns marked for the player's team. A player with no team, or a team
			// with no spawns of its own, keeps the default pick below.
			if (s.Team >= 0) { foreach (Spawn sp in Map.Spawns) { if (sp.Team == s.Team) { same++; } } }
			// By default the spawn is taken from the whole list by id. With three spawns, id 4
			// gets the second one.
			Spawn here = Map.Spawns[s.Id % Map.Spawns.Count];
			if (same > 0)
			{
				// Spreads a team's players over that team's spawns in list order. If team 1 has
				// two spawns, player 3 gets the second of them.
				int pick = s.Id % same;
				foreach (Spawn sp in Map.Spawns)
				{
					if (sp.Team != s.Team) { continue; }
					if (pick-- == 0) { here = sp; break; }
				}
			}
			Place(s, here);
		}
	}
}
