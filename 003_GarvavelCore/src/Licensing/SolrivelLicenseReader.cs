/*
 * Works out per-tool license state and keeps the cached license check warm. SolrivelLicenseReader
 * turns a tool id into one of unknown, not_installed, licensed, trial or trial_exhausted by
 * checking, in order, the known ids, the shipping predicate, the cached license result, the
 * entitlement and soft-landing signals, and the trial count; any exception inside Read ends as
 * unknown. SolrivelLicenseRefresher and SolrivelLicensePrimer both run a prime action on a
 * background task, by default the reader's Prime. The refresher's default first joins the primer's
 * task and otherwise starts at most once per interval.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Garvavel.Core.Solrivel;

namespace Garvavel.Core.Licensing
{
    public sealed class SolrivelLicenseReader : ISolrivelLicenseReader
    {
        public static readonly SolrivelLicenseReader Instance = new SolrivelLicenseReader();
        /// <summary>
        /// Reasons on a non-activated result that let the trial decide; any other reason, or a null
        /// one, makes Read return unknown.
        /// </summary>
        private static readonly HashSet<string> NeverActivated =
            new HashSet<string>(StringComparer.Ordinal) { "no_store", "unconfigured", "no_subscription" };

        private readonly Func<LicenseCheckResult> _cached; private readonly Func<int?> _trialUsed;
        private readonly Func<bool> _entitlementExists; private readonly Func<string> _softLandingReason;
        /// <summary>
        /// _limit is the trial launch allowance; _budget is the longest a Read may take before its
        /// answer is replaced by unknown.
        /// </summary>
        private readonly Func<string, bool> _shipped; private readonly int _limit; private readonly System.TimeSpan _budget;

        /// <summary>
        /// Production wiring is a 10-launch trial and a 2-second budget; the count comes from
        /// TrialStore.PeekOrNull, which takes no lock and writes nothing.
        /// </summary>
        public SolrivelLicenseReader() : this(LicenseManager.PeekCached, TrialStore.PeekOrNull,
            () => Server.EntitlementStore.FileExists, () => Server.LeaseSoftLanding.Reason,
            10, System.TimeSpan.FromSeconds(2)) { }

        /// <summary>
        /// Overload for a count source that always returns a number; the null check runs before
        /// Wrap, so a null source throws here and not later inside Read.
        /// </summary>
        public SolrivelLicenseReader(Func<LicenseCheckResult> cached, Func<int> trialUsed, Func<bool> entitlementExists, Func<string> softLandingReason, int limit,
            System.TimeSpan budget, Func<string, bool> shipped = null)
            : this(cached, Wrap(trialUsed ?? throw new System.ArgumentNullException(nameof(trialUsed))),
                entitlementExists, softLandingReason, limit, budget, shipped) { }

        public SolrivelLicenseReader(Func<LicenseCheckResult> cached, Func<int?> trialUsedOrNull, Func<bool> entitlementExists, Func<string> softLandingReason, int limit,
            System.TimeSpan budget, Func<string, bool> shipped = null) {
            _cached = cached ?? throw new System.ArgumentNullException(nameof(cached));
            _trialUsed = trialUsedOrNull ?? throw new System.ArgumentNullException(nameof(trialUsedOrNull));
            _entitlementExists = entitlementExists ?? throw new System.ArgumentNullException(nameof(entitlementExists));
            _softLandingReason = softLandingReason ?? throw new System.ArgumentNullException(nameof(softLandingReason));
            // Default: a tool counts as shipped only if listed with true in SolrivelToolShipping.
            _shipped = shipped ?? (id => SolrivelToolShipping.Shipped.TryGetValue(id, out var s) && s);
            _limit = limit; _budget = budget;
        }

        public SolrivelLicenseSnapshot Read(string toolId)
        {
            // Started before any check so the budget covers the whole decision, including the
            // cached-license and trial-count calls.
            var clock = Stopwatch.StartNew();
            try
            {
                // Only known tool ids are answered.
                if (string.IsNullOrEmpty(toolId) || !SolrivelToolIds.All.Contains(toolId, System.StringComparer.Ordinal))
                    return Unknown();
                // Returned without the budget check, since no license source has been consulted
                // yet.
                if (!_shipped(toolId))
                    return new SolrivelLicenseSnapshot { State = "not_installed" };

                var c = _cached();
                bool licenseAmbiguous;
                if (c != null)
                {
                    // An activated license that lists the tool (or, without a list, the editor) is
                    // licensed; otherwise the trial decides.
                    if (c.Activated)
                    {
                        var tools = c.Tools;
                        // Without a tool list only dwg_editor counts as licensed; a list, even an
                        // empty one, is matched exactly with ordinal comparison.
                        if (tools != null ? tools.Contains(toolId, System.StringComparer.Ordinal)
                                : string.Equals(toolId, "dwg_editor", System.StringComparison.Ordinal))
                            return Within(clock, new SolrivelLicenseSnapshot { State = "licensed" });
                        // Activated but this tool is not covered, so the trial count decides.
                        licenseAmbiguous = true;
                    }
                    else licenseAmbiguous = NeverActivated.Contains(c.Reason ?? "");
                }
                else licenseAmbiguous = !_entitlementExists() && _softLandingReason() == null;
                // The flag stays false for a non-activated result with some other reason, or for
                // no cached result while an entitlement file or soft-landing reason exists; those
                // cases are undecided here.
                if (!licenseAmbiguous) return Unknown();

                var used = _trialUsed();
                // A null count reads as unknown rather than as zero launches used.
                if (!used.HasValue) return Unknown();
                // Negative counts clamp to 0 first: with limit 10, used 3 gives 7, used -2 gives
                // 10, and used 12 gives 0, which becomes trial_exhausted.
                int remaining = System.Math.Max(0, _limit - System.Math.Max(0, used.Value));
                var result = remaining > 0
                    ? new SolrivelLicenseSnapshot { State = "trial", TrialRemaining = remaining, TrialLimit = _limit }
                    : new SolrivelLicenseSnapshot { State = "trial_exhausted", TrialRemaining = 0, TrialLimit = _limit };
                return Within(clock, result);
            }
            catch { return Unknown(); }
        }

        public IReadOnlyList<KeyValuePair<string, SolrivelLicenseSnapshot>> ReadAll()
        {
            var list = new List<KeyValuePair<string, SolrivelLicenseSnapshot>>();
            // Each id gets its own Read and so its own time budget; entries follow the order of
            // SolrivelToolIds.All.
            foreach (string id in SolrivelToolIds.All) list.Add(new KeyValuePair<string, SolrivelLicenseSnapshot>(id, Read(id)));
            return list;
        }

        /// <summary>
        /// Runs a full license check to fill the cache the reader peeks at, swallowing any
        /// exception.
        /// </summary>
        public static void Prime() { try { LicenseManager.Check(); } catch { } }

        private static Func<int?> Wrap(Func<int> f) => () => (int?)f();
        /// <summary>
        /// A late answer is discarded: with a 2-second budget, a read taking 2.5 seconds returns
        /// unknown even after finding a license.
        /// </summary>
        private SolrivelLicenseSnapshot Within(Stopwatch clock, SolrivelLicenseSnapshot snap)
            => clock.Elapsed <= _budget ? snap : Unknown();
        private static SolrivelLicenseSnapshot Unknown() => new SolrivelLicenseSnapshot { State = "unknown" };
    }

    public sealed class SolrivelLicenseRefresher
    {
        /// <summary>
        /// By default it primes only while nothing is cached, at most once a minute, and first
        /// joins the one-time primer's task if that is still running.
        /// </summary>
        public static readonly SolrivelLicenseRefresher Default = new SolrivelLicenseRefresher(SolrivelLicenseReader.Prime,
            () => LicenseManager.PeekCached() == null, System.TimeSpan.FromMinutes(1), null,
            () => SolrivelLicensePrimer.Default.Current);
        private readonly System.Action _prime; private readonly System.Func<bool> _needsPrime; private readonly System.Func<System.DateTime> _now;
        private readonly System.Func<System.Threading.Tasks.Task> _join; private readonly object _gate = new object();
        /// <summary>
        /// _running is this refresher's latest prime task; _starts counts how many it has started.
        /// </summary>
        private System.Threading.Tasks.Task _running; private int _starts;
        /// <summary>
        /// MinValue means never started, so the first call skips the interval check.
        /// </summary>
        private System.DateTime _lastStart = System.DateTime.MinValue;

        public SolrivelLicenseRefresher(System.Action prime, System.Func<bool> needsPrime, System.TimeSpan minInterval,
            System.Func<System.DateTime> now = null, System.Func<System.Threading.Tasks.Task> join = null) {
            _prime = prime ?? throw new System.ArgumentNullException(nameof(prime));
            _needsPrime = needsPrime ?? throw new System.ArgumentNullException(nameof(needsPrime));
            // A null clock falls back to UTC now; a null join means there is no other prime to
            // wait on.
            MinInterval = minInterval; _now = now ?? (() => System.DateTime.UtcNow); _join = join;
        }

        public System.TimeSpan MinInterval { get; }
        public int Starts => System.Threading.Volatile.Read(ref _starts);

        public System.Threading.Tasks.Task EnsureFresh()
        {
            // Any failure, including one from needsPrime, returns a completed task, so callers can
            // always await the result.
            try
            {
                // Checked before locking, so once the cache is filled calls take no lock.
                if (!_needsPrime()) return System.Threading.Tasks.Task.CompletedTask;
                lock (_gate)
                {
                    // A prime of this refresher still in flight is shared rather than started
                    // twice.
                    if (_running != null && !_running.IsCompleted) return _running;
                    var baseline = SafeJoin();
                    if (baseline != null && !baseline.IsCompleted) return baseline; // join a prime already running
                    var now = _now();
                    // Throttled calls get a completed task without priming: with a one-minute
                    // interval, a start 30 seconds ago skips, while one exactly 60 seconds ago
                    // allows a new start.
                    if (_lastStart != System.DateTime.MinValue && now - _lastStart < MinInterval) return System.Threading.Tasks.Task.CompletedTask;
                    _lastStart = now;
                    System.Threading.Interlocked.Increment(ref _starts);
                    var prime = _prime;
                    // LongRunning on the default scheduler gets a dedicated thread, so a slow
                    // license check does not hold a pool thread.
                    _running = System.Threading.Tasks.Task.Factory.StartNew(() => { try { prime(); } catch { } },
                        System.Threading.CancellationToken.None, System.Threading.Tasks.TaskCreationOptions.LongRunning,
                        System.Threading.Tasks.TaskScheduler.Default);
                    return _running;
                }
            }
            catch { return System.Threading.Tasks.Task.CompletedTask; }
        }

        /// <summary>
        /// A failing or absent join source counts as no prime running.
        /// </summary>
        private System.Threading.Tasks.Task SafeJoin() { try { return _join?.Invoke(); } catch { return null; } }
    }

    /// <summary>
    /// Starts the license prime once per AppDomain and hands every later caller the same task.
    /// </summary>
    public sealed class SolrivelLicensePrimer
    {
        public static readonly SolrivelLicensePrimer Default = new SolrivelLicensePrimer(SolrivelLicenseReader.Prime);
        private readonly System.Action _prime; private int _started;
        private System.Threading.Tasks.Task _task;

        public SolrivelLicensePrimer(System.Action prime)
            => _prime = prime ?? throw new System.ArgumentNullException(nameof(prime));

        public bool Started => System.Threading.Volatile.Read(ref _started) != 0;
        public System.Threading.Tasks.Task Current => System.Threading.Volatile.Read(ref _task);

        public System.Threading.Tasks.Task StartOnce()
        {
            // Only the caller that flips the flag from 0 to 1 runs the prime; later callers get
            // the stored task, or a completed one while none is stored.
            if (System.Threading.Interlocked.CompareExchange(ref _started, 1, 0) != 0)
                return System.Threading.Volatile.Read(ref _task) ?? System.Threading.Tasks.Task.CompletedTask;
            try
            {
                var t = System.Threading.Tasks.Task.Run(() => { try { _prime(); } catch { } });
                // The volatile write lets Current and later StartOnce callers on other threads see
                // the task.
                System.Threading.Volatile.Write(ref _task, t); return t;
            }
            catch { return System.Threading.Tasks.Task.CompletedTask; }
        }
    }

    /// <summary>
    /// Which tools ship in this build.
    /// </summary>
    public static class SolrivelToolShipping
    {
        /// <summary>
        /// An id missing from this table counts as not shipped under the reader's default
        /// predicate, the same as a false entry.
        /// </summary>
        public static readonly System.Collections.Generic.IReadOnlyDictionary<string, bool> Shipped =
            new System.Collections.Generic.Dictionary<string, bool>(System.StringComparer.Ordinal)
            {
                { "dwg_editor", true },
                { "schedules", false },
                { "easy_areas", false },
                { "dwf_to", false }
            };
    }
}
