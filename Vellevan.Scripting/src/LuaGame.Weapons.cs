/*
 * Covers a level's weapons and its words standing in the world. SupplyKitGrip runs a kit's grip
 * script and moves what it declared out of Declared into kitMoves and kitGrips, renaming any kit
 * move that clashes with one of the level's. CheckGrip and GripMoveNames check and gather the
 * moves that grips name, and DefineWeapons turns item, punch and fist declarations into ItemDef
 * timings and GripDefs through Timing and MakeGrip. WeaponMethods adds the Lua player methods
 * attack_speed and fist, and OwnFist builds a per-player fist over the level's. Labels are
 * declared by LabelPiece, checked by CheckLabel, placed by LayLabels and LaySiteLabel, and reached
 * from Lua through LabelNamed, whose values carry the labelMeta table that LabelLanguage fills;
 * BarFrom and WordsFrom read bar and text arguments for calls.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Vellevan.Api;
using Vellevan.Core;
using Lua;

namespace Vellevan.Scripting;

public sealed partial class LuaGame : Mod, ISiteMaker, ISiteRules
{
    /// <summary>
    /// Runs a kit's grip file and keeps the moves and grips it declares apart
    /// from the level's: a kit's move whose name the level's own moves already
    /// hold takes the kit's name, and the level's declared names are set back
    /// as they were, whatever the outcome.
    /// </summary>
    private ScriptError SupplyKitGrip(string name)
    {
        // The kit's text and the file it is reported under both come from KitGrips by the kit's
        // name.
        string text = KitGrips.Text(name);
        string path = KitGrips.File(name);
        // The file is registered, and its source map and path are recorded, before compiling. They
        // are therefore in place even when Compile fails and the method returns at once with
        // nothing run.
        int source = script.AddFile(path);
        maps.Add(new SourceMap(text, "@" + script.FileName(source)));
        paths.Add(path);
        // A compile error returns before any declared name is touched, so declaredNames is left
        // exactly as the level had it.
        ScriptError error = script.Compile(text, out LuaValue run, source);
        if (error != null)
        {
            return error;
        }

        // These counts mark where the level's declarations end; every move or grip past these
        // indexes after the run was declared by the kit. The two flags note whether the level had
        // recorded where it declared moves and grips, so entries that only the kit's run adds can
        // be taken out again at the end.
        int moves = Declared.Moves.Count, grips = Declared.Grips.Count;
        bool hadMoves = declaredAt.ContainsKey("moves"), hadGrips = declaredAt.ContainsKey("grips");
        // The level's move and grip names are collected with their values and then removed, so the
        // kit's run starts with none of them in declaredNames and its own names never meet the
        // level's there.
        List<KeyValuePair<(string, string), int>> kept = new();
        foreach (KeyValuePair<(string, string), int> ours in declaredNames)
        {
            if (MovesOrGrips(ours.Key))
            {
                kept.Add(ours);
            }
        }
        foreach (KeyValuePair<(string, string), int> ours in kept)
        {
            declaredNames.Remove(ours.Key);
        }
        // During the run the script's current file is the kit's and runningPiece is its path. Both
        // are put back before the result is looked at, so a failing run leaves them as they were.
        int at = script.Current;
        script.Current = source;
        runningPiece = path;
        error = script.Run(run);
        runningPiece = null;
        script.Current = at;
        // Move and grip names the kit's run left in declaredNames are dropped, and the level's
        // saved entries are put back with their old values. This happens before the error check,
        // so the level's names are restored on failure too.
        List<(string, string)> shadowed = new();
        foreach ((string, string) key in declaredNames.Keys)
        {
            if (MovesOrGrips(key))
            {
                shadowed.Add(key);
            }
        }
        foreach ((string, string) key in shadowed)
        {
            declaredNames.Remove(key);
        }
        foreach (KeyValuePair<(string, string), int> ours in kept)
        {
            declaredNames[ours.Key] = ours.Value;
        }
        if (error != null)
        {
            return error;
        }

        // The kit's new declarations are sliced off the ends of the lists and removed from them.
        // Afterwards Declared.Moves holds only the level's moves, which is what the clash test
        // below compares against.
        List<MoveDecl> made = Declared.Moves.GetRange(moves, Declared.Moves.Count - moves);
        List<GripDecl> madeGrips = Declared.Grips.GetRange(grips, Declared.Grips.Count - grips);
        Declared.Moves.RemoveRange(moves, Declared.Moves.Count - moves);
        Declared.Grips.RemoveRange(grips, Declared.Grips.Count - grips);
        foreach (MoveDecl move in made)
        {
            // A kit move whose name the level already uses is renamed. For example, if the level
            // and the kit both declare "swing" and a kit grip attacks with { "swing" }, the kit's
            // move becomes "swing (the kit's)" and so does that grip's attack. Only the kit's own
            // grips are rewritten, so the level's grips keep pointing at the level's "swing".
            if (Declared.Moves.Exists(d => d.Name == move.Name))
            {
                string kits = move.Name;
                string theirs = KitMoveName(move.Name);
                move.Name = theirs;
                foreach (GripDecl g in madeGrips)
                {
                    if (g.Rest == kits)
                    {
                        g.Rest = theirs;
                    }
                    if (g.Windup == kits)
                    {
                        g.Windup = theirs;
                    }
                    if (g.Release == kits)
                    {
                        g.Release = theirs;
                    }
                    if (g.Guard == kits)
                    {
                        g.Guard = theirs;
                    }
                    // The attacks array is rewritten in place, and every slot that names the old
                    // name is changed.
                    for (int i = 0; i < g.Attacks.Length; i++)
                    {
                        if (g.Attacks[i] == kits)
                        {
                            g.Attacks[i] = theirs;
                        }
                    }
                }
            }
        }
        // kitMoves and kitGrips gather the declarations of every kit supplied, in the order the
        // kits are run.
        kitMoves.AddRange(made);
        kitGrips.AddRange(madeGrips);
        // declaredAt keeps a moves or grips entry only if the level itself had one before the kit
        // ran.
        if (!hadMoves)
        {
            declaredAt.Remove("moves");
        }
        if (!hadGrips)
        {
            declaredAt.Remove("grips");
        }
        return null;
    }

    /// <summary>
    /// The name a kit's move has when the level's own moves already claim its
    /// own.
    /// </summary>
    public static string KitMoveName(string name) => name + " (the kit's)";

    /// <summary>
    /// Checks each move a grip names: it is a movement the level declares,
    /// written for the person's body; an attack or release plays once; a
    /// windup neither loops nor strides; and its cues only play.
    /// </summary>
    private void CheckGrip(GripDecl g, string where)
    {
        // Each slot is checked against the same rules: ends marks slots that must play once
        // (attacks and release), and drawn marks the windup. A null name means the slot is not
        // given, and it passes.
        void Need(string move, string field, bool ends, bool drawn)
        {
            if (move == null)
            {
                return;
            }

            // The name is resolved through GripMove. When it finds nothing, the error lists the
            // level's move names and gives a worked moves block for the missing one.
            MoveDecl m = GripMove(move);
            if (m == null)
            {
                string[] named = Declared.Moves.ConvertAll(x => x.Name).ToArray();
                throw new ScriptFail($"{where}.{field}: \"{move}\" is not a movement of the level's{Words.Suggest(move, named)}: write it in moves {{ ... }}, like " +
                    $"moves {{ {move} = {{ length = 0.4, {{ role = \"arm\", side = \"right\", at = {{ 0, 0.1, 0.4 }}, turn = {{ x = {{ -90, -150, 0 }} }} }} }} }}" +
                    (named.Length > 0 ? "; the level writes " + Words.List(named) : ""), g.Line);
            }

            // A move with no body, or one written for the body named "person", passes. Any other
            // body is rejected.
            if (m.Body != null && m.BodyName != "person")
            {
                // A weapon is held by a player, whose body is the person.
                throw new ScriptFail($"{where}.{field}: {move} is written for the body {m.Body}, and a weapon is held by a player, whose body is the person: " +
                    "write it by role (role = \"arm\", side = \"right\"), for the whole body (part = \"all\") and what is held (part = \"held\"), " +
                    "which fit any body, or for body = \"person\"", g.Line);
            }

            // When Def.Ends is false the message says "loops" if Loop is set and otherwise blames
            // the stride.
            if (ends && !m.Def.Ends)
            {
                throw new ScriptFail($"{where}.{field}: {move} {(m.Loop ? "loops" : "is played by the ground covered (stride)")}, and an attack plays once, from its blow: " +
                    $"take {(m.Loop ? "loop" : "stride")} away from moves.{move}", g.Line);
            }

            // A windup must neither loop nor have a nonzero Stride. This check is separate from
            // the ends rule, so a windup is not also required to end.
            if (drawn && (m.Loop || m.Stride != 0))
            {
                throw new ScriptFail($"{where}.{field}: {move} {(m.Loop ? "loops" : "is played by the ground covered (stride)")}, and a windup is played by how far " +
                    $"the weapon is drawn: take {(m.Loop ? "loop" : "stride")} away from moves.{move}", g.Line);
            }

            // A weapon's movement is played by every game on whoever holds
            // it, so its cues may only play.
            foreach (MoveCue cue in m.Def.Cues)
            {
                // Any cue that is not a sound fails. The message tells an effect cue apart from a
                // cue that names something for the rules, using cue.Name.
                if (cue.Kind != CueKind.Sound)
                {
                    throw new ScriptFail($"{where}.{field}: {move} has {(cue.Kind == CueKind.Effect ? "a cue with an effect" : "a cue that tells the rules \"" + cue.Name + "\"")}, and a weapon's movement is played by " +
                        $"every game on whoever holds it: {(cue.Kind == CueKind.Effect ? "it may sound (sound = \"whoosh\"), and fires no effect" : "the rules hear a blow in on.hit(p, by, item, amount)")}. Take that cue out", g.Line);
                }
            }
        }

        // Slots are checked in this order (rest, each attack, windup, release, guard), so the
        // first failing slot is the one reported, at the grip's line.
        Need(g.Rest, "rest", ends: false, drawn: false);
        for (int i = 0; i < g.Attacks.Length; i++)
        {
            Need(g.Attacks[i], "attacks", ends: true, drawn: false);
        }
        Need(g.Windup, "windup", ends: false, drawn: true);
        Need(g.Release, "release", ends: true, drawn: false);
        Need(g.Guard, "guard", ends: false, drawn: false);
    }

    /// <summary>
    /// Returns every move name that any declared item's grip or the fist's grip refers to. The
    /// SortedSet with ordinal comparison removes duplicates and yields the names in ordinal order.
    /// </summary>
    private IEnumerable<string> GripMoveNames()
    {
        SortedSet<string> names = new(StringComparer.Ordinal);
        void Of(GripDecl g)
        {
            if (g == null)
            {
                return;
            }
            // Empty single slots are skipped, while attack names are added as they stand.
            foreach (string n in new[] { g.Rest, g.Windup, g.Release, g.Guard })
            {
                if (n != null)
                {
                    names.Add(n);
                }
            }
            foreach (string n in g.Attacks)
            {
                names.Add(n);
            }
        }
        foreach (ItemDecl item in Declared.Items)
        {
            // Items whose grip resolves to nothing give a null, and Of ignores it.
            Of(GripOf(item));
        }
        // The fist's grip is included whether it comes from a declared fist or only from a
        // declared punch.
        Of(FistGrip());
        return names;
    }

    private GripDecl GripOf(ItemDecl item)
    {
        // An item's own inline grip wins. Otherwise a grip named on the item is used, and an item
        // with no grip at all falls back to the one KindGrip gives for its kind. A null name
        // yields no grip.
        if (item.Grip?.Own != null)
        {
            return item.Grip.Own;
        }
        string name = item.Grip != null ? item.Grip.Named : KindGrip(item.Kind);
        return name == null ? null : GripNamed(name);
    }

    private GripDecl FistGrip()
    {
        ItemDecl fist = Declared.Rules.Fist;
        // A declared fist with a grip uses its own grip or the grip it names. Without one, a level
        // that declares a punch gets the grip named "fist", and a level without a punch gets null.
        if (fist?.Grip != null)
        {
            return fist.Grip.Own ?? GripNamed(fist.Grip.Named);
        }
        return Declared.Rules.Punch == null ? null : GripNamed("fist");
    }

    /// <summary>
    /// Gives each declared item the definitions hold its timing and grip, a
    /// bow its cooldown between shots, and, where the level declares a punch,
    /// the fist.
    /// </summary>
    private void DefineWeapons(Definitions defs)
    {
        // Items that defs.Item does not know are skipped, and they get no timing or grip.
        foreach (ItemDecl item in Declared.Items)
        {
            ItemDef def = defs.Item(item.Name);
            if (def == null)
            {
                continue;
            }

            Timing(def, item, defs);
            if (item.Kind == "bow")
            {
                // Only bows get a shot cooldown, converted from seconds to rounded milliseconds;
                // 0.75 becomes 750.
                def.ShotCooldownMs = (int)System.Math.Round(item.ShotCooldown * 1000);
            }
            // MakeGrip may give null, which leaves the item with no grip.
            def.Grip = MakeGrip(GripOf(item), defs);
        }

        // With no punch declared, defs.Fist is not set here at all, even if a fist item exists.
        PunchDecl punch = Declared.Rules.Punch;
        if (punch == null)
        {
            return;
        }
        ItemDecl fist = Declared.Rules.Fist;
        // Damage and knockback always come from the punch. Without a declared fist, the reach is
        // WorldRules.PunchReach, the cooldown is 250 ms and the draw is 1000 ms. With a fist, the
        // draw uses its own seconds only when it draws.
        var punchDef = new ItemDef
        {
            Name = "fist",
            Kind = ItemKind.Sword,
            Damage = punch.Damage,
            Knockback = punch.Knockback,
            Reach = fist != null ? Fix.From(fist.Reach) : WorldRules.PunchReach,
            CooldownMs = fist != null ? (int)System.Math.Round(fist.Cooldown * 1000) : 250,
            DrawMs = fist != null && fist.Draws ? (int)System.Math.Round(fist.Draw * 1000) : 1000,
        };
        if (fist != null)
        {
            // A declared fist also brings its charge, auto, combo and gap through the same Timing
            // as items, applied after the fields set above.
            Timing(punchDef, fist, defs);
        }
        punchDef.Grip = MakeGrip(FistGrip(), defs);
        defs.Fist = punchDef;
    }

    /// <summary>A declared item's charge, auto, combo and the gap within it,
    /// and whether it is drawn.</summary>
    private static void Timing(ItemDef def, ItemDecl item, Definitions defs)
    {
        // Seconds become rounded milliseconds; a charge of 1.2 becomes 1200.
        def.ChargeMs = (int)System.Math.Round(item.Charge * 1000);
        def.Auto = item.Auto;
        // Each combo factor is rounded to 1/256 and then shifted left by 8, so it ends up scaled
        // by 65536. For example, 1.5 gives 384, and 384 << 8 is 98304. A missing combo gives an
        // empty array, not null.
        def.Combo = item.Combo == null ? System.Array.Empty<int>() : System.Array.ConvertAll(item.Combo, f => (int)System.Math.Round(f * 256) << 8);
        // The gap within a combo is 1000 ms when not given.
        def.ComboGapMs = item.ComboGap.HasValue ? (int)System.Math.Round(item.ComboGap.Value * 1000) : 1000;
        def.Draws = item.Draws;
    }

    /// <summary>
    /// Each move name is turned into its value through defs.MoveOwn. A null declaration gives no
    /// grip.
    /// </summary>
    private static GripDef MakeGrip(GripDecl g, Definitions defs)
    {
        if (g == null)
        {
            return null;
        }

        GripDef made = new()
        {
            Rest = defs.MoveOwn(g.Rest),
            Windup = defs.MoveOwn(g.Windup),
            Release = defs.MoveOwn(g.Release),
            Guard = defs.MoveOwn(g.Guard),
            Attacks = System.Array.ConvertAll(g.Attacks, name => defs.MoveOwn(name)),
        };
        // The grip is kept only if no attack gets -1 from MoveOwn; a single such attack drops the
        // whole grip. A -1 in rest, windup, release or guard does not drop it.
        return System.Array.IndexOf(made.Attacks, -1) < 0 ? made : null;
    }

    private bool UsesWeapons()
    {
        // Any item saying it is a weapon, a declared fist, or any declared grip is enough.
        if (Declared.Items.Exists(i => i.SaysWeapon) || Declared.Rules.Fist != null || Declared.Grips.Count > 0)
        {
            return true;
        }
        // A level whose movements show or hold an item.
        if (Declared.Moves.Exists(m => m.View.Count > 0 || m.Tracks.Exists(t => t.Part == "held")))
        {
            return true;
        }
        // A script may set a player's fist or attack speed itself, so the
        // sources are read for those calls.
        if (Source != null)
        {
            foreach (LevelSource.File f in Source.All)
            {
                // Comments are stripped before matching. The pattern accepts spaces after the
                // colon and before the parenthesis, so "p: fist (" matches, while "p:fists(" does
                // not.
                if (System.Text.RegularExpressions.Regex.IsMatch(SourceMap.WithoutComments(f.Text), @":\s*(attack_speed|fist)\s*\("))
                {
                    return true;
                }
            }
        }
        return false;
    }

    private void WeaponMethods(Dictionary<string, LuaValue> methods)
    {
        methods["attack_speed"] = Method("attack_speed", "p:attack_speed(1.5)", (ctx, p) =>
        {
            // Argument 1 is x; the player comes in as p.
            double to = Number(ctx, 1, "p:attack_speed(x): x is how many times as quick every cooldown, charge and draw of theirs is (" + Fields.Show(Weapons.LeastAttackSpeed) + " to " + Fields.Show(Weapons.MostAttackSpeed) + "; 1 as written), like p:attack_speed(1.5)");
            // The comparisons are negated so that NaN fails both of them and is rejected along
            // with out-of-range values.
            if (!(to >= Weapons.LeastAttackSpeed) || !(to <= Weapons.MostAttackSpeed))
            {
                throw new ScriptFail($"p:attack_speed(x): x is {Fields.Show(Weapons.LeastAttackSpeed)} to {Fields.Show(Weapons.MostAttackSpeed)} times as quick (1: as written), not {Fields.Show(to)}", 0);
            }
            // The speed is handed to the player only through Engine, after x has passed both
            // checks.
            Engine("p:attack_speed", () => p.Player.SetAttackSpeed(to));
        });
        methods["fist"] = Method("fist", "p:fist({ damage = 3 })", (ctx, p) =>
        {
            // A missing argument is treated like nil.
            LuaValue given = ctx.HasArgument(1) ? ctx.GetArgument(1) : LuaValue.Nil;
            // The level must allow punching; this is checked first, so even p:fist() fails in a
            // level without it.
            if (!match.Defs.World.Punch)
            {
                throw new ScriptFail("p:fist: bare hands hit nobody in this level: give it rules { fist = { damage = 1 } } (or rules { punch = true }) first", 0);
            }
            if (given.Type == LuaValueType.Nil)
            {
                // Nil hands SetFist a null, which the messages describe as giving back the level's
                // fist.
                Engine("p:fist", () => p.Player.SetFist(null));
                return;
            }

            if (given.Type != LuaValueType.Table)
            {
                throw new ScriptFail("p:fist({ ... }) gives a player a fist of their own, its numbers in braces like p:fist({ damage = 3, cooldown = 0.5 }); p:fist() gives back the level's; not " + Fields.Show(given), 0);
            }

            // The new fist is built and checked here, from the level's current fist, so a bad
            // table fails the call before anything reaches Engine.
            ItemDef made = OwnFist(given.Read<LuaTable>(), match.Defs.FistNow);
            Engine("p:fist", () => p.Player.SetFist(made));
        });
    }

    /// <summary>
    /// A player's own fist: the level's fist with the numbers the table gives
    /// over it; its grip stays the level's.
    /// </summary>
    private static ItemDef OwnFist(LuaTable t, ItemDef level)
    {
        // Values that are not numbers, or that fall outside min..max, fail. The negated
        // comparisons reject NaN as well.
        double Num(LuaValue v, string key, double min, double max, string unit)
        {
            if (v.Type != LuaValueType.Number || !(v.Read<double>() >= min) || !(v.Read<double>() <= max))
            {
                throw new ScriptFail($"p:fist({{ {key} = ... }}): {key} is {unit}, {Fields.Show(min)} to {Fields.Show(max)}; not {Fields.Show(v)}", 0);
            }
            return v.Read<double>();
        }
        // Every field starts as the level's, the grip included, and the table only overrides the
        // keys it gives.
        ItemDef def = new()
        {
            Name = "fist",
            Kind = ItemKind.Sword,
            Damage = level.Damage,
            Knockback = level.Knockback,
            Reach = level.Reach,
            CooldownMs = level.CooldownMs,
            DrawMs = level.DrawMs,
            ChargeMs = level.ChargeMs,
            Auto = level.Auto,
            Combo = level.Combo,
            ComboGapMs = level.ComboGapMs,
            Draws = level.Draws,
            Grip = level.Grip,
        };
        foreach (KeyValuePair<LuaValue, LuaValue> entry in t)
        {
            // A key that is not a string becomes null and is reported by its shown value, without
            // suggestions.
            string key = entry.Key.Type == LuaValueType.String ? entry.Key.Read<string>() : null;
            if (key == null || System.Array.IndexOf(OwnFistFields, key) < 0)
            {
                throw new ScriptFail($"p:fist({{ ... }}): {key ?? Fields.Show(entry.Key)} is not a fist's number{(key == null ? "" : Words.Suggest(key, OwnFistFields))}; it has {Words.List(OwnFistFields)} (its grip is the level's)", 0);
            }

            LuaValue v = entry.Value;
            switch (key)
            {
                case "damage": def.Damage = Num(v, key, 0, WorldRules.MostPunchDamage, "the health a blow takes"); break;
                case "knockback": def.Knockback = Num(v, key, 0, WorldRules.MostPunchKnockback, "how hard a blow shoves, times Minecraft's"); break;
                // Reach is limited to 1 to 8 blocks and stored through Fix.From.
                case "reach": def.Reach = Fix.From(Num(v, key, 1, 8, "how far it reaches, in blocks")); break;
                case "cooldown": def.CooldownMs = (int)System.Math.Round(Num(v, key, Weapons.LeastCooldown, Weapons.MostCooldown, "the least seconds between two blows") * 1000); break;
                case "charge": def.ChargeMs = (int)System.Math.Round(Num(v, key, 0, Weapons.MostCharge, "the seconds to full strength after a blow") * 1000); break;
                case "combo_gap": def.ComboGapMs = (int)System.Math.Round(Num(v, key, Weapons.LeastComboGap, Weapons.MostComboGap, "the seconds within which a blow goes on with the row") * 1000); break;
                // Giving a draw also makes the fist draw, even if the level's fist does not.
                case "draw": def.DrawMs = (int)System.Math.Round(Num(v, key, Weapons.LeastDraw, Weapons.MostDraw, "the seconds of holding the attack key to full power") * 1000); def.Draws = true; break;
                case "auto":
                    // Auto accepts only a Lua boolean, so 1 or nil fail.
                    if (v.Type != LuaValueType.Boolean)
                    {
                        throw new ScriptFail("p:fist({ auto = ... }): auto is true (holding the button attacks again) or false; not " + Fields.Show(v), 0);
                    }
                    def.Auto = v.Read<bool>();
                    break;
                case "combo":
                    if (v.Type != LuaValueType.Table)
                    {
                        throw new ScriptFail("p:fist({ combo = ... }): combo is a list of factors, like combo = { 1, 1, 1.5 }; not " + Fields.Show(v), 0);
                    }
                    // Combo values are read in the table's enumeration order, and their keys are
                    // ignored. Each one is range-checked like the other numbers and then scaled by
                    // 65536, as in Timing.
                    List<int> factors = new();
                    foreach (KeyValuePair<LuaValue, LuaValue> f in v.Read<LuaTable>())
                    {
                        if (factors.Count >= Weapons.MostCombo)
                        {
                            throw new ScriptFail("p:fist({ combo = ... }): a combo lists at most 8 factors", 0);
                        }
                        factors.Add((int)System.Math.Round(Num(f.Value, "combo", Weapons.LeastFactor, Weapons.MostFactor, "a list of factors") * 256) << 8);
                    }
                    // An empty combo table fails rather than clearing the combo; leaving combo out
                    // keeps the level's.
                    if (factors.Count == 0)
                    {
                        throw new ScriptFail("p:fist({ combo = { ... } }): a combo lists 1 or more factors, like combo = { 1, 1, 1.5 }", 0);
                    }
                    def.Combo = factors.ToArray();
                    break;
            }
        }
        return def;
    }

    /// <summary>
    /// label { ... }: words standing in the world, named, placed with
    /// at = { x, z } on the ground or { x, y, z } at a height, showing a text
    /// declared in texts { ... }, with a size, a colour and whether it is shown.
    /// </summary>
    private void LabelPiece()
    {
        // Each field is read and checked in turn, and any failure names the field it came from.
        api["label"] = PieceMaker("label", LabelFields, (f, p) =>
        {
            p.Name = f.Text("name", null, "name = \"shop_sign\"");
            if (!Words.IsId(p.Name))
            {
                throw f.Fail($"label.name \"{p.Name}\" must be a short name of small letters, digits and _, like shop_sign", "name");
            }
            // Spot sets the label's position, including whether it stands on the ground.
            Spot(f, p);
            p.Words = f.Text("text", null, "text = \"shop\" (the key of a text declared in texts { ... })");
            // The size defaults to 1 and is kept between 0.5 and 3.
            p.Size = f.Number("size", 1, 0.5, 3);
            if (f.Has("colour"))
            {
                string name = f.Text("colour", null, null);
                if (!Words.Colour(name, out int rgb, named: true))
                {
                    throw f.Fail($"label.colour must be written \"#RRGGBB\", like \"#FFD040\", or be a colour's name ({Words.List(Words.ColourNames)}), not \"{name}\"", "colour");
                }
                // Bit 24 is set above the 24-bit colour, so even black (#000000) is stored as
                // 0x1000000 and cannot be confused with an Ink of 0.
                p.Ink = (uint)(0x1000000 | rgb);
            }
            // A label is shown unless it says otherwise.
            p.Shown = f.Flag("shown", true);
        }, false);
        // The Lua metatable for labels is filled whenever the label piece is made.
        LabelLanguage();
    }

    /// <summary>A label's size as the engine takes it, 5 to 30: size 1 is 10.</summary>
    private static int LabelSize(Piece p) => System.Math.Max(5, System.Math.Min(30, (int)System.Math.Round(p.Size * 10)));

    /// <summary>A label must stand inside its map, and its words must be
    /// declared.</summary>
    private void CheckLabel(Piece p, MapDecl map)
    {
        // A ground label is checked at height 0, since its height comes from the ground later.
        int above = p.OnGround ? 0 : p.Y;
        // Cells count from 0, so on a map 64 across an X of 64 is already outside it.
        if (p.X < 0 || p.X >= map.SizeX || p.Z < 0 || p.Z >= map.SizeZ || above < 0 || above >= map.SizeY)
        {
            throw PieceFail(p, "at", $"label.at {{ {p.X}, {(p.OnGround ? "" : p.Y + ", ")}{p.Z} }} is outside the map, which is " +
                $"{map.SizeX} across, {map.SizeY} up and {map.SizeZ} along (counting from 0)");
        }
        CheckLabelText(p);
    }

    /// <summary>A label's words are the key of a text declared in
    /// texts { ... }.</summary>
    private void CheckLabelText(Piece p)
    {
        if (Declared.Texts.ContainsKey(p.Words))
        {
            return;
        }

        List<string> named = new(Declared.Texts.Keys);
        // Keys containing a dot are left out of the list the error offers.
        named.RemoveAll(k => k.IndexOf('.') >= 0);
        string shown = ShownName(p.Words);
        throw PieceFail(p, "text", named.Count == 0
            ? $"label \"{p.Name}\" shows \"{shown}\", but the level declares no texts: declare it at the top, like texts {{ {shown} = \"Shop\" }}"
            : $"label \"{p.Name}\" shows \"{shown}\", which is not declared in texts {{ ... }}{Words.Suggest(shown, named)}; the texts are {Words.List(named)}");
    }

    private void CheckLabelCount(int labels)
    {
        // The error points at the line where the map was declared, which declaredAt records.
        if (labels > WorldWords.MostLabels)
        {
            // Where the map is declared: a level's labels come from its maps (its
            // sites' copies count), which a label's own line can be far from.
            throw new ScriptFail($"map: the level has {labels} labels with its sites' copies; a level has at most {WorldWords.MostLabels} together " +
                "(a game draws only the nearest, but every one is sent to each player as they join)", declaredAt["map"]);
        }
    }

    private void LayLabels(GameMap map, Definitions defs)
    {
        // Only label pieces among the map's pieces are placed; every other kind is skipped.
        foreach (Piece p in Declared.Map.Pieces)
        {
            if (p.Kind != "label")
            {
                continue;
            }

            long y;
            if (p.OnGround)
            {
                // A ground label needs ground in its column; a negative GroundAt means there is
                // none, and the error suggests giving a height instead.
                int at = map.GroundAt(p.X, p.Z);
                if (at < 0)
                {
                    throw PieceFail(p, "at", $"label \"{p.Name}\" at {{ {p.X}, {p.Z} }} has no ground under it: " +
                        $"give its height, at = {{ {p.X}, 20, {p.Z} }}");
                }
                // A ground label stands 3 above the ground cell. A label given a height sits in
                // the middle of its cell.
                y = Fix.Of(at + 3);
            }
            else
            {
                y = Fix.MiddleOf(p.Y);
            }

            // X and Z are the middles of their cells.
            map.World.Labels.Add(MakeLabel(p, p.Name, Fix.MiddleOf(p.X), y, Fix.MiddleOf(p.Z), defs));
        }
    }

    /// <summary>A copy's one label, placed at its cell in the site: 2 above it
    /// when it stands on the ground, else in the cell's middle.</summary>
    private void LaySiteLabel(GameMap map, Definitions defs, SiteCopy copy, Piece p, Cell at)
    {
        // On the ground, the label is placed 2 above the copy's cell; otherwise it is in the
        // cell's middle. Its name is built by CopyName from the copy's name and the label's.
        long y = p.OnGround ? Fix.Of(at.Y + 2) : Fix.MiddleOf(at.Y);
        map.World.Labels.Add(MakeLabel(p, CopyName(copy.Name, p.Name), Fix.MiddleOf(at.X), y, Fix.MiddleOf(at.Z), defs));
    }

    /// <summary>
    /// Any negative index that TextIndex gives is raised to 0. The text starts with no values, and
    /// the size goes through LabelSize.
    /// </summary>
    private static MapLabel MakeLabel(Piece p, string name, long x, long y, long z, Definitions defs)
        => new()
        {
            Name = name,
            X = x,
            Y = y,
            Z = z,
            Text = new Text(System.Math.Max(0, defs.TextIndex(p.Words)), System.Array.Empty<TextValue>()),
            Size = LabelSize(p),
            Colour = p.Ink,
            Shown = p.Shown,
        };

    /// <summary>
    /// A label's table in Lua: its methods set, hide and show, and fields that
    /// cannot be set.
    /// </summary>
    private void LabelLanguage()
    {
        // Argument 0 is the label and argument 1 the text key. The key and the values after it are
        // checked by WordsFrom against the text's blanks before the change goes to Engine.
        LuaFunction set = new("set", (ctx, ct) =>
        {
            LuaLabel self = LabelSelf(ctx, "set", "label:set(key, value...)");
            string key = ctx.HasArgument(1) ? (ctx.GetArgument(1).TryRead<string>(out string s) ? s : null) : null;
            if (key == null)
            {
                throw new ScriptFail("label:set(key, ...): key is the name of a text declared in texts { ... }, then its values, in order; not " + Fields.Show(ctx.HasArgument(1) ? ctx.GetArgument(1) : LuaValue.Nil), 0);
            }

            Text words = WordsFrom(ctx, 1, $"label:set(\"{key}\")", "label:set(\"shop\")");
            Engine("label:set", () => Wording().SetLabel(self.Label, words));
            return new ValueTask<int>(0);
        });

        // Hide and show differ only in the flag they pass, so one builder makes both.
        LuaValue Show(bool on)
        {
            return new LuaFunction(on ? "show" : "hide", (ctx, ct) =>
            {
                LuaLabel self = LabelSelf(ctx, on ? "show" : "hide", on ? "label:show()" : "label:hide()");
                Engine("label:" + (on ? "show" : "hide"), () => Wording().ShowLabel(self.Label, on));
                return new ValueTask<int>(0);
            });
        }
        // Both functions are made once here and handed back on every read of label.hide or
        // label.show.
        LuaValue hide = Show(false), show = Show(true);

        // Reads resolve only set, hide and show. Any other key throws instead of giving nil, and
        // the message suggests the nearest method for string keys.
        labelMeta["__index"] = new LuaFunction("label", (ctx, ct) =>
        {
            // The check on self also requires a running match, so reads fail outside one.
            LabelSelf(ctx, "label", "label.key: only a method read comes back");
            string key = ctx.GetArgument(1).Type == LuaValueType.String ? ctx.GetArgument(1).Read<string>() : null;
            if (key == "hide")
            {
                return new ValueTask<int>(ctx.Return(hide));
            }
            if (key == "show")
            {
                return new ValueTask<int>(ctx.Return(show));
            }
            if (key == "set")
            {
                return new ValueTask<int>(ctx.Return((LuaValue)set));
            }
            // A misspelled key is told what a label has, rather than read as nil.
            throw new ScriptFail(key == null
                ? $"label[{Fields.Show(ctx.GetArgument(1))}]: a label has the methods :set(key, ...), :hide() and :show()"
                : $"a label has the methods :set(key, ...), :hide() and :show(); there is no label.{key}" + Words.Suggest(key, new[] { "set", "hide", "show" }), 0);
        });
        // Every assignment to a label's field fails.
        labelMeta["__newindex"] = new LuaFunction("label=", (ctx, ct) => throw new ScriptFail("a label's fields cannot be set: change its words with label(\"name\"):set(key, ...), and hide or show it with :hide() and :show()", 0));
        // With __metatable set, Lua's getmetatable returns this string and setmetatable refuses
        // the table.
        labelMeta["__metatable"] = "locked";
    }

    /// <summary>The label a method is called on with a colon, in a match;
    /// otherwise names the call to write instead.</summary>
    private LuaLabel LabelSelf(Lua.LuaFunctionExecutionContext ctx, string name, string example)
    {
        // A call written with a dot passes no label as argument 0, and it fails here with the
        // colon form as its example.
        if (!ctx.HasArgument(0) || !ctx.GetArgument(0).TryRead<LuaLabel>(out LuaLabel self))
        {
            throw new ScriptFail(name + " is a label's: call it with a colon, " + example, 0);
        }

        // Label methods work only within a match.
        InMatch("label:" + name);
        return self;
    }

    /// <summary>
    /// label(name): the label of that name in the map, or in the copy in site
    /// mode, as one Lua value kept for it.
    /// </summary>
    private LuaValue LabelNamed(string name)
    {
        // Looking up a label also requires a match.
        InMatch("label(\"" + name + "\")");
        // The labels by name are built once per map and built again when the
        // match's map changes.
        World world = match.Map.World;
        // The name index is rebuilt when there is none yet, or when the match's map is not the one
        // it was built for. If two labels share a name, the later one wins.
        if (labelsByName == null || labelsOf != match.Map)
        {
            labelsByName = new Dictionary<string, MapLabel>(world.Labels.Count, StringComparer.Ordinal);
            foreach (MapLabel l in world.Labels)
            {
                labelsByName[l.Name] = l;
            }
            labelsOf = match.Map;
        }

        // The name is looked up under PlaceName(name), not as given.
        if (labelsByName.TryGetValue(PlaceName(name), out MapLabel label))
        {
            // One LuaLabel is kept per MapLabel, so asking for the same label again returns the
            // same Lua value.
            if (!labelValues.TryGetValue(label, out LuaLabel value))
            {
                value = new LuaLabel() { Label = label, Metatable = labelMeta };
                value.Value = new LuaValue(value);
                labelValues[label] = value;
            }
            return value.Value;
        }

        List<string> names = new();
        foreach (MapLabel l in world.Labels)
        {
            // For the error, only labels of the current space are listed. Without a copy these are
            // the names with no dot; in a copy they are the names starting with the copy's name
            // and a dot, shown through ShownPlace.
            if (copy == null ? l.Name.IndexOf('.') < 0 : l.Name.StartsWith(copy.Name + ".", System.StringComparison.Ordinal))
            {
                names.Add(ShownPlace(l.Name));
            }
        }
        string space = copy != null ? "the site" : "the map";
        throw new ScriptFail(names.Count == 0
            ? $"label(\"{name}\"): {space} has no labels; put one in it, like label {{ name = \"{name}\", at = {{ 12, 30 }}, text = \"...\" }}"
            : $"label(\"{name}\"): {space} has no label of that name{Words.Suggest(name, names)}; its labels are {Words.List(names.Count > 40 ? names.GetRange(0, 40) : names)}{(names.Count > 40 ? " ..." : "")}", 0);
    }

    /// <summary>
    /// Words in the world need a match that implements IWordsMatch; any other match fails the call.
    /// </summary>
    private Vellevan.Api.IWordsMatch Wording() => match as Vellevan.Api.IWordsMatch ?? throw new ScriptFail("words in the world are not in this match", 0);

    /// <summary>
    /// A bar's value and the most it is out of, its words (a text's key and
    /// its values) and, in a table at the end, its colour (a #RRGGBB or a
    /// colour's name); -1 when no colour is given.
    /// </summary>
    private (double value, double most, Text words, int rgb) BarFrom(Lua.LuaFunctionExecutionContext ctx, int first, string what)
    {
        // Argument first is the value and first + 1 the most. Anything after those is text words,
        // with an optional look table last.
        string example = what + "(\"xp\", 340, 500, \"xp_name\")";
        int count = ctx.ArgumentCount;
        int rgb = -1;
        // A last table is considered only when there is at least one argument after the most.
        LuaValue last = count > first + 2 ? ctx.GetArgument(count - 1) : LuaValue.Nil;
        if (last.Type == LuaValueType.Table)
        {
            LuaTable t = last.Read<LuaTable>();
            // A table that both TeamTable and ControlTable give null for is read as the bar's
            // look.
            if (TeamTable(t) == null)
            {
                if (ControlTable(t) == null)
                {
                    LuaTable look = last.Read<LuaTable>();
                foreach (KeyValuePair<LuaValue, LuaValue> e in look)
                {
                    // The look table may hold no key but colour.
                    if (!e.Key.TryRead<string>(out string key) || key != "colour")
                    {
                        throw new ScriptFail($"{what}: the table at the end says how the bar looks, {{ colour = \"#7FD0FF\" }}; it has {Fields.Show(e.Key)}", 0);
                    }
                }

                LuaValue v = look["colour"];
                string name = v.Type == LuaValueType.String ? v.Read<string>() : null;
                // The colour is required in the look table and must be "#RRGGBB" or a known
                // colour's name.
                if (name == null || !Words.Colour(name, out int c, named: true))
                {
                    throw new ScriptFail($"{what}: colour is written \"#RRGGBB\", like \"#7FD0FF\", or named: {Words.List(Words.ColourNames)}" +
                        (name != null ? Words.Suggest(name, Words.ColourNames) : "") + $"; not {Fields.Show(v)}", 0);
                }

                // The colour is masked to 24 bits. The count is lowered so the look table is not
                // read as a text value. For example, with first = 1, bar("xp", 340, 500,
                // "xp_name", { colour = "#7FD0FF" }) has count 5, then 4, so the words are read
                // from index 3 up to 4.
                rgb = c & 0xFFFFFF;
                count--;
                }
            }
        }

        // Both the value and the most must be present and numbers.
        if (!ctx.HasArgument(first + 1) || ctx.GetArgument(first).Type != LuaValueType.Number || ctx.GetArgument(first + 1).Type != LuaValueType.Number)
        {
            throw new ScriptFail($"{what}(slot, value, most, ...): the value and the most it is out of are numbers, like {example}", 0);
        }

        double value = ctx.GetArgument(first).Read<double>(), most = ctx.GetArgument(first + 1).Read<double>();
        // The most must lie above 0 and at most 1e9. The value must not be NaN and must be within
        // ±1e9. The negated test also rejects a NaN most.
        if (!(most > 0) || most > 1000000000 || double.IsNaN(value) || System.Math.Abs(value) > 1000000000)
        {
            throw new ScriptFail($"{what}: the most a bar is out of is more than 0 (and the value a number), like {example}; not {Fields.Show(most)}", 0);
        }

        // Words are read only when an argument after the most exists and is not nil; otherwise the
        // bar has none.
        Text words = count > first + 2 && ctx.GetArgument(first + 2).Type != LuaValueType.Nil
            ? WordsFrom(ctx, first + 2, what, $"{what}(\"xp\", 340, 500, \"level_n\", 7)", count) : null;
        return (value, most, words, rgb);
    }

    /// <summary>
    /// Reads up to the last argument.
    /// </summary>
    private Text WordsFrom(Lua.LuaFunctionExecutionContext ctx, int first, string what, string example)
        => WordsFrom(ctx, first, what, example, ctx.ArgumentCount);

    /// <summary>
    /// From an argument list holding a text key then its values: a blank takes
    /// a number, a player, a team or another text's key, and the count of
    /// values must be the text's count of blanks.
    /// </summary>
    private Text WordsFrom(Lua.LuaFunctionExecutionContext ctx, int first, string what, string example, int end)
    {
        // TextFrom reads the key and its values up to end. The text's template then decides how
        // many values it must have.
        Text text = TextFrom(ctx, first, what, end);
        TextDef def = match.Defs.Texts[text.Key];
        int need = Vellevan.Core.WorldWords.Blanks(def.Template);
        // The count must match exactly: a template with one blank takes one value after its key,
        // and a template with none takes none.
        if (text.Values.Length != need)
        {
            throw new ScriptFail($"{what}: the text \"{ShownName(def.Key)}\" (\"{def.Template}\") has {need} blank{(need == 1 ? "" : "s")}, so it takes {need} value{(need == 1 ? "" : "s")} after its key, " +
                $"not {text.Values.Length}{(need == 0 ? "" : ": a number, a player, a team or another text's key for each {n}")}; like {example}", 0);
        }

        return text;
    }

    /// <summary>hud.marker(what): marks what is aimed at, for everybody in
    /// the match.</summary>
    private LuaFunction HudMarker() => Function("hud.marker", ctx =>
    {
        // A marker is set only within a match. Argument 0 says what is aimed at, and the marker
        // goes through Engine with null as its first argument.
        InMatch("hud.marker(what)");
        MarkerAim aim = AimFrom(ctx, 0, "hud.marker", "hud.marker(p)");
        Engine("hud.marker", () => Wording().SetMarker(null, aim));
        return LuaValue.Nil;
    });
}
