/*
 * Keeps the pane's model location, theme and ribbon badge in step with Revit. Document, view and
 * link events set flags and arm a one-shot timer. The timer starts at most one scan at a time; the
 * scan reads link rows through the runtime's queue, classifies them on the thread pool and stores
 * a badge count. The timer and scan threads never touch the pane or badge directly. Instead,
 * OnIdling consumes the dirty, badge and scan-result flags and applies them. Subscribe follows
 * construction, and Dispose detaches every handler and stops the timer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Garvavel.Core.State;
using Garvavel.Revit2024.Dwg;

namespace Garvavel.Revit2024.Solrivel
{
    internal sealed class SolrivelRevitEvents : IDisposable
    {
        /// <summary>
        /// Timer delays are in milliseconds. Open, close and view changes wait 400, while added
        /// links wait 1500. Only the first 200 added element ids are inspected.
        /// </summary>
        private const Int32 ScanDelayOpenMs = 400;
        private const Int32 ScanDelayLinkMs = 1500;
        private const Int32 MaxAddedChecked = 200;

        private readonly UIControlledApplication _app;
        private readonly SolrivelHostRuntime _rt;
        /// <summary>
        /// A single one-shot timer whose due time is reset by every Schedule call, so a burst of
        /// events yields one scan. For example, an open at 0 ms arms 400, a view change at 100 ms
        /// re-arms it, and the scan fires at 500 ms.
        /// </summary>
        private readonly Timer _timer;
        /// <summary>
        /// These flags are written by event, timer and scan threads and cleared in OnIdling. They
        /// are volatile so each thread sees the latest value.
        /// </summary>
        private volatile Boolean _dirty;
        private volatile Boolean _badgeReapplyPending;
        private volatile Boolean _scanResultWaiting;
        private volatile Boolean _disposed;
        private Int32 _lastBadgeCount;
        private Int32 _scanRunning;
        private readonly SolrivelActiveDocumentTracker _activeDoc = new SolrivelActiveDocumentTracker();

        public SolrivelRevitEvents(UIControlledApplication app, SolrivelHostRuntime rt)
        {
            _app = app;
            _rt = rt;
            _timer = new Timer(_ => OnTimer(), null, Timeout.Infinite, Timeout.Infinite);
        }

        public void Subscribe()
        {
            _app.ControlledApplication.DocumentOpened += OnDocumentOpened;
            _app.ControlledApplication.DocumentClosed += OnDocumentClosed;
            _app.ControlledApplication.DocumentChanged += OnDocumentChanged;
            _app.ViewActivated += OnViewActivated;
            _app.ThemeChanged += OnThemeChanged;
            _app.Idling += OnIdling;
        }

        public void Dispose()
        {
            // Set first so that timer and idle callbacks already on their way return early.
            _disposed = true;
            try { _app.ControlledApplication.DocumentOpened -= OnDocumentOpened; } catch (Exception) { }
            try { _app.ControlledApplication.DocumentClosed -= OnDocumentClosed; } catch (Exception) { }
            try { _app.ControlledApplication.DocumentChanged -= OnDocumentChanged; } catch (Exception) { }
            try { _app.ViewActivated -= OnViewActivated; } catch (Exception) { }
            try { _app.ThemeChanged -= OnThemeChanged; } catch (Exception) { }
            try { _app.Idling -= OnIdling; } catch (Exception) { }
            try { _timer.Dispose(); } catch (Exception) { }
        }

        private void OnDocumentOpened(Object sender, DocumentOpenedEventArgs e)
        {
            _dirty = true;
            Schedule(ScanDelayOpenMs);
        }

        private void OnDocumentClosed(Object sender, DocumentClosedEventArgs e)
        {
            _dirty = true;
            Schedule(ScanDelayOpenMs);
        }

        private void OnViewActivated(Object sender, ViewActivatedEventArgs e)
        {
            try
            {
                if (sender is UIApplication uiApp)
                    _rt.Host.Location = SolrivelRevitOps.LocationOf(uiApp.ActiveUIDocument?.Document);
            }
            catch (Exception)
            {
            }
            _dirty = true;
            Schedule(ScanDelayOpenMs);
        }

        /// <summary>
        /// Only a newly added linked ImportInstance triggers a scan, and it does so without setting
        /// _dirty. If more than 200 ids are added, a link beyond the 200th is not seen. Errors are
        /// swallowed.
        /// </summary>
        private void OnDocumentChanged(Object sender, DocumentChangedEventArgs e)
        {
            try
            {
                var doc = e.GetDocument();
                foreach (var id in e.GetAddedElementIds().Take(MaxAddedChecked))
                {
                    if (doc.GetElement(id) is Autodesk.Revit.DB.ImportInstance ii && ii.IsLinked)
                    {
                        Schedule(ScanDelayLinkMs);
                        return;
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private void OnThemeChanged(Object sender, ThemeChangedEventArgs e)
        {
            try
            {
                // The theme is applied at once. The badge is reapplied now and again on the next
                // idle tick through _badgeReapplyPending.
                var theme = SolrivelHostRuntime.CurrentTheme();
                _rt.Host.Theme = theme;
                _rt.View.ApplyTheme(theme);
                _rt.SafeHostChanged(-1);
                _rt.Badge.Reapply();
                _badgeReapplyPending = true;
            }
            catch (Exception error)
            {
                SolrivelHostLog.Write("badge_failed", error.GetType().Name);
            }
        }

        private void OnIdling(Object sender, IdlingEventArgs e)
        {
            if (_disposed)
                return;
            try
            {
                // Each tick derives a key from the active document's path and title. When the
                // tracker reports that the key changed, the state is marked dirty.
                var doc = (sender as UIApplication)?.ActiveUIDocument?.Document;
                String? key = null;
                if (doc != null)
                {
                    String path = "";
                    String title = "";
                    try { path = doc.PathName ?? ""; } catch (Exception) { }
                    try { title = doc.Title ?? ""; } catch (Exception) { }
                    key = SolrivelActiveDocumentTracker.KeyOf(path, title);
                }
                if (_activeDoc.Changed(key))
                    _dirty = true;
            }
            catch (Exception)
            {
            }
            if (!_dirty && !_badgeReapplyPending && !_scanResultWaiting)
                return;
            try
            {
                // Each flag is cleared before its work runs, so a flag set again by another thread
                // during that work is kept for the next tick.
                if (_dirty)
                {
                    _dirty = false;
                    _rt.Host.Location = SolrivelRevitOps.LocationOf((sender as UIApplication)?.ActiveUIDocument?.Document);
                    // left the DWG-link page with a banner up → agent already fixed it
                    // via MCP; the agent runs off-thread so it can't self-clear
                    // without this Revit idle tick.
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
                    // Volatile.Read pairs with the Volatile.Write in ScanAsync, which writes the
                    // count before raising _scanResultWaiting.
                    var count = Volatile.Read(ref _lastBadgeCount);
                    _rt.Badge.Apply(count);
                    _rt.SafeHostChanged(count);
                }
            }
            catch (Exception error)
            {
                SolrivelHostLog.Write("badge_failed", error.GetType().Name);
            }
        }

        private void Schedule(Int32 delayMs)
        {
            if (_disposed)
                return;
            try
            {
                // Fires once, with no period. After the timer is disposed, Change throws, and that
                // exception is swallowed.
                _timer.Change(delayMs, Timeout.Infinite);
            }
            catch (Exception)
            {
            }
        }

        private void OnTimer()
        {
            if (_disposed)
                return;
            // If a scan already holds the guard, the timer is re-armed with the longer delay
            // instead of starting a second scan alongside it.
            if (Interlocked.Exchange(ref _scanRunning, 1) != 0)
            {
                Schedule(ScanDelayLinkMs);
                return;
            }
            _ = ScanAsync();
        }

        private async Task ScanAsync()
        {
            try
            {
                var ops = _rt.Ops;
                // Rows come through the queue; with no document open the list is empty and the
                // count stays 0.
                var rows = await _rt.Queue.Run(() =>
                    ops.HasDocument ? ops.LinkRows() : (IReadOnlyList<SolrivelLinkRow>)new List<SolrivelLinkRow>(), default).ConfigureAwait(false);

                Int32 count = 0;
                if (rows.Count > 0)
                {
                    count = await Task.Run(() =>
                    {
                        // The delegates are taken once per scan. Each IsFixed read builds a new
                        // cache, so one getter call serves all rows.
                        Func<String, Boolean> isFixed = ops.IsFixed;
                        Func<String, String?> content = ops.ContentVerdict;
                        return SolrivelLinkClassifier.BadgeCount(rows.Select(r => SolrivelLinkClassifier.Classify(r, isFixed, content)));
                    }).ConfigureAwait(false);
                }

                Volatile.Write(ref _lastBadgeCount, count);
                // The flag is set after the count is written, so the idle handler sees the new
                // count once it sees the flag.
                _scanResultWaiting = true;
            }
            catch (Exception error)
            {
                SolrivelHostLog.Write("scan_failed", error.GetType().Name);
            }
            finally
            {
                // The guard is released in finally so that a failed scan does not block later
                // ones.
                Interlocked.Exchange(ref _scanRunning, 0);
            }
        }

    }
}
