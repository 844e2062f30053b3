using System;
using System.IO;
using System.Text;

namespace Garvavel.Revit2024.Solrivel
{
    /// <summary>
    /// The last lines of a log file, for a live view that polls. Only the
    /// file's final bytes are ever read, so a log grown to megabytes still
    /// renders quickly.
    /// </summary>
    internal static class SolrivelLogTail
    {
        /// <summary>How far back to read at most.</summary>
        private const int MaxBytes = 256 * 1024;

        /// <summary>The last <paramref name="lines"/> lines (LF-separated,
        /// trailing CR stripped) from the final bytes of the file.
        /// Missing file or fewer than one line requested: "".
        /// The file is opened shared for reading, writing and deletion.
        /// Returns "" on any failure.</summary>
        public static string Tail(string path, int lines)
        {
            try
            {
                // A non-positive line count returns early, so the later arithmetic always sees at
                // least one line.
                if (string.IsNullOrEmpty(path) || !File.Exists(path) || lines < 1) return "";
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                           FileShare.ReadWrite | FileShare.Delete))
                {
                    // For a 1 MB file reading starts at byte 786432; a file under 256 KB is read
                    // whole.
                    var start = Math.Max(0L, fs.Length - MaxBytes);
                    fs.Seek(start, SeekOrigin.Begin);
                    // Length is read once before reading; bytes appended afterwards are ignored
                    // and a truncation ends the loop early.
                    var buf = new byte[fs.Length - start];
                    var got = 0;
                    while (got < buf.Length)
                    {
                        var n = fs.Read(buf, got, buf.Length - got);
                        if (n <= 0) break;
                        got += n;
                    }
                    // The window may start mid-character or mid-line; a split leading UTF-8
                    // sequence decodes as replacement characters and the first line may be
                    // partial.
                    var text = new UTF8Encoding(false).GetString(buf, 0, got);
                    var parts = text.Split('\n');
                    var end = parts.Length;
                    // A final LF would otherwise count as one empty last line and displace a real
                    // line.
                    if (end > 0 && parts[end - 1].Length == 0) end--; // trailing LF
                    var first = Math.Max(0, end - lines);
                    var sb = new StringBuilder();
                    for (var i = first; i < end; i++)
                    {
                        if (sb.Length > 0) sb.Append('\n');
                        sb.Append(parts[i].TrimEnd('\r'));
                    }
                    return sb.ToString();
                }
            }
            catch (Exception)
            {
                return "";
            }
        }
    }
}
