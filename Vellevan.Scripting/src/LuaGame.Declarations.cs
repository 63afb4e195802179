using System;
using System.Collections.Generic;
using Vellevan.Api;
using Vellevan.Core;
using Lua;

namespace Vellevan.Scripting;

public sealed partial class LuaGame {

  // card { name, blurb, teams = { { id, name, colour }, ... }, options = { id = { choices, start } }, play = { ... }, min_players, max_players, stays } - the level's card
  private void ReadCard(LuaTable t, int line) {
    var b = Top(t, "card", line, "The card", ["name", "blurb", "teams", "options", "play", "min_players", "max_players", "stays"]);
    var card = new CardDecl { Name = b.Text("name", null, "name = \"Bridge Rush\""), Blurb = b.Text("blurb", "") };
    if (card.Name.Length is 0 or > 40) throw b.Fail("card.name must be 1 to 40 characters", "name");
    var teams = b.Table("teams");
    if (teams != null) {
      // Any string key means the teams were written as a map and not a list. The smallest line
      // number among those keys is kept so the report points at the first one written.
      var where = int.MaxValue;
      foreach (var pair in teams)
        if (pair.Key.Type == LuaValueType.String) where = Math.Min(where, LineOf("card", line, "teams", pair.Key.Read<string>()));
      if (where != int.MaxValue) throw new ScriptFail("card.teams is a list, in the order players see the teams: teams = { { id = \"red\", name = \"Red\", colour = \"#E63329\" }, { id = \"blue\", name = \"Blue\", colour = \"#296BEB\" } }", where);
      var list = new Fields(this, teams, "card.teams", "card", line, ["teams"], "", new string[0], true);
      // No teams at all is allowed. A single team, or more than 8, is rejected.
      if (list.List.Count is 1 or > 8) throw b.Fail($"card.teams has {list.List.Count} team{(list.List.Count == 1 ? "" : "s")}; a game has no teams, or 2 to 8", "teams");
      for (var i = 0; i < list.List.Count; i++) {
        if (list.List[i].Type != LuaValueType.Table) throw list.Fail($"card.teams: team {i + 1} must be a table like {{ id = \"red\", name = \"Red\", colour = \"#E63329\" }}", i + 1);
        var c = new Fields(this, list.List[i].Read<LuaTable>(), $"card.teams[{i + 1}]", "card", line, ["teams", i + 1], "A team", ["id", "name", "colour"], false);
        var id = c.Text("id", null, "id = \"red\"");
        if (!Words.IsId(id)) throw c.Fail($"card.teams[{i + 1}].id \"{id}\" must be a short name of small letters, digits and _, like \"red\"", "id");
        if (id is "most" or "everyone") throw c.Fail($"card.teams[{i + 1}].id cannot be \"{id}\": win(\"{id}\") already means {(id == "most" ? "the highest score wins" : "every player wins")}. Give the team another id, like \"red\"", "id");
        if (card.Teams.Exists(x => x.Id == id)) throw c.Fail($"card.teams: two teams have the id \"{id}\"", "id");
        var colour = c.Text("colour", null);
        // Without a colour, a team takes the palette entry for its position. Words.Colour
        // overwrites this value only when a colour is written.
        var value = TeamColours[i];
        if (colour != null && !Words.Colour(colour, out value)) throw c.Fail($"card.teams[{i + 1}].colour must be written \"#RRGGBB\", like \"#E63329\", not \"{colour}\"", "colour");
        // The name defaults to the id with its first letter raised, so "red" becomes "Red".
        card.Teams.Add(new() { Id = id, Name = c.Text("name", char.ToUpperInvariant(id[0]) + id[1..]), Colour = value });
      }
    }
    var options = b.Table("options");
    if (options != null) {
      var box = new Fields(this, options, "card.options", "card", line, ["options"], "");
      foreach (var key in Keys(box, "option")) {
        if (!Words.IsId(key)) throw box.Fail($"card.options: \"{key}\" must be a short name of small letters, digits and _, like team_size", key);
        var value = box[key];
        if (value.Type != LuaValueType.Table) throw box.Fail($"card.options.{key} must list its choices, like {key} = {{ 1, 2, 4, start = 2 }}", key);
        var menu = new Fields(this, value.Read<LuaTable>(), $"card.options.{key}", "card", line, ["options", key], "An option", ["start"], true);
        if (menu.List.Count is 0 or > 16) throw box.Fail($"card.options.{key} must list 1 to 16 choices, like {key} = {{ 1, 2, 4, start = 2 }}", key);
        var choices = new int[menu.List.Count];
        for (var i = 0; i < choices.Length; i++) {
          if (!Fields.Whole(menu.List[i], out choices[i]) || choices[i] is < 0 or > 1000000) throw menu.Fail($"card.options.{key}: choice {i + 1} must be a whole number from 0 to 1000000, not {Fields.Show(menu.List[i])}", i + 1);
          // The search covers only the choices before i, so a repeat is reported at its second
          // place. For { 1, 2, 2 } that is choice 3.
          if (Array.IndexOf(choices, choices[i], 0, i) >= 0) throw menu.Fail($"card.options.{key} lists {choices[i]} twice", i + 1);
        }
        // With no start, the first listed choice is the start, and it always passes the check
        // below.
        var start = menu.Whole("start", choices[0], 0, 1000000);
        if (!Array.Exists(choices, c => c == start)) throw menu.Fail($"card.options.{key}.start is {start}, which is not one of its choices ({string.Join(", ", choices)})", "start");
        card.Options.Add(new() { Id = key, Choices = choices, Start = start });
      }
    }
    // team_size is the seats in each team: where the game has teams, its choices are 1 to 16
    if (card.Teams.Count > 0) {
      // This runs after all options are read, so team_size's choices are known. It applies only
      // when the card has teams.
      var sizes = card.Options.Find(o => o.Id == "team_size");
      if (sizes != null && Array.Exists(sizes.Choices, c => c is < 1 or > 16)) throw b.Fail("card.options.team_size is the seats in each team: its choices must be 1 to 16", "options");
    }
    var play = b.Table("play");
    if (play != null) {
      var box = new Fields(this, play, "card.play", "card", line, ["play"], "", new string[0], true);
      if (box.List.Count == 0) throw b.Fail("card.play must name how the game is played: \"party\", \"matchmaking\" or both", "play");
      // Play is cleared before the flags are OR-ed in, so the list replaces any default. Naming a
      // way twice only sets its flag twice.
      card.Play = 0;
      // A value that is not a string becomes null and falls to the default case, which names it in
      // the complaint.
      for (var i = 0; i < box.List.Count; i++) switch (box.List[i].Type == LuaValueType.String ? box.List[i].Read<string>() : null) {
        case "party": card.Play |= Play.PartyOnly; break;
        case "matchmaking": card.Play |= Play.Matchmaking; break;
        default: throw box.Fail("card.play: " + Fields.Show(box.List[i]) + " is not a way to play; the ways are \"party\" and \"matchmaking\"", i + 1);
      }
    }
    // how many players the game runs with, 0 where the card does not say; the least may not be more than the most
    card.MinPlayers = b.Whole("min_players", 0, 1, 64);
    card.MaxPlayers = b.Whole("max_players", 0, 1, 64);
    // The bounds are compared only when both are given. A card with just one of them is never
    // rejected here.
    if (card.MinPlayers > 0 && card.MaxPlayers > 0 && card.MinPlayers > card.MaxPlayers) throw b.Fail($"card.min_players ({card.MinPlayers}) is more than card.max_players ({card.MaxPlayers})", "min_players");
    card.Stays = b.Flag("stays", false);
    Declared.Card = card;
  }

  // texts { key = text, ... } - the wording the scripts show a player; a number in braces is the formatter's blank, {1}, {2}, and everything else is itself
  private void ReadTexts(LuaTable t, int line) {
    var b = Top(t, "texts", line, "");
    foreach (var language in Keys(b, "text")) {
      var word = b.Text(language, null);
      // The scan allows only {n} blanks, with n a number of one or two digits from 1 upward. A }
      // met outside a blank is an error.
      for (var i = 0; i < word.Length; i++) {
        if (word[i] == '}') throw b.Fail("texts." + language + " has a } without its {; a blank is a number in braces, like {1}", language);
        if (word[i] != '{') continue;
        // The search starts at the { itself, so close is past i when found.
        var close = word.IndexOf('}', i);
        var name = close < 0 ? "" : word[(i + 1)..close];
        if (close < 0 || name.Length == 0 || name.Length > 2 || !int.TryParse(name, out var number) || number < 1)
          throw b.Fail($"texts.{language}: a blank is a number in braces, like {{1}} and {{2}}; \"{(close < 0 ? word[i..] : word.Substring(i, close - i + 1))}\" is not one", language);
        // Jumping to close skips the blank's digits and its }, so that } is not taken as a stray
        // one.
        i = close;
      }
      // A later declaration of the same key replaces the earlier text.
      Declared.Texts[language] = word;
    }
  }

  // varies - how much each plant of a kind differs from the next, 0 to 1, kept in tenths; only a plant has it
  private static int Varying(Fields b, string name, bool plant) {
    if (!b.Has("varies")) return 0;
    if (!plant) throw b.Fail($"blocks.{name}.varies is how much each plant of a kind differs from the next (shifted in its block, turned, leaning, taller or shorter), 0 to 1: only a block with shape = \"plant\" has it, like reeds = {{ look = \"reeds\", shape = \"plant\", varies = 0.8 }}", "varies");
    // The value is kept in tenths: varies = 0.8 is stored as 8.
    return (int)Math.Round(b.Number("varies", 0, 0, 1) * 10);
  }

  // a liquid has no passing through, no beam, no switch, no wear - say which of those was written, and what a water or a lava does instead
  private static string NotOnALiquid(string name, string field) => field switch {
    "solid" or "aimed" => $"blocks.{name} is a liquid, which is never solid and which the look never meets (one aims through it at what is behind): take {field} away",
    "breakable" or "break_time" => $"blocks.{name} is a liquid, which cannot be broken: it lies where the ground's formula puts it (terrain.water, lakes) and fills what is dug below its level; the rules may take it away with world.set or world.fill. Take {field} away",
    "states" or "used" or "stepped" or "hears" => $"blocks.{name} is a liquid, which has no states and does nothing when used, stepped on or signalled: take {field} away (on.wet and on.dry tell the rules of a player coming into it and out of it)",
    "top" or "side" or "bottom" => $"blocks.{name} is a liquid, which shows one picture, its look, drifting over its surface: take {field} away",
    "slide" or "bounce" or "launch" or "speed" or "jump" => $"blocks.{name} is a liquid, which nobody stands on: {field} is a solid block's. How fast a body moves in it is swim = 0.55",
    _ => $"blocks.{name} is a liquid, which has no {field}: a liquid says look, tint, light, light_colour, glow, sound, hurts, kills, swim and see",
  };

  // one of a block's numbers, from min to max, or the fallback where it is not said - what it means and an example go into the complaint
  private static double Act(Fields b, string name, string field, double fallback, double min, double max, string means, string example) {
    if (!b.Has(field)) return fallback;
    var value = b[field];
    // The negated comparisons also reject NaN, which fails both >= and <=.
    if (value.Type != LuaValueType.Number || !(value.Read<double>() >= min) || !(value.Read<double>() <= max))
      throw b.Fail($"blocks.{name}.{field} is {means}: a number from {Fields.Show(min)} to {Fields.Show(max)}, not {Fields.Show(value)}. Like {example}", field);
    return value.Read<double>();
  }

  // the pictures this level ships, for the help a missing or broken face is sent with
  private string PictureHelp() {
    var has = new List<string>(Folder.Pictures);
    return (has.Count == 0 ? " This level has no pictures yet." : " Its pictures: " + Words.List(has) + ".") + " Take one from the kit (vellevan kit) or draw one (./vellevan guide pictures).";
  }

  // a face's picture: named with small letters, digits and _, in the level's own folder and able to be shown
  private void NeedPicture(Fields f, string where, string field, string picture) {
    if (!Pictures.IsName(picture)) throw f.Fail($"{where}: \"{picture}\" cannot be a picture's name: small letters, digits and _, starting with a letter, like mossy_stone", field);
    if (!Folder.Has(picture)) throw f.Fail($"{where}: this level has no picture \"{picture}\" (the file textures/{picture}.png)" + Words.Suggest(picture, Folder.Pictures) + "." + PictureHelp(), field);
    var cannot = Folder.Problem(picture);
    if (cannot != null) throw f.Fail($"{where}: the picture \"{picture}\" cannot be shown: {cannot}", field);
  }

  // blocks { name = { field = value, ... } } - a block's look, shape, sound, light and how hard it is to break
  private void ReadBlocks(LuaTable t, int line) {
    var b = Top(t, "blocks", line, "");
    var names = Keys(b, "block");
    // Blocks from earlier declarations count too, so the 8000 limit holds across every blocks
    // call.
    if (Declared.Blocks.Count + names.Count > 8000) throw b.Fail("blocks: a game has at most 8000 kinds of block", null);
    foreach (var name in names) {
      if (name == "air") throw b.Fail("blocks: \"air\" is the empty cell and cannot be declared", name);
      var spec = b[name];
      // When spec is a table, the fields allowed are those BlockFieldsFor gives for it. Otherwise
      // the plain BlockFields list is used.
      var f = Entry(b, name, "block", spec.Type == LuaValueType.Table ? BlockFieldsFor(spec.Read<LuaTable>()) : BlockFields);
      // the look - a picture of this level where the game has a folder, one of the built-in looks where it has none; top, side and bottom let a face show another picture
      var look = f.Text("look", null,
        Folder != null ? "look = \"planks\": the name of a picture of this level (the file textures/planks.png)"
                       : "look = \"planks\" (looks: " + Words.List(Looks.All) + ")");
      var top = f.Text("top", ""); var side = f.Text("side", ""); var bottom = f.Text("bottom", "");
      // With a folder, every named face must be a picture of the level and be showable. Without
      // one, only the name's form is checked.
      if (Folder != null) {
        foreach (var (facing, picture) in new[] { ("top", top), ("side", side), ("bottom", bottom) })
          if (picture.Length > 0) NeedPicture(f, "blocks." + name + "." + facing, facing, picture);
        if (!Pictures.IsName(look)) throw f.Fail($"blocks.{name}: \"{look}\" cannot be a picture's name: small letters, digits and _, starting with a letter, like mossy_stone", "look");
        var every = new BlockDef { Look = look, Top = top, Side = side, Bottom = bottom };
        // The first missing picture throws, so at most one is reported per block.
        foreach (var missing in Pictures.Missing(every, Folder.Has))
          throw f.Fail($"blocks.{name}: this level has no picture \"{missing}\" (the file textures/{missing}.png{(missing == look ? $", or {look}_top and {look}_side for a block whose top differs from its sides" : "")})" + Words.Suggest(missing, Folder.Pictures) + "." + PictureHelp(), "look");
        // Each face index is resolved through Pictures.Face, so a derived picture name is checked
        // as well as the names written.
        foreach (var face in new[] { 4, 0, 5 }) {
          var picture = Pictures.Face(every, face, Folder.Has);
          var cannot = Folder.Problem(picture);
          if (cannot != null) throw f.Fail($"blocks.{name}: the picture \"{picture}\" cannot be shown: {cannot}", "look");
        }
      } else {
        if (!Looks.Has(look)) throw f.Fail($"blocks.{name}: look \"{look}\" is not one the game has" + Words.Suggest(look, Looks.All) + ". Looks: " + Words.List(Looks.All), "look");
        foreach (var (facing, picture) in new[] { ("top", top), ("side", side), ("bottom", bottom) })
          if (picture.Length > 0 && !Pictures.IsName(picture)) throw f.Fail($"blocks.{name}.{facing}: \"{picture}\" cannot be a picture's name: small letters, digits and _, starting with a letter", facing);
      }
      // the shape - a table of its own boxes, one of the looks a block can have, or the name of a shape
      string ownShape = null;
      var shape = "cube";
      var shaped = f["shape"].Type;
      if (shaped == LuaValueType.Table) {
        ownShape = "block:" + name;
        // A table shape becomes a shape of its own, named "block:" plus the block's name. The
        // block keeps the cube look.
        Declared.Shapes.Add(new() { Name = ownShape, Boxes = ReadBoxes(f, "shape", "blocks." + name + ".shape"), Line = f.Line("shape"), OfBlock = true });
      } else if (shaped != LuaValueType.Nil) {
        shape = f.Text("shape", "cube");
        if (Array.IndexOf(BlockLooks, shape) < 0) {
          if (ShapeNamed(shape) == null) { var which = new List<string>(BlockLooks); which.AddRange(ShapeNames()); throw f.Fail("blocks." + name + ".shape is what the block looks like: \"cube\" (when not said), \"plant\" (two pictures crossing, like a flower or tall grass), \"glass\" (a block one sees through where its picture is clear), \"leaves\" (a tree's leaves: a block with gaps one sees through), \"liquid\" (water or lava: bodies swim in it), a shape's name (one of the ready ones, or the level's own: shapes { ... }), or its own boxes, like shape = { { 6, 0, 6, 10, 10, 10 } }; not \"" + shape + "\"" + Words.Suggest(shape, which), "shape"); }
          // A named shape is kept in ownShape, and the block itself is given the cube look.
          ownShape = shape; shape = "cube";
        }
      }
      var shapeIndex = Array.IndexOf(BlockLooks, shape);
      // This relies on BlockLooks listing the looks in the same order as BlockShape's values.
      var plant = shapeIndex == (int)BlockShape.Plant;
      if (plant && f.Flag("solid", false)) throw f.Fail("blocks." + name + " is a plant, and a plant cannot be solid: bodies, arrows and thrown things pass through it. Take solid = true away, or make it a block: shape = \"cube\"", "solid");
      var liquid = shapeIndex == (int)BlockShape.Liquid;
      if (liquid) {
        // a liquid is never solid and the look never meets it; it cannot be broken, so the time a break takes is not said; and it has no states, nothing it can be used for and no way to tell the rules what is in it
        var kept = Array.Find(BlockFieldsFor(spec.Type == LuaValueType.Table ? spec.Read<LuaTable>() : new LuaTable()), field => f.Has(field) && Array.IndexOf(LiquidFields, field) < 0);
        if (kept != null) throw f.Fail(NotOnALiquid(name, kept), kept);
      } else foreach (var field in new[] { "swim", "see" }) if (f.Has(field)) throw f.Fail($"blocks.{name}.{field} is a liquid's ({(field == "swim" ? "how fast a body moves in it" : "how far one sees through it")}): give it shape = \"liquid\", like water = {{ look = \"water\", shape = \"liquid\" }}", field);
      // what it is made of, for its sounds; where it does not say, a plant and leaves sound like leaves, glass like stone and a liquid like water
      var material = f.Text("sound", "");
      if (material.Length > 0 && Array.IndexOf(Pictures.Materials, material) < 0) throw f.Fail($"blocks.{name}.sound says what the block is made of, for its sounds: one of {Words.List(Pictures.Materials)}, not \"{material}\"" + Words.Suggest(material, Pictures.Materials), "sound");
      // This default applies only when sound is not said. A cube with no sound keeps an empty
      // material.
      if (material.Length == 0) material = plant || shapeIndex == (int)BlockShape.Leaves ? "leaves" : shapeIndex == (int)BlockShape.Glass ? "stone" : liquid ? "water" : "";
      var text = f.Text("tint", "#FFFFFF");
      if (!Words.Colour(text, out var tint)) throw f.Fail($"blocks.{name}.tint must be written \"#RRGGBB\", like \"#7BE08A\", not \"{text}\"", "tint");
      Declared.Blocks.Add(new() {
        Name = name, Look = look, Top = top, Side = side, Bottom = bottom, Sound = material, Tint = tint, Shape = (BlockShape)shapeIndex,
        Solid = !liquid && f.Flag("solid", !plant), Aimed = !liquid && f.Flag("aimed", true), Shaped = f.Has("shape") || f.Has("solid") || f.Has("aimed"),
        OwnShape = ownShape, Light = f.Whole("light", 0, 0, 15),
        Glow = f.Flag("glow", f.Whole("light", 0, 0, 15) > 0),
        Effect = f.Text("effect", ""),
        BreakMs = (int)Math.Round(f.Number("break_time", plant ? 0.1 : 0.5, 0, 60) * 1000),
        Breakable = !liquid && f.Flag("breakable", true),
        Span = liquid ? 0 : f.Whole("span", 4, 0, 32),
        Varies = Varying(f, name, plant),
        Bouncy = f.Flag("bouncy", false), Slippery = f.Flag("slippery", false),
        Slide = Act(f, name, "slide", 0, 0, 1, "how slippery it is to walk on, 0 ordinary ground and 1 ice", "ice = { look = \"ice\", slide = 1 }"),
        Bounce = Act(f, name, "bounce", 0, 0, 1, "the share of a fall's speed it gives back upward (1 is Minecraft's slime: dropped from 6 blocks, back up 4)", "slime = { look = \"slime\", bounce = 0.9 }"),
        Launch = Act(f, name, "launch", 0, 0, 40, "the speed, in blocks a second, it throws whoever stands on it upward (20 is about 6 blocks up)", "pad = { look = \"jump_pad\", launch = 20 }"),
        Speed = Act(f, name, "speed", 1, 0.2, 3, "how many times as fast whoever stands on it moves", "track = { look = \"speed_pad\", speed = 1.8 }"),
        Jump = Act(f, name, "jump", 1, 0, 4, "how many times as high whoever stands on it jumps (0: nobody can jump on it)", "mud = { look = \"mud\", speed = 0.4, jump = 0.5 }"),
        Hurts = Act(f, name, "hurts", 0, 0, BlockDef.MostHurts, "the health a player touching it loses each second", "cactus = { look = \"cactus\", hurts = 2 }"),
        Kills = f.Flag("kills", false),
        Acting = Array.Exists(ActingFields, f.Has),
        // whether a blast spares it, and its own blast when it is a bomb
        BlastProof = f.Flag("blast_proof", false),
        Explode = f.Has("explode") ? ReadBlast(f, "blocks." + name) : null,
        Swim = liquid ? Act(f, name, "swim", 0.55, 0.1, 1, "how fast a body moves in it, as a share of walking", "water = { look = \"water\", shape = \"liquid\", swim = 0.55 }") : 0.55,
        See = liquid ? Act(f, name, "see", 12, 0, 64, "how many blocks of it one sees through (0: nothing is seen through it, as lava)", "lava = { look = \"lava\", shape = \"liquid\", see = 0 }") : 12,
      });
      // This is the block just added. The readers below change it in place, so they must run after
      // the Add.
      var block = Declared.Blocks[^1];
      block.LightColour = ReadLightColour(f, "blocks." + name);
      // its beam, where it has one
      if (f.Has("beam")) ReadBlockBeam(f, "blocks." + name, block);
      // its states
      ReadStates(f, name, block);
      // the light colours of its states
      CheckLightColours(f, name, block);
      // what falls out when it is broken
      ReadDrops(f, name, block);
      // what it holds as a chest
      ReadChest(f, name, block);
      // what digging it gives
      ReadDig(f, name, block);
      // what using it with a tool in the hand does
      ReadToolBlock(f, name, block);
      // its grid, 2 to 5, and 3 where it is given without a number
      if (f.Has("grid")) block.Grid = f.Whole("grid", 3, 2, 5);
      // a field that acts on whoever touches the block only works on a solid one
      var was = Array.Find(ActingFields, f.Has);
      // Liquids are exempt here, since the liquid check above already limits their fields.
      if (was != null && !block.Solid && !liquid) throw f.Fail($"blocks.{name}.{was}: only a solid block acts on whoever touches it, and nothing stands on, leans on or bumps one that is not " + (plant ? "(a plant never is). Give it to a block, like ice = { look = \"ice\", slide = 1 }" : "(solid = false). Take solid = false away, or take " + was + " away"), was);
      // a fuse is only a bomb's
      if (f.Has("fuse") && block.Explode == null) throw f.Fail("blocks." + name + ".fuse is a bomb's: give it explode = { power = 3 } too", "fuse");
      // The fuse is read only for a bomb and defaults to 3.
      if (block.Explode != null) block.Fuse = f.Number("fuse", FuseWhenNotSaid, ShortestFuse, LongestFuse);
      // a bomb cannot be blast proof
      if (block.Explode != null && block.BlastProof) throw f.Fail("blocks." + name + " is a bomb and blast_proof: a bomb goes off, so it cannot be both", "blast_proof");
      // a bomb must be breakable: breaking one in time is what stops it, and a bomb that cannot be broken can never be stopped
      if (block.Explode != null && !block.Breakable) throw f.Fail("blocks." + name + " is a bomb that cannot be broken: a bomb must be breakable (breaking one in time stops it)", "breakable");
    }
  }

  // explode = { power, damage, knockback } - a bomb's blast: how far it breaks blocks, how much it hurts and how much it throws
  private BlastDecl ReadBlast(Fields parent, string where) {
    var value = parent["explode"];
    if (value.Type != LuaValueType.Table) throw parent.Fail(where + $".explode is a table like {{ power = 3, damage = 6, knockback = 10 }}, not " + Fields.Show(value), "explode");
    var f = new Fields(this, value.Read<LuaTable>(), where + ".explode", parent.Call, parent.CallLine, parent.PathTo("explode"), "An explosion", ["power", "damage", "knockback"], false);
    // NaN is the fallback because a missing power gives no number to clamp. It lets the next line
    // tell "not said" apart from a value.
    var blast = new BlastDecl { Power = f.Number("power", double.NaN, 1, Blast.MostPower) };
    if (double.IsNaN(blast.Power)) throw f.Fail($"{where}.explode needs its power: how far it breaks blocks, 1 to 8, like explode = {{ power = 3 }}", null);
    // by the size of the blast, where no number is given: a little one hurts and throws less
    blast.Damage = f.Number("damage", Math.Min(Blast.MostDamage, 2 * blast.Power), 0, Blast.MostDamage);
    blast.Knockback = f.Number("knockback", Math.Min(Blast.MostKnockback, 3 * blast.Power), 0, Blast.MostKnockback);
    return blast;
  }
}
