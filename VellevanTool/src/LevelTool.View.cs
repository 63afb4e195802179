/*
 * Turns the view, body, pose and move commands into lists of pictures for the game to take. Each
 * command reads its flags first, returning Usage on a malformed one or throwing Problem when a
 * name is not in the level. It then builds Shot entries, each a file path, a sentence saying what
 * the picture shows, and tags added with With. All of them end in TakePictures. The helpers number
 * repeated "--from" pictures, resolve animal kinds, describe a state's own moves and cues, read
 * the time budget, and find the game's program from the file the game writes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using Vellevan.Core;
using Vellevan.Scripting;

public static partial class LevelTool
{
    private static int ViewCommand(List<string> args)
    {
        // "--from" and "--at" places are kept in two lists and paired by index, so the n-th
        // "--from" goes with the n-th "--at".
        List<BlockPlace> taken = new(), aimed = new();
        List<string> zones = new(), spawns = new(), animals = new(), copies = new();
        string? site = null;
        double? hour = null;
        bool named = false, list = false, clear = false;
        int width = ShotWidth, height = ShotHeight;
        string? bring = null, field = null;
        bool regionMap = false;
        // -1 means no "--below" was given.
        int below = -1;

        for (int i = 0; i < args.Count; i++)
        {
            // Takes the flag's argument and moves i past it, so the loop does not read it again as
            // a flag; at the end of args it yields null.
            string value() => i + 1 < args.Count ? args[++i] : null;
            switch (args[i])
            {
                case "--from":
                case "--at":
                    string flag = args[i], at = value();
                    // When Place rejects the text, the message reuses the tail of the shared
                    // pairing message from its word "like" on, so both errors show the same
                    // example.
                    BlockPlace? place = Place(at);
                    if (place is null) return Usage(flag + " takes a place as x,y,z in blocks, not '" + at + "': " +
                        "--from needs an --at for each: the place the picture is taken from and the place it looks at, each x,y,z in blocks, like: vellevan view --from 40,23,31 --at 40,22,40"[("--from needs an --at for each: the place the picture is taken from and the place it looks at, each x,y,z in blocks, like: vellevan view --from 40,23,31 --at 40,22,40".IndexOf("like", StringComparison.Ordinal))..]);
                    (flag == "--from" ? taken : aimed).Add(place.Value);
                    break;
                case "--zone": { string name = value(); if (name is null) return Usage("--zone takes a zone's name: vellevan view --zone red_goal"); zones.Add(name); break; }
                case "--spawn": { string name = value(); if (name is null) return Usage("--spawn takes a start's name: vellevan view --spawn red_spawn"); spawns.Add(name); break; }
                case "--animal": { string kind = value(); if (kind is null) return Usage("--animal takes a kind of animal: vellevan view --animal chicken"); animals.Add(kind); break; }
                // Only one site per run: a second "--site" is a usage error, not a second set of
                // pictures.
                case "--site": { string name = value(); if (name is null || site is not null) return Usage("--site takes one site's name: vellevan view --site dragon_cave"); site = name; break; }
                case "--copy": { string name = value(); if (name is null) return Usage("--copy takes a copy's name: vellevan view --copy cave_north"); copies.Add(name); break; }
                case "--hour":
                    string text = value();
                    // The invariant culture makes "6.5" parse the same on every machine; both 0
                    // and 24 are accepted.
                    if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double when) || when < 0 || when > 24)
                        return Usage("--hour takes the hour of the day, 0 to 24, like --hour 21 or --hour 6.5, not '" + text + "'");
                    hour = when;
                    break;
                case "--size": {
                    string value2 = value();
                    // PictureSize writes width and height through out; a failure returns at once,
                    // so the overwritten defaults are never used.
                    if (!PictureSize(value2, out width, out height))
                        return Usage($"--size takes a picture's size as width x height, each side {LeastShotHeight} to {MostShotWidth}, no more pixels than {Size(MostShotWidth, MostShotHeight)}, like --size 1920x1080, --size 1080x1920 or --size 1440x1440, not '{value2}'");
                    break;
                }
                case "--zones": named = true; break;
                case "--clear": clear = true; break;
                case "--field": { string name = value(); if (name is null) return Usage("--field takes a field's name: vellevan view --field temperature"); field = name; break; }
                case "--regions": regionMap = true; break;
                // Only a height of zero or more selects the below view; a negative one leaves
                // below under 0 and the ordinary pictures are taken.
                case "--below": { string n = value(); if (n is null || !int.TryParse(n, NumberStyles.Integer, CultureInfo.InvariantCulture, out below)) return Usage("--below takes a height: vellevan view --below 300"); break; }
                case "--list": list = true; break;
                default:
                    // The first bare word is kept as the level to look at; any unknown flag, or a
                    // second bare word, is a usage error.
                    if (args[i].StartsWith("--", StringComparison.Ordinal) || bring is not null) return Usage("'" + args[i] + "' is not understood: vellevan view [level] [--from x,y,z --at x,y,z] [--zone name] [--spawn name] [--animal kind] [--site name] [--copy name] [--hour 21] [--zones] [--clear] [--size 1920x1080]");
                    bring = args[i];
                    break;
            }
        }
        // Checked after the loop, because a "--from" may come before or after its "--at".
        if (taken.Count != aimed.Count) return Usage("--from needs an --at for each: the place the picture is taken from and the place it looks at, each x,y,z in blocks, like: vellevan view --from 40,23,31 --at 40,22,40");

        // These three views return before any other flag is used, in this order: field, then
        // regions, then below.
        if (field is not null)
            return FieldView(bring, field);
        if (regionMap) return RegionsView(bring);
        if (below >= 0) return BelowView(bring, below);

        Stopwatch stopwatch = Stopwatch.StartNew();
        // Level turns the bare word, or null when none was given, into the level id that every
        // path and message below uses.
        string id = Level(bring);
        if (site is not null)
        {
            // The names a level's files give its pieces: a site to ask for must be one some
            // site of the level carries in its own name.
            List<string> names = LevelSource.Read(LevelDir(id)).Sites.Select(s => s.Site).ToList();
            // Checked against the level's source before Look runs, so an unknown name gets
            // suggestions and the full list of sites.
            if (!names.Contains(site))
                throw new Problem(names.Count == 0
                    ? $"{id} has no sites: a site is a file of its own, sites/<name>.lua (./vellevan guide places, \"Sites\")"
                    : $"{id} has no site '{site}'{Suggest(site, names)}. Its sites: {string.Join(", ", names)}", 1);
        }
        Looked l = Look(id, site);
        GameMap map = l.Map;
        string dir = LookDir(id);
        List<Shot> shots = new();
        // Only the things that pick a subject count; hour, clear and zones alone still give the
        // default set of pictures.
        bool explicitLook = taken.Count + zones.Count + spawns.Count + animals.Count + copies.Count > 0 || site is not null;

        if (site is not null)
        {
            // The unplaced copy, read the way its file stands it: the four sides and a little
            // above (its front is the file's own, north), then straight down.
            SiteCopy cut = map.Sites[0];
            // Angles run south 0, west 90, north 180, east 270, which is why the copies below use
            // 315 for their south-east view. Each side is seen from 25, against 80 for the shot
            // from above.
            foreach ((string part, double ground) in new[] { ("north", 180.0), ("east", 270.0), ("south", 0.0), ("west", 90.0) })
                shots.Add(AtBox(l, Path.Combine(dir, $"view-site-{FilePart(site)}-{part}.png"),
                    $"the site {site} alone on flat ground, from its {part} side and a little above (its front, as written, is its north side)",
                    cut.Min, cut.Max, ground, 25.0, width, height));
            // Tagged clear here, so the "--clear" pass below neither adds the tag again nor
            // repeats its note.
            shots.Add(AtBox(l, Path.Combine(dir, $"view-site-{FilePart(site)}-above.png"),
                $"the site {site} alone on flat ground, from above (north is up the picture)",
                cut.Min, cut.Max, 0.0, 80.0, width, height).With("clear"));
        }

        foreach (string name in copies)
        {
            // Copies are matched by their placed name, not by the site they copy.
            SiteCopy cut = map.Sites.Find(x => x.Name == name) ?? throw new Problem(
                map.Sites.Count == 0
                    ? $"{id} places no sites: place {{ \"dragon_cave\", at = {{ x, z }}, name = \"cave_north\" }} in game.lua's map puts a copy of one"
                    : $"{id} has no copy of a site named '{name}'{Suggest(name, map.Sites.Select(x => x.Name).ToList())}. Its copies: {string.Join(", ", map.Sites.Select(x => x.Name))}", 1);
            // The copy where it stands: from the south-east and above, then straight down.
            shots.Add(AtBox(l, Path.Combine(dir, $"view-copy-{FilePart(name)}.png"),
                $"the copy {name} of the site {cut.Site} where it stands, from the south-east and above",
                cut.Min, cut.Max, 315.0, 35.0, width, height));
            shots.Add(AtBox(l, Path.Combine(dir, $"view-copy-{FilePart(name)}-above.png"),
                $"the copy {name} of the site {cut.Site} from above (north is up the picture)",
                cut.Min, cut.Max, 0.0, 80.0, width, height).With("clear"));
        }

        // Read once, before the loop, so a run's pairs get consecutive numbers: with view-from-1
        // and view-from-3 already present, two pairs are saved as view-from-4 and view-from-5.
        int number = FromNumber(dir);
        for (int i = 0; i < taken.Count; i++)
        {
            // A camera cannot look at its own place, so a pair closer than 0.01 blocks is refused
            // before any picture is taken.
            if ((aimed[i] - taken[i]).Length < 0.01) return Usage($"the picture {i + 1} looks at the place it is taken from ({taken[i]}): --at must be somewhere else");
            shots.Add(View(Path.Combine(dir, "view-from-" + (number + i).ToString(CultureInfo.InvariantCulture) + ".png"),
                "from { " + taken[i].ToString().Replace(",", ", ") + " } looking at { " + aimed[i].ToString().Replace(",", ", ") + " }, as a player there would see it",
                taken[i], aimed[i], PlayerView, width, height));
        }

        // Zones the level placed, by name: one shot each name given.
        foreach (string name in zones)
        {
            // Unnamed zones are left out of the suggestions; when no zone has a name, the message
            // explains what a zone is instead.
            Zone? z = map.FindZone(name) ?? throw new Problem(
                map.Zones.Select(x => x.Name).Where(x => x.Length > 0).ToList() is var names && names.Count > 0
                    ? $"{id} has no zone '{name}'{Suggest(name, names)}. Its zones: {string.Join(", ", names)}"
                    : $"{id} has no zones: a zone is a piece of the map, zone {{ name = \"goal\", from = {{ ... }}, to = {{ ... }} }} (./vellevan guide places)", 1);
            shots.Add(AtZone(l, dir, z, width, height));
        }

        // Starts the level placed, by name: one shot each name given.
        Spawn found = default;
        foreach (string name in spawns)
        {
            if (!map.FindSpawn(name, out found))
                throw new Problem(
                    map.Spawns.Select(x => x.Name).Where(x => !string.IsNullOrEmpty(x)).ToList() is var names && names.Count > 0
                        ? $"{id} has no start '{name}'{Suggest(name, names)}. Its starts: {string.Join(", ", names)}"
                        : $"{id}'s starts have no names to ask for: give one a name, spawn {{ name = \"red_spawn\", at = {{ ... }} }}", 1);
            shots.Add(AtStart(l, dir, found, width, height));
        }

        // Animals the level placed, by kind: the kind must stand on the map as it opens.
        foreach (string name in animals)
        {
            // KindOf throws on a kind the level never declared; the check after it covers a
            // declared kind with no animal placed at the start.
            int kind = KindOf(l, name);
            if (!map.Animals.Exists(a => a.Kind == kind))
                throw new Problem($"no {name} stands on {id}'s map as it opens (animal {{ kind = \"{name}\", at = {{ ... }} }} puts some; the pictures are taken before any rule runs, so animals the rules put are not in them)", 1);
            shots.Add(AtAnimal(l, dir, kind, width, height));
        }

        // Nothing asked for: the level from above twice, then from each of its first four
        // starts, then its middle.
        if (!explicitLook)
        {
            // Two shots from above, differing only in the flag passed to Above.
            shots.Add(Above(l, dir, false, width, height));
            shots.Add(Above(l, dir, true, width, height));
            // The same set goes to every FromStart call in this loop.
            HashSet<string> teams = new();
            // At most four starts, fewer if the map has fewer, and none when it has no starts.
            for (int i = 0; i < map.Spawns.Count && i < 4; i++)
                shots.Add(FromStart(l, dir, map.Spawns[i], i + 1, teams, width, height));
            shots.Add(Middle(l, dir, width, height));
        }

        // What holds for every picture: the hour, the haze held at nought and the zones drawn.
        foreach (Shot shot in shots)
        {
            // Every picture gets the same hour and the same notes, whichever path added it.
            if (hour is { } when)
            {
                shot.With("hour=" + Num(when));
                // The hour is split into a clock time: 6.5 gives 06:30, and 24 wraps to 00:00.
                int hours = (int)Math.Floor(when) % 24, minutes = (int)Math.Round((when - Math.Floor(when)) * 60) % 60;
                shot.What += ", at " + hours.ToString("00", CultureInfo.InvariantCulture) + ":" + minutes.ToString("00", CultureInfo.InvariantCulture);
            }
            // Skipped for shots already tagged clear, which includes the pictures from above of a
            // site or copy.
            if (clear && !shot.Fields.Contains("clear")) { shot.With("clear"); shot.What += " (the haze held at nought)"; }
            if (named)
            {
                shot.With("zones");
                shot.What += map.Zones.Count == 0 ? " (the level has no zones to draw)" : ", its zones drawn as faint coloured boxes with their names (only these pictures show them)";
            }
        }

        // Each zone becomes one tab-separated line: "zone", its name, then its min and max corners
        // as x,y,z. The list stays empty unless "--zones" was given.
        List<string> zoned = named
            ? map.Zones.Select(z => $"zone\t{Field(z.Name)}\t{z.Min.X},{z.Min.Y},{z.Min.Z}\t{z.Max.X},{z.Max.Y},{z.Max.Z}").ToList()
            : new List<string>();
        return TakePictures(id, shots, zoned, list, stopwatch, "view", site);
    }

    /// <summary>The number the next look's first "--from" picture uses: the number after the
    /// highest "view-from-N.png" already in the look's folder, or 1, so several looks can be
    /// compared and cited without overwriting the last.</summary>
    private static int FromNumber(string lookDir)
    {
        // Files whose part after the prefix is not a plain unsigned number are passed over;
        // NumberStyles.None refuses signs and spaces.
        const string prefix = "view-from-";
        int highest = 0;
        if (Directory.Exists(lookDir))
            foreach (string path in Directory.GetFiles(lookDir, prefix + "*.png"))
                if (int.TryParse(Path.GetFileNameWithoutExtension(path)[prefix.Length..], NumberStyles.None, CultureInfo.InvariantCulture, out int n) && n > highest && n < 1_073_741_823) highest = n;
        // A missing folder or no matching file gives 1.
        return highest + 1;
    }

    /// <summary>The index of the level's kind of animal of that name; an unknown kind is a
    /// problem that names the kinds the level declared.</summary>
    private static int KindOf(Looked l, string kind)
    {
        // A negative index means the level declares no kind of that name.
        int index = l.Defs.AnimalIndex(kind);
        if (index >= 0) return index;
        List<string> kinds = l.Defs.Animals.Select(a => a.Name).ToList();
        // A level with no kinds at all gets an explanation instead of an empty list.
        throw new Problem(kinds.Count == 0
            ? $"{l.Id} has no animals: a level declares its kinds in animals {{ ... }} (./vellevan guide animals)"
            : $"{l.Id} has no kind of animal '{kind}'{Suggest(kind, kinds)}. Its kinds: {string.Join(", ", kinds)}", 1);
    }

    /// <summary>An animal's body in its skin from four sides, in one picture.</summary>
    private static int BodyCommand(List<string> args)
    {
        // Remove takes out only the first copy of a flag; a repeated "--grid" is left in args and
        // fails the check for stray flags below.
        bool grid = args.Remove("--grid");
        bool list = args.Remove("--list");
        int width = ShotWidth, height = ShotHeight;
        int size = args.IndexOf("--size");
        if (size >= 0)
        {
            if (size + 1 >= args.Count || !PictureSize(args[size + 1], out width, out height))
                return Usage($"--size takes a picture's size as width x height, from {Size(LeastShotWidth, LeastShotHeight)} to {Size(MostShotWidth, MostShotHeight)}, like --size 1920x1080");
            // The flag and its value are removed before the bare words are counted, so only the
            // kind and an optional level remain.
            args.RemoveRange(size, 2);
        }
        // One or two bare words: the kind, then the level when a second is given.
        if (args.Count < 1 || args.Count > 2 || args.Exists(a => a.StartsWith("--", StringComparison.Ordinal))) return Usage("vellevan body kind [--grid] [level]: an animal's body in its skin from four sides, like vellevan body chicken");

        Stopwatch stopwatch = Stopwatch.StartNew();
        string id = Level(args.Count == 2 ? args[1] : null);
        Looked l = Look(id);
        int kind = KindOf(l, args[0]);
        AnimalDef animal = l.Defs.Animals[kind];
        // Size is used only in the description, turned from Fix into a float for printing.
        float scale = Fix.ToFloat(animal.Size);
        Shot shot = new Shot("body", Path.Combine(LookDir(id), "body-" + FilePart(animal.Name) + ".png"),
            $"the {animal.Name}'s body (the body {l.Defs.Figures[animal.Figure].Name}, at size {Num(scale)}) in its skin, beside a character {Num(1.75)} blocks tall: " +
            "top left from the front and a little to its left, top right from its right side, bottom left from behind and a little to its right, bottom right from above (its front at the top)" + (grid ? ", standing on a floor of one-block squares" : ""))
            .With("kind=" + animal.Name).With("size=" + Size(width, height));
        if (grid) shot.With("grid");
        return TakePictures(id, new List<Shot> { shot }, new List<string>(), list, stopwatch, "body", null);
    }

    /// <summary>An animal's body in a state as a strip of frames: "pose" shows it in the
    /// state, "move" the level's own moves in it with their times and cues.</summary>
    private static int PoseCommand(List<string> args, bool move = false)
    {
        string use = move
            ? "vellevan move kind state [--frames 8] [--ridden] [level]: the body through a state, its movements of the level's own with their times and cues, as a strip of frames, like vellevan move dog sneeze"
            : "vellevan pose kind state [--frames 6] [--ridden] [level]: the body in a state as a strip of frames, like vellevan pose chicken walk; vellevan pose horse ridden: standing with a rider on each seat";
        bool list = args.Remove("--list");
        bool ridden = args.Remove("--ridden");
        // The default frame count differs between move and pose.
        int frames = move ? MoveFrames : PoseFrames;
        int frameArg = args.IndexOf("--frames");
        if (frameArg >= 0)
        {
            // NumberStyles.None lets no sign or spaces through; the count must be FewestFrames to MostFrames.
            if (frameArg + 1 >= args.Count || !int.TryParse(args[frameArg + 1], NumberStyles.None,
                    CultureInfo.InvariantCulture, out frames) || frames is < FewestFrames or > MostFrames)
                return Usage($"--frames takes how many frames, {FewestFrames} to {MostFrames}, like --frames 8");
            // As with "--size", the flag and its number are removed before the bare words are
            // counted.
            args.RemoveRange(frameArg, 2);
        }
        // Two or three bare words: kind, state, then an optional level.
        if (args.Count < 2 || args.Count > 3 || args.Exists(a => a.StartsWith("--", StringComparison.Ordinal))) return Usage(use);

        Stopwatch stopwatch = Stopwatch.StartNew();
        string id = Level(args.Count == 3 ? args[2] : null);
        Looked l = Look(id);
        int kind = KindOf(l, args[0]);
        AnimalDef animal = l.Defs.Animals[kind];
        string state = args[1];
        // The states offered include fly only according to animal.Flies, and the names list feeds
        // both the error messages and the ridden check.
        List<BodyStateDef> shown = BodyStates.All(animal.States, animal.Flies);
        List<string> names = shown.ConvertAll(s => s.Name);
        // "ridden" asked of a kind with no state of that name: it is shown standing, with
        // its riders.
        if (state == "ridden" && !names.Contains("ridden")) { state = "stand"; ridden = true; }
        List<Seat> seats = l.Defs.Figures[animal.Figure].Seats;
        // Refused up front, because a ridden picture without seats would show no rider.
        if (ridden && seats.Count == 0) throw new Problem($"a {animal.Name}'s body ({l.Defs.Figures[animal.Figure].Name}) has no seats, so nobody rides it: seats are written in its body, after its boxes, like seats = {{ {{ name = \"saddle\", part = \"body\", at = {{ 0, 5, 2 }}, driver = true }} }} (./vellevan guide animals, \"Riding\")", 1);
        if (state == "fly" && !animal.Flies) throw new Problem("a " + animal.Name + " does not fly, so it has no fly pose (a kind that may fly says flies = true in animals { ... }): its states are " + string.Join(", ", names), 1);
        BodyStateDef? point = shown.Find(s => s.Name == state);
        if (point is null) throw new Problem($"there is no state '{state}'{Suggest(state, names)}: a pose is one of {string.Join(", ", names)}", 1);
        // A variant is shown in the situation it is a variant of; a state that names no
        // situation is shown standing.
        string situation = point.Variant ? BodyStates.SituationNames[(int)point.Of]
            : BodyStates.SituationNamed(state) >= 0 ? state : "stand";
        float size = Fix.ToFloat(animal.Height);
        // Only walk, run and fly move the body; every other situation is drawn at speed 0.
        double moving = situation == "walk" ? Fix.ToFloat(animal.Speed)
            : situation == "run" ? Fix.ToFloat(animal.Run)
            : situation == "fly" ? Fix.ToFloat(animal.FlightSpeed) : 0;
        // A body is lifted only in air or fly: half its height, never less than 0.4 blocks, so
        // height 0.6 gives 0.4 and height 2 gives 1.
        double lift = situation is "air" or "fly" ? Math.Max(0.4, 0.5 * size) : 0;
        bool wings = l.Defs.Figures[animal.Figure].Parts.Exists(p => p.Moves == PartMoves.Wing);
        // A stride needs ground speed, and a flutter needs the body to have at least one wing
        // part.
        bool stride = point.Has(BodyMove.Stride) && moving > 0, flutter = point.Has(BodyMove.Flap) && wings;
        // Checked in this order, so a flying body with wings is described as a wing beat, not a
        // stride.
        string round = stride && lift == 0 ? "one stride" : flutter ? "one beat of its wings"
            : lift > 0 ? "a moment in the air" : point.Has(BodyMove.Lie) ? "one breath, asleep"
            : situation == "hurt" ? "a blow, as it flinches and comes back" : situation == "stand" ? "one breath, standing" : "one breath";
        string said = situation == "stand" ? "standing" : situation == "walk" ? "walking" : situation == "run" ? "running" : situation == "air" ? "in the air" : situation == "fly" ? "flying" : situation == "sleep" ? "asleep" : situation == "carried" ? "carried (on nothing here: on a player's head in play)" : "hurt, standing";
        if (point.Variant) said = "in its state " + state + " (" + said + ", while it is " + BodyStates.Words(point.When).Replace(", ", " and ") + ")";
        else if (BodyStates.SituationNamed(state) < 0) said = "in its state " + state + ", which the rules play (standing)";
        // Each seat is described by name, whether it steers, how its rider sits, and any turn away
        // from the body's front.
        if (ridden) said += $", with a rider on each of its {seats.Count.ToString(CultureInfo.InvariantCulture)} seat{(seats.Count == 1 ? "" : "s")} (" +
            string.Join("; ", seats.ConvertAll(t => (t.Name.Length > 0 ? t.Name : "a seat")
                + (t.Driver ? ", who steers" : "")
                + (t.Pose == SeatPose.Sit ? ", sitting as on a bench" : ", astride")
                + (t.Facing != 0 ? ", facing " + t.Facing.ToString(CultureInfo.InvariantCulture) + " degrees from its front" : ""))) +
            "), each sitting where the game seats a rider: look that each is on its seat, not sunk into the body nor floating";
        string ate = point.Has(BodyMove.Graze) || point.Has(BodyMove.LookAbout) ? "; now and then it grazes or looks about, which a strip does not show" : "";
        // May replace round with the span of the level's own moves, so it must run before round
        // goes into the description.
        string written = WrittenSaid(l.Defs, point, frames, ref round);
        string lead = move ? "move" : "pose";
        // For a horse asked "ridden" with no such state, state is now "stand", so the file is
        // pose-horse-stand-ridden.png.
        Shot shown_ = new Shot("pose", Path.Combine(LookDir(id), $"{lead}-{FilePart(animal.Name)}-{state}{(ridden ? "-ridden" : "")}.png"),
            $"the {animal.Name} {said}: {frames.ToString(CultureInfo.InvariantCulture)} frames across {round}, from its right side and a little in front, numbered 1 to {frames.ToString(CultureInfo.InvariantCulture)} from left to right (the frame after the last is the first again)" + (lift > 0 ? ", " + Num(lift) + " blocks above the floor" : "") + written + ate)
            .With("kind=" + animal.Name).With("state=" + state).With("frames=" + frames.ToString(CultureInfo.InvariantCulture)).With("speed=" + Num(moving)).With("lift=" + Num(lift));
        if (ridden) shown_ = shown_.With("riders=1");
        return TakePictures(id, new List<Shot> { shown_ }, new List<string>(), list, stopwatch, move ? "move" : "pose", null);
    }

    /// <summary>What the level's own moves say of a state over <paramref name="frames"/>
    /// frames: <paramref name="round"/> becomes their span and names, and the cues that
    /// fall in the span are listed with the frame each lands on.</summary>
    private static string WrittenSaid(Definitions defs, BodyStateDef state, int frames, ref string round)
    {
        // Times are counted in hundredths of a second, since they are divided by 100 to print as
        // seconds.
        int span = Moves.Span(state, defs.Moves);
        // With no span, round keeps the wording chosen by the caller and nothing is added to the
        // description.
        if (span <= 0) return "";
        List<string> written = new(), cued = new();
        // Written is a 1-based index into defs.Moves; 0 and out-of-range values are skipped.
        foreach (MoveUse move in state.Moves.Where(m => m.Written > 0 && m.Written <= defs.Moves.Count))
        {
            MoveDef def = defs.Moves[move.Written - 1];
            written.Add(def.Name);
            foreach (MoveCue cue in def.Cues)
            {
                // A stride move's cue is stretched to the span: with Length 50, a cue at 25 and a
                // span of 100, it lands at 50. Other moves keep the cue time as written.
                float at = def.Stride != 0
                    ? cue.At * 1f / Math.Max(1, (int)def.Length) * span
                    : cue.At;
                // Cues that land after the span are not in one round, so they are not listed.
                if (at > span) continue;
                string named = cue.Kind == CueKind.Sound ? "the sound " + cue.Name
                    : cue.Kind == CueKind.Tell ? "the tell " + cue.Name
                    : "the " + (cue.Kind == CueKind.Aimed ? "aimed " : "") + "effect "
                        + (cue.Effect >= 0 && cue.Effect < defs.Effects.Count ? defs.Effects[cue.Effect].Name : "?")
                        + (cue.Kind == CueKind.Aimed ? " for " + Num(cue.Seconds / 100.0) + " s " + (cue.AtTarget ? "at the play's target" : "ahead") : "");
                // FrameOf counts from 0; one is added to match the frame numbers printed under the
                // strip.
                cued.Add($"{named} at {Num(at / 100.0)} s (frame {Moves.FrameOf(at, span, frames) + 1})");
            }
        }
        round = $"one round of {Num(span / 100.0)} s ({string.Join(", ", written)})";
        return "; each frame's time is written under it" + (cued.Count > 0
            ? ", and the cues that fall in it beside it in gold: " + string.Join("; ", cued)
            : ", and no cue falls in any");
    }

    /// <summary>Seconds the picture-taking gets in all: VELLEVAN_LOOK_SECONDS when it holds
    /// 30 to 600, else <see cref="LookSeconds"/>.</summary>
    private static double LookBudget()
    {
        double seconds;
        // An unset, unparsable or out-of-range value falls back to LookSeconds.
        return double.TryParse(Environment.GetEnvironmentVariable("VELLEVAN_LOOK_SECONDS"), NumberStyles.Float, CultureInfo.InvariantCulture, out seconds) && seconds is >= 30 and <= 600 ? seconds : LookSeconds;
    }

    /// <summary>The game's program, as the game itself last wrote it into
    /// <see cref="GamePlace"/>.</summary>
    private static string GameProgram()
    {
        // Only the first line of the file is read, trimmed; a missing file gives an empty string
        // and the same problem as an empty one.
        string game = File.Exists(GamePlace) ? File.ReadAllText(GamePlace).Split('\n')[0].Trim() : "";
        if (game.Length == 0) throw new Problem(
            "the game takes these pictures itself, and it has not told this workshop where it is yet. "
            + "Ask the player to open Vellevan once (its My games screen is enough: the game then writes where it is into this folder), and try again.", 1);
        // Catches a program that has been moved since the game last wrote where it was.
        if (!File.Exists(game)) throw new Problem(
            "the game takes these pictures itself, and it is no longer where it was (" + game + "): "
            + "it was moved or taken away. Ask the player to open Vellevan once (its My games screen is enough: the game then writes where it is into this folder), and try again.", 1);
        return game;
    }
}
