/*
 * Turns Lua values from a level script into checked game data. It covers remembered words and
 * players for an animal's memory, answers from on.feed, the mood call, effects fired at a place,
 * mood dials read field by field, movements with their tracks, cues and view, and effect
 * definitions with a last check against the blocks. Most readers wrap a table in Fields, check
 * each field's type and range, and throw ScriptFail or Fields.Fail with a message that names the
 * field. The engine entry points set the shared match before calling Lua, and players,
 * awayPlayers, declaredAt and Declared are shared across these methods. CheckEffects reads
 * Declared.Blocks and Declared.Effects, so it only finds what has already been read into them.
 */
using System.Security.Cryptography;
using Vellevan.Api;
using Vellevan.Core;
using Lua;

namespace Vellevan.Scripting;

public sealed partial class LuaGame : Mod, ISiteMaker, ISiteRules
{
  /// <summary>A remembered word: one of the level's own names when the memory started as one, else any value the memory's kind takes.</summary>
  private MemoryValue AnimalWord(MemoryName name, LuaValue value)
  {
    // When the memory starts as something other than a word, FromLua converts the value with the
    // "a.memory" prefix. Only word memories are held to the level's names.
    if (name.Start.Kind != MemoryKind.Word) return FromLua(name, value, "a.memory");
    // A word memory has to stay a string. For example, a memory that starts as "none" and is set
    // to 3 fails here instead of changing kind.
    if (value.Type != LuaValueType.String)
      throw new ScriptFail($"a.memory.{name.Name} is one of the level's names in quotes (it starts as \"{name.Start.Word}\"), " +
        $"not {Fields.Show(value)}: a remembered name keeps the kind it starts with", 0);
    string word = value.Read<string>();
    // levelWords holds the level's names. Any string outside it fails, and Words.Suggest adds
    // close matches to the message.
    if (!levelWords.Contains(word))
      throw new ScriptFail($"a.memory.{name.Name}: \"{word}\" is none of the level's names{Words.Suggest(word, levelWords)}. " +
        $"A remembered word is the name of an item, a block, a kit, a counter, a kind of animal, a team or a text's key (or \"none\"): never words of the game's own", 0);
    return MemoryValue.Named(word);
  }

  /// <summary>A player to remember: one in the match, one remembered from before, or nil for nobody.</summary>
  private MemoryValue PlayerToRemember(MemoryName name, LuaValue value)
  {
    // Setting nil remembers nobody.
    if (value.Type == LuaValueType.Nil) return MemoryValue.Nobody;
    // A live LuaPlayer has to still be among the match's players. Its key comes from KeyOf: on a
    // site that is the site's own key, otherwise "name:" plus its name.
    if (value.TryRead<LuaPlayer>(out var here))
    {
      if (!players.ContainsKey(here.Player))
        throw new ScriptFail($"a.memory.{name.Name} = p: that player is no longer in the match", 0);
      return MemoryValue.OfPlayer(KeyOf(here.Player), here.Player.Name);
    }
    if (value.TryRead<LuaAway>(out var away)) return MemoryValue.OfPlayer(away.Key, away.Name);
    throw new ScriptFail($"a.memory.{name.Name} is a player (its kind remembers it as \"player\"): set it to a player, " +
      $"like a.memory.{name.Name} = p, or nil for nobody; not {Fields.Show(value)}", 0);
  }

  /// <summary>A remembered player back in Lua: the player itself while in the match, else a stand-in that keeps its key and name.</summary>
  private LuaValue PlayerRemembered(in MemoryValue v)
  {
    // An empty or null Word stands for nobody and reads back as nil.
    if (string.IsNullOrEmpty(v.Word)) return LuaValue.Nil;
    // Live players come first. Each one's KeyOf is compared with the stored key in a linear scan
    // over the match's players.
    foreach (var kv in players)
      if (KeyOf(kv.Key) == v.Word) return kv.Value.Value;
    if (awayPlayers.TryGetValue(v.Word, out LuaValue known)) return known;
    var away = new LuaAway { Key = v.Word, Name = v.Who ?? "", Metatable = awayMeta };
    var value = new LuaValue(away);
    if (awayPlayers.Count > 1024) awayPlayers.Clear();
    awayPlayers[v.Word] = value;
    return value;
  }

  /// <summary>The key a player is remembered by: the site's own key for it, or its name off a site.</summary>
  private string KeyOf(IMatchPlayer p) =>
    match is ISiteMatch site ? site.PlayerKey(p) : "name:" + p.Name;

  /// <summary>
  /// Meter crossings are only asked for when the script has registered an on.meter handler.
  /// </summary>
  public override bool HearsMeters => handlers.ContainsKey("meter");

  public override void MeterCrossed(IMatch m, IMatchAnimal animal, string meter, string how)
  {
    // match is set before firing so that the handler and the helpers it calls act on this match.
    match = m;
    Fire("meter", new LuaValue[] { AnimalValue(animal), meter, how });
  }

  /// <summary>Asks on.feed what a food does: false refuses it, a table of amounts gives those, anything else leaves it to the kind's own eating.</summary>
  public override FeedAnswer? Feeding(IMatch m, IMatchPlayer player, IMatchAnimal animal, string item)
  {
    match = m;
    // If there is no on.feed handler, or the feeder is not among the known players, the answer is
    // null. That leaves the food to the kind's own eating.
    if (!handlers.TryGetValue("feed", out LuaValue handler) || !players.TryGetValue(player, out var feeder)) return null;
    var result = new LuaValue[1];
    // CallKeeping places the handler's first return value in result. A failed call is reported and
    // treated the same as giving no answer.
    ScriptError? error = script.CallKeeping(handler, "on.feed", result, new LuaValue[] { feeder.Value, AnimalValue(animal), item });
    if (error != null)
    {
      Report(error);
      return null;
    }
    LuaValue answer = result[0];
    // true gives null, so the kind eats as usual. false refuses the food.
    if (answer.Type == LuaValueType.Boolean)
      return answer.Read<bool>() ? null : new FeedAnswer { Refused = true };
    // A number, string or any other value that is not a table also gives null.
    if (answer.Type != LuaValueType.Table) return null;
    // The allowed keys are the kind's meter names plus "health". A kind that has no meters only
    // accepts health.
    List<string> meters = this.KindOf(animal)?.Meters?.ConvertAll(x => x.Name) ?? new List<string>();
    var gives = new FeedAnswer();
    foreach (var kv in answer.Read<LuaTable>())
    {
      // A key that is not a string is shown as text so the message can print it. It can never
      // match a meter name, so it always fails.
      string key = kv.Key.Type == LuaValueType.String ? kv.Key.Read<string>() : Fields.Show(kv.Key);
      // A single bad entry reports the error and drops the whole answer rather than applying part
      // of it. NaN counts as bad. For example, { health = 10, fur = 5 } for a kind without a fur
      // meter gives null.
      if (kv.Value.Type != LuaValueType.Number || double.IsNaN(kv.Value.Read<double>()) || key != "health" && !meters.Contains(key))
      {
        var known = new List<string>(meters) { "health" };
        Report(new ScriptError
        {
          Message = $"on.feed: its answer {{ {key} = {Fields.Show(kv.Value)} }} is not what a food gives: a table of amounts for {Words.List(known)}, " +
            $"like {{ {known[0]} = 50 }}; false refuses; nothing gives what its kind's eats says",
          During = "on.feed"
        });
        return null;
      }
      // Amounts are clamped to between -1e6 and 1e6, so 2e6 becomes 1e6. Health is also floored at
      // 0, so { health = -5 } gives 0, while a meter amount may be negative.
      double amount = Math.Max(-1e6, Math.Min(1e6, kv.Value.Read<double>()));
      if (key == "health") gives.Health = Math.Max(0, amount);
      else gives.Gives.Add((key, amount));
    }
    return gives;
  }

  /// <summary>api.mood: the mood a level opens with while game.lua is read, a change (faded in) during a match.</summary>
  private void MoodLanguage()
  {
    // One function serves three phases. While a level is passed over it does nothing. While
    // game.lua loads it declares the opening mood, once. During a match it applies a change.
    api["mood"] = new LuaFunction("mood", (ctx, ct) =>
    {
      LuaTable t = TableArgument(ctx, "mood");
      // The caller's line is read before choosing a branch, so a second declaration can report the
      // line of the first.
      int line = script.CallerLine();
      if (loading && passingLevel) return new(ctx.Return());
      if (loading)
      {
        // declaredAt keeps the line of the first mood call. A second call while loading fails and
        // names that line.
        if (declaredAt.TryGetValue("mood", out int first))
          throw new ScriptFail($"mood is declared twice (first on line {first}): put all of it in one mood {{ ... }}", 0);
        declaredAt["mood"] = line;
        Fields f = Top(t, "mood", line, "The mood", MoodFields, false);
        // fade is refused in the opening mood, because there is nothing to fade from.
        if (f.Has("fade"))
          throw f.Fail("mood.fade is for a change during a match (mood { rain = 1, fade = 10 } inside a function): the mood a level opens with is simply there", "fade");
        Declared.Mood = ReadMood(f, "mood");
      }
      else
      {
        // InMatch guards the branch that changes a running match.
        InMatch("mood { ... }");
        var f = new Fields(this, t, "mood", "mood", line, null, "The mood", MoodFields, false);
        MoodChange change = ReadMood(f, "mood");
        // A fade of 2 seconds applies when none is said; it must lie between 0 and 600.
        double fade = f.Number("fade", 2, 0, 600);
        // A change that sets no dial is refused. For example, mood { fade = 5 } on its own fails
        // here, because fade is not part of the change.
        if (change.Empty)
          throw f.Fail("mood { ... } names nothing to change: name a dial, like mood { rain = 1, fade = 10 }");
        // The change and its fade are handed to Engine under "mood", which calls match.SetMood.
        Engine("mood", () => match!.SetMood(change, fade));
      }
      return new(ctx.Return());
    });
  }

  private LuaValue FireEffect(LuaFunctionExecutionContext ctx)
  {
    InMatch("effect(name, where)");
    // If the third argument is a table, the call goes to FireAimed and none of the rest of this
    // method applies.
    if (ctx.HasArgument(2) && ctx.GetArgument(2).Type == LuaValueType.Table)
      return FireAimed(ctx);
    string name = Named(ctx.GetArgument<string>(0),
      n => Declared.Effects.Exists(e => e.Name == n), "effect");
    // The effect's position in Declared.Effects is the kind number given to PlayEffect. That makes
    // the order of Declared.Effects part of what the engine sees.
    int kind = Declared.Effects.FindIndex(e => e.Name == name);
    if (kind < 0)
    {
      var effectsNow1 = Declared.Effects.ConvertAll(e => e.Name);
      throw new ScriptFail(effectsNow1.Count == 0
        ? $"effect: \"{name}\": the game defines no effects. Define it at the top: " +
          $"effects {{ {name} = {{ burst = 30, life = 1.5 }} }}"
        : $"effect: \"{name}\" is not an effect the game defines{Words.Suggest(name, effectsNow1)}; " +
          $"its effects are {Words.List(effectsNow1)}");
    }
    // The place comes from the second argument, or nil when it is missing. Within then checks it.
    var (x, y, z) = Place(ctx.HasArgument(1) ? ctx.GetArgument(1) : LuaValue.Nil, "effect");
    Within(x, y, z, "effect");
    // How long it lasts: the third argument when said, else one burst.
    double seconds = 0;
    // When the third argument is given and is not nil, it must be a number from 0 to 600. Leaving
    // it out keeps 0, which means one burst.
    if (ctx.HasArgument(2) && ctx.GetArgument(2).Type != LuaValueType.Nil)
    {
      if (ctx.GetArgument(2).Type != LuaValueType.Number || ctx.GetArgument<double>(2) < 0 ||
        ctx.GetArgument<double>(2) > 600)
        throw new ScriptFail($"effect(name, where, seconds): seconds is how long it lasts, 0 to 600 (not said: one burst)");
      seconds = ctx.GetArgument<double>(2);
    }
    // The effect is queued through Engine with its kind index, place and seconds.
    Engine("effect", () => match!.PlayEffect(kind, x, y + 65536L, z, seconds));
    return LuaValue.Nil;
  }

  /// <summary>Reads a mood change: one dial per field, with what each may be; only the dials that are said change anything (the others keep).</summary>
  private MoodChange ReadMood(Fields f, string where)
  {
    // Each dial comes from a helper that returns null when its field is not given. Unset dials
    // stay null, which is how the dials that are not said keep their value. time runs from 0 to
    // 24, day from 0 to 1440 minutes.
    var m = new MoodChange
    {
      Time = MoodFig("time", 0, 24),
      DayMinutes = MoodFig("day", 0, 24 * 60),
      Sky = MoodColour("sky"),
      Horizon = MoodColour("horizon"),
      Clouds = MoodFig("clouds", 0, 1)
    };
    if (f.Has("fog"))
    {
      // Fog is how far one can see: 0 means none, and values above 0 but under 4 are refused. For
      // example, 2 fails and 4 is kept.
      double metres = f.Number("fog", 0, 0, 2000);
      if (metres > 0 && metres < 4)
        throw f.Fail($"{where}.fog is how many metres one can see: 4 to 2000, or 0 for none", "fog");
      m.Fog = (float)metres;
    }
    m.FogColour = MoodColour("fog_colour");
    m.Tint = MoodColour("tint");
    m.Dark = MoodFig("dark", 0, 1);
    m.Rain = MoodFig("rain", 0, 1);
    m.Snow = MoodFig("snow", 0, 1);
    m.Falling = MoodItem("falling");
    m.FallingAmount = MoodFig("falling_amount", 0, 1);
    // The frame count is checked against the picture read just before it, so falling has to be
    // read before falling_frames. The same holds for floating and floating_frames.
    m.FallingFrames = MoodFrames("falling_frames", "falling", m.Falling);
    m.Floating = MoodItem("floating");
    m.FloatingAmount = MoodFig("floating_amount", 0, 1);
    m.FloatingFrames = MoodFrames("floating_frames", "floating", m.Floating);
    m.Wind = MoodFig("wind", 0, 1);
    if (f.Has("wind_from"))
    {
      LuaValue from = f["wind_from"];
      if (from.Type == LuaValueType.String)
      {
        // A word becomes its index in Winds times 90, so the word at index 2 gives 180 degrees. A
        // word that is not in Winds fails.
        int i = Array.IndexOf(Winds, from.Read<string>());
        if (i < 0)
          throw f.Fail($"{where}.wind_from is where the wind comes from: {Words.List(Winds)}, or degrees from 0 (north) round by 90 (east), " +
            $"not \"{from.Read<string>()}\"{Words.Suggest(from.Read<string>(), Winds)}", "wind_from");
        m.WindFrom = i * 90f;
      }
      else m.WindFrom = (float)f.Number("wind_from", 0, 0, 360);
    }
    if (f.Has("lightning"))
    {
      double after = f.Number("lightning", 0, 0, 120);
      // lightning is the seconds between flashes: 0 turns it off, and values above 0 but under 2
      // are refused.
      if (after > 0 && after < 2)
        throw f.Fail($"{where}.lightning is the seconds between two flashes: 2 to 120, or 0 for none", "lightning");
      m.Lightning = (float)after;
    }
    if (f.Has("cloud_kind"))
    {
      LuaValue kind = f["cloud_kind"];
      string? word = kind.Type == LuaValueType.String ? kind.Read<string>() : null;
      // A value that is not a string gives -1 and fails. The index is cast to CloudKind, so
      // Mood.CloudKinds must list the kinds in the enum's order.
      int at = word == null ? -1 : Array.IndexOf(Mood.CloudKinds, word);
      if (at < 0) throw f.Fail($"{where}.cloud_kind is the kind of cloud: {Words.List(Mood.CloudKinds)} (puffs when not said), not {Fields.Show(kind)}{(word == null ? "" : Words.Suggest(word, Mood.CloudKinds))}", "cloud_kind");
      m.CloudKind = (CloudKind)at;
    }
    if (f.Has("cloud_seed"))
    {
      LuaValue seed = f["cloud_seed"];
      // Fields.Whole has to read a whole number, and it must lie from 0 to 999999. The same seed
      // gives the same cloud arrangement.
      if (!Fields.Whole(seed, out int nr) || nr < 0 || nr > 999999)
        throw f.Fail($"{where}.cloud_seed picks the clouds' arrangement: a whole number from 0 to 999999 (the same number, the same sky), not {Fields.Show(seed)}", "cloud_seed");
      m.CloudSeed = nr;
    }
    m.ClearSun = MoodFig("clear_sun", 0, 1, "how far the clouds keep away from the sun: 0 to 1 (at 1 the sun is never covered)");
    if (f.Has("sunset"))
    {
      LuaValue sunset = f["sunset"];
      if (sunset.Type == LuaValueType.String)
      {
        // As with wind_from, a word is its index in Winds times 90 degrees.
        int at = Array.IndexOf(Winds, sunset.Read<string>());
        if (at < 0)
          throw f.Fail($"{where}.sunset is where the sun goes down: {Words.List(Winds)}, or degrees from 0 (north) round by 90 (east), " +
            $"not \"{sunset.Read<string>()}\"{Words.Suggest(sunset.Read<string>(), Winds)}", "sunset");
        m.Sunset = at * 90f;
      }
      else
        m.Sunset = MoodFig("sunset", 0, 360, "where the sun goes down: " + Words.List(Winds) + ", or degrees from 0 (north) round by 90 (east) to 360") % 360f;
    }
    // The messages passed to MoodFig list a default, such as 46 degrees here. This method itself
    // leaves the field null when it is not given.
    m.SunHeight = MoodFig("sun_height", 10, 90, "how high the sun stands at noon, in degrees: 10 to 90 (46 when not said)");
    m.Moon = MoodFig("moon", 0, 1, "how much of the moon is lit: 0 (new) to 1 (full)");
    m.Haze = MoodFig("haze", 0, 1, $"how much the air shows far off: 0 (a crisp cold day) to 1 (a thick golden haze); {Fields.Show(0.3f)} when not said");
    m.Indoors = MoodFig("indoors", 0, 1, $"how much of the sky's light is left where none of it reaches (a closed room, deep in a cave): 0 (black) to 1 (a roof makes nothing darker); {Fields.Show(0.2f)} when not said");
    if (f.Has("outside"))
    {
      LuaValue outside = f["outside"];
      if (outside.Type != LuaValueType.Boolean)
        throw f.Fail($"{where}.outside is whether the outside is drawn while one is in here: false makes the zone an inside box " +
          $"(no far view, sun, sky or weather while the eye is in it, and none of the sky's light in it); " +
          $"not {Fields.Show(outside)}", "outside");
      m.Outside = outside.Read<bool>();
      // outside = false also sets UsesInside. outside = true leaves UsesInside as it was.
      if (m.Outside == false) UsesInside = true;
    }
    return m;

    // These local helpers capture f and where, so every dial reports errors under the same prefix.
    // A says text switches to the Number overload that carries a custom message.
    float? MoodFig(string field, double min, double max, string says = null) => says == null ? Number(field, (f, where), min, max) : Number(field, min, max, says, (f, where));
    int? MoodColour(string field) => Colour(field, (f, where));
    string MoodItem(string field) => Picture(field, (f, where));
    int MoodFrames(string field, string pictureField, string picture) => Frames(field, pictureField, picture, (f, where));
  }

  /// <summary>Reads the level's own movements, each under its own name.</summary>
  private void ReadMoves(LuaTable t, int line)
  {
    Fields all = Top(t, $"moves", line);
    foreach (string name in this.Keys(all, "movement"))
    {
      // A movement's name has to be an id and must not clash with one of BodyStates' ready
      // movements. MoveNamed gives a negative result for a name that is free.
      if (!Words.IsId(name)) throw all.Fail($"moves: \"{name}\" must be a short name of small letters, digits and _, like sneeze", name);
      if (BodyStates.MoveNamed(name) >= 0)
        throw all.Fail($"moves.{name}: {name} is one of the game's ready movements: give yours another name, like my_{name}", name);
      LuaValue one = all[name];
      if (one.Type != LuaValueType.Table)
        throw all.Fail($"moves.{name} must be a table: its length and its tracks, " +
          $"like {name} = {{ length = 0.5, {{ part = \"head\", at = {{ 0, 0.5 }}, turn = {{ x = {{ 0, 20 }} }} }} }}, " +
          $"not {Fields.Show(one)}", name);
      // Each movement gets its own Fields carrying the call and the path to its entry, so errors
      // point into moves.name.
      Declared.Moves.Add(ReadMove(new Fields(this, one.Read<LuaTable>(), $"moves.{name}", all.Call, all.CallLine, all.PathTo(name), $"A movement", MoveFields, true), name, all.Line(name)));
    }
  }

  /// <summary>Seconds in hundredths, as a movement keeps them.</summary>
  private static ushort Units(double value, int units) => (ushort)Math.Round(value * units);

  /// <summary>One movement's fields, the tracks in its list, and its cues and view.</summary>
  private MoveDecl ReadMove(Fields m, string name, int line)
  {
    string where = m.Where;
    var decl = new MoveDecl { Name = name, Line = line };
    // length is required even though Number would fall back to 1. That fallback is never used
    // here.
    if (!m.Has("length"))
      throw m.Fail($"{where} needs length = how many seconds one round of it takes ({Fields.Show(Moves.ShortestLength)} to {Fields.Show(Moves.LongestLength)}), like length = 0.9");
    double length = m.Number("length", 1, Moves.ShortestLength, Moves.LongestLength);
    // Seconds are stored as rounded ushort units. With 100 units a second, a length of 0.9 becomes
    // 90.
    decl.Length = Units(length, Moves.Hundredths);
    decl.Loop = m.Flag("loop", false);
    // stride is optional. When it is not given, decl.Stride keeps whatever MoveDecl starts with.
    if (m.Has("stride")) decl.Stride = Units(m.Number("stride", 1, Moves.ShortestStride, Moves.LongestStride), Moves.Hundredths);
    decl.Body = m.Text("body");
    // When no body is given, its line falls back to the movement's own line.
    decl.BodyLine = m.Has("body") ? m.Line("body") : line;
    // The tracks are the table's list part, after the named fields. An empty list fails and points
    // at length.
    if (m.List.Count == 0)
      throw m.Fail($"{where} has no tracks: after its length, write what each part does, like " +
        $"{{ part = \"head\", at = {{ 0, {Fields.Show(length / 2)}, {Fields.Show(length)} }}, turn = {{ x = {{ 0, 20, 0 }} }} }}", "length");
    // One track for each part of the body, and one for "all" at most.
    if (m.List.Count > Moves.MostTracks)
      throw m.Fail($"{where} has {m.List.Count} tracks; a movement has at most one for each part of its body and one for \"all\" (17)");
    for (var i = 0; i < m.List.Count; i++)
    {
      if (m.List[i].Type != LuaValueType.Table)
        throw m.Fail($"{where}: its track {i + 1} must be a table in braces, " +
          $"like {{ part = \"head\", at = {{ 0, 0.5 }}, turn = {{ x = {{ 0, 20 }} }} }}, not {Fields.Show(m.List[i])}", i + 1);
      var f = m.List[i].Read<LuaTable>();
      // The name used in a track's errors is the movement path plus part, else plus role, else the
      // track's 1-based index. For example, { part = "head" } in sneeze gives moves.sneeze.head.
      string die = f[(LuaValue)"part"].TryRead(out string p) && Words.IsId(p) ? $"{where}.{p}"
        : f[(LuaValue)"role"].TryRead(out string r) && Words.IsId(r) ? $"{where}.{r}"
        : $"{where}[{i + 1}]";
      var track = new Fields(this, f, die, m.Call, m.CallLine, m.PathTo(i + 1), $"A track", TrackFields, false);
      TrackDecl td = ReadTrack(track, decl);
      decl.Tracks.Add(td);
      // Numbers adds up the count from TrackWays.Sum of every track's Ways over the whole
      // movement.
      decl.Numbers += TrackWays.Sum(td.Ways);
    }
    // Cues: what happens at a beat while the movement plays.
    LuaTable? cues = m.Table("cues");
    if (cues != null)
    {
      // The cues table is read with no named fields allowed; only its list part holds cues.
      var c = new Fields(this, cues, $"{where}.cues", m.Call, m.CallLine, m.PathTo("cues"), "", Array.Empty<string>(), true);
      // The number of cues is capped at Moves.MostCues before any cue is read.
      if (c.List.Count > Moves.MostCues)
        throw m.Fail($"{where}.cues: a movement has at most 64 cues, and this one has {c.List.Count}", "cues");
      for (var i = 0; i < c.List.Count; i++)
      {
        if (c.List[i].Type != LuaValueType.Table)
          throw c.Fail($"{where}.cues: each cue is a table in braces, like {{ at = 0.45, sound = \"achoo\" }}, not {Fields.Show(c.List[i])}", i + 1);
        var cf = new Fields(this, c.List[i].Read<LuaTable>(), $"{where}.cues[{i + 1}]", m.Call, m.CallLine, c.PathTo(i + 1), "A cue", CueFields, false);
        decl.Cues.Add(ReadCue(cf, decl));
      }
    }
    // view is optional and read straight into decl when it is there.
    LuaTable? view = m.Table("view");
    if (view != null)
      ReadView(new Fields(this, view, $"{where}.view", m.Call, m.CallLine, m.PathTo("view"), "", Array.Empty<string>(), true), decl);
    return decl;
  }

  /// <summary>The level's own effects, checked as they are read: a burst's rate, burst and life, or layered ones.</summary>
  private void ReadEffects(LuaTable t, int line)
  {
    Fields all = Top(t, "effects", line);
    List<string> names = this.Keys(all, "effect");
    // The cap counts effects that are already declared plus the new ones, so separate effects
    // calls share the same limit of 32.
    if (Declared.Effects.Count + names.Count > 32)
      throw all.Fail($"effects: a game defines at most 32 effects");
    foreach (var name in names)
    {
      if (!Pictures.IsName(name)) throw all.Fail($"effects: \"{name}\" cannot be an effect's name: small letters, digits and _, " +
        $"starting with a letter, like camp_fire", name);
      Fields f = Entry(all, name, "effect", EffectFields);
      var d = new EffectDef { Name = name };

      // A layered effect goes to ReadLayered, is added, and skips every field check below.
      if (f.Has("layers")) { ReadLayered(f, name, d); Declared.Effects.Add(d); continue; }

      if (f.Has("picture"))
      {
        d.Picture = f.Text("picture")!;
        // With a Folder, NeedPicture checks the picture. Without one, only the name's form is
        // checked.
        if (Folder != null) NeedPicture(f, $"effects.{name}", "picture", d.Picture);
        else if (!Pictures.IsName(d.Picture)) throw f.Fail($"effects.{name}.picture: \"{d.Picture}\" cannot be a picture's name: " +
          $"small letters, digits and _, starting with a letter", "picture");
      }
      d.Rate = (float)f.Number("rate", 10, 0, 200);
      d.Burst = f.Whole("burst", 12, 0, 200);
      // An effect with both rate and burst at 0 would show nothing, so it is refused. The error
      // points at rate when rate was given, else at burst.
      if (d.Rate <= 0 && d.Burst <= 0)
        throw f.Fail($"effects.{name} would never show anything: give it a rate (how many each second) or a burst (how many at once)",
          f.Has("rate") ? "rate" : "burst");
      d.Life = (float)f.Number("life", 1, 0.1, EffectDef.MostLife);
      // size is one number for both ends or two in braces. Pair checks that each end lies from
      // 0.02 to 8 and uses 0.3 when size is not given.
      System.ValueTuple<float, float> size = Pair(f, name, "size", 0.3, 0.02, 8,
        "size = { 0.45, 0.1 } (its width in metres when born and when it goes)");
      d.SizeFrom = size.Item1;
      d.SizeTo = size.Item2;
      d.Rise = (float)f.Number("rise", 1, -20, 20);
      d.Spread = (float)f.Number("spread", 0.3, 0, 20);
      d.Gravity = (float)f.Number("gravity", 0, -20, 20);
      d.Area = (float)f.Number("area", 0.2, 0, 8);
      d.Spin = (float)f.Number("spin", 0, 0, 1440);
      d.Wind = (float)f.Number("wind", 0.5, 0, 1);
      LuaValue colour = f["colour"];
      // A single colour string sets both ends to the same colour.
      if (colour.Type == LuaValueType.String)
      {
        if (!Words.Colour(colour.Read<string>(), out d.ColourFrom))
          throw f.Fail($"effects.{name}.colour must be written \"#RRGGBB\", like \"#FF8800\", not \"{colour.Read<string>()}\"", "colour");
        d.ColourTo = d.ColourFrom;
      }
      else if (colour.Type == LuaValueType.Table)
      {
        var one = colour.Read<LuaTable>();
        // A table must hold exactly two strings. A third entry, or a missing second one, fails.
        if (one[1].Type != LuaValueType.String || one[2].Type != LuaValueType.String || one[3].Type != LuaValueType.Nil)
          throw f.Fail($"effects.{name}.colour is one colour or two (when born, when it goes), " +
            $"like colour = {{ \"#FFE066\", \"#FF4400\" }}", "colour");
        if (!Words.Colour(one[1].Read<string>(), out d.ColourFrom) || !Words.Colour(one[2].Read<string>(), out d.ColourTo))
          throw f.Fail($"effects.{name}.colour is one colour or two (when born, when it goes), " +
            $"like colour = {{ \"#FFE066\", \"#FF4400\" }}", "colour");
      }
      else if (colour.Type != LuaValueType.Nil)
        throw f.Fail($"effects.{name}.colour is one colour or two, like colour = {{ \"#FFE066\", \"#FF4400\" }}, not {Fields.Show(colour)}", "colour");
      // Its see-through: opaque when born, gone when it goes, or two said in braces.
      (d.AlphaFrom, d.AlphaTo) = f.Has("fade") ? Pair(f, name, "fade", 1, 0, 1,
          "fade = { 1, 0 } (how solid when born and when it goes, 0 to 1)")
        : (1f, 0f);
      d.Glow = f.Flag("glow", false);
      d.Light = f.Whole("light", 0, 0, 15);
      d.Flicker = (float)f.Number("flicker", 0, 0, 1);
      // flicker needs light, and light needs a rate above 0 to have a lasting effect to come from.
      if (d.Flicker > 0 && d.Light == 0)
        throw f.Fail($"effects.{name}.flicker is how much the effect's light wavers, and it gives none: give it light = 12 too", "flicker");
      if (d.Light > 0 && d.Rate <= 0)
        throw f.Fail($"effects.{name} gives light but lasts no time (rate = 0): only a lasting effect lights the blocks round it", "light");
      d.LightColour = ReadLightColour(f, $"effects.{name}");
      // A light colour of 0 or more counts as one that was given, and it is refused without light.
      if (d.LightColour >= 0 && d.Light == 0)
        throw f.Fail($"effects.{name}.light_colour is the colour of the light it gives, and it gives none: give it light = 10 too", "light_colour");
      // The throw fields are read last, and the effect is added only after every check has passed.
      ReadThrow(f, name, d);
      Declared.Effects.Add(d);
    }
  }

  /// <summary>One effect field two ways: one number for both ends, or two in braces.</summary>
  private static System.ValueTuple<float, float> Pair(Fields e, string name, string field, double fallback, double min, double max, string example)
  {
    LuaValue v = e[field];
    // Nothing said: both ends the fallback. One number: both ends that. Two in
    // braces: what it is when born, and what it is when it goes.
    if (v.Type == LuaValueType.Nil)
      return ((float)fallback, (float)fallback);
    // A single number goes through e.Number, which checks its range, and is used for both ends.
    if (v.Type == LuaValueType.Number)
    {
      float one = (float)e.Number(field, fallback, min, max);
      return (one, one);
    }
    // A pair is range-checked here directly. Three numbers, strings, or a number out of range all
    // fall through to the error.
    if (v.Type == LuaValueType.Table && v.Read<LuaTable>() is var t &&
      t[1].Type == LuaValueType.Number && t[2].Type == LuaValueType.Number && t[3].Type == LuaValueType.Nil &&
      t[1].Read<double>() is var born && t[2].Read<double>() is var gone &&
      born >= min && born <= max && gone >= min && gone <= max)
      return ((float)born, (float)gone);
    throw e.Fail($"effects.{name}.{field} is a number from {Fields.Show(min)} to {Fields.Show(max)}, or two in braces: {example}", field);
  }

  /// <summary>Checks that every block's effect is one the game defines.</summary>
  private void CheckEffects()
  {
    // The effect names are collected once and checked against every block.
    var effectsNow2 = Declared.Effects.ConvertAll(e => e.Name);
    foreach (BlockDecl b in Declared.Blocks)
    {
      // Blocks with no effect, and blocks whose effect is defined, are passed over.
      if (b.Effect.Length == 0 || effectsNow2.Contains(b.Effect)) continue;
      // The error line comes from the blocks declaration's entry for this block's effect, or 0
      // when no blocks were declared.
      int lineOf = declaredAt.TryGetValue("blocks", out int block)
        ? LineOf("blocks", block, b.Name, "effect") : 0;
      throw new ScriptFail(effectsNow2.Count == 0
        ? $"blocks.{b.Name}.effect \"{b.Effect}\": the game defines no effects. Define it first: " +
          $"effects {{ {b.Effect} = {{ rate = 10, life = 1 }} }}"
        : $"blocks.{b.Name}.effect \"{b.Effect}\" is not an effect the game defines{Words.Suggest(b.Effect, effectsNow2)}; " +
          $"its effects are {Words.List(effectsNow2)}", lineOf);
    }
    // Once the block effects check out, the names used inside layered effects are checked.
    CheckLayeredNames();
  }
}
