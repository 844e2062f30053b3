using System;
using System.IO;
using System.Linq;
using VitSchedules.Core.Ai.Frozen;

namespace Garvavel.Revit2024.Solrivel
{
    /// <summary>
    /// Turns one raw link row (existence, readability, fix state, content
    /// verdict) into the frozen <see cref="LinkInfo"/> status.
    /// Priority order: a missing or unreadable file first, then a fix already
    /// applied, then a definite content verdict; anything else is unchecked.
    /// </summary>
    internal static class SolrivelLinkClassifier
    {
        public static LinkInfo Classify(SolrivelLinkRow row, Func<string, bool> isFixed, Func<string, string> content)
        {
            string status;
            if (!row.Exists) status = "missing";
            else if (!row.Readable) status = "unreadable";
            else
            {
                bool fixed_;
                // A throwing fix check counts as fixed, so an uncertain file is never offered as
                // broken.
                try { fixed_ = isFixed(row.Path); } catch (Exception) { fixed_ = true; }
                if (fixed_) status = "fixed";
                else
                {
                    string verdict;
                    // A throwing content check reads as unchecked, which the selection rule still
                    // ticks by default.
                    try { verdict = content(row.Path); } catch (Exception) { verdict = "unchecked"; }
                    // Only the two definite verdicts pass through; any other string collapses to
                    // unchecked.
                    status = verdict == "broken_hebrew" || verdict == "clean"
                        ? verdict
                        : "unchecked";
                }
            }

            return new LinkInfo { Path = row.Path, FileName = NameOf(row.Path), Status = status };
        }

        /// <summary>The tab button's nudge count.</summary>
        public static int BadgeCount(System.Collections.Generic.IEnumerable<LinkInfo> links) =>
            links.Count(l => l.Status == "broken_hebrew");

        /// <summary>
        /// The file name of a path. Invalid path characters throw inside
        /// Path.GetFileName — this never does.
        /// </summary>
        internal static string NameOf(string path)
        {
            if (string.IsNullOrEmpty(path)) return "";
            try
            {
                // A path ending in a separator yields an empty name.
                return Path.GetFileName(path) ?? "";
            }
            catch (ArgumentException)
            {
                return "";
            }
        }
    }
}
