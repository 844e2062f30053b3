using System;
using System.IO;

namespace Garvavel.Core.Dwg.Engine
{
    /// <summary>
    /// The SKIP/FAIL lines that must stop being
    /// typed "failed file_damaged", plus the read probe that makes a LOCKED or
    /// ACCESS-RESTRICTED file a verdict instead of a corruption. One spelling here, so
    /// both the pipeline's error strings and the action's status typing agree - never a
    /// second, looser heuristic.
    /// </summary>
    public static class FailureMarks
    {
        /// <summary>
        /// Each mark has a leading space so it can be appended to a message; Has() and the Error
        /// strings trim it.
        /// </summary>
        public const string EngineRefused = " [engine_refused]";
        public const string EngineFailed = " [engine_failed]";
        /// <summary>An updated host that REFUSES to run without a licence:
        /// an operator condition like file_locked, never engine_failed - the floor self-update
        /// must never recommend a 1.4 GB AutoCAD install for a licence question.</summary>
        public const string NotLicensed = " [not_licensed]";
        public static readonly string NotLicensedError = "the engine host's licence gate refused the run " +
                                               "[" + NotLicensed.Trim() + "]";
        /// <summary>The exclusion is the card's owner's, not Garvavel's.</summary>
        public const string FileLocked = " [file_locked]";
        /// <summary>A SPECIFIC verdict for a read-only file - naming
        /// file_locked for it sends the operator hunting an antivirus hold the file
        /// does not have; type it failed, the engine never touched it.</summary>
        public const string FileReadOnly = " [file_readonly]";
        /// <summary>The file that cannot be OPENED FOR READ for a non-lock
        /// reason, chiefly ACCESS DENIED (a DACL deny on an admin/station-written new
        /// card, a lingering Unblock-File-era ACL) - naming file_locked for those
        /// sends the operator hunting a holder that is not there.
        /// A staging failure, typed failed, never fallen to AutoCAD: the access probe
        /// died before the engine ever ran.</summary>
        public const string FileNoAccess = " [file_noaccess]";
        public static readonly string ReadOnlyError = "the DWG is read-only or not writable " +
                                            "[" + FileReadOnly.Trim() + "]";
        public static readonly string NoAccessError = "the DWG cannot be opened for reading (access denied) " +
                                            "[" + FileNoAccess.Trim() + "]";
        public static readonly string LockedError = "the DWG is held open by another program " +
                                          "[" + FileLocked.Trim() + "]";

        /// <summary>
        /// The read probe, at the pipeline's own sharing ceiling (FILE_SHARE_READ|Write|
        /// Delete). A sharing VIOLATION - exclusion held - maps to
        /// file_locked; a READ FAILURE (access) maps to file_noaccess;
        /// ANYTHING ELSE opens fine here or is not this probe's business, and the file
        /// proceeds, becoming its own typed, closed-world verdict.
        /// </summary>
        public static string ReadProbeError(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;
            try
            {
                // A buffer size of 1 keeps the probe to a bare open and close; it reads nothing.
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete, 1))
                {
                }
                return null;
            }
            catch (Exception ex)
            {
                return ReadFailureError(ex);
            }
        }

        /// <summary>
        /// The one mapping a failed read-probe's exception to the verdict the log and the
        /// author-facing tab carry: a sharing VIOLATION is file_locked - and it
        /// must outrank access; a READ access failure is the staging story file_noaccess -
        /// NEVER file_locked, because sending the operator hunting a holder that is not
        /// there was the lie; anything else is not this probe's business.
        /// </summary>
        public static string ReadFailureError(Exception ex)
        {
            // Lock is tested before access, so a sharing violation is never reported as
            // file_noaccess.
            if (IsLock(ex)) return LockedError;
            if (IsAccessDenied(ex)) return NoAccessError;
            return null;
        }

        /// <summary>True for a READ file failure that is not a sharing violation:
        /// UnauthorizedAccessException or ERROR_ACCESS_DENIED (5), walked up to four
        /// levels of the inner chain like the other two classifiers - .NET wraps open
        /// failures.</summary>
        public static bool IsAccessDenied(Exception ex)
        {
            for (int depth = 0; ex != null && depth < 4; depth++, ex = ex.InnerException)
            {
                if (ex is UnauthorizedAccessException) return true;
                // Only the low 16 bits of HResult hold the Win32 code, so 0x80070005 matches 5.
                if (ex is IOException io && (io.HResult & 0xFFFF) == 5) return true;
            }
            return false;
        }

        /// <summary>True when the file's own read-only attribute is set: a writable ACE
        /// is worth nothing if the file's own attribute blocks the write.</summary>
        public static bool IsReadOnlyFile(string path)
        {
            try
            {
                // Any error while reading attributes returns false, which lets the file go on to
                // the read probe instead of being declared read-only.
                return !string.IsNullOrWhiteSpace(path) && File.Exists(path) &&
                       (File.GetAttributes(path) & FileAttributes.ReadOnly) != 0;
            }
            catch { return false; }
        }

        /// <summary>True when the HOST backend failed on a DENIED WRITE:
        /// UnauthorizedAccessException, ERROR_ACCESS_DENIED or ERROR_WRITE_PROTECT,
        /// walked up to four levels of the inner chain.</summary>
        public static bool IsWriteDenied(Exception ex)
        {
            for (int depth = 0; ex != null && depth < 4; depth++, ex = ex.InnerException)
            {
                if (ex is UnauthorizedAccessException) return true;
                if (ex is IOException io)
                {
                    int hr = io.HResult & 0xFFFF;
                    // Unlike IsAccessDenied, this also counts write protection (19), since the
                    // caller asks about writing.
                    if (hr == 5 || hr == 19) return true; // ERROR_ACCESS_DENIED / WRITE_PROTECT
                }
            }
            return false;
        }

        /// <summary>True for a shared-read VIOLATION out of the pipeline's own probe
        /// (ERROR_SHARING_VIOLATION, ERROR_LOCK_VIOLATION).</summary>
        public static bool IsLock(Exception ex)
        {
            // .NET throws ONE exception per failed pipeline step, so the sharing
            // violation of a staging read may arrive wrapped inside another exception.
            // Walk up to four levels of the inner chain; a denied ACCESS is never a lock.
            for (int depth = 0; ex != null && depth < 4; depth++, ex = ex.InnerException)
            {
                // UnauthorizedAccessException is not matched here; only IO errors 32 and 33 count
                // as locks.
                if (ex is IOException io)
                {
                    int hr = io.HResult & 0xFFFF;
                    if (hr == 32 || hr == 33) return true; // ERROR_SHARING_VIOLATION / LOCK_VIOLATION
                }
            }
            return false;
        }

        /// <summary>
        /// The mark is trimmed before the search, so " [file_locked]" matches an error that holds
        /// "[file_locked]" at its start.
        /// </summary>
        public static bool Has(string error, string mark) =>
            error != null && error.IndexOf(mark.Trim(), StringComparison.Ordinal) >= 0;
    }
}
