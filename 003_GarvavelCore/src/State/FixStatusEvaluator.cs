using System;
using System.IO;

namespace Garvavel.Core.State
{
    /// <summary>
    /// The one definition of "this link is fixed now": the file's content is still the content
    /// Garvavel wrote. state.json decides when it knows the file; otherwise a Garvavel backup
    /// beside the file (which may have been fixed on another machine) does.
    /// </summary>
    public static class FixStatusEvaluator
    {
        /// <summary>
        /// How long after a backup's time stamp the fixed file may still have been written: the stamp
        /// is taken before the fix, which then reads, converts and writes the drawing.
        /// </summary>
        private static readonly TimeSpan BackupWriteWindow = TimeSpan.FromMinutes(10);

        /// <summary>
        /// True when the file exists and was not written after Garvavel fixed it: not after the
        /// fix time state.json records for it, or, with no entry there, not later than
        /// <see cref="BackupWriteWindow"/> after its newest backup's stamp. A file written later
        /// (a consultant's update) or put back by Restore Text needs fixing again.
        /// </summary>
        public static bool IsCurrentlyFixed(string path, GarvavelStateCache cache, BackupDiscoveryService backups)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;
            DateTime written = File.GetLastWriteTimeUtc(path);
            var entry = cache?.Get(path);
            if (entry != null) return !entry.Restored && written <= entry.FixedAt;
            var backup = backups?.FindNewestBackup(path);
            // Backup stamps are local wall-clock time.
            return backup != null && written.ToLocalTime() <= backup.CreatedAt + BackupWriteWindow;
        }
    }
}
