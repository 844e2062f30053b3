using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Garvavel.Core.Telemetry
{
    /// <summary>Length + byte caps for the on-disk telemetry queue: a hard ceiling.</summary>
    public static class QueueStore
    {
        /// <summary>Lines kept, oldest dropped first.</summary>
        public const int MaxLines = 256;
        /// <summary>Max UTF-16 chars of one stored line.</summary>
        public const int MaxLineChars = 8192;
        /// <summary>Fail-closed size cap on the queue FILE — enforced BEFORE reading.</summary>
        public const long MaxFileBytes = 2L * 1024 * 1024;

        /// <summary>
        /// Persist the outbox: only well-formed single-line JSON objects are kept, the
        /// newest <see cref="MaxLines"/> of them, written BOM-less. An empty outbox deletes
        /// the file.
        /// </summary>
        public static void Save(string path, IEnumerable<string> bodies)
        {
            try
            {
                var clamped = new List<string>();
                // Lines failing Acceptable are dropped silently rather than written, so a bad
                // event can never corrupt the one-JSON-object-per-line file.
                foreach (string line in bodies) if (Acceptable(line)) clamped.Add(line);
                if (clamped.Count > MaxLines)
                    clamped.RemoveRange(0, clamped.Count - MaxLines);      // newest MaxLines kept
                if (clamped.Count == 0) { Delete(path); return; }

                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllLines(path, clamped, new UTF8Encoding(false)); // BOM-less
            }
            catch { /* ignore — telemetry must never surface an error to the host */ }
        }

        public static List<string> Load(string path)
        {
            var result = new List<string>();
            try
            {
                var fi = new FileInfo(path);
                if (!fi.Exists) return result;
                // Checking the length before reading means an oversized or tampered file is never
                // loaded into memory, and it is deleted so the next start is clean.
                if (fi.Length > MaxFileBytes) { Delete(path); return result; }  // fail closed

                // Reading stops after MaxLines accepted lines, so the oldest entries are the ones
                // kept on load, while Save keeps the newest.
                foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
                {
                    if (Acceptable(line)) result.Add(line);
                    if (result.Count >= MaxLines) break;
                }
            }
            catch { /* ignore */ }
            return result;
        }

        public static void Delete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); } catch { /* ignore */ }
        }

        private static bool Acceptable(string s)
        {
            // A cheap shape check, not a JSON parse: braces at both ends, within the size cap, and
            // no line breaks that would split one record across lines.
            return !string.IsNullOrWhiteSpace(s) && s.Length <= MaxLineChars && s[0] == '{' &&
                   s[s.Length - 1] == '}' && s.IndexOf('\n') < 0 && s.IndexOf('\r') < 0;
        }
    }
}
