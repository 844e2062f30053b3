namespace Garvavel.Core.Mcp
{
    /// <summary>What one request file came to: the request, the gate's decision and the response written.</summary>
    public sealed class QueueOutcome
    {
        public QueueOutcome(BridgeRequest request, GateDecision decision, string response)
        {
            Request = request;
            Decision = decision;
            Response = response;
        }

        public BridgeRequest Request { get; }
        public GateDecision Decision { get; }
        public string Response { get; }
    }
}
