/*
 * Describes, checks and builds the level's sites, which are boxes of blocks and pieces declared
 * once and stamped onto the map as named copies. SiteInfo renders a site and its copies as text,
 * and SiteTrial builds a separate game whose map holds a single copy on a stone floor. CheckSites
 * validates every piece by kind, and CheckSiteCopy counts and names the copies and the names they
 * bring. PlaceSite lays one copy's blocks, zones, scatters and structures straight away. Marks and
 * standing pieces are queued in siteMarks and siteStanding; LaySiteMarks and LaySiteStanding place
 * them later, finding their height with SiteSpot from the blocks already in the map.
 */
using System.Text;
using Vellevan.Core;

namespace Vellevan.Scripting;

public sealed partial class LuaGame : Api.Mod, Api.ISiteMaker, Api.ISiteRules
{
    /// <summary>A site's declaration as text: its size, what it forbids, what it remembers and hears, and where its copies stand on the map.</summary>
    public string? SiteInfo(string name, GameMap? map)
    {
        // Empty lists read "nothing"; bools print as true or false, doubles go through
        // Fields.Show, and anything else is quoted, so open = true with name "wheat" gives: open =
        // true, name = "wheat".
        string Values(List<KeyValuePair<string, object>> list) =>
            list.Count == 0 ? "nothing" : string.Join(", ", list.ConvertAll(kv => kv.Key + " = " + kv.Value switch
            {
                bool l => l ? "true" : "false",
                double n => Fields.Show(n),
                _ => "\"" + kv.Value + "\"",
            }));

        var s = SiteNamed(name);
        // An unknown name gives null here, while SiteTrial throws for the same case.
        if (s == null) return null;
        var b = new StringBuilder();
        b.Append($"{s.Name} ({s.Path}): {s.SizeX} across, {s.SizeY} up, {s.SizeZ} along; wakes within {s.Wakes} blocks; ground {(s.Level ? "made level" : "as it is")}");
        // Only an explicit false counts; with Building false and Breaking unset the text is
        // "players may not build in it", and with both false it is "build or break".
        if (s.Building == false || s.Breaking == false)
            b.Append($"; players may not {(s.Building == false ? "build" : "")}{(s.Building == false && s.Breaking == false ? " or " : "")}{(s.Breaking == false ? "break" : "")} in it");
        b.Append($"\n    remembers {Values(s.Remembers)}; for each player {Values(s.PlayerRemembers)}");
        // The shares and hears line is left out entirely when both lists are empty.
        if (s.Shares.Count > 0 || s.Hears.Count > 0)
            b.Append($"\n    shares {(s.Shares.Count > 0 ? string.Join(", ", s.Shares) : "nothing")}; hears {(s.Hears.Count > 0 ? string.Join(", ", s.Hears) : "nothing")}");
        // Each handler name gets an "on." prefix, so handlers tick and enter read "on.tick,
        // on.enter".
        b.Append($"\n    its rules hear {(s.Handlers.Count > 0 ? "on." + string.Join(", on.", s.Handlers) : "nothing (it has no rules: only its blocks and animals)")}");
        // A null map and a map without copies of this site both lead to the "not placed" line.
        var copies = map?.Sites.FindAll(c => c.Site == s.Name);
        if (copies == null || copies.Count == 0)
        {
            b.Append("\n    not placed on the map: place { \"" + s.Name + "\", at = { x, z } } in game.lua's map puts a copy");
        }
        else
        {
            foreach (var c in copies)
                b.Append($"\n    copy {c.Name}: from {{ {c.Min.X}, {c.Min.Y}, {c.Min.Z} }} to {{ {c.Max.X}, {c.Max.Y}, {c.Max.Z} }}, facing {Compass[c.Scope.Quarters]}");
        }
        return b.ToString();
    }

    /// <summary>A fresh copy of the game whose map is only a stone floor, one copy of the named site in its middle and a start in front of it.</summary>
    public LuaGame SiteTrial(string name)
    {
        // The trial is a new game built from the same id, script file name, source and folder, and
        // it reports through the same Warn.
        var trial = new LuaGame(Id, script.FileName(0), Source, Folder) { Warn = Warn };
        var s = trial.SiteNamed(name) ?? throw new ArgumentException("the level has no site \"" + name + "\"");
        int longest = Math.Max(s.SizeX, s.SizeZ);
        // The map side is the larger of three times the longest side and that side plus twice
        // (Wakes + 24), capped at 512; a 20 by 30 site waking within 16 blocks gives max(90, 30 +
        // 80) = 110.
        int across = Math.Min(512, Math.Max(3 * longest, longest + 2 * (s.Wakes + 24)));
        // Height leaves 20 blocks above the site, capped at 128.
        int up = Math.Min(128, s.SizeY + 20);
        int middle = across / 2;
        // The trial map borrows the declared map's line, or 0, so errors about its pieces point at
        // game.lua's map.
        var map = new MapDecl { SizeX = across, SizeY = up, SizeZ = across, Line = trial.Declared.Map?.Line ?? 0 };
        Piece Made(string kind) => new Piece { Kind = kind, Line = map.Line, Used = true };

        var floor = Made("fill");
        floor.X = 0; floor.Y = 0; floor.Z = 0;
        // The floor fills layers 0 to 3 over the whole map, so an on-ground copy finds ground 3
        // and stands at height 4.
        floor.X2 = across - 1; floor.Y2 = 3; floor.Z2 = across - 1;
        floor.Block = "stone";
        var place = Made("place");
        place.Structure = name;
        place.X = middle;
        place.Z = middle;
        place.OnGround = true;
        // "_1" is the name CheckSiteCopy would give the first unnamed copy, so names match those
        // in the full game.
        place.Name = name + "_1";
        var start = Made("spawn");
        start.Name = "start";
        start.X = middle;
        // This sets the start back Wakes + 12 blocks from the site's edge along z when the longest
        // side runs along z; for 110 across, 30 long and 16 wakes it is 55 - 15 - 16 - 12 = 12.
        // The floor of 1 only matters once the 512 cap has shrunk the map.
        start.Z = Math.Max(1, middle - longest / 2 - s.Wakes - 12);
        map.Pieces.AddRange(new[] { floor, place, start });

        // The declared map is replaced before CheckMap runs, and terrain is dropped so only the
        // floor exists; the trial's handlers are emptied as well.
        trial.Declared.Map = map;
        trial.Declared.Terrain = null;
        trial.trialOf = name;
        trial.handlers.Clear();
        trial.CheckMap();
        return trial;
    }

    /// <summary>A site's size on the ground once turned: a quarter or three quarters swap its two sides.</summary>
    static (int Across, int Along) Footprint(SiteDecl s, int quarters) =>
        (quarters & 1) != 0 ? (s.SizeZ, s.SizeX) : (s.SizeX, s.SizeZ);

    /// <summary>
    /// The block callback gets every piece that carries a block, and shapeCheck gets pieces with a
    /// cut shape. The names dictionary starts empty for each site and is handed to CheckSiteName.
    /// </summary>
    void CheckSites(Action<Piece> block, Action<Piece, ShapeWords> shapeCheck)
    {
        foreach (var s in Declared.Sites)
        {
            var names = new Dictionary<string, Piece>();
            foreach (var p in s.Pieces)
            {
                switch (p.Kind)
                {
                    case "fill":
                    case "stairs":
                        // Boxed pieces have both corners checked against the site's own size.
                        CheckInSite(s, p, p.X, p.Y, p.Z, "from");
                        CheckInSite(s, p, p.X2, p.Y2, p.Z2, "to");
                        block(p);
                        // Stairs always get a stair cut facing their compass direction; a fill is
                        // only shape-checked when it declares a shape.
                        if (p.Kind == "stairs")
                            shapeCheck(p, new ShapeWords { Cut = "stair", Facing = Compass[(int)p.Facing] });
                        else if (p.Shape.Any)
                            shapeCheck(p, p.Shape);
                        break;
                    case "zone":
                        CheckInSite(s, p, p.X, p.Y, p.Z, "from");
                        CheckInSite(s, p, p.X2, p.Y2, p.Z2, "to");
                        CheckSiteName(s, p, names, "zone");
                        if (p.Team != null)
                            throw PieceFail(p, "team", "site " + s.Name + ": a site's zone belongs to no team: a site is the same whoever plays it");
                        // A zone that hurts or heals needs rules to declare health; otherwise it
                        // fails on the first of hurt or heal that is set.
                        if ((p.Hurt > 0 || p.Heal > 0) && Declared.Rules.Health == 0)
                            throw PieceFail(p, p.Hurt > 0 ? "hurt" : "heal", "zone \"" + p.Name + "\" hurts or heals, but the game has no health: declare it in rules { health = 20 }");
                        // Only pool zones carry a block to check.
                        if (p.Show == ZoneShow.Pool)
                            block(p);
                        break;
                    case "mark":
                        // A piece on the ground is checked at height 0, since its real height is
                        // found later by SiteSpot from the blocks of each copy.
                        CheckInSite(s, p, p.X, p.OnGround ? 0 : p.Y, p.Z, "at");
                        CheckSiteName(s, p, names, "mark");
                        if (p.Team != null)
                            throw PieceFail(p, "team", "site " + s.Name + ": a site's mark belongs to no team");
                        if (p.Block == "air")
                            throw PieceFail(p, "block", "mark.block names the mark's kind of block: it cannot be \"air\"");
                        block(p);
                        break;
                    case "keeper":
                    case "generator":
                        CheckInSite(s, p, p.X, p.OnGround ? 0 : p.Y, p.Z, "at");
                        CheckSiteName(s, p, names, p.Kind);
                        // A keeper's menu must be declared, and a generator must give a declared
                        // pickup; failures suggest a near name.
                        if (p.Kind == "keeper" && !Declared.Menus.Exists(m => m.Name == p.Menu))
                            throw PieceFail(p, "menu", $"keeper \"{p.Name}\" opens menu \"{p.Menu}\", which is not declared{Words.Suggest(p.Menu, Declared.Menus.ConvertAll(m => m.Name))}");
                        if (p.Kind == "keeper")
                            CheckKeeperHolds(p);
                        if (p.Kind == "generator" && !Declared.Pickups.Exists(k => k.Name == p.Gives))
                            throw PieceFail(p, "gives", $"generator \"{p.Name}\" gives \"{p.Gives}\", which is not a kind of pickup{Words.Suggest(p.Gives, Declared.Pickups.ConvertAll(k => k.Name))}");
                        break;
                    case "effect":
                        CheckInSite(s, p, p.X, p.OnGround ? 0 : p.Y, p.Z, "at");
                        if (!Declared.Effects.Exists(e => e.Name == p.Effect))
                            throw PieceFail(p, "kind", "effect: kind \"" + p.Effect + "\" is not an effect the game defines" + Words.Suggest(p.Effect, Declared.Effects.ConvertAll(e => e.Name)));
                        break;
                    case "label":
                        CheckInSite(s, p, p.X, p.OnGround ? 0 : p.Y, p.Z, "at");
                        CheckSiteName(s, p, names, "label");
                        CheckLabelText(p);
                        break;
                    case "screen":
                        CheckInSite(s, p, p.X, p.Y, p.Z, "from");
                        CheckInSite(s, p, p.X2, p.Y2, p.Z2, "to");
                        CheckSiteName(s, p, names, "screen");
                        break;
                    case "animal":
                        CheckInSite(s, p, p.X, p.OnGround ? 0 : p.Y, p.Z, "at");
                        CheckHerd(p);
                        break;
                    case "scatter":
                        // An everywhere scatter covers the whole site, so it has no corners to
                        // check.
                        if (!p.Everywhere)
                        {
                            CheckInSite(s, p, p.X, p.Y, p.Z, "from");
                            CheckInSite(s, p, p.X2, p.Y2, p.Z2, "to");
                        }
                        CheckScatter(p, Declared.Card.Teams.ConvertAll(t => t.Id));
                        break;
                    case "place":
                        CheckInSite(s, p, p.X, p.OnGround ? 0 : p.Y, p.Z, "at");
                        // A site cannot hold another site; the name must instead be one of the
                        // level's structures.
                        if (SiteNamed(p.Structure) != null)
                            throw PieceFail(p, "structure", $"site {s.Name}: \"{p.Structure}\" is a site, and a site cannot be placed inside a site (a town is one site with many buildings): place the level's structures in it");
                        if (!Declared.Structures.Exists(x => x.Name == p.Structure))
                            throw PieceFail(p, "structure", $"site {s.Name}: place: \"{p.Structure}\" is not one of the level's structures{Words.Suggest(p.Structure, Declared.Structures.ConvertAll(x => x.Name))}");
                        break;
                }
            }

            // String values are kept only if they name something declared, either under the site's
            // prefix or on its own: site mill remembering grain = "wheat" passes when "mill.wheat"
            // or "wheat" is declared. Numbers and bools are not checked.
            foreach (var kept in new[] { s.Remembers, s.PlayerRemembers })
            {
                foreach (var (key, value) in kept)
                {
                    if (value is string named && !DeclaredName(s.Name + "." + named) && !DeclaredName(named))
                        throw new ScriptFail($"site {s.Name}: remembers {key} = \"{named}\", which is not a name the level declares: a site remembers numbers, true or false, "
                            + "and names of things (a text's key, a block, an item, an animal): never words of its own",
                            LineOf("site", s.Line, ReferenceEquals(kept, s.Remembers) ? "remembers" : "player_remembers", key));
                }
            }
        }
    }

    /// <summary>Whether the level declares the name as a text's key, a block, an item, an animal or a pickup.</summary>
    bool DeclaredName(string name) =>
        Declared.Texts.ContainsKey(name)
        || Declared.Blocks.Exists(b => b.Name == name)
        || Declared.Items.Exists(i => i.Name == name)
        || Declared.Animals.Exists(a => a.Name == name)
        || Declared.Pickups.Exists(p => p.Name == name);

    /// <summary>Counts a copy of the site, names it after the site when the map did not, and passes on the names the copy and its named pieces take.</summary>
    void CheckSiteCopy(Piece p, SiteDecl s, Action<string, string> name)
    {
        s.Copies++;
        if (p.Name == null)
        {
            // This counts the place pieces of this site, up to and including p, that are unnamed
            // or were named here. For mill placed three times with the second named "west" by the
            // map, the third gets mill_2.
            int count = 0;
            foreach (var c in Declared.Map.Pieces)
            {
                // NamedBySite keeps copies named on an earlier call in the count, so the result
                // does not depend on which copies have been named yet.
                if (c.Kind == "place" && c.Structure == s.Name && (c.Name == null || c.NamedBySite))
                    count++;
                if (ReferenceEquals(c, p))
                    break;
            }
            p.Name = $"{s.Name}_{count}";
            p.NamedBySite = true;
        }
        // The copy's own name is taken as a zone, matching the zone PlaceSite lays over the whole
        // copy.
        name(p.Name, "zone");
        foreach (var e in s.Pieces)
        {
            // Named pieces of these kinds take the name CopyName makes from the copy and the
            // piece; other kinds reserve no name.
            if (e.Name != null && (e.Kind == "zone" || e.Kind == "mark" || e.Kind == "keeper" || e.Kind == "generator" || e.Kind == "label" || e.Kind == "screen"))
                name(CopyName(p.Name, e.Name), e.Kind);
        }
    }

    /// <summary>The site's blocks as a structure of its own size: its fills and stairs.</summary>
    StructureDecl SiteStructure(SiteDecl s)
    {
        // The box runs from 0 to size - 1 on each side, in the site's own unturned coordinates.
        var structure = new StructureDecl
        {
            Name = "site " + s.Name,
            MinX = 0, MinY = 0, MinZ = 0,
            MaxX = s.SizeX - 1, MaxY = s.SizeY - 1, MaxZ = s.SizeZ - 1,
        };
        foreach (var c in s.Pieces)
        {
            if (c.Kind == "fill" || c.Kind == "stairs")
                structure.Pieces.Add(c);
        }
        return structure;
    }

    /// <summary>Builds one copy of a site into the map: its blocks turned to its facing, its zones, scatters and structures; marks and standing pieces wait for later.</summary>
    void PlaceSite(GameMap map, Definitions defs, Piece p, SiteDecl s)
    {
        int quarters = (int)p.Facing;
        // The footprint is turned so the origin below centres the copy on the x and z it was
        // placed at.
        var (across, along) = Footprint(s, quarters);
        int baseY = p.Y;
        if (p.OnGround)
        {
            // A negative ground means there is no ground under the middle, which is an error
            // rather than a default height.
            int ground = map.GroundAt(p.X, p.Z);
            if (ground < 0)
                throw PieceFail(p, "at", $"place \"{p.Structure}\" at {{ {p.X}, {p.Z} }} has no ground under its middle: give its height, at = {{ {p.X}, 20, {p.Z} }}, or put it on the ground");
            baseY = ground + 1;
        }
        // The origin is the placed point minus half the turned footprint: 10 across at x = 50
        // gives an origin of 45 and columns 45 to 54.
        var scope = new SiteScope(s.SizeX, s.SizeY, s.SizeZ, quarters, p.X - across / 2, baseY, p.Z - along / 2);
        var world = map.World;
        // The copy must fit whole inside the world on every side; nothing is clipped.
        if (scope.OriginX < 0 || scope.OriginZ < 0 || scope.OriginX + across > world.SizeX || scope.OriginZ + along > world.SizeZ || baseY < 0 || baseY + s.SizeY > world.SizeY)
            throw PieceFail(p, "at", $"place \"{p.Structure}\" at {{ {p.X}, {p.Z} }}: the site ({across} across, {s.SizeY} up, {along} along, standing at height {baseY}) does not fit in the map, which is {world.SizeX} across, {world.SizeY} up and {world.SizeZ} along");
        if (p.OnGround && s.Level)
        {
            // The footing is the value read one below the base at the copy's middle and is passed
            // on to LayFooting with the turned footprint.
            ulong footing = map.Asking.Value(p.X, baseY - 1, p.Z);
            LayFooting(map, scope.OriginX, scope.OriginZ, across, along, baseY, footing);
        }

        // The site's fills and stairs are compiled into a recipe of box fills and single cells,
        // and each one is mapped through the scope.
        foreach (var step in StructureMap(SiteStructure(s), defs).Recipe.Steps)
        {
            switch (step.Kind)
            {
                case MapRecipe.StepKind.Fill:
                {
                    // Turning can swap which corner is smaller, so Fill gets the per-axis minimum
                    // and maximum; each block value is turned by the same quarters.
                    var from = scope.ToWorld(step.X0, step.Y0, step.Z0);
                    var to = scope.ToWorld(step.X1, step.Y1, step.Z1);
                    map.Fill(Math.Min(from.X, to.X), Math.Min(from.Y, to.Y), Math.Min(from.Z, to.Z),
                        Math.Max(from.X, to.X), Math.Max(from.Y, to.Y), Math.Max(from.Z, to.Z),
                        TurnedValue(defs, step.Value, quarters));
                    break;
                }
                case MapRecipe.StepKind.Cells:
                    foreach (var cell in step.Cells)
                    {
                        var at = scope.ToWorld(cell.X, cell.Y, cell.Z);
                        map.Set(at.X, at.Y, at.Z, TurnedValue(defs, cell.Value, quarters));
                    }
                    break;
            }
        }

        // Index equals the copy's position in map.Sites, because it is added there at the end.
        var placed = new SiteCopy { Name = p.Name, Site = s.Name, Scope = scope, Wakes = s.Wakes, Index = map.Sites.Count };
        var effects = (s.Building == false ? ZoneEffect.NoBuild : ZoneEffect.None)
            | (s.Breaking == false ? ZoneEffect.NoBreak : ZoneEffect.None);
        // A teamless zone covering the whole copy carries the site's no-build and no-break effects
        // under the copy's name.
        map.Zones.Add(new Zone { Name = p.Name, Tag = s.Name, Team = -1, Copy = true, Min = scope.Min, Max = scope.Max, Effects = effects });

        foreach (var y in s.Pieces)
        {
            switch (y.Kind)
            {
                case "zone":
                {
                    var from = scope.ToWorld(y.X, y.Y, y.Z);
                    var to = scope.ToWorld(y.X2, y.Y2, y.Z2);
                    // A site zone takes its own effects plus the site's, keeps its air only when
                    // that is not empty, and gets a block id only when it shows as a pool.
                    map.Zones.Add(new Zone
                    {
                        Name = CopyName(p.Name, y.Name),
                        Tag = y.Tag,
                        Team = -1,
                        Effects = y.Effects | effects,
                        Hurt = y.Hurt,
                        Heal = y.Heal,
                        Min = new Cell(Math.Min(from.X, to.X), Math.Min(from.Y, to.Y), Math.Min(from.Z, to.Z)),
                        Max = new Cell(Math.Max(from.X, to.X), Math.Max(from.Y, to.Y), Math.Max(from.Z, to.Z)),
                        Air = y.Air is { Empty: false } ? y.Air : null,
                        Show = y.Show,
                        Colour = y.Colour,
                        Block = y.Show == ZoneShow.Pool ? defs.Block(y.Block).Id : (ushort)0,
                        Shown = y.Shown,
                    });
                    break;
                }
                case "scatter":
                {
                    // An everywhere scatter spans the site from 0 to size - 1 on each side, turned
                    // to world corners like a boxed one.
                    var from = scope.ToWorld(y.Everywhere ? 0 : y.X, y.Everywhere ? 0 : y.Y, y.Everywhere ? 0 : y.Z);
                    var to = scope.ToWorld(y.Everywhere ? s.SizeX - 1 : y.X2, y.Everywhere ? s.SizeY - 1 : y.Y2, y.Everywhere ? s.SizeZ - 1 : y.Z2);
                    var scatter = new Piece { Kind = "scatter", Line = y.Line, Kinds = y.Kinds, On = y.On, OneIn = y.OneIn, Seed = y.Seed, Used = true };
                    scatter.X = Math.Min(from.X, to.X);
                    scatter.Y = Math.Min(from.Y, to.Y);
                    scatter.Z = Math.Min(from.Z, to.Z);
                    scatter.X2 = Math.Max(from.X, to.X);
                    scatter.Y2 = Math.Max(from.Y, to.Y);
                    scatter.Z2 = Math.Max(from.Z, to.Z);
                    Scatter(map, defs, scatter);
                    break;
                }
                case "place":
                {
                    // A nested structure on the ground is handed height 0 with OnGround kept, and
                    // its facing is turned by the copy's quarters.
                    var at = scope.ToWorld(y.X, y.OnGround ? 0 : y.Y, y.Z);
                    PlaceStructure(map, defs, new Piece
                    {
                        Kind = "place", Line = y.Line, Structure = y.Structure, Used = true,
                        X = at.X, Y = at.Y, Z = at.Z, OnGround = y.OnGround,
                        Facing = (Facing)scope.FacingToWorld((int)y.Facing),
                    });
                    break;
                }
                case "mark":
                    // Marks wait until later so their spot is found against the map's finished
                    // blocks.
                    siteMarks.Add((placed, y));
                    break;
                case "keeper":
                case "generator":
                case "effect":
                case "label":
                    siteStanding.Add((placed, y));
                    break;
                case "screen":
                    LaySiteScreen(map, defs, placed, y);
                    break;
            }
        }
        map.Sites.Add(placed);
    }

    /// <summary>Where a piece of a copy stands in the world: on the ground means on the first solid block found going down through the copy.</summary>
    static Cell SiteSpot(GameMap map, SiteCopy copy, Piece p)
    {
        // Pieces not on the ground convert directly. Otherwise the search starts at the copy's top
        // layer and goes down until a solid block. With base 4 and solid ground at 3 and nothing
        // above it, the result is height 4; with nothing solid, the search stops at base - 2 and
        // gives base - 1.
        if (!p.OnGround)
            return copy.Scope.ToWorld(p.X, p.Y, p.Z);
        var top = copy.Scope.ToWorld(p.X, copy.Scope.SizeY - 1, p.Z);
        int y = top.Y;
        while (y >= copy.Scope.BaseY - 1 && !map.SolidAt(top.X, y, top.Z))
            y--;
        return new Cell(top.X, y + 1, top.Z);
    }

    void LaySiteMarks(GameMap map, Definitions defs)
    {
        foreach (var (copy, p) in siteMarks)
        {
            var at = SiteSpot(map, copy, p);
            // The spot is checked against the world, since a piece can resolve to a cell outside
            // it.
            if (!map.World.Inside(at))
                throw PieceFail(p, "at", $"mark \"{p.Name}\" of the copy {copy.Name} stands outside the map");
            // The 64-mark limit counts every mark already in the map, not only the marks of sites.
            if (map.Marks.Count >= 64)
                throw PieceFail(p, null, $"a map has at most 64 marks, and the copies of site {copy.Site} go past it");
            // Site marks belong to no team (-1) and take the copy-prefixed name.
            map.AddMark(CopyName(copy.Name, p.Name), at, defs.Block(p.Block).Id, -1, p.Use);
        }
    }

    void LaySiteStanding(GameMap map, Definitions defs)
    {
        foreach (var (copy, p) in siteStanding)
        {
            var at = SiteSpot(map, copy, p);
            // X and z are taken at the middle of the cell and y at its base, through Fix.
            long x = Fix.MiddleOf(at.X);
            long y = Fix.Of(at.Y);
            long z = Fix.MiddleOf(at.Z);
            if (p.Kind == "generator")
            {
                if (map.Generators.Count >= 32)
                    throw PieceFail(p, null, $"a map has at most 32 generators, and the copies of site {copy.Site} go past it");
                map.Generators.Add(new Generator
                {
                    Name = CopyName(copy.Name, p.Name), X = x, Y = y, Z = z,
                    Thing = defs.ThingIndex(p.Gives),
                    EveryMs = (int)Math.Round(p.Every * 1000),
                    Holds = p.Holds,
                });
            }
            else if (p.Kind == "keeper")
            {
                if (map.Keepers.Count >= 16)
                    throw PieceFail(p, null, $"a map has at most 16 keepers, and the copies of site {copy.Site} go past it");
                // A keeper's yaw comes from its own facing turned by the copy, so it turns with
                // the site.
                map.Keepers.Add(new Keeper
                {
                    Name = CopyName(copy.Name, p.Name), X = x, Y = y, Z = z,
                    Yaw = (ushort)GameMap.Yaw((Facing)copy.Scope.FacingToWorld((int)p.Facing)),
                    Look = p.Look,
                    Menu = defs.MenuIndex(p.Menu),
                    Holds = KeeperHolds(defs, p),
                });
            }
            else if (p.Kind == "label")
            {
                LaySiteLabel(map, defs, copy, p, at);
            }
            else
            {
                int kind = defs.EffectIndex(p.Effect);
                // An unknown effect (index below 0) and an effect with no positive rate both fail
                // here.
                if (kind < 0 || defs.Effects[kind].Rate <= 0)
                    throw PieceFail(p, "kind", "effect: \"" + p.Effect + "\" lasts no time (rate = 0), so nothing would show at a place: give it a rate");
                if (map.World.Effects.Count >= 128)
                    throw PieceFail(p, null, "a map has at most 128 effects at places");
                map.World.Effects.Add(new PlacedEffect { Kind = kind, X = x, Y = y + 32768L, Z = z });
            }
        }
    }

    /// <summary>Asks the terrain to level the ground under every site copy placed on the ground whose site wants it level.</summary>
    void SiteLevels(Terrain t, MapDecl map)
    {
        foreach (var b in map.Pieces)
        {
            if (b.Kind != "place" || !b.OnGround) continue;
            var s = SiteNamed(b.Structure);
            if (s == null || !s.Level) continue;
            var (across, along) = Footprint(s, (int)b.Facing);
            // The radius is half the footprint's diagonal rounded up plus 2: 10 by 4 gives
            // sqrt(116) / 2 = 5.39, then 6, then 8.
            int radius = (int)Math.Ceiling(Math.Sqrt((double)across * across + (double)along * along) / 2) + 2;
            // Half the divisor is added before dividing so positive heights round to the nearest
            // whole block; the result is clamped to 0 to SizeY - 1.
            int height = (int)((t.HeightAt(b.X, b.Z) + 32768L) / 65536L);
            t.Levels.Add(new LevelPlace { X = b.X, Z = b.Z, Radius = radius, Height = Math.Max(0, Math.Min(map.SizeY - 1, height)) });
        }
    }
}
