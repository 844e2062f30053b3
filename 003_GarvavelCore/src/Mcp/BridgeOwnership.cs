using System;
using System.IO;

namespace Garvavel.Core.Mcp
{
    /// <summary>
    /// Which Revit serves the bridge queue: the one holding bridge.lock open with no sharing. The
    /// system drops the handle when a process ends, so a killed owner never blocks the next one.
    /// </summary>
    public sealed class BridgeOwnership : IDisposable
    {
        private FileStream _lock;

        private BridgeOwnership(FileStream handle) { _lock = handle; }

        public bool Owns => _lock != null;

        /// <summary>Never null and never throws: a queue held elsewhere (or any IO error) gives one that does not own.</summary>
        public static BridgeOwnership TryAcquire(string baseDir)
        {
            try
            {
                Directory.CreateDirectory(baseDir);
                return new BridgeOwnership(new FileStream(Path.Combine(baseDir, "bridge.lock"),
                    FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None));
            }
            catch (Exception) { return new BridgeOwnership(null); }
        }

        public void Dispose()
        {
            var h = _lock;
            _lock = null;
            h?.Dispose();
        }
    }
}
