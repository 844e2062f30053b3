using System;
using System.Collections.Generic;
using System.Linq;
using VitSchedules.Core.Ai.Frozen;

namespace Garvavel.Revit2024.Solrivel
{
    /// <summary>
    /// Which links arrive ticked in the fix dialog.
    /// </summary>
    internal static class SolrivelLinkSelection
    {
        /// <summary>The one rule: broken Hebrew and not-yet-checked ticked, the rest not.</summary>
        public static bool InDefaultFix(string status) =>
            string.Equals(status, "broken_hebrew", System.StringComparison.Ordinal)
            || string.Equals(status, "unchecked", System.StringComparison.Ordinal);

        /// <summary>Unique identities of the default-ticked rows, in file order.</summary>
        public static List<string> DefaultFixPaths(IEnumerable<LinkInfo> links)
        {
            // Null rows, empty paths and case-only duplicates are dropped; the first occurrence
            // keeps its position.
            return (links ?? Enumerable.Empty<LinkInfo>())
                .Where(l => l != null && !string.IsNullOrEmpty(l.Path) && InDefaultFix(l.Status))
                .Select(l => l.Path)
                .Distinct(System.StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Classifies raw rows against a cached content verdict (a missing or
        /// throwing verdict reads as unchecked) and returns the default-ticked paths.
        /// </summary>
        public static List<string> DefaultFixPaths(IEnumerable<SolrivelLinkRow> rows, Func<string, bool> isFixed, Func<string, string> cachedVerdict)
        {
            // A null verdict delegate or a cache miss both read as unchecked, so uncached files
            // are ticked by default.
            Func<string, string> content = p =>
            {
                string verdict = null;
                try { verdict = cachedVerdict?.Invoke(p); }
                catch (Exception) { verdict = null; }
                return verdict ?? "unchecked";
            };
            return DefaultFixPaths((rows ?? Enumerable.Empty<SolrivelLinkRow>())
                .Select(r => SolrivelLinkClassifier.Classify(r, isFixed, content)));
        }
    }
}
