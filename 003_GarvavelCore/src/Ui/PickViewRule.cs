namespace Garvavel.Core.Ui
{
    /// <summary>
    /// Which Revit views Garvavel offers as pickable anchors. Listing every view via
    /// <c>new FilteredElementCollector(doc).OfClass(typeof(View))</c> also returns system views
    /// (browsers, schedules, reports, legends), which are not usable as anchors.
    /// </summary>
    public static class PickViewRule
    {
        /// <summary>
        /// Decides from the cheap classifiers (ViewType token + IsTemplate) — no throwing API is called
        /// to make this decision. Known system ViewTypes and "Undefined" are rejected; any UNKNOWN type
        /// falls through as pickable, so a future Revit view type lists rather than silently vanishing.
        /// </summary>
        public static bool IsPickable(string viewTypeName, bool isTemplate)
        {
            // Templates and a missing type token are never pickable.
            if (isTemplate || string.IsNullOrEmpty(viewTypeName)) return false;
            switch (viewTypeName)
            {
                case "ProjectBrowser":
                case "ColumnSchedule":
                case "SystemBrowser":
                case "PanelSchedule":
                case "Internal":
                case "Schedule":
                case "Undefined":
                case "CostReport":
                case "LoadsReport":
                // The spelling must match the ViewType token exactly; a corrected spelling would
                // no longer be rejected.
                case "PresureLossReport":
                case "Report":
                case "Legend":
                    return false;
            }
            // Anything not in the reject list is pickable by default.
            return true;
        }
    }
}
