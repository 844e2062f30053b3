/*
 * Computes how many units a fix run consumed from the change in a counter, clamped between a floor
 * and a cap.
 */
using System;

namespace Garvavel.Revit2024.Solrivel
{
    internal static class SolrivelFixAccounting
    {
        public static int Consumed(Garvavel.Core.Licensing.GateOutcome gate,
            int before, int after, bool counted, int fixedCount)
        {
            return Consumed(gate, before, after, counted, fixedCount, fixedCount);
        }

        public static int Consumed(Garvavel.Core.Licensing.GateOutcome gate,
            int before, int after, bool counted, int fixedCount, int attempted)
        {
            if (gate == Garvavel.Core.Licensing.GateOutcome.Allow) return 0;
            int floor = counted ? 1 : 0;
            // Example: before 3, after 10, counted, 2 fixed, 4 attempted gives cap 4, floor 1 and
            // diff 7, so the result is 4.
            int cap = Math.Max(fixedCount > 0 ? Math.Max(1, fixedCount) : 0, Math.Max(0, attempted));
            int diff = after - before;
            return Math.Min(cap, Math.Max(floor, diff));
        }
    }
}
