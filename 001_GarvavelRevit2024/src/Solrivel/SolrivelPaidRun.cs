using System;
using Garvavel.Core.Licensing;
using Garvavel.Core.Telemetry;

namespace Garvavel.Revit2024.Solrivel
{
    /// <summary>
    /// The run order for every money-producing Solrivel run: gate → fix →
    /// consume. The trial store is peeked before and after the run, and the
    /// consumed count is derived from those two readings together with the
    /// run's own counts.
    /// </summary>
    internal static class SolrivelPaidRun
    {
        /// <summary>
        /// The origin id stamped on every paid run for telemetry.
        /// </summary>
        public const string Origin = "solrivel";

        /// <summary>
        /// Scope the origin id onto the calling thread for telemetry.
        /// </summary>
        public static IDisposable OriginScope() => CommandOrigin.Begin(Origin);

        /// <summary>
        /// Run only on a granted gate. A blocked gate returns a blocked result
        /// without running anything.
        /// </summary>
        /// <param name="gate">The gate outcome for this run.</param>
        /// <param name="fix">Counts the files that really changed.</param>
        /// <param name="commit">The action's own commit step.</param>
        /// <param name="attempted">Files the run's scan produced.</param>
        /// <param name="peekUses">TrialStore.Peek when null; tests supply their own.</param>
        public static SolrivelPaidRunResult Run(GateOutcome gate, Func<int> fix, Action commit, int attempted,
            Func<int> peekUses = null)
        {
            if (fix == null) throw new ArgumentNullException("fix");
            if (commit == null) throw new ArgumentNullException("commit");
            // A blocked gate returns before the trial store is peeked, so blocked runs never touch
            // it.
            if (!SilentGate.MayRun(gate)) return new SolrivelPaidRunResult { Gate = gate, Blocked = true };
            var peek = peekUses ?? TrialStore.Peek;

            var path = new SolrivelPaidRunResult { Gate = gate };
            // Free runs skip both peeks, so their before and after readings stay zero.
            var paid = gate != GateOutcome.Free;
            var before = paid ? SafePeek(peek) : 0;
            var peekedAfter = before;
            try
            {
                // If Execute throws, the exception leaves Run after the finally block and no
                // consumed count is computed.
                path.Run = SilentRun.Execute(gate, fix, commit);
            }
            finally
            {
                // Read the store again even when the run throws.
                if (paid) peekedAfter = SafePeek(peek);
            }
            // The two peeks plus the run's own counts feed the consumption figure; neither side
            // alone decides it.
            path.Consumed = SolrivelFixAccounting.Consumed(
                gate, before, peekedAfter, path.Run.Counted, path.Run.Fixed, attempted);
            return path;
        }

        private static int SafePeek(Func<int> peek)
        {
            // A negative or throwing peek reads as zero.
            try { return Math.Max(0, peek()); }
            catch (Exception) { return 0; }
        }

        /// <summary>
        /// The entry point for money-producing actions: <paramref name="gate"/> is
        /// evaluated here, inside the origin scope, and the run follows in the
        /// same scope.
        /// </summary>
        public static SolrivelPaidRunResult Execute(Func<GateOutcome> gate, Func<int> fix, Action commit, int attempted,
            Func<int> peekUses = null)
        {
            if (gate == null) throw new ArgumentNullException("gate");
            using (OriginScope())
            {
                // The gate runs inside the origin scope so its telemetry carries the Solrivel origin.
                var outcome = gate();
                // Run checks the gate again; this early return just avoids the call.
                if (!SilentGate.MayRun(outcome)) return new SolrivelPaidRunResult { Gate = outcome, Blocked = true };
                return Run(outcome, fix, commit, attempted, peekUses);
            }
        }
    }

    internal sealed class SolrivelPaidRunResult
    {
        public GateOutcome Gate;
        public bool Blocked;
        public SilentRunResult Run;
        public int Consumed;
    }
}
