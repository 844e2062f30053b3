/*
 * Holds up to three notice keys (model state, link state and desktop setup) and exposes them both
 * as a list and as localized text joined by newlines. Each setter replaces one slot under a lock,
 * and an empty string marks the slot as clear. Changed is raised only when the stored key actually
 * differs.
 */
using System;
using System.Collections.Generic;
using Garvavel.Core.I18n;

namespace Garvavel.Revit2024.Solrivel
{
    internal sealed class SolrivelHostNotices
    {
        public const string ModelCloud = "solrivel.host.notice.model_cloud";
        public const string ModelUnsaved = "solrivel.host.notice.model_unsaved";
        public const string DesktopMissing = "solrivel.host.notice.desktop_missing";
        public const string ModelNotLinked = "solrivel.host.notice.model_not_linked";

        private readonly object _lock = new object();
        private string _model = "";
        private string _setup = "";
        private string _link = "";

        public event Action? Changed;

        public void SetModel(SolrivelModelKind kind)
        {
            // Unsaved and Cloud map to their notice keys; any other kind clears the model slot.
            string key = kind == SolrivelModelKind.Unsaved ? ModelUnsaved
                       : kind == SolrivelModelKind.Cloud ? ModelCloud : "";
            Set(ref _model, key);
        }

        public void SetModelNotLinked(bool notLinked) => Set(ref _link, notLinked ? ModelNotLinked : "");

        public void SetDesktopMissing(bool missing) => Set(ref _setup, missing ? DesktopMissing : "");

        public IReadOnlyList<string> Keys
        {
            get
            {
                lock (_lock)
                {
                    var keys = new List<string>();
                    // The order is fixed as model, then link, then setup, whatever order the
                    // setters ran in.
                    if (_model.Length > 0) keys.Add(_model);
                    if (_link.Length > 0) keys.Add(_link);
                    if (_setup.Length > 0) keys.Add(_setup);
                    return keys;
                }
            }
        }

        public string Text
        {
            get
            {
                var lines = new List<string>();
                foreach (var key in Keys) lines.Add(L.T(key));
                return string.Join("\n", lines);
            }
        }

        private void Set(ref string slot, string key)
        {
            bool changed;
            // The event is raised after the lock is released, so other threads are not blocked by
            // the handlers. A handler exception is logged under start_failed and then swallowed.
            lock (_lock) { changed = !string.Equals(slot, key, StringComparison.Ordinal); slot = key; }
            if (!changed) return;
            try { Changed?.Invoke(); }
            catch (Exception ex) { SolrivelHostLog.Write("start_failed", ex.GetType().Name); }
        }
    }
}
