/*
 * Carries out the shell commands offered to the pane. Tool and issue requests go to optional
 * injected shells, and a localized failure comes back when none was given. OpenUrl accepts only
 * absolute https addresses before handing them to the shell. Clipboard writes are posted to the UI
 * thread, with one retry after 50 ms on a COMException. Desktop-app launches take their start info
 * from SolrivelDesktopApp and report a null start info or a start exception as a Result failure
 * rather than throwing.
 */
using System;
using System.Diagnostics;
using System.Windows;
using VitSchedules.Core.Contracts;
using Garvavel.Core.I18n;

namespace Garvavel.Revit2024.Solrivel;

// Fixed desktop dispatch for the shell commands the reason card offers. Every
// desktop target is the literal Solrivel.Desktop app; the URL is exact https and
// nothing arbitrary is ever handed to the OS.
internal sealed class SolrivelWpfShell : ISolrivelShell, ISolrivelReasonShell, ISolrivelIssueShell, ISolrivelToolOpenShell, ISolrivelLinkShell
{
    private readonly string _addinDir;
    private readonly ISolrivelIssueShell? _issue;
    private readonly ISolrivelToolOpenShell? _toolOpen;

    public SolrivelWpfShell(string addinDir, ISolrivelIssueShell? issue = null, ISolrivelToolOpenShell? toolOpen = null)
    {
        _addinDir = addinDir;
        _issue = issue;
        _toolOpen = toolOpen;
    }

    /// <summary>
    /// With no tool-open shell injected, the call returns a failure carrying the unavailable key
    /// instead of throwing.
    /// </summary>
    public Result<Unit> OpenTool(string openId)
        => _toolOpen is null
            ? Result.Failure("solrivel.toolopen.unavailable", VitSchedules.Core.Infra.L.T("solrivel.toolopen.unavailable"))
            : _toolOpen.OpenTool(openId);

    public Result<Unit> OpenIssueReport()
        => _issue is null
            ? Result.Failure("solrivel.issue.unavailable", VitSchedules.Core.Infra.L.T("solrivel.issue.unavailable"))
            : _issue.OpenIssueReport();

    public bool DesktopAppRunning()
    {
        Process[]? processes = null;
        try
        {
            processes = Process.GetProcessesByName("Solrivel.Desktop");
            return processes.Length > 0;
        }
        finally
        {
            // Each returned Process holds an OS handle, so all of them are disposed once counted.
            // A dispose error on one does not stop the rest.
            if (processes is not null)
                foreach (Process p in processes)
                    try { p.Dispose(); } catch (Exception _) { }
        }
    }

    public bool OpenUrl(string url)
    {
        // Relative strings and every scheme other than https are refused and logged, so an http or
        // file address is never started.
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? parsed)
            || parsed.Scheme != Uri.UriSchemeHttps)
        {
            SolrivelHostLog.Write("open_url_refused");
            return false;
        }

        try
        {
            var info = new ProcessStartInfo(parsed.AbsoluteUri) { UseShellExecute = true };
            // Shell execute hands the address to the default handler. Any returned Process is
            // disposed at once, since nothing tracks it.
            Process.Start(info)?.Dispose();
            return true;
        }
        catch (Exception error)
        {
            SolrivelHostLog.Write("open_url_refused", error.GetType().Name);
            return false;
        }
    }

    // The clipboard is an STA resource that may be locked by another process;
    // one short retry, then a diagnosable failure instead of an exception.
    public bool CopyToClipboard(string text)
    {
        if (!SolrivelUiThread.IsReady) return false;
        // The return value means the copy was queued, not that it succeeded; a failed copy is only
        // logged.
        SolrivelUiThread.Post(() => TryCopy(text, mayRetry: true));
        return true;
    }

    private static void TryCopy(string text, bool mayRetry)
    {
        try
        {
            System.Windows.Clipboard.SetText(text ?? "");
        }
        catch (System.Runtime.InteropServices.COMException)
        {
            {
                if (!mayRetry)
                {
                    SolrivelHostLog.Write("clipboard_failed", "COMException");
                    return;
                }

                // The retry runs later on the same dispatcher through a timer, so the UI thread is
                // not blocked. Passing mayRetry false keeps a still-locked clipboard to one log
                // entry rather than a loop.
                var timer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(50),
                };
                timer.Tick += (_, _) => { timer.Stop(); TryCopy(text ?? "", mayRetry: false); };
                timer.Start();
            }
        }
        catch (Exception error)
        {
            SolrivelHostLog.Write("clipboard_failed", error.GetType().Name);
        }
    }

    public Result<Unit> OpenLinkModel(RevitModelIdentity model, string projectFolder)
    {
        ProcessStartInfo? info = SolrivelDesktopApp.LinkModelStart(_addinDir, model, projectFolder);
        // A null start info from SolrivelDesktopApp is reported as the desktop_missing failure.
        if (info is null)
            return Result.Failure("solrivel.host.desktop_missing", L.T("solrivel.host.desktop_missing"));
        try
        {
            Process.Start(info)?.Dispose();
            return Result.Success();
        }
        catch (Exception error)
        {
            // The failure keeps the exception type name as its detail, and the message stays
            // localized.
            return Result.Failure("failed", L.T("solrivel.host.desktop_start_failed"), error.GetType().Name);
        }
    }

    /// <summary>
    /// The parameterless overload behaves exactly like passing a null reason.
    /// </summary>
    public Result<Unit> OpenEngineSetup() => Open(null);

    public Result<Unit> OpenEngineSetup(string? reason) => Open(reason);

    private Result<Unit> Open(string? reason)
    {
        ProcessStartInfo? info = SolrivelDesktopApp.EngineSetupStart(_addinDir, reason);
        if (info is null)
            return Result.Failure("solrivel.host.desktop_missing", L.T("solrivel.host.desktop_missing"));
        try
        {
            Process.Start(info)?.Dispose();
            return Result.Success();
        }
        catch (Exception error)
        {
            return Result.Failure("failed", L.T("solrivel.host.desktop_start_failed"), error.GetType().Name);
        }
    }
}
