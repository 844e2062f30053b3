using System;
using Garvavel.Core.Licensing;
using Garvavel.Core.Telemetry;

namespace Garvavel.Revit2024.Solrivel
{
    /// <summary>
    /// Blocked runs leave Run null and Consumed zero; callers must check Blocked before reading
    /// Run.
    /// </summary>
    internal sealed class SolrivelPaidRunResult
    {
        public GateOutcome Gate;
        public bool Blocked;
        public SilentRunResult Run;
        public int Consumed;
    }

    /// <summary>
    /// Safety order for ALL paid fixing: decide the gate first; only when it permits,
    /// peek the trial count, run the fix and commit, then account the consumed uses.
    ///
    /// The gate is a parameter, captured once by the caller at the dispatch boundary, so the
    /// decision is deterministic and testable off Revit.
    /// </summary>
    internal static class SolrivelPaidRun
    {
        /// <summary>Telemetry origin code. Single literal the observability test pins against.</summary>
        public const string Origin = "solrivel";

        /// <summary>
        /// Declares every telemetry frame raised on this thread as solrivel-originated for the scope.
        /// </summary>
        public static System.IDisposable OriginScope() => CommandOrigin.Begin(Origin);

        /// <summary>
        /// Captures a fresh GateOutcome and runs <paramref name="fix"/> under it inside the origin scope.
        /// Overload for callers that hold a deferred GateOutcome source.
        /// </summary>
        public static SolrivelPaidRunResult Execute(Func<GateOutcome> gate,
                                                 Func<int> fix, Action commit, int attempted,
                                                 Func<int> peekUses = null)
        {
            if (gate == null) throw new ArgumentNullException("gate");

            using (OriginScope())
            {
                // The gate is captured inside the origin scope so any telemetry it raises is
                // tagged as solrivel.
                var captured = gate();
                if (!SilentGate.MayRun(captured)) return new SolrivelPaidRunResult { Gate = captured, Blocked = true };
                return Run(captured, fix, commit, attempted, peekUses);
            }
        }

        /// <param name="gate">The governance outcome the caller captured at the
        /// dispatch boundary. Decided first; only MayRun outcomes reach the SilentRunResult.
        /// <paramref name="peekUses"/> overrides TrialStore.Peek so the diff accounting is
        /// testable off-Revit without a persisted count file.</param>
        public static SolrivelPaidRunResult Run(GateOutcome gate,
                                             Func<int> fix, Action commit,
                                             int attempted, Func<int> peekUses = null)
        {
            if (fix == null) throw new ArgumentNullException("fix");
            if (commit == null) throw new ArgumentNullException("commit");

            // Checked again here because Run is also called directly, not only through Execute.
            if (!SilentGate.MayRun(gate))
                return new SolrivelPaidRunResult { Gate = gate, Blocked = true };

            Func<int> peek = peekUses ?? TrialStore.Peek;
            var result = new SolrivelPaidRunResult { Gate = gate };

            // Only a non-default outcome needs the trial count; skipping the peek otherwise avoids a file read.
            bool trial = gate != default(GateOutcome);
            int peekBefore = trial ? SafePeek(peek) : 0; // degrade, never throw, in front of Revit
            int peekAfter = peekBefore;
            // The after-peek sits in finally so it still happens when the fix throws; the
            // exception then propagates and no accounting is done.
            try
            {
                result.Run = SilentRun.Execute(gate, fix, commit);
            }
            finally
            {
                if (trial) peekAfter = SafePeek(peek);
            }

            result.Consumed = SolrivelFixAccounting.Consumed(
                gate, peekBefore, peekAfter, result.Run.Counted, result.Run.Fixed, attempted);

            return result;
        }

        private static int SafePeek(Func<int> peek)
        {
            // A failing or negative peek reads as zero, so a broken count file yields a delta of
            // at most the after-peek, never an exception.
            try { return Math.Max(0, peek()); }
            catch (Exception) { return 0; }
        }
    }
}
