/*
 * Binds the Lua methods that let scripts give animals items to hold, put shields in a player's off
 * hand, and play, change and stop sounds, and reads back what is held. It also handles bodies
 * drawn from the kit and collects the declarations into name-sorted lists and a per-file summary.
 * Light colours on blocks and their states are checked here too. The static entry points read a
 * game file and build instances, and they pass per-thread limits through to Script. Each script
 * call checks all of its arguments first and only then makes its one Engine call, so a call that
 * fails changes nothing in the match.
 */
using Lua;
using Lua.Standard;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Vellevan.Api;
using Vellevan.Core;

namespace Vellevan.Scripting
{
	public sealed partial class LuaGame : Mod, ISiteMaker, ISiteRules
	{
		private void HoldingLanguage(Dictionary<string, LuaValue> methods)
		{
			methods["hold"] = AnimalMethod("hold", "a:hold(\"axe\")", delegate (LuaFunctionExecutionContext ctx, LuaAnimal a)
			{
				// When copy is set, the animal must be one of own; when copy is null, any animal
				// passes this check.
				if (copy != null && !own.Contains(a.Animal))
				{
					throw new ScriptFail("a:hold: that animal is not this site's: a site's rules give things to hold to the site's own animals (those its structure or its rules put)");
				}
				// A string puts one item in the right hand, a table names the hands, and nil
				// leaves both right and left null, so Hold gets two nulls.
				LuaValue luaValue = Argument(ctx, 1);
				ItemDef right = null;
				ItemDef left = null;
				if (luaValue.Type == LuaValueType.String)
				{
					right = MatchHeld(luaValue, "a:hold(item)", "a:hold(\"axe\")");
				}
				else if (luaValue.Type == LuaValueType.Table)
				{
					LuaTable luaTable = luaValue.Read<LuaTable>();
					foreach (KeyValuePair<LuaValue, LuaValue> item in luaTable)
					{
						// A key that is not a string leaves text null, so the error shows the key
						// through Fields.Show and gives no suggestion.
						string text = ((item.Key.Type == LuaValueType.String) ? item.Key.Read<string>() : null);
						if (text != "right" && text != "left")
						{
							throw new ScriptFail(string.Format("a:hold({{ ... }}): {0} is not a hand{1}; the hands are right and left, like a:hold({{ right = \"sword\", left = \"shield\" }})", text ?? Fields.Show(item.Key), (text == null) ? "" : Words.Suggest(text, HoldsFields)));
						}
						ItemDef itemDef = MatchHeld(item.Value, "a:hold({ " + text + " = ... })", "a:hold({ right = \"sword\", left = \"shield\" })");
						if (text == "right")
						{
							right = itemDef;
						}
						else
						{
							left = itemDef;
						}
					}
				}
				else if (luaValue.Type != LuaValueType.Nil)
				{
					throw new ScriptFail("a:hold(item) gives it something to hold, like a:hold(\"axe\") or a:hold({ right = \"sword\", left = \"shield\" }); a:hold() takes it away; not " + Fields.Show(luaValue));
				}
				// Every hand has been matched by this point, so a bad item in either hand throws
				// before Holder is reached.
				Engine("a:hold", delegate
				{
					Holder().Hold(a.Animal, right, left);
				});
			});
		}

		private LuaValue AnimalHolding(LuaAnimal a, bool left)
		{
			// Returns nil when the animal is gone or the match does not implement IHoldingMatch;
			// otherwise it gives the shown name of the item in the right hand, or in the left when
			// left is true.
			if (a.Animal.Gone || !(match is IHoldingMatch holdingMatch))
			{
				return LuaValue.Nil;
			}
			ItemDef itemDef = holdingMatch.Held(a.Animal, left);
			return (itemDef != null) ? ShownName(itemDef.Name) : LuaValue.Nil;
		}

		private void HoldingMethods(Dictionary<string, LuaValue> methods)
		{
			methods["shield"] = Method("shield", "p:shield(\"round_shield\")", delegate (LuaFunctionExecutionContext ctx, LuaPlayer p)
			{
				// A missing argument counts as nil, so p:shield() and p:shield(nil) both empty the
				// off hand.
				LuaValue luaValue = (ctx.HasArgument(1) ? ctx.GetArgument(1) : LuaValue.Nil);
				if (luaValue.Type == LuaValueType.Nil)
				{
					Engine("p:shield", delegate
					{
						Holder().SetOffHand(p.Player, null);
					});
				}
				else
				{
					// The level's shield names are gathered before the type check, so the same
					// list can give suggestions and list every shield in the error.
					List<string> shapes = match.Defs.Items.FindAll((ItemDef i) => i.Kind == ItemKind.Shield).ConvertAll((ItemDef i) => ShownName(i.Name));
					if (luaValue.Type != LuaValueType.String)
					{
						throw new ScriptFail("p:shield(name) puts a shield of the level's in their off hand, like p:shield(\"round_shield\"); p:shield() takes it away; not " + Fields.Show(luaValue));
					}
					string text = luaValue.Read<string>();
					// Named resolves the text against any item the level defines; the kind is
					// checked only after that, so an item that exists but is not a shield gets the
					// "not a shield" message.
					ItemDef item = match.Defs.Item(Named(text, (string n) => match.Defs.Item(n) != null, "p:shield"));
					if (item == null || item.Kind != ItemKind.Shield)
					{
						throw new ScriptFail(string.Concat($"p:shield: \"{text}\" is {((item == null) ? "not one of the level's items" : "not a shield")}{Words.Suggest(text, shapes)}", (shapes.Count > 0) ? ("; its shields are " + Words.List(shapes)) : "; declare one, like items { shield = { kind = \"shield\", block = 0.7, look = \"round_shield\" } }"));
					}
					Engine("p:shield", delegate
					{
						Holder().SetOffHand(p.Player, item);
					});
				}
			});
		}

		private LuaValue OffHandName(LuaPlayer p)
		{
			// Unlike AnimalHolding there is no Gone check here; only a match without IHoldingMatch
			// gives nil.
			if (!(match is IHoldingMatch holdingMatch))
			{
				return LuaValue.Nil;
			}
			ItemDef itemDef = holdingMatch.OffHand(p.Player);
			return (itemDef != null) ? ShownName(itemDef.Name) : LuaValue.Nil;
		}

		private static List<string> GameBodies()
		{
			// Kit body names come first in their own order, then each figure name not already in
			// the list, so a name found in both sources appears once.
			List<string> list = new List<string>(KitBodies.Names);
			string[] names = Figures.Names;
			foreach (string item in names)
			{
				if (!list.Contains(item))
				{
					list.Add(item);
				}
			}
			return list;
		}

		private static bool GameBody(string name)
		{
			return KitBodies.Has(name) || Figures.Has(name);
		}

		public IReadOnlyCollection<string> KitBodiesTaken => kitBodies;

		private Figure KitBody(string name)
		{
			// Returns null when the kit has no body by this name. Otherwise the name is recorded
			// in the level's set when level is set, so a site's kit use is counted on its level,
			// and the figure is remembered here so ReadKitBodiesAgain can tell kit figures apart.
			Figure figure = KitPieces.Body(name);
			if (figure == null)
			{
				return null;
			}
			(level ?? this).kitBodies.Add(name);
			kitFigures.Add(figure);
			return figure;
		}

		private bool WritesBody(string name)
		{
			// True when this script declares a body with the name, or when its level declares one.
			if (!Declared.Bodies.Exists((BodyDecl b) => b.Name == name))
			{
				if (level != null)
				{
					return level.Declared.Bodies.Exists((BodyDecl b) => b.Name == name);
				}
				return false;
			}
			return true;
		}

		private void ReadKitBodiesAgain()
		{
			// Switches to the invariant culture while kinds are re-read, so culture-sensitive
			// number text inside ReadKind uses '.' decimals. The finally block puts the caller's
			// culture back even if ReadKind throws.
			CultureInfo currentCulture = CultureInfo.CurrentCulture;
			CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
			try
			{
				for (int i = 0; i < Declared.Animals.Count; i++)
				{
					AnimalDecl animalDecl = Declared.Animals[i];
					// Only a kind that has a figure, no Like, a figure that came from the kit, a
					// body the script itself writes, and a kept raw table is read again. It then
					// replaces the entry at the same index, so the declared body takes the place
					// of the kit one.
					if (animalDecl.Figure != null && animalDecl.Like == null && kitFigures.Contains(animalDecl.Figure) && WritesBody(animalDecl.Body) && rawKinds.TryGetValue(animalDecl.Name, out var value))
					{
						Fields f = new Fields(this, value.Table, "animals." + animalDecl.Name, value.Call, value.CallLine, value.Path, "A kind of animal", AnimalKindFields, list: false);
						Declared.Animals[i] = ReadKind(f, animalDecl.Name);
					}
				}
			}
			finally
			{
				CultureInfo.CurrentCulture = currentCulture;
			}
			// Only the level (level is null) removes the names it writes itself from kitBodies, so
			// KitNotes leaves out bodies that the script replaced.
			if (level == null)
			{
				kitBodies.RemoveWhere(WritesBody);
			}
		}

		private bool WritesKitBody()
		{
			// True when any declared body has the same name as a kit body.
			return Declared.Bodies.Exists((BodyDecl b) => KitBodies.Has(b.Name));
		}

		public List<string> KitNotes()
		{
			List<string> list = new List<string>();
			// One note for each kit body taken, telling how to copy that body into the level.
			foreach (string kitBody in kitBodies)
			{
				list.Add(string.Concat($"body {kitBody} comes from the kit: ./vellevan kit add {kitBody} brings the {kitBody} whole into the level (animals/{kitBody}.lua: its body, its states and its voice, ", "with its skins), to use its kinds or change it"));
			}
			return list;
		}

		public Dictionary<string, string> Contents()
		{
			// Grouped by file index, then by kind, then by name. All three levels are sorted, so
			// the output text does not depend on the order of the dictionaries.
			SortedDictionary<int, SortedDictionary<string, SortedSet<string>>> byFile = new SortedDictionary<int, SortedDictionary<string, SortedSet<string>>>();
			// Each key is (kind, name) and its int value goes to Churned, which fills byFile.
			foreach (KeyValuePair<(string, string), int> declaredName in declaredNames)
			{
				Churn(declaredName.Value, declaredName.Key.Item1, declaredName.Key.Item2);
			}
			foreach (KeyValuePair<string, int> item in declaredAt)
			{
				// Of declaredAt, only keys with a "kit " or "menu " prefix count; the prefix
				// becomes the kind, so "kit fox" is filed as kind "kit" with the name "fox".
				if (item.Key.StartsWith("kit ", StringComparison.Ordinal))
				{
					Churn(item.Value, "kit", item.Key.Substring(4));
				}
				else if (item.Key.StartsWith("menu ", StringComparison.Ordinal))
				{
					Churn(item.Value, "menu", item.Key.Substring(5));
				}
			}
			Dictionary<string, string> dictionary = new Dictionary<string, string>();
			foreach (KeyValuePair<int, SortedDictionary<string, SortedSet<string>>> item2 in byFile)
			{
				// byFile keys are used as indexes into paths; a key with no matching path is
				// skipped.
				if (item2.Key >= paths.Count)
				{
					continue;
				}
				List<string> list = new List<string>();
				foreach (KeyValuePair<string, SortedSet<string>> item3 in item2.Value)
				{
					// Each kind becomes "kind a, b", and the kinds of a file are joined with "; ",
					// for example "blocks lamp, stone; kit fox".
					list.Add(item3.Key + " " + string.Join(", ", item3.Value));
				}
				dictionary[paths[item2.Key]] = string.Join("; ", list);
			}
			return dictionary;

			void Churn(int line, string kind, string name) => Churned(line, kind, name, byFile);
		}

		private void InNameOrder()
		{
			// Each declaration list is reordered in place by ByName.
			ue(Declared.Blocks, (BlockDecl b) => b.Name);
			ue(Declared.Items, (ItemDecl i) => i.Name);
			ue(Declared.Pickups, (PickupDecl p) => p.Name);
			ue(Declared.Counters, (CounterDecl c) => c.Name);
			ue(Declared.Sounds, (MadeSoundDef s) => s.Name);
			ue(Declared.Effects, (EffectDef e) => e.Name);
			ue(Declared.Bodies, (BodyDecl b) => b.Name);
			ue(Declared.Animals, (AnimalDecl a) => a.Name);
			ue(Declared.Structures, (StructureDecl s) => s.Name);
			ue(Declared.Trees, (TreeDecl t) => t.Name);
			ue(Declared.Recipes, (RecipeDecl r) => r.Name);
			ue(Declared.Menus, (MenuDecl m) => m.Name);
			ue(Declared.Moves, (MoveDecl m) => m.Name);
			// Shapes are split into those not of a block and those of a block, each part is
			// sorted, and the list is rebuilt with the non-block shapes first.
			List<ShapeDecl> source = Declared.Shapes.FindAll((ShapeDecl s) => !s.OfBlock);
			List<ShapeDecl> source2 = Declared.Shapes.FindAll((ShapeDecl s) => s.OfBlock);
			ue(source, (ShapeDecl s) => s.Name);
			ue(source2, (ShapeDecl s) => s.Name);
			Declared.Shapes.Clear();
			Declared.Shapes.AddRange(source);
			Declared.Shapes.AddRange(source2);

			static void ue<T>(List<T> list, Func<T, string> name) => ByName(list, name);
		}

		private static int ReadLightColour(Fields f, string where)
		{
			// Returns -1 when there is no field, so callers test LightColour >= 0 for "has a
			// colour".
			if (!f.Has("light_colour"))
			{
				return -1;
			}
			LuaValue luaValue = f["light_colour"];
			string text = ((luaValue.Type == LuaValueType.String) ? luaValue.Read<string>() : null);
			if (text == null || !Words.Colour(text, out var value, named: true))
			{
				throw f.Fail(where + ".light_colour is the colour of the light it gives, written \"#RRGGBB\" like \"#FF9040\", or named: " + Words.List(Words.ColourNames) + ((text != null) ? Words.Suggest(text, Words.ColourNames) : "") + "; not " + Fields.Show(luaValue), "light_colour");
			}
			// Only the low 24 bits are checked and returned: "#FF9040" gives 0xFF9040, which is
			// 16748608, while "#000000" gives 0 and is rejected as black.
			if ((value & 0xFFFFFF) == 0)
			{
				throw f.Fail(where + ".light_colour \"" + text + "\" is black, which is no light at all: give it a colour, like \"#FF9040\", or take light away", "light_colour");
			}
			return value & 0xFFFFFF;
		}

		private static void CheckLightColours(Fields f, string name, BlockDecl made)
		{
			// A block colour needs light on the block or on at least one of its states.
			if (made.LightColour >= 0 && made.Light <= 0 && !made.States.Exists((StateDecl s) => s.Light > 0))
			{
				throw f.Fail("blocks." + name + ".light_colour is the colour of the light it gives, and it gives none: give it light = 12 too, like lamp = { look = \"lamp\", light = 12, light_colour = \"#FF9040\" }", "light_colour");
			}
			foreach (StateDecl state in made.States)
			{
				// A negative state light means the state uses the block's light. With block light
				// 12, a coloured state with light -1 passes (12); with light 0 it fails.
				if (state.LightColour >= 0 && ((state.Light >= 0) ? state.Light : made.Light) <= 0)
				{
					throw f.Fail($"blocks.{name}.{state.Name}.light_colour is the colour of the light it gives in that state, and it gives none there: give the state light = 12 too", state.Name);
				}
			}
		}

		private bool UsesLightColour()
		{
			// Any colour on a block, a block state or an effect, or a mood that sets indoors,
			// counts as a use before any source text is scanned.
			if (Declared.Blocks.Exists((BlockDecl b) => b.LightColour >= 0 || b.States.Exists((StateDecl s) => s.LightColour >= 0)) || Declared.Effects.Exists((EffectDef e) => e.LightColour >= 0))
			{
				return true;
			}
			if (Declared.Mood != null && Declared.Mood.Indoors.HasValue)
			{
				return true;
			}
			// The text scan runs once, and its result is cached in namesIndoors; with no Source
			// the cache stays false.
			if (!namesIndoors.HasValue)
			{
				namesIndoors = false;
				if (Source != null)
				{
					foreach (LevelSource.File all in Source.All)
					{
						// Comments are removed first. The pattern needs "mood", an optional "(", a
						// "{", then "indoors =" before any "}". The (?!=) keeps a comparison such
						// as "indoors ==" from counting.
						if (Regex.IsMatch(SourceMap.WithoutComments(all.Text), "\\bmood\\s*\\(?\\s*\\{[^}]*\\bindoors\\s*=(?!=)"))
						{
							namesIndoors = true;
							break;
						}
					}
				}
			}
			return namesIndoors.Value;
		}

		private LuaValue PlayHow(string name, LuaTable how)
		{
			SoundAt at = new SoundAt
			{
				Where = SoundWhere.Ears
			};
			// Defaults: heard at the ears, played once, full volume, pitch as made, and a reach of
			// 28 blocks.
			bool loop = false;
			float volume = 1f;
			float pitch = 1f;
			float reach = 28f;
			foreach (KeyValuePair<LuaValue, LuaValue> item in how)
			{
				string text = (item.Key.TryRead<string>(out var value) ? value : null);
				// Each key must be a string listed in SoundPlayFields; anything else stops the
				// call before any option is used.
				if (text == null || Array.IndexOf(SoundPlayFields, text) < 0)
				{
					throw new ScriptFail($"play(\"{name}\", {{ ... }}): {((text != null) ? ("'" + text + "'") : Fields.Show(item.Key))} is not one of its options{((text != null) ? Words.Suggest(text, SoundPlayFields) : "")}; they are {Words.List(SoundPlayFields)}, like {PlayExample}");
				}
				LuaValue value2 = item.Value;
				switch (text)
				{
				case "at":
					at = SoundPlace(value2, name);
					continue;
				case "loop":
					if (value2.Type != LuaValueType.Boolean)
					{
						throw new ScriptFail("play(\"" + name + "\", { loop = ... }) is true or false, not " + Fields.Show(value2));
					}
					loop = value2.Read<bool>();
					continue;
				case "volume":
					volume = (float)Option(value2, name, "volume", 0.0, 1.0, "0 to 1, of the level's own loudness");
					continue;
				case "pitch":
					pitch = (float)Option(value2, name, "pitch", 0.25, 4.0, "0.25 to 4 (1: as made)");
					continue;
				case "reach":
					reach = (float)Option(value2, name, "reach", 8.0, 96.0, "8 to 96 blocks, where it is gone");
					continue;
				default:
					continue;
				}
			}
			// A table that gives neither at nor loop would be a plain play, so it is refused.
			if (!loop && at.Where == SoundWhere.Ears)
			{
				throw new ScriptFail($"play(\"{name}\", {{ ... }}) without at or loop is play(\"{name}\"): say where it is heard (at = p, at = a, at = {{ x, y, z }}) or loop = true");
			}
			int id = 0;
			Engine("play", delegate
			{
				// id is captured by the closure; the handle below holds whatever id has after
				// Engine returns.
				id = match.PlaySoundAt(name, at, volume, pitch, reach, loop);
			});
			// A one-shot sound gives nil. A looping one gives a LuaSound handle that shares the
			// single cached metatable.
			if (!loop)
			{
				return LuaValue.Nil;
			}
			return new LuaValue(new LuaSound
			{
				Id = id,
				Name = name,
				Metatable = SoundMeta()
			});
		}

		private double Option(LuaValue v, string name, string field, double min, double max, string range)
		{
			if (v.Type != LuaValueType.Number)
			{
				throw new ScriptFail($"play(\"{name}\", {{ {field} = ... }}) is a number, {range}; not {Fields.Show(v)}");
			}
			double num = v.Read<double>();
			// NaN is tested on its own because every comparison with NaN is false, so it would
			// pass both bounds. The bounds are inclusive: a volume of 0 or 1 passes, 1.5 fails.
			if (double.IsNaN(num) || num < min || num > max)
			{
				throw new ScriptFail($"play(\"{name}\", {{ {field} = {Fields.Show(v)} }}): {field} is {range}");
			}
			return num;
		}

		private SoundAt SoundPlace(LuaValue v, string name)
		{
			// A player is tried first, then an animal, then a place. A player must be in this site
			// and an animal must not be gone.
			if (v.TryRead<LuaPlayer>(out var value))
			{
				if (!InSite(value.Player))
				{
					throw new ScriptFail("play(\"" + name + "\", { at = p }): that player is not in this site: a site's rules play at the players inside it");
				}
				return new SoundAt
				{
					Where = SoundWhere.Player,
					Body = value.Player.Id
				};
			}
			if (v.TryRead<LuaAnimal>(out var value2))
			{
				if (value2.Animal.Gone)
				{
					throw new ScriptFail("play(\"" + name + "\", { at = a }): that animal is gone");
				}
				return new SoundAt
				{
					Where = SoundWhere.Animal,
					Body = value2.Animal.Id
				};
			}
			if (v.Type != LuaValueType.String && v.Type != LuaValueType.Table)
			{
				throw new ScriptFail($"play(\"{name}\", {{ at = ... }}) is a player, an animal or a place (a zone, a spawn, {{ x, y, z }} ...), like {PlayExample}; not {Fields.Show(v)}");
			}
			// Strings and tables go to Place, and Within then checks the coordinates it returns.
			var (num, num2, num3) = Place(v, "play");
			Within(num, num2, num3, "play");
			return new SoundAt
			{
				Where = SoundWhere.Place,
				X = num,
				Y = num2,
				Z = num3
			};
		}

		private LuaTable SoundMeta()
		{
			// The metatable is built once per LuaGame and then shared by every sound handle.
			if (soundMeta != null)
			{
				return soundMeta;
			}
			Dictionary<string, LuaValue> methods = new Dictionary<string, LuaValue>
			{
				["stop"] = new LuaFunction("stop", delegate(LuaFunctionExecutionContext ctx, CancellationToken ct)
				{
					LuaSound luaSound = SoundSelf(ctx, "stop", "s:stop()");
					Engine("s:stop", delegate
					{
						// Stops at once, with 0 as the last argument.
						match.StopSound(luaSound.Id, 0f);
					});
					return new ValueTask<int>(SoundReturn(ctx));
				}),
				["set"] = new LuaFunction("set", delegate(LuaFunctionExecutionContext ctx, CancellationToken ct)
				{
					LuaSound luaSound = SoundSelf(ctx, "set", "s:set({ volume = 1, pitch = 1.5 })");
					LuaValue luaValue = (ctx.HasArgument(1) ? ctx.GetArgument(1) : LuaValue.Nil);
					if (luaValue.Type != LuaValueType.Table)
					{
						throw new ScriptFail("h:set({ ... }) takes the sound new options, like h:set({ volume = 1, pitch = 1.5 }); not " + Fields.Show(luaValue));
					}
					// A field the table leaves out is sent as 1. So s:set({ pitch = 2 }) also sets
					// the volume back to 1.
					double volume = 1.0;
					double pitch = 1.0;
					bool seenV = false;
					bool seenP = false;
					foreach (KeyValuePair<LuaValue, LuaValue> kv in luaValue.Read<LuaTable>())
					{
						string text = ((kv.Key.Type == LuaValueType.String) ? kv.Key.Read<string>() : null);
						if ((text != "volume" && text != "pitch") || (text == "volume" && seenV) || (text == "pitch" && seenP))
						{
							throw new ScriptFail($"h:set: {((text != null) ? ("'" + text + "'") : Fields.Show(kv.Key))} is not something a sound changes{((text != null) ? Words.Suggest(text, SoundPlayFields) : "")}: it takes volume and pitch, like h:set({{ volume = 1, pitch = 1.5 }})");
						}
						if (kv.Value.Type != LuaValueType.Number)
						{
							throw new ScriptFail("h:set({ " + text + " = ... }) is a number, " + ((text == "volume") ? "0 to 1, of the level's own loudness" : "0.25 to 4 (1: as made)") + "; not " + Fields.Show(kv.Value));
						}
						double num4 = kv.Value.Read<double>();
						// Volume is 0 to 1 and pitch is 0.25 to 4, both inclusive, with NaN
						// rejected as in Option.
						if (double.IsNaN(num4) || num4 < ((text == "volume") ? 0.0 : 0.25) || num4 > ((text == "volume") ? 1.0 : 4.0))
						{
							throw new ScriptFail($"h:set({{ {text} = {Fields.Show(kv.Value)} }}): {text} is {((text == "volume") ? "0 to 1" : "0.25 to 4")}");
						}
						if (text == "volume")
						{
							volume = num4;
							seenV = true;
						}
						else
						{
							pitch = num4;
							seenP = true;
						}
					}
					Engine("s:set", delegate
					{
						match.SetSound(luaSound.Id, (float)volume, (float)pitch, 0f);
					});
					return new ValueTask<int>(SoundReturn(ctx));
				})
			};
			string[] soundNames = new string[4] { "name", "playing", "stop", "set" };
			soundMeta = new LuaTable();
			soundMeta[string.Intern("__index")] = new LuaFunction("sound.", delegate(LuaFunctionExecutionContext ctx, CancellationToken ct)
			{
				LuaSound luaSound = SoundSelf(ctx, "sound", "the sound play gave back: s:stop(), s:set({ ... })");
				string text = (ctx.HasArgument(1) ? ctx.GetArgument(1).Read<string>() : null);
				if (text == null)
				{
					throw new ScriptFail(string.Format("s.{0} reads a sound: its name, like s.{1}; not {2}", Fields.Show(ctx.HasArgument(1) ? ctx.GetArgument(1) : LuaValue.Nil), "name", Fields.Show(ctx.HasArgument(1) ? ctx.GetArgument(1) : LuaValue.Nil)));
				}
				// stop and set are found in methods, which this closure captures, and only when
				// the key also passes Words.IsId.
				if (methods.TryGetValue(text, out var value) && Words.IsId(text))
				{
					SoundReturn(ctx, value);
					return new ValueTask<int>(1);
				}
				switch (text)
				{
				case "name":
					SoundReturn(ctx, luaSound.Name);
					return new ValueTask<int>(1);
				case "playing":
					// playing is asked of the match on each read, inside Engine, so it is never
					// stored on the handle.
					Engine("s.playing", delegate
					{
						SoundReturn(ctx, match.SoundPlaying(luaSound.Id));
					});
					return new ValueTask<int>(1);
				default:
					throw new ScriptFail(string.Format("s.{0} is not a sound's['s] name{1}; a sound reads s.name, says s.playing, and takes s:stop() and s:set({{ volume = 1, pitch = 1.5 }})", Fields.Show(ctx.HasArgument(1) ? ctx.GetArgument(1) : LuaValue.Nil), Words.Suggest(text, soundNames)));
				}
			});
			// Every assignment to a field of a handle fails, so a handle can be changed only
			// through s:set.
			soundMeta[string.Intern("__newindex")] = new LuaFunction("sound=", delegate
			{
				throw new ScriptFail("a looping sound cannot be set: change it with h:set({ volume = 1, pitch = 1.5 }), stop it with h:stop()");
			});
			// With __metatable set, Lua's getmetatable returns "locked" and setmetatable on a
			// handle raises an error.
			soundMeta[string.Intern("__metatable")] = "locked";
			return soundMeta;
		}

		private static LuaSound SoundSelf(LuaFunctionExecutionContext ctx, string name, string example)
		{
			// Argument 0 must be a LuaSound, which is what a colon call passes; a dot call without
			// the handle fails here.
			if (!ctx.HasArgument(0) || !ctx.GetArgument(0).TryRead<LuaSound>(out var value))
			{
				throw new ScriptFail("h:" + name + " is called with a colon on the sound play gave back, like " + example);
			}
			return value;
		}

		public IReadOnlyList<ScriptError> Errors => errors;

		public IReadOnlyCollection<string> Events => handlers.Keys;

		public int Seed
		{
			set
			{
				// Each set makes a fresh Random from the seed, so setting the same seed again
				// restarts the same sequence.
				chance = new Random(value);
			}
		}

		public static LuaGame Load(string path, bool strict = false)
		{
			string id;
			string file;
			string text = Read(path, out id, out file);
			// The id is the name of the file's folder, and the source is read relative to that
			// folder.
			return new LuaGame(id, file, LevelSource.Read(Path.GetDirectoryName(Path.GetFullPath(path)), text), LevelFolder.Of(path, strict));
		}

		public static Func<LuaGame> Maker(string path)
		{
			return Maker(path, out var _);
		}

		public static Func<LuaGame> Maker(string path, out string text, bool strict = false)
		{
			string id;
			string file;
			string num = Read(path, out id, out file);
			// Hands back the raw file text as well as the factory.
			text = num;
			return Maker(id, file, LevelSource.Read(Path.GetDirectoryName(Path.GetFullPath(path)), num), LevelFolder.Of(path, strict));
		}

		public static Func<LuaGame> Maker(string id, string file, string text, LevelFolder folder = null)
		{
			return Maker(id, file, (folder != null) ? LevelSource.Read(folder.Path, text) : LevelSource.Of(text), folder);
		}

		public static Func<LuaGame> Maker(string id, string file, LevelSource source, LevelFolder folder = null)
		{
			// One instance is built at once and thrown away, so any exception its constructor
			// throws reaches the caller of Maker and not the first call of the factory. After
			// that, each call of the factory builds a fresh LuaGame from the same id, file, source
			// and folder.
			_ = new LuaGame(id, file, source, folder);
			return () => new LuaGame(id, file, source, folder);
		}

		public static void LimitThisThread(double seconds, long bytes)
		{
			// The limits apply only to the calling thread and go straight through to Script.
			Script.LimitThisThread(seconds, bytes);
		}

		public static void ExcuseThisThread(long bytes)
		{
			Script.ExcuseThisThread(bytes);
		}

		public static void UnlimitThisThread()
		{
			Script.UnlimitThisThread();
		}

		public static string ThreadLimitReached()
		{
			return Script.OuterLimitReached();
		}

		private static string Read(string path, out string id, out string file)
		{
			string fullPath = Path.GetFullPath(path);
			// The id comes from the parent folder's name, or "game" when there is none. file is
			// then "id/name", for example "forest/game.lua".
			id = Path.GetFileName(Path.GetDirectoryName(fullPath)) ?? "game";
			file = id + "/" + Path.GetFileName(fullPath);
			try
			{
				// Files over 262144 bytes are refused. That IOException is caught by the filter
				// below like any other read error, so the message reads "cannot read the game
				// file: it is longer than 256 KB".
				if (new FileInfo(fullPath).Length > 262144)
				{
					throw new IOException($"it is longer than {262144 / 1024} KB");
				}
				return File.ReadAllText(fullPath);
			}
			catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
			{
				// Read and access errors become a GameScriptException that carries the path as the
				// caller gave it, not the full path.
				throw new GameScriptException(new ScriptError
				{
					File = path,
					Message = "cannot read the game file: " + ex.Message
				});
			}
		}

		/// <summary>
		/// With a folder, the source is read relative to folder.Path; without one, it is built from
		/// the text alone.
		/// </summary>
		public LuaGame(string id, string file, string text, LevelFolder folder = null)
			: this(id, file, (folder != null) ? LevelSource.Read(folder.Path, text) : LevelSource.Of(text), folder)
		{
		}
	}

}
