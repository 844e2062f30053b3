using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Collections.Concurrent;
using System.Threading.Tasks;


namespace Garvavel.Revit2024.Solrivel
{
    /// <summary>
    /// Checks one linked file and returns "broken_hebrew", "clean" or "unchecked". Every failure,
    /// timeout or refusal ends as "unchecked", never as "clean".
    /// </summary>
    internal sealed class SolrivelContentCheck
    {
        public readonly struct ProbeAnswer
        {
            private ProbeAnswer(ProbeKind kind, string? verdict) { Kind = kind; Verdict = verdict; }
            public ProbeKind Kind { get; }
            public string? Verdict { get; }
            public static ProbeAnswer Of(string verdict) => new(ProbeKind.Verdict, verdict);
            public static ProbeAnswer Unreadable => new(ProbeKind.Unreadable, null);
            public static ProbeAnswer NotNow => new(ProbeKind.NotNow, null);
        }

        public const long DefaultMaxBytes = 64L * 1024 * 1024;


        public const string ScratchPrefix = "solrivel-scan-";


        private const int CacheLimit = 1024;

        /// <summary>
        /// One probe at a time. The slot is held until the worker ends, even after its caller has
        /// given up waiting.
        /// </summary>
        private readonly SemaphoreSlim _one = new SemaphoreSlim(1, 1);


        /// <summary>
        /// Keyed by content hash, so a renamed or copied file with the same bytes reuses the
        /// verdict.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> _verdictByHash = new ConcurrentDictionary<string, string>(StringComparer.Ordinal);


        /// <summary>
        /// Keyed by full path, size and mtime ticks, so an unchanged file is not hashed again. The
        /// path comparison ignores case.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> _hashByStamp = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);



        private readonly Func<DwgProber?> _prober;

        private readonly TimeSpan _budget;

        private readonly long _maxBytes;

        private readonly string _scratchRoot;

        private int _probes;


        public SolrivelContentCheck(Func<DwgProber?> prober, TimeSpan? budget = null,
            long maxBytes = DefaultMaxBytes, string? scratchRoot = null)
        {
            // A null factory becomes one that yields no prober, so a dwg is declined rather than
            // the call throwing.
            _prober = prober ?? (() => null);
            _budget = budget ?? DefaultBudget;
            _maxBytes = maxBytes;
            _scratchRoot = string.IsNullOrEmpty(scratchRoot) ? DefaultScratchRoot : scratchRoot!;
        }

        public static string DefaultScratchRoot
        {
            get
            {
                try { return Path.Combine(Path.GetTempPath(), "Garvavel", "solrivel-scan"); }
                catch (Exception) { return Path.GetTempPath(); }
            }
        }

        public int Probes => Volatile.Read(ref _probes);

        public string Check(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path)) return "unchecked";

                var info = new FileInfo(path);
                if (!info.Exists) return "unchecked";
                if (info.Length > _maxBytes) return "unchecked";


                // Any change to size or write time gives a new stamp, and the file is hashed
                // again.
                string stamp = info.FullName + "|" + info.Length + "|" + info.LastWriteTimeUtc.Ticks;
                if (!_hashByStamp.TryGetValue(stamp, out var hash))
                {
                    hash = Sha256(info.FullName);
                    // An unreadable file is reported as "unchecked" and is not cached, so the next
                    // call tries again.
                    if (hash is null) return "unchecked";
                    Remember(_hashByStamp, stamp, hash);
                }

                if (_verdictByHash.TryGetValue(hash!, out var known)) return known;

                // Over the ~20 s wall the IO worker is the bottleneck; piling more reads
                // onto it lands every one past its budget. The engine call itself cannot
                // be stopped, only kept to one at a time.
                var wall = Stopwatch.StartNew();
                // Waiting for the slot comes out of the same budget. With the default of 20 s, a
                // caller that waits 15 s has 5 s left to probe.
                if (!_one.Wait(_budget)) return "unchecked";

                // Ownership of the slot passes to the worker once it is started. Until then, the
                // finally below releases it.
                var slot = new Slot(_one);
                bool handedToWorker = false;
                try
                {
                    // Re-check: another caller may have finished this exact file while
                    // we waited, and probing it again is what would pile the queue up.
                    if (_verdictByHash.TryGetValue(hash!, out var again)) return again;

                    var left = _budget - wall.Elapsed;
                    if (left <= TimeSpan.Zero) return "unchecked";

                    string full = info.FullName, key = hash!;
                    var task = Task.Run(() =>
                    {
                        try
                        {
                            var outcome = Probe(full, left);
                            // Only a non-null outcome is cached. A declined or failed probe (null)
                            // is retried on a later call.
                            if (outcome != null) Remember(_verdictByHash, key, outcome);
                            return outcome;
                        }
                        finally { slot.Release(); }
                    });
                    // From here the worker releases the slot. The finally must not release it as
                    // well.
                    handedToWorker = true;

                    // The engine call is not interruptible - a budget, not a kill.
                    task.ContinueWith(t => { var _ = t.Exception; },
                        TaskContinuationOptions.OnlyOnFaulted);

                    if (!task.Wait(left))
                    {
                        // If the caller gives up on timeout, the worker keeps the slot until the
                        // engine call ends, so the next caller waits rather than starting a
                        // second probe.
                        return "unchecked";
                    }
                    // A null from the probe, meaning declined or failed, is reported as
                    // "unchecked".
                    return task.Result ?? "unchecked";
                }
                finally { if (!handedToWorker) slot.Release(); }
            }
            catch (Exception) { return "unchecked"; }
        }

        /// <summary>
        /// Reads the caches only. It never hashes or probes, so it returns null for any file that
        /// Check has not seen at its current size and mtime.
        /// </summary>
        public string? Cached(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path)) return null;
                var info = new FileInfo(path);
                if (!info.Exists) return null;
                string stamp = info.FullName + "|" + info.Length + "|" + info.LastWriteTimeUtc.Ticks;
                if (!_hashByStamp.TryGetValue(stamp, out var hash)) return null;
                return _verdictByHash.TryGetValue(hash, out var known) ? known : null;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Returns null for "no answer" (uncached), and "unchecked" for a file that was read and
        /// judged unreadable (cached). Extensions other than .dwg and .dxf get null.
        /// </summary>
        private string? Probe(string path, TimeSpan timeLeft)
        {
            Interlocked.Increment(ref _probes);
            string ext = Path.GetExtension(path) ?? "";

            if (string.Equals(ext, ".dwg", StringComparison.OrdinalIgnoreCase))
                return ProbeDwg(path, timeLeft);

            if (!string.Equals(ext, ".dxf", StringComparison.OrdinalIgnoreCase)) return null;

            // A DXF copy is cheap on its own, but it is still work on the caller's
            // path, and it is bounded by the same byte budget.
            string scratch = Path.Combine(_scratchRoot, ScratchPrefix + Guid.NewGuid().ToString("N").Substring(0, 12));
            try
            {
                Directory.CreateDirectory(scratch);
                string copy = Path.Combine(scratch, "link.dxf");
                File.Copy(path, copy, overwrite: true);
                // A read-only source would otherwise leave a read-only copy, which the recursive
                // delete below could fail on.
                new FileInfo(copy).IsReadOnly = false;

                var r = new Garvavel.Core.Dwg.DxfTextReverser(false, true, (IReadOnlyCollection<string>?)null).ProbeReadOnly(copy);
                if (!r.Success) return "unchecked"; // unreadable - Solrivel will point at it
                // Reversed > 0: valid RTL Hebrew that would render backwards in Solrivel.
                // 0: the link does not carry such text, so leave it alone.
                return r.Reversed > 0 ? "broken_hebrew" : "clean";
            }
            catch (Exception) { return null; } // the copy or the read failed
            finally
            {
                // A delete that fails here is left for CleanStaleScratch at a later start.
                try { if (Directory.Exists(scratch)) Directory.Delete(scratch, recursive: true); }
                catch (Exception) { }
            }
        }

        // The probe is handed in rather than loaded here: the assembly holding it is
        // optional. null - no probe available (tests, a nulled delegate) - reads as
        // "decline", so a dwg is still not shown as clean.
        private string? ProbeDwg(string path, TimeSpan timeLeft)
        {
            DwgProber? probe;
            try { probe = _prober(); }
            catch (Exception) { probe = null; }
            if (probe is null) return null;

            ProbeAnswer a;
            try { a = probe(path, timeLeft); }
            catch (Exception) { a = ProbeAnswer.Unreadable; }

            switch (a.Kind)
            {
                case ProbeKind.Verdict:
                    // Any verdict string outside the two known ones is treated as a decline, so it
                    // is never cached.
                    return a.Verdict == "broken_hebrew" || a.Verdict == "clean" ? a.Verdict : null;
                case ProbeKind.Unreadable:
                    return "unchecked";
                default:
                    return null;
            }
        }


        public enum ProbeKind { Verdict, Unreadable, NotNow }

        public delegate ProbeAnswer DwgProber(string srcDwg, TimeSpan timeLeft);

        private static void Remember<T>(ConcurrentDictionary<string, T> map, string key, T value)
        {
            // Cleared, not LRU: 1024 distinct (path, size, mtime) and (sha) keys ought
            // to be more shapes than one studio edits in a sitting; otherwise the worst
            // this costs is one extra probe. The verdict cache is the guard.
            if (map.Count >= CacheLimit) map.Clear();
            // This can briefly pass the limit under concurrent writes. Clear only bounds growth,
            // and a lost entry costs one re-hash or re-probe.
            map[key] = value;
        }

        private static string? Sha256(string path)
        {
            try
            {
                // Shared read, write and delete: the link is a model Revit may well have open.
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.Read | FileShare.Write | FileShare.Delete))
                using (var sha = System.Security.Cryptography.SHA256.Create())
                    return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "");
            }
            catch (Exception) { return null; }
        }

        public const string HostProbeVerb = "probe";


        public static readonly TimeSpan DefaultBudget = TimeSpan.FromSeconds(20);
        public static readonly TimeSpan StaleAfter = TimeSpan.FromMinutes(10);

        /// <summary>
        /// Removes prefixed folders whose mtime is older than the cutoff. It returns the number
        /// removed, and 0 for a missing or empty root.
        /// </summary>
        public static int CleanStaleScratch(string root, TimeSpan olderThan)
        {
            int removed = 0;
            try
            {
                if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) return 0;
                var cutoff = DateTime.UtcNow - olderThan;
                foreach (var dir in Directory.GetDirectories(root, ScratchPrefix + "*"))
                {
                    try
                    {
                        // Directory mtime, not file.
                        if (Directory.GetLastWriteTimeUtc(dir) > cutoff) continue;
                        Directory.Delete(dir, recursive: true);
                        removed++;
                    }
                    catch (Exception) { /* in use; it will be offered again next start */ }
                }
            }
            catch (Exception) { }
            return removed;
        }


        public static int CleanStaleScratchAtStartup()
        {
            int n = CleanStaleScratch(DefaultScratchRoot, StaleAfter);
            // The temp root is swept as well, because DefaultScratchRoot falls back to it when
            // combining the path throws.
            try { n += CleanStaleScratch(Path.GetTempPath(), StaleAfter); }
            catch (Exception) { }
            return n;
        }

        private sealed class Slot
        {
            private readonly SemaphoreSlim _sem;
            private int _released;

            public Slot(SemaphoreSlim sem) { _sem = sem; }

            // Once only: either the caller, before the worker starts, or the worker releases.
            public void Release()
            {
                if (Interlocked.Exchange(ref _released, 1) != 0) return;
                try { _sem.Release(); }
                catch (Exception) { }
            }
        }

        // Once the host reports a committed trial, no further probes are sent.
        internal sealed class ChargeLatch
        {
            private int _tripped;
            public bool Tripped => Volatile.Read(ref _tripped) != 0;
            public void Trip() => Interlocked.Exchange(ref _tripped, 1);
        }


        /// <summary>
        /// Asks the external host to probe one file. Only a definite answer from it becomes a
        /// Verdict or Unreadable. Anything uncertain is NotNow, so nothing is cached.
        /// </summary>
        internal static ProbeAnswer ProbeThroughHost(string hostExe, Garvavel.Core.Dwg.Engine.IHostProcessRunner? runner,
            ChargeLatch latch, string src, TimeSpan timeLeft)
        {
            if (latch.Tripped) return ProbeAnswer.NotNow;

            // Clamped to at least 1 s and at most int.MaxValue ms. For example, 300 ms left still
            // gives the host 1000 ms.
            int ms = (int)Math.Max(1000, Math.Min(int.MaxValue, timeLeft.TotalMilliseconds));

            Garvavel.Core.Dwg.Engine.HostRunResult r;
            string last;
            try
            {
                var client = new Garvavel.Core.Dwg.Engine.EngineHostClient(hostExe, runner, ms);
                var proc = runner ?? new Garvavel.Core.Dwg.Engine.ProcessHostRunner();
                r = proc.Run(client.BuildStartInfo(HostProbeVerb, new[] { src }), ms);
            }
            catch (Exception) { return ProbeAnswer.NotNow; }

            if (r.TimedOut) return ProbeAnswer.NotNow; // outcome unknown: no relatch
            last = LastJsonLine(r.StdOut);
            // A committed trial trips the shared latch before the exit code is looked at, so every
            // later call returns NotNow without starting the host.
            if (Garvavel.Core.Dwg.Engine.EngineHostJson.GetBool(last, "trial_committed") == true)
            {
                latch.Trip();
                return ProbeAnswer.NotNow;
            }

            if (r.ExitCode == 0)
            {
                // The reply must echo the probe verb. Otherwise it belongs to something else and
                // is ignored.
                if (Garvavel.Core.Dwg.Engine.EngineHostJson.GetString(last, "verb") != HostProbeVerb)
                    return ProbeAnswer.NotNow;
                switch (Garvavel.Core.Dwg.Engine.EngineHostJson.GetString(last, "status"))
                {
                    case "broken_hebrew": return ProbeAnswer.Of("broken_hebrew");
                    case "clean":         return ProbeAnswer.Of("clean");
                    case "unchecked":     return ProbeAnswer.Unreadable;
                    default:              return ProbeAnswer.NotNow;
                }
            }
            if (Garvavel.Core.Dwg.Engine.EngineHostJson.GetBool(last, "locked") == true) return ProbeAnswer.NotNow;
            {
                int x = r.ExitCode;
                // Only these two exit codes count as a file the host could not read. Every other
                // failure stays retryable.
                if (x == 5 || x == 8) return ProbeAnswer.Unreadable;
            }
            return ProbeAnswer.NotNow;
        }

        private static string LastJsonLine(string? stdout)
        {
            if (string.IsNullOrEmpty(stdout)) return "";
            var lines = stdout!.Replace("\r\n", "\n").Split('\n');
            for (int i = lines.Length - 1; i >= 0; i--)
            {
                var t = lines[i].Trim();
                // The last line that looks like a JSON object wins, so log text printed before the
                // reply is skipped.
                if (t.Length > 1 && t[0] == '{' && t[t.Length - 1] == '}') return t;
            }
            return "";
        }

        /// <summary>
        /// The latch is shared by every prober this factory builds. The host path is looked up
        /// again each time a prober is requested, so a host installed later is found.
        /// </summary>
        public static Func<DwgProber?> HostEngineProber(string? addinDir,
            Garvavel.Core.Dwg.Engine.IHostProcessRunner? runner = null)
        {
            var latch = new ChargeLatch();
            return () =>
            {
                string? host;
                try { host = Garvavel.Core.Dwg.Engine.EngineHostClient.Locate(addinDir); }
                catch (Exception) { host = null; }
                if (host is null) return null;
                string h = host!;
                return (src, timeLeft) => ProbeThroughHost(h, runner, latch, src, timeLeft);
            };
        }
    }
}
