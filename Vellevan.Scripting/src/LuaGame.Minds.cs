/*
 * Turns the minds part of an animal kind's Lua declaration (its meters, its foods and its
 * remembered names) into declarations, then into definitions with item ids and meter indices. It
 * also checks limits that span every kind, and builds the Lua-side a:meter, a:tune_meter, a:feed,
 * a.memory and away-player tables. ReadKindMeters must run before ReadKindEats, since a food's
 * keys are checked against kind.Meters as already read. DefineMinds then resolves food names
 * against the level's items. CheckMinds runs after all kinds are declared, because its meter and
 * remembered-name bounds are on the sum over every kind. Meter numbers are held as thousandths
 * throughout: a script's 100 becomes 100000.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Vellevan.Api;
using Vellevan.Core;
using Lua;
using Lua.Standard;

namespace Vellevan.Scripting;

public sealed partial class LuaGame : Mod, ISiteMaker, ISiteRules {
	/// <summary>A kind's meters (meters = { ... }): each meter's numbers, read by ReadMeter</summary>
	private void ReadKindMeters(Fields a, string where, AnimalDecl kind) {
		if (!a.Has("meters")) return;
		// A still kind may not declare meters at all, so the error names both ways out rather than
		// ignoring the table.
		if (kind.Still) throw a.Fail(where + " is still = true, a prop that never moves: it has no meters. Leave still out, or meters out", "meters");
		Fields meters = new Fields(this, a.Table("meters", MetersExample), where + ".meters", a.Call, a.CallLine, a.PathTo("meters"), "Meters");
		List<string> names = Keys(meters, "meter");
		if (names.Count == 0) throw meters.Fail(where + ".meters names at least one meter, like " + MetersExample);
		List<MeterRule> rules = new List<MeterRule>();
		foreach (string m in names) {
			// A meter name must pass Words.IsId, since it is later looked up by this exact string
			// from a:meter and from foods.
			if (!Words.IsId(m)) throw meters.Fail(where + ".meters: \"" + m + "\" must be a name of small letters, digits and _, starting with a letter, like stamina", m);
			if (meters[m].Type != LuaValueType.Table) throw meters.Fail(where + ".meters." + m + " is a table of the meter's numbers, like " + MetersExample + "; not " + Fields.Show(meters[m]), m);
			string at = where + ".meters." + m;
			// MeterFields restricts which keys a kind's meter may carry; a tuning later passes the
			// same list minus start and shown.
			Fields f = new Fields(this, meters[m].Read<LuaTable>(), at, a.Call, a.CallLine, meters.PathTo(m), "A meter", MeterFields);
			// tuning is false here, so start is read and shown is allowed, unlike in a:tune_meter.
			rules.Add(ReadMeter(f, at, new MeterRule { Name = m }, false));
		}
		kind.Meters = rules;
		kind.MoreRiding = true;
	}
	/// <summary>One meter's numbers, from a kind (with its start) or a tuning (what lays over it: no start, and an absent field is unchanged)</summary>
	private MeterRule ReadMeter(Fields f, string at, MeterRule m, bool tuning) {
		// The default is the rule's current max, which matters only for a tuning. The script gives
		// whole units from 1 to 1000000, and they are stored rounded to thousandths: max = 100
		// becomes 100000.
		double max = f.Number("max", m.Max / 1000.0, 1, 1_000_000);
		m.Max = (int)Math.Round(max * 1000);
		// For a kind, start defaults to the max and is bound to 0..max, so max = 100 with start =
		// 40.5 stores 40500.
		if (!tuning) m.Start = (int)Math.Round(f.Number("start", max, 0, max) * 1000);
		else if (f.Has("start")) throw f.Fail(at + ".start is where each animal of the kind starts; a:tune_meter changes how it goes from now: set it now with a:meter(name, value)", "start");
		if (f.Has("change")) {
			Fields ch = new Fields(this, f.Table("change", "change = { run = -10, walk = 1, stand = 6 }"), at + ".change", f.Call, f.CallLine, f.PathTo("change"), "A meter's change (a second, by what it is doing)", ChangeFields);
			// Only the doing names present are written, so on a tuning every absent one keeps the
			// value it had. Each value is bound to -1000..1000 a second: run = -10 stores -10000.
			for (int i = 0; i < 8; i++) if (ch.Has(Meters.DoingNames[i])) m.Change[i] = (int)Math.Round(ch.Number(Meters.DoingNames[i], 0, -1000, 1000) * 1000);
			if (ch.Has("ridden")) m.Ridden = (int)Math.Round(ch.Number("ridden", 0, -1000, 1000) * 1000);
		}
		// Tired: a table of below (bound by the max) and speed (a number of 0.1 to 1), or false to say the meter never tires
		if (f.Has("tired")) {
			LuaValue t = f["tired"];
			// Only false turns tiring off, stored as -1. A true is not a table, so it falls
			// through to the error below.
			if (t.Type == LuaValueType.Boolean && !t.Read<bool>()) m.TiredBelow = -1;
			else {
				if (t.Type != LuaValueType.Table) throw f.Fail(at + ".tired is tired = { below = 25, speed = 0.7 } (below 25 it goes at 0.7 of its speeds)" + (tuning ? ", or false (it never tires)" : "") + "; not " + Fields.Show(t), "tired");
				Fields tf = new Fields(this, t.Read<LuaTable>(), at + ".tired", f.Call, f.CallLine, f.PathTo("tired"), "Tired", new[] { "below", "speed" });
				// below may be left out only on a tuning whose meter already tires (TiredBelow 0
				// or more). Starting to tire from -1 needs a below.
				if (!tf.Has("below") && (!tuning || m.TiredBelow < 0)) throw tf.Fail(at + ".tired needs below, like tired = { below = 25, speed = 0.7 }", null);
				// below is bound to 0.001..max, where max is this call's max, possibly just tuned.
				double below = tf.Number("below", m.TiredBelow / 1000.0, 0.001, max);
				m.TiredBelow = (int)Math.Round(below * 1000);
				// On a tuning, speed keeps the one it had, unless that is Fix.One (full speed); a kind's speed
				// defaults to 0.5.
				m.TiredSpeed = Fix.From(tf.Number("speed", tuning && m.TiredSpeed != Fix.One ? Fix.ToFloat(m.TiredSpeed) : 0.5, 0.1, 1));
			}
		}
		// This runs even without a tired field, so a tuning that lowers max to 20 under an
		// existing below of 25 fails, pointing at max. A TiredBelow of -1 always passes.
		if (m.TiredBelow > m.Max) throw f.Fail($"{at}: its tired below {Fields.Show(m.TiredBelow / 1000.0)} is above its max {Fields.Show(max)}", f.Has("tired") ? "tired" : "max");
		if (f.Has("empty")) {
			LuaValue e = f["empty"];
			List<LuaValue> items = new List<LuaValue>();
			// A single string is taken as a one-item list, so empty = "run" works like empty = {
			// "run" }.
			if (e.Type == LuaValueType.String) items.Add(e);
			else if (e.Type == LuaValueType.Table) items.AddRange(new Fields(this, e.Read<LuaTable>(), at + ".empty", f.Call, f.CallLine, f.PathTo("empty"), "Empty", new string[0], true).List);
			else throw f.Fail(at + ".empty is what it cannot do at 0: any of " + Words.List(Array.ConvertAll(Meters.EmptyNames, x => "\"" + x + "\"")) + ", like empty = { \"run\", \"fly\" }; not " + Fields.Show(e), "empty");
			// Each name sets the bit at its index in Meters.EmptyNames. Repeating a name sets the
			// same bit again, so duplicates are harmless.
			byte bits = 0;
			foreach (LuaValue item in items) {
				string? word = item.Type == LuaValueType.String ? item.Read<string>() : null;
				int i = word != null ? Array.IndexOf(Meters.EmptyNames, word) : -1;
				if (i < 0) throw f.Fail($"{at}.empty: {Fields.Show(item)} is none of what an empty meter can stop{(word != null ? Words.Suggest(word, Meters.EmptyNames) : "")}: \"run\" (it goes at its walk), \"fly\" (it cannot take off, and one in the air comes down), \"jump\" (no jump, no take-off run), \"walk\" (it cannot move at all)", "empty");
				bits |= (byte)(1 << i);
			}
			m.Empty = bits;
		}
		// rest is in seconds from 0 to 60, stored in milliseconds. A tuning with no rest keeps the
		// current RestMs.
		m.RestMs = (int)Math.Round(f.Number("rest", m.RestMs / 1000.0, 0, 60) * 1000);
		if (f.Has("shown")) {
			// shown belongs to the kind only; whether its text key exists is checked later, in
			// CheckMinds.
			if (tuning) throw f.Fail(at + ".shown is its kind's: a bar's word stays as the kind says", "shown");
			m.Shown = f.Text("shown", "", null);
		}
		return m;
	}
	/// <summary>A kind's food table: what each item fills, by meter or health</summary>
	private void ReadKindEats(Fields a, string where, AnimalDecl kind) {
		if (!a.Has("eats")) return;
		// Like meters, food is refused for a still kind.
		if (kind.Still) throw a.Fail(where + " is still = true, a prop that never moves: it eats nothing. Leave still out, or eats out", "eats");
		Fields eats = new Fields(this, a.Table("eats", EatsExample), where + ".eats", a.Call, a.CallLine, a.PathTo("eats"), "Eats");
		List<string> names = Keys(eats, "food");
		if (names.Count == 0) throw eats.Fail(where + ".eats names at least one food, like " + EatsExample);
		// These are the meters already read into the kind, which is why meters must be read first;
		// a kind without meters gets an empty list.
		List<string> meters = kind.Meters?.ConvertAll(m => m.Name) ?? new List<string>();
		List<EatDecl> list = new List<EatDecl>();
		foreach (string food in names) {
			string at = where + ".eats." + food;
			if (eats[food].Type != LuaValueType.Table) throw eats.Fail($"{at} is a table of what it gives, like {EatsExample}; not {Fields.Show(eats[food])}", food);
			// health is added only to the candidate list used for suggestions and messages; it is
			// not a meter.
			List<string> fills = new List<string>(meters) { "health" };
			Fields f = new Fields(this, eats[food].Read<LuaTable>(), at, a.Call, a.CallLine, eats.PathTo(food), "A food");
			EatDecl e = new EatDecl { Item = food, Line = eats.Line(food) };
			List<string> given = new List<string>(f.Names);
			// Sorting ordinally makes the order of Gives, and which bad key is reported first,
			// independent of the Lua table's iteration order.
			given.Sort(StringComparer.Ordinal);
			foreach (string k in given) {
				// Health is bound to 0..1000000, while a meter's fill is bound to
				// -1000000..1000000, so a food can drain a meter but not hurt health.
				if (k == "health") e.Health = f.Number("health", 0, 0, 1_000_000);
				else {
					// The message differs by case: a kind with meters gets a suggestion among
					// them, and a kind with none is shown how to declare one.
					if (!meters.Contains(k)) throw f.Fail(meters.Count != 0 ? $"{at}.{k} is none of its meters{Words.Suggest(k, fills)}; a food fills {Words.List(fills)}" : $"{at}.{k}: a {kind.Name} has no meters; a food fills the meters its kind declares (meters = {{ {(Words.IsId(k) ? k : "stamina")} = {{ max = 100 }} }}) and health", k);
					e.Gives.Add((k, f.Number(k, 0, -1_000_000, 1_000_000)));
				}
			}
			list.Add(e);
		}
		kind.Eats = list;
		kind.MoreRiding = true;
	}
	/// <summary>A kind's remembered names, each with where it starts: a number, true or false, a player, or one of the level's names</summary>
	private void ReadKindRemembers(Fields a, string where, AnimalDecl kind) {
		if (!a.Has("remembers")) return;
		Fields rem = new Fields(this, a.Table("remembers", RemembersExample), where + ".remembers", a.Call, a.CallLine, a.PathTo("remembers"), "");
		List<string> names = Keys(rem, "remembered name");
		if (names.Count == 0) throw rem.Fail(where + ".remembers names at least one thing, like " + RemembersExample);
		List<MemoryName> forms = new List<MemoryName>();
		foreach (string m in names) {
			if (!Words.IsId(m)) throw rem.Fail(where + ".remembers: \"" + m + "\" must be a name of small letters, digits and _, starting with a letter, like owner or trust", m);
			LuaValue value = rem[m];
			MemoryValue start;
			if (value.Type == LuaValueType.Number) {
				double n = value.Read<double>();
				// Infinity is also refused here, since its absolute value exceeds the bound.
				if (double.IsNaN(n) || Math.Abs(n) > 1_000_000_000) throw rem.Fail($"{where}.remembers.{m}: a remembered number is from -1000000000 to 1000000000, not {Fields.Show(value)}", m);
				start = MemoryValue.Number(n);
			} else if (value.Type == LuaValueType.Boolean) start = MemoryValue.Yes(value.Read<bool>());
			else if (value.Type == LuaValueType.String && value.Read<string>() == PlayerWord) start = MemoryValue.Nobody;
			else if (value.Type == LuaValueType.String) start = MemoryValue.Named(value.Read<string>());
			else throw rem.Fail($"{where}.remembers.{m} starts as a number, true or false, \"player\" (a player, kept by who they are), or one of the level's names in quotes, like {RemembersExample}; not {Fields.Show(value)}", m);
			// The line is kept so CheckMinds can point at this name if its starting word is not
			// one of the level's.
			forms.Add(new MemoryName { Name = m, Start = start, Line = rem.Line(m) });
		}
		kind.Remembers = forms;
		kind.MoreRiding = true;
	}
	/// <summary>The defs' part of one declared kind's brain: its rules copied into its def, its food references in the level's items</summary>
	private void DefineMinds(Definitions defs, AnimalDecl k, AnimalDef def) {
		// Each meter rule goes through Copy, while the remembers list is assigned as the same list
		// reference.
		def.Meters = k.Meters?.ConvertAll(m => m.Copy());
		def.Remembers = k.Remembers;
		if (k.Eats == null) return;
		def.Eats = new List<FoodRule>();
		foreach (EatDecl e in k.Eats) {
			ItemDef? item = defs.Item(e.Item);
			// A food is only resolved against the level's items here, since items may be declared
			// after animals.
			if (item == null) throw new ScriptFail($"animals.{k.Name}.eats.{e.Item} is not an item of the level{Words.Suggest(e.Item, defs.Items.ConvertAll(i => i.Name))}: a food is an item, declared in items {{ {(Words.IsId(e.Item) ? e.Item : "hay")} = {{ ... }} }}", e.Line);
			FoodRule food = new FoodRule { Item = item.Id, Health = e.Health };
			// Meter names become indices into def.Meters. ReadKindEats already checked each name
			// against kind.Meters, and def.Meters holds those rules in the same order. Fills are
			// scaled to thousandths: 2.5 becomes 2500.
			foreach ((string meter, double v) in e.Gives) food.Gives.Add(((int)def.Meters!.FindIndex(m => m.Name == meter), (int)Math.Round(v * 1000)));
			def.Eats.Add(food);
		}
	}
	/// <summary>The checks across the files that cannot be made one by one: the level's most meters and its most remembered names together (the bound is on them, not on each kind), a shown meter's one of the level's own texts, and a remembered name's starting name one the level names</summary>
	private void CheckMinds(Definitions defs) {
		int meters = 0;
		int remembered = 0;
		foreach (AnimalDecl k in Declared.Animals) {
			meters += k.Meters?.Count ?? 0;
			remembered += k.Remembers?.Count ?? 0;
			// An empty Shown means no bar word and is not checked against texts.
			if (k.Meters != null) foreach (MeterRule m in k.Meters) if (m.Shown.Length > 0 && !Declared.Texts.ContainsKey(m.Shown)) throw new ScriptFail($"animals.{k.Name}.meters.{m.Name}.shown \"{m.Shown}\" is not a key of texts{Words.Suggest(m.Shown, Declared.Texts.Keys)}: the bar's word is the level's own, like texts {{ {(Words.IsId(m.Shown) ? m.Shown : "stamina_word")} = \"Stamina\" }}", 0);
			if (k.Remembers != null) foreach (MemoryName m in k.Remembers) if (m.Start.Kind == MemoryKind.Word && !levelWords.Contains(m.Start.Word)) throw new ScriptFail($"animals.{k.Name}.remembers.{m.Name} starts as \"{m.Start.Word}\", which is none of the level's names{Words.Suggest(m.Start.Word, levelWords)}. A remembered word is the name of an item, a block, a kit, a counter, a kind of animal, a team or a text's key (or \"none\"), and \"player\" keeps a player", m.Line);
		}
		// The sum covers all kinds: two kinds with 200 and 100 meters give 300 and fail, though
		// each is under 256 alone.
		if (meters > 256) throw new ScriptFail($"the level's kinds have {meters} meters together; a level has at most 256 (the bound is on them all, not on each kind)", 0);
		if (remembered > 256) throw new ScriptFail($"the level's kinds remember {remembered} names together; a level's kinds remember at most 256 (the bound is on them all, not on each kind)", 0);
	}
	/// <summary>a:meter, a:tune_meter and a:feed: the rules read and change one animal's meters and feed it</summary>
	private void MindsAnimalLanguage(Dictionary<string, LuaValue> methods) {
		methods["meter"] = AnimalMethod("meter", "a:meter(\"stamina\")", (ctx, a) => {
			int i = MeterOf(a, Argument(ctx, 1), "a:meter(name [, value])", out AnimalDef kind);
			LuaValue v = Argument(ctx, 2);
			// With no value this is a read. It is allowed for any animal, even outside this site's
			// own, and gives nil for a gone animal.
			if (v.Type == LuaValueType.Nil) return a.Animal.Gone ? LuaValue.Nil : a.Animal.Meter(kind.Meters![i].Name);
			// Only setting is guarded: when copy is set, the animal must be among own.
			if (copy != null && !own.Contains(a.Animal)) throw new ScriptFail("a:meter: that animal is not this site's: a site's rules set the meters of the site's own animals");
			// NaN is refused; any other number is handed to SetMeter.
			if (v.Type != LuaValueType.Number || double.IsNaN(v.Read<double>())) throw new ScriptFail("a:meter(name, value) sets a meter to a number (held between 0 and its max), like a:meter(\"" + kind.Meters![i].Name + "\", 50); not " + Fields.Show(v));
			double now = v.Read<double>();
			// A gone animal's set is silently dropped, still after the name and value were
			// validated.
			if (!a.Animal.Gone) Engine("a:meter", () => a.Animal!.SetMeter(kind.Meters[i].Name, now));
			return LuaValue.Nil;
		});
		methods["tune_meter"] = AnimalMethod("tune_meter", "a:tune_meter(\"stamina\", { change = { run = -20 } })", (ctx, a) => {
			// Unlike a:meter, the ownership guard comes first, since a:tune_meter has no read
			// form.
			if (copy != null && !own.Contains(a.Animal)) throw new ScriptFail("a:tune_meter: that animal is not this site's: a site's rules tune the meters of the site's own animals");
			int i = MeterOf(a, Argument(ctx, 1), "a:tune_meter(name, { change = { run = -20 }, rest = 4, tired = { below = 40, speed = 0.6 }, empty = { \"run\" }, max = 150 })", out AnimalDef kind);
			string name = kind.Meters![i].Name;
			LuaValue v = Argument(ctx, 2);
			MeterRule? laid = null;
			if (v.Type == LuaValueType.Table) {
				// ReadMeter writes into the rule it is given and returns it, so it gets a Copy of
				// the animal's current rule (the kind's, if the animal is gone).
				MeterRule was = (a.Animal.Gone ? kind.Meters[i] : a.Animal.MeterRuleOf(name)).Copy();
				// The caller's script line is used for errors, and start and shown are not allowed
				// keys.
				Fields f = new Fields(this, v.Read<LuaTable>(), "a:tune_meter(\"" + name + "\")", "a:tune_meter", script.CallerLine(), null, "A meter's tuning", MeterFields.Where(x => x != "start" && x != "shown").ToArray());
				// A nil second argument leaves laid null, and that null is what TuneMeter
				// receives.
				laid = ReadMeter(f, "a:tune_meter(\"" + name + "\")", was, true);
			} else if (v.Type != LuaValueType.Nil) throw new ScriptFail($"{"a:tune_meter(name, { change = { run = -20 }, rest = 4, tired = { below = 40, speed = 0.6 }, empty = { \"run\" }, max = 150 })"} lays these over its kind's meter; a:tune_meter(\"{name}\") gives its kind's back; not {Fields.Show(v)}");
			if (!a.Animal.Gone) Engine("a:tune_meter", () => a.Animal!.TuneMeter(name, laid));
		});
		methods["feed"] = AnimalMethod("feed", "a:feed(\"hay\")", (ctx, a) => {
			if (copy != null && !own.Contains(a.Animal)) throw new ScriptFail("a:feed: that animal is not this site's: a site's rules feed the site's own animals");
			LuaValue v = Argument(ctx, 1);
			AnimalDef? kind = KindOf(a.Animal);
			string? item = v.Type == LuaValueType.String ? v.Read<string>() : null;
			// The kind's foods are turned back into item names only for messages; an id with no
			// item shows as "?".
			List<string> eats = kind?.Eats?.ConvertAll(f => match!.Defs.Items.Find(i => i.Id == f.Item)?.Name ?? "?") ?? new List<string>();
			if (item == null) throw new ScriptFail("a:feed(item) feeds it a food its kind eats, by the item's name in quotes, like a:feed(\"" + (eats.Count > 0 ? eats[0] : "hay") + "\"); not " + Fields.Show(v));
			ItemDef? def = match!.Defs.Item(item);
			// This fails for an unknown item and for a known item the kind does not eat.
			if (def == null || kind?.Food(def.Id) == null) throw new ScriptFail(eats.Count != 0 ? $"a:feed(\"{item}\"): a {kind!.Name} does not eat {item}{Words.Suggest(item, eats)}; it eats {Words.List(eats)}" : $"a:feed(\"{item}\"): a {kind?.Name ?? "kind"} eats nothing: what it eats is its kind's {EatsExample}");
			if (!a.Animal.Gone) Engine("a:feed", () => a.Animal!.Feed(def.Id));
		});
	}
	/// <summary>
	/// An out-of-range kind index gives null rather than throwing, and callers fall back to "kind"
	/// in their messages.
	/// </summary>
	private AnimalDef? KindOf(IMatchAnimal a) => a.Kind >= 0 && a.Kind < match!.Defs.Animals.Count ? match.Defs.Animals[a.Kind] : null;
	/// <summary>The index of one animal's named meter, for the meter functions</summary>
	private int MeterOf(LuaAnimal a, LuaValue v, string call, out AnimalDef? kind) {
		kind = KindOf(a.Animal);
		List<string> names = kind?.Meters?.ConvertAll(m => m.Name) ?? new List<string>();
		string? name = v.Type == LuaValueType.String ? v.Read<string>() : null;
		if (name == null) throw new ScriptFail($"{call}: name is one of its meters' names in quotes, like \"{(names.Count > 0 ? names[0] : "stamina")}\"; not {Fields.Show(v)}");
		// The index is into the kind's Meters list, in declaration order, and is reused to pick
		// kind.Meters[i] by the caller.
		int i = names.IndexOf(name);
		if (i < 0) throw new ScriptFail(names.Count != 0 ? $"{call}: a {kind!.Name} has no meter \"{name}\"{Words.Suggest(name, names)}; its meters are {Words.List(names)}" : $"{call}: a {kind?.Name ?? "kind"} has no meters: give its kind {MetersExample}");
		return i;
	}
	/// <summary>The metatable of a player who is away: only .name and .here (false) can be read, and nothing can be changed</summary>
	private void MindsLanguage() {
		awayMeta[(LuaValue)"__index"] = (LuaValue)new LuaFunction("away", (ctx, _) => {
			LuaAway away = ctx.GetArgument<LuaAway>(0);
			LuaValue k = ctx.GetArgument(1);
			// A key that is not a string is shown via Fields.Show, so it can only fall through to
			// the error.
			string key = k.Type == LuaValueType.String ? k.Read<string>() : Fields.Show(k);
			if (key == "here") return new ValueTask<int>(ctx.Return((LuaValue)false));
			if (key == "name") return new ValueTask<int>(ctx.Return((LuaValue)away.Name));
			throw new ScriptFail(away.Name + " is away (not in the match now): of a player an animal remembers while they are away, only .name and .here (false) can be read; when they come back it is them again");
		});
		awayMeta[(LuaValue)"__newindex"] = (LuaValue)new LuaFunction("away=", (_, _) => throw new ScriptFail("a player who is away cannot be changed"));
		awayMeta[(LuaValue)"__tostring"] = (LuaValue)new LuaFunction("away", (ctx, _) => new ValueTask<int>(ctx.Return((LuaValue)(ctx.GetArgument<LuaAway>(0).Name + " (away)"))));
		// A string __metatable makes getmetatable return "locked" and setmetatable fail, so
		// scripts cannot swap these handlers.
		awayMeta[(LuaValue)"__metatable"] = (LuaValue)"locked";
	}
	/// <summary>An animal's memory table, one per animal: reading and writing a name goes through the names its kind remembers</summary>
	private LuaValue AnimalMemory(LuaAnimal a) {
		if (copy != null && !own.Contains(a.Animal)) throw new ScriptFail("a.memory: that animal is not this site's: a site's rules read and write the memory of the site's own animals");
		// One table per animal is cached, so a.memory returns the same table each time for a
		// living animal.
		if (animalMemories.TryGetValue(a.Animal, out LuaTable? t)) return t;
		// Past 256 cached tables, only gone animals are dropped, so the cache can stay above 256
		// when all are alive.
		if (animalMemories.Count > 256) foreach (IMatchAnimal g in animalMemories.Keys.Where(x => x.Gone).ToArray()) animalMemories.Remove(g);
		// The animal is held in a local captured by both handlers, so the table stays tied to this
		// animal.
		IMatchAnimal animal = a.Animal;
		t = new LuaTable();
		// Reads turn a player value through PlayerRemembered and any other through ToLua. Writes
		// pick the conversion by how the name started: a player start goes through
		// PlayerToRemember, and anything else through AnimalWord.
		t.Metatable = Locked(
			(ctx, key) => { (Memory memory, int i) = AnimalRemembered(animal, key); if (memory[i].Kind != MemoryKind.Player) return ToLua(memory[i]); MemoryValue v = memory[i]; return PlayerRemembered(v); },
			(ctx, key, value) => { (Memory memory, int i) = AnimalRemembered(animal, key); MemoryName name = memory.Names[i]; memory.Set(i, name.Start.Kind == MemoryKind.Player ? PlayerToRemember(name, value) : AnimalWord(name, value)); });
		animalMemories[animal] = t;
		return t;
	}
	/// <summary>An animal's memory and the slot of one remembered name, or a ScriptFail when there is none</summary>
	private (Memory, int) AnimalRemembered(IMatchAnimal animal, LuaValue key) {
		// InMatch is checked on every read and write, not only when the table is made.
		InMatch("a.memory");
		AnimalDef? kind = KindOf(animal);
		string name = key.Type == LuaValueType.String ? key.Read<string>() : Fields.Show(key);
		// A gone animal is reported as gone, and a present one with no Memory as remembering
		// nothing.
		Memory? memory = animal.Gone ? null : animal.Memory;
		if (memory == null) throw new ScriptFail(animal.Gone ? $"a.memory.{name}: that {kind?.Name ?? "animal"} is no longer in the match" : $"a.memory.{name}: a {kind?.Name ?? "kind"} remembers nothing. Give its kind {RemembersExample}");
		int i = memory.IndexOf(name);
		if (i >= 0) return (memory, i);
		// Unknown names list the kind's remembered names and point to where new ones are declared.
		List<string> names = memory.Names.ConvertAll(n => n.Name);
		throw new ScriptFail($"a.memory.{name}: a {kind?.Name ?? "kind"} remembers no '{name}'{Words.Suggest(name, names)}; it remembers {Words.List(names)}. A new name is declared in its kind's remembers = {{ ... }}");
	}
}
