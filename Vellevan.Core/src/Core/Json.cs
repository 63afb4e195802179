/*
 * Turns JSON text into plain .NET values and writes strings and numbers back out. Parse hands the
 * text to System.Text.Json's JsonDocument and walks its root through Value, which rebuilds each
 * object as an ordinal-keyed dictionary, each array as a list and each number as a double. The
 * document is disposed once that copy is made, so nothing returned refers to it. Whole lets a
 * caller get an integer back from such a double, and Quote and Number write with the invariant
 * culture so output does not vary with the machine's locale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;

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
        // Null gets its own message but the same exception type as bad text, so callers catch only
        // FormatException.
        if (text == null) throw new FormatException("no JSON text");
        try
        {
            using var document = JsonDocument.Parse(text);
            return Value(document.RootElement);
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException or ArgumentException)
        {
            // The library's exception stays as the inner one, and its message, which tells where
            // the text went wrong, is carried into this one.
            throw new FormatException("bad JSON: " + e.Message, e);
        }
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
            // The top bound is strict because 2^63 is a double but not a long, while -2^63 is
            // both. Infinity equals its own Floor but fails the bounds, and NaN fails the Floor
            // test; 3.0 gives 3, 3.5 gives false.
            case double d when d == Math.Floor(d) && d >= -9223372036854775808.0 && d < 9223372036854775808.0:
                n = (long)d; return true;
            default: return false;
        }
    }

    static object Value(JsonElement e)
    {
        switch (e.ValueKind)
        {
            case JsonValueKind.Object:
                var map = new Dictionary<string, object>(StringComparer.Ordinal);
                // A name written twice keeps its last value, since the indexer overwrites.
                foreach (var p in e.EnumerateObject()) map[p.Name] = Value(p.Value);
                return map;
            case JsonValueKind.Array: return e.EnumerateArray().Select(Value).ToList();
            case JsonValueKind.String: return e.GetString();
            // Every number becomes a double, so integers past 2^53 come back rounded to the
            // nearest double.
            case JsonValueKind.Number: return e.GetDouble();
            case JsonValueKind.True: return true;
            case JsonValueKind.False: return false;
            default: return null;
        }
    }
}
