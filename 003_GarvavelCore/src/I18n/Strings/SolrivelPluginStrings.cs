using System.Collections.Generic;

namespace Garvavel.Core.I18n.Strings
{
    /// <summary>
    /// The catalog L.T falls back to for keys its Table lacks: the SOLRIVEL host's strings, Hebrew
    /// and English side by side. Placeholders match the callers' string.Format arguments.
    /// </summary>
    public static class SolrivelPluginStrings
    {
        private static readonly Dictionary<string, string[]> Catalog = new Dictionary<string, string[]>
        {
            ["solrivel.host.badge_tip"] = new[] { "{0} הודעות שלא נקראו", "{0} unread messages" },
            ["solrivel.host.bridge.card_files"] = new[] { "קבצים: {0}", "Files: {0}" },
            ["solrivel.host.connect_link"] = new[] { "חיבור", "Connect" },
            ["solrivel.host.desktop_missing"] = new[] { "אפליקציית SOLRIVEL לא נמצאה במחשב.", "The SOLRIVEL app was not found on this computer." },
            ["solrivel.host.desktop_start_failed"] = new[] { "לא ניתן להפעיל את אפליקציית SOLRIVEL.", "The SOLRIVEL app could not be started." },
            ["solrivel.host.fix_blocked"] = new[] { "התיקון לא רץ: אין רישיון פעיל או שהניסיון החינמי נגמר.", "The fix did not run: there is no active license, or the free trial is spent." },
            ["solrivel.host.no_document"] = new[] { "אין מסמך Revit פעיל.", "No active Revit document." },
            ["solrivel.host.no_links"] = new[] { "אין קישורי DWG לתיקון.", "There are no DWG links to fix." },
            ["solrivel.host.pane_title"] = new[] { "SOLRIVEL", "SOLRIVEL" },
            ["solrivel.host.price_above_card"] = new[] { "התיקון לא רץ: העלות גבוהה ממה שהוצג בכרטיס. נסה שוב.", "The fix did not run: it would cost more than the card showed. Try again." },
            ["solrivel.host.retry"] = new[] { "נסה שוב", "Retry" },
            ["solrivel.host.revit_busy"] = new[] { "Revit עסוק כרגע. נסה שוב בעוד רגע.", "Revit is busy right now. Try again in a moment." },
            ["solrivel.host.status.links_many"] = new[] { "Revit {0} · {1} · {2} קישורי DWG", "Revit {0} · {1} · {2} DWG links" },
            ["solrivel.host.status.links_none"] = new[] { "Revit {0} · {1} · אין קישורי DWG", "Revit {0} · {1} · no DWG links" },
            ["solrivel.host.status.links_one"] = new[] { "Revit {0} · {1} · קישור DWG אחד", "Revit {0} · {1} · one DWG link" },
            ["solrivel.host.status.untitled"] = new[] { "פרויקט ללא שם", "Untitled project" },
            ["solrivel.host.unchecked_unpriced"] = new[] { "{0} קבצים עוד לא נבדקו ({1}), לכן אי אפשר לתמחר אותם. הרץ קודם \"{2}\" או בחר קבצים.", "{0} files have not been checked yet ({1}), so they cannot be priced. Run \"{2}\" first or pick files." },
            ["solrivel.host.unchecked_unpriced_one"] = new[] { "הקובץ {0} עוד לא נבדק, לכן אי אפשר לתמחר אותו. הרץ קודם \"{1}\" או בחר קבצים.", "{0} has not been checked yet, so it cannot be priced. Run \"{1}\" first or pick files." },
            ["solrivel.issue.unavailable"] = new[] { "דיווח תקלה אינו זמין כרגע.", "Issue reporting is not available right now." },
            ["solrivel.toolopen.unavailable"] = new[] { "לא ניתן לפתוח את הכלי כרגע.", "The tool cannot be opened right now." },
        };

        /// <summary>The text for <paramref name="key"/> in the asked language, or null when the key is unknown.</summary>
        public static string Find(string key, bool english)
        {
            return key != null && Catalog.TryGetValue(key, out string[] pair) ? pair[english ? 1 : 0] : null;
        }
    }
}
