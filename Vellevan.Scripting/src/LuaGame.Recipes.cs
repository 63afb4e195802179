/*
 * Reads and checks the level script's declarations for player states, player conditions, recipes
 * and the drops of blocks and animals, and turns the states into definitions. Reading and checking
 * happen in separate steps: ReadRecipes and ReadDropList only check the shape of each table and
 * store declarations, and CheckRecipes later checks every item, block, counter and text name
 * against the whole level. ResolvePlayerStates must run before DefinePlayerStates, because it
 * fills the sorted condition list that DefinePlayerStates copies. Failures are raised as
 * ScriptFail, which carries a message and the script line it points to.
 */
using Vellevan.Api;
using Vellevan.Core;
using Lua;
using System.Text.RegularExpressions;

namespace Vellevan.Scripting;

public sealed partial class LuaGame : Mod, ISiteMaker, ISiteRules
{
	/// <summary>
	/// Checks that each player state plays only the level's own moves, each made for the person's
	/// body and with no first-person view and no cues other than sounds. It also collects every
	/// distinct condition the states test. It returns null on success, or on a ScriptFail it
	/// returns a loading error instead of throwing. With no states declared, it leaves
	/// playerConditions untouched.
	/// </summary>
	private ScriptError? ResolvePlayerStates()
	{
		List<PlayerStateDecl>? states = Declared.Rules.States;
		if (states == null)
			return null;
		try
		{
			var conditions = new List<string>();
			foreach (PlayerStateDecl state in states)
			{
				foreach (string name in state.Moves)
				{
					MoveDecl? move = OwnMove(name);
					if (move == null)
					{
						// Lists every declared move name so the message can suggest a close
						// spelling and show what the level does write.
						List<string> moves = Declared.Moves.ConvertAll(m => m.Name);
						throw new ScriptFail(
							$"{state.Where}: \"{name}\" is not a movement of the level's{Words.Suggest(name, moves)}: write it in moves {{ ... }}, like "
							+ "moves { " + name
							+ " = { length = 1, loop = true, { role = \"arm\", side = \"right\", at = { 0, 1 }, turn = { x = { -170, -170 } } } } }"
							+ (moves.Count > 0 ? "; the level writes " + Words.List(moves) : ""),
							state.Line);
					}
					// A move with no body, written by role or part, fits any body; only a move
					// tied to a body other than "person" is refused.
					if (move.Body != null && move.BodyName != "person")
						throw new ScriptFail($"{state.Where}: {name} is written for the body {move.Body}, and a player's body is the person: write it by role (role = \"arm\", side = \"right\"), "
							+ "for the whole body (part = \"all\") and what is held (part = \"held\"), which fit any body, or for body = \"person\"", state.Line);
					if (move.View.Count > 0)
						throw new ScriptFail(state.Where + ": " + name + " has a view, which says where a weapon goes in one's own first-person view; a player's state is seen by the others and in third person: take its view out", state.Line);
					// Every game plays a player's state on its own, so only sound cues are
					// allowed; tell cues and effect cues are refused.
					foreach (MoveCue cue in move.Def.Cues)
					{
						if (cue.Kind != CueKind.Sound)
							throw new ScriptFail($"{state.Where}: {name} has {(cue.Kind == CueKind.Tell ? "a cue that tells the rules \"" + cue.Name + "\"" : "a cue with an effect")}, and a player's state is played by every game "
								+ "on its own: it may sound (sound = \"whoosh\"), and tells the rules nothing and fires no effect. Take that cue out", state.Line);
					}
				}

				// The strength test is checked along with the when tests, so a holding item or
				// condition named only in strength is still checked or counted.
				var tests = new List<PlayerTestDecl>(state.When);
				if (state.Strength != null)
					tests.Add(state.Strength);
				foreach (PlayerTestDecl test in tests)
				{
					if (test.Kind == PlayerMeasure.Holding && !Declared.Items.Exists(i => i.Name == test.Word))
						throw new ScriptFail($"{state.Where}: holding \"{test.Word}\" is not an item of the level's{Words.Suggest(test.Word, Declared.Items.ConvertAll(i => i.Name))}", state.Line);
					// Each condition is kept once, so a state that tests "cold" twice, or two
					// states that both test it, count as one condition against the cap.
					if (test.Kind == PlayerMeasure.Condition && !conditions.Contains(test.Word))
						conditions.Add(test.Word);
				}
			}
			// The message points at the first state's line, because the cap applies to all states
			// together and not to any one of them.
			if (conditions.Count > PlayerStates.MostConditions)
				throw new ScriptFail($"rules.states names {conditions.Count} conditions ({Words.List(conditions)}); the players' states name at most {PlayerStates.MostConditions}", states[0].Line);
			// An ordinal sort gives the same list order on every machine, whatever order the
			// states were written in.
			conditions.Sort(string.CompareOrdinal);
			playerConditions = conditions;
		}
		catch (ScriptFail fail)
		{
			return script.Error(fail.Message, fail.Line, "loading");
		}
		return null;
	}

	/// <summary>
	/// Gives each move named by any player state once, in ordinal order, or an empty set when there
	/// are no states.
	/// </summary>
	private IEnumerable<string> PlayerStateMoveNames()
	{
		var names = new SortedSet<string>(StringComparer.Ordinal);
		if (Declared.Rules.States != null)
		{
			foreach (PlayerStateDecl state in Declared.Rules.States)
				names.UnionWith(state.Moves);
		}
		return names;
	}

	/// <summary>
	/// Turns each state declaration into a PlayerStateDef, resolving move names through
	/// defs.MoveOwn and tests through PlayerStateReader. It relies on playerConditions having been
	/// filled by ResolvePlayerStates.
	/// </summary>
	private void DefinePlayerStates(Definitions defs)
	{
		List<PlayerStateDecl>? states = Declared.Rules.States;
		if (states == null)
			return;
		defs.PlayerConditions.AddRange(playerConditions!);
		int hover = 2;
		int lifted = 4;
		// Of is treated as a bit mask. If no state has the hover bit set, each state with the
		// lifted bit also gets the hover bit: Of = 4 becomes 4 | 2 = 6. If any state sets hover
		// itself, every Of is copied unchanged.
		bool saysHover = states.Exists(s => SaysHover(s, hover));
		foreach (PlayerStateDecl state in states)
		{
			defs.PlayerStates.Add(new PlayerStateDef
			{
				Name = state.Name,
				Of = !saysHover && (state.Of & lifted) != 0 ? state.Of | hover : state.Of,
				Moves = Array.ConvertAll(state.Moves, defs.MoveOwn),
				When = state.When.ConvertAll(t => TestOf(defs, t)).ToArray(),
				Strength = TestOf(defs, state.Strength),
				Priority = state.Priority,
				Along = state.Along,
			});
		}

		// Of is a bit mask: a state says hover when it shares the hover bit.
		static bool SaysHover(PlayerStateDecl s, int hover) => (s.Of & hover) != 0;
		// Also called for Strength, so the reader gets the state's strength test as is, whether or
		// not one was declared.
		static PlayerTest TestOf(Definitions defs, PlayerTestDecl t) => new PlayerStateReader { defs = defs }.Test(t);
	}

	/// <summary>
	/// Adds the Lua method p:condition. Called with only a name, or with nil as the value, it
	/// returns the player's condition. Called with a value, it sets the condition and returns nil.
	/// </summary>
	private void ConditionMethods(Dictionary<string, LuaValue> methods)
	{
		methods["condition"] = Method("condition", "p:condition(\"cold\", 0.7)", (LuaFunctionExecutionContext ctx, LuaPlayer p) =>
		{
			LuaValue first = ctx.HasArgument(1) ? ctx.GetArgument(1) : LuaValue.Nil;
			// Rejects a missing first argument (read as nil), a value that is not a string, and a
			// string that Words.IsId does not accept.
			if (first.Type != LuaValueType.String || !Words.IsId(first.Read<string>()))
				throw new ScriptFail("p:condition(name, value) gives a player a condition by a name of small letters, digits and _, like p:condition(\"cold\", 0.7) or p:condition(\"hurt_leg\", true); not " + Fields.Show(first), 0);
			string name = first.Read<string>();
			if (!ctx.HasArgument(2) || ctx.GetArgument(2).Type == LuaValueType.Nil)
				return p.Player.Condition(name);

			LuaValue second = ctx.GetArgument(2);
			// true maps to 1 and false to 0, and a number is used as given. Any other type becomes
			// NaN, so the range check below refuses it along with numbers outside 0 to 1.
			double value = second.Type == LuaValueType.Boolean ? (second.Read<bool>() ? 1 : 0)
				: second.Type == LuaValueType.Number ? second.Read<double>()
				: double.NaN;
			if (double.IsNaN(value) || value < 0 || value > 1)
				throw new ScriptFail("p:condition(\"" + name + "\", value): value is 0 to 1 (how much), or true or false; not " + Fields.Show(second), 0);
			// This check only runs once a match is loaded; until then, a character's name is not
			// refused here.
			if (match != null && match.Defs.CharacterDefs.Exists(c => c.Name == name))
				throw new ScriptFail("p:condition: \"" + name + "\" is a character's name, a condition that holds by itself while the player is that character (p:become)", 0);
			// The set goes through Engine with its name, so any failure is reported against
			// p:condition.
			Engine("p:condition", () => p.Player.SetCondition(name, value));
			return LuaValue.Nil;
		});
	}

	/// <summary>
	/// Copies the player's conditions into a new Lua table keyed by condition name. The table is
	/// sized for that many hash entries, and each value is the number the player holds.
	/// </summary>
	private static LuaValue ConditionsOf(LuaPlayer p)
	{
		IReadOnlyDictionary<string, double> conditions = p.Player.Conditions;
		var table = new LuaTable(0, conditions.Count);
		foreach (KeyValuePair<string, double> condition in conditions)
			table[condition.Key] = condition.Value;
		return table;
	}

	/// <summary>
	/// Tells whether the level uses reach: either the rules declare it, or some source file, with
	/// comments stripped, calls :reach( or :set("reach" or :set('reach'. The scan looks only at the
	/// text, so a match in a string still counts.
	/// </summary>
	private bool UsesReach()
	{
		if (Declared.Rules.Reach.HasValue)
			return true;
		foreach (LevelSource.File file in Source.All)
		{
			// Spaces are allowed around the colon, the name and the parenthesis, so ": reach ("
			// matches too.
			if (Regex.IsMatch(SourceMap.WithoutComments(file.Text), ":\\s*reach\\s*\\(|:\\s*set\\s*\\(\\s*[\"']reach[\"']"))
				return true;
		}
		return false;
	}

	/// <summary>
	/// Collects the item names passed as a double-quoted first argument to :give, :take or :has
	/// anywhere in the text, ignoring comments. A name matches only with 1 to 40 characters and no
	/// quote or newline, so p:give("iron") yields iron and a name built at run time is not seen.
	/// </summary>
	private static HashSet<string> CalledItems(string text)
	{
		var items = new HashSet<string>(StringComparer.Ordinal);
		foreach (Match found in Regex.Matches(SourceMap.WithoutComments(text), ":\\s*(?:give|take|has)\\s*\\(\\s*\"([^\"\\n]{1,40})\""))
			items.Add(found.Groups[1].Value);
		return items;
	}

	/// <summary>
	/// Reads one recipes { ... } table into RecipeDecl entries added to Declared.Recipes. Here it
	/// checks only each recipe's shape; whether the names it uses exist is left to CheckRecipes.
	/// </summary>
	private void ReadRecipes(LuaTable t, int line)
	{
		Fields recipes = Top(t, "recipes", line, "", null, false);
		List<string> names = Keys(recipes, "recipe");
		// The cap counts recipes already declared plus this table's, so several recipes tables
		// together share one limit.
		if (Declared.Recipes.Count + names.Count > Definitions.MostRecipes)
			throw recipes.Fail($"recipes: a game has at most {Definitions.MostRecipes} recipes, and this one has {Declared.Recipes.Count + names.Count}", null);

		foreach (string name in names)
		{
			if (!Words.IsId(name))
				throw recipes.Fail("recipes: \"" + name + "\" must be a short name of small letters, digits and _, like stone_pick", name);
			Fields f = Entry(recipes, name, "recipe", RecipeFields);
			string where = "recipes." + name;
			// Gives starts as the recipe's own name. GivesSaid records whether gives was written
			// at all, so CheckRecipes can explain a bad default name differently from a bad
			// written one.
			var recipe = new RecipeDecl { Name = name, Gives = name, GivesSaid = f.Has("gives") };
			// ReadGives runs before repairs is read, so a repair can later overwrite Gives and
			// Count.
			ReadGives(f, where, recipe);

			LuaTable? needs = f.Table("needs", null);
			if (needs != null)
			{
				var needFields = new Fields(this, needs, where + ".needs", f.Call, f.CallLine, f.PathTo("needs"), "", null, false);
				var needNames = new List<string>(needFields.Names);
				// Needs are sorted ordinally so their order does not depend on the Lua table's
				// iteration order.
				needNames.Sort(StringComparer.Ordinal);
				// The cap counts distinct items; how many of one item is separate, from 1 to 999
				// (for example planks = 8).
				if (needNames.Count > RecipeDef.MostNeeds)
					throw f.Fail($"{where}.needs names {needNames.Count} things; a recipe uses up at most {RecipeDef.MostNeeds} different ones (more of one is fine: needs = {{ planks = 8 }})", "needs");
				foreach (string need in needNames)
					recipe.Needs.Add((need, needFields.Whole(need, 1, 1, 999, null)));
			}

			LuaValue keeps = f["keeps"];
			// keeps accepts one name as a plain string, or a list of strings; nil means nothing is
			// kept.
			if (keeps.Type == LuaValueType.String)
			{
				recipe.Keeps.Add(keeps.Read<string>());
			}
			else if (keeps.Type == LuaValueType.Table)
			{
				var keepFields = new Fields(this, keeps.Read<LuaTable>(), where + ".keeps", f.Call, f.CallLine, f.PathTo("keeps"), "", new string[0], true);
				if (keepFields.List.Count > RecipeDef.MostKeeps)
					throw f.Fail($"{where}.keeps names {keepFields.List.Count} things; a recipe asks to hold at most {RecipeDef.MostKeeps}", "keeps");
				for (int i = 0; i < keepFields.List.Count; i++)
				{
					// The message gives the 1-based Lua position of the entry that is not a
					// string.
					if (keepFields.List[i].Type != LuaValueType.String)
						throw keepFields.Fail($"{where}.keeps lists what must be held by name, like keeps = {{ \"hammer\" }}; place {i + 1} is {Fields.Show(keepFields.List[i])}", i + 1);
					recipe.Keeps.Add(keepFields.List[i].Read<string>());
				}
			}
			else if (keeps.Type != LuaValueType.Nil)
			{
				throw f.Fail(where + ".keeps lists what must be held and is not used up, like keeps = { \"hammer\" }, not " + Fields.Show(keeps), "keeps");
			}

			LuaTable? pays = f.Table("pays", null);
			if (pays != null)
			{
				var payFields = new Fields(this, pays, where + ".pays", f.Call, f.CallLine, f.PathTo("pays"), "", null, false);
				var counters = new List<string>(payFields.Names);
				counters.Sort(StringComparer.Ordinal);
				// At most four counters, each cost a whole number from 1 to 1000000, in ordinal
				// order.
				if (counters.Count > 4)
					throw f.Fail($"{where}.pays names {counters.Count} counters; a recipe costs at most 4, like pays = {{ mana = 10 }}", "pays");
				foreach (string counter in counters)
					recipe.Pays.Add((counter, payFields.Whole(counter, 1, 1, 1000000, null)));
			}

			recipe.At = f.Text("at", null, null);
			ReadPattern(f, where, recipe);
			// A repair gives back the tool it mends, one of it. So it may not also say gives, and
			// mends is only accepted alongside repairs.
			if (f.Has("repairs"))
			{
				if (f.Has("gives"))
					throw f.Fail(where + " repairs a tool, which it gives back mended: it gives nothing else. Take gives away", "gives");
				recipe.Repairs = f.Text("repairs", null, null);
				recipe.Gives = recipe.Repairs;
				recipe.Count = 1;
				recipe.Mends = f.Whole("mends", 0, 1, 1000000, null);
			}
			else if (f.Has("mends"))
			{
				throw f.Fail(where + ".mends is how many uses a repair gives back: it goes with repairs = \"iron_pick\"", "mends");
			}
			recipe.Takes = f.Number("takes", 0, 0, LongestTakes);
			recipe.Known = f.Flag("known", true);
			recipe.Alone = f.Flag("alone", false);
			if (f.Has("look"))
			{
				recipe.Look = f.Text("look", null, null);
				// When the level has its own folder, look names a picture to be found there;
				// otherwise it must be one of the game's built-in ThingLooks.
				if (Folder != null)
					NeedPicture(f, where, "look", recipe.Look);
				else if (!ThingLooks.Any(recipe.Look))
					throw f.Fail($"{where}: look \"{recipe.Look}\" is not one the game has{Words.Suggest(recipe.Look, ThingLooks.Every())}. Looks: {Words.List(ThingLooks.Every())}", "look");
			}
			recipe.Title = f.Text("title", null, null);
			// With no item to show, a recipe that gives nothing needs both a picture and a title
			// for the crafting screen.
			if (recipe.GivesNothing && (recipe.Look == null || recipe.Title == null))
				throw f.Fail(where + " gives nothing (gives = false: the rules do what it does, in on.craft), so the crafting screen needs its picture and its words: look = \"rune\" (a picture of the level) and title = \"" + name + "\" (a key of texts)", "gives");
			// A recipe with no needs and no pays is still accepted when ReadPattern set a pattern.
			if (recipe.Needs.Count == 0 && recipe.Pays.Count == 0 && recipe.Pattern == null)
				throw f.Fail(where + " needs something to be made: what it uses up (needs = { planks = 2 }), what it costs in counters (pays = { mana = 10 }), or both", null);
			Declared.Recipes.Add(recipe);
		}
	}

	/// <summary>
	/// Reads the gives field into recipe.Gives and recipe.Count. Nil keeps the defaults: one of the
	/// item named after the recipe.
	/// </summary>
	private void ReadGives(Fields r, string where, RecipeDecl recipe)
	{
		LuaValue gives = r["gives"];
		switch (gives.Type)
		{
			case LuaValueType.Nil:
				return;
			// A number is how many of the recipe's own item one craft makes: gives = 4 keeps Gives
			// as the recipe name and sets Count to 4.
			case LuaValueType.Number:
				if (!Fields.Whole(gives, out int count) || count < 1 || count > RecipeDef.MostOfOne)
					throw r.Fail($"{where}.gives must be a whole number from 1 to {RecipeDef.MostOfOne} (how many one makes), not {Fields.Show(gives)}", "gives");
				recipe.Count = count;
				return;
			case LuaValueType.String:
				// A string names another item; Count keeps whatever value it already had.
				recipe.Gives = gives.Read<string>();
				return;
			case LuaValueType.Boolean:
				if (gives.Read<bool>())
					throw r.Fail(where + ": gives = true says nothing; gives is what one makes: how many of the item the recipe is named after (gives = 4), another item (gives = { \"planks\", 4 }, or gives = \"planks\"), or false: nothing, and the rules do what it does in on.craft", "gives");
				// false clears Gives and Count, and the on.craft rules decide what the craft does.
				recipe.GivesNothing = true;
				recipe.Gives = null;
				recipe.Count = 0;
				return;
			case LuaValueType.Table:
				var list = new Fields(this, gives.Read<LuaTable>(), where + ".gives", r.Call, r.CallLine, r.PathTo("gives"), "", new string[0], true);
				// The table form is { item } or { item, count }, with the item as a string first,
				// so { "planks", 4 } gives 4 planks.
				if (list.List.Count < 1 || list.List.Count > 2 || list.List[0].Type != LuaValueType.String)
					throw r.Fail(where + ".gives { ... } is the item and how many, like gives = { \"planks\", 4 }", "gives");
				recipe.Gives = list.List[0].Read<string>();
				if (list.List.Count == 2)
				{
					if (!Fields.Whole(list.List[1], out int many) || many < 1 || many > RecipeDef.MostOfOne)
						throw list.Fail($"{where}.gives: how many is a whole number from 1 to {RecipeDef.MostOfOne}, like gives = {{ \"planks\", 4 }}, not {Fields.Show(list.List[1])}", 2);
					recipe.Count = many;
				}
				return;
			default:
				throw r.Fail($"{where}: gives is what one makes: how many of the item the recipe is named after (gives = 4), another item (gives = {{ \"planks\", 4 }}, or gives = \"planks\"), or false: nothing, and the rules do what it does in on.craft; not {Fields.Show(gives)}", "gives");
		}
	}

	/// <summary>
	/// Reads a block's hard flag, defaulting to false, and its drops only when drops is written.
	/// The block's own name is passed as self, so drops = true means the block drops itself.
	/// </summary>
	private void ReadDrops(Fields b, string name, BlockDecl made)
	{
		made.Hard = b.Flag("hard", false);
		if (b.Has("drops"))
			made.Drops = ReadDropList(b, "drops", "blocks." + name, name);
	}

	/// <summary>
	/// Animals pass no self, so drops = true is refused for them.
	/// </summary>
	private List<DropDecl> ReadAnimalDrops(Fields a, string where)
	{
		return ReadDropList(a, "drops", where, null);
	}

	/// <summary>
	/// Reads one drops field into a list of DropDecl, each remembering the call and the path to its
	/// value so CheckRecipes can point at its line. It accepts false (nothing), true (self, when
	/// allowed), a name, a single { item, least, most } list, a table keyed by item, or a list of
	/// those, with at most four drops in total.
	/// </summary>
	private List<DropDecl> ReadDropList(Fields owner, string field, string where, string? self)
	{
		DropDecl New(string item, object[] path)
		{
			return new DropDecl { Item = item, Call = owner.Call, CallLine = owner.CallLine, Path = path };
		}

		string usage = where + "." + field + " is what it gives: an item's name (or a block's), { \"iron\", 2 }, { \"iron\", 1, 3 } (one to three), { \"sapling\", chance = 0.1 }, { meat = { 1, 2 }, hide = 1 }, or a list of up to four of those"
			+ (self != null ? "; true: the block itself; false: nothing" : "");
		LuaValue value = owner[field];
		var drops = new List<DropDecl>();
		switch (value.Type)
		{
			case LuaValueType.Boolean:
				if (!value.Read<bool>())
					return drops;
				if (self == null)
					throw owner.Fail(usage + "; not true", field);
				drops.Add(New(self, owner.PathTo(field)));
				return drops;
			case LuaValueType.String:
				drops.Add(New(value.Read<string>(), owner.PathTo(field)));
				return drops;
			case LuaValueType.Table:
				LuaTable table = value.Read<LuaTable>();
				bool named = false;
				// Any string key other than chance makes it the by-name form. { "sapling", chance
				// = 0.1 } stays a list with one entry, while { meat = { 1, 2 }, hide = 1 } is read
				// by name.
				foreach (KeyValuePair<LuaValue, LuaValue> pair in table)
				{
					if (pair.Key.Type == LuaValueType.String && pair.Key.Read<string>() != "chance")
						named = true;
				}
				if (named)
				{
					var byName = new Fields(this, table, where + "." + field, owner.Call, owner.CallLine, owner.PathTo(field), "", null, false);
					if (byName.Has("chance"))
						throw byName.Fail(where + "." + field + ": a chance goes with one item, in its braces: meat = { 1, 2, chance = 0.5 }", "chance");
					var items = new List<string>(byName.Names);
					// Item names are sorted ordinally so the drop order is the same each run.
					items.Sort(StringComparer.Ordinal);
					foreach (string item in items)
					{
						DropDecl drop = New(item, byName.PathTo(item));
						LuaValue amount = byName[item];
						if (amount.Type == LuaValueType.Number)
						{
							if (!Fields.Whole(amount, out int count) || count < 1 || count > 999)
								throw byName.Fail($"{where}.{field}.{item} is how many: a whole number from 1 to 999, or {{ least, most }}, not {Fields.Show(amount)}", item);
							// A plain number fixes both ends, so hide = 1 drops exactly one.
							drop.Least = drop.Most = count;
						}
						else if (amount.Type == LuaValueType.Table)
						{
							// The nested table holds only numbers, so Amount reads it from index
							// 0: meat = { 1, 2, chance = 0.5 } gives 1 to 2 meat at chance 0.5.
							Amount(new Fields(this, amount.Read<LuaTable>(), $"{where}.{field}.{item}", owner.Call, owner.CallLine, byName.PathTo(item), "A drop", new[] { "chance" }, true), drop, 0, $"{where}.{field}.{item}");
						}
						else
						{
							throw byName.Fail($"{where}.{field}.{item} is how many: a whole number, or {{ least, most }}, like {item} = {{ 1, 2 }}; not {Fields.Show(amount)}", item);
						}
						drops.Add(drop);
					}
				}
				else
				{
					var list = new Fields(this, table, where + "." + field, owner.Call, owner.CallLine, owner.PathTo(field), "A drop", new[] { "chance" }, true);
					// A whole table that fits One, like { "iron", 1, 3 }, is a single drop with
					// its amount after the name; otherwise it is a list of drops.
					if (One(list.List))
					{
						DropDecl drop = New(list.List[0].Read<string>(), owner.PathTo(field));
						Amount(list, drop, 1, where + "." + field);
						drops.Add(drop);
					}
					else
					{
						// A chance at list level cannot be tied to one entry, so it is refused.
						if (list.Has("chance"))
							throw list.Fail(where + "." + field + ": a chance goes with one item, in its braces: { \"sapling\", chance = 0.1 }", "chance");
						for (int i = 0; i < list.List.Count; i++)
						{
							LuaValue entry = list.List[i];
							// A bare name in the list is one drop; its amount and chance are not
							// set here.
							if (entry.Type == LuaValueType.String)
							{
								drops.Add(New(entry.Read<string>(), list.PathTo(i + 1)));
								continue;
							}
							if (entry.Type != LuaValueType.Table)
								throw list.Fail($"{usage}; place {i + 1} is {Fields.Show(entry)}", i + 1);
							var one = new Fields(this, entry.Read<LuaTable>(), $"{where}.{field}[{i + 1}]", owner.Call, owner.CallLine, list.PathTo(i + 1), "A drop", new[] { "chance" }, true);
							if (!One(one.List))
								throw list.Fail($"{where}.{field}[{i + 1}] is one item and how many, like {{ \"iron\", 1, 3 }} or {{ \"sapling\", chance = 0.1 }}", i + 1);
							DropDecl drop = New(one.List[0].Read<string>(), list.PathTo(i + 1));
							Amount(one, drop, 1, $"{where}.{field}[{i + 1}]");
							drops.Add(drop);
						}
					}
				}
				// Checked after reading, so {} and a named table with no items both fail here,
				// while false is the way to drop nothing.
				if (drops.Count == 0)
					throw owner.Fail(usage + "; {} names nothing (false is nothing)", field);
				if (drops.Count > 4)
					throw owner.Fail($"{where}.{field} names {drops.Count} drops; a block or an animal gives at most 4", field);
				return drops;
			default:
				throw owner.Fail(usage + "; not " + Fields.Show(value), field);
		}
	}

	/// <summary>
	/// True for a list of 1 to 3 entries that starts with a string and holds only numbers after it:
	/// {"iron"}, {"iron", 2} and {"iron", 1, 3} pass, and {"iron", "gold"} does not.
	/// </summary>
	private static bool One(List<LuaValue> list)
	{
		if (list.Count == 0 || list[0].Type != LuaValueType.String || list.Count > 3)
			return false;
		for (int i = 1; i < list.Count; i++)
		{
			if (list[i].Type != LuaValueType.Number)
				return false;
		}
		return true;
	}

	/// <summary>
	/// Reads the count part of a drop from f.List, starting at index from (1 after a name, 0 for a
	/// by-name entry). One number sets least and most, and two set least then most. With no
	/// numbers, only the chance is read.
	/// </summary>
	private static void Amount(Fields f, DropDecl d, int from, string where)
	{
		int count = f.List.Count - from;
		// The position given is the first extra value, in 1-based Lua numbering.
		if (count > 2)
			throw f.Fail(where + " is how many: one number, or the least and the most, like { 1, 3 }", from + 3);
		int[] numbers = new int[count];
		for (int i = 0; i < count; i++)
		{
			if (!Fields.Whole(f.List[from + i], out numbers[i]) || numbers[i] < 1 || numbers[i] > 999)
				throw f.Fail($"{where}: how many is a whole number from 1 to 999, not {Fields.Show(f.List[from + i])}", from + i + 1);
		}
		if (count >= 1)
			d.Least = d.Most = numbers[0];
		if (count == 2)
		{
			// { 3, 1 } is refused, and the message shows the corrected { 1, 3 }.
			if (numbers[1] < numbers[0])
				throw f.Fail($"{where}: the least comes first, then the most, like {{ {numbers[1]}, {numbers[0]} }}", from + 2);
			d.Most = numbers[1];
		}
		// chance is read from 0 to 1 with a default of 1.
		d.Chance = f.Number("chance", 1, 0, 1);
	}

	/// <summary>
	/// Builds once, then reuses, the set of block names: declared blocks, plus the built-in blocks
	/// the map needs when there is a map. Blocks declared after the first call are not added to the
	/// cached set.
	/// </summary>
	private HashSet<string> BlockNames()
	{
		if (blockNames != null)
			return blockNames;
		var names = new HashSet<string>(StringComparer.Ordinal);
		foreach (BlockDecl block in Declared.Blocks)
			names.Add(block.Name);
		if (Declared.Map != null)
		{
			foreach (BlockDef def in BuiltInsNeeded())
				names.Add(def.Name);
		}
		return blockNames = names;
	}

	private bool IsBlockName(string? name)
	{
		// air is never a block name here, even if the set contains it.
		return name != null && name != "air" && BlockNames().Contains(name);
	}

	private bool IsItemName(string? name)
	{
		// A block's name also counts as an item, so a recipe can need or give blocks.
		return name != null && (Declared.Items.Exists(i => i.Name == name) || IsBlockName(name));
	}

	/// <summary>
	/// Builds the message tail for a name that is neither an item nor a block. It suggests a close
	/// name from both lists and lists the items, when there are any, and the blocks.
	/// </summary>
	private string NotAnItem(string name)
	{
		List<string> known = Declared.Items.ConvertAll(i => i.Name);
		known.AddRange(BlockNames());
		return "\"" + name + "\", which is neither an item nor a kind of block" + Words.Suggest(name, known)
			+ (Declared.Items.Count > 0 ? ". Items: " + Words.List(Declared.Items.ConvertAll(i => i.Name)) : "")
			+ ". Blocks: " + Words.List(BlockNames());
	}

	/// <summary>
	/// Checks that every name in recipes, block drops and animal drops refers to something the
	/// level declares, then that items plus blocks used as items stay within Definitions.MostItems.
	/// It needs ReadRecipes and the block and animal readers to have filled Declared first. Each
	/// failure points at the line of the offending field.
	/// </summary>
	private void CheckRecipes()
	{
		// When the recipes table's line is unknown, 0 is passed to RecipeLine as the base.
		int recipesLine = declaredAt.TryGetValue("recipes", out int declared) ? declared : 0;
		List<string> counters = Declared.Counters.ConvertAll(c => c.Name);
		var texts = new List<string>(Declared.Texts.Keys);

		foreach (RecipeDecl r in Declared.Recipes)
		{
			string where = "recipes." + r.Name;
			if (r.Repairs != null)
			{
				ItemDecl? tool = Declared.Items.Find(i => i.Name == r.Repairs);
				if (tool == null)
					throw new ScriptFail(where + ".repairs names " + NotAnItem(r.Repairs), RecipeLine(recipesLine, new object[] { r.Name, "repairs" }));
				// A tool with no Tool part or with 0 uses never wears, so repairing it is refused,
				// and so is mending more than its total uses.
				if (tool.Tool == null || tool.Tool.Uses == 0)
					throw new ScriptFail($"{where}.repairs names \"{r.Repairs}\", which never wears: give it uses = 250 (items {{ {r.Repairs} = {{ ..., uses = 250 }} }}), or mend something that does", RecipeLine(recipesLine, new object[] { r.Name, "repairs" }));
				if (r.Mends > tool.Tool.Uses)
					throw new ScriptFail($"{where}.mends is {r.Mends}, more than {r.Repairs}'s {tool.Tool.Uses} uses", RecipeLine(recipesLine, new object[] { r.Name, "mends" }));
			}
			// Gives is null only for recipes that give nothing, which skip this check; that is why
			// the null-forgiving reads below hold.
			if (!r.GivesNothing && !IsItemName(r.Gives))
				throw new ScriptFail(r.GivesSaid
					? where + " gives " + NotAnItem(r.Gives!)
					: where + " says no gives, so it gives one of what it is named after: " + NotAnItem(r.Gives!) + ". Say what it gives, like gives = { \"planks\", 4 }, or name the recipe after an item",
					RecipeLine(recipesLine, new object[] { r.Name, "gives" }));
			foreach ((string need, int _) in r.Needs)
			{
				if (!IsItemName(need))
					throw new ScriptFail(where + ".needs names " + NotAnItem(need), RecipeLine(recipesLine, new object[] { r.Name, "needs", need }));
			}
			for (int i = 0; i < r.Keeps.Count; i++)
			{
				if (!IsItemName(r.Keeps[i]))
					throw new ScriptFail(where + ".keeps names " + NotAnItem(r.Keeps[i]), RecipeLine(recipesLine, new object[] { r.Name, "keeps", i + 1 }));
			}
			foreach ((string counter, int _) in r.Pays)
			{
				if (!counters.Contains(counter))
				{
					// When no counters exist, the example uses the counter's name if it is a valid
					// id, and otherwise uses mana.
					string message = counters.Count != 0
						? $"{where}.pays \"{counter}\" is not a counter{Words.Suggest(counter, counters)}. Counters: {Words.List(counters)}"
						: $"{where}.pays \"{counter}\": the game declares no counters; declare it like counters {{ {(Words.IsId(counter) ? counter : "mana")} = {{ look = \"star\" }} }}";
					throw new ScriptFail(message, RecipeLine(recipesLine, new object[] { r.Name, "pays", counter }));
				}
			}
			// at must name a real block other than air, where the recipe is made.
			if (r.At != null && !IsBlockName(r.At))
				throw new ScriptFail($"{where}.at \"{r.At}\" is not a kind of block{Words.Suggest(r.At, BlockNames())}: a recipe made at a station names the station's block, like at = \"workbench\" "
					+ "(declared in blocks { ... }). Blocks: " + Words.List(BlockNames()), RecipeLine(recipesLine, new object[] { r.Name, "at" }));
			if (r.Title != null && !Declared.Texts.ContainsKey(r.Title))
				throw new ScriptFail($"{where}.title \"{r.Title}\" is not declared in texts {{ ... }}{Words.Suggest(r.Title, texts)}"
					+ (texts.Count > 0 ? ". Texts: " + Words.List(texts) : ": add it, like texts { " + r.Title + " = \"...\" }"), RecipeLine(recipesLine, new object[] { r.Name, "title" }));
		}

		// Block and animal drops are checked here too, because their names can point at items
		// declared anywhere in the level.
		foreach (BlockDecl block in Declared.Blocks)
		{
			if (block.Drops == null)
				continue;
			foreach (DropDecl drop in block.Drops)
			{
				if (!IsItemName(drop.Item))
					throw new ScriptFail("blocks." + block.Name + ".drops names " + NotAnItem(drop.Item), LineOf(drop.Call, drop.CallLine, drop.Path));
			}
		}
		foreach (AnimalDecl animal in Declared.Animals)
		{
			if (animal.ItemDrops == null)
				continue;
			foreach (DropDecl drop in animal.ItemDrops)
			{
				if (!IsItemName(drop.Item))
					throw new ScriptFail("animals." + animal.Name + ".drops names " + NotAnItem(drop.Item), LineOf(drop.Call, drop.CallLine, drop.Path));
			}
		}

		List<string> blockItems = BlockItemNames(out Dictionary<string, int> linesOf);
		if (Declared.Items.Count + blockItems.Count > Definitions.MostItems)
		{
			// Picks the first block item past the limit. With a limit of 12 and 10 declared items,
			// index 2, the third block item, is named. Math.Max keeps the index at 0 when the
			// declared items alone already exceed the limit.
			string past = blockItems[Math.Max(0, Definitions.MostItems - Declared.Items.Count)];
			throw new ScriptFail($"the game has {Declared.Items.Count + blockItems.Count} kinds of item ({Declared.Items.Count} in items {{ ... }} and {blockItems.Count} blocks named as items; "
				+ $"\"{past}\", named here, is one past the most); a game has at most {Definitions.MostItems}: name fewer blocks as items, or declare fewer items", linesOf.TryGetValue(past, out int at) ? at : 0);
		}
	}
}
