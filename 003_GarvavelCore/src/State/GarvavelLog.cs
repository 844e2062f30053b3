using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace Garvavel.Core.State
{
    /// <summary>
    /// The diagnostic log: diagnostic.log in the data folder, one "[time] tag: detail" line per
    /// event. Past 1 MB the file moves to diagnostic.log.1 and a new one starts. Never throws.
    /// </summary>
    public static class GarvavelLog
    {
        private const long MaxBytes = 1024 * 1024;
        private static readonly object Gate = new object();
        private static readonly UTF8Encoding Utf8NoBom = new UTF8Encoding(false);

        public static string LogPath => Path.Combine(GarvavelConfig.DataDir(), "diagnostic.log");

        public static void Write(string tag, string detail)
        {
            try
            {
                string line = "[" + DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture) + "] "
                    + tag + ": " + detail + Environment.NewLine;
                string path = LogPath;
                lock (Gate)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    var fi = new FileInfo(path);
                    if (fi.Exists && fi.Length > MaxBytes)
                    {
                        string old = path + ".1";
                        if (File.Exists(old)) File.Delete(old);
                        File.Move(path, old);
                    }
                    File.AppendAllText(path, line, Utf8NoBom);
                }
            }
            catch { /* logging must never break the caller */ }
        }

        public static void Exception(string tag, Exception ex)
        {
            Write(tag, ex == null ? "(null exception)" : ex.GetType().Name + ": " + ex.Message + Environment.NewLine + ex.StackTrace);
        }

        /// <summary>A value as one quoted log token: line breaks become spaces, quotes become apostrophes.</summary>
        public static string Tok(string value)
        {
            if (value == null) return "<null>";
            return "\"" + value.Replace("\r", " ").Replace("\n", " ").Replace('"', '\'') + "\"";
        }
    }
}
