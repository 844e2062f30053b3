using System;

namespace Garvavel.Revit2024.Solrivel
{
    /// <summary>Remembers the last active-document key and reports when it changes.</summary>
    internal sealed class SolrivelActiveDocumentTracker
    {
        private string _last;
        private bool _seen;

        /// <summary>True on the first call and whenever the key differs from the last one.</summary>
        public bool Changed(string activeKey)
        {
            // A null key equals a previous null key, so two null reads in a row report no change.
            if (_seen && string.Equals(_last, activeKey, StringComparison.Ordinal)) return false;
            _seen = true;
            _last = activeKey;
            return true;
        }

        /// <summary>Path and title joined by '|'; null when both are null.</summary>
        public static string KeyOf(string path, string title) =>
            path == null && title == null ? null : path + "|" + title;
    }
}
