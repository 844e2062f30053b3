using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Garvavel.Core.Dwg
{
    /// <summary>
    /// Choose a console host from an arbitrary candidate set.
    ///
    ///   * <b>TrueView is excluded.</b> It is a viewer, not a console host.
    ///   * <b>Otherwise prefer the HIGHEST release.</b> Not "first match": the candidate set is
    ///     unordered, so "first" would make the chosen console vary between sessions.
    /// </summary>
    public static class AccoreChoice
    {
        /// <summary>
        /// Returns null when no candidate qualifies, including an empty sequence. A null sequence
        /// throws.
        /// </summary>
        public static string Pick(IEnumerable<string> candidates)
        {
            string  best     = null;
            int     bestYear = -1;

            foreach (var path in candidates)
            {
                if (string.IsNullOrWhiteSpace(path)) continue;
                if (path.IndexOf("TrueView", StringComparison.OrdinalIgnoreCase) >= 0) continue;

                // AccoreConsole.exe ships under an "AutoCAD 20xx" folder; the year in the path
                // IS the release. 0 means "looks like a console with no year" — still eligible
                // as a last resort, but never outranks a version-bearing path.
                var m    = Regex.Match(path, @"(?<!\d)(20\d{2})(?!\d)");
                // Only four-digit years from 2000 to 2099 qualify, and the first such match in the
                // path wins.
                int year = m.Success ? int.Parse(m.Groups[1].Value) : 0;

                // The comparison is strict, so among paths with equal years the first seen is
                // kept.
                if (best == null || year > bestYear)
                {
                    best = path;
                    bestYear = year;
                }
            }

            return best;
        }
    }
}
