/*
 * Runs a browser sign-in while showing a modeless wait window, with at most one sign-in at a time.
 * Start creates the cancellation source and window under Gate, opens the account URL through
 * BrowserSignIn, and awaits the code exchange on a thread-pool task. The exchange stores its
 * SignInResult and can ask on the UI thread whether to replace another device. The result is
 * marshalled back to the window's dispatcher, where Finish clears the shared state, closes the
 * window and shows the outcome.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Threading;
using Garvavel.Core.Diagnostics;
using Garvavel.Core.Licensing;
using Garvavel.Core.Licensing.Server;
using Garvavel.Core.Licensing.SignIn;
using Garvavel.Core.State;
using Garvavel.Revit2024.UI;

namespace Garvavel.Revit2024.Licensing
{
    internal static class SignInController
    {
        private static readonly object Gate = new object();
        /// <summary>
        /// Non-null while a sign-in is in progress; it is the single-flight flag checked by Start
        /// and cleared by Finish.
        /// </summary>
        private static CancellationTokenSource _cts;
        // The modeless countdown window.
        private static SignInWaitWindow _win;

        public static void Start(IntPtr owner, string provider = null, Action onSignedIn = null)
        {
            CancellationTokenSource cts;
            SignInWaitWindow win;
            lock (Gate)
            {
                if (_cts != null)
                {
                    // Already waiting: just bring the countdown window forward, don't open another.
                    try { _win?.Activate(); } catch { }
                    return;
                }
                cts = _cts = new CancellationTokenSource();
                // Closing or cancelling the window cancels the token that is passed to RunAsync.
                win = _win = new SignInWaitWindow(owner, () => { try { cts.Cancel(); } catch { } });
            }

            win.Show(); // modeless, stays until exchange returns or user cancels/closes

            // The dispatcher is captured here because later callbacks run off the UI thread.
            Dispatcher disp = win.Dispatcher;
            // Written by the exchange callback on the background task, then read by Finish.
            SignInResult? stored = null;

            BrowserSignIn flow = new BrowserSignIn(
                () => new LoopbackCallback(),
                url =>
                {
                    // Opens the account URL in the default browser.
                    try
                    {
                        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                    }
                    catch
                    {
                        // Keep the instruction window, show the URL there and surface the failure.
                        disp.BeginInvoke((Action)(() => win.ShowUrl(url)));
                        // Rethrown so the sign-in flow sees the failure to open the browser.
                        throw;
                    }
                },
                () => DateTime.UtcNow,
                (prefix, detail) => GarvavelLog.Write(prefix, detail));

            System.Threading.Tasks.Task.Run(async () =>
            {
                BrowserSignInResult r;
                try
                {
                    // Each exchange wraps the verifier into a ServerLicenseSource callback, then
                    // invokes it with the received code.
                    r = await flow.RunAsync(
                        Environment.MachineName,
                        (code, verifier) =>
                            ServerLicenseSource.SignInExchange(verifier,
                                res => stored = res,
                                name => AskReplace(disp, owner, name)).Invoke(code),
                        cts.Token,
                        provider).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    GarvavelLog.Write("revit_signin_failed", ex.GetType().Name);
                    LicDiag.Err(DiagCategory.SignIn, "run", DiagReason.SignInStateMissing, ex);
                    // Any exception becomes a WrongState result with a generic message, so Finish
                    // still runs and releases the single-flight state.
                    r = new BrowserSignInResult { Outcome = BrowserSignInOutcome.WrongState, Message = Garvavel.Core.I18n.L.T("license.signin.failed") };
                }
                disp.BeginInvoke((Action)(() => Finish(win, owner, r, stored, onSignedIn)));
            });
        }

        /// <summary>
        /// Asks on the UI thread whether to replace the device that already holds the licence.
        /// </summary>
        private static bool AskReplace(Dispatcher disp, IntPtr owner, string name)
        {
            bool r;
            try
            {
                // Invoke blocks the background task until the user answers; any exception counts
                // as declining the replacement.
                r = disp.Invoke(() => VitDialog.Confirm(owner, "Garvavel", Garvavel.Core.I18n.L.T("license.devicelimit.title"),
                    Garvavel.Core.I18n.L.T("license.devicelimit.yes"),
                    Garvavel.Core.I18n.L.T("license.devicelimit.no"),
                    Garvavel.Core.I18n.L.T("license.devicelimit.body").Replace("{name}", name)));
            }
            catch { r = false; }
            return r;
        }
        private static void Finish(SignInWaitWindow win, IntPtr owner, BrowserSignInResult r,
            SignInResult? stored, Action onSignedIn)
        {
            // Cleared first, so a new Start can proceed even if closing the window or the dialogs
            // below throw.
            lock (Gate) { _cts = null; _win = null; }
            // Close the wait window first so the result dialog/toast stacks cleanly.
            try { win.Close(); } catch { }
            try
            {
                switch (r.Outcome)
                {
                    case BrowserSignInOutcome.Success:
                        GarvavelLog.Write("revit_signin_complete", "result=" + stored);
                        // Lease renewal failures are swallowed so the rest of the success path
                        // still runs.
                        try { ServerLicenseSource.BeginLeaseRenewal(); } catch { }
                        GarvavelApp.RefreshAccountButton();
                        // HeldElsewhere still arrives as Success from the flow, but it shows the
                        // blocked dialog naming the active device and does not run onSignedIn.
                        if (stored == SignInResult.HeldElsewhere)
                            VitDialog.Info(owner, "Garvavel", Garvavel.Core.I18n.L.T("license.signin.cta"),
                                LicenseMessages.BlockedBody("held_elsewhere", LeaseSoftLanding.ActiveDeviceName), Garvavel.Core.I18n.L.T("common.close"));
                        else
                        {
                            GarvavelToast.ShowSuccess(Garvavel.Core.I18n.L.T("license.signin.done"), owner, 3000);
                            // The continuation runs only after a plain success; its exceptions are
                            // logged by type name only.
                            try { onSignedIn?.Invoke(); }
                            catch (Exception ex) { GarvavelLog.Write("revit_signin_continue_failed", ex.GetType().Name); }
                        }
                        break;
                    case BrowserSignInOutcome.Cancelled:
                        // Silent.
                        break;
                    // Every outcome other than Success and Cancelled shows the result's own
                    // message.
                    default:
                        VitDialog.Info(owner, "Garvavel", Garvavel.Core.I18n.L.T("license.signin.cta"), r.Message, Garvavel.Core.I18n.L.T("common.close"));
                        break;
                }
            }
            catch (Exception ex)
            {
                GarvavelLog.Write("revit_signin_ui_failed", ex.GetType().Name);
                LicDiag.Err(DiagCategory.SignIn, "finish", DiagReason.LicensingResultError, ex);
            }
        }
    }
}
