namespace Garvavel.Core.Dwg
{
    /// <summary>The on-disk format of a drawing file.</summary>
    public enum DwgFileFormat
    {
        /// <summary>
        /// Unknown is the default value and covers a file whose format was not recognised.
        /// </summary>
        Unknown,
        Dwg,
        Dxf,
    }
}
