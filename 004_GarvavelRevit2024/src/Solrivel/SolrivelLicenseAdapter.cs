/*
 * Reads a tool's licence state for the pane without letting a slow reader block the caller. Read
 * runs ReadWithRePrime on a long-running task and waits no longer than the configured timeout. One
 * stopwatch, started in Read, is shared with ReadWithRePrime, so a re-prime wait only gets what is
 * left of that budget. Map then turns the snapshot's state string into a LicenseState. Timeouts,
 * faults, null snapshots and unrecognised states all become Unknown with zero remaining.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using VitSchedules.Core.Ai.Frozen;
using Garvavel.Core.Solrivel;

namespace Garvavel.Revit2024.Solrivel
{
    /// <summary>
    /// Reads the licence state for the pane with a bounded wait; anything slow or failing maps to Unknown.
    /// </summary>
    internal sealed class SolrivelLicenseAdapter : ILicenseStatus
    {
        /// <summary>
        /// Invoked on every read, including the second read after a re-prime.
        /// </summary>
        private readonly Func<ISolrivelLicenseReader> _reader;
        private readonly TimeSpan _timeout;
        private readonly Func<Task> _rePrime;

        public SolrivelLicenseAdapter(Func<ISolrivelLicenseReader> reader, TimeSpan timeout)
            : this(reader, timeout, null)
        {
        }

        public SolrivelLicenseAdapter(Func<ISolrivelLicenseReader> reader, TimeSpan timeout, Func<Task> rePrime)
        {
            _reader = reader ?? throw new ArgumentNullException("reader");
            _timeout = timeout;
            _rePrime = rePrime;
        }

        public LicenseState Read(string toolId)
        {
            try
            {
                var clock = Stopwatch.StartNew();
                Task<SolrivelLicenseSnapshot> read = Task.Factory.StartNew(
                    () => ReadWithRePrime(toolId, clock),
                    CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
                // Observes a faulted task's exception, so a read that fails after the timeout has
                // already returned is not left unobserved.
                read.ContinueWith(t => { _ = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);

                // On timeout the task keeps running and its eventual result is discarded.
                if (!read.Wait(_timeout)) return LicenseState.Of(LicenseStateKind.Unknown, 0);
                return Map(read.Result);
            }
            catch (Exception)
            {
                return LicenseState.Of(LicenseStateKind.Unknown, 0);
            }
        }

        private SolrivelLicenseSnapshot ReadWithRePrime(string toolId, Stopwatch clock)
        {
            SolrivelLicenseSnapshot first = _reader().Read(toolId);
            if (_rePrime == null || first == null || first.State != "unknown") return first;

            Task prime = _rePrime();
            if (prime != null && !prime.IsCompleted)
            {
                TimeSpan left = _timeout - clock.Elapsed;
                // Example: with a 2 s timeout and a first read that took 1.5 s, the re-prime gets
                // 0.5 s. If it misses that, the first "unknown" snapshot is returned.
                if (left <= TimeSpan.Zero || !prime.Wait(left)) return first;
            }
            return _reader().Read(toolId);
        }

        internal static LicenseState Map(SolrivelLicenseSnapshot s)
        {
            if (s == null) return LicenseState.Of(LicenseStateKind.Unknown, 0);

            switch (s.State)
            {
                case "licensed":
                    return LicenseState.Of(LicenseStateKind.Licensed, 0);
                case "trial":
                    // A negative remaining count is clamped to 0.
                    return LicenseState.Of(LicenseStateKind.Trial, Math.Max(0, s.TrialRemaining));
                case "trial_exhausted":
                    return LicenseState.Of(LicenseStateKind.TrialExhausted, 0);
                case "not_installed":
                    return LicenseState.Of(LicenseStateKind.NotInstalled, 0);
                default:
                    return LicenseState.Of(LicenseStateKind.Unknown, 0);
            }
        }
    }
}
