/*
 * Reads a level's characters, attributes, attribute formulas, item numbers and aim rules from Lua
 * tables, checks them against the level's texts, looks, kits, teams and attributes, and writes
 * them into the game's Definitions. The Read methods fill Declared and the private lists and
 * dictionaries (attributeNames, numberFormulas, characterAttributes, itemAttributes); the Check
 * methods then test how these refer to each other; the Define methods copy the result into defs.
 * DefineAttributes discards the parse error, so it relies on CheckAttributes having parsed every
 * formula first, and it relies on DefineCharacters having filled defs.CharacterDefs. UsesChance
 * and UsesCharacters answer from the declarations and from a single scan of the script text,
 * cached in callsChance and callsBars. The match hooks store the match and hand events to the
 * script's on.* handlers, turning their answers into permits or harm.
 */
using System;
using System.Collections.Generic;
using Vellevan.Api;
using Vellevan.Core;
using Lua;

namespace Vellevan.Scripting;

public sealed partial class LuaGame : Mod, ISiteMaker, ISiteRules
{
    /// <summary>Whether the level says anything about chance: an item's, an animal's or a character's, a number of accuracy or dodge, or a script that asks for it.</summary>
    private bool UsesChance()
	{
		// The checks run in order and return at the first sign of chance; an item's spread counts
		// only above 0.
		foreach (var i in Declared.Items) if (i.Chance != null || i.Spread > 0) return true;
		// An animal counts when its accuracy is anything but exactly 1, its dodge is above 0, or
		// what it shoots says chance.
		foreach (var a in Declared.Animals) if (a.Chance != null || a.Accuracy != 1 || a.Dodge > 0 || (a.Shoots != null && a.Shoots.SaysChance)) return true;
		foreach (var c in Declared.Characters) if (c.Accuracy != null || c.Dodge != null) return true;
		// An item's numbers that change accuracy or dodge also count.
		foreach (var item in Declared.Items)
			foreach (var n in item.Numbers) if (n.Stat == (int)Stat.Accuracy || n.Stat == (int)Stat.Dodge) return true;
		if (numberFormulas.ContainsKey("accuracy") || numberFormulas.ContainsKey("dodge")) return true;
		if (Declared.Rules.DamageNumbers) return true;
		// The text scan is the costly step, so it runs at most once; a null callsChance means not
		// yet scanned.
		if (callsChance == null)
		{
			// Set to false before scanning, so a level with no Source answers false and later
			// calls skip the scan.
			callsChance = false;
			if (Source != null) foreach (var f in Source.All)
			{
				// Comments are stripped first, so a commented-out call does not count; the pattern
				// matches on.miss, a method call of aim, and the quoted words "accuracy" or
				// "dodge".
				if (System.Text.RegularExpressions.Regex.IsMatch(SourceMap.WithoutComments(f.Text), @"\bon\.miss\b|:\s*aim\s*\(|""(accuracy|dodge)""")) { callsChance = true; break; }
			}
		}
		return callsChance.Value;
	}

	/// <summary>Reads an item's attributes, its <c>numbers = { ... }</c> and <c>when</c> they count.</summary>
	private void ReadItemNumbers(Fields i, ItemDecl item)
	{
		var at = "items." + item.Name;
		// Attributes are read before when is checked, so an item with attributes but no numbers
		// may still say when.
		if (i.Has("attributes")) itemAttributes[item.Name] = ReadAttributeTable(i, at);
		if (i.Has("numbers"))
		{
			var v = i["numbers"];
			if (v.Type != LuaValueType.Table) throw i.Fail(at + $".numbers is a table of the player's numbers it changes, like numbers = {{ run = 1.5, jump = 2 }}, not {Fields.Show(v)}", "numbers");
			var n = new Fields(this, v.Read<LuaTable>(), at + ".numbers", i.Call, i.CallLine, i.PathTo("numbers"), "An item's numbers", Stats.Names);
			// Names are walked in Stats.Names order, not written order, and a stat is its index in
			// Stats.Names, so item.Numbers follows the engine's order.
			foreach (var name in Stats.Names) if (n.Has(name))
			{
				var stat = (Stat)System.Array.IndexOf(Stats.Names, name);
				// Each factor starts at the stat's own start and is held between the stat's least
				// and most.
				item.Numbers.Add(new ItemNumber { Stat = (int)stat, Factor = n.Number(name, Stats.Start(stat), Stats.Least(stat), Stats.Most(stat)) });
			}
			// A numbers table that names none of the stats is refused rather than left empty.
			if (item.Numbers.Count == 0) throw i.Fail(at + $".numbers names none of the player's numbers: {Words.List(Stats.Names)}", "numbers");
		}
		if (i.Has("when"))
		{
			var w = i.Text("when", null);
			if (w != "carried" && w != "held" && w != "worn") throw i.Fail(at + $".when is when its numbers count: \"carried\", \"held\" or \"worn\", not \"{w}\"", "when");
			// Worn is allowed for armour, shields, charms, or any item that names a slot with
			// wear.
			if (w == "worn" && item.Kind != "armour" && item.Kind != "shield" && item.Kind != "charm" && item.Wear == null)
				throw i.Fail(at + $".when = \"worn\": armour, a shield and a charm are worn, and a thing that says the slot it is worn in (wear = \"back\"); an item of kind \"{item.Kind}\" is carried or held", "when");
			// When needs something to apply to: numbers, or attributes read above.
			if (item.Numbers.Count == 0 && !itemAttributes.ContainsKey(item.Name)) throw i.Fail(at + ".when says when its numbers count, and it has none: give it numbers = { ... } too", "when");
			item.When = w;
		}
	}
	/// <summary>The game's <c>p:set(name, x, seconds)</c>: sets one of the player's numbers, for a while when seconds are given.</summary>
	private void SetNumber(LuaFunctionExecutionContext ctx, LuaPlayer p)
	{
		var (stat, value) = StatArguments(ctx, "p:set");
		// A nil third argument is treated as absent, so p:set("run", 1.5, nil) sets the number
		// with no time limit.
		if (ctx.HasArgument(3) && ctx.GetArgument(3).Type != LuaValueType.Nil)
		{
			var seconds = Number(ctx, 3, "p:set(name, x, seconds): seconds is how long the number holds, like p:set(\"run\", 1.5, 30)");
			// The negated test also refuses NaN, since NaN > 0 is false; 0 is refused, 3600
			// accepted, 3600.5 refused.
			if (!(seconds > 0 && seconds <= 3600)) throw new ScriptFail("p:set(name, x, seconds): seconds is how long it holds, more than 0 and at most 3600, not " + Fields.Show(seconds));
			// Returning here keeps the timed set from also making a lasting set below.
			Engine("p:set", () => p.Player.SetStatFor(stat, value, seconds));
			return;
		}
		Engine("p:set", () => p.Player.SetStat(stat, value));
	}
	private void ReadCharacters(LuaTable t, int line)
	{
		var help = Top(t, "characters", line, "");
		var all = InWrittenOrder(this.Keys(help, "character"), "characters", line);
		// The cap counts characters already declared as well, so several characters blocks share
		// the 32: with 30 declared, 3 more fail at 33.
		if (Declared.Characters.Count + all.Count > 32) throw help.Fail($"characters: a level designs at most 32 characters, and this one designs {Declared.Characters.Count + all.Count}");
		foreach (var name in all)
		{
			var v = help[name];
			// The type is checked before Entry so that a non-table gets a message showing its
			// value.
			if (v.Type != LuaValueType.Table) throw help.Fail($"characters.{name} is a table describing it, like {{ name = \"knight_name\", walk = 4, jump = 1.25 }}, not {Fields.Show(v)}", name);
			var c = Entry(help, name, "character", CharacterFields);
			var at = "characters." + name;
			var def = new CharacterDef { Name = name };
			// Each field is set only when written, so an unwritten one stays unset on the def and
			// later code can fall back to the level's rules.
			if (c.Has("name")) def.Text = c.Text("name", null);
			if (c.Has("look")) def.Look = c.Text("look", null);
			if (c.Has("kit")) def.Kit = c.Text("kit", null);
			if (c.Has("walk")) def.Walk = c.Number("walk", 4.317, 0.5, 30);
			if (c.Has("run")) def.Run = c.Number("run", 5.612, 0.5, 30);
			if (c.Has("sneak")) def.Sneak = c.Number("sneak", 1.295, 0.5, 30);
			if (c.Has("jump")) def.Jump = c.Number("jump", 1.252, 0, 10);
			// Run and walk are compared only when both are written; a run equal to the walk
			// passes.
			if (def.Run.HasValue && def.Walk.HasValue && def.Run.Value < def.Walk.Value) throw c.Fail($"{at}.run is how fast it runs, at least as fast as it walks ({Fields.Show(def.Walk.Value)}), not {Fields.Show(def.Run.Value)}", "run");
			// The reach bounds come from WorldRules through Fix.ToFloat.
			if (c.Has("reach")) def.Reach = c.Number("reach", 4.5, Fix.ToFloat(WorldRules.LeastReach), Fix.ToFloat(WorldRules.MostReach));
			if (c.Has("dig")) def.Dig = c.Number("dig", 1, Stats.Least(Stat.Dig), Stats.Most(Stat.Dig));
			if (c.Has("damage")) def.Damage = c.Number("damage", 1, Stats.Least(Stat.Damage), Stats.Most(Stat.Damage));
			if (c.Has("protection")) def.Protection = c.Number("protection", 0, 0, Stats.Most(Stat.Protection));
			if (c.Has("regen")) def.Regen = c.Number("regen", 0, 0, Stats.Most(Stat.Regen));
			if (c.Has("accuracy")) def.Accuracy = c.Number("accuracy", 1, 0, Stats.Most(Stat.Accuracy));
			if (c.Has("dodge")) def.Dodge = c.Number("dodge", 0, 0, Stats.Most(Stat.Dodge));
			if (c.Has("health")) def.Health = c.Whole("health", 20, 1, 1000);
			if (c.Has("max")) def.Max = c.Whole("max", 1, 1, 64);
			if (c.Has("teams"))
			{
				var teamsValue = c["teams"];
				var ids = new List<string>();
				if (teamsValue.Type == LuaValueType.Table)
				{
					var list = teamsValue.Read<LuaTable>();
					// Only the array part 1..ArrayLength is read; a single non-string entry clears
					// the list, so the whole teams value is refused below.
					for (var it = 1; it <= list.ArrayLength; it++) if (list[it].Type == LuaValueType.String) ids.Add(list[it].Read<string>()); else { ids.Clear(); break; }
				}
				// An empty table, a table with a non-string, and a value that is not a table all
				// end here.
				if (ids.Count == 0) throw c.Fail(at + ".teams lists the teams that may be it by their ids, like teams = { \"red\" }", "teams");
				def.Teams = ids.ToArray();
			}
			//This says the player's attributes; an attribute not said is its start.
			if (c.Has("attributes")) characterAttributes[name] = ReadAttributeTable(c, at);
			// The def is added only after every field passed, so a failing character never reaches
			// Declared.Characters.
			Declared.Characters.Add(def);
		}
	}
	/// <summary>Checks the declared characters: their names, looks, kits and teams must be the level's.</summary>
	private void CheckCharacters()
	{
		var rules = Declared.Rules;
		// A non-empty rules.characters with no characters designed is refused, since a player
		// could get none.
		if (rules.Characters.Length > 0 && Declared.Characters.Count == 0) throw new ScriptFail($"rules.characters = \"{rules.Characters}\" says how a player gets a character, and the level designs none: write characters " + "{ ... }");
		// A character's look may be any skin or any look the rules declare.
		var looks = new List<string>(rules.Skins); looks.AddRange(rules.Looks);
		var teams = Declared.Card.Teams.ConvertAll(x => x.Id);
		foreach (var c in Declared.Characters)
		{
			// The line points errors at the character's entry; 0 when the characters block's line
			// was not recorded.
			var line = LineOf("characters", declaredAt.TryGetValue("characters", out var l) ? l : 0, c.Name);
			var at = $"characters.{c.Name}";
			// An empty text, look or kit is not checked; only a written one must exist.
			if (c.Text.Length > 0 && !Declared.Texts.ContainsKey(c.Text)) throw new ScriptFail($"{at}.name \"{c.Text}\" is not declared in texts {{ ... }}{Words.Suggest(c.Text, Declared.Texts.Keys)}: a character's name is a key of the level's texts, like texts {{ {c.Text} = \"Knight\" }}", line);
			if (c.Look.Length > 0 && looks.Contains(c.Look) == false) throw new ScriptFail($"{at}.look \"{c.Look}\" is not a look of this level{Words.Suggest(c.Look, looks)}: declare it in rules {{ skins = {{ ... }} }} or rules {{ looks = {{ \"{c.Look}\" }} }}", line);
			if (c.Kit.Length > 0 && Declared.Kits.Exists(k => k.Name == c.Kit) == false) throw new ScriptFail($"{at}.kit \"{c.Kit}\" is not a kit of this level{Words.Suggest(c.Kit, Declared.Kits.ConvertAll(k => k.Name))}: declare it like kit \"{c.Kit}\" {{ \"sword\" }}", line);
			// Every team id must be one of the card's teams, and the message lists them or says
			// there are none.
			foreach (var id in c.Teams) if (teams.Contains(id) == false) throw new ScriptFail($"{at}.teams: \"{id}\" is not a team of the card{Words.Suggest(id, teams)}" + (teams.Count == 0 ? ": the card has no teams" : $"; the teams are {Words.List(teams)}"), line);
		}
	}
	/// <summary>What the level's characters make of the definitions: the list, how a player gets one, and the base speeds and jump.</summary>
	private void DefineCharacters(Definitions defs)
	{
		var r = Declared.Rules;
		// Clearing first keeps a second call from listing the characters twice.
		defs.CharacterDefs.Clear();
		defs.CharacterDefs.AddRange(Declared.Characters);
		// Words is the text's index in defs, or -1 when the character has no name text.
		foreach (var c in defs.CharacterDefs) c.Words = c.Text.Length > 0 ? defs.TextIndex(c.Text) : -1;
		// With no characters the rule is None whatever rules.characters says; "first" and "rules"
		// pick their rule, and any other value means Pick.
		defs.CharacterRule = Declared.Characters.Count == 0 ? CharacterRule.None : r.Characters == "first" ? CharacterRule.First : r.Characters == "rules" ? CharacterRule.Rules : CharacterRule.Pick;
		defs.PickAgain = r.PickAgain;
		var walk = r.Walk ?? 4.317;
		defs.BaseWalk = walk;
		// Unsaid run and sneak keep their default ratio to walk: a walk of 8.634, twice 4.317,
		// gives a run of 11.224 and a sneak of 2.59.
		defs.BaseRun = r.Run ?? walk * 5.612 / 4.317;
		defs.BaseSneak = r.Sneak ?? walk * 1.295 / 4.317;
		defs.BaseJump = r.Jump ?? 1.252;
	}
	/// <summary>What a player's <c>spend(name)</c> handler answer permits: anything but false, and an error refuses.</summary>
	public override bool Spending(IMatch m, IMatchPlayer player, string name)
	{
		// The match is stored so script functions called from the handler act on it.
		match = m;
		// With no handler, or a player the script does not know, spending is permitted.
		if (!handlers.TryGetValue("spend", out var handler) || !players.TryGetValue(player, out var p)) return true;
		var results = new LuaValue[1];
		var error = script.CallKeeping(handler, "on.spend", results, p.Value, name);
		if (error != null) { Report(error); return false; }
		// Only a boolean false refuses; nil, a number or a string permits.
		return results[0].Type != LuaValueType.Boolean || results[0].Read<bool>();
	}
	/// <summary>What a player's <c>become(name, was)</c> handler answer permits: anything but false, and an error refuses.</summary>
	public override bool Becoming(IMatch m, IMatchPlayer player, string name, string was)
	{
		match = m;
		if (!handlers.TryGetValue("become", out var handler) || !players.TryGetValue(player, out var p)) return true;
		var results = new LuaValue[1];
		// A null former character reaches the handler as nil.
		var error = script.CallKeeping(handler, "on.become", results, p.Value, name, was == null ? LuaValue.Nil : was);
		if (error != null) { Report(error); return false; }
		return results[0].Type != LuaValueType.Boolean || results[0].Read<bool>();
	}
	private void ReadAttributes(LuaTable t, int line)
	{
		// The line is kept so CheckAttributes can point errors at this block.
		attributesLine = line;
		var help = Top(t, "attributes", line, "");
		foreach (var name in InWrittenOrder(this.Keys(help, "attribute"), "attributes", line))
		{
			if (Words.IsId(name) == false) throw help.Fail($"attributes.{name}: an attribute's name is small letters, digits and _", name);
			// An engine stat name is refused so numbers { ... } keys never collide with attribute
			// names.
			if (Array.IndexOf(Stats.Names, name) >= 0) throw help.Fail($"attributes.{name}: \"{name}\" is one of the engine's numbers ({Words.List(Stats.Names)}): an attribute makes them through numbers {{ ... }}, so name it otherwise, like base_{name}", name);
			// The count is checked before adding, so the 33rd attribute is refused.
			if (attributeNames.Count >= 32) throw help.Fail("attributes: a level names at most 32", name);
			var v = help[name];
			double start;
			var text = "";
			// Two forms are accepted: a bare number, or a table whose first entry is the number
			// and which may add a name.
			if (v.Type == LuaValueType.Number) start = v.Read<double>();
			else if (v.Type == LuaValueType.Table && v.Read<LuaTable>()[1.0].Type == LuaValueType.Number)
			{
				var inner = new Fields(this, v.Read<LuaTable>(), "attributes." + name, "attributes", line, help.PathTo(name), "An attribute", new[] { "name" }, true);
				start = v.Read<LuaTable>()[1.0].Read<double>();
				if (inner.Has("name")) text = inner.Text("name", null);
			}
			else throw help.Fail($"attributes.{name} is its start, a number like {name} = 10, or {{ 10, name = \"{name}_name\" }} with its name on the character sheet; not {Fields.Show(v)}", name);
			// The negated range test also refuses NaN; -1000 and 1000 themselves pass.
			if (!(start >= -1000 && start <= 1000)) throw help.Fail($"attributes.{name} starts at -1000 to 1000, not {Fields.Show(start)}", name);
			// The three lists grow together, so one index reads an attribute's name, start and
			// text.
			attributeNames.Add(name);
			attributeStarts.Add(start);
			attributeTexts.Add(text);
		}
	}
	private void ReadNumbers(LuaTable t, int line)
	{
		numbersLine = line;
		// The allowed keys are the engine's stats plus most_health, which has no stat of its own.
		var names = new List<string>(Stats.Names) { "most_health" };
		var help = Top(t, "numbers", line, "What the attributes make of the engine's numbers", names.ToArray());
		foreach (var name in names) if (help.Has(name))
		{
			var v = help[name];
			// The formula is kept as text here; CheckAttributes parses it once every attribute
			// name is known.
			if (v.Type != LuaValueType.String) throw help.Fail($"numbers.{name} is a formula of the attributes, like {name} = \"1 + strength * 0.03\", not {Fields.Show(v)}", name);
			numberFormulas[name] = v.Read<string>();
		}
	}
	/// <summary>
	/// The attributes a character or an item gives: each name with a number from -1000 to 1000.
	/// </summary>
	private Dictionary<string, double> ReadAttributeTable(Fields parent, string where)
	{
		var v = parent["attributes"];
		if (v.Type != LuaValueType.Table) throw parent.Fail(where + $".attributes is a table of the level's attributes, like attributes = {{ strength = 4 }}, not {Fields.Show(v)}", "attributes");
		var gives = new Dictionary<string, double>();
		// Every pair is walked, including the array part, whose number keys are refused below.
		foreach (var kv in v.Read<LuaTable>())
		{
			if (kv.Key.Type != LuaValueType.String || kv.Value.Type != LuaValueType.Number) throw parent.Fail(where + ".attributes names attributes with numbers, like attributes = { strength = 4 }", "attributes");
			var n = kv.Value.Read<double>();
			// The negated test refuses NaN as well as values outside -1000 to 1000.
			if (!(n >= -1000 && n <= 1000)) throw parent.Fail(where + $".attributes.{kv.Key.Read<string>()} is -1000 to 1000", "attributes");
			gives[kv.Key.Read<string>()] = n;
		}
		return gives;
	}
	/// <summary>The level says what its attributes are for: a sheet with none, and numbers that name a thing they do not give.</summary>
	private void CheckAttributes()
	{
		// A sheet that would show no attributes is refused.
		if (Declared.Rules.CharacterSheet && attributeNames.Count == 0) throw new ScriptFail("rules.character_sheet shows the level's attributes, and it names none: write attributes { strength = 10, ... } too");
		// A most health formula needs the game to have health at all, so rules.health of 0 is
		// refused.
		if (numberFormulas.ContainsKey("most_health") && Declared.Rules.Health == 0) throw new ScriptFail("numbers.most_health makes the players' most health, and the game has none: say rules { health = 20 } too", numbersLine);
		if (numberFormulas.Count > 0 && attributeNames.Count == 0) throw new ScriptFail("numbers { ... } makes the engine's numbers of the level's attributes, and it names none: write attributes { strength = 10, ... } too", numbersLine);
		// Each character's and item's attribute keys must be declared attributes; the message
		// prefixes the owner, like characters.knight.
		foreach (var (name, gives) in Enumerate(characterAttributes, "characters")) foreach (var key in gives.Keys) if (!attributeNames.Contains(key))
			throw new ScriptFail($"{name}.attributes: \"{key}\" is not an attribute of the level{Words.Suggest(key, attributeNames)}" + (attributeNames.Count == 0 ? ": it names none (attributes { ... })" : $"; they are {Words.List(attributeNames)}"));
		foreach (var (name, gives) in Enumerate(itemAttributes, "items")) foreach (var key in gives.Keys) if (!attributeNames.Contains(key))
			throw new ScriptFail($"{name}.attributes: \"{key}\" is not an attribute of the level{Words.Suggest(key, attributeNames)}" + (attributeNames.Count == 0 ? ": it names none (attributes { ... })" : $"; they are {Words.List(attributeNames)}"));
		foreach (var (name, text) in numberFormulas)
		{
			// Formulas are parsed with the attribute names as their only names, so an unknown name
			// fails here with the parser's error.
			var formula = TerrainFormula.Parse(text, 0, 1, 1, out var error, attributeNames);
			if (formula == null) throw new ScriptFail("numbers." + name + ": " + error, numbersLine);
			// A formula using no attribute, such as "2", is refused because it is the same for
			// every player.
			if (formula.PartsUsed.Length == 0) throw new ScriptFail($"numbers.{name} = \"{text}\" names none of the attributes ({Words.List(attributeNames)}): a number that is the same for everyone is the level's own, rules {{ ... }} or items' numbers", numbersLine);
		}
	}
	private static IEnumerable<(string Name, Dictionary<string, double> Gives)> Enumerate(Dictionary<string, Dictionary<string, double>> all, string what)
	{
		// The key gets the table's name in front, so error messages say characters.knight rather
		// than knight.
		foreach (var kv in all) yield return (what + "." + kv.Key, kv.Value);
	}
	/// <summary>What the declared attributes make of the definitions: their names, starts and texts, the numbers made of them, whether the sheet shows, and each character's and item's own.</summary>
	private void DefineAttributes(Definitions defs)
	{
		// Builds one value per declared attribute in attributeNames order, filling the unsaid:
		// with names strength and speed and only speed = 3 said, a fill of NaN gives NaN, 3.
		double[] Values(Dictionary<string, double> said, double fill)
		{
			var all = new double[attributeNames.Count];
			for (var i = 0; i < all.Length; i++) all[i] = said.TryGetValue(attributeNames[i], out var n) ? n : fill;
			return all;
		}
		var rules = new AttributeRules
		{
			Names = attributeNames.ToArray(),
			Starts = attributeStarts.ToArray(),
			Texts = attributeTexts.ToArray(),
			Numbers = new TerrainFormula[Stats.Names.Length],
		};
		foreach (var (key, text) in numberFormulas)
		{
			var formula = TerrainFormula.Parse(text, 0, 1, 1, out _, attributeNames);
			// most_health has its own slot; every other key is a stat name, stored at its index in
			// Stats.Names.
			if (key == "most_health") rules.MostHealth = formula; else rules.Numbers[Array.IndexOf(Stats.Names, key)] = formula;
		}
		rules.Words = new int[rules.Names.Length];
		// Words is the text's index in defs, or -1 for an attribute without a sheet name.
		for (var i = 0; i < rules.Names.Length; i++) rules.Words[i] = i < rules.Texts.Length && rules.Texts[i].Length > 0 ? defs.TextIndex(rules.Texts[i]) : -1;
		// The sheet shows only when asked for and there is at least one attribute.
		rules.Sheet = Declared.Rules.CharacterSheet && rules.Names.Length > 0;
		// Made has bit i for each stat with a formula, up to bit 14, and bit 15 for most health:
		// formulas for stats 0 and 2 plus most health give 1 + 4 + 32768 = 32773.
		for (var i = 0; i < rules.Numbers.Length && i < 15; i++) if (rules.Numbers[i] != null) rules.Made |= 1 << i;
		if (rules.MostHealth != null) rules.Made |= 1 << 15;
		defs.Attributes = rules;
		//Each character's own attributes, NaN taking the start; each item's, 0 where it gives none.
		foreach (var c in defs.CharacterDefs) if (characterAttributes.TryGetValue(c.Name, out var said)) c.Attributes = Values(said, double.NaN);
		foreach (var item in defs.Items) if (itemAttributes.TryGetValue(item.Name, out var give)) item.Attributes = Values(give, 0);
	}
	/// <summary>The attribute a game function names first, checked to be one of the level's.</summary>
	private string AttributeName(LuaFunctionExecutionContext ctx, string what)
	{
		// Reads the first argument as a name; the message shows the calling function's own name.
		var name = Name(ctx, 1, what + " names one of the level's attributes first, like " + what + "(\"strength\", ...)");
		// The names come from the match's definitions, so this needs a match to be set.
		var names = match.Defs.Attributes.Names;
		// With no attributes at all the message asks for an attributes block instead of listing
		// names.
		if (Array.IndexOf(names, name) < 0) throw new ScriptFail(names.Length == 0 ? what + ": the level names no attributes: write attributes { strength = 10, ... }" : $"{what}: \"{name}\" is not an attribute of the level{Words.Suggest(name, names)}; they are {Words.List(names)}");
		return name;
	}
	/// <summary>The game's <c>attribute(player, name, now, was)</c>, run when a player's attribute changes.</summary>
	public override void AttributeChanged(IMatch m, IMatchPlayer player, string name, double now, double was)
	{
		match = m;
		// Players the script does not know fire nothing.
		if (players.TryGetValue(player, out var p)) Fire("attribute", p.Value, name, now, was);
	}
	/// <summary>The aim rules: what is drawn on the block a player aims at and its colour, whether the character sheet shows, and the gravity.</summary>
	private void ReadAimRules(Fields f)
	{
		var r = Declared.Rules;
		// An unwritten aim keeps the value already in the rules.
		r.Aim = f.Text("aim", r.Aim);
		if (Array.IndexOf(AimRules, r.Aim) < 0) throw f.Fail($"rules.aim \"{r.Aim}\" is not one of {Words.List(AimRules)}{Words.Suggest(r.Aim, AimRules)}: what is drawn on the block a player aims at: \"block\" its outline (when not said), \"face\" the face the next block goes against, \"none\" nothing", "aim");
		// character_sheet is always set, to false when unwritten.
		r.CharacterSheet = f.Flag("character_sheet", false);
		if (f.Has("gravity")) r.Gravity = f.Number("gravity", 1, -4, 8);
		// The colour checks below run only when aim_colour is written.
		if (!f.Has("aim_colour")) return;
		var had = f["aim_colour"];
		if (had.Type != LuaValueType.String || !Words.Colour(had.Read<string>(), out var colour, true)) throw f.Fail($"rules.aim_colour is the colour of the lines on the block aimed at, written \"#RRGGBB\" like \"#FFD84A\", or named: {Words.List(Words.ColourNames)}" + (had.Type == LuaValueType.String ? Words.Suggest(had.Read<string>(), Words.ColourNames) : "") + $"; not {Fields.Show(had)}", "aim_colour");
		// A colour together with aim = "none" is refused, since nothing would be drawn in it.
		if (r.Aim == NoWord) throw f.Fail("rules.aim_colour is the colour of the lines on the block aimed at, and aim = \"none\" draws none: say one or the other", "aim_colour");
		// The mask keeps only the 24 bits of red, green and blue.
		r.AimColour = colour & 0xffffff;
	}
	/// <summary>Whether the level uses the players' numbers: said speeds or aim, bars, items with numbers, charms, characters or attributes.</summary>
	private bool UsesCharacters()
	{
		var r = Declared.Rules;
		if (r.Walk != null || r.Run != null || r.Sneak != null || r.Jump != null) return true;
		// An aim other than "block", or any written aim colour, counts as using the players'
		// numbers.
		if (r.Aim != "block" || r.AimColour >= 0) return true;
		// As in UsesChance, the text scan runs at most once and is cached.
		if (callsBars == null)
		{
			callsBars = false;
			if (Source != null) foreach (var f in Source.All)
			{
				// Matches hud.bar( and method calls of bar(, with spaces allowed, in the script
				// with its comments removed.
				if (System.Text.RegularExpressions.Regex.IsMatch(SourceMap.WithoutComments(f.Text), @"\bhud\s*\.\s*bar\s*\(|:\s*bar\s*\(")) { callsBars = true; break; }
			}
		}
		if (callsBars.Value) return true;
		foreach (var item in Declared.Items) if (item.Numbers.Count > 0) return true;
		foreach (var item in Declared.Items) if (item.Kind == "charm") return true;
		// Otherwise characters or attributes decide.
		return Declared.Characters.Count > 0 || attributeNames.Count > 0;
	}

	/// <summary>The game's <c>on.hit(player, by, item, amount[, animal])</c>: false refuses the hit, a number from 0 to 1000 is its harm instead.</summary>
	public override bool Hitting(IMatch m, IMatchPlayer player, IMatchPlayer by, ItemDef item, ref double amount, IMatchAnimal animal)
	{
		match = m;
		// With no hit handler, or a struck player the script does not know, the hit goes ahead
		// unchanged.
		if (!handlers.TryGetValue("hit", out var handler) || !players.TryGetValue(player, out var p)) return true;
		var results = new LuaValue[1];
		// An unknown or absent hitter reaches the handler as nil.
		var anyone = by != null && players.TryGetValue(by, out var shooter) ? shooter.Value : LuaValue.Nil;
		var used = item == null ? LuaValue.Nil : (LuaValue)ShownName(item.Name);
		// The animal is passed only when there is one, so the handler gets four arguments for a
		// player's hit and five for an animal's.
		var error = animal == null
			? script.CallKeeping(handler, "on.hit", results, p.Value, anyone, used, (double)amount)
			: script.CallKeeping(handler, "on.hit", results, p.Value, anyone, used, amount, ShooterValue(animal));
		if (error != null) { Report(error); return true; } // a level whose rule is wrong must not stop the world playing
		// A boolean answer decides alone: false refuses the hit, true lets it through at the same
		// harm.
		if (results[0].Type == LuaValueType.Boolean) return results[0].Read<bool>();
		if (results[0].Type == LuaValueType.Number)
		{
			var harm = results[0].Read<double>();
			// NaN or harm outside 0 to 1000 is reported, and the hit goes ahead at its own amount.
			if (double.IsNaN(harm) || harm < 0 || harm > 1000) { Report(new ScriptError { File = "game.lua", During = "on.hit", Message = $"on.hit answered {Fields.Show(harm)}: a number it answers is the blow's harm instead, 0 to 1000 (or false: it does nothing)" }); return true; }
			// The new harm is written back through the ref argument.
			amount = harm;
		}
		// Nil and any other answer let the hit through unchanged.
		return true;
	}

	/// <summary>A hit the rules refused, handed to the game's <c>on.miss(player, by, item, animal)</c>.</summary>
	public override void Missed(IMatch m, IMatchPlayer player, IMatchPlayer by, ItemDef item, IMatchAnimal animal)
	{
		match = m;
		if (!handlers.TryGetValue("miss", out var handler)) return;
		// The struck player may be null or unknown, and then reaches the handler as nil.
		var struck = player != null && players.TryGetValue(player, out var p) ? p.Value : LuaValue.Nil;
		var anyone = by != null && players.TryGetValue(by, out var shooter) ? shooter.Value : LuaValue.Nil;
		var used = item != null ? (LuaValue)ShownName(item.Name) : LuaValue.Nil;
		// The handler always gets four values, nil standing for any that are absent.
		Fire("miss", struck, anyone, used, animal != null ? ShooterValue(animal) : LuaValue.Nil);
	}
}
