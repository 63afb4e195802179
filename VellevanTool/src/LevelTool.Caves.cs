using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using Vellevan.Api;
using Vellevan.Core;
using Vellevan.Drawing;
using Vellevan.Scripting;

/// <summary>
/// Checks a level and pictures it outside the game: its caves, a cut of it
/// below a height, a run of its client script, and the mistakes the game
/// wrote down when it was played.
/// </summary>
public static partial class LevelTool
{
	/// <summary>
	/// Says what kinds of hollow the level's ground has and how hollow it is at
	/// each depth, asking one column every few blocks. With <c>--every n</c>
	/// the columns asked are n apart, and the mouths and the tall hollows on
	/// land are listed as well.
	/// </summary>
	private static int CavesCommand(List<string> args)
	{
		int every = 0;
		int flag = args.IndexOf("--every");
		if (flag >= 0 && flag + 1 < args.Count)
		{
			every = int.Parse(args[flag + 1], CultureInfo.InvariantCulture);
			// The flag and its number are taken out before counting the rest, so the level's name
			// may come before or after them.
			args.RemoveRange(flag, 2);
		}
		if (args.Count > 1) return Usage("vellevan caves [level]");
		string id = Level(args.Count == 1 ? args[0] : null);
		Terrain ground = GroundOf(id, out GameMap map);
		Caves caves = ground.Caves;
		// A ground with no kinds of hollow still has caves when something is under it, so both
		// must be empty to call it solid.
		if (caves == null || caves.Kinds.Count == 0 && !caves.AnyUnderground)
		{
			Console.WriteLine(id + ": its ground has no caves (terrain { caves = { ... } }): it is solid from the floor to the top");
			return 0;
		}
		World world = map.World;
		List<string> kinds = caves.Kinds.ConvertAll(k =>
			Caves.ShapeNames[(int)k.Shape] + (k.Where != null ? " where " + k.Where.Text : ""));
		Console.WriteLine($"{id}: {caves.Kinds.Count} kind{(caves.Kinds.Count == 1 ? "" : "s")} of hollow under a map {world.SizeX} across, {world.SizeY} up and {world.SizeZ} along: {string.Join("; ", kinds)}");
		if (caves.AnyUnderground)
		{
			Console.WriteLine($"  in them: {caves.Faces.Count} rule{(caves.Faces.Count == 1 ? "" : "s")} of floors and ceilings, {caves.Ores.Count} ore{(caves.Ores.Count == 1 ? "" : "s")}, {caves.Fills.Count} liquid{(caves.Fills.Count == 1 ? "" : "s")} below a height, {caves.Plants.Count} plant{(caves.Plants.Count == 1 ? "" : "s")} of the dark");
		}

		int longer = Math.Max(world.SizeX, world.SizeZ);
		// Without --every, about 48 columns are asked along the longer side, never closer than 4
		// apart: a map 1024 along is asked every 21 blocks.
		int spacing = every > 0 ? every : Math.Max(4, longer / 48);
		var tall = new List<(int Tall, int X, int Floor, int Z, int Top)>();
		int land = 0, landMouths = 0;
		int[] depths = { 0, 10, 25, 50, 100, 200, 400, 800, 1600 };
		int[] hollowAt = new int[depths.Length];
		int[] asked = new int[depths.Length];
		var mouths = new List<(int X, int Z)>();
		int columns = 0;
		// Starting at half the spacing puts each asked column in the middle of its square rather
		// than on its edge.
		for (int z = spacing / 2; z < world.SizeZ; z += spacing)
		{
			for (int x = spacing / 2; x < world.SizeX; x += spacing)
			{
				int surface = ground.TopAt(x, z, false).Item1;
				// The surface is in sixteenths of a block: 48 gives 3 - 1 = 2, 49 gives 3, so a
				// top on a whole block counts the block below it.
				int top = surface % 16 > 0 ? surface / 16 : surface / 16 - 1;
				// Columns whose top block is below 1 have no ground to ask and count toward
				// nothing, not even the columns asked.
				if (top < 1) continue;
				columns++;
				bool open = ground.HollowAt(x, top, z, top);
				// Only the first 1000 mouths are kept, but the count printed is of those kept, so
				// past 1000 it stays at 1000.
				if (open && mouths.Count < 1000) mouths.Add((x, z));
				if (top >= 64)
				{
					land++;
					if (open) landMouths++;
				}
				if (every > 0 && top >= 64)
				{
					// The tallest run of hollow blocks in the column, and its floor.
					int run = 0, best = 0, floor = 0;
					// The run's floor is kept where the run first becomes the longest, so of equal
					// runs the lowest one wins.
					for (int y = 2; y <= top; y++)
					{
						if (ground.HollowAt(x, y, z, top))
						{
							run++;
							if (run > best)
							{
								best = run;
								floor = y - run + 1;
							}
						}
						else run = 0;
					}
					if (best >= 6) tall.Add((best, x, floor, z, top));
				}
				for (int band = 0; band < depths.Length; band++)
				{
					int from = depths[band];
					int to = band + 1 < depths.Length ? depths[band + 1] : int.MaxValue;
					// Each band is asked about six times, at least 4 apart, starting 2 into it:
					// the band 100 to 200 is asked at 102, 118, 134 and so on. The last band ends
					// at the floor, and no depth goes below height 1.
					for (int depth = from + 2; depth < to && top - depth >= 1; depth += Math.Max(4, (to - from) / 6))
					{
						asked[band]++;
						if (ground.HollowAt(x, top - depth, z, top)) hollowAt[band]++;
					}
				}
			}
		}
		for (int band = 0; band < depths.Length; band++)
		{
			if (asked[band] == 0) continue;
			// The bar beside each band is 40 marks for a band all hollow: 25% hollow draws 10.
			double share = (double)hollowAt[band] / asked[band];
			string to = band + 1 < depths.Length ? depths[band + 1].ToString(CultureInfo.InvariantCulture) : "the floor";
			Console.WriteLine(FormattableString.Invariant(
				$"  depth {depths[band],4} to {to,-9} {share * 100,5:0.0}% hollow  {new string('#', (int)Math.Round(share * 40))}"));
		}
		Console.WriteLine(mouths.Count != 0
			? $"  caves open to the sky in {mouths.Count} of {columns} columns asked (one every {spacing} blocks), as at "
				+ string.Join(", ", mouths.GetRange(0, Math.Min(5, mouths.Count)).ConvertAll(m => $"{m.X}, {m.Z}"))
			: $"  no cave opens to the sky (of {columns} columns asked, one every {spacing} blocks)");
		if (every > 0)
		{
			Console.WriteLine(FormattableString.Invariant(
				$"  on land (a top of 64 or more): mouths in {landMouths} of {land} columns asked ({landMouths * 100.0 / Math.Max(1, land):0.00}%)"));
			Console.WriteLine("  mouths: " + string.Join("; ",
				mouths.GetRange(0, Math.Min(1000, mouths.Count)).ConvertAll(m => $"{m.X} {m.Z}")));
			// Sorted tallest first so the 400 printed are the tallest ones.
			tall.Sort((a, b) => b.Tall.CompareTo(a.Tall));
			Console.WriteLine($"  columns with a hollow 6 or more tall: {tall.Count}; the tallest (x floor z: tall, under a top of):");
			foreach (var column in tall.GetRange(0, Math.Min(400, tall.Count)))
				Console.WriteLine($"    {column.X} {column.Floor} {column.Z}: {column.Tall} tall, top {column.Top}");
		}
		return 0;
	}

	/// <summary>
	/// Prints the lines the game wrote for the level the last time it was
	/// played on this computer, one line each.
	/// </summary>
	private static int Mistakes(List<string> args)
	{
		if (args.Count > 1) return Usage("vellevan mistakes [level]");
		string id = Level(args.Count == 1 ? args[0] : null);

		// What the game wrote when it played the level. Only once the level
		// has been played on this computer: this reads what the game wrote.
		string log = Path.Combine(home, ".played", id + ".txt");
		if (!File.Exists(log))
		{
			Console.WriteLine(id + " has not been played in the game on this computer since" +
				" its client script was written (or it has none): play it (the game's" +
				" My games, Play), then ask again. The rules' own mistakes: vellevan check");
			return 0;
		}
		// The lines are printed as the game wrote them.
		foreach (string line in File.ReadAllLines(log)) Console.WriteLine(line);
		return 0;
	}

	/// <summary>
	/// Runs the level's <c>client.lua</c>, the file beside <c>game.lua</c> that
	/// every player's own game runs, through the steps given, separated by
	/// <c>;</c>, on the rules the level's <c>game.lua</c> declares, and prints
	/// the run's report.
	/// </summary>
	private static int ClientCommand(List<string> args)
	{
		if (args.Count < 1 || args.Count > 2)
		{
			return Usage("vellevan client \"steps\" [level]" +
				"   steps like \"me floating; press forward; wait 0.5; release forward\": me|other [n]|animal kind [n]" +
				" with what they are (floating, grounded, swimming, sneaking, flying, holding=item, riding=kind," +
				" at=x,y,z, speed=n; not-floating clears one), press|release control [me|other n]," +
				" wait seconds, gone other [n]|animal kind [n]");
		}
		string steps = args[0];
		string id = Level(args.Count == 2 ? args[1] : null);

		// The rules' own script declares the teams the client's run is played
		// with. The rules are only declared: the world is not built here, so a
		// mistake among the rules ends this, by name.
		LevelSource source = LevelSource.Read(LevelDir(id), null);
		if (source.Problem != null) throw new Problem($"{id}: {source.ProblemFile}: {source.Problem}");
		if (source.Client == null)
		{
			Console.WriteLine(id + " has no client script: client.lua beside" +
				" game.lua runs in every player's own game (vellevan guide client-script)");
			return 1;
		}
		string text = source.Client.Text;
		// Only the rules run here: the client script is run on its own below.
		source.Client = null;
		// Filled in only by the thread below; they are read after Join, which makes the thread's
		// writes seen here.
		LuaGame? game = null;
		Definitions? defs = null;
		string? why = null;
		// On a thread of its own with a 16 MB stack.
		var thread = new Thread(() =>
		{
			try
			{
				game = new LuaGame("game", GameFile, source, LevelFolder.Anything(LevelDir(id)));
				var describe = new ModInfo();
				((Mod)game).Describe(describe);
				defs = new Definitions();
				((Mod)game).Define(defs, new Options(describe, null));
			}
			catch (GameScriptException e) { why = e.Message; }
			catch (Exception e) when (e is InvalidOperationException or ArgumentException)
			{
				why = e.Message;
			}
		}, 16 * 1024 * 1024);
		thread.Start();
		thread.Join();
		// When why is null the thread either finished or threw something not caught there, so game
		// and defs are taken as set below.
		if (why != null)
		{
			Console.WriteLine(id + ": the level has a mistake outside client.lua: " + why +
				" (vellevan check)");
			return 1;
		}

		var script = new ClientRun(text, "client.lua", defs!,
			game!.Declared!.Card!.Teams.ConvertAll(t => t.Id));
		string? refused = script.Steps(steps);
		foreach (string line in script.Report()) Console.WriteLine(line);
		// Steps that were not understood end with 2, apart from the 1 of a failed run, and the
		// report is still printed first.
		if (refused != null) { Console.WriteLine("not understood: " + refused); return 2; }
		// A mistake in the script, or a run that stopped with a reason, is a failure.
		if (script.Script.Mistakes.Count != 0 || (script.Script.Stopped && script.Script.Why != null)) return 1;
		return 0;
	}

	/// <summary>
	/// Draws the level cut at <paramref name="height"/>, from above: north up,
	/// at most <see cref="RegionsSurvey"/> squares a side. Pale where the ground
	/// stays below the height; a hollow's shade the darker the deeper its floor;
	/// liquids and a cave's own blocks or ore in their tint; grey rock
	/// elsewhere; the starts as red dots. Written to
	/// <c>view-below-&lt;height&gt;.png</c> in the level's looks folder.
	/// </summary>
	private static int BelowView(string named, int height)
	{
		string id = Level(named);
		Terrain t = GroundOf(id, out GameMap map);
		World world = map.World;
		if (height < 1 || height >= world.SizeY) throw new Problem(
			$"{id}: --below {height} is not a height of the map, which is {world.SizeY} up: give 1 to {world.SizeY - 1}");

		int longer = Math.Max(world.SizeX, world.SizeZ),
			step = Math.Min(RegionsSurvey, longer);
		// The scale is the blocks each square covers: a map 1000 along with at most 256 squares
		// gives 4, and 250 squares.
		int scale = Math.Max(1, (int)Math.Ceiling(longer / (double)step));
		// Rounded up so the last squares still cover the map's far edge.
		int pw = (world.SizeX + scale - 1) / scale;
		int ph = (world.SizeZ + scale - 1) / scale;
		var picture = new Picture(pw, ph);
		Definitions defs = world.Defs;
		int hollow = 0, coloured = 0, spread = 0, solid = 0, all = 0;
		Stopwatch time = Stopwatch.StartNew();

		var scratch = new World(world.SizeX, world.SizeY, world.SizeZ, defs);
		var made = new Dictionary<(int, int), GroundColumns>();
		// Ground is built a 16 by 16 chunk at a time into a world used only here, and kept, so
		// each chunk is built once however many squares fall in it.
		GroundColumns Column(int x, int z)
		{
			var key = (x >> 4, z >> 4);
			if (!made.TryGetValue(key, out GroundColumns? have))
				made[key] = have = t.Columns(scratch, key.Item1 << 4, key.Item2 << 4);
			return have;
		}
		void Paint(int col, int row, int r, int g, int b)
		{
			int at = (row * pw + col) * 4;
			picture.Rgba[at] = (byte)Math.Max(0, Math.Min(255, r));
			picture.Rgba[at + 1] = (byte)Math.Max(0, Math.Min(255, g));
			picture.Rgba[at + 2] = (byte)Math.Max(0, Math.Min(255, b));
			picture.Rgba[at + 3] = 255;
		}
		// Shares are of all squares drawn, at least 1 to keep an empty picture from dividing by
		// zero.
		double Share(int n) => 100.0 * n / Math.Max(1, all);
		ushort form = 0;
		for (int row = 0; row < ph; row++)
		{
			for (int col = 0; col < pw; col++)
			{
				int bx = Math.Min(world.SizeX - 1, col * scale + scale / 2),
					bz = Math.Min(world.SizeZ - 1, (ph - 1 - row) * scale + scale / 2);
				GroundColumns ground = Column(bx, bz);
				// The cell is the column's place in its chunk, x in the low four bits and z in the
				// high ones.
				int x = bx & 15, z = bz & 15, cell = x | z << 4;
				short top = ground.Top[cell];
				all++;
				if (top < height)
				{
					// The ground's top stays below the height: open air, pale.
					solid++;
					Paint(col, row, 232, 236, 240);
					continue;
				}
				ushort placed = ground.FormAt(x, height, z);
				BlockDef? block = placed == 0 ? null : defs.Blocks[scratch.Form(placed).Kind];
				if (block?.Shape == BlockShape.Liquid)
				{ spread++; Paint(col, row, block.Tint >> 16 & 255, block.Tint >> 8 & 255, block.Tint & 255); continue; }
				// A plant-shaped block counts as hollow as well as empty air, but only empty air is shaded
				// by its depth.
				if (placed == 0 || block?.Shape == BlockShape.Plant)
				{
					hollow++;
					int depth = 0;
					while (depth < 64 && height - depth - 1 >= 1 && ground.Hollow(cell, height - depth - 1)) depth++;
					int r = 215 - depth * 2;
					// A cave's own block in the hollow shows green.
					if (block is not null) Paint(col, row, 120, 200, 120);
					else Paint(col, row, r - 10, r, r + 15);
					continue;
				}
				// A speck of ore or a cave's own block at the height shows in its tint.
				if (ground.SpeckAt(cell, height, ref form))
				{
					coloured++;
					Paint(col, row, block!.Tint >> 16 & 255, block.Tint >> 8 & 255, block.Tint & 255);
					continue;
				}
				Paint(col, row, 70, 70, 76);
			}
		}
		foreach (Spawn start in map.Spawns)
		{
			// Starts are in the game's fixed-point numbers; each is drawn as a dot of radius about
			// 2 squares, cut at the picture's edges.
			int sx = (int)(Fix.ToFloat(start.X) / scale);
			int sy = ph - 1 - (int)(Fix.ToFloat(start.Z) / scale);
			for (int dy = -2; dy <= 2; dy++) for (int dx = -2; dx <= 2; dx++)
			{
				int px = sx + dx, py = sy + dy;
				if (px >= 0 && py >= 0 && px < pw && py < ph && dx * dx + dy * dy <= 5)
					Paint(px, py, 230, 40, 40);
			}
		}
		string folder = LookDir(id);
		Directory.CreateDirectory(folder);
		string where = Path.Combine(folder, $"view-below-{height}.png");
		File.WriteAllBytes(where, Png.Encode(picture, null));
		Console.WriteLine(
			FormattableString.Invariant($"the level cut at height {height}, from above (north up, {pw} x {ph}, a square every {scale} block{(scale == 1 ? "" : "s")}): {Share(hollow):0.0}% hollow ")
			+ FormattableString.Invariant($"(pale; the darker, the deeper its floor), {Share(spread):0.0}% liquid, {Share(coloured):0.0}% a cave's own blocks or ore, {Share(solid):0.0}% over the ground; ")
			+ "the rest rock (grey)" + (map.Spawns.Count > 0 ? "; red dots are the starts" : ""));
		Console.WriteLine(FormattableString.Invariant($"  {where} ({time.Elapsed.TotalSeconds:0.0} s)"));
		return 0;
	}

	/// <summary>A mistake that ends the command, with the exit code it ends with.</summary>
	private sealed class Problem : Exception
	{
		public readonly int Code;

		/// <summary>
		/// Unless given, a problem ends the command with 1.
		/// </summary>
		public Problem(string message, int code = 1) : base(message)
		{
			Code = code;
		}
	}

	private sealed class Change
	{
		public int Number;
		public long Time;
		public string Title;
	}

	private sealed class GuideSubject
	{
		public string Name;
		public string Title;
		public string Covers;

		public string File => Path.Combine(GuideDir, Name + ".md");
	}

	private sealed class Shot
	{
		public string Kind;
		public string File;
		public string What;
		public readonly List<string> Fields = new List<string>();

		public Shot(string kind, string file, string what)
		{
			Kind = kind;
			File = file;
			What = what;
		}

		public Shot With(string field)
		{
			Fields.Add(field);
			return this;
		}

		/// <summary>
		/// Fields are joined by tabs after the kind and file; the What is not written in the line.
		/// </summary>
		public string Line =>
			Kind + "\t" + File + (Fields.Count > 0 ? "\t" + string.Join("\t", Fields) : "");
	}

	private struct BlockPlace
	{
		public double X;
		public double Y;
		public double Z;

		public BlockPlace(double x, double y, double z)
		{
			X = x;
			Y = y;
			Z = z;
		}

		public static BlockPlace operator +(BlockPlace a, BlockPlace b) => new BlockPlace(a.X + b.X, a.Y + b.Y, a.Z + b.Z);

		public static BlockPlace operator -(BlockPlace a, BlockPlace b) => new BlockPlace(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

		public static BlockPlace operator *(BlockPlace a, double k) => new BlockPlace(a.X * k, a.Y * k, a.Z * k);

		public double Dot(BlockPlace b) => X * b.X + Y * b.Y + Z * b.Z;

		public BlockPlace Cross(BlockPlace b) =>
			new BlockPlace(Y * b.Z - Z * b.Y, Z * b.X - X * b.Z, X * b.Y - Y * b.X);

		public double Length => Math.Sqrt(Dot(this));

		/// <summary>The same direction, one long; straight along z when too short to have one.</summary>
		public BlockPlace Unit => Length > 1e-09 ? this * (1.0 / Length) : new BlockPlace(0, 0, 1);

		public override string ToString() => $"{Num(X)},{Num(Y)},{Num(Z)}";
	}

	private sealed class Looked
	{
		public string Id;
		public Definitions Defs;
		public GameMap Map;
		public bool Any;
		public int X0;
		public int Y0;
		public int Z0;
		public int X1;
		public int Y1;
		public int Z1;
		public bool Whole;
	}

	private sealed class SignIn
	{
		public long ExpiresAt;
		public string Backend = "";
		public string AccountId = "";
		public string Nickname = "";
		public string Token = "";
	}
}
