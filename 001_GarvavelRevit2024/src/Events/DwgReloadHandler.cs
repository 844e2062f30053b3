/*
 * Re-runs the text fix automatically when a previously fixed CAD link file changes on disk.
 * OnDocumentChanged looks at modified CADLinkType elements and keeps paths that have a state
 * entry, were not restored, and have a file write time later than the recorded fix time. It adds
 * them to a shared pending set under a lock and raises the external event. Execute, called later
 * by Revit, drains that set, checks the license silently, runs FixGibberishCommand.RunSilently on
 * the paths and reports the result by toast. Register must be called before changes arrive, or
 * candidates are dropped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Garvavel.Core.State;
using Garvavel.Revit2024.Commands;
using Garvavel.Revit2024.UI;
using Garvavel.Core.I18n;
using Garvavel.Core.Diagnostics;
using System.Diagnostics;
using Garvavel.Core.Licensing;
using Garvavel.Revit2024.Licensing;

namespace Garvavel.Revit2024.Events
{
    public sealed class DwgReloadHandler : IExternalEventHandler
    {
        private readonly object _gate = new object();
        /// <summary>
        /// Case-insensitive, so the same file path with different casing is queued once. It is
        /// filled by OnDocumentChanged and drained by Execute, always under _gate.
        /// </summary>
        private readonly HashSet<string> _pendingPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private ExternalEvent _externalEvent;

        public void Register()
        {
            _externalEvent = ExternalEvent.Create(this);
            GarvavelLog.Write("reload", "DwgReloadHandler registered");
        }

        public void OnDocumentChanged(object sender, DocumentChangedEventArgs e)
        {
            try
            {
                Autodesk.Revit.DB.Document doc = e.GetDocument();
                if (doc == null) return;

                ICollection<Autodesk.Revit.DB.ElementId> modified = e.GetModifiedElementIds(
                    new Autodesk.Revit.DB.ElementClassFilter(typeof(Autodesk.Revit.DB.CADLinkType)));
                // Only CADLinkType modifications matter; document changes that touch no CAD link
                // type return here before the config is loaded.
                if (modified == null || modified.Count == 0) return;

                // The config is re-read on every qualifying change event, so a changed setting
                // applies to the next event.
                if (!GarvavelConfig.Load().AutoReloadEnabled)
                {
                    GarvavelLog.Write("reload.disabled", "AutoReloadEnabled=false — skipping auto re-fix");
                    return;
                }

                // One cache instance serves every id in this event.
                GarvavelStateCache cache = new GarvavelStateCache();
                int pending = 0;
                foreach (Autodesk.Revit.DB.ElementId cadId in modified)
                {
                    Autodesk.Revit.DB.CADLinkType cadType = doc.GetElement(cadId) as Autodesk.Revit.DB.CADLinkType;
                    if (cadType == null) continue;

                    string path = TryResolvePath(cadType);
                    if (path == null) continue;

                    // Echo filter — compare current mtime vs. recorded fixedAt.
                    // If the file timestamp hasn't changed since our last fix, ignore the
                    // DB event as our own Reload triggered it.
                    FixedLinkEntry existingEntry = cache.Get(path);
                    if (existingEntry == null)
                    {
                        // No state entry for this DWG — it's a new/unknown link, not a re-fix
                        continue;
                    }
                    // Restore Text put this link back from its backup: the reload is the restore's
                    // own, and a restored link is not fixed until Fix Text fixes it again.
                    if (existingEntry.Restored)
                    {
                        GarvavelLog.Write("reload.skip", $"path={GarvavelLog.Tok(path)}: restored from its backup");
                        continue;
                    }

                    DateTime currentMtime;
                    // A failure to read the write time skips only this path and lets the loop
                    // continue with the other ids.
                    try { currentMtime = File.GetLastWriteTimeUtc(path); }
                    catch (Exception mtimeEx)
                    {
                        GarvavelLog.Write("reload.mtime.skip", "path=" + GarvavelLog.Tok(path) + ": " + mtimeEx.GetType().Name);
                        continue;
                    }

                    // Equal times count as unchanged. Example: with fixedAt at 10:00, a file
                    // written at 10:00 or earlier is skipped, while a write at 10:05 queues the
                    // path.
                    if (currentMtime <= existingEntry.FixedAt)
                    {
                        // Our own Reload — file hasn't changed since fix
                        GarvavelLog.Write("reload.skip",
                            $"path={GarvavelLog.Tok(path)}: mtime={currentMtime:o} ≤ fixedAt={existingEntry.FixedAt:o} (own reload)");
                        continue;
                    }

                    GarvavelLog.Write("reload.detect",
                        $"path={GarvavelLog.Tok(path)}: mtime={currentMtime:o} > fixedAt={existingEntry.FixedAt:o} (consultant update)");

                    // _gate guards the set shared with Execute. The HashSet drops repeats, so
                    // pending counts the candidates found in this event, not the distinct new
                    // entries.
                    lock (_gate) { _pendingPaths.Add(path); }
                    pending++;
                }

                if (pending > 0)
                {
                    // Copied to a local so the null check and Raise use the same reference.
                    ExternalEvent evt = _externalEvent;
                    if (evt == null)
                    {
                        GarvavelLog.Write("reload.nox", "ExternalEvent not registered — dropping " + pending + " candidate(s)");
                        return;
                    }
                    // Raise only asks Revit to call Execute later; the paths stay queued until
                    // then.
                    evt.Raise();
                }
            }
            catch (Exception ex)
            {
                GarvavelLog.Exception("reload.event", ex);
                Garvavel.Core.Diagnostics.Diag.Error(DiagCategory.Startup, "reload_event",
                    Garvavel.Core.Diagnostics.DiagReason.auto_fix_failed, ex);
            }
        }

        public void Execute(UIApplication app)
        {
            List<string> snapshot;
            lock (_gate)
            {
                // Nothing is queued, for example after a second Raise when the set was already
                // drained, so Execute returns at once.
                if (_pendingPaths.Count == 0) return;
                // Snapshot then clear under the lock, so paths added while the fix runs are kept
                // for the next run instead of being lost.
                snapshot = _pendingPaths.ToList();
                _pendingPaths.Clear();
            }

            UIDocument uiDoc = app.ActiveUIDocument;
            if (uiDoc == null || uiDoc.Document == null)
            {
                // No active document — re-queue so the next idle gets a chance
                GarvavelLog.Write("reload.exec", $"no active document — re-queueing {snapshot.Count} path(s)");
                // Re-queued paths wait for a later Raise; nothing in Execute raises the event
                // again.
                lock (_gate) { foreach (string p in snapshot) _pendingPaths.Add(p); }
                return;
            }

            // Main window handle used to place the toasts.
            IntPtr toastHandle = Process.GetCurrentProcess().MainWindowHandle;
            GarvavelLog.Write("reload.exec", $"running auto re-fix for {snapshot.Count} path(s)");

            // Silent license gate for the background path.
            GateOutcome gate = LicenseGuard.EnsureSilently("reload.refix");
            // When the gate refuses, the snapshot has already been cleared, so those paths are not
            // retried.
            if (!SilentGate.MayRun(gate))
            {
                GarvavelLog.Write("reload.exec",
                    "auto re-fix not run: license gate said " + gate + " - " + Garvavel.Core.I18n.L.T("license.silent.blocked"));
                GarvavelToast.Show(Garvavel.Core.I18n.L.T("license.silent.blocked"), true, toastHandle, 6000);
                return;
            }

            // Assigned inside the fix delegate so the result is available after SilentRun returns.
            FixOutcome outcome = null;
            try
            {
                // The fix runs under the gate; commit is passed separately so a trial use is
                // recorded through SilentRun rather than here.
                SilentRun.Execute(gate,
                    fix: () =>
                    {
                        outcome = FixGibberishCommand.RunSilently(uiDoc, snapshot);
                        // The fixed count is the value handed back to SilentRun.
                        return outcome.FixedCount;
                    },
                    commit: () => LicenseGuard.CommitTrialUse("reload.refix"));
            }
            catch (Exception ex)
            {
                GarvavelLog.Exception("reload.exec", ex);
                Garvavel.Core.Diagnostics.Diag.Error(DiagCategory.Startup, "reload_exec",
                    Garvavel.Core.Diagnostics.DiagReason.auto_fix_failed, ex);
                GarvavelToast.Show(Garvavel.Core.I18n.L.T("auto.failed"), true, toastHandle, 6000);
                return;
            }

            // The success toast appears only when the run was clean and fixed something; a clean
            // run with zero fixes shows nothing. Example: 2 failures among 5 snapshot paths gives
            // the partial toast with 2 and 5.
            if (outcome.IsClean && outcome.FixedCount > 0)
                GarvavelToast.ShowSuccess(Garvavel.Core.I18n.L.T("auto.fixed.prefix") + outcome.FixedCount + Garvavel.Core.I18n.L.T("auto.fixed.suffix"), toastHandle, 3000);
            else if (outcome.FailCount > 0)
            {
                Garvavel.Core.Diagnostics.Diag.Error(DiagCategory.Startup, "reload_partial",
                    DiagReason.fix_partial_failure);
                GarvavelToast.Show(Garvavel.Core.I18n.L.T("auto.partial.prefix") + outcome.FailCount + Garvavel.Core.I18n.L.T("auto.partial.mid") + snapshot.Count + Garvavel.Core.I18n.L.T("auto.partial.suffix"), true, toastHandle, 6000);
            }
        }

        public string GetName() => "Garvavel DwgReloadHandler";

        /// <summary>
        /// Returns null for a type without a file reference or with an empty path, and for any
        /// exception, which is also reported; the caller skips null paths.
        /// </summary>
        private static string TryResolvePath(Autodesk.Revit.DB.CADLinkType cadType)
        {
            try
            {
                Autodesk.Revit.DB.ExternalFileReference extRef = cadType.GetExternalFileReference();
                if (extRef == null) return null;
                Autodesk.Revit.DB.ModelPath mp = extRef.GetAbsolutePath();
                if (mp == null || mp.Empty) return null;
                return Autodesk.Revit.DB.ModelPathUtils.ConvertModelPathToUserVisiblePath(mp);
            }
            catch (Exception ex)
            {
                Garvavel.Core.Diagnostics.Diag.Error(DiagCategory.Startup, "resolve_path",
                    Garvavel.Core.Diagnostics.DiagReason.path_resolve_failed, ex);
                return null;
            }
        }
    }
}
