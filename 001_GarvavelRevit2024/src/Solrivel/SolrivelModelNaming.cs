using System;
using System.Text;

namespace Garvavel.Revit2024.Solrivel
{
    /// <summary>
    /// Model-name presentation helpers: local-copy suffix stripping and the
    /// header display form.
    /// </summary>
    internal static class SolrivelModelNaming
    {
        public static readonly char NonBreakingHyphen = '‑';
        public static readonly char NonBreakingSpace = '\u00A0';

        /// <summary>
        /// Strip a local copy's '_&lt;User&gt;' suffix from a title. When the
        /// title starts with the central's name followed by '_', the central's
        /// name is returned. Otherwise the last underscore segment whose letters
        /// and digits match the user name (case-insensitive) is cut off, together
        /// with everything after it. Without a match the trimmed title is
        /// returned unchanged.
        /// </summary>
        public static string StripLocalCopySuffix(string title, string userName, string centralName) {
            var t = (title ?? "").Trim();
            if (t.Length == 0) return t;
            var central = (centralName ?? "").Trim();
            // The length test demands at least one character after the underscore, so "Tower_" is
            // not cut back to "Tower".
            if (central.Length > 0 && t.Length > central.Length + 1
                && t.StartsWith(central + "_", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(t, central, StringComparison.OrdinalIgnoreCase))
                return central;
            var u = Alnum(userName);
            if (u.Length > 0) {
                int i = t.LastIndexOf('_');
                // The loop stops at index 0, so a leading underscore segment is never treated as
                // the user suffix.
                while (i > 0) {
                    var seg = t.Substring(i + 1);
                    // Matching ignores punctuation and case: with user "J.Doe", "Tower_jdoe_2"
                    // strips to "Tower".
                    if (Alnum(seg).Length > 0 && string.Equals(Alnum(seg), u, StringComparison.Ordinal))
                        return t.Substring(0, i).TrimEnd();
                    i = t.LastIndexOf('_', i - 1);
                }
            }
            return t;
        }

        /// <summary>
        /// Header display form of a model name: '-' -> non-breaking hyphen and
        /// ' ' -> non-breaking space, but NOT '_'.
        /// </summary>
        public static string ForHeader(string name)
        {
            var sb = new StringBuilder();
            var raw = (name ?? "").Trim();
            for (int i = 0; i < raw.Length; i++) {
                char c = raw[i];
                sb.Append(c == '-' ? NonBreakingHyphen : c == ' ' ? NonBreakingSpace : c);
            }
            return sb.ToString();
        }

        private static string Alnum(string s) {
            var sb = new StringBuilder();
            var raw = s ?? "";
            for (int i = 0; i < raw.Length; i++) {
                char c = raw[i];
                if (char.IsLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
            }
            return sb.ToString();
        }
    }
}
