using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace Garvavel.Core.Diagnostics
{
    /// <summary>
    /// Reads an accoreconsole output tail and names the signals it shows, as log-safe codes:
    /// acad_alert (the console stopped on a licence / sign-in / activation prompt), fatal_error,
    /// file_not_found. Never the console text itself.
    /// </summary>
    public static class ConsoleTailClassifier
    {
        private static readonly KeyValuePair<string, Regex>[] Signals =
        {
            // Phrases of the prompt itself, not bare words: the console echoes the user's paths.
            Signal("acad_alert", @"licen[cs]e\s+(is\s+)?(not\s+(available|valid|found)|error|expired)|no\s+valid\s+licen[cs]e|not\s+activated|activation\s+(is\s+)?required|sign\s+in\s+(to|with)\s+(your\s+)?Autodesk|trial\s+(period\s+)?(has\s+)?expired"),
            Signal("fatal_error", @"FATAL\s+ERROR|Unhandled\s+(e)?xception|has\s+stopped\s+working"),
            Signal("file_not_found", @"cannot\s+find|not\s+found|invalid\s+file\s+name|can'?t\s+open"),
        };

        private static KeyValuePair<string, Regex> Signal(string code, string pattern) =>
            new KeyValuePair<string, Regex>(code, new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant));

        /// <summary>The signal codes found, in a fixed order; empty for null or clean text.</summary>
        public static string[] Classify(string consoleText)
        {
            var found = new List<string>();
            string text = Normalize(consoleText);
            if (text.Length == 0) return found.ToArray();
            foreach (var s in Signals)
                if (s.Value.IsMatch(text)) found.Add(s.Key);
            return found.ToArray();
        }

        /// <summary>
        /// accoreconsole writes UTF-16 that arrives with a NUL after each character; drops NULs and
        /// other control characters (tab and line breaks kept). Null gives "".
        /// </summary>
        public static string Normalize(string line)
        {
            if (string.IsNullOrEmpty(line)) return "";
            var sb = new StringBuilder(line.Length);
            foreach (char c in line)
                if (c >= ' ' || c == '\t' || c == '\n' || c == '\r') sb.Append(c);
            return sb.ToString();
        }
    }
}
