using System.Security.Cryptography;

namespace Garvavel.Core.Licensing
{
    public enum ExpiryNoticeKind
    {
        /// <summary>No once-per-day nudge is due (no trial data, no expiry, or already nudged today).</summary>
        None,

        /// <summary>Bare command: "trial ends, to continue type CODE".</summary>
        Renew,

        /// <summary>Paste-code command: the offline grant is about to lapse; request a new code.</summary>
        OfflineCode,
    }
}
