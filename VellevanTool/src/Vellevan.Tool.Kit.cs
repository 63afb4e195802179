using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Vellevan.Core;
using Vellevan.Scripting;
using Vellevan.Drawing;
using Vellevan.Server;

/// <summary>A level tool's picture commands: kit, and the kit's pictures dealt out to every level.</summary>
public static partial class LevelTool
{
	private static int Kit(List<string> args)
	{
		var dir = KitDir;
		if (args.Count == 0)
		{
			var all = KitNames();
			if (all.Count == 0) { Console.WriteLine("The kit is empty (" + dir + "). Press My games in the game once: it puts the kit there."); return 0; }
			var forBlocks = new List<string>();
			var forPlant = new List<string>(); var forItems = new List<string>(); var forAnimals = new List<string>();
			foreach (var name in all)
			{
				// Skins are sorted before the picture's size is read.
				var shown = name + (File.Exists(Path.Combine(dir, name + ".lua")) ? "*" : "");
				if (Skin.IsSkin(name)) { forAnimals.Add(shown); continue; }
				Size(Path.Combine(dir, name + ".png"), out bool small);
				var lua = Path.Combine(dir, name + ".lua");
				var head = File.Exists(lua) ? File.ReadLines(lua).FirstOrDefault() ?? "" : "";
				// Only the script's first line is read, so a shape set further down is not seen.
				// Plant and glass take precedence over the small-picture test.
				var list = head.Contains("shape = \"plant\"") || head.Contains("shape = \"glass\"") ? forPlant : small ? forItems : forBlocks;
				list.Add(shown);
			}
			Console.WriteLine("The kit's ready-made pictures (" + dir + "):");
			Console.WriteLine("  for blocks: " + string.Join(", ", forBlocks));
			Console.WriteLine("  for plants and glass (shape = \"plant\", shape = \"glass\"): " + string.Join(", ", forPlant));
			Console.WriteLine("  for items and things to collect: " + string.Join(", ", forItems));
			Console.WriteLine("  for animals and characters (skins): " + string.Join(", ", forAnimals));
			KitAnimalsListed();
			KitGripsListed();
			Console.WriteLine("Copy some into a level: vellevan kit add stone planks sword");
			Console.WriteLine("A * marks a picture drawn by a script (name.lua, copied with it): change the script and draw it again to make your own.");
			return 0;
		}
		if (args[0] == "fill")
		{
			int folder = args.IndexOf("--folder");
			if (folder >= 0)
			{
				// A level that is not installed: fill up the kit's own source.
				int kit = args.IndexOf("--kit");
				// Both --folder and --kit need a value after them, or the usage is shown.
				if (folder + 1 >= args.Count || kit < 0 || kit + 1 >= args.Count)
					return Usage("vellevan kit fill --folder <a level's folder> --kit <a kit's textures folder>");
				var levelFolder = Path.GetFullPath(args[folder + 1]);
				return Fill(levelFolder, Path.GetFileName(levelFolder), Path.GetFullPath(args[kit + 1]));
			}
			if (args.Count > 2) return Usage("vellevan kit fill [level]");
			var id = Level(args.Count == 2 ? args[1] : null);
			return Fill(LevelDir(id), id, KitDir);
		}
		if (args[0] == "add")
		{
			string onto = null;
			var names = new List<string>();
			for (int n = 1; n < args.Count; n++)
			{
				// A trailing --to with nothing after it is taken as a picture name.
				if (args[n] == "--to" && n + 1 < args.Count) onto = args[++n];
				else names.Add(args[n]);
			}
			if (names.Count == 0) return Usage("name the pictures: vellevan kit add stone planks sword [--to level]");
			// The level is checked before the kit's names: naming a level that is not there is better said than a long list of pictures.
			var id = Level(onto);
			if (names[0] == "grip") return AddGrips(id, names.GetRange(1, names.Count - 1));
			var have = KitNames();
			var animals = KitPieceNames(KitAnimalsDir);
			// Every name is checked before anything is copied, so one unknown name leaves the
			// level untouched.
			foreach (var name in names)
				if (!have.Contains(name) && !animals.Contains(name))
					throw new Problem($"the kit has no picture or animal '{name}'{Suggest(name, have.Concat(animals).ToList())}. vellevan kit lists what it has.");
			int copied = 0;
			foreach (var name in names)
				if (animals.Contains(name)) AddPiece(id, name);
				else copied += CopyFromKit(dir, name, TexturesDir(id), replace: true) ? 1 : 0;
			// Only pictures are counted. Animals go through AddPiece, and the line is skipped when
			// every name was an animal.
			if (names.Exists(name => !animals.Contains(name))) Console.WriteLine($"{id}: {copied} {(copied == 1 ? "picture" : "pictures")} copied from the kit into {TexturesDir(id)}");
			return 0;
		}
		return Usage("vellevan kit, vellevan kit add name ..., or vellevan kit fill");
	}

	// The kit name nearest a typed one, for a "no such picture" that names the picture a level is missing.
	// "sand" finds sand_block, so a word that starts like a kit name is one too.
	// Otherwise the nearest by cost of change: a letter changed costs one, added or taken away one.
	private static string Suggest(string word, List<string> names)
	{
		// A prefix match in either direction wins before any distance is counted. It is
		// case-sensitive and takes the first such name in list order, while the distance below
		// ignores case.
		var found = names.Find(n => n.StartsWith(word, StringComparison.Ordinal) || word.StartsWith(n, StringComparison.Ordinal));
		if (found == null)
		{
			int best = int.MaxValue;
			foreach (var n in names) { int c = Slips(word.ToLowerInvariant(), n.ToLowerInvariant()); if (c < best) { best = c; found = n; } }
			// A name with nothing in common is not a guess.
			if (best > Math.Max(1, word.Length / 3)) found = null;
		}
		return found == null ? "" : " (did you mean " + found + "?)";
	}

	// The fewest changes between two words, counting adjacent letters that swapped round as one: a typist's slip.
	private static int Slips(string a, string b)
	{
		var cost = new int[a.Length + 1, b.Length + 1];
		for (int i = 0; i <= a.Length; i++) cost[i, 0] = i;
		for (int j = 0; j <= b.Length; j++) cost[0, j] = j;
		for (int i = 1; i <= a.Length; i++)
			for (int j = 1; j <= b.Length; j++)
			{
				cost[i, j] = Math.Min(Math.Min(cost[i - 1, j] + 1, cost[i, j - 1] + 1), cost[i - 1, j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
				// A swap of two adjacent letters costs one, not two. For example, "form" and
				// "from" are 1 apart.
				if (i > 1 && j > 1 && a[i - 1] == b[j - 2] && a[i - 2] == b[j - 1])
					cost[i, j] = Math.Min(cost[i, j], cost[i - 2, j - 2] + 1);
			}
		return cost[a.Length, b.Length];
	}

	/// <summary>Copies a kit picture's PNG and its script, if it has one, into a textures folder. True if it copied.</summary>
	private static bool CopyFromKit(string kit, string name, string textures, bool replace)
	{
		Directory.CreateDirectory(textures);
		var to = Path.Combine(textures, name + ".png");
		// With replace false an existing picture is left alone, and its script and relief are not
		// touched either.
		if (File.Exists(to) && !replace) return false;
		var script = Path.Combine(kit, name + ".lua");
		if (File.Exists(script)) File.Copy(script, Path.Combine(textures, name + ".lua"), true);
		File.Copy(Path.Combine(kit, name + ".png"), to, true);
		// The kit's relief goes beside the copy, so the copy has its depth.
		var relief = Path.Combine(kit, Vellevan.Core.Pictures.Relief(name) + ".png");
		var reliefTo = Path.Combine(textures, Vellevan.Core.Pictures.Relief(name) + ".png");
		// A relief left from an earlier picture is removed when the kit has none, so the copy
		// never carries someone else's depth.
		if (File.Exists(relief)) File.Copy(relief, reliefTo, true);
		else if (File.Exists(reliefTo)) File.Delete(reliefTo); // the kit's does not shine
		return true;
	}

	/// <summary>Whether a level's picture is still the kit's own one, taken by the fill: picture and script beside it.</summary>
	private static bool KitsOwn(string kit, string name, string textures)
	{
		var have = Path.Combine(textures, name + ".png");
		var from = Path.Combine(kit, name + ".png");
		if (!File.Exists(have) || !File.Exists(from)) return false;
		return (File.ReadAllBytes(have).AsSpan().SequenceEqual(File.ReadAllBytes(from)) || Behind(kit, name, textures));
	}

	// Draws each picture a level names but does not have, from the kit: pictures it uses, its blocks' look = and snow =, and the shapes it draws with the pictures' names.
	private static int Fill(string levelDir, string shown, string kit)
	{
		// The animals folder is taken to sit beside the kit folder, as a sibling of it.
		FillPieces(levelDir, shown, Path.Combine(Path.GetDirectoryName(Path.GetFullPath(kit)) ?? kit, "animals"));
		var named = NamedPictures(levelDir, shown, out var defs);
		// A look the script draws is one to draw by the script: copying the kit's same-named one would not be, and would not be what the level asked for.
		var scripted = new HashSet<string>(defs.Where(b => b.Look.Length > 0).Select(b => b.Look));
		var textures = new LevelFolder(levelDir);
		var have = new List<string>();
		if (Directory.Exists(kit)) foreach (var file in Directory.GetFiles(kit, "*.png")) have.Add(Path.GetFileNameWithoutExtension(file));
		var copied = new List<string>();
		var refreshed = new List<string>();
		var missing = new List<string>();
		foreach (var name in named)
		{
			var isSite = Pictures.SiteOf(name, out var site, out var own);
			var drew = isSite ? own : name;
			var pre = isSite ? site + "." : "";
			var folder = Path.GetDirectoryName(Path.Combine(levelDir, Pictures.PathOf(name, false)));
			var wanted = new List<string>();
			bool scripts = textures.Has(name);
			if (have.Contains(drew)) wanted.Add(drew);
			// The kit's _top, _side and _bottom parts are wanted only when the kit has no whole
			// picture by that name, or when the script's look is replaced. Replacing needs a kit
			// picture, a look the game script draws, and a level picture that is either unscripted
			// or still the kit's own.
			bool replaceIt = have.Contains(drew) && scripted.Contains(name) && (!scripts || KitsOwn(kit, drew, folder));
			if (!have.Contains(drew) || replaceIt)
				foreach (var part in new[] { drew + "_top", drew + "_side", drew + "_bottom" })
					if (have.Contains(part)) wanted.Add(part);
			// A name is reported missing only when the level has no script for it and the kit
			// offers neither the whole picture nor any part.
			if (!scripts && wanted.Count == 0) { missing.Add(name); continue; }
			foreach (var part in wanted)
				if (File.Exists(Path.Combine(folder, part + ".png")))
				{
					// A picture the level already has is overwritten only when Behind finds it
					// still the kit's own, so a level's own drawing is never replaced. The site
					// prefix in the key keeps one site's copy from hiding another's.
					if (!refreshed.Contains(pre + part) && Behind(kit, part, folder) && CopyFromKit(kit, part, folder, replace: true)) refreshed.Add(pre + part);
				}
				else if (!scripts || (replaceIt && part != drew))
				{
					// replace: false means a copy here never overwrites an existing file. In a
					// scripted folder only the parts of a replaced look are copied, never the
					// whole picture the script draws.
					if (!copied.Contains(pre + part) && CopyFromKit(kit, part, folder, replace: false)) copied.Add(pre + part);
				}
		}
		Console.WriteLine($"{shown}: {copied.Count} {(copied.Count == 1 ? "picture" : "pictures")} copied from the kit{(copied.Count > 0 ? ": " + string.Join(", ", copied) : "")}");
		if (refreshed.Count > 0) Console.WriteLine($"{shown}: {refreshed.Count} {(refreshed.Count == 1 ? "picture" : "pictures")} of the kit's brought up to the kit's own, with {(refreshed.Count == 1 ? "its" : "their")} depth and shine: {string.Join(", ", refreshed)}");
		// Missing pictures make the fill return 1 even after copies were made, so a caller can
		// tell the level is still incomplete.
		if (missing.Count > 0) { Console.WriteLine("Not in the kit, to be drawn (./vellevan guide pictures): " + string.Join(", ", missing)); return 1; }
		return 0;
	}

	/// <summary>True when a textures folder's picture is still the kit's own one, under a script since placed beside it.</summary>
	private static bool Behind(string kit, string name, string textures)
	{
		static bool SameFile(string have, string from) => File.Exists(have) == File.Exists(from) && (!File.Exists(have) || File.ReadAllBytes(have).AsSpan().SequenceEqual(File.ReadAllBytes(from)));
		var have = Path.Combine(textures, name + ".png");
		var from = Path.Combine(kit, name + ".png");
		var ownScript = Path.Combine(textures, name + ".lua");
		var kitScript = Path.Combine(kit, name + ".lua");
		if (!File.Exists(have) || !File.Exists(from)) return false;
		// The same picture and the same depth-and-shine alongside is the kit's own, with or without a script:
		// a script put down beside one that still has the kit's own does not change anything until the copy is brought up to the kit's again.
		var picture = File.ReadAllBytes(have);
		var hadRelief = Vellevan.Core.Pictures.Relief(name) + ".png";
		// An identical picture and relief, with no kit script or the same script, leave nothing to
		// refresh, so this returns false.
		if (picture.AsSpan().SequenceEqual(File.ReadAllBytes(from)) && SameFile(Path.Combine(textures, hadRelief), Path.Combine(kit, hadRelief)))
		{
			if (!File.Exists(kitScript) || SameFile(ownScript, kitScript)) return false;
		}
		// A picture a script drew keeps the script's fingerprint.
		string drew = Vellevan.Drawing.Png.DrawnFrom(picture);
		// A fingerprint the kit once shipped for this name marks the picture as the kit's. It
		// stays the kit's only if no script lies beside it or that script's own print matches.
		if (drew != null && KitPreviousTextures.TryGetValue(name, out var was) && Array.IndexOf(was, drew) >= 0)
			return !File.Exists(ownScript) || ScriptPrint(File.ReadAllText(ownScript)) == drew;
		// A different script beside the picture owns it, so its pixels are not compared.
		if (File.Exists(ownScript) && !SameFile(ownScript, kitScript)) return false; // a different script beside it: the picture is that script's
		try
		{
			// Pixels the kit once shipped, or the same pixels as the kit's now: still the kit's own.
			var drawn = Png.Decode(picture);
			var from2 = Png.Decode(File.ReadAllBytes(from));
			// Old shipped pixels count only when no script lies beside the picture.
			if (!File.Exists(ownScript) && KitPixelsWas.TryGetValue(name, out var newWas) && Array.IndexOf(newWas, Fingerprint(drawn.Rgba)) >= 0) return true;
			// Pixels are compared only when the sizes match, so a resized picture is never the
			// kit's own.
			return drawn.Width == from2.Width && drawn.Height == from2.Height && drawn.Rgba.AsSpan().SequenceEqual(from2.Rgba);
		}
		catch (FormatException) { return false; }
	}

	/// <summary>A level's bodies, as the game declared them: an empty list and no problem when the game has none of its own.</summary>
	private static LevelBodies LevelBodiesOf(string levelDir)
	{
		var declared = new LevelBodies();
		var game = Path.Combine(levelDir, GameFile);
		if (!File.Exists(game)) return declared;
		var script = File.ReadAllText(game);
		// The game script runs on its own thread with a 16 MB stack. Join makes the call
		// synchronous, and the results written on that thread are read only after it ends.
		var tell = new Thread(() =>
		{
			try { foreach (var body in new LuaGame("game", GameFile, script, LevelFolder.Anything(levelDir)).Declared.Bodies) declared.Figures.Add(body.Figure); }
			catch (GameScriptException e) { declared.Problem = e.Error.ToString(); }
		}, maxStackSize: 16 * 1024 * 1024);
		tell.Start();
		tell.Join();
		return declared;
	}

	// Renders one script on its own thread and writes the PNG; false if the script fails.
	// The PNG carries the script's fingerprint.
	// A script may draw a relief beside its picture too.
	// With lookDir, the heights are also written there as a grey picture, black lowest: so a script that shapes a bump from its heights can be looked at.
	static bool DrawOne(string scriptPath, string shownName, string outPath, Func<string, Picture> pictures, string lookDir = null, string levelDir = null)
	{
		var job = new DrawJob
		{
			shownName = shownName,
			pictures = pictures,
			text = File.ReadAllText(scriptPath),
			picture = null,
			relief = null,
			heights = null,
			error = null,
		};
		// A script that draws a body gets the level's own bodies too.
		job.bodies = levelDir != null && job.text.Contains("body(") ? LevelBodiesOf(levelDir) : null;
		// A 16 MB stack, as for the game script, and Join makes the drawing synchronous.
		var runner = new Thread(job.Run, maxStackSize: 16 * 1024 * 1024);
		runner.Start();
		runner.Join();
		// A failing script returns before anything is written, so the previous PNG and relief stay
		// as they were.
		if ((object)job.error != null)
		{
			Console.WriteLine("  " + job.error);
			return false;
		}
		// The same fingerprint goes into the picture and its relief, which lets Behind and the
		// relief cleanup recognise script-drawn files.
		byte[] bytes = Png.Encode(job.picture, ScriptPrint(job.text));
		File.WriteAllBytes(outPath, bytes);
		// Sizes under 1 KB are shown as 1 KB.
		Console.WriteLine($"  drew {outPath} ({job.picture.Width} x {job.picture.Height}, {Math.Max(1, bytes.Length / 1024)} KB)");
		// The relief goes beside the picture; one a script drew earlier is taken away when the script draws none now.
		var named = Path.GetFileNameWithoutExtension(outPath);
		var reliefPath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(outPath)), Vellevan.Core.Pictures.Relief(named) + ".png");
		if (job.relief != null)
		{
			var reliefBytes = Png.Encode(job.relief, ScriptPrint(job.text));
			File.WriteAllBytes(reliefPath, reliefBytes);
			Console.WriteLine($"  drew its relief {reliefPath} ({job.relief.Width} x {job.relief.Height}, {Math.Max(1, reliefBytes.Length / 1024)} KB)");
			// The heights as a grey picture, black lowest and white highest.
			if (lookDir != null)
			{
				Directory.CreateDirectory(lookDir);
				var path = Path.Combine(lookDir, Vellevan.Core.Pictures.Relief(named) + ".png");
				File.WriteAllBytes(path, Png.Encode(job.heights, null));
				Console.WriteLine("  its heights to look at, black lowest and white highest: " + path);
			}
		}
		else
		{
			// Only a relief carrying a script's fingerprint is removed. One made by hand stays.
			if (File.Exists(reliefPath) && Png.DrawnFrom(File.ReadAllBytes(reliefPath)) != null)
			{
				File.Delete(reliefPath);
				Console.WriteLine("  took away " + reliefPath + ": the script draws no relief now");
			}
			if (lookDir != null) Console.WriteLine("  " + named + ".lua draws no relief, so there are no heights to look at (./vellevan guide pictures, \"Depth and shine\")");
		}
		return true;
	}

	private static int Draw(List<string> args)
	{
		// 'glory_arch.windows' → 'windows', any other name unchanged: the name of the script's own file.
		static string Own(string name) => Vellevan.Core.Pictures.SiteOf(name, out var site, out var own) ? own : name;

		if (args.Count == 1 && args[0] == "--names")
		{
			// For the editor's autocomplete: every global a drawing script can use, sorted.
			Console.WriteLine(string.Join(" ", DrawScript.Names));
			Console.WriteLine(string.Join(" ", DrawScript.FieldMethods));
			return 0;
		}
		// A script named with its own file, drawn to a picture wherever: the editor's Preview does this.
		// A script in a level's textures folder sees that level's bodies.
		int file = args.IndexOf("--file");
		if (file >= 0)
		{
			int outAt = args.IndexOf("--out");
			if (file + 1 >= args.Count || outAt < 0 || outAt + 1 >= args.Count) return Usage("vellevan draw --file script.lua --out picture.png");
			var dir = Path.GetDirectoryName(Path.GetFullPath(args[file + 1]));
			// A script counts as part of a level only when its folder is named textures and the
			// folder above it holds the game file.
			var level = Path.GetFileName(dir) == "textures" && File.Exists(Path.Combine(Path.GetDirectoryName(dir) ?? "", GameFile)) ? Path.GetDirectoryName(dir) : null;
			if (!DrawOne(args[file + 1], Path.GetFileName(args[file + 1]), args[outAt + 1], name => Stamped(dir, name), levelDir: level)) return 1;
			return 0;
		}
		// --relief is removed before the count check, so it may come anywhere among the arguments.
		bool withRelief = args.Remove("--relief");
		if (args.Count < 1 || args.Count > 2) return Usage("vellevan draw <picture> [level] [--relief]     (or: vellevan draw all)");
		string id = Level(args.Count == 2 ? args[1] : null), folder = TexturesDir(id);
		var target = new DrawTarget { id = id, folder = folder };
		var names = new List<string>();
		if (args[0] == "all")
		{
			if (Directory.Exists(folder)) foreach (var script in Directory.GetFiles(folder, "*.lua")) { var n = Path.GetFileNameWithoutExtension(script); if (Pictures.IsName(n)) names.Add(n); }
			foreach (var site in SiteFolders(LevelDir(id)))
			{
				var siteFolder = Path.Combine(LevelDir(id), "sites", site, "textures");
				if (!Directory.Exists(siteFolder)) continue;
				foreach (var script in Directory.GetFiles(siteFolder, "*.lua")) { var n = Path.GetFileNameWithoutExtension(script); if (Pictures.IsName(n)) names.Add(site + "." + n); }
			}
			names.Sort(StringComparer.Ordinal);
			if (names.Count == 0) { Console.WriteLine($"{id}: there are no drawing scripts in {folder}"); return 0; }
		}
		else
		{
			if (!Pictures.IsAnyName(args[0])) return Usage("'" + args[0] + "' cannot be a picture's name: small letters, digits and _, starting with a letter, like mossy_stone (a site's own: dragon_cave.altar)");
			if (!File.Exists(Path.Combine(target.TextureFolderFor(args[0]), Own(args[0]) + ".lua"))) throw new Problem("there is no drawing script " + Path.Combine(target.TextureFolderFor(args[0]), Own(args[0]) + ".lua") + ". Write it first (./vellevan guide pictures says how), then draw it.");
			names.Add(args[0]);
		}
		// Every script is drawn, whatever one cannot: each one said on its own.
		bool all = true;
		Console.WriteLine(id + ":");
		foreach (var name in names)
		{
			var loader = new FallbackPictureLoader { Locator = target };
			loader.from = loader.Locator.TextureFolderFor(name);
			var from = loader.from;
			var drew = Own(name);
			var file2 = Pictures.SiteOf(name, out var site, out var writing)
				? $"sites/{site}/textures/{drew}.lua"
				: "textures/" + drew + ".lua";
			// &= keeps drawing after a failure, and any one failure makes the result 1.
			all &= DrawOne(Path.Combine(from, drew + ".lua"), file2, Path.Combine(from, drew + ".png"), loader.LoadWithFallback, lookDir: withRelief ? LookDir(id) : null, levelDir: LevelDir(id));
		}
		if (all) Console.WriteLine("Look at each picture before you use it: open the PNG file as an image.");
		return all ? 0 : 1;
	}

	/// <summary>'bodies' and 'bodies sheep --lua': every body the game has and what each is made of, or one of them written in full.</summary>
	private static int Bodies(List<string> args)
	{
		bool asLua = args.Remove("--lua");
		string onto = null;
		int inAt = args.IndexOf("--in");
		if (inAt >= 0)
		{
			if (inAt + 1 >= args.Count) return Usage("vellevan bodies [name] [--lua] [--in level]");
			onto = args[inAt + 1];
			args.RemoveRange(inAt, 2);
		}
		if (args.Count > 1) return Usage("vellevan bodies [name] [--lua] [--in level]");
		// With no level named, having none chosen only means no level's own bodies.
		string id = null;
		try { id = Level(onto); }
		catch (Problem) when (onto == null) { }
		var own = id != null ? LevelBodiesOf(LevelDir(id)) : new LevelBodies();
		if (args.Count == 0)
		{
			Console.WriteLine("The game's bodies (an animal of one says body = \"sheep\"; vellevan bodies sheep tells one in full; each but the person is written in its piece of the kit, vellevan kit add sheep):");
			foreach (var name in KitBodies.Names) Console.WriteLine("  " + Summary(KitPieces.Body(name)));
			foreach (var name in Figures.Names) Console.WriteLine("  " + Summary(Figures.Make(name)));
			if (id == null) Console.WriteLine("No level is chosen, so no level's own bodies are listed (vellevan use <level>).");
			else if (own.Problem != null) Console.WriteLine($"{id}'s own bodies cannot be read: its {GameFile} has a mistake:\n  {own.Problem}");
			else if (own.Figures.Count == 0) Console.WriteLine(id + " writes no bodies of its own (bodies { ... } in its game.lua or its pieces; ./vellevan guide pictures, \"A body of your own\").");
			else
			{
				Console.WriteLine(id + "'s own bodies (bodies { ... } in its game.lua or its pieces, its copies of the kit's animals too):");
				foreach (var figure in own.Figures) Console.WriteLine("  " + Summary(figure));
			}
			Console.WriteLine("To write a body of your own, start from one of these: vellevan bodies sheep --lua");
			// A game file with a mistake makes the listing return 1, though everything else is
			// still printed.
			return own.Problem == null ? 0 : 1;
		}
		var wanted = args[0];
		// The level's own body comes first, so it hides a game body of the same name.
		var body = own.Figures.Find(f => f.Name == wanted) ?? KitPieces.Body(wanted) ?? Figures.Make(wanted);
		var games = new List<string>(KitBodies.Names);
		games.AddRange(Figures.Names);
		if (body == null)
		{
			var known = new List<string>(games);
			known.AddRange(own.Figures.ConvertAll(f => f.Name));
			throw new Problem($"there is no body '{wanted}'{Suggest(wanted, known)}: the game's are {string.Join(", ", games)}"
				+ (own.Figures.Count > 0 ? ", and " + id + "'s own are " + string.Join(", ", own.Figures.ConvertAll(f => f.Name)) : "")
				+ (own.Problem != null ? $" ({id}'s own cannot be read: its {GameFile} has a mistake: {own.Problem})" : ""));
		}
		// A body the level writes, or one the game does not have by that name, is the level's own.
		bool levels = own.Figures.Exists(f => f.Name == wanted) || !games.Contains(wanted);
		if (asLua) Console.Write(AsLua(body, levels));
		else Console.Write(InFull(body, levels ? id + "'s own" : "one of the game's"));
		return 0;
	}

	private static string Show(double d) => d.ToString("0.###", CultureInfo.InvariantCulture);

	// One line for a body: its blocks, or its box, skin and parts, and the seats it has.
	private static string Summary(Figure f)
	{
		var seats = f.Seats.Count == 0 ? "" : "; seats " + string.Join(", ", f.Seats.ConvertAll(x => x.Name + (x.Driver ? " (steers)" : "")));
		if (f.Blocks != null)
			return $"{f.Name}: built of the structure {f.Blocks.Structure}, {f.Blocks.SizeX} by {f.Blocks.SizeY} by {f.Blocks.SizeZ} blocks, drawn as its blocks" + seats;
		var parts = new List<string>();
		for (int n = 0; n < f.Parts.Count; n++)
		{
			var part = f.Parts[n];
			if (part.Twin) continue;
			// A twin directly follows its part, so the pair is listed once under the first part's
			// name.
			bool pair = n + 1 < f.Parts.Count && f.Parts[n + 1].Twin;
			parts.Add(part.Name + (pair ? " (a pair)" : ""));
		}
		// The box width is twice the half-width. A HalfWidth of 0.3 shows as 0.6 wide.
		return $"{f.Name}: box {Show(Fix.ToFloat(f.HalfWidth) * 2f)} wide and {Show(Fix.ToFloat(f.Height))} tall, skin {f.Side} squares; parts {string.Join(", ", parts)}{seats}";
	}
}
