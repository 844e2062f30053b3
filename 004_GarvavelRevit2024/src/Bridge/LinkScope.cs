using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using Garvavel.Core.I18n;

namespace Garvavel.Revit2024.Bridge
{
    /// <summary>
    /// Outcome of resolving a linking request against the loaded link set.
    /// </summary>
    internal sealed class LinkScopeResult
    {
        /// <summary>
        /// Every requested entry resolved AND at least one path came back — an empty
        /// result is a refusal, not a pass.
        /// </summary>
        public bool Ok => Refused.Count == 0 && Approved.Count > 0;

        /// <summary>File names of the approved paths, for the card and the tool output.</summary>
        public List<string> Names =>
            Approved.Select(LinkScope.NameOf).ToList();

        public List<string> Approved { get; } = new List<string>();
        public List<string> Refused { get; } = new List<string>();
    }

    /// <summary>
    /// Resolves requested link names against the loaded link paths.
    /// </summary>
    internal static class LinkScope
    {
        /// <summary>A selected element that is not a link instance.</summary>
        public const string CodeNotALink = "not_a_link";

        // The card shows at most this many names.
        public const int MaxNamesOnCard = 12;

        /// <summary>
        /// Match requested names against loaded link paths.
        /// <para>A bare name (no path separator) matches by FILENAME — the
        /// checker's <c>href_missing</c> report strips the directory, so refusing
        /// a basename would make the card's own wording unusable. A basename
        /// that matches two links is refused too: guessing which one is exactly
        /// the failure this gate exists to stop.</para>
        /// </summary>
        public static LinkScopeResult Resolve(IEnumerable<string> requested, IEnumerable<string> linkPaths)
        {
            var result = new LinkScopeResult();
            var loaded = (linkPaths ?? Enumerable.Empty<string>())
                .Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p).ToList();

            var byPath = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var byName = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var l in loaded)
            {
                var n = Normalise(l);
                // When two paths normalise the same, the first one loaded is kept.
                if (n != null && !byPath.ContainsKey(n)) byPath[n] = l;
                var nm = NameOf(l);
                if (nm.Length == 0) continue;
                List<string> names;
                if (!byName.TryGetValue(nm, out names)) byName[nm] = names = new List<string>();
                // The same path loaded twice counts once, so it does not look like an ambiguous
                // name.
                if (!names.Contains(l, StringComparer.OrdinalIgnoreCase)) names.Add(l);
            }

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var raw in requested ?? Enumerable.Empty<string>())
            {
                var name = (raw ?? "").Trim();
                string match = null;
                if (name.Length > 0)
                {
                    if (name.IndexOfAny(new[] { '\\', '/', ':' }) < 0)
                    {
                        // Matched by filename, because the checker's href_missing
                        // report strips the directory.
                        List<string> cands;
                        // A name shared by two links has two candidates and is refused.
                        if (byName.TryGetValue(name, out cands) && cands.Count == 1) match = cands[0];
                    }
                    else if (IsRooted(name))
                    {
                        var n = Normalise(name);
                        string full;
                        if (n != null && byPath.TryGetValue(n, out full)) match = full;
                    }
                }
                // Empty and unmatched entries are refused by their trimmed text, so one bad entry
                // makes Ok false.
                if (match == null) result.Refused.Add(name);
                else if (seen.Add(match)) result.Approved.Add(match);
            }
            return result;
        }

        /// <summary>The approval card's file line. Names, never paths.</summary>
        public static string CardLine(IReadOnlyList<string> names)
        {
            if (names == null || names.Count == 0) return "";
            var shown = string.Join(", ", names.Take(MaxNamesOnCard))
                + (names.Count > MaxNamesOnCard ? ", …" : "");
            return string.Format(CultureInfo.InvariantCulture, L.T("solrivel.host.bridge.card_files"), shown);
        }

        internal static string NameOf(string path)
        {
            if (string.IsNullOrEmpty(path)) return "";
            // Trailing separators are trimmed first, so a directory-style path still yields its
            // last segment, not "".
            try { return System.IO.Path.GetFileName(path.TrimEnd('\\', '/')) ?? ""; }
            catch (Exception) { return ""; }
        }

        private static bool IsRooted(string p)
        {
            // Only UNC paths and drive-letter paths count as rooted. "\foo" and "C:foo" are rooted
            // for .NET but are rejected here.
            try { return System.IO.Path.IsPathRooted(p) && (p.StartsWith(@"\\", StringComparison.Ordinal) ||
                (p.Length >= 3 && p[1] == ':' && (p[2] == '\\' || p[2] == '/'))); }
            catch (Exception) { return false; }
        }

        private static string Normalise(string p)
        {
            // Trailing separators are trimmed so "X:\a\" and "X:\a" share one key. A path that
            // cannot be normalised gives null.
            try { return System.IO.Path.GetFullPath(p.Trim()).TrimEnd('\\', '/'); }
            catch (Exception) { return null; }
        }
    }
}
