/*
 * Converts between JSON text and plain .NET values and reads typed fields out of parsed objects.
 * Parse and ParseObject hand text to JavaScriptSerializer, while Write and Pretty walk a value
 * tree through WriteValue. WriteValue recurses into dictionaries and sequences and sends every key
 * and string through WriteString. The Get-based accessors never throw on a missing key or a wrong
 * type; they return null, a fallback or an empty list instead, so callers can read loosely shaped
 * responses. MaskSecrets works on text that has already been written, not on the value tree.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace HedgeSetup {

    /// <summary>
    /// The subset of JSON the API speaks: parse into Dictionary/List/string/
    /// number/bool/null, write back out.
    /// </summary>
    internal static class Json {
        public static object Parse(string text) {
            // The length cap is lifted so large payloads parse, while nesting deeper than 256
            // levels is rejected by the serializer.
            var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 256 };
            return serializer.DeserializeObject(text);
        }

        public static Dictionary<string, object> ParseObject(string text) {
            // A top-level array, scalar or null fails the cast and is reported as a
            // FormatException.
            var value = Parse(text) as Dictionary<string, object>;
            if (value == null) throw new FormatException("Expected a JSON object.");
            return value;
        }

        public static string Write(object value) {
            var builder = new StringBuilder();
            WriteValue(builder, value, false, 0);
            return builder.ToString();
        }

        public static string Pretty(object value) {
            var builder = new StringBuilder();
            WriteValue(builder, value, true, 0);
            return builder.ToString();
        }

        /// <summary>
        /// The order of the tests matters. Strings are tested before the IEnumerable branch because
        /// a string enumerates as chars, and dictionaries come before it because they enumerate as
        /// entries. Whole numbers are widened to Int64, fractional ones go through double with the
        /// round-trip format, and anything unmatched is written as its invariant string in quotes.
        /// </summary>
        static void WriteValue(StringBuilder builder, object value, bool pretty, int depth) {
            if (value == null) { builder.Append("null"); return; }
            if (value is string) { WriteString(builder, (string)value); return; }
            if (value is bool) { builder.Append((bool)value ? "true" : "false"); return; }
            if (value is int || value is long || value is short || value is byte || value is uint) {
                builder.Append(Convert.ToInt64(value).ToString(CultureInfo.InvariantCulture)); return;
            }
            if (value is double || value is float || value is decimal) {
                builder.Append(Convert.ToDouble(value).ToString("R", CultureInfo.InvariantCulture)); return;
            }
            var dictionary = value as IDictionary;
            if (dictionary != null) {
                if (dictionary.Count == 0) { builder.Append("{}"); return; }
                builder.Append('{');
                bool first = true;
                foreach (DictionaryEntry entry in dictionary) {
                    if (!first) builder.Append(',');
                    first = false;
                    NewLine(builder, pretty, depth + 1);
                    WriteString(builder, Convert.ToString(entry.Key, CultureInfo.InvariantCulture));
                    builder.Append(pretty ? ": " : ":");
                    WriteValue(builder, entry.Value, pretty, depth + 1);
                }
                NewLine(builder, pretty, depth);
                builder.Append('}');
                return;
            }
            var list = (value as IEnumerable)?.Cast<object>().ToList();
            if (list != null) {
                if (list.Count == 0) { builder.Append("[]"); return; }
                // In pretty mode an array stays on one line when no item is a dictionary or a
                // non-string sequence. So Pretty of {"a": [1, 2]} gives "{", then the line   "a":
                // [1, 2], then "}". An array that holds an object puts each item on its own line,
                // indented two spaces per depth.
                bool flat = !pretty || list.All(item => !(item is IDictionary) && !(item is IEnumerable && !(item is string)));
                builder.Append('[');
                for (int i = 0; i < list.Count; i++) {
                    if (i > 0) builder.Append(flat && pretty ? ", " : ",");
                    if (!flat) NewLine(builder, pretty, depth + 1);
                    WriteValue(builder, list[i], pretty, depth + 1);
                }
                if (!flat) NewLine(builder, pretty, depth);
                builder.Append(']');
                return;
            }
            WriteString(builder, Convert.ToString(value, CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Compact output never breaks lines; pretty output starts a new line indented by two
        /// spaces per nesting level.
        /// </summary>
        static void NewLine(StringBuilder builder, bool pretty, int depth) {
            if (!pretty) return;
            builder.Append('\n');
            builder.Append(' ', depth * 2);
        }

        static void WriteString(StringBuilder builder, string text) {
            builder.Append('"');
            foreach (char ch in text) {
                switch (ch) {
                    case '"': builder.Append("\\\""); break;
                    case '\\': builder.Append("\\\\"); break;
                    case '\n': builder.Append("\\n"); break;
                    case '\r': builder.Append("\\r"); break;
                    case '\t': builder.Append("\\t"); break;
                    case '\b': builder.Append("\\b"); break;
                    case '\f': builder.Append("\\f"); break;
                    default:
                        // \u2028/\u2029 are valid JSON but break some JS consumers.
                        if (ch < 0x20 || ch == 0x2028 || ch == 0x2029) builder.Append("\\u").Append(((int)ch).ToString("x4"));
                        else builder.Append(ch);
                        break;
                }
            }
            builder.Append('"');
        }

        public static object Get(IDictionary<string, object> obj, string key) {
            object value;
            // A null object, a missing key and a key holding JSON null all give null and cannot be
            // told apart here.
            return obj != null && obj.TryGetValue(key, out value) ? value : null;
        }

        public static string Str(IDictionary<string, object> obj, string key) {
            object value = Get(obj, key);
            if (value == null) return null;
            // Booleans are spelled in lowercase to match JSON, where Convert.ToString would give
            // "True". Numbers use the invariant culture, so 1.5 never turns into "1,5".
            if (value is bool) return (bool)value ? "true" : "false";
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static int Int(IDictionary<string, object> obj, string key, int fallback) {
            object value = Get(obj, key);
            // Booleans are refused rather than counted as 0 or 1. Strings must parse as a plain
            // integer, so "42" gives 42, but "4.2" or "" give the fallback.
            if (value == null || value is bool) return fallback;
            if (value is string) {
                int parsed;
                return int.TryParse((string)value, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed) ? parsed : fallback;
            }
            // Other numbers go through Convert.ToInt32, which rounds fractional values. An
            // out-of-range value, or a type with no conversion, throws and is turned into the
            // fallback.
            try { return Convert.ToInt32(value, CultureInfo.InvariantCulture); } catch (Exception) { return fallback; }
        }

        public static bool? Bool(IDictionary<string, object> obj, string key) {
            object value = Get(obj, key);
            // Only a real boolean counts; the string "true" or the number 1 gives null.
            return value is bool ? (bool?)value : null;
        }

        public static Dictionary<string, object> Obj(IDictionary<string, object> obj, string key) {
            return Get(obj, key) as Dictionary<string, object>;
        }

        public static List<object> List(IDictionary<string, object> obj, string key) {
            object value = Get(obj, key);
            // Strings and dictionaries are enumerable but are not treated as arrays. They, scalars
            // and missing keys all give a fresh empty list, so the result is never null.
            if (value == null || value is string || value is IDictionary || !(value is IEnumerable)) return new List<object>();
            return ((IEnumerable)value).Cast<object>().ToList();
        }

        public static List<string> StrList(IDictionary<string, object> obj, string key) {
            // Items that are not strings, including numbers and nulls, are dropped rather than
            // converted.
            return List(obj, key).OfType<string>().ToList();
        }

        /// <summary>
        /// Mask device secrets in a pretty-printed config for screen/log use.
        /// </summary>
        public static string MaskSecrets(string json) {
            if (json == null) return null;
            // Keeps the key, the colon and up to the first four characters of the value, and
            // replaces the rest with "...". So "device_token": "abcdef123" becomes "device_token":
            // "abcd...". Only string values are matched.
            return Regex.Replace(json, "(\"device_(?:token|secret)\"\\s*:\\s*\")([^\"]{0,4})[^\"]*\"", "$1$2...\"");
        }
    }
}
