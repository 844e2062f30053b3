using System.IO;

namespace Garvavel.Core.Io
{
    /// <summary>The pipeline's throw-away working copies.</summary>
    public static class ScratchFile
    {
        /// <summary>Removes a scratch file if it is there; a failure leaves it behind, never throws.</summary>
        public static void Delete(string path)
        {
            try { if (!string.IsNullOrEmpty(path) && File.Exists(path)) File.Delete(path); }
            catch { }
        }

        /// <summary>Copies a file to a scratch location, overwriting an old scratch copy.</summary>
        public static void Copy(string source, string dest) => File.Copy(source, dest, true);
    }
}
