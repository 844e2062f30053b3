/*
 * Picks the paths a default Fix should cover: links whose status is "broken_hebrew" or
 * "unchecked". The row overload classifies rows through SolrivelLinkClassifier using cached
 * verdicts instead of a fresh content check. A link with no cached verdict is therefore included
 * as "unchecked".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VitSchedules.Core.Ai.Frozen;

namespace Garvavel.Revit2024.Solrivel
{
    /// <summary>Which linked files a default Fix includes.</summary>
    internal static class SolrivelLinkSelection
    {
        public static bool InDefaultFix(string status) =>
            string.Equals(status, "broken_hebrew", StringComparison.Ordinal)
            || string.Equals(status, "unchecked", StringComparison.Ordinal);

        /// <summary>
        /// Null input gives an empty list. Null entries and empty paths are skipped, and paths that
        /// differ only in case collapse to the first one seen.
        /// </summary>
        public static List<string> DefaultFixPaths(IEnumerable<LinkInfo> links) =>
            (links ?? Enumerable.Empty<LinkInfo>())
                .Where(l => l != null && !string.IsNullOrEmpty(l.Path) && InDefaultFix(l.Status))
                .Select(l => l.Path)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

        public static List<string> DefaultFixPaths(IEnumerable<SolrivelLinkRow> rows, Func<string, bool> isFixed,
                                                   Func<string, string> cachedVerdict)
        {
            Func<string, string> content = p =>
            {
                string verdict = null;
                // A missing cache delegate and one that throws both leave the verdict null, which
                // maps to "unchecked".
                try { verdict = cachedVerdict?.Invoke(p); }
                catch (Exception) { verdict = null; }
                return verdict ?? "unchecked";
            };
            return DefaultFixPaths((rows ?? Enumerable.Empty<SolrivelLinkRow>())
                .Select(r => SolrivelLinkClassifier.Classify(r, isFixed, content)));
        }
    }
}
