using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Garvavel.Core.I18n;
using Garvavel.Core.State;
using Garvavel.Revit2024.Commands;
using Garvavel.Revit2024.UI;

namespace Garvavel.Revit2024.Events;

/// <summary>
/// Revit 2024 (.NET 8) auto-reload handler: re-runs the fix on DWG links whose
/// file changed on disk after they were last fixed.
/// </summary>
public sealed class DwgReloadHandler : IExternalEventHandler
{
    /// <summary>
    /// _gate guards _pendingPaths, which DocumentChanged fills and Execute drains.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Paths compare case-insensitively, so one file reached through differently cased paths is
    /// re-fixed once.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<string> _pendingPaths
        = new(StringComparer.OrdinalIgnoreCase);

    private ExternalEvent? _externalEvent;

    public void Register()
    {
        // Must be called from a valid Revit API context; until then changes are detected but
        // dropped with a log line.
        _externalEvent = ExternalEvent.Create(this);
        GarvavelLog.Write("reload", "DwgReloadHandler registered");
    }

    public void OnDocumentChanged(object? sender, DocumentChangedEventArgs e)
    {
        try
        {
            var doc = e.GetDocument();
            if (doc is null) return;

            var modifiedIds = e.GetModifiedElementIds(
                new ElementClassFilter(typeof(CADLinkType)));
            if (modifiedIds is null || modifiedIds.Count == 0) return;
            // The config is loaded only once a CAD link type has changed, so ordinary edits avoid
            // the read.
            if (!GarvavelConfig.Load().AutoReloadEnabled)
            {
                GarvavelLog.Write("reload.disabled", "AutoReloadEnabled=false — skipping auto re-fix");
                return;
            }

            var stateCache = new GarvavelStateCache();
            int candidateCount = 0;
            foreach (var id in modifiedIds)
            {
                if (doc.GetElement(id) is not CADLinkType cadType) continue;

                var path = TryResolvePath(cadType);
                if (path is null) continue;

                var fixState = stateCache.Get(path);
                // Files with no recorded fix state were never fixed by the tool and are not
                // re-fixed automatically.
                if (fixState is null) continue;

                DateTime mtime;
                try { mtime = System.IO.File.GetLastWriteTimeUtc(path); }
                catch (Exception ex)
                {
                    GarvavelLog.Write("reload.mtime.skip", $"path={GarvavelLog.Tok(path)}: {ex.GetType().Name}");
                    continue;
                }

                // A write time at or before the last fix is treated as the tool's own reload; only
                // a newer write, e.g. 10:05 against a fix at 10:00, queues a re-fix.
                if (mtime <= fixState.FixedAt)
                {
                    GarvavelLog.Write("reload.skip",
                        $"path={GarvavelLog.Tok(path)}: mtime={mtime:o} ≤ fixedAt={fixState.FixedAt:o} (own reload)");
                    continue;
                }

                GarvavelLog.Write("reload.detect",
                    $"path={GarvavelLog.Tok(path)}: mtime={mtime:o} > fixedAt={fixState.FixedAt:o} (consultant update)");
                lock (_gate) { _pendingPaths.Add(path); }
                candidateCount++;
            }

            if (candidateCount > 0)
            {
                var handle = _externalEvent;
                if (handle is null)
                {
                    GarvavelLog.Write("reload.nox", $"ExternalEvent not registered — dropping {candidateCount} candidate(s)");
                    return;
                }
                // Raise defers the work to Execute, where the document may be modified;
                // DocumentChanged itself does not open transactions.
                handle.Raise();
            }
        }
        catch (Exception ex)
        {
            GarvavelLog.Exception("reload.event", ex);
            Garvavel.Core.Diagnostics.Diag.Error(Garvavel.Core.Diagnostics.DiagFeature.Startup, "reload_event", Garvavel.Core.Diagnostics.DiagReason.Exception, ex);
        }
    }

    public void Execute(UIApplication app)
    {
        List<string> snapshot;
        lock (_gate)
        {
            // Several raises can coalesce, so a call that finds the set already drained does
            // nothing.
            if (_pendingPaths.Count == 0) return;
            snapshot = _pendingPaths.ToList();
            _pendingPaths.Clear();
        }

        var uiDoc = app.ActiveUIDocument;
        if (uiDoc is null || uiDoc.Document is null)
        {
            GarvavelLog.Write("reload.exec", $"no active document — re-queueing {snapshot.Count} path(s)");
            // Paths go back into the set so a later raise retries them once a document is active;
            // nothing re-raises the event here.
            lock (_gate) { foreach (var p in snapshot) _pendingPaths.Add(p); }
            return;
        }

        // The exact window of THIS Revit process - the process's MainWindowHandle via
        // GetCurrentProcess() is Revit's own top-level window, so the message lands on
        // the right Revit when more than one is open.
        var owner = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
        GarvavelLog.Write("reload.exec", $"running auto re-fix for {snapshot.Count} path(s)");
        // This runs unbidden, so check the licence silently rather than prompt:
        var gate = Garvavel.Revit2024.Licensing.LicenseGuard.EnsureSilently("reload.refix");
        // When the licence check fails silently the run is skipped with a toast, and the drained
        // paths are not re-queued.
        if (!Garvavel.Core.Licensing.SilentGate.MayRun(gate))
        {
            GarvavelLog.Write("reload.exec", $"auto re-fix not run: license gate said {gate} - {L.T("license.silent.blocked")}");
            GarvavelToast.Show(L.T("license.silent.blocked"), error: true, owner: owner);
            return;
        }

        FixOutcome? outcome = null;
        try
        {
            // The common core (run -> commit the trial use). This path's
            // completion toast stays below, since its wording differs from
            // the menu command's.
            Garvavel.Core.Licensing.SilentRun.Execute(gate,
                () => { outcome = FixGibberishCommand.RunSilently(uiDoc, snapshot); return outcome.FixedCount; },
                () => Garvavel.Revit2024.Licensing.LicenseGuard.CommitTrialUse("reload.refix"));
        }
        catch (Exception ex)
        {
            GarvavelLog.Exception("reload.exec", ex);
            Garvavel.Core.Diagnostics.Diag.Error(Garvavel.Core.Diagnostics.DiagFeature.Startup, "reload_exec", Garvavel.Core.Diagnostics.DiagReason.Exception, ex);
            GarvavelToast.Show(L.T("auto.failed"), error: true, owner: owner);
            return;
        }

        // Quiet toast: the user did not ask for this run, the tool just noticed
        // a changed file, so the result is reported briefly instead of with a
        // modal dialog that would interrupt the modelling work.
        if (outcome.IsClean && outcome.FixedCount > 0)
        {
            // A clean run with zero fixes shows nothing, to avoid noise for files that needed no
            // repair.
            GarvavelToast.ShowSuccess(L.T("auto.fixed.prefix") + outcome.FixedCount + L.T("auto.fixed.suffix"), owner);
        }
        else if (outcome.FailCount > 0)
        {
            Garvavel.Core.Diagnostics.Diag.Error(Garvavel.Core.Diagnostics.DiagFeature.Startup, "reload_partial", Garvavel.Core.Diagnostics.DiagReason.Exception);
            GarvavelToast.Show(
                L.T("auto.partial.prefix") + outcome.FailCount + L.T("auto.partial.mid") +
                snapshot.Count + L.T("auto.partial.suffix"),
                error: true, owner: owner);
        }
    }

    public string GetName() => "Garvavel DwgReloadHandler";

    private static string? TryResolvePath(CADLinkType cadType)
    {
        try
        {
            var ext = cadType.GetExternalFileReference();
            if (ext is null) return null;
            var modelPath = ext.GetAbsolutePath();
            if (modelPath is null || modelPath.Empty) return null;
            return ModelPathUtils.ConvertModelPathToUserVisiblePath(modelPath);
        }
        catch (Exception ex)
        {
            // A DWG link whose path will not convert has nothing to watch, but
            // the failure is recorded rather than swallowed.
            Garvavel.Core.Diagnostics.Diag.Error(Garvavel.Core.Diagnostics.DiagFeature.Startup, "resolve_path", Garvavel.Core.Diagnostics.DiagReason.Obfuscation, ex);
            return null;
        }
    }
}
