namespace Garvavel.Core.Mcp
{
    /// <summary>
    /// User-facing side of the bridge's per-file trial spend: the host plans
    /// the spend first and only then runs the grant.
    /// </summary>
    public interface IBridgeTrialPlanner
    {
        /// <summary>Validates the request and plans the spend.</summary>
        BridgeTrialPlan PlanTrial(BridgeRequest request);

        /// <summary>Shows the dialog and banner for a shortfall.</summary>
        void ShowShortfall(BridgeRequest request, BridgeTrialPlan plan);
    }
}
