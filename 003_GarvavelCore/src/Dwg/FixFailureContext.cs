using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Garvavel.Core.Diagnostics;
using Garvavel.Core.I18n;
using Garvavel.Core.Telemetry;

namespace Garvavel.Core.Dwg
{
    // what the fix run learnt while it ran, as telemetry properties.
    public static class FixFailureContext
    {
        // The most accore log lines carried in one event.
        public const int MaxLines = 8;
        /// <summary>
        /// Takes a 20xx year appearing within 12 non-digit characters after "AutoCAD", e.g.
        /// "AutoCAD 2024" gives "2024"; anything else is "unknown".
        /// </summary>
        private static readonly Regex Year = new Regex(@"AutoCAD\D{0,12}(20\d{2})", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        // accore.run / accore.override etc.
        // The form is `accore.<action>:`, matched case-sensitively anywhere in the line.
        private static readonly Regex Wanted = new Regex(@"\baccore\.(run|resolve|override|path|probe):", RegexOptions.CultureInvariant);

        /// <summary>
        /// A null resolution or an empty code reports "unknown".
        /// </summary>
        public static string Source(AccoreResolution r)
        {
            return r != null && !string.IsNullOrEmpty(r.Code) ? r.Code : "unknown";
        }

        // The AutoCAD release year read from the resolved path.
        public static string YearOf(string path)
        {
            if (string.IsNullOrEmpty(path)) return "unknown";
            Match m = Year.Match(path);
            return m.Success ? m.Groups[1].Value : "unknown";
        }

        // The last few accore lines, scrubbed.
        // Only lines that are token-shaped survive.
        public static string[] Tail(IEnumerable<string> rawLogLines, IEnumerable<string> knownSensitive)
        {
            // Only accore.<action>: lines are kept; null lines and all other log text are dropped
            // before scrubbing.
            IEnumerable<string> wanted = rawLogLines
                .Where(l => l != null && Wanted.IsMatch(l));
            // Keeps the last MaxLines matching lines in their original order.
            List<string> keep = wanted.Reverse().Take(MaxLines).Reverse().ToList();
            if (keep.Count == 0) return new string[0];
            // Lines are scrubbed joined so the scrubber sees them together, then split back apart.
            string joined = LogScrubber.Scrub(string.Join("\n", keep), knownSensitive);
            List<string> safe = new List<string>();
            foreach (string line in joined.Replace("\r\n", "\n").Split('\n'))
            {
                // Drops a leading bracketed timestamp such as "[12:03:44.1]".
                string t = Regex.Replace(line, @"^\s*\[[\d:.]+\]\s*", "");
                // Slashes and '@' become spaces, so a path or an address no longer passes as one token.
                t = t.Replace('/', ' ').Replace('\\', ' ').Replace('@', ' ').Trim();
                // Each line is cut to at most 96 characters before the token check.
                if (t.Length > 96) t = t.Substring(0, 96).TrimEnd();
                // A line that fails the clean-token check is dropped whole, never partly sent.
                if (t.Length > 0 && TelemetryGuard.IsCleanToken(t)) safe.Add(t);
            }
            return safe.ToArray();
        }

        public static object[] Props(bool consentOn, AccoreResolution resolution, IEnumerable<string> rawLogLines, IEnumerable<string> knownSensitive)
        {
            // Without consent there are no properties at all, not an empty array.
            if (!consentOn) return null;
            // Properties alternate name and value, e.g. "acad_source", code, "acad_year", year.
            List<object> props = new List<object> { "acad_source", Source(resolution), "acad_year", YearOf(resolution == null ? null : resolution.Path) };
            string[] tail = Tail(rawLogLines, knownSensitive);
            // log_tail is only added when there is something to say.
            if (tail.Length > 0) { props.Add("log_tail"); props.Add(tail); }
            return props.ToArray();
        }
    }
}
