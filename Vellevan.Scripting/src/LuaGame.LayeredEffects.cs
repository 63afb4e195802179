/*
 * Checks that a game declared in Lua names only things it has, reads layered particle effects and
 * a block's dig table, and later carries those names into the built definitions. Each check stops
 * at the first problem with a ScriptFail that carries a source line found through LineOf and
 * declaredAt, often with a near-miss suggestion and the list of valid names. The reading methods
 * fill EffectDef, EffectLayer and DigDecl from Fields wrappers, and they store effect and sound
 * names as plain strings. CheckLayeredNames then confirms those names once reading has finished.
 * NameSiteEffects rewrites them through caller-given maps, and DefineLayered turns effect names
 * into indexes on ItemDef and BlockDef.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lua;
using Vellevan.Api;
using Vellevan.Core;

namespace Vellevan.Scripting;

public sealed partial class LuaGame : Mod, ISiteMaker, ISiteRules
{
    /// <summary>
    /// Runs after the declarations are read. It checks items first, then lowering and trails, then
    /// kits, then hands over to the pickup, menu, acting and recipe checks. The first failure
    /// throws, so later checks only see declarations that passed the earlier ones.
    /// </summary>
    private void CheckReferences()
    {
        if (Declared.Card == null)
            throw new ScriptFail("the file has no card { name = \"...\" }: every game starts with one");
        var names = Declared.Blocks.ConvertAll(b => b.Name);
        var items = Declared.Items.ConvertAll(i => i.Name);
        // When no "items" section was recorded, the base line is 0, and LineOf gets that as its
        // starting point.
        int itemLine = declaredAt.TryGetValue("items", out int z) ? z : 0;
        foreach (ItemDecl item in Declared.Items)
        {
            // A null Block means the item is not made of a block, so both block checks are
            // skipped.
            if (item.Block != null && !names.Contains(item.Block))
                throw new ScriptFail($"items.{item.Name} is made of block \"{item.Block}\", which is not in blocks{Words.Suggest(item.Block, names)}. Blocks: {Words.List(names)}",
                    LineOf("items", itemLine, item.Name, "block"));
            // Runs after the existence check, so the name is known here and only its shape
            // matters.
            if (item.Block != null && Declared.Blocks.Exists(b => b.Name == item.Block && b.Shape == BlockShape.Liquid))
                throw new ScriptFail(
                    $"items.{item.Name} is made of \"{item.Block}\", a liquid: a liquid is never held nor put by hand. It lies where the ground's formula puts it " +
                    "(terrain.water, lakes), fills what is dug below its level, and the rules put it with world.set or world.fill",
                    LineOf("items", itemLine, item.Name, "block"));
            // Every name in Breaks must be a declared block; the error points at the item's
            // "breaks" field.
            foreach (string b in item.Breaks)
                if (!names.Contains(b))
                    throw new ScriptFail($"items.{item.Name} breaks \"{b}\", which is not in blocks{Words.Suggest(b, names)}. Blocks: {Words.List(names)}",
                        LineOf("items", itemLine, item.Name, "breaks"));
            if (item.Ammo != null)
            {
                // which tells apart a name that is missing from one that exists with the wrong
                // kind; ammo lists the declared ammunition for the message.
                var which = Declared.Items.Find(x => x.Name == item.Ammo);
                var ammo = Declared.Items.FindAll(x => x.Kind == "ammo").ConvertAll(x => x.Name);
                // Both failures are reported at the item's "arrows" field, even though the name
                // checked is Ammo.
                if (which == null || which.Kind != "ammo")
                    throw new ScriptFail(which != null
                        ? $"items.{item.Name} shoots \"{item.Ammo}\", which is a {which.Kind}, not ammunition: declare one like arrow = {{ kind = \"ammo\", count = 8 }}"
                        : $"items.{item.Name} shoots \"{item.Ammo}\", which is not among the items{Words.Suggest(item.Ammo, items)}" +
                        (ammo.Count > 0 ? ". Ammunition: " + Words.List(ammo) : ": declare it like arrow = { kind = \"ammo\", count = 8 }, or give the bow its own arrows, arrows = 1"),
                        LineOf("items", itemLine, item.Name, "arrows"));
            }
        }
        // A second pass over all items. Each item's lower_to and trail are checked here, once
        // every item has already passed the block and ammo checks above.
        foreach (ItemDecl item in Declared.Items)
        {
            if (item.LowerTo != null)
            {
                // The line is worked out once and shared by all four lowering failures below.
                int at = LineOf("items", itemLine, item.Name, "lower_to");
                var to = Declared.Items.Find(x => x.Name == item.LowerTo);
                if (to == null)
                    throw new ScriptFail($"items.{item.Name} is lowered to \"{item.LowerTo}\", which is not among the items{Words.Suggest(item.LowerTo, items)}. Items: {Words.List(items)}", at);
                // Compared by reference: the target found by name is this same declaration.
                if (to == item)
                    throw new ScriptFail($"items.{item.Name} is lowered to itself: name a lesser item, like lower_to = \"pick1\"", at);
                // Lowering keeps the kind, so a pick can only be lowered to another pick.
                if (to.Kind != item.Kind)
                    throw new ScriptFail($"items.{item.Name} is a {item.Kind} lowered to \"{to.Name}\", a {to.Kind}: an item is lowered to a lesser one of its own kind", at);
                // may not go round in a circle: "a" to "b" to "a" never ends
                var walked = new HashSet<string> { item.Name }; ItemDecl next = to;
                // The walk follows lower_to links until an item with no lower_to, or a name not
                // found, and throws as soon as a name repeats. For a to b, b to a: walked is {a},
                // b is added, then a cannot be added, so it throws. A loop further along, such as
                // a to b to c to b, is caught the same way, so the walk always ends.
                while (next != null && next.LowerTo != null)
                {
                    if (!walked.Add(next.Name))
                        throw new ScriptFail($"items.{item.Name}: lowering goes round in a circle ({string.Join(" to ", walked)} to {next.LowerTo}); it must end at an item that is not lowered", at);
                    next = Declared.Items.Find(x => x.Name == next.LowerTo);
                }
            }
            // A trail must name a declared block that is neither a bomb (Explode set) nor a
            // liquid.
            if (item.Trail != null)
            {
                int at = LineOf("items", itemLine, item.Name, "trail");
                var laid = Declared.Blocks.Find(b => b.Name == item.Trail);
                if (laid == null)
                    throw new ScriptFail($"items.{item.Name} lays a trail of \"{item.Trail}\", which is not in blocks{Words.Suggest(item.Trail, names)}. Blocks: {Words.List(names)}", at);
                if (laid.Explode != null)
                    throw new ScriptFail($"items.{item.Name} lays a trail of \"{item.Trail}\", which is a bomb: a trail is of a plain block", at);
                if (laid.Shape == BlockShape.Liquid)
                    throw new ScriptFail($"items.{item.Name} lays a trail of \"{item.Trail}\", which is a liquid: a trail is of a plain block (the rules may put a liquid with world.set)", at);
            }
        }
        // Kits are sorted by name with ordinal comparison. This makes both the order of
        // Declared.Kits and which bad kit is reported first independent of the order they were
        // declared in.
        kits.Sort((a, b) => string.CompareOrdinal(a.Item1.Name, b.Item1.Name));
        foreach (var (kit, line) in kits)
        {
            // A kit entry may be either an item name or a block name. i + 1 gives LineOf the
            // entry's 1-based place in the kit.
            for (int i = 0; i < kit.Items.Length; i++)
                if (!items.Contains(kit.Items[i]) && !IsBlockName(kit.Items[i]))
                    throw new ScriptFail(items.Count == 0
                        ? $"kit \"{kit.Name}\" names \"{kit.Items[i]}\", but the game declares no items {{ ... }}"
                        : $"kit \"{kit.Name}\" names \"{kit.Items[i]}\", which is not among the items{Words.Suggest(kit.Items[i], items)}. Items: {Words.List(items)}",
                        LineOf("kit", line, i + 1));
            // A kit is added only after all its entries pass, so Declared.Kits only ever holds
            // checked kits.
            Declared.Kits.Add(kit);
        }
        CheckThings();
        CheckActing();
        CheckRecipes();
    }

    /// <summary>A block that hurts needs players with health.</summary>
    void CheckActing()
    {
        // Any health above zero allows hurting blocks; with zero or less, the first block with
        // hurts above zero fails.
        if (Declared.Rules.Health > 0) return;
        // Base line for the blocks section, 0 when it was not recorded.
        int at = declaredAt.TryGetValue("blocks", out int b) ? b : 0;
        foreach (BlockDecl block in Declared.Blocks)
            if (block.Hurts > 0)
                throw new ScriptFail($"blocks.{block.Name}.hurts needs players with health: add rules {{ health = 20 }}, or say kills = true", LineOf("blocks", at, block.Name, "hurts"));
    }

    /// <summary>What pickups, animals and menus reach for by name, and that a menu's texts are there.</summary>
    private void CheckThings()
    {
        // Counter names and item names are kept side by side. A wrong name can then be looked up
        // in both lists, and the message can say when it belongs to the other kind.
        var counters = Declared.Counters.ConvertAll(c => c.Name);
        var more = Declared.Items.ConvertAll(i => i.Name);
        // The text keys are used only for suggestions; membership is tested on Declared.Texts
        // itself.
        var words = new List<string>(Declared.Texts.Keys);
        int pickupsAt = declaredAt.TryGetValue("pickups", out int pk) ? pk : 0;
        foreach (PickupDecl pickup in Declared.Pickups)
        {
            // A pickup's counts must name a counter, and its gives must name an item; either may
            // be left out (null).
            if (pickup.Counts != null && !counters.Contains(pickup.Counts))
                throw new ScriptFail($"pickups.{pickup.Name} counts {Counter(pickup.Counts, counters, more)}", LineOf("pickups", pickupsAt, pickup.Name, "counts"));
            if (pickup.Gives != null && !more.Contains(pickup.Gives))
                throw new ScriptFail($"pickups.{pickup.Name} gives {Item(pickup.Gives, more, counters)}", LineOf("pickups", pickupsAt, pickup.Name, "gives"));
        }
        CheckAnimalReferences();
        foreach (MenuDecl menu in Declared.Menus)
        {
            // Menus keep their own line (menu.Line) instead of a section line from declaredAt.
            if (menu.Title != null && !Declared.Texts.ContainsKey(menu.Title))
                throw new ScriptFail($"menu \"{menu.Name}\".title {Text(menu.Title, words)}", LineOf("menu", menu.Line, "title"));
            // i + 1 is the entry's 1-based place, which LineOf uses to reach that entry's field.
            for (int i = 0; i < menu.Entries.Count; i++)
            {
                var entry = menu.Entries[i];
                string him = $"menu \"{menu.Name}\" entry \"{entry.Id}\"";
                if (entry.Item != null && !more.Contains(entry.Item))
                    throw new ScriptFail($"{him} hands over {Item(entry.Item, more, counters)}", LineOf("menu", menu.Line, i + 1, "item"));
                if (entry.Text != null && !Declared.Texts.ContainsKey(entry.Text))
                    throw new ScriptFail($"{him}: its text {Text(entry.Text, words)}", LineOf("menu", menu.Line, i + 1, "text"));
                // Only the counter name of each price pair is checked; the counter is also passed
                // to LineOf to point at that exact price.
                foreach (var (counter, _) in entry.Price)
                    if (!counters.Contains(counter))
                        throw new ScriptFail($"{him} costs {Counter(counter, counters, more)}", LineOf("menu", menu.Line, i + 1, "price", counter));
            }
        }

        // What a name is not, the names meant, and whether it is of the other kind.
        static string Counter(string name, List<string> counters, List<string> items) =>
            $"\"{name}\", which is not a counter{Words.Suggest(name, counters)}" + (counters.Count > 0 ? $"; the counters are {Words.List(counters)}"
                : $": the game declares none; declare it like counters {{ {name} = {{ look = \"coin\" }} }}") + (items.Contains(name) ? $" (\"{name}\" is an item)" : "");
        // Hands UnknownItem a set of the item names for lookup, together with the same names as a
        // list.
        static string Item(string name, List<string> items, List<string> counters) => UnknownItem(name, (new HashSet<string>(items), items));
        // Passes the text keys as both parts of the pair that UnknownText takes.
        static string Text(string key, List<string> words) => UnknownText(key, (words, words));
    }

    /// <summary>Two lists of names as one.</summary>
    static string[] Join(string[] a, params string[] b)
    {
        // The result holds a's names first, then b's. For example, Join({"x"}, "y", "z") gives
        // {"x", "y", "z"}, and with no b it is a copy of a.
        var all = new string[a.Length + b.Length];
        a.CopyTo(all, 0); b.CopyTo(all, a.Length);
        return all;
    }
    /// <summary>What a layer is called in a message, in its own kind's words.</summary>
    static string Called(LayerKind kind) =>
        kind == LayerKind.Glow ? "a glow" : kind == LayerKind.Flame ? "a flame" : kind == LayerKind.Smoke ? "smoke"
        : kind == LayerKind.Sparks ? "sparks" : kind == LayerKind.Embers ? "embers" : kind == LayerKind.Mist ? "mist"
        : kind == LayerKind.Shards ? "shards" : kind == LayerKind.Ring ? "a ring" : kind == LayerKind.Trail ? "a trail"
        : kind == LayerKind.Light ? "a light" : kind == LayerKind.Shimmer ? "a shimmer" : "a flash";

    /// <summary>effects { name = { layers = { { "flame", ... }, { "smoke", ... }, { "light", ... } } } }: a few layers, each its kind and its numbers.</summary>
    private void ReadLayered(Fields e, string name, EffectDef def)
    {
        // The dotted path used as the subject of every message below, like "effects.fire".
        string here = "effects." + name;
        // a layered effect says what its pieces do in its layers, and beside them only what every layered effect says
        foreach (string field in e.Names)
            if (Array.IndexOf(LayeredEffectFields, field) < 0)
                throw e.Fail($"{here} is made of layers, so what its pieces do is said in a layer: {field} belongs in one, like layers = {{ {{ \"flame\", {field} = ... }} }}. " +
                    "Beside its layers an effect says only " + Words.List(LayeredEffectFields), field);
        // layers must be a table; anything else is shown back in the message with Fields.Show.
        LuaValue list = e["layers"];
        if (list.Type != LuaValueType.Table)
            throw e.Fail($"{here}.layers is a list of layers in braces, each its kind first, like {LayersExample}; not {Fields.Show(list)}", "layers");
        // Wraps the layers table in its own Fields with a path under "layers", so a failure inside
        // points at the list and not at the effect.
        var layers = new Fields(this, list.Read<LuaTable>(), here + ".layers", e.Call, e.CallLine, e.PathTo("layers"), "", Array.Empty<string>(), true);
        // An empty list is rejected, and so is one longer than EffectLayer.MostLayers.
        if (layers.List.Count == 0)
            throw e.Fail($"{here}.layers is empty: give it at least one layer, like layers = {{ {{ \"glow\", colour = {{ \"#FFFFFF\", \"#FF9020\" }} }}, {{ \"flame\", rate = 60 }}, {{ \"light\", reach = 8 }} }}", "layers");
        if (layers.List.Count > EffectLayer.MostLayers)
            throw e.Fail($"{here} has {layers.List.Count} layers; an effect has at most {EffectLayer.MostLayers}", "layers");
        // k + 1 passes a 1-based layer number, which ReadLayer turns back into a list index and
        // uses in its paths.
        for (int k = 0; k < layers.List.Count; k++)
            def.Layers.Add(ReadLayer(layers, here, k + 1));
        // Whole light from 0 to 15, and 0 when not said; flicker reads the same way from 0 to 1.
        def.Light = e.Whole("light", 0, 0, 15);
        def.Flicker = (float)e.Number("flicker", 0, 0, 1);
        // Flicker only changes a light the effect gives, so a flicker above zero with no light
        // fails.
        if (def.Flicker > 0 && def.Light == 0)
            throw e.Fail($"{here}.flicker is how much the light it gives the blocks round it wavers, and it gives none: give it light = 12 too (or a light layer, {{ \"light\", flicker = 0.4 }}, for a light that moves with it)", "flicker");
        def.LightColour = ReadLightColour(e, here);
        // A colour value of 0 or more counts here as a light colour having been said, and that
        // also needs light.
        if (def.LightColour >= 0 && def.Light == 0)
            throw e.Fail($"{here}.light_colour is the colour of the light it gives the blocks round it, and it gives none: give it light = 10 too", "light_colour");
        ReadThrow(e, name, def);
        // the old effect says how much it works with two numbers; a layered one is judged from what its layers say: what streams at all, and the busiest moment of it
        float lasting = 0, instant = 0, sits = 0;
        // Works out the effect's overall Rate and Burst from its layers. Light and trail layers
        // count one each as "sits". A flash layer, or any bursting layer, adds its rate (at least
        // 1) to instant. Every other layer adds its rate to lasting, and a glow counts at least 1
        // even at rate 0.
        foreach (EffectLayer layer in def.Layers)
        {
            if (layer.Kind == LayerKind.Light || layer.Kind == LayerKind.Trail) sits++;
            else if (layer.Kind == LayerKind.Flash || layer.Burst) instant += Math.Max(1, layer.Rate);
            else lasting += Math.Max(layer.Kind == LayerKind.Glow ? 1 : 0, layer.Rate);
        }
        // Sits add only to an effect that already streams. For example, flame 60 plus smoke 20
        // plus a light layer gives lasting 81, so Rate 81. A lone light layer leaves Rate 0.
        if (lasting > 0) lasting += sits;
        // Both totals are capped at 200. For example, sparks with count 24 plus a flash at rate 0
        // gives instant 25, so Burst is 25.
        def.Rate = Math.Min(200f, lasting);
        def.Burst = (int)Math.Min(200f, instant);
        // An effect whose Rate came out 0 only bursts, so a light above zero on it fails.
        if (def.Light > 0 && def.Rate <= 0) throw e.Fail(here + " gives light but lasts no time (all its layers burst): only a lasting effect lights the blocks round it. A layer that streams makes it last; a light layer gives a burst its flash of light", "light");
    }

    /// <summary>One of an effect's layers: its kind first, then the numbers that kind takes, by name.</summary>
    private EffectLayer ReadLayer(Fields list, string where, int k)
    {
        // Path of this layer, like "effects.fire.layers[2]"; k is 1-based, so the raw entry is at
        // k - 1.
        string here = $"{where}.layers[{k}]";
        LuaValue entry = list.List[k - 1];
        if (entry.Type != LuaValueType.Table)
            throw list.Fail(here + " is a layer in braces, its kind first, like { \"flame\", rate = " + 60 + " }; not " + Fields.Show(entry), k);
        LuaTable t = entry.Read<LuaTable>();
        // The layer's first positional value is its kind. A non-string makes word null and which
        // -1, and that gives the "begins with its kind" message.
        LuaValue kindWord = t[1];
        string word = kindWord.Type == LuaValueType.String ? kindWord.Read<string>() : null;
        int which = word == null ? -1 : Array.IndexOf(EffectLayer.Names, word);
        if (which < 0)
            throw list.Fail(word == null
                ? here + " begins with its kind in quotes, one of " + Words.List(EffectLayer.Names) + ", like { \"flame\", rate = " + 60 + " }"
                : $"{here}: \"{word}\" is not a kind of layer{Words.Suggest(word, EffectLayer.Names)}; the kinds are {Words.List(EffectLayer.Names)}", k);
        // The index into EffectLayer.Names is cast to LayerKind, so the order of Names has to
        // follow the order of the enum.
        LayerKind kind = (LayerKind)(byte)which;
        // The allowed fields come from LayerFields at the same index. The label capitalises
        // Called's words, giving "A flame layer" or "Smoke layer".
        var opts = new Fields(this, t, here, list.Call, list.CallLine, list.PathTo(k),
            $"{char.ToUpperInvariant(Called(kind)[0])}{Called(kind).Substring(1)} layer", LayerFields[which], true);
        // Count above 1 means a second positional value follows the kind; only the kind may stand
        // without a name.
        if (opts.List.Count > 1)
            throw opts.Fail(here + " has more than its kind in its list: write the rest by name, like { \"" + word + "\", size = 1 }", 2);
        // Starts from the kind's usual values. Each read below passes the current value as its
        // default, so any field not said keeps the kind's own number.
        EffectLayer d = EffectLayer.Usual(kind);
        if (opts.Has("colour")) d.Colours = LayerColours(opts, here);
        d.Opacity = (float)opts.Number("opacity", d.Opacity, 0, 1);
        // Size is one number or a from/to pair. It may shrink to 0 only for a trail; other kinds
        // keep at least 0.02, and all are at most 12.
        if (opts.Has("size")) (d.SizeFrom, d.SizeTo) = LayerPair(opts, here, "size", kind == LayerKind.Trail ? 0f : 0.02f, 12, "size = { 0.4, 2 } (its width in metres when born and when it goes)");
        d.Life = (float)opts.Number("life", d.Life, 0.05f, 20);
        // count and rate are two ways of saying the same number, so both at once fails.
        if (opts.Has("count") && opts.Has("rate")) throw opts.Fail(here + " says count (how many at once) and rate (how many a second, or at once when it bursts): say one, like count = 24 for a burst of 24", "count");
        // count = 24 sets Rate 24 and Burst true. The rate read below then keeps 24, since rate is
        // not said.
        if (opts.Has("count")) { d.Rate = opts.Whole("count", 1, 1, 400); d.Burst = true; }
        d.Rate = (float)opts.Number("rate", d.Rate, 0, 400);
        // An explicit burst overrides whatever count or the kind's usual value set.
        if (opts.Has("burst")) d.Burst = opts.Flag("burst", d.Burst);
        // Only a rate actually written as 0 fails; count cannot reach 0, since its lowest value is
        // 1.
        if (opts.Has("rate") && d.Rate <= 0) throw opts.Fail(here + " would never show anything with rate = 0: give it how many pieces a second (or at once, with burst = true), like rate = 20", "rate");
        d.Rise = (float)opts.Number("rise", d.Rise, -20, EffectLayer.MostRise);
        d.Spread = (float)opts.Number("spread", d.Spread, 0, 20);
        d.Speed = (float)opts.Number("speed", d.Speed, 0, 40);
        d.Gravity = (float)opts.Number("gravity", d.Gravity, -20, EffectLayer.MostGravity);
        d.Drag = (float)opts.Number("drag", d.Drag, 0, EffectLayer.MostDrag);
        d.Turbulence = (float)opts.Number("turbulence", d.Turbulence, 0, 4);
        d.Area = (float)opts.Number("area", d.Area, 0, 8);
        d.Spin = (float)opts.Number("spin", d.Spin, 0, 1440);
        d.Wind = (float)opts.Number("wind", d.Wind, 0, 1);
        d.Inherit = (float)opts.Number("inherit", d.Inherit, 0, 1);
        d.Reach = (float)opts.Number("reach", d.Reach, 1, 32);
        d.Brightness = (float)opts.Number("brightness", d.Brightness, 0.1, 8);
        d.Flicker = (float)opts.Number("flicker", d.Flicker, 0, 1);
        d.Strength = (float)opts.Number("strength", d.Strength, 0, 1);
        // As with the kind, the place in FromNames is cast to LayerFrom, so both must keep the
        // same order.
        if (opts.Has("from"))
        {
            string at = opts.Text("from", null);
            int whereFrom = Array.IndexOf(EffectLayer.FromNames, at);
            if (whereFrom < 0)
                throw opts.Fail($"{here}.from is where its pieces are born: \"middle\" (the effect's middle, its mouth: when not said) or \"top\" (where its flames end, as smoke rises off a fire), not \"{at}\"{Words.Suggest(at, EffectLayer.FromNames)}", "from");
            d.From = (LayerFrom)(byte)whereFrom;
        }
        // With a Folder the picture must be one it can supply (NeedPicture); without one, only the
        // form of the name is checked.
        if (opts.Has("picture"))
        {
            d.Picture = opts.Text("picture", null);
            if (Folder != null)
                NeedPicture(opts, here, "picture", d.Picture);
            else if (!Pictures.IsName(d.Picture))
                throw opts.Fail($"{here}.picture: \"{d.Picture}\" cannot be a picture's name: small letters, digits and _, starting with a letter", "picture");
        }
        // frames is read from 1 to 64 and must also pass EffectLayer.IsFrames. More than one frame
        // needs a picture of the game's own.
        if (opts.Has("frames"))
        {
            d.Frames = opts.Whole("frames", 1, 1, 64);
            if (!EffectLayer.IsFrames(d.Frames))
                throw opts.Fail($"{here}.frames is how many frames its picture holds, a square number laid out row by row: 4, 9, 16, 25, 36, 49 or 64 (the kit's flipbooks have 16, four by four), not {d.Frames}", "frames");
            if (d.Frames > 1 && !opts.Has("picture"))
                throw opts.Fail(here + ".frames says how many frames its picture holds, and it names none: give it picture = \"fire\" too (a flipbook drawn with frames(16): ./vellevan guide pictures), or leave frames out for the game's own", "frames");
        }
        return d;
    }

    /// <summary>A layer's colour: one, or a list of up to four.</summary>
    static int[] LayerColours(Fields f, string here)
    {
        // a layer says one colour, or a list in braces like the trail's: the first is the new piece's, the last the old one's
        const string colours = "colour = { \"#FFE680\", \"#FF7A1A\", \"#C02000\" } (hottest first, over each piece's life)";
        // A string is one colour, returned as a one-element array of its RGB value.
        LuaValue one = f["colour"];
        if (one.Type == LuaValueType.String)
        {
            if (!Words.Colour(one.Read<string>(), out int rgb, true))
                throw f.Fail($"{here}.colour must be written \"#RRGGBB\" or be a colour's name ({Words.List(Words.ColourNames)}), not \"{one.Read<string>()}\"", "colour");
            return new[] { rgb };
        }
        if (one.Type != LuaValueType.Table)
            throw f.Fail($"{here}.colour is one colour or a list of up to {EffectLayer.MostColours}, like {colours}; not {Fields.Show(one)}", "colour");
        var t = one.Read<LuaTable>();
        var more = new List<int>();
        // Reads t[1], t[2] and so on up to the first nil, so a gap ends the list: { "#FFFFFF",
        // nil, "#000000" } reads only one colour.
        for (int j = 1; t[j].Type != LuaValueType.Nil; j++)
        {
            if (t[j].Type != LuaValueType.String || !Words.Colour(t[j].Read<string>(), out int c, true))
                throw f.Fail($"{here}.colour: colour {j} must be written \"#RRGGBB\" or be a colour's name, not {Fields.Show(t[j])}; like {colours}", "colour");
            more.Add(c);
        }
        // An empty table fails here, as does one with more than EffectLayer.MostColours entries.
        if (more.Count == 0 || more.Count > EffectLayer.MostColours)
            throw f.Fail($"{here}.colour is one to {EffectLayer.MostColours} colours, like {colours}", "colour");
        return more.ToArray();
    }

    /// <summary>
    /// Reads a field that is one number or exactly two. size = 1 gives (1, 1) and size = { 0.4, 2 }
    /// gives (0.4, 2). Three numbers, a non-number, or a value outside min to max falls through to
    /// the single error. No order is needed, so { 2, 0.4 } is taken.
    /// </summary>
    static (float From, float To) LayerPair(Fields f, string here, string field, double min, double max, string example)
    {
        LuaValue v = f[field];
        if (v.Type == LuaValueType.Number) { double one = f.Number(field, 0, min, max); return ((float)one, (float)one); }
        if (v.Type == LuaValueType.Table)
        {
            LuaTable t = v.Read<LuaTable>();
            if (t[1].Type == LuaValueType.Number && t[2].Type == LuaValueType.Number && t[3].Type == LuaValueType.Nil)
            {
                double from = t[1].Read<double>(), to = t[2].Read<double>();
                if (from >= min && from <= max && to >= min && to <= max) return ((float)from, (float)to);
            }
        }
        throw f.Fail($"{here}.{field} is a number from {Fields.Show(min)} to {Fields.Show(max)}, or two in braces: {example}", field);
    }

    /// <summary>An item's fields: its kind's own, then what a thrown thing or a bow's arrows only are told.</summary>
    string[] ItemFieldsFor(Fields items, string name, string kind)
    {
        // An item's allowed fields are its kind's own plus the tool fields for that kind.
        string[] known = Join(ItemFields[kind], ToolFieldsFor(kind));
        // a thrown thing and a bow's arrows are the kinds that fly: the effect each carries is said plainly in them; every other kind is told it does not fly
        if (kind == "throw" || kind == "bow") return Join(known, CarriedFields);
        // For kinds that do not fly, the raw table is searched for any carried field, so the item
        // can be told plainly rather than given a generic unknown-field message.
        LuaValue one = items[name];
        if (one.Type == LuaValueType.Table)
            foreach (string field in CarriedFields)
                if (one.Read<LuaTable>()[field].Type != LuaValueType.Nil)
                {
                    // The line is found through the items section's own call and line.
                    int line = LineOf(items.Call, items.CallLine, name, field);
                    throw new ScriptFail($"items.{name}.{field} is the effect a thing carries {(field == "bursts" ? "where it lands" : "while it flies")}: only a thing thrown (kind = \"throw\") and a bow's arrows fly. " +
                        $"An item of kind \"{kind}\" never does: take {field} away", line);
                }
        return known;
    }

    /// <summary>A throw's <c>flies_with</c> and a thing's <c>bursts</c>: one of the game's own effects, by name, each checked at the end.</summary>
    static void ReadCarried(Fields i, ItemDecl item)
    {
        // Only the names are taken here. Whether those effects exist is checked by
        // CheckLayeredNames after all effects are read.
        item.FliesWith = i.Text("flies_with", null);
        item.Bursts = i.Text("bursts", null);
    }

    /// <summary>A block's dig = { chips = "shards", effect = "sparkle", sound = "chime" }: how the block is felt when it comes away.</summary>
    void ReadDig(Fields b, string name, BlockDecl made)
    {
        // A block without dig leaves made.Dig as it was.
        if (!b.Has("dig")) return;
        string here = "blocks." + name + ".dig";
        LuaValue dig = b["dig"];
        if (dig.Type != LuaValueType.Table)
            throw b.Fail(here + " says how the block is felt when it is dug, in braces: dig = { chips = \"shards\", effect = \"sparkle\", sound = \"chime\" }; not " + Fields.Show(dig), "dig");
        // The dig table gets its own Fields limited to DigFields, under the path
        // "blocks.name.dig".
        var f = new Fields(this, dig.Read<LuaTable>(), here, b.Call, b.CallLine, b.PathTo("dig"), "A block's digging", DigFields);
        var d = new DigDecl();
        if (f.Has("chips"))
        {
            string way = f.Text("chips", null);
            int which = Array.IndexOf(Digging.Ways, way);
            if (which < 0)
                throw f.Fail($"{here}.chips is how the chips fly at each hit: {Words.List(Digging.Ways)} (as what it is made of says, when not said), not \"{way}\"{Words.Suggest(way, Digging.Ways)}", "chips");
            // Shifted by one, so the first of Digging.Ways becomes 1 and no chips word produces 0.
            d.Way = (DigWay)(byte)(which + 1);
        }
        // Effect and sound are stored as names, to be checked later in CheckLayeredNames.
        d.Effect = f.Text("effect", null);
        d.Sound = f.Text("sound", null);
        made.Dig = d;
    }

    /// <summary>At the end of reading: each effect and sound the items and blocks name is one the game has.</summary>
    private void CheckLayeredNames()
    {
        // Missing gives the tail of the message. With no effects at all it shows how to define
        // one; otherwise it suggests and lists the defined ones.
        var names = Declared.Effects.ConvertAll(e => e.Name);
        string Missing(string effect) => names.Count == 0
            ? $": the game defines no effects. Define it first: effects {{ {effect} = {{ layers = {{ {{ \"glow\" }}, {{ \"flame\" }} }} }} }}"
            : $" is not an effect the game defines{Words.Suggest(effect, names)}; its effects are {Words.List(names)}";
        // Both carried fields of each item are checked the same way; a null name means the field
        // was not said.
        foreach (ItemDecl item in Declared.Items)
            foreach (var (field, made) in new[] { ("flies_with", item.FliesWith), ("bursts", item.Bursts) })
                if (made != null && !names.Contains(made))
                {
                    int line = declaredAt.TryGetValue("items", out int at) ? LineOf("items", at, item.Name, field) : 0;
                    throw new ScriptFail($"items.{item.Name}.{field} \"{made}\"{Missing(made)}", line);
                }
        foreach (BlockDecl block in Declared.Blocks)
            if (block.Dig != null)
            {
                // Both dig failures point at the block's dig field, not at effect or sound inside
                // it.
                int line = declaredAt.TryGetValue("blocks", out int at) ? LineOf("blocks", at, block.Name, "dig") : 0;
                if (block.Dig.Effect != null && !names.Contains(block.Dig.Effect))
                    throw new ScriptFail($"blocks.{block.Name}.dig.effect \"{block.Dig.Effect}\"{Missing(block.Dig.Effect)}", line);
                // A dig sound passes when SoundKnown accepts it; without a Folder any name is
                // accepted.
                if (block.Dig.Sound != null && !SoundKnown(block.Dig.Sound))
                {
                    // The names offered are the declared sounds plus, with a Folder, its sound
                    // files.
                    var heard = Declared.Sounds.ConvertAll(s => s.Name);
                    if (Folder != null) heard.AddRange(Folder.Sounds);
                    throw new ScriptFail($"blocks.{block.Name}.dig.sound \"{block.Dig.Sound}\" is not one of the level's own sounds{Words.Suggest(block.Dig.Sound, heard)}: a sound it makes (sounds {{ ... }}) or a file of its sounds folder" +
                        (heard.Count > 0 ? "; it has " + Words.List(heard) : "; it has none yet (./vellevan guide look-and-sound, sounds)"), line);
                }
            }
    }

    /// <summary>A sound the game makes, or one of its own folder's files; without a folder any name is taken.</summary>
    bool SoundKnown(string name) =>
        Declared.Sounds.Exists(s => s.Name == name) || Folder == null || Folder.Sounds.Contains(name) || Folder.OwnSound(name);

    /// <summary>Each effect, picture and sound the game's layers, items and digs name, put through the given maps.</summary>
    static void NameSiteEffects(GameDeclarations d, Func<string, string> effect, Func<string, string> picture, Func<string, string> sound)
    {
        // The maps are applied in place to every layer picture, every item's carried effects and
        // every dig. Pictures and carried effects go through even when null, so those maps receive
        // nulls; a dig's sound is mapped only when it is set.
        foreach (EffectDef e in d.Effects)
            foreach (EffectLayer layer in e.Layers) layer.Picture = picture(layer.Picture);
        foreach (ItemDecl item in d.Items)
        {
            item.FliesWith = effect(item.FliesWith);
            item.Bursts = effect(item.Bursts);
        }
        foreach (BlockDecl block in d.Blocks)
            if (block.Dig != null)
            {
                block.Dig.Effect = effect(block.Dig.Effect);
                block.Dig.Sound = block.Dig.Sound != null ? sound(block.Dig.Sound) : null;
            }
    }

    /// <summary>
    /// Copies the checked names into the built definitions. Items and blocks not found in defs are
    /// passed over.
    /// </summary>
    private void DefineLayered(Definitions defs)
    {
        foreach (ItemDecl item in Declared.Items)
        {
            ItemDef d = defs.Item(item.Name);
            if (d == null) continue;
            // Each effect name becomes its index in defs through EffectIndex; unset names leave
            // the ItemDef field as it was.
            if (item.FliesWith != null) d.FliesWith = defs.EffectIndex(item.FliesWith);
            if (item.Bursts != null) d.Bursts = defs.EffectIndex(item.Bursts);
        }
        foreach (BlockDecl block in Declared.Blocks)
            if (block.Dig != null)
            {
                BlockDef owner = null;
                // Linear search by name; the first block with a matching name takes the dig.
                foreach (BlockDef b in defs.Blocks)
                    if (b.Name == block.Name) { owner = b; break; }
                if (owner == null) continue;
                // The way is copied even when chips was not said.
                owner.Dig = block.Dig.Way;
                if (block.Dig.Effect != null) owner.DigEffect = defs.EffectIndex(block.Dig.Effect);
                // An empty string stands for no dig sound on the built block.
                owner.DigSound = block.Dig.Sound ?? "";
            }
    }

    /// <summary>What an <c>effects</c> table, an item's <c>flies_with</c> and <c>bursts</c>, or a block's <c>dig</c>, made a save reach for: a game without any has no reason to write it.</summary>
    private bool UsesLayers()
    {
        // True as soon as any one of the three is present: a layered effect, an item carrying an
        // effect, or a block with a dig.
        return Declared.Effects.Exists(e => e.Layered) || Declared.Items.Exists(i => i.FliesWith != null || i.Bursts != null) ||
            Declared.Blocks.Exists(b => b.Dig != null);
    }
}
