/*
 * Gives each linked-file row one status, checking in this order: missing, unreadable, already
 * fixed, then the content verdict. The isFixed and content callbacks run only for rows that exist
 * and are readable. BadgeCount counts the rows that end up as "broken_hebrew".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VitSchedules.Core.Ai.Frozen;

namespace Garvavel.Revit2024.Solrivel
{
    /// <summary>Turns a linked-file row into the pane's status for it.</summary>
    internal static class SolrivelLinkClassifier
    {
        public static LinkInfo Classify(SolrivelLinkRow row, Func<string, bool> isFixed, Func<string, string> content)
        {
            string status;
            if (!row.Exists)
            {
                status = "missing";
            }
            else if (!row.Readable)
            {
                status = "unreadable";
            }
            else
            {
                bool fixedAlready;
                // An isFixed check that throws counts as fixed, so the content callback is skipped
                // for that row.
                try { fixedAlready = isFixed(row.Path); }
                catch (Exception) { fixedAlready = true; }

                if (fixedAlready)
                {
                    status = "fixed";
                }
                else
                {
                    string verdict;
                    try { verdict = content(row.Path); }
                    catch (Exception) { verdict = "unchecked"; }
                    // Only the two known verdicts pass through. Null, any other string, or a
                    // callback that throws all yield "unchecked".
                    status = verdict == "broken_hebrew" || verdict == "clean" ? verdict : "unchecked";
                }
            }
            return new LinkInfo { Path = row.Path, FileName = NameOf(row.Path), Status = status };
        }

        public static int BadgeCount(IEnumerable<LinkInfo> links) =>
            links.Count(l => l.Status == "broken_hebrew");

        internal static string NameOf(string path)
        {
            if (string.IsNullOrEmpty(path)) return "";
            // Invalid path characters can make GetFileName throw, and the name then falls back to
            // "".
            try { return System.IO.Path.GetFileName(path) ?? ""; }
            catch (ArgumentException) { return ""; }
        }
    }
}
