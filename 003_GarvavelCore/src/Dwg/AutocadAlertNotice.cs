/*
 * Holds the texts, labels, link and codes for the notice shown when AutoCAD is installed but has
 * not yet completed its first run. Evaluate returns an instance only when a DWG is selected, a
 * console path is known and the injected probe reports the alert; otherwise it returns null.
 */
using System;

namespace Garvavel.Core.Dwg
{
    public sealed class AutocadAlertNotice
    {
        public const string Message = "AutoCAD נמצא במחשב אבל עוד לא הופעל. פתח את AutoCAD פעם אחת, התחבר או התחל ניסיון עד שנפתח שרטוט ריק, ואז הרץ שוב תיקון טקסט.";
        public const string DetailsLabel = "לפרטים באתר";
        public const string ReportLabel = "דיווח תקלה";
        public const string CloseLabel = "סגור";
        public const string TryAnywayLabel = "נסה בכל זאת";
        public const string RequirementsUrl = "https://drafting-tools.example/install#requirements";

        /// <summary>
        /// The reason code and the stage share one value.
        /// </summary>
        public const string ReasonCode = "acad_alert";
        public const string Stage = "acad_alert";

        /// <summary>
        /// The instance properties just return the constants, so every instance is identical.
        /// </summary>
        public string Text => Message;
        public string Url => RequirementsUrl;

        /// <summary>Shows only when a resolved console path exists, a DWG was selected, and
        /// the probe reports the first-run alert. A probe exception degrades to "no notice".</summary>
        public static AutocadAlertNotice Evaluate(int selectedDwgCount, string resolvedConsolePath,
                                                  Func<string, AccoreProbeResult> probe)
        {
            // The cheap guards run before the probe, so the probe is never invoked without a
            // selected DWG and a path.
            if (selectedDwgCount <= 0) return null;
            if (string.IsNullOrWhiteSpace(resolvedConsolePath)) return null;
            try
            {
                // Any exception from the probe, or a null probe result, leads to the catch and
                // returns null, so no notice is shown.
                return probe(resolvedConsolePath).IsAlert ? new AutocadAlertNotice() : null;
            }
            catch { return null; }
        }
    }
}
