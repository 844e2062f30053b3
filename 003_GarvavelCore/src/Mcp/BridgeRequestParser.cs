/*
 * Turns the text of a request file into a BridgeRequest, picking the format from the first
 * character left after a leading byte order mark and whitespace are stripped: { or [ selects the
 * strict v2 envelope, and anything else the legacy key=value lines. Whatever the path, the request
 * carries an id that is usable as a file name, taken from the content when it passes the id rule
 * and otherwise from the sanitized file name, so a response can always be written. Problems are
 * reported through the Malformed flag, not through exceptions.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Garvavel.Core.Mcp {
    public static class BridgeRequestParser
    {
        /// <summary>
        /// Ids are 1 to 64 ASCII letters, digits or hyphens, which keeps them usable as response
        /// file names.
        /// </summary>
        static readonly Regex IdRule = new Regex("^[A-Za-z0-9-]{1,64}$", RegexOptions.CultureInvariant);

        public static bool IsValidId(string id) => id != null && IdRule.IsMatch(id);

        /// <summary>Filename stem, sanitized. Final fallback when an id is unreadable.</summary>
        public static string SafeStem(string reqPath)
        {
            string raw = "";
            try { raw = System.IO.Path.GetFileNameWithoutExtension(reqPath ?? "") ?? ""; } catch { }
            // Uses the same character set as the id rule, replacing every other character with an
            // underscore and cutting the result to 64: a file named a b.req gives a_b, and an
            // empty stem gives unknown.
            var sb = new System.Text.StringBuilder(raw.Length);
            foreach (char c in raw)
                sb.Append((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z')
                    || (c >= '0' && c <= '9') || c == '-' ? c : '_');
            string s = sb.ToString();
            if (s.Length > 64) s = s.Substring(0, 64);
            return s.Length > 0 ? s : "unknown";
        }

        public static BridgeRequest Parse(string text, string reqPath, System.DateTime? fileTimeUtc = null)
        {
            string stem = SafeStem(reqPath);
            string trimmed = (text ?? "").TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
            if (trimmed.StartsWith("{", System.StringComparison.Ordinal) || trimmed.StartsWith("[", System.StringComparison.Ordinal))
                return ParseV2(trimmed, stem);
            return ParseLegacy(trimmed, stem, fileTimeUtc);
        }

        static BridgeRequest Malformed(string id) => new BridgeRequest { Id = id, Malformed = true };

        static BridgeRequest ParseV2(string text, string stem)
        {
            var env = StrictJson.TryParseObject(text);
            if (env == null) return Malformed(stem);

            // The stem stands in for the id whenever id is missing, is not a string, or fails the
            // id rule.
            string id = env.TryGetValue("id", out object idObj) && idObj is string i && IsValidId(i) ? i : stem;
            // The id field is what the response is written under, so a bad
            // id must be answered under the filename stem instead.

            if (!(env.TryGetValue("v", out object v) && v is StrictJsonNumber vn && vn.TryLong(out long vi) && vi == 2))
                return Malformed(id);

            // After the version check (the integer 2) the id is checked again, so an envelope
            // whose id fell back to the stem is refused as malformed while still being answered
            // under that stem.
            var vid = idObj as string;
            if (vid == null || !IsValidId(vid)) return Malformed(id);

            // The tool must be a string of 1 to 64 characters; it is canonicalised below but not
            // checked against the known tools here.
            if (!(env.TryGetValue("tool", out object toolObj) && toolObj is string toolRaw
                  && toolRaw.Length > 0 && toolRaw.Length <= 64))
                return Malformed(id);

            if (!(env.TryGetValue("source", out object src) && src is string source))
                return Malformed(id);

            if (!(env.TryGetValue("ts", out object tsObj) && tsObj is StrictJsonNumber tsn && tsn.TryLong(out long ts)))
                return Malformed(id);

            if (!(env.TryGetValue("argsJson", out object argsJsonObj) && argsJsonObj is string argsJson))
                return Malformed(id);
            if (!(env.TryGetValue("argsHash", out object argsHashObj) && argsHashObj is string argsHash))
                return Malformed(id);

            // argsJson is itself a JSON string and must parse to an object; argsHash is stored as
            // given and not compared with it here.
            var args = StrictJson.TryParseObject(argsJson);
            if (args == null) return Malformed(id);

            var r = new BridgeRequest
            {
                Id = vid, RawTool = toolRaw, Tool = BridgeTools.Canonical(toolRaw),
                HasEnvelope = true, Source = source, Ts = ts,
                ArgsJson = argsJson, ArgsHash = argsHash,
            };
            // A present, non-null paths value must be an array made only of strings; entries are
            // trimmed and empty ones dropped.
            if (args.TryGetValue("paths", out object pathsObj) && pathsObj is object)
            {
                if (!(pathsObj is List<object> arr) || arr.Any(p => !(p is string)))
                    return Malformed(id);
                r.Paths = arr.Cast<string>().Select(p => p.Trim()).Where(p => p.Length > 0).ToList();
            }
            // px may be a number, kept as its source text, or a string; any other non-null type
            // makes the request malformed.
            if (args.TryGetValue("px", out object pxObj) && pxObj != null)
            {
                if (pxObj is StrictJsonNumber pn) r.Px = pn.Text;
                else if (pxObj is string ps) r.Px = ps;
                else return Malformed(id);
            }
            return r;
        }

        /// <summary>v1 key=value reader.</summary>
        static BridgeRequest ParseLegacy(string text, string stem, System.DateTime? fileTimeUtc)
        {
            var r = new BridgeRequest { Id = stem, HasEnvelope = false, FileTimeUtc = fileTimeUtc };
            bool sawTool = false;
            foreach (var line in text.Replace("\r", "").Split('\n'))
            {
                int eq = line.IndexOf('=');
                // Lines without '=' or with an empty key are skipped, unknown keys are ignored,
                // and a later line with the same key overwrites an earlier one.
                if (eq <= 0) continue;
                string key = line.Substring(0, eq).Trim().ToLowerInvariant();
                string val = line.Substring(eq + 1);
                switch (key)
                {
                    case "id":
                        string trimmed = val.Trim();
                        // An invalid id is ignored, leaving the stem or an earlier valid id in
                        // place.
                        if (IsValidId(trimmed)) r.Id = trimmed;
                        break;
                    case "tool":
                        r.RawTool = val.Trim(); r.Tool = BridgeTools.Canonical(r.RawTool);
                        sawTool = r.RawTool.Length > 0;
                        break;
                    case "paths":
                        r.Paths = val.Split('|').Select(p => p.Trim()).Where(p => p.Length > 0).ToList();
                        break;
                    case "px":
                        r.Px = val.Trim();
                        break;
                }
            }
            // Malformed only when the last tool line seen was empty or no tool line appeared at
            // all.
            if (!sawTool) r.Malformed = true;
            return r;
        }
    }
}
