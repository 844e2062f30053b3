using System;
using Garvavel.Core.Solrivel;

namespace Garvavel.Core.Mcp
{
    /// <summary>
    /// The bridge's approval gate over a parsed request. Refusal order: malformed, then (v2) stale,
    /// bad hash, unknown source; a legacy request is only as fresh as its file. Read tools run at
    /// once; a write tool needs the v2 envelope (its hash keys the approval), then a declined answer
    /// is reported once, a live grant runs it, and otherwise a rate-limited approval card is asked.
    /// </summary>
    public static class BridgeGate
    {
        public static long NowUnix() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        public static GateDecision Decide(BridgeRequest r, long now, ApprovalLedger ledger, RateLimiter limiter)
        {
            if (r == null || r.Malformed) return GateDecision.Refuse(BridgeEnvelope.CodeMalformed);
            if (r.HasEnvelope)
            {
                if (!BridgeEnvelope.IsFresh(r.Ts, now)) return GateDecision.Refuse(BridgeEnvelope.CodeStale);
                if (!string.Equals(BridgeEnvelope.ComputeArgsHash(r.RawTool, r.ArgsJson), r.ArgsHash, StringComparison.Ordinal))
                    return GateDecision.Refuse(BridgeEnvelope.CodeBadHash);
                if (!BridgeTools.IsKnownSource(r.Source)) return GateDecision.Refuse(BridgeEnvelope.CodeUnknownSource);
            }
            else if (r.FileTimeUtc.HasValue
                     && !BridgeEnvelope.IsFresh(new DateTimeOffset(DateTime.SpecifyKind(r.FileTimeUtc.Value, DateTimeKind.Utc)).ToUnixTimeSeconds(), now))
            {
                return GateDecision.Refuse(BridgeEnvelope.CodeStale);
            }

            if (BridgeTools.IsRead(r.Tool)) return GateDecision.RunRead;
            if (!BridgeTools.IsKnown(r.Tool)) return GateDecision.Refuse(BridgeEnvelope.CodeUnknownTool);
            if (!r.HasEnvelope) return GateDecision.Refuse(BridgeEnvelope.CodeEnvelopeRequired);

            if (ledger.WasDeclined(r.Source, r.ArgsHash)) return GateDecision.Refuse(BridgeEnvelope.CodeDeclined);
            if (ledger.TryConsume(r.Source, r.ArgsHash, now)) return GateDecision.RunApproved(r.ArgsHash);
            if (!limiter.TryTake(now)) return GateDecision.Refuse(BridgeEnvelope.CodeRateLimited);
            return GateDecision.NeedApproval(r.ArgsHash);
        }
    }
}
