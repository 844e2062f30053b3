/*
 * A small JSON reader and writer. Parse walks the text once with a private Parser cursor and
 * builds a tree: JsonObject for objects, List<object> for arrays, JsonNumber for numbers, and
 * plain string, bool or null for everything else. WriteValue walks such a tree back into text.
 * Numbers stay as their source text from parse to write, so their digits come back unchanged. When
 * the input repeats a key, the later value replaces the earlier one at the earlier key's position.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Garvavel.Mcp
{
    /// <summary>
    /// A JSON object whose keys keep the order they were added in. A key set to null is still
    /// present (Has is true); the indexer gives null for a missing key.
    /// </summary>
    public sealed class JsonObject
    {
        /// <summary>
        /// Every lookup scans this list from the start through IndexOf, so each get, set, Has or
        /// Remove costs time in proportion to the number of keys.
        /// </summary>
        public List<KeyValuePair<string, object>> Items { get; } = new List<KeyValuePair<string, object>>();

        public object this[string key]
        {
            get
            {
                // A missing key and a key holding null both read as null here; only Has tells them
                // apart.
                int i = IndexOf(key);
                return i >= 0 ? Items[i].Value : null;
            }
            set
            {
                // Setting an existing key replaces its value in place, so the order is kept.
                int i = IndexOf(key);
                if (i >= 0) Items[i] = new KeyValuePair<string, object>(key, value);
                else Items.Add(new KeyValuePair<string, object>(key, value));
            }
        }

        /// <summary>
        /// Returns the same instance so that calls can chain. For example, new
        /// JsonObject().With("command", exe).With("args", list) builds two keys in that order.
        /// </summary>
        public JsonObject With(string key, object value)
        {
            this[key] = value;
            return this;
        }

        public bool Has(string key) { return IndexOf(key) >= 0; }

        /// <summary>
        /// Later entries shift down by one but keep their relative order; the return value reports
        /// whether the key was there.
        /// </summary>
        public bool Remove(string key)
        {
            int i = IndexOf(key);
            if (i >= 0) Items.RemoveAt(i);
            return i >= 0;
        }

        /// <summary>
        /// Keys compare ordinally, so "Args" and "args" are different keys, and the first match is
        /// the one returned.
        /// </summary>
        private int IndexOf(string key)
        {
            for (int i = 0; i < Items.Count; i++)
                if (string.Equals(Items[i].Key, key, StringComparison.Ordinal)) return i;
            return -1;
        }
    }

    /// <summary>A JSON number kept as its original text, so ids and tokens are echoed verbatim.</summary>
    public sealed class JsonNumber
    {
        /// <summary>
        /// The text is not checked here; the Parser creates one only after its own grammar check.
        /// </summary>
        public JsonNumber(string text) { Text = text; }

        public string Text { get; }

        /// <summary>False for a fraction, an exponent or a value outside int.</summary>
        public bool TryInt(out int value)
        {
            // Only a leading sign is allowed, so "1.5", "1e2" and " 5" fail, "-0" gives 0, and
            // "2147483648" fails because it is outside int.
            return int.TryParse(Text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value);
        }

        public override string ToString() { return Text; }
    }

    /// <summary>Text that is not valid JSON.</summary>
    public sealed class JsonException : Exception
    {
        public JsonException(string message) : base(message) { }
    }

    /// <summary>
    /// Reads and writes JSON: objects as <see cref="JsonObject"/>, arrays as List&lt;object&gt;,
    /// numbers as <see cref="JsonNumber"/>, plus string, bool and null.
    /// </summary>
    public static class Json
    {
        /// <summary>
        /// Null input is treated as empty text, which fails with "Unexpected end at 0".
        /// </summary>
        public static object Parse(string text)
        {
            var p = new Parser(text ?? "");
            p.SkipWs();
            object v = p.Value();
            p.SkipWs();
            // Rejects trailing content. For "[1] x", the array ends with Pos at 3, SkipWs moves to
            // 4, and the error reports position 4.
            if (!p.AtEnd) throw new JsonException("Unexpected text after the value at " + p.Pos);
            return v;
        }

        /// <summary>Compact output is one line; indented output uses two spaces. Non-ASCII text is
        /// written as it is (the output is UTF-8).</summary>
        public static string Write(object value, bool indented)
        {
            var sb = new StringBuilder();
            WriteValue(sb, value, indented, 0);
            return sb.ToString();
        }

        private static void WriteValue(StringBuilder sb, object v, bool ind, int depth)
        {
            switch (v)
            {
                case null: sb.Append("null"); break;
                case string s: WriteString(sb, s); break;
                case bool b: sb.Append(b ? "true" : "false"); break;
                // The parser never produces int or long; these two cases accept values that
                // calling code builds itself.
                case int i: sb.Append(i.ToString(CultureInfo.InvariantCulture)); break;
                case long l: sb.Append(l.ToString(CultureInfo.InvariantCulture)); break;
                case JsonNumber n: sb.Append(n.Text); break;
                // Indented output of {"a":1} is "{", newline, two spaces, "\"a\": 1", newline,
                // "}". Compact output of the same object is {"a":1}.
                case JsonObject o:
                    sb.Append('{');
                    for (int k = 0; k < o.Items.Count; k++)
                    {
                        if (k > 0) sb.Append(',');
                        NewLine(sb, ind, depth + 1);
                        WriteString(sb, o.Items[k].Key);
                        sb.Append(ind ? ": " : ":");
                        WriteValue(sb, o.Items[k].Value, ind, depth + 1);
                    }
                    // The closing newline is skipped for an empty object, so it writes "{}" even
                    // when indented.
                    if (o.Items.Count > 0) NewLine(sb, ind, depth);
                    sb.Append('}');
                    break;
                case List<object> a:
                    sb.Append('[');
                    for (int k = 0; k < a.Count; k++)
                    {
                        if (k > 0) sb.Append(',');
                        NewLine(sb, ind, depth + 1);
                        WriteValue(sb, a[k], ind, depth + 1);
                    }
                    if (a.Count > 0) NewLine(sb, ind, depth);
                    sb.Append(']');
                    break;
                // Any other type, such as double, cannot be written.
                default: throw new ArgumentException("Cannot write " + v.GetType().Name + " as JSON");
            }
        }

        private static void NewLine(StringBuilder sb, bool ind, int depth)
        {
            // Each nesting level adds two spaces; compact output writes nothing here.
            if (ind) sb.Append('\n').Append(' ', depth * 2);
        }

        private static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        private sealed class Parser
        {
            private readonly string _s;
            /// <summary>
            /// The index of the next unread character; Parse reads it for its trailing-text error.
            /// </summary>
            public int Pos;

            public Parser(string s) { _s = s; }

            public bool AtEnd => Pos >= _s.Length;

            /// <summary>
            /// Only the four JSON whitespace characters are skipped; others, such as a no-break
            /// space, fail as unexpected.
            /// </summary>
            public void SkipWs()
            {
                while (Pos < _s.Length && (_s[Pos] == ' ' || _s[Pos] == '\t' || _s[Pos] == '\r' || _s[Pos] == '\n')) Pos++;
            }

            /// <summary>
            /// Returns rather than throws, so each caller writes "throw Fail(...)" and the compiler
            /// sees that path end.
            /// </summary>
            private JsonException Fail(string what) { return new JsonException(what + " at " + Pos); }

            public object Value()
            {
                if (AtEnd) throw Fail("Unexpected end");
                char c = _s[Pos];
                switch (c)
                {
                    case '{': return Obj();
                    case '[': return Arr();
                    case '"': return Str();
                    case 't': Word("true"); return true;
                    case 'f': Word("false"); return false;
                    case 'n': Word("null"); return null;
                    default:
                        if (c == '-' || (c >= '0' && c <= '9')) return Num();
                        throw Fail("Unexpected character");
                }
            }

            private void Word(string w)
            {
                // The whole literal must match, so "trux" fails. Text such as "truefalse" passes
                // this check and then fails at Parse's end check or at the enclosing separator
                // check.
                if (string.CompareOrdinal(_s, Pos, w, 0, w.Length) != 0) throw Fail("Bad literal");
                Pos += w.Length;
            }

            private JsonObject Obj()
            {
                var o = new JsonObject();
                // Steps past '{'; Value only dispatches here with Pos on that character.
                Pos++;
                SkipWs();
                if (!AtEnd && _s[Pos] == '}') { Pos++; return o; }
                while (true)
                {
                    SkipWs();
                    // Keys must be strings, so {a:1} fails.
                    if (AtEnd || _s[Pos] != '"') throw Fail("Expected a key");
                    string key = Str();
                    SkipWs();
                    if (AtEnd || _s[Pos] != ':') throw Fail("Expected ':'");
                    Pos++;
                    SkipWs();
                    // This goes through the indexer, so a repeated key keeps its first position
                    // and takes the last value.
                    o[key] = Value();
                    SkipWs();
                    if (AtEnd) throw Fail("Unterminated object");
                    // After a comma the loop expects a key, so {"a":1,} fails with "Expected a
                    // key".
                    if (_s[Pos] == ',') { Pos++; continue; }
                    if (_s[Pos] == '}') { Pos++; return o; }
                    throw Fail("Expected ',' or '}'");
                }
            }

            private List<object> Arr()
            {
                var a = new List<object>();
                Pos++;
                SkipWs();
                // A trailing comma, as in [1,], reaches Value at ']' and fails with "Unexpected
                // character".
                if (!AtEnd && _s[Pos] == ']') { Pos++; return a; }
                while (true)
                {
                    SkipWs();
                    a.Add(Value());
                    SkipWs();
                    if (AtEnd) throw Fail("Unterminated array");
                    if (_s[Pos] == ',') { Pos++; continue; }
                    if (_s[Pos] == ']') { Pos++; return a; }
                    throw Fail("Expected ',' or ']'");
                }
            }

            private string Str()
            {
                var sb = new StringBuilder();
                // Steps past the opening quote; the loop ends at the first unescaped quote.
                Pos++;
                while (true)
                {
                    if (AtEnd) throw Fail("Unterminated string");
                    char c = _s[Pos++];
                    if (c == '"') return sb.ToString();
                    // Raw control characters, including a literal newline, must be escaped inside
                    // a string.
                    if (c < 0x20) throw Fail("Control character in string");
                    if (c != '\\') { sb.Append(c); continue; }
                    if (AtEnd) throw Fail("Unterminated escape");
                    char e = _s[Pos++];
                    switch (e)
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
                            int code;
                            if (Pos + 4 > _s.Length || !int.TryParse(_s.Substring(Pos, 4), NumberStyles.AllowHexSpecifier,
                                    CultureInfo.InvariantCulture, out code)) throw Fail("Bad \\u escape");
                            sb.Append((char)code);
                            Pos += 4;
                            break;
                        default: throw Fail("Bad escape");
                    }
                }
            }

            private JsonNumber Num()
            {
                int start = Pos;
                // Value reaches this method only on '-' or a digit, so a leading '+' never gets
                // here. A lone "-" fails with "Bad number".
                if (_s[Pos] == '-') Pos++;
                if (AtEnd || !IsDigit()) throw Fail("Bad number");
                // A leading zero stands alone. In "01", the number ends after "0", and the '1'
                // then fails at Parse's end check or at the container's separator check.
                if (_s[Pos] == '0') Pos++;
                else Digits();
                if (!AtEnd && _s[Pos] == '.') { Pos++; if (AtEnd || !IsDigit()) throw Fail("Bad fraction"); Digits(); }
                if (!AtEnd && (_s[Pos] == 'e' || _s[Pos] == 'E'))
                {
                    Pos++;
                    if (!AtEnd && (_s[Pos] == '+' || _s[Pos] == '-')) Pos++;
                    if (AtEnd || !IsDigit()) throw Fail("Bad exponent");
                    Digits();
                }
                // The number is kept as a substring of the source, so "-0.5e+3" is later written
                // back exactly as "-0.5e+3".
                return new JsonNumber(_s.Substring(start, Pos - start));
            }

            /// <summary>
            /// Reads _s[Pos] without a bounds check; every caller tests AtEnd first.
            /// </summary>
            private bool IsDigit() { return _s[Pos] >= '0' && _s[Pos] <= '9'; }

            private void Digits() { while (!AtEnd && IsDigit()) Pos++; }
        }
    }
}
