using System.Dynamic;
using Garvavel.Core.Diagnostics;

namespace Garvavel.Core.Licensing.Server
{
    /// <summary>
    /// The one HTTP round trip. Swapped by tests.
    /// </summary>
    public interface ILeaseTransport
    {
        /// <summary>POSTs the JSON body to the given server path.</summary>
        TransportResult Post(string path, string jsonBody);
    }
}
