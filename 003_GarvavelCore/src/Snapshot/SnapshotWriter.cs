using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace Garvavel.Core.Snapshot
{
    public sealed class SnapshotWriteResult
    {
        public SnapshotWriteStatus Status { get; set; }
        public string Path { get; set; }
        public string Reason { get; set; } = "";
        public long Bytes { get; set; }
        public bool Truncated { get; set; }
    }

    public static class SnapshotWriter
    {
        public const int MaxRowsPerSchedule = 5000;
        /// <summary>
        /// 25 MiB, counted as UTF-8 bytes without a BOM, the same encoding that is written.
        /// </summary>
        public const long MaxFileBytes = 25L * 1024 * 1024;

        private static readonly UTF8Encoding Utf8NoBom = new UTF8Encoding(false);

        /// <summary>
        /// Serializes within the size budget by cutting the largest schedules first. The
        /// consumer must be told the file is partial, so every cut sets Truncated.
        /// </summary>
        public static string BuildJson(SnapshotDocument doc,
            int maxRowsPerSchedule = MaxRowsPerSchedule, long maxBytes = MaxFileBytes)
        {
            foreach (SnapshotSchedule s in doc.Schedules)
            {
                // Records the pre-cut total once so the consumer still learns the true size after
                // rows are removed.
                if (s.RowCount < s.Rows.Count)
                {
                    s.RowCount = s.Rows.Count;
                }
                if (s.Rows.Count > maxRowsPerSchedule)
                {
                    s.Rows.RemoveRange(maxRowsPerSchedule, s.Rows.Count - maxRowsPerSchedule);
                    s.Truncated = true;
                    doc.Truncated = true;
                }
            }
            // Each pass reserializes the whole document; halving keeps the number of passes
            // logarithmic in list size.
            while (true)
            {
                string json = SnapshotJson.Serialize(doc);
                if (Utf8NoBom.GetByteCount(json) <= maxBytes)
                {
                    return json;
                }
                // Halve the largest lists in turn until it fits.
                if (!ShrinkOnce(doc))
                {
                    // Nothing left to cut; the oversize result is returned and Write reports it as
                    // too_large.
                    return json;
                }
                doc.Truncated = true;
            }
        }

        private static bool ShrinkOnce(SnapshotDocument d)
        {
            // Schedules are cut first; rooms, areas, sheets and links only once every schedule is
            // empty, in that order.
            SnapshotSchedule biggest = d.Schedules.OrderByDescending(s => s.Rows.Count).FirstOrDefault();
            if (biggest != null && biggest.Rows.Count > 0)
            {
                // Keeps the first half: 5000 rows become 2500, an odd count such as 5 becomes 2.
                biggest.Rows.RemoveRange(biggest.Rows.Count / 2, biggest.Rows.Count - biggest.Rows.Count / 2);
                biggest.Truncated = true;
                return true;
            }
            if (d.Rooms.Count > 0)
            {
                // Only schedules record their own Truncated; cuts to other lists show only in the
                // document flag.
                d.Rooms.RemoveRange(d.Rooms.Count / 2, d.Rooms.Count - d.Rooms.Count / 2);
                return true;
            }
            if (d.Areas.Count > 0)
            {
                d.Areas.RemoveRange(d.Areas.Count / 2, d.Areas.Count - d.Areas.Count / 2);
                return true;
            }
            if (d.Sheets.Count > 0)
            {
                d.Sheets.RemoveRange(d.Sheets.Count / 2, d.Sheets.Count - d.Sheets.Count / 2);
                return true;
            }
            if (d.Links.Count > 0)
            {
                d.Links.RemoveRange(d.Links.Count / 2, d.Links.Count - d.Links.Count / 2);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Null means the current user's environment is read on each write; tests can set a fixed
        /// one.
        /// </summary>
        public static SnapshotPrivacy.Context PrivacyContext { get; set; }

        /// <summary>
        /// Never throws: a snapshot that cannot be written must not fail a job that otherwise
        /// completed. The caller gets the reason to put on the completion card.
        /// </summary>
        public static SnapshotWriteResult Write(SnapshotDocument doc, string mapPath = null,
            string envOverride = null, int maxRowsPerSchedule = MaxRowsPerSchedule,
            long maxBytes = MaxFileBytes)
        {
            try
            {
                doc.Key = SnapshotKey.For(doc.Identity);
                if (string.IsNullOrEmpty(doc.WrittenUtc))
                {
                    doc.WrittenUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
                }
                SnapshotLocation loc = SnapshotPaths.Resolve(doc.Identity, doc.Key, mapPath, envOverride);
                if (!loc.Resolved)
                {
                    return new SnapshotWriteResult { Status = SnapshotWriteStatus.Skipped, Reason = loc.SkipReason };
                }

                // Runs after the key and folder are resolved, so the key still comes from the
                // unredacted paths.
                SnapshotPrivacy.Apply(doc, PrivacyContext);
                string json = BuildJson(doc, maxRowsPerSchedule, maxBytes);
                byte[] bytes = Utf8NoBom.GetBytes(json);
                if (bytes.Length > maxBytes)
                {
                    return new SnapshotWriteResult { Status = SnapshotWriteStatus.Failed, Reason = "too_large", Truncated = true };
                }
                WriteAtomic(loc.TargetPath, bytes);
                return new SnapshotWriteResult { Status = SnapshotWriteStatus.Written, Path = loc.TargetPath, Bytes = bytes.Length, Truncated = doc.Truncated };
            }
            catch (Exception ex)
            {
                // The exception NAME only: a path inside it would quote the operator's folder
                // layout onto their own completion card.
                return new SnapshotWriteResult { Status = SnapshotWriteStatus.Failed, Reason = ex.GetType().Name };
            }
        }

        /// <summary>
        /// Create the folder, write a fresh temp file, flush it, then replace. Never
        /// delete-then-move: a failure there would leave the previous snapshot deleted AND the
        /// temp file in place. The temp name is unique, so two jobs on one model cannot collide;
        /// whichever finishes last wins and both wrote a whole file.
        /// </summary>
        public static void WriteAtomic(string target, byte[] bytes)
        {
            string dir = Path.GetDirectoryName(target);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }
            // CreateNew on a random name fails rather than overwriting another writer's temp file.
            string tmp = target + ".tmp-" + Guid.NewGuid().ToString("N");
            try
            {
                using (var fs = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    fs.Write(bytes, 0, bytes.Length);
                    // Flush(true) pushes data to disk before the rename so a crash cannot leave a
                    // renamed but empty file.
                    fs.Flush(true);
                }
                Commit(tmp, target);
            }
            catch
            {
                // Cleanup failure is swallowed so the original exception is the one rethrown.
                try { if (File.Exists(tmp)) { File.Delete(tmp); } } catch (Exception) { }
                throw;
            }
        }

        // The target may be open by a reader for a moment, so the move is retried with a short
        // growing wait; it is written through so the share sees a finished file.
        private const int ReplaceAttempts = 40;
        private const int MoveReplaceExisting = 0x1;
        private const int MoveWriteThrough = 0x8;
        private static readonly Random Jitter = new Random();

        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern bool MoveFileEx(string existing, string target, int flags);

        private static void MoveOver(string tmp, string target)
        {
            try
            {
                if (!MoveFileEx(tmp, target, MoveReplaceExisting | MoveWriteThrough))
                {
                    throw new IOException("move failed", System.Runtime.InteropServices.Marshal.GetHRForLastWin32Error());
                }
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                // No kernel32 entry: an older host, or a test running off Windows.
                if (File.Exists(target))
                {
                    // File.Replace needs an existing target; File.Move fails if one exists, hence
                    // the branch.
                    File.Replace(tmp, target, null, true);
                }
                else
                {
                    File.Move(tmp, target);
                }
            }
        }

        private static void Commit(string tmp, string target)
        {
            Exception last = null;
            for (int attempt = 0; attempt < ReplaceAttempts; attempt++)
            {
                try { MoveOver(tmp, target); return; }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    last = ex;
                    int wait;
                    // Waits grow 15, 30 ... ms, capped at 120, plus 0-24 ms jitter; 40 attempts
                    // total roughly 4-5 s.
                    lock (Jitter) { wait = Math.Min(120, 15 * (attempt + 1)) + Jitter.Next(0, 25); }
                    Thread.Sleep(wait);
                }
            }
            // The last sharing or access error is rethrown; other exception types escape on the
            // first attempt.
            throw last ?? new IOException("replace failed");
        }
    }
}
