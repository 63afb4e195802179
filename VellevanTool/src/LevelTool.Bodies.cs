/*
 * Turns a level's bodies into plain descriptions and into the Lua a level would write for them. It
 * also lays a level's pictures side by side in one sheet, reports the sounds its game.lua
 * declares, tells what background and music play at a map place, and writes a made sound out as a
 * wav. InFull and AsLua hand any body that has Blocks to BlocksInFull and BlocksAsLua, and both of
 * those place seats through SeatSpace. MadeSounds loads the script on a thread with a 16 MB stack
 * and turns any failure into a Problem; MadeSound and SoundsOf build on it, with SoundLine and
 * Seconds doing the wording. HearAt loads the level on its own thread through a HearState, then
 * resolves sound places before choosing what plays.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

using Vellevan.Core;
using Vellevan.Scripting;

/// <summary>The commands that read or change a level.</summary>
public static partial class LevelTool
{
    /// <summary>A body in words: its box, how far its parts reach, its skin's size, each part with its faces, and its seats.</summary>
    private static string InFull(Figure f, string whose)
    {
        // A body drawn as blocks is worded by BlocksInFull, so everything below is only for bodies
        // built of parts.
        if (f.Blocks is not null)
            return BlocksInFull(f, whose);

        var o             = new StringBuilder();
        // The width shown is twice HalfWidth, and both values go through Fix.ToFloat before
        // printing.
        o.Append($"{f.Name} ({whose}): its box among the blocks is {Show(Fix.ToFloat(f.HalfWidth) * 2f)} wide and {Show(Fix.ToFloat(f.Height))} tall at size 1.\n");
        // The reach starts at zero, so the middle of the feet always lies inside it; a single part
        // at X = 4 with W = 2 gives x0 = 0 and x1 = 5.
        float x0 = 0f, x1 = 0f, y0 = 0f, y1 = 0f, z0 = 0f, z1 = 0f;
        foreach (var each in f.Parts)
        {
            x0 = Math.Min(x0, each.X - each.W / 2f);
            x1 = Math.Max(x1, each.X + each.W / 2f);
            y0 = Math.Min(y0, each.Y - each.H / 2f);
            y1 = Math.Max(y1, each.Y + each.H / 2f);
            z0 = Math.Min(z0, each.Z - each.D / 2f);
            z1 = Math.Max(z1, each.Z + each.D / 2f);
        }
        // Dividing by 16 turns squares into blocks: a reach from -8 to 24 is 32 squares, 2 blocks.
        o.Append($"Its boxes reach from {Show(x0)} to {Show(x1)} across ({Show((x1 - x0) / 16f)} blocks), from {Show(y0)} to {Show(y1)} up ({Show((y1 - y0) / 16f)} blocks) "
               + $"and from {Show(z0)} to {Show(z1)} along ({Show((z1 - z0) / 16f)} blocks), in squares from the middle of its feet.\n");
        // Two picture sizes are offered, four and eight pixels a square, the larger capped at
        // 1024: Side 64 gives 256 or 512, Side 200 gives 800 or 1024.
        o.Append($"Its skin is {f.Side} squares a side: a picture of {f.Side * 4} or {Math.Min(1024, f.Side * 8)} pixels "
               + $"(size({Math.Min(1024, f.Side * 8)}) body(\"{f.Name}\") in its drawing script).\n");
        o.Append("Each part, in squares (sixteen to a block) from the middle of its feet; a face's size is across x down, as face(part, side) gives it:\n");

        var (a1, a2) = (0, 0);
        for (var i = 0; i < f.Parts.Count; i++)
        {
            var part = f.Parts[i];
            // A twin is never listed on its own line; the part stored just before it reports the
            // pair instead.
            if (part.Twin)
                continue;
            // Only the very next entry is checked, so a twin counts as this part's mirror only
            // when it sits straight after it in Parts.
            var pair  = i + 1 < f.Parts.Count && f.Parts[i + 1].Twin;
            // Any movement other than Still is named by its enum name in lower case.
            var moves = part.Moves == PartMoves.Still ? "stays still" : "moves as a " + part.Moves.ToString().ToLowerInvariant();
            o.Append($"  {part.Name}  {part.W} x {part.H} x {part.D} at {{ {Show(part.X)}, {Show(part.Y)}, {Show(part.Z)} }}, {moves}");
            if (part.Round) o.Append(", round: drawn as a ball (paint its six faces as a box's; each is wrapped round where it lay)");
            if (pair) o.Append(", a pair: the other on the left is its mirror image (paint outer and inner)");
            // A negative On means the part hangs on no other; otherwise On indexes Parts.
            if (part.On >= 0)
                o.Append(", on " + f.Parts[part.On].Name);
            // A part whose Skin is another index takes that part's faces, so its line ends here
            // and the face list is skipped.
            if (part.Skin != i)
            {
                o.Append(", drawn like " + f.Parts[part.Skin].Name + " (paint that one)\n");
                continue;
            }
            o.Append("\n    faces:");
            // Six faces are listed, named by Skin.Faces, with no comma after the sixth (side 5).
            for (var side = 0; side < 6; side++)
            {
                // FaceSize fills a1 and a2 through out, and the same two variables are reused for
                // every side.
                f.FaceSize(i, side, out a1, out a2);
                o.Append($" {Skin.Faces[side]} {a1} x {a2}{(side < 5 ? "," : "")}");
            }
            o.Append('\n');
        }
        if (f.Seats.Count > 0)
        {
            o.Append("Its seats, where riders sit (squares from their part's middle; the rider's feet are under that point as they sit):\n");
            // A seat whose Part is outside 0 to Count - 1 is shown with "?" instead of indexing
            // past the list.
            foreach (var s in f.Seats)
                o.Append($"  {s.Name}  on {(s.Part >= 0 && s.Part < f.Parts.Count ? f.Parts[s.Part].Name : "?")} at {{ {Show(s.X)}, {Show(s.Y)}, {Show(s.Z)} }}"
                       + $"{(s.Facing != 0 ? $", facing {s.Facing} degrees from the front" : "")}{(s.Pose == SeatPose.Sit ? ", sitting" : ", astride")}{(s.Driver ? ", steers" : "")}\n");
        }
        return o.ToString();
    }

    /// <summary>A seat's place in a blocks body, in blocks of its structure from the structure's corner.</summary>
    private static (double X, double Y, double Z) SeatSpace(Figure f, Seat s) =>
        (s.X / 16.0 + f.Blocks!.SizeX / 2.0 - 0.5 + f.Blocks.MinX,
         s.Y / 16.0 + f.Blocks.MinY,
         s.Z / 16.0 + f.Blocks.SizeZ / 2.0 - 0.5 + f.Blocks.MinZ);

    /// <summary>A body that is a drawing of blocks: its structure, how big it is in blocks, and where its seats are.</summary>
    private static string BlocksInFull(Figure f, string whose)
    {
        // InFull only calls this when Blocks is set, which is what the null-forgiving operator
        // leans on.
        var blocks = f.Blocks!;
        var o      = new StringBuilder();
        // A Count of zero leaves out the "(n of them)" note.
        var lit    = blocks.Count;
        o.Append($"{f.Name} ({whose}): built of the structure {blocks.Structure}, {blocks.SizeX} by {blocks.SizeY} by {blocks.SizeZ} blocks"
               + $"{(lit > 0 ? $" ({lit} of them)" : "")}, facing north as the structure is written, "
               + "drawn as its blocks with the level's pictures (no skin).\n");

        // Both values handed to Rows.Make are scaled by the same factor: the box width and the
        // structure's length times 65536. The text reports one more box than the array holds, and
        // uses the singular only when the array is empty.
        var rows = Rows.Make(f.HalfWidth * 2L, blocks.SizeZ * 65536L);
        o.Append($"Its box among the blocks is {Show(Fix.ToFloat(f.HalfWidth) * 2f)} wide and {Show(Fix.ToFloat(f.Height))} tall at size 1, "
               + $"and it moves as a row of {rows.Length + 1} such box{(rows.Length == 0 ? "" : "es")} along its {blocks.SizeZ} blocks of length "
               + "(its kind's size scales it all).\n");

        if (f.Seats.Count > 0)
        {
            // Seat places come from SeatSpace, in blocks of the structure from its corner, not in
            // squares from a part.
            o.Append("Its seats, where riders sit (a space of the structure, from its corner as fill's from and to are):\n");
            foreach (var s in f.Seats)
            {
                var (x, y, z) = SeatSpace(f, s);
                o.Append($"  {s.Name}  at {{ {Show(x)}, {Show(y)}, {Show(z)} }}, {(s.Pose == SeatPose.Sit ? "sitting" : "astride")}"
                       + $"{(s.Facing == 0 ? "" : $", facing {s.Facing}")}{(s.Driver ? ", steers" : "")}\n");
            }
        }
        // Lights are only counted here, never listed one by one.
        if (f.Lights.Count > 0)
            o.Append($"Its lamp blocks shine as its lights: {f.Lights.Count} of them.\n");

        return o.ToString();
    }

    /// <summary>Write a blocks body back as the level would spell it: its structure's name, and its seats from their spaces.</summary>
    private static string BlocksAsLua(Figure f, bool mine)
    {
        var o     = new StringBuilder();
        o.Append("bodies {\n");
        // Only the structure's name and the seats are written; a body with no seats comes out as
        // one line such as cart = { structure = "x" },.
        o.Append($"  {f.Name} = {{ structure = \"{f.Blocks!.Structure}\"");
        if (f.Seats.Count > 0)
        {
            o.Append(", seats = {\n");
            foreach (var s in f.Seats)
            {
                var (x, y, z) = SeatSpace(f, s);
                // A field is written only when it is set: driver when true, pose only for astride,
                // facing only when not zero.
                o.Append($"    {{ name = \"{s.Name}\", at = {{ {Show(x)}, {Show(y)}, {Show(z)} }}"
                       + $"{(s.Driver ? ", driver = true" : "")}{(s.Pose == SeatPose.Astride ? ", pose = \"astride\"" : "")}{(s.Facing != 0 ? $", facing = {s.Facing}" : "")} }},\n");
            }
            o.Append("  } },\n");
        }
        else
            o.Append(" },\n");
        o.Append("}\n");
        return o.ToString();
    }

    /// <summary>A body as a level would give it: its box, its parts, and where riders sit on it.</summary>
    private static string AsLua(Figure f, bool mine)
    {
        if (f.Blocks is not null)
            return BlocksAsLua(f, mine);

        var o     = new StringBuilder();
        // A body that is not the level's own is renamed with "my_", and a Lua comment above it
        // tells how to hand it to a kind.
        var name  = mine ? f.Name : "my_" + f.Name;
        if (!mine)
            o.Append($"-- The game's {f.Name}, under a name of your own: change it and give it to a kind, animals {{ x = {{ body = \"{name}\" }} }}.\n");
        if (f.Person)
            o.Append("-- (The game lays a person's skin as a character's; yours is laid as any body's: draw it with body(\"" + name + "\").)\n");

        o.Append("bodies {\n");
        o.Append($"  {name} = {{\n");
        // The box is written as full width and height, the same numbers InFull prints.
        o.Append($"    box = {{ {Show(Fix.ToFloat(f.HalfWidth) * 2f)}, {Show(Fix.ToFloat(f.Height))} }},\n");
        for (var i = 0; i < f.Parts.Count; i++)
        {
            var part = f.Parts[i];
            // Twins are skipped here; their presence becomes both = true on the part before them.
            if (part.Twin)
                continue;
            var pair = i + 1 < f.Parts.Count && f.Parts[i + 1].Twin;
            o.Append($"    {{ name = \"{part.Name}\", size = {{ {part.W}, {part.H}, {part.D} }}, at = {{ {Show(part.X)}, {Show(part.Y)}, {Show(part.Z)} }}");
            // A fresh part with the same size, place and movement gets whatever joint
            // Figure.DefaultJoint gives it. The part's joint is written only when it differs from
            // that default.
            var blank = new FigurePart { W = part.W, H = part.H, D = part.D, X = part.X, Y = part.Y, Z = part.Z, Moves = part.Moves };
            Figure.DefaultJoint(blank);
            if (blank.JointX != part.JointX || blank.JointY != part.JointY || blank.JointZ != part.JointZ)
                o.Append($", joint = {{ {Show(part.JointX)}, {Show(part.JointY)}, {Show(part.JointZ)} }}");
            if (part.Moves != PartMoves.Still)
                o.Append($", moves = \"{part.Moves.ToString().ToLowerInvariant()}\"");
            if (part.Round)
                o.Append(", round = true");
            if (pair)
                o.Append(", both = true");
            if (part.Late)
                o.Append(", late = true");
            if (part.On >= 0)
                o.Append($", on = \"{f.Parts[part.On].Name}\"");
            // like names the part whose faces this one borrows, matching the "drawn like" wording
            // in InFull.
            if (part.Skin != i)
                o.Append($", like = \"{f.Parts[part.Skin].Name}\"");
            o.Append(" },\n");
        }
        if (f.Seats.Count > 0)
        {
            o.Append("    seats = {\n");
            foreach (var s in f.Seats)
                o.Append($"      {{ name = \"{s.Name}\", part = \"{(s.Part >= 0 && s.Part < f.Parts.Count ? f.Parts[s.Part].Name : "body")}\", "
                       + $"at = {{ {Show(s.X)}, {Show(s.Y)}, {Show(s.Z)} }}{(s.Facing != 0 ? $", facing = {s.Facing}" : "")}{(s.Driver ? ", driver = true" : "")}"
                       + $"{(s.Pose == SeatPose.Sit ? ", pose = \"sit\"" : "")} }},\n");
            o.Append("    },\n");
        }
        // This closes the body's table and then the bodies call.
        o.Append("  },\n}\n");
        return o.ToString();
    }

    /// <summary>The picture of that name in a folder, or null if there is none or it cannot be read as a picture.</summary>
    private static Vellevan.Drawing.Picture? Stamped(string folder, string name)
    {
        // A name Pictures.IsName rejects returns null before any path is built or any file is
        // touched.
        if (!Pictures.IsName(name))
            return null;
        var path = Path.Combine(folder, name + ".png");
        if (!File.Exists(path))
            return null;
        // Only a FormatException from decoding becomes null; any other error from reading the file
        // is thrown on to the caller.
        try
        {
            return Vellevan.Drawing.Png.Decode(File.ReadAllBytes(path));
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>Every picture a level keeps, laid six to a row in one picture, with the names of each row printed.</summary>
    private static int Sheet(List<string> args)
    {
        // At most one argument, the level's name; with none, Level is given null.
        if (args.Count > 1) return Usage("vellevan sheet [level]");
        var id = Level(args.Count == 1 ? args[0] : null);

        var folder = new LevelFolder(LevelDir(id));
        // The level's own pictures come first, then each site's pictures that the site owns
        // itself, named as site.picture.
        var names  = new List<string>(folder.Pictures);
        foreach (var site in SiteFolders(LevelDir(id)))
        {
            var there = folder.ForSite(site);
            foreach (var pic in there.Pictures)
                if (there.Own(pic))
                    names.Add(site + "." + pic);
        }
        if (names.Count == 0)
        {
            Console.WriteLine(id + ": the level has no pictures yet.");
            return 0;
        }

        // Each cell is 136 pixels, with an 8-pixel gap and margin: 13 pictures make 3 rows, a
        // sheet of 6 × 144 + 8 = 872 by 3 × 144 + 8 = 440.
        var cellSize = 136;
        // This rounds up: (13 + 5) / 6 = 3 rows, while 12 pictures give exactly 2.
        var rows     = (names.Count + 5) / 6;
        var side     = new Vellevan.Drawing.Picture(6 * (cellSize + 8) + 8, rows * (cellSize + 8) + 8);
        // The whole sheet is first filled opaque with one dark colour, so gaps, margins and
        // skipped cells show that colour.
        for (var i = 0; i < side.Rgba.Length; i += 4)
        {
            side.Rgba[i + 0] = 38;
            side.Rgba[i + 1] = 42;
            side.Rgba[i + 2] = 50;
            side.Rgba[i + 3] = 255;
        }

        var caption   = new List<string>();
        for (var i = 0; i < names.Count; i++)
        {
            // Every sixth name starts a new caption line numbered from 1.
            if (i % 6 == 0)
                caption.Add($"  row {i / 6 + 1}: ");
            caption[^1] += (i % 6 == 0 ? "" : ", ") + names[i];

            Vellevan.Drawing.Picture pic;
            // The name goes into the caption before decoding, so a picture that cannot be decoded
            // is still named while its cell stays empty.
            try
            {
                pic = Vellevan.Drawing.Png.Decode(File.ReadAllBytes(Path.Combine(LevelDir(id), Pictures.PathOf(names[i]))));
            }
            catch (FormatException)
            {
                continue;
            }
            var left = 8 + (i % 6) * (cellSize + 8);
            var top  = 8 + (i / 6) * (cellSize + 8);
            var clear = pic.HasAlpha();
            for (var y = 0; y < cellSize; y++)
            for (var x = 0; x < cellSize; x++)
            {
                // A picture with no transparency is tiled two by two: u runs 0 to 1 over the first
                // 68 pixels and wraps at x = 68. A see-through picture is stretched once across
                // the cell.
                var u     = clear ? x / (double)cellSize : x * 2 / (double)cellSize % 1;
                var v     = clear ? y / (double)cellSize : y * 2 / (double)cellSize % 1;
                // Nearest-pixel sampling, with row and column clamped to the picture's last so
                // rounding never reads past its end.
                var src   = (Math.Min(pic.Height - 1, (int)(v * pic.Height)) * pic.Width + Math.Min(pic.Width - 1, (int)(u * pic.Width))) * 4;
                var dst   = ((top + y) * side.Width + left + x) * 4;
                // The chequer squares are 12 pixels wide, and they show only through
                // transparent pixels.
                var back  = ((x / 12 + y / 12) & 1) == 0 ? 205 : 160;
                // Alpha blends the picture over the chequer: out = (c × a + back × (255 − a)) /
                // 255, so a = 255 keeps the colour, a = 0 shows the chequer. The sheet's own alpha
                // stays 255.
                var alpha = pic.Rgba[src + 3];
                for (var c = 0; c < 3; c++)
                    side.Rgba[dst + c] = (byte)((pic.Rgba[src + c] * alpha + back * (255 - alpha)) / 255);
            }
        }

        // The sheet is always written to pictures.png in the look folder, replacing one from an
        // earlier run.
        Directory.CreateDirectory(LookDir(id));
        var at = Path.Combine(LookDir(id), "pictures.png");
        File.WriteAllBytes(at, Vellevan.Drawing.Png.Encode(side));
        Console.WriteLine($"{id}: all {names.Count} pictures in one, left to right:");
        foreach (var line in caption)
            Console.WriteLine(line);
        Console.WriteLine("Look at it: " + at);
        Console.WriteLine("A block's face is laid two by two, so a seam between blocks would show; a see-through picture lies on a chequered ground.");
        return 0;
    }

    /// <summary>The sounds a level's game.lua says it makes, read the way the game reads them, or the reason they could not be.</summary>
    private static List<MadeSoundDef> MadeSounds(string id)
    {
        // Both are set by the thread and read only after Join, so exactly one of them carries the
        // outcome.
        List<MadeSoundDef>? made = null;
        string? mistake = null;

        // Read on its own thread with the game script's own room for its own working depth, the way the game reads it.
        var thread = new Thread(() =>
        {
            try { made = LuaGame.Load(LevelFile(id), true).Declared.Sounds; }
            catch (GameScriptException error) { mistake = error.Error.Line > 0 ? $"line {error.Error.Line}: {error.Error.Message}" : error.Error.Message; }
            catch (Exception error)           { mistake = error.Message; }
        }, 16 * 1024 * 1024);
        thread.Start();
        // Join waits for the script to finish, so made and mistake are complete when checked.
        thread.Join();
        // No list coming back, for whatever reason, is turned into a Problem carrying the reason
        // when one was caught.
        if (made is null)
            throw new Problem($"{id}: the level has a mistake, so its sounds cannot be read. {mistake}\nRun vellevan check, mend it, and ask again.");
        return made;
    }

    /// <summary>One sound the level's game.lua makes, by name, or the list of the ones it does: a near miss is offered as a fix.</summary>
    private static MadeSoundDef MadeSound(string id, string name)
    {
        var all = MadeSounds(id);
        // Names are matched exactly, case included.
        var def = all.Find(s => s.Name == name);
        if (def is not null)
            return def;

        var made = all.ConvertAll(s => s.Name);
        // With no sounds at all, the message shows how to declare one; otherwise it adds Suggest's
        // near miss and lists every sound.
        throw new Problem(made.Count == 0
            ? $"{id}: the level makes no sounds. A sound is declared in its game.lua: sounds {{ coin = {{ wave = \"square\", notes = \"B5 E6\", time = 0.08 }} }} (./vellevan guide look-and-sound, sounds)"
            : $"{id}: \"{name}\" is not a sound the level makes{Suggest(name, made)}. Its sounds: {string.Join(", ", made)}");
    }

    /// <summary>A length in seconds, with two decimals under ten seconds and one from there on.</summary>
    private static string Seconds(double seconds) => seconds.ToString(seconds < 10 ? "0.00" : "0.0", CultureInfo.InvariantCulture) + " s";

    /// <summary>One generated sound, in a line: its length, what it is made of, and how it would sound among the game's own.</summary>
    private static string SoundLine(MadeSoundDef def, float[] samples, float loudest)
    {
        Synth.Loudness(samples, out var peak, out var level);

        // Samples run at 32000 a second: 64000 samples read as 2.00 s.
        var line = $"{def.Name}: {Seconds(samples.Length / 32000.0)}, {def.Voices.Count} {(def.Voices.Count == 1 ? "voice" : "voices")}";
        // A loop is judged by its level over the whole sound against -26.5, and its peak is not
        // reported.
        if (def.Loop)
            return line + (level > -26.5
                ? ", loops, made as loud as the game's own music"
                : $", loops, as loud as it can be made without cutting off its loudest moments ({level.ToString("0", CultureInfo.InvariantCulture)} dB over all of it; the game's music is -25): "
                + "it is all short hits or very deep; a voice that holds its notes, a triangle or a square, fills it out");

        // Peak bands: under -45 is hardly heard, from -45 to under -32 quiet, over -11 very loud,
        // and nothing is added in between.
        line += ", loudness " + peak.ToString("0", CultureInfo.InvariantCulture) + " dB";
        // When a faint sound's loudest mix was above 0.2, the cause is given as pitch too deep
        // rather than volume too low.
        if (peak < -45) line += loudest > 0.2f ? "  (hardly heard: nearly all of it is too deep for small speakers; raise its pitch, or use a square or a triangle wave)"
                                                : "  (hardly heard: raise its volume)";
        else if (peak < -32) line += "  (quiet: as a footstep)";
        else if (peak > -11) line += "  (very loud: louder than anything of the game's own; lower its volume)";
        if (loudest > 1f)
            line += "  (its voices together were more than a sound can be, so all of it was turned down to fit)";
        return line;
    }

    /// <summary>Which background and music play at a place on the map, for one standing there.</summary>
    private static int HearAt(List<string> args, int x, int z)
    {
        // A height may follow the place, before the level's name: hear x z 48.
        var hear      = new HearState();
        int? atHeight = null;
        var place     = 2;
        // If the third argument reads as a whole number, it is the height and the level's name
        // moves to index 3: "10 20 48 mine" gives height 48; "10 20 mine" leaves the name at index
        // 2.
        if (args.Count > 2 && int.TryParse(args[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var up))
            (atHeight, place) = (up, 3);
        // More than one argument after the place is refused with the usage line.
        if (args.Count > place + 1) return Usage("vellevan hear x z [y] [level]");
        hear.id = Level(args.Count > place ? args[place] : null);

        hear.source = LevelSource.Read(LevelDir(hear.id), null);
        if (hear.source.Problem is not null) throw new Problem($"{hear.id}: {hear.source.ProblemFile}: {hear.source.Problem}");

        // Read on its own thread, with the game script's own room for its own working depth, the way the game reads it.
        hear.defs = null;
        hear.map  = null;
        hear.why  = null;
        var thread = new Thread(hear.Load, 16 * 1024 * 1024);
        thread.Start();
        thread.Join();
        if (hear.map is null) throw new Problem($"{hear.id}: the level has a mistake, so what plays where cannot be told: {hear.why} (vellevan check)");

        hear.world = hear.map.World;
        // The place must lie within 0 to SizeX − 1 across and 0 to SizeZ − 1 along.
        if (x < 0 || z < 0 || x >= hear.world.SizeX || z >= hear.world.SizeZ)
            throw new Problem($"{hear.id}: {x}, {z} is outside the map, which is {hear.world.SizeX} across and {hear.world.SizeZ} along");

        // The sound places are resolved against the world's zones before any place is looked up or
        // chosen.
        SoundPlaces.Resolve(hear.defs!.SoundPlaces, hear.world.Zones);

        // With no height given, they stand on the highest solid block there, or at the bottom of the map.
        var head = atHeight ?? 0;
        // The scan runs down from the top; with the highest solid block at y = 12, the head is at
        // 13. A column with no solid block leaves it at 0.
        if (atHeight is null)
            for (var y = hear.world.SizeY - 1; y >= 0; y--)
                if (hear.world.Solid(x, y, z))
                {
                    head = y + 1;
                    break;
                }
        // The stander is put in the middle of the column, at the head height found, and counted as
        // on the ground.
        var standing = new MotionState { X = Fix.MiddleOf(x), Y = Fix.Of(head), Z = Fix.MiddleOf(z), Grounded = true };
        // standing is passed by ref, so At may change it while working out the place.
        hear.standing = SoundPlaces.At(hear.world, ref standing, hear.defs.Tuning);
        int background = 0, music = 0;
        // Choose also fills which background and music were picked, through the two out values.
        var (backgroundLine, musicLine) = SoundPlaces.Choose(hear.defs.SoundPlaces, hear.world, ref hear.standing, out background, out music);

        // The block stood on is named only when its index lies between 1 and Blocks.Count − 1.
        Console.WriteLine($"{hear.id}: standing at {x}, {head}, {z}" + (hear.standing.Roofed ? ", under a roof" : "") + (hear.standing.Wet ? ", the head under water" : "")
                       + (hear.standing.On > 0 && hear.standing.On < hear.defs.Blocks.Count ? ", on " + hear.defs.Blocks[hear.standing.On].Name : ""));
        Console.WriteLine(hear.DescribeSound("background", backgroundLine, background, hear.defs.Background));
        Console.WriteLine(hear.DescribeSound("music",      musicLine,      music,      hear.defs.Music));
        return 0;
    }

    /// <summary>The sounds a level makes for itself with the synth, at the levels they play at, and the sound files it keeps.</summary>
    private static int SoundsOf(List<string> args)
    {
        if (args.Count > 1) return Usage("vellevan sounds [level]");
        var id = Level(args.Count == 1 ? args[0] : null);

        var made = MadeSounds(id);
        var files  = new LevelFolder(LevelDir(id)).Sounds;
        // With neither made sounds nor files, the level gets a pointer to how to declare one, and
        // the command still succeeds.
        if (made.Count == 0 && files.Count == 0)
        {
            Console.WriteLine(id + ": the level makes no sounds and has no sound files. A sound the game makes itself is declared in game.lua: sounds { coin = { ... } } (./vellevan guide look-and-sound, sounds).");
            return 0;
        }

        if (made.Count > 0)
        {
            Console.WriteLine($"{id}: {made.Count} {(made.Count == 1 ? "sound" : "sounds")} the level makes:");
            var seconds = 0.0;
            foreach (var def in made)
            {
                // Each sound is rendered in full, to measure its length and loudness and add to
                // the total.
                var samples = Synth.Render(def, out var loudest);
                seconds += samples.Length / 32000.0;
                Console.WriteLine("  " + SoundLine(def, samples, loudest));
            }
            Console.WriteLine($"  together {Seconds(seconds)} of the 240 s a level may make");
            Console.WriteLine("  Loudness is in decibels below the loudest a sound can be, as an ear hears it (the game's own: a pickup -17, a sword's swing -27, a footstep -36). A sound played once sits well between -24 and -14.");
            Console.WriteLine("  More about one: vellevan sound <name>. To let the player hear one: vellevan hear <name>.");
        }

        if (files.Count > 0)
            Console.WriteLine(id + ": sound files in its sounds folder: " + string.Join(", ", files));
        return 0;
    }

    /// <summary>Whether a sound is written out twice over: a loop of fifteen seconds or less.</summary>
    private static bool TwiceOver(MadeSoundDef def, float[] samples)
    {
        // 480000 samples at 32000 a second is fifteen seconds, so a loop of exactly fifteen
        // seconds counts.
        const int Short = 480000;
        return def.Loop && samples.Length <= Short;
    }

    /// <summary>A made sound written as a wav file in the level's look folder, twice over where it is a short loop; gives the file's path.</summary>
    private static string WriteSoundFile(string id, MadeSoundDef def, float[] samples)
    {
        Directory.CreateDirectory(LookDir(id));
        var path  = Path.Combine(LookDir(id), def.Name + ".wav");
        var twice = samples;
        // A short loop is written out twice over: a one-second loop of 32000 samples becomes
        // 64000. Longer loops and sounds that do not loop are written once.
        if (TwiceOver(def, samples))
        {
            twice = new float[samples.Length * 2];
            Array.Copy(samples, 0, twice, 0, samples.Length);
            Array.Copy(samples, 0, twice, samples.Length, samples.Length);
        }
        // Synth.Wav encodes the samples, and any file of the same name in the look folder is
        // replaced.
        File.WriteAllBytes(path, Synth.Wav(twice));
        return path;
    }
}
