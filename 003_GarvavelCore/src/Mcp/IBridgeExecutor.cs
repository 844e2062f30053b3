namespace Garvavel.Core.Mcp
{
    /// <summary>
    /// Where bridge computation runs after its gate admits it.
    /// </summary>
    public interface IBridgeExecutor
    {
        /// <summary>
        /// Runs the computation for a request the gate admitted (free-work, or an
        /// approved grant) and returns the complete HTTP response (status line and
        /// all).
        /// </summary>
        string Execute(BridgeRequest request);

        /// <summary>
        /// The response for a request the gate refused before approval arrived.
        /// Returns null when the executor has no pre-approval refusal for that
        /// request - the caller then sends its generic refusal.
        /// </summary>
        string RefuseBeforeApproval(BridgeRequest request);

        /// <summary>
        /// The gate's NeedApproval verdict: hand the dialog to the UI thread and
        /// return. The deferred response comes later, never from here.
        /// </summary>
        void RequestApproval(BridgeRequest request);
    }
}
