/*
 * Reads animal bodies out of the text of Lua pieces without running any Lua. Tokens splits the
 * text into names, strings, numbers and marks. Declarations finds each top-level call such as
 * bodies { ... }, and Read and Value turn its table into a Table of named fields and a list,
 * keeping as null any field that only evaluation could give. Build turns one body's Table into a
 * Figure with its parts and seats. Every failure inside travels as a FormatException, which
 * NamesIn and Read catch, so neither throws it to the caller.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Vellevan.Core;

/// <summary>
/// The bodies the kit's animal pieces write, each in the piece of its name (kit/animals/&lt;name&gt;.lua),
/// read straight from the piece's text: the tables it declares are read as written, without running
/// its Lua, so a piece whose rules do not load still gives its bodies and its names.
/// </summary>
public static class KitBodies
{
    public static readonly string[] Names = { "chicken", "cow", "dog", "horse", "sheep" };

    /// <summary>
    /// The match is exact and case-sensitive.
    /// </summary>
    public static bool Has(string name) => Array.IndexOf(Names, name) >= 0;

    /// <summary>The keys of the top-level declarations of that name in a piece's text, like the
    /// kinds of animals { sheep = { ... } }, in written order; as many as can be read.</summary>
    public static List<string> NamesIn(string text, string declaration)
    {
        var names = new List<string>();
        try
        {
            // Declarations yields lazily, so when a later table fails to read, the keys gathered
            // before it are still returned; a key found twice keeps its first place.
            foreach (var t in Declarations(text, declaration))
                foreach (var key in t.Named.Keys) if (!names.Contains(key)) names.Add(key);
        }
        catch (FormatException) { }
        return names;
    }

    /// <summary>The body of that name a piece's text writes in bodies { ... }: its box, its parts
    /// and its seats; null with the problem when it writes none or one that cannot be.</summary>
    public static Figure Read(string text, string name, out string problem)
    {
        try
        {
            Table body = null;
            // When several bodies tables name the same body, the last one wins. A body written as
            // an expression reads as null and so counts as not a table.
            foreach (var t in Declarations(text, "bodies"))
                if (t.Named.TryGetValue(name, out var v)) body = v as Table ?? throw new FormatException("bodies." + name + " is not a table");
            if (body == null) throw new FormatException("it writes no body " + name);
            var f = Build(body, name);
            // A body that builds but whose Figure reports a problem still gives null, along with
            // that problem.
            problem = f.Problem();
            return problem == null ? f : null;
        }
        catch (FormatException e)
        {
            problem = e.Message;
            return null;
        }
    }

    static readonly string[] MoveNames = { "leg", "arm", "head", "tail", "wing", "roll" };

    static Figure Build(Table body, string name)
    {
        if (body.Named.ContainsKey("structure")) throw new FormatException("bodies." + name + " is built of a structure, which only the level's Lua reads");
        var box = Numbers(body, "box", 2);
        // box is width then height: box = {1.5, 2} gives a half width of 0.75 and a height of 2,
        // each passed through Fix.From.
        var f = new Figure { Name = name, HalfWidth = Fix.From(box[0] / 2), Height = Fix.From(box[1]) };
        foreach (object o in body.List)
        {
            if (o is not Table p) throw new FormatException("bodies." + name + " has a part that is not a table");
            var size = Numbers(p, "size", 3);
            var at = Numbers(p, "at", 3);
            string moves = Text(p, "moves", null);
            // way is -1 when the part has no moves field, so the cast in the Add call gives 0. leg
            // gives 1 and roll 6, which ties the order of MoveNames to PartMoves' numbers.
            int way = moves == null ? -1 : Array.IndexOf(MoveNames, moves);
            if (moves != null && way < 0) throw new FormatException("bodies." + name + ": a part moves as \"" + moves + "\", which is no way a part moves");
            // Sizes are truncated to whole numbers (2.7 becomes 2), while positions keep their
            // fractions as floats. A part with no name throws.
            var made = f.Add(Text(p, "name", null) ?? throw new FormatException("bodies." + name + " has a part with no name"),
                (int)size[0], (int)size[1], (int)size[2], (float)at[0], (float)at[1], (float)at[2],
                (PartMoves)(way + 1), Text(p, "on", null), Flag(p, "late"), Text(p, "like", null));
            made.Round = Flag(p, "round");
            made.Glow = Flag(p, "glow");
            // joint is optional, but when it is present it must be three plain numbers.
            if (p.Named.ContainsKey("joint"))
            {
                var j = Numbers(p, "joint", 3);
                (made.JointX, made.JointY, made.JointZ) = ((float)j[0], (float)j[1], (float)j[2]);
            }
            // Round, Glow and the joint are set on the part before Twin is given it.
            if (Flag(p, "both")) f.Twin(made);
        }
        // Seats are read after every part is added, so a seat may name any part. A seats field
        // that is not a table is passed over without complaint, and only its list is read.
        if (body.Named.TryGetValue("seats", out var listed) && listed is Table seats)
            foreach (object o in seats.List)
            {
                if (o is not Table s) throw new FormatException("bodies." + name + " has a seat that is not a table");
                var at = Numbers(s, "at", 3);
                // A seat with no part name looks up the empty name, and any lookup below zero
                // throws.
                int part = f.PartNamed(Text(s, "part", null) ?? "");
                if (part < 0) throw new FormatException("bodies." + name + " has a seat on no part of it");
                f.Seats.Add(new Seat
                {
                    Name = Text(s, "name", ""), Part = part, X = (float)at[0], Y = (float)at[1], Z = (float)at[2],
                    Facing = s.Named.TryGetValue("facing", out var facing) && facing is double d ? (int)d : 0,
                    Driver = Flag(s, "driver"), Pose = Text(s, "pose", null) == "sit" ? SeatPose.Sit : SeatPose.Astride,
                });
            }
        return f;
    }

    static double[] Numbers(Table t, string key, int count)
    {
        // Needs exactly count entries, all literal numbers: at = {0, -1, 2} passes, while at = {0,
        // x, 2} fails because x reads as null.
        if (t.Named.TryGetValue(key, out var v) && v is Table list && list.List.Count == count && list.List.TrueForAll(x => x is double))
            return list.List.ConvertAll(x => (double)x).ToArray();
        throw new FormatException(key + " must be " + count + " numbers");
    }

    static string Text(Table t, string key, string otherwise) => t.Named.TryGetValue(key, out var v) && v is string s ? s : otherwise;

    /// <summary>
    /// Only a literal true counts; late = 1 or late = "yes" reads as false.
    /// </summary>
    static bool Flag(Table t, string key) => t.Named.TryGetValue(key, out var v) && v is true;

    /// <summary>A Lua table as written: its named fields and its list. A value is a double, a
    /// string, a bool, a Table, or null for nil and for what only running the Lua would give.</summary>
    sealed class Table
    {
        public readonly Dictionary<string, object> Named = new(StringComparer.Ordinal);
        public readonly List<object> List = new();
    }

    /// <summary>Every table given to a call of that name outside any table or call, like bodies { ... }.</summary>
    static IEnumerable<Table> Declarations(string text, string name)
    {
        var tokens = Tokens(text ?? "");
        // depth counts the brackets open around the current token, so a name is taken only outside
        // every table, call and index. A name after . or :, as in obj.bodies, is passed over.
        int depth = 0;
        for (int i = 0; i < tokens.Count; i++)
        {
            var (kind, word) = tokens[i];
            if (depth == 0 && kind == 'n' && word == name && (i == 0 || tokens[i - 1].Text != "." && tokens[i - 1].Text != ":"))
            {
                int at = i + 1;
                // Both bodies { ... } and bodies({ ... }) are taken. local bodies = { ... } is
                // not, because = follows the name.
                if (Is(tokens, at, "(")) at++;
                // i is set so the loop goes on just past the table's closing brace, and the
                // table's own brackets never touch depth.
                if (Is(tokens, at, "{")) { yield return Read(tokens, ref at); i = at - 1; continue; }
            }
            // The clamp keeps depth at zero when the ) after bodies({ ... }) is met with no (
            // counted for it.
            if (kind == 'p' && (word == "{" || word == "(" || word == "[")) depth++;
            else if (kind == 'p' && (word == "}" || word == ")" || word == "]")) depth = Math.Max(0, depth - 1);
        }
    }

    static bool Is(List<(char Kind, string Text)> tokens, int i, string punct) => i < tokens.Count && tokens[i].Kind == 'p' && tokens[i].Text == punct;

    /// <summary>
    /// i enters on the opening brace and leaves just past the closing one.
    /// </summary>
    static Table Read(List<(char Kind, string Text)> tokens, ref int i)
    {
        var t = new Table();
        i++;
        while (!Is(tokens, i, "}"))
        {
            // Reached when the text ends before the brace closes, including after a skipped field
            // runs to the end.
            if (i >= tokens.Count) throw new FormatException("a table is not closed");
            if (tokens[i].Kind == 'n' && Is(tokens, i + 1, "="))
            {
                string key = tokens[i].Text;
                i += 2;
                t.Named[key] = Value(tokens, ref i);
            }
            else if (Is(tokens, i, "[") && i + 3 < tokens.Count && tokens[i + 1].Kind == 's' && Is(tokens, i + 2, "]") && Is(tokens, i + 3, "="))
            {
                string key = tokens[i + 1].Text;
                i += 4;
                t.Named[key] = Value(tokens, ref i);
            }
            else t.List.Add(Value(tokens, ref i));
            // Commas and semicolons both part fields, and a trailing one is allowed because the
            // loop then meets the brace.
            if (Is(tokens, i, ",") || Is(tokens, i, ";")) i++;
            else if (!Is(tokens, i, "}")) throw new FormatException("a table's fields are parted by commas");
        }
        i++;
        return t;
    }

    static object Value(List<(char Kind, string Text)> tokens, ref int i)
    {
        if (Is(tokens, i, "{")) return Read(tokens, ref i);
        int start = i;
        // The minus is a token of its own, so - 3 reads as -3; a minus before a string or a name
        // leaves the value null.
        bool negative = Is(tokens, i, "-");
        if (negative) i++;
        object value = null;
        if (i < tokens.Count)
        {
            var (kind, word) = tokens[i];
            if (kind == '#') value = (negative ? -1 : 1) * double.Parse(word, CultureInfo.InvariantCulture);
            else if (kind == 's' && !negative) value = word;
            else if (kind == 'n' && !negative && (word == "true" || word == "false")) value = word == "true";
        }
        // A value counts only when it is a single token directly followed by , ; or }. So 1 + 2,
        // "a" .. "b" and a bare name such as x all give null.
        if (i < tokens.Count && (Is(tokens, i + 1, ",") || Is(tokens, i + 1, ";") || Is(tokens, i + 1, "}")))
        {
            i++;
            return value;
        }
        // Anything else is worked out only by running the Lua: it is passed over, to the end of the field.
        i = start;
        for (int depth = 0; i < tokens.Count; i++)
        {
            var (kind, word) = tokens[i];
            if (kind != 'p') continue;
            if (depth == 0 && (word == "," || word == ";" || word == "}")) break;
            if (word == "{" || word == "(" || word == "[") depth++;
            else if (word == "}" || word == ")" || word == "]") depth--;
        }
        return null;
    }

    /// <summary>Lua's words: names ('n'), strings ('s'), numbers ('#') and marks ('p'), comments left out.</summary>
    static List<(char Kind, string Text)> Tokens(string s)
    {
        var tokens = new List<(char, string)>();
        for (int i = 0; i < s.Length;)
        {
            char c = s[i];
            int start = i;
            if (char.IsWhiteSpace(c)) i++;
            else if (c == '-' && i + 1 < s.Length && s[i + 1] == '-')
            {
                i += 2;
                // A comment that opens with a long bracket, like --[[ ... ]], runs to its matching
                // close; any other runs to the end of its line.
                int level = LongOpen(s, i);
                if (level >= 0) LongString(s, ref i, level);
                else while (i < s.Length && s[i] != '\n') i++;
            }
            else if (c == '[' && LongOpen(s, i) is var level and >= 0) tokens.Add(('s', LongString(s, ref i, level)));
            else if (c == '"' || c == '\'')
            {
                var sb = new StringBuilder();
                for (i++; i < s.Length && s[i] != c && s[i] != '\n'; i++)
                {
                    // Only \n, \t and \r are turned into control characters; any other escaped
                    // character stands for itself, so \\ gives one backslash and \" a quote.
                    if (s[i] != '\\' || i + 1 >= s.Length) { sb.Append(s[i]); continue; }
                    char e = s[++i];
                    sb.Append(e == 'n' ? '\n' : e == 't' ? '\t' : e == 'r' ? '\r' : e);
                }
                // Skips the closing quote, or the newline where an unclosed string stops.
                i++;
                tokens.Add(('s', sb.ToString()));
            }
            else if (char.IsLetter(c) || c == '_')
            {
                while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_')) i++;
                // Keywords come out as names too; Value picks out true and false later.
                tokens.Add(('n', s.Substring(start, i - start)));
            }
            else if (char.IsDigit(c) || c == '.' && i + 1 < s.Length && char.IsDigit(s[i + 1]))
            {
                // A hex number is rewritten in decimal, 0x10 as 16, so Value's double.Parse can
                // read it; hex too large for a long throws.
                bool hex = c == '0' && i + 1 < s.Length && (s[i + 1] == 'x' || s[i + 1] == 'X');
                if (hex) i += 2;
                // A sign is taken only after e or E in a decimal number, so 1e-3 stays one token.
                // In hex, e is a digit, so 0x1e-3 splits at the minus.
                while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '.'
                       || !hex && (s[i] == '+' || s[i] == '-') && (s[i - 1] == 'e' || s[i - 1] == 'E'))) i++;
                string number = s.Substring(start, i - start);
                if (hex) number = long.TryParse(number.Substring(2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out long n)
                    ? n.ToString(CultureInfo.InvariantCulture) : throw new FormatException("the number " + number + " cannot be read");
                else if (!double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out _)) throw new FormatException("the number " + number + " cannot be read");
                tokens.Add(('#', number));
            }
            else { i++; tokens.Add(('p', c.ToString())); }
        }
        return tokens;
    }

    /// <summary>The level of a long bracket opening at i, like [[ or [==[, or -1.</summary>
    static int LongOpen(string s, int i)
    {
        if (i >= s.Length || s[i] != '[') return -1;
        int level = 0;
        while (i + 1 + level < s.Length && s[i + 1 + level] == '=') level++;
        return i + 1 + level < s.Length && s[i + 1 + level] == '[' ? level : -1;
    }

    static string LongString(string s, ref int i, int level)
    {
        // Content starts after the opening bracket, which is level + 2 characters long. A string
        // that never closes takes the rest of the text.
        int from = i + level + 2;
        string close = "]" + new string('=', level) + "]";
        int end = s.IndexOf(close, from, StringComparison.Ordinal);
        if (end < 0) end = s.Length;
        i = Math.Min(s.Length, end + close.Length);
        return s.Substring(from, end - from);
    }
}
