/*
 * Reads a Lua table that a game.lua call passed, and checks it. String keys go into a map of named
 * fields, whole-number keys from 1 up go into List in order, and any other key fails at once. The
 * constructor also checks that the list has no gaps, that a list is allowed at all, and that each
 * name is among the allowed ones. The typed readers then look up one named field when asked,
 * returning a fallback or demanding it, and throw ScriptFail with a line that game.LineOf finds
 * from Call, CallLine and the path of keys. Numbers reads a nested table through a second Fields
 * whose path is one key longer, so its mistakes point inside that table.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Lua;

namespace Vellevan.Scripting
{

    // the named fields and the list of a table that game.lua passed, each read and checked as it is asked for
    internal sealed class Fields
    {
        /// <summary>
        /// Used only to turn the call and a path of keys into a line for a mistake.
        /// </summary>
        private readonly LuaGame game;
        public readonly string Call;
        public readonly int CallLine;
        /// <summary>
        /// The keys leading from the call's own table down to this one, strings for names and ints
        /// for places; a null path becomes empty, so Line and PathTo can copy it without a check.
        /// </summary>
        private readonly object[] path;
        public readonly string Where;
        private readonly Dictionary<string, LuaValue> named = new Dictionary<string, LuaValue>();
        public readonly List<LuaValue> List = new List<LuaValue>();

        public Fields(LuaGame game, LuaTable table, string where, string call, int callLine, object[] path, string what = "", string[] allowed = null, bool list = true)
        {
            // These are set before the table is read because Fail, thrown from inside the loop,
            // needs game, Call, CallLine and path to find its line.
            this.game = game;
            Call = call;
            CallLine = callLine;
            this.path = path ?? new object[0];
            Where = where;
            // Places are gathered first and put in order after, since a Lua table's pairs come in
            // no set order.
            Dictionary<int, LuaValue> numbered = new Dictionary<int, LuaValue>();
            foreach (KeyValuePair<LuaValue, LuaValue> pair in table)
            {
                // A number key counts only if it is whole and at least 1, so 0, -1 or 2.5 fall
                // through to the error, as do boolean or table keys.
                if (pair.Key.Type == LuaValueType.String) named[pair.Key.Read<string>()] = pair.Value;
                else if (pair.Key.Type == LuaValueType.Number && Whole(pair.Key, out int place) && place >= 1) numbered[place] = pair.Value;
                else throw Fail(where + " has the key " + Show(pair.Key) + "; keys are names");
            }
            // The list must run from 1 with no gaps: keys 1, 2 and 4 give a count of 3, place 3 is
            // missing, and the call fails with "nothing at place 3".
            for (int i = 1; i <= numbered.Count; i++)
            {
                if (!numbered.TryGetValue(i, out LuaValue value)) throw Fail($"{where}: its list has nothing at place {i}");
                List.Add(value);
            }
            // With list false, anything at place 1 or later is refused, the line pointing at place
            // 1, and the first allowed name, if any, is shown as an example.
            if (!list && List.Count > 0)
                throw new ScriptFail(where + " takes named fields" + (allowed != null && allowed.Length != 0 ? ", like " + allowed[0] + " = ...," : "") + " not a list", Line(1));
            // A null allowed takes any names; an empty array takes none.
            if (allowed == null) return;
            List<string> unknown = new List<string>();
            foreach (string name in named.Keys)
                if (Array.IndexOf(allowed, name) < 0) unknown.Add(name);
            if (unknown.Count == 0) return;
            // Sorted ordinally so the name reported is the same each run, whatever order the
            // dictionary holds them in.
            unknown.Sort(StringComparer.Ordinal);
            string first = unknown[0];
            // An empty allowed gets a plain message; otherwise the first unknown name is shown
            // with the allowed ones, and the line points at that field.
            throw new ScriptFail(allowed.Length == 0
                ? where + " takes no named fields, but has '" + first + "'"
                : $"{where}: unknown field '{first}'{Words.Suggest(first, allowed)}. {what}'s fields are {Words.List(allowed)}", Line(first));
        }

        /// <summary>
        /// The path is copied so adding the field leaves it unchanged; field is a name or a 1-based
        /// place, and null gives the line of this table itself.
        /// </summary>
        public int Line(object field = null)
        {
            List<object> at = new List<object>(path);
            if (field != null) at.Add(field);
            return game.LineOf(Call, CallLine, at);
        }

        public ScriptFail Fail(string message, object field = null) => new ScriptFail(message, Line(field));

        /// <summary>
        /// The same path with one key more, in a new array, for a nested Fields.
        /// </summary>
        public object[] PathTo(object field)
        {
            object[] to = new object[path.Length + 1];
            path.CopyTo(to, 0);
            to[path.Length] = field;
            return to;
        }

        public bool Has(string field) => named.ContainsKey(field);

        public IEnumerable<string> Names { get { return named.Keys; } }

        public LuaValue this[string @field]
        {
            // A missing field reads as nil, with no type check.
            get { return named.TryGetValue(@field, out LuaValue value) ? value : LuaValue.Nil; }
        }

        /// <summary>
        /// Passing an example makes the field required and turns a missing one into a mistake;
        /// otherwise fallback comes back, null by default.
        /// </summary>
        public string Text(string field, string fallback = null, string example = null)
        {
            if (!named.TryGetValue(field, out LuaValue value))
            {
                if (example != null) throw Fail($"{Where} needs {field}, like {example}");
                return fallback;
            }
            if (value.Type != LuaValueType.String) throw Fail($"{Where}.{field} must be text in quotes, not {Show(value)}", field);
            return value.Read<string>();
        }

        public bool Flag(string field, bool fallback = false)
        {
            if (!named.TryGetValue(field, out LuaValue value)) return fallback;
            if (value.Type != LuaValueType.Boolean) throw Fail($"{Where}.{field} must be true or false, not {Show(value)}", field);
            return value.Read<bool>();
        }

        public double Number(string field, double fallback, double min, double max)
        {
            if (!named.TryGetValue(field, out LuaValue value)) return fallback;
            // Written as !(v >= min) and !(v <= max) so that a NaN, for which both comparisons are
            // false, is refused too; both ends are inclusive.
            if (value.Type != LuaValueType.Number || !(value.Read<double>() >= min) || !(value.Read<double>() <= max))
                throw Fail($"{Where}.{field} must be a number from {Show(min)} to {Show(max)}, not {Show(value)}", field);
            return value.Read<double>();
        }

        public int Whole(string field, int fallback, int min, int max, string example = null)
        {
            if (!named.TryGetValue(field, out LuaValue value))
            {
                if (example != null) throw Fail($"{Where} needs {field}, like {example}");
                return fallback;
            }
            // The field must be a number that Whole accepts and lie in min..max inclusive, so 3.0
            // passes as 3 but 3.5 fails.
            if (!Whole(value, out int number) || number < min || number > max)
                throw Fail($"{Where}.{field} must be a whole number from {min} to {max}, not {Show(value)}", field);
            return number;
        }

        public LuaTable Table(string field, string example = null)
        {
            if (!named.TryGetValue(field, out LuaValue value))
            {
                if (example != null) throw Fail($"{Where} needs {field}, like {example}");
                return null;
            }
            if (value.Type != LuaValueType.Table) throw Fail($"{Where}.{field} must be a table {{ ... }}, not {Show(value)}", field);
            return value.Read<LuaTable>();
        }

        /// <summary>
        /// When required is false, a missing table gives null rather than a mistake.
        /// </summary>
        public int[] Numbers(string field, int count, string example, int[] min, int[] max, bool required = true)
        {
            LuaTable table = Table(field, required ? example : null);
            if (table == null) return null;
            // The inner table is read with an empty allowed list and list true, so any named key
            // in it fails, and its path ends with this field's name.
            Fields inner = new Fields(game, table, Where + "." + field, Call, CallLine, PathTo(field), "", new string[0], true);
            string wrong = $"{Where}.{field} must be {count} whole numbers, like {example}";
            // A wrong count is reported at the field; a bad number is reported at its own 1-based
            // place, i + 1.
            if (inner.List.Count != count) throw Fail(wrong, field);
            int[] numbers = new int[count];
            for (int i = 0; i < count; i++)
            {
                if (!Whole(inner.List[i], out numbers[i])) throw inner.Fail(wrong, i + 1);
                // min and max hold one bound per place and need at least count entries: with min
                // {0,0} and max {63,63}, the table {5, 70} fails at place 2.
                if (numbers[i] < min[i] || numbers[i] > max[i])
                    throw inner.Fail($"{Where}.{field}: {numbers[i]} is outside the map (from {min[i]} to {max[i]} there)", i + 1);
            }
            return numbers;
        }

        public static bool Whole(LuaValue v, out int n)
        {
            n = 0;
            if (v.Type != LuaValueType.Number) return false;
            double d = v.Read<double>();
            // A value is whole only when it equals its floor and fits an int, which also refuses
            // NaN and both infinities, so the cast cannot overflow: 7.0 gives 7, while 7.5 and
            // 3e10 give false with n left at 0.
            if (d != Math.Floor(d) || d < int.MinValue || d > int.MaxValue) return false;
            n = (int)d;
            return true;
        }

        /// <summary>
        /// Text is quoted, numbers go through Show(double), and the other kinds become words for
        /// messages.
        /// </summary>
        public static string Show(LuaValue v)
        {
            switch (v.Type)
            {
                case LuaValueType.String: return "\"" + v.Read<string>() + "\"";
                case LuaValueType.Number: return Show(v.Read<double>());
                case LuaValueType.Boolean: return v.Read<bool>() ? "true" : "false";
                case LuaValueType.Nil: return "nothing (nil)";
                case LuaValueType.Table: return "a table";
                case LuaValueType.Function: return "a function";
                case LuaValueType.UserData: return "a map piece, a player or an animal";
                default: return v.TypeToString();
            }
        }

        /// <summary>
        /// Up to three decimals with trailing zeros dropped and a dot whatever the culture: 4 gives
        /// "4", 2.5 gives "2.5", and 1/3 gives "0.333".
        /// </summary>
        public static string Show(double d) => d.ToString("0.###", CultureInfo.InvariantCulture);
    }
}
