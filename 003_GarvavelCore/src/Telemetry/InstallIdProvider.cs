using System;
using System.IO;
using System.Text;
using System.Threading;

namespace Garvavel.Core.Telemetry
{
    /// <summary>
    /// Opaque, per-install identifier (never derived from hardware/user/account records).
    /// Persisted as a text file under the user's application data so it survives restarts but is
    /// removed with the profile — keeping telemetry reset-able by the user.
    /// </summary>
    public static class InstallIdProvider
    {
        private const string FileName = "install.id";
        private static string _cached;

        private static string Folder => System.IO.Path.Combine(Garvavel.Core.State.UserDataRoot.AppData(), "Garvavel");
        private static string Path_ => System.IO.Path.Combine(Folder, FileName);

        public static string Get()
        {
            // The id is cached for the process lifetime, so a file change after the first read is
            // not seen.
            if (_cached != null) return _cached;

            try
            {
                if (File.Exists(Path_))
                {
                    string existing = ReadWithRetry().Trim();
                    // Content that is not hex-and-dashes of 16-64 chars is replaced with a fresh
                    // id.
                    if (IsLikelyGuid(existing)) { _cached = existing; return _cached; }
                }

                // The "N" format gives 32 hex digits with no dashes, which passes IsLikelyGuid.
                string fresh = Guid.NewGuid().ToString("N");
                Directory.CreateDirectory(Folder);
                File.WriteAllText(Path_, fresh, Encoding.UTF8);
                _cached = fresh;
                return _cached;
            }
            catch
            {
                // Telemetry must never throw into the add-in: fall back to an in-memory id for this run.
                _cached = Guid.NewGuid().ToString("N");
                return _cached;
            }
        }

        /// <summary>Retries through a transient sharing violation or lock so an existing id is read rather than replaced.</summary>
        private static string ReadWithRetry()
        {
            // Five attempts, 15 ms apart; the fifth failure throws out to Get's fallback.
            for (int attempt = 0; ; attempt++)
            {
                try { return File.ReadAllText(Path_, Encoding.UTF8) ?? ""; }
                catch (IOException) when (attempt < 4) { Thread.Sleep(15); }
                catch (UnauthorizedAccessException) when (attempt < 4) { Thread.Sleep(15); }
            }
        }

        private static bool IsLikelyGuid(string s)
        {
            if (string.IsNullOrEmpty(s) || s.Length < 16 || s.Length > 64) return false;
            foreach (char c in s)
            {
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F') || c == '-')) return false;
            }
            return true;
        }
    }
}
