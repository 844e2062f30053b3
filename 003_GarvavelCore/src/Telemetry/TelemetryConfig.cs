using System;
using System.IO;
using System.Text;
using Garvavel.Core.State;

namespace Garvavel.Core.Telemetry
{
    /// <summary>
    /// Parser for the editable JSON settings file (%AppData%\Garvavel\telemetry.config).
    /// A missing or unreadable file falls back to the disabled default — never an
    /// exception, never a block.
    /// </summary>
    public sealed class TelemetryConfig
    {
        public TelemetryConfig(bool enabled, string endpointUrl, string apiKey)
        {
            Enabled = enabled;
            // Nulls become empty strings, so EndpointUrl and ApiKey are never null for callers.
            EndpointUrl = endpointUrl ?? "";
            ApiKey = apiKey ?? "";
        }

        /// <summary>Whether anonymized product telemetry is enabled.</summary>
        public bool Enabled { get; }

        /// <summary>POST target. Empty or non-https:// means "not configured".</summary>
        public string EndpointUrl { get; }

        /// <summary>Optional value for the `X-Garvavel-Key` header. Never
        /// hardcode a real secret.</summary>
        public string ApiKey { get; }

        /// <summary>%AppData%\Garvavel; the file is human-readable and editable on purpose.</summary>
        public static string Folder
        {
            get { return Path.Combine(UserDataRoot.AppData(), "Garvavel"); }
        }

        public static string Path_
        {
            get { return System.IO.Path.Combine(Folder, "telemetry.config"); }
        }

        public static TelemetryConfig Load()
        {
            try
            {
                string path = Path_;
                if (!File.Exists(path)) return DefaultDisabled();
                // A file that parses to nothing recognisable still yields a config, with enabled
                // false and empty strings by default.
                return Parse(File.ReadAllText(path, Encoding.UTF8));
            }
            catch { return DefaultDisabled(); }
        }

        public static TelemetryConfig DefaultDisabled() { return new TelemetryConfig(false, "", ""); }

        /// <summary>
        /// Persist the given settings: write a temp file, then File.Replace it over the
        /// live one (or move it into place when none exists). Errors are not caught here.
        /// </summary>
        public static void Save(TelemetryConfig cfg)
        {
            if (cfg == null) throw new ArgumentNullException("cfg");
            Directory.CreateDirectory(Folder);
            string path = Path_;
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, Serialize(cfg), Encoding.UTF8);
            // File.Replace swaps the temp file over the live one in one step, so readers see
            // either the old or the new whole file; a first save has nothing to replace and moves
            // instead.
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
        }

        /// <summary>
        /// Create the template only when absent. An existing file — even one with a
        /// configured endpoint — is never overwritten.
        /// </summary>
        public static void WriteTemplateIfMissing()
        {
            try
            {
                // Returning on any existing file keeps a user's edited endpoint and key from being
                // reset to the template.
                if (File.Exists(Path_)) return;
                Directory.CreateDirectory(Folder);
                // The embedded template when the build carries one; the fixed disabled
                // default otherwise.
                File.WriteAllText(Path_, LiveTemplate() ?? Template, Encoding.UTF8);
            }
            catch { /* best-effort */ }
        }

        // The fallback template used when no embedded template resource is present.
        private const string Template =
            "{\n" +
            "  \"_comment\": \"Garvavel telemetry config. Edit endpointUrl + apiKey + set enabled=true to start sending. No rebuild required.\",\n" +
            "  \"enabled\": false,\n" +
            "  \"endpointUrl\": \"\",\n" +
            "  \"apiKey\": \"\"\n" +
            "}\n";

        /// <summary>
        /// The embedded template, or null when no resource matched — callers fall back to
        /// the fixed default.
        /// </summary>
        internal static string LiveTemplate()
        {
            try
            {
                using (Stream s = typeof(TelemetryConfig).Assembly.GetManifestResourceStream("telemetry.config.template"))
                {
                    // No resource with that exact name gives a null stream, which maps to null so
                    // the caller uses the built-in Template.
                    if (s == null) return null;
                    using (var sr = new StreamReader(s, Encoding.UTF8)) return sr.ReadToEnd();
                }
            }
            catch { return null; }
        }

        // Re-emit only the documented keys. _comment (and any other unknown key) is
        // intentionally NOT round-tripped.
        private static string Serialize(TelemetryConfig c)
        {
            // Writing only these three keys drops _comment and any hand-added keys on the next
            // save.
            return "{\"enabled\":" + (c.Enabled ? "true" : "false") +
                   ",\"endpointUrl\":\"" + Escape(c.EndpointUrl) + "\"" +
                   ",\"apiKey\":\"" + Escape(c.ApiKey) + "\"}";
        }

        private static TelemetryConfig Parse(string json)
        {
            bool enabled = ReadBool(json, "\"enabled\"", false);
            string endpointUrl = ReadString(json, "\"endpointUrl\"") ?? "";
            string apiKey = ReadString(json, "\"apiKey\"") ?? "";
            return new TelemetryConfig(enabled, endpointUrl, apiKey);
        }

        // Minimal JSON string escaper for the two string fields (backslash, quote, and the
        // control characters an admin might accidentally include). Keeps a written file
        // re-parseable by the same ReadString used on load.
        private static string Escape(string s)
        {
            var sb = new StringBuilder(s.Length);
            foreach (char ch in s)
            {
                // Only backslash, quote, newline and carriage return are escaped, mirroring the
                // escapes ReadString decodes, so a saved value reads back the same.
                if (ch == '\\') sb.Append("\\\\");
                else if (ch == '"') sb.Append("\\\"");
                else if (ch == '\n') sb.Append("\\n");
                else if (ch == '\r') sb.Append("\\r");
                else sb.Append(ch);
            }
            return sb.ToString();
        }

        // Value-string parser: the first quoted string after the key's colon.
        private static string ReadString(string json, string keyLiteral)
        {
            // Key lookup is a plain substring search with no JSON structure, so the first
            // occurrence of the quoted key anywhere in the text wins.
            int k = json.IndexOf(keyLiteral, StringComparison.Ordinal);
            if (k < 0) return null;
            int colon = json.IndexOf(':', k);
            if (colon < 0) return null;
            // The first quote after the colon opens the value; for example "apiKey": "a\"b" gives
            // a"b.
            int q1 = json.IndexOf('"', colon);
            if (q1 < 0) return null;

            var sb = new StringBuilder();
            int i = q1 + 1;
            while (i < json.Length)
            {
                char ch = json[i];
                if (ch == '\\' && i + 1 < json.Length)
                {
                    char n = json[i + 1];
                    if (n == '"') sb.Append('"');
                    else if (n == '\\') sb.Append('\\');
                    else if (n == 'n') sb.Append('\n');
                    else if (n == 'r') sb.Append('\r');
                    else sb.Append(n);
                    i += 2;
                }
                else if (ch == '"') { return sb.ToString(); }
                else { sb.Append(ch); i++; }
            }
            // An unterminated string yields null, which Parse turns into an empty value.
            return null;
        }

        // Boolean (true/false literal) parser. Anything that is not true/false
        // (absent key, garbage) falls back to the given default — never an exception.
        private static bool ReadBool(string json, string keyLiteral, bool defaultValue)
        {
            int k = json.IndexOf(keyLiteral, StringComparison.Ordinal);
            if (k < 0) return defaultValue;
            int colon = json.IndexOf(':', k);
            if (colon < 0) return defaultValue;
            int p = colon + 1;
            while (p < json.Length && char.IsWhiteSpace(json[p])) p++;
            // Matching is case-insensitive and only checks the leading letters, so True or trueish
            // both read as true.
            if (p + 4 <= json.Length &&
                string.Compare(json, p, "true", 0, 4, StringComparison.OrdinalIgnoreCase) == 0)
                return true;
            if (p + 5 <= json.Length &&
                string.Compare(json, p, "false", 0, 5, StringComparison.OrdinalIgnoreCase) == 0)
                return false;
            return defaultValue;
        }

    }
}
