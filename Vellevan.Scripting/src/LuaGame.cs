/*
 * Reads the `animals { ... }` declarations of a Lua level into `AnimalDecl` records, checks them
 * against the rest of the game, turns them into `AnimalDef` entries and places herds on the built
 * map. `ReadAnimals` hands each named entry to `ReadKind`, which reads and range-checks every
 * field and adds the kind to `Declared.Animals`; `NeedAnimalSkin` checks the look's picture when a
 * level folder is present. `CheckAnimalReferences` looks up teams, pickups, sounds, the health
 * rule and the map size, so it gives real answers only once those are declared. `DefineAnimals`
 * then builds one `AnimalDef` per kind in `Declared.Animals` order. `PlaceHerd` uses
 * `defs.AnimalIndex`, so it depends on the defs `DefineAnimals` has filled; `Scatter` and `Mix`
 * give repeatable offsets inside a herd.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Vellevan.Api;
using Vellevan.Core;
using Lua;
using Lua.Loaders;
using Lua.Platforms;
using Lua.Runtime;
using Lua.Standard;

namespace Vellevan.Scripting
{
	public sealed partial class LuaGame : Mod, ISiteMaker, ISiteRules
	{
		/// <summary>
		/// Bounds that `ReadKind` puts on a kind's size, the factor its body's half width and
		/// height are scaled by.
		/// </summary>
		public const double LeastAnimalSize = 0.1;
		public const double MostAnimalSize = 100;
		/// <summary>
		/// Upper bounds that `ReadHerd` puts on a herd's count, on its within (scatter radius in
		/// cells) and on its stays.
		/// </summary>
		public const int MostInAHerd = 64;
		public const int MostScatter = 32;
		public const int MostStays = 256;
		/// <summary>
		/// `PlaceHerd`'s loop runs tries 0 through this value, so it makes 17 tries for each animal
		/// before it falls back to the herd's own cell.
		/// </summary>
		const int HerdTries = 16;
		public const double NearestFollow = 0.5;
		/// <summary>
		/// Largest within that `ReadKind` accepts, the distance at which a fleeing or following
		/// kind reacts.
		/// </summary>
		public const double FurthestFollow = 64;
		public const int MostNearest = 4256;
		const string AtlasExample = "atlas { look = \"painted\", fog = \"party\", reveal = 48, markers = { \"star\", \"flag\" }, minimap = true }";
		const string CellHow = "a place is { x, y, z }, the at of an event (on.step's, on.placed's), a player or an animal (the cell their feet are in, the air they stand in: the block under them is world.under(p)), or a spawn, a zone, a generator or a keeper by name";
		bool? callsAimed;
		bool? callsChance;
		int attributesLine;
		int numbersLine;
		bool? callsBars;
		const string ChestHoldsExample = "holds = 27 (a chest's slots), or holds = { input = 1, fuel = 1, output = 1 } (an oven's)";
		const string BlockRemembersExample = "remembers = { owner = \"player\", locked = false }";
		string clientText;
		bool clientControls;
		const string ControlExample = "controls { dash = { key = \"f\", text = \"dash_name\" } }";
		const string LoopingPlay = "\\bplay\\s*\\(\\s*(\"[^\"]*\"|'[^']*'|[A-Za-z_][A-Za-z0-9_.]*)\\s*,\\s*\\{";
		bool? callsControls;
		public const double ThrowSpeed = 30;
		public const double ThrowGravity = 0.6;
		public const int MostTrail = 64;
		public const int TrailWhenNotSaid = 30;
		public const double FuseWhenNotSaid = 3;
		public const double ShortestFuse = 0.5;
		public const double LongestFuse = 10;
		public const double MostKnockback = 5;
		public const double MostHitGap = 5;
		Action namesSound;
		const string LayersExample = "layers = { { \"glow\", colour = { \"#FFFFFF\", \"#FF9020\" } }, { \"flame\", rate = 60 }, { \"light\", reach = 8 } }";
		const string HoldsExample = "holds = \"bow\", or one in each hand: holds = { right = \"sword\", left = \"shield\" }";
		bool? namesIndoors;
		const string PlayExample = "play(\"jet\", { at = p, loop = true, volume = 0.7 })";
		LuaTable soundMeta;
		public readonly string Id;
		public Action<string> Warn = _ => { };
		public const int ErrorsKept = 20;
		public const int MaxFileLength = 256 * 1024;
		readonly Script script;
		Dictionary<string, int> optionValues;
		IMatch match;
		readonly bool changesSound;
		readonly bool usesNewer;
		readonly bool usesSky;
		readonly bool usesHaze;
		readonly bool cutsByRules;
		readonly bool usesFlight;
		public readonly LevelFolder Folder;
		public readonly LevelSource Source;
		string runningPiece;
		public const double DefaultComeBack = 2;
		public Action<string> Heard = _ => { };
		public const int MostScattered = 8;
		const int MaxSide = 512, MaxHeight = 128;
		public const long MostMapCells = 134217728L;
		List<BuiltRun> built;
		public const string NoWord = "none";
		public const int MostBuilt = 400000;
		const string MetersExample = "meters = { stamina = { max = 100, change = { run = -10, stand = 6 }, tired = { below = 25, speed = 0.7 }, empty = { \"run\" } } }";
		const string EatsExample = "eats = { apple = { stamina = 25 }, hay = { stamina = 60, health = 2 } }";
		const string RemembersExample = "remembers = { owner = \"player\", trust = 0, tamed = false }";
		public const string PlayerWord = "player";
		public const int MostRemembered = 256;
		bool UsesAirFrames;
		bool UsesInside;
		bool? callsPlay;
		bool? callsLights;
		bool? callsPhysics;
		const string PlatformExample = "platform { name = \"lift\", from = { 10, 8, 10 }, to = { 13, 8, 13 }, path = { { 0, 12, 0 } }, speed = 3, wait = 2 }";
		public const double LongestTakes = 600;
		HashSet<string> blockNames;
		public const int RegionColourNear = 48;
		bool? callsMoreRiding;
		bool? callsRiding;
		bool? callsVideos;
		const string ScreenExample = "screen { name = \"plaza\", from = { 10, 6, 20 }, to = { 17, 10, 20 }, facing = \"north\", video = \"news\" }";
		Dictionary<string, MapScreen> screensByName;
		GameMap screensOf;
		bool? callsScreens;
		bool? callsShoot;
		string trialOf;
		public double WakeMs;
		public const int DefaultWakes = 48;
		public const int LeastWakes = 16;
		public const int MostWakes = 128;
		public const int MostSiteSide = 256;
		public const int MostRemembers = 32;
		public const int MostSiteSignals = 8;
		public const int SleepMargin = 32;
		public const double SleepAfter = 20;
		readonly LuaGame level;
		readonly SiteDecl site;
		readonly SiteCopy copy;
		const string SlotExample = "slots { ring = { count = 2, takes = { \"charm\" } } }";
		public const int MostStates = 16;
		public const int MostSignals = 8;
		public static bool FootingByColumn;
		public const int MostStructureSide = 256;
		public const int MostStructures = 256;
		TerrainFormula.FormulaPicture[] formulaPictures;
		public const int MostFormulaPictures = 8;
		public const int MostFormulaPictureSide = 4096;
		public const int MostSide = 65536;
		public const int MostHeight = 1024;
		public const int MostGroundRules = 16;
		public const int MostLevels = 256;
		public const int MostGrows = 512;
		public const int MostGrownCells = 4096;
		public const int MostGrownReach = 16;
		public const int LeastLakeRadius = 6;
		public const int MostLakeRadius = 512;
		public const int MostLakeDepth = 32;
		const string ToolExample = "items { iron_pick = { kind = \"tool\", speeds = { stone = 6, ore = 6 }, tier = 2, uses = 250 } }";
		bool itemLanguage;
		public const int MostTrees = 1024;
		Dictionary<string, MapLabel> labelsByName;
		GameMap labelsOf;
		const string MarkerTakes = "a player, an animal, a thing (the thing of on.pickup or on.drop, or what pickup.put gives) or a place (a spawn, a zone, a generator or a keeper by name, or { x, y, z })";
		bool? callsWords;
		string worldName;
		string runningWorld;
		bool passingLevel;
		string levelFile;
		string worldTitle;
		bool? callsZoneMoves;

		/// <summary>
		/// The Lua table `t` is read as a set of named entries, each checked as an id and as a
		/// kind's fields. Entries for which `Liked` returns true are not read by `ReadKind` and not
		/// added.
		/// </summary>
		void ReadAnimals(LuaTable t, int line)
		{
			Fields fields = Top(t, "animals", line, "", null, false);
			List<string> kinds = Keys(fields, "kind of animal");
			// Kinds already in `Declared.Animals` count too, so several animals blocks share the
			// 1000 cap: 990 already declared plus 20 here makes 1010 and fails.
			if (Declared.Animals.Count + kinds.Count > 1000)
				throw fields.Fail($"animals: a game declares at most 1000 kinds of animal, and this one declares {Declared.Animals.Count + kinds.Count}", null);
			foreach (string name in kinds)
			{
				if (!Words.IsId(name))
					throw fields.Fail("animals: \"" + name + "\" must be a short name of small letters, digits and _, like lamb", name);
				Fields entry = Entry(fields, name, "kind of animal", AnimalKindFields);
				if (!Liked(fields, entry, name))
					Declared.Animals.Add(ReadKind(entry, name));
			}
		}

		/// <summary>
		/// Reads one kind field by field. Each field is bounded or checked as it is read, and a
		/// failure is thrown at that field. The resulting `AnimalDecl` holds both the raw numbers
		/// and the fixed-point sizes derived from the body.
		/// </summary>
		AnimalDecl ReadKind(Fields fields, string name)
		{
			string where = "animals." + name;
			List<string> ownBodies = Declared.Bodies.ConvertAll(b => b.Name);
			// The body may be one of the game's bodies or one in `Declared.Bodies`. The error text
			// asks for bodies to be written before animals, since `ownBodies` only holds those
			// read so far.
			string body = fields.Text("body", null, "body = \"sheep\" (the bodies: " + Words.List(GameBodies()) + (ownBodies.Count > 0 ? "; the level's own: " + Words.List(ownBodies) : "") + ")");
			Figure figure = BodyNamed(body);
			if (figure == null)
			{
				List<string> all = GameBodies();
				all.AddRange(ownBodies);
				throw fields.Fail($"{where}.body \"{body}\" is not a body the game has{Words.Suggest(body, all)}; the bodies are {Words.List(GameBodies())}"
					+ (ownBodies.Count > 0 ? ", and this level's own are " + Words.List(ownBodies) : ", and this level writes none of its own")
					+ ". A body of its own is written in bodies { " + (Words.IsId(body) ? body : "rex")
					+ " = { box = { 1, 1 }, ... } } before animals { ... } (./vellevan guide pictures, \"A body of your own\")", "body");
			}
			// When look is not given, a person figure takes "villager" and any other figure takes
			// the body's own name.
			string look = fields.Text("look", figure.Person ? "villager" : body, null);
			if (!Skin.IsLook(look))
				throw fields.Fail(where + ".look \"" + look + "\" cannot be a look's name: small letters, digits and _, starting with a letter, like look = \"lamb\" for the picture skin_lamb", "look");
			// A look whose picture name reads as a relief is refused, because its skin would be
			// taken for a relief picture.
			if (Pictures.IsRelief(Skin.PictureOf(look), out _))
				throw fields.Fail($"{where}.look \"{look}\": a look's name may not end in _relief, which is how a picture's relief is named (its skin would be taken for one): call it {look.Substring(0, look.Length - "_relief".Length)} or the like", "look");
			// Skin files are checked only when the game has a level folder; without one, the look
			// is checked by name alone.
			if (Folder != null)
				NeedAnimalSkin(fields, where, look, figure);
			AnimalDecl kind = new AnimalDecl { Name = name, Body = body, Look = look, Figure = figure };
			kind.Size = fields.Number("size", 1.0, LeastAnimalSize, MostAnimalSize);
			kind.Speed = fields.Number("speed", 2.0, 0.0, Fauna.Fastest);
			// Run defaults to 1.75 times speed, capped at `Fauna.Fastest`: the default speed of 2
			// gives a run of 3.5.
			kind.Run = fields.Number("run", Math.Min(Fauna.Fastest, 1.75 * kind.Speed), 0.0, Fauna.Fastest);
			kind.Jumps = fields.Flag("jumps", true);
			kind.Still = fields.Flag("still", false);
			kind.Does = fields.Text("does", "stand", null);
			if (Array.IndexOf(AnimalDoes, kind.Does) < 0)
				throw fields.Fail($"{where}.does \"{kind.Does}\" is not something an animal does by itself{Words.Suggest(kind.Does, AnimalDoes)}; it does {Words.List(AnimalDoes)} (\"stand\" when not said), and the rules tell it more", "does");
			// from, whom and within each belong to one or both chasing behaviours. Any of them
			// given to a kind that does neither is refused rather than ignored.
			bool flees = kind.Does == "flee";
			bool follows = kind.Does == "follow";
			if (fields.Has("from") && !flees)
				throw fields.Fail(where + ".from is whom it runs from by itself, which only an animal that does = \"flee\" has; this one does \"" + kind.Does + "\"" + (follows ? ": whom it follows is whom = ..." : ": give it does = \"flee\", or leave from out"), "from");
			if (fields.Has("whom") && !follows)
				throw fields.Fail(where + ".whom is whom it follows by itself, which only an animal that does = \"follow\" has; this one does \"" + kind.Does + "\"" + (flees ? ": whom it runs from is from = ..." : ": give it does = \"follow\", or leave whom out"), "whom");
			if (fields.Has("within") && !flees && !follows)
				throw fields.Fail(where + ".within is how near someone must be for it to flee or follow by itself; this one does \"" + kind.Does + "\": give it does = \"flee\" or \"follow\", or leave within out", "within");
			// A kind that neither flees nor follows still gets "players", which `DefineAnimals`
			// turns into -1.
			kind.Whom = flees ? fields.Text("from", "players", null) : follows ? fields.Text("whom", "players", null) : "players";
			kind.Within = fields.Number("within", 6.0, 0.0, FurthestFollow);
			kind.Health = fields.Number("health", 0.0, 0.0, Fauna.MostHealth);
			kind.Harms = fields.Number("harms", 0.0, 0.0, Fauna.MostHarms);
			ReadKindChance(fields, where, kind);
			// A table under drops is read as item drops. Text is kept as a name that
			// `CheckAnimalReferences` later resolves to a pickup or an item.
			if (fields["drops"].Type == LuaValueType.Table)
				kind.ItemDrops = ReadAnimalDrops(fields, where);
			else
				kind.Drops = fields.Text("drops", null, null);
			kind.Voice = fields.Text("voice", null, null);
			// A voice_every without a voice is refused rather than dropped.
			if (fields.Has("voice_every") && kind.Voice == null)
				throw fields.Fail(where + ".voice_every is how often its voice is heard, which only a kind with a voice has: give it voice = \"baa\" (one of the level's sounds), or leave voice_every out", "voice_every");
			kind.VoiceEvery = fields.Whole("voice_every", Fauna.VoiceEvery, Fauna.ShortestVoice, Fauna.LongestVoice, null);
			// flies may be absent, a boolean, or the string "always". Flies becomes true for true
			// or "always", and `FliesAlways` only for "always".
			LuaValue flies = fields["flies"];
			bool always = flies.Type == LuaValueType.String && flies.Read<string>() == "always";
			if (flies.Type != LuaValueType.Nil && flies.Type != LuaValueType.Boolean && !always)
				throw fields.Fail(where + ".flies is true (it flies when the rules say, a:fly()), false, or \"always\" (in the air from the moment it is put), not " + Fields.Show(flies), "flies");
			kind.Flies = always || flies.Type == LuaValueType.Boolean && flies.Read<bool>();
			kind.FliesAlways = always;
			// fly_speed and fly_height are refused on a kind that cannot fly, before their values
			// are read.
			foreach (string field in new[] { "fly_speed", "fly_height" })
			{
				if (fields.Has(field) && !kind.Flies)
					throw fields.Fail($"{where}.{field} is {(field == "fly_speed" ? "how fast it flies" : "how high above the ground it keeps as it flies")}, which only a kind that flies has: give it flies = true (or \"always\"), or leave {field} out", field);
			}
			kind.FlySpeed = fields.Number("fly_speed", 0.0, Fauna.SlowestFlight, Fauna.FastestFlight);
			string lives = fields.Text("lives", null, null);
			if (lives != null && lives != "water" && lives != "land")
				throw fields.Fail(where + ".lives is \"water\" (a fish: it keeps under the water's top) or \"land\", not \"" + lives + "\"", "lives");
			kind.Water = lives == "water";
			// A water kind must fly always, so swimming reuses the flight movement under the
			// water's top.
			if (kind.Water && !kind.FliesAlways)
				throw fields.Fail(where + ".lives = \"water\" is for a kind with flies = \"always\": it swims under the water as a bird flies in the air", "lives");
			// A water kind may keep as low as 0.25; other kinds take `Fauna.LowestFlight` as the
			// floor.
			kind.FlyHeight = fields.Number("fly_height", Fauna.FlyHeight, kind.Water ? 0.25 : Fauna.LowestFlight, Fauna.HighestFlight);
			// The body's half width and height are scaled by the size in fixed point.
			// `AnimalDef.Problem` then checks the result here, so a too-large size fails at
			// reading time with a hint to make it smaller.
			int size = Fix.From(kind.Size);
			kind.HalfWidth = Scaled(figure.HalfWidth, size);
			kind.Height = Scaled(figure.Height, size);
			string problem = new AnimalDef { HalfWidth = kind.HalfWidth, Height = kind.Height, Speed = Fix.From(kind.Speed), Run = Fix.From(kind.Run), Within = Fix.From(kind.Within) }.Problem();
			if (problem != null)
				throw fields.Fail($"{where} cannot be: {problem} (a {body} of size {Fields.Show(kind.Size)}{(fields.Has("size") ? ": make it smaller" : "")})", fields.Has("size") ? "size" : "body");
			double height = Fix.ToFloat(kind.Height);
			// The default steps is the height over three, rounded down to a half block, and 0
			// below height 2. The most allowed is the height over two, rounded the same way. For
			// height 4.5 the default is floor(3)/2 = 1.5 and the most is floor(4.5)/2 = 2.
			double steps = fields.Number("steps", height < 2.0 ? 0.0 : Math.Floor(height / 3.0 * 2.0) / 2.0, 0.0, Math.Floor(height / 2.0 * 2.0) / 2.0);
			// Only halves and wholes pass: 1.25 doubles to 2.5, which is not whole, so it fails.
			if (steps * 2.0 != Math.Floor(steps * 2.0))
				throw fields.Fail(where + ".steps is a half or a whole number of blocks, like steps = 1.5, not " + Fields.Show(steps), "steps");
			kind.Steps = Fix.From(steps);
			kind.Swims = fields.Flag("swims", false);
			kind.Wades = fields.Flag("wades", false);
			// The remaining readers fill shooting, body states, rolling, held things, riding and
			// minds on the same kind, in this order.
			ReadShooting(fields, where, kind);
			ReadBodyStates(fields, where, kind);
			ReadRolling(fields, where, kind);
			ReadHolds(fields, where, kind);
			ReadKindRiding(fields, where, kind);
			ReadKindMinds(fields, where, kind);
			return kind;
		}

		/// <summary>
		/// Multiplies in 64 bits so the product cannot overflow an int, then drops 16 fraction
		/// bits: 98304 scaled by 131072 gives 196608.
		/// </summary>
		static int Scaled(int fix, int size)
		{
			return (int)((long)fix * size >> 16);
		}

		/// <summary>
		/// A figure built of blocks needs no skin picture, and a person's look goes through
		/// `NeedLook`. Any other figure needs its skin picture in the folder, and that picture must
		/// pass both the folder's general check and the skin check against the figure's side.
		/// </summary>
		void NeedAnimalSkin(Fields f, string where, string look, Figure figure)
		{
			if (figure.Blocks != null)
				return;
			if (figure.Person)
			{
				NeedLook(f, where + ".look", "look", look);
				return;
			}
			string picture = Skin.PictureOf(look);
			if (!Folder.Has(picture))
			{
				bool gameBody = GameBody(figure.Name);
				// The suggested drawing size is eight times the figure's side, capped at 1024. For
				// example, a side of 64 suggests size(512).
				throw f.Fail($"{where}.look: this level has no skin \"{picture}\" for its {figure.Name} (the file textures/{picture}.png, a square picture {figure.Side} pixels a side or a multiple of that){Words.Suggest(picture, Folder.Pictures)}. "
					+ (gameBody ? "Copy it from the kit, which has skins for some animals (vellevan kit fill copies every picture the level names that the kit has), or paint it" : "Paint it")
					+ $" with a drawing script textures/{picture}.lua that begins size({Math.Min(1024, figure.Side * 8)}) body(\"{figure.Name}\"), and draw it: vellevan draw {picture} "
					+ "(./vellevan guide pictures, \"" + (gameBody ? "An animal's skin" : "A body of your own") + "\")", "look");
			}
			// The general picture problem is reported first. The side check runs only when there
			// is none.
			string problem = Folder.Problem(picture) ?? Folder.SkinProblem(picture, figure.Side);
			if (problem != null)
				throw f.Fail($"{where}.look: the skin \"{picture}\" cannot be shown: {problem}", "look");
		}

		/// <summary>
		/// Checks each declared kind against teams, pickups, sounds, the health rule and the map.
		/// Each failure is thrown with the line of the offending field, found from the animals
		/// call's line and the path kind name, field.
		/// </summary>
		void CheckAnimalReferences()
		{
			if (Declared.Animals.Count == 0)
				return;
			List<string> teams = Declared.Card.Teams.ConvertAll(t => t.Id);
			List<string> pickups = Declared.Pickups.ConvertAll(p => p.Name);
			// With no recorded animals line, 0 is passed on to `LineOf`.
			int line = declaredAt.TryGetValue("animals", out int at) ? at : 0;
			int LineAt(AnimalDecl kind, string field) => LineOf("animals", line, new object[] { kind.Name, field });
			foreach (AnimalDecl kind in Declared.Animals)
			{
				if (kind.Whom != "players" && !teams.Contains(kind.Whom))
				{
					// The failing field is named after the kind's behaviour, since `ReadKind` took
					// whom from from for fleeing kinds.
					string field = kind.Does == "flee" ? "from" : "whom";
					string message;
					if (teams.Count != 0)
						message = $"animals.{kind.Name}.{field} \"{kind.Whom}\" is not a team{Words.Suggest(kind.Whom, teams)}; it is \"players\" (everyone) or one of the card's teams: {Words.List(teams)}";
					else
						message = $"animals.{kind.Name}.{field} \"{kind.Whom}\": the card declares no teams; say \"players\" (everyone), or leave {field} out";
					throw new ScriptFail(message, LineAt(kind, field));
				}
				// A drops name that is not a pickup but is an item name moves into `ItemDrops`,
				// with the call, line and path needed to report it later. It is then cleared, so
				// the pickup check below passes and `DefineAnimals` stores -1 for its pickup drop.
				if (kind.Drops != null && !pickups.Contains(kind.Drops) && IsItemName(kind.Drops))
				{
					if (kind.ItemDrops == null)
						kind.ItemDrops = new List<DropDecl>();
					kind.ItemDrops.Add(new DropDecl { Item = kind.Drops, Call = "animals", CallLine = line, Path = new object[] { kind.Name, "drops" } });
					kind.Drops = null;
				}
				if (kind.Drops != null && !pickups.Contains(kind.Drops))
				{
					string message;
					if (pickups.Count != 0)
						message = $"animals.{kind.Name}.drops \"{kind.Drops}\" is not a pickup{Words.Suggest(kind.Drops, pickups)}; the pickups are {Words.List(pickups)}";
					else
						message = $"animals.{kind.Name}.drops \"{kind.Drops}\": the game declares no pickups; declare it like pickups {{ {(Words.IsId(kind.Drops) ? kind.Drops : "pelt")} = {{ look = \"coin\" }} }}";
					throw new ScriptFail(message, LineAt(kind, "drops"));
				}
				// A voice passes if the game makes it as a declared sound or, when there is a
				// folder, if the folder holds a sound file of that name.
				if (kind.Voice != null && MadeSound(kind.Voice) == null)
				{
					if (Folder == null || !Folder.HasSound(kind.Voice))
					{
						List<string> sounds = Declared.Sounds.ConvertAll(s => s.Name);
						if (Folder != null)
							sounds.AddRange(Folder.Sounds);
						throw new ScriptFail($"animals.{kind.Name}.voice \"{kind.Voice}\" is not one of the level's sounds"
							+ (sounds.Count == 0 ? ": the level has none. Declare one the game makes itself, like sounds { baa = { wave = \"saw\", notes = \"E3 D3\", time = 0.2 } }, or put a file into its sounds folder" : Words.Suggest(kind.Voice, sounds) + "; it has " + Words.List(sounds)), LineAt(kind, "voice"));
					}
				}
				// An empty engine name means no engine sound and is not looked up.
				if (kind.Ride != null && kind.Ride.Engine.Length > 0 && MadeSound(kind.Ride.Engine) == null)
				{
					if (Folder == null || !Folder.HasSound(kind.Ride.Engine))
					{
						List<string> sounds = Declared.Sounds.ConvertAll(s => s.Name);
						if (Folder != null)
							sounds.AddRange(Folder.Sounds);
						throw new ScriptFail($"animals.{kind.Name}.engine \"{kind.Ride.Engine}\" is not one of the level's sounds"
							+ (sounds.Count == 0 ? ": the level has none. Declare one the game makes itself, like sounds { hum = { wave = \"saw\", pitch = 80, time = 0.5, loop = true } }" : Words.Suggest(kind.Ride.Engine, sounds) + "; it has " + Words.List(sounds)), LineAt(kind, "engine"));
					}
				}
				// A kind that harms is refused unless the rules give players health above 0.
				if (kind.Harms > 0 && Declared.Rules.Health <= 0)
					throw new ScriptFail("animals." + kind.Name + ".harms needs players with health: add rules { health = 20 }", LineAt(kind, "harms"));
				CheckShooting(kind, field => LineAt(kind, field));
				CheckHolds(kind, field => LineAt(kind, field));
				MapDecl map = Declared.Map;
				// Without a map declaration the size check is skipped. When it fails, size is
				// blamed if it differs from 1, otherwise the body.
				string tooLarge = map == null ? null : Fauna.LargerThanTheMap(new AnimalDef { Name = kind.Name, HalfWidth = kind.HalfWidth, Height = kind.Height }, map.SizeX, map.SizeY, map.SizeZ);
				if (tooLarge != null)
					throw new ScriptFail("animals." + kind.Name + ": " + tooLarge, LineAt(kind, kind.Size != 1 ? "size" : "body"));
			}
		}

		/// <summary>
		/// `CountBodyStates` runs first, then one `AnimalDef` per kind is added in declaration
		/// order. Figures are shared: a body already in `defs.Figures` is reused by index, and a
		/// new one is appended, with its blocks set up when it is built of blocks.
		/// </summary>
		void DefineAnimals(Definitions defs)
		{
			CountBodyStates();
			foreach (AnimalDecl kind in Declared.Animals)
			{
				int figureIndex = defs.FigureIndex(kind.Body);
				if (figureIndex < 0)
				{
					// `kind.Figure` is the figure `ReadKind` found, and the body is looked up by
					// name again when that is null.
					defs.Figures.Add(kind.Figure ?? BodyNamed(kind.Body));
					figureIndex = defs.Figures.Count - 1;
					if (defs.Figures[figureIndex].Blocks != null)
						BlockBodyBlocks(defs.Figures[figureIndex], defs);
				}
				Figure figure = defs.Figures[figureIndex];
				int size = Fix.From(kind.Size);
				bool chases = kind.Does == "flee" || kind.Does == "follow";
				// `Does` takes the index of the does text in `AnimalDoes` as its `AnimalMove`
				// value. `Whom` is -1 for everyone or for a kind that does not chase, and a team
				// index otherwise. `Drops` is -1 when drops are items or absent. `VoiceEvery` and
				// `FlySpeed` are 0 when there is no voice or no flight speed.
				AnimalDef def = new AnimalDef
				{
					Name = kind.Name,
					Figure = figureIndex,
					Size = size,
					Look = kind.Look,
					HalfWidth = Scaled(figure.HalfWidth, size),
					Height = Scaled(figure.Height, size),
					Steps = kind.Steps,
					Speed = Fix.From(kind.Speed),
					Run = Fix.From(kind.Run),
					Jumps = kind.Jumps,
					Still = kind.Still,
					Does = (AnimalMove)Array.IndexOf(AnimalDoes, kind.Does),
					Whom = !chases || kind.Whom == "players" ? -1 : TeamIndex(kind.Whom),
					Within = Fix.From(kind.Within),
					Health = kind.Health,
					Harms = kind.Harms,
					Chance = kind.Chance,
					Accuracy = kind.Accuracy,
					Dodge = kind.Dodge,
					Drops = kind.Drops != null ? defs.ThingIndex(kind.Drops) : -1,
					Voice = kind.Voice ?? "",
					VoiceEvery = kind.Voice != null ? kind.VoiceEvery : 0,
					Flies = kind.Flies,
					FliesAlways = kind.FliesAlways,
					FlySpeed = kind.FlySpeed > 0 ? Fix.From(kind.FlySpeed) : 0,
					FlyHeight = Fix.From(kind.FlyHeight)
				};
				def.Swims = kind.Swims;
				def.Wades = kind.Wades;
				def.Water = kind.Water;
				def.Shoots = DefineShooting(defs, kind);
				def.States.AddRange(kind.States);
				def.Rolls = Fix.From(kind.Rolls);
				def.Bounce = Fix.From(kind.Bounce);
				def.Kicked = Fix.From(kind.Kicked);
				def.Ride = DefineRiding(kind, def);
				DefineMinds(defs, kind, def);
				// The complete definition, shooting, riding and minds included, is checked once
				// more. A failure points at the kind's entry in the animals call.
				string problem = def.Problem();
				if (problem != null)
					throw new ScriptFail("the animal \"" + kind.Name + "\" cannot be: " + problem, declaredAt.TryGetValue("animals", out int line) ? LineOf("animals", line, new object[] { kind.Name }) : 0);
				defs.Animals.Add(def);
			}
		}

		/// <summary>
		/// within defaults to 3 for a herd of more than one animal and to 0 for a single animal, so
		/// a lone animal stands on its own cell.
		/// </summary>
		static void ReadHerd(Fields f, Piece p)
		{
			p.Animal = f.Text("kind", null, "kind = \"lamb\" (a kind declared in animals { ... })");
			Spot(f, p);
			p.Count = f.Whole("count", 1, 1, MostInAHerd, null);
			p.Scatter = f.Whole("within", p.Count > 1 ? 3 : 0, 0, MostScatter, null);
			p.Stays = f.Whole("stays", 0, 0, MostStays, null);
			p.Facing = FacingOf(f, "facing", false);
		}

		/// <summary>
		/// The message names the declared kinds, or shows how to declare one when there are none,
		/// and appends the text `KitPieces.BringKind` gives for the name.
		/// </summary>
		void CheckHerd(Piece p)
		{
			List<string> kinds = Declared.Animals.ConvertAll(k => k.Name);
			if (kinds.Contains(p.Animal))
				return;
			string message;
			if (kinds.Count != 0)
				message = $"animal: kind \"{p.Animal}\" is not a kind of animal the game declares{Words.Suggest(p.Animal, kinds)}; its animals are {Words.List(kinds)}";
			else
				message = $"animal: kind \"{p.Animal}\": the game declares no animals. Declare its kind first, at the top of the file: animals {{ {(Words.IsId(p.Animal) ? p.Animal : "lamb")} = {{ body = \"sheep\" }} }}";
			throw PieceFail(p, "kind", message + KitPieces.BringKind(p.Animal));
		}

		/// <summary>
		/// Places `p.Count` animals of one kind, each in a cell where the kind's walker can stand.
		/// All of them share the herd's cell as their home, and their stays is shifted into fixed
		/// point.
		/// </summary>
		void PlaceHerd(GameMap map, Definitions defs, Piece p)
		{
			int kind = defs.AnimalIndex(p.Animal);
			Walker walker = new Walker(map.Asking, defs.Animals[kind], false);
			for (int n = 0; n < p.Count; n++)
			{
				int x = p.X;
				int z = p.Z;
				int y = 0;
				bool stands = false;
				for (int tries = 0; tries <= HerdTries && !stands; tries++)
				{
					// The first animal's first try uses the herd's own cell. Every later try, and
					// every other animal, draws a scattered cell.
					if (n > 0 || tries > 0)
						Scatter(p, n, tries, out x, out z);
					stands = StandsIn(in walker, map, p, x, z, out y);
				}
				// When every scattered cell failed, the herd's cell is tried once more, so several
				// animals may end up on it.
				if (!stands)
				{
					x = p.X;
					z = p.Z;
					stands = StandsIn(in walker, map, p, x, z, out y);
				}
				if (!stands)
					throw PieceFail(p, "at", $"animal: there is nothing to stand on at {{ {p.X}, {(p.OnGround ? "" : p.Y.ToString() + ", ")}{p.Z} }} for a {p.Animal}, with room above for its body: put the herd on an island or a floor (written before it in map {{ ... }})");
				map.Animals.Add(new PlacedAnimal
				{
					Kind = kind,
					X = Fix.MiddleOf(x),
					Y = Fix.Of(y),
					Z = Fix.MiddleOf(z),
					Yaw = (ushort)GameMap.Yaw(p.Facing),
					Stays = p.Stays << 16,
					HomeX = Fix.MiddleOf(p.X),
					HomeZ = Fix.MiddleOf(p.Z)
				});
			}
		}

		/// <summary>
		/// Finds the height an animal would stand at in column x, z, and returns false outside the
		/// world's x and z range. An on-ground herd stands one above the ground and must fit below
		/// the top of the world. Any other herd lets the walker search for ground from `p.Y`.
		/// </summary>
		static bool StandsIn(in Walker walker, GameMap map, Piece p, int x, int z, out int y)
		{
			y = 0;
			World world = map.World;
			if (x < 0 || z < 0 || x >= world.SizeX || z >= world.SizeZ)
				return false;
			if (p.OnGround)
			{
				y = map.GroundAt(x, z) + 1;
				return y > 0 && y < world.SizeY && walker.Stands(x, y, z);
			}
			Cell cell = default;
			if (!walker.Ground(x, p.Y, z, out cell))
				return false;
			y = cell.Y;
			return true;
		}

		/// <summary>
		/// Picks a cell within `p.Scatter` of the herd's cell, inside a circle. The hash depends
		/// only on the herd's cell, the animal's index and the try, so the same herd is placed the
		/// same way each time.
		/// </summary>
		static void Scatter(Piece p, int n, int tries, out int x, out int z)
		{
			x = p.X;
			z = p.Z;
			int radius = p.Scatter;
			if (radius <= 0)
				return;
			uint hash = Mix(Mix((uint)(p.X * -1640531535)) ^ Mix((uint)(p.Z + 2135587861)) ^ Mix((uint)(n * -2048144777 + tries * -1028477379)));
			// Offsets run from -radius to radius: with radius 3, span is 7, and a hash of 0 gives
			// dx = -3. That offset is kept only if dx² + dz² ≤ 9.
			uint span = (uint)(2 * radius + 1);
			// A square sample outside the circle is redrawn from a new hash. After 32 misses the
			// herd's own cell, set above, is kept.
			for (int i = 0; i < 32; i++)
			{
				int dx = (int)(hash % span) - radius;
				int dz = (int)(Mix(hash ^ 1540483477u) % span) - radius;
				if (dx * dx + dz * dz <= radius * radius)
				{
					x = p.X + dx;
					z = p.Z + dz;
					return;
				}
				hash = Mix(hash + 2654435769u);
			}
		}

		/// <summary>
		/// Xor-shifts and multiplies with uint wrap-around to spread each input bit over the
		/// result. It keeps no state, so equal inputs always give equal outputs.
		/// </summary>
		static uint Mix(uint h)
		{
			h ^= h >> 16;
			h *= 2146121005u;
			h ^= h >> 15;
			h *= 2221713035u;
			h ^= h >> 16;
			return h;
		}
	}
}
