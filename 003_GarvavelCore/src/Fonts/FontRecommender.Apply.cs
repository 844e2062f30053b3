/*
 * Read-only result types that report, for each SHX font, which font was applied and with what
 * status, and for the whole run, which mapping file and backup were involved and whether the file
 * was written.
 */
using System.Collections.Generic;

namespace Garvavel.Core.Fonts
{
    /// <summary>
    /// Per-font outcome; the constructor stores its arguments unchecked, so any of the strings may
    /// be null.
    /// </summary>
    public sealed class ApplyEntryResult
    {
        public ApplyEntryResult(string shxFont, string font, ApplyEntryStatus status,
                                string previousFont)
        {
            ShxFont = shxFont;
            Font = font;
            Status = status;
            PreviousFont = previousFont;
        }

        public string ShxFont { get; }
        public string Font { get; }
        public ApplyEntryStatus Status { get; }

        public string PreviousFont { get; }
    }

    /// <summary>
    /// Detailed outcome of applying font recommendations to a mapping file.
    /// </summary>
    public sealed class ApplyResult
    {
        public ApplyResult(string mapPath, string backupPath,
                           IReadOnlyList<ApplyEntryResult> entries, bool fileWritten)
        {
            MapPath = mapPath;
            BackupPath = backupPath;
            Entries = entries;
            FileWritten = fileWritten;
        }

        public string MapPath { get; }
        public string BackupPath { get; }
        public IReadOnlyList<ApplyEntryResult> Entries { get; }

        public bool FileWritten { get; }
    }
}
