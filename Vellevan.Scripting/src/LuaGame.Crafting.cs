/*
 * Works out the crafting side of a script-made game. BlockItemNames gathers every name a recipe,
 * drop, kit, fuel entry or the drops rule uses as an item, and picks out the blocks among them
 * that need an item form; Makes, UsesMaking and DefineBlockItems build on that list. MakingNotes
 * scans the declarations and the script text for recipes and stations nobody can ever reach.
 * CraftAsked and Crafted pass engine crafting events to the script's handlers, and CraftMethods
 * adds the player methods that RecipeNamed and StationNamed back up. These methods read the
 * `match` field, which both engine callbacks store before they do anything else.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using Vellevan.Api;
using Vellevan.Core;
using Lua;

namespace Vellevan.Scripting;

/// <summary>
/// A game made by a script.
/// </summary>
public sealed partial class LuaGame : Mod, ISiteMaker, ISiteRules
{
  /// <summary>
  /// Returns the declared blocks, then the needed built-ins when a map exists, that something names
  /// as an item but that have no declared item of their own. Each list entry is distinct. namedAt
  /// maps every item name seen to the line where it was first named.
  /// </summary>
  List<string> BlockItemNames(out Dictionary<string, int> namedAt)
  {
    var at = new Dictionary<string, int>(StringComparer.Ordinal);
    void Named(string? item, int line)
    {
      // Only the first mention counts. If "log" is named by a recipe and later by fuel, namedAt
      // keeps the recipe's line.
      if (item is not null && !at.ContainsKey(item))
        at[item] = line;
    }
    // The call's own starting line comes from declaredAt and is 0 when it was never recorded.
    // LineOf then narrows that line to the given path.
    int Line(string call, params object[] path) =>
      LineOf(call, declaredAt.TryGetValue(call, out int declared) ? declared : 0, path);

    // namedAt is the same dictionary that is filled below, so the caller sees every entry added
    // after this point.
    namedAt = at;
    foreach (var recipe in Declared.Recipes)
    {
      if (!recipe.GivesNothing)
        Named(recipe.Gives, Line("recipes", recipe.Name, "gives"));
      foreach (var (need, _) in recipe.Needs)
        Named(need, Line("recipes", recipe.Name, "needs", need));
      foreach (string kept in recipe.Keeps)
        Named(kept, Line("recipes", recipe.Name, "keeps"));
      if (recipe.Keys is not null)
        foreach (var names in recipe.Keys.Values)
          foreach (string name in names)
            Named(name, Line("recipes", recipe.Name, "keys"));
    }
    foreach (var block in Declared.Blocks)
      if (block.Drops is not null)
        foreach (var drop in block.Drops)
          Named(drop.Item, LineOf(drop.Call, drop.CallLine, drop.Path));
    foreach (var animal in Declared.Animals)
      if (animal.ItemDrops is not null)
        foreach (var drop in animal.ItemDrops)
          Named(drop.Item, LineOf(drop.Call, drop.CallLine, drop.Path));
    foreach (var (kit, line) in kits)
      foreach (string item in kit.Items)
        Named(item, line);
    // Items named through calls carry no known line, so they are recorded at 0.
    foreach (string item in calledItems)
      Named(item, 0);
    foreach (var (item, _, line) in Declared.Fuel)
      Named(item, line);
    // With rules.drops, a breakable, aimed block that has no drops of its own drops itself. Names
    // from BlockNames() that are not declared blocks are counted as well.
    if (Declared.Rules.Drops)
    {
      int line = Line("rules", "drops");
      foreach (var block in Declared.Blocks)
        if (block.Drops is null && block.Breakable && block.Aimed)
          Named(block.Name, line);
      foreach (string name in BlockNames())
        if (!Declared.Blocks.Exists(b => b.Name == name))
          Named(name, line);
    }
    // Names that already have a declared item are skipped here, so no second item is made for
    // them.
    var items = new HashSet<string>(Declared.Items.ConvertAll(i => i.Name), StringComparer.Ordinal);
    var blockItems = new List<string>();
    foreach (var block in Declared.Blocks)
      if (at.ContainsKey(block.Name) && !items.Contains(block.Name))
        blockItems.Add(block.Name);
    if (Declared.Map is not null)
      foreach (var builtIn in BuiltInsNeeded())
        if (at.ContainsKey(builtIn.Name) && !items.Contains(builtIn.Name) && !blockItems.Contains(builtIn.Name))
          blockItems.Add(builtIn.Name);
    return blockItems;
  }

  /// <summary>
  /// True when recipes exist, the drops rule is on, or any block has drops or is hard.
  /// </summary>
  bool Makes() => Declared.Recipes.Count > 0 || Declared.Rules.Drops
    || Declared.Blocks.Exists(b => b.Drops is not null || b.Hard);

  /// <summary>
  /// BlockItemNames rescans every declaration, so it comes last in the chain and is skipped when a
  /// cheaper test is already true.
  /// </summary>
  bool UsesMaking() => Makes()
    || Declared.Animals.Exists(a => a.ItemDrops is not null)
    || Declared.Items.Exists(i => i.Kind == "material")
    || BlockItemNames(out _).Count > 0;

  void DefineBlockItems(Definitions defs)
  {
    // Each block item points at its block by id and counts as 1. The blocks have to be in defs
    // already, because they are looked up by name.
    foreach (string name in BlockItemNames(out _))
      defs.Add(new ItemDef { Name = name, Kind = ItemKind.Block, Block = defs.Block(name).Id, Count = 1 });
  }

  /// <summary>
  /// Returns readable warnings and stays empty when there are no recipes. First it collects every
  /// item name a player could obtain. Then it flags recipe needs and keeps outside that set, and
  /// stations that are neither laid in the world nor obtainable.
  /// </summary>
  public List<string> MakingNotes(string text)
  {
    var notes = new List<string>();
    if (Declared.Recipes.Count == 0)
      return notes;
    var given = new HashSet<string>(StringComparer.Ordinal);
    foreach (var kit in Declared.Kits)
      given.UnionWith(kit.Items);
    foreach (var pickup in Declared.Pickups)
      if (pickup.Gives is not null)
        given.Add(pickup.Gives);
    foreach (var menu in Declared.Menus)
      foreach (var entry in menu.Entries)
        if (entry.Item is not null)
          given.Add(entry.Item);
    foreach (var recipe in Declared.Recipes)
      if (!recipe.GivesNothing)
        given.Add(recipe.Gives);
    foreach (var block in Declared.Blocks)
    {
      // A block with its own drops gives only those drops, even when rules.drops is on. It does
      // not give itself.
      if (block.Drops is not null)
      {
        foreach (var drop in block.Drops)
          given.Add(drop.Item);
      }
      else if (Declared.Rules.Drops)
        given.Add(block.Name);
    }
    if (Declared.Rules.Drops && Declared.Map is not null)
      foreach (var builtIn in BuiltInsNeeded())
        given.Add(builtIn.Name);
    foreach (var animal in Declared.Animals)
      if (animal.ItemDrops is not null)
        foreach (var drop in animal.ItemDrops)
          given.Add(drop.Item);
    // What the script hands out itself with p:give("...").
    foreach (Match call in Regex.Matches(SourceMap.WithoutComments(text ?? ""), ":\\s*give\\s*\\(\\s*\"([^\"\\n]{1,40})\""))
      given.Add(call.Groups[1].Value);

    const string nothingGives = "which nothing gives (no kit, drop, pickup, menu, recipe or p:give names it)";
    foreach (var recipe in Declared.Recipes)
    {
      // Only whether the item is obtainable matters here; the needed count is ignored.
      foreach (var (need, _) in recipe.Needs)
        if (!given.Contains(need))
          notes.Add($"recipes.{recipe.Name} can never be made: it needs \"{need}\", {nothingGives}");
      foreach (string kept in recipe.Keeps)
        if (!given.Contains(kept))
          notes.Add($"recipes.{recipe.Name} can never be made: it must hold \"{kept}\", {nothingGives}");
    }

    var laid = new HashSet<string>(StringComparer.Ordinal);
    // Island pieces lay grass, earth and stone. Keep pieces lay castle stone plus their team's
    // cloth, so a keep for team "red" lays "red cloth".
    void Lays(Piece piece)
    {
      if (piece.Block is not null)
        laid.Add(piece.Block);
      if (piece.Kinds is not null)
        laid.UnionWith(piece.Kinds);
      if (piece.Kind == "island")
        laid.UnionWith(new[] { "grass", "earth", "stone" });
      if (piece.Kind == "keep")
        laid.UnionWith(new[] { "castle stone", piece.Team + " cloth" });
    }
    if (Declared.Map is not null)
    {
      foreach (var piece in Declared.Map.Pieces)
        Lays(piece);
      foreach (var builtIn in BuiltInsNeeded())
        laid.Add(builtIn.Name);
    }
    foreach (var structure in Declared.Structures)
      foreach (var piece in structure.Pieces)
        Lays(piece);
    var terrain = Declared.Terrain;
    if (terrain is not null)
    {
      foreach (var (block, _, _, _) in terrain.Rules)
        laid.Add(block);
      if (terrain.Under is not null)
        laid.Add(terrain.Under);
      if (terrain.Deep is not null)
        laid.Add(terrain.Deep);
      foreach (var (block, _, _, _, _) in terrain.Grows)
        laid.Add(block);
    }
    foreach (var tree in Declared.Trees)
    {
      if (tree.Trunk is not null)
        laid.Add(tree.Trunk);
      if (tree.Leaves is not null)
        laid.Add(tree.Leaves);
    }

    // Stations are kept in first-seen order, without duplicates, so each one gets at most one
    // note.
    var stations = new List<string>();
    foreach (var recipe in Declared.Recipes)
      if (recipe.At is not null && !stations.Contains(recipe.At))
        stations.Add(recipe.At);
    foreach (string station in stations)
      if (!laid.Contains(station) && !given.Contains(station))
        notes.Add($"what is made at \"{station}\" can never be made: nobody can get a {station.Replace('_', ' ')} (no piece of the map, structure, recipe or drop gives one). "
          + $"Put one on the map, like fill {{ from = {{ 10, 5, 10 }}, to = {{ 10, 5, 10 }}, block = \"{station}\" }}, or give it a recipe: recipes {{ {(Words.IsId(station) ? station : "workbench")} = {{ needs = {{ ... }} }} }}");
    return notes;
  }

  /// <inheritdoc/>
  public override int CraftAsked(IMatch m, IMatchPlayer player, RecipeDef recipe)
  {
    // The return codes are: -1 lets the craft happen, -2 refuses it without a message, and 0 or
    // more is the index of the text giving the reason. If there is no handler or the player is
    // unknown, the craft is allowed.
    match = m;
    if (!handlers.TryGetValue("craft_try", out var handler) || !players.TryGetValue(player, out LuaPlayer? p))
      return -1;
    // The handler may return two values: the verdict and a reason key.
    var results = new LuaValue[2];
    // A handler that fails is reported, and the craft is refused.
    if (script.CallKeeping(handler, "on.craft_try", results, [p.Value, recipe.Name]) is { } failed)
    {
      Report(failed);
      return -2;
    }
    if (results[0].Type != LuaValueType.Boolean || results[0].Read<bool>())
      return -1;     // Anything but false lets the craft go through, exactly.
    if (results[1].Type == LuaValueType.Nil)
      return -2;     // No reason: whatever refused the craft said why another way, or not at all.
    // A reason that is not a string leaves key null, which falls through to the report below.
    string? key = results[1].Type == LuaValueType.String ? results[1].Read<string>() : null;
    // The key must be declared in texts before its index is looked up in the match's defs.
    int reason = key is not null && Declared.Texts.ContainsKey(key) ? m.Defs.TextIndex(key) : -1;
    if (reason >= 0)
      return reason;
    // The key has to have been declared; a reason a player cannot be shown the words to is a mistake too.
    List<string> known = [.. Declared.Texts.Keys];
    Report(script.Error($"on.craft_try: the reason {Fields.Show(results[1])} is not declared in texts {{ ... }}"
      + (key is not null ? Words.Suggest(key, known) : "") + ": "
      + "return false, \"a_key_of_texts\" to say why, or false alone", 0, "on.craft_try"));
    return -2;
  }

  /// <inheritdoc/>
  public override void Crafted(IMatch m, IMatchPlayer player, RecipeDef recipe, int count)
  {
    // Events for unknown players are dropped. The script receives the recipe's shown name and the
    // crafted count.
    match = m;
    if (!players.TryGetValue(player, out LuaPlayer? p)) return;
    Fire("craft", [p.Value, ShownName(recipe.Name), count]);
  }

  /// <summary>
  /// What the script may do with a player directly.
  /// </summary>
  void CraftMethods(Dictionary<string, LuaValue> methods)
  {
    // n defaults to 1 and may be given as nil. p:has("planks", 4) is true when the player holds 4
    // or more planks.
    methods["has"] = Method("has", "p:has(\"planks\", 4)", (ctx, p) =>
    {
      string name = Item(ctx, "p:has");
      int wanted = 1;
      var count = ctx.HasArgument(2) ? ctx.GetArgument(2) : LuaValue.Nil;
      if (count.Type != LuaValueType.Nil && (!Fields.Whole(count, out wanted) || wanted < 0))
        throw new ScriptFail($"p:has(item, n): n is how many, a whole number of 0 or more, like p:has(\"planks\", 4); not {Fields.Show(count)}");
      return p.Player.Has(match.Defs.Item(name).Id) >= wanted;
    });

    // Only items held in a positive count appear, keyed by shown name, so a player holding nothing
    // gets an empty table.
    methods["items"] = Method("items", "p:items()", (ctx, p) =>
    {
      var items = new LuaTable();
      foreach (var defined in match.Defs.Items)
      {
        int count = p.Player.Has(defined.Id);
        if (count > 0)
          items[ShownName(defined.Name)] = count;
      }
      return items;
    });

    // learn and forget both call Learn and differ only in its flag.
    methods["learn"] = Method("learn", "p:learn(\"iron_sword\")", (ctx, p) =>
    {
      int recipe = RecipeNamed(Name(ctx, 1, "p:learn(recipe) needs a recipe's name, like p:learn(\"iron_sword\")"), "p:learn");
      Engine("p:learn", () => p.Player.Learn(recipe, true));
    });

    methods["forget"] = Method("forget", "p:forget(\"iron_sword\")", (ctx, p) =>
    {
      int recipe = RecipeNamed(Name(ctx, 1, "p:forget(recipe) needs a recipe's name, like p:forget(\"iron_sword\")"), "p:forget");
      Engine("p:forget", () => p.Player.Learn(recipe, false));
    });

    methods["knows"] = Method("knows", "p:knows(\"iron_sword\")", (ctx, p) => p.Player.Knows(
      RecipeNamed(Name(ctx, 1, "p:knows(recipe) needs a recipe's name, like p:knows(\"iron_sword\")"), "p:knows")));

    // A string is looked up as a station block, while nil or no argument gives 0, which opens hand
    // crafting. Any other type fails.
    methods["craft"] = Method("craft", "p:craft(\"workbench\")", (ctx, p) =>
    {
      var station = ctx.HasArgument(1) ? ctx.GetArgument(1) : LuaValue.Nil;
      int at = station.Type switch
      {
        LuaValueType.String => StationNamed(station.Read<string>(), "p:craft"),
        LuaValueType.Nil => 0,
        _ => throw new ScriptFail($"p:craft(station) names the block things are made at, like p:craft(\"anvil\"), or nothing for what is made by hand; not {Fields.Show(station)}"),
      };
      Engine("p:craft", () => p.Player.OpenCraft(at));
    });
  }

  /// <summary>
  /// The name first goes through Named, with a test of whether such a recipe exists, and is then
  /// looked up again. The error separates a game with no recipes at all from a name that does not
  /// match.
  /// </summary>
  int RecipeNamed(string name, string what)
  {
    name = Named(name, n => match.Defs.RecipeIndex(n) >= 0, what);
    if (match.Defs.RecipeIndex(name) is var index and >= 0)
      return index;
    var known = match.Defs.Recipes.ConvertAll(r => r.Name);
    throw new ScriptFail(known.Count == 0
      ? $"{what}: the game declares no recipes; declare one like recipes {{ {(Words.IsId(name) ? name : "planks")} = {{ needs = {{ log = 1 }} }} }}"
      : $"{what}: there is no recipe \"{name}\"{Words.Suggest(name, known)}; the recipes are {Words.List(known)}");
  }

  int StationNamed(string name, string what)
  {
    var defs = match.Defs;
    name = Named(name, n => defs.Blocks.Exists(b => b.Name == n), what);
    // The block with id 0 never counts as a station.
    var station = defs.Blocks.Find(b => b.Name == name && b.Id != 0);
    if (station is not null && defs.IsStation(station.Id))
      return station.Id;
    // Name the stations that exist, not every block.
    var stations = new List<string>();
    // Stations are found from the recipes' At values that are not 0, listed without duplicates.
    foreach (var made in defs.Recipes)
      if (made.At != 0 && !stations.Contains(defs.Block(made.At).Name))
        stations.Add(defs.Block(made.At).Name);
    // When the game has no stations, this error wins even over an unknown block name.
    if (stations.Count == 0)
      throw new ScriptFail($"{what}: \"{name}\" is no station: no recipe of the game is made at a block (at = \"workbench\"); {what}() opens what is made by hand");
    if (station is null)
      throw new ScriptFail($"{what}: there is no kind of block \"{name}\"{Words.Suggest(name, stations)}; the stations are {Words.List(stations)}");
    // The name is a real block, but no recipe is made at it.
    throw new ScriptFail($"{what}: no recipe is made at \"{name}\" (at = \"{name}\"); the stations are {Words.List(stations)}");
  }

  /// <summary>
  /// Is this a name a region can be given: a lower-case letter, then lower-case letters, digits
  /// or underscores, at most 24 in all?
  /// </summary>
  static bool IsRegionName(string n)
  {
    // "north_gate" passes. "North", "1st" and any name of 25 characters fail.
    if (string.IsNullOrEmpty(n) || n.Length > 24 || n[0] < 'a' || n[0] > 'z')
      return false;
    foreach (char c in n)
      if ((c < 'a' || c > 'z') && (c < '0' || c > '9') && c != '_')
        return false;
    return true;
  }
}
