using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Garvavel.Core;

namespace Garvavel.Revit2024.Solrivel
{
/// Classifies one list item's source drawing as reversed-Hebrew text ("broken_hebrew"),
/// "clean", or "unchecked". DXF files are read on-device off a private scratch copy; DWG
/// files go to the supplied prober (the desktop engine host). Verdicts are cached by the
/// content hash, and probes run one at a time, each under its own wall-clock budget.
internal sealed class SolrivelContentCheck
{
    /// <summary>
    /// 64 MiB (64 × 1024 × 1024); a file over this size is answered "unchecked" before it is hashed
    /// or probed.
    /// </summary>
    public const long DefaultMaxBytes = 67108864L;
    public const string ScratchPrefix = "solrivel-scan-";
    /// <summary>
    /// Each cache is cleared in full once it holds this many entries; there is no per-entry
    /// eviction.
    /// </summary>
    private const int CacheLimit = 1024;
    public const string HostProbeVerb = "probe";                       // the engine verb
    private readonly Func<DwgProber> _prober;
    /// <summary>
    /// The one-at-a-time gate; a detached probe still holds it until that probe's task finishes.
    /// </summary>
    private readonly SemaphoreSlim _one = new SemaphoreSlim(1, 1);
    private readonly TimeSpan _budget;                                 // the wall-clock budget
    private readonly long _maxBytes;
    private readonly string _scratchRoot;
    private int _probes;                                               // probe accounting
    private readonly ConcurrentDictionary<string, string> _verdictByHash = new ConcurrentDictionary<string, string>(StringComparer.Ordinal);
    /// <summary>
    /// Maps "path|length|write ticks" to the content hash, so an unchanged file is not re-hashed.
    /// The key ignores case, as Windows paths do.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _hashByStamp = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    public delegate SolrivelContentCheck.ProbeAnswer DwgProber(string srcDwg, TimeSpan timeLeft);

    /// ONE answer of a DWG probe.
    public readonly struct ProbeAnswer
    {
        private ProbeAnswer(ProbeKind kind, string verdict) { Kind = kind; Verdict = verdict; }
        public ProbeKind Kind { get; }
        public string Verdict { get; }
        public static ProbeAnswer Of(string verdict) => new ProbeAnswer(ProbeKind.Verdict, verdict);
        public static ProbeAnswer Unreadable { get; } = new ProbeAnswer(ProbeKind.Unreadable, null);
        public static ProbeAnswer NotNow { get; } = new ProbeAnswer(ProbeKind.NotNow, null);
    }

    public enum ProbeKind
    {
        Verdict = 0,
        Unreadable = 1,
        NotNow = 2,
    }

    /// Trips once the engine reports a committed trial; every later host probe answers NotNow.
    /// Read/written atomically because two drains can overlap.
    internal sealed class ChargeLatch
    {
        private int _tripped;                                                  // Interlocked(0/1)
        public bool Tripped { get { return Volatile.Read(ref _tripped) != 0; } }
        public void Trip() { Interlocked.Exchange(ref _tripped, 1); }
    }

    public SolrivelContentCheck(Func<DwgProber> prober,
        TimeSpan? budget = null,
        long maxBytes = DefaultMaxBytes,
        string scratchRoot = null)
    {
        // `prober` supplies the DWG read path (null → DWG files are never probed).
        _prober = prober ?? (() => null);
        _budget = budget ?? DefaultBudget;
        _maxBytes = maxBytes;
        _scratchRoot = string.IsNullOrEmpty(scratchRoot) ? DefaultScratchRoot : scratchRoot;
    }

    /// The scratch root under the temp folder; the temp folder itself when it cannot be built.
    public static string DefaultScratchRoot
    {
        get
        {
            try { return System.IO.Path.Combine(System.IO.Path.GetTempPath(), "Garvavel", "solrivel-scan"); }
            catch (Exception) { return System.IO.Path.GetTempPath(); }
        }
    }

    public int Probes => Volatile.Read(ref _probes);

    /// <summary>
    /// Never throws and never returns null: every failure, timeout or missing engine comes back as
    /// "unchecked". Only broken_hebrew and clean verdicts are cached, never "unchecked" from a
    /// timeout.
    /// </summary>
    public string Check(string path)
    {
        try
        {
            if (string.IsNullOrEmpty(path)) return "unchecked";
            var info = new FileInfo(path);
            if (!info.Exists) return "unchecked";                  // unreadable, not clean
            if (info.Length > _maxBytes) return "unchecked";       // never probed
            // A rewrite changes the length or the write time, so a new stamp forces a fresh hash.
            var stamp = info.FullName + "|" + info.Length + "|" + info.LastWriteTimeUtc.Ticks;
            string hash;
            if (!_hashByStamp.TryGetValue(stamp, out hash))
            {
                hash = Sha256(info.FullName);                      // the content hash
                if (hash == null) return "unchecked";
                Remember(_hashByStamp, stamp, hash);
            }
            // Cache keyed by the content HASH, never the path: the
            // same content re-presented under another name is not probed again.
            string hit;
            if (_verdictByHash.TryGetValue(hash, out hit)) return hit;
            // One probe at a time: a burst holds at most one probe's worth.
            var sw = Stopwatch.StartNew();
            // The wait for the gate uses the same budget as the probe. Time spent queued is taken
            // out of what the probe itself gets.
            if (!_one.Wait(_budget)) return "unchecked";
            var slot = new Slot(_one);
            var detached = false;
            try
            {
                // Another caller may have cached this hash while this one waited, so the cache is
                // checked again under the gate.
                if (_verdictByHash.TryGetValue(hash, out hit)) return hit;     // waited out the gate
                var left = _budget - sw.Elapsed;
                if (left <= TimeSpan.Zero) return "unchecked";
                var file = info.FullName;
                var probeHash = hash;
                // The probe runs on its own task so a slow probe can be left running. The task
                // releases the gate only when the probe really ends, which keeps later callers
                // from overlapping a runaway probe.
                var probe = System.Threading.Tasks.Task.Run<string>(() =>
                {
                    try { var v = Probe(file, left); if (v != null) Remember(_verdictByHash, probeHash, v); return v; }
                    finally { slot.Release(); }                        // released when THIS probe truly stops
                });
                // From here the task owns the release, so the finally below must not release
                // again.
                detached = true;
                probe.ContinueWith(t => { var _ = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);   // no unobserved leaks
                // On timeout the task keeps the gate until its probe ends, so the next caller
                // waits rather than starting a second probe.
                if (!probe.Wait(left)) return "unchecked";
                return probe.Result ?? "unchecked";
            }
            finally { if (!detached) slot.Release(); }
        }
        catch (Exception) { return "unchecked"; }                      // ANY doubt → unchecked
    }

    /// The cached verdict for a file already probed, or null — hash-keyed,
    /// so a rewritten file is probed again.
    public string Cached(string path)
    {
        try
        {
            if (string.IsNullOrEmpty(path)) return null;
            var info = new FileInfo(path);
            if (!info.Exists) return null;
            var stamp = info.FullName + "|" + info.Length + "|" + info.LastWriteTimeUtc.Ticks;
            string hash;
            if (!_hashByStamp.TryGetValue(stamp, out hash)) return null;
            string hit;
            return _verdictByHash.TryGetValue(hash, out hit) ? hit : null;
        }
        catch (Exception) { return null; }
    }

    private string Probe(string path, TimeSpan timeLeft)
    {
        // Counts every attempt, including file types that give no verdict.
        Interlocked.Increment(ref _probes);
        var ext = System.IO.Path.GetExtension(path) ?? "";
        if (string.Equals(ext, ".dwg", StringComparison.OrdinalIgnoreCase)) return ProbeDwg(path, timeLeft);
        // Returning null, rather than "unchecked", leaves the result uncached so a later call can
        // try again.
        if (!string.Equals(ext, ".dxf", StringComparison.OrdinalIgnoreCase)) return null;   // no other file types

        // .dxf: a read-only probe off a private scratch copy.
        var scratch = System.IO.Path.Combine(_scratchRoot, ScratchPrefix + Guid.NewGuid().ToString("N").Substring(0, 12));
        try
        {
            System.IO.Directory.CreateDirectory(scratch);
            var link = System.IO.Path.Combine(scratch, "link.dxf");
            System.IO.File.Copy(path, link, true);
            // The copy keeps the source's read-only attribute. Clearing it lets the scratch folder
            // be deleted in the finally block.
            new System.IO.FileInfo(link).IsReadOnly = false;
            var r = new Garvavel.Core.Dwg.DxfTextReverser(false, true, null).ProbeReadOnly(link);
            // A broken DXF is an unchecked source.
            if (!r.Success) return "unchecked";
            return r.Reversed > 0 ? "broken_hebrew" : "clean";
        }
        catch (Exception) { return null; }
        finally
        {
            try { if (System.IO.Directory.Exists(scratch)) System.IO.Directory.Delete(scratch, true); }
            catch (Exception) { }                                       // best-effort cleanup
        }
    }

    /// DWG: asks the resolved prober; no prober → no verdict.
    private string ProbeDwg(string path, TimeSpan timeLeft)
    {
        DwgProber prober;
        try { prober = _prober(); } catch (Exception) { prober = null; }
        if (prober == null) return null;                               // engine absent
        ProbeAnswer answer;
        try { answer = prober(path, timeLeft); } catch (Exception) { answer = ProbeAnswer.Unreadable; }
        switch (answer.Kind)
        {
            case ProbeKind.Verdict:
                // Any other verdict string is dropped rather than passed on or cached.
                return answer.Verdict == "broken_hebrew" || answer.Verdict == "clean" ? answer.Verdict : null;
            case ProbeKind.Unreadable: return "unchecked";             // "not checked"
            default: return null;
        }
    }

    private static void Remember(ConcurrentDictionary<string, string> map, string key, string value)
    {
        // Clearing before the write keeps the map at no more than CacheLimit entries.
        if (map.Count >= CacheLimit) map.Clear();
        map[key] = value;
    }

    private static string Sha256(string path)
    {
        try
        {
            // Shared read/write/delete access lets the hash be taken while another program has the
            // drawing open.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "");
        }
        catch (Exception) { return null; }
    }

    /// Removes stale scratch children ONLY by their `solrivel-scan-` prefix (never a
    /// directory it did not create).
    public static int CleanStaleScratch(string root, TimeSpan olderThan)
    {
        var removed = 0;
        try
        {
            if (string.IsNullOrEmpty(root) || !System.IO.Directory.Exists(root)) return 0;
            var cutoff = DateTime.UtcNow - olderThan;
            foreach (var child in System.IO.Directory.GetDirectories(root, ScratchPrefix + "*"))
            {
                try
                {
                    // A folder written within olderThan may still belong to a live probe, so it is
                    // skipped.
                    if (System.IO.Directory.GetLastWriteTimeUtc(child) > cutoff) continue;
                    System.IO.Directory.Delete(child, true);
                    removed++;
                }
                catch (Exception) { }                                  // per-child best effort
            }
        }
        catch (Exception) { }                                          // per-root best effort
        return removed;
    }

    /// Sweeps the default scratch root and the temp folder at startup.
    public static int CleanStaleScratchAtStartup()
    {
        var n = CleanStaleScratch(DefaultScratchRoot, StaleAfter);
        // Also sweeps the bare temp folder, because DefaultScratchRoot falls back to it when the
        // scratch path cannot be built.
        try { n += CleanStaleScratch(System.IO.Path.GetTempPath(), StaleAfter); }
        catch (Exception) { }
        return n;
    }

    /// A prober factory backed by the desktop engine host; the factory yields null
    /// when no host can be located.
    public static Func<DwgProber> HostEngineProber(string addinDir, Garvavel.Core.Dwg.Engine.IHostProcessRunner runner = null)
    {
        // One latch is shared by every prober this factory returns. Once it trips, it stays
        // tripped for the factory's lifetime.
        var latch = new ChargeLatch();
        return () =>
        {
            string host;
            // The host is located again on each call, so an engine installed later is picked up.
            try { host = Garvavel.Core.Dwg.Engine.EngineHostClient.Locate(addinDir); }
            catch (Exception) { host = null; }
            return host == null ? (DwgProber)null : (src, timeLeft) => ProbeThroughHost(host, runner, latch, src, timeLeft);
        };
    }

    /// One host probe round trip. A committed trial trips the latch; only a successful
    /// `probe` reply yields a verdict; unsupported/incompatible files are unreadable;
    /// everything else is retryable (NotNow).
    internal static ProbeAnswer ProbeThroughHost(
        string hostExe,
        Garvavel.Core.Dwg.Engine.IHostProcessRunner runner,
        ChargeLatch latch,
        string src,
        TimeSpan timeLeft)
    {
        if (latch.Tripped) return ProbeAnswer.NotNow;
        // Clamped to between 1 s and int.MaxValue ms; for example, 350 ms left becomes 1000.
        var ms = (int)Math.Max(1000, Math.Min(int.MaxValue, timeLeft.TotalMilliseconds));
        Garvavel.Core.Dwg.Engine.HostRunResult run;
        string last;
        try
        {
            var client = new Garvavel.Core.Dwg.Engine.EngineHostClient(hostExe, runner, ms);
            var use = runner ?? new Garvavel.Core.Dwg.Engine.ProcessHostRunner();
            run = use.Run(client.BuildStartInfo(HostProbeVerb, src), ms);
        }
        catch (Exception) { return ProbeAnswer.NotNow; }                // our own spawn failed: retryable
        if (run.TimedOut) return ProbeAnswer.NotNow;                    // retryable, never cached
        last = LastJsonLine(run.StdOut);
        var announced = Garvavel.Core.Dwg.Engine.EngineHostJson.GetBool(last, "trial_committed");
        // The latch is checked before the exit code, so a committed trial stops all later probes
        // even after a successful reply.
        if (announced == true) { latch.Trip(); return ProbeAnswer.NotNow; }
        if (run.ExitCode == 0)
        {
            // A reply for a different verb counts as retryable, not as a verdict.
            if (Garvavel.Core.Dwg.Engine.EngineHostJson.GetString(last, "verb") != HostProbeVerb) return ProbeAnswer.NotNow;
            switch (Garvavel.Core.Dwg.Engine.EngineHostJson.GetString(last, "status"))
            {
                case "broken_hebrew": return ProbeAnswer.Of("broken_hebrew");
                case "clean": return ProbeAnswer.Of("clean");
                case "unchecked": return ProbeAnswer.Unreadable;
                default: return ProbeAnswer.NotNow;
            }
        }
        if (Garvavel.Core.Dwg.Engine.EngineHostJson.GetBool(last, "locked") == true) return ProbeAnswer.NotNow;
        switch (run.ExitCode)
        {
            case 5: case 8: return ProbeAnswer.Unreadable;             // unsupported/incompatible: unchecked
            default: return ProbeAnswer.NotNow;                        // transient, retryable
        }
    }

    /// The child's LAST line that looks like a JSON object, or "".
    private static string LastJsonLine(string stdout)
    {
        if (string.IsNullOrEmpty(stdout)) return "";
        // Normalises CRLF so that a trailing '\r' cannot hide a closing brace.
        var lines = stdout.Replace("\r\n", "\n").Split('\n');
        for (var i = lines.Length - 1; i >= 0; i--)
        {
            var t = lines[i].Trim();
            // Lines like "{}" or a lone "{" are rejected by the length and brace checks.
            if (t.Length > 1 && t[0] == '{' && t[t.Length - 1] == '}') return t;
        }
        return "";
    }

    public static readonly TimeSpan DefaultBudget = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Matches the 20 s default budget with room to spare, so a folder older than this is not in
    /// use.
    /// </summary>
    public static readonly TimeSpan StaleAfter = TimeSpan.FromMinutes(10);       // >10 min old = ours to sweep

    /// One release of the one-at-a-time gate, at most.
    private sealed class Slot
    {
        private readonly SemaphoreSlim _sem;
        private int _released;
        public Slot(SemaphoreSlim sem) { _sem = sem; }
        public void Release()
        {
            // Only the first caller gets past this; the caller, before the probe task starts, or
            // the task calls Release.
            if (Interlocked.Exchange(ref _released, 1) != 0) return;     // double-release guard
            try { _sem.Release(); } catch (Exception) { }
        }
    }
}
}
