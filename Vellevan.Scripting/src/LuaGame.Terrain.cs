/*
 * Turns the terrain part of a Lua game script into a runnable terrain, and also wires up a few Lua
 * objects and price tables. ReadGrows and ReadWater run while the script's tables are read: they
 * check each field's form and fill a TerrainDecl. CheckTerrain runs afterwards, once Declared
 * holds the blocks, structures, trees, animals and map, and rejects names or sizes that do not fit
 * them. MakeTerrain then builds a Core.Terrain from the checked declaration, with MakeGrows
 * turning each grow entry into a herd, tree, plant or structure pattern. ThingsLanguage installs
 * the pickup, generator and menu bindings, and Price reads a counter table into sorted costs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using Vellevan.Api;
using Vellevan.Core;
using Lua;
using static Vellevan.Api.Mod;
using World = Vellevan.Core.World;

namespace Vellevan.Scripting;

public sealed partial class LuaGame : Api.Mod, Api.ISiteMaker, Api.ISiteRules
{
	/// <summary>
	/// Reads a list of things that grow by themselves into (name, one_in, on, herd, where text)
	/// tuples, appended to into in list order. The where formula is parsed here only to check it
	/// and to record on d which extra inputs it reads; MakeGrows parses the same text again against
	/// the real map.
	/// </summary>
	void ReadGrows(LuaTable grows, Fields owner, string field, string where, int line, List<string> partNames, TerrainDecl d, List<(string, int, string, int, string)> into)
	{
		const string example = "{ \"tall_grass\", one_in = 6, on = \"grass\" } (a plant), { \"oak\", one_in = 80 } (a tree or a structure) or { \"sheep\", herd = 4, one_in = 30 } (animals)";
		var all = new Fields(this, grows, where, "terrain", line, owner.PathTo(field), "", Array.Empty<string>(), true);
		if (all.List.Count > MostGrows)
			throw owner.Fail($"{where}: at most {MostGrows} things grow", field);
		for (int i = 0; i < all.List.Count; i++)
		{
			LuaValue entry = all.List[i];
			if (entry.Type != LuaValueType.Table)
				throw all.Fail($"{where}: entry {i + 1} must be like {example}; not {Fields.Show(entry)}", i + 1);
			var f = new Fields(this, entry.Read<LuaTable>(), $"{where}[{i + 1}]", "terrain", line, all.PathTo(i + 1), "What grows", new[] { "one_in", "on", "herd", "where" }, true);
			// The name is the only positional value and must be a string; everything else in the
			// entry goes by key.
			if (f.List.Count != 1 || f.List[0].Type != LuaValueType.String)
				throw f.Fail($"{where}: entry {i + 1} names one plant, structure or kind of animal first, like {example}", null);
			// herd falls back to 0, which means the entry is not animals; herd is read first
			// because one_in's fallback is 20 for a herd and 8 otherwise.
			int herd = f.Whole("herd", 0, 1, 32, null);
			int oneIn = f.Whole("one_in", herd > 0 ? 20 : 8, 1, 1000000, null);
			string whereText = f.Text("where", null, null);
			if (whereText != null)
			{
				List<string> names = WhereNamesOf(partNames, d);
				// Checked here against MostSide on both sides, not against the map's own size.
				TerrainFormula formula = TerrainFormula.Parse(whereText, d.Seed, MostSide, MostSide, out string error, names);
				if (formula is null)
					throw f.Fail($"{where}[{i + 1}].where: {error}", "where");
				// Part numbers up to partNames.Count are the declared parts, and any higher number
				// is one of the extra names from WhereNamesOf. With three parts, 7 means shade and
				// 8 means water.
				foreach (int part in formula.PartsUsed)
				{
					if (part > partNames.Count)
						d.UsesGroundWhere = true;
				}
				if (Array.IndexOf(formula.PartsUsed, partNames.Count + 4) >= 0)
					d.UsesShade = true;
				if (Array.IndexOf(formula.PartsUsed, partNames.Count + 5) >= 0)
					d.UsesWater = true;
			}
			into.Add((f.List[0].Read<string>(), oneIn, f.Text("on", null, null), herd, whereText));
		}
	}

	/// <summary>
	/// Reads the sea and the lakes into d. A sea level is read only when no water height formula is
	/// set, so the formula wins if both are given. Lakes are tested against earlier lakes and
	/// against the places already in d.Levels, so levels must be read before this for that test to
	/// see them.
	/// </summary>
	void ReadWater(Fields f, TerrainDecl d, int line)
	{
		if (f.Has("water") && d.WaterHeight == null)
			d.Water = f.Whole("water", 0, 1, 1024, "water = 20");
		d.Liquid = f.Text("liquid", null, null);
		LuaTable lakes = f.Table("lakes", null);
		if (lakes is not null)
		{
			var all = new Fields(this, lakes, "terrain.lakes", "terrain", line, f.PathTo("lakes"), "", Array.Empty<string>(), true);
			if (all.List.Count > 64)
				throw f.Fail("terrain.lakes: at most 64 lakes", "lakes");
			for (int i = 0; i < all.List.Count; i++)
			{
				LuaValue entry = all.List[i];
				if (entry.Type != LuaValueType.Table)
					throw all.Fail($"terrain.lakes: lake {i + 1} must be like {"{ at = { 600, 420 }, radius = 48, level = 71, depth = 7 }"}; not {Fields.Show(entry)}", i + 1);
				var h = new Fields(this, entry.Read<LuaTable>(), $"terrain.lakes[{i + 1}]", "terrain", line, all.PathTo(i + 1), "A lake", new[] { "at", "radius", "level", "depth", "liquid" }, false);
				// Coordinates only get a wide range here; CheckWater later tests each lake against
				// the map's real edges.
				int[] at = h.Numbers("at", 2, "at = { 600, 420 }", new int[2], new[] { 65535, 65535 }, true);
				int radius = h.Whole("radius", 0, LeastLakeRadius, MostLakeRadius, "radius = 48 (how far the lake reaches from its middle, its rim included)");
				int level = h.Whole("level", 0, 1, 1023, "level = 71 (the height its water stands at, in blocks)");
				// Depth falls back to radius / 6 held between 2 and 12: radius 48 gives 8, radius
				// 6 gives 2 rather than 1, and radius 120 gives 12.
				int depth = h.Whole("depth", Math.Max(2, Math.Min(12, radius / 6)), 1, MostLakeDepth, null);
				// Place keeps the lake's 1-based position so that later checks can name it in
				// their messages.
				var lake = new LakeDecl { X = at[0], Z = at[1], Radius = radius, Level = level, Depth = depth, Liquid = h.Text("liquid", null, null), Place = i + 1 };
				// Only tested when there is a sea; with water 0, any level passes.
				if (d.Water > 0 && level <= d.Water)
					throw h.Fail($"terrain.lakes[{i + 1}] stands at {level}, at or below the sea's level {d.Water}: a lake stands above the sea (give it a level over {d.Water}), and below the sea's level the sea is there already", "level");
				// Each new lake is compared only with lakes read before it, so every pair is
				// compared once. The squares are taken in long because 65535 squared does not fit
				// in an int. A distance exactly equal to the two radii added together is allowed.
				foreach (LakeDecl other in d.Lakes)
				{
					long dx = lake.X - other.X;
					long dz = lake.Z - other.Z;
					long reach = lake.Radius + other.Radius;
					if (dx * dx + dz * dz < reach * reach)
						throw h.Fail($"terrain.lakes[{i + 1}] at {{ {lake.X}, {lake.Z} }} reaches into lake {other.Place} at {{ {other.X}, {other.Z} }}: each lake carves its own bowl and rim, so their reaches (radius) may not touch; move one or make them smaller", "at");
				}
				foreach (LevelPlace place in d.Levels)
				{
					long dx = lake.X - place.X;
					long dz = lake.Z - place.Z;
					// The blend margin of the level place is added to its radius, so a lake must
					// also keep clear of the ground that eases back from the flat place.
					long reach = lake.Radius + place.Radius + Core.Terrain.Blend(place.Radius);
					if (dx * dx + dz * dz < reach * reach)
						throw h.Fail($"terrain.lakes[{i + 1}] at {{ {lake.X}, {lake.Z} }} reaches into the place made level at {{ {place.X}, {place.Z} }} (its radius and the {Core.Terrain.Blend(place.Radius)} blocks round it where the ground comes back): " + "a lake carves its own bowl and rim, so it may not touch one; move one of them, or make it smaller", "at");
				}
				d.Lakes.Add(lake);
			}
		}
		// Any sea, water height or lake sets UsesWater, the same flag that a where formula naming
		// water sets.
		if (d.Water > 0 || d.WaterHeight != null || d.Lakes.Count > 0)
			d.UsesWater = true;
	}

	/// <summary>
	/// Checks the water against the map and the known liquids. Without any sea or lake, naming a
	/// liquid is an error and nothing else is checked. The sea's liquid falls back to "water", and
	/// the message names whichever field led to the check: liquid first, then water, then lakes.
	/// </summary>
	void CheckWater(TerrainDecl d, MapDecl map)
	{
		if (d.Water == 0 && d.WaterHeight == null && d.Lakes.Count == 0)
		{
			if (d.Liquid != null)
				throw new ScriptFail("terrain.liquid names what the sea is made of, but the ground has no water: give it water = 20 (the sea's level), or lakes = { ... }", d.Line);
			return;
		}
		string sea = d.Liquid ?? "water";
		CheckLiquid(sea, d.Liquid != null ? "terrain.liquid" : d.Water > 0 || d.WaterHeight != null ? "terrain.water" : "terrain.lakes", d);
		if (d.Water >= map.SizeY)
			throw new ScriptFail($"terrain.water: the sea's level {d.Water} is above the map, which is {map.SizeY} up: it is 1 to {map.SizeY - 1}", d.Line);
		// Each lake's liquid falls back to the sea's. The whole circle must lie inside the map: on
		// a map 256 across, a lake of radius 48 needs X from 48 to 207.
		foreach (LakeDecl lake in d.Lakes)
		{
			string name = $"terrain.lakes[{lake.Place}]";
			CheckLiquid(lake.Liquid ?? sea, name + ".liquid", d);
			if (lake.X - lake.Radius < 0 || lake.Z - lake.Radius < 0 || lake.X + lake.Radius >= map.SizeX || lake.Z + lake.Radius >= map.SizeZ)
				throw new ScriptFail($"{name} at {{ {lake.X}, {lake.Z} }} with radius {lake.Radius} reaches past the map's edge (the map is {map.SizeX} across and {map.SizeZ} along): move it in, or make it smaller", d.Line);
			if (lake.Level >= map.SizeY)
				throw new ScriptFail($"{name} stands at {lake.Level}, above the map, which is {map.SizeY} up", d.Line);
		}
	}

	/// <summary>
	/// Splits one ground rule into (block words, test, height): the test is a two-word suffix, and
	/// the block is whatever words come before it, joined by single spaces. Suffixes are tried in
	/// this order: under/near water, above/below a height, where steep/flat. A suffix is taken only
	/// with at least three words, so a block name is left over. Height is returned in 1/65536
	/// blocks: "snow above 90" gives 90 × 65536 = 5898240.
	/// </summary>
	static (string, GroundRule.When, long) GroundRuleOf(string words, Fields f, int place, string at = "terrain.ground")
	{
		const string example = "\"grass\" (always), \"snow above 90\", \"sand below 12\", \"rock where steep\", \"grass where flat\", \"sand under water\" or \"sand near water\"";
		var parts = new List<string>(words.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
		if (parts.Count == 0)
			throw f.Fail($"{at}: rule {place} is empty; a rule is like {example}", place);
		if (parts.Count >= 3 && parts[parts.Count - 1] == "water")
		{
			if (parts[parts.Count - 2] == "under" || parts[parts.Count - 2] == "near")
			{
				GroundRule.When test = parts[parts.Count - 2] == "under" ? GroundRule.When.UnderWater : GroundRule.When.NearWater;
				parts.RemoveRange(parts.Count - 2, 2);
				return (string.Join(" ", parts), test, 0L);
			}
		}
		// A rule that puts under or near before anything other than water ends here, and the
		// message shows the right form.
		if (parts.Count >= 3)
		{
			if (parts[parts.Count - 2] == "under" || parts[parts.Count - 2] == "near")
				throw f.Fail($"{at}: \"{words}\": {parts[parts.Count - 2]} is followed by water, like \"sand {parts[parts.Count - 2]} water\"", place);
		}
		if (parts.Count >= 3)
		{
			if (parts[parts.Count - 2] == "above" || parts[parts.Count - 2] == "below")
			{
				if (!double.TryParse(parts[parts.Count - 1], NumberStyles.Float, CultureInfo.InvariantCulture, out double height) || height < 0d || height > 1024d)
					throw f.Fail($"{at}: \"{words}\": {parts[parts.Count - 2]} takes a height in blocks, like \"snow above 90\"", place);
				GroundRule.When test = parts[parts.Count - 2] == "above" ? GroundRule.When.Above : GroundRule.When.Below;
				parts.RemoveRange(parts.Count - 2, 2);
				return (string.Join(" ", parts), test, (long)Math.Round(height * 65536d));
			}
		}
		if (parts.Count >= 3 && parts[parts.Count - 2] == "where")
		{
			string slope = parts[parts.Count - 1];
			GroundRule.When? test = slope == "steep" ? GroundRule.When.Steep : slope == "flat" ? GroundRule.When.Flat : null;
			if (test == null)
				throw f.Fail(at + ": \"" + words + "\": where is followed by steep or flat", place);
			parts.RemoveRange(parts.Count - 2, 2);
			return (string.Join(" ", parts), test.Value, 0L);
		}
		// Catches a condition word that the suffix tests skipped, such as "snow above 90 now";
		// otherwise the rule holds always.
		foreach (string word in new[] { "above", "below", "where" })
		{
			if (parts.Contains(word))
				throw f.Fail($"{at}: \"{words}\" is not a rule; a rule is like {example}", place);
		}
		return (string.Join(" ", parts), GroundRule.When.Always, 0L);
	}

	/// <summary>
	/// Checks the declared terrain against the other declarations once all of them are read, and
	/// does nothing when no terrain is declared. A block name may be a declared block or a built-in
	/// one. known lets a null name pass, so optional fields need no test of their own.
	/// </summary>
	void CheckTerrain()
	{
		TerrainDecl d = Declared.Terrain;
		if (d == null)
			return;
		List<string> names = Declared.Blocks.ConvertAll(b => b.Name);
		names.AddRange(BuiltInNames);
		Action<string, string> known = (block, where) =>
		{
			if (block == null || names.Contains(block))
				return;
			throw new ScriptFail($"{where}: \"{block}\" is not a kind of block{Words.Suggest(block, names)}; declare it in blocks, or use one the ground already has: grass, earth, stone", d.Line);
		};
		CheckGroundBlocks(d.Rules, d.Under, d.Deep, "terrain.ground", known);
		CheckGrowers(d.Grows, "terrain.grows", known);
		MapDecl map = Declared.Map;
		// Each level place must start inside the map: its X, Z and height are compared with the
		// map's size.
		foreach (LevelPlace place in d.Levels)
		{
			if (place.X >= map.SizeX || place.Z >= map.SizeZ || place.Height >= map.SizeY)
				throw new ScriptFail($"terrain.level: the place at {{ {place.X}, {place.Z} }} at height {place.Height} is outside the map, which is {map.SizeX} across, {map.SizeY} up and {map.SizeZ} along", d.Line);
		}
		CheckWater(d, map);
		if (d.Regions != null)
			CheckRegions(d, map, known);
		if (d.Underground != null)
			CheckUnderground(d.Underground, known);
	}

	/// <summary>
	/// Every top block of the ground must be known. A declared block must also be solid, not a
	/// plant, and without a shape of its own. Built-in names are not in Declared.Blocks, so they
	/// skip that test.
	/// </summary>
	void CheckGroundBlocks(List<(string, GroundRule.When, long, string)> rules, string under, string deep, string where, Action<string, string> known)
	{
		TerrainDecl d = Declared.Terrain;
		foreach (var rule in rules)
		{
			string block = rule.Item1;
			known(block, where);
			BlockDecl decl = Declared.Blocks.Find(b => b.Name == block);
			if (decl != null)
			{
				if (!decl.Solid || decl.Shape == BlockShape.Plant || decl.OwnShape != null)
					throw new ScriptFail($"{where}: the ground's top is a solid material, and \"{block}\" is {(decl.Shape == BlockShape.Plant ? "a plant" : !decl.Solid ? "not solid" : "an object with a shape of its own")}: plants go on the ground with scatter", d.Line);
			}
		}
		known(under, where + ".under");
		known(deep, where + ".deep");
	}

	/// <summary>
	/// Works out what each grow entry names, in this order: a tree when no herd is given, an animal
	/// when a herd is given, then a plant block, then a structure. A name without a herd that turns
	/// out to be an animal gets a message asking for a herd.
	/// </summary>
	void CheckGrowers(List<(string, int, string, int, string)> grows, string where, Action<string, string> known)
	{
		TerrainDecl d = Declared.Terrain;
		foreach (var grow in grows)
		{
			string name = grow.Item1;
			string on = grow.Item3;
			int herd = grow.Item4;
			if (on != null)
				known(on, where + ": on");
			BlockDecl block = Declared.Blocks.Find(b => b.Name == name);
			StructureDecl structure = Declared.Structures.Find(s => s.Name == name);
			if (herd == 0 && Declared.Trees.Exists(tree => tree.Name == name))
				continue;
			bool animal = Declared.Animals.Exists(a => a.Name == name);
			if (herd > 0)
			{
				if (!animal)
					throw new ScriptFail($"{where}: \"{name}\" with herd is not a kind of animal{Words.Suggest(name, Declared.Animals.ConvertAll(a => a.Name))}: declare it in animals {{ ... }}", d.Line);
			}
			else if (block != null)
			{
				if (block.Shape != BlockShape.Plant)
					throw new ScriptFail(where + ": \"" + name + "\" is a block but not a plant: what grows by itself is a plant (shape = \"plant\"), a structure (a tree) or a herd of animals", d.Line);
			}
			else if (structure != null)
			{
				long cells = structure.Cells;
				// Reach is half the wider of the X and Z spans, plus one: a structure spanning 0
				// to 9 in X gives 9 / 2 + 1 = 5.
				int reach = Math.Max(structure.MaxX - structure.MinX, structure.MaxZ - structure.MinZ) / 2 + 1;
				if (cells > MostGrownCells || reach > MostGrownReach)
					throw new ScriptFail($"{where}: the structure \"{name}\" is too large to grow by itself: at most {MostGrownCells} blocks reaching {MostGrownReach} from its middle (a tree, a rock, a small ruin)", d.Line);
			}
			else
			{
				List<string> growers = Declared.Blocks.FindAll(b => b.Shape == BlockShape.Plant).ConvertAll(b => b.Name);
				growers.AddRange(Declared.Structures.ConvertAll(s => s.Name));
				growers.AddRange(Declared.Trees.ConvertAll(tree => tree.Name));
				if (animal)
					throw new ScriptFail($"{where}: \"{name}\" is a kind of animal: say how many go together, like {{ \"{name}\", herd = 4, one_in = 30 }}", d.Line);
				throw new ScriptFail($"{where}: \"{name}\" is not a plant, a kind of tree, a structure or a kind of animal{Words.Suggest(name, growers)}", d.Line);
			}
		}
	}

	/// <summary>
	/// Builds the runnable terrain from the checked declaration, and returns null when none is
	/// declared. The order of steps matters: the static TerrainFormula.Pictures is set before any
	/// formula here is parsed, OrderParts fills t.PartNames before the height and water formulas
	/// are parsed against those names, and trees are made before MakeGrows looks them up by name.
	/// </summary>
	Core.Terrain MakeTerrain(Definitions defs, MapDecl map)
	{
		TerrainDecl b = Declared.Terrain;
		if (b == null)
			return null;
		TerrainFormula.Pictures = formulaPictures;
		var t = new Core.Terrain { Step = b.Step, Under = KindNamed(b.Under, defs), Deep = KindNamed(b.Deep, defs), UnderDepth = b.UnderDepth, Pictures = formulaPictures };
		Core.Terrain.OrderParts(b.Parts, b.Seed, map.SizeX, map.SizeZ, t.PartNames, t.Parts);
		Core.Terrain.OrderFields(b.Fields, b.Seed, map.SizeX, map.SizeZ, t.PartNames, t.FieldNames, t.Fields);
		string error;
		t.Height = TerrainFormula.Parse(b.Height, b.Seed, map.SizeX, map.SizeZ, out error, t.PartNames);
		t.Bottom = b.Bottom == null ? null : TerrainFormula.Parse(b.Bottom, b.Seed, map.SizeX, map.SizeZ, out error, t.PartNames);
		foreach (var (kind, test, height, where) in b.Rules)
			t.Rules.Add(new GroundRule { Kind = KindNamed(kind, defs), Test = test, Height = height, Where = where == null ? null : TerrainFormula.Parse(where, b.Seed, map.SizeX, map.SizeZ, out error, t.WhereNames) });
		t.Levels.AddRange(b.Levels);
		SiteLevels(t, map);
		string sea = b.Liquid ?? "water";
		if (b.Water > 0 || b.WaterHeight != null)
		{
			t.Water = b.Water;
			t.WaterKind = KindNamed(sea, defs);
			if (b.WaterHeight != null)
			{
				t.WaterHeight = TerrainFormula.Parse(b.WaterHeight, b.Seed, map.SizeX, map.SizeZ, out error, t.PartNames);
				t.WaterCeiling = map.SizeY - 1;
			}
		}
		foreach (LakeDecl lake in b.Lakes)
			t.Lakes.Add(new Lake { X = lake.X, Z = lake.Z, Radius = lake.Radius, Level = lake.Level, Depth = lake.Depth, Kind = KindNamed(lake.Liquid ?? sea, defs) });
		t.Trees.AddRange(MakeTrees(defs, Declared.Trees, b.Seed, map.SizeX, map.SizeZ));
		// Region -1 marks grows that belong to the whole terrain rather than to one region.
		MakeGrows(defs, t, b.Grows, -1, map);
		if (b.Regions != null)
			MakeRegions(defs, t, b, map);
		// Caves are built when caves or an underground is declared, from an empty cave list in the
		// second case. This happens before MakeUnderground, which is then handed t with t.Caves
		// already set.
		if (b.Caves is not null || b.Underground != null)
		{
			t.Caves = MakeCaves(b.Caves ?? new List<CaveDecl>(), t, b.Seed, map.SizeX, map.SizeZ);
			if (b.Underground != null)
				MakeUnderground(b.Underground, t, defs, b.Seed, map.SizeX, map.SizeZ);
		}
		return t;
	}

	/// <summary>
	/// Turns grow tuples into herd or grow rules tagged with region. Name lookup follows the same
	/// order as CheckGrowers: a herd first, then a tree, then a structure, and any other name is
	/// taken as a plant block.
	/// </summary>
	void MakeGrows(Definitions defs, Core.Terrain t, List<(string, int, string, int, string)> grows, int region, MapDecl map)
	{
		TerrainDecl b = Declared.Terrain;
		foreach (var (name, oneIn, on, herd, whereText) in grows)
		{
			TerrainFormula where = whereText == null ? null : TerrainFormula.Parse(whereText, b.Seed, map.SizeX, map.SizeZ, out string error, t.WhereNames);
			if (herd > 0)
			{
				t.Herds.Add(new HerdRule { Kind = defs.AnimalIndex(name), Count = herd, OneIn = oneIn, On = KindOrNone(on, defs), Where = where, Region = region });
				continue;
			}
			TreeKind tree = t.Trees.Find(k => k.Name == name);
			if (tree is not null)
			{
				t.Grows.Add(new GrowRule { Tree = tree, Reach = tree.Reach, OneIn = oneIn, On = KindOrNone(on, defs), Where = where, Region = region });
				continue;
			}
			StructureDecl structure = Declared.Structures.Find(s => s.Name == name);
			if (structure == null)
			{
				t.Grows.Add(new GrowRule { Plant = KindOrNone(name, defs), OneIn = oneIn, On = KindOrNone(on, defs), Where = where, Region = region });
				continue;
			}
			// A structure becomes a pattern of its non-zero cells, placed relative to its middle
			// in X and Z and to its lowest layer in Y. With MinX 2 and MaxX 7, midX is 4, so a
			// cell at x = 7 lands at X = 3 and makes reach at least 3.
			World world = StructureMap(structure, defs).World;
			int midX = (structure.MinX + structure.MaxX) / 2;
			int midZ = (structure.MinZ + structure.MaxZ) / 2;
			var cells = new List<MapRecipe.CellValue>();
			int reach = 0;
			for (int y = structure.MinY; y <= structure.MaxY; y++)
			{
				for (int z = structure.MinZ; z <= structure.MaxZ; z++)
				{
					for (int x = structure.MinX; x <= structure.MaxX; x++)
					{
						ulong value = world.Value(x, y, z);
						if (value != 0ul)
						{
							cells.Add(new MapRecipe.CellValue { X = x - midX, Y = y - structure.MinY, Z = z - midZ, Value = value });
							reach = Math.Max(reach, Math.Max(Math.Abs(x - midX), Math.Abs(z - midZ)));
						}
					}
				}
			}
			t.Grows.Add(new GrowRule { Pattern = cells.ToArray(), Reach = reach, OneIn = oneIn, On = KindOrNone(on, defs), Where = where, Region = region });
		}
	}

	/// <summary>
	/// Installs the pickup table and the metatables for generator and menu handles. The set, stop,
	/// start, hide and show functions are made once and shared by every field lookup. Writing to
	/// either kind of handle throws, and the string __metatable makes getmetatable return "locked"
	/// and makes setmetatable fail on them.
	/// </summary>
	void ThingsLanguage()
	{
		api["pickup"] = Table("pickup", new Dictionary<string, LuaValue> { ["put"] = Function("pickup.put", PickupPut) });
		var set = new LuaFunction("set", GeneratorSet);
		var stop = new LuaFunction("stop", GeneratorStop);
		var start = new LuaFunction("start", GeneratorStart);
		generatorMeta["__index"] = new LuaFunction("generator", (ctx, ct) => GeneratorField(ctx, ct, set, stop, start));
		generatorMeta["__newindex"] = new LuaFunction("generator=", (ctx, ct) =>
			throw new ScriptFail("a generator's fields cannot be set: change them with generator(\"name\"):set(\"every\", s) or :set(\"holds\", n)", 0));
		generatorMeta["__metatable"] = "locked";
		var setEntry = new LuaFunction("set", MenuSetEntry);
		LuaFunction hide = MenuShowing("hide", true);
		LuaFunction show = MenuShowing("show", false);
		menuMeta["__index"] = new LuaFunction("menu", (ctx, ct) => MenuField(ctx, ct, setEntry, hide, show));
		menuMeta["__newindex"] = new LuaFunction("menu=", (ctx, ct) =>
			throw new ScriptFail("a menu is declared at the top: in a match its entries change with menu(\"shop\"):set(id, \"price\", { ... }), :hide(id) and :show(id)", 0));
		menuMeta["__call"] = new LuaFunction("menu()", (ctx, ct) =>
			throw new ScriptFail("menus are declared at the top of the file, like menu \"shop\" { ... }, not inside a function", 0));
		menuMeta["__metatable"] = "locked";
	}

	/// <summary>
	/// Reads a Lua table of counter = amount into costs; an empty table gives an empty array, which
	/// is a free price. Every key must name a counter, and every amount must lie from 0 to
	/// MostCount. The limit on the number of counters is tested only after all entries are read,
	/// and sorting by counter index gives the same result in whatever order the table is walked.
	/// </summary>
	Cost[] Price(LuaValue v, string what)
	{
		if (v.Type != LuaValueType.Table)
			throw new ScriptFail(what + ": a price is a table of counters, like { coin = 4 } ({} is free), not " + Fields.Show(v), 0);
		var costs = new List<Cost>();
		foreach (KeyValuePair<LuaValue, LuaValue> e in v.Read<LuaTable>())
		{
			string name = e.Key.Type != LuaValueType.String ? null : e.Key.Read<string>();
			if (name == null)
				throw new ScriptFail(what + ": a price names counters, like { coin = 4 }", 0);
			int counter = CounterNamed(name, what);
			if (!Fields.Whole(e.Value, out int amount) || amount < 0 || amount > Definitions.MostCount)
				throw new ScriptFail($"{what}: the price in {name} must be a whole number from 0 to {Definitions.MostCount}, not {Fields.Show(e.Value)}", 0);
			costs.Add(new Cost { Counter = counter, Amount = amount });
		}
		if (costs.Count > Definitions.MostPrices)
			throw new ScriptFail($"{what}: a price names at most {Definitions.MostPrices} counters", 0);
		costs.Sort((a, b) => a.Counter.CompareTo(b.Counter));
		return costs.ToArray();
	}
}
