using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Garvavel.Core.Solrivel;
using FrozenLicenseState = VitSchedules.Core.Ai.Frozen.LicenseState;
using FrozenLicenseKind = VitSchedules.Core.Ai.Frozen.LicenseStateKind;
using FrozenReader = VitSchedules.Core.Ai.Frozen.ILicenseStatus;

namespace Garvavel.Revit2024.Solrivel
{
    /// <summary>
    /// Single place that maps the snapshot vocabulary (lower-case string
    /// state) onto the frozen <see cref="FrozenLicenseState"/>, and confines
    /// every read to a bounded wait.
    /// </summary>
    /// <remarks>
    /// The underlying read must never stall the Revit UI thread. A read that
    /// does not finish within the timeout, or that throws, reports as unknown.
    ///
    /// When the snapshot reads "unknown" and a re-prime hook was supplied,
    /// the hook runs once and the read is repeated, but only if the re-prime
    /// has already finished or finishes within what is left of the caller's
    /// deadline.
    /// </remarks>
    internal sealed class SolrivelLicenseAdapter : FrozenReader
    {
        private readonly Func<ISolrivelLicenseReader> _reader;
        private readonly TimeSpan _timeout;
        private readonly Func<Task> _rePrime;

        /// <param name="reader">The reader to consult — invoked on a worker
        /// thread at read time, so it always sees the current reader.</param>
        public SolrivelLicenseAdapter(Func<ISolrivelLicenseReader> reader, TimeSpan timeout)
            : this(reader, timeout, null)
        {
        }

        /// <param name="rePrime">
        /// Optional self-heal hook. Invoked at most once per
        /// <see cref="Read"/>, on the same worker as the read, and only when
        /// the snapshot reads "unknown".
        /// </param>
        public SolrivelLicenseAdapter(Func<ISolrivelLicenseReader> reader, TimeSpan timeout, Func<Task> rePrime)
        {
            _reader = reader ?? throw new ArgumentNullException(nameof(reader));
            _timeout = timeout;
            _rePrime = rePrime;
        }

        public FrozenLicenseState Read(string toolId)
        {
            try
            {
                // StartNew with LongRunning, not Task.Run: the read gets a
                // dedicated thread instead of borrowing or queueing for a
                // pool thread, so a stalled read never ties up the pool.
                var clock = Stopwatch.StartNew();
                var read = Task.Factory.StartNew(
                    () => ReadWithRePrime(toolId, clock),
                    CancellationToken.None,
                    TaskCreationOptions.LongRunning,
                    TaskScheduler.Default);
                // A timed-out read can still complete (and fault) much
                // later; observe its exception so an abandoned wait can
                // never surface as an unobserved-task exception.
                read.ContinueWith(t => { var _ = t.Exception; },
                    TaskContinuationOptions.OnlyOnFaulted);
                // A timed-out wait leaves the read running on its own thread; only its result is
                // discarded, so a late snapshot never reaches the caller.
                return read.Wait(_timeout) ? Map(read.Result) : FrozenLicenseState.Of(FrozenLicenseKind.Unknown, 0);
            }
            catch (Exception)
            {
                // Covers a throw from the wait itself or from Map, for example when the read
                // faulted within the timeout.
                return FrozenLicenseState.Of(FrozenLicenseKind.Unknown, 0);
            }
        }

        /// <summary>
        /// One read, plus the self-heal retry. Runs off the UI thread on its
        /// own dedicated thread. When the snapshot reads "unknown", one
        /// re-prime is started and given the rest of the deadline, then the
        /// snapshot is read again.
        /// </summary>
        private SolrivelLicenseSnapshot ReadWithRePrime(string toolId, Stopwatch clock)
        {
            // The reader factory is called per read, so a reader swapped in between the first read
            // and the retry is the one the retry sees.
            var snap = _reader().Read(toolId);
            // A null snapshot is returned as-is and maps to unknown; re-prime is tried only for
            // the literal "unknown" state, not for other unmapped strings.
            if (_rePrime == null || snap == null || snap.State != "unknown") return snap;
            var heal = _rePrime();
            // A null task from the hook is treated as already finished, so the second read runs at
            // once.
            if (heal != null && !heal.IsCompleted)
            {
                // The re-prime gets only what remains of the shared deadline, e.g. a 2 s timeout
                // with 1.4 s spent on the first read leaves 0.6 s.
                var wait = _timeout - clock.Elapsed;
                // When the re-prime misses the deadline the first "unknown" snapshot is returned;
                // the outer wait would time out anyway.
                if (wait <= TimeSpan.Zero || !heal.Wait(wait)) return snap;
            }
            return _reader().Read(toolId);
        }

        internal static FrozenLicenseState Map(SolrivelLicenseSnapshot s)
        {
            if (s == null) return FrozenLicenseState.Of(FrozenLicenseKind.Unknown, 0);
            switch (s.State)
            {
                case "licensed":
                    return FrozenLicenseState.Of(FrozenLicenseKind.Licensed, 0);
                case "trial":
                    // A negative trial count from the snapshot is clamped to zero rather than
                    // passed through.
                    return FrozenLicenseState.Of(FrozenLicenseKind.Trial, Math.Max(0, s.TrialRemaining));
                case "trial_exhausted":
                    // No trial digits to carry — the exhausted state itself
                    // is the signal the UI keys on.
                    return FrozenLicenseState.Of(FrozenLicenseKind.TrialExhausted, 0);
                case "not_installed":
                    return FrozenLicenseState.Of(FrozenLicenseKind.NotInstalled, 0);
                // Any unrecognised state string, including case variants, maps to unknown.
                default:
                    return FrozenLicenseState.Of(FrozenLicenseKind.Unknown, 0);
            }
        }
    }
}
