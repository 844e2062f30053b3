using System;

namespace Garvavel.Revit2024.Solrivel
{
    /// <summary>
    /// Pure "did the focused model change?" decision for the pane.
    /// No Revit API types on purpose: the whole decision is unit-testable without Revit.
    /// </summary>
    internal sealed class SolrivelActiveDocumentTracker
    {
        /// <summary>
        /// Together with _seen, holds the last key reported; a null key is a real value, so _seen
        /// tells "never called" apart from "last model was none".
        /// </summary>
        private string _last;
        private bool _seen;

        /// <summary>True the first time and whenever <paramref name="activeKey"/> differs from the
        /// model last followed. Call only from the Revit thread.</summary>
        public bool Changed(string activeKey)
        {
            // Ordinal compare: keys differing only in case count as different models.
            if (_seen && string.Equals(_last, activeKey, StringComparison.Ordinal)) return false;
            _seen = true;
            _last = activeKey;
            return true;
        }

        /// <summary>Stable identity for the active model. Null when no model is focused.</summary>
        public static string KeyOf(string path, string title) =>
            path == null && title == null ? null : (path ?? "") + "|" + (title ?? "");
    }
}
