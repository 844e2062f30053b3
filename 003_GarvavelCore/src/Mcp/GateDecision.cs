namespace Garvavel.Core.Mcp
{
    /// <summary>What the bridge gate lets a request do; a refusal carries its wire code.</summary>
    public sealed class GateDecision
    {
        private GateDecision(GateKind kind, string code)
        {
            Kind = kind;
            Code = code;
        }

        public GateKind Kind { get; }

        /// <summary>The refusal code for <see cref="GateKind.Refuse"/>; null otherwise.</summary>
        public string Code { get; }

        public static GateDecision Refuse(string code) => new GateDecision(GateKind.Refuse, code);

        public static readonly GateDecision RunRead = new GateDecision(GateKind.RunRead, null);

        /// <summary>A live grant for exactly this argument hash was consumed.</summary>
        public static GateDecision RunApproved(string argsHash) => new GateDecision(GateKind.RunApproved, null);

        /// <summary>No grant for this argument hash yet: the user is asked.</summary>
        public static GateDecision NeedApproval(string argsHash) => new GateDecision(GateKind.NeedApproval, null);

        public override string ToString() => Code == null ? Kind.ToString() : Kind + ":" + Code;
    }
}
