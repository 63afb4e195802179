using Lua;
using Vellevan.Api;
using Vellevan.Core;

namespace Vellevan.Scripting;

public sealed partial class LuaGame : Mod, ISiteMaker, ISiteRules
{
    /// <summary>The rules of one copy of a site, run from the site's file; null for a copy of no site of this level.</summary>
    public Mod Wake(IMatch match, SiteCopy copy)
    {
        var s = Declared.Sites.Find(x => x.Name == copy.Site);
        return s == null ? null : new LuaGame(this, s, copy) { match = match };
    }

    /// <summary>A copy's own game: the site's file run again with its declarations passed over, so only its rules are kept.</summary>
    private LuaGame(LuaGame level, SiteDecl site, SiteCopy copy)
    {
        this.level = level;
        this.site = site;
        this.copy = copy;
        Id = level.Id;
        Source = level.Source;
        Folder = level.Folder?.ForSite(site.Name);
        Declared = level.Declared;
        maps = level.maps;
        paths = level.paths;
        script = new Script(level.script.FileName(0), 1000000L, 16777216L);
        for (int i = 1; i <= site.File; i++) script.AddFile(level.script.FileName(i));
        script.Current = site.File;
        ScriptError failed = script.Compile(site.Text, out LuaValue body, site.File);
        if (failed == null) { Language(); failed = script.Run(body); }
        loading = false;
        if (failed != null) throw new GameScriptException(failed);
    }

    void SiteLanguage() => SiteDeclarations();

    /// <summary>A name of the level's as a site's script knows it: its own things without the site's name before them.</summary>
    string ShownName(string name) =>
        site != null && name != null && name.StartsWith(site.Name + ".", StringComparison.Ordinal) ? name.Substring(site.Name.Length + 1) : name;

    /// <summary>The name a script means: in a site, its own thing of that name when there is one, else the level's.</summary>
    string Named(string name, Func<string, bool> known, string what)
    {
        if (site == null || name == null) return name;
        if (name.IndexOf('.') >= 0) throw new ScriptFail($"{what}: \"{name}\": a site names its own things and the level's plainly (\"{name.Substring(name.IndexOf('.') + 1)}\")");
        return known(site.Name + "." + name) ? site.Name + "." + name : name;
    }

    /// <summary>A place's name in the map: a copy's own places are named after the copy.</summary>
    string PlaceName(string name) => copy != null ? CopyName(copy.Name, name) : name;

    string ShownPlace(string name) =>
        copy != null && name.StartsWith(copy.Name + ".", StringComparison.Ordinal) ? name.Substring(copy.Name.Length + 1) : name;

    bool OwnZone(Zone z) => copy == null || z.Name == copy.Name || z.Name.StartsWith(copy.Name + ".", StringComparison.Ordinal);

    /// <summary>Whether a player is one this game acts on: anyone for the level, those inside it for a copy.</summary>
    bool InSite(IMatchPlayer p) => copy == null || copy.Scope.Holds(new Cell(Fix.Cell(p.X), Fix.Cell(p.Y), Fix.Cell(p.Z)));

    /// <summary>Refuses a place outside the map, or outside the copy a site's rules run in.</summary>
    void Within(long x, long y, long z, string what)
    {
        var w = match.Map.World;
        var c = new Cell(Fix.Cell(x), Fix.Cell(y), Fix.Cell(z));
        if (!w.Inside(c))
            throw new ScriptFail($"{what}: {{ {c.X}, {c.Y}, {c.Z} }} is outside the map, which is {w.SizeX} across, {w.SizeY} up and {w.SizeZ} along", 0);
        if (copy != null && !copy.Scope.Holds(c))
            throw new ScriptFail($"{what}: {{ {c.X}, {c.Y}, {c.Z} }} is outside this site: a site's rules act inside it", 0);
    }

    /// <summary>A cell the copy's script names in its own cells, as the map's cell.</summary>
    Cell SiteCell(int x, int y, int z, string what)
    {
        if (!copy.Scope.Inside(x, y, z))
            throw new ScriptFail($"{what}: {{ {x}, {y}, {z} }} is outside the site, which is {copy.Scope.SizeX} across, {copy.Scope.SizeY} up and {copy.Scope.SizeZ} along", 0);
        return copy.Scope.ToWorld(x, y, z);
    }

    (long X, long Y, long Z) SitePlace(string named, string what)
    {
        var map = match.Map;
        string name = PlaceName(named);
        if (map.FindZone(name) is { } zone) return ZoneFloor(zone);
        if (map.FindGenerator(name) is { } g) return (g.X, g.Y, g.Z);
        if (map.FindKeeper(name) is { } k) return (k.X, k.Y, k.Z);
        var names = new List<string>();
        foreach (var z in map.Zones) if (z.Name.StartsWith(copy.Name + ".", StringComparison.Ordinal)) names.Add(ShownPlace(z.Name));
        throw new ScriptFail($"{what}: the site has no place named \"{named}\"{Words.Suggest(named, names)}; its places are {(names.Count > 0 ? Words.List(names) : "none")}", 0);
    }

    (long X, long Y, long Z) SiteTablePlace(int x, int? y, int z, string what)
    {
        var column = SiteCell(x, 0, z, what);
        int at = y ?? match.Map.GroundAt(column.X, column.Z) + 1 - copy.Scope.BaseY;
        var c = SiteCell(x, at, z, what);
        return (Fix.MiddleOf(c.X), Fix.Of(c.Y), Fix.MiddleOf(c.Z));
    }

    (long X, long Y, long Z) SitePointPlace(double x, double? y, double z, string what)
    {
        var column = SiteCell((int)Math.Floor(x), 0, (int)Math.Floor(z), what);
        double at = y ?? match.Map.GroundAt(column.X, column.Z) + 1 - copy.Scope.BaseY;
        SiteCell((int)Math.Floor(x), (int)Math.Floor(at), (int)Math.Floor(z), what);
        return copy.Scope.ToWorldFix(Fix.PlaceFrom(x), Fix.PlaceFrom(at), Fix.PlaceFrom(z));
    }

    /// <summary>A cell's value turned by quarters, when its shape faces a way.</summary>
    static ulong TurnedValue(Definitions defs, ulong value, int quarters)
    {
        int shape = BlockValue.Shape(value), turn = BlockValue.Turn(value);
        var def = shape == 0 ? defs.Shape(defs.Block(BlockValue.Kind(value)).ShapeOf(BlockValue.State(value))) : defs.Shape(shape);
        if (def == null || def.Way == ShapeWay.None) return value;
        int turned = Shapes.Valid(Shapes.Turn(Shapes.FacingOf(turn) + quarters, Shapes.AttitudeOf(turn)), def.Tall);
        return value & ~(15UL << 24) | (ulong)turned << 24;
    }

    /// <summary>Where the animals of a site's herd stand in a copy, each found as the map's herds are.</summary>
    IEnumerable<(long, long, long)> SiteHerd(GameMap map, Definitions defs, SiteCopy copy, Piece p)
    {
        var walker = new Walker(map.Asking, defs.Animals[defs.AnimalIndex(p.Animal)], false);
        var c = copy.Scope.ToWorld(p.X, p.OnGround ? 0 : p.Y, p.Z);
        var herd = new Piece { X = c.X, Y = c.Y, Z = c.Z, OnGround = p.OnGround, Scatter = p.Scatter };
        for (int n = 0; n < p.Count; n++)
        {
            int x = herd.X, z = herd.Z, y = 0;
            bool stands = false;
            for (int tries = 0; tries <= HerdTries && !stands; tries++)
            {
                if (n > 0 || tries > 0) Scatter(herd, n, tries, out x, out z);
                stands = StandsIn(in walker, map, herd, x, z, out y);
            }
            // As the map's herds do, it falls back to the herd's own cell.
            if (!stands) stands = StandsIn(in walker, map, herd, x = herd.X, z = herd.Z, out y);
            if (stands) yield return (Fix.MiddleOf(x), Fix.Of(y), Fix.MiddleOf(z));
        }
    }

    static int SoundReturn(LuaFunctionExecutionContext ctx) => ctx.Return();
    static int SoundReturn(LuaFunctionExecutionContext ctx, LuaValue value) => ctx.Return(value);
}
