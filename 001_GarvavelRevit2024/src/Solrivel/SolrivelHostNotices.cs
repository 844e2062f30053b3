using System;
using System.Collections.Generic;
using Garvavel.Core.I18n;

namespace Garvavel.Revit2024.Solrivel
{
    /// <summary>
    /// This host's standing notices as keys: the model row (cloud/unsaved), the
    /// not-linked row, and the desktop-missing row. <see cref="Changed"/> fires whenever
    /// a row changes.
    /// </summary>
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

        public event Action Changed;

        /// <summary>The model row: Cloud or Unsaved, else nothing.</summary>
        public void SetModel(SolrivelModelKind kind)
        {
            var key = kind == SolrivelModelKind.Cloud ? ModelCloud
                    : (kind == SolrivelModelKind.Unsaved ? ModelUnsaved : "");
            // Any other kind clears the row.
            Set(ref _model, key);
        }

        public void SetModelNotLinked(bool notLinked) =>
            Set(ref _link, notLinked ? ModelNotLinked : "");

        public void SetDesktopMissing(bool missing) =>
            Set(ref _setup, missing ? DesktopMissing : "");

        /// <summary>The CURRENT rows as notice keys, model first — nothing
        /// set = empty list.</summary>
        public IReadOnlyList<string> Keys
        {
            get
            {
                lock (_lock)
                {
                    var keys = new List<string>(3);
                    if (_model.Length > 0) keys.Add(_model);
                    if (_link.Length > 0) keys.Add(_link);
                    if (_setup.Length > 0) keys.Add(_setup);
                    return keys;
                }
            }
        }

        /// <summary>The keys translated and joined by newlines.</summary>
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
            lock (_lock)
            {
                changed = !string.Equals(slot, key, StringComparison.Ordinal);
                slot = key;
            }
            // Changed is raised outside the lock, and only on a real change, so handlers may read
            // Keys.
            if (!changed) return;
            try { Changed?.Invoke(); }
            catch (Exception ex)
            { SolrivelHostLog.Write("start_failed", ex.GetType().Name); }
        }
    }
}
