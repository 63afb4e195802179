using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Vellevan.Api;
using Vellevan.Core;
using Vellevan.Scripting;

/// <summary>
/// Takes the pictures a level shows: the whole map from high above (from the south and
/// from the north), its middle close from above, a zone, a box, the view from each start
/// at a player's eye height, a character standing at a start, and the first animal of a
/// kind on the map.
/// 
/// A picture is taken only after the level passes the check, and the map is read from
/// the same script and folder a run loads (`LuaGame`).
/// </summary>
public static partial class LevelTool
{
    static int GuideFind(List<GuideSubject> subjects, string name)
    {
        var names = LanguageNames();
        var texts = GuideTexts(subjects);
        var subject = Explaining(subjects, texts, name);
        if (subject == null)
            throw new Problem("no subject of the guide explains '" + name + "'" + Suggest(name, names) + ": it is not a name of the language (only the names the guide explains exist)", 1);
        var lined = new List<(int M, string Line)>();
        Explains(texts[subject.Name], name, lined);
        var hits = lined.Where(l => !l.Line.StartsWith("#")).Select((l, i) => (l.M, l.Line, I: i)).ToList();
        // lesser mentions are shown only when there is no strong one
        if (hits.Exists(l => l.M >= 10)) hits.RemoveAll(l => l.M < 10);
        var shown = hits.OrderByDescending(l => l.M).ThenBy(l => l.I).Take(3);
        Console.WriteLine(name + " is explained in the subject " + subject.Name + " (" + subject.Title + "): vellevan guide " + subject.Name);
        foreach (var h in shown) Console.WriteLine("  " + h.Line.Trim());
        return 0;
    }

    static string GamePlace => Path.Combine(home, ".tool", GamePlaceName);

    static string ShotsDir(string id) => Path.Combine(LookDir(id), ".shots");

    static string Num(double d) => d.ToString("0.###", CultureInfo.InvariantCulture);

    static string Size(int w, int h) => w.ToString(CultureInfo.InvariantCulture) + "x" + h.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Where a point is, as three comma-joined numbers. Anything that is not three numbers
    /// of at most 100000 reads as nothing (`null`) rather than as the wrong place.
    /// </summary>
    static BlockPlace? Place(string text)
    {
        var t = (text ?? "").Split(',');
        if (t.Length != 3) return null;
        double[] d = new double[3];
        // Each of the three parts must parse as an invariant-culture number; NaN or a magnitude
        // over 100000 fails the whole point, so "1,2" or "1,2,3,4" also give null.
        for (int i = 0; i < 3; i++) if (!double.TryParse(t[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out d[i]) || double.IsNaN(d[i]) || Math.Abs(d[i]) > 100000) return null;
        return new BlockPlace(d[0], d[1], d[2]);
    }

    /// <summary>
    /// A picture's own size - `1280x720`, each side at least 180 and at most 1920 pixels,
    /// and no more than 2,073,600 pixels in all.
    /// </summary>
    static bool PictureSize(string text, out int w, out int h)
    {
        w = h = 0;
        var t = (text ?? "").ToLowerInvariant().Split('x');
        // NumberStyles.None refuses signs, spaces and decimals, so "-1x720" and " 1280x720" both
        // fail. The long product keeps w * h from overflowing before the 2,073,600 test.
        return t.Length == 2
            && int.TryParse(t[0], NumberStyles.None, CultureInfo.InvariantCulture, out w) && int.TryParse(t[1], NumberStyles.None, CultureInfo.InvariantCulture, out h)
            && Math.Min(w, h) >= LeastShotHeight && Math.Max(w, h) <= MostShotWidth && (long)w * h <= 2073600;
    }

    /// <summary>
    /// A word or a name reduced to the characters a file's name is made of - lower-case
    /// letters, digits, underscores and dashes, a dash where any other character was, at
    /// most 40 long. A name that keeps none of them makes "x".
    /// </summary>
    static string FilePart(string name)
    {
        var s = new StringBuilder();
        foreach (var c in (name ?? "").ToLowerInvariant())
            s.Append((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_' || c == '-' ? c : '-');
        var t = s.ToString().Trim('-');
        return t.Length == 0 ? "x" : (t.Length <= 40 ? t : t.Substring(0, 40));
    }

    static string Field(string name) => (name ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');

    /// <summary>
    /// Which way a bearing in degrees points, to one of eight (north, north-east, ...),
    /// 0 being north and 90 east.
    /// </summary>
    static string Compass(double degrees)
    {
        string[] names = { "north", "north-east", "east", "south-east", "south", "south-west", "west", "north-west" };
        // The double modulo brings any bearing, negative or above 360, into 0..360: -90 becomes
        // 270 and 725 becomes 5.
        var d = ((degrees % 360) + 360) % 360;
        // the eight sectors are 45 degrees wide, starting at north
        int i = ((int)Math.Round(d / 45)) % 8;
        return names[i];
    }

    /// <summary>
    /// Whether the whole box can be drawn from above as `Above` sees it, from the south
    /// and from the north: each of its four corners at its floor lies within `FarAcross`
    /// across and `FarStraight` straight from the eye.
    /// </summary>
    static bool FitsWhole(BlockPlace min, BlockPlace max, int w, int h)
    {
        var at = (min + max) * 0.5;
        // Both eyes Above may use are tested, the south one (bearing 0) and the north one (bearing
        // 180), with the same 60 degree tilt and 1.08 margin, so a map that fits here
        // fits in both pictures.
        foreach (bool high in new[] { false, true })
        {
            var up = Way(high ? 180 : 0, 60);
            // The eye stands at least 8 back, matching Above, so this test and the picture agree
            // on where the eye is.
            var eye = at - up * Math.Max(8, Back(min, max, at, up, MapView, (double)w / h, 1.08));
            for (int i = 0; i < 4; i++)
            {
                // Bits 0 and 1 of i pick the four floor corners: 0 is (min.X, min.Z), 1 is (max.X,
                // min.Z), 2 is (min.X, max.Z), 3 is (max.X, max.Z).
                double cx = (i & 1) == 0 ? min.X : max.X, cz = (i & 2) == 0 ? min.Z : max.Z;
                double across = Math.Sqrt((cx - eye.X) * (cx - eye.X) + (cz - eye.Z) * (cz - eye.Z));
                double straight = Math.Sqrt(across * across + (eye.Y - min.Y) * (eye.Y - min.Y));
                if (across > FarAcross || straight > FarStraight) return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Reads a level's map for its pictures, once the level passes the check, and the box
    /// of cells its land fills. A map made as it is walked is sampled: whole where it fits
    /// in one picture, else the land round its starts.
    /// </summary>
    static Looked Look(string id, string site = null)
    {
        string text = File.ReadAllText(LevelFile(id));
        // The check runs before the script is loaded here, so a level that fails it never has its
        // map built or pictured.
        var check = RunCheck(id, text);
        if (!check.Ok)
        {
            Report(id, check, false, false);
            throw new Problem("no pictures were taken: the level must pass the check first. Repair the mistakes, then ask again.", 1);
        }
        var looked = new Looked { Id = id };
        string why = null;
        // the script runs on a thread of its own with a deep stack
        var reader = new Thread(() =>
        {
            try
            {
                LuaGame game = new LuaGame("game", GameFile, text, new LevelFolder(LevelDir(id)));
                if (site != null) game = game.SiteTrial(site);
                Mod mod = game;
                var info = new ModInfo();
                mod.Describe(info);
                var options = new Options(info, null);
                looked.Defs = new Definitions();
                mod.Define(looked.Defs, options);
                looked.Map = mod.BuildMap(looked.Defs, options);
            }
            catch (GameScriptException scriptError)
            {
                why = scriptError.Error.ToString();
            }
            catch (Exception error) when (error is InvalidOperationException || error is ArgumentException)
            {
                why = error.Message;
            }
        }, 16 * 1024 * 1024);
        reader.Start();
        reader.Join();
        if (looked.Map is null) throw new Problem(id + ": the level's map could not be read: " + why, 1);

        var world = looked.Map.World;
        // The bounds start inverted so the first filled cell found sets all six of them. X0 > X1
        // afterwards means nothing was found.
        looked.X0 = looked.Y0 = looked.Z0 = int.MaxValue;
        looked.X1 = looked.Y1 = looked.Z1 = int.MinValue;
        if (world.Lazy)
        {
            var terrain = world.Recipe?.Terrain;
            // The sample step is at least 4 cells, and grows with the larger side so about 128
            // samples run along it: a 1024-wide map is sampled every 8 cells.
            int step = Math.Max(4, Math.Max(world.SizeX, world.SizeZ) / 128);
            int top = 1;
            for (int x = 0; x < world.SizeX; x += step)
                for (int z = 0; z < world.SizeZ; z += step)
                    top = Math.Max(top, terrain is null ? looked.Map.GroundAt(x, z) : (int)Math.Ceiling(terrain.FineHeight(x, z) / 65536d));
            // The test box goes one cell above the highest sample, so the tallest land is not cut
            // off.
            if (FitsWhole(new BlockPlace(0, 0, 0), new BlockPlace(world.SizeX, top + 1, world.SizeZ), ShotWidth, ShotHeight))
            {
                looked.X0 = 0;
                looked.X1 = world.SizeX - 1;
                looked.Z0 = 0;
                looked.Z1 = world.SizeZ - 1;
                looked.Y0 = 0;
                looked.Y1 = top;
                looked.Whole = looked.Any = true;
                return looked;
            }
            foreach (var spawn in looked.Map.Spawns)
            {
                int sx = Fix.Cell(spawn.X);
                int sz = Fix.Cell(spawn.Z);
                // Each start adds the land 64 cells round it, clipped to the map, to the box.
                looked.X0 = Math.Min(looked.X0, Math.Max(0, sx - 64));
                looked.X1 = Math.Max(looked.X1, Math.Min(world.SizeX - 1, sx + 64));
                looked.Z0 = Math.Min(looked.Z0, Math.Max(0, sz - 64));
                looked.Z1 = Math.Max(looked.Z1, Math.Min(world.SizeZ - 1, sz + 64));
            }
            // No starts left the bounds inverted; the corner of at most 129 by 129 cells at the
            // origin is used instead.
            if (looked.X0 > looked.X1)
            {
                looked.X0 = 0;
                looked.X1 = Math.Min(world.SizeX - 1, 128);
                looked.Z0 = 0;
                looked.Z1 = Math.Min(world.SizeZ - 1, 128);
            }
            looked.Y0 = 0;
            looked.Y1 = 1;
            // Heights are sampled every 4 cells in the box, so a narrow peak between samples can
            // rise above Y1.
            for (int x = looked.X0; x <= looked.X1; x += 4)
                for (int z = looked.Z0; z <= looked.Z1; z += 4)
                    looked.Y1 = Math.Max(looked.Y1, looked.Map.GroundAt(x, z));
            looked.Any = true;
            return looked;
        }
        // A map that is built at once is scanned whole; any nonzero cell counts as filled.
        for (int y = 0; y < world.SizeY; y++)
            for (int z = 0; z < world.SizeZ; z++)
                for (int x = 0; x < world.SizeX; x++)
                {
                    if (world.Get(x, y, z) == 0) continue;
                    looked.Any = true;
                    if (x < looked.X0) looked.X0 = x;
                    if (x > looked.X1) looked.X1 = x;
                    if (y < looked.Y0) looked.Y0 = y;
                    if (y > looked.Y1) looked.Y1 = y;
                    if (z < looked.Z0) looked.Z0 = z;
                    if (z > looked.Z1) looked.Z1 = z;
                }
        // With no filled cell the box is the whole floor at height 0, so later views still have a
        // place to look at.
        if (!looked.Any)
        {
            looked.X0 = looked.Y0 = looked.Z0 = 0;
            looked.X1 = world.SizeX - 1;
            looked.Y1 = 0;
            looked.Z1 = world.SizeZ - 1;
        }
        return looked;
    }

    /// <summary>
    /// How far back from the middle along `forward` the eye must stand for all eight
    /// corners of the box to lie within a view of `fov` degrees high, narrowed by `margin`.
    /// </summary>
    static double Back(BlockPlace min, BlockPlace max, BlockPlace middle, BlockPlace forward, double fov, double aspect, double margin)
    {
        forward = forward.Unit;
        // The right axis is level, from up crossed with forward. When looking straight up or down
        // that cross product vanishes, so +X is used instead.
        var right = new BlockPlace(0, 1, 0).Cross(forward);
        right = right.Length < 1e-6 ? new BlockPlace(1, 0, 0) : right.Unit;
        var up = forward.Cross(right).Unit;
        // tan of half the field, divided by the margin: a margin of 1.08 shrinks the usable view
        // so the box keeps a border.
        double tanHigh = Math.Tan(fov / 2 * Math.PI / 180) / margin;
        double tanWide = tanHigh * aspect;
        double back = 0;
        for (int i = 0; i < 8; i++)
        {
            var corner = new BlockPlace((i & 1) == 0 ? min.X : max.X, (i & 2) == 0 ? min.Y : max.Y, (i & 4) == 0 ? min.Z : max.Z) - middle;
            double across = Math.Abs(corner.Dot(right));
            double high = Math.Abs(corner.Dot(up));
            double ahead = corner.Dot(forward);
            // A corner needs the eye back far enough that its offset over its distance fits the
            // half-field tangent. A corner ahead of the middle needs less, one behind it more.
            // back never drops below 0.
            back = Math.Max(back, Math.Max(across / tanWide - ahead, high / tanHigh - ahead));
        }
        return back;
    }

    /// <summary>
    /// The way a bearing (0 north, 90 east) looks, tipped `down` degrees below level.
    /// </summary>
    static BlockPlace Way(double yaw, double down)
    {
        double y = yaw * Math.PI / 180;
        double d = down * Math.PI / 180;
        // Bearing 0 gives +Z, 90 gives +X; a positive down gives a negative Y.
        return new BlockPlace(Math.Sin(y) * Math.Cos(d), -Math.Sin(d), Math.Cos(y) * Math.Cos(d));
    }

    /// <summary>
    /// Lifts an eye out of solid cells, by at most 24.
    /// </summary>
    static BlockPlace Open(World w, BlockPlace eye)
    {
        // The eye is lifted a cell at a time while its cell is solid, and stops after 24 tries
        // even if it is still inside solid cells.
        for (int i = 0; i < 24 && w.Solid((int)Math.Floor(eye.X), (int)Math.Floor(eye.Y), (int)Math.Floor(eye.Z)); i++)
            eye.Y++;
        return eye;
    }

    /// <summary>
    /// 4096 units make a full turn, so 1024 is 90 degrees (east).
    /// </summary>
    static double Yaw(ushort yaw) => yaw * 360d / 4096d;

    static BlockPlace Feet(long x, long y, long z) => new BlockPlace(Fix.ToFloat(x), Fix.ToFloat(y), Fix.ToFloat(z));

    static Shot View(string file, string what, BlockPlace eye, BlockPlace at, double fov, int w, int h)
    {
        return new Shot("view", file, what)
            .With("eye=" + eye.ToString())
            .With("at=" + at.ToString())
            .With("fov=" + Num(fov))
            .With("size=" + Size(w, h));
    }

    static Shot Above(Looked l, string dir, bool north, int w, int h)
    {
        var min = new BlockPlace(l.X0, l.Y0, l.Z0);
        // The high corner is one past the last filled cell so the box covers the whole of that
        // cell.
        var max = new BlockPlace(l.X1 + 1, l.Y1 + 1, l.Z1 + 1);
        var at = (min + max) * 0.5;
        var way = Way(north ? 180 : 0, 60);
        double back = Math.Max(8, Back(min, max, at, way, MapView, (double)w / h, 1.08));
        // The text says only part is shown when the map is built as it is walked and did not fit
        // whole.
        string what = l.Map.World.Lazy && !l.Whole
            ? $"the land round its starts (the map, {l.Map.World.SizeX} x {l.Map.World.SizeZ}, is too wide to be seen whole from one eye: --from x,y,z --at x,y,z for any part)"
            : "the whole map";
        string side = north
            ? " from high above and a little to the north, looking south (the haze held at nought, so nothing far is washed out)"
            : " from high above and a little to the south, looking north (the haze held at nought, so nothing far is washed out)";
        return View(Path.Combine(dir, north ? "view-above-north.png" : "view-above.png"), what + side, at - way * back, at, MapView, w, h).With("clear");
    }

    static Shot Middle(Looked l, string dir, int w, int h)
    {
        // The middle cell rounds up: cells 0..9 give 5.
        int x = (l.X0 + l.X1 + 1) / 2;
        int z = (l.Z0 + l.Z1 + 1) / 2;
        // The column is clamped into the map before GroundAt. A negative ground, read here as
        // none, falls back to the box's mid height.
        int ground = l.Map.GroundAt(Math.Max(0, Math.Min(l.Map.World.SizeX - 1, x)), Math.Max(0, Math.Min(l.Map.World.SizeZ - 1, z)));
        var at = new BlockPlace(x, ground >= 0 ? ground + 1 : (l.Y0 + l.Y1 + 1) / 2d, z);
        double span = Math.Max(l.X1 - l.X0 + 1, l.Z1 - l.Z0 + 1);
        // The eye stands 30% of the wider side back, kept between 10 and 36 cells.
        double back = Math.Max(10, Math.Min(36, span * 0.3));
        var way = Way(0, 62);
        return View(Path.Combine(dir, "view-middle.png"),
            "the middle of the map (x " + x.ToString(CultureInfo.InvariantCulture) + ", z " + z.ToString(CultureInfo.InvariantCulture) + ") from close above, a little to the south (the haze held at nought)",
            at - way * back, at, 50, w, h).With("clear");
    }

    /// <summary>
    /// What a player sees from a start: at eye height, looking the way the start faces.
    /// The file is named after the start, or its number where it has no name or where the
    /// name is taken already.
    /// </summary>
    static Shot FromStart(Looked l, string dir, Spawn s, int number, HashSet<string> names, int w, int h)
    {
        string name = s.Name ?? "";
        string part = name.Length == 0
            ? number.ToString(CultureInfo.InvariantCulture)
            : FilePart(name.EndsWith("_spawn", StringComparison.Ordinal) && name.Length > 6 ? name.Substring(0, name.Length - 6) : name);
        // On a clash the full name plus the number is used. That result is added to names without
        // checking again.
        if (!names.Add(part))
        {
            part = FilePart(name) + "-" + number.ToString(CultureInfo.InvariantCulture);
            names.Add(part);
        }
        double facing = Yaw(s.Yaw);
        var eye = Feet(s.X, s.Y, s.Z) + new BlockPlace(0, Fix.ToFloat(l.Defs.Tuning.EyeHeight), 0);
        // The eye looks 10 cells ahead, level, the way the start faces.
        var at = eye + Way(facing, 0) * 10;
        string which = name.Length > 0 ? "the start " + name : "start " + number.ToString(CultureInfo.InvariantCulture) + " (it has no name)";
        return View(Path.Combine(dir, "view-start-" + part + ".png"), $"from {which} at a player's eye height, looking {Compass(facing)} as a player there does", eye, at, PlayerView, w, h);
    }

    static Shot AtZone(Looked l, string dir, Zone z, int w, int h)
    {
        var min = new BlockPlace(z.Min.X, z.Min.Y, z.Min.Z);
        var max = new BlockPlace(z.Max.X + 1, z.Max.Y + 1, z.Max.Z + 1);
        var at = (min + max) * 0.5;
        var way = Way(315, 35);
        double back = Math.Max(5, Back(min, max, at, way, 50, (double)w / h, 1.3));
        var eye = Open(l.Map.World, at - way * back);
        return View(Path.Combine(dir, "view-zone-" + FilePart(z.Name) + ".png"),
            $"the zone {z.Name} (cells {{ {z.Min.X}, {z.Min.Y}, {z.Min.Z} }} to {{ {z.Max.X}, {z.Max.Y}, {z.Max.Z} }}) from the south-east and above",
            eye, at, 50, w, h);
    }

    static Shot AtBox(Looked l, string file, string what, Cell min, Cell max, double yaw, double down, int w, int h)
    {
        var low = new BlockPlace(min.X, min.Y, min.Z);
        var high = new BlockPlace(max.X + 1, max.Y + 1, max.Z + 1);
        var at = (low + high) * 0.5;
        var way = Way(yaw, down);
        double back = Math.Max(6, Back(low, high, at, way, 50, (double)w / h, 1.25));
        return View(file, what, Open(l.Map.World, at - way * back), at, 50, w, h);
    }

    static bool SolidAt(World w, BlockPlace p) => w.Solid((int)Math.Floor(p.X), (int)Math.Floor(p.Y), (int)Math.Floor(p.Z));

    /// <summary>
    /// True when no solid cell stands between the eye and half a cell short of the point.
    /// </summary>
    static bool InSight(World w, BlockPlace eye, BlockPlace at)
    {
        var line = at - eye;
        // Steps of 0.2 stop half a cell short of the target, so the cell holding the target itself
        // does not block the view.
        for (double end = line.Length - 0.5, d = 0; d < end; d += 0.2)
            if (SolidAt(w, eye + line.Unit * d)) return false;
        return true;
    }

    /// <summary>
    /// The first eye, nearest distances first, that is not in a solid cell and sees the
    /// point, trying each bearing and each height in the order given; none when all are
    /// blocked.
    /// </summary>
    static BlockPlace? Sighted(World w, BlockPlace at, double[] rounds, double[] ups, double[] distances)
    {
        foreach (double distance in distances)
            foreach (double round in rounds)
                foreach (double upward in ups)
                {
                    // Passing -upward as down lifts the eye above the point by that angle.
                    var eye = at + Way(round, -upward) * distance;
                    if (!SolidAt(w, eye) && InSight(w, eye, at)) return eye;
                }
        return null;
    }

    /// <summary>
    /// A character standing where a player starts, seen from behind and above where that
    /// is open, else from the first side that sees it.
    /// </summary>
    static Shot AtStart(Looked l, string dir, Spawn s, int w, int h)
    {
        double facing = Yaw(s.Yaw);
        var feet = Feet(s.X, s.Y, s.Z);
        var ahead = Way(facing, 0);
        var middle = feet + new BlockPlace(0, 1, 0);
        // Behind the character comes first, then the sides moving toward the front. Heights try 30
        // degrees, then 15, then 50, at 8, 5 and 3 cells.
        var seen = Sighted(l.Map.World, middle,
            new[] { facing + 180, facing + 140, facing - 140, facing + 90, facing - 90, facing + 40, facing - 40, facing },
            new double[] { 30, 15, 50 },
            new double[] { 8, 5, 3 });
        string side;
        if (seen.HasValue)
        {
            var off = seen.Value - middle;
            // An eye more than half a cell behind, along the facing, counts as behind, whatever
            // its bearing.
            side = off.Dot(ahead) < -0.5
                ? "from behind and above"
                : "from the " + Compass(Math.Atan2(off.X, off.Z) * 180 / Math.PI) + " of it (behind it something stands in the way)";
        }
        else
        {
            side = "from behind and above (it is closed in: what is round it is seen through)";
        }
        // If no eye sees the character, the fallback stands 7 back and 4.5 up, lifted out of solid
        // cells.
        var eye = seen ?? Open(l.Map.World, feet - ahead * 7 + new BlockPlace(0, 4.5, 0));
        return View(Path.Combine(dir, "view-spawn-" + FilePart(s.Name) + ".png"),
            $"the start {s.Name} {side}, a character standing where a player starts there, facing {Compass(facing)}",
            eye, middle + ahead * 2, PlayerView, w, h).With($"mark={feet},{Num(facing)}");
    }

    /// <summary>
    /// The first animal of a kind on the map, seen from in front of it and to its left
    /// where that is open, else from the first side that sees it.
    /// </summary>
    static Shot AtAnimal(Looked l, string dir, int kind, int w, int h)
    {
        var def = l.Defs.Animals[kind];
        // First throws if no animal of this kind is on the map, so this must only be called for
        // kinds present.
        var animal = l.Map.Animals.First(a => a.Kind == kind);
        double facing = Yaw(animal.Yaw);
        double height = Fix.ToFloat(def.Height);
        var feet = Feet(animal.X, animal.Y, animal.Z);
        var middle = feet + new BlockPlace(0, height / 2, 0);
        // The distance grows with the animal's height, and is never under 2.5 cells: height 1
        // gives 4.5.
        double distance = Math.Max(2.5, 3 * height + 1.5);
        var seen = Sighted(l.Map.World, middle,
            new[] { facing - 40, facing - 80, facing, facing + 40, facing + 80, facing - 130, facing + 130, facing + 180 },
            new double[] { 20, 8, 40 },
            new[] { distance, distance * 0.6, Math.Max(1.2, height * 0.8 + 0.8) });
        string side;
        if (!seen.HasValue)
        {
            side = "from in front of it and to its left (it is closed in: what is round it is seen through)";
        }
        else
        {
            var off = seen.Value - middle;
            double bearing = Math.Atan2(off.X, off.Z) * 180 / Math.PI;
            // The difference from facing - 40 is wrapped into -180..180; within 1 degree means the
            // preferred front-left eye was the one chosen.
            side = Math.Abs(((bearing - (facing - 40)) % 360 + 540) % 360 - 180) < 1
                ? "from in front of it and to its left"
                : "from the " + Compass(bearing) + " of it (in front of it something stands in the way)";
        }
        var eye = seen ?? Open(l.Map.World, middle + Way(facing - 40, -20) * distance);
        return View(Path.Combine(dir, "view-animal-" + FilePart(def.Name) + ".png"),
            $"the first {def.Name} on the map, at {{ {Num(feet.X)}, {Num(feet.Y)}, {Num(feet.Z)} }}, {side}",
            eye, middle, 50, w, h);
    }
}
