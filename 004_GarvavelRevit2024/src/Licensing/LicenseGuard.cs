using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Autodesk.Revit.UI;
using Garvavel.Core.Dwg;
using Garvavel.Core.I18n;
using Garvavel.Core.Licensing;
using Garvavel.Core.Licensing.Server;
using Garvavel.Core.State;
using Garvavel.Revit2024.Telemetry;
using Garvavel.Revit2024.UI;

namespace Garvavel.Revit2024.Licensing
{
    /// <summary>
    /// The license gate in front of every paid command.
    /// <para>
    /// An activated seat passes. A subscription problem is re-checked once and, if it does not heal,
    /// gets the blocked screen with retry, move-seat or sign-in, key and report choices. A trial use is
    /// either counted at once or deferred until the command succeeds, and an exhausted trial gets its
    /// own screen.
    /// </para>
    /// </summary>
    public static class LicenseGuard
    {
        /// <summary>
        /// Returns true when the command may run. With deferCommit, the trial use is charged later
        /// through CommitTrialUse, and only on success.
        /// </summary>
        public static bool Ensure(ExternalCommandData commandData, bool countsAsUse = true, bool deferCommit = false, [CallerMemberName] string commandName = "")
        {
            // A fresh command: a charge recorded by an earlier command is not this command's.
            HostTrialCharges.Reset();
            // A forced grace-period notice is shown before the license decision.
            var f0 = ForcedDialog.Current();
            // A forced grace state shows its notice before the license decision. A real activated
            // seat shows its notice further down, at the activated branch.
            if (f0 == ForcedDialogState.NearExpiry || f0 == ForcedDialogState.NearExpiryCode) ExpiryNoticeUi.MaybeShow();
            // Current() is read again here rather than reusing f0; the forced OfflineExpired state
            // skips the real check and goes straight to the blocked screen.
            if (ForcedDialog.Current() == ForcedDialogState.OfflineExpired)
            {
                LicenseLog.Write("license.forced_dialog", "state=OfflineExpired (GARVAVEL_FORCE_DIALOG is set: a forced dialog, not a real one)");
                var forcedCheck = ForcedDialog.ResultFor(ForcedDialogState.OfflineExpired, ServerLicenseSource.NowForCache());
                return HandleSubscriptionProblem(Process.GetCurrentProcess().MainWindowHandle, forcedCheck, commandName);
            }
            // This is the only path where an activated seat also gets the expiry notice.
            if (LicenseManager.RequireActivated(commandName))
            {
                ExpiryNoticeUi.MaybeShow();
                return true;
            }
            // This first decision does not know about subscription problems or the trial count
            // yet; it only catches commands that are free outright.
            var gateResult = LicenseGate.Decide(activated: false, countsAsUse, deferCommit, false, 0);
            if (gateResult == GateOutcome.Allow)
            {
                // The gate allows outright: nothing to count and nothing to show.
                return true;
            }

            // The owner handle is read only once dialogs may be needed; it may be zero.
            var owner = Process.GetCurrentProcess().MainWindowHandle;
            var check = LicenseManager.Check();

            // Only a subscription problem gets a recheck. A problem that is still there after the
            // recheck gets the blocked screen; any other outcome of the recheck falls through to
            // the trial decision.
            if (check.IsSubscriptionProblem)
            {
                // Re-fetch before the dialog: a renewal that has just landed skips this screen
                // entirely. The dialog stays only for a seat that could not heal.
                check = LicenseManager.RecheckSubscriptionProblem();
                if (check.Activated)
                {
                    LicenseLog.Write("license.selfheal", "command=" + commandName + " seat re-verified without user action");
                    return true;
                }
                if (check.IsSubscriptionProblem) return HandleSubscriptionProblem(owner, check, commandName);
            }

            // isSubscriptionProblem is false here because every case that reaches this line has
            // already been dealt with above.
            var decision = LicenseGate.Decide(activated: false, countsAsUse, deferCommit,
                subscriptionProblem: false, trialRemaining: LicenseManager.TrialRemaining());
            // Both allowing outcomes show the trial notice; only AllowConsumed records a use at
            // this point.
            if (decision == GateOutcome.AllowDeferred || decision == GateOutcome.AllowConsumed)
            {
                // AllowDeferred: the use is committed on success, so the remaining count is shown as is;
                // AllowConsumed records the use now.
                int left = decision == GateOutcome.AllowDeferred
                    ? LicenseManager.TrialRemaining()
                    : LicenseManager.RecordTrialUse();
                LicenseLog.Write("license.trial", $"command={commandName} {(decision == GateOutcome.AllowDeferred ? "deferred (commit on success)" : "use consumed")}; remaining={left}");
                ShowTrialNotice(owner, left);
                return true;
            }

            // Any other outcome, including a trial count that could not be read, goes to the
            // exhausted path, which checks TrialBusy first.
            return HandleTrialExhausted(owner, commandName);
        }

        /// <summary>Pane/WebView gate: blocks without touching Revit command plumbing.</summary>
        public static bool EnsureFromPane(bool countsAsUse = true, bool deferCommit = false, string commandName = "pane")
            => Ensure(null, countsAsUse, deferCommit, commandName);

        /// <summary>
        /// Quiet answer for the local MCP bridge: no dialog, since nobody is watching. The trial use is
        /// deferred until the command succeeds. Never throws: a licensing fault fails closed for that
        /// one request, and the host keeps serving.
        /// </summary>
        public static GateOutcome EnsureSilently([CallerMemberName] string commandName = "")
        {
            // Resets the host trial charges before the check, as Ensure does, so a charge left by
            // an earlier request cannot be credited to this one.
            HostTrialCharges.Reset();
            try
            {
                if (LicenseManager.IsActivated()) return GateOutcome.Allow;
                var check = LicenseManager.Check();
                bool subscriptionProblem = check.IsSubscriptionProblem;
                if (subscriptionProblem)
                {
                    check = LicenseManager.RecheckSubscriptionProblem();
                    if (check.Activated) return GateOutcome.Allow;
                    subscriptionProblem = check.IsSubscriptionProblem;
                }
                // Both flags are fixed: bridge requests always count as a use and always defer the
                // charge until success.
                var outcome = LicenseGate.Decide(false, countsAsUse: true, deferCommit: true, subscriptionProblem, LicenseManager.TrialRemaining());
                LicenseLog.Write("license.silent", $"command={commandName} outcome={outcome}");
                return outcome;
            }
            catch (Exception ex)
            {
                LicenseLog.Write("license.silent", $"command={commandName} failed closed: {ex.GetType().Name}");
                LicDiag.Err("licence_check", "gate", Core.Diagnostics.DiagReason.gate_exception, ex);
                // TransientlyUnknown denies this one request without claiming the trial is
                // exhausted or blocked.
                return GateOutcome.TransientlyUnknown;
            }
        }

        /// <summary>
        /// Call this only after the command succeeds under a deferred gate. Activated seats and
        /// uses already charged by the engine host are skipped inside TrialCommit.
        /// </summary>
        public static void CommitTrialUse([CallerMemberName] string commandName = "")
        {
            bool hostCharged = false;
            int left = 0;
            // A use the engine host already charged is not charged again.
            bool counted = TrialCommit.Commit(
                () => LicenseManager.IsActivated(),
                () => { int c = HostTrialCharges.Take(); hostCharged = c > 0; return c; },
                () => LicenseManager.TrialRemaining(),
                () => { left = LicenseManager.RecordTrialUse(); });
            // Both log lines can be written; either one, both or neither may apply to a single
            // commit.
            if (hostCharged) LicenseLog.Write("license.trial", $"command={commandName} already charged by the engine host");
            if (counted)
                LicenseLog.Write("license.trial", $"command={commandName} use committed on success; remaining={left}");
        }

        /// <summary>
        /// The trial notice: says how many uses are left and offers buying, entering a key, or continuing.
        /// </summary>
        private static void ShowTrialNotice(IntPtr handle, int remaining)
        {
            try
            {
                var result = new VitDialog(L.T("trial.title"))
                    .Head(L.T("trial.left.a") + remaining + L.T("trial.left.b"))
                    .Link(L.T("trial.cta.buy"), L.T("trial.cta.buy.sub"))
                    .Link(L.T("trial.cta.key"), L.T("trial.cta.key.sub"))
                    .PrimaryLink(L.T("trial.cta.continue"), L.T("trial.cta.continue.sub"))
                    .Show(handle);
                // Any other result, including Continue or closing the dialog, leaves the command
                // to run; the notice never stops it.
                if (result == VitResult.Link1) OpenSite();
                else if (result == VitResult.Link2) TryActivate(handle, "trial_notice");
            }
            catch
            {
                // A notice that cannot be shown never stops a paid command.
            }
        }

        /// <summary>
        /// Shows the blocked screen in a loop. Returns true only if the seat activates through a
        /// retry, a move or a key; every other choice ends in false.
        /// </summary>
        private static bool HandleSubscriptionProblem(IntPtr handle, LicenseCheckResult check, string commandName)
        {
            LicenseLog.Write("license.blocked", "command=" + commandName + " reason=" + check.Reason);
            LicDiag.Err("licence_check", "gate", Core.Diagnostics.DiagReason.subscription_problem);

            string title = LicenseMessages.BlockedTitle(check.Reason);
            string body = BlockedBody(check.Reason, check.ValidUntil);

            try
            {
                // The loop runs again only after a failed retry or move; every other choice
                // returns or breaks out.
                while (true)
                {
                    // A seat held by another machine offers moving it here instead of a plain retry.
                    bool moveSeat = LicenseGuardChoices.CanMoveLease(check.Reason);
                    // A needed sign-in offers signing in as the primary choice.
                    bool signInPrimary = check.Reason == "sign_in_needed";
                    var choice = new VitDialog(title)
                        .Head(title)
                        .Text(body)
                        .Link(Core.I18n.L.T("license.blocked.cta.report"), Core.I18n.L.T("license.blocked.cta.report.sub"))
                        .Link(Core.I18n.L.T("trial.cta.key"), Core.I18n.L.T("trial.cta.key.sub"))
                        .PrimaryLink(moveSeat ? Core.I18n.L.T("license.softlanding.cta.move") : signInPrimary ? Core.I18n.L.T("license.softlanding.cta.signin") : Core.I18n.L.T("license.blocked.cta.retry"),
                           moveSeat ? Core.I18n.L.T("license.softlanding.cta.move.sub") : signInPrimary ? Core.I18n.L.T("license.softlanding.cta.signin.sub") : Core.I18n.L.T("license.blocked.cta.retry.sub"))
                        .Show(handle);

                    // Link1 and Link2 follow the order of the Link calls above: report first, then
                    // key.
                    if (choice == VitResult.Link1)
                    {
                        LicenseIssueReporter.ShowAndSend(handle, check.Reason, commandName);
                        return false;
                    }
                    if (choice == VitResult.Link2)
                    {
                        if (TryActivate(handle, commandName)) return true;
                        return false;
                    }
                    // Sign-in takes the primary slot only when moving the seat is not offered,
                    // because moveSeat wins in the button label.
                    if (choice == VitResult.Primary && signInPrimary)
                    {
                        // Hands over to a fresh sign-in without leaving Revit; the command itself does not go on.
                        SignInController.Start(handle);
                        return false;
                    }

                    // [primary] retry or move this seat here; either way the verdict comes back fresh.
                    if (choice != VitResult.Primary) break;
                    if (moveSeat)
                    {
                        // A failed move is only logged; the retry below decides the verdict either
                        // way.
                        var move = ServerLicenseSource.MoveLeaseHere(
                            new HttpLeaseTransport(),
                            Core.Telemetry.InstallIdProvider.Get(),
                            MachineFingerprint.Compute(),
                            LicenseServerConfig.PublicKeys(),
                            DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                            null);
                        LicenseLog.Write("license.softlanding.move", $"command={commandName} result={move}");
                    }
                    // The verdict after a move comes from this fresh retry, not from the move's
                    // own result.
                    var check2 = LicenseManager.RetryNow();
                    LicenseLog.Write("license.blocked.retry", $"command={commandName} activated={check2.Activated} reason={check2.Reason}");
                    if (check2.Activated)
                    {
                        try { GarvavelToast.ShowSuccess(L.T("license.blocked.retry.ok"), handle); }
                        catch { /* no visual: the door still opens */ }
                        return true;
                    }
                    check = check2;
                    // The body is rebuilt from the new reason, because the reason may have changed
                    // since the last pass.
                    body = BlockedBody(check.Reason, check.ValidUntil);
                    // A failed retry says so under the refreshed reason.
                    body = body + "\n\n" + L.T("license.blocked.retry.failed");
                }
            }
            catch (Exception ex)
            {
                LicDiag.Err("licence_check", "gate", Core.Diagnostics.DiagReason.show_failed, ex);
            }

            // This line is reached by a closed or dismissed dialog and by any exception; both deny
            // the command.
            LicenseLog.Write("license.deny", "command=" + commandName + " reason=" + check.Reason);
            return false;
        }

        /// <summary>The blocked screen's body for a reason, naming the device that holds the seat.</summary>
        private static string BlockedBody(string reason, long validUntilSec = 0)
            => LicenseMessages.BlockedBody(reason, LeaseSoftLanding.ActiveDeviceName, validUntilSec);

        /// <summary>
        /// Returns true only when a key is entered successfully through Link3; every other choice,
        /// or an exception, denies the command.
        /// </summary>
        private static bool HandleTrialExhausted(IntPtr handle, string commandName)
        {
            // A trial count that cannot be read right now is not an exhausted trial: say it is busy.
            if (LicenseManager.TrialBusy)
            {
                LicenseLog.Write("license.trial.busy", "command=" + commandName);
                LicDiag.Err("trial", "gate", Core.Diagnostics.DiagReason.trial_busy);
                // A busy trial gets only a toast. No purchase screen is offered, because the trial
                // may not actually be exhausted.
                try { GarvavelToast.Show(Core.I18n.L.T("license.trial.busy"), false, handle, 4000); }
                catch { /* no visual: the command still said no */ }
                return false;
            }

            LicenseLog.Write("license.trial.exhausted", "command=" + commandName);
            LicDiag.Err("trial", "gate", Core.Diagnostics.DiagReason.trial_exhausted);

            try
            {
                var choice = new VitDialog(Core.I18n.L.T("trial.exhausted.title"))
                    .Head(Core.I18n.L.T("trial.exhausted.title"))
                    .Text(Core.I18n.L.T("trial.exhausted.body"))
                    .Link(Core.I18n.L.T("trial.cta.buy"), Core.I18n.L.T("trial.cta.buy.sub"))
                    .Link(Core.I18n.L.T("license.softlanding.cta.signin"), Core.I18n.L.T("license.softlanding.cta.signin.sub"))
                    .Link(Core.I18n.L.T("trial.cta.key"), Core.I18n.L.T("trial.cta.key.sub"))
                    .Link(Core.I18n.L.T("license.blocked.cta.report"), Core.I18n.L.T("license.blocked.cta.report.sub"))
                    .Primary(Core.I18n.L.T("common.close"))
                    .Show(handle);

                // Link1 through Link4 follow the order the links were added: buy, sign in, key,
                // report.
                if (choice == VitResult.Link1)
                {
                    OpenSite();
                    return false;
                }
                if (choice == VitResult.Link2)
                {
                    // Starts a fresh sign-in; the command itself does not go on.
                    SignInController.Start(handle);
                    return false;
                }
                if (choice == VitResult.Link3)
                    return TryActivate(handle, commandName);
                if (choice == VitResult.Link4)
                {
                    LicenseIssueReporter.ShowAndSend(handle, "trial_exhausted", commandName);
                    return false;
                }
            }
            catch (Exception ex)
            {
                LicDiag.Err("trial", "gate", Core.Diagnostics.DiagReason.show_failed, ex);
            }

            LicenseLog.Write("license.deny", "command=" + commandName);
            return false;
        }

        /// <summary>
        /// Returns true only when the activation dialog returns a result. Both a cancelled dialog
        /// and one that fails to open give false.
        /// </summary>
        private static bool TryActivate(IntPtr handle, string commandName)
        {
            ActivationResult? result = null;
            try
            {
                result = ActivationDialog.Show(handle);
            }
            catch (Exception ex)
            {
                LicDiag.Err("licence_check", "activate_dialog", Core.Diagnostics.DiagReason.show_failed, ex);
            }

            if (result == null) return false;

            // A fresh activation supersedes any cached deny from earlier in this session.
            LicenseManager.InvalidateCache();
            // The log records only whether the office and architect names are set, never the names
            // themselves.
            LicenseLog.Write("license.activated",
                $"command={commandName} keyIndex={result.Entry.KeyIndex} " +
                $"office_set={!string.IsNullOrEmpty(result.Entry.OfficeName)} " +
                $"architect_set={!string.IsNullOrEmpty(result.Entry.ArchitectName)}");
            try
            {
                TelemetryService.Instance.Track("license_activated",
                    new Dictionary<string, object> { ["key_index"] = result.Entry.KeyIndex });
            }
            catch
            {
                // Telemetry is not the license; the activation above is already logged.
            }
            return true;
        }

        private static void OpenSite()
        {
            try
            {
                // UseShellExecute opens the default browser; failing to open it is only recorded
                // in diagnostics.
                Process.Start(new ProcessStartInfo("https://shop.example/pricing") { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                LicDiag.Err("licence_check", "open_site", Core.Diagnostics.DiagReason.browser_open_failed, ex);
            }
        }
    }
}
