using System.Globalization;
using System.Text;
using Vellevan.Core;

/// <summary>The workshop's account on the backend: who it is, its wallet, and things made paid from it.</summary>
public static partial class LevelTool
{
    /// <summary>A status the backend answered that is not a yes, said; the exit code it ends with.</summary>
    static int Refused(SignIn s, int status, Dictionary<string, object> answer)
    {
        if (status == 0) Console.WriteLine($"The backend ({s.Backend}) could not be reached. Try again later.");
        else if (status == 401) Console.WriteLine("The backend refused the workshop's sign-in. Start Vellevan once and it is renewed.");
        else Console.WriteLine($"The backend said no ({status}{(JsonText(answer, "reason").Length > 0 ? ", " + JsonText(answer, "reason") : "")}): {JsonText(answer, "error")}");
        // A refused sign-in ends with 2 and every other refusal with 1, so a caller can tell the
        // two apart. A status of 0 is taken to mean no answer came at all.
        return status == 401 ? 2 : 1;
    }

    /// <summary>The wallet's money, free to spend and held for things being made.</summary>
    static string Purse(Dictionary<string, object> wallet) =>
        $"the wallet has {Money(JsonMicro(wallet, "freeMicrocents", "freeCents"))} dollars free to spend"
        + (JsonMicro(wallet, "heldMicrocents", "heldCents") != 0 ? $" and {Money(JsonMicro(wallet, "heldMicrocents", "heldCents"))} held for things being made" : "");

    /// <summary>
    /// vellevan account: who the workshop is signed in as, and its wallet. It stops at the first
    /// answer that is not 200 and ends with Refused's code.
    /// </summary>
    static int Account()
    {
        // A null sign-in has already been reported, and code holds the exit code to end with.
        var s = ReadSignIn(out int code);
        if (s == null) return code;
        var (status, me) = AsPlayer(s, "/accounts/me");
        if (status != 200) return Refused(s, status, me);
        Console.WriteLine($"This workshop is signed in as {JsonText(me, "nickname")} ({JsonText(me, "accountId")}) at {s.Backend}, until {When(s.ExpiresAt)}.");
        var (got, wallet) = AsPlayer(s, "/wallet");
        if (got != 200) return Refused(s, got, wallet);
        Console.WriteLine("  " + Purse(wallet) + ". Its lines: vellevan wallet");
        return 0;
    }

    /// <summary>vellevan wallet [--all]: the wallet's lines, newest first: the latest the backend gives, or all of them.</summary>
    static int Wallet(List<string> args)
    {
        // "--all" may stand anywhere. Any other argument, or a second "--all", is left in args and
        // makes this a usage error.
        bool all = args.Remove("--all");
        if (args.Count > 0) return Usage("vellevan wallet [--all]");
        var s = ReadSignIn(out int code);
        if (s == null) return code;
        var (status, wallet) = AsPlayer(s, "/wallet");
        if (status != 200) return Refused(s, status, wallet);
        // Only a JSON true counts as more. A missing key or any other value means the backend has
        // nothing older.
        bool more = wallet.TryGetValue("more", out var m) && m is true;
        var page = wallet;
        // The full list is asked for only when there is more to get. Otherwise the lines come from
        // the same /wallet answer, and the money shown is always from that first answer.
        if (all && more)
        {
            (status, page) = AsPlayer(s, "/wallet/lines");
            if (status != 200) return Refused(s, status, page);
        }
        // A missing or malformed "lines" gives an empty list, and entries that are not objects are
        // dropped. The sort by "at" sets newest first whatever order the backend sent.
        var lines = (page.TryGetValue("lines", out var l) ? l as List<object> : null)?.OfType<Dictionary<string, object>>()
            .OrderByDescending(x => JsonWhole(x, "at")).ToList() ?? new List<Dictionary<string, object>>();
        var purse = Purse(wallet);
        // Purse starts in lower case for use inside a sentence, so its first letter is raised
        // here.
        Console.WriteLine(char.ToUpperInvariant(purse[0]) + purse.Substring(1) + ".");
        if (lines.Count == 0) Console.WriteLine("  no lines yet: money added and each thing made show here, newest first");
        foreach (var line in lines)
        {
            long micro = JsonMicro(line, "microcents", "cents");
            // Only amounts above zero get a "+", so a zero line prints with no sign.
            Console.WriteLine($"  {When(JsonWhole(line, "at"))}  {(micro > 0 ? "+" : "")}{Money(micro)}  {JsonText(line, "what")}");
        }
        if (more && !all) Console.WriteLine("  (older lines: vellevan wallet --all)");
        return 0;
    }

    /// <summary>vellevan make sound|music|song|picture|video name "what to make" [...] [level]: made by the
    /// backend into the level's sounds/, textures/ or videos/, paid from the wallet.</summary>
    static int Make(List<string> args)
    {
        const string use = "vellevan make sound|music|song|picture|video name \"what to make\" [...] [level] (vellevan help tells each)";
        // Each kind accepts only its own flags, and --again is allowed on every kind.
        var allowed = new Dictionary<string, string[]>
        {
            ["sound"] = new[] { "--seconds", "--again" }, ["music"] = new[] { "--long", "--again" },
            ["song"] = new[] { "--lyrics", "--lyrics-file", "--again" }, ["picture"] = new[] { "--tile", "--wide", "--tall", "--quick", "--again" },
            ["video"] = new[] { "--seconds", "--tall", "--square", "--quick", "--again" },
        };
        if (args.Count < 3 || !allowed.TryGetValue(args[0], out var flags)) return Usage(use);
        string kind = args[0], name = args[1], what = args[2], level = null;
        var given = new Dictionary<string, string>();
        for (int i = 3; i < args.Count; i++)
        {
            // A bare argument is the level, and a second bare argument is a usage error. The third
            // argument is always the prompt, even if it starts with "--".
            if (!args[i].StartsWith("--", StringComparison.Ordinal)) { if (level != null) return Usage(use); level = args[i]; continue; }
            if (Array.IndexOf(flags, args[i]) < 0) return Usage($"make {kind} takes {string.Join(", ", flags)}, not {args[i]}");
            // Only these three flags take a value, and it is the next argument. A flag given twice
            // keeps its last value.
            bool valued = args[i] is "--seconds" or "--lyrics" or "--lyrics-file";
            if (valued && i + 1 >= args.Count) return Usage(args[i] + " needs a value after it");
            given[args[i]] = valued ? args[++i] : "";
        }
        bool video = kind == "video";
        if (!(video ? Videos.IsName(name) : Pictures.IsName(name))) return Usage($"'{name}' cannot be a name: small letters, digits and _, starting with a letter");
        double seconds = 0;
        (double least, double most) = video ? (4, 30) : (0.5, 22);
        if (given.TryGetValue("--seconds", out var text) && (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out seconds) || seconds < least || seconds > most))
            return Usage($"--seconds takes {Num(least)} to {Num(most)} for a {kind}, not '{text}'");
        // --lyrics wins when both are given. The file is read only if --lyrics is absent.
        string lyrics = given.TryGetValue("--lyrics", out var words) ? words : given.TryGetValue("--lyrics-file", out var from) ? File.ReadAllText(from) : null;
        if (kind == "song" && string.IsNullOrWhiteSpace(lyrics)) return Usage("a song needs its words: --lyrics \"...\" or --lyrics-file words.txt");
        if (new[] { "--wide", "--tall", "--square" }.Count(given.ContainsKey) > 1)
            return Usage("a picture is one shape: --wide, --tall or --square");
        string id = Level(level);
        string folder = Path.Combine(LevelDir(id), kind == "picture" ? "textures" : video ? "videos" : "sounds");
        // The wildcard also matches names such as name.old.png. The filter keeps only files whose
        // name without its last ending is exactly name.
        var had = Directory.Exists(folder) ? Directory.GetFiles(folder, name + ".*").Where(f => Path.GetFileNameWithoutExtension(f) == name).ToList() : new List<string>();
        // This stops before any sign-in or spending, so nothing is paid for a file that would not
        // be written.
        if (had.Count > 0 && !given.ContainsKey("--again"))
            throw new Problem($"{id} has {Path.GetFileName(had[0])} already: --again makes it anew in its place", 1);
        // The cap is checked only when a new file would be added, since replacing one keeps the
        // count. Music and songs land in sounds/ too, so they count against it.
        if (folder.EndsWith("sounds") && had.Count == 0 && new Vellevan.Scripting.LevelFolder(LevelDir(id)).Sounds.Count >= MostSoundFiles)
            throw new Problem($"{id} has {MostSoundFiles} sound files already, the most a level may have: take one away first", 1);
        var s = ReadSignIn(out int code);
        if (s == null) return code;
        var body = new StringBuilder("{\"name\":").Append(Json.Quote(name)).Append(",\"what\":").Append(Json.Quote(what));
        if (seconds > 0) body.Append(",\"seconds\":").Append(seconds.ToString(CultureInfo.InvariantCulture));
        if (lyrics != null) body.Append(",\"lyrics\":").Append(Json.Quote(lyrics));
        // Every remaining flag, --again included, is sent as its name without the dashes, set to
        // true: --tile becomes "tile":true.
        foreach (var flag in given.Keys.Where(f => f is not "--seconds" and not "--lyrics" and not "--lyrics-file"))
            body.Append(',').Append(Json.Quote(flag.Substring(2))).Append(":true");
        Console.WriteLine($"asking the backend to make the {kind} {name} (this may take some minutes) ...");
        var (status, made) = AsPlayer(s, "/make/" + kind, body.Append('}').ToString());
        if (status != 200) return Refused(s, status, made);
        var ending = JsonText(made, "ending");
        // The ending is checked before anything on disk changes, so a refused ending leaves the
        // old files in place.
        if (!(video ? ending == ".mp4" : kind == "picture" ? ending == ".png" : SoundEndings.Contains(ending)))
            throw new Problem($"the backend made a {kind} as '{ending}', which a level cannot hold", 1);
        // Decoding comes before the old files are deleted, so bad data from the backend throws
        // while they still exist.
        var bytes = Convert.FromBase64String(JsonText(made, "data"));
        // Old files with other endings go too, so only one file carries the name afterwards.
        foreach (var old in had) File.Delete(old);
        Directory.CreateDirectory(folder);
        var file = Path.Combine(folder, name + ending);
        File.WriteAllBytes(file, bytes);
        // The size is floored and never shown as 0: 500 bytes shows 1 KB, and 2600 bytes shows 2.
        Console.WriteLine($"{id}: made {file} ({Math.Max(1, bytes.Length / 1024)} KB); it cost {Money(JsonMicro(made, "costMicrocents", "costCents"))} dollars from the wallet");
        return 0;
    }
}
