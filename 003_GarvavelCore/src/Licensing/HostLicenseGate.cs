using System;
using System.Text;
using Garvavel.Core.Licensing.Server;

namespace Garvavel.Core.Licensing
{
  public static class HostLicenseGate
  {
    // A store failure is not exhaustion: the reason must name the cause
    // (busy), or the user is sent to purchase while spares may remain.
    public const string TrialExhaustedReason = "trial_exhausted";
    /// <summary>
    /// Only this reason sends the user toward purchase; callers must keep busy and exhausted apart.
    /// </summary>
    public const string TrialBusyReason = "trial_busy";

    // The gate decision ONLY — evaluate, never a charge. Called per
    // foreground command against the cached entitlement verdict.
    public static Verdict Evaluate()
    {
      return Evaluate(() => ServerLicenseSource.CheckCached(),
                      () => LicenseManager.TrialRemaining());
    }

    /// <summary>
    /// Charges one trial use without an input identity and without committing; non-trial verdicts
    /// pass through uncharged.
    /// </summary>
    public static Verdict EvaluateAndReserve()
    {
      return EvaluateAndReserve(Evaluate(),
        () => TrialStore.TryReserve(LicenseManager.TrialLimit, null, false));
    }

    // Compatibility entry for the legacy path: a successful legacy run
    // charges through the same committing reservation
    // (TrialStore.TryReserve(limit, sha, commit)). An exhausted trial may
    // still run an applying fix on a credit held for the same input. Any
    // gate/charge failure stays visible as Busy and blocks the mutation.
    public static Verdict EvaluateAndReserve(bool apply, Func<string> inputSha)
    {
      var verdict = Evaluate();
      // Exhaustion is the only blocked state that can still run: an applying fix may spend a
      // credit already held for the same input hash.
      if (apply && !verdict.Allowed && verdict.Reason == TrialExhaustedReason)
      {
        string creditSha = null;
        // A throwing identity source means no credit lookup; the exhausted verdict is returned
        // unchanged.
        try { creditSha = inputSha(); }
        catch (Exception) { /* identity unknown: no credit */ }
        if (creditSha != null)
        {
          TrialStore.Reservation credit;
          try { credit = TrialStore.TryConsumeCredit(creditSha); }
          catch (Exception) { credit = default(TrialStore.Reservation); }
          // The credit-backed verdict carries the reservation so a later refund can target it.
          if (credit.UsedCredit) return new Verdict(true, "trial", true, credit);
        }
        return verdict;
      }
      // Only a "trial" verdict is charged; "ok" (activated) and every block return here without
      // touching the store.
      if (!verdict.Allowed || verdict.Reason != "trial") return verdict;
      string sha = null;
      try { sha = inputSha(); }
      catch (Exception) { /* identity unknown: reserve without it */ }
      // The reservation commits only when the run applies; a null sha still reserves, just without
      // identity.
      return EvaluateAndReserve(verdict, () => TrialStore.TryReserve(LicenseManager.TrialLimit, sha, apply));
    }

    // Deterministic composition of a precomputed gate verdict with the
    // reservation step: pass through unless the verdict is a trial run,
    // then reserve. Tested without a live store.
    public static Verdict EvaluateAndReserve(Verdict v, Func<TrialStore.ReserveResult> reserve)
    {
      // Adapts a bare result into a Reservation so both overloads share one decision path.
      return EvaluateAndReserve(v, () => new TrialStore.Reservation { Result = reserve() });
    }

    public static Verdict EvaluateAndReserve(Verdict v, Func<TrialStore.Reservation> reserve)
    {
      // Same pass-through rule as the legacy path, so tests and live calls agree.
      if (!v.Allowed || v.Reason != "trial") return v;
      TrialStore.Reservation reservation;
      try { reservation = reserve(); }
      catch (Exception) { reservation = new TrialStore.Reservation { Result = TrialStore.ReserveResult.Busy }; } // a failed reservation never fails open
      switch (reservation.Result)
      {
        case TrialStore.ReserveResult.Reserved:
          return new Verdict(true, "trial", true, reservation);
        case TrialStore.ReserveResult.Exhausted:
          // Lost the race: a sibling fix consumed the last use between
          // Evaluate and Reserve. Leave now before any engine work.
          return new Verdict(false, TrialExhaustedReason);
        default:
          // The
          // state of record could not be read — never mutate on unknown
          // count, and never name exhaustion while spares may remain.
          return new Verdict(false, TrialBusyReason);
      }
    }

    // `check` is the entitlement call; `trialRemaining` is the remaining
    // trial count.
    public static Verdict Evaluate(Func<LicenseCheckResult> check,
                                   Func<int> trialRemaining)
    {
      try
      {
        var result = check();
        // An activated licence never consults the trial count, so an unreadable store cannot block
        // a paid user.
        if (result.Activated) return new Verdict(true, "ok");
        // The gate always treats the command as a counted, deferred use; only the subscription
        // flag and remaining count vary.
        var outcome = LicenseGate.Decide(false, true, true,
          result.IsSubscriptionProblem, trialRemaining());
        return SilentGate.MayRun(outcome)
          ? new Verdict(true, "trial")
          : new Verdict(false,
              outcome == GateOutcome.TrialExhausted
                ? TrialExhaustedReason : Word(result.Reason));
      }
      catch (Exception) // the gate never fails open
      { return new Verdict(false, "check_failed"); }
    }

    // Refunds one reserved use; a store failure reads as "not refunded".
    public static bool RefundTrialUse()
    {
      // With no reservation to hand, refunds a plain Reserved one, with no credit or input
      // identity attached.
      return RefundTrialUse(new TrialStore.Reservation
      { Result = TrialStore.ReserveResult.Reserved });
    }

    public static bool RefundTrialUse(TrialStore.Reservation reservation)
    {
      // Refund throws are reported as false so callers can treat the use as still charged.
      try { return TrialStore.Refund(reservation); }
      catch (Exception) { return false; }
    }

    // Bounded stable vocabulary token (^[a-z0-9_]{1,40}$): unknown server
    // reasons bucket to one word instead of landing in evidence / the log.
    private static string Word(string reason)
    {
      // Null or empty becomes not_licensed; otherwise every char outside [a-z0-9_] becomes '_',
      // e.g. "Key-Revoked" -> "_ey__evoked".
      if (string.IsNullOrEmpty(reason)) return "not_licensed";
      var sb = new StringBuilder();
      foreach (char c in reason)
      {
        // Caps at 40 characters so a long server string cannot grow the log line.
        if (sb.Length >= 40) break;
        sb.Append((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_'
          ? c : '_');
      }
      return sb.ToString();
    }

    public readonly struct Verdict
    {
      public Verdict(bool allowed, string reason, bool reserved = false,
                     TrialStore.Reservation reservation = default)
      { Allowed = allowed; Reason = reason; Reserved = reserved; Reservation = reservation; }
      public TrialStore.Reservation Reservation { get; }
      public bool Allowed { get; }
      public string Reason { get; }
      public bool Reserved { get; }
    }
  }
}
