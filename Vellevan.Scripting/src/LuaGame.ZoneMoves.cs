using Vellevan.Api;
using Vellevan.Core;
using Lua;
using System.Text.RegularExpressions;

namespace Vellevan.Scripting;

public sealed partial class LuaGame : Mod, ISiteMaker, ISiteRules
{
	public override string? WorldName => worldName;
	// the title a world is given in its card: the one its passage and the screen say
	public override string? WorldTitle => worldTitle;
	// the card's blurb: shown with the title as one comes in
	public string WorldBlurb { get; private set; } = "";
	// the card a world's file may say: its title, shown as one comes in
	private void WorldCard(LuaTable table, int line)
	{
		// A second card in one file is refused, since the title is set once and read as the
		// world's name.
		if (worldTitle != null) throw new ScriptFail(runningWorld + " says its card twice: one card { name = \"...\" } names the world",
			line);
		var f = new Fields(this, table, "card", "card", line, null, "A world's card", new[] { "name", "blurb" });
		worldTitle = f.Text("name", null, "name = \"The Deep Halls\" (shown as one comes in: Entering The Deep Halls)");
		WorldBlurb = f.Text("blurb", "", null);
	}
	// one of the script's globals, as text, or null if it is not set
	public string? Global(string name)
	{
		var v = script.L.Environment[name];
		// Strings are returned as they are; numbers, tables and other values as their ToString
		// text; nil as null.
		return v.Type == LuaValueType.Nil ? null : v.TryRead<string>(out var s) ? s : v.ToString();
	}
	// whether the script handles the event of that name
	public bool Hears(string evt) => handlers.ContainsKey(evt);
	public List<string> WorldNames => Source.Worlds.ConvertAll(w => w.World);
	public override IReadOnlyList<string> Worlds => WorldNames;
	public override Mod? WorldMod(string name) => WorldGame(name);
	// the script of one of the level's other worlds, its things tagged with this game's Id
	public LuaGame? WorldGame(string name)
	{
		var own = Source.Worlds.Find(w => w.World == name);
		// An unknown world name gives null rather than a failure.
		if (own == null) return null;
		// a copy naming the world's own file for its own, with the level's pieces
		// and sites, and the copies of its other worlds
		var me = new LevelSource { Game = Source.Game, WorldOwn = own };
		me.Pieces.AddRange(Source.Pieces);
		me.Sites.AddRange(Source.Sites);
		me.Worlds.AddRange(Source.Worlds);
		return new LuaGame(Id + "/" + name, levelFile!, me, Folder);
	}

	// runs one world's own file, which says its card (the title and the blurb
	// shown as one comes in), its own terrain, mood, sound, and rules
	private ScriptError? RunWorldOwn(string file, LevelSource.File own)
	{
		// Handlers are cleared before a world's file runs, so only the events that world's file
		// handles are heard.
		handlers.Clear();
		var f = script.AddFile(Shown(file, own.Path));
		var err = script.Compile(own.Text, out var p, f);
		if (err != null) return err;
		maps.Add(new(own.Text, "@" + script.FileName(f)));
		paths.Add(own.Path);
		// runningWorld is the file being run, the one the card may be read in
		runningWorld = own.Path;
		script.Current = f;
		err = script.Run(p);
		// A file that runs without error but says no card still fails, since every world must be
		// titled.
		if (err == null && WorldTitle == null)
			err = script.Error(own.Path + " has no card { name = \"...\" }: a world's file starts with its title, " +
				"shown as one comes in (card { name = \"The Deep Halls\" })", 1, "loading");
		// The current file and runningWorld are reset on every path, error or not, so a later call
		// is not taken as the world's.
		script.Current = 0;
		runningWorld = null;
		return err;
	}

	private void NotInAWorld(string what)
	{
		// card and the world's own declarations are the only calls a world's file may make; every
		// other call is the level's.
		if (runningWorld != null && Array.IndexOf(WorldOwnDeclarations, what) < 0 && what != "card")
			throw new ScriptFail(runningWorld + " is a world of the level's own: " + what +
				" is the level's, every world's (declare it in game.lua or its pieces); " +
				"a world's file says its card (its title), terrain, mood, sound, atlas and map, and its own rules", 0);
	}

	// ------------------------------ passages ------------------------------
	// a door in a wall: it leads to one of the level's worlds, and two of them with
	// the same name lead to one another
	private void PassagePiece() => api["passage"] = PieceMaker("passage",
		new[] { "name", "to", "at", "facing", "size", "wall" },
		(f, p) =>
		{
			p.Name = f.Text("name", null, "name = \"kings_gate\" (the same at both ends)");
			p.To = f.Text("to", null, "to = \"deep_halls\" (a world of the level's own, worlds/deep_halls/world.lua; \"main\": game.lua's map)");
			var at = f.Numbers("at", 3, "at = { 64, 40, 20 } (the middle of its mouth's floor, the first cell inside it)",
				new int[3], new[] { 131072, 131072, 131072 });
			p.X = at[0]; p.Y = at[1]; p.Z = at[2];
			p.Facing = FacingOf(f, "facing", true);
			var size = f.Numbers("size", 3, "size = { 5, 6, 24 } (across, high and long)",
				new[] { 3, 3, 8 }, new[] { 32, 32, 64 });
			p.X2 = size[0]; p.Y2 = size[1]; p.Z2 = size[2];
			p.Block = f.Text("wall", "stone", null);
		},
		list: false);

	private static Passage PassageOf(Piece p) => new()
	{
		Name = p.Name, To = p.To, At = new Cell(p.X, p.Y, p.Z), Facing = p.Facing,
		Across = p.X2, High = p.Y2, Long = p.Z2,
	};

	// whether a passage fits the map it is in: its mouth's two ends inside it, a
	// wall all round, the same name not in two of them, and a world it can lead to
	private void CheckPassage(Piece p, HashSet<string> names,
		int sizeX, int sizeY, int sizeZ)
	{
		PassageOf(p).Inside(out var a, out var b);
		// The walls take one cell beyond each end of the inside, so the inside must start at 1 or
		// more and end at most size minus 2 on each axis; with a map 128 across, b.X may be at
		// most 126.
		if (a.X - 1 < 0 || a.Y - 1 < 0 || a.Z - 1 < 0
			|| b.X + 1 >= sizeX || b.Y + 1 >= sizeY || b.Z + 1 >= sizeZ)
			throw PieceFail(p, "at", $"passage \"{p.Name}\" with its walls goes from " +
				$"{{ {a.X - 1}, {a.Y - 1}, {a.Z - 1} }} to {{ {b.X + 1}, {b.Y + 1}, {b.Z + 1} }}, " +
				$"outside the map, which is {sizeX} across, {sizeY} up and {sizeZ} along " +
				"(counting from 0)");
		if (!names.Add(p.Name))
			throw PieceFail(p, "name", $"there are two passages called \"{p.Name}\" " +
				"in this map: a passage has one end in each of its two worlds");
		// a world a passage leads to is named as the level's: "main" backs the
		// level's map, any other names a world (worlds/<name>/world.lua)
		var worlds = WorldNames;
		// In game.lua's map WorldName is null, so "main" is refused only there; in a world, only
		// the world's own name is refused.
		if (WorldName == null)
		{
			if (p.To == "main") throw PieceFail(p, "to", $"passage \"{p.Name}\" is in game.lua's map and " +
				$"leads to \"{"main"}\", which is this map: name a world of the level's own " +
				$"({(worlds.Count > 0 ? Words.List(worlds) : "none yet: put one in worlds/<name>/world.lua")})");
		}
		else if (p.To == WorldName)
			throw PieceFail(p, "to", $"passage \"{p.Name}\" leads to \"{p.To}\", the world it is " +
				$"in: name another (\"{"main"}\" for game.lua's map)");
		// "main" is always a valid target once the checks above pass, since game.lua's map always
		// exists.
		if (p.To != "main" && !worlds.Contains(p.To))
			throw PieceFail(p, "to", $"passage \"{p.Name}\" leads to \"{p.To}\", but the " +
				$"level has no such world{(worlds.Count > 0 ? ": it has " + Words.List(worlds)
				+ Words.Suggest(p.To, worlds.ToArray()) : "")} " +
				$"(a world is worlds/<name>/world.lua; \"main\" is game.lua's map)");
	}

	// walls the passage in, hollows it out, opens its mouth on the side it faces
	// and adds it to the map
	private static void LayPassage(GameMap map, Passage passage, ushort wall)
	{
		passage.Inside(out var a, out var b);
		// The walls are filled first and the inside hollowed after, so the shell is one block
		// thick on every side and the order cannot be swapped without filling the passage back in.
		map.Fill(a.X - 1, a.Y - 1, a.Z - 1, b.X + 1, b.Y + 1, b.Z + 1, wall);
		map.Fill(a.X, a.Y, a.Z, b.X, b.Y, b.Z, 0);
		switch (passage.Facing)
		{
			// The mouth is the one wall layer on the facing side, cleared across the full width
			// and height of the inside; without the second fill it would stay walled shut.
			case Facing.North: map.Fill(a.X, a.Y, a.Z - 1, b.X, b.Y, a.Z - 1, 0); break;
			case Facing.South: map.Fill(a.X, a.Y, b.Z + 1, b.X, b.Y, b.Z + 1, 0); break;
			case Facing.West: map.Fill(a.X - 1, a.Y, a.Z, a.X - 1, b.Y, b.Z, 0); break;
			default: map.Fill(b.X + 1, a.Y, a.Z, b.X + 1, b.Y, b.Z, 0); break;
		}
		map.Passages.Add(passage);
	}

	// the worlds' passages that do not join up, or none: every one leads to one of
	// the level's maps, which has a passage of the same name that leads back and
	// is the same size
	public static List<string> PassageMistakes(GameMap main,
		IDictionary<string, GameMap> worlds)
	{
		var all = new List<string>();
		// "main" is added after the worlds, so a world named "main" in the dictionary is replaced
		// by game.lua's map rather than clashing.
		var by = new Dictionary<string, GameMap>(worlds) { ["main"] = main };
		// Each passage is checked from both of its ends, so a mismatch shows up once from each
		// side.
		foreach (var (name, map) in by)
			foreach (var p in map.Passages)
			{
				var at = name == "main" ? "game.lua's map" : "world \"" + name + "\"";
				if (!by.TryGetValue(p.To, out var there))
					all.Add($"passage \"{p.Name}\" in {at} leads to " +
						$"\"{p.To}\", which is not a world of the level's");
				else if (there.Passages.Find(q => q.Name == p.Name) is not { } q)
					all.Add($"passage \"{p.Name}\" in {at} leads to " +
						$"{(p.To == "main" ? "game.lua's map" : "world \"" + p.To + "\"")}, which " +
						$"has no passage \"{p.Name}\": put its other end there, the same size, " +
						$"with to = \"{name}\"");
				else if (q.To != name)
					all.Add($"passage \"{p.Name}\" in {at} leads to " +
						$"{(p.To == "main" ? "game.lua's map" : "world \"" + p.To + "\"")}, but " +
						$"its end there leads to \"{q.To}\": it should lead back, to = \"{name}\"");
				else if (q.Across != p.Across || q.High != p.High || q.Long != p.Long)
					all.Add($"passage \"{p.Name}\" is {p.Across} x {p.High} x {p.Long} in {at} " +
						$"and {q.Across} x {q.High} x {q.Long} in " +
						$"{(p.To == "main" ? "game.lua's map" : "world \"" + p.To + "\"")}: " +
						"its two ends are the same size (across, high, long)");
			}
		return all;
	}

	// ------------------------------- zones --------------------------------
	// the look a zone declares (a wall of light or a pool of a block's picture),
	// its colour or block, and whether it is shown as the match begins
	private static void ReadZoneLook(Fields f, Piece p)
	{
		var show = f.Text("show", null, null);
		if (show != null)
		{
			var i = Array.IndexOf(ZoneShows, show);
			if (i < 0)
				throw f.Fail($"zone.show \"{show}\" is not a way a zone is drawn{Words.Suggest(show, ZoneShows)}: show = \"wall\" draws walls of light at its four sides, " +
					"show = \"pool\" fills it with a block's picture up to its top, like show = \"pool\", block = \"lava\"", "show");
			// Shows are stored one past their index in ZoneShows, leaving 0 for a zone with no
			// look (Hidden).
			p.Show = (ZoneShow)(byte)(i + 1);
		}
		if (f.Has("colour"))
		{
			// colour, block and shown are read after show, since each one is checked against the
			// look show set.
			if (p.Show != ZoneShow.Wall)
				throw f.Fail(p.Show == ZoneShow.Pool
					? "zone.colour is a wall's: a pool shows its block's own picture, so leave colour out"
					: "zone.colour is the colour of a wall of light: it goes with show = \"wall\", like zone { ..., show = \"wall\", colour = \"#60C8FF\" }",
					"colour");
			var c = f.Text("colour", null, null);
			if (!Words.Colour(c, out int colour, named: true))
				throw f.Fail($"zone.colour must be written \"#RRGGBB\", like \"#60C8FF\", or be a colour's name ({Words.List(Words.ColourNames)}), not \"{c}\"", "colour");
			p.Colour = colour;
		}
		if (f.Has("block"))
		{
			if (p.Show != ZoneShow.Pool)
				throw f.Fail("zone.block is a pool's: the kind of block whose picture fills it, with show = \"pool\", like zone { ..., show = \"pool\", block = \"lava\" }",
					"block");
			p.Block = f.Text("block", null, null);
		}
		else if (p.Show == ZoneShow.Pool)
			throw f.Fail("zone: a pool needs block, the kind of block whose picture fills it, like show = \"pool\", block = \"lava\"",
				"show");
		if (f.Has("shown"))
		{
			if (p.Show == ZoneShow.None)
				throw f.Fail("zone.shown says whether its look is drawn as the match begins: it goes with show = \"wall\" or show = \"pool\"",
					"shown");
			p.Shown = f.Flag("shown", true);
		}
	}

	private void ZoneMoveMethods(Dictionary<string, LuaValue> methods)
	{
		// z:move(place, s) slides the whole zone so the middle of its floor is where
		// place is, over s seconds
		methods["move"] = new LuaFunction("move", (ctx, _) =>
		{
			var z = ZoneSelf(ctx, "move", "zone(\"spot\"):move(\"middle\", 4)");
			var pv = Argument(ctx, 1);
			if (pv.Type == LuaValueType.Nil)
				throw new ScriptFail("zone:move(place, s) needs the place the middle of its floor goes to: a spawn, a zone, a generator or a keeper by name, a player, an animal, or { x, y, z }, like zone(\"spot\"):move(\"middle\", 4)", 0);
			var (px, py, pz) = Place(pv, "zone:move");
			var seconds = ZoneSeconds(ctx, "zone:move", "zone(\"spot\"):move(\"middle\", 4)");
			var box = z.Zone.Box;
			var across = box.X1 - box.X0;
			var high = box.Y1 - box.Y0;
			var deep = box.Z1 - box.Z0;
			// The box keeps its size and is placed so its floor's middle is at the place: across 5
			// at px 10 gives X0 8 and X1 13, since 5/2 rounds down to 2.
			var to = new ZoneBox(
				px - across / 2, py, pz - deep / 2,
				px - across / 2 + across, py + high, pz - deep / 2 + deep);
			ZoneTo(z, to, seconds, "zone:move");
			return new(ctx.Return());
		});
		// z:grow(amount, s) moves the zone's top up by amount (below 0: down), or
		// each side a table names outward by its amount (below 0: inward)
		methods["grow"] = new LuaFunction("grow", (ctx, _) =>
		{
			var z = ZoneSelf(ctx, "grow", "zone(\"lava\"):grow(1, 5)");
			var a = Argument(ctx, 1);
			var box = z.Zone.Box;
			var map = match.Map.World;
			if (a.Type == LuaValueType.Number)
				box.Y1 += ZoneAmount(a, "zone:grow(amount, s): amount is blocks its top goes up (below 0: down)", map.SizeY, "zone(\"lava\"):grow(1, 5)");
			else if (a.Type == LuaValueType.Table)
			{
				// its sides by name, turned to the world's facing in a site's copy
				foreach (var kv in a.Read<LuaTable>())
				{
					var n = kv.Key.Type == LuaValueType.String ? kv.Key.Read<string>() : null;
					if (n == null || Array.IndexOf(ZoneSides, n) < 0)
						throw new ScriptFail($"zone:grow: {(n == null ? Fields.Show(kv.Key) : "\"" + n + "\"")} is not a side of a zone{(n == null ? "" : Words.Suggest(n, ZoneSides))}; " +
							$"its sides are {Words.List(ZoneSides)} (sides is all four at once), each blocks outward and below 0 inward, like zone(\"ring\"):grow({{ sides = -10 }}, 30)", 0);
					var vertical = n == "up" || n == "down";
					var amount = ZoneAmount(kv.Value,
						"zone:grow: " + n + " is blocks outward (below 0: inward)",
						vertical ? map.SizeY : Math.Max(map.SizeX, map.SizeZ),
						"zone(\"ring\"):grow({ sides = -10 }, 30)");
					if (n == "up") box.Y1 += amount;
					else if (n == "down") box.Y0 -= amount;
					else for (int side = 0; side < 4; side++)
					{
						// This assumes ZoneSides lists up and down first, then the four sides from
						// index 2 in the facing order 0 to 3; "sides" takes all four.
						if (n != "sides" && Array.IndexOf(ZoneSides, n) - 2 != side) continue;
						// In a site's copy the side is named by the site's facing and turned to
						// the world's, so a site's "north" grows whichever world side it faces.
						var s = copy != null ? copy.Scope.FacingToWorld(side) : side;
						// Facings 0 and 1 move the high edge out (Z1, X1) and 2 and 3 the low edge
						// (Z0, X0), so a positive amount always widens the box and a negative one
						// narrows it.
						if (s == 0) box.Z1 += amount;
						else if (s == 1) box.X1 += amount;
						else if (s == 2) box.Z0 -= amount;
						else box.X0 -= amount;
					}
				}
			}
			else throw new ScriptFail($"zone:grow(amount, s): amount is blocks its top goes up, like zone(\"lava\"):grow(1, 5), or a table of its sides, like zone(\"ring\"):grow({{ sides = -10 }}, 30); not {Fields.Show(a)}", 0);
			var seconds = ZoneSeconds(ctx, "zone:grow", "zone(\"lava\"):grow(1, 5)");
			ZoneTo(z, box, seconds, "zone:grow");
			return new(ctx.Return());
		});
		methods["has"] = new LuaFunction("has", (ctx, _) =>
		{
			var z = ZoneSelf(ctx, "has", "zone(\"ring\"):has(p)");
			return new(ctx.Return(ZoneHas(z.Zone, Argument(ctx, 1))));
		});
	}

	private static double ZoneSeconds(LuaFunctionExecutionContext ctx, string call, string example)
	{
		var s = Argument(ctx, 2);
		if (s.Type == LuaValueType.Nil) return 0;
		// NaN, infinity, below 0 and over an hour are refused; nil means at once.
		if (!Finite(s) || s.Read<double>() < 0 || s.Read<double>() > 3600)
			throw new ScriptFail($"{call}: the seconds it takes are 0 (at once) to {Fields.Show(3600.0)} (an hour), like {example}; not {Fields.Show(s)}", 0);
		return s.Read<double>();
	}

	// how many blocks, from -most to most, as 65536ths of one
	private static long ZoneAmount(LuaValue v, string what, int most, string example)
	{
		// The limit is the map's size along that axis, so no single step can move an edge further
		// than the map is long; NaN and infinity fail here before the cast.
		if (!Finite(v) || Math.Abs(v.Read<double>()) > most)
			throw new ScriptFail($"{what}, from -{most} to {most} (the map's size that way), like {example}; not {Fields.Show(v)}", 0);
		// Amounts are fixed point with 16 bits of fraction: 1.5 blocks becomes 98304 and -0.25
		// becomes -16384.
		return (long)Math.Round(v.Read<double>() * 65536);
	}

	// a site moves only its own zones, and only within the site
	private void ZoneTo(LuaZone z, ZoneBox to, double seconds, string call)
	{
		if (copy != null)
		{
			if (!OwnZone(z.Zone))
				throw new ScriptFail(call + ": that zone is not this site's: a site moves and shows only its own zones", 0);
			var within = ZoneBox.OfCells(copy.Scope.Min, copy.Scope.Max);
			// A site's zone is clamped inside the site's cells, so a move or grow past its edge
			// stops at the edge rather than failing.
			to = to.HeldWithin(ref within);
		}
		Engine(call, () => match.MoveZone(z.Zone, to, seconds));
	}

	// showing a zone again (or hiding it). a site may show only a zone of its own
	private void ZoneShown(LuaZone z, LuaValue value)
	{
		if (value.Type != LuaValueType.Boolean)
			throw new ScriptFail("zone:set(\"shown\", value): value is true or false, not " + Fields.Show(value), 0);
		if (copy != null && !OwnZone(z.Zone))
			throw new ScriptFail(
				"zone:set(\"shown\", ...): that zone is not this site's: a site moves and shows only its own zones", 0);
		Engine("zone:set", () => match.ShowZone(z.Zone, value.Read<bool>()));
	}

	private Vellevan.Core.MarkerAim AimFrom(LuaFunctionExecutionContext ctx, int at,
		string what, string example)
	{
		var v = ctx.HasArgument(at) ? ctx.GetArgument(at) : LuaValue.Nil;
		if (v.Type == LuaValueType.Nil) return default;
		Vellevan.Core.MarkerAim a = default;
		if (v.TryRead(out LuaPlayer lp))
		{
			// a site marks only the players inside it
			if (copy != null && !InSite(lp.Player))
				throw new ScriptFail(what + ": that player is not in this site: a site " +
					"marks the players inside it", 0);
			a.Kind = Vellevan.Core.MarkerAimKind.Player; a.Id = lp.Player.Id;
		}
		else if (v.TryRead(out LuaAnimal la))
		{
			// a site marks only the animals it owns
			if (copy != null && !Owns(la.Animal))
				throw new ScriptFail(what + ": that animal is not this site's: a site " +
					"marks its own animals", 0);
			a.Kind = Vellevan.Core.MarkerAimKind.Animal; a.Id = la.Animal.Id;
		}
		else if (v.Type == LuaValueType.Table && thingIds.TryGetValue(v.Read<LuaTable>(), out var tid))
		{ a.Kind = Vellevan.Core.MarkerAimKind.Thing; a.Id = (ushort)tid; }
		else if (v.Type == LuaValueType.String || v.Type == LuaValueType.Table)
		{
			var (x, y, z) = Place(v, what);
			a.Kind = Vellevan.Core.MarkerAimKind.Place;
			a.X = x; a.Y = y; a.Z = z;
		}
		else throw new ScriptFail(
			$"{what}(what): what is {MarkerTakes}, like {example}; not {Fields.Show(v)}", 0);
		var colour = ctx.HasArgument(at + 1) ? ctx.GetArgument(at + 1) : LuaValue.Nil;
		if (colour.Type != LuaValueType.Nil)
		{
			var cn = colour.Type == LuaValueType.String ? colour.Read<string>() : null;
			if (!Words.Colour(cn, out int c, named: true))
				throw new ScriptFail(what + "(what, colour): a colour is written \"#RRGGBB\", like \"#FFD040\", or named: " +
					Words.List(Words.ColourNames) + (cn != null ? Words.Suggest(cn, Words.ColourNames) : "") + "; not " + Fields.Show(colour), 0);
			// The high bit at 0x1000000 marks that a colour was given, so a black "#000000"
			// differs from no colour at all.
			a.Colour = (uint)(0x1000000 | c);
		}
		return a;
	}
	// remember this thing for as long as the level's script holds it: a word aimed
	// at it afterwards aims at the thing itself
	private void ThingSeen(LuaTable thing, ushort id)
	{
		// Removed before adding so the same table seen again takes its newer id instead of
		// throwing on a duplicate key.
		thingIds.Remove(thing);
		thingIds.Add(thing, id);
	}

	// a stopwatch's seconds as the script reads them: nil when it reads below 0
	private static LuaValue Seconds(double s) =>
		s < 0 ? LuaValue.Nil : Math.Round(s, 3);
	// p:label(words): words above a player's head; p:marker(what): a marker for them;
	// p:text(slot, words) and p:bar(slot, ...): a line or a bar of their screen;
	// p:stopwatch() and p:stopwatch("start"/"stop"/"clear"): a stopwatch of their own
	private void WordsMethods(Dictionary<string, LuaValue> methods)
	{
		methods["label"] = Method("label", "p:label(\"is_it\")", (ctx, self) =>
		{
			NotInSite("p:label");
			var v = ctx.HasArgument(1) ? ctx.GetArgument(1) : LuaValue.Nil;
			// p:label() with nothing takes the words away
			var w = v.Type == LuaValueType.Nil ? null : WordsFrom(ctx, 1, "p:label", "p:label(\"has\", 3)");
			Engine("p:label", () => Wording().SetHeadWords(self.Player, w));
		});
		methods["marker"] = Method("marker", "p:marker(\"middle\")", (ctx, self) =>
		{
			var v = AimFrom(ctx, 1, "p:marker", "p:marker(\"middle\")");
			Engine("p:marker", () => Wording().SetMarker(self.Player, v));
		});
		// a line of the player's own screen, in a slot by name
		methods["text"] = Method("text", "p:text(\"role\", \"you_seek\")", (ctx, self) =>
		{
			ScreenNotInSite("p:text");
			var slot = Name(ctx, 1, "p:text(slot, key, ...) needs a slot's name first, " +
				"like p:text(\"role\", \"you_seek\"); p:text(\"role\") takes it away");
			if (slot.Length > WorldWords.MostSlot) throw new ScriptFail(
				$"p:text: a slot's name is at most {WorldWords.MostSlot} characters", 0);
			var words = ctx.HasArgument(2) && ctx.GetArgument(2).Type != LuaValueType.Nil
				? WordsFrom(ctx, 2, "p:text", "p:text(\"role\", \"lap\", 2, 5)") : null;
			Engine("p:text", () => Wording().SetOwnLine(self.Player, slot, words));
		});
		methods["bar"] = Method("bar", "p:bar(\"xp\", 340, 500, \"xp_name\")", (ctx, self) =>
		{
			ScreenNotInSite("p:bar");
			var slot = Name(ctx, 1, "p:bar(slot, value, most, key, ...) needs a slot's name first, " +
				"like p:bar(\"xp\", 340, 500, \"xp_name\"); p:bar(\"xp\") takes it away");
			if (slot.Length > ScreenBar.MostSlot) throw new ScriptFail(
				$"p:bar: a slot's name is at most {ScreenBar.MostSlot} characters", 0);
			if (!ctx.HasArgument(2) || ctx.GetArgument(2).Type == LuaValueType.Nil)
			{ Engine("p:bar", () => Wording().SetOwnBar(self.Player, slot, 0, 0, null, -1)); return; }
			var (value, most, words, colour) = BarFrom(ctx, 2, "p:bar");
			Engine("p:bar", () => Wording().SetOwnBar(self.Player, slot, value, most, words, colour));
		});
		methods["stopwatch"] = new LuaFunction("stopwatch", (ctx, _) =>
		{
			// the player has to be in the match, and in this site
			if (!ctx.HasArgument(0) || !ctx.GetArgument(0).TryRead(out LuaPlayer lp))
				throw new ScriptFail("stopwatch is a player's: call it with a colon, " +
					"p:stopwatch(\"start\")", 0);
			InMatch("p:stopwatch");
			if (!players.ContainsKey(lp.Player))
				throw new ScriptFail("p:stopwatch: that player is no longer in the match", 0);
			if (!InSite(lp.Player))
				throw new ScriptFail("p:stopwatch: that player is not in this site: a site acts " +
					"only on the players inside it", 0);
			var v = ctx.HasArgument(1) ? ctx.GetArgument(1) : LuaValue.Nil;
			// Reading the seconds is allowed in a site; only starting, stopping and clearing are
			// refused there.
			if (v.Type == LuaValueType.Nil)
				return new(ctx.Return(Seconds(Wording().StopwatchSeconds(lp.Player))));
			ScreenNotInSite("p:stopwatch");
			var word = v.Type == LuaValueType.String ? v.Read<string>() : null;
			switch (word)
			{
				case "start":
					Engine("p:stopwatch", () => Wording().StartStopwatch(lp.Player));
					return new(ctx.Return());
				case "stop":
					// s stays -1 if the engine call does not run, so the script then gets nil.
					var s = -1.0;
					Engine("p:stopwatch", () => s = Wording().StopStopwatch(lp.Player));
					return new(ctx.Return(Seconds(s)));
				case "clear":
					Engine("p:stopwatch", () => Wording().ClearStopwatch(lp.Player));
					return new(ctx.Return());
				default:
					throw new ScriptFail("p:stopwatch(word): word is " +
						"\"start\", \"stop\" or \"clear\"" +
						(word != null ? Words.Suggest(word, StopwatchWords) : "") +
						", and p:stopwatch() reads its seconds; not " + Fields.Show(v), 0);
			}
		});
	}

	// the screen is the world's: a site may not write on it
	private void ScreenNotInSite(string what)
	{
		if (site != null)
			throw new ScriptFail(what + " is not in a site: the screen is the world's, in game.lua; " +
				"a site tells the players inside it with tell(p, ...) or p:tell(...), and marks for them with p:marker(...)", 0);
	}

	// whether the level shows words: a label piece in its map or one of its sites,
	// or a file of its script calling for labels, markers, lines or stopwatches
	private bool UsesWords()
	{
		if (Declared.Map != null && Declared.Map.Pieces.Exists(p => p.Kind == "label")) return true;
		foreach (var decl in Declared.Sites)
			if (decl.Pieces.Exists(p => p.Kind == "label")) return true;
		// The scan of every file is done once and kept; label pieces are checked each time since
		// the declarations may change.
		if (callsWords == null)
		{
			callsWords = false;
			if (Source != null)
				foreach (var file in Source.All)
					if (Regex.IsMatch(SourceMap.WithoutComments(file.Text),
						@"\bhud\s*\.\s*marker\s*\(|:\s*(label|marker|text|stopwatch)\s*\(|\blabel\s*\(\s*[""']"))
					{
						callsWords = true;
						break;
					}
		}
		return callsWords.Value;
	}
}
