using System.Diagnostics;

namespace Garvavel.Core.Licensing {
    /// <summary>
    /// Anti-rollback against the lease 'iat' watermark.
    /// </summary>
    public static class ClockGuard
    {
        public const long ToleranceSec = 600;    // normal NTP / DST skew
        public const long VerifiedWindowSec = 300;

        // Monotonic, cannot be rolled back by changing the system clock.
        static readonly Stopwatch Mono = Stopwatch.StartNew();
        /// <summary>
        /// long.MinValue means never verified.
        /// </summary>
        static long _verifiedAtMs = long.MinValue;
        static readonly object Gate = new object();

        /// <summary>
        /// The effective watermark is the later of the last seen time and the lease issue time.
        /// </summary>
        public static long FloorOf(long lastSeen, long iat) { return lastSeen > iat ? lastSeen : iat; }

        /// <summary>True when now is earlier than the watermark beyond the 10-minute tolerance.</summary>
        public static bool IsRolledBack(long now, long lastSeen, long iat, out long deltaSec)
        {
            long floorSec = FloorOf(lastSeen, iat);
            // e.g. floor 10000: now 9400 passes, now 9399 is a rollback with delta 601.
            if (now < floorSec - ToleranceSec) { deltaSec = floorSec - now; return true; }
            deltaSec = 0;
            return false;
        }

        public static void MarkVerifiedOnline()
        {
            lock (Gate) { _verifiedAtMs = Mono.ElapsedMilliseconds; }
        }

        public static void ClearVerified()
        {
            lock (Gate) { _verifiedAtMs = long.MinValue; }
        }

        /// <summary>
        /// True if an online verification was marked within the last VerifiedWindowSec seconds.
        /// </summary>
        public static bool VerifiedRecently()
        {
            lock (Gate)
            {
                if (_verifiedAtMs == long.MinValue) return false;
                // Measured on the stopwatch, so clock changes cannot stretch the window; it resets
                // on process restart.
                return Mono.ElapsedMilliseconds - _verifiedAtMs < VerifiedWindowSec * 1000;
            }
        }
    }
}
