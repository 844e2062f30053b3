namespace Garvavel.Core.Licensing
{
  public static class LicenseGate
  {
    // counts-as-use + deferred commit + gating as a pure function. The two
    // checks a caller could distinguish (not-activated vs subscription
    // problem) are inputs, upstream of any observable state.
    //
    //  counts…  the command legitimately counts as a use (CountsAsUse)
    //  defer…   the command commits AFTER the drawing save
    //  subprob… !activated && check.IsSubscriptionProblem
    //  left     Math.Max(0, TrialLimit - TrialUsed())
    public static GateOutcome Decide(bool activated, bool countsAsUse,
                                     bool deferCommit,
                                     bool subscriptionProblem, int trialRemaining)
    {
      // Order matters: activation and non-use commands allow before a subscription problem is even
      // considered.
      if (activated) return GateOutcome.Allow;
      if (!countsAsUse) return GateOutcome.Allow;
      // A subscription problem outranks remaining trial uses, so a revoked user cannot fall back
      // to the trial.
      if (subscriptionProblem) return GateOutcome.SubscriptionProblem;
      // Only a count above zero allows; 0 or negative means exhausted.
      if (trialRemaining > 0) return deferCommit
        ? GateOutcome.AllowDeferred : GateOutcome.AllowConsumed;
      return GateOutcome.TrialExhausted;
    }
  }

  public static class SilentGate
  {
    // The silent runtime may RUN on an allowing outcome only.
    public static bool MayRun(GateOutcome outcome)
    {
      // Every other outcome, including any added later, blocks by default.
      return outcome == GateOutcome.Allow
          || outcome == GateOutcome.AllowDeferred
          || outcome == GateOutcome.AllowConsumed;
    }
  }
}
