/*
 * Decides whether to show an expiry warning and builds its localized text, throttled to once per
 * UTC day by a day key kept in a small file under the user data root. A caller reads LastShownDay,
 * passes it to Decide or DecideFor, shows Text for any kind other than None, then calls MarkShown
 * so the same day yields None on the next check. File errors in the throttle read and write are
 * swallowed: a failed read returns null and lets the notice show again, and a failed write only
 * loses the throttle.
 */
using System;
using System.Globalization;
using System.IO;
using Garvavel.Core.I18n;
using Garvavel.Core.State;

namespace Garvavel.Core.Licensing {
    /// <summary>Expiry heads-up policy. Once per UTC day while inside three days of
    /// validUntil; an offline code gets its own text.</summary>
    public static class ExpiryNotice
    {
        public const int WarnDays = 3;
        const long Day = 86400L;

        public static string DayKey(long nowSec) =>
            DateTimeOffset.FromUnixTimeSeconds(nowSec).UtcDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        public static ExpiryNoticeKind Decide(bool honoured, bool offlineCode, long validUntilSec, long nowSec, string lastShownDay)
        {
            if (!honoured || validUntilSec <= 0) return ExpiryNoticeKind.None;
            long secondsLeft = validUntilSec - nowSec;
            // The warning window is (0, 259200] seconds: a licence that has already expired, or
            // one more than three days out, gets nothing; validUntil = now + 259200 still warns,
            // now + 259201 does not.
            if (secondsLeft <= 0 || secondsLeft > WarnDays * Day) return ExpiryNoticeKind.None;
            // An ordinal match on the yyyy-MM-dd UTC key, so a null lastShownDay never matches and
            // the first check of a day warns.
            if (string.Equals(lastShownDay, DayKey(nowSec), StringComparison.Ordinal))
                return ExpiryNoticeKind.None;
            return offlineCode ? ExpiryNoticeKind.OfflineCode : ExpiryNoticeKind.Renew;
        }

        public static ExpiryNoticeKind DecideFor(LicenseCheckResult r, long nowSec, string lastShownDay) =>
            Decide(r.Activated, r.IsOfflineCode, r.ValidUntil, nowSec, lastShownDay);

        /// <summary>
        /// Ceiling division with a floor of 1: 90000 seconds left gives (90000 + 86399) / 86400 = 2
        /// days, and 100 seconds left gives 1.
        /// </summary>
        public static int DaysLeft(long validUntilSec, long nowSec) =>
            (int)Math.Max(1, (validUntilSec - nowSec + Day - 1) / Day);

        /// <summary>
        /// The offline-code kind shows the expiry date; every other kind shows the days left, with
        /// a separate singular text when that is 1.
        /// </summary>
        public static (string title, string message, string button) Text(ExpiryNoticeKind kind,
            long validUntilSec, long nowSec)
        {
            string button = L.T("license.expiry.soon.button");
            if (kind == ExpiryNoticeKind.OfflineCode)
                return (L.T("license.expiry.code.title"),
                        L.T("license.expiry.code.body").Replace("{date}", LicenseMessages.DateText(validUntilSec)),
                        button);
            int days = DaysLeft(validUntilSec, nowSec);
            string body = days <= 1
                ? L.T("license.expiry.soon.body.one")
                : L.T("license.expiry.soon.body").Replace("{days}", days.ToString(CultureInfo.InvariantCulture));
            return (L.T("license.expiry.soon.title"), body, button);
        }

        // Durable throttle marker.
        static string FilePath() =>
            Path.Combine(UserDataRoot.AppData(), "Garvavel", "expiry-notice.txt");

        public static string LastShownDay()
        {
            try { string p = FilePath(); return File.Exists(p) ? File.ReadAllText(p).Trim() : null; }
            catch { return null; }
        }

        public static void MarkShown(long nowSec)
        {
            try { string p = FilePath(); Directory.CreateDirectory(Path.GetDirectoryName(p));
                  File.WriteAllText(p, DayKey(nowSec)); }
            catch { }
        }
    }
}
