namespace Garvavel.Core.Dwg
{
    /// <summary>Which converter handles a DWG.</summary>
    public enum DwgConverterKind
    {
        /// <summary>
        /// None is the default value, so an unset converter field reads as no converter chosen.
        /// </summary>
        None,
        Accore,
        Engine,
    }
}
