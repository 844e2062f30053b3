using System;
using System.Diagnostics;
using Garvavel.Core.Licensing;
using Garvavel.Core.State;
using Garvavel.Core.I18n;
using Garvavel.Revit2024.UI;

namespace Garvavel.Revit2024.Licensing
{
    /// <summary>
    /// The UI half of the expiry notice (ExpiryNotice in Core): says the validity period is
    /// running out, with one link to renew. A failure here must never break a command, so the
    /// whole call swallows.
    /// </summary>
    internal static class ExpiryNoticeUi
    {
        // A forced notice is shown AT MOST ONCE per session — and the flag is set BEFORE the dialog
        // opens. In-memory on purpose: it resets next session.
        private static bool _forcedShown;

        public static void MaybeShow()
        {
            try
            {
                // The forced state comes from the support tool and replaces the real license check
                // for this notice.
                var force = ForcedDialog.Current();                 // the support tool: a forced dialog, not a real one
                var forced = force == ForcedDialogState.ServerAboutToExpire
                          || force == ForcedDialogState.ServerExpired;

                if (forced)
                {
                    // The flag is set before the dialog opens, so a failed or re-entrant show
                    // still counts as shown.
                    if (_forcedShown) return;
                    _forcedShown = true;
                }

                long now = Garvavel.Core.Licensing.Server.ServerLicenseSource.NowForCache();
                var check = forced ? ForcedDialog.ResultFor(force, now) : LicenseManager.Check();
                // A forced notice passes a null last-shown day, so the once-a-day limit does not
                // suppress it.
                var kind = ExpiryNotice.DecideFor(check, now, forced ? null : ExpiryNotice.LastShownDay());
                if (kind == ExpiryNoticeKind.None) return;

                var (message, link, linkText) = ExpiryNotice.Text(kind, check.ValidUntil, now);
                // Only real notices record the shown day; forced ones must not use up the daily
                // slot.
                if (forced)
                    GarvavelLog.Write("license.forced_dialog", $"state={force} (GARVAVEL_FORCE_DIALOG is set: a forced notice, not a real one)");
                else
                    ExpiryNotice.MarkShown(now);
                // The process main window handle parents the dialog; it may be zero if Revit has
                // no main window.
                var hwnd = Process.GetCurrentProcess().MainWindowHandle;
                new VitDialog(message).Head(message).Text(link)
                    .PrimaryLink(linkText, null).Show(hwnd);
                GarvavelLog.Write("license.expiry.notice",
                    $"kind={kind} daysLeft={ExpiryNotice.DaysLeft(check.ValidUntil, now)}");
            }
            catch (Exception ex) { GarvavelLog.Exception("license.expiry.notice", ex); /* never break the command */ }
        }
    }
}
