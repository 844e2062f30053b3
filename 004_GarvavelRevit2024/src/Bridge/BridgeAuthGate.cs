using Garvavel.Core.Mcp;
using Garvavel.Core.Solrivel;

namespace Garvavel.Revit2024.Bridge
{
    /// <summary>
    /// The authoritative <c>api/act</c> gate, as a pure function over a pre-read request.
    ///
    /// <para>Pure: the caller reads the file, the secret, the MAC and the clock exactly once
    /// and passes them in, so nothing here can disagree with itself about what it read.</para>
    /// </summary>
    internal static class BridgeAuthGate
    {
        // The refusal codes the assistant/CLI switches on.
        public const string CodeAuthRequired = "auth_required";
        public const string CodeBadMac = "bad_mac";
        public const string CodeReplayed = "replayed_request";
        public const string CodeExpired = "approval_expired";

        public static GateDecision Decide(
            BridgeRequest r, string mac, byte[] secret, long now,
            BridgeGrants grants, RateLimiter limiter)
        {
            if (r == null || r.Malformed)
                return GateDecision.Refuse("malformed_request");

            // Requests without the v2 envelope go through the legacy gate.
            if (!r.HasEnvelope)
                return BridgeGate.Decide(r, now, new ApprovalLedger(), new RateLimiter());

            // Freshness and the args hash are checked before the MAC, so cheap failures return
            // first.
            if (!BridgeEnvelope.IsFresh(r.Ts, now))
                return GateDecision.Refuse("stale_request");
            if (!string.Equals(
                    BridgeEnvelope.ComputeArgsHash(r.RawTool, r.ArgsJson),
                    r.ArgsHash, System.StringComparison.Ordinal))
                return GateDecision.Refuse("bad_hash");

            // The source must be known and a present MAC must verify before
            // either the read or the destructive path runs.
            if (!BridgeTools.IsKnownSource(r.Source)) return GateDecision.Refuse("unknown_source");
            var macPresent = !string.IsNullOrEmpty(mac);
            // A MAC that is present but wrong is refused even on a read, so a bad signature never
            // runs anything.
            if (macPresent && !BridgeMac.Verify(secret, r, mac)) return GateDecision.Refuse(CodeBadMac);

            // Reads run without a MAC.
            if (BridgeTools.IsRead(r.Tool)) return GateDecision.RunRead;
            // Read tools are handled above, so anything reaching here is a destructive tool that
            // still needs approval.
            if (!BridgeTools.IsKnown(r.Tool)) return GateDecision.Refuse("unknown_tool");

            // Before the grant ledger, so a forger cannot make it re-offer.
            if (!macPresent) return GateDecision.Refuse(CodeAuthRequired);

            // Verdict.New falls to the default case below.
            switch (grants.Judge(r.Id, r.ArgsHash, now))
            {
                case BridgeGrants.Verdict.Approved:  return GateDecision.RunApproved(r.ArgsHash);
                case BridgeGrants.Verdict.Waiting:   return GateDecision.Refuse("approval_required");
                case BridgeGrants.Verdict.Declined:  return GateDecision.Refuse("declined");
                case BridgeGrants.Verdict.Expired:   return GateDecision.Refuse(CodeExpired);
                case BridgeGrants.Verdict.Replayed:  return GateDecision.Refuse(CodeReplayed);
                default:
                    // Rate-limited BEFORE the offer, or a forger floods the
                    // queue and the window.
                    if (!limiter.TryTake(now)) return GateDecision.Refuse("rate_limited");
                    // Open runs only after a limiter token is taken, so refused floods never
                    // create pending entries.
                    grants.Open(r.Id, r.ArgsHash, now);
                    return GateDecision.NeedApproval(r.ArgsHash);
            }
        }
    }
}
