/*
 * Reads single values out of a flat JSON line by text search, without a JSON parser. FindValue
 * locates a quoted key followed by a colon and returns the index of the value's first character.
 * GetString, GetBool and GetInt interpret the value from there and return null when the key is
 * absent, the JSON is empty, or the value has another form. Nesting is not tracked, so the first
 * matching key anywhere in the text is used.
 */
using System;
using System.Globalization;
using System.Text;

namespace Garvavel.Core.Dwg.Engine
{
    public static class EngineHostJson
    {
        public static string GetString(string json, string key)
        {
            int v = FindValue(json, key);
            if (v < 0 || v >= json.Length || json[v] != '"') return null;
            StringBuilder sb = new StringBuilder();
            for (int i = v + 1; i < json.Length; i++)
            {
                char c = json[i];
                if (c == '"') return sb.ToString();
                // A backslash that is the last character of the input is kept as a literal
                // character.
                if (c != '\\' || i + 1 >= json.Length) { sb.Append(c); continue; }
                char e = json[++i];
                switch (e)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        int code;
                        // Needs exactly four characters after the u, which must all be hex;
                        // otherwise the u is dropped and those characters are read as ordinary
                        // text.
                        if (i + 4 < json.Length && int.TryParse(json.Substring(i + 1, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code))
                        {
                            sb.Append((char)code);
                            i += 4;
                        }
                        break;
                    default: sb.Append(e); break;
                }
            }
            // With no closing quote the string is treated as truncated and reported as null.
            return null;
        }

        public static bool? GetBool(string json, string key)
        {
            int v = FindValue(json, key);
            if (v < 0) return null;
            // Only the exact lowercase literal matches; a quoted "true" yields null.
            if (string.CompareOrdinal(json, v, "true", 0, 4) == 0) return true;
            if (string.CompareOrdinal(json, v, "false", 0, 5) == 0) return false;
            return null;
        }

        public static int? GetInt(string json, string key)
        {
            int v = FindValue(json, key);
            if (v < 0) return null;
            int end = v;
            while (end < json.Length && (char.IsDigit(json[end]) || json[end] == '-')) end++;
            int n;
            return end > v && int.TryParse(json.Substring(v, end - v), NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? n : (int?)null;
        }

        private static int FindValue(string json, string key)
        {
            if (string.IsNullOrEmpty(json)) return -1;
            string needle = "\"" + key + "\"";
            int from = 0;
            while (true)
            {
                int at = json.IndexOf(needle, from, StringComparison.Ordinal);
                if (at < 0) return -1;
                int i = at + needle.Length;
                while (i < json.Length && char.IsWhiteSpace(json[i])) i++;
                if (i < json.Length && json[i] == ':')
                {
                    i++;
                    while (i < json.Length && char.IsWhiteSpace(json[i])) i++;
                    return i;
                }
                // A key text that is not followed by a colon, for example one appearing as a
                // value, is skipped and the search resumes after it.
                from = at + needle.Length;
            }
        }
    }
}
