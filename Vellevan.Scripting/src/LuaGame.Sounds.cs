/*
 * Adds the equipment and sound parts of LuaGame: the player script methods for wearing, taking off
 * and querying items in slots, the hook that asks scripts about wearing, and the readers for
 * places of sound and for sounds made from notes. ReadSoundPlaces turns each place into a
 * SoundPlace and adds it to Declared.SoundPlaces at once. Checks that need the whole level (sound
 * names, block names, ground formulas, map zones) are queued as closures in placeChecks. Block
 * names wait in placeBlocks until DefineSoundPlaces turns them into block ids. ReadSounds builds
 * each MadeSoundDef from its voices through ReadVoice and ReadNotes, enforcing limits on count,
 * length, work and notes.
 */
using System;
using System.Collections.Generic;
using Vellevan.Api;
using Vellevan.Core;
using Lua;

namespace Vellevan.Scripting;

public sealed partial class LuaGame : Mod, ISiteMaker, ISiteRules
{
    /// <summary>The script methods a player has for what it wears: wear, unwear, worn and worn_all.</summary>
    private void SlotMethods(Dictionary<string, LuaValue> methods)
    {
        // With a nil or missing first argument, p:wear goes straight to Player.Wear(null) without
        // reading an item or a slot; otherwise every argument is checked before the engine is
        // called, so a bad argument fails without touching the player.
        methods["wear"] = Method("wear", "p:wear(\"iron_helmet\")", (LuaFunctionExecutionContext ctx, LuaPlayer p) =>
        {
            // HasArgument guards the read, so p:wear() with no arguments is handled exactly like
            // p:wear(nil).
            LuaValue first = ctx.HasArgument(1) ? ctx.GetArgument(1) : LuaValue.Nil;
            if (first.Type == LuaValueType.Nil)
            {
                Engine("p:wear", () => p.Player.Wear(null));
                return;
            }
            string itemName = Item(ctx, "p:wear");
            ItemDef def = match.Defs.Item(itemName);
            SlotDef? slot = null;
            // The box number stays 0 unless a slot is named, and WearIn receives it unchanged
            // along with a null slot name.
            int n = 0;
            // An explicit slot (argument 2) must accept the item under Equipment.Fits before the
            // box number in argument 3 is read.
            if (ctx.HasArgument(2) && ctx.GetArgument(2).Type != LuaValueType.Nil)
            {
                slot = SlotNamed(Name(ctx, 2, "p:wear(item, slot): the slot by its name, like p:wear(\"ring_of_speed\", \"ring\")"), "p:wear");
                if (!Equipment.Fits(match.Defs, def, slot))
                    throw new ScriptFail($"p:wear: \"{itemName}\" does not go in {slot.Name}, which takes {Takes(slot)}", 0);
                n = BoxNumber(ctx, 3, slot, "p:wear");
            }
            else
            {
                // The order of the two checks matters. When the game declares no slots at all, an
                // unwearable item gets the armour message, which lists the declared armour or
                // shows how to declare some. Only when slots exist does the second check list each
                // slot with what it takes.
                if (!Equipment.Wearable(match.Defs, def) && match.Defs.Slots.Count == 0)
                {
                    List<string> armour = match.Defs.Items.FindAll(i => i.Kind == ItemKind.Armour).ConvertAll(i => i.Name);
                    throw new ScriptFail(armour.Count == 0
                        ? "p:wear: \"" + itemName + "\" is not armour, and the game declares none: declare it like chain = { kind = \"armour\", protection = 0.2 }"
                        : $"p:wear: \"{itemName}\" is not armour{Words.Suggest(itemName, armour)}; the armour is {Words.List(armour)}", 0);
                }
                if (!Equipment.Wearable(match.Defs, def))
                {
                    var slots = new List<string>();
                    foreach (SlotDef s in Equipment.SlotsOf(match.Defs))
                        slots.Add(s.Name + " (" + Takes(s) + ")");
                    throw new ScriptFail($"p:wear: \"{itemName}\" goes in no slot: the slots are {Words.List(slots)}; give it wear = \"...\", or a slot takes = {{ \"{itemName}\" }}", 0);
                }
            }
            IEquipMatch eq = Equip("p:wear");
            Engine("p:wear", () => eq.WearIn(p.Player, def, slot?.Name, n));
        });
        methods["unwear"] = Method("unwear", "p:unwear(\"head\")", (LuaFunctionExecutionContext ctx, LuaPlayer p) =>
        {
            // Unlike wear, unwear requires a slot name as its first argument, and its box number
            // comes from argument 2.
            SlotDef slot = SlotNamed(Name(ctx, 1, "p:unwear(slot) takes off what is worn in a slot, like p:unwear(\"head\")"), "p:unwear");
            int n = BoxNumber(ctx, 2, slot, "p:unwear");
            IEquipMatch eq = Equip("p:unwear");
            Engine("p:unwear", () => eq.Unwear(p.Player, slot.Name, n));
        });
        methods["worn"] = Method("worn", "p:worn(\"head\")", (LuaFunctionExecutionContext ctx, LuaPlayer p) =>
        {
            SlotDef slot = SlotNamed(Name(ctx, 1, "p:worn(slot) is what is worn in a slot, like p:worn(\"head\")"), "p:worn");
            // Math.Max raises any BoxNumber result below 1 to 1, so WornIn always gets a box of at
            // least 1; wear and unwear pass their box number unclamped.
            int n = Math.Max(1, BoxNumber(ctx, 2, slot, "p:worn"));
            ItemDef? worn = Equip("p:worn").WornIn(p.Player, slot.Name, n);
            if (worn is null)
                return LuaValue.Nil;
            // Scripts see the item's shown name, not its internal name, and nil when the box is
            // empty.
            return new LuaValue(ShownName(worn.Name));
        });
        methods["worn_all"] = Method("worn_all", "p:worn_all()", (LuaFunctionExecutionContext ctx, LuaPlayer p) =>
        {
            // Only the ItemDef of each tuple (Item3) is used, so the slot and box are dropped. Two
            // worn items give the Lua array { [1] = first, [2] = second } in the order WornAll
            // returns them.
            List<(string, int, ItemDef)> worn = Equip("p:worn_all").WornAll(p.Player);
            var table = new LuaTable(worn.Count, 0);
            for (int i = 0; i < worn.Count; i++)
                table[i + 1] = ShownName(worn[i].Item3.Name);
            return new LuaValue(table);
        });
    }

    /// <inheritdoc />
    public override bool WearAsked(IMatch m, IMatchPlayer player, ItemDef item, string slot, bool on)
    {
        // Storing the match first means script code run by Asked, including the slot methods that
        // read match.Defs, sees this match. The event name is "wear" when on is true and "unwear"
        // otherwise, with the item's shown name and the slot as arguments.
        match = m;
        return Asked(on ? "wear" : "unwear", player, new LuaValue[] { ShownName(item.Name), slot });
    }

    /// <summary>Reads sound { places = { ... } }: what plays where, checked once the whole level is read.</summary>
    private void ReadSoundPlaces(Fields f)
    {
        // places is optional; when it is present it must be a non-empty list.
        if (!f.Has("places"))
            return;
        LuaTable table = f.Table("places", "places = { { background = \"wind\", where = \"step(ground, 150)\" }, { music = \"cave_theme\", under = true } }");
        var places = new Fields(this, table, "sound.places", f.Call, f.CallLine, f.PathTo("places"), "Places of sound", [], true);
        if (places.List.Count == 0)
            throw f.Fail("sound.places lists places, like places = { { background = \"wind\", where = \"step(ground, 150)\" }, { music = \"cave_theme\", under = true } }", "places");
        for (int i = 0; i < places.List.Count; i++)
        {
            string where = $"sound.places[{i + 1}]";
            // Entries are numbered from 1 in messages, matching Lua indexing.
            if (places.List[i].Type != LuaValueType.Table)
                throw places.Fail(where + " is a table of what plays there and when, like { background = \"wind\", where = \"step(ground, 150)\" }, not " + Fields.Show(places.List[i]), i + 1);
            var e = new Fields(this, places.List[i].Read<LuaTable>(), where, f.Call, f.CallLine, places.PathTo(i + 1), "A place of sound", SoundPlaceFields, false);
            // Site is the name of the site being read, or null at level scope; CheckSitePlaces and
            // the deferred checks use this to tell the two apart.
            var p = new SoundPlace { Site = site?.Name };
            string? background = e.Text("background", null, null);
            string? music = e.Text("music", null, null);
            // A place must name at least one of background or music.
            if (background == null && music == null)
                throw e.Fail(where + " says what plays there: background = \"wind\", music = \"cave_theme\", or both (\"none\": silence there)", null);
            p.Where = e.Text("where", null, null);
            var on = new List<string>();
            // on accepts a single string or an array of strings. A table with no array part, or
            // with a non-string element, is refused.
            if (e.Has("on"))
            {
                LuaValue value = e["on"];
                if (value.Type == LuaValueType.String)
                {
                    on.Add(value.Read<string>());
                }
                else if (value.Type == LuaValueType.Table)
                {
                    LuaTable kinds = value.Read<LuaTable>();
                    // Only the array part from 1 to ArrayLength is read; keyed entries in the
                    // table are ignored.
                    for (int k = 1; k <= kinds.ArrayLength; k++)
                    {
                        if (kinds[k].Type != LuaValueType.String)
                            throw e.Fail(where + ".on names kinds of block, like on = \"grass\" or on = { \"grass\", \"dirt\" }; not " + Fields.Show(kinds[k]), "on");
                        on.Add(kinds[k].Read<string>());
                    }
                    if (on.Count == 0)
                        throw e.Fail(where + ".on names kinds of block, like on = { \"grass\", \"dirt\" }", "on");
                }
                else
                {
                    throw e.Fail(where + ".on is a kind of block the player stands on, like on = \"grass\", or a list, on = { \"grass\", \"dirt\" }; not " + Fields.Show(value), "on");
                }
            }
            string? zone = e.Text("zone", null, null);
            // under and water are written as 1 or 0 only when given. Otherwise they keep their
            // default, which the emptiness check below treats as unsaid when negative.
            if (e.Has("under"))
                p.Under = (sbyte)(e.Flag("under", false) ? 1 : 0);
            if (e.Has("water"))
                p.Water = (sbyte)(e.Flag("water", false) ? 1 : 0);
            // Heights are stored as fixed point scaled by 65536 and rounded, within plus or minus
            // 100000; for example, above = 2.5 becomes 163840. When a height is not given, it
            // keeps long.MinValue for above and long.MaxValue for below.
            if (e.Has("above"))
                p.Above = (long)Math.Round(e.Number("above", 0, -100000, 100000) * 65536.0);
            if (e.Has("below"))
                p.Below = (long)Math.Round(e.Number("below", 0, -100000, 100000) * 65536.0);
            if (zone != null)
            {
                p.ZoneName = zone;
                p.SaysZone = true;
            }
            // Block names are kept aside, keyed by the place, because the level's blocks may not
            // all be known yet; DefineSoundPlaces resolves them to ids.
            if (on.Count > 0)
                placeBlocks[p] = on;
            // A place with no condition at all is refused, because the plain sound { background,
            // music } already covers wherever no place holds.
            if (p.Where == null && on.Count == 0 && zone == null && p.Under < 0 && p.Water < 0 && p.Above == long.MinValue && p.Below == long.MaxValue)
                throw e.Fail(where + " says when it holds: where (a formula of the ground), on (a kind of block), zone, under (a roof overhead), water (the head under water), above or below (the feet's height); where no place holds, sound { background, music } plays", null);
            // The range must be non-empty: above = 10 with below = 5 fails, and so do equal
            // heights, since the check is >=.
            if (p.Above != long.MinValue && p.Below != long.MaxValue && p.Above >= p.Below)
                throw e.Fail($"{where}: above = {Fields.Show(p.Above / 65536.0)} and below = {Fields.Show(p.Below / 65536.0)} never hold together: above is the lower height", "above");
            // The place is added before the count is checked, so the 257th place is the one that
            // fails; the count includes places added for sites as well as the level's own.
            Declared.SoundPlaces.Add(p);
            if (Declared.SoundPlaces.Count > 256)
                throw e.Fail("sound.places: a level has at most 256 places of sound, its sites' with its own", null);
            // Capturing this entry's Fail method lets deferred errors point at the right table and
            // field after the reading loop has moved on.
            Func<string, object, ScriptFail> fail = e.Fail;
            // Sound names, block names, ground formulas and zones are checked later, once the
            // whole level has been read, because they may be declared after sound.
            placeChecks.Add(() =>
            {
                p.Background = PlaceSound(background, SoundKind.Background, where + ".background", fail);
                p.Music = PlaceSound(music, SoundKind.Music, where + ".music", fail);
                foreach (string block in on)
                {
                    if (!IsBlockName(block))
                    {
                        var blocks = new List<string>(BlockNames());
                        throw fail($"{where}.on \"{block}\" is not a kind of block of the level{Words.Suggest(block, blocks)}; its blocks are {Words.List(blocks)}", "on");
                    }
                }
                // Ground formulas and zones are checked here only at level scope. Site places with
                // a formula are checked by CheckSitePlaces against the level's terrain, and their
                // zones are not checked here.
                if (p.Where != null && site == null)
                {
                    TerrainDecl? terrain = Declared.Terrain;
                    if (terrain == null)
                        throw fail(where + ".where is a formula of the ground, which needs terrain { ... }: without it say on, zone, under, water, above or below", "where");
                    // A formula may use the terrain's part names, the ground names, y, and the
                    // terrain's fields, in that order.
                    var names = new List<string>();
                    foreach (var (part, _) in terrain.Parts)
                        names.Add(part);
                    names.AddRange(Terrain.GroundNames);
                    names.Add("y");
                    names.AddRange(terrain.FieldOrder);
                    // Parse returns null on failure and then reports the reason through problem.
                    if (TerrainFormula.Parse(p.Where, terrain.Seed, MostSide, MostSide, out string? problem, names) is null)
                        throw fail(where + ".where: " + problem, "where");
                }
                if (zone != null && site == null)
                {
                    List<string> mapZones = MapZoneNames();
                    if (!mapZones.Contains(zone))
                        throw fail($"{where}.zone \"{zone}\" is not a zone of the map{Words.Suggest(zone, mapZones)} (a zone's name or tag, or a site's or its copy's name)"
                            + (mapZones.Count > 0 ? "; its zones are " + Words.List(mapZones) : "; the map has none"), "zone");
                }
            });
        }
    }

    /// <summary>The sound a place plays: none for no say, "off" for silence, else the named sound of its kind.</summary>
    private string? PlaceSound(string? name, SoundKind kind, string where, Func<string, object, ScriptFail> fail)
    {
        // A null name means the place says nothing for that kind, NoWord becomes "off" (silence),
        // and any other name must be a sound of that kind under SoundNamed.
        if (name == null)
            return null;
        if (name == NoWord)
            return "off";
        return SoundNamed(name, kind, where, fail);
    }

    /// <summary>The names a place of sound may give as its zone: the map's zones by name and tag, and its sites.</summary>
    private List<string> MapZoneNames()
    {
        // With no map declared, the list is empty, so any zone is refused and the message reports
        // that the map has none.
        var names = new List<string>();
        if (Declared.Map == null)
            return names;
        // Zone pieces contribute their name and tag. Place pieces whose structure is a declared
        // site contribute their own name and the site's name. Empty strings and duplicates are
        // skipped, and the list keeps the order of first appearance.
        foreach (Piece p in Declared.Map.Pieces)
        {
            if (p.Kind == "zone")
            {
                if (!string.IsNullOrEmpty(p.Name) && !names.Contains(p.Name))
                    names.Add(p.Name);
                if (!string.IsNullOrEmpty(p.Tag) && !names.Contains(p.Tag))
                    names.Add(p.Tag);
            }
            if (p.Kind == "place" && Declared.Sites.Exists(s => s.Name == p.Structure))
            {
                if (!string.IsNullOrEmpty(p.Name) && !names.Contains(p.Name))
                    names.Add(p.Name);
                if (!names.Contains(p.Structure))
                    names.Add(p.Structure);
            }
        }
        return names;
    }

    /// <summary>Checks the ground formulas of the sites' places of sound against the level's terrain.</summary>
    private void CheckSitePlaces()
    {
        // Runs only at level scope, where Declared.Terrain is the level's terrain. Only places
        // that came from a site and give a where formula are checked.
        if (site != null)
            return;
        foreach (SoundPlace place in Declared.SoundPlaces)
        {
            if (place.Site != null && place.Where != null)
            {
                TerrainDecl? terrain = Declared.Terrain;
                if (terrain == null)
                    throw new ScriptFail($"site {place.Site}: a place of its sound says where = \"{place.Where}\", a formula of the ground, which needs the level's terrain {{ ... }}", 0);
                // Builds the same set of allowed names as the deferred check in ReadSoundPlaces,
                // so site formulas and level formulas accept the same words.
                var names = new List<string>();
                foreach (var (part, _) in terrain.Parts)
                    names.Add(part);
                names.AddRange(Terrain.GroundNames);
                names.Add("y");
                names.AddRange(terrain.FieldOrder);
                if (TerrainFormula.Parse(place.Where, terrain.Seed, MostSide, MostSide, out string? problem, names) is null)
                    throw new ScriptFail("site " + place.Site + ": a place of its sound's where: " + problem, 0);
            }
        }
    }

    /// <summary>A site's own background and music play everywhere on the site.</summary>
    private void SiteSoundDefaults()
    {
        // Only a site with its own background or music gets this place.
        if (site == null)
            return;
        if (Declared.Sound.Background == null && Declared.Sound.Music == null)
            return;
        // This place carries no condition, so it holds everywhere on the site. Adding it directly
        // means it is not subject to the condition check in ReadSoundPlaces.
        Declared.SoundPlaces.Add(new SoundPlace { Site = site.Name, Background = Declared.Sound.Background, Music = Declared.Sound.Music });
    }

    /// <summary>
    /// Copies every declared place into defs in declaration order. A place that named blocks gets
    /// its On array filled with the block ids from defs.Block, in the order written; other places
    /// keep On as it was.
    /// </summary>
    private void DefineSoundPlaces(Definitions defs)
    {
        foreach (SoundPlace place in Declared.SoundPlaces)
        {
            if (placeBlocks.TryGetValue(place, out List<string>? blocks))
                place.On = blocks.ConvertAll(n => defs.Block(n).Id).ToArray();
            defs.SoundPlaces.Add(place);
        }
    }

    /// <summary>The fields of the first list, then those of the second it lacks.</summary>
    private static string[] Together(string[] first, string[] second)
    {
        // Keeps the first list in order, with any duplicates inside it, then appends what the
        // second adds. For example, { a, b } with { b, c } gives { a, b, c }.
        var all = new List<string>(first);
        foreach (string field in second)
        {
            if (!all.Contains(field))
                all.Add(field);
        }
        return all.ToArray();
    }

    /// <summary>Reads sounds = { ... }: the sounds the level makes from notes.</summary>
    private void ReadSounds(LuaTable t, int line)
    {
        Fields sounds = Top(t, "sounds", line, "", null, false);
        List<string> names = Keys(sounds, "sound");
        // The limit of 32 counts sounds already declared plus the names in this table.
        if (Declared.Sounds.Count + names.Count > 32)
            throw sounds.Fail("sounds: a game makes at most 32 sounds", null);
        int notes = 0;
        foreach (string name in names)
        {
            // A name must follow the naming rule and must not clash with a sound in the game's
            // sound library or a file in the level's sounds folder.
            if (!Pictures.IsName(name))
                throw sounds.Fail("sounds: \"" + name + "\" cannot be a sound's name: small letters, digits and _, starting with a letter, like coin_ding", name);
            if (SoundLibrary.Find(name) is not null)
                throw sounds.Fail($"sounds.{name}: \"{name}\" is already a sound of the game's sound list; give this one another name, like my_{name}", name);
            if (Folder != null && Folder.HasSoundFile(name))
                throw sounds.Fail($"sounds.{name}: \"{name}\" is also a file in the level's sounds folder; give one of the two another name", name);
            Fields g = Entry(sounds, name, "sound", SoundOrVoiceFields);
            var sound = new MadeSoundDef { Name = name };
            sound.Loop = g.Flag("loop", false);
            // echo ranges from 0 to 0.8, and echo_time from 0.03 to 1 second with a default of
            // 0.25. echo_time is refused when the sound has no echo.
            sound.Echo = (float)g.Number("echo", 0, 0, Plain(0.8f));
            sound.EchoTime = (float)g.Number("echo_time", 0.25, Plain(0.03f), Plain(1f));
            if (g.Has("echo_time") && sound.Echo <= 0f)
                throw g.Fail("sounds." + name + ".echo_time is the seconds between two echoes, and the sound has none: give it echo = 0.4 too", "echo_time");
            // The sound's time is the default note length that each voice inherits unless it sets
            // its own.
            double time = g.Number("time", 0.25, Plain(0.05f), Plain(8f));
            // With voices, the sound's table holds only shared fields. Without voices, the sound's
            // table is itself the single voice, read by ReadVoice.
            if (g.Has("voices"))
            {
                // Every voice field except volume and time is refused at the sound's level when
                // voices is given, so a setting cannot silently be ignored.
                foreach (string field in VoiceFields)
                {
                    if (field != "volume" && field != "time" && g.Has(field))
                        throw g.Fail($"sounds.{name}.{field} belongs to a voice: with voices = {{ ... }}, put it inside each voice's own braces", field);
                }
                // A looping sound with voices must not give a volume of its own; one that does not
                // loop may set a volume from 0 to 1, defaulting to 1.
                sound.Volume = (float)g.Number("volume", 1, 0, 1);
                if (sound.Loop && g.Has("volume"))
                    throw g.Fail("sounds." + name + ".volume: a sound that loops has no volume of its own: the game plays every loop as loud as its own music. Leave it out; each voice's volume balances it against the others", "volume");
                var voices = new Fields(this, g.Table("voices", null), "sounds." + name + ".voices", g.Call, g.CallLine, g.PathTo("voices"), "", [], true);
                if (voices.List.Count == 0)
                    throw g.Fail("sounds." + name + ".voices is empty: a sound has at least one voice, like voices = { { wave = \"square\", notes = \"C5 E5 G5\" } }", "voices");
                // A sound has from 1 to 8 voices.
                if (voices.List.Count > 8)
                    throw g.Fail($"sounds.{name} has {voices.List.Count} voices; a sound has at most 8", "voices");
                for (int i = 0; i < voices.List.Count; i++)
                {
                    if (voices.List[i].Type != LuaValueType.Table)
                        throw voices.Fail("sounds." + name + ".voices: each voice is a table in braces, like { wave = \"square\", notes = \"C5 E5 G5\" }, not " + Fields.Show(voices.List[i]), i + 1);
                    var voice = new Fields(this, voices.List[i].Read<LuaTable>(), $"sounds.{name}.voices[{i + 1}]", g.Call, g.CallLine, voices.PathTo(i + 1), "A voice", VoiceFields, false);
                    sound.Voices.Add(ReadVoice(voice, time));
                }
            }
            else
            {
                sound.Voices.Add(ReadVoice(g, time));
            }
            // NotesSeconds is the sound's length from its notes, which must not exceed 60 seconds.
            double seconds = sound.NotesSeconds;
            if (seconds > 60)
                throw g.Fail($"sounds.{name} would last {Fields.Show(seconds)} seconds; a sound's notes take at most 60 (fewer notes, or a shorter time for each)", null);
            // At least one voice must have repeats off, because a voice without repeats is what
            // sets the sound's length.
            bool allRepeat = true;
            foreach (VoiceDef voice in sound.Voices)
                allRepeat &= voice.Repeat;
            if (allRepeat)
                throw g.Fail("sounds." + name + ": every voice has repeats = true, so none says how long the sound is: leave repeats off the longest voice", "voices");
            // The work cap is 40,000,000, and the message divides by 32000 to show seconds, which
            // puts the limit at 40,000,000 / 32,000 = 1250.
            if (Synth.Work(sound) > 40000000L)
                throw g.Fail($"sounds.{name}: its notes ring too long together (every note's length and its dying away add up to {Fields.Show(Synth.Work(sound) / 32000.0)} seconds; at most {Fields.Show(1250.0)}): a shorter release, or fewer notes", null);
            string? problem = sound.Problem();
            if (problem != null)
                throw g.Fail("sounds." + name + " cannot be made: " + problem, null);
            // notes is a running total over the sounds in this table only, starting at 0 for each
            // call, with a cap of 8192.
            foreach (VoiceDef voice in sound.Voices)
                notes += voice.Steps.Length;
            if (notes > 8192)
                throw g.Fail("sounds: the game's sounds have more than 8192 notes and rests together; make a tune shorter, or let a short voice start again (repeats = true)", null);
            Declared.Sounds.Add(sound);
        }
    }

    /// <summary>Reads one voice: its wave, pitch, envelope, filters and notes.</summary>
    private VoiceDef ReadVoice(Fields f, double time)
    {
        string where = f.Where;
        var voice = new VoiceDef();
        string wave = f.Text("wave", "sine", null);
        // The position of the wave's name in Waves becomes its Wave value, so Waves must list the
        // waves in the enum's order.
        int index = Array.IndexOf(Waves, wave);
        if (index < 0)
            throw f.Fail($"{where}.wave \"{wave}\" is not one of {Words.List(Waves)}{Words.Suggest(wave, Waves)}", "wave");
        voice.Wave = (Wave)index;
        // time defaults to the sound's time and ranges from 0.05 to 8.
        voice.Time = (float)f.Number("time", time, Plain(0.05f), Plain(8f));
        // The default pitch is 8000 for a noise wave and 440 for every other wave.
        voice.Pitch = voice.Wave == Wave.Noise ? 8000f : 440f;
        if (f.Has("pitch"))
        {
            LuaValue pitch = f["pitch"];
            // A string pitch is read as a note name and turned into hertz; any other value is read
            // as hertz from 20 to 16000.
            if (pitch.Type == LuaValueType.String)
            {
                int note = Synth.Note(pitch.Read<string>());
                if (note < 0)
                    throw f.Fail(where + ".pitch \"" + pitch.Read<string>() + "\" is not a note's name: a note is a letter from A to G, # or b when sharp or flat, and its octave from 0 to 8, like \"A4\" (440 hertz), \"C5\" or \"F#3\"; or give hertz as a number", "pitch");
                voice.Pitch = (float)Synth.Hertz(note);
            }
            else
            {
                voice.Pitch = (float)f.Number("pitch", 440, Plain(20f), Plain(16000f));
            }
        }
        voice.Bend = (float)f.Number("bend", 0, -Plain(60f), Plain(60f));
        voice.Attack = (float)f.Number("attack", 0.005, Plain(0.001f), Plain(5f));
        voice.Decay = (float)f.Number("decay", 0.08, 0, Plain(5f));
        voice.Sustain = (float)f.Number("sustain", 0.7, 0, 1);
        voice.Release = (float)f.Number("release", 0.06, Plain(0.005f), Plain(5f));
        voice.Volume = (float)f.Number("volume", 0.3, 0, 1);
        voice.Vibrato = (float)f.Number("vibrato", 0, 0, Plain(4f));
        voice.VibratoSpeed = (float)f.Number("vibrato_speed", 6, Plain(0.5f), Plain(30f));
        voice.Duty = (float)f.Number("duty", 0.5, 0.05, 0.95);
        // duty always gets a value (0.5 by default), but giving it explicitly is refused for any
        // wave other than square.
        if (f.Has("duty") && voice.Wave != Wave.Square)
            throw f.Fail(where + ".duty shapes a square wave only (wave = \"square\"); this voice's wave is \"" + wave + "\"", "duty");
        // An absent filter is stored as 0, while a given one must lie from 30 to 16000.
        voice.LowPass = f.Has("lowpass") ? (float)f.Number("lowpass", 0, Plain(30f), Plain(16000f)) : 0f;
        voice.HighPass = f.Has("highpass") ? (float)f.Number("highpass", 0, Plain(30f), Plain(16000f)) : 0f;
        voice.Repeat = f.Flag("repeats", false);
        // notes is optional unless repeats is set, because repeats needs notes to start again.
        if (f.Has("notes"))
            voice.Steps = ReadNotes(f, f.Text("notes", null, null));
        else if (voice.Repeat)
            throw f.Fail(where + ".repeats starts the voice's notes again, and it has none: give it notes, like notes = \"x . x x\"", "repeats");
        return voice;
    }

    /// <summary>Reads a voice's notes: 0 a rest, 1 the note before goes on, 2 the voice's own pitch, 3 on a note.</summary>
    private byte[] ReadNotes(Fields f, string text)
    {
        const string NotesHelp = "notes are separated by spaces: a note's name (C4, F#5, Bb3; C4 is the middle C), . for a rest, - to let the note before go on, x for a note at the voice's own pitch, | between bars";
        string where = f.Where;
        var steps = new List<byte>();
        // Words are split on spaces, tabs, newlines, carriage returns and commas, with empty
        // entries dropped, so "C4,E4" and "C4 E4" read the same; "|" bar marks are skipped.
        foreach (string word in text.Split([' ', '\t', '\n', '\r', ','], StringSplitOptions.RemoveEmptyEntries))
        {
            if (word == "|")
                continue;
            if (word == ".")
            {
                steps.Add(0);
            }
            else if (word == "-")
            {
                // "-" needs a step before it that is not a rest. A chain such as "C4 - -" is
                // allowed, because a hold (1) is not a rest (0).
                if (steps.Count == 0 || steps[steps.Count - 1] == 0)
                    throw f.Fail(where + ".notes: \"-\" lets the note before it go on, and there is none before this one (after a rest, write \".\" again); " + NotesHelp, "notes");
                steps.Add(1);
            }
            else if (word == "x" || word == "X")
            {
                steps.Add(2);
            }
            else
            {
                int note = Synth.Note(word);
                if (note < 0)
                    throw f.Fail($"{where}.notes: \"{word}\" is not a note; {NotesHelp}", "notes");
                // Note numbers are offset by 3 so that 0, 1 and 2 stay free for rest, hold and the
                // voice's own pitch; a note that Synth.Note numbers 5 is stored as 8.
                steps.Add((byte)(3 + note));
            }
            // The check runs inside the loop, so reading stops at the 1025th step.
            if (steps.Count > 1024)
                throw f.Fail($"{where}.notes has more than 1024 notes and rests; a voice has at most that many (repeats = true starts a short voice again)", "notes");
        }
        if (steps.Count == 0)
            throw f.Fail(where + ".notes is empty; " + NotesHelp, "notes");
        // At least one step must not be a rest; "x" and "-" count as heard.
        bool heard = false;
        foreach (byte step in steps)
            heard |= step != 0;
        if (!heard)
            throw f.Fail(where + ".notes has only rests: nothing would be heard; " + NotesHelp, "notes");
        return steps.ToArray();
    }

    /// <summary>A float limit as the plain decimal a person wrote.</summary>
    private static double Plain(float limit) => Math.Round((double)limit, 5);

    /// <summary>
    /// Finds the first sound made from notes with this exact name, or null.
    /// </summary>
    private MadeSoundDef? MadeSound(string name) => Declared.Sounds.Find(s => s.Name == name);

    /// <summary>The fields a block's table may have: the block fields, and the names of the states it declares.</summary>
    private string[] BlockFieldsFor(LuaTable raw)
    {
        // The allowed fields are the block fields, the four event and state fields, and the chest,
        // drop and dig fields. The string values of states are added too, so states = { "open",
        // "shut" } also allows open and shut. Keys of states and non-string values are ignored.
        var fields = new List<string>(BlockFields) { "states", "used", "stepped", "hears" };
        fields.AddRange(ChestFields);
        fields.AddRange(DropFields);
        fields.AddRange(DigBlockFields);
        LuaValue states = raw["states"];
        if (states.Type == LuaValueType.Table)
        {
            foreach (KeyValuePair<LuaValue, LuaValue> pair in states.Read<LuaTable>())
            {
                if (pair.Value.Type == LuaValueType.String)
                    fields.Add(pair.Value.Read<string>());
            }
        }
        return fields.ToArray();
    }
}
