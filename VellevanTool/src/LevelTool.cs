/*
 * Runs the vellevan command line over levels kept in a home folder. Main takes the home from
 * --home, else from VELLEVAN_HOME, else a Vellevan folder in the user's profile, and passes the
 * remaining words to the command named first; a Problem becomes its message and exit code. Every
 * folder and file path is built from that home, so it must be set before any of them is used.
 * Level decides which level a command means, Keep records text as a numbered change with a
 * manifest of the level's other files by content print, and a check runs GameCheck on its own
 * thread before Report prints the result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Vellevan.Core;
using Vellevan.Drawing;
using Vellevan.Scripting;

public static partial class LevelTool
{
    /// <summary>
    /// Longest title a change may have, counted after Title has cleaned it; a longer one stops with
    /// exit code 2.
    /// </summary>
    public const int MaxTitle = 80;
    /// <summary>
    /// Longest level id: IsLevelId rejects longer ids, and Slug cuts a name down to this length.
    /// </summary>
    public const int MaxLevelId = 32;

    /// <summary>
    /// The file in each level folder that holds the level's text; a folder without it is not listed
    /// as a level.
    /// </summary>
    public const string GameFile = "game.lua";

    /// <summary>Where levels, their changes and the workshop's own memory live. Set with --home.</summary>
    static string home = "";

    /// <summary>
    /// Printed as is for help, --help and -h, and also when no command word is given, because Main
    /// takes help as the command then.
    /// </summary>
    const string Help =
        """
        vellevan: makes and checks Vellevan levels on this computer.

          vellevan guide [subject]              the guide's subjects, or one of them (start: START.md)
          vellevan guide find name              which subject explains a name of the language (p:reach, world.set, on.join)

          vellevan levels                       the levels in this workshop
          vellevan new "Name" [--from starter]  a new level, copied from a starter game with its pictures
          vellevan use level                    makes a level the one the other commands mean
          vellevan check [level] [--map]        its mistakes with their lines; --map adds the map seen from above
          vellevan check --piece name [level]   one piece of animals (animals/name.lua) alone, in a small level of its own making
          vellevan client "steps" [level]       the client script (client.lua) played in a pretend game: what it made at each step,
                                                 like vellevan client "me floating; press forward; wait 0.5; release forward"
          vellevan mistakes [level]             the client script's mistakes the last time the level was played in the game here
          vellevan save "Title" [level]         checks it, then keeps it as the next numbered change
          vellevan changes [level]              its saved changes
          vellevan pieces [level]               the level's files besides game.lua (its pieces), and what each declares
          vellevan sites [level]                its sites: each one's size, what it remembers, where its copies are
          vellevan restore number [level]       makes the level what it was at a change, kept as a new change

          vellevan pictures [level]             the level's pictures, and those it names but lacks
          vellevan kit                          the ready-made pictures of the kit, and its ready-made animals and weapons' grips
          vellevan kit add name ... [--to level]  copies pictures of the kit into the level; an animal's name (chicken)
                                                 copies its piece into animals/, the animal whole, with its skins
          vellevan kit add grip name ... [--to level]  copies a weapon's grip of the kit (sword, axe, club, dagger, spear,
                                                 hammer, bow, wand, tool, fist) into items/name_grip.lua, to read and change
          vellevan kit fill [level]             copies every picture the level names and lacks, where the kit has it, and
                                                 brings a picture it has that is the kit's own up to the kit's (its depth);
                                                 the same for the kit's animals: a piece whose kind the level names, and a copy
                                                 that is the kit's own unchanged
          vellevan draw name [level]            runs the drawing script textures/name.lua, which makes textures/name.png
                                                 (and name_relief.png, its relief; --relief: its heights in .look/ to look at)
          vellevan draw all [level]             runs every drawing script of the level
          vellevan sheet [level]                one picture of all the level's pictures, to look at
          vellevan bodies [--in level]          the bodies an animal may have: the game's, and the level's own
          vellevan bodies name [--in level]     one of them in words: its box, its skin's side, each part and its faces
                                                 (vellevan body draws a kind of the level in its skin, as a picture)
          vellevan bodies name --lua            one of them written as a bodies { ... } entry, to copy and change

          Pictures the game itself takes, as a player sees: it must be on this computer, opened once. Into .look/:
          vellevan field name x z [y] [level]   a named field of the ground (terrain { fields = { ... } }) at a place: at
                                                 the ground there, or at height y; field ground x z: the ground's height there
          vellevan view --field name [level]    the map from above coloured by a field, blue (its least) to red (its most),
                                                 nought as a dark line, the starts as white dots: worked out here, no game needed
          vellevan regions [level]              the lands of the ground (terrain { regions = { ... } }): each one's share of the
                                                 map, where it is, what it says, and where its borders run and with which lands
          vellevan regions x z [level]          one column: the ground's height and top there, the land there with every
                                                 land's share (as world.region_weight), and the land beneath those found by a formula
          vellevan view --regions [level]       the map from above in the lands' colours, blended at their borders, each land's
                                                 name over its middle, the starts as white dots: worked out here, no game needed
          vellevan caves [level]                the hollows under the ground (terrain { caves = { ... } }): how much is hollow
                                                 at each depth, and where the caves open to the sky
          vellevan view --below 300 [level]     the level cut at that height and seen from above, the rock lifted away: caves
                                                 pale (darker where their floor is deeper), ores and liquids in their colours
          vellevan view [level]                 the level from high above (from the south and from the north), from up
                                                 to four starts as a player there sees it, and its middle from close above
          vellevan view --site name             a site alone on flat ground, from its four sides and from above;
                                                 --copy name: a copy of a site where it stands in the world
          vellevan view --from x,y,z --at x,y,z  from a place, looking at a place (give as many pairs as you like; each is
                                                 numbered after the pictures from places taken before, so none is written over);
                                                 --zone name, --spawn name, --animal kind: looking at that zone, start or
                                                 animal; --hour 21: at that hour; --zones: the zones drawn as coloured boxes
                                                 with their names; --clear: the haze held at nought (far and high views);
                                                 --size 1920x1080: a larger picture, any shape (1080x1920, 1440x1440)
          vellevan body kind [--grid] [level]   a kind of animal's body in its skin from four sides, beside a character for
                                                 its size; --grid: on one-block squares (vellevan bodies tells it in words)
          vellevan pose kind state [--frames 6] [level]  the body as it moves, a strip of frames: stand, walk, run, air,
                                                 fly (a kind that flies), sleep, carried, hurt, or a state of its own;
                                                 pose horse ridden: standing with a rider on each seat (--ridden: any state)
          vellevan move kind state [--frames 8] [level]  the same, for a state with movements of the level's own (moves):
                                                 across its own round, each frame's time under it, its cues beside it
          vellevan effect name [--frames 6] [level]  an effect over its life, a strip of frames from the side: the top row
                                                 against a dark night, the bottom against a pale day, each frame's time under it

          vellevan sounds [level]               the sounds the level makes (sounds { ... }): how long and how loud each is
          vellevan sound name [level]           one of them in numbers, a picture of it to look at, and a file to play
          vellevan hear x z [y] [level]         which background and music play standing at that column (on the ground, or the feet at y), and why
          vellevan hear name [level]            plays one of them on this computer, for the player to hear

          vellevan built [level]                what the player built by hand in the game (built.txt): how much, which
                                                 kinds, where it lies, and whether any lies outside the map
          vellevan built move dx dy dz [level]  moves all of it by that much (when what it stands on moves)
          vellevan built clear [level]          takes all of it away (only when everything is saved, so it can come back)

          vellevan world [level]                a level that stays (card { stays = true }): where its world is kept, its
                                                 size, when it was last played, how many pieces, players and animals it holds
          vellevan world new [level]            puts the world aside: the next play begins a new one (on.start again)
          vellevan world list [level]           the worlds of the level put aside
          vellevan where                        the folders in use
          vellevan account                      who this workshop is signed in as (the game signs it in), and the wallet
          vellevan wallet [--all]               the wallet's lines, newest first: money added, and each thing made with its cost
          vellevan make sound name "what to make" [--seconds 0.5-22] [--again] [level]
                                                 a recording made by Vellevan's service into the level's sounds folder, paid
                                                 from the player's wallet (it says what it cost); no voices, no words
          vellevan make music name "what to make" [--long] [--again] [level]
                                                 instrumental music: a 30-second clip that loops, or with --long a whole track
          vellevan make song name "style, mood, voice" --lyrics "words" (or --lyrics-file f) [--again] [level]
                                                 a whole song with singing; its lyrics are yours and judged before it is made
          vellevan make picture name "what to see" [--tile] [--wide | --tall] [--quick] [--again] [level]
                                                 a picture or texture made by Vellevan's service into textures/, 512 at most;
                                                 --tile makes it seamless for a block's faces; --quick is cheaper
          vellevan make video name "the scene" [--seconds 4-30] [--tall | --square] [--quick] [--again] [level]
                                                 a video with its own sound into videos/; the rules show it with play_video

        A level is the folder levels/<level>: its card, ground, map and rules in game.lua; its pieces (things it declares,
        one .lua file each) in blocks/, shapes/, items/, animals/, trees/ and structures/; its pictures in textures/, its
        sounds in sounds/, its videos in videos/, and what the player built by hand in built.txt. Every file there is the
        level: nothing names a piece to bring it in. Edit them, run check until it passes, then save with a short title
        that says what changed in plain words. The player sees those titles as the list of changes.

        """;

    static readonly Dictionary<string, string[]> KitPreviousTextures = new()
    {
        ["soft_grass"] = ["soft_grass"],
        ["stone"] = ["stone"],
        ["grass"] = ["grass", "grass_side"],
        ["pine_log"] = ["pine_log"],
        ["pine_log_side"] = ["pine_log", "pine_log_side"],
        ["pine_needles"] = ["pine_needles"],
    };

    static readonly Dictionary<string, string[]> KitPixelsWas = new()
    {
        ["wood"] = ["light_off", "glow"],
        ["metal"] = ["light_off", "glow"],
        ["stone"] = ["light_off", "glow"],
        ["cloth"] = ["light_off", "glow"],
    };

    const string OwnLoudness = "the game's own: a pickup -17, a sword's swing -27, a footstep -36";

    static readonly Dictionary<string, string[]> KitPieceWas = new()
    {
        ["soft_grass"] = ["soft_grass"],
        ["stone"] = ["stone"],
        ["grass"] = ["grass", "grass_side", "grass_side"],
        ["pine_log"] = ["pine_log"],
        ["pine_log_side"] = ["pine_log", "pine_log_side"],
        ["pine_needles"] = ["pine_needles"],
        ["wood"] = ["wood"],
        ["iron"] = ["iron"],
        ["stone_ore"] = ["stone_ore"],
        ["cloth"] = ["cloth"],
        ["fire"] = ["fire"],
        ["water"] = ["water"],
        ["toadstool_cap"] = ["toadstool_cap"],
        ["toadstool_stem"] = ["toadstool_stem"],
        ["toadstool_cap_side"] = ["toadstool_cap", "toadstool_cap_side"],
        ["lamp"] = ["lamp"],
        ["table"] = ["table"],
        ["door"] = ["door"],
        ["ladder"] = ["ladder"],
        ["sign"] = ["sign"],
        ["torch_wood"] = ["torch_wood"],
        ["shape_log"] = ["shape_log"],
        ["shape_ore"] = ["shape_ore"],
        ["shape_roof_left"] = ["shape_roof_left"],
        ["shape_roof_right"] = ["shape_roof_right"],
        ["shape_roof_corner"] = ["shape_roof_corner"],
        ["shape_roof_entre"] = ["shape_roof_entre"],
        ["pine"] = ["pine_log", "pine_needles"],
        ["toadstool"] = [],
    };

    static readonly HashSet<string> calls = new() { "sword_grip", "axe_grip", "club_grip", "dagger_grip",
        "spear_grip", "hammer_grip", "bow_grip", "wand_grip", "tool_grip", "fist_grip", "item_grip" };
    static readonly HashSet<string> braced = new() { "{...}", "{ ... }" };
    static readonly HashSet<string> tables = new() { "shape", "item", "animal", "body", "referent", "Block",
        "Texel", "Notes", "block_shape", "bodyOf", "pictureOf", "definitionOf", "movementsOf", "bound",
        "curvedOf", "fenceOf", "locate", "isOffOf", "replaceOf", "applyGrip", "appearance" };

    public const int LookSeconds = 60;
    public const int ShotWidth = 1280;
    public const int ShotHeight = 720;
    public const int LeastShotWidth = 320;
    public const int LeastShotHeight = 180;
    public const int MostShotWidth = 1920;
    public const int MostShotHeight = 1080;
    public const int PoseFrames = 6;
    public const int FewestFrames = 2;
    public const int MostFrames = 12;

    public static readonly string[] PoseStates = { "stand", "walk", "run" };

    public const int StartsPictured = 4;

    public const string GamePlaceName = "game.txt";

    const double PlayerView = 70;
    const double MapView = 45;

    const double FarAcross = 3700, FarStraight = 4600;

    public const int MoveFrames = 8;

    static readonly List<System.Diagnostics.Process> started = new();

    public const int EffectFrames = 6;
    public const double EffectLasts = 2;

    const int RegionsSurvey = 512;
    static readonly int[] LandColours = { 0x2f9d48, 0xd04a38, 0x2f6fcf, 0xd8a21f, 0xa64ec9, 0x2fb6b6, 0x936037, 0x808080 };
    const int OwnLandColour = 0x8c9478;

    static readonly Dictionary<char, string> Letters = new()
    {
        ['='] = "soft ground", ['-'] = "hard ground", ['_'] = "light frame",
        ['#'] = "posts", ['|'] = "beams and fences", ['+'] = "joints",
        ['~'] = "water", [':'] = "fire", ['.'] = "stone", ['*'] = "the widget",
    };

    const string AccountFile = ".account.json";

    static readonly TimeSpan WalletWait = TimeSpan.FromMinutes(5);

    const long Dollar = 100_000_000;

    const int MostSoundFiles = 32;

    static readonly string[] SoundEndings = { ".wav", ".ogg", ".mp3" };

    static readonly TimeSpan MakeWait = TimeSpan.FromMinutes(15);

    /// <summary>
    /// The same steps as the example in the help text for vellevan client.
    /// </summary>
    const string ClientSteps = "me floating; press forward; wait 0.5; release forward";

    public static int Main(string[] args)
    {
        // UTF-8 without a byte-order mark, so output piped into a file or another program does not
        // begin with those marker bytes.
        Console.OutputEncoding = new UTF8Encoding(false);
        // A copy of the arguments, so --home and its value can be removed without touching args.
        var rest = new List<string>(args);
        // The environment variable is read first so that a --home given on the command line
        // overrides it.
        home = Environment.GetEnvironmentVariable("VELLEVAN_HOME");
        // Only the first --home is taken, and only when a value follows it: the loop stops one
        // short of the end, so a trailing --home stays among the words, and vellevan --home alone
        // ends as there is no command '--home'.
        for (int i = 0; i + 1 < rest.Count; i++)
        {
            if (rest[i] == "--home")
            {
                home = rest[i + 1];
                // The flag and its value are removed before the command word is picked, so --home
                // may stand anywhere: vellevan --home work levels runs levels in the folder work.
                rest.RemoveRange(i, 2);
                break;
            }
        }
        // An empty or unset VELLEVAN_HOME, with no --home, falls back to a Vellevan folder in
        // the user's profile.
        if (string.IsNullOrEmpty(home))
            home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Vellevan");
        // A relative home is resolved against the current folder once, here, so every path built
        // from it stays the same even after the current folder changes.
        home = Path.GetFullPath(home);
        string command = rest.Count > 0 ? rest[0] : "help";
        // The command receives only the words after its own name.
        rest = rest.Skip(1).ToList();
        try
        {
            switch (command)
            {
                case "levels": return Levels();
                case "new": return New(rest);
                case "use": return Use(rest);
                case "check": return Check(rest);
                case "client": return ClientCommand(rest);
                case "mistakes": return Mistakes(rest);
                case "pieces": return PiecesOf(rest);
                case "sites": return SitesOf(rest);
                case "save": return Save(rest);
                case "changes": return Changes(rest);
                case "restore": return Restore(rest);
                case "pictures": return PicturesOf(rest);
                case "kit": return Kit(rest);
                case "draw": return Draw(rest);
                case "sheet": return Sheet(rest);
                case "bodies": return Bodies(rest);
                case "view": return ViewCommand(rest);
                case "field": return FieldCommand(rest);
                case "regions": return RegionsCommand(rest);
                case "caves": return CavesCommand(rest);
                case "body": return BodyCommand(rest);
                case "pose": return PoseCommand(rest, false);
                case "move": return PoseCommand(rest, true);
                case "effect": return EffectCommand(rest);
                case "sounds": return SoundsOf(rest);
                case "sound": return SoundOf(rest);
                case "hear": return Hear(rest);
                case "built": return Built(rest);
                case "world": return WorldCommand(rest);
                case "where": return Where();
                case "account": return Account();
                case "wallet": return Wallet(rest);
                case "make": return Make(rest);
                case "guide": return GuideCommand(rest);
                case "help":
                case "--help":
                case "-h":
                    Console.Write(Help);
                    return 0;
                default:
                    return Usage("there is no command '" + command + "'");
            }
        }
        catch (Problem problem)
        {
            // A Problem carries its own message and exit code; the message goes to standard error
            // and the code becomes the exit status.
            Console.Error.WriteLine(problem.Message);
            return problem.Code;
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            // Failed reads and writes end with exit code 1; any other exception is not caught here
            // and ends the program.
            Console.Error.WriteLine("a file could not be read or written: " + e.Message);
            return 1;
        }
    }

    /// <summary>
    /// Exit code 2 marks a command used wrongly, the same code Title gives for a bad title.
    /// </summary>
    static int Usage(string message)
    {
        Console.Error.WriteLine(message);
        Console.Error.WriteLine("vellevan help shows the commands.");
        return 2;
    }

    /// <summary>
    /// Every one of these paths is derived from home, so they give the right folders only after
    /// Main has set it.
    /// </summary>
    static string LevelsDir => Path.Combine(home, "levels");
    static string StartersDir => Path.Combine(home, "guide", "starters");
    static string KitDir => Path.Combine(home, "guide", "kit", "textures");
    /// <summary>
    /// Level reads the id in this file, trimmed, as the chosen level.
    /// </summary>
    static string CurrentFile => Path.Combine(LevelsDir, ".current");

    static string LevelDir(string id) => Path.Combine(LevelsDir, id);
    static string LevelFile(string id) => Path.Combine(LevelDir(id), GameFile);
    static string TexturesDir(string id) => Path.Combine(LevelDir(id), "textures");
    static string LookDir(string id) => Path.Combine(LevelDir(id), ".look");
    static string ChangesDir(string id) => Path.Combine(LevelDir(id), "changes");
    static string ListFile(string id) => Path.Combine(ChangesDir(id), "list.tsv");
    /// <summary>
    /// Change numbers are padded to at least four digits: change 7 is 0007.lua and change 12345 is
    /// 12345.lua, so up to 9999 the files sort in number order.
    /// </summary>
    static string ChangeFile(string id, int number) =>
        Path.Combine(ChangesDir(id), number.ToString("0000", CultureInfo.InvariantCulture) + ".lua");
    /// <summary>
    /// The manifest of a change: one line per extra file with its relative path and content print,
    /// written by Keep from FilesNow.
    /// </summary>
    static string ChangeFiles(string id, int number) =>
        Path.Combine(ChangesDir(id), number.ToString("0000", CultureInfo.InvariantCulture) + ".files");
    /// <summary>
    /// Contents of kept files, each stored once under its print and shared by every change and
    /// every path that had the same bytes.
    /// </summary>
    static string KeptDir(string id) => Path.Combine(ChangesDir(id), "files");

    /// <summary>
    /// A folder counts as a level only when its name is a valid id and it holds game.lua; a missing
    /// levels folder gives an empty list rather than an error.
    /// </summary>
    static List<string> AllLevels()
    {
        var levels = new List<string>();
        if (!Directory.Exists(LevelsDir))
            return levels;
        foreach (string dir in Directory.GetDirectories(LevelsDir))
        {
            string id = Path.GetFileName(dir);
            if (IsLevelId(id) && File.Exists(LevelFile(id)))
                levels.Add(id);
        }
        // Ordinal sorting gives the same order whatever the computer's culture.
        levels.Sort(StringComparer.Ordinal);
        return levels;
    }

    /// <summary>
    /// A valid id starts with a lowercase ASCII letter, holds only lowercase letters, digits and
    /// single hyphens, does not end with a hyphen and has 1 to 32 characters: stone-age-2 passes,
    /// while 2-islands, Isles, a--b and coast- fail.
    /// </summary>
    static bool IsLevelId(string id)
    {
        if (string.IsNullOrEmpty(id) || id.Length > MaxLevelId || id[0] < 'a' || id[0] > 'z')
            return false;
        foreach (char c in id)
        {
            if ((c < 'a' || c > 'z') && (c < '0' || c > '9') && c != '-')
                return false;
        }
        return !id.EndsWith("-", StringComparison.Ordinal) && !id.Contains("--");
    }

    /// <summary>
    /// Turns a display name into a level id. Letters are lowercased, the listed Turkish letters
    /// become plain ones, spaces, hyphens and underscores become one hyphen between words, and
    /// every other character is dropped. Leading characters that are not letters are stripped, then
    /// the result is cut to 32 characters. "Şeker Island!" gives seker-island and "3 Rivers" gives
    /// rivers. A name without a usable letter gives an empty string, which the caller has to
    /// handle; any other result passes IsLevelId.
    /// </summary>
    static string Slug(string name)
    {
        var slug = new StringBuilder();
        foreach (char original in name.Trim().ToLowerInvariant())
        {
            char c = original;
            switch (c)
            {
                case 'ç': c = 'c'; break;
                case 'ğ': c = 'g'; break;
                case 'ı': c = 'i'; break;
                case 'ö': c = 'o'; break;
                case 'ş': c = 's'; break;
                case 'ü': c = 'u'; break;
            }
            if (c >= 'a' && c <= 'z' || c >= '0' && c <= '9')
            {
                slug.Append(c);
            }
            else if (c == ' ' || c == '-' || c == '_')
            {
                // A hyphen is added only after some kept character and never twice in a row, so "a
                // - b" gives a-b and no slug can hold a double hyphen.
                if (slug.Length > 0 && slug[slug.Length - 1] != '-')
                    slug.Append('-');
            }
        }
        string result = slug.ToString().Trim('-');
        // Dropping a leading digit can expose a hyphen, so that is trimmed too: 3-rivers becomes
        // -rivers, then rivers.
        while (result.Length > 0 && (result[0] < 'a' || result[0] > 'z'))
            result = result.Substring(1).TrimStart('-');
        if (result.Length > MaxLevelId)
            result = result.Substring(0, MaxLevelId).TrimEnd('-');
        return result;
    }

    /// <summary>
    /// Picks the level a command means. A given name must be a valid id of an existing level,
    /// compared exactly. Without one, it tries in order the level folder that the current directory
    /// lies in, matched without regard to case, then the level named in .current, then the only
    /// level when there is just one. When all of these fail it stops with code 1 and lists the
    /// levels.
    /// </summary>
    static string Level(string named)
    {
        var all = AllLevels();
        if (named != null)
        {
            if (!IsLevelId(named) || !all.Contains(named))
                throw new Problem("there is no level '" + named + "'." + Known(all), 1);
            return named;
        }
        string here = Directory.GetCurrentDirectory();
        // The levels path is put in the form the system reports for a current directory, so that
        // both sides of the prefix test match; the trailing separator keeps a folder named levels2
        // from passing as levels.
        string levels = Physical(LevelsDir) + Path.DirectorySeparatorChar;
        if (here.StartsWith(levels, StringComparison.OrdinalIgnoreCase))
        {
            // Only the first folder below levels names the level, so standing in
            // levels/coast/textures still means coast.
            string first = here.Substring(levels.Length).Split(Path.DirectorySeparatorChar)[0];
            string found = all.Find(id => string.Equals(id, first, StringComparison.OrdinalIgnoreCase));
            if (found != null)
                return found;
        }
        if (File.Exists(CurrentFile))
        {
            // A .current naming a level that no longer exists is passed over rather than treated
            // as an error, and the next choice is tried.
            string current = File.ReadAllText(CurrentFile).Trim();
            if (all.Contains(current))
                return current;
        }
        if (all.Count == 1)
            return all[0];
        if (all.Count == 0)
            throw new Problem("there are no levels yet. Make one: vellevan new \"Name\"", 1);
        throw new Problem("which level? Name it, or choose one first: vellevan use <level>." + Known(all), 1);
    }

    /// <summary>
    /// Enters the folder and reads the current directory back, to get the path as the system gives
    /// it, then returns to where it was. A folder that is missing or cannot be entered is returned
    /// unchanged.
    /// </summary>
    static string Physical(string dir)
    {
        if (!Directory.Exists(dir))
            return dir;
        string before = Directory.GetCurrentDirectory();
        try
        {
            Directory.SetCurrentDirectory(dir);
            return Directory.GetCurrentDirectory();
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            return dir;
        }
        finally
        {
            // The earlier directory is restored even after a failure; if that folder cannot be
            // entered again, the error is ignored and the process stays where it is.
            try
            {
                Directory.SetCurrentDirectory(before);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>
    /// The returned text starts with a space so that it can be appended straight after a sentence
    /// in an error message.
    /// </summary>
    static string Known(List<string> all)
    {
        if (all.Count != 0)
            return " The levels are: " + string.Join(", ", all) + ".";
        return " There are no levels yet.";
    }

    /// <summary>
    /// Lists the level's files besides game.lua, as paths relative to the level folder with forward
    /// slashes: built.txt, the top-level pictures and sounds, the files in each of
    /// LevelSource.PieceFolders that LevelPaths.KindOf classes as pieces, the piece files at the
    /// top of sites, and for each site folder with a valid name its site.lua, pictures and sounds.
    /// Only files directly inside each folder are read. The ordinal sort makes each manifest come
    /// out in the same order every time.
    /// </summary>
    static List<string> ExtraFiles(string levelDir)
    {
        var files = new List<string>();
        if (File.Exists(Path.Combine(levelDir, "built.txt")))
            files.Add("built.txt");
        PicturesAndSounds(levelDir, "", files);
        foreach (string folder in LevelSource.PieceFolders)
        {
            string dir = Path.Combine(levelDir, folder);
            if (!Directory.Exists(dir))
                continue;
            foreach (string file in Directory.GetFiles(dir))
            {
                string relative = folder + "/" + Path.GetFileName(file);
                if (LevelPaths.KindOf(relative) == LevelPaths.Kind.Piece)
                    files.Add(relative);
            }
        }
        string sites = Path.Combine(levelDir, "sites");
        if (Directory.Exists(sites))
        {
            foreach (string file in Directory.GetFiles(sites))
            {
                string relative = "sites/" + Path.GetFileName(file);
                if (LevelPaths.KindOf(relative) == LevelPaths.Kind.Piece)
                    files.Add(relative);
            }
            foreach (string dir in Directory.GetDirectories(sites))
            {
                string site = Path.GetFileName(dir);
                if (!Pictures.IsName(site))
                    continue;
                string prefix = "sites/" + site + "/";
                if (File.Exists(Path.Combine(dir, "site.lua")))
                    files.Add(prefix + "site.lua");
                PicturesAndSounds(dir, prefix, files);
            }
        }
        files.Sort(StringComparer.Ordinal);
        return files;
    }

    /// <summary>
    /// Adds a folder's pictures and sounds under the given prefix. A texture counts when it is a
    /// .png or .lua with a valid picture name, or a .png whose name Pictures.IsRelief accepts; a
    /// sound counts when its ending is one of LevelFolder.SoundEndings and its name is valid.
    /// Endings are compared in lower case, so .PNG passes, while the name is checked as it stands.
    /// </summary>
    static void PicturesAndSounds(string folder, string prefix, List<string> files)
    {
        string textures = Path.Combine(folder, "textures");
        if (Directory.Exists(textures))
        {
            foreach (string file in Directory.GetFiles(textures))
            {
                string ending = Path.GetExtension(file).ToLowerInvariant();
                string name = Path.GetFileNameWithoutExtension(file);
                if ((ending == ".png" || ending == ".lua") && Pictures.IsName(name)
                    || ending == ".png" && Pictures.IsRelief(name, out _))
                    files.Add(prefix + "textures/" + Path.GetFileName(file));
            }
        }
        string sounds = Path.Combine(folder, "sounds");
        if (Directory.Exists(sounds))
        {
            foreach (string file in Directory.GetFiles(sounds))
            {
                string ending = Path.GetExtension(file).ToLowerInvariant();
                if (Array.IndexOf(LevelFolder.SoundEndings, ending) >= 0
                    && Pictures.IsName(Path.GetFileNameWithoutExtension(file)))
                    files.Add(prefix + "sounds/" + Path.GetFileName(file));
            }
        }
    }

    /// <summary>
    /// Lowercase hex of the first 16 bytes of the SHA-256 of the bytes, 32 characters in all; equal
    /// contents always give equal prints, which lets FilesNow store each content once.
    /// </summary>
    static string Fingerprint(byte[] bytes)
    {
        using (var sha = SHA256.Create())
        {
            byte[] hash = sha.ComputeHash(bytes);
            var text = new StringBuilder(32);
            for (int i = 0; i < 16; i++)
                text.Append(hash[i].ToString("x2", CultureInfo.InvariantCulture));
            return text.ToString();
        }
    }

    /// <summary>
    /// Builds the manifest of the level's extra files, one line per file as path, tab and print.
    /// With keep set it also stores each file's bytes under its print in the kept folder, writing
    /// only prints not stored yet, so a picture left unchanged across ten changes takes the space
    /// of one. Without keep it only describes the files as they are now.
    /// </summary>
    static string FilesNow(string id, bool keep)
    {
        var list = new StringBuilder();
        foreach (string file in ExtraFiles(LevelDir(id)))
        {
            byte[] bytes = File.ReadAllBytes(Path.Combine(LevelDir(id), file));
            string print = Fingerprint(bytes);
            list.Append(file).Append('\t').Append(print).Append('\n');
            if (keep)
            {
                Directory.CreateDirectory(KeptDir(id));
                string kept = Path.Combine(KeptDir(id), print);
                if (!File.Exists(kept))
                    File.WriteAllBytes(kept, bytes);
            }
        }
        return list.ToString();
    }

    /// <summary>
    /// Reads list.tsv into changes in the order of its lines. A line needs three tab-separated
    /// parts whose first is a plain run of digits, so -3 or a leading space makes it skipped. A
    /// time that does not parse is left as 0. A line whose numbered .lua file is missing is
    /// dropped, and that change no longer appears.
    /// </summary>
    static List<Change> ReadChanges(string id)
    {
        var changes = new List<Change>();
        if (!File.Exists(ListFile(id)))
            return changes;
        foreach (string line in File.ReadAllLines(ListFile(id)))
        {
            string[] parts = line.Split(new[] { '\t' }, 3);
            if (parts.Length < 3 || !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out int number))
                continue;
            long.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out long time);
            if (File.Exists(ChangeFile(id, number)))
                changes.Add(new Change { Number = number, Time = time, Title = parts[2] });
        }
        return changes;
    }

    /// <summary>
    /// Records text as the next change. Its number is one more than that of the last line read from
    /// the list, or 1 when there is none: with changes 1, 2 and 5 listed, the next is 6. It writes
    /// the numbered .lua and its manifest, keeping the extra files' contents, then rewrites the
    /// whole list. Because the list is rebuilt from ReadChanges, the lines dropped there are left
    /// out of the new one.
    /// </summary>
    static Change Keep(string id, string text, string title)
    {
        var changes = ReadChanges(id);
        var change = new Change
        {
            Number = changes.Count == 0 ? 1 : changes[changes.Count - 1].Number + 1,
            Time = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            Title = title,
        };
        // The changes folder is absent until the first change, so it is made before anything is
        // written into it.
        Directory.CreateDirectory(ChangesDir(id));
        File.WriteAllText(ChangeFile(id, change.Number), text, new UTF8Encoding(false));
        File.WriteAllText(ChangeFiles(id, change.Number), FilesNow(id, true), new UTF8Encoding(false));
        changes.Add(change);
        var list = new StringBuilder();
        foreach (var each in changes)
        {
            list.Append(each.Number.ToString(CultureInfo.InvariantCulture)).Append('\t')
                .Append(each.Time.ToString(CultureInfo.InvariantCulture)).Append('\t')
                .Append(each.Title).Append('\n');
        }
        // The new list is written whole to a side file and only then put in place of the old one,
        // so a write that fails leaves the old list as it was.
        string fresh = ListFile(id) + ".new";
        File.WriteAllText(fresh, list.ToString(), new UTF8Encoding(false));
        if (File.Exists(ListFile(id)))
            File.Delete(ListFile(id));
        File.Move(fresh, ListFile(id));
        return change;
    }

    /// <summary>
    /// Control characters become spaces, runs of spaces collapse to one and the ends are trimmed
    /// before the length is checked: "  Added\tfour   islands " becomes "Added four islands", 18
    /// characters. Null or empty input, or more than 80 characters after cleaning, stops with exit
    /// code 2. With tabs and line breaks gone, a title cannot break a line of the tab-separated
    /// list.
    /// </summary>
    static string Title(string given)
    {
        var cleaned = new StringBuilder();
        foreach (char c in given ?? "")
            cleaned.Append(char.IsControl(c) ? ' ' : c);
        string title = string.Join(" ", cleaned.ToString().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
        if (title.Length == 0)
            throw new Problem("a change needs a short title that says what changed, in plain words: vellevan save \"Added four islands\"", 2);
        if (title.Length > MaxTitle)
            throw new Problem($"a change's title is at most {MaxTitle} characters; this one has {title.Length}", 2);
        return title;
    }

    /// <summary>
    /// Shows a stored Unix time in the computer's local time as year-month-day hours:minutes.
    /// </summary>
    static string When(long unixSeconds) =>
        DateTimeOffset.FromUnixTimeSeconds(unixSeconds).ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);

    static GameCheck.Result RunCheck(string id, string text) =>
        RunCheck(id, text, new LevelFolder(LevelDir(id)));

    /// <summary>
    /// Runs GameCheck on a thread of its own whose stack is set to 16 MiB, and waits for it to
    /// finish, so for the caller it is an ordinary blocking call that returns the result.
    /// </summary>
    static GameCheck.Result RunCheck(string id, string text, LevelFolder folder, LevelSource source = null)
    {
        GameCheck.Result result = null;
        var thread = new Thread(() => result = GameCheck.Check(id, text, folder, source), 16 * 1024 * 1024);
        thread.Start();
        thread.Join();
        return result;
    }

    /// <summary>
    /// Prints a check result to standard output: the verdict and each mistake, then the test
    /// players, the client line, notes and states; the level's words appear only when it passed,
    /// the rules heard only when trace is set, and the map only when asked for and drawn.
    /// </summary>
    static void Report(string id, GameCheck.Result r, bool map, bool trace = false)
    {
        TextWriter output = Console.Out;
        if (r.Ok)
            output.WriteLine(id + ": ok");
        else
            output.WriteLine($"{id}: {r.Mistakes.Count} {(r.Mistakes.Count == 1 ? "mistake" : "mistakes")}{(r.Mistakes.Count == 0 ? " listed, but it cannot be played" : "")}");
        foreach (GameCheck.Mistake mistake in r.Mistakes)
            output.WriteLine("  " + mistake?.ToString());
        // Loading without starting is reported only when no mistake already explains it.
        if (r.Loads && !r.Starts && r.Mistakes.Count == 0)
            output.WriteLine("  the match did not start with test players");
        foreach (string player in r.Players)
            output.WriteLine("  test player " + player);
        if (r.Client != null)
            output.WriteLine("  " + r.Client);
        foreach (string note in r.Notes)
            output.WriteLine("  note: " + note);
        foreach (string states in r.States)
            output.WriteLine("  states: " + states);
        if (r.Ok && r.Texts.Count > 0)
            output.WriteLine("  words the level shows: " + string.Join("; ", r.Texts.Select(t => t.Key + " = \"" + t.Value + "\"")));
        if (trace)
        {
            output.WriteLine(r.Rules.Count == 0
                ? "  the rules: no handler heard anything and no words were given in the test players' two seconds"
                : "  the rules, while the test players joined and stood still for two seconds (events heard, words given):");
            foreach (string rule in r.Rules)
                output.WriteLine("    " + rule);
        }
        if (map && r.Picture != null)
        {
            output.WriteLine();
            output.WriteLine(r.Picture);
        }
    }

    /// <summary>
    /// Finds drawing scripts whose picture is missing or was not drawn from the script as it is
    /// now: a picture counts as current only when Png.DrawnFrom of its bytes equals ScriptPrint of
    /// the script's text. Only .lua files with a valid picture name, directly inside each textures
    /// folder, are looked at. Level textures are listed by name and a site's as site.name, sorted
    /// ordinally.
    /// </summary>
    static List<string> StaleDrawings(string levelDir)
    {
        var stale = new List<string>();
        void In(string dir, string prefix)
        {
            if (!Directory.Exists(dir))
                return;
            foreach (string script in Directory.GetFiles(dir, "*.lua"))
            {
                string name = Path.GetFileNameWithoutExtension(script);
                if (!Pictures.IsName(name))
                    continue;
                string picture = Path.Combine(dir, name + ".png");
                if (!File.Exists(picture)
                    || Png.DrawnFrom(File.ReadAllBytes(picture)) != ScriptPrint(File.ReadAllText(script)))
                    stale.Add(prefix + name);
            }
        }
        In(Path.Combine(levelDir, "textures"), "");
        foreach (string site in SiteFolders(levelDir))
            In(Path.Combine(levelDir, "sites", site, "textures"), site + ".");
        stale.Sort(StringComparer.Ordinal);
        return stale;
    }
}
