using System.Collections.Generic;

namespace Garvavel.Core.Dwg
{
    /// <summary>
    /// Enumerates the external DWG references a drawing carries, each
    /// delivered as a <see cref="DwgLink"/> of the shape
    /// <c>{ Name, FullPath, Kind }</c>, where Kind is
    /// <see cref="DwgLinkKind.Link"/> or <see cref="DwgLinkKind.Import"/>.
    /// </summary>
    /// <remarks>
    /// <para>The contract is platform-neutral, so each host supplies its own
    /// implementation. The seam also lets the filter / convert / relink
    /// decision logic be tested with stub references and no drawing file.</para>
    /// </remarks>
    public interface IDwgLinkProvider
    {
        /// <summary>Every attached DWG reference in the active drawing.</summary>
        /// <returns>
        /// The active drawing's external DWG references. Empty when nothing
        /// relevant is attached. Callers never see the host's own reference type.
        /// </returns>
        IReadOnlyList<DwgLink> GetDwgLinks();
    }
}
