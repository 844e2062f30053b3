using Garvavel.Core.Licensing;

namespace Garvavel.Core.Mcp
{
    /// <summary>The detail a bridge client gets when the licence gate refused a run.</summary>
    public static class BridgeLicenseText
    {
        /// <summary><paramref name="blockedText"/> followed by the gate's reason, e.g. "… (trial_exhausted)".</summary>
        public static string RunRefusal(GateOutcome gate, string blockedText)
        {
            string reason = gate == GateOutcome.TrialExhausted ? "trial_exhausted"
                : gate == GateOutcome.SubscriptionProblem ? "subscription_problem"
                : "license_unknown";
            return blockedText + " (" + reason + ")";
        }
    }
}
