using System.Diagnostics;
using System.Globalization;
using Vellevan.Api;
using Vellevan.Core;
using Vellevan.Drawing;
using Vellevan.Scripting;

/// <summary>The level's ground worked out here, as a run makes it: no game needed.</summary>
public static partial class LevelTool
{
    /// <summary>Why the work failed as a level's mistake, or null when it did not.</summary>
    static string Tried(Action work)
    {
        try { work(); return null; }
        catch (GameScriptException e) { return e.Error.ToString(); }
        catch (Exception e) when (e is InvalidOperationException || e is ArgumentException) { return e.Message; }
    }

    /// <summary>The same on a thread of its own with a 16 MB stack, the way the game reads a level.</summary>
    static string Deeply(Action work)
    {
        string why = null;
        var thread = new Thread(() => why = Tried(work), 16 * 1024 * 1024);
        thread.Start();
        thread.Join();
        return why;
    }

    /// <summary>The level's definitions as a run declares them.</summary>
    static Definitions DefsOf(LuaGame game, out Options options)
    {
        var info = new ModInfo();
        ((Mod)game).Describe(info);
        options = new Options(info, null);
        var defs = new Definitions();
        ((Mod)game).Define(defs, options);
        return defs;
    }

    /// <summary>The level's map as a run builds it, and its definitions.</summary>
    static GameMap MapOf(LuaGame game, out Definitions defs)
    {
        defs = DefsOf(game, out var options);
        return ((Mod)game).BuildMap(defs, options);
    }

    /// <summary>The level's ground (terrain { ... }) and its map; a level that does not load, or
    /// whose ground is not a terrain, is a problem.</summary>
    static Terrain GroundOf(string id, out GameMap map)
    {
        GameMap made = null;
        string why = Deeply(() => made = MapOf(new LuaGame("game", GameFile, File.ReadAllText(LevelFile(id)), LevelFolder.Anything(LevelDir(id))), out _));
        if (made == null) throw new Problem($"{id}: the level has a mistake, so its ground cannot be worked out: {why} (vellevan check)", 1);
        map = made;
        return made.World.Recipe?.Terrain ?? throw new Problem($"{id}: its ground is not made by terrain {{ ... }} but laid by its map's pieces, so it has no formulas, fields, lands or caves to ask about", 1);
    }

    static string HexColour(int colour) => "#" + (colour & 0xFFFFFF).ToString("X6", CultureInfo.InvariantCulture);

    /// <summary>The fields the ground names, "ground" (its height) first.</summary>
    static int FieldIndex(string id, Terrain t, string name)
    {
        if (name == "ground") return -1;
        int index = t.FieldNames.IndexOf(name);
        if (index >= 0) return index;
        var names = new List<string> { "ground" };
        names.AddRange(t.FieldNames);
        throw new Problem($"{id}'s ground has no field '{name}'{Suggest(name, names)}: its fields are {string.Join(", ", names)} (terrain {{ fields = {{ ... }} }})", 1);
    }

    /// <summary>A field at a column, in blocks: at the height given (fine, 65536 to a block), or at the ground.</summary>
    static double FieldValue(Terrain t, int field, int x, int z, long? y)
    {
        long ground = t.FineHeight(x, z);
        return (field < 0 ? ground : t.FieldAt(field, x, y ?? ground, z)) / 65536.0;
    }

    /// <summary>vellevan field name x z [y] [level]: a named field of the ground at a place.</summary>
    static int FieldCommand(List<string> args)
    {
        const string use = "vellevan field name x z [y] [level]: a field of the ground at a place, like vellevan field temperature 40 60 (field ground x z: the ground's height)";
        var at = new List<int>();
        for (int i = 1; i < args.Count && at.Count < 3 && int.TryParse(args[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out int n); i++) at.Add(n);
        if (args.Count < 3 || at.Count < 2 || args.Count > at.Count + 2) return Usage(use);
        string id = Level(args.Count > at.Count + 1 ? args[^1] : null);
        var t = GroundOf(id, out var map);
        int x = at[0], z = at[1];
        if (x < 0 || z < 0 || x >= map.World.SizeX || z >= map.World.SizeZ)
            throw new Problem($"{id}: {x}, {z} is outside the map, which is {map.World.SizeX} across and {map.World.SizeZ} along", 1);
        int field = FieldIndex(id, t, args[0]);
        double ground = t.FineHeight(x, z) / 65536.0;
        long? y = at.Count == 3 ? at[2] * 65536L : null;
        if (field < 0) Console.WriteLine($"{id} at {x}, {z}: the ground is {Num(ground)} high");
        else Console.WriteLine($"{id} at {x}, {z}, {(y == null ? $"at the ground there ({Num(ground)} high)" : $"at height {at[2]}")}: {args[0]} is {Num(FieldValue(t, field, x, z, y))}");
        return 0;
    }

    /// <summary>vellevan view --field name [level]: the map from above coloured by a field, blue
    /// (its least) to red (its most), nought as a dark line, the starts as white dots.</summary>
    static int FieldView(string named, string name)
    {
        string id = Level(named);
        var t = GroundOf(id, out var map);
        int field = FieldIndex(id, t, name);
        var world = map.World;
        var clock = Stopwatch.StartNew();
        int longer = Math.Max(world.SizeX, world.SizeZ);
        double step = (double)longer / Math.Min(RegionsSurvey, longer);
        int pw = Math.Max(1, (int)Math.Round(world.SizeX / step)), ph = Math.Max(1, (int)Math.Round(world.SizeZ / step));
        var values = new double[pw * ph];
        System.Threading.Tasks.Parallel.For(0, ph, row =>
        {
            for (int col = 0; col < pw; col++)
            {
                var (x, z) = Place(col, row, step, ph, world.SizeX, world.SizeZ);
                values[row * pw + col] = FieldValue(t, field, x, z, null);
            }
        });
        double least = double.MaxValue, most = double.MinValue;
        foreach (var v in values) { least = Math.Min(least, v); most = Math.Max(most, v); }
        var picture = new Picture(pw, ph);
        for (int p = 0; p < values.Length; p++)
        {
            int col = p % pw, row = p / pw;
            // A square whose right or lower neighbour lies on the other side of nought is on the line.
            bool nought = col + 1 < pw && values[p] >= 0 != values[p + 1] >= 0 || row + 1 < ph && values[p] >= 0 != values[p + pw] >= 0;
            var (r, g, b) = nought ? (20.0, 20.0, 20.0) : Ramp(most > least ? (values[p] - least) / (most - least) : 0.5);
            (picture.Rgba[p * 4], picture.Rgba[p * 4 + 1], picture.Rgba[p * 4 + 2], picture.Rgba[p * 4 + 3]) = ((byte)r, (byte)g, (byte)b, (byte)255);
        }
        StartDots(picture, map, step);
        Directory.CreateDirectory(LookDir(id));
        string output = Path.Combine(LookDir(id), "view-field-" + FilePart(name) + ".png");
        File.WriteAllBytes(output, Png.Encode(picture));
        Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0} from above (north up, {1} x {2}, a square every {3:0.#} blocks): blue is its least, {4}, red its most, {5}; a dark line where it is nought",
            field < 0 ? "the ground's height" : "the field " + name, pw, ph, step, Num(least), Num(most)) + (map.Spawns.Count > 0 ? "; white dots are the starts" : ""));
        Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "  {0} ({1:0.0} s)", output, clock.Elapsed.TotalSeconds));
        return 0;
    }
}
