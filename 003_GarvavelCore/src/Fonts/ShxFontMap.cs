/*
 * Parses the lines of an SHX-to-font map into three views: every entry for lookup, the entries
 * inside the managed block, and the lines outside that block, kept for a later rewrite. All keys
 * compare case-insensitively, in both the parsed and the empty map. Lookups read the combined
 * entries, so an SHX name resolves the same way whichever section maps it.
 */
using System;
using System.Collections.Generic;

namespace Garvavel.Core.Fonts
{
    public sealed class ShxFontMap
    {
        /// <summary>
        /// Every parsed entry, managed or not. A later line for the same key replaces an earlier
        /// one, whichever section it sits in.
        /// </summary>
        private readonly Dictionary<string, string> _all;
        /// <summary>
        /// Keys of entries that appeared inside the managed block. The key stays here even if a
        /// later line outside the block remaps it.
        /// </summary>
        private readonly HashSet<string> _managedKeys;

        private ShxFontMap(
            string path,
            IReadOnlyList<string> nonManagedLines,
            Dictionary<string, string> all,
            Dictionary<string, string> managedEntries,
            HashSet<string> managedKeys)
        {
            Path = path;
            NonManagedLines = nonManagedLines;
            _all = all;
            ManagedEntries = managedEntries;
            _managedKeys = managedKeys;
        }

        public string Path { get; }

        /// <summary>Lines outside the GARVAVEL managed block, preserved verbatim on write.</summary>
        public IReadOnlyList<string> NonManagedLines { get; }

        public IReadOnlyDictionary<string, string> ManagedEntries { get; }

        /// <summary>
        /// Returns null, not an empty string, when the SHX name has no entry.
        /// </summary>
        public string GetFont(string shx)
        {
            return _all.TryGetValue(shx, out string font) ? font : null;
        }

        public bool IsManaged(string shx)
        {
            return _managedKeys.Contains(shx);
        }

        public static ShxFontMap Empty(string path)
        {
            return new ShxFontMap(
                path,
                new List<string>(),
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
                new HashSet<string>(StringComparer.OrdinalIgnoreCase));
        }

        public static ShxFontMap Parse(string path, IReadOnlyList<string> lines)
        {
            List<string> nonManaged = new List<string>();
            Dictionary<string, string> all = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string> managed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> managedKeySet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            bool insideManaged = false;
            string pendingManagedKey = null;

            foreach (string raw in lines)
            {
                // Only trailing CR/LF is removed, so leading spaces survive into NonManagedLines.
                // A null line is treated as an empty line.
                string line = (raw ?? string.Empty).TrimEnd('\r', '\n');

                // Marker lines are matched by case-insensitive prefix and are never added to
                // NonManagedLines, so a rewrite does not duplicate them.
                if (line.StartsWith("# garvavel-managed-begin", StringComparison.OrdinalIgnoreCase))
                {
                    insideManaged = true;
                    pendingManagedKey = null;
                    continue;
                }

                if (line.StartsWith("# garvavel-managed-end", StringComparison.OrdinalIgnoreCase))
                {
                    insideManaged = false;
                    pendingManagedKey = null;
                    continue;
                }

                if (insideManaged)
                {
                    if (line.StartsWith("# garvavel-managed-key:", StringComparison.OrdinalIgnoreCase))
                    {
                        // The pending key is cleared by the next parsed entry, whether or not the
                        // two names match.
                        pendingManagedKey = line.Substring("# garvavel-managed-key:".Length).Trim();
                        continue;
                    }

                    // Blank lines and comment lines inside the block are dropped, not preserved.
                    if (line.Length == 0 || line.StartsWith("#"))
                    {
                        continue;
                    }

                    if (TryParseEntry(line, out string shxKey, out string fontName))
                    {
                        managed[shxKey] = fontName;
                        all[shxKey] = fontName;
                        managedKeySet.Add(shxKey);
                        if (pendingManagedKey != null &&
                            string.Equals(pendingManagedKey, shxKey, StringComparison.OrdinalIgnoreCase))
                        {
                            managedKeySet.Add(pendingManagedKey);
                        }

                        pendingManagedKey = null;
                    }

                    continue;
                }

                // Every line outside the block is kept, including blanks, comments and lines that
                // fail to parse.
                nonManaged.Add(line);
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }

                if (TryParseEntry(line, out string key, out string font))
                {
                    all[key] = font;
                }
            }

            return new ShxFontMap(path, nonManaged, all, managed, managedKeySet);
        }

        private static bool TryParseEntry(string line, out string shx, out string font)
        {
            shx = string.Empty;
            font = string.Empty;

            // The separator is the first tab, or else the first whitespace. For example,
            // "romans.shx Arial Narrow" splits at index 10, giving the font "Arial Narrow".
            int tab = line.IndexOf('\t');
            if (tab < 0)
            {
                for (int i = 0; i < line.Length; i++)
                {
                    if (char.IsWhiteSpace(line[i]))
                    {
                        tab = i;
                        break;
                    }
                }
            }

            // A separator at index 0 means an empty key. A separator as the last character leaves
            // no font text.
            if (tab <= 0 || tab >= line.Length - 1)
            {
                return false;
            }

            shx = line.Substring(0, tab).Trim();
            font = line.Substring(tab + 1).Trim();
            // Both parts must still be non-empty after trimming. For example, "a\t " passes the
            // index check, but its font trims to "" and the entry is rejected.
            return shx.Length > 0 && font.Length > 0;
        }
    }
}
