using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Vellevan.Core;

/// <summary>
/// Plain JSON: Parse reads text into objects (Dictionary&lt;string, object&gt;), arrays
/// (List&lt;object&gt;), strings, numbers (always double), bools and null; the rest writes.
/// </summary>
public static class Json
{
    /// <summary>The value the text holds; bad text throws a FormatException.</summary>
    public static object Parse(string text)
    {
        if (text == null) throw new FormatException("no JSON text");
        int at = 0;
        object value = Value(text, ref at);
        Blank(text, ref at);
        if (at < text.Length) throw Bad(at, "more after the value");
        return value;
    }

    /// <summary>Appends a string as a JSON string, quotes included.</summary>
    public static void Quote(StringBuilder sb, string s)
    {
        sb.Append('"');
        foreach (char c in s ?? "")
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default:
                    if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                    else sb.Append(c);
                    break;
            }
        sb.Append('"');
    }

    public static string Quote(string s)
    {
        var sb = new StringBuilder(s?.Length + 2 ?? 2);
        Quote(sb, s);
        return sb.ToString();
    }

    public static string Number(long n) => n.ToString(CultureInfo.InvariantCulture);

    /// <summary>Whether a parsed value is a whole number that fits a long, and which.</summary>
    public static bool Whole(object value, out long n)
    {
        n = 0;
        switch (value)
        {
            case long l: n = l; return true;
            case int i: n = i; return true;
            case double d when d == Math.Floor(d) && d >= -9223372036854775808.0 && d < 9223372036854775808.0:
                n = (long)d; return true;
            default: return false;
        }
    }

    static object Value(string s, ref int at)
    {
        Blank(s, ref at);
        if (at >= s.Length) throw Bad(at, "the text ends where a value should be");
        char c = s[at];
        switch (c)
        {
            case '{':
            {
                var map = new Dictionary<string, object>(StringComparer.Ordinal);
                at++;
                Blank(s, ref at);
                if (at < s.Length && s[at] == '}') { at++; return map; }
                for (;;)
                {
                    Blank(s, ref at);
                    if (at >= s.Length || s[at] != '"') throw Bad(at, "a key in quotes");
                    string key = Text(s, ref at);
                    Blank(s, ref at);
                    if (at >= s.Length || s[at] != ':') throw Bad(at, "':' after a key");
                    at++;
                    map[key] = Value(s, ref at);
                    Blank(s, ref at);
                    if (at < s.Length && s[at] == ',') { at++; continue; }
                    if (at < s.Length && s[at] == '}') { at++; return map; }
                    throw Bad(at, "',' or '}'");
                }
            }
            case '[':
            {
                var list = new List<object>();
                at++;
                Blank(s, ref at);
                if (at < s.Length && s[at] == ']') { at++; return list; }
                for (;;)
                {
                    list.Add(Value(s, ref at));
                    Blank(s, ref at);
                    if (at < s.Length && s[at] == ',') { at++; continue; }
                    if (at < s.Length && s[at] == ']') { at++; return list; }
                    throw Bad(at, "',' or ']'");
                }
            }
            case '"': return Text(s, ref at);
            case 't': Word(s, ref at, "true"); return true;
            case 'f': Word(s, ref at, "false"); return false;
            case 'n': Word(s, ref at, "null"); return null;
        }
        // A number: -?(0|[1-9][0-9]*)(.[0-9]+)?([eE][+-]?[0-9]+)?
        int start = at;
        if (s[at] == '-') at++;
        if (at < s.Length && s[at] == '0') at++;
        else if (!Digits(s, ref at)) throw Bad(start, "a value");
        if (at < s.Length && s[at] == '.') { at++; if (!Digits(s, ref at)) throw Bad(at, "digits after '.'"); }
        if (at < s.Length && (s[at] == 'e' || s[at] == 'E'))
        {
            at++;
            if (at < s.Length && (s[at] == '+' || s[at] == '-')) at++;
            if (!Digits(s, ref at)) throw Bad(at, "digits in the exponent");
        }
        return double.Parse(s.AsSpan(start, at - start), NumberStyles.Float, CultureInfo.InvariantCulture);
    }

    static bool Digits(string s, ref int at)
    {
        int start = at;
        while (at < s.Length && s[at] >= '0' && s[at] <= '9') at++;
        return at > start;
    }

    static string Text(string s, ref int at)
    {
        var sb = new StringBuilder();
        at++;
        for (;;)
        {
            if (at >= s.Length) throw Bad(at, "the closing '\"'");
            char c = s[at++];
            if (c == '"') return sb.ToString();
            if (c < ' ') throw Bad(at - 1, "no control character inside a string");
            if (c != '\\') { sb.Append(c); continue; }
            if (at >= s.Length) throw Bad(at, "an escape");
            switch (s[at++])
            {
                case '"': sb.Append('"'); break;
                case '\\': sb.Append('\\'); break;
                case '/': sb.Append('/'); break;
                case 'b': sb.Append('\b'); break;
                case 'f': sb.Append('\f'); break;
                case 'n': sb.Append('\n'); break;
                case 'r': sb.Append('\r'); break;
                case 't': sb.Append('\t'); break;
                case 'u':
                    if (at + 4 > s.Length || !int.TryParse(s.AsSpan(at, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out int code))
                        throw Bad(at, "four hex digits after \\u");
                    sb.Append((char)code);
                    at += 4;
                    break;
                default: throw Bad(at - 1, "a known escape");
            }
        }
    }

    static void Word(string s, ref int at, string word)
    {
        if (string.CompareOrdinal(s, at, word, 0, word.Length) != 0) throw Bad(at, "a value");
        at += word.Length;
    }

    static void Blank(string s, ref int at)
    {
        while (at < s.Length && (s[at] == ' ' || s[at] == '\t' || s[at] == '\n' || s[at] == '\r')) at++;
    }

    static FormatException Bad(int at, string wanted) => new FormatException($"bad JSON at character {at}: {wanted}");
}
