/*
 * Builds a localized one-line status from a version, project title and DWG link count, choosing
 * the none, one or many template. Zero or negative counts use none, and a blank title uses the
 * untitled text. For example, 3 links fill {0} with the version, {1} with the title and {2} with
 * "3".
 */
using System.Globalization;
using Garvavel.Core.I18n;

namespace Garvavel.Revit2024.Solrivel;

internal static class SolrivelStatusSentence
{
    public static string Of(string version, string projectTitle, int dwgLinks)
    {
        CultureInfo ci = CultureInfo.InvariantCulture;
        string title = string.IsNullOrWhiteSpace(projectTitle)
            ? L.T("solrivel.host.status.untitled")
            : projectTitle.Trim();
        string v = (version ?? "").Trim();
        if (dwgLinks <= 0)
        {
            return string.Format(ci, L.T("solrivel.host.status.links_none"), v, title);
        }
        if (dwgLinks == 1)
        {
            return string.Format(ci, L.T("solrivel.host.status.links_one"), v, title);
        }
        return string.Format(ci, L.T("solrivel.host.status.links_many"), v, title,
            dwgLinks.ToString(ci));
    }
}
