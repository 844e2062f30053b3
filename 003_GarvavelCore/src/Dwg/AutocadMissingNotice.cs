using System;

namespace Garvavel.Core.Dwg
{
    /// <summary>
    /// Hebrew notice shown when no AutoCAD accoreconsole.exe could be resolved. Shown ONLY
    /// when a DWG was actually selected AND no console was found.
    /// </summary>
    public sealed class AutocadMissingNotice
    {
        public const string RequirementsUrl = "https://drafting-tools.example/install#requirements";

        public const string Message = "תיקון טקסט בעברית בקובצי DWG דורש AutoCAD מותקן באותו מחשב. לא נמצאה התקנה של AutoCAD.";
        public const string LinkLabel = "לפרטים באתר";
        public const string CloseLabel = "סגור";

        public const string ReasonCode = "autocad_missing";
        public const string Stage = "accore_missing";

        public string Text => Message;
        public string Url => RequirementsUrl;

        /// <summary>Show/hide decision. <paramref name="resolveConsole"/> is injected so
        /// tests can drive it without a real filesystem search.</summary>
        public static AutocadMissingNotice Evaluate(int selectedDwgCount,
                                                    string overridePath,
                                                    Func<string, string> resolveConsole)
        {
            // Zero or negative counts never show the notice, even when nothing resolves.
            if (selectedDwgCount <= 0) return null;
            string resolved;
            try { resolved = resolveConsole(overridePath); }
            catch { resolved = null; }   // a resolver failure must not hide the notice incorrectly
            // A whitespace-only result counts as unresolved.
            if (!string.IsNullOrWhiteSpace(resolved)) return null;
            return new AutocadMissingNotice();
        }
    }
}
