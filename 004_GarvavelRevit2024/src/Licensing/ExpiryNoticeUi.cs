/*
 * Decides whether the license-expiry notice is due and shows it. A forced state swaps the real
 * license check for a synthetic result and ignores the once-a-day limit. Otherwise the real check
 * runs, and the day is recorded before the dialog opens. Any exception is logged and swallowed, so
 * the calling command goes on.
 */
using System;
using System.Diagnostics;
using Garvavel.Core.Licensing;
using Garvavel.Core.Licensing.Server;
using Garvavel.Core.State;
using Garvavel.Revit2024.UI;

namespace Garvavel.Revit2024.Licensing
{
    /// <summary>The expiry notice's one show path, called from <see cref="LicenseGuard.Ensure"/>.
    /// It never blocks: the command underneath keeps its verdict. The notice is shown at most once
    /// per day (see <c>ExpiryNotice.LastShownDay</c>), or once per run while forced.</summary>
    internal static class ExpiryNoticeUi
    {
        /// <summary>
        /// Set on the first forced attempt and never cleared, so a forced notice is tried at most
        /// once for the life of the process.
        /// </summary>
        private static bool _forcedShown;

        public static void MaybeShow()
        {
            try
            {
                var forced = ForcedDialog.Current();
                var forcing = forced == ForcedDialogState.NearExpiry || forced == ForcedDialogState.NearExpiryCode;
                if (forcing)
                {
                    if (_forcedShown) return;
                    // Set before the decision, so a forced run that decides None or fails while
                    // showing is still not tried again.
                    _forcedShown = true;
                }
                long now = ServerLicenseSource.NowForCache();
                var check = forcing ? ForcedDialog.ResultFor(forced, now) : LicenseManager.Check();
                // A forced run passes null as the last shown day, so the daily limit cannot
                // suppress it.
                var kind = ExpiryNotice.DecideFor(check, now, forcing ? null : ExpiryNotice.LastShownDay());
                if (kind == ExpiryNoticeKind.None) return;
                (string title, string body, string cta) = ExpiryNotice.Text(kind, check.ValidUntil, now);
                // A real notice is marked shown before the dialog opens, so a dialog that throws
                // still uses up today's show.
                if (forcing)
                    GarvavelLog.Write("license.forced_dialog", $"state={forced} (GARVAVEL_FORCE_DIALOG is set: a forced notice, not a real one)");
                else ExpiryNotice.MarkShown(now);
                var handle = Process.GetCurrentProcess().MainWindowHandle;
                new VitDialog(title).Head(title).Text(body)
                    .PrimaryLink(cta, null)
                    .Show(handle);
                GarvavelLog.Write("license.expiry.notice", $"kind={kind} daysLeft={ExpiryNotice.DaysLeft(check.ValidUntil, now)}");
            }
            catch (Exception ex)
            {
                // Logged only and not rethrown: a failing notice never stops the command
                // underneath.
                GarvavelLog.Exception("license.expiry.notice", ex);
            }
        }
    }
}
