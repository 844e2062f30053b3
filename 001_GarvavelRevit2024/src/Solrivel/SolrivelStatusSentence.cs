using System;
using System.Globalization;
using Garvavel.Core.I18n;

namespace Garvavel.Revit2024.Solrivel
{
    /// <summary>
    /// The one Revit-specific line a card is allowed to say beside the product
    /// name. Version and project only - never a path, view, sheet or family.
    /// </summary>
    internal static class SolrivelStatusSentence
    {
        /// <summary>
        /// The card's one line: the Revit version and project, then the DWG
        /// link count.
        /// </summary>
        public static string Of(string version, string projectTitle, int dwgLinks)
        {
            var inv = CultureInfo.InvariantCulture;
            // A blank title falls back to the localized untitled text, and a given title is
            // trimmed.
            string title = string.IsNullOrWhiteSpace(projectTitle)
                ? L.T("solrivel.host.status.untitled")
                : projectTitle.Trim();
            string v = (version ?? "").Trim();
            // A negative count reads the same as zero.
            if (dwgLinks <= 0)
            {
                return string.Format(inv, L.T("solrivel.host.status.links_none"), v, title);
            }
            if (dwgLinks == 1)
            {
                return string.Format(inv, L.T("solrivel.host.status.links_one"), v, title);
            }
            // The count is formatted with invariant digits, whatever the user's culture.
            return string.Format(inv, L.T("solrivel.host.status.links_many"), v, title,
                dwgLinks.ToString(inv));
        }
    }
}
