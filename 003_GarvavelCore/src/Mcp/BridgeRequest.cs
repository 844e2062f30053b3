/*
 * Holds one bridge request parsed from either the v2 JSON envelope or the legacy key=value lines,
 * with defaults that let a malformed request still be answered under an id.
 */
using System.Collections.Generic;

namespace Garvavel.Core.Mcp {
    /// <summary>One parsed request.</summary>
    public sealed class BridgeRequest
    {
        public string Id = "unknown";
        public string RawTool = "";
        public string Tool = "";
        public bool HasEnvelope;
        public bool Malformed;
        public string Source;
        public long Ts;
        public string ArgsHash = "";
        public string ArgsJson = "";

        public System.Collections.Generic.List<string> Paths = new List<string>();
        public System.DateTime? FileTimeUtc;
        public string Px;
    }
}
