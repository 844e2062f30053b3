using System.Collections.Generic;

namespace Garvavel.Core.Mcp
{
    /// <summary>Logs each distinct reason once, so a retry every few seconds doesn't flood the log.</summary>
    public sealed class BridgeLogOnce
    {
        private readonly HashSet<string> _logged = new HashSet<string>();

        /// <summary>True the first time <paramref name="key"/> is seen since the last <see cref="Reset"/>.</summary>
        public bool ShouldLog(string key)
        {
            lock (_logged) return _logged.Add(key ?? "");
        }

        public void Reset()
        {
            lock (_logged) _logged.Clear();
        }
    }
}
