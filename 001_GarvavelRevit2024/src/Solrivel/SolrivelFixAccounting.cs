using System;
using Garvavel.Core.Licensing;

namespace Garvavel.Revit2024.Solrivel
{
    /// <summary>
    /// The Fix spend accounting, shared by the launch receipt and the pre-open estimate.
    /// The spend is the larger of the counted flag and the measured readback, clamped at
    /// the attempted estimate.
    /// </summary>
    internal static class SolrivelFixAccounting
    {
        /// <summary>
        /// Treats every counted fix as attempted.
        /// </summary>
        public static int Consumed(GateOutcome gate, int before, int after, bool counted, int fixedCount)
            => Consumed(gate, before, after, counted, fixedCount, fixedCount);

        // `attempted` is the number of targets the pass attempted, not the countable fixes.
        public static int Consumed(GateOutcome gate, int before, int after, bool counted, int fixedCount, int attempted)
        {
            if (gate == GateOutcome.Denied) return 0;                  // nothing attempted
            var fix = counted ? 1 : 0;
            // Example: fixedCount 3, attempted 5 gives a cap of 5; fixedCount 0, attempted 0 gives
            // 0.
            var filePart = Math.Max(fixedCount > 0 ? Math.Max(1, fixedCount) : 0, Math.Max(0, attempted));
            // Negative when the readback dropped; the flag then sets the floor through the Max.
            var readback = after - before;
            // Example: counted, readback 4, cap 3 gives 3; not counted, readback -2 gives 0.
            return Math.Min(filePart, Math.Max(fix, readback));        // MAX, clamped at the attempted estimate
        }
    }
}
