using System.Windows.Threading;
using Garvavel.Core.I18n;
using Garvavel.Core.Licensing.Server;
using Garvavel.Core.State;
using Garvavel.Revit2024.UI;

namespace Garvavel.Revit2024.Licensing;

/// <summary>
/// The whole browser sign-in interaction. A wait window is shown while the
/// browser does the provider login and the code exchange
/// (<see cref="Garvavel.Core.Licensing.SignIn.BrowserSignIn"/>) on a background
/// task. If the server reports the seat as held on another device, the user is
/// asked on the UI thread before it is replaced; a silent replace could kick
/// the account's real owner off a seat. Only one sign-in runs at a time.
/// </summary>
internal static class SignInController
{
    /// <summary>
    /// Gate guards _cts and _win together; a non-null _cts means a sign-in is in progress.
    /// </summary>
    private static readonly object Gate = new();
    private static CancellationTokenSource? _cts;
    private static SignInWaitWindow? _win;

    public static void Start(nint owner, string? provider = null, System.Action? onSignedIn = null)
    {
        CancellationTokenSource cts;
        SignInWaitWindow win;
        lock (Gate)
        {
            // A sign-in is already running: bring its wait window forward instead.
            if (_cts is not null)
            {
                // Activate can throw if the window is closing between Finish clearing state and
                // closing it; the second click is then simply ignored.
                try { _win?.Activate(); } catch { /* window already closing */ }
                return;
            }
            // The new token source and window are published inside the lock, so two rapid starts
            // cannot both begin a flow.
            cts = _cts = new CancellationTokenSource();
            win = _win = new SignInWaitWindow(owner, () =>
            {
                // The wait window's cancel button cancels this flow's token; a second click after
                // cancellation is ignored.
                try { cts.Cancel(); } catch { /* already cancelled */ }
            });
        }
        win.Show();

        // In-place replace prompt for "held_elsewhere". Runs on the UI thread; the
        // flow is on a background task and awaits it back.
        var disp = win.Dispatcher;
        // Written on the background task by the exchange callback and read in Finish after
        // BeginInvoke marshals back to the UI thread.
        SignInResult? stored = null;
        var flow = new Garvavel.Core.Licensing.SignIn.BrowserSignIn(
            listen: () => new Garvavel.Core.Licensing.SignIn.LoopbackCallback(),
            openBrowser: url =>
            {
                // Native default browser first; show the link only if that fails.
                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
                }
                catch
                {
                    // The link is shown on the UI thread, then the exception is rethrown so the
                    // flow still sees that the browser did not open.
                    disp.BeginInvoke(new System.Action(() => win.ShowUrl(url)));
                    throw;
                }
            },
            utcNow: () => DateTime.UtcNow,
            log: (k, v) => GarvavelLog.Write(k, v));

        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            Garvavel.Core.Licensing.SignIn.BrowserSignInResult r;
            try
            {
                // The machine name is passed as the device name, which the server can later report
                // when the seat is held elsewhere.
                r = await flow.RunAsync(System.Environment.MachineName,
                    (code, verifier) => Garvavel.Core.Licensing.Server.ServerLicenseSource
                        .SignInExchange(verifier,
                            res => stored = res,
                            name => AskReplace(disp, owner, name))(code),
                    cts.Token, provider).ConfigureAwait(false);
            }
            catch (System.Exception ex)
            {
                GarvavelLog.Write("revit_signin_failed", ex.GetType().Name);
                Garvavel.Core.Licensing.LicDiag.Err("sign_in", "run",
                    Garvavel.Core.Diagnostics.DiagReason.sign_in_failed, ex);
                r = new Garvavel.Core.Licensing.SignIn.BrowserSignInResult
                {
                    Outcome = Garvavel.Core.Licensing.SignIn.BrowserSignInOutcome.ExchangeFailed,
                    Message = L.T("license.signin.failed"),
                };
            }
            // Finish always runs on the UI thread, whether the flow completed, timed out, was
            // cancelled or threw.
            disp.BeginInvoke(new System.Action(() => Finish(win, owner, r, stored, onSignedIn)));
        });
    }

    /// <summary>
    /// Called from the background task; Invoke blocks it until the user answers, and any failure,
    /// including a shut-down dispatcher, counts as "do not replace".
    /// </summary>
    private static bool AskReplace(System.Windows.Threading.Dispatcher disp, nint owner, string name)
    {
        try
        {
            // The themed confirm dialog, never a MessageBox.
            return disp.Invoke(() => VitDialog.Confirm(
                owner,
                "Garvavel",
                L.T("license.devicelimit.title"),
                L.T("license.devicelimit.yes"),
                L.T("license.devicelimit.no"),
                L.T("license.devicelimit.body").Replace("{name}", name)));
        }
        catch { return false; }
    }

    private static void Finish(SignInWaitWindow win, nint owner, Garvavel.Core.Licensing.SignIn.BrowserSignInResult r,
        SignInResult? stored, System.Action? onSignedIn)
    {
        // State is cleared before anything else so a new sign-in can start even if closing the
        // window or the dialogs below throw.
        lock (Gate) { _cts = null; _win = null; }
        try { win.Close(); } catch { /* shutting down */ }

        // On the common path the outcome is already clear from the Account
        // banner, and a modal dialog would only block someone who signed in
        // while a drawing is open. A toast says it happened.
        try
        {
            switch (r.Outcome)
            {
                case Garvavel.Core.Licensing.SignIn.BrowserSignInOutcome.Completed:
                    GarvavelLog.Write("revit_signin_complete", $"result={stored}");
                    // Lease renewal starts only after a completed sign-in; a failure here must not
                    // stop the account button refresh or the toast.
                    try { Garvavel.Core.Licensing.Server.ServerLicenseSource.BeginLeaseRenewal(); }
                    catch { /* lease attempt is best-effort */ }
                    GarvavelApp.RefreshAccountButton();
                    // Signed in, but the seat is held on another device: explain it.
                    if (stored == SignInResult.HeldElsewhere)
                    {
                        // Held elsewhere is still reported as Completed, so the blocked
                        // explanation replaces the success toast and onSignedIn is not run.
                        VitDialog.Info(owner, "Garvavel", L.T("license.signin.cta"),
                            Garvavel.Core.Licensing.LicenseMessages.BlockedBody("held_elsewhere", Garvavel.Core.Licensing.Server.LeaseSoftLanding.ActiveDeviceName),
                            L.T("common.close"));
                    }
                    else
                    {
                        GarvavelToast.ShowSuccess(L.T("license.signin.done"), owner);
                        // The command the user asked for carries on, on top of the
                        // toast rather than on top of a dialog.
                        try { onSignedIn?.Invoke(); }
                        catch (System.Exception ex) { GarvavelLog.Write("revit_signin_continue_failed", ex.GetType().Name); }
                    }
                    break;
                // A user cancel needs no message; the user already knows.
                case Garvavel.Core.Licensing.SignIn.BrowserSignInOutcome.Canceled:
                    break;
                default:
                    // TimedOut / Failed: say it here so the command the user asked
                    // for does not just die.
                    VitDialog.Info(owner, "Garvavel", L.T("license.signin.cta"), r.Message, L.T("common.close"));
                    break;
            }
        }
        catch (System.Exception ex)
        {
            GarvavelLog.Write("revit_signin_ui_failed", ex.GetType().Name);
            Garvavel.Core.Licensing.LicDiag.Err("sign_in", "finish",
                Garvavel.Core.Diagnostics.DiagReason.sign_in_ui_failed, ex);
        }
    }
}
