/*
 * Returns the last few lines of a log that another process may still be writing. Missing paths, a
 * line count below 1 and any I/O failure give "".
 */
using System;
using System.IO;
using System.Text;

namespace Garvavel.Revit2024.Solrivel
{
    /// <summary>Last lines of a log file, read from at most its final 256 KiB.</summary>
    internal static class SolrivelLogTail
    {
        private const int MaxBytes = 262144;

        public static string Tail(string path, int lines)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path) || lines < 1) return "";

                // Sharing write and delete lets the log's writer keep the file open while this
                // reads it.
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                                                   FileShare.Read | FileShare.Write | FileShare.Delete))
                {
                    // Only the final 262144 bytes are loaded. When the file is longer than that,
                    // the first line in the window can start mid-line.
                    long start = Math.Max(0L, stream.Length - MaxBytes);
                    stream.Seek(start, SeekOrigin.Begin);
                    var buffer = new byte[stream.Length - start];
                    int total = 0;
                    // Read can return fewer bytes than asked for, so this loops until the buffer
                    // is full or the stream ends.
                    while (total < buffer.Length)
                    {
                        int read = stream.Read(buffer, total, buffer.Length - total);
                        if (read <= 0) break;
                        total += read;
                    }

                    string[] all = new UTF8Encoding(false).GetString(buffer, 0, total).Split(new[] { '\n' }, StringSplitOptions.None);
                    int count = all.Length;
                    // A trailing newline leaves an empty last piece, which is dropped so it does
                    // not count as a line.
                    if (count > 0 && all[count - 1].Length == 0) count--;

                    // Example: "a\r\nb\r\n" with lines=1 splits into "a\r", "b\r" and "". The
                    // count drops to 2, reading starts at index 1, and "b" is returned once its \r
                    // is trimmed.
                    int first = Math.Max(0, count - lines);
                    var text = new StringBuilder();
                    for (int i = first; i < count; i++)
                    {
                        if (text.Length > 0) text.Append('\n');
                        text.Append(all[i].TrimEnd('\r'));
                    }
                    return text.ToString();
                }
            }
            catch (Exception)
            {
                return "";
            }
        }
    }
}
