/*
 * Turns document save, save-as and central-sync events into a deferred model snapshot. The event
 * handlers only record a per-document due time three seconds ahead, in a dictionary guarded by a
 * lock. Each Idling call removes the entries that are due, extracts one document on the API thread
 * and hands the capture to a pool thread. That thread fills in link statuses and writes the
 * snapshot. A repeated event for the same document pushes its due time back, so a burst of events
 * yields one snapshot; Dispose stops all further work.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Garvavel.Core.Snapshot;
using Garvavel.Core.State;
using VitSchedules.Core.Ai.Frozen;

namespace Garvavel.Revit2024.Solrivel
{
    /// <summary>Automatic model snapshot: save/sync bursts coalesce into one extract+write
    /// on the next Idling, after a 3-second quiet window. Extraction runs on the API thread;
    /// classification + writing run on a pool thread.</summary>
    internal sealed class SolrivelSnapshotHook : IDisposable
    {
        internal const int DebounceMs = 3000;

        private readonly UIControlledApplication _app;
        private readonly SolrivelRevitOps _ops;
        private readonly object _lock = new object();
        /// <summary>
        /// Keyed by SafeId, so a later event for the same document replaces its entry and resets
        /// its due time.
        /// </summary>
        private readonly Dictionary<string, Pending> _pending = new Dictionary<string, Pending>(StringComparer.Ordinal);
        /// <summary>
        /// This set and the next one hold document-key plus reason pairs that have already been
        /// logged, so each distinct skip or failure is logged once per hook instance.
        /// </summary>
        private readonly HashSet<string> _skipLogged = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> _failLogged = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Lets OnIdling return without taking the lock when nothing is queued; it is only written
        /// while _lock is held.
        /// </summary>
        private volatile bool _hasPending;
        private volatile bool _disposed;

        public SolrivelSnapshotHook(UIControlledApplication app, SolrivelRevitOps ops)
        {
            _app = app;
            _ops = ops;
        }

        public void Subscribe()
        {
            try
            {
                _app.ControlledApplication.DocumentSaved += OnSaved;
                _app.ControlledApplication.DocumentSavedAs += OnSavedAs;
                _app.ControlledApplication.DocumentSynchronizedWithCentral += OnSynced;
                _app.Idling += OnIdling;
            }
            catch (Exception ex) { SolrivelHostLog.Write("snapshot_failed", "subscribe", ex.GetType().Name); }
        }

        public void Dispose()
        {
            _disposed = true;
            try { _app.ControlledApplication.DocumentSaved -= OnSaved; } catch (Exception) { }
            try { _app.ControlledApplication.DocumentSavedAs -= OnSavedAs; } catch (Exception) { }
            try { _app.ControlledApplication.DocumentSynchronizedWithCentral -= OnSynced; } catch (Exception) { }
            try { _app.Idling -= OnIdling; } catch (Exception) { }
        }

        // API-thread handlers only flag + stamp the due time.
        private void OnSaved(object sender, DocumentSavedEventArgs e) => Note(e.Document);
        private void OnSavedAs(object sender, DocumentSavedAsEventArgs e) => Note(e.Document);
        private void OnSynced(object sender, DocumentSynchronizedWithCentralEventArgs e) => Note(e.Document);

        private void Note(Document doc)
        {
            if (_disposed || doc == null) return;
            try
            {
                // The setting is read on every event, so turning snapshots off stops new entries
                // without unsubscribing.
                if (!GarvavelConfig.Load().ModelSnapshotEnabled) return;
                string key = SafeId(doc);
                lock (_lock)
                {
                    // Example: saves at 10:00:00 and 10:00:02 leave a single entry, due at
                    // 10:00:05.
                    _pending[key] = new Pending { Doc = doc, DueUtc = DateTime.UtcNow.AddMilliseconds(DebounceMs) };
                    _hasPending = true;
                }
            }
            catch (Exception ex) { SolrivelHostLog.Write("snapshot_failed", "note", ex.GetType().Name); }
        }

        private static string SafeId(Document doc)
        {
            // Falls back to the title when the creation GUID can't be read, and to an empty string
            // if that also fails; documents that fall back to the same title share one entry.
            try { return doc.CreationGUID.ToString("N"); } catch (Exception) { }
            try { return doc.Title ?? ""; } catch (Exception) { return ""; }
        }

        /// <summary>
        /// Static, so snapshot writes from every hook instance in the process are serialized.
        /// </summary>
        private static readonly object WriteGate = new object();

        private sealed class Pending
        {
            public Document Doc;
            public DateTime DueUtc;
        }

        private void OnIdling(object sender, IdlingEventArgs e)
        {
            if (_disposed || !_hasPending) return;
            List<Document> due = new List<Document>();
            lock (_lock)
            {
                DateTime now = DateTime.UtcNow;
                // Iterates over a copy because entries are removed from _pending inside the loop.
                foreach (KeyValuePair<string, Pending> kv in new List<KeyValuePair<string, Pending>>(_pending))
                {
                    if (now >= kv.Value.DueUtc) { due.Add(kv.Value.Doc); _pending.Remove(kv.Key); }
                }
                _hasPending = _pending.Count > 0;
            }
            if (due.Count == 0) return;
            // Checked again because the setting may have been turned off after the entry was
            // queued; in that case the due entries are dropped, not requeued.
            try { if (!GarvavelConfig.Load().ModelSnapshotEnabled) return; }
            catch (Exception ex) { SolrivelHostLog.Write("snapshot_failed", "config", ex.GetType().Name); return; }

            Document doc = due[0];
            if (due.Count > 1) // coalesce: the extra docs go back as due now and run on a later Idling
            {
                lock (_lock)
                {
                    // Requeued with the current time, so each one is due on the next Idling; three
                    // due documents take three Idling calls.
                    for (int i = 1; i < due.Count; i++)
                    {
                        _pending[SafeId(due[i])] = new Pending { Doc = due[i], DueUtc = DateTime.UtcNow };
                        _hasPending = true;
                    }
                }
            }
            try
            {
                // The document may have been closed since the event was noted.
                if (doc == null || !doc.IsValidObject) return;
                SolrivelSnapshotCapture cap = SolrivelSnapshotExtractor.Extract(doc);
                if (cap == null) return;
                // Only Extract touches the Revit API; classification and writing work on the
                // captured data off the API thread.
                Task.Run(() => Finish(cap));
            }
            catch (Exception ex) { SolrivelHostLog.Write("snapshot_failed", "extract", ex.GetType().Name); }
        }

        private void Finish(SolrivelSnapshotCapture cap)
        {
            try
            {
                Func<string, bool> isFixed = _ops.IsFixed;
                Func<string, string> cached = _ops.CachedVerdict;
                foreach (KeyValuePair<int, SolrivelLinkRow> kv in cap.DwgRows)
                {
                    // A row whose classification throws keeps its existing status; a path with no
                    // cached verdict is passed to the classifier as "unchecked".
                    try { LinkInfo li = SolrivelLinkClassifier.Classify(kv.Value, isFixed, p => cached(p) ?? "unchecked"); cap.Doc.Links[kv.Key].Status = li.Status ?? ""; }
                    catch (Exception) { }
                }
                SnapshotWriteResult r;
                // Only the write runs under the gate; the link classification above can run
                // concurrently across tasks.
                lock (WriteGate)
                    r = SnapshotWriter.Write(cap.Doc, null, null, 5000, 26214400L);
                switch (r.Status)
                {
                    case SnapshotWriteStatus.Written:
                        SolrivelHostLog.Write("snapshot", "written", r.Truncated ? "truncated" : "full");
                        break;
                    case SnapshotWriteStatus.Skipped:
                        bool firstSkip;
                        lock (_skipLogged) { firstSkip = _skipLogged.Add(cap.Doc.Key + "|" + r.Reason); }
                        if (firstSkip) SolrivelHostLog.Write("snapshot", "skipped", r.Reason);
                        break;
                    default:
                        bool firstFail;
                        lock (_failLogged) { firstFail = _failLogged.Add(cap.Doc.Key + "|" + r.Reason); }
                        if (firstFail) SolrivelHostLog.Write("snapshot_failed", "write", r.Reason);
                        break;
                }
            }
            catch (Exception ex) { SolrivelHostLog.Write("snapshot_failed", "finish", ex.GetType().Name); }
        }
    }
}
