using System.Collections.Concurrent;

namespace Garvavel.Core.Mcp
{
    public enum GateKind
    {
        /// <summary>Nothing will ever run for this request.</summary>
        Refuse,

        /// <summary>Read execution runs now: free-work, or a live grant.</summary>
        RunRead,

        /// <summary>Wait mode with a matching live grant — run on the next free slice.</summary>
        RunApproved,

        /// <summary>Wait mode without a grant — show the dialog and wait.</summary>
        NeedApproval
    }
}
