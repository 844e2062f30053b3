using System;

namespace Garvavel.Core.Licensing
{
    /// <summary>Result of a silent activity's run attempt.</summary>
    public readonly struct SilentRunResult
    {
        public SilentRunResult(bool ran, int fixedCount, bool counted, bool blocked)
        {
            // A blocked result always has Ran=false, Fixed=0 and Counted=false.
            Ran = ran; Fixed = fixedCount; Counted = counted; Blocked = blocked;
        }

        /// <summary>The gate let the work run.</summary>
        public bool Ran { get; }
        /// <summary>Entities the activity actually changed. 0 when it did no work.</summary>
        public int Fixed { get; }
        /// <summary>An AllowDeferred run that did real work and was committed.</summary>
        public bool Counted { get; }
        /// <summary>The gate refused.</summary>
        public bool Blocked { get; }
    }

    /// <summary>Runs a silent activity behind its gate and commits deferred work.</summary>
    public static class SilentRun
    {
        public static SilentRunResult Execute(GateOutcome gate, Func<int> fix, Action commit)
        {
            // fix is not invoked when the gate refuses.
            if (!SilentGate.MayRun(gate)) return new SilentRunResult(false, 0, false, true);
            int changed = fix();
            // Only AllowDeferred outcomes that changed at least one entity are charged. A run that
            // found no work costs nothing.
            bool counted = gate == GateOutcome.AllowDeferred && changed > 0;
            if (counted) commit();
            return new SilentRunResult(true, changed, counted, false);
        }
    }
}
