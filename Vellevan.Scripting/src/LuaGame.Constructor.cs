/*
 * Builds a Lua-scripted game from a level's source and refuses to construct if anything fails. The
 * constructor compiles game.lua and every extra piece, scans all texts for the features they use,
 * and runs the pieces before the main chunk. It then resolves declarations, checks them, and
 * builds the definitions, turning any error into a GameScriptException. The fields hold state that
 * the script API, the checks and the place helpers share across this partial class. The helpers
 * turn encoded places, which pack a file index and a line, back into source lines and names; they
 * also order names as written, check pictures and read globals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Vellevan.Api;
using Vellevan.Core;
using Lua;

namespace Vellevan.Scripting {
	public sealed partial class LuaGame : Mod, ISiteMaker, ISiteRules {
		private readonly LuaTable animalMeta = new LuaTable();
		private readonly Dictionary<IMatchAnimal, LuaAnimal> animalValues = new Dictionary<IMatchAnimal, LuaAnimal>();
		private readonly List<IMatchAnimal> goneScratch = new List<IMatchAnimal>();
		private readonly Dictionary<string, RawKind> rawKinds = new Dictionary<string, RawKind>(StringComparer.Ordinal);
		private readonly Cell[] footing = new Cell[1];
		private readonly List<string> attributeNames = new List<string>();
		private readonly List<double> attributeStarts = new List<double>();
		private readonly List<string> attributeTexts = new List<string>();
		private readonly Dictionary<string, string> numberFormulas = new Dictionary<string, string>();
		private readonly Dictionary<string, Dictionary<string, double>> characterAttributes = new Dictionary<string, Dictionary<string, double>>();
		private readonly Dictionary<string, Dictionary<string, double>> itemAttributes = new Dictionary<string, Dictionary<string, double>>();
		private readonly Dictionary<Cell, LuaTable> blockMemories = new Dictionary<Cell, LuaTable>();
		public IReadOnlyList<string> ClientRan { get; private set; } = Array.Empty<string>();
		private readonly List<LuaTable> controlMetas = new List<LuaTable>();
		private readonly Dictionary<string, int> declaredAt = new Dictionary<string, int>();
		private readonly Dictionary<(int, string), int> declaredInFile = new Dictionary<(int, string), int>();
		/// <summary>
		/// Maps a call kind and a declared name to the place of its declaration; LineOf uses this
		/// to point errors at the declaration rather than at the calling line.
		/// </summary>
		private readonly Dictionary<(string Kind, string Name), int> declaredNames = new Dictionary<(string, string), int>();
		private readonly List<(KitDecl, int)> kits = new List<(KitDecl, int)>();
		private readonly SortedSet<string> kitBodies = new SortedSet<string>(StringComparer.Ordinal);
		private readonly HashSet<Figure> kitFigures = new HashSet<Figure>();
		private readonly List<string> paths = new List<string>();
		private readonly LuaTable api = new LuaTable();
		private readonly Dictionary<string, LuaValue> handlers = new Dictionary<string, LuaValue>();
		private readonly List<ScriptError> errors = new List<ScriptError>();
		private readonly Dictionary<IMatchPlayer, LuaPlayer> players = new Dictionary<IMatchPlayer, LuaPlayer>();
		private readonly LuaTable playerMeta = new LuaTable();
		private readonly LuaTable listMeta = new LuaTable();
		private Random chance = new Random();
		private bool loading = true;
		private readonly List<SourceMap> maps = new List<SourceMap>();
		private readonly Dictionary<string, LuaTable> dataAway = new Dictionary<string, LuaTable>(StringComparer.Ordinal);
		private readonly HashSet<string> notYet = new HashSet<string>();
		private readonly List<Piece> pieces = new List<Piece>();
		private readonly HashSet<string> builtInsForWorldsOnly = new HashSet<string>();
		private readonly Dictionary<IMatchPlayer, LuaTable> playerMemories = new Dictionary<IMatchPlayer, LuaTable>();
		private readonly HashSet<string> levelWords = new HashSet<string>(StringComparer.Ordinal);
		private readonly Dictionary<IMatchAnimal, LuaTable> animalMemories = new Dictionary<IMatchAnimal, LuaTable>();
		private readonly Dictionary<string, LuaValue> awayPlayers = new Dictionary<string, LuaValue>(StringComparer.Ordinal);
		private readonly LuaTable awayMeta = new LuaTable();
		private readonly LuaTable platformMeta = new LuaTable();
		private readonly Dictionary<Vellevan.Core.Platform, LuaMovingPlatform> platformHandles = new Dictionary<Vellevan.Core.Platform, LuaMovingPlatform>();
		private List<string> playerConditions = new List<string>();
		private HashSet<string> calledItems = new HashSet<string>(StringComparer.Ordinal);
		private readonly LuaTable zoneMeta = new LuaTable();
		private readonly LuaTable markMeta = new LuaTable();
		private readonly Dictionary<Zone, LuaZone> zones = new Dictionary<Zone, LuaZone>();
		private readonly Dictionary<Mark, LuaMark> marks = new Dictionary<Mark, LuaMark>();
		private readonly List<LuaTable> teamMetas = new List<LuaTable>();
		private readonly LuaTable screenMeta = new LuaTable();
		private readonly Dictionary<MapScreen, LuaScreen> screenValues = new Dictionary<MapScreen, LuaScreen>();
		private readonly List<(SiteCopy, Piece)> siteMarks = new List<(SiteCopy, Piece)>();
		private readonly List<(SiteCopy, Piece)> siteStanding = new List<(SiteCopy, Piece)>();
		private readonly List<IMatchTimer> siteTimers = new List<IMatchTimer>();
		private readonly HashSet<IMatchAnimal> own = new HashSet<IMatchAnimal>();
		private readonly List<Action> placeChecks = new List<Action>();
		private readonly Dictionary<SoundPlace, List<string>> placeBlocks = new Dictionary<SoundPlace, List<string>>();
		private readonly Dictionary<string, GameMap> structureMaps = new Dictionary<string, GameMap>();
		private readonly List<Piece> copiesFigures = new List<Piece>();
		private readonly List<string> formulaPictureNames = new List<string>();
		private readonly LuaTable generatorMeta = new LuaTable();
		private readonly LuaTable menuMeta = new LuaTable();
		private readonly Dictionary<Generator, LuaGenerator> generators = new Dictionary<Generator, LuaGenerator>();
		private readonly LuaTable itemMeta = new LuaTable();
		private readonly LuaTable propsMeta = new LuaTable();
		private readonly LuaTable digMeta = new LuaTable();
		private readonly List<string> libraryNames = new List<string>();
		private readonly List<GripDecl> kitGrips = new List<GripDecl>();
		private readonly List<MoveDecl> kitMoves = new List<MoveDecl>();
		private readonly LuaTable labelMeta = new LuaTable();
		private readonly Dictionary<MapLabel, LuaLabel> labelValues = new Dictionary<MapLabel, LuaLabel>();
		/// <summary>
		/// A ConditionalWeakTable holds its keys weakly, so an entry goes away once its table is
		/// collected and never keeps the table alive.
		/// </summary>
		private readonly ConditionalWeakTable<LuaTable, object> thingIds = new ConditionalWeakTable<LuaTable, object>();

		/// <summary>
		/// The public entry point, where the level folder may be left out.
		/// </summary>
		public LuaGame(string id, string file, LevelSource source, LevelFolder folder = null) : this(id, file, source, folder, 0) { }

		private LuaGame(string id, string file, LevelSource source, LevelFolder folder, int unused) {
			Id = id;
			Folder = folder;
			Source = source;
			levelFile = file;
			worldName = source.WorldOwn?.World;
			script = new Script(file, 1000000L, 16777216L);
			// A problem already found in the source is reported before anything compiles, using
			// the problem's file (game.lua when none is given) placed beside the game file.
			if (source.Problem != null)
				throw new GameScriptException(new ScriptError { File = Shown(file, source.ProblemFile ?? "game.lua"), Message = source.Problem });

			string text = source.Game.Text;
			// MaxFileLength / 1024 is integer division, so the message shows whole kilobytes.
			if (text.Length > MaxFileLength)
				throw new GameScriptException(script.Error($"the file is longer than {MaxFileLength / 1024} KB", 0, "loading"));
			ScriptError error = script.Compile(text, out LuaValue main, 0);
			if (error != null) throw new GameScriptException(error);
			// LineOf and InWrittenOrder look up maps by file index, so game.lua's map goes first
			// and each piece's map follows in the order its file is added.
			maps.Add(new SourceMap(text, "@" + file));
			paths.Add("game.lua");

			// Every piece is compiled before any code runs, so a syntax error anywhere stops
			// loading with nothing executed.
			var pieceRuns = new List<(LevelSource.File Piece, int Index, LuaValue Chunk)>();
			foreach (LevelSource.File piece in source.Pieces) {
				int index = script.AddFile(Shown(file, piece.Path));
				error = script.Compile(piece.Text, out LuaValue chunk, index);
				if (error != null) throw new GameScriptException(error);
				maps.Add(new SourceMap(piece.Text, "@" + script.FileName(index)));
				paths.Add(piece.Path);
				pieceRuns.Add((piece, index, chunk));
			}

			var texts = new List<string>();
			foreach (LevelSource.File each in source.All) texts.Add(each.Text);
			bool InAny(Func<string, bool> test) => texts.Any(test);

			// Each flag below is true when any file, pieces included, matches; most tests run on
			// text with comments stripped, so commented-out code does not count.
			changesSound = InAny(t => SourceMap.Calls(t, new[] { "music", "background", "play" }));
			// Matches a call to explode, a method call of wear or move, or set("dig", with free
			// whitespace around the colon and parentheses.
			usesNewer = InAny(t => SourceMap.Calls(t, new[] { "explode" }) || Regex.IsMatch(SourceMap.WithoutComments(t), ":\\s*(wear|move)\\s*\\(|:\\s*set\\s*\\(\\s*\"dig\""));
			// The key must appear inside a mood or air table before its first closing brace, and
			// (?!=) rejects == so comparisons do not count.
			usesSky = InAny(t => Regex.IsMatch(SourceMap.WithoutComments(t), "\\b(mood\\s*\\(?|air\\s*=)\\s*\\{[^}]*\\b(cloud_kind|cloud_seed|clear_sun|sunset|sun_height|moon)\\s*=(?!=)"));
			usesHaze = InAny(t => Regex.IsMatch(SourceMap.WithoutComments(t), "\\bmood\\s*\\(?\\s*\\{[^}]*\\bhaze\\s*=(?!=)"));
			cutsByRules = InAny(SetsCuts);
			usesFlight = InAny(t => Regex.IsMatch(SourceMap.WithoutComments(t), ":\\s*(fly|land|swoop|sleep|wake)\\s*\\(|:\\s*set\\s*\\(\\s*\"height\""));
			foreach (string each in texts) calledItems.UnionWith(CalledItems(each));

			Language();
			// Pieces run in source order with runningPiece and script.Current set, so errors and
			// places are charged to that piece; the first error stops the loop.
			foreach (var run in pieceRuns) {
				runningPiece = run.Piece.Path;
				script.Current = run.Index;
				error = script.Run(run.Chunk);
				if (error != null) break;
			}
			// Resets to file index 0 (game.lua) before running main, so places inside main read as
			// plain lines.
			runningPiece = null;
			script.Current = 0;
			if (error == null) {
				// passingLevel is true only while the main chunk runs for a level that belongs to
				// a world.
				passingLevel = source.WorldOwn != null;
				error = script.Run(main);
				passingLevel = false;
			}
			// Each step runs only if every step before it succeeded, so the first error is the one
			// reported.
			if (error == null && source.WorldOwn != null) error = RunWorldOwn(file, source.WorldOwn);
			if (error == null) error = ResolveLikes();
			if (error == null) error = ResolveMoves();
			if (error == null) error = DeclareSites(file);
			if (error == null) error = ResolveGrips();
			if (error == null) error = ResolvePlayerStates();
			// Loading ends here whether or not an error occurred.
			loading = false;

			// The checks report problems by throwing ScriptFail; the catch turns the message and
			// line into a script error tagged "loading".
			if (error == null) {
				try {
					if (source.Many) InNameOrder();
					CheckReferences();
					CheckSounds();
					CheckEffects();
					CheckMap();
					CheckTrees();
					LoadFormulaPictures();
					CheckTerrain();
					CheckStates();
					CheckCharacters();
					CheckAttributes();
					CountMoves();
					CheckStays(text);
					CheckTools();
					CheckPatterns();
					CheckSlots();
					CheckControls();
					var info = new ModInfo();
					Describe(info);
					var options = new Options(info, (IDictionary<string, int>)null);
					var defs = new Definitions();
					Define(defs, options);
					CheckRemembers(defs);
					CheckMinds(defs);
					CheckChests(defs);
					CheckAtlas();
					ReadBuilt(defs);
					Build(defs, true, false);
					ReadClient(source, file, defs);
					if (Folder != null) {
						CheckPictures(defs);
						// A level folder may hold at most 32 sounds and 32 videos, and every sound
						// must be playable.
						if (Folder.Sounds.Count > 32)
							throw new ScriptFail($"this level has {Folder.Sounds.Count} sounds in its sounds folder; a level has at most 32", 0);
						if (Folder.Videos.Count > 32)
							throw new ScriptFail($"this level has {Folder.Videos.Count} videos in its videos folder; a level has at most 32", 0);
						foreach (string sound in Folder.Sounds) {
							string problem = Folder.SoundProblem(sound);
							if (problem != null)
								throw new ScriptFail("the level's sound \"" + sound + "\" cannot be played: " + problem, 0);
						}
					}
					optionValues = null;
				} catch (ScriptFail fail) {
					error = script.Error(fail.Message, fail.Line, "loading");
				}
			}
			if (error != null) throw new GameScriptException(error);
		}

		internal int LineOf(string call, int callLine, params object[] path) => LineOf(call, callLine, (IReadOnlyList<object>)path);

		internal int LineOf(string call, int callLine, IReadOnlyList<object> path) {
			if (path != null && path.Count > 0) {
				string name = path[0] as string;
				if (name != null && declaredNames.TryGetValue((call, name), out int declared))
					callLine = declared;
			}
			int fileIndex = Script.FileOf(callLine);
			SourceMap map = fileIndex < maps.Count ? maps[fileIndex] : null;
			if (map == null) return callLine;
			return fileIndex * 1048576 + map.Line(call, Script.LineIn(callLine), path);
		}

		/// <summary>
		/// Sorts names in place and returns the same list. Names found in the written order keep
		/// that order; the rest go last in ordinal order. For example, written [b, a] and names [c,
		/// a, b] give [b, a, c]. With no source map, every name is unfound, so the result is a
		/// plain ordinal sort.
		/// </summary>
		internal List<string> InWrittenOrder(List<string> names, string call, int callLine) {
			int fileIndex = Script.FileOf(callLine);
			SourceMap map = fileIndex < maps.Count ? maps[fileIndex] : null;
			List<string> written = map != null ? map.Written(call, Script.LineIn(callLine)) : new List<string>();
			names.Sort((a, b) => {
				int first = written.IndexOf(a);
				int second = written.IndexOf(b);
				if (first < 0) first = int.MaxValue;
				if (second < 0) second = int.MaxValue;
				if (first == second) return string.CompareOrdinal(a, b);
				return first.CompareTo(second);
			});
			return names;
		}

		/// <summary>
		/// Puts path in the game file's folder: "levels/x/game.lua" with "lib/a.lua" gives
		/// "levels/x/lib/a.lua"; with no slash, path is returned as is.
		/// </summary>
		private static string Shown(string gameFile, string path) {
			int slash = gameFile.LastIndexOf('/');
			if (slash >= 0) return gameFile.Substring(0, slash + 1) + path;
			return path;
		}

		internal string PlaceWords(int place) {
			int fileIndex = Script.FileOf(place);
			int line = Script.LineIn(place);
			if (fileIndex == script.Current) return $"line {line}";
			string name = script.FileName(fileIndex);
			string gameName = script.FileName(0);
			int slash = gameName.LastIndexOf('/');
			if (slash >= 0 && name.StartsWith(gameName.Substring(0, slash + 1), StringComparison.Ordinal))
				name = name.Substring(slash + 1);
			if (line <= 0) return name;
			return $"{name}:{line}";
		}

		private void CheckPictures(Definitions defs) {
			// Empty picture names are skipped; any other name must exist in the folder and have no
			// problem, or loading fails naming what showed it.
			void Need(string picture, string what) {
				if (picture.Length == 0) return;
				if (!Folder.Has(picture))
					throw new ScriptFail($"{what} shows the picture \"{picture}\", which this level does not have (the file textures/{picture}.png).{PictureHelp()}", 0);
				string problem = Folder.Problem(picture);
				if (problem != null)
					throw new ScriptFail($"{what}: the picture \"{picture}\" cannot be shown: {problem}", 0);
			}

			// Starts at index 1, skipping entry 0. A built-in block meant only for worlds is
			// checked only when the level also declares a block of that name, and the message says
			// which case applies.
			for (int i = 1; i < defs.Blocks.Count; i++) {
				BlockDef block = defs.Blocks[i];
				if (!builtInsForWorldsOnly.Contains(block.Name) || Declared.Blocks.Exists(d => d.Name == block.Name)) {
					foreach (int face in new[] { 4, 0, 5 }) {
						Need(Pictures.Face(block, face, Folder.Has), Declared.Blocks.Exists(d => d.Name == block.Name)
							? "the block \"" + block.Name + "\""
							: "the block \"" + block.Name + "\" (which the map's island, keep or team colours bring)");
					}
				}
			}
			foreach (ItemDef item in defs.Items)
				if (item.Kind != ItemKind.Block) Need(item.ShownLook, "the item \"" + item.Name + "\"");
			foreach (ThingDef thing in defs.Things)
				Need(thing.Look, "the pickup \"" + thing.Name + "\"");
			foreach (CounterDef counter in defs.Counters)
				Need(counter.Look, "the counter \"" + counter.Name + "\"");
			foreach (MenuDef menu in defs.Menus)
				foreach (MenuEntry entry in menu.Entries)
					Need(entry.ShownLook(defs), $"the entry \"{entry.Id}\" of the menu \"{menu.Name}\"");
			// Any bow makes the "arrow" picture required.
			if (defs.Items.Exists(i => i.Kind == ItemKind.Bow))
				Need("arrow", "a bow's arrow in flight");
			// Fails on the first lost relief, if there is any.
			foreach (string relief in Folder.LostReliefs)
				throw new ScriptFail(LevelFolder.LostRelief(relief), 0);
		}

		/// <summary>
		/// Returns the names of the declared map's pieces of kind "keeper", or an empty list when
		/// no map is declared.
		/// </summary>
		public List<string> KeeperNames() {
			if (Declared.Map != null)
				return Declared.Map.Pieces.FindAll(p => p.Kind == "keeper").ConvertAll(p => p.Name);
			return new List<string>();
		}

		/// <summary>
		/// Shows a global as text: null for nil, Fields.Show for numbers, "true" or "false" for
		/// booleans, and the type name for anything else.
		/// </summary>
		public string Peek(string name) {
			LuaValue value = script.L.Environment.TryGetValue(name, out LuaValue found) ? found : LuaValue.Nil;
			string shown;
			switch (value.Type) {
				case LuaValueType.Nil:
					shown = null;
					break;
				case LuaValueType.String:
					shown = value.Read<string>();
					break;
				case LuaValueType.Number:
					shown = Fields.Show(value.Read<double>());
					break;
				case LuaValueType.Boolean:
					shown = value.Read<bool>() ? "true" : "false";
					break;
				default:
					shown = value.TypeToString();
					break;
			}
			return shown;
		}

		/// <summary>
		/// &amp;&amp; binds tighter than ||, so stairs always lay shapes and fill does so only when
		/// its shape's Any is true.
		/// </summary>
		private static bool LaysShapes(Piece p) {
			return p.Kind == "stairs" || p.Kind == "fill" && p.Shape.Any;
		}
	}
}
