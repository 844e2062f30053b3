/*
 * Moves SHX font files out of the folders that hold linked drawings into an archive subfolder, and
 * moves them back. Plan, Move and Restore each derive the folders from the scans in the same way:
 * the parent directory of each existing source, deduplicated without regard to case. Plan only
 * lists what Move would touch. Move and Restore record each file's outcome as a ShxArchiveEntry
 * and log failures instead of throwing, so one bad file does not stop the rest. The service keeps
 * no state between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Garvavel.Core.Diagnostics;

namespace Garvavel.Core.Dwg
{
    // One shx file's fate after an archive or restore attempt
    public sealed class ShxArchiveEntry
    {
        /// <summary>
        /// Error is null for every non-error status. For a folder whose archive directory could not
        /// be created, SourcePath is the folder itself.
        /// </summary>
        public ShxArchiveEntry(string sourcePath, string archivePath, ShxArchiveStatus status, string error)
        {
            SourcePath = sourcePath;
            ArchivePath = archivePath;
            Status = status;
            Error = error;
        }

        public string SourcePath { get; }
        public string ArchivePath { get; }
        public ShxArchiveStatus Status { get; }
        public string Error { get; }
    }

    // What Move would do, separated from Move so the user can be shown a plan before anything is changed.
    public sealed class ShxArchivePlan
    {
        /// <summary>
        /// LinkFolders holds the distinct folders, and ShxFiles holds the .shx files found in them,
        /// minus ltypeshp.shx.
        /// </summary>
        public ShxArchivePlan(IReadOnlyList<string> shxFiles, IReadOnlyList<string> linkFolders)
        {
            ShxFiles = shxFiles;
            LinkFolders = linkFolders;
        }

        public IReadOnlyList<string> ShxFiles { get; }
        public IReadOnlyList<string> LinkFolders { get; }
    }

    // Moves the shx files beside linked drawings into an archive folder, and back.
    public sealed class ShxArchiveService
    {
        /// <summary>
        /// The archive folder sits directly inside each link folder, and Restore looks only there.
        /// </summary>
        public const string ArchiveDirName = "_garvavel-shx-archive";

        // linetype shapes, never moved
        private static readonly HashSet<string> NeverMove = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "ltypeshp.shx" };

        /// <summary>
        /// Touches nothing on disk. It lists the same files Move would attempt, though Move skips a
        /// folder's files when its archive directory cannot be created.
        /// </summary>
        public ShxArchivePlan Plan(IEnumerable<DwgScanResult> scans)
        {
            if (scans == null) throw new ArgumentNullException(nameof(scans));
            List<string> folders = DistinctLinkFolders(scans);
            List<string> files = new List<string>();
            foreach (string folder in folders)
            {
                foreach (string shx in EnumerateShx(folder))
                {
                    if (!NeverMove.Contains(Path.GetFileName(shx))) files.Add(shx);
                }
            }
            return new ShxArchivePlan(files, folders);
        }

        public IReadOnlyList<ShxArchiveEntry> Move(IEnumerable<DwgScanResult> scans)
        {
            if (scans == null) throw new ArgumentNullException(nameof(scans));
            List<ShxArchiveEntry> result = new List<ShxArchiveEntry>();
            foreach (string folder in DistinctLinkFolders(scans))
            {
                string archiveDir = Path.Combine(folder, ArchiveDirName);
                try
                {
                    EnsureDir(archiveDir);
                }
                catch (Exception ex)
                {
                    Diag.Error("fix_text", "archive", DiagReason.shx_archive_failed, ex, null);
                    // The folder's SHX files are left where they are, and the loop goes on to the
                    // next folder.
                    result.Add(new ShxArchiveEntry(folder, archiveDir, ShxArchiveStatus.Error, ex.Message));
                    continue;
                }
                foreach (string shx in EnumerateShx(folder))
                {
                    string name = Path.GetFileName(shx);
                    if (NeverMove.Contains(name))
                    {
                        // A skipped linetype shape file is recorded with the same path as both
                        // source and archive path.
                        result.Add(new ShxArchiveEntry(shx, shx, ShxArchiveStatus.SkippedLineTypeShape, null));
                        continue;
                    }
                    string target = Path.Combine(archiveDir, name);
                    try
                    {
                        // When an archived copy already exists, File.Replace overwrites it with
                        // the source and removes the source. No backup file is kept, because the
                        // backup path is null.
                        if (File.Exists(target)) File.Replace(shx, target, null, true);
                        else File.Move(shx, target);
                        result.Add(new ShxArchiveEntry(shx, target, ShxArchiveStatus.Moved, null));
                    }
                    catch (Exception ex)
                    {
                        Diag.Error("fix_text", "archive", DiagReason.shx_archive_failed, ex, null);
                        result.Add(new ShxArchiveEntry(shx, target, ShxArchiveStatus.Error, ex.Message));
                    }
                }
            }
            return result;
        }

        public IReadOnlyList<ShxArchiveEntry> Restore(IEnumerable<DwgScanResult> scans)
        {
            if (scans == null) throw new ArgumentNullException(nameof(scans));
            List<ShxArchiveEntry> result = new List<ShxArchiveEntry>();
            foreach (string folder in DistinctLinkFolders(scans))
            {
                string archiveDir = Path.Combine(folder, ArchiveDirName);
                // A folder with no archive directory contributes no entries.
                if (!Directory.Exists(archiveDir)) continue;
                // Every file in the archive folder is moved back, not only .shx files.
                foreach (string archived in Directory.GetFiles(archiveDir))
                {
                    string name = Path.GetFileName(archived);
                    string target = Path.Combine(folder, name);
                    try
                    {
                        // An existing file of the same name in the link folder is never
                        // overwritten. The archived copy stays put, with status
                        // SkippedAlreadyArchived.
                        if (File.Exists(target))
                        {
                            result.Add(new ShxArchiveEntry(archived, target, ShxArchiveStatus.SkippedAlreadyArchived, null));
                            continue;
                        }
                        File.Move(archived, target);
                        result.Add(new ShxArchiveEntry(archived, target, ShxArchiveStatus.Restored, null));
                    }
                    catch (Exception ex)
                    {
                        Diag.Error("fix_text", "archive", DiagReason.shx_restore_failed, ex, null);
                        result.Add(new ShxArchiveEntry(archived, target, ShxArchiveStatus.Error, ex.Message));
                    }
                }
                try
                {
                    // The archive folder is removed only once it is empty, so any skipped or
                    // failed file keeps it. An error here is swallowed.
                    if (!Directory.EnumerateFileSystemEntries(archiveDir).Any()) Directory.Delete(archiveDir);
                }
                catch
                {
                    // an archive folder that cannot be removed is left in place
                }
            }
            return result;
        }

        private static List<string> DistinctLinkFolders(IEnumerable<DwgScanResult> scans)
        {
            HashSet<string> folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (DwgScanResult scan in scans)
            {
                // Null scans and scans whose source does not exist are ignored. A path with no
                // directory part, such as a bare file name, is dropped.
                if (scan == null || !scan.SourceExists) continue;
                string dir = Path.GetDirectoryName(scan.Link.SourcePath);
                if (!string.IsNullOrEmpty(dir)) folders.Add(dir);
            }
            return folders.ToList();
        }

        private static IEnumerable<string> EnumerateShx(string dir)
        {
            // A missing folder yields no files.
            if (!Directory.Exists(dir)) yield break;
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            // Two passes, deduplicated by exact path. The second pass keeps only names that really
            // end in .shx, whatever their case.
            foreach (string file in Directory.GetFiles(dir, "*.shx", SearchOption.TopDirectoryOnly))
            {
                if (seen.Add(file)) yield return file;
            }
            foreach (string file in Directory.GetFiles(dir, "*.SHX", SearchOption.TopDirectoryOnly))
            {
                if (file.EndsWith(".shx", StringComparison.OrdinalIgnoreCase) && seen.Add(file)) yield return file;
            }
        }

        private static void EnsureDir(string path)
        {
            if (!Directory.Exists(path)) Directory.CreateDirectory(path);
        }
    }
}
