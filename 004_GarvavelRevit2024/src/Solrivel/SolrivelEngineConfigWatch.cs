using System;
using System.IO;
using System.Threading;

namespace Garvavel.Revit2024.Solrivel
{
    // Watches the folder that holds the engine's settings file (and the API key
    // beside it), and raises a debounced callback when either appears, changes,
    // is renamed or is removed, so connecting the engine after start-up is picked
    // up without restarting Revit.
    internal sealed class SolrivelEngineConfigWatch : IDisposable
    {
        // A burst of writes (a temp file, then the real one) costs one callback.
        public const int DefaultDebounceMs = 500;

        private readonly string _folder;
        private readonly string _configName;
        private readonly string _keyName;
        private readonly Action _changed;
        private readonly Timer _timer;

        private FileSystemWatcher? _watcher;
        private volatile bool _disposed;
        private int _fired;

        /// <summary>
        /// Only the leaf name of the key file is kept. The watch covers the config file's folder,
        /// so a key file is seen only if it sits in that same folder.
        /// </summary>
        public SolrivelEngineConfigWatch(string engineConfigFile, string? engineKeyFile, Action changed,
            int debounceMs = DefaultDebounceMs)
        {
            _changed = changed ?? throw new ArgumentNullException(nameof(changed));
            string full = Path.GetFullPath(engineConfigFile ?? throw new ArgumentNullException(nameof(engineConfigFile)));
            _folder = Path.GetDirectoryName(full) ?? "";
            _configName = Path.GetFileName(full);
            _keyName = string.IsNullOrEmpty(engineKeyFile) ? "" : Path.GetFileName(engineKeyFile!);
            // The debounce is at least 10 ms.
            DebounceMs = Math.Max(10, debounceMs);
            // Created disarmed. Kick arms it one-shot, and each further kick pushes the single
            // fire back again.
            _timer = new Timer(_ => Fire(), null, Timeout.Infinite, Timeout.Infinite);
        }

        public int DebounceMs { get; }
        public int FiredCount => Volatile.Read(ref _fired);
        public bool Watching => _watcher != null;

        public bool Start()
        {
            if (_disposed) return false;
            // A second call is a no-op that reports success. After Dispose the watch cannot be
            // started again.
            if (_watcher != null) return true;
            try
            {
                if (_folder.Length == 0) return false;
                // The folder is created so the watcher can attach before the engine has ever
                // written there.
                Directory.CreateDirectory(_folder);
                var w = new FileSystemWatcher(_folder)
                {
                    IncludeSubdirectories = false,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size |
                                   NotifyFilters.LastWrite | NotifyFilters.CreationTime,
                };
                w.Changed += OnEvent;
                w.Created += OnEvent;
                w.Deleted += OnEvent;
                w.Renamed += OnRenamed;
                // On a watcher error a refresh is forced, because the lost events cannot be told
                // apart from real changes.
                w.Error += (_, __) => Kick(); // a lost buffer looks exactly like a missed change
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

        // The config file or the key file, or the .tmp a writer puts down before
        // either lands.
        internal bool IsEngineFile(string? name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            var leaf = Path.GetFileName(name);
            if (Same(leaf, _configName) || Same(leaf, _configName + ".tmp")) return true;
            return _keyName.Length > 0 && (Same(leaf, _keyName) || Same(leaf, _keyName + ".tmp"));
        }

        private static bool Same(string? a, string b) =>
            string.Equals(a, b, StringComparison.OrdinalIgnoreCase); // NTFS

        private void OnEvent(object sender, FileSystemEventArgs e)
        {
            if (IsEngineFile(e.Name)) Kick();
        }

        private void OnRenamed(object sender, RenamedEventArgs e)
        {
            // The new name is what the machine now carries; a rename OUT is a .tmp
            // the holder wrote before the real landing. Either kicks.
            if (IsEngineFile(e.Name) || IsEngineFile(e.OldName)) Kick();
        }

        // Push entry, exposed so the debounce is drivable without the OS noticing
        // anything. Restarts the wait, so a burst of events is one callback.
        internal void Kick()
        {
            if (_disposed) return;
            try { _timer.Change(DebounceMs, Timeout.Infinite); } catch (Exception) { }
        }

        private void Fire()
        {
            // A timer callback already queued can still run after Dispose. This check keeps it
            // from reaching the callback.
            if (_disposed) return;
            Interlocked.Increment(ref _fired);
            try { _changed(); }
            catch (Exception ex) { SolrivelHostLog.Write("engine_watch", "refresh_failed", ex.GetType().Name); }
        }

        public void Dispose()
        {
            _disposed = true;
            try
            {
                if (_watcher != null) { _watcher.EnableRaisingEvents = false; _watcher.Dispose(); }
            }
            catch (Exception) { }
            _watcher = null;
            try { _timer.Dispose(); } catch (Exception) { }
        }
    }
}
