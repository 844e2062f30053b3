using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Garvavel.Core.I18n;
using Garvavel.Core.Licensing;
using Garvavel.Core.Licensing.Server;
using Garvavel.Core.State;
using Garvavel.Core.Telemetry;
using Garvavel.Revit2024.Telemetry;
using Garvavel.Revit2024.UI;
using CoreDiagnostics = Garvavel.Core.Diagnostics;
using RevitTaskDialog = Autodesk.Revit.UI.TaskDialog;
using HostUIApplication = Autodesk.Revit.UI.UIApplication;
using RevitActiveModal = Autodesk.Revit.UI.ExternalCommandData;

namespace Garvavel.Revit2024.Licensing
{
    /// <summary>
    /// The pre-command license gate. The decision itself lives in Core (<c>LicenseGate.Decide</c>):
    /// no valid key and a trial left means the command runs AND offers the key; no trial left
    /// means denial with a path to a key; a key that cannot be verified denies and OFFERS the key.
    /// Nothing in this class ever guesses a verdict the manager did not produce.
    /// </summary>
    public static class LicenseGuard
    {
        /// <summary>
        /// Gate a command before it runs. Returns <c>true</c> to let the command run, <c>false</c>
        /// to abort it. By default every command counts a use and commits it up front; a command
        /// hosting its own drawing passes <c>deferCommit: true</c>.
        /// </summary>
        public static bool Ensure(RevitActiveModal commandData,
            bool countsAsUse = true, bool deferCommit = false,
            [CallerMemberName] string commandName = "")
        {
            // Cleared first so that charges left from an earlier command cannot be counted against
            // this one.
            HostTrialCharges.Reset();                        // a fresh command; the one deferred charge happens AT its finish line (TrialCommit)
            var forced = ForcedDialog.Current();
            // The forced expiry notices show even without activation; MaybeShow's once-per-session
            // flag keeps the later call at the valid-license step from showing them twice.
            if (forced == ForcedDialogState.ServerAboutToExpire || forced == ForcedDialogState.ServerExpired)
                ExpiryNoticeUi.MaybeShow();
            // The forced offline-expired state takes its own branch before the activation check,
            // so it stays reachable on a machine that holds the product.
            if (ForcedDialog.Current() == ForcedDialogState.OfflineExpired)
            {
                LicenseLog.Write("license.forced_dialog", "state=OfflineExpired (GARVAVEL_FORCE_DIALOG is set: a forced dialog, not a real one)");
                var forcedCheck = ForcedDialog.ResultFor(ForcedDialogState.OfflineExpired, Garvavel.Core.Licensing.Server.ServerLicenseSource.NowForCache());
                return HandleSubscriptionProblem(Process.GetCurrentProcess().MainWindowHandle, forcedCheck, commandName);
            }
            // An activated product runs without the trial logic, but may still owe an expiry
            // notice.
            if (LicenseManager.RequireActivated(commandName))
            {
                ExpiryNoticeUi.MaybeShow();                   // valid: may still owe the expiry notice
                return true;
            }

            // This first decision is made with zero trial remaining and no subscription problem,
            // so a Run here does not depend on the trial count.
            var decision = LicenseGate.Decide(false, countsAsUse, deferCommit, false, 0);

            if (decision == GateOutcome.Run) return true;

            var hwnd = Process.GetCurrentProcess().MainWindowHandle;
            var check = LicenseManager.Check();

            // A vanished server is an infrastructure failure, not a licence problem: the cheap
            // retry first (no dialog), then the problem dialog only if it confirms.
            if (check.IsSubscriptionProblem)
            {
                // A subscription problem gets one silent retry; a seat that heals runs the command
                // without any dialog or trial charge.
                check = LicenseManager.RecheckSubscriptionProblem();    // one retry, no dialog
                if (check.Activated)
                {
                    LicenseLog.Write("license.selfheal", $"command={commandName} seat re-verified without user action");
                    return true;
                }
                if (check.IsSubscriptionProblem)
                    return HandleSubscriptionProblem(hwnd, check, commandName);
            }

            decision = LicenseGate.Decide(false, countsAsUse, deferCommit, false,
                LicenseManager.TrialRemaining());

            // The helper always returns RunWithTrialNoticeSilent, whatever it is passed, so this
            // tests for the deferred outcome or the plain trial-notice outcome.
            if (decision == LicenseGateOutcomeDeferred(decision)
             || decision == GateOutcome.RunWithTrialNotice)
            {
                // A deferring caller (a command that hosts its own drawing) commits the use at the
                // end of the command via TrialCommit; otherwise one use is consumed now — exactly
                // one use either way, never both.
                if (decision == GateOutcome.RunWithTrialNoticeSilent)
                {
                    // The deferred path charges nothing now; the use is committed later through
                    // TrialCommit, so the count shown is the count before this run.
                    int rem = LicenseManager.TrialRemaining();
                    LicenseLog.Write("license.trial", $"command={commandName} deferred (commit on success); remaining={rem}");
                    ShowTrialNotice(hwnd, rem);
                    return true;
                }
                // Only the non-deferred path records a use here, so each run consumes exactly one
                // use.
                int left = LicenseManager.RecordTrialUse();
                LicenseLog.Write("license.trial", $"command={commandName} use consumed; remaining={left}");
                ShowTrialNotice(hwnd, left);
                return true;
            }

            // No trial left: the exhausted dialog.
            return HandleTrialExhausted(hwnd, commandName);
        }

        private static GateOutcome LicenseGateOutcomeDeferred(GateOutcome decision) => GateOutcome.RunWithTrialNoticeSilent;

        /// <summary>Ensure, for gates not tied to a command (pane open).</summary>
        public static bool EnsureFromPane(bool countsAsUse = true, bool deferCommit = false, string commandName = "pane")
            => Ensure(null, countsAsUse, deferCommit, commandName);

        /// <summary>
        /// Ensure for <b>commands that own their commit point</b>: NEVER shows a dialog at start —
        /// it returns the decision, and the command commits the use at its own finish line via
        /// <see cref="CommitTrialUse"/>, or aborts silently before committing.
        /// </summary>
        public static GateOutcome EnsureSilently([CallerMemberName] string commandName = "")
        {
            // Reset so that the commit step counts only charges the engine host made during this
            // command.
            HostTrialCharges.Reset();
            try
            {
                if (LicenseManager.IsActivated()) return GateOutcome.Run;
                var check = LicenseManager.Check();
                var subProblem = check.IsSubscriptionProblem;
                if (subProblem)
                {
                    // Exactly one retry, no dialog — a healed seat finishes the work with no
                    // interruption and no trial charge.
                    check = LicenseManager.RecheckSubscriptionProblem();
                    if (check.Activated) return GateOutcome.Run;
                    subProblem = check.IsSubscriptionProblem;
                }
                // Passes countsAsUse and deferCommit as true, so the caller must call
                // CommitTrialUse on success.
                var decision = LicenseGate.Decide(false, true, true,
                    subProblem, LicenseManager.TrialRemaining());
                LicenseLog.Write("license.silent", $"command={commandName} outcome={decision}");
                return decision;
            }
            catch (Exception ex)
            {
                // Fail CLOSED: a defective check denies, it does not grant.
                LicenseLog.Write("license.silent", $"command={commandName} failed closed: {ex.GetType().Name}");
                LicDiag.Err("licence_check", "gate", Garvavel.Core.Diagnostics.DiagReason.Unexpected, ex);
                // Any exception denies instead of granting, so a defective check never runs a
                // command.
                return GateOutcome.Deny;
            }
        }

        /// <summary>
        /// Commit the deferred trial use, once, at the command's genuine finish — the counterpart
        /// of <see cref="EnsureSilently"/>. Call it on success only; abort without calling it and
        /// the user is charged nothing.
        /// </summary>
        public static void CommitTrialUse([CallerMemberName] string commandName = "")
        {
            bool hostCharged = false;
            int left = 0;
            // Host charges are taken first; when the engine host has already charged, the reported
            // "already charged" suggests no further trial use is recorded.
            var charged = TrialCommit.Commit(
                LicenseManager.IsActivated,
                () =>
                {
                    int n = HostTrialCharges.Take();
                    hostCharged = n > 0;
                    return n;
                },
                LicenseManager.TrialRemaining,
                () => { left = LicenseManager.RecordTrialUse(); });
            if (hostCharged)
                LicenseLog.Write("license.trial", $"command={commandName} already charged by the engine host");
            if (charged)
                LicenseLog.Write("license.trial", $"command={commandName} use committed on success; remaining={left}");
        }

        private static void ShowTrialNotice(IntPtr handle, int remaining)
        {
            try
            {
                var choice = new VitDialog(L.T("trial.title"))
                    .Head(L.T("trial.left.a") + remaining + L.T("trial.left.b"))
                    .Link(L.T("trial.cta.buy"), L.T("trial.cta.buy.sub"))
                    .Link(L.T("trial.cta.key"), L.T("trial.cta.key.sub"))
                    .PrimaryLink(L.T("trial.cta.continue"), L.T("trial.cta.continue.sub"))
                    .Show(handle);
                // Link1 is buy and Link2 is key entry. Any other choice, including closing the
                // dialog, continues the command.
                if (choice == VitResult.Link1) OpenSite();
                else if (choice == VitResult.Link2) TryActivate(handle, "trial_notice");
            }
            catch { /* informational only — never block a command on a UI failure */ }
        }

        /// <summary>
        /// The account-problem dialog: report, key, and one primary step — move the lease here,
        /// sign in, or retry. A failed retry re-shows the dialog with its reason.
        /// </summary>
        private static bool HandleSubscriptionProblem(IntPtr handle, LicenseCheckResult check, string commandName)
        {
            LicenseLog.Write("license.blocked", $"command={commandName} reason={check.Reason}");
            LicDiag.Err("licence_check", "gate", Garvavel.Core.Diagnostics.DiagReason.Revoked, null);
            string title = LicenseMessages.BlockedTitle(check.Reason);
            string body = BlockedBody(check.Reason, check.ValidUntil);
            try
            {
                // The loop runs again only after a failed retry, with that retry's reason. Every
                // other choice returns or breaks out.
                while (true)
                {
                    // A signed-out user has no identity to refresh — the action they need is to sign in.
                    bool canMoveLease = LicenseGuardChoices.CanMoveLease(check.Reason);
                    bool signInNeeded = check.Reason == "sign_in_needed";
                    var choice = new VitDialog(title)
                        .Head(title).Text(body)
                        .Link(L.T("license.blocked.cta.report"), L.T("license.blocked.cta.report.sub"))   // 1
                        .Link(L.T("trial.cta.key"), L.T("trial.cta.key.sub"))                              // 2
                        .PrimaryLink(canMoveLease ? L.T("license.softlanding.cta.move")
                            : signInNeeded ? L.T("license.softlanding.cta.signin") : L.T("license.blocked.cta.retry"),
                            canMoveLease ? L.T("license.softlanding.cta.move.sub")
                            : signInNeeded ? L.T("license.softlanding.cta.signin.sub") : L.T("license.blocked.cta.retry.sub"))   // 3
                        .Show(handle);
                    if (choice == VitResult.Link1)
                    {
                        LicenseIssueReporter.ShowAndSend(handle, check.Reason, commandName);  // 1 report
                        return false;
                    }
                    if (choice == VitResult.Link2)                // 2 key
                    {
                        if (TryActivate(handle, commandName)) return true;
                        return false;
                    }
                    // A signed-out user's primary button starts sign-in and denies this command; a
                    // retry without an identity would fail.
                    if (choice == VitResult.Primary && signInNeeded) { SignInController.Start(handle, null, null); return false; }
                    if (choice == VitResult.Primary)              // 3 retry: ONE more round trip
                    {
                        // With a movable lease, the retry moves that seat here first.
                        if (canMoveLease)
                        {
                            // Moving the lease is attempted before the retry, and its result is
                            // only logged. The retry alone decides whether the command runs.
                            var move = ServerLicenseSource.MoveLeaseHere(new HttpLeaseTransport(null, false, null), InstallIdProvider.Get(), MachineFingerprint.Compute(), LicenseServerConfig.PublicKeys(), (long)(DateTime.UtcNow - new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc)).TotalSeconds, null);
                            LicenseLog.Write("license.softlanding.move", $"command={commandName} result={move}");
                        }
                        var retry = LicenseManager.RetryNow();
                        LicenseLog.Write("license.blocked.retry", $"command={commandName} activated={retry.Activated} reason={retry.Reason}");
                        if (retry.Activated)
                        {
                            try { GarvavelToast.ShowSuccess(L.T("license.blocked.retry.ok"), handle, 3000); }
                            catch { /* informational; the retried command proceeds either way */ }
                            return true;
                        }
                        // The next round shows the failed retry's own reason and expiry rather
                        // than the first check's.
                        check = retry;             // the retry's own honest reason
                        body = BlockedBody(check.Reason, check.ValidUntil) + "\n\n" + L.T("license.blocked.retry.failed");
                        continue;  // re-show the dialog with the failed retry noted
                    }
                    // Reached on dismiss or any unmapped choice; it denies the command.
                    break;                         // closed: falls through to the deny below
                }
            }
            catch (Exception ex) { LicDiag.Err("licence_check", "gate", Garvavel.Core.Diagnostics.DiagReason.Io, ex); }   // never break the licence gate
            // A dialog exception also ends here, so a UI failure denies the command.
            LicenseLog.Write("license.deny", $"command={commandName} reason={check.Reason}");
            return false;
        }

        // The blocked body names the reason and the device currently holding the lease.
        private static string BlockedBody(string reason, long validUntilSec = 0)
            => LicenseMessages.BlockedBody(reason, LeaseSoftLanding.ActiveDeviceName, validUntilSec);

        /// <summary>Called once no trial remains. A busy trial shows a short toast; an exhausted
        /// one shows the exhausted dialog. Both deny the command.</summary>
        private static bool HandleTrialExhausted(IntPtr handle, string commandName)
        {
            // A busy trial gets only a toast, not the exhausted dialog; the command is still
            // denied.
            if (LicenseManager.TrialBusy)
            {
                LicenseLog.Write("license.trial.busy", $"command={commandName}");
                LicDiag.Err("trial", "gate", Garvavel.Core.Diagnostics.DiagReason.TrialBusy, null);
                try { GarvavelToast.Show(L.T("license.trial.busy"), false, handle, 4000); }   // informational; never block a command
                catch { }
                return false;
            }
            LicenseLog.Write("license.trial.exhausted", $"command={commandName}");
            LicDiag.Err("trial", "gate", Garvavel.Core.Diagnostics.DiagReason.TrialExhausted, null);
            try
            {
                var choice = new VitDialog(L.T("trial.exhausted.title"))
                    .Head(L.T("trial.exhausted.title"))
                    .Text(L.T("trial.exhausted.body"))
                    .Link(L.T("trial.cta.buy"), L.T("trial.cta.buy.sub"))
                    .Link(L.T("license.softlanding.cta.signin"), L.T("license.softlanding.cta.signin.sub"))
                    .Link(L.T("trial.cta.key"), L.T("trial.cta.key.sub"))
                    .Link(L.T("license.blocked.cta.report"), L.T("license.blocked.cta.report.sub"))
                    .Primary(L.T("common.close"))
                    .Show(handle);
                // Among the exhausted-dialog choices, only entering a valid key lets the command
                // run. Buy, sign-in, report and close all deny it.
                if (choice == VitResult.Link1) { OpenSite(); return false; }
                else if (choice == VitResult.Link2) { SignInController.Start(handle, null, null); return false; }
                else if (choice == VitResult.Link3) return TryActivate(handle, commandName);
                else if (choice == VitResult.Link4)
                { LicenseIssueReporter.ShowAndSend(handle, "trial_exhausted", commandName); return false; }
            }
            catch (Exception ex) { LicDiag.Err("trial", "gate", Garvavel.Core.Diagnostics.DiagReason.Io, ex); }   // informational; the deny is unchanged
            LicenseLog.Write("license.deny", $"command={commandName}");
            return false;
        }

        /// <summary>Opens the key dialog; returns <c>true</c> if a valid key was entered.</summary>
        private static bool TryActivate(IntPtr handle, string commandName)
        {
            ActivationResult res = null;
            try { res = ActivationDialog.Show(handle); }
            catch (Exception ex) { LicDiag.Err("licence_check", "activate_dialog", Garvavel.Core.Diagnostics.DiagReason.Io, ex); return false; }
            // A null result means the user cancelled key entry, and the command is denied.
            if (res == null) return false; // cancelled

            // The cache is invalidated so that later checks see the newly entered key.
            LicenseManager.InvalidateCache();
            // Never log the credential value; the index IDENTIFIES which row validated and is safe to record.
            LicenseLog.Write("license.activated",
                $"command={commandName} keyIndex={res.Entry.KeyIndex} " +
                $"office_set={!string.IsNullOrEmpty(res.Entry.OfficeName)} architect_set={!string.IsNullOrEmpty(res.Entry.ArchitectName)}");
            // A telemetry failure must not undo a successful activation.
            try { TelemetryService.Instance.Track("license_activated", new System.Collections.Generic.Dictionary<string, object> { ["key_index"] = res.Entry.KeyIndex }); } catch { }
            return true;
        }

        private static void OpenSite()
        {
            try { Process.Start(new ProcessStartInfo("https://vendor.example/pricing") { UseShellExecute = true }); }
            catch (Exception ex) { LicDiag.Err("licence_check", "open_site", Garvavel.Core.Diagnostics.DiagReason.Io, ex); }
        }

    }
}
