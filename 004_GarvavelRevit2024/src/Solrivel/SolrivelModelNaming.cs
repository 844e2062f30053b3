/*
 * Cleans model titles for display. It strips a local-copy suffix by matching either the central
 * name or the user name. For headers, it swaps hyphens and spaces for non-breaking ones so the
 * name does not wrap.
 */
using System;
using System.Text;

namespace Garvavel.Revit2024.Solrivel
{
    /// <summary>Display names for models: drops local-copy suffixes and keeps header names unbroken.</summary>
    internal static class SolrivelModelNaming
    {
        public static readonly char NonBreakingHyphen = '\u2011';
        public static readonly char NonBreakingSpace = '\u00A0';

        public static string StripLocalCopySuffix(string title, string userName, string centralName)
        {
            string name = (title ?? "").Trim();
            if (name.Length == 0) return name;

            string central = (centralName ?? "").Trim();
            // Example: title "Tower_copy" with central name "Tower" returns "Tower". The title
            // must be longer than the central name plus the underscore.
            if (central.Length > 0 && name.Length > central.Length + 1
                && name.StartsWith(central + "_", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(name, central, StringComparison.OrdinalIgnoreCase))
                return central;

            string user = Alnum(userName);
            if (user.Length > 0)
            {
                int underscore = name.LastIndexOf('_');
                // Scans underscores from right to left, comparing the whole tail each time; an
                // underscore at index 0 is never tried. Example: "A_bob_x" with user "bob x" fails
                // on the tail "x", then matches "bob_x" as "bobx" and returns "A".
                while (underscore > 0)
                {
                    string tail = Alnum(name.Substring(underscore + 1));
                    if (tail.Length > 0 && string.Equals(tail, user, StringComparison.Ordinal))
                        return name.Substring(0, underscore).TrimEnd();
                    underscore = name.LastIndexOf('_', underscore - 1);
                }
            }
            return name;
        }

        public static string ForHeader(string name)
        {
            var header = new StringBuilder();
            foreach (char ch in (name ?? "").Trim())
                header.Append(ch == '-' ? NonBreakingHyphen : ch == ' ' ? NonBreakingSpace : ch);
            return header.ToString();
        }

        private static string Alnum(string s)
        {
            var letters = new StringBuilder();
            // Keeps only letters and digits, lowercased, so punctuation and case differences do
            // not block a match.
            foreach (char ch in s ?? "")
                if (char.IsLetterOrDigit(ch)) letters.Append(char.ToLowerInvariant(ch));
            return letters.ToString();
        }
    }
}
