using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace Garvavel.Revit2024.Solrivel
{
    // Document/view/theme/idling events drive the link badge + pane freshness.
    // The badge counts links needing Fix-Text attention.
    //
    // Freshness arms from document open/close, view activation, theme changes
    // and link-add events; the Idling callback is a cheap gate that only acts
    // when one armed (plus an active-document key check for plain document
    // switching, which raises no event).
    internal sealed class SolrivelRevitEvents : IDisposable
    {
        private readonly UIControlledApplication _app;
        private readonly SolrivelHostRuntime _rt;
        /// <summary>
        /// One-shot timer created disarmed; each Schedule call restarts it, so a burst collapses
        /// into one scan after the last delay.
        /// </summary>
        private readonly System.Threading.Timer _timer;
        private volatile bool _dirty;
        /// <summary>
        /// Set by the theme handler so the badge is applied once more on the next idle.
        /// </summary>
        private volatile bool _badgeReapplyPending;
        /// <summary>
        /// Written by the background scan and read on Idling, so the badge is only touched on the
        /// UI thread.
        /// </summary>
        private volatile bool _scanResultWaiting;
        private volatile bool _disposed;
        // AUTO-RUN: disarmed.
        private const bool _autorunArmed = false;
        // How many ElementIds OnDocumentChanged will inspect per event fire.
        // A paste/group-import can produce hundreds of added ids; capping the
        // scan keeps the event-thread work bounded.
        private const int MaxAddedChecked = 200;
        // Link-scan delays.
        // ScanDelayOpenMs (400): document open/close + view change - coalesce a burst.
        // ScanDelayLinkMs (1500): a link-add, or a retry while a scan is in flight.
        private const int ScanDelayOpenMs = 400;
        private const int ScanDelayLinkMs = 1500;

        private int _pendingCount;
        /// <summary>
        /// Changed only through Interlocked; 1 means a scan is in flight.
        /// </summary>
        private int _scanRunning; // 0 = idle, 1 = scan in flight - single flight

        // Active-DOCUMENT tracker: "has the user switched to a different open
        // model at all?". Revit has no event for document-tab switching itself,
        // so the Idling poll below is the only way to notice.
        private readonly SolrivelActiveDocumentTracker _activeDoc = new();

        public SolrivelRevitEvents(UIControlledApplication app, SolrivelHostRuntime rt)
        {
            _app = app;
            _rt = rt;
            // Infinite due time and period: the timer stays silent until Schedule arms it.
            _timer = new System.Threading.Timer(_ => OnTimer(), null,
                System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
        }

        public void Subscribe()
        {
            _app.ControlledApplication.DocumentOpened += OnDocumentOpened;
            _app.ControlledApplication.DocumentClosed += OnDocumentClosed;
            _app.ControlledApplication.DocumentChanged += OnDocumentChanged;
            _app.ViewActivated += OnViewActivated;
            _app.ThemeChanged += OnThemeChanged;
            _app.Idling += OnIdling;
            // The QUIET scenario raises NONE of those events (the user is just
            // looking at an open drawing). Idling is the UI-thread backstop that
            // always fires while Revit is up; it only acts when something armed
            // a freshness pass.
        }

        public void Dispose()
        {
            // Set before unhooking so callbacks already in flight, like the timer, return early.
            _disposed = true;
            try { _app.ControlledApplication.DocumentOpened -= OnDocumentOpened; } catch (Exception) { }
            try { _app.ControlledApplication.DocumentClosed -= OnDocumentClosed; } catch (Exception) { }
            try { _app.ControlledApplication.DocumentChanged -= OnDocumentChanged; } catch (Exception) { }
            try { _app.ViewActivated -= OnViewActivated; } catch (Exception) { }
            try { _app.ThemeChanged -= OnThemeChanged; } catch (Exception) { }
            try { _app.Idling -= OnIdling; } catch (Exception) { }
            try { _timer.Dispose(); } catch (Exception) { }
        }

        // ---- event handlers --------------------------------------------------

        private void OnDocumentOpened(object sender, DocumentOpenedEventArgs e)
        {
            _dirty = true;
            Schedule(ScanDelayOpenMs);
        }

        private void OnDocumentClosed(object sender, DocumentClosedEventArgs e)
        {
            _dirty = true;
            Schedule(ScanDelayOpenMs);
        }

        private void OnViewActivated(object sender, ViewActivatedEventArgs e)
        {
            try
            {
                var app = sender as UIApplication;
                // The sender is the UI application; a handler without one still marks the state
                // dirty below.
                if (app != null) _rt.Host.Location = SolrivelRevitOps.LocationOf(app.ActiveUIDocument?.Document);
            }
            catch (Exception) { /* classify fails soft: leave location as-is */ }
            _dirty = true;
            Schedule(ScanDelayOpenMs);
        }

        // Freshness on genuine link-add events only: a linked ImportInstance
        // among the added elements schedules a badge scan.
        private void OnDocumentChanged(object sender, DocumentChangedEventArgs e)
        {
            try
            {
                var doc = e.GetDocument();
                // Inspect added ElementIds (capped) - only ImportInstance elements
                // that report IsLinked=true really add a new reference.
                int inspected = 0;
                foreach (var id in e.GetAddedElementIds())
                {
                    // The count is raised before the check, so at most 200 ids are looked at;
                    // links past that are not seen in this event.
                    if (++inspected > MaxAddedChecked) break;
                    if (doc.GetElement(id) is not ImportInstance imp) continue;
                    if (!imp.IsLinked) continue;
                    // The first linked import is enough; one scan covers every link, so the loop
                    // stops.
                    Schedule(ScanDelayLinkMs);
                    break;
                }
            }
            catch (Exception) { /* event-path classification fails soft */}
        }

        private void OnThemeChanged(object sender, ThemeChangedEventArgs e)
        {
            try
            {
                // ONE theme read, applied to the host, the view and the badge.
                var theme = SolrivelHostRuntime.CurrentTheme();
                _rt.Host.Theme = theme;
                _rt.View.ApplyTheme(theme);
                _rt.SafeHostChanged(-1);
                // Reapplied now and again on the next idle, in case the host repaints the ribbon
                // after this event.
                _rt.Badge.Reapply();
                _badgeReapplyPending = true;
            }
            catch (Exception ex)
            {
                SolrivelHostLog.Write("badge_failed", ex.GetType().Name);
            }
        }

        // ---- idle loop: coalesces elements/doc/rows state push ---------------

        private void OnIdling(object sender, IdlingEventArgs e)
        {
            if (_disposed) return;

            // Active-document poll. Changed() is cheap - two string getters off
            // data already in memory, no I/O - and a switch here is enough on its
            // own to re-arm the freshness pass below.
            try
            {
                var doc = (sender as UIApplication)?.ActiveUIDocument?.Document;
                string? key = null;
                if (doc != null)
                {
                    string path = "", title = "";
                    try { path = doc.PathName ?? ""; } catch (Exception) { }
                    try { title = doc.Title ?? ""; } catch (Exception) { }
                    key = SolrivelActiveDocumentTracker.KeyOf(path, title);
                }
                // A null key (no active document) counts as a change, so closing the last model is
                // noticed too.
                if (_activeDoc.Changed(key)) _dirty = true;
            }
            catch (Exception) { /* fails soft: nothing to track */ }

            // Gate FIRST: no pending state means no work.
            if (!_dirty && !_badgeReapplyPending && !_scanResultWaiting) return;

            try
            {
                if (_dirty)
                {
                    // Cleared before the push, so a failure below does not retry on every idle
                    // tick.
                    _dirty = false;
                    // Push the host state now; the badge scan follows on its own.
                    var app = sender as UIApplication;
                    _rt.Host.Location = SolrivelRevitOps.LocationOf(app?.ActiveUIDocument?.Document);
                    _rt.SafeHostChanged(-1);
                }
                if (_badgeReapplyPending)
                {
                    _badgeReapplyPending = false;
                    _rt.Badge.Reapply();
                }
                if (_scanResultWaiting)
                {
                    _scanResultWaiting = false;
                    // Matches the Volatile.Write in ScanAsync, which runs before the waiting flag
                    // is set, so this read sees the new count.
                    int count = Volatile.Read(ref _pendingCount);
                    _rt.Badge.Apply(count);
                    _rt.SafeHostChanged(count);
                }
            }
            catch (Exception ex)
            {
                SolrivelHostLog.Write("badge_failed", ex.GetType().Name);
            }
        }

        // ---- badge scan: background thread + single API hop ------------------

        private void Schedule(int delayMs)
        {
            if (_disposed) return;
            // Change on a disposed timer throws; that race with Dispose is swallowed.
            try { _timer.Change(delayMs, System.Threading.Timeout.Infinite); } catch (Exception) { }
        }

        private void OnTimer()
        {
            if (_disposed) return;
            // Single-flight: only ONE scan hop at a time. Revit's API is
            // single-threaded, so a second hop while the first still sits in
            // Queue.Run would just pile up behind it. If one is in flight, retry
            // shortly instead.
            if (Interlocked.Exchange(ref _scanRunning, 1) != 0)
            {
                Schedule(ScanDelayLinkMs); // retry the freshness pass shortly
                return;
            }
            // Fire-and-forget: ScanAsync catches its own errors and always clears the flag.
            _ = ScanAsync();
        }

        private async Task ScanAsync()
        {
            try
            {
                // Raw rows through the API queue, classification on a worker.
                var ops = _rt.Ops;
                // Only the row read needs the API thread; with no document an empty list comes
                // back and the count stays 0.
                var rows = await _rt.Queue.Run(() => ops.HasDocument
                    ? ops.LinkRows()
                    : (System.Collections.Generic.IReadOnlyList<SolrivelLinkRow>)new System
                        .Collections.Generic.List<SolrivelLinkRow>()).ConfigureAwait(false);
                int count = 0;
                if (rows.Count > 0)
                {
                    // Classification runs on the thread pool so content checks never block the API
                    // thread.
                    count = await Task.Run(() =>
                    {
                        var isFixed = ops.IsFixed;
                        var content = ops.ContentVerdict;
                        return SolrivelLinkClassifier.BadgeCount(rows.Select(
                            r => SolrivelLinkClassifier.Classify(r, isFixed, content)));
                    }).ConfigureAwait(false);
                }
                Volatile.Write(ref _pendingCount, count);
                _scanResultWaiting = true;
            }
            catch (Exception ex)
            {
                SolrivelHostLog.Write("scan_failed", ex.GetType().Name);
            }
            finally
            {
                // Cleared in finally so a failed scan cannot block every later scan.
                Interlocked.Exchange(ref _scanRunning, 0);
            }
        }
    }
}
