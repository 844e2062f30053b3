using Garvavel.Core.Licensing;

namespace Garvavel.Revit2024.Solrivel
{
    /// <summary>
    /// Counts a run's paid fixes once, so paid UI can report and sync from it.
    /// Takes the larger of the run's own <c>Fixed</c> total and the trial store delta,
    /// the latter capped at the fixes attempted.
    /// </summary>
    public static class SolrivelFixAccounting
    {
        /// <summary><paramref name="peekBefore"/>/<paramref name="peekAfter"/> bracket <c>SafeExecute</c>.
        /// <paramref name="resultCounted"/>/<paramref name="resultFixed"/> are its return and <paramref name="attempted"/> the fixes intended.</summary>
        public static int Consumed(GateOutcome outcome, int peekBefore, int peekAfter,
                                   bool resultCounted, int resultFixed, int attempted)
        {
            if (!resultCounted) return 0;

            // A negative Fixed total is treated as zero fixes.
            int page = System.Math.Max(0, resultFixed);
            // Outcomes that don't count against the trial report only the run's own total and skip
            // the store delta.
            if (!LicenseGate.CountsAgainstTrial(outcome)) return page;

            // The delta is capped at attempted so unrelated trial use between the two peeks can't
            // inflate this run. Example: before 3, after 9, attempted 4 gives 4.
            int delta = System.Math.Min(attempted, System.Math.Max(0, peekAfter - peekBefore));
            return System.Math.Max(page, delta);
        }
    }
}
