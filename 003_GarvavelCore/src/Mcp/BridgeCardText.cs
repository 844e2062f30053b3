using System;
using System.Collections.Generic;
using System.Globalization;
using Garvavel.Core.I18n;
using Garvavel.Core.Licensing;
using Garvavel.Core.Solrivel;

namespace Garvavel.Core.Mcp
{
    /// <summary>
    /// The wording and the trial rule of the bridge's approval card. Only fix_text is metered: its
    /// planned cost (<see cref="TrialCost.PlannedUses"/>) must fit the trial uses left when the
    /// licence snapshot says trial; any other state leaves the ruling to the licence gate the run
    /// itself passes through.
    /// </summary>
    public static class BridgeCardText
    {
        private static string T(string he, string en) => L.Lang == "en" ? en : he;

        public static string Title => T("Garvavel — בקשת עוזר", "Garvavel — assistant request");
        public static string ShortfallTitle => T("Garvavel — אין מספיק שימושי ניסיון", "Garvavel — not enough trial uses");
        public static string Approve => T("אשר והרץ", "Approve and run");
        public static string Cancel => L.T("common.cancel");
        public static string Close => L.T("common.close");

        public static string Head(string source) =>
            string.Format(CultureInfo.InvariantCulture, T("{0} מבקש לשנות קבצים בפרויקט.", "{0} asks to change files in this project."),
                string.IsNullOrEmpty(source) ? "?" : source);

        public static string Body(string tool, int dwgFiles, int otherFiles, SolrivelLicenseSnapshot snapshot,
            bool engineDeployed, string destination = null)
        {
            var inv = CultureInfo.InvariantCulture;
            if (tool == BridgeTools.ExportView)
                return string.Format(inv, T("ייצוא המבט הפעיל אל: {0}", "Export the active view to: {0}"), destination ?? "?");
            string what = string.Format(inv, T("תיקון טקסט עברי ב-{0} קבצים מקושרים (DWG: {1}, אחרים: {2}). גיבוי נשמר ליד כל קובץ.",
                "Fix Hebrew text in {0} linked files (DWG: {1}, other: {2}). A backup is kept next to each file."),
                dwgFiles + otherFiles, dwgFiles, otherFiles);
            int cost = TrialCost.PlannedUses(dwgFiles, otherFiles, engineDeployed);
            string state = snapshot == null ? SolrivelLicenseSnapshot.Unknown : snapshot.State;
            if (state == SolrivelLicenseSnapshot.Trial || state == SolrivelLicenseSnapshot.TrialExhausted)
                return what + "\n" + string.Format(inv, T("עלות: {0} שימושי ניסיון (נותרו {1}).", "Cost: {0} trial uses ({1} left)."),
                    cost, Math.Max(0, snapshot.TrialRemaining));
            return what;
        }

        /// <summary>False only when a metered request costs more trial uses than are left.</summary>
        public static bool MayApprove(string tool, int dwgFiles, int otherFiles, SolrivelLicenseSnapshot snapshot, bool engineDeployed)
        {
            if (tool != BridgeTools.FixText || snapshot == null) return true;
            if (snapshot.State != SolrivelLicenseSnapshot.Trial && snapshot.State != SolrivelLicenseSnapshot.TrialExhausted) return true;
            return TrialCost.PlannedUses(dwgFiles, otherFiles, engineDeployed) <= Math.Max(0, snapshot.TrialRemaining);
        }

        /// <summary>The refusal response for a planned run the trial cannot cover; null when it fits.</summary>
        public static string ShortfallRefusal(BridgeRequest request, BridgeTrialPlan plan)
        {
            if (plan == null || MayApprove(request.Tool, plan.DwgFiles, plan.OtherFiles, plan.Snapshot, plan.EngineDeployed)) return null;
            return BridgeQueue.Error(request.Id, "license", "trial_shortfall");
        }

        /// <summary>The refusal response before any card: a metered request once the trial is spent.</summary>
        public static string RefusalBeforeCard(BridgeRequest request, SolrivelLicenseReader reader)
        {
            if (request.Tool != BridgeTools.FixText) return null;
            SolrivelLicenseSnapshot snap = reader.Read("dwg_editor");
            return snap != null && snap.State == SolrivelLicenseSnapshot.TrialExhausted
                ? BridgeQueue.Error(request.Id, "license", "trial_exhausted")
                : null;
        }

        /// <summary>Adds the paths' DWG files to <paramref name="dwg"/> and the rest to <paramref name="other"/>.</summary>
        public static void CountByKind(List<string> paths, ref int dwg, ref int other)
        {
            if (paths == null) return;
            foreach (string p in paths)
            {
                if ((p ?? "").Trim().EndsWith(".dwg", StringComparison.OrdinalIgnoreCase)) dwg++;
                else other++;
            }
        }
    }
}
