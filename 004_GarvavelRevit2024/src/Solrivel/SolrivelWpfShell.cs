using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using VitSchedules.Core.Contracts;
using VitSchedules.Core.Infra;

namespace Garvavel.Revit2024.Solrivel
{
    /// <summary>
    /// The live shell of the SOLRIVEL panel: starts the desktop app, opens web links
    /// and writes to the clipboard.
    /// </summary>
    internal sealed class SolrivelWpfShell : ISolrivelShell, ISolrivelReasonShell, ISolrivelIssueShell, ISolrivelToolOpenShell, ISolrivelLinkShell
    {
        readonly string _addinDir;
        readonly ISolrivelIssueShell _issue;
        readonly ISolrivelToolOpenShell _toolOpen;

        public SolrivelWpfShell(string addinDir, ISolrivelIssueShell issue = null, ISolrivelToolOpenShell toolOpen = null)
        {
            _addinDir = addinDir;
            _issue = issue;
            _toolOpen = toolOpen;
        }

        /// <summary>
        /// No handler means the surface the owner parameterised has not been wired in
        /// this build, which is a refusal to show, never a reason to assume that the
        /// thing it would have opened does not exist.
        /// </summary>
        public Result<Unit> OpenTool(string openId)
        {
            // Failure result rather than an exception, so the page can show a localised refusal.
            if (_toolOpen == null) return Result.Failure("solrivel.toolopen.unavailable", L.T("solrivel.toolopen.unavailable"));
            return _toolOpen.OpenTool(openId);
        }

        /// <summary>
        /// No handler means the issue window is not this shell's to open in this
        /// build — a refusal to show, never a reason to pretend something shipped.
        /// </summary>
        public Result<Unit> OpenIssueReport()
        {
            if (_issue == null) return Result.Failure("solrivel.issue.unavailable", L.T("solrivel.issue.unavailable"));
            return _issue.OpenIssueReport();
        }

        public bool DesktopAppRunning()
        {
            Process[] hits = null;
            // Matches by process name only; every returned Process holds a handle and is disposed
            // even when the count throws.
            try { hits = Process.GetProcessesByName("Solrivel.Desktop"); return hits.Length > 0; }
            finally { if (hits != null) foreach (var p in hits) { try { p.Dispose(); } catch (Exception) { } } }
        }

        public bool OpenUrl(string url)
        {
            // Only absolute https links are opened; anything else returns false and is logged
            // without the address.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var parsed) || parsed.Scheme != Uri.UriSchemeHttps)
            {
                SolrivelHostLog.Write("open_url_refused");   // never the URL itself
                return false;
            }
            try
            {
                // UseShellExecute hands the link to the user's default browser; without it
                // Process.Start on a URL fails on .NET.
                var psi = new ProcessStartInfo(parsed.AbsoluteUri) { UseShellExecute = true };
                Process.Start(psi)?.Dispose();
                return true;
            }
            catch (Exception ex)
            {
                SolrivelHostLog.Write("open_url_refused", ex.GetType().Name);
                return false;
            }
        }

        /// <summary>
        /// Copies on the UI thread; a COM failure is retried once after 50 ms.
        /// </summary>
        public bool CopyToClipboard(string text)
        {
            // Returns false when no UI dispatcher exists; true means only that the copy was
            // queued, not that it succeeded.
            if (!SolrivelUiThread.IsReady) return false;
            SolrivelUiThread.Post(() => TryCopy(text, mayRetry: true));
            return true;
        }

        static void TryCopy(string text, bool mayRetry)
        {
            DispatcherTimer timer;
            // Null text is copied as an empty string rather than throwing.
            try { Clipboard.SetText(text ?? ""); }
            catch (COMException)
            {
                // The retry runs with mayRetry false, so at most two attempts are made and the
                // second failure is logged.
                if (!mayRetry) { SolrivelHostLog.Write("clipboard_failed", "COMException"); return; }
                timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
                // Stopped inside the tick so the timer fires only once.
                timer.Tick += (_, __) => { timer.Stop(); TryCopy(text ?? "", mayRetry: false); };
                timer.Start();
            }
            catch (Exception ex) { SolrivelHostLog.Write("clipboard_failed", ex.GetType().Name); }
        }

        public Result<Unit> OpenLinkModel(RevitModelIdentity model, string projectFolder)
        {
            var start = SolrivelDesktopApp.LinkModelStart(_addinDir, model, projectFolder, null);
            // A null start info means the desktop app could not be located, reported as missing
            // rather than as a start failure.
            if (start == null) return Result.Failure("solrivel.host.desktop_missing", Garvavel.Core.I18n.L.T("solrivel.host.desktop_missing"));
            try { Process.Start(start)?.Dispose(); return Result.Success(); }
            catch (Exception ex) { return Result.Failure("failed", Garvavel.Core.I18n.L.T("solrivel.host.desktop_start_failed"), ex.GetType().Name); }
        }

        public Result<Unit> OpenEngineSetup() => Open(null);
        public Result<Unit> OpenEngineSetup(string reason) => Open(reason);
        Result<Unit> Open(string reason)
        {
            var start = SolrivelDesktopApp.EngineSetupStart(_addinDir, reason, null);
            if (start == null) return Result.Failure("solrivel.host.desktop_missing", Garvavel.Core.I18n.L.T("solrivel.host.desktop_missing"));
            try { Process.Start(start)?.Dispose(); return Result.Success(); }
            catch (Exception ex) { return Result.Failure("failed", Garvavel.Core.I18n.L.T("solrivel.host.desktop_start_failed"), ex.GetType().Name); }
        }
    }
}
