/*
 * Reports a level's lands (regions) and checks its start spawn, then reads the workshop's sign-in
 * and talks to its backend. The spawn check walks outward from the "start" spawn, one column at a
 * time, until it reaches a ring 11 columns away. RegionsCommand either samples one column through
 * RegionAt or surveys the whole map through Survey and Place. From that survey it tallies each
 * land's area, extent and borders. RegionsView samples its own grid with Place, blends land
 * colours by weight, shades by height, and labels lands with Words before StartDots marks spawns.
 * Heights and shares are fixed-point, with 65536 standing for one block or a whole share.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using Vellevan.Core;
using Vellevan.Drawing;

public static partial class LevelTool
{
    // ---------------------------------------------------------------- regions (vellevan regions)

    static (double r, double g, double b) Ramp(double share)
    {
        // Out-of-range shares take the end colours. The loop then interpolates linearly between
        // the two stops around the share. For example, 0.6 falls between 0.50 (70,190,80) and 0.75
        // (235,210,60), so the fraction is 0.4 and the colour is (136,198,72).
        share = Math.Max(0, Math.Min(1, share));
        var stops = new[]
        {
            (0.00, 40.0, 70.0, 200.0), (0.25, 40.0, 180.0, 220.0), (0.50, 70.0, 190.0, 80.0),
            (0.75, 235.0, 210.0, 60.0), (1.00, 210.0, 50.0, 40.0),
        };
        // Starting at 1 keeps stop - 1 valid. A share of exactly 0 matches here with a fraction of
        // 0.
        for (int stop = 1; stop < stops.Length; stop++)
        {
            if (share <= stops[stop].Item1)
            {
                var below = stops[stop - 1];
                var above = stops[stop];
                double fraction = (share - below.Item1) / (above.Item1 - below.Item1);
                return (below.Item2 + (above.Item2 - below.Item2) * fraction,
                        below.Item3 + (above.Item3 - below.Item3) * fraction,
                        below.Item4 + (above.Item4 - below.Item4) * fraction);
            }
        }
        return (stops[stops.Length - 1].Item2, stops[stops.Length - 1].Item3, stops[stops.Length - 1].Item4);
    }


    /// <summary>
    /// Throws a Problem with code 1 unless the "start" spawn stands on dry solid ground with two
    /// free cells above it. A walk of level or one-block steps from there must also reach 11
    /// columns away in x or z.
    /// </summary>
    static void CheckGroundSpawn(string id)
    {
        var terrain = GroundOf(id, out var map);
        if (!map.FindSpawn("start", out var spawn))
        {
            throw new Problem($"{id}: no spawn named start", 1);
        }
        var world = map.World;
        // Gives the cell a walker's feet occupy in a column, or -1 when the column can't be stood
        // in. The surface is in sixteenths of a block and is rounded up to a cell: a surface of 65
        // gives cy 5, standing on the block at 4.
        int Feet(int k, int at)
        {
            if (k < 0 || at < 0 || k >= world.SizeX || at >= world.SizeZ)
            {
                return -1;
            }
            var (surface, kind) = terrain.TopAt(k, at);
            int cy = (surface + 15) / 16;
            // cy >= 1 keeps the block underfoot inside the world, and cy + 1 < SizeY keeps the
            // head cell inside it. The block underfoot must be the column's top kind, and it must
            // be solid.
            if (cy < 1 || cy + 1 >= world.SizeY || world.Get(k, cy - 1, at) != kind || !world.Solid(k, cy - 1, at))
            {
                return -1;
            }
            return world.Solid(k, cy, at) || world.Solid(k, cy + 1, at) || world.Liquid(k, cy, at) || world.Liquid(k, cy + 1, at)
                ? -1 : cy;
        }
        int startX = Fix.Cell(spawn.X), startZ = Fix.Cell(spawn.Z), startY = Fix.Cell(spawn.Y);
        // The spawn's cell height must equal the column's standing height exactly, so a spawn that
        // is raised or sunk by a cell fails here.
        if (Feet(startX, startZ) != startY)
        {
            throw new Problem($"{id}: spawn at {startX}, {startY}, {startZ} lacks dry ground footing or headroom (underfoot: {world.Defs.Block((int)world.Get(startX, startY - 1, startZ)).Name})", 1);
        }
        // This is a breadth-first search over columns. It keys on (x, z) alone because Feet gives
        // each column a single standing height.
        var seen = new HashSet<(int, int)>();
        seen.Add((startX, startZ));
        var queue = new Queue<(int, int, int)>();
        queue.Enqueue((startX, startZ, startY));
        (int, int)[] ways = { (-1, 0), (1, 0), (0, -1), (0, 1) };
        while (queue.Count > 0)
        {
            var here = queue.Dequeue();
            int x = here.Item1, z = here.Item2, floor = here.Item3;
            // The ring uses the larger of the x and z distances. With the start at 100,100, the
            // first dequeued column at 111,100 or 95,89 ends the check successfully.
            if (Math.Max(Math.Abs(x - startX), Math.Abs(z - startZ)) >= 11)
            {
                Console.WriteLine($"  spawn on {world.Defs.Block((int)world.Get(startX, startY - 1, startZ)).Name} at {startX}, {startY}, {startZ}; walkable exit at {x}, {floor}, {z}");
                return;
            }
            foreach (var s in ways)
            {
                int nx = x + s.Item1, nz = z + s.Item2;
                if (seen.Contains((nx, nz)))
                {
                    continue;
                }
                int nf = Feet(nx, nz);
                // A step may change height by at most one block. Stepping up needs the cell two
                // above the current floor clear, and stepping down needs the cell two above the
                // lower floor clear. Together with Feet's checks, this keeps headroom through the
                // move.
                if (nf < 0 || Math.Abs(nf - floor) > 1 || (nf > floor && world.Solid(x, floor + 2, z)) || (nf < floor && world.Solid(nx, nf + 2, nz)))
                {
                    continue;
                }
                seen.Add((nx, nz));
                queue.Enqueue((nx, nz, nf));
            }
        }
        // Reached when every column reachable by such steps lies within 10 of the start.
        throw new Problem($"{id}: no dry walking exit from the spawn pad at {startX}, {startZ}", 1);
    }

    /// <summary>
    /// One column's regions by numbers: its smooth ground, the slope there, the block its top is,
    /// every land's share of it, the land that takes the lead, and the lands driving the air,
    /// background and music with what each of those heard.
    /// </summary>
    static int RegionAt(string id, Terrain t, GameMap map, int x, int z)
    {
        // Up to two decimals, with the invariant culture so output doesn't depend on locale.
        string N(double w) => w.ToString("0.##", CultureInfo.InvariantCulture);
        string Heard(string sound) => sound == "off" ? "silence" : sound;
        var world = map.World;
        if (x < 0 || z < 0 || x >= world.SizeX || z >= world.SizeZ)
        {
            throw new Problem($"{x}, {z} is outside the map, which is {world.SizeX} across and {world.SizeZ} along", 1);
        }
        // FineHeight is fixed-point, with 65536 to a block, which is why it is divided by 65536.0
        // for printing.
        long feet = t.FineHeight(x, z);
        // Central differences over the two neighbours. Heights of 3 and 4 blocks either side give
        // (262144 - 196608) / 2 = 32768, a rise of 0.5 per block.
        long slopeX = (t.FineHeight(x + 1, z) - t.FineHeight(x - 1, z)) / 2;
        long slopeZ = (t.FineHeight(x, z + 1) - t.FineHeight(x, z - 1)) / 2;
        var (surface, kind) = t.TopAt(x, z);
        // Takes the steeper of the two axes. Anything over one block of rise per block is marked
        // steep.
        double steep = Math.Max(Math.Abs(slopeX), Math.Abs(slopeZ)) / 65536.0;
        Console.WriteLine($"{id} at {x}, {z}: the ground {N(feet / 65536.0)} high (its top block's at {N(surface / 16.0)}), its top {world.Defs.Block(kind).Name}, " +
            $"rising {N(steep)} a block{(steep > 1.0 ? " (steep)" : "")}");
        var regions = t.Regions;
        // Index 0 stands for the level's own land and is never looked up by name.
        string Named(int at) => at == 0 ? "the level's own land" : regions[at].Name;
        // Lists only lands with a positive share at this column. The mask is passed straight
        // through to RegionShare, so the plain shares use 0 and the formula view uses
        // regions.Formulas.
        string Shares(ulong unlaid)
        {
            var parts = new List<string>();
            for (int r = 0; r < regions.Count; r++)
            {
                long share = t.RegionShare(r, x, z, unlaid);
                if (share > 0)
                {
                    parts.Add(Named(r) + " " + N(share / 65536.0));
                }
            }
            return string.Join(", ", parts);
        }
        // Named and Shares are only declared above, so a null Regions is never indexed before this
        // return.
        if (regions == null)
        {
            Console.WriteLine("  no lands: the level's own ground (terrain { regions = { ... } } names some)");
            return 0;
        }
        // Three separate answers: the leader with no mask, the leader under the Formulas mask, and
        // GroundRegion. The land that leads and the land whose ground is laid can differ.
        int led = t.StrongestRegion(x, z, 0);
        int underFound = t.StrongestRegion(x, z, regions.Formulas);
        int ground = t.GroundRegion(x, z);
        Console.WriteLine($"  the land: {Named(led)} (world.region(x, z); p.region there, held a little at a border); its ground is {Named(ground)}'s");
        Console.WriteLine("  each land's share (world.region_weight): " + Shares(0));
        // The beneath line appears only when some land is found by a formula.
        if (regions.Formulas != 0)
        {
            Console.WriteLine("  beneath the lands found by a formula (p.region_under, world.region(x, z, { under = true })): " + Named(underFound) + "; shares " + Shares(regions.Formulas));
        }
        // The lands that lead the air, the background and the music, each among the lands that
        // say something of it.
        int air = t.StrongestRegion(x, z, regions.Overlays(r => r.Air != null));
        int backdrop = t.StrongestRegion(x, z, regions.Overlays(r => r.Background != null));
        int audio = t.StrongestRegion(x, z, regions.Overlays(r => r.Music != null));
        // When the leading land gives no air, background or music of its own, the output says the
        // level's own is used. A value of "off" is printed as silence through Heard.
        Console.WriteLine($"  the air most from {Named(air)}{(regions[air].Air == null ? " (none of its own: the level's)" : "")}; the background from {Named(backdrop)}{(regions[backdrop].Background == null ? " (none: the level's)" : " (" + Heard(regions[backdrop].Background) + ")")}, " +
            $"the music from {Named(audio)}{(regions[audio].Music == null ? " (none: the level's)" : " (" + Heard(regions[audio].Music) + ")")}, where no place of sound says otherwise");
        return 0;
    }

    /// <summary>vellevan regions [level] / vellevan regions x z [level]: each land's share of the
    /// map, its extent and the lands it borders, from a survey of the map; the column form is
    /// RegionAt's single sampling.</summary>
    static int RegionsCommand(List<string> args)
    {
        // Integer arguments become coordinates. The first other word becomes the level name, and a
        // second such word is a usage error, so a level name made only of digits would be read as
        // a coordinate.
        var words = new List<int>();
        string named = null;
        foreach (var a in args)
        {
            if (int.TryParse(a, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value))
            {
                words.Add(value);
            }
            else if (named == null)
            {
                named = a;
            }
            else
            {
                return Usage("vellevan regions [level] (the lands), or vellevan regions x z [level] (one column: its ground, its land and every land's share there)");
            }
        }
        // Only zero or two numbers are accepted, so one or three numbers give the usage message.
        if (words.Count != 0 && words.Count != 2)
        {
            return Usage("vellevan regions [level] (the lands), or vellevan regions x z [level] (one column: its ground, its land and every land's share there)");
        }
        string id = Level(named);
        var ground = GroundOf(id, out var map);
        // The two-number form hands off entirely to RegionAt with the same loaded ground.
        if (words.Count == 2)
        {
            return RegionAt(id, ground, map, words[0], words[1]);
        }
        var regions = ground.Regions;
        string Named(int at) => at == 0 ? "the level's own land" : regions[at].Name;
        if (regions == null)
        {
            Console.WriteLine(id + ": its ground has no lands (terrain { regions = { ... } }): it is one land, the level's own");
            return 0;
        }
        var world = map.World;
        // Survey returns the picture's size, the blocks per square and the leading land at each
        // square. Everything below counts in those squares.
        var (pw, ph, step, strongest) = Survey(ground, world.SizeX, world.SizeZ);
        int count = regions.Count;
        int shown = pw * ph;
        var pixels = new int[count];
        // The bounds start at the opposite extremes so that the first square a land leads replaces
        // both corners.
        var low = new (int x, int z)[count];
        var high = new (int x, int z)[count];
        for (int r = 0; r < count; r++)
        {
            low[r] = (int.MaxValue, int.MaxValue);
            high[r] = (int.MinValue, int.MinValue);
        }
        // Border counts are kept only in the upper triangle (a < b), so each pair of lands has one
        // tally whichever side is looked at.
        var meetings = new int[count, count];
        var example = new (int x, int z)[count, count];
        for (int row = 0; row < ph; row++)
        {
            for (int col = 0; col < pw; col++)
            {
                int led = strongest[row * pw + col];
                pixels[led]++;
                // Place turns the square into block coordinates, with row 0 at the far edge, so
                // the extents are in blocks.
                var (x, z) = Place(col, row, step, ph, world.SizeX, world.SizeZ);
                low[led] = (Math.Min(low[led].x, x), Math.Min(low[led].z, z));
                high[led] = (Math.Max(high[led].x, x), Math.Max(high[led].z, z));
                // Each square is compared with the square to its right and the one below it, which
                // counts each adjacent pair once. At the last column or row, the square's own land
                // stands in, so no border is counted there.
                foreach (int neighbour in new[] { col + 1 < pw ? strongest[row * pw + col + 1] : led, row + 1 < ph ? strongest[(row + 1) * pw + col] : led })
                {
                    if (neighbour != led)
                    {
                        int a = Math.Min(neighbour, led), b = Math.Max(neighbour, led);
                        // The example point is taken at the 1st meeting and again at the 64th,
                        // 128th and so on. The printed spot is therefore the last of those, not
                        // the first.
                        if (meetings[a, b]++ == 0 || (meetings[a, b] & 63) == 0)
                        {
                            example[a, b] = (x, z);
                        }
                    }
                }
            }
        }
        // count - 1 because index 0 is the level's own land. The land count is singular exactly
        // when there is one land besides it.
        string header = $"{id}: {count - 1} land{(count == 2 ? "" : "s")} on a map {world.SizeX} across and {world.SizeZ} along; borders blend over {regions.Edge} blocks" +
            (regions.Edge == 0 ? " (sharp)" : "");
        if (regions.Map != null)
        {
            header += $"; painted on a picture of {regions.Map.Width} x {regions.Map.Height}, a pixel for {regions.Map.Scale} blocks ({regions.Map.Width * regions.Map.Scale} x {regions.Map.Height * regions.Map.Scale} blocks), its borders wandering {regions.Map.Ragged}";
        }
        Console.WriteLine(header);
        for (int r = 0; r < count; r++)
        {
            var land = regions[r];
            // Describes how each land is placed: by a colour on the painted picture, by a Where
            // formula over the others, or as a circle, possibly ragged. Index 0 takes whatever no
            // land claims.
            string search = r != 0
                ? (land.Colour >= 0 ? "painted " + HexColour(land.Colour)
                    : !land.Shaped ? "where " + land.Where.Text + ", over the other lands"
                    : $"around {land.X}, {land.Z}, radius {land.Radius}" + (land.Ragged > 0 ? $", its edge wandering {land.Ragged}" : ""))
                : "where no land is" + (regions.Map != null ? ", what the map leaves see-through and beyond it" : "");
            var notes = new List<string>();
            if (land.Height != null)
            {
                notes.Add("height " + land.Height.Text);
            }
            if (land.Rules != null)
            {
                var kinds = new List<string>();
                // Removes duplicate kinds from the rules while keeping their first order.
                foreach (var rule in land.Rules)
                {
                    string kind = world.Defs.Block(rule.Kind).Name;
                    if (!kinds.Contains(kind))
                    {
                        kinds.Add(kind);
                    }
                }
                notes.Add("its ground " + string.Join(", ", kinds) + ", deep " + world.Defs.Block(land.Deep).Name);
            }
            // Grows and herds are searched only for lands that keep their own. Those that keep
            // their own but have none are said to grow nothing.
            if (land.OwnGrows)
            {
                var parts = new List<string>();
                foreach (var grow in ground.Grows)
                {
                    if (grow.Region == r)
                    {
                        parts.Add(grow.Tree != null ? grow.Tree.Name : grow.Plant != 0 ? world.Defs.Block(grow.Plant).Name : "a structure");
                    }
                }
                foreach (var herd in ground.Herds)
                {
                    if (herd.Region == r)
                    {
                        parts.Add("herds of " + world.Defs.Animals[herd.Kind].Name);
                    }
                }
                notes.Add(parts.Count > 0 ? "grows " + string.Join(", ", parts) : "nothing grows");
            }
            foreach (var tint in land.Tints)
            {
                notes.Add(tint.Colour < 0 ? "no " + world.Defs.Block(tint.Kind).Name : world.Defs.Block(tint.Kind).Name + " " + HexColour(tint.Colour));
            }
            if (land.Air != null)
            {
                notes.Add("its own air");
            }
            if (land.Background != null)
            {
                notes.Add("background " + (land.Background == "off" ? "none" : land.Background));
            }
            if (land.Music != null)
            {
                notes.Add("music " + (land.Music == "off" ? "none" : land.Music));
            }
            if (land.Text != null)
            {
                notes.Add("named by the text " + land.Text + (land.Banner ? ", a banner as one comes in" : ""));
            }
            double percent = 100.0 * pixels[r] / shown;
            // The level's own land is left out when it leads nowhere. Other lands with no squares
            // are still printed, along with the hint below.
            if (r == 0 && pixels[r] == 0)
            {
                continue;
            }
            // With no squares, low and high still hold their starting extremes, so no extent is
            // printed.
            string extent = pixels[r] > 0 ? $"; from {low[r].x}, {low[r].z} to {high[r].x}, {high[r].z}" : "";
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "  {0}: {1:0.#}% of the map ({2}){3}",
                Named(r), percent, search, extent) + (notes.Count > 0 ? "; " + string.Join("; ", notes)
                    : r == 0 ? "" : "; says nothing of its own"));
            if (r > 0 && pixels[r] == 0)
            {
                Console.WriteLine("    it has no place on the map where it is the strongest: check its " + (land.Colour >= 0 ? "colour on the picture" : land.Shaped ? "place and radius" : "where"));
            }
            // Each border is listed under both lands, reading the shared upper-triangle tally
            // through a and b.
            for (int other = 0; other < count; other++)
            {
                if (other != r)
                {
                    int a = Math.Min(other, r), b = Math.Max(other, r);
                    if (meetings[a, b] != 0)
                    {
                        var at = example[a, b];
                        // Each meeting is one edge of a square step blocks wide, so 40 meetings
                        // with a step of 4 give about 160 blocks.
                        Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "    borders {0} for about {1:0} blocks, as at {2}, {3}",
                            Named(other), meetings[a, b] * step, at.x, at.z));
                    }
                }
            }
        }
        return 0;
    }

    /// <summary>The strongest land at each square of a picture at most RegionsSurvey squares along
    /// the map's longer side, the rows walked in parallel.</summary>
    static (int pw, int ph, double step, byte[] strongest) Survey(Terrain t, int sizeX, int sizeZ)
    {
        // The longer side gets at most RegionsSurvey squares. A map smaller than that gets one
        // square per block.
        int longer = Math.Max(sizeX, sizeZ);
        int scale = Math.Min(RegionsSurvey, longer);
        double step = (double)longer / scale;
        // Rounding with a floor of one keeps at least one row and column, even on a very thin map.
        int pw = Math.Max(1, (int)Math.Round(sizeX / step)), ph = Math.Max(1, (int)Math.Round(sizeZ / step));
        var strongest = new byte[pw * ph];
        // Each row writes only its own slice of strongest, so rows can run in parallel without
        // locking.
        System.Threading.Tasks.Parallel.For(0, ph, row =>
        {
            for (int col = 0; col < pw; col++)
            {
                var (x, z) = Place(col, row, step, ph, sizeX, sizeZ);
                // the unlaid overlays count nowhere
                strongest[row * pw + col] = (byte)t.StrongestRegion(x, z);
            }
        });
        return (pw, ph, step, strongest);
    }

    /// <summary>Where a picture's square stands: the square's middle, the rows counted from the
    /// far edge so that north is up.</summary>
    static (int x, int z) Place(int col, int row, double step, int ph, int sizeX, int sizeZ) =>
        (Math.Min(sizeX - 1, (int)(col * step + step / 2)), Math.Min(sizeZ - 1, (int)((ph - 1 - row) * step + step / 2)));

    // The starts as white dots on a picture of the level seen from above, a square of it step blocks wide.
    static void StartDots(Picture shaded, GameMap map, double step)
    {
        // Spawns use the same flip as Place, with row 0 at the far z edge, so the dots line up
        // with the picture.
        int pw = shaded.Width, ph = shaded.Height;
        foreach (var spawn in map.Spawns)
        {
            // Fix.ToFloat gives block coordinates, and dividing by step turns them into squares.
            int tx = (int)(Fix.ToFloat(spawn.X) / step), ty = ph - 1 - (int)(Fix.ToFloat(spawn.Z) / step);
            for (int dy = -2; dy <= 2; dy++)
            {
                for (int dx = -2; dx <= 2; dx++)
                {
                    int x = tx + dx, z = ty + dy;
                    // dx² + dy² <= 5 drops the four corners of the 5 by 5 block, leaving a
                    // 21-pixel round dot. Pixels off the picture are skipped.
                    if (x >= 0 && z >= 0 && x < pw && z < ph && dx * dx + dy * dy <= 5)
                    {
                        // Four bytes per pixel. Only red, green and blue are set, so alpha keeps
                        // its shaded value.
                        int p = (z * pw + x) * 4;
                        shaded.Rgba[p] = shaded.Rgba[p + 1] = shaded.Rgba[p + 2] = 255;
                    }
                }
            }
        }
    }

    /// <summary>
    /// vellevan regions view &lt;level&gt;: the whole map from above in the lands' colours, blended
    /// at their borders and shaded by the ground's height, each land named where it is the
    /// strongest and the starts marked, written as view-regions.png.
    /// </summary>
    static int RegionsView(string named)
    {
        string id = Level(named);
        var ground = GroundOf(id, out var map);
        var regions = ground.Regions;
        if (regions == null)
        {
            throw new Problem(id + ": its ground has no lands (terrain { regions = { ... } }): there is nothing to show", 1);
        }
        var world = map.World;
        // This is the same grid as Survey but capped at 1024 squares. A 3000 by 1500 map gives a
        // step of about 2.93 and a 1024 by 512 picture.
        int longer = Math.Max(world.SizeX, world.SizeZ);
        int scale = Math.Min(1024, longer);
        double step = (double)longer / scale;
        int pw = Math.Max(1, (int)Math.Round(world.SizeX / step)), ph = Math.Max(1, (int)Math.Round(world.SizeZ / step));
        var colours = new int[regions.Count];
        int drawn = 0;
        for (int r = 0; r < regions.Count; r++)     // the level's own land in its own colour, the rest painted or from the land colours
        {
            // Painted lands keep their own colour. Only the others draw from LandColours in turn,
            // so drawn counts just those, and the palette wraps when there are more.
            colours[r] = r == 0 ? OwnLandColour : regions[r].Colour >= 0 ? regions[r].Colour : LandColours[drawn++ % LandColours.Length];
        }
        var rgb = new double[pw * ph * 3];
        var height = new double[pw * ph];
        var strongest = new byte[pw * ph];
        var clock = Stopwatch.StartNew();
        System.Threading.Tasks.Parallel.For(0, ph, row =>
        {
            // One weights buffer per row on the stack, reused for every column in that row.
            Span<long> weights = stackalloc long[regions.Count];
            for (int col = 0; col < pw; col++)
            {
                var (x, z) = Place(col, row, step, ph, world.SizeX, world.SizeZ);
                int p = row * pw + col;
                height[p] = ground.FineHeight(x, z) / 65536.0;
                ground.RegionWeights(x, z, weights);
                double red = 0, green = 0, blue = 0;
                for (int r = 0; r < weights.Length; r++)
                {
                    if (weights[r] > 0)
                    {
                        // Each weight is a fixed-point fraction of 65536. Two lands at half each,
                        // with reds of 200 and 100, blend to 150.
                        double share = weights[r] / 65536.0;
                        red += ((colours[r] >> 16) & 255) * share;
                        green += ((colours[r] >> 8) & 255) * share;
                        blue += (colours[r] & 255) * share;
                    }
                }
                (rgb[p * 3], rgb[p * 3 + 1], rgb[p * 3 + 2]) = (red, green, blue);
                // The leader is taken from the same weights as the colour, so each label sits
                // where its colour dominates.
                strongest[p] = (byte)Regions.Strongest(weights);
            }
        });
        var shaded = new Picture(pw, ph);
        for (int row = 0; row < ph; row++)
        {
            for (int col = 0; col < pw; col++)
            {
                int p = row * pw + col;
                // west is the square up and to the left and east is the square down and to the
                // right, each clamped at the picture's edge. Their height difference lights slopes
                // facing one way and darkens the other.
                double west = height[Math.Max(0, row - 1) * pw + Math.Max(0, col - 1)], east = height[Math.Min(ph - 1, row + 1) * pw + Math.Min(pw - 1, col + 1)];
                // The shade is 0.92 plus the difference over four steps, held between 0.55 and
                // 1.3. Heights of 10 and 8 with a step of 2 give 0.92 + 2/8 = 1.17.
                double shade = Math.Max(0.55, Math.Min(1.3, 0.92 + (west - east) / (step * 4)));
                shaded.Rgba[p * 4] = (byte)Math.Min(255, rgb[p * 3] * shade);
                shaded.Rgba[p * 4 + 1] = (byte)Math.Min(255, rgb[p * 3 + 1] * shade);
                shaded.Rgba[p * 4 + 2] = (byte)Math.Min(255, rgb[p * 3 + 2] * shade);
                shaded.Rgba[p * 4 + 3] = 255;
            }
        }
        // Letter scale grows with picture width, from 1 up to 4: a 600-wide picture gives 3, and a
        // 1024-wide one gives 4.
        var lit = Math.Max(1, Math.Min(4, pw / 200));
        for (int r = 1; r < regions.Count; r++)       // the level's own land goes by no name
        {
            // A label goes at the mean square of the land's led area.
            long sumX = 0, sumZ = 0, count = 0;
            for (int p = 0; p < strongest.Length; p++)
            {
                if (strongest[p] == r)
                {
                    sumX += p % pw;
                    sumZ += p / pw;
                    count++;
                }
            }
            if (count == 0)
            {
                continue;
            }
            int tx = (int)(sumX / count), ty = (int)(sumZ / count);
            if (strongest[ty * pw + tx] != r) // the centre falls outside the land; the nearest square holds the name
            {
                // The nearest led square is found by squared distance. On ties the earliest square
                // in row order keeps the name.
                long best = long.MaxValue;
                for (int p = 0; p < strongest.Length; p++)
                {
                    if (strongest[p] == r)
                    {
                        long dx = p % pw - tx, dz = p / pw - ty;
                        long distance = dx * dx + dz * dz;
                        if (distance < best)
                        {
                            (best, tx, ty) = (distance, p % pw, p / pw);
                        }
                    }
                }
            }
            Words(shaded, regions[r].Name, tx, ty, lit);
        }
        // Dots are drawn after the labels, so a start is never hidden under a name.
        StartDots(shaded, map, step);
        string from = LookDir(id);
        Directory.CreateDirectory(from);
        string output = Path.Combine(from, "view-regions.png");
        File.WriteAllBytes(output, Png.Encode(shaded));
        var names = new List<string>();
        for (int r = 0; r < regions.Count; r++)
        {
            // Each colour prints as six hex digits, matching the 0xRRGGBB layout the blending
            // reads.
            names.Add($"{(r == 0 ? "the level's own" : regions[r].Name)} #{colours[r]:X6}");
        }
        Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "the lands from above (north up, {0} x {1}, a square every {2:0.#} blocks), blended at their borders: {3}",
            pw, ph, step, string.Join(", ", names)) + (map.Spawns.Count > 0 ? "; white dots are the starts" : ""));
        Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "  {0} ({1:0.0} s)", output, clock.Elapsed.TotalSeconds));
        return 0;
    }

    // The letters Words draws, those a land's name is made of: five columns each, a byte in two hex digits, its lowest bit the top pixel.
    static readonly byte[] GlyphColumns = Convert.FromHexString(
        "20545454787F484444383844444420384444487F3854545418087E0901020C5252523E7F0804047800447D40002040443D007F1028440000417F40007C041804787C0804047838444444387C14141408081414187C7C080404084854545420043F444020"
        + "3C4040207C1C2040201C3C4030403C44281028440C5050503C4464544C443E5149453E00427F400042615149462141454B311814127F1027454545393C4A49493001710905033649494936064949291E4040404040");
    // Each letter as Words reads it: seven rows of five, top first, 1 where a pixel is lit.
    static readonly Dictionary<char, string> Glyphs = Enumerable.Range(0, 37).ToDictionary(i => "abcdefghijklmnopqrstuvwxyz0123456789_"[i], i => string.Join(",",
        Enumerable.Range(0, 7).Select(y => string.Concat(Enumerable.Range(0, 5).Select(x => (GlyphColumns[i * 5 + x] >> y & 1) == 1 ? '1' : '0')))));

    /// <summary>A name in the signs: five-by-seven letters, each pixel scaled, with a one-pixel dark
    /// edge and one column between letters, centred on the given point.</summary>
    static void Words(Picture p, string text, int cx, int cy, int scale)
    {
        // Plots one opaque grey pixel and ignores any outside the picture, so outlines may run off
        // an edge.
        void Dot(int x, int y, byte value)
        {
            if (x < 0 || y < 0 || x >= p.Width || y >= p.Height)
            {
                return;
            }
            int q = (y * p.Width + x) * 4;
            p.Rgba[q] = p.Rgba[q + 1] = p.Rgba[q + 2] = value;
            p.Rgba[q + 3] = 255;
        }
        // Each letter takes six columns, five plus a gap, times the scale, minus the trailing gap.
        // "lake" at scale 2 is 46 wide and 14 high.
        int width = text.Length * 6 * scale - scale, height = 7 * scale;
        // The text is kept a pixel inside the edges. Text wider than the picture still starts at 1
        // and is clipped by Dot.
        int left = Math.Max(1, Math.Min(p.Width - width - 1, cx - width / 2));
        int top = Math.Max(1, Math.Min(p.Height - height - 1, cy - height / 2));
        // The first pass draws a dark 3 by 3 around every lit pixel, and the second draws the
        // white letters over it. Doing it in one pass would let a neighbour's outline cover letter
        // pixels.
        for (int pass = 0; pass < 2; pass++)
        {
            for (int n = 0; n < text.Length; n++)
            {
                // Characters with no pattern in Glyphs still take up their space, so the name
                // stays centred.
                if (!Glyphs.TryGetValue(text[n], out string strip))
                {
                    continue;
                }
                // Glyphs holds only lower-case letters, digits and the underscore. Capitals,
                // spaces and other characters draw blank.
                var rows = strip.Split(',');
                for (int y = 0; y < 7; y++)
                {
                    for (int x = 0; x < 5; x++)
                    {
                        if (rows[y][x] != '1')
                        {
                            continue;
                        }
                        for (int dy = 0; dy < scale; dy++)
                        {
                            for (int dx = 0; dx < scale; dx++)
                            {
                                int px = left + (n * 6 + x) * scale + dx, py = top + y * scale + dy;
                                if (pass == 0)
                                {
                                    for (int sy = -1; sy <= 1; sy++)
                                    {
                                        for (int sx = -1; sx <= 1; sx++)
                                        {
                                            Dot(px + sx, py + sy, 20);
                                        }
                                    }
                                }
                                else
                                {
                                    Dot(px, py, 255);
                                }
                            }
                        }
                    }
                }
            }
        }
    }

    // ---------------------------------------------------------------- sign-in and wallet

    /// <summary>
    /// Reads the workshop's sign-in from the account file in home: the backend, the account, the
    /// nickname, the token and when it runs out. A backend that is neither https nor local, a
    /// missing token or a sign-in that has run out is refused.
    /// </summary>
    static SignIn ReadSignIn(out int code)
    {
        // A code of 0 means the returned sign-in can be used. Every refusal returns null with code
        // 2.
        code = 0;
        string file = Path.Combine(home, AccountFile);
        if (!File.Exists(file))
        {
            Console.WriteLine("This workshop is not signed in yet. Start Vellevan once and it signs the workshop in.");
            code = 2;
            return null;
        }
        // A parse failure leaves read null. JsonText and JsonWhole then give empty text and 0, so
        // the SignIn below is still built and then refused.
        Dictionary<string, object> read = null;
        try
        {
            read = Json.Parse(File.ReadAllText(file)) as Dictionary<string, object>;
        }
        catch (Exception)
        {
        }
        var value = new SignIn
        {
            Backend = JsonText(read, "backend").TrimEnd('/'),
            AccountId = JsonText(read, "accountId"),
            Nickname = JsonText(read, "nickname"),
            Token = JsonText(read, "token"),
            ExpiresAt = JsonWhole(read, "expiresAt"),
        };
        // Plain http is allowed only to a loopback address written with a port.
        bool local = value.Backend.StartsWith("http://127.0.0.1:", StringComparison.Ordinal)
            || value.Backend.StartsWith("http://localhost:", StringComparison.Ordinal);
        // Refused when the file didn't parse, the token is empty, or the backend is neither https
        // nor local.
        if (read == null || value.Token.Length == 0 || !(value.Backend.StartsWith("https://", StringComparison.Ordinal) | local))
        {
            Console.WriteLine("The workshop's sign-in cannot be read. Start Vellevan once and it is written again.");
            code = 2;
            return null;
        }
        // ExpiresAt is in Unix seconds, and a sign-in expiring at exactly this second already
        // counts as run out.
        if (value.ExpiresAt <= DateTimeOffset.UtcNow.ToUnixTimeSeconds())
        {
            Console.WriteLine("The workshop's sign-in has run out. Start Vellevan once and it is renewed.");
            code = 2;
            return null;
        }
        return value;
    }

    /// <summary>A GET on the backend as the signed-in account (a POST of a JSON body, given one), the token in the Authorization
    /// header: the status and the JSON document it answered, or 0 and nothing where the backend
    /// could not be reached.</summary>
    static (int code, Dictionary<string, object> document) AsPlayer(SignIn s, string path, string body = null)
    {
        try
        {
            // A new client for each call. Reads use WalletWait and posts use MakeWait as the
            // timeout.
            using var client = new HttpClient { Timeout = body == null ? WalletWait : MakeWait };
            // A null body makes a GET with no content. Otherwise the body is posted as UTF-8 JSON.
            using var request = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, s.Backend + path) { Content = body == null ? null : new StringContent(body, System.Text.Encoding.UTF8, "application/json") };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", s.Token);
            // Sends synchronously and blocks on the body, so the caller gets a finished answer.
            using var response = client.Send(request);
            string text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            Dictionary<string, object> document = null;
            try
            {
                // A body that isn't a JSON object leaves the document null, but the HTTP status is
                // still returned.
                document = Json.Parse(text) as Dictionary<string, object>;
            }
            catch (Exception)
            {
            }
            return ((int)response.StatusCode, document);
        }
        catch (Exception)
        {
            // Any failure to send or receive, timeouts included, comes back as status 0, which no
            // HTTP response uses.
            return (0, null);
        }
    }

    /// <summary>
    /// Empty text when the document is null, the key is missing, or the value isn't a string.
    /// </summary>
    static string JsonText(Dictionary<string, object> d, string key) =>
        d != null && d.TryGetValue(key, out object value) && value is string t ? t : "";

    /// <summary>A whole number out of a JSON document, or 0 where it is missing.</summary>
    static long JsonWhole(Dictionary<string, object> d, string key) =>
        d != null && d.TryGetValue(key, out object value) && Json.Whole(value, out long n) ? n : 0;

    /// <summary>A sum of microcents as dollars, with at least two decimals.</summary>
    static string Money(long microcents)
    {
        // The whole part and the fraction come from the absolute value, and the sign is put back
        // in front. This gives "-1.50", not a negative fraction.
        long a = Math.Abs(microcents);
        // The fraction is padded to eight digits, and then its trailing zeros are trimmed. If
        // Dollar were 100,000,000, then 150,000,000 would give "50000000", trimmed to "5".
        string frac = (a % Dollar).ToString("00000000", CultureInfo.InvariantCulture).TrimEnd('0');
        // A trimmed fraction shorter than two digits is refilled: "5" becomes "50" and an empty
        // one becomes "00", so whole sums print as "3.00".
        if (frac.Length < 2)
        {
            frac = frac.PadRight(2, '0');
        }
        return (microcents < 0 ? "-" : "") + (a / Dollar).ToString(CultureInfo.InvariantCulture) + "." + frac;
    }

    /// <summary>
    /// A wallet's own figure as the wallet kept it: the microcents when it carries them, else the
    /// whole cents scaled up.
    /// </summary>
    static long JsonMicro(Dictionary<string, object> d, string microKey, string centsKey) =>
        d == null || !d.ContainsKey(microKey) ? JsonWhole(d, centsKey) * 1000000 : JsonWhole(d, microKey);
}
