using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Garvavel.Core.I18n;

namespace Garvavel.Revit2024.Bridge
{
    /// <summary>The verdict on what a request asked to read, against what is actually loaded.</summary>
    internal sealed class LinkScopeResult
    {
        /// <summary>True when nothing was refused and at least one loaded link was approved.</summary>
        public bool Ok { get { return Refused.Count == 0 && Approved.Count > 0; } }

        /// <summary>The loaded link paths the request will be allowed to read, in request order.</summary>
        public List<string> Approved { get; } = new List<string>();

        /// <summary>
        /// The names the request asked for that matched nothing loaded — or more than one.
        /// </summary>
        public List<string> Refused { get; } = new List<string>();

        /// <summary>The approved links as the names the approval card speaks in.</summary>
        public List<string> Names
        {
            get { return Approved.Select(LinkScope.NameOf).ToList(); }
        }
    }

    /// <summary>
    /// Decides which loaded links an approved link-search request may read.
    ///
    /// Names are resolved against the links that are actually loaded, so a request cannot name
    /// an arbitrary file on disk or on the network.
    /// </summary>
    internal static class LinkScope
    {
        /// <summary>Status for a request that asked for links but none is actually loaded.</summary>
        public const string CodeNotALink = "not_a_link";

        /// <summary>How many names a card is allowed to speak before it ends with an ellipsis.</summary>
        public const int MaxNamesOnCard = 12;

        /// <summary>
        /// Resolve what each requested name means against the loaded links.
        /// </summary>
        /// <param name="requested">The names the request carried, verbatim.</param>
        /// <param name="linkPaths">The loaded links' paths. Blank paths are ignored.</param>
        public static LinkScopeResult Resolve(IEnumerable<string> requested, IEnumerable<string> linkPaths)
        {
            var result = new LinkScopeResult();

            var loaded = (linkPaths ?? Enumerable.Empty<string>())
                         .Where(p => !string.IsNullOrWhiteSpace(p))
                         .Select(p => p)
                         .ToList();

            // Normalised full paths for a rooted request, keyed back to the path the projection uses.
            var byFullPath = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Leaf names, kept as LISTS — two different files can share one and neither matches by it.
            var byLeafName = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (string p in loaded)
            {
                string full = Normalise(p);
                // The first loaded path wins when two spellings normalise to the same full path.
                if (full != null && !byFullPath.ContainsKey(full)) byFullPath[full] = p;

                string leaf = NameOf(p);
                if (leaf.Length == 0) continue;
                if (!byLeafName.TryGetValue(leaf, out List<string> paths))
                    byLeafName[leaf] = paths = new List<string>();
                // The same path listed twice counts once, so duplicates alone never make a leaf
                // name ambiguous.
                if (!paths.Contains(p, StringComparer.OrdinalIgnoreCase)) paths.Add(p);
            }

            var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (string ask in requested ?? Enumerable.Empty<string>())
            {
                string name = (ask ?? "").Trim();
                string matched = null;

                if (name.Length > 0)
                {
                    // A colon counts as a path marker, so "C:file" is handled as a path and then
                    // refused as not rooted.
                    bool isLeaf = name.IndexOfAny(new[] { '\\', '/', ':' }) < 0;
                    if (isLeaf)
                    {
                        // A leaf name matches only when it is unambiguous: two loaded files with
                        // the same name cannot be told apart, so the name is refused.
                        if (byLeafName.TryGetValue(name, out List<string> hits) && hits.Count == 1)
                            matched = hits[0];
                    }
                    else
                    {
                        // A path matches only when it is rooted at a drive or a UNC share, by its
                        // normalised full path. Anything else matches nothing.
                        string full = IsRooted(name) ? Normalise(name) : null;
                        if (full != null && byFullPath.TryGetValue(full, out string p))
                            matched = p;
                    }
                }

                // A blank request is also refused and recorded as "", so it makes Ok false.
                if (matched == null) { result.Refused.Add(name); continue; }
                // Asking for the same link twice approves it once and refuses nothing.
                if (taken.Add(matched)) result.Approved.Add(matched);
            }

            return result;
        }

        /// <summary>
        /// The one sentence the card adds for a link request, or "" when there is nothing to add.
        /// </summary>
        public static string CardLine(IReadOnlyList<string> names)
        {
            if (names == null || names.Count == 0) return "";

            string shown = string.Join(", ", names.Take(MaxNamesOnCard))
                           + (names.Count > MaxNamesOnCard ? ", …" : "");
            return string.Format(CultureInfo.InvariantCulture,
                                 L.T("solrivel.host.bridge.card_files"), shown);
        }

        /// <summary>The leaf name the approval card shows, the way Windows shows it.</summary>
        internal static string NameOf(string path)
        {
            if (string.IsNullOrEmpty(path)) return "";
            // A trailing separator is stripped first, or "C:\dir\" would give "".
            try { return Path.GetFileName(path.TrimEnd('\\', '/')) ?? ""; }
            catch (Exception) { return ""; }
        }

        /// <summary>
        /// True for a path rooted at a drive ("X:\" or "X:/") or a UNC share ("\\").
        /// </summary>
        private static bool IsRooted(string p)
        {
            try
            {
                return Path.IsPathRooted(p)
                    // A drive or a UNC share, not a lone leading backslash.
                    && (p.StartsWith(@"\\", StringComparison.Ordinal)
                        || (p.Length >= 3 && p[1] == ':' && (p[2] == '\\' || p[2] == '/')));
            }
            catch (Exception) { return false; }   // characters the path API rejects
        }

        /// <summary>The full path with no trailing separator, or null when it cannot be resolved.</summary>
        private static string Normalise(string p)
        {
            try { return Path.GetFullPath(p.Trim()).TrimEnd('\\', '/'); }
            catch (Exception) { return null; }
        }
    }
}
