/*
 * Lets an environment variable replace the real licence result with a synthetic one, so each
 * expiry dialog can be shown on demand. Current reads the variable and maps it to a state, and
 * ResultFor turns that state into a fabricated LicenseCheckResult, or null when nothing is forced.
 */
using System;

namespace Garvavel.Core.Licensing {
    /// <summary>
    /// GARVAVEL_FORCE_DIALOG test hook: near-expiry, near-expiry code, or
    /// offline-expired dialog without a live expiring cert.
    /// </summary>
    public static class ForcedDialog
    {
        public const string EnvVar = "GARVAVEL_FORCE_DIALOG";
        const long Day = 86400L;

        public static ForcedDialogState Parse(string value)
        {
            // Exact, case-sensitive match; an unset variable (null) or any other value maps to
            // None.
            switch (value)
            {
                case "near-expiry": return ForcedDialogState.NearExpiry;
                case "near-expiry-code": return ForcedDialogState.NearExpiryCode;
                case "offline-expired": return ForcedDialogState.OfflineExpired;
                default: return ForcedDialogState.None;
            }
        }

        public static ForcedDialogState Current()
        {
            try { return Parse(Environment.GetEnvironmentVariable(EnvVar)); }
            catch { return ForcedDialogState.None; }
        }

        public static LicenseCheckResult ResultFor(ForcedDialogState state, long nowSec)
        {
            switch (state)
            {
                case ForcedDialogState.NearExpiry:
                    // Day * 5 / 2 is 216000 seconds, two and a half days, which lies inside
                    // ExpiryNotice's three-day window; DaysLeft then reports (216000 + 86399) /
                    // 86400 = 3.
                    return new LicenseCheckResult(true, -1, "ok", "solo", "forced") { ValidUntil = nowSec + Day * 5 / 2 };
                case ForcedDialogState.NearExpiryCode:
                    return new LicenseCheckResult(true, -1, "ok", "solo", "forced")
                        { ValidUntil = nowSec + Day * 5 / 2, IsOfflineCode = true };
                case ForcedDialogState.OfflineExpired:
                    // Not activated, flagged as an offline code, and expired one day before
                    // nowSec.
                    return new LicenseCheckResult(false, -1, "offline_expired", null, "forced")
                        { ValidUntil = nowSec - Day, IsOfflineCode = true };
                default:
                    return null;
            }
        }
    }
}
