namespace Garvavel.Core.Solrivel
{
    /// <summary>
    /// Reads Garvavel's licensing snapshot for a tool.
    /// </summary>
    public interface ISolrivelLicenseReader
    {
        /// <summary>
        /// The snapshot is read for the given tool id.
        /// </summary>
        SolrivelLicenseSnapshot Read(string toolId);
    }
}
