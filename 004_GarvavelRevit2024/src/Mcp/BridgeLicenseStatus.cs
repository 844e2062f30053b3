using System;
using Garvavel.Core.Dwg;
using Garvavel.Core.Licensing;
using Garvavel.Core.Mcp;
using Garvavel.Core.State;
using Garvavel.Core.Telemetry;
using Garvavel.Core.Solrivel;
using Garvavel.Revit2024.Solrivel;

namespace Garvavel.Revit2024.Mcp
{
    /// <summary>
    /// The Revit host's seam into the license status the bridge relays read-only: the answer is
    /// built in Core (<see cref="BridgeLicenseStatusJson"/>) from the reader's rows. Nothing is
    /// written or charged here.
    /// </summary>
    internal static class BridgeLicenseStatus
    {
        /// <summary>
        /// This only reads the rows the reader returns and builds the answer from them; no trial
        /// use is charged and nothing is recorded.
        /// </summary>
        internal static string Json(string id)
            => BridgeLicenseStatusJson.Build(id, SolrivelLicenseReader.Instance.ReadAll());

        /// <summary>Marks a command's origin while it runs, for requests from the bridge only; null otherwise.</summary>
        internal static IDisposable? OriginScope(string source)
            => source == "solrivel-mcp" ? CommandOrigin.Begin("solrivel") : null;
    }
}
