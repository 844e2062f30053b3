using Garvavel.Core.Diagnostics;

namespace Garvavel.Core.Mcp
{
    public enum RetryOutcome
    {
        /// <summary>No failed start recorded — nothing to do.</summary>
        Idle,

        /// <summary>Failed start recorded but not yet due (under the backoff interval).</summary>
        NotDue,

        /// <summary>A retry was attempted.</summary>
        Tried,

        /// <summary>The retry acquired what it needed.</summary>
        Acquired,

        /// <summary>Retrying is off — dormant until restart.</summary>
        Disabled
    }
}
