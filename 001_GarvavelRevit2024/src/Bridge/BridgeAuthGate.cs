using System;
using Garvavel.Core.Mcp;
using Garvavel.Core.Solrivel;

namespace Garvavel.Revit2024.Bridge
{
    /// <summary>
    /// The host's answer to "what may this gated request do" for a request carrying an envelope.
    ///
    /// A thin layer over core's <see cref="BridgeGate"/> and <see cref="BridgeEnvelope"/>. What
    /// lives here is only the host's own state: the bridge's HMAC secret, the approval dance, and
    /// the token-bucket limiter.
    ///
    /// A request without an envelope takes the v1 path unchanged.
    /// </summary>
    internal static class BridgeAuthGate
    {
        /// <summary>
        /// Status codes for the auth refusals a v2 client acts on.
        /// </summary>
        public const string CodeAuthRequired  = "auth_required";
        public const string CodeBadMac        = "bad_mac";
        public const string CodeReplayed      = "replayed_request";
        public const string CodeExpired       = "approval_expired";

        /// <param name="secret">
        /// The bridge's secret, or null when it could not be read — a null secret means a signed
        /// request cannot be verified, so nothing gated is granted.
        /// </param>
        public static GateDecision Decide(BridgeRequest r, string mac, byte[] secret, long now,
                                          BridgeGrants grants, RateLimiter limiter)
        {
            // A malformed line never becomes a request.
            // A v1 request — no envelope at all — is not this gate's concern and takes v1 unchanged.
            if (r == null || r.Malformed) return GateDecision.Refuse("malformed_request");
            // Fresh ledger and limiter on each call, so v1 decisions share no grant or rate state
            // with signed requests.
            if (!r.HasEnvelope)           return BridgeGate.Decide(r, now, new ApprovalLedger(), new RateLimiter());

            // Refusal order: freshness, then the args hash, then the source, then the MAC.
            if (!BridgeEnvelope.IsFresh(r.Ts, now)) return GateDecision.Refuse("stale_request");

            string computed = BridgeEnvelope.ComputeArgsHash(r.RawTool, r.ArgsJson);
            if (!string.Equals(computed, r.ArgsHash, StringComparison.Ordinal))
                return GateDecision.Refuse("bad_hash");

            if (!BridgeTools.IsKnownSource(r.Source)) return GateDecision.Refuse("unknown_source");

            bool signed = !string.IsNullOrEmpty(mac);
            // A MAC that is present must verify even for a read; a bad one is refused before the
            // read shortcut below.
            if (signed && !BridgeMac.Verify(secret, r, mac)) return GateDecision.Refuse(CodeBadMac);

            // Reads pass without a MAC and sit outside the rate limiter.
            if (BridgeTools.IsRead(r.Tool)) return GateDecision.RunRead;
            // Known-tool check comes after reads, so unknown names are refused only on the gated
            // path.
            if (!BridgeTools.IsKnown(r.Tool)) return GateDecision.Refuse("unknown_tool");

            // A gated request must be signed.
            if (!signed) return GateDecision.Refuse(CodeAuthRequired);

            return DecideGated(r, grants, now, limiter);
        }

        /// <summary>A gated request that has been signed with the bridge secret.</summary>
        private static GateDecision DecideGated(BridgeRequest r, BridgeGrants grants, long now,
                                                RateLimiter limiter)
        {
            // Judge consumes the grant on Approved, Declined and Expired, so each outcome happens
            // once for an id.
            switch (grants.Judge(r.Id, r.ArgsHash, now))
            {
                case BridgeGrants.Verdict.Approved:
                    return GateDecision.RunApproved(r.ArgsHash);
                case BridgeGrants.Verdict.Waiting:
                    return GateDecision.Refuse("approval_required");   // a retry the client did not wait for
                case BridgeGrants.Verdict.Declined:
                    return GateDecision.Refuse("declined");
                case BridgeGrants.Verdict.Expired:
                    return GateDecision.Refuse(CodeExpired);
                case BridgeGrants.Verdict.Replayed:
                    return GateDecision.Refuse(CodeReplayed);
            }
            // New: only a new request spends the limiter, so retries of one dance cost one token.
            if (!limiter.TryTake(now)) return GateDecision.Refuse("rate_limited");
            // Opened only after the token is taken, so a rate-limited request leaves no dance
            // behind.
            grants.Open(r.Id, r.ArgsHash, now);
            return GateDecision.NeedApproval(r.ArgsHash);
        }
    }
}
