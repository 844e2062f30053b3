using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Garvavel.Core.Diagnostics
{
    /// <summary>
    /// Takes local identifying text out of log lines before they leave the machine: the caller's
    /// known sensitive values (user name, machine name, drawing paths), then any remaining
    /// Windows path and e-mail address.
    /// </summary>
    public static class LogScrubber
    {
        private static readonly Regex WinPath = new Regex(@"(?:[A-Za-z]:|\\\\[^\\\s]+)\\[^\s""'|,;]*", RegexOptions.CultureInvariant);
        private static readonly Regex Email = new Regex(@"[^\s@""']+@[^\s@""']+", RegexOptions.CultureInvariant);

        public static string Scrub(string text, IEnumerable<string> knownSensitive)
        {
            if (string.IsNullOrEmpty(text)) return text ?? "";
            if (knownSensitive != null)
            {
                // Longest first, so a path is removed whole before a name inside it.
                foreach (string s in knownSensitive.Where(v => !string.IsNullOrWhiteSpace(v)).OrderByDescending(v => v.Length))
                    text = Regex.Replace(text, Regex.Escape(s), "<redacted>", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            }
            text = WinPath.Replace(text, "<path>");
            return Email.Replace(text, "<email>");
        }
    }
}
