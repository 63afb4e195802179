/*
 * Holds region declarations and a source map that ties declaration calls in Lua source back to
 * their line numbers. SourceMap blanks out comments while keeping every newline and parses the
 * result once. It records each top-level call that takes a single table argument, plus calls of
 * that kind that appear directly as field values. Line and Written then find the latest recorded
 * call of a name at or before a given line. Line walks a path of keys or positions into that
 * call's table, and Written lists the table's keys. The static Calls scan works on raw text and
 * needs no parse.
 */
using Vellevan.Core;
using Lua;
using Lua.CodeAnalysis.Syntax;
using Lua.CodeAnalysis.Syntax.Nodes;

namespace Vellevan.Scripting;

public sealed class RegionsDecl
{
    public string? Map;
    public int Line;
    public int Width;
    public int Height;
    public byte[]? Cells;
    internal Fields Fields;
    public int Scale = 16;
    public int Edge = 64;
    public int Ragged = -1;
    public readonly List<RegionDecl> List = new();
}

public sealed class RegionDecl
{
    public string? Name;
    public int Line;
    public bool Shaped;
    public int X;
    public int Z;
    public int Radius;
    public int Colour = -1;
    public int Ragged;
    public string? Where;
    public string? Height;
    public MoodChange Air;
    public bool OwnGround;
    public string? Under;
    public string Deep = "stone";
    public bool OwnGrows;
    public int UnderDepth = 3;
    public string? Music;
    public string? Background;
    public readonly List<(string Part, GroundRule.When When, long Level, string Is)> Rules = new();
    public string? Text;
    public readonly List<(string Part, int Count, string Material, int Mark, string Ground)> Grows = new();
    public readonly List<(string, string)> Tints = new();
    public bool Banner = true;
    internal Fields Fields;
}

internal sealed class SourceMap
{
    /// <summary>
    /// One entry per recorded call, holding its name, its line and its table argument, with a
    /// parent added before the calls nested in it.
    /// </summary>
    private readonly List<(string Name, int Line, TableConstructorExpressionNode Table)> calls = new();

    public SourceMap(string source, string chunk)
    {
        // Any parse failure is swallowed and leaves calls empty; after that, Line returns the line
        // it was given and Written returns an empty list.
        try
        {
            // Comments are blanked rather than removed, so parsed positions keep the line numbers
            // of the original source.
            foreach (SyntaxNode node in LuaSyntaxTree.Parse(WithoutComments(source), chunk).Nodes)
            {
                if (node is CallFunctionStatementNode statement)
                    Visit(statement.Expression);
            }
        }
        catch (Exception)
        {
        }
    }

    private void Visit(CallFunctionExpressionNode call)
    {
        // Takes the name from a plain identifier, or from the inner identifier of a chained call,
        // so a form like name "x" { ... } is recorded as name.
        string? name = call.FunctionNode switch
        {
            IdentifierNode identifier => identifier.Name.ToString(),
            CallFunctionExpressionNode { FunctionNode: IdentifierNode inner } => inner.Name.ToString(),
            _ => null,
        };
        ExpressionNode[] arguments = call.ArgumentNodes;
        // A call with any other kind of callee, with more or fewer than one argument, or with a
        // non-table argument is skipped along with everything inside it.
        if (name == null || arguments.Length != 1 || arguments[0] is not TableConstructorExpressionNode table)
            return;
        calls.Add((name, call.Position.Line, table));
        // Only field values that are themselves calls are followed; a call inside a nested plain
        // table is not visited.
        foreach (TableConstructorField field in table.Fields)
        {
            if (Value(field) is CallFunctionExpressionNode nested)
                Visit(nested);
        }
    }

    private static ExpressionNode? Value(TableConstructorField field) => field switch
    {
        ListTableConstructorField list => list.Expression,
        RecordTableConstructorField record => record.ValueExpression,
        GeneralTableConstructorField general => general.ValueExpression,
        _ => null,
    };

    public int Line(string name, int callLine, IReadOnlyList<object>? path)
    {
        TableConstructorExpressionNode? table = null;
        int best = -1;
        foreach (var call in calls)
        {
            if (call.Name == name && call.Line <= callLine && call.Line > best)
            {
                best = call.Line;
                table = call.Table;
            }
        }
        int line = callLine;
        if (table == null || path == null)
            return line;
        // Each step narrows the walk to one field: an int picks the n-th positional field counting
        // from 1, and a string picks the field with that key.
        foreach (object step in path)
        {
            TableConstructorField? found = null;
            int index = 0;
            foreach (TableConstructorField field in table.Fields)
            {
                // Because ++index comes after the type test, only positional fields are counted;
                // in { a = 1, "x", "y" } position 2 finds "y".
                bool match = step is int position
                    ? field is ListTableConstructorField && ++index == position
                    : Key(field) == (string)step;
                if (match)
                {
                    found = field;
                    break;
                }
            }
            // A step that matches nothing stops the walk and returns the line of the last field
            // found, or callLine if no field was found.
            if (found == null)
                return line;
            line = found.Position.Line;
            ExpressionNode? value = Value(found);
            // The walk goes on into a table value, or into a call whose single argument is a
            // table; any other value ends it at this field's line. For the path ["drops", 2], the
            // result is the line of the second positional entry inside drops.
            if (value is TableConstructorExpressionNode inner)
                table = inner;
            else if (value is CallFunctionExpressionNode { ArgumentNodes: [TableConstructorExpressionNode argument] })
                table = argument;
            else
                return line;
        }
        return line;
    }

    public List<string> Written(string name, int callLine)
    {
        var keys = new List<string>();
        TableConstructorExpressionNode? table = null;
        int best = -1;
        foreach (var call in calls)
        {
            if (call.Name == name && call.Line <= callLine && call.Line > best)
            {
                best = call.Line;
                table = call.Table;
            }
        }
        if (table == null)
            return keys;
        // The call is chosen by the same rule as in Line; only keyed fields are listed, in source
        // order, and positional fields are skipped.
        foreach (TableConstructorField field in table.Fields)
        {
            if (Key(field) is string key)
                keys.Add(key);
        }
        return keys;
    }

    /// <summary>
    /// Reports whether any of the names is used as a call, meaning it is followed, after optional
    /// whitespace, by (, a quote, { or a long bracket. Strings and long strings are skipped while
    /// scanning.
    /// </summary>
    public static bool Calls(string source, params string[] names)
    {
        char[] text = WithoutComments(source).ToCharArray();
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (c == '"' || c == '\'')
            {
                // Stops on the closing quote or on a newline, and the outer increment then steps
                // past it; a backslash skips the character that follows it.
                for (i++; i < text.Length && text[i] != c && text[i] != '\n'; i++)
                {
                    if (text[i] == '\\')
                        i++;
                }
            }
            else if (c == '[' && LongBracket(text, i, out int level, out int length))
            {
                i = LongEnd(text, i + length, level) - 1;
            }
            else if (char.IsLetter(c) || c == '_')
            {
                int start = i;
                while (i + 1 < text.Length && (char.IsLetterOrDigit(text[i + 1]) || text[i + 1] == '_'))
                    i++;
                string word = new string(text, start, i - start + 1);
                if (Array.IndexOf(names, word) < 0)
                    continue;
                int before = start - 1;
                while (before >= 0 && char.IsWhiteSpace(text[before]))
                    before--;
                // A name right after : or a single . is member access and is ignored, but .. is
                // concatenation, so a .. foo(x) still counts.
                if (before >= 0 && (text[before] == ':' || text[before] == '.' && (before < 1 || text[before - 1] != '.')))
                    continue;
                int after = i + 1;
                while (after < text.Length && char.IsWhiteSpace(text[after]))
                    after++;
                if (after >= text.Length)
                    continue;
                char next = text[after];
                if (next == '(' || next == '"' || next == '\'' || next == '{')
                    return true;
                if (next == '[' && LongBracket(text, after, out _, out _))
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Overwrites short and long comments with spaces but keeps their newlines, so every other
    /// character stays at its original position and line. Strings and long strings are stepped
    /// over, so a -- inside them survives.
    /// </summary>
    internal static string WithoutComments(string source)
    {
        char[] text = source.ToCharArray();
        int i = 0;
        while (i < text.Length)
        {
            char c = text[i];
            if (c == '"' || c == '\'')
            {
                for (i++; i < text.Length && text[i] != c && text[i] != '\n'; i++)
                {
                    if (text[i] == '\\')
                        i++;
                }
                i++;
            }
            else if (c == '[' && LongBracket(text, i, out int level, out int length))
            {
                i = LongEnd(text, i + length, level);
            }
            else if (c == '-' && i + 1 < text.Length && text[i + 1] == '-')
            {
                int end = i + 2;
                // A comment that opens with a long bracket such as --[==[ runs to the matching
                // ]==], possibly across lines; any other comment ends before its newline.
                if (end < text.Length && text[end] == '[' && LongBracket(text, end, out int commentLevel, out int commentLength))
                {
                    end = LongEnd(text, end + commentLength, commentLevel);
                }
                else
                {
                    while (end < text.Length && text[end] != '\n')
                        end++;
                }
                for (int j = i; j < end; j++)
                {
                    if (text[j] != '\n')
                        text[j] = ' ';
                }
                i = end;
            }
            else
            {
                i++;
            }
        }
        return new string(text);
    }

    /// <summary>
    /// Checks for an opening long bracket at a '[': level counts the = signs and length is the size
    /// of the opener, so [==[ gives level 2 and length 4. Without a second '[' it returns false.
    /// </summary>
    private static bool LongBracket(char[] text, int at, out int level, out int length)
    {
        level = 0;
        int i = at + 1;
        while (i < text.Length && text[i] == '=')
        {
            level++;
            i++;
        }
        length = i + 1 - at;
        return i < text.Length && text[i] == '[';
    }

    /// <summary>
    /// Returns the index just past the first closing bracket with the same number of = signs, such
    /// as ]==] for level 2, or the text length if there is none.
    /// </summary>
    private static int LongEnd(char[] text, int from, int level)
    {
        for (int i = from; i < text.Length; i++)
        {
            if (text[i] != ']')
                continue;
            int j = i + 1;
            int equals = 0;
            while (j < text.Length && text[j] == '=')
            {
                equals++;
                j++;
            }
            if (equals == level && j < text.Length && text[j] == ']')
                return j + 1;
        }
        return text.Length;
    }

    /// <summary>
    /// Only record keys and string-literal bracket keys count; other bracket keys and positional
    /// fields give null.
    /// </summary>
    private static string? Key(TableConstructorField field) => field switch
    {
        RecordTableConstructorField record => record.Key,
        GeneralTableConstructorField { KeyExpression: StringLiteralNode literal } => literal.Text.ToString(),
        _ => null,
    };
}
