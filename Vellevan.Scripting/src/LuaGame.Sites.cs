/*
 * Merges a site's declarations into the level and handles the level's equipment slots: reading
 * them from script, checking them, turning them into definitions and answering script calls about
 * them. MergeSite first refuses a second site of the same name and any dotted name in a piece. It
 * then records the site's own names as written and renames each category with the site's prefix
 * before adding it to Declared. ReadSlots parses and sorts the slots and CheckSlots tests them
 * against the items and texts. DefineSlots then builds SlotDef entries and turns each item's wear
 * name into a slot index.
 */
using System;
using System.Collections.Generic;
using Lua;
using Vellevan.Api;
using Vellevan.Core;

namespace Vellevan.Scripting
{
public sealed partial class LuaGame
{
    /// <summary>Merge a site into the level: its pieces, blocks, items, pickups, menus, effects, and texts, every name prefixed with the site's.</summary>
    private void MergeSite(LuaGame s)
    {
        // d holds the site's own declarations and sd its site record; both are changed in place
        // below and then added to this level's lists.
        var d = s.Declared;
        var sd = s.site;
        // Site names must be unique because every merged name is prefixed with the site's name, so
        // two sites with one name would mix their things.
        if (Declared.Sites.Exists(x => x.Name == sd.Name))
            throw new ScriptFail("there are two sites named \"" + sd.Name + "\"");
        // A site names its own things and the level's plainly: a qualified name in a piece is refused.
        foreach (var x in sd.Pieces)
        foreach (var (tag, v) in new[] {("block", x.Block), ("on", x.On), ("kind", x.Animal), ("gives", x.Gives), ("menu", x.Menu),
                                        ("kind", x.Effect), ("structure", x.Structure), ("cut", x.Shape.Cut), ("text", x.Words), ("holds", x.Held)})
            if (v != null && v.IndexOf('.') >= 0)
                throw PieceFail(x, tag, $"{x.Kind}.{tag} \"{v}\" is not a kind of block, nor anything a site names: " +
                                        "a site names its own things and the level's plainly (\"" + v.Substring(v.IndexOf('.') + 1) + "\")");
        // The prefix for every site-owned name: for a site "cave", a block "door" becomes
        // "cave.door".
        var pre = sd.Name + ".";
        // These sets are taken before any loop below renames d's lists, so they hold the site's
        // names as written; the helpers test references against them to decide whether a name is
        // the site's own and needs the prefix.
        var blocks = Names<BlockDecl>(d.Blocks, b => b.Name);
        // Shapes belonging to a block are left out, since they are reached through a "block:" name
        // that QualShape resolves through the blocks set.
        var shapes = Names(d.Shapes.FindAll(x => !x.OfBlock), x => x.Name);
        var items = Names(d.Items, i => i.Name);
        var pickups = Names(d.Pickups, p => p.Name);
        var menus = Names(d.Menus, m => m.Name);
        var effects = Names(d.Effects, e => e.Name);
        var sounds = Names(d.Sounds, x => x.Name);
        var bodies = Names(d.Bodies, b => b.Name);
        var beasts = Names(d.Animals, a => a.Name);
        Names(d.Recipes, r => r.Name);
        var words = new HashSet<string>(d.Texts.Keys, StringComparer.Ordinal);
        // The title is prefixed only if it is a key of the site's own texts; otherwise it refers
        // to a level text and stays as it is.
        sd.Title = Made(words, sd.Title);
        // Every shape is renamed, block-owned ones too: "block:door" becomes "block:cave.door"
        // when door is a site block.
        foreach (var x in d.Shapes)
        {
            x.Name = QualShape(x.Name);
            Declared.Shapes.Add(x);
        }
        // NameSiteEffects gets the prefixing function and the picture and sound qualifiers, so it
        // names things the same way as the loops here.
        NameSiteEffects(d, x => pre + x, Visual, Heard);
        foreach (var x in d.Blocks)
        {
            x.Name = pre + x.Name;
            x.Look = Visual(x.Look);
            x.Top = Visual(x.Top);
            x.Side = Visual(x.Side);
            x.Bottom = Visual(x.Bottom);
            // An empty effect name is kept as it is rather than looked up in the site's effects.
            x.Effect = x.Effect.Length > 0 ? Made(effects, x.Effect) : x.Effect;
            x.OwnShape = QualShape(x.OwnShape);
            foreach (var st in x.States) st.Shape = QualShape(st.Shape);
            // Used and Stepped share one shape, so a single loop qualifies the sound and effect of
            // each one that is present.
            foreach (var r in new[] { x.Used, x.Stepped })
                if (r != null)
                {
                    r.Sound = r.Sound.Length > 0 ? Heard(r.Sound) : r.Sound;
                    r.Effect = r.Effect.Length > 0 ? Made(effects, r.Effect) : r.Effect;
                }
            // A drop may name an item or a block, so Qual checks both sets.
            if (x.Drops != null) foreach (var drop in x.Drops) drop.Item = Qual(drop.Item);
            Declared.Blocks.Add(x);
        }
        foreach (var x in d.Items)
        {
            x.Name = pre + x.Name;
            x.Block = QualBlock(x.Block);
            // Ammo and LowerTo can only be items, so only the items set is consulted.
            x.Ammo = Made(items, x.Ammo);
            x.LowerTo = Made(items, x.LowerTo);
            x.Trail = QualBlock(x.Trail);
            x.Look = Visual(x.Look);
            for (var i = 0; i < x.Breaks.Length; i++) x.Breaks[i] = QualBlock(x.Breaks[i]);
            // Grip frames name moves; Frame checks d.Moves, whose names are still unprefixed here
            // because the moves loop further down renames them only later.
            var grip = x.Grip?.Own;
            if (grip != null)
            {
                grip.Rest = Frame(grip.Rest);
                grip.Windup = Frame(grip.Windup);
                grip.Release = Frame(grip.Release);
                grip.Guard = Frame(grip.Guard);
                for (var i = 0; i < grip.Attacks.Length; i++) grip.Attacks[i] = Frame(grip.Attacks[i]);
            }
            Declared.Items.Add(x);
        }
        // Kits come with the line they were declared on, and that line is recorded under the kit's
        // new name for later messages.
        foreach (var (kit, l) in s.kits)
        {
            kit.Name = pre + kit.Name;
            for (var i = 0; i < kit.Items.Length; i++)
                kit.Items[i] = Qual(kit.Items[i]);
            this.kits.Add((kit, l));
            declaredAt["kit " + kit.Name] = l;
        }
        foreach (var x in d.Pickups)
        {
            x.Name = pre + x.Name;
            x.Look = Visual(x.Look);
            x.Gives = Qual(x.Gives);
            Declared.Pickups.Add(x);
        }
        foreach (var x in d.Menus)
        {
            // The unprefixed name is kept to find the menu's line in the site's own declaredAt.
            var w = x.Name;
            x.Name = pre + x.Name;
            x.Title = Made(words, x.Title);
            foreach (var e in x.Entries)
            {
                e.Item = Qual(e.Item);
                e.Text = Made(words, e.Text);
                e.Look = Visual(e.Look);
            }
            Declared.Menus.Add(x);
            if (s.declaredAt.TryGetValue("menu " + w, out var l)) declaredAt["menu " + x.Name] = l;
        }
        foreach (var x in d.Effects)
        {
            x.Name = pre + x.Name;
            x.Picture = Visual(x.Picture);
            Declared.Effects.Add(x);
        }
        foreach (var x in d.Sounds)
        {
            x.Name = pre + x.Name;
            Declared.Sounds.Add(x);
        }
        foreach (var x in d.SoundPlaces)
        {
            // "off" is a literal that turns the sound off and is never treated as a sound name.
            x.Background = x.Background == "off" ? x.Background : Heard(x.Background);
            x.Music = x.Music == "off" ? x.Music : Heard(x.Music);
            // Each sound place records the site it came from; its block list, if the site has one,
            // is copied with site blocks qualified.
            x.Site = sd.Name;
            if (s.placeBlocks.TryGetValue(x, out var at)) placeBlocks[x] = at.ConvertAll(QualBlock);
            Declared.SoundPlaces.Add(x);
        }
        // The count covers the places of every site merged so far as well as the level's own, so a
        // later site can be the one that crosses 256.
        if (Declared.SoundPlaces.Count > 256)
            throw new ScriptFail($"sound: the level has more than 256 places of sound " +
                                 $"with its sites' ({sd.Name}'s among them); a level has at most 256");
        foreach (var x in d.Bodies)
        {
            x.Name = pre + x.Name;
            // The figure takes the body's qualified name so that the two stay paired.
            if (x.Figure != null) x.Figure.Name = x.Name;
            Declared.Bodies.Add(x);
        }
        foreach (var x in d.Animals)
        {
            x.Name = pre + x.Name;
            // A body the site defines is the site's; any other is left as it is.
            if (bodies.Contains(x.Body)) { x.Body = pre + x.Body; if (x.Figure != null) x.Figure.Name = x.Body; }
            x.Look = Sprite(x.Look);
            // A drop may name a pickup, an item or a block of the site; any other name is kept.
            x.Drops = x.Drops != null && (pickups.Contains(x.Drops) || items.Contains(x.Drops) || blocks.Contains(x.Drops)) ? pre + x.Drops : x.Drops;
            x.Voice = Heard(x.Voice);
            if (x.ItemDrops != null) foreach (var drop in x.ItemDrops) drop.Item = Qual(drop.Item);
            if (x.Shoots != null) x.Shoots.Item = Qual(x.Shoots.Item);
            x.HoldsRight = Qual(x.HoldsRight);
            x.HoldsLeft = Qual(x.HoldsLeft);
            if (x.Eats != null) foreach (var e in x.Eats) e.Item = Qual(e.Item);
            if (x.Meters != null) foreach (var m in x.Meters)
                if (m.Shown.Length > 0) m.Shown = Made(words, m.Shown);
            // A remembered word is resolved by what it names. An item or block goes through Qual
            // and a site animal gets the prefix. Anything else is treated as a text key, prefixed
            // only if the site defines it. For example, "wolf" as a site animal becomes
            // "cave.wolf".
            if (x.Remembers != null) foreach (var r in x.Remembers)
                if (r.Start.Kind == MemoryKind.Word)
                {
                    var start = r.Start.Word;
                    r.Start = MemoryValue.Named(items.Contains(start) || blocks.Contains(start) ? Qual(start)
                        : beasts.Contains(start) ? pre + start : Made(words, start));
                }
            Declared.Animals.Add(x);
        }
        foreach (var x in d.Recipes)
        {
            x.Name = pre + x.Name;
            x.Gives = Qual(x.Gives);
            x.Look = Visual(x.Look);
            x.Title = Made(words, x.Title);
            x.At = QualBlock(x.At);
            // Each need is a block and count pair; the pair is rebuilt with the name qualified and
            // the count kept.
            for (var i = 0; i < x.Needs.Count; i++) x.Needs[i] = (Qual(x.Needs[i].Block), x.Needs[i].Count);
            for (var i = 0; i < x.Keeps.Count; i++) x.Keeps[i] = Qual(x.Keeps[i]);
            Declared.Recipes.Add(x);
        }
        foreach (var x in d.Moves)
        {
            x.Name = pre + x.Name;
            Declared.Moves.Add(x);
        }
        // Text keys are prefixed to match the Made(words, …) references made above.
        foreach (var x in d.Texts) Declared.Texts[pre + x.Key] = x.Value;
        // Pieces are resolved last, and each field only for the piece kinds that use it; "air" is
        // never prefixed.
        foreach (var x in sd.Pieces)
        {
            x.Block = x.Block == "air" ? x.Block : QualBlock(x.Block);
            x.On = QualBlock(x.On);
            if (x.Kinds != null) for (var i = 0; i < x.Kinds.Length; i++) x.Kinds[i] = QualBlock(x.Kinds[i]);
            if (x.Kind == "animal") x.Animal = Made(beasts, x.Animal);
            if (x.Kind == "generator") x.Gives = Made(pickups, x.Gives);
            if (x.Kind == "keeper")
            {
                x.Menu = Made(menus, x.Menu);
                x.Look = Sprite(x.Look);
                x.Held = Qual(x.Held);
            }
            if (x.Kind == "effect") x.Effect = Made(effects, x.Effect);
            if (x.Kind == "label") x.Words = Made(words, x.Words);
            if (x.Shape.Cut != null) x.Shape.Cut = Made(shapes, x.Shape.Cut);
        }
        // Declared names are keyed by kind and name, so the copy keeps the kind and prefixes the
        // name.
        foreach (var n in s.declaredNames)
            declaredNames[(n.Key.Kind, pre + n.Key.Name)] = n.Value;
        Declared.Sites.Add(sd);
        // Sorting by ordinal name makes the site order independent of the order in which sites
        // were merged.
        Declared.Sites.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));

        // The site's own names, as written; each helper below prefixes a name only when it is the site's own.
        static HashSet<string> Names<T>(List<T> list, Func<T, string> name) => Set(list, name);
        // Prefixes a name only when the given set holds it; null and names from elsewhere pass
        // through unchanged.
        string Made(HashSet<string> own, string name) => name != null && own.Contains(name) ? pre + name : name;
        string Qual(string name) => name != null && (items.Contains(name) || blocks.Contains(name)) ? pre + name : name;
        string QualBlock(string name) => Made(blocks, name);
        // A "block:" shape reference is qualified through the blocks set, taking the part after
        // the six-character "block:"; any other name goes through the shapes set.
        string QualShape(string name) => name != null && name.StartsWith("block:", StringComparison.Ordinal) && blocks.Contains(name.Substring(6))
            ? "block:" + pre + name.Substring(6) : Made(shapes, name);
        // Without a site folder no picture counts as the site's own, so the name is left for the
        // level to resolve.
        string Visual(string name) => name != null && s.Folder != null && s.Folder.Own(name) ? pre + name : name;
        // For sprites, ownership is tested on the picture that Skin.PictureOf derives from the
        // name, while the name itself is what gets prefixed.
        string Sprite(string name) => name != null && s.Folder != null && s.Folder.Own(Skin.PictureOf(name)) ? pre + name : name;
        // A sound is the site's own if the site declares it or its folder holds a sound of that
        // name.
        string Heard(string name) => name != null && (sounds.Contains(name) || s.Folder != null && s.Folder.OwnSound(name)) ? pre + name : name;
        string Frame(string name) => name != null && d.Moves.Exists(m => m.Name == name) ? pre + name : name;
    }

    /// <summary>A copied thing's own name, qualified by the copy's name.</summary>
    private static string CopyName(string copyName, string own) => copyName + "." + own;

    /// <summary>
    /// Each key of the slots table becomes a SlotDecl added to Declared.Slots; after all are read
    /// the list is checked for emptiness, sorted into draw order and capped by its total box count.
    /// </summary>
    private void ReadSlots(LuaTable t, int line)
    {
        var f = Top(t, "slots", line, "");
        foreach (var n in Keys(f, "slots"))
        {
            var what = "slots." + n;
            var v = f[n];
            if (v.Type != LuaValueType.Table) throw f.Fail($"{what} is a slot in braces, like {SlotExample}; not {Fields.Show(v)}", n);
            var x = new Fields(this, v.Read<LuaTable>(), what, f.Call, f.CallLine, f.PathTo(n), "A slot", SlotFields);
            var d = new SlotDecl { Name = n, Line = f.Line(n) };
            d.Title = x.Text("name");
            // Count is read through Whole with the arguments 1, 1 and 32.
            d.Count = x.Whole("count", 1, 1, 32);
            d.Body = x.Text("body");
            // A body place must be one of Equipment.Places; the message lists them and suggests
            // the nearest match.
            if (d.Body != null && Array.IndexOf(Equipment.Places, d.Body) < 0)
                throw x.Fail($"{what}.body is where on the body what is worn there is drawn: {Words.List(Equipment.Places)}{Words.Suggest(d.Body, Equipment.Places)}; " +
                             $"no body has \"{d.Body}\" (leave it out to draw it nowhere)", "body");
            // takes may be a single string or a braced list of strings; any other value, or a
            // non-string in the list, is refused.
            if (x.Has("takes"))
            {
                var takes = x["takes"];
                if (takes.Type == LuaValueType.String) d.Takes.Add(takes.Read<string>()!);
                else if (takes.Type == LuaValueType.Table)
                    foreach (var one in new Fields(this, takes.Read<LuaTable>(), what + ".takes", f.Call, f.CallLine, x.PathTo("takes"), "", Array.Empty<string>(), true).List)
                    {
                        if (one.Type != LuaValueType.String)
                            throw x.Fail(what + ".takes lists kinds of items and items by name, like takes = { \"armour\", \"jetpack\" }", "takes");
                        d.Takes.Add(one.Read<string>()!);
                    }
                else throw x.Fail(what + ".takes lists kinds of items and items by name, like takes = { \"armour\", \"jetpack\" }; not " + Fields.Show(takes), "takes");
            }
            Declared.Slots.Add(d);
        }
        if (Declared.Slots.Count == 0)
            throw f.Fail("slots { ... } names at least one slot, like slots { ring = { count = 2, takes = { \"charm\" } } }");
        // The draw order: place order, name breaking the ties.
        Declared.Slots.Sort((a, b) =>
        {
            // A slot with no body sorts after every placed slot, because its index is
            // Places.Length, one past the last place.
            var pa = a.Body != null ? Array.IndexOf(Equipment.Places, a.Body) : Equipment.Places.Length;
            var pb = b.Body != null ? Array.IndexOf(Equipment.Places, b.Body) : Equipment.Places.Length;
            // Slots on the same place are ordered by name, ordinally, so "amulet" comes before
            // "ring".
            return pa == pb ? string.CompareOrdinal(a.Name, b.Name) : pa.CompareTo(pb);
        });
        // The cap counts boxes, not slots: ring with count 2 and belt with count 31 make 33 and
        // are refused.
        var boxes = 0;
        foreach (var d in Declared.Slots) boxes += d.Count;
        if (boxes > 32)
            throw f.Fail($"slots {{ ... }} have {boxes} boxes in all; at most 32");
    }

    /// <summary>
    /// Only wearable item kinds accept the wear fields; other kinds get an empty list of allowed
    /// fields.
    /// </summary>
    private static string[] WearFieldsFor(string kind) =>
        Array.IndexOf(WearableKinds, kind) < 0 ? Array.Empty<string>() : WearFields;

    private void ReadWearItem(Fields x, string name, ItemDecl item)
    {
        item.Wear = x.Text("wear");
        item.Skin = x.Text("skin");
        // The skin picture is checked only when the level has a folder to look in.
        if (item.Skin != null && Folder != null) NeedPicture(x, "items." + name, "skin", item.Skin);
    }

    /// <summary>The level's slot names: its own, or the default slots' where it names none.</summary>
    private List<string> SlotNames()
    {
        // When the level declares no slots, the default slots' names are used, so wear names are
        // checked against those.
        var names = new List<string>();
        if (Declared.Slots.Count > 0)
        {
            foreach (var x in Declared.Slots) names.Add(x.Name);
        }
        else
        {
            foreach (var x in Equipment.Defaults) names.Add(x.Name);
        }
        return names;
    }

    private void CheckSlots()
    {
        // A missing declaration line falls back to 0 for LineOf.
        var slotsAt = declaredAt.TryGetValue("slots", out var l) ? l : 0;
        var itemsAt = declaredAt.TryGetValue("items", out var l2) ? l2 : 0;
        var names = SlotNames();
        foreach (var x in Declared.Slots)
        {
            var what = "slots." + x.Name;
            foreach (var take in x.Takes)
            {
                // A take must be a wearable kind or the name of a declared item; the error lists
                // both, with a suggestion.
                if (Array.IndexOf(WearableKinds, take) < 0 && !Declared.Items.Exists(i => i.Name == take))
                {
                    var kinds = new List<string>(WearableKinds);
                    kinds.AddRange(Declared.Items.ConvertAll(i => i.Name));
                    throw new ScriptFail($"{what}.takes names \"{take}\", which is neither a kind of item that is worn " +
                                         $"({Words.List(WearableKinds)}) nor an item of the level{Words.Suggest(take, kinds)}", LineOf("slots", slotsAt, x.Name, "takes"));
                }
            }
            // A slot with no takes is usable only if some item wears it by name.
            if (x.Takes.Count == 0 && !Declared.Items.Exists(i => i.Wear == x.Name))
                throw new ScriptFail($"{what} takes nothing: give it takes = {{ \"armour\" }} (kinds of items or items by name), or give an item wear = \"{x.Name}\"",
                    LineOf("slots", slotsAt, x.Name));
            // A slot title is a text key and must exist in the level's texts.
            if (x.Title != null && !Declared.Texts.ContainsKey(x.Title))
                throw new ScriptFail($"{what}.name is \"{x.Title}\", which is not a key of texts: texts {{ {x.Title} = \"...\" }}",
                    LineOf("slots", slotsAt, x.Name, "name"));
        }
        // An item's wear must name a slot that exists.
        foreach (var i in Declared.Items)
            if (i.Wear != null && !names.Contains(i.Wear))
                throw new ScriptFail($"items.{i.Name}.wear names \"{i.Wear}\", which is not a slot{Words.Suggest(i.Wear, names)}" +
                                     $"; the slots are {Words.List(names)}" + (Declared.Slots.Count == 0 ? " (a level that names no slots has these four: slots { ... } names others)" : ""),
                    LineOf("items", itemsAt, i.Name, "wear"));
    }

    /// <summary>
    /// Each slot's takes are split into item kinds and the ids of named items; a name that is
    /// neither is not added to either.
    /// </summary>
    private void DefineSlots(Definitions defs)
    {
        foreach (var x in Declared.Slots)
        {
            var kinds = new List<ItemKind>();
            var its = new List<byte>();
            foreach (var n in x.Takes)
            {
                if (Array.IndexOf(WearableKinds, n) >= 0) kinds.Add(KindOf(n));
                else if (defs.Item(n) != null) its.Add(defs.Item(n).Id);
            }
            // A missing title and a missing body are each stored as -1.
            defs.Slots.Add(new SlotDef { Name = x.Name, Title = x.Title != null ? defs.TextIndex(x.Title) : -1, Kinds = kinds.ToArray(), Items = its.ToArray(), Count = x.Count,
                Body = x.Body != null ? Array.IndexOf(Equipment.Places, x.Body) : -1 });
        }
        Equipment.Number(defs.Slots);
        defs.ArmourBoxKnown = false;
        // The items: the wear names become slot indices, now that the slots' numbering is settled.
        var names = SlotNames();
        // Items with no definition are skipped; for the rest, the wear becomes an index into
        // SlotNames.
        foreach (var x in Declared.Items)
        {
            var it = defs.Item(x.Name);
            if (it == null) continue;
            if (x.Wear != null) it.Wear = names.IndexOf(x.Wear);
            if (x.Skin != null) it.Skin = x.Skin;
        }
    }

    /// <summary>
    /// Any string not listed, "food" among them, maps to ItemKind.Food.
    /// </summary>
    private static ItemKind KindOf(string kind) => kind switch
    {
        "block" => ItemKind.Block, "sword" => ItemKind.Sword, "bow" => ItemKind.Bow, "ammo" => ItemKind.Ammo,
        "tool" => ItemKind.Tool, "armour" => ItemKind.Armour, "throw" => ItemKind.Throw, "use" => ItemKind.Use,
        "material" => ItemKind.Material, "shield" => ItemKind.Shield, "charm" => ItemKind.Charm, _ => ItemKind.Food,
    };

    /// <summary>Whether this level equips: named a slot, gave an item a wear or skin, or handles wear or unwear.</summary>
    private bool UsesSlots() => Declared.Slots.Count > 0 || Declared.Items.Exists(i => i.Wear != null || i.Skin != null) ||
        handlers.ContainsKey("wear") || handlers.ContainsKey("unwear");

    /// <summary>
    /// Slot calls only work when the running match implements IEquipMatch; otherwise the call fails
    /// with the caller's name.
    /// </summary>
    private IEquipMatch Equip(string what) =>
        match as IEquipMatch ?? throw new ScriptFail(what + ": this match keeps no slots");

    private SlotDef SlotNamed(string name, string what)
    {
        var d = Equipment.Named(match.Defs, name);
        if (d != null) return d;
        // On a miss, the error lists every slot of the match and suggests the nearest name.
        var names = new List<string>(); foreach (var x in Equipment.SlotsOf(match.Defs)) names.Add(x.Name);
        throw new ScriptFail($"{what}: the level has no slot \"{name}\"{Words.Suggest(name, names)}; its slots are {Words.List(names)}");
    }

    /// <summary>
    /// A box's place along its slot, 1 to the slot's count; 0 when no place is given.
    /// </summary>
    private static int BoxNumber(LuaFunctionExecutionContext ctx, int i, SlotDef slot, string what)
    {
        // An absent or nil argument means no place was given and yields 0.
        if (!ctx.HasArgument(i) || ctx.GetArgument(i).Type == LuaValueType.Nil) return 0;
        var n = Number(ctx, i, $"{what}: the box of {slot.Name} by its place, 1 to {slot.Count}");
        // The place must be whole and within 1 to count: with count 3, 2.5 and 0 are refused and 3
        // gives 3.
        if (n != Math.Floor(n) || n < 1 || n > slot.Count)
            throw new ScriptFail($"{what}: {slot.Name} has {slot.Count} box{(slot.Count == 1 ? "" : "es")}: the place is 1" +
                                 (slot.Count > 1 ? $" to {slot.Count}" : "") + $", not {Fields.Show(n)}");
        return (int)n;
    }

    /// <summary>The slot's takes in the definition's own words: kinds, then item names, then the items worn there.</summary>
    private string Takes(SlotDef slot)
    {
        var list = new List<string>();
        foreach (var k in slot.Kinds) list.Add(k.ToString().ToLowerInvariant());
        foreach (var id in slot.Items) list.Add(ShownName(match.Defs.Item(id).Name));
        // Items that wear this slot are found by comparing the slot at their wear index with this
        // slot; indices out of range are skipped.
        foreach (var it in match.Defs.Items)
            if (it.Wear >= 0 && it.Wear < Equipment.SlotsOf(match.Defs).Count && Equipment.SlotsOf(match.Defs)[it.Wear] == slot) list.Add(ShownName(it.Name));
        // A slot that takes nothing is described as "nothing".
        return list.Count > 0 ? Words.List(list) : "nothing";
    }
}
}
