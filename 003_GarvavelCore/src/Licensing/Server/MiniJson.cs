using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Garvavel.Core.Licensing.Server
{
    /// <summary>
    /// The small JSON reader and writer of the licence-server wire. Lookups see only the top
    /// level of the object they are given, so a key inside a nested object never answers for the
    /// outer one. Anything that is not the asked-for kind of value reads as null.
    /// </summary>
    public static class MiniJson
    {
        /// <summary>A JSON string literal, quotes included; null gives the literal null.</summary>
        public static string Q(string s) => s == null ? "null" : "\"" + Garvavel.Core.Mcp.BridgeQueue.Esc(s) + "\"";

        /// <summary>The string value of a top-level key, unescaped; null when absent or not a string.</summary>
        public static string String(string json, string key)
        {
            int i = ValueAt(json, key);
            return i < 0 || json[i] != '"' ? null : ReadString(json, ref i);
        }

        /// <summary>The integer value of a top-level key; null when absent or not an integer.</summary>
        public static long? Long(string json, string key)
        {
            int i = ValueAt(json, key);
            if (i < 0) return null;
            int end = SkipValue(json, i);
            return end > i && long.TryParse(json.Substring(i, end - i), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long v)
                ? v : (long?)null;
        }

        /// <summary>The raw text of a nested object under a top-level key; null when absent or not an object.</summary>
        public static string Object(string json, string key)
        {
            int i = ValueAt(json, key);
            if (i < 0 || json[i] != '{') return null;
            int end = SkipValue(json, i);
            return end < 0 ? null : json.Substring(i, end - i);
        }

        /// <summary>A string array under a top-level key; null when absent or when any item is not a string.</summary>
        internal static List<string> Strings(string json, string key)
        {
            int i = ValueAt(json, key);
            if (i < 0 || json[i] != '[') return null;
            var list = new List<string>();
            i = Ws(json, i + 1);
            if (i < json.Length && json[i] == ']') return list;
            while (i < json.Length && json[i] == '"')
            {
                string s = ReadString(json, ref i);
                if (s == null) return null;
                list.Add(s);
                i = Ws(json, i);
                if (i < json.Length && json[i] == ']') return list;
                if (i >= json.Length || json[i] != ',') return null;
                i = Ws(json, i + 1);
            }
            return null;
        }

        /// <summary>A fresh random nonce: 16 bytes from the system's secure generator, as 32 hex digits.</summary>
        public static string NewNonce()
        {
            var b = new byte[16];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            var sb = new StringBuilder(32);
            foreach (byte x in b) sb.Append(x.ToString("x2", CultureInfo.InvariantCulture));
            return sb.ToString();
        }

        // Index of the value of a top-level key, or -1.
        private static int ValueAt(string json, string key)
        {
            if (string.IsNullOrEmpty(json)) return -1;
            int i = Ws(json, 0);
            if (i >= json.Length || json[i] != '{') return -1;
            i = Ws(json, i + 1);
            while (i < json.Length && json[i] == '"')
            {
                string k = ReadString(json, ref i);
                if (k == null) return -1;
                i = Ws(json, i);
                if (i >= json.Length || json[i] != ':') return -1;
                i = Ws(json, i + 1);
                if (i >= json.Length) return -1;
                if (string.Equals(k, key, StringComparison.Ordinal)) return i;
                i = SkipValue(json, i);
                if (i < 0) return -1;
                i = Ws(json, i);
                if (i >= json.Length || json[i] != ',') return -1;
                i = Ws(json, i + 1);
            }
            return -1;
        }

        // Index just past the value starting at i, or -1 when it never ends.
        private static int SkipValue(string s, int i)
        {
            if (s[i] == '"') return ReadString(s, ref i) == null ? -1 : i;
            if (s[i] == '{' || s[i] == '[')
            {
                int depth = 0;
                while (i < s.Length)
                {
                    char c = s[i];
                    if (c == '"') { if (ReadString(s, ref i) == null) return -1; continue; }
                    if (c == '{' || c == '[') depth++;
                    else if ((c == '}' || c == ']') && --depth == 0) return i + 1;
                    i++;
                }
                return -1;
            }
            while (i < s.Length && s[i] != ',' && s[i] != '}' && s[i] != ']' && !char.IsWhiteSpace(s[i])) i++;
            return i;
        }

        // Reads the string literal at i (on its opening quote) and leaves i past the closing one.
        private static string ReadString(string s, ref int i)
        {
            var sb = new StringBuilder();
            for (i++; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '"') { i++; return sb.ToString(); }
                if (c != '\\') { sb.Append(c); continue; }
                if (++i >= s.Length) return null;
                switch (s[i])
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        if (i + 4 >= s.Length || !int.TryParse(s.Substring(i + 1, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out int u)) return null;
                        sb.Append((char)u); i += 4; break;
                    default: sb.Append(s[i]); break;   // \" \\ \/
                }
            }
            return null;
        }

        private static int Ws(string s, int i)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
            return i;
        }
    }
}
