/*
 * Reads the item, kit, pickup, counter, menu, rules and sound declarations of a level's rules.lua,
 * checks each entry and records it in Declared or, for kits, in the kits list. Each reader wraps
 * its Lua table in Fields, either through Top and Entry or directly, and reads typed values with a
 * default and a least and most. On bad input it throws ScriptFail with a message that names the
 * offending field. The readers share some state: declaredAt maps labels such as "kit x" or "menu
 * x" to the line first seen, and Folder, when not null, switches look and sound checks to the
 * level's own pictures and sounds. ReadSound only stores its background and music checks in
 * namesSound, and CheckSounds runs them once the whole level is read.
 */
using System;
using System.Collections.Generic;
using Vellevan.Api;
using Vellevan.Core;
using Lua;
using LuaTable = Lua.LuaTable;

namespace Vellevan.Scripting;

/// <summary>
/// A level, read from its rules.lua into the game the players play.
/// </summary>
public sealed partial class LuaGame : Mod, ISiteMaker, ISiteRules
{
    /// <summary>Reads the items table: one entry per item, each of a kind with its own fields.</summary>
    private void ReadItems(LuaTable t, int line)
    {
        // Items already declared count toward the 250 cap, so with 200 declared earlier, 60 names
        // here make 260 and fail.
        var top = Top(t, "items", line);
        var names = Keys(top, "item");
        if (Declared.Items.Count + names.Count > 250)
            throw top.Fail($"items: a game has at most 250 kinds of item, and this one declares {Declared.Items.Count + names.Count}");
        foreach (var name in names)
        {
            // Each entry is looked up by its name, and a value that is not a table fails with that
            // name as the field.
            var value = top[name];
            if (value.Type != LuaValueType.Table)
                throw top.Fail("items." + name + " must be a table describing the item, like { kind = \"sword\", damage = 4 }", name);
            // The kind is read straight from the raw table before Entry is built, because the list
            // of allowed fields depends on it. A kind that is not a string counts as missing.
            var kindValue = value.Read<LuaTable>()[(LuaValue)"kind"];
            var kind = kindValue.Type == LuaValueType.String ? kindValue.Read<string>() : null;
            // a wrong kind fails with its own line (not the entry's), so the message points straight at it
            if (kind == null || !ItemFields.ContainsKey(kind))
            {
                // LineOf is given the path items, name, kind, so the error carries the line of the
                // kind itself.
                var where = LineOf("items", line, name, "kind");
                throw new ScriptFail(
                    kind == null ? "items." + name + " needs kind = \"...\": one of " + Words.List(ItemKinds)
                        : $"items.{name}: kind \"{kind}\" is not a kind of item{Words.Suggest(kind, ItemKinds)}; the kinds are {Words.List(ItemKinds)}", where);
            }
            // These are the field names passed to Entry: the kind's own names, four names open to
            // every item, and the wear names for the kind.
            var fields = new List<string>(ItemFieldsFor(top, name, kind)) { "numbers", "when", "attributes", "light" };
            fields.AddRange(WearFieldsFor(kind));
            var fs = Entry(top, name, kind, fields.ToArray());
            var it = new ItemDecl { Name = name, Kind = kind };
            // The shared readers run before the kind's switch below and fill in the same ItemDecl.
            ReadWearItem(fs, name, it);
            ReadItemNumbers(fs, it);
            ReadToolItem(fs, name, kind, it);
            // light: a torch
            if (fs.Has("light")) it.Light = ReadMovingLight(fs, "items." + name, "light", ShadowRule.Off);
            // the picture the item is shown with
            if (fs.Has("look"))
            {
                // With a folder, the look must be a picture of the level (NeedPicture). Without
                // one, it must be a look ThingLooks knows, and the error lists both the item looks
                // and the thing looks.
                it.Look = fs.Text("look");
                if (Folder != null) NeedPicture(fs, "items." + name, "look", it.Look!);
                else if (!ThingLooks.Any(it.Look))
                    throw fs.Fail($"items.{name}: look \"{it.Look}\" is not one the game has{Words.Suggest(it.Look!, ThingLooks.Every())}. Looks: {Words.List(ItemLooks.All)}, and {Words.List(ThingLooks.All)}", "look");
            }
            else if (Folder != null && kind != "block")
            {
                // an item that says nothing is shown with the looks a skinless level uses, and needs the picture
                var needed = ItemLooks.Default(kind switch
                {
                    "sword" => ItemKind.Sword, "bow" => ItemKind.Bow, "ammo" => ItemKind.Ammo, "tool" => ItemKind.Tool,
                    "armour" => ItemKind.Armour, "throw" => ItemKind.Throw, "use" => ItemKind.Use, "material" => ItemKind.Material,
                    "shield" => ItemKind.Shield, "charm" => ItemKind.Charm, _ => ItemKind.Food,
                });
                // This only runs when the level has a folder, the item names no look and it is not
                // a block. Its kind's default look must then be a picture there. A kind missing
                // from the switch above maps to Food, as "food" does.
                if (!Folder.Has(needed))
                    throw fs.Fail($"items.{name}: an item of kind \"{kind}\" that names no look shows the picture \"{needed}\", which this level does not have " +
                        $"(the file textures/{needed}.png). Give it a look, like look = \"{needed}\", and that picture.{PictureHelp()}", "kind");
            }
            // A kind with no case here reads no fields of its own in this switch.
            switch (kind)
            {
                case "block":
                    // The block name is required here, with an example for the message, and count
                    // runs 1 to 999 with a default of 1.
                    it.Block = fs.Text("block", example: "block = \"plank\"");
                    it.Count = fs.Whole("count", 1, 1, 999);
                    break;
                case "sword":
                    // The damage default is 1 for both swords and bows, read through ItemDamage.
                    it.Damage = ItemDamage(fs, "items." + name, it, 1);
                    it.Knockback = fs.Number("knockback", 1, 0, MostKnockback);
                    // Reach defaults to 3 and runs 1 to 8. The cooldown defaults to 0.1 within the
                    // bounds that Weapons sets.
                    it.Reach = fs.Number("reach", 3, 1, 8);
                    it.Cooldown = fs.Number("cooldown", .1, Weapons.LeastCooldown, Weapons.MostCooldown);
                    break;
                case "bow":
                {
                    it.Damage = ItemDamage(fs, "items." + name, it, 1);
                    it.Draw = fs.Number("draw", 1, 0.1, 10);
                    it.Speed = fs.Number("speed", ItemDef.DefaultArrowSpeed, 1, 100);
                    it.Gravity = fs.Number("gravity", 1, 0, 10);
                    it.Knockback = fs.Number("knockback", 1, 0, MostKnockback);
                    // arrows is either a string naming the ammo item the bow shoots, or a whole
                    // number from 1 to 64 of arrows it holds itself.
                    var arrows = fs["arrows"];
                    if (arrows.Type == LuaValueType.String) it.Ammo = arrows.Read<string>();
                    else it.Arrows = fs.Whole("arrows", 1, 1, 64);
                    // arrow_back is always read, defaulting to 0, but writing it beside a string
                    // arrows fails. For example, arrows = "arrow" with arrow_back = 5 is refused.
                    it.ArrowBack = fs.Number("arrow_back", 0, 0, 600);
                    if (it.Ammo != null && fs.Has("arrow_back"))
                        throw fs.Fail($"items.{name}: arrow_back is for a bow that holds its own arrows (arrows = 1); this one uses \"{it.Ammo}\"", "arrow_back");
                    break;
                }
                case "ammo":
                    it.Count = fs.Whole("count", 1, 1, 999);
                    break;
                case "tool":
                    // When breaks is absent, Breaks stays unset.
                    if (fs.Has("breaks"))
                    {
                        var breaks = fs["breaks"];
                        // A single string becomes a one-element array, so "plank" gives { "plank"
                        // }.
                        if (breaks.Type == LuaValueType.String) it.Breaks = new[] { breaks.Read<string>() };
                        else if (breaks.Type == LuaValueType.Table)
                        {
                            // The list's Fields carries the path items, name, breaks, so a bad
                            // entry's error points inside the list.
                            var list = new Fields(this, breaks.Read<LuaTable>(), "items." + name + ".breaks", "items", line, new object[] { name, "breaks" }, "", new string[0]);
                            it.Breaks = new string[list.List.Count];
                            for (var i = 0; i < list.List.Count; i++)
                            {
                                if (list.List[i].Type != LuaValueType.String)
                                    throw list.Fail("items." + name + ".breaks lists kinds of block by name, like { \"plank\" }", i + 1);
                                it.Breaks[i] = list.List[i].Read<string>();
                            }
                        }
                        else throw fs.Fail("items." + name + ".breaks must name a kind of block, or list some: breaks = \"plank\"", "breaks");
                    }
                    break;
                case "food":
                    // heal defaults to 1 and runs 0 to 100.
                    it.Heal = fs.Number("heal", 1, 0, 100);
                    it.Count = fs.Whole("count", 1, 1, 999);
                    break;
                case "armour":
                    it.Protection = fs.Number("protection", .2, 0, ItemDef.MostProtection);
                    break;
                case "throw":
                    // A thrown item's speed and gravity default to ThrowSpeed and ThrowGravity.
                    // Its own damage and knockback default to 0.
                    it.Speed = fs.Number("speed", ThrowSpeed, 1, 100);
                    it.Gravity = fs.Number("gravity", ThrowGravity, 0, 10);
                    it.Count = fs.Whole("count", 1, 1, 999);
                    it.Cooldown = fs.Number("cooldown", .2, .1, 60);
                    it.Damage = fs.Number("damage", 0, 0, 100);
                    it.Knockback = fs.Number("knockback", 0, 0, MostKnockback);
                    // explode is read only when present and leaves Explode set. That is why the
                    // test against Trail below can use it.
                    if (fs.Has("explode")) it.Explode = ReadBlast(fs, "items." + name);
                    it.Trail = fs.Text("trail");
                    if (it.Explode != null && it.Trail != null)
                        throw fs.Fail($"items.{name} explodes where it lands or lays a trail, not both: keep explode = {{ ... }} or trail = \"{it.Trail}\"", "trail");
                    // trail_length without a trail fails. Otherwise TrailLength is always read and
                    // falls back to TrailWhenNotSaid when absent.
                    if (fs.Has("trail_length") && it.Trail == null) throw fs.Fail($"items.{name}.trail_length is how many blocks its trail lays: give it trail = \"wool\" too", "trail_length");
                    it.TrailLength = fs.Whole("trail_length", TrailWhenNotSaid, 1, MostTrail);
                    // the explosion is the thrown thing's harm and shove, so a damage or knockback listed beside an
                    // explode is refused
                    if (it.Explode != null && (fs.Has("damage") || fs.Has("knockback")))
                        throw fs.Fail($"items.{name} explodes: its harm and shove are the explosion's, in explode = {{ power, damage, knockback }}",
                            fs.Has("damage") ? "damage" : "knockback");
                    break;
                case "use":
                    it.Cooldown = fs.Number("cooldown", 1, .1, 600);
                    // UsedUp records whether count was written, because Count is 1 either way. A
                    // use item with no count gets Count 1 and UsedUp false.
                    it.UsedUp = fs.Has("count");
                    it.Count = fs.Whole("count", 1, 1, 999);
                    break;
                case "material":
                    it.Count = fs.Whole("count", 1, 1, 999);
                    break;
                case "shield":
                    // The shield's block field is a share from 0 to 1, defaulting to 0.7.
                    it.BlockShare = fs.Number("block", .7, 0, 1);
                    break;
            }
            // For a tool, the name speed means digging speed, 0.1 to 10 with a default of 1. Bows
            // and throws use the same name for projectile speed.
            if (kind == "tool") it.DigSpeed = fs.Number("speed", 1, 0.1, 10);
            // when its holder is out: what the item says, or nothing (the level's rule keeps meaning)
            it.OnOut = fs.Text("on_out");
            // on_out may be absent (null). Any value given must be in ItemOnOutRules.
            if (it.OnOut != null && Array.IndexOf(ItemOnOutRules, it.OnOut) < 0)
                throw fs.Fail($"items.{name}.on_out \"{it.OnOut}\" is not one of {Words.List(ItemOnOutRules)}{Words.Suggest(it.OnOut, ItemOnOutRules)}: what happens to it when its holder is out", "on_out");
            it.LowerTo = fs.Text("lower_to");
            // on_out = "lower" and lower_to go together: each fails without the other.
            if (it.OnOut == "lower" && it.LowerTo == null)
                throw fs.Fail($"items.{name}.on_out = \"lower\" needs the item it becomes: lower_to = \"...\"", "on_out");
            if (it.LowerTo != null && it.OnOut != "lower")
                throw fs.Fail($"items.{name}.lower_to is the item it becomes when lowered: say on_out = \"lower\" too", "lower_to");
            ReadWeapon(fs, it, kind);
            ReadItemChance(fs, "items." + name, it, kind);
            ReadCarried(fs, it);
            // The item is only added after every check above has passed.
            Declared.Items.Add(it);
        }
    }

    /// <summary>Reads one kit <c>kit "name" { "sword", "planks" }</c>.</summary>
    private void ReadKit(string name, LuaTable t, int line)
    {
        var label = "kit " + name;
        // A kit name must be 1 to 40 characters, so "" and a 41-character name both fail.
        if (name.Length == 0 || name.Length > 40) throw new ScriptFail("a kit's name must be 1 to 40 characters");
        // The label carries a "kit " prefix, so a kit and a menu with the same name do not clash
        // in declaredAt.
        if (declaredAt.TryGetValue(label, out var at))
            throw new ScriptFail($"kit \"{name}\" is declared twice (first on {PlaceWords(at)})");
        declaredAt[label] = line;
        var f = new Fields(this, t, "kit \"" + name + "\"", "kit", line, null, "", new string[0]);   // a kit wears no attributes; write it as a list of kinds
        // A kit is read only from its list part, and an empty list fails.
        if (f.List.Count == 0) throw new ScriptFail($"kit \"{name}\" is empty: list its items, like kit \"{name}\" {{ \"sword\", \"planks\" }}", line);
        var it = new KitDecl { Name = name, Items = new string[f.List.Count] };
        for (var i = 0; i < f.List.Count; i++)
        {
            // Every list entry must be a string. The message shows the bad value and its 1-based
            // position.
            if (f.List[i].Type != LuaValueType.String) throw f.Fail($"kit \"{name}\" lists items by name in quotes, like \"sword\"; entry {i + 1} is {Fields.Show(f.List[i])}", i + 1);
            it.Items[i] = f.List[i].Read<string>();
        }
        // Kits are kept with their line, and the item names in them are not checked here.
        kits.Add((it, line));
    }

    /// <summary>A thing's look, when it says one: a picture of this level named like a look (a skinless level takes any of the Core's), else it must be one of the Core's.</summary>
    private string ThingLook(Fields f, string where, string example)
    {
        // The example in a missing-look message depends on Folder: with a folder it describes a
        // picture file, otherwise it is the caller's example.
        var look = f.Text("look", example: Folder != null ? "look = \"coin\": the name of a picture of this level (the file textures/coin.png)" : example);
        // With a folder, the look must be a picture of the level. Without one, it must be a look
        // ThingLooks knows.
        if (Folder != null) NeedPicture(f, where, "look", look);
        else if (!ThingLooks.Any(look))
            throw f.Fail($"{where}: look \"{look}\" is not one the game has{Words.Suggest(look, ThingLooks.Every())}. Looks: {Words.List(ThingLooks.Every())}", "look");
        return look;
    }

    /// <summary>Reads the pickups table: one thing a player can walk up to, and what taking it does.</summary>
    private void ReadPickups(LuaTable t, int line)
    {
        var top = Top(t, "pickups", line);
        var names = Keys(top, "pickup");
        // Pickups already declared count toward the 32 cap.
        if (Declared.Pickups.Count + names.Count > 32) throw top.Fail("pickups: a game has at most 32 kinds of pickup");
        foreach (var name in names)
        {
            var f = Entry(top, name, "pickup", new[] { "look", "counts", "gives", "count", "carry", "slows" });
            var it = new PickupDecl
            {
                Name = name,
                Look = ThingLook(f, "pickups." + name, "look = \"coin\" (looks: " + Words.List(ThingLooks.All) + ")"),
                Counts = f.Text("counts"),
                Gives = f.Text("gives"),
                Count = f.Whole("count", 1, 1, 999),
                Carry = f.Flag("carry"), Slows = f.Number("slows", 1, 0.1, 1),
            };
            // does counts how many of counts, gives and carry are set. For example, counts =
            // "coin" with carry = true gives 2, which fails.
            var does = (it.Counts == null ? 0 : 1) + (it.Gives == null ? 0 : 1) + (it.Carry ? 1 : 0);
            // The field blamed is gives only when gives and counts are both set, and carry
            // otherwise.
            if (does > 1) throw f.Fail($"pickups.{name} does one thing when taken: counts = \"coin\" (adds to a counter), gives = \"arrow\" (hands an item) or carry = true; not two of them", it.Gives != null && it.Counts != null ? "gives" : "carry");
            // slows, from 0.1 to 1 with a default of 1, is accepted only on a carried pickup.
            if (f.Has("slows") && !it.Carry) throw f.Fail($"pickups.{name}.slows is for a thing that is carried (carry = true)", "slows");
            // count is accepted only when the pickup adds to a counter or hands over an item.
            if (f.Has("count") && it.Counts == null && it.Gives == null) throw f.Fail($"pickups.{name}.count is how much one adds (counts = ...) or hands over (gives = ...)", "count");
            Declared.Pickups.Add(it);
        }
    }

    /// <summary>Reads the counters table: each counter has a look and what happens to it when its owner is out.</summary>
    private void ReadCounters(LuaTable t, int line)
    {
        var top = Top(t, "counters", line);
        var names = Keys(top, "counter");
        // Counters already declared count toward the cap of 8.
        if (Declared.Counters.Count + names.Count > 8) throw top.Fail("counters: a game has at most 8 counters");
        foreach (var name in names)
        {
            if (!Words.IsId(name)) throw top.Fail("counters: \"" + name + "\" must be a short name of small letters, digits and _, like coin", name);
            var f = Entry(top, name, "counter", CounterFields);
            // on_out defaults to "keep".
            var onOut = f.Text("on_out", "keep");
            // Its index in OnOutRules is cast to OnOut, so the order of OnOutRules must match the
            // enum's values.
            var code = Array.IndexOf(OnOutRules, onOut);
            if (code < 0) throw f.Fail($"counters.{name}.on_out \"{onOut}\" is not one of {Words.List(OnOutRules)}{Words.Suggest(onOut, OnOutRules)}: what happens to it when its owner is out", "on_out");
            Declared.Counters.Add(new CounterDecl
            {
                Name = name,
                Look = ThingLook(f, "counters." + name, "look = \"coin\" (looks: " + Words.List(ThingLooks.All) + ")"),
                OnOut = (OnOut)code,
            });
        }
    }

    /// <summary>Reads one menu "name" { ... }: its title and its entries, each handing over an item or showing words, at a price.</summary>
    private void ReadMenu(string name, LuaTable t, int line)
    {
        var label = "menu " + name;
        if (!Words.IsId(name)) throw new ScriptFail("a menu's name must be a short name of small letters, digits and _, like \"shop\", not \"" + name + "\"", line);
        // The menu label uses its own "menu " prefix in declaredAt, so a kit of the same name does
        // not collide.
        if (declaredAt.TryGetValue(label, out var at)) throw new ScriptFail($"menu \"{name}\" is declared twice (first on {PlaceWords(at)})", line);
        declaredAt[label] = line;
        // The cap counts menus already added, so the ninth menu fails before it is read.
        if (Declared.Menus.Count >= 8) throw new ScriptFail("a game has at most 8 menus", line);
        // The only named field a menu takes is title. Its entries come from the list part.
        var f = new Fields(this, t, "menu \"" + name + "\"", "menu", line, null, "A menu", new[] { "title" });
        var menu = new MenuDecl { Name = name, Title = f.Text("title"), Line = line };
        if (f.List.Count == 0) throw new ScriptFail($"menu \"{name}\" has no entries: list them, like menu \"{name}\" {{ {{ id = \"wool\", item = \"wool\", price = {{ coin = 4 }} }} }}", line);
        // The error points at entry 25, the first one past the limit.
        if (f.List.Count > 24) throw f.Fail($"menu \"{name}\" has {f.List.Count} entries; a menu has at most 24", 25);
        for (var i = 0; i < f.List.Count; i++)
        {
            if (f.List[i].Type != LuaValueType.Table)
                throw f.Fail($"menu \"{name}\": entry {i + 1} must be a table like {{ id = \"wool\", item = \"wool\", price = {{ coin = 4 }} }}", i + 1);
            // Each entry gets its own Fields, with the entry's 1-based index as its path.
            var e = new Fields(this, f.List[i].Read<LuaTable>(), $"menu \"{name}\" entry {i + 1}", "menu", line, new object[] { i + 1 }, "A menu entry", EntryFields, false);
            var entry = new EntryDecl { Line = e.Line() };
            entry.Id = e.Text("id", example: "id = \"wool\"");
            if (!Words.IsId(entry.Id)) throw e.Fail($"menu \"{name}\" entry {i + 1}: id \"{entry.Id}\" must be a short name of small letters, digits and _, like \"wool\"", "id");
            // Ids must be unique within a menu, checked against the entries already added.
            if (menu.Entries.Exists(x => x.Id == entry.Id)) throw e.Fail($"menu \"{name}\": two entries have the id \"{entry.Id}\"", "id");
            entry.Item = e.Text("item");
            entry.Text = e.Text("text");
            // With no count written, Count stays at its default 0. Any count written runs 1 to 999
            // and needs an item.
            entry.Count = e.Whole("count", 0, 1, 999);
            if (e.Has("count") && entry.Item == null) throw e.Fail($"menu \"{name}\" entry \"{entry.Id}\": count is how many of its item; it has no item", "count");
            // An entry needs an item, a text, or both.
            if (entry.Item == null && entry.Text == null) throw e.Fail($"menu \"{name}\" entry \"{entry.Id}\" needs an item to hand over (item = \"wool\") or words to show (text = \"a_key_of_texts\"), or both", "id");
            if (e.Has("look")) entry.Look = ThingLook(e, $"menu \"{name}\" entry \"{entry.Id}\"", "look = \"star\"");
            var price = e.Table("price");
            if (price != null)
            {
                var p = new Fields(this, price, $"menu \"{name}\" entry \"{entry.Id}\".price", "menu", line, new object[] { i + 1, "price" }, "", null, false);
                // The counter names are sorted ordinally, so the price's order does not depend on
                // table order. For example, gem then coin is stored as coin, gem.
                var what = new List<string>(p.Names);
                what.Sort(StringComparer.Ordinal);
                if (what.Count > 4) throw p.Fail("a price names at most 4 counters, like price = { coin = 4, gem = 1 }");
                // Each amount runs 0 to 1,000,000. The counter names are not checked against the
                // declared counters here.
                foreach (var n in what) entry.Price.Add((n, p.Whole(n, 0, 0, 1_000_000)));
            }
            menu.Entries.Add(entry);
        }
        Declared.Menus.Add(menu);
    }

    /// <summary>Reads the rules table into the level's rules.</summary>
    private void ReadRules(LuaTable t, int line)
    {
        var f = Top(t, "rules", line, "The rules", new[]
        {
            "collapse", "void_kills", "keep_map_blocks", "building", "health", "regen", "fall_damage", "friendly_fire", "respawn", "flying",
            "nametags", "void_height", "build_height", "watch", "hit_gap", "backpack", "drop", "on_out", "skins", "drops", "crafting", "compass",
            "punch", "looks", "fist", "reach", "health_bars", "walk", "run", "sneak", "jump", "characters", "pick_again", "aim", "aim_colour",
            "character_sheet", "gravity", "damage_numbers", "dig", "states",
        });
        // Most reads below take r's current value as their default, so a field left out keeps the
        // value r already holds.
        var r = Declared.Rules;
        r.Collapse = f.Flag("collapse", r.Collapse);
        r.VoidKills = f.Flag("void_kills", r.VoidKills);
        r.KeepMapBlocks = f.Flag("keep_map_blocks", r.KeepMapBlocks);
        r.Building = f.Flag("building", r.Building);
        r.Health = f.Whole("health", r.Health, 0, 1000);
        r.Regen = f.Number("regen", r.Regen, 0, 100);
        // This check comes after health is read, so writing regen or fall_damage when health is 0
        // fails.
        if (r.Health == 0 && (f.Has("regen") || f.Has("fall_damage")))
            throw f.Fail("rules: regen and fall_damage need health, like rules { health = 20, regen = 1 }", f.Has("regen") ? "regen" : "fall_damage");
        r.FallDamage = f.Flag("fall_damage", r.FallDamage);
        r.FriendlyFire = f.Flag("friendly_fire", r.FriendlyFire);
        r.DamageNumbers = f.Flag("damage_numbers", r.DamageNumbers);
        ReadDigRules(f, r);
        // damage_numbers needs health, checked against the health value already read.
        if (r.DamageNumbers && r.Health == 0)
            throw f.Fail("rules: damage_numbers shows the health each blow takes, which needs health, like rules { health = 20, damage_numbers = true }", "damage_numbers");
        // Fields guarded by Has leave r untouched when absent.
        if (f.Has("hit_gap")) r.HitGap = f.Number("hit_gap", 0.5, 0, MostHitGap);
        r.Respawn = f.Flag("respawn", r.Respawn);
        r.Flying = f.Flag("flying", r.Flying);
        r.Compass = f.Flag("compass", r.Compass);
        r.Nametags = f.Flag("nametags", r.Nametags);
        if (f.Has("void_height")) r.VoidHeight = f.Whole("void_height", 0, -64, 256);
        if (f.Has("build_height")) r.BuildHeight = f.Whole("build_height", 0, 0, 256);
        // The reach bounds come from the Core's WorldRules, turned to floats by Fix.ToFloat.
        if (f.Has("reach")) r.Reach = f.Number("reach", 4.5, Fix.ToFloat(Vellevan.Core.WorldRules.LeastReach), Fix.ToFloat(Vellevan.Core.WorldRules.MostReach));
        if (f.Has("walk")) r.Walk = f.Number("walk", 4.317, 0.5, 30);
        if (f.Has("run")) r.Run = f.Number("run", 5.612, 0.5, 30);
        if (f.Has("sneak")) r.Sneak = f.Number("sneak", 1.295, 0.5, 30);
        if (f.Has("jump")) r.Jump = f.Number("jump", 1.252, 0, 10);
        // characters: how a player comes to have a character
        if (f.Has("characters"))
        {
            r.Characters = f.Text("characters");
            // Only "pick", "first" and "rules" are accepted.
            if (r.Characters != "pick" && r.Characters != "first" && r.Characters != "rules")
                throw f.Fail("rules.characters is how a player gets a character: \"pick\" (each picks on a screen), \"first\" (everyone is the first written) or \"rules\" (the rules give each one with p:become), not \"" + r.Characters + "\"", "characters");
        }
        r.PickAgain = f.Flag("pick_again");
        // When walk is not written, 4.317 is the walk speed that run and sneak are compared
        // against. With walk = 3, run = 2.5 fails; with walk unset, sneak = 5 fails.
        var speedGap = r.Walk ?? 4.317;
        if (r.Run is { } run && run < speedGap) throw f.Fail($"rules.run is how fast players run, at least as fast as they walk ({Fields.Show(speedGap)}), not {Fields.Show(run)}", "run");
        if (r.Sneak is { } sneak && sneak > speedGap) throw f.Fail($"rules.sneak is how fast players sneak, no faster than they walk ({Fields.Show(speedGap)}), not {Fields.Show(sneak)}", "sneak");
        // backpack: how many slots it holds
        r.Backpack = f.Whole("backpack", 0, 0, 27);
        // BackpackSaid records whether backpack was written, since 0 is both its default and a
        // value that can be written.
        r.BackpackSaid = f.Has("backpack");
        r.Drop = f.Flag("drop");
        r.Drops = f.Flag("drops");
        // A crafting table is read in full by ReadCraftingRules. Anything else is read as a flag
        // that defaults to true.
        if (f["crafting"].Type == LuaValueType.Table)
        {
            ReadCraftingRules(f, r);
        }
        else r.Crafting = f.Flag("crafting", true);
        r.OnOut = f.Text("on_out", r.OnOut);
        // on_out and watch default to r's current value and must each be in their list.
        if (Array.IndexOf(RulesOnOut, r.OnOut) < 0)
            throw f.Fail($"rules.on_out \"{r.OnOut}\" is not one of {Words.List(RulesOnOut)}{Words.Suggest(r.OnOut, RulesOnOut)}: what happens to a player's things when they are out (an item may say otherwise, and may say \"lower\")", "on_out");
        r.Watch = f.Text("watch", r.Watch);
        if (Array.IndexOf(WatchRules, r.Watch) < 0) throw f.Fail($"rules.watch \"{r.Watch}\" is not one of {Words.List(WatchRules)}{Words.Suggest(r.Watch, WatchRules)}: whom a player out for good watches", "watch");
        // skins: the looks the players have, in turn (a list of look names)
        if (f.Has("skins"))
        {
            // The skins list's Fields carries the rules call and its path, so an error points
            // inside rules.skins.
            var list = new Fields(this, f.Table("skins"), "rules.skins", f.Call, f.CallLine, f.PathTo("skins"), "", new string[0]);
            // rules.skins must hold 1 to 16 looks.
            if (list.List.Count == 0) throw f.Fail("rules.skins is empty; rules.skins lists the looks the players have, in turn, like skins = { \"knight\", \"goblin\" }", "skins");
            if (list.List.Count > 16) throw f.Fail($"rules.skins has {list.List.Count} looks; a level names at most 16", "skins");
            // Clearing first means skins replace any earlier list instead of adding to it.
            r.Skins.Clear();
            for (var i = 0; i < list.List.Count; i++)
            {
                if (list.List[i].Type != LuaValueType.String)
                    throw list.Fail("rules.skins lists the looks the players have, in turn, like skins = { \"knight\", \"goblin\" }, not " + Fields.Show(list.List[i]), i + 1);
                var look = list.List[i].Read<string>();
                // Each skin is checked by NeedLook with its 1-based index as the field.
                NeedLook(list, "rules.skins", i + 1, look);
                r.Skins.Add(look);
            }
        }
        // The remaining readers take their fields from the same rules Fields.
        ReadTagRules(f);
        ReadFistRules(f);
        ReadPlayerStates(f);
        ReadAimRules(f);
        r.HealthBars = f.Flag("health_bars", r.HealthBars);
    }

    /// <summary>A look a level names for its players: the level's own skin picture for it, which must be fit to show,
    /// or else one of the game's characters.</summary>
    private void NeedLook(Fields f, string @where, object field, string look)
    {
        // The level's own picture is used only when there is a folder, the name is fit for a look,
        // and that file exists.
        var skin = Skin.PictureOf(look);
        if (Folder != null && Skin.IsLook(look) && Folder.Has(skin))
        {
            // A picture with any general problem, or any problem as a skin checked against 64,
            // fails with that problem.
            var why = Folder.Problem(skin) ?? Folder.SkinProblem(skin, 64);
            if (why != null) throw f.Fail($"{where}: the skin \"{skin}\" cannot be shown: {why}", field);
            return;
        }
        // Otherwise the look must be one of the game's characters. With a folder, the message also
        // names the missing skin file.
        if (!CharacterLooks.Has(look))
            throw f.Fail($"{where}: \"{look}\" is not a character the game has{Words.Suggest(look, CharacterLooks.All)}" +
                (Folder != null ? $", and the level has no skin for it (the picture textures/{skin}.png: ./vellevan guide pictures, \"A character's skin\")" : "")
                + ". Characters: " + Words.List(CharacterLooks.All), field);
    }

    /// <summary>
    /// Reads the sound a level chooses (sound { background, music, places }). The background and the music are checked
    /// once the whole level is read, so a sound the level declares later may be named.
    /// </summary>
    private void ReadSound(LuaTable t, int line)
    {
        // background and music are taken as text now. Only the check that they name a real sound
        // is put off.
        var f = Top(t, "sound", line, "The sound", new[] { "background", "music", "places" });
        var background = f.Text("background");
        var music = f.Text("music");
        ReadSoundPlaces(f);
        // The closure captures the two names and f.Fail, so its errors still point at this sound
        // table. Reading sound a second time replaces the stored check.
        namesSound = () => { Declared.Sound.Background = SoundNamed(background, SoundKind.Background, "sound.background", f.Fail); Declared.Sound.Music = SoundNamed(music, SoundKind.Music, "sound.music", f.Fail); };
    }

    /// <summary>Checks every sound the level has named, once the whole level is read.</summary>
    private void CheckSounds()
    {
        // When the level wrote no sound table, namesSound is null and nothing is checked here.
        namesSound?.Invoke();
        foreach (var check in placeChecks) check();
        CheckSitePlaces();
        SiteSoundDefaults();
        // The lengths of all sounds the level declares are added up. For example, three sounds of
        // 90 seconds make 270, which is over 240 and fails at the sounds declaration's line, or at
        // 0 if none is recorded.
        var seconds = 0.0;
        foreach (var d in Declared.Sounds) seconds += Vellevan.Core.Synth.Seconds(d);
        if (seconds > 240)
            throw new ScriptFail($"sounds: the sounds the game makes last {Fields.Show(seconds)} seconds together; a level makes at most {Fields.Show(240.0)} seconds of sound", declaredAt.TryGetValue("sounds", out var at) ? at : 0);
    }

    /// <summary>Checks a background sound or music the file named: a looping sound the level makes itself, a sound of the level's folder,
    /// or one of the game's library of that kind; anything else fails, saying what could have been meant.</summary>
    private string? SoundNamed(string? name, SoundKind kind, string where, Func<string, object?, ScriptFail> fail)
    {
        // A null name means nothing was chosen, and it is returned as null.
        if (name == null) return null;
        // Cutting the "sound." prefix off gives the field name, so "sound.music" becomes "music".
        // Any other where gives a null field.
        var field = where.StartsWith("sound.", StringComparison.Ordinal) ? where[6..] : null;
        var made = MadeSound(name);                                    // a sound of the level's own, id-named
        // A sound the level declares itself is accepted only if it loops.
        if (made != null) return made.Loop ? name : throw fail($"{where}: the sound \"{name}\" does not loop, so it cannot be {(kind == SoundKind.Background ? "a background" : "music")}: give it loop = true in sounds {{ ... }} (play(\"{name}\") plays a sound once)", field);
        // A sound file of the level's folder must have no problem that stops it playing.
        if (Folder != null && Folder.HasSound(name))                    // the level's own
        {
            var why = Folder.SoundProblem(name);
            return why == null ? name : throw fail($"{where}: the level's sound \"{name}\" cannot be played: {why}", field);
        }
        // Otherwise the name must be in the game's library of the same kind.
        var names = kind == SoundKind.Background ? Vellevan.Core.SoundLibrary.Backgrounds : Vellevan.Core.SoundLibrary.Music;
        if (Array.IndexOf(names, name) >= 0) return name;
        // The whole library is searched as well, so that naming a sound of the wrong kind gets a
        // message telling which kind it is.
        var def = SoundLibrary.Find(name);                              // a game sound of the other kind is named, not flagged blind
        if (def != null) throw fail(def.Kind == SoundKind.Music
            ? $"{where}: \"{name}\" is music, not a background sound: music = \"{name}\" in sound {{ ... }}, or music(\"{name}\") in a match"
            : $"{where}: \"{name}\" is a background sound, not music: background = \"{name}\" in sound {{ ... }}, or background(\"{name}\") in a match", field);
        var kindWord = kind == SoundKind.Background ? "a background sound" : "music";
        // The final failure suggests a near name and lists the library, the folder's sounds and
        // the declared sounds, as far as each exists.
        throw fail($"{where}: \"{name}\" is not {kindWord} the game has{Words.Suggest(name, names)}. " +
            (kind == SoundKind.Background ? "Background sounds" : "Music") + ": " + Words.List(names) +
            (Folder != null ? (Folder.Sounds.Count > 0 ? ". The level's own sounds: " + Words.List(Folder.Sounds) : ". The level has no sounds of its own (files in its sounds folder)") : "") +
            (Declared.Sounds.Count > 0 ? ". The sounds the game makes: " + Words.List(Declared.Sounds.ConvertAll(s => s.Name)) : ". A sound the game makes itself is declared in sounds { ... }"), field);
    }
}
