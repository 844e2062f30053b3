using System;
using System.IO;
using System.Threading;

namespace Garvavel.Revit2024.Solrivel
{
    /// <summary>
    /// Watches the engine config and key files and calls the observer once per quiet gap
    /// (trailing debounce, 500 ms by default) on the timer thread. Watcher errors fire the
    /// observer too.
    /// </summary>
    internal sealed class SolrivelEngineConfigWatch : IDisposable
    {
        public const int DefaultDebounceMs = 500;

        private readonly string _folder;
        /// <summary>
        /// This holds the file name only, with no folder.
        /// </summary>
        private readonly string _configName;     // "config"
        private readonly string _keyName;        // "" when no key file
        private readonly Action _changed;
        private readonly Timer _timer;
        private FileSystemWatcher _watcher;
        private volatile bool _disposed;
        private int _fired;

        /// Only the directory is watched; the file names select events
        /// (a `.tmp`→file rename is matched too).
        public SolrivelEngineConfigWatch(string engineConfigFile, string engineKeyFile, Action changed,
            int debounceMs = DefaultDebounceMs)
        {
            _changed = changed ?? throw new ArgumentNullException(nameof(changed));
            var full = Path.GetFullPath(
                engineConfigFile ?? throw new ArgumentNullException(nameof(engineConfigFile)));
            // A bare root path has no directory name, so this is empty; Start then refuses to
            // watch.
            _folder = Path.GetDirectoryName(full) ?? "";
            _configName = Path.GetFileName(full);
            _keyName = string.IsNullOrEmpty(engineKeyFile) ? "" : Path.GetFileName(engineKeyFile);
            // Values under 10 ms are raised to 10.
            DebounceMs = Math.Max(10, debounceMs);
            // Created disarmed; only Kick arms it, and each Kick pushes the one-shot deadline
            // back.
            _timer = new Timer(_ => Fire(), null, Timeout.Infinite, Timeout.Infinite);
        }

        /// The trailing-debounce quiet gap, in ms.
        public int DebounceMs { get; }

        /// Observer invocations delivered so far.
        public int FiredCount => Volatile.Read(ref _fired);

        public bool Watching => _watcher != null;

        /// Arms the watch. True when armed (also on re-call); false when disposed or
        /// the folder cannot be watched (logged).
        public bool Start()
        {
            if (_disposed) return false;
            if (_watcher != null) return true;
            try
            {
                if (_folder.Length == 0) return false;
                Directory.CreateDirectory(_folder);
                var w = new FileSystemWatcher(_folder)
                {
                    // Top folder ONLY.
                    IncludeSubdirectories = false,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size
                                 | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
                };
                w.Changed += OnEvent;
                w.Created += OnEvent;
                w.Deleted += OnEvent;
                w.Renamed += OnRenamed;
                // Overflow / access-denied: unknown → recount.
                w.Error += (s, e) => Kick();
                w.EnableRaisingEvents = true;
                _watcher = w;
                return true;
            }
            catch (Exception ex)
            {
                SolrivelHostLog.Write("engine_watch", "start_failed", ex.GetType().Name);
                return false;
            }
        }

        /// True for the config file and the key file, and their `.tmp` images. Exact names,
        /// never prefixes.
        internal bool IsEngineFile(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            var n = Path.GetFileName(name);
            if (Same(n, _configName) || Same(n, _configName + ".tmp")) return true;
            // With no key file, only the config names match.
            return _keyName.Length > 0 && (Same(n, _keyName) || Same(n, _keyName + ".tmp"));
        }

        private static bool Same(string a, string b) =>
            string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        private void OnEvent(object sender, FileSystemEventArgs e)
        {
            if (IsEngineFile(e.Name)) Kick();
        }

        private void OnRenamed(object sender, RenamedEventArgs e)
        {
            // Both names are checked, so a rename from file.tmp to file, or from file to something
            // else, both count.
            if (IsEngineFile(e.Name) || IsEngineFile(e.OldName)) Kick();
        }

        /// Re-arms the debounce window.
        internal void Kick()
        {
            if (_disposed) return;
            try { _timer.Change(DebounceMs, Timeout.Infinite); } catch (Exception) { }
        }

        /// The debounce timer fired: one quiet gap passed. Exceptions are swallowed —
        /// a timer callback must never kill Revit's thread pool.
        private void Fire()
        {
            if (_disposed) return;
            Interlocked.Increment(ref _fired);
            try { _changed(); }
            catch (Exception ex)
            { SolrivelHostLog.Write("engine_watch", "refresh_failed", ex.GetType().Name); }
        }

        public void Dispose()
        {
            // Set first, so events already queued see it and return.
            _disposed = true;            // a late armed Fire sees the flag and skips
            try
            {
                if (_watcher != null)
                {
                    _watcher.EnableRaisingEvents = false;
                    _watcher.Dispose();
                }
            }
            catch (Exception) { }
            _watcher = null;
            // A callback already running can still finish after this returns.
            try { _timer.Dispose(); } catch (Exception) { }
        }
    }
}
