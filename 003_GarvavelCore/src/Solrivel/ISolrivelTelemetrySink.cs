using System.Collections.Generic;

namespace Garvavel.Core.Solrivel
{
    /// <summary>
    /// Optional enhanced-intent sink. Implementations are responsible for their
    /// own duplicate-event guard.
    /// </summary>
    public interface ISolrivelTelemetrySink
    {
        /// <summary>
        /// The bool result is the implementation's own; any duplicate-event guard is also up to it.
        /// </summary>
        bool Reco(IDictionary<string, string> fields);

        bool UnmetIntent(IDictionary<string, string> fields);
    }
}
