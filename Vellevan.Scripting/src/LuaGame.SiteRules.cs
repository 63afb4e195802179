using System;
using System.Collections.Generic;
using System.Diagnostics;
using Vellevan.Api;
using Vellevan.Core;
using Lua;

namespace Vellevan.Scripting;

public sealed partial class LuaGame : Vellevan.Api.Mod, Vellevan.Api.ISiteMaker, Vellevan.Api.ISiteRules
{
    #region Site vocabulary

    /// <summary>Sets <paramref name="name"/> to <paramref name="value"/> in
    /// <paramref name="what"/>, where <paramref name="declared"/> holds what the site's
    /// file starts it as: true or false, a number, or a name the level declares. The
    /// kind it started as is the only kind it takes.</summary>
    private void Remember(Dictionary<string, object> kept,
        List<KeyValuePair<string, object>> declared, string name, Lua.LuaValue value, string what)
    {
        // A name the file does not declare goes to Remembered rather than being kept here; the
        // kind check below only ever compares against the declared start.
        int at = declared.FindIndex(kv => kv.Key == name);
        if (at < 0) { Remembered(kept, declared, name, what); return; }
        object start = declared[at].Value;
        // The declared start's kind decides what is accepted: a bool start takes only a Lua
        // boolean, never a number or text standing for one.
        if (start is bool flag)
        {
            if (value.Type != Lua.LuaValueType.Boolean)
                throw new ScriptFail($"{what}.{name} is true or false (it started as {Fields.Show(flag)}), not {Fields.Show(value)}");
            kept[name] = value.Read<bool>();
        }
        else if (start is double)
        {
            // Only a finite number is stored, so a saved memory never holds a NaN or infinity that
            // the file could not have declared.
            if (value.Type != Lua.LuaValueType.Number || !Finite(value))
                throw new ScriptFail($"{what}.{name} is a number, not {Fields.Show(value)}");
            kept[name] = value.Read<double>();
        }
        else
        {
            // Any non-string value leaves this null, which falls into the failure below; a string
            // counts only if the level declares it under this site's own prefix or as it stands.
            string to = value.Type == Lua.LuaValueType.String ? value.Read<string>() : null;
            if (to == null || (!level.DeclaredName(site.Name + "." + to) && !level.DeclaredName(to)))
                throw new ScriptFail($"{what}.{name} is a name the level declares (a text's key, a block, an item, an animal), like \"{start}\": never words of its own; not {Fields.Show(value)}");
            kept[name] = to;
        }
    }

    // What a site's file says about what it remembers, taken against what it was
    // saved as. A name the script keeps and does not declare is not kept at all.
    private void Reconcile(Dictionary<string, object> kept, List<KeyValuePair<string, object>> declared)
    {
        // Ordinal comparison, so names differing only in case or culture rules count as different
        // names, matching the exact keys in kept.
        HashSet<string> now = new HashSet<string>(StringComparer.Ordinal);
        foreach (KeyValuePair<string, object> kv in declared)
        {
            now.Add(kv.Key);
            // A saved value survives only if it has the same runtime kind as the declared start
            // and, for text, still names something the level declares; otherwise the declared
            // start replaces it.
            if (kept.TryGetValue(kv.Key, out object had) && had != null && had.GetType() == kv.Value.GetType()
                && (!(had is string s) || level.DeclaredName(site.Name + "." + s) || level.DeclaredName(s)))
                continue;
            kept[kv.Key] = kv.Value;
        }
        // The keys are copied first because removing from a Dictionary while enumerating its Keys
        // throws.
        foreach (string name in new List<string>(kept.Keys)) if (!now.Contains(name)) kept.Remove(name);
    }
    #endregion

    #region Runtime

    public bool Owns(Vellevan.Api.IMatchAnimal a) { return own.Contains(a); }

    IReadOnlyCollection<string> Vellevan.Api.ISiteRules.Hears => site is null ? Array.Empty<string>() : (IReadOnlyCollection<string>)site.Hears;

    // A kept herd is the site's; named, so the warnings speak of ours and not of a stranger's.
    private void Adopt(Vellevan.Api.IMatchAnimal a, string name = null)
    {
        // Nothing is adopted when PutAnimal failed (a is null) or this is the level itself rather
        // than a site's copy.
        if (a is null || copy is null) return;
        own.Add(a);
        (match as Vellevan.Api.ISiteMatch)?.Adopt(copy, a);
        // Only a named piece or packed animal sets the name, so an unnamed one keeps whatever name
        // its Lua value already has.
        if (name != null) AnimalValue(a).Read<LuaAnimal>().Name = name;
    }

    public void Woke(Vellevan.Api.IMatch m, double away, bool first)
    {
        match = m;
        Stopwatch mine = Stopwatch.StartNew();
        // Players are registered before any handler fires, so the enter events below find each one
        // in players.
        foreach (Vellevan.Api.IMatchPlayer player in m.Players) Register(player);
        // What it remembers outlives the site, each name's own kind kept; one whose kind
        // changed starts as its file says, and one no longer declared is dropped.
        Reconcile(copy.Save.Memory, site.Remembers);

        // A first wake lays out the herd from the structure's animal pieces; a later one puts back
        // what Pack saved.
        if (first)
        {
            foreach (Piece p in site.Pieces)
            {
                if (p.Kind != "animal") continue;
                int kind = m.Defs.AnimalIndex(p.Animal);
                // An animal kind the defs no longer know is passed over silently rather than
                // failing the wake.
                if (kind < 0) continue;
                foreach ((long ax, long ay, long az) in SiteHerd(m.Map, m.Defs, copy, p))
                {
                    Vellevan.Api.IMatchAnimal a = null;
                    try { a = m.PutAnimal(kind, ax, ay, az, copy.Scope.YawToWorld(GameMap.Yaw(p.Facing))); }
                    catch (Exception e) when (e is ArgumentException or InvalidOperationException)
                    { Warn?.Invoke($"{Id}: site {site.Name} ({copy.Name}): its {ShownName(p.Animal)} could not be put: {e.Message}"); }
                    // Adopt is called even when PutAnimal threw; it returns early on null, so a
                    // failed placement adds nothing to own.
                    Adopt(a, p.Name);
                }
            }
        }
        else
        {
            foreach (PackedAnimal pa in copy.Save.Animals)
            {
                int kind = m.Defs.AnimalIndex(pa.Kind);
                if (kind < 0) continue;
                (long ax, long ay, long az) = copy.Scope.ToWorldFix(pa.X, pa.Y, pa.Z);
                Vellevan.Api.IMatchAnimal a = null;
                try { a = m.PutAnimal(kind, ax, ay, az, copy.Scope.YawToWorld(pa.Yaw)); }
                catch (Exception e) when (e is ArgumentException or InvalidOperationException)
                { Warn?.Invoke($"{Id}: site {site.Name} ({copy.Name}): its {ShownName(pa.Kind)} could not be put back: {e.Message}"); }
                // Unlike the first wake, the put-back path skips a failed animal before unpacking
                // its health and minds.
                if (a is null) continue;
                (m as Vellevan.Api.ISiteMatch)?.Unpack(a, pa.Health, pa.Tint, pa.Asleep);
                // Its needs, its rest and its memory, where the host keeps minds.
                (m as Vellevan.Api.ISiteMatch)?.UnpackMinds(a, pa.Meters, pa.Memory);
                Adopt(a, pa.Name.Length > 0 ? pa.Name : null);
            }
        }
        // Clearing after both paths keeps the animals from being put back a second time on the
        // next wake.
        copy.Save.Animals.Clear();       // a kept herd is no longer in a saved state
        copy.Save.State = SiteState.Awake;

        // The start or wake handler runs after the herd is in place and the state is Active, so
        // scripts see their animals.
        if (first) Fire("start"); else Fire("wake", away);
        // Whoever is already within one of its zones is within it now; a zone another
        // copy owns is left alone.
        foreach (Zone z in m.Map.Zones)
        {
            // Only zones this copy owns fire enter, so overlapping copies do not each receive the
            // same player.
            if (!OwnZone(z)) continue;
            foreach (Vellevan.Api.IMatchPlayer player in m.PlayersIn(z))
            {
                if (!players.TryGetValue(player, out LuaPlayer p)) continue;
                Fire("enter", ZoneValue(z), p.Value);
            }
        }
        WakeMs = mine.Elapsed.TotalMilliseconds;
    }

    /// <summary>Sleeping: the copy is asleep, and what it kept is in its save; its herd
    /// goes away unless it is to be kept, and its timers are called off.</summary>
    public void Sleeping(Vellevan.Api.IMatch m, bool keepAnimals)
    {
        match = m;
        Fire("sleep");
        // Packing comes after the sleep handler, so anything the handler changes on its animals is
        // saved.
        Pack(m, copy.Save);
        // With keepAnimals the herd stays in the world and in own, while its packed copy is still
        // written to the save.
        if (!keepAnimals)
        {
            foreach (Vellevan.Api.IMatchAnimal a in own) if (!a.Gone) a.Remove();
            own.Clear();
        }
        foreach (Vellevan.Api.IMatchTimer t in siteTimers) t.Cancel();   // going to sleep calls off every timer the site set
        siteTimers.Clear();
        copy.Save.State = SiteState.Asleep;
        // When the copy went to sleep, so the host can tell how long it was away when it wakes.
        if (match is Vellevan.Api.ISiteMatch sk)
            copy.Save.SleptAt = sk.Played;
    }

    /// <summary>What lives in a copy of this site is packed when it is kept, with the
    /// kind, place, facing and health they had.</summary>
    public void Pack(Vellevan.Api.IMatch m, SiteSave into)
    {
        match = m;
        // The save's herd is replaced, never appended to, so packing twice does not duplicate
        // animals.
        into.Animals.Clear();
        foreach (Vellevan.Api.IMatchAnimal a in own)
        {
            // Animals already gone from the world are left out of the save.
            if (a.Gone) continue;
            (int cx, int cy, int cz) = copy.Scope.ToSiteFix(a.X, a.Y, a.Z);
            PackedAnimal pa = new PackedAnimal
            {
                Kind = m.Defs.Animals[a.Kind].Name, X = cx, Y = cy, Z = cz,
                Yaw = copy.Scope.YawToSite(AnimalYaw(a)),
                Health = a.Health, Tint = a.Tint, Asleep = a.Asleep,
                Name = animalValues.TryGetValue(a, out LuaAnimal la) && la.Name != null ? la.Name : "",
            };
            // Its needs, its rest and its memory, with it, where the host keeps minds.
            (match as Vellevan.Api.ISiteMatch)?.PackMinds(a, pa.Meters, pa.Memory);
            into.Animals.Add(pa);
        }
    }

    /// <summary>
    /// Where the match keeps no facings, every animal is packed as facing 0.
    /// </summary>
    private int AnimalYaw(Vellevan.Api.IMatchAnimal a)
    {
        return match is Vellevan.Api.ISiteMatch s ? s.YawOf(a) : 0;
    }

    private void Register(Vellevan.Api.IMatchPlayer player)
    {
        // Registering the same player twice keeps the first LuaPlayer and its Data table.
        if (players.ContainsKey(player)) return;
        LuaPlayer lp = new LuaPlayer { Player = player, Data = new LuaTable(), Metatable = playerMeta };
        // The value wraps the player itself, so Lua sees the same object each time it is handed
        // over.
        lp.Value = new LuaValue(lp);
        players[player] = lp;
    }

    // True while a site's copy of the level runs the level's body again: the level's
    // declarations are then passed over rather than read a second time.
    private bool Replaying => copy is not null && loading;
    #endregion

    #region Loading

    // Each site's file reads after the level's own, as a copy of the level run against
    // that file, and what it declares is merged into the level.
    private ScriptError DeclareSites(string gameFile)
    {
        foreach (LevelSource.File file in Source.Sites)
        {
            // Each site gets its own file index, so errors and source maps point at the site's
            // file rather than game.lua.
            int index = script.AddFile(Shown(gameFile, file.Path));
            maps.Add(new SourceMap(file.Text, "@" + script.FileName(index)));
            paths.Add(file.Path);
            LuaGame s;
            try { s = new LuaGame(this, file, index); }
            catch (GameScriptException e) { return e.Error; }
            try { MergeSite(s); }
            catch (ScriptFail f) { return script.Error(f.Message, f.Line > 0 ? f.Line : index * 1048576, "loading"); }
        }
        return null;
    }

    /// <summary>One site's own copy of the level, run from the site's own file, with its
    /// source lines and names kept apart.</summary>
    private LuaGame(LuaGame level, LevelSource.File file, int index)
    {
        this.level = level;
        Id = level.Id;
        Source = level.Source;
        Folder = level.Folder?.ForSite(file.Site);
        site = new SiteDecl { Name = file.Site, Path = file.Path, Text = file.Text, File = index, Folder = file.Folder };
        maps = level.maps;
        paths = level.paths;
        // The copy gets its own script with fresh limits; file names up to its index are added
        // again so the indexes match the level's.
        script = new Script(level.script.FileName(0), 1000000L, 16777216L);
        for (int i = 1; i <= index; i++) script.AddFile(level.script.FileName(i));
        script.Current = index;

        // Compiled in the site's own file: its source lines are the site's lines.
        ScriptError failed = script.Compile(file.Text, out LuaValue body, index);
        if (failed != null) throw new GameScriptException(failed);
        Language();
        failed = script.Run(body);
        failed ??= ResolveLikes();
        failed ??= ResolveMoves();
        // loading is cleared before SiteRead, so Replaying is false while the site's own
        // declarations are checked.
        loading = false;
        // The run, likes and moves are tried in order and the first error stops the rest; loading
        // is cleared either way.
        if (failed != null) throw new GameScriptException(failed);
        try { SiteRead(); }
        catch (ScriptFail fail)
        { throw new GameScriptException(script.Error(fail.Message, fail.Line > 0 ? fail.Line : index * 1048576, "loading")); }
    }

    // After the site's own file has run, check what it says about itself.
    private void SiteRead()
    {
        namesSound?.Invoke();
        foreach (Action a in placeChecks) a();
        SiteSoundDefaults();
        // A size of 0 means site { ... } was never called, since ReadSite requires a size of at
        // least 1.
        if (site.SizeX == 0)
            throw new ScriptFail($"{site.Path} is a site: it begins with site {{ size = {{ 48, 24, 40 }} }} (its area: across, up, along, from its corner), then its own things, its structure {{ ... }} and its rules");
        // A declaration recorded on a line before site { ... } breaks the rule that site comes
        // first in the file.
        foreach (KeyValuePair<string, int> kv in declaredAt)
            if (kv.Value < site.Line)
                throw new ScriptFail($"site {{ ... }} comes first in a site's file, before {kv.Key.Split(' ')[0]} {{ ... }}", kv.Value);
        // Any piece made but not placed inside structure { ... } is rejected here, once the whole
        // file has run.
        foreach (Piece p in pieces)
            if (!p.Used) throw new ScriptFail($"{p.Kind} {{ ... }} is a piece of the site's structure: put it inside structure {{ ... }}", p.Line);
        // The site's own rules.
        foreach (string h in handlers.Keys) site.Handlers.Add(h);
    }

    /// <summary>Why a declaration that belongs to the level is not allowed in a site.</summary>
    private static string NotInASite(string name)
    {
        return name switch
        {
            "card" or "terrain" or "map" or "rules" or "mood" => $"{name} {{ ... }} is the level's, in game.lua: a site declares site {{ ... }}, " +
                $"its own things ({Words.List(SiteThings)}), structure {{ ... }}, its sound {{ ... }} and its rules",
            "counters" => "counters are the level's (declare them in game.lua or a piece): a site's rules count with them, as the world's do",
            "structures" => "a site's own building is structure { ... } (one); the level's structures go into it with place { \"name\", at = { x, y, z } }",
            "trees" => "a kind of tree grows by the level's ground (terrain's grows), so it is declared in game.lua or trees/; a site's structure lays its trees as blocks",
            "remembers" => "a site remembers with site { remembers = { ... } }, and each player's drawer with site { player_remembers = { ... } }",
            "grips" => "grips are the level's (declare them in game.lua or a piece): a site's item names one of them or the kit's (grip = \"sword\"), or writes its own in place, grip = { rest = ..., attacks = { ... } }",
            _ => $"{name} is not in a site",
        };
    }
    #endregion

    #region Declaring a site

    // The declarations a site's file may and may not make.
    private void SiteDeclarations()
    {
        foreach (string name in new[]{"card", "terrain", "map", "rules", "counters", "structures", "trees", "remembers", "grips"})
        {
            string word = name;
            // While the level's body replays inside a site's copy these calls do nothing; from the
            // site's own file they fail with the reason from NotInASite.
            api[word] = new LuaFunction(word, (ctx, ct) => { if (Replaying) return new(ctx.Return()); throw new ScriptFail($"{site.Path} is a site: {NotInASite(word)}"); });
        }
        api["site"] = new LuaFunction("site", (ctx, ct) =>
        {
            // The level's own site and structure calls are likewise skipped during the replay.
            if (Replaying) return new(ctx.Return());
            Loading("site");
            LuaTable t = TableArgument(ctx, "site");
            int line = script.CallerLine();
            // Once rejects a second site { ... } in the same file.
            Once("site", line);
            ReadSite(t, line);
            return new(ctx.Return());
        });
        api["structure"] = new LuaFunction("structure", (ctx, ct) =>
        {
            if (Replaying) return new(ctx.Return());
            Loading("structure");
            LuaTable t = TableArgument(ctx, "structure");
            int line = script.CallerLine();
            Once("structure", line);
            site.StructureLine = line;              // before its parts, whose warnings read this
            Fields f = new Fields(this, t, "structure", "structure", line, null, "A site's structure", System.Array.Empty<string>(), true);
            for (int i = 0; i < f.List.Count; i++)
            {
                if (!f.List[i].TryRead(out Piece part)) throw f.Fail($"structure: entry {i + 1} is {Fields.Show(f.List[i])}, not a piece; a site's structure holds " +
                    $"{Words.List(SitePieceNames)}", i + 1);
                if (Array.IndexOf(SitePieceNames, part.Kind) < 0) throw f.Fail($"structure: a {part.Kind} cannot go in a site's structure; it holds " +
                    $"{Words.List(SitePieceNames)} (a spawn, an island, a keep are the level's map's)", i + 1);
                // A piece already placed once cannot be placed again, even within this structure.
                if (part.Used) throw f.Fail($"structure: entry {i + 1} is a {part.Kind} already used", i + 1);
                part.Used = true;
                site.Pieces.Add(part);
            }
            return new(ctx.Return());
        });
    }

    private void ReadSite(LuaTable t, int line)
    {
        Fields f = Top(t, "site", line, "A site", SiteFields, false);
        site.Line = line;
        // The site's area: across, up, along, from its corner.
        int[] sz = f.Numbers("size", 3, "size = { 48, 24, 40 } (its area: across, up, along, from its corner)", new[] { 1, 1, 1 }, new[] { MostSiteSide, MostSiteSide, MostSiteSide }, true);
        site.SizeX = sz[0]; site.SizeY = sz[1]; site.SizeZ = sz[2];
        string ground = f.Text("ground", "level");
        if (ground != "level" && ground != "as_is")
            throw f.Fail($"site.ground is \"level\" (the ground is made level for each copy put at {{ x, z }}; when not said) or \"as_is\" " +
                $"(nothing is levelled: a cave dug into a hill, ruins on a slope), not \"{ground}\"", "ground");
        // ground defaults to "level"; anything other than the two words is rejected above.
        site.Level = ground == "level";
        // wakes defaults to 48 and must lie in 16 to 128.
        site.Wakes = f.Whole("wakes", DefaultWakes, LeastWakes, MostWakes);
        site.Title = f.Text("title");
        if (f.Has("building")) site.Building = f.Flag("building", true);
        if (f.Has("breaking")) site.Breaking = f.Flag("breaking", true);
        foreach (string music in new[] { "music", "background" })
            if (f.Has(music))
                throw f.Fail($"site.{music}: a site's own {music} is said in its own sound {{ {music} = ..., places = {{ ... }} }} in the site's file (it plays inside every copy of the site); take {music} out of site {{ ... }}", music);
        ReadRemembers(f, "remembers", site.Remembers);
        ReadRemembers(f, "player_remembers", site.PlayerRemembers);
        ReadSignals(f, "shares", site.Shares);
        ReadSignals(f, "hears", site.Hears);
        foreach (string s in site.Hears)
            if (site.Shares.Contains(s))
                throw f.Fail($"site.hears names \"{s}\", which it shares: a signal it shares it sets itself; hears names the world's signals it is told of", "hears");
    }

    private void ReadRemembers(Fields f, string field, List<KeyValuePair<string, object>> into)
    {
        LuaTable t = f.Table(field);
        if (t is null) return;
        Fields r = new Fields(this, t, $"site.{field}", f.Call, f.CallLine, f.PathTo(field), "", null, false);
        List<string> names = new List<string>(r.Names);
        // Names are sorted ordinally, so the remembered list has the same order however the table
        // was built.
        names.Sort(StringComparer.Ordinal);
        // The limit of 32 is checked before any name is validated, so an overlong list fails on
        // its count.
        if (names.Count > MostRemembers)
            throw f.Fail($"site.{field}: a site remembers at most {MostRemembers} names, and this one has {names.Count}", field);
        foreach (string name in names)
        {
            if (!Words.IsId(name)) throw r.Fail($"site.{field}: \"{name}\" must be a short name of small letters, digits and _, like dragon_alive", name);
            // What it starts as says the kind it is saved as: true or false, a number,
            // or a name the level declares.
            LuaValue v = r[name];
            object start;
            if (v.Type == Lua.LuaValueType.Boolean) start = v.Read<bool>();
            else if (v.Type == Lua.LuaValueType.Number && Finite(v)) start = v.Read<double>();
            else if (v.Type == Lua.LuaValueType.String) start = v.Read<string>();   // a name the level declares, not a word of their own
            else throw r.Fail($"site.{field}.{name} starts as a number, true or false, or the name of something the level declares (a text's key, a block, an item, an animal), like {name} = 0; not {Fields.Show(v)}", name);
            into.Add(new KeyValuePair<string, object>(name, start));
        }
    }

    private void ReadSignals(Fields f, string field, List<string> into)
    {
        LuaTable t = f.Table(field);
        if (t is null) return;
        Fields r = new Fields(this, t, $"site.{field}", f.Call, f.CallLine, f.PathTo(field), "", System.Array.Empty<string>(), true);
        const int maxSignals = 8;
        // At most 8 signals, checked before any entry is read.
        if (r.List.Count > maxSignals) throw f.Fail($"site.{field} names at most {maxSignals} signals", field);
        for (int i = 0; i < r.List.Count; i++)
        {
            LuaValue v = r.List[i];
            string name = v.Type == Lua.LuaValueType.String ? v.Read<string>() : null;
            if (name is null || !Words.IsId(name)) throw r.Fail($"site.{field} lists signals by name, small letters, digits and _, like {{ \"dragon_slain\" }}; not {Fields.Show(v)}", i + 1);
            // A repeated signal fails rather than being stored twice.
            if (into.Contains(name)) throw r.Fail($"site.{field} names \"{name}\" twice", i + 1);
            into.Add(name);
        }
    }
    #endregion
}
