using System.Text.RegularExpressions;
using Lua;
using Vellevan.Api;
using Vellevan.Core;

namespace Vellevan.Scripting;

public sealed partial class LuaGame : Mod, Vellevan.Api.ISiteMaker, ISiteRules
{
	void ReadClient(LevelSource source, string file, Definitions defs)
	{
		// Every client field is reset before any early return or throw, so a level with no client
		// script, or one that fails, never keeps the previous level's values.
		clientText = null;
		clientControls = false;
		ClientRan = System.Array.Empty<string>();
		ClientSummary = null;
		ClientNote = null;
		var client = source.Client;
		if (client is null) return;
		var shown = Shown(file, "client.lua");
		// This is checked before the short run, so an oversized file is never executed.
		if (client.Text.Length > MaxFileLength)
			throw new GameScriptException(new ScriptError {
				File = shown, Message = $"the file is longer than {MaxFileLength / 1024} KB" });
		if (client.Text.IndexOf('\0') >= 0)
			throw new GameScriptException(new ScriptError {
				File = shown, Message = "the file holds a zero character: a Lua file is text" });
		var levelTeams = Declared.Card.Teams.ConvertAll(t => t.Id);
		var run = new ClientRun(client.Text, shown, defs, levelTeams);
		run.ShortRun();
		var failed = run.Script.FirstError;
		// A script error from the short run takes precedence over a stop reason, and both are
		// checked before any client field is set.
		if (failed is not null) throw new GameScriptException(failed);
		// A stop with no reason given is treated as a normal end, not a failure.
		if (run.Script.Stopped && run.Script.Why is not null)
			throw new GameScriptException(new ScriptError { File = shown, Message = run.Script.Why });
		clientText = client.Text;
		clientControls = AsksForControls(client.Text);
		var ran = new System.Collections.Generic.List<string>();
		foreach (var l in run.Stage.Lines) ran.Add(l.Text);
		ClientRan = ran;
		Summarise(run, shown);
	}

	// What a level's own script is about, as a few words a report, a test and a listing can match on, set from
	// the short run `ReadClient` made.
	void Summarise(ClientRun run, string shown)
	{
		var heard = new System.Collections.Generic.List<string>();
		// The output follows the order of LuaClient.EventNames, not the order the script
		// registered its handlers, so the summary is stable. Events outside that list are left
		// out.
		var heard2Lookup = new System.Collections.Generic.HashSet<string>(run.Script.Events);
		foreach (var name in LuaClient.EventNames)
			if (heard2Lookup.Contains(name)) heard.Add("on." + name);
		var sounds = 0;
		var effects = 0;
		foreach (var made in run.Stage.Everything)
		{
			if (made.Sound) sounds++; else effects++;
		}

		var playing = sounds + effects == 0 ? "it made no sound or effect"
			: $"it made {Count(sounds, "sound")} and {Count(effects, "effect")}";
		// Any sound or effect still alive outranks the "stopped every one" wording. An empty run
		// adds nothing after "no sound or effect".
		var shortly = run.Stage.Alive.Count != 0
			? $"; {run.Stage.Alive.Count} still played when everyone had gone (a note below)"
			: sounds + effects > 0 ? ", and stopped every one that lasts" : "";
		ClientSummary = $"{shown}: ok ({(heard.Count > 0 ? Words.List(heard) : "it hears no event")}; in the short run "
			+ $"{playing}{shortly})";
		if (run.Stage.Alive.Count > 0)
		{
			var who = new System.Collections.Generic.List<string>();
			foreach (var made in run.Stage.Alive.Values) who.Add($"{made.Name} #{made.Id}");
			ClientNote = $"{shown}: {Words.List(who)} still played when every player and animal had gone in the short"
				+ $" run: a sound or effect at a place or in the ears plays on until the script stops it (h:stop()); one"
				+ $" riding on a body stops with it";
		}
	}

	/// <summary>
	/// Example: Count(1, "sound") gives "1 sound", and Count(0, "effect") gives "0 effects".
	/// </summary>
	static string Count(int n, string what) => $"{n} {what}{(n == 1 ? "" : "s")}";

	static bool AsksForControls(string text)
	{
		// A comment may name either of these and still stop nothing.
		return Regex.IsMatch(SourceMap.WithoutComments(text), @"\bon\s*\.\s*control\b|\.\s*controls\b");
	}

	void ReadControls(Lua.LuaTable t, int line)
	{
		// Controls are read in ordinal name order (Keys), so the "two things" error for a shared
		// key always names the same pair, whatever order the table gives.
		var f = Top(t, "controls", line, "", null);
		foreach (var name in Keys(f, "control"))
		{
			var where = "controls." + name;
			var value = f[name];
			// Reserved names are refused before the pattern check, so a game control's name gets
			// the more specific message.
			if (System.Array.IndexOf(Controls.Names, name) >= 0)
				throw f.Fail($"{where}: {name} is one of the game's own controls ({Words.List(Controls.Names)}); "
					+ $"the rules and the client script hear it already, as on.control(p, \"{name}\", down). Give the level's own "
					+ $"control another name", name);
			if (!Regex.IsMatch(name, @"^[a-z][a-z0-9_]*$"))
				throw f.Fail($"{where}: a control's name is small letters, digits and _, starting with a letter, like dash or fire_2",
					name);
			if (value.Type != LuaValueType.Table)
			{
				throw f.Fail($"{where} is a control in braces, like {ControlExample}; not {Fields.Show(value)}",
					name);
			}

			var c = new Fields(this, value.Read<Lua.LuaTable>(), where, f.Call, f.CallLine, f.PathTo(name),
				"A control", ControlFields);
			var control = new ControlDecl { Name = name, Line = f.Line(name) };
			// Keys are lowercased before every check, so "F" and "f" are treated as the same key.
			control.Key = c.Text("key")?.ToLowerInvariant();
			control.Text = c.Text("text");
			control.Others = c.Flag("others", true);
			if (control.Key is not null)
			{
				// A game key is refused before the free-key test, so the message can say what the
				// key already does.
				if (System.Array.IndexOf(Controls.GameKeys, control.Key) >= 0)
				{
					throw c.Fail($"{where}.key \"{control.Key}\" is one of the game's own keys ({KeyUse(control.Key)}); a level's control "
						+ $"takes a key the game leaves free: {Words.List(Controls.FreeKeys)}", "key");
				}

				if (System.Array.IndexOf(Controls.FreeKeys, control.Key) < 0)
					throw c.Fail($"{where}.key \"{control.Key}\" is not a key a level's control may have{Words.Suggest(control.Key, Controls.FreeKeys)}: one the game leaves free, {Words.List(Controls.FreeKeys)}; or leave"
					+ $" key out, and each player gives it one in Settings, Keys", "key");
				// Declared.Controls holds every control read so far, including those from earlier
				// files, so a key shared across files is also refused.
				var taken = Declared.Controls.Find(x => x.Key == control.Key);
				if (taken is not null)
				{
					throw c.Fail($"{where}.key \"{control.Key}\" is controls.{taken.Name}'s key too: a key is never on two things at" +
						$" once", "key");
				}
			}
			Declared.Controls.Add(control);
		}

		// These limits are checked after the whole table is added. A refusal is thrown before any
		// later step, but the controls already added stay in Declared.Controls.
		if (Declared.Controls.Count == 0)
			throw f.Fail($"controls {{ ... }} names at least one control, like controls {{ dash = {{ key = \"f\", text = \"dash_name\" }} }}", null);
		if (Declared.Controls.Count > 16)
			throw f.Fail($"controls {{ ... }} names {Declared.Controls.Count} controls; a level names at most 16: each is held in every step a player's game sends,"
			+ $" and they must fit the keys a hand reaches", null);
	}

	static string KeyUse(string key) => key switch
	{
		"w" or "a" or "s" or "d" => "walking",
		"space" => "jump",
		"shift" => "sneak",
		"ctrl" => "sprint",
		"q" => "drop",
		"e" => "the inventory",
		"c" => "crafting",
		"m" => "the map",
		"v" or "f5" => "the view",
		"t" or "/" => "kept for commands",
		"tab" => "who is playing",
		"esc" => "the menu",
		"mouse1" => "attack",
		"mouse2" => "use",
		_ when key.Length == 1 && char.IsDigit(key[0]) => "the hotbar",
		_ => "the game's",
	};

	// A key's text must be a text the level declares, and `k` is the character sheet's key whenever the level's
	// rules show it.
	void CheckControls()
	{
		var controlsLine = declaredAt.TryGetValue("controls", out var controlsAt) ? controlsAt : 0;
		foreach (var control in Declared.Controls)
		{
			var where = "controls." + control.Name;
			if (control.Text is not null && !Declared.Texts.ContainsKey(control.Text))
			{
				throw new ScriptFail($"{where}.text is \"{control.Text}\", which is not a key of texts: texts {{ {control.Text} = \"...\" }}"
					+ $" names it in each player's settings",
					LineOf("controls", controlsLine, control.Name, "text"));
			}

			// The free keys include "k", but it is refused here only when the rules turn on the
			// character sheet. That is why this check waits for CheckControls, after the rules are
			// read.
			if (control.Key == "k" && Declared.Rules.CharacterSheet)
				throw new ScriptFail($"{where}.key \"k\" opens the character sheet in this level" +
					$" (rules {{ character_sheet = true }}): give the control another key, " +
					Words.List(System.Array.FindAll(Controls.FreeKeys, k => k != "k")),
					LineOf("controls", controlsLine, control.Name, "key"));
		}
	}

	void DefineControls(Definitions defs)
	{
		// Rebuilt from scratch so that the order of defs.Controls matches Declared.Controls. The
		// bit positions in ControlsTable depend on that order.
		defs.Controls.Clear();
		foreach (var control in Declared.Controls)
		{
			defs.Controls.Add(new ControlDef
			{
				Name = control.Name,
				Key = control.Key,
				Text = control.Text is null ? -1 : defs.TextIndex(control.Text),
				Others = control.Others,
			});
		}
	}

	public override bool HearsControls => handlers.ContainsKey("control");


	// A key moved: the script's on.control hears it with the player's handle, and the match it arrives in is
	// remembered.
	public override void Control(IMatch m, IMatchPlayer player, string name, bool down)
	{
		match = m;

		if (players.TryGetValue(player, out var p)) Fire("control", p.Value, name, down);
	}

	// Each player's controls handle: the script's `p.controls`, `down` from the keys they hold now.
	Lua.LuaValue ControlsTable(IMatchPlayer player)
	{
		// With no match remembered yet, only the game's nine controls appear.
		var defs = match?.Defs;
		var held = player.ControlsHeld;
		var table = new System.Collections.Generic.Dictionary<string, Lua.LuaValue>();
		for (var i = 0; i < 9; i++)
			table[Controls.Names[i]] = (held & 1 << i) != 0;
		if (defs is not null)
			for (var i = 0; i < defs.Controls.Count; i++)
				table[defs.Controls[i].Name] = (held & 1 << 9 + i) != 0;
		return Table("p.controls", table);
	}

	// `controls(name)` hands a level its own control's table, which it must get from one of the names
	// `controls` read: each gets a table to itself, thereby pointing a key with `control` would rather say
	// "doesn't have" than get the passed-in key back and think the level listens to it.
	void ControlCalls() => api["control"] = Function("control", ctx =>
	{
		var names = Declared.Controls.ConvertAll(c => c.Name);
		if (!ctx.HasArgument(0) || ctx.GetArgument(0).Type is not LuaValueType.String)
			throw new ScriptFail(names.Count == 0
				? "control(name) names one of the level's own controls, and it has none: declare one, like"
				+ $" {ControlExample}"
				: "control(name) takes the name of one of the level's controls in quotes, like control(\"" + names[0] + "\")", 0);
		var name = ctx.GetArgument<string>(0);
		var index = names.IndexOf(name);
		// Each control index keeps one metatable for the life of this object, so two calls of
		// control("dash") give tables that ControlTable maps back to the same index. The loop only
		// grows the list, and a negative index adds nothing before the refusal below.
		while (controlMetas.Count <= index)
		{
			// "__metatable" set to a string makes Lua's getmetatable return that string and
			// setmetatable refuse, so a script cannot swap the marker that identifies the control.
			controlMetas.Add(new LuaTable { ["__metatable"] = "locked" });
		}

		if (index < 0)
			throw new ScriptFail(System.Array.IndexOf(Controls.Names, name) >= 0
				? $"control(\"{name}\"): the game's own controls have the keys each player set, and a text shows only the level's"
				+ $" own (controls {{ ... }})"
				: $"control(\"{name}\") is not one of the level's controls" + Words.Suggest(name, names) + (names.Count == 0
				? ": it has none; declare one, like controls { dash = { key = \"f\", text = \"dash_name\" } }"
				: $"; it has " + Words.List(names)), 0);
		return new Lua.LuaTable { Metatable = controlMetas[index] };
	});

	/// <summary>
	/// A table counts as a control only by reference to one of the kept metatables. Any other
	/// table, or one with no metatable, gives null.
	/// </summary>
	System.Nullable<int> ControlTable( LuaTable t) => t.Metatable is null ? null
		: controlMetas.IndexOf(t.Metatable) is var index && index >= 0 ? index : null;

	// What answers whether a level listens to any key: its own controls, the handler, or a source calling on a
	// key by name.
	bool UsesControls()
	{
		if (Declared.Controls.Count > 0 || handlers.ContainsKey("control")) return true;
		// The result of scanning the source is cached. The two checks above are not cached,
		// because declarations can still be added.
		if (callsControls.HasValue) return callsControls.Value;
		callsControls = false;
		if (Source is not null)
		{
			foreach (var file in Source.All)
			{
				if (Regex.IsMatch(SourceMap.WithoutComments(file.Text),
						@"\.\s*controls\b|\bcontrol\s*\(" +
						@"|\bplay\s*\(\s*(" + "\"[^\"]*\"|'[^']*'|[A-Za-z_]" + @"[A-Za-z0-9_.]*)\s*,\s*\{"))
				{
					callsControls = true;
					break;
				}
			}
		}

		return callsControls.Value;
	}

	// The game's declarations, each of which the script calls by its name.
	void Declarations()
	{
		api["card"] = Declaration("card", ReadCard);
		api["texts"] = Declaration("texts", ReadTexts);
		api["shapes"] = Declaration("shapes", ReadShapes);
		api["blocks"] = Declaration("blocks", ReadBlocks);
		api["items"] = Declaration("items", ReadItems);
		api["pickups"] = Declaration("pickups", ReadPickups);
		api["counters"] = Declaration("counters", ReadCounters);
		api["menu"] = MenuFunction();
		api["rules"] = Declaration("rules", ReadRules);
		api["sound"] = Declaration("sound", ReadSound);
		api["sounds"] = Declaration("sounds", ReadSounds);
		api["effects"] = Declaration("effects", ReadEffects);
		api["bodies"] = Declaration("bodies", ReadBodies);
		api["moves"] = Declaration("moves", ReadMoves);
		api["grips"] = Declaration("grips", ReadGrips);
		api["terrain"] = Declaration("terrain", ReadTerrain);
		api["structures"] = Declaration("structures", ReadStructures);
		api["trees"] = Declaration("trees", ReadTrees);
		api["map"] = Declaration("map", ReadMap);
		api["recipes"] = Declaration("recipes", ReadRecipes);
		api["fuel"] = Declaration("fuel", ReadFuel);
		api["slots"] = Declaration("slots", ReadSlots);
		api["atlas"] = AtlasTable();
		ToolCalls();

		// A `controls { ... }` of the script's own: the level's own keys, which arrive through on.control like
		// the game's own.
		api["controls"] = Declaration("controls", ReadControls);
		ControlCalls();
		api["characters"] = Declaration("characters", ReadCharacters);
		api["attributes"] = Declaration("attributes", ReadAttributes);
		api["numbers"] = Declaration("numbers", ReadNumbers);
		api["kit"] = new LuaFunction("kit", (ctx, ct) =>
		{
			Loading("kit");
			if (!ctx.HasArgument(0) || ctx.GetArgument(0).Type is not LuaValueType.String)
				throw new ScriptFail("a kit needs its name first: kit \"fighter\" { \"sword\", \"planks\" }", 0);
			var name = ctx.GetArgument<string>(0);
			return new(ctx.Return(new LuaFunction("kit " + name, (c2, ct2) =>
			{
				// A replay returns without reading, just as Declaration does. The kit's name is
				// still checked on the outer call.
				if (Replaying) return new(c2.Return());
				Loading("kit");
				ReadKit(name, TableArgument(c2, $"kit \"{name}\""), script.CallerLine());
				return new(c2.Return());
			})));
		});
	}

	LuaFunction MenuFunction() => new("menu", (ctx, ct) =>
	{
		// Outside loading, menu(name) is an in-match call that returns a handle rather than a
		// declaration.
		if (!loading)
		{
			InMatch("menu(name)");
			var closing = ctx.HasArgument(1) ? ctx.GetArgument(1) : Lua.LuaValue.Nil;
			return new(ctx.Return(MenuHandle(Name(ctx, 0,
				"menu(name) needs a menu's name, like menu(\"shop\")"), closing)));
		}

		if (!ctx.HasArgument(0) || ctx.GetArgument(0).Type is not LuaValueType.String)
			throw new ScriptFail("a menu needs its name first: menu \"shop\" { title = \"shop_title\","
				+ " { id = \"wool\", item = \"wool\", price = { coin = 4 } } }", 0);
		var name = ctx.GetArgument<string>(0);
		return new(ctx.Return(new LuaFunction("menu " + name, (c2, ct2) =>
		{
			if (Replaying) return new(c2.Return());
			Loading("menu");
			ReadMenu(name, TableArgument(c2, $"menu \"{name}\""), script.CallerLine());
			return new(c2.Return());
		})));
	});

	// A declaration runs once, as a script loads; one reached inside a function is refused.
	void Loading(string what)
	{
		if (!loading)
			throw new ScriptFail(what + " can only be declared at the top of the file, where the game loads, not inside a"
				+ " function", 0);
		// Only atlas may be declared while a world is running.
		if (what is not "atlas") NotInAWorld(what);
	}

	// The single table argument every declaration takes.
	static Lua.LuaTable TableArgument(LuaFunctionExecutionContext ctx, string what)
	{
		if (!ctx.HasArgument(0) || ctx.GetArgument(0).Type is not LuaValueType.Table)
			throw new ScriptFail($"{what} takes a table in braces: {what} {{ ... }}", 0);
		return ctx.GetArgument<Lua.LuaTable>(0);
	}

	// Every declaration shares this shape: refuse repeats, read, return nothing.
	LuaFunction Declaration(string name, System.Action<Lua.LuaTable, int> read) => new(name, (ctx, ct) =>
	{
		// During a replay, declarations were already read, so reading again would trip Once on its
		// own earlier entry.
		if (Replaying) return new(ctx.Return());
		// While the level passes over declarations that belong to the world, those calls are
		// ignored rather than read or refused.
		if (passingLevel && System.Array.IndexOf(WorldOwnDeclarations, name) >= 0) return new(ctx.Return());
		// Inside a world, card goes to WorldCard and skips Once, so it is not counted as a repeat
		// of the level's own card.
		if (runningWorld is not null && name == "card")
		{
			Loading(name);
			WorldCard(TableArgument(ctx, name), script.CallerLine());
			return new(ctx.Return());
		}

		Loading(name);
		var table = TableArgument(ctx, name);
		var line = script.CallerLine();
		Once(name, line);
		// The calls below that declare names of their own never refuse a repeat before building anything --
		// they would just overwrite one, without naming the script's own file and line -- so check here.
		if (System.Array.IndexOf(KeyedDeclarations, name) >= 0) NewNames(name, table, line);
		read(table, line);
		return new(ctx.Return());
	});

	// A declaration is made once in each file; the first line it was declared on is kept.
	void Once(string name, int line)
	{
		// The key is the pair (file, name), so the same declaration in two different files passes
		// this check. Repeats across files are caught per name by NewNames instead.
		if (declaredInFile.TryGetValue((Script.FileOf(line), name), out var first))
			throw new ScriptFail($"{name} is declared twice (first on {PlaceWords(first)}): put all of it in one {name} {{ ... }}", 0);
		declaredInFile[(Script.FileOf(line), name)] = line;
		// TryAdd keeps the earliest line across all files. CheckControls reports against this
		// line.
		declaredAt.TryAdd(name, line);
	}

	// A keyed table whose entry was already given by a file before this one: the definitions would then be
	// ambiguous, governed by which file the Lua source happens to lay out first.
	void NewNames(string call, Lua.LuaTable table, int line)
	{
		// Every key is checked before any is recorded, so a refused table leaves declaredNames as
		// it was. Keys that are not strings are skipped in both passes.
		foreach (var (key, _) in table)
		{
			if (key.TryRead<string>(out var key2) && declaredNames.TryGetValue((call, key2), out var first))
			{
				var args = new object[] { key2 };
				var firstLine = LineOf(call, first, args);
				// The entry is removed before the second lookup, so LineOf for the repeat cannot
				// resolve to the first file's entry.
				declaredNames.Remove((call, key2));
				var secondLine = LineOf(call, line, args);
				throw new ScriptFail($"{call}.{key2} is declared in two files: in {PlaceWords(firstLine)} and here. A" +
					$" name is declared once in a level: keep one of them, or give the other another name",
					secondLine);
			}
		}

		foreach (var (key, _) in table)
			if (key.TryRead<string>(out var key2)) declaredNames[(call, key2)] = line;
	}

	// A name list read in Ordinal order, checked up to be usable as a lookup key.
	System.Collections.Generic.List<string> Keys(Fields f, string what)
	{
		var names = new System.Collections.Generic.List<string>(f.Names);
		names.Sort(System.StringComparer.Ordinal);
		foreach (var name in names)
		{
			// An empty name and one of more than 40 characters are both refused before any entry
			// is read.
			if (name is { Length: 0 or > 40 })
				throw f.Fail($"{f.Where}: a {what}'s name must be 1 to 40 characters", name);
		}
		return names;
	}

	// One named entry of a table: a `Fields` of its own with a fixed `what`, or a type error naming what it
	// ruins.
	Fields Entry(Fields parent, string key, string what, string[] allowed)
	{
		var value = parent[key];
		if (value.Type is not LuaValueType.Table)
			throw parent.Fail($"{parent.Where}.{key} must be a table {{ ... }} describing the {what}, not {Fields.Show(value)}", key);

		return new Fields(this, value.Read<Lua.LuaTable>(), parent.Where + "." + key, parent.Call, parent.CallLine,
			parent.PathTo(key), "A " + what, allowed);
	}

	Fields Top(Lua.LuaTable t, string name, int line, string what = "", string[] allowed = null, bool list = false)
	    => new( this, t, name, name, line, null, what, allowed, list);
}
