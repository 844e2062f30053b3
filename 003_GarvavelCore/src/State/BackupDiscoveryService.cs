using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Garvavel.Core.Diagnostics;

namespace Garvavel.Core.State
{
    /// <summary>
    /// One concrete backup file (<c>&lt;link&gt;.before-garvavel-&lt;date&gt;&lt;time&gt;.bak</c>)
    /// and its parsed creation time.
    /// </summary>
    public sealed class BackupInfo
    {
        public BackupInfo(string backupPath, DateTime createdAt)
        {
            BackupPath = backupPath;
            CreatedAt = createdAt;
        }

        public string BackupPath { get; }

        /// <summary>
        /// The time parsed from the file name, always
        /// <see cref="DateTimeKind.Unspecified"/>.
        /// </summary>
        public DateTime CreatedAt { get; }
    }

    /// <summary>
    /// Finds backup files written next to a link as
    /// <c>&lt;link&gt;.before-garvavel[-dwg|-reverse]-&lt;yyyyMMdd&gt;[_]&lt;HHmm|HHmmss&gt;.bak</c>
    /// and picks either the oldest or the newest one by the timestamp in
    /// its name.
    /// </summary>
    public sealed class BackupDiscoveryService
    {
        /// <summary>
        /// Captures the embedded timestamp: "date" = <c>yyyyMMdd</c>, an
        /// optional <c>_</c>, then "time" = <c>HHmmss</c> or <c>HHmm</c>.
        /// </summary>
        private static readonly Regex Pattern = new Regex(
            @"\.before-garvavel(?:-dwg|-reverse)?-(?<date>\d{8})_?(?<time>\d{4}|\d{6})\.bak$",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>The oldest backup of <paramref name="linkPath"/>, or null.</summary>
        public BackupInfo FindOldestBackup(string linkPath)
        {
            return Find(linkPath, oldestFirst: true);
        }

        /// <summary>The newest backup of <paramref name="linkPath"/>, or null.</summary>
        public BackupInfo FindNewestBackup(string linkPath)
        {
            return Find(linkPath, oldestFirst: false);
        }

        /// <summary>Sugar for <see cref="FindOldestBackup"/> != null.</summary>
        public bool HasAnyBackup(string linkPath)
        {
            return FindOldestBackup(linkPath) != null;
        }

        /// <summary>
        /// Returns the unique original file paths under
        /// <paramref name="rootFolder"/> (recursively) that have at least one
        /// backup file. A scan failure is logged and the results collected
        /// so far are returned.
        /// </summary>
        public static IReadOnlyList<string> FindBackedUpOriginalsUnder(
            string rootFolder)
        {
            var seenOriginals = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var result = new List<string>();
            try
            {
                if (string.IsNullOrWhiteSpace(rootFolder)
                    || !Directory.Exists(rootFolder))
                {
                    return result;
                }

                // Enumeration is lazy, so an I/O error partway through keeps the paths found
                // before it.
                foreach (string file in Directory.EnumerateFiles(rootFolder,
                    "*.before-garvavel*.bak", SearchOption.AllDirectories))
                {
                    Match m = Pattern.Match(file);
                    if (m.Success)
                    {
                        // The original path is the file path up to the start of the backup suffix.
                        string orig = file.Substring(0, m.Index);
                        // Paths are compared case-insensitively, so one original with several
                        // backups is listed once.
                        if (seenOriginals.Add(orig)) result.Add(orig);
                    }
                }
            }
            catch (Exception ex)
            {
                Diag.Error(
                    "fix_text",
                    "scan",
                    Garvavel.Core.Diagnostics.DiagReason.backup_scan_partial,
                    ex);
                // Partial results collected so far stay usable.
            }
            return result;
        }

        /// <summary>
        /// <paramref name="oldestFirst"/>: true → oldest wins, false → newest
        /// wins.
        /// </summary>
        private BackupInfo Find(string linkPath, bool oldestFirst)
        {
            if (string.IsNullOrWhiteSpace(linkPath)) return null;
            // GetDirectoryName returns null for a root path, so that case returns null below.
            var dir = Path.GetDirectoryName(linkPath);
            var file = Path.GetFileName(linkPath);
            if (string.IsNullOrEmpty(dir) || string.IsNullOrEmpty(file))
            {
                return null;
            }
            if (!Directory.Exists(dir)) return null;

            var matches = new List<(DateTime time, string path)>();
            try
            {
                // The wildcard only narrows the listing; Pattern then enforces the exact name
                // format.
                foreach (string p in Directory.GetFiles(dir, file + ".before-garvavel*.bak"))
                {
                    Match m = Pattern.Match(p);
                    if (m.Success)
                    {
                        string dtStr = m.Groups["date"].Value + m.Groups["time"].Value;
                        // The date and time join into 14 characters when the time has seconds
                        // (20240131 + 235959), otherwise into 12 characters (HHmm).
                        string fmt = dtStr.Length == 14 ? "yyyyMMddHHmmss" : "yyyyMMddHHmm";
                        DateTime time;
                        // A name that matches but holds an impossible date, such as month 13, is
                        // skipped.
                        if (DateTime.TryParseExact(
                            dtStr, fmt, CultureInfo.InvariantCulture,
                            DateTimeStyles.None, out time))
                        {
                            matches.Add((time, p));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Diag.Error(
                    "fix_text",
                    "scan",
                    Garvavel.Core.Diagnostics.DiagReason.backup_scan_failed,
                    ex);
                return null;
            }

            if (matches.Count == 0) return null;

            // List.Sort is not stable, so the pick between backups with equal times is arbitrary.
            matches.Sort((a, b) => a.time.CompareTo(b.time));
            var chosen = oldestFirst
                ? matches[0]
                : matches[matches.Count - 1];
            return new BackupInfo(chosen.path, chosen.time);
        }
    }
}
