namespace Garvavel.Core.Licensing
{
  // The gate outcomes a command can get. The command => policy mapping is
  // CommandCatalog; Decide is the whole gate decision and deliberately knows
  // nothing about reporting, localisation, blocked-state marking, or the
  // trial store.
  public enum GateOutcome
  {
    Allow,                // activated (no charge) OR a non-use command
    AllowConsumed,        // trial used and one was left: consume-first
    AllowDeferred,        // trial used and one was left, commits post-save
    TrialExhausted,        // no counted use left (when deferred this is reported at the commit edge)
    SubscriptionProblem,  // the server said a subscription/seat problem
  }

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
