using Vellevan.Scripting;

/// <summary>The guide: its subjects (guide/subjects.txt, one page each), and which of them explains a name.</summary>
public static partial class LevelTool
{
    static string GuideDir => Path.Combine(home, "guide");

    /// <summary>The subjects subjects.txt lists, a line each: name|Title|what it covers.</summary>
    static List<GuideSubject> GuideSubjects()
    {
        var list = Path.Combine(GuideDir, "subjects.txt");
        if (!File.Exists(list)) throw new Problem("the guide is not in this workshop (" + GuideDir + "). Press My games in the game once: it puts it there.", 1);
        return File.ReadAllLines(list).Where(l => l.Length > 0 && !l.StartsWith("#")).Select(l => l.Split('|'))
            .Select(p => new GuideSubject { Name = p[0].Trim(), Title = p.Length > 1 ? p[1].Trim() : "", Covers = p.Length > 2 ? p[2].Trim() : "" }).ToList();
    }

    /// <summary>vellevan guide [subject], vellevan guide find name.</summary>
    static int GuideCommand(List<string> args)
    {
        var subjects = GuideSubjects();
        if (args.Count == 2 && args[0] == "find") return GuideFind(subjects, args[1]);
        if (args.Count > 1) return Usage("vellevan guide [subject], or vellevan guide find name");
        if (args.Count == 0)
        {
            Console.WriteLine("The guide's subjects (vellevan guide <subject>; begin with vellevan guide start):");
            foreach (var s in subjects) Console.WriteLine($"  {s.Name}  {s.Title}{(s.Covers.Length > 0 ? ": " + s.Covers : "")}");
            return 0;
        }
        var file = args[0] == "start" ? Path.Combine(GuideDir, "START.md") : subjects.Find(s => s.Name == args[0])?.File;
        if (file == null || !File.Exists(file))
            throw new Problem($"the guide has no subject '{args[0]}'{Suggest(args[0], subjects.ConvertAll(s => s.Name))}. Its subjects: start, {string.Join(", ", subjects.Select(s => s.Name))}", 1);
        Console.Write(File.ReadAllText(file));
        return 0;
    }

    static Dictionary<string, string> GuideTexts(List<GuideSubject> subjects) =>
        subjects.ToDictionary(s => s.Name, s => File.Exists(s.File) ? File.ReadAllText(s.File) : "");

    /// <summary>The names of the language (as a level writes them: globals, world.set, on.join, p:reach, p.team)
    /// that a subject of the guide explains.</summary>
    static List<string> LanguageNames()
    {
        Vocabulary v = null;
        Deeply(() => v = new LuaGame("guide", "guide/game.lua", KitPieces.Trial("guide", new List<string>())).Vocabulary());
        var names = new SortedSet<string>(StringComparer.Ordinal);
        if (v == null) return names.ToList();
        string Written(string kind) => v.Writes.TryGetValue(kind, out var w) ? w : kind;
        names.UnionWith(v.Globals);
        names.UnionWith(v.Declarations);
        names.UnionWith(v.Pieces);
        foreach (var (owner, members) in v.Members) names.UnionWith(members.Select(m => owner + "." + m));
        foreach (var (kind, fields) in v.FieldsOf) names.UnionWith(fields.Select(f => Written(kind) + "." + f));
        foreach (var (kind, methods) in v.MethodsOf) names.UnionWith(methods.Select(m => Written(kind) + ":" + m));
        var texts = GuideTexts(GuideSubjects()).Values.ToList();
        // A name counts as explained where a page writes it as code, not where it is an English word (on, world).
        return names.Where(n => texts.Exists(t => { var lined = new List<(int M, string Line)>(); Explains(t, n, lined); return lined.Exists(l => l.M is 10 or 20); })).ToList();
    }

    /// <summary>The subject that explains a name most, or null when none mentions it.</summary>
    static GuideSubject Explaining(List<GuideSubject> subjects, Dictionary<string, string> texts, string name)
    {
        GuideSubject best = null;
        int most = 0;
        foreach (var s in subjects)
        {
            int weight = Explains(texts[s.Name], name, new List<(int M, string Line)>());
            if (weight > most) (best, most) = (s, weight);
        }
        return best;
    }

    /// <summary>The lines of a page that mention a name, each with how much it explains it: a heading
    /// 30, a line that begins with it in code 20, in code elsewhere 10, in plain words 1. Gives the sum.</summary>
    static int Explains(string text, string name, List<(int M, string Line)> lined)
    {
        bool Part(char c) => char.IsLetterOrDigit(c) || c == '_' || c == '.' || c == ':';
        int sum = 0;
        foreach (var line in text.Split('\n'))
        {
            int at = -1, m = 0;
            while ((at = line.IndexOf(name, at + 1, StringComparison.Ordinal)) >= 0)
            {
                int end = at + name.Length;
                // A longer name holds this one: p.team in ap.team, world in world.field.
                if (at > 0 && Part(line[at - 1]) || end < line.Length && Part(line[end]) && (end + 1 >= line.Length || char.IsLetter(line[end + 1]) || !".:".Contains(line[end]))) continue;
                bool code = at > 0 && line[at - 1] == '`';
                m = Math.Max(m, line.StartsWith("#") ? 30 : code && line.TrimStart(' ', '-', '*').StartsWith("`" + name, StringComparison.Ordinal) ? 20 : code ? 10 : 1);
            }
            if (m == 0) continue;
            lined.Add((m, line));
            sum += m;
        }
        return sum;
    }
}
